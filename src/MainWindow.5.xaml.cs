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
        WorkspaceSurface.SetBinding(Border.BackgroundProperty, nameof(WorkspaceBackgroundBrush));
        Grid.SetRow(WorkspaceSurface, 1);
        ShellRoot.Children.Add(WorkspaceSurface);

        // The splash binds its own Visibility to SplashVisibility and covers the shell beneath the
        // overlays. The backdrop dims the window while a visit history dialog is open over it.
        AddOverlay(new SplashView());
        AddOverlay(ShownBy(new Border { Background = new SolidColorBrush(Color.FromArgb(96, 0, 0, 0)) }, nameof(VisitHistoryBackdropVisibility)));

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
        HeaderLogoMonogram.SetBinding(TextBlock.TextProperty, nameof(BusinessDisplayTitle));
        logo.Children.Add(HeaderLogoMonogram);
        header.Children.Add(logo);

        header.Children.Add(new StackPanel { Children = { BoundText(nameof(HeaderEyebrow)), BoundText(nameof(HeaderTitle)) } });
        header.Children.Add(ShownBy(new StackPanel { Children = { BoundText(nameof(ScreenTitle)), BoundText(nameof(ScreenSubtitle)) } }, nameof(HeaderCenterVisibility)));
        header.Children.Add(ShownBy(CommandButton("Back", nameof(BackCommand)), nameof(BackVisibility)));
        header.Children.Add(ShownBy(CommandButton("Home", nameof(HomeCommand)), nameof(HomeVisibility)));
        header.Children.Add(ShownBy(CommandButton("Start New", nameof(StartNewCommand)), nameof(StartNewVisibility)));
        header.Children.Add(ShownBy(BoundLabel(CommandButton("", nameof(SyncCommand)), nameof(SyncButtonText)), nameof(SetupNavigationVisibility)));
        header.Children.Add(ShownBy(CommandButton("Settings", nameof(SettingsCommand)), nameof(SetupNavigationVisibility)));
        header.Children.Add(ShownBy(CommandButton("Update", nameof(UpdateCommand)), nameof(UpdateVisibility)));
        // The open-order tabs, the drawer and the sticker sit in the operations strip of the
        // one-screen services screen.
        header.Children.Add(ShownBy(new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Children =
            {
                new OpenOrdersStrip(),
                BoundLabel(CommandButton("", nameof(HeaderOpenDrawerCommand)), nameof(HeaderOpenDrawerText)),
                ShownBy(CommandButton("Custom Sticker", nameof(HeaderCustomStickerCommand)), nameof(CustomStickerActionVisibility)),
            },
        }, nameof(LegacyHeaderOperationsStripVisibility)));

        HeaderMoreToggle.Content = "More";
        header.Children.Add(HeaderMoreToggle);
        var more = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Children =
            {
                ShownBy(BoundLabel(CommandButton("", nameof(SupportCommand)), nameof(SupportPhoneDisplay)), nameof(SupportPhoneVisibility)),
                CommandButton("Switch User", nameof(SwitchUserCommand)),
                CommandButton("Sign Out", nameof(LogoutCommand)),
                CommandButton("Quit", nameof(QuitCommand)),
            },
        };
        more.SetBinding(VisibilityProperty, new Binding(nameof(ToggleButton.IsChecked)) { Source = HeaderMoreToggle, Converter = new BooleanToVisibilityConverter() });
        header.Children.Add(more);

        // The modern one-screen workspace brings its own header in place of this one.
        return new StackPanel
        {
            Children =
            {
                ShownBy(header, nameof(LegacyShellHeaderVisibility)),
                ShownBy(new ModernOneScreenHeaderView(), nameof(ModernOneScreenShellVisibility)),
                ShownBy(BoundText(nameof(SubscriptionBannerText)), nameof(SubscriptionBannerVisibility)),
            },
        };
    }

    private UIElement CreateMainInteraction()
    {
        MainInteractionRoot.ColumnDefinitions.Add(new ColumnDefinition());
        // InvoiceRailColumn is a field so its width can be set elsewhere. The invoice rail is placed
        // in it, and the workspace occupies column 0.
        MainInteractionRoot.ColumnDefinitions.Add(InvoiceRailColumn);

        var workspace = new DockPanel();

        var lookupBar = new StackPanel { Orientation = Orientation.Horizontal };
        lookupBar.Children.Add(ShownBy(Labelled("Category Settings", CreateButton(this.ServiceCategorySettings_Click)), nameof(ServiceCategorySettingsButtonVisibility)));
        lookupBar.Children.Add(ShownBy(new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Children =
            {
                BoundText(nameof(InputLabel)),
                BoundInput(nameof(InputText)),
                new TextBlock { Text = "Odometer" },
                BoundInput(VehicleLookupOdometerInput, nameof(VehicleLookupOdometerText)),
                ShownBy(new TextBlock { Text = "Check the odometer" }, nameof(VehicleLookupOdometerErrorVisibility)),
                BoundLabel(CommandButton("", nameof(PrimaryCommand)), nameof(PrimaryButtonText)),
            },
        }, nameof(VehicleLookupInputVisibility)));
        lookupBar.Children.Add(CreateInputRow());
        // Docking to the top and bottom must be set before SharedWorkspaceLayer is added, so that
        // the bars claim their space first.
        DockPanel.SetDock(lookupBar, Dock.Top);
        workspace.Children.Add(lookupBar);

        // The full and the compact footer take turns; the modern one-screen workspace brings its
        // own footer in place of both.
        var footer = new StackPanel { Orientation = Orientation.Horizontal };
        var fullFooter = new StackPanel { Orientation = Orientation.Horizontal };
        fullFooter.Children.Add(BoundLabel(CreateButton(this.ShiftSummary_Click), nameof(ShiftSummaryText)));
        fullFooter.Children.Add(BoundLabel(CreateButton(this.VersionDetails_Click), nameof(VersionStatusText)));
        fullFooter.Children.Add(BoundLabel(CreateButton(FeedbackOpen_Click), nameof(FeedbackLinkText)));
        fullFooter.Children.Add(BoundText(nameof(FooterLeft)));
        fullFooter.Children.Add(BoundText(nameof(StationStatus)));
        fullFooter.Children.Add(BoundText(nameof(ConnectionStatusText)));
        fullFooter.Children.Add(BoundText(nameof(FooterRight)));
        footer.Children.Add(ShownBy(fullFooter, nameof(LegacyFullFooterVisibility)));
        var compactFooter = new StackPanel { Orientation = Orientation.Horizontal };
        compactFooter.Children.Add(BoundLabel(CreateButton(this.VersionDetails_Click), nameof(VersionStatusText)));
        compactFooter.Children.Add(BoundLabel(CreateButton(FeedbackOpen_Click), nameof(FeedbackLinkText)));
        compactFooter.Children.Add(BoundText(nameof(FooterRight)));
        footer.Children.Add(ShownBy(compactFooter, nameof(LegacyCompactFooterVisibility)));
        footer.Children.Add(ShownBy(Labelled("Stop Sharing", CreateButton(RemoteSupportStop_Click)), nameof(RemoteSupportSharingVisibility)));
        footer.Children.Add(ShownBy(new ModernOneScreenFooterView(), nameof(ModernOneScreenShellVisibility)));
        // The footer comes before the workspace in the visual tree, so its buttons take no keyboard
        // focus; otherwise autofocus and Enter would press them ahead of the screen's own steps.
        footer.Resources.Add(typeof(Button), new Style(typeof(Button)) { Setters = { new Setter(FocusableProperty, false) } });
        DockPanel.SetDock(footer, Dock.Bottom);
        workspace.Children.Add(footer);

        // All children share the Grid's single cell and overlap. A child added later draws on top
        // of the earlier ones while it is visible, so each is shown only by its screen's Visibility.
        // These two hosts may take their workflow as DataContext, so their Visibility reads the
        // window itself.
        CustomerConfirmationHost.SetBinding(VisibilityProperty, new Binding(nameof(CustomerConfirmVisibility)) { Source = this });
        WorkforceWorkspace.SetBinding(VisibilityProperty, new Binding(nameof(WorkforceVisibility)) { Source = this });
        SharedWorkspaceLayer.Children.Add(CustomerConfirmationHost);
        SharedWorkspaceLayer.Children.Add(WorkforceWorkspace);
        SharedWorkspaceLayer.Children.Add(CreateCardArea());
        SharedWorkspaceLayer.Children.Add(ShownBy(new LoginDeviceView(), nameof(LoginVisibility)));
        AddWorkspaceViews();
        // A DockPanel lets its last child fill the remaining space, so SharedWorkspaceLayer has to
        // be added after the top and bottom bars.
        workspace.Children.Add(SharedWorkspaceLayer);

        MainInteractionRoot.Children.Add(workspace);
        var invoiceRail = CreateInvoiceRail();
        Grid.SetColumn(invoiceRail, 1);
        MainInteractionRoot.Children.Add(invoiceRail);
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
        stickyHeader.Children.Add(CreateOneScreenOrderBanner());
        var stickyOtherVehiclesButton = ShownBy(Labelled("Other Vehicles", CreateButton(this.OneScreenOtherVehicles_Click)), nameof(OneScreenOtherVehiclesVisibility));
        var saleContext = CreateOneScreenSaleContext(stickyOtherVehiclesButton, nameof(OneScreenExpandedSaleContextVisibility));
        Grid.SetColumn(saleContext, 1);
        stickyHeader.Children.Add(saleContext);
        DockPanel.SetDock(stickyHeader, Dock.Top);
        cardArea.Children.Add(stickyHeader);

        var body = new Grid();
        body.ColumnDefinitions.Add(new ColumnDefinition());
        body.ColumnDefinitions.Add(BodyOneScreenSaleColumn);
        var bodyOtherVehiclesButton = ShownBy(Labelled("Other Vehicles", CreateButton(this.OneScreenOtherVehicles_Click)), nameof(OneScreenOtherVehiclesVisibility));
        Grid.SetColumn(bodyOtherVehiclesButton, 1);
        body.Children.Add(bodyOtherVehiclesButton);
        // The handler is attached before the control enters the tree, so the first layout pass
        // already raises SizeChanged into it.
        CardItemsControl.SizeChanged += this.CardItemsControl_SizeChanged;
        // With no Grid.SetColumn call this stays in column 0, beside the button in column 1.
        body.Children.Add(ShownBy(CardList(CardItemsControl, nameof(Cards), nameof(CardCommand)), nameof(LegacyCardsVisibility)));
        // The modern one-screen workspace lists the same cards as service rows in their place,
        // beside the sale context.
        body.Children.Add(ShownBy(new OneScreenPolishedWorkspaceView { Host = this }, nameof(PolishedOneScreenWorkspaceVisibility)));

        // Only the body scrolls. The sticky header is docked outside the ScrollViewer, so it stays
        // in view while the cards scroll.
        CardScrollViewer.Content = body;
        cardArea.Children.Add(ShownBy(CardScrollViewer, nameof(CardScrollViewerVisibility)));
        return cardArea;
    }

    /// <summary>
    /// The standard input and the product search; the vehicle lookup has its own row in the lookup
    /// bar, so at most one of the three shows.
    /// </summary>
    private UIElement CreateInputRow()
    {
        var standard = new StackPanel { Orientation = Orientation.Horizontal };
        standard.Children.Add(BoundText(nameof(InputLabel)));
        standard.Children.Add(BoundInput(nameof(InputText)));
        standard.Children.Add(BoundLabel(CommandButton("", nameof(PrimaryCommand)), nameof(PrimaryButtonText)));
        var productSearch = new StackPanel { Orientation = Orientation.Horizontal };
        productSearch.Children.Add(BoundText(nameof(ProductSearchLabel)));
        productSearch.Children.Add(BoundInput(nameof(ProductPageSearchText)));
        productSearch.Children.Add(BoundText(nameof(ProductSearchResultText)));
        return ShownBy(new StackPanel { Children = { ShownBy(standard, nameof(StandardInputVisibility)), ShownBy(productSearch, nameof(ProductSearchInputVisibility)) } }, nameof(InputVisibility));
    }

    /// <summary>
    /// The banner above the cards: the one-screen sale, the open-order navigator, the vehicle's
    /// reports and highlights, the oil weather choice of the viscosity screen and the oil-life
    /// reset offered once an oil change is paid.
    /// </summary>
    private UIElement CreateOneScreenOrderBanner()
    {
        var navigator = new StackPanel { Orientation = Orientation.Horizontal };
        navigator.Children.Add(CommandButton("Previous", nameof(PreviousOpenOrderCommand)));
        navigator.Children.Add(BoundText(nameof(OpenOrderNavigatorPositionText)));
        navigator.Children.Add(CommandButton("Next", nameof(NextOpenOrderCommand)));
        var vehicleTools = new StackPanel { Orientation = Orientation.Horizontal };
        vehicleTools.Children.Add(CommandButton("Specs", nameof(VehicleSpecsCommand)));
        vehicleTools.Children.Add(CommandButton("History", nameof(VehicleHistoryCommand)));
        vehicleTools.Children.Add(CommandButton("Visit History", nameof(VehicleVisitHistoryCommand)));
        vehicleTools.Children.Add(CommandButton("Sale Details", nameof(OneScreenSaleDetailsCommand)));
        vehicleTools.Children.Add(ShownBy(BoundLabel(CommandButton("", nameof(OpenManufacturerRecommendationsCommand)), nameof(ManufacturerRecommendationsBadgeText)), nameof(ManufacturerRecommendationsBadgeVisibility)));
        vehicleTools.Children.Add(CommandButton("Oil Reset", nameof(OpenVehicleOilResetCommand)));
        vehicleTools.Children.Add(CommandButton("All Services", nameof(AllServicesCommand)));
        vehicleTools.Children.Add(ShownBy(BoundLabel(CommandButton("", nameof(OpenVehicleInsightsCommand)), nameof(VehicleInsightsReopenBadgeText)), nameof(LegacyVehicleInsightsReopenVisibility)));
        vehicleTools.Children.Add(ShownBy(CommandButton("Highlights", nameof(OpenVehicleInsightsCommand)), nameof(ModernVehicleHighlightsTriggerVisibility)));
        var insights = new StackPanel();
        insights.Children.Add(BoundText(nameof(VehicleInsightsVisitText)));
        insights.Children.Add(ShownBy(BoundText(nameof(VehicleInsightsRecommendationCountText)), nameof(VehicleInsightsRecommendationsVisibility)));
        insights.Children.Add(ShownBy(BoundText(nameof(VehicleInsightsPrivateComments)), nameof(VehicleInsightsPrivateCommentsVisibility)));
        insights.Children.Add(CommandButton("Close", nameof(CloseVehicleInsightsCommand)));
        var weather = new StackPanel { Orientation = Orientation.Horizontal };
        weather.Children.Add(CommandButton("Normal", nameof(OilNormalWeatherCommand)));
        weather.Children.Add(CommandButton("Extreme", nameof(OilExtremeWeatherCommand)));
        weather.Children.Add(BoundText(nameof(OilWeatherHint)));

        var banner = new StackPanel();
        banner.Children.Add(ShownBy(new StackPanel { Children = { BoundText(nameof(OneScreenSaleType)), BoundText(nameof(OneScreenSaleSummary)) } }, nameof(LegacyOneScreenOrderBannerVisibility)));
        banner.Children.Add(ShownBy(navigator, nameof(OpenOrderNavigatorVisibility)));
        banner.Children.Add(ShownBy(vehicleTools, nameof(OneScreenOrderBannerVisibility)));
        // The legacy drawer and the modern highlights panel show the same vehicle insights.
        banner.Children.Add(ShownBy(insights, nameof(VehicleInsightsDrawerVisibility)));
        banner.Children.Add(ShownBy(new StackPanel
        {
            Children = { BoundText(nameof(VehicleInsightsVisitText)), ShownBy(BoundText(nameof(VehicleInsightsPrivateComments)), nameof(ModernVehicleHighlightsDetailVisibility)), CommandButton("Close", nameof(CloseVehicleInsightsCommand)) },
        }, nameof(ModernVehicleHighlightsPanelVisibility)));
        banner.Children.Add(ShownBy(new TextBlock { Text = "Services" }, nameof(OneScreenServiceSectionVisibility)));
        banner.Children.Add(ShownBy(weather, nameof(OilWeatherToggleVisibility)));
        banner.Children.Add(ShownBy(new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Children = { CommandButton("Oil-Life Reset", nameof(OpenPaidOilResetCommand)), CommandButton("Dismiss", nameof(DismissPaidOilResetCommand)) },
        }, nameof(PaidOilResetVisibility)));
        return banner;
    }

    /// <summary>
    /// The one-screen sale context: the customer, the vehicle and their actions. It sits beside the
    /// cards, or at the top of the invoice rail when a narrow window compacts the layout.
    /// </summary>
    private StackPanel CreateOneScreenSaleContext(Button otherVehiclesButton, string visibilityPath)
    {
        var context = new StackPanel();
        context.Children.Add(BoundText(nameof(OneScreenCustomerTitle)));
        context.Children.Add(BoundText(nameof(OneScreenCustomerDetail)));
        context.Children.Add(CommandButton("Customer", nameof(OneScreenCustomerCommand)));
        context.Children.Add(ShownBy(CommandButton("Customer Info", nameof(OneScreenCustomerInfoCommand)), nameof(OneScreenCustomerInfoVisibility)));
        context.Children.Add(CommandButton("Fleet Account", nameof(OneScreenFleetAccountCommand)));
        context.Children.Add(BoundText(nameof(OneScreenRewardsText)));
        context.Children.Add(BoundLabel(CommandButton("", nameof(OneScreenRewardsCommand)), nameof(OneScreenRewardsActionText)));
        context.Children.Add(BoundText(nameof(OneScreenVehicleTitle)));
        context.Children.Add(BoundLabel(CommandButton("", nameof(OneScreenVehicleCommand)), nameof(OneScreenVehicleSearchButtonText)));
        context.Children.Add(CommandButton("Edit Vehicle", nameof(OneScreenVehicleIdentityCommand)));
        context.Children.Add(BoundText(nameof(OneScreenVehiclePlateText)));
        context.Children.Add(CommandButton("Plate", nameof(OneScreenVehiclePlateCommand)));
        context.Children.Add(BoundText(nameof(OneScreenVehicleVinText)));
        context.Children.Add(ShownBy(BoundText(nameof(OneScreenVehicleVinReviewText)), nameof(OneScreenVehicleVinReviewVisibility)));
        context.Children.Add(ShownBy(CommandButton("VIN", nameof(OneScreenVehicleVinCommand)), nameof(OneScreenVehicleVinActionVisibility)));
        context.Children.Add(BoundText(nameof(OneScreenVehicleEngineText)));
        context.Children.Add(ShownBy(BoundLabel(CommandButton("", nameof(OneScreenVehicleIdentifierCommand)), nameof(OneScreenVehicleIdentifierText)), nameof(OneScreenVehicleIdentifierVisibility)));
        context.Children.Add(BoundLabel(CommandButton("", nameof(OneScreenVehicleInfoCommand)), nameof(OneScreenVehicleOdometerText)));
        context.Children.Add(ShownBy(BoundLabel(CommandButton("", nameof(OneScreenCarfaxMileageReportingCommand)), nameof(OneScreenCarfaxMileageReportingText)), nameof(OneScreenCarfaxMileageReportingVisibility)));
        context.Children.Add(otherVehiclesButton);
        return ShownBy(context, visibilityPath);
    }

    /// <summary>
    /// The invoice rail: the order's context, its lines (each runs InvoiceLineCommand with the
    /// line), the totals and the invoice's commands.
    /// </summary>
    private UIElement CreateInvoiceRail()
    {
        var rail = new StackPanel();
        rail.Children.Add(ShownBy(new StackPanel { Children = { BoundText(nameof(InvoiceDocumentLabel)), BoundText(nameof(InvoiceNumber)) } }, nameof(LegacyInvoiceVisibility)));
        rail.Children.Add(ShownBy(new StackPanel { Children = { BoundText(nameof(PolishedInvoiceStatusText)), BoundText(nameof(PolishedInvoiceItemCountText)) } }, nameof(ModernOneScreenShellVisibility)));
        rail.Children.Add(ShownBy(new TextBlock { Text = "Read only" }, nameof(InvoiceReadOnlyVisibility)));
        rail.Children.Add(CreateOneScreenSaleContext(ShownBy(Labelled("Other Vehicles", CreateButton(this.OneScreenOtherVehicles_Click)), nameof(OneScreenOtherVehiclesVisibility)), nameof(OneScreenCompactInvoiceSaleVisibility)));
        rail.Children.Add(ShownBy(new StackPanel { Children = { BoundText(nameof(ActiveOrderCheckInTimeText)), BoundText(nameof(ActiveOrderElapsedText)) } }, nameof(ActiveOpenOrderTimingVisibility)));
        rail.Children.Add(ShownBy(new StackPanel { Children = { BoundText(nameof(ClosedOrderCheckInTimeText)), BoundText(nameof(ClosedOrderCheckOutTimeText)) } }, nameof(ClosedOrderTimingVisibility)));
        rail.Children.Add(ShownBy(new StackPanel
        {
            Children =
            {
                BoundText(nameof(InvoiceContextVehicle)),
                BoundText(nameof(InvoiceContextCustomer)),
                BoundText(nameof(InvoiceContextDetail)),
                ShownBy(CommandButton("Customer", nameof(InvoiceCustomerInfoCommand)), nameof(InvoiceContextActionVisibility)),
            },
        }, nameof(InvoiceContextVisibility)));
        rail.Children.Add(ShownBy(BoundText(nameof(InvoiceOilSpecText)), nameof(InvoiceOilSpecVisibility)));
        rail.Children.Add(ShownBy(BoundText(nameof(InvoiceFilterAllowanceText)), nameof(InvoiceFilterAllowanceVisibility)));
        rail.Children.Add(ShownBy(BoundText(nameof(InvoicePreferredOilFilterText)), nameof(InvoicePreferredOilFilterVisibility)));
        rail.Children.Add(InvoiceLineList());
        rail.Children.Add(new StackPanel { Orientation = Orientation.Horizontal, Children = { new TextBlock { Text = "Subtotal " }, BoundText(nameof(InvoiceSubtotalText)) } });
        rail.Children.Add(ShownBy(new StackPanel { Orientation = Orientation.Horizontal, Children = { BoundText(nameof(InvoiceDiscountLabel)), BoundText(nameof(InvoiceDiscountText)) } }, nameof(DiscountSummaryVisibility)));
        rail.Children.Add(new StackPanel { Orientation = Orientation.Horizontal, Children = { new TextBlock { Text = "Tax " }, BoundText(nameof(PolishedInvoiceTaxText)) } });
        rail.Children.Add(new StackPanel { Orientation = Orientation.Horizontal, Children = { new TextBlock { Text = "Total " }, BoundText(nameof(InvoiceTotalText)) } });
        rail.Children.Add(ShownBy(BoundText(nameof(PaymentAppliedText)), nameof(PendingPaymentVisibility)));
        rail.Children.Add(ShownBy(new StackPanel
        {
            Children =
            {
                CommandButton("Discount", nameof(DiscountCommand)),
                ShownBy(CommandButton("Remove Discount", nameof(RemoveDiscountCommand)), nameof(RemoveDiscountVisibility)),
                BoundLabel(CommandButton("", nameof(MakeInvoiceUntaxableCommand)), nameof(InvoiceTaxBulkButtonText)),
                CommandButton("Clear Invoice", nameof(ClearInvoiceCommand)),
                CommandButton("Invoice Actions", nameof(OpenInvoiceActionsCommand)),
            },
        }, nameof(InvoiceMutableActionsVisibility)));
        rail.Children.Add(BoundLabel(CommandButton("", nameof(CouponOrStickerCommand)), nameof(CouponOrStickerActionText)));
        rail.Children.Add(ShownBy(BoundText(nameof(InvoiceDiscountText)), nameof(CouponCheckoutDiscountSummaryVisibility)));
        rail.Children.Add(BoundLabel(CommandButton("", nameof(QuoteCommand)), nameof(InvoiceQuoteActionText)));
        rail.Children.Add(ShownBy(CommandButton("Print Quote", nameof(PrintQuoteCommand)), nameof(QuotePrintActionVisibility)));
        rail.Children.Add(BoundLabel(CommandButton("", nameof(PaymentCommand)), nameof(InvoicePaymentActionText)));
        return ShownBy(new ScrollViewer { Content = rail }, nameof(InvoiceVisibility));
    }

    /// <summary>
    /// Each invoice line is a button showing its name, quantity and total that runs
    /// InvoiceLineCommand with the line as parameter.
    /// </summary>
    private ItemsControl InvoiceLineList()
    {
        var button = new FrameworkElementFactory(typeof(Button));
        button.SetBinding(ButtonBase.CommandProperty, new Binding(nameof(InvoiceLineCommand)) { Source = this });
        button.SetBinding(ButtonBase.CommandParameterProperty, new Binding());
        var texts = new FrameworkElementFactory(typeof(StackPanel));
        foreach (var path in new[] { nameof(InvoiceLine.DisplayName), nameof(InvoiceLine.Quantity), nameof(InvoiceLine.LineTotal) })
        {
            var text = new FrameworkElementFactory(typeof(TextBlock));
            text.SetBinding(TextBlock.TextProperty, new Binding(path) { StringFormat = path == nameof(InvoiceLine.LineTotal) ? "C" : null });
            texts.AppendChild(text);
        }

        button.AppendChild(texts);
        var list = new ItemsControl { ItemTemplate = new DataTemplate { VisualTree = button } };
        list.SetBinding(ItemsControl.ItemsSourceProperty, nameof(InvoiceLines));
        return list;
    }

    /// <summary>
    /// Labels a button with a text property of the DataContext.
    /// </summary>
    private static Button BoundLabel(Button button, string path)
    {
        button.SetBinding(ContentControl.ContentProperty, path);
        return button;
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
