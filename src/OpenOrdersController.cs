/*
 * Runs the open-orders, quotes and order-detail screens of MainWindow as extension methods. Load
 * methods fetch a list from the api inside LoginStartupController.WithBusyAsync, store it in the
 * window's page list, and call a render method. The render method rebuilds Cards from that stored
 * list and the current page index. Choosing an open order goes through an overlay that holds the
 * order in pendingOpenOrderAction until Open or Delete reads it and clears it.
 * ShowOrderDetailAsync loads a saved order into the active-order workspace fields and checks a
 * workspace generation after each await, so a later transition makes an earlier one stop. The
 * quote actions work on activeOrderId and then reload a list or show the detail again.
 */
using System.Windows.Threading;

namespace MelreVo;

internal static class OpenOrdersController
{
    /// <summary>
    /// Sets up the open-orders screen and fills openOrderPageOrders, from a pending prefetch when
    /// there is one and from the api otherwise, then renders the first page. RefreshShell runs only
    /// after the busy scope has finished.
    /// </summary>
    internal static async Task LoadOpenOrdersAsync(this MainWindow __mainWindow)
    {
        await LoginStartupController.WithBusyAsync(__mainWindow, "Loading open orders", async () =>
        {
            // These header and flag values repeat the ones in RenderOpenOrdersPage. Clearing the
            // input text, the odometer text and the validation flag happens only here, so a fresh
            // load resets them and a plain re-render does not.
            __mainWindow.currentScreen = "open";
            __mainWindow.HeaderTitle = "Open Orders";
            __mainWindow.ScreenTitle = "Open Orders";
            __mainWindow.ScreenSubtitle = "Search VIN or plate, start a quick sale, or resume an active order.";
            __mainWindow.InputText = "";
            __mainWindow.VehicleLookupOdometerText = "";
            __mainWindow.vehicleLookupValidationAttempted = false;
            // A state the user already entered is kept. DefaultStateCode is used only when the
            // field is blank or whitespace.
            __mainWindow.VehicleStateText = string.IsNullOrWhiteSpace(__mainWindow.VehicleStateText)
                ? __mainWindow.DefaultStateCode
                : __mainWindow.VehicleStateText;
            __mainWindow.PrimaryButtonText = "Continue";
            __mainWindow.showInput = true;
            __mainWindow.showInvoice = false;
            __mainWindow.CardColumns = 2;
            // A fresh load always starts on the first page.
            __mainWindow.openOrderPageIndex = 0;
            __mainWindow.openOrderPageOrders.Clear();
            // The prefetch task is read and the field nulled before the await, so a prefetch is
            // used at most once and later loads go to the api. If the prefetch failed, awaiting it
            // rethrows inside the busy scope.
            var prefetchTask = __mainWindow.openOrdersPrefetchTask;
            __mainWindow.openOrdersPrefetchTask = null;
            __mainWindow.openOrderPageOrders.AddRange(prefetchTask is null
                ? await __mainWindow.api.GetOpenOrdersAsync(__mainWindow.lifetime.Token)
                : await prefetchTask);
            // Runs after the list is filled, so RetainOpenOrders receives the orders that were
            // just loaded.
            __mainWindow.openOrderVehicleDetails.RetainOpenOrders(__mainWindow.openOrderPageOrders);
            // When no order is active, 0 is passed in place of a null id.
            OpenOrderRibbonController.UpdateOpenOrderNavigatorPosition(
                __mainWindow,
                __mainWindow.activeOrderId ?? 0);
            __mainWindow.RenderOpenOrdersPage();
        });
        __mainWindow.RefreshShell();
    }

    /// <summary>
    /// Rebuilds the card list from openOrderPageOrders and openOrderPageIndex without calling the
    /// api. It can be rerun on its own to show a different page.
    /// </summary>
    internal static void RenderOpenOrdersPage(this MainWindow __mainWindow)
    {
        __mainWindow.currentScreen = "open";
        __mainWindow.HeaderTitle = "Open Orders";
        __mainWindow.ScreenTitle = "Open Orders";
        __mainWindow.ScreenSubtitle = "Search VIN or plate, start a quick sale, or resume an active order.";
        __mainWindow.VehicleStateText = string.IsNullOrWhiteSpace(__mainWindow.VehicleStateText)
            ? __mainWindow.DefaultStateCode
            : __mainWindow.VehicleStateText;
        __mainWindow.PrimaryButtonText = "Continue";
        __mainWindow.showInput = true;
        __mainWindow.showInvoice = false;
        __mainWindow.CardColumns = 2;
        __mainWindow.Cards.Clear();
        // The two menu cards appear only when one-screen mode is off. This matches the 2 returned
        // by OpenOrderStaticCardCount, which OpenOrderListPageSize subtracts so that the menu
        // cards and the order cards together fit OpenOrderPageSize.
        if (!__mainWindow.oneScreenOrderEnabled)
        {
            __mainWindow.Cards.Add(__mainWindow.MenuCard("quick", "Quick Sale", "No customer. Start with odometer.", "Fast lane", __mainWindow.orange, "\uEAFD"));
            __mainWindow.Cards.Add(__mainWindow.MenuCard("customers", "Search Customer", "Find by name, phone, VIN, plate, or email.", "Customer", __mainWindow.green, "\uE77B"));
        }

        // Page count example: 7 orders with a page size of 3 gives ceil(2.33) = 3 pages. With 0
        // orders, Math.Max still gives 1 page.
        var pageSize = __mainWindow.OpenOrderListPageSize();
        var pageCount = Math.Max(1, (int)Math.Ceiling(__mainWindow.openOrderPageOrders.Count / (double)pageSize));
        // If the list got shorter, the index is pulled back to the last page. For example, index 4
        // with 3 pages becomes 2.
        if (__mainWindow.openOrderPageIndex >= pageCount)
        {
            __mainWindow.openOrderPageIndex = pageCount - 1;
        }

        // With page index 1 and page size 3, this skips 3 orders and shows orders 4 to 6.
        foreach (var order in __mainWindow.openOrderPageOrders.Skip(__mainWindow.openOrderPageIndex * pageSize).Take(pageSize))
        {
            // Every order card shares the Id "open-detail". The order itself is carried in
            // Payload.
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

        // When the list is empty, the message depends on the mode. The method returns before
        // pagination, so no prev/next cards appear.
        if (__mainWindow.openOrderPageOrders.Count == 0)
        {
            var detail = __mainWindow.oneScreenOrderEnabled
                ? "Press Start New to create a fresh all-services invoice."
                : "Search a plate or VIN above, or start a quick sale.";
            __mainWindow.Cards.Add(__mainWindow.InfoCard("empty", "No open orders", detail, "Open orders", __mainWindow.slate, "\uE946"));
            return;
        }

        // The prev/next cards receive the page index that was clamped above.
        __mainWindow.AddPaginationCards(
            "open-page-prev",
            "open-page-next",
            __mainWindow.openOrderPageIndex,
            pageCount,
            "Open orders",
            __mainWindow.blue,
            __mainWindow.blue);
    }

    /// <summary>
    /// A null query is treated as empty. The trimmed text is sent to the api and also written back
    /// into the input box, so the search box shows what was searched.
    /// </summary>
    internal static async Task LoadQuotesAsync(this MainWindow __mainWindow, string query = "")
    {
        var trimmed = (query ?? "").Trim();
        await LoginStartupController.WithBusyAsync(__mainWindow, "Loading quotes", async () =>
        {
            __mainWindow.currentScreen = "quotes";
            __mainWindow.HeaderTitle = "Quotes";
            __mainWindow.ScreenTitle = "Saved Quotes";
            __mainWindow.ScreenSubtitle = "Search by plate, VIN, customer, or quote number. Open a quote to convert it into an invoice.";
            __mainWindow.InputText = trimmed;
            __mainWindow.PrimaryButtonText = "Search";
            __mainWindow.showInput = true;
            __mainWindow.showInvoice = false;
            __mainWindow.CardColumns = 2;
            // Each search restarts at the first page.
            __mainWindow.quotePageIndex = 0;
            __mainWindow.quotePageOrders.Clear();
            __mainWindow.quotePageOrders.AddRange(await __mainWindow.api.GetQuotesAsync(
                trimmed,
                __mainWindow.lifetime.Token));
            __mainWindow.RenderQuotesPage();
        });
        __mainWindow.RefreshShell();
    }

    /// <summary>
    /// Unlike the open-orders page, this one adds no menu cards, so it uses the full
    /// OpenOrderPageSize. It also leaves InputText alone, so the current search term stays in the
    /// box.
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
        // Uses the same page-count and clamping rules as the open-orders page, with at least one
        // page.
        var pageCount = Math.Max(1, (int)Math.Ceiling(__mainWindow.quotePageOrders.Count / (double)pageSize));
        if (__mainWindow.quotePageIndex >= pageCount)
        {
            __mainWindow.quotePageIndex = pageCount - 1;
        }

        // All quote cards share the Id "quote-detail" and carry the order in Payload.
        foreach (var order in __mainWindow.quotePageOrders.Skip(__mainWindow.quotePageIndex * pageSize).Take(pageSize))
        {
            __mainWindow.Cards.Add(new ActionCard
            {
                Id = "quote-detail",
                Title = VehicleIdentityPolicy.OrderVehicleIdentity(order.Plate, order.Vin, order.IsQuickSale),
                Subtitle = ProductNavigationPolicy.CompactJoin([order.Vehicle, order.Customer]),
                Meta = order.Total.ToString("C"),
                EmphasizeMeta = true,
                IsOrderSummary = true,
                Icon = "\uE8A5",
                Accent = __mainWindow.blue,
                Payload = order
            });
        }

        // An empty result shows a single info card and no pagination.
        if (__mainWindow.quotePageOrders.Count == 0)
        {
            __mainWindow.Cards.Add(__mainWindow.InfoCard(
                "quote-empty",
                "No quotes found",
                "Save an active invoice as a quote, or try a different search.",
                "Quotes",
                __mainWindow.slate,
                "\uE8A5"));
            return;
        }

        __mainWindow.AddPaginationCards(
            "quote-page-prev",
            "quote-page-next",
            __mainWindow.quotePageIndex,
            pageCount,
            "Quotes",
            __mainWindow.blue,
            __mainWindow.blue);
    }

    /// <summary>
    /// Cards per page is the column count times the number of rows, where rows are the visible-row
    /// estimate capped at 5, minus 1, and never below 1. Example: 2 columns and 7 visible rows
    /// gives min(7,5) - 1 = 4 rows, so 8 cards. With 1 visible row, rows become max(1,0) = 1, so 2
    /// cards. The result is never smaller than the column count.
    /// </summary>
    internal static int OpenOrderPageSize(this MainWindow __mainWindow)
    {
        var columns = Math.Max(1, __mainWindow.CardColumns);
        var visibleRows = __mainWindow.EstimateVisibleCardRows(116);
        var orderRows = Math.Max(1, Math.Min(visibleRows, 5) - 1);
        return Math.Max(columns, columns * orderRows);
    }

    /// <summary>
    /// This is the number of order cards per page on the open-orders screen. Example: a page size
    /// of 8 minus 2 menu cards leaves 6 orders. The result is at least 1, even when the menu cards
    /// fill the whole page.
    /// </summary>
    internal static int OpenOrderListPageSize(this MainWindow __mainWindow)
    {
        return Math.Max(
            1,
            __mainWindow.OpenOrderPageSize() - __mainWindow.OpenOrderStaticCardCount());
    }

    /// <summary>
    /// This count must stay equal to the number of MenuCard calls in RenderOpenOrdersPage, or the
    /// pages will overflow or leave gaps.
    /// </summary>
    internal static int OpenOrderStaticCardCount(this MainWindow __mainWindow)
    {
        return __mainWindow.oneScreenOrderEnabled ? 0 : 2;
    }


    /// <summary>
    /// Stores the order, shows the overlay and raises change notifications for the four bound
    /// overlay properties so their bindings read the new values.
    /// </summary>
    internal static void ShowOpenOrderActionOverlay(this MainWindow __mainWindow, OpenOrderSummary order)
    {
        __mainWindow.pendingOpenOrderAction = order;
        __mainWindow.showOpenOrderActionOverlay = true;
        __mainWindow.OnPropertyChanged(nameof(MainWindow.OpenOrderActionOverlayVisibility));
        __mainWindow.OnPropertyChanged(nameof(MainWindow.OpenOrderActionOrderNumber));
        __mainWindow.OnPropertyChanged(nameof(MainWindow.OpenOrderActionIdentity));
        __mainWindow.OnPropertyChanged(nameof(MainWindow.OpenOrderActionMeta));
        // At Input priority, the focus call waits for data binding and render work already queued
        // at higher priority, so the button exists in layout when it receives focus. The null
        // check covers a button that is not there.
        __mainWindow.Dispatcher.BeginInvoke(
            DispatcherPriority.Input,
            () => __mainWindow.OpenOrderActionOpenButton?.Focus());
    }

    /// <summary>
    /// Clears the overlay state first, then raises the same four notifications so the bound text
    /// and visibility reset.
    /// </summary>
    internal static void CloseOpenOrderActionOverlay(this MainWindow __mainWindow)
    {
        __mainWindow.showOpenOrderActionOverlay = false;
        __mainWindow.pendingOpenOrderAction = null;
        __mainWindow.OnPropertyChanged(nameof(MainWindow.OpenOrderActionOverlayVisibility));
        __mainWindow.OnPropertyChanged(nameof(MainWindow.OpenOrderActionOrderNumber));
        __mainWindow.OnPropertyChanged(nameof(MainWindow.OpenOrderActionIdentity));
        __mainWindow.OnPropertyChanged(nameof(MainWindow.OpenOrderActionMeta));
    }

    /// <summary>
    /// The pending order is read before closing the overlay, because closing sets
    /// pendingOpenOrderAction to null.
    /// </summary>
    internal static async Task OpenSelectedOpenOrderAsync(this MainWindow __mainWindow)
    {
        var order = __mainWindow.pendingOpenOrderAction;
        __mainWindow.CloseOpenOrderActionOverlay();
        if (order is not null)
        {
            await __mainWindow.ShowOrderDetailAsync(order);
        }
    }

    /// <summary>
    /// Same read-before-close order as OpenSelectedOpenOrderAsync. An order with Id 0 is treated as
    /// no selection.
    /// </summary>
    internal static async Task DeleteSelectedOpenOrderAsync(this MainWindow __mainWindow)
    {
        var order = __mainWindow.pendingOpenOrderAction;
        __mainWindow.CloseOpenOrderActionOverlay();
        if (order is null || order.Id == 0)
        {
            __mainWindow.FooterRight = "No open order selected.";
            return;
        }

        await LoginStartupController.WithBusyAsync(__mainWindow, "Deleting open order", async () =>
        {
            var result = await __mainWindow.api.DeleteOpenOrderAsync(order.Id, __mainWindow.lifetime.Token);
            // Removes the deleted order's entry from the vehicle-detail cache.
            __mainWindow.openOrderVehicleDetails.Remove(order.Id);
            // Uses the server's message when there is one and a fixed text otherwise.
            __mainWindow.FooterRight = string.IsNullOrWhiteSpace(result.Message) ? "Open order deleted." : result.Message;
            // If the deleted order is the one open in the workspace, its active-order fields are
            // cleared so nothing keeps pointing at the removed order.
            if (__mainWindow.activeOrderId == order.Id)
            {
                __mainWindow.activeOrderId = 0;
                __mainWindow.ClearActiveOrderOpenedAt();
                __mainWindow.activeOrderNumber = "";
                __mainWindow.activeOrderIsQuote = false;
                __mainWindow.activeOrderSummary = null;
                __mainWindow.InvoiceLines.Clear();
            }
            // Reloads the list so the deleted order's card is gone.
            await __mainWindow.LoadOpenOrdersAsync();
        });
    }

    /// <summary>
    /// Loads a saved order or quote into the active workspace. It resets draft and payment state,
    /// checks or fetches the order identity, restores the customer and vehicle, and then either
    /// restores the one-screen service view or builds the detail cards. After every await it
    /// compares the generation taken at the start, and it stops if another transition began in the
    /// meantime.
    /// </summary>
    internal static async Task ShowOrderDetailAsync(this MainWindow __mainWindow, OpenOrderSummary order)
    {
        // Any later call to BeginActiveOrderWorkspaceTransition makes
        // IsActiveOrderWorkspaceCurrent false for this generation. That check is repeated after
        // each await below.
        var workspaceGeneration = __mainWindow.BeginActiveOrderWorkspaceTransition();
        __mainWindow.ClearPriorOrderPrintContext();
        // Bumps the one-screen draft generation atomically and clears both draft flags, because
        // the order being opened is a saved order, not a draft.
        Interlocked.Increment(ref __mainWindow.oneScreenDraftGeneration);
        __mainWindow.oneScreenDraftOrderActive = false;
        __mainWindow.oneScreenDraftMaterializing = false;
        __mainWindow.paymentEntry = "";
        __mainWindow.paymentSelectionOrderId = null;
        __mainWindow.ResetPaymentSelectionToDefault();
        var identity = order.Identity;
        // The identity is fetched only when the summary has none and CanQueryServer accepts the
        // id. A failure is logged and identity stays null, so the cached summary is used.
        if (identity is null && OrderIdentityLookupPolicy.CanQueryServer(order.Id))
        {
            try
            {
                identity = await __mainWindow.api.GetOrderIdentityAsync(
                    order.Id,
                    __mainWindow.lifetime.Token);
            }
            catch (Exception exception)
            {
                FileLogger.Error(
                    "Open order identity could not be refreshed; using the cached order summary.",
                    exception);
            }
        }

        if (!__mainWindow.IsActiveOrderWorkspaceCurrent(workspaceGeneration))
        {
            return;
        }

        // The identity is accepted only if its OrderId matches and, when the summary has a
        // VehicleId, its VehicleId matches too. Its plate then replaces the summary's. Example:
        // summary VehicleId 12 with identity VehicleId 15 leads to the else branch, which drops
        // the identity.
        if (identity is not null && identity.OrderId == order.Id
            && (order.VehicleId is null || order.VehicleId == identity.VehicleId))
        {
            order = order with
            {
                Identity = identity,
                Plate = identity.Plate
            };
        }
        else if (identity is not null)
        {
            identity = null;
            order = order with { Identity = null };
        }

        CustomerSummary? restoredCustomer = null;
        // The customer is restored for orders that are not walk-ins, and for quick sales only when
        // the order id is negative. A positive customer id qualifies. A negative customer id
        // qualifies only on a negative order id. Example: order -3 with customer -7 passes, but
        // order 42 with customer -7 does not.
        if (!order.IsWalkIn && (!order.IsQuickSale || order.Id < 0)
            && identity is not null
            && (identity.CustomerId > 0 || (order.Id < 0 && identity.CustomerId < 0)))
        {
            try
            {
                restoredCustomer = await __mainWindow.api.GetCustomerAsync(
                    identity.CustomerId,
                    __mainWindow.lifetime.Token);
                if (restoredCustomer.Id != identity.CustomerId)
                {
                    // A mismatched id is thrown on purpose, so the catch below builds the customer
                    // from the saved identity.
                    throw new InvalidOperationException("Open-order customer did not match the saved order.");
                }
            }
            catch (Exception exception)
            {
                // The fallback customer is built from the identity's own fields, with blanks and
                // fixed text for the fields the identity does not carry. The flag argument is true
                // when the customer id is negative.
                restoredCustomer = new CustomerSummary(
                    identity.CustomerId,
                    identity.CustomerName,
                    "",
                    "Saved order customer",
                    "",
                    "",
                    identity.CustomerPhone,
                    identity.CustomerEmail,
                    identity.CustomerAddress,
                    identity.CustomerCity,
                    identity.CustomerState,
                    identity.CustomerPostalCode,
                    "",
                    identity.CustomerId < 0,
                    false);
                FileLogger.Error(
                    "Open order customer detail could not be refreshed; using the saved order identity.",
                    exception);
            }

            // Checked inside the branch because only this path awaits here. A stale response is
            // logged and dropped.
            if (!__mainWindow.IsActiveOrderWorkspaceCurrent(workspaceGeneration))
            {
                FileLogger.Warning($"Ignored stale open-order customer response. OrderId={order.Id}");
                return;
            }
        }

        var restoredVehicle = VehicleIdentityPolicy.VehicleFromOrder(order);
        // This is the same negative-id case as above. A null result keeps the vehicle built from
        // the summary.
        if (order.Id < 0 && order.VehicleId is < 0)
        {
            var restoredOfflineVehicle = await __mainWindow.api.GetOfflineOrderVehicleAsync(
                order.Id,
                __mainWindow.lifetime.Token);
            restoredVehicle = restoredOfflineVehicle ?? restoredVehicle;
        }

        if (!__mainWindow.IsActiveOrderWorkspaceCurrent(workspaceGeneration))
        {
            return;
        }

        // Clears oil, discount, insight and invoice state before the new order's values are set,
        // so nothing from the previous order carries over.
        __mainWindow.oneScreenSelectedPreviousOdometer = null;
        __mainWindow.ClearOneScreenVehicleLastService();
        __mainWindow.ResetVehicleInsightsState(showUnavailable: true);
        __mainWindow.InvoiceLines.Clear();
        __mainWindow.ClearOrderDiscount();
        __mainWindow.matchedOilViscosities.Clear();
        __mainWindow.selectedQuarts = 0m;
        __mainWindow.selectedOilCapacityFromVehicleCatalog = false;
        __mainWindow.selectedOilCapacityWithoutFilterQuarts = null;
        __mainWindow.selectedOilFilterAllowanceQuarts = null;
        __mainWindow.selectedOilCapacityIncludesFilter = null;
        __mainWindow.selectedViscosity = "";
        __mainWindow.selectedPrintIdentity = identity;
        __mainWindow.activeOrderSummary = order;
        __mainWindow.isQuickSaleFlow = order.IsQuickSale;
        __mainWindow.isFullServiceFlow = false;
        __mainWindow.isWalkInCustomer = order.IsWalkIn;
        __mainWindow.selectedCustomer = restoredCustomer;
        __mainWindow.selectedVehicle = restoredVehicle;
        // A fleet account is set only when its id is positive. The name is uppercased and the
        // other fields get fixed placeholder values.
        __mainWindow.selectedFleetAccount = order.FleetAccountId is > 0
            ? new FleetAccountSummary(
                order.FleetAccountId.Value,
                OrderInputPolicy.Uppercase(order.FleetAccountName),
                "",
                "FLEET ACCOUNT",
                0,
                0m,
                "")
            : null;
        __mainWindow.activeOrderId = order.Id;
        __mainWindow.activeOrderNumber = InvoiceIdentityPresentation.DisplayNumber(
            order.InvoiceNumber,
            order.OrderNumber);
        __mainWindow.activeOrderClosed = false;
        // A case-insensitive match on "quote" decides between the quote and open-order behaviour
        // below.
        __mainWindow.activeOrderIsQuote = string.Equals(order.Status, "quote", StringComparison.OrdinalIgnoreCase);
        // The summary's opened-at time is used first, and the identity's when the summary's is
        // blank.
        __mainWindow.SetActiveOrderOpenedAt(
            order.Id,
            MainWindow.FirstNonBlank(order.OpenedAt, identity?.OpenedAt));
        // One-screen mode restores open orders straight into the service view. Quotes always take
        // the card detail path below.
        if (__mainWindow.oneScreenOrderEnabled && !__mainWindow.activeOrderIsQuote)
        {
            await LoginStartupController.WithBusyAsync(__mainWindow, "Restoring order", async () =>
            {
                var items = await __mainWindow.api.GetOrderItemsAsync(order.Id, __mainWindow.lifetime.Token);
                // Both the generation and activeOrderId are checked, so the items land only if
                // this order is still the one on screen.
                if (!__mainWindow.IsActiveOrderWorkspaceCurrent(workspaceGeneration)
                    || __mainWindow.activeOrderId != order.Id)
                {
                    return;
                }

                __mainWindow.ReplaceInvoiceLinesNewestFirst(items);
                // If the server returns no items for an order with a positive total, one
                // placeholder line keeps the invoice consistent with its total. Example: Total
                // 45.00 gives one line with quantity 1 and price 45.00.
                if (__mainWindow.InvoiceLines.Count == 0 && order.Total > 0m)
                {
                    __mainWindow.AddInvoiceLine("Order total - item detail unavailable", 1m, order.Total, "");
                }
                await __mainWindow.LoadOrderTotalsAsync(order.Id);
                if (!__mainWindow.IsActiveOrderWorkspaceCurrent(workspaceGeneration)
                    || __mainWindow.activeOrderId != order.Id)
                {
                    return;
                }
                if (__mainWindow.selectedVehicle is { Id: > 0 })
                {
                    await __mainWindow.LoadSelectedVehicleOilSpecsAsync(__mainWindow.selectedVehicle.Id, 0L, null, true);
                    if (!__mainWindow.IsActiveOrderWorkspaceCurrent(workspaceGeneration)
                        || __mainWindow.activeOrderId != order.Id)
                    {
                        return;
                    }
                    // The vehicle is read again after the await, because it may have changed
                    // during the spec load.
                    if (__mainWindow.selectedVehicle is { Id: > 0 } selectedVehicle)
                    {
                        await __mainWindow.LoadOneScreenVehicleLastServiceAsync(
                            selectedVehicle.Id,
                            retainExistingOnFailure: true);
                    }
                }

                if (__mainWindow.IsActiveOrderWorkspaceCurrent(workspaceGeneration)
                    && __mainWindow.activeOrderId == order.Id)
                {
                    __mainWindow.RefreshMoneyBindings();
                }
            });
            // A return inside the busy lambda does not stop this method, so the check is repeated
            // before showing the service view.
            if (!__mainWindow.IsActiveOrderWorkspaceCurrent(workspaceGeneration)
                || __mainWindow.activeOrderId != order.Id)
            {
                return;
            }

            __mainWindow.ShowServiceSelection();
            return;
        }

        // Non-one-screen path, and quotes in every mode: a detail screen whose invoice panel is
        // filled by the load below.
        __mainWindow.currentScreen = __mainWindow.activeOrderIsQuote ? "quote-detail" : "order-detail";
        __mainWindow.HeaderTitle = __mainWindow.activeOrderIsQuote ? "Quote" : order.OrderNumber;
        __mainWindow.ScreenTitle = order.Vehicle;
        __mainWindow.ScreenSubtitle = __mainWindow.activeOrderIsQuote
            ? ProductNavigationPolicy.CompactJoin([
                VehicleIdentityPolicy.OrderVehicleIdentity(order.Plate, order.Vin, order.IsQuickSale),
                order.Customer,
                order.OrderNumber
            ])
            : ProductNavigationPolicy.CompactJoin([order.Customer, order.Bay]);
        __mainWindow.showInput = false;
        __mainWindow.showInvoice = true;
        __mainWindow.CardColumns = 2;
        __mainWindow.Cards.Clear();
        // Each branch adds three action cards: edit, convert and delete for a quote, or continue,
        // payment and delete for an open order.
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
            // A fleet order keeps the "payment" card Id but is labelled Complete, because it
            // closes to the account without collecting payment.
            __mainWindow.Cards.Add(__mainWindow.selectedFleetAccount is null
                ? __mainWindow.MenuCard("payment", "Payment", "Take payment and close.", "POS", __mainWindow.red, "\uE8C7")
                : __mainWindow.MenuCard("payment", "Complete", $"Close this order to {__mainWindow.selectedFleetAccount.Name} without collecting payment.", "Fleet", __mainWindow.purple, "\uE8C7"));
            __mainWindow.Cards.Add(__mainWindow.MenuCard("delete-open-order", "Delete Open Order", "Remove this unfinished order completely.", "Open only", __mainWindow.orange, "\uE74D"));
        }

        // The shell refreshes before items load, so the cards appear while the invoice is still
        // being fetched.
        __mainWindow.RefreshShell();

        // This path loads items and totals only. It loads no vehicle specs or last-service data.
        await LoginStartupController.WithBusyAsync(__mainWindow, "Loading invoice items", async () =>
        {
            var items = await __mainWindow.api.GetOrderItemsAsync(order.Id, __mainWindow.lifetime.Token);
            if (!__mainWindow.IsActiveOrderWorkspaceCurrent(workspaceGeneration)
                || __mainWindow.activeOrderId != order.Id)
            {
                return;
            }

            __mainWindow.ReplaceInvoiceLinesNewestFirst(items);
            if (__mainWindow.InvoiceLines.Count == 0 && order.Total > 0m)
            {
                __mainWindow.AddInvoiceLine("Order total - item detail unavailable", 1m, order.Total, "");
            }
            await __mainWindow.LoadOrderTotalsAsync(order.Id);
            __mainWindow.RefreshMoneyBindings();
        });
    }


    /// <summary>
    /// Reopens the active quote in the service view for editing. A quote id, the quote flag and a
    /// summary must all be present.
    /// </summary>
    internal static async Task OpenCurrentQuoteForEditingAsync(this MainWindow __mainWindow)
    {
        if (!__mainWindow.activeOrderIsQuote
            || __mainWindow.activeOrderId is null or 0
            || __mainWindow.activeOrderSummary is null)
        {
            __mainWindow.FooterRight = "Select a saved quote first.";
            __mainWindow.RefreshShell();
            return;
        }

        // The id is captured before the awaits, so later loads all use the same order.
        var orderId = __mainWindow.activeOrderId.Value;
        await LoginStartupController.WithBusyAsync(__mainWindow, "Opening quote", async () =>
        {
            __mainWindow.ReplaceInvoiceLinesNewestFirst(
                await __mainWindow.api.GetOrderItemsAsync(orderId, __mainWindow.lifetime.Token));
            await __mainWindow.LoadOrderTotalsAsync(orderId);
            // Specs and last service load only when the selected vehicle has a positive id.
            if (__mainWindow.selectedVehicle is { Id: > 0 })
            {
                await __mainWindow.LoadSelectedVehicleOilSpecsAsync(__mainWindow.selectedVehicle.Id);
                await __mainWindow.LoadOneScreenVehicleLastServiceAsync(__mainWindow.selectedVehicle.Id);
            }
            __mainWindow.RefreshMoneyBindings();
        });
        // Shows the service view after the busy scope ends. The footer is set afterwards so the
        // explanatory text is current when the shell refreshes.
        await __mainWindow.ShowServiceSelectionAsync();
        __mainWindow.FooterRight = "Quote opened. Payment converts it to an invoice; Save Quote keeps the quote changes.";
        __mainWindow.RefreshShell(false);
    }

    /// <summary>
    /// Deletes the active order or quote. Closed orders are refused, because only open work may be
    /// deleted.
    /// </summary>
    internal static async Task DeleteCurrentOpenOrderAsync(this MainWindow __mainWindow)
    {
        if (__mainWindow.activeOrderId is null or 0)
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
        // The quote flag is captured before ResetActiveWorkflowState runs, so the message and the
        // list to reload reflect the record that was deleted.
        var deletingQuote = __mainWindow.activeOrderIsQuote;
        await LoginStartupController.WithBusyAsync(__mainWindow, deletingQuote ? "Deleting quote" : "Deleting open order", async () =>
        {
            var result = await __mainWindow.api.DeleteOpenOrderAsync(orderId, __mainWindow.lifetime.Token);
            __mainWindow.openOrderVehicleDetails.Remove(orderId);
            var message = string.IsNullOrWhiteSpace(result.Message)
                ? deletingQuote ? "Quote deleted." : "Open order deleted."
                : result.Message;
            StartNewOrderController.ResetActiveWorkflowState(__mainWindow);
            __mainWindow.FooterRight = message;
            if (deletingQuote)
            {
                // Reloads quotes with the current input text, so the user's search filter stays in
                // place.
                await __mainWindow.LoadQuotesAsync(__mainWindow.InputText);
            }
            else
            {
                await __mainWindow.LoadOpenOrdersAsync();
            }
        });
    }

    /// <summary>
    /// Saves the active order as a quote. A one-screen draft must first become a real order. If
    /// that fails, the method stops.
    /// </summary>
    internal static async Task SaveCurrentOrderAsQuoteAsync(this MainWindow __mainWindow)
    {
        if (__mainWindow.IsOneScreenDraftOrderActive()
            && !await __mainWindow.MaterializeOneScreenDraftOrderAsync("saving quote"))
        {
            __mainWindow.RefreshShell();
            return;
        }

        if (__mainWindow.activeOrderId is null or 0 || __mainWindow.activeOrderClosed)
        {
            __mainWindow.FooterRight = "An active invoice is required to save a quote.";
            __mainWindow.RefreshShell();
            return;
        }

        // A quote with no lines is refused.
        if (__mainWindow.InvoiceLines.Count == 0)
        {
            __mainWindow.FooterRight = "Add at least one item before saving a quote.";
            __mainWindow.RefreshShell();
            return;
        }

        var orderId = __mainWindow.activeOrderId.Value;
        await LoginStartupController.WithBusyAsync(__mainWindow, "Saving quote", async () =>
        {
            // Totals are loaded before SaveQuoteAsync, so the saved quote matches the current
            // lines.
            await __mainWindow.LoadOrderTotalsAsync(orderId);
            var result = await __mainWindow.api.SaveQuoteAsync(orderId, __mainWindow.lifetime.Token);
            __mainWindow.openOrderVehicleDetails.Remove(orderId);
            __mainWindow.FooterRight = string.IsNullOrWhiteSpace(result.Message)
                ? "Quote saved."
                : result.Message;
            // An order that is already a quote stays open with its number and totals refreshed. An
            // open order becoming a quote clears the workspace and shows the quotes list with no
            // search filter.
            if (__mainWindow.activeOrderIsQuote)
            {
                // The display number comes from the result's invoice number and order number. When
                // the result's order number is blank, the current number is kept.
                __mainWindow.activeOrderNumber = InvoiceIdentityPresentation.DisplayNumber(
                    result.InvoiceNumber,
                    MainWindow.FirstNonBlank(result.OrderNumber, __mainWindow.activeOrderNumber));
                await __mainWindow.LoadOrderTotalsAsync(orderId);
                __mainWindow.RefreshMoneyBindings();
            }
            else
            {
                StartNewOrderController.ResetActiveWorkflowState(__mainWindow);
                await __mainWindow.LoadQuotesAsync("");
            }
        });
    }

    /// <summary>
    /// Converts the active quote into an open invoice on the server, then shows it again.
    /// </summary>
    internal static async Task ConvertCurrentQuoteAsync(this MainWindow __mainWindow)
    {
        if (!__mainWindow.activeOrderIsQuote
            || __mainWindow.activeOrderId is null or 0
            || __mainWindow.activeOrderSummary is null)
        {
            __mainWindow.FooterRight = "Select a saved quote first.";
            __mainWindow.RefreshShell();
            return;
        }

        var orderId = __mainWindow.activeOrderId.Value;
        // The summary is captured before the await, because it is used after the conversion.
        var quote = __mainWindow.activeOrderSummary;
        await LoginStartupController.WithBusyAsync(__mainWindow, "Converting quote to invoice", async () =>
        {
            var result = await __mainWindow.api.ConvertQuoteAsync(orderId, __mainWindow.lifetime.Token);
            __mainWindow.FooterRight = string.IsNullOrWhiteSpace(result.Message)
                ? "Quote converted to an open invoice."
                : result.Message;
            // A copy with Status "open" makes ShowOrderDetailAsync treat it as an open order. In
            // one-screen mode it goes to the service view; otherwise the open-order cards are
            // shown.
            await __mainWindow.ShowOrderDetailAsync(quote with { Status = "open" });
        });
    }

}
