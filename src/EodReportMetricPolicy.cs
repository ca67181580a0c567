using System.Globalization;

namespace MelreVo;

/// <summary>
/// End-of-day figures whose wording depends on where the summary came from: totals confirmed by
/// the server, or this workstation's own ledger, which may not have seen every sale.
/// </summary>
public static class EodReportMetricPolicy
{
    /// <summary>
    /// "12", or "12 recorded here" for a workstation ledger summary.
    /// </summary>
    public static string OilChanges(ShiftSummary summary)
    {
        var count = summary.OilChanges.ToString("N0", CultureInfo.CurrentCulture);
        return summary.IsLocalLedgerSummary ? count + " recorded here" : count;
    }

    /// <summary>
    /// New or repeat visits need the grouped sales report; without it they are "Unavailable", and
    /// a workstation ledger summary marks them as its own count.
    /// </summary>
    public static string CustomerVisits(ShiftSummary summary, int? visits)
    {
        if (visits is null)
        {
            return "Unavailable";
        }

        var count = visits.Value.ToString("N0", CultureInfo.CurrentCulture);
        return summary.IsLocalLedgerSummary ? count + " recorded here" : count;
    }

    /// <summary>
    /// The note beside the invoice total row of the daily sales reconciliation.
    /// </summary>
    public static string InvoiceTotalDetail(ShiftSummary summary) =>
        summary.IsLocalLedgerSummary
            ? summary.LocalRecallDetailsIncomplete
                ? "Recorded on this workstation, after local refunds; recall changes may be missing"
                : "Recorded on this workstation, after local refunds; coverage may be incomplete"
            : "Completed invoices including tax, before refunds";
}
