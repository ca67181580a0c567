/*
 * Confirms the vehicle chosen in the one-screen order flow together with its current odometer and
 * attaches it to the open order. A vehicle that exists only as pending decoded data is first
 * created on the server. Then its owning customer is resolved, a draft order is materialized and
 * the customer, vehicle and odometer are attached to it. A context guard plus the vehicle and
 * order ids are captured before the awaits and compared afterwards, so a selection that changed
 * mid-flight is rejected. Failures mostly end by marking fitment unavailable, stopping the
 * oil-spec fetch indicator and releasing the fitment loading lock for the caller's generation;
 * success closes the overlays and starts a background refresh.
 */
using System;
using System.Net.Http;
using System.Net.Http.Json;
using System.Text.Json;
using System.Text.RegularExpressions;
using System.Threading.Channels;
using System.Threading.Tasks;
using System.ComponentModel;
using System.Windows.Media.Animation;
using System.Windows.Threading;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.Wpf;
using PrintDialog = Microsoft.Win32.PrintDialog;

namespace MelreVo;

public partial class MainWindow
{
    /// <summary>
    /// Tracks where fitment data for the selected vehicle stands; this method sets Loading once a
    /// decoded vehicle has been created and Unavailable on its failure paths.
    /// </summary>
    internal enum OneScreenVehicleFitmentState
    {
        None,
        Loading,
        Ready,
        Unavailable
    }

    /// <summary>
    /// Returns true only after the vehicle and odometer are attached; fitmentLoadingGeneration is
    /// passed through to the lock release and to the background refresh.
    /// </summary>
    private async Task<bool> ConfirmCurrentOneScreenVehicleNoOdometerAsync(
        bool allowRequiredAction,
        long fitmentLoadingGeneration,
        int currentOdometer,
        bool replacingVehicle)
    {
        // Editing is refused unless the context is editable or allowRequiredAction is set; a
        // missing vehicle also ends the call here.
        if ((!CanEditOneScreenOrderContext() && !allowRequiredAction) || selectedVehicle is null)
        {
            if (selectedVehicle is not null)
            {
                SetOneScreenVehicleFitmentState(OneScreenVehicleFitmentState.Unavailable, selectedVehicle);
            }

            VehicleSpecsController.SetInvoiceOilSpecsFetching(this, false);
            OneScreenVehicleIdentityController.ReleaseVehicleFitmentLoadingLock(this, fitmentLoadingGeneration);
            return false;
        }

        bool confirmed = false;
        int fitmentVehicleId = 0;
        // Starts as the current order and is reassigned after a successful attach, so the
        // background refresh gets the order the vehicle ended up on.
        int? fitmentOrderId = activeOrderId;
        int orphanedOilFilterLines = 0;

        try
        {
            // An Id of zero or less means the vehicle has not been saved yet, so it is created
            // from the pending decoded record.
            if (selectedVehicle.Id <= 0 && pendingDecodedVehicle is not null)
            {
                var decoded = pendingDecodedVehicle;
                // A customer that is not on the server is sent as 0.
                int customerId = HasServerCustomer(selectedCustomer) ? selectedCustomer!.Id : 0;
                string normalizedPlate = OrderInputPolicy.NormalizePlate(decoded.Plate);
                // A plate state is only normalized when a plate exists; a blank plate gives a
                // blank state instead of the default state code.
                string normalizedPlateState = normalizedPlate.Length == 0
                    ? ""
                    : VehicleIdentityPolicy.NormalizeUsState(
                        FirstNonBlank(decoded.PlateState, VehicleStateText),
                        DefaultStateCode);

                var createdVehicle = await VehicleCreationPlateAssignment.CreateOneScreenSelectedVehicleAsync(
                    this,
                    decoded,
                    customerId,
                    normalizedPlate,
                    normalizedPlateState,
                    currentOdometer,
                    fitmentOrderId,
                    fitmentLoadingGeneration);

                // This return skips the fitment-state reset and lock release done on the other
                // failure paths.
                if (createdVehicle is null)
                {
                    return false;
                }

                // If the server echoes the same plate (case-insensitive) but no state, the locally
                // normalized state is filled in; any other result is used as returned.
                selectedVehicle = normalizedPlate.Length > 0
                       && string.Equals(createdVehicle.Plate, normalizedPlate, StringComparison.OrdinalIgnoreCase)
                       && string.IsNullOrWhiteSpace(createdVehicle.PlateState)
                    ? createdVehicle with { PlateState = normalizedPlateState }
                    : createdVehicle;
                SetOneScreenVehicleFitmentState(
                    OneScreenVehicleFitmentState.Loading,
                    selectedVehicle);
                // Clearing the pending data stops a later call from creating the same vehicle
                // again.
                pendingDecodedVehicle = null;
                pendingPlateLookup = "";
            }

            // Reached when the vehicle is unsaved and there was no decoded data to create it from;
            // the throw lands in the outer catch and its failure path.
            if (selectedVehicle.Id <= 0)
            {
                throw new InvalidOperationException("Confirm a complete vehicle before attaching it.");
            }

            CustomerFleetController.RestoreFleetAccountForSelectedVehicle(this);

            // Snapshot taken before any await; every later stale check compares against these
            // values.
            var ownerContextGuard = customerVehicleContextGuard.Capture();
            int ownerVehicleId = selectedVehicle.Id;
            int? ownerOrderId = activeOrderId;
            int ownerCustomerId = selectedVehicle.CustomerId;
            string ownerDisplayName = selectedVehicle.CustomerName;

            // The owner is fetched only when the vehicle belongs to a customer other than the one
            // currently selected.
            if (ownerCustomerId > 0 && selectedCustomer?.Id != ownerCustomerId)
            {
                try
                {
                    var customer = await api.GetCustomerAsync(ownerCustomerId, lifetime.Token);
                    if (!customerVehicleContextGuard.IsCurrent(ownerContextGuard)
                        || selectedVehicle?.Id != ownerVehicleId
                        || activeOrderId != ownerOrderId)
                    {
                        FileLogger.Warning(
                            $"Ignored stale one-screen vehicle-owner response. VehicleId={ownerVehicleId}; OrderId={ownerOrderId ?? 0}");
                        throw new InvalidOperationException(
                            "The customer or vehicle changed while owner details were loading.");
                    }

                    selectedCustomer = customer;
                }
                catch when (!string.IsNullOrWhiteSpace(ownerDisplayName))
                {
                    if (!customerVehicleContextGuard.IsCurrent(ownerContextGuard)
                        || selectedVehicle?.Id != ownerVehicleId
                        || activeOrderId != ownerOrderId)
                    {
                        FileLogger.Warning(
                            $"Ignored stale one-screen vehicle-owner fallback. VehicleId={ownerVehicleId}; OrderId={ownerOrderId ?? 0}");
                        throw new InvalidOperationException(
                            "The customer or vehicle changed while owner details were loading.");
                    }

                    // Fallback owner built from the vehicle's own data: uppercased name, a fixed
                    // label, blank contact fields and both flags false.
                    selectedCustomer = new CustomerSummary(
                        ownerCustomerId,
                        ownerDisplayName.ToUpperInvariant(),
                        "",
                        "Vehicle owner",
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
                        false);
                }
            }

            // Repeated after the owner lookup, and also covers the path where no lookup happened.
            if (!customerVehicleContextGuard.IsCurrent(ownerContextGuard)
                || selectedVehicle?.Id != ownerVehicleId
                || activeOrderId != ownerOrderId)
            {
                FileLogger.Warning(
                    $"Ignored stale one-screen vehicle attach. VehicleId={ownerVehicleId}; OrderId={ownerOrderId ?? 0}");
                throw new InvalidOperationException(
                    "The customer or vehicle changed while the order context was saving.");
            }

            // The odometer is stamped on the vehicle before the draft order is materialized with
            // the same reading.
            selectedVehicle = selectedVehicle with { Odometer = currentOdometer };
            // This failure path does its own reset and returns directly, without passing through
            // the catch.
            if (!await StartNewOrderController.MaterializeOneScreenDraftOrderAsync(
                    this,
                    "vehicle selected",
                    currentOdometer))
            {
                SetOneScreenVehicleFitmentState(OneScreenVehicleFitmentState.Unavailable, selectedVehicle);
                VehicleSpecsController.SetInvoiceOilSpecsFetching(this, false);
                OneScreenVehicleIdentityController.ReleaseVehicleFitmentLoadingLock(this, fitmentLoadingGeneration);
                ShellPresentationController.RefreshShell(this);
                return false;
            }
            // Attach only runs when a positive order id exists after materialization.
            if (activeOrderId is int attachedOrderId && attachedOrderId > 0)
            {
                // The customer id is sent only for a server customer; the flag after the odometer
                // is true when the vehicle has no owner id or a server customer is selected.
                await customerVehicleCoordinator.AttachOrderContextAsync(
                    attachedOrderId,
                    HasServerCustomer(selectedCustomer) ? selectedCustomer!.Id : null,
                    selectedVehicle.Id,
                    currentOdometer,
                    selectedVehicle.CustomerId <= 0 || HasServerCustomer(selectedCustomer),
                    selectedFleetAccount?.Id,
                    selectedFleetAccount?.ClientKey ?? "",
                    selectedFleetAccount?.Id > 0,
                    false,
                    HasServerCustomer(selectedCustomer) ? selectedVehicle.CustomerId : null);

                // The returned count is the number of old oil/filter lines that stayed on the
                // invoice, and it drives the footer warning below.
                if (replacingVehicle)
                {
                    orphanedOilFilterLines = await OneScreenVehicleIdentityController
                        .RemoveVehicleDependentInvoiceLinesAfterVehicleChangeAsync(this, attachedOrderId);
                }
            }

            // The cached summary is rewritten only when it describes the active order, and the
            // quick-sale flag is cleared because a vehicle is now attached.
            if (activeOrderSummary is not null
                && activeOrderId == activeOrderSummary.Id
                && selectedVehicle is { Id: > 0 } activeVehicle)
            {
                activeOrderSummary = activeOrderSummary with
                {
                    Vehicle = activeVehicle.DisplayName,
                    Customer = FirstNonBlank(selectedCustomer?.DisplayName, activeOrderSummary.Customer),
                    VehicleId = activeVehicle.Id,
                    Plate = activeVehicle.Plate,
                    Vin = activeVehicle.Vin,
                    IsQuickSale = false,
                    Odometer = currentOdometer,
                    FleetAccountId = selectedFleetAccount?.Id,
                    FleetAccountName = selectedFleetAccount?.Name ?? "",
                    Identity = null
                };
                OpenOrderRibbonController.UpsertOpenOrderNavigatorEntry(this, activeOrderSummary);
                OpenOrderRibbonController.RefreshOpenOrderNavigatorAsync(this, force: true);
            }

            // Captured for the background refresh after the selection flags are cleared.
            fitmentVehicleId = selectedVehicle.Id;
            fitmentOrderId = activeOrderId;
            selectingOneScreenVehicle = false;
            oneScreenCustomerVehicleSelectionRequired = false;
            OnPropertyChanged(nameof(OneScreenCustomerVehicleCloseVisibility));
            confirmed = true;
        }
        catch (Exception ex)
        {
            FileLogger.Error("One-screen vehicle odometer/context save failed.", ex);
            FooterRight = $"Could not save the vehicle mileage: {ex.Message}";
        }

        if (!confirmed)
        {
            SetOneScreenVehicleFitmentState(OneScreenVehicleFitmentState.Unavailable, selectedVehicle);
            VehicleSpecsController.SetInvoiceOilSpecsFetching(this, false);
            OneScreenVehicleIdentityController.ReleaseVehicleFitmentLoadingLock(this, fitmentLoadingGeneration);
            ShellPresentationController.RefreshShell(this);
            return false;
        }

        // Success path: both overlays close and the pre-finder vehicle id is reset.
        showOneScreenVehicleOverlay = false;
        showOneScreenOdometerOverlay = false;
        pendingOneScreenVehicle = null;
        oneScreenVehicleIdBeforeFinder = 0;
        oneScreenOdometerEditOnly = false;
        OnPropertyChanged(nameof(OneScreenVehicleOverlayVisibility));
        OnPropertyChanged(nameof(OneScreenOdometerOverlayVisibility));
        // For example, a count of 2 tells the user that two old oil/filter lines must be removed
        // before payment.
        FooterRight = orphanedOilFilterLines > 0
            ? $"Vehicle changed, but {orphanedOilFilterLines} old oil/filter line(s) could not be removed. Remove them before payment."
            : "Vehicle mileage saved. Fitment and history are refreshing in the background.";
        ShellPresentationController.RefreshShell(this);
        // The refresh task is discarded, so the method returns true without waiting for fitment
        // and history to load.
        _ = RefreshOneScreenVehicleContextAfterOdometerAsync(
            fitmentVehicleId,
            fitmentOrderId,
            fitmentLoadingGeneration,
            orphanedOilFilterLines);
        return true;
    }

}
