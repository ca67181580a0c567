// UI-thread coordination for the optional live odometer journey. Manufacturer
// recommendations and the previous visit reading load independently in the
// background and only update the view while the same vehicle is still shown.
namespace MelreVo;

internal static class OdometerTimelineController
{
    /// <summary>
    /// Caps the recommendations stored from the service, the same cap the timeline builder applies.
    /// </summary>
    private const int MaximumCards = 36;
    /// <summary>
    /// A single deadline covers both background loads.
    /// </summary>
    private const int TimeoutSeconds = 8;

    /// <summary>
    /// Bumping the generation first makes any load still running for an earlier vehicle fail its
    /// currency check, so late results cannot overwrite the new vehicle's state. The vehicle's
    /// saved odometer is the previous reading until a history reading replaces it.
    /// </summary>
    internal static void StartOdometerTimeline(this MainWindow window, VehicleSummary vehicle)
    {
        long generation = Interlocked.Increment(ref window.odometerTimelineRequestGeneration);
        window.odometerTimelinePageIndex = 0;
        window.odometerTimelineRecommendations = Array.Empty<ManufacturerMaintenanceRecommendation>();
        window.odometerTimelinePreviousMileage = vehicle.Odometer is > 0 ? vehicle.Odometer : null;
        window.odometerTimelinePreviousSource = vehicle.Id > 0 ? "saved vehicle reading" : "vehicle reading";
        window.odometerTimelineFeatureEnabled =
            window.api.IsFeatureEnabled("oem_odometer_graphs");
        // NumberStyles.None accepts digits only, so a year with spaces or a sign makes the
        // identity unloadable.
        bool identityLoadable = int.TryParse(vehicle.Year, System.Globalization.NumberStyles.None,
            System.Globalization.CultureInfo.InvariantCulture, out int exactYear)
            && exactYear > 0 && !string.IsNullOrWhiteSpace(vehicle.Make)
            && !string.IsNullOrWhiteSpace(vehicle.Model)
            && !string.IsNullOrWhiteSpace(vehicle.Engine);
        // Loading needs the feature flag plus either a saved vehicle id or a full year, make,
        // model and engine; otherwise the unavailable message shows at once.
        window.odometerTimelineLoading = window.odometerTimelineFeatureEnabled
            && (vehicle.Id > 0 || identityLoadable);
        window.odometerTimelineUnavailable = !window.odometerTimelineLoading;
        // Refreshing before the load starts shows the loading or unavailable text at once. The
        // task is discarded and reports back only through window fields.
        window.RefreshOdometerTimeline();
        if (window.odometerTimelineLoading)
            _ = window.LoadOdometerTimelineAsync(vehicle, generation);
    }

    /// <summary>
    /// Stop only bumps the generation and clears loading; it does not redraw, so the current view
    /// stays until the next refresh.
    /// </summary>
    internal static void StopOdometerTimeline(this MainWindow window)
    {
        Interlocked.Increment(ref window.odometerTimelineRequestGeneration);
        window.odometerTimelineLoading = false;
    }

    /// <summary>
    /// Refresh does nothing while the overlay is hidden. Otherwise it rebuilds from the typed
    /// mileage and the cached fields, repaginates, and raises a change for every bound property.
    /// </summary>
    internal static void RefreshOdometerTimeline(this MainWindow window)
    {
        if (!window.showOneScreenOdometerOverlay) return;
        // Text that is not plain digits, or that parses to zero, is passed as no mileage.
        int? mileage = int.TryParse(window.OneScreenOdometerText,
            System.Globalization.NumberStyles.None, System.Globalization.CultureInfo.InvariantCulture,
            out int entered) && entered > 0 ? entered : null;
        window.odometerTimelineView = OdometerRecommendationTimeline.Build(mileage,
            window.odometerTimelinePreviousMileage, window.odometerTimelinePreviousSource,
            window.odometerTimelineRecommendations, window.odometerTimelineLoading,
            window.odometerTimelineUnavailable);
        window.odometerTimelinePage = OdometerRecommendationTimeline.Paginate(
            window.odometerTimelineView.Cards, window.odometerTimelinePageIndex);
        // Writing back the clamped index keeps the stored page valid when the card count shrinks.
        window.odometerTimelinePageIndex = window.odometerTimelinePage.Index;
        window.OnPropertyChanged(nameof(MainWindow.OdometerTimelineHeading));
        window.OnPropertyChanged(nameof(MainWindow.OdometerTimelineSummary));
        window.OnPropertyChanged(nameof(MainWindow.OdometerTimelinePrevious));
        window.OnPropertyChanged(nameof(MainWindow.OdometerTimelineCurrent));
        window.OnPropertyChanged(nameof(MainWindow.OdometerTimelineNext));
        window.OnPropertyChanged(nameof(MainWindow.OdometerTimelineCards));
        window.OnPropertyChanged(nameof(MainWindow.OdometerTimelinePageCaption));
        window.OnPropertyChanged(nameof(MainWindow.OdometerTimelineCanPageBack));
        window.OnPropertyChanged(nameof(MainWindow.OdometerTimelineCanPageForward));
        window.OnPropertyChanged(nameof(MainWindow.OdometerTimelinePagerVisibility));
        window.OnPropertyChanged(nameof(MainWindow.OdometerTimelineEmptyVisibility));
        window.OnPropertyChanged(nameof(MainWindow.OdometerTimelineCardsVisibility));
        window.OnPropertyChanged(nameof(MainWindow.OdometerTimelineFeatureVisibility));
        window.OnPropertyChanged(nameof(MainWindow.OdometerTimelineFallbackVisibility));
    }

    /// <summary>
    /// Only the sign of direction matters, so any positive value moves one page. The bound comes
    /// from the last built page, and Paginate clamps again on refresh.
    /// </summary>
    internal static void ChangeOdometerTimelinePage(this MainWindow window, int direction)
    {
        if (!window.showOneScreenOdometerOverlay || direction == 0) return;
        window.odometerTimelinePageIndex = Math.Clamp(
            window.odometerTimelinePageIndex + Math.Sign(direction),
            0, Math.Max(0, window.odometerTimelinePage.Count - 1));
        window.RefreshOdometerTimeline();
    }

    private static async Task LoadOdometerTimelineAsync(this MainWindow window,
        VehicleSummary vehicle, long generation)
    {
        // The linked source cancels on window shutdown or at the timeout, whichever comes first.
        using var timeout = CancellationTokenSource.CreateLinkedTokenSource(window.lifetime.Token);
        // A result applies only if no later start or stop has run, the overlay is still open, and
        // the same vehicle object is still pending.
        bool IsCurrent() => generation == Interlocked.Read(ref window.odometerTimelineRequestGeneration)
            && window.showOneScreenOdometerOverlay && ReferenceEquals(window.pendingOneScreenVehicle, vehicle);
        timeout.CancelAfter(TimeSpan.FromSeconds(TimeoutSeconds));
        var recommendationTask = LoadRecommendationsAsync();
        // Unsaved vehicles have no history to read, so only recommendations load.
        var visitTask = vehicle.Id <= 0
            ? Task.CompletedTask
            : LoadPreviousVisitAsync();
        // Each loader wraps its work in a catch, so waiting on both lets loading be cleared once
        // both have finished or failed.
        await Task.WhenAll(recommendationTask, visitTask);
        if (IsCurrent())
        {
            window.odometerTimelineLoading = false;
            window.RefreshOdometerTimeline();
        }

        // Saved vehicles are looked up by id and others by identity. Each success refreshes at
        // once, so cards can appear before the visit reading arrives.
        async Task LoadRecommendationsAsync()
        {
            try
            {
                var recommendations = vehicle.Id > 0
                    ? await window.api.GetManufacturerRecommendationsAsync(vehicle.Id, timeout.Token)
                    : await window.api.GetManufacturerRecommendationsForIdentityAsync(vehicle, timeout.Token);
                if (!IsCurrent()) return;
                window.odometerTimelineRecommendations = recommendations.Take(
                    MaximumCards).ToArray();
                window.RefreshOdometerTimeline();
            }
            catch (Exception ex)
            {
                // A failure marks the schedule unavailable only for the current request, but the
                // warning is logged either way.
                if (IsCurrent())
                {
                    window.odometerTimelineUnavailable = true;
                    window.RefreshOdometerTimeline();
                }
                FileLogger.Warning("Optional odometer OEM timeline unavailable: " + ex.Message);
            }
        }

        async Task LoadPreviousVisitAsync()
        {
            try
            {
                // Takes the first history row with a positive odometer, in the order the API
                // returns them.
                var latest = (await window.api.GetVehicleHistoryAsync(vehicle.Id, timeout.Token))
                    .FirstOrDefault(row => row.Odometer is > 0);
                if (!IsCurrent() || latest?.Odometer is not > 0) return;
                window.odometerTimelinePreviousMileage = latest.Odometer;
                // The builder matches this exact source string to word the tips and summary around
                // the recorded visit.
                window.odometerTimelinePreviousSource = "last recorded visit";
                window.RefreshOdometerTimeline();
            }
            catch (Exception ex)
            {
                // On failure the saved vehicle reading stays as the previous mileage.
                FileLogger.Warning("Optional odometer visit comparison unavailable: " + ex.Message);
            }
        }
    }
}
