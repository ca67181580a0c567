/*
 * Sets the starting state of the main window. The window exposes get-only observable collections
 * and workflow objects, and keeps brushes, display texts, flags, timestamps and layout sizes in
 * fields. Every value comes from a field initializer, so all of it exists before any constructor
 * body of the class runs. Within this part the initializers run from top to bottom. Because
 * MainWindow is partial, the language leaves their order relative to initializers in other parts
 * unspecified, so none of them should depend on a field declared elsewhere. Initializers cannot
 * use instance members, which is why computed defaults go through static calls such as BrushFrom,
 * Build and Paginate.
 */
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Windows;
using System.Windows.Media;

namespace MelreVo;

public partial class MainWindow : Window, INotifyPropertyChanged
{
    /// <summary>
    /// Readonly, so the tracker instance is fixed for the life of the window; only its internal
    /// state can change.
    /// </summary>
    internal readonly ShellPropertyChangeTracker shellPropertyChangeTracker = new();

    /// <summary>
    /// Like every collection property here, this one has no setter, so the instance a binding reads
    /// at startup is the only one it will ever see. Contents must change through Clear, Add, Insert
    /// or Remove, which raise CollectionChanged. Those calls also have to be made on the thread
    /// that owns the collection, because ObservableCollection does no dispatching of its own.
    /// </summary>
    public ObservableCollection<ActionCard> Cards { get; } = new();
    public ObservableCollection<TransactionLedgerRow> TransactionLedgerRows { get; } = new();
    public ObservableCollection<TransactionLedgerPeriod> TransactionLedgerPeriods { get; } = new();
    public ObservableCollection<DejavooBatchLedgerRow> DejavooBatchRows { get; } = new();
    public ObservableCollection<DejavooBatchTerminalFilter> DejavooBatchTerminalFilters { get; } = new();
    public ObservableCollection<PreferredBrandOption> CreateProductBrandOptions { get; } = new();
    public ObservableCollection<InvoiceLine> InvoiceLines { get; } = new();
    public ObservableCollection<VehicleHistoryOrderRow> SpecHistoryOrderRows { get; } = new();
    public ObservableCollection<VehicleHistoryLine> SpecHistoryRows { get; } = new();
    /// <summary>
    /// Plain string collections hold duplicates as separate entries and keep insertion order, so
    /// any de-duplication or sorting must happen before items are added.
    /// </summary>
    public ObservableCollection<string> SpecHistoryFilterCategories { get; } = new();
    public ObservableCollection<string> SpecHistoryFilterItems { get; } = new();
    public ObservableCollection<SpecFitmentGroup> SpecFitmentGroups { get; } = new();
    public ObservableCollection<SpecDetailRow> SpecDetailRows { get; } = new();
    public ObservableCollection<SpecDetailRow> SpecFitmentFluidRows { get; } = new();
    public ObservableCollection<ManufacturerMaintenanceRecommendation> ManufacturerRecommendations { get; } = new();
    public ObservableCollection<ActionCard> PaymentMethodCards { get; } = new();
    public ObservableCollection<PaymentTenderLine> PendingPaymentLines { get; } = new();
    public ObservableCollection<ActionCard> FleetOverlayCards { get; } = new();
    public ObservableCollection<ActionCard> ManualCardBrandCards { get; } = new();
    public ObservableCollection<ActionCard> TerminalOverlayCards { get; } = new();
    public ObservableCollection<ActionCard> CashierStaffCards { get; } = new();
    public ObservableCollection<ActionCard> PitStaffCards { get; } = new();
    public ObservableCollection<ActionCard> AutoDataPreviewUpperTechCards { get; } = new();
    public ObservableCollection<ActionCard> AutoDataPreviewLowerTechCards { get; } = new();
    public ObservableCollection<ActionCard> NoteTemplateCards { get; } = new();
    public ObservableCollection<ActionCard> VehicleNoteCards { get; } = new();
    /// <summary>
    /// The workflow objects are also get-only and created once for each window. State they hold
    /// therefore carries across screen visits until their own code resets it.
    /// </summary>
    public ReportWorkflow ReportScreen { get; } = new();
    public F1TransactionBreakdownWorkflow F1TransactionBreakdownScreen { get; } = new();
    public ReprintSearchWorkflow ReprintSearchScreen { get; } = new();
    public WorkforceWorkflow WorkforceScreen { get; } = new();
    public ShiftsWorkflow ShiftsScreen { get; } = new();
    public FleetAccountSummaryWorkflow FleetAccountSummaryScreen { get; } = new();
    public FleetAccountDirectoryWorkflow FleetAccountDirectoryScreen { get; } = new();
    public FleetAccountWorkspaceWorkflow FleetAccountWorkspaceScreen { get; } = new();
    public EmployeeShiftDetailWorkflow EmployeeShiftDetailScreen { get; } = new();
    public SyncStatusWorkflow SyncStatusScreen { get; } = new();
    public ToolsWorkflow ToolsScreen { get; } = new();
    public TimeClockWorkflow TimeClockScreen { get; } = new();
    public ManagementWorkspacePolicy ManagementWorkspace { get; } = new();
    public PreferredBrandsWorkflow PreferredBrandsScreen { get; } = new();
    public LoginWorkflow LoginScreen { get; } = new();
    public SecurityWorkflow SecurityScreen { get; } = new();
    public CustomerFormWorkflow CustomerFormScreen { get; } = new();
    public VehicleFormWorkflow VehicleFormScreen { get; } = new();
    public DiscountWorkflow DiscountScreen { get; } = new();
    public StoreShiftWorkflow StoreShiftScreen { get; } = new();
    public OrderPhotosWorkflow OrderPhotosScreen { get; } = new();
    public RewardsWorkflow RewardsScreen { get; } = new();
    public FleetPaymentWorkflow FleetPaymentScreen { get; } = new();
    public ApplicationStatusWorkflow ApplicationStatusScreen { get; } = new();
    public UpdatePresentationWorkflow UpdatePresentationScreen { get; } = new();
    /// <summary>
    /// Not readonly, so this source can be swapped for a new one. Tokens already handed out stay
    /// tied to the old source, and only that source's Cancel reaches them. A source that is
    /// replaced still owns resources until it is disposed.
    /// </summary>
    internal CancellationTokenSource lifetime = new();
    internal CashDrawerService cashDrawerService = new();
    /// <summary>
    /// A new TranslateTransform starts with X and Y at 0, so any element using it begins with no
    /// offset.
    /// </summary>
    internal TranslateTransform keyboardAvoidanceTransform = new();
    public ObservableCollection<FeedbackThreadSummary> FeedbackThreads { get; } = new();
    public ObservableCollection<FeedbackMessage> FeedbackMessages { get; } = new();
    public ObservableCollection<OrderInspectionResult> PaidInspectionRows { get; } = new();
    public ObservableCollection<RecommendationSelectionRow> PaidRecommendationRows { get; } = new();
    public ObservableCollection<ActionCard> HeaderOpenOrderTabs { get; } = new();
    public ObservableCollection<AutoDataPreviewInvoiceLine> AutoDataPreviewInvoiceLines { get; } = new();
    public ObservableCollection<AutoDataPreviewServiceMenuOption> AutoDataPreviewServiceMenuItems { get; } = new();
    public ObservableCollection<VehicleSummary> AutoDataPreviewVehicleResults { get; } = new();
    public ObservableCollection<CustomerSummary> AutoDataPreviewCustomerResults { get; } = new();
    public ObservableCollection<CustomerSummary> OneScreenCustomerResults { get; } = new();
    public ObservableCollection<OneScreenOdometerReadingRow> OneScreenPreviousOdometerRows { get; } = new();
    public ObservableCollection<FleetAccountSummary> OneScreenFleetResults { get; } = new();
    public ObservableCollection<VehicleSummary> OneScreenVehicleResults { get; } = new();
    public ObservableCollection<OneScreenCustomerVehicleChoice> OneScreenCustomerVehicleChoices { get; } = new();
    public ObservableCollection<VehicleCatalogOption> OneScreenVehicleMakes { get; } = new();
    public ObservableCollection<VehicleCatalogOption> OneScreenVehicleModels { get; } = new();
    public ObservableCollection<VehicleCatalogOption> OneScreenVehicleYears { get; } = new();
    public ObservableCollection<VehicleCatalogOption> OneScreenVehicleEngines { get; } = new();
    public ObservableCollection<VehicleCatalogOption> OneScreenVehicleDrives { get; } = new();
    /// <summary>
    /// The collection expression builds a fixed list of five entries. The feedbackCategory field
    /// further down starts at "Question", which matches the first entry, so the default selection
    /// is one of the listed choices. Renaming that entry without changing the field would leave the
    /// default outside the list.
    /// </summary>
    public IReadOnlyList<string> FeedbackCategories { get; } = ["Question", "Bug", "Idea", "Billing", "Other"];
    public ObservableCollection<string> RequiredDriveChoices { get; } = new();
    public ObservableCollection<VehicleCatalogOption> RequiredEngineChoices { get; } = new();
    public ObservableCollection<string> CustomStickerOilOptions { get; } = new();
    public PriceBookWorkspaceWorkflow PriceBookWorkspaceScreen { get; } = new();
    public PriceBookBulkPricingWorkflow PriceBookBulkPricingScreen { get; } = new();
    public PriceBookOilPricingWorkflow PriceBookOilPricingScreen { get; } = new();
    public PriceBookIconPickerWorkflow PriceBookIconPickerScreen { get; } = new();
    public EnvironmentSwitchWorkflow EnvironmentSwitchScreen { get; } = new();

    /// <summary>
    /// The batch summary starts with these literal strings, shown until a refresh replaces them.
    /// The counts are kept as text ("0") rather than numbers, so whatever assigns them must format
    /// the value itself.
    /// </summary>
    internal string dejavooBatchTotalText = "Unavailable";
    internal string dejavooBatchTransactionCountText = "0";
    internal string dejavooBatchTerminalCountText = "0";
    internal string dejavooBatchRefreshedText = "Not refreshed";
    internal string dejavooBatchStatusText = "";
    internal string dejavooBatchEmptyTitle = "No open-batch transactions";
    internal string dejavooBatchEmptyMessage = "Dejavoo did not return any transactions in the current open batch.";

    /// <summary>
    /// Array.Empty returns a shared, cached zero-length array. The field therefore starts non-null
    /// and costs no allocation, and enumerating it yields nothing.
    /// </summary>
    internal IReadOnlyList<ManufacturerMaintenanceRecommendation> odometerTimelineRecommendations = Array.Empty<ManufacturerMaintenanceRecommendation>();
    internal string odometerTimelinePreviousSource = "";
    /// <summary>
    /// Build runs once per window, during field initialization. It receives two nulls, an empty
    /// string, no recommendations and both flags false, so the view starts as whatever Build
    /// produces for entirely empty input.
    /// </summary>
    internal OdometerTimelineView odometerTimelineView = OdometerRecommendationTimeline.Build(
        null,
        null,
        "",
        Array.Empty<ManufacturerMaintenanceRecommendation>(),
        false,
        false);
    /// <summary>
    /// Paginate gets an empty card list and 0, so the first page is computed over no cards at all.
    /// The field starts with a result rather than null.
    /// </summary>
    internal OdometerTimelinePage odometerTimelinePage = OdometerRecommendationTimeline.Paginate(Array.Empty<OdometerTimelineCard>(), 0);

    /// <summary>
    /// BrushFrom is static, which a field initializer requires, since instance methods are not
    /// allowed here. Each argument is a "#RRGGBB" hex color string, and these fields are not
    /// readonly, so code can reassign them later.
    /// </summary>
    internal Brush red = MainWindow.BrushFrom("#C91820");
    internal Brush green = MainWindow.BrushFrom("#0D9488");
    internal Brush blue = MainWindow.BrushFrom("#2563EB");
    internal Brush orange = MainWindow.BrushFrom("#F59E0B");
    /// <summary>
    /// Amber and the quote and footer brushes are private, visible only inside MainWindow. The
    /// others are internal and reachable from the rest of the assembly.
    /// </summary>
    private Brush amber = MainWindow.BrushFrom("#D97706");
    internal Brush purple = MainWindow.BrushFrom("#7C3AED");
    internal Brush slate = MainWindow.BrushFrom("#64748B");
    private Brush quoteActionBackground = MainWindow.BrushFrom("#E2E8F0");
    private Brush quoteActionBorder = MainWindow.BrushFrom("#94A3B8");
    private Brush quoteActionForeground = MainWindow.BrushFrom("#334155");
    private Brush footerStatusBackground = MainWindow.BrushFrom("#F8FAFC");
    private Brush footerStatusBorder = MainWindow.BrushFrom("#CBD5E1");
    /// <summary>
    /// DateTimeOffset.MinValue sorts before every real timestamp. Any "has enough time passed
    /// since" test against this field is therefore true on the first check.
    /// </summary>
    internal DateTimeOffset lastSubscriptionServerCheckUtc = DateTimeOffset.MinValue;
    /// <summary>
    /// These scanner fields start as literal defaults, and the VIN and scan buffers start as empty
    /// strings.
    /// </summary>
    internal string barcodeScannerSettingsFamily = "zebra";
    internal string barcodeScannerPendingVin = "";
    internal string lastBarcodeScannerVin = "";
    internal string pendingInvalidBarcodeScan = "";
    internal string invalidBarcodeScannedValue = "";
    internal string barcodeScannerOriginalText = "";
    internal string scannedVinWorkflowVin = "";
    internal string scannedVinWorkflowMessage = "";
    private string subscriptionBannerText = "";

    /// <summary>
    /// Screen identifiers here are plain strings such as "menu". The compiler cannot catch a
    /// misspelled screen name, so a typo only shows up at runtime as a comparison that never
    /// matches.
    /// </summary>
    internal string currentScreen = "menu";
    internal string selectedViscosity = "";
    internal string selectedOilType = "Conventional";
    /// <summary>
    /// Both sticker oil settings start from static policy defaults, read when the window is
    /// created. A later change to those defaults does not reach a window that already exists.
    /// </summary>
    internal StickerOilIntervalSettings stickerOilIntervals = StickerOilIntervalPolicy.Defaults;
    internal StickerOilMappingSettings stickerOilMappings = StickerOilMappingPolicy.Defaults;
    /// <summary>
    /// Keyed by int: Add throws on a key that is already present, while the indexer setter
    /// overwrites it.
    /// </summary>
    internal Dictionary<int, StickerPrintState> stickerPrintStates = new();
    internal IReadOnlyList<ProductSummary> selectedPreferredOilFilters = Array.Empty<ProductSummary>();
    internal List<string> matchedOilViscosities = new();
    internal List<ProductSummary> oilViscosityProducts = new();
    /// <summary>
    /// The order number starts as the literal "Draft", not as an empty value.
    /// </summary>
    internal string activeOrderNumber = "Draft";
    internal readonly CustomerVehicleContextGuard customerVehicleContextGuard = new();
    private string oneScreenVehicleFitmentStateVin = "";
    internal IReadOnlyList<OrderSummary> selectedFleetPaymentOrders = Array.Empty<OrderSummary>();
    internal string fleetAccountPaymentMethod = "Cash";
    internal string vehicleLookupSource = "start";
    internal string pendingPlateLookup = "";
    internal string manualVehicleMake = "";
    internal string manualVehicleModel = "";
    internal string manualVehicleYear = "";
    internal string manualVehicleTrim = "";
    internal string manualVehicleEngine = "";
    internal List<VehicleCatalogOption> manualVehicleCatalogOptions = new();
    internal string manualVehicleCatalogStep = "";
    internal string manualVehicleCatalogLoadError = "";
    internal string vehicleProfileCompletionVin = "";
    internal string paymentEntry = "";
    /// <summary>
    /// Starts from the static Empty snapshot, so the field is never null before the first payment
    /// calculation.
    /// </summary>
    internal PaymentCalculationSnapshot paymentSnapshot = PaymentCalculationSnapshot.Empty;
    internal string paymentMethod = "Cash";
    internal string paymentFleetAccount = "";
    /// <summary>
    /// A decimal rate, so 0.06m is exactly six hundredths. For example, 25.00m times 0.06m gives
    /// 1.5000m, with none of the binary rounding a double would add.
    /// </summary>
    internal decimal invoiceTaxRate = 0.06m;
    internal string orderDiscountIntentType = "";
    /// <summary>
    /// Holds order ids with no duplicates. HashSet.Add returns false rather than throwing when an
    /// id is already present, and both the set and the gate below are readonly references.
    /// </summary>
    internal readonly HashSet<int> locallyAuthoritativeInvoiceOrders = new();
    /// <summary>
    /// Initial and maximum count are both 1, so the first Wait or WaitAsync gets through
    /// immediately and later callers queue until Release. A Release without a matching wait throws
    /// SemaphoreFullException once the count would pass 1.
    /// </summary>
    internal readonly SemaphoreSlim invoiceMutationGate = new(1, 1);
    /// <summary>
    /// Ordinal comparison makes membership case-sensitive and independent of culture, so "A1" and
    /// "a1" are two separate entries.
    /// </summary>
    internal readonly HashSet<string> explicitManualInvoiceEdits = new(StringComparer.Ordinal);
    internal string orderDiscountLabel = "";
    internal List<ProductSummary> productPageProducts = new();
    internal List<ProductSummary> oilTypeProducts = new();
    internal string productPageSearchText = "";
    internal List<OpenOrderSummary> openOrderPageOrders = new();
    /// <summary>
    /// -1 is below every valid List index. Using it to index openOrderPageOrders before it is set
    /// would throw ArgumentOutOfRangeException.
    /// </summary>
    internal int openOrderNavigatorIndex = -1;
    internal DateTimeOffset openOrderNavigatorRefreshedAt = DateTimeOffset.MinValue;
    /// <summary>
    /// At MinValue, any real current time is already later than this moment, so a "now is before
    /// blocked-until" test is false from the start.
    /// </summary>
    internal DateTimeOffset manualCashDrawerBlockedUntil = DateTimeOffset.MinValue;
    internal List<OpenOrderSummary> quotePageOrders = new();
    internal List<CustomerSummary> customerSearchPageCustomers = new();
    internal List<ActionCard> settingsPageCards = new();
    internal List<ActionCard> serviceSelectionCards = new();
    internal string productPageItemId = "";
    internal string productPageScreen = "";
    internal string productPageHeader = "";
    internal string productPageTitle = "";
    internal string productPageSubtitle = "";
    internal string productPageCategory = "";
    internal List<ActionCard> customServiceNavigation = new();
    internal List<ActionCard> priceBookCustomNavigation = new();
    internal string priceBookEditorEntryId = "";
    internal string priceBookEditorParentId = "";
    internal bool priceBookEditorTaxable = true;
    internal string priceBookEditorIconKey = "category";
    internal string priceBookEditorContext = "Price Book";
    internal string selectedWiperBrandGroup = "";
    internal string selectedWiperPosition = "";
    /// <summary>
    /// Product pages start at three columns, while cardColumns and requestedCardColumns further
    /// down start at one. The two settings are separate fields.
    /// </summary>
    internal int productPageColumns = 3;
    internal List<ProductSummary> pricingCatalogItems = new();
    internal string pricingCatalogStage = "categories";
    internal string pricingSelectedCategory = "";
    internal string pricingSelectedCategoryName = "";
    internal string pricingSelectedViscosity = "";
    internal string pricingSelectedBrand = "";
    /// <summary>
    /// Return-screen fields such as this one and returnAfterPaymentScreen start at fixed screen
    /// strings, so they hold a valid-looking target even before any flow has set them.
    /// </summary>
    internal string createProductReturnScreen = "pricing-products";
    private string createProductPartNumberText = "";
    private string createProductDescriptionText = "";
    private string createProductPriceText = "";
    private string createProductMessage = "";
    private string createCustomServiceEntryNameText = "";
    private string createCustomServiceEntryPriceText = "";
    private string createCustomServiceEntryMessage = "";
    internal DateTimeOffset lastVehicleIdentificationCacheWarmQueuedUtc = DateTimeOffset.MinValue;
    internal string returnAfterPaymentScreen = "services";
    internal string closedOrderPeriod = "today";
    internal string transactionLedgerSummaryPeriod = "";
    /// <summary>
    /// The period total starts as a dash for display, while the count beside it starts empty.
    /// </summary>
    internal string transactionLedgerPeriodTotal = "—";
    internal string transactionLedgerPeriodCount = "";
    internal IReadOnlyList<PaymentLineResult> selectedReprintPayments = Array.Empty<PaymentLineResult>();
    /// <summary>
    /// Order history starts with a page size of six rows. This is a mutable default, not a
    /// constant.
    /// </summary>
    internal int vehicleOrderHistoryPageSize = 6;
    internal string vehicleOrderHistoryLocationName = "";
    internal string vehicleOrderHistoryLocationAddressLine1 = "";
    internal string vehicleOrderHistoryLocationAddressLine2 = "";
    internal string vehicleOrderHistoryLocationCity = "";
    internal string vehicleOrderHistoryLocationState = "";
    internal string vehicleOrderHistoryLocationPostalCode = "";
    internal string vehicleOrderHistoryLocationPhone = "";
    internal string vehicleOrderHistoryPaymentMethod = "";
    internal string vehicleOrderHistoryPaymentReference = "";
    internal string vehicleOrderHistoryClosedAt = "";
    internal string vehicleOrderHistoryReceiptNotes = "";
    internal IReadOnlyList<OrderRecommendationResult> vehicleOrderHistoryRecommendations = Array.Empty<OrderRecommendationResult>();
    internal string vehicleOrderHistoryCashierName = "";
    internal string vehicleOrderHistoryPitName = "";
    internal string pendingFocusId = "";
    internal string pendingFocusTitle = "";
    /// <summary>
    /// The summary starts with zero in every numeric position, "None" in the fifth and an empty
    /// string in the last, until a sync status replaces it.
    /// </summary>
    internal SyncPendingSummary syncPendingSummary = new(0, 0, 0, 0, "None", 0, "");
    private string syncConflictNote = "";

    private string headerEyebrow = "Simplified View";
    private string headerTitle = "Technician Menu";
    private string screenTitle = "Choose an area";
    private string screenSubtitle = "One screen at a time. Large touch targets.";
    private string inputText = "";
    private string primaryButtonText = "Next";
    private string stationStatus = "";
    /// <summary>
    /// The location fields all start empty. Only the business name, the user role and the
    /// remote-screenshot and support labels further down have literal defaults.
    /// </summary>
    internal string currentBusinessName = "SyviDex POS";
    internal string currentLocationName = "";
    internal string currentLocationAddressLine1 = "";
    internal string currentLocationAddressLine2 = "";
    internal string currentLocationCity = "";
    internal string currentLocationState = "";
    internal string currentLocationPostalCode = "";
    internal string currentLocationPhone = "";
    internal string currentLocationTimezone = "";
    internal string currentUserRole = "tech";
    internal string currentUserName = "";
    private string footerLeft = "";
    private string shiftSummaryText = "";
    private string footerRight = "";
    internal string appVersionText = "";
    internal string printerSelectionReturnScreen = "";
    private string staffSwitchPinText = "";
    private string staffSwitchMessage = "Enter the 4-digit PIN for the staff member taking over this station.";
    private string loginBlockTitle = "Sign-in unavailable";
    private string loginBlockMessage = "";
    private string loginBlockResolution = "";
    /// <summary>
    /// A new empty list owned by this window, so techs added during first setup accumulate in this
    /// one instance.
    /// </summary>
    internal List<FirstSetupCreatedTech> firstSetupCreatedTechs = new();
    internal string firstSetupDrawerMessage = "SyviDex can detect supported drawer hardware without changing payment behavior.";
    private string firstSetupTechNameText = "";
    private string firstSetupTechPinText = "";
    private string firstSetupTechMessage = "Create a technician with a system-generated six-digit username and a location-unique four-digit PIN.";
    private string firstSetupTechCredentials = "";
    private string vehicleLookupOdometerText = "";
    private string cashAmountText = "";
    private string cashCategoryText = "";
    private string cashReferenceText = "";
    private string cashNotesText = "";
    private string cashEntryError = "";
    /// <summary>
    /// The cash entry type defaults to "pay_in", while the entry texts start empty and no error is
    /// shown.
    /// </summary>
    internal string cashEntryType = "pay_in";
    private string fleetNameText = "";
    private string fleetContactText = "";
    private string fleetSearchOverlayText = "";
    private string choiceEyebrow = "";
    private string choiceTitle = "";
    private string choiceSubtitle = "";
    private string choiceExistingText = "";
    private string choiceNewText = "";
    /// <summary>
    /// The engine and drive prompts start with fixed heading texts. driveChoicePrompt starts empty,
    /// so its wording has to be set before it is shown.
    /// </summary>
    internal string requiredEngineChoiceEyebrow = "VEHICLE FITMENT";
    internal string requiredEngineChoiceTitle = "Confirm engine variant";
    internal string requiredEngineChoicePrompt = "SyviDex found more than one catalog engine with the same size. Select the vehicle's exact fuel variant so oil capacity and product fitments are correct.";
    internal string requiredEngineChoiceCancelText = "Not sure — enter capacity manually";
    internal string missingEnginePromptDismissedKey = "";
    private string manualOilCapacityText = "";
    private string manualOilCapacityMessage = "";
    internal string driveChoiceEyebrow = "VEHICLE FITMENT";
    internal string driveChoiceTitle = "Choose vehicle drive type";
    internal string driveChoicePrompt = "";
    internal string driveChoiceYesText = "Yes";
    internal string driveChoiceNoText = "No";
    internal string driveChoiceCancelText = "Cancel";
    internal string requiredDriveChoiceVehicle = "";
    internal string requiredEngineChoiceVehicle = "";
    internal string serviceCategoryDisplayNameText = "";
    internal string productPageDefaultTitle = "";
    internal IReadOnlyList<InvoiceLine> selectedOriginalRecallInvoiceLines = Array.Empty<InvoiceLine>();
    internal IReadOnlyList<PaymentLineResult> selectedOriginalRecallPayments = Array.Empty<PaymentLineResult>();
    private string invoiceEditPriceText = "";
    private string invoiceEditQtyText = "";
    private string invoiceEditBaseQtyText = "";
    private string invoiceEditBasePriceText = "";
    private string invoiceEditExtraPriceText = "";
    private bool invoiceEditTaxable = true;
    private string pricePromptTitle = "";
    private string pricePromptSubtitle = "";
    private string pricePromptProductText = "";
    private string pricePromptQtyText = "";
    private string pricePromptPriceText = "";
    /// <summary>
    /// The price prompt defaults to "straight" mode with a base quantity text of "5" and a stock
    /// quantity text of "0". The quantity and price texts for straight mode start empty.
    /// </summary>
    private string pricePromptBaseQtyText = "5";
    private string pricePromptBasePriceText = "";
    private string pricePromptExtraPriceText = "";
    private string pricePromptStockQuantityText = "0";
    internal string pricePromptMode = "straight";
    private string pricePromptActionText = "Add Item";
    private bool pricePromptTaxable = true;
    private bool pricePromptActive = true;
    internal bool customInvoiceItemTaxable = true;
    private string customInvoiceItemNameText = "";
    /// <summary>
    /// The custom item quantity starts at "1" as text and must be parsed before any arithmetic.
    /// </summary>
    private string customInvoiceItemQuantityText = "1";
    private string customInvoiceItemPriceText = "";
    private string customInvoiceItemMessage = "";
    internal string customInvoiceItemContext = "";
    internal string customInvoiceItemReturnScreen = "";
    internal string orderAdjustmentMode = "";
    private string orderAdjustmentTitle = "";
    private string orderAdjustmentSubtitle = "";
    private string orderAdjustmentAmountText = "";
    private string orderAdjustmentPinText = "";
    private string orderAdjustmentReasonText = "";
    private string orderAdjustmentSubmitText = "Submit";
    private string orderAdjustmentOriginalPaymentText = "";
    private string orderAdjustmentPaymentMethodText = "";
    private string orderAdjustmentTaxText = "";
    internal string refundReturnScreen = "reprint-detail";
    private string settingsPinEntryText = "";
    private string settingsPinMessage = "";
    internal string settingsPinPurpose = "settings";
    /// <summary>
    /// A reasons list starting as a shared empty array. Code reading it before the store's reasons
    /// load sees zero items.
    /// </summary>
    internal IReadOnlyList<string> storeDiscountReasons = Array.Empty<string>();
    internal string vehicleHistoryView = "table";
    /// <summary>
    /// Coupon handling defaults to "after_tax". The value is a plain string and is checked nowhere
    /// in this part.
    /// </summary>
    internal string orderDiscountCouponMode = "after_tax";
    private string specHeaderTitle = "";
    private string specHeaderSubtitle = "";
    private string specModalEyebrow = "SPECS";
    private string specModalTitle = "Vehicle Specs";
    private string specModalSubtitle = "Complete local vehicle catalog and service information.";
    private string specContentEyebrow = "Vehicle";
    private string specContentTitle = "";
    private string specContentSubtitle = "";
    private string specDetailTitle = "";
    private string specDetailSubtitle = "";
    /// <summary>
    /// Specs open on "spec-vehicle" with no history filter, represented by the "All categories" and
    /// "All items" texts.
    /// </summary>
    internal string activeSpecCardId = "spec-vehicle";
    /// <summary>
    /// The list is readonly, so the reference cannot change but its items can be cleared and
    /// refilled.
    /// </summary>
    internal readonly List<VehicleHistoryLine> currentSpecHistoryLines = new();
    internal string specHistoryModeTitle = "Completed orders";
    internal string specHistoryModeSubtitle = "Double-click an order to view invoice lines.";
    internal string selectedSpecHistoryFilterCategory = "All categories";
    internal string selectedSpecHistoryFilterItem = "All items";
    private string openOrdersBlockActionMessage = "";
    private string timeClockPromptMessage = "";
    /// <summary>
    /// A sticker mileage default of 3000, kept as an int. The custom mileage text beside it is a
    /// separate string.
    /// </summary>
    internal int pendingStickerMiles = 3000;
    private string stickerCustomMilesText = "";
    private string stickerCustomViscosityText = "";
    private string notesEntryText = "";
    private string notesOverlayTitle = "";
    private string notesOverlaySubtitle = "";
    private string notesSelectedDetail = "";
    internal string notesVehicleKey = "";
    internal string selectedPaymentMethodType = "cash";
    /// <summary>
    /// Not readonly, unlike the guard and cache fields, so these workflow instances can be replaced
    /// as a whole.
    /// </summary>
    internal ManualCardBrandWorkflow manualCardBrandWorkflow = new();
    internal OrderStaffWorkflow orderStaffWorkflow = new();
    private string orderStaffMessage = "";
    internal string lastClosedOrderNumber = "";
    private string paidReceiptNotesText = "";
    private string paidPrivateCommentsText = "";
    private string paidReceiptNotesMessage = "";
    private string paidRecommendationFilterText = "";
    internal IReadOnlyList<InspectionChecklistItem> storeInspectionChecklist = Array.Empty<InspectionChecklistItem>();
    internal IReadOnlyList<OrderInspectionResult> selectedOrderInspectionResults = Array.Empty<OrderInspectionResult>();
    internal IReadOnlyList<RecommendationChecklistItem> storeRecommendationChecklist = Array.Empty<RecommendationChecklistItem>();
    internal IReadOnlyList<OrderRecommendationResult> selectedOrderRecommendations = Array.Empty<OrderRecommendationResult>();
    internal string selectedOrderPrivateComments = "";
    internal IReadOnlyList<OrderInspectionResult> vehicleOrderHistoryInspectionResults = Array.Empty<OrderInspectionResult>();
    private string receiptEmailText = "";
    private string receiptEmailMessage = "";
    internal string receiptEmailSuggestedAddress = "";
    internal string receiptEmailResultStatus = "";
    internal string receiptEmailResultTitle = "";
    internal string receiptEmailResultMessage = "";
    private string oilResetVehicle = "";
    private string oilResetTitle = "Oil-life reset procedure";
    private string oilResetSource = "";
    private string oilResetProcedure = "";
    private string oilResetNotes = "";
    private string oilResetWarning = "";
    private string oilResetMessage = "";
    private string feedbackText = "";
    private string feedbackSubject = "";
    private string feedbackCategory = "Question";
    private string feedbackStatusMessage = "";
    private bool feedbackNewConversation = true;
    private string remoteSupportClientToken = "";
    private string remoteSupportStatusTitle = "Remote Support";
    private string remoteSupportStatusMessage = "";
    private string remoteSupportAgentName = "SyviDex POS Support";
    internal string remoteScreenshotRequesterName = "Siteadmin";
    internal string remoteScreenshotDeviceName = "This workstation";
    internal string remoteScreenshotStationName = "SyviDex POS station";
    internal string remoteScreenshotMessage = "";
    private string printProcessingTitle = "Sending document to printer";
    private string printProcessingMessage = "SyviDex is checking the printer and submitting the document.";
    private string printErrorTitle = "Printing did not complete";
    private string printErrorMessage = "The document was not sent to the printer.";
    private string terminalProcessingTitle = "Process card on terminal";
    private string terminalProcessingMessage = "Follow the prompts on the card terminal.";
    private string terminalProcessingEyebrow = "CARD PAYMENT IN PROGRESS";
    private string terminalProcessingActionText = "Back to Payment";
    private string terminalProcessingFailureText = "No payment was added to this invoice.";
    private string terminalProcessingInstructionText = "Need to cancel? Use Cancel on the payment terminal. SyviDex will wait for the terminal response.";
    /// <summary>
    /// Collapsed, unlike Hidden, removes an element from layout entirely. The failure line and
    /// action button take no space until one of these fields changes.
    /// </summary>
    private Visibility terminalProcessingFailureVisibility = Visibility.Collapsed;
    private Visibility terminalProcessingActionVisibility = Visibility.Collapsed;
    /// <summary>
    /// Both timeouts start from the same static default, in minutes, but they are separate fields
    /// and can diverge afterwards.
    /// </summary>
    internal int terminalPaymentTimeoutMinutes = TerminalPaymentTimeoutPolicy.DefaultMinutes;
    internal int terminalProcessingTimeoutMinutes = TerminalPaymentTimeoutPolicy.DefaultMinutes;
    internal string terminalProcessingRequestKey = "";
    private string cashDrawerReasonText = "";
    /// <summary>
    /// Two receipt copies by default. The literal status text further down also says two receipts,
    /// and it will not follow a change to this number.
    /// </summary>
    internal int receiptCopies = 2;
    internal bool externalPlateVinEnabled = true;
    internal string receiptFinePrint = "";
    internal string receiptHeaderStyle = "standard";
    internal string supportPhone = "";
    internal string receiptSocialUrl = "";
    /// <summary>
    /// Rounding, oil selection order and sticker date handling start as the string settings
    /// "exact", "viscosity_first" and "auto".
    /// </summary>
    internal string oilCapacityRoundingStrategy = "exact";
    internal string oilSelectionSequence = "viscosity_first";
    internal string stickerDateStrategy = "auto";
    internal string storeWorkflowSignature = "";
    internal string oneScreenPlateRequiredContinuation = "";

    private string autoDataPreviewVehicleSearchText = "";
    private string autoDataPreviewVehicleSearchMessage = "Search saved vehicles by exact VIN or plate.";
    private string autoDataPreviewCustomerSearchText = "";
    private string autoDataPreviewCustomerSearchMessage = "Search saved customers by name, phone, or email.";
    internal string autoDataPreviewCustomerOverlayStep = "search";
    private string autoDataPreviewCustomerDraftName = "";
    private string autoDataPreviewCustomerDraftAccountNumber = "";
    private string autoDataPreviewCustomerDraftStreet = "";
    private string autoDataPreviewCustomerDraftZip = "";
    private string autoDataPreviewCustomerDraftPhone = "";
    internal int autoDataPreviewSelectedBay = 1;
    /// <summary>
    /// Fifteen separate AutoDataPreviewBayState instances, one object per element, so no state is
    /// shared between bays. The array length is fixed at 15, and the fifteen numbered bay text
    /// fields below match that count. Changing the number of bays means editing both.
    /// </summary>
    internal AutoDataPreviewBayState[] autoDataPreviewBayStates = { new(), new(), new(), new(), new(), new(), new(), new(), new(), new(), new(), new(), new(), new(), new() };
    private string autoDataPreviewCustomerName = "";
    private string autoDataPreviewAccountNumber = "";
    private string autoDataPreviewVin = "";
    private string autoDataPreviewStreet = "";
    private string autoDataPreviewMileage = "";
    private string autoDataPreviewCarId = "";
    private string autoDataPreviewZip = "";
    private string autoDataPreviewInspect = "";
    private string autoDataPreviewPlateNumber = "";
    private string autoDataPreviewLastOil = "";
    private string autoDataPreviewPhone = "";
    private string autoDataPreviewQuantity = "";
    private string autoDataPreviewLastFilter = "";
    internal string autoDataPreviewUpperTechName = "";
    internal string autoDataPreviewLowerTechName = "";
    private string autoDataPreviewTechMessage = "Choose the upper and lower tech for this preview bay.";
    private string autoDataPreviewLineQuantityText = "";
    private string autoDataPreviewLinePriceText = "";
    /// <summary>
    /// The preview payment starts at "0.00", paid in "Cash", with "$" modes for discount and
    /// coupon.
    /// </summary>
    internal string autoDataPreviewPaymentEntryText = "0.00";
    internal string autoDataPreviewPaymentMethod = "Cash";
    internal string autoDataPreviewPaymentStatusText = "Done closes this bay order and prints two receipts.";
    private string autoDataPreviewDiscountText = "0.00";
    private string autoDataPreviewCouponText = "0.00";
    internal string autoDataPreviewDiscountMode = "$";
    internal string autoDataPreviewCouponMode = "$";
    private string autoDataPreviewBay1Text = "";
    private string autoDataPreviewBay2Text = "";
    private string autoDataPreviewBay3Text = "";
    private string autoDataPreviewBay4Text = "";
    private string autoDataPreviewBay5Text = "";
    private string autoDataPreviewBay6Text = "";
    private string autoDataPreviewBay7Text = "";
    private string autoDataPreviewBay8Text = "";
    private string autoDataPreviewBay9Text = "";
    private string autoDataPreviewBay10Text = "";
    private string autoDataPreviewBay11Text = "";
    private string autoDataPreviewBay12Text = "";
    private string autoDataPreviewBay13Text = "";
    private string autoDataPreviewBay14Text = "";
    private string autoDataPreviewBay15Text = "";

    internal string oneScreenCustomerLastSearchText = "";
    internal string oneScreenCustomerDuplicateCheckFailedFingerprint = "";
    internal string oneScreenCustomerDuplicateNoMatchFingerprint = "";
    internal string oneScreenCustomerReviewedMatchesFingerprint = "";
    /// <summary>
    /// Readonly scanner input objects keep one buffer each for the life of the window.
    /// </summary>
    internal readonly GlobalVinScannerInput globalVinScannerInput = new();
    internal string pendingGlobalScannedVin = "";
    internal string globalVinScannerOriginalText = "";
    public InvoiceFinderWorkflow InvoiceFinderScreen { get; } = new();

    internal readonly CurrentSpecFitmentCache currentSpecFitmentCache = new();
    internal string oneScreenOdometerRequiredContinuation = "";
    internal string oneScreenVehicleLastSearchText = "";
    /// <summary>
    /// The named argument passes a window of 120 milliseconds to the buffer's constructor.
    /// </summary>
    internal readonly VinScannerInputBuffer oneScreenVinScannerInput = new(interKeyWindowMs: 120);
    internal string oneScreenIdentityEditMode = "";

    private string oneScreenOdometerText = "";
    private string oneScreenOdometerMessage = "";
    private string oneScreenPlateText = "";
    /// <summary>
    /// The plate state text starts as "MI", while the plate text itself starts empty.
    /// </summary>
    private string oneScreenPlateStateText = "MI";
    private string oneScreenVehicleIdentifierText = "";

    private string oneScreenPlateMessage = "";
    private string oneScreenVinText = "";
    private string oneScreenVinMessage = "";
    private string oneScreenManualVinText = "";
    private string oneScreenManualPlateText = "";
    private string oneScreenManualDecodeMessage = "";
    internal string oneScreenLastVisit = "";
    internal string oneScreenPreviousOdometers = "";
    internal string manufacturerRecommendationsStatus = "";
    internal string dismissedVehicleInsightsFingerprint = "";
    private string oneScreenCustomerVehicleFilterText = "";
    private string oneScreenCustomerSearchText = "";
    private string oneScreenNewCustomerFirstName = "";
    private string oneScreenNewCustomerLastName = "";
    private string oneScreenNewCustomerPhone = "";
    private string oneScreenNewCustomerEmail = "";
    private string oneScreenNewCustomerAddress = "";
    private string oneScreenNewCustomerCity = "";
    private string oneScreenNewCustomerState = "";
    private string oneScreenNewCustomerPostalCode = "";
    internal string fleetProfileFormContext = "order";
    private string oneScreenFleetSearchText = "";
    /// <summary>
    /// A fresh form state object for each window, private to MainWindow.
    /// </summary>
    private FleetAccountFormState oneScreenFleetForm = new();
    private string quickSaleVehicleLookupText = "";
    private string quickSaleVehicleLookupMessage = "";

    private string customStickerNextMileageText = "";
    private string customStickerDueDateText = "";
    private string customStickerOilText = "";
    private string customStickerFilterText = "";
    private string customStickerYearText = "";
    private string customStickerMakeText = "";
    private string customStickerModelText = "";
    private string customStickerEngineText = "";
    private string customStickerPlateText = "";
    private string customStickerMessage = "";

    internal string printProfileMode = "documents";
    internal string printProfileReturnScreen = "settings";
    private string invoicePaperFormatText = "Automatic";
    private string receiptPaperFormatText = "Automatic";
    /// <summary>
    /// Sticker dimensions are kept as text, such as "1.5", "2.375" and "0.125". Each value must be
    /// parsed before layout math, and a parse that fails leaves nothing numeric to use.
    /// </summary>
    private string stickerWidthText = "1.5";
    private string stickerPitchText = "2.375";
    private string stickerHeightText = "2.25";
    private string stickerGapText = "0.125";
    private string stickerContentTopText = "0.95";
    private string stickerMarginRightText = "0.08";
    private string stickerMarginBottomText = "0.08";
    private string stickerMarginLeftText = "0.10";
    private string stickerOffsetXText = "0.08";
    private string stickerOffsetYText = "0";
    private string stickerFontSizeText = "8.5";
    private string stickerSectionFontSizeText = "12";
    private string stickerCutCharactersText = "20";
    private string stickerLayoutMessage = "Font sizes are preserved. Preview uses the print renderer.";
    /// <summary>
    /// Sticker layout starts with the preprinted flag on, paired with a fixed explanatory message.
    /// </summary>
    private bool stickerPreprinted = true;
    private string printProfileMessage = "";

    /// <summary>
    /// DateTime.MinValue, unlike the DateTimeOffset fields above, carries no offset. Its Kind is
    /// Unspecified even though the name says UTC.
    /// </summary>
    internal DateTime lastTouchInputUtc = DateTime.MinValue;
    internal readonly ObservableCollection<ActionCard> currentSpecCards = new();
    /// <summary>
    /// OrdinalIgnoreCase makes section keys that differ only by letter case the same key. The
    /// indexer then overwrites the existing entry, and Add throws.
    /// </summary>
    internal readonly Dictionary<string, IReadOnlyList<SpecDetailRow>> currentSpecSections = new(StringComparer.OrdinalIgnoreCase);
    internal string oilPricingSelectedType = "";
    internal string oilPricingSelectedViscosity = "";

    /// <summary>
    /// Both column counts start at one, the same value.
    /// </summary>
    internal int cardColumns = 1;
    internal int requestedCardColumns = 1;
    /// <summary>
    /// A GridLength built from a number is an absolute size in device-independent units, not Auto
    /// or star sizing.
    /// </summary>
    private GridLength shellHeaderHeight = new(108);
    private GridLength shellFooterHeight = new(34);
    /// <summary>
    /// Thickness arguments run left, top, right, bottom. Here that is 22 on both sides, 14 above
    /// and 8 below the header.
    /// </summary>
    private Thickness shellHeaderMargin = new(22, 14, 22, 8);
    private Thickness shellContentMargin = new(22, 0, 22, 8);
    private Thickness shellFooterMargin = new(22, 0, 22, 8);
    /// <summary>
    /// The single-value Thickness constructor applies 28 to all four sides.
    /// </summary>
    private Thickness interactionMargin = new(28);
    private Thickness mainContentMargin = new(0, 0, 20, 0);
    private Thickness taskPanelPadding = new(18, 13, 18, 13);
    private double confirmationPanelMaxHeight = 520;
    private double overlayMaxHeight = 820;
    private double paymentOverlayWidth = 900;
    private double shellTitleFontSize = 24;
    private double headerTitleFontSize = 28;
    private double sectionTitleFontSize = 24;
    private double bodyFontSize = 15;
    private double smallFontSize = 13;
    private double labelFontSize = 22;
    private double inputFontSize = 25;
    private double cardTitleFontSize = 22;
    private double cardSubtitleFontSize = 14;
    private double cardMetaFontSize = 12;
    private double cardIconFontSize = 26;
    private double cardIconBoxSize = 62;
    private double cardLineHeight = 24;
    private double cardTitleMaxHeight = 54;
    private double cardSubtitleMaxHeight = 36;
    /// <summary>
    /// The icon column width exists both as a double and as a GridLength, each with the value 72.
    /// Changing one without the other makes them disagree.
    /// </summary>
    private double cardIconColumnWidth = 72;
    private GridLength cardIconColumnGridLength = new(72);
    private double cardTextWidth = 230;
    /// <summary>
    /// The base card is 320 by 118. The 72 icon column plus 230 of text width comes to 302 of that
    /// 320.
    /// </summary>
    private double cardWidth = 320;
    private double cardHeight = 118;
    private double buttonHeight = 58;
    private double inputHeight = 62;
    private double vehicleLookupStateWidth = 118;
    private double vehicleLookupOdometerWidth = 230;
    private double vehicleLookupActionWidth = 180;
    private double loginPanelWidth = 620;
    /// <summary>
    /// WPF margins do not collapse, so two neighbouring cards with a margin of 7 each sit 14 apart,
    /// while padding of 16 insets content on every side.
    /// </summary>
    private Thickness cardMargin = new(7);
    private Thickness cardPadding = new(16);
}
