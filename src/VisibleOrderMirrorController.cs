/*
 * Saves a local mirror of the order currently shown in the main window. The mirror is built from
 * the window's selected vehicle, customer and fleet account, falling back to the active order
 * summary. CaptureVisibleOrderMirrorAsync returns a completed task unless the id is positive and
 * matches the active, open order. Otherwise it hands the mirror, the shown tax and invoice total,
 * and an optional pending action with its JSON payload to the api.
 * RefreshVisibleOrderMirrorAfterConfirmedAsync wraps that call and logs failures as warnings.
 */
using System.Text.Json;

namespace MelreVo;

internal static class VisibleOrderMirrorController
{
    internal static async Task RefreshVisibleOrderMirrorAfterConfirmedAsync(
        this MainWindow window,
        int orderId)
    {
        try
        {
            // Failures are caught here so a broken mirror refresh does not propagate out of the
            // confirmed invoice update.
            await window.CaptureVisibleOrderMirrorAsync(orderId);
        }
        catch (Exception error)
        {
            FileLogger.Warning(
                "A confirmed invoice update could not refresh its local mirror: " +
                    error.Message);
        }
    }

    internal static Task CaptureVisibleOrderMirrorAsync(
        this MainWindow window,
        int orderId,
        string pendingAction = "",
        object? pendingPayload = null)
    {
        // An id for another order, or for a closed order, would pair that id with whatever the
        // window currently shows, so the call is skipped.
        if (orderId <= 0 ||
            window.activeOrderId != orderId ||
            window.activeOrderClosed)
            return Task.CompletedTask;
        // Selected window objects take priority over the summary. With no vehicle selected, the
        // kind is quick and names default to Quick Sale and Walk-In Customer. The tax rate is sent
        // as null when the window has no totals metadata.
        var mirror = new VisibleOrderMirror(
            new OfflineOrderShadowRequest(
                orderId,
                window.activeOrderNumber,
                window.selectedVehicle is null ? "quick" : "work_order",
                window.selectedVehicle?.Id ?? window.activeOrderSummary?.VehicleId,
                window.selectedCustomer?.Id ?? window.selectedVehicle?.CustomerId,
                window.selectedVehicle?.Odometer ?? window.activeOrderSummary?.Odometer,
                window.selectedVehicle?.DisplayName ?? window.activeOrderSummary?.Vehicle ?? "Quick Sale",
                window.selectedCustomer?.DisplayName ?? window.activeOrderSummary?.Customer ?? "Walk-In Customer",
                window.isWalkInCustomer,
                window.selectedVehicle?.Plate ?? window.activeOrderSummary?.Plate ?? "",
                window.selectedVehicle?.Vin ?? window.activeOrderSummary?.Vin ?? "",
                window.selectedFleetAccount?.Id ?? window.activeOrderSummary?.FleetAccountId,
                window.selectedFleetAccount?.ClientKey ?? "",
                window.selectedFleetAccount?.Name ?? window.activeOrderSummary?.FleetAccountName ?? "",
                window.orderDiscountAmount,
                window.orderDiscountLabel,
                window.orderDiscountCouponCode,
                window.orderDiscountCouponMode,
                window.orderDiscountIntentType,
                window.orderDiscountIntentValue,
                window.orderFleetTaxExempt,
                window.hasInvoiceTotalsMetadata ? window.invoiceTaxRate : null,
                PaymentInvoiceAuthorityController.CaptureVisibleShadowLines(window)),
            window.orderTaxAmount,
            PaymentEntryController.InvoiceTotal(window),
            pendingAction,
            pendingPayload is null
                ? ""
                : JsonSerializer.Serialize(pendingPayload));
        // Persistence runs under the window's lifetime token.
        return window.api.PersistVisibleOrderMirrorAsync(
            mirror,
            window.lifetime.Token);
    }
}
