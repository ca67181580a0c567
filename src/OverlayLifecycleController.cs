/*
 * Returns the main window to a neutral state by hiding its transient overlays and closing or
 * resetting its sub-screens, written as an extension method on MainWindow. Each pending prompt
 * that code may be awaiting is completed with a cancel or null result and then released, so the
 * awaiting code resumes instead of hanging. The VIN workflow and invalid-barcode generation
 * counters are incremented atomically, so code comparing against a value it captured earlier will
 * see that a reset occurred. Running timers are stopped and any in-flight fitment lookup is
 * signalled to cancel.
 */
using System;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;

namespace MelreVo;

internal static class OverlayLifecycleController
{
    internal static void ResetTransientOverlayState(this MainWindow _mainWindow)
    {
        // Barcode scanner state is reset first, before the overlays that depend on scans are
        // cleared.
        BarcodeScannerController.ResetTransientState(_mainWindow);
        _mainWindow.isBusy = false;
        _mainWindow.scannedVinWorkflowRunning = false;
        _mainWindow.showScannedVinWorkflowOverlay = false;
        _mainWindow.scannedVinWorkflowError = false;
        // Incremented with Interlocked so the bump is atomic even if another thread reads or
        // changes the counter at the same time.
        System.Threading.Interlocked.Increment(ref _mainWindow.scannedVinWorkflowGeneration);
        _mainWindow.showInvalidBarcodeScanOverlay = false;
        _mainWindow.invalidBarcodeScannedValue = "";
        _mainWindow.pendingInvalidBarcodeScan = "";
        // Same atomic bump for the invalid-barcode flow, after its scanned value and pending value
        // are cleared.
        System.Threading.Interlocked.Increment(ref _mainWindow.invalidBarcodeScanGeneration);
        _mainWindow.showVehicleFitmentLoadingOverlay = false;
        _mainWindow.showF1ServiceSummary = false;
        _mainWindow.F1TransactionBreakdownScreen.Close();
        _mainWindow.showCashForm = false;
        // The daily summary timer is stopped only if it has been created.
        _mainWindow.f1DailySummaryRefreshTimer?.Stop();
        _mainWindow.RewardsScreen.Reset();
        _mainWindow.showRemoteScreenshotConsent = false;
        _mainWindow.showOpenOrderActionOverlay = false;
        _mainWindow.showStartNewOverlay = false;
        _mainWindow.showOneScreenCustomerOverlay = false;
        _mainWindow.showOneScreenFleetOverlay = false;
        _mainWindow.showOneScreenCustomerVehicleOverlay = false;
        _mainWindow.showOneScreenVehicleOverlay = false;
        _mainWindow.showOneScreenStyleOverlay = false;
        _mainWindow.showOneScreenOdometerHistoryOverlay = false;
        _mainWindow.showOneScreenSaleDetailsOverlay = false;
        _mainWindow.showAutoDataVehicleFinderOverlay = false;
        _mainWindow.showAutoDataCustomerOverlay = false;
        _mainWindow.showAutoDataTechOverlay = false;
        _mainWindow.showAutoDataEnhancedServicesOverlay = false;
        _mainWindow.showAutoDataLineOverlay = false;
        _mainWindow.showAutoDataPaymentOverlay = false;
        _mainWindow.showOneScreenOdometerOverlay = false;
        _mainWindow.showOneScreenPlateOverlay = false;
        _mainWindow.showOneScreenVinOverlay = false;
        _mainWindow.showQuickSaleVehicleOverlay = false;
        _mainWindow.ReleaseInformationScreen.Close();
        _mainWindow.showReportCustomRange = false;
        _mainWindow.showReportCostSettings = false;
        _mainWindow.showOrderAdjustment = false;
        _mainWindow.showCustomerInfoOverlay = false;
        _mainWindow.OrderPhotosScreen.CloseOverlay();
        _mainWindow.showStickerIntervalOverlay = false;
        _mainWindow.showPrintProfileOverlay = false;
        _mainWindow.showStaffSwitchOverlay = false;
        _mainWindow.showEnhancedStickerDesignerOverlay = false;
        _mainWindow.showFirstSetupTechOverlay = false;
        _mainWindow.showLoginBlockOverlay = false;
        _mainWindow.showInvoiceActionsOverlay = false;
        _mainWindow.showServiceCategorySettingsOverlay = false;
        // TrySetResult does not throw if the task was already completed; the source is nulled
        // afterward so the next prompt starts with a new one. Here the awaiting caller receives
        // Cancel.
        _mainWindow.duplicateChoiceSource?.TrySetResult(DuplicateChoice.Cancel);
        _mainWindow.duplicateChoiceSource = null;
        // The remaining choice and input prompts are completed with null, which their callers
        // receive as "no answer".
        _mainWindow.driveChoiceSource?.TrySetResult(null);
        _mainWindow.driveChoiceSource = null;
        _mainWindow.manualOilCapacitySource?.TrySetResult(null);
        _mainWindow.manualOilCapacitySource = null;
        _mainWindow.requiredDriveChoiceSource?.TrySetResult(null);
        _mainWindow.requiredDriveChoiceSource = null;
        _mainWindow.requiredEngineChoiceSource?.TrySetResult(null);
        _mainWindow.requiredEngineChoiceSource = null;
        _mainWindow.pricePromptSource?.TrySetResult(null);
        _mainWindow.pricePromptSource = null;
        _mainWindow.showStoreShiftOverlay = false;
        _mainWindow.showTimeClockPromptOverlay = false;
        _mainWindow.showEodOpenOrdersOverlay = false;
        _mainWindow.showOrderStaffOverlay = false;
        _mainWindow.showSettingsPinOverlay = false;
        _mainWindow.showCustomStickerOverlay = false;
        _mainWindow.showCustomInvoiceItemOverlay = false;
        _mainWindow.PriceBookIconPickerScreen.Close();
        _mainWindow.showCreateCustomServiceEntryOverlay = false;
        _mainWindow.showCreateProductOverlay = false;
        _mainWindow.showInvoiceEdit = false;
        _mainWindow.showPaidReceiptNotes = false;
        _mainWindow.showReceiptEmail = false;
        _mainWindow.showReceiptEmailResult = false;
        _mainWindow.showOilReset = false;
        // Clearing manufacturer recommendations is delegated to their own controller.
        ManufacturerRecommendationsController.ClearManufacturerRecommendations(_mainWindow);
        _mainWindow.showFleetSearchOverlay = false;
        _mainWindow.showFleetPaymentOverlay = false;
        // An empty array rather than null, so code reading the selection can enumerate it without
        // a null check.
        _mainWindow.selectedFleetPaymentOrders = Array.Empty<OrderSummary>();
        _mainWindow.showManualCardBrandOverlay = false;
        _mainWindow.showTerminalSelectionOverlay = false;
        _mainWindow.showTerminalProcessingOverlay = false;
        _mainWindow.showPrintProcessingOverlay = false;
        _mainWindow.showPrintErrorOverlay = false;
        _mainWindow.showPrinterStatusOverlay = false;
        _mainWindow.showNotesOverlay = false;
        _mainWindow.showFeedback = false;
        _mainWindow.feedbackRefreshTimer.Stop();
        _mainWindow.showSyncConflict = false;
        _mainWindow.showDiscountOverlay = false;
        // Cancels the fitment lookup if one is running; the spec header title is cleared right
        // after.
        _mainWindow.specFitmentCancellation?.Cancel();
        _mainWindow.SpecHeaderTitle = "";
    }
}
