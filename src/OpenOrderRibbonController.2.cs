/*
 * Keeps a header strip of open-order tabs and a previous/next navigator in step with the window's
 * list of open orders, through extension methods on MainWindow. RefreshOpenOrderNavigatorAsync
 * reloads that list from the API. Each change to the list or to the active order ends in
 * UpdateOpenOrderNavigatorPosition, which recomputes the index, rebuilds the tabs and raises
 * property and command notifications. The window holds the shared state: openOrderPageOrders,
 * openOrderNavigatorIndex, openOrderNavigatorForOrderId and the refreshing and pending flags that
 * keep refreshes from overlapping. NavigateOpenOrderAsync forces a refresh before it steps.
 */
namespace MelreVo;

internal static class OpenOrderRibbonController
{
    internal static bool CanNavigateBetweenOpenOrders(this MainWindow window)
    {
        // Stepping needs at least two orders and a found index; the index is -1 whenever the
        // active order is absent from the list, and it also turns false while a refresh is in
        // flight.
        return window.oneScreenOrderEnabled
            && window.currentScreen == "services"
            && window.activeOrderId is > 0
            && !window.activeOrderClosed
            && !window.activeOrderIsQuote
            && !window.openOrderNavigatorRefreshing
            && !window.isBusy
            && !window.isSyncing
            && !window.isManualSyncing
            && !WindowEventsController.IsModalOverlayActive(window)
            && window.openOrderPageOrders.Count > 1
            && window.openOrderNavigatorIndex >= 0;
    }

    /// <summary>
    /// Identity parts that are blank are dropped and the rest are trimmed, so Year "2019 ", Make
    /// "Ford" and a null Model give "2019 FORD". Only when all three are blank does it fall back to
    /// the Vehicle text, with " / " collapsed to a space, or else to a QUICK SALE or VEHICLE label.
    /// </summary>
    internal static string HeaderOpenOrderVehicleCaption(OpenOrderSummary order)
    {
        var identity = order.Identity;
        var identityVehicle = string.Join(
            " ",
            new[] { identity?.Year, identity?.Make, identity?.Model }
                .Where(value => !string.IsNullOrWhiteSpace(value))
                .Select(value => value!.Trim()));
        if (!string.IsNullOrWhiteSpace(identityVehicle)) return identityVehicle.ToUpperInvariant();

        var fromVehicle = (order.Vehicle ?? "")
            .Trim()
            .Replace(" / ", " ", StringComparison.Ordinal);
        return MainWindow.FirstNonBlank(
            fromVehicle,
            order.IsQuickSale ? "QUICK SALE" : "VEHICLE")
            .ToUpperInvariant();
    }

    internal static void RebuildHeaderOpenOrderTabs(this MainWindow window)
    {
        // Tabs are rebuilt from scratch, one per order in list order, so IsSelected always
        // reflects the current activeOrderId.
        window.HeaderOpenOrderTabs.Clear();
        foreach (var order in window.openOrderPageOrders)
        {
            window.HeaderOpenOrderTabs.Add(new ActionCard
            {
                Id = "header-open-order",
                Title = HeaderOpenOrderVehicleCaption(order),
                Subtitle = ProductNavigationPolicy.CompactJoin(order.Bay, order.OrderNumber),
                Meta = "Open order",
                Icon = "\uE804",
                Accent = window.green,
                IsSelected = window.activeOrderId == order.Id,
                Payload = order
            });
        }

        // The tab count may have changed, so the strip and empty-state bindings are told to
        // re-read.
        window.OnPropertyChanged(nameof(window.HeaderOperationsStripVisibility));
        window.OnPropertyChanged(nameof(window.HeaderOpenOrdersEmptyVisibility));
        window.OnPropertyChanged(nameof(window.HeaderOpenOrdersEmptyText));
    }

    internal static void UpsertOpenOrderNavigatorEntry(this MainWindow window, OpenOrderSummary order)
    {
        // An order with a matching Id is replaced in place, keeping its tab position; a new one is
        // appended at the end.
        var index = window.openOrderPageOrders.FindIndex(candidate => candidate.Id == order.Id);
        if (index >= 0)
        {
            window.openOrderPageOrders[index] = order;
        }
        else
        {
            window.openOrderPageOrders.Add(order);
        }

        UpdateOpenOrderNavigatorPosition(window, window.activeOrderId ?? 0);
    }

    internal static bool CanOpenHeaderOrder(this MainWindow window, object? parameter)
    {
        // Because && binds tighter than ||, the services screen qualifies whatever the modern
        // layout setting is.
        var screenSupportsNavigation = PolishedOneScreenLayoutPolicy.IsEnabled(window.settings.UseModernOneScreenLayout) &&
                                       ModernOneScreenNavigationPolicy.IsSupportedScreen(window.currentScreen) ||
                                       window.currentScreen == "services";
        // The discount overlay is left out of the modal check because OpenHeaderOrderAsync closes
        // that overlay itself before opening the order.
        return parameter is ActionCard { Payload: OpenOrderSummary } &&
               window.oneScreenOrderEnabled &&
               screenSupportsNavigation &&
               window.api is { IsAuthenticated: true } &&
               !window.isBusy &&
               !WindowEventsController.IsModalOverlayActiveExcludingDiscount(window);
    }

    internal static async Task OpenHeaderOrderAsync(this MainWindow window, object? parameter)
    {
        // The guard runs again at execution time, so a call made while busy or unauthenticated
        // does nothing.
        if (parameter is not ActionCard { Payload: OpenOrderSummary order } ||
            !CanOpenHeaderOrder(window, parameter))
        {
            return;
        }

        if (window.showDiscountOverlay) InvoiceMutationsController.CloseDiscountOverlay(window);
        await OpenOrdersController.ShowOrderDetailAsync(window, order);
        UpdateOpenOrderNavigatorPosition(window, order.Id);
    }

    internal static void UpdateOpenOrderNavigatorPosition(this MainWindow window, int orderId)
    {
        window.openOrderNavigatorForOrderId = orderId;
        // A non-positive id skips the search; a positive id that is not in the list also yields -1
        // from FindIndex.
        window.openOrderNavigatorIndex = orderId <= 0
            ? -1
            : window.openOrderPageOrders.FindIndex(order => order.Id == orderId);
        RebuildHeaderOpenOrderTabs(window);
        window.OnPropertyChanged(nameof(window.OpenOrderNavigatorVisibility));
        window.OnPropertyChanged(nameof(window.OpenOrderNavigatorPositionText));
        (window.PreviousOpenOrderCommand as RelayCommand)?.RaiseCanExecuteChanged();
        (window.NextOpenOrderCommand as RelayCommand)?.RaiseCanExecuteChanged();
    }

    internal static async Task RefreshOpenOrderNavigatorAsync(this MainWindow window, bool force = false)
    {
        var orderId = window.activeOrderId ?? 0;
        if (!window.oneScreenOrderEnabled ||
            window.currentScreen != "services" ||
            window.activeOrderClosed ||
            window.activeOrderIsQuote)
        {
            return;
        }

        // A request that arrives during a refresh only sets the pending flag; the finally block
        // then reruns once with force, so any number of overlapping requests collapse into a
        // single rerun.
        if (window.openOrderNavigatorRefreshing)
        {
            window.openOrderNavigatorRefreshPending = true;
            return;
        }

        // Refreshes are throttled per order: if the same order was refreshed 20 seconds ago, the
        // call returns at once. A different active order or force bypasses this.
        if (!force &&
            window.openOrderNavigatorForOrderId == orderId &&
            DateTimeOffset.UtcNow - window.openOrderNavigatorRefreshedAt < TimeSpan.FromSeconds(30))
        {
            return;
        }

        window.openOrderNavigatorRefreshing = true;
        // Marking refreshing before the await disables navigation and the previous/next commands
        // while the API call runs.
        UpdateOpenOrderNavigatorPosition(window, orderId);
        try
        {
            var orders = await window.api.GetOpenOrdersAsync(window.lifetime.Token);
            // If the user moved to another order or screen during the await, the fetched list is
            // discarded, and the finally block still clears the flag.
            if ((window.activeOrderId ?? 0) != orderId || window.currentScreen != "services")
            {
                return;
            }

            window.openOrderPageOrders.Clear();
            window.openOrderPageOrders.AddRange(orders);
            window.openOrderNavigatorRefreshedAt = DateTimeOffset.UtcNow;
            UpdateOpenOrderNavigatorPosition(window, orderId);
        }
        catch (OperationCanceledException)
        {
            // The shell's lifetime token cancelled the background refresh.
        }
        catch (Exception exception)
        {
            FileLogger.Warning($"Open-order navigator refresh failed: {exception.Message}");
            UpdateOpenOrderNavigatorPosition(window, orderId);
        }
        finally
        {
            window.openOrderNavigatorRefreshing = false;
            // The finally block uses the current active order, which may differ from the id
            // captured at the start.
            UpdateOpenOrderNavigatorPosition(window, window.activeOrderId ?? 0);
            if (window.openOrderNavigatorRefreshPending)
            {
                window.openOrderNavigatorRefreshPending = false;
                _ = RefreshOpenOrderNavigatorAsync(window, force: true);
            }
        }
    }

    internal static async Task NavigateOpenOrderAsync(this MainWindow window, int direction)
    {
        if (direction == 0 || window.activeOrderId is not > 0)
        {
            return;
        }

        // If a refresh is already running, this returns at once with the pending flag set, and
        // stepping uses the list as it stands.
        await RefreshOpenOrderNavigatorAsync(window, force: true);
        if (window.openOrderPageOrders.Count <= 1 || window.openOrderNavigatorIndex < 0)
        {
            // A count of one gets its own message; an empty list or an active order missing from
            // the list gets the generic one.
            window.FooterRight = window.openOrderPageOrders.Count == 1
                ? "This is the only open order at this location."
                : "No other open order is available.";
            ShellPresentationController.RefreshShell(window, persistShellState: false);
            return;
        }

        var current = window.openOrderNavigatorIndex;
        // Adding Count keeps the sum non-negative before the modulo, so any positive direction
        // moves one step forward. With 4 orders, going back from 0 gives (0-1+4)%4=3, and going
        // forward from 3 gives 4%4=0.
        var target = (current + (direction > 0 ? 1 : -1) + window.openOrderPageOrders.Count) % window.openOrderPageOrders.Count;
        var wrapped = direction > 0 ? current == window.openOrderPageOrders.Count - 1 : current == 0;
        var nextOrder = window.openOrderPageOrders[target];
        // The navigator is pointed at the target before the detail loads, so the index does not
        // depend on a later lookup.
        window.openOrderNavigatorForOrderId = nextOrder.Id;
        window.openOrderNavigatorIndex = target;
        await OpenOrdersController.ShowOrderDetailAsync(window, nextOrder);
        window.FooterRight = wrapped
            ? direction > 0 ? "Returned to the first open order." : "Wrapped to the last open order."
            : $"Opened {nextOrder.OrderNumber}.";
        ShellPresentationController.RefreshShell(window, persistShellState: false);
    }
}
