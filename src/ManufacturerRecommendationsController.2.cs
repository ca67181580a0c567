using System.Threading;

namespace MelreVo;

/// <summary>
/// Manufacturer recommendations are optional vehicle intelligence. They never
/// hold the checkout process hostage: failure clears the panel, leaves the
/// captured ticket untouched, and logs only the exact request failure.
/// </summary>
internal static class ManufacturerRecommendationsController
{
    /// <summary>
    /// Bumping the generation makes IsCurrentManufacturerRecommendationRequest fail for any request
    /// still in flight, so its late result and its finally block both leave this cleared panel
    /// alone.
    /// </summary>
    internal static void ClearManufacturerRecommendations(this MainWindow window)
    {
        // Also invalidates an already-started request after the clerk changes,
        // clears, or abandons the selected vehicle.
        Interlocked.Increment(ref window.manufacturerRecommendationsRequestGeneration);
        window.showManufacturerRecommendations = false;
        window.isManufacturerRecommendationsLoading = false;
        window.manufacturerRecommendationsStatus = "";
        window.ManufacturerRecommendations.Clear();
        NotifyManufacturerRecommendationBindings(window);
    }

    /// <summary>
    /// Does nothing without a saved vehicle (Id above zero) or while a load is running, which keeps
    /// one request per panel. The generation is bumped before the panel is reset, so an earlier
    /// request that finishes later is discarded.
    /// </summary>
    internal static async Task OpenManufacturerRecommendationsAsync(this MainWindow window)
    {
        var vehicle = window.selectedVehicle;
        if (vehicle is not { Id: > 0 } || window.isManufacturerRecommendationsLoading)
        {
            return;
        }

        // The Id is captured now because selectedVehicle can change during the await; staleness
        // compares against this copy.
        int vehicleId = vehicle.Id;
        long requestGeneration = Interlocked.Increment(ref window.manufacturerRecommendationsRequestGeneration);
        window.showManufacturerRecommendations = true;
        window.isManufacturerRecommendationsLoading = true;
        window.manufacturerRecommendationsStatus = "Loading manufacturer recommendations…";
        window.ManufacturerRecommendations.Clear();
        NotifyManufacturerRecommendationBindings(window);
        KeyboardFocusController.FocusFirstInteractiveControl(window);

        // Linked to the window lifetime so closing the window cancels the call as well as the
        // eight-second limit.
        using var timeout = CancellationTokenSource.CreateLinkedTokenSource(window.lifetime.Token);
        // A vehicle action must feel immediate. Slow or stale network calls are
        // not allowed to leave the panel saying "loading" indefinitely.
        timeout.CancelAfter(TimeSpan.FromSeconds(8));

        try
        {
            var results = await window.api.GetManufacturerRecommendationsAsync(vehicleId, timeout.Token);
            // A result is applied only if no newer open or clear happened and the same vehicle is
            // still selected.
            if (!window.IsCurrentManufacturerRecommendationRequest(requestGeneration, vehicleId))
            {
                FileLogger.Info($"Ignored stale manufacturer recommendations. RequestedVehicle={vehicleId}; CurrentVehicle={window.selectedVehicle?.Id ?? 0}.");
                return;
            }

            // Rows missing a service or an action are dropped before the 36-row cap, so the cap
            // counts only displayable rows.
            foreach (var result in results
                .Where(row => !string.IsNullOrWhiteSpace(row.Service)
                    && !string.IsNullOrWhiteSpace(row.Action))
                .Take(36))
            {
                window.ManufacturerRecommendations.Add(result);
            }

            window.manufacturerRecommendationsStatus = window.ManufacturerRecommendations.Count == 0
                ? "No manufacturer recommendations were found for this exact vehicle."
                : "";
        }
        catch (OperationCanceledException) when (window.lifetime.IsCancellationRequested)
        {
            // Store disposal must win over a background enrichment request. This
            // is shutdown control flow, not a user-visible API fault.
        }
        catch (Exception exception)
        {
            // A timeout arrives here as an OperationCanceledException because the lifetime was not
            // cancelled. A stale request fails silently so it does not overwrite the newer panel's
            // status.
            if (window.IsCurrentManufacturerRecommendationRequest(requestGeneration, vehicleId))
            {
                window.manufacturerRecommendationsStatus = "Manufacturer recommendations are temporarily unavailable. The order can continue normally.";
                FileLogger.Warning($"Optional manufacturer recommendations unavailable. VehicleId={vehicleId}; Reason={exception.Message}");
            }
        }
        finally
        {
            // Old and canceled requests must not clear a newer panel's busy
            // indicator. Only the latest vehicle request owns this lifecycle; when
            // its vehicle changed without a newer request, the panel is cleared.
            if (window.IsCurrentManufacturerRecommendationRequest(requestGeneration, vehicleId))
            {
                window.isManufacturerRecommendationsLoading = false;
                NotifyManufacturerRecommendationBindings(window);
            }
            else if (requestGeneration == Interlocked.Read(ref window.manufacturerRecommendationsRequestGeneration))
            {
                ClearManufacturerRecommendations(window);
            }
        }
    }

    /// <summary>
    /// Hides the panel but keeps the loaded rows and the generation, unlike
    /// ClearManufacturerRecommendations.
    /// </summary>
    internal static void CloseManufacturerRecommendations(this MainWindow window)
    {
        window.showManufacturerRecommendations = false;
        NotifyManufacturerRecommendationBindings(window);
    }

    private static bool IsCurrentManufacturerRecommendationRequest(this MainWindow window, long generation, int vehicleId) =>
        generation == Interlocked.Read(ref window.manufacturerRecommendationsRequestGeneration)
        && window.selectedVehicle?.Id == vehicleId;

    private static void NotifyManufacturerRecommendationBindings(this MainWindow window)
    {
        window.OnPropertyChanged(nameof(MainWindow.ManufacturerRecommendations));
        window.OnPropertyChanged(nameof(MainWindow.ManufacturerRecommendationsBadgeVisibility));
        window.OnPropertyChanged(nameof(MainWindow.ManufacturerRecommendationsOverlayVisibility));
        window.OnPropertyChanged(nameof(MainWindow.ManufacturerRecommendationsBadgeText));
        window.OnPropertyChanged(nameof(MainWindow.ManufacturerRecommendationsVehicleText));
        window.OnPropertyChanged(nameof(MainWindow.ManufacturerRecommendationsSummaryText));
        window.OnPropertyChanged(nameof(MainWindow.ManufacturerRecommendationsStatusText));
        window.OnPropertyChanged(nameof(MainWindow.ManufacturerRecommendationsStatusVisibility));
        window.OnPropertyChanged(nameof(MainWindow.ManufacturerRecommendationsListVisibility));
        // The open command's enablement depends on the loading flag, so it must be requeried with
        // every binding refresh.
        if (window.OpenManufacturerRecommendationsCommand is RelayCommand command)
        {
            command.RaiseCanExecuteChanged();
        }
    }
}
