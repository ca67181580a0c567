/*
 * Turns time-clock entry summaries and workforce user summaries into display rows for a shift
 * ledger, filling blank fields with fallback labels and formatting durations as hours and minutes.
 * The row record derives its own flags from the values it holds. Only rows with a positive id can
 * open detail, and only technician rows with recorded times can be edited. Live technician rows
 * are built with id 0, so they never open detail or allow editing; instead they carry a manager
 * clock-in or clock-out action.
 */
using System.Linq;

namespace MelreVo;

public sealed record ShiftLedgerRow(
    long Id,
    int UserId,
    string Name,
    string Role,
    string ClockedInTime,
    string ClockedInDate,
    string ClockedOutTime,
    string ClockedOutDate,
    string Duration,
    bool IsClockedIn,
    string ClockInAt,
    string ClockOutAt,
    bool ShowManagerClockAction = false,
    string ManagerClockActionMode = "",
    string ManagerClockActionText = "")
{
    /// <summary>
    /// The role matches either "Tech" or "Technician", ignoring case.
    /// </summary>
    public bool IsTechnician =>
        string.Equals(Role, "Tech", StringComparison.OrdinalIgnoreCase) ||
        string.Equals(Role, "Technician", StringComparison.OrdinalIgnoreCase);

    public bool CanOpenDetail => Id > 0;

    public string RowAutomationName => CanOpenDetail ? $"Open shift for {Name}" : $"Current status for {Name}";

    /// <summary>
    /// Editing needs a stored entry with a clock-in stamp, and the shift must be either still open
    /// or have a clock-out stamp.
    /// </summary>
    public bool CanEditTimes =>
        Id > 0 &&
        IsTechnician &&
        !string.IsNullOrWhiteSpace(ClockInAt) &&
        (IsClockedIn || !string.IsNullOrWhiteSpace(ClockOutAt));
}

public static class ShiftLedgerPresentation
{
    public static ShiftLedgerRow CreateRow(TimeClockEntrySummary entry)
    {
        // Any one of these makes the entry open: a "Clocked In" status, a clock-out of "Open", or
        // a blank clock-out. An open entry shows "Clocked In" and an empty clock-out date.
        var isClockedIn = string.Equals(entry.Status, "Clocked In", StringComparison.OrdinalIgnoreCase) ||
                          string.Equals(entry.ClockOut, "Open", StringComparison.OrdinalIgnoreCase) ||
                          string.IsNullOrWhiteSpace(entry.ClockOut);
        return new ShiftLedgerRow(
            entry.Id,
            entry.UserId,
            FirstNonBlank(entry.UserName, "User"),
            FirstNonBlank(entry.Role, "Role not recorded"),
            FirstNonBlank(entry.ClockIn, "Not recorded"),
            FirstNonBlank(entry.Date, "Date unavailable"),
            isClockedIn ? "Clocked In" : FirstNonBlank(entry.ClockOut, "Not recorded"),
            isClockedIn ? "" : FirstNonBlank(entry.ClockOutDate, "Date unavailable"),
            FormatDuration(entry.Hours),
            isClockedIn,
            (entry.ClockInAt ?? "").Trim(),
            (entry.ClockOutAt ?? "").Trim());
    }

    public static ShiftLedgerRow CreateCurrentTechnicianRow(WorkforceUserSummary technician, bool hasCompletedShiftInPeriod)
    {
        // A status such as "Clocked in since 08:00" starts with the prefix, so the full text is
        // kept as the row status.
        var isClockedIn = (technician.ClockStatus ?? "").Trim().StartsWith("Clocked in", StringComparison.OrdinalIgnoreCase);
        var rowStatus = isClockedIn ? FirstNonBlank(technician.ClockStatus, "Clocked in") : hasCompletedShiftInPeriod ? "Shift complete" : "No active shift";
        var detail = isClockedIn ? "Current live status" : hasCompletedShiftInPeriod ? "See Completed Shifts" : "No completed shift shown";
        return new ShiftLedgerRow(
            0,
            technician.UserId,
            FirstNonBlank(technician.Name, "Technician"),
            FirstNonBlank(technician.Role, "Tech"),
            rowStatus,
            detail,
            isClockedIn ? "Clocked In" : "Not clocked in",
            "",
            "—",
            isClockedIn,
            "",
            "",
            ShowManagerClockAction: true,
            ManagerClockActionMode: isClockedIn ? "clock_out" : "clock_in",
            ManagerClockActionText: isClockedIn ? "Clock Out" : "Clock In");
    }

    public static string FormatDuration(decimal hours)
    {
        // For example, 1.25 hours gives 75 minutes, which becomes "1 hrs 15 min". Half an hour
        // gives "30 min", and negative hours clamp to "0 min".
        var totalMinutes = Math.Max(0, (int)Math.Round(hours * 60, MidpointRounding.AwayFromZero));
        return FormatMinutes(totalMinutes);
    }

    public static string FormatMinutes(int totalMinutes)
    {
        totalMinutes = Math.Max(0, totalMinutes);
        var hours = totalMinutes / 60;
        var minutes = totalMinutes % 60;
        // Under an hour, the hour part is left out, so 45 minutes gives "45 min".
        return hours <= 0 ? $"{minutes} min" : $"{hours} hrs {minutes} min";
    }

    private static string FirstNonBlank(params string[] values)
    {
        // Returns the first value that is not blank, trimmed, or "" when every value is null or
        // whitespace.
        return values.Select(value => (value ?? "").Trim()).FirstOrDefault(value => value.Length > 0) ?? "";
    }
}
