/*
 * Extension methods on MainWindow that run the one-screen bay preview. They open the screen, find,
 * search or hand-build a vehicle, and take payment for the selected bay. All state lives in
 * MainWindow fields: overlay flags, the shared search-in-progress flag, the 1-based selected bay
 * that indexes autoDataPreviewBayStates, and the payment method and entry text. Most methods
 * therefore end by raising OnPropertyChanged for the computed properties the view binds to.
 * Payment is a two-step path: ShowAutoDataPaymentOverlayAsync makes sure the bay has a server
 * order and opens the pad, then CompleteAutoDataPreviewPaymentAsync syncs lines and discounts,
 * closes the order with one payment line, prints receipts and clears the bay.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Text.Json;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;

namespace MelreVo
{
    internal static class AutoDataPreviewController
    {
        /// <summary>
        /// Switches the shell to the preview screen. The style overlay and every preview overlay
        /// are turned off first, so entering the screen never shows a finder or payment panel left
        /// over from earlier. The invoice lines and service menu are also reset. The flags are
        /// plain fields, so nothing in the view changes until the OnPropertyChanged calls further
        /// down run; a new overlay flag needs both a reset here and a notification below.
        /// </summary>
        internal static void ShowAutoDataOneScreenPreview(this MainWindow __mainWindow)
        {
            SettingsWorkspaceController.CloseOneScreenStyleOverlay(__mainWindow);
            __mainWindow.showAutoDataOneScreenPreview = true;
            __mainWindow.showAutoDataVehicleFinderOverlay = false;
            __mainWindow.showAutoDataCustomerOverlay = false;
            __mainWindow.showAutoDataTechOverlay = false;
            __mainWindow.showAutoDataEnhancedServicesOverlay = false;
            __mainWindow.showAutoDataLineOverlay = false;
            __mainWindow.showAutoDataPaymentOverlay = false;
            __mainWindow.autoDataPreviewEnhancedSelectionsEnabled = false;
            // Lines and menu are reset before the layout metrics are refreshed, so the metrics are
            // computed from the emptied invoice rather than the previous one.
            AutoDataServicesController.ResetAutoDataPreviewInvoiceLines(__mainWindow);
            AutoDataServicesController.ResetAutoDataPreviewServiceMenu(__mainWindow);
            AutoDataServicesController.RefreshAutoDataPreviewClock(__mainWindow);
            TouchKeyboardController.RefreshAutoDataPreviewInvoiceLayoutMetrics(__mainWindow);
            // The screen key and all header and subtitle texts are set before the notifications
            // and the RefreshShell call at the end, so the shell refresh sees the final state.
            __mainWindow.currentScreen = "one-screen-ad-preview";
            __mainWindow.HeaderEyebrow = "SyviDex POS Preview";
            __mainWindow.HeaderTitle = "Services";
            __mainWindow.ScreenTitle = "SyviDex POS design preview";
            __mainWindow.ScreenSubtitle = "Visual preview only. AutoData workflow actions will be connected in a later implementation.";
            // Every classic-flow form flag is switched off so that only the preview layer is
            // shown; the workspace and task-panel visibilities notified below are computed from
            // these fields.
            __mainWindow.showInput = false;
            __mainWindow.showInvoice = false;
            __mainWindow.showCustomerForm = false;
            __mainWindow.showVehicleForm = false;
            __mainWindow.showCashForm = false;
            __mainWindow.showFleetForm = false;
            __mainWindow.showPasswordForm = false;
            // Emptying Cards removes the classic card grid content; CardsVisibility is re-raised
            // below so the bound element picks up the change.
            __mainWindow.Cards.Clear();
            __mainWindow.OnPropertyChanged(nameof(__mainWindow.AutoDataOneScreenPreviewVisibility));
            __mainWindow.OnPropertyChanged(nameof(__mainWindow.AutoDataVehicleFinderOverlayVisibility));
            __mainWindow.OnPropertyChanged(nameof(__mainWindow.AutoDataCustomerOverlayVisibility));
            __mainWindow.OnPropertyChanged(nameof(__mainWindow.AutoDataTechOverlayVisibility));
            __mainWindow.OnPropertyChanged(nameof(__mainWindow.AutoDataEnhancedServicesOverlayVisibility));
            __mainWindow.OnPropertyChanged(nameof(__mainWindow.AutoDataLineOverlayVisibility));
            __mainWindow.OnPropertyChanged(nameof(__mainWindow.AutoDataPaymentOverlayVisibility));
            // Enhanced-services bindings are refreshed through the services controller, because
            // autoDataPreviewEnhancedSelectionsEnabled was reset above.
            AutoDataServicesController.NotifyAutoDataPreviewEnhancedBindings(__mainWindow);
            __mainWindow.OnPropertyChanged(nameof(__mainWindow.CardsVisibility));
            __mainWindow.OnPropertyChanged(nameof(__mainWindow.WorkspaceLayerVisibility));
            __mainWindow.OnPropertyChanged(nameof(__mainWindow.TaskPanelVisibility));
            __mainWindow.OnPropertyChanged(nameof(__mainWindow.BackVisibility));
            __mainWindow.OnPropertyChanged(nameof(__mainWindow.HeaderTitle));
            // RefreshShell runs last so it works from the fully updated screen key, headers and
            // visibility flags.
            ShellPresentationController.RefreshShell(__mainWindow, true);
        }
        /// <summary>
        /// Opens the vehicle finder in search mode. The current bay is saved first, so whatever it
        /// holds is stored before the manual-form fields, results and selection are wiped. The
        /// search box is prefilled through FirstNonBlank from the bay's plate, then its VIN. When
        /// the account number parses to a customer id, that customer's saved vehicles are preloaded
        /// in the background.
        /// </summary>
        internal static void ShowAutoDataVehicleFinderOverlay(this MainWindow __mainWindow)
        {
            AutoDataCustomerBayController.SaveCurrentAutoDataPreviewBayState(__mainWindow);
            __mainWindow.autoDataPreviewVehicleManualMode = false;
            // Manual mode is switched off and the cascading Year/Make/Model/Engine catalog is
            // cleared, so a later switch to the manual form starts from an empty cascade.
            OneScreenVehicleHistoryController.ClearOneScreenVehicleCatalog(__mainWindow);
            __mainWindow.OneScreenManualVinText = "";
            __mainWindow.OneScreenManualPlateText = "";
            __mainWindow.OneScreenManualPlateIsDealer = false;
            __mainWindow.OneScreenManualDecodeMessage = "";
            __mainWindow.AutoDataPreviewVehicleResults.Clear();
            __mainWindow.AutoDataPreviewVehicleSelection = null;
            // The prefill comes from the current bay, so reopening the finder for a vehicle
            // already on the bay shows its plate (or its VIN) ready to search again.
            __mainWindow.AutoDataPreviewVehicleSearchText = MainWindow.FirstNonBlank(__mainWindow.AutoDataPreviewPlateNumber, __mainWindow.AutoDataPreviewVin);
            // With a known customer this is only a placeholder;
            // LoadAutoDataPreviewCustomerVehiclesAsync replaces it with a count-based message when
            // the load finishes.
            __mainWindow.AutoDataPreviewVehicleSearchMessage = __mainWindow.AutoDataPreviewCustomerBackendId() > 0
                ? "Loading saved vehicles for " + __mainWindow.AutoDataPreviewCustomerName + "..."
                : "Search saved vehicles by exact VIN or plate. Plate lookup uses the selected store state.";
            __mainWindow.showAutoDataVehicleFinderOverlay = true;
            __mainWindow.OnPropertyChanged(nameof(__mainWindow.AutoDataVehicleFinderOverlayVisibility));
            __mainWindow.OnPropertyChanged(nameof(__mainWindow.AutoDataPreviewVehicleSearchVisibility));
            __mainWindow.OnPropertyChanged(nameof(__mainWindow.AutoDataPreviewVehicleManualVisibility));
            __mainWindow.OnPropertyChanged(nameof(__mainWindow.AutoDataPreviewVehicleFinderTitle));
            __mainWindow.OnPropertyChanged(nameof(__mainWindow.AutoDataPreviewVehicleFinderSubtitle));
            // Focus is queued at Input priority so it runs after the overlay has become visible
            // from the notifications above; WPF does not move focus to an element that is still
            // collapsed.
            __mainWindow.Dispatcher.BeginInvoke(new Action(() =>
            {
                __mainWindow.AutoDataPreviewVehicleSearchBox?.Focus();
                System.Windows.Input.Keyboard.Focus(__mainWindow.AutoDataPreviewVehicleSearchBox);
                __mainWindow.AutoDataPreviewVehicleSearchBox?.SelectAll();
            }), System.Windows.Threading.DispatcherPriority.Input);
            // The id is read again rather than reused from the message check above, but both calls
            // read the same account text, so they give the same result here.
            int customerId = __mainWindow.AutoDataPreviewCustomerBackendId();
            if (customerId > 0)
            {
                // The returned task is discarded so the overlay appears at once. The load method
                // catches and logs its own exceptions and always clears the spinner in its finally
                // block.
                _ = LoadAutoDataPreviewCustomerVehiclesAsync(__mainWindow, customerId, __mainWindow.AutoDataPreviewCustomerName);
            }
        }
        /// <summary>
        /// Only hides the finder; results, selection, manual-mode state and search text stay in
        /// their fields until the next ShowAutoDataVehicleFinderOverlay resets them.
        /// </summary>
        internal static void CloseAutoDataVehicleFinderOverlay(this MainWindow __mainWindow)
        {
            __mainWindow.showAutoDataVehicleFinderOverlay = false;
            __mainWindow.OnPropertyChanged(nameof(__mainWindow.AutoDataVehicleFinderOverlayVisibility));
        }
        /// <summary>
        /// Treats the preview account number as the server customer id. Example: " 42 " trims and
        /// parses to 42; "A42", "0", "-5" or "" all give 0. Callers use 0 to mean walk-in or no
        /// saved customer, and they compare against this value after awaits to detect that the
        /// account has changed.
        /// </summary>
        internal static int AutoDataPreviewCustomerBackendId(this MainWindow __mainWindow)
        {
            return int.TryParse(__mainWindow.AutoDataPreviewAccountNumber.Trim(), System.Globalization.NumberStyles.Integer, System.Globalization.CultureInfo.InvariantCulture, out int customerId) && customerId > 0
                ? customerId
                : 0;
        }
        /// <summary>
        /// Fills the finder results with the vehicles saved for customerId and preselects one if it
        /// can.
        /// </summary>
        internal static async Task LoadAutoDataPreviewCustomerVehiclesAsync(this MainWindow __mainWindow, int customerId, string customerName)
        {
            // This flag is shared with SearchAutoDataPreviewVehiclesAsync. If a search is already
            // running, the preload is dropped entirely and not queued for later.
            if (__mainWindow.autoDataPreviewVehicleSearchInProgress)
            {
                return;
            }

            __mainWindow.autoDataPreviewVehicleSearchInProgress = true;
            __mainWindow.OnPropertyChanged(nameof(__mainWindow.AutoDataPreviewVehicleSearchInProgress));
            __mainWindow.OnPropertyChanged(nameof(__mainWindow.AutoDataPreviewVehicleSearchSpinnerVisibility));
            try
            {
                // The window lifetime token cancels the request when the window shuts down; the
                // resulting exception is handled by the catch below.
                IReadOnlyList<VehicleSummary> vehicles = await __mainWindow.api.GetCustomerVehiclesAsync(customerId, __mainWindow.lifetime.Token);
                // Staleness check after the await. While the request was running, the user may
                // have closed the finder, switched to the manual form, or typed a different
                // account number. In any of those cases the list belongs to a customer or view
                // that is no longer shown, so it is dropped.
                if (!__mainWindow.showAutoDataVehicleFinderOverlay
                    || __mainWindow.autoDataPreviewVehicleManualMode
                    || __mainWindow.AutoDataPreviewCustomerBackendId() != customerId)
                {
                    return;
                }

                // Results are replaced, not merged, so a preload never adds duplicates to an
                // earlier list.
                __mainWindow.AutoDataPreviewVehicleResults.Clear();
                foreach (VehicleSummary vehicle in vehicles)
                {
                    __mainWindow.AutoDataPreviewVehicleResults.Add(vehicle);
                }

                // The vehicle already on the bay is preferred; otherwise a single saved vehicle is
                // chosen automatically. Example: bay vehicle 7 and list [3, 7] selects 7; bay
                // vehicle 0 and list [5] selects 5; bay vehicle 0 and list [3, 7] leaves nothing
                // selected.
                __mainWindow.AutoDataPreviewVehicleSelection = __mainWindow.autoDataPreviewVehicleId > 0
                    ? vehicles.FirstOrDefault(vehicle => vehicle.Id == __mainWindow.autoDataPreviewVehicleId)
                    : null;
                if (__mainWindow.AutoDataPreviewVehicleSelection == null)
                {
                    __mainWindow.AutoDataPreviewVehicleSelection = vehicles.Count == 1 ? vehicles[0] : null;
                }
                // The message is based on the count: zero points to search or creation, one
                // confirms the automatic pick, and more asks the user to choose.
                __mainWindow.AutoDataPreviewVehicleSearchMessage = vehicles.Count == 0
                    ? "No saved vehicles are attached to " + customerName + ". Search exact VIN/plate or create a vehicle below."
                    : vehicles.Count == 1
                        ? customerName + "'s saved vehicle is selected. Use it, search another vehicle, or create a new one."
                        : $"Choose one of {customerName}'s {vehicles.Count} saved vehicles, or search another vehicle.";
            }
            catch (Exception ex)
            {
                FileLogger.Warning("Could not preload AutoData preview customer vehicles: " + ex.Message);
                // The failure text is shown only if the finder is still open for the same
                // customer, so a late failure cannot overwrite the message of a newer customer or
                // closed finder.
                if (__mainWindow.showAutoDataVehicleFinderOverlay && __mainWindow.AutoDataPreviewCustomerBackendId() == customerId)
                {
                    __mainWindow.AutoDataPreviewVehicleSearchMessage = "Saved customer vehicles could not be loaded. VIN/plate search and catalog creation remain available.";
                }
            }
            finally
            {
                // Runs even after the early return in the staleness check, because a return inside
                // try still executes finally; without this the spinner would stay on and every
                // later search would be ignored.
                __mainWindow.autoDataPreviewVehicleSearchInProgress = false;
                __mainWindow.OnPropertyChanged(nameof(__mainWindow.AutoDataPreviewVehicleSearchInProgress));
                __mainWindow.OnPropertyChanged(nameof(__mainWindow.AutoDataPreviewVehicleSearchSpinnerVisibility));
            }
        }
        /// <summary>
        /// Searches saved vehicles by exact VIN or plate from the search box and shows the results
        /// in the finder list.
        /// </summary>
        internal static async Task SearchAutoDataPreviewVehiclesAsync(this MainWindow __mainWindow)
        {
            // The query is trimmed and uppercased before the checks. Example: " ab " becomes "AB",
            // which passes the two-character minimum; "a" does not.
            string query = __mainWindow.AutoDataPreviewVehicleSearchText.Trim().ToUpperInvariant();
            if (query.Length < 2)
            {
                __mainWindow.AutoDataPreviewVehicleSearchMessage = "Enter at least 2 characters of an exact VIN or plate.";
                // On a too-short query the box is refocused, without SelectAll, so the user can
                // keep typing after the characters already there.
                __mainWindow.Dispatcher.BeginInvoke(new Action(() =>
                {
                    __mainWindow.AutoDataPreviewVehicleSearchBox?.Focus();
                    System.Windows.Input.Keyboard.Focus(__mainWindow.AutoDataPreviewVehicleSearchBox);
                }), System.Windows.Threading.DispatcherPriority.Input);
                return;
            }
            // The length check comes first, so the hint appears even while another request is
            // running. A second search during a running search or preload is then dropped, not
            // queued.
            if (__mainWindow.autoDataPreviewVehicleSearchInProgress)
            {
                return;
            }

            __mainWindow.autoDataPreviewVehicleSearchInProgress = true;
            __mainWindow.OnPropertyChanged(nameof(__mainWindow.AutoDataPreviewVehicleSearchInProgress));
            __mainWindow.OnPropertyChanged(nameof(__mainWindow.AutoDataPreviewVehicleSearchSpinnerVisibility));
            try
            {
                // A VIN-shaped query never uses the external plate lookup. A plate-shaped query
                // uses it only when externalPlateVinEnabled is set. VehicleStateText is sent with
                // every search as the plate's state.
                bool allowExternalPlate = !ProductNavigationPolicy.LooksLikeVin(query)
                    && __mainWindow.externalPlateVinEnabled;
                IReadOnlyList<VehicleSummary> results = await __mainWindow.api.SearchVehiclesAsync(
                    query,
                    __mainWindow.VehicleStateText,
                    __mainWindow.lifetime.Token,
                    allowExternalPlate);
                // Unlike the preload, there is no staleness check here; results are written even
                // if the finder was closed or switched to manual mode during the await.
                __mainWindow.AutoDataPreviewVehicleResults.Clear();
                foreach (VehicleSummary vehicle in results)
                {
                    __mainWindow.AutoDataPreviewVehicleResults.Add(vehicle);
                }
                // Exactly one match is selected automatically; zero or several leave the selection
                // empty for the user.
                __mainWindow.AutoDataPreviewVehicleSelection = results.Count == 1 ? results[0] : null;
                __mainWindow.AutoDataPreviewVehicleSearchMessage = results.Count == 0
                    ? "No saved vehicle matched. Try another exact plate/VIN or create a vehicle from Year / Make / Model / Engine."
                    : results.Count == 1
                        ? "One vehicle matched and is ready to use."
                        : $"{results.Count} vehicles matched. Choose the correct vehicle.";
            }
            catch (Exception ex)
            {
                FileLogger.Error("AutoData preview vehicle search failed.", ex);
                // The exception text is shown to the user as it is, while the full exception goes
                // to the log.
                __mainWindow.AutoDataPreviewVehicleSearchMessage = ex.Message;
            }
            finally
            {
                __mainWindow.autoDataPreviewVehicleSearchInProgress = false;
                __mainWindow.OnPropertyChanged(nameof(__mainWindow.AutoDataPreviewVehicleSearchInProgress));
                __mainWindow.OnPropertyChanged(nameof(__mainWindow.AutoDataPreviewVehicleSearchSpinnerVisibility));
            }
        }
        /// <summary>
        /// Button handler, async void, that switches the finder to the manual
        /// Year/Make/Model/Engine form. Whatever is in the search box is routed to the right field:
        /// a VIN-shaped entry fills the VIN box and leaves the plate lookup empty; anything else is
        /// normalized as a plate. When the plate lookup is blank, the bay's current plate is used
        /// instead.
        /// </summary>
        internal static async void AutoDataPreviewVehicleShowManual_Click(this MainWindow __mainWindow, object sender, RoutedEventArgs e)
        {
            __mainWindow.autoDataPreviewVehicleManualMode = true;
            string entry = __mainWindow.AutoDataPreviewVehicleSearchText.Trim().ToUpperInvariant();
            // LooksLikeVin is evaluated twice on the same entry, so the VIN box and the plate
            // lookup always agree on which kind of entry this was.
            __mainWindow.OneScreenManualVinText = ProductNavigationPolicy.LooksLikeVin(entry) ? entry : "";
            string lookup = ProductNavigationPolicy.LooksLikeVin(entry)
                ? ""
                : OrderInputPolicy.NormalizePlateLookup(entry);
            __mainWindow.OneScreenManualPlateText = MainWindow.FirstNonBlank(lookup, __mainWindow.AutoDataPreviewPlateNumber);
            __mainWindow.OneScreenManualDecodeMessage = "Choose Year → Make → Model → Engine, or enter a VIN and decode it first.";
            // The catalog and selection are cleared before the notifications and the year load, so
            // the form never shows a half-filled cascade from an earlier vehicle.
            OneScreenVehicleHistoryController.ClearOneScreenVehicleCatalog(__mainWindow);
            __mainWindow.AutoDataPreviewVehicleSelection = null;
            __mainWindow.OnPropertyChanged(nameof(__mainWindow.AutoDataPreviewVehicleSearchVisibility));
            __mainWindow.OnPropertyChanged(nameof(__mainWindow.AutoDataPreviewVehicleManualVisibility));
            __mainWindow.OnPropertyChanged(nameof(__mainWindow.AutoDataPreviewVehicleFinderTitle));
            __mainWindow.OnPropertyChanged(nameof(__mainWindow.AutoDataPreviewVehicleFinderSubtitle));
            // The year level is loaded and awaited first, so the year options exist by the time
            // focus moves to the VIN box.
            await OneScreenVehicleHistoryController.LoadOneScreenVehicleCatalogAsync(__mainWindow, "year");
            __mainWindow.Dispatcher.BeginInvoke(new Action(() =>
            {
                __mainWindow.AutoDataPreviewManualVinBox?.Focus();
                System.Windows.Input.Keyboard.Focus(__mainWindow.AutoDataPreviewManualVinBox);
                __mainWindow.AutoDataPreviewManualVinBox?.SelectAll();
            }), System.Windows.Threading.DispatcherPriority.Input);
        }
        /// <summary>
        /// Button handler that returns from the manual form to search mode. Results, search text
        /// and manual fields are left as they are, so the earlier list and any half-entered manual
        /// data are still there when the user switches back.
        /// </summary>
        internal static void AutoDataPreviewVehicleShowSearch_Click(this MainWindow __mainWindow, object sender, RoutedEventArgs e)
        {
            __mainWindow.autoDataPreviewVehicleManualMode = false;
            // The message depends only on whether a customer id is known; it does not reload that
            // customer's vehicles.
            __mainWindow.AutoDataPreviewVehicleSearchMessage = __mainWindow.AutoDataPreviewCustomerBackendId() > 0
                ? "Choose a saved customer vehicle, search another VIN/plate, or create a new vehicle."
                : "Search saved vehicles by exact VIN or plate. Plate lookup uses the selected store state.";
            __mainWindow.OnPropertyChanged(nameof(__mainWindow.AutoDataPreviewVehicleSearchVisibility));
            __mainWindow.OnPropertyChanged(nameof(__mainWindow.AutoDataPreviewVehicleManualVisibility));
            __mainWindow.OnPropertyChanged(nameof(__mainWindow.AutoDataPreviewVehicleFinderTitle));
            __mainWindow.OnPropertyChanged(nameof(__mainWindow.AutoDataPreviewVehicleFinderSubtitle));
            // Refocus on the saved-vehicle search box so the tech can keep typing
            // a VIN/plate without an extra click after backing out of the new
            // vehicle form.
            __mainWindow.Dispatcher.BeginInvoke(new Action(() =>
            {
                __mainWindow.AutoDataPreviewVehicleSearchBox?.Focus();
                System.Windows.Input.Keyboard.Focus(__mainWindow.AutoDataPreviewVehicleSearchBox);
                __mainWindow.AutoDataPreviewVehicleSearchBox?.SelectAll();
            }), System.Windows.Threading.DispatcherPriority.Input);
        }
        /// <summary>
        /// Button handler; the success flag from the decode is not needed here because the decode
        /// writes its own status message.
        /// </summary>
        internal static async void AutoDataPreviewVehicleDecodeVin_Click(this MainWindow __mainWindow, object sender, RoutedEventArgs e)
        {
            await DecodeAutoDataPreviewManualVinAsync(__mainWindow);
        }
        /// <summary>
        /// Decodes the manual VIN and fills the Year/Make/Model/Engine selectors from the result.
        /// It returns true only when the decode succeeded, which
        /// AutoDataPreviewVehicleUseManual_Click relies on before it builds a vehicle. Validation
        /// failures and exceptions return false and leave a message in
        /// OneScreenManualDecodeMessage.
        /// </summary>
        internal static async Task<bool> DecodeAutoDataPreviewManualVinAsync(this MainWindow __mainWindow)
        {
            // The VIN is normalized before it is checked, so the value sent to the API and later
            // compared with pendingDecodedVehicle.Vin is the normalized form.
            string vin = OrderInputPolicy.NormalizeVin(__mainWindow.OneScreenManualVinText);
            if (!ProductNavigationPolicy.LooksLikeVin(vin))
            {
                __mainWindow.OneScreenManualDecodeMessage = "Enter a valid 17-character VIN.";
                __mainWindow.Dispatcher.BeginInvoke(new Action(() =>
                {
                    __mainWindow.AutoDataPreviewManualVinBox?.Focus();
                    System.Windows.Input.Keyboard.Focus(__mainWindow.AutoDataPreviewManualVinBox);
                }), System.Windows.Threading.DispatcherPriority.Input);
                return false;
            }

            __mainWindow.OneScreenManualDecodeMessage = "Decoding VIN...";
            try
            {
                // The trimmed manual plate is sent with the VIN, and the lifetime token cancels
                // the call when the window shuts down.
                VehicleSummary decoded = await __mainWindow.api.DecodeVehicleAsync(
                    vin,
                    __mainWindow.OneScreenManualPlateText.Trim(),
                    __mainWindow.lifetime.Token);
                // The selectors are filled before the success message, so the form already shows
                // the decoded vehicle when the user reads "Review the selections below."
                OneScreenVehicleHistoryController.ApplyDecodedVehicleToOneScreenSelectors(__mainWindow, decoded);
                __mainWindow.OneScreenManualDecodeMessage = "VIN decoded: " + decoded.DisplayName + ". Review the selections below.";
                // A `with` expression gives a copy of the decoded record with only the plate
                // replaced by the normalized manual plate. This copy is what UseManual later
                // compares against the VIN box and reads the trim from.
                __mainWindow.pendingDecodedVehicle = decoded with
                {
                    Plate = OrderInputPolicy.NormalizeManualVehiclePlate(
                        __mainWindow.OneScreenManualPlateText,
                        decoded.Year,
                        decoded.Make,
                        decoded.Model)
                };
                return true;
            }
            catch (Exception ex)
            {
                FileLogger.Error("AutoData preview VIN decode failed.", ex);
                __mainWindow.OneScreenManualDecodeMessage = ex.Message;
                return false;
            }
        }
        /// <summary>
        /// Button handler that turns the manual form into a vehicle. First, a non-empty VIN forces
        /// a decode unless it matches the last decoded VIN, ignoring case. Next, year, make, model
        /// and engine must all be selected, plus a drive type when the catalog offered any. Finally
        /// it builds a VehicleSummary with Id 0, which marks a vehicle not yet saved, and hands it
        /// to the bay.
        /// </summary>
        internal static async void AutoDataPreviewVehicleUseManual_Click(this MainWindow __mainWindow, object sender, RoutedEventArgs e)
        {
            string vin = OrderInputPolicy.NormalizeVin(__mainWindow.OneScreenManualVinText);
            // The && conditions short-circuit, so the decode runs only when the VIN is non-empty
            // and either invalid or different from pendingDecodedVehicle. An empty VIN skips
            // decoding and relies on the selectors alone. If the VIN was decoded and then edited
            // by one character, it is decoded again here.
            if (!string.IsNullOrWhiteSpace(vin)
                && (!ProductNavigationPolicy.LooksLikeVin(vin)
                    || !string.Equals(__mainWindow.pendingDecodedVehicle?.Vin, vin, StringComparison.OrdinalIgnoreCase))
                && !await DecodeAutoDataPreviewManualVinAsync(__mainWindow))
            {
                return;
            }

            // Whether they came from a decode or were picked by hand, all four selectors are
            // required; the form's values, not the decoded record, are used from here on.
            if (__mainWindow.OneScreenVehicleYear == null
                || __mainWindow.OneScreenVehicleMake == null
                || __mainWindow.OneScreenVehicleModel == null
                || __mainWindow.OneScreenVehicleEngine == null)
            {
                __mainWindow.OneScreenManualDecodeMessage = "Choose year, make, model, and engine before using this vehicle.";
                return;
            }

            string year = __mainWindow.OneScreenVehicleYear.Title;
            string make = __mainWindow.OneScreenVehicleMake.Title;
            string model = __mainWindow.OneScreenVehicleModel.Title;
            string engine = __mainWindow.OneScreenVehicleEngine.Title;
            // The drive value comes from DriveType, then Title, then empty. A drive is only
            // required when the catalog listed drive options for this vehicle, so models without
            // drive variants pass with an empty string.
            string drive = __mainWindow.OneScreenVehicleDrive?.DriveType ?? __mainWindow.OneScreenVehicleDrive?.Title ?? "";
            if (__mainWindow.OneScreenVehicleDrives.Count > 0 && string.IsNullOrWhiteSpace(drive))
            {
                __mainWindow.OneScreenManualDecodeMessage = "Choose drive type for this vehicle, or decode the VIN if you are not sure.";
                return;
            }

            // The plate is normalized with the chosen year, make and model; this is the same call
            // the decode path uses, so both paths produce matching plates.
            string plate = OrderInputPolicy.NormalizeManualVehiclePlate(
                __mainWindow.OneScreenManualPlateText,
                year,
                make,
                model);
            // Positional arguments follow VehicleSummary's constructor order. The values taken
            // from this form are the year/make/model display name, plate, VIN, customer name,
            // year, make, model, trim from the last decode (or empty), engine, customer id, store
            // state and drive. Everything else is a neutral empty, zero, false or null.
            var manualSummary = new VehicleSummary(
                0,
                ProductNavigationPolicy.CompactJoin(year, make, model),
                plate,
                vin,
                __mainWindow.AutoDataPreviewCustomerName,
                null,
                null,
                "",
                0m,
                "",
                year,
                make,
                model,
                __mainWindow.pendingDecodedVehicle?.Trim ?? "",
                engine,
                false,
                false,
                "",
                "",
                null,
                "",
                "",
                __mainWindow.AutoDataPreviewCustomerBackendId(),
                __mainWindow.VehicleStateText,
                drive,
                "",
                "",
                false,
                0,
                "",
                "",
                "",
                "",
                false,
                null,
                "",
                false,
                false);
            // The bay controller decides what to do with an Id 0 vehicle; this method only builds
            // it.
            AutoDataCustomerBayController.SelectAutoDataPreviewVehicle(__mainWindow, manualSummary);
        }
        /// <summary>
        /// Current wall-clock time in the store's time zone. ConvertTime on a DateTimeOffset keeps
        /// the zone's offset, and .DateTime then drops it, so the result has
        /// DateTimeKind.Unspecified.
        /// </summary>
        internal static DateTime AutoDataPreviewStoreNow(this MainWindow __mainWindow)
        {
            var timeZone = MainWindow.ResolveStoreTimeZone(__mainWindow.currentLocationTimezone);
            return TimeZoneInfo.ConvertTime(DateTimeOffset.UtcNow, timeZone).DateTime;
        }
        /// <summary>
        /// Sets the discount mode (discount true) or coupon mode (discount false) to "%" or "$".
        /// Only the exact string "%" selects percent; null or anything else means "$". When the
        /// mode is already set, it returns before refreshing or saving. Otherwise the new mode is
        /// saved into the current bay's state.
        /// </summary>
        internal static void SetAutoDataPreviewAdjustmentMode(this MainWindow __mainWindow, bool discount, object parameter)
        {
            string mode = string.Equals(parameter?.ToString(), "%", System.StringComparison.Ordinal) ? "%" : "$";
            string currentMode = discount ? __mainWindow.autoDataPreviewDiscountMode : __mainWindow.autoDataPreviewCouponMode;
            if (string.Equals(currentMode, mode, System.StringComparison.Ordinal))
            {
                return;
            }
            if (discount)
            {
                __mainWindow.autoDataPreviewDiscountMode = mode;
            }
            else
            {
                __mainWindow.autoDataPreviewCouponMode = mode;
            }
            RefreshAutoDataPreviewAdjustmentBindings(__mainWindow);
            AutoDataCustomerBayController.SaveCurrentAutoDataPreviewBayState(__mainWindow);
        }
        /// <summary>
        /// Re-raises the dollar and percent button brushes for both discount and coupon, twelve
        /// properties in all. It then delegates to RefreshAutoDataPreviewTotalBindings so the money
        /// texts are re-read after a mode change.
        /// </summary>
        internal static void RefreshAutoDataPreviewAdjustmentBindings(this MainWindow __mainWindow)
        {
            __mainWindow.OnPropertyChanged(nameof(__mainWindow.AutoDataPreviewDiscountDollarBackground));
            __mainWindow.OnPropertyChanged(nameof(__mainWindow.AutoDataPreviewDiscountDollarForeground));
            __mainWindow.OnPropertyChanged(nameof(__mainWindow.AutoDataPreviewDiscountDollarBorderBrush));
            __mainWindow.OnPropertyChanged(nameof(__mainWindow.AutoDataPreviewDiscountPercentBackground));
            __mainWindow.OnPropertyChanged(nameof(__mainWindow.AutoDataPreviewDiscountPercentForeground));
            __mainWindow.OnPropertyChanged(nameof(__mainWindow.AutoDataPreviewDiscountPercentBorderBrush));
            __mainWindow.OnPropertyChanged(nameof(__mainWindow.AutoDataPreviewCouponDollarBackground));
            __mainWindow.OnPropertyChanged(nameof(__mainWindow.AutoDataPreviewCouponDollarForeground));
            __mainWindow.OnPropertyChanged(nameof(__mainWindow.AutoDataPreviewCouponDollarBorderBrush));
            __mainWindow.OnPropertyChanged(nameof(__mainWindow.AutoDataPreviewCouponPercentBackground));
            __mainWindow.OnPropertyChanged(nameof(__mainWindow.AutoDataPreviewCouponPercentForeground));
            __mainWindow.OnPropertyChanged(nameof(__mainWindow.AutoDataPreviewCouponPercentBorderBrush));
            RefreshAutoDataPreviewTotalBindings(__mainWindow);
        }
        /// <summary>
        /// The four money texts shared by the adjustment and payment refreshes; both paths end here
        /// so totals, due, remaining and change never fall out of step.
        /// </summary>
        internal static void RefreshAutoDataPreviewTotalBindings(this MainWindow __mainWindow)
        {
            __mainWindow.OnPropertyChanged(nameof(__mainWindow.AutoDataPreviewInvoiceTotalText));
            __mainWindow.OnPropertyChanged(nameof(__mainWindow.AutoDataPreviewPaymentDueText));
            __mainWindow.OnPropertyChanged(nameof(__mainWindow.AutoDataPreviewPaymentRemainingText));
            __mainWindow.OnPropertyChanged(nameof(__mainWindow.AutoDataPreviewPaymentChangeText));
        }
        /// <summary>
        /// Full refresh of the payment overlay: the money texts via
        /// RefreshAutoDataPreviewPaymentTotals, the overlay's visibility, the method/action/status
        /// texts, and the background, foreground and border brush of each of the four method
        /// buttons.
        /// </summary>
        internal static void RefreshAutoDataPreviewPaymentBindings(this MainWindow __mainWindow)
        {
            RefreshAutoDataPreviewPaymentTotals(__mainWindow);
            __mainWindow.OnPropertyChanged(nameof(__mainWindow.AutoDataPaymentOverlayVisibility));
            __mainWindow.OnPropertyChanged(nameof(__mainWindow.AutoDataPreviewPaymentMethodText));
            __mainWindow.OnPropertyChanged(nameof(__mainWindow.AutoDataPreviewPaymentActionText));
            __mainWindow.OnPropertyChanged(nameof(__mainWindow.AutoDataPreviewPaymentStatusText));
            __mainWindow.OnPropertyChanged(nameof(__mainWindow.AutoDataPreviewPaymentCashBackground));
            __mainWindow.OnPropertyChanged(nameof(__mainWindow.AutoDataPreviewPaymentCardBackground));
            __mainWindow.OnPropertyChanged(nameof(__mainWindow.AutoDataPreviewPaymentFleetBackground));
            __mainWindow.OnPropertyChanged(nameof(__mainWindow.AutoDataPreviewPaymentCheckBackground));
            __mainWindow.OnPropertyChanged(nameof(__mainWindow.AutoDataPreviewPaymentCashForeground));
            __mainWindow.OnPropertyChanged(nameof(__mainWindow.AutoDataPreviewPaymentCardForeground));
            __mainWindow.OnPropertyChanged(nameof(__mainWindow.AutoDataPreviewPaymentFleetForeground));
            __mainWindow.OnPropertyChanged(nameof(__mainWindow.AutoDataPreviewPaymentCheckForeground));
            __mainWindow.OnPropertyChanged(nameof(__mainWindow.AutoDataPreviewPaymentCashBorderBrush));
            __mainWindow.OnPropertyChanged(nameof(__mainWindow.AutoDataPreviewPaymentCardBorderBrush));
            __mainWindow.OnPropertyChanged(nameof(__mainWindow.AutoDataPreviewPaymentFleetBorderBrush));
            __mainWindow.OnPropertyChanged(nameof(__mainWindow.AutoDataPreviewPaymentCheckBorderBrush));
        }
        /// <summary>
        /// Lighter refresh for pad input: only the entry and tendered texts and the totals change
        /// when digits are typed.
        /// </summary>
        internal static void RefreshAutoDataPreviewPaymentTotals(this MainWindow __mainWindow)
        {
            __mainWindow.OnPropertyChanged(nameof(__mainWindow.AutoDataPreviewPaymentEntryText));
            __mainWindow.OnPropertyChanged(nameof(__mainWindow.AutoDataPreviewPaymentTenderedText));
            RefreshAutoDataPreviewTotalBindings(__mainWindow);
        }
        /// <summary>
        /// Picks the selected or inactive background for a mode button; the foreground and border
        /// helpers below work the same way.
        /// </summary>
        internal static Brush AutoDataPreviewModeBackground(bool selected)
        {
            return selected ? MainWindow.AutoDataPreviewModeSelectedBackground : MainWindow.AutoDataPreviewModeInactiveBackground;
        }
        internal static Brush AutoDataPreviewModeForeground(bool selected)
        {
            return selected ? MainWindow.AutoDataPreviewModeSelectedForeground : MainWindow.AutoDataPreviewModeInactiveForeground;
        }
        internal static Brush AutoDataPreviewModeBorderBrush(bool selected)
        {
            return selected ? MainWindow.AutoDataPreviewModeSelectedBorderBrush : MainWindow.AutoDataPreviewModeInactiveBorderBrush;
        }
        /// <summary>
        /// Method buttons compare ignoring case, and an unselected button uses plain white, not the
        /// inactive mode background used by the adjustment buttons.
        /// </summary>
        internal static Brush AutoDataPreviewPaymentMethodBackground(this MainWindow __mainWindow, string method)
        {
            bool selected = string.Equals(__mainWindow.autoDataPreviewPaymentMethod, method, System.StringComparison.OrdinalIgnoreCase);
            return selected ? MainWindow.AutoDataPreviewModeSelectedBackground : Brushes.White;
        }
        internal static Brush AutoDataPreviewPaymentMethodForeground(this MainWindow __mainWindow, string method)
        {
            bool selected = string.Equals(__mainWindow.autoDataPreviewPaymentMethod, method, System.StringComparison.OrdinalIgnoreCase);
            return selected ? MainWindow.AutoDataPreviewModeSelectedForeground : MainWindow.AutoDataPreviewModeInactiveForeground;
        }
        internal static Brush AutoDataPreviewPaymentMethodBorderBrush(this MainWindow __mainWindow, string method)
        {
            bool selected = string.Equals(__mainWindow.autoDataPreviewPaymentMethod, method, System.StringComparison.OrdinalIgnoreCase);
            return selected ? MainWindow.AutoDataPreviewModeSelectedBorderBrush : MainWindow.AutoDataPreviewModeInactiveBorderBrush;
        }

        /// <summary>
        /// Opens the payment pad for the selected bay. The open order is ensured without syncing
        /// lines, because the lines are pushed only when Done runs. If Ensure fails it has already
        /// written the status and footer, so this method just returns. On success it may print the
        /// oil sticker, prefills the exact total and selects Cash.
        /// </summary>
        internal static async Task ShowAutoDataPaymentOverlayAsync(this MainWindow __mainWindow)
        {
            AutoDataCustomerBayController.SaveCurrentAutoDataPreviewBayState(__mainWindow);
            if (!await EnsureAutoDataPreviewOpenOrderAsync(__mainWindow, syncLines: false))
            {
                return;
            }

            TryPrintAutoDataPreviewStickerOnPaymentOpen(__mainWindow);
            // The total is written with invariant "0.00", so 74.5 becomes "74.50" and the text
            // always uses '.' as the decimal separator, whatever the machine culture.
            __mainWindow.AutoDataPreviewPaymentEntryText = __mainWindow.AutoDataPreviewInvoiceTotalAmount.ToString("0.00", System.Globalization.CultureInfo.InvariantCulture);
            __mainWindow.autoDataPreviewPaymentMethod = "Cash";
            __mainWindow.autoDataPreviewPaymentStatusText = "Ready to close this bay. Done will close the open order and print two customer receipts.";
            __mainWindow.showAutoDataPaymentOverlay = true;
            RefreshAutoDataPreviewPaymentBindings(__mainWindow);
            // The focus leaves Pay beneath for the pad's Done, so the keys reach the pad and Enter
            // presses Done, not Pay.
            __mainWindow.FocusOpenedOverlay(__mainWindow.AutoDataPaymentOverlayRoot);
        }
        internal static void CloseAutoDataPaymentOverlay(this MainWindow __mainWindow)
        {
            __mainWindow.showAutoDataPaymentOverlay = false;
            __mainWindow.OnPropertyChanged(nameof(__mainWindow.AutoDataPaymentOverlayVisibility));
        }
        /// <summary>
        /// Makes sure the selected bay has an open server order and makes it the active order; with
        /// syncLines it also pushes invoice rows and the discount. It returns false, with the
        /// reason in the payment status and the footer, when offline, when no valid bay is
        /// selected, when order creation gives no id, or when any call throws.
        /// </summary>
        internal static async Task<bool> EnsureAutoDataPreviewOpenOrderAsync(this MainWindow __mainWindow, bool syncLines)
        {
            if (__mainWindow.api.IsOfflineMode)
            {
                __mainWindow.autoDataPreviewPaymentStatusText = "Connect to SyviDex POS before closing an AutoData-style bay order.";
                __mainWindow.FooterRight = __mainWindow.autoDataPreviewPaymentStatusText;
                return false;
            }
            // Bays are numbered from 1. With three bay states, valid values are 1..3 and bay 3
            // reads index 2; 0 means no bay is chosen.
            if (__mainWindow.autoDataPreviewSelectedBay < 1 || __mainWindow.autoDataPreviewSelectedBay > __mainWindow.autoDataPreviewBayStates.Length)
            {
                __mainWindow.autoDataPreviewPaymentStatusText = "Choose a bay before taking payment.";
                __mainWindow.FooterRight = __mainWindow.autoDataPreviewPaymentStatusText;
                return false;
            }

            // The shop service fee line is ensured, and the bay saved, before the state object is
            // read, so the state and a later line sync include the fee.
            AutoDataServicesController.EnsureAutoDataPreviewShopServiceFee(__mainWindow);
            AutoDataCustomerBayController.SaveCurrentAutoDataPreviewBayState(__mainWindow);
            AutoDataPreviewBayState state = __mainWindow.autoDataPreviewBayStates[__mainWindow.autoDataPreviewSelectedBay - 1];
            try
            {
                OrderCreateResult? created = null;
                if (state.OrderId <= 0)
                {
                    // With a saved vehicle an order is started for it. The customer id is passed
                    // only if positive, and the walk-in flag is set when there is none. Without a
                    // vehicle a quick order is created. The result leaves the busy lambda through
                    // the captured variable.
                    await LoginStartupController.WithBusyAsync(__mainWindow, "Creating AutoData-style open order", async () =>
                    {
                        int? odometer = __mainWindow.AutoDataPreviewOdometerValue();
                        int backendCustomerId = __mainWindow.AutoDataPreviewCustomerBackendId();
                        created = state.VehicleId > 0
                            ? await __mainWindow.api.StartOrderAsync(state.VehicleId, backendCustomerId > 0 ? backendCustomerId : null, odometer, backendCustomerId <= 0, null, __mainWindow.lifetime.Token)
                            : await __mainWindow.api.CreateQuickOrderAsync(odometer, __mainWindow.lifetime.Token);
                    });
                    // A null result or a non-positive order id is treated as failure, so
                    // state.OrderId is never set to a value that would fail the OrderId <= 0 check
                    // on the next call.
                    if (created == null || created.OrderId <= 0)
                    {
                        __mainWindow.autoDataPreviewPaymentStatusText = "The bay could not be turned into an open order.";
                        __mainWindow.FooterRight = __mainWindow.autoDataPreviewPaymentStatusText;
                        return false;
                    }
                    state.OrderId = created.OrderId;
                    state.OrderNumber = InvoiceIdentityPresentation.DisplayNumber(created.InvoiceNumber, created.OrderNumber);
                    // A new order always starts without a sticker, so
                    // TryPrintAutoDataPreviewStickerOnPaymentOpen prints once for it.
                    state.StickerPrintedForOrder = false;
                    __mainWindow.activeOrderId = created.OrderId;
                    __mainWindow.activeOrderNumber = InvoiceIdentityPresentation.DisplayNumber(created.InvoiceNumber, created.OrderNumber);
                    __mainWindow.activeOrderClosed = false;
                    __mainWindow.activeOrderIsQuote = false;
                    VehicleNotesTimingController.SetActiveOrderOpenedAt(__mainWindow, created.OrderId, created.OpenedAt, applyToPresentedVehicle: true);
                    __mainWindow.activeOrderSummary = null;
                    // The bay label keeps any existing text; otherwise it falls back to the car
                    // id, then the customer name, then "Quick Sale".
                    AutoDataCustomerBayController.SetAutoDataPreviewBayText(__mainWindow, MainWindow.FirstNonBlank(
                        state.BayText,
                        __mainWindow.AutoDataPreviewCarId,
                        __mainWindow.AutoDataPreviewCustomerName,
                        "Quick Sale"));
                    // Saved a second time so the new OrderId and label are stored in the bay;
                    // without it the next call would create another order.
                    AutoDataCustomerBayController.SaveCurrentAutoDataPreviewBayState(__mainWindow);
                    // The footer shows the raw order number, while the stored and active numbers
                    // use the DisplayNumber form.
                    __mainWindow.FooterRight = $"Bay {__mainWindow.autoDataPreviewSelectedBay} is now open order {created.OrderNumber}.";
                }
                else
                {
                    // An existing order is made active again. The opened-at time is cleared only
                    // when the stored time belongs to a different order, so the current order's
                    // time survives repeat calls.
                    __mainWindow.activeOrderId = state.OrderId;
                    __mainWindow.activeOrderNumber = MainWindow.FirstNonBlank(state.OrderNumber, __mainWindow.activeOrderNumber);
                    __mainWindow.activeOrderClosed = false;
                    __mainWindow.activeOrderIsQuote = false;
                    if (__mainWindow.activeOrderOpenedAtOrderId != state.OrderId)
                    {
                        VehicleNotesTimingController.ClearActiveOrderOpenedAt(__mainWindow);
                    }

                    __mainWindow.activeOrderSummary = null;
                }

                // Only CompleteAutoDataPreviewPaymentAsync passes true; rows and the discount are
                // synced after the order exists, because both need its id.
                if (syncLines)
                {
                    await SyncAutoDataPreviewOrderLinesAsync(__mainWindow, state);
                    await ApplyAutoDataPreviewDiscountsAsync(__mainWindow, state.OrderId);
                }
                return true;
            }
            catch (Exception ex)
            {
                FileLogger.Error("AutoData-style open order preparation failed.", ex);
                __mainWindow.autoDataPreviewPaymentStatusText = ex.Message;
                __mainWindow.FooterRight = ex.Message;
                return false;
            }
        }
        /// <summary>
        /// Pushes the preview invoice rows to the server order. Rows marked deleted are removed
        /// first; then each row is updated if it already has a server item id, or added and given
        /// the new id. It throws when the bay has no order yet.
        /// </summary>
        internal static async Task SyncAutoDataPreviewOrderLinesAsync(this MainWindow __mainWindow, AutoDataPreviewBayState state)
        {
            if (state.OrderId <= 0)
            {
                throw new InvalidOperationException("Create the open order before syncing invoice rows.");
            }

            // The ids are made distinct and copied before the loop. The list is cleared only after
            // every delete succeeded, so if one delete throws, the whole list is still there for
            // the next sync.
            foreach (int deletedServerItemId in state.DeletedServerItemIds.Distinct().ToArray())
            {
                await __mainWindow.api.DeleteItemAsync(state.OrderId, deletedServerItemId, __mainWindow.lifetime.Token);
            }
            state.DeletedServerItemIds.Clear();

            foreach (AutoDataPreviewInvoiceLine line in __mainWindow.AutoDataPreviewInvoiceLines)
            {
                // A quantity that parses to zero or less is sent as 1. The stored unit price wins
                // when positive; otherwise it is derived from the quantity text and the line
                // price.
                decimal quantity = AutoDataPreviewLinePolicy.ExtractAutoDataPreviewQuantity(line.Quantity);
                if (quantity <= 0) quantity = 1;
                decimal unitPrice = line.UnitPrice > 0
                    ? line.UnitPrice
                    : AutoDataPreviewLinePolicy.CalculateAutoDataPreviewUnitPrice(line.Quantity, line.Price);
                string liveCategory = AutoDataPreviewLiveCategory(line);
                // The pricing mode is "fee" for the shop service fee row, "extra_quart" for rows
                // classed as oil_extra, and empty for everything else.
                string pricingMode = AutoDataPreviewLinePolicy.IsAutoDataPreviewShopServiceFeeLine(line)
                    ? "fee"
                    : string.Equals(liveCategory, "oil_extra", StringComparison.OrdinalIgnoreCase) ? "extra_quart" : "";
                string pricingDetail = AutoDataPreviewLivePricingDetail(line, quantity, unitPrice);

                // The property pattern `is > 0` is false for null, so rows never sent to the
                // server and rows with id 0 both go to the add branch.
                if (line.ServerItemId is > 0)
                {
                    await __mainWindow.api.UpdateItemAsync(state.OrderId, line.ServerItemId.Value, quantity, unitPrice, line.Taxable, __mainWindow.lifetime.Token, pricingMode, pricingDetail);
                }
                else
                {
                    OrderCreateResult created = await __mainWindow.api.AddItemAsync(
                        state.OrderId,
                        line.Product,
                        quantity,
                        unitPrice,
                        line.Taxable,
                        liveCategory,
                        false,
                        false,
                        __mainWindow.lifetime.Token,
                        pricingMode,
                        pricingDetail,
                        null,
                        null,
                        null,
                        null,
                        AutoDataPreviewLiveProductReference(line),
                        false,
                        "",
                        AutoDataPreviewLiveOilType(line),
                        AutoDataPreviewLiveViscosity(line),
                        "");
                    // The returned id is kept so a later sync updates this row instead of adding
                    // it again; an id of 0 from the server leaves the old value in place.
                    line.ServerItemId = created.ItemId > 0 ? created.ItemId : line.ServerItemId;
                    state.OrderNumber = MainWindow.FirstNonBlank(created.OrderNumber, state.OrderNumber);
                }
            }

            // The bay is saved after the loop so the new server item ids and order number are
            // stored with it.
            AutoDataCustomerBayController.SaveCurrentAutoDataPreviewBayState(__mainWindow);
        }
        /// <summary>
        /// Applies the discount and coupon together as one order discount, or removes any order
        /// discount when their sum is zero or less, so a discount cleared on screen is also cleared
        /// on the server. The sum is rounded to cents away from zero: 2.345 becomes 2.35.
        /// </summary>
        internal static async Task ApplyAutoDataPreviewDiscountsAsync(this MainWindow __mainWindow, int orderId)
        {
            if (orderId <= 0)
            {
                return;
            }

            decimal discount = decimal.Round(__mainWindow.AutoDataPreviewDiscountAmount + __mainWindow.AutoDataPreviewCouponAmount, 2, MidpointRounding.AwayFromZero);
            if (discount > 0)
            {
                await __mainWindow.financialCoordinator.ApplyDiscountAsync(orderId, discount, 0m, "", "AutoData-style discount/coupon", "Entered on AutoData-style POS payment footer");
            }
            else
            {
                await __mainWindow.financialCoordinator.RemoveDiscountAsync(orderId);
            }
        }
        /// <summary>
        /// Works out who serviced the order and who did the work. Serviced-by is the signed-in
        /// user, or the upper tech when no user id is set. The performing tech is the upper tech,
        /// then the lower tech, then the serviced-by user. Example: user 12, upper 0, lower 5 gives
        /// serviced 12 and performing 5; names follow the same order, with "Current User" as the
        /// last resort.
        /// </summary>
        internal static OrderStaffAssignment AutoDataPreviewOrderStaffAssignment(this MainWindow __mainWindow)
        {
            int servicedByUserId = __mainWindow.currentUserId > 0 ? __mainWindow.currentUserId : __mainWindow.autoDataPreviewUpperTechUserId;
            string servicedByName = MainWindow.FirstNonBlank(__mainWindow.currentUserName, __mainWindow.autoDataPreviewUpperTechName, "Current User");
            int performingTechUserId = __mainWindow.autoDataPreviewUpperTechUserId > 0
                ? __mainWindow.autoDataPreviewUpperTechUserId
                : (__mainWindow.autoDataPreviewLowerTechUserId > 0 ? __mainWindow.autoDataPreviewLowerTechUserId : servicedByUserId);
            string performingTechName = MainWindow.FirstNonBlank(
                __mainWindow.autoDataPreviewUpperTechName,
                __mainWindow.autoDataPreviewLowerTechName,
                servicedByName);
            return new OrderStaffAssignment(servicedByUserId, servicedByName, performingTechUserId, performingTechName);
        }
        /// <summary>
        /// Prints the oil change sticker once per order, when payment opens and the invoice has an
        /// oil line. It is skipped during UI automation tests. The bay index is not range-checked
        /// here; the caller only reaches this after EnsureAutoDataPreviewOpenOrderAsync confirmed
        /// the bay is valid.
        /// </summary>
        internal static void TryPrintAutoDataPreviewStickerOnPaymentOpen(this MainWindow __mainWindow)
        {
            AutoDataPreviewBayState state = __mainWindow.autoDataPreviewBayStates[__mainWindow.autoDataPreviewSelectedBay - 1];
            if (App.IsUiAutomationTest || state.StickerPrintedForOrder || !__mainWindow.AutoDataPreviewHasOilServiceLine())
            {
                return;
            }

            try
            {
                // The print context is built first, so the sticker document reads this bay's
                // customer, vehicle and invoice lines rather than whatever was selected before.
                __mainWindow.ApplyAutoDataPreviewLivePrintContext(state);
                PrintingController.PrintDocument(
                    __mainWindow,
                    StickerPrintingController.NewStickerDocument(__mainWindow, __mainWindow.pendingStickerMiles),
                    "Oil Change Sticker",
                    "sticker",
                    null,
                    PrinterSettingsController.CurrentStickerMediaProfile(__mainWindow));
                // The flag is set only after a successful print. A failure leaves it false, so the
                // sticker is tried again the next time payment opens, and the footer says payment
                // can continue.
                state.StickerPrintedForOrder = true;
                AutoDataCustomerBayController.SaveCurrentAutoDataPreviewBayState(__mainWindow);
            }
            catch (Exception ex)
            {
                FileLogger.Error("AutoData-style automatic sticker print failed.", ex);
                __mainWindow.FooterRight = "Sticker print failed, but payment can continue: " + ex.Message;
            }
        }
        /// <summary>
        /// Prints receipt copies, skipped during UI automation tests. The count is clamped to 1..2,
        /// so 0 prints one and 5 prints two. All copies share one batch.
        /// </summary>
        internal static void PrintAutoDataPreviewReceiptCopies(this MainWindow __mainWindow, int copies)
        {
            if (App.IsUiAutomationTest)
            {
                return;
            }

            int safeCopies = Math.Clamp(copies, 1, 2);
            ReceiptPrintBatch batch = ReceiptPrintBatch.Create(safeCopies, "autodata-payment-auto");
            for (int index = 0; index < safeCopies; index++)
            {
                PrintingController.PrintCurrentInvoice(__mainWindow, "Receipt", "receipt", batch);
            }
        }

        /// <summary>
        /// Copies the preview bay into the fields that printing and money bindings use. Customer
        /// and vehicle summaries are built only for positive ids and are otherwise null. Viscosity
        /// and oil type come from the first oil line, with earlier values as fallback. InvoiceLines
        /// is rebuilt using the same quantity and unit-price rules as the line sync, and then
        /// discount, tax and total are copied.
        /// </summary>
        internal static void ApplyAutoDataPreviewLivePrintContext(this MainWindow __mainWindow, AutoDataPreviewBayState state)
        {
            int? odometer = __mainWindow.AutoDataPreviewOdometerValue();
            int backendCustomerId = __mainWindow.AutoDataPreviewCustomerBackendId();
            // A customer summary is only built for a saved customer; its contact field holds the
            // phone, or the street address when the phone is blank.
            __mainWindow.selectedCustomer = backendCustomerId > 0
                ? new CustomerSummary(
                    backendCustomerId,
                    MainWindow.FirstNonBlank(__mainWindow.AutoDataPreviewCustomerName, "Customer"),
                    MainWindow.FirstNonBlank(__mainWindow.AutoDataPreviewPhone, __mainWindow.AutoDataPreviewStreet),
                    "",
                    "",
                    "",
                    __mainWindow.AutoDataPreviewPhone,
                    "",
                    __mainWindow.AutoDataPreviewStreet,
                    "",
                    "",
                    __mainWindow.AutoDataPreviewZip,
                    "",
                    false,
                    false)
                : null;
            // Only a saved vehicle is presented. Its name falls back from car id to plate to VIN
            // to "Vehicle", and the mileage comes from the parsed odometer.
            __mainWindow.selectedVehicle = state.VehicleId > 0
                ? new VehicleSummary(
                    state.VehicleId,
                    MainWindow.FirstNonBlank(__mainWindow.AutoDataPreviewCarId, __mainWindow.AutoDataPreviewPlateNumber, __mainWindow.AutoDataPreviewVin, "Vehicle"),
                    __mainWindow.AutoDataPreviewPlateNumber,
                    __mainWindow.AutoDataPreviewVin,
                    MainWindow.FirstNonBlank(__mainWindow.AutoDataPreviewCustomerName, "Walk-In Customer"),
                    odometer,
                    null,
                    "",
                    0m,
                    "",
                    "",
                    "",
                    "",
                    "",
                    "",
                    false,
                    false,
                    "",
                    "",
                    null,
                    "",
                    "",
                    backendCustomerId,
                    "",
                    "",
                    "",
                    "",
                    false,
                    0,
                    "",
                    "",
                    "",
                    "",
                    false,
                    null,
                    "",
                    false,
                    false)
                : null;
            __mainWindow.isWalkInCustomer = backendCustomerId <= 0;
            __mainWindow.selectedViscosity = MainWindow.FirstNonBlank(
                AutoDataPreviewLiveViscosity(__mainWindow.AutoDataPreviewInvoiceLines.FirstOrDefault(line => AutoDataPreviewPolicy.IsOilLine(line.Type, line.Product))),
                __mainWindow.selectedViscosity);
            // The oil type falls back to the previously selected type and finally to
            // "Conventional", so the sticker never receives an empty oil type.
            __mainWindow.selectedOilType = MainWindow.FirstNonBlank(
                AutoDataPreviewLiveOilType(__mainWindow.AutoDataPreviewInvoiceLines.FirstOrDefault(line => AutoDataPreviewPolicy.IsOilLine(line.Type, line.Product))),
                __mainWindow.selectedOilType,
                "Conventional");
            // The list is cleared and rebuilt each time, so repeated calls, such as at payment
            // open and again after closing, never duplicate rows.
            __mainWindow.InvoiceLines.Clear();
            foreach (AutoDataPreviewInvoiceLine line in __mainWindow.AutoDataPreviewInvoiceLines)
            {
                decimal quantity = AutoDataPreviewLinePolicy.ExtractAutoDataPreviewQuantity(line.Quantity);
                if (quantity <= 0) quantity = 1;
                decimal unitPrice = line.UnitPrice > 0
                    ? line.UnitPrice
                    : AutoDataPreviewLinePolicy.CalculateAutoDataPreviewUnitPrice(line.Quantity, line.Price);
                __mainWindow.InvoiceLines.Add(new InvoiceLine
                {
                    ServerItemId = line.ServerItemId,
                    Name = line.Product,
                    Quantity = quantity,
                    UnitPrice = unitPrice,
                    Category = AutoDataPreviewLiveCategory(line),
                    Taxable = line.Taxable,
                    PricingMode = AutoDataPreviewLinePolicy.IsAutoDataPreviewShopServiceFeeLine(line) ? "fee" : "",
                    PricingDetail = AutoDataPreviewLivePricingDetail(line, quantity, unitPrice),
                    ProductReference = AutoDataPreviewLiveProductReference(line),
                    OilType = AutoDataPreviewLiveOilType(line),
                    Viscosity = AutoDataPreviewLiveViscosity(line)
                });
            }
            // Same cent rounding as ApplyAutoDataPreviewDiscountsAsync, so the printed discount
            // matches what was sent to the server.
            __mainWindow.orderDiscountAmount = decimal.Round(__mainWindow.AutoDataPreviewDiscountAmount + __mainWindow.AutoDataPreviewCouponAmount, 2, MidpointRounding.AwayFromZero);
            __mainWindow.orderTaxAmount = __mainWindow.AutoDataPreviewTaxAmount;
            // The preview total is used as the authoritative total, so printed money comes from
            // the screen's figures.
            __mainWindow.authoritativeOrderTotal = __mainWindow.AutoDataPreviewInvoiceTotalAmount;
            InvoiceMutationsController.RefreshMoneyBindings(__mainWindow);
        }
        /// <summary>
        /// True when any invoice row counts as an oil line; this decides whether a sticker is
        /// printed.
        /// </summary>
        internal static bool AutoDataPreviewHasOilServiceLine(this MainWindow __mainWindow)
        {
            return __mainWindow.AutoDataPreviewInvoiceLines.Any(line => AutoDataPreviewPolicy.IsOilLine(line.Type, line.Product));
        }
        /// <summary>
        /// Keeps only the digits of the mileage text: "45,120 mi" becomes 45120. Empty text, no
        /// digits, zero, or a number too large for int (TryParse fails) all return 0, not null.
        /// </summary>
        internal static int? AutoDataPreviewOdometerValue(this MainWindow __mainWindow)
        {
            string digits = System.Text.RegularExpressions.Regex.Replace(__mainWindow.AutoDataPreviewMileage ?? "", "[^\\d]", "");
            return int.TryParse(digits, System.Globalization.NumberStyles.Integer, System.Globalization.CultureInfo.InvariantCulture, out int value) && value > 0 ? value : 0;
        }
        /// <summary>
        /// Maps a preview row to a server category, and the order of the checks decides the result.
        /// The fee row comes first. Extra oil ("Extra Oil" products or "Above " parts) is checked
        /// before the generic oil test, so extra quarts are not classed as oil. "oil filter" is
        /// checked before "air filter", and cabin-plus-filter before air filter, so "Cabin Air
        /// Filter" becomes cabin_air_filter.
        /// </summary>
        internal static string AutoDataPreviewLiveCategory(AutoDataPreviewInvoiceLine line)
        {
            if (AutoDataPreviewLinePolicy.IsAutoDataPreviewShopServiceFeeLine(line))
            {
                return "fee";
            }
            if (line.Product.StartsWith("Extra Oil", StringComparison.OrdinalIgnoreCase) || line.Part.StartsWith("Above ", StringComparison.OrdinalIgnoreCase))
            {
                return "oil_extra";
            }
            if (AutoDataPreviewPolicy.IsOilLine(line.Type, line.Product))
            {
                return "oil";
            }
            if (line.Product.Contains("oil filter", StringComparison.OrdinalIgnoreCase)) return "oil_filter";
            if (line.Product.Contains("cabin", StringComparison.OrdinalIgnoreCase) && line.Product.Contains("filter", StringComparison.OrdinalIgnoreCase)) return "cabin_air_filter";
            if (line.Product.Contains("air filter", StringComparison.OrdinalIgnoreCase)) return "engine_air_filter";
            if (line.Product.Contains("wiper", StringComparison.OrdinalIgnoreCase)) return "wiper_blade";
            if (line.Product.Contains("fuel filter", StringComparison.OrdinalIgnoreCase)) return "fuel_filter";
            if (line.Type.Contains("fluid", StringComparison.OrdinalIgnoreCase)) return "fluid";
            // Rows matching none of the name checks use their normalized Type, or "service" when
            // the Type is blank.
            return !string.IsNullOrWhiteSpace(line.Type) ? MainWindow.NormalizeServiceCategory(line.Type) : "service";
        }
        /// <summary>
        /// Product reference sent to the server. The fee row gets a fixed key; a "Package" part or
        /// an "Above " part gives empty; any other part is sent trimmed.
        /// </summary>
        internal static string AutoDataPreviewLiveProductReference(AutoDataPreviewInvoiceLine line)
        {
            if (AutoDataPreviewLinePolicy.IsAutoDataPreviewShopServiceFeeLine(line))
            {
                return "default-shop-service-fee";
            }
            string part = (line.Part ?? "").Trim();
            if (string.Equals(part, "Package", StringComparison.OrdinalIgnoreCase)
                || part.StartsWith("Above ", StringComparison.OrdinalIgnoreCase))
            {
                return "";
            }
            return part;
        }
        /// <summary>
        /// Readable pricing text. Example with part "X", quantity 2 and unit 4.5 under a US English
        /// culture: "X · 2 x $4.50". Quantity 1.5 prints as "1.5". The currency follows the current
        /// culture.
        /// </summary>
        internal static string AutoDataPreviewLivePricingDetail(AutoDataPreviewInvoiceLine line, decimal quantity, decimal unitPrice)
        {
            if (AutoDataPreviewLinePolicy.IsAutoDataPreviewShopServiceFeeLine(line))
            {
                return "Automatic shop service fee";
            }
            return !string.IsNullOrWhiteSpace(line.Part)
                ? $"{line.Part} · {quantity:0.##} x {unitPrice:C}"
                : $"{quantity:0.##} x {unitPrice:C}";
        }

        /// <summary>
        /// Reads the oil type from the text in parentheses after "Engine Oil" in the product name,
        /// removing the viscosity part. Example: if NormalizeViscosity gives "5W-30" for "5W-30
        /// Full Synthetic", the result is "Full Synthetic". With no viscosity found, the whole
        /// bracket text is returned; with no "Engine Oil (...)" match, the result is empty.
        /// </summary>
        internal static string AutoDataPreviewLiveOilType(AutoDataPreviewInvoiceLine line)
        {
            if (line == null)
            {
                return "";
            }

            string source = line.Product ?? "";
            System.Text.RegularExpressions.Match parenthesized = System.Text.RegularExpressions.Regex.Match(
                source,
                @"Engine Oil\s*\((?<inside>[^)]*)\)",
                System.Text.RegularExpressions.RegexOptions.IgnoreCase | System.Text.RegularExpressions.RegexOptions.CultureInvariant);
            if (!parenthesized.Success)
            {
                return "";
            }

            string inside = parenthesized.Groups["inside"].Value;
            string viscosity = ProductNavigationPolicy.NormalizeViscosity(inside);
            if (viscosity.Length <= 0)
            {
                return inside.Trim();
            }

            // The removal only works when the normalized viscosity appears literally, ignoring
            // case, in the bracket text; otherwise the bracket text comes back unchanged apart
            // from trimming.
            return inside.Replace(viscosity, "", StringComparison.OrdinalIgnoreCase).Trim();
        }

        /// <summary>
        /// The product, part and quantity texts are joined and handed to NormalizeViscosity, so a
        /// viscosity written in any of the three is found.
        /// </summary>
        internal static string AutoDataPreviewLiveViscosity(AutoDataPreviewInvoiceLine line)
        {
            return line == null
                ? ""
                : ProductNavigationPolicy.NormalizeViscosity(
                    ProductNavigationPolicy.CompactJoin(line.Product, line.Part, line.Quantity));
        }
        /// <summary>
        /// Done handler for the payment pad. It ensures the order and syncs rows, then inside a
        /// busy block it applies the discount, reads server totals, works out the amount and closes
        /// the order with one payment line. On success it records the last-payment fields, opens
        /// the cash drawer, prints two receipts, clears the bay and starts background refreshes.
        /// Every failure leaves a status message and refreshes the pad.
        /// </summary>
        internal static async Task CompleteAutoDataPreviewPaymentAsync(this MainWindow __mainWindow)
        {
            AutoDataCustomerBayController.SaveCurrentAutoDataPreviewBayState(__mainWindow);
            if (!await EnsureAutoDataPreviewOpenOrderAsync(__mainWindow, syncLines: true))
            {
                __mainWindow.RefreshAutoDataPreviewPaymentBindings();
                return;
            }

            // The state is read again after the sync; EnsureAutoDataPreviewOpenOrderAsync has
            // already validated the bay index.
            AutoDataPreviewBayState state = __mainWindow.autoDataPreviewBayStates[__mainWindow.autoDataPreviewSelectedBay - 1];
            if (state.OrderId <= 0)
            {
                __mainWindow.autoDataPreviewPaymentStatusText = "No open order is attached to this bay yet.";
                __mainWindow.RefreshAutoDataPreviewPaymentBindings();
                return;
            }
            PaymentResult? closeResult = null;
            PaymentLineRequest[] completedPayments = Array.Empty<PaymentLineRequest>();
            OrderTotalsResult? totals = null;
            string methodName = MainWindow.FirstNonBlank(__mainWindow.autoDataPreviewPaymentMethod, "Cash");
            string methodType = AutoDataPreviewPolicy.PaymentMethodType(methodName);

            // Card is refused only while active terminals are reported; with none active, Card
            // goes through as a recorded payment line like Cash or Check.
            if (string.Equals(methodType, "card", StringComparison.OrdinalIgnoreCase)
                && PaymentEntryController.ActiveValorTerminals(__mainWindow).Count > 0)
            {
                __mainWindow.autoDataPreviewPaymentStatusText = "Card terminal payments must use the regular PP payment flow until the AD screen terminal flow is connected.";
                __mainWindow.RefreshAutoDataPreviewPaymentBindings();
                return;
            }

            try
            {
                await LoginStartupController.WithBusyAsync(__mainWindow, "Closing AutoData-style order", async () =>
                {
                    await ApplyAutoDataPreviewDiscountsAsync(__mainWindow, state.OrderId);
                    totals = await __mainWindow.api.GetOrderTotalsAsync(state.OrderId, __mainWindow.lifetime.Token);
                    // Tendered text that is blank, zero or unparsable counts as the exact total.
                    // The applied amount is capped at the total. Example: total 80 and tendered
                    // 100 gives applied 80 and change 20; tendered 50 sends a payment of 50. A
                    // zero total is allowed to close with 0.
                    decimal total = Math.Max(0m, totals.Total);
                    decimal tendered = AutoDataPreviewPolicy.ParseMoney(__mainWindow.AutoDataPreviewPaymentEntryText);
                    if (tendered <= 0) tendered = total;
                    decimal applied = Math.Min(Math.Max(0m, tendered), total);
                    if (applied <= 0 && total <= 0)
                    {
                        applied = 0m;
                    }
                    else if (applied <= 0)
                    {
                        throw new InvalidOperationException("Payment amount is required.");
                    }

                    // The same text is used as the payment reference and as the close call's
                    // client token; it records the bay, the tendered amount and the change.
                    string clientToken = $"AD bay {__mainWindow.autoDataPreviewSelectedBay}; Tendered {tendered:C}; Change {Math.Max(0m, tendered - total):C}";
                    var payments = new[]
                    {
                        new PaymentLineRequest(
                            PaymentMethodId: null,
                            PaymentMethod: methodName,
                            MethodType: methodType,
                            Amount: applied,
                            Reference: clientToken)
                    };
                    // The payment lines are kept outside the lambda so the cash drawer step can
                    // see what was paid.
                    completedPayments = payments;
                    closeResult = await __mainWindow.financialCoordinator.CloseOrderWithPaymentsAsync(
                        state.OrderId,
                        payments,
                        clientToken,
                        AutoDataPreviewOrderStaffAssignment(__mainWindow));
                });
            }
            catch (Exception ex)
            {
                FileLogger.Error("AutoData-style payment close failed.", ex);
                __mainWindow.autoDataPreviewPaymentStatusText = ex.Message;
                __mainWindow.RefreshAutoDataPreviewPaymentBindings();
                return;
            }

            // A null result (the lambda never reached the close) or a result that is not Ok keeps
            // the overlay open with the server's message, or a generic one.
            if (closeResult == null || !closeResult.Ok)
            {
                __mainWindow.autoDataPreviewPaymentStatusText = closeResult?.Message ?? "The order could not be closed.";
                __mainWindow.RefreshAutoDataPreviewPaymentBindings();
                return;
            }

            __mainWindow.lastPaymentResult = closeResult;
            __mainWindow.lastClosedOrderId = state.OrderId;
            __mainWindow.lastClosedOrderNumber = InvoiceIdentityPresentation.DisplayNumber(closeResult.Identity?.InvoiceNumber, MainWindow.FirstNonBlank(state.OrderNumber, __mainWindow.activeOrderNumber));
            // The server's positive total wins, then the fetched totals, then the screen total.
            // Because ?: binds looser than ??, the fallback chain applies only when
            // closeResult.Total is not positive.
            __mainWindow.lastPaidTotal = closeResult.Total > 0 ? closeResult.Total : totals?.Total ?? __mainWindow.AutoDataPreviewInvoiceTotalAmount;
            // Tendered is parsed again from the entry text, so a blank entry records 0 and the
            // change comes out as 0.
            __mainWindow.lastTendered = AutoDataPreviewPolicy.ParseMoney(__mainWindow.AutoDataPreviewPaymentEntryText);
            __mainWindow.lastChange = Math.Max(0m, __mainWindow.lastTendered - __mainWindow.lastPaidTotal);
            __mainWindow.selectedPrintIdentity = closeResult.Identity;
            __mainWindow.activeOrderId = state.OrderId;
            __mainWindow.activeOrderNumber = __mainWindow.lastClosedOrderNumber;
            __mainWindow.activeOrderClosed = true;
            // The print context is set before the drawer and the receipts, so both use this bay's
            // customer, vehicle and lines, and the order is marked closed.
            ApplyAutoDataPreviewLivePrintContext(__mainWindow, state);
            await CashDrawerController.TryOpenCashDrawerAfterPaymentAsync(
                __mainWindow,
                __mainWindow.lastClosedOrderId,
                closeResult,
                completedPayments);
            PrintAutoDataPreviewReceiptCopies(__mainWindow, 2);
            __mainWindow.showAutoDataPaymentOverlay = false;
            // The bay state is cleared and then loaded back into the screen, so the screen fields
            // show the now-empty bay, and the service menu starts fresh.
            MainWindow.ClearAutoDataPreviewBayState(state);
            AutoDataCustomerBayController.SetAutoDataPreviewBayText(__mainWindow, "");
            AutoDataCustomerBayController.LoadAutoDataPreviewBayState(__mainWindow, state);
            AutoDataServicesController.ResetAutoDataPreviewServiceMenu(__mainWindow);
            // The footer reports the email result when automatic receipt email is enabled;
            // otherwise it names the order and the bay.
            __mainWindow.FooterRight = closeResult.AutoEmailReceiptEnabled
                ? closeResult.AutoEmailReceiptSent
                    ? $"Order {__mainWindow.lastClosedOrderNumber} closed; receipt emailed to {closeResult.AutoEmailReceiptEmail}; two receipts printed."
                    : MainWindow.FirstNonBlank(closeResult.AutoEmailReceiptMessage, $"Order {__mainWindow.lastClosedOrderNumber} closed; automatic receipt email was not sent.")
                : $"Order {__mainWindow.lastClosedOrderNumber} closed from AD bay {__mainWindow.autoDataPreviewSelectedBay}; two receipts printed.";
            // These refreshes are started and not awaited, so the screen is free before the sync
            // and shift summaries finish.
            AuthenticatedWorkspaceController.RefreshSyncPendingSummaryAsync(__mainWindow);
            SyncOperationsController.RunBackgroundSyncAsync(__mainWindow, announce: false);
            AuthenticatedWorkspaceController.RefreshShiftSummaryAsync(__mainWindow);
            __mainWindow.RefreshAutoDataPreviewPaymentBindings();
            // The reward statement offer comes last, after the bay has been cleared and bindings
            // refreshed.
            await UpdateRewardsPreferencesController.OfferRewardStatementAsync(__mainWindow, __mainWindow.lastClosedOrderId);
        }
        /// <summary>
        /// Maps the button parameter to a method name with an exact, case-sensitive match. "Card",
        /// "Fleet" and "Check" keep their name; null, "card" or anything else becomes "Cash". Card
        /// shows a notice about the terminal, and the others show the Done hint.
        /// </summary>
        internal static void SelectAutoDataPreviewPaymentMethod(this MainWindow __mainWindow, object? parameter)
        {
            string method = parameter?.ToString()?.Trim() ?? "";
            __mainWindow.autoDataPreviewPaymentMethod = method switch
            {
                "Card" => "Card",
                "Fleet" => "Fleet",
                "Check" => "Check",
                _ => "Cash",
            };
            __mainWindow.autoDataPreviewPaymentStatusText = __mainWindow.autoDataPreviewPaymentMethod == "Card"
                ? "Card terminal processing is not connected on the AD screen yet; use Cash/Check here or the regular PP card flow."
                : "Done closes this bay order and prints two receipts.";
            __mainWindow.RefreshAutoDataPreviewPaymentBindings();
        }
        /// <summary>
        /// Handles a pad key. "exact" writes the total, "clear" writes "0.00", "back" removes a
        /// digit, and a single digit or "00" is appended. Anything else, such as "000" or ".", is
        /// ignored. The digit helpers read the backing field and write through the property, so the
        /// change notification fires.
        /// </summary>
        internal static void OnAutoDataPreviewPaymentPad(this MainWindow __mainWindow, object? parameter)
        {
            string value = parameter?.ToString()?.Trim() ?? "";
            if (string.IsNullOrWhiteSpace(value))
            {
                return;
            }
            if (string.Equals(value, "exact", StringComparison.OrdinalIgnoreCase))
            {
                __mainWindow.AutoDataPreviewPaymentEntryText = __mainWindow.AutoDataPreviewInvoiceTotalAmount.ToString("0.00", System.Globalization.CultureInfo.InvariantCulture);
                return;
            }
            if (string.Equals(value, "clear", StringComparison.OrdinalIgnoreCase))
            {
                __mainWindow.AutoDataPreviewPaymentEntryText = "0.00";
                return;
            }
            if (string.Equals(value, "back", StringComparison.OrdinalIgnoreCase))
            {
                __mainWindow.AutoDataPreviewPaymentEntryText = AutoDataPreviewPolicy.RemovePaymentDigit(__mainWindow.autoDataPreviewPaymentEntryText);
                return;
            }
            // The regex accepts exactly one digit or the literal "00", matching the pad's
            // double-zero key.
            if (System.Text.RegularExpressions.Regex.IsMatch(value, "^(?:\\d|00)$"))
            {
                __mainWindow.AutoDataPreviewPaymentEntryText = AutoDataPreviewPolicy.AppendPaymentDigits(__mainWindow.autoDataPreviewPaymentEntryText, value);
            }
        }
        /// <summary>
        /// Maps physical keys to pad actions and returns true when the key was used, so the caller
        /// can mark it handled. Top-row and numpad digits become their offset from the zero key:
        /// Key.D7 minus Key.D0 gives "7". Backspace removes a digit and Delete clears; every other
        /// key, including Enter, returns false.
        /// </summary>
        internal static bool TryHandleAutoDataPreviewPaymentKey(this MainWindow __mainWindow, Key key)
        {
            if (key >= Key.D0 && key <= Key.D9)
            {
                OnAutoDataPreviewPaymentPad(__mainWindow, ((int)key - (int)Key.D0).ToString(System.Globalization.CultureInfo.InvariantCulture));
                return true;
            }
            if (key >= Key.NumPad0 && key <= Key.NumPad9)
            {
                OnAutoDataPreviewPaymentPad(__mainWindow, ((int)key - (int)Key.NumPad0).ToString(System.Globalization.CultureInfo.InvariantCulture));
                return true;
            }
            if (key == Key.Back)
            {
                OnAutoDataPreviewPaymentPad(__mainWindow, "back");
                return true;
            }
            if (key == Key.Delete)
            {
                OnAutoDataPreviewPaymentPad(__mainWindow, "clear");
                return true;
            }
            return false;
        }
    }
}
