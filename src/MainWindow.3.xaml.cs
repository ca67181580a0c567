/*
 * Supplies the main window's command handlers and their can-execute predicates for one-screen
 * order editing, rewards, invoices, inspections, remote support, duplicate lines, staff switching
 * and reports, along with its timer tick handlers and close cleanup. Most handlers pass the window
 * itself to a static controller, so shared state lives on the window's fields and the controllers
 * read and change it there. Async handlers are async void so they can serve as command or event
 * delegates, and they await TrackUiActionAsync or UiCommandSafety.RunAsync to record the action or
 * route failures. The countdown ticks decrement counters and raise property-change notifications,
 * and OnClosed stops timers, cancels tokens and disposes resources.
 */
using System.Buffers;
using System.Collections.Concurrent;
using System.IO.Compression;
using System.IO.Packaging;
using System.IO.Ports;
using System.Net.Http;
using System.Printing;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Windows;
using System.Windows.Media.Animation;
using System.Windows.Threading;
using Microsoft.Win32;
using QRCoder;

namespace MelreVo;
/// <summary>
/// Interaction logic for MainWindow.xaml
/// </summary>
public partial class MainWindow : BrimeVanWindow
{
    /// <summary>
    /// A null selectedVehicle makes the lifted comparison false, so no vehicle means disabled.
    /// Otherwise it also needs a saved vehicle, the identifier panel shown and an editable order
    /// context.
    /// </summary>
    private bool CanEditOneScreenVehicleIdentifier(object? parameter) =>
        selectedVehicle?.Id > 0 && OneScreenVehicleIdentifierVisibility == Visibility.Visible && CanEditOneScreenOrderContext();

    private bool CanEditSelectedOneScreenVehicle(object? parameter) =>
        selectedVehicle?.Id > 0 && CanEditOneScreenOrderContext();

    /// <summary>
    /// Passes null rather than the command parameter, so the controller decides from window state
    /// alone.
    /// </summary>
    private async void UpdateCarfaxMileageReporting(object? parameter) =>
        await TrackUiActionAsync("one-screen-carfax-mileage-reporting", () => OneScreenVehicleIdentityController.UpdateVehicleCarfaxReportingAsync(this, null));

    /// <summary>
    /// Because &amp;&amp; short-circuits, the null-conditional Id check keeps
    /// CarfaxMileageReportingAvailable from being read on a null vehicle.
    /// </summary>
    private bool CanUpdateCarfaxMileageReporting(object? parameter) =>
        selectedVehicle?.Id > 0 && selectedVehicle.CarfaxMileageReportingAvailable && CanEditOneScreenOrderContext();

    private bool CanEditOneScreenVehicleIdentityCommand(object? parameter) => CanEditOneScreenVehicleIdentity();

    private bool CanRunOneScreenOrderContextCommand(object? parameter) => CanEditOneScreenOrderContext();

    /// <summary>
    /// The secondary and tertiary order-context commands share the same predicate as the primary
    /// one.
    /// </summary>
    private bool CanRunOneScreenOrderContextSecondaryCommand(object? parameter) => CanEditOneScreenOrderContext();

    private bool CanUseRegularRewardsCustomer(object? parameter) => HasRegularRewardsCustomer() && CanEditOneScreenOrderContext();

    private async void EnrollReward(object? parameter) =>
        await TrackUiActionAsync("reward-enroll", () => UpdateRewardsPreferencesController.EnrollRewardAsync(this, parameter));

    /// <summary>
    /// Enrollment is enabled only when the command parameter is a RewardProgramSummary and the
    /// rewards screen is not busy.
    /// </summary>
    private bool CanEnrollReward(object? parameter) => parameter is RewardProgramSummary && !RewardsScreen.Busy;

    /// <summary>
    /// A null Status counts as not applicable through ?? false, and an active order (id above zero)
    /// is required as well.
    /// </summary>
    private bool CanApplyReward(object? parameter) =>
        (RewardsScreen.Status?.CanApply ?? false) && activeOrderId > 0 && !RewardsScreen.Busy;

    private bool CanRemoveReward(object? parameter) =>
        (RewardsScreen.Status?.RewardApplied ?? false) && activeOrderId > 0 && !RewardsScreen.Busy;

    private bool CanRunOneScreenOrderContextTertiaryCommand(object? parameter) => CanEditOneScreenOrderContext();

    /// <summary>
    /// Failures are handed to HandleReuseLastServiceFailure, which reports them under the "Re-use"
    /// label.
    /// </summary>
    private async void ReuseLastOneScreenService(object? parameter) =>
        await UiCommandSafety.RunAsync(ReuseLastOneScreenServiceAsync, HandleReuseLastServiceFailure);

    private void HandleReuseLastServiceFailure(Exception ex) => HandleOneScreenHistoryLinkFailure("Re-use", ex);

    private bool CanReuseLastOneScreenService(object? parameter) => OneScreenCanReuseLastService;

    /// <summary>
    /// Disabled when there are zero or one previous odometer rows.
    /// </summary>
    private bool CanShowPreviousOdometerRows(object? parameter) => OneScreenPreviousOdometerRows.Count > 1;

    private bool CanOpenOneScreenSaleDetails(object? parameter) => OneScreenVehicleHistoryController.CanOpenOneScreenSaleDetails(this);

    private bool CanReopenVehicleInsightsCommand(object? parameter) => CanReopenVehicleInsights;

    private async void ShowSelectedVehicleSpecs(object? parameter) =>
        await TrackUiActionAsync("vehicle-specs", () => SelectedVehicleReportsController.ShowSelectedVehicleSpecsAsync(this, "spec-fitments"));

    private bool CanOpenVehicleCatalogPreview(object? parameter) => VehicleCatalogPreview.CanOpen(selectedVehicle);

    private bool HasSavedSelectedVehicle(object? parameter) => selectedVehicle?.Id > 0;

    private bool CanLoadManufacturerRecommendations(object? parameter) => selectedVehicle != null && !isManufacturerRecommendationsLoading;

    /// <summary>
    /// Tracking sits inside RunAsync, so an exception from the tracked history load reaches the
    /// "History" failure handler.
    /// </summary>
    private async void OpenVehicleVisitHistory(object? parameter) =>
        await UiCommandSafety.RunAsync(
            () => TrackUiActionAsync("vehicle-visit-history", OpenVehicleVisitHistoryAsync),
            ex => HandleOneScreenHistoryLinkFailure("History", ex));

    /// <summary>
    /// Also blocked while the window is busy, which prevents overlapping history loads.
    /// </summary>
    private bool CanOpenVehicleVisitHistory(object? parameter) => selectedVehicle?.Id > 0 && !isBusy;

    private bool CanUseSpecHistoryLineRows(object? parameter) => showSpecHistory && showSpecHistoryLineRows;

    /// <summary>
    /// The three spec-history line commands use one condition: at least one current line is loaded.
    /// </summary>
    private bool CanRunSpecHistoryLineCommand(object? parameter) => currentSpecHistoryLines.Count > 0;

    private bool CanRunSpecHistoryLineSecondaryCommand(object? parameter) => currentSpecHistoryLines.Count > 0;

    private bool CanRunSpecHistoryLineTertiaryCommand(object? parameter) => currentSpecHistoryLines.Count > 0;

    private void OpenOrderPhoto(object? parameter) =>
        TrackUiAction("order-photo-view", () => OrderPhotosController.OpenOrderPhoto(this, parameter));

    private bool HasLoadedOrderPhotos(object? parameter) => OrderPhotosController.HasLoadedOrderPhotosForActiveOrder(this);

    private void ShowInvoiceLineEditor(object? parameter) =>
        TrackUiAction("invoice-line", () => InvoiceMutationsController.ShowInvoiceLineEditor(this, parameter));

    private bool CanEditActiveInvoiceCommand(object? parameter) => CanEditActiveInvoice();

    /// <summary>
    /// Offered only while the invoice editor is open and the edited line is price-locked (a null
    /// line counts as unlocked). The override must not already be authorized, and api must exist
    /// and be authenticated.
    /// </summary>
    private bool CanAuthorizeInvoicePriceOverride(object? parameter) =>
        showInvoiceEdit && (editingInvoiceLine?.PriceLocked ?? false) && !invoiceEditPriceOverrideAuthorized && api != null && api.IsAuthenticated;

    private bool CanApplyInvoiceBulkAction(object? parameter) => CanEditActiveInvoice() && InvoiceLines.Count > 0;

    /// <summary>
    /// The action is chosen from the current state: when every item is untaxable it sends
    /// "make_taxable", otherwise "make_untaxable", so a mix of taxable and untaxable lines becomes
    /// all untaxable.
    /// </summary>
    private async void ToggleInvoiceItemsTaxable(object? parameter) =>
        await TrackUiActionAsync("invoice-actions-tax-toggle", () => InvoiceMutationsController.ApplyInvoiceBulkActionAsync(this, InvoiceItemsAreAllUntaxable ? "make_taxable" : "make_untaxable"));

    private bool CanEditOpenOrderOrDraft(object? parameter) => HasActiveOrderOrOneScreenDraft() && !activeOrderClosed;

    private void SetAllInspectionsGood(object? parameter) =>
        TrackUiAction("inspection-all-good", () => PaidOrderFollowUpController.SetAllPaidInspectionOutcomes(this, "good"));

    /// <summary>
    /// Single-inspection outcomes use the same outcome strings as the bulk "good" action. Unlike
    /// SetAllInspectionsGood, they are not wrapped in TrackUiAction.
    /// </summary>
    private void MarkInspectionGood(object? parameter) => PaidOrderFollowUpController.SetPaidInspectionOutcome(this, parameter, "good");

    private void MarkInspectionNeedsAttention(object? parameter) => PaidOrderFollowUpController.SetPaidInspectionOutcome(this, parameter, "needs_attention");

    private void MarkInspectionNotApplicable(object? parameter) => PaidOrderFollowUpController.SetPaidInspectionOutcome(this, parameter, "not_applicable");

    /// <summary>
    /// receiptEmailOrderId wins when set, and lastClosedOrderId is the fallback. If both are null,
    /// the comparison is false and sending is disabled.
    /// </summary>
    private bool CanSendReceiptEmail(object? parameter) =>
        !isReceiptEmailSending && (receiptEmailOrderId ?? lastClosedOrderId) > 0;

    private async void ApproveRemoteScreenshot(object? parameter) =>
        await TrackUiActionAsync("remote-screenshot-approve", () => SupportController.RespondToRemoteScreenshotAsync(this, true));

    /// <summary>
    /// The in-flight flag keeps a second approve or deny from being sent while a response is
    /// pending. The deny predicate matches this one.
    /// </summary>
    private bool CanApproveRemoteScreenshot(object? parameter) => showRemoteScreenshotConsent && !remoteScreenshotResponseInFlight;

    private async void DenyRemoteScreenshot(object? parameter) =>
        await TrackUiActionAsync("remote-screenshot-deny", () => SupportController.RespondToRemoteScreenshotAsync(this, false));

    private bool CanDenyRemoteScreenshot(object? parameter) => showRemoteScreenshotConsent && !remoteScreenshotResponseInFlight;

    private bool CanOpenSelectedVehicleCatalog(object? parameter) => VehicleCatalogPreview.CanOpen(selectedVehicle);

    private bool HasObd2Result(object? parameter) => currentObd2Result != null;

    /// <summary>
    /// The three duplicate-line commands differ only in the DuplicateChoice value passed to the
    /// controller.
    /// </summary>
    private void ReplaceDuplicateLine(object? parameter) =>
        TrackUiAction("duplicate-replace", () => InvoiceLineCreationController.ResolveDuplicateChoice(this, DuplicateChoice.Replace));

    private void KeepBothDuplicateLines(object? parameter) =>
        TrackUiAction("duplicate-keep-both", () => InvoiceLineCreationController.ResolveDuplicateChoice(this, DuplicateChoice.KeepBoth));

    private void CancelDuplicateLine(object? parameter) =>
        TrackUiAction("duplicate-cancel", () => InvoiceLineCreationController.ResolveDuplicateChoice(this, DuplicateChoice.Cancel));

    private void ShowSwitchUser(object? parameter) =>
        TrackUiAction("switch-user", () => SettingsWorkspaceController.ShowStaffSwitchOverlay(this, false));

    private bool IsApiAuthenticated(object? parameter) => api != null && api.IsAuthenticated;

    private void CancelSwitchUser(object? parameter) =>
        TrackUiAction("switch-user-cancel", () => SettingsWorkspaceController.CloseStaffSwitchOverlay(this, false));

    private void Quit(object? parameter) => TrackUiAction("quit", Close);

    private bool HasPendingUpdate(object? parameter) => pendingUpdate != null;

    /// <summary>
    /// A null parameter falls back to the "today" range.
    /// </summary>
    private async void SelectReportRange(object? parameter) =>
        await TrackUiActionAsync("report-range", () => ReportingController.SelectManagerReportRangeAsync(this, parameter?.ToString() ?? "today"));

    /// <summary>
    /// A null parameter falls back to the "all" period.
    /// </summary>
    private async void SelectReprintPeriod(object? parameter) =>
        await TrackUiActionAsync("reprint-period", () => ReprintTransactionsController.SelectReprintPeriodAsync(this, parameter?.ToString() ?? "all"));

    private void OpenWorkforcePin(object? parameter) =>
        TrackUiAction("workforce-pin-open", () => ToolsManagementController.OpenWorkforcePin(this, parameter));

    private void OpenWorkforceStatus(object? parameter) =>
        TrackUiAction("workforce-status-open", () => ToolsManagementController.OpenWorkforceStatus(this, parameter));

    /// <summary>
    /// This tick runs the non-forced background sync.
    /// </summary>
    private async void OnUiFreezeTimerTick(object? sender, EventArgs e) => await SyncOperationsController.RunBackgroundSyncAsync(this, force: false);

    private async void OnCacheMaintenanceTimerTick(object? sender, EventArgs e) => await AuthenticatedWorkspaceController.RunCacheMaintenanceAsync(this, force: false);

    private void OnKeyboardAvoidanceTimerTick(object? sender, EventArgs e) => TouchKeyboardController.RetryKeyboardAvoidance(this);

    private void OnOfflineStatusTimerTick(object? sender, EventArgs e) => UpdateRewardsPreferencesController.ToggleOfflineStatusEmphasis(this);

    private async void OnFeedbackRefreshTimerTick(object? sender, EventArgs e) => await SupportController.RefreshFeedbackThreadsAsync(this, force: false);

    private void OnRemoteSupportCountdownTimerTick(object? sender, EventArgs e)
    {
        // Stops at zero so the counter never goes negative. This handler does not stop the timer
        // itself.
        if (remoteSupportSecondsRemaining <= 0) return;

        remoteSupportSecondsRemaining--;
        OnPropertyChanged(nameof(RemoteSupportCountdownText));
    }

    private void OnTerminalPaymentCountdownTimerTick(object? sender, EventArgs e)
    {
        // A hidden overlay or an exhausted counter stops the timer without decrementing, which
        // keeps stray ticks from acting after the overlay closes.
        if (!showTerminalProcessingOverlay || terminalProcessingSecondsRemaining <= 0)
        {
            terminalPaymentCountdownTimer.Stop();
            return;
        }

        terminalProcessingSecondsRemaining--;
        OnPropertyChanged(nameof(TerminalProcessingCountdownText));
        // With 1 second left, the tick drops the counter to 0, stops the timer, shows the deadline
        // message and cancels the pending terminal wait.
        if (terminalProcessingSecondsRemaining <= 0)
        {
            terminalPaymentCountdownTimer.Stop();
            PaymentTerminalOverlayController.ShowTerminalPaymentDeadlineReached(this);
            // Null-conditional because no terminal wait may be pending.
            terminalPaymentWaitCancellation?.Cancel();
        }
    }

    private async void OnUpdateTimerTick(object? sender, EventArgs e) => await UpdateRewardsPreferencesController.RunUpdateTimerAsync(this);

    /// <summary>
    /// Checks the store-midnight logout and refreshes the auto-data preview clock on each tick.
    /// </summary>
    private void OnStoreMidnightTimerTick(object? sender, EventArgs e)
    {
        UpdateRewardsPreferencesController.CheckStoreMidnightLogout(this);
        AutoDataServicesController.RefreshAutoDataPreviewClock(this);
    }

    private async void OnSubscriptionCheckTimerTick(object? sender, EventArgs e) => await UpdateRewardsPreferencesController.CheckSubscriptionEnforcementAsync(this);

    /// <summary>
    /// Filter predicate for a collection view: any item that is not a
    /// OneScreenCustomerVehicleChoice is excluded, and the rest are matched against the current
    /// filter text.
    /// </summary>
    private bool FilterOneScreenVehicle(object item) =>
        item is OneScreenCustomerVehicleChoice choice && CustomerVehicleFilter.Matches(choice.Vehicle, oneScreenCustomerVehicleFilterText);

    private void OnOrderPhotosChanged(object? sender, System.Collections.Specialized.NotifyCollectionChangedEventArgs e) => OrderPhotosController.NotifyOrderPhotoBindings(this);

    private void OnMidnightTimerTick(object? sender, EventArgs e) => UpdateRewardsPreferencesController.CheckStoreMidnightLogout(this);

    private void OnUiFreezeTimerStatusTick(object? sender, EventArgs e) => VehicleNotesTimingController.UpdateActiveOrderElapsedTimerState(this);
    /// <summary>
    /// The only work of this tick is stopping the active-order elapsed timer.
    /// </summary>
    private void OnActiveOrderElapsedTimerStopTick(object? sender, EventArgs e) => activeOrderElapsedTimer.Stop();

    private void OnClosed(object? sender, EventArgs e)
    {
        // The session id and token are copied into locals before the fire-and-forget call, so the
        // best-effort request uses the values read at close.
        var sessionId = remoteSupportRequestId;
        var clientToken = remoteSupportClientToken;
        if (sessionId > 0 && !string.IsNullOrWhiteSpace(clientToken))
            _ = SupportController.EndRemoteSupportBestEffortAsync(this, sessionId, clientToken, "PitPro POS closed.");
        offlineStatusTimer.Stop();
        feedbackRefreshTimer.Stop();
        remoteSupportCountdownTimer.Stop();
        // Null-conditional because no remote support session may have created a cancellation
        // source.
        remoteSupportCancellation?.Cancel();
        activeOrderElapsedTimer.Stop();
        // Cancels the window-lifetime token so work tied to it can stop.
        lifetime.Cancel();
        updateTimer.Stop();
        // The update client may never have been created, hence the null check.
        updateHttpClient?.Dispose();
        DisposeBarcodeScanner();
        telemetryMonitor.Dispose();
    }

    /// <summary>
    /// Guards against stale lookup results: the context's generation must still be current, the
    /// same vehicle must still be selected, and the active order must be unchanged. A null
    /// selectedVehicle fails the id comparison.
    /// </summary>
    private bool IsCurrentCustomerVehicleLookup(int? orderId, ref CustomerVehicleRequestContext context, ref CustomerVehicleLoadRequest request) =>
        customerVehicleContextGuard.IsCurrent(context.customerVehicleGeneration) && selectedVehicle?.Id == request.customerVehicleId && activeOrderId == orderId;

    internal sealed partial record OilChoiceOption(
        string Kind,
        string Value,
        IReadOnlyList<string> AvailableViscosities,
        bool RequiresManualVerification
    );
}
