/*
 * Extension methods on MainWindow that handle the main menu, the primary-button action and the
 * start of a quick sale. ShowMenu and ShowTechnicianMenu send unauthenticated users to login,
 * reset workflow flags and either route to an order screen or rebuild the menu card grid.
 * OnPrimary reads the shared currentScreen string to decide which controller handles the typed
 * InputText. StartQuickSale can first open a vehicle lookup overlay; its buttons then lead to the
 * odometer screen, a manual vehicle catalog or a vehicle search. All state sits on the window's
 * fields, and each screen method sets titles, input and visibility flags before calling
 * RefreshShell.
 */
using System.Linq;
using System.Windows;
using System.Windows.Input;
using System.Windows.Threading;

namespace MelreVo;

internal static class MainMenuQuickSaleController
{
    internal static void ShowMenu(this MainWindow __mainWindow)
    {
        // A null api or an unauthenticated session goes to login and returns, so no flow flags are
        // touched.
        if (__mainWindow.api == null || !__mainWindow.api.IsAuthenticated) { StartupAccessController.ShowLogin(__mainWindow); return; }
        // The flow flags are cleared so a later vehicle search is not treated as part of an
        // earlier quick-sale or full-service flow.
        __mainWindow.isQuickSaleFlow = false;
        __mainWindow.isFullServiceFlow = false;
        __mainWindow.pendingCustomerForSelectedVehicle = false;
        __mainWindow.pendingOpenOrderVehicle = null;
        if (__mainWindow.oneScreenOrderEnabled)
        {
            // The task is discarded with `_ =`, so its exceptions are not observed here.
            _ = StartNewOrderController.StartOneScreenOrderAsync(__mainWindow);
            return;
        }
        _ = OpenOrdersController.LoadOpenOrdersAsync(__mainWindow);
    }

    internal static void ShowTechnicianMenu(this MainWindow __mainWindow)
    {
        if (__mainWindow.api == null || !__mainWindow.api.IsAuthenticated) { StartupAccessController.ShowLogin(__mainWindow); return; }
        // The id is read before the reset below runs, so it refers to the order that was active on
        // entry. It is handed to the background discard whether or not a one-screen draft was
        // active.
        var abandonedBlankOrderId = StartNewOrderController.CapturePersistedEmptyAutomaticFeeOnlyOrderId(__mainWindow);
        if (__mainWindow.IsOneScreenDraftOrderActive())
        {
            StartNewOrderController.ResetActiveWorkflowState(__mainWindow, discardEmptyOneScreenDraft: true);
        }
        StartNewOrderController.QueueDiscardEmptyOneScreenOrderInBackground(__mainWindow, abandonedBlankOrderId, "main menu");
        __mainWindow.reprintReturnToTodayClosedOrders = false;
        OrderPhotosController.ClearOrderPhotos(__mainWindow);
        __mainWindow.currentScreen = "main-menu";
        __mainWindow.priceBookCustomNavigation.Clear();
        __mainWindow.reprintReturnToInvoiceFinder = false;
        __mainWindow.HeaderTitle = "Technician Menu";
        __mainWindow.ScreenTitle = "Choose a workflow";
        __mainWindow.ScreenSubtitle = "Open orders stay first. Use this menu for tools, customers, and management.";
        __mainWindow.InputText = "";
        __mainWindow.PrimaryButtonText = "Continue";
        __mainWindow.showInput = false;
        __mainWindow.showInvoice = false;
        // The cards are cleared before they are added again, so repeated calls do not duplicate
        // the grid. The order of the Add calls is the display order. There are 14 cards, or 15 for
        // pricing admins. In 3 columns that makes 5 rows, with the last row holding 2 or 3 cards.
        __mainWindow.CardColumns = 3;
        __mainWindow.Cards.Clear();
        // The arguments are the card id, title, description, tag, colour and glyph. The id is what
        // pendingFocusId matches below.
        __mainWindow.Cards.Add(ProductPageController.MenuCard(__mainWindow,"open","Open Orders","Resume active work or search plate/VIN.","Main screen",__mainWindow.green,"\uE8A5"));
        __mainWindow.Cards.Add(ProductPageController.MenuCard(__mainWindow,"quotes","Quotes","Find saved estimates and convert one into an invoice.","Estimate",__mainWindow.blue,"\uE8A5"));
        __mainWindow.Cards.Add(ProductPageController.MenuCard(__mainWindow,"quick","Quick Sale","Vehicle-only oil and filter sale.","Fast lane",__mainWindow.orange,"\uEAFD"));
        __mainWindow.Cards.Add(ProductPageController.MenuCard(__mainWindow,"full-service","Full Service","VIN/plate, customer, oil and filter.","Guided",__mainWindow.red,"\uE90F"));
        __mainWindow.Cards.Add(ProductPageController.MenuCard(__mainWindow,"start","Start Work Order","Plate or VIN, then guided service.","Full order",__mainWindow.red,"\uE710"));
        __mainWindow.Cards.Add(ProductPageController.MenuCard(__mainWindow,"customers","Customers","Search history or add a customer.","Lookup",__mainWindow.green,"\uE77B"));
        __mainWindow.Cards.Add(ProductPageController.MenuCard(__mainWindow,"fleet-search-menu","Fleet Accounts","Search, add, edit, and review fleet billing accounts.","Accounts",__mainWindow.purple,"\uE8C7"));
        __mainWindow.Cards.Add(ProductPageController.MenuCard(__mainWindow,"tools","Tools","Specs, fitments, TPMS, inspection.","Utilities",__mainWindow.blue,"\uE90F"));
        __mainWindow.Cards.Add(ProductPageController.MenuCard(__mainWindow,"clock","Clock In / Out","Start or end your shift from this station.","Time clock",__mainWindow.green,"\uE916"));
        __mainWindow.Cards.Add(ProductPageController.MenuCard(__mainWindow,"management","Management","Pay in, pay out, and day close.","Shift",__mainWindow.purple,"\uE825"));
        // This check uses the pricing policy, not IsAdminLikeUser, so the two role sets can
        // differ.
        if (IsPricingAdminUser(__mainWindow))
        {
            __mainWindow.Cards.Add(ProductPageController.MenuCard(__mainWindow,"price-book","Price Book","Manage enabled service categories, products, brands, and store prices.","ADMIN",__mainWindow.blue,"\uE8C7"));
        }
        __mainWindow.Cards.Add(ProductPageController.MenuCard(__mainWindow,"today-closed-orders","Transactions","Quickly reprint, void, or refund today's completed sales.","Today",__mainWindow.green,"\uE8A5"));
        __mainWindow.Cards.Add(ProductPageController.MenuCard(__mainWindow,"dejavoo-open-batch","Dejavoo Open Batch","View live processor transactions expected in the current batch.","Read only",__mainWindow.blue,"\uE8C7"));
        __mainWindow.Cards.Add(ProductPageController.MenuCard(__mainWindow,"invoice-finder","Find Invoice / Receipt","Search by number, VIN, plate, customer, email, or address.","Advanced lookup",__mainWindow.blue,"\uE721"));
        __mainWindow.Cards.Add(ProductPageController.MenuCard(__mainWindow,"reprint","Re-print","Find an invoice or sticker to print again.","Lookup",__mainWindow.slate,"\uE749"));
        // "open" is the id of the first card added above, so focus starts on Open Orders.
        __mainWindow.pendingFocusId = "open";
        ShellPresentationController.RefreshShell(__mainWindow, true);
    }


    internal static bool IsAdminLikeUser(this MainWindow __mainWindow)
    {
        var role = __mainWindow.currentUserRole;
        // Ordinal, case-sensitive comparison against four fixed role strings. A null or
        // differently cased role returns false.
        return role == "admin" || role == "owner" || role == "manager" || role == "siteadmin";
    }


    internal static bool IsPricingAdminUser(this MainWindow __mainWindow)
    {
        return StorePricingAuthorizationPolicy.CanManage(__mainWindow.currentUserRole);
    }

    /// <summary>
    /// Unlisted screens fall through the switch and do nothing. Most cases start an async operation
    /// without awaiting it.
    /// </summary>
    internal static void OnPrimary(this MainWindow __mainWindow)
    {
        switch (__mainWindow.currentScreen)
        {
            case "quick-odometer": _=OrderCreationController.CreateQuickOrderAndContinueAsync(__mainWindow); break;
            // If the parse fails, selectedQuarts keeps its earlier value; after
            // StartQuickSaleWithoutVehicle that value is 0. If it succeeds, the catalog-derived
            // capacity details are cleared because the amount is now typed. The prefetch gets null
            // when quarts is 0 or less: "5.5" gives 5.5, while "abc" on a fresh quick sale gives
            // null. decimal.TryParse uses the current culture.
            case "quick-quarts": if (decimal.TryParse(__mainWindow.InputText, out var q)) { __mainWindow.selectedQuarts=q; __mainWindow.selectedOilCapacityFromVehicleCatalog=false; __mainWindow.selectedOilCapacityWithoutFilterQuarts=null; __mainWindow.selectedOilFilterAllowanceQuarts=null; __mainWindow.selectedOilCapacityIncludesFilter=null; } __mainWindow.prefetch.PrefetchQuickSale(__mainWindow.selectedQuarts>0?__mainWindow.selectedQuarts:null,__mainWindow.lifetime.Token); _=OilSelectionFlowController.StartOilSelectionAsync(__mainWindow); break;
            // The flag is true only when QuickVIN is ready, the api is online and the text does
            // not look like a VIN. For example, an online plate search passes true and a VIN
            // passes false.
            case "vehicle-lookup": _=VehicleLookupController.SearchVehiclesAsync(__mainWindow, __mainWindow.InputText, __mainWindow.carfaxQuickvinReady && !__mainWindow.api.IsOfflineMode && !ProductNavigationPolicy.LooksLikeVin(__mainWindow.InputText)); break;
            // Searching from the open screen clears both flow flags and tags the lookup source as
            // "start" before it uses the same search call as vehicle-lookup.
            case "open": __mainWindow.vehicleLookupSource="start"; __mainWindow.isQuickSaleFlow=false; __mainWindow.isFullServiceFlow=false; _=VehicleLookupController.SearchVehiclesAsync(__mainWindow, __mainWindow.InputText, __mainWindow.carfaxQuickvinReady && !__mainWindow.api.IsOfflineMode && !ProductNavigationPolicy.LooksLikeVin(__mainWindow.InputText)); break;
            case "quotes": _=OpenOrdersController.LoadQuotesAsync(__mainWindow, __mainWindow.InputText); break;
            case "vehicle-vin-required": _=VehicleLookupController.DecodeVehicleFromVinAsync(__mainWindow, __mainWindow.InputText); break;
            case "complete-vehicle-profile-vin": _=VehicleCompletionController.CompleteExistingVehicleFromVinAsync(__mainWindow, __mainWindow.InputText); break;
            // On the manual vehicle catalog steps, the primary button only empties the input text.
            case "manual-vehicle-model":
            case "manual-vehicle-make":
            case "manual-vehicle-year":
            case "manual-vehicle-engine":
                __mainWindow.InputText = "";
                break;
            case "vehicle-odometer": _=OrderCreationController.CreateVehicleOrderAndContinueAsync(__mainWindow); break;
            case "customer-search": _=AdjustmentsCustomersController.SearchCustomersAsync(__mainWindow, __mainWindow.InputText); break;
            case "pricing-products": _=CatalogAdministrationController.LoadPricingCatalogStageAsync(__mainWindow, "products", __mainWindow.InputText); break;

            // Three preferred-brands screens share one save handler.
            case "oil-preferred-brands":
            case "first-setup-preferred-brands":
            case "preferred-brands":
                _= CatalogAdministrationController.SavePreferredBrandsAsync(__mainWindow); break;
            case "oil-pricing-target":
                // As with the manual vehicle steps, this screen's primary action only clears the
                // input.
                __mainWindow.InputText = "";
                break;
            case "fleet-search": _=CustomerFleetController.SearchFleetAccountsAsync(__mainWindow, __mainWindow.InputText); break;
            case "fleet-add": _=CustomerFleetController.SaveFleetAccountAsync(__mainWindow); break;
            case "customer-add":
            case "customer-review": _=AdjustmentsCustomersController.SaveCustomerAsync(__mainWindow); break;
            case "new-vehicle": _=AdjustmentsCustomersController.SaveNewVehicleAndStartAsync(__mainWindow); break;
            // Unlike its neighbours, this call is synchronous.
            case "parts-lookup": ToolsManagementController.ShowMockParts(__mainWindow, __mainWindow.InputText); break;
            case "reprint-search": _=ReprintTransactionsController.SearchReprintOrdersAsync(__mainWindow, __mainWindow.InputText, true); break;
            case "obd2-lookup":
            case "obd2-detail":
                _=ToolsManagementController.LoadObd2ResultAsync(__mainWindow, __mainWindow.InputText);
                break;
            case "cash-entry": _=ManagementReportingController.SaveCashEntryAsync(__mainWindow); break;
            // Each credential handler serves both the voluntary screen and the required screen.
            case "password-update": case "password-required": _=CredentialUpdatesController.SavePasswordUpdateAsync(__mainWindow); break;
            case "staff-pin": case "staff-pin-required": _=CredentialUpdatesController.SaveStaffPinChangeAsync(__mainWindow); break;
        }
    }

    internal static void StartQuickSale(this MainWindow __mainWindow)
    {
        // A reset happens only when the policy accepts the current screen. In that case the
        // abandoned id is captured before the reset, as in ShowTechnicianMenu.
        if (OrderRuntimePolicy.ShouldResetForFreshQuickSale(__mainWindow.currentScreen))
        {
            var abandonedOrderId = StartNewOrderController.CapturePersistedEmptyAutomaticFeeOnlyOrderId(__mainWindow);
            StartNewOrderController.ResetActiveWorkflowState(__mainWindow, discardEmptyOneScreenDraft: true);
            StartNewOrderController.QueueDiscardEmptyOneScreenOrderInBackground(__mainWindow, abandonedOrderId, "starting fresh quick sale");
        }

        // The setting decides whether the vehicle overlay comes first. Without it, the odometer
        // screen opens directly.
        if (__mainWindow.settings.PromptForVehicleOnQuickSale)
        {
            OpenQuickSaleVehicleOverlay(__mainWindow);
            return;
        }
        StartQuickSaleWithoutVehicle(__mainWindow);
    }

    internal static void StartQuickSaleWithoutVehicle(this MainWindow __mainWindow)
    {
        // A quick sale starts with no vehicle, 0 quarts, no viscosity and "Conventional" oil.
        // Clearing matchedOilViscosities keeps matches from an earlier vehicle out of this order.
        __mainWindow.isQuickSaleFlow = true; __mainWindow.isFullServiceFlow = false; __mainWindow.selectedVehicle = null; __mainWindow.selectedQuarts=0;__mainWindow.selectedOilCapacityFromVehicleCatalog=false;__mainWindow.selectedOilCapacityWithoutFilterQuarts=null;__mainWindow.selectedOilFilterAllowanceQuarts=null;__mainWindow.selectedOilCapacityIncludesFilter=null;__mainWindow.selectedViscosity="";__mainWindow.selectedOilType="Conventional"; __mainWindow.matchedOilViscosities.Clear();
        // The invoice panel is shown and its lines are emptied, so nothing carries over from the
        // previous order.
        __mainWindow.currentScreen="quick-odometer"; __mainWindow.HeaderTitle="Quick Sale"; __mainWindow.ScreenTitle="Enter odometer"; __mainWindow.ScreenSubtitle="No customer and no VIN. Start with mileage."; __mainWindow.InputText=""; __mainWindow.PrimaryButtonText="Clear"; __mainWindow.showInput=true; __mainWindow.showInvoice=true; __mainWindow.InvoiceLines.Clear();
        // Quick Sale is an independent order. Clear any inherited complimentary discounts
        // from the previous order before discounts are shown or added to the current cart.
        PaymentEntryController.ClearOrderDiscount(__mainWindow);
        // The cards are emptied so only the input and the invoice appear on the odometer screen.
        __mainWindow.Cards.Clear();
        ShellPresentationController.RefreshShell(__mainWindow, true);
    }


    internal static void OpenQuickSaleVehicleOverlay(this MainWindow __mainWindow)
    {
        // Text and message are reset on each open, and the state field goes back to the default
        // state code.
        __mainWindow.QuickSaleVehicleLookupText = "";
        __mainWindow.QuickSaleVehicleLookupMessage = "";
        __mainWindow.VehicleStateText = __mainWindow.DefaultStateCode;
        __mainWindow.showQuickSaleVehicleOverlay = true;
        // showQuickSaleVehicleOverlay is assigned directly, so the dependent bound properties are
        // announced by name here.
        __mainWindow.OnPropertyChanged(nameof(MainWindow.QuickSaleVehicleOverlayVisibility));
        __mainWindow.OnPropertyChanged(nameof(MainWindow.OneScreenManualVehicleVisibility));
        __mainWindow.OnPropertyChanged(nameof(MainWindow.OneScreenManualVehicleColumnWidth));

        // Focus is posted at Input priority so it runs after the overlay's visibility change has
        // been processed; WPF will not focus an element that is not yet visible.
        __mainWindow.Dispatcher.BeginInvoke(new System.Action(() =>
        {
            __mainWindow.QuickSaleVehicleLookupInput.Focus();
            Keyboard.Focus(__mainWindow.QuickSaleVehicleLookupInput);
        }), DispatcherPriority.Input);
    }

    /// <summary>
    /// Closing mirrors opening but keeps the lookup text; only the message is cleared.
    /// </summary>
    internal static void CloseQuickSaleVehicleOverlay(this MainWindow __mainWindow)
    {
        __mainWindow.showQuickSaleVehicleOverlay = false;
        __mainWindow.QuickSaleVehicleLookupMessage = "";
        __mainWindow.OnPropertyChanged(nameof(MainWindow.QuickSaleVehicleOverlayVisibility));
        __mainWindow.OnPropertyChanged(nameof(MainWindow.OneScreenManualVehicleVisibility));
        __mainWindow.OnPropertyChanged(nameof(MainWindow.OneScreenManualVehicleColumnWidth));
    }

    internal static void QuickSaleWithoutVehicle_Click(this MainWindow __mainWindow, object sender, RoutedEventArgs e)
    {
        CloseQuickSaleVehicleOverlay(__mainWindow);
        // When a vehicle is being chosen for a one-screen order, skipping the lookup returns to
        // service selection instead of starting a quick sale. The selecting flag is cleared first.
        if (__mainWindow.selectingOneScreenVehicle && __mainWindow.oneScreenOrderEnabled)
        {
            __mainWindow.selectingOneScreenVehicle = false;
            ServiceNavigationController.ShowServiceSelection(__mainWindow);
            return;
        }
        StartQuickSaleWithoutVehicle(__mainWindow);
    }

    /// <summary>
    /// This is an async void event handler, so an exception after the await is raised on the
    /// dispatcher instead of being returned to a caller.
    /// </summary>
    internal static async void OneScreenManualVehicle_Click(this MainWindow __mainWindow, object sender, RoutedEventArgs e)
    {
        CloseQuickSaleVehicleOverlay(__mainWindow);
        // Any earlier manual selection is cleared so the catalog starts fresh at the "make" step.
        __mainWindow.ClearManualVehicleSelection();

        await VehicleIdentityController.ShowManualVehicleCatalogStepAsync(__mainWindow, "make");
    }

    internal static async void QuickSaleVehicleSearch_Click(this MainWindow __mainWindow, object sender, RoutedEventArgs e)
    {
        // For example, " abc123 " becomes "ABC123". Whitespace-only input becomes empty and takes
        // the message branch, which leaves the overlay open.
        var search = __mainWindow.QuickSaleVehicleLookupText.Trim().ToUpperInvariant();
        if (string.IsNullOrWhiteSpace(search))
        {
            __mainWindow.QuickSaleVehicleLookupMessage = "Enter a VIN or plate, or continue without vehicle lookup.";
            __mainWindow.QuickSaleVehicleLookupInput.Focus();
            return;
        }

        // The overlay is closed and the lookup screen opened with source "quick-sale-vehicle"
        // before the search. InputText is set so the screen shows the normalised text.
        CloseQuickSaleVehicleOverlay(__mainWindow);
        VehicleLookupController.ShowVehicleLookup(__mainWindow, "quick-sale-vehicle", false);
        __mainWindow.InputText = search;
        // The carrier-lookup flag is built with the same rule as in OnPrimary, but from the
        // normalised search text.
        await VehicleLookupController.SearchVehiclesAsync(__mainWindow, search, __mainWindow.carfaxQuickvinReady && !__mainWindow.api.IsOfflineMode && !ProductNavigationPolicy.LooksLikeVin(search));
    }

    /// <summary>
    /// This sets the "quick-quarts" screen, whose primary button runs the quick-quarts case in
    /// OnPrimary to read the typed quarts and start oil selection.
    /// </summary>
    internal static void ShowQuickQuarts(this MainWindow __mainWindow) { __mainWindow.currentScreen="quick-quarts"; __mainWindow.HeaderTitle="Oil Quantity"; __mainWindow.ScreenTitle="Enter required quarts"; __mainWindow.ScreenSubtitle="Used to calculate the oil invoice line."; __mainWindow.InputText=""; __mainWindow.PrimaryButtonText="Show Oil"; __mainWindow.showInput=true; __mainWindow.showInvoice=true; __mainWindow.Cards.Clear(); ShellPresentationController.RefreshShell(__mainWindow, true); }

}
