/*
 * Takes one scanned VIN through a search, then either reuses the saved vehicle or decodes and
 * saves a new one, loads its owner when there is one, and opens a fresh one-screen order workspace
 * for it. An overlay on the window reports each step or the failure. RunAsync drives the whole
 * path. After each await it calls IsCurrent with the generation number it took at the start, so a
 * newer run, a lost sign-in or window shutdown makes the older run stop without touching the
 * window. All shared state lives in MainWindow fields: the running flag, the generation counter
 * and the overlay fields that ShowProgress, ShowError and Close set before raising change
 * notifications.
 */
using System.Windows.Threading;

namespace MelreVo;

/// <summary>
/// Creates, or appropriately reuses, the vehicle for one scanned VIN and opens
/// its independent workspace. Every outbound save receives an exact SyviDex VIN.
/// </summary>
internal static class ScannedVinVehicleWorkflowController
{
    /// <summary>
    /// Returns silently, with no overlay, when a run is already in progress or the VIN fails
    /// validation, so a second scan during a run is dropped rather than queued.
    /// </summary>
    internal static async Task RunAsync(MainWindow window, string vin)
    {
        if (window.scannedVinWorkflowRunning) return;

        // Null becomes empty, then the text is trimmed and upper-cased, e.g. "  abc123 " becomes
        // "ABC123"; every later search, decode and save uses this form.
        string normalizedVin = (vin ?? "").Trim().ToUpperInvariant();
        if (!BarcodeScannerPolicy.IsValidVin(normalizedVin)) return;

        window.scannedVinWorkflowRunning = true;
        // The number taken here identifies this run; any later increment of the counter makes
        // IsCurrent false for it.
        int generation = Interlocked.Increment(ref window.scannedVinWorkflowGeneration);
        ShowProgress(window, normalizedVin, "Searching SyviDex for this exact VIN…");

        try
        {
            IReadOnlyList<VehicleSummary> exactVinResults = await window.api.SearchVehiclesAsync(
                normalizedVin,
                window.DefaultStateCode,
                window.lifetime.Token);
            // A stale run returns without closing the overlay; the finally block still runs.
            if (!IsCurrent(window, generation)) return;

            // The same result list is examined twice: first for a saved vehicle, then, only if
            // none was found, for a decoded one. An ambiguous result throws, and the general catch
            // logs it and shows its message in the overlay.
            ScannedVinSavedMatch savedMatch =
                ScannedVinVehicleWorkflowPolicy.ResolveSavedMatch(exactVinResults, normalizedVin);
            if (savedMatch.Kind == ScannedVinSavedMatchKind.Ambiguous)
                throw new InvalidOperationException(
                    "More than one saved vehicle has this VIN. No order was changed. A manager must review the duplicate vehicle records.");

            bool created = false;
            VehicleSummary vehicle;
            if (savedMatch.Vehicle is { } existingVehicle)
            {
                vehicle = existingVehicle;
                ShowProgress(window, normalizedVin, "Saved vehicle found. Loading its current owner and service information…");
            }
            else
            {
                ScannedVinSavedMatch decodedMatch =
                    ScannedVinVehicleWorkflowPolicy.ResolveDecodedMatch(exactVinResults, normalizedVin);
                if (decodedMatch.Kind == ScannedVinSavedMatchKind.Ambiguous)
                    throw new InvalidOperationException(
                        "More than one decoded vehicle matched this VIN. No vehicle was created. Search from Find Vehicle and review the results.");

                // Offline mode is checked only after no saved match was found, so a saved vehicle
                // still opens offline; only decoding and creating are refused.
                if (window.api.IsOfflineMode)
                    throw new InvalidOperationException(
                        "This VIN is not saved locally. Connect to SyviDex to decode and create the vehicle, then scan it again.");

                VehicleSummary decoded;
                // A decoded entry already in the search results is used as is, which skips the
                // decode call.
                if (decodedMatch.Vehicle is { } decodedVehicle)
                {
                    decoded = decodedVehicle;
                    ShowProgress(window, normalizedVin, "Vehicle decoded. Preparing a new store vehicle…");
                }
                else
                {
                    ShowProgress(window, normalizedVin, "Vehicle is new to this store. Decoding the VIN…");
                    decoded = await window.api.DecodeVehicleAsync(
                        normalizedVin,
                        "",
                        window.lifetime.Token);
                    if (!IsCurrent(window, generation)) return;
                }

                // The comparison ignores case and surrounding spaces. On any other difference,
                // including a blank VIN, a copy carrying the scanned VIN replaces the decoded
                // record, so the save below receives the exact scanned VIN.
                if (!string.Equals((decoded.Vin ?? "").Trim(), normalizedVin, StringComparison.OrdinalIgnoreCase))
                    decoded = decoded with { Vin = normalizedVin };

                ShowProgress(window, normalizedVin, "Saving the vehicle without assigning a customer…");
                vehicle = await window.customerVehicleCoordinator.CreateVehicleAsync(
                    0,
                    normalizedVin,
                    null,
                    "",
                    window.DefaultStateCode,
                    decoded,
                    true,
                    false);
                if (!IsCurrent(window, generation)) return;
                // created is true only when the saved vehicle came back without an authoritative
                // owner; if the server attached one, the workspace treats it like a loaded saved
                // vehicle.
                created = !ScannedVinVehicleWorkflowPolicy.HasAuthoritativeOwner(vehicle);
            }

            CustomerSummary? owner = null;
            if (ScannedVinVehicleWorkflowPolicy.HasAuthoritativeOwner(vehicle))
            {
                // When the vehicle has a non-blank saved customer name, the filter catches any
                // exception here, cancellation included, and builds a minimal owner from that
                // name. With a blank name the exception reaches the outer handlers.
                try
                {
                    owner = await window.api.GetCustomerAsync(
                        vehicle.CustomerId,
                        window.lifetime.Token);
                    if (!IsCurrent(window, generation)) return;
                }
                catch when (!string.IsNullOrWhiteSpace(vehicle.CustomerName))
                {
                    // A retained exact-VIN attachment is sufficient for the
                    // owner card and Walk-In handoff if the full record cannot
                    // be read. No customer detail is invented beyond the saved
                    // display name already recorded by the server.
                    owner = new CustomerSummary(
                        vehicle.CustomerId,
                        vehicle.CustomerName.Trim().ToUpperInvariant(),
                        "",
                        "Vehicle owner",
                        "",
                        "",
                        "",
                        "",
                        "",
                        "",
                        "",
                        "",
                        "",
                        false,
                        false);
                }
            }

            // Checked again because the fallback path above can swallow a cancellation or outlive
            // a newer run.
            if (!IsCurrent(window, generation)) return;
            ShowProgress(window, normalizedVin, "Opening a separate vehicle workspace…");
            await OpenFreshWorkspaceAsync(window, vehicle, owner, created, generation);
            // The overlay is closed only by a run that is still current; a stale run leaves it for
            // the newer one.
            if (IsCurrent(window, generation)) Close(window);
        }
        catch (OperationCanceledException) when (window.lifetime.IsCancellationRequested)
        {
            Close(window);
        }
        catch (Exception ex)
        {
            FileLogger.Error("Scanner VIN workflow failed for " + normalizedVin + ".", ex);
            ShowError(window, normalizedVin, ex.Message);
        }
        finally
        {
            // The flag is cleared only while this run's generation is still the latest one.
            if (generation == Volatile.Read(ref window.scannedVinWorkflowGeneration))
                window.scannedVinWorkflowRunning = false;
        }
    }

    /// <summary>
    /// A run is current only if all four hold: no newer generation, an api object exists, it is
    /// authenticated, and the window lifetime is not cancelled.
    /// </summary>
    private static bool IsCurrent(MainWindow window, int generation) =>
        generation == Volatile.Read(ref window.scannedVinWorkflowGeneration) &&
        window.api is not null &&
        window.api.IsAuthenticated &&
        !window.lifetime.IsCancellationRequested;

    /// <summary>
    /// Starts the new one-screen order first and rechecks currency. The customer, walk-in and
    /// odometer fields are set only after that start has completed.
    /// </summary>
    private static async Task OpenFreshWorkspaceAsync(
        MainWindow window,
        VehicleSummary vehicle,
        CustomerSummary? owner,
        bool created,
        int generation)
    {
        await StartNewOrderController.StartOneScreenOrderAsync(window);
        if (!IsCurrent(window, generation)) return;

        window.selectedCustomer = owner;
        // With no owner the order stays Walk-In.
        window.isWalkInCustomer = owner is null;
        window.workflowOdometer = null;
        // Three outcomes: a newly created vehicle, a saved vehicle with no owner, or a saved
        // vehicle with its owner's display name.
        window.FooterRight = created
            ? "Vehicle created from the scanned VIN. Customer remains Walk-In until you choose one."
            : owner is null
                ? "Saved vehicle loaded. No customer is attached to this vehicle."
                : "Saved vehicle and current owner " + owner.DisplayName + " loaded.";
        ShellPresentationController.RefreshShell(window);
        OneScreenVehicleIdentityController.ShowOneScreenOdometerPrompt(window, vehicle, false);
    }

    /// <summary>
    /// Hides the overlay and clears the error flag but raises only the two visibility
    /// notifications; the VIN and message fields keep their last values.
    /// </summary>
    internal static void Close(MainWindow window)
    {
        window.showScannedVinWorkflowOverlay = false;
        window.scannedVinWorkflowError = false;
        window.OnPropertyChanged(nameof(MainWindow.ScannedVinWorkflowOverlayVisibility));
        window.OnPropertyChanged(nameof(MainWindow.ScannedVinWorkflowErrorVisibility));
    }

    private static void ShowProgress(MainWindow window, string vin, string message)
    {
        window.showScannedVinWorkflowOverlay = true;
        window.scannedVinWorkflowError = false;
        window.scannedVinWorkflowVin = vin;
        window.scannedVinWorkflowMessage = message;
        RefreshBindings(window);
    }

    /// <summary>
    /// Differs from ShowProgress only in setting the error flag and writing the footer, which
    /// states that no order or customer association changed.
    /// </summary>
    private static void ShowError(MainWindow window, string vin, string message)
    {
        window.showScannedVinWorkflowOverlay = true;
        window.scannedVinWorkflowError = true;
        window.scannedVinWorkflowVin = vin;
        window.scannedVinWorkflowMessage = message;
        window.FooterRight = "VIN scan could not be completed. No current order or customer association was changed.";
        RefreshBindings(window);
    }

    /// <summary>
    /// Raises all five overlay bindings, so whichever of progress or error is set becomes visible
    /// together with the VIN and message.
    /// </summary>
    private static void RefreshBindings(MainWindow window)
    {
        window.OnPropertyChanged(nameof(MainWindow.ScannedVinWorkflowOverlayVisibility));
        window.OnPropertyChanged(nameof(MainWindow.ScannedVinWorkflowVin));
        window.OnPropertyChanged(nameof(MainWindow.ScannedVinWorkflowMessage));
        window.OnPropertyChanged(nameof(MainWindow.ScannedVinWorkflowProgressVisibility));
        window.OnPropertyChanged(nameof(MainWindow.ScannedVinWorkflowErrorVisibility));
    }
}
