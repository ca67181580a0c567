/*
 * Drives the main window's overlay of a vehicle's OEM maintenance schedule through extension
 * methods over window fields. Opening empties the list, marks it loading, fetches rows for the
 * selected vehicle and fills it, while clear and close empty it again. Every open and clear
 * atomically bumps a request generation. That counter, the customer/vehicle context guard and a
 * vehicle comparison decide whether a finished fetch may still touch the window. A late response
 * therefore never lands on another vehicle or on an overlay already dismissed.
 */
namespace MelreVo;

internal static class ManufacturerRecommendationsController
{
    /// <summary>
    /// Bumping the generation first makes any fetch still in flight stale, so its results and its
    /// finally block leave the window alone.
    /// </summary>
    internal static void ClearManufacturerRecommendations(this MainWindow window)
    {
        Interlocked.Increment(ref window.manufacturerRecommendationsRequestGeneration);
        window.showManufacturerRecommendations = false;
        window.isManufacturerRecommendationsLoading = false;
        window.manufacturerRecommendationsStatus = "";
        window.ManufacturerRecommendations.Clear();
        NotifyManufacturerRecommendationBindings(window);
    }

    internal static async Task OpenManufacturerRecommendationsAsync(this MainWindow window)
    {
        var vehicle = window.selectedVehicle;
        // A second open while one is loading is ignored instead of starting a parallel request.
        if (vehicle is null || window.isManufacturerRecommendationsLoading) return;

        var selectionGeneration = window.customerVehicleContextGuard.Capture();
        var requestGeneration = Interlocked.Increment(
            ref window.manufacturerRecommendationsRequestGeneration);
        window.showManufacturerRecommendations = true;
        window.isManufacturerRecommendationsLoading = true;
        window.manufacturerRecommendationsStatus = "";
        window.ManufacturerRecommendations.Clear();
        NotifyManufacturerRecommendationBindings(window);
        window.FocusOpenedOverlay(window.ManufacturerRecommendationsOverlayRoot);

        // Linking to the window lifetime lets shutdown cancel the call. The eight-second limit
        // cancels only this token and is not caught by the shutdown filter, so a timeout is
        // reported as unavailable like any other failure.
        using var timeout = CancellationTokenSource.CreateLinkedTokenSource(window.lifetime.Token);
        timeout.CancelAfter(TimeSpan.FromSeconds(8));

        try
        {
            // A vehicle with no saved id is looked up by identity, which needs a complete catalog
            // preview plus an engine. Otherwise the status says what to select, and finally still
            // clears loading because the request is current.
            if (vehicle.Id <= 0
                && (!VehicleCatalogPreview.CanOpen(vehicle)
                    || string.IsNullOrWhiteSpace(vehicle.Engine)))
            {
                window.manufacturerRecommendationsStatus =
                    "Select the vehicle's year, make, model, and engine to look up its schedule.";
                return;
            }

            var recommendations = vehicle.Id > 0
                ? await window.api.GetManufacturerRecommendationsAsync(
                    vehicle.Id, timeout.Token)
                : await window.api.GetManufacturerRecommendationsForIdentityAsync(
                    vehicle, timeout.Token);
            // Checked after the await because the customer, vehicle or overlay may have changed
            // while the call ran.
            if (!IsCurrentManufacturerRecommendationRequest(
                    window, requestGeneration, selectionGeneration, vehicle)) return;

            // Rows lacking a service or an action are dropped and at most 36 are kept. An empty
            // list after filtering shows the no-schedule message.
            foreach (var row in recommendations
                .Where(row => !string.IsNullOrWhiteSpace(row.Service) && !string.IsNullOrWhiteSpace(row.Action))
                .Take(36))
                window.ManufacturerRecommendations.Add(row);
            window.manufacturerRecommendationsStatus = window.ManufacturerRecommendations.Count == 0
                ? "No OEM maintenance schedule is available for this exact vehicle."
                : "";
        }
        catch (OperationCanceledException) when (window.lifetime.IsCancellationRequested)
        {
            // Window shutdown cancels the operation; nothing is updated.
        }
        catch (Exception exception)
        {
            if (!IsCurrentManufacturerRecommendationRequest(
                    window, requestGeneration, selectionGeneration, vehicle)) return;
            window.manufacturerRecommendationsStatus =
                "The OEM schedule is temporarily unavailable. Close and reopen to retry.";
            FileLogger.Warning(
                $"Optional manufacturer recommendations unavailable. " +
                $"VehicleId={vehicle.Id}; Reason={exception.Message}");
        }
        finally
        {
            // If the request is stale only because the customer/vehicle context changed, the
            // generation still equals this request's, so this call clears the overlay. If another
            // open or clear bumped the generation, that newer call owns the overlay and nothing
            // happens here.
            if (IsCurrentManufacturerRecommendationRequest(
                    window, requestGeneration, selectionGeneration, vehicle))
            {
                window.isManufacturerRecommendationsLoading = false;
                NotifyManufacturerRecommendationBindings(window);
            }
            else if (requestGeneration
                     == Interlocked.Read(ref window.manufacturerRecommendationsRequestGeneration))
            {
                // A customer/vehicle replacement displays its own preview and clears this
                // overlay. If the captured loading state remains, hide it without
                // overwriting the current order.
                ClearManufacturerRecommendations(window);
            }
        }
    }

    internal static void CloseManufacturerRecommendations(this MainWindow window)
    {
        ClearManufacturerRecommendations(window);
        KeyboardFocusController.FocusFirstInteractiveControl(window);
    }

    /// <summary>
    /// A saved vehicle matches by id alone, while an unsaved one must still match the current
    /// selection by catalog identity.
    /// </summary>
    private static bool IsCurrentManufacturerRecommendationRequest(
        this MainWindow window,
        long generation,
        long selectionGeneration,
        VehicleSummary vehicle) =>
        generation == Interlocked.Read(ref window.manufacturerRecommendationsRequestGeneration)
        && window.customerVehicleContextGuard.IsCurrent(selectionGeneration)
        && (vehicle.Id > 0
            ? window.selectedVehicle?.Id == vehicle.Id
            : VehicleCatalogPreview.MatchesSelection(vehicle, window.selectedVehicle));

    /// <summary>
    /// Refreshes every bound overlay property and re-queries the open command's CanExecute when it
    /// is a RelayCommand.
    /// </summary>
    private static void NotifyManufacturerRecommendationBindings(this MainWindow window)
    {
        window.OnPropertyChanged(nameof(MainWindow.ManufacturerRecommendations));
        window.OnPropertyChanged(nameof(MainWindow.ManufacturerRecommendationsOverlayVisibility));
        window.OnPropertyChanged(nameof(MainWindow.ManufacturerRecommendationsVehicleText));
        window.OnPropertyChanged(nameof(MainWindow.ManufacturerRecommendationsSummaryText));
        window.OnPropertyChanged(nameof(MainWindow.ManufacturerRecommendationsStatusText));
        window.OnPropertyChanged(nameof(MainWindow.ManufacturerRecommendationsStatusVisibility));
        window.OnPropertyChanged(nameof(MainWindow.ManufacturerRecommendationsListVisibility));
        if (window.OpenManufacturerRecommendationsCommand is RelayCommand command)
            command.RaiseCanExecuteChanged();
    }
}
