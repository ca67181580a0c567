/*
 * Picks a vehicle's last visit date plus the first reusable oil line and oil-filter line found,
 * looking only at the first three invoice groups in the order the history lists them.
 */
namespace MelreVo;

/// <summary>
/// Deterministically selects the newest reusable oil and filter lines from the
/// newest three invoices.
/// </summary>
public sealed record RecentVehicleServiceSelection(
    string LastVisitDate,
    VehicleHistoryLine? LastOil,
    VehicleHistoryLine? LastFilter);

public static class RecentVehicleServiceHistory
{
    public const int InvoiceLookback = 3;

    public static RecentVehicleServiceSelection Select(IReadOnlyList<VehicleHistoryLine> history)
    {
        // GroupBy keeps groups in the order each key first appears, so the lookback covers the
        // first three distinct invoices in list order, with keys compared case-insensitively.
        var recentInvoices = history.GroupBy(InvoiceIdentity, StringComparer.OrdinalIgnoreCase)
            .Take(InvoiceLookback)
            .Select(group => group.ToArray())
            .ToArray();
        // An empty history yields an empty date string.
        var lastVisitDate = recentInvoices.FirstOrDefault()?.FirstOrDefault()?.Date ?? "";
        // Invoices are checked in order and the first non-null pick wins, so an earlier invoice
        // beats any later one.
        var lastOil = recentInvoices.Select(invoice => OilServicePolicy.SelectReusableBaseOilHistoryLine(invoice))
            .FirstOrDefault(line => line is not null);
        var lastFilter = recentInvoices.Select(invoice => invoice.FirstOrDefault(IsReusableFilter))
            .FirstOrDefault(line => line is not null);
        return new(lastVisitDate, lastOil, lastFilter);
    }

    /// <summary>
    /// Lines without an invoice number are grouped by trimmed date, so two such lines dated the
    /// same form one invoice; the prefixes keep a date key from colliding with an invoice number.
    /// </summary>
    private static string InvoiceIdentity(VehicleHistoryLine line) =>
        string.IsNullOrWhiteSpace(line.InvoiceNumber) ? "date:" + line.Date.Trim() : "invoice:" + line.InvoiceNumber.Trim();

    /// <summary>
    /// Either test suffices: an item named "Premium Oil Filter" counts whatever its category.
    /// </summary>
    private static bool IsReusableFilter(VehicleHistoryLine line) =>
        string.Equals(line.Category, "oil_filter", StringComparison.OrdinalIgnoreCase) ||
        line.Item.Contains("oil filter", StringComparison.OrdinalIgnoreCase);
}
