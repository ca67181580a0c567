/*
 * Assembles the main window in a fixed order. It keeps the opened local store, loads settings and
 * the version text, creates the XAML elements and attaches the overlay workflows. It then builds
 * telemetry, backend clients and coordinators, followed by commands and timers. Only after that
 * does it make itself the DataContext, subscribe to its own events and show the splash. The
 * coordinators receive getter delegates and the shared lifetime token rather than live objects, so
 * they read the current API each time they run. CreateCommands pairs each command with its
 * handler, most of them tagged for TrackUiAction or TrackUiActionAsync. CreateTimers builds every
 * DispatcherTimer through NewTimer and leaves all of them stopped.
 */
using System.Windows.Threading;

namespace MelreVo;

/// <summary>
/// Builds the window around the opened local store: settings and backend clients, the
/// coordinators the controllers share, the shell UI, every command, the timers and the window
/// events. The window then opens on the splash screen, and Loaded shows startup access.
/// </summary>
public partial class MainWindow
{
    /// <summary>
    /// The store passed in is already open. It is kept in a field and also handed straight to the
    /// update coordinator below, so both share the one instance rather than each opening their own.
    /// </summary>
    public MainWindow(LocalSecureStore localStore)
    {
        this.localStore = localStore;
        // Settings and the version text are read into fields before anything else, because later
        // steps use them. The release information workflow takes appVersionText as a constructor
        // argument and would otherwise receive the field's default value.
        settings = AppSettingsLoader.Load();
        appVersionText = BootstrapController.FormatAppVersion();
        // InitializeComponent creates the named XAML elements such as FleetPaymentOverlayRoot. The
        // assignments that follow dereference those elements, so they must come after this call.
        InitializeComponent();
        // These overlays bind to their own workflow rather than to the window.
        FleetPaymentOverlayRoot.DataContext = FleetPaymentScreen;
        PriceBookIconPickerRoot.DataContext = PriceBookIconPickerScreen;
        EnvironmentSwitchOverlayRoot.DataContext = EnvironmentSwitchScreen;
        // Assigns the workflow's SearchRequested delegate to the window's own search method, so a
        // search started inside the invoice finder runs window code with the window's clients and
        // state.
        InvoiceFinderScreen.SearchRequested = this.SearchInvoiceFinderAsync;
        // An entry in one discount field clears or derives the other two inside the workflow, so
        // the window's fields follow it.
        DiscountScreen.PropertyChanged += (_, e) =>
        {
            // Only these three property names are forwarded; every other change on the workflow is
            // ignored here. The notice is renamed with a "Discount" prefix to match the window's
            // property names. For example, a change to PercentText is raised on the window as
            // "DiscountPercentText", and AmountText becomes "DiscountAmountText".
            if (e.PropertyName is nameof(DiscountWorkflow.AmountText) or nameof(DiscountWorkflow.PercentText) or nameof(DiscountWorkflow.TargetTotalText))
                OnPropertyChanged("Discount" + e.PropertyName);
        };

        // Method groups passed as delegates are not evaluated here, only when the monitor calls
        // them. The monitor can therefore be built before ConfigureBackendClients on the next
        // line, as long as nothing calls GetApiForSupport in between.
        telemetryMonitor = new WpfTelemetryMonitor(GetApiForSupport, GetCurrentScreenForSupport);
        this.ConfigureBackendClients();
        // RecordUserActivity is passed in, so every tracked UI action also counts as user activity
        // for the window.
        uiActionTelemetryCoordinator = new UiActionTelemetryCoordinator(GetApiForUiActionTelemetry, GetCurrentScreenForUiActionTelemetry, this.RecordUserActivity);
        // Each coordinator gets a Func that returns the API rather than the API object. A client
        // replaced later, for example after an environment switch, is therefore picked up on the
        // coordinator's next call. All of them share lifetime.Token, so one cancellation of that
        // source reaches every coordinator at once.
        financialCoordinator = new OrderFinancialCoordinator(GetApiForFinancialCoordinator, lifetime.Token);
        // Each coordinator has its own getter method rather than one shared GetApi delegate, so
        // each call site can be changed on its own.
        customerVehicleCoordinator = new CustomerVehiclePersistenceCoordinator(GetApiForCustomerVehicleCoordinator, lifetime.Token);
        nativeSyncCoordinator = new NativeSyncCoordinator(GetApiForNativeSyncCoordinator, lifetime.Token);
        storeShiftCoordinator = new StoreShiftExecutionCoordinator(GetApiForStoreShiftCoordinator, lifetime.Token);
        loginAttemptCoordinator = new LoginAttemptCoordinator(GetApiForLoginAttemptCoordinator, lifetime.Token);
        paymentSetupCoordinator = new PaymentSetupCoordinator(GetApiForPaymentSetupCoordinator, lifetime.Token);
        vehicleInvoiceCleanupCoordinator = new VehicleInvoiceCleanupCoordinator(GetApiForVehicleInvoiceCleanupCoordinator, lifetime.Token);
        // Pairs with cacheMaintenanceTimer, which CreateTimers builds later; the coordinator
        // exists before any tick can reach it.
        cacheMaintenanceCoordinator = new NativeCacheMaintenanceCoordinator(GetApiForCacheMaintenanceCoordinator, lifetime.Token);
        // Built on financialCoordinator instead of an API getter, so this line must stay after
        // that coordinator is assigned; moving it earlier would pass null.
        terminalPaymentCoordinator = new TerminalPaymentCoordinator(financialCoordinator, lifetime.Token);
        // The update coordinator drives the update UI entirely through callbacks: the screen, busy
        // state, modal check, footer text and state notifications. The focus callback is posted at
        // Input priority, so the first interactive control gets focus only after higher-priority
        // dispatcher work, including layout and render, has run. The last callback ends the whole
        // application through Application.Current.Shutdown.
        updateCoordinator = new NativeUpdateCoordinator(
            GetUpdateServiceForStartup,
            GetApiForStartup,
            localStore,
            lifetime.Token,
            UpdatePresentationScreen,
            GetCurrentScreenForStartup,
            GetIsBusyForStartup,
            this.IsModalOverlayActive,
            SetFooterRightForStartup,
            this.NotifyUpdateCoordinatorState,
            () => Dispatcher.BeginInvoke(DispatcherPriority.Input, () => KeyboardFocusController.FocusFirstInteractiveControl(this)),
            RunBusyForStartupAsync,
            GetAppVersionTextForStartup,
            () => Application.Current.Shutdown());
        // The workflow takes the version text computed above, the runtime environment name and the
        // deployment preview prefix. The support context and device id are taken as delegates, so
        // they are read when a release request is made rather than now.
        ReleaseInformationScreen = new ReleaseInformationWorkflow(
            GetApiForReleaseInformation,
            BootstrapController.DeploymentPreviewPrefix,
            BuildReleaseSupportContext,
            GetDeviceIdForSupportAsync,
            appVersionText,
            App.RuntimeProfile.EnvironmentName,
            lifetime.Token);
        // Subscribed right after construction, so the window hears every property change the
        // workflow raises from here on.
        ReleaseInformationScreen.PropertyChanged += this.ReleaseInformationScreen_PropertyChanged;

        // The picker list is filtered by the text typed above it; only vehicle choices pass.
        OneScreenCustomerVehicleChoicesView = CollectionViewSource.GetDefaultView(OneScreenCustomerVehicleChoices);
        // GetDefaultView returns the same view for every binding to this collection. Any
        // ItemsControl bound directly to OneScreenCustomerVehicleChoices therefore sees the filter
        // too. The predicate runs once per item whenever the view refreshes.
        OneScreenCustomerVehicleChoicesView.Filter = HandleOneScreenCustomerVehicleFilter;
        // Any add, remove or reset on the photo tiles runs the handler, including changes made
        // while an order is being loaded.
        OrderPhotoTiles.CollectionChanged += HandleOrderPhotosChanged;

        // Commands are created before timers and store-shift commands. Every command property must
        // exist before DataContext is set further down.
        CreateCommands();
        this.InitializeStoreShiftCommands();
        // CreateTimers reads api.ConnectionState for the sync interval, so the api field must
        // already be set when this runs.
        CreateTimers();
        // Station broadcast timers are configured separately from CreateTimers but, like those,
        // before any window event can fire.
        this.ConfigureStationBroadcastTimers();

        // The bindings read the window once it becomes their DataContext, so it is set only when
        // the commands and the workflows assigned above exist: the commands raise no change notice.
        DataContext = this;
        // Loaded fires once the window has been laid out, which is later than this constructor, so
        // the startup access shown from it always sees the finished window.
        Loaded += this.Window_Loaded;
        KeyDown += this.Window_KeyDown;
        // A keyboard-wedge VIN scan is recognised before the focused control handles its keys;
        // a key that the dedicated scanner claims is swallowed first. PageDown and PageUp reach the
        // pager here, before the card scroll viewer takes them.
        PreviewKeyDown += (_, e) => _ = BarcodeScannerController.TrySuppressForegroundKey(this, e) || this.TryHandleGlobalVinScannerKey(e) || this.TryHandlePageKey(e);
        // Touch and keyboard focus handlers are attached to the window as a whole, so they see
        // input and focus from every child element.
        PreviewTouchDown += this.Window_PreviewTouchDown;
        GotKeyboardFocus += this.Window_GotKeyboardFocus;
        LostKeyboardFocus += this.Window_LostKeyboardFocus;
        // Closed, not Closing, is used, so the handler runs only after the window has actually
        // closed and cannot cancel it.
        Closed += HandleWindowClosed;
        // The open order's elapsed time ticks only while the window is active.
        Activated += HandleActiveOrderElapsedTick;
        // Pairs with Activated above: the elapsed timer follows window activation in both
        // directions, so a window in the background does not tick.
        Deactivated += HandleActiveOrderElapsedTimerDisabled;

        // The splash shows the business name and logo cached by the last sign-in.
        this.ApplyCachedBusinessBranding();
        // ShowSplash comes after the cached branding is applied, so the first frame the user sees
        // already carries it.
        this.ShowSplash();
    }

    /// <summary>
    /// Each command runs the handler its name points to; the can-execute rules are the window's own
    /// Can* predicates, so the button state follows the same rule as the action.
    /// </summary>
    private void CreateCommands()
    {
        // Commands built with a single argument get no can-execute predicate here. Handlers named
        // Execute* take the command parameter themselves, as the card, staff and tech selections
        // do.
        CardCommand = new RelayCommand(ExecuteCardSelected);
        OilNormalWeatherCommand = new RelayCommand(ExecuteOilWeatherNormal, CanExecuteOilWeatherNormal);
        OilExtremeWeatherCommand = new RelayCommand(ExecuteOilWeatherExtreme, CanExecuteOilWeatherExtreme);
        // TrackUiAction runs the action under the given string tag, so the tag names the action in
        // telemetry. Back is enabled only while CanExecuteNavigateBack allows it.
        BackCommand = new RelayCommand(_ => TrackUiAction("back", this.NavigateBack), CanExecuteNavigateBack);
        // Home, settings, start-new and logout all share CanExecuteAuthenticatedNavigation, so
        // they enable and disable together with the signed-in state.
        HomeCommand = new RelayCommand(_ => TrackUiAction("home", this.ShowTechnicianMenu), CanExecuteAuthenticatedNavigation);
        // The async lambda awaits TrackUiActionAsync, so the tracked span covers the whole manual
        // sync rather than only its start.
        SyncCommand = new RelayCommand(async _ => await TrackUiActionAsync("sync-now", this.RunManualSyncAsync), CanExecuteManualSync);
        SupportCommand = new RelayCommand(ExecuteSupportCall, CanExecuteSupportCall);
        SettingsCommand = new RelayCommand(_ => TrackUiAction("settings", this.RequestSettingsAccess), CanExecuteAuthenticatedNavigation);
        PrimaryCommand = new RelayCommand(_ => TrackUiAction("primary", this.OnPrimary));
        CashEntrySaveCommand = new RelayCommand(async _ => await TrackUiActionAsync("cash-entry-save", this.SaveCashEntryAsync));
        CashEntryCancelCommand = new RelayCommand(_ => TrackUiAction("cash-entry-cancel", this.CloseCashEntry));
        LoginCommand = new RelayCommand(ExecuteLogin);
        StartNewCommand = new RelayCommand(async _ => await TrackUiActionAsync("start-new", this.ShowStartNewOverlayAsync), CanExecuteAuthenticatedNavigation);
        StartNewKeepCommand = new RelayCommand(async _ => await TrackUiActionAsync("start-new-keep", this.StartNewKeepAsync));
        StartNewDeleteCommand = new RelayCommand(async _ => await TrackUiActionAsync("start-new-delete", this.StartNewDeleteAsync));
        StartNewCancelCommand = new RelayCommand(_ => TrackUiAction("start-new-cancel", this.CloseStartNewOverlay));
        OpenOrderActionOpenCommand = new RelayCommand(async _ => await TrackUiActionAsync("open-order-action-open", this.OpenSelectedOpenOrderAsync));
        OpenOrderActionDeleteCommand = new RelayCommand(async _ => await TrackUiActionAsync("open-order-action-delete", this.DeleteSelectedOpenOrderAsync));
        OpenOrderActionCloseCommand = new RelayCommand(_ => TrackUiAction("open-order-action-close", this.CloseOpenOrderActionOverlay));
        PreviousOpenOrderCommand = new RelayCommand(ExecutePreviousOpenOrder, CanExecutePreviousOpenOrder);
        NextOpenOrderCommand = new RelayCommand(ExecuteNextOpenOrder, CanExecuteNextOpenOrder);
        // The lambda forwards the command parameter to CanOpenHeaderOrder, so the button's state
        // depends on which order it is bound to.
        HeaderOpenOrderCommand = new RelayCommand(ExecuteHeaderOpenOrder, parameter => this.CanOpenHeaderOrder(parameter));
        HeaderOpenDrawerCommand = new RelayCommand(async _ => await TrackUiActionAsync("header-open-drawer", this.OpenCashDrawerFromHeaderAsync), CanExecuteOpenCashDrawer);
        HeaderCustomStickerCommand = new RelayCommand(_ => TrackUiAction("header-custom-sticker", this.ShowCustomStickerOverlay), CanExecuteCustomSticker);
        StickerIntervalCommand = new RelayCommand(ExecuteStickerInterval);
        StickerPrintCommand = new RelayCommand(_ => TrackUiAction("sticker-print", this.PrintStickerWithSelectedInterval));
        StickerCancelCommand = new RelayCommand(ExecuteStickerCancel);
        CustomStickerPrintCommand = new RelayCommand(_ => TrackUiAction("custom-sticker-print", this.PrintCustomSticker));
        CustomStickerCancelCommand = new RelayCommand(_ => TrackUiAction("custom-sticker-cancel", this.CloseCustomStickerOverlay));
        PrintProfileSaveCommand = new RelayCommand(async _ => await TrackUiActionAsync("print-profile-save", this.SavePrintProfileAsync));
        // Closes the overlay first, then returns to the screen the print profile was opened from;
        // the return happens only after the overlay is gone.
        PrintProfileCancelCommand = new RelayCommand(_ => TrackUiAction("print-profile-cancel", () => { this.ClosePrintProfileOverlay(); this.ReturnFromPrintProfile(); }));
        PrintProfileTestCommand = new RelayCommand(async _ => await TrackUiActionAsync("print-profile-test", this.SaveAndTestPrintProfileAsync));
        OpenEnhancedStickerDesignerCommand = new RelayCommand(_ => TrackUiAction("sticker-designer-open", this.OpenEnhancedStickerDesigner));
        CloseEnhancedStickerDesignerCommand = new RelayCommand(_ => TrackUiAction("sticker-designer-close", this.CloseEnhancedStickerDesigner));
        SaveEnhancedStickerDesignerCommand = new RelayCommand(async _ => await TrackUiActionAsync("sticker-designer-save", this.SaveEnhancedStickerDesignerAsync));
        InsertStickerVariableCommand = new RelayCommand(ExecuteStickerTemplateVariable);
        ApplyStickerSelectionBoldCommand = new RelayCommand(_ => TrackUiAction("sticker-selection-bold", this.ApplyStickerSelectionBold));
        ApplyStickerSelectionSizeCommand = new RelayCommand(_ => TrackUiAction("sticker-selection-size", this.ApplyStickerSelectionSize));
        ApplyStickerSelectionCutCommand = new RelayCommand(_ => TrackUiAction("sticker-selection-cut", this.ApplyStickerSelectionCut));

        // Payment is gated by CanExecuteInvoicePayment and quote by CanExecuteInvoiceQuote.
        // Printing a quote additionally uses CanExecuteQuoteWithLines.
        PaymentCommand = new RelayCommand(async _ => await TrackUiActionAsync("payment", this.BeginPaymentAsync), CanExecuteInvoicePayment);
        QuoteCommand = new RelayCommand(async _ => await TrackUiActionAsync("quote", this.ExecuteInvoiceQuoteActionAsync), CanExecuteInvoiceQuote);
        PrintQuoteCommand = new RelayCommand(_ => TrackUiAction("print-quote", this.PrintCurrentQuote), CanExecuteQuoteWithLines);
        PaymentPadCommand = new RelayCommand(ExecutePaymentPad);
        // Fleet overlay commands carry no predicate, so they are always executable once the
        // overlay is shown.
        FleetOverlaySearchCommand = new RelayCommand(async _ => await TrackUiActionAsync("fleet-overlay-search", SearchFleetOverlayAsync));
        FleetOverlayCloseCommand = new RelayCommand(_ => TrackUiAction("fleet-overlay-close", CloseFleetSearchOverlay));
        ManualCardBrandOverlayCloseCommand = new RelayCommand(_ => TrackUiAction("manual-card-brand-close", CloseManualCardBrandOverlay));
        TerminalOverlayCloseCommand = new RelayCommand(_ => TrackUiAction("terminal-overlay-close", this.CloseTerminalSelectionOverlay));
        TerminalPaymentCancelCommand = new RelayCommand(async _ => await TrackUiActionAsync("terminal-payment-cancel", this.CancelActiveTerminalPaymentAsync));
        PrintErrorCloseCommand = new RelayCommand(_ => TrackUiAction("print-error-close", this.ClosePrintErrorOverlay));
        PrinterStatusCloseCommand = new RelayCommand(_ => TrackUiAction("printer-status-close", this.ClosePrinterStatusOverlay));
        CashierStaffCommand = new RelayCommand(ExecuteOrderCashierSelect);
        PitStaffCommand = new RelayCommand(ExecuteOrderPitSelect);
        OrderStaffContinueCommand = new RelayCommand(async _ => await TrackUiActionAsync("order-staff-continue", this.ContinueAfterOrderStaffAsync));
        OrderStaffCancelCommand = new RelayCommand(_ => TrackUiAction("order-staff-cancel", this.CloseOrderStaffOverlay));
        DiscountCommand = new RelayCommand(ExecuteDiscount, CanExecuteDiscount);
        CouponOrStickerCommand = new RelayCommand(_ => TrackUiAction("coupon-or-sticker", this.OpenCouponOrStickerAction));
        // Removing a discount has its own predicate, separate from CanExecuteDiscount, so the two
        // buttons can differ in state.
        RemoveDiscountCommand = new RelayCommand(async _ => await TrackUiActionAsync("remove-discount", this.RemoveDiscountAsync), CanExecuteRemoveDiscount);
        // Customer info, the vehicle action and one-screen customer info all use
        // CanExecuteOneScreenCustomerInfo.
        InvoiceCustomerInfoCommand = new RelayCommand(_ => TrackUiAction("invoice-customer-info", this.OpenInvoiceCustomerAction), CanExecuteOneScreenCustomerInfo);
        OneScreenVehicleCommand = new RelayCommand(async _ => await TrackUiActionAsync("one-screen-vehicle", this.OpenInvoiceVehicleActionAsync), CanExecuteOneScreenCustomerInfo);
        OneScreenStyleSyviDexCommand = new RelayCommand(async _ => await TrackUiActionAsync("one-screen-style-pitpro", this.SelectPitProOneScreenStyleAsync));
        OneScreenStyleAutoDataCommand = new RelayCommand(_ => TrackUiAction("one-screen-style-autodata", this.ShowAutoDataOneScreenPreview));
        OneScreenStyleCancelCommand = new RelayCommand(_ => TrackUiAction("one-screen-style-cancel", this.CloseOneScreenStyleOverlay));

        // The AutoData preview commands follow: back returns to settings, and each overlay inside
        // the preview has its own open, select, save and cancel commands.
        AutoDataPreviewBackCommand = new RelayCommand(_ => TrackUiAction("ad-preview-back", this.ShowSettings));
        AutoDataPreviewBayCommand = new RelayCommand(ExecuteAutoDataPreviewBay);
        AutoDataPreviewVehicleFinderCommand = new RelayCommand(_ => TrackUiAction("ad-preview-vehicle-finder", this.ShowAutoDataVehicleFinderOverlay));
        AutoDataPreviewVehicleSearchCommand = new RelayCommand(async _ => await TrackUiActionAsync("ad-preview-vehicle-search", this.SearchAutoDataPreviewVehiclesAsync));
        AutoDataPreviewServiceCommand = new RelayCommand(ExecuteAutoDataPreviewServiceAdd);
        AutoDataPreviewVehicleSelectCommand = new RelayCommand(ExecuteAutoDataPreviewVehicleSelect);
        AutoDataPreviewVehicleCancelCommand = new RelayCommand(_ => TrackUiAction("ad-preview-vehicle-cancel", this.CloseAutoDataVehicleFinderOverlay));
        AutoDataPreviewCustomerCommand = new RelayCommand(_ => TrackUiAction("ad-preview-customer", this.ShowAutoDataCustomerOverlay));
        AutoDataPreviewCustomerSearchCommand = new RelayCommand(async _ => await TrackUiActionAsync("ad-preview-customer-search", this.SearchAutoDataPreviewCustomersAsync));
        AutoDataPreviewCustomerSelectCommand = new RelayCommand(ExecuteAutoDataPreviewCustomerSelect);
        AutoDataPreviewCustomerAddCommand = new RelayCommand(_ => TrackUiAction("ad-preview-customer-add", this.StartNewAutoDataPreviewCustomerDraft));
        AutoDataPreviewCustomerWalkInCommand = new RelayCommand(_ => TrackUiAction("ad-preview-customer-walk-in", this.ClearAutoDataPreviewCustomerAndClose));
        AutoDataPreviewCustomerBackCommand = new RelayCommand(_ => TrackUiAction("ad-preview-customer-back", this.ShowAutoDataPreviewCustomerSearchStep));
        AutoDataPreviewCustomerSaveCommand = new RelayCommand(_ => TrackUiAction("ad-preview-customer-save", this.SaveAndCloseAutoDataCustomerOverlay));
        AutoDataPreviewCustomerCancelCommand = new RelayCommand(_ => TrackUiAction("ad-preview-customer-cancel", this.CloseAutoDataCustomerOverlay));
        AutoDataPreviewTechsCommand = new RelayCommand(async _ => await TrackUiActionAsync("ad-preview-techs", this.ShowAutoDataTechOverlayAsync));
        AutoDataPreviewUpperTechCommand = new RelayCommand(ExecuteAutoDataPreviewUpperTech);
        AutoDataPreviewLowerTechCommand = new RelayCommand(ExecuteAutoDataPreviewLowerTech);
        AutoDataPreviewTechClearCommand = new RelayCommand(_ => TrackUiAction("ad-preview-tech-clear", this.ClearAutoDataPreviewTechs));
        AutoDataPreviewTechDoneCommand = new RelayCommand(_ => TrackUiAction("ad-preview-tech-done", this.CloseAutoDataTechOverlay));
        AutoDataPreviewLineEditCommand = new RelayCommand(ExecuteAutoDataPreviewLineEdit);
        AutoDataPreviewLineManageCommand = new RelayCommand(ExecuteAutoDataPreviewLineManage);
        AutoDataPreviewLineSaveCommand = new RelayCommand(_ => TrackUiAction("ad-preview-line-save", this.SaveAutoDataPreviewLineOverlay));
        AutoDataPreviewLineDeleteCommand = new RelayCommand(_ => TrackUiAction("ad-preview-line-delete", this.DeleteAutoDataPreviewLineOverlay));
        AutoDataPreviewLineTaxableCommand = new RelayCommand(_ => TrackUiAction("ad-preview-line-taxable", this.ToggleAutoDataPreviewLineTaxable));
        AutoDataPreviewLineCancelCommand = new RelayCommand(_ => TrackUiAction("ad-preview-line-cancel", this.CloseAutoDataPreviewLineOverlay));
        // Discount mode and coupon mode have separate Execute handlers that take the command
        // parameter.
        AutoDataPreviewDiscountModeCommand = new RelayCommand(ExecuteAutoDataPreviewDiscountMode);
        AutoDataPreviewCouponModeCommand = new RelayCommand(ExecuteAutoDataPreviewCouponMode);
        AutoDataPreviewEnhancedSelectionsCommand = new RelayCommand(_ => TrackUiAction("ad-preview-enhanced-selections", this.ToggleAutoDataPreviewEnhancedSelections));
        AutoDataPreviewEnhancedServicesOpenCommand = new RelayCommand(_ => TrackUiAction("ad-preview-enhanced-services-open", this.ShowAutoDataEnhancedServicesOverlay));
        AutoDataPreviewEnhancedServicesCloseCommand = new RelayCommand(_ => TrackUiAction("ad-preview-enhanced-services-close", this.CloseAutoDataEnhancedServicesOverlay));
        AutoDataPreviewEnhancedServiceCommand = new RelayCommand(ExecuteAutoDataPreviewEnhancedServiceSelect);
        // Opening the payment overlay and completing payment are async and awaited through
        // TrackUiActionAsync; cancelling only closes the overlay.
        AutoDataPreviewPaymentCommand = new RelayCommand(async _ => await TrackUiActionAsync("ad-preview-payment", this.ShowAutoDataPaymentOverlayAsync));
        AutoDataPreviewPaymentMethodCommand = new RelayCommand(ExecuteAutoDataPreviewPaymentMethod);
        AutoDataPreviewPaymentPadCommand = new RelayCommand(ExecuteAutoDataPreviewPaymentPad);
        AutoDataPreviewPaymentCompleteCommand = new RelayCommand(async _ => await TrackUiActionAsync("ad-preview-payment-complete", this.CompleteAutoDataPreviewPaymentAsync));
        AutoDataPreviewPaymentCancelCommand = new RelayCommand(_ => TrackUiAction("ad-preview-payment-cancel", this.CloseAutoDataPaymentOverlay));

        // Vehicle info, plate and VIN share CanEditSelectedVehicleDetails, so they enable together
        // once a vehicle's details can be edited.
        OneScreenVehicleInfoCommand = new RelayCommand(_ => TrackUiAction("one-screen-vehicle-info", this.OpenOneScreenVehicleMileageAction), CanEditSelectedVehicleDetails);
        OneScreenVehiclePlateCommand = new RelayCommand(async _ => await TrackUiActionAsync("one-screen-vehicle-plate", this.OpenOneScreenVehiclePlateActionAsync), CanEditSelectedVehicleDetails);
        OneScreenVehicleIdentifierCommand = new RelayCommand(async _ => await TrackUiActionAsync("one-screen-vehicle-identifier", this.EditOneScreenVehicleIdentifierAsync), CanRemoveSelectedOneScreenVehicle);
        OneScreenVehicleVinCommand = new RelayCommand(_ => TrackUiAction("one-screen-vehicle-vin", this.OpenOneScreenVehicleVinAction), CanEditSelectedVehicleDetails);
        OneScreenCarfaxMileageReportingCommand = new RelayCommand(OpenSelectedVehicleDetailsEditor, CanSetSelectedVehicleCarfaxReporting);
        OneScreenVehicleIdentityCommand = new RelayCommand(_ => TrackUiAction("one-screen-vehicle-identity", this.OpenOneScreenVehicleIdentityAction), CanSelectVehicleForCurrentCustomer);
        OneScreenCustomerCommand = new RelayCommand(_ => TrackUiAction("one-screen-customer", this.OpenOneScreenCustomerSearchAction), CanUseAddCustomerConvenienceAction);
        OneScreenCustomerInfoCommand = new RelayCommand(_ => TrackUiAction("one-screen-customer-info", this.OpenOneScreenCustomerInfoAction), CanExecuteOneScreenCustomerInfo);
        OneScreenRewardsCommand = new RelayCommand(async _ => await TrackUiActionAsync("rewards-open", this.OpenRewardsAsync), CanShowRegularRewards);
        CloseRewardsCommand = new RelayCommand(_ => TrackUiAction("rewards-close", this.CloseRewards));
        // Enrol, apply and unapply rewards each have their own Can* predicate, so only the actions
        // valid for the selected customer light up.
        EnrollRewardCommand = new RelayCommand(EnrollSelectedRewardCustomer, CanEnrollSelectedRewardCustomer);
        ApplyRewardCommand = new RelayCommand(ApplySelectedRegularRewards, CanApplySelectedRegularRewards);
        UnapplyRewardCommand = new RelayCommand(RemoveSelectedRegularRewards, CanRemoveSelectedRegularRewards);
        RewardStatementPrintCommand = new RelayCommand(_ => TrackUiAction("reward-statement-print", this.PrintPendingRewardStatement));
        RewardStatementSkipCommand = new RelayCommand(_ => TrackUiAction("reward-statement-skip", this.CloseRewardStatementPrompt));
        OneScreenFleetAccountCommand = new RelayCommand(_ => TrackUiAction("one-screen-fleet-account", this.OpenOneScreenFleetSearchAction), CanUseAddVehicleConvenienceAction);
        OneScreenReuseLastServiceCommand = new RelayCommand(ReuseLastVehicleService, CanReuseLastVehicleService);
        // The odometer history opens only when CanShowPreviousOdometerLogMenu allows it; closing
        // is never gated.
        OneScreenOdometerHistoryCommand = new RelayCommand(_ => TrackUiAction("one-screen-odometer-history", this.OpenOneScreenOdometerHistory), CanShowPreviousOdometerLogMenu);
        CloseOneScreenOdometerHistoryCommand = new RelayCommand(_ => TrackUiAction("one-screen-odometer-history-close", this.CloseOneScreenOdometerHistory));
        OneScreenSaleDetailsCommand = new RelayCommand(_ => TrackUiAction("one-screen-sale-details", this.OpenOneScreenSaleDetails), CanOpenOneScreenSaleDetails);
        CloseOneScreenSaleDetailsCommand = new RelayCommand(_ => TrackUiAction("one-screen-sale-details-close", this.CloseOneScreenSaleDetails));
        CloseVehicleInsightsCommand = new RelayCommand(_ => TrackUiAction("vehicle-insights-close", this.CloseVehicleInsightsDrawer));
        OpenVehicleInsightsCommand = new RelayCommand(_ => TrackUiAction("vehicle-insights-open", this.OpenVehicleInsightsDrawer), CanOpenVehicleInsightsFromOneScreen);
        CloseCustomerInfoCommand = new RelayCommand(_ => TrackUiAction("customer-info-close", this.CloseInvoiceCustomerInfo));
        VehicleSpecsCommand = new RelayCommand(OpenVehicleSpecsFromOneScreen, CanOpenVehicleSpecsFromOneScreen);
        VehicleHistoryCommand = new RelayCommand(async _ => await TrackUiActionAsync("vehicle-history", this.ShowSelectedVehicleHistoryAsync), CanOpenSelectedVehicleReport);
        OpenManufacturerRecommendationsCommand = new RelayCommand(async _ => await TrackUiActionAsync("manufacturer-recommendations", this.OpenManufacturerRecommendationsAsync), CanOpenManufacturerRecommendations);
        CloseManufacturerRecommendationsCommand = new RelayCommand(_ => TrackUiAction("manufacturer-recommendations-close", this.CloseManufacturerRecommendations));
        VehicleVisitHistoryCommand = new RelayCommand(OpenVehicleVisitHistory, CanOpenVehicleVisitHistory);
        SpecHistoryBackCommand = new RelayCommand(_ => TrackUiAction("spec-history-back", this.ShowSpecHistoryOrders), CanShowSpecHistoryLineRows);
        SpecHistoryViewAllItemsCommand = new RelayCommand(_ => TrackUiAction("spec-history-all-items", this.ShowSpecHistoryAllItems), CanApplySpecHistoryLines);
        SpecHistoryFilterOrdersCommand = new RelayCommand(_ => TrackUiAction("spec-history-filter", this.ToggleSpecHistoryFilter), CanCopySpecHistoryLines);
        SpecHistoryClearFilterCommand = new RelayCommand(_ => TrackUiAction("spec-history-clear-filter", this.ClearSpecHistoryFilter), CanPrintSpecHistoryLines);
        // Showing a photo and viewing all order images share CanShowOrderPhoto. The view-all
        // command opens the first photo.
        OrderPhotoCommand = new RelayCommand(ShowOrderPhoto, CanShowOrderPhoto);
        CloseOrderPhotoOverlayCommand = new RelayCommand(_ => TrackUiAction("order-photo-close", this.CloseOrderPhotoOverlay));
        ViewOrderImagesCommand = new RelayCommand(_ => TrackUiAction("order-photos-view", this.OpenFirstOrderPhoto), CanShowOrderPhoto);
        CloseSpecCommand = new RelayCommand(_ => TrackUiAction("spec-close", this.CloseSpecModal));

        // Editing a line and opening invoice actions share CanEditInvoiceLine.
        InvoiceLineCommand = new RelayCommand(EditInvoiceLine, CanEditInvoiceLine);
        InvoiceEditPriceUnlockCommand = new RelayCommand(async _ => await TrackUiActionAsync("invoice-price-unlock", this.RequestInvoicePriceUnlockAsync), CanSaveEditedInvoiceLine);
        OpenInvoiceActionsCommand = new RelayCommand(_ => TrackUiAction("invoice-actions-open", this.OpenInvoiceActions), CanEditInvoiceLine);
        CloseInvoiceActionsCommand = new RelayCommand(_ => TrackUiAction("invoice-actions-close", this.CloseInvoiceActions));
        MakeInvoiceUntaxableCommand = new RelayCommand(ToggleActiveInvoiceTaxState, CanChangeInvoiceTaxState);
        // Clearing the invoice shares CanChangeInvoiceTaxState with the untaxable toggle above, so
        // both buttons enable and disable together.
        ClearInvoiceCommand = new RelayCommand(async _ => await TrackUiActionAsync("invoice-clear", this.ConfirmAndClearCurrentInvoiceAsync), CanChangeInvoiceTaxState);
        AllServicesCommand = new RelayCommand(async _ => await TrackUiActionAsync("all-services", this.ShowServiceSelectionAsync), CanOpenOilPricePage);
        SavePaidReceiptNotesCommand = new RelayCommand(async _ => await TrackUiActionAsync("paid-receipt-notes-save", this.SavePaidReceiptNotesAsync));
        SkipPaidReceiptNotesCommand = new RelayCommand(async _ => await TrackUiActionAsync("paid-receipt-notes-skip", this.ClosePaidReceiptNotesAsync));
        // The inspection marks have no predicate and take the part from the command parameter.
        InspectionAllGoodCommand = new RelayCommand(MarkAllGoodConfirmed);
        InspectionGoodCommand = new RelayCommand(MarkPartGood);
        InspectionAttentionCommand = new RelayCommand(MarkPartNeedsAttention);
        InspectionNotApplicableCommand = new RelayCommand(MarkPartNotApplicable);
        SendReceiptEmailCommand = new RelayCommand(async _ => await TrackUiActionAsync("receipt-email-send", this.SendReceiptEmailAsync), CanSendReceiptEmail);
        CancelReceiptEmailCommand = new RelayCommand(_ => TrackUiAction("receipt-email-cancel", this.CloseReceiptEmailOverlay));
        DismissReceiptEmailResultCommand = new RelayCommand(_ => TrackUiAction("receipt-email-result-close", this.CloseReceiptEmailResultOverlay));
        RemoteScreenshotApproveCommand = new RelayCommand(SendRemoteScreenshotApproveCommand, CanSendRemoteScreenshotDecision);
        RemoteScreenshotDenyCommand = new RelayCommand(SendRemoteScreenshotDenyCommand, CanSendRemoteScreenshotDecisionCommand);
        CloseOilResetCommand = new RelayCommand(_ => TrackUiAction("oil-reset-close", this.CloseOilResetOverlay));
        OpenPaidOilResetCommand = new RelayCommand(async _ => await TrackUiActionAsync("oil-reset-paid", this.ShowOilResetAsync));
        // The paid and vehicle oil reset commands both run ShowOilResetAsync. Only the vehicle
        // entry is gated, by CanReportUnitProblem.
        OpenVehicleOilResetCommand = new RelayCommand(async _ => await TrackUiActionAsync("oil-reset-vehicle", this.ShowOilResetAsync), CanReportUnitProblem);
        DismissPaidOilResetCommand = new RelayCommand(_ => TrackUiAction("oil-reset-paid-dismiss", this.DismissPaidOilResetPanel));
        SaveNotesCommand = new RelayCommand(async _ => await TrackUiActionAsync("vehicle-notes-save", this.SaveVehicleNoteAsync));
        CloseNotesCommand = new RelayCommand(_ => TrackUiAction("vehicle-notes-close", this.CloseVehicleNotesOverlay));
        Obd2PrintCommand = new RelayCommand(_ => TrackUiAction("obd2-print", this.PrintObd2Report), CanViewVehicleObd2Results);
        // The duplicate choice commands each call a handler directly, with no telemetry tag and no
        // predicate.
        ChoiceReplaceCommand = new RelayCommand(ChooseDuplicateReplace);
        ChoiceKeepBothCommand = new RelayCommand(ChooseDuplicateKeepBoth);
        ChoiceCancelCommand = new RelayCommand(CancelDuplicate);

        SettingsPinSubmitCommand = new RelayCommand(async _ => await TrackUiActionAsync("settings-pin-submit", this.SubmitManagerPinAsync));
        SettingsPinCancelCommand = new RelayCommand(_ => TrackUiAction("settings-pin-cancel", this.CloseSettingsPinOverlay));
        // The lambda passes this window to AuthenticationController.LogoutAsync, so logout acts on
        // this instance and its state.
        LogoutCommand = new RelayCommand(async _ => await TrackUiActionAsync("header-logout", () => AuthenticationController.LogoutAsync(this)), CanExecuteAuthenticatedNavigation);
        // Switching user and cancelling the staff switch share CanDismissStaffSwitchOverlay;
        // submitting the switch is never gated.
        SwitchUserCommand = new RelayCommand(SwitchUser, CanDismissStaffSwitchOverlay);
        StaffSwitchSubmitCommand = new RelayCommand(SubmitStaffSwitchOverlay);
        StaffSwitchCancelCommand = new RelayCommand(CancelStaffSwitchOverlay, CanDismissStaffSwitchOverlay);
        TimeClockPromptYesCommand = new RelayCommand(async _ => await TrackUiActionAsync("time-clock-prompt-yes", this.AcceptTimeClockPromptAsync));
        TimeClockPromptNoCommand = new RelayCommand(_ => TrackUiAction("time-clock-prompt-no", this.DismissTimeClockPrompt));
        ShowOpenOrdersFromEodCommand = new RelayCommand(async _ => await TrackUiActionAsync("eod-open-orders", this.ShowOpenOrdersFromEodAsync));
        CloseOpenOrdersAndShiftCommand = new RelayCommand(async _ => await TrackUiActionAsync("eod-close-open-orders", this.CloseOpenOrdersAndStoreShiftAsync));
        LoginBlockDismissCommand = new RelayCommand(_ => TrackUiAction("login-block-dismiss", this.CloseLoginBlockOverlay));
        FirstSetupTechPrimaryCommand = new RelayCommand(async _ => await TrackUiActionAsync("first-setup-tech-primary", this.FirstSetupTechPrimaryAsync));
        FirstSetupTechSecondaryCommand = new RelayCommand(_ => TrackUiAction("first-setup-tech-secondary", this.FirstSetupTechSecondary));
        QuitCommand = new RelayCommand(Quit);
        UpdateCommand = new RelayCommand(async _ => await TrackUiActionAsync("update", this.ShowOrPrepareUpdateAsync));
        // Running or retrying a prepared update is gated by CanContinueRequiredUpdate. Declining
        // for the session and postponing are not gated.
        UpdateReadyNowCommand = new RelayCommand(async _ => await TrackUiActionAsync("update-ready-now", this.RetryOrRunPreparedUpdateAsync), CanContinueRequiredUpdate);
        UpdateReadyNoCommand = new RelayCommand(_ => TrackUiAction("update-ready-no", this.DismissPreparedUpdateForSession));
        UpdateReadyPostponeCommand = new RelayCommand(async _ => await TrackUiActionAsync("update-ready-postpone", this.PostponePreparedUpdateAsync));
        UpdateStatusDismissCommand = new RelayCommand(_ => TrackUiAction("update-status-dismiss", this.CloseUpdateStatus));
        // Report range and reprint period handlers take the chosen range or period from the
        // command parameter.
        ReportRangeCommand = new RelayCommand(ChooseManagerReportRange);
        ReprintPeriodCommand = new RelayCommand(ChooseReprintPeriod);
        PrintManagerReportCommand = new RelayCommand(_ => TrackUiAction("print-manager-report", this.PrintManagerReport));
        ReportCostSettingsCommand = new RelayCommand(_ => TrackUiAction("report-cost-settings", this.ShowReportCostSettings));
        ReportCostSettingsSaveCommand = new RelayCommand(async _ => await TrackUiActionAsync("report-cost-settings-save", this.SaveReportCostSettingsAsync));
        ReportCostSettingsCancelCommand = new RelayCommand(_ => TrackUiAction("report-cost-settings-cancel", this.CloseReportCostSettings));
        ReportCustomRangeApplyCommand = new RelayCommand(async _ => await TrackUiActionAsync("report-custom-range-apply", ApplyReportCustomRangeAsync));
        ReportCustomRangeCancelCommand = new RelayCommand(_ => TrackUiAction("report-custom-range-cancel", CloseReportCustomRange));
        // Opens the workforce editor with an admin flag, which is true only when currentUserRole
        // is exactly "admin" under an ordinal, case-sensitive comparison. Focus then moves into
        // the editor overlay. The predicate lambda ignores its parameter and asks
        // CanManageWorkforce.
        WorkforceCreateCommand = new RelayCommand(_ => TrackUiAction("workforce-create-open", () => { WorkforceScreen.OpenCreate(currentUserRole == "admin"); this.FocusOpenedOverlay(WorkforceWorkspace.EditorOverlayRoot); }), _ => this.CanManageWorkforce());
        // PIN, status and create all share CanManageWorkforce; save and cancel inside the editor
        // are not gated.
        WorkforcePinCommand = new RelayCommand(ComputerAdminPinChanged, _ => this.CanManageWorkforce());
        WorkforceStatusCommand = new RelayCommand(ComputerAdminManagePersonnel, _ => this.CanManageWorkforce());
        WorkforceSaveCommand = new RelayCommand(async _ => await TrackUiActionAsync("workforce-save", this.SaveWorkforceEditorAsync));
        WorkforceCancelCommand = new RelayCommand(_ => TrackUiAction("workforce-cancel", this.CloseWorkforceEditor));
    }

    /// <summary>
    /// Creates every window timer with its Tick handler. The timers are started by the code that
    /// owns them (sign-in starts sync, subscription, cache maintenance and the midnight logout
    /// monitor; payment starts the terminal countdown; Loaded starts the update timer), so none is
    /// started here.
    /// </summary>
    private void CreateTimers()
    {
        // The sync interval is replaced after every run from the connection state; the first run
        // uses the same policy.
        syncTimer = NewTimer(BackgroundWorkPolicy.RecoveryInterval(api.ConnectionState, Environment.MachineName), HandleOfflineStatusTick);
        // Once started at sign-in, cache maintenance ticks every minute, and the coordinator built
        // in the constructor does the work.
        cacheMaintenanceTimer = NewTimer(TimeSpan.FromMinutes(1), HandleCacheMaintenanceTick);
        // Keyboard avoidance retries shortly after focus moves, once the touch keyboard has
        // appeared.
        keyboardAvoidanceTimer = NewTimer(TimeSpan.FromMilliseconds(250), HandleKeyboardAvoidanceRetry);
        // One blink phase per tick, at the offline-status blink interval.
        offlineStatusTimer = NewTimer(OrderRuntimePolicy.OfflineStatusBlinkInterval, HandleOfflineSyncTimer);
        // Feedback is refreshed every 30 seconds while the timer runs.
        feedbackRefreshTimer = NewTimer(TimeSpan.FromSeconds(30), HandleFeedbackRefreshTick);
        // The countdowns count one second per tick.
        remoteSupportCountdownTimer = NewTimer(TimeSpan.FromSeconds(1), HandleRemoteSupportCountdownTick);
        terminalPaymentCountdownTimer = NewTimer(TimeSpan.FromSeconds(1), HandleTerminalProcessingCountdownTick);
        // The coordinator itself decides on each tick whether an update check is due.
        updateTimer = NewTimer(TimeSpan.FromMinutes(1), HandleUpdateTimerTick);
        // The midnight check also refreshes the preview clock, which shows minutes.
        midnightLogoutTimer = NewTimer(TimeSpan.FromSeconds(30), HandleMidnightLogoutTimerTick);
        // The cached lock deadline is checked every minute; the server is asked at most every 15
        // minutes by the check itself.
        subscriptionEnforcementTimer = NewTimer(TimeSpan.FromMinutes(1), HandleSubscriptionCheckTick);
        // Written in seconds, but it is the same one-minute period as the update and subscription
        // timers.
        f1DailySummaryRefreshTimer = NewTimer(TimeSpan.FromSeconds(60), F1DailySummaryTimer_Tick);
        // The open order's elapsed time is shown in minutes.
        activeOrderElapsedTimer = NewTimer(TimeSpan.FromSeconds(30), OrderTimingTimer_Tick);
    }

    /// <summary>
    /// Every window timer comes from here, so all of them share the same priority and dispatcher. A
    /// new DispatcherTimer stays disabled until Start is called or IsEnabled is set, which is why
    /// no timer runs until its owner starts it.
    /// </summary>
    private DispatcherTimer NewTimer(TimeSpan interval, EventHandler tick)
    {
        // Bound to this window's Dispatcher, so every Tick runs on the UI thread and can touch
        // elements directly. Background priority is below Input and Render, so a busy UI delays
        // ticks and the interval acts as a minimum. A one-second countdown can therefore lag under
        // load.
        var timer = new DispatcherTimer(DispatcherPriority.Background, Dispatcher) { Interval = interval };
        // Exactly one handler per timer. Calling NewTimer again would create a second, separate
        // timer rather than rewire this one.
        timer.Tick += tick;
        // Returned stopped and owned by the caller's field; the caller decides when to start and
        // stop it.
        return timer;
    }
}
