/*
 * Finishes a one-screen vehicle selection. If the chosen vehicle is only a decoded draft, it
 * creates it first, then loads its owner, materializes the draft order and attaches the vehicle
 * with the entered odometer. A generation taken from customerVehicleContextGuard at the start is
 * rechecked after each await, so a selection overtaken by another customer or vehicle change stops
 * without writing over newer state. Every failure path either ends the unconfirmed save or
 * releases the fitment loading lock for fitmentLoadingGeneration. On success it closes the
 * overlays, sets the footer, refreshes the shell and starts the background fitment and history
 * refresh.
 */
using System;
using System.Threading.Tasks;
using Microsoft.Win32;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.Wpf;
using System.ComponentModel;
using System.Net.Http;
using System.Net.Http.Json;
using System.Text.Json;
using System.Windows;
using System.Windows.Threading;
using System.Windows.Controls;
using System.Windows.Automation;
using System.Windows.Automation.Peers;
using Application = System.Windows.Application;
using Clipboard = System.Windows.Clipboard;
using DataFormat = System.Windows.DataFormats;

namespace MelreVo;

public partial class MainWindow
{
    /// <summary>
    /// Fitment status tracked for the selected vehicle; this method sets Loading after creating a
    /// vehicle and Unavailable when the selection cannot proceed.
    /// </summary>
    internal enum OneScreenVehicleFitmentState { None, Loading, Ready, Unavailable }

    /// <summary>
    /// Returns true only when the vehicle is attached and the order context is still the one
    /// captured at entry. allowRequiredAction lets completion run even when
    /// CanEditOneScreenOrderContext is false.
    /// </summary>
    private async Task<bool> CompleteOneScreenVehicleSelectionAsync(bool allowRequiredAction, long fitmentLoadingGeneration, int currentOdometer, bool replacingVehicle)
    {
        // A missing vehicle or a locked context without a required action is refused, but the
        // spec-fetching flag and this generation's loading lock are still cleared so the UI does
        // not stay busy.
        if ((!CanEditOneScreenOrderContext() && !allowRequiredAction) || selectedVehicle == null)
        {
            if (selectedVehicle != null) SetOneScreenVehicleFitmentState(OneScreenVehicleFitmentState.Unavailable, selectedVehicle);
            VehicleSpecsController.SetInvoiceOilSpecsFetching(this, false);
            OneScreenVehicleIdentityController.ReleaseVehicleFitmentLoadingLock(this, fitmentLoadingGeneration);
            return false;
        }
        // The snapshot lets the creation-failure path tell whether another selection replaced
        // selectedVehicle while the create call was awaited.
        var selectedVehicleSnapshot = selectedVehicle;
        var customerVehicleGeneration = customerVehicleContextGuard.Capture();
        var customerVehicleId = 0;
        // Defaults to the current order and is replaced at the end with the order that exists
        // after materialization.
        int? refreshOrderId = activeOrderId;
        var removedOilLineCount = 0;
        try
        {
            // A non-positive id with a pending decoded vehicle marks a draft that must be created
            // before it can be attached.
            if (selectedVehicle.Id <= 0 && pendingDecodedVehicle != null)
            {
                var vehicleToCreate = pendingDecodedVehicle;
                var customerIdForCreate = HasSelectedCustomer(selectedCustomer) ? selectedCustomer!.Id : 0;
                var createdPlate = OrderInputPolicy.NormalizePlate(vehicleToCreate.Plate);
                // A state is normalized only when there is a plate; a plateless vehicle gets an
                // empty state.
                var createdState = createdPlate.Length > 0
                    ? VehicleIdentityPolicy.NormalizeUsState(FirstNonBlank(vehicleToCreate.PlateState, VehicleStateText), DefaultStateCode)
                    : "";
                var created = await VehicleCreationPlateAssignment.CreateOneScreenSelectedVehicleAsync(
                    this,
                    vehicleToCreate,
                    customerIdForCreate,
                    createdPlate,
                    createdState,
                    currentOdometer).ConfigureAwait(true);
                if (created == null)
                {
                    if (ReferenceEquals(selectedVehicle, selectedVehicleSnapshot)) OneScreenVehicleIdentityController.EndUnconfirmedVehicleSave(this, fitmentLoadingGeneration);
                    else OneScreenVehicleIdentityController.ReleaseVehicleFitmentLoadingLock(this, fitmentLoadingGeneration);
                    return false;
                }
                // If the server returns the same plate (case-insensitive) but a blank state, the
                // state sent is kept; for example plate ABC123 coming back with an empty
                // PlateState gets createdState copied in.
                selectedVehicle = createdPlate.Length > 0
                    && string.Equals(created.Plate, createdPlate, StringComparison.OrdinalIgnoreCase)
                    && string.IsNullOrWhiteSpace(created.PlateState)
                    ? created with { PlateState = createdState }
                    : created;
                SetOneScreenVehicleFitmentState(OneScreenVehicleFitmentState.Loading, selectedVehicle);
                pendingDecodedVehicle = null;
                pendingPlateLookup = "";
            }
            // Id 0 is never attachable, and a negative id is allowed only while activeOrderId is
            // itself negative; a null or non-negative order id rejects it.
            if (selectedVehicle.Id == 0 || (selectedVehicle.Id < 0 && activeOrderId is not < 0))
                throw new InvalidOperationException("Confirm a complete vehicle before attaching it.");
            CustomerFleetController.RestoreFleetAccountForSelectedVehicle(this);
            customerVehicleId = selectedVehicle.Id;
            var originalOrderId = activeOrderId;
            var customerId = selectedVehicle.CustomerId;
            var customerName = selectedVehicle.CustomerName;
            // The owner is fetched only when the vehicle names an owner other than the currently
            // selected customer.
            if (customerId > 0 && selectedCustomer?.Id != customerId)
            {
                try
                {
                    var customer = await api.GetCustomerAsync(customerId, lifetime.Token);
                    if (!OrderContextMatches(originalOrderId, customerVehicleGeneration, customerVehicleId))
                    {
                        FileLogger.Warning($"Ignored stale one-screen vehicle-owner response. VehicleId={customerVehicleId}; OrderId={originalOrderId ?? 0}");
                        throw new InvalidOperationException("The customer or vehicle changed while owner details were loading.");
                    }
                    selectedCustomer = customer;
                }
                catch when (!string.IsNullOrWhiteSpace(customerName))
                {
                    // The filter also catches the stale-context exception thrown above when an
                    // owner name exists, so the context is checked again here before the fallback
                    // is used. With a blank name, any failure goes to the outer catch.
                    if (!OrderContextMatches(originalOrderId, customerVehicleGeneration, customerVehicleId))
                    {
                        FileLogger.Warning($"Ignored stale one-screen vehicle-owner fallback. VehicleId={customerVehicleId}; OrderId={originalOrderId ?? 0}");
                        throw new InvalidOperationException("The customer or vehicle changed while owner details were loading.");
                    }
                    // The fallback summary carries only the owner id and upper-cased name, with
                    // every other field empty or false.
                    selectedCustomer = new CustomerSummary(customerId, customerName.ToUpperInvariant(), "", "Vehicle owner", "", "", "", "", "", "", "", "", "", false, false);
                }
            }
            // This recheck is still needed when no owner fetch happened, because the vehicle
            // creation above also awaited.
            if (!OrderContextMatches(originalOrderId, customerVehicleGeneration, customerVehicleId))
            {
                FileLogger.Warning($"Ignored stale one-screen vehicle attach. VehicleId={customerVehicleId}; OrderId={originalOrderId ?? 0}");
                throw new InvalidOperationException("The customer or vehicle changed while the order context was saving.");
            }
            selectedVehicle = selectedVehicle with { Odometer = currentOdometer };
            // Saving mileage on a walk-in/vehicle selection is the unambiguous
            // moment to materialize the disposable One-Screen draft.
            if (!await StartNewOrderController.MaterializeOneScreenDraftOrderAsync(this, "vehicle selected", currentOdometer).ConfigureAwait(true))
            {
                // A materialization failure ends the save only if this selection is still current;
                // otherwise it releases this generation's lock.
                if (customerVehicleContextGuard.IsCurrent(customerVehicleGeneration)) OneScreenVehicleIdentityController.EndUnconfirmedVehicleSave(this, fitmentLoadingGeneration);
                else OneScreenVehicleIdentityController.ReleaseVehicleFitmentLoadingLock(this, fitmentLoadingGeneration);
                return false;
            }
            // The order id is read after materialization, because materializing can replace the
            // draft order, and this is the id the post-attach check expects.
            var preservedOilLineOrderId = activeOrderId;
            // Attach this exact vehicle only after its materialized order exists.
            removedOilLineCount = await OneScreenVehicleIdentityController.AttachSelectedVehicleToCurrentOrderAsync(
                this, currentOdometer, replacingVehicle).ConfigureAwait(true);
            // The attach call awaits, so the context may have moved on; in that case only the lock
            // is released and nothing further is written.
            if (!OrderContextMatches(preservedOilLineOrderId, customerVehicleGeneration, customerVehicleId))
            {
                OneScreenVehicleIdentityController.ReleaseVehicleFitmentLoadingLock(this, fitmentLoadingGeneration);
                return false;
            }
            // The cached summary is rewritten only when it describes the active order and the
            // vehicle has a real id, so the navigator entry matches the attached vehicle.
            if (activeOrderSummary != null && activeOrderId == activeOrderSummary.Id
                && selectedVehicle is { Id: not 0 } finalizedVehicle)
            {
                activeOrderSummary = activeOrderSummary with
                {
                    Vehicle = finalizedVehicle.DisplayName,
                    Customer = FirstNonBlank(selectedCustomer?.DisplayName, activeOrderSummary.Customer),
                    VehicleId = finalizedVehicle.Id,
                    Plate = finalizedVehicle.Plate,
                    Vin = finalizedVehicle.Vin,
                    IsQuickSale = false,
                    Odometer = currentOdometer,
                    FleetAccountId = selectedFleetAccount?.Id,
                    FleetAccountName = selectedFleetAccount?.Name ?? "",
                    Identity = null
                };
                // Document/OCR identity is display material, not operational
                // persistence.
                OpenOrderRibbonController.UpsertOpenOrderNavigatorEntry(this, activeOrderSummary);
                OpenOrderRibbonController.RefreshOpenOrderNavigatorAsync(this, true);
            }
            // These ids, taken after attaching, are what the background refresh at the end uses.
            customerVehicleId = selectedVehicle.Id;
            refreshOrderId = activeOrderId;
            selectingOneScreenVehicle = false;
            oneScreenCustomerVehicleSelectionRequired = false;
            OnPropertyChanged(nameof(OneScreenCustomerVehicleCloseVisibility));
        }
        catch (Exception ex)
        {
            FileLogger.Error("One-screen vehicle odometer/context save failed.", ex);
            // Failures from a superseded selection are logged but never overwrite the footer or
            // end another selection's save; they only release this generation's fitment lock.
            if (customerVehicleContextGuard.IsCurrent(customerVehicleGeneration))
            {
                // Describe is told whether the failure happened while the vehicle was still an
                // uncreated decoded draft.
                FooterRight = VehicleSaveFailurePolicy.Describe(
                    pendingDecodedVehicle != null && selectedVehicle is { Id: <= 0 },
                    ex.Message);
                OneScreenVehicleIdentityController.EndUnconfirmedVehicleSave(this, fitmentLoadingGeneration);
            }
            else OneScreenVehicleIdentityController.ReleaseVehicleFitmentLoadingLock(this, fitmentLoadingGeneration);
            return false;
        }
        // This runs only on success, because every earlier path has already returned false.
        showOneScreenVehicleOverlay = false;
        showOneScreenOdometerOverlay = false;
        pendingOneScreenVehicle = null;
        oneScreenVehicleIdBeforeFinder = 0;
        oneScreenOdometerEditOnly = false;
        OnPropertyChanged(nameof(OneScreenVehicleOverlayVisibility));
        OnPropertyChanged(nameof(OneScreenOdometerOverlayVisibility));
        // A positive count means the vehicle changed but old oil or filter lines stayed on the
        // order, so the footer warns to remove them before payment instead of reporting a plain
        // save.
        FooterRight = removedOilLineCount > 0 ? $"Vehicle changed, but {removedOilLineCount} old oil/filter line(s) could not be removed. Remove them before payment." : "Vehicle mileage saved. Fitment and history are refreshing in the background.";
        ShellPresentationController.RefreshShell(this, false);
        // The removed-line count is passed on so the background refresh knows about the lines that
        // remained.
        OneScreenVehicleIdentityController.RefreshOneScreenVehicleContextAfterOdometerAsync(this, customerVehicleId, refreshOrderId, fitmentLoadingGeneration, removedOilLineCount);
        return true;
    }

}
