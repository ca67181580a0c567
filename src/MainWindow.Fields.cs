/*
 * Holds the window's shared state: internal fields for the current order, vehicle, customer,
 * payment, overlays, paging and background work, plus read-only properties and commands exposed
 * for WPF binding. None of the fields has an initializer, so each starts at its type default
 * (false, 0, null, or Visibility.Visible for the Visibility fields) until other code assigns it.
 * Because they are internal, any part of this partial class and any other type in the assembly can
 * read and write them, and no locking guards them here. The computed properties rebuild their
 * values from these fields on every read.
 */
using Microsoft.Web.WebView2.Core;
using Microsoft.Win32;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.IO.Compression;
using System.IO.Packaging;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Net.Security;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text.Json;
using System.Threading;
using System.Threading.Channels;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;
using MessageBox = System.Windows.MessageBox;
using DragDropEffects = System.Windows.DragDropEffects;
using DataFormats = System.Windows.DataFormats;
using Application = System.Windows.Application;

namespace MelreVo;

public partial class MainWindow : Window, INotifyPropertyChanged
{
    /// <summary>
    /// Held as long: even if this counter goes up once per request, it cannot realistically wrap
    /// during a session. The int generation fields further down wrap to a negative value after
    /// int.MaxValue (2,147,483,647) in an unchecked context.
    /// </summary>
    internal long odometerTimelineRequestGeneration;
    /// <summary>
    /// Nullable, so "no previous mileage" (null) stays distinct from a recorded reading of 0.
    /// </summary>
    internal int? odometerTimelinePreviousMileage;
    internal bool odometerTimelineLoading;
    internal bool odometerTimelineUnavailable;
    internal bool odometerTimelineFeatureEnabled;
    internal int odometerTimelinePageIndex;
    /// <summary>
    /// Typed as the concrete RelayCommand, unlike the ICommand properties at the end; both paging
    /// commands are null until assigned.
    /// </summary>
    internal RelayCommand servicePreviousPageCommand;
    internal RelayCommand serviceNextPageCommand;
    /// <summary>
    /// Service and store references that start null, so code that runs before they are assigned
    /// must not dereference them.
    /// </summary>
    internal AppSettings settings;
    internal LocalSecureStore localStore;
    internal ITechApiClient api;
    internal UpdateService updateService;
    /// <summary>
    /// An HttpClient is meant to be reused across requests rather than created per call; this one
    /// is null until assigned.
    /// </summary>
    internal HttpClient updateHttpClient;
    internal NativePrefetchService prefetch;
    internal WpfTelemetryMonitor telemetryMonitor;
    /// <summary>
    /// A DispatcherTimer raises Tick on the dispatcher thread that created it, so its handlers can
    /// touch WPF elements directly. Each timer here is null until created and does nothing until
    /// started.
    /// </summary>
    internal DispatcherTimer syncTimer;
    internal DispatcherTimer cacheMaintenanceTimer;
    internal DispatcherTimer keyboardAvoidanceTimer;
    internal DispatcherTimer offlineStatusTimer;
    internal DispatcherTimer feedbackRefreshTimer;
    internal DispatcherTimer remoteSupportCountdownTimer;
    internal DispatcherTimer terminalPaymentCountdownTimer;
    internal DispatcherTimer updateTimer;
    internal DispatcherTimer midnightLogoutTimer;
    internal DispatcherTimer subscriptionEnforcementTimer;
    /// <summary>
    /// Backs BusinessLogoSource and both logo Visibility properties below; null means no business
    /// logo, so the default logo is shown instead.
    /// </summary>
    internal ImageSource businessLogoSource;
    internal bool offlineStatusEmphasized;
    internal bool subscriptionBounced;
    internal bool subscriptionLogoutPending;
    /// <summary>
    /// Null means no lock time is set. A value carries its UTC offset, and DateTimeOffset
    /// comparisons use the UTC instant, so the local time zone does not shift them.
    /// </summary>
    internal DateTimeOffset? subscriptionLockAt;
    internal BarcodeScannerRawInput barcodeScannerInput;
    internal BarcodeScannerDeviceInfo barcodeScannerTestDevice;
    internal int barcodeScannerPendingGeneration;
    internal long lastBarcodeScannerAt;
    internal int invalidBarcodeScanGeneration;
    internal bool showInvalidBarcodeScanOverlay;
    internal TextBox barcodeScannerFocusedTextBox;
    /// <summary>
    /// Stored as int to match the types of TextBox.SelectionStart and SelectionLength, and paired
    /// with the focused TextBox field above.
    /// </summary>
    internal int barcodeScannerOriginalSelectionStart;
    internal int barcodeScannerOriginalSelectionLength;
    internal bool barcodeScannerForegroundCaptureActive;
    internal bool scannedVinWorkflowRunning;
    internal int scannedVinWorkflowGeneration;
    internal bool showScannedVinWorkflowOverlay;
    internal bool scannedVinWorkflowError;
    internal int visitHistoryBackdropDepth;
    internal bool stickerOilMappingsLoaded;
    /// <summary>
    /// decimal keeps quart amounts such as 4.5 or 5.7 exact, avoiding the binary rounding that
    /// double would add when such values are summed or compared.
    /// </summary>
    internal decimal selectedQuarts;
    internal bool selectedOilCapacityFromVehicleCatalog;
    /// <summary>
    /// These three nullable fields separate "not known" (null) from a known zero or false. bool?
    /// has three states, so a null includes-filter flag means "not known", not "no".
    /// </summary>
    internal decimal? selectedOilCapacityWithoutFilterQuarts;
    internal decimal? selectedOilFilterAllowanceQuarts;
    internal bool? selectedOilCapacityIncludesFilter;
    internal bool isInvoiceOilSpecsFetching;
    /// <summary>
    /// Vehicle id fields are plain int, so they start at 0 and have no separate null marker.
    /// </summary>
    internal int vehicleOilSpecsVehicleId;
    internal int vehicleOilSpecsLoadingVehicleId;
    /// <summary>
    /// Holding the Task lets any code that reads this field await the load already started. The
    /// field is null until assigned, and awaiting a Task that has already finished returns at once.
    /// </summary>
    internal Task vehicleOilSpecsLoadTask;
    internal long vehicleOilSpecsContextGeneration;
    internal bool isPreferredOilFilterFetching;
    internal long preferredOilFilterRequestGeneration;
    internal bool oilExtremeWeatherSelected;
    /// <summary>
    /// Null means no active order, so order id 0 is never taken as a real order.
    /// </summary>
    internal int? activeOrderId;
    internal bool activeOrderIsQuote;
    internal DateTimeOffset? activeOrderOpenedAt;
    internal int activeOrderOpenedAtOrderId;
    internal bool oneScreenDraftOrderActive;
    internal bool oneScreenDraftUserTouched;
    internal bool oneScreenDraftMaterializing;
    internal long oneScreenDraftGeneration;
    internal long activeOrderWorkspaceGeneration;
    internal long orderTotalsRequestGeneration;
    internal long vehicleOilSpecsRequestGeneration;
    internal MainWindow.OneScreenVehicleFitmentState oneScreenVehicleFitmentState;
    internal int oneScreenVehicleFitmentStateVehicleId;
    internal VehicleSummary selectedVehicle;
    internal VehicleSummary pendingOpenOrderVehicle;
    internal VehicleSummary pendingDecodedVehicle;
    internal int oneScreenVehicleIdBeforeFinder;
    internal OpenOrderSummary activeOrderSummary;
    internal CustomerSummary selectedCustomer;
    internal int rewardLoadedCustomerId;
    internal FleetAccountSummary selectedFleetAccount;
    internal FleetAccountDetailResult selectedFleetAccountDetail;
    internal OrderSummary selectedFleetOrder;
    internal int? selectedFleetVehicleId;
    internal bool selectFleetForPayment;
    internal long fleetDirectoryRequestGeneration;
    internal long fleetInvoiceRequestGeneration;
    internal bool fleetInvoicePageLoading;
    internal bool showFleetPaymentOverlay;
    internal bool plateResolutionAttempted;
    internal int manualVehicleCatalogPageIndex;
    internal VehicleSummary vehicleBeingProfileCompleted;
    internal bool isQuickSaleFlow;
    internal bool isFullServiceFlow;
    internal bool isWalkInCustomer;
    internal int? paymentSelectionOrderId;
    /// <summary>
    /// Money values use decimal, so cent amounts like 19.99 add and subtract exactly; all start at
    /// 0m.
    /// </summary>
    internal decimal lastPaidTotal;
    internal decimal orderDiscountAmount;
    internal decimal orderTaxAmount;
    internal decimal orderDiscountIntentValue;
    internal bool orderFleetTaxExempt;
    internal bool hasInvoiceTotalsMetadata;
    /// <summary>
    /// Nullable, so "no authoritative total yet" (null) stays distinct from a real total of 0.00,
    /// which a fully discounted order could have.
    /// </summary>
    internal decimal? authoritativeOrderTotal;
    internal long invoiceMutationRevision;
    internal ProductSummary customerProvidedOilCharge;
    internal ProductSummary customerProvidedFilterCharge;
    internal int openOrderNavigatorForOrderId;
    internal bool openOrderNavigatorRefreshing;
    internal bool openOrderNavigatorRefreshPending;
    internal bool manualCashDrawerOpening;
    internal int manualCashDrawerPinFailures;
    /// <summary>
    /// IReadOnlyList has no Add or Remove, so holders of this reference cannot change the card list
    /// through it, although the list behind it may still be changed elsewhere.
    /// </summary>
    internal IReadOnlyList<ActionCard> preparedServiceSelectionCards;
    internal bool bottledOilProductDrilldown;
    internal bool productPageCustomServiceCategory;
    internal bool priceBookEditorActive;
    internal bool priceBookEditorExisting;
    internal bool priceBookEditorIsParent;
    internal int productPageIndex;
    internal int pricingCatalogPageIndex;
    internal bool showCreateProductOverlay;
    internal PreferredBrandOption createProductBrandSelection;
    internal bool createProductSubmitting;
    internal bool showCreateCustomServiceEntryOverlay;
    internal bool createCustomServiceEntryIsParent;
    internal int openOrderPageIndex;
    internal int quotePageIndex;
    /// <summary>
    /// A pending task whose result is a read-only list of open orders. Awaiting it more than once
    /// returns the same result, and null means no prefetch has been started.
    /// </summary>
    internal Task<IReadOnlyList<OpenOrderSummary>> openOrdersPrefetchTask;
    internal int customerSearchPageIndex;
    internal int settingsPageIndex;
    internal int servicePageIndex;
    internal ServiceCardPageLayout renderedServicePageLayout;
    internal bool serviceViewportRefreshPending;
    /// <summary>
    /// None of these coordinators is created here. Each is null until assigned, and every part of
    /// the partial class that reads the field shares the same instance.
    /// </summary>
    internal NativeUpdateCoordinator updateCoordinator;
    internal OrderFinancialCoordinator financialCoordinator;
    internal CustomerVehiclePersistenceCoordinator customerVehicleCoordinator;
    internal NativeSyncCoordinator nativeSyncCoordinator;
    internal StoreShiftExecutionCoordinator storeShiftCoordinator;
    internal LoginAttemptCoordinator loginAttemptCoordinator;
    internal TerminalPaymentCoordinator terminalPaymentCoordinator;
    internal NativeCacheMaintenanceCoordinator cacheMaintenanceCoordinator;
    internal PaymentSetupCoordinator paymentSetupCoordinator;
    internal VehicleInvoiceCleanupCoordinator vehicleInvoiceCleanupCoordinator;
    internal UiActionTelemetryCoordinator uiActionTelemetryCoordinator;
    internal long transactionLedgerSummaryGeneration;
    internal bool reprintReturnToFleetAccount;
    internal bool reprintReturnToTodayClosedOrders;
    internal OrderSummary selectedReprintOrder;
    internal OrderIdentitySummary selectedPrintIdentity;
    internal MainWindow.HistoricalVisitPrintContext historicalVisitPrintContext;
    internal VehicleSummary customerVehicleHistoryVehicle;
    internal int vehicleOrderHistoryPageIndex;
    internal bool vehicleOrderHistoryHasNext;
    internal SyncConflict selectedSyncConflict;
    internal bool showSyncConflict;
    internal bool isSyncing;
    internal bool isManualSyncing;
    internal bool isShippingSupportLogs;
    internal bool showF1ServiceSummary;
    internal ShiftSummary f1DailySummary;
    /// <summary>
    /// A DateTime with no offset, unlike subscriptionLockAt; its Kind (local or UTC) depends on
    /// where it is assigned.
    /// </summary>
    internal DateTime? f1DailySummaryUpdatedAt;
    internal bool f1DailySummaryLoading;
    internal DispatcherTimer f1DailySummaryRefreshTimer;
    internal bool f1DailySummaryRefreshInFlight;
    internal DispatcherTimer activeOrderElapsedTimer;
    /// <summary>
    /// DateOnly holds a calendar date with no time of day; null means no business date has been
    /// recorded.
    /// </summary>
    internal DateOnly? authenticatedStoreBusinessDate;
    internal bool orderRecallEnabled;
    internal int currentUserId;
    internal bool currentUserIsMainOwner;
    internal bool completingRequiredPasswordChange;
    internal bool completingRequiredStaffPinChange;
    internal bool requireStaffPinAfterPasswordChange;
    internal bool showStaffSwitchOverlay;
    internal bool staffSwitchRequiredAfterLogin;
    internal bool requireStaffPinGateAfterCredentials;
    internal bool showLoginBlockOverlay;
    internal CashDrawerSettings firstSetupDrawerCandidate;
    internal bool showFirstSetupTechOverlay;
    internal bool firstSetupTechCreated;
    internal bool vehicleLookupValidationAttempted;
    internal int? workflowOdometer;
    /// <summary>
    /// Each TaskCompletionSource gives awaiting code a Task whose result a separate call supplies
    /// later, through SetResult, TrySetResult, SetCanceled or SetException. The type argument fixes
    /// the result type, and null means no such wait has been created.
    /// </summary>
    internal TaskCompletionSource<DuplicateChoice> duplicateChoiceSource;
    /// <summary>
    /// bool? allows three results: true, false and null.
    /// </summary>
    internal TaskCompletionSource<bool?> driveChoiceSource;
    internal TaskCompletionSource<string> requiredDriveChoiceSource;
    internal TaskCompletionSource<VehicleCatalogOption> requiredEngineChoiceSource;
    /// <summary>
    /// decimal? lets the awaited result be null as well as a quart amount.
    /// </summary>
    internal TaskCompletionSource<decimal?> manualOilCapacitySource;
    internal bool driveChoiceNoticeMode;
    internal MainWindow.DriveChoiceComparison driveChoiceComparison;
    internal bool showServiceCategorySettingsOverlay;
    internal bool serviceCategoryHidden;
    internal bool serviceCategoryResponseAuthoritative;
    internal InvoiceLine editingInvoiceLine;
    internal OrderRecallSession activeOrderRecallSession;
    internal OrderRecallSession selectedCommittedOrderRecall;
    internal decimal selectedOriginalRecallTax;
    internal decimal? selectedOriginalRecallTotal;
    internal InvoiceLine selectedRefundLine;
    internal bool showInvoiceActionsOverlay;
    /// <summary>
    /// Follows the same awaitable pattern as the choice sources above but completes with a
    /// PricePromptResult; the pricePrompt flags below it all default to false.
    /// </summary>
    internal TaskCompletionSource<PricePromptResult> pricePromptSource;
    internal bool pricePromptIsOil;
    internal bool pricePromptIsOilFilter;
    internal bool pricePromptAllowsZero;
    internal bool pricePromptIsManagementPricing;
    internal bool pricePromptManagesStock;
    internal bool pricePromptStockOnly;
    internal ProductSummary pricePromptProduct;
    internal bool pricePromptPriceLocked;
    internal bool showCustomInvoiceItemOverlay;
    internal bool customInvoiceItemIsShopFee;
    internal bool customInvoiceItemIsSkidPlateRemoval;
    internal bool settingsPinSubmitting;
    internal int settingsPinRequestVersion;
    internal ImageSource specImageSource;
    internal bool isSpecDetailLoading;
    internal ShiftSummary currentShiftSummary;
    internal StoreShiftStatus currentStoreShiftStatus;
    internal bool showStoreShiftOverlay;
    internal bool showTimeClockPromptOverlay;
    internal bool showEodOpenOrdersOverlay;
    internal bool openOrdersBlockFromStoreShift;
    internal int eodOpenOrderCount;
    internal bool storeShiftOpenRequired;
    internal bool storeShiftClosing;
    internal bool resumePaymentAfterStoreShiftOpen;
    internal bool enterWorkspaceAfterStoreShiftDecline;
    internal bool timeClockPromptRequired;
    internal bool resumePaymentAfterClockIn;
    internal int selectedPaymentMethodId;
    internal bool selectedPaymentOfflineProcessing;
    internal PaymentResult lastPaymentResult;
    internal bool showOrderStaffOverlay;
    internal decimal lastTendered;
    internal decimal lastChange;
    internal int? lastClosedOrderId;
    internal bool showPaidReceiptNotes;
    internal bool paymentCloseoutPrepared;
    internal bool paidOrderFollowUpCompleted;
    internal bool paidOrderHasOilService;
    internal bool showReceiptEmail;
    internal int? receiptEmailOrderId;
    internal bool showReceiptEmailResult;
    internal bool isReceiptEmailSending;
    internal bool receiptEmailResultOk;
    internal bool showOilReset;
    internal bool paidOilResetEligible;
    internal bool paidOilResetLoadStarted;
    internal bool showPaidOilResetPanel;
    internal OilResetResult paidOilResetResult;
    internal int paidOilResetVehicleId;
    internal int? paidOilResetOrderId;
    internal bool showFeedback;
    internal bool feedbackRefreshInFlight;
    internal bool feedbackSubmitInFlight;
    internal int feedbackUnreadCount;
    internal FeedbackThreadSummary selectedFeedbackThread;
    /// <summary>
    /// Calling Cancel on a CancellationTokenSource signals every token taken from it, and the
    /// source implements IDisposable; null means no source currently exists.
    /// </summary>
    internal CancellationTokenSource remoteSupportCancellation;
    internal int remoteSupportRequestId;
    internal int remoteSupportSecondsRemaining;
    internal bool remoteSupportWaiting;
    internal bool remoteSupportSharing;
    internal bool showRemoteScreenshotConsent;
    internal bool remoteScreenshotResponseInFlight;
    internal bool remoteScreenshotPollInFlight;
    internal int remoteScreenshotRequestId;
    internal bool activeOrderClosed;
    internal bool showInput;
    internal bool showInvoice;
    internal bool authenticatedStartupServicesPrepared;
    internal bool showVehicleFitmentLoadingOverlay;
    internal long vehicleFitmentLoadingGeneration;
    internal int busyOperationGeneration;
    internal bool showCustomerForm;
    internal bool showVehicleForm;
    internal bool showCashForm;
    internal bool showFleetForm;
    internal bool showFleetSearchOverlay;
    internal bool showManualCardBrandOverlay;
    internal bool showTerminalSelectionOverlay;
    internal bool showTerminalProcessingOverlay;
    internal bool showPrintProcessingOverlay;
    internal bool showPrintErrorOverlay;
    internal bool creditSurchargeEnabled;
    internal decimal creditSurchargePercent;
    internal bool debitSurchargeEnabled;
    internal decimal debitSurchargePercent;
    internal bool terminalProcessingCancelEnabled;
    internal bool terminalProcessingCanClose;
    /// <summary>
    /// Visibility fields default to Visibility.Visible, the enum's zero value, until assigned,
    /// whereas the bool show flags default to false.
    /// </summary>
    internal Visibility terminalProcessingAnimationVisibility;
    internal Visibility terminalProcessingInstructionVisibility;
    internal int terminalProcessingSecondsRemaining;
    internal bool terminalProcessingDeadlineReached;
    internal CancellationTokenSource terminalPaymentWaitCancellation;
    internal int terminalProcessingOrderId;
    internal int terminalProcessingTerminalId;
    internal int terminalProcessingAttemptId;
    internal bool terminalProcessingNeedsVerification;
    internal bool terminalTenderSelectionRequired;
    internal bool paymentCompletionInProgress;
    internal bool showCustomerInfoOverlay;
    internal bool showPasswordForm;
    internal bool showInvoiceEdit;
    internal bool invoiceEditPriceOverrideAuthorized;
    internal string settingsPinInvoiceLineKey;
    internal bool showOrderAdjustment;
    internal bool showDiscountOverlay;
    internal bool showSettingsPinOverlay;
    internal bool showStartNewOverlay;
    internal bool showOpenOrderActionOverlay;
    internal OpenOrderSummary pendingOpenOrderAction;
    internal bool showQuickSaleVehicleOverlay;
    internal bool oneScreenOrderEnabled;
    internal bool showCustomSticker;
    internal bool carfaxQuickvinReady;
    internal bool couponCheckoutActionEnabled;
    internal bool forceCloseOpenOrdersOnShiftClose;
    internal bool selectingOneScreenCustomer;
    internal bool selectingOneScreenVehicle;
    internal bool showOneScreenCustomerOverlay;
    internal bool showOneScreenCustomerVehicleOverlay;
    internal bool oneScreenCustomerVehicleSelectionRequired;
    internal bool oneScreenCustomerVehicleLoading;
    internal bool oneScreenCustomerVehicleHasMore;
    internal bool oneScreenCustomerVehicleAllVehiclesLoaded;
    internal int oneScreenCustomerVehicleNextOffset;
    internal CancellationTokenSource oneScreenCustomerVehicleSearchCancellation;
    internal bool oneScreenCustomerAddMode;
    internal bool oneScreenCustomerEditMode;
    internal bool showOneScreenVehicleOverlay;
    internal bool showOneScreenOdometerOverlay;
    internal bool showOneScreenOdometerHistoryOverlay;
    internal bool showOneScreenSaleDetailsOverlay;
    internal bool showOneScreenPlateOverlay;
    internal bool showOneScreenVinOverlay;
    internal bool showOneScreenStyleOverlay;
    internal bool showAutoDataOneScreenPreview;
    internal bool showAutoDataVehicleFinderOverlay;
    internal bool autoDataPreviewVehicleManualMode;
    internal bool showAutoDataCustomerOverlay;
    internal bool showAutoDataTechOverlay;
    internal bool autoDataPreviewVehicleSearchInProgress;
    internal VehicleSummary autoDataPreviewVehicleSelection;
    internal bool autoDataPreviewCustomerSearchInProgress;
    internal CustomerSummary autoDataPreviewCustomerSelection;
    internal int autoDataPreviewUpperTechUserId;
    internal int autoDataPreviewLowerTechUserId;
    internal bool suppressAutoDataPreviewServiceMenuSelection;
    internal bool autoDataPreviewServicesDropDownOpen;
    internal bool autoDataPreviewRootServiceMenuRefreshing;
    internal int autoDataPreviewVehicleId;
    internal bool showAutoDataLineOverlay;
    internal AutoDataPreviewInvoiceLine autoDataPreviewSelectedLine;
    internal bool showAutoDataPaymentOverlay;
    internal bool autoDataPreviewEnhancedSelectionsEnabled;
    internal bool showAutoDataEnhancedServicesOverlay;
    internal AutoDataPreviewServiceMenuOption autoDataPreviewServiceMenuSelection;
    internal bool oneScreenCustomerSearchFailed;
    internal bool oneScreenCustomerDuplicateCheckInProgress;
    internal bool oneScreenCustomerReturnToFormAfterReview;
    internal DispatcherTimer globalVinScannerDispatchTimer;
    internal bool globalVinSearchInProgress;
    internal TextBox globalVinScannerFocusedTextBox;
    /// <summary>
    /// A second saved TextBox selection pair, kept apart from the barcode scanner pair, so the two
    /// input paths never overwrite each other's stored values.
    /// </summary>
    internal int globalVinScannerOriginalSelectionStart;
    internal int globalVinScannerOriginalSelectionLength;
    internal bool reprintReturnToInvoiceFinder;
    internal CancellationTokenSource specFitmentCancellation;
    internal bool oneScreenOdometerEditOnly;
    internal bool oneScreenOdometerResumePaidFollowUp;
    internal bool oneScreenVehicleManualMode;
    internal bool oneScreenVehicleSearchInProgress;
    internal bool oneScreenVehicleSearchCompleted;
    internal bool oneScreenVehicleSearchFailed;
    internal bool oneScreenCustomerSearchInProgress;
    internal long oneScreenCustomerSearchGeneration;
    internal bool applyingOneScreenDecodedVehicle;
    internal bool oneScreenVinDecodeInProgress;
    internal bool oneScreenVinIdentitySaveInProgress;
    internal bool carfaxMileageEnableAfterVin;
    internal VehicleSummary oneScreenIdentitySourceVehicle;
    internal VehicleSummary pendingOneScreenVehicle;
    internal bool oneScreenPlateIsDealer;
    internal bool oneScreenManualPlateIsDealer;
    internal VehicleSummary oneScreenVehicleSelection;
    internal OneScreenCustomerVehicleChoice oneScreenCustomerVehicleSelection;
    internal VehicleCatalogOption oneScreenVehicleMake;
    internal VehicleCatalogOption oneScreenVehicleModel;
    internal VehicleCatalogOption oneScreenVehicleYear;
    internal VehicleCatalogOption oneScreenVehicleEngine;
    internal VehicleCatalogOption oneScreenVehicleDrive;
    internal VehicleHistoryLine oneScreenLastOil;
    internal VehicleHistoryLine oneScreenLastFilter;
    internal long oneScreenHistoryRequestGeneration;
    internal VehicleInsightsSnapshot vehicleInsightsSnapshot;
    internal bool showVehicleInsightsDrawer;
    internal bool showManufacturerRecommendations;
    internal bool isManufacturerRecommendationsLoading;
    internal long manufacturerRecommendationsRequestGeneration;
    internal long vehicleInsightsRequestGeneration;
    internal int vehicleInsightsVehicleId;
    internal int? vehicleInsightsOrderId;
    internal int? oneScreenSelectedPreviousOdometer;
    internal bool oneScreenCustomerSearchCompleted;
    internal CustomerSummary oneScreenCustomerSelection;
    internal bool oneScreenCustomerPhoneInvalid;
    internal bool oneScreenNewCustomerAutoEmailReceipt;
    internal bool showOneScreenFleetOverlay;
    internal bool oneScreenFleetFormMode;
    internal bool oneScreenFleetEditMode;
    internal bool fleetProfileEditFromAccount;
    internal FleetAccountSummary oneScreenFleetSelection;
    internal bool showStickerIntervalOverlay;
    internal bool resumePaidFollowUpAfterSticker;
    internal bool showStickerCustomMiles;
    internal bool showCustomStickerOverlay;
    internal bool showPrintProfileOverlay;
    internal bool showEnhancedStickerDesignerOverlay;
    internal bool stickerPreviewOverflow;
    internal bool stickerBold;
    internal bool stickerUpsideDown;
    internal bool showSpecCards;
    internal bool showSpecHistory;
    internal bool showSpecHistoryLineRows;
    internal bool showSpecHistoryFilterPanel;
    internal bool showNotesOverlay;
    /// <summary>
    /// int?, so "no override" (null) stays distinct from an explicit month count.
    /// </summary>
    internal int? pendingStickerMonthsOverride;
    internal bool selectingStickerIntervalBeforePayment;
    internal bool stickerIntervalChosenForCurrentOrder;
    internal int stickerIntervalChosenOrderId;
    internal int? pendingCustomerId;
    internal int? editingCustomerId;
    internal bool pendingCustomerForSelectedVehicle;
    internal bool customerVehicleLookupFromOpenOrders;
    internal bool vehicleOdometerBackToCustomerConfirm;
    internal bool customerEditReturnToVehicles;
    internal bool visibleCacheRefreshRunning;
    internal bool showReportCostSettings;
    internal bool showReportCustomRange;
    /// <summary>
    /// TextBoxBase is the base of both TextBox and RichTextBox, so this target can be either kind
    /// of box.
    /// </summary>
    internal TextBoxBase keyboardAvoidanceTarget;
    internal int keyboardAvoidanceAttempts;
    internal int firstSetupPreferredBrandCount;
    internal OilPricingAdminSettings oilPricingAdminSettings;
    internal OilPricingTargetOption oilPricingSelectedTarget;
    internal bool cardViewportRefreshPending;
    internal bool compactHeader;
    internal bool compactFooter;
    /// <summary>
    /// Also starts as Visibility.Visible, because no initializer is given.
    /// </summary>
    internal Visibility cardMetaVisibility;
    internal bool compactOneScreenContextLayout;
    internal bool compactInvoiceRailHeight;

    /// <summary>
    /// True only when no VIN / plate search is running and a vehicle is selected. For example, a
    /// selection made before a new search starts becomes unusable until that search finishes. It is
    /// recomputed on each read and raises no change notification by itself.
    /// </summary>
    public bool OneScreenVehicleCanUseSelection =>
        !oneScreenVehicleSearchInProgress && OneScreenVehicleSelection is not null;

    /// <summary>
    /// Depends only on the search flag, so the manual path stays open even after a search failed or
    /// returned nothing.
    /// </summary>
    public bool OneScreenVehicleCanOpenManual =>
        !oneScreenVehicleSearchInProgress;

    public string OneScreenVehicleManualActionText
    {
        // Returns the label for the first rule that matches, in this order: short text, running
        // search, failed search, completed search for the same text, then a prompt to search
        // first.
        get
        {
            // Trimmed, so leading or trailing spaces neither count toward the two-character
            // minimum nor break the comparison with the last searched text.
            var text = QuickSaleVehicleLookupText.Trim();
            // Checked first. With fewer than two characters, such as "A", the label is "Choose
            // Make / Model" even while a search is running or after one failed.
            if (text.Length < 2)
            {
                return "Choose Make / Model";
            }

            if (oneScreenVehicleSearchInProgress)
            {
                return "Searching VIN / Plate...";
            }

            // Comes before the completed-search check, so a failed search shows this label
            // whatever text it was run for.
            if (oneScreenVehicleSearchFailed)
            {
                return "Continue Manually";
            }

            // Case-insensitive, so a completed search for "ABC123" still matches when the box now
            // reads "abc123"; if the text has changed since, this branch is skipped.
            if (oneScreenVehicleSearchCompleted
                && string.Equals(
                    oneScreenVehicleLastSearchText,
                    text,
                    StringComparison.OrdinalIgnoreCase))
            {
                // With zero results the manual path is offered directly. With any results, the
                // label offers it only as a fallback for when the vehicle is not among them.
                return OneScreenVehicleResults.Count == 0
                    ? "Continue with Make / Model"
                    : "Vehicle not listed? Choose Make / Model";
            }

            // Reached when the text is long enough but no search is running, none failed and no
            // completed search matches the current text, for example right after typing a new
            // plate.
            return "Search VIN / Plate First";
        }
    }

    public ImageSource BusinessLogoSource => businessLogoSource;
    /// <summary>
    /// Exactly one of the two logo visibilities is Visible at a time. Collapsed also removes the
    /// absent logo from layout, which Hidden would not.
    /// </summary>
    public Visibility BusinessLogoVisibility =>
        businessLogoSource is null ? Visibility.Collapsed : Visibility.Visible;
    public Visibility DefaultLogoVisibility =>
        businessLogoSource is null ? Visibility.Visible : Visibility.Collapsed;

    /// <summary>
    /// WPF bindings re-read a property when this is raised with its name. Changes to the fields
    /// behind the computed properties here appear in the UI only after it is raised for the
    /// matching property name.
    /// </summary>
    public event PropertyChangedEventHandler PropertyChanged;

    /// <summary>
    /// Forwards to the photo screen's collection. ObservableCollection raises CollectionChanged, so
    /// bindings see items added and removed without a PropertyChanged for this property.
    /// </summary>
    public ObservableCollection<OrderPhotoTile> OrderPhotoTiles =>
        OrderPhotosScreen.Tiles;
    /// <summary>
    /// Public get for binding; the internal set keeps assignment inside this assembly.
    /// </summary>
    public ReleaseInformationWorkflow ReleaseInformationScreen { get; internal set; }

    /// <summary>
    /// The report collections forward to ReportScreen and return whatever collections that object
    /// exposes at read time. ReprintPeriods and RewardPrograms forward to their own screens in the
    /// same way.
    /// </summary>
    public ObservableCollection<ReportRangeOption> ReportRanges => ReportScreen.Ranges;
    public ObservableCollection<ReportRangeOption> ReprintPeriods =>
        ReprintSearchScreen.Periods;
    public ObservableCollection<ReportValueRow> ReportFinancialRows =>
        ReportScreen.FinancialRows;
    public ObservableCollection<ReportValueRow> ReportOperationalRows =>
        ReportScreen.OperationalRows;
    public ObservableCollection<PaymentMethodTotal> ReportPaymentMethods =>
        ReportScreen.PaymentMethods;
    public ObservableCollection<CategoryUsageSummary> ReportCategoryUsage =>
        ReportScreen.CategoryUsage;
    public ObservableCollection<OilSupplyUsageSummary> ReportOilSupplyUsage =>
        ReportScreen.OilSupplyUsage;
    public ObservableCollection<ItemUsageSummary> ReportItemsUsed =>
        ReportScreen.ItemsUsed;
    public ObservableCollection<OrderTimelineSummary> ReportOrders =>
        ReportScreen.Orders;
    public ObservableCollection<UserSalesSummary> ReportUserSales =>
        ReportScreen.UserSales;
    public ObservableCollection<WorkforcePerformanceSummary> ReportWorkforce =>
        ReportScreen.Workforce;
    public ObservableCollection<TimeClockEntrySummary> ReportTimeClockEntries =>
        ReportScreen.TimeClockEntries;
    public ObservableCollection<RewardProgramSummary> RewardPrograms => RewardsScreen.Programs;

    /// <summary>
    /// Exposed as ICommand with public getters for binding and internal setters. Each stays null
    /// until assigned, and a binding that already read null picks up a later assignment only if
    /// PropertyChanged is raised for that property.
    /// </summary>
    public ICommand CardCommand { get; internal set; }
    public ICommand OilNormalWeatherCommand { get; internal set; }
    public ICommand OilExtremeWeatherCommand { get; internal set; }
    public ICommand BackCommand { get; internal set; }
    public ICommand HomeCommand { get; internal set; }
    public ICommand SyncCommand { get; internal set; }
    public ICommand SupportCommand { get; internal set; }
    public ICommand SettingsCommand { get; internal set; }
    public ICommand PrimaryCommand { get; internal set; }
    public ICommand CashEntrySaveCommand { get; internal set; }
    public ICommand CashEntryCancelCommand { get; internal set; }
    public ICommand LoginCommand { get; internal set; }
    public ICommand StartNewCommand { get; internal set; }
    public ICommand StartNewKeepCommand { get; internal set; }
    public ICommand StartNewDeleteCommand { get; internal set; }
    public ICommand StartNewCancelCommand { get; internal set; }
    public ICommand OpenOrderActionOpenCommand { get; internal set; }
    public ICommand OpenOrderActionDeleteCommand { get; internal set; }
    public ICommand OpenOrderActionCloseCommand { get; internal set; }
    public ICommand PreviousOpenOrderCommand { get; internal set; }
    public ICommand NextOpenOrderCommand { get; internal set; }
    public ICommand HeaderOpenOrderCommand { get; internal set; }
    public ICommand HeaderOpenDrawerCommand { get; internal set; }
    public ICommand HeaderCustomStickerCommand { get; internal set; }
    public ICommand StickerIntervalCommand { get; internal set; }
    public ICommand StickerPrintCommand { get; internal set; }
    public ICommand StickerCancelCommand { get; internal set; }
    public ICommand CustomStickerPrintCommand { get; internal set; }
    public ICommand CustomStickerCancelCommand { get; internal set; }
    public ICommand PrintProfileSaveCommand { get; internal set; }
    public ICommand PrintProfileCancelCommand { get; internal set; }
    public ICommand PrintProfileTestCommand { get; internal set; }
    public ICommand OpenEnhancedStickerDesignerCommand { get; internal set; }
    public ICommand CloseEnhancedStickerDesignerCommand { get; internal set; }
    public ICommand SaveEnhancedStickerDesignerCommand { get; internal set; }
    public ICommand InsertStickerVariableCommand { get; internal set; }
    public ICommand ApplyStickerSelectionBoldCommand { get; internal set; }
    public ICommand ApplyStickerSelectionSizeCommand { get; internal set; }
    public ICommand ApplyStickerSelectionCutCommand { get; internal set; }
}
