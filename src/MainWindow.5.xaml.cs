/*
 * Builds the main window's whole visual tree in code. InitializeComponent lays out a two-row
 * ShellRoot grid with a header and a workspace, then stacks every overlay over both rows. Nearly
 * every element is tied by a nameof path string to a property or command of the window, or of one
 * of the window's workflow objects, so these bindings deliver values only once a DataContext is in
 * place. Small static builders compose each panel, and the internal fields hold the elements that
 * the window's handlers and other code must reach again. The order of the Add*Overlays calls fixes
 * which dialog draws on top and which one takes the keys.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Data;

namespace MelreVo;

public partial class MainWindow : Window, INotifyPropertyChanged
{
    /// <summary>
    /// Every field is created by its initializer, so all of them exist before InitializeComponent
    /// runs, and that method can wire, fill and place them. Later handlers act on these same
    /// instances. ShellRoot becomes the window's Content: row 0 holds the header, row 1 holds the
    /// workspace, and every child added after those two is an overlay spanning both rows.
    /// </summary>
    internal Grid ShellRoot = new();
    internal TextBlock HeaderLogoMonogram = new();
    internal ToggleButton HeaderMoreToggle = new();
    internal Border WorkspaceSurface = new();
    internal Grid MainInteractionRoot = new();
    internal ColumnDefinition InvoiceRailColumn = new();
    /// <summary>
    /// Held in a field, unlike the lookup bar's other text box, so code can reach this odometer box
    /// by name. BoundInput binds it two-way to VehicleLookupOdometerText and updates on every
    /// keystroke.
    /// </summary>
    internal TextBox VehicleLookupOdometerInput = new();
    internal Grid SharedWorkspaceLayer = new();
    /// <summary>
    /// Sits first in SharedWorkspaceLayer, bottom-aligned, with the customer form workflow as its
    /// DataContext (see AddWorkspaceViews). Because it is first, it draws beneath the card area and
    /// every later view in that cell.
    /// </summary>
    internal CustomerConfirmationView CustomerConfirmationHost = new();
    internal WorkforceView WorkforceWorkspace = new();
    /// <summary>
    /// Column 1 of the sticky header above the cards, holding the expanded sale context. Being a
    /// field, the same ColumnDefinition stays reachable after it has joined its grid, as
    /// BodyOneScreenSaleColumn does for the card body.
    /// </summary>
    internal ColumnDefinition StickyOneScreenSaleColumn = new();
    internal ScrollViewer CardScrollViewer = new();
    /// <summary>
    /// Column 1 of the card body grid. The body's Other Vehicles button sits here, and the cards
    /// and the polished workspace take column 0 beside it.
    /// </summary>
    internal ColumnDefinition BodyOneScreenSaleColumn = new();
    /// <summary>
    /// CardList fills this instance with the card template, the WrapPanel and the Cards binding.
    /// CreateCardArea attaches CardItemsControl_SizeChanged to it, so the handler always receives
    /// this same list.
    /// </summary>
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
    /// <summary>
    /// A Canvas whose Width and Height are bound to StickerPreviewWidth and StickerPreviewHeight,
    /// so the designer's preview area takes the size those properties report.
    /// </summary>
    internal Canvas EnhancedStickerPreviewText = new();
    internal Border StaffSwitchOverlayRoot = new();
    /// <summary>
    /// Like SettingsPinPasswordBox, this box is fed through BoundSecret and emptied through
    /// ClearedWith, because a PasswordBox offers no bindable password.
    /// </summary>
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
    internal Border PrinterStatusOverlayRoot = new();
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
    /// <summary>
    /// The icon picker view is added to ShellRoot as an overlay in its own right, with no
    /// visibility binding made here. It is added after the custom service entry overlay, so it
    /// draws above that overlay.
    /// </summary>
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
    /// <summary>
    /// A translucent black Border (alpha 96 of 255), shown by DiscountOverlayVisibility. It is
    /// added immediately before DiscountOverlayRoot, so it dims everything beneath the discount
    /// view but not the view itself.
    /// </summary>
    internal Border DiscountOpenOrdersVisualScrim = new();
    /// <summary>
    /// DiscountOverlayRoot, StoreShiftOverlayRoot, CashEntryOverlayRoot and the other roots typed
    /// as views are added to ShellRoot as they are. Only the Border roots pass through Overlay(),
    /// which collapses them and adds the footer message row.
    /// </summary>
    internal DiscountOverlayView DiscountOverlayRoot = new();
    internal Border ChoiceOverlayRoot = new();
    internal StoreShiftOverlayView StoreShiftOverlayRoot = new();
    internal Border TimeClockPromptOverlayRoot = new();
    internal CashEntryOverlayView CashEntryOverlayRoot = new();
    internal Border ReportCustomRangeOverlayRoot = new();
    internal Border ReportCostSettingsOverlayRoot = new();
    internal Border OrderAdjustmentOverlayRoot = new();
    /// <summary>
    /// Raises CloseRequested and CopyRequested, which AddShiftAndUpdateOverlays forwards to the
    /// window's release-details click handlers.
    /// </summary>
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
    /// <summary>
    /// OneScreenFleetDialog, like the customer and vehicle dialog Borders below it, is the inner
    /// panel that Fill loads inside its full-window overlay root. Code can therefore reach the
    /// dialog apart from the overlay that surrounds it.
    /// </summary>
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
    /// <summary>
    /// This field's button is labelled ✕. An anonymous Back button in the same breakdown panel runs
    /// the same close handler.
    /// </summary>
    internal Button F1TransactionBreakdownCloseButton = new();
    /// <summary>
    /// Raises CancelRequested and SubmitRequested instead of running window commands.
    /// AddSummaryAndStatusOverlays maps these events to closing and saving the fleet payment.
    /// </summary>
    internal FleetPaymentView FleetPaymentOverlayRoot = new();
    internal OrderPhotoOverlayView OrderPhotoOverlayRoot = new();
    internal RewardsOverlayView RewardsOverlayRoot = new();
    internal RewardStatementPromptOverlayView RewardStatementPromptOverlayRoot = new();
    internal Border VehicleFitmentLoadingOverlayRoot = new();
    /// <summary>
    /// BusyOverlayRoot's DataContext is bound to ApplicationStatusScreen, so its visibility path is
    /// read from that workflow rather than from the window.
    /// </summary>
    internal BusyOverlayView BusyOverlayRoot = new();

    /// <summary>
    /// Builds the shell in a fixed order: an Auto-height header row and a star row, the header in
    /// row 0, and WorkspaceSurface in row 1 with its background bound. Then come the splash, the
    /// backdrop and the eight overlay groups, each landing above everything added before it.
    /// Content is assigned once the tree is complete. All bindings made here are path bindings
    /// against the DataContext: none of them resolves until a DataContext is set, and from then on
    /// each follows the window's change notices.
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

    /// <summary>
    /// Returns a vertical stack of three parts: the legacy header row, the modern one-screen header
    /// view and the subscription banner, each shown by its own property. The legacy row runs left
    /// to right: logo, titles, screen title, navigation buttons, the operations strip, the More
    /// toggle and the panel that the toggle can reveal.
    /// </summary>
    private UIElement CreateHeader()
    {
        var header = new StackPanel { Orientation = Orientation.Horizontal };

        var logo = new Grid();
        // The logo Grid has no Background, so it receives the mouse only where the monogram text
        // is drawn. A press on the text bubbles up to the Grid and reaches
        // HeaderLogo_MouseLeftButtonDown.
        logo.MouseLeftButtonDown += this.HeaderLogo_MouseLeftButtonDown;
        // The monogram shows BusinessDisplayTitle exactly as bound; no converter or string format
        // is applied here.
        HeaderLogoMonogram.SetBinding(TextBlock.TextProperty, nameof(BusinessDisplayTitle));
        logo.Children.Add(HeaderLogoMonogram);
        header.Children.Add(logo);

        // The inner StackPanel keeps its default vertical orientation, so HeaderEyebrow sits above
        // HeaderTitle.
        header.Children.Add(new StackPanel { Children = { BoundText(nameof(HeaderEyebrow)), BoundText(nameof(HeaderTitle)) } });
        // ScreenTitle and ScreenSubtitle show only while HeaderCenterVisibility allows. The same
        // ScreenTitle also heads the payment overlay.
        header.Children.Add(ShownBy(new StackPanel { Children = { BoundText(nameof(ScreenTitle)), BoundText(nameof(ScreenSubtitle)) } }, nameof(HeaderCenterVisibility)));
        // Back, Home and Start New are each shown by a separate property, so any combination of
        // the three can appear together.
        header.Children.Add(ShownBy(CommandButton("Back", nameof(BackCommand)), nameof(BackVisibility)));
        header.Children.Add(ShownBy(CommandButton("Home", nameof(HomeCommand)), nameof(HomeVisibility)));
        header.Children.Add(ShownBy(CommandButton("Start New", nameof(StartNewCommand)), nameof(StartNewVisibility)));
        // The Sync label comes from SyncButtonText, and the empty literal label is replaced once
        // the binding resolves. Sync and Settings share SetupNavigationVisibility, so they appear
        // and disappear together.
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

        // A full header shows these buttons in its row; a compact one folds them behind More.
        HeaderMoreToggle.Content = "More";
        // The toggle is shown only while CompactHeaderNavigationVisibility allows. Its IsChecked
        // is not bound here; the panel's style trigger only reads it, so the toggle keeps whatever
        // state the user left it in.
        header.Children.Add(ShownBy(HeaderMoreToggle, nameof(CompactHeaderNavigationVisibility)));
        // This panel's Visibility comes from its Style, not from ShownBy. A local binding would
        // outrank both the style setter and the trigger, and the More toggle could then no longer
        // open the panel. With the toggle unchecked, the panel follows
        // FullHeaderNavigationVisibility. Checking the toggle forces Visible, and unchecking it
        // hands control back to that property.
        var more = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Style = new Style(typeof(StackPanel))
            {
                Setters = { new Setter(VisibilityProperty, new Binding(nameof(FullHeaderNavigationVisibility))) },
                Triggers = { new DataTrigger { Binding = new Binding(nameof(ToggleButton.IsChecked)) { Source = HeaderMoreToggle }, Value = true, Setters = { new Setter(VisibilityProperty, Visibility.Visible) } } },
            },
            Children =
            {
                ShownBy(BoundLabel(CommandButton("", nameof(SupportCommand)), nameof(SupportPhoneDisplay)), nameof(SupportPhoneVisibility)),
                CommandButton("Switch User", nameof(SwitchUserCommand)),
                CommandButton("Sign Out", nameof(LogoutCommand)),
                CommandButton("Quit", nameof(QuitCommand)),
            },
        };
        // Added with no ShownBy, for the precedence reason given at its Style.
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

    /// <summary>
    /// Builds MainInteractionRoot. Column 0 holds a DockPanel with the lookup bar at the top, the
    /// footer at the bottom and SharedWorkspaceLayer filling the rest; column 1 holds the invoice
    /// rail. The order in which children join the DockPanel matters, because its last child takes
    /// all remaining space.
    /// </summary>
    private UIElement CreateMainInteraction()
    {
        // Column 0 is star-sized, so the workspace takes whatever width InvoiceRailColumn leaves
        // over.
        MainInteractionRoot.ColumnDefinitions.Add(new ColumnDefinition());
        // InvoiceRailColumn is a field so its width can be set elsewhere. The invoice rail is placed
        // in it, and the workspace occupies column 0.
        MainInteractionRoot.ColumnDefinitions.Add(InvoiceRailColumn);

        var workspace = new DockPanel();

        var lookupBar = new StackPanel { Orientation = Orientation.Horizontal };
        // Category Settings runs ServiceCategorySettings_Click rather than a command, so no
        // CanExecute governs it. Only its visibility property hides it.
        lookupBar.Children.Add(ShownBy(Labelled("Category Settings", CreateButton(this.ServiceCategorySettings_Click)), nameof(ServiceCategorySettingsButtonVisibility)));
        // The vehicle lookup row binds InputText, PrimaryCommand and PrimaryButtonText exactly as
        // the standard input row does, so either row edits the same text and runs the same
        // command. This row also adds the odometer box and its error note.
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
        // The lookup bar is horizontal, so the rows from CreateInputRow sit to the right of the
        // vehicle lookup row. At most one of these rows shows at a time.
        lookupBar.Children.Add(CreateInputRow());
        // Docking Top, before the footer and the layer are added, gives the bar its own band above
        // both.
        DockPanel.SetDock(lookupBar, Dock.Top);
        workspace.Children.Add(lookupBar);

        // The full and the compact footer take turns; the modern one-screen workspace brings its
        // own footer in place of both.
        var footer = new StackPanel { Orientation = Orientation.Horizontal };
        // The full footer has shift summary, version and feedback buttons followed by four status
        // texts. The compact footer keeps only version, feedback and FooterRight, each as a new
        // element bound to the same property.
        var fullFooter = new StackPanel { Orientation = Orientation.Horizontal };
        fullFooter.Children.Add(BoundLabel(CreateButton(this.ShiftSummary_Click), nameof(ShiftSummaryText)));
        fullFooter.Children.Add(BoundLabel(CreateButton(this.VersionDetails_Click), nameof(VersionStatusText)));
        // Each footer gets its own Button with FeedbackOpen_Click, because an element can have
        // only one parent. Both buttons open the same feedback overlay.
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
        // Stop Sharing runs RemoteSupportStop_Click, the same handler as the feedback overlay's
        // Stop Remote Support button. It is shown by RemoteSupportSharingVisibility under either
        // footer layout.
        footer.Children.Add(ShownBy(Labelled("Stop Sharing", CreateButton(RemoteSupportStop_Click)), nameof(RemoteSupportSharingVisibility)));
        footer.Children.Add(ShownBy(new ModernOneScreenFooterView(), nameof(ModernOneScreenShellVisibility)));
        // The footer comes before the workspace in the visual tree, so its buttons take no keyboard
        // focus; otherwise autofocus and Enter would press them ahead of the screen's own steps.
        footer.Resources.Add(typeof(Button), new Style(typeof(Button)) { Setters = { new Setter(FocusableProperty, false) } });
        // Docked Bottom and added before SharedWorkspaceLayer, so the layer, which is added last,
        // fills the space between the bar and the footer.
        DockPanel.SetDock(footer, Dock.Bottom);
        workspace.Children.Add(footer);

        // All children share the Grid's single cell and overlap. A child added later draws on top
        // of the earlier ones while it is visible, so each is shown only by its screen's Visibility.
        SharedWorkspaceLayer.Children.Add(CustomerConfirmationHost);
        // The workforce view gets its visibility and PIN wiring in AddWorkspaceViews. Here it only
        // takes its place above the customer confirmation host.
        SharedWorkspaceLayer.Children.Add(WorkforceWorkspace);
        // The card area comes third, so every view added after it draws over the cards while that
        // view is shown.
        SharedWorkspaceLayer.Children.Add(CreateCardArea());
        // The login view is local rather than a field; only its password box and its visibility
        // are wired here.
        var login = new LoginDeviceView();
        // Each keystroke copies the password into PasswordText. When LoginScreen raises Password
        // and PasswordText is empty at that moment, the box is emptied as well. The emptiness test
        // reads the window's PasswordText, not the workflow's Password.
        ClearedWith(BoundSecret(login.LoginPasswordBox, value => PasswordText = value), LoginScreen, nameof(LoginWorkflow.Password), () => PasswordText);
        // A failed sign-in sets the workflow's feedback outside any shell refresh, so the window's
        // LoginFeedback* copies that the form reads follow the workflow's change notices.
        LoginScreen.PropertyChanged += (_, e) => OnPropertyChanged("Login" + e.PropertyName);
        // Added after the card area, so when LoginVisibility shows it, the login form draws above
        // the cards.
        SharedWorkspaceLayer.Children.Add(ShownBy(login, nameof(LoginVisibility)));
        // Must run after the four children above are in the layer. It inserts the watermark at
        // index 0, beneath them, and appends the remaining screen views after them.
        AddWorkspaceViews();
        workspace.Children.Add(SharedWorkspaceLayer);

        // The DockPanel has no Grid.Column set, so it stays in column 0. The invoice rail is moved
        // to column 1 below.
        MainInteractionRoot.Children.Add(workspace);
        var invoiceRail = CreateInvoiceRail();
        Grid.SetColumn(invoiceRail, 1);
        MainInteractionRoot.Children.Add(invoiceRail);
        return MainInteractionRoot;
    }

    /// <summary>
    /// A DockPanel whose top band is the sticky header (order banner in column 0, expanded sale
    /// context in column 1) and whose remaining space is CardScrollViewer. The banner and sale
    /// context therefore stay in place while the cards scroll.
    /// </summary>
    private UIElement CreateCardArea()
    {
        var cardArea = new DockPanel();

        var stickyHeader = new Grid();
        stickyHeader.ColumnDefinitions.Add(new ColumnDefinition());
        stickyHeader.ColumnDefinitions.Add(StickyOneScreenSaleColumn);
        stickyHeader.Children.Add(CreateOneScreenOrderBanner());
        // A visual can have only one parent, so each of the three Other Vehicles buttons is a
        // separate instance: one in this sticky sale context, one in the card body and one in the
        // invoice rail. All three run OneScreenOtherVehicles_Click and share one visibility
        // property.
        var stickyOtherVehiclesButton = ShownBy(Labelled("Other Vehicles", CreateButton(this.OneScreenOtherVehicles_Click)), nameof(OneScreenOtherVehiclesVisibility));
        // This sticky copy of the sale context is shown by OneScreenExpandedSaleContextVisibility.
        // The invoice rail builds a second copy, shown by OneScreenCompactInvoiceSaleVisibility.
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
        // CardItemsControl_SizeChanged runs each time layout changes the card list's actual size,
        // including the first layout pass.
        CardItemsControl.SizeChanged += this.CardItemsControl_SizeChanged;
        // With no Grid.SetColumn call this stays in column 0, beside the button in column 1. The
        // services pager sits under the cards, in the row that their paged layout keeps for it.
        var servicePager = new StackPanel { Orientation = Orientation.Horizontal };
        // Their ids take the focus back after a page move, as NavigateServicePage asks.
        servicePager.Children.Add(Identified(CommandButton("Previous", nameof(ServicePreviousPageCommand)), "services-page-prev"));
        // The page text and the range text sit between the Previous and Next buttons.
        servicePager.Children.Add(BoundText(nameof(ServicePaginationPageText)));
        servicePager.Children.Add(BoundText(nameof(ServicePaginationRangeText)));
        servicePager.Children.Add(Identified(CommandButton("Next", nameof(ServiceNextPageCommand)), "services-page-next"));
        // The legacy cards and their pager stack vertically in body column 0, the same cell as the
        // polished workspace added next. Both overlap there, and each is shown by its own
        // property.
        body.Children.Add(ShownBy(new StackPanel { Children = { CardList(CardItemsControl, nameof(Cards), nameof(CardCommand)), ShownBy(servicePager, nameof(ServicePaginationVisibility)) } }, nameof(LegacyCardsVisibility)));
        // The modern one-screen workspace lists the same cards as service rows in their place,
        // beside the sale context.
        body.Children.Add(ShownBy(new OneScreenPolishedWorkspaceView { Host = this }, nameof(PolishedOneScreenWorkspaceVisibility)));

        // Everything in the body scrolls together inside CardScrollViewer: the cards, the pager,
        // the polished workspace and the body's Other Vehicles button.
        CardScrollViewer.Content = body;
        // CardScrollViewerVisibility hides the whole scrolling area. The sticky header has no
        // visibility binding of its own, so only its children's properties decide what it shows.
        cardArea.Children.Add(ShownBy(CardScrollViewer, nameof(CardScrollViewerVisibility)));
        return cardArea;
    }

    /// <summary>
    /// The standard input and the product search; the vehicle lookup has its own row in the lookup
    /// bar, so at most one of the three shows.
    /// </summary>
    private UIElement CreateInputRow()
    {
        // Both rows bind their TextBox two-way on every keystroke. The standard row's box shares
        // InputText with the vehicle lookup row's box.
        var standard = new StackPanel { Orientation = Orientation.Horizontal };
        standard.Children.Add(BoundText(nameof(InputLabel)));
        standard.Children.Add(BoundInput(nameof(InputText)));
        standard.Children.Add(BoundLabel(CommandButton("", nameof(PrimaryCommand)), nameof(PrimaryButtonText)));
        var productSearch = new StackPanel { Orientation = Orientation.Horizontal };
        productSearch.Children.Add(BoundText(nameof(ProductSearchLabel)));
        productSearch.Children.Add(BoundInput(nameof(ProductPageSearchText)));
        productSearch.Children.Add(BoundText(nameof(ProductSearchResultText)));
        // There are two levels of visibility: InputVisibility hides both rows at once, and each
        // row also needs its own property to show.
        return ShownBy(new StackPanel { Children = { ShownBy(standard, nameof(StandardInputVisibility)), ShownBy(productSearch, nameof(ProductSearchInputVisibility)) } }, nameof(InputVisibility));
    }

    /// <summary>
    /// The banner above the cards: the one-screen sale, the open-order navigator, the vehicle's
    /// reports and highlights, the oil weather choice of the viscosity screen and the oil-life
    /// reset offered once an oil change is paid.
    /// </summary>
    private UIElement CreateOneScreenOrderBanner()
    {
        // The navigator steps through open orders with Previous and Next, with
        // OpenOrderNavigatorPositionText between them.
        var navigator = new StackPanel { Orientation = Orientation.Horizontal };
        navigator.Children.Add(CommandButton("Previous", nameof(PreviousOpenOrderCommand)));
        navigator.Children.Add(BoundText(nameof(OpenOrderNavigatorPositionText)));
        navigator.Children.Add(CommandButton("Next", nameof(NextOpenOrderCommand)));
        // Specs, History, Visit History, Sale Details, Oil Reset and All Services have no
        // visibility of their own, so they show whenever OneScreenOrderBannerVisibility shows the
        // row. Their command's CanExecute still decides whether each is enabled.
        var vehicleTools = new StackPanel { Orientation = Orientation.Horizontal };
        vehicleTools.Children.Add(CommandButton("Specs", nameof(VehicleSpecsCommand)));
        vehicleTools.Children.Add(CommandButton("History", nameof(VehicleHistoryCommand)));
        vehicleTools.Children.Add(CommandButton("Visit History", nameof(VehicleVisitHistoryCommand)));
        vehicleTools.Children.Add(CommandButton("Sale Details", nameof(OneScreenSaleDetailsCommand)));
        // The manufacturer recommendations button takes its label from the badge text and shows
        // only while the badge visibility allows.
        vehicleTools.Children.Add(ShownBy(BoundLabel(CommandButton("", nameof(OpenManufacturerRecommendationsCommand)), nameof(ManufacturerRecommendationsBadgeText)), nameof(ManufacturerRecommendationsBadgeVisibility)));
        vehicleTools.Children.Add(CommandButton("Oil Reset", nameof(OpenVehicleOilResetCommand)));
        vehicleTools.Children.Add(CommandButton("All Services", nameof(AllServicesCommand)));
        // Two entry points run the same OpenVehicleInsightsCommand: the legacy reopen badge here
        // and the modern Highlights button on the next line, each under its own visibility
        // property.
        vehicleTools.Children.Add(ShownBy(BoundLabel(CommandButton("", nameof(OpenVehicleInsightsCommand)), nameof(VehicleInsightsReopenBadgeText)), nameof(LegacyVehicleInsightsReopenVisibility)));
        vehicleTools.Children.Add(ShownBy(CommandButton("Highlights", nameof(OpenVehicleInsightsCommand)), nameof(ModernVehicleHighlightsTriggerVisibility)));
        // The legacy insights drawer holds the visit text, the recommendation count, the private
        // comments and Close. The count and the comments each also need their own visibility
        // property.
        var insights = new StackPanel();
        insights.Children.Add(BoundText(nameof(VehicleInsightsVisitText)));
        insights.Children.Add(ShownBy(BoundText(nameof(VehicleInsightsRecommendationCountText)), nameof(VehicleInsightsRecommendationsVisibility)));
        insights.Children.Add(ShownBy(BoundText(nameof(VehicleInsightsPrivateComments)), nameof(VehicleInsightsPrivateCommentsVisibility)));
        insights.Children.Add(CommandButton("Close", nameof(CloseVehicleInsightsCommand)));
        // Normal and Extreme run separate commands, and OilWeatherHint is shown beside them.
        var weather = new StackPanel { Orientation = Orientation.Horizontal };
        weather.Children.Add(CommandButton("Normal", nameof(OilNormalWeatherCommand)));
        weather.Children.Add(CommandButton("Extreme", nameof(OilExtremeWeatherCommand)));
        weather.Children.Add(BoundText(nameof(OilWeatherHint)));

        // The banner stacks its sections vertically in this order. A section whose visibility
        // property is Collapsed takes no space.
        var banner = new StackPanel();
        // OneScreenSaleType and OneScreenSaleSummary also appear in the sale details overlay.
        banner.Children.Add(ShownBy(new StackPanel { Children = { BoundText(nameof(OneScreenSaleType)), BoundText(nameof(OneScreenSaleSummary)) } }, nameof(LegacyOneScreenOrderBannerVisibility)));
        banner.Children.Add(ShownBy(navigator, nameof(OpenOrderNavigatorVisibility)));
        banner.Children.Add(ShownBy(vehicleTools, nameof(OneScreenOrderBannerVisibility)));
        // The legacy drawer and the modern highlights panel show the same vehicle insights.
        banner.Children.Add(ShownBy(insights, nameof(VehicleInsightsDrawerVisibility)));
        // The modern highlights panel reuses the visit text and the private comments. Unlike the
        // drawer it shows no recommendation count, and its comments need
        // ModernVehicleHighlightsDetailVisibility.
        banner.Children.Add(ShownBy(new StackPanel
        {
            Children = { BoundText(nameof(VehicleInsightsVisitText)), ShownBy(BoundText(nameof(VehicleInsightsPrivateComments)), nameof(ModernVehicleHighlightsDetailVisibility)), CommandButton("Close", nameof(CloseVehicleInsightsCommand)) },
        }, nameof(ModernVehicleHighlightsPanelVisibility)));
        banner.Children.Add(ShownBy(new TextBlock { Text = "Services" }, nameof(OneScreenServiceSectionVisibility)));
        banner.Children.Add(ShownBy(weather, nameof(OilWeatherToggleVisibility)));
        // Shown by PaidOilResetVisibility, the same property that shows the corner panel added in
        // AddInvoiceOverlays, so this row and that panel appear together.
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
        // Called twice: once for the sticky header and once for the invoice rail. Each call builds
        // new elements bound to the same window properties, so both copies always show the same
        // customer and vehicle data.
        var context = new StackPanel();
        context.Children.Add(BoundText(nameof(OneScreenCustomerTitle)));
        context.Children.Add(BoundText(nameof(OneScreenCustomerDetail)));
        context.Children.Add(CommandButton("Customer", nameof(OneScreenCustomerCommand)));
        context.Children.Add(ShownBy(CommandButton("Customer Info", nameof(OneScreenCustomerInfoCommand)), nameof(OneScreenCustomerInfoVisibility)));
        context.Children.Add(CommandButton("Fleet Account", nameof(OneScreenFleetAccountCommand)));
        context.Children.Add(BoundText(nameof(OneScreenRewardsText)));
        // The rewards button's label comes from OneScreenRewardsActionText, and
        // OneScreenRewardsText is shown just above it.
        context.Children.Add(BoundLabel(CommandButton("", nameof(OneScreenRewardsCommand)), nameof(OneScreenRewardsActionText)));
        context.Children.Add(BoundText(nameof(OneScreenVehicleTitle)));
        // The vehicle search button's label comes from OneScreenVehicleSearchButtonText. Edit
        // Vehicle, below it, runs a separate identity command.
        context.Children.Add(BoundLabel(CommandButton("", nameof(OneScreenVehicleCommand)), nameof(OneScreenVehicleSearchButtonText)));
        context.Children.Add(CommandButton("Edit Vehicle", nameof(OneScreenVehicleIdentityCommand)));
        context.Children.Add(BoundText(nameof(OneScreenVehiclePlateText)));
        context.Children.Add(CommandButton("Plate", nameof(OneScreenVehiclePlateCommand)));
        context.Children.Add(BoundText(nameof(OneScreenVehicleVinText)));
        // The VIN review text and the VIN button each have their own visibility, so the review
        // note can show without the button, or the button without the note.
        context.Children.Add(ShownBy(BoundText(nameof(OneScreenVehicleVinReviewText)), nameof(OneScreenVehicleVinReviewVisibility)));
        context.Children.Add(ShownBy(CommandButton("VIN", nameof(OneScreenVehicleVinCommand)), nameof(OneScreenVehicleVinActionVisibility)));
        context.Children.Add(BoundText(nameof(OneScreenVehicleEngineText)));
        // This identifier button shares OneScreenVehicleIdentifierVisibility with the identifier
        // field inside the plate overlay.
        context.Children.Add(ShownBy(BoundLabel(CommandButton("", nameof(OneScreenVehicleIdentifierCommand)), nameof(OneScreenVehicleIdentifierText)), nameof(OneScreenVehicleIdentifierVisibility)));
        // OneScreenVehicleOdometerText also serves as the label of the vehicle info button.
        context.Children.Add(BoundLabel(CommandButton("", nameof(OneScreenVehicleInfoCommand)), nameof(OneScreenVehicleOdometerText)));
        // The mileage-reporting button shows its own bound text as its label and appears under its
        // own visibility property.
        context.Children.Add(ShownBy(BoundLabel(CommandButton("", nameof(OneScreenCarfaxMileageReportingCommand)), nameof(OneScreenCarfaxMileageReportingText)), nameof(OneScreenCarfaxMileageReportingVisibility)));
        // The vehicle's last visit with its oil and filter; Re-use adds both again at today's prices.
        context.Children.Add(ShownBy(new StackPanel
        {
            Children =
            {
                new TextBlock { Text = "Last visit" }, BoundText(nameof(OneScreenLastVisitText)),
                new TextBlock { Text = "Last oil" }, BoundText(nameof(OneScreenLastOilText)),
                new TextBlock { Text = "Last filter" }, BoundText(nameof(OneScreenLastFilterText)),
                ShownBy(CommandButton("Re-use", nameof(OneScreenReuseLastServiceCommand)), nameof(OneScreenReuseVisibility)),
            },
        }, nameof(OneScreenLastServiceVisibility)));
        // The caller's Other Vehicles button goes last. Passing it in lets each copy own a
        // separate instance.
        context.Children.Add(otherVehiclesButton);
        // The visibility path chosen by the caller decides which copy shows: expanded beside the
        // cards or compact in the rail.
        return ShownBy(context, visibilityPath);
    }

    /// <summary>
    /// The invoice rail: the order's context, its lines (each runs InvoiceLineCommand with the
    /// line), the totals and the invoice's commands.
    /// </summary>
    private UIElement CreateInvoiceRail()
    {
        // The rail stacks from top to bottom: document header, polished status, read-only note,
        // compact sale context, order timing, order context, oil and filter notes, the lines, the
        // totals and the actions.
        var rail = new StackPanel();
        rail.Children.Add(ShownBy(new StackPanel { Children = { BoundText(nameof(InvoiceDocumentLabel)), BoundText(nameof(InvoiceNumber)) } }, nameof(LegacyInvoiceVisibility)));
        // The polished status and item count share ModernOneScreenShellVisibility with the modern
        // header and footer views.
        rail.Children.Add(ShownBy(new StackPanel { Children = { BoundText(nameof(PolishedInvoiceStatusText)), BoundText(nameof(PolishedInvoiceItemCountText)) } }, nameof(ModernOneScreenShellVisibility)));
        rail.Children.Add(ShownBy(new TextBlock { Text = "Read only" }, nameof(InvoiceReadOnlyVisibility)));
        // The compact copy of the sale context, with its own third Other Vehicles button.
        rail.Children.Add(CreateOneScreenSaleContext(ShownBy(Labelled("Other Vehicles", CreateButton(this.OneScreenOtherVehicles_Click)), nameof(OneScreenOtherVehiclesVisibility)), nameof(OneScreenCompactInvoiceSaleVisibility)));
        // Open orders show check-in and elapsed time. Closed orders show check-in and check-out
        // times under a separate property.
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
        // InvoiceLineList builds one button per invoice line.
        rail.Children.Add(InvoiceLineList());
        // Subtotal, Tax and Total always show; only the discount line has a visibility property.
        rail.Children.Add(new StackPanel { Orientation = Orientation.Horizontal, Children = { new TextBlock { Text = "Subtotal " }, BoundText(nameof(InvoiceSubtotalText)) } });
        rail.Children.Add(ShownBy(new StackPanel { Orientation = Orientation.Horizontal, Children = { BoundText(nameof(InvoiceDiscountLabel)), BoundText(nameof(InvoiceDiscountText)) } }, nameof(DiscountSummaryVisibility)));
        rail.Children.Add(new StackPanel { Orientation = Orientation.Horizontal, Children = { new TextBlock { Text = "Tax " }, BoundText(nameof(PolishedInvoiceTaxText)) } });
        rail.Children.Add(new StackPanel { Orientation = Orientation.Horizontal, Children = { new TextBlock { Text = "Total " }, BoundText(nameof(InvoiceTotalText)) } });
        // PaymentAppliedText shows here and in the payment overlay, under the same
        // PendingPaymentVisibility.
        rail.Children.Add(ShownBy(BoundText(nameof(PaymentAppliedText)), nameof(PendingPaymentVisibility)));
        // The five invoice actions share InvoiceMutableActionsVisibility. Remove Discount also
        // needs RemoveDiscountVisibility.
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
        // The coupon or sticker, quote and payment buttons have no visibility property; only their
        // bound labels change.
        rail.Children.Add(BoundLabel(CommandButton("", nameof(CouponOrStickerCommand)), nameof(CouponOrStickerActionText)));
        // InvoiceDiscountText shows a second time here, under the coupon checkout property,
        // separately from the discount line in the totals.
        rail.Children.Add(ShownBy(BoundText(nameof(InvoiceDiscountText)), nameof(CouponCheckoutDiscountSummaryVisibility)));
        rail.Children.Add(BoundLabel(CommandButton("", nameof(QuoteCommand)), nameof(InvoiceQuoteActionText)));
        rail.Children.Add(ShownBy(CommandButton("Print Quote", nameof(PrintQuoteCommand)), nameof(QuotePrintActionVisibility)));
        rail.Children.Add(BoundLabel(CommandButton("", nameof(PaymentCommand)), nameof(InvoicePaymentActionText)));
        // The whole rail scrolls inside its own ScrollViewer and hides with InvoiceVisibility; the
        // caller places it in column 1.
        return ShownBy(new ScrollViewer { Content = rail }, nameof(InvoiceVisibility));
    }

    /// <summary>
    /// Each invoice line is a button showing its name, quantity and total that runs
    /// InvoiceLineCommand with the line as parameter.
    /// </summary>
    private ItemsControl InvoiceLineList()
    {
        // Bindings in a FrameworkElementFactory template are created only when a line's button is
        // generated. Source = this points the command at the window, because each generated
        // button's DataContext is its InvoiceLine.
        var button = new FrameworkElementFactory(typeof(Button));
        button.SetBinding(ButtonBase.CommandProperty, new Binding(nameof(InvoiceLineCommand)) { Source = this });
        // An empty Binding passes the line itself as the CommandParameter.
        button.SetBinding(ButtonBase.CommandParameterProperty, new Binding());
        var texts = new FrameworkElementFactory(typeof(StackPanel));
        // One TextBlock per property, stacked vertically: name, then quantity, then total.
        foreach (var path in new[] { nameof(InvoiceLine.DisplayName), nameof(InvoiceLine.Quantity), nameof(InvoiceLine.LineTotal) })
        {
            var text = new FrameworkElementFactory(typeof(TextBlock));
            // Only LineTotal gets the "C" currency format; for example, 12.5 shows as $12.50 under
            // an en-US culture. The other two pass a null format and show unformatted.
            text.SetBinding(TextBlock.TextProperty, new Binding(path) { StringFormat = path == nameof(InvoiceLine.LineTotal) ? "C" : null });
            texts.AppendChild(text);
        }

        button.AppendChild(texts);
        var list = new ItemsControl { ItemTemplate = new DataTemplate { VisualTree = button } };
        // The InvoiceLines path is resolved against the rail's inherited DataContext.
        list.SetBinding(ItemsControl.ItemsSourceProperty, nameof(InvoiceLines));
        return list;
    }

    /// <summary>
    /// Labels a button with a text property of the DataContext.
    /// </summary>
    private static Button BoundLabel(Button button, string path)
    {
        // Content binds one-way by default, so the label follows the property, and the literal
        // text passed to CommandButton is replaced once the binding resolves.
        button.SetBinding(ContentControl.ContentProperty, path);
        return button;
    }

    /// <summary>
    /// The views that the screens show over the card area, each shown by its screen's Visibility
    /// property and bound to its workflow or to the window.
    /// </summary>
    private void AddWorkspaceViews()
    {
        // Inserted first so that it draws beneath everything else in the cell.
        var watermark = new Image { Opacity = 0.08, MaxWidth = 480, IsHitTestVisible = false };
        // BusinessLogoSource drives the watermark image. At 8% opacity and with hit testing off,
        // it neither hides nor blocks the views above it.
        watermark.SetBinding(Image.SourceProperty, nameof(BusinessLogoSource));
        // Insert(0) rather than Add places the watermark before the confirmation host, workforce
        // view, card area and login, which are already in the layer.
        SharedWorkspaceLayer.Children.Insert(0, ShownBy(watermark, nameof(WorkspaceWatermarkVisibility)));

        // The confirmation forms sit at the bottom, below the cards that carry their Next and
        // Change actions.
        CustomerConfirmationHost.VerticalAlignment = VerticalAlignment.Bottom;
        // Hosted binds the DataContext to CustomerFormScreen with the window as source, so the
        // confirmation host's own bindings read the customer form workflow.
        Hosted(CustomerConfirmationHost, nameof(CustomerConfirmVisibility), nameof(CustomerFormScreen));
        // ShownBy has no source, so WorkforceVisibility is read from the view's inherited
        // DataContext.
        ShownBy(WorkforceWorkspace, nameof(WorkforceVisibility));
        // Both workforce PIN boxes write straight into the workflow. Each is emptied when the
        // workflow raises Pin or ConfirmPin and that value is empty.
        ClearedWith(BoundSecret(WorkforceWorkspace.WorkforcePinBox, value => WorkforceScreen.Pin = value), WorkforceScreen, nameof(WorkforceWorkflow.Pin), () => WorkforceScreen.Pin);
        ClearedWith(BoundSecret(WorkforceWorkspace.WorkforceConfirmPinBox, value => WorkforceScreen.ConfirmPin = value), WorkforceScreen, nameof(WorkforceWorkflow.ConfirmPin), () => WorkforceScreen.ConfirmPin);

        // The three secret boxes copy into window properties, but their clearing is triggered by
        // SecurityScreen's notices. A box empties only if its window copy is empty when the
        // matching notice arrives.
        var securityForm = new SecurityFormView();
        ClearedWith(BoundSecret(securityForm.CurrentSecretBox, value => CurrentPasswordText = value), SecurityScreen, nameof(SecurityWorkflow.CurrentSecret), () => CurrentPasswordText);
        ClearedWith(BoundSecret(securityForm.NewSecretBox, value => NewPasswordText = value), SecurityScreen, nameof(SecurityWorkflow.NewSecret), () => NewPasswordText);
        ClearedWith(BoundSecret(securityForm.ConfirmSecretBox, value => ConfirmPasswordText = value), SecurityScreen, nameof(SecurityWorkflow.ConfirmSecret), () => ConfirmPasswordText);

        var reports = new StackPanel();
        // OptionList makes one button per ReportRanges item, each running ReportRangeCommand with
        // that item's Key.
        reports.Children.Add(OptionList(nameof(ReportRanges), nameof(ReportRangeCommand)));
        // A dotted path: the window's ReportScreen, then its StatusText. The text therefore
        // follows the workflow's own change notices as well as a swap of ReportScreen.
        reports.Children.Add(BoundText($"{nameof(ReportScreen)}.{nameof(ReportWorkflow.StatusText)}"));
        reports.Children.Add(CommandButton("Print Report", nameof(PrintManagerReportCommand)));
        reports.Children.Add(ShownBy(CommandButton("Cost Settings", nameof(ReportCostSettingsCommand)), nameof(ReportCostSettingsAccessVisibility)));
        // Three read-only grids, one per row collection. No columns are declared, so each DataGrid
        // generates columns from its row type's public properties.
        foreach (var rowsPath in new[] { nameof(ReportFinancialRows), nameof(ReportOperationalRows), nameof(ReportPaymentMethods) })
        {
            var rows = new DataGrid { IsReadOnly = true };
            rows.SetBinding(ItemsControl.ItemsSourceProperty, rowsPath);
            reports.Children.Add(rows);
        }

        // The batch report panel, in order: four summary texts, a status line under its own
        // property, an empty-state block and the rows grid.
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

        // The eight Obd2 texts are stacked in a fixed vertical order, followed by Print.
        var obd2 = new StackPanel();
        foreach (var textPath in new[] { nameof(Obd2CodeText), nameof(Obd2SystemText), nameof(Obd2TitleText), nameof(Obd2DescriptionText), nameof(Obd2EstimateText), nameof(Obd2CausesText), nameof(Obd2SymptomsText), nameof(Obd2RelatedText) })
        {
            obd2.Children.Add(BoundText(textPath));
        }

        obd2.Children.Add(CommandButton("Print", nameof(Obd2PrintCommand)));

        // The price book directory: its status, its category actions and its rows, each running
        // the window's card command with the row's action.
        var priceBook = new StackPanel();
        // These paths are relative. The priceBook panel is wrapped by Hosted with
        // PriceBookWorkspaceScreen as its DataContext, so StatusText, EmptyTitle and the rest are
        // read from that workflow.
        priceBook.Children.Add(BoundText(nameof(PriceBookWorkspaceWorkflow.StatusText)));
        priceBook.Children.Add(ShownBy(BoundText(nameof(PriceBookWorkspaceWorkflow.EmptyTitle)), nameof(PriceBookWorkspaceWorkflow.EmptyVisibility)));
        // Create Category shows under RootActionVisibility. Edit Category, Create Subcategory and
        // Create Item all share CustomActionVisibility.
        foreach (var (actionPath, visibilityPath) in new[]
        {
            (nameof(PriceBookWorkspaceWorkflow.CreateCategoryAction), nameof(PriceBookWorkspaceWorkflow.RootActionVisibility)),
            (nameof(PriceBookWorkspaceWorkflow.EditCategoryAction), nameof(PriceBookWorkspaceWorkflow.CustomActionVisibility)),
            (nameof(PriceBookWorkspaceWorkflow.CreateSubcategoryAction), nameof(PriceBookWorkspaceWorkflow.CustomActionVisibility)),
            (nameof(PriceBookWorkspaceWorkflow.CreateItemAction), nameof(PriceBookWorkspaceWorkflow.CustomActionVisibility)),
        })
        {
            var action = ShownBy(new Button(), visibilityPath);
            // Each button's label is its ActionCard's Title, read through the workflow's action
            // property.
            action.SetBinding(ContentControl.ContentProperty, $"{actionPath}.{nameof(ActionCard.Title)}");
            // A binding with the window as its Source would read CardCommand at once, before the
            // constructor creates the commands; the ancestor lookup waits until the tree is built.
            action.SetBinding(ButtonBase.CommandProperty, new Binding("DataContext." + nameof(CardCommand)) { RelativeSource = new RelativeSource(RelativeSourceMode.FindAncestor, typeof(Window), 1) });
            // The parameter is the ActionCard itself, so CardCommand receives the same type here
            // as it does from the card lists.
            action.SetBinding(ButtonBase.CommandParameterProperty, actionPath);
            priceBook.Children.Add(action);
        }

        // The row template is a button whose parameter is the row's Action, not the row itself, so
        // CardCommand receives an ActionCard here too.
        var row = new FrameworkElementFactory(typeof(Button));
        row.SetBinding(ButtonBase.CommandProperty, new Binding(nameof(CardCommand)) { Source = this });
        row.SetBinding(ButtonBase.CommandParameterProperty, new Binding(nameof(PriceBookRow.Action)));
        var rowTexts = new FrameworkElementFactory(typeof(StackPanel));
        // Each row shows, top to bottom, its action's title, its SourceLabel and its PriceText.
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

        // Photos of a closed order show under whatever the history-detail screen draws above them.
        var orderPhotos = new OrderPhotosPanelView() { VerticalAlignment = VerticalAlignment.Bottom };

        // Each view is appended in list order, so a later entry draws over an earlier one when
        // both are visible. Hosted entries use a workflow as their DataContext; ShownBy entries
        // keep the inherited one. The tools and reprint views get neither binding here and simply
        // inherit the DataContext.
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
            SharedWorkspaceLayer.Children.Add(view);
        }
    }

    /// <summary>
    /// A view bound to one of the window's workflows: the DataContext is the workflow, so the
    /// Visibility binding names the window as its source.
    /// </summary>
    private T Hosted<T>(T view, string visibilityPath, string screenPath) where T : FrameworkElement
    {
        // Binding DataContext with Source = this reads screenPath from the window. If the window
        // replaces the workflow and raises that property's notice, the view follows the new
        // instance.
        view.SetBinding(DataContextProperty, new Binding(screenPath) { Source = this });
        // Source = this is required here because the view's DataContext is now the workflow;
        // without a source, visibilityPath would be looked up on the workflow instead.
        view.SetBinding(VisibilityProperty, new Binding(visibilityPath) { Source = this });
        return view;
    }

    /// <summary>
    /// Lists ReportRangeOptions as buttons showing their Label that run the window's command with
    /// their Key.
    /// </summary>
    private ItemsControl OptionList(string itemsPath, string commandPath)
    {
        // Each button's Content is its option's Label and its parameter is the option's Key. The
        // command comes from the window through Source = this, because each button's DataContext
        // is its option.
        var button = new FrameworkElementFactory(typeof(Button));
        button.SetBinding(ContentControl.ContentProperty, new Binding(nameof(ReportRangeOption.Label)));
        button.SetBinding(ButtonBase.CommandProperty, new Binding(commandPath) { Source = this });
        button.SetBinding(ButtonBase.CommandParameterProperty, new Binding(nameof(ReportRangeOption.Key)));
        // A WrapPanel lets the range buttons flow onto further lines when the row runs out of
        // width.
        var list = new ItemsControl
        {
            ItemTemplate = new DataTemplate { VisualTree = button },
            ItemsPanel = new ItemsPanelTemplate(new FrameworkElementFactory(typeof(WrapPanel))),
        };
        list.SetBinding(ItemsControl.ItemsSourceProperty, itemsPath);
        return list;
    }

    /// <summary>
    /// Adds the remote screenshot consent prompt and the one-screen style chooser. As the first
    /// overlay group, they sit beneath every overlay added by the later groups.
    /// </summary>
    private void AddSupportOverlays()
    {
        AddOverlay(ShownBy(Overlay(RemoteScreenshotConsentOverlayRoot,
            new TextBlock { Text = "Support asks for a screenshot of this screen" },
            BoundText(nameof(RemoteScreenshotRequesterName)),
            BoundText(nameof(RemoteScreenshotDeviceName)),
            BoundText(nameof(RemoteScreenshotStationName)),
            BoundText(nameof(RemoteScreenshotMessage)),
            CommandButton("Allow", nameof(RemoteScreenshotApproveCommand)),
            CommandButton("Deny", nameof(RemoteScreenshotDenyCommand))), nameof(RemoteScreenshotConsentVisibility)));
        // The style chooser's Standard button is a field, so code can reach that instance; it is
        // bound to a command, not a click handler.
        AddOverlay(ShownBy(Overlay(OneScreenStyleOverlayRoot,
            new TextBlock { Text = "Choose the one-screen style" },
            BoundTo(Labelled("Standard", OneScreenStylePitProButton), ButtonBase.CommandProperty, nameof(OneScreenStyleSyviDexCommand)),
            CommandButton("Preview", nameof(OneScreenStyleAutoDataCommand)),
            CommandButton("Cancel", nameof(OneScreenStyleCancelCommand))), nameof(OneScreenStyleOverlayVisibility)));
    }

    /// <summary>
    /// Adds the preview's overlays: the legacy root, the long preview form, the six dialogs layered
    /// above it, and then the feedback and sync-conflict overlays above those.
    /// </summary>
    private void AddAutoDataOverlays()
    {
        // No property shows the legacy layout; AutoDataOneScreenPreviewVisibility shows the
        // preview below.
        AddOverlay(Overlay(AutoDataPreviewLegacyRoot));

        // The handler voids the sale on "Current sale" and turns the choice back to the first item.
        var voidDropDown = CreateComboBox(this.AutoDataPreviewVoidDropDown_SelectionChanged);
        voidDropDown.Items.Add(new ComboBoxItem { Content = "Void" });
        voidDropDown.Items.Add(new ComboBoxItem { Content = "Current sale" });
        // Setting SelectedIndex after both items exist selects Void. The handler is already
        // attached, so this first selection also reaches it.
        voidDropDown.SelectedIndex = 0;

        var bays = new WrapPanel();
        // Index bay - 1 maps bay numbers 1 to 15 onto this array, so bay 1 reads the first display
        // text and bay 15 the last.
        var bayTexts = new[]
        {
            nameof(AutoDataPreviewBay1DisplayText), nameof(AutoDataPreviewBay2DisplayText), nameof(AutoDataPreviewBay3DisplayText),
            nameof(AutoDataPreviewBay4DisplayText), nameof(AutoDataPreviewBay5DisplayText), nameof(AutoDataPreviewBay6DisplayText),
            nameof(AutoDataPreviewBay7DisplayText), nameof(AutoDataPreviewBay8DisplayText), nameof(AutoDataPreviewBay9DisplayText),
            nameof(AutoDataPreviewBay10DisplayText), nameof(AutoDataPreviewBay11DisplayText), nameof(AutoDataPreviewBay12DisplayText),
            nameof(AutoDataPreviewBay13DisplayText), nameof(AutoDataPreviewBay14DisplayText), nameof(AutoDataPreviewBay15DisplayText),
        };
        for (var bay = 1; bay <= bayTexts.Length; bay++)
        {
            // Each bay button passes its number as a string (bay 7 passes "7"), and its label
            // follows that bay's display text.
            var bayButton = BoundTo(CommandButton("", nameof(AutoDataPreviewBayCommand), bay.ToString()), ContentControl.ContentProperty, bayTexts[bay - 1]);
            // Bays 7 to 15 show only while the extra bays are in use.
            bays.Children.Add(bay > 6 ? ShownBy(bayButton, nameof(AutoDataPreviewExtraBayVisibility)) : bayButton);
        }

        var services = new WrapPanel();
        // Each service name is both the label and the parameter, so editing a name here also
        // changes the value that the service command receives.
        foreach (var service in new[] { "Oil Change", "Oil Filter", "Air Filter", "Cabin Air Filter", "Wiper Blades", "Fuel Filter", "PCV Valve", "Belt", "Spark Plug / Plug", "Fluids", "Shop Service Fee" })
        {
            services.Children.Add(CommandButton(service, nameof(AutoDataPreviewServiceCommand), service));
        }

        var paymentMethods = new WrapPanel();
        // As with the services, each method's label is also its command parameter.
        foreach (var method in new[] { "Cash", "Card", "Fleet", "Check" })
        {
            paymentMethods.Children.Add(CommandButton(method, nameof(AutoDataPreviewPaymentMethodCommand), method));
        }

        var paymentPad = new WrapPanel();
        // The digit keys pass their own text, and "00" is a single key that passes "00".
        foreach (var key in new[] { "1", "2", "3", "4", "5", "6", "7", "8", "9", "0", "00" })
        {
            paymentPad.Children.Add(CommandButton(key, nameof(AutoDataPreviewPaymentPadCommand), key));
        }

        // The three editing keys pass lowercase words. The payment pad in
        // AddStaffAndPaymentOverlays uses its own set of values, prefixed with pay-.
        paymentPad.Children.Add(CommandButton("Back", nameof(AutoDataPreviewPaymentPadCommand), "back"));
        paymentPad.Children.Add(CommandButton("Clear", nameof(AutoDataPreviewPaymentPadCommand), "clear"));
        paymentPad.Children.Add(CommandButton("Exact", nameof(AutoDataPreviewPaymentPadCommand), "exact"));

        // Overlay builds the form's StackPanel, Scrolled moves it into a ScrollViewer, and ShownBy
        // replaces the Collapsed default. The services combo binds SelectedItem and
        // IsDropDownOpen, both two-way by default, so the window can open the list and read the
        // pick. The invoice lines are listed twice from one collection: by product for editing and
        // by line number for management.
        AddOverlay(ShownBy(Scrolled(Overlay(AutoDataPreviewRoot,
            CommandButton("Back", nameof(AutoDataPreviewBackCommand)),
            voidDropDown,
            BoundText(nameof(AutoDataPreviewDateText)),
            BoundText(nameof(AutoDataPreviewClockText)),
            bays,
            BoundText(nameof(AutoDataPreviewActiveBayText)),
            BoundTo(CommandButton("", nameof(AutoDataPreviewCustomerCommand)), ContentControl.ContentProperty, nameof(AutoDataPreviewCustomerDisplayName)),
            BoundTo(CommandButton("", nameof(AutoDataPreviewVehicleFinderCommand)), ContentControl.ContentProperty, nameof(AutoDataPreviewCarIdDisplayName)),
            new TextBlock { Text = "Account" }, BoundInput(nameof(AutoDataPreviewAccountNumber)),
            new TextBlock { Text = "Phone" }, BoundInput(nameof(AutoDataPreviewPhone)),
            new TextBlock { Text = "Street" }, BoundInput(nameof(AutoDataPreviewStreet)),
            new TextBlock { Text = "Zip" }, BoundInput(nameof(AutoDataPreviewZip)),
            new TextBlock { Text = "VIN" }, BoundInput(nameof(AutoDataPreviewVin)),
            new TextBlock { Text = "Plate" }, BoundInput(nameof(AutoDataPreviewPlateNumber)),
            new TextBlock { Text = "Mileage" }, BoundInput(nameof(AutoDataPreviewMileage)),
            new TextBlock { Text = "Inspect" }, BoundInput(nameof(AutoDataPreviewInspect)),
            new TextBlock { Text = "Last oil" }, BoundInput(nameof(AutoDataPreviewLastOil)),
            new TextBlock { Text = "Quantity" }, BoundInput(nameof(AutoDataPreviewQuantity)),
            new TextBlock { Text = "Last filter" }, BoundInput(nameof(AutoDataPreviewLastFilter)),
            CommandButton("Techs", nameof(AutoDataPreviewTechsCommand)),
            BoundText(nameof(AutoDataPreviewUpperTechDisplay)),
            BoundText(nameof(AutoDataPreviewLowerTechDisplay)),
            BoundTo(CommandButton("", nameof(AutoDataPreviewEnhancedSelectionsCommand)), ContentControl.ContentProperty, nameof(AutoDataPreviewEnhancedSelectionsText)),
            ShownBy(BoundTo(BoundTo(ListOf(new ComboBox(), nameof(AutoDataPreviewServiceMenuItems), nameof(AutoDataPreviewServiceMenuOption.Label)),
                Selector.SelectedItemProperty, nameof(AutoDataPreviewServiceMenuSelection)),
                ComboBox.IsDropDownOpenProperty, nameof(AutoDataPreviewServicesDropDownOpen)), nameof(AutoDataPreviewServicesComboVisibility)),
            ShownBy(CommandButton("Services", nameof(AutoDataPreviewEnhancedServicesOpenCommand)), nameof(AutoDataPreviewEnhancedServicesButtonVisibility)),
            services,
            ListOf(new ItemsControl(), nameof(AutoDataPreviewInvoiceLines), nameof(AutoDataPreviewInvoiceLine.Product), nameof(AutoDataPreviewLineEditCommand)),
            new TextBlock { Text = "Manage line" },
            ListOf(new ItemsControl(), nameof(AutoDataPreviewInvoiceLines), nameof(AutoDataPreviewInvoiceLine.LineNumber), nameof(AutoDataPreviewLineManageCommand)),
            new TextBlock { Text = "Discount" }, BoundInput(nameof(AutoDataPreviewDiscountText)),
            CommandButton("$", nameof(AutoDataPreviewDiscountModeCommand), "$"),
            CommandButton("%", nameof(AutoDataPreviewDiscountModeCommand), "%"),
            new TextBlock { Text = "Coupon" }, BoundInput(nameof(AutoDataPreviewCouponText)),
            CommandButton("$", nameof(AutoDataPreviewCouponModeCommand), "$"),
            CommandButton("%", nameof(AutoDataPreviewCouponModeCommand), "%"),
            new TextBlock { Text = "Total" }, BoundText(nameof(AutoDataPreviewInvoiceTotalText)),
            CommandButton("Pay", nameof(AutoDataPreviewPaymentCommand)))),
            nameof(AutoDataOneScreenPreviewVisibility)));
        // Tab, left to WPF in the preview, cycles through its fields rather than leaving for the
        // screen beneath.
        KeyboardNavigation.SetTabNavigation(AutoDataPreviewRoot, KeyboardNavigationMode.Cycle);
        // The preview's dialogs are layered over it like the window's other overlays, so each
        // opens in view however long the preview is. Leaving the preview clears their flags.
        foreach (var dialog in new UIElement[]
        {
            ShownBy(Overlay(AutoDataEnhancedServicesOverlayRoot,
                BoundText(nameof(AutoDataPreviewEnhancedServicesTitle)),
                BoundText(nameof(AutoDataPreviewEnhancedServicesSubtitle)),
                ListOf(new ItemsControl(), nameof(AutoDataPreviewEnhancedServiceItems), nameof(AutoDataPreviewServiceMenuOption.Label), nameof(AutoDataPreviewEnhancedServiceCommand)),
                CommandButton("Close", nameof(AutoDataPreviewEnhancedServicesCloseCommand))), nameof(AutoDataEnhancedServicesOverlayVisibility)),
            ShownBy(Overlay(AutoDataLineOverlayRoot,
                BoundText(nameof(AutoDataPreviewLineOverlayTitle)),
                BoundText(nameof(AutoDataPreviewLineOverlayProduct)),
                new TextBlock { Text = "Quantity" }, BoundInput(nameof(AutoDataPreviewLineQuantityText)),
                new TextBlock { Text = "Price" }, BoundInput(nameof(AutoDataPreviewLinePriceText)),
                BoundTo(CommandButton("", nameof(AutoDataPreviewLineTaxableCommand)), ContentControl.ContentProperty, nameof(AutoDataPreviewLineTaxableText)),
                CommandButton("Delete", nameof(AutoDataPreviewLineDeleteCommand)),
                CommandButton("Cancel", nameof(AutoDataPreviewLineCancelCommand)),
                CommandButton("Save", nameof(AutoDataPreviewLineSaveCommand))), nameof(AutoDataLineOverlayVisibility)),
            ShownBy(Overlay(AutoDataPaymentOverlayRoot, SubmitFirst(
                BoundTo(CommandButton("", nameof(AutoDataPreviewPaymentCompleteCommand)), ContentControl.ContentProperty, nameof(AutoDataPreviewPaymentActionText)),
                new TextBlock { Text = "Due" }, BoundText(nameof(AutoDataPreviewPaymentDueText)),
                new TextBlock { Text = "Tendered" }, BoundText(nameof(AutoDataPreviewPaymentTenderedText)),
                new TextBlock { Text = "Remaining" }, BoundText(nameof(AutoDataPreviewPaymentRemainingText)),
                new TextBlock { Text = "Change" }, BoundText(nameof(AutoDataPreviewPaymentChangeText)),
                BoundText(nameof(AutoDataPreviewPaymentMethodText)),
                paymentMethods,
                BoundInput(new TextBox { IsReadOnly = true }, nameof(AutoDataPreviewPaymentEntryText)),
                paymentPad,
                BoundText(nameof(AutoDataPreviewPaymentStatusText)),
                CommandButton("Cancel", nameof(AutoDataPreviewPaymentCancelCommand)))), nameof(AutoDataPaymentOverlayVisibility)),
            ShownBy(Overlay(AutoDataTechOverlayRoot,
                BoundText(nameof(AutoDataPreviewTechMessage)),
                new TextBlock { Text = "Upper" }, BoundText(nameof(AutoDataPreviewUpperTechDisplay)),
                CardList(nameof(AutoDataPreviewUpperTechCards), nameof(AutoDataPreviewUpperTechCommand)),
                new TextBlock { Text = "Lower" }, BoundText(nameof(AutoDataPreviewLowerTechDisplay)),
                CardList(nameof(AutoDataPreviewLowerTechCards), nameof(AutoDataPreviewLowerTechCommand)),
                CommandButton("Clear", nameof(AutoDataPreviewTechClearCommand)),
                CommandButton("Done", nameof(AutoDataPreviewTechDoneCommand))), nameof(AutoDataTechOverlayVisibility)),
            ShownBy(Scrolled(Overlay(AutoDataCustomerOverlayRoot,
                BoundText(nameof(AutoDataPreviewCustomerOverlayTitle)),
                BoundText(nameof(AutoDataPreviewCustomerOverlaySubtitle)),
                ShownBy(Fill(new Border(),
                    BoundInput(AutoDataPreviewCustomerSearchBox, nameof(AutoDataPreviewCustomerSearchText)),
                    CommandButton("Search", nameof(AutoDataPreviewCustomerSearchCommand)),
                    ShownBy(new TextBlock { Text = "Searching..." }, nameof(AutoDataPreviewCustomerSearchSpinnerVisibility)),
                    BoundText(nameof(AutoDataPreviewCustomerSearchMessage)),
                    BoundTo(ListOf(new ListBox(), nameof(AutoDataPreviewCustomerResults), nameof(CustomerSummary.DisplayName)), Selector.SelectedItemProperty, nameof(AutoDataPreviewCustomerSelection)),
                    CommandButton("Choose", nameof(AutoDataPreviewCustomerSelectCommand)),
                    CommandButton("Add New Customer", nameof(AutoDataPreviewCustomerAddCommand)),
                    CommandButton("Walk-in", nameof(AutoDataPreviewCustomerWalkInCommand))), nameof(AutoDataPreviewCustomerSearchStepVisibility)),
                ShownBy(Fill(new Border(),
                    BoundText(nameof(AutoDataPreviewCustomerEditCaption)),
                    new TextBlock { Text = "Name" }, BoundInput(AutoDataPreviewCustomerDraftNameBox, nameof(AutoDataPreviewCustomerDraftName)),
                    new TextBlock { Text = "Account" }, BoundInput(nameof(AutoDataPreviewCustomerDraftAccountNumber)),
                    new TextBlock { Text = "Street" }, BoundInput(nameof(AutoDataPreviewCustomerDraftStreet)),
                    new TextBlock { Text = "Zip" }, BoundInput(nameof(AutoDataPreviewCustomerDraftZip)),
                    new TextBlock { Text = "Phone" }, BoundInput(nameof(AutoDataPreviewCustomerDraftPhone)),
                    CommandButton("Back", nameof(AutoDataPreviewCustomerBackCommand)),
                    CommandButton("Use Customer", nameof(AutoDataPreviewCustomerSaveCommand))), nameof(AutoDataPreviewCustomerEditStepVisibility)),
                CommandButton("Cancel", nameof(AutoDataPreviewCustomerCancelCommand)))), nameof(AutoDataCustomerOverlayVisibility)),
            ShownBy(Scrolled(Overlay(AutoDataVehicleFinderOverlayRoot,
                BoundText(nameof(AutoDataPreviewVehicleFinderTitle)),
                BoundText(nameof(AutoDataPreviewVehicleFinderSubtitle)),
                ShownBy(Fill(new Border(),
                    BoundInput(AutoDataPreviewVehicleSearchBox, nameof(AutoDataPreviewVehicleSearchText)),
                    CommandButton("Search", nameof(AutoDataPreviewVehicleSearchCommand)),
                    ShownBy(new TextBlock { Text = "Searching..." }, nameof(AutoDataPreviewVehicleSearchSpinnerVisibility)),
                    BoundText(nameof(AutoDataPreviewVehicleSearchMessage)),
                    BoundTo(ListOf(new ListBox(), nameof(AutoDataPreviewVehicleResults), nameof(VehicleSummary.DisplayName)), Selector.SelectedItemProperty, nameof(AutoDataPreviewVehicleSelection)),
                    CommandButton("Choose", nameof(AutoDataPreviewVehicleSelectCommand)),
                    Labelled("Create Vehicle", CreateButton(this.AutoDataPreviewVehicleShowManual_Click))), nameof(AutoDataPreviewVehicleSearchVisibility)),
                ShownBy(Fill(new Border(),
                    new TextBlock { Text = "VIN" }, BoundInput(AutoDataPreviewManualVinBox, nameof(OneScreenManualVinText)),
                    Labelled("Decode VIN", CreateButton(this.AutoDataPreviewVehicleDecodeVin_Click)),
                    new TextBlock { Text = "Plate" }, BoundInput(nameof(OneScreenManualPlateText)),
                    BoundText(nameof(OneScreenManualDecodeMessage)),
                    CreateVehicleSelectors(),
                    Labelled("Back to Search", CreateButton(this.AutoDataPreviewVehicleShowSearch_Click)),
                    Labelled("Use Vehicle", CreateButton(this.AutoDataPreviewVehicleUseManual_Click))), nameof(AutoDataPreviewVehicleManualVisibility)),
                CommandButton("Cancel", nameof(AutoDataPreviewVehicleCancelCommand)))), nameof(AutoDataVehicleFinderOverlayVisibility)),
        })
        {
            // Each dialog takes the next ZIndex above the preview's, in the order listed, so a
            // later dialog draws above an earlier one.
            AddOverlay(dialog);
        }

        // A refill of the list re-raises the selection, which the handler tells apart; a two-way
        // SelectedItem would set the thread before the handler could load it.
        var feedbackThreads = ListOf(new ListBox(), nameof(FeedbackThreads), nameof(FeedbackThreadSummary.Subject));
        feedbackThreads.SelectionChanged += FeedbackThreadSelectionChanged;
        // The messages list lives inside the FeedbackMessageScrollViewer field, so code can reach
        // that viewer directly; ListOf shows each message's Body.
        FeedbackMessageScrollViewer.Content = ListOf(new ItemsControl(), nameof(FeedbackMessages), nameof(FeedbackMessage.Body));
        // The feedback overlay scrolls as a whole. The remote support button and Send bind their
        // Content and IsEnabled to window properties and run click handlers, not commands.
        AddOverlay(ShownBy(Scrolled(Overlay(FeedbackOverlayRoot,
            BoundText(nameof(FeedbackLinkText)),
            Labelled("Refresh", CreateButton(FeedbackRefresh_Click)),
            Labelled("Close", CreateButton(FeedbackCancel_Click)),
            Labelled("New Conversation", CreateButton(FeedbackNewThread_Click)),
            BoundTo(BoundTo(CreateButton(RemoteSupportRequest_Click), ContentControl.ContentProperty, nameof(RemoteSupportButtonText)), UIElement.IsEnabledProperty, nameof(RemoteSupportCanRequest)),
            ShownBy(Fill(new Border(),
                BoundText(nameof(RemoteSupportStatusTitle)),
                BoundText(nameof(RemoteSupportStatusMessage)),
                ShownBy(BoundText(nameof(RemoteSupportAgentName)), nameof(RemoteSupportSharingVisibility)),
                BoundText(nameof(RemoteSupportCountdownText)),
                Labelled("Stop Remote Support", CreateButton(RemoteSupportStop_Click))), nameof(RemoteSupportPanelVisibility)),
            feedbackThreads,
            BoundText(nameof(FeedbackConversationTitle)),
            BoundText(nameof(FeedbackConversationMeta)),
            ShownBy(FeedbackMessageScrollViewer, nameof(FeedbackMessagesVisibility)),
            ShownBy(Fill(new Border(),
                new TextBlock { Text = "Subject" }, BoundInput(nameof(FeedbackSubject)),
                new TextBlock { Text = "Category" },
                BoundTo(ListOf(new ComboBox(), nameof(FeedbackCategories), ""), Selector.SelectedItemProperty, nameof(FeedbackCategory))), nameof(FeedbackNewConversationVisibility)),
            BoundInput(new TextBox { AcceptsReturn = true, TextWrapping = TextWrapping.Wrap }, nameof(FeedbackText)),
            BoundText(nameof(FeedbackStatusMessage)),
            BoundTo(BoundTo(CreateButton(FeedbackSubmit_Click), ContentControl.ContentProperty, nameof(FeedbackSendText)), UIElement.IsEnabledProperty, nameof(FeedbackCanSend)))), nameof(FeedbackVisibility)));

        AddOverlay(ShownBy(Overlay(SyncConflictOverlayRoot,
            BoundText(nameof(SyncConflictTitle)),
            BoundText(nameof(SyncConflictMessage)),
            BoundText(nameof(SyncConflictPayload)),
            new TextBlock { Text = "Note" }, BoundInput(nameof(SyncConflictNote)),
            // Enter in the note box presses the overlay's first button, so Retry comes first.
            Labelled("Retry", CreateButton(SyncConflictRetry_Click)),
            Labelled("Discard", CreateButton(SyncConflictDiscard_Click)),
            Labelled("Cancel", CreateButton(this.SyncConflictCancel_Click))), nameof(SyncConflictVisibility)));
    }

    /// <summary>
    /// Adds six overlays for orders and stickers. The sticker designer comes last, so it draws over
    /// the print profile overlay whose Design Sticker button runs the command that opens it.
    /// </summary>
    private void AddOrderAndStickerOverlays()
    {
        // The Open button is the OpenOrderActionOpenButton field, bound to a command just like its
        // neighbours.
        AddOverlay(ShownBy(Overlay(OpenOrderActionOverlayRoot,
            BoundText(nameof(OpenOrderActionOrderNumber)),
            BoundText(nameof(OpenOrderActionIdentity)),
            BoundText(nameof(OpenOrderActionMeta)),
            BoundTo(Labelled("Open", OpenOrderActionOpenButton), ButtonBase.CommandProperty, nameof(OpenOrderActionOpenCommand)),
            CommandButton("Delete", nameof(OpenOrderActionDeleteCommand)),
            CommandButton("Close", nameof(OpenOrderActionCloseCommand))), nameof(OpenOrderActionOverlayVisibility)));
        // The three Start New choices run separate commands and give no visibility of their own,
        // so all three show with the overlay.
        AddOverlay(ShownBy(Overlay(StartNewOverlayRoot,
            new TextBlock { Text = "Start New" },
            CommandButton("Keep Current Order", nameof(StartNewKeepCommand)),
            CommandButton("Delete Current Order", nameof(StartNewDeleteCommand)),
            CommandButton("Cancel", nameof(StartNewCancelCommand))), nameof(StartNewOverlayVisibility)));
        // The interval buttons pass miles as plain digit strings (3,000 miles passes "3000"), and
        // Custom passes "custom". The custom miles and viscosity fields show only under
        // StickerCustomMilesVisibility.
        AddOverlay(ShownBy(Overlay(StickerIntervalOverlayRoot,
            new TextBlock { Text = "Sticker interval" },
            CommandButton("3,000 miles", nameof(StickerIntervalCommand), "3000"),
            CommandButton("4,000 miles", nameof(StickerIntervalCommand), "4000"),
            CommandButton("5,000 miles", nameof(StickerIntervalCommand), "5000"),
            CommandButton("Custom", nameof(StickerIntervalCommand), "custom"),
            ShownBy(Fill(new Border(),
                new TextBlock { Text = "Miles" }, BoundInput(StickerCustomMilesBox, nameof(StickerCustomMilesText)),
                new TextBlock { Text = "Viscosity" }, BoundInput(nameof(StickerCustomViscosityText)),
                CommandButton("Print", nameof(StickerPrintCommand))), nameof(StickerCustomMilesVisibility)),
            CommandButton("Cancel", nameof(StickerCancelCommand))), nameof(StickerIntervalOverlayVisibility)));
        // The oil ComboBox is editable with its Text bound, so both a typed value and a picked
        // option reach CustomStickerOilText. An empty display path shows each option as itself.
        AddOverlay(ShownBy(Overlay(CustomStickerOverlayRoot,
            new TextBlock { Text = "Custom sticker" },
            new TextBlock { Text = "Next mileage" }, BoundInput(nameof(CustomStickerNextMileageText)),
            new TextBlock { Text = "Due date" }, BoundInput(nameof(CustomStickerDueDateText)),
            new TextBlock { Text = "Oil" },
            BoundTo(ListOf(new ComboBox { IsEditable = true }, nameof(CustomStickerOilOptions), ""), ComboBox.TextProperty, nameof(CustomStickerOilText)),
            new TextBlock { Text = "Filter" }, BoundInput(nameof(CustomStickerFilterText)),
            new TextBlock { Text = "Year" }, BoundInput(nameof(CustomStickerYearText)),
            new TextBlock { Text = "Make" }, BoundInput(nameof(CustomStickerMakeText)),
            new TextBlock { Text = "Model" }, BoundInput(nameof(CustomStickerModelText)),
            new TextBlock { Text = "Engine" }, BoundInput(nameof(CustomStickerEngineText)),
            new TextBlock { Text = "Plate" }, BoundInput(nameof(CustomStickerPlateText)),
            BoundText(nameof(CustomStickerMessage)),
            CommandButton("Print", nameof(CustomStickerPrintCommand)),
            CommandButton("Cancel", nameof(CustomStickerCancelCommand))), nameof(CustomStickerOverlayVisibility)));
        // Document paper and sticker geometry are separate sections, each with its own visibility.
        // Both paper ComboBoxes list the same PrintPaperOptions but write to separate properties.
        AddOverlay(ShownBy(Overlay(PrintProfileOverlayRoot,
            BoundText(nameof(PrintProfileEyebrow)),
            BoundText(nameof(PrintProfileTitle)),
            BoundText(nameof(PrintProfileSubtitle)),
            BoundText(nameof(PrintProfileDetectedPrinter)),
            ShownBy(Fill(new Border(),
                new TextBlock { Text = "Invoice paper" },
                BoundTo(ListOf(new ComboBox(), nameof(PrintPaperOptions), ""), Selector.SelectedItemProperty, nameof(InvoicePaperFormatText)),
                new TextBlock { Text = "Receipt paper" },
                BoundTo(ListOf(new ComboBox(), nameof(PrintPaperOptions), ""), Selector.SelectedItemProperty, nameof(ReceiptPaperFormatText))), nameof(PrintDocumentProfileVisibility)),
            ShownBy(Fill(new Border(),
                new TextBlock { Text = "Label width (in)" }, BoundInput(nameof(StickerWidthText)),
                new TextBlock { Text = "Label height (in)" }, BoundInput(nameof(StickerHeightText)),
                new TextBlock { Text = "Gap (in)" }, BoundInput(nameof(StickerGapText)),
                new TextBlock { Text = "Top margin (in)" }, BoundInput(nameof(StickerContentTopText)),
                new TextBlock { Text = "Right margin (in)" }, BoundInput(nameof(StickerMarginRightText)),
                new TextBlock { Text = "Bottom margin (in)" }, BoundInput(nameof(StickerMarginBottomText)),
                new TextBlock { Text = "Left margin (in)" }, BoundInput(nameof(StickerMarginLeftText)),
                new TextBlock { Text = "Offset X (in)" }, BoundInput(nameof(StickerOffsetXText)),
                new TextBlock { Text = "Offset Y (in)" }, BoundInput(nameof(StickerOffsetYText)),
                new TextBlock { Text = "Font size (pt)" }, BoundInput(nameof(StickerFontSizeText)),
                BoundTo(new CheckBox { Content = "Bold" }, ToggleButton.IsCheckedProperty, nameof(StickerBold)),
                BoundTo(new CheckBox { Content = "Preprinted labels" }, ToggleButton.IsCheckedProperty, nameof(StickerPreprinted)),
                BoundTo(new CheckBox { Content = "Upside down" }, ToggleButton.IsCheckedProperty, nameof(StickerUpsideDown)),
                CommandButton("Design Sticker", nameof(OpenEnhancedStickerDesignerCommand))), nameof(PrintStickerProfileVisibility)),
            BoundText(nameof(PrintProfileMessage)),
            CommandButton("Cancel", nameof(PrintProfileCancelCommand)),
            CommandButton("Save and Test", nameof(PrintProfileTestCommand)),
            CommandButton("Save", nameof(PrintProfileSaveCommand))), nameof(PrintProfileOverlayVisibility)));

        var stickerVariables = new WrapPanel();
        // Each variable becomes a button whose parameter wraps the name in double braces; for
        // example, oil passes {{oil}} to InsertStickerVariableCommand.
        foreach (var variable in new[] { "next_mileage", "next_date", "oil", "filter", "vehicle", "vehicle_compact", "year", "make", "model", "engine", "plate", "vin", "vin_short", "current_mileage", "business", "location", "barcode" })
        {
            stickerVariables.Children.Add(CommandButton(variable, nameof(InsertStickerVariableCommand), "{{" + variable + "}}"));
        }

        // The template has one line per sticker row, and the preview is drawn at the sticker's
        // own size.
        StickerContentTemplateBox.AcceptsReturn = true;
        EnhancedStickerPreviewText.SetBinding(WidthProperty, nameof(StickerPreviewWidth));
        EnhancedStickerPreviewText.SetBinding(HeightProperty, nameof(StickerPreviewHeight));
        // The designer shares PrintProfileMessage with the print profile overlay, so one message
        // shows in both places.
        AddOverlay(ShownBy(Overlay(EnhancedStickerDesignerOverlayRoot,
            new TextBlock { Text = "Sticker designer" },
            stickerVariables,
            BoundInput(StickerContentTemplateBox, nameof(StickerContentTemplate)),
            CommandButton("Bold", nameof(ApplyStickerSelectionBoldCommand)),
            new TextBlock { Text = "Section font size (pt)" }, BoundInput(nameof(StickerSectionFontSizeText)),
            CommandButton("Apply Size", nameof(ApplyStickerSelectionSizeCommand)),
            new TextBlock { Text = "Character limit" }, BoundInput(nameof(StickerCutCharactersText)),
            CommandButton("Apply Limit", nameof(ApplyStickerSelectionCutCommand)),
            BoundTo(new CheckBox { Content = "Fit whole sticker" }, ToggleButton.IsCheckedProperty, nameof(StickerAllowAutoFit)),
            BoundText(nameof(StickerLayoutMessage)),
            EnhancedStickerPreviewText,
            BoundText(nameof(PrintProfileMessage)),
            CommandButton("Close", nameof(CloseEnhancedStickerDesignerCommand)),
            CommandButton("Save", nameof(SaveEnhancedStickerDesignerCommand))), nameof(EnhancedStickerDesignerOverlayVisibility)));
    }

    /// <summary>
    /// Adds the staff, sign-in, payment, picker and print overlays, ending with the vehicle spec
    /// viewer. Later overlays draw above earlier ones.
    /// </summary>
    private void AddStaffAndPaymentOverlays()
    {
        // The PIN box feeds StaffSwitchPinText and is emptied when the window raises that property
        // while its value is empty.
        AddOverlay(ShownBy(Overlay(StaffSwitchOverlayRoot,
            BoundText(nameof(StaffSwitchTitle)),
            BoundText(nameof(StaffSwitchMessage)),
            ClearedWith(BoundSecret(StaffSwitchPinPasswordBox, value => StaffSwitchPinText = value), this, nameof(StaffSwitchPinText), () => StaffSwitchPinText),
            BoundTo(CommandButton("Switch User", nameof(StaffSwitchSubmitCommand)), ContentControl.ContentProperty, nameof(StaffSwitchSubmitText)),
            ShownBy(CommandButton("Cancel", nameof(StaffSwitchCancelCommand)), nameof(StaffSwitchCancelVisibility))),
            nameof(StaffSwitchOverlayVisibility)));
        AddOverlay(ShownBy(Overlay(LoginBlockOverlayRoot,
            BoundText(nameof(LoginBlockTitle)),
            BoundText(nameof(LoginBlockMessage)),
            BoundText(nameof(LoginBlockResolution)),
            CommandButton("Close", nameof(LoginBlockDismissCommand))),
            nameof(LoginBlockOverlayVisibility)));
        // The name and PIN form and the created credentials take turns under their own properties.
        // Both buttons relabel from FirstSetupTechPrimaryText and FirstSetupTechSecondaryText.
        AddOverlay(ShownBy(Overlay(FirstSetupTechOverlayRoot,
            new TextBlock { Text = "Create Technician" },
            BoundText(nameof(FirstSetupTechMessage)),
            ShownBy(Fill(new Border(),
                new TextBlock { Text = "Name" },
                BoundInput(nameof(FirstSetupTechNameText)),
                new TextBlock { Text = "4-Digit PIN" },
                BoundInput(nameof(FirstSetupTechPinText))), nameof(FirstSetupTechFormVisibility)),
            ShownBy(BoundText(nameof(FirstSetupTechCredentials)), nameof(FirstSetupTechCreatedVisibility)),
            BoundTo(CommandButton("Create Technician", nameof(FirstSetupTechPrimaryCommand)), ContentControl.ContentProperty, nameof(FirstSetupTechPrimaryText)),
            BoundTo(CommandButton("Cancel", nameof(FirstSetupTechSecondaryCommand)), ContentControl.ContentProperty, nameof(FirstSetupTechSecondaryText))),
            nameof(FirstSetupTechOverlayVisibility)));

        // This pad's keys and the method cards below all run PaymentPadCommand, so that command
        // receives both plain strings and ActionCards as parameters.
        var paymentPad = new WrapPanel();
        // Each key passes pay-digit- followed by its text; for example, the decimal point passes
        // "pay-digit-." and 7 passes "pay-digit-7".
        foreach (var key in new[] { "1", "2", "3", "4", "5", "6", "7", "8", "9", ".", "0" })
        {
            paymentPad.Children.Add(CommandButton(key, nameof(PaymentPadCommand), "pay-digit-" + key));
        }

        paymentPad.Children.Add(CommandButton("Backspace", nameof(PaymentPadCommand), "pay-backspace"));
        paymentPad.Children.Add(CommandButton("Clear", nameof(PaymentPadCommand), "pay-clear"));
        paymentPad.Children.Add(CommandButton("Exact", nameof(PaymentPadCommand), "pay-exact"));
        // The payment screen's autofocus takes its first button, which Enter then presses, so
        // Complete comes first and Back last.
        AddOverlay(ShownBy(Overlay(PaymentOverlayRoot,
            BoundText(nameof(ScreenTitle)),
            BoundTo(CommandButton("Complete", nameof(PaymentPadCommand), "pay-complete"), ContentControl.ContentProperty, nameof(PaymentActionText)),
            CardList(nameof(PaymentMethodCards), nameof(PaymentPadCommand)),
            BoundText(nameof(PaymentMethodText)),
            new TextBlock { Text = "Due" },
            BoundText(nameof(PaymentDueText)),
            new TextBlock { Text = "Tendered" },
            BoundText(nameof(PaymentTenderedText)),
            new TextBlock { Text = "Remaining" },
            BoundText(nameof(PaymentRemainingText)),
            new TextBlock { Text = "Change" },
            BoundText(nameof(PaymentChangeText)),
            ShownBy(BoundText(nameof(PaymentAppliedText)), nameof(PendingPaymentVisibility)),
            new TextBlock { Text = "Amount" },
            BoundText(nameof(PaymentEntryText)),
            paymentPad,
            CommandButton("Back", nameof(BackCommand))),
            nameof(PaymentOverlayVisibility)));
        // The cashier and the pit technician are each picked from their own card list and command.
        // Cancel and Continue run separate commands.
        AddOverlay(ShownBy(Overlay(OrderStaffOverlayRoot,
            new TextBlock { Text = "Cashier" },
            CardList(nameof(CashierStaffCards), nameof(CashierStaffCommand)),
            new TextBlock { Text = "Pit Technician" },
            CardList(nameof(PitStaffCards), nameof(PitStaffCommand)),
            BoundText(nameof(OrderStaffMessage)),
            CommandButton("Cancel", nameof(OrderStaffCancelCommand)),
            CommandButton("Continue", nameof(OrderStaffContinueCommand))),
            nameof(OrderStaffOverlayVisibility)));
        // The fleet, card brand and terminal pickers list ActionCards that run CardCommand; only
        // Close has its own command in each.
        AddOverlay(ShownBy(Overlay(FleetSearchOverlayRoot,
            new TextBlock { Text = "Fleet Account" },
            BoundInput(nameof(FleetSearchOverlayText)),
            CommandButton("Search", nameof(FleetOverlaySearchCommand)),
            CardList(nameof(FleetOverlayCards), nameof(CardCommand)),
            CommandButton("Close", nameof(FleetOverlayCloseCommand))),
            nameof(FleetSearchOverlayVisibility)));
        AddOverlay(ShownBy(Overlay(ManualCardBrandOverlayRoot,
            new TextBlock { Text = "Card Type" },
            CardList(nameof(ManualCardBrandCards), nameof(CardCommand)),
            CommandButton("Close", nameof(ManualCardBrandOverlayCloseCommand))),
            nameof(ManualCardBrandOverlayVisibility)));
        AddOverlay(ShownBy(Overlay(TerminalSelectionOverlayRoot,
            new TextBlock { Text = "Card Terminal" },
            CardList(nameof(TerminalOverlayCards), nameof(CardCommand)),
            CommandButton("Close", nameof(TerminalOverlayCloseCommand))),
            nameof(TerminalSelectionOverlayVisibility)));
        // Cancel is enabled only when both TerminalProcessingCancelEnabled and its command's
        // CanExecute allow it. Back to Payment runs the same cancel command, under a bound label
        // and its own visibility.
        AddOverlay(ShownBy(Overlay(TerminalProcessingOverlayRoot,
            BoundText(nameof(TerminalProcessingEyebrow)),
            BoundText(nameof(TerminalProcessingTitle)),
            BoundText(nameof(TerminalProcessingMessage)),
            ShownBy(new ProgressBar { IsIndeterminate = true }, nameof(TerminalProcessingAnimationVisibility)),
            BoundText(nameof(TerminalProcessingCountdownText)),
            ShownBy(BoundText(nameof(TerminalProcessingFailureText)), nameof(TerminalProcessingFailureVisibility)),
            ShownBy(BoundText(nameof(TerminalProcessingInstructionText)), nameof(TerminalProcessingInstructionVisibility)),
            BoundTo(CommandButton("Cancel", nameof(TerminalPaymentCancelCommand)), UIElement.IsEnabledProperty, nameof(TerminalProcessingCancelEnabled)),
            ShownBy(BoundTo(CommandButton("Back to Payment", nameof(TerminalPaymentCancelCommand)), ContentControl.ContentProperty, nameof(TerminalProcessingActionText)), nameof(TerminalProcessingActionVisibility))),
            nameof(TerminalProcessingOverlayVisibility)));
        // The print progress overlay has no buttons, so only its visibility property closes it.
        AddOverlay(ShownBy(Overlay(PrintProcessingOverlayRoot,
            BoundText(nameof(PrintProcessingTitle)),
            BoundText(nameof(PrintProcessingMessage)),
            new ProgressBar { IsIndeterminate = true }),
            nameof(PrintProcessingOverlayVisibility)));
        AddOverlay(ShownBy(Overlay(PrintErrorOverlayRoot,
            BoundText(nameof(PrintErrorTitle)),
            BoundText(nameof(PrintErrorMessage)),
            CommandButton("Close", nameof(PrintErrorCloseCommand))),
            nameof(PrintErrorOverlayVisibility)));
        AddOverlay(ShownBy(Overlay(CustomerInfoOverlayRoot,
            BoundText(nameof(CustomerInfoName)),
            BoundText(nameof(CustomerInfoPhone)),
            BoundText(nameof(CustomerInfoEmail)),
            BoundText(nameof(CustomerInfoAddress)),
            CommandButton("Close", nameof(CloseCustomerInfoCommand))),
            nameof(CustomerInfoVisibility)));

        // Double-clicking a past order runs SpecHistoryOrdersGrid_MouseDoubleClick. The grid is
        // kept in a field and is bound to SpecHistoryOrderRows in the history section below.
        SpecHistoryOrdersGrid.MouseDoubleClick += this.SpecHistoryOrdersGrid_MouseDoubleClick;
        SpecHistoryOrdersGrid.IsReadOnly = true;
        // An order's lines open on double-click; as a column they would only show a type name.
        SpecHistoryOrdersGrid.AutoGeneratingColumn += (_, e) => e.Cancel = e.PropertyName == nameof(VehicleHistoryOrderRow.Lines);
        // A click on the inline diagram opens it in its own window.
        var specImage = BoundTo(new Image(), Image.SourceProperty, nameof(SpecImageSource));
        specImage.MouseLeftButtonUp += (_, _) => VehicleSpecsController.OpenSpecDiagramViewer(this);
        // Part Fitments lists each category of verified parts under its name, each part in a row
        // of ItemRows' template: brand, part number, position and name.
        var parts = new FrameworkElementFactory(typeof(ItemsControl));
        // ItemRows builds a throwaway ItemsControl only to borrow its ItemTemplate, which shows
        // each part's brand, part number, position and name in one row. parts sets its own
        // ItemsSource on the next line.
        parts.SetValue(ItemsControl.ItemTemplateProperty, ItemRows(nameof(SpecFitmentGroup.Parts), null,
            $"{nameof(SpecFitmentItem.Product)}.{nameof(ProductSummary.Brand)}", $"{nameof(SpecFitmentItem.Product)}.{nameof(ProductSummary.PartNumber)}",
            $"{nameof(SpecFitmentItem.Product)}.{nameof(ProductSummary.Position)}", $"{nameof(SpecFitmentItem.Product)}.{nameof(ProductSummary.Name)}").ItemTemplate);
        // Inside the group template, Parts is read from each SpecFitmentGroup item.
        parts.SetBinding(ItemsControl.ItemsSourceProperty, new Binding(nameof(SpecFitmentGroup.Parts)));
        var category = new FrameworkElementFactory(typeof(TextBlock));
        category.SetBinding(TextBlock.TextProperty, new Binding(nameof(SpecFitmentGroup.Category)));
        var group = new FrameworkElementFactory(typeof(StackPanel));
        group.AppendChild(category);
        group.AppendChild(parts);
        // Each group renders as a StackPanel: its Category text, then its parts.
        var fitmentGroups = new ItemsControl { ItemTemplate = new DataTemplate { VisualTree = group } };
        fitmentGroups.SetBinding(ItemsControl.ItemsSourceProperty, nameof(SpecFitmentGroups));
        // The spec overlay scrolls as a whole and holds three modes under separate properties: the
        // spec cards, a single detail, and the order history with its filter. SpecContentSubtitle
        // shows in both the text detail and the fitment detail.
        AddOverlay(ShownBy(Scrolled(Overlay(SpecOverlayRoot,
            BoundText(nameof(SpecModalEyebrow)),
            BoundText(nameof(SpecModalTitle)),
            BoundText(nameof(SpecModalSubtitle)),
            BoundText(nameof(SpecHeaderTitle)),
            CommandButton("Close", nameof(CloseSpecCommand)),
            ShownBy(CardList(nameof(CurrentSpecCards), nameof(CardCommand)), nameof(SpecCardsVisibility)),
            ShownBy(new ProgressBar { IsIndeterminate = true }, nameof(SpecDetailLoadingVisibility)),
            ShownBy(Fill(new Border(),
                BoundText(nameof(SpecContentEyebrow)),
                BoundText(nameof(SpecContentTitle)),
                BoundText(nameof(SpecDetailTitle)),
                BoundText(nameof(SpecDetailSubtitle)),
                ShownBy(specImage, nameof(SpecImageVisibility)),
                ShownBy(BoundTo(new DataGrid { IsReadOnly = true }, ItemsControl.ItemsSourceProperty, nameof(SpecDetailRows)), nameof(SpecRowsVisibility)),
                ShownBy(BoundText(nameof(SpecContentSubtitle)), nameof(SpecTextVisibility)),
                ShownBy(Fill(new Border(),
                    BoundText(nameof(SpecContentSubtitle)),
                    BoundTo(new DataGrid { IsReadOnly = true }, ItemsControl.ItemsSourceProperty, nameof(SpecFitmentFluidRows)),
                    fitmentGroups), nameof(SpecFitmentsVisibility))), nameof(SpecDetailContentVisibility)),
            ShownBy(Fill(new Border(),
                BoundText(nameof(SpecHistoryModeTitle)),
                BoundText(nameof(SpecHistoryModeSubtitle)),
                ShownBy(Fill(new Border(),
                    CommandButton("View All Items", nameof(SpecHistoryViewAllItemsCommand)),
                    CommandButton("Filter", nameof(SpecHistoryFilterOrdersCommand))), nameof(SpecHistoryOrderToolbarVisibility)),
                ShownBy(Fill(new Border(),
                    BoundTo(BoundTo(new ComboBox(), ItemsControl.ItemsSourceProperty, nameof(SpecHistoryFilterCategories)), Selector.SelectedItemProperty, nameof(SelectedSpecHistoryFilterCategory)),
                    BoundTo(BoundTo(new ComboBox(), ItemsControl.ItemsSourceProperty, nameof(SpecHistoryFilterItems)), Selector.SelectedItemProperty, nameof(SelectedSpecHistoryFilterItem)),
                    CommandButton("Clear Filter", nameof(SpecHistoryClearFilterCommand))), nameof(SpecHistoryFilterPanelVisibility)),
                ShownBy(BoundTo(SpecHistoryOrdersGrid, ItemsControl.ItemsSourceProperty, nameof(SpecHistoryOrderRows)), nameof(SpecHistoryOrdersVisibility)),
                ShownBy(CommandButton("Back", nameof(SpecHistoryBackCommand)), nameof(SpecHistoryBackVisibility)),
                ShownBy(BoundTo(new DataGrid { IsReadOnly = true }, ItemsControl.ItemsSourceProperty, nameof(SpecHistoryRows)), nameof(SpecHistoryLinesVisibility))), nameof(SpecHistoryVisibility)))),
            nameof(SpecDetailVisibility)));
    }

    /// <summary>
    /// Adds the invoice editing, receipt and product overlays, then the manager PIN prompt last so
    /// that it draws above all of them.
    /// </summary>
    private void AddInvoiceOverlays()
    {
        // SubmitFirst puts Save ahead of the form: quantity, straight or base-plus-extra pricing,
        // the price lock controls, Taxable, Cancel and Delete.
        AddOverlay(ShownBy(Overlay(InvoiceEditOverlayRoot, SubmitFirst(
            Labelled("Save", CreateButton(this.InvoiceEditSave_Click)),
            BoundText(nameof(InvoiceEditTitle)),
            new TextBlock { Text = "Quantity" },
            BoundTo(BoundInput(nameof(InvoiceEditQtyText)), TextBoxBase.IsReadOnlyProperty, nameof(InvoiceEditQuantityReadOnly)),
            ShownBy(Fill(new Border(),
                new TextBlock { Text = "Unit Price" },
                BoundTo(BoundInput(InvoiceEditPriceBox, nameof(InvoiceEditPriceText)), TextBoxBase.IsReadOnlyProperty, nameof(InvoiceEditPriceReadOnly))), nameof(InvoiceEditStraightVisibility)),
            ShownBy(Fill(new Border(),
                new TextBlock { Text = "Base Quarts" },
                BoundInput(nameof(InvoiceEditBaseQtyText)),
                new TextBlock { Text = "Base Price" },
                BoundInput(nameof(InvoiceEditBasePriceText)),
                new TextBlock { Text = "Extra Quart Price" },
                BoundInput(nameof(InvoiceEditExtraPriceText))), nameof(InvoiceEditMetricVisibility)),
            ShownBy(CommandButton("Unlock Price", nameof(InvoiceEditPriceUnlockCommand)), nameof(InvoiceEditPriceLockVisibility)),
            ShownBy(new TextBlock { Text = "Price unlocked for this invoice" }, nameof(InvoiceEditPriceOverrideActiveVisibility)),
            BoundTo(new CheckBox { Content = "Taxable" }, ToggleButton.IsCheckedProperty, nameof(InvoiceEditTaxable)),
            Labelled("Cancel", CreateButton(this.InvoiceEditCancel_Click)),
            Labelled("Delete", CreateButton(this.InvoiceEditDelete_Click)))),
            nameof(InvoiceEditVisibility)));

        // The checklist grid is read-only, and its selected row is the parameter of the three
        // outcome buttons.
        var inspectionRows = BoundTo(new DataGrid { IsReadOnly = true }, ItemsControl.ItemsSourceProperty, nameof(PaidInspectionRows));
        var inspectionActions = new WrapPanel();
        foreach (var (label, command) in new[] { ("Good", nameof(InspectionGoodCommand)), ("Needs Attention", nameof(InspectionAttentionCommand)), ("Not Applicable", nameof(InspectionNotApplicableCommand)) })
        {
            // Each outcome applies to the row selected in the checklist.
            var button = CommandButton(label, command);
            // With no row selected, the outcome buttons pass null as their parameter.
            button.SetBinding(ButtonBase.CommandParameterProperty, new Binding(nameof(DataGrid.SelectedItem)) { Source = inspectionRows });
            inspectionActions.Children.Add(button);
        }

        // Save & Continue and Skip share the StackPanel that SubmitFirst docks at the bottom, so
        // Save & Continue leads the visual order. The recommendations grid, unlike the other
        // grids, is not set read-only.
        AddOverlay(ShownBy(Scrolled(Overlay(PaidReceiptNotesOverlayRoot, SubmitFirst(new StackPanel { Children = {
                BoundTo(CommandButton("Save & Continue", nameof(SavePaidReceiptNotesCommand)), ContentControl.ContentProperty, nameof(PaidReceiptNotesPrimaryText)),
                BoundTo(CommandButton("Skip", nameof(SkipPaidReceiptNotesCommand)), ContentControl.ContentProperty, nameof(PaidReceiptNotesSecondaryText)) } },
            BoundText(nameof(PaidReceiptNotesEyebrow)),
            BoundText(nameof(PaidReceiptNotesTitle)),
            ShownBy(Fill(new Border(),
                inspectionRows,
                inspectionActions,
                ShownBy(CommandButton("All Good", nameof(InspectionAllGoodCommand)), nameof(PaidInspectionAllGoodVisibility))), nameof(PaidInspectionVisibility)),
            ShownBy(Fill(new Border(),
                new TextBlock { Text = "Recommendations" },
                BoundInput(PaidRecommendationFilterBox, nameof(PaidRecommendationFilterText)),
                BoundTo(new DataGrid(), ItemsControl.ItemsSourceProperty, nameof(FilteredPaidRecommendationRows)),
                ShownBy(new TextBlock { Text = "No matches" }, nameof(PaidRecommendationNoMatchesVisibility))), nameof(PaidRecommendationsVisibility)),
            new TextBlock { Text = "Receipt Notes" },
            BoundInput(PaidReceiptNotesBox, nameof(PaidReceiptNotesText)),
            new TextBlock { Text = "Private Comments" },
            BoundInput(nameof(PaidPrivateCommentsText)),
            BoundText(nameof(PaidReceiptNotesMessage))))),
            nameof(PaidReceiptNotesVisibility)));
        // Send and Cancel run commands, and the progress bar shows only under
        // ReceiptEmailSendingVisibility.
        AddOverlay(ShownBy(Overlay(ReceiptEmailOverlayRoot,
            new TextBlock { Text = "Email Receipt" },
            BoundInput(nameof(ReceiptEmailText)),
            BoundText(nameof(ReceiptEmailMessage)),
            ShownBy(new ProgressBar { IsIndeterminate = true }, nameof(ReceiptEmailSendingVisibility)),
            CommandButton("Send", nameof(SendReceiptEmailCommand)),
            CommandButton("Cancel", nameof(CancelReceiptEmailCommand))),
            nameof(ReceiptEmailVisibility)));
        AddOverlay(ShownBy(Overlay(ReceiptEmailResultOverlayRoot,
            BoundText(nameof(ReceiptEmailResultIcon)),
            BoundText(nameof(ReceiptEmailResultTitle)),
            BoundText(nameof(ReceiptEmailResultMessage)),
            BoundText(nameof(ReceiptEmailResultStatus)),
            CommandButton("OK", nameof(DismissReceiptEmailResultCommand))),
            nameof(ReceiptEmailResultVisibility)));
        AddOverlay(ShownBy(Overlay(ManufacturerRecommendationsOverlayRoot,
            BoundText(nameof(ManufacturerRecommendationsVehicleText)),
            ShownBy(BoundText(nameof(ManufacturerRecommendationsStatusText)), nameof(ManufacturerRecommendationsStatusVisibility)),
            ShownBy(Fill(new Border(),
                BoundText(nameof(ManufacturerRecommendationsSummaryText)),
                BoundTo(new DataGrid { IsReadOnly = true }, ItemsControl.ItemsSourceProperty, nameof(ManufacturerRecommendations))), nameof(ManufacturerRecommendationsListVisibility)),
            CommandButton("Close", nameof(CloseManufacturerRecommendationsCommand))),
            nameof(ManufacturerRecommendationsOverlayVisibility)));
        // The oil reset notes and warning each have their own visibility; the procedure and the
        // message always show.
        AddOverlay(ShownBy(Overlay(OilResetOverlayRoot,
            BoundText(nameof(OilResetTitle)),
            BoundText(nameof(OilResetVehicle)),
            BoundText(nameof(OilResetSource)),
            BoundText(nameof(OilResetProcedure)),
            ShownBy(BoundText(nameof(OilResetNotes)), nameof(OilResetNotesVisibility)),
            ShownBy(BoundText(nameof(OilResetWarning)), nameof(OilResetWarningVisibility)),
            BoundText(nameof(OilResetMessage)),
            CommandButton("Close", nameof(CloseOilResetCommand))),
            nameof(OilResetVisibility)));
        // The paid oil-reset panel sits in a corner of the payment-complete screen, beside its
        // cards rather than over them, so it is not an overlay and keeps no field.
        AddOverlay(ShownBy(Fill(new Border { HorizontalAlignment = HorizontalAlignment.Right, VerticalAlignment = VerticalAlignment.Bottom },
            BoundText(nameof(OilResetTitle)),
            BoundText(nameof(OilResetVehicle)),
            BoundText(nameof(OilResetMessage)),
            CommandButton("Oil Reset", nameof(OpenPaidOilResetCommand)),
            CommandButton("Dismiss", nameof(DismissPaidOilResetCommand))),
            nameof(PaidOilResetVisibility)));
        // Save leads the notes overlay. Both the vehicle note cards and the template cards run
        // CardCommand.
        AddOverlay(ShownBy(Overlay(NotesOverlayRoot, SubmitFirst(
            CommandButton("Save", nameof(SaveNotesCommand)),
            BoundText(nameof(NotesOverlayTitle)),
            BoundText(nameof(NotesOverlaySubtitle)),
            CardList(nameof(VehicleNoteCards), nameof(CardCommand)),
            ShownBy(BoundText(nameof(NotesSelectedDetail)), nameof(NotesSelectedDetailVisibility)),
            CardList(nameof(NoteTemplateCards), nameof(CardCommand)),
            BoundInput(nameof(NotesEntryText)),
            CommandButton("Close", nameof(CloseNotesCommand)))),
            nameof(NotesOverlayVisibility)));

        // Brand options show their Name, and the selected option is written back to
        // CreateProductBrandSelection.
        var createProductBrands = new ComboBox { DisplayMemberPath = nameof(PreferredBrandOption.Name) };
        AddOverlay(ShownBy(Overlay(CreateProductOverlayRoot,
            new TextBlock { Text = "Create Product" },
            BoundText(nameof(CreateProductContextText)),
            new TextBlock { Text = "Part Number" },
            BoundInput(CreateProductPartNumberBox, nameof(CreateProductPartNumberText)),
            new TextBlock { Text = "Description" },
            BoundInput(nameof(CreateProductDescriptionText)),
            new TextBlock { Text = "Brand" },
            BoundTo(BoundTo(createProductBrands, ItemsControl.ItemsSourceProperty, nameof(CreateProductBrandOptions)), Selector.SelectedItemProperty, nameof(CreateProductBrandSelection)),
            new TextBlock { Text = "Price" },
            BoundInput(nameof(CreateProductPriceText)),
            BoundText(nameof(CreateProductMessage)),
            // Enter in a field presses the form's first enabled button, so Create comes first.
            BoundTo(BoundTo(Labelled("Create", CreateButton(this.CreateProductSave_Click)), ContentControl.ContentProperty, nameof(CreateProductSubmitText)), UIElement.IsEnabledProperty, nameof(CreateProductCanSubmit)),
            Labelled("Cancel", CreateButton(this.CreateProductCancel_Click))),
            nameof(CreateProductVisibility)));

        // Create leads the form, with its label bound to CreateCustomServiceEntrySubmitText. The
        // Category check box is both shown and enabled by properties.
        AddOverlay(ShownBy(Overlay(CreateCustomServiceEntryOverlayRoot, SubmitFirst(
            BoundTo(Labelled("Create", CreateButton(this.CreateCustomServiceEntrySave_Click)), ContentControl.ContentProperty, nameof(CreateCustomServiceEntrySubmitText)),
            BoundText(nameof(CreateCustomServiceEntryEditorTitle)),
            BoundText(nameof(CreateCustomServiceEntryContext)),
            ShownBy(BoundTo(BoundTo(new CheckBox { Content = "Category" }, ToggleButton.IsCheckedProperty, nameof(CreateCustomServiceEntryIsParent)), UIElement.IsEnabledProperty, nameof(CreateCustomServiceEntryTypeEnabled)), nameof(CreateCustomServiceEntryTypeSelectorVisibility)),
            ShownBy(Fill(new Border(),
                BoundText(nameof(CreateCustomServiceEntryTypeLabel)),
                BoundText(nameof(CreateCustomServiceEntryTypeDescription))), nameof(CreateCustomServiceEntryTypeSummaryVisibility)),
            ShownBy(Fill(new Border(),
                BoundText(nameof(CreateCustomServiceEntryIconName)),
                Labelled("Choose Icon", CreateButton(OpenPriceBookIconPicker_Click))), nameof(CreateCustomServiceEntryIconVisibility)),
            new TextBlock { Text = "Name" },
            BoundInput(CreateCustomServiceEntryNameBox, nameof(CreateCustomServiceEntryNameText)),
            // The hint reads for both modes; one of the two is shown at a time.
            ShownBy(BoundText(nameof(CreateCustomServiceEntryNameHint)), nameof(CreateCustomServiceEntryLegacyHintVisibility)),
            ShownBy(BoundText(nameof(CreateCustomServiceEntryNameHint)), nameof(CreateCustomServiceEntryPriceBookHintVisibility)),
            ShownBy(Fill(new Border(),
                new TextBlock { Text = "Price" },
                BoundTo(BoundInput(nameof(CreateCustomServiceEntryPriceText)), UIElement.IsEnabledProperty, nameof(CreateCustomServiceEntryPriceEnabled))), nameof(CreateCustomServiceEntryPriceVisibility)),
            BoundText(nameof(CreateCustomServiceEntryMessage)),
            Labelled("Cancel", CreateButton(this.CreateCustomServiceEntryCancel_Click)))),
            nameof(CreateCustomServiceEntryVisibility)));

        AddOverlay(PriceBookIconPickerRoot);

        // Save leads the price prompt. The oil section switches between Base + Extra and Straight
        // Per Qt pricing, each with its own fields and visibility, and the stock, lock, active and
        // taxable controls follow.
        AddOverlay(ShownBy(Overlay(PricePromptOverlayRoot, SubmitFirst(
            BoundTo(Labelled("Save", CreateButton(this.PricePromptSave_Click)), ContentControl.ContentProperty, nameof(PricePromptActionText)),
            BoundText(nameof(PricePromptEyebrow)),
            BoundText(nameof(PricePromptTitle)),
            BoundText(nameof(PricePromptSubtitle)),
            BoundText(nameof(PricePromptProductText)),
            ShownBy(Fill(new Border(),
                BoundTo(Labelled("Base + Extra", CreateButton(this.PricePromptMetric_Click)), ContentControl.ContentProperty, nameof(PricePromptMetricButtonText)),
                BoundTo(Labelled("Straight Per Qt", CreateButton(this.PricePromptStraight_Click)), ContentControl.ContentProperty, nameof(PricePromptStraightButtonText))), nameof(PricePromptOilVisibility)),
            ShownBy(Fill(new Border(),
                BoundText(nameof(PricePromptQtyLabel)),
                BoundInput(PricePromptQtyBox, nameof(PricePromptQtyText)),
                ShownBy(Fill(new Border(),
                    BoundText(nameof(PricePromptPriceLabel)),
                    BoundInput(PricePromptUnitPriceBox, nameof(PricePromptPriceText))), nameof(PricePromptStraightVisibility)),
                ShownBy(Fill(new Border(),
                    new TextBlock { Text = "Base Quarts" },
                    BoundInput(PricePromptBaseQtyBox, nameof(PricePromptBaseQtyText)),
                    new TextBlock { Text = "Base Price" },
                    BoundInput(PricePromptBasePriceBox, nameof(PricePromptBasePriceText)),
                    new TextBlock { Text = "Extra Quart Price" },
                    BoundInput(PricePromptExtraPriceBox, nameof(PricePromptExtraPriceText))), nameof(PricePromptMetricVisibility)),
                BoundText(nameof(PricePromptCalculationText))), nameof(PricePromptPricingVisibility)),
            ShownBy(Fill(new Border(),
                new TextBlock { Text = "Quantity On Hand" },
                BoundInput(PricePromptStockQuantityBox, nameof(PricePromptStockQuantityText))), nameof(PricePromptStockVisibility)),
            ShownBy(BoundTo(new CheckBox { Content = "Price Locked" }, ToggleButton.IsCheckedProperty, nameof(PricePromptPriceLocked)), nameof(PricePromptStockLockVisibility)),
            ShownBy(BoundTo(new CheckBox { Content = "Active" }, ToggleButton.IsCheckedProperty, nameof(PricePromptActive)), nameof(PricePromptActiveVisibility)),
            BoundTo(new CheckBox { Content = "Taxable" }, ToggleButton.IsCheckedProperty, nameof(PricePromptTaxable)),
            Labelled("Cancel", CreateButton(this.PricePromptCancel_Click)))),
            nameof(PricePromptVisibility)));

        // The tax bulk button's label follows InvoiceTaxBulkButtonText, and it runs the same
        // MakeInvoiceUntaxableCommand as the rail's button.
        AddOverlay(ShownBy(Overlay(InvoiceActionsOverlayRoot,
            new TextBlock { Text = "Invoice Actions" },
            BoundText(nameof(InvoiceActionsItemCountText)),
            BoundText(nameof(InvoiceTaxBulkTitle)),
            BoundText(nameof(InvoiceTaxBulkDescription)),
            BoundTo(CommandButton("Make All Untaxable", nameof(MakeInvoiceUntaxableCommand)), ContentControl.ContentProperty, nameof(InvoiceTaxBulkButtonText)),
            CommandButton("Clear Invoice", nameof(ClearInvoiceCommand)),
            CommandButton("Close", nameof(CloseInvoiceActionsCommand))),
            nameof(InvoiceActionsVisibility)));

        // Add and Cancel run click handlers. The name and price boxes are fields, and
        // CustomInvoiceItemTotalText shows beneath them.
        AddOverlay(ShownBy(Overlay(CustomInvoiceItemOverlayRoot,
            new TextBlock { Text = "Custom Item" },
            BoundText(nameof(CustomInvoiceItemContext)),
            new TextBlock { Text = "Name" },
            BoundInput(CustomInvoiceItemNameBox, nameof(CustomInvoiceItemNameText)),
            new TextBlock { Text = "Quantity" },
            BoundInput(nameof(CustomInvoiceItemQuantityText)),
            new TextBlock { Text = "Unit Price" },
            BoundInput(CustomInvoiceItemPriceBox, nameof(CustomInvoiceItemPriceText)),
            BoundText(nameof(CustomInvoiceItemTotalText)),
            BoundText(nameof(CustomInvoiceItemMessage)),
            Labelled("Add", CreateButton(this.CustomInvoiceItemSave_Click)),
            Labelled("Cancel", CreateButton(this.CustomInvoiceItemCancel_Click))),
            nameof(CustomInvoiceItemVisibility)));

        // The manager PIN is asked over the open invoice editor (a price override), so it is added
        // after the invoice overlays to draw above them.
        AddOverlay(ShownBy(Overlay(SettingsPinOverlayRoot,
            BoundText(nameof(SettingsPinEyebrow)),
            BoundText(nameof(SettingsPinTitle)),
            BoundText(nameof(SettingsPinMessage)),
            ShownBy(BoundInput(CashDrawerReasonTextBox, nameof(CashDrawerReasonText)), nameof(CashDrawerReasonVisibility)),
            ClearedWith(BoundSecret(SettingsPinPasswordBox, value => SettingsPinEntryText = value), this, nameof(SettingsPinEntryText), () => SettingsPinEntryText),
            BoundTo(CommandButton("Unlock", nameof(SettingsPinSubmitCommand)), ContentControl.ContentProperty, nameof(SettingsPinSubmitText)),
            CommandButton("Cancel", nameof(SettingsPinCancelCommand))),
            nameof(SettingsPinOverlayVisibility)));
    }

    /// <summary>
    /// A PasswordBox cannot follow a binding, so when the code empties the property that the box
    /// feeds (an overlay opening or closing), the box is emptied too.
    /// </summary>
    private static PasswordBox ClearedWith(PasswordBox box, INotifyPropertyChanged source, string propertyName, Func<string> value)
    {
        // The handler stays subscribed for as long as the source raises notices. Notices for any
        // other property are ignored.
        source.PropertyChanged += (_, e) =>
        {
            // value() reads the property after the notice. A non-empty value leaves the box
            // untouched, so code can empty the box but never fill it. For example,
            // SettingsPinEntryText set to "" empties the PIN box, while "12" leaves the box as it
            // is.
            if (e.PropertyName == propertyName && value().Length == 0)
            {
                box.Clear();
            }
        };
        return box;
    }

    /// <summary>
    /// Adds the discount, shift, time clock, cash, report, adjustment, release and end-of-day
    /// overlays, then the update and environment overlays on top.
    /// </summary>
    private void AddShiftAndUpdateOverlays()
    {
        // Set before Overlay() is called, so that method's ??= keeps this translucent brush
        // instead of painting the scrim white.
        DiscountOpenOrdersVisualScrim.Background = new SolidColorBrush(Color.FromArgb(96, 0, 0, 0));
        AddOverlay(ShownBy(Overlay(DiscountOpenOrdersVisualScrim), nameof(DiscountOverlayVisibility)));
        // The discount view is added as it is, with whatever visibility binding it carries itself.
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
        // Both date pickers bind SelectedDate, which WPF binds two-way by default, so picking a
        // date writes it back to the window.
        AddOverlay(ShownBy(Overlay(ReportCustomRangeOverlayRoot,
            new TextBlock { Text = "From" },
            BoundTo(new DatePicker(), DatePicker.SelectedDateProperty, nameof(ReportCustomFromDate)),
            new TextBlock { Text = "To" },
            BoundTo(new DatePicker(), DatePicker.SelectedDateProperty, nameof(ReportCustomToDate)),
            BoundText(nameof(ReportCustomRangeError)),
            CommandButton("Apply", nameof(ReportCustomRangeApplyCommand)),
            CommandButton("Cancel", nameof(ReportCustomRangeCancelCommand))), nameof(ReportCustomRangeVisibility)));
        AddOverlay(ShownBy(Overlay(ReportCostSettingsOverlayRoot,
            new TextBlock { Text = "Hourly labor cost ($)" },
            // The window's rate property raises no change notice, so the box follows the report workflow.
            BoundInput(nameof(ReportScreen) + "." + nameof(ReportWorkflow.LaborCostRateText)),
            CommandButton("Save", nameof(ReportCostSettingsSaveCommand)),
            CommandButton("Cancel", nameof(ReportCostSettingsCancelCommand))), nameof(ReportCostSettingsVisibility)));

        // The box is emptied whenever the overlay shows or hides, as opening it clears the PIN.
        var adjustmentPin = BoundSecret(new PasswordBox(), value => OrderAdjustmentPinText = value);
        OrderAdjustmentOverlayRoot.IsVisibleChanged += (_, _) => adjustmentPin.Clear();
        // The refund amount row shows only under OrderAdjustmentAmountVisibility. The PIN box
        // copies into OrderAdjustmentPinText on each change.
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
            BoundTo(CreateButton(this.OrderAdjustmentSubmit_Click), ContentControl.ContentProperty, nameof(OrderAdjustmentSubmitText)),
            Labelled("Cancel", CreateButton(this.OrderAdjustmentCancel_Click))),
            nameof(OrderAdjustmentVisibility)));

        // The view's events are forwarded to the window's click handlers, with the window as the
        // sender.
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
        // The update and environment overlays are added as they are; their own bindings decide
        // when they show.
        AddOverlay(UpdateStatusOverlayRoot);
        AddOverlay(UpdateReadyOverlayRoot);
        AddOverlay(EnvironmentSwitchOverlayRoot);
    }

    /// <summary>
    /// Adds the one-screen prompts and dialogs: odometer, sale details, plate, VIN, oil capacity,
    /// category settings, and the fleet, customer and vehicle finders. The drive and engine choices
    /// come last, so they draw above the finders.
    /// </summary>
    private void AddOneScreenOverlays()
    {
        // The compact box serves when the odometer timeline is off; with it on, the full box, the
        // timeline cards and their pager show instead.
        AddOverlay(ShownBy(Overlay(OneScreenOdometerOverlayRoot,
            BoundText(nameof(OneScreenOdometerEyebrow)),
            BoundText(nameof(OneScreenOdometerTitle)),
            BoundText(nameof(OneScreenOdometerVehicle)),
            BoundText(nameof(OneScreenPreviousOdometersText)),
            BoundText(nameof(OneScreenOdometerMessage)),
            // Enter in the mileage box presses the prompt's first button, so Continue comes first
            // and Mileage History follows the boxes.
            ShownBy(new StackPanel { Children = {
                BoundInput(OneScreenOdometerCompactBox, nameof(OneScreenOdometerText)),
                BoundTo(CreateButton(this.OneScreenOdometerContinue_Click), ContentControl.ContentProperty, nameof(OneScreenOdometerPrimaryText)),
                BoundTo(CreateButton(this.OneScreenOdometerCancel_Click), ContentControl.ContentProperty, nameof(OneScreenOdometerCancelText)) } },
                nameof(OdometerTimelineFallbackVisibility)),
            ShownBy(SubmitFirst(
                BoundTo(CreateButton(this.OneScreenOdometerContinue_Click), ContentControl.ContentProperty, nameof(OneScreenOdometerPrimaryText)),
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
                    BoundTo(Labelled("Previous", CreateButton(OneScreenOdometerPreviousPage_Click)), IsEnabledProperty, nameof(OdometerTimelineCanPageBack)),
                    BoundText(nameof(OdometerTimelinePageCaption)),
                    BoundTo(Labelled("Next", CreateButton(OneScreenOdometerNextPage_Click)), IsEnabledProperty, nameof(OdometerTimelineCanPageForward)) } },
                    nameof(OdometerTimelinePagerVisibility)),
                BoundTo(CreateButton(this.OneScreenOdometerCancel_Click), ContentControl.ContentProperty, nameof(OneScreenOdometerCancelText))),
                nameof(OdometerTimelineFeatureVisibility)),
            ShownBy(CommandButton("Mileage History", nameof(OneScreenOdometerHistoryCommand)), nameof(OneScreenOdometerHistoryActionVisibility))),
            nameof(OneScreenOdometerOverlayVisibility)));

        // Each previous odometer reading is one row showing date, mileage and invoice number.
        AddOverlay(ShownBy(Scrolled(Overlay(OneScreenOdometerHistoryOverlayRoot,
            BoundText(nameof(OneScreenOdometerHistoryTitle)),
            BoundText(nameof(OneScreenOdometerHistoryCountText)),
            ItemRows(nameof(OneScreenPreviousOdometerRows), null, nameof(OneScreenOdometerReadingRow.Date),
                nameof(OneScreenOdometerReadingRow.Mileage), nameof(OneScreenOdometerReadingRow.InvoiceNumber)),
            CommandButton("Close", nameof(CloseOneScreenOdometerHistoryCommand)))), nameof(OneScreenOdometerHistoryOverlayVisibility)));
        AddOverlay(ShownBy(Overlay(OneScreenSaleDetailsOverlayRoot,
            BoundText(nameof(OneScreenSaleType)),
            BoundText(nameof(OneScreenSaleSummary)),
            BoundText(nameof(OneScreenSaleCustomerState)),
            BoundText(nameof(OneScreenSaleVehicleState)),
            CommandButton("Close", nameof(CloseOneScreenSaleDetailsCommand))), nameof(OneScreenSaleDetailsOverlayVisibility)));

        // Save leads the plate form and is enabled by OneScreenPlateCanEdit. The state ComboBox
        // shows each StateOptions entry as itself.
        AddOverlay(ShownBy(Overlay(OneScreenPlateOverlayRoot, SubmitFirst(
            BoundTo(Labelled("Save", CreateButton(this.OneScreenPlateSave_Click)), IsEnabledProperty, nameof(OneScreenPlateCanEdit)),
            BoundText(nameof(OneScreenPlateEyebrow)),
            BoundText(nameof(OneScreenPlateTitle)),
            BoundText(nameof(OneScreenPlateVehicle)),
            new TextBlock { Text = "State" },
            Choices(OneScreenPlateStateBox, nameof(StateOptions), nameof(OneScreenPlateStateText)),
            new TextBlock { Text = "License plate" },
            BoundInput(OneScreenPlateBox, nameof(OneScreenPlateText)),
            ShownBy(BoundTo(new CheckBox { Content = "Dealer plate" }, ToggleButton.IsCheckedProperty, nameof(OneScreenPlateIsDealer)), nameof(DealerPlateOptionVisibility)),
            ShownBy(new StackPanel { Children = { BoundText(nameof(OneScreenVehicleIdentifierLabel)), BoundInput(nameof(OneScreenVehicleIdentifierText)) } },
                nameof(OneScreenVehicleIdentifierVisibility)),
            BoundText(nameof(OneScreenPlateMessage)),
            ShownBy(Labelled("Cancel", CreateButton(this.OneScreenPlateCancel_Click)), nameof(OneScreenPlateCancelVisibility)))),
            nameof(OneScreenPlateOverlayVisibility)));

        // Preview events tunnel from the window down to the target, so these handlers on the
        // overlay root see each typed character and key before the VIN box or the buttons inside
        // do.
        OneScreenVinOverlayRoot.PreviewTextInput += this.OneScreenVinOverlay_PreviewTextInput;
        OneScreenVinOverlayRoot.PreviewKeyDown += this.OneScreenVinOverlay_PreviewKeyDown;
        AddOverlay(ShownBy(Overlay(OneScreenVinOverlayRoot,
            new TextBlock { Text = "Vehicle VIN" },
            BoundText(nameof(OneScreenVinVehicle)),
            BoundInput(OneScreenVinBox, nameof(OneScreenVinText)),
            BoundText(nameof(OneScreenVinMessage)),
            Labelled("Cancel", CreateButton(this.OneScreenVinCancel_Click)),
            Labelled("Save VIN", CreateButton(this.OneScreenVinSave_Click))), nameof(OneScreenVinOverlayVisibility)));

        // Enter in the capacity box presses the prompt's first button, so Continue comes first.
        AddOverlay(ShownBy(Overlay(ManualOilCapacityOverlayRoot,
            new TextBlock { Text = "Oil capacity (quarts)" },
            BoundInput(ManualOilCapacityBox, nameof(ManualOilCapacityText)),
            BoundText(nameof(ManualOilCapacityMessage)),
            Labelled("Continue", CreateButton(this.ManualOilCapacityContinue_Click)),
            Labelled("Cancel", CreateButton(this.ManualOilCapacityCancel_Click))), nameof(ManualOilCapacityOverlayVisibility)));

        // Save leads the category settings form; the default text and the Hide check box follow
        // the name box.
        AddOverlay(ShownBy(Overlay(ServiceCategorySettingsOverlayRoot, SubmitFirst(
            Labelled("Save", CreateButton(this.ServiceCategorySettingsSave_Click)),
            new TextBlock { Text = "Category name" },
            BoundInput(ServiceCategoryDisplayNameBox, nameof(ServiceCategoryDisplayNameText)),
            BoundText(nameof(ServiceCategorySettingsDefaultText)),
            BoundTo(new CheckBox { Content = "Hide this category" }, ToggleButton.IsCheckedProperty, nameof(ServiceCategoryHidden)),
            Labelled("Cancel", CreateButton(this.ServiceCategorySettingsCancel_Click)))), nameof(ServiceCategorySettingsOverlayVisibility)));

        // The fleet form fields bind through this prefix, for example
        // OneScreenFleetForm.CompanyName, so they follow the form state object rather than window
        // properties.
        var fleetForm = nameof(OneScreenFleetForm) + ".";
        // The dialog Border holds the search step and the add step, each under its own visibility,
        // with Close last.
        AddOverlay(ShownBy(Scrolled(Overlay(OneScreenFleetOverlayRoot,
            Fill(OneScreenFleetDialog,
                BoundText(nameof(OneScreenFleetModalTitle)),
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
                    BoundTo(CreateButton(this.OneScreenFleetSave_Click), ContentControl.ContentProperty, nameof(OneScreenFleetFormPrimaryText)),
                    Labelled("Back to Search", CreateButton(this.OneScreenFleetShowSearch_Click)) } },
                    nameof(OneScreenFleetFormVisibility)),
                // Enter presses the dialog's first button, so Close follows Search and the form's save.
                Labelled("Close", CreateButton(this.OneScreenFleetClose_Click))))), nameof(OneScreenFleetOverlayVisibility)));

        // The customer dialog has a search step with results, then a SubmitFirst add form whose
        // submit label and enabled state are bound.
        AddOverlay(ShownBy(Scrolled(Overlay(OneScreenCustomerOverlayRoot,
            Fill(OneScreenCustomerDialog,
                BoundText(nameof(OneScreenCustomerModalTitle)),
                ShownBy(new StackPanel { Children = {
                    BoundInput(OneScreenCustomerSearchBox, nameof(OneScreenCustomerSearchText)),
                    Labelled("Search", CreateButton(this.OneScreenCustomerSearch_Click)),
                    ShownBy(new TextBlock { Text = "Searching..." }, nameof(OneScreenCustomerSearchSpinnerVisibility)),
                    ShownBy(new TextBlock { Text = "No customers found." }, nameof(OneScreenCustomerNoResultsVisibility)),
                    Choices(new ListBox(), nameof(OneScreenCustomerResults), nameof(OneScreenCustomerSelection), nameof(CustomerSummary.DisplayName)),
                    BoundTo(BoundTo(CreateButton(this.OneScreenCustomerShowAdd_Click), ContentControl.ContentProperty, nameof(OneScreenCustomerManualActionText)),
                        IsEnabledProperty, nameof(OneScreenCustomerCanOpenManual)),
                    BoundTo(Labelled("Use Customer", CreateButton(this.OneScreenCustomerUse_Click)), IsEnabledProperty, nameof(OneScreenCustomerCanUseSelection)) } },
                    nameof(OneScreenCustomerSearchVisibility)),
                ShownBy(SubmitFirst(
                    BoundTo(BoundTo(CreateButton(this.OneScreenCustomerAdd_Click), ContentControl.ContentProperty, nameof(OneScreenCustomerFormPrimaryText)),
                        IsEnabledProperty, nameof(OneScreenCustomerCanSubmitForm)),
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
                    BoundTo(new CheckBox { Content = "Email receipts automatically" }, ToggleButton.IsCheckedProperty, nameof(OneScreenNewCustomerAutoEmailReceipt)),
                    BoundTo(CreateButton(this.OneScreenCustomerShowSearch_Click), ContentControl.ContentProperty, nameof(OneScreenCustomerFormBackText))),
                    nameof(OneScreenCustomerAddVisibility)),
                // Enter presses the dialog's first button, so Close follows Search and the form's submit.
                Labelled("Close", CreateButton(this.OneScreenCustomerClose_Click))))), nameof(OneScreenCustomerOverlayVisibility)));

        // Everything in the customer vehicle dialog sits under SubmitFirst, with Use Vehicle
        // first.
        AddOverlay(ShownBy(Scrolled(Overlay(OneScreenCustomerVehicleOverlayRoot,
            Fill(OneScreenCustomerVehicleDialog, SubmitFirst(
                Labelled("Use Vehicle", CreateButton(this.OneScreenCustomerVehicleUse_Click)),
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
                Labelled("Choose Another Vehicle", CreateButton(this.OneScreenCustomerVehicleChooseAnother_Click)))))), nameof(OneScreenCustomerVehicleOverlayVisibility)));

        // The finder's search reads the quick-sale lookup text and the vehicle state, as the
        // quick-sale lookup does. VehicleStateText raises no change notice, so the state lists
        // follow the vehicle form workflow that holds it.
        var vehicleState = nameof(VehicleFormScreen) + "." + nameof(VehicleFormWorkflow.State);
        // Three ComboBoxes bind VehicleFormScreen.State: two in this dialog and one in the
        // quick-sale prompt. Choosing a state in any one of them shows in the others.
        AddOverlay(ShownBy(Scrolled(Overlay(OneScreenVehicleOverlayRoot,
            Fill(OneScreenVehicleDialog,
                BoundText(nameof(OneScreenVehicleTitle)),
                ShownBy(new StackPanel { Children = {
                    new TextBlock { Text = "VIN or plate" },
                    BoundInput(OneScreenVehicleSearchBox, nameof(QuickSaleVehicleLookupText)),
                    Choices(new ComboBox(), nameof(StateOptions), vehicleState),
                    Labelled("Search", CreateButton(this.OneScreenVehicleSearch_Click)),
                    ShownBy(new TextBlock { Text = "Searching..." }, nameof(OneScreenVehicleSearchSpinnerVisibility)),
                    ShownBy(BoundText(nameof(OneScreenVehicleNoResultsMessage)), nameof(OneScreenVehicleNoResultsVisibility)),
                    Choices(new ListBox(), nameof(OneScreenVehicleResults), nameof(OneScreenVehicleSelection), nameof(VehicleSummary.DisplayName)),
                    BoundTo(BoundTo(CreateButton(this.OneScreenVehicleShowManual_Click), ContentControl.ContentProperty, nameof(OneScreenVehicleManualActionText)),
                        IsEnabledProperty, nameof(OneScreenVehicleCanOpenManual)),
                    BoundTo(Labelled("Use Vehicle", CreateButton(this.OneScreenVehicleUse_Click)), IsEnabledProperty, nameof(OneScreenVehicleCanUseSelection)) } },
                    nameof(OneScreenVehicleSearchVisibility)),
                ShownBy(SubmitFirst(
                    Labelled("Use Vehicle", CreateButton(this.OneScreenVehicleUseManual_Click)),
                    new TextBlock { Text = "VIN" },
                    BoundInput(OneScreenManualVinBox, nameof(OneScreenManualVinText)),
                    Labelled("Decode VIN", WithClick(OneScreenManualDecodeButton, this.OneScreenVehicleDecodeVin_Click)),
                    BoundText(nameof(OneScreenManualDecodeMessage)),
                    CreateVehicleSelectors(),
                    new TextBlock { Text = "License plate" },
                    BoundInput(nameof(OneScreenManualPlateText)),
                    Choices(new ComboBox(), nameof(StateOptions), vehicleState),
                    ShownBy(BoundTo(new CheckBox { Content = "Dealer plate" }, ToggleButton.IsCheckedProperty, nameof(OneScreenManualPlateIsDealer)), nameof(DealerPlateOptionVisibility)),
                    Labelled("Back to Search", CreateButton(this.OneScreenVehicleShowSearch_Click))), nameof(OneScreenVehicleManualVisibility)),
                // Enter presses the dialog's first button, so Close follows Search and the manual form's Use Vehicle.
                Labelled("Close", CreateButton(this.OneScreenVehicleClose_Click))))),
            nameof(OneScreenVehicleOverlayVisibility)));

        // Enter in the lookup box presses the prompt's first button, so Search comes first.
        AddOverlay(ShownBy(Overlay(QuickSaleVehicleOverlayRoot,
            new TextBlock { Text = "VIN or plate" },
            BoundInput(QuickSaleVehicleLookupInput, nameof(QuickSaleVehicleLookupText)),
            Choices(new ComboBox(), nameof(StateOptions), vehicleState),
            BoundText(nameof(QuickSaleVehicleLookupMessage)),
            Labelled("Search", CreateButton(this.QuickSaleVehicleSearch_Click)),
            Labelled("Continue Without Vehicle", CreateButton(this.QuickSaleWithoutVehicle_Click)),
            ShownBy(Labelled("Enter Vehicle Manually", CreateButton(this.OneScreenManualVehicle_Click)), nameof(OneScreenManualVehicleVisibility))),
            nameof(QuickSaleVehicleOverlayVisibility)));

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

        // Engine rows show EngineDisplayTitle and pass their option in Tag to
        // RequiredEngineChoice_Click. The drive rows above pass no path, so each shows its choice
        // as itself.
        AddOverlay(ShownBy(Overlay(RequiredEngineChoiceOverlayRoot,
            BoundText(nameof(RequiredEngineChoiceEyebrow)),
            BoundText(nameof(RequiredEngineChoiceTitle)),
            BoundText(nameof(RequiredEngineChoicePrompt)),
            BoundText(nameof(RequiredEngineChoiceVehicle)),
            ItemRows(nameof(RequiredEngineChoices), this.RequiredEngineChoice_Click, nameof(VehicleCatalogOption.EngineDisplayTitle)),
            BoundTo(CreateButton(this.RequiredEngineChoiceCancel_Click), ContentControl.ContentProperty, nameof(RequiredEngineChoiceCancelText))),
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
                BoundTo(WithClick(DriveChoiceCancelButton, this.DriveChoiceCancel_Click), ContentControl.ContentProperty, nameof(DriveChoiceCancelText)),
                BoundTo(WithClick(DriveChoiceNoButton, this.DriveChoiceNo_Click), ContentControl.ContentProperty, nameof(DriveChoiceNoText)) } },
                nameof(DriveChoiceSecondaryActionsVisibility)),
            BoundTo(WithClick(DriveChoiceYesButton, this.DriveChoiceYes_Click), ContentControl.ContentProperty, nameof(DriveChoiceYesText))),
            nameof(DriveChoiceOverlayVisibility)));
    }

    /// <summary>
    /// Adds the service summary, fleet payment, photo, rewards, printer status, broadcast, scan and
    /// fitment overlays, ending with the busy overlay.
    /// </summary>
    private void AddSummaryAndStatusOverlays()
    {
        // The breakdown shows the workflow that the sales and transactions buttons open.
        var breakdown = Fill(new Border(),
            BoundText(nameof(F1TransactionBreakdownWorkflow.Kind)),
            BoundTo(new DataGrid { IsReadOnly = true }, ItemsControl.ItemsSourceProperty, nameof(F1TransactionBreakdownWorkflow.Summary) + "." + nameof(ShiftSummary.PaymentMethods)),
            Labelled("✕", WithClick(F1TransactionBreakdownCloseButton, this.F1TransactionBreakdownClose_Click)),
            Labelled("Back", CreateButton(this.F1TransactionBreakdownClose_Click)));
        // A binding on DataContext itself resolves against the parent's DataContext, so
        // F1TransactionBreakdownScreen is read from the window, and the breakdown's inner paths
        // then read that workflow.
        breakdown.SetBinding(DataContextProperty, nameof(F1TransactionBreakdownScreen));
        // BooleanToVisibilityConverter maps IsOpen true to Visible and false to Collapsed, so
        // closing the workflow hides the breakdown.
        breakdown.SetBinding(VisibilityProperty, new Binding(nameof(F1TransactionBreakdownWorkflow.IsOpen)) { Converter = new BooleanToVisibilityConverter() });
        // The breakdown sits inside the summary overlay, so it shows only while both the summary's
        // visibility and IsOpen allow.
        AddOverlay(ShownBy(Overlay(F1ServiceSummaryOverlayRoot,
            BoundText(nameof(F1DayStoreText)),
            BoundText(nameof(F1DayStatusText)),
            new TextBlock { Text = "Drawer cash" }, BoundText(nameof(F1DrawerCashText)),
            new TextBlock { Text = "Vehicles served" }, BoundText(nameof(F1ServedVehiclesText)),
            new TextBlock { Text = "Oil changes" }, BoundText(nameof(F1OilChangesText)),
            new TextBlock { Text = "Open orders" }, BoundText(nameof(F1OpenOrdersText)),
            new TextBlock { Text = "Average ticket" }, BoundText(nameof(F1AverageTicketText)),
            new TextBlock { Text = "Average check-in to checkout" }, BoundText(nameof(F1AverageCheckInCheckoutText)),
            new TextBlock { Text = "Last checked out" }, BoundText(nameof(F1LastCheckedOutVehicleText)),
            new TextBlock { Text = "In service now" }, BoundText(nameof(F1CurrentInServiceVehicleText)),
            Labelled("Print", CreateButton(this.F1ServiceSummaryPrint_Click)),
            Labelled("Close", CreateButton(this.F1ServiceSummaryClose_Click)),
            new TextBlock { Text = "Sales" },
            BoundTo(CreateButton(this.F1SalesBreakdown_Click), ContentControl.ContentProperty, nameof(F1SalesTotalText)),
            new TextBlock { Text = "Total transactions" },
            BoundTo(CreateButton(this.F1TotalTransactionsBreakdown_Click), ContentControl.ContentProperty, nameof(F1TotalTransactionsText)),
            breakdown), nameof(F1ServiceSummaryVisibility)));

        // The fleet payment view binds to its workflow; its own Visibility follows the window.
        FleetPaymentOverlayRoot.SetBinding(DataContextProperty, nameof(FleetPaymentScreen));
        // The DataContext is the workflow, so the visibility binding names the window as its
        // source, as Hosted does.
        FleetPaymentOverlayRoot.SetBinding(VisibilityProperty, new Binding(nameof(FleetPaymentVisibility)) { Source = this });
        FleetPaymentOverlayRoot.CancelRequested += (_, _) => CloseFleetAccountPayment();
        // The async lambda awaits the save; control returns to the event's raiser at the first
        // await that does not complete at once.
        FleetPaymentOverlayRoot.SubmitRequested += async (_, _) => await this.SaveFleetAccountPaymentAsync();
        AddOverlay(FleetPaymentOverlayRoot);
        // The photo view binds its own Visibility to OrderPhotoOverlayVisibility.
        AddOverlay(OrderPhotoOverlayRoot);
        // Both rewards views are shown by window properties through ShownBy.
        AddOverlay(ShownBy(RewardsOverlayRoot, nameof(RewardsOverlayVisibility)));
        AddOverlay(ShownBy(RewardStatementPromptOverlayRoot, nameof(RewardStatementPromptVisibility)));
        // A print can start from any dialog beneath, so its printer status notice draws above them.
        AddOverlay(ShownBy(Overlay(PrinterStatusOverlayRoot,
            BoundText(nameof(PrinterStatusTitle)),
            BoundText(nameof(PrinterStatusMessage)),
            CommandButton("Close", nameof(PrinterStatusCloseCommand))),
            nameof(PrinterStatusOverlayVisibility)));

        // The broadcast code fills the fallback text and puts the HTML view in the host, which
        // needs a height of its own inside the overlay's StackPanel.
        StationBroadcastHtmlHost.MinHeight = 240;
        // Close calls ExecuteCloseBroadcast directly with a null argument, with no command in
        // between.
        AddOverlay(ShownBy(Overlay(StationBroadcastOverlayRoot,
            BoundText(nameof(StationBroadcastTitle)),
            StationBroadcastFallbackText,
            StationBroadcastHtmlHost,
            BoundTo(CreateButton((_, _) => ExecuteCloseBroadcast(null)), ContentControl.ContentProperty, nameof(StationBroadcastCloseText))), nameof(StationBroadcastOverlayVisibility)));

        // This Border is not kept in a field, so it can only be reached by walking ShellRoot's
        // children or from its own buttons' handlers. It holds the invalid-scan warning and the
        // scanned VIN progress, each shown by its own property; with both collapsed the Border,
        // which has no background, takes no input.
        AddOverlay(Fill(new Border(),
            ShownBy(Fill(new Border(),
                new TextBlock { Text = "The scanned barcode is not a VIN" },
                BoundText(nameof(InvalidBarcodeScannedValue)),
                Labelled("Close", CreateButton(BarcodeScannerOverlayClose_Click))), nameof(InvalidBarcodeScanOverlayVisibility)),
            ShownBy(Fill(new Border(),
                BoundText(nameof(ScannedVinWorkflowVin)),
                BoundText(nameof(ScannedVinWorkflowMessage)),
                ShownBy(new TextBlock { Text = "Working..." }, nameof(ScannedVinWorkflowProgressVisibility)),
                ShownBy(Labelled("Close", CreateButton(BarcodeScannerOverlayClose_Click)), nameof(ScannedVinWorkflowErrorVisibility))), nameof(ScannedVinWorkflowOverlayVisibility))));

        // The fitment loading overlay is text only and has no button, so only its visibility
        // property closes it.
        AddOverlay(ShownBy(Overlay(VehicleFitmentLoadingOverlayRoot,
            new TextBlock { Text = "Loading vehicle fitment..." }), nameof(VehicleFitmentLoadingOverlayVisibility)));
        // ShownBy has no source, so BusyVisibility is read from the busy view's own DataContext,
        // which this line makes ApplicationStatusScreen.
        BusyOverlayRoot.SetBinding(DataContextProperty, nameof(ApplicationStatusScreen));
        AddOverlay(ShownBy(BusyOverlayRoot, nameof(ApplicationStatusWorkflow.BusyVisibility)));
    }

    /// <summary>
    /// Binds one more property of an element (a button's label, command or enabled state, a check
    /// box or a selection) to a path of its DataContext, in the property's default binding mode.
    /// </summary>
    private static T BoundTo<T>(T element, DependencyProperty property, string path) where T : FrameworkElement
    {
        // A string path binds to the element's DataContext. SelectedItem, IsChecked and
        // IsDropDownOpen are registered two-way by default, so user changes flow back without a
        // mode being set.
        element.SetBinding(property, path);
        return element;
    }

    /// <summary>
    /// Lists a collection of the DataContext by one property of its items; with a command, each
    /// item is a button that runs the window's command with the item as parameter.
    /// </summary>
    private T ListOf<T>(T list, string itemsPath, string displayPath, string? commandPath = null) where T : ItemsControl
    {
        // DisplayMemberPath and ItemTemplate cannot both be set on one ItemsControl, so the two
        // branches are exclusive. An empty displayPath with no command shows each item as itself,
        // as with the feedback categories.
        if (commandPath is null)
        {
            list.DisplayMemberPath = displayPath;
        }
        else
        {
            var button = new FrameworkElementFactory(typeof(Button));
            button.SetBinding(ContentControl.ContentProperty, new Binding(displayPath));
            // Source = this is needed because each generated button's DataContext is its item. The
            // empty Binding passes that item as the parameter.
            button.SetBinding(ButtonBase.CommandProperty, new Binding(commandPath) { Source = this });
            button.SetBinding(ButtonBase.CommandParameterProperty, new Binding());
            list.ItemTemplate = new DataTemplate { VisualTree = button };
        }

        list.SetBinding(ItemsControl.ItemsSourceProperty, itemsPath);
        return list;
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
        // Year, make, model and engine each get a SelectionChanged handler. Choices supplies the
        // items, the two-way selection and the display path.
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
            // An editable ComboBox has no TextChanged event of its own; the event bubbles up from
            // its inner TextBox, so it is caught with AddHandler on TextBoxBase.TextChangedEvent.
            combo.AddHandler(TextBoxBase.TextChangedEvent, new TextChangedEventHandler(this.VehicleCatalogComboBox_TextChanged));
            combo.LostKeyboardFocus += this.VehicleCatalogComboBox_LostKeyboardFocus;
        }

        return selectors;
    }

    /// <summary>
    /// A list or combo box over a collection of the DataContext whose selection is written back
    /// to the property that its handler or submit reads.
    /// </summary>
    private static T Choices<T>(T selector, string itemsPath, string selectedPath, string? displayPath = null) where T : Selector
    {
        // A null displayPath shows each item as itself, as the state lists do.
        selector.DisplayMemberPath = displayPath;
        // SelectedItem binds two-way by default, so the user's choice reaches selectedPath.
        return BoundTo(BoundTo(selector, ItemsControl.ItemsSourceProperty, itemsPath), Selector.SelectedItemProperty, selectedPath);
    }

    /// <summary>
    /// One row of texts per item of a collection (the item itself when no path is given). With a
    /// handler each row is a button that carries its item in Tag, as the choice handlers expect.
    /// </summary>
    private static ItemsControl ItemRows(string itemsPath, RoutedEventHandler? handler, params string[] paths)
    {
        var texts = new FrameworkElementFactory(typeof(StackPanel));
        texts.SetValue(StackPanel.OrientationProperty, Orientation.Horizontal);
        // DefaultIfEmpty yields a single empty path when none is passed, which binds the TextBlock
        // to the item itself. RequiredDriveChoices rows, for example, show each choice directly.
        foreach (var path in paths.DefaultIfEmpty(""))
        {
            var text = new FrameworkElementFactory(typeof(TextBlock));
            text.SetBinding(TextBlock.TextProperty, path.Length == 0 ? new Binding() : new Binding(path));
            // A 12-unit right margin spaces the texts within a row.
            text.SetValue(FrameworkElement.MarginProperty, new Thickness(0, 0, 12, 0));
            texts.AppendChild(text);
        }

        var row = texts;
        if (handler != null)
        {
            // With a handler, the texts go inside a button whose Tag carries the item. The handler
            // is added through the factory, so every generated button gets it.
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
        // Spanning both rows lets each overlay cover the header as well as the workspace. The order
        // of the Add*Overlays calls is the stacking order: each overlay takes its rank in it as
        // ZIndex, which draws it and lets GetKeyboardTargets give Enter and Tab to the topmost
        // open one. BusyOverlayRoot, added last, sits above everything.
        Grid.SetRowSpan(overlay, 2);
        // Count is read before the Add, so each overlay's ZIndex equals its index. ShellRoot
        // already holds the header and WorkspaceSurface, so the splash gets 2, the visit-history
        // backdrop 3 and the screenshot consent overlay 4.
        Panel.SetZIndex(overlay, ShellRoot.Children.Count);
        ShellRoot.Children.Add(overlay);
    }

    /// <summary>
    /// Overlays start collapsed, so they take no space and no input until code sets them Visible.
    /// An overlay nested inside another one is collapsed as well and needs its own Visibility
    /// change besides its parent's. Unless it has a background of its own, a shown overlay is
    /// opaque, so what lies beneath neither shows through nor takes its clicks.
    /// </summary>
    private static Border Overlay(Border overlay, params UIElement[] content)
    {
        // The footer lies beneath the overlay, so the message that the code writes while the
        // dialog is open shows at the dialog's foot.
        Fill(overlay, [.. content, BoundText(nameof(FooterRight))]);
        // ??= keeps a background set before the call, such as the discount scrim's translucent
        // brush.
        overlay.Background ??= Brushes.White;
        overlay.Visibility = Visibility.Collapsed;
        return overlay;
    }

    /// <summary>
    /// An overlay whose rows can run past the window's foot scrolls them. The viewer takes no
    /// focus, so Tab and Enter still land on the overlay's buttons and boxes, and the one focused
    /// is scrolled into view. A viewer takes PageUp and PageDown for itself, so an overlay with a
    /// Previous/Next pager is left without one.
    /// </summary>
    private static Border Scrolled(Border overlay)
    {
        // The body must be detached first. A visual can have only one parent, so handing it to the
        // viewer while it is still the Border's child would throw.
        var body = overlay.Child;
        overlay.Child = null;
        var viewer = new ScrollViewer { Content = body, VerticalScrollBarVisibility = ScrollBarVisibility.Auto, Focusable = false };
        // The lists inside, given all the height they ask for, cannot scroll but would take the
        // wheel; the overlay scrolls with it instead, unless an open drop-down holds the mouse.
        viewer.PreviewMouseWheel += (_, e) =>
        {
            // Mouse.Captured is set while an open drop-down holds the mouse, and the wheel is then
            // left to that drop-down.
            if (Mouse.Captured == null)
            {
                // Delta is positive when the wheel turns away from the user, and subtracting it
                // then scrolls up. One notch of 120 moves the offset up 120 device-independent
                // pixels, and -120 moves it down.
                viewer.ScrollToVerticalOffset(viewer.VerticalOffset - e.Delta);
                e.Handled = true;
            }
        };
        overlay.Child = viewer;
        return overlay;
    }

    private static Border Fill(Border border, params UIElement[] content)
    {
        // Replaces whatever child the Border had with a new vertical StackPanel holding the given
        // elements in order.
        var body = new StackPanel();
        foreach (var element in content)
        {
            body.Children.Add(element);
        }

        border.Child = body;
        return border;
    }

    /// <summary>
    /// Enter in an open overlay presses its first button in visual-tree order, so a check box or
    /// another action among the fields would come ahead of the submit. The submit is added first
    /// and docked at the bottom, so it leads that order while it still draws beneath the form, as
    /// the workspace's footer does.
    /// </summary>
    private static DockPanel SubmitFirst(UIElement submit, params UIElement[] form)
    {
        DockPanel.SetDock(submit, Dock.Bottom);
        // The submit is added first and docked Bottom. The form Border is the last child, so it
        // fills the space above the submit.
        return new DockPanel { Children = { submit, Fill(new Border(), form) } };
    }

    private static Button CreateButton(RoutedEventHandler handler)
    {
        return WithClick(new Button(), handler);
    }

    private static Button WithClick(Button button, RoutedEventHandler handler)
    {
        // Adds the handler rather than replacing one, so a button passed here twice would run both
        // handlers.
        button.Click += handler;
        return button;
    }

    private static ComboBox CreateComboBox(SelectionChangedEventHandler handler)
    {
        var comboBox = new ComboBox();
        // The handler is attached before any ItemsSource or selection binding, so it also sees the
        // selections those bindings make.
        comboBox.SelectionChanged += handler;
        return comboBox;
    }

    /// <summary>
    /// A text that follows a property of the DataContext (the window, unless the element sits in
    /// a view bound to a workflow).
    /// </summary>
    private static TextBlock BoundText(string path)
    {
        // Wrapping lets long messages break across lines inside narrow panels.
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
        // TextBox.Text is already two-way by default; PropertyChanged replaces its default
        // LostFocus trigger.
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
        // The handler reads box.Password on each change, so the setter receives the full text.
        // Typing 1, 2 and 3 calls it with "1", "12" and "123".
        box.PasswordChanged += (_, _) => setValue(box.Password);
        return box;
    }

    /// <summary>
    /// A labelled button bound to a command of the DataContext; its CanExecute enables it.
    /// </summary>
    private static Button CommandButton(string label, string commandPath, object? parameter = null)
    {
        var button = new Button { Content = label, CommandParameter = parameter };
        // The command path resolves against the DataContext. The parameter is a fixed object set
        // once, such as "3000" for the 3,000-mile sticker.
        button.SetBinding(ButtonBase.CommandProperty, commandPath);
        return button;
    }

    private static Button Identified(Button button, string id)
    {
        button.Uid = id;
        return button;
    }

    private static Button Labelled(string label, Button button)
    {
        // A later Content binding, such as BoundTo adds for several buttons, replaces this literal
        // label once it resolves.
        button.Content = label;
        return button;
    }

    /// <summary>
    /// The binding replaces whatever Visibility the element had, Overlay()'s Collapsed included.
    /// </summary>
    private static T ShownBy<T>(T element, string visibilityPath) where T : UIElement
    {
        // SetBinding is a FrameworkElement method, while T need only be a UIElement, so
        // BindingOperations.SetBinding is used. The path has no source and reads the element's
        // DataContext.
        BindingOperations.SetBinding(element, UIElement.VisibilityProperty, new Binding(visibilityPath));
        return element;
    }

    /// <summary>
    /// Lists ActionCards from a collection of the DataContext: each card is a button showing its
    /// Title, Subtitle and Meta that runs the window's command with the card as parameter.
    /// </summary>
    private ItemsControl CardList(ItemsControl list, string itemsPath, string commandPath)
    {
        // Source = this ties each card's button to the window's command, while Enabled and
        // CardVisibility bind to the card itself.
        var button = new FrameworkElementFactory(typeof(Button));
        button.SetBinding(ButtonBase.CommandProperty, new Binding(commandPath) { Source = this });
        button.SetBinding(ButtonBase.CommandParameterProperty, new Binding());
        // A card button is enabled only when both ActionCard.Enabled and the command's CanExecute
        // allow it. A card whose CardVisibility is Collapsed takes no space in the WrapPanel.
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
        // Cards flow left to right and wrap onto new lines when a row is full.
        list.ItemsPanel = new ItemsPanelTemplate(new FrameworkElementFactory(typeof(WrapPanel)));
        list.SetBinding(ItemsControl.ItemsSourceProperty, itemsPath);
        return list;
    }

    /// <summary>
    /// Builds a fresh ItemsControl. The other overload takes a list held in a field, such as
    /// CardItemsControl.
    /// </summary>
    private ItemsControl CardList(string itemsPath, string commandPath) => CardList(new ItemsControl(), itemsPath, commandPath);
}
