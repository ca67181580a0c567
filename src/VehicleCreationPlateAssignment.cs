/*
 * Creates a vehicle for a customer and, when the plate already belongs to other vehicles, asks
 * whether to move the plate and then retries. The one-screen entry point normalizes the plate,
 * picks a lookup key and hands off to the transfer routine. It also passes a freshness check built
 * from the active order, the pending decoded vehicle and the unsaved selection. The transfer
 * routine makes at most two create attempts: a plain one, then one that names the conflicting
 * vehicle ids. A null result means no vehicle is in use, and the one-screen caller then unwinds
 * its fitment loading state.
 */
using System;
using System.Net.Http;
using System.Threading.Tasks;

namespace MelreVo;

internal static class VehicleCreationPlateAssignment
{
    internal static async Task<VehicleSummary?> CreateOneScreenSelectedVehicleAsync(
        this MainWindow window,
        VehicleSummary requestedVehicle,
        int customerId,
        string plate,
        string state,
        int odometer,
        int? expectedOrderId,
        long fitmentLoadingGeneration)
    {
        plate = OrderInputPolicy.NormalizeManualVehiclePlate(
            plate,
            requestedVehicle.Year,
            requestedVehicle.Make, requestedVehicle.Model);
        // A state is only kept with a plate, so when normalization leaves the plate empty the
        // state is blanked too.
        state = plate.Length == 0 ? "" : state;
        // A VIN-shaped value on the requested vehicle is the lookup key; otherwise the first
        // non-blank of plate, pending plate lookup, quick-sale text and display name is used.
        var lookup = ProductNavigationPolicy.LooksLikeVin(requestedVehicle.Vin)
            ? requestedVehicle.Vin
            : ReceiptDocumentsController.FirstNonBlank(
                plate,
                OrderInputPolicy.NormalizePlateLookup(window.pendingPlateLookup),
                OrderInputPolicy.NormalizePlateLookup(window.QuickSaleVehicleLookupText),
                requestedVehicle.DisplayName);
        // A customer id of zero or less means walk-in. The check fails once the order changes, a
        // different decoded vehicle is pending, or the selection is no longer unsaved.
        var vehicle = await window.CreateWithConfirmedPlateTransferAsync(
            "Creating selected vehicle",
            customerId,
            lookup,
            odometer,
            plate,
            state,
            requestedVehicle,
            customerId <= 0,
            window.OneScreenManualPlateIsDealer,
            () => window.activeOrderId == expectedOrderId
                  && ReferenceEquals(window.pendingDecodedVehicle, requestedVehicle)
                  && window.selectedVehicle is { Id: <= 0 });

        // Null covers a declined move, an empty conflict list and a stale context. An exception
        // from the transfer routine leaves this method without these reset steps.
        if (vehicle is null)
        {
            window.SetOneScreenVehicleFitmentState(
                MainWindow.OneScreenVehicleFitmentState.Unavailable,
                window.selectedVehicle);
            VehicleSpecsController.SetInvoiceOilSpecsFetching(window, false);
            OneScreenVehicleIdentityController.ReleaseVehicleFitmentLoadingLock(window, fitmentLoadingGeneration);
            ShellPresentationController.RefreshShell(window, false);
            return null;
        }
        return vehicle;
    }

    internal static async Task<VehicleSummary?> CreateWithConfirmedPlateTransferAsync(
        this MainWindow window,
        string busyText,
        int customerId,
        string lookup,
        int? odometer,
        string plate,
        string state,
        VehicleSummary requestedVehicle,
        bool isWalkIn,
        bool isDealerPlate,
        Func<bool>? remainsCurrent = null)
    {
        VehicleSummary? created = null;
        try
        {
            await window.WithBusyAsync(busyText, async () =>
            {
                created = await window.customerVehicleCoordinator.CreateVehicleAsync(
                    customerId, lookup, odometer, plate, state, requestedVehicle,
                    isWalkIn, isDealerPlate);
            }, suppressErrorDialog: true);
            return created;
        }
        catch (VehiclePlateReassignmentRequiredException conflict)
        {
            // With no conflicting ids there is nothing to move, and a stale context skips the
            // prompt.
            if (conflict.ConflictingVehicleIds.Count == 0 || remainsCurrent?.Invoke() == false)
                return null;
            // The prompt and the retry use the normalized plate and state; the first attempt sent
            // them as given.
            var normalizedPlate = OrderInputPolicy.NormalizePlate(plate);
            var normalizedState = VehicleIdentityPolicy.NormalizeUsState(state);
            var target = string.IsNullOrWhiteSpace(requestedVehicle.DisplayName)
                ? "the newly selected vehicle"
                : requestedVehicle.DisplayName.Trim();
            var choice = await window.ShowDriveChoiceAsync(
                $"{normalizedState} {normalizedPlate} is currently assigned to "
                + $"{conflict.VehicleDescription}.\n\n"
                + $"Move it to {target}? The previous vehicle will keep its customer, VIN, "
                + "orders, invoices and service history, but its plate will be cleared.",
                "Move Plate",
                "Keep Existing",
                "VEHICLE IDENTITY",
                "Move plate to the new vehicle?");
            // A null choice, such as a dismissed dialog, counts as keeping the existing
            // assignment.
            if (choice != true || remainsCurrent?.Invoke() == false)
            {
                window.FooterRight = "The new vehicle was not created and the existing plate assignment was not changed.";
                return null;
            }
            try
            {
                await window.WithBusyAsync("Creating vehicle and moving plate", async () =>
                {
                    // Passing the conflicting ids is what allows the plate to be taken from those
                    // vehicles.
                    created = await window.customerVehicleCoordinator.CreateVehicleAsync(
                        customerId, lookup, odometer, normalizedPlate, normalizedState,
                        requestedVehicle, isWalkIn, isDealerPlate,
                        conflict.ConflictingVehicleIds);
                }, suppressErrorDialog: true);
            }
            catch (VehiclePlateReassignmentRequiredException)
            {
                // A second conflict means the assignment changed after the prompt, so it becomes a
                // general error instead of a second prompt.
                throw new InvalidOperationException(
                    "The plate assignment changed while you were confirming. Nothing was moved and "
                    + "no new vehicle was created. Search the vehicle again to review the current "
                    + "assignment.");
            }
            // The vehicle already exists at this point, but a caller whose context went stale
            // still gets null.
            if (remainsCurrent?.Invoke() == false)
                return null;
            window.FooterRight =
                $"{normalizedState} {normalizedPlate} was moved to {target}. The previous vehicle and its history were preserved.";
            return created;
        }
    }
}
