/*
 * Extension methods on MainWindow that run the Open Orders and Saved Quotes screens and the detail
 * view of one saved order. Each load method sets the screen fields inside the busy wrapper,
 * fetches a list from the api into a page list, and calls the matching render method, which
 * rebuilds Cards for the current page and adds pagination cards. Picking an order card goes
 * through an action overlay that holds the order in pendingOpenOrderAction until Open or Delete is
 * chosen. ShowOrderDetailAsync clears the previous order's state, then restores the chosen one,
 * dropping results whenever a newer workspace transition has started. The quote and delete actions
 * act on activeOrderId and then reload the matching list.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Threading;

namespace MelreVo;

/// <summary>
/// Holds no state of its own: every member reads and writes MainWindow fields, so the order of
/// calls between these methods and the window matters.
/// </summary>
internal static class OpenOrdersController
{
    /// <summary>
    /// Sets up the Open Orders screen, fills openOrderPageOrders from a prefetch task or a fresh
    /// api call, then renders the first page and refreshes the shell once the busy wrapper has
    /// finished.
    /// </summary>
    internal static async Task LoadOpenOrdersAsync(this MainWindow __mainWindow)
    {
        await LoginStartupController.WithBusyAsync(__mainWindow, "Loading open orders", async () =>
        {
            __mainWindow.currentScreen = "open";
            __mainWindow.HeaderTitle = "Open Orders";
            __mainWindow.ScreenTitle = "Open Orders";
            __mainWindow.ScreenSubtitle = "Search VIN or plate, start a quick sale, or resume an active order.";
            __mainWindow.InputText = "";
            __mainWindow.VehicleLookupOdometerText = "";
            __mainWindow.vehicleLookupValidationAttempted = false;
            // Keeps a state code the user already entered and uses DefaultStateCode only when the
            // field is blank or whitespace.
            __mainWindow.VehicleStateText = string.IsNullOrWhiteSpace(__mainWindow.VehicleStateText) ? __mainWindow.DefaultStateCode : __mainWindow.VehicleStateText;
            __mainWindow.PrimaryButtonText = "Continue";
            __mainWindow.showInput = true;
            __mainWindow.showInvoice = false;
            __mainWindow.CardColumns = 2;
            // Resets to page one and empties the list before it is refilled, so a repeat load does
            // not add the same orders twice.
            __mainWindow.openOrderPageIndex = 0;
            __mainWindow.openOrderPageOrders.Clear();

            // The prefetch task is taken and the field is cleared before awaiting, so it is used
            // at most once. Any later load calls GetOpenOrdersAsync again instead of reusing a
            // completed result.
            var prefetch = __mainWindow.openOrdersPrefetchTask;
            __mainWindow.openOrdersPrefetchTask = null;
            var orders = prefetch is null
                ? await __mainWindow.api.GetOpenOrdersAsync(__mainWindow.lifetime.Token)
                : await prefetch;
            __mainWindow.openOrderPageOrders.AddRange(orders);

            // Passes 0 when no order is active.
            __mainWindow.UpdateOpenOrderNavigatorPosition(__mainWindow.activeOrderId ?? 0);
            __mainWindow.RenderOpenOrdersPage();
        });
        __mainWindow.RefreshShell(true);
    }

    /// <summary>
    /// Rebuilds Cards from the orders already in memory without calling the api, so page changes
    /// can call it directly. It sets the screen fields again for that reason.
    /// </summary>
    internal static void RenderOpenOrdersPage(this MainWindow __mainWindow)
    {
        __mainWindow.currentScreen = "open";
        __mainWindow.HeaderTitle = "Open Orders";
        __mainWindow.ScreenTitle = "Open Orders";
        __mainWindow.ScreenSubtitle = "Search VIN or plate, start a quick sale, or resume an active order.";
        __mainWindow.VehicleStateText = string.IsNullOrWhiteSpace(__mainWindow.VehicleStateText) ? __mainWindow.DefaultStateCode : __mainWindow.VehicleStateText;
        __mainWindow.PrimaryButtonText = "Continue";
        __mainWindow.showInput = true;
        __mainWindow.showInvoice = false;
        __mainWindow.CardColumns = 2;
        __mainWindow.Cards.Clear();
        // These two menu cards appear only when one-screen ordering is off.
        // OpenOrderStaticCardCount returns the same count of 2, so the list page size shrinks to
        // leave room for them.
        if (!__mainWindow.oneScreenOrderEnabled)
        {
            __mainWindow.Cards.Add(__mainWindow.MenuCard("quick", "Quick Sale", "No customer. Start with odometer.", "Fast lane", __mainWindow.orange, "\uEAFD"));
            __mainWindow.Cards.Add(__mainWindow.MenuCard("customers", "Search Customer", "Find by name, phone, VIN, plate, or email.", "Customer", __mainWindow.green, "\uE77B"));
        }

        var pageSize = __mainWindow.OpenOrderListPageSize();
        // Page count is the ceiling of orders over page size, and never below 1. For example, 7
        // orders with a page size of 4 give ceil(1.75) = 2 pages, and an empty list still gives 1
        // page.
        var pageCount = Math.Max(1, (int)Math.Ceiling(__mainWindow.openOrderPageOrders.Count / (double)pageSize));
        // If the list shrank after a reload or resize, the saved index is pulled back to the last
        // page that still exists.
        if (__mainWindow.openOrderPageIndex >= pageCount)
        {
            __mainWindow.openOrderPageIndex = pageCount - 1;
        }
        // Page index 1 with page size 4 skips the first 4 orders and takes up to the next 4. With
        // 7 orders that is orders 5 to 7.
        var pageOrders = __mainWindow.openOrderPageOrders
            .Skip(__mainWindow.openOrderPageIndex * pageSize)
            .Take(pageSize);
        foreach (var order in pageOrders)
        {
            // Every order card shares the Id "open-detail" and carries its OpenOrderSummary as
            // Payload, so the click handler works out which order was chosen from the payload.
            __mainWindow.Cards.Add(new ActionCard
            {
                Id = "open-detail",
                Title = VehicleIdentityPolicy.OrderVehicleIdentity(order.Plate, order.Vin, order.IsQuickSale),
                Subtitle = order.Vehicle + " / " + order.Customer,
                Meta = VehicleIdentityPolicy.OpenOrderMeta(order.Bay, order.Total),
                EmphasizeMeta = true,
                IsOrderSummary = true,
                Icon = "\uE804",
                Accent = __mainWindow.green,
                Payload = order
            });
        }
        // An empty list shows a single info card, and the early return leaves out the pagination
        // cards.
        if (__mainWindow.openOrderPageOrders.Count == 0)
        {
            var createMessage = __mainWindow.oneScreenOrderEnabled
                ? "Press Start New to create a fresh all-services invoice."
                : "Search a plate or VIN above, or start a quick sale.";
            __mainWindow.Cards.Add(__mainWindow.InfoCard("empty", "No open orders", createMessage, "Open orders", __mainWindow.slate, "\uE946"));
            return;
        }
        // Pagination cards are added after the order cards, in the row that OpenOrderPageSize
        // keeps free.
        __mainWindow.AddPaginationCards("open-page-prev", "open-page-next", __mainWindow.openOrderPageIndex, pageCount, "Open orders", __mainWindow.blue, __mainWindow.blue);
    }

    /// <summary>
    /// A null query becomes an empty string and surrounding whitespace is trimmed. The cleaned
    /// query goes into InputText, and DeleteCurrentOpenOrderAsync later reloads the list with that
    /// same text.
    /// </summary>
    internal static async Task LoadQuotesAsync(this MainWindow __mainWindow, string query)
    {
        query = (query ?? "").Trim();
        await LoginStartupController.WithBusyAsync(__mainWindow, "Loading quotes", async () =>
        {
            __mainWindow.currentScreen = "quotes";
            __mainWindow.HeaderTitle = "Quotes";
            __mainWindow.ScreenTitle = "Saved Quotes";
            __mainWindow.ScreenSubtitle = "Search by plate, VIN, customer, or quote number. Open a quote to convert it into an invoice.";
            __mainWindow.InputText = query;
            __mainWindow.PrimaryButtonText = "Search";
            __mainWindow.showInput = true;
            __mainWindow.showInvoice = false;
            __mainWindow.CardColumns = 2;
            __mainWindow.quotePageIndex = 0;
            __mainWindow.quotePageOrders.Clear();

            // The search runs on the server. The query is passed through unchanged, including when
            // it is empty.
            var quotes = await __mainWindow.api.GetQuotesAsync(query, __mainWindow.lifetime.Token);
            __mainWindow.quotePageOrders.AddRange(quotes);
            __mainWindow.RenderQuotesPage();
        });
        __mainWindow.RefreshShell(true);
    }

    /// <summary>
    /// Works like RenderOpenOrdersPage but has no static menu cards. It therefore uses the full
    /// OpenOrderPageSize rather than OpenOrderListPageSize.
    /// </summary>
    internal static void RenderQuotesPage(this MainWindow __mainWindow)
    {
        __mainWindow.currentScreen = "quotes";
        __mainWindow.HeaderTitle = "Quotes";
        __mainWindow.ScreenTitle = "Saved Quotes";
        __mainWindow.ScreenSubtitle = "Search by plate, VIN, customer, or quote number. Open a quote to convert it into an invoice.";
        __mainWindow.PrimaryButtonText = "Search";
        __mainWindow.showInput = true;
        __mainWindow.showInvoice = false;
        __mainWindow.CardColumns = 2;
        __mainWindow.Cards.Clear();
        var pageSize = __mainWindow.OpenOrderPageSize();
        // Same paging rule as the open-orders page: at least one page, and ceil(count / pageSize)
        // otherwise.
        var pageCount = Math.Max(1, (int)Math.Ceiling(__mainWindow.quotePageOrders.Count / (double)pageSize));
        if (__mainWindow.quotePageIndex >= pageCount)
        {
            __mainWindow.quotePageIndex = pageCount - 1;
        }
        var pageOrders = __mainWindow.quotePageOrders
            .Skip(__mainWindow.quotePageIndex * pageSize)
            .Take(pageSize);
        foreach (var order in pageOrders)
        {
            __mainWindow.Cards.Add(new ActionCard
            {
                Id = "quote-detail",
                Title = VehicleIdentityPolicy.OrderVehicleIdentity(order.Plate, order.Vin, order.IsQuickSale),
                Subtitle = ProductNavigationPolicy.CompactJoin(order.Vehicle, order.Customer),
                Meta = order.Total.ToString("C"),
                EmphasizeMeta = true,
                IsOrderSummary = true,
                Icon = "\uE8A5",
                Accent = __mainWindow.blue,
                Payload = order
            });
        }
        if (__mainWindow.quotePageOrders.Count == 0)
        {
            __mainWindow.Cards.Add(__mainWindow.InfoCard("quote-empty", "No quotes found", "Save an active invoice as a quote, or try a different search.", "Quotes", __mainWindow.slate, "\uE8A5"));
            return;
        }
        __mainWindow.AddPaginationCards("quote-page-prev", "quote-page-next", __mainWindow.quotePageIndex, pageCount, "Quotes", __mainWindow.blue, __mainWindow.blue);
    }

    /// <summary>
    /// Works out how many cards fit on a page from the measured visible rows at a 116-unit card
    /// pitch. It caps the rows at 5 and then removes one row for pagination. With 2 columns and 4
    /// measured rows the result is 2 × 3 = 6. With 8 measured rows it is 2 × 4 = 8. With 1 measured
    /// row the rows drop to Max(1, 0) = 1, giving 2.
    /// </summary>
    internal static int OpenOrderPageSize(this MainWindow __mainWindow)
    {
        // A column count of zero or less is treated as 1, so the page size stays positive.
        var columns = Math.Max(1, __mainWindow.CardColumns);
        const double orderCardPitch = 116d;
        var measuredRows = __mainWindow.EstimateVisibleCardRows(orderCardPitch);
        var rows = Math.Max(1, Math.Min(measuredRows, 5) - 1); // reserve a whole row for pagination.
        // The page always holds at least one full row of cards.
        return Math.Max(columns, columns * rows);
    }

    /// <summary>
    /// Removes the static menu cards from the page size. For example, 6 - 2 leaves 4 order cards,
    /// and the result never goes below 1.
    /// </summary>
    internal static int OpenOrderListPageSize(this MainWindow __mainWindow)
    {
        return Math.Max(1, __mainWindow.OpenOrderPageSize() - __mainWindow.OpenOrderStaticCardCount());
    }

    /// <summary>
    /// Returns 2 for the Quick Sale and Search Customer cards that RenderOpenOrdersPage adds when
    /// one-screen ordering is off.
    /// </summary>
    internal static int OpenOrderStaticCardCount(this MainWindow __mainWindow)
    {
        return !__mainWindow.oneScreenOrderEnabled ? 2 : 0;
    }

    /// <summary>
    /// Stores the chosen order and raises change notifications for the overlay properties so their
    /// bindings read the new order.
    /// </summary>
    internal static void ShowOpenOrderActionOverlay(this MainWindow __mainWindow, OpenOrderSummary order)
    {
        __mainWindow.pendingOpenOrderAction = order;
        __mainWindow.showOpenOrderActionOverlay = true;
        __mainWindow.OnPropertyChanged("OpenOrderActionOverlayVisibility");
        __mainWindow.OnPropertyChanged("OpenOrderActionOrderNumber");
        __mainWindow.OnPropertyChanged("OpenOrderActionIdentity");
        __mainWindow.OnPropertyChanged("OpenOrderActionMeta");
        // Focus is queued at Input priority rather than set directly. That priority runs after the
        // data binding, render and loaded work caused by the property changes above. The
        // null-conditional skips focusing when the button is not available.
        __mainWindow.Dispatcher.BeginInvoke(
            DispatcherPriority.Input,
            new Func<bool?>(() => __mainWindow.OpenOrderActionOpenButton?.Focus()));
    }

    /// <summary>
    /// Both fields are cleared before the notifications, so the bound properties read the hidden,
    /// empty state.
    /// </summary>
    internal static void CloseOpenOrderActionOverlay(this MainWindow __mainWindow)
    {
        __mainWindow.showOpenOrderActionOverlay = false;
        __mainWindow.pendingOpenOrderAction = null;
        __mainWindow.OnPropertyChanged("OpenOrderActionOverlayVisibility");
        __mainWindow.OnPropertyChanged("OpenOrderActionOrderNumber");
        __mainWindow.OnPropertyChanged("OpenOrderActionIdentity");
        __mainWindow.OnPropertyChanged("OpenOrderActionMeta");
    }

    internal static async Task OpenSelectedOpenOrderAsync(this MainWindow __mainWindow)
    {
        // The pending order is read before the overlay is closed, because closing sets
        // pendingOpenOrderAction to null.
        var order = __mainWindow.pendingOpenOrderAction;
        CloseOpenOrderActionOverlay(__mainWindow);
        if (order is not null)
        {
            await ShowOrderDetailAsync(__mainWindow, order);
        }
    }

    internal static async Task DeleteSelectedOpenOrderAsync(this MainWindow __mainWindow)
    {
        // Captured before closing for the same reason. An Id of 0 is treated the same as having no
        // selection.
        var order = __mainWindow.pendingOpenOrderAction;
        CloseOpenOrderActionOverlay(__mainWindow);
        if (order is null || order.Id == 0)
        {
            __mainWindow.FooterRight = "No open order selected.";
            return;
        }
        await LoginStartupController.WithBusyAsync(__mainWindow, "Deleting open order", async () =>
        {
            var result = await __mainWindow.api.DeleteOpenOrderAsync(order.Id, __mainWindow.lifetime.Token);
            __mainWindow.FooterRight = string.IsNullOrWhiteSpace(result.Message) ? "Open order deleted." : result.Message;
            // If the deleted order is the one loaded in the workspace, its id, opened time,
            // number, quote flag, summary and invoice lines are cleared, so nothing points at the
            // removed order.
            if (__mainWindow.activeOrderId == order.Id)
            {
                __mainWindow.activeOrderId = 0;
                __mainWindow.ClearActiveOrderOpenedAt();
                __mainWindow.activeOrderNumber = "";
                __mainWindow.activeOrderIsQuote = false;
                __mainWindow.activeOrderSummary = null;
                __mainWindow.InvoiceLines.Clear();
            }
            await __mainWindow.LoadOpenOrdersAsync();
        });
    }

    /// <summary>
    /// Switches the workspace to a saved order or quote. It first clears all per-order state, then
    /// merges a fresh identity and customer where available and sets the active-order fields. After
    /// that it either restores the one-screen service view or builds the detail cards and loads the
    /// invoice lines. The generation from BeginActiveOrderWorkspaceTransition is checked after each
    /// await, and the method stops if another transition started in the meantime.
    /// </summary>
    internal static async Task ShowOrderDetailAsync(this MainWindow __mainWindow, OpenOrderSummary order)
    {
        var workspaceGeneration = __mainWindow.BeginActiveOrderWorkspaceTransition();

        __mainWindow.ClearPriorOrderPrintContext();
        // This generation counter and the history one below are incremented atomically rather than
        // reset, so each transition produces a new value.
        Interlocked.Increment(ref __mainWindow.oneScreenDraftGeneration);
        __mainWindow.oneScreenDraftOrderActive = false;
        __mainWindow.oneScreenDraftMaterializing = false;
        // Payment, history, invoice, discount and oil selections from the previous order are
        // cleared before the new order is loaded, so none of them carry over.
        __mainWindow.paymentEntry = "";
        __mainWindow.paymentSelectionOrderId = null;
        __mainWindow.ResetPaymentSelectionToDefault();
        Interlocked.Increment(ref __mainWindow.oneScreenHistoryRequestGeneration);
        __mainWindow.oneScreenLastVisit = "";
        __mainWindow.oneScreenPreviousOdometers = "";
        __mainWindow.oneScreenSelectedPreviousOdometer = null;
        __mainWindow.oneScreenLastOil = null;
        __mainWindow.oneScreenLastFilter = null;
        __mainWindow.InvoiceLines.Clear();
        __mainWindow.ClearOrderDiscount();
        __mainWindow.matchedOilViscosities.Clear();
        __mainWindow.selectedQuarts = 0;
        __mainWindow.selectedOilCapacityFromVehicleCatalog = false;
        __mainWindow.selectedOilCapacityWithoutFilterQuarts = null;
        __mainWindow.selectedOilFilterAllowanceQuarts = null;
        __mainWindow.selectedOilCapacityIncludesFilter = null;
        __mainWindow.selectedViscosity = "";

        // Uses the identity cached on the summary when present, otherwise fetches it. A failed
        // fetch is logged and the method goes on with a null identity and the cached summary.
        var identity = order.Identity;
        if (identity is null)
        {
            try
            {
                identity = await __mainWindow.api.GetOrderIdentityAsync(order.Id, __mainWindow.lifetime.Token);
            }
            catch (Exception ex)
            {
                FileLogger.Error("Open order identity could not be refreshed; using the cached order summary.", ex);
            }
        }
        if (!__mainWindow.IsActiveOrderWorkspaceCurrent(workspaceGeneration))
        {
            return;
        }
        // The fetched identity is merged only when it belongs to this order id and, if the summary
        // has a vehicle id, to that same vehicle. In that case its plate replaces the summary's
        // plate.
        if (identity is not null && identity.OrderId == order.Id)
        {
            if (order.VehicleId is null || order.VehicleId == identity.VehicleId)
            {
                order = order with { Identity = identity, Plate = identity.Plate };
            }
        }
        __mainWindow.selectedPrintIdentity = identity;

        __mainWindow.activeOrderSummary = order;
        __mainWindow.isQuickSaleFlow = order.IsQuickSale;
        __mainWindow.isFullServiceFlow = false;
        __mainWindow.isWalkInCustomer = order.IsWalkIn;
        __mainWindow.selectedCustomer = null;
        // A customer record is loaded only for orders that are neither walk-in nor quick sale and
        // whose identity has a positive CustomerId. If loading fails, a minimal CustomerSummary is
        // built from the identity's id and name.
        if (!__mainWindow.isWalkInCustomer && !order.IsQuickSale && identity?.CustomerId is > 0)
        {
            CustomerSummary customer;
            try
            {
                customer = await __mainWindow.api.GetCustomerAsync(identity.CustomerId, __mainWindow.lifetime.Token);
            }
            catch (Exception ex)
            {
                customer = new CustomerSummary(
                    identity.CustomerId,
                    identity.CustomerName,
                    "",
                    "Saved order customer");
                FileLogger.Error("Open order customer detail could not be refreshed; using the saved order identity.", ex);
            }
            // The customer call awaited, so a newer transition may have started in the meantime.
            // In that case the result is logged and discarded rather than assigned.
            if (!__mainWindow.IsActiveOrderWorkspaceCurrent(workspaceGeneration))
            {
                FileLogger.Warning($"Ignored stale open-order customer response. OrderId={order.Id}");
                return;
            }
            __mainWindow.selectedCustomer = customer;
        }
        if (!__mainWindow.IsActiveOrderWorkspaceCurrent(workspaceGeneration))
        {
            return;
        }
        // A fleet account is rebuilt from the summary only for a positive id, with the name
        // uppercased. Otherwise it is cleared.
        __mainWindow.selectedFleetAccount = order.FleetAccountId is > 0
            ? new FleetAccountSummary(order.FleetAccountId.Value, OrderInputPolicy.Uppercase(order.FleetAccountName), "", "FLEET ACCOUNT")
            : null;
        __mainWindow.activeOrderId = order.Id;
        __mainWindow.activeOrderNumber = InvoiceIdentityPresentation.DisplayNumber(order.InvoiceNumber, order.OrderNumber);
        __mainWindow.activeOrderClosed = false;
        // The quote check ignores case, so "Quote" and "QUOTE" both count.
        __mainWindow.activeOrderIsQuote = string.Equals(order.Status, "quote", StringComparison.OrdinalIgnoreCase);
        // Uses the summary's opened time, falling back to the identity's when the summary's is
        // blank.
        __mainWindow.SetActiveOrderOpenedAt(
            order.Id,
            MainWindow.FirstNonBlank(order.OpenedAt, identity?.OpenedAt));
        __mainWindow.selectedVehicle = VehicleIdentityPolicy.VehicleFromOrder(order);

        // In one-screen mode an open order is restored straight into service selection instead of
        // the detail cards. Lines, totals, oil specs and last service are loaded in turn, with the
        // generation and active id checked between steps.
        if (__mainWindow.oneScreenOrderEnabled && !__mainWindow.activeOrderIsQuote)
        {
            await LoginStartupController.WithBusyAsync(__mainWindow, "Restoring order", async () =>
            {
                var lines = await __mainWindow.api.GetOrderItemsAsync(order.Id, __mainWindow.lifetime.Token);
                if (!__mainWindow.IsActiveOrderWorkspaceCurrent(workspaceGeneration) || __mainWindow.activeOrderId != order.Id)
                {
                    return;
                }
                __mainWindow.ReplaceInvoiceLinesNewestFirst(lines);
                // If the server returns no item lines but the order has a positive total, a single
                // placeholder line holds the total so the invoice is not shown as empty.
                if (__mainWindow.InvoiceLines.Count == 0 && order.Total > 0)
                {
                    __mainWindow.AddInvoiceLine("Order total - item detail unavailable", 1, order.Total);
                }
                await __mainWindow.LoadOrderTotalsAsync(order.Id);
                if (__mainWindow.selectedVehicle is { Id: > 0 })
                {
                    await __mainWindow.LoadSelectedVehicleOilSpecsAsync(__mainWindow.selectedVehicle.Id);
                    if (!__mainWindow.IsActiveOrderWorkspaceCurrent(workspaceGeneration) || __mainWindow.activeOrderId != order.Id)
                    {
                        return;
                    }
                    await __mainWindow.LoadOneScreenVehicleLastServiceAsync(__mainWindow.selectedVehicle.Id);
                }
                __mainWindow.RefreshMoneyBindings();
            });
            // Checked again after the busy wrapper, because its awaits may have overlapped a newer
            // transition before the screen switch.
            if (!__mainWindow.IsActiveOrderWorkspaceCurrent(workspaceGeneration) || __mainWindow.activeOrderId != order.Id)
            {
                return;
            }
            __mainWindow.ShowServiceSelection();
            return;
        }

        // The detail view differs for quotes and open orders: quotes get Open, Convert and Delete
        // cards, and open orders get Continue, Payment and Delete cards.
        __mainWindow.currentScreen = __mainWindow.activeOrderIsQuote ? "quote-detail" : "order-detail";
        __mainWindow.HeaderTitle = __mainWindow.activeOrderIsQuote ? "Quote" : order.OrderNumber;
        __mainWindow.ScreenTitle = order.Vehicle;
        __mainWindow.ScreenSubtitle = __mainWindow.activeOrderIsQuote
            ? ProductNavigationPolicy.CompactJoin(VehicleIdentityPolicy.OrderVehicleIdentity(order.Plate, order.Vin, order.IsQuickSale), order.Customer, order.OrderNumber)
            : ProductNavigationPolicy.CompactJoin(order.Customer, order.Bay);
        __mainWindow.showInput = false;
        __mainWindow.showInvoice = true;
        __mainWindow.CardColumns = 2;
        __mainWindow.Cards.Clear();
        if (__mainWindow.activeOrderIsQuote)
        {
            __mainWindow.Cards.Add(__mainWindow.MenuCard("open-quote", "Open Quote", "Open All Services as a quote so items can be changed without converting yet.", "Edit", __mainWindow.blue, "\uE70F"));
            __mainWindow.Cards.Add(__mainWindow.MenuCard("convert-quote", "Convert to Invoice", "Reopen this quote for changes and payment.", "Ready", __mainWindow.green, "\uE8C7"));
            __mainWindow.Cards.Add(__mainWindow.MenuCard("delete-open-order", "Delete Quote", "Permanently remove this saved quote.", "Quote", __mainWindow.orange, "\uE74D"));
        }
        else
        {
            __mainWindow.Cards.Add(order.IsQuickSale
                ? __mainWindow.MenuCard("quick-sale-resume", "Continue Quick Sale", "Oil and filter only.", "Quick", __mainWindow.green, "\uE90F")
                : __mainWindow.MenuCard("services", "Continue Services", "Add or change services.", "Simplified", __mainWindow.green, "\uE90F"));
            // With a fleet account, the payment card instead closes the order to that account
            // without collecting payment.
            __mainWindow.Cards.Add(__mainWindow.selectedFleetAccount is null
                ? __mainWindow.MenuCard("payment", "Payment", "Take payment and close.", "POS", __mainWindow.red, "\uE8C7")
                : __mainWindow.MenuCard("payment", "Complete", $"Close this order to {__mainWindow.selectedFleetAccount.Name} without collecting payment.", "Fleet", __mainWindow.purple, "\uE8C7"));
            __mainWindow.Cards.Add(__mainWindow.MenuCard("delete-open-order", "Delete Open Order", "Remove this unfinished order completely.", "Open only", __mainWindow.orange, "\uE74D"));
        }
        // The shell is refreshed before the lines load, so the cards are visible while the busy
        // wrapper fetches the items.
        __mainWindow.RefreshShell(true);

        // Loads the same lines and placeholder as the one-screen path, without oil specs or
        // last-service history.
        await LoginStartupController.WithBusyAsync(__mainWindow, "Loading invoice items", async () =>
        {
            var lines = await __mainWindow.api.GetOrderItemsAsync(order.Id, __mainWindow.lifetime.Token);
            if (!__mainWindow.IsActiveOrderWorkspaceCurrent(workspaceGeneration) || __mainWindow.activeOrderId != order.Id)
            {
                return;
            }
            __mainWindow.ReplaceInvoiceLinesNewestFirst(lines);
            if (__mainWindow.InvoiceLines.Count == 0 && order.Total > 0)
            {
                __mainWindow.AddInvoiceLine("Order total - item detail unavailable", 1, order.Total);
            }
            await __mainWindow.LoadOrderTotalsAsync(order.Id);
            __mainWindow.RefreshMoneyBindings();
        });
    }

    /// <summary>
    /// Needs an active quote with a non-zero id and a summary. It reloads the quote's lines, totals
    /// and, for a known vehicle, oil specs and last service, then opens service selection with a
    /// footer explaining how payment and Save Quote differ.
    /// </summary>
    internal static async Task OpenCurrentQuoteForEditingAsync(this MainWindow __mainWindow)
    {
        if (!(__mainWindow.activeOrderIsQuote && __mainWindow.activeOrderId.GetValueOrDefault() != 0) || __mainWindow.activeOrderSummary is null)
        {
            __mainWindow.FooterRight = "Select a saved quote first.";
            __mainWindow.RefreshShell();
            return;
        }
        var orderId = __mainWindow.activeOrderId.Value;
        await LoginStartupController.WithBusyAsync(__mainWindow, "Opening quote", async () =>
        {
            var lines = await __mainWindow.api.GetOrderItemsAsync(orderId, __mainWindow.lifetime.Token);
            __mainWindow.ReplaceInvoiceLinesNewestFirst(lines);
            await __mainWindow.LoadOrderTotalsAsync(orderId);
            if (__mainWindow.selectedVehicle is { Id: > 0 })
            {
                await __mainWindow.LoadSelectedVehicleOilSpecsAsync(__mainWindow.selectedVehicle.Id);
                await __mainWindow.LoadOneScreenVehicleLastServiceAsync(__mainWindow.selectedVehicle.Id);
            }
            __mainWindow.RefreshMoneyBindings();
        });
        await __mainWindow.ShowServiceSelectionAsync();
        __mainWindow.FooterRight = "Quote opened. Payment converts it to an invoice; Save Quote keeps the quote changes.";
        __mainWindow.RefreshShell(false);
    }

    internal static async Task DeleteCurrentOpenOrderAsync(this MainWindow __mainWindow)
    {
        // A missing or zero id means nothing is selected. Closed orders are refused, and the
        // footer points to void or refund instead.
        if (!__mainWindow.activeOrderId.HasValue || __mainWindow.activeOrderId.Value == 0)
        {
            __mainWindow.FooterRight = "No open order selected.";
            return;
        }
        if (__mainWindow.activeOrderClosed)
        {
            __mainWindow.FooterRight = "Closed orders cannot be deleted. Use void or refund.";
            return;
        }
        var orderId = __mainWindow.activeOrderId.Value;
        // The quote flag is captured before the reset call, so the message and which list is
        // reloaded are decided by the order that was deleted.
        var deletingQuote = __mainWindow.activeOrderIsQuote;
        await LoginStartupController.WithBusyAsync(__mainWindow, deletingQuote ? "Deleting quote" : "Deleting open order", async () =>
        {
            var result = await __mainWindow.api.DeleteOpenOrderAsync(orderId, __mainWindow.lifetime.Token);
            var message = string.IsNullOrWhiteSpace(result.Message) ? (deletingQuote ? "Quote deleted." : "Open order deleted.") : result.Message;
            StartNewOrderController.ResetActiveWorkflowState(__mainWindow, clearCustomerCar: true);
            __mainWindow.FooterRight = message;
            if (deletingQuote)
            {
                // Reloads quotes with the current InputText, keeping the user's last search.
                await __mainWindow.LoadQuotesAsync(__mainWindow.InputText);
            }
            else
            {
                await __mainWindow.LoadOpenOrdersAsync();
            }
        });
    }

    /// <summary>
    /// Saves the active order as a quote. A one-screen draft is materialized into a real order
    /// first, and the method stops if that fails. The order must then be active, not closed and
    /// have at least one line.
    /// </summary>
    internal static async Task SaveCurrentOrderAsQuoteAsync(this MainWindow __mainWindow)
    {
        if (__mainWindow.IsOneScreenDraftOrderActive()
            && !await StartNewOrderController.MaterializeOneScreenDraftOrderAsync(__mainWindow, "saving quote"))
        {
            __mainWindow.RefreshShell();
            return;
        }
        if (__mainWindow.activeOrderId.GetValueOrDefault() == 0 || __mainWindow.activeOrderClosed)
        {
            __mainWindow.FooterRight = "An active invoice is required to save a quote.";
            __mainWindow.RefreshShell();
            return;
        }
        if (__mainWindow.InvoiceLines.Count == 0)
        {
            __mainWindow.FooterRight = "Add at least one item before saving a quote.";
            __mainWindow.RefreshShell();
            return;
        }
        var orderId = __mainWindow.activeOrderId.Value;
        await LoginStartupController.WithBusyAsync(__mainWindow, "Saving quote", async () =>
        {
            // Totals are loaded before the save call, and again afterwards when the order stays on
            // screen.
            await __mainWindow.LoadOrderTotalsAsync(orderId);
            var result = await __mainWindow.api.SaveQuoteAsync(orderId, __mainWindow.lifetime.Token);
            __mainWindow.FooterRight = string.IsNullOrWhiteSpace(result.Message) ? "Quote saved." : result.Message;
            // An order that was already a quote stays in the workspace with its display number
            // updated. Any other order is reset and the user is taken to the quotes list with an
            // empty search.
            if (__mainWindow.activeOrderIsQuote)
            {
                // Uses the invoice number from the result. The order number falls back from the
                // result to the current display number when the result's is blank.
                __mainWindow.activeOrderNumber = InvoiceIdentityPresentation.DisplayNumber(result.InvoiceNumber, MainWindow.FirstNonBlank(result.OrderNumber, __mainWindow.activeOrderNumber));
                await __mainWindow.LoadOrderTotalsAsync(orderId);
                __mainWindow.RefreshMoneyBindings();
            }
            else
            {
                StartNewOrderController.ResetActiveWorkflowState(__mainWindow, clearCustomerCar: true);
                await __mainWindow.LoadQuotesAsync("");
            }
        });
    }

    internal static async Task ConvertCurrentQuoteAsync(this MainWindow __mainWindow)
    {
        // Same guard as OpenCurrentQuoteForEditingAsync: an active quote with a non-zero id and a
        // summary is required.
        if (!(__mainWindow.activeOrderIsQuote && __mainWindow.activeOrderId.GetValueOrDefault() != 0) || __mainWindow.activeOrderSummary is null)
        {
            __mainWindow.FooterRight = "Select a saved quote first.";
            __mainWindow.RefreshShell();
            return;
        }
        var orderId = __mainWindow.activeOrderId.Value;
        var quote = __mainWindow.activeOrderSummary;
        await LoginStartupController.WithBusyAsync(__mainWindow, "Converting quote to invoice", async () =>
        {
            var result = await __mainWindow.api.ConvertQuoteAsync(orderId, __mainWindow.lifetime.Token);
            __mainWindow.FooterRight = string.IsNullOrWhiteSpace(result.Message) ? "Quote converted to an open invoice." : result.Message;
            // Reopens the converted order from a copy of the summary with Status "open".
            // activeOrderIsQuote then becomes false and the order is shown through the open-order
            // path.
            await ShowOrderDetailAsync(__mainWindow, quote with { Status = "open" });
        });
    }
}
