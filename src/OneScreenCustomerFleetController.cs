/*
 * Runs the single-screen order flow's customer, fleet-account and saved-vehicle modals as
 * extension methods on the main window, whose fields hold all shared state: overlay and mode
 * flags, the current customer, fleet account, payment fields and vehicle-list paging. Choosing or
 * saving a customer or fleet account snapshots the prior context, writes the new one, and asks the
 * window to apply it; when that fails, the snapshot is restored. A successful choice closes its
 * modal and returns to service selection. Unless the order kept its vehicle, it may then open the
 * customer's saved-vehicle picker or the vehicle finder. The picker loads ten-row pages by asking
 * for eleven rows, and its debounced search and View More requests share one cancellation source,
 * so only the newest request updates the list and the loading flag.
 */
using System.Globalization;
using System.Text.RegularExpressions;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Threading;
using static MelreVo.PaymentInvoiceAuthorityController;

namespace MelreVo;

internal static class OneScreenCustomerFleetController
{
    /// <summary>
    /// Rows shown per page in the saved-vehicle picker. Requests ask for one more than this, so the
    /// eleventh row only signals that View More is available; it is never displayed from that
    /// request.
    /// </summary>
    private const int CustomerVehiclePageSize = 10;

    /// <summary>
    /// Walk-in mode wins over any selected customer: it returns false even when a customer or
    /// vehicle owner is set. Otherwise a selected customer, or a selected vehicle carrying a
    /// non-blank customer name, counts as customer information.
    /// </summary>
    internal static bool HasInvoiceCustomerInfo(this global::MelreVo.MainWindow __mainWindow)
    {
        if (__mainWindow.isWalkInCustomer)
        {
            return false;
        }

        return __mainWindow.selectedCustomer is not null
            || !string.IsNullOrWhiteSpace(__mainWindow.selectedVehicle?.CustomerName);
    }

    /// <summary>
    /// Opens the read-only customer info overlay only when HasInvoiceCustomerInfo finds something
    /// to show; otherwise the footer explains why and no overlay flag changes.
    /// </summary>
    internal static void ShowInvoiceCustomerInfo(this global::MelreVo.MainWindow __mainWindow)
    {
        if (!__mainWindow.HasInvoiceCustomerInfo())
        {
            __mainWindow.FooterRight = "No customer is selected for this invoice.";
            return;
        }

        __mainWindow.showCustomerInfoOverlay = true;
        ShellPresentationController.RefreshShell(__mainWindow, true);
    }

    /// <summary>
    /// Picks one of three paths. An editable order opens the customer modal, in edit mode only for
    /// a customer with a positive Id. A locked order with customer details shows the info overlay.
    /// Anything else opens the general customer search with selectingOneScreenCustomer set, so the
    /// pick is flagged as a selection for this order.
    /// </summary>
    internal static void OpenInvoiceCustomerAction(this global::MelreVo.MainWindow __mainWindow)
    {
        if (__mainWindow.CanEditOneScreenOrderContext())
        {
            __mainWindow.ShowOneScreenCustomerOverlay(__mainWindow.selectedCustomer?.Id > 0);
            return;
        }

        if (__mainWindow.HasInvoiceCustomerInfo())
        {
            __mainWindow.ShowInvoiceCustomerInfo();
            return;
        }

        __mainWindow.selectingOneScreenCustomer = true;
        __mainWindow.ShowCustomerSearch();
        __mainWindow.FooterRight = "Search or add the customer, then confirm the selection for this order.";
    }
    internal static void OpenOneScreenCustomerSearchAction(this global::MelreVo.MainWindow __mainWindow)
    {
        __mainWindow.ShowOneScreenCustomerOverlay(false);
    }

    /// <summary>
    /// A selected fleet account takes priority and opens its profile form; the edit is started
    /// without awaiting, so refresh failures are handled inside OpenOneScreenFleetEditAsync.
    /// Without one, a saved customer (Id &gt; 0) opens for editing and anything else opens straight
    /// into add mode.
    /// </summary>
    internal static void OpenOneScreenCustomerInfoAction(this global::MelreVo.MainWindow __mainWindow)
    {
        if (__mainWindow.selectedFleetAccount is not null)
        {
            _ = OpenOneScreenFleetEditAsync(__mainWindow);
            return;
        }

        var canEdit = __mainWindow.selectedCustomer?.Id > 0;
        __mainWindow.ShowOneScreenCustomerOverlay(canEdit, !canEdit);
    }

    /// <summary>
    /// Opens the fleet modal in search mode with an empty query, no selection and no results, so
    /// nothing from a previous search carries over. Does nothing when the order context cannot be
    /// edited.
    /// </summary>
    internal static void OpenOneScreenFleetSearchAction(this global::MelreVo.MainWindow __mainWindow)
    {
        if (!__mainWindow.CanEditOneScreenOrderContext())
        {
            return;
        }

        __mainWindow.showOneScreenFleetOverlay = true;
        __mainWindow.oneScreenFleetFormMode = false;
        __mainWindow.oneScreenFleetEditMode = false;
        __mainWindow.OneScreenFleetSearchText = "";
        __mainWindow.OneScreenFleetSelection = null;
        __mainWindow.OneScreenFleetResults.Clear();
        __mainWindow.RefreshOneScreenFleetBindings();
        __mainWindow.FocusOneScreenModalTextBox(__mainWindow.OneScreenFleetSearchBox);
    }

    /// <summary>
    /// Edits the fleet account already chosen for the order. A server-backed account (Id &gt; 0 and
    /// not waiting to sync) is re-read first so the form starts from current data; if that call
    /// throws, a warning is logged and the cached account is edited instead. The context "order"
    /// with fleetProfileEditFromAccount false sends a later save through the order-selection branch
    /// of OneScreenFleetSave_Click.
    /// </summary>
    internal static async Task OpenOneScreenFleetEditAsync(this global::MelreVo.MainWindow __mainWindow)
    {
        if (__mainWindow.selectedFleetAccount is null || !__mainWindow.CanEditOneScreenOrderContext())
        {
            return;
        }

        var account = __mainWindow.selectedFleetAccount;
        __mainWindow.fleetProfileEditFromAccount = false;
        __mainWindow.fleetProfileFormContext = "order";
        try
        {
            if (account.Id > 0 && !account.PendingSync)
            {
                var detail = await __mainWindow.api.GetFleetAccountDetailAsync(account.Id, __mainWindow.lifetime.Token);
                account = detail.Account;
                __mainWindow.selectedFleetAccount = account;
            }
        }
        catch (Exception ex)
        {
            FileLogger.Warning("Fleet profile refresh failed; cached profile will be edited. " + ex.Message);
        }

        __mainWindow.showOneScreenFleetOverlay = true;
        __mainWindow.oneScreenFleetFormMode = true;
        __mainWindow.oneScreenFleetEditMode = true;
        // When the account has no stored profile, a fallback profile is built from the account's
        // name and contact, with every other text field blank, flags false, amounts zero and
        // authorization mode "none".
        __mainWindow.OneScreenFleetForm = FleetFormFromProfile(account.Profile ?? new FleetAccountProfile("", account.Name, "", "", "", "", "", "", account.Contact, "", "", "", false, 0m, 0m, false, false, "", "", "", "", "", "", "", "", "", false, false, "none", 0m, "", false, false, false, false, false, false, false, false, false));
        __mainWindow.RefreshOneScreenFleetBindings();
        __mainWindow.FocusOneScreenModalTextBox(__mainWindow.OneScreenFleetCompanyNameBox);
    }

    /// <summary>
    /// Account-screen variant of the profile edit. Unlike OpenOneScreenFleetEditAsync, it does not
    /// check whether the order context is editable, and it keeps the refreshed detail in
    /// selectedFleetAccountDetail. It also marks the form as coming from the account (context
    /// "account"), so a successful save returns to the account detail view rather than reselecting
    /// the account on the order.
    /// </summary>
    internal static async Task OpenFleetAccountProfileEditAsync(this global::MelreVo.MainWindow __mainWindow)
    {
        if (__mainWindow.selectedFleetAccount is null)
        {
            __mainWindow.FooterRight = "Select a fleet account first.";
            return;
        }

        var account = __mainWindow.selectedFleetAccount;
        try
        {
            if (account.Id > 0 && !account.PendingSync)
            {
                var detail = await __mainWindow.api.GetFleetAccountDetailAsync(account.Id, __mainWindow.lifetime.Token);
                account = detail.Account;
                __mainWindow.selectedFleetAccount = account;
                __mainWindow.selectedFleetAccountDetail = detail;
            }
        }
        catch (Exception ex)
        {
            FileLogger.Warning("Fleet profile refresh failed; cached profile will be edited. " + ex.Message);
        }

        // These flags must be set before the form opens, because OneScreenFleetSave_Click reads
        // fleetProfileEditFromAccount together with the edit flag to choose its post-save branch.
        __mainWindow.fleetProfileEditFromAccount = true;
        __mainWindow.fleetProfileFormContext = "account";
        __mainWindow.showOneScreenFleetOverlay = true;
        __mainWindow.oneScreenFleetFormMode = true;
        __mainWindow.oneScreenFleetEditMode = true;
        __mainWindow.OneScreenFleetForm = FleetFormFromProfile(account.Profile ?? new FleetAccountProfile("", account.Name, "", "", "", "", "", "", account.Contact, "", "", "", false, 0m, 0m, false, false, "", "", "", "", "", "", "", "", "", false, false, "none", 0m, "", false, false, false, false, false, false, false, false, false));
        __mainWindow.RefreshOneScreenFleetBindings();
        __mainWindow.FocusOneScreenModalTextBox(__mainWindow.OneScreenFleetCompanyNameBox);
    }
    /// <summary>
    /// Closing resets the context to "order" and clears the account-origin flag, so the next
    /// opening from an order does not inherit a directory, payment or account context. Only the
    /// overlay visibility is re-notified here.
    /// </summary>
    internal static void OneScreenFleetClose_Click(this global::MelreVo.MainWindow __mainWindow, object sender, RoutedEventArgs e)
    {
        __mainWindow.showOneScreenFleetOverlay = false;
        __mainWindow.oneScreenFleetFormMode = false;
        __mainWindow.oneScreenFleetEditMode = false;
        __mainWindow.fleetProfileEditFromAccount = false;
        __mainWindow.fleetProfileFormContext = "order";
        __mainWindow.OnPropertyChanged(nameof(__mainWindow.OneScreenFleetOverlayVisibility));
    }

    /// <summary>
    /// Switches the open fleet modal into a blank add form, prefilled only with the window's
    /// default state code. Resetting the context to "order" means a save from here selects the new
    /// account for the order and opens the vehicle picker.
    /// </summary>
    internal static void OneScreenFleetShowAdd_Click(this global::MelreVo.MainWindow __mainWindow, object sender, RoutedEventArgs e)
    {
        __mainWindow.fleetProfileEditFromAccount = false;
        __mainWindow.fleetProfileFormContext = "order";
        __mainWindow.oneScreenFleetFormMode = true;
        __mainWindow.oneScreenFleetEditMode = false;
        __mainWindow.OneScreenFleetForm = new FleetAccountFormState { State = __mainWindow.DefaultStateCode };
        __mainWindow.RefreshOneScreenFleetBindings();
        __mainWindow.FocusOneScreenModalTextBox(__mainWindow.OneScreenFleetCompanyNameBox);
    }

    /// <summary>
    /// Returns to the search pane without clearing the query, results or selection, so the earlier
    /// search is still shown.
    /// </summary>
    internal static void OneScreenFleetShowSearch_Click(this global::MelreVo.MainWindow __mainWindow, object sender, RoutedEventArgs e)
    {
        __mainWindow.oneScreenFleetFormMode = false;
        __mainWindow.oneScreenFleetEditMode = false;
        __mainWindow.RefreshOneScreenFleetBindings();
        __mainWindow.FocusOneScreenModalTextBox(__mainWindow.OneScreenFleetSearchBox);
    }

    /// <summary>
    /// Runs inside WithBusyAsync with the trimmed query. The result list is replaced, not appended,
    /// and the first result (or null when empty) becomes the selection so Use can act at once.
    /// </summary>
    internal static async void OneScreenFleetSearch_Click(this global::MelreVo.MainWindow __mainWindow, object sender, RoutedEventArgs e)
    {
        await __mainWindow.WithBusyAsync("Searching fleet accounts", async () =>
        {
            var results = await __mainWindow.api.SearchFleetAccountsAsync(__mainWindow.OneScreenFleetSearchText.Trim(), __mainWindow.lifetime.Token);
            __mainWindow.OneScreenFleetResults.Clear();
            foreach (var result in results)
            {
                __mainWindow.OneScreenFleetResults.Add(result);
            }

            __mainWindow.OneScreenFleetSelection = results.FirstOrDefault();
            __mainWindow.FooterRight = results.Count == 0
                ? "No fleet account found. Add a new account below."
                : $"{results.Count} fleet account match(es).";
        });
    }

    /// <summary>
    /// Requires a highlighted result; the selection is then applied with the default of opening the
    /// vehicle picker.
    /// </summary>
    internal static async void OneScreenFleetUse_Click(this global::MelreVo.MainWindow __mainWindow, object sender, RoutedEventArgs e)
    {
        if (__mainWindow.OneScreenFleetSelection is null)
        {
            __mainWindow.FooterRight = "Select a fleet account result first.";
            return;
        }
        await __mainWindow.SelectOneScreenFleetAccountAsync(__mainWindow.OneScreenFleetSelection);
    }

    /// <summary>
    /// Validates only the company name, and only after FleetProfileFromForm has trimmed and
    /// uppercased it, so a name made of spaces is rejected here. The edit flag is read once into
    /// wasEditing, and every branch after the save uses that value.
    /// </summary>
    internal static async void OneScreenFleetSave_Click(this global::MelreVo.MainWindow __mainWindow, object sender, RoutedEventArgs e)
    {
        var profile = FleetProfileFromForm(__mainWindow.OneScreenFleetForm);
        if (string.IsNullOrWhiteSpace(profile.CompanyName))
        {
            __mainWindow.FooterRight = "Enter the fleet company name.";
            return;
        }

        var wasEditing = __mainWindow.oneScreenFleetEditMode;
        FleetAccountSummary? saved = null;
        await __mainWindow.WithBusyAsync(__mainWindow.oneScreenFleetEditMode ? "Updating fleet account" : "Adding fleet account", async () =>
        {
            // An update needs both edit mode and a selected account; if either is missing, the
            // form is saved as a new account. saved stays null unless the call returns a value,
            // and a null result skips all post-save handling below.
            saved = __mainWindow.oneScreenFleetEditMode && __mainWindow.selectedFleetAccount is not null
                ? await __mainWindow.api.UpdateFleetAccountAsync(__mainWindow.selectedFleetAccount.Id, __mainWindow.selectedFleetAccount.ClientKey, profile, __mainWindow.lifetime.Token)
                : await __mainWindow.api.CreateFleetAccountAsync(profile, __mainWindow.lifetime.Token);
        });

        if (saved is not null)
        {
            // Four outcomes. An account-screen edit stores the account and shows its detail. A
            // create from the directory does the same with a created message. A create from
            // payment hands the account to SelectFleetAccountAsync. Every other case, including
            // edits started from an order, goes through SelectOneScreenFleetAccountAsync, which
            // opens the vehicle picker only for new accounts.
            if (wasEditing && __mainWindow.fleetProfileEditFromAccount)
            {
                // The stored copy keeps the profile exactly as submitted plus an uppercased name,
                // rather than whatever profile the server summary carries.
                __mainWindow.selectedFleetAccount = saved with { Name = OrderInputPolicy.Uppercase(saved.Name), Profile = profile };
                __mainWindow.showOneScreenFleetOverlay = false;
                __mainWindow.oneScreenFleetFormMode = false;
                __mainWindow.oneScreenFleetEditMode = false;
                __mainWindow.fleetProfileEditFromAccount = false;
                __mainWindow.OnPropertyChanged(nameof(__mainWindow.OneScreenFleetOverlayVisibility));
                await __mainWindow.ShowFleetAccountDetailAsync(__mainWindow.selectedFleetAccount);
                __mainWindow.FooterRight = __mainWindow.selectedFleetAccount.Name + " profile updated.";
            }
            else if (!wasEditing && __mainWindow.fleetProfileFormContext == "directory")
            {
                __mainWindow.selectedFleetAccount = saved with { Name = OrderInputPolicy.Uppercase(saved.Name), Profile = profile };
                __mainWindow.showOneScreenFleetOverlay = false;
                __mainWindow.oneScreenFleetFormMode = false;
                __mainWindow.fleetProfileFormContext = "order";
                __mainWindow.OnPropertyChanged(nameof(__mainWindow.OneScreenFleetOverlayVisibility));
                await __mainWindow.ShowFleetAccountDetailAsync(__mainWindow.selectedFleetAccount);
                __mainWindow.FooterRight = __mainWindow.selectedFleetAccount.Name + " fleet account created.";
            }
            else if (!wasEditing && __mainWindow.fleetProfileFormContext == "payment")
            {
                __mainWindow.showOneScreenFleetOverlay = false;
                __mainWindow.oneScreenFleetFormMode = false;
                __mainWindow.fleetProfileFormContext = "order";
                __mainWindow.OnPropertyChanged(nameof(__mainWindow.OneScreenFleetOverlayVisibility));
                await __mainWindow.SelectFleetAccountAsync(saved);
            }
            else
            {
                await __mainWindow.SelectOneScreenFleetAccountAsync(saved, !wasEditing);
            }
        }
    }

    /// <summary>
    /// Makes a fleet account the order's customer and payer. It snapshots the customer, fleet
    /// account, payment fields and order summary, writes the fleet-backed values, then asks the
    /// window to apply the customer context. A false result restores every snapshot, refreshes the
    /// shell and leaves the modal open. On success it reloads totals for an active order, closes
    /// the modal and decides which vehicle step, if any, follows.
    /// </summary>
    internal static async Task SelectOneScreenFleetAccountAsync(this global::MelreVo.MainWindow __mainWindow, FleetAccountSummary account, bool openVehiclePicker = true)
    {
        // Same fallback as in the edit paths: the account name becomes the company name and the
        // account's contact fills the phone slot, so the customer built below still has a name and
        // phone.
        var profile = account.Profile ?? new FleetAccountProfile(
            "",
            account.Name,
            "",
            "",
            "",
            "",
            "",
            "",
            account.Contact,
            "",
            "",
            "",
            false,
            0m,
            0m,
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
            0m,
            "",
            false,
            false,
            false,
            false,
            false,
            false,
            false,
            false,
            false);
        var priorCustomer = __mainWindow.selectedCustomer;
        var priorFleetAccount = __mainWindow.selectedFleetAccount;
        var priorPaymentMethod = __mainWindow.paymentMethod;
        var priorPaymentFleetAccount = __mainWindow.paymentFleetAccount;
        var priorSummary = __mainWindow.activeOrderSummary;

        // The stored account gets an uppercased name and a non-null profile; the order summary
        // below is stamped with the account Id and the name as received.
        __mainWindow.selectedFleetAccount = account with { Name = OrderInputPolicy.Uppercase(account.Name), Profile = profile };
        if (__mainWindow.activeOrderSummary is not null)
        {
            __mainWindow.activeOrderSummary = __mainWindow.activeOrderSummary with
            {
                FleetAccountId = account.Id,
                FleetAccountName = account.Name
            };
        }
        // The customer record uses the linked customer Id when the account has one, else the
        // account's own Id: CustomerId 0 with account Id 42 gives customer Id 42. Phone and email
        // are compactly joined for the summary text, and a fixed "FLEET ACCOUNT" label follows it.
        __mainWindow.selectedCustomer = new CustomerSummary(
            account.CustomerId > 0 ? account.CustomerId : account.Id,
            OrderInputPolicy.Uppercase(profile.CompanyName),
            ProductNavigationPolicy.CompactJoin(profile.Phone, profile.Email),
            "FLEET ACCOUNT",
            profile.CompanyName,
            "",
            profile.Phone,
            profile.Email,
            profile.Address,
            profile.City,
            profile.State,
            profile.PostalCode);
        __mainWindow.isWalkInCustomer = false;
        // Payment switches to the fleet account before the context is applied, so these values are
        // in place during that step; a failed apply puts the prior method and account name back.
        __mainWindow.paymentMethod = "Fleet Account";
        __mainWindow.paymentFleetAccount = account.Name;
        // When the picker is wanted, the context is applied as a fresh selection; otherwise it is
        // applied while preserving the current vehicle, as after an edit. A CustomerId of zero or
        // less is passed as null in both.
        var customerResolved = openVehiclePicker
            ? await __mainWindow.ApplyCustomerContextForSelectionAsync(account.CustomerId > 0 ? account.CustomerId : null, account.Id, account.ClientKey, true, "fleet account selected")
            : await __mainWindow.ApplyCustomerContextPreservingVehicleAsync(account.CustomerId > 0 ? account.CustomerId : null, "fleet account updated", account.Id, account.ClientKey);
        if (!customerResolved)
        {
            __mainWindow.selectedCustomer = priorCustomer;
            __mainWindow.selectedFleetAccount = priorFleetAccount;
            __mainWindow.paymentMethod = priorPaymentMethod;
            __mainWindow.paymentFleetAccount = priorPaymentFleetAccount;
            __mainWindow.activeOrderSummary = priorSummary;
            ShellPresentationController.RefreshShell(__mainWindow, true);
            return;
        }
        // Totals are reloaded only when an order Id is present and non-zero.
        if (__mainWindow.activeOrderId is { } orderId && orderId != 0)
        {
            await __mainWindow.LoadOrderTotalsAsync(orderId);
        }
        __mainWindow.showOneScreenFleetOverlay = false;
        __mainWindow.oneScreenFleetFormMode = false;
        __mainWindow.oneScreenFleetEditMode = false;
        __mainWindow.OnPropertyChanged(nameof(__mainWindow.OneScreenFleetOverlayVisibility));
        __mainWindow.ShowServiceSelection();
        // Vehicle step: if applying the context kept the order's vehicle, its result message is
        // restored. An account with a linked customer opens that customer's saved-vehicle picker,
        // and an account without one goes to the vehicle finder. With the picker off, only a
        // footer is set, mentioning pending sync when it applies.
        if (__mainWindow.customerSelectionKeptVehicle)
        {
            __mainWindow.RestoreCustomerSelectionResultMessage();
        }
        else if (openVehiclePicker && account.CustomerId > 0)
        {
            await __mainWindow.LoadOneScreenCustomerVehicleChoicesAsync(account.CustomerId, account.Name, showPicker: true);
        }
        else if (openVehiclePicker)
        {
            await __mainWindow.OpenOneScreenVehicleFinderAsync();
        }
        else
        {
            __mainWindow.FooterRight = account.PendingSync ? account.Name + " selected and saved for sync." : account.Name + " selected as the fleet account.";
        }
    }

    /// <summary>
    /// Re-raises change notifications for every fleet-modal binding that depends on the mode flags
    /// and form, so callers can flip several flags and refresh once.
    /// </summary>
    internal static void RefreshOneScreenFleetBindings(this global::MelreVo.MainWindow __mainWindow)
    {
        __mainWindow.OnPropertyChanged(nameof(__mainWindow.OneScreenFleetOverlayVisibility));
        __mainWindow.OnPropertyChanged(nameof(__mainWindow.OneScreenFleetSearchVisibility));
        __mainWindow.OnPropertyChanged(nameof(__mainWindow.OneScreenFleetFormVisibility));
        __mainWindow.OnPropertyChanged(nameof(__mainWindow.OneScreenFleetModalTitle));
        __mainWindow.OnPropertyChanged(nameof(__mainWindow.OneScreenFleetFormPrimaryText));
        __mainWindow.OnPropertyChanged(nameof(__mainWindow.OneScreenFleetForm));
    }

    /// <summary>
    /// Copies a profile into editable form state. Amounts become text with two decimals in the
    /// current culture, so 12.5 shows as "12.50" where the decimal mark is a period;
    /// FleetProfileFromForm parses them back with the same culture.
    /// </summary>
    internal static FleetAccountFormState FleetFormFromProfile(FleetAccountProfile profile)
    {
        return new FleetAccountFormState
        {
            AccountNumber = profile.AccountNumber,
            CompanyName = profile.CompanyName,
            ParentAccount = profile.ParentAccount,
            Address = profile.Address,
            City = profile.City,
            State = profile.State,
            PostalCode = profile.PostalCode,
            Email = profile.Email,
            Phone = profile.Phone,
            Salesperson = profile.Salesperson,
            Trade = profile.Trade,
            StartDate = profile.StartDate,
            AutoEmailReceipt = profile.AutoEmailReceipt,
            DollarDiscount = profile.DollarDiscount.ToString("0.00", CultureInfo.CurrentCulture),
            PercentageDiscount = profile.PercentageDiscount.ToString("0.00", CultureInfo.CurrentCulture),
            NoFsSurcharge = profile.NoFsSurcharge,
            NoExtraOilFilterCharge = profile.NoExtraOilFilterCharge,
            SpecialInstructions = profile.SpecialInstructions,
            PrimaryContactName = profile.PrimaryContactName,
            PrimaryContactTitle = profile.PrimaryContactTitle,
            PrimaryContactPhone = profile.PrimaryContactPhone,
            PrimaryContactExtension = profile.PrimaryContactExtension,
            SecondaryContactName = profile.SecondaryContactName,
            SecondaryContactTitle = profile.SecondaryContactTitle,
            SecondaryContactPhone = profile.SecondaryContactPhone,
            SecondaryContactExtension = profile.SecondaryContactExtension,
            CashOnly = profile.CashOnly,
            TaxExempt = profile.TaxExempt,
            AuthorizationMode = profile.AuthorizationMode,
            AuthorizationLimit = profile.AuthorizationLimit.ToString("0.00", CultureInfo.CurrentCulture),
            AuthorizedServices = profile.AuthorizedServices,
            RequireDriverName = profile.RequireDriverName,
            RequireFleetCustomerName = profile.RequireFleetCustomerName,
            RequirePoNumber = profile.RequirePoNumber,
            RequireAuthorizationNumber = profile.RequireAuthorizationNumber,
            RequireCardNumber = profile.RequireCardNumber,
            RequireVin = profile.RequireVin,
            RequireLicensePlate = profile.RequireLicensePlate,
            RequireFleetNumber = profile.RequireFleetNumber,
            RequireUnitNumber = profile.RequireUnitNumber
        };
    }

    /// <summary>
    /// Builds a profile from the form. It trims text fields, uppercases the state with invariant
    /// rules and passes the company name through OrderInputPolicy.Uppercase; boolean flags and
    /// AuthorizationMode are copied unchanged.
    /// </summary>
    internal static FleetAccountProfile FleetProfileFromForm(FleetAccountFormState form)
    {
        // Parses an amount in the current culture, allowing a sign and thousands separators.
        // Negatives clamp to 0, and unparseable text becomes 0: "-5" and "abc" both give 0, while
        // "1,250.00" gives 1250 in a culture that groups with commas.
        decimal Amount(string value)
        {
            return decimal.TryParse(value, NumberStyles.Number, CultureInfo.CurrentCulture, out var amount)
                ? Math.Max(0m, amount)
                : 0m;
        }

        // The percentage discount is bounded twice, at 0 by Amount and at 100 here, so "150"
        // becomes 100; the dollar discount and authorization limit have no upper bound. A state
        // typed as " ca " becomes "CA".
        return new FleetAccountProfile(
            form.AccountNumber.Trim(),
            OrderInputPolicy.Uppercase(form.CompanyName),
            form.ParentAccount.Trim(),
            form.Address.Trim(),
            form.City.Trim(),
            form.State.Trim().ToUpperInvariant(),
            form.PostalCode.Trim(),
            form.Email.Trim(),
            form.Phone.Trim(),
            form.Salesperson.Trim(),
            form.Trade.Trim(),
            form.StartDate.Trim(),
            form.AutoEmailReceipt,
            Amount(form.DollarDiscount),
            Math.Min(100m, Amount(form.PercentageDiscount)),
            form.NoFsSurcharge,
            form.NoExtraOilFilterCharge,
            form.SpecialInstructions.Trim(),
            form.PrimaryContactName.Trim(),
            form.PrimaryContactTitle.Trim(),
            form.PrimaryContactPhone.Trim(),
            form.PrimaryContactExtension.Trim(),
            form.SecondaryContactName.Trim(),
            form.SecondaryContactTitle.Trim(),
            form.SecondaryContactPhone.Trim(),
            form.SecondaryContactExtension.Trim(),
            form.CashOnly,
            form.TaxExempt,
            form.AuthorizationMode,
            Amount(form.AuthorizationLimit),
            form.AuthorizedServices.Trim(),
            form.RequireDriverName,
            form.RequireFleetCustomerName,
            form.RequirePoNumber,
            form.RequireAuthorizationNumber,
            form.RequireCardNumber,
            form.RequireVin,
            form.RequireLicensePlate,
            form.RequireFleetNumber,
            form.RequireUnitNumber);
    }
    /// <summary>
    /// Opens the customer modal in search, add or edit mode. Edit applies only when a customer with
    /// a positive Id is selected, and add only when edit does not apply: editExisting true with no
    /// saved customer plus startInAddMode true gives add mode. Each opening clears the query,
    /// results, selection and duplicate guard. The form is filled from the customer only in edit
    /// mode and is blank otherwise.
    /// </summary>
    internal static void ShowOneScreenCustomerOverlay(this global::MelreVo.MainWindow __mainWindow, bool editExisting, bool startInAddMode = false)
    {
        if (!__mainWindow.CanEditOneScreenOrderContext())
        {
            return;
        }

        __mainWindow.selectingOneScreenCustomer = true;
        __mainWindow.showOneScreenCustomerOverlay = true;
        __mainWindow.oneScreenCustomerEditMode = editExisting && __mainWindow.selectedCustomer?.Id > 0;
        __mainWindow.oneScreenCustomerAddMode = startInAddMode && !__mainWindow.oneScreenCustomerEditMode;
        // The search generation counter is bumped here and on close, giving each modal session a
        // new value; the in-progress flag and its spinner binding are reset with it.
        System.Threading.Interlocked.Increment(ref __mainWindow.oneScreenCustomerSearchGeneration);
        __mainWindow.oneScreenCustomerSearchInProgress = false;
        __mainWindow.OneScreenCustomerSearchText = "";
        __mainWindow.oneScreenCustomerSearchCompleted = false;
        __mainWindow.OneScreenCustomerSelection = null;
        __mainWindow.OneScreenCustomerResults.Clear();
        CustomerDuplicateGuardController.ResetOneScreenCustomerDuplicateGuard(__mainWindow, true);
        __mainWindow.PopulateOneScreenCustomerForm(__mainWindow.oneScreenCustomerEditMode ? __mainWindow.selectedCustomer : null);
        __mainWindow.RefreshOneScreenCustomerModeBindings();
        __mainWindow.OnPropertyChanged(nameof(__mainWindow.OneScreenCustomerSearchInProgress));
        __mainWindow.OnPropertyChanged(nameof(__mainWindow.OneScreenCustomerSearchSpinnerVisibility));
        __mainWindow.OnPropertyChanged(nameof(__mainWindow.OneScreenCustomerOverlayVisibility));
        // Focus goes to the first-name box in edit or add mode and to the search box otherwise.
        __mainWindow.FocusOneScreenModalTextBox(__mainWindow.oneScreenCustomerEditMode || __mainWindow.oneScreenCustomerAddMode ? __mainWindow.OneScreenCustomerFirstNameBox : __mainWindow.OneScreenCustomerSearchBox);
    }

    /// <summary>
    /// Closing bumps the search generation, clears the in-progress flag and ends the selecting
    /// state, but leaves the typed query and results in place; the next
    /// ShowOneScreenCustomerOverlay clears them.
    /// </summary>
    internal static void OneScreenCustomerClose_Click(this global::MelreVo.MainWindow __mainWindow, object sender, RoutedEventArgs e)
    {
        System.Threading.Interlocked.Increment(ref __mainWindow.oneScreenCustomerSearchGeneration);
        __mainWindow.oneScreenCustomerSearchInProgress = false;
        __mainWindow.showOneScreenCustomerOverlay = false;
        __mainWindow.selectingOneScreenCustomer = false;
        __mainWindow.oneScreenCustomerAddMode = false;
        __mainWindow.oneScreenCustomerEditMode = false;
        CustomerDuplicateGuardController.ResetOneScreenCustomerDuplicateGuard(__mainWindow, true);
        __mainWindow.OnPropertyChanged(nameof(__mainWindow.OneScreenCustomerSearchInProgress));
        __mainWindow.OnPropertyChanged(nameof(__mainWindow.OneScreenCustomerSearchSpinnerVisibility));
        __mainWindow.OnPropertyChanged(nameof(__mainWindow.OneScreenCustomerOverlayVisibility));
    }

    internal static async void OneScreenCustomerShowAdd_Click(this global::MelreVo.MainWindow __mainWindow, object sender, RoutedEventArgs e)
    {
        await CustomerDuplicateGuardController.OpenOneScreenCustomerAddAfterSearchAsync(__mainWindow);
    }

    /// <summary>
    /// Goes back to search from add or edit. The form fields keep what was typed, but the duplicate
    /// guard is reset.
    /// </summary>
    internal static void OneScreenCustomerShowSearch_Click(this global::MelreVo.MainWindow __mainWindow, object sender, RoutedEventArgs e)
    {
        __mainWindow.oneScreenCustomerAddMode = false;
        __mainWindow.oneScreenCustomerEditMode = false;
        CustomerDuplicateGuardController.ResetOneScreenCustomerDuplicateGuard(__mainWindow, true);
        __mainWindow.RefreshOneScreenCustomerModeBindings();
        __mainWindow.FocusOneScreenModalTextBox(__mainWindow.OneScreenCustomerSearchBox);
    }

    /// <summary>
    /// Focus is deferred to ContextIdle priority so it runs after pending layout and binding work,
    /// when a box that was just made visible can take focus. The box is checked at that later
    /// moment, so a null, hidden or disabled box is skipped silently, and the caret moves to the
    /// end of any existing text.
    /// </summary>
    internal static void FocusOneScreenModalTextBox(this global::MelreVo.MainWindow __mainWindow, TextBox? textBox)
    {
        __mainWindow.Dispatcher.BeginInvoke(DispatcherPriority.ContextIdle, new Action(() =>
        {
            if (textBox is null || !textBox.IsVisible || !textBox.IsEnabled)
            {
                return;
            }

            textBox.Focus();
            _ = Keyboard.Focus(textBox);
            textBox.CaretIndex = textBox.Text?.Length ?? 0;
        }));
    }

    /// <summary>
    /// A null customer clears every field and unchecks auto-email, giving a blank add form.
    /// </summary>
    internal static void PopulateOneScreenCustomerForm(this global::MelreVo.MainWindow __mainWindow, CustomerSummary? customer)
    {
        __mainWindow.OneScreenNewCustomerFirstName = customer?.FirstName ?? "";
        __mainWindow.OneScreenNewCustomerLastName = customer?.LastName ?? "";
        __mainWindow.OneScreenNewCustomerPhone = customer?.Phone ?? "";
        __mainWindow.OneScreenNewCustomerEmail = customer?.Email ?? "";
        __mainWindow.OneScreenNewCustomerAddress = customer?.Address ?? "";
        __mainWindow.OneScreenNewCustomerCity = customer?.City ?? "";
        __mainWindow.OneScreenNewCustomerState = customer?.State ?? "";
        __mainWindow.OneScreenNewCustomerPostalCode = customer?.PostalCode ?? "";
        __mainWindow.OneScreenNewCustomerAutoEmailReceipt = customer?.AutoEmailReceipt ?? false;
    }

    /// <summary>
    /// Notifies the customer-modal bindings that depend on the add and edit mode flags or the
    /// no-results state.
    /// </summary>
    internal static void RefreshOneScreenCustomerModeBindings(this global::MelreVo.MainWindow __mainWindow)
    {
        __mainWindow.OnPropertyChanged(nameof(__mainWindow.OneScreenCustomerSearchVisibility));
        __mainWindow.OnPropertyChanged(nameof(__mainWindow.OneScreenCustomerAddVisibility));
        __mainWindow.OnPropertyChanged(nameof(__mainWindow.OneScreenCustomerModalTitle));
        __mainWindow.OnPropertyChanged(nameof(__mainWindow.OneScreenCustomerFormEyebrow));
        __mainWindow.OnPropertyChanged(nameof(__mainWindow.OneScreenCustomerFormPrimaryText));
        __mainWindow.OnPropertyChanged(nameof(__mainWindow.OneScreenCustomerFormBackText));
        __mainWindow.OnPropertyChanged(nameof(__mainWindow.OneScreenCustomerNoResultsVisibility));
    }

    internal static async void OneScreenCustomerSearch_Click(this global::MelreVo.MainWindow __mainWindow, object sender, RoutedEventArgs e)
    {
        await CustomerDuplicateGuardController.SearchOneScreenCustomersAsync(__mainWindow);
    }

    /// <summary>
    /// Applies a search result as the order's customer. Any named fleet account is first cleared
    /// from the selection, the payment account name and the order summary, so the order is no
    /// longer tied to it. If the apply step fails, those values and the prior customer are restored
    /// and the modal stays open.
    /// </summary>
    internal static async void OneScreenCustomerUse_Click(this global::MelreVo.MainWindow __mainWindow, object sender, RoutedEventArgs e)
    {
        var selection = __mainWindow.OneScreenCustomerSelection;
        if (selection is null)
        {
            __mainWindow.FooterRight = "Select a customer result first.";
            return;
        }
        var priorCustomer = __mainWindow.selectedCustomer;
        var priorFleetAccount = __mainWindow.selectedFleetAccount;
        var priorPaymentFleetAccount = __mainWindow.paymentFleetAccount;
        var priorSummary = __mainWindow.activeOrderSummary;

        __mainWindow.selectedFleetAccount = null;
        __mainWindow.paymentFleetAccount = "";
        if (__mainWindow.activeOrderSummary is not null)
        {
            __mainWindow.activeOrderSummary = __mainWindow.activeOrderSummary with
            {
                FleetAccountId = null,
                FleetAccountName = ""
            };
        }
        __mainWindow.selectedCustomer = selection;
        // Only a customer that HasServerCustomer accepts passes its Id; any other result is
        // applied with a null Id.
        if (!await __mainWindow.ApplyCustomerContextForSelectionAsync(MainWindow.HasServerCustomer(__mainWindow.selectedCustomer) ? __mainWindow.selectedCustomer.Id : null, reason: "customer selected"))
        {
            __mainWindow.selectedCustomer = priorCustomer;
            __mainWindow.selectedFleetAccount = priorFleetAccount;
            __mainWindow.paymentFleetAccount = priorPaymentFleetAccount;
            __mainWindow.activeOrderSummary = priorSummary;
            ShellPresentationController.RefreshShell(__mainWindow, true);
            return;
        }
        __mainWindow.showOneScreenCustomerOverlay = false;
        __mainWindow.selectingOneScreenCustomer = false;
        __mainWindow.oneScreenCustomerAddMode = false;
        __mainWindow.oneScreenCustomerEditMode = false;
        __mainWindow.OnPropertyChanged(nameof(__mainWindow.OneScreenCustomerOverlayVisibility));
        __mainWindow.ShowServiceSelection();
        // When applying the context kept the order's existing vehicle, the picker is skipped.
        // Otherwise only a server-backed customer gets the saved-vehicle list; a local customer
        // ends at service selection.
        if (__mainWindow.customerSelectionKeptVehicle)
        {
            __mainWindow.RestoreCustomerSelectionResultMessage();
            return;
        }
        if (MainWindow.HasServerCustomer(__mainWindow.selectedCustomer))
        {
            await __mainWindow.LoadOneScreenCustomerVehicleChoicesAsync(__mainWindow.selectedCustomer.Id, __mainWindow.selectedCustomer.DisplayName, showPicker: true);
        }
    }

    /// <summary>
    /// Loads the first page of a customer's saved vehicles and can open the picker. It returns
    /// early for a non-positive customer Id, when one-screen ordering is off, or when the order is
    /// closed. Before the request it hides the picker, clears the choices, selection and filter,
    /// cancels any pending filter search and resets paging, so an error or stale response never
    /// leaves the previous rows showing.
    /// </summary>
    internal static async Task LoadOneScreenCustomerVehicleChoicesAsync(this global::MelreVo.MainWindow __mainWindow, int customerId, string customerName, bool showPicker)
    {
        if (customerId <= 0 || !__mainWindow.oneScreenOrderEnabled || __mainWindow.activeOrderClosed)
        {
            return;
        }

        __mainWindow.showOneScreenCustomerVehicleOverlay = false;
        __mainWindow.OneScreenCustomerVehicleChoices.Clear();
        __mainWindow.OneScreenCustomerVehicleSelection = null;
        __mainWindow.oneScreenCustomerVehicleSearchCancellation?.Cancel();
        __mainWindow.OneScreenCustomerVehicleFilterText = "";
        __mainWindow.oneScreenCustomerVehicleHasMore = false;
        __mainWindow.oneScreenCustomerVehicleAllVehiclesLoaded = false;
        __mainWindow.oneScreenCustomerVehicleNextOffset = 0;
        __mainWindow.OnPropertyChanged(nameof(__mainWindow.OneScreenCustomerVehicleOverlayVisibility));
        __mainWindow.OnPropertyChanged(nameof(__mainWindow.OneScreenOtherVehiclesVisibility));
        __mainWindow.FooterRight = "Checking saved vehicles for " + customerName + "...";

        try
        {
            // The fleet filter is captured once and reused for the request and for the staleness
            // check below; a fleet account Id of 0 or less means no fleet filter.
            var requestedFleetAccountId = __mainWindow.selectedFleetAccount?.Id > 0
                ? __mainWindow.selectedFleetAccount.Id
                : (int?)null;
            IReadOnlyList<VehicleSummary> vehicles = [];
            await __mainWindow.WithBusyAsync("Loading saved vehicles", async () =>
            {
                // Asks for eleven rows (page size plus one) without the full-screen busy overlay.
                vehicles = await __mainWindow.api.GetCustomerVehiclesAsync(customerId, __mainWindow.lifetime.Token, requestedFleetAccountId, limit: 11);
            }, showOverlay: false);

            // Customer switching is a workflow transition. If the cashier switched
            // customers while this request was outstanding, do not populate the
            // current panel and do not auto-select a vehicle belonging to an
            // earlier context.
            if (__mainWindow.selectedCustomer?.Id != customerId ||
                requestedFleetAccountId != (__mainWindow.selectedFleetAccount?.Id > 0 ? __mainWindow.selectedFleetAccount.Id : null))
            {
                return;
            }

            // With no saved vehicles the footer says so, and the finder opens only when a picker
            // was requested and a vehicle must be chosen.
            if (vehicles.Count == 0)
            {
                __mainWindow.FooterRight = customerName + " has no saved vehicles. Add or find a vehicle to continue.";
                if (showPicker && __mainWindow.oneScreenCustomerVehicleSelectionRequired)
                {
                    await __mainWindow.OpenOneScreenVehicleFinderAsync();
                }
                return;
            }

            // Saved vehicles come from the selected customer only. Never rebind
            // an unrelated local match merely because its plate/VIN looks saved.
            var currentVehicle = __mainWindow.selectedVehicle;
            // If the current vehicle is saved and appears in this customer's list, its saved
            // identity is refreshed from the server row and the vehicle bindings are re-notified;
            // a vehicle not in the list is left as it is.
            if (currentVehicle is not null && currentVehicle.Id > 0)
            {
                var canonical = vehicles.FirstOrDefault(vehicle => vehicle.Id == currentVehicle.Id);
                if (canonical is not null)
                {
                    __mainWindow.selectedVehicle = VehiclePlateState.RefreshSavedIdentity(currentVehicle, canonical);
                    __mainWindow.OnPropertyChanged(nameof(__mainWindow.OneScreenVehiclePlateText));
                    __mainWindow.OnPropertyChanged(nameof(__mainWindow.OneScreenVehicleDetail));
                    __mainWindow.OnPropertyChanged(nameof(__mainWindow.OneScreenVehicleIdentifierVisibility));
                }
            }

            __mainWindow.OneScreenCustomerVehicleChoices.Clear();
            // Fetch eleven rows to know whether View More is available, while
            // the popup still shows a ten-row page.
            __mainWindow.oneScreenCustomerVehicleHasMore = vehicles.Count > CustomerVehiclePageSize;
            // A list that fits in one page is complete, so later filtering can be local. For
            // example, 7 rows give HasMore false, AllVehiclesLoaded true and next offset 7, while
            // 11 rows give HasMore true, show 10 and set the next offset to 10.
            __mainWindow.oneScreenCustomerVehicleAllVehiclesLoaded = !__mainWindow.oneScreenCustomerVehicleHasMore;
            var initialVehicles = vehicles.Take(CustomerVehiclePageSize).ToArray();
            __mainWindow.oneScreenCustomerVehicleNextOffset = initialVehicles.Length;
            foreach (var vehicle in initialVehicles)
            {
                __mainWindow.OneScreenCustomerVehicleChoices.Add(BuildOneScreenCustomerVehicleChoice(vehicle));
            }
            __mainWindow.RefreshOneScreenCustomerVehicleFilter();
            __mainWindow.OnPropertyChanged(nameof(__mainWindow.OneScreenOtherVehiclesVisibility));
            // Preselects the current vehicle if it is among the choices, else the first choice.
            __mainWindow.OneScreenCustomerVehicleSelection = __mainWindow.OneScreenCustomerVehicleChoices
                                                                  .FirstOrDefault(choice => __mainWindow.selectedVehicle is { Id: > 0 } currentVehicle && choice.Vehicle.Id == currentVehicle.Id)
                                                              ?? __mainWindow.OneScreenCustomerVehicleChoices.FirstOrDefault();
            // Records the vehicle in place before the finder opens, falling back to the order
            // summary's vehicle and then 0. It is set only when no positive value is recorded yet,
            // so a repeated load keeps the first value.
            if (__mainWindow.oneScreenVehicleIdBeforeFinder <= 0)
            {
                __mainWindow.oneScreenVehicleIdBeforeFinder = __mainWindow.selectedVehicle?.Id
                    ?? __mainWindow.activeOrderSummary?.VehicleId
                    ?? 0;
            }

            // The picker opens only when requested and when at least one row exists; after layout,
            // focus moves to its filter box with any text selected. The footer mentions View More
            // unless there is exactly one vehicle and no more.
            if (showPicker && initialVehicles.Length > 0)
            {
                __mainWindow.selectingOneScreenVehicle = true;
                __mainWindow.showOneScreenCustomerVehicleOverlay = true;
                __mainWindow.OnPropertyChanged(nameof(__mainWindow.OneScreenCustomerVehicleOverlayVisibility));
                __mainWindow.FooterRight = initialVehicles.Length == 1 && !__mainWindow.oneScreenCustomerVehicleHasMore
                    ? "Choose " + customerName + "'s saved vehicle, or choose another vehicle to continue."
                    : $"Showing the first {initialVehicles.Length} saved vehicles for {customerName}. Search or use View More for the rest.";
                _ = __mainWindow.Dispatcher.BeginInvoke(DispatcherPriority.ContextIdle, new Action(() =>
                {
                    __mainWindow.OneScreenCustomerVehicleFilterBox?.Focus();
                    __mainWindow.OneScreenCustomerVehicleFilterBox?.SelectAll();
                }));
            }
            else
            {
                // Without the picker, only a footer is set: a note that more rows exist, a count
                // pointing to Saved Vehicles, or a single-vehicle note.
                __mainWindow.FooterRight = __mainWindow.oneScreenCustomerVehicleHasMore
                    ? $"Showing the first {initialVehicles.Length} saved vehicles for {customerName}."
                    : vehicles.Count > 1
                    ? customerName + " has " + initialVehicles.Length + " saved vehicles. Use Saved Vehicles to switch between them."
                    : customerName + " selected with one saved vehicle.";
            }
        }
        catch (Exception ex)
        {
            // Load failures are logged and reported but not rethrown. As with an empty list, the
            // finder opens only when a picker was requested and a vehicle is required.
            FileLogger.Warning("Could not load selected customer's vehicles after customer selection: " + ex.Message);
            __mainWindow.FooterRight = customerName + " selected. Saved vehicles could not be loaded; find or add a vehicle to continue.";
            if (showPicker && __mainWindow.oneScreenCustomerVehicleSelectionRequired)
            {
                await __mainWindow.OpenOneScreenVehicleFinderAsync();
            }
        }
    }

    /// <summary>
    /// Reopens the picker for the current customer from the first page; it is ignored while busy or
    /// without a saved customer.
    /// </summary>
    internal static async void OneScreenOtherVehicles_Click(this global::MelreVo.MainWindow __mainWindow, object sender, RoutedEventArgs e)
    {
        if (__mainWindow.isBusy || __mainWindow.selectedCustomer?.Id is null or <= 0)
        {
            return;
        }

        await __mainWindow.LoadOneScreenCustomerVehicleChoicesAsync(__mainWindow.selectedCustomer.Id, __mainWindow.selectedCustomer.DisplayName, showPicker: true);
    }

    /// <summary>
    /// Builds one picker row. The make is the vehicle's Make, else one taken from the display name,
    /// else "Vehicle", and then a trailing " TRUCKS" is removed. The title joins year, make and
    /// model, falling back to the display name. Plate and VIN get placeholder text when blank.
    /// Mileage shows only for a positive odometer, grouped by the current culture, so 123456
    /// becomes "123,456 mi" where commas group digits.
    /// </summary>
    internal static OneScreenCustomerVehicleChoice BuildOneScreenCustomerVehicleChoice(VehicleSummary vehicle)
    {
        var makeText = CustomerFacingVehicleMake(MainWindow.FirstNonBlank(vehicle.Make, ExtractMakeFromVehicleTitle(vehicle.DisplayName), "Vehicle"));
        var title = MainWindow.FirstNonBlank(ProductNavigationPolicy.CompactJoin(vehicle.Year, makeText, vehicle.Model), vehicle.DisplayName, "Saved vehicle");
        var plate = string.IsNullOrWhiteSpace(vehicle.Plate) ? "Not provided" : vehicle.Plate.Trim();
        var vin = string.IsNullOrWhiteSpace(vehicle.Vin) ? "VIN not provided" : "VIN " + vehicle.Vin;
        var mileage = vehicle.Odometer is > 0 ? $"{vehicle.Odometer.Value:N0} mi" : "Mileage not recorded";
        // Every text field except mileage is uppercased with invariant rules; the initials come
        // from the customer-facing make.
        return new OneScreenCustomerVehicleChoice(
            vehicle,
            BrandInitials(makeText),
            makeText.ToUpperInvariant(),
            title.ToUpperInvariant(),
            plate.ToUpperInvariant(),
            vin.ToUpperInvariant(),
            mileage);
    }

    /// <summary>
    /// Called when the filter changes. Any earlier search is cancelled and disposed first. When the
    /// whole list is already loaded, the filter runs locally with no request. Otherwise, if the
    /// picker is open for a saved customer, a debounced server search starts under a new source
    /// linked to the window's lifetime.
    /// </summary>
    internal static void ScheduleOneScreenCustomerVehicleSearch(this global::MelreVo.MainWindow __mainWindow)
    {
        __mainWindow.oneScreenCustomerVehicleSearchCancellation?.Cancel();
        __mainWindow.oneScreenCustomerVehicleSearchCancellation?.Dispose();
        __mainWindow.oneScreenCustomerVehicleSearchCancellation = null;

        if (__mainWindow.oneScreenCustomerVehicleAllVehiclesLoaded)
        {
            __mainWindow.RefreshOneScreenCustomerVehicleFilter();
            return;
        }

        __mainWindow.OnPropertyChanged(nameof(__mainWindow.OneScreenCustomerVehicleFilterStatusText));

        if (!__mainWindow.showOneScreenCustomerVehicleOverlay || __mainWindow.selectedCustomer?.Id is null or <= 0)
        {
            return;
        }

        // Search the selected customer's saved vehicles on the backend. This
        // keeps the browse pane focused on the already-filtered server context
        // rather than filtering a local cache of unrelated vehicles.
        var cancellation = CancellationTokenSource.CreateLinkedTokenSource(__mainWindow.lifetime.Token);
        __mainWindow.oneScreenCustomerVehicleSearchCancellation = cancellation;
        _ = SearchOneScreenCustomerVehiclesAsync(__mainWindow, cancellation);
    }

    /// <summary>
    /// Debounced server search for the picker. The 300 ms delay throws OperationCanceledException
    /// if a newer change cancels this source, so only the last change in a burst reaches the
    /// server. After the delay it rechecks the customer and overlay, then re-tests the loaded flag
    /// in case it changed during the wait.
    /// </summary>
    private static async Task SearchOneScreenCustomerVehiclesAsync(this global::MelreVo.MainWindow __mainWindow, CancellationTokenSource cancellation)
    {
        try
        {
            await Task.Delay(300, cancellation.Token);
            if (__mainWindow.selectedCustomer is not { Id: > 0 } customer || !__mainWindow.showOneScreenCustomerVehicleOverlay)
            {
                return;
            }

            var query = __mainWindow.OneScreenCustomerVehicleFilterText.Trim();
            if (__mainWindow.oneScreenCustomerVehicleAllVehiclesLoaded)
            {
                __mainWindow.RefreshOneScreenCustomerVehicleFilter();
                return;
            }

            // Request one extra row so the popup knows whether more
            // vehicles exist without a separate count query.
            var requestLimit = CustomerVehiclePageSize + 1;
            // A search always restarts at offset 0, so a changed filter replaces the list instead
            // of extending it.
            var requestOffset = 0;
            var requestedFleetAccountId = __mainWindow.selectedFleetAccount?.Id > 0
                ? __mainWindow.selectedFleetAccount.Id
                : (int?)null;
            __mainWindow.oneScreenCustomerVehicleLoading = true;
            __mainWindow.OnPropertyChanged(nameof(__mainWindow.OneScreenCustomerVehicleFilterEmptyVisibility));
            __mainWindow.OnPropertyChanged(nameof(__mainWindow.OneScreenCustomerVehicleFilterStatusText));
            __mainWindow.OnPropertyChanged(nameof(__mainWindow.OneScreenCustomerVehicleViewMoreVisibility));
            __mainWindow.OnPropertyChanged(nameof(__mainWindow.OneScreenCustomerVehicleCanViewMore));

            var vehicles = await __mainWindow.api.GetCustomerVehiclesAsync(customer.Id, cancellation.Token, requestedFleetAccountId, query, requestLimit, requestOffset);
            // A response is dropped when it was cancelled, when the customer changed, or when the
            // trimmed filter text no longer matches the query that was sent, so typing during the
            // request never shows rows for older text.
            if (cancellation.IsCancellationRequested ||
                __mainWindow.selectedCustomer?.Id != customer.Id ||
                !string.Equals(__mainWindow.OneScreenCustomerVehicleFilterText.Trim(), query, StringComparison.Ordinal))
            {
                return;
            }

            __mainWindow.ReplaceOneScreenCustomerVehiclePage(vehicles, query);
            // With an empty query the footer counts rows in the singular or plural, such as
            // "Showing 1 saved vehicle."; with a query it either names the query that matched
            // nothing or reports matching vehicles.
            __mainWindow.FooterRight = query.Length == 0
                ? $"Showing {__mainWindow.OneScreenCustomerVehicleChoices.Count} saved vehicle{(__mainWindow.OneScreenCustomerVehicleChoices.Count == 1 ? "" : "s")}."
                : __mainWindow.OneScreenCustomerVehicleChoices.Count == 0
                    ? $"No vehicles saved to {customer.DisplayName} match “{query}”."
                    : $"Showing matching vehicles saved to {customer.DisplayName}.";
        }
        catch (OperationCanceledException)
        {
            // A newer filter/page request superseded this lookup. Leave the
            // visible rows untouched; the newer request will replace them.
        }
        catch (Exception ex)
        {
            FileLogger.Warning("Customer-scoped vehicle search failed: " + ex.Message);
            if (!cancellation.IsCancellationRequested)
            {
                __mainWindow.FooterRight = "Saved vehicles could not be searched. Check the connection and try again.";
            }
        }
        finally
        {
            // Only the request that still owns the shared source clears the loading flag; a
            // superseded request leaves it alone, so a newer request's loading state stays on.
            if (ReferenceEquals(__mainWindow.oneScreenCustomerVehicleSearchCancellation, cancellation))
            {
                __mainWindow.oneScreenCustomerVehicleLoading = false;
                __mainWindow.NotifyOneScreenCustomerVehiclePagingBindings();
            }
        }
    }

    /// <summary>
    /// Replaces the visible rows with up to one page. AllVehiclesLoaded is set only for an
    /// unfiltered result with no extra row, because a filtered page is not the full list and later
    /// filters must still go to the server.
    /// </summary>
    private static void ReplaceOneScreenCustomerVehiclePage(this global::MelreVo.MainWindow __mainWindow, IReadOnlyList<VehicleSummary> vehicles, string query)
    {
        __mainWindow.OneScreenCustomerVehicleChoices.Clear();
        __mainWindow.oneScreenCustomerVehicleHasMore = vehicles.Count > CustomerVehiclePageSize;
        __mainWindow.oneScreenCustomerVehicleAllVehiclesLoaded = query.Length == 0 && !__mainWindow.oneScreenCustomerVehicleHasMore;
        foreach (var vehicle in vehicles.Take(CustomerVehiclePageSize))
        {
            __mainWindow.OneScreenCustomerVehicleChoices.Add(BuildOneScreenCustomerVehicleChoice(vehicle));
        }
        __mainWindow.oneScreenCustomerVehicleNextOffset = __mainWindow.OneScreenCustomerVehicleChoices.Count;
        __mainWindow.RefreshOneScreenCustomerVehicleFilter();
    }

    /// <summary>
    /// Appends the next page. It is ignored while loading, when there is nothing more, or without a
    /// saved customer. It takes over the shared cancellation source, which cancels any pending
    /// filter search, and asks for page size plus one rows at the current next offset with the same
    /// filter.
    /// </summary>
    internal static async void OneScreenCustomerVehicleViewMore_Click(this global::MelreVo.MainWindow __mainWindow, object sender, RoutedEventArgs e)
    {
        if (__mainWindow.oneScreenCustomerVehicleLoading || !__mainWindow.oneScreenCustomerVehicleHasMore || __mainWindow.selectedCustomer is not { Id: > 0 } customer)
        {
            return;
        }

        __mainWindow.oneScreenCustomerVehicleSearchCancellation?.Cancel();
        __mainWindow.oneScreenCustomerVehicleSearchCancellation?.Dispose();
        var cancellation = CancellationTokenSource.CreateLinkedTokenSource(__mainWindow.lifetime.Token);
        __mainWindow.oneScreenCustomerVehicleSearchCancellation = cancellation;
        var query = __mainWindow.OneScreenCustomerVehicleFilterText.Trim();
        var requestedFleetAccountId = __mainWindow.selectedFleetAccount?.Id > 0
            ? __mainWindow.selectedFleetAccount.Id
            : (int?)null;
        __mainWindow.oneScreenCustomerVehicleLoading = true;
        __mainWindow.NotifyOneScreenCustomerVehiclePagingBindings();

        try
        {
            var vehicles = await __mainWindow.api.GetCustomerVehiclesAsync(
                customer.Id,
                cancellation.Token,
                requestedFleetAccountId,
                query,
                CustomerVehiclePageSize + 1,
                __mainWindow.oneScreenCustomerVehicleNextOffset);
            if (cancellation.IsCancellationRequested || __mainWindow.selectedCustomer?.Id != customer.Id)
            {
                return;
            }

            // Rows already shown (same Id) are skipped, yet the offset advances by the full
            // fetched count. For example, offset 10 with 11 rows returned adds up to 10 rows,
            // moves the offset to 20 and keeps HasMore true.
            var fetchedRows = vehicles.Take(CustomerVehiclePageSize).ToArray();
            foreach (var vehicle in fetchedRows.Where(vehicle => __mainWindow.OneScreenCustomerVehicleChoices.All(choice => choice.Vehicle.Id != vehicle.Id)))
            {
                __mainWindow.OneScreenCustomerVehicleChoices.Add(BuildOneScreenCustomerVehicleChoice(vehicle));
            }
            __mainWindow.oneScreenCustomerVehicleNextOffset += fetchedRows.Length;
            __mainWindow.oneScreenCustomerVehicleHasMore = vehicles.Count > CustomerVehiclePageSize;
            // Only an unfiltered list can become fully loaded; after that,
            // ScheduleOneScreenCustomerVehicleSearch handles filter changes locally.
            if (query.Length == 0 && !__mainWindow.oneScreenCustomerVehicleHasMore)
            {
                __mainWindow.oneScreenCustomerVehicleAllVehiclesLoaded = true;
            }
            __mainWindow.RefreshOneScreenCustomerVehicleFilter();
            __mainWindow.FooterRight = $"Showing {__mainWindow.OneScreenCustomerVehicleChoices.Count} saved vehicle{(__mainWindow.OneScreenCustomerVehicleChoices.Count == 1 ? "" : "s")}.";
        }
        catch (OperationCanceledException)
        {
            // A newer list state superseded this request.
        }
        catch (Exception ex)
        {
            FileLogger.Warning("Could not load more customer vehicles: " + ex.Message);
            __mainWindow.FooterRight = "More saved vehicles could not be loaded. Try again.";
        }
        finally
        {
            if (ReferenceEquals(__mainWindow.oneScreenCustomerVehicleSearchCancellation, cancellation))
            {
                __mainWindow.oneScreenCustomerVehicleLoading = false;
                __mainWindow.NotifyOneScreenCustomerVehiclePagingBindings();
            }
        }
    }

    /// <summary>
    /// Re-notifies the paging-related bindings; called whenever the loading flag, the choices or
    /// the more-rows state change.
    /// </summary>
    private static void NotifyOneScreenCustomerVehiclePagingBindings(this global::MelreVo.MainWindow __mainWindow)
    {
        __mainWindow.OnPropertyChanged(nameof(__mainWindow.OneScreenCustomerVehicleFilterEmptyVisibility));
        __mainWindow.OnPropertyChanged(nameof(__mainWindow.OneScreenCustomerVehicleFilterStatusText));
        __mainWindow.OnPropertyChanged(nameof(__mainWindow.OneScreenCustomerVehicleViewMoreVisibility));
        __mainWindow.OnPropertyChanged(nameof(__mainWindow.OneScreenCustomerVehicleCanViewMore));
    }

    /// <summary>
    /// Re-applies the view's filter to the current choices. If the selection is null or now
    /// filtered out, the first visible row is selected, or null when no row is visible.
    /// </summary>
    internal static void RefreshOneScreenCustomerVehicleFilter(this global::MelreVo.MainWindow __mainWindow)
    {
        var view = __mainWindow.OneScreenCustomerVehicleChoicesView;
        view.Refresh();
        if (__mainWindow.OneScreenCustomerVehicleSelection is null || !view.Contains(__mainWindow.OneScreenCustomerVehicleSelection))
        {
            __mainWindow.OneScreenCustomerVehicleSelection = view.Cast<OneScreenCustomerVehicleChoice>().FirstOrDefault();
        }
        __mainWindow.NotifyOneScreenCustomerVehiclePagingBindings();
    }

    /// <summary>
    /// Picks a make out of a display title: "2019 Zeta Hauler" gives "Zeta" and "Zeta Hauler" gives
    /// "Zeta". A lone "2019" gives "2019", and a blank title gives an empty string.
    /// </summary>
    internal static string ExtractMakeFromVehicleTitle(string title)
    {
        var pieces = title.Split(' ', StringSplitOptions.RemoveEmptyEntries);
        if (pieces.Length == 0)
        {
            return "";
        }
        if (pieces[0].Length == 4 && pieces[0].All(char.IsDigit) && pieces.Length > 1)
        {
            return pieces[1];
        }
        return pieces[0];
    }

    /// <summary>
    /// Collapses runs of whitespace, trims, and removes a trailing " TRUCKS" in any letter case:
    /// "Zeta  Trucks" gives "Zeta". Null or blank input gives "Vehicle".
    /// </summary>
    internal static string CustomerFacingVehicleMake(string make)
    {
        var normalized = Regex.Replace((make ?? string.Empty).Trim(), @"\s+", " ");
        if (normalized.Length == 0)
        {
            return "Vehicle";
        }

        return normalized.EndsWith(" TRUCKS", StringComparison.OrdinalIgnoreCase)
            ? normalized[..^" TRUCKS".Length].Trim()
            : normalized;
    }

    /// <summary>
    /// Builds a two-letter badge for a make. After the make is normalized and uppercased, any
    /// character outside A-Z, 0-9 and space becomes a space, so hyphenated names split into words
    /// and can match the fixed two-word cases below. Input such as "---" leaves nothing and gives
    /// "VE".
    /// </summary>
    internal static string BrandInitials(string make)
    {
        var displayMake = CustomerFacingVehicleMake(make).ToUpperInvariant();
        var normalized = Regex.Replace(displayMake, @"[^A-Z0-9 ]", " ").Trim();
        if (normalized.Length == 0)
        {
            return "VE";
        }
        normalized = Regex.Replace(normalized, @"\s+", " ");
        var specialized = normalized switch
        {
            "ALFA ROMEO" => "AR",
            "LAND ROVER" => "LR",
            "MERCEDES BENZ" => "MB",
            "ROLLS ROYCE" => "RR",
            _ => ""
        };
        if (specialized.Length > 0)
        {
            return specialized;
        }
        // Otherwise, a multi-word make whose first word has at most four characters uses the first
        // letters of its first two words ("BIG RIG CO" gives "BR"). Anything else takes its first
        // two characters: "NORTHSTAR MOTORS" gives "NO" and "Z" gives "Z".
        var pieces = normalized.Split(' ', StringSplitOptions.RemoveEmptyEntries);
        if (pieces.Length >= 2 && pieces[0].Length <= 4)
        {
            return string.Concat(pieces[0][0], pieces[1][0]).ToUpperInvariant();
        }
        return normalized[..Math.Min(2, normalized.Length)];
    }

    /// <summary>
    /// While a vehicle choice is required, the picker cannot be dismissed. Closing cancels a
    /// pending search, ends the vehicle-selecting state and returns to service selection.
    /// </summary>
    internal static void OneScreenCustomerVehicleClose_Click(this global::MelreVo.MainWindow __mainWindow, object sender, RoutedEventArgs e)
    {
        if (__mainWindow.oneScreenCustomerVehicleSelectionRequired)
        {
            __mainWindow.FooterRight = "Choose or add a vehicle for this customer before continuing.";
            return;
        }

        __mainWindow.oneScreenCustomerVehicleSearchCancellation?.Cancel();
        __mainWindow.showOneScreenCustomerVehicleOverlay = false;
        __mainWindow.selectingOneScreenVehicle = false;
        __mainWindow.OneScreenCustomerVehicleSelection = null;
        __mainWindow.OnPropertyChanged(nameof(__mainWindow.OneScreenCustomerVehicleOverlayVisibility));
        __mainWindow.ShowServiceSelection();
    }

    /// <summary>
    /// Hides the picker and opens the general vehicle finder. Unlike close, this is allowed even
    /// when a vehicle is required, and it does not clear selectingOneScreenVehicle.
    /// </summary>
    internal static async void OneScreenCustomerVehicleChooseAnother_Click(this global::MelreVo.MainWindow __mainWindow, object sender, RoutedEventArgs e)
    {
        __mainWindow.oneScreenCustomerVehicleSearchCancellation?.Cancel();
        __mainWindow.showOneScreenCustomerVehicleOverlay = false;
        __mainWindow.OneScreenCustomerVehicleSelection = null;
        __mainWindow.OnPropertyChanged(nameof(__mainWindow.OneScreenCustomerVehicleOverlayVisibility));
        await __mainWindow.OpenOneScreenVehicleFinderAsync();
    }

    /// <summary>
    /// Deletes a saved vehicle after a Yes/No confirmation that defaults to No. The row comes from
    /// the clicked element's Tag, else the current selection, and nothing happens while busy or
    /// without a saved customer. The server decides whether history blocks the delete.
    /// </summary>
    internal static async void OneScreenCustomerVehicleDelete_Click(this global::MelreVo.MainWindow __mainWindow, object sender, RoutedEventArgs e)
    {
        if (__mainWindow.isBusy
            || __mainWindow.selectedCustomer is not { Id: > 0 } customer
            || ((sender as FrameworkElement)?.Tag as OneScreenCustomerVehicleChoice ?? __mainWindow.OneScreenCustomerVehicleSelection) is not { } choice)
        {
            return;
        }

        if (MessageBox.Show(
                "Delete the selected vehicle only if no service, order, invoice, appointment, or other history uses it. If PitPro finds history, the vehicle stays saved and you'll be told why.",
                "Delete Unused Vehicle?",
                MessageBoxButton.YesNo,
                MessageBoxImage.Question,
                MessageBoxResult.No) != MessageBoxResult.Yes)
        {
            return;
        }

        var blockedByHistory = false;
        var blockedMessage = "";
        var deleted = false;
        var successMessage = "";

        await __mainWindow.WithBusyAsync("Checking vehicle history", async () =>
        {
            var result = await __mainWindow.api.DeleteCustomerVehicleAsync(customer.Id, choice.Vehicle.Id, __mainWindow.lifetime.Token);
            // A history block is an expected outcome, not an error: it records the server's
            // message and returns normally. Any other failure throws, leaving deleted false.
            if (result.HasServiceHistory)
            {
                blockedByHistory = true;
                blockedMessage = MainWindow.FirstNonBlank(result.Message, blockedMessage);
                return;
            }
            if (!result.Ok)
            {
                throw new InvalidOperationException(MainWindow.FirstNonBlank(result.Message, "The unused vehicle could not be deleted."));
            }
            deleted = true;
            successMessage = MainWindow.FirstNonBlank(result.Message, successMessage);
        });

        // After a delete, the list is reloaded from the first page, which also resets paging and
        // the filter.
        if (deleted)
        {
            __mainWindow.FooterRight = successMessage;
            // Replace the temporary picker with the customer's next saved
            // vehicle when one exists. Otherwise, open the required search.
            await __mainWindow.LoadOneScreenCustomerVehicleChoicesAsync(customer.Id, customer.DisplayName, showPicker: true);
        }
        else if (blockedByHistory)
        {
            // Keep the backend reason visible.
            __mainWindow.FooterRight = blockedMessage;
        }
    }

    /// <summary>
    /// Uses a picker row, where the clicked row's Tag wins over the list selection. A context-guard
    /// token is taken before the vehicle is resolved, and the result is ignored if the guard no
    /// longer treats that token as current. A null resolution stops here with the picker still
    /// open. Otherwise the vehicle is selected, kept as the pending decoded vehicle when it has no
    /// saved Id, and the odometer prompt follows.
    /// </summary>
    internal static async void OneScreenCustomerVehicleUse_Click(this global::MelreVo.MainWindow __mainWindow, object sender, RoutedEventArgs e)
    {
        var choice = (sender as FrameworkElement)?.Tag as OneScreenCustomerVehicleChoice ?? __mainWindow.OneScreenCustomerVehicleSelection;
        if (choice is null)
        {
            __mainWindow.FooterRight = "Choose one of the customer's vehicles, or choose another vehicle to continue.";
            return;
        }
        var transitionToken = __mainWindow.customerVehicleContextGuard.BeginTransition();
        var resolvedVehicle = await __mainWindow.ResolveOneScreenVehicleDriveBeforeOdometerAsync(choice.Vehicle);
        if (!__mainWindow.customerVehicleContextGuard.IsCurrent(transitionToken))
        {
            FileLogger.Warning("Ignored stale saved customer-vehicle selection response.");
            return;
        }
        if (resolvedVehicle is null)
        {
            return;
        }
        __mainWindow.OneScreenCustomerVehicleSelection = choice;
        __mainWindow.OneScreenVehicleSelection = resolvedVehicle;
        __mainWindow.pendingDecodedVehicle = resolvedVehicle.Id <= 0 ? resolvedVehicle : null;
        __mainWindow.showOneScreenCustomerVehicleOverlay = false;
        __mainWindow.OnPropertyChanged(nameof(__mainWindow.OneScreenCustomerVehicleOverlayVisibility));
        __mainWindow.ShowOneScreenOdometerPrompt(resolvedVehicle);
    }

    /// <summary>
    /// Creates or updates a customer from the form. It needs a first or last name and a phone that
    /// is either complete or empty; the duplicate check runs only for a new customer.
    /// </summary>
    internal static async void OneScreenCustomerAdd_Click(this global::MelreVo.MainWindow __mainWindow, object sender, RoutedEventArgs e)
    {
        if (string.IsNullOrWhiteSpace(__mainWindow.OneScreenNewCustomerFirstName) && string.IsNullOrWhiteSpace(__mainWindow.OneScreenNewCustomerLastName))
        {
            __mainWindow.FooterRight = "Enter the customer's first or last name.";
            return;
        }

        if (!PhoneNumberInputPolicy.IsCompleteOrEmpty(__mainWindow.OneScreenNewCustomerPhone))
        {
            __mainWindow.SetOneScreenCustomerPhoneInvalid(true);
            __mainWindow.FooterRight = "Enter a complete 10-digit phone number, or leave it blank.";
            __mainWindow.FocusOneScreenModalTextBox(__mainWindow.OneScreenCustomerPhoneBox);
            return;
        }

        // Editing needs both edit mode and a saved selected customer; otherwise the form is saved
        // as a new customer.
        var wasEditing = __mainWindow.oneScreenCustomerEditMode && __mainWindow.selectedCustomer?.Id > 0;
        if (!wasEditing && !await CustomerDuplicateGuardController.EnsureNoExistingCustomerBeforeCreateAsync(__mainWindow))
        {
            return;
        }
        var priorCustomer = __mainWindow.selectedCustomer;
        var priorFleetAccount = __mainWindow.selectedFleetAccount;
        var priorPaymentFleetAccount = __mainWindow.paymentFleetAccount;
        var priorSummary = __mainWindow.activeOrderSummary;
        CustomerSummary? savedCustomer = null;
        await __mainWindow.WithBusyAsync(wasEditing ? "Updating customer" : "Adding customer", async () =>
        {
            // A customer context begins only after this save succeeds. Clear the
            // retained named account first, then restore the previous context if
            // the server/customer-history reconciliation rejects the new identity.
            __mainWindow.selectedFleetAccount = null;
            __mainWindow.paymentFleetAccount = "";
            if (__mainWindow.activeOrderSummary is not null)
            {
                __mainWindow.activeOrderSummary = __mainWindow.activeOrderSummary with
                {
                    FleetAccountId = null,
                    FleetAccountName = ""
                };
            }
            savedCustomer = wasEditing && __mainWindow.selectedCustomer is { Id: > 0 }
                ? await __mainWindow.customerVehicleCoordinator.UpdateCustomerAsync(__mainWindow.selectedCustomer.Id,
                    __mainWindow.OneScreenNewCustomerFirstName.Trim(),
                    __mainWindow.OneScreenNewCustomerLastName.Trim(),
                    __mainWindow.OneScreenNewCustomerPhone.Trim(),
                    __mainWindow.OneScreenNewCustomerEmail.Trim(),
                    __mainWindow.OneScreenNewCustomerAddress.Trim(),
                    __mainWindow.OneScreenNewCustomerCity.Trim(),
                    __mainWindow.OneScreenNewCustomerState.Trim(),
                    __mainWindow.OneScreenNewCustomerPostalCode.Trim(),
                    __mainWindow.OneScreenNewCustomerAutoEmailReceipt)
                : await __mainWindow.customerVehicleCoordinator.CreateCustomerAsync(
                    __mainWindow.OneScreenNewCustomerFirstName.Trim(),
                    __mainWindow.OneScreenNewCustomerLastName.Trim(),
                    __mainWindow.OneScreenNewCustomerPhone.Trim(),
                    __mainWindow.OneScreenNewCustomerEmail.Trim(),
                    __mainWindow.OneScreenNewCustomerAddress.Trim(),
                    __mainWindow.OneScreenNewCustomerCity.Trim(),
                    __mainWindow.OneScreenNewCustomerState.Trim(),
                    __mainWindow.OneScreenNewCustomerPostalCode.Trim(),
                    __mainWindow.OneScreenNewCustomerAutoEmailReceipt);
        });

        // A null result means the save failed inside WithBusyAsync. The prior fleet fields are
        // restored and the shell is refreshed to reflect them.
        if (savedCustomer is null)
        {
            __mainWindow.selectedFleetAccount = priorFleetAccount;
            __mainWindow.paymentFleetAccount = priorPaymentFleetAccount;
            __mainWindow.activeOrderSummary = priorSummary;
            ShellPresentationController.RefreshShell(__mainWindow, true);
            return;
        }

        __mainWindow.selectedCustomer = savedCustomer;
        // An edit keeps the current vehicle when the context is applied, while a new customer is
        // applied as a fresh selection. A false result restores the prior customer, fleet account,
        // payment account name and summary.
        var customerResolved = wasEditing
            ? await __mainWindow.ApplyCustomerContextPreservingVehicleAsync(MainWindow.HasServerCustomer(__mainWindow.selectedCustomer) ? __mainWindow.selectedCustomer.Id : null, "customer updated")
            : await __mainWindow.ApplyCustomerContextForSelectionAsync(MainWindow.HasServerCustomer(__mainWindow.selectedCustomer) ? __mainWindow.selectedCustomer.Id : null, reason: "customer added");
        if (!customerResolved)
        {
            __mainWindow.selectedCustomer = priorCustomer;
            __mainWindow.selectedFleetAccount = priorFleetAccount;
            __mainWindow.paymentFleetAccount = priorPaymentFleetAccount;
            __mainWindow.activeOrderSummary = priorSummary;
            ShellPresentationController.RefreshShell(__mainWindow, true);
            return;
        }
        __mainWindow.showOneScreenCustomerOverlay = false;
        __mainWindow.selectingOneScreenCustomer = false;
        __mainWindow.oneScreenCustomerAddMode = false;
        __mainWindow.oneScreenCustomerEditMode = false;
        __mainWindow.OnPropertyChanged(nameof(__mainWindow.OneScreenCustomerOverlayVisibility));
        __mainWindow.ShowServiceSelection();
        if (__mainWindow.customerSelectionKeptVehicle)
        {
            // The vehicle already recorded for the order stays; do not reopen
            // the vehicle picker.
            __mainWindow.RestoreCustomerSelectionResultMessage();
            return;
        }
        // Only a newly added customer moves on to vehicles: a server-backed one gets the
        // saved-vehicle picker, and one without a server Id goes to the vehicle finder. An edit
        // ends at service selection.
        if (!wasEditing)
        {
            if (MainWindow.HasServerCustomer(__mainWindow.selectedCustomer))
            {
                await __mainWindow.LoadOneScreenCustomerVehicleChoicesAsync(__mainWindow.selectedCustomer.Id, __mainWindow.selectedCustomer.DisplayName, showPicker: true);
            }
            else
            {
                await __mainWindow.OpenOneScreenVehicleFinderAsync();
            }
        }
    }
}
