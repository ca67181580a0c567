/*
 * Ends the active order's payment and sends the window back to the menu. If no order is active, it
 * only reports that in the footer. Otherwise, inside a busy wrapper, it asks the financial
 * coordinator to close the order with a captured invoice snapshot. Only a successful result resets
 * the window's per-order state.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;

namespace MelreVo;

/// <summary>Closes the active order and returns to the menu.</summary>
internal static class LegacyOrderCloseController
{
    /// <summary>
    /// Collects final payment through the financial coordinator, clears the
    /// closed order from the screen, then returns to the menu.
    /// </summary>
    internal static async Task CloseActiveOrderAsync(this MainWindow window, string method)
    {
        if (!window.activeOrderId.HasValue)
        {
            window.FooterRight = "No order is active";
            return;
        }
        await LoginStartupController.WithBusyAsync(window, "Closing order", async () =>
        {
            // With no staff selection, the current user fills both pairs of the assignment.
            var staff = window.orderStaffWorkflow.Selection
                ?? new OrderStaffAssignment(window.currentUserId, window.currentUserName,
                    window.currentUserId, window.currentUserName);
            var closingOrderId = window.activeOrderId.Value;
            // The snapshot is taken before any lines are cleared, so it reflects the invoice as
            // listed on screen.
            var listedInvoice = PaymentInvoiceAuthorityController.CaptureInvoiceCloseSnapshot(window, closingOrderId);
            var result = await window.financialCoordinator.CloseOrderAsync(
                closingOrderId, method, "PitPro POS payment", null, staff, listedInvoice);
            window.FooterRight = result.Message;
            // On failure only the message changes, and all order state stays in place.
            if (!result.Ok) return;
            // The vehicle id from the close result wins; the selected vehicle is only a fallback.
            window.openOrderVehicleDetails.RemoveClosedOrder(
                closingOrderId, result.Identity?.VehicleId ?? window.selectedVehicle?.Id);
            PaymentInvoiceAuthorityController.ForgetExplicitManualInvoiceEdits(window, closingOrderId);
            window.InvoiceLines.Clear();
            window.activeOrderId = null;
            VehicleNotesTimingController.ClearActiveOrderOpenedAt(window);
            window.activeOrderNumber = "Draft";
            window.activeOrderClosed = false;
            PaymentEntryController.ClearOrderDiscount(window);
            InvoiceMutationsController.RefreshMoneyBindings(window);
        }, false, false, false);
        // This runs even when the close was not Ok, because the early return leaves only the
        // lambda.
        MainMenuQuickSaleController.ShowMenu(window);
    }
}
