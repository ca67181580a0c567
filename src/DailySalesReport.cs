using System.Text.Json;

namespace MelreVo;

/// <summary>
/// Immutable snapshot of one report run; the new and repeat percents are stored values, not
/// computed here, so they must be kept consistent with the counts by whoever builds it.
/// </summary>
public sealed record DailySalesReport(
    IReadOnlyList<DailySalesGroup> Groups,
    int Tickets,
    decimal LineSales,
    decimal Discounts,
    decimal Subtotal,
    decimal Tax,
    decimal InvoiceTotal,
    int NewCustomers,
    int RepeatCustomers,
    int AnonymousTickets,
    decimal NewCustomerPercent,
    decimal RepeatCustomerPercent,
    string FirstReceipt,
    string LastReceipt,
    string RangeStart,
    string RangeEnd);

/// <summary>
/// ExpiresInSeconds is a duration relative to when this result was produced.
/// </summary>
public sealed record StockReportViewResult(bool Ok, string ViewerPath, int ExpiresInSeconds);

public sealed record ReportCostSettings(decimal LaborCostPerHour, bool Configured, string Message);

/// <summary>
/// Note defaults to "", so a row may carry only a label and a value.
/// </summary>
public sealed record SpecDetailRow(string Label, string Value, string Note = "");
