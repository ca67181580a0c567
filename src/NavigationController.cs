/*
 * Decides where the Back action leads in the point-of-sale window, and wipes all per-user session
 * state on logout. NavigateBack checks a fixed series of special cases first: an open
 * fleet-payment overlay, whether Back is allowed, a bottled-oil drilldown, one-screen ordering
 * shortcuts and a one-screen return to services. Only if none of these applies does it map the
 * current screen name to a parent screen, sometimes using flags and selections left by earlier
 * screens. ResetSession stops timers, logs out the API client, resets order, payment, user and
 * location fields to defaults, and then opens the login screen.
 */
using System;

namespace MelreVo;

/// <summary>
/// Extension methods on MainWindow. They read and write its fields directly, so any new screen or
/// session field must be handled here too.
/// </summary>
static class NavigationController
{
    /// <summary>
    /// Each Back press takes exactly one path. Every early branch ends with return, and every
    /// switch case calls one Show or Load method. The order of the checks matters: for example,
    /// "oil-products" reaches the switch only when no drilldown is open and the one-screen choice
    /// shortcut does not apply.
    /// </summary>
    internal static void NavigateBack(this MainWindow __mainWindow)
    {
        // An open fleet-payment overlay takes Back first. Back closes only the overlay and leaves
        // currentScreen unchanged.
        if (__mainWindow.showFleetPaymentOverlay)
        {
            __mainWindow.CloseFleetAccountPayment();
            return;
        }

        // When Back is not allowed, the shell is still refreshed so the footer change takes
        // effect. The hint message is set only on "main-menu"; on other blocked screens the footer
        // is left as it was.
        if (!__mainWindow.CanNavigateBack())
        {
            if (__mainWindow.currentScreen == "main-menu")
            {
                __mainWindow.FooterRight = "Choose a workflow or press Start New. Back is not available from the main menu.";
            }

            __mainWindow.RefreshShell(false);
            return;
        }

        // Inside a bottled-oil drilldown, Back leaves the drilldown but stays on "oil-products".
        // It clears the drilldown flag, resets to page 0 and clears the search, then re-renders
        // the product page instead of loading viscosities.
        if (__mainWindow.currentScreen == "oil-products" && __mainWindow.IsBottledOilProductDrilldown())
        {
            __mainWindow.bottledOilProductDrilldown = false;
            __mainWindow.productPageIndex = 0;
            __mainWindow.productPageSearchText = "";
            // The backing field was written directly, so the property change is raised by hand.
            // This lets anything bound to ProductPageSearchText see the empty value.
            __mainWindow.OnPropertyChanged(nameof(__mainWindow.ProductPageSearchText));
            __mainWindow.RenderCurrentProductPage(true);
            return;
        }

        // In one-screen ordering this check runs before the services-return check below, so
        // choice-viscosity always steps back to the oil choices list.
        if (__mainWindow.oneScreenOrderEnabled && __mainWindow.currentScreen == "oil-choice-viscosity")
        {
            __mainWindow.LoadOilChoicesFirstAsync();
            return;
        }

        // In one-screen mode, with a choice selected, this returns to that choice's viscosities
        // whatever oilSelectionSequence says. The switch case for "oil-products" checks the
        // sequence policy instead.
        if (__mainWindow.oneScreenOrderEnabled && __mainWindow.currentScreen == "oil-products" && __mainWindow.selectedOilChoice is not null)
        {
            __mainWindow.LoadOilChoiceViscositiesAsync(__mainWindow.selectedOilChoice);
            return;
        }

        // Before returning to service selection, every one-screen and quick-sale overlay flag and
        // both selecting flags are cleared. This keeps a half-finished vehicle or customer pick
        // from staying open over the services screen.
        if (__mainWindow.ShouldReturnOneScreenBackToServices())
        {
            __mainWindow.showQuickSaleVehicleOverlay = false;
            __mainWindow.showOneScreenVehicleOverlay = false;
            __mainWindow.showOneScreenCustomerOverlay = false;
            __mainWindow.showOneScreenFleetOverlay = false;
            __mainWindow.showOneScreenCustomerVehicleOverlay = false;
            __mainWindow.selectingOneScreenVehicle = false;
            __mainWindow.selectingOneScreenCustomer = false;
            __mainWindow.ShowServiceSelection();
            return;
        }

        // Fallback mapping from the current screen name to its parent. Names are compared exactly,
        // so a screen name not listed here falls to the default case and goes to ShowMenu.
        switch (__mainWindow.currentScreen)
        {
            case "one-screen-ad-preview":
                __mainWindow.ShowSettings();
                break;
            // The parent of settings depends on login state: the menu when the API client reports
            // authenticated, otherwise the login screen.
            case "settings":
                if (__mainWindow.api.IsAuthenticated)
                {
                    __mainWindow.ShowMenu();
                }
                else
                {
                    __mainWindow.ShowLogin();
                }
                break;
            case "sync-status":
            case "settings-terminals":
            case "settings-elm":
            case "password-update":
                __mainWindow.ShowSettings();
                break;
            case "settings-printer-center":
                __mainWindow.ShowSettings();
                break;
            case "settings-printer-design":
            case "settings-printer-assignments":
            case "settings-printer-tests":
            case "settings-printer-automation":
                __mainWindow.ShowPrinterSettings();
                break;
            case "settings-printer-diagnostics":
                __mainWindow.ShowPrinterTests();
                break;
            // Printer selection returns to the screen recorded in printerSelectionReturnScreen.
            // ResetSession sets that field to "", and any unrecognised value falls back to
            // ShowSettings.
            case "settings-printers":
                if (__mainWindow.printerSelectionReturnScreen == "first-setup-printers")
                {
                    __mainWindow.ShowFirstSetupPrinters();
                }
                else if (__mainWindow.printerSelectionReturnScreen == "first-setup-sticker")
                {
                    __mainWindow.ShowFirstSetupStickerCalibration();
                }
                else if (__mainWindow.printerSelectionReturnScreen == "settings-printer-assignments")
                {
                    __mainWindow.ShowPrinterAssignments();
                }
                else
                {
                    __mainWindow.ShowSettings();
                }
                break;
            case "management-shifts":
            case "reports":
            case "workforce":
                __mainWindow.ShowManagement();
                break;
            case "management-shift-detail":
                // The shift list is reopened with the range the detail screen saved as its return
                // range, so the list comes back as it was shown before the drilldown.
                __mainWindow.ShowShiftsAsync(__mainWindow.EmployeeShiftDetailScreen.ReturnRange);
                break;
            case "time-clock":
                __mainWindow.ShowMenu();
                break;
            case "first-setup-preferred-brands":
                __mainWindow.ShowFirstSetupTechs();
                break;
            case "preferred-brands":
            case "oil-preferred-brands":
                __mainWindow.ShowManagement();
                break;
            case "oil-pricing-admin":
            case "pricing-admin":
                __mainWindow.ShowManagement();
                break;
            case "price-book":
                __mainWindow.ShowTechnicianMenu();
                break;
            case "price-book-items":
            case "price-book-read-only":
            case "price-book-service-charges":
            case "price-book-oil":
                __mainWindow.ShowPriceBookAsync();
                break;
            // priceBookCustomNavigation works as a stack of category steps whose last entry is the
            // current category. With three entries [A, B, C], Back removes C and shows B. With one
            // entry, the list is left as it is and the main price book opens.
            case "price-book-custom":
                if (__mainWindow.priceBookCustomNavigation.Count > 1)
                {
                    __mainWindow.priceBookCustomNavigation.RemoveAt(__mainWindow.priceBookCustomNavigation.Count - 1);
                    __mainWindow.ShowPriceBookCustomCategoryAsync(__mainWindow.priceBookCustomNavigation[^1]);
                }
                else
                {
                    __mainWindow.ShowPriceBookAsync();
                }
                break;
            case "pricing-viscosities":
                __mainWindow.LoadPricingCatalogStageAsync("categories", "");
                break;
            // The category check ignores case, so "Engine_Oil" also steps back to the viscosities
            // stage. Any other category, or a null one, goes back to categories.
            case "pricing-brands":
                __mainWindow.LoadPricingCatalogStageAsync(string.Equals(__mainWindow.pricingSelectedCategory, "engine_oil", StringComparison.OrdinalIgnoreCase) ? "viscosities" : "categories", "");
                break;
            case "pricing-products":
                // The typed input is cleared before going back to brands, so product search text
                // does not carry into the brand stage.
                __mainWindow.InputText = "";
                __mainWindow.LoadPricingCatalogStageAsync("brands", "");
                break;
            case "oil-pricing-target":
                __mainWindow.RenderOilPricingRules(true);
                break;
            case "oil-pricing-type":
                __mainWindow.ShowOilPricingTargetSelection();
                break;
            // A target whose Kind is "service_tier" skips the type screen and goes straight back
            // to target selection. Other kinds, or no target at all, return to the oil pricing
            // types.
            case "oil-pricing-viscosity":
                if (__mainWindow.oilPricingSelectedTarget is not null &&
                    string.Equals(__mainWindow.oilPricingSelectedTarget.Kind, "service_tier", StringComparison.OrdinalIgnoreCase))
                {
                    __mainWindow.ShowOilPricingTargetSelection();
                }
                else
                {
                    __mainWindow.ShowOilPricingTypes();
                }
                break;
            case "reprint-menu":
            case "management":
            case "quick-odometer":
            case "open":
            case "tools":
                __mainWindow.ShowMenu();
                break;
            case "quotes":
                __mainWindow.ShowTechnicianMenu();
                break;
            case "customer-search":
                __mainWindow.ShowMenu();
                break;
            // In fleet search, a payment-time fleet pick goes back to payment, but only when the
            // invoice has lines. Otherwise a work-order customer pick returns to customer search,
            // and anything else goes to the menu.
            case "fleet-search":
                if (__mainWindow.selectFleetForPayment && __mainWindow.InvoiceLines.Count > 0)
                {
                    __mainWindow.ShowPayment(true);
                }
                else if (__mainWindow.IsCustomerSelectionForWorkOrder())
                {
                    __mainWindow.ShowCustomerSearch();
                }
                else
                {
                    __mainWindow.ShowMenu();
                }
                break;
            case "fleet-add":
                __mainWindow.ShowFleetSearch();
                break;
            case "fleet-account-detail":
                __mainWindow.ShowFleetSearch();
                break;
            case "fleet-completed":
            case "fleet-outstanding":
            case "fleet-vehicles":
            case "fleet-activity":
                if (__mainWindow.selectedFleetAccount is not null)
                {
                    __mainWindow.ShowFleetAccountDetailAsync(__mainWindow.selectedFleetAccount);
                }
                else
                {
                    __mainWindow.ShowFleetSearch();
                }
                break;
            case "fleet-vehicle-visits":
                __mainWindow.ShowFleetVehicles();
                break;
            case "fleet-order-actions":
                // The pattern "is > 0" fails for both null and zero. A vehicle id of 7 reopens
                // that vehicle's visits, while null or 0 falls back to the fleet order list.
                if (__mainWindow.selectedFleetVehicleId is > 0)
                {
                    __mainWindow.ShowFleetVehicleVisits(__mainWindow.selectedFleetVehicleId.Value);
                }
                else
                {
                    __mainWindow.ShowFleetOrders(false);
                }
                break;
            case "reprint-search":
                __mainWindow.ShowReprintMenu();
                break;
            case "invoice-finder":
                __mainWindow.ShowTechnicianMenu();
                break;
            case "today-closed-orders":
                __mainWindow.ShowTechnicianMenu();
                break;
            case "dejavoo-open-batch":
                __mainWindow.ShowTechnicianMenu();
                break;
            // The return targets are tried in a fixed priority order. A fleet account return needs
            // both the flag and a selected account; if the account is null, the today-closed and
            // invoice-finder flags are checked next. The reprint search is the final fallback,
            // reopened with its last mode.
            case "reprint-detail":
                if (__mainWindow.reprintReturnToFleetAccount && __mainWindow.selectedFleetAccount is not null)
                {
                    __mainWindow.ShowFleetAccountDetailAsync(__mainWindow.selectedFleetAccount);
                }
                else if (__mainWindow.reprintReturnToTodayClosedOrders)
                {
                    __mainWindow.ShowTodayClosedOrdersAsync(false);
                }
                else if (__mainWindow.reprintReturnToInvoiceFinder)
                {
                    __mainWindow.ShowInvoiceFinder(true);
                }
                else
                {
                    __mainWindow.ShowReprintSearch(__mainWindow.reprintMode);
                }
                break;
            case "closed-order-view":
                // A closed-order view that came from a reprint order goes back to that order
                // first. Only without a selected order do the same return flags as reprint-detail
                // apply.
                if (__mainWindow.selectedReprintOrder is not null)
                {
                    __mainWindow.ShowReprintOrderAsync(__mainWindow.selectedReprintOrder);
                }
                else if (__mainWindow.reprintReturnToTodayClosedOrders)
                {
                    __mainWindow.ShowTodayClosedOrdersAsync(false);
                }
                else if (__mainWindow.reprintReturnToInvoiceFinder)
                {
                    __mainWindow.ShowInvoiceFinder(true);
                }
                else
                {
                    __mainWindow.ShowReprintSearch(__mainWindow.reprintMode);
                }
                break;
            case "refund-select":
                __mainWindow.ReturnFromRefundSelectionAsync();
                break;
            case "quick-quarts":
                __mainWindow.StartQuickSale();
                break;
            // Quick sales return to the quart picker. Orders with a vehicle return to its odometer
            // step, and with neither the menu opens.
            case "oil-viscosity":
                if (__mainWindow.isQuickSaleFlow)
                {
                    __mainWindow.ShowQuickQuarts();
                }
                else if (__mainWindow.selectedVehicle is not null)
                {
                    __mainWindow.ShowOdometerForSelectedVehicle();
                }
                else
                {
                    __mainWindow.ShowMenu();
                }
                break;
            case "oil-choices":
                // The chosen oil is cleared before leaving the choices screen, so a later visit
                // does not start with a stale selection. The routing that follows matches
                // oil-viscosity.
                __mainWindow.selectedOilChoice = null;
                if (__mainWindow.isQuickSaleFlow)
                {
                    __mainWindow.ShowQuickQuarts();
                }
                else if (__mainWindow.selectedVehicle is not null)
                {
                    __mainWindow.ShowOdometerForSelectedVehicle();
                }
                else
                {
                    __mainWindow.ShowMenu();
                }
                break;
            case "oil-choice-viscosity":
                __mainWindow.LoadOilChoicesFirstAsync();
                break;
            case "oil-products":
                // Outside one-screen mode, the parent of products depends on the selection
                // sequence. Choice-first with a choice selected goes to that choice's viscosities;
                // otherwise it goes to the general viscosity list.
                if (OilServicePolicy.UsesOilChoiceFirst(__mainWindow.oilSelectionSequence) && __mainWindow.selectedOilChoice is not null)
                {
                    __mainWindow.LoadOilChoiceViscositiesAsync(__mainWindow.selectedOilChoice);
                }
                else
                {
                    __mainWindow.LoadOilViscositiesAsync();
                }
                break;
            case "filter-products":
                // Filter products go back to oil products for the saved viscosity, passing
                // "oil-viscosity" as the screen name.
                __mainWindow.LoadOilProductsAsync(__mainWindow.selectedViscosity, "oil-viscosity");
                break;
            case "services":
                if (__mainWindow.oneScreenOrderEnabled)
                {
                    __mainWindow.ShowServiceSelection();
                }
                else
                {
                    __mainWindow.LoadFilterProductsAsync("filter-products");
                }
                break;
            case "service-products":
                // The checks run in order. First a nested custom service category is popped one
                // level, like the price book stack. Then a chosen wiper position is cleared, then
                // a chosen wiper brand group. Only after those does Back leave for service
                // selection. Each wiper step resets paging and search and re-renders on the same
                // screen.
                if (__mainWindow.productPageCustomServiceCategory && __mainWindow.customServiceNavigation.Count > 1)
                {
                    __mainWindow.customServiceNavigation.RemoveAt(__mainWindow.customServiceNavigation.Count - 1);
                    __mainWindow.ShowServiceProductsAsync(__mainWindow.customServiceNavigation[^1], true);
                }
                else if (__mainWindow.IsWiperPositionProductStage())
                {
                    __mainWindow.selectedWiperPosition = "";
                    __mainWindow.productPageIndex = 0;
                    __mainWindow.productPageSearchText = "";
                    __mainWindow.OnPropertyChanged(nameof(__mainWindow.ProductPageSearchText));
                    __mainWindow.RenderCurrentProductPage(true);
                }
                else if (__mainWindow.IsWiperPositionChooser() && __mainWindow.SupportsJalberelWiperBrandGroups())
                {
                    __mainWindow.selectedWiperBrandGroup = "";
                    __mainWindow.productPageIndex = 0;
                    __mainWindow.productPageSearchText = "";
                    __mainWindow.OnPropertyChanged(nameof(__mainWindow.ProductPageSearchText));
                    __mainWindow.RenderCurrentProductPage(true);
                }
                else
                {
                    __mainWindow.ShowServiceSelection();
                }
                break;
            case "payment-pos":
                // The closeout-prepared flag is cleared on every exit from payment, so the next
                // visit to payment starts with it false.
                __mainWindow.paymentCloseoutPrepared = false;
                // Quick sales, and payments entered from filter products, go back to filter
                // products. All other orders return to service selection.
                if (__mainWindow.returnAfterPaymentScreen is "filter-products" || __mainWindow.isQuickSaleFlow)
                {
                    __mainWindow.LoadFilterProductsAsync("filter-products");
                }
                else
                {
                    __mainWindow.ShowServiceSelection();
                }
                break;
            case "payment-complete":
                __mainWindow.ShowMenu();
                break;
            case "vehicle-vin-required":
            case "vehicle-lookup":
                // For a quick-sale lookup, ShowMenu runs first and the quick-sale vehicle overlay
                // is opened after it. Doing it in the other order would let the menu switch happen
                // after the overlay opened.
                if (__mainWindow.vehicleLookupSource == "quick-sale-vehicle")
                {
                    __mainWindow.ShowMenu();
                    __mainWindow.OpenQuickSaleVehicleOverlay();
                }
                else if (__mainWindow.vehicleLookupSource is "tool-specs" or "tool-tpms")
                {
                    __mainWindow.ShowTools();
                }
                else
                {
                    __mainWindow.ShowMenu();
                }
                break;
            case "manual-vehicle-make":
                // While a vehicle profile is being completed, the make step goes back to that
                // profile and not to a new lookup.
                if (__mainWindow.vehicleBeingProfileCompleted is not null)
                {
                    __mainWindow.ShowCompleteVehicleProfile(__mainWindow.vehicleBeingProfileCompleted);
                }
                else
                {
                    __mainWindow.ShowVehicleLookup(__mainWindow.vehicleLookupSource, false);
                }
                break;
            // Each manual catalog step clears its own value and shows the previous step. Model
            // clears the model and shows make, year clears the year and shows model, and engine
            // clears both engine and trim before showing year.
            case "manual-vehicle-model":
                __mainWindow.manualVehicleModel = "";
                __mainWindow.ShowManualVehicleCatalogStepAsync("make");
                break;
            case "manual-vehicle-year":
                __mainWindow.manualVehicleYear = "";
                __mainWindow.ShowManualVehicleCatalogStepAsync("model");
                break;
            case "manual-vehicle-engine":
                __mainWindow.manualVehicleEngine = "";
                __mainWindow.manualVehicleTrim = "";
                __mainWindow.ShowManualVehicleCatalogStepAsync("year");
                break;
            case "vehicle-confirm":
                __mainWindow.ShowVehicleLookup(__mainWindow.vehicleLookupSource, false);
                break;
            case "complete-vehicle-profile":
                __mainWindow.ShowVehicleLookup(__mainWindow.vehicleLookupSource, false);
                break;
            case "complete-vehicle-profile-vin":
                if (__mainWindow.vehicleBeingProfileCompleted is not null)
                {
                    __mainWindow.ShowCompleteVehicleProfile(__mainWindow.vehicleBeingProfileCompleted);
                }
                else
                {
                    __mainWindow.ShowVehicleLookup(__mainWindow.vehicleLookupSource, false);
                }
                break;
            case "vehicle-odometer":
                // A walk-in customer goes back to customer search. Confirmation is reopened only
                // when the flag is set and a customer is still selected; otherwise the vehicle
                // lookup reopens with its source.
                if (__mainWindow.isWalkInCustomer)
                {
                    __mainWindow.ShowCustomerSearch();
                }
                else if (__mainWindow.vehicleOdometerBackToCustomerConfirm && __mainWindow.selectedCustomer is not null)
                {
                    __mainWindow.ShowCustomerConfirmation(__mainWindow.selectedCustomer);
                }
                else
                {
                    __mainWindow.ShowVehicleLookup(__mainWindow.vehicleLookupSource, false);
                }
                break;
            case "tpms-service":
            case "vehicle-specs":
                if (__mainWindow.vehicleLookupSource is "tool-specs" or "tool-tpms")
                {
                    __mainWindow.ShowTools();
                }
                else
                {
                    __mainWindow.ShowVehicleLookup(__mainWindow.vehicleLookupSource, false);
                }
                break;
            case "order-detail":
                __mainWindow.LoadOpenOrdersAsync();
                break;
            case "quote-detail":
                __mainWindow.LoadQuotesAsync("");
                break;
            case "customer-confirm":
                __mainWindow.ShowCustomerSearch();
                break;
            case "customer-vehicle-actions":
                if (__mainWindow.selectedCustomer is not null)
                {
                    __mainWindow.ShowCustomerDetailAsync(__mainWindow.selectedCustomer);
                }
                else
                {
                    __mainWindow.ShowCustomerSearch();
                }
                break;
            case "customer-order-history":
                // The history vehicle is copied back into selectedVehicle before the actions
                // screen opens, so that screen sees the vehicle whose history was just shown. With
                // no history vehicle, Back falls to customer search.
                if (__mainWindow.customerVehicleHistoryVehicle is not null)
                {
                    __mainWindow.selectedVehicle = __mainWindow.customerVehicleHistoryVehicle;
                    __mainWindow.ShowCustomerVehicleActions(__mainWindow.customerVehicleHistoryVehicle);
                }
                else
                {
                    __mainWindow.ShowCustomerSearch();
                }
                break;
            case "customer-order-history-detail":
                if (__mainWindow.customerVehicleHistoryVehicle is not null)
                {
                    __mainWindow.selectedVehicle = __mainWindow.customerVehicleHistoryVehicle;
                    // The order-history call passes false here; the detail screen goes back to
                    // that vehicle's order history.
                    __mainWindow.ShowCustomerVehicleOrderHistoryAsync(__mainWindow.customerVehicleHistoryVehicle, false);
                }
                else
                {
                    __mainWindow.ShowCustomerSearch();
                }
                break;
            case "customer-add":
            case "customer-detail":
            case "customer-review":
                __mainWindow.ShowCustomerSearch();
                break;
            case "new-vehicle":
                // A pending customer id above zero sends Back to the add-customer screen. Null or
                // zero goes to customer search.
                if (__mainWindow.pendingCustomerId is > 0)
                {
                    __mainWindow.ShowAddCustomer();
                }
                else
                {
                    __mainWindow.ShowCustomerSearch();
                }
                break;
            case "obd2-lookup":
            case "obd2-detail":
            case "parts-lookup":
            case "obd2-scan":
            case "inspection":
                __mainWindow.ShowTools();
                break;
            case "cash-entry":
            case "eod":
                __mainWindow.ShowManagement();
                break;
            // Any screen not listed goes to the menu. This includes "main-menu" itself when
            // CanNavigateBack allows Back there.
            default:
                __mainWindow.ShowMenu();
                break;
        }
    }

    /// <summary>
    /// Returns the window to a logged-out state and ends by showing login. Timers and background
    /// coordinators are stopped before the API logout, and ShowLogin runs only after every field
    /// has been reset, so the login screen never sees the previous user's data.
    /// </summary>
    internal static void ResetSession(this MainWindow __mainWindow)
    {
        // Transient overlays and the fitment cache are cleared first, before any screen-level
        // state is touched.
        __mainWindow.ResetTransientOverlayState();
        __mainWindow.ClearSpecFitmentCache();
        __mainWindow.authenticatedStartupServicesPrepared = false;
        __mainWindow.preparedServiceSelectionCards = null;
        // The sync and subscription-enforcement timers are stopped so they do not fire during or
        // after logout.
        __mainWindow.syncTimer.Stop();
        __mainWindow.subscriptionEnforcementTimer.Stop();
        __mainWindow.ResetStationBroadcast();
        __mainWindow.subscriptionBounced = false;
        __mainWindow.subscriptionLogoutPending = false;
        __mainWindow.subscriptionLockAt = null;
        __mainWindow.SubscriptionBannerText = "";
        // The banner text is emptied, then the visibility property is raised explicitly so
        // bindings re-read it.
        __mainWindow.OnPropertyChanged(nameof(__mainWindow.SubscriptionBannerVisibility));
        __mainWindow.showRemoteScreenshotConsent = false;
        // Any pending remote screenshot request is dropped: consent hidden, request id set to 0
        // and the in-flight flag cleared. A single change notification follows.
        __mainWindow.remoteScreenshotRequestId = 0;
        __mainWindow.remoteScreenshotResponseInFlight = false;
        __mainWindow.NotifyRemoteScreenshotChanged();
        __mainWindow.midnightLogoutTimer.Stop();
        __mainWindow.authenticatedStoreBusinessDate = null;
        __mainWindow.cacheMaintenanceTimer.Stop();
        __mainWindow.cacheMaintenanceCoordinator.Reset();
        // Logout runs after all timers are stopped, so none of them can start work against an API
        // session that is ending.
        __mainWindow.api.Logout();
        __mainWindow.InvoiceLines.Clear();
        __mainWindow.orderDiscountAmount = 0;
        __mainWindow.orderTaxAmount = 0;
        __mainWindow.orderDiscountLabel = "";
        __mainWindow.selectedQuarts = 0;
        __mainWindow.selectedOilCapacityFromVehicleCatalog = false;
        __mainWindow.selectedOilCapacityWithoutFilterQuarts = null;
        __mainWindow.selectedOilFilterAllowanceQuarts = null;
        __mainWindow.selectedOilCapacityIncludesFilter = null;
        __mainWindow.selectedViscosity = "";
        // Order fields go back to their draft defaults: no active order, the number "Draft", oil
        // type "Conventional" and zero quarts, discount and tax.
        __mainWindow.selectedOilType = "Conventional";
        __mainWindow.matchedOilViscosities.Clear();
        __mainWindow.activeOrderId = null;
        __mainWindow.ClearActiveOrderOpenedAt();
        __mainWindow.activeOrderNumber = "Draft";
        __mainWindow.activeOrderIsQuote = false;
        __mainWindow.activeOrderSummary = null;
        __mainWindow.lastClosedOrderId = null;
        __mainWindow.lastClosedOrderNumber = "";
        __mainWindow.receiptEmailOrderId = null;
        __mainWindow.receiptEmailSuggestedAddress = "";
        __mainWindow.showPaidReceiptNotes = false;
        __mainWindow.PaidReceiptNotesText = "";
        __mainWindow.PaidPrivateCommentsText = "";
        __mainWindow.PaidReceiptNotesMessage = "";
        __mainWindow.PaidRecommendationFilterText = "";
        __mainWindow.PaidInspectionRows.Clear();
        __mainWindow.PaidRecommendationRows.Clear();
        __mainWindow.selectedOrderInspectionResults = [];
        __mainWindow.selectedOrderRecommendations = [];
        __mainWindow.selectedOrderPrivateComments = "";
        __mainWindow.paymentCloseoutPrepared = false;
        __mainWindow.vehicleOrderHistoryInspectionResults = [];
        __mainWindow.paidOrderFollowUpCompleted = false;
        __mainWindow.paidOrderHasOilService = false;
        __mainWindow.showReceiptEmail = false;
        __mainWindow.showReceiptEmailResult = false;
        __mainWindow.showOilReset = false;
        __mainWindow.paidOilResetEligible = false;
        __mainWindow.paidOilResetLoadStarted = false;
        __mainWindow.showPaidOilResetPanel = false;
        __mainWindow.paidOilResetResult = null;
        __mainWindow.paidOilResetVehicleId = 0;
        __mainWindow.paidOilResetOrderId = null;
        __mainWindow.showCustomerInfoOverlay = false;
        __mainWindow.ReceiptEmailText = "";
        __mainWindow.ReceiptEmailMessage = "";
        __mainWindow.receiptEmailResultTitle = "";
        __mainWindow.receiptEmailResultStatus = "";
        __mainWindow.receiptEmailResultMessage = "";
        __mainWindow.selectedVehicle = null;
        __mainWindow.pendingCustomerForSelectedVehicle = false;
        __mainWindow.vehicleOdometerBackToCustomerConfirm = false;
        __mainWindow.currentBusinessName = "PitPro POS";
        __mainWindow.selectedWiperBrandGroup = "";
        __mainWindow.selectedWiperPosition = "";
        // The location name comes from the station settings. The state is normalised from the
        // settings' default state code, with "MI" passed as the fallback.
        __mainWindow.currentLocationName = __mainWindow.settings.StoreName;
        __mainWindow.currentLocationAddressLine1 = "";
        __mainWindow.currentLocationAddressLine2 = "";
        __mainWindow.currentLocationCity = "";
        __mainWindow.currentLocationState = VehicleIdentityPolicy.NormalizeUsState(__mainWindow.settings.DefaultStateCode, "MI");
        __mainWindow.currentLocationPostalCode = "";
        __mainWindow.currentLocationPhone = "";
        __mainWindow.currentLocationTimezone = "";
        // The user fields return to a default "tech" role with id 0 and no owner rights until the
        // next login fills them in.
        __mainWindow.currentUserRole = "tech";
        __mainWindow.currentUserId = 0;
        __mainWindow.currentUserName = "";
        __mainWindow.currentUserIsMainOwner = false;
        // The station status is built as store name, " / ", then station name. For example,
        // "North" and "Bay 2" give "North / Bay 2".
        __mainWindow.StationStatus = __mainWindow.settings.StoreName + " / " + __mainWindow.settings.StationName;
        __mainWindow.currentShiftSummary = null;
        __mainWindow.showReportCostSettings = false;
        __mainWindow.showReportCustomRange = false;
        // The custom report range is reset to run from the first day of the current year through
        // today, with no error or labour rate text.
        __mainWindow.ReportScreen.CustomFromDate = new DateTime(DateTime.Today.Year, 1, 1);
        __mainWindow.ReportScreen.CustomToDate = DateTime.Today;
        __mainWindow.ReportScreen.CustomRangeError = "";
        __mainWindow.ReportScreen.LaborCostRateText = "";
        __mainWindow.ReportScreen.Clear();
        __mainWindow.currentTimeClockStatus = null;
        __mainWindow.currentStoreShiftStatus = null;
        __mainWindow.showStoreShiftOverlay = false;
        __mainWindow.storeShiftOpenRequired = false;
        __mainWindow.storeShiftClosing = false;
        __mainWindow.enterWorkspaceAfterStoreShiftDecline = false;
        __mainWindow.resumePaymentAfterStoreShiftOpen = false;
        __mainWindow.StoreShiftAmountText = "";
        __mainWindow.StoreShiftMessage = "";
        __mainWindow.showTimeClockPromptOverlay = false;
        __mainWindow.timeClockPromptRequired = false;
        __mainWindow.resumePaymentAfterClockIn = false;
        __mainWindow.TimeClockPromptMessage = "";
        // Both overlay refreshes run after every store-shift and time-clock field above is reset,
        // so they read the cleared values.
        __mainWindow.RefreshStoreShiftOverlay();
        __mainWindow.RefreshTimeClockPromptOverlay();
        __mainWindow.WorkforceScreen.Clear();
        __mainWindow.showQuickSaleVehicleOverlay = false;
        __mainWindow.QuickSaleVehicleLookupText = "";
        __mainWindow.QuickSaleVehicleLookupMessage = "";
        // The quick-sale overlay flag and texts were set directly, so its visibility change is
        // raised by hand.
        __mainWindow.OnPropertyChanged(nameof(__mainWindow.QuickSaleVehicleOverlayVisibility));
        __mainWindow.isQuickSaleFlow = false;
        __mainWindow.isFullServiceFlow = false;
        __mainWindow.isWalkInCustomer = false;
        __mainWindow.paymentEntry = "";
        // Payment goes back to "Cash" with no terminal, no fleet account and no pending fleet
        // selection.
        __mainWindow.paymentMethod = "Cash";
        __mainWindow.paymentSelectionOrderId = null;
        __mainWindow.paymentFleetAccount = "";
        __mainWindow.selectedFleetAccount = null;
        __mainWindow.selectFleetForPayment = false;
        __mainWindow.orderStaffWorkflow.Reset();
        __mainWindow.showOrderStaffOverlay = false;
        __mainWindow.CashierStaffCards.Clear();
        __mainWindow.PitStaffCards.Clear();
        __mainWindow.selectedPaymentTerminalId = null;
        __mainWindow.selectedPaymentOfflineProcessing = false;
        __mainWindow.manualCardBrandWorkflow.Clear();
        __mainWindow.showManualCardBrandOverlay = false;
        __mainWindow.ManualCardBrandCards.Clear();
        __mainWindow.showFirstSetupTechOverlay = false;
        __mainWindow.firstSetupTechCreated = false;
        __mainWindow.firstSetupCreatedTechs.Clear();
        // Clearing the printer return screen makes the next printer-selection Back fall to
        // settings. The print-profile return defaults to "settings".
        __mainWindow.printerSelectionReturnScreen = "";
        __mainWindow.printProfileReturnScreen = "settings";
        __mainWindow.FirstSetupTechCredentials = "";
        __mainWindow.FirstSetupTechPinText = "";
        __mainWindow.ShiftSummaryText = "";
        // Any open invoice line editor is closed before login appears.
        __mainWindow.CloseInvoiceLineEditor();
        __mainWindow.PasswordText = "";
        // Showing the login screen is the last step, after every session field has been reset.
        __mainWindow.ShowLogin();
    }
}
