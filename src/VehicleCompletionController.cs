/*
 * Extension methods on MainWindow that move a chosen vehicle toward the odometer step of order
 * creation, and send it through profile completion when needed. The routing method sends the user
 * to vehicle lookup when nothing is selected, and to the profile-completion screen when a saved
 * vehicle still needs completing. When the workflow already holds an odometer reading, it goes
 * straight to order creation, and otherwise it shows the odometer-entry screen. The VIN path
 * decodes the VIN, saves the completed profile, clears the completion state and runs the routing
 * again. selectedVehicle, vehicleBeingProfileCompleted and currentScreen are shared with the rest
 * of the window, and each screen ends by calling RefreshShell.
 */
using System.Globalization;

namespace MelreVo;

internal static class VehicleCompletionController
{
    internal static void ShowOdometerForVehicle(this MainWindow __mainWindow, ActionCard card)
    {
        // The card payload must be a VehicleSummary, and any other type makes this cast throw.
        var vehicle = (VehicleSummary)card.Payload!;
        __mainWindow.selectedVehicle = vehicle;

        ShowOdometerForSelectedVehicle(__mainWindow);
    }

    internal static void ShowOdometerForSelectedVehicle(this MainWindow __mainWindow)
    {
        if (__mainWindow.selectedVehicle is null)
        {
            VehicleLookupController.ShowVehicleLookup(__mainWindow, __mainWindow.vehicleLookupSource, false);
            return;
        }

        // Only saved records (Id above zero) can be completed, so unsaved vehicles skip this step
        // even when flagged.
        if (__mainWindow.selectedVehicle.Id > 0 && __mainWindow.selectedVehicle.RequiresProfileCompletion)
        {
            __mainWindow.ShowCompleteVehicleProfile(__mainWindow.selectedVehicle);
            return;
        }

        // The pattern is false for null as well as zero or negative readings, so those cases fall
        // through to manual entry.
        if (__mainWindow.workflowOdometer is > 0)
        {
#pragma warning disable CS8629 // Nullable value type may be null.
            // The record is copied with the known odometer and replaces the selection, and the
            // pattern above already proved the value is not null.
            __mainWindow.selectedVehicle = __mainWindow.selectedVehicle with
            {
                Odometer = __mainWindow.workflowOdometer
            };
#pragma warning restore CS8629 // Nullable value type may be null.
            // The reading is also put into the input box, in invariant culture, before order
            // creation begins.
            __mainWindow.InputText = __mainWindow.workflowOdometer.Value.ToString(CultureInfo.InvariantCulture);
            // Order creation is started and this method returns without waiting for it.
            OrderCreationController.CreateVehicleOrderAndContinueAsync(__mainWindow);
            return;
        }

        var v = __mainWindow.selectedVehicle;

        __mainWindow.currentScreen = "vehicle-odometer";

        __mainWindow.HeaderTitle = "Confirm Odometer";
        __mainWindow.ScreenTitle = v.DisplayName;
        __mainWindow.ScreenSubtitle = v.Plate + " / " + v.CustomerName;

        // Starts blank so the user types the current reading rather than editing an old one.
        __mainWindow.InputText = "";
        __mainWindow.PrimaryButtonText = "Continue";

        __mainWindow.showInput = true;
        __mainWindow.showInvoice = false;
        __mainWindow.CardColumns = 2;
        __mainWindow.InvoiceLines.Clear();
        // Clears the invoice lines and any order discount so values from an earlier order are not
        // shown on this screen.
        PaymentEntryController.ClearOrderDiscount(__mainWindow);

        __mainWindow.Cards.Clear();

        __mainWindow.Cards.Add(ProductPageController.MenuCard(
            __mainWindow,
            "vehicle-specs-card",
            "Vehicle Specs",
            "Oil, tires, fluids, and fitments.",
            "Specs",
            __mainWindow.blue,
            "\uE804"));

        __mainWindow.Cards.Add(ProductPageController.MenuCard(
            __mainWindow,
            "vehicle-history-card",
            "History",
            "Previous services for this vehicle.",
            "History",
            __mainWindow.green,
            "\uE81C"));

        __mainWindow.RefreshShell(resetFocus: true);
    }

    internal static void ShowCompleteVehicleProfile(this MainWindow __mainWindow, VehicleSummary vehicle)
    {
        // Remembers which vehicle is being completed so the VIN path can update it later.
        __mainWindow.vehicleBeingProfileCompleted = vehicle;
        // Compared ignoring case, and a plate-decode conflict changes the subtitle and adds an
        // identity-review card first.
        var plateConflict = vehicle.ProfileResolutionStatus.Equals(
            "plate_decode_conflict",
            StringComparison.OrdinalIgnoreCase);
        __mainWindow.currentScreen = "complete-vehicle-profile";
        __mainWindow.HeaderTitle = "Complete Vehicle Profile";
        // Shows the plate when there is one and falls back to the display name otherwise.
        __mainWindow.ScreenTitle = string.IsNullOrWhiteSpace(vehicle.Plate) ? vehicle.DisplayName : $"Plate {vehicle.Plate}";
        __mainWindow.ScreenSubtitle = plateConflict
            ? "The plate lookup found a VIN, but it conflicts with saved vehicle details. Confirm the physical vehicle before updating it."
            : "Confirm this migrated vehicle once so oil specifications and part fitments work permanently.";
        __mainWindow.showInput = false;
        __mainWindow.showInvoice = false;
        __mainWindow.CardColumns = 2;
        __mainWindow.Cards.Clear();

        if (plateConflict)
        {
            // Uses the stored repair message when present, and the badge shows the suggested VIN
            // when one exists.
            __mainWindow.Cards.Add(ProductPageController.InfoCard(
                __mainWindow,
                "plate-profile-repair-conflict",
                "Identity Review Required",
                string.IsNullOrWhiteSpace(vehicle.ProfileRepairMessage)
                    ? "Confirm the VIN on the windshield or door jamb before changing this saved vehicle."
                    : vehicle.ProfileRepairMessage,
                string.IsNullOrWhiteSpace(vehicle.SuggestedVin)
                    ? "Review"
                    : "VIN " + vehicle.SuggestedVin,
                __mainWindow.orange,
                "\uE7BA"));
        }

        // For example, hint "5W-30" with quantity 4.50 gives "Previously used: 5W-30, 4.5 qt", and
        // a missing or non-positive quantity leaves the quantity out.
        var historyText = string.IsNullOrWhiteSpace(vehicle.PreviousOilHint)
            ? "No prior oil entry was retained."
            : "Previously used: " + vehicle.PreviousOilHint + (vehicle.PreviousOilQuantity is > 0 ? $", {vehicle.PreviousOilQuantity:0.##} qt" : "");
        __mainWindow.Cards.Add(ProductPageController.InfoCard(
            __mainWindow,
            "legacy-vehicle-history-hint",
            "Historical Hint Only",
            historyText + " This is not a manufacturer specification.",
            "Do not auto-apply",
            __mainWindow.orange,
            "\uE81C"));

        __mainWindow.Cards.Add(ProductPageController.MenuCard(
            __mainWindow,
            "complete-vehicle-profile-catalog",
            "Choose Vehicle",
            "Select year, make, model, and engine from the available catalog.",
            "Choose",
            __mainWindow.green,
            "\uE8B7"));
        // The badge only reports whether a VIN is already saved, and this card is offered either
        // way.
        __mainWindow.Cards.Add(ProductPageController.MenuCard(
            __mainWindow,
            "complete-vehicle-profile-vin",
            "Enter / Scan VIN",
            "Use the physical vehicle VIN to update this saved record without creating a duplicate.",
            string.IsNullOrWhiteSpace(vehicle.Vin) ? "Optional" : "VIN saved",
            __mainWindow.blue,
            "\uE8B7"));
        __mainWindow.RefreshShell(resetFocus: true);
    }

    internal static void ShowCompleteVehicleProfileVinEntry(this MainWindow __mainWindow)
    {
        if (__mainWindow.selectedVehicle is null)
        {
            MainMenuQuickSaleController.ShowMenu(__mainWindow);
            return;
        }

        // Resets the completion target to the current selection, replacing any earlier target.
        __mainWindow.vehicleBeingProfileCompleted = __mainWindow.selectedVehicle;
        __mainWindow.currentScreen = "complete-vehicle-profile-vin";
        __mainWindow.HeaderTitle = "Complete Vehicle Profile";
        __mainWindow.ScreenTitle = "Enter or scan VIN";
        __mainWindow.ScreenSubtitle = "The VIN updates this existing vehicle. SyviDex POS will not create a duplicate.";
        // Prefills the suggested VIN when one exists, otherwise the saved VIN.
        __mainWindow.InputText = string.IsNullOrWhiteSpace(__mainWindow.selectedVehicle.SuggestedVin)
            ? __mainWindow.selectedVehicle.Vin
            : __mainWindow.selectedVehicle.SuggestedVin;
        __mainWindow.PrimaryButtonText = "Decode & Save";
        __mainWindow.showInput = true;
        __mainWindow.showInvoice = false;
        __mainWindow.CardColumns = 1;
        __mainWindow.Cards.Clear();
        __mainWindow.Cards.Add(ProductPageController.InfoCard(
            __mainWindow,
            "complete-vin-guidance",
            "17-character VIN",
            "Scan the windshield or door-jamb VIN. I, O, and Q are not valid VIN characters.",
            "Enter VIN",
            __mainWindow.green,
            "\uE8B7"));
        __mainWindow.RefreshShell(resetFocus: true);
    }

    internal static async Task CompleteExistingVehicleFromVinAsync(this MainWindow __mainWindow, string rawVin)
    {
        if (__mainWindow.vehicleBeingProfileCompleted is null)
        {
            MainMenuQuickSaleController.ShowMenu(__mainWindow);
            return;
        }

        // Trimmed and uppercased before validation, so the same text is decoded and saved.
        var vin = rawVin.Trim().ToUpperInvariant();
        // An invalid VIN only sets a footer message and leaves the user on the entry screen to
        // retry.
        if (!ProductNavigationPolicy.LooksLikeVin(vin))
        {
            __mainWindow.FooterRight = "Enter a valid 17-character VIN.";
            __mainWindow.RefreshShell();
            return;
        }

        if (__mainWindow.api.IsOfflineMode)
        {
            __mainWindow.FooterRight = "VIN decoding is unavailable. Choose the vehicle using the catalog.";
            __mainWindow.RefreshShell();
            return;
        }

        try
        {
            // The saved plate is sent with the VIN, and the window lifetime token cancels the call
            // if the window shuts down.
            var decoded = await __mainWindow.api.DecodeVehicleAsync(
                vin,
                __mainWindow.vehicleBeingProfileCompleted.Plate,
                __mainWindow.lifetime.Token);
            // The year, make, model, trim and engine from the decode are saved together with the
            // typed VIN onto the existing record.
            var completed = await __mainWindow.api.CompleteVehicleProfileAsync(
                __mainWindow.vehicleBeingProfileCompleted,
                decoded.Year,
                decoded.Make,
                decoded.Model,
                decoded.Trim,
                decoded.Engine,
                vin,
                __mainWindow.lifetime.Token);
            // The returned record becomes the selection, and the completion state is cleared so a
            // later VIN entry does not reuse this target.
            __mainWindow.selectedVehicle = completed;
            __mainWindow.vehicleBeingProfileCompleted = null;
            __mainWindow.vehicleProfileCompletionVin = "";
            __mainWindow.FooterRight = "VIN and vehicle profile confirmed.";
            // Routes again with the updated record, which now leads to the odometer step or to
            // order creation.
            ShowOdometerForSelectedVehicle(__mainWindow);
        }
        catch (Exception ex)
        {
            // Any failure, including cancellation, is shown in the footer and logged, and the
            // entry screen stays so the user can retry or use the catalog.
            __mainWindow.FooterRight = $"VIN could not complete this profile: {ex.Message}";
            FileLogger.Error("Legacy vehicle VIN completion failed.", ex);
            __mainWindow.RefreshShell();
        }
    }
}
