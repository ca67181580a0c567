/*
 * Runs the vehicle panel of the one-screen order on MainWindow. It loads the selected vehicle's
 * last-service summary and previous-visit insights, reuses the last oil and filter at current
 * prices, and drives the manual Year/Make/Model/Engine/Drive selectors, the VIN decode and the
 * odometer prompt that come before a vehicle is attached. Every method is an extension on
 * MainWindow that reads and writes its fields directly, then raises property-change notifications
 * so the bindings refresh. The async loads capture a generation counter, the active order id and
 * the selected vehicle before awaiting, and drop their results if any of these changed in the
 * meantime. Picking a result or entering a vehicle by hand leads to ShowOneScreenOdometerPrompt,
 * and Continue on that prompt attaches the vehicle and can chain into payment or sticker printing.
 */
namespace MelreVo;

using System.Globalization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Threading;

/// <summary>
/// Holds no state of its own. Every field it touches lives on MainWindow, so the order of writes
/// and notifications across these methods is what keeps the UI consistent.
/// </summary>
internal static class OneScreenVehicleHistoryController
{
    /// <summary>
    /// Clears the last-service panel synchronously, so the previous vehicle's values never stay on
    /// screen while the request is in flight. It then fetches history, builds de-duplicated
    /// odometer rows and publishes them. Insights load afterwards, whether history succeeded or
    /// failed with a caught exception. They are skipped when the id is non-positive or when the
    /// result turned out stale.
    /// </summary>
    internal static async Task LoadOneScreenVehicleLastServiceAsync(this MainWindow __mainWindow, int vehicleId)
    {
        // Each call takes a new generation number. A later call for any vehicle bumps the counter,
        // so the comparisons after the await detect that this request was superseded.
        var requestGeneration = Interlocked.Increment(ref __mainWindow.oneScreenHistoryRequestGeneration);
        var requestedOrderId = __mainWindow.activeOrderId;
        // Captured before the await so the profile fallback row below uses the odometer that was
        // current when the request started.
        var selectedPreviousOdometer = __mainWindow.oneScreenSelectedPreviousOdometer;
        __mainWindow.oneScreenLastVisit = "";
        __mainWindow.oneScreenPreviousOdometers = "";
        __mainWindow.oneScreenLastOil = null;
        __mainWindow.oneScreenLastFilter = null;
        __mainWindow.OneScreenPreviousOdometerRows.Clear();
        // Both overlays close together with the data reset, so neither can show rows or sale
        // details from the previous vehicle.
        __mainWindow.showOneScreenOdometerHistoryOverlay = false;
        __mainWindow.showOneScreenSaleDetailsOverlay = false;
        // Pushes the cleared values to the bindings before any network wait, so the UI empties
        // immediately.
        RefreshOneScreenLastServiceBindings(__mainWindow);
        __mainWindow.OnPropertyChanged(nameof(MainWindow.OneScreenOdometerHistoryOverlayVisibility));
        __mainWindow.OnPropertyChanged(nameof(MainWindow.OneScreenSaleDetailsOverlayVisibility));
        // A non-positive id has no server history to fetch. Unsaved vehicles built in this file
        // carry id 0, for example, so the panel stays cleared and no insights are requested.
        if (vehicleId <= 0)
        {
            return;
        }

        try
        {
            // The customer id is passed only when HasServerCustomer accepts the selected customer;
            // otherwise null is sent.
            var history = await __mainWindow.api.GetVehicleHistoryAsync(vehicleId, __mainWindow.lifetime.Token, BrimeVanWindow.HasServerCustomer(__mainWindow.selectedCustomer) ? __mainWindow.selectedCustomer.Id : null);
            // Three conditions make the response stale: a newer request started, the user moved to
            // another order, or another vehicle is now selected. Any one of them discards the
            // result without touching the panel.
            if (requestGeneration != Interlocked.Read(ref __mainWindow.oneScreenHistoryRequestGeneration) || __mainWindow.activeOrderId != requestedOrderId ||
                __mainWindow.selectedVehicle?.Id != vehicleId)
            {
                FileLogger.Info($"Ignored stale one-screen vehicle history. VehicleId={vehicleId}; OrderId={requestedOrderId}");
                return;
            }
            var lastSelection = RecentVehicleServiceHistory.Select(history);
            var last = lastSelection.LastVisitDate;
            var lastOil = lastSelection.LastOil;
            var lastFilter = lastSelection.LastFilter;
            // Rows without a positive odometer are dropped. Lines that share an invoice number
            // (compared case-insensitively) collapse to the first one, and lines with a blank
            // invoice group by date plus odometer instead. For example, two lines on invoice "a7"
            // and "A7" become one row, and two blank-invoice lines with the same date and 42000
            // miles also become one.
            var previousOdometerRows = history
                .Where(row => row.Odometer is > 0)
                .GroupBy(row => string.IsNullOrWhiteSpace(row.InvoiceNumber) ? $"{row.Date}|{row.Odometer}" : row.InvoiceNumber, StringComparer.OrdinalIgnoreCase)
                .Select(group => group.First())
                .Select(row =>
                {
                    var date = MainWindow.FirstNonBlank(row.Date, "Unknown date");
                    var invoice = MainWindow.FirstNonBlank(row.InvoiceNumber, "Invoice not recorded");
                    // N0 formats in the current culture. Under a culture with comma group
                    // separators, 45230 becomes "45,230 mi". The null-forgiving Value is covered
                    // by the positive-odometer filter above.
                    return new OneScreenOdometerReadingRow(date, $"{row.Odometer!.Value:N0} mi", invoice);
                })
                .ToArray();
            // When history has no usable readings but the vehicle profile carried a positive
            // odometer, a single synthetic row shows that reading instead of an empty list.
            if (previousOdometerRows.Length == 0 && selectedPreviousOdometer is > 0)
            {
                previousOdometerRows = [new OneScreenOdometerReadingRow("Current vehicle profile", $"{selectedPreviousOdometer.Value:N0} mi", "No completed visit yet")];
            }
            // The summary text always comes from the first row, so the order of rows in the
            // history response decides which reading counts as previous. For example, a first row
            // of "45,230 mi" dated D yields "45,230 mi (D)".
            var previous = previousOdometerRows.Length == 0
                ? "Not available"
                : previousOdometerRows[0].Mileage + " (" + previousOdometerRows[0].Date + ")";
            // The same staleness guard runs again right before any shared field is written.
            if (requestGeneration != Interlocked.Read(ref __mainWindow.oneScreenHistoryRequestGeneration) || __mainWindow.activeOrderId != requestedOrderId ||
                __mainWindow.selectedVehicle?.Id != vehicleId)
            {
                FileLogger.Info($"Ignored stale one-screen vehicle history presentation. VehicleId={vehicleId}; OrderId={requestedOrderId}");
                return;
            }
            __mainWindow.oneScreenLastVisit = last;
            __mainWindow.oneScreenLastOil = lastOil;
            __mainWindow.oneScreenLastFilter = lastFilter;
            __mainWindow.oneScreenPreviousOdometers = previous;
            // The existing collection is refilled in place rather than replaced, so anything bound
            // to this collection instance keeps working.
            __mainWindow.OneScreenPreviousOdometerRows.Clear();
            foreach (var row in previousOdometerRows)
            {
                __mainWindow.OneScreenPreviousOdometerRows.Add(row);
            }
            RefreshOneScreenLastServiceBindings(__mainWindow);
        }
        catch (Exception ex)
        {
            // A failure is only logged. The panel keeps the cleared state set at the top, and
            // execution falls through to the insights load.
            FileLogger.Warning("Could not load one-screen vehicle service history: " + ex.Message);
        }

        await LoadVehicleInsightsAsync(__mainWindow, vehicleId);
    }

    /// <summary>
    /// Finds the first visit with a "closed" status among the vehicle's recent orders, loads its
    /// detail and builds a snapshot. It then decides whether the insights drawer opens, taking into
    /// account whether the user already dismissed this same context. It needs both a positive
    /// vehicle id and a server customer id.
    /// </summary>
    internal static async Task LoadVehicleInsightsAsync(this MainWindow __mainWindow, int vehicleId)
    {
        // This counter is separate from the history counter, so ResetVehicleInsightsState can
        // cancel insights alone.
        var requestGeneration = Interlocked.Increment(ref __mainWindow.vehicleInsightsRequestGeneration);
        var requestedOrderId = __mainWindow.activeOrderId;
        // Zero stands for "no server customer", and the guard below then skips the request.
        var customerId = BrimeVanWindow.HasServerCustomer(__mainWindow.selectedCustomer) ? __mainWindow.selectedCustomer.Id : 0;
        __mainWindow.showVehicleInsightsDrawer = false;
        __mainWindow.vehicleInsightsSnapshot = null;
        // The vehicle and order ids are recorded before loading, so closing the drawer
        // fingerprints against the context that was requested.
        __mainWindow.vehicleInsightsVehicleId = vehicleId;
        __mainWindow.vehicleInsightsOrderId = requestedOrderId;
        NotifyVehicleInsightsBindings(__mainWindow);

        if (vehicleId <= 0 || customerId <= 0)
        {
            return;
        }

        try
        {
            var orders = await __mainWindow.api.GetVehicleOrdersFreshAsync(vehicleId, customerId, 1, 4, __mainWindow.lifetime.Token);
            // The status is trimmed and compared case-insensitively, so " Closed " matches. The
            // first closed visit in the order the API returned is the one used.
            var previousVisit = orders.FirstOrDefault(visit =>
                string.Equals(visit.Status?.Trim(), "closed", StringComparison.OrdinalIgnoreCase));
            // Without a closed visit, the already-cleared, already-notified state from above stays
            // in place.
            if (previousVisit is null)
            {
                return;
            }
            var detail = await __mainWindow.api.GetVehicleOrderDetailFreshAsync(vehicleId, customerId, previousVisit.Id, __mainWindow.lifetime.Token);
            // Staleness is checked once, after both awaits. The customer is compared too, because
            // its id was part of both requests.
            if (requestGeneration != Interlocked.Read(ref __mainWindow.vehicleInsightsRequestGeneration) || __mainWindow.activeOrderId != requestedOrderId ||
                __mainWindow.selectedVehicle?.Id != vehicleId || __mainWindow.selectedCustomer?.Id != customerId)
            {
                FileLogger.Info($"Ignored stale vehicle insights. VehicleId={vehicleId}; OrderId={requestedOrderId}");
                return;
            }
            var snapshot = VehicleInsightsPresentation.Build(previousVisit, detail);
            // A snapshot with nothing to show keeps the drawer shut and clears the snapshot, so
            // the reopen controls do not show an empty drawer.
            if (!snapshot.HasContent)
            {
                __mainWindow.vehicleInsightsSnapshot = null;
                __mainWindow.showVehicleInsightsDrawer = false;
                NotifyVehicleInsightsBindings(__mainWindow);
                return;
            }

            __mainWindow.vehicleInsightsSnapshot = snapshot;
            __mainWindow.vehicleInsightsVehicleId = vehicleId;
            __mainWindow.vehicleInsightsOrderId = requestedOrderId;
            // The fingerprint combines vehicle, order and snapshot. Vehicle 12 with no order and
            // snapshot fingerprint "f" gives "12:0:f", which is the format
            // CloseVehicleInsightsDrawer stores on dismissal.
            var contextFingerprint = VehicleInsightsContextFingerprint(snapshot, vehicleId, requestedOrderId);
            var alreadyDismissed = __mainWindow.dismissedVehicleInsightsFingerprint == contextFingerprint;
            // When this exact context was dismissed before, ShouldOpen receives the snapshot's own
            // fingerprint as the dismissed value; otherwise it receives an empty string.
            // ShouldOpen makes the open-or-not decision.
            __mainWindow.showVehicleInsightsDrawer = VehicleInsightsPresentation.ShouldOpen(
                snapshot,
                alreadyDismissed ? snapshot.Fingerprint : "");
            NotifyVehicleInsightsBindings(__mainWindow);
        }
        catch (Exception ex)
        {
            FileLogger.Warning("Could not load previous-visit vehicle insights: " + ex.Message);
        }
    }

    /// <summary>
    /// Bumping the generation makes any in-flight LoadVehicleInsightsAsync fail its staleness check
    /// and discard its result. Clearing the dismissal fingerprint lets the next vehicle's drawer
    /// open again.
    /// </summary>
    internal static void ResetVehicleInsightsState(this MainWindow __mainWindow)
    {
        Interlocked.Increment(ref __mainWindow.vehicleInsightsRequestGeneration);
        __mainWindow.vehicleInsightsSnapshot = null;
        __mainWindow.showVehicleInsightsDrawer = false;
        __mainWindow.vehicleInsightsVehicleId = 0;
        __mainWindow.vehicleInsightsOrderId = null;
        __mainWindow.dismissedVehicleInsightsFingerprint = "";
        NotifyVehicleInsightsBindings(__mainWindow);
    }

    /// <summary>
    /// The order id falls back to 0 when null, so a context with no active order still produces a
    /// stable key.
    /// </summary>
    internal static string VehicleInsightsContextFingerprint(VehicleInsightsSnapshot snapshot, int vehicleId, int? orderId) =>
        $"{vehicleId}:{orderId ?? 0}:{snapshot.Fingerprint}";

    /// <summary>
    /// Records a dismissal only when a snapshot is loaded. It uses the vehicle and order ids stored
    /// at load time, so the fingerprint matches the one LoadVehicleInsightsAsync computes when the
    /// same visit loads again, and the drawer stays closed.
    /// </summary>
    internal static void CloseVehicleInsightsDrawer(this MainWindow __mainWindow)
    {
        if (__mainWindow.vehicleInsightsSnapshot is not null)
        {
            __mainWindow.dismissedVehicleInsightsFingerprint =
                VehicleInsightsContextFingerprint(
                    __mainWindow.vehicleInsightsSnapshot,
                    __mainWindow.vehicleInsightsVehicleId,
                    __mainWindow.vehicleInsightsOrderId);
        }
        __mainWindow.showVehicleInsightsDrawer = false;
        NotifyVehicleInsightsBindings(__mainWindow);
    }

    internal static void OpenVehicleInsightsDrawer(this MainWindow __mainWindow)
    {
        // The drawer can only be reopened when the CanReopenVehicleInsights property on MainWindow
        // allows it.
        if (!__mainWindow.CanReopenVehicleInsights)
        {
            return;
        }
        __mainWindow.showVehicleInsightsDrawer = true;
        NotifyVehicleInsightsBindings(__mainWindow);
    }

    /// <summary>
    /// Raises change notifications for every drawer-related property on MainWindow, then
    /// re-evaluates the open command. A new derived insights property has to be added here, or its
    /// binding will not refresh after loads, resets, opens and closes.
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
        (__mainWindow.OpenVehicleInsightsCommand as RelayCommand)?.RaiseCanExecuteChanged();
    }

    /// <summary>
    /// Raises change notifications for every last-service property and re-evaluates the reuse and
    /// odometer-history commands. LoadOneScreenVehicleLastServiceAsync calls it both after clearing
    /// and after publishing.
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
        (__mainWindow.OneScreenReuseLastServiceCommand as RelayCommand)?.RaiseCanExecuteChanged();
        (__mainWindow.OneScreenOdometerHistoryCommand as RelayCommand)?.RaiseCanExecuteChanged();
    }

    internal static void OpenOneScreenOdometerHistory(this MainWindow __mainWindow)
    {
        // The overlay needs at least two rows. With zero or one row, the summary text already
        // shows everything there is.
        if (__mainWindow.OneScreenPreviousOdometerRows.Count <= 1)
        {
            return;
        }
        __mainWindow.showOneScreenOdometerHistoryOverlay = true;
        __mainWindow.OnPropertyChanged(nameof(MainWindow.OneScreenOdometerHistoryOverlayVisibility));
    }

    internal static void CloseOneScreenOdometerHistory(this MainWindow __mainWindow)
    {
        __mainWindow.showOneScreenOdometerHistoryOverlay = false;
        __mainWindow.OnPropertyChanged(nameof(MainWindow.OneScreenOdometerHistoryOverlayVisibility));
    }

    internal static void OpenOneScreenSaleDetails(this MainWindow __mainWindow)
    {
        if (!__mainWindow.CanOpenOneScreenSaleDetails())
        {
            return;
        }

        __mainWindow.showOneScreenSaleDetailsOverlay = true;
        __mainWindow.OnPropertyChanged(nameof(MainWindow.OneScreenSaleDetailsOverlayVisibility));
    }

    /// <summary>
    /// Sale details can open when either the expanded sale context or the compact invoice sale is
    /// visible.
    /// </summary>
    internal static bool CanOpenOneScreenSaleDetails(this MainWindow __mainWindow) =>
        __mainWindow.OneScreenExpandedSaleContextVisibility == Visibility.Visible ||
        __mainWindow.OneScreenCompactInvoiceSaleVisibility == Visibility.Visible;

    internal static void CloseOneScreenSaleDetails(this MainWindow __mainWindow)
    {
        __mainWindow.showOneScreenSaleDetailsOverlay = false;
        __mainWindow.OnPropertyChanged(nameof(MainWindow.OneScreenSaleDetailsOverlayVisibility));
    }

    /// <summary>
    /// Re-adds the last visit's oil and filter as new priced lines. It refreshes cache versions
    /// first, matches each historical product against current catalog results, counts what was
    /// added and what was missing, then writes a footer summary and returns to service selection.
    /// It does nothing unless reuse is allowed and a vehicle is selected.
    /// </summary>
    internal static async Task ReuseOneScreenLastServiceAsync(this MainWindow __mainWindow)
    {
        if (!__mainWindow.OneScreenCanReuseLastService || __mainWindow.selectedVehicle is null)
        {
            return;
        }

        // The busy lambda updates these counters, and the coverage message reads them after
        // WithBusyAsync completes.
        var added = 0;
        var missing = new List<string>();
        await MelreVo.LoginStartupController.WithBusyAsync(__mainWindow, "Applying previous oil and filter at current prices", async () =>
        {
            // Repeat-service reuse is a pricing/write action, so it must not depend on any cached catalog of unknown age.
            await __mainWindow.api.RefreshCacheVersionsAsync(__mainWindow.lifetime.Token, force: true);
            // The viscosity comes from the historical oil's own Viscosity, then from
            // NormalizeViscosity applied to its item text, then from the current selection.
            // Without a historical oil, only the current selection is used, and the filter lookup
            // uses that value too.
            var reuseViscosity = __mainWindow.oneScreenLastOil is null
                ? __mainWindow.selectedViscosity
                : MainWindow.FirstNonBlank(__mainWindow.oneScreenLastOil.Viscosity, ProductNavigationPolicy.NormalizeViscosity(__mainWindow.oneScreenLastOil.Item), __mainWindow.selectedViscosity);
            if (__mainWindow.oneScreenLastOil is not null)
            {
                // The quantity prefers the historical amount when it is positive, then the
                // vehicle's PreviousOilQuantity, then 5. For example, a historical 0 with a null
                // PreviousOilQuantity gives 5.
                var quantity = __mainWindow.oneScreenLastOil.Quantity > 0 ? __mainWindow.oneScreenLastOil.Quantity : __mainWindow.selectedVehicle.PreviousOilQuantity ?? 5m;
                // The fleet account is set before the two product lookups that follow, so their
                // prices are requested under it.
                __mainWindow.api.SetPricingFleetAccount(__mainWindow.selectedFleetAccount?.Id);
                // Match by exact product identity, branded product name, or distinctive oil type within the same viscosity.
                var serviceTiersTask = __mainWindow.api.GetOilTypeProductsAsync(reuseViscosity, quantity, __mainWindow.lifetime.Token);
                var brandedOilsTask = __mainWindow.api.GetOilProductsAsync(reuseViscosity, quantity, __mainWindow.selectedVehicle?.Id, __mainWindow.lifetime.Token);
                // Both lookups run at the same time. Reading Result afterwards does not block,
                // because WhenAll has completed both tasks.
                await Task.WhenAll(serviceTiersTask, brandedOilsTask);
                // The lists are merged and de-duplicated by id case-insensitively, with the first
                // entry kept. An id present in both lists therefore keeps its service-tier entry.
                var oilProducts = serviceTiersTask.Result.Concat(brandedOilsTask.Result)
                    .GroupBy(product => product.Id, StringComparer.OrdinalIgnoreCase)
                    .Select(group => group.First())
                    .ToArray();
                var oil = MatchHistoricalProduct(oilProducts, __mainWindow.oneScreenLastOil);
                if (oil is not null)
                {
                    // The viscosity and quart selections change only when a matching oil was
                    // found, so a miss leaves the user's current choices alone.
                    __mainWindow.selectedViscosity = reuseViscosity;
                    __mainWindow.selectedQuarts = quantity;
                    // The quantity here came from history rather than the vehicle catalog, so the
                    // catalog-capacity flag is cleared.
                    __mainWindow.selectedOilCapacityFromVehicleCatalog = false;
                    // The counter moves only when AddPricedProductLineAsync reports success. A
                    // product that matches but fails to add is counted neither as added nor as
                    // missing.
                    if (await __mainWindow.AddPricedProductLineAsync(ProductPageController.ProductCard(__mainWindow, "oil-product", oil, oil.InStock ? __mainWindow.green : __mainWindow.orange), quantity, "oil", "reuse-last-service"))
                    {
                        added++;
                    }
                }
                else
                {
                    missing.Add("oil");
                }
            }

            if (__mainWindow.oneScreenLastFilter is not null)
            {
                // The filter is always added with quantity 1. It is looked up by the same reuse
                // viscosity and the selected vehicle id.
                var filter = MatchHistoricalProduct(
                    await __mainWindow.api.GetFilterProductsAsync(reuseViscosity, __mainWindow.selectedVehicle.Id, __mainWindow.lifetime.Token),
                    __mainWindow.oneScreenLastFilter);
                if (filter is not null)
                {
                    if (await __mainWindow.AddPricedProductLineAsync(ProductPageController.ProductCard(__mainWindow, "filter-product", filter, filter.InStock ? __mainWindow.green : __mainWindow.orange), 1, "oil_filter", "reuse-last-service"))
                    {
                        added++;
                    }
                }
                else
                {
                    missing.Add("filter");
                }
            }
        }, false, true, false);

        // With oil added and filter missing, the message is "Re-applied 1 previous product using
        // current prices. Current filter product was not found." Two adds give the combined
        // sentence, and zero adds give the not-available text.
        var coverage = added > 0
            ? (added == 2 ? "Re-applied the previous oil and filter using current prices." : $"Re-applied {added} previous product using current prices.")
                + (missing.Count > 0 ? " Current " + string.Join(" and ", missing) + " product was not found." : "")
            : "The previous oil and filter are not available in the current store catalog.";
        __mainWindow.FooterRight = coverage;
        // Returns to service selection whatever the outcome, so the footer message above is the
        // user's only sign of a partial or failed reuse.
        ServiceNavigationController.ShowServiceSelection(__mainWindow);
    }

    /// <summary>
    /// Returns the first current product that matches the history line, trying tiers in order:
    /// exact id against ProductReference, exact name, one name containing the other, oil type found
    /// in the historical name, and finally brand found in it. The last two tiers also require the
    /// viscosity to agree when the historical line has one. Within a tier, the first product in
    /// input order wins.
    /// </summary>
    internal static ProductSummary? MatchHistoricalProduct(IEnumerable<ProductSummary> currentProducts, VehicleHistoryLine historical)
    {
        // Materialized once, because the sequence may be enumerated by up to five tiers.
        var products = currentProducts.ToArray();
        if (!string.IsNullOrWhiteSpace(historical.ProductReference))
        {
            var exactReference = products.FirstOrDefault(row => string.Equals(row.Id, historical.ProductReference, StringComparison.OrdinalIgnoreCase));
            if (exactReference is not null)
            {
                return exactReference;
            }
        }
        var historicalName = historical.Item.Trim();
        // Viscosity is normalized from the stored viscosity and the item name joined together, so
        // a viscosity written only in the name still counts. An empty result turns off the
        // viscosity check in the last two tiers.
        var historicalViscosity = ProductNavigationPolicy.NormalizeViscosity(historical.Viscosity + " " + historicalName);
        return products.FirstOrDefault(row => string.Equals(row.Name, historicalName, StringComparison.OrdinalIgnoreCase))
            ?? products.FirstOrDefault(row => historicalName.Contains(row.Name, StringComparison.OrdinalIgnoreCase) || row.Name.Contains(historicalName, StringComparison.OrdinalIgnoreCase))
            ?? products.FirstOrDefault(row =>
                !string.IsNullOrWhiteSpace(row.OilType) && historicalName.Contains(row.OilType, StringComparison.OrdinalIgnoreCase) &&
                (historicalViscosity.Length == 0 || string.Equals(ProductNavigationPolicy.NormalizeViscosity(row.Viscosity), historicalViscosity, StringComparison.OrdinalIgnoreCase)))
            ?? products.FirstOrDefault(row =>
                !string.IsNullOrWhiteSpace(row.Brand) && historicalName.Contains(row.Brand, StringComparison.OrdinalIgnoreCase) &&
                (historicalViscosity.Length == 0 || string.Equals(ProductNavigationPolicy.NormalizeViscosity(row.Viscosity), historicalViscosity, StringComparison.OrdinalIgnoreCase)));
    }

    /// <summary>
    /// Closing the vehicle overlay also clears the finder's selection mode, its identity-edit
    /// context and the vehicle id remembered from before the finder opened.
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
    {
        await VehicleFinderGuardController.SearchOneScreenVehicleAsync(__mainWindow);
    }

    /// <summary>
    /// Handles Enter from the vehicle modal. In manual mode, the view switches back to search
    /// before the search runs.
    /// </summary>
    internal static void SearchOneScreenVehicleFromEnter(this MainWindow __mainWindow)
    {
        if (__mainWindow.oneScreenVehicleManualMode)
        {
            // Pressing Enter in Year/Make/Model/Engine/Drive must not submit half-entered manual text as a VIN.
            __mainWindow.OneScreenVehicleShowSearch_Click(__mainWindow, new RoutedEventArgs());
        }
        // The search runs in both modes. In manual mode it runs after the switch above, so it
        // reads the search box rather than the manual fields.
        __mainWindow.OneScreenVehicleSearch_Click(__mainWindow, new RoutedEventArgs());
    }

    /// <summary>
    /// Takes the picked result through resolution, identity confirmation, drive resolution and
    /// authoritative owner loading, then opens the odometer prompt. It checks the customer/vehicle
    /// context guard after every await and gives up quietly when a newer transition has started.
    /// </summary>
    internal static async void OneScreenVehicleUse_Click(this MainWindow __mainWindow, object sender, RoutedEventArgs e)
    {
        if (__mainWindow.OneScreenVehicleSelection is null)
        {
            __mainWindow.FooterRight = "Select a vehicle result first.";
            return;
        }

        // BeginTransition returns the generation that IsCurrent later compares against. Any other
        // transition started during the awaits below makes this one stale.
        var customerVehicleGeneration = __mainWindow.customerVehicleContextGuard.BeginTransition();
        var resolvedVehicle = await VehicleLookupController.ResolveCarfaxVinlessVehicleAsync(
            __mainWindow,
            __mainWindow.OneScreenVehicleSelection,
            __mainWindow.OneScreenVehicleResults);
        if (!__mainWindow.customerVehicleContextGuard.IsCurrent(customerVehicleGeneration))
        {
            FileLogger.Warning("Ignored stale one-screen vehicle selection response.");
            return;
        }
        // A null result means resolution produced no vehicle. Nothing has been changed yet, so
        // returning leaves the overlay as it was.
        if (resolvedVehicle is null)
        {
            return;
        }
        // A saved SyviDex vehicle chosen deliberately from Name/Year/Plate/VIN already carries
        // its saved identity. Do not reprompt with the CARFAX decoy warning or Make/Model/Year fallback.
        if (!CarfaxVehicleIdentity.IsExplicitSavedSyviDexChoice(resolvedVehicle, __mainWindow.OneScreenVehicleResults) &&
            !VehicleLookupController.ConfirmCarfaxVehicleIdentity(__mainWindow, resolvedVehicle))
        {
            return;
        }
        var drivetrainResolvedVehicle = await OneScreenVehicleIdentityController.ResolveOneScreenVehicleDriveBeforeOdometerAsync(__mainWindow, resolvedVehicle);
        // Do not fall back to an identity whose drive step timed out or was cancelled.
        if (!__mainWindow.customerVehicleContextGuard.IsCurrent(customerVehicleGeneration))
        {
            FileLogger.Warning("Ignored stale one-screen drivetrain response.");
            return;
        }
        if (drivetrainResolvedVehicle is null)
        {
            return;
        }
        try
        {
            // The owner load runs inside the busy wrapper. The generation is passed along too, so
            // the loader can check staleness itself.
            VehicleSummary? ownerResolvedVehicle = null;
            await MelreVo.LoginStartupController.WithBusyAsync(__mainWindow, "Loading vehicle owner", async () =>
            {
                ownerResolvedVehicle = await CustomerFleetController.LoadAuthoritativeVehicleOwnerAsync(
                    __mainWindow,
                    drivetrainResolvedVehicle,
                    customerVehicleGeneration);
            }, true, false, false);
            // A stale context or a missing owner ends the flow without a message, and the
            // selection is not applied.
            if (!__mainWindow.customerVehicleContextGuard.IsCurrent(customerVehicleGeneration) || ownerResolvedVehicle is null)
            {
                return;
            }

            resolvedVehicle = ownerResolvedVehicle;
        }
        catch (OperationCanceledException) when (!__mainWindow.customerVehicleContextGuard.IsCurrent(customerVehicleGeneration) || __mainWindow.lifetime.IsCancellationRequested)
        {
            // Cancellation is swallowed silently only when the context is stale or the window is
            // shutting down. Any other cancellation reaches the general handler below and is
            // reported.
            return;
        }
        catch (Exception ex)
        {
            FileLogger.Error("Vehicle owner could not be loaded before selection.", ex);
            // The exception message is shown in the footer, and the selection stays unapplied so
            // the user can retry.
            __mainWindow.FooterRight = "Vehicle owner could not be loaded. Select the vehicle and try again: " + ex.Message;
            return;
        }
        __mainWindow.OneScreenVehicleSelection = resolvedVehicle;
        // pendingDecodedVehicle is kept only for an unsaved vehicle (id 0 or below). A saved
        // vehicle clears it, so later code cannot reuse old decoded data.
        __mainWindow.pendingDecodedVehicle = resolvedVehicle.Id <= 0 ? resolvedVehicle : null;
        OneScreenVehicleIdentityController.ShowOneScreenOdometerPrompt(__mainWindow, resolvedVehicle);
    }

    internal static void OneScreenVehicleShowSearch_Click(this MainWindow __mainWindow, object sender, RoutedEventArgs e)
    {
        __mainWindow.oneScreenVehicleManualMode = false;
        __mainWindow.OnPropertyChanged(nameof(MainWindow.OneScreenVehicleSearchVisibility));
        __mainWindow.OnPropertyChanged(nameof(MainWindow.OneScreenVehicleManualVisibility));
        // The manual fields are hidden and focus goes to the search box, so typing continues
        // there.
        OneScreenCustomerFleetController.FocusOneScreenModalTextBox(__mainWindow, __mainWindow.OneScreenVehicleSearchBox);
    }

    /// <summary>
    /// Part of the selector cascade Year → Make → Model → Engine → Drive. A make change clears
    /// everything below it and loads models. These handlers return at once while
    /// applyingOneScreenDecodedVehicle is set, so programmatic fills do not wipe the values they
    /// are assigning.
    /// </summary>
    internal static async void OneScreenVehicleMake_Changed(this MainWindow __mainWindow, object sender, SelectionChangedEventArgs e)
    {
        if (__mainWindow.applyingOneScreenDecodedVehicle)
        {
            return;
        }
        // Drops any typed filter and puts the chosen item's display text back, so the next list
        // starts unfiltered.
        ResetVehicleCatalogFilter(sender);
        __mainWindow.OneScreenVehicleModels.Clear();
        __mainWindow.OneScreenVehicleEngines.Clear();
        __mainWindow.OneScreenVehicleDrives.Clear();
        __mainWindow.OneScreenVehicleModel = null;
        __mainWindow.OneScreenVehicleEngine = null;
        __mainWindow.OneScreenVehicleDrive = null;
        if (__mainWindow.OneScreenVehicleMake is not null)
        {
            await LoadOneScreenVehicleCatalogAsync(__mainWindow, "model");
        }
    }

    internal static async void OneScreenVehicleModel_Changed(this MainWindow __mainWindow, object sender, SelectionChangedEventArgs e)
    {
        if (__mainWindow.applyingOneScreenDecodedVehicle)
        {
            return;
        }
        ResetVehicleCatalogFilter(sender);
        __mainWindow.OneScreenVehicleEngines.Clear();
        __mainWindow.OneScreenVehicleDrives.Clear();
        __mainWindow.OneScreenVehicleEngine = null;
        __mainWindow.OneScreenVehicleDrive = null;
        // Engines are requested only once both the model and the year are chosen, because the
        // engine lookup needs both.
        if (__mainWindow.OneScreenVehicleModel is not null && __mainWindow.OneScreenVehicleYear is not null)
        {
            await LoadOneScreenVehicleCatalogAsync(__mainWindow, "engine");
        }
    }

    /// <summary>
    /// Year heads the chain, so a change clears makes as well as every lower level before makes are
    /// reloaded.
    /// </summary>
    internal static async void OneScreenVehicleYear_Changed(this MainWindow __mainWindow, object sender, SelectionChangedEventArgs e)
    {
        if (__mainWindow.applyingOneScreenDecodedVehicle)
        {
            return;
        }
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
        {
            await LoadOneScreenVehicleCatalogAsync(__mainWindow, "make");
        }
    }

    /// <summary>
    /// An engine change clears only the drive level, then loads drives for the new engine.
    /// </summary>
    internal static async void OneScreenVehicleEngine_Changed(this MainWindow __mainWindow, object sender, SelectionChangedEventArgs e)
    {
        if (__mainWindow.applyingOneScreenDecodedVehicle)
        {
            return;
        }
        ResetVehicleCatalogFilter(sender);
        __mainWindow.OneScreenVehicleDrives.Clear();
        __mainWindow.OneScreenVehicleDrive = null;
        if (__mainWindow.OneScreenVehicleEngine is not null)
        {
            await LoadOneScreenVehicleCatalogAsync(__mainWindow, "drive");
        }
    }

    /// <summary>
    /// Filters a catalog combo's items by case-insensitive substring of each item's display text as
    /// the user types. An empty query removes the filter. The drop-down opens only while the combo
    /// has keyboard focus, so programmatic text changes do not pop it open. GetDefaultView returns
    /// the view shared by every control bound to that collection.
    /// </summary>
    internal static void VehicleCatalogComboBox_TextChanged(this MainWindow __mainWindow, object sender, TextChangedEventArgs e)
    {
        if (sender is not ComboBox combo || combo.ItemsSource is null)
        {
            return;
        }
        var query = combo.Text.Trim();
        var view = System.Windows.Data.CollectionViewSource.GetDefaultView(combo.ItemsSource);
        view.Filter = query.Length == 0 ? null : item => VehicleCatalogOptionText(combo, item).Contains(query, StringComparison.OrdinalIgnoreCase);
        if (combo.IsKeyboardFocusWithin && query.Length > 0)
        {
            combo.IsDropDownOpen = true;
        }
    }

    /// <summary>
    /// Deferred at Input priority so the focus change has settled before the check runs. If focus
    /// moved back inside the combo, for example into its drop-down, the typed text is kept.
    /// </summary>
    internal static void VehicleCatalogComboBox_LostKeyboardFocus(this MainWindow __mainWindow, object sender, KeyboardFocusChangedEventArgs e)
    {
        if (sender is not ComboBox combo)
        {
            return;
        }
        __mainWindow.Dispatcher.BeginInvoke(() =>
        {
            if (combo.IsKeyboardFocusWithin)
            {
                return;
            }
            // After the filter is cleared, the text either shows the selected item's display text
            // or is blanked, so unmatched typed text never stays visible without a selection
            // behind it.
            var view = combo.ItemsSource is null ? null : System.Windows.Data.CollectionViewSource.GetDefaultView(combo.ItemsSource);
            if (view is not null)
            {
                view.Filter = null;
            }
            if (combo.SelectedItem is not null)
            {
                combo.Text = VehicleCatalogOptionText(combo, combo.SelectedItem);
                return;
            }
            combo.Text = "";
        }, DispatcherPriority.Input);
    }

    internal static void ResetVehicleCatalogFilter(object sender)
    {
        // Does nothing unless the combo has both a selection and a source. An empty combo keeps
        // whatever the user typed.
        if (sender is not ComboBox combo || combo.SelectedItem is null || combo.ItemsSource is null)
        {
            return;
        }
        System.Windows.Data.CollectionViewSource.GetDefaultView(combo.ItemsSource).Filter = null;
        combo.Text = VehicleCatalogOptionText(combo, combo.SelectedItem);
    }

    /// <summary>
    /// Returns the same text the combo displays: EngineDisplayTitle when the combo binds to it,
    /// Title for other catalog options, and ToString for anything else. This keeps filtering and
    /// restored text consistent with what the user sees.
    /// </summary>
    internal static string VehicleCatalogOptionText(ComboBox combo, object item) =>
        item is not VehicleCatalogOption option
            ? item?.ToString() ?? ""
            : string.Equals(combo.DisplayMemberPath, "EngineDisplayTitle", StringComparison.Ordinal)
                ? option.EngineDisplayTitle
                : option.Title;

    /// <summary>
    /// Fills the collection for one cascade step from catalog rows. It prefetches the next branches
    /// for live data, sets a guidance or warning message, and selects the only row when exactly one
    /// comes back. Any step name outside the four listed falls to engines.
    /// </summary>
    internal static async Task LoadOneScreenVehicleCatalogAsync(this MainWindow __mainWindow, string step)
    {
        var target = step switch
        {
            "make" => __mainWindow.OneScreenVehicleMakes,
            "model" => __mainWindow.OneScreenVehicleModels,
            "year" => __mainWindow.OneScreenVehicleYears,
            "drive" => __mainWindow.OneScreenVehicleDrives,
            _ => __mainWindow.OneScreenVehicleEngines
        };
        try
        {
            // Rows come back with flags that say whether a local year list or broader cached
            // choices were used. Those flags drive the prefetch and the messages below.
            var (rows, usedFallback, usedBroaderCatalogChoices) = await GetOneScreenVehicleCatalogRowsAsync(__mainWindow, step);
            // The target is cleared only after rows arrive, so the old options stay visible during
            // the await. On failure it is cleared in the catch instead.
            target.Clear();
            foreach (var row in rows)
            {
                target.Add(row);
            }

            // Prefetch runs only for rows from the catalog service. Local fallback years skip it.
            if (!usedFallback)
            {
                __mainWindow.prefetch.PrefetchVehicleCatalogBranches(
                    step,
                    rows,
                    __mainWindow.OneScreenVehicleMake?.Title ?? "",
                    __mainWindow.OneScreenVehicleModel?.Title ?? "",
                    __mainWindow.OneScreenVehicleYear?.Title ?? "",
                    __mainWindow.OneScreenVehicleEngine?.Title ?? "",
                    __mainWindow.lifetime.Token);
            }

            // An empty result leaves the collection empty. Drive returns without any message;
            // every other step sets a step-specific warning.
            if (rows.Count == 0)
            {
                if (step.Equals("drive", StringComparison.OrdinalIgnoreCase))
                {
                    // Drive line is optional fitment detail. If the catalog does not return rows,
                    // keep Engine as the manual-order fallback and do not show a scary vehicle-catalog error.
                    return;
                }

                __mainWindow.OneScreenManualDecodeMessage = step switch
                {
                    "year" => "No vehicle years were returned from the catalog. Try Decode VIN or check the vehicle catalog sync.",
                    "make" => "No makes were found for that year. Choose another year or decode a VIN.",
                    "model" => "No models were found for that year and make. Choose another make or decode a VIN.",
                    _ => "No engines were found for that vehicle. Choose another model/year or decode a VIN."
                };
                return;
            }

            // Precedence: the fallback-years note, then the broader-choices note, then replacing
            // an earlier catalog warning with the standard guidance. Any other existing message is
            // left as it is.
            if (usedFallback)
            {
                __mainWindow.OneScreenManualDecodeMessage = "Vehicle catalog years loaded locally. Choose a year; SyviDex POS will retry live make/model choices next.";
            }
            else if (usedBroaderCatalogChoices)
            {
                __mainWindow.OneScreenManualDecodeMessage = "Using cached broader vehicle choices. Pick the closest match; Sync will refresh exact choices quietly.";
            }
            else if (IsOneScreenVehicleCatalogWarning(__mainWindow.OneScreenManualDecodeMessage))
            {
                __mainWindow.OneScreenManualDecodeMessage = "Enter a VIN to populate all choices, or choose Year → Make → Model → Engine → Drive when listed.";
            }

            // Exactly one row is selected automatically; with two or more, the user picks.
            // PopulateOneScreenVehicleIdentityForEditAsync and SelectExactSavedCatalogValueAsync
            // overwrite this automatic choice afterwards.
            if (rows.Count == 1)
            {
                if (step == "make")
                {
                    __mainWindow.OneScreenVehicleMake = rows[0];
                }
                else if (step == "model")
                {
                    __mainWindow.OneScreenVehicleModel = rows[0];
                }
                else if (step == "year")
                {
                    __mainWindow.OneScreenVehicleYear = rows[0];
                }
                else if (step == "drive")
                {
                    __mainWindow.OneScreenVehicleDrive = rows[0];
                }
                else
                {
                    __mainWindow.OneScreenVehicleEngine = rows[0];
                }
            }
        }
        catch (Exception ex)
        {
            // On failure the step's list is emptied and the user sees both a retry message and the
            // raw exception text in the footer.
            FileLogger.Error("Vehicle catalog choices failed. Step=" + step, ex);
            target.Clear();
            __mainWindow.OneScreenManualDecodeMessage = "Vehicle catalog choices could not be loaded. Check the connection, then try again or decode a VIN.";
            __mainWindow.FooterRight = ex.Message;
        }
    }

    /// <summary>
    /// Reads the current selector titles, with blanks where nothing is chosen, and asks the
    /// prefetch layer for options. An empty result tries broader choices. A failure at the year
    /// step returns the local year list flagged as fallback. A failure at any other step tries
    /// broader choices and rethrows if those are empty too.
    /// </summary>
    internal static async Task<(IReadOnlyList<VehicleCatalogOption> Rows, bool UsedFallback, bool UsedBroaderCatalogChoices)> GetOneScreenVehicleCatalogRowsAsync(
        this MainWindow __mainWindow,
        string step)
    {
        var make = __mainWindow.OneScreenVehicleMake?.Title ?? "";
        var model = __mainWindow.OneScreenVehicleModel?.Title ?? "";
        var year = __mainWindow.OneScreenVehicleYear?.Title ?? "";
        var engine = __mainWindow.OneScreenVehicleEngine?.Title ?? "";
        try
        {
            var rows = await __mainWindow.prefetch.GetVehicleCatalogOptionsAsync(step, make, model, year, engine, __mainWindow.lifetime.Token);
            if (rows.Count == 0)
            {
                var broader = await TryLoadBroaderOneScreenVehicleCatalogRowsAsync(__mainWindow, step, make, model, year, engine, null);
                if (broader.Count > 0)
                {
                    // A broader list is returned with UsedBroaderCatalogChoices set, so the caller
                    // shows the cached-choices message.
                    return (broader, false, true);
                }
            }
            return (rows, false, false);
        }
        catch (Exception ex) when (step.Equals("year", StringComparison.OrdinalIgnoreCase))
        {
            // Only year failures reach this handler, because of the exception filter, so year
            // never tries broader choices after an error. An empty year result is returned as it
            // is, since no broader branch exists for year.
            FileLogger.Warning("Vehicle catalog year choices failed; using local model-year fallback. " + ex.Message);
            return (BuildOneScreenFallbackVehicleYears(), true, false);
        }
        catch (Exception ex)
        {
            var broader = await TryLoadBroaderOneScreenVehicleCatalogRowsAsync(__mainWindow, step, make, model, year, engine, ex);
            if (broader.Count > 0)
            {
                return (broader, false, true);
            }
            // Rethrows the original exception so LoadOneScreenVehicleCatalogAsync can log it and
            // show the load-failed message.
            throw;
        }
    }

    /// <summary>
    /// Picks a looser query depending on the step. Make with a year drops all filters. Model with
    /// make and year drops only the year. Engine with make, model and year returns a local generic
    /// option. Drive, year and under-specified steps return empty. originalError is null when the
    /// exact query returned nothing rather than failing.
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
        {
            // Drive is intentionally optional. If exact live catalog rows are missing,
            // do not replace Engine with guessed cached options.
            return Array.Empty<VehicleCatalogOption>();
        }

        if (step.Equals("make", StringComparison.OrdinalIgnoreCase) && !string.IsNullOrWhiteSpace(year))
        {
            FileLogger.Warning("Vehicle catalog make choices missing for exact year; retrying without year filter using broader cached make list. " + originalError?.Message);
            return await TryGetOneScreenVehicleCatalogOptionsOrEmptyAsync(__mainWindow, "make", "", "", "", engine);
        }

        if (step.Equals("model", StringComparison.OrdinalIgnoreCase) && !string.IsNullOrWhiteSpace(make) && !string.IsNullOrWhiteSpace(year))
        {
            FileLogger.Warning("Vehicle catalog model choices missing for exact year; retrying without year filter using broader cached model list. " + originalError?.Message);
            return await TryGetOneScreenVehicleCatalogOptionsOrEmptyAsync(__mainWindow, "model", make, model, "", engine);
        }

        if (step.Equals("engine", StringComparison.OrdinalIgnoreCase) && !string.IsNullOrWhiteSpace(make) && !string.IsNullOrWhiteSpace(model) && !string.IsNullOrWhiteSpace(year))
        {
            FileLogger.Warning("Vehicle catalog engine choices missing; using a local generic engine choice so the selector does not dead-end. " + originalError?.Message);
            return BuildOneScreenFallbackVehicleEngines(make, model, year);
        }

        return Array.Empty<VehicleCatalogOption>();
    }

    /// <summary>
    /// Turns any failure into an empty list, so broader retries never throw and the caller can fall
    /// back or rethrow the original error.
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
            return Array.Empty<VehicleCatalogOption>();
        }
    }

    /// <summary>
    /// Lists model years from the current year plus one down to 1980, newest first, giving (current
    /// year + 1) − 1980 + 1 entries. Math.Max stops the range from going empty if the clock reads
    /// earlier than 1979; it is then just 1980.
    /// </summary>
    internal static IReadOnlyList<VehicleCatalogOption> BuildOneScreenFallbackVehicleYears()
    {
        var latestUsefulYear = Math.Max(1980, DateTime.Now.Year + 1);
        return Enumerable.Range(1980, latestUsefulYear - 1980 + 1)
            .Reverse()
            .Select(year =>
            {
                // Invariant culture keeps the labels as plain digits, whatever the UI culture.
                var label = year.ToString(CultureInfo.InvariantCulture);
                return new VehicleCatalogOption(label, label, "Local year fallback", "Model year", label, "", "", "", "", "", "", "", "");
            })
            .ToArray();
    }

    /// <summary>
    /// Builds one placeholder engine so the selector does not dead-end. For year "Y", make "Mk" and
    /// model "Md", the key is "local-engine-y-mk-md", the title is "Engine" and the subtitle is "Y
    /// Mk Md".
    /// </summary>
    internal static IReadOnlyList<VehicleCatalogOption> BuildOneScreenFallbackVehicleEngines(string make, string model, string year)
    {
        const string engine = "Engine";
        var key = "local-engine-" + string.Join("-", year, make, model).ToLowerInvariant();
        var title = engine;
        var subtitle = string.Join(" ", year, make, model).Trim();
        return new[]
        {
            new VehicleCatalogOption(key, title, subtitle, "Local fallback", year, make, model, "", engine, "", "", "", "")
        };
    }

    /// <summary>
    /// Detects warnings by substring, matching the catalog messages set in this file. Rewording any
    /// of those messages without keeping its substring here stops LoadOneScreenVehicleCatalogAsync
    /// from replacing it with guidance once rows load.
    /// </summary>
    internal static bool IsOneScreenVehicleCatalogWarning(string? message)
    {
        if (string.IsNullOrWhiteSpace(message))
        {
            return false;
        }
        return message.Contains("could not be loaded", StringComparison.OrdinalIgnoreCase)
            || message.Contains("No vehicle years", StringComparison.OrdinalIgnoreCase)
            || message.Contains("No makes", StringComparison.OrdinalIgnoreCase)
            || message.Contains("No models", StringComparison.OrdinalIgnoreCase)
            || message.Contains("No engines", StringComparison.OrdinalIgnoreCase)
            || message.Contains("loaded locally", StringComparison.OrdinalIgnoreCase)
            || message.Contains("broader vehicle choices", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Empties every level's options and selection. Callers set applyingOneScreenDecodedVehicle
    /// first, so the change handlers do not react to the nulls.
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
    /// Refills the selectors from a saved vehicle with exact, unique catalog matches only, level by
    /// level. It stops at the first level without a match and leaves that level and the ones below
    /// it blank, with a message. The flag suppresses the cascade handlers during the refill, and
    /// the finally block resets it even when a load throws.
    /// </summary>
    internal static async Task PopulateOneScreenVehicleIdentityForEditAsync(this MainWindow __mainWindow, VehicleSummary sourceVehicle)
    {
        __mainWindow.applyingOneScreenDecodedVehicle = true;
        try
        {
            ClearOneScreenVehicleCatalog(__mainWindow);
            // The || operators short-circuit, so a miss at year skips the make and model lookups
            // entirely.
            if (!await SelectExactSavedCatalogValueAsync(__mainWindow, "year", VehicleCatalogIdentityField.Year, sourceVehicle.Year) ||
                !await SelectExactSavedCatalogValueAsync(__mainWindow, "make", VehicleCatalogIdentityField.Make, sourceVehicle.Make) ||
                !await SelectExactSavedCatalogValueAsync(__mainWindow, "model", VehicleCatalogIdentityField.Model, sourceVehicle.Model))
            {
                return;
            }

            if (string.IsNullOrWhiteSpace(sourceVehicle.Engine))
            {
                await LoadOneScreenVehicleCatalogAsync(__mainWindow, "engine");
                __mainWindow.OneScreenVehicleEngine = null;
                // The message depends on whether any engine options loaded, so the user knows
                // whether a manual pick is possible.
                __mainWindow.OneScreenManualDecodeMessage = __mainWindow.OneScreenVehicleEngines.Count > 0
                    ? "No engine was saved. Choose the exact engine shown on the vehicle or leave it blank if you are not sure."
                    : "No engine was saved and no catalog engine options were found. Work can continue with the engine blank.";
                return; // Never select the first engine on behalf of a vehicle whose trim is unknown.
            }
            if (!await SelectExactSavedCatalogValueAsync(__mainWindow, "engine", VehicleCatalogIdentityField.Engine, sourceVehicle.Engine))
            {
                return;
            }

            // Drives load even when no drive was saved, so the user can pick one from the list.
            await LoadOneScreenVehicleCatalogAsync(__mainWindow, "drive");
            if (string.IsNullOrWhiteSpace(sourceVehicle.DriveType))
            {
                __mainWindow.OneScreenVehicleDrive = null;
                __mainWindow.OneScreenManualDecodeMessage = "Loaded the exact saved year, make, model, and engine. Drive was not saved, so it was left blank.";
                return;
            }
            // FindUnique yields null unless exactly one drive matches. The null is assigned,
            // clearing any drive that the single-row rule chose automatically.
            var sourceDrive = VehicleCatalogExactMatchPolicy.FindUnique(
                __mainWindow.OneScreenVehicleDrives,
                VehicleCatalogIdentityField.Drive,
                sourceVehicle.DriveType);
            __mainWindow.OneScreenVehicleDrive = sourceDrive;
            __mainWindow.OneScreenManualDecodeMessage = sourceDrive is null
                ? ExactVehicleCatalogMissMessage("drive", sourceVehicle.DriveType)
                : "Loaded the exact saved vehicle details. Review them before using this vehicle.";
        }
        finally
        {
            __mainWindow.applyingOneScreenDecodedVehicle = false;
        }
    }

    /// <summary>
    /// Loads one step's options and selects the unique exact match for the saved value. Assigning
    /// the match, or null, overrides any row that LoadOneScreenVehicleCatalogAsync chose
    /// automatically. A blank saved value skips the load and returns false with a message. The
    /// switch has no Drive case, so callers here pass only year, make, model and engine.
    /// </summary>
    static async Task<bool> SelectExactSavedCatalogValueAsync(MainWindow window, string step, VehicleCatalogIdentityField field, string savedValue)
    {
        if (string.IsNullOrWhiteSpace(savedValue))
        {
            window.OneScreenManualDecodeMessage = $"No {step} was saved for this vehicle, so SyviDex left it blank.";
            return false;
        }

        await LoadOneScreenVehicleCatalogAsync(window, step);
        var source = field switch
        {
            VehicleCatalogIdentityField.Year => window.OneScreenVehicleYears,
            VehicleCatalogIdentityField.Make => window.OneScreenVehicleMakes,
            VehicleCatalogIdentityField.Model => window.OneScreenVehicleModels,
            VehicleCatalogIdentityField.Engine => window.OneScreenVehicleEngines,
            _ => window.OneScreenVehicleDrives
        };
        var match = VehicleCatalogExactMatchPolicy.FindUnique(source, field, savedValue);
        switch (field)
        {
            case VehicleCatalogIdentityField.Year: window.OneScreenVehicleYear = match; break;
            case VehicleCatalogIdentityField.Make: window.OneScreenVehicleMake = match; break;
            case VehicleCatalogIdentityField.Model: window.OneScreenVehicleModel = match; break;
            case VehicleCatalogIdentityField.Engine: window.OneScreenVehicleEngine = match; break;
        }
        if (match is not null)
        {
            return true;
        }
        // A miss leaves the level blank and explains that no value was guessed.
        window.OneScreenManualDecodeMessage = ExactVehicleCatalogMissMessage(step, savedValue);
        return false;
    }

    static string ExactVehicleCatalogMissMessage(string field, string savedValue) =>
        $"SyviDex left {field} blank because saved value “{savedValue.Trim()}” did not have one exact catalog match. Choose it manually; no value was guessed.";

    internal static async void OneScreenVehicleDecodeVin_Click(this MainWindow __mainWindow, object sender, RoutedEventArgs e)
    {
        await DecodeOneScreenManualVinAsync(__mainWindow);
    }

    /// <summary>
    /// Validates and decodes the typed VIN, then fills the selectors from the result. It returns
    /// true only when the busy body finished, because decodedSuccessfully is the body's last
    /// assignment. The in-progress flag blocks re-entry from repeated clicks or Enter and is reset
    /// in finally.
    /// </summary>
    internal static async Task<bool> DecodeOneScreenManualVinAsync(this MainWindow __mainWindow)
    {
        if (__mainWindow.oneScreenVinDecodeInProgress)
        {
            return false;
        }
        var vin = OrderInputPolicy.NormalizeVin(__mainWindow.OneScreenManualVinText);
        // Shows the validity message and puts focus back in the VIN box before anything is sent to
        // the server.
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
            await LoginStartupController.WithBusyAsync(__mainWindow, "Decoding VIN", async () =>
            {
                var decoded = await __mainWindow.api.DecodeVehicleAsync(vin, __mainWindow.OneScreenManualPlateText.Trim(), __mainWindow.lifetime.Token);
                ApplyDecodedVehicleToOneScreenSelectors(__mainWindow, decoded);
                // A check-digit problem does not block work; it changes only the wording of the
                // messages.
                var review = VinReviewPolicy.Evaluate(vin);
                __mainWindow.OneScreenManualDecodeMessage = review.NeedsReview
                    ? $"VIN decoded as {decoded.DisplayName}, but the VIN check digit needs review. Work can continue; verify the physical VIN when possible."
                    : $"VIN decoded: {decoded.DisplayName}. Review the selections below.";
                __mainWindow.FooterRight = review.NeedsReview ? "Vehicle choices populated. VIN needs review, but SyviDex did not block the order." : "VIN decoded and vehicle choices populated.";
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
    /// Replaces every selector with a single option built from the decoded vehicle and selects it.
    /// A drive option exists only when the decode returned a drive type. The decoded vehicle is
    /// stored as pendingDecodedVehicle with the normalized plate, and with a state only when a
    /// plate is present.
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
                var driveOption = new VehicleCatalogOption(decoded.DriveType, decoded.DriveType, $"{decoded.Year} {decoded.Make} {decoded.Model} {decoded.Engine}", "Drive", decoded.Year, decoded.Make, decoded.Model, decoded.Trim, decoded.Engine, decoded.DriveType, "", "", "");
                __mainWindow.OneScreenVehicleDrives.Add(driveOption);
                __mainWindow.OneScreenVehicleDrive = driveOption;
            }

            // Selections are assigned after the lists are filled, so each selected item is already
            // in its list. The flag keeps the change handlers from clearing lower levels.
            __mainWindow.OneScreenVehicleMake = makeOption;
            __mainWindow.OneScreenVehicleModel = modelOption;
            __mainWindow.OneScreenVehicleYear = yearOption;
            __mainWindow.OneScreenVehicleEngine = engineOption;
            var plate = OrderInputPolicy.NormalizeManualVehiclePlate(__mainWindow.OneScreenManualPlateText, decoded.Year, decoded.Make, decoded.Model);
            var state = plate.Length == 0 ? "" : VehicleIdentityPolicy.NormalizeUsState(__mainWindow.VehicleStateText, __mainWindow.DefaultStateCode);
            __mainWindow.pendingDecodedVehicle = decoded with { Plate = plate, PlateState = state };
        }
        finally
        {
            __mainWindow.applyingOneScreenDecodedVehicle = false;
        }
    }

    internal static async void OneScreenVehicleUseManual_Click(this MainWindow __mainWindow, object sender, RoutedEventArgs e)
    {
        // A typed VIN represents a new manual/decoded vehicle. Do not skip decode just because
        // an older CARFAX selection exists; stale CARFAX values can otherwise keep vehicle tabs empty.
        var vin = OrderInputPolicy.NormalizeVin(__mainWindow.OneScreenManualVinText);
        // Decode runs only when a VIN is typed and it either fails LooksLikeVin, so the decode
        // shows the validation message, or differs from the already-decoded VIN. A blank VIN, or
        // one matching pendingDecodedVehicle, skips decoding. A failed decode stops here.
        if ((!string.IsNullOrWhiteSpace(vin) && (!ProductNavigationPolicy.LooksLikeVin(vin) || !string.Equals(__mainWindow.pendingDecodedVehicle?.Vin, vin, StringComparison.OrdinalIgnoreCase))) &&
            !await DecodeOneScreenManualVinAsync(__mainWindow))
        {
            return;
        }

        if (__mainWindow.OneScreenVehicleMake is null || __mainWindow.OneScreenVehicleModel is null || __mainWindow.OneScreenVehicleYear is null || __mainWindow.OneScreenVehicleEngine is null)
        {
            __mainWindow.FooterRight = "Choose year, make, model, and engine.";
            return;
        }

        var year = __mainWindow.OneScreenVehicleYear.Title;
        var make = __mainWindow.OneScreenVehicleMake.Title;
        var model = __mainWindow.OneScreenVehicleModel.Title;
        var engine = __mainWindow.OneScreenVehicleEngine.Title;
        // Persist the catalog DriveType value instead of treating that UI label as required.
        var drive = __mainWindow.OneScreenVehicleDrive?.DriveType ?? __mainWindow.OneScreenVehicleDrive?.Title ?? "";
        // Drive is required only when drive options are listed; with an empty list the vehicle
        // goes ahead without one.
        if (__mainWindow.OneScreenVehicleDrives.Count > 0 && string.IsNullOrWhiteSpace(drive))
        {
            __mainWindow.OneScreenManualDecodeMessage = "Choose drive type for this vehicle, or decode the VIN if you are not sure.";
            __mainWindow.FooterRight = "Choose drive type.";
            return;
        }

        // Manual identity edit of a saved vehicle. It builds a replacement record with id 0 and a
        // blank VIN. The plate, state, customer, odometer and dealer-plate flag carry over from
        // the source vehicle. The user must confirm before the open order switches to the
        // replacement.
        if (string.Equals(__mainWindow.oneScreenIdentityEditMode, "manual", StringComparison.OrdinalIgnoreCase) &&
            __mainWindow.oneScreenIdentitySourceVehicle is { Id: > 0 } sourceVehicle)
        {
            const int replacementVehicleId = 0;
            var replacementVehicleLabel = $"{year} {make} {model}";
            var replacementPlate = sourceVehicle.Plate;
            var replacementVin = "";
            var replacementCustomerName = sourceVehicle.CustomerName;
            var replacementOdometer = sourceVehicle.Odometer;
            var replacementCustomerId = sourceVehicle.CustomerId;
            var replacementYear = year;
            var replacementMake = make;
            var replacementModel = model;
            var replacementTrim = __mainWindow.pendingDecodedVehicle?.Trim ?? "";
            var replacementEngine = engine;
            var replacementDrive = drive;
            var replacementState = sourceVehicle.PlateState;
            var replacementIsFleet = sourceVehicle.IsDealerPlate;
            // VehicleSummary is built positionally, so every argument has to stay in the
            // constructor's order. The unnamed false, empty and null values are passed as they
            // stand.
            var replacementVehicle = new VehicleSummary(
                replacementVehicleId,
                replacementVehicleLabel,
                replacementPlate,
                replacementVin,
                replacementCustomerName,
                replacementOdometer,
                null,
                "",
                0m,
                "",
                replacementYear,
                replacementMake,
                replacementModel,
                replacementTrim,
                replacementEngine,
                false,
                false,
                "",
                "",
                null,
                "",
                "",
                replacementCustomerId,
                replacementState,
                replacementDrive,
                "",
                "",
                false,
                0,
                "",
                "",
                "",
                "",
                replacementIsFleet,
                null,
                "",
                false,
                false);
            // The vehicle overlay hides while the confirmation dialog is up and is shown again if
            // nothing changes.
            __mainWindow.showOneScreenVehicleOverlay = false;
            __mainWindow.OnPropertyChanged(nameof(MainWindow.OneScreenVehicleOverlayVisibility));
            var identityChoice = await VehicleFitmentController.ShowDriveChoiceAsync(
                __mainWindow,
                $"Change this order from {sourceVehicle.DisplayName} to {replacementVehicle.DisplayName}{(string.IsNullOrWhiteSpace(engine) ? "" : " · " + engine)}? Plate {MainWindow.FirstNonBlank(sourceVehicle.Plate, "(none)")} will move to a new vehicle record. Its VIN will be blank, and all closed history will remain with the original vehicle.",
                "Confirm & Transfer",
                "Review Details",
                "VEHICLE IDENTITY",
                "Use corrected vehicle details?",
                null,
                "Cancel");
            // Checked after the dialog, because the displayed order may have switched vehicles
            // while it was open. Applying the transfer then would alter the wrong order.
            var switchedToAnotherDisplayedOrder = __mainWindow.selectedVehicle?.Id != sourceVehicle.Id;
            if (identityChoice != true || switchedToAnotherDisplayedOrder)
            {
                __mainWindow.showOneScreenVehicleOverlay = true;
                __mainWindow.OnPropertyChanged(nameof(MainWindow.OneScreenVehicleOverlayVisibility));
                __mainWindow.OneScreenManualDecodeMessage = "Nothing changed. Review the vehicle details and confirm again when ready.";
                return;
            }
            await OneScreenVehicleIdentityController.ReplaceOpenOrderVehicleIdentityAsync(__mainWindow, sourceVehicle, replacementVehicle, "manual");
            return;
        }

        var normalizedPlate = OrderInputPolicy.NormalizeManualVehiclePlate(__mainWindow.OneScreenManualPlateText, year, make, model);
        var plateState = normalizedPlate.Length == 0 ? "" : VehicleIdentityPolicy.NormalizeUsState(__mainWindow.VehicleStateText, __mainWindow.DefaultStateCode);
        var hasManualIdentityInput = !string.IsNullOrWhiteSpace(vin) || !string.IsNullOrWhiteSpace(normalizedPlate);
        // Reuses a saved pending vehicle (id above 0) only when the user typed a VIN or plate and
        // both agree with it. A blank VIN or an equal VIN passes. A blank plate, or an equal plate
        // with an equal normalized state, passes. The pending value is cleared before the prompt,
        // so it cannot be reused twice.
        if (__mainWindow.pendingDecodedVehicle is { Id: > 0 } pendingDecodedVehicle &&
            hasManualIdentityInput &&
            (string.IsNullOrWhiteSpace(vin) || string.Equals(pendingDecodedVehicle.Vin, vin, StringComparison.OrdinalIgnoreCase)) &&
            (string.IsNullOrWhiteSpace(normalizedPlate) ||
             (string.Equals(pendingDecodedVehicle.Plate, normalizedPlate, StringComparison.OrdinalIgnoreCase) &&
              string.Equals(VehicleIdentityPolicy.NormalizeOptionalUsState(pendingDecodedVehicle.PlateState), plateState, StringComparison.OrdinalIgnoreCase))))
        {
            __mainWindow.pendingDecodedVehicle = null;
            OneScreenVehicleIdentityController.ShowOneScreenOdometerPrompt(__mainWindow, pendingDecodedVehicle);
            return;
        }

        // Otherwise a new unsaved vehicle with id 0 is built from the selectors. It keeps the trim
        // from any earlier decode, because the selectors carry no trim.
        __mainWindow.pendingDecodedVehicle = new VehicleSummary(
            0,
            $"{year} {make} {model}",
            normalizedPlate,
            vin,
            "",
            null,
            null,
            "",
            0m,
            "",
            year,
            make,
            model,
            __mainWindow.pendingDecodedVehicle?.Trim ?? "",
            engine,
            false,
            false,
            "",
            "",
            null,
            "",
            "",
            0,
            plateState,
            drive,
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

    internal static void OneScreenOdometerCancel_Click(this MainWindow __mainWindow, object sender, RoutedEventArgs e)
    {
        // Canceling stops the odometer timeline and, except in edit-only mode, reopens the vehicle
        // overlay so the user can pick again. Any pending payment or sticker continuation is
        // dropped.
        OdometerTimelineController.StopOdometerTimeline(__mainWindow);
        var reopenSelectedVehicle = !__mainWindow.oneScreenOdometerEditOnly;
        __mainWindow.showOneScreenOdometerOverlay = false;
        __mainWindow.showOneScreenVehicleOverlay = reopenSelectedVehicle;
        __mainWindow.pendingOneScreenVehicle = null;
        __mainWindow.oneScreenOdometerEditOnly = false;
        __mainWindow.oneScreenOdometerRequiredContinuation = "";
        __mainWindow.oneScreenOdometerResumePaidFollowUp = false;
        __mainWindow.OnPropertyChanged(nameof(MainWindow.OneScreenOdometerOverlayVisibility));
        __mainWindow.OnPropertyChanged(nameof(MainWindow.OneScreenVehicleOverlayVisibility));
    }

    /// <summary>
    /// Attaches the pending vehicle with the entered mileage. Flags are captured before they are
    /// reset, the overlays are hidden and the shell refreshed before the attach work, and a
    /// required payment or sticker step runs after a successful attach.
    /// </summary>
    internal static async void OneScreenOdometerContinue_Click(this MainWindow __mainWindow, object sender, RoutedEventArgs e)
    {
        if (__mainWindow.pendingOneScreenVehicle is null)
        {
            __mainWindow.OneScreenOdometerMessage = "Choose a vehicle before saving mileage.";
            __mainWindow.Dispatcher.BeginInvoke(() => OneScreenVehicleIdentityController.FocusActiveOneScreenOdometerInput(__mainWindow), DispatcherPriority.Input);
            return;
        }
        // Unparsable text becomes 0. That is accepted unless a continuation requires the mileage.
        var odometer = OrderInputPolicy.ParseOdometerOrZero(__mainWindow.OneScreenOdometerText);
        var requiredContinuation = __mainWindow.oneScreenOdometerRequiredContinuation;
        var resumePaidFollowUp = __mainWindow.oneScreenOdometerResumePaidFollowUp;
        if (!string.IsNullOrWhiteSpace(requiredContinuation) && odometer <= 0)
        {
            __mainWindow.OneScreenOdometerMessage = "Enter the vehicle's current mileage to continue.";
            __mainWindow.Dispatcher.BeginInvoke(() => OneScreenVehicleIdentityController.FocusActiveOneScreenOdometerInput(__mainWindow), DispatcherPriority.Input);
            return;
        }
        var odometerEditOnly = __mainWindow.oneScreenOdometerEditOnly;
        var finderSelectedVehicle = __mainWindow.pendingOneScreenVehicle;
        OdometerTimelineController.StopOdometerTimeline(__mainWindow);
        // Counts as replacing when not in edit-only mode, a vehicle was attached before the finder
        // opened, and the new pick is unsaved or has a different id. With a previous id of 12,
        // picking 12 is not a replacement, while picking 15 or an unsaved 0 is.
        var replacingVehicle = !odometerEditOnly && __mainWindow.oneScreenVehicleIdBeforeFinder > 0 &&
            (finderSelectedVehicle.Id <= 0 || finderSelectedVehicle.Id != __mainWindow.oneScreenVehicleIdBeforeFinder);
        // Edit-only mode skips the fitment loading lock and uses generation 0, and it also leaves
        // the customer/vehicle context transition alone.
        var fitmentLoadingGeneration = odometerEditOnly
            ? 0
            : OneScreenVehicleIdentityController.BeginVehicleFitmentLoadingLock(__mainWindow);
        if (!odometerEditOnly)
        {
            __mainWindow.customerVehicleContextGuard.BeginTransition();
        }
        __mainWindow.selectedVehicle = finderSelectedVehicle with { Odometer = odometer };
        if (!odometerEditOnly)
        {
            __mainWindow.SetOneScreenVehicleFitmentState(MainWindow.OneScreenVehicleFitmentState.Loading, __mainWindow.selectedVehicle);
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
        ShellPresentationController.RefreshShell(__mainWindow);
        // Awaiting an empty Background-priority dispatch lets the queued higher-priority work,
        // including rendering, run first, so the hidden overlays and footer text appear before the
        // attach begins.
        await __mainWindow.Dispatcher.InvokeAsync(() => { }, DispatcherPriority.Background);
        if (!await __mainWindow.AttachOneScreenVehicleAsync(odometer, fitmentLoadingGeneration, replacingVehicle, !string.IsNullOrWhiteSpace(requiredContinuation)))
        {
            // With a required continuation, a failed save reopens the prompt with the previous
            // odometer restored on the vehicle. The typed value goes back in the box, and the
            // footer's failure text becomes the prompt message, captured before the prompt
            // reopens.
            if (!string.IsNullOrWhiteSpace(requiredContinuation))
            {
                var saveFailure = __mainWindow.FooterRight;
                __mainWindow.selectedVehicle = finderSelectedVehicle with { Odometer = __mainWindow.oneScreenSelectedPreviousOdometer };
                OneScreenVehicleIdentityController.ShowOneScreenOdometerPrompt(__mainWindow, __mainWindow.selectedVehicle, true, requiredContinuation, resumePaidFollowUp);
                __mainWindow.OneScreenOdometerText = odometer.ToString(CultureInfo.InvariantCulture);
                __mainWindow.OneScreenOdometerMessage = saveFailure;
            }
            return;
        }
        // Continuations other than "payment" and "sticker", including an empty one, do nothing
        // after a successful attach.
        switch (requiredContinuation)
        {
            case "payment": await PaymentEntryController.BeginPaymentAsync(__mainWindow); break;
            case "sticker": StickerPrintingController.ShowStickerIntervalOverlay(__mainWindow, resumePaidFollowUp); break;
        }
    }
}
