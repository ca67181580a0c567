/*
 * Turns the main window's private state (the current screen key, overlay flags, the order
 * discount, the payment snapshot and the invoice line being edited) into Visibility values,
 * display strings and brushes for the WPF bindings. Many members only pass through to screen
 * helper objects such as UpdatePresentationScreen, ReportScreen and DiscountScreen, so the window
 * serves as one binding surface. Several computed properties build on each other:
 * WorkspaceLayerVisibility reads CardsVisibility and many per-screen visibilities, so one change
 * to currentScreen can flip many of them at once. Settable fields go through Set, whose bool
 * result one setter uses to react only to real changes.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Threading;
using Microsoft.Win32;
using QRCoder;

namespace MelreVo;

public partial class MainWindow
{
    public Visibility SettingsPinOverlayVisibility => showSettingsPinOverlay ? Visibility.Visible : Visibility.Collapsed;
    /// <summary>
    /// The amount field appears only in "refund" mode. Any other mode string, including null, hides
    /// it, and the == comparison is case-sensitive.
    /// </summary>
    public Visibility OrderAdjustmentAmountVisibility => orderAdjustmentMode == "refund" ? Visibility.Visible : Visibility.Collapsed;
    public Visibility DiscountOverlayVisibility => showDiscountOverlay ? Visibility.Visible : Visibility.Collapsed;
    /// <summary>
    /// Only a strictly positive discount shows the summary. A zero or negative amount hides it, so
    /// resetting the amount to 0 is enough to hide it.
    /// </summary>
    public Visibility DiscountSummaryVisibility => orderDiscountAmount > 0 ? Visibility.Visible : Visibility.Collapsed;
    /// <summary>
    /// The same F8 button serves two actions. The coupon flag decides whether it applies a coupon
    /// or prints a sticker.
    /// </summary>
    public string CouponOrStickerActionText => couponCheckoutActionEnabled ? "Coupon (F8)" : "Print Sticker (F8)";
    /// <summary>
    /// Needs both the coupon flag and a positive discount. With the flag off, the discount stays
    /// visible only through DiscountSummaryVisibility.
    /// </summary>
    public Visibility CouponCheckoutDiscountSummaryVisibility => couponCheckoutActionEnabled && orderDiscountAmount > 0 ? Visibility.Visible : Visibility.Collapsed;
    public Visibility RemoveDiscountVisibility => orderDiscountAmount > 0 ? Visibility.Visible : Visibility.Collapsed;
    /// <summary>
    /// The overlay is driven by whether a source object is set rather than by a bool flag, so
    /// setting the source back to null is what closes it. The drive, required-drive,
    /// required-engine and oil-capacity overlays below follow the same rule.
    /// </summary>
    public Visibility ChoiceOverlayVisibility => duplicateChoiceSource == null ? Visibility.Collapsed : Visibility.Visible;
    public Visibility DriveChoiceOverlayVisibility => driveChoiceSource == null ? Visibility.Collapsed : Visibility.Visible;
    /// <summary>
    /// Notice mode shows a single acknowledgement. It hides the secondary buttons and drops the
    /// button grid to one column; otherwise three columns hold the yes, no and cancel actions.
    /// </summary>
    public Visibility DriveChoiceSecondaryActionsVisibility => driveChoiceNoticeMode ? Visibility.Collapsed : Visibility.Visible;
    public int DriveChoiceButtonColumns => driveChoiceNoticeMode ? 1 : 3;
    public Visibility RequiredDriveChoiceOverlayVisibility => requiredDriveChoiceSource == null ? Visibility.Collapsed : Visibility.Visible;
    public Visibility RequiredEngineChoiceOverlayVisibility => requiredEngineChoiceSource == null ? Visibility.Collapsed : Visibility.Visible;
    public Visibility ManualOilCapacityOverlayVisibility => manualOilCapacitySource == null ? Visibility.Collapsed : Visibility.Visible;
    public string ManualOilCapacityText
    {
        get => manualOilCapacityText;
        set
        {
            // Input is filtered through DecimalOnly before it is stored. The message is cleared
            // only when Set reports a change, so re-entering a value that filters to the same text
            // keeps any existing error message.
            if (Set(ref manualOilCapacityText, OrderInputPolicy.DecimalOnly(value)))
                ManualOilCapacityMessage = "";
        }
    }
    /// <summary>
    /// The setter is internal, so views can display this message but cannot write it through a
    /// binding from outside the assembly.
    /// </summary>
    public string ManualOilCapacityMessage { get => manualOilCapacityMessage; internal set => Set(ref manualOilCapacityMessage, value); }
    public string DriveChoiceEyebrow => driveChoiceEyebrow;
    public string DriveChoiceTitle => driveChoiceTitle;
    public string DriveChoicePrompt => driveChoicePrompt;
    public string DriveChoiceYesText => driveChoiceYesText;
    public string DriveChoiceNoText => driveChoiceNoText;
    public string DriveChoiceCancelText => driveChoiceCancelText;
    /// <summary>
    /// The dialog widens from 720 to 900 only when comparison data is present, to make room for the
    /// customer and vehicle fields below.
    /// </summary>
    public double DriveChoiceDialogWidth => driveChoiceComparison == null ? 720 : 900;
    public Visibility DriveChoiceComparisonVisibility => driveChoiceComparison == null ? Visibility.Collapsed : Visibility.Visible;
    /// <summary>
    /// Each comparison field falls back to an empty string when there is no comparison, so bindings
    /// show blank text rather than null.
    /// </summary>
    public string DriveChoiceCustomerName => driveChoiceComparison?.CustomerName ?? "";
    public string DriveChoiceCustomerPhone => driveChoiceComparison?.CustomerPhone ?? "";
    public string DriveChoiceCustomerEmail => driveChoiceComparison?.CustomerEmail ?? "";
    public string DriveChoiceCustomerAddress => driveChoiceComparison?.CustomerAddress ?? "";
    public string DriveChoiceVehicleName => driveChoiceComparison?.VehicleName ?? "";
    public string DriveChoiceVehiclePlate => driveChoiceComparison?.VehiclePlate ?? "";
    public string DriveChoiceVehicleVin => driveChoiceComparison?.VehicleVin ?? "";
    public string DriveChoiceVehicleCustomer => driveChoiceComparison?.VehicleCustomer ?? "";
    public string RequiredDriveChoiceVehicle => requiredDriveChoiceVehicle;
    public string RequiredEngineChoiceVehicle => requiredEngineChoiceVehicle;
    /// <summary>
    /// Shown only on the "service-products" screen and only when ServiceNavigationController allows
    /// managing category display for the host. Both conditions must hold.
    /// </summary>
    public Visibility ServiceCategorySettingsButtonVisibility => currentScreen == "service-products" && ServiceNavigationController.CanManageServiceCategoryDisplay(Host) ? Visibility.Visible : Visibility.Collapsed;
    public Visibility ServiceCategorySettingsOverlayVisibility => showServiceCategorySettingsOverlay ? Visibility.Visible : Visibility.Collapsed;
    public string ServiceCategoryDisplayNameText { get => serviceCategoryDisplayNameText; set => Set(ref serviceCategoryDisplayNameText, value); }
    public bool ServiceCategoryHidden { get => serviceCategoryHidden; set => Set(ref serviceCategoryHidden, value); }
    /// <summary>
    /// The built-in name shown here is productPageDefaultTitle, or ScreenTitle when FirstNonBlank
    /// finds that value blank.
    /// </summary>
    public string ServiceCategorySettingsDefaultText => "Built-in name: " + MainWindow.FirstNonBlank(productPageDefaultTitle, ScreenTitle) + ". Leave the override blank to use the built-in name. This affects only this location.";

    public string ChoiceEyebrow { get => choiceEyebrow; set => Set(ref choiceEyebrow, value); }
    public string ChoiceTitle { get => choiceTitle; set => Set(ref choiceTitle, value); }
    public string ChoiceSubtitle { get => choiceSubtitle; set => Set(ref choiceSubtitle, value); }
    public string ChoiceExistingText { get => choiceExistingText; set => Set(ref choiceExistingText, value); }
    public string ChoiceNewText { get => choiceNewText; set => Set(ref choiceNewText, value); }

    public Visibility SplashVisibility => ApplicationStatusScreen.SplashVisibility;
    public Visibility PaymentOverlayVisibility => currentScreen == "payment-pos" ? Visibility.Visible : Visibility.Collapsed;
    public Visibility OrderStaffOverlayVisibility => showOrderStaffOverlay ? Visibility.Visible : Visibility.Collapsed;
    public string OrderStaffMessage { get => orderStaffMessage; set => Set(ref orderStaffMessage, value); }
    /// <summary>
    /// The update banner needs both native updates to be allowed and a pending update to exist. If
    /// either is missing, it stays collapsed.
    /// </summary>
    public Visibility UpdateVisibility => App.AllowsNativeUpdates && pendingUpdate != null ? Visibility.Visible : Visibility.Collapsed;
    public Visibility UpdateReadyOverlayVisibility => UpdatePresentationScreen.UpdateReadyOverlayVisibility;
    public bool MandatoryUpdateReady => UpdatePresentationScreen.MandatoryUpdateReady;
    public Visibility UpdateReadyOptionalActionsVisibility => UpdatePresentationScreen.UpdateReadyOptionalActionsVisibility;
    public Visibility UpdateReadyMandatoryActionVisibility => UpdatePresentationScreen.UpdateReadyMandatoryActionVisibility;
    public string UpdateReadyEyebrow => UpdatePresentationScreen.UpdateReadyEyebrow;
    public string MandatoryUpdateCountdownText => UpdatePresentationScreen.MandatoryUpdateCountdownText;
    public string MandatoryUpdateActionText => UpdatePresentationScreen.MandatoryUpdateActionText;
    public bool MandatoryUpdateActionEnabled => UpdatePresentationScreen.MandatoryUpdateActionEnabled;
    public Visibility UpdateStatusOverlayVisibility => UpdatePresentationScreen.UpdateStatusOverlayVisibility;
    /// <summary>
    /// These two setters write through to UpdatePresentationScreen, so the title and message can be
    /// changed from here while that object remains the storage.
    /// </summary>
    public string UpdateStatusTitle { get => UpdatePresentationScreen.UpdateStatusTitle; set => UpdatePresentationScreen.UpdateStatusTitle = value; }
    public string UpdateStatusMessage { get => UpdatePresentationScreen.UpdateStatusMessage; set => UpdatePresentationScreen.UpdateStatusMessage = value; }
    public string UpdateReadyTitle => UpdatePresentationScreen.UpdateReadyTitle;
    public string UpdateReadyMessage => UpdatePresentationScreen.UpdateReadyMessage;
    public string UpdateReadySigningText => UpdatePresentationScreen.UpdateReadySigningText;
    public Visibility ReportAnalyticsVisibility => currentScreen == "reports" ? Visibility.Visible : Visibility.Collapsed;
    public Visibility SyncStatusVisibility => currentScreen == "sync-status" ? Visibility.Visible : Visibility.Collapsed;
    public string ReportStatusText => ReportScreen.StatusText;
    public string ReportSalesTotalText => ReportScreen.SalesTotalText;
    public string ReportServedVehiclesText => ReportScreen.ServedVehiclesText;
    public string ReportAverageTicketText => ReportScreen.AverageTicketText;
    public string ReportOpenOrdersText => ReportScreen.OpenOrdersText;
    /// <summary>
    /// These report inputs read from and write to ReportScreen. The minimum and maximum bound the
    /// custom date pickers, and any range error text also lives on ReportScreen.
    /// </summary>
    public string ReportLaborCostRateText { get => ReportScreen.LaborCostRateText; set => ReportScreen.LaborCostRateText = value; }
    public Visibility ReportCostSettingsVisibility => showReportCostSettings ? Visibility.Visible : Visibility.Collapsed;
    public DateTime? ReportCustomFromDate { get => ReportScreen.CustomFromDate; set => ReportScreen.CustomFromDate = value; }
    public DateTime? ReportCustomToDate { get => ReportScreen.CustomToDate; set => ReportScreen.CustomToDate = value; }
    public DateTime ReportCustomRangeMinimum => ReportScreen.CustomRangeMinimum;
    public DateTime ReportCustomRangeMaximum => ReportScreen.CustomRangeMaximum;
    public string ReportCustomRangeError { get => ReportScreen.CustomRangeError; set => ReportScreen.CustomRangeError = value; }
    public Visibility ReportCustomRangeVisibility => showReportCustomRange ? Visibility.Visible : Visibility.Collapsed;
    /// <summary>
    /// The cost-settings entry point is shown only to users that MainMenuQuickSaleController treats
    /// as pricing admins.
    /// </summary>
    public Visibility ReportCostSettingsAccessVisibility => MainMenuQuickSaleController.IsPricingAdminUser(Host) ? Visibility.Visible : Visibility.Collapsed;
    public Visibility WorkforceVisibility => currentScreen == "workforce" ? Visibility.Visible : Visibility.Collapsed;
    public Visibility ShiftsVisibility => currentScreen == "management-shifts" ? Visibility.Visible : Visibility.Collapsed;
    public Visibility EmployeeShiftDetailVisibility => currentScreen == "management-shift-detail" ? Visibility.Visible : Visibility.Collapsed;
    public Visibility TransactionLedgerVisibility => currentScreen == "today-closed-orders" ? Visibility.Visible : Visibility.Collapsed;
    /// <summary>
    /// Every settings sub-screen key must appear in this pattern. A new settings screen whose key
    /// is missing here would leave the settings workspace collapsed.
    /// </summary>
    public Visibility SettingsWorkspaceVisibility => currentScreen is "settings" or "settings-background" or "settings-printer-center" or "settings-printer-design" or "settings-printer-assignments" or "settings-printer-diagnostics" or "settings-printer-tests" or "settings-printer-automation" or "settings-printers" or "settings-terminals" or "settings-elm" or "settings-barcode-scanner" or "settings-barcode-scanner-brand" or "settings-barcode-scanner-test" ? Visibility.Visible : Visibility.Collapsed;
    /// <summary>
    /// The empty-state message is shown exactly when the current ledger page has no rows.
    /// </summary>
    public Visibility TransactionLedgerEmptyVisibility => TransactionLedgerRows.Count == 0 ? Visibility.Visible : Visibility.Collapsed;
    /// <summary>
    /// reprintPageIndex is zero-based and is displayed one-based, so index 0 reads "Page 1".
    /// Previous is enabled only past the first page, and Next depends on the reprintHasNext flag
    /// rather than on a row count.
    /// </summary>
    public bool TransactionLedgerHasPrevious => reprintPageIndex > 0;
    public bool TransactionLedgerHasNext => reprintHasNext;
    public string TransactionLedgerPageText => $"Page {reprintPageIndex + 1}";
    public string TransactionLedgerPeriodTotalText => transactionLedgerPeriodTotal;
    public string TransactionLedgerPeriodCountText => transactionLedgerPeriodCount;
    public Visibility ReprintPeriodVisibility => currentScreen == "reprint-search" ? Visibility.Visible : Visibility.Collapsed;

    /// <summary>
    /// The login panel changes its wording on the "device-registration" screen. Every other screen
    /// gets the sign-in text.
    /// </summary>
    public string LoginPanelTitle => currentScreen == "device-registration" ? "Register This PC" : "Team Member Sign In";
    public string LoginPanelSubtitle => currentScreen == "device-registration"
        ? "The main owner signs in once, chooses this PC's location, and continues directly into PitPro POS. Demo/unrestricted businesses may use any assigned login."
        : "Use a login assigned to this registered location.";

    /// <summary>
    /// While a login is in progress, the button shows the progress text whatever the screen is.
    /// Otherwise the wording follows the registration check.
    /// </summary>
    public string LoginButtonText => LoginInProgress
        ? "Signing In…"
        : (currentScreen == "device-registration" ? "Register Device" : "Sign In");

    public Visibility FleetAccountSummaryVisibility => currentScreen == "fleet-account-detail" ? Visibility.Visible : Visibility.Collapsed;
    public Visibility FleetAccountDirectoryVisibility => currentScreen == "fleet-search" ? Visibility.Visible : Visibility.Collapsed;
    public Visibility FleetAccountWorkspaceVisibility => currentScreen is "fleet-outstanding" or "fleet-completed" or "fleet-vehicles" or "fleet-vehicle-visits" or "fleet-order-actions" or "fleet-activity" ? Visibility.Visible : Visibility.Collapsed;
    /// <summary>
    /// Cards are hidden on every screen in this list, since those screens supply their own
    /// workspace. On any other screen, cards are also hidden while the host's settings workspace,
    /// the splash, the preview, any customer, vehicle, fleet or password form, the payment screen
    /// or the OBD2 detail screen is showing.
    /// </summary>
    public Visibility CardsVisibility => currentScreen is "login" or "tools" or "device-registration"
        or "obd2-lookup" or "obd2-scan" or "parts-lookup" or "sync-status" or "today-closed-orders" or "fleet-order-actions" or "reprint-search" or "reprint-detail" or "invoice-finder" or "reports" or "fleet-vehicles" or "inspection"
        or "workforce" or "fleet-search" or "fleet-account-detail" or "fleet-outstanding" or "fleet-completed" or "fleet-vehicle-visits" or "fleet-activity" or "management-shifts" or "management-shift-detail"
        or "price-book" or "price-book-oil" or "price-book-custom" or "price-book-read-only" or "price-book-service-charges" or "price-book-items" or "dejavoo-open-batch"
        ? Visibility.Collapsed
        : (Host.SettingsWorkspaceVisibility == Visibility.Visible || showSplash || showAutoDataOneScreenPreview || showCustomerForm || showVehicleForm || showFleetForm || showPasswordForm || currentScreen == "payment-pos" || currentScreen == "obd2-detail") ? Visibility.Collapsed : Visibility.Visible;
    /// <summary>
    /// Hit testing follows visibility, so code that checks this flag sees the same state as the
    /// cards' Visibility.
    /// </summary>
    public bool CardsHitTestEnabled => CardsVisibility == Visibility.Visible;

    /// <summary>
    /// The shared layer is visible when ResponsiveLayoutPolicy approves it from the cards, report
    /// and workforce states, or when any of the listed workspaces is visible. The layer collapses
    /// only when all of these conditions are false.
    /// </summary>
    public Visibility WorkspaceLayerVisibility => ResponsiveLayoutPolicy.SharedWorkspaceLayerVisible(
            CardsVisibility == Visibility.Visible, ReportAnalyticsVisibility == Visibility.Visible,
            WorkforceVisibility == Visibility.Visible)
        || ShiftsVisibility == Visibility.Visible
        || PriceBookWorkspaceVisibility == Visibility.Visible
        || FleetAccountDirectoryVisibility == Visibility.Visible
        || FleetAccountSummaryVisibility == Visibility.Visible
        || FleetAccountWorkspaceVisibility == Visibility.Visible
        || EmployeeShiftDetailVisibility == Visibility.Visible
        || TransactionLedgerVisibility == Visibility.Visible
        || DejavooBatchVisibility == Visibility.Visible
        || Host.SettingsWorkspaceVisibility == Visibility.Visible
        || SyncStatusVisibility == Visibility.Visible
        || Host.ReprintWorkspaceVisibility == Visibility.Visible
        || Host.ToolsWorkspaceVisibility == Visibility.Visible
        || Host.InvoiceFinderVisibility == Visibility.Visible
            ? Visibility.Visible
            : Visibility.Collapsed;
    /// <summary>
    /// Like the cards flag, this mirrors the layer's visibility for hit testing.
    /// </summary>
    public bool WorkspaceLayerHitTestEnabled => WorkspaceLayerVisibility == Visibility.Visible;
    /// <summary>
    /// When the background preset is itself "watermark", this separate watermark stays hidden. For
    /// other presets it appears only on screens that ResponsiveLayoutPolicy selects.
    /// </summary>
    public Visibility WorkspaceWatermarkVisibility => settings.WorkspaceBackgroundPreset != "watermark" && ResponsiveLayoutPolicy.ShowsWorkspaceWatermark(currentScreen) ? Visibility.Visible : Visibility.Collapsed;
    /// <summary>
    /// Any unrecognised preset key, including null, gets the "Soft White" display name.
    /// </summary>
    public string WorkspaceBackgroundPresetName => settings.WorkspaceBackgroundPreset switch
    {
        "cool-mist" => "Cool Mist",
        "quiet-moss" => "Quiet Moss",
        "calm-sky" => "Calm Sky",
        "warm-sand" => "Warm Sand",
        "watermark" => "PitPro Image",
        _ => "Soft White"
    };
    public Brush WorkspaceBackgroundBrush => MainWindow.CreateWorkspaceBackgroundBrush(settings.WorkspaceBackgroundPreset);

    /// <summary>
    /// The "C" format uses the current culture's currency, so the symbol and separators follow the
    /// machine's regional settings.
    /// </summary>
    public string PaymentDueText => paymentSnapshot.Due.ToString("C");
    public string PaymentTenderedText => paymentSnapshot.Tendered.ToString("C");
    public string PaymentRemainingText => paymentSnapshot.Remaining.ToString("C");
    public string PaymentChangeText => paymentSnapshot.Change.ToString("C");
    /// <summary>
    /// A null, empty or whitespace entry displays as "0.00" so the keypad readout is never blank.
    /// </summary>
    public string PaymentEntryText => string.IsNullOrWhiteSpace(paymentEntry) ? "0.00" : paymentEntry;
    /// <summary>
    /// FleetCheckoutPolicy.Resolve first works out the fleet checkout context from the order
    /// summary, the selected fleet account, the active order id and the order id the payment
    /// selection belongs to. The label then comes from that context, the completion state and the
    /// selected method type.
    /// </summary>
    public string PaymentActionText => FleetCheckoutPolicy.PaymentActionText(
        paymentSnapshot.IsComplete, selectedPaymentMethodType,
        FleetCheckoutPolicy.Resolve(activeOrderSummary, selectedFleetAccount, activeOrderId, paymentSelectionOrderId));
    /// <summary>
    /// The F5 hint is added only in one-screen order mode on the "services" screen. For example, a
    /// quote there reads "Convert to Invoice (F5)".
    /// </summary>
    public string InvoicePaymentActionText => (activeOrderIsQuote ? "Convert to Invoice" : "Payment") + (oneScreenOrderEnabled && currentScreen == "services" ? " (F5)" : "");
    /// <summary>
    /// The same hint rule applies here with F6. UseClearInvoicePrimaryAction decides between
    /// clearing the invoice and saving a quote.
    /// </summary>
    public string InvoiceQuoteActionText => (UseClearInvoicePrimaryAction() ? "Clear Invoice" : "Save Quote") + (oneScreenOrderEnabled && currentScreen == "services" ? " (F6)" : "");
    /// <summary>
    /// This and the three brushes below share the UseClearInvoicePrimaryAction test, so the label,
    /// automation name and red styling switch together.
    /// </summary>
    public string InvoiceQuoteActionAutomationName => UseClearInvoicePrimaryAction() ? "Clear invoice action" : "Save quote action";
    public Brush InvoiceQuoteActionBackground => UseClearInvoicePrimaryAction() ? red : quoteActionBackground;
    public Brush InvoiceQuoteActionBorder => UseClearInvoicePrimaryAction() ? red : quoteActionBorder;
    public Brush InvoiceQuoteActionForeground => UseClearInvoicePrimaryAction() ? Brushes.White : quoteActionForeground;
    public Visibility PendingPaymentVisibility => PendingPaymentLines.Count > 0 ? Visibility.Visible : Visibility.Collapsed;
    /// <summary>
    /// Each pending line is rendered as its title plus its amount in currency, joined by "  /  ",
    /// for example "Cash $20.00  /  Card $15.50".
    /// </summary>
    public string PaymentAppliedText => PendingPaymentLines.Count == 0
        ? "No payments added yet."
        : string.Join("  /  ", PendingPaymentLines.Select(line => $"{line.Title} {line.Amount:C}"));
    public string PaymentMethodText
    {
        get
        {
            // A fleet account, when set, is appended to the method name after " - ".
            var text = string.IsNullOrWhiteSpace(paymentFleetAccount) ? paymentMethod : paymentMethod + " - " + paymentFleetAccount;
            // At most one suffix is added. A selected terminal wins, then offline processing, then
            // a manual card brand. If the terminal id is not in storeValorTerminals, no suffix is
            // added and the later branches are not tried.
            if (selectedPaymentTerminalId.HasValue)
            {
                var terminal = storeValorTerminals.FirstOrDefault(row => row.Id == selectedPaymentTerminalId.Value);
                if (terminal != null) text += $" / {terminal.Name} ({terminal.Status})";
            }
            else if (selectedPaymentOfflineProcessing)
            {
                text += " / Offline card processing";
            }
            else if (PaymentEntryController.IsCardPaymentSelected(Host) && manualCardBrandWorkflow.HasSelection)
            {
                text += " / " + manualCardBrandWorkflow.SelectedBrand;
            }
            return text;
        }
    }
    public string InvoiceEditTitle => editingInvoiceLine?.DisplayName ?? "Invoice item";
    /// <summary>
    /// Quantity is always editable, because this property is always false.
    /// </summary>
    public bool InvoiceEditQuantityReadOnly => false;
    /// <summary>
    /// A line counts as metric-priced if its pricing mode is "base_plus_extra" or "metric", or its
    /// pricing detail starts with "Metric:". All three checks ignore case. With no line being
    /// edited, every test fails and the result is false.
    /// </summary>
    public bool InvoiceEditUsesMetricPricing => string.Equals(editingInvoiceLine?.PricingMode, "base_plus_extra", StringComparison.OrdinalIgnoreCase)
        || string.Equals(editingInvoiceLine?.PricingMode, "metric", StringComparison.OrdinalIgnoreCase)
        || editingInvoiceLine?.PricingDetail?.StartsWith("Metric:", StringComparison.OrdinalIgnoreCase) == true;
    public Visibility InvoiceEditMetricVisibility => InvoiceEditUsesMetricPricing ? Visibility.Visible : Visibility.Collapsed;
    public Visibility InvoiceEditStraightVisibility => InvoiceEditUsesMetricPricing ? Visibility.Collapsed : Visibility.Visible;
    /// <summary>
    /// Price is read-only only when the line is locked and no override has been authorized. A null
    /// line counts as unlocked, so its price stays editable.
    /// </summary>
    public bool InvoiceEditPriceReadOnly => (editingInvoiceLine?.PriceLocked ?? false) && !invoiceEditPriceOverrideAuthorized;
    public Visibility InvoiceEditPriceLockVisibility => InvoiceEditPriceReadOnly ? Visibility.Visible : Visibility.Collapsed;
    /// <summary>
    /// The active-override badge is the complement of the lock badge for locked lines. It appears
    /// only when a locked line has an authorized override.
    /// </summary>
    public Visibility InvoiceEditPriceOverrideActiveVisibility => (editingInvoiceLine?.PriceLocked ?? false) && invoiceEditPriceOverrideAuthorized
        ? Visibility.Visible
        : Visibility.Collapsed;
    /// <summary>
    /// A read-only price gets a pale green fill and a green border. An editable price gets a white
    /// fill and a grey border.
    /// </summary>
    public Brush InvoiceEditPriceBackground => InvoiceEditPriceReadOnly ? MainWindow.BrushFrom("#ECFDF5") : Brushes.White;
    public Brush InvoiceEditPriceBorderBrush => InvoiceEditPriceReadOnly ? green : MainWindow.BrushFrom("#D4DAE4");
    public string InvoiceSubtotalText => PaymentEntryController.InvoiceSubtotal(Host).ToString("C");
    /// <summary>
    /// Negative amounts are clamped to zero and the minus sign is always prefixed. So -5 displays
    /// as "-$0.00" and 5 as "-$5.00" in a dollar culture.
    /// </summary>
    public string InvoiceDiscountText => "-" + Math.Max(0m, orderDiscountAmount).ToString("C");
    /// <summary>
    /// A blank label falls back to the generic "Discount".
    /// </summary>
    public string InvoiceDiscountLabel => string.IsNullOrWhiteSpace(orderDiscountLabel) ? "Discount" : orderDiscountLabel;

    /// <summary>
    /// The discount dialog's fields are stored on DiscountScreen, which also decides whether the
    /// reason is picked from a dropdown or typed and whether the coupon code box appears.
    /// </summary>
    public string DiscountTitle { get => DiscountScreen.Title; set => DiscountScreen.Title = value; }
    public string DiscountSubtitle { get => DiscountScreen.Subtitle; set => DiscountScreen.Subtitle = value; }
    public string DiscountCouponCodeText { get => DiscountScreen.CouponCode; set => DiscountScreen.CouponCode = value; }
    public string DiscountReasonText { get => DiscountScreen.Reason; set => DiscountScreen.Reason = value; }
    public IReadOnlyList<string> DiscountReasonOptions => DiscountScreen.Reasons;
    public Visibility DiscountReasonDropdownVisibility => DiscountScreen.ReasonDropdownVisibility;
    public Visibility DiscountReasonTextBoxVisibility => DiscountScreen.ReasonTextBoxVisibility;
    public Visibility CouponCodeVisibility => DiscountScreen.CouponCodeVisibility;
    /// <summary>
    /// The order adjustment dialog keeps its title, amount, PIN and reason in this window's own
    /// fields. The amount box is shown only in refund mode, as set out above.
    /// </summary>
    public string OrderAdjustmentTitle { get => orderAdjustmentTitle; set => Set(ref orderAdjustmentTitle, value); }
    public string OrderAdjustmentSubtitle { get => orderAdjustmentSubtitle; set => Set(ref orderAdjustmentSubtitle, value); }
    public string OrderAdjustmentAmountText { get => orderAdjustmentAmountText; set => Set(ref orderAdjustmentAmountText, value); }
    public string OrderAdjustmentPinText { get => orderAdjustmentPinText; set => Set(ref orderAdjustmentPinText, value); }
    public string OrderAdjustmentReasonText { get => orderAdjustmentReasonText; set => Set(ref orderAdjustmentReasonText, value); }
}
