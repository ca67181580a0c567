/*
 * Extension methods on the main window that guard a terminal payment. They capture due, tax and
 * discount before a tender and restore them if they changed, and they save a local evidence record
 * of the request before it is sent. That record holds an invoice shadow, the pending payment lines
 * and the staff assignment. Later, each observed terminal result is recorded against that request
 * key. Failures show a footer message, and only staging returns a success flag to the caller.
 */
using System.Collections.Generic;

namespace MelreVo;

internal static class TerminalPaymentEvidenceController
{
    /// <summary>
    /// Due comes from the payment entry snapshot, while tax and discount are read directly from the
    /// window's order fields.
    /// </summary>
    internal static LocalCheckoutAmounts CaptureLocalCheckoutAmounts(this MainWindow window)
        => new(
            PaymentEntryController.CapturePaymentSnapshot(window).Due,
            window.orderTaxAmount,
            window.orderDiscountAmount);

    /// <summary>
    /// Returns true when nothing changed. Otherwise the captured values are written back, the
    /// footer explains why, and false is returned. For example, if Due was 100.00 and is now
    /// 105.00, the authoritative total is reset to 100.00.
    /// </summary>
    internal static bool PreserveLocalCheckoutAmounts(this MainWindow window, LocalCheckoutAmounts before)
    {
        if (LocalCheckoutTotalsPolicy.Matches(before, window.CaptureLocalCheckoutAmounts()))
            return true;

        // The local sale model changed after this exact tender was validated.
        // Keep the already-saved authoritative amounts visible and open; never
        // submit this stale tender to Dejavoo or save again automatically.
        window.authoritativeOrderTotal = before.Due;
        window.orderTaxAmount = before.Tax;
        window.orderDiscountAmount = before.Discount;
        window.FooterRight = "The saved invoice differs from the amount previously shown. Payment has not started.";
        InvoiceMutationsController.RefreshMoneyBindings(window);
        ShellPresentationController.RefreshShell(window);
        return false;
    }

    /// <summary>
    /// Returns true only after the evidence record is saved. Each pending line is converted to a
    /// request line, and the fleet account identifier is attached only to lines whose method type
    /// is "fleet", compared case-insensitively.
    /// </summary>
    internal static async Task<bool> TryStageTerminalPaymentEvidenceAsync(
        this MainWindow window,
        ValorTerminalSummary terminal,
        string requestKey,
        decimal amount,
        decimal due,
        IReadOnlyList<InvoiceCloseItemSnapshot> invoiceSnapshot,
        FleetCheckoutContext? checkoutFleet,
        OrderStaffAssignment staff)
    {
        // With no active order, 0 is recorded as the order identifier.
        var orderId = window.activeOrderId ?? 0;
        var lines = window.PendingPaymentLines.Select(line => new PaymentLineRequest(
            line.PaymentMethodId,
            line.PaymentMethod,
            line.MethodType,
            line.Amount,
            line.Reference,
            line.TerminalId,
            line.IsOffline,
            string.Equals(line.MethodType, "fleet", StringComparison.OrdinalIgnoreCase) ? checkoutFleet?.AccountId : null,
            line.TerminalAttemptId,
            line.CardBrand,
            line.AppliedBaseAmount,
            line.SurchargeAmount,
            line.TerminalPaymentType)).ToArray();

        try
        {
            await window.api.StageTerminalPaymentEvidenceAsync(
                new LocalTerminalPaymentEvidence(
                    orderId,
                    terminal.Id,
                    requestKey,
                    amount,
                    due,
                    window.CaptureTerminalEvidenceInvoice(orderId),
                    invoiceSnapshot,
                    lines,
                    staff,
                    DateTimeOffset.UtcNow),
                window.lifetime.Token);
            return true;
        }
        catch (UnresolvedTerminalEvidenceException exception)
        {
            // The exception's own message is shown in the footer without logging.
            window.FooterRight = exception.Message;
            ShellPresentationController.RefreshShell(window);
            return false;
        }
        catch (Exception exception) when (!window.lifetime.IsCancellationRequested)
        {
            FileLogger.Error("The terminal request could not be saved on this workstation.", exception);
            window.FooterRight = "The payment request could not be saved. No card request was sent.";
            ShellPresentationController.RefreshShell(window);
            return false;
        }
    }

    internal static async Task TryRecordTerminalPaymentObservationAsync(
        this MainWindow window,
        string requestKey,
        TerminalPaymentResult result)
    {
        try
        {
            // Failures are only logged; the caller does not learn whether the observation was
            // saved.
            await window.api.ObserveTerminalPaymentEvidenceAsync(requestKey, result, window.lifetime.Token);
        }
        catch (Exception exception) when (!window.lifetime.IsCancellationRequested)
        {
            FileLogger.Error("The terminal result could not update its saved request.", exception);
        }
    }

    /// <summary>
    /// The sale kind is "quick" when no vehicle is selected. Each field prefers the current
    /// selection, then the active order summary, then a fixed fallback such as "Walk-In Customer"
    /// or an empty string. The tax rate is included only when totals metadata exists.
    /// </summary>
    internal static OfflineOrderShadowRequest CaptureTerminalEvidenceInvoice(this MainWindow window, int orderId)
        => new(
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
            window.CaptureVisibleShadowLines());
}
