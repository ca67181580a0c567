/*
 * Extension methods on MainWindow that run the store-shift and clock-in overlays. Each method
 * reads the store-shift coordinator or the API, writes MainWindow fields such as
 * showStoreShiftOverlay, storeShiftClosing, storeShiftOpenRequired,
 * enterWorkspaceAfterStoreShiftDecline and the resume-payment flags, and then raises
 * property-change notifications so the bound overlays redraw. A required open at startup or from a
 * paused payment leads through SubmitStoreShiftAsync, then on to the workspace, the payment, or an
 * optional clock-in prompt. A Close Shift blocked by open orders switches to the open-orders
 * overlay and can finish through CloseOpenOrdersAndStoreShiftAsync. Flags that these methods later
 * clear are copied into locals first, because the follow-up steps still depend on them.
 */
using System.Globalization;
using System.Runtime.CompilerServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;

namespace MelreVo
{
    internal static partial class StoreShiftController
    {
        /// <summary>
        /// Returns true only when the fetched status does not require an open. A false result means
        /// the mandatory Open Shift overlay is now showing and the caller should stop.
        /// </summary>
        internal static async Task<bool> EnsureStoreShiftReadyAsync(this MainWindow __mainWindow)
        {
            try
            {
                __mainWindow.currentStoreShiftStatus = await __mainWindow.storeShiftCoordinator.GetStatusAsync();
                if (__mainWindow.currentStoreShiftStatus.RequiresOpen)
                {
                    // This flag lets a later cancel through CloseStoreShiftOverlay still enter the
                    // workspace.
                    __mainWindow.enterWorkspaceAfterStoreShiftDecline = true;
                    OpenStoreShiftOverlay(__mainWindow, isClosing: false, requireOpen: true);
                    return false;
                }
                // The footer is updated only on the success path. The failure paths leave the
                // status message to the overlay.
                __mainWindow.FooterRight = __mainWindow.currentStoreShiftStatus.Message;
            }
            catch (Exception ex)
            {
                // Do not strand a cashier on the access screen because a
                // network request failed.
                FileLogger.Warning($"Store shift status could not be verified during startup. Reason={ex.Message}");
                // The failure path mirrors the required-open path, so the cashier still gets a way
                // into the workspace by declining. Submitting an amount through
                // SubmitStoreShiftAsync is the retry.
                __mainWindow.enterWorkspaceAfterStoreShiftDecline = true;
                OpenStoreShiftOverlay(__mainWindow, isClosing: false, requireOpen: true);
                __mainWindow.StoreShiftMessage = "SyviDex POS could not verify today’s store shift. Confirm the connection, then enter starting cash to retry.";
                return false;
            }
            return true;
        }
        /// <summary>
        /// Handles a cancel or decline. shouldEnter and wasRequired are captured before the resets
        /// below clear their source flags. Both are false in closing mode, so cancelling a Close
        /// Shift neither enters the workspace nor reports a decline. For example, cancelling the
        /// required startup open makes both true, so the footer warning is set and workspace entry
        /// is queued.
        /// </summary>
        internal static void CloseStoreShiftOverlay(this MainWindow __mainWindow)
        {
            var shouldEnter = __mainWindow.enterWorkspaceAfterStoreShiftDecline && !__mainWindow.storeShiftClosing;
            var wasRequired = __mainWindow.storeShiftOpenRequired && !__mainWindow.storeShiftClosing;
            __mainWindow.showStoreShiftOverlay = false;
            // Clear any Open Orders hand-off state so a later manual
            // Close Store Shift cannot reveal stale order controls.
            __mainWindow.showEodOpenOrdersOverlay = false;
            __mainWindow.openOrdersBlockFromStoreShift = false;
            __mainWindow.resumePaymentAfterStoreShiftOpen = false;
            __mainWindow.eodOpenOrderCount = 0;
            __mainWindow.OpenOrdersBlockActionMessage = "";
            // The workflow's text is reset before the notifications below pick it up.
            __mainWindow.StoreShiftScreen.Close();
            __mainWindow.storeShiftOpenRequired = false;
            __mainWindow.storeShiftClosing = false;
            __mainWindow.enterWorkspaceAfterStoreShiftDecline = false;
            __mainWindow.RefreshStoreShiftOverlay();
            if (wasRequired) __mainWindow.FooterRight = "Open Shift declined. Open Shift is still required before payment.";
            // BeginInvoke at Background priority runs workspace entry after this handler returns.
            // That way the overlay refresh above is processed first.
            if (shouldEnter) __mainWindow.Dispatcher.BeginInvoke(new Action(async () => await __mainWindow.EnterAuthenticatedWorkspaceAsync()), DispatcherPriority.Background);
        }
        /// <summary>
        /// Call this after changing any field these computed properties read. It re-reads every
        /// store-shift binding and re-evaluates whether the cancel command can execute.
        /// </summary>
        internal static void RefreshStoreShiftOverlay(this MainWindow __mainWindow)
        {
            __mainWindow.OnPropertyChanged(nameof(MainWindow.StoreShiftOverlayVisibility));
            __mainWindow.OnPropertyChanged(nameof(MainWindow.StoreShiftCancelVisibility));
            __mainWindow.OnPropertyChanged(nameof(MainWindow.StoreShiftEyebrow));
            __mainWindow.OnPropertyChanged(nameof(MainWindow.StoreShiftTitle));
            __mainWindow.OnPropertyChanged(nameof(MainWindow.StoreShiftSubtitle));
            __mainWindow.OnPropertyChanged(nameof(MainWindow.StoreShiftAmountLabel));
            __mainWindow.OnPropertyChanged(nameof(MainWindow.StoreShiftSubmitText));
            __mainWindow.OnPropertyChanged(nameof(MainWindow.StoreShiftScheduleText));
            __mainWindow.OnPropertyChanged(nameof(MainWindow.StoreShiftExpectedText));
            __mainWindow.OnPropertyChanged(nameof(MainWindow.StoreShiftMessage));
            (__mainWindow.StoreShiftCancelCommand as RelayCommand)?.RaiseCanExecuteChanged();
        }
        /// <summary>
        /// Call this after changing any field the time-clock prompt bindings read.
        /// </summary>
        internal static void RefreshTimeClockPromptOverlay(this MainWindow __mainWindow)
        {
            __mainWindow.OnPropertyChanged(nameof(MainWindow.TimeClockPromptOverlayVisibility));
            __mainWindow.OnPropertyChanged(nameof(MainWindow.TimeClockPromptNoVisibility));
            __mainWindow.OnPropertyChanged(nameof(MainWindow.TimeClockPromptTitle));
            __mainWindow.OnPropertyChanged(nameof(MainWindow.TimeClockPromptGuidance));
            __mainWindow.OnPropertyChanged(nameof(MainWindow.TimeClockPromptMessage));
        }
        /// <summary>
        /// Shows the clock-in prompt only when an API exists and the fetched status is not clocked
        /// in. The context text becomes the prompt message. A required prompt cannot be dismissed
        /// (see DismissTimeClockPrompt). resumePaymentAfterClockInRequest makes
        /// AcceptTimeClockPromptAsync continue into payment.
        /// </summary>
        internal static async Task PromptClockInIfNeededAsync(this MainWindow __mainWindow, string context, bool required = false, bool resumePaymentAfterClockInRequest = false)
        {
            if (__mainWindow.api == null) return;
            try
            {
                // A required prompt may interrupt any selling subview. Hide that
                // underlying content before exposing the blocking clock-in modal;
                // otherwise WebView2 receives pointer events that the modal does
                // not consume, allowing visited tabs to appear usefully present
                // beneath a supposedly blocking prompt.
                if (required)
                {
                    __mainWindow.CloseWorkspacePanelsForModal();
                }
                // The status is cached even when already clocked in, so later attendance checks
                // can read it.
                var status = await __mainWindow.api.GetTimeClockStatusAsync();
                __mainWindow.currentTimeClockStatus = status;
                if (!status.IsClockedIn)
                {
                    __mainWindow.timeClockPromptRequired = required;
                    __mainWindow.resumePaymentAfterClockIn = resumePaymentAfterClockInRequest;
                    __mainWindow.TimeClockPromptMessage = context;
                    __mainWindow.showTimeClockPromptOverlay = true;
                    __mainWindow.RefreshTimeClockPromptOverlay();

                    // Automation and assistive technologies expect a direct dialog
                    // that contains the prompt controls. Do not wait for the attendance
                    // panel to open before exposing that hierarchy or focusing Yes.
                    if (__mainWindow.showTimeClockPromptOverlay)
                    {
                        __mainWindow.FocusTimeClockPromptYesButton();
                    }

                    // Only a required prompt that is not part of a payment also opens the
                    // time-clock service, and only when showMoreServices is set.
                    if (__mainWindow.showTimeClockPromptOverlay
                        && required
                        && !__mainWindow.resumePaymentAfterClockIn
                        && __mainWindow.showMoreServices)
                    {
                        await __mainWindow.Services.OpenTimeClockAsync();
                    }
                }
            }
            catch (Exception ex)
            {
                // On failure no prompt is shown. The error appears only in the footer.
                __mainWindow.FooterRight = $"Time clock status was not confirmed: {ex.Message}";
            }
        }
        /// <summary>
        /// Without an API there is nothing to call, so this falls back to dismissal, and dismissal
        /// keeps a required prompt open. shouldResumePayment is read before the flag is cleared
        /// below.
        /// </summary>
        internal static async Task AcceptTimeClockPromptAsync(this MainWindow __mainWindow)
        {
            if (__mainWindow.api == null) { __mainWindow.DismissTimeClockPrompt(); return; }
            try
            {
                var shouldResumePayment = __mainWindow.resumePaymentAfterClockIn;
                TimeClockStatus? status = null;
                await __mainWindow.WithBusyAsync("Clocking in", async () =>
                {
                    // The clock-in request uses the window lifetime token, so it is cancelled with
                    // the window.
                    status = await __mainWindow.api.ClockInAsync(__mainWindow.lifetime.Token);
                });
                // If no status came back, the cached status and footer stay as they were, but the
                // prompt still closes below.
                if (status != null)
                {
                    __mainWindow.currentTimeClockStatus = status;
                    __mainWindow.FooterRight = string.IsNullOrWhiteSpace(status.Message) ? "Clock-in recorded." : status.Message;
                }
                __mainWindow.showTimeClockPromptOverlay = false;
                __mainWindow.timeClockPromptRequired = false;
                __mainWindow.resumePaymentAfterClockIn = false;
                __mainWindow.RefreshTimeClockPromptOverlay();
                // The summary refresh is started without being awaited.
                __mainWindow.RefreshShiftSummaryAsync();
                // Payment resumes only after the prompt state is cleared, so the payment flow does
                // not see a pending prompt.
                if (shouldResumePayment) { await __mainWindow.BeginPaymentAsync(); }
            }
            catch (Exception ex) { __mainWindow.TimeClockPromptMessage = $"Clock-in could not be recorded: {ex.Message}"; RefreshTimeClockPromptOverlay(__mainWindow); }
        }
        /// <summary>
        /// A required prompt is never closed here. The message is replaced with guidance and the
        /// overlay stays up. Otherwise every prompt flag and the message are cleared.
        /// </summary>
        internal static void DismissTimeClockPrompt(this MainWindow __mainWindow)
        {
            if (__mainWindow.timeClockPromptRequired)
            {
                __mainWindow.TimeClockPromptMessage = "Clock-in is required before taking payment. Choose Yes to clock in and continue.";
                __mainWindow.RefreshTimeClockPromptOverlay();
                return;
            }
            __mainWindow.showTimeClockPromptOverlay = false;
            __mainWindow.timeClockPromptRequired = false;
            __mainWindow.resumePaymentAfterClockIn = false;
            __mainWindow.TimeClockPromptMessage = "";
            __mainWindow.FooterRight = "Clock-in skipped. You can clock in from Main Menu > Clock In / Out.";
            __mainWindow.RefreshTimeClockPromptOverlay();
        }
        /// <summary>
        /// Parsing first tries currency style in the current culture, for example "$150.00" under
        /// en-US. It then falls back to a plain invariant number such as "150.00". Accepted values
        /// run from 0 to 1,000,000 inclusive. storeShiftClosing chooses CloseAsync or OpenAsync.
        /// </summary>
        internal static async Task SubmitStoreShiftAsync(this MainWindow __mainWindow)
        {
            if (!decimal.TryParse(__mainWindow.StoreShiftAmountText, NumberStyles.Currency, CultureInfo.CurrentCulture, out var amount) && !decimal.TryParse(__mainWindow.StoreShiftAmountText, NumberStyles.Number, CultureInfo.InvariantCulture, out amount))
            {
                __mainWindow.StoreShiftMessage = "Enter a valid cash amount."; return;
            }
            if (amount < 0 || amount > 1000000m) { __mainWindow.StoreShiftMessage = "Cash must be between $0.00 and $1,000,000.00."; return; }
            try
            {
                StoreShiftStatus? status = null;
                // Whether this is an open is captured before the call, because later branches
                // depend on it.
                var openingShift = !__mainWindow.storeShiftClosing;
                await __mainWindow.WithBusyAsync(__mainWindow.storeShiftClosing ? "Closing store shift" : "Opening store shift", async () =>
                    status = __mainWindow.storeShiftClosing ? await __mainWindow.storeShiftCoordinator.CloseAsync(amount) : await __mainWindow.storeShiftCoordinator.OpenAsync(amount));
                // A null status means the busy wrapper never assigned one. The overlay stays open
                // and copies the footer text as its message.
                if (status == null) { __mainWindow.StoreShiftMessage = __mainWindow.FooterRight; return; }
                __mainWindow.currentStoreShiftStatus = status;
                __mainWindow.StoreShiftScreen.UpdateStatus(status);
                __mainWindow.showStoreShiftOverlay = false;
                // wasRequired and shouldResumePayment are read before the flags are cleared.
                // Payment resumes only after an open, never after a close.
                var wasRequired = __mainWindow.storeShiftOpenRequired;
                var shouldResumePayment = openingShift && __mainWindow.resumePaymentAfterStoreShiftOpen;
                __mainWindow.resumePaymentAfterStoreShiftOpen = false;
                __mainWindow.storeShiftOpenRequired = false;
                __mainWindow.enterWorkspaceAfterStoreShiftDecline = false;
                __mainWindow.StoreShiftMessage = status.Message;
                __mainWindow.RefreshStoreShiftOverlay();
                __mainWindow.FooterRight = status.Message;
                // After a close, the cached time-clock status is dropped and the fitment audit is
                // flushed for the ended shift.
                if (!openingShift) { __mainWindow.currentTimeClockStatus = null; await __mainWindow.FlushFitmentAuditShiftCloseAsync(); }
                // This is the payment-resume path. It returns early, and payment begins only if
                // the attendance check passes.
                if (shouldResumePayment)
                {
                    __mainWindow.RefreshShiftSummaryAsync();
                    if (await __mainWindow.EnsurePaymentAttendanceReadyAsync())
                        await __mainWindow.BeginPaymentAsync();
                    return;
                }
                // Opening the store day is deliberately separate from employee
                // attendance. After a successful open, show the optional clock-in
                // prompt.
                if (wasRequired) await __mainWindow.EnterAuthenticatedWorkspaceAsync();
                else { __mainWindow.ShowManagement(); __mainWindow.RefreshShiftSummaryAsync(); }
                // Only an open offers clock-in, and the prompt is optional here because required
                // is false.
                if (openingShift) await __mainWindow.PromptClockInIfNeededAsync("Open Shift completed.");
            }
            catch (Exception ex) { __mainWindow.StoreShiftMessage = ex.Message; }
        }

        /// <summary>
        /// Delegates to the coordinator's message-text match.
        /// </summary>
        internal static bool IsStoreShiftOpenOrderBlock(Exception exception) =>
            StoreShiftExecutionCoordinator.IsOpenOrderBlock(exception);

        /// <summary>
        /// Moves from the Close Shift overlay to the open-orders block overlay, recording the order
        /// count. On failure the block state is reset and the shift stays open. Both outcomes raise
        /// the visibility notifications in finally.
        /// </summary>
        internal static async Task ShowOpenOrdersBlockFromStoreShiftAsync(this MainWindow __mainWindow)
        {
            try
            {
                var orders = await __mainWindow.storeShiftCoordinator.GetOpenOrdersAsync();
                __mainWindow.eodOpenOrderCount = orders.Count;
                __mainWindow.openOrdersBlockFromStoreShift = true;
                __mainWindow.showEodOpenOrdersOverlay = true;
                __mainWindow.OpenOrdersBlockActionMessage = "Close, void, or open Drawer / No Sale before ending the shift. You can return to Close Shift after clearing the order.";
            }
            catch (Exception exception)
            {
                __mainWindow.openOrdersBlockFromStoreShift = false;
                __mainWindow.eodOpenOrderCount = 0;
                __mainWindow.showEodOpenOrdersOverlay = false;
                __mainWindow.StoreShiftMessage = $"Could not review open orders. Store shift is still open. {exception.Message}";
            }
            finally
            {
                __mainWindow.OnPropertyChanged(nameof(MainWindow.EodOpenOrdersOverlayVisibility));
                __mainWindow.OnPropertyChanged(nameof(MainWindow.CloseOpenOrdersAndShiftVisibility));
            }
        }

        /// <summary>
        /// Runs only while the block came from closing the store shift. The counted amount is
        /// re-parsed from the Close Shift field with the same culture fallback and range as
        /// SubmitStoreShiftAsync.
        /// </summary>
        internal static async Task CloseOpenOrdersAndStoreShiftAsync(this MainWindow __mainWindow)
        {
            if (!__mainWindow.openOrdersBlockFromStoreShift)
            {
                __mainWindow.OpenOrdersBlockActionMessage = "This action is available only while closing the store shift.";
                return;
            }
            if (!decimal.TryParse(__mainWindow.StoreShiftAmountText, NumberStyles.Currency, CultureInfo.CurrentCulture, out var closingCash)
                && !decimal.TryParse(__mainWindow.StoreShiftAmountText, NumberStyles.Number, CultureInfo.InvariantCulture, out closingCash))
            {
                __mainWindow.OpenOrdersBlockActionMessage = "Return to Close Shift and enter a valid counted drawer amount.";
                return;
            }
            if (closingCash < 0 || closingCash > 1000000m)
            {
                __mainWindow.OpenOrdersBlockActionMessage = "Counted drawer cash must be between $0.00 and $1,000,000.00.";
                return;
            }

            try
            {
                StoreShiftCloseOpenOrdersResult? closeResult = null;
                // The coordinator counts offline orders before closing. If any exist, it returns
                // them without closing.
                await __mainWindow.WithBusyAsync("Voiding open orders and closing store shift", async () =>
                    closeResult = await __mainWindow.storeShiftCoordinator.CloseWithOpenOrdersAsync(closingCash));

                if (closeResult is null)
                {
                    __mainWindow.OpenOrdersBlockActionMessage = "Close Shift did not return a result. Please try again.";
                    return;
                }
                // For example, two offline orders give "2 offline orders have not reached the
                // server…" and the shift stays open.
                if (closeResult.OfflineOrderCount > 0)
                {
                    __mainWindow.OpenOrdersBlockActionMessage = closeResult.OfflineOrderCount == 1
                        ? "One offline order has not reached the server. Sync or delete it before closing the shift."
                        : $"{closeResult.OfflineOrderCount} offline orders have not reached the server. Sync or delete them before closing the shift.";
                    return;
                }
                var status = closeResult.Status;
                // A missing status leaves every overlay and flag unchanged so the action can be
                // retried.
                if (status is null)
                {
                    __mainWindow.OpenOrdersBlockActionMessage = "Close Shift did not return a result. Please try again.";
                    return;
                }
                // On success the shift status is stored, both overlays and the block state are
                // cleared, and the bindings are notified. Then the audit is flushed and management
                // is shown, as after a normal close.
                __mainWindow.currentStoreShiftStatus = status;
                __mainWindow.StoreShiftScreen.UpdateStatus(status);
                __mainWindow.currentTimeClockStatus = null;
                __mainWindow.showStoreShiftOverlay = false;
                __mainWindow.showEodOpenOrdersOverlay = false;
                __mainWindow.openOrdersBlockFromStoreShift = false;
                __mainWindow.eodOpenOrderCount = 0;
                __mainWindow.OpenOrdersBlockActionMessage = "";
                __mainWindow.StoreShiftMessage = status.Message;
                __mainWindow.RefreshStoreShiftOverlay();
                __mainWindow.OnPropertyChanged(nameof(MainWindow.EodOpenOrdersOverlayVisibility));
                __mainWindow.OnPropertyChanged(nameof(MainWindow.CloseOpenOrdersAndShiftVisibility));
                __mainWindow.FooterRight = status.Message;
                await __mainWindow.FlushFitmentAuditShiftCloseAsync();
                __mainWindow.ShowManagement();
                __mainWindow.RefreshShiftSummaryAsync();
            }
            catch (Exception exception)
            {
                // Errors stay in the block overlay, and its state is left unchanged.
                __mainWindow.OpenOrdersBlockActionMessage = exception.Message;
            }
        }

        /// <summary>
        /// Picks the overlay mode from fresh data. Workflow settings are refreshed first, then the
        /// status is fetched. An open shift shows Close Shift, a shift that can open shows Open
        /// Shift, and otherwise the status message goes to the footer and management stays.
        /// </summary>
        internal static async Task ShowStoreShiftFromManagementAsync(this MainWindow __mainWindow)
        {
            try
            {
                /*
                    Refresh the store workflow settings before presenting either
                    Open Shift or Close Shift.
                */
                await __mainWindow.RefreshStoreWorkflowSettingsAsync();
                __mainWindow.currentStoreShiftStatus = await __mainWindow.storeShiftCoordinator.GetStatusAsync();
                if (__mainWindow.currentStoreShiftStatus.IsOpen) OpenStoreShiftOverlay(__mainWindow, isClosing: true);
                else if (__mainWindow.currentStoreShiftStatus.CanOpen) OpenStoreShiftOverlay(__mainWindow, isClosing: false);
                else { __mainWindow.FooterRight = __mainWindow.currentStoreShiftStatus.Message; __mainWindow.ShowManagement(); }
            }
            catch (Exception ex) { __mainWindow.FooterRight = $"Store shift unavailable: {ex.Message}"; }
        }
    }
}
