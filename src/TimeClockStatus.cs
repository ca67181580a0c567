namespace MelreVo;

/// <summary>
/// The signed-in user's time clock. ClockInAt is blank while clocked out; hours are decimal hours.
/// </summary>
public sealed record TimeClockStatus(
    bool IsClockedIn,
    string ClockInAt,
    decimal TodayHours,
    decimal CurrentShiftHours,
    string Message);

/// <summary>
/// One time-clock entry of a report or the shift ledger. ClockIn, ClockOut and the dates are
/// display text; ClockInAt and ClockOutAt carry the raw times and default to empty.
/// </summary>
public sealed record TimeClockEntrySummary(
    long Id,
    int UserId,
    string UserName,
    string Role,
    string Date,
    string ClockIn,
    string ClockOut,
    decimal Hours,
    string Status,
    string ClockOutDate,
    string ClockInAt = "",
    string ClockOutAt = "");
