/*
 * Extension methods on MainWindow that prepare services after sign-in and run background work
 * behind a busy indicator. PrepareAuthenticatedStartupServicesAsync awaits each startup load in
 * turn and marks the window prepared only when all finish, while the checklist load inside it
 * swallows its own errors. WithBusyAsync numbers each operation through the window's shared
 * generation counter and shows the indicator either at once or after a delay. It asks
 * IsOperatorPromptWaitingForInput whether to hold the indicator back while a prompt awaits input,
 * and reports failures in the footer and in overlays.
 */
using System.Windows;
using System.Windows.Threading;

namespace MelreVo;

internal static class LoginStartupController
{
    internal static async Task PrepareAuthenticatedStartupServicesAsync(this MainWindow __mainWindow)
    {
        // The flag is set only after every step succeeds, so if any step throws, the next call
        // repeats all of them from the start.
        if (__mainWindow.authenticatedStartupServicesPrepared) return;

        __mainWindow.BusyText = "Loading PitPro services...";
        await AuthenticationController.LoadStickerOilMappingsOnceAsync(__mainWindow);
        await PrinterSettingsController.SyncSharedStickerDesignAsync(__mainWindow);
        await AuthenticatedWorkspaceController.LoadPaymentSetupAsync(__mainWindow);
        await UpdateRewardsPreferencesController.RefreshStoreWorkflowSettingsAsync(__mainWindow);
        await LoadInspectionChecklistReferenceAsync(__mainWindow);
        __mainWindow.preparedServiceSelectionCards = MainWindow.NormalizeRootServiceCards(await __mainWindow.api.GetServiceCategoriesAsync(__mainWindow.lifetime.Token));
        __mainWindow.authenticatedStartupServicesPrepared = true;
    }

    internal static async Task LoadInspectionChecklistReferenceAsync(this MainWindow __mainWindow)
    {
        try
        {
            InspectionChecklistSettings response = await __mainWindow.api.GetInspectionChecklistAsync(__mainWindow.lifetime.Token);
            // Keeps only active items, ordered by SortOrder then Id; for example, two items with
            // SortOrder 1 and Ids 5 and 2 come out as 2 then 5. On failure the assignment never
            // happens, so the previously stored array stays in place.
            __mainWindow.storeInspectionChecklist = response.Items.Where(item => item.Active)
                                            .OrderBy(item => item.SortOrder)
                                            .ThenBy(item => item.Id)
                                            .ToArray();
        }
        catch (Exception ex)
        {
            FileLogger.Warning("Inspection checklist preload skipped; the last in-memory list remains available. Reason=" + ex.Message);
        }
    }

    /// <summary>
    /// True while any of the five pending choice or price prompts still holds a completion source.
    /// </summary>
    internal static bool IsOperatorPromptWaitingForInput(this MainWindow __mainWindow) =>
        __mainWindow.duplicateChoiceSource is not null ||
        __mainWindow.pricePromptSource is not null ||
        __mainWindow.driveChoiceSource is not null ||
        __mainWindow.requiredDriveChoiceSource is not null ||
        __mainWindow.requiredEngineChoiceSource is not null;

    /// <summary>
    /// Each call takes a new generation number; only the latest call may show or clear the busy
    /// state, so an older call finishing late cannot hide a newer call's indicator. The named
    /// options the callers use: rethrow is rethrowExceptions; showScrim and showGlobalProcessing
    /// show the indicator at once; showOverlay false never shows it; allowWhileBlocked false
    /// refuses to start while another busy operation holds the window; refreshShell republishes
    /// the shell afterwards and showReady then reports the text as done; completeSignOutDuringSync
    /// completes a subscription sign-out that was deferred while the work ran; and
    /// offerLocalSignOutOnFailure, when the work fails offline, advises signing out and in again.
    /// </summary>
    internal static async Task WithBusyAsync(this MainWindow __mainWindow, string text, Func<Task> work, bool rethrowExceptions = false, bool deferWhileOperatorPrompt = false, bool showImmediately = false,
        bool rethrow = false, bool showScrim = false, bool showGlobalProcessing = false, bool showOverlay = true, bool allowWhileBlocked = true,
        bool refreshShell = false, bool showReady = false, bool completeSignOutDuringSync = false, bool offerLocalSignOutOnFailure = false)
    {
        // Refuses before taking a generation number, so a rejected call leaves the running
        // operation's indicator untouched.
        if (!allowWhileBlocked && __mainWindow.isBusy)
        {
            __mainWindow.FooterRight = text + " is waiting: finish the current operation first.";
            return;
        }

        rethrowExceptions |= rethrow;
        // Immediate display requires showOverlay: with showOverlay false and showScrim true this
        // yields false, and the delay loop below also requires showOverlay, so nothing is shown.
        showImmediately = showOverlay && (showImmediately || showScrim || showGlobalProcessing);
        // Later calls increment this shared counter, and the loop and the finally block compare
        // against it to detect that this call has been superseded.
        int operationGeneration = ++__mainWindow.busyOperationGeneration;
        bool succeeded = false;

        try
        {
            if (showImmediately)
            {
                __mainWindow.BusyText = text;
                __mainWindow.isBusy = true;
                __mainWindow.OnPropertyChanged(nameof(__mainWindow.BusyVisibility));
                CashDrawerController.RefreshHeaderOperationsState(__mainWindow);
            }

            // Called inside the try so that a synchronous throw from work is handled like an
            // awaited failure.
            Task workTask = work();
            // Longer operations reveal the loading indicator only after a 500ms delay.
            while (showOverlay && !showImmediately && !workTask.IsCompleted && operationGeneration == __mainWindow.busyOperationGeneration)
            {
                Task revealDelay = Task.Delay(500);
                Task completedTask = await Task.WhenAny(workTask, revealDelay);
                if (!ReferenceEquals(completedTask, revealDelay) || workTask.IsCompleted || operationGeneration != __mainWindow.busyOperationGeneration)
                    break;

                // While an operator prompt is waiting, the indicator is held back and another
                // 500ms wait begins instead, so it is not raised over the prompt.
                if (deferWhileOperatorPrompt && IsOperatorPromptWaitingForInput(__mainWindow))
                    continue;

                __mainWindow.BusyText = text;
                __mainWindow.isBusy = true;
                __mainWindow.OnPropertyChanged(nameof(__mainWindow.BusyVisibility));
                CashDrawerController.RefreshHeaderOperationsState(__mainWindow);
                break;
            }

            await workTask;
            succeeded = true;
        }
        catch (Exception ex)
        {
            FileLogger.Error("Operation failed while busy. Text=" + text, ex);
            __mainWindow.FooterRight = ex.Message;
            if (offerLocalSignOutOnFailure && __mainWindow.api?.IsOfflineMode == true)
            {
                SettingsWorkspaceController.ShowLoginBlockOverlay(
                    __mainWindow,
                    text + " could not finish",
                    ex.Message,
                    "Sign out on this workstation and sign in again once the connection is back.");
            }
            // Registration work is recognised only by its busy text prefix and gets its own
            // overlay, in addition to any offline overlay shown above.
            if (text.StartsWith("Registering this PC", StringComparison.OrdinalIgnoreCase))
            {
                SettingsWorkspaceController.ShowLoginBlockOverlay(
                    __mainWindow,
                    "Device registration could not continue",
                    ex.Message,
                    "Confirm the owner/onboarding credentials and selected location. If this PC is already bound elsewhere, siteadmin or onboarding must unbind it first.");
            }

            if (rethrowExceptions)
                throw;
        }
        finally
        {
            // Only the latest operation clears the busy state; the update prompt check below runs
            // whether or not this call was superseded.
            if (operationGeneration == __mainWindow.busyOperationGeneration)
            {
                __mainWindow.isBusy = false;
                __mainWindow.OnPropertyChanged(nameof(__mainWindow.BusyVisibility));
                CashDrawerController.RefreshHeaderOperationsState(__mainWindow);
            }
            UpdateRewardsPreferencesController.TryShowPreparedUpdatePrompt(__mainWindow);
        }

        // When the exception is rethrown, control leaves after the finally block, so the sign-out,
        // ready message and shell refresh below run only on success or on a swallowed failure.
        if (completeSignOutDuringSync && __mainWindow.subscriptionLogoutPending)
        {
            __mainWindow.EnforceSubscriptionLogout();
        }

        if (succeeded && showReady)
        {
            __mainWindow.FooterRight = text + " complete.";
        }

        if (refreshShell)
        {
            ShellPresentationController.RefreshShell(__mainWindow, false);
        }
    }

}
