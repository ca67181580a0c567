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
        AddOverlay(ShownBy(Overlay(DiscountOpenOrdersVisualScrim), nameof(DiscountOverlayVisibility)));
        // Custom overlay views are added without Overlay(), so they keep whatever initial
        // Visibility they set for themselves and are not wrapped in a Border.
        AddOverlay(DiscountOverlayRoot);
        AddOverlay(ShownBy(Overlay(ChoiceOverlayRoot,
            BoundText(nameof(ChoiceEyebrow)),
            BoundText(nameof(ChoiceTitle)),
            BoundText(nameof(ChoiceSubtitle)),
            BoundText(nameof(ChoiceExistingText)),
            BoundText(nameof(ChoiceNewText)),
            CommandButton("Replace", nameof(ChoiceReplaceCommand)),
            CommandButton("Keep Both", nameof(ChoiceKeepBothCommand)),
            CommandButton("Cancel", nameof(ChoiceCancelCommand))), nameof(ChoiceOverlayVisibility)));
        AddOverlay(StoreShiftOverlayRoot);
        AddOverlay(ShownBy(Overlay(TimeClockPromptOverlayRoot,
            BoundText(nameof(TimeClockPromptTitle)),
            BoundText(nameof(TimeClockPromptGuidance)),
            BoundText(nameof(TimeClockPromptMessage)),
            CommandButton("Yes", nameof(TimeClockPromptYesCommand)),
            ShownBy(CommandButton("No", nameof(TimeClockPromptNoCommand)), nameof(TimeClockPromptNoVisibility))),
            nameof(TimeClockPromptOverlayVisibility)));
        AddOverlay(CashEntryOverlayRoot);
        AddOverlay(ShownBy(Overlay(ReportCustomRangeOverlayRoot,
            new TextBlock { Text = "From" },
            Bound(new DatePicker(), DatePicker.SelectedDateProperty, nameof(ReportCustomFromDate)),
            new TextBlock { Text = "To" },
            Bound(new DatePicker(), DatePicker.SelectedDateProperty, nameof(ReportCustomToDate)),
            BoundText(nameof(ReportCustomRangeError)),
            CommandButton("Cancel", nameof(ReportCustomRangeCancelCommand)),
            CommandButton("Apply", nameof(ReportCustomRangeApplyCommand))), nameof(ReportCustomRangeVisibility)));
        AddOverlay(ShownBy(Overlay(ReportCostSettingsOverlayRoot,
            new TextBlock { Text = "Hourly labor cost ($)" },
            // The window's rate property raises no change notice, so the box follows the report workflow.
            BoundInput(nameof(ReportScreen) + "." + nameof(ReportWorkflow.LaborCostRateText)),
            CommandButton("Cancel", nameof(ReportCostSettingsCancelCommand)),
            CommandButton("Save", nameof(ReportCostSettingsSaveCommand))), nameof(ReportCostSettingsVisibility)));

        // The box is emptied whenever the overlay shows or hides, as opening it clears the PIN.
        var adjustmentPin = BoundSecret(new PasswordBox(), value => OrderAdjustmentPinText = value);
        OrderAdjustmentOverlayRoot.IsVisibleChanged += (_, _) => adjustmentPin.Clear();
        AddOverlay(ShownBy(Overlay(OrderAdjustmentOverlayRoot,
            BoundText(nameof(OrderAdjustmentTitle)),
            BoundText(nameof(OrderAdjustmentSubtitle)),
            BoundText(nameof(OrderAdjustmentOriginalPaymentText)),
            BoundText(nameof(OrderAdjustmentPaymentMethodText)),
            BoundText(nameof(OrderAdjustmentTaxText)),
            ShownBy(new StackPanel { Children = { new TextBlock { Text = "Refund amount" }, BoundInput(nameof(OrderAdjustmentAmountText)) } },
                nameof(OrderAdjustmentAmountVisibility)),
            new TextBlock { Text = "Reason" },
            BoundInput(nameof(OrderAdjustmentReasonText)),
            new TextBlock { Text = "Manager PIN" },
            adjustmentPin,
            Labelled("Cancel", CreateButton(this.OrderAdjustmentCancel_Click)),
            Bound(CreateButton(this.OrderAdjustmentSubmit_Click), ContentControl.ContentProperty, nameof(OrderAdjustmentSubmitText))),
            nameof(OrderAdjustmentVisibility)));

        ReleaseDetailsOverlayRoot.CloseRequested += (_, e) => this.ReleaseDetailsClose_Click(this, e);
        ReleaseDetailsOverlayRoot.CopyRequested += (_, e) => this.ReleaseDetailsCopy_Click(this, e);
        // ReleaseInformationScreen is created after the DataContext is set, so the first read can
        // fail; the fallback keeps the view hidden until the workflow reports its visibility.
        ReleaseDetailsOverlayRoot.SetBinding(VisibilityProperty, new Binding(nameof(ReleaseDetailsVisibility)) { FallbackValue = Visibility.Collapsed });
        AddOverlay(ReleaseDetailsOverlayRoot);
        AddOverlay(ShownBy(Overlay(EodOpenOrdersOverlayRoot,
            BoundText(nameof(OpenOrdersBlockEyebrow)),
            BoundText(nameof(OpenOrdersBlockTitle)),
            BoundText(nameof(EodOpenOrdersMessage)),
            BoundText(nameof(OpenOrdersBlockActionMessage)),
            CommandButton("Show Open Orders", nameof(ShowOpenOrdersFromEodCommand)),
            ShownBy(CommandButton("Void Open Orders and Close Shift", nameof(CloseOpenOrdersAndShiftCommand)), nameof(CloseOpenOrdersAndShiftVisibility))),
            nameof(EodOpenOrdersOverlayVisibility)));
        AddOverlay(UpdateStatusOverlayRoot);
        AddOverlay(UpdateReadyOverlayRoot);
        AddOverlay(EnvironmentSwitchOverlayRoot);
    }

    private void AddOneScreenOverlays()
    {
        // The compact box serves when the odometer timeline is off; with it on, the full box, the
        // timeline cards and their pager show instead.
        AddOverlay(ShownBy(Overlay(OneScreenOdometerOverlayRoot,
            BoundText(nameof(OneScreenOdometerEyebrow)),
            BoundText(nameof(OneScreenOdometerTitle)),
            BoundText(nameof(OneScreenOdometerVehicle)),
            BoundText(nameof(OneScreenPreviousOdometersText)),
            ShownBy(CommandButton("Mileage History", nameof(OneScreenOdometerHistoryCommand)), nameof(OneScreenOdometerHistoryActionVisibility)),
            BoundText(nameof(OneScreenOdometerMessage)),
            ShownBy(new StackPanel { Children = {
                BoundInput(OneScreenOdometerCompactBox, nameof(OneScreenOdometerText)),
                Bound(CreateButton(this.OneScreenOdometerCancel_Click), ContentControl.ContentProperty, nameof(OneScreenOdometerCancelText)),
                Bound(CreateButton(this.OneScreenOdometerContinue_Click), ContentControl.ContentProperty, nameof(OneScreenOdometerPrimaryText)) } },
                nameof(OdometerTimelineFallbackVisibility)),
            ShownBy(new StackPanel { Children = {
                BoundInput(OneScreenOdometerBox, nameof(OneScreenOdometerText)),
                BoundText(nameof(OdometerTimelineHeading)),
                BoundText(nameof(OdometerTimelineSummary)),
                BoundText(nameof(OdometerTimelinePrevious)),
                BoundText(nameof(OdometerTimelineCurrent)),
                BoundText(nameof(OdometerTimelineNext)),
                ShownBy(ItemRows(nameof(OdometerTimelineCards), null, nameof(OdometerTimelineCard.Service), nameof(OdometerTimelineCard.Action),
                    nameof(OdometerTimelineCard.Milestone), nameof(OdometerTimelineCard.CompactStatus)), nameof(OdometerTimelineCardsVisibility)),
                ShownBy(new TextBlock { Text = "No maintenance is due for this vehicle." }, nameof(OdometerTimelineEmptyVisibility)),
                ShownBy(new StackPanel { Orientation = Orientation.Horizontal, Children = {
                    Bound(Labelled("Previous", CreateButton(OneScreenOdometerPreviousPage_Click)), IsEnabledProperty, nameof(OdometerTimelineCanPageBack)),
                    BoundText(nameof(OdometerTimelinePageCaption)),
                    Bound(Labelled("Next", CreateButton(OneScreenOdometerNextPage_Click)), IsEnabledProperty, nameof(OdometerTimelineCanPageForward)) } },
                    nameof(OdometerTimelinePagerVisibility)),
                Bound(CreateButton(this.OneScreenOdometerCancel_Click), ContentControl.ContentProperty, nameof(OneScreenOdometerCancelText)),
                Bound(CreateButton(this.OneScreenOdometerContinue_Click), ContentControl.ContentProperty, nameof(OneScreenOdometerPrimaryText)) } },
                nameof(OdometerTimelineFeatureVisibility))),
            nameof(OneScreenOdometerOverlayVisibility)));

        AddOverlay(ShownBy(Overlay(OneScreenOdometerHistoryOverlayRoot,
            BoundText(nameof(OneScreenOdometerHistoryTitle)),
            BoundText(nameof(OneScreenOdometerHistoryCountText)),
            ItemRows(nameof(OneScreenPreviousOdometerRows), null, nameof(OneScreenOdometerReadingRow.Date),
                nameof(OneScreenOdometerReadingRow.Mileage), nameof(OneScreenOdometerReadingRow.InvoiceNumber)),
            CommandButton("Close", nameof(CloseOneScreenOdometerHistoryCommand))), nameof(OneScreenOdometerHistoryOverlayVisibility)));
        AddOverlay(ShownBy(Overlay(OneScreenSaleDetailsOverlayRoot,
            BoundText(nameof(OneScreenSaleType)),
            BoundText(nameof(OneScreenSaleSummary)),
            BoundText(nameof(OneScreenSaleCustomerState)),
            BoundText(nameof(OneScreenSaleVehicleState)),
            CommandButton("Close", nameof(CloseOneScreenSaleDetailsCommand))), nameof(OneScreenSaleDetailsOverlayVisibility)));

        AddOverlay(ShownBy(Overlay(OneScreenPlateOverlayRoot,
            BoundText(nameof(OneScreenPlateEyebrow)),
            BoundText(nameof(OneScreenPlateTitle)),
            BoundText(nameof(OneScreenPlateVehicle)),
            new TextBlock { Text = "State" },
            Choices(OneScreenPlateStateBox, nameof(StateOptions), nameof(OneScreenPlateStateText)),
            new TextBlock { Text = "License plate" },
            BoundInput(OneScreenPlateBox, nameof(OneScreenPlateText)),
            ShownBy(Bound(new CheckBox { Content = "Dealer plate" }, ToggleButton.IsCheckedProperty, nameof(OneScreenPlateIsDealer)), nameof(DealerPlateOptionVisibility)),
            ShownBy(new StackPanel { Children = { BoundText(nameof(OneScreenVehicleIdentifierLabel)), BoundInput(nameof(OneScreenVehicleIdentifierText)) } },
                nameof(OneScreenVehicleIdentifierVisibility)),
            BoundText(nameof(OneScreenPlateMessage)),
            ShownBy(Labelled("Cancel", CreateButton(this.OneScreenPlateCancel_Click)), nameof(OneScreenPlateCancelVisibility)),
            Bound(Labelled("Save", CreateButton(this.OneScreenPlateSave_Click)), IsEnabledProperty, nameof(OneScreenPlateCanEdit))),
            nameof(OneScreenPlateOverlayVisibility)));

        // Preview events tunnel, so handlers on the Border receive text input and key presses from
        // OneScreenVinBox and the buttons before those elements do. Marking an event handled here
        // stops it from reaching the box.
        OneScreenVinOverlayRoot.PreviewTextInput += this.OneScreenVinOverlay_PreviewTextInput;
        OneScreenVinOverlayRoot.PreviewKeyDown += this.OneScreenVinOverlay_PreviewKeyDown;
        AddOverlay(ShownBy(Overlay(OneScreenVinOverlayRoot,
            new TextBlock { Text = "Vehicle VIN" },
            BoundText(nameof(OneScreenVinVehicle)),
            BoundInput(OneScreenVinBox, nameof(OneScreenVinText)),
            BoundText(nameof(OneScreenVinMessage)),
            Labelled("Cancel", CreateButton(this.OneScreenVinCancel_Click)),
            Labelled("Save VIN", CreateButton(this.OneScreenVinSave_Click))), nameof(OneScreenVinOverlayVisibility)));

        AddOverlay(ShownBy(Overlay(ManualOilCapacityOverlayRoot,
            new TextBlock { Text = "Oil capacity (quarts)" },
            BoundInput(ManualOilCapacityBox, nameof(ManualOilCapacityText)),
            BoundText(nameof(ManualOilCapacityMessage)),
            Labelled("Cancel", CreateButton(this.ManualOilCapacityCancel_Click)),
            Labelled("Continue", CreateButton(this.ManualOilCapacityContinue_Click))), nameof(ManualOilCapacityOverlayVisibility)));

        AddOverlay(ShownBy(Overlay(ServiceCategorySettingsOverlayRoot,
            new TextBlock { Text = "Category name" },
            BoundInput(ServiceCategoryDisplayNameBox, nameof(ServiceCategoryDisplayNameText)),
            BoundText(nameof(ServiceCategorySettingsDefaultText)),
            Bound(new CheckBox { Content = "Hide this category" }, ToggleButton.IsCheckedProperty, nameof(ServiceCategoryHidden)),
            Labelled("Cancel", CreateButton(this.ServiceCategorySettingsCancel_Click)),
            Labelled("Save", CreateButton(this.ServiceCategorySettingsSave_Click))), nameof(ServiceCategorySettingsOverlayVisibility)));

        var fleetForm = nameof(OneScreenFleetForm) + ".";
        AddOverlay(ShownBy(Overlay(OneScreenFleetOverlayRoot,
            Fill(OneScreenFleetDialog,
                BoundText(nameof(OneScreenFleetModalTitle)),
                Labelled("Close", CreateButton(this.OneScreenFleetClose_Click)),
                ShownBy(new StackPanel { Children = {
                    BoundInput(OneScreenFleetSearchBox, nameof(OneScreenFleetSearchText)),
                    Labelled("Search", CreateButton(this.OneScreenFleetSearch_Click)),
                    Choices(new ListBox(), nameof(OneScreenFleetResults), nameof(OneScreenFleetSelection), nameof(FleetAccountSummary.Name)),
                    Labelled("Add Fleet", CreateButton(this.OneScreenFleetShowAdd_Click)),
                    Labelled("Use Fleet", CreateButton(this.OneScreenFleetUse_Click)) } }, nameof(OneScreenFleetSearchVisibility)),
                ShownBy(new StackPanel { Children = {
                    new TextBlock { Text = "Company name" },
                    BoundInput(OneScreenFleetCompanyNameBox, fleetForm + nameof(FleetAccountFormState.CompanyName)),
                    new TextBlock { Text = "Contact" },
                    BoundInput(fleetForm + nameof(FleetAccountFormState.PrimaryContactName)),
                    new TextBlock { Text = "Phone" },
                    BoundInput(fleetForm + nameof(FleetAccountFormState.Phone)),
                    new TextBlock { Text = "Email" },
                    BoundInput(fleetForm + nameof(FleetAccountFormState.Email)),
                    Labelled("Back to Search", CreateButton(this.OneScreenFleetShowSearch_Click)),
                    Bound(CreateButton(this.OneScreenFleetSave_Click), ContentControl.ContentProperty, nameof(OneScreenFleetFormPrimaryText)) } },
                    nameof(OneScreenFleetFormVisibility)))), nameof(OneScreenFleetOverlayVisibility)));

        AddOverlay(ShownBy(Overlay(OneScreenCustomerOverlayRoot,
            Fill(OneScreenCustomerDialog,
                BoundText(nameof(OneScreenCustomerModalTitle)),
                Labelled("Close", CreateButton(this.OneScreenCustomerClose_Click)),
                ShownBy(new StackPanel { Children = {
                    BoundInput(OneScreenCustomerSearchBox, nameof(OneScreenCustomerSearchText)),
                    Labelled("Search", CreateButton(this.OneScreenCustomerSearch_Click)),
                    ShownBy(new TextBlock { Text = "Searching..." }, nameof(OneScreenCustomerSearchSpinnerVisibility)),
                    ShownBy(new TextBlock { Text = "No customers found." }, nameof(OneScreenCustomerNoResultsVisibility)),
                    Choices(new ListBox(), nameof(OneScreenCustomerResults), nameof(OneScreenCustomerSelection), nameof(CustomerSummary.DisplayName)),
                    Bound(Bound(CreateButton(this.OneScreenCustomerShowAdd_Click), ContentControl.ContentProperty, nameof(OneScreenCustomerManualActionText)),
                        IsEnabledProperty, nameof(OneScreenCustomerCanOpenManual)),
                    Bound(Labelled("Use Customer", CreateButton(this.OneScreenCustomerUse_Click)), IsEnabledProperty, nameof(OneScreenCustomerCanUseSelection)) } },
                    nameof(OneScreenCustomerSearchVisibility)),
                ShownBy(new StackPanel { Children = {
                    BoundText(nameof(OneScreenCustomerFormEyebrow)),
                    new TextBlock { Text = "First name" },
                    BoundInput(OneScreenCustomerFirstNameBox, nameof(OneScreenNewCustomerFirstName)),
                    new TextBlock { Text = "Last name" },
                    BoundInput(nameof(OneScreenNewCustomerLastName)),
                    new TextBlock { Text = "Phone" },
                    BoundInput(OneScreenCustomerPhoneBox, nameof(OneScreenNewCustomerPhone)),
                    ShownBy(new TextBlock { Text = "Enter a complete 10-digit phone number, or leave it blank." }, nameof(OneScreenCustomerPhoneValidationVisibility)),
                    new TextBlock { Text = "Email" },
                    BoundInput(nameof(OneScreenNewCustomerEmail)),
                    new TextBlock { Text = "Address" },
                    BoundInput(nameof(OneScreenNewCustomerAddress)),
                    new TextBlock { Text = "City" },
                    BoundInput(nameof(OneScreenNewCustomerCity)),
                    new TextBlock { Text = "State" },
                    BoundInput(nameof(OneScreenNewCustomerState)),
                    new TextBlock { Text = "ZIP code" },
                    BoundInput(nameof(OneScreenNewCustomerPostalCode)),
                    Bound(new CheckBox { Content = "Email receipts automatically" }, ToggleButton.IsCheckedProperty, nameof(OneScreenNewCustomerAutoEmailReceipt)),
                    Bound(CreateButton(this.OneScreenCustomerShowSearch_Click), ContentControl.ContentProperty, nameof(OneScreenCustomerFormBackText)),
                    Bound(Bound(CreateButton(this.OneScreenCustomerAdd_Click), ContentControl.ContentProperty, nameof(OneScreenCustomerFormPrimaryText)),
                        IsEnabledProperty, nameof(OneScreenCustomerCanSubmitForm)) } },
                    nameof(OneScreenCustomerAddVisibility)))), nameof(OneScreenCustomerOverlayVisibility)));

        AddOverlay(ShownBy(Overlay(OneScreenCustomerVehicleOverlayRoot,
            Fill(OneScreenCustomerVehicleDialog,
                new TextBlock { Text = "Choose the customer's vehicle" },
                ShownBy(Labelled("Close", CreateButton(this.OneScreenCustomerVehicleClose_Click)), nameof(OneScreenCustomerVehicleCloseVisibility)),
                BoundInput(OneScreenCustomerVehicleFilterBox, nameof(OneScreenCustomerVehicleFilterText)),
                BoundText(nameof(OneScreenCustomerVehicleFilterStatusText)),
                ShownBy(new TextBlock { Text = "No vehicles match." }, nameof(OneScreenCustomerVehicleFilterEmptyVisibility)),
                // The list shows the collection's default view, the filtered
                // OneScreenCustomerVehicleChoicesView, which is assigned only after the DataContext.
                Choices(new ListBox(), nameof(OneScreenCustomerVehicleChoices), nameof(OneScreenCustomerVehicleSelection), nameof(OneScreenCustomerVehicleChoice.Title)),
                ShownBy(Labelled("View More", CreateButton(this.OneScreenCustomerVehicleViewMore_Click)), nameof(OneScreenCustomerVehicleViewMoreVisibility)),
                Labelled("Delete Vehicle", CreateButton(this.OneScreenCustomerVehicleDelete_Click)),
                Labelled("Choose Another Vehicle", CreateButton(this.OneScreenCustomerVehicleChooseAnother_Click)),
                Labelled("Use Vehicle", CreateButton(this.OneScreenCustomerVehicleUse_Click)))), nameof(OneScreenCustomerVehicleOverlayVisibility)));

        // The finder's search reads the quick-sale lookup text and the vehicle state, as the
        // quick-sale lookup does. VehicleStateText raises no change notice, so the state lists
        // follow the vehicle form workflow that holds it.
        var vehicleState = nameof(VehicleFormScreen) + "." + nameof(VehicleFormWorkflow.State);
        AddOverlay(ShownBy(Overlay(OneScreenVehicleOverlayRoot,
            Fill(OneScreenVehicleDialog,
                BoundText(nameof(OneScreenVehicleTitle)),
                Labelled("Close", CreateButton(this.OneScreenVehicleClose_Click)),
                ShownBy(new StackPanel { Children = {
                    new TextBlock { Text = "VIN or plate" },
                    BoundInput(OneScreenVehicleSearchBox, nameof(QuickSaleVehicleLookupText)),
                    Choices(new ComboBox(), nameof(StateOptions), vehicleState),
                    Labelled("Search", CreateButton(this.OneScreenVehicleSearch_Click)),
                    ShownBy(new TextBlock { Text = "Searching..." }, nameof(OneScreenVehicleSearchSpinnerVisibility)),
                    ShownBy(BoundText(nameof(OneScreenVehicleNoResultsMessage)), nameof(OneScreenVehicleNoResultsVisibility)),
                    Choices(new ListBox(), nameof(OneScreenVehicleResults), nameof(OneScreenVehicleSelection), nameof(VehicleSummary.DisplayName)),
                    Bound(Bound(CreateButton(this.OneScreenVehicleShowManual_Click), ContentControl.ContentProperty, nameof(OneScreenVehicleManualActionText)),
                        IsEnabledProperty, nameof(OneScreenVehicleCanOpenManual)),
                    Bound(Labelled("Use Vehicle", CreateButton(this.OneScreenVehicleUse_Click)), IsEnabledProperty, nameof(OneScreenVehicleCanUseSelection)) } },
                    nameof(OneScreenVehicleSearchVisibility)),
                ShownBy(new StackPanel { Children = {
                    new TextBlock { Text = "VIN" },
                    BoundInput(OneScreenManualVinBox, nameof(OneScreenManualVinText)),
                    Labelled("Decode VIN", WithClick(OneScreenManualDecodeButton, this.OneScreenVehicleDecodeVin_Click)),
                    BoundText(nameof(OneScreenManualDecodeMessage)),
                    CreateVehicleSelectors(),
                    new TextBlock { Text = "License plate" },
                    BoundInput(nameof(OneScreenManualPlateText)),
                    Choices(new ComboBox(), nameof(StateOptions), vehicleState),
                    ShownBy(Bound(new CheckBox { Content = "Dealer plate" }, ToggleButton.IsCheckedProperty, nameof(OneScreenManualPlateIsDealer)), nameof(DealerPlateOptionVisibility)),
                    Labelled("Back to Search", CreateButton(this.OneScreenVehicleShowSearch_Click)),
                    Labelled("Use Vehicle", CreateButton(this.OneScreenVehicleUseManual_Click)) } }, nameof(OneScreenVehicleManualVisibility)))),
            nameof(OneScreenVehicleOverlayVisibility)));

        AddOverlay(ShownBy(Overlay(QuickSaleVehicleOverlayRoot,
            new TextBlock { Text = "VIN or plate" },
            BoundInput(QuickSaleVehicleLookupInput, nameof(QuickSaleVehicleLookupText)),
            Choices(new ComboBox(), nameof(StateOptions), vehicleState),
            BoundText(nameof(QuickSaleVehicleLookupMessage)),
            Labelled("Continue Without Vehicle", CreateButton(this.QuickSaleWithoutVehicle_Click)),
            ShownBy(Labelled("Enter Vehicle Manually", CreateButton(this.OneScreenManualVehicle_Click)), nameof(OneScreenManualVehicleVisibility)),
            Labelled("Search", CreateButton(this.QuickSaleVehicleSearch_Click))), nameof(QuickSaleVehicleOverlayVisibility)));

        // The drive and engine prompts open while the vehicle dialogs are still shown, so they
        // are added after them to draw on top.
        // WithClick is used for buttons held in fields so that other code can reach the same
        // instance, for example to enable it or move focus to it. CreateButton's buttons are
        // anonymous.
        AddOverlay(ShownBy(Overlay(RequiredDriveChoiceOverlayRoot,
            new TextBlock { Text = "Choose the vehicle's drive type" },
            BoundText(nameof(RequiredDriveChoiceVehicle)),
            ItemRows(nameof(RequiredDriveChoices), this.RequiredDriveChoice_Click),
            Labelled("Cancel", WithClick(RequiredDriveChoiceCancelButton, this.RequiredDriveChoiceCancel_Click))),
            nameof(RequiredDriveChoiceOverlayVisibility)));

        AddOverlay(ShownBy(Overlay(RequiredEngineChoiceOverlayRoot,
            BoundText(nameof(RequiredEngineChoiceEyebrow)),
            BoundText(nameof(RequiredEngineChoiceTitle)),
            BoundText(nameof(RequiredEngineChoicePrompt)),
            BoundText(nameof(RequiredEngineChoiceVehicle)),
            ItemRows(nameof(RequiredEngineChoices), this.RequiredEngineChoice_Click, nameof(VehicleCatalogOption.EngineDisplayTitle)),
            Bound(CreateButton(this.RequiredEngineChoiceCancel_Click), ContentControl.ContentProperty, nameof(RequiredEngineChoiceCancelText))),
            nameof(RequiredEngineChoiceOverlayVisibility)));

        // In notice mode only the Yes button (reading OK) shows.
        AddOverlay(ShownBy(Overlay(DriveChoiceOverlayRoot,
            BoundText(nameof(DriveChoiceEyebrow)),
            BoundText(nameof(DriveChoiceTitle)),
            BoundText(nameof(DriveChoicePrompt)),
            ShownBy(new StackPanel { Children = {
                BoundText(nameof(DriveChoiceCustomerName)),
                BoundText(nameof(DriveChoiceCustomerPhone)),
                BoundText(nameof(DriveChoiceCustomerEmail)),
                BoundText(nameof(DriveChoiceCustomerAddress)),
                BoundText(nameof(DriveChoiceVehicleName)),
                BoundText(nameof(DriveChoiceVehiclePlate)),
                BoundText(nameof(DriveChoiceVehicleVin)),
                BoundText(nameof(DriveChoiceVehicleCustomer)) } }, nameof(DriveChoiceComparisonVisibility)),
            ShownBy(new StackPanel { Children = {
                Bound(WithClick(DriveChoiceCancelButton, this.DriveChoiceCancel_Click), ContentControl.ContentProperty, nameof(DriveChoiceCancelText)),
                Bound(WithClick(DriveChoiceNoButton, this.DriveChoiceNo_Click), ContentControl.ContentProperty, nameof(DriveChoiceNoText)) } },
                nameof(DriveChoiceSecondaryActionsVisibility)),
            Bound(WithClick(DriveChoiceYesButton, this.DriveChoiceYes_Click), ContentControl.ContentProperty, nameof(DriveChoiceYesText))),
            nameof(DriveChoiceOverlayVisibility)));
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
    /// Each selection is written to its property before SelectionChanged runs the handler, which
    /// reads it. The drive list has no handler: the manual save reads its selection.
    /// </summary>
    private StackPanel CreateVehicleSelectors()
    {
        var selectors = new StackPanel();
        selectors.Children.Add(Choices(CreateComboBox(this.OneScreenVehicleYear_Changed),
            nameof(OneScreenVehicleYears), nameof(OneScreenVehicleYear), nameof(VehicleCatalogOption.Title)));
        selectors.Children.Add(Choices(CreateComboBox(this.OneScreenVehicleMake_Changed),
            nameof(OneScreenVehicleMakes), nameof(OneScreenVehicleMake), nameof(VehicleCatalogOption.Title)));
        selectors.Children.Add(Choices(CreateComboBox(this.OneScreenVehicleModel_Changed),
            nameof(OneScreenVehicleModels), nameof(OneScreenVehicleModel), nameof(VehicleCatalogOption.Title)));
        selectors.Children.Add(Choices(CreateComboBox(this.OneScreenVehicleEngine_Changed),
            nameof(OneScreenVehicleEngines), nameof(OneScreenVehicleEngine), nameof(VehicleCatalogOption.EngineDisplayTitle)));
        selectors.Children.Add(Choices(new ComboBox(), nameof(OneScreenVehicleDrives), nameof(OneScreenVehicleDrive), nameof(VehicleCatalogOption.Title)));
        // Typing in a selector filters its list; leaving it restores the full list and the label
        // of the selection.
        foreach (ComboBox combo in selectors.Children)
        {
            combo.IsEditable = true;
            combo.AddHandler(TextBoxBase.TextChangedEvent, new TextChangedEventHandler(this.VehicleCatalogComboBox_TextChanged));
            combo.LostKeyboardFocus += this.VehicleCatalogComboBox_LostKeyboardFocus;
        }

        return selectors;
    }

    /// <summary>
    /// Binds one property of an element to a path of the DataContext in the property's default
    /// mode (two-way for IsChecked, SelectedItem and SelectedDate).
    /// </summary>
    private static T Bound<T>(T element, DependencyProperty property, string path) where T : FrameworkElement
    {
        element.SetBinding(property, path);
        return element;
    }

    /// <summary>
    /// A list or combo box over a collection of the DataContext whose selection is written back
    /// to the property that its handler or submit reads.
    /// </summary>
    private static T Choices<T>(T selector, string itemsPath, string selectedPath, string? displayPath = null) where T : Selector
    {
        selector.DisplayMemberPath = displayPath;
        return Bound(Bound(selector, ItemsControl.ItemsSourceProperty, itemsPath), Selector.SelectedItemProperty, selectedPath);
    }

    /// <summary>
    /// One row of texts per item of a collection (the item itself when no path is given). With a
    /// handler each row is a button that carries its item in Tag, as the choice handlers expect.
    /// </summary>
    private static ItemsControl ItemRows(string itemsPath, RoutedEventHandler? handler, params string[] paths)
    {
        var texts = new FrameworkElementFactory(typeof(StackPanel));
        texts.SetValue(StackPanel.OrientationProperty, Orientation.Horizontal);
        foreach (var path in paths.DefaultIfEmpty(""))
        {
            var text = new FrameworkElementFactory(typeof(TextBlock));
            text.SetBinding(TextBlock.TextProperty, path.Length == 0 ? new Binding() : new Binding(path));
            text.SetValue(FrameworkElement.MarginProperty, new Thickness(0, 0, 12, 0));
            texts.AppendChild(text);
        }

        var row = texts;
        if (handler != null)
        {
            row = new FrameworkElementFactory(typeof(Button));
            row.SetBinding(FrameworkElement.TagProperty, new Binding());
            row.AddHandler(ButtonBase.ClickEvent, handler);
            row.AppendChild(texts);
        }

        var list = new ItemsControl { ItemTemplate = new DataTemplate { VisualTree = row } };
        list.SetBinding(ItemsControl.ItemsSourceProperty, itemsPath);
        return list;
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
