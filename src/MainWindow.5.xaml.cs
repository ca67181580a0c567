using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Data;

namespace MelreVo;

public partial class MainWindow : Window, INotifyPropertyChanged
{
    internal Grid ShellRoot = new();
    internal TextBlock HeaderLogoMonogram = new();
    internal ToggleButton HeaderMoreToggle = new();
    internal Border WorkspaceSurface = new();
    internal Grid MainInteractionRoot = new();
    internal ColumnDefinition InvoiceRailColumn = new();
    internal TextBox VehicleLookupOdometerInput = new();
    internal Grid SharedWorkspaceLayer = new();
    internal CustomerConfirmationView CustomerConfirmationHost = new();
    internal WorkforceView WorkforceWorkspace = new();
    internal ColumnDefinition StickyOneScreenSaleColumn = new();
    internal ScrollViewer CardScrollViewer = new();
    internal ColumnDefinition BodyOneScreenSaleColumn = new();
    internal ItemsControl CardItemsControl = new();
    internal Border RemoteScreenshotConsentOverlayRoot = new();
    internal Border OneScreenStyleOverlayRoot = new();
    internal Button OneScreenStylePitProButton = new();
    internal Border AutoDataPreviewLegacyRoot = new();
    internal Border AutoDataPreviewRoot = new();
    internal Border AutoDataEnhancedServicesOverlayRoot = new();
    internal Border AutoDataLineOverlayRoot = new();
    internal Border AutoDataPaymentOverlayRoot = new();
    internal Border AutoDataTechOverlayRoot = new();
    internal Border AutoDataCustomerOverlayRoot = new();
    internal TextBox AutoDataPreviewCustomerSearchBox = new();
    internal TextBox AutoDataPreviewCustomerDraftNameBox = new();
    internal Border AutoDataVehicleFinderOverlayRoot = new();
    internal TextBox AutoDataPreviewVehicleSearchBox = new();
    internal TextBox AutoDataPreviewManualVinBox = new();
    internal Border FeedbackOverlayRoot = new();
    internal ScrollViewer FeedbackMessageScrollViewer = new();
    internal Border SyncConflictOverlayRoot = new();
    internal Border OpenOrderActionOverlayRoot = new();
    internal Button OpenOrderActionOpenButton = new();
    internal Border StartNewOverlayRoot = new();
    internal Border StickerIntervalOverlayRoot = new();
    internal TextBox StickerCustomMilesBox = new();
    internal Border CustomStickerOverlayRoot = new();
    internal Border PrintProfileOverlayRoot = new();
    internal Border EnhancedStickerDesignerOverlayRoot = new();
    internal TextBox StickerContentTemplateBox = new();
    internal Canvas EnhancedStickerPreviewText = new();
    internal Border StaffSwitchOverlayRoot = new();
    internal PasswordBox StaffSwitchPinPasswordBox = new();
    internal Border LoginBlockOverlayRoot = new();
    internal Border FirstSetupTechOverlayRoot = new();
    internal Border SettingsPinOverlayRoot = new();
    internal TextBox CashDrawerReasonTextBox = new();
    internal PasswordBox SettingsPinPasswordBox = new();
    internal Border PaymentOverlayRoot = new();
    internal Border OrderStaffOverlayRoot = new();
    internal Border FleetSearchOverlayRoot = new();
    internal Border ManualCardBrandOverlayRoot = new();
    internal Border TerminalSelectionOverlayRoot = new();
    internal Border TerminalProcessingOverlayRoot = new();
    internal Border PrintProcessingOverlayRoot = new();
    internal Border PrintErrorOverlayRoot = new();
    internal Border CustomerInfoOverlayRoot = new();
    internal Border SpecOverlayRoot = new();
    internal DataGrid SpecHistoryOrdersGrid = new();
    internal Border InvoiceEditOverlayRoot = new();
    internal TextBox InvoiceEditPriceBox = new();
    internal Border PaidReceiptNotesOverlayRoot = new();
    internal TextBox PaidRecommendationFilterBox = new();
    internal TextBox PaidReceiptNotesBox = new();
    internal Border ReceiptEmailOverlayRoot = new();
    internal Border ReceiptEmailResultOverlayRoot = new();
    internal Border ManufacturerRecommendationsOverlayRoot = new();
    internal Border OilResetOverlayRoot = new();
    internal Border NotesOverlayRoot = new();
    internal Border CreateProductOverlayRoot = new();
    internal TextBox CreateProductPartNumberBox = new();
    internal Border CreateCustomServiceEntryOverlayRoot = new();
    internal TextBox CreateCustomServiceEntryNameBox = new();
    internal PriceBookIconPickerView PriceBookIconPickerRoot = new();
    internal Border PricePromptOverlayRoot = new();
    internal TextBox PricePromptQtyBox = new();
    internal TextBox PricePromptUnitPriceBox = new();
    internal TextBox PricePromptBaseQtyBox = new();
    internal TextBox PricePromptBasePriceBox = new();
    internal TextBox PricePromptExtraPriceBox = new();
    internal TextBox PricePromptStockQuantityBox = new();
    internal Border InvoiceActionsOverlayRoot = new();
    internal Border CustomInvoiceItemOverlayRoot = new();
    internal TextBox CustomInvoiceItemNameBox = new();
    internal TextBox CustomInvoiceItemPriceBox = new();
    internal Border DiscountOpenOrdersVisualScrim = new();
    internal DiscountOverlayView DiscountOverlayRoot = new();
    internal Border ChoiceOverlayRoot = new();
    internal StoreShiftOverlayView StoreShiftOverlayRoot = new();
    internal Border TimeClockPromptOverlayRoot = new();
    internal CashEntryOverlayView CashEntryOverlayRoot = new();
    internal Border ReportCustomRangeOverlayRoot = new();
    internal Border ReportCostSettingsOverlayRoot = new();
    internal Border OrderAdjustmentOverlayRoot = new();
    internal ReleaseDetailsOverlayView ReleaseDetailsOverlayRoot = new();
    internal Border EodOpenOrdersOverlayRoot = new();
    internal UpdateStatusOverlayView UpdateStatusOverlayRoot = new();
    internal UpdateReadyOverlayView UpdateReadyOverlayRoot = new();
    internal EnvironmentSwitchOverlayView EnvironmentSwitchOverlayRoot = new();
    internal Border OneScreenOdometerOverlayRoot = new();
    internal TextBox OneScreenOdometerCompactBox = new();
    internal TextBox OneScreenOdometerBox = new();
    internal Border OneScreenOdometerHistoryOverlayRoot = new();
    internal Border OneScreenSaleDetailsOverlayRoot = new();
    internal Border OneScreenPlateOverlayRoot = new();
    internal ComboBox OneScreenPlateStateBox = new();
    internal TextBox OneScreenPlateBox = new();
    internal Border OneScreenVinOverlayRoot = new();
    internal TextBox OneScreenVinBox = new();
    internal Border RequiredDriveChoiceOverlayRoot = new();
    internal Button RequiredDriveChoiceCancelButton = new();
    internal Border RequiredEngineChoiceOverlayRoot = new();
    internal Border DriveChoiceOverlayRoot = new();
    internal Button DriveChoiceCancelButton = new();
    internal Button DriveChoiceNoButton = new();
    internal Button DriveChoiceYesButton = new();
    internal Border ManualOilCapacityOverlayRoot = new();
    internal TextBox ManualOilCapacityBox = new();
    internal Border ServiceCategorySettingsOverlayRoot = new();
    internal TextBox ServiceCategoryDisplayNameBox = new();
    internal Border OneScreenFleetOverlayRoot = new();
    internal Border OneScreenFleetDialog = new();
    internal TextBox OneScreenFleetSearchBox = new();
    internal TextBox OneScreenFleetCompanyNameBox = new();
    internal Border OneScreenCustomerOverlayRoot = new();
    internal Border OneScreenCustomerDialog = new();
    internal TextBox OneScreenCustomerSearchBox = new();
    internal TextBox OneScreenCustomerFirstNameBox = new();
    internal TextBox OneScreenCustomerPhoneBox = new();
    internal Border OneScreenCustomerVehicleOverlayRoot = new();
    internal Border OneScreenCustomerVehicleDialog = new();
    internal TextBox OneScreenCustomerVehicleFilterBox = new();
    internal Border OneScreenVehicleOverlayRoot = new();
    internal Border OneScreenVehicleDialog = new();
    internal TextBox OneScreenVehicleSearchBox = new();
    internal TextBox OneScreenManualVinBox = new();
    internal Button OneScreenManualDecodeButton = new();
    internal Border QuickSaleVehicleOverlayRoot = new();
    internal TextBox QuickSaleVehicleLookupInput = new();
    internal Border F1ServiceSummaryOverlayRoot = new();
    internal Button F1TransactionBreakdownCloseButton = new();
    internal FleetPaymentView FleetPaymentOverlayRoot = new();
    internal OrderPhotoOverlayView OrderPhotoOverlayRoot = new();
    internal RewardsOverlayView RewardsOverlayRoot = new();
    internal RewardStatementPromptOverlayView RewardStatementPromptOverlayRoot = new();
    internal Border VehicleFitmentLoadingOverlayRoot = new();
    internal BusyOverlayView BusyOverlayRoot = new();

    /// <summary>
    /// This must run only once. A second call would re-add the same field instances to new parents,
    /// and WPF throws InvalidOperationException when an element that already has a logical parent
    /// is added again. Every handler would also be attached twice.
    /// </summary>
    public void InitializeComponent()
    {
        ShellRoot.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        ShellRoot.RowDefinitions.Add(new RowDefinition());

        ShellRoot.Children.Add(CreateHeader());

        WorkspaceSurface.Child = CreateMainInteraction();
        Grid.SetRow(WorkspaceSurface, 1);
        ShellRoot.Children.Add(WorkspaceSurface);

        AddSupportOverlays();
        AddAutoDataOverlays();
        AddOrderAndStickerOverlays();
        AddStaffAndPaymentOverlays();
        AddInvoiceOverlays();
        AddShiftAndUpdateOverlays();
        AddOneScreenOverlays();
        AddSummaryAndStatusOverlays();

        Content = ShellRoot;
    }

    private UIElement CreateHeader()
    {
        var header = new StackPanel { Orientation = Orientation.Horizontal };

        // A Grid with no Background is only hit-tested where its children draw. Clicks therefore
        // land only on the rendered monogram text, not on the empty area of the logo.
        var logo = new Grid();
        logo.MouseLeftButtonDown += this.HeaderLogo_MouseLeftButtonDown;
        logo.Children.Add(HeaderLogoMonogram);
        header.Children.Add(logo);

        header.Children.Add(HeaderMoreToggle);
        return header;
    }

    private UIElement CreateMainInteraction()
    {
        MainInteractionRoot.ColumnDefinitions.Add(new ColumnDefinition());
        // InvoiceRailColumn is a field so its width can be set elsewhere. Nothing is placed in it
        // here, and the workspace occupies column 0.
        MainInteractionRoot.ColumnDefinitions.Add(InvoiceRailColumn);

        var workspace = new DockPanel();

        var lookupBar = new StackPanel { Orientation = Orientation.Horizontal };
        lookupBar.Children.Add(CreateButton(this.ServiceCategorySettings_Click));
        lookupBar.Children.Add(VehicleLookupOdometerInput);
        // Docking to the top and bottom must be set before SharedWorkspaceLayer is added, so that
        // the bars claim their space first.
        DockPanel.SetDock(lookupBar, Dock.Top);
        workspace.Children.Add(lookupBar);

        var footer = new StackPanel { Orientation = Orientation.Horizontal };
        footer.Children.Add(CreateButton(this.ShiftSummary_Click));
        footer.Children.Add(CreateButton(this.VersionDetails_Click));
        footer.Children.Add(CreateButton(FeedbackOpen_Click));
        footer.Children.Add(CreateButton(this.VersionDetails_Click));
        footer.Children.Add(CreateButton(FeedbackOpen_Click));
        footer.Children.Add(CreateButton(RemoteSupportStop_Click));
        DockPanel.SetDock(footer, Dock.Bottom);
        workspace.Children.Add(footer);

        // All three children share the Grid's single cell and overlap. The card area, added last,
        // draws on top unless the others are made visible over it or it is collapsed.
        SharedWorkspaceLayer.Children.Add(CustomerConfirmationHost);
        SharedWorkspaceLayer.Children.Add(WorkforceWorkspace);
        SharedWorkspaceLayer.Children.Add(CreateCardArea());
        AddWorkspaceViews();
        // A DockPanel lets its last child fill the remaining space, so SharedWorkspaceLayer has to
        // be added after the top and bottom bars.
        workspace.Children.Add(SharedWorkspaceLayer);

        MainInteractionRoot.Children.Add(workspace);
        return MainInteractionRoot;
    }

    private UIElement CreateCardArea()
    {
        var cardArea = new DockPanel();

        var stickyHeader = new Grid();
        stickyHeader.ColumnDefinitions.Add(new ColumnDefinition());
        // The column definitions are fields so that code can resize them later. The sticky header
        // and the body each get their own column, and each has its own button in column 1, so both
        // columns have to be changed together to keep them aligned.
        stickyHeader.ColumnDefinitions.Add(StickyOneScreenSaleColumn);
        var stickyOtherVehiclesButton = CreateButton(this.OneScreenOtherVehicles_Click);
        Grid.SetColumn(stickyOtherVehiclesButton, 1);
        stickyHeader.Children.Add(stickyOtherVehiclesButton);
        DockPanel.SetDock(stickyHeader, Dock.Top);
        cardArea.Children.Add(stickyHeader);

        var body = new Grid();
        body.ColumnDefinitions.Add(new ColumnDefinition());
        body.ColumnDefinitions.Add(BodyOneScreenSaleColumn);
        var bodyOtherVehiclesButton = CreateButton(this.OneScreenOtherVehicles_Click);
        Grid.SetColumn(bodyOtherVehiclesButton, 1);
        body.Children.Add(bodyOtherVehiclesButton);
        // The handler is attached before the control enters the tree, so the first layout pass
        // already raises SizeChanged into it.
        CardItemsControl.SizeChanged += this.CardItemsControl_SizeChanged;
        // With no Grid.SetColumn call this stays in column 0, beside the button in column 1.
        body.Children.Add(CardItemsControl);

        // Only the body scrolls. The sticky header is docked outside the ScrollViewer, so it stays
        // in view while the cards scroll.
        CardScrollViewer.Content = body;
        cardArea.Children.Add(CardScrollViewer);
        return cardArea;
    }

    /// <summary>
    /// The views that the screens show over the card area, each shown by its screen's Visibility
    /// property and bound to its workflow or to the window.
    /// </summary>
    private void AddWorkspaceViews()
    {
        // The banner and the open-order strip take a row of their own above the shared cell, so
        // they never cover the first row of cards.
        SharedWorkspaceLayer.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        SharedWorkspaceLayer.RowDefinitions.Add(new RowDefinition());
        foreach (UIElement child in SharedWorkspaceLayer.Children)
        {
            Grid.SetRow(child, 1);
        }

        var topBar = new StackPanel();
        topBar.Children.Add(ShownBy(BoundText(nameof(SubscriptionBannerText)), nameof(SubscriptionBannerVisibility)));
        topBar.Children.Add(ShownBy(new OpenOrdersStrip(), nameof(LegacyHeaderOperationsStripVisibility)));
        SharedWorkspaceLayer.Children.Add(topBar);

        // Inserted first so that it draws beneath everything else in the cell.
        var watermark = new Image { Opacity = 0.08, MaxWidth = 480, IsHitTestVisible = false };
        watermark.SetBinding(Image.SourceProperty, nameof(BusinessLogoSource));
        Grid.SetRow(watermark, 1);
        SharedWorkspaceLayer.Children.Insert(0, ShownBy(watermark, nameof(WorkspaceWatermarkVisibility)));

        // The confirmation forms sit at the bottom, below the cards that carry their Next and
        // Change actions.
        CustomerConfirmationHost.VerticalAlignment = VerticalAlignment.Bottom;
        Hosted(CustomerConfirmationHost, nameof(CustomerConfirmVisibility), nameof(CustomerFormScreen));
        ShownBy(WorkforceWorkspace, nameof(WorkforceVisibility));
        BoundSecret(WorkforceWorkspace.WorkforcePinBox, value => WorkforceScreen.Pin = value);
        BoundSecret(WorkforceWorkspace.WorkforceConfirmPinBox, value => WorkforceScreen.ConfirmPin = value);

        var securityForm = new SecurityFormView();
        BoundSecret(securityForm.CurrentSecretBox, value => CurrentPasswordText = value);
        BoundSecret(securityForm.NewSecretBox, value => NewPasswordText = value);
        BoundSecret(securityForm.ConfirmSecretBox, value => ConfirmPasswordText = value);

        var reports = new StackPanel();
        reports.Children.Add(OptionList(nameof(ReportRanges), nameof(ReportRangeCommand)));
        reports.Children.Add(BoundText($"{nameof(ReportScreen)}.{nameof(ReportWorkflow.StatusText)}"));
        reports.Children.Add(CommandButton("Print Report", nameof(PrintManagerReportCommand)));
        reports.Children.Add(ShownBy(CommandButton("Cost Settings", nameof(ReportCostSettingsCommand)), nameof(ReportCostSettingsAccessVisibility)));
        foreach (var rowsPath in new[] { nameof(ReportFinancialRows), nameof(ReportOperationalRows), nameof(ReportPaymentMethods) })
        {
            var rows = new DataGrid { IsReadOnly = true };
            rows.SetBinding(ItemsControl.ItemsSourceProperty, rowsPath);
            reports.Children.Add(rows);
        }

        var batchRows = new DataGrid { IsReadOnly = true };
        batchRows.SetBinding(ItemsControl.ItemsSourceProperty, nameof(DejavooBatchRows));
        var dejavooBatch = new StackPanel();
        foreach (var textPath in new[] { nameof(DejavooBatchTotalText), nameof(DejavooBatchTransactionCountText), nameof(DejavooBatchTerminalCountText), nameof(DejavooBatchRefreshedText) })
        {
            dejavooBatch.Children.Add(BoundText(textPath));
        }

        dejavooBatch.Children.Add(ShownBy(BoundText(nameof(DejavooBatchStatusText)), nameof(DejavooBatchStatusVisibility)));
        var batchEmpty = new StackPanel();
        batchEmpty.Children.Add(BoundText(nameof(DejavooBatchEmptyTitle)));
        batchEmpty.Children.Add(BoundText(nameof(DejavooBatchEmptyMessage)));
        dejavooBatch.Children.Add(ShownBy(batchEmpty, nameof(DejavooBatchEmptyVisibility)));
        dejavooBatch.Children.Add(batchRows);

        var obd2 = new StackPanel();
        foreach (var textPath in new[] { nameof(Obd2CodeText), nameof(Obd2SystemText), nameof(Obd2TitleText), nameof(Obd2DescriptionText), nameof(Obd2EstimateText), nameof(Obd2CausesText), nameof(Obd2SymptomsText), nameof(Obd2RelatedText) })
        {
            obd2.Children.Add(BoundText(textPath));
        }

        obd2.Children.Add(CommandButton("Print", nameof(Obd2PrintCommand)));

        // The price book directory: its status, its category actions and its rows, each running
        // the window's card command with the row's action.
        var priceBook = new StackPanel();
        priceBook.Children.Add(BoundText(nameof(PriceBookWorkspaceWorkflow.StatusText)));
        priceBook.Children.Add(ShownBy(BoundText(nameof(PriceBookWorkspaceWorkflow.EmptyTitle)), nameof(PriceBookWorkspaceWorkflow.EmptyVisibility)));
        foreach (var (actionPath, visibilityPath) in new[]
        {
            (nameof(PriceBookWorkspaceWorkflow.CreateCategoryAction), nameof(PriceBookWorkspaceWorkflow.RootActionVisibility)),
            (nameof(PriceBookWorkspaceWorkflow.EditCategoryAction), nameof(PriceBookWorkspaceWorkflow.CustomActionVisibility)),
            (nameof(PriceBookWorkspaceWorkflow.CreateSubcategoryAction), nameof(PriceBookWorkspaceWorkflow.CustomActionVisibility)),
            (nameof(PriceBookWorkspaceWorkflow.CreateItemAction), nameof(PriceBookWorkspaceWorkflow.CustomActionVisibility)),
        })
        {
            var action = ShownBy(new Button(), visibilityPath);
            action.SetBinding(ContentControl.ContentProperty, $"{actionPath}.{nameof(ActionCard.Title)}");
            action.SetBinding(ButtonBase.CommandProperty, new Binding(nameof(CardCommand)) { Source = this });
            action.SetBinding(ButtonBase.CommandParameterProperty, actionPath);
            priceBook.Children.Add(action);
        }

        var row = new FrameworkElementFactory(typeof(Button));
        row.SetBinding(ButtonBase.CommandProperty, new Binding(nameof(CardCommand)) { Source = this });
        row.SetBinding(ButtonBase.CommandParameterProperty, new Binding(nameof(PriceBookRow.Action)));
        var rowTexts = new FrameworkElementFactory(typeof(StackPanel));
        foreach (var path in new[] { $"{nameof(PriceBookRow.Action)}.{nameof(ActionCard.Title)}", nameof(PriceBookRow.SourceLabel), nameof(PriceBookRow.PriceText) })
        {
            var text = new FrameworkElementFactory(typeof(TextBlock));
            text.SetBinding(TextBlock.TextProperty, new Binding(path));
            rowTexts.AppendChild(text);
        }

        row.AppendChild(rowTexts);
        var priceBookRows = new ItemsControl { ItemTemplate = new DataTemplate { VisualTree = row } };
        priceBookRows.SetBinding(ItemsControl.ItemsSourceProperty, nameof(PriceBookWorkspaceWorkflow.Rows));
        priceBook.Children.Add(priceBookRows);

        // The finder's search buttons and Enter run the window's search through this.
        InvoiceFinderScreen.SearchRequested = this.SearchInvoiceFinderAsync;

        // Photos of a closed order show under whatever the history-detail screen draws above them.
        var orderPhotos = new OrderPhotosPanelView() { VerticalAlignment = VerticalAlignment.Bottom };

        foreach (var view in new UIElement[]
        {
            ShownBy(new SettingsWorkspaceView(), nameof(SettingsWorkspaceVisibility)),
            new ToolsWorkspaceView(),
            new ReprintWorkspaceView(),
            Hosted(new InvoiceFinderView(), nameof(InvoiceFinderVisibility), nameof(InvoiceFinderScreen)),
            Hosted(new SyncStatusView(), nameof(SyncStatusVisibility), nameof(SyncStatusScreen)),
            ShownBy(new TransactionsView(), nameof(TransactionLedgerVisibility)),
            Hosted(new ShiftsView(), nameof(ShiftsVisibility), nameof(ShiftsScreen)),
            Hosted(new EmployeeShiftDetailView(), nameof(EmployeeShiftDetailVisibility), nameof(EmployeeShiftDetailScreen)),
            Hosted(new ScrollViewer { Content = priceBook }, nameof(PriceBookDirectoryVisibility), nameof(PriceBookWorkspaceScreen)),
            Hosted(new PriceBookBulkPricingView(), nameof(PriceBookBulkVisibility), nameof(PriceBookBulkPricingScreen)),
            Hosted(new PriceBookOilPricingView(), nameof(PriceBookOilVisibility), nameof(PriceBookOilPricingScreen)),
            Hosted(new FleetAccountDirectoryView(), nameof(FleetAccountDirectoryVisibility), nameof(FleetAccountDirectoryScreen)),
            Hosted(new FleetAccountSummaryView(), nameof(FleetAccountSummaryVisibility), nameof(FleetAccountSummaryScreen)),
            Hosted(new FleetAccountWorkspaceView(), nameof(FleetAccountWorkspaceVisibility), nameof(FleetAccountWorkspaceScreen)),
            Hosted(new CustomerFormView(), nameof(CustomerFormVisibility), nameof(CustomerFormScreen)),
            ShownBy(new VehicleFormView(), nameof(VehicleFormVisibility)),
            ShownBy(new VehicleConfirmationView() { VerticalAlignment = VerticalAlignment.Bottom }, nameof(VehicleConfirmVisibility)),
            ShownBy(securityForm, nameof(PasswordFormVisibility)),
            ShownBy(new ScrollViewer { Content = reports }, nameof(ReportAnalyticsVisibility)),
            ShownBy(new ScrollViewer { Content = dejavooBatch }, nameof(DejavooBatchVisibility)),
            ShownBy(new ScrollViewer { Content = obd2 }, nameof(Obd2FormVisibility)),
            ShownBy(orderPhotos, nameof(OrderHistoryInlinePhotosVisibility)),
        })
        {
            Grid.SetRow(view, 1);
            SharedWorkspaceLayer.Children.Add(view);
        }
    }

    /// <summary>
    /// A view bound to one of the window's workflows: the DataContext is the workflow, so the
    /// Visibility binding names the window as its source.
    /// </summary>
    private T Hosted<T>(T view, string visibilityPath, string screenPath) where T : FrameworkElement
    {
        view.SetBinding(DataContextProperty, new Binding(screenPath) { Source = this });
        view.SetBinding(VisibilityProperty, new Binding(visibilityPath) { Source = this });
        return view;
    }

    /// <summary>
    /// Lists ReportRangeOptions as buttons showing their Label that run the window's command with
    /// their Key.
    /// </summary>
    private ItemsControl OptionList(string itemsPath, string commandPath)
    {
        var button = new FrameworkElementFactory(typeof(Button));
        button.SetBinding(ContentControl.ContentProperty, new Binding(nameof(ReportRangeOption.Label)));
        button.SetBinding(ButtonBase.CommandProperty, new Binding(commandPath) { Source = this });
        button.SetBinding(ButtonBase.CommandParameterProperty, new Binding(nameof(ReportRangeOption.Key)));
        var list = new ItemsControl
        {
            ItemTemplate = new DataTemplate { VisualTree = button },
            ItemsPanel = new ItemsPanelTemplate(new FrameworkElementFactory(typeof(WrapPanel))),
        };
        list.SetBinding(ItemsControl.ItemsSourceProperty, itemsPath);
        return list;
    }

    private void AddSupportOverlays()
    {
        AddOverlay(Overlay(RemoteScreenshotConsentOverlayRoot));
        AddOverlay(Overlay(OneScreenStyleOverlayRoot, OneScreenStylePitProButton));
    }

    private void AddAutoDataOverlays()
    {
        AddOverlay(Overlay(AutoDataPreviewLegacyRoot));

        // The nested overlays live inside AutoDataPreviewRoot's StackPanel rather than in
        // ShellRoot. They are stacked vertically within it, not layered over the window, and they
        // only show while AutoDataPreviewRoot is visible.
        AddOverlay(Overlay(AutoDataPreviewRoot,
            CreateComboBox(this.AutoDataPreviewVoidDropDown_SelectionChanged),
            Overlay(AutoDataEnhancedServicesOverlayRoot),
            Overlay(AutoDataLineOverlayRoot),
            Overlay(AutoDataPaymentOverlayRoot),
            Overlay(AutoDataTechOverlayRoot),
            Overlay(AutoDataCustomerOverlayRoot,
                AutoDataPreviewCustomerSearchBox,
                AutoDataPreviewCustomerDraftNameBox),
            Overlay(AutoDataVehicleFinderOverlayRoot,
                AutoDataPreviewVehicleSearchBox,
                CreateButton(this.AutoDataPreviewVehicleShowManual_Click),
                AutoDataPreviewManualVinBox,
                CreateButton(this.AutoDataPreviewVehicleDecodeVin_Click),
                CreateVehicleSelectors(),
                CreateButton(this.AutoDataPreviewVehicleShowSearch_Click),
                CreateButton(this.AutoDataPreviewVehicleUseManual_Click))));

        var feedbackThreads = new ListBox();
        feedbackThreads.SelectionChanged += FeedbackThreadSelectionChanged;
        AddOverlay(Overlay(FeedbackOverlayRoot,
            CreateButton(FeedbackRefresh_Click),
            CreateButton(FeedbackCancel_Click),
            CreateButton(FeedbackNewThread_Click),
            CreateButton(RemoteSupportRequest_Click),
            CreateButton(RemoteSupportStop_Click),
            feedbackThreads,
            FeedbackMessageScrollViewer,
            CreateButton(FeedbackSubmit_Click)));

        AddOverlay(Overlay(SyncConflictOverlayRoot,
            CreateButton(this.SyncConflictCancel_Click),
            CreateButton(SyncConflictDiscard_Click),
            CreateButton(SyncConflictRetry_Click)));
    }

    private void AddOrderAndStickerOverlays()
    {
        AddOverlay(Overlay(OpenOrderActionOverlayRoot, OpenOrderActionOpenButton));
        AddOverlay(Overlay(StartNewOverlayRoot));
        AddOverlay(Overlay(StickerIntervalOverlayRoot, StickerCustomMilesBox));
        AddOverlay(Overlay(CustomStickerOverlayRoot));
        AddOverlay(Overlay(PrintProfileOverlayRoot));
        AddOverlay(Overlay(EnhancedStickerDesignerOverlayRoot,
            StickerContentTemplateBox,
            EnhancedStickerPreviewText));
    }

    private void AddStaffAndPaymentOverlays()
    {
        AddOverlay(Overlay(StaffSwitchOverlayRoot, StaffSwitchPinPasswordBox));
        AddOverlay(Overlay(LoginBlockOverlayRoot));
        AddOverlay(Overlay(FirstSetupTechOverlayRoot));
        AddOverlay(Overlay(SettingsPinOverlayRoot, CashDrawerReasonTextBox, SettingsPinPasswordBox));
        AddOverlay(Overlay(PaymentOverlayRoot));
        AddOverlay(Overlay(OrderStaffOverlayRoot));
        AddOverlay(Overlay(FleetSearchOverlayRoot));
        AddOverlay(Overlay(ManualCardBrandOverlayRoot));
        AddOverlay(Overlay(TerminalSelectionOverlayRoot));
        AddOverlay(Overlay(TerminalProcessingOverlayRoot));
        AddOverlay(Overlay(PrintProcessingOverlayRoot));
        AddOverlay(Overlay(PrintErrorOverlayRoot));
        AddOverlay(Overlay(CustomerInfoOverlayRoot));

        // The double-click handler goes on the grid as a whole, so it also fires for clicks on
        // headers or empty space, not only on rows.
        SpecHistoryOrdersGrid.MouseDoubleClick += this.SpecHistoryOrdersGrid_MouseDoubleClick;
        AddOverlay(Overlay(SpecOverlayRoot, SpecHistoryOrdersGrid));
    }

    private void AddInvoiceOverlays()
    {
        AddOverlay(Overlay(InvoiceEditOverlayRoot,
            InvoiceEditPriceBox,
            CreateButton(this.InvoiceEditCancel_Click),
            CreateButton(this.InvoiceEditDelete_Click),
            CreateButton(this.InvoiceEditSave_Click)));

        AddOverlay(Overlay(PaidReceiptNotesOverlayRoot, PaidRecommendationFilterBox, PaidReceiptNotesBox));
        AddOverlay(Overlay(ReceiptEmailOverlayRoot));
        AddOverlay(Overlay(ReceiptEmailResultOverlayRoot));
        AddOverlay(Overlay(ManufacturerRecommendationsOverlayRoot));
        AddOverlay(Overlay(OilResetOverlayRoot));
        AddOverlay(Overlay(NotesOverlayRoot));

        AddOverlay(Overlay(CreateProductOverlayRoot,
            CreateProductPartNumberBox,
            CreateButton(this.CreateProductCancel_Click),
            CreateButton(this.CreateProductSave_Click)));

        AddOverlay(Overlay(CreateCustomServiceEntryOverlayRoot,
            CreateButton(OpenPriceBookIconPicker_Click),
            CreateCustomServiceEntryNameBox,
            CreateButton(this.CreateCustomServiceEntryCancel_Click),
            CreateButton(this.CreateCustomServiceEntrySave_Click)));

        // The picker view is added directly, so it spans both rows like the other overlays and
        // draws above every overlay added before it.
        AddOverlay(PriceBookIconPickerRoot);

        AddOverlay(Overlay(PricePromptOverlayRoot,
            CreateButton(this.PricePromptMetric_Click),
            CreateButton(this.PricePromptStraight_Click),
            PricePromptQtyBox,
            PricePromptUnitPriceBox,
            PricePromptBaseQtyBox,
            PricePromptBasePriceBox,
            PricePromptExtraPriceBox,
            PricePromptStockQuantityBox,
            CreateButton(this.PricePromptCancel_Click),
            CreateButton(this.PricePromptSave_Click)));

        AddOverlay(Overlay(InvoiceActionsOverlayRoot));

        AddOverlay(Overlay(CustomInvoiceItemOverlayRoot,
            CustomInvoiceItemNameBox,
            CustomInvoiceItemPriceBox,
            CreateButton(this.CustomInvoiceItemCancel_Click),
            CreateButton(this.CustomInvoiceItemSave_Click)));
    }

    private void AddShiftAndUpdateOverlays()
    {
        // The scrim is added before DiscountOverlayRoot so that it draws beneath the discount
        // view.
        AddOverlay(Overlay(DiscountOpenOrdersVisualScrim));
        // Custom overlay views are added without Overlay(), so they keep whatever initial
        // Visibility they set for themselves and are not wrapped in a Border.
        AddOverlay(DiscountOverlayRoot);
        AddOverlay(Overlay(ChoiceOverlayRoot));
        AddOverlay(StoreShiftOverlayRoot);
        AddOverlay(Overlay(TimeClockPromptOverlayRoot));
        AddOverlay(CashEntryOverlayRoot);
        AddOverlay(Overlay(ReportCustomRangeOverlayRoot));
        AddOverlay(Overlay(ReportCostSettingsOverlayRoot));

        AddOverlay(Overlay(OrderAdjustmentOverlayRoot,
            CreateButton(this.OrderAdjustmentCancel_Click),
            CreateButton(this.OrderAdjustmentSubmit_Click)));

        AddOverlay(ReleaseDetailsOverlayRoot);
        AddOverlay(Overlay(EodOpenOrdersOverlayRoot));
        AddOverlay(UpdateStatusOverlayRoot);
        AddOverlay(UpdateReadyOverlayRoot);
        AddOverlay(EnvironmentSwitchOverlayRoot);
    }

    private void AddOneScreenOverlays()
    {
        AddOverlay(Overlay(OneScreenOdometerOverlayRoot,
            OneScreenOdometerCompactBox,
            CreateButton(this.OneScreenOdometerCancel_Click),
            CreateButton(this.OneScreenOdometerContinue_Click),
            OneScreenOdometerBox,
            CreateButton(OneScreenOdometerPreviousPage_Click),
            CreateButton(OneScreenOdometerNextPage_Click),
            CreateButton(this.OneScreenOdometerCancel_Click),
            CreateButton(this.OneScreenOdometerContinue_Click)));

        AddOverlay(Overlay(OneScreenOdometerHistoryOverlayRoot));
        AddOverlay(Overlay(OneScreenSaleDetailsOverlayRoot));

        AddOverlay(Overlay(OneScreenPlateOverlayRoot,
            OneScreenPlateStateBox,
            OneScreenPlateBox,
            CreateButton(this.OneScreenPlateCancel_Click),
            CreateButton(this.OneScreenPlateSave_Click)));

        // Preview events tunnel, so handlers on the Border receive text input and key presses from
        // OneScreenVinBox and the buttons before those elements do. Marking an event handled here
        // stops it from reaching the box.
        OneScreenVinOverlayRoot.PreviewTextInput += this.OneScreenVinOverlay_PreviewTextInput;
        OneScreenVinOverlayRoot.PreviewKeyDown += this.OneScreenVinOverlay_PreviewKeyDown;
        AddOverlay(Overlay(OneScreenVinOverlayRoot,
            OneScreenVinBox,
            CreateButton(this.OneScreenVinCancel_Click),
            CreateButton(this.OneScreenVinSave_Click)));

        // WithClick is used for buttons held in fields so that other code can reach the same
        // instance, for example to enable it or move focus to it. CreateButton's buttons are
        // anonymous.
        AddOverlay(Overlay(RequiredDriveChoiceOverlayRoot,
            WithClick(RequiredDriveChoiceCancelButton, this.RequiredDriveChoiceCancel_Click)));

        AddOverlay(Overlay(RequiredEngineChoiceOverlayRoot,
            CreateButton(this.RequiredEngineChoiceCancel_Click)));

        AddOverlay(Overlay(DriveChoiceOverlayRoot,
            WithClick(DriveChoiceCancelButton, this.DriveChoiceCancel_Click),
            WithClick(DriveChoiceNoButton, this.DriveChoiceNo_Click),
            WithClick(DriveChoiceYesButton, this.DriveChoiceYes_Click)));

        AddOverlay(Overlay(ManualOilCapacityOverlayRoot,
            ManualOilCapacityBox,
            CreateButton(this.ManualOilCapacityCancel_Click),
            CreateButton(this.ManualOilCapacityContinue_Click)));

        AddOverlay(Overlay(ServiceCategorySettingsOverlayRoot,
            ServiceCategoryDisplayNameBox,
            CreateButton(this.ServiceCategorySettingsCancel_Click),
            CreateButton(this.ServiceCategorySettingsSave_Click)));

        AddOverlay(Overlay(OneScreenFleetOverlayRoot,
            Fill(OneScreenFleetDialog,
                CreateButton(this.OneScreenFleetClose_Click),
                OneScreenFleetSearchBox,
                CreateButton(this.OneScreenFleetSearch_Click),
                CreateButton(this.OneScreenFleetShowAdd_Click),
                CreateButton(this.OneScreenFleetUse_Click),
                OneScreenFleetCompanyNameBox,
                CreateButton(this.OneScreenFleetShowSearch_Click),
                CreateButton(this.OneScreenFleetSave_Click))));

        AddOverlay(Overlay(OneScreenCustomerOverlayRoot,
            Fill(OneScreenCustomerDialog,
                CreateButton(this.OneScreenCustomerClose_Click),
                OneScreenCustomerSearchBox,
                CreateButton(this.OneScreenCustomerSearch_Click),
                CreateButton(this.OneScreenCustomerShowAdd_Click),
                CreateButton(this.OneScreenCustomerUse_Click),
                OneScreenCustomerFirstNameBox,
                OneScreenCustomerPhoneBox,
                CreateButton(this.OneScreenCustomerShowSearch_Click),
                CreateButton(this.OneScreenCustomerAdd_Click))));

        AddOverlay(Overlay(OneScreenCustomerVehicleOverlayRoot,
            Fill(OneScreenCustomerVehicleDialog,
                CreateButton(this.OneScreenCustomerVehicleClose_Click),
                OneScreenCustomerVehicleFilterBox,
                CreateButton(this.OneScreenCustomerVehicleViewMore_Click),
                CreateButton(this.OneScreenCustomerVehicleChooseAnother_Click),
                CreateButton(this.OneScreenCustomerVehicleUse_Click))));

        AddOverlay(Overlay(OneScreenVehicleOverlayRoot,
            Fill(OneScreenVehicleDialog,
                CreateButton(this.OneScreenVehicleClose_Click),
                OneScreenVehicleSearchBox,
                CreateButton(this.OneScreenVehicleSearch_Click),
                CreateButton(this.OneScreenVehicleShowManual_Click),
                CreateButton(this.OneScreenVehicleUse_Click),
                OneScreenManualVinBox,
                WithClick(OneScreenManualDecodeButton, this.OneScreenVehicleDecodeVin_Click),
                CreateVehicleSelectors(),
                CreateButton(this.OneScreenVehicleShowSearch_Click),
                CreateButton(this.OneScreenVehicleUseManual_Click))));

        AddOverlay(Overlay(QuickSaleVehicleOverlayRoot,
            QuickSaleVehicleLookupInput,
            CreateButton(this.QuickSaleWithoutVehicle_Click),
            CreateButton(this.OneScreenManualVehicle_Click),
            CreateButton(this.QuickSaleVehicleSearch_Click)));
    }

    private void AddSummaryAndStatusOverlays()
    {
        AddOverlay(Overlay(F1ServiceSummaryOverlayRoot,
            CreateButton(this.F1ServiceSummaryPrint_Click),
            CreateButton(this.F1ServiceSummaryClose_Click),
            CreateButton(this.F1SalesBreakdown_Click),
            CreateButton(this.F1TotalTransactionsBreakdown_Click),
            WithClick(F1TransactionBreakdownCloseButton, this.F1TransactionBreakdownClose_Click),
            CreateButton(this.F1TransactionBreakdownClose_Click)));

        AddOverlay(FleetPaymentOverlayRoot);
        AddOverlay(OrderPhotoOverlayRoot);
        AddOverlay(RewardsOverlayRoot);
        AddOverlay(RewardStatementPromptOverlayRoot);

        // This Border is not kept in a field, so it can only be reached by walking ShellRoot's
        // children or from its own buttons' handlers.
        AddOverlay(Overlay(new Border(),
            CreateButton(BarcodeScannerOverlayClose_Click),
            CreateButton(BarcodeScannerOverlayClose_Click)));

        AddOverlay(Overlay(VehicleFitmentLoadingOverlayRoot));
        AddOverlay(BusyOverlayRoot);
    }

    /// <summary>
    /// This builds new combo boxes on every call. Both the AutoData vehicle finder and the
    /// one-screen vehicle dialog call it, and one element cannot sit in two panels. Both sets share
    /// the OneScreenVehicle*_Changed handlers, so those handlers see events from either set.
    /// </summary>
    private StackPanel CreateVehicleSelectors()
    {
        var selectors = new StackPanel();
        selectors.Children.Add(CreateComboBox(this.OneScreenVehicleYear_Changed));
        selectors.Children.Add(CreateComboBox(this.OneScreenVehicleMake_Changed));
        selectors.Children.Add(CreateComboBox(this.OneScreenVehicleModel_Changed));
        selectors.Children.Add(CreateComboBox(this.OneScreenVehicleEngine_Changed));
        return selectors;
    }

    private void AddOverlay(UIElement overlay)
    {
        // Spanning both rows lets each overlay cover the header as well as the workspace. Grid
        // children with equal ZIndex draw in the order they were added, so the order of the
        // Add*Overlays calls is the stacking order. BusyOverlayRoot, added last, sits above
        // everything.
        Grid.SetRowSpan(overlay, 2);
        ShellRoot.Children.Add(overlay);
    }

    /// <summary>
    /// Overlays start collapsed, so they take no space and no input until code sets them Visible.
    /// An overlay nested inside another one is collapsed as well and needs its own Visibility
    /// change besides its parent's.
    /// </summary>
    private static Border Overlay(Border overlay, params UIElement[] content)
    {
        Fill(overlay, content);
        overlay.Visibility = Visibility.Collapsed;
        return overlay;
    }

    /// <summary>
    /// This replaces border.Child with a new StackPanel, so any existing child of the border is
    /// dropped. Each element in content must not already have a parent, or the Add below throws.
    /// </summary>
    private static Border Fill(Border border, params UIElement[] content)
    {
        var body = new StackPanel();
        foreach (var element in content)
        {
            body.Children.Add(element);
        }

        border.Child = body;
        return border;
    }

    /// <summary>
    /// Each call creates a new button that is reachable only through its handler's sender argument.
    /// </summary>
    private static Button CreateButton(RoutedEventHandler handler)
    {
        return WithClick(new Button(), handler);
    }

    private static Button WithClick(Button button, RoutedEventHandler handler)
    {
        button.Click += handler;
        return button;
    }

    /// <summary>
    /// SelectionChanged is attached before any items exist, so the handler must cope with an empty
    /// control and a null selection.
    /// </summary>
    private static ComboBox CreateComboBox(SelectionChangedEventHandler handler)
    {
        var comboBox = new ComboBox();
        comboBox.SelectionChanged += handler;
        return comboBox;
    }

    /// <summary>
    /// A text that follows a property of the DataContext (the window, unless the element sits in
    /// a view bound to a workflow).
    /// </summary>
    private static TextBlock BoundText(string path)
    {
        var text = new TextBlock { TextWrapping = TextWrapping.Wrap };
        text.SetBinding(TextBlock.TextProperty, path);
        return text;
    }

    /// <summary>
    /// Each keystroke is written to the property that the submit reads, so a command run by Enter
    /// sees the text just typed.
    /// </summary>
    private static TextBox BoundInput(TextBox box, string path)
    {
        box.SetBinding(TextBox.TextProperty, new Binding(path) { Mode = BindingMode.TwoWay, UpdateSourceTrigger = UpdateSourceTrigger.PropertyChanged });
        return box;
    }

    private static TextBox BoundInput(string path) => BoundInput(new TextBox(), path);

    /// <summary>
    /// Password is not a dependency property, so each change is copied into the property that the
    /// handler reads.
    /// </summary>
    private static PasswordBox BoundSecret(PasswordBox box, Action<string> setValue)
    {
        box.PasswordChanged += (_, _) => setValue(box.Password);
        return box;
    }

    /// <summary>
    /// A labelled button bound to a command of the DataContext; its CanExecute enables it.
    /// </summary>
    private static Button CommandButton(string label, string commandPath, object? parameter = null)
    {
        var button = new Button { Content = label, CommandParameter = parameter };
        button.SetBinding(ButtonBase.CommandProperty, commandPath);
        return button;
    }

    private static Button Labelled(string label, Button button)
    {
        button.Content = label;
        return button;
    }

    /// <summary>
    /// The binding replaces whatever Visibility the element had, Overlay()'s Collapsed included.
    /// </summary>
    private static T ShownBy<T>(T element, string visibilityPath) where T : UIElement
    {
        BindingOperations.SetBinding(element, UIElement.VisibilityProperty, new Binding(visibilityPath));
        return element;
    }

    /// <summary>
    /// Lists ActionCards from a collection of the DataContext: each card is a button showing its
    /// Title, Subtitle and Meta that runs the window's command with the card as parameter.
    /// </summary>
    private ItemsControl CardList(ItemsControl list, string itemsPath, string commandPath)
    {
        var button = new FrameworkElementFactory(typeof(Button));
        button.SetBinding(ButtonBase.CommandProperty, new Binding(commandPath) { Source = this });
        button.SetBinding(ButtonBase.CommandParameterProperty, new Binding());
        button.SetBinding(UIElement.IsEnabledProperty, new Binding(nameof(ActionCard.Enabled)));
        button.SetBinding(UIElement.VisibilityProperty, new Binding(nameof(ActionCard.CardVisibility)));
        var texts = new FrameworkElementFactory(typeof(StackPanel));
        foreach (var path in new[] { nameof(ActionCard.Title), nameof(ActionCard.Subtitle), nameof(ActionCard.Meta) })
        {
            var text = new FrameworkElementFactory(typeof(TextBlock));
            text.SetBinding(TextBlock.TextProperty, new Binding(path));
            texts.AppendChild(text);
        }

        button.AppendChild(texts);
        list.ItemTemplate = new DataTemplate { VisualTree = button };
        list.ItemsPanel = new ItemsPanelTemplate(new FrameworkElementFactory(typeof(WrapPanel)));
        list.SetBinding(ItemsControl.ItemsSourceProperty, itemsPath);
        return list;
    }

    private ItemsControl CardList(string itemsPath, string commandPath) => CardList(new ItemsControl(), itemsPath, commandPath);
}
