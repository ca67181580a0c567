/*
 * Drives the header ribbon of open orders and the previous/next navigator for the one-screen order
 * view. Both are fed by the shared openOrderPageOrders list. RefreshOpenOrderNavigatorAsync
 * replaces that list from the server, while UpsertOpenOrderNavigatorEntry and the vehicle-edit
 * path patch it locally. After each change, UpdateOpenOrderNavigatorPosition recomputes the active
 * index and rebuilds the tab cards. The refreshing and refresh-pending flags merge overlapping
 * refreshes into one forced rerun, and NavigateOpenOrderAsync refreshes before it steps.
 */
namespace MelreVo;

internal static class OpenOrderRibbonController
{
    /// <summary>
    /// Navigation is also blocked while a navigator refresh is running, and it needs at least two
    /// open orders with the active one found in the list.
    /// </summary>
    internal static bool CanNavigateBetweenOpenOrders(this MainWindow window)
        => window.oneScreenOrderEnabled
            && window.currentScreen == "services"
            && window.activeOrderId is > 0
            && !window.activeOrderClosed
            && !window.activeOrderIsQuote
            && !window.openOrderNavigatorRefreshing
            && !window.isBusy && !window.isSyncing && !window.isManualSyncing
            && !WindowEventsController.IsModalOverlayActive(window)
            && window.openOrderPageOrders.Count > 1
            && window.openOrderNavigatorIndex >= 0;

    internal static string HeaderOpenOrderVehicleCaption(OpenOrderSummary order)
    {
        // Non-blank identity parts are trimmed and joined, so Year "2019", Make " Ford " and a
        // null Model give "2019 FORD".
        string vehicle = string.Join(" ", new[] { order.Identity?.Year, order.Identity?.Make, order.Identity?.Model }
            .Where(value => !string.IsNullOrWhiteSpace(value))
            .Select(value => value!.Trim()));
        if (!string.IsNullOrWhiteSpace(vehicle))
            return vehicle.ToUpperInvariant();
        // Without identity, the free-text vehicle has " / " separators collapsed to a space before
        // the QUICK SALE or VEHICLE label is offered to FirstNonBlank.
        string raw = (order.Vehicle ?? string.Empty)
            .Trim()
            .Replace(" / ", " ", StringComparison.Ordinal);
        return MainWindow.FirstNonBlank(raw, order.IsQuickSale ? "QUICK SALE" : "VEHICLE")
            .ToUpperInvariant();
    }

    internal static void RebuildHeaderOpenOrderTabs(this MainWindow window)
    {
        // Tabs are rebuilt from scratch, one per open order, with the selected flag following
        // activeOrderId. The card's Payload is what OpenHeaderOrderAsync later reads back.
        window.HeaderOpenOrderTabs.Clear();
        foreach (OpenOrderSummary order in window.openOrderPageOrders)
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
        window.OnPropertyChanged(nameof(MainWindow.HeaderOperationsStripVisibility));
        window.OnPropertyChanged(nameof(MainWindow.HeaderOpenOrdersEmptyVisibility));
        window.OnPropertyChanged(nameof(MainWindow.HeaderOpenOrdersEmptyText));
    }

    internal static void UpsertOpenOrderNavigatorEntry(
        this MainWindow window,
        OpenOrderSummary order)
    {
        int index = window.openOrderPageOrders.FindIndex(candidate => candidate.Id == order.Id);
        if (index >= 0)
            window.openOrderPageOrders[index] = order;
        else
            window.openOrderPageOrders.Add(order);
        // A refresh already in flight may carry a server list older than this entry. Marking it
        // pending makes that refresh drop its result and rerun with force.
        if (window.openOrderNavigatorRefreshing)
            window.openOrderNavigatorRefreshPending = true;
        window.UpdateOpenOrderNavigatorPosition(window.activeOrderId ?? 0);
    }

    internal static void UpdateOpenOrderRibbonAfterVehicleIdentityEdit(
        this MainWindow window,
        int orderId,
        VehicleSummary vehicle)
    {
        window.openOrderVehicleDetails.Remove(orderId);
        window.openOrderVehicleDetails.RemoveForVehicle(vehicle.Id);
        // Other open orders for the same vehicle drop their cached identity.
        for (int index = 0; index < window.openOrderPageOrders.Count; index++)
        {
            OpenOrderSummary candidate = window.openOrderPageOrders[index];
            if (candidate.Id <= 0 || candidate.Id == orderId || candidate.VehicleId != vehicle.Id)
                continue;
            // With Identity null, HeaderOpenOrderVehicleCaption falls back to the order's Vehicle
            // text on the next rebuild.
            window.openOrderPageOrders[index] = candidate with { Identity = null };
        }
        // Only the active order's summary is rebuilt with the edited vehicle fields. Upserting it
        // then replaces its navigator entry and redraws the tabs.
        if (window.activeOrderSummary is { } current && current.Id == orderId)
        {
            window.activeOrderSummary = current with
            {
                VehicleId = vehicle.Id,
                Vehicle = vehicle.DisplayName,
                Plate = vehicle.Plate,
                Vin = vehicle.Vin,
                Odometer = vehicle.Odometer,
                Identity = null
            };
            window.UpsertOpenOrderNavigatorEntry(window.activeOrderSummary);
        }
    }

    /// <summary>
    /// An open discount overlay does not block opening a header order, because OpenHeaderOrderAsync
    /// closes it first; any other modal overlay does block it.
    /// </summary>
    internal static bool CanOpenHeaderOrder(
        this MainWindow window,
        object? parameter) =>
        parameter is ActionCard
        {
            Payload: OpenOrderSummary
        }
        && window.oneScreenOrderEnabled
        && ((PolishedOneScreenLayoutPolicy.IsEnabled(window.settings.UseModernOneScreenLayout)
                && ModernOneScreenNavigationPolicy.IsSupportedScreen(window.currentScreen))
            || window.currentScreen == "services")
        && window.api is { IsAuthenticated: true }
        && !window.isBusy && !WindowEventsController.IsModalOverlayActiveExcludingDiscount(window);

    internal static async Task OpenHeaderOrderAsync(
        this MainWindow window,
        object? parameter)
    {
        if (parameter is not ActionCard
            {
                Payload: OpenOrderSummary order
            } || !window.CanOpenHeaderOrder(parameter))
            return;

        // Close the discount overlay before the shared order transition.
        if (window.showDiscountOverlay)
            InvoiceMutationsController.CloseDiscountOverlay(window);

        await OpenOrdersController.ShowOrderDetailAsync(
            window, order);
        if (window.activeOrderId == order.Id)
            window.UpdateOpenOrderNavigatorPosition(order.Id);
    }

    internal static void UpdateOpenOrderNavigatorPosition(
        this MainWindow window,
        int orderId)
    {
        // The stored order id is what the 30-second refresh throttle compares against. An id of 0
        // or less, or an order missing from the list, gives index -1, which disables navigation.
        window.openOrderNavigatorForOrderId = orderId;
        window.openOrderNavigatorIndex = orderId <= 0
            ? -1
            : window.openOrderPageOrders.FindIndex(order => order.Id == orderId);
        window.RebuildHeaderOpenOrderTabs();
        window.OnPropertyChanged(nameof(MainWindow.OpenOrderNavigatorVisibility));
        window.OnPropertyChanged(nameof(MainWindow.OpenOrderNavigatorPositionText));
        (window.PreviousOpenOrderCommand as RelayCommand)?.RaiseCanExecuteChanged();
        (window.NextOpenOrderCommand as RelayCommand)?.RaiseCanExecuteChanged();
    }

    /// <summary>
    /// The refresh never writes the footer, so a caller asking to preserve the current message
    /// always has it kept.
    /// </summary>
    internal static async Task RefreshOpenOrderNavigatorAsync(
        this MainWindow window,
        bool force = false,
        bool preserveCurrentMessage = false)
    {
        int orderId = window.activeOrderId ?? 0;
        if (!window.oneScreenOrderEnabled
            || window.currentScreen != "services"
            || window.activeOrderClosed
            || window.activeOrderIsQuote)
            return;
        // An overlapping call starts no second request. It marks a pending rerun, which the
        // finally block starts once this refresh ends.
        if (window.openOrderNavigatorRefreshing)
        {
            window.openOrderNavigatorRefreshPending = true;
            return;
        }
        // An unforced call within 30 seconds of the last stored result for the same order reuses
        // the current list. Only a stored result stamps the time, so failed or discarded refreshes
        // are not throttled.
        if (!force
            && window.openOrderNavigatorForOrderId == orderId
            && DateTimeOffset.UtcNow - window.openOrderNavigatorRefreshedAt
                < TimeSpan.FromSeconds(30))
            return;

        // Setting the flag before repositioning makes CanNavigateBetweenOpenOrders false while the
        // request runs.
        window.openOrderNavigatorRefreshing = true;
        window.UpdateOpenOrderNavigatorPosition(orderId);
        // The generation is read before awaiting, so a result that arrives after the workspace was
        // replaced can be recognized and dropped.
        long workspaceGeneration = Interlocked.Read(ref window.activeOrderWorkspaceGeneration);
        try
        {
            IReadOnlyList<OpenOrderSummary> orders =
                await window.api.GetOpenOrdersAsync(
                    window.lifetime.Token);
            // Results are discarded when a newer refresh is pending, when the workspace or active
            // order changed, or when the user left services. The finally block still runs.
            if (window.openOrderNavigatorRefreshPending
                || !StartNewOrderController.IsActiveOrderWorkspaceCurrent(window, workspaceGeneration)
                || (window.activeOrderId ?? 0) != orderId
                || window.currentScreen != "services")
                return;

            window.openOrderPageOrders.Clear();
            window.openOrderPageOrders.AddRange(orders);
            window.openOrderVehicleDetails.RetainOpenOrders(orders);
            window.openOrderNavigatorRefreshedAt = DateTimeOffset.UtcNow;
            window.UpdateOpenOrderNavigatorPosition(orderId);
        }
        catch (OperationCanceledException)
        {
            // Cancellation through the window lifetime ends quietly, and the finally block still
            // clears the flag.
            return;
        }
        catch (Exception ex)
        {
            FileLogger.Warning(
                "Open-order navigator refresh failed: " + ex.Message);
            window.UpdateOpenOrderNavigatorPosition(orderId);
        }
        finally
        {
            window.openOrderNavigatorRefreshing = false;
            window.UpdateOpenOrderNavigatorPosition(window.activeOrderId ?? 0);
            if (window.openOrderNavigatorRefreshPending)
            {
                window.openOrderNavigatorRefreshPending = false;
                // The rerun is forced so the throttle cannot skip it, and it is not awaited.
                _ = window.RefreshOpenOrderNavigatorAsync(true);
            }
        }
    }

    internal static async Task NavigateOpenOrderAsync(
        this MainWindow window,
        int direction)
    {
        if (direction == 0 || window.activeOrderId is not > 0)
            return;

        // The forced refresh makes stepping use the latest server list, unless the refresh
        // returned early on one of its own guards.
        await window.RefreshOpenOrderNavigatorAsync(true);
        if (window.openOrderPageOrders.Count <= 1 ||
            window.openOrderNavigatorIndex < 0)
        {
            window.FooterRight = window.openOrderPageOrders.Count == 1
                ? "This is the only open order at this location."
                : "No other open order is available.";
            ShellPresentationController.RefreshShell(window, false);
            return;
        }

        int current = window.openOrderNavigatorIndex;
        // Only the sign of direction matters, and adding Count keeps the value non-negative before
        // the modulo. Example: with 3 orders, current 0 and direction -1, (0 - 1 + 3) % 3 = 2, and
        // wrapped is true, so the footer reads "Wrapped to the last open order."
        int nextIndex = (current + (direction > 0 ? 1 : -1)
            + window.openOrderPageOrders.Count)
            % window.openOrderPageOrders.Count;
        bool wrapped = direction > 0
            ? current == window.openOrderPageOrders.Count - 1
            : current == 0;
        OpenOrderSummary target = window.openOrderPageOrders[nextIndex];
        // The navigator id and index are set before the order opens, so the ribbon already points
        // at the target during the transition.
        window.openOrderNavigatorForOrderId = target.Id;
        window.openOrderNavigatorIndex = nextIndex;
        await OpenOrdersController.ShowOrderDetailAsync(window, target);
        window.FooterRight = wrapped
            ? direction > 0
                ? "Returned to the first open order."
                : "Wrapped to the last open order."
            : "Opened " + target.OrderNumber + ".";
        ShellPresentationController.RefreshShell(window, false);
    }
}
