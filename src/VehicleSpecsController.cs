/*
 * Drives the vehicle specs modal and the invoice's oil-spec state through extension methods on
 * MainWindow, and keeps all of that state in the window's own fields. Spec loading fills the cards
 * and sections first; OpenSpecsModal and SetSpecModalContent then pick the active card and its
 * detail rows, while diagram, history and fitment views load on demand behind a request guard or a
 * cancellation source. Oil-spec loading fetches catalog specs, or reuses ones remembered on the
 * open order, applies viscosities and capacity, and updates the fitment status. Generation
 * counters read through Interlocked let every async path detect that the selected vehicle, the
 * order context or the preview bay has changed, and drop its stale result. History views rebuild
 * their filters and row collections from the last fetched lines and raise property notifications
 * for the bindings.
 */
using System.Globalization;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace MelreVo;

internal static class VehicleSpecsController
{
    /// <summary>
    /// Runs the fetch and modal setup inside the busy wrapper and opens the modal on the vehicle
    /// card. The shell refresh with layout invalidation follows once the wrapped work has finished.
    /// </summary>
    internal static async Task LoadVehicleSpecsAsync(this MainWindow __mainWindow, int vehicleId)
    {
        await __mainWindow.WithBusyAsync("Loading vehicle specs", async () =>
        {
            // The window lifetime token ties the request to the window, so cancelling that token
            // at shutdown ends the fetch.
            var specs = await __mainWindow.api.GetVehicleSpecsAsync(vehicleId, __mainWindow.lifetime.Token);
            // Cards and sections must be filled before OpenSpecsModal runs, because it looks up
            // the "spec-vehicle" card in currentSpecCards and only falls back to the first card,
            // or to a synthesized one, when that card is absent.
            __mainWindow.LoadSpecCardsAndSections(specs);
            __mainWindow.OpenSpecsModal(specs.Vehicle, ProductNavigationPolicy.CompactJoin(specs.Plate, specs.Vin), "spec-vehicle");
        });
        ShellPresentationController.RefreshShell(__mainWindow, invalidateLayout: true);
    }

    /// <summary>
    /// Rebuilds currentSpecCards and currentSpecSections from a specs result and then resets every
    /// detail view. The resulting card order is: the vehicle card, inserted at index 0 only when
    /// the server list has none (ids compared ignoring case), then the server cards, then the
    /// history card when includeHistory is true, then the service map and chassis map cards, which
    /// are appended on every call. Server sections take precedence, and the vehicle and oil
    /// sections are synthesized only when the server did not supply those keys.
    /// </summary>
    internal static void LoadSpecCardsAndSections(this MainWindow __mainWindow, VehicleSpecsResult specs, bool includeHistory = true)
    {
        __mainWindow.currentSpecCards.Clear();
        foreach (var card in specs.Cards)
        {
            __mainWindow.currentSpecCards.Add(card);
        }

        if (!__mainWindow.currentSpecCards.Any(card => string.Equals(card.Id, "spec-vehicle", StringComparison.OrdinalIgnoreCase)))
        {
            __mainWindow.currentSpecCards.Insert(
                0,
                ProductPageController.MenuCard(
                    __mainWindow: __mainWindow,
                    id: "spec-vehicle",
                    title: "Vehicle",
                    subtitle: specs.Vehicle,
                    meta: ProductNavigationPolicy.CompactJoin(specs.Plate, specs.Vin),
                    accent: __mainWindow.green,
                    icon: "\uE804"));
        }

        // Callers pass false to leave the history card out; the two diagram cards below are added
        // either way.
        if (includeHistory)
        {
            __mainWindow.currentSpecCards.Add(
                ProductPageController.MenuCard(
                    __mainWindow: __mainWindow,
                    id: "spec-history",
                    title: "Vehicle History",
                    subtitle: "Date, item, invoice, and amount.",
                    meta: "History",
                    accent: __mainWindow.green,
                    icon: "\uE81C"));
        }

        __mainWindow.currentSpecCards.Add(
            ProductPageController.MenuCard(
                __mainWindow: __mainWindow,
                id: "spec-service-map",
                title: "Service Map",
                subtitle: "Engine bay and service points.",
                meta: "Diagram",
                accent: __mainWindow.orange,
                icon: "\uE9D9"));

        __mainWindow.currentSpecCards.Add(
            ProductPageController.MenuCard(
                __mainWindow: __mainWindow,
                id: "spec-chassis-map",
                title: "Chassis Map",
                subtitle: "Underbody and chassis reference.",
                meta: "Diagram",
                accent: __mainWindow.purple,
                icon: "\uE804"));

        __mainWindow.currentSpecSections.Clear();
        foreach (var section in specs.Sections)
        {
            // Assigning by key, rather than calling Add, cannot throw when a key is already
            // present; the last value written for a key wins.
            __mainWindow.currentSpecSections[section.Key] = section.Value;
        }

        if (!__mainWindow.currentSpecSections.ContainsKey("spec-vehicle"))
        {
            __mainWindow.currentSpecSections["spec-vehicle"] =
            [
                new SpecDetailRow("Vehicle", specs.Vehicle),
                new SpecDetailRow("Plate", specs.Plate),
                new SpecDetailRow("VIN", specs.Vin),
                new SpecDetailRow("Customer", specs.CustomerName)
            ];
        }

        if (!__mainWindow.currentSpecSections.ContainsKey("spec-oil"))
        {
            // Viscosities are joined with ", " in source order, or read "Not found" when the list
            // is empty; for example ["0W-20", "5W-30"] shows as "0W-20, 5W-30".
            var oilRows = new List<SpecDetailRow>
            {
                new("Viscosity", specs.OilViscosities.Count > 0 ? string.Join(", ", specs.OilViscosities) : "Not found")
            };
            // The label follows the three-state flag: true gives "Capacity (with filter)", false
            // gives "Capacity (without filter)" and null gives plain "Capacity". The value uses
            // the 0.# format, so 5.0 shows as "5 qt" and 4.4 as "4.4 qt". Only the true case adds
            // the note saying the catalog total includes the filter.
            oilRows.Add(new SpecDetailRow(
                specs.OilCapacityIncludesFilter == true
                    ? "Capacity (with filter)"
                    : specs.OilCapacityIncludesFilter == false
                        ? "Capacity (without filter)"
                        : "Capacity",
                specs.OilCapacityQuarts.HasValue ? $"{specs.OilCapacityQuarts:0.#} qt" : "Not found",
                specs.OilCapacityIncludesFilter == true ? "Catalog total includes the oil filter." : ""));
            // The allowance row is added even when there is no value, reading "Not separately
            // available" with its note, so an oil section synthesized here always has exactly
            // three rows.
            oilRows.Add(new SpecDetailRow(
                "Filter Allowance",
                specs.OilFilterAllowanceQuarts.HasValue ? $"{specs.OilFilterAllowanceQuarts:0.#} qt" : "Not separately available",
                specs.OilFilterAllowanceQuarts.HasValue ? "Calculated from matching catalog totals with and without the filter." : "No estimate was invented."));
            __mainWindow.currentSpecSections["spec-oil"] = oilRows;
        }

        // Each load starts with no image, no parts, no history and the card list visible.
        __mainWindow.RefreshSpecFitmentFluidRows();
        __mainWindow.SpecFitmentGroups.Clear();
        __mainWindow.SpecImageSource = null;
        __mainWindow.isSpecDetailLoading = false;
        __mainWindow.showSpecHistory = false;
        __mainWindow.showSpecCards = true;
        // clearFetchedRows true drops the previously fetched history lines as well as the display
        // collections, so history from the previous vehicle cannot appear under the new specs.
        __mainWindow.ResetSpecHistoryState(clearFetchedRows: true);
        __mainWindow.SpecDetailRows.Clear();
    }

    /// <summary>
    /// Loads oil specs for the invoice, or for an auto-data preview bay when autoDataPreviewBay has
    /// a value, and applies them to the window's oil fields. A non-preview request goes ahead only
    /// while vehicleId is the selected vehicle. With reuseOpenOrderDetails set, specs already
    /// remembered on the open order entry are used instead of calling the API. The early returns
    /// release the fitment loading lock themselves, and the finally block releases it for every
    /// path through the try.
    /// </summary>
    internal static async Task LoadSelectedVehicleOilSpecsAsync(
        this MainWindow __mainWindow,
        int vehicleId,
        long fitmentLoadingGeneration = 0,
        int? autoDataPreviewBay = null,
        bool reuseOpenOrderDetails = false)
    {
        // Drops a non-preview request for a vehicle that is no longer selected, before any state
        // has changed. The lock is released here because the finally block below does not cover
        // this path.
        if (!autoDataPreviewBay.HasValue && __mainWindow.selectedVehicle?.Id != vehicleId)
        {
            FileLogger.Info($"Skipped vehicle oil-spec load before request. RequestedVehicle={vehicleId}; CurrentVehicle={__mainWindow.selectedVehicle?.Id ?? 0}.");
            OneScreenVehicleIdentityController.ReleaseVehicleFitmentLoadingLock(__mainWindow, fitmentLoadingGeneration);
            return;
        }

        if (!autoDataPreviewBay.HasValue
            && __mainWindow.selectedVehicle?.Id == vehicleId
            && __mainWindow.activeOrderId is { } missingFitmentOrderId
            && string.IsNullOrWhiteSpace(__mainWindow.selectedVehicle.Engine))
        {
            // One refresh fills a missing engine before selectors are built.
            var workspaceGeneration = Interlocked.Read(ref __mainWindow.activeOrderWorkspaceGeneration);
            // The engine lookup uses persistToOrder false. The workspace generation read just
            // before the await lets the check below notice an order or workspace switch that
            // happened while the lookup ran.
            await __mainWindow.TryResolveMissingSelectedVehicleEngineAsync(__mainWindow.selectedVehicle, missingFitmentOrderId, persistToOrder: false);
            // A stale preflight must not continue into spec detail work or fitment population for the old target.
            if (!StartNewOrderController.IsActiveOrderWorkspaceCurrent(__mainWindow, workspaceGeneration)
                || __mainWindow.selectedVehicle?.Id != vehicleId
                || __mainWindow.activeOrderId != missingFitmentOrderId)
            {
                OneScreenVehicleIdentityController.ReleaseVehicleFitmentLoadingLock(__mainWindow, fitmentLoadingGeneration);
                return;
            }
        }

        // Capture after the preflight refresh. A concurrent order/workspace change yields a different
        // context, and the result of this request is then ignored as stale.
        var context = OpenOrderVehicleContext.Capture(__mainWindow);
        // Preview loads have no open-order entry, so they never read specs from the order cache
        // and never remember specs into it.
        var orderDetailsEntry = autoDataPreviewBay.HasValue ? null : __mainWindow.GetOpenOrderVehicleDetails(context);
        // cachedOilSpecs is non-null only when reuse was requested and the entry already holds
        // specs. Its value later decides whether the API is called, whether specs are remembered
        // again and whether the background warmup starts.
        var cachedOilSpecs = reuseOpenOrderDetails ? orderDetailsEntry?.OilSpecs : null;
        // Each request takes a new generation. IsVehicleOilSpecsRequestCurrent compares it with
        // the shared counter, so any later request makes this one stale.
        var requestGeneration = Interlocked.Increment(ref __mainWindow.vehicleOilSpecsRequestGeneration);
        if (!autoDataPreviewBay.HasValue && __mainWindow.selectedVehicle?.Id == vehicleId)
        {
            // A loading id already equal to vehicleId means a transition for this vehicle has
            // cleared the state, so it is not repeated. preserveInvoiceSelection keeps the
            // viscosity and oil type the employee already chose.
            if (__mainWindow.vehicleOilSpecsLoadingVehicleId != vehicleId)
            {
                __mainWindow.BeginVehicleOilSpecContextTransition(vehicleId, preserveInvoiceSelection: true);
                // The transition increments vehicleOilSpecsRequestGeneration itself, so the
                // generation is taken again here. Without this second increment the value captured
                // above would already lag the counter, and every result of this request would be
                // ignored as stale.
                requestGeneration = Interlocked.Increment(ref __mainWindow.vehicleOilSpecsRequestGeneration);
            }
            __mainWindow.SetInvoiceOilSpecsFetching(true);
        }
        if (!autoDataPreviewBay.HasValue && __mainWindow.selectedVehicle?.Id == vehicleId)
        {
            // Before the request resolves, no vehicle/product/part controls are ready. Keep the
            // inline indicator global to the vehicle identity instead of broadcasting to rows.
            __mainWindow.SetOneScreenVehicleFitmentState(MainWindow.OneScreenVehicleFitmentState.Loading, __mainWindow.selectedVehicle);
        }
        try
        {
            // Cached specs skip the network call entirely; otherwise the fetch uses the window
            // lifetime token.
            var specs = cachedOilSpecs
                ?? await __mainWindow.api.GetVehicleSpecsAsync(vehicleId, __mainWindow.lifetime.Token);
            // The check covers the request generation and the target vehicle or bay and, for
            // invoice loads, compares the order context captured before the request with a fresh
            // capture.
            if (!IsCurrentVehicleOilSpecsLoad())
            {
                FileLogger.Info($"Ignored stale vehicle oil specs. RequestedVehicle={vehicleId}; CurrentVehicle={__mainWindow.selectedVehicle?.Id ?? 0}; PreviewBay={autoDataPreviewBay.GetValueOrDefault()}.");
                // Returning inside the try still runs the finally block, which releases the lock
                // but skips the prefetch because the load is no longer current.
                return;
            }
            __mainWindow.ApplyVehicleOilSpecs(specs);
            if (cachedOilSpecs is null)
            {
                // Only freshly fetched specs are remembered. hasCapacityAndViscosity is computed
                // after ApplyVehicleOilSpecs, from the window's resulting quarts and viscosity
                // count.
                orderDetailsEntry?.RememberOilSpecs(
                    specs,
                    hasCapacityAndViscosity: __mainWindow.selectedQuarts > 0 && __mainWindow.matchedOilViscosities.Count > 0);
            }
            if (!autoDataPreviewBay.HasValue && __mainWindow.selectedVehicle?.Id == vehicleId)
            {
                // vehicleOilSpecsVehicleId records which vehicle the applied specs belong to, and
                // resetting the loading id to 0 ends the loading phase; HasCurrentVehicleOilSpecs
                // reads both values.
                __mainWindow.vehicleOilSpecsVehicleId = vehicleId;
                __mainWindow.vehicleOilSpecsLoadingVehicleId = 0;
                FileLogger.Info($"Applied current vehicle oil specs. VehicleId={vehicleId}; Viscosities={string.Join(',', __mainWindow.matchedOilViscosities)}; Capacity={__mainWindow.selectedQuarts:0.##}.");
                // The state becomes Ready when there are part fitments, a positive capacity or any
                // viscosity. For example, no fitments, 0 quarts and an empty viscosity list give
                // Unavailable.
                __mainWindow.SetOneScreenVehicleFitmentState(
                    specs.HasPartFitments || __mainWindow.selectedQuarts > 0 || __mainWindow.matchedOilViscosities.Count > 0
                        ? MainWindow.OneScreenVehicleFitmentState.Ready
                        : MainWindow.OneScreenVehicleFitmentState.Unavailable,
                    __mainWindow.selectedVehicle);
                // Started without awaiting; the recommendation method checks its own generation
                // and the selected vehicle before it stores anything.
                _ = __mainWindow.LoadPreferredOilFilterRecommendationAsync(vehicleId);
            }
            __mainWindow.NotifyVehicleOilSpecBindings();
            if (cachedOilSpecs is null)
            {
                // The warmup runs only after a fresh fetch, not when specs came from the open
                // order cache.
                _ = WarmVehicleServiceSnapshotInBackgroundAsync(__mainWindow, vehicleId);
            }
        }
        catch (Exception ex)
        {
            // The catch also receives cancellations. A stale failure returns here, so an old
            // request cannot clear the oil state that a newer load owns.
            if (!IsCurrentVehicleOilSpecsLoad())
            {
                FileLogger.Info($"Ignored stale vehicle oil-spec failure. RequestedVehicle={vehicleId}; PreviewBay={autoDataPreviewBay.GetValueOrDefault()}.");
                return;
            }
            // Capacity and viscosity fields are cleared so the invoice shows no partial specs. The
            // footer message is set for invoice and preview loads alike.
            __mainWindow.matchedOilViscosities.Clear();
            __mainWindow.selectedQuarts = 0;
            __mainWindow.selectedOilCapacityFromVehicleCatalog = false;
            __mainWindow.selectedOilCapacityWithoutFilterQuarts = null;
            __mainWindow.selectedOilFilterAllowanceQuarts = null;
            __mainWindow.selectedOilCapacityIncludesFilter = null;
            if (!autoDataPreviewBay.HasValue && __mainWindow.selectedVehicle?.Id == vehicleId)
            {
                __mainWindow.vehicleOilSpecsVehicleId = 0;
                __mainWindow.vehicleOilSpecsLoadingVehicleId = 0;
                __mainWindow.SetOneScreenVehicleFitmentState(MainWindow.OneScreenVehicleFitmentState.Unavailable, __mainWindow.selectedVehicle);
            }
            __mainWindow.FooterRight = "Vehicle oil specs not found: " + ex.Message;
        }
        finally
        {
            // Prefetch and the preview menu refresh run only for a current load, whether it
            // succeeded or failed. After a failure quarts is 0, so a null capacity is passed.
            if (IsCurrentVehicleOilSpecsLoad())
            {
                if (!autoDataPreviewBay.HasValue)
                {
                    __mainWindow.SetInvoiceOilSpecsFetching(false);
                }
                __mainWindow.prefetch.PrefetchVehicleServiceFlow(
                    vehicleId,
                    __mainWindow.selectedQuarts > 0 ? __mainWindow.selectedQuarts : null,
                    __mainWindow.matchedOilViscosities,
                    __mainWindow.lifetime.Token);
                if (autoDataPreviewBay.HasValue)
                {
                    __mainWindow.RefreshAutoDataPreviewServiceMenuForVehicleSpecsLoaded();
                }
            }
            // Released whether the load was current, stale or failed, using the generation the
            // caller supplied.
            OneScreenVehicleIdentityController.ReleaseVehicleFitmentLoadingLock(__mainWindow, fitmentLoadingGeneration);
        }

        // The local function reads requestGeneration each time it is called, so it sees any
        // reassignment made above. Preview loads skip the order context comparison; their bay,
        // preview vehicle and visibility checks decide whether they are current.
        bool IsCurrentVehicleOilSpecsLoad() => IsVehicleOilSpecsRequestCurrent(__mainWindow, requestGeneration, vehicleId, autoDataPreviewBay)
            && (autoDataPreviewBay.HasValue || OpenOrderVehicleContext.Capture(__mainWindow) == context);
    }

    /// <summary>
    /// Warms the server's service snapshot for a vehicle on a pool thread, and callers discard the
    /// returned task. A cancellation that happens while the window lifetime is cancelled is ignored
    /// silently. Any other failure, including a cancellation while the lifetime is still active, is
    /// logged as a warning and not rethrown, so the discarded task always completes without an
    /// exception.
    /// </summary>
    internal static async Task WarmVehicleServiceSnapshotInBackgroundAsync(this MainWindow __mainWindow, int vehicleId)
    {
        try
        {
            await Task.Run(() => __mainWindow.api.WarmVehicleServiceSnapshotAsync(vehicleId, __mainWindow.lifetime.Token), __mainWindow.lifetime.Token);
        }
        catch (OperationCanceledException) when (__mainWindow.lifetime.IsCancellationRequested)
        {
        }
        catch (Exception ex)
        {
            FileLogger.Warning($"Vehicle service snapshot background warmup skipped. VehicleId={vehicleId}; Reason={ex.Message}");
        }
    }

    /// <summary>
    /// Invalidates the oil-spec state of the selected vehicle before a load and returns the new
    /// context generation, which the caller can later hand to FailVehicleOilSpecContextIfCurrent.
    /// When vehicleId is zero or negative, or is not the selected vehicle, nothing changes and the
    /// current generation is returned unchanged.
    /// </summary>
    internal static long BeginVehicleOilSpecContextTransition(
        this MainWindow __mainWindow,
        int vehicleId,
        bool preserveInvoiceSelection = false)
    {
        if (vehicleId <= 0 || __mainWindow.selectedVehicle?.Id != vehicleId)
        {
            return Interlocked.Read(ref __mainWindow.vehicleOilSpecsContextGeneration);
        }

        var contextGeneration = Interlocked.Increment(ref __mainWindow.vehicleOilSpecsContextGeneration);
        // Advancing the request generation makes any in-flight LoadSelectedVehicleOilSpecsAsync
        // stale, so its result cannot refill the fields cleared below.
        Interlocked.Increment(ref __mainWindow.vehicleOilSpecsRequestGeneration);
        __mainWindow.vehicleOilSpecsVehicleId = 0;
        // With the applied id cleared and the loading id set, reuse checks treat this vehicle's
        // specs as in flight rather than available.
        __mainWindow.vehicleOilSpecsLoadingVehicleId = vehicleId;
        __mainWindow.matchedOilViscosities.Clear();
        __mainWindow.oilViscosityProducts.Clear();
        __mainWindow.selectedQuarts = 0;
        __mainWindow.selectedOilCapacityFromVehicleCatalog = false;
        __mainWindow.selectedOilCapacityWithoutFilterQuarts = null;
        __mainWindow.selectedOilFilterAllowanceQuarts = null;
        __mainWindow.selectedOilCapacityIncludesFilter = null;
        __mainWindow.selectedOilChoice = null;
        __mainWindow.oilExtremeWeatherSelected = false;
        // When the selection is not preserved, the viscosity choice is emptied and the oil type
        // returns to "Conventional".
        if (!preserveInvoiceSelection)
        {
            __mainWindow.selectedViscosity = "";
            __mainWindow.selectedOilType = "Conventional";
        }
        __mainWindow.ClearPreferredOilFilterRecommendation();
        __mainWindow.ClearManufacturerRecommendations();
        // The fetching flag and the notifications below make the invoice bindings show the
        // cleared, loading state straight away.
        __mainWindow.SetInvoiceOilSpecsFetching(true);
        __mainWindow.OnPropertyChanged(nameof(MainWindow.InvoiceCapacityLabel));
        __mainWindow.OnPropertyChanged(nameof(MainWindow.InvoiceFilterAllowanceText));
        __mainWindow.OnPropertyChanged(nameof(MainWindow.InvoiceFilterAllowanceVisibility));
        __mainWindow.OnPropertyChanged(nameof(MainWindow.OilNormalWeatherSelected));
        __mainWindow.OnPropertyChanged(nameof(MainWindow.OilExtremeWeatherSelected));
        FileLogger.Info($"Vehicle oil-spec context invalidated before load. VehicleId={vehicleId}; PreservedInvoiceSelection={preserveInvoiceSelection}.");
        return contextGeneration;
    }

    /// <summary>
    /// Ends a context opened by BeginVehicleOilSpecContextTransition when no spec request followed
    /// it. It acts only if contextGeneration is still the latest and the same vehicle is selected.
    /// For example, if another transition moved the counter from 7 to 8, a call carrying 7 returns
    /// without touching the state the newer transition owns.
    /// </summary>
    internal static void FailVehicleOilSpecContextIfCurrent(this MainWindow __mainWindow, int vehicleId, long contextGeneration)
    {
        if (contextGeneration != Interlocked.Read(ref __mainWindow.vehicleOilSpecsContextGeneration)
            || __mainWindow.selectedVehicle?.Id != vehicleId)
        {
            return;
        }

        __mainWindow.vehicleOilSpecsVehicleId = 0;
        __mainWindow.vehicleOilSpecsLoadingVehicleId = 0;
        __mainWindow.ClearPreferredOilFilterRecommendation();
        __mainWindow.SetInvoiceOilSpecsFetching(false);
        __mainWindow.SetOneScreenVehicleFitmentState(MainWindow.OneScreenVehicleFitmentState.Unavailable, __mainWindow.selectedVehicle);
        FileLogger.Info($"Current vehicle oil-spec preload ended before specs were requested. VehicleId={vehicleId}; ContextGeneration={contextGeneration}.");
    }

    /// <summary>
    /// Passes the target vehicle, the applied and loading vehicle ids, the fetching flag, the
    /// quarts and the viscosity count to VehicleOilSpecContextPolicy.CanReuse, which alone makes
    /// the decision.
    /// </summary>
    internal static bool HasCurrentVehicleOilSpecs(this MainWindow __mainWindow, int vehicleId)
    {
        return VehicleOilSpecContextPolicy.CanReuse(
            vehicleId,
            __mainWindow.vehicleOilSpecsVehicleId,
            __mainWindow.vehicleOilSpecsLoadingVehicleId,
            __mainWindow.isInvoiceOilSpecsFetching,
            __mainWindow.selectedQuarts,
            __mainWindow.matchedOilViscosities.Count);
    }

    /// <summary>
    /// Fetches filter products for the selected vehicle and stores the subset chosen by
    /// PreferredOilFilterPresentation.Select. While the fetch runs, the list is empty and the
    /// fetching flag is set. Only a request that is still the latest, for a vehicle that is still
    /// selected, stores its result or clears the flag; newer calls and
    /// ClearPreferredOilFilterRecommendation advance the generation.
    /// </summary>
    internal static async Task LoadPreferredOilFilterRecommendationAsync(this MainWindow __mainWindow, int vehicleId)
    {
        if (__mainWindow.selectedVehicle?.Id != vehicleId)
        {
            return;
        }

        // Keep request scoping separate from the visible product list. A fetch for A can never become
        // the under-watch recommendation if the employee has already opened B's invoice.
        var requestGeneration = Interlocked.Increment(ref __mainWindow.preferredOilFilterRequestGeneration);
        __mainWindow.isPreferredOilFilterFetching = true;
        __mainWindow.selectedPreferredOilFilters = [];
        __mainWindow.NotifyPreferredOilFilterBindings();

        try
        {
            // The pricing account is set on the shared api before the fetch; it is null when no
            // fleet account is selected.
            __mainWindow.api.SetPricingFleetAccount(__mainWindow.selectedFleetAccount?.Id);
            var filters = await __mainWindow.api.GetFilterProductsAsync("", vehicleId, __mainWindow.lifetime.Token);
            if (requestGeneration != Interlocked.Read(ref __mainWindow.preferredOilFilterRequestGeneration)
                || __mainWindow.selectedVehicle?.Id != vehicleId)
            {
                return;
            }

            __mainWindow.selectedPreferredOilFilters = PreferredOilFilterPresentation.Select(filters);
        }
        catch (Exception ex)
        {
            // The lookup is an attribution aid, not a prerequisite for invoice entry.
            FileLogger.Info($"Preferred oil-filter recommendation unavailable for vehicle {vehicleId}: {ex.Message}");
        }
        finally
        {
            // A stale request leaves the flag alone, because the newer request or the clear call
            // now owns it.
            if (requestGeneration == Interlocked.Read(ref __mainWindow.preferredOilFilterRequestGeneration) &&
                __mainWindow.selectedVehicle?.Id == vehicleId)
            {
                __mainWindow.isPreferredOilFilterFetching = false;
                __mainWindow.NotifyPreferredOilFilterBindings();
            }
        }
    }

    /// <summary>
    /// The generation is advanced first, so an in-flight lookup discards its result and skips its
    /// finally-block update. Then the list is emptied and the bindings are notified.
    /// </summary>
    internal static void ClearPreferredOilFilterRecommendation(this MainWindow __mainWindow)
    {
        Interlocked.Increment(ref __mainWindow.preferredOilFilterRequestGeneration);
        __mainWindow.isPreferredOilFilterFetching = false;
        __mainWindow.selectedPreferredOilFilters = [];
        __mainWindow.NotifyPreferredOilFilterBindings();
    }

    /// <summary>
    /// Returns early when the flag is unchanged, so repeated calls raise no notifications. Only the
    /// three text properties that depend on the flag are raised.
    /// </summary>
    internal static void SetInvoiceOilSpecsFetching(this MainWindow __mainWindow, bool fetching)
    {
        if (__mainWindow.isInvoiceOilSpecsFetching == fetching)
        {
            return;
        }

        __mainWindow.isInvoiceOilSpecsFetching = fetching;
        __mainWindow.OnPropertyChanged(nameof(MainWindow.InvoiceViscosityText));
        __mainWindow.OnPropertyChanged(nameof(MainWindow.InvoiceQuartsText));
        __mainWindow.OnPropertyChanged(nameof(MainWindow.InvoiceOilSpecText));
    }

    /// <summary>
    /// Raises change notifications for every invoice oil property that reads the applied specs,
    /// including the capacity, filter allowance and weather toggle properties.
    /// </summary>
    internal static void NotifyVehicleOilSpecBindings(this MainWindow __mainWindow)
    {
        __mainWindow.OnPropertyChanged(nameof(MainWindow.InvoiceViscosityText));
        __mainWindow.OnPropertyChanged(nameof(MainWindow.InvoiceQuartsText));
        __mainWindow.OnPropertyChanged(nameof(MainWindow.InvoiceOilSpecText));
        __mainWindow.OnPropertyChanged(nameof(MainWindow.InvoiceCapacityLabel));
        __mainWindow.OnPropertyChanged(nameof(MainWindow.InvoiceFilterAllowanceText));
        __mainWindow.OnPropertyChanged(nameof(MainWindow.InvoiceFilterAllowanceVisibility));
        __mainWindow.OnPropertyChanged(nameof(MainWindow.OilNormalWeatherSelected));
        __mainWindow.OnPropertyChanged(nameof(MainWindow.OilExtremeWeatherSelected));
        __mainWindow.OnPropertyChanged(nameof(MainWindow.OilWeatherToggleVisibility));
        __mainWindow.OnPropertyChanged(nameof(MainWindow.OilWeatherHint));
    }

    internal static void NotifyPreferredOilFilterBindings(this MainWindow __mainWindow)
    {
        __mainWindow.OnPropertyChanged(nameof(MainWindow.InvoicePreferredOilFilterLabel));
        __mainWindow.OnPropertyChanged(nameof(MainWindow.InvoicePreferredOilFilterText));
        __mainWindow.OnPropertyChanged(nameof(MainWindow.InvoicePreferredOilFilterVisibility));
    }

    /// <summary>
    /// A request is current only while its generation still equals
    /// vehicleOilSpecsRequestGeneration. Invoice requests also need vehicleId to be the selected
    /// vehicle. Preview requests need the preview to be shown with the same bay and preview
    /// vehicle; for example, bay 2 loaded for vehicle 15 becomes stale once the preview switches to
    /// bay 3.
    /// </summary>
    internal static bool IsVehicleOilSpecsRequestCurrent(this MainWindow __mainWindow, long requestGeneration, int vehicleId, int? autoDataPreviewBay)
    {
        if (requestGeneration != Interlocked.Read(ref __mainWindow.vehicleOilSpecsRequestGeneration))
        {
            return false;
        }

        if (!autoDataPreviewBay.HasValue)
        {
            return __mainWindow.selectedVehicle?.Id == vehicleId;
        }

        return __mainWindow.showAutoDataOneScreenPreview
            && __mainWindow.autoDataPreviewSelectedBay == autoDataPreviewBay.Value
            && __mainWindow.autoDataPreviewVehicleId == vehicleId;
    }

    /// <summary>
    /// Rebuilds the preview service menu after specs load and keeps the user on the submenu they
    /// had open. Nothing happens while the preview is hidden.
    /// </summary>
    internal static void RefreshAutoDataPreviewServiceMenuForVehicleSpecsLoaded(this MainWindow __mainWindow)
    {
        if (!__mainWindow.showAutoDataOneScreenPreview)
        {
            return;
        }

        // The quantity is filled from the catalog capacity only when no positive quantity has been
        // entered. For example, 4.4 quarts with a blank quantity gives "4.4" formatted in the
        // current culture, while an entered "5" is kept.
        if (__mainWindow.selectedQuarts > 0 && AutoDataPreviewLinePolicy.ExtractAutoDataPreviewQuantity(__mainWindow.AutoDataPreviewQuantity) <= 0)
        {
            __mainWindow.AutoDataPreviewQuantity = __mainWindow.selectedQuarts.ToString("0.##", CultureInfo.CurrentCulture);
        }

        // The actions are captured before any menu method replaces the items, with headings
        // excluded, so they still show which submenu was open.
        var previousActions = __mainWindow.AutoDataPreviewServiceMenuItems
            .Where(item => !string.Equals(item.Action, "heading", StringComparison.OrdinalIgnoreCase))
            .Select(item => item.Action)
            .ToArray();
        // With both the dropdown and the overlay closed, the menu returns to its top level.
        // Otherwise the viscosity, oil-product and category-product submenus are checked in that
        // order.
        if (!__mainWindow.AutoDataPreviewServicesDropDownOpen && !__mainWindow.showAutoDataEnhancedServicesOverlay)
        {
            __mainWindow.ResetAutoDataPreviewServiceMenu();
        }
        else if (previousActions.Any(action => action.StartsWith("viscosity|", StringComparison.OrdinalIgnoreCase)))
        {
            __mainWindow.ShowAutoDataPreviewViscosityMenu();
        }
        else if (previousActions.Any(action => action.StartsWith("oil-product", StringComparison.OrdinalIgnoreCase)))
        {
            // Candidates are passed to FirstNonBlank in this order: the first oil-category item's
            // viscosity, the selected viscosity, the preview's matched viscosity, and the literal
            // "5W-30" last.
            var viscosity = MainWindow.FirstNonBlank(
                __mainWindow.AutoDataPreviewServiceMenuItems.FirstOrDefault(item => string.Equals(item.Category, "oil", StringComparison.OrdinalIgnoreCase))?.Viscosity ?? "",
                __mainWindow.selectedViscosity,
                __mainWindow.AutoDataPreviewMatchedViscosity(),
                "5W-30");
            __mainWindow.ShowAutoDataPreviewOilProductMenu(viscosity);
        }
        else if (previousActions.Any(action => action.StartsWith("product", StringComparison.OrdinalIgnoreCase)))
        {
            // The category comes from the first item that has a product, else from the first item
            // with any category; when both are blank the menu resets instead.
            var category = MainWindow.FirstNonBlank(
                __mainWindow.AutoDataPreviewServiceMenuItems.FirstOrDefault(item => item.Product is not null)?.Category ?? "",
                __mainWindow.AutoDataPreviewServiceMenuItems.FirstOrDefault(item => !string.IsNullOrWhiteSpace(item.Category))?.Category ?? "");
            if (!string.IsNullOrWhiteSpace(category))
            {
                __mainWindow.ShowAutoDataPreviewCategoryProductMenu(category);
            }
            else
            {
                __mainWindow.ResetAutoDataPreviewServiceMenu();
            }
        }
        else
        {
            __mainWindow.ResetAutoDataPreviewServiceMenu();
        }

        __mainWindow.NotifyAutoDataPreviewEnhancedBindings();
    }

    /// <summary>
    /// Copies a specs result into the window's oil fields. Viscosities are normalized, blank ones
    /// are dropped, and duplicates are removed ignoring case while the first order is kept.
    /// Capacity prefers the with-filter total, then the generic total, then 0; for example, a
    /// with-filter value of 5.7 and a generic value of 5.0 give 5.7, and two nulls give 0.
    /// </summary>
    internal static void ApplyVehicleOilSpecs(this MainWindow __mainWindow, VehicleSpecsResult specs)
    {
        __mainWindow.matchedOilViscosities.Clear();
        foreach (var viscosity in specs.OilViscosities
                     .Select(ProductNavigationPolicy.NormalizeViscosity)
                     .Where(value => value.Length > 0))
        {
            if (!__mainWindow.matchedOilViscosities.Contains(viscosity, StringComparer.OrdinalIgnoreCase))
            {
                __mainWindow.matchedOilViscosities.Add(viscosity);
            }
        }

        __mainWindow.selectedQuarts = specs.OilCapacityWithFilterQuarts ?? specs.OilCapacityQuarts ?? 0;
        // Keep both catalog totals whenever the vehicle provides them; the allowance is kept only when positive.
        __mainWindow.selectedOilCapacityWithoutFilterQuarts = specs.OilCapacityWithoutFilterQuarts;
        // An allowance that is null, zero or negative is stored as null.
        __mainWindow.selectedOilFilterAllowanceQuarts = specs.OilFilterAllowanceQuarts is > 0M ? specs.OilFilterAllowanceQuarts : null;
        // The explicit flag wins. When it is absent, a with-filter total implies true, and
        // otherwise the value stays null; for example, a null flag with a with-filter total of 5.7
        // gives true.
        __mainWindow.selectedOilCapacityIncludesFilter = specs.OilCapacityIncludesFilter
            ?? (specs.OilCapacityWithFilterQuarts.HasValue ? true : null);
        // When capacity or viscosities are still missing, the text of oil cards is parsed instead.
        // Cards whose Id or Title contains "oil" in any case are joined with " / " for that
        // parsing.
        if (__mainWindow.selectedQuarts <= 0 || __mainWindow.matchedOilViscosities.Count == 0)
        {
            var oilText = string.Join(" / ", specs.Cards
                .Where(card => card.Id.Contains("oil", StringComparison.OrdinalIgnoreCase) ||
                               card.Title.Contains("oil", StringComparison.OrdinalIgnoreCase))
                .Select(card => ProductNavigationPolicy.CompactJoin(card.Title, card.Subtitle, card.Meta)));
            // Quarts are taken from the text only while still zero, and viscosities from the text
            // are appended with the same de-duplication, so catalog values keep precedence.
            if (__mainWindow.selectedQuarts <= 0)
            {
                __mainWindow.selectedQuarts = ProductNavigationPolicy.ExtractQuarts(oilText) ?? 0;
            }
            foreach (var viscosity in ProductNavigationPolicy.ExtractViscosities(oilText))
            {
                if (!__mainWindow.matchedOilViscosities.Contains(viscosity, StringComparer.OrdinalIgnoreCase))
                {
                    __mainWindow.matchedOilViscosities.Add(viscosity);
                }
            }
        }

        // True whenever quarts are positive, including when they came from card text.
        __mainWindow.selectedOilCapacityFromVehicleCatalog = __mainWindow.selectedQuarts > 0;
    }

    /// <summary>
    /// Routes a spec card click. Fitment and diagram cards open the modal on that card and load
    /// their content inside the detail loading wrapper. The history card goes to
    /// LoadSpecHistoryIntoModalAsync, which sets its own content and state. Any other card shows
    /// its stored rows, or the split-subtitle rows from PopulateSpecDetailRows.
    /// </summary>
    internal static async Task ShowVehicleSpecDetailAsync(this MainWindow __mainWindow, ActionCard card)
    {
        if (card.Id == "spec-fitments")
        {
            __mainWindow.showSpecHistory = false;
            __mainWindow.ResetSpecHistoryState(clearFetchedRows: false);
            // The fitment header uses the selected vehicle's display name, or "Vehicle" when no
            // vehicle is selected.
            __mainWindow.OpenSpecsModal(__mainWindow.selectedVehicle?.DisplayName ?? "Vehicle", ProductNavigationPolicy.CompactJoin(__mainWindow.selectedVehicle?.Plate, __mainWindow.selectedVehicle?.Vin), card.Id);
            await __mainWindow.WithSpecDetailLoadingAsync(() => __mainWindow.LoadSpecFitmentsIntoModalAsync());
        }
        else if (card.Id is "spec-service-map" or "spec-chassis-map")
        {
            __mainWindow.showSpecHistory = false;
            __mainWindow.ResetSpecHistoryState(clearFetchedRows: false);
            __mainWindow.OpenSpecsModal(__mainWindow.SpecHeaderTitle, __mainWindow.SpecHeaderSubtitle, card.Id);
            // The chassis card requests kind "chassis"; the service map card requests "engine".
            await __mainWindow.WithSpecDetailLoadingAsync(() => __mainWindow.LoadSpecDiagramIntoModalAsync(card.Id == "spec-chassis-map" ? "chassis" : "engine"));
        }
        else if (card.Id == "spec-history")
        {
            // No reset happens here, because the history loader resets the history state and opens
            // its own content.
            await __mainWindow.WithSpecDetailLoadingAsync(() => __mainWindow.LoadSpecHistoryIntoModalAsync());
        }
        else if (__mainWindow.currentSpecSections.TryGetValue(card.Id, out var rows) && rows.Count > 0)
        {
            __mainWindow.showSpecHistory = false;
            __mainWindow.ResetSpecHistoryState(clearFetchedRows: false);
            __mainWindow.SetSpecModalContent(card.Id, card.Title, ProductNavigationPolicy.CompactJoin(card.Subtitle, card.Meta));
        }
        else
        {
            __mainWindow.showSpecHistory = false;
            __mainWindow.ResetSpecHistoryState(clearFetchedRows: false);
            __mainWindow.SetSpecModalContent(card.Id, card.Title, ProductNavigationPolicy.CompactJoin(card.Subtitle, card.Meta));
        }
    }

    /// <summary>
    /// Sets the loading flag and refreshes the shell before running the action. The finally block
    /// clears the flag even when the action throws, and the exception still reaches the caller.
    /// </summary>
    internal static async Task WithSpecDetailLoadingAsync(this MainWindow __mainWindow, Func<Task> action)
    {
        __mainWindow.isSpecDetailLoading = true;
        __mainWindow.OnPropertyChanged(nameof(MainWindow.SpecDetailLoadingVisibility));
        ShellPresentationController.RefreshShell(__mainWindow, invalidateLayout: true);
        try
        {
            await action();
        }
        finally
        {
            __mainWindow.isSpecDetailLoading = false;
            __mainWindow.OnPropertyChanged(nameof(MainWindow.SpecDetailLoadingVisibility));
            ShellPresentationController.RefreshShell(__mainWindow, invalidateLayout: true);
        }
    }

    /// <summary>
    /// Opens the history view for the selected vehicle, fetches its lines and shows the order list.
    /// Without a selected vehicle only the subtitle changes. On failure the view stays empty and
    /// the subtitle is replaced with the error message.
    /// </summary>
    internal static async Task LoadSpecHistoryIntoModalAsync(this MainWindow __mainWindow)
    {
        if (__mainWindow.selectedVehicle is null)
        {
            __mainWindow.SpecContentSubtitle = "No vehicle selected.";
            return;
        }

        __mainWindow.SetSpecModalContent("spec-history", "Vehicle History", ProductNavigationPolicy.CompactJoin(__mainWindow.selectedVehicle.DisplayName, __mainWindow.selectedVehicle.Plate, __mainWindow.selectedVehicle.Vin));
        __mainWindow.SpecImageSource = null;
        __mainWindow.showSpecHistory = true;
        __mainWindow.SpecDetailRows.Clear();
        // Earlier lines are cleared before the fetch, so the previous vehicle's history is not
        // shown while the request runs.
        __mainWindow.ResetSpecHistoryState(clearFetchedRows: true);
        __mainWindow.showSpecHistory = true;
        __mainWindow.RefreshSpecHistoryPresentation();

        try
        {
            // Show only the selected customer's vehicle events. The client never infers another
            // customer from a vehicle search result; fail closed to no history if identity is absent.
            var rows = await __mainWindow.api.GetVehicleHistoryAsync(
                __mainWindow.selectedVehicle.Id,
                __mainWindow.lifetime.Token,
                MainWindow.HasServerCustomer(__mainWindow.selectedCustomer)
                    ? __mainWindow.selectedCustomer.Id
                    : null);
            __mainWindow.LoadSpecHistoryRows(rows);
            // An empty result replaces the title and subtitle set by ShowSpecHistoryOrders with
            // the no-records wording.
            if (__mainWindow.currentSpecHistoryLines.Count == 0)
            {
                __mainWindow.specHistoryModeTitle = "No completed orders";
                __mainWindow.specHistoryModeSubtitle = "No completed service records were found for this vehicle.";
                __mainWindow.RefreshSpecHistoryPresentation();
            }
            // The card list stays visible only when there are cards to show.
            __mainWindow.showSpecCards = __mainWindow.currentSpecCards.Count > 0;
        }
        catch (Exception ex)
        {
            __mainWindow.SpecContentSubtitle = "History unavailable: " + ex.Message;
        }
    }

    /// <summary>
    /// Returns the history view to its default: order view, filter panel closed, and the "All
    /// categories" and "All items" selections. The display collections are always cleared; the
    /// fetched lines in currentSpecHistoryLines are cleared only when clearFetchedRows is true.
    /// </summary>
    internal static void ResetSpecHistoryState(this MainWindow __mainWindow, bool clearFetchedRows)
    {
        __mainWindow.showSpecHistoryLineRows = false;
        __mainWindow.showSpecHistoryFilterPanel = false;
        __mainWindow.specHistoryModeTitle = "Completed orders";
        __mainWindow.specHistoryModeSubtitle = "Double-click an order to view invoice lines.";
        __mainWindow.selectedSpecHistoryFilterCategory = "All categories";
        __mainWindow.selectedSpecHistoryFilterItem = "All items";
        if (clearFetchedRows)
        {
            __mainWindow.currentSpecHistoryLines.Clear();
        }
        __mainWindow.SpecHistoryOrderRows.Clear();
        __mainWindow.SpecHistoryRows.Clear();
        __mainWindow.SpecHistoryFilterCategories.Clear();
        __mainWindow.SpecHistoryFilterItems.Clear();
        __mainWindow.RefreshSpecHistoryPresentation();
    }

    /// <summary>
    /// The fetched lines are replaced before the filters are rebuilt from them, and the order list
    /// is shown last, so the list is filtered with the rebuilt selections.
    /// </summary>
    internal static void LoadSpecHistoryRows(this MainWindow __mainWindow, IEnumerable<VehicleHistoryLine> rows)
    {
        __mainWindow.currentSpecHistoryLines.Clear();
        __mainWindow.currentSpecHistoryLines.AddRange(rows);
        __mainWindow.RebuildSpecHistoryFilters();
        __mainWindow.ShowSpecHistoryOrders();
    }

    /// <summary>
    /// ApplySpecHistoryFilter then sets the final title and subtitle, depending on whether a filter
    /// is active.
    /// </summary>
    internal static void ShowSpecHistoryOrders(this MainWindow __mainWindow)
    {
        __mainWindow.showSpecHistoryLineRows = false;
        __mainWindow.specHistoryModeTitle = "Completed orders";
        __mainWindow.specHistoryModeSubtitle = "Double-click an order to view invoice lines. Use the item filter to narrow this vehicle history.";
        __mainWindow.ApplySpecHistoryFilter();
        __mainWindow.RefreshSpecHistoryPresentation();
    }

    /// <summary>
    /// Lists every fetched line regardless of any filter, newest date first and then by invoice
    /// number descending. Dates that cannot be parsed become DateTime.MinValue and sort last.
    /// </summary>
    internal static void ShowSpecHistoryAllItems(this MainWindow __mainWindow)
    {
        __mainWindow.showSpecHistoryLineRows = true;
        __mainWindow.showSpecHistoryFilterPanel = false;
        __mainWindow.specHistoryModeTitle = "All service items";
        __mainWindow.specHistoryModeSubtitle = "Every saved item line for this vehicle, newest order first.";
        __mainWindow.SpecHistoryRows.Clear();
        foreach (var line in __mainWindow.currentSpecHistoryLines.OrderByDescending(line => ParseSpecHistoryDate(line.Date)).ThenByDescending(line => line.InvoiceNumber))
        {
            __mainWindow.SpecHistoryRows.Add(line);
        }
        __mainWindow.RefreshSpecHistoryPresentation();
    }

    /// <summary>
    /// Flips the panel and always returns to the order view with the filter applied again.
    /// </summary>
    internal static void ToggleSpecHistoryFilter(this MainWindow __mainWindow)
    {
        __mainWindow.showSpecHistoryFilterPanel = !__mainWindow.showSpecHistoryFilterPanel;
        __mainWindow.showSpecHistoryLineRows = false;
        __mainWindow.ApplySpecHistoryFilter();
        __mainWindow.RefreshSpecHistoryPresentation();
    }

    /// <summary>
    /// The items are rebuilt for "All categories" before filtering, so the item list matches the
    /// reset category.
    /// </summary>
    internal static void ClearSpecHistoryFilter(this MainWindow __mainWindow)
    {
        __mainWindow.selectedSpecHistoryFilterCategory = "All categories";
        __mainWindow.selectedSpecHistoryFilterItem = "All items";
        __mainWindow.RebuildSpecHistoryFilterItems();
        __mainWindow.ApplySpecHistoryFilter();
        __mainWindow.RefreshSpecHistoryPresentation();
    }

    /// <summary>
    /// Shows the lines of one order; the subtitle is built from the invoice number, date and amount
    /// text.
    /// </summary>
    internal static void ShowSpecHistoryOrderLines(this MainWindow __mainWindow, VehicleHistoryOrderRow order)
    {
        __mainWindow.showSpecHistoryLineRows = true;
        __mainWindow.showSpecHistoryFilterPanel = false;
        __mainWindow.specHistoryModeTitle = "Order line items";
        __mainWindow.specHistoryModeSubtitle = ProductNavigationPolicy.CompactJoin(order.InvoiceNumber, order.Date, order.AmountText);
        __mainWindow.SpecHistoryRows.Clear();
        foreach (var line in order.Lines)
        {
            __mainWindow.SpecHistoryRows.Add(line);
        }
        __mainWindow.RefreshSpecHistoryPresentation();
    }

    /// <summary>
    /// Acts only when the sender is a DataGrid whose selected item is an order row; other
    /// double-clicks are ignored.
    /// </summary>
    internal static void SpecHistoryOrdersGrid_MouseDoubleClick(this MainWindow __mainWindow, object sender, MouseButtonEventArgs e)
    {
        if (sender is DataGrid grid && grid.SelectedItem is VehicleHistoryOrderRow order)
        {
            ShowSpecHistoryOrderLines(__mainWindow, order);
        }
    }

    /// <summary>
    /// Categories are rebuilt first, because the item list depends on the selected category.
    /// </summary>
    internal static void RebuildSpecHistoryFilters(this MainWindow __mainWindow)
    {
        __mainWindow.SpecHistoryFilterCategories.Clear();
        foreach (var category in VehicleHistoryPresentation.BuildCategories(__mainWindow.currentSpecHistoryLines))
        {
            __mainWindow.SpecHistoryFilterCategories.Add(category);
        }

        __mainWindow.RebuildSpecHistoryFilterItems();
    }

    /// <summary>
    /// When the selected item is missing from the rebuilt list (compared ignoring case), the
    /// selection falls back to "All items"; for example, after switching to a category whose lines
    /// never include the previously chosen item.
    /// </summary>
    internal static void RebuildSpecHistoryFilterItems(this MainWindow __mainWindow)
    {
        __mainWindow.SpecHistoryFilterItems.Clear();
        foreach (var item in VehicleHistoryPresentation.BuildItems(__mainWindow.currentSpecHistoryLines, __mainWindow.selectedSpecHistoryFilterCategory))
        {
            __mainWindow.SpecHistoryFilterItems.Add(item);
        }

        if (!__mainWindow.SpecHistoryFilterItems.Any(item => string.Equals(item, __mainWindow.selectedSpecHistoryFilterItem, StringComparison.OrdinalIgnoreCase)))
        {
            __mainWindow.selectedSpecHistoryFilterItem = "All items";
        }
    }

    /// <summary>
    /// Rebuilds the order rows from the fetched lines using the current category and item, then
    /// chooses filtered or unfiltered wording for the title.
    /// </summary>
    internal static void ApplySpecHistoryFilter(this MainWindow __mainWindow)
    {
        __mainWindow.SpecHistoryOrderRows.Clear();
        foreach (var order in VehicleHistoryPresentation.FilterOrdersByItem(
                     __mainWindow.currentSpecHistoryLines,
                     __mainWindow.selectedSpecHistoryFilterCategory,
                     __mainWindow.selectedSpecHistoryFilterItem))
        {
            __mainWindow.SpecHistoryOrderRows.Add(order);
        }

        if (__mainWindow.HasActiveSpecHistoryFilter())
        {
            __mainWindow.specHistoryModeTitle = "Filtered orders";
            __mainWindow.specHistoryModeSubtitle = $"Showing orders with {__mainWindow.selectedSpecHistoryFilterItem} in {__mainWindow.selectedSpecHistoryFilterCategory}. Double-click an order to view invoice lines.";
        }
        else
        {
            __mainWindow.specHistoryModeTitle = "Completed orders";
            __mainWindow.specHistoryModeSubtitle = "Double-click an order to view invoice lines. Use the item filter to narrow this vehicle history.";
        }
    }

    /// <summary>
    /// A filter is active when either selection differs from its "All" label, ignoring case.
    /// </summary>
    internal static bool HasActiveSpecHistoryFilter(this MainWindow __mainWindow)
    {
        return !string.Equals(__mainWindow.selectedSpecHistoryFilterCategory, "All categories", StringComparison.OrdinalIgnoreCase)
            || !string.Equals(__mainWindow.selectedSpecHistoryFilterItem, "All items", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Tries the current culture first, then the invariant culture, and assumes local time; for
    /// example, "not a date" gives DateTime.MinValue.
    /// </summary>
    internal static DateTime ParseSpecHistoryDate(string value)
    {
        return DateTime.TryParse(value, CultureInfo.CurrentCulture, DateTimeStyles.AssumeLocal, out var parsed) ||
               DateTime.TryParse(value, CultureInfo.InvariantCulture, DateTimeStyles.AssumeLocal, out parsed)
            ? parsed
            : DateTime.MinValue;
    }

    /// <summary>
    /// Raises notifications for every history property and asks the four commands to re-evaluate
    /// CanExecute; a command that is not a RelayCommand is skipped by the cast.
    /// </summary>
    internal static void RefreshSpecHistoryPresentation(this MainWindow __mainWindow)
    {
        __mainWindow.OnPropertyChanged(nameof(MainWindow.SpecHistoryModeTitle));
        __mainWindow.OnPropertyChanged(nameof(MainWindow.SpecHistoryModeSubtitle));
        __mainWindow.OnPropertyChanged(nameof(MainWindow.SpecHistoryOrdersVisibility));
        __mainWindow.OnPropertyChanged(nameof(MainWindow.SpecHistoryLinesVisibility));
        __mainWindow.OnPropertyChanged(nameof(MainWindow.SpecHistoryBackVisibility));
        __mainWindow.OnPropertyChanged(nameof(MainWindow.SpecHistoryOrderToolbarVisibility));
        __mainWindow.OnPropertyChanged(nameof(MainWindow.SpecHistoryFilterPanelVisibility));
        __mainWindow.OnPropertyChanged(nameof(MainWindow.SpecHistoryOrderRows));
        __mainWindow.OnPropertyChanged(nameof(MainWindow.SpecHistoryRows));
        __mainWindow.OnPropertyChanged(nameof(MainWindow.SpecHistoryFilterCategories));
        __mainWindow.OnPropertyChanged(nameof(MainWindow.SpecHistoryFilterItems));
        __mainWindow.OnPropertyChanged(nameof(MainWindow.SelectedSpecHistoryFilterCategory));
        __mainWindow.OnPropertyChanged(nameof(MainWindow.SelectedSpecHistoryFilterItem));
        (__mainWindow.SpecHistoryBackCommand as RelayCommand)?.RaiseCanExecuteChanged();
        (__mainWindow.SpecHistoryViewAllItemsCommand as RelayCommand)?.RaiseCanExecuteChanged();
        (__mainWindow.SpecHistoryFilterOrdersCommand as RelayCommand)?.RaiseCanExecuteChanged();
        (__mainWindow.SpecHistoryClearFilterCommand as RelayCommand)?.RaiseCanExecuteChanged();
    }

    /// <summary>
    /// Fills the spec cards and sections from the catalog answer and opens the modal on the
    /// requested card.
    /// </summary>
    internal static void BuildSpecModalFromNativeSpecs(this MainWindow __mainWindow, VehicleSpecsResult specs, string activeCardId)
    {
        __mainWindow.LoadSpecCardsAndSections(specs);
        __mainWindow.OpenSpecsModal(specs.Vehicle, ProductNavigationPolicy.CompactJoin(specs.Plate, specs.Vin), activeCardId);
    }

    /// <summary>
    /// Sets the fixed modal header and the vehicle title (a blank title becomes "Vehicle"), then
    /// picks the active card. The choice is the requested id (ignoring case), else the first card,
    /// else a synthesized vehicle card that is not added to the list.
    /// </summary>
    internal static void OpenSpecsModal(this MainWindow __mainWindow, string vehicleTitle, string vehicleIdentity, string activeCardId)
    {
        __mainWindow.SpecModalEyebrow = "SPECS";
        __mainWindow.SpecModalTitle = "Vehicle Specs";
        __mainWindow.SpecModalSubtitle = "Complete local vehicle catalog and service information.";
        __mainWindow.SpecHeaderTitle = string.IsNullOrWhiteSpace(vehicleTitle) ? "Vehicle" : vehicleTitle;
        __mainWindow.SpecHeaderSubtitle = vehicleIdentity;
        __mainWindow.SpecDetailTitle = __mainWindow.SpecHeaderTitle;
        __mainWindow.SpecDetailSubtitle = __mainWindow.SpecHeaderSubtitle;

        var card = __mainWindow.currentSpecCards.FirstOrDefault(card => string.Equals(card.Id, activeCardId, StringComparison.OrdinalIgnoreCase))
                 ?? __mainWindow.currentSpecCards.FirstOrDefault()
                 ?? ProductPageController.MenuCard(__mainWindow, "spec-vehicle", "Vehicle", vehicleTitle, vehicleIdentity, __mainWindow.green, "\uE804");
        __mainWindow.SetSpecModalContent(card.Id, card.Title, ProductNavigationPolicy.CompactJoin(card.Subtitle, card.Meta));
    }

    internal static void SetSpecModalContent(this MainWindow __mainWindow, string activeCardIdValue, string title, string subtitle)
    {
        // Invalidating first makes a diagram load for the previous card fail its IsCurrent check.
        // Fitment loading is cancelled unless the fitment card is the target.
        __mainWindow.specDiagramRequestGuard.Invalidate();
        if (activeCardIdValue != "spec-fitments")
        {
            __mainWindow.specFitmentCancellation?.Cancel();
        }
        __mainWindow.activeSpecCardId = activeCardIdValue;
        __mainWindow.SpecContentEyebrow = string.IsNullOrWhiteSpace(title) ? "Specs" : title.ToUpperInvariant();
        __mainWindow.SpecContentTitle = string.IsNullOrWhiteSpace(title) ? "Vehicle" : title;
        // The subtitle, or its fallback wording, is also the text that PopulateSpecDetailRows
        // splits when the section has no rows.
        __mainWindow.SpecContentSubtitle = string.IsNullOrWhiteSpace(subtitle) ? "No additional data found for this section." : subtitle;
        __mainWindow.SpecDetailTitle = __mainWindow.SpecHeaderTitle;
        __mainWindow.SpecDetailSubtitle = __mainWindow.SpecHeaderSubtitle;
        __mainWindow.PopulateSpecDetailRows(activeCardIdValue, __mainWindow.SpecContentSubtitle);
        __mainWindow.RefreshSpecCardSelection();
        __mainWindow.OnPropertyChanged(nameof(MainWindow.SpecFitmentsVisibility));
    }

    /// <summary>
    /// Fills detail rows from the section, skipping rows whose label and value are both blank. When
    /// none remain, the fallback text is split on '/' and '|' with pieces trimmed and empty ones
    /// removed. Two or more pieces become numbered rows; for example, "5W-30 / 4.4 qt | Filter"
    /// gives Detail 1 to Detail 3, while a single piece gives no rows.
    /// </summary>
    internal static void PopulateSpecDetailRows(this MainWindow __mainWindow, string sectionId, string fallbackText)
    {
        __mainWindow.SpecDetailRows.Clear();
        if (__mainWindow.currentSpecSections.TryGetValue(sectionId, out var rows))
        {
            foreach (var row in rows.Where(row => !string.IsNullOrWhiteSpace(row.Label) || !string.IsNullOrWhiteSpace(row.Value)))
            {
                __mainWindow.SpecDetailRows.Add(row);
            }
        }

        if (__mainWindow.SpecDetailRows.Count == 0 && !string.IsNullOrWhiteSpace(fallbackText))
        {
            var pieces = fallbackText.Split(['/', '|'], StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
            if (pieces.Length > 1)
            {
                for (var i = 0; i < pieces.Length; i++)
                {
                    __mainWindow.SpecDetailRows.Add(new SpecDetailRow($"Detail {i + 1}", pieces[i]));
                }
            }
        }

        __mainWindow.OnPropertyChanged(nameof(MainWindow.SpecDetailRows));
        __mainWindow.OnPropertyChanged(nameof(MainWindow.SpecRowsVisibility));
        __mainWindow.OnPropertyChanged(nameof(MainWindow.SpecTextVisibility));
    }

    /// <summary>
    /// Replaces every card with a copy whose IsSelected matches activeSpecCardId (ignoring case),
    /// then clears and refills the list. An empty list returns early.
    /// </summary>
    internal static void RefreshSpecCardSelection(this MainWindow __mainWindow)
    {
        if (__mainWindow.currentSpecCards.Count == 0)
        {
            return;
        }

        var cloned = __mainWindow.currentSpecCards
            .Select(card => CloneSpecCard(card, string.Equals(card.Id, __mainWindow.activeSpecCardId, StringComparison.OrdinalIgnoreCase)))
            .ToList();
        __mainWindow.currentSpecCards.Clear();
        foreach (var card in cloned)
        {
            __mainWindow.currentSpecCards.Add(card);
        }
    }

    /// <summary>
    /// Copies the listed properties and takes IsSelected from the argument instead of from the
    /// source card.
    /// </summary>
    internal static ActionCard CloneSpecCard(ActionCard card, bool isSelected)
    {
        return new ActionCard
        {
            Id = card.Id,
            Title = card.Title,
            Subtitle = card.Subtitle,
            Meta = card.Meta,
            Icon = card.Icon,
            Accent = card.Accent,
            IsSelected = isSelected,
            Payload = card.Payload
        };
    }

    /// <summary>
    /// Loads a diagram image for the selected vehicle into the modal and clears any previous image
    /// first. The guard request and the vehicle captured before the await let IsCurrent reject the
    /// result once the vehicle or the active card has changed. The result passes through
    /// VehicleDiagramSafetyPolicy.Allow; a null result or empty bytes appends a not-found note to
    /// the subtitle.
    /// </summary>
    internal static async Task LoadSpecDiagramIntoModalAsync(this MainWindow __mainWindow, string kind)
    {
        __mainWindow.SpecImageSource = null;

        var vehicle = __mainWindow.selectedVehicle;
        if (vehicle is null)
        {
            return;
        }
        var request = __mainWindow.specDiagramRequestGuard.Begin();
        // The section id the active card must still match when the result arrives.
        var section = kind == "chassis" ? "spec-chassis-map" : "spec-service-map";

        try
        {
            var diagram = VehicleDiagramSafetyPolicy.Allow(await __mainWindow.api.GetVehicleDiagramAsync(
                vehicle.Id,
                kind,
                __mainWindow.lifetime.Token,
                vehicle));
            if (!__mainWindow.specDiagramRequestGuard.IsCurrent(request, vehicle, __mainWindow.selectedVehicle, section, __mainWindow.activeSpecCardId))
            {
                return;
            }

            if (diagram is null || diagram.ImageBytes.Length == 0)
            {
                __mainWindow.SpecImageSource = null;
                __mainWindow.SpecContentSubtitle = ProductNavigationPolicy.CompactJoin(__mainWindow.SpecContentSubtitle, "Diagram image was not found for this vehicle.");
                return;
            }

            __mainWindow.SpecContentTitle = kind == "chassis" ? "Chassis Map" : "Service Map";
            __mainWindow.SpecContentEyebrow = __mainWindow.SpecContentTitle.ToUpperInvariant();
            __mainWindow.SpecContentSubtitle = ProductNavigationPolicy.CompactJoin(diagram.Title, diagram.Code);
            __mainWindow.SpecImageSource = ImageSourceFromBytes(diagram.ImageBytes);
        }
        catch (Exception ex)
        {
            // A stale failure is dropped, so it cannot overwrite the subtitle of the card that is
            // now shown.
            if (!__mainWindow.specDiagramRequestGuard.IsCurrent(request, vehicle, __mainWindow.selectedVehicle, section, __mainWindow.activeSpecCardId))
            {
                return;
            }

            __mainWindow.SpecImageSource = null;
            __mainWindow.SpecContentSubtitle = ProductNavigationPolicy.CompactJoin(__mainWindow.SpecContentSubtitle, "Diagram unavailable: " + ex.Message);
        }
    }

    /// <summary>
    /// Decodes the bytes into a frozen bitmap. The OnLoad cache option makes the image read the
    /// whole stream during EndInit, so the MemoryStream can be disposed at return; Freeze makes the
    /// image immutable and usable from other threads.
    /// </summary>
    internal static System.Windows.Media.ImageSource ImageSourceFromBytes(byte[] bytes)
    {
        using var stream = new MemoryStream(bytes);
        var image = new BitmapImage();
        image.BeginInit();
        image.CacheOption = BitmapCacheOption.OnLoad;
        image.StreamSource = stream;
        image.EndInit();
        image.Freeze();
        return image;
    }

    /// <summary>
    /// Opens the current image in a modal viewer owned by the main window, and does nothing when
    /// there is no image. ShowDialog blocks until the viewer closes.
    /// </summary>
    internal static void OpenSpecDiagramViewer(MainWindow mainWindow)
    {
        if (mainWindow.SpecImageSource is null)
        {
            return;
        }

        var viewer = new VehicleDiagramViewerWindow(mainWindow.SpecImageSource, mainWindow.SpecContentTitle)
        {
            Owner = mainWindow
        };
        viewer.ShowDialog();
    }

    /// <summary>
    /// Tears down the modal: it invalidates the diagram guard, cancels fitment loading, clears the
    /// history (including fetched lines), the detail rows, the sections and the header text, and
    /// then refreshes the shell.
    /// </summary>
    internal static void CloseSpecModal(this MainWindow __mainWindow)
    {
        __mainWindow.specDiagramRequestGuard.Invalidate();
        __mainWindow.specFitmentCancellation?.Cancel();
        __mainWindow.SpecFitmentGroups.Clear();
        __mainWindow.SpecImageSource = null;
        __mainWindow.showSpecCards = false;
        __mainWindow.showSpecHistory = false;
        __mainWindow.isSpecDetailLoading = false;
        __mainWindow.ResetSpecHistoryState(clearFetchedRows: true);
        __mainWindow.SpecDetailRows.Clear();
        __mainWindow.currentSpecSections.Clear();
        __mainWindow.SpecHeaderTitle = "";
        __mainWindow.SpecHeaderSubtitle = "";
        __mainWindow.SpecContentEyebrow = "";
        __mainWindow.SpecContentTitle = "";
        __mainWindow.SpecContentSubtitle = "";
        __mainWindow.SpecDetailTitle = "";
        __mainWindow.SpecDetailSubtitle = "";
        ShellPresentationController.RefreshShell(__mainWindow, invalidateLayout: true);
    }
}
