/*
 * Builds the daily sales report from the window's current shift summary and shows it in a modal
 * preview, and opens a server-issued products-sold report in the browser.
 * ShowDailySalesReportPreview creates a FlowDocument, lets AddDailySalesReport append a headline,
 * a caption and four tables to it in a fixed order, then displays it in a window owned by the main
 * window. OpenSoldProductsReportAsync asks the API for a viewer link, checks the link's exact
 * shape, and only then opens it, reporting the outcome in the footer.
 */
using System.Net.Http;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;

namespace MelreVo;

internal static class DailySalesReportController
{
    /// <summary>
    /// Returns without showing anything when no shift summary is loaded; ShowDialog blocks until
    /// the user closes the preview.
    /// </summary>
    internal static void ShowDailySalesReportPreview(this MainWindow __mainWindow)
    {
            if (__mainWindow.currentShiftSummary == null) return;

            var document = new FlowDocument { FontSize = 14, PagePadding = new Thickness(24) };
            __mainWindow.AddDailySalesReport(document, __mainWindow.currentShiftSummary);
            var preview = new Window { Title = "Daily Sales Report", Owner = __mainWindow, Width = 1000, Height = 750, WindowStartupLocation = WindowStartupLocation.CenterOwner, Content = new FlowDocumentScrollViewer { Document = document, IsToolBarVisible = false } };
            preview.ShowDialog();
    }
    /// <summary>
    /// Appends blocks after whatever the document already holds and never clears it, so calling it
    /// twice on one document repeats the report.
    /// </summary>
    internal static void AddDailySalesReport(this MainWindow __mainWindow, FlowDocument document, ShiftSummary summary)
    {
            // Currency values here and below use the "C" format of the current culture.
            document.Blocks.Add(new Paragraph(new Run($"TOTAL TRANSACTIONS  {summary.TotalTransactions:C}"))
            {
                FontSize = 24,
                FontWeight = FontWeights.Black,
                Foreground = MainWindow.BrushFrom("#047857"),
                Margin = new Thickness(0, 4, 0, 0)
            });
            document.Blocks.Add(new Paragraph(new Run("Cash and card sales - voids - returns + pay in - pay out. Fleet transactions are excluded."))
            { FontSize = 10, Foreground = MainWindow.BrushFrom("#475569"), Margin = new Thickness(0, 0, 0, 6) });
            // The Effect column is only a sign label: amounts are shown as stored, not negated.
            // Using the caption's formula, sales 1,000, voids 50, returns 20, pay in 100 and pay
            // out 30 would net 1,000.
            MainWindow.AddReportTable(document, "Transaction Reconciliation", "Cash/card payment activity and drawer movements recorded during this report period.", new[]{"Item","Amount","Effect"}, new[]
            {
                new[]{"Cash + card sales", summary.CashCardSales.ToString("C"), "+"},
                new[]{"Voids", summary.CashCardVoids.ToString("C"), "-"},
                new[]{"Returns / refunds", summary.CashCardReturns.ToString("C"), "-"},
                new[]{"Pay in", summary.PayIn.ToString("C"), "+"},
                new[]{"Pay out", summary.PayOut.ToString("C"), "-"},
                new[]{"TOTAL TRANSACTIONS", summary.TotalTransactions.ToString("C"), "NET"}
            });
            // Calculate returns a two-value tuple from the payment-method list, which is split
            // here into the cash and non-cash totals.
            var (totalCash, totalNonCash) = ReportPaymentTotals.Calculate(summary.PaymentMethods);
            MainWindow.AddReportTable(document, "Payment Totals", "Completed payments, including tax and net of recorded refunds. Excludes opening cash, pay in and pay out.", new[] { "Payment", "Total" }, new[]
            {
                new[] { "Total Cash", totalCash.ToString("C") },
                new[] { "Total Non-Cash", totalNonCash.ToString("C") }
            });
            var sales = summary.DailySalesReport;
            // If sales is null, `sales?.Groups.Count > 0` evaluates to false, as it does for an
            // empty group list, so one placeholder row with six cells is used to match the six
            // headers. The trailing array gives one width value per column. With "0.##", 3 prints
            // as "3" and 1.256 as "1.26".
            MainWindow.AddReportTable(document, "Daily Sales Report", "Completed invoices only. Units are invoiced quantities; ticket % may overlap between service groups.", new[] { "Description", "Units", "Tickets", "Ticket %", "Amount", "Sales %" }, sales?.Groups.Count > 0
                ? sales.Groups.Select(row => new[] { row.Description, row.Units.ToString("0.##"), row.Tickets.ToString(), row.TicketPercent.ToString("0.#") + "%", row.Amount.ToString("C"), row.SalesPercent.ToString("0.#") + "%" }).ToArray()
                : new[] { new[] { "No grouped sales available", "", "", "", "", "" } }, new[] { 4d, .8, .8, 1, 1.4, 1 });
            // Rows read from sales fall back to "Unavailable", or to an empty cell for the receipt
            // times, when the grouped report is null. The remaining rows come straight from the
            // shift summary.
            MainWindow.AddReportTable(document, "Daily Sales Reconciliation", "New/repeat means customer visits, based on earlier completed invoices across this business. Anonymous tickets are separate.", new[] { "Metric", "Value", "Detail" }, new[]
            {
                new[] { "Line sales", sales?.LineSales.ToString("C") ?? "Unavailable", "Before invoice-level reductions" },
                new[] { "Discounts / coupons", summary.Discounts.ToString("C"), "Combined reductions; not deducted twice" },
                new[] { "Net sales before tax", (summary.SalesTotal - summary.TaxCollected).ToString("C"), "Net receipts less collected tax" },
                new[] { "Sales tax", summary.TaxCollected.ToString("C"), "After refunded tax" },
                new[] { "Invoice total", sales?.InvoiceTotal.ToString("C") ?? "Unavailable", "Before refunds" },
                new[] { "Refunds", summary.Refunds.ToString("C"), "Refunds against these completed invoices" },
                new[] { "Net receipts", summary.SalesTotal.ToString("C"), "Invoice totals less refunds; payouts are cash movements, not sales deductions" },
                new[] { "Completed tickets", summary.InvoiceCount.ToString(), $"Oil changes: {summary.OilChanges}; quick sales: {summary.QuickSaleCount}" },
                new[] { "Average ticket", summary.AverageAdjustedTicket.ToString("C"), "Net receipts / completed tickets" },
                new[] { "New customer visits", sales?.NewCustomers.ToString() ?? "Unavailable", sales == null ? "" : $"{sales.NewCustomerPercent:0.#}% of identified visits" },
                new[] { "Repeat customer visits", sales?.RepeatCustomers.ToString() ?? "Unavailable", sales == null ? "" : $"{sales.RepeatCustomerPercent:0.#}% of identified visits" },
                new[] { "Anonymous tickets", sales?.AnonymousTickets.ToString() ?? "Unavailable", "Walk-in / quick-sale placeholders excluded from customer mix" },
                new[] { "First receipt", sales?.FirstReceipt ?? "", "Earliest completion in the reporting period" },
                new[] { "Last receipt", sales?.LastReceipt ?? "", "Latest completion in the reporting period" },
                new[] { "Parts / materials cost", summary.PartsCost.ToString("C"), $"{summary.PartsCostCoveragePercent:0.#}% cost coverage" },
                new[] { "Labor hours", summary.LaborTotalHours.ToString("0.00"), $"{summary.LaborHoursPerVehicle:0.00} per ticket" },
                new[] { "Labor cost", summary.LaborCostConfigured ? summary.LaborCost.ToString("C") : "Not configured", "Owner-configured hourly cost basis" },
                new[] { "Average service time", MainWindow.FormatReportMinutes(summary.AverageServiceMinutes), "Check-in to checkout" },
                new[] { "Gift-card tickets", summary.GiftCardCount.ToString(), "Tender detail remains in Payments" }
            });
    }

    /// <summary>
    /// Returns before any API call under UI automation tests, deployment preview or offline mode,
    /// and leaves only a footer message.
    /// </summary>
    internal static async Task OpenSoldProductsReportAsync(this MainWindow __mainWindow, string type)
    {
        if (App.IsUiAutomationTest || App.IsDeploymentPreview || __mainWindow.api.IsOfflineMode)
        {
            __mainWindow.FooterRight = "Secure products-sold reports require a live authenticated connection.";
            return;
        }

        await LoginStartupController.WithBusyAsync(__mainWindow, "Preparing secure products-sold report", async () =>
        {
            var result = await __mainWindow.api.CreateStockReportViewAsync(type, __mainWindow.lifetime.Token);
            // The anchored pattern accepts only this exact relative path with a 64-character
            // lowercase hex token. A null path is tested as "", so it fails, as do uppercase hex
            // and extra query parameters, and the link is never opened.
            if (!result.Ok || !System.Text.RegularExpressions.Regex.IsMatch(result.ViewerPath ?? "",
                    @"^owner-mobile\.php\?action=stock_report_view&token=[a-f0-9]{64}$"))
                throw new InvalidOperationException("The server returned an invalid report link.");

            // The `!` holds because a null path cannot have matched the pattern above.
            VehicleNotesTimingController.OpenWebTech(__mainWindow, result.ViewerPath!);
            __mainWindow.FooterRight = "Secure report opened in your browser. The link expires in five minutes.";
        });
    }
}
