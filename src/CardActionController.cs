/*
 * Routes each tap on an action card in the main window to the screen, overlay or operation the
 * card names. It switches on the card's Id string and, for many cases, also on the runtime type of
 * its Payload or on the current window state. The single extension method reads and writes many
 * fields of the shared MainWindow before it calls the feature controllers, so those fields carry
 * selections and return targets from one screen to the next. Cases are tested in the order
 * written, so guarded and pattern cases shadow the cases after them. An Id that matches nothing,
 * or whose guard fails with no later match, has no effect.
 */
using System.Globalization;

namespace MelreVo;

/// <summary>
/// Has no fields of its own, so every change it makes lands on the MainWindow instance passed to
/// the dispatcher.
/// </summary>
internal static class CardActionController
{
    /// <summary>
    /// Extension method that takes the untyped command parameter from a card tap. Awaited branches
    /// finish before the returned task completes, so a caller that awaits it sees their follow-on
    /// screen already started.
    /// </summary>
    internal static async Task OnCardSelectedAsync(this MainWindow __mainWindow, object? parameter)
    {
        // Any parameter that is not an ActionCard, null included, ends the call without touching
        // window state.
        if (parameter is not ActionCard card)
        {
            return;
        }

        // There is no default section. When a when-guard fails and no later case accepts the same
        // Id, the tap does nothing. This is how Prev on the first page and Next on the last page
        // become no-ops.
        switch (card.Id)
        {
            // The case needs both the Id and a DeviceRegistrationLocation payload. A
            // register-location card with any other payload matches nothing below and is ignored.
            case "register-location" when card.Payload is DeviceRegistrationLocation location:
                // The pending registration username and password are copied back into the bound
                // text fields before RegisterDeviceAsync runs. Only the chosen location's Id is
                // passed to it directly.
                __mainWindow.UsernameText = __mainWindow.pendingRegistrationUsername;
                __mainWindow.PasswordText = __mainWindow.pendingRegistrationPassword;
                await AuthenticationController.RegisterDeviceAsync(__mainWindow, location.Id);
                break;
            case "quick":
                MainMenuQuickSaleController.StartQuickSale(__mainWindow);
                break;
            case "full-service":
                // full-service and start both open vehicle lookup. The two cases differ only in
                // the mode string handed to ShowVehicleLookup.
                VehicleLookupController.ShowVehicleLookup(__mainWindow, "full-service");
                break;
            case "start":
                VehicleLookupController.ShowVehicleLookup(__mainWindow, "start");
                break;
            case "open":
                OpenOrdersController.LoadOpenOrdersAsync(__mainWindow);
                break;
            case "quotes":
                await OpenOrdersController.LoadQuotesAsync(__mainWindow);
                break;
            case "customers":
                // Records whether the customer search was opened from the open-orders screen. The
                // new-vehicle-card and vehicle-confirm-use cases read this flag later to keep the
                // selected customer attached instead of searching again.
                __mainWindow.customerVehicleLookupFromOpenOrders = __mainWindow.currentScreen == "open";
                CustomerFleetController.ShowCustomerSearch(__mainWindow);
                break;
            case "fleet-search-menu":
                CustomerFleetController.ShowFleetSearch(__mainWindow);
                break;
            case "customer-add":
                AdjustmentsCustomersController.ShowAddCustomer(__mainWindow);
                break;
            case "customer-walk-in":
                await AdjustmentsCustomersController.UseWalkInCustomerAsync(__mainWindow);
                break;
            case "reprint":
                ReprintTransactionsController.ShowReprintMenu(__mainWindow);
                break;
            case "invoice-finder":
                InvoiceFinderController.ShowInvoiceFinder(__mainWindow, false);
                break;
            case "today-closed-orders":
                // The fleet-account return flag is cleared and the period is fixed to today before
                // the list loads. This stops state left by an earlier fleet-account visit from
                // carrying into this list.
                __mainWindow.reprintReturnToFleetAccount = false;
                __mainWindow.closedOrderPeriod = "today";
                await ReprintTransactionsController.ShowTodayClosedOrdersAsync(__mainWindow);
                break;
            case "dejavoo-open-batch":
                await DejavooBatchController.ShowDejavooOpenBatchAsync(__mainWindow);
                break;
            case "reprint-invoice":
                ReprintTransactionsController.ShowReprintSearch(__mainWindow, "invoice");
                break;
            case "reprint-customer":
                ReprintTransactionsController.ShowReprintSearch(__mainWindow, "customer");
                break;
            case "reprint-vehicle":
                ReprintTransactionsController.ShowReprintSearch(__mainWindow, "vehicle");
                break;
            case "reprint-order":
                __mainWindow.reprintReturnToFleetAccount = false;
                // The reprint view is told never to return to a fleet account. It returns to the
                // invoice finder only when the current screen is invoice-finder at the moment of
                // the tap.
                __mainWindow.reprintReturnToInvoiceFinder = __mainWindow.currentScreen == "invoice-finder";
                // The payload is cast directly, not pattern-matched, so a reprint-order card must
                // carry an OrderSummary or the cast throws.
                await ReprintTransactionsController.ShowReprintOrderAsync(__mainWindow, (OrderSummary)card.Payload);
                break;
            case "reprint-print-invoice":
                // The document title depends on whether a committed order recall is selected. With
                // none selected it prints as Customer Invoice; with one selected it prints as
                // Corrected Invoice.
                PrintingController.PrintCurrentInvoice(
                    __mainWindow,
                    __mainWindow.selectedCommittedOrderRecall is null ? "Customer Invoice" : "Corrected Invoice",
                    "invoice");
                break;
            case "reprint-print-original-invoice":
                // Printing the original invoice needs the recalled original lines. With none
                // loaded, only a footer message is set, and nothing is swapped or printed.
                if (__mainWindow.selectedOriginalRecallInvoiceLines.Count == 0)
                {
                    __mainWindow.FooterRight = "The original invoice lines are not loaded.";
                    break;
                }

                // Takes a snapshot of the live invoice lines, tax, total and reprint payments so
                // they can be restored after printing. ToArray copies the line sequence before
                // ReplaceInvoiceLinesNewestFirst rewrites InvoiceLines.
                var savedInvoiceLines = __mainWindow.InvoiceLines.ToArray();
                var savedOrderTaxAmount = __mainWindow.orderTaxAmount;
                var savedOrderTotal = __mainWindow.authoritativeOrderTotal;
                var savedReprintPayments = __mainWindow.selectedReprintPayments;
                // The original lines, tax, total and payments are written into the same fields the
                // invoice printer reads. PrintCurrentInvoice therefore renders the original
                // without a separate print path.
                InvoiceLineCreationController.ReplaceInvoiceLinesNewestFirst(__mainWindow, __mainWindow.selectedOriginalRecallInvoiceLines);
                __mainWindow.orderTaxAmount = __mainWindow.selectedOriginalRecallTax;
                __mainWindow.authoritativeOrderTotal = __mainWindow.selectedOriginalRecallTotal;
                __mainWindow.selectedReprintPayments = __mainWindow.selectedOriginalRecallPayments;
                try
                {
                    PrintingController.PrintCurrentInvoice(__mainWindow, "Original Invoice", "invoice");
                }
                finally
                {
                    // The restore runs in finally, so a print that throws still puts the live
                    // invoice back. Money bindings are refreshed only here, once the live values
                    // are in place again.
                    InvoiceLineCreationController.ReplaceInvoiceLinesNewestFirst(__mainWindow, savedInvoiceLines);
                    __mainWindow.orderTaxAmount = savedOrderTaxAmount;
                    __mainWindow.authoritativeOrderTotal = savedOrderTotal;
                    __mainWindow.selectedReprintPayments = savedReprintPayments;
                    InvoiceMutationsController.RefreshMoneyBindings(__mainWindow);
                }
                break;
            case "reprint-print-sticker":
                // A sticker from the reprint screen goes through the same interval overlay that
                // print-sticker uses after payment.
                StickerPrintingController.ShowStickerIntervalOverlay(__mainWindow);
                break;
            case "closed-order-view":
                ReprintTransactionsController.ShowClosedOrderReadOnlyView(__mainWindow);
                break;
            case "void-order":
                AdjustmentsCustomersController.ShowVoidOrderOverlay(__mainWindow);
                break;
            case "refund-order":
                // refund-order opens a selection step. refund-custom and refund-item open the
                // refund overlay directly, with and without a chosen line.
                AdjustmentsCustomersController.ShowRefundSelection(__mainWindow);
                break;
            case "refund-custom":
                AdjustmentsCustomersController.ShowRefundOverlay(__mainWindow);
                break;
            case "refund-item":
                // The payload is cast to InvoiceLine and handed to the overlay, so a refund-item
                // card must carry one.
                AdjustmentsCustomersController.ShowRefundOverlay(__mainWindow, (InvoiceLine)card.Payload);
                break;
            case "order-recall-start":
                await OrderRecallController.StartOrderRecallAsync(__mainWindow);
                break;
            case "order-recall-line":
                // The raw payload goes to the line editor with no type check here.
                InvoiceMutationsController.ShowInvoiceLineEditor(__mainWindow, card.Payload);
                break;
            case "order-recall-authorize":
                OrderRecallController.ShowOrderRecallAuthorization(__mainWindow);
                break;
            case "order-recall-collect-cash":
                // Cash and check collection share one confirmation screen, told apart only by the
                // string argument.
                OrderRecallController.ShowOrderRecallSettlementConfirmation(__mainWindow, "cash");
                break;
            case "order-recall-collect-check":
                OrderRecallController.ShowOrderRecallSettlementConfirmation(__mainWindow, "check");
                break;
            case "order-recall-refund":
                OrderRecallController.ShowOrderRecallRefundConfirmation(__mainWindow);
                break;
            case "order-recall-cancel":
                await OrderRecallController.CancelActiveOrderRecallAsync(__mainWindow);
                break;
            case "order-recall-back":
                await OrderRecallController.ReturnFromOrderRecallAsync(__mainWindow);
                break;
            case "new-vehicle-card":
                // The new-vehicle card keeps the customer only when the search began on open
                // orders and the selected customer has an Id above zero. Otherwise, including for
                // an unsaved customer with Id zero, it falls back to the blank new-vehicle form.
                if (__mainWindow.customerVehicleLookupFromOpenOrders && __mainWindow.selectedCustomer is { Id: > 0 } selectedOpenOrderCustomer)
                {
                    // The customer Id is made pending, and the previous vehicle and decoded
                    // vehicle are cleared. The lookup then starts empty but stays tied to this
                    // customer.
                    __mainWindow.pendingCustomerId = selectedOpenOrderCustomer.Id;
                    __mainWindow.selectedVehicle = null;
                    __mainWindow.pendingDecodedVehicle = null;
                    VehicleLookupController.ShowVehicleLookup(__mainWindow, "start", true);
                    // The subtitle is written after ShowVehicleLookup, so the forced shell refresh
                    // draws this text rather than anything that call set.
                    __mainWindow.ScreenSubtitle = $"{selectedOpenOrderCustomer.DisplayName} selected. Search by plate or VIN; this customer will remain attached.";
                    ShellPresentationController.RefreshShell(__mainWindow, forceRecard: true);
                }
                else
                {
                    AdjustmentsCustomersController.ShowNewVehicleForm(__mainWindow);
                }
                break;
            case "tools":
                ToolsManagementController.ShowTools(__mainWindow);
                break;
            case "management":
                ToolsManagementController.ShowManagement(__mainWindow);
                break;
            case "price-book":
                await PriceBookController.ShowPriceBookAsync(__mainWindow);
                break;
            case "price-book-new-category":
                // Opens the same editor as the custom-edit and custom-new cases, here with no node
                // and an empty parent id. Its fourth argument is true, as for a new custom
                // category.
                PriceBookController.OpenPriceBookEditor(__mainWindow, null, "", true, false);
                break;
            case "price-book-built-in" when card.Payload is ActionCard builtInFolder:
                await PriceBookController.OpenPriceBookBuiltInAsync(__mainWindow, builtInFolder);
                break;
            case "price-book-custom-root" when card.Payload is ActionCard customFolder:
                await PriceBookController.OpenPriceBookCustomRootAsync(__mainWindow, customFolder);
                break;
            case "price-book-custom-edit" when card.Payload is ActionCard editableNode:
                // Edits an existing custom node. The parent id comes from the node's own
                // ProductSummary payload and falls back to an empty string when the payload is not
                // a ProductSummary or has no parent id.
                PriceBookController.OpenPriceBookEditor(
                    __mainWindow,
                    editableNode,
                    (editableNode.Payload as ProductSummary)?.CustomServiceParentId ?? "",
                    true,
                    true);
                break;
            // The when clause guards both Ids of the or pattern. The fourth argument is true only
            // for price-book-custom-new-category, so one branch creates either a category or an
            // item under the parent node's id.
            case "price-book-custom-new-category" or "price-book-custom-new-item" when card.Payload is ActionCard parentNode:
                PriceBookController.OpenPriceBookEditor(
                    __mainWindow,
                    null,
                    PriceBookController.CustomNodeId(parentNode),
                    card.Id == "price-book-custom-new-category",
                    false);
                break;
            case "price-book-custom-node":
                await PriceBookController.OpenPriceBookCustomNodeAsync(__mainWindow, card);
                break;
            case "store-shift":
                await StoreShiftController.ShowStoreShiftFromManagementAsync(__mainWindow);
                break;
            case "reports":
                await ToolsManagementController.ShowManagerReportsAsync(__mainWindow);
                break;
            case "pricing-admin":
                CatalogAdministrationController.ShowProductPricingAdmin(__mainWindow);
                break;
            case "oil-pricing-admin":
                await CatalogAdministrationController.ShowOilPricingAdminAsync(__mainWindow);
                break;
            case "preferred-brands":
                await ToolsManagementController.ShowPreferredBrandsAsync(__mainWindow);
                break;
            case "oil-preferred-brands":
                await ToolsManagementController.ShowPreferredBrandsAsync(__mainWindow, oilOnly: true);
                break;
            case "oil-pricing-new":
                CatalogAdministrationController.ShowOilPricingTargetSelection(__mainWindow);
                break;
            case "oil-pricing-stock":
                // Stock oil pricing resets the selection to engine oil, with no viscosity, brand
                // or search text, then loads the viscosities stage. From there the
                // pricing-viscosity-select and pricing-brand-select cases lead on to brands and
                // then products.
                __mainWindow.pricingSelectedCategory = "engine_oil";
                __mainWindow.pricingSelectedCategoryName = "Engine Oil";
                __mainWindow.pricingSelectedViscosity = "";
                __mainWindow.pricingSelectedBrand = "";
                __mainWindow.InputText = "";
                await CatalogAdministrationController.LoadPricingCatalogStageAsync(__mainWindow, "viscosities");
                break;
            case "oil-pricing-rule" when card.Payload is OilPricingRuleSummary rule:
                await CatalogAdministrationController.EditOilPricingRuleAsync(__mainWindow, rule);
                break;
            case "oil-pricing-target" when card.Payload is OilPricingTargetOption target:
                CatalogAdministrationController.SelectOilPricingTarget(__mainWindow, target);
                break;
            case "oil-pricing-type":
                // The oil type comes from the payload's text, or from the card title when the
                // payload is null.
                __mainWindow.oilPricingSelectedType = card.Payload?.ToString() ?? card.Title;
                CatalogAdministrationController.ShowOilPricingViscosities(__mainWindow);
                break;
            case "oil-pricing-viscosity":
                __mainWindow.oilPricingSelectedViscosity = card.Payload?.ToString() ?? card.Title;
                // Passing null instead of an existing OilPricingRuleSummary, as oil-pricing-rule
                // does, opens the rule editor for the type and viscosity just stored.
                await CatalogAdministrationController.EditOilPricingRuleAsync(__mainWindow, null);
                break;
            case "pricing-product" when card.Payload is ProductSummary pricingProduct:
                await CatalogAdministrationController.ShowPricingProductEditorAsync(__mainWindow, pricingProduct);
                break;
            case "pricing-product-create":
                // The return screen is recorded before the overlay opens. service-product-create
                // sets service-products instead, so the same overlay serves both entry points.
                __mainWindow.createProductReturnScreen = "pricing-products";
                CatalogAdministrationController.ShowCreatePricingProductOverlay(__mainWindow);
                break;
            case "custom-invoice-item":
                InvoiceLineCreationController.ShowCustomInvoiceItemOverlay(__mainWindow);
                break;
            case "custom-service-create":
                CatalogAdministrationController.ShowCreateCustomServiceEntryOverlay(__mainWindow);
                break;
            case "custom-service-parent" when card.Payload is ProductSummary customServiceParent:
                // The category card built for the parent is appended to customServiceNavigation
                // before its products are shown. The list therefore grows by one entry for each
                // level drilled into.
                var categoryNavigationCard = ProductPageController.CustomServiceCategoryCard(__mainWindow, customServiceParent);
                __mainWindow.customServiceNavigation.Add(categoryNavigationCard);
                await ServiceNavigationController.ShowServiceProductsAsync(__mainWindow, categoryNavigationCard, true);
                break;
            case "custom-service-item" when card.Payload is ProductSummary customServiceItem:
                var configuredCustomServiceCard = ProductPageController.ConfiguredCustomServiceCard(__mainWindow, customServiceItem);
                // The configured card decides the path. Cards that prompt for a custom name open
                // the custom item overlay first, and the rest add the line at once.
                if (configuredCustomServiceCard.PromptForCustomName)
                {
                    InvoiceLineCreationController.ShowCustomInvoiceItemOverlayForService(__mainWindow, configuredCustomServiceCard);
                }
                else
                {
                    await InvoiceLineCreationController.AddConfiguredCustomServiceAsync(__mainWindow, configuredCustomServiceCard);
                }
                break;
            case "shop-service-fee":
                await InvoiceLineCreationController.AddConfiguredShopServiceFeeFromCardAsync(__mainWindow);
                break;
            case "skid-plate-removal":
                await InvoiceLineCreationController.AddConfiguredSkidPlateRemovalFromCardAsync(__mainWindow);
                break;
            // This pattern case accepts any Id when the card is both a direct custom item and a
            // custom service category. Because it sits here, such cards never reach the literal
            // cases below it, such as service-product-create or payment.
            case string serviceId when card.DirectCustomItem && card.CustomServiceCategory:
                if (card.PromptForCustomName)
                {
                    InvoiceLineCreationController.ShowCustomInvoiceItemOverlayForService(__mainWindow, card);
                }
                else
                {
                    await InvoiceLineCreationController.AddConfiguredCustomServiceAsync(__mainWindow, card);
                }
                break;
            case "service-product-create":
                // Creation is refused with a footer message unless the controller's check passes.
                // The selection fields below stay untouched in that case.
                if (!ProductPageController.CanCreateProductFromCurrentService(__mainWindow))
                {
                    __mainWindow.FooterRight = "Only a signed-in store admin can create non-oil products from Services.";
                    break;
                }
                // The pricing selection is seeded from the product page on screen, with viscosity
                // and brand cleared. The create overlay therefore targets that service's category
                // and returns to service-products.
                __mainWindow.pricingSelectedCategory = __mainWindow.productPageCategory;
                __mainWindow.pricingSelectedCategoryName = __mainWindow.productPageHeader;
                __mainWindow.pricingSelectedViscosity = "";
                __mainWindow.pricingSelectedBrand = "";
                __mainWindow.createProductReturnScreen = "service-products";
                CatalogAdministrationController.ShowCreatePricingProductOverlay(__mainWindow);
                break;
            case "pricing-category" when card.Payload is ProductSummary category:
                // The category slug falls back to the summary's Id when Category is empty.
                // engine_oil, compared without regard to case, goes to the oil pricing admin;
                // every other category goes to the brands stage.
                __mainWindow.pricingSelectedCategory = category.Category.Length > 0 ? category.Category : category.Id;
                __mainWindow.pricingSelectedCategoryName = category.Name;
                __mainWindow.pricingSelectedViscosity = "";
                __mainWindow.pricingSelectedBrand = "";
                if (string.Equals(__mainWindow.pricingSelectedCategory, "engine_oil", StringComparison.OrdinalIgnoreCase))
                {
                    await CatalogAdministrationController.ShowOilPricingAdminAsync(__mainWindow);
                }
                else
                {
                    await CatalogAdministrationController.LoadPricingCatalogStageAsync(__mainWindow, "brands");
                }
                break;
            case "pricing-viscosity-select" when card.Payload is ProductSummary viscosity:
                // The viscosity falls back to the card's Name when Viscosity is empty. The brand
                // is cleared so the brands stage is not filtered by an earlier choice.
                __mainWindow.pricingSelectedViscosity = viscosity.Viscosity.Length > 0 ? viscosity.Viscosity : viscosity.Name;
                __mainWindow.pricingSelectedBrand = "";
                await CatalogAdministrationController.LoadPricingCatalogStageAsync(__mainWindow, "brands");
                break;
            case "pricing-brand-select" when card.Payload is ProductSummary brand:
                // The brand falls back to Name when Brand is empty. The search text is cleared
                // before the products stage loads, so the list is not filtered by leftover input.
                __mainWindow.pricingSelectedBrand = brand.Brand.Length > 0 ? brand.Brand : brand.Name;
                __mainWindow.InputText = "";
                await CatalogAdministrationController.LoadPricingCatalogStageAsync(__mainWindow, "products");
                break;
            // Prev moves back only from a page above 0. pendingFocusId names the button so focus
            // can be put back on it after the page re-renders.
            case "pricing-page-prev" when __mainWindow.pricingCatalogPageIndex > 0:
                __mainWindow.pricingCatalogPageIndex--;
                __mainWindow.pendingFocusId = "pricing-page-prev";
                CatalogAdministrationController.RenderPricingCatalogPage(__mainWindow);
                break;
            // Next moves on only while another page starts below the item count. For example, with
            // a page size of 12 and 30 items, index 1 gives 24 < 30 and page 2 is shown. At index
            // 2, 36 < 30 fails and the tap does nothing.
            case "pricing-page-next" when (__mainWindow.pricingCatalogPageIndex + 1) * CatalogAdministrationController.PricingCatalogPageSize(__mainWindow) < CatalogAdministrationController.PricingCatalogVirtualItemCount(__mainWindow):
                __mainWindow.pricingCatalogPageIndex++;
                __mainWindow.pendingFocusId = "pricing-page-next";
                CatalogAdministrationController.RenderPricingCatalogPage(__mainWindow);
                break;
            case "preferred-brand-clear":
                // Empties the preferred brand selection, then redraws the brand cards with true.
                __mainWindow.PreferredBrandsScreen.Clear();
                CatalogAdministrationController.RenderPreferredBrandCards(__mainWindow, true);
                break;
            // The prefix match ignores case, and the payload must be a PreferredBrandOption. The
            // full card Id is passed along with the option.
            case string preferredBrandSelection when preferredBrandSelection.StartsWith("preferred-brand:", StringComparison.OrdinalIgnoreCase) && card.Payload is PreferredBrandOption preferredBrand:
                CatalogAdministrationController.TogglePreferredBrand(__mainWindow, preferredBrand, card.Id);
                break;
            case "menu" when card.Id == "menu":
                MainMenuQuickSaleController.ShowMenu(__mainWindow);
                break;
            // The guard needs a selected vehicle; without one no case accepts the tap. The braces
            // give this section its own scope for the locals below.
            case "vehicle-confirm-use" when __mainWindow.selectedVehicle is not null:
                {
                    // A context generation is captured before any await. After each awaited step,
                    // IsCurrent compares it with the guard, and a result that arrives after the
                    // customer or vehicle context has changed is logged as stale and dropped.
                    var customerVehicleGeneration = __mainWindow.customerVehicleContextGuard.Capture();
                    // When applying the confirmed identity returns false, the rest of the
                    // confirmation flow is skipped.
                    if (!await VehicleIdentityController.ApplyConfirmedVehicleIdentityAsync(__mainWindow))
                    {
                        break;
                    }
                    if (!__mainWindow.customerVehicleContextGuard.IsCurrent(customerVehicleGeneration))
                    {
                        FileLogger.Warning("Ignored stale confirmed-vehicle response.");
                        break;
                    }

                    // In one-screen ordering with an active order Id above zero, the drivetrain is
                    // resolved first and then the odometer is asked for. The customer steps
                    // further down are skipped.
                    if (__mainWindow.selectingOneScreenVehicle
                        && __mainWindow.oneScreenOrderEnabled
                        && __mainWindow.activeOrderId is > 0)
                    {
                        var drivetrainAwareVehicle = await OneScreenVehicleIdentityController.ResolveOneScreenVehicleDriveBeforeOdometerAsync(
                            __mainWindow,
                            __mainWindow.selectedVehicle);
                        if (!__mainWindow.customerVehicleContextGuard.IsCurrent(customerVehicleGeneration))
                        {
                            FileLogger.Warning("Ignored stale confirmed-vehicle drivetrain response.");
                            break;
                        }
                        // A null result from the drivetrain step leaves no vehicle to continue
                        // with, so the flow stops without changing the selection.
                        if (drivetrainAwareVehicle is null)
                        {
                            break;
                        }
                        __mainWindow.selectedVehicle = drivetrainAwareVehicle;
                        // A vehicle with Id zero or below is unsaved, so it is also kept as the
                        // pending decoded vehicle. A saved vehicle clears that field.
                        __mainWindow.pendingDecodedVehicle = drivetrainAwareVehicle.Id <= 0 ? drivetrainAwareVehicle : null;
                        OneScreenVehicleIdentityController.ShowOneScreenOdometerPrompt(__mainWindow, drivetrainAwareVehicle);
                        break;
                    }

                    // A vehicle asked for from quick sale turns the order into a walk-in. It gets
                    // a placeholder customer with Id 0, both flow flags off, no pending customer
                    // and no return to customer confirmation from the odometer step.
                    if (__mainWindow.vehicleLookupSource == "quick-sale-vehicle")
                    {
                        __mainWindow.isQuickSaleFlow = false;
                        __mainWindow.isFullServiceFlow = false;
                        __mainWindow.isWalkInCustomer = true;
                        __mainWindow.selectedCustomer = new CustomerSummary(0, "Walk-In Customer", "", "Anonymous sale", "", "", "", "", "", "", "", "", "", false, false);
                        __mainWindow.pendingCustomerId = null;
                        __mainWindow.vehicleOdometerBackToCustomerConfirm = false;
                        // An unsaved decoded vehicle is created first under customer 0 as a
                        // walk-in, and the branch ends after that call.
                        if (__mainWindow.pendingDecodedVehicle is not null)
                        {
                            await AdjustmentsCustomersController.CreatePendingDecodedVehicleAndContinueAsync(__mainWindow, 0, isWalkIn: true);
                            break;
                        }
                        // A vehicle that is already known is flagged as waiting for a customer.
                        // Its profile load is queued only when the Id is above zero, and then the
                        // odometer step opens.
                        __mainWindow.pendingCustomerForSelectedVehicle = true;
                        if (__mainWindow.selectedVehicle.Id > 0)
                        {
                            VehicleLookupController.QueueSelectedVehicleProfileLoad(__mainWindow, __mainWindow.selectedVehicle);
                        }
                        VehicleCompletionController.ShowOdometerForSelectedVehicle(__mainWindow);
                        break;
                    }
                    var openOrderVehicle = __mainWindow.customerVehicleLookupFromOpenOrders;
                    // On the open-orders path, the selected saved customer becomes the pending
                    // customer. Unlike the quick-sale path, pendingCustomerForSelectedVehicle ends
                    // false here, because the customer is already chosen.
                    if (openOrderVehicle && __mainWindow.selectedCustomer is { Id: > 0 } selectedOpenOrderVehicleCustomer)
                    {
                        __mainWindow.pendingCustomerId = selectedOpenOrderVehicleCustomer.Id;
                        if (__mainWindow.pendingDecodedVehicle is not null)
                        {
                            await AdjustmentsCustomersController.CreatePendingDecodedVehicleAndContinueAsync(__mainWindow, selectedOpenOrderVehicleCustomer.Id);
                            break;
                        }
                        __mainWindow.pendingCustomerForSelectedVehicle = false;
                        __mainWindow.vehicleOdometerBackToCustomerConfirm = false;
                        if (__mainWindow.selectedVehicle.Id > 0)
                        {
                            VehicleLookupController.QueueSelectedVehicleProfileLoad(__mainWindow, __mainWindow.selectedVehicle);
                        }
                        VehicleCompletionController.ShowOdometerForSelectedVehicle(__mainWindow);
                        break;
                    }

                    // This is true only for a saved vehicle with no decoded vehicle pending. For
                    // example, Id 15 with no decoded vehicle gives true, and a non-blank
                    // CustomerName then opens confirmation of that owner. A decoded vehicle with
                    // Id 0 gives false and goes to customer search.
                    __mainWindow.pendingCustomerForSelectedVehicle = __mainWindow.selectedVehicle.Id > 0 && __mainWindow.pendingDecodedVehicle is null;
                    if (__mainWindow.pendingCustomerForSelectedVehicle && !string.IsNullOrWhiteSpace(__mainWindow.selectedVehicle.CustomerName))
                    {
                        await CustomerFleetController.ShowSavedVehicleCustomerConfirmationAsync(__mainWindow, __mainWindow.selectedVehicle);
                    }
                    else
                    {
                        CustomerFleetController.ShowCustomerSearch(__mainWindow);
                    }
                    break;
                }
            case "vehicle-another":
                // The plate is the first non-blank of the pending lookup plate, the confirm-screen
                // entry and the selected vehicle's plate. The last of these is an empty string
                // when no vehicle is selected.
                var anotherVehiclePlate = MainWindow.FirstNonBlank(
                    __mainWindow.pendingPlateLookup,
                    __mainWindow.ConfirmVehiclePlateEntry,
                    __mainWindow.selectedVehicle?.Plate ?? "");
                // A plate-resolving search is tried only once per attempt flag, only online, and
                // only for a non-blank plate that does not look like a VIN. Every other case
                // offers the VIN-or-catalog choice with whatever plate text there is.
                if (!__mainWindow.plateResolutionAttempted
                    && !__mainWindow.api.IsOfflineMode
                    && !string.IsNullOrWhiteSpace(anotherVehiclePlate)
                    && !ProductNavigationPolicy.LooksLikeVin(anotherVehiclePlate))
                {
                    await VehicleLookupController.SearchVehiclesAsync(__mainWindow, anotherVehiclePlate, resolvePlate: true);
                }
                else
                {
                    VehicleLookupController.ShowVinOrCatalogChoice(__mainWindow, anotherVehiclePlate);
                }
                break;
            case "manual-vehicle-start":
                await VehicleIdentityController.ShowManualVehicleCatalogStepAsync(__mainWindow, "make");
                break;
            case "complete-vehicle-profile-catalog":
                // Profile completion remembers the vehicle and its VIN (empty when none is
                // selected). It also clears all five manual catalog fields, so the catalog walk
                // starts at make with nothing carried over.
                __mainWindow.vehicleBeingProfileCompleted = __mainWindow.selectedVehicle;
                __mainWindow.vehicleProfileCompletionVin = __mainWindow.selectedVehicle?.Vin ?? "";
                __mainWindow.manualVehicleMake = "";
                __mainWindow.manualVehicleModel = "";
                __mainWindow.manualVehicleYear = "";
                __mainWindow.manualVehicleTrim = "";
                __mainWindow.manualVehicleEngine = "";
                await VehicleIdentityController.ShowManualVehicleCatalogStepAsync(__mainWindow, "make");
                break;
            case "complete-vehicle-profile-vin":
                VehicleCompletionController.ShowCompleteVehicleProfileVinEntry(__mainWindow);
                break;
            case "manual-vehicle-option" when card.Payload is VehicleCatalogOption option:
                await VehicleIdentityController.HandleManualVehicleOptionAsync(__mainWindow, option);
                break;
            case "customer-not-this":
                CustomerFleetController.ShowCustomerSearch(__mainWindow);
                break;
            case "oil_change":
                OilSelectionFlowController.StartOilSelectionAsync(__mainWindow);
                break;

            // Cards flagged as custom service categories open their product list whatever their
            // Id. This case and the next two match any Id not taken above, so a later literal Id
            // is reached only when all three guards are false.
            case string categoryId when card.CustomServiceCategory:
                await ServiceNavigationController.ShowServiceProductsAsync(__mainWindow, card);
                break;
            case string categoryId when ProductNavigationPolicy.IsServiceCategoryId(categoryId):
                await ServiceNavigationController.ShowServiceProductsAsync(__mainWindow, card);
                break;
            // The spec- prefix is matched with ordinal comparison, so it is case-sensitive, unlike
            // the report-range: and preferred-brand: prefixes.
            case string specId when specId.StartsWith("spec-", StringComparison.Ordinal):
                await VehicleSpecsController.ShowVehicleSpecDetailAsync(__mainWindow, card);
                break;
            case "obd-detail" when card.Payload is Obd2CodeResult obd2Code:
                ToolsManagementController.ShowObd2Detail(__mainWindow, obd2Code);
                break;
            case "settings-printer-invoice":
                FirstDeviceSetupController.ShowPrinterPicker(__mainWindow, "invoice", "settings-printer-assignments");
                break;
            case "settings-printer-receipt":
                FirstDeviceSetupController.ShowPrinterPicker(__mainWindow, "receipt", "settings-printer-assignments");
                break;
            case "settings-printers":
                SettingsWorkspaceController.ShowPrinterSettings(__mainWindow);
                break;
            case "settings-payment-methods":
                SettingsWorkspaceController.ShowPaymentMethodSettings(__mainWindow);
                break;
            case "settings-payment-offline-terminal":
                SettingsWorkspaceController.ToggleOfflineTerminalPayment(__mainWindow);
                break;
            case "settings-payment-gift-card":
                SettingsWorkspaceController.ToggleGiftCardPayment(__mainWindow);
                break;
            case "settings-payment-team-assignment":
                SettingsWorkspaceController.ToggleOrderTeamAssignment(__mainWindow);
                break;
            case "settings-printer-assignments":
                SettingsWorkspaceController.ShowPrinterAssignments(__mainWindow);
                break;
            case "settings-printer-tests":
                SettingsWorkspaceController.ShowPrinterTests(__mainWindow);
                break;
            case "settings-printer-design":
                SettingsWorkspaceController.ShowPrinterDesign(__mainWindow);
                break;
            case "settings-printer-automation":
                SettingsWorkspaceController.ShowPrinterAutomation(__mainWindow);
                break;
            case "settings-printer-test-receipt":
                PrinterSettingsController.PrintPrinterTest(__mainWindow, "receipt");
                break;
            case "settings-printer-test-invoice":
                PrinterSettingsController.PrintPrinterTest(__mainWindow, "invoice");
                break;
            case "settings-printer-test-eod":
                PrinterSettingsController.PrintPrinterTest(__mainWindow, "report");
                break;
            case "settings-printer-errors" or "settings-printer-errors-refresh":
                await SettingsWorkspaceController.ReadPrinterErrorsAsync(__mainWindow);
                break;
            case "settings-printer-errors-back":
                SettingsWorkspaceController.ShowPrinterTests(__mainWindow);
                break;
            case "settings-document-layout":
                PrinterSettingsController.ShowPrintProfile(__mainWindow, "documents", "settings-printer-design");
                break;
            case "settings-background":
                SettingsWorkspaceController.ShowBackgroundPresets(__mainWindow);
                break;
            case "settings-graphics-automatic":
                SettingsWorkspaceController.RestoreAutomaticGraphicsMode(__mainWindow);
                break;
            case "settings-modern-one-screen-layout":
                SettingsWorkspaceController.ToggleModernOneScreenLayout(__mainWindow);
                break;
            // The slice drops the 11-character prefix background-. For example, background-abc
            // passes abc as the preset id.
            case string backgroundId when backgroundId.StartsWith("background-", StringComparison.Ordinal):
                SettingsWorkspaceController.SetBackgroundPreset(__mainWindow, backgroundId[11..]);
                break;
            case "settings-auto-print-receipt":
                await SettingsWorkspaceController.ToggleAutoPrintReceiptAsync(__mainWindow);
                break;
            case "settings-one-screen-order":
                SettingsWorkspaceController.ShowOneScreenStyleOverlay(__mainWindow);
                break;
            case "settings-oil-selection-sequence":
                await SettingsWorkspaceController.ToggleOilSelectionSequenceAsync(__mainWindow);
                break;
            case "settings-quick-sale-vehicle-prompt":
                SettingsWorkspaceController.ToggleQuickSaleVehiclePrompt(__mainWindow);
                break;
            case "settings-invoice-secondary-action":
                SettingsWorkspaceController.ToggleInvoiceSecondaryAction(__mainWindow);
                break;
            case "settings-auto-print-sticker":
                await SettingsWorkspaceController.ToggleAutoPrintStickerAsync(__mainWindow);
                break;
            case "settings-show-custom-sticker":
                await StickerPrintingController.ToggleCustomStickerVisibilityAsync(__mainWindow);
                break;
            case "settings-sticker-interval-timing":
                SettingsWorkspaceController.ToggleStickerIntervalTiming(__mainWindow);
                break;
            case "settings-printer-sticker":
                FirstDeviceSetupController.ShowPrinterPicker(__mainWindow, "sticker", "settings-printer-assignments");
                break;
            case "settings-sticker-layout":
                PrinterSettingsController.ShowPrintProfile(__mainWindow, "sticker", "settings-printer-design");
                break;
            case "settings-printer-report":
                FirstDeviceSetupController.ShowPrinterPicker(__mainWindow, "report", "settings-printer-assignments");
                break;
            case "settings-printer-drawer":
                VehicleNotesTimingController.ShowCashDrawerSettingsDialog(__mainWindow);
                break;
            case "settings-barcode-scanner":
                __mainWindow.ShowBarcodeScannerSettings();
                break;
            case "barcode-brand-zebra":
                BarcodeScannerController.ShowBrandSettings(__mainWindow, "zebra");
                break;
            case "barcode-brand-netum":
                BarcodeScannerController.ShowBrandSettings(__mainWindow, "netum");
                break;
            // The guard applies to both Ids, so either card needs a BarcodeScannerDeviceInfo
            // payload to start a scanner test.
            case "barcode-device" or "barcode-test-current" when card.Payload is BarcodeScannerDeviceInfo barcodeDevice:
                __mainWindow.BeginBarcodeScannerTest(barcodeDevice);
                break;
            case "barcode-rescan-brand":
                BarcodeScannerController.ShowBrandSettings(__mainWindow, __mainWindow.barcodeScannerSettingsFamily);
                break;
            case "barcode-disable":
                __mainWindow.DisableBarcodeScanner();
                break;
            case "barcode-test-cancel":
                __mainWindow.CancelBarcodeScannerTest();
                break;
            case "barcode-back":
                SettingsWorkspaceController.ShowSettings(__mainWindow);
                break;
            case "barcode-brand-back":
                __mainWindow.ShowBarcodeScannerSettings();
                break;
            case "first-setup-printer-invoice":
                FirstDeviceSetupController.ShowPrinterPicker(__mainWindow, "invoice", "first-setup-printers");
                break;
            case "first-setup-printer-receipt":
                FirstDeviceSetupController.ShowPrinterPicker(__mainWindow, "receipt", "first-setup-printers");
                break;
            case "first-setup-printer-report":
                FirstDeviceSetupController.ShowPrinterPicker(__mainWindow, "report", "first-setup-printers");
                break;
            case "first-setup-printers-next":
                FirstDeviceSetupController.ShowFirstSetupDrawer(__mainWindow);
                break;
            case "first-setup-drawer-detect":
                await FirstDeviceSetupController.DetectFirstSetupDrawerAsync(__mainWindow);
                break;
            case "first-setup-drawer-confirm-yes":
                FirstDeviceSetupController.ConfirmFirstSetupDrawer(__mainWindow);
                break;
            case "first-setup-drawer-confirm-no":
                // A failed drawer test discards the candidate and explains why on the drawer step,
                // which is shown again.
                __mainWindow.firstSetupDrawerCandidate = null;
                __mainWindow.firstSetupDrawerMessage = "The detected drawer was not saved because it did not open as expected.";
                FirstDeviceSetupController.ShowFirstSetupDrawer(__mainWindow);
                break;
            case "first-setup-drawer-skip":
                // Skipping the drawer discards any candidate, copies the message to the footer and
                // moves straight on to sticker calibration.
                __mainWindow.firstSetupDrawerCandidate = null;
                __mainWindow.firstSetupDrawerMessage = "Cash drawer setup skipped. Payment remains available.";
                __mainWindow.FooterRight = __mainWindow.firstSetupDrawerMessage;
                FirstDeviceSetupController.ShowFirstSetupStickerCalibration(__mainWindow);
                break;
            case "first-setup-drawer-manual":
                CashDrawerController.ShowCashDrawerSettingsDialog(__mainWindow, returnScreen: "first-setup-drawer");
                break;
            case "first-setup-sticker-printer":
                FirstDeviceSetupController.ShowPrinterPicker(__mainWindow, "sticker", "first-setup-sticker");
                break;
            case "first-setup-sticker-calibrate":
                PrinterSettingsController.ShowPrintProfile(__mainWindow, "sticker", "first-setup-sticker");
                break;
            case "first-setup-sticker-next":
                // The terminal step appears only when the store has terminals. Otherwise setup
                // jumps straight to technicians.
                if (FirstDeviceSetupController.FirstSetupHasStoreTerminals(__mainWindow))
                {
                    FirstDeviceSetupController.ShowFirstSetupTerminal(__mainWindow);
                }
                else
                {
                    FirstDeviceSetupController.ShowFirstSetupTechs(__mainWindow);
                }
                break;
            case "first-setup-terminal-select" when card.Payload is ValorTerminalSummary firstSetupTerminal:
                // The settings record is copied with the chosen terminal's Id and saved right
                // away, so the choice is stored before the next setup step.
                __mainWindow.settings = __mainWindow.settings with { DefaultPaymentTerminalId = firstSetupTerminal.Id };
                AppSettingsLoader.Save(__mainWindow.settings);
                __mainWindow.FooterRight = $"Card terminal set to {firstSetupTerminal.Name}";
                FirstDeviceSetupController.ShowFirstSetupTechs(__mainWindow);
                break;
            case "first-setup-terminal-clear":
                // A stored Id of 0 is the case the footer describes: the card terminal is picked
                // at checkout.
                __mainWindow.settings = __mainWindow.settings with { DefaultPaymentTerminalId = 0 };
                AppSettingsLoader.Save(__mainWindow.settings);
                __mainWindow.FooterRight = "Card terminal will be selected at checkout.";
                FirstDeviceSetupController.ShowFirstSetupTechs(__mainWindow);
                break;
            case "first-setup-tech-add":
                FirstDeviceSetupController.OpenFirstSetupTechOverlay(__mainWindow);
                break;
            case "first-setup-tech-finish":
                await ToolsManagementController.ShowPreferredBrandsAsync(__mainWindow, true);
                break;
            case "first-setup-complete-continue":
                await FirstDeviceSetupController.FinishFirstDeviceSetupAsync(__mainWindow);
                break;
            case "settings-card-terminal":
                await FirstDeviceSetupController.ShowCardTerminalPickerAsync(__mainWindow);
                break;
            case "printer-select" when card.Payload is DeviceSelection selectedPrinter:
                PrinterSettingsController.ApplyPrinterSelection(__mainWindow, selectedPrinter);
                break;
            case "manual-card-type" when card.Payload is DeviceSelection manualBrand:
                PaymentEntryController.SelectManualCardBrand(__mainWindow, manualBrand.Value);
                break;
            case "terminal-select" when card.Payload is ValorTerminalSummary selectedTerminal:
                // The same card sets the station terminal on the settings-terminals screen and
                // picks the payment terminal anywhere else.
                if (__mainWindow.currentScreen == "settings-terminals")
                {
                    PaymentEntryController.ApplyStationTerminalSelection(__mainWindow, selectedTerminal);
                }
                else
                {
                    PaymentEntryController.SelectPaymentTerminal(__mainWindow, selectedTerminal);
                }
                break;
            case "terminal-offline":
                PaymentEntryController.SelectOfflineCardProcessing(__mainWindow);
                break;
            case "terminal-clear":
                PaymentEntryController.ClearStationTerminalSelection(__mainWindow);
                break;
            case "settings-elm":
                PrinterSettingsController.ShowElmSettings(__mainWindow);
                break;
            case "settings-password":
                SettingsWorkspaceController.ShowPasswordSettings(__mainWindow);
                break;
            case "settings-staff-pin":
            case "settings-pin":
                SettingsWorkspaceController.ShowStaffPinChange(__mainWindow);
                break;
            case "elm-windows-bluetooth":
                // Opens the Windows Bluetooth settings page through its ms-settings URI.
                PrinterSettingsController.OpenWindowsSettings(__mainWindow, "ms-settings:bluetooth");
                break;
            case "elm-mode" when card.Payload is DeviceSelection selectedElm:
                PrinterSettingsController.ApplyElmSelection(__mainWindow, selectedElm);
                break;
            case "settings-check-update":
                await UpdateRewardsPreferencesController.ShowOrPrepareUpdateAsync(__mainWindow);
                break;
            case "settings-page-prev" when __mainWindow.settingsPageIndex > 0:
                __mainWindow.settingsPageIndex--;
                __mainWindow.pendingFocusId = "settings-page-prev";
                SettingsWorkspaceController.RenderSettingsPage(__mainWindow);
                break;
            // Next needs another page below the card count. For example, with 9 cards per page and
            // 20 cards, index 1 gives 18 < 20 and advances; index 2 gives 27 < 20 and does
            // nothing.
            case "settings-page-next" when (__mainWindow.settingsPageIndex + 1) * SettingsWorkspaceController.SettingsPageSize(__mainWindow) < __mainWindow.settingsPageCards.Count:
                __mainWindow.settingsPageIndex++;
                __mainWindow.pendingFocusId = "settings-page-next";
                SettingsWorkspaceController.RenderSettingsPage(__mainWindow);
                break;
            case "sync-status":
                SyncOperationsController.ShowSyncDashboard(__mainWindow);
                break;
            case "sync-now":
                // The sync runs inside the busy wrapper, and the dashboard is redrawn only after
                // it completes, so the counts shown reflect that run.
                await LoginStartupController.WithBusyAsync(__mainWindow, "Syncing offline orders", async () => await SyncOperationsController.RunBackgroundSyncAsync(__mainWindow, true));
                SyncOperationsController.ShowSyncDashboard(__mainWindow);
                break;
            case "sync-conflict" when card.Payload is SyncConflict conflict:
                // The conflict is stored, the note is cleared and the overlay flag is raised.
                // Change notifications then go out for the four bound conflict properties, because
                // the backing fields were set directly, and focus moves into the overlay.
                __mainWindow.selectedSyncConflict = conflict;
                __mainWindow.SyncConflictNote = "";
                __mainWindow.showSyncConflict = true;
                __mainWindow.OnPropertyChanged(nameof(__mainWindow.SyncConflictVisibility));
                __mainWindow.OnPropertyChanged(nameof(__mainWindow.SyncConflictTitle));
                __mainWindow.OnPropertyChanged(nameof(__mainWindow.SyncConflictMessage));
                __mainWindow.OnPropertyChanged(nameof(__mainWindow.SyncConflictPayload));
                __mainWindow.FocusOpenedOverlay(__mainWindow.SyncConflictOverlayRoot);
                break;
            case "product-page-prev" when __mainWindow.productPageIndex > 0:
                __mainWindow.productPageIndex--;
                __mainWindow.pendingFocusId = "product-page-prev";
                ProductPageController.RenderCurrentProductPage(__mainWindow);
                break;
            // Same bound rule as the other Next cases, using the product page size and the virtual
            // item count.
            case "product-page-next" when (__mainWindow.productPageIndex + 1) * ProductPageController.ProductPageSize(__mainWindow) < ProductPageController.ProductVirtualItemCount(__mainWindow):
                __mainWindow.productPageIndex++;
                __mainWindow.pendingFocusId = "product-page-next";
                ProductPageController.RenderCurrentProductPage(__mainWindow);
                break;
            case "open-page-prev" when __mainWindow.openOrderPageIndex > 0:
                __mainWindow.openOrderPageIndex--;
                __mainWindow.pendingFocusId = "open-page-prev";
                OpenOrdersController.RenderOpenOrdersPage(__mainWindow);
                break;
            // Open-order paging bounds Next by the count of orders in openOrderPageOrders.
            case "open-page-next" when (__mainWindow.openOrderPageIndex + 1) * OpenOrdersController.OpenOrderListPageSize(__mainWindow) < __mainWindow.openOrderPageOrders.Count:
                __mainWindow.openOrderPageIndex++;
                __mainWindow.pendingFocusId = "open-page-next";
                OpenOrdersController.RenderOpenOrdersPage(__mainWindow);
                break;
            case "quote-page-prev" when __mainWindow.quotePageIndex > 0:
                __mainWindow.quotePageIndex--;
                __mainWindow.pendingFocusId = "quote-page-prev";
                OpenOrdersController.RenderQuotesPage(__mainWindow);
                break;
            case "quote-page-next" when (__mainWindow.quotePageIndex + 1) * OpenOrdersController.OpenOrderPageSize(__mainWindow) < __mainWindow.quotePageOrders.Count:
                __mainWindow.quotePageIndex++;
                __mainWindow.pendingFocusId = "quote-page-next";
                OpenOrdersController.RenderQuotesPage(__mainWindow);
                break;
            case "reprint-page-prev" when __mainWindow.reprintPageIndex > 0:
                __mainWindow.reprintPageIndex--;
                __mainWindow.pendingFocusId = "reprint-page-prev";
                // Reprint pages are fetched again with the last query. resetPage false keeps the
                // index just changed instead of returning to the first page.
                await ReprintTransactionsController.SearchReprintOrdersAsync(__mainWindow, __mainWindow.lastReprintQuery, resetPage: false);
                break;
            // Reprint Next relies on the reprintHasNext flag rather than a local count, since each
            // page is fetched separately.
            case "reprint-page-next" when __mainWindow.reprintHasNext:
                __mainWindow.reprintPageIndex++;
                __mainWindow.pendingFocusId = "reprint-page-next";
                await ReprintTransactionsController.SearchReprintOrdersAsync(__mainWindow, __mainWindow.lastReprintQuery, resetPage: false);
                break;
            case "manual-vehicle-page-prev" when __mainWindow.manualVehicleCatalogPageIndex > 0:
                __mainWindow.manualVehicleCatalogPageIndex--;
                __mainWindow.pendingFocusId = "manual-vehicle-page-prev";
                VehicleIdentityController.RenderManualVehicleCatalogPage(__mainWindow);
                break;
            case "manual-vehicle-page-next" when (__mainWindow.manualVehicleCatalogPageIndex + 1) * VehicleIdentityController.ManualVehicleCatalogPageSize(__mainWindow) < __mainWindow.manualVehicleCatalogOptions.Count:
                __mainWindow.manualVehicleCatalogPageIndex++;
                __mainWindow.pendingFocusId = "manual-vehicle-page-next";
                VehicleIdentityController.RenderManualVehicleCatalogPage(__mainWindow);
                break;
            case "customer-page-prev" when __mainWindow.customerSearchPageIndex > 0:
                __mainWindow.customerSearchPageIndex--;
                __mainWindow.pendingFocusId = "customer-page-prev";
                AdjustmentsCustomersController.RenderCustomerSearchPage(__mainWindow);
                break;
            // Next stops at the last page index. For example, with 3 pages, index 2 fails 2 < 2
            // and the tap does nothing.
            case "customer-page-next" when __mainWindow.customerSearchPageIndex < AdjustmentsCustomersController.CustomerSearchTotalPages(__mainWindow) - 1:
                __mainWindow.customerSearchPageIndex++;
                __mainWindow.pendingFocusId = "customer-page-next";
                AdjustmentsCustomersController.RenderCustomerSearchPage(__mainWindow);
                break;
            case "oil-viscosity":
                // The viscosity comes from the card title, and the oil type is reset to
                // Conventional before the oil products load.
                __mainWindow.selectedViscosity = card.Title;
                __mainWindow.selectedOilType = "Conventional";
                ServiceNavigationController.LoadOilProductsAsync(__mainWindow, __mainWindow.selectedViscosity, "oil-viscosity");
                break;
            case "oil-choice" when card.Payload is MainWindow.OilChoiceOption choice:
                OilSelectionFlowController.LoadOilChoiceViscositiesAsync(__mainWindow, choice);
                break;
            case "oil-choice-viscosity":
                __mainWindow.selectedViscosity = card.Title;
                OilSelectionFlowController.CompleteOilChoiceFirstSelectionAsync(__mainWindow, __mainWindow.selectedViscosity);
                break;
            case "skip-oil-services":
                ServiceNavigationController.ShowServiceSelection(__mainWindow);
                break;
            case "oil-type" when card.Payload is ProductSummary product:
                __mainWindow.selectedOilType = product.Name;
                __mainWindow.pendingFocusTitle = card.Title;
                // The quantity is selectedQuarts when positive and 1 otherwise. A false return
                // from AddPricedProductLineAsync leaves the flow where it is, and filters load
                // only after a line is added.
                if (!await InvoiceLineCreationController.AddPricedProductLineAsync(
                    __mainWindow,
                    card,
                    __mainWindow.selectedQuarts > 0 ? __mainWindow.selectedQuarts : 1,
                    "oil",
                    "oil-type",
                    "",
                    __mainWindow.selectedOilCapacityFromVehicleCatalog))
                    break;
                await ServiceNavigationController.LoadFilterProductsAsync(__mainWindow, "oil-type");
                break;
            // Reached only when the payload is a non-blank string rather than a ProductSummary. A
            // blank string matches neither oil-type case and is ignored.
            case "oil-type" when card.Payload is string oilType && !string.IsNullOrWhiteSpace(oilType):
                __mainWindow.selectedOilType = oilType;
                __mainWindow.pendingFocusTitle = card.Title;
                if (!await InvoiceLineCreationController.AddPricedProductLineAsync(
                    __mainWindow,
                    card,
                    __mainWindow.selectedQuarts > 0 ? __mainWindow.selectedQuarts : 1,
                    "oil",
                    "oil-type",
                    "",
                    __mainWindow.selectedOilCapacityFromVehicleCatalog))
                    break;
                await ServiceNavigationController.LoadFilterProductsAsync(__mainWindow, "oil-type");
                break;
            // Taken only when the current product group uses bottled-oil grouping. The page and
            // search text reset, with a change notification because the field is set directly.
            case "bottled-oil" when ProductPageController.UsesBottledOilProductGroup(__mainWindow):
                __mainWindow.bottledOilProductDrilldown = true;
                __mainWindow.productPageIndex = 0;
                __mainWindow.productPageSearchText = "";
                __mainWindow.OnPropertyChanged(nameof(__mainWindow.ProductPageSearchText));
                ProductPageController.RenderCurrentProductPage(__mainWindow);
                break;
            case "oil-product":
                if (!await InvoiceLineCreationController.AddPricedProductLineAsync(
                    __mainWindow,
                    card,
                    __mainWindow.selectedQuarts > 0 ? __mainWindow.selectedQuarts : 1,
                    "oil",
                    "oil-product",
                    "",
                    __mainWindow.selectedOilCapacityFromVehicleCatalog))
                    break;
                await ServiceNavigationController.LoadFilterProductsAsync(__mainWindow, "oil-product");
                break;
            case "filter-product":
                // A filter is always added as quantity 1. Quick sale then goes straight to
                // payment, and other flows return to service selection.
                if (!await InvoiceLineCreationController.AddPricedProductLineAsync(
                    __mainWindow,
                    card,
                    1,
                    "oil_filter",
                    "filter-product",
                    "",
                    false))
                    break;
                if (__mainWindow.isQuickSaleFlow)
                {
                    await PaymentEntryController.BeginPaymentAsync(__mainWindow);
                    break;
                }
                ServiceNavigationController.ShowServiceSelection(__mainWindow);
                break;
            case "customer-provided-oil":
                await ProductPageController.AddCustomerProvidedServiceAsync(__mainWindow, card, oil: true);
                break;
            case "customer-provided-filter":
                await ProductPageController.AddCustomerProvidedServiceAsync(__mainWindow, card, oil: false);
                break;
            case "service":
                await ServiceNavigationController.ShowServiceProductsAsync(__mainWindow, card);
                break;
            case "wiper-brand":
                // The normalized group is stored even when blank, but a blank value stops before
                // the page is reset or redrawn.
                __mainWindow.selectedWiperBrandGroup = ProductNavigationPolicy.NormalizeWiperBrandGroup(card.Payload as string);
                if (string.IsNullOrWhiteSpace(__mainWindow.selectedWiperBrandGroup))
                {
                    break;
                }
                // Choosing a brand clears any earlier wiper position so the position step starts
                // over.
                __mainWindow.selectedWiperPosition = "";
                __mainWindow.productPageIndex = 0;
                __mainWindow.productPageSearchText = "";
                __mainWindow.OnPropertyChanged(nameof(__mainWindow.ProductPageSearchText));
                ProductPageController.RenderCurrentProductPage(__mainWindow);
                break;
            case "wiper-position":
                // The position is normalized from the payload, or from the title when the payload
                // is not a string. Blank results stop without redrawing.
                __mainWindow.selectedWiperPosition = ServiceCatalogPolicy.NormalizeWiperPosition(card.Payload as string, card.Title);
                if (string.IsNullOrWhiteSpace(__mainWindow.selectedWiperPosition))
                {
                    break;
                }
                __mainWindow.productPageIndex = 0;
                __mainWindow.productPageSearchText = "";
                __mainWindow.OnPropertyChanged(nameof(__mainWindow.ProductPageSearchText));
                ProductPageController.RenderCurrentProductPage(__mainWindow);
                break;
            case "service-product":
                // Checked before the line is added, so the wiper position goes on the line only
                // when the position stage is active.
                var wiperPositionSelectedForLine = ProductPageController.IsWiperPositionProductStage(__mainWindow);
                if (!await InvoiceLineCreationController.AddPricedProductLineAsync(
                    __mainWindow,
                    card,
                    1,
                    __mainWindow.productPageCategory,
                    "service-product",
                    wiperPositionSelectedForLine ? __mainWindow.selectedWiperPosition : "",
                    false))
                    break;
                // The focus title is set only after a successful add, just before service
                // selection is shown.
                __mainWindow.pendingFocusTitle = card.Title;
                ServiceNavigationController.ShowServiceSelection(__mainWindow);
                break;
            case "vehicle":
                await VehicleLookupController.HandleVehicleSelectedAsync(__mainWindow, card);
                break;
            case "customer-vehicle":
                await VehicleLookupController.HandleCustomerVehicleSelectedAsync(__mainWindow, card);
                break;
            case "customer-vehicle-start":
                // The pending open order, reprint order and print identity are cleared so none of
                // them carries into the odometer step.
                __mainWindow.pendingOpenOrderVehicle = null;
                __mainWindow.selectedReprintOrder = null;
                __mainWindow.selectedPrintIdentity = null;
                VehicleCompletionController.ShowOdometerForSelectedVehicle(__mainWindow);
                break;
            case "customer-vehicle-history":
                // History opens only for a saved vehicle with Id above zero; otherwise the tap
                // does nothing.
                if (__mainWindow.selectedVehicle is { Id: > 0 } selectedHistoryVehicle)
                {
                    await VehicleHistoryController.ShowCustomerVehicleOrderHistoryAsync(__mainWindow, selectedHistoryVehicle);
                }
                break;
            case "customer-order-history-entry":
                await VehicleHistoryController.ShowCustomerVehicleOrderDetailAsync(__mainWindow, (OrderSummary)card.Payload);
                break;
            // History paging reloads for the same vehicle with resetPage false and is guarded by
            // that vehicle still being set.
            case "customer-order-history-prev" when __mainWindow.customerVehicleHistoryVehicle is not null && __mainWindow.vehicleOrderHistoryPageIndex > 0:
                __mainWindow.vehicleOrderHistoryPageIndex--;
                await VehicleHistoryController.ShowCustomerVehicleOrderHistoryAsync(__mainWindow, __mainWindow.customerVehicleHistoryVehicle, resetPage: false);
                break;
            case "customer-order-history-next" when __mainWindow.customerVehicleHistoryVehicle is not null && __mainWindow.vehicleOrderHistoryHasNext:
                __mainWindow.vehicleOrderHistoryPageIndex++;
                await VehicleHistoryController.ShowCustomerVehicleOrderHistoryAsync(__mainWindow, __mainWindow.customerVehicleHistoryVehicle, resetPage: false);
                break;
            // Needs a pending open-order vehicle whose OpenOrderId is above zero. The summary is
            // built from that vehicle, with the order number falling back to Open Order when blank
            // and the status fixed to open.
            case "open-existing-customer-order" when __mainWindow.pendingOpenOrderVehicle is { OpenOrderId: > 0 } existingOrderVehicle:
                __mainWindow.selectedReprintOrder = null;
                __mainWindow.selectedPrintIdentity = null;
                await OpenOrdersController.ShowOrderDetailAsync(__mainWindow, new OpenOrderSummary(
                    existingOrderVehicle.OpenOrderId.Value,
                    string.IsNullOrWhiteSpace(__mainWindow.pendingOpenOrderVehicle!.OpenOrderNumber) ? "Open Order" : __mainWindow.pendingOpenOrderVehicle.OpenOrderNumber,
                    __mainWindow.pendingOpenOrderVehicle!.DisplayName,
                    __mainWindow.pendingOpenOrderVehicle.CustomerName,
                    __mainWindow.pendingOpenOrderVehicle.OpenOrderBay,
                    __mainWindow.pendingOpenOrderVehicle.OpenOrderTotal,
                    __mainWindow.pendingOpenOrderVehicle.Id,
                    __mainWindow.pendingOpenOrderVehicle.Plate,
                    __mainWindow.pendingOpenOrderVehicle.Vin,
                    false,
                    __mainWindow.pendingOpenOrderVehicle.Odometer,
                    __mainWindow.pendingOpenOrderVehicle.OpenOrderIsWalkIn,
                    "open",
                    __mainWindow.pendingOpenOrderVehicle.FleetAccountId,
                    __mainWindow.pendingOpenOrderVehicle.FleetAccountName));
                break;
            // With one-screen ordering on, an open order opens the action overlay. Otherwise the
            // guard fails and the next open-detail case loads the full detail.
            case "open-detail" when __mainWindow.oneScreenOrderEnabled:
                OpenOrdersController.ShowOpenOrderActionOverlay(__mainWindow, (OpenOrderSummary)card.Payload);
                break;
            case "open-detail":
                await OpenOrdersController.ShowOrderDetailAsync(__mainWindow, (OpenOrderSummary)card.Payload);
                break;
            case "quote-detail":
                // Quotes use the same detail loader as open orders, with the payload cast to
                // OpenOrderSummary.
                await OpenOrdersController.ShowOrderDetailAsync(__mainWindow, (OpenOrderSummary)card.Payload);
                break;
            case "open-quote":
                await OpenOrdersController.OpenCurrentQuoteForEditingAsync(__mainWindow);
                break;
            case "convert-quote":
                await OpenOrdersController.ConvertCurrentQuoteAsync(__mainWindow);
                break;
            case "print-quote":
                PrintingController.PrintCurrentQuote(__mainWindow);
                break;
            case "services":
                ServiceNavigationController.ShowServiceSelection(__mainWindow);
                break;
            case "quick-sale-resume":
                // Resuming quick sale switches the flow flags back to quick sale before the quarts
                // step reopens.
                __mainWindow.isQuickSaleFlow = true;
                __mainWindow.isFullServiceFlow = false;
                MainMenuQuickSaleController.ShowQuickQuarts(__mainWindow);
                break;
            case "discount":
                InvoiceMutationsController.ToggleDiscountOrCoupon(__mainWindow, "discount");
                break;
            case "coupon":
                InvoiceMutationsController.ToggleDiscountOrCoupon(__mainWindow, "coupon");
                break;
            case "payment":
                await PaymentEntryController.BeginPaymentAsync(__mainWindow);
                break;
            case "vehicle-specs-card":
                await SelectedVehicleReportsController.ShowSelectedVehicleSpecsAsync(__mainWindow, "spec-fitments");
                break;
            case "vehicle-history-card":
                await SelectedVehicleReportsController.ShowSelectedVehicleSpecsAsync(__mainWindow, "spec-history");
                break;
            case "delete-open-order":
                await OpenOrdersController.DeleteCurrentOpenOrderAsync(__mainWindow);
                break;
            case "pay-cash" or "pay-card" or "pay-fleet":
                // Maps the card to a method name. Only pay-cash reaches the default arm, which
                // gives Cash.
                PaymentEntryController.SetPaymentMethod(__mainWindow, card.Id switch
                {
                    "pay-card" => "Card",
                    "pay-fleet" => "Fleet Account",
                    _ => "Cash"
                });
                if (card.Id == "pay-fleet")
                {
                    // For fleet payment, the restored checkout context decides the next step. With
                    // no fleet context the account search overlay opens; otherwise the payment
                    // selection is pinned to the active order and the money bindings refresh.
                    var missingFleetContext = FleetCheckoutPolicy.RequiresAccountSearch(
                        "fleet",
                        PaymentEntryController.RestoreFleetCheckoutContext(__mainWindow));
                    if (missingFleetContext)
                    {
                        __mainWindow.ShowFleetSearchOverlay();
                    }
                    else
                    {
                        __mainWindow.paymentSelectionOrderId = __mainWindow.activeOrderId;
                        InvoiceMutationsController.RefreshMoneyBindings(__mainWindow);
                    }
                }
                break;
            case "pay-exact":
                PaymentEntryController.SetExactPaymentEntry(__mainWindow);
                break;
            case "pay-clear":
                PaymentEntryController.ClearPaymentEntry(__mainWindow);
                break;
            case "pay-backspace":
                PaymentEntryController.BackspacePaymentEntry(__mainWindow);
                break;
            case string paymentDigit when paymentDigit.StartsWith("pay-digit-", StringComparison.Ordinal):
                // The digit text is whatever follows the pay-digit- prefix. For example,
                // pay-digit-7 appends 7.
                PaymentEntryController.AppendPaymentDigit(__mainWindow, paymentDigit["pay-digit-".Length..]);
                break;
            case "pay-complete":
                await PaymentEntryController.CompletePaymentAsync(__mainWindow);
                break;
            case "print-invoice":
                PrintingController.PrintCurrentInvoice(__mainWindow, "Receipt", "receipt");
                break;
            case "email-receipt":
                PaidOrderFollowUpController.ShowReceiptEmailOverlay(__mainWindow);
                break;
            case "print-sticker":
                StickerPrintingController.ShowStickerIntervalOverlay(__mainWindow);
                break;
            case "oil-reset":
                await PaidOrderFollowUpController.ShowOilResetAsync(__mainWindow);
                break;
            case "vehicle-notes" or "leave-notes":
                await VehicleNotesTimingController.ShowVehicleNotesOverlayAsync(__mainWindow);
                break;
            case "vehicle-note-template" when card.Payload is string noteTemplate:
                VehicleNotesTimingController.AppendNoteTemplate(__mainWindow, noteTemplate);
                break;
            case "vehicle-note-existing" when card.Payload is VehicleNoteRecord vehicleNote:
                // The creation time is converted from UTC to local time and formatted as
                // month/day/year with 12-hour time. A blank line follows, and then the note text.
                __mainWindow.NotesSelectedDetail = $"{vehicleNote.CreatedUtc.ToLocalTime():MM/dd/yyyy h:mm tt}{Environment.NewLine}{Environment.NewLine}{vehicleNote.Note}";
                break;
            // During customer selection for a work order, a tapped customer goes to confirmation.
            // Otherwise the next customer-detail case opens the review screen.
            case "customer-detail" when CustomerFleetController.IsCustomerSelectionForWorkOrder(__mainWindow):
                CustomerFleetController.ShowCustomerConfirmation(__mainWindow, (CustomerSummary)card.Payload);
                break;
            case "customer-detail":
                AdjustmentsCustomersController.ShowCustomerReview(__mainWindow, (CustomerSummary)card.Payload);
                break;
            // Confirmation saves and continues only when a customer is selected; without one no
            // case matches and the tap is ignored.
            case "customer-confirm-use" when __mainWindow.selectedCustomer is not null:
                await CustomerFleetController.SaveCustomerConfirmationAndContinueAsync(
                    __mainWindow);
                break;
            case "customer-confirm-change":
                CustomerFleetController.ShowCustomerSearch(__mainWindow);
                break;
            case "customer-edit" when __mainWindow.selectedCustomer is not null:
                AdjustmentsCustomersController.ShowEditCustomer(__mainWindow, __mainWindow.selectedCustomer);
                break;
            // With a vehicle selected, specs open directly on fitments. Otherwise the next case
            // opens vehicle lookup in tool-specs mode.
            case "tool-specs" when __mainWindow.selectedVehicle is not null:
                await SelectedVehicleReportsController.ShowSelectedVehicleSpecsAsync(__mainWindow, "spec-fitments");
                break;
            case "tool-specs" or "tool-tpms":
                // The card Id itself is the lookup mode, so tool-specs and tool-tpms each start a
                // lookup in their own mode.
                VehicleLookupController.ShowVehicleLookup(__mainWindow, card.Id);
                break;
            case "tpms-spec-tires":
                await SelectedVehicleReportsController.ShowSelectedVehicleSpecsAsync(__mainWindow, "spec-tires");
                break;
            case "tool-parts":
                ToolsManagementController.ShowPartsLookup(__mainWindow);
                break;
            case "tool-obd2":
                ToolsManagementController.ShowObd2Lookup(__mainWindow);
                break;
            case "obd-scan":
                ToolsManagementController.ShowObd2Scanner(__mainWindow);
                break;
            case "obd-print":
                ToolsManagementController.PrintObd2Report(__mainWindow);
                break;
            case "tool-inspection":
                ToolsManagementController.ShowInspection(__mainWindow);
                break;
            // The custom sticker tool responds only while showCustomSticker is on.
            case "tool-custom-sticker" when __mainWindow.showCustomSticker:
                StickerPrintingController.ShowCustomStickerOverlay(__mainWindow);
                break;
            case "pay-in" or "pay-out":
                // The card Id is passed through, so pay-in and pay-out share one cash entry
                // screen.
                ManagementReportingController.ShowCashEntry(__mainWindow, card.Id);
                break;
            case "clock":
                await ToolsManagementController.ShowTimeClockAsync(__mainWindow);
                break;
            case "clock-toggle":
                await ToolsManagementController.ToggleTimeClockAsync(__mainWindow);
                break;
            case "owner-workforce":
                await ToolsManagementController.ShowOwnerWorkforceAsync(__mainWindow);
                break;
            case "management-shifts":
                await ToolsManagementController.ShowShiftsAsync(__mainWindow);
                break;
            case "eod":
                await ManagementReportingController.ShowEndOfDayAsync(__mainWindow);
                break;
            case "print-eod":
                ManagementReportingController.PrintEndOfDayReport(__mainWindow);
                break;
            case "print-close-shift":
                await ManagementReportingController.PrintCloseShiftReportAsync(__mainWindow);
                break;
            case "sold-oil-report":
                await DailySalesReportController.OpenSoldProductsReportAsync(__mainWindow, "oil");
                break;
            case "view-daily-sales-report":
                DailySalesReportController.ShowDailySalesReportPreview(__mainWindow);
                break;
            case "sold-non-oil-report":
                await DailySalesReportController.OpenSoldProductsReportAsync(__mainWindow, "non_oil");
                break;
            case "reports-change-range":
                await ToolsManagementController.ShowManagerReportsAsync(__mainWindow);
                break;
            case string reportRange when reportRange.StartsWith("report-range:", StringComparison.OrdinalIgnoreCase):
                // The prefix match ignores case, and the remainder after report-range: is the
                // range key. For example, report-range:abc loads range abc.
                await ReportingController.LoadManagerReportRangeAsync(__mainWindow, reportRange["report-range:".Length..]);
                break;
            case "print-manager-report":
                ManagementReportingController.PrintManagerReport(__mainWindow);
                break;
            case "fleet-account":
                await CustomerFleetController.SelectFleetAccountAsync(__mainWindow, (FleetAccountSummary)card.Payload);
                break;
            case "fleet-profile-edit":
                await OneScreenCustomerFleetController.OpenFleetAccountProfileEditAsync(__mainWindow);
                break;
            case "fleet-outstanding":
                CustomerFleetController.ShowFleetOrders(__mainWindow, true);
                break;
            case "fleet-completed":
                CustomerFleetController.ShowFleetOrders(__mainWindow, false);
                break;
            case "fleet-vehicles":
                CustomerFleetController.ShowFleetVehicles(__mainWindow);
                break;
            case "fleet-activity":
                CustomerFleetController.ShowFleetActivity(__mainWindow);
                break;
            case "fleet-vehicle":
                // The payload is unboxed straight to int, so a fleet-vehicle card must carry a
                // boxed int.
                CustomerFleetController.ShowFleetVehicleVisits(__mainWindow, (int)card.Payload);
                break;
            case "fleet-order-actions":
                CustomerFleetController.ShowFleetOrderActions(__mainWindow, (OrderSummary)card.Payload);
                break;
            case "fleet-order-pay":
                __mainWindow.selectedFleetOrder = (OrderSummary)card.Payload;
                // The balance due is preset as the payment amount with two decimals in the current
                // culture. For example, 42.5 shows as 42.50.
                __mainWindow.FleetPaymentScreen.AmountText = __mainWindow.selectedFleetOrder.BalanceDue.ToString("0.00", CultureInfo.CurrentCulture);
                CustomerFleetController.ShowFleetAccountPayment(__mainWindow);
                break;
            case "fleet-order":
                // A fleet order's reprint sets the return flags the opposite way from
                // today-closed-orders: fleet return on, today-list return off.
                __mainWindow.reprintReturnToFleetAccount = true;
                __mainWindow.reprintReturnToTodayClosedOrders = false;
                await ReprintTransactionsController.ShowReprintOrderAsync(__mainWindow, (OrderSummary)card.Payload);
                break;
            // Refresh reloads the detail of the stored fleet account and does nothing when none is
            // selected.
            case "fleet-account-refresh" when __mainWindow.selectedFleetAccount is not null:
                await CustomerFleetController.ShowFleetAccountDetailAsync(__mainWindow, __mainWindow.selectedFleetAccount);
                break;
            case "fleet-add":
                CustomerFleetController.ShowFleetAddForm(__mainWindow);
                break;
            case "invoice-edit-save":
                // Save, delete and cancel act on the invoice line editor opened earlier by
                // order-recall-line.
                InvoiceMutationsController.SaveInvoiceLineEdit(__mainWindow);
                break;
            case "invoice-edit-delete":
                InvoiceMutationsController.DeleteInvoiceLineEdit(__mainWindow);
                break;
            case "invoice-edit-cancel":
                InvoiceMutationsController.CloseInvoiceLineEditor(__mainWindow);
                break;
        }
    }
}
