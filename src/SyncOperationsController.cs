using System;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;

namespace MelreVo;

/// <summary>
/// Extension methods on MainWindow for data refresh, support log upload, the saved-work dashboard
/// and conflict handling.
/// </summary>
internal static class SyncOperationsController
{
    /// <summary>
    /// When showResult is true (the manual path), settings, branding and the checklist are reloaded
    /// and the footer reports the outcome. Otherwise only the sync runs and failures stay silent.
    /// </summary>
    internal static async Task RunBackgroundSyncAsync(this MainWindow __mainWindow, bool showResult = false, bool announce = false)
    {
                   // announce is the other callers' name for showResult.
                   showResult |= announce;
                   if (__mainWindow.isSyncing || __mainWindow.api == null || !__mainWindow.api.IsAuthenticated)
                   {
                       return;
                   }

                   // Background runs also need the client to allow recovery. Manual runs skip this
                   // check.
                   if (!showResult && !__mainWindow.api.CanAttemptBackgroundRecovery)
                   {
                       return;
                   }

                   // Set before the first await, so a second call returns at the guard above. The
                   // finally block clears it again.
                   __mainWindow.isSyncing = true;
                   __mainWindow.RefreshSyncCommandState();

                   try
                   {
                       // Read before the run, because the footer may be overwritten below. A
                       // footer still showing an offline, waiting, pending or sync message forces
                       // a shell refresh, even when nothing was replayed.
                       var shouldRefreshStatus = __mainWindow.FooterRight.Contains("offline", StringComparison.OrdinalIgnoreCase)
                           || __mainWindow.FooterRight.Contains("waiting", StringComparison.OrdinalIgnoreCase)
                           || __mainWindow.FooterRight.Contains("pending", StringComparison.OrdinalIgnoreCase)
                           || __mainWindow.FooterRight.Contains("sync", StringComparison.OrdinalIgnoreCase);

                       var result = await __mainWindow.nativeSyncCoordinator.RunAsync(showResult);
                       if (showResult)
                       {
                           await UpdateRewardsPreferencesController.RefreshStoreWorkflowSettingsAsync(__mainWindow);
                           await BusinessBrandingController.RefreshBusinessBrandingAsync(__mainWindow);
                           await LoginStartupController.LoadInspectionChecklistReferenceAsync(__mainWindow);
                           __mainWindow.prefetch.ClearVehicleCatalogCache();
                       }
                       // Stored before the dashboard is shown, because ShowSyncDashboard renders
                       // from this cached value.
                       __mainWindow.syncPendingSummary = result.Pending;
                       await AuthenticatedWorkspaceController.RefreshShiftSummaryAsync(__mainWindow);
                       // Support's log and screenshot requests are looked at once per sync run.
                       await __mainWindow.ShipRequestedSupportLogsAsync();
                       await __mainWindow.PollRemoteScreenshotRequestAsync();

                       // Skips the shell refresh on quiet background runs where nothing synced,
                       // failed or arrived.
                       if ((showResult || result.Replay.Synced > 0 || result.Replay.Failed > 0 || result.Operational.Records > 0) || shouldRefreshStatus)
                       {
                           if (showResult)
                           {
                               // Offline wins over everything else. Any failed replay, pending
                               // order or conflict order reports unconfirmed work.
                               __mainWindow.FooterRight = result.IsOffline
                                   ? "Workstation data could not be refreshed."
                                   : result.Replay.Failed > 0 || result.Pending.ConflictOrders > 0 || result.Pending.PendingOrders > 0
                                       ? "Some saved work could not be confirmed."
                                       : "Workstation data refreshed.";
                           }
                           ShellPresentationController.RefreshShell(__mainWindow, showResult);
                       }
                   }
                   catch (Exception ex)
                   {
                       // Background failures are swallowed without logging. Only manual runs log
                       // and update the footer.
                       if (showResult)
                       {
                           FileLogger.Error("Workstation data refresh failed.", ex);
                           __mainWindow.FooterRight = "Workstation data could not be refreshed.";
                           ShellPresentationController.RefreshShell(__mainWindow, true);
                       }
                   }
                   finally
                   {
                       __mainWindow.isSyncing = false;
                       __mainWindow.RefreshSyncCommandState();
                       // The open-order navigator is refreshed only on the services screen in
                       // one-screen order mode.
                       if (__mainWindow.oneScreenOrderEnabled && __mainWindow.currentScreen == "services")
                       {
                           await OpenOrderRibbonController.RefreshOpenOrderNavigatorAsync(__mainWindow);
                       }
                       // The timer interval is reset on every run, including failed ones, from the
                       // current connection state and this machine's name.
                       __mainWindow.syncTimer.Interval = BackgroundWorkPolicy.RecoveryInterval(
                           __mainWindow.api.ConnectionState,
                           Environment.MachineName);
                       await __mainWindow.Dispatcher.InvokeAsync(() => ShellPresentationController.RefreshShell(__mainWindow));
                   }
    }

    /// <summary>
    /// Unlike the background path, a refused start is reported in the footer instead of returning
    /// silently.
    /// </summary>
    internal static async Task RunManualSyncAsync(this MainWindow __mainWindow)
    {
        if (__mainWindow.api == null || !__mainWindow.api.IsAuthenticated)
        {
            __mainWindow.FooterRight = "Sign in to refresh workstation data.";
            ShellPresentationController.RefreshShell(__mainWindow);
            return;
        }

        if (__mainWindow.isSyncing)
        {
            __mainWindow.FooterRight = "Workstation data is already being refreshed.";
            ShellPresentationController.RefreshShell(__mainWindow);
            return;
        }

        __mainWindow.isManualSyncing = true;
        // Caches are cleared before the sync, so they reload afterwards even if the sync fails.
        SpecFitmentsController.ClearSpecFitmentCache(__mainWindow);
        __mainWindow.openOrderVehicleDetails.Clear();
        __mainWindow.RefreshSyncCommandState();
        try
        {
            __mainWindow.FooterRight = "Refreshing workstation data...";
            ShellPresentationController.RefreshShell(__mainWindow);
            await RunBackgroundSyncAsync(__mainWindow, true);
            await AuthenticatedWorkspaceController.RefreshTerminalAvailabilityAsync(__mainWindow);
            ShellPresentationController.RefreshShell(__mainWindow);
        }
        finally
        {
            __mainWindow.isManualSyncing = false;
            __mainWindow.RefreshSyncCommandState();
        }
    }

    internal static void RefreshSyncCommandState(this MainWindow __mainWindow)
    {
        __mainWindow.OnPropertyChanged(nameof(__mainWindow.SyncButtonText));
        __mainWindow.OnPropertyChanged(nameof(__mainWindow.IsManualSyncing));
        (__mainWindow.SyncCommand as RelayCommand)?.RaiseCanExecuteChanged();
    }

    /// <summary>
    /// Skipped while offline. The flag prevents overlapping uploads.
    /// </summary>
    internal static async Task ShipRequestedSupportLogsAsync(this MainWindow __mainWindow)
    {
        if (__mainWindow.isShippingSupportLogs
            || __mainWindow.api == null
            || !__mainWindow.api.IsAuthenticated
            || __mainWindow.api.IsOfflineMode)
        {
            return;
        }

        __mainWindow.isShippingSupportLogs = true;
        try
        {
            // Linked to the window lifetime, so closing cancels the upload. The 45 seconds cover
            // the request fetch, bundle creation and every upload together.
            using var timeout = CancellationTokenSource.CreateLinkedTokenSource(__mainWindow.lifetime.Token);
            timeout.CancelAfter(TimeSpan.FromSeconds(45));
            var requests = await __mainWindow.api.GetNativeLogRequestsAsync(timeout.Token);
            if (requests.Count == 0)
            {
                return;
            }

            // One bundle is built and sent for each request.
            var bundle = await FileLogger.CreateSupportBundleAsync(timeout.Token);
            if (bundle is null)
            {
                FileLogger.Warning("Native log request found, but no support bundle could be created.");
                return;
            }

            // At most two requests are handled per run. A failed upload stops any later ones.
            foreach (var request in requests.Take(2))
            {
                await __mainWindow.api.UploadNativeLogBundleAsync(
                    request.Id,
                    bundle.Value.Item1,
                    bundle.Value.Item2,
                    timeout.Token);
                FileLogger.Info($"Uploaded native support logs for request #{request.Id}.");
            }
        }
        catch (Exception ex)
        {
            // Timeouts and server errors alike end here as a warning only.
            FileLogger.Warning("Native support log shipping skipped. Reason=" + ex.Message);
        }
        finally
        {
            __mainWindow.isShippingSupportLogs = false;
        }
    }

    internal static void ShowSyncDashboard(this MainWindow __mainWindow)
    {
        __mainWindow.currentScreen = "sync-status";
        __mainWindow.HeaderEyebrow = "Orders";
        __mainWindow.HeaderTitle = "Workstation status";
        __mainWindow.ScreenTitle = "Saved work";
        __mainWindow.ScreenSubtitle = "View work saved on this workstation.";
        __mainWindow.showInput = false;
        __mainWindow.showInvoice = false;
        __mainWindow.CardColumns = 2;
        __mainWindow.Cards.Clear();
        // Renders at once from the cached summary. Conflict cards are appended afterwards.
        __mainWindow.SyncStatusScreen.RenderSummary(
            __mainWindow.syncPendingSummary,
            __mainWindow.api.IsOfflineMode,
            __mainWindow.green,
            __mainWindow.orange,
            __mainWindow.red,
            __mainWindow.blue,
            __mainWindow.slate);
        ShellPresentationController.RefreshShell(__mainWindow, true);
        AuthenticatedWorkspaceController.RefreshSyncPendingSummaryAsync(__mainWindow);
        // Must follow RenderSummary, which clears the cards. LoadConflictsAsync only appends.
        __mainWindow.LoadSyncConflictCardsAsync();
    }

    internal static async Task LoadSyncConflictCardsAsync(this MainWindow __mainWindow)
    {
        try
        {
            await __mainWindow.SyncStatusScreen.LoadConflictsAsync(__mainWindow.api, __mainWindow.red, __mainWindow.lifetime.Token);
            await __mainWindow.Dispatcher.InvokeAsync(() => ShellPresentationController.RefreshShell(__mainWindow));
        }
        catch (Exception ex)
        {
            // The footer is set, but the shell is not refreshed here.
            FileLogger.Error("Saved work status could not be loaded.", ex);
            __mainWindow.FooterRight = "Saved work status could not be loaded.";
        }
    }

    /// <summary>
    /// Any resolution other than "discard" is labelled as a retry. The string is passed to the
    /// server unchanged.
    /// </summary>
    internal static async Task ResolveSelectedSyncConflictAsync(this MainWindow __mainWindow, string resolution)
    {
        if (__mainWindow.selectedSyncConflict is null)
        {
            return;
        }

        var conflictId = __mainWindow.selectedSyncConflict.Id;
        await LoginStartupController.WithBusyAsync(__mainWindow, resolution == "discard" ? "Discarding local conflict" : "Retrying sync conflict", async () =>
        {
            await __mainWindow.api.ResolveSyncConflictAsync(conflictId, resolution, __mainWindow.SyncConflictNote.Trim(), __mainWindow.lifetime.Token);
        });
        __mainWindow.showSyncConflict = false;
        __mainWindow.selectedSyncConflict = null;
        __mainWindow.OnPropertyChanged(nameof(__mainWindow.SyncConflictVisibility));
        // A full refresh runs before the dashboard is rebuilt, so counts reflect the resolution.
        await RunBackgroundSyncAsync(__mainWindow, true);
        __mainWindow.ShowSyncDashboard();
    }

    /// <summary>
    /// Closes the conflict panel without contacting the server.
    /// </summary>
    internal static void SyncConflictCancel_Click(this MainWindow __mainWindow, object sender, RoutedEventArgs e)
    {
                       __mainWindow.showSyncConflict = false;
                       __mainWindow.selectedSyncConflict = null;
                       __mainWindow.OnPropertyChanged(nameof(__mainWindow.SyncConflictVisibility));
    }
}
