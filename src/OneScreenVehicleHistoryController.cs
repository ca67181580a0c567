/*
 * Drives the vehicle side of an order screen. It loads a vehicle's service history and
 * previous-visit insights, can re-add the last oil and filter at current prices, and runs the
 * cascading year, make, model, engine and drive selectors, the VIN decode and the odometer step
 * that commits a chosen vehicle. Every method is an extension on the main window and works on that
 * window's fields, then raises property-change notifications so bindings refresh. History loads
 * and insight loads each check a generation counter plus a captured open-order vehicle context
 * before writing, and drop late results. Vehicle selection uses the customer/vehicle context guard
 * instead. Search, manual entry and draft edits all end in the odometer prompt, whose continue
 * handler sets the selected vehicle and hands off to attach.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using MelreVo.Services;

namespace MelreVo;

/// <summary>
/// Holds no fields of its own. Every piece of state these methods share lives on the main window,
/// so the methods can run in any order as long as each notifies the bindings it touched.
/// </summary>
internal static class OneScreenVehicleHistoryController
{
    /// <summary>
    /// Blanks the service-history part of the panel for a vehicle change. It bumps the history
    /// generation, clears the summary fields and the reading rows, hides both overlays, and raises
    /// every binding those values feed.
    /// </summary>
    internal static void ClearOneScreenVehicleLastService(this MainWindow __mainWindow)
    {
        // The bump comes first so a history load still awaiting the network fails its generation
        // check and cannot write the old vehicle's rows back over this cleared state.
        Interlocked.Increment(ref __mainWindow.oneScreenHistoryRequestGeneration);
        // Vehicle history is vehicle-scoped, not order-scoped. Leaving it at
        // the previous value would make a newly added or swapped vehicle look
        // like it already had work history.
        __mainWindow.oneScreenLastVisit = "";
        __mainWindow.oneScreenPreviousOdometers = "";
        __mainWindow.oneScreenLastOil = null;
        __mainWindow.oneScreenLastFilter = null;
        __mainWindow.OneScreenPreviousOdometerRows.Clear();
        __mainWindow.showOneScreenOdometerHistoryOverlay = false;
        // The reading-specific sale detail belongs to the chosen vehicle.
        // Clearing it when context changes prevents a swap/order clear/new VIN
        // from showing the previous vehicle's unit or sale data.
        __mainWindow.showOneScreenSaleDetailsOverlay = false;
        // The binding refresh does not include the two overlay visibilities, so those are raised
        // separately just below.
        RefreshOneScreenLastServiceBindings(__mainWindow);
        __mainWindow.OnPropertyChanged(nameof(MainWindow.OneScreenOdometerHistoryOverlayVisibility));
        __mainWindow.OnPropertyChanged(nameof(MainWindow.OneScreenSaleDetailsOverlayVisibility));
    }


    /// <summary>
    /// retainExistingOnFailure keeps the history already on screen when the reload fails, and
    /// showPanel false skips loading the vehicle insights panel afterwards.
    /// </summary>
    internal static async Task LoadOneScreenVehicleLastServiceAsync(this MainWindow __mainWindow, int vehicleId, bool reuseOpenOrderDetails = false, bool showPanel = true, bool retainExistingOnFailure = false)
    {
        // The context is captured before any await. If the caller's vehicle id no longer matches
        // the window's current vehicle, nothing is cleared or loaded.
        var context = OpenOrderVehicleContext.Capture(__mainWindow);
        if (context.VehicleId != vehicleId) return;

        // The retain path only bumps the generation. The rows already shown stay until a
        // successful reload replaces them, and a failed reload leaves them untouched. The other
        // path blanks everything first.
        if (retainExistingOnFailure)
            Interlocked.Increment(ref __mainWindow.oneScreenHistoryRequestGeneration);
        else
            ClearOneScreenVehicleLastService(__mainWindow);
        // An unsaved vehicle (id 0 or negative) has no server history. The panel stays cleared,
        // and the insights load at the end is skipped as well.
        if (vehicleId <= 0) return;

        // Read after this method's own increment or clear. The value becomes this request's token,
        // and any later clear or reload makes it stale.
        var requestGeneration = Interlocked.Read(ref __mainWindow.oneScreenHistoryRequestGeneration);
        // Captured before the await. It later supplies the placeholder reading when the history
        // has no odometer rows.
        var requestedOdometer = __mainWindow.oneScreenSelectedPreviousOdometer;
        var orderDetails = OpenOrderVehicleDetailsController.GetOpenOrderVehicleDetails(__mainWindow, context);
        // Cached history is used only when the caller asks for it. Otherwise the history is always
        // fetched fresh, even when the open order already holds one.
        var cachedHistory = reuseOpenOrderDetails ? orderDetails?.History : null;

        try
        {
            // The customer filter is sent only for a positive customer id. A null or 0 id sends
            // null.
            var history = cachedHistory is not null
                ? cachedHistory
                : await __mainWindow.api.GetVehicleHistoryAsync(
                    vehicleId,
                    __mainWindow.lifetime.Token,
                    context.CustomerId is > 0 ? context.CustomerId : null);
            // The request may have taken long enough for the vehicle, order or generation to
            // change. A mismatch logs and returns before any window field is written.
            if (!IsCurrentOneScreenHistory(__mainWindow, requestGeneration, context))
            {
                FileLogger.Info($"Ignored stale one-screen vehicle history. VehicleId={vehicleId}; OrderId={context.OrderId}");
                return;
            }

            // The result is stored on the order only when it was actually fetched and the
            // connection reports Online. A reply served while offline is not kept as the answer
            // for later reopens of this order.
            if (cachedHistory is null && orderDetails is not null
                && __mainWindow.api.ConnectionState == NativeConnectionState.Online)
            {
                // Reopening the same order should not repeat the same request.
                orderDetails.History = history;
            }
            // The last visit date, last oil line and last filter line are chosen by the
            // service-history selector. The reading list below is built separately from the same
            // rows.
            var servicePair = RecentVehicleServiceHistory.Select(history);
            var lastVisitDate = servicePair.LastVisitDate;
            var lastOil = servicePair.LastOil;
            var lastFilter = servicePair.LastFilter;
            // Deduplicate by invoice so the list shows distinct readings.
            var previousOdometerRows = history
                .Where(row => row.Odometer is > 0)
                .GroupBy(row => string.IsNullOrWhiteSpace(row.InvoiceNumber)
                    ? $"{row.Date}|{row.Odometer}"
                    : row.InvoiceNumber,
                    StringComparer.OrdinalIgnoreCase)
                .Select(group => group.First())
                .Select(row =>
                {
                    // Rows reach this point after dropping null or zero odometers and grouping
                    // case-insensitively by invoice number, or by "date|odometer" when the invoice
                    // is blank. The first row of each group is kept in history order. So invoices
                    // "a12" and "A12" at 45000 become one row showing "45,000 mi" (separator per
                    // current culture). Odometer is non-null here because of the filter.
                    var date = MainWindow.FirstNonBlank(row.Date, "Unknown date");
                    return new OneScreenOdometerReadingRow(
                        date,
                        $"{row.Odometer!.Value:N0} mi",
                        MainWindow.FirstNonBlank(row.InvoiceNumber, "Invoice not recorded"));
                })
                .ToArray();
            // With no usable readings but a positive odometer on the selected vehicle, one
            // placeholder row is shown. For example, 62000 becomes "Current vehicle profile /
            // 62,000 mi / No completed visit yet".
            if (previousOdometerRows.Length == 0 && requestedOdometer is > 0)
            {
                previousOdometerRows =
                [
                    new OneScreenOdometerReadingRow(
                        "Current vehicle profile",
                        $"{requestedOdometer.Value:N0} mi",
                        "No completed visit yet")
                ];
            }
            // The summary uses the first row only. For example, it shows "45,000 mi (Unknown
            // date)" when that row had a blank date, or "Not available" when the list is empty.
            var previousOdometer = previousOdometerRows.Length == 0
                ? "Not available"
                : $"{previousOdometerRows[0].Mileage} ({previousOdometerRows[0].Date})";

            // These writes happen only after the stale check passed, so the fields and the row
            // list always describe the same vehicle and order.
            __mainWindow.oneScreenLastVisit = lastVisitDate;
            __mainWindow.oneScreenLastOil = lastOil;
            __mainWindow.oneScreenLastFilter = lastFilter;
            __mainWindow.oneScreenPreviousOdometers = previousOdometer;
            // The bound collection object is kept and refilled, not replaced, so the overlay list
            // bound to it sees the new rows.
            __mainWindow.OneScreenPreviousOdometerRows.Clear();
            foreach (var row in previousOdometerRows)
                __mainWindow.OneScreenPreviousOdometerRows.Add(row);
            RefreshOneScreenLastServiceBindings(__mainWindow);
        }
        catch (Exception ex)
        {
            // Every failure, including cancellation from the window's lifetime token, is only
            // logged. In retain mode the earlier rows remain. Otherwise the panel stays in its
            // cleared state.
            FileLogger.Warning("Could not load one-screen vehicle service history: " + ex.Message);
        }

        // Vehicle insights are deliberately secondary to history. A failed
        // previous-visit lookup cannot hide the insights loaded next.
        if (showPanel && IsCurrentOneScreenHistory(__mainWindow, requestGeneration, context))
            await LoadVehicleInsightsAsync(__mainWindow, vehicleId, reuseOpenOrderDetails);
    }


    /// <summary>
    /// Loads the drawer snapshot built from the vehicle's most recent closed order. It resets the
    /// drawer first, optionally reuses the order's remembered snapshot, fetches recent orders and
    /// then one order's detail, and finally decides whether the drawer opens. It has its own
    /// generation counter, separate from the history counter.
    /// </summary>
    internal static async Task LoadVehicleInsightsAsync(this MainWindow __mainWindow, int vehicleId, bool reuseOpenOrderDetails = false)
    {
        var context = OpenOrderVehicleContext.Capture(__mainWindow);
        if (context.VehicleId != vehicleId) return;
        // The incremented value is this request's token. Any insights load already in flight
        // becomes stale at once.
        var requestGeneration = Interlocked.Increment(ref __mainWindow.vehicleInsightsRequestGeneration);
        // The order id is captured with the vehicle so the snapshot and its dismissal key belong
        // to this exact pair, even if the active order changes during the awaits.
        var requestedOrderId = __mainWindow.activeOrderId;
        // A null customer becomes 0 and then ends the load at the guard below, after the reset has
        // already run.
        var customerId = context.CustomerId ?? 0;

        // A vehicle change begins with no insight. Never let a previous vehicle's
        // drawer state or visit snapshot bleed into the newly selected fitment.
        __mainWindow.showVehicleInsightsDrawer = false;
        __mainWindow.vehicleInsightsSnapshot = null;
        __mainWindow.vehicleInsightsVehicleId = vehicleId;
        __mainWindow.vehicleInsightsOrderId = requestedOrderId;
        // Notifying here closes any open drawer right away, before the network calls, instead of
        // leaving the previous vehicle's content visible while loading.
        NotifyVehicleInsightsBindings(__mainWindow);

        // Without a saved vehicle and a customer there is nothing to query. The drawer stays
        // closed with an empty snapshot, but with the new vehicle and order ids recorded.
        if (vehicleId <= 0 || customerId <= 0) return;
        var orderDetails = OpenOrderVehicleDetailsController.GetOpenOrderVehicleDetails(__mainWindow, context);

        try
        {
            VehicleInsightsSnapshot? insights;
            // A remembered answer can be a null snapshot, which means "checked, nothing to show".
            // Reusing it skips both requests and ends at the content check below.
            if (reuseOpenOrderDetails && orderDetails is not null && orderDetails.HasLoadedInsights)
            {
                // The open order already holds the parsed snapshot for this
                // vehicle, so no duplicate network requests are made.
                insights = orderDetails.Insights;
            }
            else
            {
                var visits = await __mainWindow.api.GetVehicleOrdersFreshAsync(
                    vehicleId,
                    customerId,
                    1,
                    4,
                    __mainWindow.lifetime.Token);
                // Each await can cross a vehicle or order change, so the same check follows both
                // requests. Either failure logs and returns without touching the drawer state.
                if (!IsCurrentVehicleInsightsRequest(__mainWindow, requestGeneration, context))
                {
                    FileLogger.Info($"Ignored stale vehicle insights. VehicleId={vehicleId}; OrderId={requestedOrderId}");
                    return;
                }
                // Takes the first listed order whose trimmed status equals "closed", ignoring
                // case. When there is none, no detail is fetched and the snapshot stays null.
                var previousVisit = visits.FirstOrDefault(visit => string.Equals(
                    visit.Status?.Trim(), "closed", StringComparison.OrdinalIgnoreCase));
                insights = null;
                if (previousVisit is not null)
                {
                    var detail = await __mainWindow.api.GetVehicleOrderDetailFreshAsync(
                        vehicleId,
                        customerId,
                        previousVisit.Id,
                        __mainWindow.lifetime.Token);
                    if (!IsCurrentVehicleInsightsRequest(__mainWindow, requestGeneration, context))
                    {
                        FileLogger.Info($"Ignored stale vehicle insights. VehicleId={vehicleId}; OrderId={requestedOrderId}");
                        return;
                    }
                    // The snapshot is built from the list row and its detail together.
                    insights = VehicleInsightsPresentation.Build(previousVisit, detail);
                }

                // Do not remember a probable offline/cached lookup as a clean
                // "no insights" answer for the rest of this order.
                if (__mainWindow.api.ConnectionState == NativeConnectionState.Online)
                    orderDetails?.RememberInsights(insights);
            }
            // A null snapshot or one without content leaves the drawer closed with a null
            // snapshot, as set at the start.
            if (insights is null || !insights.HasContent) return;

            __mainWindow.vehicleInsightsSnapshot = insights;
            __mainWindow.vehicleInsightsVehicleId = vehicleId;
            __mainWindow.vehicleInsightsOrderId = requestedOrderId;
            // The server fingerprint is passed as the dismissed value only when the stored
            // dismissal equals this context's key. Say the user closed the drawer for vehicle 7,
            // order 31, fingerprint "f". The stored key is "7:31:f", and reloading that pair
            // passes "f". Under order 32 the key is "7:32:f", so "" is passed instead.
            __mainWindow.showVehicleInsightsDrawer = VehicleInsightsPresentation.ShouldOpen(
                insights,
                __mainWindow.dismissedVehicleInsightsFingerprint == VehicleInsightsContextFingerprint(
                    insights, vehicleId, requestedOrderId)
                    ? insights.Fingerprint
                    : "");
            NotifyVehicleInsightsBindings(__mainWindow);
        }
        catch (Exception ex)
        {
            // Failures are logged only. The drawer stays closed from the reset at the start.
            FileLogger.Warning("Could not load previous-visit vehicle insights: " + ex.Message);
        }
    }


    /// <summary>
    /// Clears the insights state from outside a load. The counter bump makes any insights load in
    /// flight stale. The vehicle id always returns to 0. The order id and the remembered dismissal
    /// are cleared unless the caller opts out.
    /// </summary>
    internal static void ResetVehicleInsightsState(this MainWindow __mainWindow, bool preserveDismissal = false, bool clearOrderIntent = true, bool showPanel = false, bool showUnavailable = false)
    {
        Interlocked.Increment(ref __mainWindow.vehicleInsightsRequestGeneration);
        __mainWindow.vehicleInsightsSnapshot = null;
        // showPanel (or showUnavailable, for a context whose insights cannot load) leaves the
        // drawer open with the empty state; clearOrderIntent false keeps the order the insights
        // belong to.
        __mainWindow.showVehicleInsightsDrawer = showPanel || showUnavailable;
        __mainWindow.vehicleInsightsVehicleId = 0;
        if (clearOrderIntent) __mainWindow.vehicleInsightsOrderId = null;
        // A preserved dismissal keeps a closed drawer from opening again when the same vehicle,
        // order and content are loaded later.
        if (!preserveDismissal) __mainWindow.dismissedVehicleInsightsFingerprint = "";
        NotifyVehicleInsightsBindings(__mainWindow);
    }


    /// <summary>
    /// Builds the dismissal key from vehicle id, order id and server fingerprint. A missing order
    /// counts as 0. For example, vehicle 12 with no order and fingerprint "abc" gives "12:0:abc".
    /// </summary>
    internal static string VehicleInsightsContextFingerprint(
        VehicleInsightsSnapshot snapshot,
        int vehicleId,
        int? orderId)
    {
        // The server fingerprint describes visit contents. Client-side context
        // must also distinguish another vehicle or a new order with the same
        // content so a VIN/vehicle change cannot inherit a prior dismissal.
        return $"{vehicleId}:{orderId ?? 0}:{snapshot.Fingerprint}";
    }


    /// <summary>
    /// Closing records a dismissal only when a snapshot is shown. It uses the vehicle and order ids
    /// stored with that snapshot, so the key matches the one the load method compares against.
    /// </summary>
    internal static void CloseVehicleInsightsDrawer(this MainWindow __mainWindow)
    {
        if (__mainWindow.vehicleInsightsSnapshot is not null)
        {
            __mainWindow.dismissedVehicleInsightsFingerprint = VehicleInsightsContextFingerprint(
                __mainWindow.vehicleInsightsSnapshot,
                __mainWindow.vehicleInsightsVehicleId,
                __mainWindow.vehicleInsightsOrderId);
        }
        __mainWindow.showVehicleInsightsDrawer = false;
        NotifyVehicleInsightsBindings(__mainWindow);
    }


    /// <summary>
    /// Reopening is gated on the window's reopen flag, so the drawer cannot be opened while there
    /// is nothing to reopen.
    /// </summary>
    internal static void OpenVehicleInsightsDrawer(this MainWindow __mainWindow)
    {
        if (!__mainWindow.CanReopenVehicleInsights) return;
        __mainWindow.showVehicleInsightsDrawer = true;
        NotifyVehicleInsightsBindings(__mainWindow);
    }


    /// <summary>
    /// Raises every drawer-related binding, legacy and modern layouts alike. It also asks the
    /// reopen command to requery CanExecute, because a plain property change does not reach a
    /// command.
    /// </summary>
    internal static void NotifyVehicleInsightsBindings(this MainWindow __mainWindow)
    {
        __mainWindow.OnPropertyChanged(nameof(MainWindow.IsVehicleInsightsDrawerOpen));
        __mainWindow.OnPropertyChanged(nameof(MainWindow.VehicleInsightsDrawerVisibility));
        __mainWindow.OnPropertyChanged(nameof(MainWindow.CanReopenVehicleInsights));
        __mainWindow.OnPropertyChanged(nameof(MainWindow.VehicleInsightsReopenVisibility));
        __mainWindow.OnPropertyChanged(nameof(MainWindow.VehicleInsightsReopenBadgeText));
        __mainWindow.OnPropertyChanged(nameof(MainWindow.VehicleInsightsVisitText));
        __mainWindow.OnPropertyChanged(nameof(MainWindow.VehicleInsightsRecommendations));
        __mainWindow.OnPropertyChanged(nameof(MainWindow.VehicleInsightsRecommendationsVisibility));
        __mainWindow.OnPropertyChanged(nameof(MainWindow.VehicleInsightsRecommendationCountText));
        __mainWindow.OnPropertyChanged(nameof(MainWindow.VehicleInsightsPrivateComments));
        __mainWindow.OnPropertyChanged(nameof(MainWindow.VehicleInsightsPrivateCommentsVisibility));
        __mainWindow.OnPropertyChanged(nameof(MainWindow.LegacyVehicleInsightsReopenVisibility));
        __mainWindow.OnPropertyChanged(nameof(MainWindow.LegacyIsVehicleInsightsDrawerOpen));
        __mainWindow.OnPropertyChanged(nameof(MainWindow.ModernVehicleHighlightsTriggerVisibility));
        __mainWindow.OnPropertyChanged(nameof(MainWindow.ModernVehicleHighlightsPanelVisibility));
        __mainWindow.OnPropertyChanged(nameof(MainWindow.ModernVehicleHighlightsDetailVisibility));
        if (__mainWindow.OpenVehicleInsightsCommand is RelayCommand command) command.RaiseCanExecuteChanged();
    }


    /// <summary>
    /// Raises every binding fed by the last-service fields and requeries the reuse and
    /// odometer-history commands. Callers run it after any write to those fields.
    /// </summary>
    internal static void RefreshOneScreenLastServiceBindings(this MainWindow __mainWindow)
    {
        __mainWindow.OnPropertyChanged(nameof(MainWindow.OneScreenLastVisitText));
        __mainWindow.OnPropertyChanged(nameof(MainWindow.OneScreenLastOilText));
        __mainWindow.OnPropertyChanged(nameof(MainWindow.OneScreenLastFilterText));
        __mainWindow.OnPropertyChanged(nameof(MainWindow.OneScreenPreviousOdometersText));
        __mainWindow.OnPropertyChanged(nameof(MainWindow.OneScreenOdometerHistoryActionVisibility));
        __mainWindow.OnPropertyChanged(nameof(MainWindow.OneScreenOdometerHistoryTitle));
        __mainWindow.OnPropertyChanged(nameof(MainWindow.OneScreenOdometerHistoryCountText));
        __mainWindow.OnPropertyChanged(nameof(MainWindow.OneScreenCanReuseLastService));
        __mainWindow.OnPropertyChanged(nameof(MainWindow.OneScreenLastServiceVisibility));
        __mainWindow.OnPropertyChanged(nameof(MainWindow.OneScreenReuseVisibility));
        if (__mainWindow.OneScreenReuseLastServiceCommand is RelayCommand command)
            command.RaiseCanExecuteChanged();
        if (__mainWindow.OneScreenOdometerHistoryCommand is RelayCommand historyCommand)
            historyCommand.RaiseCanExecuteChanged();
    }


    /// <summary>
    /// The full-history overlay opens only with two or more readings. With zero or one reading, the
    /// summary line already shows everything.
    /// </summary>
    internal static void OpenOneScreenOdometerHistory(this MainWindow __mainWindow)
    {
        if (__mainWindow.OneScreenPreviousOdometerRows.Count <= 1) return;
        __mainWindow.showOneScreenOdometerHistoryOverlay = true;
        __mainWindow.OnPropertyChanged(nameof(MainWindow.OneScreenOdometerHistoryOverlayVisibility));
        __mainWindow.FocusOpenedOverlay(__mainWindow.OneScreenOdometerHistoryOverlayRoot);
    }


    internal static void CloseOneScreenOdometerHistory(this MainWindow __mainWindow)
    {
        __mainWindow.showOneScreenOdometerHistoryOverlay = false;
        __mainWindow.OnPropertyChanged(nameof(MainWindow.OneScreenOdometerHistoryOverlayVisibility));
    }


    /// <summary>
    /// The sale-details overlay opens only when one of the two sale layouts is visible, which is
    /// the same test the check below applies.
    /// </summary>
    internal static void OpenOneScreenSaleDetails(this MainWindow __mainWindow)
    {
        if (!__mainWindow.CanOpenOneScreenSaleDetails()) return;
        __mainWindow.showOneScreenSaleDetailsOverlay = true;
        __mainWindow.OnPropertyChanged(nameof(MainWindow.OneScreenSaleDetailsOverlayVisibility));
    }


    internal static bool CanOpenOneScreenSaleDetails(this MainWindow __mainWindow)
        => __mainWindow.OneScreenExpandedSaleContextVisibility == Visibility.Visible
            || __mainWindow.OneScreenCompactInvoiceSaleVisibility == Visibility.Visible;


    internal static void CloseOneScreenSaleDetails(this MainWindow __mainWindow)
    {
        __mainWindow.showOneScreenSaleDetailsOverlay = false;
        __mainWindow.OnPropertyChanged(nameof(MainWindow.OneScreenSaleDetailsOverlayVisibility));
    }


    /// <summary>
    /// Re-adds the previous visit's oil and filter using the current catalog and current prices.
    /// Oil is matched among service-tier and branded results, the filter among filter products. The
    /// outcome is reported in the footer, then the screen returns to service selection. It needs
    /// the reuse flag and a selected vehicle.
    /// </summary>
    internal static async Task ReuseOneScreenLastServiceAsync(this MainWindow __mainWindow)
    {
        if (!__mainWindow.OneScreenCanReuseLastService || __mainWindow.selectedVehicle is null) return;

        // The counters live outside the busy callback so the footer message after it can read what
        // the callback achieved.
        var added = 0;
        var missing = new List<string>();
        await __mainWindow.WithBusyAsync("Applying previous oil and filter at current prices", async () =>
        {
            await __mainWindow.api.RefreshCacheVersionsAsync(__mainWindow.lifetime.Token, true);
            // The viscosity is the recorded viscosity, then one derived from the item name, then
            // the current selection. The current selection is also used when there is no previous
            // oil, and the filter lookup needs it.
            var reuseViscosity = __mainWindow.oneScreenLastOil is null
                ? __mainWindow.selectedViscosity
                : MainWindow.FirstNonBlank(
                    __mainWindow.oneScreenLastOil.Viscosity,
                    ProductNavigationPolicy.NormalizeViscosity(__mainWindow.oneScreenLastOil.Item),
                    __mainWindow.selectedViscosity);
            if (__mainWindow.oneScreenLastOil is not null)
            {
                // A recorded quantity of 0 falls back to the vehicle's previous oil quantity, and
                // then to 5. For example, a recorded 0 with no previous quantity gives 5.
                var quantity = __mainWindow.oneScreenLastOil.Quantity > 0
                    ? __mainWindow.oneScreenLastOil.Quantity
                    : __mainWindow.selectedVehicle.PreviousOilQuantity ?? 5m;
                // The fleet account is set on the client before either price query, so both
                // product lists are priced for the same account.
                __mainWindow.api.SetPricingFleetAccount(__mainWindow.selectedFleetAccount?.Id);
                var serviceTiersTask = __mainWindow.api.GetOilTypeProductsAsync(
                    reuseViscosity,
                    quantity,
                    __mainWindow.lifetime.Token);
                var brandedOilsTask = __mainWindow.api.GetOilProductsAsync(
                    reuseViscosity,
                    quantity,
                    __mainWindow.selectedVehicle?.Id,
                    __mainWindow.lifetime.Token);
                // Both queries run at the same time. Reading Result afterwards does not block
                // because both tasks are complete.
                await Task.WhenAll(serviceTiersTask, brandedOilsTask);
                // Service-tier rows come first, so when the same id appears in both lists,
                // ignoring case, the service-tier entry is kept.
                var oilProducts = serviceTiersTask.Result
                    .Concat(brandedOilsTask.Result)
                    .GroupBy(row => row.Id, StringComparer.OrdinalIgnoreCase)
                    .Select(group => group.First())
                    .ToArray();
                var product = MatchHistoricalProduct(oilProducts, __mainWindow.oneScreenLastOil);
                if (product is not null)
                {
                    // Viscosity and quarts change only after a match, so a miss leaves the current
                    // oil selection as it was.
                    __mainWindow.selectedViscosity = reuseViscosity;
                    __mainWindow.selectedQuarts = quantity;
                    __mainWindow.selectedOilCapacityFromVehicleCatalog = false;
                    // Only a line that was actually added counts. A failed add is neither added
                    // nor missing, so it affects no part of the footer text.
                    if (await __mainWindow.AddPricedProductLineAsync(
                        __mainWindow.ProductCard("oil-product", product, product.InStock ? __mainWindow.green : __mainWindow.orange, null),
                        quantity,
                        "oil",
                        "reuse-last-service",
                        "",
                        false))
                        added++;
                }
                else
                {
                    missing.Add("oil");
                }
            }

            // The filter lookup runs whether or not the oil step matched, and it uses the same
            // viscosity chosen above.
            if (__mainWindow.oneScreenLastFilter is not null)
            {
                var filterProducts = await __mainWindow.api.GetFilterProductsAsync(
                    reuseViscosity,
                    __mainWindow.selectedVehicle.Id,
                    __mainWindow.lifetime.Token,
                    false);
                var product = MatchHistoricalProduct(filterProducts, __mainWindow.oneScreenLastFilter);
                if (product is not null)
                {
                    if (await __mainWindow.AddPricedProductLineAsync(
                        __mainWindow.ProductCard("filter-product", product, product.InStock ? __mainWindow.green : __mainWindow.orange, null),
                        1m,
                        "oil_filter",
                        "reuse-last-service",
                        "",
                        false))
                        added++;
                }
                else
                {
                    missing.Add("filter");
                }
            }
        }, false, true, false);

        // Examples: 2 added gives the both-products text. 1 added with the filter missing appends
        // " Current filter product was not found." 0 added always gives the catalog-unavailable
        // text, even when the cause was a failed add and not a missing product.
        __mainWindow.FooterRight = added > 0
            ? (added == 2
                ? "Re-applied the previous oil and filter using current prices."
                : $"Re-applied {added} previous product using current prices.")
                + (missing.Count > 0
                    ? " Current " + string.Join(" and ", missing) + " product was not found."
                    : "")
            : "The previous oil and filter are not available in the current store catalog.";
        // Runs on every path once the busy callback is done, so the user lands on service
        // selection either way.
        ServiceNavigationController.ShowServiceSelection(__mainWindow);
    }


    /// <summary>
    /// Finds the current product that stands for a past order line. It tries, in order: the
    /// referenced product id, an exact name, either name containing the other, a matching oil type,
    /// then a matching brand. The last two must also agree on viscosity when the historical line
    /// gives one. Null means no step matched.
    /// </summary>
    internal static ProductSummary? MatchHistoricalProduct(IEnumerable<ProductSummary> currentProducts, VehicleHistoryLine historical)
    {
        // The products are materialized once because up to five searches may run over them.
        var products = currentProducts.ToArray();

        // The product id is direct evidence. It remains safe after a
        // server-side rename because the order line explicitly references it.
        if (!string.IsNullOrWhiteSpace(historical.ProductReference))
        {
            var referenced = products.FirstOrDefault(row => string.Equals(
                row.Id,
                historical.ProductReference,
                StringComparison.OrdinalIgnoreCase));
            if (referenced is not null) return referenced;
        }

        // For example, a historical item "Acme Synthetic 5W-30 5qt" and a product "Acme Synthetic
        // 5W-30" fail the exact step. They match at the containment step because the historical
        // name contains the product name.
        var historicalName = historical.Item.Trim();
        // The viscosity comes from the recorded viscosity plus the name. When it comes out empty,
        // the oil-type and brand steps accept a product of any viscosity.
        var historicalViscosity = ProductNavigationPolicy.NormalizeViscosity($"{historical.Viscosity} {historicalName}");

        // Older orders may not retain a product id. Exact product names
        // remain deterministic, then conservative bidirectional matches
        // cover shortened invoice descriptions.
        return products.FirstOrDefault(row => string.Equals(row.Name, historicalName, StringComparison.OrdinalIgnoreCase))
            ?? products.FirstOrDefault(row => historicalName.Contains(row.Name, StringComparison.OrdinalIgnoreCase)
                || row.Name.Contains(historicalName, StringComparison.OrdinalIgnoreCase))
            ?? products.FirstOrDefault(row => !string.IsNullOrWhiteSpace(row.OilType)
                && historicalName.Contains(row.OilType, StringComparison.OrdinalIgnoreCase)
                && (historicalViscosity.Length == 0 || string.Equals(
                    ProductNavigationPolicy.NormalizeViscosity(row.Viscosity),
                    historicalViscosity,
                    StringComparison.OrdinalIgnoreCase)))
            ?? products.FirstOrDefault(row => !string.IsNullOrWhiteSpace(row.Brand)
                && historicalName.Contains(row.Brand, StringComparison.OrdinalIgnoreCase)
                && (historicalViscosity.Length == 0 || string.Equals(
                    ProductNavigationPolicy.NormalizeViscosity(row.Viscosity),
                    historicalViscosity,
                    StringComparison.OrdinalIgnoreCase)));
    }


    /// <summary>
    /// Closing the finder also drops any pending identity-edit mode, its source vehicle and the
    /// remembered previous vehicle id. A later odometer continue therefore cannot treat the choice
    /// as a replacement.
    /// </summary>
    internal static void OneScreenVehicleClose_Click(this MainWindow __mainWindow, object sender, RoutedEventArgs e)
    {
        __mainWindow.showOneScreenVehicleOverlay = false;
        __mainWindow.selectingOneScreenVehicle = false;
        __mainWindow.oneScreenIdentityEditMode = "";
        __mainWindow.oneScreenIdentitySourceVehicle = null;
        __mainWindow.oneScreenVehicleIdBeforeFinder = 0;
        __mainWindow.OnPropertyChanged(nameof(MainWindow.OneScreenVehicleOverlayVisibility));
    }


    internal static async void OneScreenVehicleSearch_Click(this MainWindow __mainWindow, object sender, RoutedEventArgs e)
        => await VehicleFinderGuardController.SearchOneScreenVehicleAsync(__mainWindow);


    /// <summary>
    /// In manual mode, Enter first switches back to the search view and then runs the search.
    /// </summary>
    internal static void SearchOneScreenVehicleFromEnter(this MainWindow __mainWindow)
    {
        if (__mainWindow.oneScreenVehicleManualMode)
            __mainWindow.OneScreenVehicleShowSearch_Click(__mainWindow, new RoutedEventArgs());
        __mainWindow.OneScreenVehicleSearch_Click(__mainWindow, new RoutedEventArgs());
    }


    /// <summary>
    /// Turns the chosen search result into a vehicle ready for the odometer prompt. It resolves a
    /// VIN-less result, confirms the identity unless the result is an explicit saved choice,
    /// resolves the drivetrain, and loads the owner. After each await it checks the context guard
    /// and quietly stops when another selection has started.
    /// </summary>
    internal static async void OneScreenVehicleUse_Click(this MainWindow __mainWindow, object sender, RoutedEventArgs e)
    {
        if (__mainWindow.OneScreenVehicleSelection is null)
        {
            __mainWindow.FooterRight = "Select a vehicle result first.";
            return;
        }
        // The returned generation identifies this selection. Any later transition makes every
        // following IsCurrent check false.
        var customerVehicleGeneration = __mainWindow.customerVehicleContextGuard.BeginTransition();

        var fallbackSelection = await VehicleLookupController.ResolveCarfaxVinlessVehicleAsync(
            __mainWindow,
            __mainWindow.OneScreenVehicleSelection,
            __mainWindow.OneScreenVehicleResults);
        if (!__mainWindow.customerVehicleContextGuard.IsCurrent(customerVehicleGeneration))
        {
            FileLogger.Warning("Ignored stale one-screen vehicle selection response.");
            return;
        }
        // A null resolution stops here with no footer message.
        if (fallbackSelection is null)
            return;

        if (!CarfaxVehicleIdentity.IsExplicitSavedPitProChoice(
                fallbackSelection,
                __mainWindow.OneScreenVehicleResults)
            && !VehicleLookupController.ConfirmCarfaxVehicleIdentity(__mainWindow, fallbackSelection))
        {
            return;
        }

        var vehicleBeforeDriveResolution = await OneScreenVehicleIdentityController
            .ResolveOneScreenVehicleDriveBeforeOdometerAsync(__mainWindow, fallbackSelection);
        // Starts as the drive-resolved vehicle and is replaced by the owner-resolved one below, so
        // the odometer prompt gets the fullest version.
        var resolvedVehicle = vehicleBeforeDriveResolution;
        if (!__mainWindow.customerVehicleContextGuard.IsCurrent(customerVehicleGeneration))
        {
            FileLogger.Warning("Ignored stale one-screen drivetrain response.");
            return;
        }
        if (resolvedVehicle is null)
            return;

        try
        {
            VehicleSummary? ownerResolvedVehicle = null;
            await __mainWindow.WithBusyAsync("Loading vehicle owner", async () =>
            {
                ownerResolvedVehicle = await CustomerFleetController.LoadAuthoritativeVehicleOwnerAsync(
                    __mainWindow,
                    resolvedVehicle,
                    customerVehicleGeneration);
            }, true, false, false);
            if (!__mainWindow.customerVehicleContextGuard.IsCurrent(customerVehicleGeneration)
                || ownerResolvedVehicle is null)
            {
                // A null owner result, or a selection superseded while loading, ends the flow
                // without opening the odometer prompt.
                return;
            }
            resolvedVehicle = ownerResolvedVehicle;
        }
        catch (OperationCanceledException) when (
            !__mainWindow.customerVehicleContextGuard.IsCurrent(customerVehicleGeneration)
            || __mainWindow.lifetime.IsCancellationRequested)
        {
            // Cancellation is silent only when the selection is stale or the window is shutting
            // down. A cancellation while still current falls through to the general handler below
            // and is reported in the footer.
            return;
        }
        catch (Exception exception)
        {
            FileLogger.Error("Vehicle owner could not be loaded before selection.", exception);
            __mainWindow.FooterRight = "Vehicle owner could not be loaded. Select the vehicle and try again: " + exception.Message;
            return;
        }

        // The pending decoded vehicle is kept only for an unsaved result with id 0 or less. A
        // saved vehicle clears it, so a stale decode cannot be reused later.
        __mainWindow.OneScreenVehicleSelection = resolvedVehicle;
        __mainWindow.pendingDecodedVehicle = resolvedVehicle.Id <= 0 ? resolvedVehicle : null;
        OneScreenVehicleIdentityController.ShowOneScreenOdometerPrompt(__mainWindow, resolvedVehicle);
    }


    /// <summary>
    /// Switching to search raises both view visibilities and moves focus to the search box.
    /// </summary>
    internal static void OneScreenVehicleShowSearch_Click(this MainWindow __mainWindow, object sender, RoutedEventArgs e)
    {
        __mainWindow.oneScreenVehicleManualMode = false;
        __mainWindow.OnPropertyChanged(nameof(MainWindow.OneScreenVehicleSearchVisibility));
        __mainWindow.OnPropertyChanged(nameof(MainWindow.OneScreenVehicleManualVisibility));
        OneScreenCustomerFleetController.FocusOneScreenModalTextBox(__mainWindow, __mainWindow.OneScreenVehicleSearchBox);
    }


    /// <summary>
    /// The selectors form a cascade: year, make, model, engine, drive. Changing make clears model,
    /// engine and drive, along with their lists, and then loads models.
    /// </summary>
    internal static async void OneScreenVehicleMake_Changed(this MainWindow __mainWindow, object sender, SelectionChangedEventArgs e)
    {
        // The flag is set while code fills the selectors from a decode or a saved vehicle. It
        // keeps these handlers from clearing the values being set.
        if (__mainWindow.applyingOneScreenDecodedVehicle) return;
        // Restores the full list and the exact label of the new selection, so leftover filter text
        // does not hide the next level.
        ResetVehicleCatalogFilter(sender);
        __mainWindow.OneScreenVehicleModels.Clear();
        __mainWindow.OneScreenVehicleEngines.Clear();
        __mainWindow.OneScreenVehicleDrives.Clear();
        __mainWindow.OneScreenVehicleModel = null;
        __mainWindow.OneScreenVehicleEngine = null;
        __mainWindow.OneScreenVehicleDrive = null;
        if (__mainWindow.OneScreenVehicleMake is not null)
            await LoadOneScreenVehicleCatalogAsync(__mainWindow, "model");
    }


    internal static async void OneScreenVehicleModel_Changed(this MainWindow __mainWindow, object sender, SelectionChangedEventArgs e)
    {
        if (__mainWindow.applyingOneScreenDecodedVehicle) return;
        ResetVehicleCatalogFilter(sender);
        __mainWindow.OneScreenVehicleEngines.Clear();
        __mainWindow.OneScreenVehicleDrives.Clear();
        __mainWindow.OneScreenVehicleEngine = null;
        __mainWindow.OneScreenVehicleDrive = null;
        // Engines load only when both model and year are chosen. A model chosen before a year
        // leaves the engine list empty.
        if (__mainWindow.OneScreenVehicleModel is not null && __mainWindow.OneScreenVehicleYear is not null)
            await LoadOneScreenVehicleCatalogAsync(__mainWindow, "engine");
    }


    /// <summary>
    /// Year sits at the top of the cascade, so changing it clears every lower list and selection
    /// before loading makes.
    /// </summary>
    internal static async void OneScreenVehicleYear_Changed(this MainWindow __mainWindow, object sender, SelectionChangedEventArgs e)
    {
        if (__mainWindow.applyingOneScreenDecodedVehicle) return;
        ResetVehicleCatalogFilter(sender);
        __mainWindow.OneScreenVehicleMakes.Clear();
        __mainWindow.OneScreenVehicleModels.Clear();
        __mainWindow.OneScreenVehicleEngines.Clear();
        __mainWindow.OneScreenVehicleDrives.Clear();
        __mainWindow.OneScreenVehicleMake = null;
        __mainWindow.OneScreenVehicleModel = null;
        __mainWindow.OneScreenVehicleEngine = null;
        __mainWindow.OneScreenVehicleDrive = null;
        if (__mainWindow.OneScreenVehicleYear is not null)
            await LoadOneScreenVehicleCatalogAsync(__mainWindow, "make");
    }


    internal static async void OneScreenVehicleEngine_Changed(this MainWindow __mainWindow, object sender, SelectionChangedEventArgs e)
    {
        if (__mainWindow.applyingOneScreenDecodedVehicle) return;
        ResetVehicleCatalogFilter(sender);
        __mainWindow.OneScreenVehicleDrives.Clear();
        __mainWindow.OneScreenVehicleDrive = null;
        if (__mainWindow.OneScreenVehicleEngine is not null)
            await LoadOneScreenVehicleCatalogAsync(__mainWindow, "drive");
    }


    /// <summary>
    /// Type-to-filter over the already loaded options. The display text must contain the trimmed
    /// query, ignoring case, and an empty query removes the filter. For example, "rov" keeps any
    /// option whose text contains "Rov". The dropdown opens only while the box has focus and the
    /// query is not empty.
    /// </summary>
    internal static void VehicleCatalogComboBox_TextChanged(this MainWindow __mainWindow, object sender, TextChangedEventArgs e)
    {
        var combo = sender as ComboBox;
        if (combo is null || combo.ItemsSource is null) return;
        var query = combo.Text.Trim();
        System.Windows.Data.CollectionViewSource.GetDefaultView(combo.ItemsSource).Filter = query.Length == 0
            ? null
            : item => VehicleCatalogOptionText(combo, item).Contains(query, StringComparison.OrdinalIgnoreCase);
        if (combo.IsKeyboardFocusWithin && query.Length > 0) combo.IsDropDownOpen = true;
    }


    /// <summary>
    /// Leaving the box removes the filter and puts back the selected label, or empties the text
    /// when nothing is selected.
    /// </summary>
    internal static void VehicleCatalogComboBox_LostKeyboardFocus(
        this MainWindow __mainWindow,
        object sender,
        KeyboardFocusChangedEventArgs e)
    {
        var combo = sender as ComboBox;
        if (combo is null) return;
        // The work is queued at Input priority so the focus change has settled first. Focus that
        // only moved into the combo's own dropdown is then still inside it, and the filter stays.
        __mainWindow.Dispatcher.BeginInvoke(new Action(() =>
        {
            // Filtering is a temporary view over an already loaded catalog.
            // Restore the full list and the exact selected label when focus
            // leaves so future selections are not constrained by stale text.
            if (combo.IsKeyboardFocusWithin) return;
            var view = combo.ItemsSource is null ? null : System.Windows.Data.CollectionViewSource.GetDefaultView(combo.ItemsSource);
            if (view is not null) view.Filter = null;
            if (combo.SelectedItem is not null)
                combo.Text = VehicleCatalogOptionText(combo, combo.SelectedItem);
            else
                combo.Text = "";
        }), System.Windows.Threading.DispatcherPriority.Input);
    }


    /// <summary>
    /// Does nothing without a selection or a list, so clearing a selector leaves the user's filter
    /// text alone.
    /// </summary>
    internal static void ResetVehicleCatalogFilter(object sender)
    {
        if (sender is not ComboBox combo || combo.SelectedItem is null || combo.ItemsSource is null) return;
        System.Windows.Data.CollectionViewSource.GetDefaultView(combo.ItemsSource).Filter = null;
        combo.Text = VehicleCatalogOptionText(combo, combo.SelectedItem);
    }


    /// <summary>
    /// Engine selectors display EngineDisplayTitle, and every other selector displays Title.
    /// Filtering and restored text use whichever of the two the combo shows. Non-option items use
    /// ToString, and a null item gives "".
    /// </summary>
    internal static string VehicleCatalogOptionText(ComboBox combo, object item)
        => item is VehicleCatalogOption option
            ? string.Equals(combo.DisplayMemberPath, nameof(VehicleCatalogOption.EngineDisplayTitle), StringComparison.Ordinal)
                ? option.EngineDisplayTitle
                : option.Title
            : item?.ToString() ?? "";


    /// <summary>
    /// Loads one level of the cascade into its list. It fetches the rows, refills the list,
    /// prefetches the next level, explains an empty or degraded result in the manual message, and
    /// selects a lone option automatically. An unrecognized step falls to the engine list.
    /// </summary>
    internal static async Task LoadOneScreenVehicleCatalogAsync(this MainWindow __mainWindow, string step)
    {
        var target = step switch
        {
            "make" => __mainWindow.OneScreenVehicleMakes,
            "model" => __mainWindow.OneScreenVehicleModels,
            "year" => __mainWindow.OneScreenVehicleYears,
            "drive" => __mainWindow.OneScreenVehicleDrives,
            _ => __mainWindow.OneScreenVehicleEngines,
        };

        try
        {
            var (rows, usedLocalYears, usedBroaderChoices) = await GetOneScreenVehicleCatalogRowsAsync(__mainWindow, step);
            // The list is cleared only after the fetch returns, so the old choices stay visible
            // while waiting.
            target.Clear();
            foreach (var row in rows) target.Add(row);
            // The next level is prefetched only for live catalog rows. Local fallback years are
            // skipped because nothing below them was fetched.
            if (!usedLocalYears)
            {
                __mainWindow.prefetch.PrefetchVehicleCatalogBranches(
                    step, rows,
                    __mainWindow.OneScreenVehicleMake?.Title ?? "",
                    __mainWindow.OneScreenVehicleModel?.Title ?? "",
                    __mainWindow.OneScreenVehicleYear?.Title ?? "",
                    __mainWindow.OneScreenVehicleEngine?.Title ?? "",
                    __mainWindow.lifetime.Token);
            }

            // An empty drive list returns without a message. The manual-use handler only requires
            // a drive when drive options exist.
            if (rows.Count == 0)
            {
                // The catalog omitted the drivetrain dimension for this engine.
                // Continue to odometer entry instead of presenting an empty
                // selector the user must cancel.
                if (step.Equals("drive", StringComparison.OrdinalIgnoreCase))
                    return;
                __mainWindow.OneScreenManualDecodeMessage = step switch
                {
                    "year" => "No vehicle years were returned from the catalog. Try Decode VIN.",
                    "make" => "No makes were found for that year. Choose another year or decode a VIN.",
                    "model" => "No models were found for that year and make. Choose another make or decode a VIN.",
                    _ => "No engines were found for that vehicle. Choose another model/year or decode a VIN.",
                };
                return;
            }

            // A local or broader result always sets its own notice. Otherwise a leftover catalog
            // warning is replaced by the default guidance, while any other message, such as a
            // decode result, is kept.
            if (usedLocalYears)
            {
                __mainWindow.OneScreenManualDecodeMessage = "Vehicle catalog years loaded locally. Choose a year; PitPro POS will retry live make/model choices next.";
            }
            else if (usedBroaderChoices)
            {
                __mainWindow.OneScreenManualDecodeMessage = "Showing broader vehicle choices. Pick the closest match.";
            }
            else if (IsOneScreenVehicleCatalogWarning(__mainWindow.OneScreenManualDecodeMessage))
            {
                __mainWindow.OneScreenManualDecodeMessage = "Enter a VIN to populate all choices, or choose Year → Make → Model → Engine → Drive when listed.";
            }

            // A single option is selected for the user, so a catalog with one model or one engine
            // needs no extra click.
            if (rows.Count == 1)
            {
                if (step == "make") __mainWindow.OneScreenVehicleMake = rows[0];
                else if (step == "model") __mainWindow.OneScreenVehicleModel = rows[0];
                else if (step == "year") __mainWindow.OneScreenVehicleYear = rows[0];
                else if (step == "drive") __mainWindow.OneScreenVehicleDrive = rows[0];
                else __mainWindow.OneScreenVehicleEngine = rows[0];
            }
        }
        catch (Exception ex)
        {
            // After a failure the list is emptied instead of keeping the previous level's choices,
            // and the exception text goes to the footer.
            FileLogger.Error("Vehicle catalog choices failed. Step=" + step, ex);
            target.Clear();
            __mainWindow.OneScreenManualDecodeMessage = "Vehicle catalog choices could not be loaded. Try again or decode a VIN.";
            __mainWindow.FooterRight = ex.Message;
        }
    }


    /// <summary>
    /// Returns the options for a step plus two flags: local years were used, or broader fallback
    /// choices were used. At most one flag is ever true.
    /// </summary>
    internal static async Task<(IReadOnlyList<VehicleCatalogOption> Rows, bool UsedLocalYears, bool UsedBroaderChoices)> GetOneScreenVehicleCatalogRowsAsync(this MainWindow __mainWindow, string step)
    {
        var make = __mainWindow.OneScreenVehicleMake?.Title ?? "";
        var model = __mainWindow.OneScreenVehicleModel?.Title ?? "";
        var year = __mainWindow.OneScreenVehicleYear?.Title ?? "";
        var engine = __mainWindow.OneScreenVehicleEngine?.Title ?? "";

        try
        {
            var rows = await __mainWindow.prefetch.GetVehicleCatalogOptionsAsync(step, make, model, year, engine, __mainWindow.lifetime.Token);
            // An empty exact answer tries the broader fallback. If that is empty too, the original
            // empty list is returned.
            if (rows.Count == 0)
            {
                var broader = await TryLoadBroaderOneScreenVehicleCatalogRowsAsync(__mainWindow, step, make, model, year, engine, null);
                if (broader.Count > 0)
                    return (broader, false, true);
            }

            return (rows, false, false);
        }
        catch (Exception ex) when (step.Equals("year", StringComparison.OrdinalIgnoreCase))
        {
            // When the year list fails, a generated local list is used instead of an error, so the
            // cascade can still start.
            FileLogger.Warning("Vehicle catalog year choices failed; using local model-year fallback. " + ex.Message);
            return (BuildOneScreenFallbackVehicleYears(), true, false);
        }
        catch (Exception ex)
        {
            // For any other step, a failure is rethrown unchanged when no broader rows exist, and
            // the caller then reports it.
            var broader = await TryLoadBroaderOneScreenVehicleCatalogRowsAsync(__mainWindow, step, make, model, year, engine, ex);
            if (broader.Count > 0)
                return (broader, false, true);

            throw;
        }
    }


    /// <summary>
    /// Decides the fallback when an exact query is empty or fails. Drive never falls back. Make
    /// drops every filter except engine. Model keeps make and model and drops year. Engine with
    /// make, model and year gives a single local engine. Any other case returns an empty list.
    /// </summary>
    internal static async Task<IReadOnlyList<VehicleCatalogOption>> TryLoadBroaderOneScreenVehicleCatalogRowsAsync(
        this MainWindow __mainWindow,
        string step,
        string make,
        string model,
        string year,
        string engine,
        Exception? originalError)
    {
        if (step.Equals("drive", StringComparison.OrdinalIgnoreCase))
            return [];

        // Make and model choices are retried without the year filter; a
        // missing engine list falls back to one local generic engine choice.
        if (step.Equals("make", StringComparison.OrdinalIgnoreCase) && !string.IsNullOrWhiteSpace(year))
        {
            FileLogger.Warning("Vehicle catalog make choices missing for exact year; retrying without year filter using broader cached make list. " + originalError?.Message);
            // Goes through the error-swallowing helper, so a failed retry returns empty and the
            // caller's original exception or empty result wins.
            return await TryGetOneScreenVehicleCatalogOptionsOrEmptyAsync(__mainWindow, "make", "", "", "", engine);
        }

        if (step.Equals("model", StringComparison.OrdinalIgnoreCase) && !string.IsNullOrWhiteSpace(make) && !string.IsNullOrWhiteSpace(year))
        {
            FileLogger.Warning("Vehicle catalog model choices missing for exact year; retrying without year filter using broader cached model list. " + originalError?.Message);
            return await TryGetOneScreenVehicleCatalogOptionsOrEmptyAsync(__mainWindow, "model", make, model, "", engine);
        }

        if (step.Equals("engine", StringComparison.OrdinalIgnoreCase) && !string.IsNullOrWhiteSpace(make) && !string.IsNullOrWhiteSpace(model) && !string.IsNullOrWhiteSpace(year))
        {
            // Generic fallback makes the modal usable, but the user sees an
            // explicit warning instead of a dead dropdown.
            FileLogger.Warning("Vehicle catalog engine choices missing; using a local generic engine choice so the selector does not dead-end. " + originalError?.Message);
            // No catalog call is made. The local engine lets the user finish, and the caller shows
            // the broader-choices notice.
            return BuildOneScreenFallbackVehicleEngines(make, model, year);
        }

        return [];
    }


    /// <summary>
    /// Same catalog call as the main path, but any failure is logged and returned as an empty list.
    /// </summary>
    internal static async Task<IReadOnlyList<VehicleCatalogOption>> TryGetOneScreenVehicleCatalogOptionsOrEmptyAsync(
        this MainWindow __mainWindow,
        string step,
        string make,
        string model,
        string year,
        string engine = "")
    {
        try
        {
            return await __mainWindow.prefetch.GetVehicleCatalogOptionsAsync(step, make, model, year, engine, __mainWindow.lifetime.Token);
        }
        catch (Exception ex)
        {
            FileLogger.Warning("Broader vehicle catalog retry failed. Step=" + step + "; Reason=" + ex.Message);
            return [];
        }
    }


    internal static IReadOnlyList<VehicleCatalogOption> BuildOneScreenFallbackVehicleYears()
    {
        // The list runs from next calendar year down to 1980, one entry per year, newest first.
        // The Max keeps the count at one or more even if the clock reads earlier than 1980.
        var currentYear = Math.Max(1980, DateTime.Now.Year + 1);
        return Enumerable.Range(1980, currentYear - 1979)
            .Reverse()
            .Select(year =>
            {
                // Invariant culture keeps the year text free of grouping separators, so it matches
                // catalog year titles.
                var text = year.ToString(System.Globalization.CultureInfo.InvariantCulture);
                return new VehicleCatalogOption(text, text, "Local year fallback", "Model year", text, "", "", "", "", "", "", "", "");
            })
            .ToArray();
    }


    internal static IReadOnlyList<VehicleCatalogOption> BuildOneScreenFallbackVehicleEngines(string make, string model, string year)
    {
        const string title = "Engine";
        // The id is "local-engine-" followed by year, make and model joined with hyphens and
        // lowercased. For example, "Y", "Acme", "Rover" gives "local-engine-y-acme-rover".
        var id = "local-engine-" + string.Join("-", year, make, model).ToLowerInvariant();
        const string sub = "Local fallback";

        return new[]
        {
            new VehicleCatalogOption(
                id,
                title,
                string.Join(" ", year, make, model).Trim(),
                sub,
                year,
                make,
                model,
                "",
                title,
                "",
                "",
                "",
                "")
        };
    }


    /// <summary>
    /// Recognizes only the catalog warnings and notices this class writes, by substring and
    /// ignoring case. That lets a successful load replace them without wiping unrelated messages.
    /// </summary>
    internal static bool IsOneScreenVehicleCatalogWarning(string message)
    {
        if (string.IsNullOrWhiteSpace(message)) return false;
        return message.Contains("could not be loaded", StringComparison.OrdinalIgnoreCase)
            || message.Contains("No vehicle years", StringComparison.OrdinalIgnoreCase)
            || message.Contains("No makes", StringComparison.OrdinalIgnoreCase)
            || message.Contains("No models", StringComparison.OrdinalIgnoreCase)
            || message.Contains("No engines", StringComparison.OrdinalIgnoreCase)
            || message.Contains("loaded locally", StringComparison.OrdinalIgnoreCase)
            || message.Contains("broader vehicle choices", StringComparison.OrdinalIgnoreCase);
    }


    /// <summary>
    /// Empties every list and selection at once. It does not set the applying flag, so callers that
    /// must not trigger the cascade handlers set it themselves.
    /// </summary>
    internal static void ClearOneScreenVehicleCatalog(this MainWindow __mainWindow)
    {
        __mainWindow.OneScreenVehicleMakes.Clear();
        __mainWindow.OneScreenVehicleModels.Clear();
        __mainWindow.OneScreenVehicleYears.Clear();
        __mainWindow.OneScreenVehicleEngines.Clear();
        __mainWindow.OneScreenVehicleDrives.Clear();
        __mainWindow.OneScreenVehicleMake = null;
        __mainWindow.OneScreenVehicleModel = null;
        __mainWindow.OneScreenVehicleYear = null;
        __mainWindow.OneScreenVehicleEngine = null;
        __mainWindow.OneScreenVehicleDrive = null;
    }


    /// <summary>
    /// Refills the selectors from a saved vehicle with no guessing. Each level loads the catalog
    /// and must find the saved value exactly. The first miss or blank stops the walk with an
    /// explanation, leaving later levels blank. A blank saved engine still loads engine choices but
    /// selects none.
    /// </summary>
    internal static async Task PopulateOneScreenVehicleIdentityForEditAsync(
        this MainWindow __mainWindow,
        VehicleSummary sourceVehicle)
    {
        __mainWindow.applyingOneScreenDecodedVehicle = true;
        try
        {
            ClearOneScreenVehicleCatalog(__mainWindow);
            if (!await SelectExactSavedCatalogValueAsync(
                    __mainWindow, "year", VehicleCatalogIdentityField.Year, sourceVehicle.Year))
            {
                // Returning here leaves make, model, engine and drive empty. The helper has
                // already set the message that explains why.
                return;
            }

            if (!await SelectExactSavedCatalogValueAsync(
                    __mainWindow, "make", VehicleCatalogIdentityField.Make, sourceVehicle.Make))
            {
                return;
            }

            if (!await SelectExactSavedCatalogValueAsync(
                    __mainWindow, "model", VehicleCatalogIdentityField.Model, sourceVehicle.Model))
            {
                return;
            }

            if (string.IsNullOrWhiteSpace(sourceVehicle.Engine))
            {
                await LoadOneScreenVehicleCatalogAsync(__mainWindow, "engine");
                __mainWindow.OneScreenVehicleEngine = null;
                __mainWindow.OneScreenManualDecodeMessage = __mainWindow.OneScreenVehicleEngines.Count == 0
                    ? "No engine was saved and no catalog engine options were found. Work can continue with the engine blank."
                    : "No engine was saved. Choose the exact engine shown on the vehicle or leave it blank if you are not sure.";
                return;
            }

            if (!await SelectExactSavedCatalogValueAsync(
                    __mainWindow, "engine", VehicleCatalogIdentityField.Engine, sourceVehicle.Engine))
            {
                return;
            }

            // Reload the drivetrain branch only after the engine is locked,
            // and keep the same no-guess rule for the drive.
            await LoadOneScreenVehicleCatalogAsync(__mainWindow, "drive");
            if (string.IsNullOrWhiteSpace(sourceVehicle.DriveType))
            {
                __mainWindow.OneScreenVehicleDrive = null;
                __mainWindow.OneScreenManualDecodeMessage =
                    "Loaded the exact saved year, make, model, and engine. Drive was not saved, so it was left blank.";
            }
            else
            {
                // A null result leaves drive blank and shows the miss message instead of picking a
                // close option.
                var drive = VehicleCatalogExactMatchPolicy.FindUnique(
                    __mainWindow.OneScreenVehicleDrives,
                    VehicleCatalogIdentityField.Drive,
                    sourceVehicle.DriveType);
                __mainWindow.OneScreenVehicleDrive = drive;
                __mainWindow.OneScreenManualDecodeMessage = drive is null
                    ? ExactVehicleCatalogMissMessage("drive", sourceVehicle.DriveType)
                    : "Loaded the exact saved vehicle details. Review them before using this vehicle.";
            }
        }
        finally
        {
            // Clearing the flag in finally means an exception mid-walk cannot leave the selector
            // handlers switched off.
            __mainWindow.applyingOneScreenDecodedVehicle = false;
        }
    }


    /// <summary>
    /// Loads one step and selects the saved value only on an exact match. Returns false, with an
    /// explanatory message, for a blank saved value (without loading) or for a miss. On a miss the
    /// selection is set to null rather than left at an auto-selected lone option.
    /// </summary>
    private static async Task<bool> SelectExactSavedCatalogValueAsync(
        MainWindow window,
        string step,
        VehicleCatalogIdentityField field,
        string savedValue)
    {
        if (string.IsNullOrWhiteSpace(savedValue))
        {
            window.OneScreenManualDecodeMessage =
                $"No {step} was saved for this vehicle, so PitPro left it blank.";
            return false;
        }

        await LoadOneScreenVehicleCatalogAsync(window, step);
        var match = VehicleCatalogExactMatchPolicy.FindUnique(
            field switch
            {
                VehicleCatalogIdentityField.Year => window.OneScreenVehicleYears,
                VehicleCatalogIdentityField.Make => window.OneScreenVehicleMakes,
                VehicleCatalogIdentityField.Model => window.OneScreenVehicleModels,
                VehicleCatalogIdentityField.Engine => window.OneScreenVehicleEngines,
                _ => window.OneScreenVehicleDrives
            },
            field,
            savedValue);
        switch (field)
        {
            case VehicleCatalogIdentityField.Year:
                window.OneScreenVehicleYear = match;
                break;
            case VehicleCatalogIdentityField.Make:
                window.OneScreenVehicleMake = match;
                break;
            case VehicleCatalogIdentityField.Model:
                window.OneScreenVehicleModel = match;
                break;
            case VehicleCatalogIdentityField.Engine:
                window.OneScreenVehicleEngine = match;
                break;
        }

        if (match is not null) return true;
        window.OneScreenManualDecodeMessage = ExactVehicleCatalogMissMessage(step, savedValue);
        return false;
    }


    /// <summary>
    /// The saved value is trimmed for display. For example, field "make" with " Acme " reads "saved
    /// value “Acme”".
    /// </summary>
    private static string ExactVehicleCatalogMissMessage(string field, string savedValue)
        => $"PitPro left {field} blank because saved value “{savedValue.Trim()}” did not have one exact catalog match. Choose it manually; no value was guessed.";


    internal static async void OneScreenVehicleDecodeVin_Click(this MainWindow __mainWindow, object sender, RoutedEventArgs e)
        => await DecodeOneScreenManualVinAsync(__mainWindow);


    /// <summary>
    /// Validates, decodes and applies a manual VIN, and returns true only when the selectors were
    /// filled. The in-progress flag turns overlapping calls, such as Enter plus a click, into an
    /// immediate false, and finally always resets it.
    /// </summary>
    internal static async Task<bool> DecodeOneScreenManualVinAsync(this MainWindow __mainWindow)
    {
        if (__mainWindow.oneScreenVinDecodeInProgress)
            return false;

        // The VIN is normalized before the shape check, so the check sees the canonical form.
        var vin = OrderInputPolicy.NormalizeVin(__mainWindow.OneScreenManualVinText);
        if (!ProductNavigationPolicy.LooksLikeVin(vin))
        {
            __mainWindow.OneScreenManualDecodeMessage = "Enter a valid 17-character VIN.";
            OneScreenCustomerFleetController.FocusOneScreenModalTextBox(__mainWindow, __mainWindow.OneScreenManualVinBox);
            return false;
        }

        __mainWindow.oneScreenVinDecodeInProgress = true;
        __mainWindow.OneScreenManualDecodeMessage = "Decoding VIN...";
        var decodedSuccessfully = false;

        try
        {
            await __mainWindow.WithBusyAsync("Decoding VIN", async () =>
            {
                var decoded = await __mainWindow.api.DecodeVehicleAsync(
                    vin,
                    __mainWindow.OneScreenManualPlateText.Trim(),
                    __mainWindow.lifetime.Token);
                ApplyDecodedVehicleToOneScreenSelectors(__mainWindow, decoded);
                // The check-digit review only changes the wording. A decoded VIN that needs review
                // still fills the selectors and returns true.
                var vinReview = VinReviewPolicy.Evaluate(vin);
                __mainWindow.OneScreenManualDecodeMessage = vinReview.NeedsReview
                    ? "VIN decoded as " + decoded.DisplayName + ", but the VIN check digit needs review. Work can continue; verify the physical VIN when possible."
                    : "VIN decoded: " + decoded.DisplayName + ". Review the selections below.";
                __mainWindow.FooterRight = vinReview.NeedsReview
                    ? "Vehicle choices populated. VIN needs review, but PitPro did not block the order."
                    : "VIN decoded and vehicle choices populated.";
                // Set as the last step of the callback, so any exception before it leaves the
                // result false.
                decodedSuccessfully = true;
            }, false, false, false);
        }
        finally
        {
            __mainWindow.oneScreenVinDecodeInProgress = false;
        }

        return decodedSuccessfully;
    }


    /// <summary>
    /// Replaces the catalog with one option per decoded value and selects them. A drive option is
    /// added only when the decode has one, so an empty drive list later means no drive is required.
    /// It also stores the decode, with normalized plate and state, as the pending vehicle.
    /// </summary>
    internal static void ApplyDecodedVehicleToOneScreenSelectors(this MainWindow __mainWindow, VehicleSummary decoded)
    {
        __mainWindow.applyingOneScreenDecodedVehicle = true;
        try
        {
            ClearOneScreenVehicleCatalog(__mainWindow);

            var makeOption = new VehicleCatalogOption(decoded.Make, decoded.Make, "Decoded from VIN", "Make", "", decoded.Make, "", "", "", "", "", "", "");
            var modelOption = new VehicleCatalogOption(decoded.Model, decoded.Model, decoded.Make, "Model", "", decoded.Make, decoded.Model, "", "", "", "", "", "");
            var yearOption = new VehicleCatalogOption(decoded.Year, decoded.Year, decoded.Make + " " + decoded.Model, "Year", decoded.Year, decoded.Make, decoded.Model, "", "", "", "", "", "");
            var engineOption = new VehicleCatalogOption(decoded.Engine, decoded.Engine, $"{decoded.Year} {decoded.Make} {decoded.Model}", "Engine", decoded.Year, decoded.Make, decoded.Model, decoded.Trim, decoded.Engine, "", "", "", "");

            __mainWindow.OneScreenVehicleMakes.Add(makeOption);
            __mainWindow.OneScreenVehicleModels.Add(modelOption);
            __mainWindow.OneScreenVehicleYears.Add(yearOption);
            __mainWindow.OneScreenVehicleEngines.Add(engineOption);
            if (!string.IsNullOrWhiteSpace(decoded.DriveType))
            {
                var driveOption = new VehicleCatalogOption(
                    decoded.DriveType,
                    decoded.DriveType,
                    $"{decoded.Year} {decoded.Make} {decoded.Model} {decoded.Engine}",
                    "Drive",
                    decoded.Year, decoded.Make, decoded.Model, decoded.Trim, decoded.Engine,
                    decoded.DriveType, "", "", "");
                __mainWindow.OneScreenVehicleDrives.Add(driveOption);
                __mainWindow.OneScreenVehicleDrive = driveOption;
            }
            __mainWindow.OneScreenVehicleMake = makeOption;
            __mainWindow.OneScreenVehicleModel = modelOption;
            __mainWindow.OneScreenVehicleYear = yearOption;
            __mainWindow.OneScreenVehicleEngine = engineOption;

            var normalizedPlate = OrderInputPolicy.NormalizeManualVehiclePlate(
                __mainWindow.OneScreenManualPlateText,
                decoded.Year,
                decoded.Make,
                decoded.Model);
            // A state is attached only when a plate exists. A vehicle without a plate gets an
            // empty state instead of the default state code.
            var state = normalizedPlate.Length > 0
                ? VehicleIdentityPolicy.NormalizeUsState(__mainWindow.VehicleStateText, __mainWindow.DefaultStateCode)
                : "";
            // The with-copy keeps every decoded field and replaces only plate and state.
            __mainWindow.pendingDecodedVehicle = decoded with
            {
                Plate = normalizedPlate,
                PlateState = state
            };
        }
        finally
        {
            __mainWindow.applyingOneScreenDecodedVehicle = false;
        }
    }


    /// <summary>
    /// Commits the manual selectors. It decodes a typed VIN if needed, requires year, make, model
    /// and engine, and requires a drive when drives are listed. Then it takes one of four routes:
    /// replace the open order's vehicle under the same plate, rebuild a draft being edited, reuse
    /// an already saved matching vehicle, or create a new unsaved vehicle. Each route except the
    /// replacement ends at the odometer prompt.
    /// </summary>
    internal static async void OneScreenVehicleUseManual_Click(this MainWindow __mainWindow, object sender, RoutedEventArgs e)
    {
        var draftSource = __mainWindow.oneScreenIdentityEditMode == "draft"
            ? __mainWindow.oneScreenIdentitySourceVehicle
            : null;
        var vin = OrderInputPolicy.NormalizeVin(__mainWindow.OneScreenManualVinText);
        // True only while editing a draft whose VIN is unchanged from the source. That VIN is not
        // decoded again, so the user's selector edits are not overwritten.
        var originalDraftVin = draftSource is not null
            && ProductNavigationPolicy.LooksLikeVin(vin)
            && string.Equals(draftSource.Vin, vin, StringComparison.OrdinalIgnoreCase);
        // A decode runs when a VIN is typed, it is not the draft's original VIN, and it is either
        // malformed or differs from the last decoded VIN. A malformed VIN goes to the decoder so
        // that it reports the error. A VIN already decoded, matching the pending vehicle, is not
        // decoded twice.
        var needsVinDecode = !string.IsNullOrWhiteSpace(vin)
            && !originalDraftVin
            && (!ProductNavigationPolicy.LooksLikeVin(vin)
                || !string.Equals(__mainWindow.pendingDecodedVehicle?.Vin, vin, StringComparison.OrdinalIgnoreCase));
        if (needsVinDecode
            && !await DecodeOneScreenManualVinAsync(__mainWindow))
        {
            return;
        }

        if (__mainWindow.OneScreenVehicleMake is null
            || __mainWindow.OneScreenVehicleModel is null
            || __mainWindow.OneScreenVehicleYear is null
            || __mainWindow.OneScreenVehicleEngine is null)
        {
            __mainWindow.FooterRight = "Choose year, make, model, and engine.";
            return;
        }

        var selectedYear = __mainWindow.OneScreenVehicleYear.Title;
        var selectedMake = __mainWindow.OneScreenVehicleMake.Title;
        var selectedModel = __mainWindow.OneScreenVehicleModel.Title;
        var selectedEngine = __mainWindow.OneScreenVehicleEngine.Title;
        // The option's DriveType is preferred, then its Title, then an empty string.
        var selectedDrive = __mainWindow.OneScreenVehicleDrive?.DriveType
            ?? __mainWindow.OneScreenVehicleDrive?.Title
            ?? "";
        // A drive is required only when the catalog offered drive choices. An empty list, as after
        // a VIN with no drive, lets the user continue without one.
        if (__mainWindow.OneScreenVehicleDrives.Count > 0 && string.IsNullOrWhiteSpace(selectedDrive))
        {
            __mainWindow.OneScreenManualDecodeMessage = "Choose drive type for this vehicle, or decode the VIN if you are not sure.";
            __mainWindow.FooterRight = "Choose drive type.";
            return;
        }

        // The replacement route needs manual edit mode and a saved source vehicle. The new record
        // has id 0 and carries over the source's plate, state, customer, odometer and dealer-plate
        // flag. It takes year, make, model, engine and drive from the selectors and trim from the
        // pending decode.
        if (string.Equals(__mainWindow.oneScreenIdentityEditMode, "manual", StringComparison.OrdinalIgnoreCase)
            && __mainWindow.oneScreenIdentitySourceVehicle is { Id: > 0 } sourceVehicle)
        {
            // This route is for a real replacement under one plate. It uses the
            // exact confirmed fields rather than reusing the saved row as a
            // baseline; the VIN is left blank on the new record.
            var replacement = new VehicleSummary(
                0,
                $"{selectedYear} {selectedMake} {selectedModel}",
                sourceVehicle.Plate,
                "",
                sourceVehicle.CustomerName,
                sourceVehicle.Odometer,
                null,
                "",
                0m,
                "",
                selectedYear,
                selectedMake,
                selectedModel,
                __mainWindow.pendingDecodedVehicle?.Trim ?? "",
                selectedEngine,
                false,
                false,
                "",
                "",
                null,
                "",
                "",
                sourceVehicle.CustomerId,
                sourceVehicle.PlateState,
                selectedDrive,
                "",
                "",
                false,
                0,
                "",
                "",
                "",
                "",
                sourceVehicle.IsDealerPlate,
                null,
                "",
                false,
                false);
            // The vehicle overlay is hidden while the confirmation is shown, and reopened below if
            // the change is not confirmed.
            __mainWindow.showOneScreenVehicleOverlay = false;
            __mainWindow.OnPropertyChanged(nameof(MainWindow.OneScreenVehicleOverlayVisibility));
            var transferResult = await __mainWindow.ShowDriveChoiceAsync(
                $"Change this order from {sourceVehicle.DisplayName} to {replacement.DisplayName}"
                + (string.IsNullOrWhiteSpace(selectedEngine) ? "" : " · " + selectedEngine)
                + $"? Plate {MainWindow.FirstNonBlank(sourceVehicle.Plate, "(none)")} will move to a new vehicle record. Its VIN will be blank, and all closed history will remain with the original vehicle.",
                "Confirm & Transfer",
                "Review Details",
                "VEHICLE IDENTITY",
                "Use corrected vehicle details?",
                null,
                "Cancel");
            // The current selected vehicle is checked again after the dialog, because it may have
            // changed while the dialog was open. Anything other than a confirmed answer for the
            // same vehicle id reopens the overlay.
            if (transferResult != true
                || __mainWindow.selectedVehicle?.Id != sourceVehicle.Id)
            {
                __mainWindow.showOneScreenVehicleOverlay = true;
                __mainWindow.OnPropertyChanged(nameof(MainWindow.OneScreenVehicleOverlayVisibility));
                __mainWindow.OneScreenManualDecodeMessage = "Nothing changed. Review the vehicle details and confirm again when ready.";
                return;
            }
            await OneScreenVehicleIdentityController.ReplaceOpenOrderVehicleIdentityAsync(
                __mainWindow, sourceVehicle, replacement, "manual");
            return;
        }

        // The plate is normalized together with the chosen year, make and model. The state is
        // attached only when a plate remains.
        var normalizedPlate = OrderInputPolicy.NormalizeManualVehiclePlate(
            __mainWindow.OneScreenManualPlateText,
            selectedYear,
            selectedMake,
            selectedModel);
        var vehicleState = normalizedPlate.Length > 0
            ? VehicleIdentityPolicy.NormalizeUsState(__mainWindow.VehicleStateText, __mainWindow.DefaultStateCode)
            : "";

        if (draftSource is not null)
        {
            // Reference equality is intended here. Even an equal copy of the selected vehicle
            // counts as a change and makes the user reopen the editor.
            if (!__mainWindow.CanEditOneScreenVehicleIdentity()
                || !ReferenceEquals(__mainWindow.selectedVehicle, draftSource))
            {
                __mainWindow.OneScreenManualDecodeMessage = "The selected vehicle changed. Reopen Engine Edit for the current vehicle.";
                return;
            }

            // The year, make and model comparison ignores case. Only the baseline decides whether
            // the draft's original VIN and trim can be kept.
            var sameBaseline = string.Equals(draftSource.Year, selectedYear, StringComparison.OrdinalIgnoreCase)
                && string.Equals(draftSource.Make, selectedMake, StringComparison.OrdinalIgnoreCase)
                && string.Equals(draftSource.Model, selectedModel, StringComparison.OrdinalIgnoreCase);
            if (originalDraftVin && !sameBaseline)
            {
                __mainWindow.OneScreenManualDecodeMessage =
                    "Review the VIN or clear it before selecting a different year, make, or model.";
                return;
            }

            // Trim comes from the chosen engine option. The draft's own trim is used only when the
            // baseline is unchanged, so a different model cannot inherit an unrelated trim.
            var draftReplacement = new VehicleSummary(
                0,
                $"{selectedYear} {selectedMake} {selectedModel}",
                normalizedPlate,
                vin,
                draftSource.CustomerName,
                draftSource.Odometer,
                null,
                "",
                0m,
                "",
                selectedYear,
                selectedMake,
                selectedModel,
                MainWindow.FirstNonBlank(
                    __mainWindow.OneScreenVehicleEngine.Trim,
                    sameBaseline ? draftSource.Trim : ""),
                selectedEngine,
                false,
                false,
                "",
                "",
                null,
                "",
                "",
                draftSource.CustomerId,
                vehicleState,
                selectedDrive,
                "",
                "",
                false,
                0,
                "",
                "",
                "",
                "",
                __mainWindow.OneScreenManualPlateIsDealer,
                null,
                "",
                false,
                false);
            __mainWindow.oneScreenIdentityEditMode = "";
            __mainWindow.oneScreenIdentitySourceVehicle = null;
            // Recording the draft's id makes the odometer continue treat the id-0 replacement as a
            // vehicle change. For example, a draft with id 9 gives id 0, which is not 9, so
            // replacingVehicle is true.
            __mainWindow.oneScreenVehicleIdBeforeFinder = draftSource.Id;
            __mainWindow.pendingDecodedVehicle = draftReplacement;
            OneScreenVehicleIdentityController.ShowOneScreenOdometerPrompt(__mainWindow, draftReplacement);
            // Filled after the prompt is shown, using invariant culture. For example, 87500
            // becomes "87500" with no grouping separator.
            if (draftReplacement.Odometer is > 0)
                __mainWindow.OneScreenOdometerText = draftReplacement.Odometer.Value
                    .ToString(System.Globalization.CultureInfo.InvariantCulture);
            return;
        }

        // A saved pending vehicle is reused only when the user typed a VIN or plate and each one
        // typed matches it. A plate match also needs the same normalized state. The pending slot
        // is cleared so the saved vehicle is not also treated as a new decode.
        var hasManualInput = !string.IsNullOrWhiteSpace(vin) || !string.IsNullOrWhiteSpace(normalizedPlate);
        if (__mainWindow.pendingDecodedVehicle is { Id: > 0 } existingVehicle
            && hasManualInput
            && (string.IsNullOrWhiteSpace(vin) || string.Equals(existingVehicle.Vin, vin, StringComparison.OrdinalIgnoreCase))
            && (string.IsNullOrWhiteSpace(normalizedPlate)
                || (string.Equals(existingVehicle.Plate, normalizedPlate, StringComparison.OrdinalIgnoreCase)
                    && string.Equals(VehicleIdentityPolicy.NormalizeOptionalUsState(existingVehicle.PlateState), vehicleState, StringComparison.OrdinalIgnoreCase))))
        {
            __mainWindow.pendingDecodedVehicle = null;
            OneScreenVehicleIdentityController.ShowOneScreenOdometerPrompt(__mainWindow, existingVehicle);
            return;
        }

        // Otherwise a new unsaved vehicle is built with id 0, customer 0 and no odometer. It keeps
        // the trim from any pending decode. It becomes the pending vehicle that the odometer
        // prompt works on.
        __mainWindow.pendingDecodedVehicle = new VehicleSummary(
            0,
            $"{selectedYear} {selectedMake} {selectedModel}",
            normalizedPlate,
            vin,
            "",
            null,
            null,
            "",
            0m,
            "",
            selectedYear,
            selectedMake,
            selectedModel,
            __mainWindow.pendingDecodedVehicle?.Trim ?? "",
            selectedEngine,
            false,
            false,
            "",
            "",
            null,
            "",
            "",
            0,
            vehicleState,
            selectedDrive,
            "",
            "",
            false,
            0,
            "",
            "",
            "",
            "",
            false,
            null,
            "",
            false,
            false);
        OneScreenVehicleIdentityController.ShowOneScreenOdometerPrompt(__mainWindow, __mainWindow.pendingDecodedVehicle);
    }


    /// <summary>
    /// Cancelling stops the timeline and drops the pending vehicle and any required continuation.
    /// The vehicle entry overlay comes back only when the prompt was not opened just to edit
    /// mileage.
    /// </summary>
    internal static void OneScreenOdometerCancel_Click(this MainWindow __mainWindow, object sender, RoutedEventArgs e)
    {
        OdometerTimelineController.StopOdometerTimeline(__mainWindow);
        var restoreVehicleEntry = !__mainWindow.oneScreenOdometerEditOnly;
        __mainWindow.showOneScreenOdometerOverlay = false;
        __mainWindow.showOneScreenVehicleOverlay = restoreVehicleEntry;
        __mainWindow.pendingOneScreenVehicle = null;
        __mainWindow.oneScreenOdometerEditOnly = false;
        __mainWindow.oneScreenOdometerRequiredContinuation = "";
        __mainWindow.oneScreenOdometerResumePaidFollowUp = false;
        __mainWindow.OnPropertyChanged(nameof(MainWindow.OneScreenOdometerOverlayVisibility));
        __mainWindow.OnPropertyChanged(nameof(MainWindow.OneScreenVehicleOverlayVisibility));
    }


    /// <summary>
    /// Commits the pending vehicle with the entered mileage, shows the fitment loading state, and
    /// attaches the vehicle to the order. After that it resumes a required payment or sticker step.
    /// When attaching fails during a required step, the prompt is reopened so the cashier stays in
    /// that step.
    /// </summary>
    internal static async void OneScreenOdometerContinue_Click(this MainWindow __mainWindow, object sender, RoutedEventArgs e)
    {
        if (__mainWindow.pendingOneScreenVehicle is null)
        {
            __mainWindow.OneScreenOdometerMessage = "Choose a vehicle before saving mileage.";
            // Focus is queued at Input priority so it is applied after the current layout pass,
            // once the prompt's input can take it.
            __mainWindow.Dispatcher.BeginInvoke(new Action(() => OneScreenVehicleIdentityController.FocusActiveOneScreenOdometerInput(__mainWindow)), System.Windows.Threading.DispatcherPriority.Input);
            return;
        }

        // Text that does not parse becomes 0. Zero is accepted unless a payment or sticker step
        // requires real mileage.
        var odometer = OrderInputPolicy.ParseOdometerOrZero(__mainWindow.OneScreenOdometerText);
        var requiredContinuation = __mainWindow.oneScreenOdometerRequiredContinuation;
        var resumePaidFollowUp = __mainWindow.oneScreenOdometerResumePaidFollowUp;
        if (!string.IsNullOrWhiteSpace(requiredContinuation)
            && odometer <= 0)
        {
            __mainWindow.OneScreenOdometerMessage = "Enter the vehicle's current mileage to continue.";
            __mainWindow.Dispatcher.BeginInvoke(new Action(() => OneScreenVehicleIdentityController.FocusActiveOneScreenOdometerInput(__mainWindow)), System.Windows.Threading.DispatcherPriority.Input);
            return;
        }

        var wasEditOnly = __mainWindow.oneScreenOdometerEditOnly;
        var selectedVehicleCandidate = __mainWindow.pendingOneScreenVehicle;
        OdometerTimelineController.StopOdometerTimeline(__mainWindow);
        // A replacement is a different vehicle than the one that was open
        // before the finder was shown.
        var replacingVehicle = !wasEditOnly
            && __mainWindow.oneScreenVehicleIdBeforeFinder > 0
            && (selectedVehicleCandidate.Id <= 0 || selectedVehicleCandidate.Id != __mainWindow.oneScreenVehicleIdBeforeFinder);
        // An edit-only prompt changes mileage alone, so it takes no fitment lock and passes
        // generation 0 to the attach.
        var fitmentLoadingGeneration = wasEditOnly
            ? 0
            : OneScreenVehicleIdentityController.BeginVehicleFitmentLoadingLock(__mainWindow);
        if (!wasEditOnly)
        {
            // Invalidate any fitment request that was already in flight before
            // the new vehicle is used for its own VIN, insight, or history work.
            __mainWindow.customerVehicleContextGuard.BeginTransition();
        }
        // The candidate is copied with the new mileage. The pending original keeps its earlier
        // odometer for the restore below.
        __mainWindow.selectedVehicle = selectedVehicleCandidate with { Odometer = odometer };
        if (!wasEditOnly)
        {
            // Make the locked, loading state visible in the same frame that the
            // new selection and mileage become active. This prevents checkout
            // from appearing usable between shell and fitment phases.
            __mainWindow.SetOneScreenVehicleFitmentState(
                MainWindow.OneScreenVehicleFitmentState.Loading,
                __mainWindow.selectedVehicle);
        }
        __mainWindow.showOneScreenVehicleOverlay = false;
        __mainWindow.showOneScreenOdometerOverlay = false;
        __mainWindow.pendingOneScreenVehicle = null;
        __mainWindow.oneScreenOdometerEditOnly = false;
        __mainWindow.oneScreenOdometerRequiredContinuation = "";
        __mainWindow.oneScreenOdometerResumePaidFollowUp = false;
        __mainWindow.FooterRight = "Saving vehicle mileage and invoice context...";
        __mainWindow.OnPropertyChanged(nameof(MainWindow.OneScreenVehicleOverlayVisibility));
        __mainWindow.OnPropertyChanged(nameof(MainWindow.OneScreenOdometerOverlayVisibility));
        __mainWindow.RefreshShell(false);
        // Awaiting an empty Background-priority operation lets higher-priority work, including
        // rendering the loading state, run before the attach starts.
        await __mainWindow.Dispatcher.InvokeAsync(static () => { }, System.Windows.Threading.DispatcherPriority.Background);
        // The last argument tells the attach that a payment or sticker step is waiting on this
        // save.
        var attachedAsync = await __mainWindow.AttachOneScreenVehicleAsync(
            odometer,
            fitmentLoadingGeneration,
            replacingVehicle,
            !string.IsNullOrWhiteSpace(requiredContinuation));
        if (!attachedAsync)
        {
            // A save required by a payment/sticker prompt must not erase
            // the only thing keeping the cashier in that required workflow.
            if (!string.IsNullOrWhiteSpace(requiredContinuation))
            {
                var message = __mainWindow.FooterRight;
                // The selected vehicle goes back to the previously recorded reading, so the failed
                // entry is not kept as current mileage. The footer text is captured first and
                // reused as the prompt's message.
                __mainWindow.selectedVehicle = selectedVehicleCandidate with
                {
                    Odometer = __mainWindow.oneScreenSelectedPreviousOdometer
                };
                OneScreenVehicleIdentityController.ShowOneScreenOdometerPrompt(
                    __mainWindow,
                    __mainWindow.selectedVehicle,
                    true,
                    requiredContinuation,
                    resumePaidFollowUp);
                // The selected vehicle may list a previous reading, but that is
                // not submitted as current mileage. Always restore the exact
                // prompt text the user entered before showing the reason.
                __mainWindow.OneScreenOdometerText = odometer.ToString(
                    System.Globalization.CultureInfo.InvariantCulture);
                __mainWindow.OneScreenOdometerMessage = message;
            }
            return;
        }
        // Only "payment" and "sticker" resume anything. An empty continuation ends after the
        // attach.
        switch (requiredContinuation)
        {
            case "payment":
                await PaymentEntryController.BeginPaymentAsync(__mainWindow);
                break;
            case "sticker":
                StickerPrintingController.ShowStickerIntervalOverlay(__mainWindow, resumePaidFollowUp);
                break;
        }
    }


    /// <summary>
    /// A history result still applies only if no clear or reload has bumped the counter and a fresh
    /// capture of the open order's vehicle context equals the one taken at the start.
    /// </summary>
    private static bool IsCurrentOneScreenHistory(MainWindow window, long requestGeneration, OpenOrderVehicleContext context)
        => requestGeneration == Interlocked.Read(ref window.oneScreenHistoryRequestGeneration)
            && OpenOrderVehicleContext.Capture(window) == context;


    /// <summary>
    /// The same test, but against the insights counter, so history and insights go stale
    /// independently of each other.
    /// </summary>
    private static bool IsCurrentVehicleInsightsRequest(MainWindow window, long requestGeneration, OpenOrderVehicleContext context)
        => requestGeneration == Interlocked.Read(ref window.vehicleInsightsRequestGeneration)
            && OpenOrderVehicleContext.Capture(window) == context;
}
