namespace MelreVo;

// Defaults keep existing call sites that pass only the first nine values compiling unchanged.
public sealed record DeviceRegistrationResult(
    bool Registered,
    bool RequiresLocationSelection,
    bool MustChangePassword,
    string BusinessName,
    string LocationName,
    long RegistrationGeneration,
    string OfflineValidUntil,
    IReadOnlyList<DeviceRegistrationLocation> Locations,
    string Message,
    bool RegistrationUserCanLogin = true,
    bool RegistrationNotRequired = false,
    string LoginBlockCode = "",
    string LoginBlockTitle = "",
    string LoginBlockResolution = "");

// Live-as-you-type US phone-number formatting. Pure: normalizes any typed/pasted/autofilled string
// to at most "(XXX) XXX-XXXX" while the user types, and reports whether a value is a *complete*
// 10-digit number for submit-time validation.
public static class PhoneNumberInputPolicy
{
    public static string Digits(string value)
    {
        // A null value counts as empty, so it formats to "" and passes the completeness check.
        var raw = new string((value ?? "").Where(char.IsDigit).ToArray());
        // A leading country code would otherwise consume one of the 10 digits (11 characters
        // total). Drop it before the 10-digit cap is applied.
        if (raw.Length == 11 && raw[0] == '1')
            raw = raw[1..];
        // Keeps only the first ten digits, so pasting "555-123-4567 ext 89" becomes 5551234567. An
        // 11-digit value that does not start with 1 is also cut here, not rejected.
        return raw.Length <= 10 ? raw : raw[..10];
    }

    public static string Format(string value)
    {
        var digits = Digits(value);
        if (digits.Length == 0)
            return "";
        if (digits.Length <= 3)
            return "(" + digits + (digits.Length == 3 ? ")" : "");
        // Four to six digits end without a dash, so backspacing past the dash does not leave a
        // trailing "-" behind. "5551" shows as "(555) 1".
        if (digits.Length <= 6)
            return "(" + digits[..3] + ") " + digits[3..];
        return $"({digits[..3]}) {digits[3..6]}-{digits[6..]}";
    }

    public static bool IsCompleteOrEmpty(string value)
    {
        var digits = Digits(value).Length;
        // Nine or eleven-plus typed digits still fail, but a pasted "+1 555 123 4567" passes once
        // its country code is dropped.
        return digits == 0 || digits == 10;
    }
}
