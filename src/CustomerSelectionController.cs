/*
 * Changes the customer on the open order and decides what happens to the currently selected
 * vehicle. The entry method advances the context guard's generation, clears the result outputs,
 * and picks one of three paths. If the vehicle already belongs to the target customer, it is kept.
 * If the vehicle has no owner, or the user picks Transfer, it is moved to the new customer. If the
 * user picks Do Not Transfer, or there is no saved vehicle or target, the customer is applied
 * without a vehicle. Each path first materializes the draft order, then saves the context through
 * customerVehicleCoordinator inside a busy wrapper after capturing a mirror of the intended
 * change. Local state changes only after that save succeeds, and the visible order mirror is
 * refreshed for positive order ids. Outcomes are reported through customerSelectionKeptVehicle and
 * customerSelectionResultMessage, which RestoreCustomerSelectionResultMessage copies to the
 * footer.
 */
using System.Windows;
using System.Windows.Threading;

namespace MelreVo;

internal static class CustomerSelectionController
{
    internal static async Task<bool> ApplyCustomerContextForSelectionAsync(
        this MainWindow __mainWindow,
        int? serverCustomerId,
        int? fleetAccountId = null,
        string fleetAccountClientKey = "",
        bool updateFleetAccount = true,
        string reason = "customer selected")
    {
        // After this increment, any generation captured earlier with Capture no longer passes
        // IsCurrent.
        __mainWindow.customerVehicleContextGuard.BeginTransition();
        // Both outputs are cleared first, so a canceled or failed path never leaves behind the
        // message from an earlier selection.
        __mainWindow.customerSelectionKeptVehicle = false;
        __mainWindow.customerSelectionResultMessage = "";

        // A null id becomes 0, which fails the > 0 test below and sends the call to the no-vehicle
        // path at the end.
        var targetCustomerId = serverCustomerId ?? 0;
        var currentVehicle = __mainWindow.selectedVehicle;
        // Take a saved vehicle with Id 12 and a target customer 5. If CustomerId is 5, the vehicle
        // is kept. If CustomerId is 0, it is assigned without a prompt. If CustomerId is 7, the
        // user is asked to choose.
        if (currentVehicle is { Id: > 0 } && targetCustomerId > 0)
        {
            if (currentVehicle.CustomerId == targetCustomerId)
            {
                var sameCustomerApplied = await ApplyCustomerContextPreservingVehicleAsync(
                    __mainWindow,
                    serverCustomerId,
                    reason,
                    fleetAccountId,
                    fleetAccountClientKey,
                    updateFleetAccount);
                // The kept flag and message are set only on success, so a failure returns false
                // with both outputs still cleared.
                if (sameCustomerApplied)
                {
                    __mainWindow.customerSelectionKeptVehicle = true;
                    __mainWindow.customerSelectionResultMessage =
                        currentVehicle.DisplayName + " remains attached to " + __mainWindow.SelectedCustomerDisplayName() + ".";
                }

                return sameCustomerApplied;
            }

            // An unowned vehicle goes straight to the transfer path, where the message later says
            // "assigned" instead of "transferred" because CustomerId is not positive.
            if (currentVehicle.CustomerId <= 0)
            {
                return await ApplyCustomerContextWithVehicleTransferAsync(
                    __mainWindow,
                    targetCustomerId,
                    currentVehicle,
                    fleetAccountId,
                    fleetAccountClientKey,
                    reason);
            }

            // The name comes from SelectedCustomerDisplayName, which prefers the fleet account
            // name over the customer's own name.
            var targetCustomerName = __mainWindow.SelectedCustomerDisplayName();
            var currentOwnerName = MainWindow.FirstNonBlank(currentVehicle.CustomerName, "its current customer");
            // A null result means Cancel Operation and false means Do Not Transfer. Any other
            // result falls through to the transfer call below.
            var choice = await VehicleFitmentController.ShowDriveChoiceAsync(
                __mainWindow,
                "Transfer keeps this vehicle on the open order and assigns it to the new customer. Do Not Transfer changes the customer, removes this vehicle from the open order, and asks you to choose or create a vehicle for that customer. Closed invoices and service history will remain with their original customers. Cancel Operation changes nothing.",
                "Transfer Vehicle",
                "Do Not Transfer",
                "CUSTOMER CHANGE",
                "Transfer vehicle to new customer?",
                new MainWindow.DriveChoiceComparison(
                    targetCustomerName,
                    MainWindow.FirstNonBlank(__mainWindow.selectedCustomer?.Phone, "Not provided"),
                    MainWindow.FirstNonBlank(__mainWindow.selectedCustomer?.Email, "Not provided"),
                    MainWindow.FirstNonBlank(
                        ProductNavigationPolicy.CompactJoin(
                            __mainWindow.selectedCustomer?.Address ?? "",
                            __mainWindow.selectedCustomer?.City ?? "",
                            __mainWindow.selectedCustomer?.State ?? "",
                            __mainWindow.selectedCustomer?.PostalCode ?? ""),
                        "Not provided"),
                    currentVehicle.DisplayName,
                    MainWindow.FirstNonBlank(ProductNavigationPolicy.CompactJoin(currentVehicle.PlateState, currentVehicle.Plate), "Not provided"),
                    MainWindow.FirstNonBlank(currentVehicle.Vin, "Not provided"),
                    currentOwnerName),
                "Cancel Operation");

            // On cancel, the footer is written directly and the result message stays empty, so
            // RestoreCustomerSelectionResultMessage will not overwrite it.
            if (choice is null)
            {
                __mainWindow.FooterRight = "Customer change canceled. The vehicle and customer were not changed.";
                return false;
            }

            if (choice is false)
            {
                // This passes updateFleetAccount as true regardless of the caller's argument.
                var clearedForNewVehicle = await ApplyCustomerContextWithoutSelectedVehicleAsync(
                    __mainWindow,
                    serverCustomerId,
                    fleetAccountId,
                    fleetAccountClientKey,
                    updateFleetAccount: true,
                    reason);
                if (clearedForNewVehicle)
                {
                    __mainWindow.customerSelectionResultMessage =
                        "Customer changed to " + targetCustomerName + ". The vehicle was not transferred; choose or create a vehicle for this customer.";
                }

                return clearedForNewVehicle;
            }

            return await ApplyCustomerContextWithVehicleTransferAsync(
                __mainWindow,
                targetCustomerId,
                currentVehicle,
                fleetAccountId,
                fleetAccountClientKey,
                reason);
        }

        return await ApplyCustomerContextWithoutSelectedVehicleAsync(
            __mainWindow,
            serverCustomerId,
            fleetAccountId,
            fleetAccountClientKey,
            updateFleetAccount,
            reason);
    }

    internal static async Task<bool> ApplyCustomerContextWithoutSelectedVehicleAsync(
        this MainWindow __mainWindow,
        int? serverCustomerId,
        int? fleetAccountId,
        string fleetAccountClientKey,
        bool updateFleetAccount,
        string reason)
    {
        // These snapshots allow rollback on the route where the selected vehicle is cleared before
        // materializing. priorVehicleId falls back to the order summary's vehicle, then to 0.
        var priorSelectedVehicle = __mainWindow.selectedVehicle;
        var priorOrderSummary = __mainWindow.activeOrderSummary;
        var priorVehicleId = __mainWindow.selectedVehicle?.Id ?? __mainWindow.activeOrderSummary?.VehicleId ?? 0;
        // Without persisted context, the materialize call writes the new customer context. With
        // persisted context, the attach call below writes it, with the vehicle cleared.
        var hadPersistedContext = __mainWindow.HasPersistedOrderContext();
        if (!hadPersistedContext)
        {
            // Clear only the in-memory pending vehicle before materializing so
            // the previous customer's vehicle is not carried into the new
            // customer context write.
            __mainWindow.selectedVehicle = null;
        }

        if (!await __mainWindow.MaterializeOneScreenDraftOrderAsync(reason))
        {
            // Rollback applies only on the route that nulled selectedVehicle above.
            if (!hadPersistedContext)
            {
                __mainWindow.selectedVehicle = priorSelectedVehicle;
                __mainWindow.activeOrderSummary = priorOrderSummary;
            }

            return false;
        }
        // Promotion happens only on the persisted route, for a positive order id, when the app is
        // offline or the customer, vehicle or fleet id is negative. If promotion fails, the method
        // returns false before any local state has changed.
        if (hadPersistedContext &&
            __mainWindow.activeOrderId is > 0 &&
            (__mainWindow.api.IsOfflineMode ||
             __mainWindow.selectedCustomer?.Id is < 0 ||
             __mainWindow.selectedVehicle?.Id is < 0 ||
             fleetAccountId is < 0) &&
            !await __mainWindow.PromoteVisibleInvoiceToOfflineShadowAsync(__mainWindow.activeOrderId.Value))
        {
            return false;
        }

        // On the non-persisted route, success means materializing produced persisted context.
        // Otherwise the method rolls back below.
        var contextSaved = !hadPersistedContext && __mainWindow.HasPersistedOrderContext();
        // The check is != 0, so a negative order id is also attached here.
        if (hadPersistedContext && __mainWindow.activeOrderId is int orderId && orderId != 0)
        {
            await LoginStartupController.WithBusyAsync(
                __mainWindow,
                "Attaching customer",
                async () =>
            {
                await __mainWindow.CaptureVisibleOrderMirrorAsync(
                    orderId,
                    "attach_order_context",
                    new
                    {
                        customerId = __mainWindow.selectedCustomer?.Id,
                        clearVehicle = true,
                        fleetAccountId,
                        fleetAccountClientKey
                    });
                // For a negative order id the local selected customer id is sent instead of
                // serverCustomerId. The vehicle and odometer arguments are null, matching
                // clearVehicle in the captured mirror.
                await __mainWindow.customerVehicleCoordinator.AttachOrderContextAsync(
                    orderId,
                    orderId < 0 ? __mainWindow.selectedCustomer?.Id : serverCustomerId,
                    null,
                    null,
                    false,
                    fleetAccountId,
                    fleetAccountClientKey,
                    updateFleetAccount,
                    true);
                // This is reached only after both awaited calls inside the busy wrapper finish. If
                // the body does not run to here, contextSaved stays false and the method fails.
                contextSaved = true;
            });
        }

        if (!contextSaved)
        {
            if (!hadPersistedContext)
            {
                __mainWindow.selectedVehicle = priorSelectedVehicle;
                __mainWindow.activeOrderSummary = priorOrderSummary;
            }

            return false;
        }

        // A new customer context clears one already-finished vehicle top-to-bottom.
        ResetVehicleContextForCustomerSelection(__mainWindow, priorVehicleId);

        // The mirror refresh runs only for positive order ids, even though a negative id can be
        // attached above.
        if (__mainWindow.activeOrderId is > 0)
        {
            await __mainWindow.RefreshVisibleOrderMirrorAfterConfirmedAsync(__mainWindow.activeOrderId.Value);
        }
        __mainWindow.RefreshShell();
        return true;
    }

    internal static async Task<bool> ApplyCustomerContextWithVehicleTransferAsync(
        this MainWindow __mainWindow,
        int targetCustomerId,
        VehicleSummary vehicle,
        int? fleetAccountId,
        string fleetAccountClientKey,
        string reason)
    {
        // The draft is materialized first so that an active order id exists for the transfer.
        if (!await __mainWindow.MaterializeOneScreenDraftOrderAsync(reason))
        {
            return false;
        }

        var contextSaved = false;
        // There is no offline-shadow promotion here, so a zero or negative activeOrderId leaves
        // contextSaved false and the method returns false.
        if (__mainWindow.activeOrderId is int orderId && orderId > 0)
        {
            await LoginStartupController.WithBusyAsync(__mainWindow, "Transferring vehicle", async () =>
            {
                await __mainWindow.CaptureVisibleOrderMirrorAsync(
                    orderId,
                    "transfer_vehicle_context",
                    new
                    {
                        targetCustomerId,
                        vehicleId = vehicle.Id,
                        vehicle.Odometer,
                        expectedVehicleCustomerId = vehicle.CustomerId,
                        fleetAccountId,
                        fleetAccountClientKey
                    });
                await __mainWindow.customerVehicleCoordinator.AttachOrderContextAsync(
                    orderId,
                    targetCustomerId,
                    vehicle.Id,
                    vehicle.Odometer,
                    updateVehicleOwner: true,
                    fleetAccountId,
                    fleetAccountClientKey,
                    updateFleetAccount: true,
                    expectedVehicleCustomerId: vehicle.CustomerId);
                contextSaved = true;
            });
        }

        if (!contextSaved)
        {
            return false;
        }

        var transferredCustomerName = __mainWindow.SelectedCustomerDisplayName();
        // The local record is given its new owner only after the coordinator call completes.
        __mainWindow.selectedVehicle = vehicle with
        {
            CustomerId = targetCustomerId,
            CustomerName = transferredCustomerName
        };
        // Cached details for this vehicle and the print identity are dropped, because both were
        // built while the vehicle had its previous owner.
        __mainWindow.openOrderVehicleDetails.RemoveForVehicle(vehicle.Id);
        __mainWindow.selectedPrintIdentity = null;
        if (__mainWindow.activeOrderSummary is not null)
        {
            __mainWindow.activeOrderSummary = __mainWindow.activeOrderSummary with
            {
                Customer = transferredCustomerName,
                Vehicle = __mainWindow.selectedVehicle.DisplayName,
                VehicleId = __mainWindow.selectedVehicle.Id,
                Plate = __mainWindow.selectedVehicle.Plate,
                Vin = __mainWindow.selectedVehicle.Vin,
                IsQuickSale = false,
                Identity = null
            };
            __mainWindow.UpsertOpenOrderNavigatorEntry(__mainWindow.activeOrderSummary);
        }
        __mainWindow.customerSelectionKeptVehicle = true;
        // For example, with a previous CustomerId of 7 the message reads "... has been transferred
        // to X.", and with 0 it reads "... has been assigned to X.".
        __mainWindow.customerSelectionResultMessage = vehicle.CustomerId > 0
            ? __mainWindow.selectedVehicle.DisplayName + " has been transferred to " + transferredCustomerName + "."
            : __mainWindow.selectedVehicle.DisplayName + " has been assigned to " + transferredCustomerName + ".";

        if (__mainWindow.activeOrderId is > 0)
        {
            await __mainWindow.RefreshVisibleOrderMirrorAfterConfirmedAsync(__mainWindow.activeOrderId.Value);
        }
        __mainWindow.RefreshShell();
        return true;
    }

    /// <summary>
    /// Returns the fleet account name first, then the customer's display name, then fixed fallback
    /// text.
    /// </summary>
    internal static string SelectedCustomerDisplayName(this MainWindow __mainWindow)
    {
        return MainWindow.FirstNonBlank(
            __mainWindow.selectedFleetAccount?.Name,
            __mainWindow.selectedCustomer?.DisplayName,
            "the selected customer");
    }

    internal static void RestoreCustomerSelectionResultMessage(this MainWindow __mainWindow)
    {
        // A blank message leaves the footer as is, which keeps the cancel text written earlier.
        if (!string.IsNullOrWhiteSpace(__mainWindow.customerSelectionResultMessage))
        {
            __mainWindow.FooterRight = __mainWindow.customerSelectionResultMessage;
        }
    }

    /// <summary>
    /// Clears every piece of per-vehicle state, including pending lookups, odometer, oil capacity
    /// and viscosity, fitment and insights, and marks a vehicle choice as required. It also turns
    /// the order summary into a Quick Sale entry under the new customer's name.
    /// </summary>
    internal static void ResetVehicleContextForCustomerSelection(this MainWindow __mainWindow, int priorVehicleId)
    {
        StartNewOrderController.BeginActiveOrderWorkspaceTransition(__mainWindow);
        if (__mainWindow.activeOrderId is int activeOrderId)
        {
            __mainWindow.openOrderVehicleDetails.Remove(activeOrderId);
        }

        // This stores the vehicle that was on the order before the reset, or 0 when there was
        // none.
        __mainWindow.oneScreenVehicleIdBeforeFinder = priorVehicleId;
        __mainWindow.oneScreenCustomerVehicleSelectionRequired = true;
        __mainWindow.selectedVehicle = null;
        __mainWindow.pendingOneScreenVehicle = null;
        __mainWindow.pendingDecodedVehicle = null;
        __mainWindow.pendingPlateLookup = "";
        __mainWindow.workflowOdometer = null;
        __mainWindow.VehicleLookupOdometerText = "";
        __mainWindow.selectedViscosity = "";
        __mainWindow.selectedQuarts = 0;
        __mainWindow.selectedOilCapacityFromVehicleCatalog = false;
        __mainWindow.selectedOilCapacityWithoutFilterQuarts = null;
        __mainWindow.selectedOilFilterAllowanceQuarts = null;
        __mainWindow.selectedOilCapacityIncludesFilter = null;
        __mainWindow.matchedOilViscosities.Clear();
        __mainWindow.ClearOneScreenVehicleLastService();
        __mainWindow.ResetOneScreenVehicleFitmentState();
        __mainWindow.ResetVehicleInsightsState(clearOrderIntent: false);
        if (__mainWindow.activeOrderSummary is not null)
        {
            __mainWindow.activeOrderSummary = __mainWindow.activeOrderSummary with
            {
                Vehicle = "Quick Sale",
                Customer = MainWindow.FirstNonBlank(
                    __mainWindow.selectedFleetAccount?.Name,
                    __mainWindow.selectedCustomer?.DisplayName,
                    "Customer"),
                VehicleId = null,
                Plate = "",
                Vin = "",
                IsQuickSale = true,
                Odometer = null,
                Identity = null
            };
            __mainWindow.UpsertOpenOrderNavigatorEntry(__mainWindow.activeOrderSummary);
        }

        // These invoice properties are computed from the fields just cleared, so bindings must be
        // told to re-read them.
        __mainWindow.OnPropertyChanged(nameof(MainWindow.OneScreenCustomerVehicleCloseVisibility));
        __mainWindow.OnPropertyChanged(nameof(MainWindow.InvoiceViscosityText));
        __mainWindow.OnPropertyChanged(nameof(MainWindow.InvoiceQuartsText));
        __mainWindow.OnPropertyChanged(nameof(MainWindow.InvoiceCapacityLabel));
        __mainWindow.OnPropertyChanged(nameof(MainWindow.InvoiceFilterAllowanceText));
        __mainWindow.OnPropertyChanged(nameof(MainWindow.InvoiceFilterAllowanceVisibility));
        __mainWindow.OnPropertyChanged(nameof(MainWindow.InvoiceOilSpecText));
        __mainWindow.RefreshShell();
    }

    internal static async Task<bool> ApplyCustomerContextPreservingVehicleAsync(
        this MainWindow __mainWindow,
        int? serverCustomerId,
        string reason,
        int? fleetAccountId = null,
        string fleetAccountClientKey = "",
        bool updateFleetAccount = true)
    {
        // Unlike the no-vehicle path, this path clears nothing locally before materializing, so a
        // failure needs no rollback.
        if (!await __mainWindow.MaterializeOneScreenDraftOrderAsync(reason))
        {
            return false;
        }

        // This is the same promotion condition as the persisted route of the no-vehicle path, but
        // here it applies whether or not context was persisted before.
        if (__mainWindow.activeOrderId is > 0 &&
            (__mainWindow.api.IsOfflineMode ||
             __mainWindow.selectedCustomer?.Id is < 0 ||
             __mainWindow.selectedVehicle?.Id is < 0 ||
             fleetAccountId is < 0) &&
            !await __mainWindow.PromoteVisibleInvoiceToOfflineShadowAsync(__mainWindow.activeOrderId.Value))
        {
            return false;
        }

        var contextSaved = false;
        if (__mainWindow.activeOrderId is int orderId && orderId != 0)
        {
            await LoginStartupController.WithBusyAsync(
                __mainWindow,
                "Updating customer",
                async () =>
            {
                await __mainWindow.CaptureVisibleOrderMirrorAsync(
                    orderId,
                    "attach_order_context",
                    new
                    {
                        customerId = __mainWindow.selectedCustomer?.Id,
                        vehicleId = __mainWindow.selectedVehicle?.Id,
                        fleetAccountId,
                        fleetAccountClientKey
                    });
                await __mainWindow.customerVehicleCoordinator.AttachOrderContextAsync(
                    orderId,
                    orderId < 0 ? __mainWindow.selectedCustomer?.Id : serverCustomerId,
                    __mainWindow.selectedVehicle?.Id,
                    fleetAccountId: fleetAccountId,
                    fleetAccountClientKey: fleetAccountClientKey,
                    updateFleetAccount: updateFleetAccount);
                contextSaved = true;
            });
        }

        if (contextSaved)
        {
            if (__mainWindow.activeOrderId is > 0)
            {
                await __mainWindow.RefreshVisibleOrderMirrorAfterConfirmedAsync(__mainWindow.activeOrderId.Value);
            }
        }
        return contextSaved;
    }
}

/// <summary>
/// Tracks customer and vehicle context changes with a counter. Capture a generation before async
/// work, then check IsCurrent afterwards. For example, if Capture returns 3 and a later selection
/// calls BeginTransition to reach 4, IsCurrent(3) is false.
/// </summary>
public sealed class CustomerVehicleContextGuard
{
    // Mutated only from the UI dispatcher, but the monotonic generation keeps
    // the guard independent from task affinity and completion timing.
    private long generation;
    public long BeginTransition() => Interlocked.Increment(ref generation);
    public long Capture() => Interlocked.Read(ref generation);
    public bool IsCurrent(long capturedGeneration) =>
        capturedGeneration == Interlocked.Read(ref generation);
}
