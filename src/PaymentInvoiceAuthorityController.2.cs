/*
 * Reconciles the on-screen invoice of the active order with totals from the API, and closes that
 * order with its pending payment lines. An order joins locallyAuthoritativeInvoiceOrders once it
 * is mutated or manually edited. For such an order, server replies only supply tax, discount and
 * exemption settings, and the total is recomputed from the visible lines; other orders take the
 * server's tax and total as they are. Two counters reject stale async replies:
 * orderTotalsRequestGeneration goes up with each totals load and invoiceMutationRevision with each
 * mutation. Payment confirmation runs under invoiceMutationGate, and a successful close forgets
 * the order's explicit manual edits.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace MelreVo;

internal static class PaymentInvoiceAuthorityController
{
    /// <summary>
    /// Returns true only when totals, or cached metadata after a failure, were applied to the
    /// still-active order. A caller can pass the revision returned by
    /// InvalidateInvoiceTotalsForMutation so a reply that predates a later mutation is dropped.
    /// allowWithManualState lets fresh server metadata replace metadata already held for a locally
    /// authoritative invoice.
    /// </summary>
    internal static async Task<bool> LoadOrderTotalsAsync(
        this MainWindow mainWindow,
        int orderId,
        long? expectedInvoiceRevision = null,
        bool allowWithManualState = false)
    {
        var invoiceStillVisible = mainWindow.activeOrderId == orderId;
        // Ownership is decided once, before any await, from the state when the request starts. A
        // pending manual edit on any line or a recorded explicit edit also counts, and the order
        // is then added to the set so later loads keep treating it as locally owned.
        var visibleInvoiceOwnsCheckout = invoiceStillVisible && (mainWindow.locallyAuthoritativeInvoiceOrders.Contains(orderId) || HasExplicitManualInvoiceState(mainWindow, orderId));
        if (visibleInvoiceOwnsCheckout)
        {
            mainWindow.locallyAuthoritativeInvoiceOrders.Add(orderId);
        }

        // Each call takes a new generation and only the newest may apply its result: if call A
        // takes 5 and call B takes 6, A's reply is ignored even when it arrives after B's.
        var requestGeneration = Interlocked.Increment(ref mainWindow.orderTotalsRequestGeneration);

        try
        {
            var totals = await mainWindow.api.GetOrderTotalsAsync(orderId, mainWindow.lifetime.Token);
            // The reply is stale when a newer load has started, the user has switched orders, or
            // the invoice was mutated after the caller captured its revision; the revision test
            // runs only when one was passed.
            if (requestGeneration != Interlocked.Read(ref mainWindow.orderTotalsRequestGeneration)
                || mainWindow.activeOrderId != orderId
                || expectedInvoiceRevision is not null && expectedInvoiceRevision.Value != Interlocked.Read(ref mainWindow.invoiceMutationRevision))
            {
                FileLogger.Info($"Ignored stale order totals. RequestedOrder={orderId}; CurrentOrder={mainWindow.activeOrderId.GetValueOrDefault()}.");
                return false;
            }

            if (visibleInvoiceOwnsCheckout)
            {
                // Held metadata is kept unless none has been loaded yet or the caller opts in, so
                // local tax and discount settings survive a routine reload.
                if (!mainWindow.hasInvoiceTotalsMetadata || allowWithManualState)
                {
                    mainWindow.ApplyOrderTotalsMetadata(totals);
                }

                // Clearing the total is what lets the next call recompute it from the visible
                // lines, because that method does nothing while a total is held.
                mainWindow.authoritativeOrderTotal = null;
                mainWindow.RefreshVisibleInvoiceTotalsIfLocallyAuthoritative();
                InvoiceMutationsController.RefreshMoneyBindings(mainWindow);
                InvoiceMutationsController.RefreshDiscountBindings(mainWindow);
            }
            else
            {
                // For an invoice not owned locally, the server's tax and total become the figures
                // shown.
                mainWindow.ApplyOrderTotals(totals);
            }

            return true;
        }
        catch (Exception exception)
        {
            // A failure from a superseded request or for an order no longer shown changes neither
            // the footer nor the discount.
            if (requestGeneration != Interlocked.Read(ref mainWindow.orderTotalsRequestGeneration) || mainWindow.activeOrderId != orderId)
            {
                FileLogger.Info($"Ignored stale order-total failure. RequestedOrder={orderId}; CurrentOrder={mainWindow.activeOrderId.GetValueOrDefault()}.");
                return false;
            }

            if (visibleInvoiceOwnsCheckout)
            {
                try
                {
                    // Only metadata is taken from the cache. Generation and active order are
                    // checked again because this await can also be overtaken.
                    var cachedTotals = await mainWindow.api.GetCachedOrderTotalsAsync(orderId, mainWindow.lifetime.Token);
                    if (cachedTotals is not null && requestGeneration == Interlocked.Read(ref mainWindow.orderTotalsRequestGeneration) && mainWindow.activeOrderId == orderId)
                    {
                        mainWindow.ApplyOrderTotalsMetadata(cachedTotals);
                    }
                }
                catch (Exception cacheException)
                {
                    // A cache failure is only logged; the check below can still succeed with
                    // metadata loaded by an earlier call.
                    FileLogger.Warning($"Cached checkout metadata was unavailable for order {orderId}: {cacheException.Message}");
                }

                // With metadata, whether it came from the cache just now or from an earlier load,
                // the visible invoice can still be totaled locally, so the call reports success.
                if (mainWindow.hasInvoiceTotalsMetadata)
                {
                    mainWindow.authoritativeOrderTotal = null;
                    mainWindow.RefreshVisibleInvoiceTotalsIfLocallyAuthoritative();
                    InvoiceMutationsController.RefreshMoneyBindings(mainWindow);
                    InvoiceMutationsController.RefreshDiscountBindings(mainWindow);
                    mainWindow.FooterRight = "Using the visible invoice and its protected local tax/discount settings while the connection recovers.";
                    return true;
                }
            }
            else
            {
                // For an order the server owns, a discount that could not be confirmed is cleared.
                PaymentEntryController.ClearOrderDiscount(mainWindow);
            }
            // Reached for every failure on an order not owned locally, and for an owned invoice
            // that has no metadata at all.
            mainWindow.FooterRight = "Could not confirm the current order total: " + exception.Message;
            return false;
        }
    }

    /// <summary>
    /// Called when the invoice is changed locally. It drops the server total, marks a positive
    /// active order as locally authoritative, and returns the new revision. A caller can pass that
    /// revision to LoadOrderTotalsAsync so replies fetched before this change are rejected.
    /// </summary>
    internal static long InvalidateInvoiceTotalsForMutation(this MainWindow mainWindow)
    {
        mainWindow.authoritativeOrderTotal = null;
        if (mainWindow.activeOrderId is > 0)
        {
            mainWindow.locallyAuthoritativeInvoiceOrders.Add(mainWindow.activeOrderId.Value);
        }

        return Interlocked.Increment(ref mainWindow.invoiceMutationRevision);
    }

    /// <summary>
    /// Sends a snapshot of the visible lines so the server can prepare the order for payment, and
    /// applies the totals it returns. It returns true when server totals were applied or, during a
    /// connectivity failure, when tax and discount metadata is known. The whole exchange holds
    /// invoiceMutationGate.
    /// </summary>
    internal static async Task<bool> ConfirmInvoiceReadyForPaymentAsync(this MainWindow mainWindow, int orderId)
    {
        await mainWindow.invoiceMutationGate.WaitAsync(mainWindow.lifetime.Token);
        try
        {
            // Payment is refused when the order has changed or the snapshot policy reports an
            // unsaved standalone line; clearing the total keeps a stale amount off the money
            // bindings.
            if (mainWindow.activeOrderId != orderId || InvoiceCheckoutSnapshotPolicy.HasUnsavedStandaloneLine(mainWindow.InvoiceLines))
            {
                mainWindow.authoritativeOrderTotal = null;
                InvoiceMutationsController.RefreshMoneyBindings(mainWindow);
                mainWindow.FooterRight = "Invoice changes are not fully saved. Wait for sync or retry the item before payment.";
                return false;
            }

            var invoiceSnapshot = mainWindow.CaptureInvoiceCloseSnapshot(orderId);

            try
            {
                var preparedTotals = await mainWindow.api.PrepareInvoiceForPaymentAsync(orderId, invoiceSnapshot, mainWindow.lifetime.Token);
                // The order can change during the await, and then the prepared totals are not
                // applied.
                if (mainWindow.activeOrderId != orderId)
                {
                    return false;
                }

                // Prepared totals come from the server, so their tax and total replace any locally
                // computed figures.
                mainWindow.ApplyOrderTotals(preparedTotals);
                return true;
            }
            catch (Exception exception) when (OrderMutationFailurePolicy.IsConnectivityFailure(exception))
            {
                // The visible invoice is accepted offline only when its tax and discount settings
                // are known, so the cache is tried first. An exception from this cache read
                // escapes the method, because sibling catch clauses do not handle it.
                if (!mainWindow.hasInvoiceTotalsMetadata)
                {
                    var cachedTotals = await mainWindow.api.GetCachedOrderTotalsAsync(orderId, mainWindow.lifetime.Token);
                    if (cachedTotals is not null)
                    {
                        mainWindow.ApplyOrderTotalsMetadata(cachedTotals);
                    }
                }

                if (!mainWindow.hasInvoiceTotalsMetadata)
                {
                    mainWindow.authoritativeOrderTotal = null;
                    InvoiceMutationsController.RefreshMoneyBindings(mainWindow);
                    mainWindow.FooterRight = "Reconnect once to confirm this order's tax and discount settings before payment.";
                    return false;
                }

                mainWindow.authoritativeOrderTotal = null;
                InvoiceMutationsController.RefreshMoneyBindings(mainWindow);
                mainWindow.FooterRight = "Using the visible invoice while the connection recovers. It will be reconciled again when the order closes.";
                return true;
            }
            catch (Exception exception)
            {
                // Any failure other than lost connectivity blocks payment and shows the reason.
                mainWindow.authoritativeOrderTotal = null;
                InvoiceMutationsController.RefreshMoneyBindings(mainWindow);
                mainWindow.FooterRight = "The invoice could not be prepared for payment: " + exception.Message;
                return false;
            }
        }
        finally
        {
            // The gate is released on every return and exception once it has been acquired. A
            // cancelled WaitAsync throws before the try, so Release is not called in that case.
            mainWindow.invoiceMutationGate.Release();
        }
    }

    /// <summary>
    /// The same snapshot shape is sent to prepare payment and to close the order. It combines the
    /// visible lines with the explicit manual edits recorded for the order.
    /// </summary>
    internal static IReadOnlyList<InvoiceCloseItemSnapshot> CaptureInvoiceCloseSnapshot(this MainWindow mainWindow, int orderId)
    {
        return InvoiceCheckoutSnapshotPolicy.Capture(orderId, mainWindow.InvoiceLines, mainWindow.explicitManualInvoiceEdits);
    }

    /// <summary>
    /// True when any visible line has a pending manual edit, or when a saved line (positive
    /// ServerItemId) has its key in explicitManualInvoiceEdits. Unsaved lines count only through
    /// their pending flag.
    /// </summary>
    internal static bool HasExplicitManualInvoiceState(this MainWindow mainWindow, int orderId)
    {
        return mainWindow.InvoiceLines.Any(line => line.ManualInvoiceEditPending ||
            line.ServerItemId is > 0 && mainWindow.explicitManualInvoiceEdits.Contains(InvoiceCheckoutSnapshotPolicy.ManualEditKey(orderId, line.ServerItemId.Value)));
    }

    internal static void ForgetExplicitManualInvoiceEdits(this MainWindow mainWindow, int orderId)
    {
        // The trailing colon and ordinal match keep other orders' keys: clearing order 12 removes
        // keys starting "12:" but not those starting "123:".
        mainWindow.explicitManualInvoiceEdits.RemoveWhere(key => key.StartsWith(orderId.ToString(CultureInfo.InvariantCulture) + ":", StringComparison.Ordinal));
        // Leaving the set means the next load for this order takes the server total as it is.
        mainWindow.locallyAuthoritativeInvoiceOrders.Remove(orderId);
    }

    /// <summary>
    /// Sets metadata and also a non-null tax and total, so no local recompute follows until the
    /// total is cleared again. Negative server values are clamped to zero.
    /// </summary>
    internal static void ApplyOrderTotals(this MainWindow mainWindow, OrderTotalsResult totals)
    {
        mainWindow.ApplyOrderTotalsMetadata(totals);
        mainWindow.orderTaxAmount = Math.Max(0m, totals.Tax);
        mainWindow.authoritativeOrderTotal = Math.Max(0m, totals.Total);
        InvoiceMutationsController.RefreshMoneyBindings(mainWindow);
        InvoiceMutationsController.RefreshDiscountBindings(mainWindow);
    }

    /// <summary>
    /// Negative amounts and rates are clamped to zero, the intent type becomes trimmed lowercase
    /// (empty when null), and a blank label falls back to the coupon code. The
    /// hasInvoiceTotalsMetadata flag set here enables local recomputation and the offline
    /// fallbacks. Neither the tax amount nor the total is changed.
    /// </summary>
    internal static void ApplyOrderTotalsMetadata(this MainWindow mainWindow, OrderTotalsResult totals)
    {
        mainWindow.orderDiscountAmount = Math.Max(0m, totals.Discount);
        mainWindow.invoiceTaxRate = Math.Max(0m, totals.TaxRate);
        mainWindow.orderDiscountIntentType = (totals.DiscountIntentType ?? "").Trim().ToLowerInvariant();
        mainWindow.orderDiscountIntentValue = Math.Max(0m, totals.DiscountIntentValue);
        mainWindow.orderFleetTaxExempt = totals.FleetTaxExempt;
        mainWindow.orderDiscountCouponMode = PaymentWorkflowPolicy.NormalizeDiscountTaxMode(totals.DiscountCouponMode);
        mainWindow.orderDiscountLabel = !string.IsNullOrWhiteSpace(totals.DiscountLabel)
            ? totals.DiscountLabel
            : totals.CouponCode;
        mainWindow.hasInvoiceTotalsMetadata = true;
    }

    internal static void RefreshVisibleInvoiceTotalsIfLocallyAuthoritative(this MainWindow mainWindow)
    {
        // Recomputes only when no total is held, the visible order is positive and in the local
        // set, and metadata has been loaded; in every other case the method changes nothing.
        if (!mainWindow.authoritativeOrderTotal.HasValue
            && mainWindow.activeOrderId is { } visibleOrderId
                && visibleOrderId > 0
                && mainWindow.locallyAuthoritativeInvoiceOrders.Contains(visibleOrderId)
                && mainWindow.hasInvoiceTotalsMetadata)
        {
            var calculated = VisibleInvoiceTotalsPolicy.Calculate(
                mainWindow.InvoiceLines,
                mainWindow.orderDiscountAmount,
                mainWindow.orderDiscountLabel,
                mainWindow.orderDiscountCouponMode,
                mainWindow.orderDiscountIntentType,
                mainWindow.orderDiscountIntentValue,
                mainWindow.invoiceTaxRate,
                mainWindow.orderFleetTaxExempt);
            // The calculated discount replaces the stored amount, so the next recompute starts
            // from this value.
            mainWindow.orderDiscountAmount = calculated.Discount;
            mainWindow.orderTaxAmount = calculated.Tax;
            mainWindow.authoritativeOrderTotal = calculated.Total;
        }
    }

    /// <summary>
    /// Closes the active order with its pending payment lines. On failure, the payments stay on the
    /// invoice for a retry. On success, or when no order is active, it runs the receipt email, cash
    /// drawer, completion screen and rewards steps.
    /// </summary>
    internal static async Task CloseVisibleInvoiceWithPendingPaymentsAsync(
        this MainWindow mainWindow,
        decimal due,
        decimal totalTendered,
        decimal change,
        FleetCheckoutContext? checkoutFleet,
        OrderStaffAssignment orderStaff)
    {
        // These are set before the close, so they hold the caller's values even if the close
        // fails. On success, lastPaidTotal is replaced with the server total.
        mainWindow.lastPaidTotal = due;
        mainWindow.lastTendered = totalTendered;
        mainWindow.lastChange = change;
        // Captured before any await, so the steps after the close use the order that was closed.
        var closedOrderId = mainWindow.activeOrderId;
        PaymentResult? closeResult = null;
        var completedPayments = Array.Empty<PaymentLineRequest>();
        if (mainWindow.activeOrderId.HasValue)
        {
            await mainWindow.WithBusyAsync("Closing order", async () =>
            {
                List<string> tenderNoteParts =
                [
                    $"Tendered {totalTendered:C}",
                    $"Change {change:C}"
                ];
                // A fleet account id is attached only to lines whose method type is "fleet",
                // ignoring case; every other line gets null.
                var requests = mainWindow.PendingPaymentLines.Select(line => new PaymentLineRequest(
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
                // Kept outside the lambda so the cash drawer step sees the payments that were
                // sent.
                completedPayments = requests;
                var invoiceSnapshot = mainWindow.CaptureInvoiceCloseSnapshot(mainWindow.activeOrderId.Value);
                closeResult = await mainWindow.financialCoordinator.CloseOrderWithPaymentsAsync(
                    mainWindow.activeOrderId.Value,
                    requests,
                    string.Join("; ", tenderNoteParts),
                    orderStaff,
                    invoiceSnapshot);
                mainWindow.FooterRight = closeResult.Message;
            }, shellBusy: false, watchdogProtected: false);
            // A missing result counts as a failed close.
            if (closeResult?.Ok != true)
            {
                // Saved first, because the confirmation call below can overwrite FooterRight.
                var closeFailureMessage = mainWindow.FooterRight;
                if (mainWindow.activeOrderId is > 0 && !mainWindow.api.IsOfflineMode)
                {
                    // When online, the server is asked again to prepare the invoice so its totals
                    // are current for a retry; the result is not used.
                    _ = await mainWindow.ConfirmInvoiceReadyForPaymentAsync(mainWindow.activeOrderId.Value);
                }

                // The close message is trimmed and followed by one space before the retry notice
                // is appended.
                mainWindow.FooterRight = string.IsNullOrWhiteSpace(closeFailureMessage)
                    ? ""
                    : closeFailureMessage.Trim() + " ";
                mainWindow.FooterRight += "Payment is retained. Retry Complete Payment to close this same invoice; PitPro will not charge the terminal again.";
                mainWindow.RefreshShell(true);
                return;
            }

            mainWindow.lastPaymentResult = closeResult;
            mainWindow.lastPaidTotal = closeResult.Total;
            mainWindow.selectedPrintIdentity = closeResult.Identity;

            if (closedOrderId is > 0)
            {
                // The closed order's manual edits and local authority are dropped so they cannot
                // affect a later invoice.
                mainWindow.ForgetExplicitManualInvoiceEdits(closedOrderId.Value);
            }

            // These refreshes are started and not awaited.
            _ = mainWindow.RefreshSyncPendingSummaryAsync();
            _ = mainWindow.RunBackgroundSyncAsync(false);
            _ = mainWindow.RefreshShiftSummaryAsync();
        }

        mainWindow.lastClosedOrderId = closedOrderId;
        if (mainWindow.lastClosedOrderId is > 0)
        {
            // Passes the print identity's email and the typed confirmation email to FirstNonBlank,
            // print identity first.
            mainWindow.PrepareReceiptEmailForOrder(
                mainWindow.lastClosedOrderId.Value,
                MainWindow.FirstNonBlank(mainWindow.selectedPrintIdentity?.CustomerEmail, mainWindow.ConfirmCustomerEmailText));
        }
        await mainWindow.TryOpenCashDrawerAfterPaymentAsync(
            closedOrderId,
            closeResult,
            completedPayments);
        mainWindow.ShowPaymentComplete(totalTendered, change);
        mainWindow.ApplyAutoEmailReceiptFeedback(closeResult);
        await UpdateRewardsPreferencesController.OfferRewardStatementAsync(
            mainWindow,
            mainWindow.lastClosedOrderId);
    }
}
