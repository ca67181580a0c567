/*
 * Adds the main window's closed-order adjustment screens and its customer screens. For a closed
 * order, it shows void, refund and recall cards, and it lists refundable invoice lines using the
 * amounts that OrderWorkflowMath.RefundLine still allows. Both the void overlay and the refund
 * overlay fill the same set of OrderAdjustment* properties and then call
 * RefreshOrderAdjustmentBindings. On the customer side, three shared fields decide which path
 * SaveCustomerAsync takes and which customer a later vehicle is attached to: editingCustomerId,
 * customerEditReturnToVehicles and pendingCustomerId. Customer search results are cached in
 * customerSearchPageCustomers and split into pages sized from the window height.
 */
using System.Globalization;

namespace MelreVo;

/// <summary>
/// Closed-order void/refund, customer CRUD, vehicle-after-customer flow and customer search.
/// Invoice and ledger rules live in OrderWorkflowMath / InvoiceMutationsController.
/// </summary>
internal static class AdjustmentsCustomersController
{
    /// <summary>
    /// Adds the adjustment cards only when the active order is closed, has a positive id and the
    /// selected reprint order's status is not voided. Otherwise the method returns with the card
    /// list unchanged.
    /// </summary>
    internal static void AddClosedOrderAdjustmentCards(this MainWindow __mainWindow)
    {
        // The `?? 0` makes a null order id fail the check in the same way as zero or a negative
        // id.
        if (!__mainWindow.activeOrderClosed || (__mainWindow.activeOrderId ?? 0) <= 0 ||
            OrderHistoryPresentation.IsVoidedOrderStatus(__mainWindow.selectedReprintOrder?.Status))
            return;

        __mainWindow.Cards.Add(ProductPageController.MenuCard(__mainWindow, "void-order", "Void Today", "Same-day closed orders only. Manager PIN required.", "Original method", __mainWindow.orange, "\uE10A"));
        __mainWindow.Cards.Add(ProductPageController.MenuCard(__mainWindow, "refund-order", "Refund", "Refund an item or custom amount to the original method.", "Closed order", __mainWindow.purple, "\uE8C7"));

        // Recall is manager-protected.
        if (__mainWindow.orderRecallEnabled &&
            RoleAllowed(__mainWindow.currentUserRole, "admin", "manager", "supervisor"))
        {
            __mainWindow.Cards.Add(ProductPageController.MenuCard(
                __mainWindow, "order-recall-start", "Recall Order",
                "Create an isolated editable revision. The original invoice and payments stay unchanged.",
                "Manager protected", __mainWindow.blue, "\uE777"));
        }
    }

    /// <summary>
    /// Trims the role and compares it against each allowed name without regard to case, so "
    /// Manager " matches "manager". A null role becomes "", which matches none of the listed names,
    /// so a user without a role never gets the recall card.
    /// </summary>
    private static bool RoleAllowed(string? value, params string[] allowed) =>
        allowed.Contains((value ?? "").Trim(), StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// Uses the same three-part guard as the void overlay and the refund overlay. The footer
    /// message tells the user whether the order was refused for being voided or for not being
    /// closed.
    /// </summary>
    internal static void ShowRefundSelection(this MainWindow __mainWindow)
    {
        if ((__mainWindow.activeOrderId ?? 0) <= 0 || !__mainWindow.activeOrderClosed || OrderHistoryPresentation.IsVoidedOrderStatus(__mainWindow.selectedReprintOrder?.Status))
        {
            __mainWindow.FooterRight = OrderHistoryPresentation.IsVoidedOrderStatus(__mainWindow.selectedReprintOrder?.Status) ? "Voided transactions cannot be refunded again." : "Refund is only available for closed orders.";
            return;
        }
        // The return screen is recorded only when coming from one of the two order-detail screens.
        // From anywhere else it keeps its earlier value, and ReturnFromRefundSelectionAsync later
        // reads it to choose where Back goes.
        if (__mainWindow.currentScreen is "reprint-detail" or "customer-order-history-detail") __mainWindow.refundReturnScreen = __mainWindow.currentScreen;
        __mainWindow.currentScreen = "refund-select"; __mainWindow.HeaderTitle = "Refund"; __mainWindow.ScreenTitle = __mainWindow.activeOrderNumber; __mainWindow.ScreenSubtitle = "Choose an item or enter a custom refund amount."; __mainWindow.showInput = false; __mainWindow.showInvoice = true; __mainWindow.CardColumns = 2; __mainWindow.Cards.Clear();
        __mainWindow.Cards.Add(ProductPageController.MenuCard(__mainWindow, "refund-custom", "Custom Amount", "Refund a specific dollar amount.", __mainWindow.InvoiceTotalText, __mainWindow.purple, "\uE8C7"));
        foreach (var line in __mainWindow.InvoiceLines)
        {
            // Each line is priced against the whole invoice by RefundLineBreakdown. A line whose
            // remaining tax-inclusive amount is zero or less gets no card, so a line that has been
            // fully refunded drops out of the list.
            var quote = RefundLineBreakdown(__mainWindow, line);
            if (quote.RemainingTotal <= 0m) continue;
            // The "0.#" format drops a trailing zero, so a quantity of 2 shows as "2" and 1.5
            // shows as "1.5". The line itself rides along as the card payload.
            __mainWindow.Cards.Add(new ActionCard { Id = "refund-item", Title = line.Name, Subtitle = $"{line.Quantity:0.#} x {line.UnitPrice:C}", Meta = $"Refund up to {quote.RemainingTotal:C} incl. tax", Icon = "\uE8C7", Accent = __mainWindow.orange, Payload = line });
        }
        ShellPresentationController.RefreshShell(__mainWindow, true);
    }

    /// <summary>
    /// Goes back to the customer vehicle order detail only when the refund was opened from that
    /// screen and both the selected order and the history vehicle are still set. Otherwise it
    /// reopens the selected reprint order, or, if none is selected, the reprint search in the
    /// current mode. refundReturnScreen is not cleared here.
    /// </summary>
    internal static async Task ReturnFromRefundSelectionAsync(this MainWindow __mainWindow)
    {
        if (string.Equals(__mainWindow.refundReturnScreen, "customer-order-history-detail", StringComparison.Ordinal) && __mainWindow.selectedReprintOrder is not null && __mainWindow.customerVehicleHistoryVehicle is not null)
        {
            await VehicleHistoryController.ShowCustomerVehicleOrderDetailAsync(__mainWindow, __mainWindow.selectedReprintOrder);
            return;
        }
        if (__mainWindow.selectedReprintOrder is not null) await ReprintTransactionsController.ShowReprintOrderAsync(__mainWindow, __mainWindow.selectedReprintOrder);
        else ReprintTransactionsController.ShowReprintSearch(__mainWindow, __mainWindow.reprintMode);
    }

    /// <summary>
    /// Rejects the action with a footer message on the same conditions as the refund entry points.
    /// </summary>
    internal static void ShowVoidOrderOverlay(this MainWindow __mainWindow)
    {
        if ((__mainWindow.activeOrderId ?? 0) <= 0 || !__mainWindow.activeOrderClosed || OrderHistoryPresentation.IsVoidedOrderStatus(__mainWindow.selectedReprintOrder?.Status))
        {
            __mainWindow.FooterRight = OrderHistoryPresentation.IsVoidedOrderStatus(__mainWindow.selectedReprintOrder?.Status) ? "This transaction is already voided." : "Void is only available for closed orders.";
            return;
        }
        // The selected refund line is cleared so that an earlier item refund cannot carry into a
        // void. The amount, PIN and reason are emptied on every open, so no earlier entry remains.
        // The tax text shows the full order tax, because a void covers the whole sale.
        __mainWindow.selectedRefundLine = null; __mainWindow.orderAdjustmentMode = "void"; __mainWindow.OrderAdjustmentTitle = "Void Order"; __mainWindow.OrderAdjustmentSubtitle = "Same-day only. This cancels the order without deleting the invoice history."; __mainWindow.OrderAdjustmentOriginalPaymentText = __mainWindow.CurrentAdjustmentOriginalPayment(); __mainWindow.OrderAdjustmentPaymentMethodText = "Original tender · " + __mainWindow.OrderAdjustmentOriginalPaymentText; __mainWindow.OrderAdjustmentTaxText = $"Includes {__mainWindow.orderTaxAmount:C} tax from the original sale."; __mainWindow.OrderAdjustmentAmountText = ""; __mainWindow.OrderAdjustmentPinText = ""; __mainWindow.OrderAdjustmentReasonText = ""; __mainWindow.OrderAdjustmentSubmitText = "Void Order"; __mainWindow.showOrderAdjustment = true; InvoiceMutationsController.RefreshOrderAdjustmentBindings(__mainWindow);
        __mainWindow.FocusOpenedOverlay(__mainWindow.OrderAdjustmentOverlayRoot);
    }

    /// <summary>
    /// A null line means a custom amount, and the amount box starts empty. A given line means an
    /// item refund, and the box is pre-filled with the line's remaining tax-inclusive total, for
    /// example 12.5 shown as "12.50".
    /// </summary>
    internal static void ShowRefundOverlay(this MainWindow __mainWindow, InvoiceLine? line = null)
    {
        if ((__mainWindow.activeOrderId ?? 0) <= 0 || !__mainWindow.activeOrderClosed || OrderHistoryPresentation.IsVoidedOrderStatus(__mainWindow.selectedReprintOrder?.Status))
        {
            __mainWindow.FooterRight = OrderHistoryPresentation.IsVoidedOrderStatus(__mainWindow.selectedReprintOrder?.Status) ? "Voided transactions cannot be refunded again." : "Refund is only available for closed orders.";
            return;
        }
        __mainWindow.selectedRefundLine = line; __mainWindow.orderAdjustmentMode = "refund";
        // Pre-fill with what THIS invoice can still be refunded, tax included —
        // not the original sale total, so two partial refunds can't overshoot.
        var quote = line is null ? null : __mainWindow.RefundLineBreakdown(line);
        // The `quote!` is reached only on the branch where line is non-null, and that is exactly
        // when quote was computed.
        __mainWindow.OrderAdjustmentTitle = line is null ? "Refund Custom Amount" : "Refund Item"; __mainWindow.OrderAdjustmentSubtitle = line is null ? "Enter the gross refund amount. Tax is allocated from the original sale." : $"{line.Name} · refundable tax-inclusive total {quote!.RemainingTotal:C}"; __mainWindow.OrderAdjustmentAmountText = quote?.RemainingTotal.ToString("0.00") ?? ""; __mainWindow.OrderAdjustmentOriginalPaymentText = __mainWindow.CurrentAdjustmentOriginalPayment(); __mainWindow.OrderAdjustmentPaymentMethodText = "Original tender · " + __mainWindow.OrderAdjustmentOriginalPaymentText; __mainWindow.OrderAdjustmentTaxText = quote is null ? "The exact included tax will be calculated from the remaining original tax." : $"Includes up to {quote.RemainingTax:C} remaining tax."; __mainWindow.OrderAdjustmentPinText = ""; __mainWindow.OrderAdjustmentReasonText = ""; __mainWindow.OrderAdjustmentSubmitText = "Record Refund"; __mainWindow.showOrderAdjustment = true; InvoiceMutationsController.RefreshOrderAdjustmentBindings(__mainWindow);
        __mainWindow.FocusOpenedOverlay(__mainWindow.OrderAdjustmentOverlayRoot);
    }

    /// <summary>
    /// Passes all invoice lines, together with the order-level discount and tax, into
    /// OrderWorkflowMath.RefundLine. The whole invoice is passed, not just the one line.
    /// </summary>
    internal static RefundLineBreakdown RefundLineBreakdown(this MainWindow __mainWindow, InvoiceLine line) =>
        OrderWorkflowMath.RefundLine(
            __mainWindow.InvoiceLines,
            line,
            __mainWindow.orderDiscountAmount,
            __mainWindow.orderTaxAmount);

    /// <summary>
    /// Passes candidates to FirstNonBlank in priority order, with "Not recorded" as the last
    /// fallback.
    /// </summary>
    internal static string CurrentAdjustmentOriginalPayment(this MainWindow __mainWindow)
    {
        // On the customer history detail screen, the vehicle history payment method comes ahead of
        // the selected order's method.
        if (__mainWindow.currentScreen == "customer-order-history-detail")
        {
            return MainWindow.FirstNonBlank(__mainWindow.vehicleOrderHistoryPaymentMethod, __mainWindow.selectedReprintOrder?.PaymentMethod, "Not recorded");
        }
        // Everywhere else, the order of preference is the selected reprint order, then the last
        // payment result, then the payment text on screen.
        return MainWindow.FirstNonBlank(__mainWindow.selectedReprintOrder?.PaymentMethod, __mainWindow.lastPaymentResult?.PaymentMethod, __mainWindow.PaymentMethodText, "Not recorded");
    }

    internal static void ShowAddCustomer(this MainWindow __mainWindow)
    {
        // A null id and a cleared review flag make SaveCustomerAsync take the create path. The
        // pending id is cleared too, so a refused save leaves Add Vehicle no earlier customer.
        __mainWindow.editingCustomerId = null; __mainWindow.customerEditReturnToVehicles = false; __mainWindow.pendingCustomerId = null;
        // The subtitle changes when the customer is being chosen for a work order, because in that
        // case the new customer is attached to a vehicle that is already selected.
        __mainWindow.currentScreen = "customer-add"; __mainWindow.HeaderTitle = "Add Customer"; __mainWindow.ScreenTitle = "Customer information"; __mainWindow.ScreenSubtitle = CustomerFleetController.IsCustomerSelectionForWorkOrder(__mainWindow) ? "This customer will be attached to the selected vehicle." : "Enter the minimum customer details, then add the vehicle.";
        // The state starts at DefaultStateCode rather than blank, while every other field is
        // cleared.
        __mainWindow.CustomerFirstName = ""; __mainWindow.CustomerLastName = ""; __mainWindow.CustomerPhone = ""; __mainWindow.CustomerEmail = ""; __mainWindow.CustomerAddress = ""; __mainWindow.CustomerCity = ""; __mainWindow.CustomerState = __mainWindow.DefaultStateCode; __mainWindow.CustomerPostalCode = ""; __mainWindow.CustomerAutoEmailReceipt = false;
        __mainWindow.PrimaryButtonText = "Save"; __mainWindow.showInput = false; __mainWindow.showInvoice = false; __mainWindow.CardColumns = 2; __mainWindow.Cards.Clear(); ShellPresentationController.RefreshShell(__mainWindow, true);
    }

    /// <summary>
    /// Sets a positive editing id with the review flag off, so SaveCustomerAsync routes the save to
    /// SaveEditedCustomerAsync.
    /// </summary>
    internal static void ShowEditCustomer(this MainWindow __mainWindow, CustomerSummary customer)
    {
        __mainWindow.editingCustomerId = customer.Id; __mainWindow.customerEditReturnToVehicles = false;
        __mainWindow.currentScreen = "customer-add"; __mainWindow.HeaderTitle = "Edit Customer"; __mainWindow.ScreenTitle = "Update customer"; __mainWindow.ScreenSubtitle = "Save changes, then confirm the customer again.";
        // Each structured field falls back to a parsed value when it is blank. First and last name
        // come from DisplayName. Phone comes from part 0 of Contact, and email from part 1. A
        // blank state falls back to DefaultStateCode.
        __mainWindow.CustomerFirstName = string.IsNullOrWhiteSpace(customer.FirstName) ? ProductNavigationPolicy.ExtractFirstName(customer.DisplayName) : customer.FirstName; __mainWindow.CustomerLastName = string.IsNullOrWhiteSpace(customer.LastName) ? ProductNavigationPolicy.ExtractLastName(customer.DisplayName) : customer.LastName; __mainWindow.CustomerPhone = string.IsNullOrWhiteSpace(customer.Phone) ? ProductNavigationPolicy.ContactPart(customer.Contact, 0) : customer.Phone; __mainWindow.CustomerEmail = string.IsNullOrWhiteSpace(customer.Email) ? ProductNavigationPolicy.ContactPart(customer.Contact, 1) : customer.Email; __mainWindow.CustomerAddress = customer.Address; __mainWindow.CustomerCity = customer.City; __mainWindow.CustomerState = string.IsNullOrWhiteSpace(customer.State) ? __mainWindow.DefaultStateCode : customer.State; __mainWindow.CustomerPostalCode = customer.PostalCode; __mainWindow.CustomerAutoEmailReceipt = customer.AutoEmailReceipt;
        __mainWindow.PrimaryButtonText = "Save"; __mainWindow.showInput = false; __mainWindow.showInvoice = false; __mainWindow.CardColumns = 2; __mainWindow.Cards.Clear(); ShellPresentationController.RefreshShell(__mainWindow, true);
    }

    /// <summary>
    /// The customer is uppercased before any field is loaded. Setting editingCustomerId together
    /// with the review flag routes Save to SaveCustomerReviewAndContinueAsync. pendingCustomerId is
    /// set so that a later Add Vehicle attaches to this customer.
    /// </summary>
    internal static void ShowCustomerReview(this MainWindow __mainWindow, CustomerSummary customer)
    {
        customer = OrderInputPolicy.UppercaseCustomer(customer);
        __mainWindow.editingCustomerId = customer.Id;
        __mainWindow.customerEditReturnToVehicles = true;
        __mainWindow.pendingCustomerId = customer.Id;
        __mainWindow.selectedCustomer = customer;
        CustomerFleetController.LoadCustomerFields(__mainWindow, customer);

        __mainWindow.currentScreen = "customer-review";
        __mainWindow.HeaderTitle = "Customers";
        __mainWindow.ScreenTitle = "Confirm customer";
        __mainWindow.ScreenSubtitle = "Update customer details if needed, then press Next to view saved vehicles.";
        __mainWindow.PrimaryButtonText = "Next";
        __mainWindow.showInput = false;
        __mainWindow.showInvoice = false;
        __mainWindow.CardColumns = 2;
        __mainWindow.Cards.Clear();
        ShellPresentationController.RefreshShell(__mainWindow, true);
    }



    /// <summary>
    /// The phone check runs before any save path, so an incomplete phone number blocks create, edit
    /// and review saves alike.
    /// </summary>
    internal static async Task SaveCustomerAsync(this MainWindow __mainWindow)
    {
        if (!PhoneNumberInputPolicy.IsCompleteOrEmpty(__mainWindow.CustomerPhone))
        {
            __mainWindow.SetCustomerPhoneInvalid(true);
            __mainWindow.FooterRight = "Enter a complete 10-digit phone number, or leave it blank.";
            return;
        }

        // Review has to be tested before plain edit, because both have a positive id. With id 42
        // and the flag set, the save goes to review. With id 42 and no flag, it goes to edit. With
        // a null id, the lifted comparison is false and the save goes to create.
        if (__mainWindow.editingCustomerId > 0 && __mainWindow.customerEditReturnToVehicles)
        {
            await __mainWindow.SaveCustomerReviewAndContinueAsync();
            return;
        }
        if (__mainWindow.editingCustomerId > 0)
        {
            await __mainWindow.SaveEditedCustomerAsync();
            return;
        }
        await __mainWindow.SaveNewCustomerAsync();
    }

    /// <summary>
    /// Creates the customer first, and then may send a second update carrying the same fields.
    /// pendingCustomerId is assigned only inside the busy block.
    /// </summary>
    internal static async Task SaveNewCustomerAsync(this MainWindow __mainWindow)
    {
        CustomerSummary? customer = null;
        await LoginStartupController.WithBusyAsync(__mainWindow, "Saving customer", async () =>
        {
            customer = await __mainWindow.customerVehicleCoordinator.CreateCustomerAsync(__mainWindow.CustomerFirstName, __mainWindow.CustomerLastName, __mainWindow.CustomerPhone, __mainWindow.CustomerEmail, __mainWindow.CustomerAddress, __mainWindow.CustomerCity, __mainWindow.CustomerState, __mainWindow.CustomerPostalCode, __mainWindow.CustomerAutoEmailReceipt);
            // The follow-up update runs only for a positive new id when city, state or postal code
            // is non-blank. Because ShowAddCustomer pre-fills the state, this update runs whenever
            // DefaultStateCode is non-blank.
            if (customer.Id > 0 && (!string.IsNullOrWhiteSpace(__mainWindow.CustomerCity) || !string.IsNullOrWhiteSpace(__mainWindow.CustomerState) || !string.IsNullOrWhiteSpace(__mainWindow.CustomerPostalCode)))
            {
                customer = await __mainWindow.customerVehicleCoordinator.UpdateCustomerAsync(customer.Id, __mainWindow.CustomerFirstName, __mainWindow.CustomerLastName, __mainWindow.CustomerPhone, __mainWindow.CustomerEmail, __mainWindow.CustomerAddress, __mainWindow.CustomerCity, __mainWindow.CustomerState, __mainWindow.CustomerPostalCode, __mainWindow.CustomerAutoEmailReceipt);
            }
            __mainWindow.pendingCustomerId = customer.Id;
            __mainWindow.FooterRight = customer.DisplayName + " saved";
        });

        // When the busy block did not assign a customer, the work-order branch is skipped. The
        // vehicle form still opens, and there SaveNewVehicleAndStartAsync finds no pending id and
        // sends the user back to Add Customer.
        if (CustomerFleetController.IsCustomerSelectionForWorkOrder(__mainWindow) && customer is not null)
        {
            CustomerFleetController.ShowCustomerConfirmation(__mainWindow, customer);
            return;
        }

        __mainWindow.ShowNewVehicleForm();
    }


    /// <summary>
    /// The id is captured before the busy block. editingCustomerId is then cleared whether or not
    /// the update returned a customer, so the form leaves edit mode either way.
    /// </summary>
    internal static async Task SaveEditedCustomerAsync(this MainWindow __mainWindow)
    {
        CustomerSummary? customer = null;
        int customerId = __mainWindow.editingCustomerId ?? 0;
        await LoginStartupController.WithBusyAsync(__mainWindow, "Updating customer", async () =>
        {
            customer = await __mainWindow.customerVehicleCoordinator.UpdateCustomerAsync(customerId, __mainWindow.CustomerFirstName, __mainWindow.CustomerLastName, __mainWindow.CustomerPhone, __mainWindow.CustomerEmail, __mainWindow.CustomerAddress, __mainWindow.CustomerCity, __mainWindow.CustomerState, __mainWindow.CustomerPostalCode, __mainWindow.CustomerAutoEmailReceipt);
            __mainWindow.pendingCustomerId = customer.Id;
            __mainWindow.selectedCustomer = customer;
            __mainWindow.FooterRight = customer.DisplayName + " updated";
        });
        __mainWindow.editingCustomerId = null;
        if (customer is not null) CustomerFleetController.ShowCustomerConfirmation(__mainWindow, customer);
    }

    /// <summary>
    /// Works like the edit save, but it also clears the review flag. On success it moves on to the
    /// customer's saved vehicles instead of the confirmation screen.
    /// </summary>
    internal static async Task SaveCustomerReviewAndContinueAsync(this MainWindow __mainWindow)
    {
        CustomerSummary? customer = null;
        int customerId = __mainWindow.editingCustomerId ?? 0;
        await LoginStartupController.WithBusyAsync(__mainWindow, "Updating customer", async () =>
        {
            customer = await __mainWindow.customerVehicleCoordinator.UpdateCustomerAsync(customerId, __mainWindow.CustomerFirstName, __mainWindow.CustomerLastName, __mainWindow.CustomerPhone, __mainWindow.CustomerEmail, __mainWindow.CustomerAddress, __mainWindow.CustomerCity, __mainWindow.CustomerState, __mainWindow.CustomerPostalCode, __mainWindow.CustomerAutoEmailReceipt);
            __mainWindow.pendingCustomerId = customer.Id;
            __mainWindow.selectedCustomer = customer;
            __mainWindow.FooterRight = customer.DisplayName + " updated";
        });
        __mainWindow.editingCustomerId = null;
        __mainWindow.customerEditReturnToVehicles = false;
        if (customer is not null)
        {
            await __mainWindow.ShowCustomerDetailAsync(customer);
        }
    }
    /// <summary>
    /// Clears the VIN/plate text and the odometer text and resets the state to the default. It
    /// leaves pendingCustomerId alone, so the vehicle attaches to the customer chosen earlier.
    /// </summary>
    internal static void ShowNewVehicleForm(this MainWindow __mainWindow)
    {
        __mainWindow.currentScreen = "new-vehicle"; __mainWindow.HeaderTitle = "Add Vehicle"; __mainWindow.ScreenTitle = "Vehicle lookup"; __mainWindow.ScreenSubtitle = "Enter VIN or plate. Add odometer, then the service flow starts.";
        __mainWindow.NewVehicleLookupText = ""; __mainWindow.NewVehicleOdometerText = ""; __mainWindow.VehicleStateText = __mainWindow.DefaultStateCode; __mainWindow.PrimaryButtonText = "Add Vehicle"; __mainWindow.showInput = false; __mainWindow.showInvoice = false; __mainWindow.Cards.Clear(); ShellPresentationController.RefreshShell(__mainWindow, true);
    }


    internal static async Task SaveNewVehicleAndStartAsync(this MainWindow __mainWindow)
    {
        // Without a positive pending customer id there is nobody to attach the vehicle to, so the
        // method reopens Add Customer.
        if ((__mainWindow.pendingCustomerId ?? 0) <= 0) { __mainWindow.FooterRight = "Save customer first"; __mainWindow.ShowAddCustomer(); return; }
        var odometer = OrderInputPolicy.ParseOdometerOrZero(__mainWindow.NewVehicleOdometerText);
        await LoginStartupController.WithBusyAsync(__mainWindow, "Adding vehicle", async () =>
        {
            __mainWindow.selectedVehicle = await __mainWindow.customerVehicleCoordinator.CreateVehicleAsync(__mainWindow.pendingCustomerId!.Value, __mainWindow.NewVehicleLookupText, odometer, "", __mainWindow.VehicleStateText);
            await VehicleLookupController.RememberVehicleProfileAsync(__mainWindow, __mainWindow.selectedVehicle);
            // Prefers the odometer returned on the saved vehicle over the parsed entry. It formats
            // with the invariant culture, so 45210 becomes "45210" with no group separator,
            // whatever the UI culture is.
            __mainWindow.InputText = (__mainWindow.selectedVehicle.Odometer ?? odometer).ToString(CultureInfo.InvariantCulture);
        });
        // Order creation runs after the busy block has finished, using the selected vehicle and
        // InputText that were set inside it.
        await OrderCreationController.CreateVehicleOrderAndContinueAsync(__mainWindow);
    }


    /// <summary>
    /// BeginTransition runs before any state changes. The branches are tested in a fixed order and
    /// the first one that matches wins. The order is: attach to an open one-screen order, then the
    /// open-orders lookup, then creating a pending decoded vehicle, then finishing a vehicle that
    /// was already selected. If none match, the method falls back to the search screen.
    /// </summary>
    internal static async Task UseCustomerForPendingVehicleAsync(this MainWindow __mainWindow, CustomerSummary customer)
    {
        __mainWindow.customerVehicleContextGuard.BeginTransition();
        __mainWindow.isWalkInCustomer = false;
        __mainWindow.pendingCustomerId = customer.Id;

        // The `is > 0` pattern also rejects a null order id.
        if (__mainWindow.selectingOneScreenCustomer && __mainWindow.oneScreenOrderEnabled && __mainWindow.activeOrderId is > 0)
        {
            __mainWindow.selectingOneScreenCustomer = false;
            __mainWindow.selectedCustomer = customer;

            await LoginStartupController.WithBusyAsync(__mainWindow, "Attaching customer", async () =>
            {
                // The vehicle id can be null here when no vehicle is selected yet, and only the
                // customer is attached in that case.
                await __mainWindow.customerVehicleCoordinator.AttachOrderContextAsync(__mainWindow.activeOrderId.Value, customer.Id, __mainWindow.selectedVehicle?.Id);
            });
            ServiceNavigationController.ShowServiceSelection(__mainWindow);
            return;
        }

        if (__mainWindow.customerVehicleLookupFromOpenOrders)
        {
            __mainWindow.selectedCustomer = customer;
            await __mainWindow.ShowCustomerDetailAsync(customer);
            return;
        }

        if (__mainWindow.pendingDecodedVehicle is not null)
        {
            __mainWindow.vehicleOdometerBackToCustomerConfirm = true;
            await __mainWindow.CreatePendingDecodedVehicleAndContinueAsync(customer.Id);
            return;
        }

        if (__mainWindow.pendingCustomerForSelectedVehicle && __mainWindow.selectedVehicle is not null)
        {
            __mainWindow.pendingCustomerForSelectedVehicle = false;
            __mainWindow.selectedCustomer = customer;
            __mainWindow.vehicleOdometerBackToCustomerConfirm = true;
            // A profile load is queued only for a vehicle that already has a positive id.
            if (__mainWindow.selectedVehicle.Id > 0) VehicleLookupController.QueueSelectedVehicleProfileLoad(__mainWindow, __mainWindow.selectedVehicle);
            VehicleCompletionController.ShowOdometerForSelectedVehicle(__mainWindow);
            return;
        }

        CustomerFleetController.ShowCustomerSearch(__mainWindow);
    }


    /// <summary>
    /// When nothing is pending, the method returns to customer search. A customer id of 0 together
    /// with isWalkIn creates the vehicle without an owner record.
    /// </summary>
    internal static async Task CreatePendingDecodedVehicleAndContinueAsync(this MainWindow __mainWindow, int customerId, bool isWalkIn = false)
    {
        if (__mainWindow.pendingDecodedVehicle is null)
        {
            CustomerFleetController.ShowCustomerSearch(__mainWindow);
            return;
        }

        var decoded = __mainWindow.pendingDecodedVehicle;
        // A decoded VIN is used when it looks like one. Otherwise the identifier is the first
        // non-blank of the decoded plate, the pending plate lookup and the input text.
        var vin = ProductNavigationPolicy.LooksLikeVin(decoded.Vin) ? decoded.Vin : MainWindow.FirstNonBlank(decoded.Plate, __mainWindow.pendingPlateLookup, __mainWindow.InputText);
        // The final argument is a check that stays true only while pendingDecodedVehicle is still
        // the same object that was captured here. That lets the helper detect when another lookup
        // has replaced it.
        var created = await VehicleCreationPlateAssignment.CreateWithConfirmedPlateTransferAsync(
            __mainWindow, "Saving decoded vehicle", customerId, vin, __mainWindow.workflowOdometer, decoded.Plate, __mainWindow.VehicleStateText,
            decoded, isWalkIn, false, () => ReferenceEquals(__mainWindow.pendingDecodedVehicle, decoded));
        // A null result returns before the pending decoded vehicle and plate are cleared, so that
        // state survives for another attempt.
        if (created is null) return;

        __mainWindow.selectedVehicle = created;
        await VehicleLookupController.RememberVehicleProfileAsync(__mainWindow, __mainWindow.selectedVehicle);
        __mainWindow.pendingDecodedVehicle = null;
        __mainWindow.pendingPlateLookup = "";
        __mainWindow.ClearManualVehicleSelection();
        // For a walk-in, the flag sends a later customer pick back into the selected-vehicle
        // branch of UseCustomerForPendingVehicleAsync.
        if (isWalkIn) __mainWindow.pendingCustomerForSelectedVehicle = true;

        if (__mainWindow.selectedVehicle is not null)
        {
            await VehicleSpecsController.LoadSelectedVehicleOilSpecsAsync(__mainWindow, __mainWindow.selectedVehicle.Id);
            VehicleCompletionController.ShowOdometerForSelectedVehicle(__mainWindow);
        }
    }


    /// <summary>
    /// Allowed only while a customer is being chosen for a work order. The walk-in is a placeholder
    /// with id 0, and the pending customer id is cleared so that nothing gets attached as a saved
    /// customer.
    /// </summary>
    internal static async Task UseWalkInCustomerAsync(this MainWindow __mainWindow)
    {
        if (!CustomerFleetController.IsCustomerSelectionForWorkOrder(__mainWindow))
        {
            __mainWindow.FooterRight = "Start or select a vehicle before choosing Walk-In Customer.";
            return;
        }

        __mainWindow.isWalkInCustomer = true;
        __mainWindow.pendingCustomerId = null;
        __mainWindow.selectedCustomer = new CustomerSummary(0, "Walk-In Customer", "", "Anonymous sale", "", "", "", "", "", "", "", "", "");
        __mainWindow.vehicleOdometerBackToCustomerConfirm = false;

        // A pending decoded vehicle is saved with customer id 0. When that is not the case and no
        // vehicle is selected either, the method ends with the walk-in state set but no screen
        // change.
        if (__mainWindow.pendingDecodedVehicle is not null)
        {
            await __mainWindow.CreatePendingDecodedVehicleAndContinueAsync(0, isWalkIn: true);
            return;
        }

        if (__mainWindow.selectedVehicle is not null)
        {
            __mainWindow.pendingCustomerForSelectedVehicle = true;
            VehicleCompletionController.ShowOdometerForSelectedVehicle(__mainWindow);
        }
    }


    /// <summary>
    /// The page index and the cache are reset inside the busy block. The new results replace the
    /// old ones instead of being appended, and the first page is rendered from them.
    /// </summary>
    internal static async Task SearchCustomersAsync(this MainWindow __mainWindow, string query)
    {
        await LoginStartupController.WithBusyAsync(__mainWindow, "Searching customers", async () =>
        {
            __mainWindow.customerSearchPageIndex = 0;
            __mainWindow.customerSearchPageCustomers.Clear();
            __mainWindow.customerSearchPageCustomers.AddRange(await __mainWindow.api.SearchCustomersAsync(query, __mainWindow.lifetime.Token));
            __mainWindow.RenderCustomerSearchPage();
        });
    }
    /// <summary>
    /// Page 0 holds the static cards as well as fewer results. Later pages hold results only. With
    /// 2 columns, 4 visible rows and a work-order selection, capacity is 6 and the first page shows
    /// 4 results. With 15 results there are 3 pages: index 1 skips 4 and takes 6, and index 2 skips
    /// 10 and shows the last 5.
    /// </summary>
    internal static void RenderCustomerSearchPage(this MainWindow __mainWindow)
    {
        __mainWindow.currentScreen = "customer-search"; __mainWindow.HeaderTitle = "Customers"; __mainWindow.ScreenTitle = CustomerFleetController.IsCustomerSelectionForWorkOrder(__mainWindow) ? "Select customer" : "Search customer"; __mainWindow.ScreenSubtitle = CustomerFleetController.IsCustomerSelectionForWorkOrder(__mainWindow) ? "Choose a saved customer, use Walk-In, or add a new customer." : "Search by phone, name, or email."; __mainWindow.showInput = true; __mainWindow.showInvoice = false;

        // CardColumns is set before the capacity is computed, because
        // CustomerSearchPageResultCapacity reads it.
        __mainWindow.CardColumns = 2; __mainWindow.Cards.Clear();
        var pageCapacity = CustomerSearchPageResultCapacity(__mainWindow);
        var firstPageResultCapacity = Math.Max(1, pageCapacity - CustomerSearchStaticCardCount(__mainWindow));
        var totalPages = CustomerSearchTotalPages(__mainWindow);
        // Pulls the page index back when a smaller result set leaves fewer pages. totalPages is at
        // least 1, so the index stays at 0 or above.
        if (__mainWindow.customerSearchPageIndex >= totalPages) __mainWindow.customerSearchPageIndex = totalPages - 1;
        var onFirstPage = __mainWindow.customerSearchPageIndex == 0;
        if (onFirstPage)
        {
            // Walk-In (only while starting a work order) and Add Customer
            // should not occupy every search-result page.
            if (CustomerFleetController.IsCustomerSelectionForWorkOrder(__mainWindow))
            {
                __mainWindow.Cards.Add(ProductPageController.MenuCard(__mainWindow, "customer-walk-in", "Walk-In Customer", "Continue without saving customer information.", "Anonymous", __mainWindow.slate, "\uE77B"));
            }
            __mainWindow.Cards.Add(ProductPageController.MenuCard(__mainWindow, "customer-add", "Add Customer", "Create a customer record.", "New", __mainWindow.red, "\uE710"));
        }
        var pageSkip = onFirstPage ? 0 : firstPageResultCapacity + ((__mainWindow.customerSearchPageIndex - 1) * pageCapacity);
        var pageTake = onFirstPage ? firstPageResultCapacity : pageCapacity;
        foreach (var customer in __mainWindow.customerSearchPageCustomers.Skip(pageSkip).Take(pageTake)) __mainWindow.Cards.Add(new ActionCard { Id = "customer-detail", Title = OrderInputPolicy.Uppercase(customer.DisplayName), Subtitle = customer.Contact, Meta = customer.Meta, Icon = "\uE716", Accent = __mainWindow.green, Payload = customer });
        // An empty result set shows an info card instead of pagination.
        if (__mainWindow.customerSearchPageCustomers.Count == 0) __mainWindow.Cards.Add(ProductPageController.InfoCard(__mainWindow, "customer-empty", "No matching customers", "Try another name, phone, email, VIN, or plate.", "Search", __mainWindow.orange, "\uE721"));
        else ProductPageController.AddPaginationCards(__mainWindow, "customer-page-prev", "customer-page-next", __mainWindow.customerSearchPageIndex, totalPages, "Customers", __mainWindow.blue, __mainWindow.blue);
        ShellPresentationController.RefreshShell(__mainWindow, true);
    }

    /// <summary>
    /// One visible row is held back for the pagination cards, and the result is never less than one
    /// full row. With 2 columns and 4 rows, 3 rows hold results, giving 6. With only 1 visible row,
    /// the capacity is still 2.
    /// </summary>
    internal static int CustomerSearchPageResultCapacity(this MainWindow __mainWindow)
    {
        var columns = Math.Max(1, __mainWindow.CardColumns);
        var visibleRows = EstimateVisibleCustomerRows(__mainWindow);
        var resultRows = Math.Max(1, visibleRows - 1); // reserve room for pagination; never render a partial row
        return Math.Max(columns, columns * resultRows);
    }

    /// <summary>
    /// Page 0 absorbs as many results as the first-page capacity allows, and the rest are split by
    /// full page capacity. With 15 results, a first page of 4 and a capacity of 6, that gives 1 +
    /// ceil(11 / 6) = 3. Zero results count as one page.
    /// </summary>
    internal static int CustomerSearchTotalPages(this MainWindow __mainWindow)
    {
        var pageCapacity = CustomerSearchPageResultCapacity(__mainWindow);
        var firstPageResultCapacity = Math.Max(1, pageCapacity - CustomerSearchStaticCardCount(__mainWindow));
        var remaining = Math.Max(0, __mainWindow.customerSearchPageCustomers.Count - firstPageResultCapacity);
        return __mainWindow.customerSearchPageCustomers.Count <= firstPageResultCapacity ? 1 : 1 + (int)Math.Ceiling(remaining / (double)pageCapacity);
    }

    /// <summary>
    /// The count is 2 for Walk-In plus Add Customer during work-order selection, and 1 for Add
    /// Customer alone otherwise.
    /// </summary>
    internal static int CustomerSearchStaticCardCount(this MainWindow __mainWindow)
    {
        return CustomerFleetController.IsCustomerSelectionForWorkOrder(__mainWindow) ? 2 : 1;
    }

    /// <summary>
    /// Uses ActualHeight once the window has been laid out, and the requested Height before that.
    /// Below 620 the floor is 1 row, otherwise 3, and the ceiling is always 4. An estimate of 2 at
    /// height 700 becomes 3, and an estimate of 6 becomes 4.
    /// </summary>
    internal static int EstimateVisibleCustomerRows(this MainWindow __mainWindow)
    {
        var height = __mainWindow.ActualHeight > 0 ? __mainWindow.ActualHeight : __mainWindow.Height;
        var minimumRows = height < 620 ? 1 : 3;
        return Math.Clamp(ProductPageController.EstimateVisibleCardRows(__mainWindow, 112), minimumRows, 4);
    }
    /// <summary>
    /// The customer is uppercased first. Inside the busy block, the pending and selected customer
    /// and the screen fields are set before the vehicles are fetched. Each vehicle card's meta
    /// shows either "Odometer not saved" or, for example, "Last odo 45210".
    /// </summary>
    internal static async Task ShowCustomerDetailAsync(this MainWindow __mainWindow, CustomerSummary customer)
    {
        customer = OrderInputPolicy.UppercaseCustomer(customer);
        await LoginStartupController.WithBusyAsync(__mainWindow, "Loading customer vehicles", async () =>
        {
            __mainWindow.pendingCustomerId = customer.Id;
            __mainWindow.selectedCustomer = customer;

            __mainWindow.currentScreen = "customer-detail";
            __mainWindow.HeaderTitle = customer.DisplayName;
            __mainWindow.ScreenTitle = "Saved vehicles";
            __mainWindow.ScreenSubtitle = __mainWindow.customerVehicleLookupFromOpenOrders
                ? ProductNavigationPolicy.CompactJoin(customer.Contact, "Choose this customer's vehicle. If it is not listed, use plate/VIN search below.")
                : ProductNavigationPolicy.CompactJoin(customer.Contact, "Choose a vehicle to start work or review order history.");
            __mainWindow.showInput = false;
            __mainWindow.showInvoice = false;
            __mainWindow.CardColumns = 2;
            __mainWindow.Cards.Clear();

            foreach (var vehicle in await __mainWindow.api.GetCustomerVehiclesAsync(customer.Id, __mainWindow.lifetime.Token))
            {
                __mainWindow.Cards.Add(new ActionCard
                {
                    Id = "customer-vehicle",
                    Title = vehicle.DisplayName,
                    Subtitle = vehicle.Plate + " / " + vehicle.Vin,
                    Meta = vehicle.Odometer is null ? "Odometer not saved" : $"Last odo {vehicle.Odometer.Value}",
                    Icon = "\uE804",
                    Accent = __mainWindow.green,
                    Payload = vehicle
                });
            }

            // The closing card always comes after the vehicle cards. Its wording changes when the
            // lookup started from Open Orders, where it leads to the plate/VIN search with this
            // customer kept selected.
            __mainWindow.Cards.Add(ProductPageController.MenuCard(__mainWindow, "new-vehicle-card", __mainWindow.customerVehicleLookupFromOpenOrders ? "Vehicle Not Listed — Search Plate / VIN" : "Add Vehicle / Start", __mainWindow.customerVehicleLookupFromOpenOrders ? "Use the same vehicle search as Open Orders while keeping this customer selected." : "Enter plate or VIN for this customer.", "Next", __mainWindow.red, "\uE710"));
        });
        // The shell refresh runs after the busy block rather than inside it.
        ShellPresentationController.RefreshShell(__mainWindow, true);
    }
}
