/*
 * Extension methods on MainWindow drive the store shift and clock-in overlays: they read and
 * change the shift through storeShiftCoordinator and the time clock through api, store results in
 * MainWindow fields, and raise property changes so the bound overlays redraw. At startup,
 * EnsureStoreShiftReadyAsync shows a required Open Shift form when one is needed. Submitting that
 * form opens or closes the shift, then leads to the workspace, management, payment, the clock-in
 * prompt or the end-of-day print prompt. A close refused for open orders can become the
 * open-orders block, whose action voids those orders and closes the shift. Flags such as
 * storeShiftClosing, storeShiftOpenRequired and the resume flags are shared state, and most
 * handlers copy the ones they need into locals before clearing them.
 */
using System.Globalization;
using System.Windows;
using System.Windows.Threading;

namespace MelreVo;

internal static partial class StoreShiftController
{
    /// <summary>
    /// Binds the overlay buttons: submit and EOD print Yes run async handlers, while cancel and
    /// print No run synchronously.
    /// </summary>
    internal static void InitializeStoreShiftCommands(this MainWindow window)
    {
        window.StoreShiftSubmitCommand = new RelayCommand(async _ => await window.SubmitStoreShiftAsync());
        window.StoreShiftCancelCommand = new RelayCommand(_ => window.CloseStoreShiftOverlay());
        window.StoreShiftEodPrintYesCommand = new RelayCommand(async _ => await window.SubmitEodReadoutPrintAsync());
        window.StoreShiftEodPrintNoCommand = new RelayCommand(_ => window.DismissStoreShiftEodPrintPrompt());
    }

    /// <summary>
    /// Returns true only when the status read succeeds and no open is required, and then puts the
    /// shift message in the footer. Otherwise it shows the required Open Shift form and returns
    /// false, setting enterWorkspaceAfterStoreShiftDecline so that cancelling the form still enters
    /// the workspace (see CloseStoreShiftOverlay).
    /// </summary>
    internal static async Task<bool> EnsureStoreShiftReadyAsync(this MainWindow __mainWindow)
    {
        try
        {
            __mainWindow.currentStoreShiftStatus = await __mainWindow.storeShiftCoordinator.GetStatusAsync();
            if (__mainWindow.currentStoreShiftStatus.RequiresOpen)
            {
                __mainWindow.enterWorkspaceAfterStoreShiftDecline = true;
                OpenStoreShiftOverlay(__mainWindow, closing: false, required: true);
                return false;
            }

            __mainWindow.FooterRight = __mainWindow.currentStoreShiftStatus.Message;
        }
        catch (Exception ex)
        {
            // A failed status read is treated like a required open: the form opens, and declining
            // it still enters the workspace.
            __mainWindow.enterWorkspaceAfterStoreShiftDecline = true;
            OpenUnverifiedStoreShiftOverlay(__mainWindow, "during startup", ex);
            return false;
        }

        return true;
    }

    /// <summary>
    /// A store shift status that could not be read shows the required Open Shift overlay, which
    /// says so.
    /// </summary>
    internal static void OpenUnverifiedStoreShiftOverlay(this MainWindow __mainWindow, string when, Exception ex)
    {
        FileLogger.Warning($"Store shift status could not be verified {when}. Reason={ex.Message}");
        OpenStoreShiftOverlay(__mainWindow, closing: false, required: true);
        // Set after the overlay is opened, so this text is the message the form shows.
        __mainWindow.StoreShiftMessage = "PitPro POS could not verify today’s store shift. Starting cash has not been submitted.";
    }

    internal static void CloseStoreShiftOverlay(this MainWindow __mainWindow)
    {
        // Both are worked out before the flags below are cleared. Neither applies to a Close Shift
        // form.
        var resumeWorkspace = __mainWindow.enterWorkspaceAfterStoreShiftDecline && !__mainWindow.storeShiftClosing;
        var blockedOpen = __mainWindow.storeShiftOpenRequired && !__mainWindow.storeShiftClosing;

        __mainWindow.showStoreShiftOverlay = false;
        __mainWindow.showEodOpenOrdersOverlay = false;
        __mainWindow.openOrdersBlockFromStoreShift = false;
        __mainWindow.resumePaymentAfterStoreShiftOpen = false;
        __mainWindow.eodOpenOrderCount = 0;
        __mainWindow.OpenOrdersBlockActionMessage = "";
        // Close clears the form's message, mode and status.
        __mainWindow.StoreShiftScreen.Close();
        __mainWindow.storeShiftOpenRequired = false;
        __mainWindow.storeShiftClosing = false;
        __mainWindow.enterWorkspaceAfterStoreShiftDecline = false;
        RefreshStoreShiftOverlay(__mainWindow);
        // Declining a required open leaves payment blocked, so the footer says so.
        if (blockedOpen)
        {
            __mainWindow.FooterRight = "Open Shift declined. Open Shift is still required before payment.";
        }

        if (resumeWorkspace)
        {
            // Queued at Background priority, so the workspace is entered after this handler
            // returns and after pending layout and rendering of the hidden overlay.
            _ = __mainWindow.Dispatcher.BeginInvoke(DispatcherPriority.Background, new Action(async () =>
            {
                await __mainWindow.EnterAuthenticatedWorkspaceAsync(showReadyMessage: false);
            }));
        }
    }

    /// <summary>
    /// Hides the EOD print prompt without printing.
    /// </summary>
    internal static void DismissStoreShiftEodPrintPrompt(this MainWindow __mainWindow)
    {
        __mainWindow.showStoreShiftEodPrintPrompt = false;
        __mainWindow.OnPropertyChanged(nameof(MainWindow.StoreShiftEodPrintPromptVisibility));
    }

    /// <summary>
    /// Raises change notifications for every bound shift overlay property after its flags or form
    /// state change.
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

        // Lets a bound Cancel button requery whether it may run now that the overlay state has
        // changed.
        if (__mainWindow.StoreShiftCancelCommand is RelayCommand command)
        {
            command.RaiseCanExecuteChanged();
        }
    }

    /// <summary>
    /// Same as RefreshStoreShiftOverlay, for the clock-in prompt's bound properties.
    /// </summary>
    internal static void RefreshTimeClockPromptOverlay(this MainWindow __mainWindow)
    {
        __mainWindow.OnPropertyChanged(nameof(MainWindow.TimeClockPromptOverlayVisibility));
        __mainWindow.OnPropertyChanged(nameof(MainWindow.TimeClockPromptNoVisibility));
        __mainWindow.OnPropertyChanged(nameof(MainWindow.TimeClockPromptTitle));
        __mainWindow.OnPropertyChanged(nameof(MainWindow.TimeClockPromptGuidance));
        __mainWindow.OnPropertyChanged(nameof(MainWindow.TimeClockPromptMessage));
    }

    internal static async Task AcceptTimeClockPromptAsync(this MainWindow __mainWindow)
    {
        // With no API client nothing can be recorded, so this behaves as No: a required prompt
        // stays open and repeats its reason.
        if (__mainWindow.api == null)
        {
            __mainWindow.DismissTimeClockPrompt();
            return;
        }

        try
        {
            // Copied before the flag is cleared below, so a prompt raised from payment goes back
            // to payment after clocking in.
            var shouldResumePayment = __mainWindow.resumePaymentAfterClockIn;
            TimeClockStatus? status = null;
            await __mainWindow.WithBusyAsync("Clocking in", async () =>
            {
                status = await __mainWindow.api.ClockInAsync(__mainWindow.lifetime.Token);
            });

            // If the call did not assign a status, the footer is left unchanged, but the prompt
            // still closes.
            if (status is not null)
            {
                __mainWindow.currentTimeClockStatus = status;
                __mainWindow.FooterRight = string.IsNullOrWhiteSpace(status.Message)
                    ? "Clock-in recorded."
                    : status.Message;
            }
            __mainWindow.showTimeClockPromptOverlay = false;
            __mainWindow.timeClockPromptRequired = false;
            __mainWindow.resumePaymentAfterClockIn = false;
            __mainWindow.RefreshTimeClockPromptOverlay();
            // Called without await, so resuming payment does not wait for the summary.
            __mainWindow.RefreshShiftSummaryAsync();

            if (shouldResumePayment)
            {
                await __mainWindow.BeginPaymentAsync();
            }
        }
        catch (Exception ex)
        {
            // A failed clock-in leaves the prompt and its flags as they were and shows the reason
            // in the prompt.
            __mainWindow.TimeClockPromptMessage = $"Clock-in could not be recorded: {ex.Message}";
            __mainWindow.RefreshTimeClockPromptOverlay();
        }
    }

    internal static void DismissTimeClockPrompt(this MainWindow __mainWindow)
    {
        // A required prompt cannot be dismissed; No only repeats why clock-in is needed.
        if (__mainWindow.timeClockPromptRequired)
        {
            __mainWindow.TimeClockPromptMessage = "Clock-in is required before taking payment. Choose Yes to clock in and continue.";
            __mainWindow.RefreshTimeClockPromptOverlay();
            return;
        }

        // An optional prompt closes without clocking in, and the footer points to the menu entry
        // instead.
        __mainWindow.showTimeClockPromptOverlay = false;
        __mainWindow.timeClockPromptRequired = false;
        __mainWindow.resumePaymentAfterClockIn = false;
        __mainWindow.TimeClockPromptMessage = "";
        __mainWindow.FooterRight = "Clock-in skipped. You can clock in from Main Menu > Clock In / Out.";
        __mainWindow.RefreshTimeClockPromptOverlay();
    }

    /// <summary>
    /// Opens or closes the shift with the entered cash, depending on storeShiftClosing, then routes
    /// on. A shift opened to take payment resumes payment, a required open enters the workspace,
    /// and any other case goes to management. After that, an open offers clock-in and a close
    /// offers the EOD readout print.
    /// </summary>
    internal static async Task SubmitStoreShiftAsync(this MainWindow __mainWindow)
    {
        // The current culture is tried first, with currency symbols allowed, so "$1,250.00"
        // parses. The invariant culture is tried only if that fails, or at once for text with a
        // dot but no current-culture decimal separator, so "1250.00" is not read as grouping.
        var dotIsDecimal = __mainWindow.StoreShiftAmountText.Contains('.') &&
            !__mainWindow.StoreShiftAmountText.Contains(CultureInfo.CurrentCulture.NumberFormat.NumberDecimalSeparator, StringComparison.Ordinal);
        // Under German culture, "1.250,00" has both separators, so the current culture reads it as
        // 1250. "1250.00" has no comma, so it goes straight to the invariant culture and also
        // gives 1250. Text that neither culture reads keeps the form open with a message.
        if ((dotIsDecimal || !decimal.TryParse(
                __mainWindow.StoreShiftAmountText,
                NumberStyles.Currency | NumberStyles.Number,
                CultureInfo.CurrentCulture,
                out var amount)) &&
            !decimal.TryParse(
                __mainWindow.StoreShiftAmountText,
                NumberStyles.Number,
                CultureInfo.InvariantCulture,
                out amount))
        {
            __mainWindow.StoreShiftMessage = "Enter a valid cash amount.";
            return;
        }

        // Bounds are inclusive: both 0 and 1000000 are accepted.
        if (amount < 0 || amount > 1000000)
        {
            __mainWindow.StoreShiftMessage = "Cash must be between $0.00 and $1,000,000.00.";
            return;
        }

        try
        {
            StoreShiftStatus? status = null;
            // Captured before awaiting, because storeShiftClosing decides both the call made and
            // the route taken afterwards.
            var openingShift = !__mainWindow.storeShiftClosing;
            // rethrow: true lets failures reach the catch clauses below, where an open-order
            // refusal is recognised.
            await __mainWindow.WithBusyAsync(
                __mainWindow.storeShiftClosing ? "Closing store shift" : "Opening store shift",
                async () =>
                {
                    status = __mainWindow.storeShiftClosing
                        ? await __mainWindow.storeShiftCoordinator.CloseAsync(amount)
                        : await __mainWindow.storeShiftCoordinator.OpenAsync(amount);
                }, rethrow: true);
            // A missing status without an exception keeps the form open and shows the footer's
            // current text in it.
            if (status == null)
            {
                __mainWindow.StoreShiftMessage = __mainWindow.FooterRight;
                return;
            }

            __mainWindow.currentStoreShiftStatus = status;
            __mainWindow.StoreShiftScreen.UpdateStatus(status);
            __mainWindow.showStoreShiftOverlay = false;
            // Both are read before the flags are cleared on the next lines.
            var wasRequired = __mainWindow.storeShiftOpenRequired;
            var shouldResumePayment = openingShift && __mainWindow.resumePaymentAfterStoreShiftOpen;
            __mainWindow.resumePaymentAfterStoreShiftOpen = false;
            __mainWindow.storeShiftOpenRequired = false;
            __mainWindow.enterWorkspaceAfterStoreShiftDecline = false;
            __mainWindow.StoreShiftMessage = status.Message;
            RefreshStoreShiftOverlay(__mainWindow);
            __mainWindow.FooterRight = status.Message;

            // After a close, the cached time clock status is dropped and the fitment audit for the
            // shift is flushed.
            if (!openingShift)
            {
                __mainWindow.currentTimeClockStatus = null;
                await __mainWindow.FlushFitmentAuditShiftCloseAsync();
            }

            // A shift opened from payment returns to payment once the attendance check passes,
            // skipping the workspace, management and clock-in steps below.
            if (shouldResumePayment)
            {
                __mainWindow.RefreshShiftSummaryAsync();
                if (await __mainWindow.EnsurePaymentAttendanceReadyAsync())
                {
                    await __mainWindow.BeginPaymentAsync();
                }

                return;
            }

            if (wasRequired)
            {
                await __mainWindow.EnterAuthenticatedWorkspaceAsync(showReadyMessage: false);
            }
            else
            {
                // An optional open or close returns to management.
                __mainWindow.ShowManagement();
                __mainWindow.RefreshShiftSummaryAsync();
            }
            if (openingShift)
            {
                await __mainWindow.PromptClockInIfNeededAsync("Open Shift completed.");
            }
            else
            {
                __mainWindow.ShowStoreShiftEodPrintPrompt();
            }
        }
        catch (Exception ex) when (__mainWindow.storeShiftClosing && __mainWindow.forceCloseOpenOrdersOnShiftClose && IsStoreShiftOpenOrderBlock(ex))
        {
            // The store lets Close Shift void its open orders, so the refusal opens the open-orders
            // block with that action.
            await __mainWindow.ShowOpenOrdersBlockFromStoreShiftAsync();
        }
        catch (Exception ex)
        {
            __mainWindow.StoreShiftMessage = ex.Message;
        }
    }

    /// <summary>
    /// Recognises the refusal by message text only; see
    /// StoreShiftExecutionCoordinator.IsOpenOrderBlock.
    /// </summary>
    internal static bool IsStoreShiftOpenOrderBlock(Exception exception)
    {
        return StoreShiftExecutionCoordinator.IsOpenOrderBlock(exception);
    }

    /// <summary>
    /// Turns a refused close into the open-orders block: it counts the open orders and shows the
    /// block with its action, leaving the shift form open underneath. If the orders cannot be read,
    /// the block stays hidden and the shift form shows why; the finally block raises the
    /// notifications in both cases.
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
            // These resets keep a half-set block from showing the close-and-void action.
            __mainWindow.openOrdersBlockFromStoreShift = false;
            __mainWindow.eodOpenOrderCount = 0;
            __mainWindow.showEodOpenOrdersOverlay = false;
            __mainWindow.StoreShiftMessage = $"Could not review open orders. Store shift is still open. {exception.Message}";
        }
        finally
        {
            __mainWindow.OnPropertyChanged(nameof(MainWindow.EodOpenOrdersOverlayVisibility));
            __mainWindow.OnPropertyChanged(nameof(MainWindow.CloseOpenOrdersAndShiftVisibility));
            // The overlay's texts follow the same flag and count.
            __mainWindow.OnPropertyChanged(nameof(MainWindow.OpenOrdersBlockEyebrow));
            __mainWindow.OnPropertyChanged(nameof(MainWindow.OpenOrdersBlockTitle));
            __mainWindow.OnPropertyChanged(nameof(MainWindow.EodOpenOrdersMessage));
        }
    }

    /// <summary>
    /// The block's action re-reads the counted cash from the Close Shift form, using the same
    /// parsing and limits as SubmitStoreShiftAsync. It then voids the open orders and closes the
    /// shift in one coordinator call. Errors appear in the block, not in the form.
    /// </summary>
    internal static async Task CloseOpenOrdersAndStoreShiftAsync(this MainWindow __mainWindow)
    {
        // Refused unless the block was opened by a refused Close Shift.
        if (!__mainWindow.openOrdersBlockFromStoreShift)
        {
            __mainWindow.OpenOrdersBlockActionMessage = "This action is available only while closing the store shift.";
            return;
        }

        var closingDotIsDecimal = __mainWindow.StoreShiftAmountText.Contains('.') &&
            !__mainWindow.StoreShiftAmountText.Contains(CultureInfo.CurrentCulture.NumberFormat.NumberDecimalSeparator, StringComparison.Ordinal);
        if ((closingDotIsDecimal || !decimal.TryParse(
                __mainWindow.StoreShiftAmountText,
                NumberStyles.Currency | NumberStyles.Number,
                CultureInfo.CurrentCulture,
                out var closingCash)) &&
            !decimal.TryParse(
                __mainWindow.StoreShiftAmountText,
                NumberStyles.Number,
                CultureInfo.InvariantCulture,
                out closingCash))
        {
            __mainWindow.OpenOrdersBlockActionMessage = "Return to Close Shift and enter a valid counted drawer amount.";
            return;
        }

        if (closingCash < 0 || closingCash > 1000000)
        {
            __mainWindow.OpenOrdersBlockActionMessage = "Counted drawer cash must be between $0.00 and $1,000,000.00.";
            return;
        }

        try
        {
            StoreShiftCloseOpenOrdersResult? closeResult = null;
            await __mainWindow.WithBusyAsync(
                "Voiding open orders and closing store shift",
                async () =>
                {
                    closeResult = await __mainWindow.storeShiftCoordinator.CloseWithOpenOrdersAsync(
                        closingCash);
                });

            // closeResult stays null if the busy call did not assign it; the shift is then treated
            // as still open.
            if (closeResult == null)
            {
                __mainWindow.OpenOrdersBlockActionMessage =
                    "Close Shift did not return a result. Please try again.";
                return;
            }

            // Any unconfirmed order stops the close before the server is asked. For example, 3
            // such orders show "3 orders could not be confirmed".
            if (closeResult.OfflineOrderCount > 0)
            {
                var offlineOrderCount = closeResult.OfflineOrderCount;
                __mainWindow.OpenOrdersBlockActionMessage = offlineOrderCount == 1
                    ? "One order could not be confirmed. The shift remains open."
                    : $"{offlineOrderCount} orders could not be confirmed. The shift remains open.";
                return;
            }

            var status = closeResult.Status;
            if (status is null)
            {
                __mainWindow.OpenOrdersBlockActionMessage =
                    "Close Shift did not return a result. Please try again.";
                return;
            }
            // On success, both the block and the form are cleared as after a normal close, the
            // fitment audit is flushed, and management opens with the EOD print prompt.
            __mainWindow.currentStoreShiftStatus = status;
            __mainWindow.StoreShiftScreen.UpdateStatus(status);
            __mainWindow.currentTimeClockStatus = null;
            // The shift form under the block closes as after a normal close.
            __mainWindow.showStoreShiftOverlay = false;
            __mainWindow.showEodOpenOrdersOverlay = false;
            __mainWindow.openOrdersBlockFromStoreShift = false;
            __mainWindow.eodOpenOrderCount = 0;
            __mainWindow.OpenOrdersBlockActionMessage = "";
            __mainWindow.StoreShiftMessage = status.Message;
            RefreshStoreShiftOverlay(__mainWindow);
            __mainWindow.OnPropertyChanged(nameof(MainWindow.EodOpenOrdersOverlayVisibility));
            __mainWindow.OnPropertyChanged(nameof(MainWindow.CloseOpenOrdersAndShiftVisibility));
            __mainWindow.FooterRight = status.Message;
            await __mainWindow.FlushFitmentAuditShiftCloseAsync();
            __mainWindow.ShowManagement();
            __mainWindow.RefreshShiftSummaryAsync();
            __mainWindow.ShowStoreShiftEodPrintPrompt();
        }
        catch (Exception ex)
        {
            __mainWindow.OpenOrdersBlockActionMessage = ex.Message;
        }
    }

    /// <summary>
    /// Opens the shift form from management, never as required: Close Shift if the shift is open,
    /// or Open Shift if it can be opened. Otherwise it shows the status message and stays in
    /// management. Workflow settings are reloaded before the status is read.
    /// </summary>
    internal static async Task ShowStoreShiftFromManagementAsync(this MainWindow __mainWindow)
    {
        try
        {
            await __mainWindow.RefreshStoreWorkflowSettingsAsync();
            __mainWindow.currentStoreShiftStatus = await __mainWindow.storeShiftCoordinator.GetStatusAsync();
            if (__mainWindow.currentStoreShiftStatus.IsOpen)
            {
                OpenStoreShiftOverlay(__mainWindow, closing: true, required: false);
            }
            else if (__mainWindow.currentStoreShiftStatus.CanOpen)
            {
                OpenStoreShiftOverlay(__mainWindow, closing: false, required: false);
            }
            else
            {
                __mainWindow.FooterRight = __mainWindow.currentStoreShiftStatus.Message;
                __mainWindow.ShowManagement();
            }
        }
        catch (Exception ex)
        {
            __mainWindow.FooterRight = $"Store shift unavailable: {ex.Message}";
        }
    }

    /// <summary>
    /// Shows the clock-in prompt only when the server reports the user is not clocked in, using
    /// context as the prompt's message. required makes the prompt impossible to dismiss, and
    /// resumePaymentAfterClockInRequest makes a successful clock-in continue into payment (see
    /// AcceptTimeClockPromptAsync).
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
            // The fetched status is cached even when the user is already clocked in and no prompt
            // is shown.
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

                // A required prompt that was not raised from payment also opens the time clock in
                // the services panel, when that panel is shown.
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
            // A failed status read shows only in the footer, and no prompt opens.
            __mainWindow.FooterRight = $"Time clock status was not confirmed: {ex.Message}";
        }
    }
}
