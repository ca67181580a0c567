/*
 * Runs the exact VIN or plate search for the one-screen vehicle finder and decides when manual
 * vehicle entry may open. Each search takes a generation from the customer-vehicle context guard,
 * and its response or failure is dropped if another transition began meanwhile. Results replace
 * the bound collection, keep an equivalent prior selection and are grouped by lookup source. The
 * manual-entry handler searches unsearched text first and only switches to manual mode when that
 * search finds nothing or an earlier search failed. Each flag change is followed by property
 * notifications so the spinner, no-results and action bindings refresh.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Data;

namespace MelreVo;

internal static class VehicleFinderGuardController
{
    internal static async Task<bool> SearchOneScreenVehicleAsync(this MainWindow @__mainWindow)
    {
        // The trimmed upper-case form is both the query and the stored last search text read by
        // the manual-entry handler.
        var query = @__mainWindow.QuickSaleVehicleLookupText.Trim().ToUpperInvariant();
        // Text shorter than two characters clears the completed and failed flags without
        // searching, so no earlier outcome lingers.
        if (query.Length < 2)
        {
            @__mainWindow.oneScreenVehicleSearchCompleted = false;
            @__mainWindow.oneScreenVehicleSearchFailed = false;
            @__mainWindow.OnPropertyChanged(nameof(MainWindow.OneScreenVehicleNoResultsVisibility));
            NotifyOneScreenVehicleActionStateChanged(@__mainWindow);
            @__mainWindow.FooterRight = "Enter an exact VIN or plate.";
            return false;
        }
        // Only one search runs at a time; a second call returns false without changing any state.
        if (@__mainWindow.oneScreenVehicleSearchInProgress)
            return false;
        // The returned generation is checked after the await to tell whether this search is still
        // the latest transition.
        var customerVehicleGeneration = @__mainWindow.customerVehicleContextGuard.BeginTransition();

        @__mainWindow.oneScreenVehicleSearchCompleted = false;
        @__mainWindow.oneScreenVehicleSearchFailed = false;
        @__mainWindow.oneScreenVehicleLastSearchText = query;
        @__mainWindow.oneScreenVehicleSearchInProgress = true;
        @__mainWindow.OnPropertyChanged(nameof(MainWindow.OneScreenVehicleSearchInProgress));
        @__mainWindow.OnPropertyChanged(nameof(MainWindow.OneScreenVehicleSearchSpinnerVisibility));
        @__mainWindow.OnPropertyChanged(nameof(MainWindow.OneScreenVehicleNoResultsVisibility));
        @__mainWindow.OnPropertyChanged(nameof(MainWindow.OneScreenVehicleNoResultsMessage));
        NotifyOneScreenVehicleActionStateChanged(@__mainWindow);
        try
        {
            // The external plate-to-VIN source is only included for plate-like text when that
            // feature is enabled and ready and the client is online.
            var includeCarfax = !ProductNavigationPolicy.LooksLikeVin(query)
                                && @__mainWindow.externalPlateVinEnabled
                                && @__mainWindow.carfaxQuickvinReady
                                && !@__mainWindow.api.IsOfflineMode;
            var results = await @__mainWindow.api.SearchVehiclesAsync(
                query,
                @__mainWindow.VehicleStateText,
                @__mainWindow.lifetime.Token,
                includeCarfax,
                @__mainWindow.selectedFleetAccount?.Id);
            // A newer transition makes this response stale; it is logged and dropped, leaving the
            // previous results and flags untouched.
            if (!@__mainWindow.customerVehicleContextGuard.IsCurrent(customerVehicleGeneration))
            {
                FileLogger.Warning("Ignored stale one-screen vehicle search response.");
                return false;
            }
            PublishOneScreenVehicleResults(@__mainWindow, results, autoSelectSingleResult: true);
            @__mainWindow.oneScreenVehicleSearchCompleted = true;
            @__mainWindow.OnPropertyChanged(nameof(MainWindow.OneScreenVehicleNoResultsVisibility));
            NotifyOneScreenVehicleActionStateChanged(@__mainWindow);
            var resultCount = @__mainWindow.OneScreenVehicleResults.Count;
            var carfaxCount = @__mainWindow.OneScreenVehicleResults.Count(vehicle =>
                vehicle.IsCarfaxSearchResult);
	        // For example, three results with none from the external source give "3 ... vehicle
	        // matches", while one result was already auto-selected by the publish step.
	        @__mainWindow.FooterRight = resultCount == 0
	            ? "No exact vehicle match. Choose Make / Model to identify it manually."
	            : carfaxCount > 0
                ? "SyviDex and CARFAX records are shown separately. Select the correct vehicle."
	            : resultCount == 1
	            ? "One SyviDex vehicle matched and is selected. Press Enter or choose Use Selected Vehicle."
	            : $"{resultCount} SyviDex vehicle matches. Select the correct vehicle.";
            // True means a current search finished, even when it found nothing.
            return true;
        }
        catch (Exception ex)
        {
            // A stale failure is dropped the same way, so the failed flag is not set for an
            // outdated search.
            if (!@__mainWindow.customerVehicleContextGuard.IsCurrent(customerVehicleGeneration))
            {
                FileLogger.Warning("Ignored stale one-screen vehicle search failure: " + ex.Message);
                return false;
            }
            @__mainWindow.oneScreenVehicleSearchCompleted = false;
            // The failed flag lets the manual-entry handler open manual mode without searching
            // again.
            @__mainWindow.oneScreenVehicleSearchFailed = true;
            @__mainWindow.OnPropertyChanged(nameof(MainWindow.OneScreenVehicleNoResultsVisibility));
            NotifyOneScreenVehicleActionStateChanged(@__mainWindow);
            FileLogger.Error("One-screen vehicle search failed.", ex);
            @__mainWindow.FooterRight =
                "Vehicle search could not be completed. Retry Search, or choose Continue Manually.";
            return false;
        }
        finally
        {
            // The in-progress flag belongs to this search, since no other can start while it is
            // set, so it is cleared even when the context changed and the response was dropped.
            @__mainWindow.oneScreenVehicleSearchInProgress = false;
            @__mainWindow.OnPropertyChanged(nameof(MainWindow.OneScreenVehicleSearchInProgress));
            @__mainWindow.OnPropertyChanged(nameof(MainWindow.OneScreenVehicleSearchSpinnerVisibility));
            @__mainWindow.OnPropertyChanged(nameof(MainWindow.OneScreenVehicleNoResultsVisibility));
            NotifyOneScreenVehicleActionStateChanged(@__mainWindow);
        }
    }

    private static void PublishOneScreenVehicleResults(
        this MainWindow @__mainWindow,
        System.Collections.Generic.IReadOnlyList<VehicleSummary> results,
        bool autoSelectSingleResult)
    {
        // The prior selection is captured before the collection is cleared so it can be matched
        // against the new results.
        var priorSelection = @__mainWindow.OneScreenVehicleSelection;
        @__mainWindow.OneScreenVehicleResults.Clear();
        foreach (var result in results)
            @__mainWindow.OneScreenVehicleResults.Add(result);
        // A prior selection survives only if an equivalent result reappears, otherwise the
        // selection becomes null; with no prior selection, a lone result is selected when
        // requested.
        @__mainWindow.OneScreenVehicleSelection = priorSelection is null
            ? (autoSelectSingleResult && results.Count == 1 ? results[0] : null)
            : results.FirstOrDefault(vehicle => VehicleSearchPresentation.SameResult(
                vehicle, priorSelection));
        var view = CollectionViewSource.GetDefaultView(@__mainWindow.OneScreenVehicleResults);
        // Grouping is installed only when missing, and any other grouping is removed first so the
        // view groups by lookup source alone.
        if (!view.GroupDescriptions.OfType<PropertyGroupDescription>().Any(group =>
                string.Equals(group.PropertyName, "LookupSourceSection", StringComparison.Ordinal)))
        {
            view.GroupDescriptions.Clear();
            view.GroupDescriptions.Add(new PropertyGroupDescription("LookupSourceSection"));
        }
        // Refresh regroups the view after the items were replaced.
        view.Refresh();
    }

    /// <summary>
    /// Callers raise these three together after changing any search or manual-mode flag.
    /// </summary>
    internal static void NotifyOneScreenVehicleActionStateChanged(
        this MainWindow @__mainWindow)
    {
        @__mainWindow.OnPropertyChanged(nameof(MainWindow.OneScreenVehicleManualActionText));
        @__mainWindow.OnPropertyChanged(nameof(MainWindow.OneScreenVehicleCanOpenManual));
        @__mainWindow.OnPropertyChanged(nameof(MainWindow.OneScreenVehicleCanUseSelection));
    }

    /// <summary>
    /// As an async void event handler, exceptions after an await are not returned to any caller.
    /// </summary>
    internal static async void OneScreenVehicleShowManual_Click(this MainWindow @__mainWindow, object sender, RoutedEventArgs e)
    {
        var priorLookup = @__mainWindow.QuickSaleVehicleLookupText.Trim().ToUpperInvariant();
        // A completed search only counts if it was for the text now in the box, compared ignoring
        // case.
        var searchCompleted = @__mainWindow.oneScreenVehicleSearchCompleted
            && string.Equals(@__mainWindow.oneScreenVehicleLastSearchText, priorLookup,
                StringComparison.OrdinalIgnoreCase);
        // Unsearched text of two or more characters is searched first; a failed earlier search
        // skips this, matching the Continue Manually hint in the footer.
        if (priorLookup.Length >= 2 && !searchCompleted && !@__mainWindow.oneScreenVehicleSearchFailed)
        {
            @__mainWindow.FooterRight = "Searching the entered VIN or plate before manual vehicle creation.";
            // False covers short text, a search already running, a stale response and a failure;
            // any result means the user must pick from the list.
            if (!await @__mainWindow.SearchOneScreenVehicleAsync() || @__mainWindow.OneScreenVehicleResults.Count > 0)
                return;
        }
        // VIN-shaped text prefills the VIN box and anything else is normalized into the plate box;
        // the dealer flag and decode message start cleared.
        @__mainWindow.oneScreenVehicleManualMode = true;
        @__mainWindow.OneScreenManualVinText = ProductNavigationPolicy.LooksLikeVin(priorLookup) ? priorLookup : "";
        @__mainWindow.OneScreenManualPlateText = ProductNavigationPolicy.LooksLikeVin(priorLookup)
            ? ""
            : OrderInputPolicy.NormalizePlateLookup(priorLookup);
        @__mainWindow.OneScreenManualPlateIsDealer = false;
        @__mainWindow.OneScreenManualDecodeMessage = "";
        @__mainWindow.ClearOneScreenVehicleCatalog();
        @__mainWindow.OnPropertyChanged(nameof(MainWindow.OneScreenVehicleSearchVisibility));
        @__mainWindow.OnPropertyChanged(nameof(MainWindow.OneScreenVehicleManualVisibility));
        // The catalog is cleared above and reloaded here before focus moves to the VIN box.
        await @__mainWindow.LoadOneScreenVehicleCatalogAsync();
        @__mainWindow.FocusOneScreenModalTextBox(@__mainWindow.OneScreenManualVinBox);
    }
}
