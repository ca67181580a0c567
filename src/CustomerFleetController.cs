/*
 * Runs the customer and fleet-account steps of the vehicle order workflow as extension methods on
 * MainWindow, writing screen state (currentScreen, titles, Cards, footer) and selection fields
 * such as selectedCustomer, selectedVehicle and selectedFleetAccount on the window. Asynchronous
 * loads capture a generation number or a selected id before awaiting and drop any response that no
 * longer matches, so a slow reply cannot overwrite a newer selection. Customer confirmation runs
 * in order: ShowCustomerConfirmation fills the edit fields through LoadCustomerFields, then
 * SaveCustomerConfirmationAndContinueAsync rebuilds the record and queues a background update only
 * for a saved customer whose fields changed. Fleet work runs from directory search through account
 * selection, detail, invoice paging and payment posting.
 */
using System;
using System.Linq;
using System.Threading;

namespace MelreVo;

/// <summary>
/// The class keeps no fields of its own; all state these methods share lives on the MainWindow
/// instance they extend.
/// </summary>
internal static class CustomerFleetController
{
/// <summary>
/// Rebuilds the fleet-account selection from the selected vehicle's saved link. A null vehicle or a
/// null, zero or negative FleetAccountId fails the `is &gt; 0` pattern and changes nothing. With a
/// positive id, the link is applied when nothing is selected yet, or when the vehicle has an open
/// order; an existing selection on a vehicle without an open order is kept.
/// </summary>
internal static void RestoreFleetAccountForSelectedVehicle(this MainWindow __mainWindow)
    {
        var vehicle = __mainWindow.selectedVehicle;
        if (vehicle?.FleetAccountId is > 0 &&
            (__mainWindow.selectedFleetAccount is null ||
             vehicle.OpenOrderId is > 0))
        {
            // The name candidates reach FirstNonBlank in order: fleet name, customer name, then
            // the literal "Fleet Account", and the result passes through
            // OrderInputPolicy.Uppercase. The contact is left empty and the customer id is copied
            // from the vehicle.
            __mainWindow.selectedFleetAccount = new FleetAccountSummary(
                vehicle.FleetAccountId.Value,
                OrderInputPolicy.Uppercase(MainWindow.FirstNonBlank(
                    vehicle.FleetAccountName,
                    vehicle.CustomerName,
                    "Fleet Account")),
                string.Empty,
                "FLEET ACCOUNT",
                vehicle.CustomerId);
            // Payment routing reads paymentFleetAccount, so it is set from the restored selection
            // to keep the two in step.
            __mainWindow.paymentFleetAccount = __mainWindow.selectedFleetAccount.Name;
        }
    }
    /// <summary>
    /// Prevents stale or cached list data from attaching the wrong owner.
    /// Online search is queried by saved identity (VIN or plate), not by a
    /// free-text label, and the returned row must be the exact vehicle ID.
    /// </summary>
internal static async System.Threading.Tasks.Task<VehicleSummary> LoadAuthoritativeVehicleOwnerAsync(this MainWindow __mainWindow, 
        VehicleSummary vehicle,
        long contextGeneration)
    {
        // An unsaved vehicle (id zero or negative) has nothing to verify; it is returned as given,
        // with no owner lookup, no selection change and no profile remembered.
        if (vehicle.Id <= 0)
        {
            return vehicle;
        }

        // Offline mode skips the server re-read, and the caller's vehicle stands in as the
        // authoritative row for the owner lookup below.
        var authoritativeVehicle = vehicle;
        if (!__mainWindow.api.IsOfflineMode)
        {
            // VIN is tried before plate as the search token, and a vehicle with neither is refused
            // instead of being searched by some other label.
            var token = MainWindow.FirstNonBlank(vehicle.Vin, vehicle.Plate);
            if (string.IsNullOrWhiteSpace(token))
            {
                throw new InvalidOperationException(
                    "This saved vehicle has no VIN or plate to verify. Reload the order and try again.");
            }

            // The plate state falls back to the window's state text. The search is narrowed to the
            // selected fleet account's id when one exists, leaves open-order status out and allows
            // history rows.
            var vehicles = await __mainWindow.api.SearchVehiclesAsync(
                token,
                MainWindow.FirstNonBlank(vehicle.PlateState, __mainWindow.VehicleStateText),
                __mainWindow.lifetime.Token,
                includeOpenOrderStatus: false,
                fleetAccountId: __mainWindow.selectedFleetAccount?.Id,
                allowHistory: true);
            // Only a row with exactly the saved id is accepted. A search that returns other
            // vehicles sharing the plate, or no rows, throws instead of taking the first row.
            authoritativeVehicle = vehicles.FirstOrDefault(candidate =>
                    candidate.Id == vehicle.Id)
                ?? throw new InvalidOperationException(
                    "The saved vehicle changed or is no longer available. Search again before continuing.");
        }

        // Checked after the search await: if the user picked another vehicle meanwhile, the
        // response is logged and dropped. OperationCanceledException, not
        // InvalidOperationException, marks this as a cancellation rather than a lookup failure.
        if (!__mainWindow.customerVehicleContextGuard.IsCurrent(contextGeneration))
        {
            FileLogger.Warning("Ignored stale authoritative vehicle-owner response. " +
                $"VehicleId={vehicle.Id}");
            throw new OperationCanceledException(
                "The selected vehicle changed while its owner was loading.");
        }

        CustomerSummary? owner = null;
        // The owner id comes from the re-read row, not the caller's copy, so an ownership change
        // saved on the server is the one loaded. A CustomerId of zero or less skips the request
        // and leaves owner null.
        if (authoritativeVehicle.CustomerId > 0)
        {
            owner = await __mainWindow.api.GetCustomerAsync(
                authoritativeVehicle.CustomerId,
                __mainWindow.lifetime.Token);
            // The customer request is a second await during which the selection can change, so the
            // generation is checked again before any window state is touched.
            if (!__mainWindow.customerVehicleContextGuard.IsCurrent(contextGeneration))
            {
                FileLogger.Warning("Ignored stale authoritative owner-detail response. " +
                    $"VehicleId={vehicle.Id}; CustomerId={authoritativeVehicle.CustomerId}");
                throw new OperationCanceledException(
                    "The selected vehicle changed while its owner was loading.");
            }
        }

        // With no owner, selectedCustomer and isWalkInCustomer keep their earlier values.
        if (owner is not null)
        {
            __mainWindow.selectedCustomer = owner;
            __mainWindow.isWalkInCustomer = false;
        }

        // The server row supplies identity and ownership, while the odometer comes from the
        // caller's vehicle and the drive type from the caller unless it is blank. Example: caller
        // Odometer 84210 and blank DriveType, server DriveType "AWD" gives a vehicle with 84210
        // and "AWD".
        var refreshedVehicle = authoritativeVehicle with
        {
            Odometer = vehicle.Odometer,
            DriveType = MainWindow.FirstNonBlank(vehicle.DriveType, authoritativeVehicle.DriveType)
        };
        // The merged vehicle, not the caller's, is handed to RememberVehicleProfileAsync and is
        // the one returned.
        await VehicleLookupController.RememberVehicleProfileAsync(__mainWindow, refreshedVehicle);
        return refreshedVehicle;
    }
    /// <summary>
    /// Online reads refresh the customer row first so read-only workflows show the same owner as the last save.
    /// </summary>
internal static async System.Threading.Tasks.Task ShowSavedVehicleCustomerConfirmationAsync(this MainWindow __mainWindow, 
        VehicleSummary selectedVehicle)
    {
        // The generation is captured before any await. Each exit below that would show a screen
        // first checks both this generation and that the selected vehicle id still equals this
        // vehicle's id.
        var contextGeneration = __mainWindow.customerVehicleContextGuard.Capture();
        var vehicleId = selectedVehicle.Id;
        // With a linked owner the method ends inside this branch by showing the fetched customer,
        // showing a placeholder, or doing nothing because the selection went stale; the ownerless
        // paths below are not reached.
        if (selectedVehicle.CustomerId > 0)
        {
            try
            {
                var customer = await __mainWindow.api.GetCustomerAsync(
                    selectedVehicle.CustomerId,
                    __mainWindow.lifetime.Token);
                // Both checks are needed: the generation covers context changes, and the id
                // comparison covers a different vehicle being selected within the same context.
                if (!__mainWindow.customerVehicleContextGuard.IsCurrent(contextGeneration) ||
                    __mainWindow.selectedVehicle?.Id != vehicleId)
                {
                    FileLogger.Warning("Ignored stale saved-vehicle owner response. " +
                        $"VehicleId={vehicleId}");
                    return;
                }

                // ShowCustomerConfirmation makes the fetched record selectedCustomer and clears
                // the walk-in flag.
                ShowCustomerConfirmation(__mainWindow, customer);
            }
            catch (OperationCanceledException) when (__mainWindow.lifetime.IsCancellationRequested)
            {
            }
            catch (Exception ex)
            {
                // A failure that arrives after the selection changed is dropped the same way as a
                // stale success, so no placeholder replaces the newer screen.
                if (!__mainWindow.customerVehicleContextGuard.IsCurrent(contextGeneration) ||
                    __mainWindow.selectedVehicle?.Id != vehicleId)
                {
                    FileLogger.Warning("Ignored stale saved-vehicle owner fallback. " +
                        $"VehicleId={vehicleId}");
                    return;
                }

                FileLogger.Warning(
                    "Saved vehicle owner detail could not be loaded. " +
                    $"VehicleId={selectedVehicle.Id}; CustomerId={selectedVehicle.CustomerId}; Reason={ex.Message}");

                // The placeholder name uses the vehicle's cached customer name, or "Customer #"
                // followed by the id when that is blank; id 512 with no name gives "Customer
                // #512".
                var fallbackName = string.IsNullOrWhiteSpace(selectedVehicle.CustomerName)
                    ? $"Customer #{selectedVehicle.CustomerId}"
                    : selectedVehicle.CustomerName;
                // The placeholder keeps the real customer id but has blank fields and the "Saved
                // on vehicle" caption. SaveCustomerConfirmationAndContinueAsync checks that
                // caption and queues no server update from these blank fields.
                ShowCustomerConfirmation(
                    __mainWindow,
                    new CustomerSummary(
                        selectedVehicle.CustomerId,
                        fallbackName,
                        string.Empty,
                        "Saved on vehicle",
                        string.Empty,
                        string.Empty,
                        string.Empty,
                        string.Empty,
                        string.Empty,
                        string.Empty,
                        string.Empty,
                        string.Empty,
                        string.Empty,
                        false,
                        false));
            }

            return;
        }

        // A vehicle saved without a customer link must never reuse an unrelated
        // customer summary from a previous confirmation or lookup. Remain in the
        // saved-vehicle handoff so selection/creation explicitly links exactly
        // this vehicle.
        if (!__mainWindow.customerVehicleContextGuard.IsCurrent(contextGeneration) ||
            __mainWindow.selectedVehicle?.Id != vehicleId)
        {
            // Stale prompts for an ownerless vehicle are logged and dropped, leaving whatever
            // screen is current in place.
            FileLogger.Warning("Ignored stale ownerless-vehicle customer prompt. " +
                $"VehicleId={vehicleId}");
            return;
        }

        // A remembered name without a link gives a zero-id summary carrying only that name, so the
        // confirmation subtitle asks to confirm the name or choose another customer rather than to
        // edit a record.
        if (!string.IsNullOrWhiteSpace(selectedVehicle.CustomerName))
        {
            ShowCustomerConfirmation(
                __mainWindow,
                new CustomerSummary(
                    0,
                    selectedVehicle.CustomerName,
                    string.Empty,
                    "Saved on vehicle",
                    string.Empty,
                    string.Empty,
                    string.Empty,
                    string.Empty,
                    string.Empty,
                    string.Empty,
                    string.Empty,
                    string.Empty,
                    string.Empty,
                    false,
                    false));
            return;
        }

        // With neither a link nor a name, the flow goes straight to customer search.
        ShowCustomerSearch(__mainWindow);
    }
/// <summary>
/// Resets the customer search screen: clears the input text, the page index, the cached page of
/// customers and every card, then adds the action cards and refreshes the shell.
/// </summary>
internal static void ShowCustomerSearch(this MainWindow __mainWindow)
    {
        __mainWindow.currentScreen = "customer-search";
        __mainWindow.HeaderTitle = "Customers";
        // Title and subtitle differ between choosing a customer for an order and browsing the
        // directory.
        __mainWindow.ScreenTitle = IsCustomerSelectionForWorkOrder(__mainWindow)
            ? "Select customer"
            : "Search customer";
        __mainWindow.ScreenSubtitle = IsCustomerSelectionForWorkOrder(__mainWindow)
            ? "Choose a saved customer, use Walk-In, or add a new customer."
            : "Search by phone, name, or email.";
        __mainWindow.InputText = "";
        __mainWindow.PrimaryButtonText = "Search";
        __mainWindow.showInput = true;
        __mainWindow.showInvoice = false;
        __mainWindow.CardColumns = 2;
        __mainWindow.customerSearchPageIndex = 0;
        __mainWindow.customerSearchPageCustomers.Clear();
        __mainWindow.Cards.Clear();
        // The walk-in card appears only while a customer is being chosen for an order; the
        // add-customer card is added on both paths, after the walk-in card when that is present.
        if (IsCustomerSelectionForWorkOrder(__mainWindow))
        {
            __mainWindow.Cards.Add(ProductPageController.MenuCard(
                __mainWindow,
                "customer-walk-in",
                "Walk-In Customer",
                "Continue without saving customer information.",
                "Anonymous",
                __mainWindow.slate,
                "\uE77B"));
        }

        __mainWindow.Cards.Add(ProductPageController.MenuCard(
            __mainWindow,
            "customer-add",
            "Add Customer",
            "Create a customer record.",
            "New",
            __mainWindow.red,
            "\uE710"));
        ShellPresentationController.RefreshShell(__mainWindow);
    }
/// <summary>
/// True when any of three order contexts is active: a lookup started from open orders, a decoded
/// vehicle still waiting to be created, or a saved vehicle still waiting for a customer. Customer
/// search, the fleet add form and fleet selection all branch on this.
/// </summary>
internal static bool IsCustomerSelectionForWorkOrder(this MainWindow __mainWindow) =>
        __mainWindow.customerVehicleLookupFromOpenOrders ||
        __mainWindow.pendingDecodedVehicle is not null ||
        __mainWindow.pendingCustomerForSelectedVehicle;
internal static void ShowCustomerConfirmation(this MainWindow __mainWindow, CustomerSummary customer)
    {
        // The record is normalized by UppercaseCustomer before it becomes selectedCustomer, so the
        // stored selection and the edit fields are filled from the same normalized copy.
        customer = OrderInputPolicy.UppercaseCustomer(customer);
        __mainWindow.isWalkInCustomer = false;
        __mainWindow.selectedCustomer = customer;
        LoadCustomerFields(__mainWindow, customer);
        __mainWindow.currentScreen = "customer-confirm";
        __mainWindow.HeaderTitle = "Confirm Customer";
        __mainWindow.ScreenTitle = "Confirm customer";
        // An id above zero is a saved record the user can edit; a zero id is a name-only
        // placeholder that can only be confirmed or replaced.
        __mainWindow.ScreenSubtitle = customer.Id > 0
            ? "Edit anything that changed, then press Next."
            : "Confirm this customer name or choose a different customer.";
        __mainWindow.showInput = false;
        __mainWindow.showInvoice = false;
        // Three columns hold the three action cards added below: continue, change and new
        // customer.
        __mainWindow.CardColumns = 3;
        __mainWindow.Cards.Clear();
        __mainWindow.Cards.Add(ProductPageController.MenuCard(
            __mainWindow,
            "customer-confirm-use",
            "Next",
            "Save and continue.",
            "",
            __mainWindow.green,
            "\uE73E"));
        __mainWindow.Cards.Add(ProductPageController.MenuCard(
            __mainWindow,
            "customer-confirm-change",
            "Change Customer",
            "Search or choose another.",
            "",
            __mainWindow.orange,
            "\uE716"));
        __mainWindow.Cards.Add(ProductPageController.MenuCard(
            __mainWindow,
            "customer-add",
            "New Customer",
            "Create a different customer.",
            "",
            __mainWindow.red,
            "\uE710"));
        ShellPresentationController.RefreshShell(__mainWindow);
    }
/// <summary>
/// Fills the edit fields, preferring each structured value and falling back to combined fields:
/// first and last names from DisplayName, phone and email from Contact parts 0 and 1, and a blank
/// state from DefaultStateCode. Example: blank FirstName with DisplayName "JANE DOE" shows the
/// first name that ExtractFirstName takes from "JANE DOE".
/// </summary>
internal static void LoadCustomerFields(this MainWindow __mainWindow, CustomerSummary customer)
    {
        var firstName = CustomerFieldPresentation.EditableValue(customer.FirstName);
        var lastName = CustomerFieldPresentation.EditableValue(customer.LastName);
        var phone = CustomerFieldPresentation.EditableValue(customer.Phone);
        var email = CustomerFieldPresentation.EditableValue(customer.Email);
        var state = CustomerFieldPresentation.EditableValue(customer.State);

        __mainWindow.CustomerFirstName = firstName.Length == 0
            ? ProductNavigationPolicy.ExtractFirstName(CustomerFieldPresentation.EditableValue(customer.DisplayName))
            : firstName;
        __mainWindow.CustomerLastName = lastName.Length == 0
            ? ProductNavigationPolicy.ExtractLastName(CustomerFieldPresentation.EditableValue(customer.DisplayName))
            : lastName;
        __mainWindow.CustomerPhone = phone.Length == 0
            ? ProductNavigationPolicy.ContactPart(customer.Contact, 0)
            : phone;
        __mainWindow.CustomerEmail = email.Length == 0
            ? ProductNavigationPolicy.ContactPart(customer.Contact, 1)
            : email;
        // Address, city and postal code have no fallback and show the edited form of the stored
        // value directly.
        __mainWindow.CustomerAddress = CustomerFieldPresentation.EditableValue(customer.Address);
        __mainWindow.CustomerCity = CustomerFieldPresentation.EditableValue(customer.City);
        __mainWindow.CustomerState = state.Length == 0
            ? __mainWindow.DefaultStateCode
            : state;
        __mainWindow.CustomerPostalCode = CustomerFieldPresentation.EditableValue(customer.PostalCode);
        // The receipt flag is copied as is; CustomerConfirmationChanged later compares the field
        // with this same record value.
        __mainWindow.CustomerAutoEmailReceipt = customer.AutoEmailReceipt;
    }
internal static async System.Threading.Tasks.Task SaveCustomerConfirmationAndContinueAsync(this MainWindow __mainWindow)
    {
        // Without a selected customer the method returns before validation, saving or continuing.
        if (__mainWindow.selectedCustomer is null)
        {
            return;
        }

        // The phone must be complete or empty. An invalid phone marks the field, explains why in
        // the footer and focuses the phone input, with selectedCustomer left unchanged.
        if (!PhoneNumberInputPolicy.IsCompleteOrEmpty(__mainWindow.CustomerPhone))
        {
            __mainWindow.SetCustomerPhoneInvalid(true);
            __mainWindow.FooterRight = "Enter a complete 10-digit phone number, or leave it blank.";
            __mainWindow.CustomerConfirmationHost?.FocusPhoneInput();
            return;
        }

        // original is kept before selectedCustomer is replaced, because both the caption test and
        // CustomerConfirmationChanged compare against the record as it was loaded.
        var original = __mainWindow.selectedCustomer;
        var updated = BuildCustomerFromConfirmation(__mainWindow, original);
        __mainWindow.selectedCustomer = updated;

        // Only saved customers (ID above zero) with real edits queue a server update; new,
        // ownerless or not-yet-loaded placeholder customers continue without one. The placeholder
        // shown when the owner detail could not be loaded carries blank fields and the
        // "Saved on vehicle" caption, which every copy of it keeps.
        if (original.Id > 0 &&
            original.Meta != "Saved on vehicle" &&
            CustomerConfirmationChanged(__mainWindow, original))
        {
            // The update runs in the background; this method does not wait for it before
            // continuing.
            QueueCustomerConfirmationUpdate(__mainWindow, updated);
            __mainWindow.FooterRight = $"{updated.DisplayName} update queued";
        }

        // Continues the order flow with the edited record whether or not an update was queued,
        // typically before any background save has finished.
        await AdjustmentsCustomersController.UseCustomerForPendingVehicleAsync(__mainWindow, updated);
    }
/// <summary>
/// Builds the edited record from the form. Each field is trimmed; a blank state becomes
/// DefaultStateCode, otherwise it is uppercased. DisplayName joins the non-blank first and last
/// names with one space and keeps the original display name when both are blank. Example: first
/// "ANA", last "" gives "ANA".
/// </summary>
internal static CustomerSummary BuildCustomerFromConfirmation(this MainWindow __mainWindow, CustomerSummary original)
    {
        var firstName = __mainWindow.CustomerFirstName.Trim();
        var lastName = __mainWindow.CustomerLastName.Trim();
        var phone = __mainWindow.CustomerPhone.Trim();
        var email = __mainWindow.CustomerEmail.Trim();
        var address = __mainWindow.CustomerAddress.Trim();
        var city = __mainWindow.CustomerCity.Trim();
        var state = string.IsNullOrWhiteSpace(__mainWindow.CustomerState)
            ? __mainWindow.DefaultStateCode
            : __mainWindow.CustomerState.Trim().ToUpperInvariant();
        var postal = __mainWindow.CustomerPostalCode.Trim();
        var displayName = string.Join(
            " ",
            new[] { firstName, lastName }.Where(value => !string.IsNullOrWhiteSpace(value)));
        if (string.IsNullOrWhiteSpace(displayName))
        {
            displayName = original.DisplayName;
        }

        // Contact is rebuilt from the edited phone and email through CompactJoin, so it matches
        // the separate fields.
        var contact = ProductNavigationPolicy.CompactJoin(phone, email);
        // The with expression copies every property not listed, such as the id and the Meta
        // caption, from the original record.
        return original with
        {
            DisplayName = displayName,
            Contact = contact,
            FirstName = firstName,
            LastName = lastName,
            Phone = phone,
            Email = email,
            Address = address,
            City = city,
            State = state,
            PostalCode = postal,
            AutoEmailReceipt = __mainWindow.CustomerAutoEmailReceipt
        };
    }
/// <summary>
/// Fire-and-forget on the thread pool: the task is discarded and runs with CancellationToken.None,
/// so closing the window's lifetime does not cancel it. It sends the snapshot passed in, not later
/// edits.
/// </summary>
internal static void QueueCustomerConfirmationUpdate(this MainWindow __mainWindow, CustomerSummary customer)
    {
        _ = System.Threading.Tasks.Task.Run(async () =>
        {
            try
            {
                await __mainWindow.customerVehicleCoordinator.UpdateCustomerAsync(
                    customer.Id,
                    customer.FirstName,
                    customer.LastName,
                    customer.Phone,
                    customer.Email,
                    customer.Address,
                    customer.City,
                    customer.State,
                    customer.PostalCode,
                    customer.AutoEmailReceipt,
                    CancellationToken.None);
                // The body runs off the UI thread, so footer and shell updates are marshalled back
                // through the Dispatcher.
                await __mainWindow.Dispatcher.InvokeAsync(() =>
                {
                    __mainWindow.FooterRight = $"{customer.DisplayName} saved";
                    ShellPresentationController.RefreshShell(__mainWindow);
                });
            }
            catch (Exception ex)
            {
                // Every exception, including a rejected update, is logged, and the footer shows
                // the will-sync-when-online message; nothing is rethrown because no caller awaits
                // this task.
                FileLogger.Warning($"Customer update queued/skipped. CustomerId={customer.Id}; Reason={ex.Message}");
                await __mainWindow.Dispatcher.InvokeAsync(() =>
                {
                    __mainWindow.FooterRight = "Customer update will sync when online.";
                    ShellPresentationController.RefreshShell(__mainWindow);
                });
            }
        });
    }
/// <summary>
/// Compares each edit field with the value the record would show, using the same fallbacks as
/// LoadCustomerFields: names from DisplayName, phone and email from Contact parts, state from
/// DefaultStateCode. Values are trimmed and compared ordinally; only state is compared after
/// uppercasing both sides. Example: blank record State, DefaultStateCode "TX" and field "tx" count
/// as unchanged.
/// </summary>
internal static bool CustomerConfirmationChanged(this MainWindow __mainWindow, CustomerSummary customer) =>
        !string.Equals(TrimConfirm(__mainWindow.CustomerFirstName), TrimConfirm(string.IsNullOrWhiteSpace(customer.FirstName) ? ProductNavigationPolicy.ExtractFirstName(customer.DisplayName) : customer.FirstName), StringComparison.Ordinal) ||
        !string.Equals(TrimConfirm(__mainWindow.CustomerLastName), TrimConfirm(string.IsNullOrWhiteSpace(customer.LastName) ? ProductNavigationPolicy.ExtractLastName(customer.DisplayName) : customer.LastName), StringComparison.Ordinal) ||
        !string.Equals(TrimConfirm(__mainWindow.CustomerPhone), TrimConfirm(string.IsNullOrWhiteSpace(customer.Phone) ? ProductNavigationPolicy.ContactPart(customer.Contact, 0) : customer.Phone), StringComparison.Ordinal) ||
        !string.Equals(TrimConfirm(__mainWindow.CustomerEmail), TrimConfirm(string.IsNullOrWhiteSpace(customer.Email) ? ProductNavigationPolicy.ContactPart(customer.Contact, 1) : customer.Email), StringComparison.Ordinal) ||
        !string.Equals(TrimConfirm(__mainWindow.CustomerAddress), TrimConfirm(customer.Address), StringComparison.Ordinal) ||
        !string.Equals(TrimConfirm(__mainWindow.CustomerCity), TrimConfirm(customer.City), StringComparison.Ordinal) ||
        !string.Equals(TrimConfirm(__mainWindow.CustomerState).ToUpperInvariant(), TrimConfirm(string.IsNullOrWhiteSpace(customer.State) ? __mainWindow.DefaultStateCode : customer.State).ToUpperInvariant(), StringComparison.Ordinal) ||
        !string.Equals(TrimConfirm(__mainWindow.CustomerPostalCode), TrimConfirm(customer.PostalCode), StringComparison.Ordinal) ||
        __mainWindow.CustomerAutoEmailReceipt != customer.AutoEmailReceipt;
internal static void ShowFleetSearch(this MainWindow __mainWindow)
    {
        // Entering the directory leaves payment-selection mode, so selecting an account from here
        // follows the order or detail path rather than the tender path.
        __mainWindow.selectFleetForPayment = false;
        __mainWindow.currentScreen = "fleet-search";
        __mainWindow.HeaderTitle = "Fleet Accounts";
        __mainWindow.ScreenTitle = "Find fleet account";
        __mainWindow.ScreenSubtitle = "Browse the first ten accounts, search the complete directory, or add a new fleet account.";
        __mainWindow.InputText = "";
        __mainWindow.showInput = false;
        __mainWindow.showInvoice = false;
        __mainWindow.Cards.Clear();
        // The generation is bumped before Reset, so a directory response still in flight fails the
        // generation check in LoadFleetAccountDirectoryAsync and cannot land on the fresh screen.
        Interlocked.Increment(ref __mainWindow.fleetDirectoryRequestGeneration);
        __mainWindow.FleetAccountDirectoryScreen.Reset();
        ShellPresentationController.RefreshShell(__mainWindow);
        // currentScreen is already "fleet-search" here, which LoadFleetAccountDirectoryAsync
        // requires; the first page loads without being awaited.
        _ = __mainWindow.LoadFleetAccountDirectoryAsync(reset: true);
    }
internal static async System.Threading.Tasks.Task SearchFleetAccountsAsync(this MainWindow __mainWindow, string query)
    {
        // The raw query is stored; LoadFleetAccountDirectoryAsync trims it when it starts the
        // reset search.
        __mainWindow.FleetAccountDirectoryScreen.SearchText = query;

        await __mainWindow.LoadFleetAccountDirectoryAsync(reset: true);
    }
internal static async System.Threading.Tasks.Task LoadFleetAccountDirectoryAsync(
        this MainWindow __mainWindow,
        bool reset)
    {
        // Returns when the fleet screen is not showing or a load is already running, so a call
        // made during a running load sends no request.
        if (__mainWindow.currentScreen != "fleet-search" || __mainWindow.FleetAccountDirectoryScreen.IsLoading)
        {
            return;
        }

        var workflow = __mainWindow.FleetAccountDirectoryScreen;
        // A reset starts at offset 0 with the trimmed search text; a next-page load reuses
        // AppliedQuery and continues after the accounts already shown. Example: 10 accounts loaded
        // gives a next offset of 10.
        var query = reset ? workflow.SearchText.Trim() : workflow.AppliedQuery;
        var offset = reset ? 0 : workflow.Accounts.Count;
        // Every request takes a new generation, so only the latest call to start may apply its
        // page or error.
        var generation = Interlocked.Increment(ref __mainWindow.fleetDirectoryRequestGeneration);

        if (reset)
        {
            workflow.BeginSearch(query);
        }
        else
        {
            workflow.BeginMore();
        }

        try
        {
            var page = await __mainWindow.api.SearchFleetAccountsPageAsync(
                query,
                offset,
                FleetAccountDirectoryWorkflow.PageSize,
                __mainWindow.lifetime.Token);

            // The response is dropped when a newer request started or the user left the fleet
            // screen meanwhile.
            if (generation != __mainWindow.fleetDirectoryRequestGeneration ||
                __mainWindow.currentScreen != "fleet-search")
            {
                return;
            }

            // Reset pages replace the list and next pages append to it.
            workflow.Complete(page, append: !reset);
        }
        catch (OperationCanceledException) when (__mainWindow.lifetime.IsCancellationRequested)
        {
        }
        catch (Exception ex)
        {
            // Errors from superseded requests, or arriving after leaving the screen, are dropped
            // too; only the current request reports its message to the workflow and footer.
            if (generation != __mainWindow.fleetDirectoryRequestGeneration ||
                __mainWindow.currentScreen != "fleet-search")
            {
                return;
            }

            workflow.Fail(ex.Message);
            __mainWindow.FooterRight = ex.Message;
        }
    }
internal static void ShowFleetAddForm(this MainWindow __mainWindow)
    {
        // Closes the search overlay and opens the one-screen fleet form in create mode, not edit
        // mode.
        __mainWindow.showFleetSearchOverlay = false;
        __mainWindow.fleetProfileEditFromAccount = false;
        // The form context is "payment" when choosing a fleet account for payment, "order" when
        // selecting for a work order, and "directory" otherwise; the payment flag wins when both
        // apply.
        __mainWindow.fleetProfileFormContext = __mainWindow.selectFleetForPayment
            ? "payment"
            : IsCustomerSelectionForWorkOrder(__mainWindow) ? "order" : "directory";
        __mainWindow.showOneScreenFleetOverlay = true;
        __mainWindow.oneScreenFleetFormMode = true;
        __mainWindow.oneScreenFleetEditMode = false;
        // A fresh form state is created each time, starting with the default state code.
        __mainWindow.OneScreenFleetForm =
            new FleetAccountFormState { State = __mainWindow.DefaultStateCode };
        __mainWindow.RefreshOneScreenFleetBindings();
        __mainWindow.FocusOneScreenModalTextBox(__mainWindow.OneScreenFleetCompanyNameBox);
    }
internal static async System.Threading.Tasks.Task SaveFleetAccountAsync(this MainWindow __mainWindow)
    {
        await __mainWindow.WithBusyAsync("Saving fleet account", async () =>
        {
            // Only the name and contact texts are taken from the window; every other profile field
            // is given a blank, false, zero or "none" value.
            var account = await __mainWindow.api.CreateFleetAccountAsync(
                new FleetAccountProfile(
                    "",
                    __mainWindow.FleetNameText,
                    "",
                    "",
                    "",
                    "",
                    "",
                    "",
                    __mainWindow.FleetContactText,
                    "",
                    "",
                    "",
                    false,
                    0,
                    0,
                    false,
                    false,
                    "",
                    "",
                    "",
                    "",
                    "",
                    "",
                    "",
                    "",
                    "",
                    false,
                    false,
                    "none",
                    0,
                    "",
                    false,
                    false,
                    false,
                    false,
                    false,
                    false,
                    false,
                    false,
                    false),
                __mainWindow.lifetime.Token);

            // The created account goes through the same selection routing as an account picked
            // from the directory.
            await __mainWindow.SelectFleetAccountAsync(account);
            // This footer is set after the selection routing, so for an account still pending sync
            // it replaces any footer that routing wrote.
            if (account.PendingSync)
            {
                __mainWindow.FooterRight = $"{account.Name} saved locally; it will sync when the connection is stable.";
            }
        });
        ShellPresentationController.RefreshShell(__mainWindow);
    }
internal static async System.Threading.Tasks.Task SelectFleetAccountAsync(this MainWindow __mainWindow, FleetAccountSummary account)
    {
        // The name is uppercased before it is stored, so every path below sees and shows the
        // normalized name.
        account = account with { Name = OrderInputPolicy.Uppercase(account.Name) };
        __mainWindow.selectedFleetAccount = account;
        // Outside payment selection, the account either links to the order's pending vehicle or
        // opens its detail, depending on IsCustomerSelectionForWorkOrder.
        if (!__mainWindow.selectFleetForPayment)
        {
            if (IsCustomerSelectionForWorkOrder(__mainWindow))
            {
                await __mainWindow.UseFleetAccountForPendingVehicleAsync(account);
            }
            else
            {
                await __mainWindow.ShowFleetAccountDetailAsync(account);
            }

            return;
        }

        // In payment mode the tender switches to Fleet Account, and paymentSelectionOrderId
        // records which order this choice belongs to.
        __mainWindow.paymentMethod = "Fleet Account";
        __mainWindow.paymentFleetAccount = account.Name;
        __mainWindow.paymentSelectionOrderId = __mainWindow.activeOrderId;
        // A tender selected before the account choice is not the same payment
        // path after a fleet account is selected. Keep all routing state in
        // lockstep so a stale terminal/offline flag cannot override the new
        // Fleet Account total and submit a second tender prompt.
        __mainWindow.selectedPaymentTerminalId = null;
        __mainWindow.selectedPaymentOfflineProcessing = false;
        __mainWindow.showFleetSearchOverlay = false;
        __mainWindow.OnPropertyChanged(nameof(MainWindow.FleetSearchOverlayVisibility));
        __mainWindow.FooterRight = $"Fleet selected: {account.Name}";
        // With invoice lines present the flow returns to the payment screen; otherwise it opens
        // the account detail. The payment flag is cleared on both paths before navigating.
        if (__mainWindow.InvoiceLines.Count > 0)
        {
            __mainWindow.selectFleetForPayment = false;
            PaymentEntryController.ShowPayment(__mainWindow, true);
            return;
        }

        __mainWindow.selectFleetForPayment = false;
        await __mainWindow.ShowFleetAccountDetailAsync(account);
    }
internal static async System.Threading.Tasks.Task UseFleetAccountForPendingVehicleAsync(this MainWindow __mainWindow, FleetAccountSummary account)
    {
        // Outside an order context the account detail is shown instead of linking anything.
        if (!__mainWindow.IsCustomerSelectionForWorkOrder())
        {
            await __mainWindow.ShowFleetAccountDetailAsync(account);
            return;
        }

        // The fleet account also becomes the selected customer, built from the account's customer
        // id, uppercased name and contact with the "FLEET ACCOUNT" caption, and payment is preset
        // to this fleet account.
        __mainWindow.selectedFleetAccount = account;
        __mainWindow.selectedCustomer = new CustomerSummary(
            account.CustomerId,
            OrderInputPolicy.Uppercase(account.Name),
            account.Contact,
            "FLEET ACCOUNT",
            string.Empty,
            string.Empty,
            string.Empty,
            string.Empty,
            string.Empty,
            string.Empty,
            string.Empty,
            string.Empty,
            string.Empty,
            false,
            false);
        // A customer id of zero or less is stored as null so no invalid customer link is pending.
        __mainWindow.pendingCustomerId = account.CustomerId > 0 ? account.CustomerId : null;
        __mainWindow.isWalkInCustomer = false;
        __mainWindow.selectFleetForPayment = false;
        __mainWindow.paymentMethod = "Fleet Account";
        __mainWindow.paymentFleetAccount = account.Name;
        __mainWindow.paymentSelectionOrderId = __mainWindow.activeOrderId;
        // A decoded vehicle can only be created under a positive customer id; without one the
        // footer explains and the method stops, with the fleet and payment selections above
        // already set.
        if (__mainWindow.pendingDecodedVehicle is not null)
        {
            if (account.CustomerId <= 0)
            {
                __mainWindow.FooterRight = "This fleet account could not be linked to a customer record.";
                return;
            }

            // The odometer step that follows is told not to lead back to customer confirmation.
            __mainWindow.vehicleOdometerBackToCustomerConfirm = false;
            await __mainWindow.CreatePendingDecodedVehicleAndContinueAsync(account.CustomerId, false);
            return;
        }

        // For an existing vehicle the pending-customer flag is cleared, its profile load is queued
        // and the flow moves on to the odometer.
        if (__mainWindow.selectedVehicle is not null)
        {
            __mainWindow.pendingCustomerForSelectedVehicle = false;
            __mainWindow.QueueSelectedVehicleProfileLoad(__mainWindow.selectedVehicle);
            __mainWindow.ShowOdometerForSelectedVehicle();
            __mainWindow.FooterRight = $"{account.Name} selected for billing.";
            return;
        }

        __mainWindow.FooterRight = "Choose a vehicle before selecting a fleet account.";
    }
internal static async System.Threading.Tasks.Task ShowFleetAccountDetailAsync(this MainWindow __mainWindow, FleetAccountSummary account)
    {
        // Accounts still pending sync or offline mode show the local snapshot without a server
        // call.
        if (account.PendingSync || __mainWindow.api.IsOfflineMode)
        {
            __mainWindow.selectedFleetAccount = account with { Name = OrderInputPolicy.Uppercase(account.Name) };
            __mainWindow.ShowLocalFleetAccountDetail(__mainWindow.selectedFleetAccount);
            return;
        }

        await __mainWindow.WithBusyAsync("Loading fleet account", async () =>
        {
            // The server detail is normalized by FleetReceivablePolicy before any window state is
            // changed.
            var detail = FleetReceivablePolicy.Normalize(await __mainWindow.api.GetFleetAccountDetailAsync(
                account.Id,
                __mainWindow.lifetime.Token));
            // Vehicle, order and batch selections from an earlier account are cleared so they
            // cannot target this account's payments.
            __mainWindow.selectedFleetAccountDetail = detail;
            __mainWindow.selectedFleetVehicleId = null;
            __mainWindow.selectedFleetOrder = null;
            __mainWindow.selectedFleetPaymentOrders = Array.Empty<OrderSummary>();
            __mainWindow.selectedFleetAccount = detail.Account with
            {
                Name = OrderInputPolicy.Uppercase(detail.Account.Name)
            };

            __mainWindow.currentScreen = "fleet-account-detail";
            __mainWindow.HeaderTitle = __mainWindow.selectedFleetAccount.Name;
            __mainWindow.ScreenTitle = __mainWindow.selectedFleetAccount.Name;
            __mainWindow.ScreenSubtitle = ProductNavigationPolicy.CompactJoin(
                "Fleet account",
                __mainWindow.selectedFleetAccount.Contact,
                $"Current balance {detail.Balance:C}");
            __mainWindow.showInput = false;
            __mainWindow.showInvoice = false;
            __mainWindow.CardColumns = 2;
            __mainWindow.Cards.Clear();
            // Deletion needs both the server's CanDelete and an admin or owner role; any other
            // role turns it off before the summary screen loads.
            detail = detail with
            {
                CanDelete = detail.CanDelete &&
                    (__mainWindow.currentUserRole is "admin" or "owner")
            };
            __mainWindow.FleetAccountSummaryScreen.Load(detail);
            // Server-paged accounts then load their first invoice page as a reset.
            if (__mainWindow.FleetAccountSummaryScreen.RequiresBackendPaging)
            {
                await __mainWindow.LoadFleetInvoicePageAsync(reset: true);
            }
        });
        ShellPresentationController.RefreshShell(__mainWindow);
    }
internal static async System.Threading.Tasks.Task<bool> DeleteSelectedFleetAccountAsync(this MainWindow __mainWindow)
    {
        var account = __mainWindow.selectedFleetAccount;
        var detail = __mainWindow.selectedFleetAccountDetail;
        // Refuses in this order: no selected account or loaded detail or not deletable, then a
        // role other than admin or owner, then offline mode.
        if (account is null ||
            detail is null ||
            !__mainWindow.FleetAccountSummaryScreen.CanDeleteAccount)
        {
            __mainWindow.FooterRight = "This fleet account is not eligible for deletion.";
            return false;
        }

        if (__mainWindow.currentUserRole is not ("admin" or "owner"))
        {
            __mainWindow.FooterRight = "Owner or administrator access is required to delete a fleet account.";
            return false;
        }

        if (__mainWindow.api.IsOfflineMode)
        {
            __mainWindow.FooterRight = "Reconnect before deleting a fleet account.";
            return false;
        }

        // result stays null unless the busy lambda assigns it; a null or not-Ok result returns
        // false with the selection left in place.
        FleetAccountDeleteResult? result = null;
        await __mainWindow.WithBusyAsync("Deleting empty fleet account", async () =>
        {
            result = await __mainWindow.api.DeleteFleetAccountAsync(account.Id, account.ClientKey, __mainWindow.lifetime.Token);
        });

        if (result is null || !result.Ok)
        {
            return false;
        }

        // All fleet selection state is cleared before returning to search, so no later screen can
        // act on the deleted account.
        __mainWindow.selectedFleetAccount = null;
        __mainWindow.selectedFleetAccountDetail = null;
        __mainWindow.selectedFleetVehicleId = null;
        __mainWindow.selectedFleetOrder = null;
        __mainWindow.selectedFleetPaymentOrders = Array.Empty<OrderSummary>();
        ShowFleetSearch(__mainWindow);
        // The server's message is written after ShowFleetSearch so it is the footer left showing.
        __mainWindow.FooterRight = result.Message;
        ShellPresentationController.RefreshShell(__mainWindow);
        return true;
    }
internal static async System.Threading.Tasks.Task LoadFleetInvoicePageAsync(this MainWindow __mainWindow, bool reset = false, bool refresh = false)
    {
        // refresh is the views' name for reset.
        reset |= refresh;
        var workflow = __mainWindow.FleetAccountSummaryScreen;
        var account = __mainWindow.selectedFleetAccount;
        // Only runs for a selected account whose summary holds authoritative detail and uses
        // server paging.
        if (account is null || !workflow.HasAuthoritativeDetail || !workflow.RequiresBackendPaging)
        {
            return;
        }

        // A reset always proceeds; a next-page call is skipped while a page is loading or when the
        // server reported no more rows.
        if (!reset && (__mainWindow.fleetInvoicePageLoading || !workflow.HasMore))
        {
            return;
        }

        // A reset increments the generation, invalidating pages already in flight; a next-page
        // load reads the current value without changing it, so any later reset supersedes it.
        // Interlocked.Read reads the long atomically.
        var generation = reset
            ? Interlocked.Increment(ref __mainWindow.fleetInvoiceRequestGeneration)
            : Interlocked.Read(ref __mainWindow.fleetInvoiceRequestGeneration);
        var accountId = account.Id;
        // Reset pages start at 0; next pages start after the rows already shown, so 25 rows gives
        // offset 25.
        var offset = reset ? 0 : workflow.Rows.Count;
        __mainWindow.fleetInvoicePageLoading = true;
        workflow.SetPageLoading(true);
        try
        {
            var page = await __mainWindow.api.GetFleetAccountOrdersPageAsync(
                accountId,
                workflow.CurrentFilter,
                offset,
                FleetAccountSummaryWorkflow.PageSize,
                workflow.AdvancedFilter,
                __mainWindow.lifetime.Token);

            // The page is applied only if no reset came after it, the same account is still
            // selected and the detail screen is still showing.
            if (generation != __mainWindow.fleetInvoiceRequestGeneration ||
                __mainWindow.selectedFleetAccount?.Id != accountId ||
                __mainWindow.currentScreen != "fleet-account-detail")
            {
                return;
            }

            workflow.ApplyServerPage(page, reset);
        }
        catch (OperationCanceledException) when (__mainWindow.lifetime.IsCancellationRequested)
        {
        }
        catch (Exception ex)
        {
            // Errors are shown only for the current request on the same account; unlike the
            // success path, this does not check the screen.
            if (generation == __mainWindow.fleetInvoiceRequestGeneration &&
                __mainWindow.selectedFleetAccount?.Id == accountId)
            {
                __mainWindow.FooterRight = $"Fleet invoices could not be loaded: {ex.Message}";
            }
        }
        finally
        {
            // Only the current generation clears the loading state; a superseded request leaves it
            // for the newer one to clear.
            if (generation == __mainWindow.fleetInvoiceRequestGeneration)
            {
                __mainWindow.fleetInvoicePageLoading = false;
                workflow.SetPageLoading(false);
            }
        }
    }
internal static void ShowFleetOrders(this MainWindow __mainWindow, bool outstandingOnly)
    {
        if (__mainWindow.selectedFleetAccountDetail is null)
        {
            return;
        }

        // Clearing the vehicle id marks these lists as account-wide rather than scoped to one
        // vehicle.
        __mainWindow.selectedFleetVehicleId = null;
        __mainWindow.currentScreen = outstandingOnly ? "fleet-outstanding" : "fleet-completed";
        __mainWindow.HeaderTitle = __mainWindow.selectedFleetAccount?.Name ?? "Fleet Account";
        __mainWindow.ScreenTitle = outstandingOnly ? "Outstanding orders" : "Completed visits";
        __mainWindow.ScreenSubtitle = outstandingOnly
            ? "Select an invoice to review it or record its payment."
            : "Select a visit to review everything completed.";
        __mainWindow.showInput = false;
        __mainWindow.showInvoice = false;
        __mainWindow.CardColumns = 2;
        __mainWindow.Cards.Clear();
        // Both lists hold only Closed orders; the outstanding list also needs a balance due above
        // SettlementTolerance, so a remainder at or below the tolerance counts as settled.
        var rows = __mainWindow.selectedFleetAccountDetail.Orders
            .Where(row => row.Status.Equals("Closed", StringComparison.OrdinalIgnoreCase) &&
                          (!outstandingOnly || row.BalanceDue > FleetReceivablePolicy.SettlementTolerance))
            .ToArray();
        __mainWindow.FleetAccountWorkspaceScreen.ShowOrders(rows, outstandingOnly);
        ShellPresentationController.RefreshShell(__mainWindow);
    }
internal static void ShowFleetVehicles(this MainWindow __mainWindow)
    {
        if (__mainWindow.selectedFleetAccountDetail is null)
        {
            return;
        }

        __mainWindow.currentScreen = "fleet-vehicles";
        __mainWindow.HeaderTitle = __mainWindow.selectedFleetAccount?.Name ?? "Fleet Account";
        __mainWindow.ScreenTitle = "Fleet vehicles";
        __mainWindow.ScreenSubtitle = "Select a vehicle to review all recorded visits and services.";
        __mainWindow.showInput = false;
        __mainWindow.showInvoice = false;
        __mainWindow.CardColumns = 2;
        __mainWindow.Cards.Clear();
        // Every order on the account, of any status, is passed to the vehicles view.
        __mainWindow.FleetAccountWorkspaceScreen.ShowVehicles(__mainWindow.selectedFleetAccountDetail.Orders);
        ShellPresentationController.RefreshShell(__mainWindow);
    }
internal static void ShowFleetVehicleVisits(this MainWindow __mainWindow, int vehicleId)
    {
        if (__mainWindow.selectedFleetAccountDetail is null)
        {
            return;
        }

        // The chosen vehicle id is kept so later screens know the visits are scoped to it.
        __mainWindow.selectedFleetVehicleId = vehicleId;
        // Only Closed orders for this vehicle count as completed visits.
        var rows = __mainWindow.selectedFleetAccountDetail.Orders
            .Where(row => row.VehicleId == vehicleId &&
                          row.Status.Equals("Closed", StringComparison.OrdinalIgnoreCase))
            .ToArray();
        __mainWindow.currentScreen = "fleet-vehicle-visits";
        __mainWindow.HeaderTitle = __mainWindow.selectedFleetAccount?.Name ?? "Fleet Account";
        // Title and subtitle take the vehicle, plate and VIN from the first visit; with no visits
        // the title falls back to "Vehicle visits", plate and VIN are blank and the count reads 0.
        __mainWindow.ScreenTitle = rows.FirstOrDefault()?.Vehicle ?? "Vehicle visits";
        __mainWindow.ScreenSubtitle = ProductNavigationPolicy.CompactJoin(
            rows.FirstOrDefault()?.Plate ?? "",
            rows.FirstOrDefault()?.Vin ?? "",
            $"{rows.Length} completed visit(s)");
        __mainWindow.showInput = false;
        __mainWindow.showInvoice = false;
        __mainWindow.CardColumns = 2;
        __mainWindow.Cards.Clear();
        __mainWindow.FleetAccountWorkspaceScreen.ShowVehicleVisits(rows);
        ShellPresentationController.RefreshShell(__mainWindow);
    }
internal static void ShowFleetOrderActions(this MainWindow __mainWindow, OrderSummary order)
    {
        // The order is normalized and stored as selectedFleetOrder, which ShowFleetAccountPayment
        // and SaveFleetAccountPaymentAsync use as the single-invoice payment target.
        order = FleetReceivablePolicy.Normalize(order);
        __mainWindow.selectedFleetOrder = order;
        __mainWindow.currentScreen = "fleet-order-actions";
        __mainWindow.HeaderTitle = order.OrderNumber;
        __mainWindow.ScreenTitle = "Fleet visit";
        __mainWindow.ScreenSubtitle = ProductNavigationPolicy.CompactJoin(
            order.Date, order.Vehicle, order.Plate, order.Total.ToString("C"));
        __mainWindow.showInput = false;
        __mainWindow.showInvoice = false;
        __mainWindow.CardColumns = 2;
        __mainWindow.Cards.Clear();
        __mainWindow.FleetAccountWorkspaceScreen.ShowOrderDetail(order);
        ShellPresentationController.RefreshShell(__mainWindow);
    }
internal static void ShowFleetActivity(this MainWindow __mainWindow)
    {
        if (__mainWindow.selectedFleetAccountDetail is null)
        {
            return;
        }

        __mainWindow.currentScreen = "fleet-activity";
        __mainWindow.HeaderTitle = __mainWindow.selectedFleetAccount?.Name ?? "Fleet Account";
        __mainWindow.ScreenTitle = "Account activity";
        __mainWindow.ScreenSubtitle = "Charges and payments, newest first.";
        __mainWindow.showInput = false;
        __mainWindow.showInvoice = false;
        __mainWindow.CardColumns = 2;
        __mainWindow.Cards.Clear();
        // Only the account's transactions list is shown; the subtitle states newest first, and the
        // rows are passed in as stored on the detail.
        __mainWindow.FleetAccountWorkspaceScreen.ShowActivity(__mainWindow.selectedFleetAccountDetail.Transactions);
        ShellPresentationController.RefreshShell(__mainWindow);
    }
internal static void ShowLocalFleetAccountDetail(this MainWindow __mainWindow, FleetAccountSummary account)
    {
        // Clearing the server detail makes the orders, vehicles and activity screens return early,
        // and deletion refuse, until a server detail is loaded.
        __mainWindow.selectedFleetAccountDetail = null;
        __mainWindow.selectedFleetPaymentOrders = Array.Empty<OrderSummary>();
        __mainWindow.currentScreen = "fleet-account-detail";
        __mainWindow.HeaderTitle = account.Name;
        __mainWindow.ScreenTitle = account.PendingSync ? "Account saved locally" : "Cached account summary";
        __mainWindow.ScreenSubtitle = account.PendingSync
            ? "This fleet account is ready to use on this workstation and will sync automatically."
            : ProductNavigationPolicy.CompactJoin(account.Contact, $"Cached balance {account.Balance:C}");
        __mainWindow.showInput = false;
        __mainWindow.showInvoice = false;
        __mainWindow.CardColumns = 2;
        __mainWindow.Cards.Clear();
        // The offline flag is passed so the summary can tell a cached snapshot from an account
        // still waiting to sync.
        __mainWindow.FleetAccountSummaryScreen.LoadLocal(account, __mainWindow.api.IsOfflineMode);
        __mainWindow.FooterRight = account.PendingSync
            ? "Fleet account saved locally and pending sync."
            : "Showing the latest encrypted local account snapshot.";
        ShellPresentationController.RefreshShell(__mainWindow);
    }
/// <summary>
/// Opens the payment overlay for the selected fleet account: a batch when invoices are selected,
/// otherwise the selected invoice or, with none, an account receipt. The last method used is
/// preselected.
/// </summary>
internal static void ShowFleetAccountPayment(this MainWindow __mainWindow)
    {
        // No selected account puts a message in the footer and opens no overlay.
        if (__mainWindow.selectedFleetAccount is null)
        {
            __mainWindow.FooterRight = "Choose a fleet account first.";
            return;
        }

        try
        {
            // A non-empty batch takes priority over selectedFleetOrder; the last method used is
            // passed as the default tender.
            if (__mainWindow.selectedFleetPaymentOrders.Count > 0)
            {
                __mainWindow.FleetPaymentScreen.BeginBatch(__mainWindow.selectedFleetAccount, __mainWindow.selectedFleetPaymentOrders, __mainWindow.fleetAccountPaymentMethod);
            }
            else
            {
                __mainWindow.FleetPaymentScreen.Begin(__mainWindow.selectedFleetAccount, __mainWindow.selectedFleetOrder, __mainWindow.fleetAccountPaymentMethod);
            }
        }
        catch (InvalidOperationException ex)
        {
            // A batch with nothing outstanding is refused and the overlay stays closed.
            __mainWindow.FooterRight = ex.Message;
            return;
        }

        // The overlay opens only after Begin or BeginBatch succeeded, and the visibility change is
        // raised for the bound view.
        __mainWindow.showFleetPaymentOverlay = true;
        __mainWindow.OnPropertyChanged(nameof(MainWindow.FleetPaymentVisibility));
    }
internal static async System.Threading.Tasks.Task SaveFleetAccountPaymentAsync(this MainWindow __mainWindow)
    {
        if (__mainWindow.selectedFleetAccount is null)
        {
            __mainWindow.FooterRight = "Choose a fleet account first.";
            return;
        }

        // A submission already in flight makes repeated presses return, so one payment cannot be
        // posted twice.
        if (__mainWindow.FleetPaymentScreen.IsSubmitting)
        {
            return;
        }

        // Validation order: a positive amount, then not above the available invoice balance, then
        // an exact match with the batch total for batch payments; the first failure sets its error
        // and stops.
        if (!__mainWindow.FleetPaymentScreen.TryGetAmount(out var amount))
        {
            __mainWindow.FleetPaymentScreen.SetError("Enter a payment amount greater than zero.");
            return;
        }

        if (__mainWindow.FleetPaymentScreen.ExceedsAvailableBalance(amount))
        {
            __mainWindow.FleetPaymentScreen.SetError("Payment cannot exceed the selected invoice balance.");
            return;
        }

        if (!__mainWindow.FleetPaymentScreen.MatchesRequiredBatchTotal(amount))
        {
            __mainWindow.FleetPaymentScreen.SetError("The batch amount must equal the full selected invoice balance.");
            return;
        }

        // The chosen method is remembered before posting, so it is preselected next time even if
        // this post fails.
        __mainWindow.fleetAccountPaymentMethod = __mainWindow.FleetPaymentScreen.SelectedMethod;
        __mainWindow.FleetPaymentScreen.IsSubmitting = true;
        try
        {
            var batchOrders = __mainWindow.selectedFleetPaymentOrders;
            // Batch payments send every selected order id; a single payment sends the selected
            // invoice's id, or null for a receipt against the account.
            var result = batchOrders.Count > 0
                ? await __mainWindow.api.AddFleetAccountBatchPaymentAsync(
                    __mainWindow.selectedFleetAccount.Id,
                    batchOrders.Select(order => order.Id).ToArray(),
                    amount,
                    __mainWindow.FleetPaymentScreen.SelectedMethod,
                    __mainWindow.FleetPaymentScreen.NormalizedReference,
                    __mainWindow.lifetime.Token)
                : await __mainWindow.api.AddFleetAccountPaymentAsync(
                    __mainWindow.selectedFleetAccount.Id,
                    amount,
                    __mainWindow.FleetPaymentScreen.SelectedMethod,
                    __mainWindow.FleetPaymentScreen.NormalizedReference,
                    __mainWindow.lifetime.Token,
                    __mainWindow.selectedFleetOrder?.Id);
            __mainWindow.FooterRight = result.Message;
            // The account's balance is updated from the server result before the detail reload.
            __mainWindow.selectedFleetAccount = __mainWindow.selectedFleetAccount with
            {
                Balance = result.Balance
            };
            __mainWindow.showFleetPaymentOverlay = false;
            __mainWindow.selectedFleetPaymentOrders = Array.Empty<OrderSummary>();
            __mainWindow.OnPropertyChanged(nameof(MainWindow.FleetPaymentVisibility));
            // Reloading the detail also clears the selected vehicle, order and batch for the next
            // payment.
            await __mainWindow.ShowFleetAccountDetailAsync(__mainWindow.selectedFleetAccount);
            // The result message is written again after the reload so it remains the footer.
            __mainWindow.FooterRight = result.Message;
            ShellPresentationController.RefreshShell(__mainWindow);
        }
        catch (OperationCanceledException) when (__mainWindow.lifetime.IsCancellationRequested)
        {
        }
        catch (Exception ex)
        {
            // On failure the overlay stays open with the error, and the batch selection is kept
            // for a retry.
            __mainWindow.FleetPaymentScreen.SetError(ex.Message);
            __mainWindow.FooterRight = "Fleet payment was not posted.";
        }
        finally
        {
            // The submitting flag is cleared on success, cancellation and failure alike.
            __mainWindow.FleetPaymentScreen.IsSubmitting = false;
        }
    }
/// <summary>
/// Null becomes an empty string, so a missing value and a blank value compare as equal in
/// CustomerConfirmationChanged.
/// </summary>
internal static string TrimConfirm(string? value) => (value ?? "").Trim();
}
