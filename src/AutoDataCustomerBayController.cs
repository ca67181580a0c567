/*
 * Keeps per-bay sale state for a one-screen preview that has up to fifteen bays, and drives its
 * customer, technician and vehicle overlays. Each bay has an AutoDataPreviewBayState slot in
 * window.autoDataPreviewBayStates, and the window's own fields hold the working copy for the
 * selected bay. Almost every action that changes that working copy ends by calling
 * SaveCurrentAutoDataPreviewBayState, and switching bays saves the old bay before loading the new
 * one. Customer edits go into a set of draft fields and reach the committed fields only when
 * ApplyAutoDataPreviewCustomerDraft runs. Results from the API, such as the staff roster and
 * customer search results, fill observable collections that the overlays bind to.
 */
using System;
using System.Linq;
using System.Windows;
using System.Windows.Controls.Primitives;
using System.Windows.Input;

namespace MelreVo;

/// <summary>
/// Customer, technician, and visual bay state for the AutoData preview. This controller
/// coordinates UI state and API calls while preview-line mutation stays in AutoDataPreviewController.
/// </summary>
internal static partial class AutoDataCustomerBayController
{
    /// <summary>
    /// Saves the current bay before awaiting the roster, so the bay is stored even if the roster
    /// call is slow or fails. The cards are rebuilt only after the roster is in place. The overlay
    /// is shown even when loading fails, and the failure message then appears in it.
    /// </summary>
    internal static async System.Threading.Tasks.Task ShowAutoDataTechOverlayAsync(this MainWindow window) { SaveCurrentAutoDataPreviewBayState(window); await EnsureAutoDataPreviewStaffRosterAsync(window); RebuildAutoDataPreviewTechCards(window); window.showAutoDataTechOverlay = true; window.AutoDataPreviewTechMessage = "Choose one team member for Upper and one for Lower. These selections stay with the selected AD preview bay."; window.OnPropertyChanged(nameof(MainWindow.AutoDataTechOverlayVisibility)); ShellPresentationController.RefreshShell(window, false); }
    /// <summary>
    /// Fetches the roster at most once and reuses it while HasRoster is true. If the fetch throws
    /// while offline mode is on and a user is signed in, a roster of one entry, the signed-in user,
    /// is used so Upper and Lower can still be chosen. In any other failure SetRoster is not
    /// called, and the error text goes to both the overlay message and the footer.
    /// </summary>
    internal static async System.Threading.Tasks.Task EnsureAutoDataPreviewStaffRosterAsync(this MainWindow window) { if (window.orderStaffWorkflow.HasRoster) return; try { window.orderStaffWorkflow.SetRoster(await window.api.GetOrderStaffAsync(window.lifetime.Token)); } catch (Exception ex) { if (window.api.IsOfflineMode && window.currentUserId > 0) { window.orderStaffWorkflow.SetRoster(new[] { new OrderStaffSummary(window.currentUserId, MainWindow.FirstNonBlank(window.currentUserName, "Current User"), "Current user", true) }); window.AutoDataPreviewTechMessage = "Store roster is not cached. The signed-in user is available for Upper and Lower."; return; } window.AutoDataPreviewTechMessage = "Team list could not be loaded. " + ex.Message; window.FooterRight = window.AutoDataPreviewTechMessage; } }
    /// <summary>
    /// Accepts either the staff entry itself or an ActionCard whose Payload holds one; anything
    /// else is ignored. Cards are rebuilt after the id changes so the SELECTED label and accent
    /// move to the new choice. The bay is then saved so the choice stays with it. Upper and Lower
    /// are set on their own, so one person may fill both.
    /// </summary>
    internal static void SelectAutoDataPreviewTech(this MainWindow window, object parameter, bool upper) { var staff = parameter as OrderStaffSummary ?? (parameter as ActionCard)?.Payload as OrderStaffSummary; if (staff is null) return; if (upper) { window.autoDataPreviewUpperTechUserId = staff.UserId; window.autoDataPreviewUpperTechName = staff.Name; window.OnPropertyChanged(nameof(MainWindow.AutoDataPreviewUpperTechDisplay)); } else { window.autoDataPreviewLowerTechUserId = staff.UserId; window.autoDataPreviewLowerTechName = staff.Name; window.OnPropertyChanged(nameof(MainWindow.AutoDataPreviewLowerTechDisplay)); } window.AutoDataPreviewTechMessage = "Ready · Upper: " + window.AutoDataPreviewUpperTechDisplay + " · Lower: " + window.AutoDataPreviewLowerTechDisplay; RebuildAutoDataPreviewTechCards(window); SaveCurrentAutoDataPreviewBayState(window); }
    /// <summary>
    /// Zero is the "no tech" id, and the names are cleared along with it.
    /// </summary>
    internal static void ClearAutoDataPreviewTechs(this MainWindow window) { window.autoDataPreviewUpperTechUserId = 0; window.autoDataPreviewLowerTechUserId = 0; window.autoDataPreviewUpperTechName = ""; window.autoDataPreviewLowerTechName = ""; window.AutoDataPreviewTechMessage = "Upper and Lower tech selections were cleared for this preview bay."; window.OnPropertyChanged(nameof(MainWindow.AutoDataPreviewUpperTechDisplay)); window.OnPropertyChanged(nameof(MainWindow.AutoDataPreviewLowerTechDisplay)); RebuildAutoDataPreviewTechCards(window); SaveCurrentAutoDataPreviewBayState(window); }
    /// <summary>
    /// Only hides the overlay; the tech choices were already saved to the bay when each one was
    /// made.
    /// </summary>
    internal static void CloseAutoDataTechOverlay(this MainWindow window) { window.showAutoDataTechOverlay = false; window.OnPropertyChanged(nameof(MainWindow.AutoDataTechOverlayVisibility)); }
    /// <summary>
    /// Builds two parallel card lists, one Upper and one Lower card per roster member, tagged with
    /// the user id (user 42 gives "ad-upper-42" and "ad-lower-42"). A card whose user id matches
    /// the current pick shows "SELECTED", is marked IsSelected and uses the orange accent. The
    /// other cards show "UPPER" in blue or "LOWER" in green. Each card carries the staff entry as
    /// Payload, which SelectAutoDataPreviewTech reads back.
    /// </summary>
    internal static void RebuildAutoDataPreviewTechCards(this MainWindow window) { window.AutoDataPreviewUpperTechCards.Clear(); window.AutoDataPreviewLowerTechCards.Clear(); foreach (var staff in window.orderStaffWorkflow.Roster) { window.AutoDataPreviewUpperTechCards.Add(new ActionCard { Id = "ad-upper-" + staff.UserId, Title = staff.Name, Subtitle = staff.Role, Meta = window.autoDataPreviewUpperTechUserId == staff.UserId ? "SELECTED" : "UPPER", Icon = "\uE90F", Accent = window.autoDataPreviewUpperTechUserId == staff.UserId ? window.orange : window.blue, IsSelected = window.autoDataPreviewUpperTechUserId == staff.UserId, Payload = staff }); window.AutoDataPreviewLowerTechCards.Add(new ActionCard { Id = "ad-lower-" + staff.UserId, Title = staff.Name, Subtitle = staff.Role, Meta = window.autoDataPreviewLowerTechUserId == staff.UserId ? "SELECTED" : "LOWER", Icon = "\uE77B", Accent = window.autoDataPreviewLowerTechUserId == staff.UserId ? window.orange : window.green, IsSelected = window.autoDataPreviewLowerTechUserId == staff.UserId, Payload = staff }); } }
    /// <summary>
    /// Sets LineNumber to each line's 1-based position, so three lines become 1, 2, 3 whatever
    /// numbers they had before.
    /// </summary>
    internal static void RenumberAutoDataPreviewInvoiceLines(this MainWindow window) { for (var i = 0; i < window.AutoDataPreviewInvoiceLines.Count; i++) window.AutoDataPreviewInvoiceLines[i].LineNumber = i + 1; }
    /// <summary>
    /// Saves the bay, clears old results and copies the committed customer into the draft. The
    /// overlay opens on the edit step if any of name, account, phone, street or zip is non-blank;
    /// otherwise it opens on the search step. Focus is queued at Input priority so it runs after
    /// the step change has been applied to the UI. In edit mode the name text is also selected, so
    /// typing replaces it.
    /// </summary>
    internal static void ShowAutoDataCustomerOverlay(this MainWindow window) { SaveCurrentAutoDataPreviewBayState(window); window.AutoDataPreviewCustomerResults.Clear(); window.AutoDataPreviewCustomerSelection = null; CopyAutoDataPreviewCustomerToDraft(window); var hasSelectedCustomer = !string.IsNullOrWhiteSpace(window.AutoDataPreviewCustomerName) || !string.IsNullOrWhiteSpace(window.AutoDataPreviewAccountNumber) || !string.IsNullOrWhiteSpace(window.AutoDataPreviewPhone) || !string.IsNullOrWhiteSpace(window.AutoDataPreviewStreet) || !string.IsNullOrWhiteSpace(window.AutoDataPreviewZip); window.AutoDataPreviewCustomerSearchText = ""; window.AutoDataPreviewCustomerSearchMessage = hasSelectedCustomer ? "Review the selected customer, or choose a different customer." : "Search saved customers by name, phone, or email."; SetAutoDataPreviewCustomerOverlayStep(window, hasSelectedCustomer ? "edit" : "search"); window.showAutoDataCustomerOverlay = true; window.OnPropertyChanged(nameof(MainWindow.AutoDataCustomerOverlayVisibility)); window.Dispatcher.BeginInvoke(() => { if (hasSelectedCustomer) { window.AutoDataPreviewCustomerDraftNameBox?.Focus(); Keyboard.Focus(window.AutoDataPreviewCustomerDraftNameBox); window.AutoDataPreviewCustomerDraftNameBox?.SelectAll(); } else { window.AutoDataPreviewCustomerSearchBox?.Focus(); Keyboard.Focus(window.AutoDataPreviewCustomerSearchBox); } }, System.Windows.Threading.DispatcherPriority.Input); }
    /// <summary>
    /// Hides the overlay without applying the draft, so unconfirmed edits are dropped from the
    /// committed fields.
    /// </summary>
    internal static void CloseAutoDataCustomerOverlay(this MainWindow window) { window.showAutoDataCustomerOverlay = false; window.OnPropertyChanged(nameof(MainWindow.AutoDataCustomerOverlayVisibility)); }
    /// <summary>
    /// The draft must be applied before the save, or the bay would keep the old customer values.
    /// </summary>
    internal static void SaveAndCloseAutoDataCustomerOverlay(this MainWindow window) { ApplyAutoDataPreviewCustomerDraft(window); SaveCurrentAutoDataPreviewBayState(window); CloseAutoDataCustomerOverlay(window); }
    /// <summary>
    /// Trims the text and requires at least 2 characters; shorter text only shows a hint and puts
    /// focus back in the box. The in-progress flag makes a second call return at once while a
    /// search is running, and the finally block always resets it and hides the spinner. Results
    /// replace the list. Exactly one match is preselected and any other count clears the selection,
    /// so with 3 matches the message reads "3 customers matched". Failures are logged and their
    /// message is shown.
    /// </summary>
    internal static async System.Threading.Tasks.Task SearchAutoDataPreviewCustomersAsync(this MainWindow window) { var searchText = window.AutoDataPreviewCustomerSearchText.Trim(); if (searchText.Length < 2) { window.AutoDataPreviewCustomerSearchMessage = "Enter at least 2 characters to search customers."; window.Dispatcher.BeginInvoke(() => { window.AutoDataPreviewCustomerSearchBox?.Focus(); Keyboard.Focus(window.AutoDataPreviewCustomerSearchBox); }, System.Windows.Threading.DispatcherPriority.Input); return; } if (window.autoDataPreviewCustomerSearchInProgress) return; window.autoDataPreviewCustomerSearchInProgress = true; window.OnPropertyChanged(nameof(MainWindow.AutoDataPreviewCustomerSearchInProgress)); window.OnPropertyChanged(nameof(MainWindow.AutoDataPreviewCustomerSearchSpinnerVisibility)); try { var results = await window.api.SearchCustomersAsync(searchText, window.lifetime.Token); window.AutoDataPreviewCustomerResults.Clear(); foreach (var customer in results) window.AutoDataPreviewCustomerResults.Add(customer); window.AutoDataPreviewCustomerSelection = results.Count == 1 ? results[0] : null; window.AutoDataPreviewCustomerSearchMessage = results.Count == 0 ? "No saved customer matched. Use Add New Customer for this preview bay." : results.Count == 1 ? "One customer matched and is ready to use." : $"{results.Count} customers matched. Choose the correct customer."; } catch (Exception ex) { FileLogger.Error("AutoData preview customer search failed.", ex); window.AutoDataPreviewCustomerSearchMessage = ex.Message; } finally { window.autoDataPreviewCustomerSearchInProgress = false; window.OnPropertyChanged(nameof(MainWindow.AutoDataPreviewCustomerSearchInProgress)); window.OnPropertyChanged(nameof(MainWindow.AutoDataPreviewCustomerSearchSpinnerVisibility)); } }
    /// <summary>
    /// The string "walkin" (any casing) clears the customer and closes the overlay. Otherwise the
    /// passed customer is used, or the current result selection if none was passed. The chosen
    /// customer goes only into the draft and the edit step, so nothing is committed until the
    /// overlay is confirmed.
    /// </summary>
    internal static void SelectAutoDataPreviewCustomer(this MainWindow window, object parameter) { if ((parameter as string)?.Equals("walkin", StringComparison.OrdinalIgnoreCase) == true) { ClearAutoDataPreviewCustomerAndClose(window); return; } var selectedCustomer = parameter as CustomerSummary ?? window.AutoDataPreviewCustomerSelection; if (selectedCustomer is null) { window.AutoDataPreviewCustomerSearchMessage = "Search for a customer or choose one from the results first."; return; } LoadAutoDataPreviewCustomerDraft(window, selectedCustomer); window.AutoDataPreviewCustomerSearchMessage = "Review or edit this customer, then confirm to use it."; SetAutoDataPreviewCustomerOverlayStep(window, "edit"); window.Dispatcher.BeginInvoke(() => { window.AutoDataPreviewCustomerDraftNameBox?.Focus(); Keyboard.Focus(window.AutoDataPreviewCustomerDraftNameBox); window.AutoDataPreviewCustomerDraftNameBox?.SelectAll(); }, System.Windows.Threading.DispatcherPriority.Input); }
    /// <summary>
    /// Blanks every draft field and the selection, so the edit step starts empty for a customer not
    /// yet saved.
    /// </summary>
    internal static void StartNewAutoDataPreviewCustomerDraft(this MainWindow window) { window.AutoDataPreviewCustomerSelection = null; window.AutoDataPreviewCustomerDraftName = ""; window.AutoDataPreviewCustomerDraftAccountNumber = ""; window.AutoDataPreviewCustomerDraftStreet = ""; window.AutoDataPreviewCustomerDraftZip = ""; window.AutoDataPreviewCustomerDraftPhone = ""; window.AutoDataPreviewCustomerSearchMessage = "Enter the new customer details, then confirm to use it on this preview bay."; SetAutoDataPreviewCustomerOverlayStep(window, "edit"); window.Dispatcher.BeginInvoke(() => { window.AutoDataPreviewCustomerDraftNameBox?.Focus(); Keyboard.Focus(window.AutoDataPreviewCustomerDraftNameBox); }, System.Windows.Threading.DispatcherPriority.Input); }
    /// <summary>
    /// Returns to searching without touching the draft or the committed customer; the old search
    /// text is selected for quick retyping.
    /// </summary>
    internal static void ShowAutoDataPreviewCustomerSearchStep(this MainWindow window) { window.AutoDataPreviewCustomerSelection = null; window.AutoDataPreviewCustomerSearchMessage = "Search saved customers by name, phone, or email."; SetAutoDataPreviewCustomerOverlayStep(window, "search"); window.Dispatcher.BeginInvoke(() => { window.AutoDataPreviewCustomerSearchBox?.Focus(); Keyboard.Focus(window.AutoDataPreviewCustomerSearchBox); window.AutoDataPreviewCustomerSearchBox?.SelectAll(); }, System.Windows.Threading.DispatcherPriority.Input); }
    /// <summary>
    /// Blanks the committed customer and the draft, saves the now-empty customer into the bay, then
    /// closes.
    /// </summary>
    internal static void ClearAutoDataPreviewCustomerAndClose(this MainWindow window) { window.AutoDataPreviewCustomerName = ""; window.AutoDataPreviewAccountNumber = ""; window.AutoDataPreviewStreet = ""; window.AutoDataPreviewZip = ""; window.AutoDataPreviewPhone = ""; ClearAutoDataPreviewCustomerDraft(window); SaveCurrentAutoDataPreviewBayState(window); CloseAutoDataCustomerOverlay(window); }
    /// <summary>
    /// Starts the draft from the committed values, so cancelling leaves them unchanged.
    /// </summary>
    internal static void CopyAutoDataPreviewCustomerToDraft(this MainWindow window) { window.AutoDataPreviewCustomerDraftName = window.AutoDataPreviewCustomerName; window.AutoDataPreviewCustomerDraftAccountNumber = window.AutoDataPreviewAccountNumber; window.AutoDataPreviewCustomerDraftStreet = window.AutoDataPreviewStreet; window.AutoDataPreviewCustomerDraftZip = window.AutoDataPreviewZip; window.AutoDataPreviewCustomerDraftPhone = window.AutoDataPreviewPhone; }
    /// <summary>
    /// The account number is taken from the customer's Id only when it is positive, formatted
    /// without culture grouping (for example 1024 gives "1024"). For other Ids the previous draft
    /// value is kept. When Phone is blank, part 0 of Contact as returned by ContactPart is used
    /// instead.
    /// </summary>
    internal static void LoadAutoDataPreviewCustomerDraft(this MainWindow window, CustomerSummary customer) { window.AutoDataPreviewCustomerSelection = customer; window.AutoDataPreviewCustomerDraftName = customer.DisplayName; window.AutoDataPreviewCustomerDraftAccountNumber = customer.Id > 0 ? customer.Id.ToString(System.Globalization.CultureInfo.InvariantCulture) : window.AutoDataPreviewCustomerDraftAccountNumber; window.AutoDataPreviewCustomerDraftStreet = customer.Address; window.AutoDataPreviewCustomerDraftZip = customer.PostalCode; window.AutoDataPreviewCustomerDraftPhone = MainWindow.FirstNonBlank(customer.Phone, ProductNavigationPolicy.ContactPart(customer.Contact, 0)); }
    /// <summary>
    /// Blanks all five draft fields and leaves the committed customer as it is.
    /// </summary>
    internal static void ClearAutoDataPreviewCustomerDraft(this MainWindow window) { window.AutoDataPreviewCustomerDraftName = ""; window.AutoDataPreviewCustomerDraftAccountNumber = ""; window.AutoDataPreviewCustomerDraftStreet = ""; window.AutoDataPreviewCustomerDraftZip = ""; window.AutoDataPreviewCustomerDraftPhone = ""; }
    /// <summary>
    /// Commits the draft, trimming each field, so "  Main St " is stored as "Main St".
    /// </summary>
    internal static void ApplyAutoDataPreviewCustomerDraft(this MainWindow window) { window.AutoDataPreviewCustomerName = window.AutoDataPreviewCustomerDraftName.Trim(); window.AutoDataPreviewAccountNumber = window.AutoDataPreviewCustomerDraftAccountNumber.Trim(); window.AutoDataPreviewStreet = window.AutoDataPreviewCustomerDraftStreet.Trim(); window.AutoDataPreviewZip = window.AutoDataPreviewCustomerDraftZip.Trim(); window.AutoDataPreviewPhone = window.AutoDataPreviewCustomerDraftPhone.Trim(); }
    /// <summary>
    /// Any value other than "edit" (any casing) is treated as "search". If the step is already
    /// current the method returns before raising any notifications. Otherwise it refreshes every
    /// binding that depends on the step: the visibilities, the title, the subtitle and the caption.
    /// </summary>
    internal static void SetAutoDataPreviewCustomerOverlayStep(this MainWindow window, string step) { var normalizedStep = string.Equals(step, "edit", StringComparison.OrdinalIgnoreCase) ? "edit" : "search"; if (string.Equals(window.autoDataPreviewCustomerOverlayStep, normalizedStep, StringComparison.OrdinalIgnoreCase)) return; window.autoDataPreviewCustomerOverlayStep = normalizedStep; window.OnPropertyChanged(nameof(MainWindow.AutoDataPreviewCustomerIsSearchStep)); window.OnPropertyChanged(nameof(MainWindow.AutoDataPreviewCustomerSearchStepVisibility)); window.OnPropertyChanged(nameof(MainWindow.AutoDataPreviewCustomerEditStepVisibility)); window.OnPropertyChanged(nameof(MainWindow.AutoDataPreviewCustomerOverlayTitle)); window.OnPropertyChanged(nameof(MainWindow.AutoDataPreviewCustomerOverlaySubtitle)); window.OnPropertyChanged(nameof(MainWindow.AutoDataPreviewCustomerEditCaption)); }
    /// <summary>
    /// The parameter is parsed as an invariant-culture integer and must lie between 1 and the
    /// number of bay slots; anything else is ignored. The outgoing bay is saved before
    /// autoDataPreviewSelectedBay changes, because saving writes to the slot of the selected bay.
    /// Bay "3" then loads slot index 2.
    /// </summary>
    internal static void SelectAutoDataPreviewBay(this MainWindow window, object parameter) { if (int.TryParse(parameter?.ToString(), System.Globalization.NumberStyles.Integer, System.Globalization.CultureInfo.InvariantCulture, out var bay) && bay is >= 1 && bay <= window.autoDataPreviewBayStates.Length) { SaveCurrentAutoDataPreviewBayState(window); window.autoDataPreviewSelectedBay = bay; LoadAutoDataPreviewBayState(window, window.autoDataPreviewBayStates[bay - 1]); window.OnPropertyChanged(nameof(MainWindow.AutoDataPreviewExtraBayVisibility)); window.OnPropertyChanged(nameof(MainWindow.AutoDataPreviewBayQueueScrollBarVisibility)); } }
    /// <summary>
    /// Falls back to the current result selection when no vehicle is passed, and stops if
    /// VehicleLookupController's identity check rejects it. A change of vehicle id, VIN or plate
    /// (case-insensitive) counts as a new vehicle. It removes the oil, extra-oil and oil-filter
    /// lines and resets every oil choice: viscosity, type back to "Conventional", quarts to 0 and
    /// the catalog capacity values. Picking the same vehicle again keeps these.
    /// </summary>
    internal static void SelectAutoDataPreviewVehicle(this MainWindow window, object parameter) { var selectedVehicle = parameter as VehicleSummary ?? window.AutoDataPreviewVehicleSelection; if (selectedVehicle is null) { window.AutoDataPreviewVehicleSearchMessage = "Search for a vehicle or choose one from the results first."; return; } if (!VehicleLookupController.ConfirmCarfaxVehicleIdentity(window, selectedVehicle)) { return; } var vehicleContextChanged = window.autoDataPreviewVehicleId != selectedVehicle.Id || !string.Equals(window.AutoDataPreviewVin, selectedVehicle.Vin, StringComparison.OrdinalIgnoreCase) || !string.Equals(window.AutoDataPreviewPlateNumber, selectedVehicle.Plate, StringComparison.OrdinalIgnoreCase); if (vehicleContextChanged) { window.RemoveAutoDataPreviewVehicleDependentLines("oil", "oil_extra", "oil_filter"); window.AutoDataPreviewLastOil = ""; window.AutoDataPreviewQuantity = ""; window.AutoDataPreviewLastFilter = ""; window.selectedViscosity = ""; window.selectedOilType = "Conventional"; window.matchedOilViscosities.Clear(); window.selectedQuarts = 0m; window.selectedOilCapacityFromVehicleCatalog = false; window.selectedOilCapacityWithoutFilterQuarts = null; window.selectedOilFilterAllowanceQuarts = null; window.selectedOilCapacityIncludesFilter = null; }
        // Uses the first non-blank of: display name, year/make/model joined, plate, VIN, and the
        // fixed "Selected vehicle".
        var carId = MainWindow.FirstNonBlank(selectedVehicle.DisplayName, ProductNavigationPolicy.CompactJoin(selectedVehicle.Year, selectedVehicle.Make, selectedVehicle.Model), selectedVehicle.Plate, selectedVehicle.Vin, "Selected vehicle");
        window.autoDataPreviewVehicleId = selectedVehicle.Id;
        // Keeps the current customer name when the vehicle carries none.
        window.AutoDataPreviewCustomerName = MainWindow.FirstNonBlank(selectedVehicle.CustomerName, window.AutoDataPreviewCustomerName);
        // Only a positive CustomerId replaces the account number.
        window.AutoDataPreviewAccountNumber = selectedVehicle.CustomerId > 0 ? selectedVehicle.CustomerId.ToString(System.Globalization.CultureInfo.InvariantCulture) : window.AutoDataPreviewAccountNumber;
        window.AutoDataPreviewVin = selectedVehicle.Vin;
        // A positive odometer is formatted with grouping in the current culture (45210 becomes
        // "45,210" under en-US); otherwise the mileage already entered is kept.
        window.AutoDataPreviewMileage = selectedVehicle.Odometer is > 0 ? selectedVehicle.Odometer.Value.ToString("N0", System.Globalization.CultureInfo.CurrentCulture) : window.AutoDataPreviewMileage;
        window.AutoDataPreviewCarId = carId;
        window.AutoDataPreviewInspect = "";
        window.AutoDataPreviewPlateNumber = selectedVehicle.Plate;
        // Prefers the vehicle's previous-oil hint. Without a hint the old value survives only when
        // the vehicle did not change, because a changed vehicle already had it cleared above.
        window.AutoDataPreviewLastOil = MainWindow.FirstNonBlank(selectedVehicle.PreviousOilHint, vehicleContextChanged ? "" : window.AutoDataPreviewLastOil);
        // A positive previous quantity is formatted with at most one decimal, so 5 gives "5" and
        // 4.5 gives "4.5". Otherwise the same keep-or-blank rule as last oil applies.
        window.AutoDataPreviewQuantity = selectedVehicle.PreviousOilQuantity is > 0m ? selectedVehicle.PreviousOilQuantity.Value.ToString("0.#", System.Globalization.CultureInfo.CurrentCulture) : (vehicleContextChanged ? "" : window.AutoDataPreviewQuantity);
        window.AutoDataPreviewLastFilter = "";
        // The bay text must be set before saving, because SaveCurrentAutoDataPreviewBayState reads
        // BayText from the bay text properties.
        SetAutoDataPreviewBayText(window, carId);
        SaveCurrentAutoDataPreviewBayState(window);
        // Resets the service menu, which only happens while the one-screen preview is shown.
        RefreshAutoDataPreviewServiceMenuForVehicleContextChange(window);
        AutoDataPreviewController.CloseAutoDataVehicleFinderOverlay(window);
        // The oil-spec load is started with the bay number current at this point, and only for
        // vehicles with a positive id.
        if (selectedVehicle.Id > 0) VehicleSpecsController.LoadSelectedVehicleOilSpecsAsync(window, selectedVehicle.Id, 0L, window.autoDataPreviewSelectedBay); }
    /// <summary>
    /// Counts how many of the fifteen bay texts are non-blank; whitespace counts as empty.
    /// </summary>
    internal static int AutoDataPreviewActiveBayCount(this MainWindow window) { var count = 0; foreach (var bayText in new[] { window.AutoDataPreviewBay1Text, window.AutoDataPreviewBay2Text, window.AutoDataPreviewBay3Text, window.AutoDataPreviewBay4Text, window.AutoDataPreviewBay5Text, window.AutoDataPreviewBay6Text, window.AutoDataPreviewBay7Text, window.AutoDataPreviewBay8Text, window.AutoDataPreviewBay9Text, window.AutoDataPreviewBay10Text, window.AutoDataPreviewBay11Text, window.AutoDataPreviewBay12Text, window.AutoDataPreviewBay13Text, window.AutoDataPreviewBay14Text, window.AutoDataPreviewBay15Text }) if (!string.IsNullOrWhiteSpace(bayText)) count++; return count; }
    /// <summary>
    /// Extra bays are shown when bay 7 or later is selected, when at least 6 bays are in use, or
    /// when any of bays 7 to 15 has text. For example, with bays 1 to 6 all in use the count
    /// reaches 6 and they show.
    /// </summary>
    internal static bool AutoDataPreviewShouldShowExtraBays(this MainWindow window) { return window.autoDataPreviewSelectedBay > 6 || AutoDataPreviewActiveBayCount(window) >= 6 || !string.IsNullOrWhiteSpace(window.AutoDataPreviewBay7Text) || !string.IsNullOrWhiteSpace(window.AutoDataPreviewBay8Text) || !string.IsNullOrWhiteSpace(window.AutoDataPreviewBay9Text) || !string.IsNullOrWhiteSpace(window.AutoDataPreviewBay10Text) || !string.IsNullOrWhiteSpace(window.AutoDataPreviewBay11Text) || !string.IsNullOrWhiteSpace(window.AutoDataPreviewBay12Text) || !string.IsNullOrWhiteSpace(window.AutoDataPreviewBay13Text) || !string.IsNullOrWhiteSpace(window.AutoDataPreviewBay14Text) || !string.IsNullOrWhiteSpace(window.AutoDataPreviewBay15Text); }
    /// <summary>
    /// Refreshes the changed bay's display property along with the active-bay text and the two
    /// visibilities that depend on how full the queue is.
    /// </summary>
    internal static void NotifyAutoDataPreviewBayQueueState(this MainWindow window, string displayPropertyName) { window.OnPropertyChanged(nameof(MainWindow.AutoDataPreviewActiveBayText)); window.OnPropertyChanged(displayPropertyName); window.OnPropertyChanged(nameof(MainWindow.AutoDataPreviewExtraBayVisibility)); window.OnPropertyChanged(nameof(MainWindow.AutoDataPreviewBayQueueScrollBarVisibility)); }
    /// <summary>
    /// A blank bay shows "Open"; other text is trimmed, so " Civic " shows "Civic".
    /// </summary>
    internal static string BayQueueDisplayText(string value) { return string.IsNullOrWhiteSpace(value) ? "Open" : value.Trim(); }
    /// <summary>
    /// Acts only while the one-screen preview is shown and a ComboBoxItem is selected, and voids
    /// only for the "Current sale" label. The finally block always puts the drop-down back on item
    /// 0, so picking the same entry again raises SelectionChanged again.
    /// </summary>
    internal static void AutoDataPreviewVoidDropDown_SelectionChanged(this MainWindow window, object sender, System.Windows.Controls.SelectionChangedEventArgs e) { if (!window.showAutoDataOneScreenPreview || sender is not System.Windows.Controls.ComboBox combo || combo.SelectedItem is not System.Windows.Controls.ComboBoxItem item) { return; } try { var label = item.Content?.ToString(); if (string.Equals(label, "Current sale", StringComparison.OrdinalIgnoreCase)) { VoidCurrentAutoDataPreviewSale(window); } } finally { combo.SelectedIndex = 0; } }
    /// <summary>
    /// Ignores a selected bay outside the slot range. The slot is cleared first and then loaded
    /// back, so every window field takes the empty values. The bay text is blanked so the queue
    /// shows it as Open. The service menu is reset, and all six overlays are hidden with a
    /// notification for each.
    /// </summary>
    internal static void VoidCurrentAutoDataPreviewSale(this MainWindow window) { if (window.autoDataPreviewSelectedBay < 1 || window.autoDataPreviewSelectedBay > window.autoDataPreviewBayStates.Length) return; ClearAutoDataPreviewBayState(window.autoDataPreviewBayStates[window.autoDataPreviewSelectedBay - 1]); SetAutoDataPreviewBayText(window, ""); LoadAutoDataPreviewBayState(window, window.autoDataPreviewBayStates[window.autoDataPreviewSelectedBay - 1]); AutoDataServicesController.ResetAutoDataPreviewServiceMenu(window); window.showAutoDataVehicleFinderOverlay = false; window.showAutoDataCustomerOverlay = false; window.showAutoDataTechOverlay = false; window.showAutoDataEnhancedServicesOverlay = false; window.showAutoDataLineOverlay = false; window.showAutoDataPaymentOverlay = false; window.OnPropertyChanged(nameof(MainWindow.AutoDataVehicleFinderOverlayVisibility)); window.OnPropertyChanged(nameof(MainWindow.AutoDataCustomerOverlayVisibility)); window.OnPropertyChanged(nameof(MainWindow.AutoDataTechOverlayVisibility)); window.OnPropertyChanged(nameof(MainWindow.AutoDataEnhancedServicesOverlayVisibility)); window.OnPropertyChanged(nameof(MainWindow.AutoDataLineOverlayVisibility)); window.OnPropertyChanged(nameof(MainWindow.AutoDataPaymentOverlayVisibility)); window.FooterRight = $"Bay {window.autoDataPreviewSelectedBay} current sale cleared; bay is Open."; }
    /// <summary>
    /// Resets every field to its empty value: ids to 0, text to "", discount and coupon to "0.00"
    /// in "$" mode. The invoice line list and the deleted server item ids are emptied.
    /// </summary>
    internal static void ClearAutoDataPreviewBayState(AutoDataPreviewBayState state) { state.OrderId = 0; state.OrderNumber = ""; state.StickerPrintedForOrder = false; state.BayText = ""; state.CustomerName = ""; state.AccountNumber = ""; state.Vin = ""; state.Street = ""; state.Mileage = ""; state.CarId = ""; state.Zip = ""; state.Inspect = ""; state.PlateNumber = ""; state.VehicleId = 0; state.LastOil = ""; state.Phone = ""; state.Quantity = ""; state.LastFilter = ""; state.UpperTechUserId = 0; state.LowerTechUserId = 0; state.UpperTechName = ""; state.LowerTechName = ""; state.DiscountText = "0.00"; state.CouponText = "0.00"; state.DiscountMode = "$"; state.CouponMode = "$"; state.InvoiceLines.Clear(); state.DeletedServerItemIds.Clear(); }
    /// <summary>
    /// Does nothing for an out-of-range selected bay. The order id is taken from the active order
    /// only when it is positive and the current screen is "one-screen-ad-preview"; otherwise the
    /// stored id stays. A blank active order number also keeps the stored one. Invoice lines go
    /// into a new list, each passed to CopyAutoDataPreviewInvoiceLine with its 1-based position.
    /// StickerPrintedForOrder and DeletedServerItemIds are not written here.
    /// </summary>
    internal static void SaveCurrentAutoDataPreviewBayState(this MainWindow window) { if (window.autoDataPreviewSelectedBay < 1 || window.autoDataPreviewSelectedBay > window.autoDataPreviewBayStates.Length) return; var state = window.autoDataPreviewBayStates[window.autoDataPreviewSelectedBay - 1]; state.OrderId = window.activeOrderId is > 0 && window.currentScreen == "one-screen-ad-preview" ? window.activeOrderId.Value : state.OrderId; state.OrderNumber = MainWindow.FirstNonBlank(window.activeOrderNumber, state.OrderNumber); state.BayText = AutoDataPreviewBayText(window, window.autoDataPreviewSelectedBay); state.CustomerName = window.AutoDataPreviewCustomerName; state.AccountNumber = window.AutoDataPreviewAccountNumber; state.Vin = window.AutoDataPreviewVin; state.Street = window.AutoDataPreviewStreet; state.Mileage = window.AutoDataPreviewMileage; state.CarId = window.AutoDataPreviewCarId; state.Zip = window.AutoDataPreviewZip; state.Inspect = window.AutoDataPreviewInspect; state.PlateNumber = window.AutoDataPreviewPlateNumber; state.VehicleId = window.autoDataPreviewVehicleId; state.LastOil = window.AutoDataPreviewLastOil; state.Phone = window.AutoDataPreviewPhone; state.Quantity = window.AutoDataPreviewQuantity; state.LastFilter = window.AutoDataPreviewLastFilter; state.UpperTechUserId = window.autoDataPreviewUpperTechUserId; state.LowerTechUserId = window.autoDataPreviewLowerTechUserId; state.UpperTechName = window.autoDataPreviewUpperTechName; state.LowerTechName = window.autoDataPreviewLowerTechName; state.DiscountText = window.AutoDataPreviewDiscountText; state.CouponText = window.AutoDataPreviewCouponText; state.DiscountMode = window.autoDataPreviewDiscountMode; state.CouponMode = window.autoDataPreviewCouponMode; state.InvoiceLines = window.AutoDataPreviewInvoiceLines.Select(static (line, index) => AutoDataPreviewLinePolicy.CopyAutoDataPreviewInvoiceLine(line, index + 1)).ToList(); }
    /// <summary>
    /// Skipped while the one-screen preview is hidden; otherwise it resets the menu, closes the
    /// services drop-down and refreshes the enhanced-services bindings.
    /// </summary>
    internal static void RefreshAutoDataPreviewServiceMenuForVehicleContextChange(this MainWindow window) { if (!window.showAutoDataOneScreenPreview) return; AutoDataServicesController.ResetAutoDataPreviewServiceMenu(window); window.AutoDataPreviewServicesDropDownOpen = false; AutoDataServicesController.NotifyAutoDataPreviewEnhancedBindings(window); }
    /// <summary>
    /// Maps bays 1 to 15 to their text properties; any other number gives "".
    /// </summary>
    internal static string AutoDataPreviewBayText(this MainWindow window, int bay) { return bay switch { 1 => window.AutoDataPreviewBay1Text, 2 => window.AutoDataPreviewBay2Text, 3 => window.AutoDataPreviewBay3Text, 4 => window.AutoDataPreviewBay4Text, 5 => window.AutoDataPreviewBay5Text, 6 => window.AutoDataPreviewBay6Text, 7 => window.AutoDataPreviewBay7Text, 8 => window.AutoDataPreviewBay8Text, 9 => window.AutoDataPreviewBay9Text, 10 => window.AutoDataPreviewBay10Text, 11 => window.AutoDataPreviewBay11Text, 12 => window.AutoDataPreviewBay12Text, 13 => window.AutoDataPreviewBay13Text, 14 => window.AutoDataPreviewBay14Text, 15 => window.AutoDataPreviewBay15Text, _ => "" }; }
    /// <summary>
    /// Writes to the selected bay's text property; a selection outside 1 to 15 changes nothing.
    /// </summary>
    internal static void SetAutoDataPreviewBayText(this MainWindow window, string value) { switch (window.autoDataPreviewSelectedBay) { case 1: window.AutoDataPreviewBay1Text = value; break; case 2: window.AutoDataPreviewBay2Text = value; break; case 3: window.AutoDataPreviewBay3Text = value; break; case 4: window.AutoDataPreviewBay4Text = value; break; case 5: window.AutoDataPreviewBay5Text = value; break; case 6: window.AutoDataPreviewBay6Text = value; break; case 7: window.AutoDataPreviewBay7Text = value; break; case 8: window.AutoDataPreviewBay8Text = value; break; case 9: window.AutoDataPreviewBay9Text = value; break; case 10: window.AutoDataPreviewBay10Text = value; break; case 11: window.AutoDataPreviewBay11Text = value; break; case 12: window.AutoDataPreviewBay12Text = value; break; case 13: window.AutoDataPreviewBay13Text = value; break; case 14: window.AutoDataPreviewBay14Text = value; break; case 15: window.AutoDataPreviewBay15Text = value; break; } }
}
