/*
 * Keeps the on-screen invoice and the order service's totals in step through checkout, and moves
 * an invoice between a server order id and a local offline shadow id. Promoting creates a local
 * shadow from the visible lines; reattaching maps a negative local id back to a server order
 * before a terminal payment, holding invoiceMutationGate. Totals loads use a request-generation
 * counter and the invoice mutation revision to drop stale replies, and fall back to cached
 * metadata. Orders in locallyAuthoritativeInvoiceOrders have their totals recomputed from visible
 * lines instead of taking the server total. Closing records pending payments, closes the order,
 * then runs receipt, drawer and rewards follow-up.
 */
using System.Globalization;

namespace MelreVo;

internal static class PaymentInvoiceAuthorityController
{
    /// <summary>
    /// Each await can let the user switch or close orders, so the active order is checked again
    /// after them, and any mismatch returns false. A failure from the shadow creation call is not
    /// caught and reaches the caller.
    /// </summary>
    internal static async Task<bool> PromoteVisibleInvoiceToOfflineShadowAsync(this MainWindow mainWindow, int originOrderId)
    {
        if (originOrderId <= 0 || mainWindow.activeOrderId != originOrderId || mainWindow.activeOrderClosed) return false;

        long? baselineWatermark = null;
        // The watermark stays null if the capture fails; the filter lets failures through once the
        // window lifetime is cancelled, so shutdown is not logged as a warning.
        try { baselineWatermark = await mainWindow.api.CaptureOrderOutboxWatermarkAsync(mainWindow.lifetime.Token); }
        catch (Exception ex) when (!mainWindow.lifetime.IsCancellationRequested)
        {
            FileLogger.Warning($"Order outbox watermark unavailable for {originOrderId}: {ex.Message}");
        }
        // Cached totals are read only when no metadata is loaded yet, so the shadow carries the
        // same discount and tax settings as the server order.
        if (!mainWindow.hasInvoiceTotalsMetadata)
        {
            try
            {
                OrderTotalsResult? cachedTotals = await mainWindow.api.GetCachedOrderTotalsAsync(originOrderId, mainWindow.lifetime.Token);
                if (cachedTotals != null) PaymentInvoiceAuthorityController.ApplyOrderTotalsMetadata(mainWindow, cachedTotals);
            }
            catch (Exception ex) { FileLogger.Warning($"Protected checkout metadata was unavailable for order {originOrderId}: {ex.Message}"); }
        }
        if (mainWindow.activeOrderId != originOrderId || mainWindow.activeOrderClosed) return false;

        // With metadata loaded, the known invoice rate is used; otherwise the policy compares the
        // visible lines, discount and tax against the store's verified rate and the shown total,
        // and the result may be null.
        decimal? verifiedRate = mainWindow.hasInvoiceTotalsMetadata
            ? mainWindow.invoiceTaxRate
            : VisibleInvoiceTotalsPolicy.MatchingVerifiedRate(
                mainWindow.InvoiceLines,
                mainWindow.orderDiscountAmount,
                mainWindow.orderDiscountLabel,
                mainWindow.orderDiscountCouponMode,
                mainWindow.orderDiscountIntentType,
                mainWindow.orderDiscountIntentValue,
                mainWindow.orderFleetTaxExempt,
                mainWindow.api.VerifiedStoreTaxRate,
                mainWindow.orderTaxAmount,
                PaymentEntryController.InvoiceTotal(mainWindow));
        // Kind is "quick" when no vehicle is selected. Each field prefers the live selection, then
        // the open order summary, then a fixed default such as "Quick Sale" or an empty string.
        var request = new OfflineOrderShadowRequest(
            originOrderId,
            mainWindow.activeOrderNumber,
            mainWindow.selectedVehicle == null ? "quick" : "work_order",
            mainWindow.selectedVehicle?.Id ?? mainWindow.activeOrderSummary?.VehicleId,
            mainWindow.selectedCustomer?.Id ?? mainWindow.selectedVehicle?.CustomerId,
            mainWindow.selectedVehicle?.Odometer ?? mainWindow.activeOrderSummary?.Odometer,
            mainWindow.selectedVehicle?.DisplayName ?? mainWindow.activeOrderSummary?.Vehicle ?? "Quick Sale",
            mainWindow.selectedCustomer?.DisplayName ?? mainWindow.activeOrderSummary?.Customer ?? "Walk-In Customer",
            mainWindow.isWalkInCustomer,
            mainWindow.selectedVehicle?.Plate ?? mainWindow.activeOrderSummary?.Plate ?? "",
            mainWindow.selectedVehicle?.Vin ?? mainWindow.activeOrderSummary?.Vin ?? "",
            mainWindow.selectedFleetAccount?.Id ?? mainWindow.activeOrderSummary?.FleetAccountId,
            mainWindow.selectedFleetAccount?.ClientKey ?? "",
            mainWindow.selectedFleetAccount?.Name ?? mainWindow.activeOrderSummary?.FleetAccountName ?? "",
            mainWindow.orderDiscountAmount,
            mainWindow.orderDiscountLabel,
            mainWindow.orderDiscountCouponCode,
            mainWindow.orderDiscountCouponMode,
            mainWindow.orderDiscountIntentType,
            mainWindow.orderDiscountIntentValue,
            mainWindow.orderFleetTaxExempt,
            verifiedRate,
            PaymentInvoiceAuthorityController.CaptureVisibleShadowLines(mainWindow),
            baselineWatermark);
        OfflineOrderPayload response = await mainWindow.api.CreateOfflineShadowOrderAsync(request, mainWindow.lifetime.Token);
        // Only the id is checked here; a mismatch drops the response without rekeying any lines.
        if (mainWindow.activeOrderId != originOrderId) return false;

        // Maps each client mutation id to its new local item id. ToDictionary throws if the
        // response repeats a mutation id, and lines with no entry keep their old ServerItemId.
        var localItemIds = response.Items.ToDictionary(
            item => item.ClientMutationId,
            item => item.LocalItemId,
            StringComparer.Ordinal);
        foreach (InvoiceLine line in mainWindow.InvoiceLines)
            if (localItemIds.TryGetValue(line.Key, out int localItemId)) line.ServerItemId = localItemId;

        // From here on the window works against the local order id returned by the shadow
        // creation.
        mainWindow.activeOrderId = response.LocalOrderId;
        // With no summary yet, one is built from the response with a zero total and IsQuick
        // derived from Kind; an existing summary keeps its fields and only takes the new id and
        // number.
        mainWindow.activeOrderSummary = mainWindow.activeOrderSummary == null
            ? new OpenOrderSummary(
                response.LocalOrderId,
                response.OrderNumber,
                response.Vehicle,
                response.Customer,
                "Order in progress",
                decimal.Zero,
                response.VehicleId,
                response.Plate,
                response.Vin,
                string.Equals(response.Kind, "quick", StringComparison.OrdinalIgnoreCase),
                response.Odometer,
                response.IsWalkIn)
            : mainWindow.activeOrderSummary with { Id = response.LocalOrderId, OrderNumber = response.OrderNumber };
        // Related ids follow only when they pointed at the origin order, so a selection for
        // another order is left alone.
        if (mainWindow.paymentSelectionOrderId == originOrderId) mainWindow.paymentSelectionOrderId = response.LocalOrderId;
        if (mainWindow.activeOrderOpenedAtOrderId == originOrderId) mainWindow.activeOrderOpenedAtOrderId = response.LocalOrderId;
        // Manual edit keys are prefixed by order id, so the origin's keys no longer match the new
        // id and are dropped along with its locally authoritative flag.
        mainWindow.ForgetExplicitManualInvoiceEdits(originOrderId);
        // The server total belonged to the origin order, so it is cleared before the money
        // bindings refresh.
        mainWindow.authoritativeOrderTotal = null;
        InvoiceMutationsController.RefreshMoneyBindings(mainWindow);
        // A response without a tax rate means tax and discount still need confirming before
        // payment.
        mainWindow.FooterRight = response.TaxRate.HasValue
            ? "Invoice saved."
            : "Invoice saved. Tax and discount settings must be confirmed before payment.";
        return true;
    }

    /// <summary>
    /// Takes a fixed array snapshot of the visible lines; a ServerItemId of zero or below is sent
    /// as null. The reattach path compares two such snapshots to detect edits made during its
    /// await.
    /// </summary>
    internal static IReadOnlyList<OfflineOrderShadowLine> CaptureVisibleShadowLines(this MainWindow mainWindow) =>
        mainWindow.InvoiceLines.Select(line => new OfflineOrderShadowLine(
            line.Key,
            line.ServerItemId is > 0 ? line.ServerItemId : null,
            line.Name,
            line.Category,
            line.Quantity,
            line.UnitPrice,
            line.Taxable,
            line.QuantityLocked,
            line.PriceLocked,
            line.PricingMode,
            line.PricingDetail,
            line.BaseQuarts,
            line.BasePrice,
            line.ExtraQuartPrice,
            line.StockItemId,
            line.ProductReference,
            line.PersistEnteredPricing,
            line.PricingBrand,
            line.OilType,
            line.Viscosity,
            line.ReceiptLabel)).ToArray();

    /// <summary>
    /// Acts only when the active order id is negative, meaning a local shadow; null, zero and
    /// positive ids return true at once. The gate wait gives up after two seconds and returns false
    /// without entering the try, so Release is never called for a gate that was not taken.
    /// Cancellation thrown by the wait also happens before the try.
    /// </summary>
    internal static async Task<bool> ReattachLocalInvoiceForTerminalAsync(this MainWindow mainWindow)
    {
        if (mainWindow.activeOrderId is not < 0) return true;
        int localOrderId = mainWindow.activeOrderId.Value;
        if (!await mainWindow.invoiceMutationGate.WaitAsync(TimeSpan.FromSeconds(2), mainWindow.lifetime.Token))
        {
            mainWindow.FooterRight = "The invoice is still being updated. No new card request was sent.";
            return false;
        }

        try
        {
            // Rechecked inside the gate because the order may have changed while waiting for it.
            if (mainWindow.activeOrderId != localOrderId || mainWindow.activeOrderClosed) return false;
            IReadOnlyList<OfflineOrderShadowLine> visibleLines = PaymentInvoiceAuthorityController.CaptureVisibleShadowLines(mainWindow);
            // A null handoff means the local order could not be mapped to a server order; nothing
            // is changed locally.
            OnlineShadowHandoff? handoff = await mainWindow.api.TryHandoffOfflineShadowForTerminalAsync(localOrderId, visibleLines, mainWindow.lifetime.Token);
            if (handoff == null)
            {
                FileLogger.Warning($"Local invoice {localOrderId} could not be mapped and verified for terminal payment; no terminal request was sent.");
                mainWindow.FooterRight = "The invoice could not be verified for the terminal. No new card request was sent.";
                return false;
            }
            // The handoff counts as spoiled if the active order moved, the visible lines differ
            // from the snapshot sent, or any current line has no mapped server item. Only when
            // none of these hold is the handoff completed, and a false completion is treated the
            // same way.
            bool invoiceChangedDuringHandoff = mainWindow.activeOrderId != localOrderId ||
                !mainWindow.CaptureVisibleShadowLines().SequenceEqual(visibleLines) ||
                mainWindow.InvoiceLines.Any(line => !handoff.ServerItemIds.ContainsKey(line.Key));
            if (!invoiceChangedDuringHandoff) invoiceChangedDuringHandoff =
                !await mainWindow.api.CompleteOfflineShadowHandoffAsync(handoff, mainWindow.lifetime.Token);
            if (invoiceChangedDuringHandoff)
            {
                FileLogger.Warning($"Local invoice {localOrderId} changed during terminal handoff; no terminal request was sent.");
                mainWindow.FooterRight = "The invoice changed while payment was being prepared. No new card request was sent.";
                return false;
            }

            // The ContainsKey check above covered every line key, so this indexer lookup finds
            // each one.
            foreach (InvoiceLine line in mainWindow.InvoiceLines)
                line.ServerItemId = handoff.ServerItemIds[line.Key];
            mainWindow.activeOrderId = handoff.ServerOrderId;
            if (mainWindow.activeOrderSummary != null)
                mainWindow.activeOrderSummary = mainWindow.activeOrderSummary with { Id = handoff.ServerOrderId };
            if (mainWindow.paymentSelectionOrderId == localOrderId) mainWindow.paymentSelectionOrderId = handoff.ServerOrderId;
            if (mainWindow.activeOrderOpenedAtOrderId == localOrderId) mainWindow.activeOrderOpenedAtOrderId = handoff.ServerOrderId;
            // Marking the server order as locally authoritative makes later totals loads keep the
            // visible invoice's totals instead of the server total.
            mainWindow.locallyAuthoritativeInvoiceOrders.Add(handoff.ServerOrderId);
            InvoiceMutationsController.RefreshMoneyBindings(mainWindow);
            mainWindow.FooterRight = "Invoice verified. Preparing terminal payment.";
            ShellPresentationController.RefreshShell(mainWindow, true);
            return true;
        }
        catch (Exception ex)
        {
            FileLogger.Warning($"Local invoice {localOrderId} could not be verified for terminal payment: {ex.Message}");
            mainWindow.FooterRight = "The invoice could not be verified for the terminal. No new card request was sent.";
            return false;
        }
        finally
        {
            // Reached only after the gate was acquired, so each acquisition is released once.
            mainWindow.invoiceMutationGate.Release();
        }
    }

    /// <summary>
    /// Returns true when server totals, or cached metadata on failure, were applied to the active
    /// order, and false when the reply was stale or nothing usable was found.
    /// </summary>
    internal static async Task<bool> LoadOrderTotalsAsync(this MainWindow mainWindow, int orderId, long? expectedInvoiceRevision = null, bool allowWithManualState = false, bool force = false)
    {
        // A forced load replaces the totals even while manual edits are on the invoice.
        allowWithManualState |= force;
        // The visible invoice owns checkout when it is the active order and is already flagged or
        // carries manual edits; it is then pinned in the set so later loads treat it the same way.
        bool visibleInvoiceOwnsCheckout = mainWindow.activeOrderId == orderId &&
            (mainWindow.locallyAuthoritativeInvoiceOrders.Contains(orderId) ||
             mainWindow.HasExplicitManualInvoiceState(orderId));
        if (visibleInvoiceOwnsCheckout) mainWindow.locallyAuthoritativeInvoiceOrders.Add(orderId);
        // Each call takes a new generation number. If call A takes 5 and call B then takes 6, A's
        // reply compares 5 with 6 and is ignored.
        long requestGeneration = Interlocked.Increment(ref mainWindow.orderTotalsRequestGeneration);
        try
        {
            OrderTotalsResult totals = await mainWindow.api.GetOrderTotalsAsync(orderId, mainWindow.lifetime.Token);
            // A reply is also stale if the active order changed or, when an expected revision was
            // given, the invoice was mutated after the request was sent.
            if (requestGeneration != Interlocked.Read(ref mainWindow.orderTotalsRequestGeneration) ||
                mainWindow.activeOrderId != orderId ||
                expectedInvoiceRevision is { } mutationRevision &&
                mutationRevision != Interlocked.Read(ref mainWindow.invoiceMutationRevision))
            {
                FileLogger.Info($"Ignored stale order totals. RequestedOrder={orderId}; CurrentOrder={mainWindow.activeOrderId ?? 0}.");
                return false;
            }
            // For an owned invoice only the metadata is taken, and only when none is loaded or the
            // caller allows it; the total is then recomputed from the visible lines.
            if (visibleInvoiceOwnsCheckout)
            {
                if (!mainWindow.hasInvoiceTotalsMetadata || allowWithManualState) PaymentInvoiceAuthorityController.ApplyOrderTotalsMetadata(mainWindow, totals);
                mainWindow.authoritativeOrderTotal = null;
                mainWindow.RefreshVisibleInvoiceTotalsIfLocallyAuthoritative();
                InvoiceMutationsController.RefreshMoneyBindings(mainWindow);
                InvoiceMutationsController.RefreshDiscountBindings(mainWindow);
            }
            else PaymentInvoiceAuthorityController.ApplyOrderTotals(mainWindow, totals);
            return true;
        }
        catch (Exception)
        {
            // The same staleness test guards failures, so a late error from an older request
            // cannot overwrite the footer or clear a newer order's discount.
            if (requestGeneration != Interlocked.Read(ref mainWindow.orderTotalsRequestGeneration) ||
                mainWindow.activeOrderId != orderId)
            {
                FileLogger.Info($"Ignored stale order-total failure. RequestedOrder={orderId}; CurrentOrder={mainWindow.activeOrderId ?? 0}.");
                return false;
            }
            if (visibleInvoiceOwnsCheckout)
            {
                try
                {
                    OrderTotalsResult? cachedTotals = await mainWindow.api.GetCachedOrderTotalsAsync(orderId, mainWindow.lifetime.Token);
                    // The generation and active order are checked again because the cache read
                    // also awaits.
                    if (cachedTotals != null && requestGeneration == Interlocked.Read(ref mainWindow.orderTotalsRequestGeneration) && mainWindow.activeOrderId == orderId)
                        PaymentInvoiceAuthorityController.ApplyOrderTotalsMetadata(mainWindow, cachedTotals);
                }
                catch (Exception ex) { FileLogger.Warning($"Cached checkout metadata was unavailable for order {orderId}: {ex.Message}"); }

                // This can hold even when the cache read failed, since metadata loaded earlier
                // still counts.
                if (mainWindow.hasInvoiceTotalsMetadata)
                {
                    mainWindow.authoritativeOrderTotal = null;
                    mainWindow.RefreshVisibleInvoiceTotalsIfLocallyAuthoritative();
                    InvoiceMutationsController.RefreshMoneyBindings(mainWindow);
                    InvoiceMutationsController.RefreshDiscountBindings(mainWindow);
                    mainWindow.FooterRight = "Invoice ready.";
                    return true;
                }
            }
            else PaymentEntryController.ClearOrderDiscount(mainWindow);
            mainWindow.FooterRight = "Could not confirm the current order total.";
            return false;
        }
    }

    /// <summary>
    /// Called before an invoice mutation: drops the server total, flags a positive active order as
    /// locally authoritative, and returns the new revision to pass as expectedInvoiceRevision. For
    /// example, a load started with revision 4 is ignored if another mutation has since raised it
    /// to 5.
    /// </summary>
    internal static long InvalidateInvoiceTotalsForMutation(this MainWindow mainWindow)
    {
        mainWindow.authoritativeOrderTotal = null;
        if (mainWindow.activeOrderId is > 0) mainWindow.locallyAuthoritativeInvoiceOrders.Add(mainWindow.activeOrderId.Value);
        return Interlocked.Increment(ref mainWindow.invoiceMutationRevision);
    }

    internal static async Task<bool> ConfirmInvoiceReadyForPaymentAsync(this MainWindow mainWindow, int orderId)
    {
        // Unlike the reattach path this wait has no timeout; cancellation throws here before the
        // try, so Release is not reached.
        await mainWindow.invoiceMutationGate.WaitAsync(mainWindow.lifetime.Token);
        try
        {
            if (mainWindow.activeOrderId != orderId)
            {
                mainWindow.authoritativeOrderTotal = null;
                InvoiceMutationsController.RefreshMoneyBindings(mainWindow);
                mainWindow.FooterRight = "The active invoice changed before payment could be prepared.";
                return false;
            }
            // The snapshot pairs the visible lines with their explicit manual edits, and the
            // server prepares payment from it.
            IReadOnlyList<InvoiceCloseItemSnapshot> checkoutSnapshot = mainWindow.CaptureInvoiceCloseSnapshot(orderId);
            try
            {
                OrderTotalsResult totals = await mainWindow.api.PrepareInvoiceForPaymentAsync(orderId, checkoutSnapshot, mainWindow.lifetime.Token);
                // A reply for an order that is no longer active is dropped without being applied.
                if (mainWindow.activeOrderId != orderId) return false;
                PaymentInvoiceAuthorityController.ApplyOrderTotals(mainWindow, totals);
                return true;
            }
            catch (Exception ex) when (OrderMutationFailurePolicy.IsConnectivityFailure(ex))
            {
                if (!mainWindow.hasInvoiceTotalsMetadata)
                {
                    // An exception from this cache read is not caught here and leaves the method,
                    // with the gate still released by finally.
                    OrderTotalsResult? cachedTotals = await mainWindow.api.GetCachedOrderTotalsAsync(orderId, mainWindow.lifetime.Token);
                    if (cachedTotals != null) PaymentInvoiceAuthorityController.ApplyOrderTotalsMetadata(mainWindow, cachedTotals);
                }

                if (!mainWindow.hasInvoiceTotalsMetadata)
                {
                    mainWindow.authoritativeOrderTotal = null;
                    InvoiceMutationsController.RefreshMoneyBindings(mainWindow);
                    mainWindow.FooterRight = "Tax and discount settings could not be confirmed. Payment has not started.";
                    return false;
                }

                // Returns true with the server total cleared, so checkout continues without a
                // server-confirmed total.
                mainWindow.authoritativeOrderTotal = null;
                InvoiceMutationsController.RefreshMoneyBindings(mainWindow);
                mainWindow.FooterRight = "Invoice ready.";
                return true;
            }
            catch (Exception ex)
            {
                // Any other failure clears the total and blocks payment.
                mainWindow.authoritativeOrderTotal = null;
                InvoiceMutationsController.RefreshMoneyBindings(mainWindow);
                FileLogger.Error("The invoice could not be prepared for payment.", ex);
                mainWindow.FooterRight = "The invoice could not be prepared. Payment has not started.";
                return false;
            }
        }
        finally
        {
            mainWindow.invoiceMutationGate.Release();
        }
    }

    internal static IReadOnlyList<InvoiceCloseItemSnapshot> CaptureInvoiceCloseSnapshot(this MainWindow mainWindow, int orderId) =>
        InvoiceCheckoutSnapshotPolicy.Capture(orderId, mainWindow.InvoiceLines, mainWindow.explicitManualInvoiceEdits);

    /// <summary>
    /// True if any line has a pending manual edit, or a positive server item whose key for this
    /// order is in the explicit manual edit set.
    /// </summary>
    internal static bool HasExplicitManualInvoiceState(this MainWindow mainWindow, int orderId) =>
        mainWindow.InvoiceLines.Any(line => line.ManualInvoiceEditPending || line.ServerItemId is > 0 &&
            mainWindow.explicitManualInvoiceEdits.Contains(InvoiceCheckoutSnapshotPolicy.ManualEditKey(orderId, line.ServerItemId.Value)));
    internal static void ForgetExplicitManualInvoiceEdits(this MainWindow mainWindow, int orderId)
    {
        // The trailing colon keeps prefixes exact: for order 12 the prefix is "12:", so a key
        // "123:7" belonging to order 123 is kept.
        mainWindow.explicitManualInvoiceEdits.RemoveWhere(key => key.StartsWith(orderId.ToString(CultureInfo.InvariantCulture) + ":", StringComparison.Ordinal));
        mainWindow.locallyAuthoritativeInvoiceOrders.Remove(orderId);
    }

    /// <summary>
    /// Applies metadata, then the server tax and total, each clamped at zero, so the server total
    /// becomes the authoritative amount.
    /// </summary>
    internal static void ApplyOrderTotals(this MainWindow mainWindow, OrderTotalsResult totals)
    {
        ApplyOrderTotalsMetadata(mainWindow, totals);
        mainWindow.orderTaxAmount = Math.Max(0m, totals.Tax);
        mainWindow.authoritativeOrderTotal = Math.Max(0m, totals.Total);
        InvoiceMutationsController.RefreshMoneyBindings(mainWindow);
        InvoiceMutationsController.RefreshDiscountBindings(mainWindow);
    }

    /// <summary>
    /// Amounts are clamped at zero, the intent type is trimmed and lower-cased, and a blank label
    /// falls back to the coupon code, then to an empty string. Setting hasInvoiceTotalsMetadata
    /// lets the other methods skip cache reads.
    /// </summary>
    internal static void ApplyOrderTotalsMetadata(this MainWindow mainWindow, OrderTotalsResult totals)
    {
        mainWindow.orderDiscountAmount = Math.Max(0m, totals.Discount);
        mainWindow.invoiceTaxRate = Math.Max(0m, totals.TaxRate);
        mainWindow.orderDiscountIntentType = (totals.DiscountIntentType ?? "").Trim().ToLowerInvariant();
        mainWindow.orderDiscountIntentValue = Math.Max(0m, totals.DiscountIntentValue);
        mainWindow.orderFleetTaxExempt = totals.FleetTaxExempt;
        mainWindow.orderDiscountCouponMode = PaymentWorkflowPolicy.NormalizeDiscountTaxMode(totals.DiscountCouponMode);
        mainWindow.orderDiscountCouponCode = totals.CouponCode ?? "";
        mainWindow.orderDiscountLabel = string.IsNullOrWhiteSpace(totals.DiscountLabel) ? totals.CouponCode ?? "" : totals.DiscountLabel;
        mainWindow.hasInvoiceTotalsMetadata = true;
    }

    internal static void RefreshVisibleInvoiceTotalsIfLocallyAuthoritative(this MainWindow mainWindow)
    {
        // Does nothing while a total is already set, so callers clear authoritativeOrderTotal
        // first; also needs a positive active order in the locally authoritative set and loaded
        // metadata.
        if (mainWindow.authoritativeOrderTotal.HasValue || mainWindow.activeOrderId is not > 0 ||
            !mainWindow.locallyAuthoritativeInvoiceOrders.Contains(mainWindow.activeOrderId.Value) || !mainWindow.hasInvoiceTotalsMetadata) return;
        // Discount, tax and total are all recomputed from the visible lines and overwrite the
        // stored values.
        var totals = VisibleInvoiceTotalsPolicy.Calculate(
            mainWindow.InvoiceLines,
            mainWindow.orderDiscountAmount,
            mainWindow.orderDiscountLabel,
            mainWindow.orderDiscountCouponMode,
            mainWindow.orderDiscountIntentType,
            mainWindow.orderDiscountIntentValue,
            mainWindow.invoiceTaxRate,
            mainWindow.orderFleetTaxExempt);
        mainWindow.orderDiscountAmount = totals.Discount;
        mainWindow.orderTaxAmount = totals.Tax;
        mainWindow.authoritativeOrderTotal = totals.Total;
    }

    internal static async Task CloseVisibleInvoiceWithPendingPaymentsAsync(this MainWindow mainWindow, decimal due, decimal totalTendered, decimal change, FleetCheckoutContext? checkoutFleet, OrderStaffAssignment? orderStaff)
    {
        // These amounts are stored before closing, so they remain set even if the close fails.
        mainWindow.lastPaidTotal = due;
        mainWindow.lastTendered = totalTendered;
        mainWindow.lastChange = change;
        int? closedOrderId = mainWindow.activeOrderId;
        PaymentResult? closeResult = null;
        PaymentLineRequest[] completedPayments = [];
        bool localLedgerStageFailed = false;
        if (mainWindow.activeOrderId != null)
        {
            await LoginStartupController.WithBusyAsync(mainWindow, "Closing order", async () =>
            {
                // A fleet account id is attached only to lines whose method type is fleet,
                // compared ignoring case.
                PaymentLineRequest[] payments = mainWindow.PendingPaymentLines.Select(line => new PaymentLineRequest(
                    line.PaymentMethodId, line.PaymentMethod, line.MethodType, line.Amount, line.Reference, line.TerminalId, line.IsOffline,
                    string.Equals(line.MethodType, "fleet", StringComparison.OrdinalIgnoreCase) ? checkoutFleet?.AccountId : null,
                    line.TerminalAttemptId, line.CardBrand, line.AppliedBaseAmount, line.SurchargeAmount, line.TerminalPaymentType)).ToArray();
                completedPayments = payments;

                // With converged payments, every payment must be recorded in the ledger before the
                // close; one failed result aborts the close, and pending lines are cleared only
                // after all are recorded.
                if (mainWindow.api.SupportsConvergedPayments)
                {
                    try
                    {
                        foreach (PaymentResult ledgerResult in await mainWindow.api.RecordCardPaymentsAsync(closedOrderId!.Value, payments, change, totalTendered, mainWindow.lifetime.Token))
                        {
                            if (!ledgerResult.Ok) throw new InvalidOperationException(ledgerResult.Error ?? "Unable to apply completed terminal payment.");
                        }
                        mainWindow.PendingPaymentLines.Clear();
                        InvoiceMutationsController.RefreshMoneyBindings(mainWindow);
                    }
                    catch (Exception ex)
                    {
                        FileLogger.Error("Could not apply completed terminal payment to OrderLedger; close aborted before receipt emission.", ex);
                        mainWindow.FooterRight = "Payment approved, but could not verify the invoice total. No receipt was issued. Retry Complete Payment.";
                        localLedgerStageFailed = true;
                        // Returning from the lambda leaves closeResult null, which sends control
                        // to the failure branch below.
                        return;
                    }
                }

                closeResult = await mainWindow.api.CloseOrderAsync(closedOrderId!.Value, payments, change, totalTendered, orderStaff, mainWindow.lifetime.Token);
            });
            if (closeResult == null || !closeResult.Ok)
            {
                // The footer is captured first because the re-confirmation below may overwrite it;
                // the old message is then placed in front of the retry notice.
                string closeFailureMessage = mainWindow.FooterRight;
                // The invoice is confirmed again only when the ledger stage did not fail, the
                // order id is positive and the client is online.
                if (!localLedgerStageFailed && mainWindow.activeOrderId is > 0 && !mainWindow.api.IsOfflineMode)
                    await mainWindow.ConfirmInvoiceReadyForPaymentAsync(mainWindow.activeOrderId!.Value);
                mainWindow.FooterRight = (string.IsNullOrWhiteSpace(closeFailureMessage) ? "" : closeFailureMessage.Trim() + " ") +
                    "Payment is retained. Retry Complete Payment to close this same invoice; PitPro will not charge the terminal again.";
                ShellPresentationController.RefreshShell(mainWindow, true);
                return;
            }
            mainWindow.lastPaymentResult = closeResult;
            mainWindow.lastPaidTotal = closeResult.Total;
            mainWindow.selectedPrintIdentity = closeResult.Identity;
            if (closedOrderId is > 0) mainWindow.ForgetExplicitManualInvoiceEdits(closedOrderId.Value);
            // These refreshes are started without awaiting, so the payment-complete flow does not
            // wait for them.
            _ = mainWindow.RefreshSyncPendingSummaryAsync();
            _ = mainWindow.RunBackgroundSyncAsync(false);
            _ = mainWindow.RefreshShiftSummaryAsync();
        }
        // With no active order at the start, the close block is skipped but the follow-up below
        // still runs, with closeResult null.
        mainWindow.lastClosedOrderId = closedOrderId;
        // The vehicle id comes from the close identity when present, otherwise from the selected
        // vehicle.
        if (closedOrderId != null) mainWindow.openOrderVehicleDetails.RemoveClosedOrder(closedOrderId.Value, closeResult?.Identity?.VehicleId ?? mainWindow.selectedVehicle?.Id);
        if (mainWindow.lastClosedOrderId is > 0)
        {
            // The email on the close identity is preferred over the one typed on the confirmation
            // screen.
            string receiptEmail = MainWindow.FirstNonBlank(mainWindow.selectedPrintIdentity?.CustomerEmail, mainWindow.ConfirmCustomerEmailText);
            PaidOrderFollowUpController.PrepareReceiptEmailForOrder(mainWindow, mainWindow.lastClosedOrderId.Value, receiptEmail);
        }
        // Drawer, completion screen, email feedback and rewards offer run in this order after the
        // close outcome is known.
        await CashDrawerController.TryOpenCashDrawerAfterPaymentAsync(mainWindow, closedOrderId, closeResult, completedPayments);
        PaidOrderFollowUpController.ShowPaymentComplete(mainWindow, totalTendered, change);
        CashDrawerController.ApplyAutoEmailReceiptFeedback(mainWindow, closeResult);
        await UpdateRewardsPreferencesController.OfferRewardStatementAsync(mainWindow, mainWindow.lastClosedOrderId);
    }
}
