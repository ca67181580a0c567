/*
 * Runs the vehicle-lookup part of the WPF main window through extension methods. It shows the
 * plate/VIN input and searches by plate or VIN. It can offer to copy an external VIN onto a saved
 * row that lacks one, and it decodes VINs. It then sends a chosen vehicle on to confirmation,
 * specs, TPMS or customer vehicle actions. All state lives in MainWindow fields, so each method
 * sets or resets the fields that the next screen reads. Async paths take a generation from
 * customerVehicleContextGuard.BeginTransition before awaiting and check IsCurrent afterwards, so a
 * reply to an outdated search or selection is dropped instead of overwriting newer context.
 */
using System.Windows;

namespace MelreVo;

internal static class VehicleLookupController
{
    /// <summary>
    /// Resets the workflow and shows the plate/VIN input. vehicleLookupSource is stored first
    /// because later search and selection code reads it to decide whether to clear customer context
    /// and where a chosen vehicle goes. When preserveOpenOrderCustomerLookup is true, the selected
    /// customer, vehicle and open-orders flag all survive. That keeps a lookup started from open
    /// orders tied to that customer.
    /// </summary>
    internal static void ShowVehicleLookup(this MainWindow mainWindow, string source, bool preserveOpenOrderCustomerLookup = false)
    {
        mainWindow.vehicleLookupSource = source;
        // Only the work-order sources ("start", "full-service") start a new guard transition here,
        // which makes any in-flight search or decode stale before the customer and vehicle are
        // cleared; tool sources keep the current selection.
        if (!preserveOpenOrderCustomerLookup && (source == "start" || source == "full-service"))
        {
            mainWindow.customerVehicleContextGuard.BeginTransition();
            mainWindow.selectedCustomer = null;
            mainWindow.selectedVehicle = null;
            mainWindow.pendingCustomerId = null;
        }

        if (!preserveOpenOrderCustomerLookup)
        {
            mainWindow.customerVehicleLookupFromOpenOrders = false;
        }

        // The quick-sale flag is cleared for every source, including "quick-sale-vehicle";
        // isFullServiceFlow is true only when the source is exactly "full-service".
        mainWindow.isQuickSaleFlow = false;
        mainWindow.isFullServiceFlow = source == "full-service";
        mainWindow.isWalkInCustomer = false;
        mainWindow.pendingCustomerForSelectedVehicle = false;
        mainWindow.vehicleOdometerBackToCustomerConfirm = false;
        // Each lookup starts with no viscosity and the "Conventional" oil type, so a previous
        // vehicle's oil choice cannot carry over.
        mainWindow.selectedViscosity = "";
        mainWindow.selectedOilType = "Conventional";
        mainWindow.pendingDecodedVehicle = null;
        mainWindow.pendingPlateLookup = "";
        mainWindow.plateResolutionAttempted = false;
        mainWindow.workflowOdometer = null;
        mainWindow.VehicleLookupOdometerText = "";
        mainWindow.vehicleLookupValidationAttempted = false;
        mainWindow.ClearManualVehicleSelection();
        mainWindow.currentScreen = "vehicle-lookup";
        // Any source not listed, including "start", gets the "Start Work Order" header.
        mainWindow.HeaderTitle = source switch
        {
            "tool-specs" => "Vehicle Specs",
            "tool-tpms" => "TPMS Service",
            "full-service" => "Full Service",
            "quick-sale-vehicle" => "Quick Sale Vehicle",
            _ => "Start Work Order"
        };
        mainWindow.ScreenTitle = "Scan or enter plate/VIN";
        mainWindow.ScreenSubtitle = "One vehicle at a time. Confirmation comes next.";
        mainWindow.InputText = "";
        // The state code is prefilled so the search sends DefaultStateCode with the plate unless
        // the user changes it.
        mainWindow.VehicleStateText = mainWindow.DefaultStateCode;
        mainWindow.PrimaryButtonText = "Search";
        mainWindow.showInput = true;
        mainWindow.showInvoice = false;
        mainWindow.CardColumns = 2;
        mainWindow.Cards.Clear();
        // The refresh comes after every field above is set, so the shell redraws once with the
        // fully reset screen.
        mainWindow.RefreshShell(forceCatalogImageRefresh: true);
    }

    /// <summary>
    /// Searches by plate or VIN and decides the next screen. A single unsaved VIN-decoded result
    /// goes straight to confirmation. A row with an open order on a work-order flow resumes that
    /// order. Otherwise the results become cards grouped under source headers, plus an "Another
    /// Vehicle" card. resolvePlate marks a second attempt that may use the external plate service.
    /// </summary>
    internal static async Task SearchVehiclesAsync(this MainWindow mainWindow, string lookup, bool resolvePlate = false)
    {
        // Input is trimmed and upper-cased before any check, e.g. " abc123 " becomes "ABC123".
        var cleanedLookup = lookup.Trim().ToUpperInvariant();
        var clearCustomerVehicleContext = !mainWindow.customerVehicleLookupFromOpenOrders &&
            (mainWindow.vehicleLookupSource == "start" || mainWindow.vehicleLookupSource == "full-service");
        // Unlike ShowVehicleLookup, a transition starts here for every source, so earlier
        // searches, decodes and selections are invalidated even on tool screens.
        var customerVehicleGeneration = mainWindow.customerVehicleContextGuard.BeginTransition();
        if (clearCustomerVehicleContext)
        {
            mainWindow.selectedCustomer = null;
            mainWindow.selectedVehicle = null;
            mainWindow.pendingCustomerId = null;
        }
        // The validation flag and the change notifications come before the empty-input check, so
        // the plate and odometer fields show their validation styling even when the method returns
        // early below.
        mainWindow.vehicleLookupValidationAttempted = true;
        mainWindow.OnPropertyChanged(nameof(MainWindow.VehicleLookupPlateBackground));
        mainWindow.OnPropertyChanged(nameof(MainWindow.VehicleLookupPlateForeground));
        mainWindow.OnPropertyChanged(nameof(MainWindow.VehicleLookupPlateBorderBrush));
        mainWindow.OnPropertyChanged(nameof(MainWindow.VehicleLookupOdometerBackground));
        mainWindow.OnPropertyChanged(nameof(MainWindow.VehicleLookupOdometerForeground));
        mainWindow.OnPropertyChanged(nameof(MainWindow.VehicleLookupOdometerBorderBrush));
        mainWindow.OnPropertyChanged(nameof(MainWindow.VehicleLookupOdometerErrorVisibility));
        // The odometer is read only when its field is visible. Text that ParseOdometerOrZero turns
        // into 0 still sets workflowOdometer to 0. Every later use requires a value above 0, so a
        // zero reading is never stamped onto a vehicle.
        var requireOdometer = mainWindow.VehicleLookupOdometerVisibility == Visibility.Visible;
        var odometer = requireOdometer
            ? OrderInputPolicy.ParseOdometerOrZero(mainWindow.VehicleLookupOdometerText)
            : 0;
        // This return happens after the guard transition and context clearing, so an empty search
        // still cancels in-flight work and clears the customer and vehicle on work-order flows.
        if (string.IsNullOrWhiteSpace(cleanedLookup))
        {
            mainWindow.FooterRight = "Plate or VIN is required.";
            return;
        }
        if (requireOdometer)
        {
            mainWindow.workflowOdometer = odometer;
        }

        // Stored so the "Another Vehicle" card text and the VIN-required subtitle can tell a plain
        // search from a plate-resolution attempt.
        mainWindow.plateResolutionAttempted = resolvePlate;
        await mainWindow.WithBusyAsync(resolvePlate ? "Checking plate records" : "Searching vehicle", async () =>
        {
            var looksLikeVin = ProductNavigationPolicy.LooksLikeVin(cleanedLookup);
            // The normalized plate is kept for non-VIN lookups so a later
            // DecodeVehicleFromVinAsync can attach it to the decoded vehicle.
            mainWindow.pendingPlateLookup = looksLikeVin ? "" : OrderInputPolicy.NormalizePlateLookup(cleanedLookup);
            mainWindow.HeaderTitle = "Vehicle Results";
            mainWindow.ScreenTitle = "Confirm vehicle";
            mainWindow.ScreenSubtitle = "Tap the matching vehicle or choose another vehicle.";
            mainWindow.showInput = true;
            mainWindow.PrimaryButtonText = "Search";
            mainWindow.Cards.Clear();
            // The external plate service is used only for a plate (not a VIN), on a resolving
            // search, when it is ready and the API is online; a first plain search of "ABC123"
            // never uses it.
            var useCarfax = !looksLikeVin && resolvePlate && mainWindow.carfaxQuickvinReady && !mainWindow.api.IsOfflineMode;
            var localResults = await mainWindow.api.SearchVehiclesAsync(cleanedLookup, mainWindow.VehicleStateText, mainWindow.lifetime.Token, useCarfax, mainWindow.selectedFleetAccount?.Id, false);
            // A newer transition may have started while the API call was pending; returning here
            // leaves the busy lambda, and the check after WithBusyAsync also skips the refresh.
            if (!mainWindow.customerVehicleContextGuard.IsCurrent(customerVehicleGeneration))
            {
                FileLogger.Warning("Ignored stale vehicle search response.");
                return;
            }

            // Enrichment may open a dialog and hide the spinner, so the guard is checked again
            // after it.
            var vehicleResults = await mainWindow.OfferCarfaxVinEnrichmentAsync(localResults);
            if (!mainWindow.customerVehicleContextGuard.IsCurrent(customerVehicleGeneration))
            {
                FileLogger.Warning("Ignored stale vehicle enrichment response.");
                return;
            }

            // Only a list of exactly one row qualifies, and that row must be unsaved (Id <= 0) and
            // carry a full VIN; any second result sends the user to the card list instead.
            var exactDatabaseVehicle = vehicleResults.Count == 1
                ? vehicleResults.FirstOrDefault(vehicle => vehicle.Id <= 0 && ProductNavigationPolicy.LooksLikeVin(vehicle.Vin))
                : null;

            // Rows that need identity confirmation are not auto-confirmed; they go to the card
            // list, where HandleVehicleSelectedAsync can run the physical confirmation.
            if (exactDatabaseVehicle is not null && !exactDatabaseVehicle.RequiresIdentityConfirmation)
            {
                // `with` produces a copy carrying the entered odometer; the search result itself
                // is left unchanged.
                var decoded = mainWindow.workflowOdometer.HasValue && mainWindow.workflowOdometer.Value > 0
                    ? exactDatabaseVehicle with { Odometer = mainWindow.workflowOdometer }
                    : exactDatabaseVehicle;
                mainWindow.pendingDecodedVehicle = decoded;
                mainWindow.selectedVehicle = decoded;
                await mainWindow.RememberVehicleProfileAsync(decoded);
                mainWindow.ShowVehicleConfirmation(decoded);
                mainWindow.FooterRight = $"{(looksLikeVin ? "VIN" : "Plate")} {cleanedLookup} decoded. Confirm the vehicle.";
                return;
            }

            var lastHeader = "";
            // Header cards are inserted whenever LookupSourceSection changes between consecutive
            // rows, so grouping depends on the order Merge returns.
            foreach (var vehicle in VehicleSearchPresentation.Merge([], vehicleResults))
            {
                var visibleVehicle = mainWindow.workflowOdometer.HasValue && mainWindow.workflowOdometer.Value > 0
                    ? vehicle with { Odometer = mainWindow.workflowOdometer }
                    : vehicle;
                // The first row that needs no identity confirmation and has a positive
                // OpenOrderId, on a work-order flow, ends the loop and opens that order; later
                // rows are never turned into cards.
                if (!visibleVehicle.RequiresIdentityConfirmation &&
                    visibleVehicle.OpenOrderId.GetValueOrDefault() > 0 &&
                    (mainWindow.vehicleLookupSource == "start" || mainWindow.vehicleLookupSource == "full-service"))
                {
                    // StartOrderAsync is called only for a saved vehicle (Id > 0) with a positive
                    // odometer, before the order detail opens; its result is not used here.
                    if (mainWindow.workflowOdometer.HasValue &&
                        mainWindow.workflowOdometer.Value > 0 &&
                        visibleVehicle.Id > 0)
                    {
                        await mainWindow.api.StartOrderAsync(visibleVehicle.Id, null, mainWindow.workflowOdometer.Value, visibleVehicle.OpenOrderIsWalkIn, null, mainWindow.lifetime.Token);
                    }
                    // A blank order number is shown as "Open Order", and walk-in orders replace
                    // the customer name with "Walk-In Customer".
                    await mainWindow.ShowOrderDetailAsync(new OpenOrderSummary(
                        visibleVehicle.OpenOrderId!.Value,
                        string.IsNullOrWhiteSpace(visibleVehicle.OpenOrderNumber) ? "Open Order" : visibleVehicle.OpenOrderNumber,
                        visibleVehicle.DisplayName,
                        visibleVehicle.OpenOrderIsWalkIn ? "Walk-In Customer" : visibleVehicle.CustomerName,
                        visibleVehicle.OpenOrderBay,
                        visibleVehicle.OpenOrderTotal,
                        visibleVehicle.Id,
                        visibleVehicle.Plate,
                        visibleVehicle.Vin,
                        false,
                        visibleVehicle.Odometer,
                        visibleVehicle.OpenOrderIsWalkIn,
                        "open",
                        visibleVehicle.FleetAccountId,
                        visibleVehicle.FleetAccountName));
                    // Applies the entered odometer to whatever selectedVehicle holds after the
                    // order detail opens, then caches that profile.
                    if (mainWindow.workflowOdometer.HasValue && mainWindow.workflowOdometer.Value > 0 && mainWindow.selectedVehicle is not null)
                    {
                        mainWindow.selectedVehicle = mainWindow.selectedVehicle with { Odometer = mainWindow.workflowOdometer };
                        await mainWindow.RememberVehicleProfileAsync(mainWindow.selectedVehicle);
                    }
                    mainWindow.FooterRight = "Existing open order resumed.";
                    return;
                }

                // lastHeader starts empty, so the first row gets a header unless its section text
                // is itself empty; the comparison is ordinal and case-sensitive.
                if (!string.Equals(lastHeader, visibleVehicle.LookupSourceSection, StringComparison.Ordinal))
                {
                    lastHeader = visibleVehicle.LookupSourceSection;
                    // The header's wording and colour come from IsCarfaxSearchResult, not from the
                    // section text that triggered it.
                    mainWindow.Cards.Add(mainWindow.VehicleSourceHeaderCard(visibleVehicle.IsCarfaxSearchResult));
                }
                mainWindow.Cards.Add(mainWindow.VehicleSearchCard(visibleVehicle));
            }
            // With no results, a VIN gets only a footer hint and still falls through to the
            // "Another Vehicle" card. A plate switches to the VIN-or-catalog screen and returns,
            // which skips that card and the focus request.
            if (vehicleResults.Count == 0)
            {
                if (looksLikeVin)
                {
                    mainWindow.FooterRight = "VIN could not be identified automatically. Choose the vehicle manually.";
                }
                else
                {
                    mainWindow.ShowVinRequiredForMissingPlate(cleanedLookup);
                    if (mainWindow.api.IsOfflineMode)
                    {
                        // Offline mode overwrites the footer to explain that the plate-to-VIN
                        // lookup was skipped.
                        mainWindow.FooterRight = "Offline mode: plate-to-VIN lookup was skipped. Enter VIN or identify the vehicle manually.";
                    }

                    return;
                }
            }
            // After a plate-resolution attempt the card points to VIN or manual entry. Otherwise
            // it offers another cache and decoder check.
            mainWindow.Cards.Add(mainWindow.MenuCard("vehicle-another", "Another Vehicle", mainWindow.plateResolutionAttempted
                ? "Enter VIN or choose make, model, year, and engine."
                : "Check the plate cache and decoder for another match.", "Lookup", mainWindow.orange, "\uE8B7"));
            // Requests focus on the "vehicle" id, which is the Id every result card carries.
            mainWindow.pendingFocusId = "vehicle";
        }, false, true, false);
        // Checked again after the busy wrapper so a stale search cannot refresh the shell over a
        // newer screen.
        if (!mainWindow.customerVehicleContextGuard.IsCurrent(customerVehicleGeneration))
        {
            return;
        }
        mainWindow.RefreshShell(forceCatalogImageRefresh: true);
    }

    /// <summary>
    /// Builds one result card. The meta line is the source label plus a detail that prefers the
    /// verification message over the customer name. For example, an external row with neither value
    /// shows just "CARFAX record". The card is orange only when identity confirmation is required
    /// and the verification status is not "match". Payload carries the vehicle that
    /// HandleVehicleSelectedAsync casts back.
    /// </summary>
    private static ActionCard VehicleSearchCard(this MainWindow mainWindow, VehicleSummary vehicle)
    {
        var detail = string.IsNullOrWhiteSpace(vehicle.CarfaxVerificationMessage)
            ? vehicle.CustomerName
            : vehicle.CarfaxVerificationMessage;
        var source = vehicle.IsCarfaxSearchResult ? "CARFAX record" : "PitPro record";
        return new ActionCard
        {
            Id = "vehicle",
            Title = vehicle.DisplayName,
            Subtitle = $"{vehicle.Plate} / {vehicle.Vin}",
            Meta = string.IsNullOrWhiteSpace(detail) ? source : source + " · " + detail,
            Icon = "\uE804",
            Accent = vehicle.RequiresIdentityConfirmation && vehicle.CarfaxVerificationStatus != "match" ? mainWindow.orange : mainWindow.green,
            Payload = vehicle
        };
    }

    /// <summary>
    /// Builds a group header card. It has no Payload, so the OfType&lt;VehicleSummary&gt; filter in
    /// HandleVehicleSelectedAsync leaves it out of the displayed results.
    /// </summary>
    private static ActionCard VehicleSourceHeaderCard(this MainWindow mainWindow, bool carfax) =>
        new()
        {
            Id = carfax ? "vehicle-source-carfax" : "vehicle-source-pitpro",
            Title = carfax ? "CARFAX RECORDS" : "PITPRO RECORDS",
            Subtitle = carfax ? "External plate result" : "Saved and PitPro-decoded vehicles",
            Meta = "Select a vehicle below",
            Icon = carfax ? "C" : "P",
            IconFontFamily = "Segoe UI",
            Accent = carfax ? mainWindow.blue : mainWindow.green,
            CompactText = true,
            IsTransactionSummary = true
        };

    /// <summary>
    /// Delegates to ShowVinOrCatalogChoice so callers reached through a missing plate share the
    /// same screen.
    /// </summary>
    internal static void ShowVinRequiredForMissingPlate(this MainWindow mainWindow, string plate)
    {
        mainWindow.ShowVinOrCatalogChoice(plate);
    }

    /// <summary>
    /// Shows the screen for identifying a vehicle by VIN or catalog. It stores the cleaned plate,
    /// where "" is allowed when no plate is known, and clears any decoded vehicle. It chooses one
    /// of three subtitles: no plate, plate already resolved, or plate not found locally. For
    /// example, plate "abc123" on a first search reads "Plate ABC123 was not found locally…". The
    /// identification cache is warmed before the refresh.
    /// </summary>
    internal static void ShowVinOrCatalogChoice(this MainWindow mainWindow, string plate)
    {
        mainWindow.pendingPlateLookup = plate.Trim().ToUpperInvariant();
        mainWindow.pendingDecodedVehicle = null;
        mainWindow.currentScreen = "vehicle-vin-required";
        mainWindow.HeaderTitle = mainWindow.vehicleLookupSource == "full-service" ? "Full Service" : "Start Work Order";
        mainWindow.ScreenTitle = "Identify Vehicle";
        mainWindow.ScreenSubtitle = string.IsNullOrWhiteSpace(mainWindow.pendingPlateLookup)
            ? "Enter a VIN, or choose Make / Model / Year / Engine from the local catalog."
            : mainWindow.plateResolutionAttempted
                ? $"Use VIN or Make / Model / Year / Engine to identify a different vehicle for plate {mainWindow.pendingPlateLookup}."
                : $"Plate {mainWindow.pendingPlateLookup} was not found locally. Enter VIN, or choose Make / Model / Year / Engine from the local catalog.";
        mainWindow.InputText = "";
        mainWindow.PrimaryButtonText = "Decode VIN";
        mainWindow.showInput = true;
        mainWindow.showInvoice = false;
        mainWindow.CardColumns = 2;
        mainWindow.Cards.Clear();
        mainWindow.Cards.Add(mainWindow.MenuCard("manual-vehicle-start", "Choose Make", "Use database cards for make, model, year, and engine.", "Local catalog", mainWindow.blue, "\uE8B7"));
        mainWindow.WarmVehicleIdentificationCache();
        mainWindow.pendingFocusId = "manual-vehicle-start";
        mainWindow.RefreshShell(forceCatalogImageRefresh: true);
    }

    /// <summary>
    /// Decodes a typed VIN under the busy overlay, passing pendingPlateLookup so a plate from the
    /// earlier search travels with the decode. The shell refresh afterwards runs whether or not the
    /// decode result was dropped as stale.
    /// </summary>
    internal static async Task DecodeVehicleFromVinAsync(this MainWindow mainWindow, string vin)
    {
        var cleanVin = vin.Trim().ToUpperInvariant();
        await mainWindow.WithBusyAsync("Decoding VIN", async () =>
        {
            await mainWindow.DecodeVehicleFromVinCoreAsync(cleanVin, mainWindow.pendingPlateLookup);
        }, false, false, false);
        mainWindow.RefreshShell(forceCatalogImageRefresh: true);
    }

    /// <summary>
    /// Validates and decodes a VIN and then shows confirmation. An invalid VIN returns to the
    /// VIN-or-catalog screen with a footer message. A generation of 0 makes the method start its
    /// own transition. Callers that already hold a generation pass it in, so the result is dropped
    /// if their context has moved on.
    /// </summary>
    internal static async Task DecodeVehicleFromVinCoreAsync(this MainWindow mainWindow, string vin, string plate, long customerVehicleGeneration = 0)
    {
        if (!ProductNavigationPolicy.LooksLikeVin(vin))
        {
            mainWindow.ShowVinRequiredForMissingPlate(plate);
            mainWindow.FooterRight = "Enter a valid 17-character VIN.";
            return;
        }

        if (customerVehicleGeneration == 0)
        {
            customerVehicleGeneration = mainWindow.customerVehicleContextGuard.BeginTransition();
        }
        var decoded = await mainWindow.api.DecodeVehicleAsync(vin, plate, mainWindow.lifetime.Token);
        if (!mainWindow.customerVehicleContextGuard.IsCurrent(customerVehicleGeneration))
        {
            FileLogger.Warning("Ignored stale VIN decode response.");
            return;
        }

        // The pattern `is > 0` skips both a null and a zero odometer.
        if (mainWindow.workflowOdometer is > 0)
        {
            decoded = decoded with { Odometer = mainWindow.workflowOdometer };
        }

        // The decoded vehicle becomes both the pending decode and the selection before
        // confirmation is shown, and its profile is cached first.
        mainWindow.pendingDecodedVehicle = decoded;
        mainWindow.selectedVehicle = decoded;
        await mainWindow.RememberVehicleProfileAsync(decoded);
        mainWindow.ShowVehicleConfirmation(decoded);
        mainWindow.FooterRight = "VIN decoded. Confirm the vehicle.";
    }

    /// <summary>
    /// Caches a reduced copy produced by CarfaxVehicleIdentity.CacheSafe. A null vehicle is a
    /// no-op. Every exception, including cancellation of the lifetime token, is swallowed, so
    /// callers always continue to their next step.
    /// </summary>
    internal static async Task RememberVehicleProfileAsync(this MainWindow mainWindow, VehicleSummary? vehicle)
    {
        if (vehicle is null)
        {
            return;
        }

        try
        {
            await mainWindow.localStore.CacheVehicleProfileAsync(
                CarfaxVehicleIdentity.CacheSafe(vehicle),
                mainWindow.lifetime.Token);
        }
        catch
        {
            // Local cache failures should not stop a live service search/decode.
        }
    }

    /// <summary>
    /// Returns true without any UI when NeedsPhysicalConfirmation is false. Otherwise it opens a
    /// modal dialog, and only an explicit true result counts, so closing the dialog (null) or
    /// declining (false) both return false.
    /// </summary>
    internal static bool ConfirmCarfaxVehicleIdentity(this MainWindow mainWindow, VehicleSummary vehicle)
    {
        if (!CarfaxVehicleIdentity.NeedsPhysicalConfirmation(vehicle))
        {
            return true;
        }

        var confirmation = new PhysicalVinConfirmationWindow(mainWindow, vehicle);
        return confirmation.ShowDialog() == true;
    }

    /// <summary>
    /// Re-runs VIN enrichment on the rows shown on screen, then maps the user's pick back to a row.
    /// The match goes by saved Id, then by identical VIN, then to the first saved row, and finally
    /// to the original selection. The method therefore never returns null.
    /// </summary>
    internal static async Task<VehicleSummary> ResolveCarfaxVinlessVehicleAsync(
        this MainWindow mainWindow,
        VehicleSummary selection,
        IEnumerable<VehicleSummary> searchResults)
    {
        // If the user already declined during the search, the cards hold the rewritten source row
        // with SuggestedVin and proof cleared, so it no longer qualifies and the dialog does not
        // appear a second time.
        var updatedResults = await mainWindow.OfferCarfaxVinEnrichmentAsync(searchResults.ToArray());
        // Do not replace an explicit saved-row selection with a "FirstOrDefault" chosen
        // from a different record. Exact same-vehicle CARFAX enrichment returns a new
        // matched object; otherwise keep the row the user chose.
        return updatedResults.FirstOrDefault(row => selection.Id > 0 && row.Id == selection.Id)
            ?? updatedResults.FirstOrDefault(row => ProductNavigationPolicy.LooksLikeVin(selection.Vin)
                                                 && string.Equals(row.Vin, selection.Vin, StringComparison.OrdinalIgnoreCase))
            ?? updatedResults.FirstOrDefault(CarfaxVehicleIdentity.IsSavedPitProVehicle)
            ?? selection;
    }

    /// <summary>
    /// Prompts only when there is exactly one saved row without a VIN and exactly one other row
    /// whose VIN and resolution proof match it; every other case returns the input list unchanged.
    /// </summary>
    internal static async Task<IReadOnlyList<VehicleSummary>> OfferCarfaxVinEnrichmentAsync(
        this MainWindow mainWindow,
        IReadOnlyList<VehicleSummary> searchResults)
    {
        // Accept only one saved PitPro row without a VIN and one CARFAX result that
        // matches its suggested VIN and resolution proof.
        var sources = searchResults.Where(row =>
            row.Id > 0 &&
            string.IsNullOrWhiteSpace(row.Vin) &&
            row.CarfaxRelatedVehicleId == row.Id &&
            ProductNavigationPolicy.LooksLikeVin(row.SuggestedVin) &&
            !string.IsNullOrWhiteSpace(row.CarfaxResolutionProof)).ToArray();
        // Zero sources, or two saved rows both pointing at suggestions, count as ambiguous, so no
        // prompt is shown.
        if (sources.Length != 1)
        {
            return searchResults;
        }

        var source = sources[0];
        // The candidate must be a different row tied back to the source, with a VIN equal to the
        // source's SuggestedVin (ignoring case) and the same proof string (ordinal).
        var candidates = searchResults.Where(row =>
            row.Id != source.Id &&
            row.CarfaxRelatedVehicleId == source.Id &&
            ProductNavigationPolicy.LooksLikeVin(row.Vin) &&
            string.Equals(row.Vin, source.SuggestedVin, StringComparison.OrdinalIgnoreCase) &&
            string.Equals(row.CarfaxResolutionProof, source.CarfaxResolutionProof, StringComparison.Ordinal)).ToArray();
        if (candidates.Length != 1)
        {
            return searchResults;
        }

        var candidate = candidates[0];
        // Hide the spinner while the user makes this explicit confirmation.
        if (mainWindow.isBusy)
        {
            mainWindow.isBusy = false;
            mainWindow.OnPropertyChanged(nameof(MainWindow.BusyVisibility));
        }

        // Any answer other than true, whether "No" or "Cancel", takes the decline path below.
        var choice = await mainWindow.ShowDriveChoiceAsync(
            $"PitPro has {source.DisplayName} saved for plate {source.Plate}, but it has no VIN.\n\nCARFAX found the exact same year, make, model, engine, and trim:\n{candidate.Year} {candidate.Make} {candidate.Model}\nEngine: {candidate.Engine}\nTrim: {candidate.Trim}\nVIN: {candidate.Vin}\n\nUse the CARFAX VIN on this saved PitPro vehicle?",
            "Yes · Use CARFAX VIN",
            "No · Use PitPro",
            "CARFAX · EXACT MATCH",
            "Use the CARFAX VIN?",
            cancelLabel: "Cancel");
        if (choice != true)
        {
            mainWindow.FooterRight = "PitPro vehicle selected. No VIN was added.";
            // Declining drops the related candidate rows and rewrites the source so it no longer
            // qualifies for enrichment or confirmation. For example, [saved 42 without VIN,
            // external row for 42, unrelated row] becomes [rewritten 42, unrelated row]. This path
            // runs outside the try, so the spinner stays hidden.
            return searchResults.Where(row => row.Id == source.Id || row.CarfaxRelatedVehicleId != source.Id)
                .Select(row => row.Id == source.Id
                    ? row with
                    {
                        SuggestedVin = "",
                        CarfaxRelatedVehicleId = 0,
                        CarfaxResolutionProof = "",
                        RequiresIdentityConfirmation = false,
                        CarfaxVerificationMessage = "PitPro saved vehicle · VIN remains unknown."
                    }
                    : row).ToArray();
        }

        try
        {
            mainWindow.BusyText = "Adding confirmed CARFAX VIN";
            mainWindow.isBusy = true;
            mainWindow.OnPropertyChanged(nameof(MainWindow.BusyVisibility));
            // On success the enriched row takes the source's place in the original order, and the
            // now-redundant candidate rows are removed.
            var enriched = await mainWindow.api.ResolveCarfaxVehicleIdentityAsync(source, candidate, true, mainWindow.lifetime.Token);
            mainWindow.FooterRight = "CARFAX VIN added to the existing PitPro vehicle. Customer, orders, and complete history were preserved.";
            var updated = new List<VehicleSummary>();
            foreach (var row in searchResults)
            {
                if (row.CarfaxRelatedVehicleId == source.Id && row.Id != source.Id)
                {
                    continue;
                }
                updated.Add(row.Id == source.Id ? enriched : row);
            }
            return updated;
        }
        catch (Exception error)
        {
            // On failure the original list is returned unchanged and the error text goes to the
            // footer; the finally block clears the busy state after both success and failure.
            FileLogger.Error("CARFAX matching VIN enrichment failed.", error);
            mainWindow.FooterRight = "VIN was not added: " + error.Message;
            return searchResults;
        }
        finally
        {
            mainWindow.isBusy = false;
            mainWindow.OnPropertyChanged(nameof(MainWindow.BusyVisibility));
        }
    }

    /// <summary>
    /// Handles a tap on a result card. Only the customer is cleared here. The vehicle is replaced
    /// after enrichment and, when needed, physical confirmation. A declined confirmation or a stale
    /// generation returns without changing the selection. Tool sources then open specs or TPMS, and
    /// every other source opens the confirmation screen.
    /// </summary>
    internal static async Task HandleVehicleSelectedAsync(this MainWindow mainWindow, ActionCard card)
    {
        var vehicle = (VehicleSummary)card.Payload!;
        var customerVehicleGeneration = mainWindow.customerVehicleContextGuard.BeginTransition();
        var clearCustomerVehicleContext = !mainWindow.customerVehicleLookupFromOpenOrders &&
            (mainWindow.vehicleLookupSource == "start" || mainWindow.vehicleLookupSource == "full-service");
        if (clearCustomerVehicleContext)
        {
            mainWindow.selectedCustomer = null;
            mainWindow.pendingCustomerId = null;
        }

        // Result payloads are collected from the current cards; header and menu cards have no
        // VehicleSummary payload and drop out.
        var displayedResults = mainWindow.Cards.Select(item => item.Payload).OfType<VehicleSummary>().ToArray();
        var updatedVehicle = await mainWindow.ResolveCarfaxVinlessVehicleAsync(vehicle, displayedResults);
        if (!mainWindow.customerVehicleContextGuard.IsCurrent(customerVehicleGeneration))
        {
            FileLogger.Warning("Ignored stale vehicle selection response.");
            return;
        }
        if (updatedVehicle is null)
        {
            return;
        }
        vehicle = updatedVehicle;
        // Selecting the same existing PitPro row must remain a direct PitPro selection,
        // even when an unrelated CARFAX row is also visible. Only explicitly confirm
        // real identity ambiguity, such as multiple CARFAX rows or an exact CARFAX VIN replacement.
        var explicitlySelectedSavedRow = CarfaxVehicleIdentity.IsExplicitSavedPitProChoice(vehicle, displayedResults);
        if (!explicitlySelectedSavedRow && !mainWindow.ConfirmCarfaxVehicleIdentity(vehicle))
        {
            return;
        }
        mainWindow.selectedVehicle = vehicle;
        // Only an unsaved row with a full VIN is also kept as the pending decoded vehicle,
        // matching what a VIN decode would leave.
        if (vehicle.Id <= 0 && ProductNavigationPolicy.LooksLikeVin(vehicle.Vin))
        {
            mainWindow.pendingDecodedVehicle = vehicle;
        }
        await mainWindow.RememberVehicleProfileAsync(vehicle);
        if (mainWindow.vehicleLookupSource == "tool-specs" || mainWindow.vehicleLookupSource == "tool-tpms")
        {
            if (mainWindow.vehicleLookupSource == "tool-specs")
            {
                await mainWindow.ShowSelectedVehicleSpecsAsync("spec-fitments");
            }
            else
            {
                await mainWindow.ShowTpmsServiceAsync(vehicle);
            }
        }
        else
        {
            mainWindow.ShowVehicleConfirmation(vehicle);
        }
    }

    /// <summary>
    /// Opens the TPMS screen for a vehicle. Specs are fetched and loaded only for saved vehicles
    /// (Id &gt; 0). Unsaved vehicles go straight to the cards, and the tire card's text comes from
    /// TpmsSummaryText.
    /// </summary>
    internal static async Task ShowTpmsServiceAsync(this MainWindow mainWindow, VehicleSummary vehicle)
    {
        await mainWindow.WithBusyAsync("Loading TPMS service", async () =>
        {
            mainWindow.selectedVehicle = vehicle;
            await mainWindow.RememberVehicleProfileAsync(vehicle);
            if (vehicle.Id > 0)
            {
                var specs = await mainWindow.api.GetVehicleSpecsAsync(vehicle.Id, mainWindow.lifetime.Token);
                mainWindow.LoadSpecCardsAndSections(specs);
            }

            mainWindow.currentScreen = "tpms-service";
            mainWindow.HeaderTitle = "TPMS Service";
            mainWindow.ScreenTitle = "Tire pressure / TPMS";
            mainWindow.ScreenSubtitle = ProductNavigationPolicy.CompactJoin([vehicle.DisplayName, vehicle.Plate, vehicle.Vin]);
            mainWindow.showInput = false;
            mainWindow.showInvoice = false;
            mainWindow.CardColumns = 2;
            mainWindow.Cards.Clear();
            mainWindow.Cards.Add(mainWindow.MenuCard("vehicle-specs-card", "Vehicle Specs", "Open complete vehicle specs.", "Specs", mainWindow.green, "\uE804"));
            mainWindow.Cards.Add(mainWindow.MenuCard("tpms-spec-tires", "Tire Specs", mainWindow.TpmsSummaryText(), "Pressure", mainWindow.blue, "\uE90F"));
            mainWindow.Cards.Add(mainWindow.InfoCard("tpms-check", "TPMS Service", "Check sensor status, relearn procedure, and pressure placard values.", "Ready", mainWindow.orange, "\uE9D9"));
        }, false, false, false);
        mainWindow.RefreshShell(forceCatalogImageRefresh: true);
    }

    /// <summary>
    /// Joins the label and value of up to the first three "spec-tires" rows through CompactJoin,
    /// e.g. two rows give "Front: 35 psi" and "Rear: 33 psi" joined. It falls back to the fixed
    /// hint when the section is missing or the joined text is blank.
    /// </summary>
    internal static string TpmsSummaryText(this MainWindow mainWindow)
    {
        if (mainWindow.currentSpecSections.TryGetValue("spec-tires", out var rows))
        {
            var summary = ProductNavigationPolicy.CompactJoin(rows.Take(3).Select(row => $"{row.Label}: {row.Value}").ToArray());
            if (!string.IsNullOrWhiteSpace(summary))
            {
                return summary;
            }
        }

        return "Open tire pressure and lug torque specs.";
    }

    /// <summary>
    /// Selects a vehicle from a customer's list. selectedVehicle is set before
    /// QueueSelectedVehicleProfileLoad, because that method does nothing unless the selected
    /// vehicle's Id matches. pendingOpenOrderVehicle is set only when OpenOrderId is positive, and
    /// it decides whether the actions screen offers Resume or Start.
    /// </summary>
    internal static async Task HandleCustomerVehicleSelectedAsync(this MainWindow mainWindow, ActionCard card)
    {
        var vehicle = (VehicleSummary)card.Payload!;
        mainWindow.selectedVehicle = vehicle;
        mainWindow.vehicleOdometerBackToCustomerConfirm = false;
        mainWindow.pendingOpenOrderVehicle = vehicle.OpenOrderId.GetValueOrDefault() > 0 ? vehicle : null;
        mainWindow.QueueSelectedVehicleProfileLoad(vehicle);
        mainWindow.isQuickSaleFlow = false;
        mainWindow.ShowCustomerVehicleActions(vehicle);
        // The method has no real await, so this keeps it an async Task for callers that await it.
        await Task.CompletedTask;
    }

    internal static void QueueSelectedVehicleProfileLoad(this MainWindow mainWindow, VehicleSummary vehicle)
    {
        // A vehicle that is no longer the selected one is ignored, so no oil-spec context is
        // started for it.
        if (mainWindow.selectedVehicle?.Id != vehicle.Id)
        {
            return;
        }

        // The new context generation goes to the background load so that a failure marks the
        // context failed only if no newer transition has started.
        var contextGeneration = mainWindow.BeginVehicleOilSpecContextTransition(vehicle.Id);
        var loadTask = mainWindow.LoadSelectedVehicleProfileInBackgroundAsync(vehicle, contextGeneration);
        // The task is stored and not awaited, so selection returns immediately while other code
        // can await vehicleOilSpecsLoadTask.
        mainWindow.vehicleOilSpecsLoadTask = loadTask;
    }

    /// <summary>
    /// Caches the profile and, for saved vehicles, loads oil specs, refreshes the visible oil
    /// selection and then money bindings, in that order. Cancellation and other errors both fail
    /// the context when it is still current, but only other errors put a message in the footer.
    /// </summary>
    internal static async Task LoadSelectedVehicleProfileInBackgroundAsync(this MainWindow mainWindow, VehicleSummary vehicle, long contextGeneration)
    {
        try
        {
            await mainWindow.RememberVehicleProfileAsync(vehicle);
            if (vehicle.Id > 0)
            {
                await mainWindow.LoadSelectedVehicleOilSpecsAsync(vehicle.Id);
                await mainWindow.RefreshVisibleOilSelectionAfterFitmentAsync(vehicle.Id);
                mainWindow.RefreshMoneyBindings();
            }
        }
        catch (OperationCanceledException)
        {
            mainWindow.FailVehicleOilSpecContextIfCurrent(vehicle.Id, contextGeneration);
        }
        catch (Exception error)
        {
            mainWindow.FailVehicleOilSpecContextIfCurrent(vehicle.Id, contextGeneration);
            mainWindow.FooterRight = "Vehicle specs preload skipped: " + error.Message;
        }
    }

    /// <summary>
    /// Shows the actions screen for one of the customer's vehicles. It first clears the reprint and
    /// print-history context so an earlier order's print state cannot carry over. Plate and VIN are
    /// labelled only when they are non-empty. The first card is Resume when pendingOpenOrderVehicle
    /// is set and Start Order otherwise, and Order History always follows.
    /// </summary>
    internal static void ShowCustomerVehicleActions(this MainWindow mainWindow, VehicleSummary vehicle)
    {
        mainWindow.selectedReprintOrder = null;
        mainWindow.selectedPrintIdentity = null;
        mainWindow.ClearVehicleOrderHistoryPrintContext();
        mainWindow.currentScreen = "customer-vehicle-actions";
        mainWindow.HeaderTitle = "Customer Vehicle";
        mainWindow.ScreenTitle = vehicle.DisplayName;
        mainWindow.ScreenSubtitle = ProductNavigationPolicy.CompactJoin([
            vehicle.Plate.Length > 0 ? "Plate " + vehicle.Plate : "",
            vehicle.Vin.Length > 0 ? "VIN " + vehicle.Vin : "",
            vehicle.CustomerName
        ]);
        mainWindow.showInput = false;
        mainWindow.showInvoice = false;
        mainWindow.CardColumns = 2;
        mainWindow.Cards.Clear();
        if (mainWindow.pendingOpenOrderVehicle is not null)
        {
            // The order number falls back to "Continue active work" through FirstNonBlank; the
            // total is formatted as currency in the current culture.
            mainWindow.Cards.Add(mainWindow.MenuCard("open-existing-customer-order", "Resume Open Order", MainWindow.FirstNonBlank([vehicle.OpenOrderNumber, "Continue active work"]), vehicle.OpenOrderTotal.ToString("C"), mainWindow.green, "\uE8A5"));
        }
        else
        {
            mainWindow.Cards.Add(mainWindow.MenuCard("customer-vehicle-start", "Start Order", "Enter the current odometer and begin service.", "New sale", mainWindow.red, "\uE710"));
        }

        mainWindow.Cards.Add(mainWindow.MenuCard(
            "customer-vehicle-history",
            "Order History",
            "Review completed sales and every saved line item for this vehicle.",
            "Sales",
            mainWindow.blue,
            "\uE81C"));
        mainWindow.RefreshShell(forceCatalogImageRefresh: true);
    }

    /// <summary>
    /// Uses ActualHeight once the window is laid out and the requested Height before that. A height
    /// from 1 up to 819 gives 4 rows per page, e.g. 768 gives 4. A height of 820 or more, zero, or
    /// NaN gives 6, e.g. 1080 gives 6.
    /// </summary>
    internal static int VehicleOrderHistoryPageSize(this MainWindow mainWindow)
    {
        var height = mainWindow.ActualHeight > 0 ? mainWindow.ActualHeight : mainWindow.Height;
        return height > 0 && height < 820 ? 4 : 6;
    }

}
