/*
 * Turns a configured terminal timeout in minutes into seconds and display text, and decides
 * whether a final status with a timeout message counts as a definitive timeout.
 */
namespace MelreVo;

public static class TerminalPaymentTimeoutPolicy
{
    public const int DefaultMinutes = 3;
    public const int MinimumMinutes = 1;
    public const int MaximumMinutes = 6;

    /// <summary>
    /// Values outside 1 to 6 fall back to 3, so 0 and 10 both give 3.
    /// </summary>
    public static int NormalizeMinutes(int minutes)
        => minutes is >= MinimumMinutes and <= MaximumMinutes ? minutes : DefaultMinutes;

    public static int ToSeconds(int minutes)
        => checked(NormalizeMinutes(minutes) * 60);

    public static string DurationLabel(int minutes)
    {
        var normalized = NormalizeMinutes(minutes);
        return normalized == 1 ? "1 minute" : $"{normalized} minutes";
    }

    public static string CountdownText(int minutes, int secondsRemaining, bool deadlineReached)
    {
        // Zero or negative seconds give the deadline text only when the deadline was reached, and
        // an empty string otherwise.
        if (secondsRemaining <= 0)
        {
            return deadlineReached
                ? $"{DurationLabel(minutes)} reached · terminal animation stopped"
                : "";
        }

        var remaining = TimeSpan.FromSeconds(secondsRemaining);
        // For example, minutes 3 and 95 seconds show "Timeout after 3 minutes · 1:35 remaining".
        return $"Timeout after {DurationLabel(minutes)} · {remaining:m\\:ss} remaining · PitPro is monitoring this exact payment";
    }

    /// <summary>
    /// True only for a declined, failed or cancelled status whose message contains "timed out" or
    /// "timeout".
    /// </summary>
    public static bool IsDefinitiveTimeout(string? status, string? message)
    {
        var normalizedStatus = (status ?? "").Trim().ToLowerInvariant();
        if (normalizedStatus is not ("declined" or "failed" or "cancelled" or "canceled"))
            return false;

        var normalizedMessage = (message ?? "").Trim().ToLowerInvariant();
        return normalizedMessage.Contains("timed out", StringComparison.Ordinal)
            || normalizedMessage.Contains("timeout", StringComparison.Ordinal);
    }
}
