/*
 * Brings the main window into its signed-in working state and keeps the visible screen's cached
 * data fresh afterwards. Entry optionally loads payment setup and store workflow settings, then
 * opens either the one-screen order or the main menu, then starts timers and launches background
 * refreshes. Every member is an extension on MainWindow, so all of them share its fields: api, the
 * lifetime token, currentScreen, the footer text and the cached page lists. UI-bound updates made
 * after awaits are routed through the window's Dispatcher.
 */
using System.Runtime.CompilerServices;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;

namespace MelreVo;

internal static class AuthenticatedWorkspaceController
{
    /// <summary>
    /// showReadyMessage false keeps the footer message the caller wrote before entering, instead of
    /// the first screen's own message.
    /// </summary>
    internal static async Task EnterAuthenticatedWorkspaceAsync(this MainWindow __mainWindow, bool startupServicesPrepared = false, bool showReadyMessage = true)
    {
        // Captured before any screen is shown, because showing the first screen writes its own
        // footer message over this value.
        var callerMessage = __mainWindow.FooterRight;
        // A caller that already ran these startup services passes true so they are not loaded a
        // second time.
        if (!startupServicesPrepared)
        {
            await LoadPaymentSetupAsync(__mainWindow);
            await UpdateRewardsPreferencesController.RefreshStoreWorkflowSettingsAsync(__mainWindow);
        }

        if (__mainWindow.oneScreenOrderEnabled)
        {
            await StartNewOrderController.StartOneScreenOrderAsync(__mainWindow);
        }
        else
        {
            MainMenuQuickSaleController.ShowMenu(__mainWindow);
        }
        if (!showReadyMessage)
        {
            __mainWindow.FooterRight = callerMessage;
        }
        // From here the timers start only after a screen is showing, and the calls below are not
        // awaited, so entry returns without waiting for the background work to finish.
        CredentialUpdatesController.WarmVehicleIdentificationCache(__mainWindow);
        __mainWindow.syncTimer.Start();
        __mainWindow.subscriptionEnforcementTimer.Start();
        __mainWindow.stationBroadcastTimer.Start();
        UpdateRewardsPreferencesController.CheckSubscriptionEnforcementAsync(__mainWindow, true);
        UpdateRewardsPreferencesController.StartStoreMidnightLogoutMonitor(__mainWindow);
        StartCacheMaintenance(__mainWindow);
        __mainWindow.RefreshBackendVersionAsync();
        RefreshSyncPendingSummaryAsync(__mainWindow);
        RefreshShiftSummaryAsync(__mainWindow);
        SyncOperationsController.RunBackgroundSyncAsync(__mainWindow, false);
        FitmentAuditCaptureController.QueueFitmentAuditCatchUp(__mainWindow);
    }

    internal static void StartCacheMaintenance(this MainWindow __mainWindow)
    {
        // Activity is recorded even when api is null, before the early return below.
        __mainWindow.RecordUserActivity();
        if (__mainWindow.api == null)
        {
            return;
        }

        // The coordinator is told whether the connection is online at the moment it starts.
        __mainWindow.cacheMaintenanceCoordinator.Start(__mainWindow.api.ConnectionState == NativeConnectionState.Online);
        __mainWindow.cacheMaintenanceTimer.Start();
        // A forced pass is started straight away; the discard means the returned task is never
        // awaited here.
        _ = __mainWindow.RunCacheMaintenanceAsync(force: true);
    }

    internal static void RecordUserActivity(this MainWindow __mainWindow)
    {
        // Null-conditional calls let this run before the coordinator or prefetch exists;
        // StartCacheMaintenance calls it before its own api check.
        __mainWindow.cacheMaintenanceCoordinator?.RecordUserActivity();
        __mainWindow.prefetch?.RecordUserActivity();
    }

    internal static async Task RunCacheMaintenanceAsync(this MainWindow __mainWindow, bool force = false)
    {
        if (__mainWindow.api == null || __mainWindow.prefetch == null)
        {
            return;
        }

        if (!__mainWindow.api.IsAuthenticated)
        {
            return;
        }

        // The connection state is read only after this call completes, and the coordinator pass
        // below runs only if that state is Online.
        await __mainWindow.prefetch.ReportOnlineRecoveredAsync();
        if (__mainWindow.api.ConnectionState != NativeConnectionState.Online)
        {
            return;
        }

        await __mainWindow.cacheMaintenanceCoordinator.RunAsync(force);
    }

    internal static async Task RefreshVisibleCachedScreenAsync(
        this MainWindow __mainWindow,
        IReadOnlyCollection<string>? refreshedActions = null)
    {
        // Plain reentrancy flag: a call that arrives while another refresh is awaiting returns at
        // once instead of queuing behind it.
        if (__mainWindow.visibleCacheRefreshRunning ||
            __mainWindow.api == null ||
            !__mainWindow.api.IsAuthenticated ||
            __mainWindow.lifetime.IsCancellationRequested)
        {
            return;
        }

        __mainWindow.visibleCacheRefreshRunning = true;
        try
        {
            // Each case reloads only when AffectsAction matches that screen's action prefix; a
            // null refreshedActions counts as a match, so every visible screen reloads.
            switch (__mainWindow.currentScreen)
            {
                case "open":
                    if (!AffectsAction(refreshedActions, "open_orders"))
                    {
                        break;
                    }
                    {
                        // The page index is captured before the await and written back after the
                        // list is repopulated, so the user stays on the same page after the
                        // reload.
                        var targetPage = __mainWindow.openOrderPageIndex;
                        var orders = await __mainWindow.api.GetOpenOrdersAsync(__mainWindow.lifetime.Token);
                        // The user may have left the screen during the await; returning here drops
                        // the stale result, and finally still clears the running flag.
                        if (__mainWindow.currentScreen != "open")
                        {
                            return;
                        }

                        __mainWindow.openOrderPageOrders.Clear();
                        __mainWindow.openOrderPageOrders.AddRange(orders);
                        __mainWindow.openOrderPageIndex = targetPage;
                        OpenOrdersController.RenderOpenOrdersPage(__mainWindow);
                        ScopedRefreshController.RefreshServiceCatalog(__mainWindow);
                    }
                    break;
                case "quotes":
                    if (!AffectsAction(refreshedActions, "quotes"))
                    {
                        break;
                    }
                    {
                        // The current input box text is sent as the backend quote filter.
                        var backendQuery = __mainWindow.InputText;
                        var targetPage = __mainWindow.quotePageIndex;
                        var quotes = await __mainWindow.api.GetQuotesAsync(backendQuery, __mainWindow.lifetime.Token);
                        if (__mainWindow.currentScreen != "quotes")
                        {
                            return;
                        }

                        __mainWindow.quotePageOrders.Clear();
                        __mainWindow.quotePageOrders.AddRange(quotes);
                        __mainWindow.quotePageIndex = targetPage;
                        OpenOrdersController.RenderQuotesPage(__mainWindow);
                        ScopedRefreshController.RefreshServiceCatalog(__mainWindow);
                    }
                    break;
                case "today-closed-orders":
                    if (AffectsAction(refreshedActions, "order_search"))
                    {
                        await ReprintTransactionsController.ShowTodayClosedOrdersAsync(__mainWindow, preserveCurrentMessage: false);
                    }
                    break;
                case "reprint-search":
                    if (AffectsAction(refreshedActions, "order_search") &&
                        !string.IsNullOrWhiteSpace(__mainWindow.lastReprintQuery))
                    {
                        await ReprintTransactionsController.SearchReprintOrdersAsync(
                            __mainWindow,
                            __mainWindow.lastReprintQuery,
                            preserveCurrentMessage: false);
                    }
                    break;
                case "customer-search":
                    if (!AffectsAction(refreshedActions, "customer_search") ||
                        string.IsNullOrWhiteSpace(__mainWindow.InputText))
                    {
                        break;
                    }
                    {
                        var query = __mainWindow.InputText;
                        var targetPage = __mainWindow.customerSearchPageIndex;
                        var customers = await __mainWindow.api.SearchCustomersAsync(query, __mainWindow.lifetime.Token);
                        // The query must also be unchanged (ordinal compare), so results for an
                        // older search never overwrite a newer one typed during the await.
                        if (__mainWindow.currentScreen != "customer-search" ||
                            !string.Equals(__mainWindow.InputText, query, StringComparison.Ordinal))
                        {
                            return;
                        }

                        __mainWindow.customerSearchPageCustomers.Clear();
                        __mainWindow.customerSearchPageCustomers.AddRange(customers);
                        __mainWindow.customerSearchPageIndex = targetPage;
                        AdjustmentsCustomersController.RenderCustomerSearchPage(__mainWindow);
                    }
                    break;
                case "customer-detail":
                    if (AffectsAction(refreshedActions, "customer_vehicles") &&
                        __mainWindow.selectedCustomer != null)
                    {
                        await AdjustmentsCustomersController.ShowCustomerDetailAsync(__mainWindow, __mainWindow.selectedCustomer);
                    }
                    break;
                case "fleet-search":
                    if (AffectsAction(refreshedActions, "fleet_accounts") &&
                        !string.IsNullOrWhiteSpace(__mainWindow.InputText))
                    {
                        await CustomerFleetController.SearchFleetAccountsAsync(__mainWindow, __mainWindow.InputText);
                    }
                    break;
                case "reports":
                    if (AffectsAction(refreshedActions, "daily_statistics"))
                    {
                        // Range key and custom dates are captured before the request so the result
                        // can be checked against what the screen shows afterwards.
                        var requestedRangeKey = __mainWindow.ReportScreen.CurrentRangeKey;
                        var requestedFromDate = __mainWindow.ReportCustomFromDate;
                        var requestedToDate = __mainWindow.ReportCustomToDate;
                        var summary = await __mainWindow.api.GetDailyStatisticsAsync(
                            __mainWindow.lifetime.Token,
                            requestedRangeKey,
                            requestedFromDate,
                            requestedToDate);
                        // Custom dates are compared only when the key is "custom", so date fields
                        // edited while another range is selected do not discard the result.
                        if (__mainWindow.currentScreen != "reports" ||
                            __mainWindow.ReportScreen.CurrentRangeKey != requestedRangeKey ||
                            (requestedRangeKey == "custom" &&
                             (__mainWindow.ReportCustomFromDate != requestedFromDate ||
                              __mainWindow.ReportCustomToDate != requestedToDate)))
                        {
                            return;
                        }

                        __mainWindow.ReportScreen.Render(summary);
                        // The report summary also becomes the shell's current shift summary, and
                        // the shell is then redrawn with force.
                        __mainWindow.currentShiftSummary = summary;
                        ShellPresentationController.RefreshShell(__mainWindow, force: true);
                    }
                    break;
                case "services":
                    // The services screen refreshes its open-order navigator only in one-screen
                    // order mode.
                    if (__mainWindow.oneScreenOrderEnabled &&
                        AffectsAction(refreshedActions, "open_orders"))
                    {
                        await OpenOrderRibbonController.RefreshOpenOrderNavigatorAsync(
                            __mainWindow,
                            preserveCurrentMessage: true);
                    }
                    break;
                default:
                    break;
            }
        }
        catch (OperationCanceledException)
        {
        }
        catch (Exception exception)
        {
            // Cancellation is swallowed silently; any other failure is only logged, and the screen
            // keeps what it showed before.
            FileLogger.Warning(
                $"Silent visible-screen refresh skipped. Screen={__mainWindow.currentScreen}; Reason={exception.Message}");
        }
        finally
        {
            // Cleared on every exit path, including the early returns, so a failed or abandoned
            // refresh does not block later ones.
            __mainWindow.visibleCacheRefreshRunning = false;
        }
    }

    internal static async Task LoadPaymentSetupAsync(this MainWindow __mainWindow)
    {
        // Thin wrapper: payment setup loading lives entirely in paymentSetupCoordinator.
        await __mainWindow.paymentSetupCoordinator.LoadAsync();
    }

    internal static async Task RefreshTerminalAvailabilityAsync(this MainWindow __mainWindow)
    {
        await __mainWindow.paymentSetupCoordinator.RefreshTerminalAvailabilityAsync();
    }

    internal static IReadOnlyList<PaymentMethodSummary> DefaultPaymentMethods()
    {
        return PaymentSetupCoordinator.DefaultPaymentMethods();
    }

    internal static async Task WarmNativeSyncSnapshotAsync(this MainWindow __mainWindow)
    {
        try
        {
            // On success the footer reports either the offline snapshot in use or a refreshed
            // lookup snapshot, depending on IsOfflineMode.
            await __mainWindow.nativeSyncCoordinator.RefreshSnapshotAsync();
            await __mainWindow.Dispatcher.InvokeAsync(() =>
            {
                __mainWindow.FooterRight = __mainWindow.api.IsOfflineMode
                    ? "Using local offline snapshot."
                    : "Offline lookup snapshot updated.";
                __mainWindow.RefreshShell();
            });
        }
        catch
        {
            // Any failure is logged without details and the shell is still redrawn, leaving the
            // footer untouched.
            FileLogger.Warning("Native sync snapshot warmup failed.");
            await __mainWindow.Dispatcher.InvokeAsync(() => __mainWindow.RefreshShell());
        }
    }

    internal static async Task RefreshSyncPendingSummaryAsync(this MainWindow __mainWindow)
    {
        try
        {
            // The summary is stored on the window before the dispatcher call so the shell redraw
            // can read it.
            __mainWindow.syncPendingSummary = await __mainWindow.nativeSyncCoordinator.GetPendingSummaryAsync();
            await __mainWindow.Dispatcher.InvokeAsync(() =>
            {
                // Pending orders take precedence over connection state; for example PendingOrders
                // 3 shows "3 offline order(s) waiting to sync.", and 0 falls through to the
                // offline or "Online" text.
                __mainWindow.FooterRight = __mainWindow.syncPendingSummary.PendingOrders > 0
                    ? $"{__mainWindow.syncPendingSummary.PendingOrders} offline order(s) waiting to sync."
                    : __mainWindow.api.IsOfflineMode ? "Offline mode. No local orders pending." : "Online";
                __mainWindow.RefreshShell();
            });
        }
        catch
        {
            // On failure the stored summary and footer are left as they were; only the shell is
            // redrawn.
            await __mainWindow.Dispatcher.InvokeAsync(() => __mainWindow.RefreshShell());
        }
    }

    internal static async Task RefreshShiftSummaryAsync(this MainWindow __mainWindow)
    {
        // Without an authenticated api the text is cleared and no request is made.
        if (__mainWindow.api == null || !__mainWindow.api.IsAuthenticated)
        {
            __mainWindow.ShiftSummaryText = "";
            return;
        }

        try
        {
            // Always requests the "today" range, independent of the report screen's selected
            // range.
            var summary = await __mainWindow.api.GetShiftSummaryAsync(__mainWindow.lifetime.Token, "today");
            await __mainWindow.Dispatcher.InvokeAsync(() =>
            {
                // The summary and its local timestamp are saved together, and the F1 bindings are
                // refreshed only while that panel is shown.
                __mainWindow.f1DailySummary = summary;
                __mainWindow.f1DailySummaryUpdatedAt = DateTime.Now;
                __mainWindow.ShiftSummaryText =
                    $"Drawer {summary.DrawerCash:C}  |  Served {summary.ServedVehicles}  |  Oil {summary.OilChanges}  |  Open {summary.OpenOrders}";
                if (__mainWindow.showF1ServiceSummary)
                {
                    __mainWindow.RefreshF1ServiceSummaryBindings();
                }
            });
        }
        catch
        {
            await __mainWindow.Dispatcher.InvokeAsync(() =>
            {
                // A previous good total is kept on failure; the placeholder appears only when
                // nothing has been shown yet.
                if (string.IsNullOrWhiteSpace(__mainWindow.ShiftSummaryText))
                {
                    __mainWindow.ShiftSummaryText = "Shift totals unavailable";
                }
            });
        }
    }

    /// <summary>
    /// Null actions match everything; otherwise an action matches when it starts with prefix,
    /// ignoring case. Example: prefix "quotes" matches "Quotes_updated", while an empty collection
    /// matches nothing because Any returns false.
    /// </summary>
    internal static bool AffectsAction(
        IReadOnlyCollection<string>? actions,
        string prefix)
    {
        return actions is null ||
               actions.Any(action =>
                   action.StartsWith(prefix, StringComparison.OrdinalIgnoreCase));
    }
}
