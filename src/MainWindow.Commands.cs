/*
 * Exposes the main window's command slots and the text, visibility and brush properties that its
 * bindings read, grouped by the screen or overlay they belong to. Most text properties store into
 * a backing field through Set, and InputText and ProductPageSearchText use its false result to
 * skip further work. Others forward straight to screen-state objects such as StoreShiftScreen,
 * ReleaseInformationScreen and ApplicationStatusScreen. The read-only Visibility and string
 * properties are computed from private flags each time they are read. They have no setters, so any
 * change notification for them has to be raised wherever those flags change. InputText and
 * ProductPageSearchText also queue a background re-render of whichever list screen is current.
 */
#nullable enable
using System;
using System.Diagnostics;
using System.Runtime.CompilerServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;

namespace MelreVo
{
public partial class MainWindow : Window, System.ComponentModel.INotifyPropertyChanged
{
    /// <summary>
    /// Each command has a public getter and an internal setter, so only code in the same assembly
    /// can replace it; the null! initializer only quiets nullable analysis, and the property reads
    /// null until something assigns it.
    /// </summary>
    public ICommand PaymentCommand { get; internal set; } = null!;
    public ICommand QuoteCommand { get; internal set; } = null!;
    public ICommand PrintQuoteCommand { get; internal set; } = null!;
    public ICommand PaymentPadCommand { get; internal set; } = null!;
    public ICommand FleetOverlaySearchCommand { get; internal set; } = null!;
    public ICommand FleetOverlayCloseCommand { get; internal set; } = null!;
    public ICommand ManualCardBrandOverlayCloseCommand { get; internal set; } = null!;
    public ICommand TerminalOverlayCloseCommand { get; internal set; } = null!;
    public ICommand TerminalPaymentCancelCommand { get; internal set; } = null!;
    public ICommand PrintErrorCloseCommand { get; internal set; } = null!;
    public ICommand PrinterStatusCloseCommand { get; internal set; } = null!;
    public ICommand CashierStaffCommand { get; internal set; } = null!;
    public ICommand PitStaffCommand { get; internal set; } = null!;
    public ICommand OrderStaffContinueCommand { get; internal set; } = null!;
    public ICommand OrderStaffCancelCommand { get; internal set; } = null!;
    public ICommand DiscountCommand { get; internal set; } = null!;
    public ICommand CouponOrStickerCommand { get; internal set; } = null!;
    public ICommand RemoveDiscountCommand { get; internal set; } = null!;
    public ICommand InvoiceCustomerInfoCommand { get; internal set; } = null!;
    public ICommand OneScreenVehicleCommand { get; internal set; } = null!;
    public ICommand OneScreenStyleSyviDexCommand { get; internal set; } = null!;
    public ICommand OneScreenStyleAutoDataCommand { get; internal set; } = null!;
    public ICommand OneScreenStyleCancelCommand { get; internal set; } = null!;
    public ICommand AutoDataPreviewBackCommand { get; internal set; } = null!;
    public ICommand AutoDataPreviewBayCommand { get; internal set; } = null!;
    public ICommand AutoDataPreviewVehicleFinderCommand { get; internal set; } = null!;
    public ICommand AutoDataPreviewVehicleSearchCommand { get; internal set; } = null!;
    public ICommand AutoDataPreviewServiceCommand { get; internal set; } = null!;
    public ICommand AutoDataPreviewVehicleSelectCommand { get; internal set; } = null!;
    public ICommand AutoDataPreviewVehicleCancelCommand { get; internal set; } = null!;
    public ICommand AutoDataPreviewCustomerCommand { get; internal set; } = null!;
    public ICommand AutoDataPreviewCustomerSearchCommand { get; internal set; } = null!;
    public ICommand AutoDataPreviewCustomerSelectCommand { get; internal set; } = null!;
    public ICommand AutoDataPreviewCustomerAddCommand { get; internal set; } = null!;
    public ICommand AutoDataPreviewCustomerWalkInCommand { get; internal set; } = null!;
    public ICommand AutoDataPreviewCustomerBackCommand { get; internal set; } = null!;
    public ICommand AutoDataPreviewCustomerSaveCommand { get; internal set; } = null!;
    public ICommand AutoDataPreviewCustomerCancelCommand { get; internal set; } = null!;
    public ICommand AutoDataPreviewTechsCommand { get; internal set; } = null!;
    public ICommand AutoDataPreviewUpperTechCommand { get; internal set; } = null!;
    public ICommand AutoDataPreviewLowerTechCommand { get; internal set; } = null!;
    public ICommand AutoDataPreviewTechClearCommand { get; internal set; } = null!;
    public ICommand AutoDataPreviewTechDoneCommand { get; internal set; } = null!;
    public ICommand AutoDataPreviewLineEditCommand { get; internal set; } = null!;
    public ICommand AutoDataPreviewLineManageCommand { get; internal set; } = null!;
    public ICommand AutoDataPreviewLineSaveCommand { get; internal set; } = null!;
    public ICommand AutoDataPreviewLineDeleteCommand { get; internal set; } = null!;
    public ICommand AutoDataPreviewLineTaxableCommand { get; internal set; } = null!;
    public ICommand AutoDataPreviewLineCancelCommand { get; internal set; } = null!;
    public ICommand AutoDataPreviewDiscountModeCommand { get; internal set; } = null!;
    public ICommand AutoDataPreviewCouponModeCommand { get; internal set; } = null!;
    public ICommand AutoDataPreviewEnhancedSelectionsCommand { get; internal set; } = null!;
    public ICommand AutoDataPreviewEnhancedServicesOpenCommand { get; internal set; } = null!;
    public ICommand AutoDataPreviewEnhancedServicesCloseCommand { get; internal set; } = null!;
    public ICommand AutoDataPreviewEnhancedServiceCommand { get; internal set; } = null!;
    public ICommand AutoDataPreviewPaymentCommand { get; internal set; } = null!;
    public ICommand AutoDataPreviewPaymentMethodCommand { get; internal set; } = null!;
    public ICommand AutoDataPreviewPaymentPadCommand { get; internal set; } = null!;
    public ICommand AutoDataPreviewPaymentCompleteCommand { get; internal set; } = null!;
    public ICommand AutoDataPreviewPaymentCancelCommand { get; internal set; } = null!;
    public ICommand OneScreenVehicleInfoCommand { get; internal set; } = null!;
    public ICommand OneScreenVehiclePlateCommand { get; internal set; } = null!;
    public ICommand OneScreenVehicleIdentifierCommand { get; internal set; } = null!;
    public ICommand OneScreenVehicleVinCommand { get; internal set; } = null!;
    public ICommand OneScreenCarfaxMileageReportingCommand { get; internal set; } = null!;
    public ICommand OneScreenVehicleIdentityCommand { get; internal set; } = null!;
    public ICommand OneScreenCustomerCommand { get; internal set; } = null!;
    public ICommand OneScreenCustomerInfoCommand { get; internal set; } = null!;
    public ICommand OneScreenRewardsCommand { get; internal set; } = null!;
    public ICommand CloseRewardsCommand { get; internal set; } = null!;
    public ICommand EnrollRewardCommand { get; internal set; } = null!;
    public ICommand ApplyRewardCommand { get; internal set; } = null!;
    public ICommand UnapplyRewardCommand { get; internal set; } = null!;
    public ICommand RewardStatementPrintCommand { get; internal set; } = null!;
    public ICommand RewardStatementSkipCommand { get; internal set; } = null!;
    public ICommand OneScreenFleetAccountCommand { get; internal set; } = null!;
    public ICommand OneScreenReuseLastServiceCommand { get; internal set; } = null!;
    public ICommand OneScreenOdometerHistoryCommand { get; internal set; } = null!;
    public ICommand CloseOneScreenOdometerHistoryCommand { get; internal set; } = null!;
    public ICommand OneScreenSaleDetailsCommand { get; internal set; } = null!;
    public ICommand CloseOneScreenSaleDetailsCommand { get; internal set; } = null!;
    public ICommand CloseVehicleInsightsCommand { get; internal set; } = null!;
    public ICommand OpenVehicleInsightsCommand { get; internal set; } = null!;
    public ICommand CloseCustomerInfoCommand { get; internal set; } = null!;
    public ICommand VehicleSpecsCommand { get; internal set; } = null!;
    public ICommand VehicleHistoryCommand { get; internal set; } = null!;
    public ICommand OpenManufacturerRecommendationsCommand { get; internal set; } = null!;
    public ICommand CloseManufacturerRecommendationsCommand { get; internal set; } = null!;
    public ICommand VehicleVisitHistoryCommand { get; internal set; } = null!;
    public ICommand SpecHistoryBackCommand { get; internal set; } = null!;
    public ICommand SpecHistoryViewAllItemsCommand { get; internal set; } = null!;
    public ICommand SpecHistoryFilterOrdersCommand { get; internal set; } = null!;
    public ICommand SpecHistoryClearFilterCommand { get; internal set; } = null!;
    public ICommand OrderPhotoCommand { get; internal set; } = null!;
    public ICommand CloseOrderPhotoOverlayCommand { get; internal set; } = null!;
    public ICommand ViewOrderImagesCommand { get; internal set; } = null!;
    public ICommand CloseSpecCommand { get; internal set; } = null!;
    public ICommand InvoiceLineCommand { get; internal set; } = null!;
    public ICommand InvoiceEditPriceUnlockCommand { get; internal set; } = null!;
    public ICommand OpenInvoiceActionsCommand { get; internal set; } = null!;
    public ICommand CloseInvoiceActionsCommand { get; internal set; } = null!;
    public ICommand MakeInvoiceUntaxableCommand { get; internal set; } = null!;
    public ICommand ClearInvoiceCommand { get; internal set; } = null!;
    public ICommand AllServicesCommand { get; internal set; } = null!;
    public ICommand SavePaidReceiptNotesCommand { get; internal set; } = null!;
    public ICommand SkipPaidReceiptNotesCommand { get; internal set; } = null!;
    public ICommand InspectionAllGoodCommand { get; internal set; } = null!;
    public ICommand InspectionGoodCommand { get; internal set; } = null!;
    public ICommand InspectionAttentionCommand { get; internal set; } = null!;
    public ICommand InspectionNotApplicableCommand { get; internal set; } = null!;
    public ICommand SendReceiptEmailCommand { get; internal set; } = null!;
    public ICommand CancelReceiptEmailCommand { get; internal set; } = null!;
    public ICommand DismissReceiptEmailResultCommand { get; internal set; } = null!;
    public ICommand RemoteScreenshotApproveCommand { get; internal set; } = null!;
    public ICommand RemoteScreenshotDenyCommand { get; internal set; } = null!;
    public ICommand CloseOilResetCommand { get; internal set; } = null!;
    public ICommand OpenPaidOilResetCommand { get; internal set; } = null!;
    public ICommand OpenVehicleOilResetCommand { get; internal set; } = null!;
    public ICommand DismissPaidOilResetCommand { get; internal set; } = null!;
    public ICommand SaveNotesCommand { get; internal set; } = null!;
    public ICommand CloseNotesCommand { get; internal set; } = null!;
    public ICommand Obd2PrintCommand { get; internal set; } = null!;
    public ICommand ChoiceReplaceCommand { get; internal set; } = null!;
    public ICommand ChoiceKeepBothCommand { get; internal set; } = null!;
    public ICommand ChoiceCancelCommand { get; internal set; } = null!;
    public ICommand SettingsPinSubmitCommand { get; internal set; } = null!;
    public ICommand SettingsPinCancelCommand { get; internal set; } = null!;
    public ICommand LogoutCommand { get; internal set; } = null!;
    public ICommand SwitchUserCommand { get; internal set; } = null!;
    public ICommand StaffSwitchSubmitCommand { get; internal set; } = null!;
    public ICommand StaffSwitchCancelCommand { get; internal set; } = null!;
    public ICommand StoreShiftSubmitCommand { get; internal set; } = null!;
    public ICommand StoreShiftCancelCommand { get; internal set; } = null!;
    public ICommand TimeClockPromptYesCommand { get; internal set; } = null!;
    public ICommand TimeClockPromptNoCommand { get; internal set; } = null!;
    public ICommand ShowOpenOrdersFromEodCommand { get; internal set; } = null!;
    public ICommand CloseOpenOrdersAndShiftCommand { get; internal set; } = null!;
    public ICommand LoginBlockDismissCommand { get; internal set; } = null!;
    public ICommand FirstSetupTechPrimaryCommand { get; internal set; } = null!;
    public ICommand FirstSetupTechSecondaryCommand { get; internal set; } = null!;
    public ICommand QuitCommand { get; internal set; } = null!;
    public ICommand UpdateCommand { get; internal set; } = null!;
    public ICommand UpdateReadyNowCommand { get; internal set; } = null!;
    public ICommand UpdateReadyNoCommand { get; internal set; } = null!;
    public ICommand UpdateReadyPostponeCommand { get; internal set; } = null!;
    public ICommand UpdateStatusDismissCommand { get; internal set; } = null!;
    public ICommand ReportRangeCommand { get; internal set; } = null!;
    public ICommand ReprintPeriodCommand { get; internal set; } = null!;
    public ICommand PrintManagerReportCommand { get; internal set; } = null!;
    public ICommand ReportCostSettingsCommand { get; internal set; } = null!;
    public ICommand ReportCostSettingsSaveCommand { get; internal set; } = null!;
    public ICommand ReportCostSettingsCancelCommand { get; internal set; } = null!;
    public ICommand ReportCustomRangeApplyCommand { get; internal set; } = null!;
    public ICommand ReportCustomRangeCancelCommand { get; internal set; } = null!;
    public ICommand WorkforceCreateCommand { get; internal set; } = null!;
    public ICommand WorkforcePinCommand { get; internal set; } = null!;
    public ICommand WorkforceStatusCommand { get; internal set; } = null!;
    public ICommand WorkforceSaveCommand { get; internal set; } = null!;
    public ICommand WorkforceCancelCommand { get; internal set; } = null!;
    /// <summary>
    /// These header and screen strings go through Set, whose boolean result InputText and
    /// ProductPageSearchText below treat as "the value changed"; the simple properties here ignore
    /// that result.
    /// </summary>
    public string HeaderEyebrow { get => headerEyebrow; set => Set(ref headerEyebrow, value); }
    public string HeaderTitle { get => headerTitle; set => Set(ref headerTitle, value); }
    public string ScreenTitle { get => screenTitle; set => Set(ref screenTitle, value); }
    public string ScreenSubtitle { get => screenSubtitle; set => Set(ref screenSubtitle, value); }
    /// <summary>
    /// Shared text-entry value whose setter changes plate lookup colours and refreshes whichever
    /// filterable list screen is showing.
    /// </summary>
    public string InputText
    {
        get => inputText;
        set
        {
            // The assigned text is first passed through NormalizeInputTextForScreen with Host, so
            // the stored value can differ from what the binding wrote; when Set reports no change,
            // the brush notifications and re-render are skipped.
            if (!Set(ref inputText, OrderCreationController.NormalizeInputTextForScreen(Host, value)))
            {
                return;
            }

            // The three plate lookup brushes depend on the input text, so bindings are told to
            // read them again after every stored change.
            OnPropertyChanged(nameof(VehicleLookupPlateBackground));
            OnPropertyChanged(nameof(VehicleLookupPlateForeground));
            OnPropertyChanged(nameof(VehicleLookupPlateBorderBrush));
            // The screen checks run in order and at most one branch runs: the manual vehicle
            // filter screen first, then preferred brands, then the oil pricing target screen,
            // whose key is compared as an exact, case-sensitive string.
            if (VehicleCatalogPresentation.IsManualVehicleFilterScreen(currentScreen))
            {
                // The catalog page index goes back to zero before rendering, so a new filter
                // starts on its first page instead of keeping the page reached under the previous
                // text.
                manualVehicleCatalogPageIndex = 0;
                // BeginInvoke with Background priority queues the render to run after this setter
                // returns and after higher-priority dispatcher work such as input and layout, so
                // each keystroke stores its text at once and the catalog redraw follows; the
                // lambda reads Host and the screen state when it runs, not when it is queued.
                Dispatcher.BeginInvoke(new Action(() => VehicleIdentityController.RenderManualVehicleCatalogPage(Host, false)), System.Windows.Threading.DispatcherPriority.Background);
            }
            else if (ToolsManagementController.IsPreferredBrandsScreen(Host))
            {
                // Preferred brand cards are rendered in the same deferred way; this branch has no
                // page index to reset.
                Dispatcher.BeginInvoke(new Action(() => CatalogAdministrationController.RenderPreferredBrandCards(Host, false)), System.Windows.Threading.DispatcherPriority.Background);
            }
            else if (currentScreen == "oil-pricing-target")
            {
                // Oil pricing targets are re-rendered through the same Background-priority queue
                // when that screen is current.
                Dispatcher.BeginInvoke(new Action(() => CatalogAdministrationController.RenderOilPricingTargets(Host, false)), System.Windows.Threading.DispatcherPriority.Background);
            }
        }
    }
    /// <summary>
    /// Search text for the product page; a null assignment is stored as an empty string, so the
    /// getter never returns null once the setter has run.
    /// </summary>
    public string ProductPageSearchText
    {
        get => productPageSearchText;
        set
        {
            if (!Set(ref productPageSearchText, value ?? ""))
            {
                return;
            }

            // A new search always starts from the first product page, whether or not the search
            // screen is currently showing.
            productPageIndex = 0;
            // The result summary text depends on the search text, so it is re-raised even when no
            // render follows.
            OnPropertyChanged(nameof(ProductSearchResultText));
            // The product page is only redrawn while the product search screen is current; on
            // other screens the new text and the reset page index are stored for later use.
            if (ProductPageController.IsProductPageSearchScreen(Host))
            {
                Dispatcher.BeginInvoke(new Action(() => ProductPageController.RenderCurrentProductPage(Host, false)), System.Windows.Threading.DispatcherPriority.Background);
            }
        }
    }
    /// <summary>
    /// Vehicle state reads and writes go straight to VehicleFormScreen; the setter passes
    /// Host.DefaultStateCode along with the value, and no change notification is raised here.
    /// </summary>
    public string VehicleStateText { get => VehicleFormScreen.State; set => VehicleFormScreen.SetState(value, Host.DefaultStateCode); }
    public string PrimaryButtonText { get => primaryButtonText; set => Set(ref primaryButtonText, value); }
    public string StationStatus { get => stationStatus; set => Set(ref stationStatus, value); }
    public string FooterLeft { get => footerLeft; set => Set(ref footerLeft, value); }
    public string ShiftSummaryText { get => shiftSummaryText; set => Set(ref shiftSummaryText, value); }
    public string FooterRight { get => footerRight; set => Set(ref footerRight, value); }
    /// <summary>
    /// The PIN keeps only digits and at most four of them: "12a345" becomes "12345" after
    /// DigitsOnly and is then cut to "1234", while "7-8" becomes "78". DigitsOnly runs up to three
    /// times on the same input, once for the length test and once for each branch.
    /// </summary>
    public string StaffSwitchPinText { get => staffSwitchPinText; set => Set(ref staffSwitchPinText, OrderInputPolicy.DigitsOnly(value).Length > 4 ? OrderInputPolicy.DigitsOnly(value)[..4] : OrderInputPolicy.DigitsOnly(value)); }
    public string StaffSwitchMessage { get => staffSwitchMessage; set => Set(ref staffSwitchMessage, value); }
    /// <summary>
    /// Each overlay Visibility maps its flag to Visible or Collapsed; Collapsed also removes the
    /// overlay from layout, unlike Hidden.
    /// </summary>
    public Visibility StaffSwitchOverlayVisibility => showStaffSwitchOverlay ? Visibility.Visible : Visibility.Collapsed;
    /// <summary>
    /// When a PIN is required right after login, Cancel is collapsed and the title and submit text
    /// switch to the continue wording, so the overlay cannot be dismissed from here without a PIN.
    /// </summary>
    public Visibility StaffSwitchCancelVisibility => staffSwitchRequiredAfterLogin ? Visibility.Collapsed : Visibility.Visible;
    public string StaffSwitchTitle => staffSwitchRequiredAfterLogin ? "Enter your staff PIN" : "Switch User by PIN";
    public string StaffSwitchSubmitText => staffSwitchRequiredAfterLogin ? "Continue" : "Switch User";
    public Visibility StoreShiftOverlayVisibility => showStoreShiftOverlay ? Visibility.Visible : Visibility.Collapsed;
    public Visibility TimeClockPromptOverlayVisibility => showTimeClockPromptOverlay ? Visibility.Visible : Visibility.Collapsed;
    /// <summary>
    /// A required clock-in hides the No button, and the title and guidance switch to the required
    /// wording; an optional prompt shows No and the skip guidance.
    /// </summary>
    public Visibility TimeClockPromptNoVisibility => timeClockPromptRequired ? Visibility.Collapsed : Visibility.Visible;
    public string TimeClockPromptTitle => timeClockPromptRequired ? "Clock in required" : "Clock in now?";
    /// <summary>
    /// The guidance text depends only on timeClockPromptRequired and is rebuilt on every read.
    /// </summary>
    public string TimeClockPromptGuidance => timeClockPromptRequired
        ? "Clocking in is required before taking payment so drawer activity, labor reports, and the paid invoice team stay accountable."
        : "Clocking in keeps labor reports, team hours, and shift accountability accurate. You can skip and continue if this station is being used briefly.";
    public string TimeClockPromptMessage { get => timeClockPromptMessage; set => Set(ref timeClockPromptMessage, value); }
    public Visibility EodOpenOrdersOverlayVisibility => showEodOpenOrdersOverlay ? Visibility.Visible : Visibility.Collapsed;
    /// <summary>
    /// The close-orders-and-shift action is only offered when the open-orders block was raised from
    /// the store shift flow; the eyebrow, title and message below switch on the same flag.
    /// </summary>
    public Visibility CloseOpenOrdersAndShiftVisibility => openOrdersBlockFromStoreShift ? Visibility.Visible : Visibility.Collapsed;
    public string OpenOrdersBlockEyebrow => openOrdersBlockFromStoreShift ? "CLOSE SHIFT" : "OPEN ORDERS";
    public string OpenOrdersBlockTitle => openOrdersBlockFromStoreShift
        ? "Close Shift cannot continue"
        : "End of Day cannot open yet";
    /// <summary>
    /// Exactly one open order gives the singular sentence; every other count, zero included, gives
    /// the plural one. With a count of 3 from the store shift flow the text reads "There are 3 open
    /// orders at this location. Close or delete them before closing the store shift."
    /// </summary>
    public string EodOpenOrdersMessage => eodOpenOrderCount == 1
        ? $"There is 1 open order at this location. Close or delete it before {(openOrdersBlockFromStoreShift ? "closing the store shift" : "opening End of Day")}."
        : $"There are {eodOpenOrderCount} open orders at this location. Close or delete them before {(openOrdersBlockFromStoreShift ? "closing the store shift" : "opening End of Day")}.";
    public string OpenOrdersBlockActionMessage { get => openOrdersBlockActionMessage; set => Set(ref openOrdersBlockActionMessage, value); }
    /// <summary>
    /// Cancel on the store shift overlay is always visible, unlike the staff switch and time clock
    /// prompts.
    /// </summary>
    public Visibility StoreShiftCancelVisibility => Visibility.Visible;
    /// <summary>
    /// The store shift labels are read from StoreShiftScreen on each access; this class keeps no
    /// copy of them.
    /// </summary>
    public string StoreShiftEyebrow => StoreShiftScreen.Eyebrow;
    public string StoreShiftTitle => StoreShiftScreen.Title;
    public string StoreShiftSubtitle => StoreShiftScreen.Subtitle;
    public string StoreShiftAmountLabel => StoreShiftScreen.AmountLabel;
    public string StoreShiftSubmitText => StoreShiftScreen.SubmitText;
    public string StoreShiftScheduleText => StoreShiftScreen.ScheduleText;
    public string StoreShiftExpectedText => StoreShiftScreen.ExpectedText;
    /// <summary>
    /// Amount and message writes go straight to StoreShiftScreen; these setters raise no
    /// notification of their own.
    /// </summary>
    public string StoreShiftAmountText { get => StoreShiftScreen.AmountText; set => StoreShiftScreen.AmountText = value; }
    public string StoreShiftMessage { get => StoreShiftScreen.Message; set => StoreShiftScreen.Message = value; }
    public Visibility LoginBlockOverlayVisibility => showLoginBlockOverlay ? Visibility.Visible : Visibility.Collapsed;
    /// <summary>
    /// The banner appears only when subscriptionBounced is set and api is present and
    /// authenticated; a null api makes the comparison with true false, so the banner is collapsed.
    /// </summary>
    public Visibility SubscriptionBannerVisibility => subscriptionBounced && api?.IsAuthenticated == true ? Visibility.Visible : Visibility.Collapsed;
    /// <summary>
    /// Banner text with an internal setter that compares by string equality and raises
    /// PropertyChanged only on a real change, without going through Set.
    /// </summary>
    public string SubscriptionBannerText
    {
        get => subscriptionBannerText;
        internal set
        {
            if (subscriptionBannerText == value)
            {
                return;
            }

            subscriptionBannerText = value;
            OnPropertyChanged(nameof(SubscriptionBannerText));
        }
    }
    public string LoginBlockTitle { get => loginBlockTitle; set => Set(ref loginBlockTitle, value); }
    public string LoginBlockMessage { get => loginBlockMessage; set => Set(ref loginBlockMessage, value); }
    public string LoginBlockResolution { get => loginBlockResolution; set => Set(ref loginBlockResolution, value); }
    /// <summary>
    /// Version text is held by ReleaseInformationScreen; the release detail properties below also
    /// only read from that object, so their values change when it changes.
    /// </summary>
    public string VersionStatusText { get => ReleaseInformationScreen.VersionStatusText; set => ReleaseInformationScreen.VersionStatusText = value; }
    public Visibility ReleaseDetailsVisibility => ReleaseInformationScreen.Visibility;
    public string ReleaseDetailsTitle => ReleaseInformationScreen.Title;
    public string ReleaseDetailsComponents => ReleaseInformationScreen.Components;
    public string ReleaseDetailsPublished => ReleaseInformationScreen.Published;
    public string ReleaseDetailsNotes => ReleaseInformationScreen.Notes;
    public string ReleaseDetailsLicensedTo => ReleaseInformationScreen.LicensedTo;
    public string ReleaseDetailsStoreContact => ReleaseInformationScreen.StoreContact;
    public string ReleaseDetailsDeviceId => ReleaseInformationScreen.DeviceId;
    public string ReleaseDetailsSessionDetails => ReleaseInformationScreen.SessionDetails;
    public string ReleaseDetailsCopyGlyph => ReleaseInformationScreen.SupportCopyGlyph;
    public string ReleaseDetailsCopyStatus => ReleaseInformationScreen.SupportCopyStatus;
    /// <summary>
    /// Without an authenticated api the text is "Not signed in". When signed in, Degraded gives
    /// "Weak connection", Offline gives "Checking connection" if background recovery can be
    /// attempted and "Offline" if not, and any other state gives "Online".
    /// </summary>
    public string ConnectionStatusText => api?.IsAuthenticated == true
        ? api.ConnectionState switch
        {
            NativeConnectionState.Degraded => "Weak connection",
            NativeConnectionState.Offline => api.CanAttemptBackgroundRecovery ? "Checking connection" : "Offline",
            _ => "Online"
        }
        : "Not signed in";
    /// <summary>
    /// Brush choice follows the same cases as the status text: amber for a weak connection or an
    /// offline state that can still recover, orange for offline with no recovery, green otherwise,
    /// and slate when not signed in.
    /// </summary>
    public Brush ConnectionStatusBrush => api?.IsAuthenticated == true
        ? api.ConnectionState switch
        {
            NativeConnectionState.Degraded => amber,
            NativeConnectionState.Offline => api.CanAttemptBackgroundRecovery ? amber : orange,
            _ => green
        }
        : slate;
    /// <summary>
    /// While Host reports the offline status as blinking, the emphasized phase draws white text on
    /// an orange background and the other phase uses the normal colours, so changing
    /// offlineStatusEmphasized alternates the look.
    /// </summary>
    public Brush ConnectionStatusForegroundBrush => Host.IsOfflineStatusBlinking && offlineStatusEmphasized ? Brushes.White : ConnectionStatusBrush;
    public Brush ConnectionStatusBackgroundBrush => Host.IsOfflineStatusBlinking && offlineStatusEmphasized ? orange : footerStatusBackground;
    /// <summary>
    /// The border stays orange for the whole time the status blinks, whatever the emphasized phase,
    /// so the status stays marked between blinks.
    /// </summary>
    public Brush ConnectionStatusBorderBrush => Host.IsOfflineStatusBlinking ? orange : footerStatusBorder;
    /// <summary>
    /// The detail text and divider turn white only in the emphasized phase, so they stay readable
    /// on the orange background.
    /// </summary>
    public Brush ConnectionStatusDetailBrush => Host.IsOfflineStatusBlinking && offlineStatusEmphasized ? Brushes.White : slate;
    public Brush ConnectionStatusDividerBrush => Host.IsOfflineStatusBlinking && offlineStatusEmphasized ? Brushes.White : footerStatusBorder;
    /// <summary>
    /// Busy text is stored in ApplicationStatusScreen, and both the getter and the setter pass
    /// straight through to it.
    /// </summary>
    public string BusyText { get => ApplicationStatusScreen.BusyText; set => ApplicationStatusScreen.BusyText = value; }

}
}
