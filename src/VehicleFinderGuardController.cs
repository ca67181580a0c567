/*
 * Runs the exact VIN/plate search for the one-screen vehicle picker, publishes its rows grouped by
 * lookup source, and only lets manual vehicle entry open after that search. Shared state lives in
 * MainWindow fields (in progress, completed, failed, last query text), and each change is followed
 * by OnPropertyChanged calls so bound visibilities and buttons update. A generation number from
 * customerVehicleContextGuard is taken before the await. A success or failure that arrives after
 * the customer/vehicle context has changed is logged and dropped.
 */
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Data;
namespace MelreVo;
// Manual-vehicle guard and result publication boundary.
internal static class VehicleFinderGuardController
{
    internal static async Task<bool> SearchOneScreenVehicleAsync(this MainWindow __mainWindow)
    {
        // Input is trimmed and uppercased, so "abc 123 " is searched as "ABC 123".
        string query = __mainWindow.QuickSaleVehicleLookupText.Trim().ToUpperInvariant();
        // A query shorter than two characters only resets the completed and failed flags and
        // prompts; it never calls the API.
        if (query.Length < 2)
        {
            __mainWindow.oneScreenVehicleSearchCompleted = false;
            __mainWindow.oneScreenVehicleSearchFailed = false;
            __mainWindow.OnPropertyChanged(nameof(MainWindow.OneScreenVehicleNoResultsVisibility));
            NotifyOneScreenVehicleActionStateChanged(__mainWindow);
            __mainWindow.FooterRight = "Enter an exact VIN or plate.";
            return false;
        }
        // A second call while one search runs returns false and leaves every flag untouched.
        if (__mainWindow.oneScreenVehicleSearchInProgress) return false;
        // The generation is claimed before any await, so a context change during the request makes
        // the later IsCurrent checks fail.
        long customerVehicleGeneration = __mainWindow.customerVehicleContextGuard.BeginTransition();
        __mainWindow.oneScreenVehicleSearchCompleted = false;
        __mainWindow.oneScreenVehicleSearchFailed = false;
        __mainWindow.oneScreenVehicleLastSearchText = query;
        __mainWindow.oneScreenVehicleSearchInProgress = true;
        __mainWindow.OnPropertyChanged(nameof(MainWindow.OneScreenVehicleSearchInProgress));
        __mainWindow.OnPropertyChanged(nameof(MainWindow.OneScreenVehicleSearchSpinnerVisibility));
        __mainWindow.OnPropertyChanged(nameof(MainWindow.OneScreenVehicleNoResultsVisibility));
        __mainWindow.OnPropertyChanged(nameof(MainWindow.OneScreenVehicleNoResultsMessage));
        NotifyOneScreenVehicleActionStateChanged(__mainWindow);
        try
        {
            // The external lookup is requested only for queries that do not look like a VIN, and
            // only when that feature is enabled, its service is ready and the API is online.
            bool lookupExternal = !ProductNavigationPolicy.LooksLikeVin(query)
                && __mainWindow.externalPlateVinEnabled
                && __mainWindow.carfaxQuickvinReady
                && !__mainWindow.api.IsOfflineMode;
            var results = await __mainWindow.api.SearchVehiclesAsync(
                query,
                __mainWindow.VehicleStateText,
                __mainWindow.lifetime.Token,
                lookupExternal,
                __mainWindow.selectedFleetAccount?.Id);
            if (!__mainWindow.customerVehicleContextGuard.IsCurrent(customerVehicleGeneration))
            {
                FileLogger.Warning("Ignored stale one-screen vehicle search response.");
                return false;
            }
            PublishOneScreenVehicleResults(__mainWindow, results, autoSelectSingleResult: true);
            __mainWindow.oneScreenVehicleSearchCompleted = true;
            __mainWindow.OnPropertyChanged(nameof(MainWindow.OneScreenVehicleNoResultsVisibility));
            NotifyOneScreenVehicleActionStateChanged(__mainWindow);
            // Despite its name, localCount is the total of all rows, including CARFAX rows. The
            // footer checks in order: no rows, any CARFAX row, exactly one row, then a count.
            // Example: three rows with one from CARFAX gives the "shown separately" message.
            int localCount = __mainWindow.OneScreenVehicleResults.Count;
            int carfaxCount = __mainWindow.OneScreenVehicleResults.Count(vehicle => vehicle.IsCarfaxSearchResult);
            __mainWindow.FooterRight = localCount == 0 ? "No exact vehicle match. Choose Make / Model to identify it manually." : carfaxCount > 0 ? "PitPro and CARFAX records are shown separately. Select the correct vehicle." : localCount == 1 ? "One PitPro vehicle matched and is selected. Press Enter or choose Use Selected Vehicle." : $"{localCount} PitPro vehicle matches. Select the correct vehicle.";
            return true;
        }
        catch (Exception ex)
        {
            if (!__mainWindow.customerVehicleContextGuard.IsCurrent(customerVehicleGeneration))
            {
                FileLogger.Warning("Ignored stale one-screen vehicle search failure: " + ex.Message);
                return false;
            }
            __mainWindow.oneScreenVehicleSearchCompleted = false;
            // The failed flag lets the manual button skip a repeat search and open the form
            // directly.
            __mainWindow.oneScreenVehicleSearchFailed = true;
            __mainWindow.OnPropertyChanged(nameof(MainWindow.OneScreenVehicleNoResultsVisibility));
            NotifyOneScreenVehicleActionStateChanged(__mainWindow);
            FileLogger.Error("One-screen vehicle search failed.", ex);
            __mainWindow.FooterRight = "Vehicle search could not be completed. Retry Search, or choose Continue Manually.";
            return false;
        }
        finally
        {
            // The in-progress flag belongs to this search, since no other can start while it is
            // set, so it is cleared even when the context changed and the response was dropped.
            __mainWindow.oneScreenVehicleSearchInProgress = false;
            __mainWindow.OnPropertyChanged(nameof(MainWindow.OneScreenVehicleSearchInProgress));
            __mainWindow.OnPropertyChanged(nameof(MainWindow.OneScreenVehicleSearchSpinnerVisibility));
            __mainWindow.OnPropertyChanged(nameof(MainWindow.OneScreenVehicleNoResultsVisibility));
            NotifyOneScreenVehicleActionStateChanged(__mainWindow);
        }
    }

    private static void PublishOneScreenVehicleResults(this MainWindow __mainWindow, IReadOnlyList<VehicleSummary> results, bool autoSelectSingleResult)
    {
        // An existing selection survives only if SameResult finds a matching row in the new list;
        // otherwise it becomes null. Auto-selection happens only when nothing was selected and
        // there is exactly one row.
        VehicleSummary? priorSelection = __mainWindow.OneScreenVehicleSelection;
        __mainWindow.OneScreenVehicleResults.Clear();
        foreach (VehicleSummary result in results) __mainWindow.OneScreenVehicleResults.Add(result);

        __mainWindow.OneScreenVehicleSelection = priorSelection is null
            ? (autoSelectSingleResult && results.Count == 1 ? results[0] : null)
            : results.FirstOrDefault(vehicle => VehicleSearchPresentation.SameResult(vehicle, priorSelection));

        var view = CollectionViewSource.GetDefaultView(__mainWindow.OneScreenVehicleResults);
        // The source grouping is added once. If the view holds other group descriptions, they are
        // replaced.
        if (!view.GroupDescriptions.OfType<PropertyGroupDescription>().Any(group => string.Equals(group.PropertyName, nameof(VehicleSummary.LookupSourceSection), StringComparison.Ordinal)))
        {
            view.GroupDescriptions.Clear();
            view.GroupDescriptions.Add(new PropertyGroupDescription(nameof(VehicleSummary.LookupSourceSection)));
        }
        view.Refresh();
    }

    /// <summary>
    /// These three properties depend on the search and failed flags, so each flag change is
    /// followed by this call.
    /// </summary>
    internal static void NotifyOneScreenVehicleActionStateChanged(this MainWindow __mainWindow)
    {
        __mainWindow.OnPropertyChanged(nameof(MainWindow.OneScreenVehicleManualActionText));
        __mainWindow.OnPropertyChanged(nameof(MainWindow.OneScreenVehicleCanOpenManual));
        __mainWindow.OnPropertyChanged(nameof(MainWindow.OneScreenVehicleCanUseSelection));
    }

    internal static async void OneScreenVehicleShowManual_Click(this MainWindow __mainWindow, object sender, RoutedEventArgs e)
    {
        string priorLookup = __mainWindow.QuickSaleVehicleLookupText.Trim().ToUpperInvariant();
        // A completed search counts only if it was for the same text, compared ignoring case.
        bool alreadySearched = __mainWindow.oneScreenVehicleSearchCompleted
            && string.Equals(__mainWindow.oneScreenVehicleLastSearchText, priorLookup, StringComparison.OrdinalIgnoreCase);
        // The manual form opens only if the search returned true with zero rows. Any matches, a
        // dropped stale response, a search already running, or a failure keep the picker shown.
        // After a failure, the next click skips this block because the failed flag is set.
        if (priorLookup.Length >= 2 && !alreadySearched && !__mainWindow.oneScreenVehicleSearchFailed)
        {
            __mainWindow.FooterRight = "Searching the entered VIN or plate before manual vehicle creation.";
            if (!await SearchOneScreenVehicleAsync(__mainWindow) || __mainWindow.OneScreenVehicleResults.Count > 0) return;
        }
        __mainWindow.oneScreenVehicleManualMode = true;
        // A VIN-shaped lookup pre-fills the VIN box; any other lookup goes, normalized, into the
        // plate box.
        __mainWindow.OneScreenManualVinText = ProductNavigationPolicy.LooksLikeVin(priorLookup) ? priorLookup : "";
        __mainWindow.OneScreenManualPlateText = ProductNavigationPolicy.LooksLikeVin(priorLookup) ? "" : OrderInputPolicy.NormalizePlateLookup(priorLookup);
        __mainWindow.OneScreenManualPlateIsDealer = false;
        __mainWindow.OneScreenManualDecodeMessage = "";
        // The catalog is cleared before the manual panel is shown, then reloaded starting from the
        // "year" level.
        OneScreenVehicleHistoryController.ClearOneScreenVehicleCatalog(__mainWindow);
        __mainWindow.OnPropertyChanged(nameof(MainWindow.OneScreenVehicleSearchVisibility));
        __mainWindow.OnPropertyChanged(nameof(MainWindow.OneScreenVehicleManualVisibility));
        await OneScreenVehicleHistoryController.LoadOneScreenVehicleCatalogAsync(__mainWindow, "year");
        // Focus moves to the VIN box only after the catalog load has finished.
        OneScreenCustomerFleetController.FocusOneScreenModalTextBox(__mainWindow, __mainWindow.OneScreenManualVinBox);
    }
}
