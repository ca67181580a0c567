/*
 * Runs the management side of the main window: a cash drawer entry form for pay in and pay out,
 * the End of Day card dashboard, and printable A4 reports. Every method is an extension on
 * MainWindow and works on the window's shared fields, such as currentScreen, Cards, showCashForm
 * and currentShiftSummary. It raises property-change notifications for values it sets on plain
 * fields, then calls RefreshShell so the bound UI updates. RenderEndOfDay stores the loaded
 * ShiftSummary in currentShiftSummary, and PrintEndOfDayReport and PrintManagerReport print from
 * that stored value, so a summary has to be loaded before either can print.
 * PrintShiftSummaryReport turns one ShiftSummary into a FlowDocument, using AddReportTable for
 * each table, and passes it to PrintingController.
 */
using System.Diagnostics;
using System.Globalization;
using System.Net.Http;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Documents;
using System.Windows.Media;
using System.Windows.Threading;

namespace MelreVo;

/// <summary>
/// Holds no state of its own. Each method reads and writes fields on the MainWindow instance it
/// extends, so callers must use the window they intend to change.
/// </summary>
internal static class ManagementReportingController
{
    /// <summary>
    /// Opens the cash entry overlay for one transaction type. The form fields are reset on every
    /// call, so values from an earlier entry never carry into a new one.
    /// </summary>
    internal static void ShowCashEntry(this MainWindow window, string type)
    {
        // The type is stored in its normalized form. SaveCashEntryAsync reads this field later,
        // and so do the header texts notified below.
        window.cashEntryType = CashTransactionType.Normalize(type);
        window.CashAmountText = "";
        // The category defaults to "Cash Drawer" on every opening, not to the last category the
        // user chose.
        window.CashCategoryText = "Cash Drawer";
        window.CashReferenceText = "";
        window.CashNotesText = "";
        window.CashEntryError = "";
        // showCashForm is a plain field. The overlay only appears because CashFormVisibility is
        // notified right after this assignment.
        window.showCashForm = true;
        window.OnPropertyChanged(nameof(window.CashFormVisibility));
        // These header properties are not assigned here. They are raised by name so bindings read
        // them again after cashEntryType has changed.
        window.OnPropertyChanged(nameof(window.CashEntryEyebrow));
        window.OnPropertyChanged(nameof(window.CashEntryTitle));
        window.OnPropertyChanged(nameof(window.CashEntrySubtitle));
        window.OnPropertyChanged(nameof(window.CashEntryActionText));
        window.RefreshShell();
        // Focus is queued at Input priority, which the dispatcher runs after render and loaded
        // work. The overlay is therefore visible and laid out before the amount box asks for
        // focus.
        window.Dispatcher.BeginInvoke(
            window.CashEntryOverlayRoot.FocusAmountInput,
            System.Windows.Threading.DispatcherPriority.Input);
    }

    /// <summary>
    /// Hides the overlay and clears the error only. The amount, category, reference and notes keep
    /// their text until the next ShowCashEntry resets them.
    /// </summary>
    internal static void CloseCashEntry(this MainWindow window)
    {
        window.showCashForm = false;
        window.CashEntryError = "";
        window.OnPropertyChanged(nameof(window.CashFormVisibility));
        window.RefreshShell();
    }

    /// <summary>
    /// Validates the amount, saves it through the api inside WithBusyAsync, and then either
    /// finishes the flow or leaves the form open with an error.
    /// </summary>
    internal static async System.Threading.Tasks.Task SaveCashEntryAsync(this MainWindow window)
    {
        // TryParse uses the current culture. Text such as "abc", "0" or "-5" fails this check, so
        // only a parsed amount above zero is sent.
        if (!decimal.TryParse(window.CashAmountText, out var amount) || amount <= 0)
        {
            window.CashEntryError = "Enter a valid cash amount.";
            return;
        }

        window.CashEntryError = "";
        CashResult? savedCash = null;
        // The type is copied before the await. A change to cashEntryType while the save is in
        // flight cannot change what is saved or which drawer action follows.
        string savedCashType = window.cashEntryType;
        // savedCash is only assigned inside the lambda. If the api call does not complete, it
        // stays null and the error branch below runs.
        await window.WithBusyAsync("Saving drawer entry", async () =>
        {
            savedCash = await window.api.RecordCashAsync(
                savedCashType,
                amount,
                window.CashCategoryText,
                window.CashReferenceText,
                window.CashNotesText,
                window.lifetime.Token);
            // The footer shows the server's message whether or not the result is Ok.
            window.FooterRight = savedCash.Message;
        });

        // Only an Ok result closes the form. On any other outcome the form stays open with the
        // user's values so they can correct them and retry.
        if (savedCash is not null && savedCash.Ok)
        {
            // The summary refresh is started without being awaited, so it runs alongside the
            // navigation and the drawer step that follow.
            window.RefreshShiftSummaryAsync();
            window.CloseCashEntry();
            window.ShowManagement();
            // The drawer step gets the captured type and amount rather than reading the form,
            // whose fields belong to the next entry once it opens.
            window.TryOpenCashDrawerAfterCashMovementAsync(
                savedCashType,
                amount,
                savedCash.Message);
            return;
        }

        // The error text is chosen in order: the server's message, then whatever the footer holds,
        // then a generic text. For example, a null result with the footer set to "Timed out" shows
        // "Timed out".
        window.CashEntryError = !string.IsNullOrWhiteSpace(savedCash?.Message)
            ? savedCash.Message
            : !string.IsNullOrWhiteSpace(window.FooterRight)
                ? window.FooterRight
                : "The drawer entry could not be saved. Try again.";
    }

    /// <summary>
    /// Switches to the End of Day screen, shows a loading card, then loads in two stages. A
    /// workstation preview is rendered first if it is available, and then the full summary replaces
    /// it.
    /// </summary>
    internal static async System.Threading.Tasks.Task ShowEndOfDayAsync(this MainWindow window)
    {
        // currentScreen is set before any await. The checks after each await can then tell whether
        // the user has since moved to another screen.
        window.currentScreen = "eod";
        window.HeaderTitle = "End Of Day";
        window.ScreenTitle = "Day report";
        window.ScreenSubtitle = "Today's closed orders, drawer cash, and payment totals.";
        window.showInput = false;
        window.showInvoice = false;
        // End of Day cards are laid out in three columns.
        window.CardColumns = 3;
        window.Cards.Clear();
        window.Cards.Add(window.InfoCard("loading", "Loading totals", "Reading today's closed payments.", "End of day", window.blue, "\uE895"));
        window.RefreshShell(clearFooter: true);

        try
        {
            try
            {
                // The preview may be rendered by RenderEndOfDay. That also sets
                // currentShiftSummary, so printing can use the preview if the full summary later
                // fails.
                var posPreview = await window.api.GetWorkstationEndOfDaySummaryAsync(window.lifetime.Token);
                if (window.currentScreen == "eod")
                {
                    window.RenderEndOfDay(posPreview);
                }
            }
            catch (Exception posPreviewException) when (!window.lifetime.IsCancellationRequested)
            {
                // A preview failure is only logged, and loading continues with the full summary.
                // The filter lets a failure that happens during cancellation pass to the outer
                // catch instead.
                FileLogger.Warning("Workstation EOD preview unavailable: " + posPreviewException.Message);
            }

            // The full summary is always requested, even when the preview rendered. Its
            // RenderEndOfDay call clears and rebuilds all cards, replacing the preview.
            var summary = await window.api.GetEndOfDaySummaryAsync(window.lifetime.Token);
            if (window.currentScreen == "eod")
            {
                window.RenderEndOfDay(summary);
            }
        }
        catch (Exception ex)
        {
            // A late failure after the user has left the screen must not clear the cards that now
            // belong to another screen.
            if (window.currentScreen != "eod")
            {
                return;
            }
            window.Cards.Clear();
            window.Cards.Add(window.InfoCard("eod-error", "End of Day unavailable", ex.Message, "Try again", window.orange, "\uE783"));
            // The Print card stays available after an error. PrintEndOfDayReport prints whatever
            // summary was stored earlier, or tells the user to load one first.
            window.Cards.Add(window.MenuCard("print-eod", "Print Report", "Portrait end-of-day report.", "Printer", window.red, "\uE749"));
            window.RefreshShell(clearFooter: true);
        }
    }

    /// <summary>
    /// Leaves the End of Day open-orders overlay. It hides that overlay and clears the shift-block
    /// flags and message before loading the open orders list, so that list does not show the block
    /// state.
    /// </summary>
    internal static async System.Threading.Tasks.Task ShowOpenOrdersFromEodAsync(this MainWindow window)
    {
        window.showEodOpenOrdersOverlay = false;
        window.openOrdersBlockFromStoreShift = false;
        window.OpenOrdersBlockActionMessage = "";
        window.OnPropertyChanged(nameof(window.EodOpenOrdersOverlayVisibility));
        window.OnPropertyChanged(nameof(window.CloseOpenOrdersAndShiftVisibility));
        await window.LoadOpenOrdersAsync();
    }

    /// <summary>
    /// Caches the summary for printing, sets a subtitle that describes where the totals came from,
    /// and rebuilds the card list in a fixed order.
    /// </summary>
    internal static void RenderEndOfDay(this MainWindow window, ShiftSummary summary)
    {
        window.currentShiftSummary = summary;
        // The subtitle cases are checked in priority order: server-confirmed totals, then a local
        // ledger with incomplete coverage, then an offline snapshot. If none matches, the subtitle
        // set by ShowEndOfDayAsync stays.
        if (summary.EodBackendConfirmed)
        {
            window.ScreenSubtitle = "Confirmed store totals · Local work awaiting sync or verification is shown separately and excluded.";
        }
        else if (summary.IsLocalLedgerSummary && summary.LocalLedgerCoverageIncomplete)
        {
            window.ScreenSubtitle = "Workstation sales only · Earlier sales, refunds, shifts, drawer activity and staff hours may be missing.";
        }
        else if (summary.IsOfflineLocalSummary)
        {
            // The count is pluralized: 1 gives "1 locally saved transaction", and 3 gives "3
            // locally saved transactions".
            window.ScreenSubtitle = summary.LocalPendingTransactionCount == 0
                ? "Report · last available totals; no locally saved transactions are pending."
                : $"Report · last available totals; includes {summary.LocalPendingTransactionCount} locally saved transaction{(summary.LocalPendingTransactionCount == 1 ? "" : "s")} awaiting confirmation.";
        }
        // A null payment list is treated as empty, which leads to the "payments-empty" placeholder
        // card further down.
        var methods = summary.PaymentMethods ?? Array.Empty<PaymentMethodTotal>();
        // The sales figure comes from ReportSalesTotalPolicy rather than straight from one summary
        // field. The printed report uses the same value.
        var sales = ReportSalesTotalPolicy.Resolve(summary);
        window.Cards.Clear();
        // The "C" format follows the current culture's currency symbol and separators.
        window.Cards.Add(window.InfoCard(
            "total-transactions",
            "Total Transactions",
            summary.TotalTransactions.ToString("C"),
            summary.IsLocalLedgerSummary
                ? "Recorded cash and card activity · coverage may be incomplete"
                : "Cash + cards - voids - returns + pay in - pay out · fleet excluded",
            window.green,
            "\uE8C7"));
        if (summary.EodBackendConfirmed)
        {
            // The pending-work card is shown for confirmed totals only when there is pending local
            // sales or cash activity, or when the local state is unknown.
            if (summary.EodPendingLocalSales > 0 || summary.EodPendingLocalCashMovements > 0 || summary.EodLocalStateUnknown)
            {
                window.Cards.Add(window.InfoCard(
                    "pending-local-eod",
                    "Awaiting sync or verification",
                    $"{summary.EodPendingLocalSales} sale(s) · {summary.EodPendingLocalCashMovements} cash movement(s)",
                    summary.EodLocalStateUnknown
                        ? "Local evidence is incomplete; review sync status. Pending work is excluded from confirmed totals."
                        : "Excluded from confirmed totals until the server accepts it.",
                    window.orange,
                    "\uE823"));
            }
        }
        // The time zone warning only applies to local-ledger summaries, because those compute
        // business days on this workstation.
        if (summary.IsLocalLedgerSummary && summary.LocalBusinessTimezoneUnknown)
        {
            window.Cards.Add(window.InfoCard(
                "timezone-unknown",
                "Store time zone unavailable",
                "Using workstation time",
                "Business-day totals depend on this PC's clock and time zone.",
                window.orange,
                "\uE823"));
        }
        // This block and the next two share one condition. Offline snapshots that are neither
        // local-ledger nor server-confirmed never show these evidence cards.
        if (summary.IsLocalLedgerSummary || summary.EodBackendConfirmed)
        {
            if (summary.LocalUnconfirmedTerminalPayments > 0 || summary.LocalApprovedUnclosedTerminalPayments > 0)
            {
                window.Cards.Add(window.InfoCard(
                    "terminal-evidence",
                    "Card payments not finalized",
                    $"{summary.LocalUnconfirmedTerminalPayments} unconfirmed · {summary.LocalApprovedUnclosedTerminalPayments} approved, sale not closed",
                    "These requests are not counted as completed sales.",
                    window.orange,
                    "\uE8C7"));
            }
        }
        if (summary.IsLocalLedgerSummary || summary.EodBackendConfirmed)
        {
            if (summary.LocalUnconfirmedAdjustments > 0)
            {
                window.Cards.Add(window.InfoCard(
                    "adjustment-evidence",
                    "Adjustments not confirmed",
                    summary.LocalUnconfirmedAdjustments.ToString(CultureInfo.InvariantCulture),
                    "These requests are not counted as completed adjustments.",
                    window.orange,
                    "\uE8C7"));
            }
        }
        if (summary.IsLocalLedgerSummary || summary.EodBackendConfirmed)
        {
            if (summary.LocalSalesWithUnknownCloseTime > 0)
            {
                window.Cards.Add(window.InfoCard(
                    "undated-sales",
                    "Sales with unknown close time",
                    summary.LocalSalesWithUnknownCloseTime.ToString(CultureInfo.InvariantCulture),
                    "These sales cannot be assigned to a business day and are excluded from daily totals.",
                    window.orange,
                    "\uE823"));
            }
        }
        // Older cash records are only reported for local-ledger summaries, and only when at least
        // one exists.
        if (summary.IsLocalLedgerSummary && summary.LocalHistoricalCashEvidenceCount > 0)
        {
            window.Cards.Add(window.InfoCard(
                "historical-cash-evidence",
                "Older cash sale records",
                summary.LocalHistoricalCashEvidenceCount.ToString(CultureInfo.InvariantCulture) + " on this PC",
                "Excluded from totals: later refunds or voids cannot be verified from these records.",
                window.orange,
                "\uE823"));
        }
        if (summary.IsLocalLedgerSummary && summary.LocalRecallDetailsIncomplete)
        {
            window.Cards.Add(window.InfoCard(
                "recall-details",
                "Recall details incomplete",
                "Financial totals updated",
                "Item, category, oil usage and staff details may not include changes made during Recall.",
                window.orange,
                "\uE823"));
        }
        // The customer mix card appears whenever a daily report is attached. For a local-ledger
        // summary its value reads "Unavailable" even though the report exists.
        var dailyReport = summary.DailySalesReport;
        if (dailyReport is not null)
        {
            window.Cards.Add(window.InfoCard(
                "customer-mix",
                "New / Repeat Customers",
                summary.IsLocalLedgerSummary
                    ? "Unavailable"
                    : $"{dailyReport.NewCustomers} new · {dailyReport.RepeatCustomers} repeat",
                $"{dailyReport.AnonymousTickets} anonymous ticket(s) separately",
                window.blue,
                "\uE77B"));
        }
        window.Cards.Add(window.InfoCard("sales", "Sales Total", sales.ToString("C"), "Closed orders today", window.green, "\uE8C7"));
        window.Cards.Add(window.InfoCard("vehicles", "Vehicles Served", summary.ServedVehicles.ToString(CultureInfo.InvariantCulture), "Closed vehicles today", window.green, "\uE804"));
        window.Cards.Add(window.InfoCard("oil", "Oil Changes", EodReportMetricPolicy.OilChanges(summary), "Closed oil services", window.orange, "\uE9CE"));
        // Open orders are not known from the local ledger, so that case shows "Unavailable"
        // instead of a count.
        window.Cards.Add(window.InfoCard(
            "open",
            "Open Orders",
            summary.IsLocalLedgerSummary ? "Unavailable" : summary.OpenOrders.ToString(CultureInfo.InvariantCulture),
            "Still active today",
            window.blue,
            "\uE8A5"));
        // Opening cash shows "Unavailable" only when the summary is from the local ledger and also
        // has no shift records.
        window.Cards.Add(window.InfoCard(
            "opening-cash",
            "Opening Cash",
            summary.IsLocalLedgerSummary && summary.BusinessShiftCount == 0
                ? "Unavailable"
                : summary.OpeningCash.ToString("C"),
            summary.IsLocalLedgerSummary
                ? "Recorded local shift openings · coverage may be incomplete"
                : $"{summary.BusinessShiftCount} Open Shift record(s)",
            window.blue,
            "\uE8C7"));
        // Expected cash is withheld for local-ledger summaries, because drawer movements are not
        // part of that figure.
        window.Cards.Add(window.InfoCard(
            "cash",
            "Expected Cash",
            summary.IsLocalLedgerSummary ? "Unavailable" : summary.DrawerCash.ToString("C"),
            summary.IsLocalLedgerSummary
                ? "Drawer movements are not yet included"
                : "Opening + cash sales + in - out",
            window.orange,
            "\uEAFD"));
        // The Closing Cash card needs at least one shift. For local-ledger summaries it also needs
        // at least one shift with a counted closing amount.
        if (summary.BusinessShiftCount > 0 &&
            (!summary.IsLocalLedgerSummary || (summary.BusinessShifts ?? Array.Empty<BusinessShiftSummary>()).Any(shift => shift.ClosingCash.HasValue)))
        {
            window.Cards.Add(window.InfoCard(
                "closing-cash",
                "Closing Cash",
                summary.ClosingCash.ToString("C"),
                summary.IsLocalLedgerSummary
                    ? "Recorded counts · expected cash unavailable"
                    : $"Over / short {summary.OverShort:C}",
                summary.IsLocalLedgerSummary || Math.Abs(summary.OverShort) < 0.01m ? window.green : window.red,
                "\uE73E"));
        }
        if (methods.Count > 0)
        {
            foreach (var method in methods)
            {
                // PaymentMethodVisual picks the accent and icon from the method name and type.
                // Each card id is built from the sanitized method name.
                var visual = window.PaymentMethodVisual(method.Method, method.MethodType);
                window.Cards.Add(window.InfoCard(
                    "payment-" + ProductNavigationPolicy.SanitizeCardId(method.Method),
                    method.Method,
                    method.Total.ToString("C"),
                    $"{method.Orders} order(s)",
                    visual.Accent,
                    visual.Icon));
            }
        }
        else
        {
            // Placeholder card shown when the summary has no payment method rows.
            window.Cards.Add(window.InfoCard("payments-empty", "Payment Totals", "$0.00", "No closed payments today", window.slate, "\uE8C7"));
        }
        var oilSupplyUsage = summary.OilSupplyUsage ?? Array.Empty<OilSupplyUsageSummary>();
        if (oilSupplyUsage.Count > 0)
        {
            // The header card totals every row's Qty with up to two decimals. For example, rows of
            // 4.5 and 5 show "9.5 qt".
            window.Cards.Add(window.InfoCard(
                "oil-supply-usage",
                "Oil Usage by Supply",
                $"{oilSupplyUsage.Sum(row => row.Qty):0.##} qt",
                "Bottled and bulk/non-bottled usage",
                window.orange,
                "\uE9CE"));
            foreach (var row in oilSupplyUsage)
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
                // Only the "engine_oil" category, in any letter case, gets the oil colour and
                // icon.
                var oil = string.Equals(row.Category, "engine_oil", StringComparison.OrdinalIgnoreCase);
                window.Cards.Add(window.InfoCard(
                    "category-" + ProductNavigationPolicy.SanitizeCardId(row.Category),
                    row.Label,
                    row.QuantityText,
                    $"{row.Total:C} revenue",
                    oil ? window.orange : window.blue,
                    oil ? "\uE9CE" : "\uE9D9"));
            }
        }
        window.Cards.Add(window.MenuCard("print-eod", "Print Report", "Portrait end-of-day report.", "Printer", window.red, "\uE749"));
        // The Close Shift card needs a known store shift status that reports open. A null status
        // hides the card.
        if (window.currentStoreShiftStatus?.IsOpen == true)
        {
            window.Cards.Add(window.MenuCard("store-shift", "Close Shift", "Count and reconcile the cash drawer.", "Store open", window.red, "\uE8C7"));
        }
        window.Cards.Add(window.MenuCard("view-daily-sales-report", "Daily Sales Report", "Service groups, customer mix and daily sales reconciliation.", "View report", window.blue, "\uE749"));
        window.Cards.Add(window.MenuCard("sold-oil-report", "Oil Products Sold", "Open the same secure printable report used by the Owner mobile app.", "Web report", window.blue, "\uE749"));
        window.Cards.Add(window.MenuCard("sold-non-oil-report", "Non-oil Products Sold", "Completed-order stock usage, sales and current stock.", "Web report", window.green, "\uE749"));
        // The footer is cleared along with the refresh, so messages from an earlier screen do not
        // remain.
        window.RefreshShell(clearFooter: true);
    }

    /// <summary>
    /// Prints the summary already on screen without fetching again. The print result is discarded.
    /// </summary>
    internal static void PrintEndOfDayReport(this MainWindow window)
    {
        if (window.currentShiftSummary is null)
        {
            window.FooterRight = "Load End of Day before printing.";
            return;
        }
        _ = PrintShiftSummaryReport(window, window.currentShiftSummary, "End Of Day Report", "Today", "End of Day Report");
    }

    /// <summary>
    /// Fetches a fresh summary every time, under the global processing indicator, and prints it
    /// with the Close Shift titles.
    /// </summary>
    internal static async System.Threading.Tasks.Task PrintCloseShiftReportAsync(this MainWindow window)
    {
        try
        {
            ShiftSummary? summary = null;
            await window.WithBusyAsync(
                "Loading Close Shift report",
                async () => summary = await window.api.GetEndOfDaySummaryAsync(window.lifetime.Token),
                showGlobalProcessing: true);
            // summary stays null if the busy wrapper did not complete the fetch. In that case
            // nothing is printed.
            if (summary is not null)
            {
                _ = PrintShiftSummaryReport(
                    window,
                    summary,
                    "Close Shift Report",
                    "Today (whole store day)",
                    "Close Shift Report");
            }
        }
        catch (Exception ex)
        {
            // Exceptions that reach this method are reported in the footer rather than in a
            // dialog.
            window.FooterRight = "Close Shift report could not be printed: " + ex.Message;
        }
    }

    /// <summary>
    /// Prints the End of Day report after a shift closes, but only while the post-close print
    /// prompt is showing.
    /// </summary>
    internal static async System.Threading.Tasks.Task PrintCompletedShiftEodReportAsync(this MainWindow window)
    {
        if (!window.showStoreShiftEodPrintPrompt)
            return;
        // The prompt is dismissed first, so a second click on it returns at the guard above
        // instead of printing twice.
        window.DismissStoreShiftEodPrintPrompt();
        window.ShowPrintProcessingOverlay("End of Day Report", "report");
        window.PrintProcessingTitle = "Preparing End of Day Report";
        window.PrintProcessingMessage = "Loading the completed shift report for the EOD printer.";
        // The empty callback at Render priority waits until the processing overlay has been drawn,
        // before the network call begins.
        await window.Dispatcher.InvokeAsync(() => { }, DispatcherPriority.Render);
        try
        {
            var summary = await window.api.GetEndOfDaySummaryAsync(window.lifetime.Token);
            window.PrintProcessingTitle = "Printing End of Day Report";
            window.PrintProcessingMessage = "Sending the report to the configured EOD printer.";
            // When the print call returns false, the overlay is closed here. When it returns true,
            // the overlay is left as it is.
            if (!window.PrintShiftSummaryReport(summary, "End Of Day Report", "Today", "End of Day Report"))
                window.ClosePrintProcessingOverlay();
        }
        catch (Exception ex)
        {
            FileLogger.Error("Completed shift EOD report could not be prepared for printing.", ex);
            // The error overlay tells the user the shift is already closed, so a failed print does
            // not suggest the close failed.
            window.ShowPrintErrorOverlay("End of Day report unavailable", "The shift is closed, but the report could not be printed. Open End of Day to try again. " + ex.Message);
        }
    }

    /// <summary>
    /// Prints the report currently loaded on the reports screen. The range label becomes both the
    /// subtitle and part of the print title.
    /// </summary>
    internal static void PrintManagerReport(this MainWindow window)
    {
        if (window.currentShiftSummary is null)
        {
            window.FooterRight = "Choose and load a report before printing.";
            return;
        }
        // A blank label falls back to a name built from the range key. A label "X" gives the print
        // title "X Report".
        var label = string.IsNullOrWhiteSpace(window.ReportScreen.CurrentRangeLabel)
            ? MainWindow.ReportRangeLabel(window.ReportScreen.CurrentRangeKey)
            : window.ReportScreen.CurrentRangeLabel;
        _ = PrintShiftSummaryReport(window, window.currentShiftSummary, "Sales & Performance Report", label, label + " Report");
    }

    /// <summary>
    /// Builds one A4 FlowDocument from a summary and prints it, returning whatever
    /// PrintingController.PrintDocument returns.
    /// </summary>
    internal static bool PrintShiftSummaryReport(this MainWindow window, ShiftSummary summary, string reportTitle, string rangeLabel, string printTitle)
    {
        var methods = summary.PaymentMethods ?? Array.Empty<PaymentMethodTotal>();
        var sales = ReportSalesTotalPolicy.Resolve(summary);
        // Only these two exact titles, compared ordinally, count as configurable End of Day
        // reports. Any other title, such as the Sales & Performance report, ignores the section
        // settings.
        var isConfigurableEodReport = string.Equals(reportTitle, "End Of Day Report", StringComparison.Ordinal)
            || string.Equals(reportTitle, "Close Shift Report", StringComparison.Ordinal);
        var includedEodSections = EodReportSectionPolicy.Normalize(summary.EodReportSections);
        // For non-configurable reports this always returns true, so each section there depends
        // only on its other conditions.
        bool ShouldInclude(string section) =>
            !isConfigurableEodReport || EodReportSectionPolicy.Includes(includedEodSections, section);
        var document = MainWindow.NewA4Document(window.PrintBusinessName(), reportTitle, "A4");
        // The generated time is local machine time, formatted with the current culture.
        document.Blocks.Add(new Paragraph(new Run($"{rangeLabel} / Generated {DateTime.Now:dddd, MMMM d, yyyy h:mm tt}")));
        // The banners use the same priority as the on-screen subtitle: server-confirmed, then
        // incomplete local ledger, then offline snapshot.
        if (summary.EodBackendConfirmed)
        {
            document.Blocks.Add(new Paragraph(new Run("CONFIRMED STORE TOTALS · Pending workstation activity is excluded until accepted or verified by the server."))
            {
                FontWeight = FontWeights.Bold
            });
            if (summary.EodPendingLocalSales > 0 || summary.EodPendingLocalCashMovements > 0 || summary.EodLocalStateUnknown)
            {
                document.Blocks.Add(new Paragraph(new Run(
                    $"Awaiting sync or verification on this PC: {summary.EodPendingLocalSales} sale(s), {summary.EodPendingLocalCashMovements} cash movement(s)."
                    + (summary.EodLocalStateUnknown ? " Local evidence is incomplete; review sync status." : ""))));
            }
            if (summary.LocalUnconfirmedTerminalPayments > 0 || summary.LocalApprovedUnclosedTerminalPayments > 0)
            {
                document.Blocks.Add(new Paragraph(new Run(
                    $"Card payments not finalized: {summary.LocalUnconfirmedTerminalPayments} unconfirmed; {summary.LocalApprovedUnclosedTerminalPayments} approved but sale not closed. Excluded from confirmed totals.")));
            }
            if (summary.LocalUnconfirmedAdjustments > 0)
            {
                document.Blocks.Add(new Paragraph(new Run(
                    $"Adjustments not confirmed: {summary.LocalUnconfirmedAdjustments}. Excluded from confirmed totals.")));
            }
        }
        else if (summary.IsLocalLedgerSummary && summary.LocalLedgerCoverageIncomplete)
        {
            // A local ledger with incomplete coverage gets a bold warning, followed by one line
            // for each caveat whose count or flag is set.
            document.Blocks.Add(new Paragraph(new Run("WORKSTATION SALES ONLY · Earlier sales, refunds, shifts, drawer activity and staff hours may be missing."))
            {
                FontWeight = FontWeights.Bold,
                Foreground = MainWindow.BrushFrom("#B45309"),
                Margin = new Thickness(0, 0, 0, 6)
            });
            if (summary.LocalUnconfirmedTerminalPayments > 0 || summary.LocalApprovedUnclosedTerminalPayments > 0)
            {
                document.Blocks.Add(new Paragraph(new Run(
                    $"Card payments not finalized: {summary.LocalUnconfirmedTerminalPayments} unconfirmed; {summary.LocalApprovedUnclosedTerminalPayments} approved but sale not closed. Not counted as completed sales.")));
            }
            if (summary.LocalUnconfirmedAdjustments > 0)
            {
                document.Blocks.Add(new Paragraph(new Run(
                    $"Adjustments not confirmed: {summary.LocalUnconfirmedAdjustments}. Not counted as completed adjustments.")));
            }
            if (summary.LocalSalesWithUnknownCloseTime > 0)
            {
                document.Blocks.Add(new Paragraph(new Run(
                    $"Sales with unknown close time: {summary.LocalSalesWithUnknownCloseTime}. Excluded from daily totals because their business day is unknown.")));
            }
            if (summary.LocalHistoricalCashEvidenceCount > 0)
            {
                document.Blocks.Add(new Paragraph(new Run(
                    $"Older cash sale records on this PC: {summary.LocalHistoricalCashEvidenceCount}. Excluded from totals because later refunds or voids cannot be verified.")));
            }
            if (summary.LocalRecallDetailsIncomplete)
            {
                document.Blocks.Add(new Paragraph(new Run(
                    "Recall financial totals include confirmed changes; item, category, oil usage and staff details may not include those changes.")));
            }
            if (summary.LocalBusinessTimezoneUnknown)
            {
                document.Blocks.Add(new Paragraph(new Run(
                    "Store time zone unavailable; business-day totals use this workstation's time zone.")));
            }
        }
        else if (summary.IsOfflineLocalSummary)
        {
            // Offline snapshots show how many locally saved transactions are still pending, or say
            // that none are.
            var offlineStatus = summary.LocalPendingTransactionCount == 0
                ? "REPORT · last available totals; no locally saved transactions pending"
                : $"REPORT · last available totals; {summary.LocalPendingTransactionCount} locally saved transaction(s) awaiting confirmation";
            document.Blocks.Add(new Paragraph(new Run(offlineStatus))
            {
                FontWeight = FontWeights.Bold,
                Foreground = MainWindow.BrushFrom("#B45309"),
                Margin = new Thickness(0, 0, 0, 6)
            });
        }
        // Identifies where the report came from: store, station, the operating system user and the
        // machine name, joined by CompactJoin.
        document.Blocks.Add(new Paragraph(new Run(ProductNavigationPolicy.CompactJoin(
                window.settings.StoreName,
                window.settings.StationName,
                Environment.UserName,
                Environment.MachineName)))
        {
            Foreground = window.slate,
            Margin = new Thickness(0, 0, 0, 10)
        });
        // Configurable End of Day reports use the daily sales section. Other reports get the two
        // fixed totals tables instead.
        if (isConfigurableEodReport)
        {
            if (ShouldInclude("daily_sales"))
            {
                DailySalesReportController.AddDailySalesReport(window, document, summary);
            }
        }
        else
        {
            AddReportTable(document, rangeLabel + " Totals", "", new[] { "Metric", "Value", "Detail" },
            [
                ["Sales Total", (summary.GrossSales > 0m ? summary.GrossSales : sales).ToString("C"), "Before discounts and sales tax"],
                ["Coupons / Discounts", summary.Discounts.ToString("C"), "Checkout reductions"],
                ["Subtotal", summary.Subtotal.ToString("C"), "After discounts, before tax"],
                ["Sales Tax Collected", summary.TaxCollected.ToString("C"), "Period liability"],
                ["Invoice Total", sales.ToString("C"), $"Refunds {summary.Refunds:C}"],
                ["Ticket Count", summary.InvoiceCount.ToString(CultureInfo.InvariantCulture), $"{summary.QuickSaleCount} quick sale(s)"],
                ["Vehicles Served", summary.ServedVehicles.ToString(CultureInfo.InvariantCulture), $"{summary.LineItems} line item(s)"],
                ["Oil Changes", EodReportMetricPolicy.OilChanges(summary), "Closed oil services"],
                ["Average Ticket (Invoices)", summary.AverageInvoiceTicket.ToString("C"), "Gross sales / tickets"],
                ["Average Ticket (Adjusted)", summary.AverageAdjustedTicket.ToString("C"), "After discounts and refunds"],
                ["Average Service Time", MainWindow.FormatReportMinutes(summary.AverageServiceMinutes), "Open-to-close cycle"],
                ["Opening Drawer Cash", summary.OpeningCash.ToString("C"), $"{summary.BusinessShiftCount} store shift(s)"],
                ["Expected Drawer Cash", summary.DrawerCash.ToString("C"), "Opening + cash sales + pay in - pay out"],
                ["Closing Cash Counted", summary.ClosingCash.ToString("C"), $"Over / short {summary.OverShort:C}"],
                ["Labor Hours", summary.LaborTotalHours.ToString("0.00", CultureInfo.CurrentCulture), $"{summary.LaborHoursPerVehicle:0.00} per vehicle"],
                ["Labor Cost", summary.LaborCostConfigured ? summary.LaborCost.ToString("C") : "Not configured", summary.LaborCostConfigured ? $"{summary.LaborCostPercent:0.00}% / {summary.LaborCostPerVehicle:C} per vehicle" : "Set the store cost basis in Daily Statistics"],
                ["Parts Cost", summary.PartsCost.ToString("C"), $"{summary.PartsCostPercent:0.00}% / {summary.PartsCostPerVehicle:C} per vehicle / {summary.PartsCostCoveragePercent:0.#}% cost coverage"]
            ]);
            // The register table repeats drawer figures with their formulas spelled out next to
            // each amount.
            AddReportTable(document, "Register Summary", "Closed payments and cash drawer activity.", new[] { "Item", "Amount", "Notes" },
            [
                ["Subtotal", summary.Subtotal.ToString("C"), "Before tax"],
                ["Tax", summary.TaxCollected.ToString("C"), "Collected today"],
                ["Closed Orders", (summary.IsLocalLedgerSummary ? summary.InvoiceCount : summary.ServedVehicles).ToString(CultureInfo.InvariantCulture), "Completed tickets"],
                ["Line Items", summary.LineItems.ToString(CultureInfo.InvariantCulture), "Items and services"],
                ["Opening Cash", summary.OpeningCash.ToString("C"), "Open Shift starting drawer"],
                ["Cash Sales", summary.CashSales.ToString("C"), "Closed cash payments"],
                ["Pay In", summary.PayIn.ToString("C"), "Cash added"],
                ["Pay Out", summary.PayOut.ToString("C"), "Cash removed"],
                ["Drawer Movement", summary.DrawerMovement.ToString("C"), "Pay in - pay out"],
                ["Expected Drawer Cash", summary.DrawerCash.ToString("C"), "Opening + cash sales + movements"],
                ["Closing Cash Counted", summary.ClosingCash.ToString("C"), "Close Shift drawer count"],
                ["Drawer Over / Short", summary.OverShort.ToString("C"), "Closing count - expected"],
                ["Cash Account Balance", summary.CashAccountBalance.ToString("C"), "Configured drawer account"]
            ]);
        }
        // Cash availability is left out for local-ledger summaries. Its cash order count comes
        // from the first method whose type is "cash", or 0 if there is none.
        if (!summary.IsLocalLedgerSummary && ShouldInclude("cash_availability"))
        {
            AddReportTable(document, "Cash Availability", "Expected cash available from this report period.", new[] { "Item", "Amount", "Notes" },
                new[]
                {
                    new[] { "Opening Cash", summary.OpeningCash.ToString("C"), "Starting drawer cash" },
                    new[] { "Cash Sales", summary.CashSales.ToString("C"), $"{methods.FirstOrDefault(method => string.Equals(method.MethodType, "cash", StringComparison.OrdinalIgnoreCase))?.Orders ?? 0} cash order(s)" },
                    new[] { "Pay In", summary.PayIn.ToString("C"), "Cash added" },
                    new[] { "Pay Out", summary.PayOut.ToString("C"), "Cash removed" },
                    new[] { "Drawer Movement Net", summary.DrawerMovement.ToString("C"), "Pay in - pay out" },
                    new[] { "Expected Drawer Cash", summary.DrawerCash.ToString("C"), "Opening + cash sales + movement" },
                    new[] { "Closing Cash Counted", summary.ClosingCash.ToString("C"), "Completed Close Shift count" },
                    new[] { "Drawer Over / Short", summary.OverShort.ToString("C"), "Closing count - expected" },
                    new[] { "Cash Account Balance", summary.CashAccountBalance.ToString("C"), "Owner cash account" }
                });
        }
        if (ShouldInclude("payments"))
        {
            // When there are no payment rows, a single placeholder row keeps the table visible.
            AddReportTable(document, "Payments", summary.IsLocalLedgerSummary
                    ? "Recorded payments before refunds; coverage may be incomplete."
                    : "Closed orders by payment method.", new[] { "Method", "Orders", "Total" },
                methods.Count == 0
                    ? new[] { new[] { "No payments", "0", "$0.00" } }
                    : methods.Select(method => new[] { method.Method, method.Orders.ToString(CultureInfo.InvariantCulture), method.Total.ToString("C") }).ToArray());
        }

        // Null collections become empty arrays, so the row builders below need no null checks.
        var cashMovements = summary.CashMovements ?? Array.Empty<CashMovementSummary>();
        var drawerActivity = summary.DrawerActivity ?? Array.Empty<DrawerActivitySummary>();
        var oilSupplyUsage = summary.OilSupplyUsage ?? Array.Empty<OilSupplyUsageSummary>();
        var categoryUsage = summary.CategoryUsage ?? Array.Empty<CategoryUsageSummary>();
        var itemsUsed = summary.ItemsUsed ?? Array.Empty<ItemUsageSummary>();
        var orders = summary.Orders ?? Array.Empty<OrderTimelineSummary>();
        var userSales = summary.UserSales ?? Array.Empty<UserSalesSummary>();
        var workforce = summary.Workforce ?? Array.Empty<WorkforcePerformanceSummary>();
        var timeClockEntries = summary.TimeClockEntries ?? Array.Empty<TimeClockEntrySummary>();
        var businessShifts = summary.BusinessShifts ?? Array.Empty<BusinessShiftSummary>();
        // Local-ledger shift tables have no expected or over/short columns and are skipped when
        // there are no shifts. Server summaries always print the table, with a placeholder row
        // when it is empty.
        if (summary.IsLocalLedgerSummary && businessShifts.Count > 0 && ShouldInclude("store_shifts"))
        {
            AddReportTable(document, "Open Shift / Close Shift", "Recorded workstation shifts; expected cash and over/short are unavailable.", new[] { "Date", "Opened By", "Opening", "Closing", "Status" },
                businessShifts.Select(row => new[]
                {
                    row.Date,
                    row.OpenedBy,
                    row.OpeningCash.ToString("C"),
                    row.ClosingCash?.ToString("C") ?? "Not counted",
                    row.Status
                }).ToArray());
        }
        else if (!summary.IsLocalLedgerSummary && ShouldInclude("store_shifts"))
        {
            AddReportTable(document, "Open Shift / Close Shift", "Daily drawer accountability for this store.", new[] { "Date", "Opened By", "Opening", "Expected", "Closing", "Over / Short", "Status" },
                businessShifts.Count == 0
                    ? new[] { new[] { "No store shifts", "", "$0.00", "", "", "", "" } }
                    : businessShifts.Select(row => new[]
                    {
                        row.Date,
                        row.OpenedBy,
                        row.OpeningCash.ToString("C"),
                        row.ExpectedCash?.ToString("C") ?? "In progress",
                        row.ClosingCash?.ToString("C") ?? "",
                        row.OverShort?.ToString("C") ?? "",
                        row.Status
                    }).ToArray());
        }
        // Cash movements print a placeholder row when there are none. Its wording depends on the
        // summary source.
        if (ShouldInclude("cash_movement"))
        {
            AddReportTable(document, "Cash Movement", summary.IsLocalLedgerSummary
                    ? "Movements recorded on this workstation; coverage may be incomplete."
                    : "Pay in / pay out activity for the location.", new[] { "Time", "Type", "Amount", "Note" },
                cashMovements.Count == 0
                    ? new[] { new[] { summary.IsLocalLedgerSummary ? "No recorded cash movements" : "No cash movement", "", "$0.00", "" } }
                    : cashMovements.Select(row => new[] { row.Time, row.Type, row.Amount.ToString("C"), row.Note }).ToArray());
        }
        // Drawer activity is decided by ShouldPrintDrawerActivity and the cash drawer setting, not
        // by ShouldInclude. It never prints for local-ledger summaries.
        if (!summary.IsLocalLedgerSummary && EodReportSectionPolicy.ShouldPrintDrawerActivity(isConfigurableEodReport, window.settings.CashDrawer))
        {
            AddReportTable(document, "Drawer Activity", "Manual drawer access recorded by PitPro for this report period.",
                new[] { "Time", "Result", "Reason", "Requested By", "Authorized By", "Workstation" },
                drawerActivity.Count == 0 ? new[] { new[] { "No drawer activity", "", "", "", "", "" } } :
                    drawerActivity.Select(row => new[] { row.Time, row.Outcome, row.Reason, row.RequestedBy, row.AuthorizedBy, row.Workstation }).ToArray(),
                new[] { 0.7, 0.8, 1.8, 1.1, 1.1, 1.2 });
        }
        // The oil, category and item tables all use the one "items_used" section key, so they are
        // turned on and off together.
        if (ShouldInclude("items_used"))
        {
            AddReportTable(document, "Oil Usage by Supply", summary.LocalRecallDetailsIncomplete
                    ? "Recall changes may be missing from these details."
                    : "Bottled and bulk/non-bottled oil are counted separately from completed orders.", new[] { "Supply", "Services", "Oil Used", "Revenue" },
                oilSupplyUsage.Count == 0
                    ? new[] { new[] { "No oil usage", "0", "0 qt", "$0.00" } }
                    : oilSupplyUsage.Select(row => new[]
                    {
                        row.Label,
                        row.Services.ToString(CultureInfo.InvariantCulture),
                        row.QuantityText,
                        row.Total.ToString("C")
                    }).ToArray());
        }
        if (ShouldInclude("items_used"))
        {
            AddReportTable(document, "Category Usage", summary.LocalRecallDetailsIncomplete
                    ? "Recall changes may be missing from these details."
                    : "Completed-order quantities grouped by category. Oil is shown in quarts.", new[] { "Category", "Count / Used", "Revenue" },
                categoryUsage.Count == 0
                    ? new[] { new[] { "No category usage", "0", "$0.00" } }
                    : categoryUsage.Select(row => new[]
                    {
                        row.Label,
                        row.QuantityText,
                        row.Total.ToString("C")
                    }).ToArray());
        }
        if (ShouldInclude("items_used"))
        {
            AddReportTable(document, "Items Used", summary.LocalRecallDetailsIncomplete
                    ? "Recall changes may be missing from these details."
                    : "Grouped by invoice line.", new[] { "Item", "Qty", "Total" },
                itemsUsed.Count == 0 ? new[] { new[] { "No items", "0", "$0.00" } } :
                    itemsUsed.Select(row => new[] { row.Item, row.Qty.ToString("0.##", CultureInfo.CurrentCulture), row.Total.ToString("C") }).ToArray());
        }
        // Sales by user also prints for local-ledger summaries. The Recall note takes the place of
        // the attribution note when details are incomplete.
        if (ShouldInclude("sales_by_user"))
        {
            AddReportTable(document, "Sales by User", summary.LocalRecallDetailsIncomplete
                    ? "Recall changes may be missing from these details."
                    : "Orders are attributed to the active password or PIN-authenticated staff member.", new[] { "User", "Role", "Orders", "Sales", "Average Ticket" },
                userSales.Count == 0 ? new[] { new[] { "No attributed sales", "", "0", "$0.00", "$0.00" } } :
                    userSales.Select(row => new[] { row.UserName, row.Role, row.Orders.ToString(CultureInfo.InvariantCulture), row.Sales.ToString("C"), row.AverageTicket.ToString("C") }).ToArray());
        }
        // Team hours need server data, so they are skipped for local-ledger summaries. A
        // clocked-in user is marked next to their role.
        if (!summary.IsLocalLedgerSummary && ShouldInclude("team_hours_sales"))
        {
            AddReportTable(document, "Team Hours & Sales", "Clocked hours and attributed closed-order sales for the same store and period.", new[] { "User", "Role", "Shifts", "Hours", "Orders", "Sales" },
                workforce.Count == 0 ? new[] { new[] { "No staff activity", "", "0", "0.00", "0", "$0.00" } } :
                    workforce.Select(row => new[]
                    {
                        row.UserName,
                        row.Role + (row.IsClockedIn ? " · Clocked In" : ""),
                        row.Shifts.ToString(CultureInfo.InvariantCulture),
                        row.Hours.ToString("0.00", CultureInfo.CurrentCulture),
                        row.Orders.ToString(CultureInfo.InvariantCulture),
                        row.Sales.ToString("C")
                    }).ToArray());
        }
        if (!summary.IsLocalLedgerSummary && ShouldInclude("clock_detail"))
        {
            // When the server cut the list short, the subtitle tells the reader to pick a shorter
            // period instead of describing the entries.
            AddReportTable(document, "Clock In / Out Detail",
                summary.TimeClockEntriesTruncated
                    ? "The first 1,000 entries are shown. Choose a shorter period for a complete printed list."
                    : "Individual time-clock entries for the selected period.",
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
                        row.Status
                    }).ToArray());
        }
        // The order timeline also prints for local-ledger summaries, when the section is included.
        if (ShouldInclude("order_timeline"))
        {
            AddReportTable(document, "Order Timeline", "Closed orders by checkout time.", new[] { "Time", "Invoice", "Vehicle", "Customer", "Status", "Total" },
                orders.Count == 0 ? new[] { new[] { "No closed orders", "", "", "", "", "$0.00" } } :
                    orders.Select(row => new[] { row.Time, row.OrderNumber, row.Vehicle, row.Customer, row.Status, row.Total.ToString("C") }).ToArray());
        }

        // The print title and the "report" kind are passed through. The return value tells the
        // caller whether to close its processing overlay.
        return PrintingController.PrintDocument(window, document, printTitle, "report");
    }

    /// <summary>
    /// Appends a two-cell label and value row to the given group, with optional bold applied to
    /// both cells.
    /// </summary>
    internal static void AddReportRow(TableRowGroup group, string label, string value, bool bold = false)
    {
        var row = new TableRow();
        row.Cells.Add(new TableCell(new Paragraph(new Run(label))) { FontWeight = bold ? FontWeights.Bold : FontWeights.Normal });
        row.Cells.Add(new TableCell(new Paragraph(new Run(value))) { FontWeight = bold ? FontWeights.Bold : FontWeights.Normal });
        group.Rows.Add(row);
    }

    /// <summary>
    /// Appends a titled table to the document. There is one star-sized column per header and one
    /// row per string array.
    /// </summary>
    internal static void AddReportTable(FlowDocument document, string title, string subtitle, IReadOnlyList<string> columns, IReadOnlyList<string[]> rows, IReadOnlyList<double>? columnWeights = null)
    {
        document.Blocks.Add(new Paragraph(new Run(title)) { FontSize = 15, FontWeight = FontWeights.Bold, Margin = new Thickness(0, 12, 0, 0) });
        // A blank or whitespace subtitle adds no paragraph at all.
        if (!string.IsNullOrWhiteSpace(subtitle))
        {
            document.Blocks.Add(new Paragraph(new Run(subtitle)) { Foreground = MainWindow.BrushFrom("#64748B"), FontSize = 10, Margin = new Thickness(0, 0, 0, 4) });
        }

        var table = new Table { CellSpacing = 0, Margin = new Thickness(0, 0, 0, 6) };
        for (var index = 0; index < columns.Count; index++)
        {
            table.Columns.Add(new TableColumn
            {
                Width = new GridLength(columnWeights is not null && index < columnWeights.Count ? columnWeights[index] : 1, GridUnitType.Star)
            });
        }

        // The header and the data rows share one row group, so the header is the group's first
        // row.
        var group = new TableRowGroup();
        table.RowGroups.Add(group);
        var header = new TableRow { Background = MainWindow.BrushFrom("#F1F5F9") };
        foreach (var column in columns)
        {
            header.Cells.Add(new TableCell(new Paragraph(new Run(column)))
            {
                FontWeight = FontWeights.Bold,
                FontSize = 10,
                Padding = new Thickness(4, 3, 4, 3),
                BorderBrush = MainWindow.BrushFrom("#CBD5E1"),
                BorderThickness = new Thickness(0, 0, 0, 1)
            });
        }
        group.Rows.Add(header);
        foreach (var values in rows)
        {
            var row = new TableRow();
            for (var index = 0; index < columns.Count; index++)
            {
                // Short rows are padded with empty cells, and values beyond the column count are
                // ignored. Every row therefore has exactly one cell per column.
                var value = index < values.Length ? values[index] : "";
                row.Cells.Add(new TableCell(new Paragraph(new Run(value)))
                {
                    FontSize = 9.5,
                    Padding = new Thickness(4, 2, 4, 2),
                    BorderBrush = MainWindow.BrushFrom("#E2E8F0"),
                    BorderThickness = new Thickness(0, 0, 0, 1)
                });
            }
            group.Rows.Add(row);
        }
        document.Blocks.Add(table);
    }

    /// <summary>
    /// Replaces the current cards with a single "Saved" card showing the message, and hides the
    /// input area.
    /// </summary>
    internal static void ShowManagementMessage(this MainWindow window, string message)
    {
        window.Cards.Clear();
        window.Cards.Add(window.InfoCard("saved", "Saved", message, "Ready", window.green, "\uE946"));
        window.showInput = false;
        window.RefreshShell(clearFooter: true);
    }
}
