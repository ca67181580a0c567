/*
 * Immutable records that carry one employee's shift, with clock times, order counts, payment
 * totals and per-tender breakdown, and one business day's cash summary.
 */
using System.Collections.Generic;

namespace MelreVo;

/// <summary>
/// ClockInAt and ClockOutAt default to empty strings, so callers may leave them out.
/// </summary>
public sealed record EmployeeShiftDetail(
    long Id,
    int UserId,
    string UserName,
    string Role,
    string ClockIn,
    string ClockInDate,
    string ClockOut,
    string ClockOutDate,
    bool IsOpen,
    int DurationMinutes,
    int OrderCount,
    decimal GrossPayments,
    decimal RefundsProcessed,
    decimal NetPaymentActivity,
    decimal CashTotal,
    string AttributionSource,
    string AttributionNote,
    IReadOnlyList<EmployeeShiftTenderTotal> Tenders,
    bool TipsSupported,
    bool ServiceChargesSupported,
    string ClockInAt = "",
    string ClockOutAt = "");

/// <summary>
/// ExpectedCash, ClosingCash and OverShort are nullable, unlike OpeningCash.
/// </summary>
public sealed record BusinessShiftSummary(
    string Date,
    string Status,
    decimal OpeningCash,
    decimal? ExpectedCash,
    decimal? ClosingCash,
    decimal? OverShort,
    string OpenedAt,
    string ClosedAt,
    string OpenedBy,
    string ClosedBy);
