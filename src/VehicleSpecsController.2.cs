/*
 * Loads vehicle specs from the api and turns them into spec cards, detail sections, oil-spec state
 * for the invoice, a vehicle history view and diagram images. Every method is an extension on
 * MainWindow and reads and writes its fields directly. Oil-spec and filter loads take a number
 * from an Interlocked counter before they await and apply results only while that number and the
 * selected vehicle or preview bay are unchanged, so late responses are dropped.
 * BeginVehicleOilSpecContextTransition clears old oil values before
 * LoadSelectedVehicleOilSpecsAsync applies new ones through ApplyVehicleOilSpecs. The history
 * views and the spec modal are rebuilt from cached collections, and each change ends by raising
 * property notifications.
 */
using System.Globalization;
using System.IO;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace MelreVo;

internal static class VehicleSpecsController
{
    /// <summary>
    /// Both the fetch and the rebuild run inside the WithBusyAsync callback under the "Loading
    /// vehicle specs" label; RefreshShell runs only after WithBusyAsync has returned.
    /// </summary>
    internal static async Task LoadVehicleSpecsAsync(this MainWindow __mainWindow, int vehicleId)
    {
        await __mainWindow.WithBusyAsync(
            "Loading vehicle specs",
            async () =>
            {
                VehicleSpecsResult specs = await __mainWindow.api.GetVehicleSpecsAsync(vehicleId, __mainWindow.lifetime.Token);
                __mainWindow.LoadSpecCardsAndSections(specs);
            });
        __mainWindow.RefreshShell();
    }

    /// <summary>
    /// Server cards and sections come first. Fallback vehicle and oil sections are built only for
    /// keys the server did not supply, so server data always wins over the local fallbacks.
    /// </summary>
    internal static void LoadSpecCardsAndSections(this MainWindow __mainWindow, VehicleSpecsResult specs)
    {
        __mainWindow.currentSpecCards.Clear();
        foreach (ActionCard card in specs.Cards)
        {
            __mainWindow.currentSpecCards.Add(card);
        }

        // The id match ignores case, so a server card with id "Spec-Vehicle" also suppresses the
        // inserted card. When a card is inserted it goes to index 0, ahead of all server cards.
        if (!__mainWindow.currentSpecCards.Any(card => string.Equals(card.Id, "spec-vehicle", StringComparison.OrdinalIgnoreCase)))
        {
            __mainWindow.currentSpecCards.Insert(
                0,
                __mainWindow.MenuCard(
                    "spec-vehicle",
                    "Vehicle",
                    specs.Vehicle,
                    ProductNavigationPolicy.CompactJoin(specs.Plate, specs.Vin),
                    __mainWindow.green,
                    "\uE804"));
        }

        // These three cards are appended after all server cards on every call, so they always sit
        // at the end of the card list.
        __mainWindow.currentSpecCards.Add(__mainWindow.MenuCard("spec-history", "Vehicle History", "Date, item, invoice, and amount.", "History", __mainWindow.green, "\uE81C"));
        __mainWindow.currentSpecCards.Add(__mainWindow.MenuCard("spec-service-map", "Service Map", "Engine bay and service points.", "Diagram", __mainWindow.orange, "\uE9D9"));
        __mainWindow.currentSpecCards.Add(__mainWindow.MenuCard("spec-chassis-map", "Chassis Map", "Underbody and chassis reference.", "Diagram", __mainWindow.purple, "\uE804"));

        // The indexer assignment means a key that repeats in specs.Sections replaces the earlier
        // entry instead of throwing, as Add would.
        __mainWindow.currentSpecSections.Clear();
        foreach (KeyValuePair<string, IReadOnlyList<SpecDetailRow>> section in specs.Sections)
        {
            __mainWindow.currentSpecSections[section.Key] = section.Value;
        }

        if (!__mainWindow.currentSpecSections.ContainsKey("spec-vehicle"))
        {
            __mainWindow.currentSpecSections["spec-vehicle"] = new[]
            {
                new SpecDetailRow("Vehicle", specs.Vehicle, ""),
                new SpecDetailRow("Plate", specs.Plate, ""),
                new SpecDetailRow("VIN", specs.Vin, ""),
                new SpecDetailRow("Customer", specs.CustomerName, "")
            };
        }

        if (!__mainWindow.currentSpecSections.ContainsKey("spec-oil"))
        {
            // Multiple viscosities join into one value; for example ["0W-20", "5W-30"] becomes
            // "0W-20, 5W-30". An empty list shows "Not found".
            var oilRows = new List<SpecDetailRow>
            {
                new(
                    "Viscosity",
                    specs.OilViscosities.Count > 0 ? string.Join(", ", specs.OilViscosities) : "Not found",
                    "")
            };
            // OilCapacityIncludesFilter has three states. true gives "Capacity (with filter)" plus
            // a note, false gives "Capacity (without filter)", and null gives plain "Capacity".
            // The "0.#" format shows 4.5 as "4.5 qt" and 5.0 as "5 qt".
            oilRows.Add(new SpecDetailRow(
                specs.OilCapacityIncludesFilter == true
                    ? "Capacity (with filter)"
                    : specs.OilCapacityIncludesFilter == false
                        ? "Capacity (without filter)"
                        : "Capacity",
                specs.OilCapacityQuarts is null ? "Not found" : $"{specs.OilCapacityQuarts:0.#} qt",
                specs.OilCapacityIncludesFilter == true
                    ? "Catalog total includes the oil filter."
                    : ""));
            // A null allowance is reported as unavailable, with a note that none was estimated,
            // instead of showing a number.
            oilRows.Add(new SpecDetailRow(
                "Filter Allowance",
                specs.OilFilterAllowanceQuarts is null ? "Not separately available" : $"{specs.OilFilterAllowanceQuarts:0.#} qt",
                specs.OilFilterAllowanceQuarts is null ? "No estimate was invented." : "Calculated from matching catalog totals with and without the filter."));

            __mainWindow.currentSpecSections["spec-oil"] = oilRows;
        }

        // This runs only after both the cards and the sections have been rebuilt.
        __mainWindow.RefreshSpecFitmentFluidRows();

        // The modal returns to the card grid. The image is cleared, loading is turned off, history
        // is hidden, and the fetched history lines and detail rows are emptied.
        __mainWindow.SpecImageSource = null;
        __mainWindow.isSpecDetailLoading = false;
        __mainWindow.showSpecHistory = false;
        __mainWindow.showSpecCards = true;
        __mainWindow.ResetSpecHistoryState(clearFetchedRows: true);
        __mainWindow.SpecDetailRows.Clear();
    }

    /// <summary>
    /// Serves two callers. The selected-vehicle path runs when autoDataPreviewBay is null, and the
    /// preview path runs when a bay is given. fitmentLoadingGeneration is passed back to
    /// ReleaseVehicleFitmentLoadingLock on the early returns and in the finally block.
    /// </summary>
    internal static async Task LoadSelectedVehicleOilSpecsAsync(
        this MainWindow __mainWindow,
        int vehicleId,
        long fitmentLoadingGeneration = 0,
        int? autoDataPreviewBay = null)
    {
        // On the selected-vehicle path the load is skipped when the user has already moved to
        // another vehicle. The preview path is checked later by IsVehicleOilSpecsRequestCurrent
        // against the preview fields.
        if (autoDataPreviewBay is null && __mainWindow.selectedVehicle?.Id != vehicleId)
        {
            FileLogger.Info($"Skipped vehicle oil-spec load before request. RequestedVehicle={vehicleId}; CurrentVehicle={__mainWindow.selectedVehicle?.Id ?? 0}.");
            OneScreenVehicleIdentityController.ReleaseVehicleFitmentLoadingLock(__mainWindow, fitmentLoadingGeneration);
            return;
        }

        // With an active order and a blank engine, the method tries to resolve the engine first
        // without autosave. That await can let the selection or the order change, so both are
        // checked again and the load is abandoned if either moved.
        if (autoDataPreviewBay is null)
        {
            VehicleSummary? requestedVehicle = __mainWindow.selectedVehicle;
            if (requestedVehicle is not null && requestedVehicle.Id == vehicleId && __mainWindow.activeOrderId is int orderId)
            {
                if (string.IsNullOrWhiteSpace(requestedVehicle.Engine))
                {
                    await __mainWindow.TryResolveMissingSelectedVehicleEngineAsync(requestedVehicle, orderId, autosaveSuccessfulLookup: false);
                    if (__mainWindow.selectedVehicle?.Id != vehicleId || __mainWindow.activeOrderId != orderId)
                    {
                        OneScreenVehicleIdentityController.ReleaseVehicleFitmentLoadingLock(__mainWindow, fitmentLoadingGeneration);
                        return;
                    }
                }
            }
        }

        // The captured number marks this request, and any later increment makes it stale. A
        // context transition increments the counter itself, so the number is taken again after it.
        // Worked example: the counter is at 7, this line makes it 8, the transition makes it 9,
        // and the second increment gives 10, which is the value kept.
        long requestGeneration = Interlocked.Increment(ref __mainWindow.vehicleOilSpecsRequestGeneration);
        if (autoDataPreviewBay is null && __mainWindow.selectedVehicle?.Id == vehicleId)
        {
            // The loading id already equals vehicleId when a transition for this vehicle has run,
            // because the transition sets it. The old values are then already cleared, so the
            // transition is not repeated.
            if (__mainWindow.vehicleOilSpecsLoadingVehicleId != vehicleId)
            {
                __mainWindow.BeginVehicleOilSpecContextTransition(vehicleId, preserveInvoiceSelection: true);
                requestGeneration = Interlocked.Increment(ref __mainWindow.vehicleOilSpecsRequestGeneration);
            }

            __mainWindow.SetInvoiceOilSpecsFetching(true);
        }

        if (autoDataPreviewBay is null && __mainWindow.selectedVehicle?.Id == vehicleId)
        {
            // The fitment state is set to Loading only on the selected-vehicle path and only while
            // that vehicle is still selected.
            __mainWindow.SetOneScreenVehicleFitmentState(MainWindow.OneScreenVehicleFitmentState.Loading, __mainWindow.selectedVehicle);
        }

        try
        {
            VehicleSpecsResult specs = await __mainWindow.api.GetVehicleSpecsAsync(vehicleId, __mainWindow.lifetime.Token);
            // A stale result is dropped without touching any state. The finally block below still
            // runs and releases the lock.
            if (!__mainWindow.IsVehicleOilSpecsRequestCurrent(requestGeneration, vehicleId, autoDataPreviewBay))
            {
                FileLogger.Info($"Ignored stale vehicle oil specs. RequestedVehicle={vehicleId}; CurrentVehicle={__mainWindow.selectedVehicle?.Id ?? 0}; PreviewBay={autoDataPreviewBay ?? 0}.");
                return;
            }

            // Both paths apply the specs. Only the selected-vehicle path records which vehicle the
            // specs belong to and sets the fitment state.
            __mainWindow.ApplyVehicleOilSpecs(specs);
            if (autoDataPreviewBay is null && __mainWindow.selectedVehicle?.Id == vehicleId)
            {
                __mainWindow.vehicleOilSpecsVehicleId = vehicleId;
                __mainWindow.vehicleOilSpecsLoadingVehicleId = 0;
                FileLogger.Info($"Applied current vehicle oil specs. VehicleId={vehicleId}; Viscosities={string.Join(',', __mainWindow.matchedOilViscosities)}; Capacity={__mainWindow.selectedQuarts:0.##}.");
                // The state is Ready when there are part fitments, a capacity above zero, or at
                // least one viscosity, and NoData otherwise. The cast converts by the enum's
                // numeric value, so the two enum types must keep matching values.
                VehicleFitmentState fitmentState = specs.HasPartFitments || __mainWindow.selectedQuarts > 0m || __mainWindow.matchedOilViscosities.Count > 0
                    ? VehicleFitmentState.Ready
                    : VehicleFitmentState.NoData;
                __mainWindow.SetOneScreenVehicleFitmentState((MainWindow.OneScreenVehicleFitmentState)fitmentState, __mainWindow.selectedVehicle);
                // The returned task is discarded. LoadPreferredOilFilterRecommendationAsync
                // catches failures of its api call in its own try block.
                _ = __mainWindow.LoadPreferredOilFilterRecommendationAsync(vehicleId);
            }

            __mainWindow.NotifyVehicleOilSpecBindings();
            // This is also fire-and-forget. WarmVehicleServiceSnapshotInBackgroundAsync logs its
            // own failures.
            _ = __mainWindow.WarmVehicleServiceSnapshotInBackgroundAsync(vehicleId);
        }
        catch (Exception ex)
        {
            // An error from a superseded request returns here, so it cannot wipe the oil values
            // that a newer request has loaded.
            if (!__mainWindow.IsVehicleOilSpecsRequestCurrent(requestGeneration, vehicleId, autoDataPreviewBay))
            {
                FileLogger.Info($"Ignored stale vehicle oil-spec failure. RequestedVehicle={vehicleId}; PreviewBay={autoDataPreviewBay ?? 0}.");
                return;
            }

            // Only the applied oil values are reset here. The viscosity product list and the
            // invoice viscosity and oil-type selection are left as they were.
            __mainWindow.matchedOilViscosities.Clear();
            __mainWindow.selectedQuarts = 0m;
            __mainWindow.selectedOilCapacityFromVehicleCatalog = false;
            __mainWindow.selectedOilCapacityWithoutFilterQuarts = null;
            __mainWindow.selectedOilFilterAllowanceQuarts = null;
            __mainWindow.selectedOilCapacityIncludesFilter = null;
            if (autoDataPreviewBay is null && __mainWindow.selectedVehicle?.Id == vehicleId)
            {
                __mainWindow.vehicleOilSpecsVehicleId = 0;
                __mainWindow.vehicleOilSpecsLoadingVehicleId = 0;
                __mainWindow.SetOneScreenVehicleFitmentState(MainWindow.OneScreenVehicleFitmentState.Unavailable, __mainWindow.selectedVehicle);
            }
            __mainWindow.FooterRight = $"Vehicle oil specs not found: {ex.Message}";
        }
        finally
        {
            // Only the current request turns the fetching indicator off and starts the prefetch; a
            // stale request leaves both to the newer one. A capacity of zero is passed to the
            // prefetch as null.
            if (__mainWindow.IsVehicleOilSpecsRequestCurrent(requestGeneration, vehicleId, autoDataPreviewBay))
            {
                if (autoDataPreviewBay is null)
                {
                    __mainWindow.SetInvoiceOilSpecsFetching(false);
                }
                __mainWindow.prefetch.PrefetchVehicleServiceFlow(vehicleId, __mainWindow.selectedQuarts > 0m ? __mainWindow.selectedQuarts : null, __mainWindow.matchedOilViscosities, __mainWindow.lifetime.Token);

                if (autoDataPreviewBay is not null)
                {
                    __mainWindow.RefreshAutoDataPreviewServiceMenuForVehicleSpecsLoaded();
                }

            }

            // The lock is released whether or not the request was current.
            OneScreenVehicleIdentityController.ReleaseVehicleFitmentLoadingLock(__mainWindow, fitmentLoadingGeneration);
        }
    }

    /// <summary>
    /// Task.Run starts the api call on a thread-pool thread. Cancellation is swallowed silently
    /// only when the window's lifetime token was cancelled. Any other exception is logged as a
    /// warning, so the task discarded by the caller never ends faulted.
    /// </summary>
    internal static async Task WarmVehicleServiceSnapshotInBackgroundAsync(this MainWindow __mainWindow, int vehicleId)
    {
        try
        {
            await Task.Run(
                () => __mainWindow.api.WarmVehicleServiceSnapshotAsync(vehicleId, __mainWindow.lifetime.Token),
                __mainWindow.lifetime.Token);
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
    /// When vehicleId is not positive or is not the selected vehicle, the current context number is
    /// returned and nothing changes. Otherwise both counters are bumped, the vehicle is marked as
    /// loading, and all previous oil values are cleared. The returned number is the one
    /// FailVehicleOilSpecContextIfCurrent expects.
    /// </summary>
    internal static long BeginVehicleOilSpecContextTransition(this MainWindow __mainWindow, int vehicleId, bool preserveInvoiceSelection)
    {
        if (vehicleId <= 0 || __mainWindow.selectedVehicle?.Id != vehicleId)
        {
            return Interlocked.Read(ref __mainWindow.vehicleOilSpecsContextGeneration);
        }

        long contextGeneration = Interlocked.Increment(ref __mainWindow.vehicleOilSpecsContextGeneration);
        // This makes any LoadSelectedVehicleOilSpecsAsync call that is already awaiting its fetch
        // fail IsVehicleOilSpecsRequestCurrent, so its result is not applied over the cleared
        // state.
        Interlocked.Increment(ref __mainWindow.vehicleOilSpecsRequestGeneration);
        __mainWindow.vehicleOilSpecsVehicleId = 0;
        __mainWindow.vehicleOilSpecsLoadingVehicleId = vehicleId;
        __mainWindow.matchedOilViscosities.Clear();
        __mainWindow.oilViscosityProducts.Clear();
        __mainWindow.selectedQuarts = 0m;
        __mainWindow.selectedOilCapacityFromVehicleCatalog = false;
        __mainWindow.selectedOilCapacityWithoutFilterQuarts = null;
        __mainWindow.selectedOilFilterAllowanceQuarts = null;
        __mainWindow.selectedOilCapacityIncludesFilter = null;
        __mainWindow.selectedOilChoice = null;
        __mainWindow.oilExtremeWeatherSelected = false;
        // With preserveInvoiceSelection false, the invoice choice resets to an empty viscosity and
        // the "Conventional" oil type. With true, the user's current selection is kept.
        if (!preserveInvoiceSelection)
        {
            __mainWindow.selectedViscosity = "";
            __mainWindow.selectedOilType = "Conventional";
        }

        // Clear the previous vehicle's filter recommendation immediately so its
        // brand / part number never lingers while the new vehicle's specs load.
        __mainWindow.ClearPreferredOilFilterRecommendation();
        __mainWindow.ClearManufacturerRecommendations();
        // SetInvoiceOilSpecsFetching raises the viscosity, quarts and spec text notifications
        // itself. The capacity, filter-allowance and weather properties it does not cover are
        // raised below.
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
    /// Acts only while no newer transition has run and the vehicle is still selected, so an older
    /// preload cannot mark a newer context as unavailable.
    /// </summary>
    internal static void FailVehicleOilSpecContextIfCurrent(
        this MainWindow __mainWindow,
        int vehicleId,
        long contextGeneration)
    {
        if (contextGeneration != Interlocked.Read(ref __mainWindow.vehicleOilSpecsContextGeneration)
            || __mainWindow.selectedVehicle?.Id != vehicleId)
        {
            return;
        }

        // Both vehicle ids are cleared, so this vehicle is neither marked as loaded nor as
        // loading.
        __mainWindow.vehicleOilSpecsVehicleId = 0;
        __mainWindow.vehicleOilSpecsLoadingVehicleId = 0;
        __mainWindow.ClearPreferredOilFilterRecommendation();
        __mainWindow.SetInvoiceOilSpecsFetching(false);
        __mainWindow.SetOneScreenVehicleFitmentState(MainWindow.OneScreenVehicleFitmentState.Unavailable, __mainWindow.selectedVehicle);
        FileLogger.Info(
            $"Current vehicle oil-spec preload ended before specs were requested. " +
            $"VehicleId={vehicleId}; ContextGeneration={contextGeneration}.");
    }

    /// <summary>
    /// All reuse rules live in VehicleOilSpecContextPolicy.CanReuse. This method only passes it the
    /// loaded id, the loading id, the fetching flag, the capacity and the viscosity count.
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
    /// Loads the preferred oil-filter recommendation for the selected vehicle.
    /// Best-effort: any failure simply leaves the optional panel empty rather
    /// than surfacing an error to the service workflow.
    /// </summary>
    internal static async Task LoadPreferredOilFilterRecommendationAsync(this MainWindow __mainWindow, int vehicleId)
    {
        // Nothing is fetched unless vehicleId is still the selected vehicle.
        if (__mainWindow.selectedVehicle?.Id != vehicleId)
        {
            return;
        }

        // The panel is emptied and marked as fetching before the await, so the previous vehicle's
        // filters never show while the new request runs.
        long requestGeneration = Interlocked.Increment(ref __mainWindow.preferredOilFilterRequestGeneration);
        __mainWindow.isPreferredOilFilterFetching = true;
        __mainWindow.selectedPreferredOilFilters = Array.Empty<ProductSummary>();
        __mainWindow.NotifyPreferredOilFilterBindings();

        try
        {
            // The pricing fleet account is set on the shared api object before the query. It is
            // null when no fleet account is selected.
            __mainWindow.api.SetPricingFleetAccount(__mainWindow.selectedFleetAccount?.Id);
            IReadOnlyList<ProductSummary> filters = await __mainWindow.api.GetFilterProductsAsync(
                "",
                vehicleId,
                __mainWindow.lifetime.Token,
                enrichPreferred3rdParty: false);
            // The result is applied only if no newer request or clear has bumped the counter and
            // the vehicle has not changed.
            if (requestGeneration != Interlocked.Read(ref __mainWindow.preferredOilFilterRequestGeneration)
                || __mainWindow.selectedVehicle?.Id != vehicleId)
            {
                return;
            }

            // On the failure path this line is skipped, so the list keeps the empty array set
            // before the request.
            __mainWindow.selectedPreferredOilFilters = PreferredOilFilterPresentation.Select(filters);
        }
        catch (Exception ex)
        {
            FileLogger.Info($"Preferred oil-filter recommendation unavailable for vehicle {vehicleId}: {ex.Message}");
        }
        finally
        {
            // The same check runs here so that a superseded request does not switch off the
            // fetching flag or raise bindings for the newer request.
            if (requestGeneration == Interlocked.Read(ref __mainWindow.preferredOilFilterRequestGeneration)
                && __mainWindow.selectedVehicle?.Id == vehicleId)
            {
                __mainWindow.isPreferredOilFilterFetching = false;
                __mainWindow.NotifyPreferredOilFilterBindings();
            }
        }
    }

    /// <summary>
    /// Bumping the counter makes any in-flight LoadPreferredOilFilterRecommendationAsync fail both
    /// of its generation checks, so it leaves this cleared state alone.
    /// </summary>
    internal static void ClearPreferredOilFilterRecommendation(this MainWindow __mainWindow)
    {
        Interlocked.Increment(ref __mainWindow.preferredOilFilterRequestGeneration);
        __mainWindow.isPreferredOilFilterFetching = false;
        __mainWindow.selectedPreferredOilFilters = Array.Empty<ProductSummary>();
        __mainWindow.NotifyPreferredOilFilterBindings();
    }

    /// <summary>
    /// Returning early when the value is unchanged avoids raising notifications for the three text
    /// properties when nothing changed.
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
    /// ApplyVehicleOilSpecs assigns fields directly without notifying, so this must run after it
    /// for the bound invoice properties to refresh.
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
    /// A request is current only while its number is still the latest. On the selected-vehicle path
    /// the vehicle must also still be selected. On the preview path the preview must still be shown
    /// with the same bay and vehicle. For example, a request made for bay 2 is stale once the user
    /// switches to bay 3.
    /// </summary>
    internal static bool IsVehicleOilSpecsRequestCurrent(this MainWindow __mainWindow, long requestGeneration, int vehicleId, int? autoDataPreviewBay)
    {
        if (requestGeneration != Interlocked.Read(ref __mainWindow.vehicleOilSpecsRequestGeneration))
        {
            return false;
        }

        return autoDataPreviewBay is null
            ? __mainWindow.selectedVehicle?.Id == vehicleId
            : __mainWindow.showAutoDataOneScreenPreview
                && __mainWindow.autoDataPreviewSelectedBay == autoDataPreviewBay.Value
                && __mainWindow.autoDataPreviewVehicleId == vehicleId;
    }

    /// <summary>
    /// This runs after preview specs load. It does nothing when the preview is hidden. Otherwise it
    /// may fill in the quantity, re-opens the submenu level that was showing, and raises the
    /// preview bindings.
    /// </summary>
    internal static void RefreshAutoDataPreviewServiceMenuForVehicleSpecsLoaded(this MainWindow __mainWindow)
    {
        if (!__mainWindow.showAutoDataOneScreenPreview)
        {
            return;
        }

        // The quantity is filled in only when the catalog capacity is positive and the current
        // entry parses to zero or less, so a value the user typed is kept. For example, 5.5 qt
        // becomes "5.5" in the current culture.
        if (__mainWindow.selectedQuarts > 0m && AutoDataPreviewLinePolicy.ExtractAutoDataPreviewQuantity(__mainWindow.AutoDataPreviewQuantity) <= 0m)
        {
            __mainWindow.AutoDataPreviewQuantity = __mainWindow.selectedQuarts.ToString("0.##", System.Globalization.CultureInfo.CurrentCulture);
        }

        // Heading rows are left out, so only selectable actions decide which submenu was open.
        string[] menuActions = __mainWindow.AutoDataPreviewServiceMenuItems
            .Where(item => !string.Equals(item.Action, "heading", StringComparison.OrdinalIgnoreCase))
            .Select(item => item.Action)
            .ToArray();

        // The submenu is rebuilt only while the dropdown or the enhanced overlay is open; in every
        // other case the menu is reset.
        if (__mainWindow.AutoDataPreviewServicesDropDownOpen || __mainWindow.showAutoDataEnhancedServicesOverlay)
        {
            // The prefixes are tested in order, and the first match wins when the items mix action
            // kinds.
            if (menuActions.Any(action => action.StartsWith("viscosity|", StringComparison.OrdinalIgnoreCase)))
            {
                __mainWindow.ShowAutoDataPreviewViscosityMenu();
            }
            else if (menuActions.Any(action => action.StartsWith("oil-product", StringComparison.OrdinalIgnoreCase)))
            {
                // Viscosity candidates are passed in priority order: the oil item's viscosity, the
                // invoice selection, the matched preview viscosity, and finally the literal
                // "5W-30".
                string viscosity = MainWindow.FirstNonBlank(
                    __mainWindow.AutoDataPreviewServiceMenuItems.FirstOrDefault(item => string.Equals(item.Category, "oil", StringComparison.OrdinalIgnoreCase))?.Viscosity ?? "",
                    __mainWindow.selectedViscosity,
                    __mainWindow.AutoDataPreviewMatchedViscosity(),
                    "5W-30");
                __mainWindow.ShowAutoDataPreviewOilProductMenu(viscosity);
            }
            else if (menuActions.Any(action => action.StartsWith("product", StringComparison.OrdinalIgnoreCase)))
            {
                // The category comes from the first item that has a product, otherwise from the
                // first item with any category. A blank result resets the menu instead of opening
                // an empty category.
                string category = MainWindow.FirstNonBlank(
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
        }
        else
        {
            __mainWindow.ResetAutoDataPreviewServiceMenu();
        }

        // This runs on every path that got past the preview-visibility check.
        __mainWindow.NotifyAutoDataPreviewEnhancedBindings();
    }

    /// <summary>
    /// Viscosities are normalized, blanks are dropped, and duplicates are removed ignoring case
    /// while keeping the first-seen order. Capacity prefers the with-filter total, then the plain
    /// total, then 0. For example, with-filter 5.0 and plain 4.5 with IncludesFilter null give
    /// selectedQuarts 5.0 and includes-filter true.
    /// </summary>
    internal static void ApplyVehicleOilSpecs(this MainWindow __mainWindow, VehicleSpecsResult specs)
    {
        __mainWindow.matchedOilViscosities.Clear();
        foreach (string viscosity in specs.OilViscosities.Select(ProductNavigationPolicy.NormalizeViscosity).Where(value => value.Length > 0))
        {
            if (!__mainWindow.matchedOilViscosities.Contains(viscosity, StringComparer.OrdinalIgnoreCase))
            {
                __mainWindow.matchedOilViscosities.Add(viscosity);
            }
        }

        __mainWindow.selectedQuarts = specs.OilCapacityWithFilterQuarts ?? specs.OilCapacityQuarts ?? 0m;
        __mainWindow.selectedOilCapacityWithoutFilterQuarts = specs.OilCapacityWithoutFilterQuarts;
        // An allowance of zero or a negative value is treated the same as a missing one and stored
        // as null.
        __mainWindow.selectedOilFilterAllowanceQuarts = specs.OilFilterAllowanceQuarts is > 0m
            ? specs.OilFilterAllowanceQuarts
            : null;
        __mainWindow.selectedOilCapacityIncludesFilter =
            specs.OilCapacityIncludesFilter ??
            (specs.OilCapacityWithFilterQuarts is null ? null : true);

        // When either the capacity or the viscosities are missing, oil-related cards are used as a
        // fallback. Cards whose id or title contains "oil" are joined with " / " and searched for
        // quarts and viscosities.
        if (__mainWindow.selectedQuarts <= 0m || __mainWindow.matchedOilViscosities.Count == 0)
        {
            string oilText = string.Join(" / ", specs.Cards
                .Where(card => card.Id.Contains("oil", StringComparison.OrdinalIgnoreCase) || card.Title.Contains("oil", StringComparison.OrdinalIgnoreCase))
                .Select(card => ProductNavigationPolicy.CompactJoin(card.Title, card.Subtitle, card.Meta)));
            // Capacity from the card text is used only when the catalog gave none. Viscosities
            // from the text are appended after the catalog ones, with case-insensitive duplicates
            // skipped.
            if (__mainWindow.selectedQuarts <= 0m)
            {
                __mainWindow.selectedQuarts = ProductNavigationPolicy.ExtractQuarts(oilText) ?? 0m;
            }

            foreach (string viscosity in ProductNavigationPolicy.ExtractViscosities(oilText))
            {
                if (!__mainWindow.matchedOilViscosities.Contains(viscosity, StringComparer.OrdinalIgnoreCase))
                {
                    __mainWindow.matchedOilViscosities.Add(viscosity);
                }
            }
        }

        // This flag is true whenever the capacity ends up positive, including when it came from
        // the card text.
        __mainWindow.selectedOilCapacityFromVehicleCatalog =
            __mainWindow.selectedQuarts > 0m;
    }

    /// <summary>
    /// The loading flag is shown before the action runs and cleared in finally, so it is turned off
    /// even when the action throws. The exception still reaches the caller.
    /// </summary>
    internal static async Task WithSpecDetailLoadingAsync(this MainWindow __mainWindow, Func<Task> action)
    {
        __mainWindow.isSpecDetailLoading = true;
        __mainWindow.OnPropertyChanged(nameof(MainWindow.SpecDetailLoadingVisibility));
        __mainWindow.RefreshShell();

        try
        {
            await action();
        }
        finally
        {
            __mainWindow.isSpecDetailLoading = false;
            __mainWindow.OnPropertyChanged(nameof(MainWindow.SpecDetailLoadingVisibility));
            __mainWindow.RefreshShell();
        }
    }

    internal static async Task LoadSpecHistoryIntoModalAsync(this MainWindow __mainWindow)
    {
        // Without a selected vehicle, only the subtitle changes; the modal content and history
        // stay as they were.
        if (__mainWindow.selectedVehicle is null)
        {
            __mainWindow.SpecContentSubtitle = "No vehicle selected.";
            return;
        }

        // This switches the modal to the history card. SetSpecModalContent also cancels any
        // pending fitment work because this id is not "spec-fitments".
        __mainWindow.SetSpecModalContent(
            "spec-history",
            "Vehicle History",
            ProductNavigationPolicy.CompactJoin(
                __mainWindow.selectedVehicle.DisplayName,
                __mainWindow.selectedVehicle.Plate,
                __mainWindow.selectedVehicle.Vin));
        __mainWindow.SpecImageSource = null;
        __mainWindow.showSpecHistory = true;
        __mainWindow.SpecDetailRows.Clear();
        __mainWindow.ResetSpecHistoryState(clearFetchedRows: true);
        __mainWindow.showSpecHistory = true;
        __mainWindow.RefreshSpecHistoryPresentation();

        try
        {
            // The history is filtered by customer only when HasServerCustomer accepts the selected
            // customer; otherwise null is passed.
            IReadOnlyList<VehicleHistoryLine> rows = await __mainWindow.api.GetVehicleHistoryAsync(
                __mainWindow.selectedVehicle.Id,
                __mainWindow.lifetime.Token,
                BrimeVanWindow.HasServerCustomer(__mainWindow.selectedCustomer) ? __mainWindow.selectedCustomer.Id : null);
            __mainWindow.LoadSpecHistoryRows(rows);
            // An empty result replaces the default titles with an empty-state message. The titles
            // set by LoadSpecHistoryRows are overwritten here.
            if (__mainWindow.currentSpecHistoryLines.Count == 0)
            {
                __mainWindow.specHistoryModeTitle = "No completed orders";
                __mainWindow.specHistoryModeSubtitle = "No completed service records were found for this vehicle.";
                __mainWindow.RefreshSpecHistoryPresentation();
            }
            __mainWindow.showSpecCards = __mainWindow.currentSpecCards.Count > 0;
        }
        catch (Exception ex)
        {
            // On failure, the history remains in the cleared state set above and only the subtitle
            // shows the error.
            __mainWindow.SpecContentSubtitle = $"History unavailable: {ex.Message}";
        }
    }

    /// <summary>
    /// The default state is the orders view with "All categories" and "All items". clearFetchedRows
    /// decides whether currentSpecHistoryLines, the cache every history view is built from, is
    /// emptied too. The bound collections are always cleared.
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
    /// The cache is replaced first, because both the filter options and the orders view are derived
    /// from it.
    /// </summary>
    internal static void LoadSpecHistoryRows(this MainWindow __mainWindow, IEnumerable<VehicleHistoryLine> rows)
    {
        __mainWindow.currentSpecHistoryLines.Clear();
        __mainWindow.currentSpecHistoryLines.AddRange(rows);
        __mainWindow.RebuildSpecHistoryFilters();
        __mainWindow.ShowSpecHistoryOrders();
    }

    /// <summary>
    /// ApplySpecHistoryFilter sets the title and subtitle in both of its branches, so the values
    /// assigned here are always replaced by its values.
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
    /// Every cached line is listed regardless of the filter, newest first by parsed date and then
    /// by invoice number descending. Dates that do not parse become DateTime.MinValue and sort
    /// last.
    /// </summary>
    internal static void ShowSpecHistoryAllItems(this MainWindow __mainWindow)
    {
        __mainWindow.showSpecHistoryLineRows = true;
        __mainWindow.showSpecHistoryFilterPanel = false;
        __mainWindow.specHistoryModeTitle = "All service items";
        __mainWindow.specHistoryModeSubtitle = "Every saved item line for this vehicle, newest order first.";
        __mainWindow.SpecHistoryRows.Clear();
        foreach (VehicleHistoryLine line in __mainWindow.currentSpecHistoryLines
            .OrderByDescending(line => ParseSpecHistoryDate(line.Date))
            .ThenByDescending(line => line.InvoiceNumber))
        {
            __mainWindow.SpecHistoryRows.Add(line);
        }

        __mainWindow.RefreshSpecHistoryPresentation();
    }

    /// <summary>
    /// Toggling the panel always returns to the order rows and re-applies the filter, even when the
    /// line view was showing.
    /// </summary>
    internal static void ToggleSpecHistoryFilter(this MainWindow __mainWindow)
    {
        __mainWindow.showSpecHistoryFilterPanel = !__mainWindow.showSpecHistoryFilterPanel;
        __mainWindow.showSpecHistoryLineRows = false;
        __mainWindow.ApplySpecHistoryFilter();
        __mainWindow.RefreshSpecHistoryPresentation();
    }

    /// <summary>
    /// The item list is rebuilt after the category resets, because the available items depend on
    /// the category.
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
    /// Only this order's lines are shown. The subtitle combines its invoice number, date and
    /// amount.
    /// </summary>
    internal static void ShowSpecHistoryOrderLines(this MainWindow __mainWindow, VehicleHistoryOrderRow order)
    {
        __mainWindow.showSpecHistoryLineRows = true;
        __mainWindow.showSpecHistoryFilterPanel = false;
        __mainWindow.specHistoryModeTitle = "Order line items";
        __mainWindow.specHistoryModeSubtitle = ProductNavigationPolicy.CompactJoin(order.InvoiceNumber, order.Date, order.AmountText);
        __mainWindow.SpecHistoryRows.Clear();
        foreach (VehicleHistoryLine line in order.Lines)
        {
            __mainWindow.SpecHistoryRows.Add(line);
        }

        __mainWindow.RefreshSpecHistoryPresentation();
    }

    internal static void SpecHistoryOrdersGrid_MouseDoubleClick(this MainWindow __mainWindow, object sender, MouseButtonEventArgs e)
    {
        // The order lines open only when the grid's selected item is an order row; double-clicks
        // anywhere else are ignored.
        if (sender is DataGrid grid && grid.SelectedItem is VehicleHistoryOrderRow order)
        {
            __mainWindow.ShowSpecHistoryOrderLines(order);
        }
    }

    /// <summary>
    /// The categories are rebuilt first, and then the items for the still-selected category.
    /// </summary>
    internal static void RebuildSpecHistoryFilters(this MainWindow __mainWindow)
    {
        __mainWindow.SpecHistoryFilterCategories.Clear();
        foreach (string category in VehicleHistoryPresentation.BuildCategories(__mainWindow.currentSpecHistoryLines))
        {
            __mainWindow.SpecHistoryFilterCategories.Add(category);
        }

        __mainWindow.RebuildSpecHistoryFilterItems();
    }

    internal static void RebuildSpecHistoryFilterItems(this MainWindow __mainWindow)
    {
        __mainWindow.SpecHistoryFilterItems.Clear();
        foreach (string item in VehicleHistoryPresentation.BuildItems(__mainWindow.currentSpecHistoryLines, __mainWindow.selectedSpecHistoryFilterCategory))
        {
            __mainWindow.SpecHistoryFilterItems.Add(item);
        }

        // If the selected item is no longer offered for the category (compared ignoring case), it
        // falls back to "All items" so the filter never points at a missing item.
        if (!__mainWindow.SpecHistoryFilterItems.Any(item => string.Equals(item, __mainWindow.selectedSpecHistoryFilterItem, StringComparison.OrdinalIgnoreCase)))
        {
            __mainWindow.selectedSpecHistoryFilterItem = "All items";
        }
    }

    internal static void ApplySpecHistoryFilter(this MainWindow __mainWindow)
    {
        // Order rows are rebuilt from the cache on each call. The mode text then reflects whether
        // either selection differs from its default.
        __mainWindow.SpecHistoryOrderRows.Clear();
        foreach (VehicleHistoryOrderRow order in VehicleHistoryPresentation.FilterOrdersByItem(
                     __mainWindow.currentSpecHistoryLines,
                     __mainWindow.selectedSpecHistoryFilterCategory,
                     __mainWindow.selectedSpecHistoryFilterItem))
        {
            __mainWindow.SpecHistoryOrderRows.Add(order);
        }

        if (__mainWindow.HasActiveSpecHistoryFilter())
        {
            __mainWindow.specHistoryModeTitle = "Filtered orders";
            __mainWindow.specHistoryModeSubtitle =
                $"Showing orders with {__mainWindow.selectedSpecHistoryFilterItem} in {__mainWindow.selectedSpecHistoryFilterCategory}. Double-click an order to view invoice lines.";
        }
        else
        {
            __mainWindow.specHistoryModeTitle = "Completed orders";
            __mainWindow.specHistoryModeSubtitle = "Double-click an order to view invoice lines. Use the item filter to narrow this vehicle history.";
        }
    }

    internal static bool HasActiveSpecHistoryFilter(this MainWindow __mainWindow)
    {
        // The filter is active when either selection differs from its default label, compared
        // ignoring case.
        return !string.Equals(__mainWindow.selectedSpecHistoryFilterCategory, "All categories", StringComparison.OrdinalIgnoreCase)
            || !string.Equals(__mainWindow.selectedSpecHistoryFilterItem, "All items", StringComparison.OrdinalIgnoreCase);
    }

    internal static DateTime ParseSpecHistoryDate(string value)
    {
        // The current culture is tried first and the invariant culture second. Text that fails
        // both returns DateTime.MinValue instead of throwing.
        return DateTime.TryParse(value, CultureInfo.CurrentCulture, DateTimeStyles.AssumeLocal, out DateTime date)
               || DateTime.TryParse(value, CultureInfo.InvariantCulture, DateTimeStyles.AssumeLocal, out date)
            ? date
            : DateTime.MinValue;
    }

    /// <summary>
    /// This is called after each history state change, so the bound views and the four commands'
    /// CanExecute stay in step. A command that is not a RelayCommand is skipped.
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

    internal static void OpenSpecsModal(this MainWindow __mainWindow, string vehicleTitle, string vehicleIdentity, string activeCardId)
    {
        __mainWindow.SpecModalEyebrow = "SPECS";
        __mainWindow.SpecModalTitle = "Vehicle Specs";
        __mainWindow.SpecModalSubtitle = "Complete local vehicle catalog and service information.";
        // A blank vehicle title shows "Vehicle" in the header. The detail header copies the same
        // header values.
        __mainWindow.SpecHeaderTitle = string.IsNullOrWhiteSpace(vehicleTitle) ? "Vehicle" : vehicleTitle;
        __mainWindow.SpecHeaderSubtitle = vehicleIdentity;
        __mainWindow.SpecDetailTitle = __mainWindow.SpecHeaderTitle;
        __mainWindow.SpecDetailSubtitle = __mainWindow.SpecHeaderSubtitle;
        // The active card is chosen by id ignoring case, falling back to the first card. When
        // there are no cards, a new vehicle card is built for display only and is not added to
        // currentSpecCards.
        ActionCard activeCard = __mainWindow.currentSpecCards.FirstOrDefault(card => string.Equals(card.Id, activeCardId, StringComparison.OrdinalIgnoreCase))
            ?? __mainWindow.currentSpecCards.FirstOrDefault()
            ?? __mainWindow.MenuCard("spec-vehicle", "Vehicle", vehicleTitle, vehicleIdentity, __mainWindow.green, "\uE804");
        __mainWindow.SetSpecModalContent(
            activeCard.Id,
            activeCard.Title,
            ProductNavigationPolicy.CompactJoin(activeCard.Subtitle, activeCard.Meta));
    }

    internal static void SetSpecModalContent(
        this MainWindow __mainWindow,
        string activeCardIdValue,
        string title,
        string subtitle)
    {
        // Moving to any card other than "spec-fitments" cancels pending fitment work. This check
        // is case-sensitive, unlike the card-id lookups elsewhere.
        if (activeCardIdValue != "spec-fitments")
        {
            __mainWindow.specFitmentCancellation?.Cancel();
        }

        __mainWindow.activeSpecCardId = activeCardIdValue;
        // A blank title gives the eyebrow "Specs" and the title "Vehicle". A blank subtitle
        // becomes a placeholder, which is then also passed on as the fallback text for the detail
        // rows.
        __mainWindow.SpecContentEyebrow = string.IsNullOrWhiteSpace(title) ? "Specs" : title.ToUpperInvariant();
        __mainWindow.SpecContentTitle = string.IsNullOrWhiteSpace(title) ? "Vehicle" : title;
        __mainWindow.SpecContentSubtitle = string.IsNullOrWhiteSpace(subtitle) ? "No additional data found for this section." : subtitle;
        __mainWindow.SpecDetailTitle = __mainWindow.SpecHeaderTitle;
        __mainWindow.SpecDetailSubtitle = __mainWindow.SpecHeaderSubtitle;
        __mainWindow.PopulateSpecDetailRows(activeCardIdValue, __mainWindow.SpecContentSubtitle);
        __mainWindow.RefreshSpecCardSelection();
        __mainWindow.OnPropertyChanged(nameof(MainWindow.SpecFitmentsVisibility));
    }

    /// <summary>
    /// Rows come from the section with that id, skipping rows whose label and value are both blank.
    /// With no rows, the fallback text is split on '/' and '|'. For example, "A / B | C" gives
    /// Detail 1 to 3 with A, B and C. A single part adds nothing, so the rows stay empty.
    /// </summary>
    internal static void PopulateSpecDetailRows(this MainWindow __mainWindow, string sectionId, string fallbackText)
    {
        __mainWindow.SpecDetailRows.Clear();
        if (__mainWindow.currentSpecSections.TryGetValue(sectionId, out IReadOnlyList<SpecDetailRow>? rows))
        {
            foreach (SpecDetailRow row in rows.Where(row =>
                !string.IsNullOrWhiteSpace(row.Label)
                || !string.IsNullOrWhiteSpace(row.Value)))
            {
                __mainWindow.SpecDetailRows.Add(row);
            }
        }

        if (__mainWindow.SpecDetailRows.Count == 0 && !string.IsNullOrWhiteSpace(fallbackText))
        {
            string[] parts = fallbackText.Split(new[] { '/', '|' }, StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
            if (parts.Length > 1)
            {
                for (int i = 0; i < parts.Length; i++)
                {
                    __mainWindow.SpecDetailRows.Add(new SpecDetailRow($"Detail {i + 1}", parts[i], ""));
                }
            }
        }

        __mainWindow.OnPropertyChanged(nameof(MainWindow.SpecDetailRows));
        __mainWindow.OnPropertyChanged(nameof(MainWindow.SpecRowsVisibility));
        __mainWindow.OnPropertyChanged(nameof(MainWindow.SpecTextVisibility));
    }

    /// <summary>
    /// Each card is replaced with a copy whose IsSelected matches activeSpecCardId ignoring case,
    /// instead of changing the existing card objects. An empty list is left alone.
    /// </summary>
    internal static void RefreshSpecCardSelection(this MainWindow __mainWindow)
    {
        if (__mainWindow.currentSpecCards.Count == 0)
        {
            return;
        }

        List<ActionCard> replacements = __mainWindow.currentSpecCards
            .Select(card => CloneSpecCard(card, string.Equals(card.Id, __mainWindow.activeSpecCardId, StringComparison.OrdinalIgnoreCase)))
            .ToList();
        __mainWindow.currentSpecCards.Clear();
        foreach (ActionCard card in replacements)
        {
            __mainWindow.currentSpecCards.Add(card);
        }
    }

    /// <summary>
    /// This copies each listed property onto a new ActionCard, with only IsSelected set from the
    /// argument.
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
    /// Without a selected vehicle this does nothing. kind "chassis" gives "Chassis Map" and any
    /// other kind gives "Service Map". A missing or empty image, or an error, only appends a note
    /// to the existing subtitle and leaves the current image as it was.
    /// </summary>
    internal static async Task LoadSpecDiagramIntoModalAsync(this MainWindow __mainWindow, string kind)
    {
        if (__mainWindow.selectedVehicle is null)
        {
            return;
        }

        try
        {
            DiagramImageResult? diagram = await __mainWindow.api.GetVehicleDiagramAsync(__mainWindow.selectedVehicle.Id, kind, __mainWindow.lifetime.Token);
            if (diagram is null || diagram.ImageBytes.Length == 0)
            {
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
            __mainWindow.SpecContentSubtitle = ProductNavigationPolicy.CompactJoin(__mainWindow.SpecContentSubtitle, $"Diagram unavailable: {ex.Message}");
        }
    }

    /// <summary>
    /// OnLoad makes EndInit read the whole stream, so the using block can dispose it afterwards.
    /// Freeze makes the bitmap unchangeable and usable from threads other than the one that created
    /// it.
    /// </summary>
    internal static ImageSource ImageSourceFromBytes(byte[] bytes)
    {
        using MemoryStream stream = new(bytes);
        BitmapImage image = new();
        image.BeginInit();
        image.CacheOption = BitmapCacheOption.OnLoad;
        image.StreamSource = stream;
        image.EndInit();
        image.Freeze();
        return image;
    }

    /// <summary>
    /// This cancels fitment work and clears all modal content, sections and headers.
    /// currentSpecCards is not cleared here.
    /// </summary>
    internal static void CloseSpecModal(this MainWindow __mainWindow)
    {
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
        __mainWindow.RefreshShell();
    }
}
