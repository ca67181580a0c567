/*
 * Turns loosely typed period and status strings into canonical keys, display labels and titles for
 * order history screens. Reprint periods and closed-order periods each have their own normalizer,
 * and the label and title helpers run input through those normalizers first, so unknown input
 * falls back to "all" for reprints and "today" for closed orders. Closed-order periods may also be
 * a "custom:from:to" range, which is parsed and window-checked before the fixed keys are matched.
 * The transaction helpers combine order status, payment status and refund amounts into one display
 * state and its label.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace MelreVo;

public static class OrderHistoryPresentation
{
    /// <summary>
    /// Each entry is a key that NormalizeReprintPeriod can return.
    /// </summary>
    public static IReadOnlyList<string> ReprintPeriodKeys { get; } = ["today", "current_week", "current_month", "all"];
    /// <summary>
    /// The fixed keys NormalizeClosedOrderPeriod can return; custom ranges are produced separately
    /// and are not listed here.
    /// </summary>
    public static IReadOnlyList<string> ClosedOrderPeriodKeys { get; } = ["today", "yesterday", "current_week", "current_month"];

    public static string NormalizeReprintPeriod(string period)
    {
        // Null becomes empty, then input is trimmed and lower-cased, so " Week " maps to
        // "current_week"; empty or unrecognized text maps to "all".
        return (period ?? "").Trim().ToLowerInvariant() switch
        {
            "today" => "today",
            "week" or "current_week" => "current_week",
            "month" or "current_month" => "current_month",
            _ => "all"
        };
    }

    public static string ReprintPeriodLabel(string period)
    {
        return NormalizeReprintPeriod(period) switch
        {
            "today" => "Today",
            "current_week" => "This Week",
            "current_month" => "This Month",
            _ => "All"
        };
    }

    public static string NormalizeClosedOrderPeriod(string period)
    {
        // A valid range is rebuilt in canonical form; a custom string that fails parsing or the
        // window check falls through to the switch and becomes "today".
        if (TryParseClosedOrderCustomPeriod(period, out var from, out var to))
            return $"custom:{from:yyyy-MM-dd}:{to:yyyy-MM-dd}";
        return (period ?? "").Trim().ToLowerInvariant() switch
        {
            "today" => "today",
            "yesterday" => "yesterday",
            "this_week" or "week" or "current_week" => "current_week",
            "month" or "current_month" or "this_month" => "current_month",
            _ => "today"
        };
    }

    public static bool TryParseClosedOrderCustomPeriod(string period, out DateOnly from, out DateOnly to)
    {
        from = default;
        to = default;
        // The input must split into exactly three parts on ':' in the form
        // custom:yyyy-MM-dd:yyyy-MM-dd, with the prefix matched case-insensitively.
        var parts = (period ?? "").Trim().Split(':');
        if (parts.Length != 3
            || !parts[0].Equals("custom", StringComparison.OrdinalIgnoreCase)
            || !DateOnly.TryParseExact(parts[1], "yyyy-MM-dd", System.Globalization.CultureInfo.InvariantCulture, System.Globalization.DateTimeStyles.None, out from)
            || !DateOnly.TryParseExact(parts[2], "yyyy-MM-dd", System.Globalization.CultureInfo.InvariantCulture, System.Globalization.DateTimeStyles.None, out to))
            return false;
        // The window is based on the local machine date: the start may be no earlier than three
        // months before today, the end no later than today, and the range may not be reversed.
        // When this returns false, from and to may still hold parsed values.
        var today = DateOnly.FromDateTime(DateTime.Today);
        return from >= today.AddMonths(-3) && to <= today && from <= to;
    }

    public static string ClosedOrderPeriodLabel(string period)
    {
        // Custom ranges bypass normalization and show abbreviated month names formatted with the
        // current culture.
        if (TryParseClosedOrderCustomPeriod(period, out var from, out var to))
            return $"{from:MMM d, yyyy} – {to:MMM d, yyyy}";
        return NormalizeClosedOrderPeriod(period) switch
        {
            "yesterday" => "Yesterday",
            "current_week" => "This Week",
            "current_month" => "This Month",
            _ => "Today"
        };
    }

    public static string ClosedOrderPeriodTitle(string period)
    {
        var normalized = NormalizeClosedOrderPeriod(period);
        return normalized switch
        {
            "yesterday" => "Yesterday's closed orders",
            "current_week" => "This week's closed orders",
            "current_month" => "This month's closed orders",
            _ when normalized.StartsWith("custom:", StringComparison.Ordinal) => "Selected transactions",
            _ => "Today's closed orders"
        };
    }

    public static bool IsFinalizedOrderStatus(string status)
    {
        // Finalized means closed or voided, compared after trimming and ignoring case.
        return (status ?? "").Trim().Equals("closed", StringComparison.OrdinalIgnoreCase)
            || IsVoidedOrderStatus(status);
    }

    public static bool IsVoidedOrderStatus(string status)
    {
        // Both the "void" and "voided" spellings are accepted.
        return (status ?? "").Trim().Equals("void", StringComparison.OrdinalIgnoreCase)
            || (status ?? "").Trim().Equals("voided", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>Final display state for the transaction row. Void wins; otherwise return state follows
    /// paid value: fully refunded, mixed partial refund, or closed sale.</summary>
    public static string TransactionState(string status, string paymentStatus, decimal refundedTotal, decimal total)
    {
        // A voided status wins even when refunds were recorded.
        if (IsVoidedOrderStatus(status)) return "voided";
        var normalizedPayment = (paymentStatus ?? "").Trim().ToLowerInvariant();
        // Half-cent tolerance: with a total of 20.00, a refund of 19.996 is at least 19.995 and
        // counts as fully refunded. The total > 0 guard keeps a zero-total order with no refund
        // from being reported as refunded.
        if (normalizedPayment == "refunded" || (total > 0 && refundedTotal >= total - 0.005m))
            return "refunded";
        // Any positive refund short of the full amount counts as partial, even if the payment
        // status says otherwise.
        if (normalizedPayment == "partially_refunded" || refundedTotal > 0)
            return "partially_refunded";
        return "closed";
    }

    public static string TransactionStateLabel(string status, string paymentStatus, decimal refundedTotal, decimal total)
    {
        return TransactionState(status, paymentStatus, refundedTotal, total) switch
        {
            "voided" => "VOIDED",
            "refunded" => "REFUNDED",
            "partially_refunded" => "PARTIAL REFUND",
            _ => "CLOSED"
        };
    }
}
