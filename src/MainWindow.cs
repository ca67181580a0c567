/*
 * Command handlers, can-execute checks and timer handlers for the main window cover the one-screen
 * vehicle panel, rewards, invoice editing, inspections, remote support, staff switching and
 * reports. Most handlers do little themselves: they pass the window to a static controller, often
 * inside TrackUiAction or TrackUiActionAsync with a short action key. The can-execute predicates
 * read window state such as selectedVehicle, activeOrderId, busy flags and list counts, so they
 * rely on callers keeping those fields current. The timer handlers drive the countdowns,
 * background sync and logout checks, and the window-closed handler stops the timers, cancels
 * tokens and disposes resources.
 */
using System;
using System.Collections.Generic;
using System.IO.Pipes;
using System.Net.NetworkInformation;
using System.Windows;
namespace MelreVo;

public partial class MainWindow : Window, INotifyPropertyChanged
{
    /// <summary>
    /// Removal needs a saved vehicle (a null selection or Id 0 fails the pattern), a visible
    /// identifier section, and the shared order-context edit gate.
    /// </summary>
    private bool CanRemoveSelectedOneScreenVehicle(object? _)
        => selectedVehicle is { Id: > 0 }
            && OneScreenVehicleIdentifierVisibility == Visibility.Visible
            && CanEditOneScreenOrderContext();

    private bool CanEditSelectedVehicleDetails(object? _)
        => selectedVehicle is { Id: > 0 } && CanEditOneScreenOrderContext();

    /// <summary>
    /// Despite the method name, the tracked work is the Carfax mileage-reporting update for the
    /// selected vehicle.
    /// </summary>
    private async void OpenSelectedVehicleDetailsEditor(object? _)
        => await TrackUiActionAsync(
            "one-screen-carfax-mileage-reporting",
            () => OneScreenVehicleIdentityController.UpdateVehicleCarfaxReportingAsync(this));

    /// <summary>
    /// Both property checks must pass: a saved vehicle with Id above 0 and
    /// CarfaxMileageReportingAvailable true. A vehicle where reporting is unavailable disables the
    /// command even when the order can be edited.
    /// </summary>
    private bool CanSetSelectedVehicleCarfaxReporting(object? _)
        => selectedVehicle is { Id: > 0, CarfaxMileageReportingAvailable: true } && CanEditOneScreenOrderContext();

    private bool CanSelectVehicleForCurrentCustomer(object? _)
        => selectedVehicle is { Id: > 0 } && CanEditOneScreenOrderContext();

    private bool CanUseAddCustomerConvenienceAction(object? _)
        => CanEditOneScreenOrderContext();

    private bool CanUseAddVehicleConvenienceAction(object? _)
        => CanEditOneScreenOrderContext();

    private bool CanShowRegularRewards(object? _)
        => HasRegularRewardsCustomer() && CanEditOneScreenOrderContext();

    private async void EnrollSelectedRewardCustomer(object? parameter)
        => await TrackUiActionAsync(
            "reward-enroll",
            () => UpdateRewardsPreferencesController.EnrollRewardAsync(this, parameter));

    /// <summary>
    /// The command parameter must be the RewardProgramSummary row to enroll in, so a null or other
    /// parameter disables it. The Busy flag blocks a second reward call while one is running.
    /// </summary>
    private bool CanEnrollSelectedRewardCustomer(object? parameter)
        => parameter is RewardProgramSummary && !RewardsScreen.Busy;

    private async void ApplySelectedRegularRewards(object? _)
        => await TrackUiActionAsync(
            "reward-regular-apply",
            () => UpdateRewardsPreferencesController.ApplyCurrentRewardAsync(this));

    /// <summary>
    /// A null Status counts as false through the null-coalescing fallback. The "is &gt; 0" pattern
    /// is false for both a null and a zero order id, so applying rewards needs a saved order.
    /// </summary>
    private bool CanApplySelectedRegularRewards(object? _)
        => (RewardsScreen.Status?.CanApply ?? false)
            && activeOrderId is > 0
            && !RewardsScreen.Busy;

    private async void RemoveSelectedRegularRewards(object? _)
        => await TrackUiActionAsync(
            "reward-regular-remove",
            () => UpdateRewardsPreferencesController.UnapplyCurrentRewardAsync(this));

    /// <summary>
    /// Mirrors the apply check but keys on RewardApplied, so only an order that already has the
    /// reward can have it removed.
    /// </summary>
    private bool CanRemoveSelectedRegularRewards(object? _)
        => (RewardsScreen.Status?.RewardApplied ?? false)
            && activeOrderId is > 0
            && !RewardsScreen.Busy;

    private bool CanOpenOilPricePage(object? _)
        => CanEditOneScreenOrderContext();

    private bool CanReuseLastVehicleService(object? _)
        => OneScreenCanReuseLastService;

    /// <summary>
    /// Runs under UiCommandSafety.RunAsync rather than TrackUiActionAsync, and a failure goes to
    /// HandleOneScreenHistoryLinkFailure with the label "Re-use".
    /// </summary>
    private async void ReuseLastVehicleService(object? _)
        => await UiCommandSafety.RunAsync(
            this.ReuseOneScreenLastServiceAsync,
            exception => HandleOneScreenHistoryLinkFailure("Re-use", exception));

    /// <summary>
    /// Needs more than one previous odometer row, so a vehicle with exactly one row gets no menu.
    /// </summary>
    private bool CanShowPreviousOdometerLogMenu(object? _)
        => OneScreenPreviousOdometerRows.Count > 1;

    private bool CanOpenOneScreenSaleDetails(object? _)
        => OneScreenVehicleHistoryController.CanOpenOneScreenSaleDetails(this);

    private bool CanOpenVehicleInsightsFromOneScreen(object? _)
        => CanReopenVehicleInsights;

    private async void OpenVehicleSpecsFromOneScreen(object? _)
        => await TrackUiActionAsync("vehicle-specs", async () =>
            await SelectedVehicleReportsController.ShowSelectedVehicleSpecsAsync(this, "spec-fitments"));

    private bool CanOpenVehicleSpecsFromOneScreen(object? _)
        => selectedVehicle is { Id: > 0 };

    private bool CanOpenSelectedVehicleReport(object? _)
        => selectedVehicle is { Id: > 0 };

    private bool CanOpenManufacturerRecommendations(object? _)
        => selectedVehicle is { Id: > 0 } && !isManufacturerRecommendationsLoading;

    /// <summary>
    /// The tracked action runs inside the safety wrapper, so a failure in the tracked history open
    /// reaches HandleOneScreenHistoryLinkFailure under the "History" label.
    /// </summary>
    private async void OpenVehicleVisitHistory(object? _)
        => await UiCommandSafety.RunAsync(
            () => TrackUiActionAsync("vehicle-visit-history", this.OpenSelectedVehicleHistoryAsync),
            exception => HandleOneScreenHistoryLinkFailure("History", exception));

    /// <summary>
    /// Besides a saved vehicle, this check also blocks while the window-wide isBusy flag is set.
    /// </summary>
    private bool CanOpenVehicleVisitHistory(object? _)
        => selectedVehicle is { Id: > 0 } && !isBusy;

    /// <summary>
    /// Both the spec-history view flag and the line-rows flag must be set.
    /// </summary>
    private bool CanShowSpecHistoryLineRows(object? _)
        => showSpecHistory && showSpecHistoryLineRows;

    /// <summary>
    /// Apply, copy and print share the same rule: there must be at least one current spec-history
    /// line.
    /// </summary>
    private bool CanApplySpecHistoryLines(object? _)
        => currentSpecHistoryLines.Count > 0;

    private bool CanCopySpecHistoryLines(object? _)
        => currentSpecHistoryLines.Count > 0;

    private bool CanPrintSpecHistoryLines(object? _)
        => currentSpecHistoryLines.Count > 0;

    private void ShowOrderPhoto(object? parameter)
    {
        TrackUiAction("order-photo-view", () => OrderPhotosController.OpenOrderPhoto(this, parameter));
    }

    private bool CanShowOrderPhoto(object? _)
    {
        return OrderPhotosController.HasLoadedOrderPhotosForActiveOrder(this);
    }

    private void EditInvoiceLine(object? parameter)
    {
        TrackUiAction("invoice-line", () => InvoiceMutationsController.ShowInvoiceLineEditor(this, parameter));
    }

    private bool CanEditInvoiceLine(object? _)
    {
        return CanEditActiveInvoice();
    }

    /// <summary>
    /// The only path that returns true needs the editor shown, a price-locked line, no override
    /// authorization and an authenticated api. For example, a locked line without override while
    /// signed in gives true, while an unlocked line gives false.
    /// </summary>
    private bool CanSaveEditedInvoiceLine(object? _)
    {
        if (!showInvoiceEdit)
            return false;
        // The comparison with true makes a null editingInvoiceLine count as unlocked, which falls
        // through to false.
        if (editingInvoiceLine?.PriceLocked == true && !invoiceEditPriceOverrideAuthorized)
            return api?.IsAuthenticated == true;
        return false;
    }

    private bool CanChangeInvoiceTaxState(object? _)
    {
        return CanEditActiveInvoice() && InvoiceLines.Count > 0;
    }

    private async void ToggleActiveInvoiceTaxState(object? _)
    {
        // The bulk action is chosen from the current state: when every item is untaxable it sends
        // "make_taxable", otherwise "make_untaxable". So a mix of taxable and untaxable lines
        // becomes all untaxable.
        await TrackUiActionAsync(
            "invoice-actions-tax-toggle",
            () => InvoiceMutationsController.ApplyInvoiceBulkActionAsync(
                this,
                InvoiceItemsAreAllUntaxable ? "make_taxable" : "make_untaxable"));
    }

    /// <summary>
    /// A one-screen draft counts as an active order here, but a closed order blocks checkout.
    /// </summary>
    private bool CanCheckoutActiveOrder(object? _)
        => HasActiveOrderOrOneScreenDraft() && !activeOrderClosed;

    private void MarkAllGoodConfirmed(object? _)
    {
        // Sets every paid inspection outcome to "good" inside one tracked action.
        TrackUiAction("inspection-all-good", () =>
        {
            PaidOrderFollowUpController.SetAllPaidInspectionOutcomes(this, "good");
        });
    }

    /// <summary>
    /// The per-part handlers call the controller directly without tracking. Each passes the part
    /// parameter together with a fixed outcome string.
    /// </summary>
    private void MarkPartGood(object? parameter)
    {
        PaidOrderFollowUpController.SetPaidInspectionOutcome(this, parameter, "good");
    }

    private void MarkPartNeedsAttention(object? parameter)
    {
        PaidOrderFollowUpController.SetPaidInspectionOutcome(this, parameter, "needs_attention");
    }

    private void MarkPartNotApplicable(object? parameter)
    {
        PaidOrderFollowUpController.SetPaidInspectionOutcome(this, parameter, "not_applicable");
    }

    private bool CanSendReceiptEmail(object? _)
    {
        // Blocks a second send while a receipt email is still in flight.
        if (isReceiptEmailSending)
            return false;
        // An explicit receiptEmailOrderId wins and lastClosedOrderId is the fallback. For example,
        // null and 57 resolve to 57 and enable the command, while null and null disable it.
        int? emailOrderId = receiptEmailOrderId ?? lastClosedOrderId;
        return emailOrderId is > 0;
    }

    private async void SendRemoteScreenshotApproveCommand(object? _)
        => await TrackUiActionAsync("remote-screenshot-approve", () => SupportController.RespondToRemoteScreenshotAsync(this, approved: true));

    /// <summary>
    /// Approve and deny share this check, and the in-flight flag stops a second decision from being
    /// sent while the first is pending.
    /// </summary>
    private bool CanSendRemoteScreenshotDecision(object? _)
        => showRemoteScreenshotConsent && !remoteScreenshotResponseInFlight;

    private async void SendRemoteScreenshotDenyCommand(object? _)
        => await TrackUiActionAsync("remote-screenshot-deny", () => SupportController.RespondToRemoteScreenshotAsync(this, approved: false));

    /// <summary>
    /// Delegates to the same rule, so the two predicates cannot disagree.
    /// </summary>
    private bool CanSendRemoteScreenshotDecisionCommand(object? _)
        => CanSendRemoteScreenshotDecision(null);

    private bool CanReportUnitProblem(object? _)
        => selectedVehicle is { Id: > 0 };

    private bool CanViewVehicleObd2Results(object? _)
        => currentObd2Result is not null;

    private void ChooseDuplicateReplace(object? _)
    {
        // The three duplicate handlers differ only in the DuplicateChoice they pass to the shared
        // resolver.
        TrackUiAction("duplicate-replace", () => InvoiceLineCreationController.ResolveDuplicateChoice(this, DuplicateChoice.Replace));
    }

    private void ChooseDuplicateKeepBoth(object? _)
    {
        TrackUiAction("duplicate-keep-both", () => InvoiceLineCreationController.ResolveDuplicateChoice(this, DuplicateChoice.KeepBoth));
    }

    private void CancelDuplicate(object? _)
    {
        TrackUiAction("duplicate-cancel", () => InvoiceLineCreationController.ResolveDuplicateChoice(this, DuplicateChoice.Cancel));
    }

    private void SwitchUser(object? _)
    {
        TrackUiAction("switch-user", () => SettingsWorkspaceController.ShowStaffSwitchOverlay(this, false));
    }

    /// <summary>
    /// Dismissal needs an api that exists and is authenticated, so a null or signed-out api keeps
    /// the overlay open.
    /// </summary>
    private bool CanDismissStaffSwitchOverlay(object? _)
        => api is not null && api.IsAuthenticated;

    private async void SubmitStaffSwitchOverlay(object? _)
    {
        await TrackUiActionAsync(
            "switch-user",
            () => SettingsWorkspaceController.SwitchStaffUserAsync(this));
    }

    private void CancelStaffSwitchOverlay(object? _)
    {
        TrackUiAction("switch-user-cancel", () => SettingsWorkspaceController.CloseStaffSwitchOverlay(this));
    }

    private void Quit(object? _)
    {
        // Passes the Close method group, so quitting goes through the window's normal close path.
        TrackUiAction("quit", Close);
    }

    private bool CanContinueRequiredUpdate(object? _)
        => pendingUpdate is not null;

    private async void ChooseManagerReportRange(object? parameter)
    {
        // The parameter is read through ToString, and a null parameter falls back to the "today"
        // range.
        await TrackUiActionAsync("report-range", async () => await ReportingController.SelectManagerReportRangeAsync(this, parameter?.ToString() ?? "today"));
    }

    private async void ChooseReprintPeriod(object? parameter)
    {
        // A null parameter falls back to the "all" reprint period.
        await TrackUiActionAsync("reprint-period", async () => await ReprintTransactionsController.SelectReprintPeriodAsync(this, parameter?.ToString() ?? "all"));
    }

    private void ComputerAdminPinChanged(object? parameter)
    {
        // Only OpenPin sits inside the type check, so the overlay is focused even when the
        // parameter is not a WorkforceUserSummary. The personnel handler below follows the same
        // pattern.
        TrackUiAction("workforce-pin-open", () => { if (parameter is WorkforceUserSummary user) WorkforceScreen.OpenPin(user); this.FocusOpenedOverlay(WorkforceWorkspace.EditorOverlayRoot); });
    }

    private void ComputerAdminManagePersonnel(object? parameter)
    {
        TrackUiAction("workforce-status-open", () => { if (parameter is WorkforceUserSummary user) WorkforceScreen.OpenStatus(user); this.FocusOpenedOverlay(WorkforceWorkspace.EditorOverlayRoot); });
    }

    private async void HandleOfflineStatusTick(object? _, EventArgs __)
        => await SyncOperationsController.RunBackgroundSyncAsync(this);

    private async void HandleCacheMaintenanceTick(object? _, EventArgs __)
        => await AuthenticatedWorkspaceController.RunCacheMaintenanceAsync(this);

    private void HandleKeyboardAvoidanceRetry(object? _, EventArgs __)
        => TouchKeyboardController.RetryKeyboardAvoidance(this);

    private void HandleOfflineSyncTimer(object? _, EventArgs __)
    {
        // Each tick flips the offline status emphasis, so this handler makes the indicator blink
        // rather than sync data.
        UpdateRewardsPreferencesController.ToggleOfflineStatusEmphasis(this);
    }

    private async void HandleFeedbackRefreshTick(object? _, EventArgs __)
    {
        await SupportController.RefreshFeedbackThreadsAsync(this);
    }

    private void HandleRemoteSupportCountdownTick(object? _, EventArgs __)
    {
        // At zero the handler returns without decrementing, so the counter stays at zero. Unlike
        // the terminal countdown, this handler does not stop its own timer.
        if (remoteSupportSecondsRemaining <= 0)
            return;
        remoteSupportSecondsRemaining--;
        // Raising the change on the text property refreshes the bound countdown display.
        OnPropertyChanged(nameof(RemoteSupportCountdownText));
    }

    private void HandleTerminalProcessingCountdownTick(object? _, EventArgs __)
    {
        // A tick that arrives after the overlay is hidden, or when the counter is already at zero,
        // stops the timer and does nothing else.
        if (!showTerminalProcessingOverlay || terminalProcessingSecondsRemaining <= 0)
        {
            terminalPaymentCountdownTimer.Stop();
            return;
        }

        terminalProcessingSecondsRemaining--;
        OnPropertyChanged(nameof(TerminalProcessingCountdownText));
        // For example, a tick at 1 goes to 0, so on this same tick the timer stops, the deadline
        // message shows, and then the pending terminal wait is canceled.
        if (terminalProcessingSecondsRemaining <= 0)
        {
            terminalPaymentCountdownTimer.Stop();
            PaymentEntryController.ShowTerminalPaymentDeadlineReached(this);
            // When no terminal wait is pending, the token is null and nothing is canceled.
            terminalPaymentWaitCancellation?.Cancel();
        }
    }

    private async void HandleUpdateTimerTick(object? _, EventArgs __)
        => await UpdateRewardsPreferencesController.RunUpdateTimerAsync(this);

    private void HandleMidnightLogoutTimerTick(object? _, EventArgs __)
    {
        // This tick also refreshes the auto-data preview clock, while
        // HandleStoreMidnightLogoutCheck below runs only the logout check.
        UpdateRewardsPreferencesController.CheckStoreMidnightLogout(this);
        AutoDataServicesController.RefreshAutoDataPreviewClock(this);
    }

    private async void HandleSubscriptionCheckTick(object? _, EventArgs __)
        => await UpdateRewardsPreferencesController.CheckSubscriptionEnforcementAsync(this);

    private bool HandleOneScreenCustomerVehicleFilter(object item)
        => item is OneScreenCustomerVehicleChoice choice
           && CustomerVehicleFilter.Matches(choice.Vehicle, oneScreenCustomerVehicleFilterText);

    private void HandleOrderPhotosChanged(object? _, System.Collections.Specialized.NotifyCollectionChangedEventArgs __)
        => OrderPhotosController.NotifyOrderPhotoBindings(this);

    private void HandleStoreMidnightLogoutCheck(object? _, EventArgs __)
        => UpdateRewardsPreferencesController.CheckStoreMidnightLogout(this);

    private void HandleActiveOrderElapsedTick(object? sender, EventArgs e)
        => VehicleNotesTimingController.UpdateActiveOrderElapsedTimerState(this);

    private void HandleActiveOrderElapsedTimerDisabled(object? sender, EventArgs e)
        => activeOrderElapsedTimer.Stop();

    private void HandleWindowClosed(object? sender, EventArgs e)
    {
        // The support id and token are copied into locals so the check and the fire-and-forget
        // call both use the same values.
        var supportRequestId = remoteSupportRequestId;
        var supportClientToken = remoteSupportClientToken;
        if (supportRequestId > 0 && !string.IsNullOrWhiteSpace(supportClientToken))
        {
            // The end-support call is sent only when the request id is positive and the token is
            // not blank. It is discarded rather than awaited, so closing does not wait for it to
            // finish.
            _ = SupportController.EndRemoteSupportBestEffortAsync(
                this,
                supportRequestId,
                supportClientToken,
                "PitPro POS closed.");
        }

        // Stops the timers, cancels the support and lifetime tokens, then disposes the update HTTP
        // client, the barcode scanner and the telemetry monitor.
        offlineStatusTimer.Stop();
        feedbackRefreshTimer.Stop();
        remoteSupportCountdownTimer.Stop();
        remoteSupportCancellation?.Cancel();
        activeOrderElapsedTimer.Stop();
        lifetime.Cancel();
        updateTimer.Stop();
        updateHttpClient?.Dispose();
        DisposeBarcodeScanner();
        telemetryMonitor.Dispose();
    }


    internal sealed partial record OilChoiceOption(string Kind, string Value, IReadOnlyList<string> AvailableViscosities, bool RequiresManualVerification);
}
