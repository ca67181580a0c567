namespace MelreVo;

public static class LoginPresentation
{
    private const string GenericFailure = "Login failed. Check the server address, username, and password.";

    /// <summary>
    /// Words of a refusal about the account's standing rather than the typed credentials.
    /// </summary>
    private static readonly string[] AccountStatusWords =
    [
        "subscription", "billing", "payment", "past due", "trial", "suspended", "disabled", "inactive",
        "locked", "too many", "approval", "pending", "expired", "registration", "device", "workstation"
    ];

    /// <summary>
    /// The sign-in screen's feedback for a refused login: the server's message, or a general hint
    /// when it sent none. A refusal about the account's standing (subscription, lock-out, pending
    /// approval, device registration) shows as a notice, since retyping the password will not
    /// help; any other refusal shows as an error.
    /// </summary>
    public static (string Message, bool ShowAsNotice) ClassifyFailure(LoginResult result)
    {
        var message = (result.Message ?? "").Replace('\r', ' ').Replace('\n', ' ').Trim();
        if (message.Length == 0)
        {
            return (GenericFailure, false);
        }

        var accountStatus = AccountStatusWords.Any(word => message.Contains(word, StringComparison.OrdinalIgnoreCase));
        return (message, accountStatus);
    }
}
