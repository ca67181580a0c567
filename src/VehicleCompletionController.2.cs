/*
 * Extension methods on MainWindow that route a chosen vehicle toward order creation. Every method
 * writes the window's shared fields, such as screen id, titles, cards and input visibility, and
 * then refreshes the shell. The odometer entry point checks the vehicle in a fixed order: it may
 * go back to lookup, detour into profile completion, skip straight to order creation or show the
 * odometer screen. Profile completion by VIN decodes the VIN, saves the result onto the existing
 * record and then runs the odometer routing again with the updated vehicle.
 */
using System.Globalization;

namespace MelreVo;

internal static class VehicleCompletionController
{
    /// <summary>
    /// The card payload must be a VehicleSummary. The cast throws if it is null or of another type.
    /// </summary>
    internal static void ShowOdometerForVehicle(this MainWindow __mainWindow, ActionCard card) { var selected = (VehicleSummary)card.Payload!;
        __mainWindow.selectedVehicle = selected;
        ShowOdometerForSelectedVehicle(__mainWindow); }

    internal static void ShowOdometerForSelectedVehicle(this MainWindow __mainWindow)
    {
        // With no vehicle selected, control goes back to vehicle lookup using the window's current
        // lookup source.
        if (__mainWindow.selectedVehicle == null)
        {
            VehicleLookupController.ShowVehicleLookup(__mainWindow, __mainWindow.vehicleLookupSource, false);
            return;
        }

        // Only saved vehicles, meaning those with a positive Id, are held for profile completion.
        // Unsaved ones continue to the odometer step.
        if (__mainWindow.selectedVehicle.Id > 0 && __mainWindow.selectedVehicle.RequiresProfileCompletion)
        {
            ShowCompleteVehicleProfile(__mainWindow, __mainWindow.selectedVehicle);
            return;
        }

        // A positive odometer already captured by the workflow skips the confirmation screen. A
        // null or non-positive value falls through to it.
        if (__mainWindow.workflowOdometer is > 0)
        {
            // The with expression builds a new vehicle value carrying the odometer, and the
            // window's selection is replaced by it.
            __mainWindow.selectedVehicle = __mainWindow.selectedVehicle with { Odometer = __mainWindow.workflowOdometer };
            // The input text is also set to the invariant-culture odometer, e.g. 45210 becomes
            // "45210", before order creation begins.
            __mainWindow.InputText = __mainWindow.workflowOdometer.Value.ToString(CultureInfo.InvariantCulture);
            OrderCreationController.CreateVehicleOrderAndContinueAsync(__mainWindow);
            return;
        }

        var vehicle = __mainWindow.selectedVehicle;
        // The screen is rebuilt from scratch here. Invoice lines, order discount and cards are
        // cleared so nothing from a previous screen remains.
        __mainWindow.currentScreen = "vehicle-odometer";
        __mainWindow.HeaderTitle = "Confirm Odometer";
        __mainWindow.ScreenTitle = vehicle.DisplayName;
        __mainWindow.ScreenSubtitle = $"{vehicle.Plate} / {vehicle.CustomerName}";
        __mainWindow.InputText = "";
        __mainWindow.PrimaryButtonText = "Continue";
        __mainWindow.showInput = true;
        __mainWindow.showInvoice = false;
        __mainWindow.CardColumns = 2;
        __mainWindow.InvoiceLines.Clear();
        __mainWindow.ClearOrderDiscount();
        __mainWindow.Cards.Clear();
        __mainWindow.Cards.Add(ProductPageController.MenuCard(__mainWindow, "vehicle-specs-card", "Vehicle Specs", "Oil, tires, fluids, and fitments.", "Specs", __mainWindow.blue, "\uE804"));
        __mainWindow.Cards.Add(ProductPageController.MenuCard(__mainWindow, "vehicle-history-card", "History", "Previous services for this vehicle.", "History", __mainWindow.green, "\uE81C"));
        __mainWindow.RefreshShell();
    }

    /// <summary>
    /// Records the vehicle under completion so later VIN or catalog handlers know which existing
    /// record to update.
    /// </summary>
    internal static void ShowCompleteVehicleProfile(this MainWindow __mainWindow, VehicleSummary vehicle)
    {
        __mainWindow.vehicleBeingProfileCompleted = vehicle;
        // A plate-decode conflict compares the status without regard to case. It changes the
        // subtitle and adds a warning card in front of the usual options.
        var plateRepair = vehicle.ProfileResolutionStatus.Equals("plate_decode_conflict", StringComparison.OrdinalIgnoreCase);
        __mainWindow.currentScreen = "complete-vehicle-profile";
        __mainWindow.HeaderTitle = "Complete Vehicle Profile";
        // Falls back to the display name when the vehicle has no plate.
        __mainWindow.ScreenTitle = string.IsNullOrWhiteSpace(vehicle.Plate) ? vehicle.DisplayName : $"Plate {vehicle.Plate}";
        __mainWindow.ScreenSubtitle = plateRepair
            ? "The plate lookup found a VIN, but it conflicts with saved vehicle details. Confirm the physical vehicle before updating it."
            : "Confirm this migrated vehicle once so oil specifications and part fitments work permanently.";
        __mainWindow.showInput = false;
        __mainWindow.showInvoice = false;
        __mainWindow.CardColumns = 2;
        __mainWindow.Cards.Clear();
        if (plateRepair)
        {
            __mainWindow.Cards.Add(ProductPageController.InfoCard(__mainWindow, "plate-profile-repair-conflict", "Identity Review Required",
                string.IsNullOrWhiteSpace(vehicle.ProfileRepairMessage)
                    ? "Confirm the VIN on the windshield or door jamb before changing this saved vehicle."
                    : vehicle.ProfileRepairMessage,
                string.IsNullOrWhiteSpace(vehicle.SuggestedVin) ? "Review" : $"VIN {vehicle.SuggestedVin}", __mainWindow.orange, "\uE7BA"));
        }
        // The previous oil hint is shown only as context. The quantity is appended when positive,
        // formatted "0.##", so a hint of "5W-30" with 4.5 gives "Previously used: 5W-30, 4.5 qt".
        var historicalOil = string.IsNullOrWhiteSpace(vehicle.PreviousOilHint)
            ? "No prior oil entry was retained."
            : $"Previously used: {vehicle.PreviousOilHint}{(vehicle.PreviousOilQuantity > 0 ? $", {vehicle.PreviousOilQuantity:0.##} qt" : "")}";
        __mainWindow.Cards.Add(ProductPageController.InfoCard(
            __mainWindow,
            "legacy-vehicle-history-hint",
            "Historical Hint Only",
            $"{historicalOil} This is not a manufacturer specification.",
            "Do not auto-apply",
            __mainWindow.orange,
            "\uE81C"));
        __mainWindow.Cards.Add(ProductPageController.MenuCard(__mainWindow, "complete-vehicle-profile-catalog", "Choose Vehicle", "Select year, make, model, and engine from the locally cached catalog.", "Works offline", __mainWindow.green, "\uE8B7"));
        // Offline mode changes only the description text. The VIN card is still added, and offline
        // handling happens when the VIN is submitted.
        __mainWindow.Cards.Add(ProductPageController.MenuCard(__mainWindow, "complete-vehicle-profile-vin", "Enter / Scan VIN", __mainWindow.api.IsOfflineMode ? "VIN decoding needs a connection. The cached vehicle catalog remains available offline." : "Use the physical vehicle VIN to update this saved record without creating a duplicate.", string.IsNullOrWhiteSpace(vehicle.Vin) ? "Optional" : "VIN saved", __mainWindow.blue, "\uE8B7"));
        __mainWindow.RefreshShell();
    }

    internal static void ShowCompleteVehicleProfileVinEntry(this MainWindow __mainWindow)
    {
        // Without a selected vehicle there is nothing to complete, so the main menu is shown
        // instead.
        if (__mainWindow.selectedVehicle == null) { MainMenuQuickSaleController.ShowMenu(__mainWindow); return; }
        __mainWindow.vehicleBeingProfileCompleted = __mainWindow.selectedVehicle;
        __mainWindow.currentScreen = "complete-vehicle-profile-vin";
        __mainWindow.HeaderTitle = "Complete Vehicle Profile";
        __mainWindow.ScreenTitle = "Enter or scan VIN";
        __mainWindow.ScreenSubtitle = "The VIN updates this existing vehicle. PitPro POS will not create a duplicate.";
        // A suggested VIN from a plate lookup is preferred over the saved VIN for prefilling the
        // input.
        __mainWindow.InputText = string.IsNullOrWhiteSpace(__mainWindow.selectedVehicle.SuggestedVin) ? __mainWindow.selectedVehicle.Vin : __mainWindow.selectedVehicle.SuggestedVin;
        __mainWindow.PrimaryButtonText = "Decode & Save";
        __mainWindow.showInput = true;
        __mainWindow.showInvoice = false;
        __mainWindow.CardColumns = 1;
        __mainWindow.Cards.Clear();
        __mainWindow.Cards.Add(ProductPageController.InfoCard(__mainWindow, "complete-vin-guidance", "17-character VIN", __mainWindow.api.IsOfflineMode ? "Reconnect to decode a VIN, or go Back and use the cached year/make/model/engine catalog." : "Scan the windshield or door-jamb VIN. I, O, and Q are not valid VIN characters.", __mainWindow.api.IsOfflineMode ? "Offline" : "Ready", __mainWindow.api.IsOfflineMode ? __mainWindow.orange : __mainWindow.green, "\uE8B7"));
        __mainWindow.RefreshShell();
    }

    /// <summary>
    /// Needs vehicleBeingProfileCompleted to be set by one of the profile screens. Without it, the
    /// main menu is shown.
    /// </summary>
    internal static async Task CompleteExistingVehicleFromVinAsync(this MainWindow __mainWindow, string rawVin)
    {
        if (__mainWindow.vehicleBeingProfileCompleted == null) { MainMenuQuickSaleController.ShowMenu(__mainWindow); return; }
        // The VIN is trimmed and upper-cased before validation, so a lowercase scan with stray
        // spaces still passes.
        var vin = rawVin.Trim().ToUpperInvariant();
        // Format is checked before connectivity, so an invalid VIN gets the format message even
        // when offline. The screen stays as it is.
        if (!ProductNavigationPolicy.LooksLikeVin(vin)) { __mainWindow.FooterRight = "Enter a valid 17-character VIN."; __mainWindow.RefreshShell(false); return; }
        if (__mainWindow.api.IsOfflineMode) { __mainWindow.FooterRight = "VIN decoding needs an online connection. Use the cached vehicle catalog while offline."; __mainWindow.RefreshShell(false); return; }
        try
        {
            // The plate goes along with the VIN to the decode call. Both calls are tied to the
            // window's lifetime token.
            var decoded = await __mainWindow.api.DecodeVehicleAsync(vin, __mainWindow.vehicleBeingProfileCompleted.Plate, __mainWindow.lifetime.Token);
            // The decoded year, make, model, trim and engine, together with the VIN, are written
            // onto the existing record instead of creating a new vehicle.
            var updated = await __mainWindow.api.CompleteVehicleProfileAsync(__mainWindow.vehicleBeingProfileCompleted, decoded.Year, decoded.Make, decoded.Model, decoded.Trim, decoded.Engine, vin, __mainWindow.lifetime.Token);
            __mainWindow.selectedVehicle = updated;
            // Completion state is cleared only after both calls succeed. On failure it is kept, so
            // the user can retry.
            __mainWindow.vehicleBeingProfileCompleted = null;
            __mainWindow.vehicleProfileCompletionVin = "";
            __mainWindow.FooterRight = "VIN and vehicle profile confirmed.";
            // Routes again through the odometer logic, which checks the updated vehicle's
            // completion flag once more.
            ShowOdometerForSelectedVehicle(__mainWindow);
        }
        catch (Exception ex)
        {
            // Any failure, cancellation included, is shown in the footer and logged, and the user
            // stays on the VIN screen.
            __mainWindow.FooterRight = "VIN could not complete this profile: " + ex.Message;
            FileLogger.Error("Legacy vehicle VIN completion failed.", ex);
            __mainWindow.RefreshShell(false);
        }
    }
}
