/*
 * Extension methods on MainWindow that run the management area: a pay-in/pay-out cash form, the
 * End Of Day card screen, and printed A4 shift-summary reports. Cash entry goes from
 * ShowCashEntry, which resets the form, to SaveCashEntryAsync, which validates the amount and
 * records it through the api. On success it refreshes the shift summary, closes the form and
 * returns to management. ShowEndOfDayAsync fetches a ShiftSummary and passes it to RenderEndOfDay,
 * which caches it in currentShiftSummary. PrintEndOfDayReport and PrintManagerReport print that
 * cached summary, while PrintCloseShiftReportAsync fetches a fresh one. All three printers feed
 * PrintShiftSummaryReport, which assembles a FlowDocument table by table through AddReportTable.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Documents;
using System.Windows.Threading;

namespace MelreVo;

/// <summary>
/// Holds no state of its own; every method reads and writes fields and bound properties of the
/// MainWindow passed in, and builds WPF objects, so calls belong on that window's dispatcher
/// thread.
/// </summary>
internal static class ManagementReportingController
{
    /// <summary>
    /// Opens the cash form for a pay-in or pay-out. The normalized type is kept in cashEntryType,
    /// which SaveCashEntryAsync reads later. Every text field is reset on each open so a previous
    /// entry never carries over, and the category starts as "Cash Drawer".
    /// </summary>
    internal static void ShowCashEntry(this MainWindow window, string type)
    {
        window.cashEntryType = CashTransactionType.Normalize(type);
        window.CashAmountText = "";
        window.CashCategoryText = "Cash Drawer";
        window.CashReferenceText = "";
        window.CashNotesText = "";
        window.CashEntryError = "";
        // showCashForm and cashEntryType are plain fields, so the bound visibility and heading
        // properties are only re-read by the view because change notifications are raised for each
        // one below.
        window.showCashForm = true;
        window.OnPropertyChanged(nameof(window.CashFormVisibility));
        window.OnPropertyChanged(nameof(window.CashEntryEyebrow));
        window.OnPropertyChanged(nameof(window.CashEntryTitle));
        window.OnPropertyChanged(nameof(window.CashEntrySubtitle));
        window.OnPropertyChanged(nameof(window.CashEntryActionText));
        ShellPresentationController.RefreshShell(window, false);
        // Focus is queued at Input priority instead of being set directly. This lets the overlay,
        // which has only just been made visible, process its pending layout and render work before
        // the amount box takes focus. The returned operation is discarded because nothing waits on
        // it.
        _ = window.Dispatcher.BeginInvoke(new Action(window.CashEntryOverlayRoot.FocusAmountInput), DispatcherPriority.Input);
    }

    /// <summary>
    /// Hides the form and clears its error. It leaves the typed values alone because ShowCashEntry
    /// clears them on the next open.
    /// </summary>
    internal static void CloseCashEntry(this MainWindow window)
    {
        window.showCashForm = false;
        window.CashEntryError = "";
        window.OnPropertyChanged(nameof(window.CashFormVisibility));
        ShellPresentationController.RefreshShell(window, false);
    }

    /// <summary>
    /// Saves the open cash form. Invalid input returns before any api call. A failed save leaves
    /// the form open with an error, and a successful one refreshes the totals and leaves the form.
    /// </summary>
    internal static async Task SaveCashEntryAsync(this MainWindow window)
    {
        // Parsing uses the current culture. Non-numeric text, "0" and negative amounts all stop
        // here, so the api only ever receives a positive amount; for example "12.50" becomes
        // 12.50m and proceeds.
        if (!decimal.TryParse(window.CashAmountText, out var amount) || amount <= 0)
        {
            window.CashEntryError = "Enter a valid cash amount.";
            return;
        }

        window.CashEntryError = "";
        // savedCash is assigned inside the busy callback. It stays null if that callback never
        // completes its assignment, which the check after the await treats as a failure.
        CashResult? savedCash = null;
        // The type is captured before awaiting. The recorded movement and the drawer-open call
        // afterwards therefore use the same type, even if cashEntryType is rewritten while the
        // save is in progress.
        var savedCashType = window.cashEntryType;
        await window.WithBusyAsync("Saving drawer entry", async () =>
        {
            savedCash = await window.api.RecordCashAsync(
                savedCashType,
                amount,
                window.CashCategoryText,
                window.CashReferenceText,
                window.CashNotesText,
                window.lifetime.Token);
            // The server message goes to the footer on every outcome. On failure the error text
            // below can fall back to this value.
            window.FooterRight = savedCash.Message;
        });

        // This property pattern matches only a non-null result whose Ok is true; a null result or
        // Ok false both go to the error branch.
        if (savedCash is { Ok: true })
        {
            // The shift summary is awaited before the form closes, so the management view shown
            // next already counts this movement. Opening the drawer is started last and is not
            // awaited, so the save path does not wait on drawer hardware.
            await window.RefreshShiftSummaryAsync();
            window.CloseCashEntry();
            window.ShowManagement();
            window.TryOpenCashDrawerAfterCashMovementAsync(savedCashType, amount, savedCash.Message);
        }
        else
        {
            // The error shows the server's message first, then whatever text is in the footer, and
            // finally a generic retry prompt when both are blank.
            window.CashEntryError = !string.IsNullOrWhiteSpace(savedCash?.Message)
                ? savedCash.Message
                : !string.IsNullOrWhiteSpace(window.FooterRight)
                    ? window.FooterRight
                    : "The drawer entry could not be saved. Try again.";
        }
    }

    /// <summary>
    /// Switches the shell to the End Of Day screen. The shell is refreshed before the fetch so the
    /// loading card is visible while the summary request is pending.
    /// </summary>
    internal static async Task ShowEndOfDayAsync(this MainWindow window)
    {
        window.currentScreen = "eod";
        window.HeaderTitle = "End Of Day";
        window.ScreenTitle = "Day report";
        window.ScreenSubtitle = "Today's closed orders, drawer cash, and payment totals.";
        window.showInput = false;
        window.showInvoice = false;
        window.CardColumns = 3;
        window.Cards.Clear();
        window.Cards.Add(window.InfoCard("loading", "Loading totals", "Reading today's closed payments.", "End of day", window.blue, "\uE895"));
        ShellPresentationController.RefreshShell(window, true);
        try
        {
            // Any failure of the fetch, including cancellation through lifetime.Token, lands in
            // the catch below and replaces the loading card.
            window.RenderEndOfDay(await window.api.GetEndOfDaySummaryAsync(window.lifetime.Token));
        }
        catch (Exception ex)
        {
            // On failure currentShiftSummary is left as it was. The Print Report card shown here
            // therefore prints the last summary that rendered successfully, or reports that none
            // is loaded.
            window.Cards.Clear();
            window.Cards.Add(window.InfoCard("eod-error", "End of Day unavailable", ex.Message, "Try again", window.orange, "\uE783"));
            window.Cards.Add(window.MenuCard("print-eod", "Print Report", "Portrait end-of-day report.", "Printer", window.red, "\uE749"));
            ShellPresentationController.RefreshShell(window, true);
        }
    }

    /// <summary>
    /// Leaves the End Of Day open-orders overlay and goes to the open-orders list. The block flag
    /// and its message are cleared, and both overlay visibilities are notified before the list
    /// loads, so the list is not shown with a stale block state.
    /// </summary>
    internal static async Task ShowOpenOrdersFromEodAsync(this MainWindow window)
    {
        window.showEodOpenOrdersOverlay = false;
        window.openOrdersBlockFromStoreShift = false;
        window.OpenOrdersBlockActionMessage = "";
        window.OnPropertyChanged(nameof(window.EodOpenOrdersOverlayVisibility));
        window.OnPropertyChanged(nameof(window.CloseOpenOrdersAndShiftVisibility));
        await window.LoadOpenOrdersAsync();
    }

    /// <summary>
    /// Caches the summary for the print methods and rebuilds all cards in a fixed order. The
    /// subtitle is only rewritten for offline summaries; otherwise the subtitle set by the caller
    /// stays.
    /// </summary>
    internal static void RenderEndOfDay(this MainWindow window, ShiftSummary summary)
    {
        window.currentShiftSummary = summary;
        if (summary.IsOfflineLocalSummary)
        {
            // The pending count picks the wording: 0 says nothing is pending, 1 uses the singular,
            // and any other count, such as 3, is interpolated into the plural sentence.
            window.ScreenSubtitle = summary.LocalPendingTransactionCount switch
            {
                0 => "Offline report · last synchronized totals; no local transactions are pending.",
                1 => "Offline report · includes 1 encrypted local transaction pending sync.",
                var count => $"Offline report · includes {count} encrypted local transactions pending sync.",
            };
        }

        // A null payment list is treated as empty. When SalesTotal is not positive, the card falls
        // back to the sum of the method totals; for example methods of 120.00 and 80.50 give
        // 200.50.
        var paymentMethods = summary.PaymentMethods ?? Array.Empty<PaymentMethodTotal>();
        var salesTotal = summary.SalesTotal > 0 ? summary.SalesTotal : paymentMethods.Sum(method => method.Total);
        window.Cards.Clear();
        // "C" formatting uses the current culture's currency symbol and decimals.
        window.Cards.Add(window.InfoCard(
            "total-transactions",
            "Total Transactions",
            summary.TotalTransactions.ToString("C"),
            "Cash + cards - voids - returns + pay in - pay out · fleet excluded",
            window.green,
            "\uE8C7"));
        // The customer-mix card appears only when the summary carries a DailySalesReport.
        if (summary.DailySalesReport is { } customerReport)
        {
            window.Cards.Add(window.InfoCard(
                "customer-mix",
                "New / Repeat Customers",
                $"{customerReport.NewCustomers} new · {customerReport.RepeatCustomers} repeat",
                $"{customerReport.AnonymousTickets} anonymous ticket(s) separately",
                window.blue,
                "\uE77B"));
        }
        window.Cards.Add(window.InfoCard("sales", "Sales Total", salesTotal.ToString("C"), "Closed orders today", window.green, "\uE8C7"));
        window.Cards.Add(window.InfoCard("vehicles", "Vehicles Served", summary.ServedVehicles.ToString(CultureInfo.InvariantCulture), "Closed vehicles today", window.green, "\uE804"));
        window.Cards.Add(window.InfoCard("oil", "Oil Changes", summary.OilChanges.ToString(CultureInfo.InvariantCulture), "Closed oil services", window.orange, "\uE9CE"));
        window.Cards.Add(window.InfoCard("open", "Open Orders", summary.OpenOrders.ToString(CultureInfo.InvariantCulture), "Still active today", window.blue, "\uE8A5"));
        window.Cards.Add(window.InfoCard("opening-cash", "Opening Cash", summary.OpeningCash.ToString("C"), $"{summary.BusinessShiftCount} Open Shift record(s)", window.blue, "\uE8C7"));
        window.Cards.Add(window.InfoCard("cash", "Expected Cash", summary.DrawerCash.ToString("C"), "Opening + cash sales + in - out", window.orange, "\uEAFD"));
        // Closing cash has no meaning without an Open Shift record, so this card needs at least
        // one business shift.
        if (summary.BusinessShiftCount > 0)
        {
            window.Cards.Add(window.InfoCard(
                "closing-cash",
                "Closing Cash",
                summary.ClosingCash.ToString("C"),
                $"Over / short {summary.OverShort:C}",
                Math.Abs(summary.OverShort) < 0.01m ? window.green : window.red,
                "\uE73E"));
        }
        if (paymentMethods.Count > 0)
        {
            // One card per payment method, with its brush and glyph chosen from the method's name
            // and type. The card id is the sanitized method name behind a "payment-" prefix.
            foreach (var method in paymentMethods)
            {
                var (brush, glyph) = ProductPageController.PaymentMethodVisual(window, method.Method, method.MethodType);
                window.Cards.Add(window.InfoCard(
                    "payment-" + ProductNavigationPolicy.SanitizeCardId(method.Method),
                    method.Method,
                    method.Total.ToString("C"),
                    $"{method.Orders} order(s)",
                    brush,
                    glyph));
            }
        }
        else
        {
            window.Cards.Add(window.InfoCard("payments-empty", "Payment Totals", "$0.00", "No closed payments today", window.slate, "\uE8C7"));
        }

        // Adds a header card with the summed quantity, formatted "0.##" so 5 and 2.5 quarts read
        // "7.5 qt", followed by one card per supply row. Nothing is added when the list is empty.
        var oilUsage = summary.OilSupplyUsage ?? Array.Empty<OilSupplyUsageSummary>();
        if (oilUsage.Count > 0)
        {
            window.Cards.Add(window.InfoCard(
                "oil-supply-usage",
                "Oil Usage by Supply",
                $"{oilUsage.Sum(row => row.Qty):0.##} qt",
                "Bottled and bulk/non-bottled usage",
                window.orange,
                "\uE9CE"));
            foreach (var row in oilUsage)
            {
                window.Cards.Add(window.InfoCard(
                    "oil-supply-" + ProductNavigationPolicy.SanitizeCardId(row.SupplyType),
                    row.Label,
                    row.QuantityText,
                    $"{row.Services} service(s) · {row.Total:C} revenue",
                    string.Equals(row.SupplyType, "bottled", StringComparison.OrdinalIgnoreCase) ? window.orange : window.blue,
                    "\uE9CE"));
            }
        }

        var categoryUsage = summary.CategoryUsage ?? Array.Empty<CategoryUsageSummary>();
        if (categoryUsage.Count > 0)
        {
            window.Cards.Add(window.InfoCard(
                "category-usage",
                "Category Usage",
                $"{categoryUsage.Count} categor{(categoryUsage.Count == 1 ? "y" : "ies")}",
                "Completed-order quantities follow",
                window.slate,
                "\uE9D9"));
            foreach (var row in categoryUsage)
            {
                window.Cards.Add(window.InfoCard(
                    "category-" + ProductNavigationPolicy.SanitizeCardId(row.Category),
                    row.Label,
                    row.QuantityText,
                    $"{row.Total:C} revenue",
                    string.Equals(row.Category, "engine_oil", StringComparison.OrdinalIgnoreCase) ? window.orange : window.blue,
                    string.Equals(row.Category, "engine_oil", StringComparison.OrdinalIgnoreCase) ? "\uE9CE" : "\uE9D9"));
            }
        }
        // The Print Report card is always added. The Close Shift card is added only when a store
        // shift status exists and reports IsOpen as true.
        window.Cards.Add(window.MenuCard("print-eod", "Print Report", "Portrait end-of-day report.", "Printer", window.red, "\uE749"));
        if (window.currentStoreShiftStatus?.IsOpen == true)
        {
            window.Cards.Add(window.MenuCard("store-shift", "Close Shift", "Count and reconcile the cash drawer.", "Store open", window.red, "\uE8C7"));
        }

        window.Cards.Add(window.MenuCard("view-daily-sales-report", "Daily Sales Report", "Service groups, customer mix and daily sales reconciliation.", "View report", window.blue, "\uE749"));
        window.Cards.Add(window.MenuCard(
            "sold-oil-report",
            "Oil Products Sold",
            "Open the same secure printable report used by the Owner mobile app.",
            "Web report",
            window.blue,
            "\uE749"));
        window.Cards.Add(window.MenuCard(
            "sold-non-oil-report",
            "Non-oil Products Sold",
            "Completed-order stock usage, sales and current stock.",
            "Web report",
            window.green,
            "\uE749"));
        ShellPresentationController.RefreshShell(window, true);
    }

    /// <summary>
    /// Prints from the summary cached by RenderEndOfDay without fetching again, so the page matches
    /// the last rendered screen. When nothing has been rendered yet, only the footer hint is set.
    /// </summary>
    internal static void PrintEndOfDayReport(this MainWindow window)
    {
        if (window.currentShiftSummary is not { } summary)
        {
            window.FooterRight = "Load End of Day before printing.";
            return;
        }

        PrintShiftSummaryReport(window, summary, "End Of Day Report", "Today", "End of Day Report");
    }

    /// <summary>
    /// Unlike the End Of Day print, this fetches a fresh summary under the busy indicator before
    /// printing. Nothing prints when the fetch does not assign a summary, and any exception that
    /// escapes is reported in the footer instead of propagating.
    /// </summary>
    internal static async Task PrintCloseShiftReportAsync(this MainWindow window)
    {
        try
        {
            ShiftSummary? summary = null;
            await window.WithBusyAsync("Loading Close Shift report", async () =>
            {
                summary = await window.api.GetEndOfDaySummaryAsync(window.lifetime.Token);
            }, openPrintOptionsOnCancel: true);
            if (summary is not null)
            {
                PrintShiftSummaryReport(window, summary, "Close Shift Report", "Today (whole store day)", "Close Shift Report");
            }
        }
        catch (Exception ex)
        {
            window.FooterRight = "Close Shift report could not be printed: " + ex.Message;
        }
    }

    /// <summary>
    /// Prints whatever summary is cached in currentShiftSummary under a range label from the report
    /// screen. A blank CurrentRangeLabel falls back to the label derived from CurrentRangeKey. The
    /// print title appends " Report", so a label of "This Week" prints as "This Week Report".
    /// </summary>
    internal static void PrintManagerReport(this MainWindow window)
    {
        if (window.currentShiftSummary is not { } summary)
        {
            window.FooterRight = "Choose and load a report before printing.";
            return;
        }

        var rangeLabel = string.IsNullOrWhiteSpace(window.ReportScreen.CurrentRangeLabel)
            ? MainWindow.ReportRangeLabel(window.ReportScreen.CurrentRangeKey)
            : window.ReportScreen.CurrentRangeLabel;
        PrintShiftSummaryReport(window, summary, "Sales & Performance Report", rangeLabel, rangeLabel + " Report");
    }

    /// <summary>
    /// Builds and prints the A4 report. The reportTitle string also selects the layout: exactly
    /// "End Of Day Report" or "Close Shift Report", compared ordinally, make the report
    /// configurable. Configurable reports filter sections through the summary's EodReportSections.
    /// Every other title prints every section plus the totals and register tables.
    /// </summary>
    internal static void PrintShiftSummaryReport(this MainWindow window, ShiftSummary summary, string reportTitle, string rangeLabel, string printTitle)
    {
        var paymentMethods = summary.PaymentMethods ?? Array.Empty<PaymentMethodTotal>();
        var salesTotal = summary.SalesTotal > 0 ? summary.SalesTotal : paymentMethods.Sum(method => method.Total);
        var isConfigurableEodReport = string.Equals(reportTitle, "End Of Day Report", StringComparison.Ordinal)
            || string.Equals(reportTitle, "Close Shift Report", StringComparison.Ordinal);
        var includedEodSections = EodReportSectionPolicy.Normalize(summary.EodReportSections);
        // For non-configurable reports this returns true for every key, so section filtering only
        // ever removes sections from the two End Of Day style reports.
        bool ShouldInclude(string section) => !isConfigurableEodReport
            || EodReportSectionPolicy.Includes(includedEodSections, section);
        var document = MainWindow.NewA4Document(ReceiptDocumentsController.PrintBusinessName(window), reportTitle, "A4");
        // The timestamp is local time from DateTime.Now, printed in the current culture's day and
        // month names.
        document.Blocks.Add(new Paragraph(new Run($"{rangeLabel} / Generated {DateTime.Now:dddd, MMMM d, yyyy h:mm tt}")));
        if (summary.IsOfflineLocalSummary)
        {
            // The notice mirrors the on-screen offline subtitle. It is printed bold in amber so a
            // partly synchronized report is not mistaken for a final one.
            var offlineNotice = summary.LocalPendingTransactionCount == 0
                ? "OFFLINE LOCAL REPORT · last synchronized totals; no local transactions pending"
                : $"OFFLINE LOCAL REPORT · {summary.LocalPendingTransactionCount} transaction(s) pending synchronization";
            document.Blocks.Add(new Paragraph(new Run(offlineNotice))
            {
                FontWeight = System.Windows.FontWeights.Bold,
                Foreground = MainWindow.BrushFrom("#B45309"),
                Margin = new System.Windows.Thickness(0, 0, 0, 6),
            });
        }
        // Store, station, Windows user and machine names are joined into one identifying line
        // under the heading.
        document.Blocks.Add(new Paragraph(new Run(ProductNavigationPolicy.CompactJoin(new[] { window.settings.StoreName, window.settings.StationName, Environment.UserName, Environment.MachineName }))) { Foreground = window.slate, Margin = new System.Windows.Thickness(0, 0, 0, 10) });
        // Every optional collection is normalized to an empty array here, so each table below can
        // test Count and call Select without null checks.
        var cashMovement = summary.CashMovements ?? Array.Empty<CashMovementSummary>();
        var drawerActivity = summary.DrawerActivity ?? Array.Empty<DrawerActivitySummary>();
        var oilUsage = summary.OilSupplyUsage ?? Array.Empty<OilSupplyUsageSummary>();
        var categoryUsage = summary.CategoryUsage ?? Array.Empty<CategoryUsageSummary>();
        var itemUsage = summary.ItemsUsed ?? Array.Empty<ItemUsageSummary>();
        var timeline = summary.Orders ?? Array.Empty<OrderTimelineSummary>();
        var userSales = summary.UserSales ?? Array.Empty<UserSalesSummary>();
        var workforce = summary.Workforce ?? Array.Empty<WorkforcePerformanceSummary>();
        var timeClockEntries = summary.TimeClockEntries ?? Array.Empty<TimeClockEntrySummary>();
        var businessShifts = summary.BusinessShifts ?? Array.Empty<BusinessShiftSummary>();
        if (isConfigurableEodReport)
        {
            // A configurable report replaces the totals and register tables with the daily sales
            // section, and prints it only when "daily_sales" is among the included sections.
            if (ShouldInclude("daily_sales"))
            {
                DailySalesReportController.AddDailySalesReport(window, document, summary);
            }
        }
        else
        {
            AddReportTable(document, rangeLabel + " Totals", "",
            new[] { "Metric", "Value", "Detail" },
            new[]
            {
                new[]{"Sales Total", (summary.GrossSales > 0 ? summary.GrossSales : salesTotal).ToString("C"), "Before discounts and sales tax"},
                new[]{"Coupons / Discounts", summary.Discounts.ToString("C"), "Checkout reductions"},
                new[]{"Subtotal", summary.Subtotal.ToString("C"), "After discounts, before tax"},
                new[]{"Sales Tax Collected", summary.TaxCollected.ToString("C"), "Period liability"},
                new[]{"Invoice Total", salesTotal.ToString("C"), $"Refunds {summary.Refunds:C}"},
                new[]{"Ticket Count", summary.InvoiceCount.ToString(CultureInfo.InvariantCulture), $"{summary.QuickSaleCount} quick sale(s)"},
                new[]{"Vehicles Served", summary.ServedVehicles.ToString(CultureInfo.InvariantCulture), $"{summary.LineItems} line item(s)"},
                new[]{"Oil Changes", summary.OilChanges.ToString(CultureInfo.InvariantCulture), "Closed oil services"},
                new[]{"Average Ticket (Invoices)", summary.AverageInvoiceTicket.ToString("C"), "Gross sales / tickets"},
                new[]{"Average Ticket (Adjusted)", summary.AverageAdjustedTicket.ToString("C"), "After discounts and refunds"},
                new[]{"Average Service Time", MainWindow.FormatReportMinutes(summary.AverageServiceMinutes), "Open-to-close cycle"},
                new[]{"Opening Drawer Cash", summary.OpeningCash.ToString("C"), $"{summary.BusinessShiftCount} store shift(s)"},
                new[]{"Expected Drawer Cash", summary.DrawerCash.ToString("C"), "Opening + cash sales + pay in - pay out"},
                new[]{"Closing Cash Counted", summary.ClosingCash.ToString("C"), $"Over / short {summary.OverShort:C}"},
                new[]{"Labor Hours", summary.LaborTotalHours.ToString("0.00", CultureInfo.CurrentCulture), $"{summary.LaborHoursPerVehicle:0.00} per vehicle"},
                new[]
                {
                    "Labor Cost",
                    summary.LaborCostConfigured ? summary.LaborCost.ToString("C") : "Not configured",
                    summary.LaborCostConfigured
                        ? $"{summary.LaborCostPercent:0.00}% / {summary.LaborCostPerVehicle:C} per vehicle"
                        : "Set the store cost basis in Daily Statistics"
                },
                new[]{"Parts Cost", summary.PartsCost.ToString("C"), $"{summary.PartsCostPercent:0.00}% / {summary.PartsCostPerVehicle:C} per vehicle / {summary.PartsCostCoveragePercent:0.#}% cost coverage"},
            }, null);
            AddReportTable(document, "Register Summary", "Closed payments and cash drawer activity.",
                new[] { "Item", "Amount", "Notes" },
                new[]
                {
                    new[]{"Subtotal", summary.Subtotal.ToString("C"), "Before tax"},
                    new[]{"Tax", summary.TaxCollected.ToString("C"), "Collected today"},
                    new[]{"Closed Orders", summary.ServedVehicles.ToString(CultureInfo.InvariantCulture), "Completed tickets"},
                    new[]{"Line Items", summary.LineItems.ToString(CultureInfo.InvariantCulture), "Items and services"},
                    new[]{"Opening Cash", summary.OpeningCash.ToString("C"), "Open Shift starting drawer"},
                    new[]{"Cash Sales", summary.CashSales.ToString("C"), "Closed cash payments"},
                    new[]{"Pay In", summary.PayIn.ToString("C"), "Cash added"},
                    new[]{"Pay Out", summary.PayOut.ToString("C"), "Cash removed"},
                    new[]{"Drawer Movement", summary.DrawerMovement.ToString("C"), "Pay in - pay out"},
                    new[]{"Expected Drawer Cash", summary.DrawerCash.ToString("C"), "Opening + cash sales + movements"},
                    new[]{"Closing Cash Counted", summary.ClosingCash.ToString("C"), "Close Shift drawer count"},
                    new[]{"Drawer Over / Short", summary.OverShort.ToString("C"), "Closing count - expected"},
                    new[]{"Cash Account Balance", summary.CashAccountBalance.ToString("C"), "Configured drawer account"},
                }, null);
        }
        if (ShouldInclude("cash_availability"))
        {
            AddReportTable(document, "Cash Availability", "Expected cash available from this report period.",
            new[] { "Item", "Amount", "Notes" },
            new[]
            {
                new[]{"Opening Cash", summary.OpeningCash.ToString("C"), "Starting drawer cash"},
                new[]{"Cash Sales", summary.CashSales.ToString("C"), $"{paymentMethods.FirstOrDefault(method => string.Equals(method.MethodType, "cash", StringComparison.OrdinalIgnoreCase))?.Orders ?? 0} cash order(s)"},
                new[]{"Pay In", summary.PayIn.ToString("C"), "Cash added"},
                new[]{"Pay Out", summary.PayOut.ToString("C"), "Cash removed"},
                new[]{"Drawer Movement Net", summary.DrawerMovement.ToString("C"), "Pay in - pay out"},
                new[]{"Expected Drawer Cash", summary.DrawerCash.ToString("C"), "Opening + cash sales + movement"},
                new[]{"Closing Cash Counted", summary.ClosingCash.ToString("C"), "Completed Close Shift count"},
                new[]{"Drawer Over / Short", summary.OverShort.ToString("C"), "Closing count - expected"},
                new[]{"Cash Account Balance", summary.CashAccountBalance.ToString("C"), "Owner cash account"}}, null);
        }

        if (ShouldInclude("payments"))
        {
            // Every table in this method prints a single placeholder row when its collection is
            // empty, so a section heading is never followed by a bare header row.
            AddReportTable(document, "Payments", "Closed orders by payment method.",
                new[] { "Method", "Orders", "Total" },
                paymentMethods.Count == 0
                    ? new[] { new[]{"No payments", "0", "$0.00"} }
                    : paymentMethods.Select(method => new[]{method.Method, method.Orders.ToString(CultureInfo.InvariantCulture), method.Total.ToString("C")}).ToArray(), null);
        }

        if (ShouldInclude("store_shifts"))
        {
            AddReportTable(document, "Open Shift / Close Shift", "Daily drawer accountability for this store.",
                new[] { "Date", "Opened By", "Opening", "Expected", "Closing", "Over / Short", "Status" },
                businessShifts.Count == 0
                    ? new[] { new[]{"No store shifts", "", "$0.00", "", "", "", ""} }
                    : businessShifts.Select(row => new[]
                    {
                        row.Date,
                        row.OpenedBy,
                        row.OpeningCash.ToString("C"),
                        row.ExpectedCash?.ToString("C") ?? "In progress",
                        row.ClosingCash?.ToString("C") ?? "",
                        row.OverShort?.ToString("C") ?? "",
                        row.Status
                    }).ToArray(), null);
        }

        if (ShouldInclude("cash_movement"))
        {
            AddReportTable(document, "Cash Movement", "Pay in / pay out activity for the location.",
                new[] { "Time", "Type", "Amount", "Note" },
                cashMovement.Count == 0
                    ? new[] { new[]{"No cash movement", "", "$0.00", ""} }
                    : cashMovement.Select(row => new[]{row.Time, row.Type, row.Amount.ToString("C"), row.Note}).ToArray(), null);
        }

        // Drawer activity follows its own rule from the report mode and the cash drawer settings,
        // not the section list. Its explicit column weights give Reason 1.8 shares against 0.7 for
        // Time.
        if (EodReportSectionPolicy.ShouldPrintDrawerActivity(isConfigurableEodReport, window.settings.CashDrawer))
        {
            AddReportTable(document, "Drawer Activity", "Manual drawer access recorded by PitPro for this report period.",
                new[] { "Time", "Result", "Reason", "Requested By", "Authorized By", "Workstation" },
                drawerActivity.Count == 0
                    ? new[] { new[] { "No drawer activity", "", "", "", "", "" } }
                    : drawerActivity.Select(row => new[]
                    {
                        row.Time,
                        row.Outcome,
                        row.Reason,
                        row.RequestedBy,
                        row.AuthorizedBy,
                        row.Workstation
                    }).ToArray(), new[] { 0.7, 0.8, 1.8, 1.1, 1.1, 1.2 });
        }

        // The oil, category and item usage tables below share the "items_used" key, so they are
        // always included or left out together.
        if (ShouldInclude("items_used"))
        {
            AddReportTable(document, "Oil Usage by Supply", "Bottled and bulk/non-bottled oil are counted separately from completed orders.",
                new[] { "Supply", "Services", "Oil Used", "Revenue" },
                oilUsage.Count == 0
                    ? new[] { new[] { "No oil usage", "0", "0 qt", "$0.00" } }
                    : oilUsage.Select(row => new[] { row.Label, row.Services.ToString(CultureInfo.InvariantCulture), row.QuantityText, row.Total.ToString("C") }).ToArray(), null);
        }

        if (ShouldInclude("items_used"))
        {
            AddReportTable(document, "Category Usage", "Completed-order quantities grouped by category. Oil is shown in quarts.",
                new[] { "Category", "Count / Used", "Revenue" },
                categoryUsage.Count == 0
                    ? new[] { new[] { "No category usage", "0", "$0.00" } }
                    : categoryUsage.Select(row => new[] { row.Label, row.QuantityText, row.Total.ToString("C") }).ToArray(), null);
        }

        if (ShouldInclude("items_used"))
        {
            AddReportTable(document, "Items Used", "Grouped by invoice line.",
                new[] { "Item", "Qty", "Total" },
                itemUsage.Count == 0
                    ? new[] { new[] { "No items", "0", "$0.00" } }
                    : itemUsage.Select(row => new[] { row.Item, row.Qty.ToString("0.##", CultureInfo.CurrentCulture), row.Total.ToString("C") }).ToArray(), null);
        }

        if (ShouldInclude("sales_by_user"))
        {
            AddReportTable(document, "Sales by User", "Orders are attributed to the active password or PIN-authenticated staff member.",
                new[] { "User", "Role", "Orders", "Sales", "Average Ticket" },
                userSales.Count == 0
                    ? new[] { new[] { "No attributed sales", "", "0", "$0.00", "$0.00" } }
                    : userSales.Select(row => new[]
                    {
                        row.UserName,
                        row.Role,
                        row.Orders.ToString(CultureInfo.InvariantCulture),
                        row.Sales.ToString("C"),
                        row.AverageTicket.ToString("C"),
                    }).ToArray(), null);
        }

        if (ShouldInclude("team_hours_sales"))
        {
            AddReportTable(document, "Team Hours & Sales", "Clocked hours and attributed closed-order sales for the same store and period.",
                new[] { "User", "Role", "Shifts", "Hours", "Orders", "Sales" },
                workforce.Count == 0
                    ? new[] { new[] { "No staff activity", "", "0", "0.00", "0", "$0.00" } }
                    : workforce.Select(row => new[]
                    {
                        row.UserName,
                        row.Role + (row.IsClockedIn ? " · Clocked In" : ""),
                        row.Shifts.ToString(CultureInfo.InvariantCulture),
                        row.Hours.ToString("0.00", CultureInfo.CurrentCulture),
                        row.Orders.ToString(CultureInfo.InvariantCulture),
                        row.Sales.ToString("C"),
                    }).ToArray(), null);
        }

        if (ShouldInclude("clock_detail"))
        {
            // When the entry list was cut short, the subtitle says so and suggests a shorter
            // period instead of describing the list as complete.
            AddReportTable(document, "Clock In / Out Detail", summary.TimeClockEntriesTruncated ? "The first 1,000 entries are shown. Choose a shorter period for a complete printed list." : "Individual time-clock entries for the selected period.",
                new[] { "Date", "User", "Clock In", "Clock Out", "Hours", "Status" },
                timeClockEntries.Count == 0
                    ? new[] { new[] { "No time entries", "", "", "", "0.00", "" } }
                    : timeClockEntries.Select(row => new[]
                    {
                        row.Date,
                        row.UserName,
                        row.ClockIn,
                        row.ClockOut,
                        row.Hours.ToString("0.00", CultureInfo.CurrentCulture),
                        row.Status,
                    }).ToArray(), null);
        }

        if (ShouldInclude("order_timeline"))
        {
            AddReportTable(document, "Order Timeline", "Closed orders by checkout time.",
                new[] { "Time", "Invoice", "Vehicle", "Customer", "Status", "Total" },
                timeline.Count == 0
                    ? new[] { new[] { "No closed orders", "", "", "", "", "$0.00" } }
                    : timeline.Select(row => new[] { row.Time, row.OrderNumber, row.Vehicle, row.Customer, row.Status, row.Total.ToString("C") }).ToArray(), null);
        }

        // The finished document goes to the shared printer path under printTitle with the "report"
        // kind.
        PrintingController.PrintDocument(window, document, printTitle, "report", null, null);
    }

    /// <summary>
    /// Appends a two-cell label/value row in which both cells share the same weight, bold or
    /// normal.
    /// </summary>
    internal static void AddReportRow(TableRowGroup group, string label, string value, bool bold = false)
    {
        var row = new TableRow();
        row.Cells.Add(new TableCell(new Paragraph(new Run(label))) { FontWeight = bold ? System.Windows.FontWeights.Bold : System.Windows.FontWeights.Normal });
        row.Cells.Add(new TableCell(new Paragraph(new Run(value))) { FontWeight = bold ? System.Windows.FontWeights.Bold : System.Windows.FontWeights.Normal });
        group.Rows.Add(row);
    }

    /// <summary>
    /// Appends a heading, an optional grey subtitle and a table with one bold header row and one
    /// row per string array. A blank or whitespace subtitle is skipped.
    /// </summary>
    internal static void AddReportTable(FlowDocument document, string title, string subtitle, IReadOnlyList<string> columns, IReadOnlyList<string[]> rows, IReadOnlyList<double>? columnWeights = null)
    {
        document.Blocks.Add(new Paragraph(new Run(title)) { FontSize = 15, FontWeight = System.Windows.FontWeights.Bold, Margin = new System.Windows.Thickness(0, 12, 0, 0) });
        if (!string.IsNullOrWhiteSpace(subtitle))
        {
            document.Blocks.Add(new Paragraph(new Run(subtitle)) { Foreground = MainWindow.BrushFrom("#64748B"), FontSize = 10, Margin = new System.Windows.Thickness(0, 0, 0, 4) });
        }

        var table = new Table { CellSpacing = 0, Margin = new System.Windows.Thickness(0, 0, 0, 6) };
        var columnCount = columns.Count;
        for (var colIndex = 0; colIndex < columnCount; colIndex++)
        {
            // Columns are star-sized. A column without a matching weight gets 1, so weights of {2}
            // across three columns give 2*, 1*, 1*, and the first column takes half the width.
            table.Columns.Add(new TableColumn { Width = new System.Windows.GridLength(columnWeights != null && colIndex < columnWeights.Count ? columnWeights[colIndex] : 1, System.Windows.GridUnitType.Star) });
        }
        var group = new TableRowGroup();
        table.RowGroups.Add(group);
        var header = new TableRow { Background = MainWindow.BrushFrom("#F1F5F9") };
        foreach (var heading in columns)
        {
            header.Cells.Add(new TableCell(new Paragraph(new Run(heading)))
            {
                FontWeight = System.Windows.FontWeights.Bold,
                FontSize = 10,
                Padding = new System.Windows.Thickness(4, 3, 4, 3),
                BorderBrush = MainWindow.BrushFrom("#CBD5E1"),
                BorderThickness = new System.Windows.Thickness(0, 0, 0, 1),
            });
        }
        group.Rows.Add(header);
        foreach (var rowValues in rows)
        {
            var row = new TableRow();
            for (var colIndex = 0; colIndex < columnCount; colIndex++)
            {
                // Short rows are padded with empty cells, and values beyond the column count are
                // dropped, so every row has exactly as many cells as there are headings.
                var value = colIndex < rowValues.Length ? rowValues[colIndex] : "";
                row.Cells.Add(new TableCell(new Paragraph(new Run(value)))
                {
                    FontSize = 9.5,
                    Padding = new System.Windows.Thickness(4, 2, 4, 2),
                    BorderBrush = MainWindow.BrushFrom("#E2E8F0"),
                    BorderThickness = new System.Windows.Thickness(0, 0, 0, 1),
                });
            }
            group.Rows.Add(row);
        }
        document.Blocks.Add(table);
    }

    /// <summary>
    /// Replaces the whole card grid with a single green "Saved" card that shows the message, hides
    /// the input panel and refreshes the shell.
    /// </summary>
    internal static void ShowManagementMessage(this MainWindow window, string message)
    {
        window.Cards.Clear();
        window.Cards.Add(window.InfoCard("saved", "Saved", message, "Ready", window.green, "\uE946"));
        window.showInput = false;
        ShellPresentationController.RefreshShell(window, true);
    }
}
