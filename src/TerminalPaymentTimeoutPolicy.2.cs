namespace MelreVo;

/// <summary>
/// Dejavoo transactions remain cancelable and are not restarted by PitPro's
/// local wait deadline. Timeout is observation expiry only: after this
/// deadline PitPro may present a safe Try Again path for the same invoice, but
/// the hidden request key and any already-open terminal attempt stay intact.
/// </summary>
public static class TerminalPaymentTimeoutPolicy
{
    public const int DefaultMinutes = 3;
    public const int MinimumMinutes = 1;
    public const int MaximumMinutes = 6;

    /// <summary>
    /// Out-of-range values fall back to the default rather than being clamped. For example, 0 and 7
    /// both give 3, not 1 and 6.
    /// </summary>
    public static int NormalizeMinutes(int minutes) =>
        minutes is >= MinimumMinutes and <= MaximumMinutes
            ? minutes
            : DefaultMinutes;

    /// <summary>
    /// Normalized minutes are at most 6, so the result is at most 360 and the checked multiply
    /// cannot overflow.
    /// </summary>
    public static int ToSeconds(int minutes) =>
        checked(NormalizeMinutes(minutes) * 60);

    public static string DurationLabel(int minutes)
    {
        var normalized = NormalizeMinutes(minutes);
        return normalized == 1 ? "1 minute" : $"{normalized} minutes";
    }

    public static string CountdownText(int minutes, int secondsRemaining, bool deadlineReached)
    {
        // At zero or fewer seconds the text is empty unless the deadline was reached, which avoids
        // a misleading "0:00 remaining".
        if (secondsRemaining <= 0)
            return deadlineReached ? $"{DurationLabel(minutes)} reached · terminal animation stopped" : "";

        // The "m" format drops hours, which is fine because the maximum of 6 minutes keeps this
        // under an hour. For example, 125 seconds shows as "2:05".
        var time = TimeSpan.FromSeconds(secondsRemaining).ToString(@"m\:ss");
        return $"Timeout after {DurationLabel(minutes)} · {time} remaining · PitPro is monitoring this exact payment";
    }

    /// <summary>
    /// Recognizes PitPay's retained terminal-side timeout, including the older
    /// Sys:Fault message, without treating generic declines as timeouts.
    /// </summary>
    public static bool IsDefinitiveTimeout(string? status, string? message)
    {
        var normalizedStatus = (status ?? "").Trim().ToLowerInvariant();
        // Only a non-approved final status can be a timeout, so an approval whose message mentions
        // a timeout is never misread.
        if (normalizedStatus is not ("declined" or "failed" or "cancelled" or "canceled"))
            return false;

        var normalizedMessage = (message ?? "").Trim().ToLowerInvariant();
        return normalizedMessage.Contains("timed out", StringComparison.Ordinal) ||
            normalizedMessage.Contains("timeout", StringComparison.Ordinal);
    }
}
