/*
 * Creates the vehicle chosen on the one-screen order flow and attaches it to the active order.
 * Each await can change the window's state, so a captured customer, order and selection snapshot
 * is checked again after every step, and null is returned once it no longer matches. Offline mode
 * saves a local vehicle against the order after promoting that order. A connectivity failure
 * during online creation can fall back to the same local save. Online creation goes through
 * CreateWithConfirmedPlateTransferAsync, which turns a plate conflict into a move-or-keep dialog
 * and, on "Move Plate", retries with the conflicting vehicle ids.
 */
using System.Text.RegularExpressions;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Media.Effects;

namespace MelreVo;

internal static class VehicleCreationPlateAssignment
{
    internal static async Task<VehicleSummary?> CreateOneScreenSelectedVehicleAsync(this MainWindow window, VehicleSummary requestedVehicle, int customerId, string plate, string state, int odometer)
    {
        // Kept as an instance so MayAttach can tell, by reference, whether the displayed selection
        // was replaced while work was in flight.
        var displayedSelection = window.selectedVehicle;
        // Generation token from the context guard; a later IsCurrent on it fails once the customer
        // or vehicle context is bumped.
        var selectionGeneration = window.customerVehicleContextGuard.Capture();
        plate = OrderInputPolicy.NormalizeManualVehiclePlate(plate, requestedVehicle.Year, requestedVehicle.Make, requestedVehicle.Model);
        // A state without a plate is not stored: when normalization leaves the plate empty, the
        // state is cleared too.
        state = plate.Length > 0 ? state : "";
        // True only when the guard generation is unchanged, MayAttach accepts the given order id
        // and snapshots, and the selected customer's id equals customerId (0 when no customer is
        // selected).
        bool CurrentVehicleTarget(int? orderId) =>
            window.customerVehicleContextGuard.IsCurrent(selectionGeneration) &&
            VehicleCreationSelectionPolicy.MayAttach(orderId, window.activeOrderId, requestedVehicle, window.pendingDecodedVehicle, displayedSelection, window.selectedVehicle) &&
            (MainWindow.HasSelectedCustomer(window.selectedCustomer) ? window.selectedCustomer!.Id : 0) == customerId;
        // Stop before any save if the selection has already moved on.
        if (!CurrentVehicleTarget(window.activeOrderId)) return null;
        // A draft order is materialized first so the vehicle has a real order to attach to.
        // Materialization awaits, so the target is checked again afterward.
        if (window.IsOneScreenDraftOrderActive() &&
            (!await StartNewOrderController.MaterializeOneScreenDraftOrderAsync(window, "saving selected vehicle", odometer) ||
             !CurrentVehicleTarget(window.activeOrderId))) return null;
        // Shared by the offline path and the connectivity fallback. It saves a new local vehicle
        // against the current order and rechecks the target before and after the await.
        async Task<VehicleSummary?> SaveLocalVehicleAsync()
        {
            var localOrderId = OfflineVehicleOrderSafety.RequireLocalOrder(window.activeOrderId);
            if (!CurrentVehicleTarget(localOrderId)) return null;
            // The with-expression copies the requested vehicle with Id 0, so it is saved as a new
            // record carrying the normalized plate and state, the odometer, the customer and the
            // dealer-plate flag.
            var localVehicle = await window.api.SaveOfflineVehicleForOrderAsync(
                localOrderId,
                requestedVehicle with
                {
                    Id = 0,
                    Plate = plate,
                    PlateState = state,
                    Odometer = odometer,
                    CustomerId = customerId,
                    IsDealerPlate = DealerPlateCapability.NormalizeRequested(window.OneScreenManualPlateIsDealer)
                }, window.lifetime.Token);
            // If the context changed during the save, the caller gets null instead of the saved
            // vehicle.
            return CurrentVehicleTarget(localOrderId) ? localVehicle : null;
        }
        if (window.api.IsOfflineMode)
        {
            // A positive order id is promoted before the offline vehicle is written. If promotion
            // fails, this throws rather than saving against an order that changed. A null or
            // non-positive id skips promotion.
            if (window.activeOrderId is int currentOrderId && currentOrderId > 0 &&
                !await VehicleOfflineShadowController.PromoteOrderBeforeOfflineVehicleAsync(window, currentOrderId))
                throw new InvalidOperationException("The order changed before the selected vehicle could be saved.");
            return await SaveLocalVehicleAsync();
        }
        // The lookup key is the VIN when it has a VIN's shape. Otherwise it is the first non-blank
        // value among the plate, the pending plate lookup, the quick-sale lookup text and the
        // display name.
        var lookup = ProductNavigationPolicy.LooksLikeVin(requestedVehicle.Vin)
            ? requestedVehicle.Vin!
            : ReceiptDocumentsController.FirstNonBlank(plate, OrderInputPolicy.NormalizePlateLookup(window.pendingPlateLookup), OrderInputPolicy.NormalizePlateLookup(window.QuickSaleVehicleLookupText), requestedVehicle.DisplayName);
        // A creation that loses connectivity may finish locally. Remember the
        // target order before dispatch so that exact order receives the shadow.
        var vehicleOrderId = window.activeOrderId;
        try
        {
            // The staleness callback compares against vehicleOrderId, so switching the active
            // order mid-request makes the call return null. customerId 0 is passed as a walk-in.
            return await window.CreateWithConfirmedPlateTransferAsync(
                "Creating selected vehicle",
                customerId, lookup, odometer, plate, state, requestedVehicle, customerId == 0,
                window.OneScreenManualPlateIsDealer,
                () => CurrentVehicleTarget(vehicleOrderId),
                vehicleOrderId);
        }
        catch (Exception failure) when (!window.lifetime.IsCancellationRequested &&
            OrderMutationFailurePolicy.IsConnectivityFailure(failure))
        {
            // The catch filter lets non-connectivity errors and failures during shutdown
            // propagate. The local fallback runs only for a positive order id that is still the
            // target and that promotes successfully.
            if (vehicleOrderId is > 0 && CurrentVehicleTarget(vehicleOrderId) &&
                await VehicleOfflineShadowController.PromoteOrderBeforeOfflineVehicleAsync(window, vehicleOrderId.Value))
                return await SaveLocalVehicleAsync();
            // A bare throw keeps the original exception and stack for the caller.
            throw;
        }
    }

    /// <summary>
    /// Creates a vehicle inside the busy indicator and resolves a plate conflict by asking the user
    /// whether to move the plate. A null remainsCurrent means the result is never treated as stale.
    /// </summary>
    internal static async Task<VehicleSummary?> CreateWithConfirmedPlateTransferAsync(this MainWindow window, string busyText, int customerId, string lookup,
        int? odometer, string plate, string state, VehicleSummary requestedVehicle, bool isWalkIn, bool isDealerPlate,
        Func<bool>? remainsCurrent = null, int? recoveryOrderId = null)
    {
        // Both locals are assigned inside the busy lambdas and read after WithBusyAsync returns.
        VehicleSummary? created = null;
        VehiclePlateReassignmentRequiredException? plateConflict = null;
        try
        {
            // The busy wrapper keeps every failure to itself, so a plate conflict is carried out of
            // it to reach the catch below.
            await LoginStartupController.WithBusyAsync(window, busyText, async () =>
            {
                // The first attempt passes no conflicting vehicle ids, so the coordinator reports
                // a plate conflict instead of moving the plate.
                try { created = await window.customerVehicleCoordinator.CreateVehicleAsync(customerId, lookup, odometer, plate, state, requestedVehicle, isWalkIn, isDealerPlate, recoveryOrderId: recoveryOrderId); }
                catch (VehiclePlateReassignmentRequiredException conflict) { plateConflict = conflict; }
            });
            if (plateConflict is not null) throw plateConflict;
            // The comparison is written as "== false" so that a missing callback (null) counts as
            // still current.
            return remainsCurrent?.Invoke() == false ? null : created;
        }
        catch (VehiclePlateReassignmentRequiredException conflict)
        {
            // With no conflicting ids there is nothing to move, so null is returned without
            // showing a dialog.
            if (conflict.ConflictingVehicleIds.Count == 0 || remainsCurrent?.Invoke() == false) return null;
            // The normalized plate and state appear in the dialog and are sent on the retry, so
            // the user confirms exactly what will be reassigned.
            var normalizedPlate = OrderInputPolicy.NormalizePlate(plate);
            var normalizedState = VehicleIdentityPolicy.NormalizeUsState(state);
            var target = string.IsNullOrWhiteSpace(requestedVehicle.DisplayName) ? "the newly selected vehicle" : requestedVehicle.DisplayName.Trim();
            // The result is nullable. Only an explicit true moves the plate; a false or a closed
            // dialog keeps the existing assignment.
            var move = await VehicleFitmentController.ShowDriveChoiceAsync(window,
                $"{normalizedState} {normalizedPlate} is currently assigned to {conflict.VehicleDescription}.\n\n" +
                $"Move it to {target}? The previous vehicle will keep its customer, VIN, orders, invoices and service history, but its plate will be cleared.",
                "Move Plate", "Keep Existing", "VEHICLE IDENTITY", "Move plate to the new vehicle?");
            if (move != true || remainsCurrent?.Invoke() == false)
            {
                window.FooterRight = "The new vehicle was not created and the existing plate assignment was not changed.";
                return null;
            }
            try
            {
                // Reset so that a conflict left over from the first attempt cannot be rethrown
                // after a successful retry.
                plateConflict = null;
                await LoginStartupController.WithBusyAsync(window, "Creating vehicle and moving plate", async () =>
                {
                    // The retry passes the conflicting ids, which allows the coordinator to clear
                    // the plate from those vehicles while creating the new one.
                    try { created = await window.customerVehicleCoordinator.CreateVehicleAsync(customerId, lookup, odometer, normalizedPlate, normalizedState, requestedVehicle, isWalkIn, isDealerPlate, conflict.ConflictingVehicleIds, recoveryOrderId); }
                    catch (VehiclePlateReassignmentRequiredException changed) { plateConflict = changed; }
                });
                if (plateConflict is not null) throw plateConflict;
            }
            catch (VehiclePlateReassignmentRequiredException)
            {
                // A second conflict means the assignment changed during the dialog. It is reported
                // as an InvalidOperationException with guidance, not as another prompt.
                throw new InvalidOperationException("The plate assignment changed while you were confirming. Nothing was moved and no new vehicle was created. Search the vehicle again to review the current assignment.");
            }
            // If the context went stale during the retry, the caller gets null even though the
            // create call already completed.
            if (remainsCurrent?.Invoke() == false) return null;
            window.FooterRight = $"{normalizedState} {normalizedPlate} was moved to {target}. The previous vehicle and its history were preserved.";
            return created;
        }
    }
}
