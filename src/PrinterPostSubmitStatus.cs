using System.Printing;

namespace MelreVo;

/// <summary>
/// Issues holds only the actionable flags, and the tracker compares that set.
/// </summary>
public sealed record PrinterStatusNotice(string Title, string Message, PrintQueueStatus Issues);

public static class PrinterPostSubmitStatusPolicy
{
    // Only urgent printer conditions are retained. Intentional, non-error states
    // (paused, manual feed, buffering, user intervention, and offline-data) would
    // otherwise generate warnings after every successful receipt submission.
    private const PrintQueueStatus ActionableIssues =
        PrintQueueStatus.PaperJam |
        PrintQueueStatus.PaperOut |
        PrintQueueStatus.Offline |
        PrintQueueStatus.NoToner |
        PrintQueueStatus.TonerLow;

    /// <summary>
    /// Returns null when no actionable flag is set. For example, PaperOut | Paused gives "Printer
    /// needs attention" with "out of paper", and TonerLow alone gives "Printer toner is low".
    /// </summary>
    public static PrinterStatusNotice? Evaluate(string printerName, PrintQueueStatus status)
    {
        var actionable = status & ActionableIssues;
        if (actionable == PrintQueueStatus.None) return null;

        var details = new List<string>();
        if (actionable.HasFlag(PrintQueueStatus.PaperJam)) details.Add("paper jam");
        if (actionable.HasFlag(PrintQueueStatus.PaperOut)) details.Add("out of paper");
        if (actionable.HasFlag(PrintQueueStatus.Offline)) details.Add("offline");
        // Out of toner takes precedence over low toner, so only one toner phrase appears.
        if (actionable.HasFlag(PrintQueueStatus.NoToner)) details.Add("out of toner");
        else if (actionable.HasFlag(PrintQueueStatus.TonerLow)) details.Add("low toner");

        var name = string.IsNullOrWhiteSpace(printerName) ? "Windows default printer" : printerName.Trim();
        var attention = actionable.HasFlag(PrintQueueStatus.PaperJam) || actionable.HasFlag(PrintQueueStatus.PaperOut) || actionable.HasFlag(PrintQueueStatus.Offline) || actionable.HasFlag(PrintQueueStatus.NoToner);
        return new PrinterStatusNotice(
            attention ? "Printer needs attention" : "Printer toner is low",
            $"Windows reports {string.Join(", ", details)} on {name}. The print job was sent to Windows, but SyviDex cannot confirm that paper came out. Check the printer. This notice does not change the sale or send another print job.",
            actionable);
    }
}

// De-duplicates warnings for the same printer state only. This tracker
// suppresses the repeated pop-up for an ongoing error such as paper jam or low
// toner across many sales. A healthy observation clears the tracker, so a new
// warning is shown once if a problem reappears.
public sealed class PrinterStatusNoticeTracker
{
    /// <summary>
    /// Printer names match regardless of case.
    /// </summary>
    private readonly Dictionary<string, PrintQueueStatus> lastShown = new(StringComparer.OrdinalIgnoreCase);

    public bool ShouldShow(string printerName, PrintQueueStatus issues)
    {
        // All blank names share one key, matching the default-printer fallback in Evaluate.
        var key = string.IsNullOrWhiteSpace(printerName) ? "<windows-default>" : printerName.Trim();
        if (issues == PrintQueueStatus.None) { lastShown.Remove(key); return false; }
        // The issue set is compared as a whole. Repeating PaperJam is suppressed, but going from
        // PaperJam to PaperJam | TonerLow shows again.
        if (lastShown.TryGetValue(key, out var previous) && previous == issues) return false;
        lastShown[key] = issues;
        return true;
    }
}
