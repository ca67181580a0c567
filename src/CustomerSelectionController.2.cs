/*
 * Extension methods on MainWindow that switch the customer on the open order and decide what
 * happens to the selected vehicle. ApplyCustomerContextForSelectionAsync is the entry point. It
 * keeps a vehicle that already belongs to the target, assigns an unowned vehicle, asks the
 * operator about a vehicle owned by someone else, and otherwise drops the vehicle. Each path first
 * materializes the draft order, then sends AttachOrderContextAsync through the coordinator, and
 * updates MainWindow's selection fields only after that call returns. The outcome is a bool, plus
 * a message left in customerSelectionResultMessage that RestoreCustomerSelectionResultMessage
 * later shows in the footer.
 */
using System.Threading;
using System.Windows;

namespace MelreVo;

internal static class CustomerSelectionController
{
/// <summary>
/// A null serverCustomerId becomes 0 here, which skips all vehicle handling and goes straight to
/// the path that drops the vehicle.
/// </summary>
internal static async Task<bool> ApplyCustomerContextForSelectionAsync(this MainWindow __mainWindow, int? serverCustomerId, int? fleetAccountId = null, string fleetAccountClientKey = "", bool updateFleetAccount = true, string reason = "customer selected")
{
    // Advancing the guard generation means any customer or vehicle response that captured the
    // earlier generation no longer passes IsCurrent.
    __mainWindow.customerVehicleContextGuard.BeginTransition();
    // Both result fields are cleared first so that a message or kept-vehicle flag from an earlier
    // selection cannot leak into this one.
    __mainWindow.customerSelectionKeptVehicle = false;
    __mainWindow.customerSelectionResultMessage = "";
    var targetCustomerId = serverCustomerId ?? 0;
    var vehicle = __mainWindow.selectedVehicle;
    // Vehicle handling applies only to a saved vehicle (positive Id) and a real target customer.
    if (vehicle is { Id: > 0 } && targetCustomerId > 0)
    {
        if (vehicle.CustomerId == targetCustomerId)
        {
            var updated = await __mainWindow.ApplyCustomerContextPreservingVehicleAsync(serverCustomerId, reason, fleetAccountId, fleetAccountClientKey, updateFleetAccount: updateFleetAccount);
            if (updated)
            {
                __mainWindow.customerSelectionKeptVehicle = true;
                __mainWindow.customerSelectionResultMessage = $"{vehicle.DisplayName} remains attached to {__mainWindow.SelectedCustomerDisplayName()}.";
            }

            return updated;
        }

        // A vehicle with no owner is assigned to the target without asking the operator.
        if (vehicle.CustomerId <= 0)
        {
            return await __mainWindow.ApplyCustomerContextWithVehicleTransferAsync(targetCustomerId, vehicle, fleetAccountId, fleetAccountClientKey, reason);
        }

        var targetCustomerName = __mainWindow.SelectedCustomerDisplayName();
        var currentVehicleOwner = MainWindow.FirstNonBlank(vehicle.CustomerName, "its current customer");
        // The code treats a null answer as Cancel Operation, false as Do Not Transfer, and true as
        // Transfer.
        var transferAnswer = await VehicleFitmentController.ShowDriveChoiceAsync(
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
                MainWindow.FirstNonBlank(ProductNavigationPolicy.CompactJoin(
                    __mainWindow.selectedCustomer?.Address ?? "",
                    __mainWindow.selectedCustomer?.City ?? "",
                    __mainWindow.selectedCustomer?.State ?? "",
                    __mainWindow.selectedCustomer?.PostalCode ?? ""), "Not provided"),
                vehicle.DisplayName,
                MainWindow.FirstNonBlank(ProductNavigationPolicy.CompactJoin(vehicle.PlateState, vehicle.Plate), "Not provided"),
                MainWindow.FirstNonBlank(vehicle.Vin, "Not provided"),
                currentVehicleOwner),
            "Cancel Operation");
        if (transferAnswer is null)
        {
            __mainWindow.FooterRight = "Customer change canceled. The vehicle and customer were not changed.";
            return false;
        }
        if (transferAnswer == false)
        {
            // This path always passes updateFleetAccount as true, whatever the caller asked for.
            var changed = await __mainWindow.ApplyCustomerContextWithoutSelectedVehicleAsync(
                serverCustomerId,
                fleetAccountId,
                fleetAccountClientKey,
                updateFleetAccount: true,
                reason);
            if (changed)
            {
                __mainWindow.customerSelectionResultMessage = $"Customer changed to {targetCustomerName}. The vehicle was not transferred; choose or create a vehicle for this customer.";
            }
            return changed;
        }

        return await __mainWindow.ApplyCustomerContextWithVehicleTransferAsync(targetCustomerId, vehicle, fleetAccountId, fleetAccountClientKey, reason);
    }

    // This is reached when there is no saved vehicle or the target id is not positive.
    return await __mainWindow.ApplyCustomerContextWithoutSelectedVehicleAsync(serverCustomerId, fleetAccountId, fleetAccountClientKey, updateFleetAccount, reason);
}

internal static async Task<bool> ApplyCustomerContextWithoutSelectedVehicleAsync(this MainWindow __mainWindow, int? serverCustomerId, int? fleetAccountId, string fleetAccountClientKey, bool updateFleetAccount, string reason)
{
    // The id to remember falls back from the selected vehicle to the order summary's vehicle, and
    // then to 0.
    var priorVehicleId = __mainWindow.selectedVehicle?.Id
        ?? __mainWindow.activeOrderSummary?.VehicleId
        ?? 0;
    // Whether persisted context existed before materializing decides both whether the vehicle is
    // cleared and whether the prior state is restored on failure.
    var hadPersistedContext = __mainWindow.HasPersistedOrderContext();
    var captureVehicleInWorkingOrder = !hadPersistedContext;
    // Both objects are snapshotted so that every failure exit can put them back.
    var priorVehicle = __mainWindow.selectedVehicle;
    var priorOrder = __mainWindow.activeOrderSummary;
    if (captureVehicleInWorkingOrder)
    {
        // An unsaved draft drops the vehicle before it is materialized; it is
        // restored if the customer change does not go through.
        __mainWindow.selectedVehicle = null;
    }

    if (!await __mainWindow.MaterializeOneScreenDraftOrderAsync(reason))
    {
        if (captureVehicleInWorkingOrder)
        {
            __mainWindow.selectedVehicle = priorVehicle;
            __mainWindow.activeOrderSummary = priorOrder;
        }

        return false;
    }

    var contextAttached = false;
    if (!hadPersistedContext && __mainWindow.HasPersistedOrderContext())
    {
        // Materializing the draft already persisted the customer context.
        contextAttached = true;
    }
    else if (hadPersistedContext && __mainWindow.activeOrderId is { } orderId and not 0)
    {
        // Locally queued orders (negative ids) use the selected customer's id.
        await __mainWindow.WithBusyAsync("Attaching customer", async () =>
        {
            // With vehicleId null and clearVehicle true, the vehicle is detached from the order;
            // contextAttached is set only after this call returns, so if it throws the method
            // never reports success.
            await __mainWindow.customerVehicleCoordinator.AttachOrderContextAsync(orderId, orderId >= 0 ? serverCustomerId : __mainWindow.selectedCustomer?.Id, null, fleetAccountId: fleetAccountId, fleetAccountClientKey: fleetAccountClientKey, updateFleetAccount: updateFleetAccount, clearVehicle: true);
            contextAttached = true;
        });
    }

    // This also catches a persisted context whose activeOrderId is null or 0, where nothing was
    // attached.
    if (!contextAttached)
    {
        if (captureVehicleInWorkingOrder)
        {
            __mainWindow.selectedVehicle = priorVehicle;
            __mainWindow.activeOrderSummary = priorOrder;
        }

        return false;
    }

    // The prior vehicle id is handed over before all vehicle state is wiped, so it is kept in
    // oneScreenVehicleIdBeforeFinder.
    __mainWindow.ResetVehicleContextForCustomerSelection(priorVehicleId);
    return true;
}

/// <summary>
/// Only a positive order id is attached here, so a locally queued order with a negative id, or no
/// order id at all, makes the transfer return false.
/// </summary>
internal static async Task<bool> ApplyCustomerContextWithVehicleTransferAsync(this MainWindow __mainWindow, int targetCustomerId, VehicleSummary vehicle, int? fleetAccountId, string fleetAccountClientKey, string reason)
{
    if (!await __mainWindow.MaterializeOneScreenDraftOrderAsync(reason))
    {
        return false;
    }

    var contextSaved = false;
    if (__mainWindow.activeOrderId is { } orderId and > 0)
    {
        await __mainWindow.WithBusyAsync("Transferring vehicle", async () =>
        {
            // The request sets updateVehicleOwner to move ownership and sends the owner the client
            // last saw (vehicle.CustomerId) as expectedVehicleCustomerId.
            await __mainWindow.customerVehicleCoordinator.AttachOrderContextAsync(
                orderId,
                targetCustomerId,
                vehicle.Id,
                vehicle.Odometer,
                updateVehicleOwner: true,
                fleetAccountId: fleetAccountId,
                fleetAccountClientKey: fleetAccountClientKey,
                updateFleetAccount: true,
                clearVehicle: false,
                expectedVehicleCustomerId: vehicle.CustomerId);
            contextSaved = true;
        });
    }

    if (!contextSaved)
    {
        return false;
    }

    var targetCustomerName = __mainWindow.SelectedCustomerDisplayName();
    // The local vehicle record is rewritten only after the server call returns, and the cached
    // print identity is dropped because its owner changed.
    __mainWindow.selectedVehicle = vehicle with { CustomerId = targetCustomerId, CustomerName = targetCustomerName };
    __mainWindow.selectedPrintIdentity = null;
    if (__mainWindow.activeOrderSummary is not null)
    {
        // The order stops being a quick sale and takes on the vehicle's display name, plate and
        // VIN before the navigator entry is upserted.
        __mainWindow.activeOrderSummary = __mainWindow.activeOrderSummary with
        {
            Customer = targetCustomerName,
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
    // An unowned vehicle coming from the CustomerId <= 0 branch gets "assigned"; a vehicle with a
    // previous owner gets "transferred".
    __mainWindow.customerSelectionResultMessage = vehicle.CustomerId > 0
        ? $"{__mainWindow.selectedVehicle.DisplayName} has been transferred to {targetCustomerName}."
        : $"{__mainWindow.selectedVehicle.DisplayName} has been assigned to {targetCustomerName}.";
    __mainWindow.RefreshShell();
    return true;
}

/// <summary>
/// A selected fleet account's name wins over the customer's display name; when both are blank, the
/// literal fallback text is returned.
/// </summary>
internal static string SelectedCustomerDisplayName(this MainWindow __mainWindow)
    => MainWindow.FirstNonBlank(__mainWindow.selectedFleetAccount?.Name, __mainWindow.selectedCustomer?.DisplayName, "the selected customer");

/// <summary>
/// A blank message leaves the footer untouched, so a message such as the cancel text set during
/// selection stays visible.
/// </summary>
internal static void RestoreCustomerSelectionResultMessage(this MainWindow __mainWindow)
{
    if (!string.IsNullOrWhiteSpace(__mainWindow.customerSelectionResultMessage))
    {
        __mainWindow.FooterRight = __mainWindow.customerSelectionResultMessage;
    }
}

/// <summary>
/// This puts the workspace back to "no vehicle": it clears pending lookups, odometer, oil fitment,
/// history and insights, and sets oneScreenCustomerVehicleSelectionRequired so the operator must
/// pick a vehicle.
/// </summary>
internal static void ResetVehicleContextForCustomerSelection(this MainWindow __mainWindow, int priorVehicleId)
{
    __mainWindow.BeginActiveOrderWorkspaceTransition();
    __mainWindow.oneScreenVehicleIdBeforeFinder = priorVehicleId;
    __mainWindow.oneScreenCustomerVehicleSelectionRequired = true;
    __mainWindow.selectedVehicle = null;
    __mainWindow.pendingOneScreenVehicle = null;
    __mainWindow.pendingDecodedVehicle = null;
    __mainWindow.pendingPlateLookup = "";
    __mainWindow.workflowOdometer = null;
    __mainWindow.VehicleLookupOdometerText = "";
    __mainWindow.selectedViscosity = "";
    __mainWindow.selectedQuarts = 0m;
    __mainWindow.selectedOilCapacityFromVehicleCatalog = false;
    __mainWindow.selectedOilCapacityWithoutFilterQuarts = null;
    __mainWindow.selectedOilFilterAllowanceQuarts = null;
    __mainWindow.selectedOilCapacityIncludesFilter = null;
    __mainWindow.matchedOilViscosities.Clear();
    __mainWindow.oneScreenLastVisit = "";
    __mainWindow.oneScreenPreviousOdometers = "";
    __mainWindow.oneScreenLastOil = null;
    __mainWindow.oneScreenLastFilter = null;
    __mainWindow.ResetOneScreenVehicleFitmentState();
    // The counter is bumped atomically, so any value captured by an earlier history request no
    // longer matches it.
    Interlocked.Increment(ref __mainWindow.oneScreenHistoryRequestGeneration);
    __mainWindow.ResetVehicleInsightsState();
    if (__mainWindow.activeOrderSummary is not null)
    {
        // The order is shown as a quick sale with no vehicle, and the customer label falls back to
        // "Customer".
        __mainWindow.activeOrderSummary = __mainWindow.activeOrderSummary with
        {
            Vehicle = "Quick Sale",
            Customer = MainWindow.FirstNonBlank(__mainWindow.selectedFleetAccount?.Name, __mainWindow.selectedCustomer?.DisplayName, "Customer"),
            VehicleId = null,
            Plate = "",
            Vin = "",
            IsQuickSale = true,
            Odometer = null,
            Identity = null
        };
        __mainWindow.UpsertOpenOrderNavigatorEntry(__mainWindow.activeOrderSummary);
    }

    // These property names are plain strings, so renaming a bound property will not be caught by
    // the compiler here.
    __mainWindow.OnPropertyChanged("OneScreenCustomerVehicleCloseVisibility");
    __mainWindow.OnPropertyChanged("InvoiceViscosityText");
    __mainWindow.OnPropertyChanged("InvoiceQuartsText");
    __mainWindow.OnPropertyChanged("InvoiceCapacityLabel");
    __mainWindow.OnPropertyChanged("InvoiceFilterAllowanceText");
    __mainWindow.OnPropertyChanged("InvoiceFilterAllowanceVisibility");
    __mainWindow.OnPropertyChanged("InvoiceOilSpecText");
    __mainWindow.RefreshShell();
}

/// <summary>
/// The named updateFleetAccount argument selects the private overload below, with fleet account
/// updates always switched on.
/// </summary>
internal static Task<bool> ApplyCustomerContextPreservingVehicleAsync(this MainWindow __mainWindow, int? serverCustomerId, string reason, int? fleetAccountId = null, string fleetAccountClientKey = "")
    => __mainWindow.ApplyCustomerContextPreservingVehicleAsync(serverCustomerId, reason, fleetAccountId, fleetAccountClientKey, updateFleetAccount: true);

private static async Task<bool> ApplyCustomerContextPreservingVehicleAsync(this MainWindow __mainWindow, int? serverCustomerId, string reason, int? fleetAccountId, string fleetAccountClientKey, bool updateFleetAccount)
{
    if (!await __mainWindow.MaterializeOneScreenDraftOrderAsync(reason))
    {
        return false;
    }

    var contextSaved = false;
    // Unlike the transfer path, a negative (locally queued) order id is still attached here, using
    // the selected customer's id.
    if (__mainWindow.activeOrderId is { } orderId and not 0)
    {
        await __mainWindow.WithBusyAsync("Updating customer", async () =>
        {
            // The current vehicle id is sent without clearVehicle, which leaves the vehicle on the
            // order.
            await __mainWindow.customerVehicleCoordinator.AttachOrderContextAsync(orderId, orderId >= 0 ? serverCustomerId : __mainWindow.selectedCustomer?.Id, __mainWindow.selectedVehicle?.Id, fleetAccountId: fleetAccountId, fleetAccountClientKey: fleetAccountClientKey, updateFleetAccount: updateFleetAccount);
            contextSaved = true;
        });
    }

    return contextSaved;
}
}
