/*
 * Builds the close-of-day sales report as a WPF FlowDocument from the current shift summary and
 * shows it in a modal preview window. The report is a bold headline total followed by four tables
 * built through AddReportTable. Their captions and some cells change depending on whether the
 * summary comes from a local ledger, whether recall details are incomplete, and whether a grouped
 * report exists. A separate method asks the server for a products-sold report link, checks its
 * exact shape, and opens it in the browser.
 */
using System.Text.RegularExpressions;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Linq;

namespace MelreVo;

/// <summary>Presentation-only close-of-day sales report.</summary>
internal static class DailySalesReportController
{
    /// <summary>
    /// Nothing is shown when there is no current shift summary. The method returns silently, with
    /// no message.
    /// </summary>
    internal static void ShowDailySalesReportPreview(this MainWindow __mainWindow)
    {
        if (__mainWindow.currentShiftSummary is null)
        {
            return;
        }

        var document = new FlowDocument
        {
            FontSize = 14,
            PagePadding = new Thickness(24),
        };
        // The document is filled before the window is created, so the viewer receives the complete
        // report.
        AddDailySalesReport(__mainWindow, document, __mainWindow.currentShiftSummary);
        var window = new Window
        {
            Title = "Daily Sales Report",
            Owner = __mainWindow,
            Width = 1000,
            Height = 750,
            WindowStartupLocation = WindowStartupLocation.CenterOwner,
            Content = new FlowDocumentScrollViewer
            {
                Document = document,
                IsToolBarVisible = false,
            },
        };
        // ShowDialog blocks until the preview is closed. Owner and CenterOwner keep the window
        // centered over the main window.
        window.ShowDialog();
    }

    /// <summary>
    /// The blocks are appended in a fixed order: headline, reconciliation, payment totals, grouped
    /// sales, then metrics. They go into whatever document is passed in, so callers can add content
    /// before or after.
    /// </summary>
    internal static void AddDailySalesReport(this MainWindow __mainWindow, FlowDocument document, ShiftSummary summary)
    {
        // The headline shows TotalTransactions as supplied and does not recompute it from the rows
        // below.
        document.Blocks.Add(new Paragraph(new Run($"TOTAL TRANSACTIONS  {summary.TotalTransactions:C}"))
        {
            FontSize = 24,
            FontWeight = FontWeights.Black,
            Foreground = MainWindow.BrushFrom("#047857"),
            Margin = new Thickness(0, 4, 0, 0),
        });
        document.Blocks.Add(new Paragraph(new Run("Cash and card sales - voids - returns + pay in - pay out. Fleet transactions are excluded."))
        {
            FontSize = 10,
            Foreground = MainWindow.BrushFrom("#475569"),
            Margin = new Thickness(0, 0, 0, 6),
        });
        // The Effect column is only a label. The amounts are not summed here, so the NET row is
        // the summary's own figure.
        MainWindow.AddReportTable(document, "Transaction Reconciliation", "Cash/card payment activity and drawer movements recorded during this report period.", ["Item", "Amount", "Effect"],
        [
            ["Cash + card sales", summary.CashCardSales.ToString("C"), "+"],
            ["Voids", summary.CashCardVoids.ToString("C"), "-"],
            ["Returns / refunds", summary.CashCardReturns.ToString("C"), "-"],
            ["Pay in", summary.PayIn.ToString("C"), "+"],
            ["Pay out", summary.PayOut.ToString("C"), "-"],
            ["TOTAL TRANSACTIONS", summary.TotalTransactions.ToString("C"), "NET"],
        ]);
        // Cash and non-cash amounts are derived from the payment method list by
        // ReportPaymentTotals.Calculate rather than read from the summary.
        var paymentTotals = ReportPaymentTotals.Calculate(summary.PaymentMethods);
        // The caption changes with the ledger source, because local-ledger totals are before
        // refunds while the other totals are net of refunds.
        MainWindow.AddReportTable(document, "Payment Totals",
            summary.IsLocalLedgerSummary
                ? "Recorded payments before refunds. Excludes opening cash, pay in and pay out."
                : "Completed payments, including tax and net of recorded refunds. Excludes opening cash, pay in and pay out.",
            ["Payment", "Total"],
            [
                ["Total Cash", paymentTotals.Cash.ToString("C")],
                ["Total Non-Cash", paymentTotals.NonCash.ToString("C")],
            ]);
        var report = summary.DailySalesReport;
        // With a null report, or one with no groups, the table gets a single placeholder row
        // padded to all six columns. The last array gives relative column widths.
        MainWindow.AddReportTable(document, "Daily Sales Report", summary.LocalRecallDetailsIncomplete
                ? "Recall changes may be missing from these grouped details."
                : "Completed invoices only. Units are invoiced quantities; ticket % may overlap between service groups.",
            ["Description", "Units", "Tickets", "Ticket %", "Amount", "Sales %"],
            report?.Groups.Count > 0
                ? [.. report.Groups.Select(row => new[]
                {
                    row.Description,
                    row.Units.ToString("0.##"),
                    row.Tickets.ToString(),
                    row.TicketPercent.ToString("0.#") + "%",
                    row.Amount.ToString("C"),
                    row.SalesPercent.ToString("0.#") + "%",
                })]
                : [["No grouped sales available", "", "", "", "", ""]],
            [4, 0.8, 0.8, 1.0, 1.4, 1.0]);
        MainWindow.AddReportTable(document, "Daily Sales Reconciliation",
            "New/repeat means customer visits, based on earlier completed invoices across this business. Anonymous tickets are separate.",
            ["Metric", "Value", "Detail"],
            [
                ["Line sales", report?.LineSales.ToString("C") ?? "Unavailable", "Before invoice-level reductions"],
                ["Discounts / coupons", summary.Discounts.ToString("C"), "Combined reductions; not deducted twice"],
                ["Net sales before tax", (summary.SalesTotal - summary.TaxCollected).ToString("C"), "Net receipts less collected tax"],
                ["Sales tax", summary.TaxCollected.ToString("C"), "After refunded tax"],
                ["Invoice total", report?.InvoiceTotal.ToString("C") ?? "Unavailable", EodReportMetricPolicy.InvoiceTotalDetail(summary)],
                ["Refunds", summary.Refunds.ToString("C"), "Refunds against these completed invoices"],
                // The primary net is deliberately invoice-derived.
                // Payout rows are drawer cash movements shown above.
                ["Net receipts", summary.SalesTotal.ToString("C"), "Invoice totals less refunds; payouts are cash movements, not sales deductions"],
                ["Completed tickets", summary.InvoiceCount.ToString(),
                    $"Oil changes: {EodReportMetricPolicy.OilChanges(summary)}; quick sales: {summary.QuickSaleCount}"],
                ["Average ticket", summary.AverageAdjustedTicket.ToString("C"), "Net receipts / completed tickets"],
                ["New customer visits", EodReportMetricPolicy.CustomerVisits(summary, report?.NewCustomers),
                 report is null || summary.IsLocalLedgerSummary ? "" : report.NewCustomerPercent.ToString("0.#") + "% of identified visits"],
                ["Repeat customer visits", EodReportMetricPolicy.CustomerVisits(summary, report?.RepeatCustomers),
                 report is null || summary.IsLocalLedgerSummary ? "" : report.RepeatCustomerPercent.ToString("0.#") + "% of identified visits"],
                ["Anonymous tickets", report?.AnonymousTickets.ToString() ?? "Unavailable", "Walk-in / quick-sale placeholders excluded from customer mix"],
                ["First receipt", report?.FirstReceipt ?? "", "Earliest completion in the reporting period"],
                ["Last receipt", report?.LastReceipt ?? "", "Latest completion in the reporting period"],
                ["Parts / materials cost", summary.PartsCost.ToString("C"), $"{summary.PartsCostCoveragePercent:0.#}% cost coverage"],
                ["Labor hours", summary.LaborTotalHours.ToString("0.00"), $"{summary.LaborHoursPerVehicle:0.00} per ticket"],
                ["Labor cost", summary.LaborCostConfigured ? summary.LaborCost.ToString("C") : "Not configured", "Owner-configured hourly cost basis"],
                ["Average service time", MainWindow.FormatReportMinutes(summary.AverageServiceMinutes), "Check-in to checkout"],
                ["Gift-card tickets", summary.GiftCardCount.ToString(), "Tender detail remains in Payments"]
            ]);
    }

    /// <summary>
    /// Under UI automation, in deployment preview or offline, the method only sets a footer message
    /// and makes no request.
    /// </summary>
    internal static async Task OpenSoldProductsReportAsync(this MainWindow __mainWindow, string type)
    {
        if (App.IsUiAutomationTest || App.IsDeploymentPreview || __mainWindow.api.IsOfflineMode)
        {
            __mainWindow.FooterRight = "The products-sold report could not be loaded.";
            return;
        }
        await LoginStartupController.WithBusyAsync(__mainWindow, "Preparing secure products-sold report", async () =>
        {
            var result = await __mainWindow.api.CreateStockReportViewAsync(
                type, __mainWindow.lifetime.Token);
            // The link is accepted only when the call succeeded and the path matches that exact
            // relative form with a 64-character lowercase hex token. Anything else throws from
            // inside the busy callback.
            if (!result.Ok || !Regex.IsMatch(
                    result.ViewerPath ?? "",
                    @"^owner-mobile\.php\?action=stock_report_view&token=[a-f0-9]{64}$"))
            {
                throw new InvalidOperationException(
                    "The server returned an invalid report link.");
            }
            // The browser is opened only after the check above, so a malformed path is never
            // launched.
            VehicleNotesTimingController.OpenWebTech(__mainWindow, result.ViewerPath);
            __mainWindow.FooterRight =
                "Secure report opened in your browser. The link expires in five minutes.";
        });
    }
}
