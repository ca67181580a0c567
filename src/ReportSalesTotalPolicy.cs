namespace MelreVo;

public static class ReportSalesTotalPolicy
{
    /// <summary>
    /// The invoice total of the grouped daily sales report when the summary has one; otherwise the
    /// summary's sales total.
    /// </summary>
    public static decimal Resolve(ShiftSummary summary) =>
        summary.DailySalesReport?.InvoiceTotal ?? summary.SalesTotal;
}
