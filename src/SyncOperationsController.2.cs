/*
 * Runs the workstation's synchronization passes for the main window and drives the sync-status
 * dashboard. A background pass, guarded by the isSyncing flag, runs the native sync coordinator,
 * can reload store data, and writes a status to the footer. A manual pass wraps that pass and then
 * replaces the footer with a terminal-availability message unless the footer shows a failure. Each
 * pass sets its flag and calls RefreshSyncCommandState before it starts and after it finishes, so
 * the Sync button follows progress. Resolving a conflict calls the API, hides the conflict panel,
 * runs a reported sync and rebuilds the dashboard.
 */
using System.Windows;

namespace MelreVo;

static class SyncOperationsController
{
    internal static async Task RunBackgroundSyncAsync(this MainWindow mainWindow, bool showResult)
    {
        // Returns without touching the footer when a pass is already running or there is no
        // signed-in client, so a reported call made during a running pass does nothing here.
        if (mainWindow.isSyncing || mainWindow.api == null || !mainWindow.api.IsAuthenticated) return;
        // A silent pass also needs the client to allow background recovery; a reported pass skips
        // that check.
        if (!showResult && !mainWindow.api.CanAttemptBackgroundRecovery) return;
        mainWindow.isSyncing = true;
        RefreshSyncCommandState(mainWindow);
        try
        {
            // Captured before the run: if the footer mentions offline, waiting, pending or sync
            // (case-insensitive substring, so "Syncing..." also matches), it is rewritten
            // afterwards even when nothing was replayed.
            var shouldRefreshStatus = mainWindow.FooterRight.Contains("offline", StringComparison.OrdinalIgnoreCase)
                || mainWindow.FooterRight.Contains("waiting", StringComparison.OrdinalIgnoreCase)
                || mainWindow.FooterRight.Contains("pending", StringComparison.OrdinalIgnoreCase)
                || mainWindow.FooterRight.Contains("sync", StringComparison.OrdinalIgnoreCase);
            var result = await mainWindow.nativeSyncCoordinator.RunAsync(showResult);
            // Reported passes also reload workflow settings, branding and the checklist reference,
            // and drop the cached vehicle catalog.
            if (showResult)
            {
                await UpdateRewardsPreferencesController.RefreshStoreWorkflowSettingsAsync(mainWindow);
                await BusinessBrandingController.RefreshBusinessBrandingAsync(mainWindow, null);
                await LoginStartupController.LoadInspectionChecklistReferenceAsync(mainWindow);
                mainWindow.prefetch.ClearVehicleCatalogCache();
            }
            // Stored so ShowSyncDashboard can render its cards from this summary.
            mainWindow.syncPendingSummary = result.Pending;
            await AuthenticatedWorkspaceController.RefreshShiftSummaryAsync(mainWindow);
            // The footer changes only when the user asked or something happened: a silent pass
            // with 0 synced, 0 failed, 0 records and a footer reading "Ready" leaves the footer
            // alone.
            if (showResult || result.Replay.Synced > 0 || result.Replay.Failed > 0 || result.Operational.Records > 0 || shouldRefreshStatus)
            {
                mainWindow.FooterRight = result.StatusMessage(showResult);
                ShellPresentationController.RefreshShell(mainWindow, showResult);
            }
        }
        catch (Exception ex)
        {
            // Silent failures are swallowed, so a background pass never puts an error in the
            // footer; the "Sync failed:" prefix is what RunManualSyncAsync checks for.
            if (showResult)
            {
                mainWindow.FooterRight = $"Sync failed: {ex.Message}";
                ShellPresentationController.RefreshShell(mainWindow, true);
            }
        }
        finally
        {
            // Cleared before the navigator refresh, so the Sync command is re-enabled before the
            // later awaits in this block run.
            mainWindow.isSyncing = false;
            RefreshSyncCommandState(mainWindow);
            if (mainWindow.oneScreenOrderEnabled && mainWindow.currentScreen == "services")
            {
                await OpenOrderRibbonController.RefreshOpenOrderNavigatorAsync(mainWindow, false);
            }
            // The next timer interval comes from the current connection state and the machine
            // name.
            mainWindow.syncTimer.Interval = BackgroundWorkPolicy.RecoveryInterval(mainWindow.api.ConnectionState, Environment.MachineName);
            await mainWindow.Dispatcher.InvokeAsync(() =>
            {
                ShellPresentationController.RefreshShell(mainWindow, false);
            });
        }
    }

    /// <summary>
    /// The manual entry point: unlike the background pass, it explains in the footer why it did not
    /// run.
    /// </summary>
    internal static async Task RunManualSyncAsync(this MainWindow mainWindow)
    {
        if (mainWindow.api == null || !mainWindow.api.IsAuthenticated)
        {
            mainWindow.FooterRight = "Sign in before synchronizing this workstation.";
            ShellPresentationController.RefreshShell(mainWindow, false);
            return;
        }
        if (mainWindow.isSyncing)
        {
            mainWindow.FooterRight = "Background synchronization is already finishing. Try Sync again shortly.";
            ShellPresentationController.RefreshShell(mainWindow, false);
            return;
        }
        // isManualSyncing is separate from isSyncing, which the inner pass sets itself;
        // RefreshSyncCommandState surfaces both.
        mainWindow.isManualSyncing = true;
        SpecFitmentsController.ClearSpecFitmentCache(mainWindow);
        RefreshSyncCommandState(mainWindow);
        try
        {
            mainWindow.FooterRight = "Syncing local changes and refreshing store data...";
            ShellPresentationController.RefreshShell(mainWindow, false);
            await RunBackgroundSyncAsync(mainWindow, true);
            // Failure is detected only through the footer prefix, because RunBackgroundSyncAsync
            // catches its exceptions and does not rethrow them.
            var syncFailed = mainWindow.FooterRight.StartsWith("Sync failed:", StringComparison.Ordinal);
            await AuthenticatedWorkspaceController.RefreshTerminalAvailabilityAsync(mainWindow);
            // The completion message replaces whatever RunBackgroundSyncAsync wrote, except a
            // "Sync failed" footer, once terminal availability has been refreshed.
            if (!syncFailed) mainWindow.FooterRight = PaymentEntryController.ActiveValorTerminals(mainWindow).Count > 0
                ? "Sync complete. Available card terminals refreshed."
                : "Sync complete. No active card terminal is available; manual card payment is enabled.";
            ShellPresentationController.RefreshShell(mainWindow, false);
        }
        finally
        {
            // There is no catch here, so an exception from the terminal refresh propagates after
            // the flag is reset.
            mainWindow.isManualSyncing = false;
            RefreshSyncCommandState(mainWindow);
        }
    }

    /// <summary>
    /// Raises notifications for the button text and the manual flag, then asks the command to
    /// requery CanExecute; a SyncCommand that is not a RelayCommand gets only the notifications.
    /// </summary>
    internal static void RefreshSyncCommandState(this MainWindow mainWindow)
    {
        mainWindow.OnPropertyChanged(nameof(mainWindow.SyncButtonText));
        mainWindow.OnPropertyChanged(nameof(mainWindow.IsManualSyncing));
        (mainWindow.SyncCommand as RelayCommand)?.RaiseCanExecuteChanged();
    }

    internal static async Task ShipRequestedSupportLogsAsync(this MainWindow mainWindow)
    {
        // Skipped while another shipment runs, when no one is signed in, or when the client is in
        // offline mode.
        if (mainWindow.isShippingSupportLogs || mainWindow.api == null || !mainWindow.api.IsAuthenticated || mainWindow.api.IsOfflineMode) return;
        mainWindow.isShippingSupportLogs = true;
        try
        {
            // Linked to the window lifetime token, so closing the window or reaching 45 seconds
            // cancels the fetch, the bundle creation and the uploads together.
            using var timeout = CancellationTokenSource.CreateLinkedTokenSource(mainWindow.lifetime.Token);
            timeout.CancelAfter(TimeSpan.FromSeconds(45));
            var requests = await mainWindow.api.GetNativeLogRequestsAsync(timeout.Token);
            // With no outstanding requests, no bundle is built.
            if (requests.Count == 0) return;
            var bundle = await FileLogger.CreateSupportBundleAsync(timeout.Token);
            if (bundle == null) { FileLogger.Warning("Native log request found, but no support bundle could be created."); return; }
            // At most two requests are served per call, all with the same bundle: five pending
            // requests produce two uploads, and the other three are not handled in this call.
            foreach (var request in requests.Take(2))
            { await mainWindow.api.UploadNativeLogBundleAsync(request.Id, bundle.Value.Path, bundle.Value.FileName, timeout.Token); FileLogger.Info($"Uploaded native support logs for request #{request.Id}."); }
        }
        catch (Exception ex) { FileLogger.Warning($"Native support log shipping skipped. Reason={ex.Message}"); }
        finally { mainWindow.isShippingSupportLogs = false; }
    }

    /// <summary>
    /// Sets the header and renders the cached summary right away, then starts the summary refresh
    /// and conflict loading.
    /// </summary>
    internal static void ShowSyncDashboard(this MainWindow mainWindow)
    {
        mainWindow.currentScreen = "sync-status"; mainWindow.HeaderEyebrow = "Offline"; mainWindow.HeaderTitle = "Sync Queue"; mainWindow.ScreenTitle = "Pending sync";
        mainWindow.ScreenSubtitle = "Offline orders are encrypted locally and replayed when this station is online.";
        mainWindow.showInput = false; mainWindow.showInvoice = false; mainWindow.CardColumns = 2;
        mainWindow.Cards.Clear();
        mainWindow.SyncStatusScreen.RenderSummary(mainWindow.syncPendingSummary, mainWindow.api.IsOfflineMode, mainWindow.green, mainWindow.orange, mainWindow.red, mainWindow.blue, mainWindow.slate);
        ShellPresentationController.RefreshShell(mainWindow, true);
        // Neither call is awaited, so the cached summary shows at once and the conflict cards are
        // appended when the API answers.
        AuthenticatedWorkspaceController.RefreshSyncPendingSummaryAsync(mainWindow);
        LoadSyncConflictCardsAsync(mainWindow);
    }

    /// <summary>
    /// Errors go to the footer instead of propagating, because ShowSyncDashboard starts this method
    /// without awaiting it.
    /// </summary>
    internal static async Task LoadSyncConflictCardsAsync(this MainWindow mainWindow)
    {
        try
        {
            await mainWindow.SyncStatusScreen.LoadConflictsAsync(mainWindow.api, mainWindow.red, mainWindow.lifetime.Token);
            await mainWindow.Dispatcher.InvokeAsync(() => ShellPresentationController.RefreshShell(mainWindow, false));
        }
        catch (Exception ex) { mainWindow.FooterRight = $"Conflict list unavailable: {ex.Message}"; }
    }

    internal static async Task ResolveSelectedSyncConflictAsync(this MainWindow mainWindow, string resolution)
    {
        if (mainWindow.selectedSyncConflict == null) return;
        // Captured before the call because the selection is cleared afterwards; any resolution
        // other than "discard" gets the retry label but is passed to the API unchanged.
        var conflictId = mainWindow.selectedSyncConflict.Id;
        await LoginStartupController.WithBusyAsync(
            mainWindow,
            resolution == "discard" ? "Discarding local conflict" : "Retrying sync conflict",
            async () => await mainWindow.api.ResolveSyncConflictAsync(conflictId, resolution, mainWindow.SyncConflictNote.Trim(), mainWindow.lifetime.Token),
            showMessage: false,
            showOverlay: false,
            localOnly: false);
        // After resolution the panel closes, and a reported sync runs so the rebuilt dashboard
        // shows refreshed counts.
        mainWindow.showSyncConflict = false;
        mainWindow.selectedSyncConflict = null;
        mainWindow.OnPropertyChanged(nameof(mainWindow.SyncConflictVisibility));
        await RunBackgroundSyncAsync(mainWindow, true);
        ShowSyncDashboard(mainWindow);
    }

    /// <summary>
    /// Closing without resolving only clears the selection and hides the panel; nothing is sent to
    /// the API.
    /// </summary>
    internal static void SyncConflictCancel_Click(this MainWindow mainWindow, object sender, RoutedEventArgs e)
    {
        mainWindow.showSyncConflict = false;
        mainWindow.selectedSyncConflict = null;
        mainWindow.OnPropertyChanged(nameof(mainWindow.SyncConflictVisibility));
    }

}
