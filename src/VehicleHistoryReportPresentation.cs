using System.Globalization;

namespace MelreVo;

/// <summary>
/// The store's choice of vehicle history view and the wording of the printable history report.
/// </summary>
public static class VehicleHistoryReportPresentation
{
    /// <summary>
    /// "report" opens the printable report; anything else is the "table" view.
    /// </summary>
    public static string NormalizeView(string? view) =>
        string.Equals((view ?? "").Trim(), "report", StringComparison.OrdinalIgnoreCase) ? "report" : "table";

    /// <summary>
    /// The line's amount as currency; a line saved without an amount leaves the price blank.
    /// </summary>
    public static string ItemPrice(VehicleHistoryReportItem item) =>
        item.Amount == 0m ? "" : item.Amount.ToString("C", CultureInfo.CurrentCulture);

    /// <summary>
    /// Date, invoice and odometer of a visit, e.g. "03/14/2024 · Invoice 10452 · 48,210 mi".
    /// </summary>
    public static string VisitHeading(VehicleHistoryReportVisit visit)
    {
        var heading = ProductNavigationPolicy.CompactJoin(
            visit.Date,
            string.IsNullOrWhiteSpace(visit.InvoiceNumber) ? "" : "Invoice " + visit.InvoiceNumber.Trim(),
            visit.Odometer is > 0 ? visit.Odometer.Value.ToString("N0", CultureInfo.CurrentCulture) + " mi" : "");
        return heading.Length == 0 ? "Service visit" : heading;
    }
}
