/*
 * Drives the re-print and transactions screens of MainWindow through extension methods: a menu
 * leads to a search mode, a search lists matching orders, and choosing one opens a detail screen
 * with print, email and info cards. The transactions ledger lists closed orders for a chosen
 * period, page by page. It shows a cached page first and then refreshes that page in the
 * background, or it loads from the network under a busy indicator. All state lives on the window:
 * currentScreen, the page index and size, closedOrderPeriod, a summary generation counter and the
 * active-order workspace generation. Each async load checks these after it resumes and drops its
 * result when the user has moved on, so a late response never overwrites a newer screen.
 */
using System.Windows.Media;

namespace MelreVo;

internal static class ReprintTransactionsController
{
    internal static void ShowReprintMenu(this MainWindow window)
    {
        // ShowReprintOrderAsync reads this flag to choose the detail header, so clearing it here
        // makes an order opened from this path show "Re-print" rather than "Sale Details".
        window.reprintReturnToTodayClosedOrders = false;
        window.currentScreen = "reprint-menu";
        window.HeaderTitle = "Re-print";
        window.ScreenTitle = "Find order to print";
        window.ScreenSubtitle = "Search by invoice, customer, or vehicle, then print invoice or sticker.";
        window.showInput = false;
        window.showInvoice = false;
        window.CardColumns = 3;
        window.Cards.Clear();
        // Each card's id string identifies which search the operator picked; the title,
        // description, meta text, accent brush and glyph are display values only.
        window.Cards.Add(window.MenuCard("reprint-invoice", "Find by Invoice", "Enter invoice or order number.", "Invoice", window.red, "\uE749"));
        window.Cards.Add(window.MenuCard("reprint-customer", "Find by Customer", "Search customer name, phone, email.", "Customer", window.green, "\uE716"));
        window.Cards.Add(window.MenuCard("reprint-vehicle", "Find by Vehicle", "Search plate, VIN, or model.", "Vehicle", window.blue, "\uE804"));
        window.RefreshShell(true);
    }

    /// <summary>
    /// Any mode other than "customer" or "vehicle" gets the invoice title, so an unknown mode still
    /// opens a usable screen.
    /// </summary>
    internal static void ShowReprintSearch(this MainWindow window, string mode)
    {
        window.reprintReturnToTodayClosedOrders = false;
        // The page size is computed from the window height at this moment;
        // SearchReprintOrdersAsync passes a freshly computed size again on every search.
        window.ReprintSearchScreen.Start(mode, window.ReprintResultPageSize());
        window.currentScreen = "reprint-search";
        window.HeaderTitle = "Re-print";
        window.ScreenTitle = mode switch
        {
            "customer" => "Search customer",
            "vehicle" => "Search vehicle",
            _ => "Search invoice"
        };
        window.ScreenSubtitle = "Search, filter by order date, then choose the matching invoice or sticker.";
        // The input box and cards are cleared so no text or results from an earlier search remain
        // on the new screen.
        window.InputText = "";
        window.PrimaryButtonText = "Search";
        window.showInput = true;
        window.showInvoice = false;
        window.CardColumns = 2;
        window.Cards.Clear();
        window.RefreshShell(true);
    }

    internal static async Task SelectReprintPeriodAsync(this MainWindow window, string period)
    {
        // A blank input box falls back to the last query, e.g. empty box with lastReprintQuery
        // "smith" searches "smith" again under the new period; when both are blank, the chosen
        // period is only shown.
        window.ReprintSearchScreen.SelectPeriod(period);
        var query = string.IsNullOrWhiteSpace(window.InputText)
            ? window.lastReprintQuery
            : window.InputText;

        if (!string.IsNullOrWhiteSpace(query))
        {
            // resetPage is true because a new period changes the result set, and the old page
            // index could point past its end.
            await window.SearchReprintOrdersAsync(query, resetPage: true);
        }
        else
        {
            window.RefreshShell(true);
        }
    }

    internal static void RefreshReprintPeriodOptions(this MainWindow window)
    {
        window.ReprintSearchScreen.RefreshPeriods();
    }
    /// <summary>
    /// ActualHeight is used once the window is laid out, otherwise the requested Height. Example:
    /// 600 gives 2 results, 700 gives 4, 820 or more gives 6. A non-positive or NaN height also
    /// gives 6, because both comparisons are false.
    /// </summary>
    internal static int ReprintResultPageSize(this MainWindow window)
    {
        var height = window.ActualHeight > 0 ? window.ActualHeight : window.Height;
        return height > 0 && height < 620 ? 2 : height > 0 && height < 820 ? 4 : 6;
    }

    /// <summary>
    /// Same scheme as ReprintResultPageSize with larger pages: under 650 gives 5 rows, under 850
    /// gives 8 (e.g. 800 gives 8), otherwise 12, including a non-positive or NaN height.
    /// </summary>
    internal static int TransactionLedgerPageSize(this MainWindow window)
    {
        var height = window.ActualHeight > 0 ? window.ActualHeight : window.Height;
        return height > 0 && height < 650 ? 5 : height > 0 && height < 850 ? 8 : 12;
    }

    /// <summary>
    /// fromUser marks a period the operator picked, which counts as activity; with
    /// preserveCurrentMessage the footer shown before the reload is put back afterwards.
    /// </summary>
    internal static async Task ShowTodayClosedOrdersAsync(this MainWindow window, bool resetPage = true, bool preserveCurrentMessage = false, bool fromUser = false)
    {
        // Shows a cached page at once when one exists and starts a silent refresh; otherwise the
        // page loads from the server under the busy indicator.
        if (fromUser) window.RecordUserActivity();
        var footer = window.FooterRight;
        // Marks that a detail screen opened from here should show "Sale Details" instead of
        // "Re-print".
        window.reprintReturnToTodayClosedOrders = true;
        window.ClearOrderPhotos();
        // The period is normalized before it is used, so the cache lookup, the labels and the
        // render all see the same form of the key.
        window.closedOrderPeriod = OrderHistoryPresentation.NormalizeClosedOrderPeriod(window.closedOrderPeriod);
        if (resetPage)
        {
            window.reprintPageIndex = 0;
            window.reprintPageSize = window.TransactionLedgerPageSize();
            // Clearing the remembered summary period lets the next render treat this period as new
            // and reload its total and count.
            window.transactionLedgerSummaryPeriod = "";
        }

        var period = window.closedOrderPeriod;
        var periodLabel = OrderHistoryPresentation.ClosedOrderPeriodLabel(period);
        var title = OrderHistoryPresentation.ClosedOrderPeriodTitle(period);

        window.currentScreen = "today-closed-orders";
        window.HeaderTitle = "Transactions";
        // The shared period title is reworded case-insensitively so this screen reads
        // "transactions" rather than "closed orders".
        window.ScreenTitle = title.Replace("closed orders", "transactions", StringComparison.OrdinalIgnoreCase);
        window.ScreenSubtitle = window.settings.StoreName + " · " + periodLabel + " · Loading local transactions.";
        window.InputText = "";
        window.showInput = false;
        window.showInvoice = false;
        window.CardColumns = 2;
        // The shell refreshes before the first await so the loading subtitle is visible while the
        // cache lookup runs.
        window.RefreshShell(true);

        // The page index is zero-based and the API page is one-based. A null result means no
        // cached page and falls through to the network load below.
        var cached = await window.api.TryGetCachedSearchOrdersAsync(
            "closed_today", "", period, window.reprintPageIndex + 1, window.reprintPageSize, window.lifetime.Token);
        // An empty page beyond the first steps back exactly one page and retries, e.g. index 2
        // empty becomes index 1 and requests page 2.
        if (cached != null && cached.Count == 0 && window.reprintPageIndex > 0)
        {
            window.reprintPageIndex--;
            cached = await window.api.TryGetCachedSearchOrdersAsync(
                "closed_today", "", period, window.reprintPageIndex + 1, window.reprintPageSize, window.lifetime.Token);
        }

        if (cached != null)
        {
            window.RenderTodayClosedOrders(cached, period);
            // The task is not awaited: the cached rows are already on screen, and the refresh
            // re-renders only if the screen, period and page are unchanged when it finishes.
            // RenderTodayClosedOrders has already refreshed the shell, so the method returns here.
            _ = window.RefreshTodayClosedOrdersSilentlyAsync(period, window.reprintPageIndex, window.reprintPageSize);
            return;
        }

        await window.WithBusyAsync("Loading " + periodLabel.ToLowerInvariant() + " closed orders", async () =>
        {
            var orders = await window.api.SearchOrdersAsync(
                "closed_today", "", period, window.reprintPageIndex + 1, window.reprintPageSize, window.lifetime.Token);
            // Same one-step-back rule as the cache path, applied to the server result.
            if (orders.Count == 0 && window.reprintPageIndex > 0)
            {
                window.reprintPageIndex--;
                orders = await window.api.SearchOrdersAsync(
                    "closed_today", "", period, window.reprintPageIndex + 1, window.reprintPageSize, window.lifetime.Token);
            }

            window.RenderTodayClosedOrders(orders, period);
        });
        // Puts back the footer captured at the start, replacing anything set while the load ran.
        if (preserveCurrentMessage) window.FooterRight = footer;
        window.RefreshShell(true);
    }

    /// <summary>
    /// Shared by both load paths and by the silent refresh. It rebuilds the ledger rows and period
    /// choices from scratch on every call and starts a period-total load only when the period
    /// changes.
    /// </summary>
    internal static void RenderTodayClosedOrders(
        this MainWindow window,
        IReadOnlyList<OrderSummary> orders,
        string period)
    {
        window.closedOrderPeriod = OrderHistoryPresentation.NormalizeClosedOrderPeriod(period);
        // Paging within the same period skips this block, so existing totals stay on screen and
        // are not fetched again.
        if (!string.Equals(window.transactionLedgerSummaryPeriod, window.closedOrderPeriod, StringComparison.Ordinal))
        {
            window.transactionLedgerSummaryPeriod = window.closedOrderPeriod;
            // Each summary request carries its own generation number.
            // LoadTransactionPeriodSummaryAsync discards any result whose number is no longer
            // current, e.g. week requested as 5 and then month as 6: the week answer arrives with
            // 5, which is not 6, and is dropped.
            var summaryGeneration = ++window.transactionLedgerSummaryGeneration;
            window.transactionLedgerPeriodTotal = "Loading…";
            window.transactionLedgerPeriodCount = "";
            // The notifications make the bound total and count text show the loading state
            // immediately.
            window.OnPropertyChanged(nameof(MainWindow.TransactionLedgerPeriodTotalText));
            window.OnPropertyChanged(nameof(MainWindow.TransactionLedgerPeriodCountText));
            _ = window.LoadTransactionPeriodSummaryAsync(window.closedOrderPeriod, summaryGeneration);
        }

        var label = OrderHistoryPresentation.ClosedOrderPeriodLabel(window.closedOrderPeriod);
        // A result longer than the page size signals a next page, and Take below shows only
        // pageSize rows; e.g. size 8 with 9 rows sets reprintHasNext and shows 8.
        window.reprintHasNext = orders.Count > window.reprintPageSize;
        window.Cards.Clear();
        window.TransactionLedgerRows.Clear();
        window.TransactionLedgerPeriods.Clear();
        // Every period key becomes a choice, marked selected when its normalized form matches the
        // current period, ignoring case.
        foreach (var option in OrderHistoryPresentation.ClosedOrderPeriodKeys)
        {
            var normalizedOption = OrderHistoryPresentation.NormalizeClosedOrderPeriod(option);
            window.TransactionLedgerPeriods.Add(new TransactionLedgerPeriod(
                normalizedOption,
                OrderHistoryPresentation.ClosedOrderPeriodLabel(normalizedOption),
                string.Equals(normalizedOption, window.closedOrderPeriod, StringComparison.OrdinalIgnoreCase)));
        }
        foreach (var order in orders.Take(window.reprintPageSize))
        {
            window.TransactionLedgerRows.Add(TransactionLedgerPresentation.CreateRow(order));
        }

        // The page number is shown one-based, and the legend matches the colors chosen by
        // TransactionAccent.
        window.ScreenSubtitle =
            $"{window.settings.StoreName} · {label} · Page {window.reprintPageIndex + 1} · " +
            "Green closed · red voided · orange refunded.";
        window.RefreshShell(true);
    }

    internal static async Task LoadTransactionPeriodSummaryAsync(
        this MainWindow window,
        string period,
        long generation)
    {
        try
        {
            // Runs unawaited from RenderTodayClosedOrders, so everything below must check on its
            // own whether its result is still wanted.
            var summary = await window.api.GetTransactionPeriodSummaryAsync(
                period,
                window.lifetime.Token);
            // Only writes when the ledger is still on screen, this request is still the newest,
            // and the period is unchanged, compared ordinally.
            if (window.currentScreen != "today-closed-orders" ||
                window.transactionLedgerSummaryGeneration != generation ||
                !string.Equals(window.closedOrderPeriod, period, StringComparison.Ordinal))
            {
                return;
            }

            // "C" formats with the current culture's currency.
            window.transactionLedgerPeriodTotal = summary.PeriodTotal.ToString("C");
            // Exactly one uses the singular. Any other count is grouped with N0, e.g. 1234 gives
            // "1,234 transactions in period" in an English culture and 0 gives "0 transactions in
            // period".
            window.transactionLedgerPeriodCount = summary.TransactionCount == 1
                ? "1 transaction in period"
                : $"{summary.TransactionCount:N0} transactions in period";
        }
        catch (OperationCanceledException) when (window.lifetime.IsCancellationRequested)
        {
            // Cancellation is silent only when the window's lifetime token is cancelled; other
            // cancellations reach the general catch below.
            return;
        }
        catch (Exception ex)
        {
            // The same staleness check keeps a failure of an abandoned request from replacing
            // newer text or being logged.
            if (window.currentScreen != "today-closed-orders" ||
                window.transactionLedgerSummaryGeneration != generation ||
                !string.Equals(window.closedOrderPeriod, period, StringComparison.Ordinal))
            {
                return;
            }

            // Only the period summary is marked unavailable; the ledger rows already rendered stay
            // in place.
            window.transactionLedgerPeriodTotal = "Unavailable";
            window.transactionLedgerPeriodCount = "Page total is still shown";
            FileLogger.Warning(
                "Transaction period total unavailable. Period=" + period +
                "; Reason=" + ex.Message);
        }
        // These notifications run after success or a handled failure, but not after any of the
        // early returns.
        window.OnPropertyChanged(nameof(MainWindow.TransactionLedgerPeriodTotalText));
        window.OnPropertyChanged(nameof(MainWindow.TransactionLedgerPeriodCountText));
    }

    internal static async Task RefreshTodayClosedOrdersSilentlyAsync(
        this MainWindow window,
        string period,
        int pageIndex,
        int pageSize)
    {
        try
        {
            // Refreshes the cache for the page the user saw and re-renders only if that exact view
            // is still showing. It has no busy indicator, and failures are reported and logged
            // without changing the screen.
            IReadOnlyList<OrderSummary> orders = await window.api.RefreshSearchOrdersCacheAsync(
                "closed_today",
                "",
                period,
                pageIndex + 1,
                pageSize,
                window.lifetime.Token);

            // When the page came back empty, the one-based page number equal to pageIndex is the
            // previous page. After the decrement, the check below compares against the
            // stepped-back index; e.g. index 3 empty requests page 3 and then needs the window to
            // be at index 2.
            if (orders.Count == 0 && pageIndex > 0)
            {
                orders = await window.api.RefreshSearchOrdersCacheAsync(
                    "closed_today",
                    "",
                    period,
                    pageIndex,
                    pageSize,
                    window.lifetime.Token);
                pageIndex--;
            }

            // Normalized period compared without case, plus the exact page index and page size, so
            // a refresh for an older view is dropped.
            if (!string.Equals(window.currentScreen, "today-closed-orders", StringComparison.Ordinal) ||
                !string.Equals(window.closedOrderPeriod, OrderHistoryPresentation.NormalizeClosedOrderPeriod(period), StringComparison.OrdinalIgnoreCase) ||
                window.reprintPageIndex != pageIndex || window.reprintPageSize != pageSize)
            {
                return;
            }

            window.RenderTodayClosedOrders(orders, period);
        }
        catch (Exception ex)
        {
            // Any exception, cancellation included, is reported as a client event and logged; the
            // rows already on screen are kept.
            window.api.ReportClientEvent(
                "transactions_refresh", "warning", window.currentScreen,
                "refresh_today_closed", 0, ex.Message, ex);
            FileLogger.Warning(
                "Transactions cache refresh skipped. Period=" + period +
                "; Page=" + (pageIndex + 1) + "; Reason=" + ex.Message);
        }
    }

    /// <summary>
    /// Any state other than voided, refunded or partially refunded gets green, including states
    /// this mapping does not name.
    /// </summary>
    internal static Brush TransactionAccent(this MainWindow window, OrderSummary order)
    {
        return OrderHistoryPresentation.TransactionState(
                   order.Status,
                   order.PaymentStatus,
                   order.RefundedTotal,
                   order.Total) switch
        {
            "voided" => window.red,
            "refunded" or "partially_refunded" => window.orange,
            _ => window.green
        };
    }

    /// <summary>
    /// Uses the same state mapping as TransactionAccent so icon and color agree for each row.
    /// </summary>
    internal static string TransactionIcon(OrderSummary order)
    {
        return OrderHistoryPresentation.TransactionState(
                   order.Status,
                   order.PaymentStatus,
                   order.RefundedTotal,
                   order.Total) switch
        {
            "voided" => "\uE10A",
            "refunded" or "partially_refunded" => "\uE8C7",
            _ => "\uE73E"
        };
    }

    /// <summary>
    /// The search screen runs the query and builds the cards. This method passes the page size for
    /// the current height, the column count and the accent brushes, then replaces the cards
    /// wholesale with the result.
    /// </summary>
    internal static async Task SearchReprintOrdersAsync(
    this MainWindow window,
    string query,
    bool resetPage = true,
    bool preserveCurrentMessage = false)
    {
        // The footer is captured before the busy block so it can be put back when
        // preserveCurrentMessage is set.
        var footer = window.FooterRight;
        await window.WithBusyAsync("Searching orders", async () =>
        {
            var result = await window.ReprintSearchScreen.SearchAsync(
                window.api,
                query,
                resetPage,
                window.ReprintResultPageSize(),
                window.CardColumns,
                window.green,
                window.blue,
                window.orange,
                window.lifetime.Token);

            window.Cards.Clear();
            foreach (var card in result.Cards)
            {
                window.Cards.Add(card);
            }

            window.ScreenSubtitle = result.Subtitle;
        });
        if (preserveCurrentMessage) window.FooterRight = footer;
        window.RefreshShell(true);
    }

    /// <summary>
    /// Opens one order's detail by loading identity, then lines, then the optional recall
    /// comparison, then totals, then closeout details. After every await, work stops if the
    /// workspace generation or active order id has changed, so a quicker second selection wins.
    /// </summary>
    internal static async Task ShowReprintOrderAsync(this MainWindow window, OrderSummary order)
    {
        // The generation captured here is what each later IsActiveOrderWorkspaceCurrent check
        // compares against.
        var workspaceGeneration = window.BeginActiveOrderWorkspaceTransition();
        window.ClearOrderPhotos();
        // All per-order selections are reset before anything loads, so no payments, recall data or
        // lines from the previously viewed order survive.
        window.selectedReprintPayments = Array.Empty<PaymentLineResult>();
        window.selectedCommittedOrderRecall = null;
        window.selectedOriginalRecallInvoiceLines = Array.Empty<InvoiceLine>();
        window.selectedOriginalRecallTax = 0;
        window.selectedOriginalRecallTotal = null;
        window.selectedOriginalRecallPayments = Array.Empty<PaymentLineResult>();
        window.InvoiceLines.Clear();
        window.ClearOrderDiscount();
        window.selectedReprintOrder = order;
        // A null VehicleId makes the lifted comparison false, giving no vehicle; otherwise only
        // the order's vehicle fields are filled and the rest get blank or default values.
        window.selectedVehicle = order.VehicleId > 0
            ? new VehicleSummary(
                order.VehicleId.Value,
                order.Vehicle,
                order.Plate,
                order.Vin,
                order.Customer,
                order.Odometer,
                null,
                "",
                0m,
                "",
                "",
                "",
                "",
                "",
                "",
                false,
                false,
                "",
                "",
                null,
                "",
                "",
                0,
                "",
                "",
                "",
                "",
                false,
                0,
                "",
                "",
                "",
                "",
                false)
            : null;

        window.activeOrderId = order.Id;
        window.activeOrderNumber = InvoiceIdentityPresentation.DisplayNumber(
            order.InvoiceNumber,
            order.OrderNumber);
        // Whether the status counts as finalized decides later between the read-only closed cards
        // and the open-order card.
        window.activeOrderClosed = OrderHistoryPresentation.IsFinalizedOrderStatus(order.Status);
        window.activeOrderIsQuote = false;
        window.activeOrderSummary = null;

        await window.WithBusyAsync("Loading invoice", async () =>
        {
            var identity = await window.api.GetOrderIdentityAsync(
                order.Id,
                window.lifetime.Token);
            if (!window.IsActiveOrderWorkspaceCurrent(workspaceGeneration) ||
                window.activeOrderId != order.Id)
            {
                return;
            }

            window.selectedPrintIdentity = identity;
            // The order is replaced by a copy carrying the identity's email-sent state, so the
            // email card reflects the latest send.
            order = order.WithReceiptEmailState(identity);
            window.selectedReprintOrder = order;
            var lines = await window.api.GetOrderItemsAsync(order.Id, window.lifetime.Token);
            if (!window.IsActiveOrderWorkspaceCurrent(workspaceGeneration) ||
                window.activeOrderId != order.Id)
            {
                return;
            }
            // For a committed recall, the saved lines are kept as the original invoice while the
            // revised lines from the comparison are shown locked. The checked cast throws
            // OverflowException, rather than wrapping, for an item id beyond int range.
            if (window.orderRecallEnabled && order.HasCommittedRecall)
            {
                window.selectedOriginalRecallInvoiceLines = lines.ToArray();
                var comparison = await window.api.GetOrderRecallAsync(
                    order.RecallSessionId,
                    window.lifetime.Token);
                if (!window.IsActiveOrderWorkspaceCurrent(workspaceGeneration) ||
                    window.activeOrderId != order.Id)
                {
                    return;
                }
                window.selectedCommittedOrderRecall = comparison;
                window.ReplaceInvoiceLinesNewestFirst(comparison.Items.Select(item => new InvoiceLine
                {
                    ServerItemId = checked((int)item.Id),
                    Category = item.Category,
                    Name = item.Name,
                    ReceiptLabel = item.ReceiptLabel,
                    Quantity = item.Quantity,
                    UnitPrice = item.UnitPrice,
                    Taxable = item.Taxable,
                    QuantityLocked = true,
                    PriceLocked = true
                }).ToArray());
            }
            else
            {
                window.ReplaceInvoiceLinesNewestFirst(lines);
            }
            // Totals must load after the lines; for a recall, the loaded tax and total are then
            // saved as the original before the revised values replace them.
            await window.LoadOrderTotalsAsync(order.Id);
            if (!window.IsActiveOrderWorkspaceCurrent(workspaceGeneration) ||
                window.activeOrderId != order.Id)
            {
                return;
            }
            if (window.selectedCommittedOrderRecall is { } adjustmentComparison)
            {
                // This order matters: the original values are read after LoadOrderTotalsAsync and
                // before they are overwritten, and the discount is zeroed for the revised figures.
                window.selectedOriginalRecallTax = window.orderTaxAmount;
                window.selectedOriginalRecallTotal = window.authoritativeOrderTotal;
                window.orderDiscountAmount = 0;
                window.orderTaxAmount = adjustmentComparison.RevisedTax;
                window.authoritativeOrderTotal = adjustmentComparison.RevisedTotal;
                window.RefreshMoneyBindings();
            }
            // Closeout details have their own try, so a failure here loses only inspection,
            // payment and comment detail while lines and totals stay.
            try
            {
                var closeoutDetails = await window.api.GetAuthoritativeOrderCloseoutDetailsAsync(order.Id, window.lifetime.Token);
                if (!window.IsActiveOrderWorkspaceCurrent(workspaceGeneration) ||
                    window.activeOrderId != order.Id)
                {
                    return;
                }
                window.selectedOrderInspectionResults = closeoutDetails.Items;
                window.selectedOrderRecommendations = closeoutDetails.Recommendations ?? [];
                window.selectedOrderPrivateComments = closeoutDetails.PrivateComments;
                window.selectedReprintPayments = closeoutDetails.Payments ?? [];
                // Rebuilds the payments that covered the original total by walking positive
                // payments in order until less than a cent of OriginalNetPaid remains. Example:
                // 100 against payments of 60 and 70 gives 60 and then 40, and a BaseAmount of 65
                // on the second is capped to 40.
                if (window.selectedCommittedOrderRecall is { } recallPaymentBasis)
                {
                    var remainingOriginalNetPaid = recallPaymentBasis.OriginalNetPaid;
                    var reconstructed = new List<PaymentLineResult>();
                    foreach (var payment in window.selectedReprintPayments.Where(payment => payment.Amount > 0))
                    {
                        if (remainingOriginalNetPaid <= 0.009m)
                        {
                            break;
                        }

                        var appliedAmount = Math.Min(payment.Amount, remainingOriginalNetPaid);
                        reconstructed.Add(payment with
                        {
                            Amount = appliedAmount,
                            BaseAmount = payment.BaseAmount > 0
                                ? Math.Min(payment.BaseAmount, appliedAmount)
                                : appliedAmount
                        });
                        remainingOriginalNetPaid -= appliedAmount;
                    }

                    window.selectedOriginalRecallPayments = reconstructed;
                }
            }
            catch (Exception inspectionEx)
            {
                // On failure, the order's own recommendations and comments are used and inspection
                // results are emptied, after the same staleness check.
                if (!window.IsActiveOrderWorkspaceCurrent(workspaceGeneration) ||
                    window.activeOrderId != order.Id)
                {
                    return;
                }
                window.selectedOrderInspectionResults = Array.Empty<OrderInspectionResult>();
                window.selectedOrderRecommendations = order.Recommendations ?? [];
                window.selectedOrderPrivateComments = order.PrivateComments;
                FileLogger.Error(
                    "Saved inspection checklist could not be loaded for reprint.",
                    inspectionEx);
            }
        });

        // WithBusyAsync returns even when the inner block stopped early, so the check is repeated
        // before any screen state is written.
        if (!window.IsActiveOrderWorkspaceCurrent(workspaceGeneration) ||
            window.activeOrderId != order.Id)
        {
            return;
        }

        // The receipt email uses the first non-blank of the identity's email, the fleet account
        // email when returning to a fleet account, and the selected customer's email.
        window.PrepareReceiptEmailForOrder(
            order.Id,
            MainWindow.FirstNonBlank(
                window.selectedPrintIdentity?.CustomerEmail,
                window.reprintReturnToFleetAccount ? window.selectedFleetAccount?.Profile?.Email : "",
                window.selectedCustomer?.Email));
        window.SetActiveOrderOpenedAt(
            order.Id,
            MainWindow.FirstNonBlank(order.OpenedAt, window.selectedPrintIdentity?.OpenedAt),
            montrealAlreadyConverted: false);
        window.currentScreen = "reprint-detail";
        // A voided status takes precedence over the ledger flag for the header.
        window.HeaderTitle = OrderHistoryPresentation.IsVoidedOrderStatus(order.Status) ? "Voided Sale" : window.reprintReturnToTodayClosedOrders ? "Sale Details" : "Re-print";
        window.ScreenTitle = order.OrderNumber;
        window.ScreenSubtitle = ProductNavigationPolicy.CompactJoin(order.Vehicle, order.Customer, order.Date, order.Status);
        window.showInput = false;
        window.showInvoice = true;
        window.CardColumns = 2;
        window.Cards.Clear();

        // Cards are added in display order: void banner, view order, print invoice, email,
        // sticker, then either closed-order info or the open-order card.
        if (OrderHistoryPresentation.IsVoidedOrderStatus(order.Status))
        {
            window.Cards.Add(window.InfoCard(
                "reprint-voided-status",
                "VOIDED",
                ProductNavigationPolicy.CompactJoin("This transaction is voided", order.VoidedAt),
                "No further adjustment",
                window.red,
                "\uE10A"));
        }

        if (window.activeOrderClosed)
        {
            window.Cards.Add(window.MenuCard(
                "closed-order-view",
                "View Order",
                "Review saved invoice lines. Closed orders are locked and cannot be edited or paid again.",
                "Read only",
                window.blue,
                "\uE8A5"));
        }

        // The corrected-invoice cards need both a committed recall and a loaded comparison;
        // without the comparison, as when recall is disabled, the plain Print Invoice card is
        // used.
        if (order.HasCommittedRecall && window.selectedCommittedOrderRecall is { } printedComparison)
        {
            window.Cards.Add(window.InfoCard(
                "reprint-recall-status",
                $"Corrected invoice · revision {order.RecallRevision}",
                $"Original {order.Total:C} · adjustment {order.RecallBalanceDelta:C} · {order.RecallReason}",
                printedComparison.RevisedTotal.ToString("C"),
                window.orange,
                "\uE70F"));
            window.Cards.Add(window.MenuCard(
                "reprint-print-invoice",
                "Print Corrected Invoice",
                window.PrinterSelectionSubtitle("invoice", "invoice printer"),
                printedComparison.RevisedTotal.ToString("C"),
                window.red,
                "\uE749"));
            window.Cards.Add(window.MenuCard(
                "reprint-print-original-invoice",
                "Print Original Invoice",
                "Print the immutable invoice exactly as it was before Recall.",
                order.Total.ToString("C"),
                window.slate,
                "\uE8A5"));
        }
        else
        {
            window.Cards.Add(window.MenuCard(
                "reprint-print-invoice",
                "Print Invoice",
                window.PrinterSelectionSubtitle("invoice", "invoice printer"),
                order.Total.ToString("C"),
                window.red,
                "\uE749"));
        }
        if (window.activeOrderClosed)
        {
            window.Cards.Add(window.ReceiptEmailActionCard(order));
        }
        window.Cards.Add(window.MenuCard(
            "reprint-print-sticker",
            "Print Sticker",
            "Oil service sticker.",
            order.Vehicle,
            window.orange,
            "\uE8A5"));
        if (window.activeOrderClosed)
        {
            window.Cards.Add(window.InfoCard(
                "reprint-order-team",
                "Order Team",
                ProductNavigationPolicy.CompactJoin("Cashier: " + MainWindow.FirstNonBlank(order.CashierName, "Not recorded"), "Pit: " + MainWindow.FirstNonBlank(order.PitName, "Not recorded")),
                "Read only",
                window.slate,
                "\uE77B"));
            if (window.selectedOrderRecommendations.Count > 0)
            {
                window.Cards.Add(window.InfoCard(
                    "closed-order-recommendations",
                    "Recommendations",
                    string.Join(" · ", window.selectedOrderRecommendations.Select(item => item.ItemLabel)),
                    "Saved at closeout",
                    window.orange,
                    "\uE8FD"));
            }
            if (!string.IsNullOrWhiteSpace(window.selectedOrderPrivateComments))
            {
                window.Cards.Add(window.InfoCard(
                    "closed-order-private-comments",
                    "Private Comments",
                    window.selectedOrderPrivateComments,
                    "Staff only",
                    window.purple,
                    "\uE70B"));
            }

            // Adjustment cards come last, after all informational cards.
            window.AddClosedOrderAdjustmentCards();
        }
        else
        {
            // An order that is not finalized gets a card whose payload rebuilds an open-order
            // summary from the order's fields, with blanks and defaults elsewhere.
            window.Cards.Add(new ActionCard
            {
                Id = "open-detail",
                Title = "Open Order",
                Subtitle = "Resume this active order.",
                Meta = "In progress",
                Accent = window.green,
                Icon = "\uE8A5",
                Payload = new OpenOrderSummary(
                    order.Id,
                    order.OrderNumber,
                    order.Vehicle,
                    order.Customer,
                    "",
                    order.Total,
                    order.VehicleId,
                    order.Plate,
                    order.Vin,
                    false,
                    order.Odometer,
                    false,
                    "open",
                    null,
                    "",
                    null,
                    "",
                    "")
            });
        }

        window.RefreshShell(true);
        // Photos load in the background after the screen is shown.
        _ = window.LoadOrderPhotosAsync(order.Id);
    }

    /// <summary>
    /// Switches to a read-only view of the order already selected on the detail screen, reusing its
    /// loaded lines, recommendations and comments without fetching them again.
    /// </summary>
    internal static void ShowClosedOrderReadOnlyView(this MainWindow window)
    {
        // Without a selected order and an active order id greater than zero, only a footer message
        // is shown and the screen stays as it was.
        if (window.selectedReprintOrder is null || !(window.activeOrderId > 0))
        {
            window.FooterRight = "Select a closed transaction first.";
            return;
        }

        var order = window.selectedReprintOrder;
        window.activeOrderId = order.Id;
        window.activeOrderNumber = InvoiceIdentityPresentation.DisplayNumber(
            order.InvoiceNumber,
            order.OrderNumber);
        window.activeOrderClosed = true;
        window.activeOrderIsQuote = false;
        window.activeOrderSummary = null;
        window.currentScreen = "closed-order-view";
        window.HeaderTitle = OrderHistoryPresentation.IsVoidedOrderStatus(order.Status) ? "Voided Sale" : "Sale Details";
        window.ScreenTitle = order.OrderNumber;
        window.ScreenSubtitle = ProductNavigationPolicy.CompactJoin(
            order.Date,
            order.Vehicle,
            order.Customer,
            OrderHistoryPresentation.TransactionStateLabel(
                order.Status,
                order.PaymentStatus,
                order.RefundedTotal,
                order.Total));
        window.showInput = false;
        window.showInvoice = true;
        window.CardColumns = 2;
        window.Cards.Clear();
        window.BuildClosedOrderReadOnlyCards(order);
        // Photos are cleared and then reloaded for this order after the shell refresh.
        window.ClearOrderPhotos();
        window.RefreshShell(true);
        _ = window.LoadOrderPhotosAsync(order.Id);
    }

    internal static void BuildClosedOrderReadOnlyCards(this MainWindow window, OrderSummary order)
    {
        // The total comes from the current invoice lines and falls back to the order's stored
        // total when it is zero or less, e.g. no lines loaded gives 0 and then order.Total.
        var total = window.InvoiceTotal();
        if (total <= 0)
        {
            total = order.Total;
        }

        // The odometer from the printed identity is preferred over the one stored on the order.
        var odometer = window.selectedPrintIdentity?.Odometer ?? order.Odometer;
        var stateLabel = OrderHistoryPresentation.TransactionStateLabel(
            order.Status,
            order.PaymentStatus,
            order.RefundedTotal,
            order.Total);

        // Voided orders get the void banner, refunded or partially refunded orders get a refund
        // banner, and other states get no banner.
        if (OrderHistoryPresentation.IsVoidedOrderStatus(order.Status))
        {
            window.Cards.Add(window.InfoCard(
                "closed-order-voided-status",
                "VOIDED",
                ProductNavigationPolicy.CompactJoin("This transaction is voided", order.VoidedAt),
                "No further adjustment",
                window.red,
                "\uE10A"));
        }
        else
        {
            var state = OrderHistoryPresentation.TransactionState(
                order.Status,
                order.PaymentStatus,
                order.RefundedTotal,
                order.Total);
            if (state is "refunded" or "partially_refunded")
            {
                window.Cards.Add(window.InfoCard(
                    "closed-order-refund-status",
                    stateLabel,
                    $"Refunded {order.RefundedTotal:C} from the original transaction.",
                    "Adjustment recorded",
                    window.orange,
                    "\uE8C7"));
            }
        }

        window.Cards.Add(window.MenuCard(
            "reprint-print-invoice",
            "Print Invoice",
            window.PrinterSelectionSubtitle("invoice", "invoice printer"),
            total.ToString("C"),
            window.red,
            "\uE749"));
        window.Cards.Add(window.ReceiptEmailActionCard(order));
        // The payment card uses TransactionAccent, so its color matches the order's row in the
        // ledger.
        window.Cards.Add(window.InfoCard(
            "closed-order-payment",
            stateLabel,
            ProductNavigationPolicy.CompactJoin(
                MainWindow.FirstNonBlank(order.PaymentMethod, "Payment recorded"),
                order.PaymentReference),
            total.ToString("C"),
            window.TransactionAccent(order),
            "\uE8C7"));
        window.Cards.Add(window.InfoCard(
            "closed-order-service-record",
            "Service Record",
            ProductNavigationPolicy.CompactJoin(
                MainWindow.FirstNonBlank(window.settings.StoreName, "Saved sale"),
                order.Date,
                odometer.HasValue ? $"Odometer {odometer.Value:N0}" : "Mileage not recorded"),
            "Read only",
            window.blue,
            "\uE81C"));
        window.Cards.Add(window.InfoCard(
            "closed-order-team",
            "Order Team",
            ProductNavigationPolicy.CompactJoin("Cashier: " + MainWindow.FirstNonBlank(order.CashierName, "Not recorded"), "Pit: " + MainWindow.FirstNonBlank(order.PitName, "Not recorded")),
            "Read only",
            window.slate,
            "\uE77B"));
        if (window.selectedOrderRecommendations.Count > 0)
        {
            window.Cards.Add(window.InfoCard(
                "closed-order-view-recommendations",
                "Recommendations",
                string.Join(" · ", window.selectedOrderRecommendations.Select(item => item.ItemLabel)),
                "Saved at closeout",
                window.orange,
                "\uE8FD"));
        }
        if (!string.IsNullOrWhiteSpace(window.selectedOrderPrivateComments))
        {
            window.Cards.Add(window.InfoCard(
                "closed-order-view-private-comments",
                "Private Comments",
                window.selectedOrderPrivateComments,
                "Staff only",
                window.purple,
                "\uE70B"));
        }

        window.AddClosedOrderAdjustmentCards();
    }

    internal static OrderSummary WithReceiptEmailState(
        this OrderSummary order,
        OrderIdentitySummary? identity)
    {
        // A null identity returns the order unchanged; otherwise the three email fields are
        // replaced on a record copy, even when the identity's values are null or zero.
        return identity is null
            ? order
            : order with
            {
                ReceiptEmailSentAt = identity.ReceiptEmailSentAt,
                ReceiptEmailSentTo = identity.ReceiptEmailSentTo,
                ReceiptEmailSentCount = identity.ReceiptEmailSentCount
            };
    }

    internal static ActionCard ReceiptEmailActionCard(
        this MainWindow window,
        OrderSummary order,
        string title = "Email Order")
    {
        // Forwards the email state stored on the order to the overload below.
        return window.ReceiptEmailActionCard(
            title,
            order.ReceiptEmailSentAt,
            order.ReceiptEmailSentTo,
            order.ReceiptEmailSentCount);
    }

    internal static ActionCard ReceiptEmailActionCard(
        this MainWindow window,
        string title,
        string? sentAtValue,
        string? sentToValue,
        int sentCountValue)
    {
        // A positive send count or a non-blank send time each count as already sent. Both branches
        // use the same card id, and the title argument is used only in the not-sent branch.
        var alreadySent = sentCountValue > 0 || !string.IsNullOrWhiteSpace(sentAtValue);
        if (!alreadySent)
        {
            return window.MenuCard(
                "email-receipt",
                title,
                "Send this saved receipt to the customer or another email address.",
                "Not sent",
                window.blue,
                "\uE715");
        }

        var recipient = string.IsNullOrWhiteSpace(sentToValue)
            ? "the saved recipient"
            : sentToValue.Trim();
        var sentAt = string.IsNullOrWhiteSpace(sentAtValue)
            ? "previously"
            : "on " + sentAtValue.Trim();
        // The count is clamped to at least 1, so a send time with a count of 0 reads "✓ EMAIL
        // SENT"; a count of 3 gives "✓ EMAILED 3 TIMES".
        var sentCount = Math.Max(1, sentCountValue);
        var meta = sentCount == 1
            ? "✓ EMAIL SENT"
            : $"✓ EMAILED {sentCount:N0} TIMES";

        return window.MenuCard(
            "email-receipt",
            "Receipt Emailed",
            $"Sent to {recipient} {sentAt}. Select to email it again.",
            meta,
            window.green,
            "\uE715");
    }
}
