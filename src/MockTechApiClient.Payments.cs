/*
 * Runs the checkout, void, refund, cash drawer and order recall calls of the client against orders
 * held in memory. A sale is closed only when its payments cover the order total, and voids and
 * refunds then work on the closed order. A recall is a session that moves from draft to authorized
 * to committed, or to cancelled. It changes only the order's running balance difference and never
 * its closed lines. Manager approval everywhere is a PIN matched against the owner and admin users
 * in staffPins, and the ids for sessions, items, cash movements and adjustments all come from
 * NextId.
 */
namespace MelreVo;

/// <summary>
/// Checkout, adjustments, order recall and cash movements of the in-process back office. Card
/// terminals are out of its reach: it lists none, so a sale is tendered in cash, check, manual card
/// or fleet billing. Receipt email is not sent from here either.
/// </summary>
public sealed partial class MockTechApiClient : ITechApiClient
{
    /// <summary>
    /// Recall sessions by session id. Each change stores a new record built with a with expression
    /// in place of the old one, so a session read earlier keeps its old status and version.
    /// </summary>
    private readonly Dictionary<long, OrderRecallSession> recallSessions = [];

    /// <summary>
    /// Copies each request's amount, base, surcharge and card brand into a result, collected once
    /// into an array.
    /// </summary>
    private static IReadOnlyList<PaymentLineResult> PaymentResults(IEnumerable<PaymentLineRequest> payments) =>
        payments.Select(payment => new PaymentLineResult
        {
            Amount = payment.Amount,
            BaseAmount = payment.BaseAmount,
            SurchargeAmount = payment.SurchargeAmount,
            CardBrand = payment.CardBrand
        }).ToArray();

    /// <summary>
    /// The POS PINs set through the workforce screen, by user.
    /// </summary>
    private readonly Dictionary<int, string> staffPins = [];

    /// <summary>
    /// The owner or admin of the workforce list whose POS PIN this is; until one has a PIN set, no
    /// manager can approve.
    /// </summary>
    private WorkforceUserSummary? ManagerWithPin(string? pin) =>
        GetOwnerWorkforceAsync(CancellationToken.None).Result.FirstOrDefault(user =>
            (user.IsMainOwner || string.Equals(user.Role, "Admin", StringComparison.OrdinalIgnoreCase))
            && staffPins.TryGetValue(user.UserId, out var saved) && saved == pin);

    /// <summary>
    /// Every void, refund, recall authorization and recall settlement checks the PIN through here,
    /// so all of them accept the same owner and admin PINs.
    /// </summary>
    private bool IsManagerPin(string? pin) => ManagerWithPin(pin) is not null;

    /// <summary>
    /// Only the pin is checked; the first owner or admin whose saved PIN matches is named as the
    /// approver.
    /// </summary>
    public Task<ManagerPinVerificationResult> VerifyManagerPinAsync(string pin, string purpose, CancellationToken cancellationToken, string drawerReasonCode = "", string drawerReasonNote = "") =>
        Task.FromResult(ManagerWithPin(pin) is { } manager
            ? new ManagerPinVerificationResult(true, "Manager approved.", manager.UserId, manager.Name)
            : new ManagerPinVerificationResult(false, "The manager PIN is not correct."));

    /// <summary>
    /// The store's payment methods are the program's own default set.
    /// </summary>
    public Task<IReadOnlyList<PaymentMethodSummary>> GetPaymentMethodsAsync(CancellationToken cancellationToken) =>
        Task.FromResult(PaymentSetupCoordinator.DefaultPaymentMethods());

    /// <summary>
    /// No terminals are listed, so the checkout has no card terminal to offer.
    /// </summary>
    public Task<IReadOnlyList<ValorTerminalSummary>> GetValorTerminalsAsync(CancellationToken cancellationToken) =>
        Task.FromResult<IReadOnlyList<ValorTerminalSummary>>([]);

    /// <summary>
    /// The open batch is always empty and stamped with the current time.
    /// </summary>
    public Task<DejavooOpenBatchResult> GetDejavooOpenBatchAsync(CancellationToken cancellationToken) =>
        Task.FromResult(new DejavooOpenBatchResult(Now(), []));

    /// <summary>
    /// Returns a faulted task instead of throwing, so the error reaches the caller when the task is
    /// awaited rather than at the call.
    /// </summary>
    private static Task<TerminalPaymentResult> NoTerminal() =>
        Task.FromException<TerminalPaymentResult>(new InvalidOperationException("No card terminal is connected to the isolated test back office."));

    public Task<TerminalPaymentResult> StartTerminalPaymentAsync(int orderId, int terminalId, decimal amount, string clientRequestKey, IReadOnlyList<InvoiceCloseItemSnapshot> invoiceSnapshot, CancellationToken cancellationToken, IReadOnlyList<int>? acknowledgedAttemptIds = null) =>
        NoTerminal();

    public Task<TerminalPaymentResult> GetTerminalPaymentStatusAsync(int orderId, int attemptId, CancellationToken cancellationToken) =>
        NoTerminal();

    public Task<TerminalPaymentResult> GetTerminalPaymentStatusByRequestAsync(int orderId, int terminalId, string clientRequestKey, bool lookupOnly, CancellationToken cancellationToken) =>
        NoTerminal();

    public Task<TerminalPaymentResult> CancelTerminalPaymentAsync(int orderId, int terminalId, string clientRequestKey, CancellationToken cancellationToken) =>
        NoTerminal();

    /// <summary>
    /// Always reports failure and echoes the address, or an empty string when it is null.
    /// </summary>
    public Task<ReceiptEmailResult> EmailReceiptAsync(int orderId, string email, CancellationToken cancellationToken) =>
        Task.FromResult(new ReceiptEmailResult(false, "The isolated test back office sends no email.", email ?? ""));

    /// <summary>
    /// The visible invoice as the cashier last saw it replaces the saved quantities, prices and
    /// tax flags of its lines.
    /// </summary>
    private static void ApplySnapshot(MockOrder order, IReadOnlyList<InvoiceCloseItemSnapshot>? invoiceSnapshot)
    {
        // A null snapshot changes nothing, and lines the snapshot leaves out keep their saved
        // values.
        foreach (var item in invoiceSnapshot ?? [])
        {
            // Lines are matched by ServerItemId; if two lines share an id, only the first is
            // replaced.
            var old = order.Lines.FirstOrDefault(line => line.ServerItemId == item.ItemId);
            if (old is null)
            {
                // A snapshot item with no matching line is ignored rather than added.
                continue;
            }

            var line = CopyLine(old, item.Quantity, item.BaseQuarts, item.BasePrice, item.ExtraQuartPrice);
            // Price and tax flag are set after the copy, so the snapshot's values win over
            // whatever the copied line carried.
            line.UnitPrice = item.Price;
            line.Taxable = item.Taxable;
            ReplaceLine(order, old, line);
        }
    }

    /// <summary>
    /// Brings the order in line with the cashier's invoice and returns the totals to charge,
    /// without closing the order.
    /// </summary>
    public Task<OrderTotalsResult> PrepareInvoiceForPaymentAsync(int orderId, IReadOnlyList<InvoiceCloseItemSnapshot> invoiceSnapshot, CancellationToken cancellationToken)
    {
        var order = EditableOrder(orderId);
        ApplySnapshot(order, invoiceSnapshot);
        return Task.FromResult(Totals(order));
    }

    /// <summary>
    /// Closes the order when the payments cover its total. Fleet billing is charged to the fleet
    /// account's balance. The invoice number is given at the close.
    /// </summary>
    private PaymentResult Close(int orderId, IReadOnlyList<PaymentLineRequest> payments, string reference, OrderStaffAssignment? staff, IReadOnlyList<InvoiceCloseItemSnapshot>? invoiceSnapshot)
    {
        // The snapshot is applied before the coverage check, so its line changes stay on the order
        // even when the payments fall short and the order remains open.
        var order = EditableOrder(orderId);
        ApplySnapshot(order, invoiceSnapshot);
        var total = Totals(order).Total;
        // Overpayment is allowed: with a total of 50, payments of 30 and 25 (55) close the order,
        // and both amounts are stored as given.
        var paid = payments.Sum(payment => payment.Amount);
        if (paid < total)
        {
            var message = $"The payments ({paid:C}) do not cover the order total ({total:C}).";
            return new PaymentResult(false, message, total, Error: message);
        }

        // Nothing below runs on a failed check, so the status, invoice number and payments change
        // only together.
        order.Status = "closed";
        order.ClosedAt = DateTime.Now;
        // Pre-increment, so each close takes the next number after the last one handed out,
        // written without culture formatting.
        order.InvoiceNumber = (++lastInvoiceNumber).ToString(System.Globalization.CultureInfo.InvariantCulture);
        order.Payments.AddRange(payments);
        order.PaymentReference = reference ?? "";
        order.CashierName = staff?.CashierName ?? "";
        order.PitName = staff?.PitName ?? "";
        // Each fleet payment is charged to its own account, but the order records only the first
        // fleet account, because ??= leaves an account already set in place.
        foreach (var fleetPayment in payments.Where(payment => payment.FleetAccountId is not null))
        {
            order.FleetAccountId ??= fleetPayment.FleetAccountId;
            AddFleetTransaction(fleetPayment.FleetAccountId!.Value, order, "charge", fleetPayment.Amount, fleetPayment.PaymentMethod, order.PaymentReference);
        }

        return new PaymentResult(
            true,
            "Order closed.",
            total,
            PaymentMethodText(order),
            order.PaymentReference,
            Payments: PaymentResults(payments),
            CashierName: order.CashierName,
            PitName: order.PitName,
            Identity: Identity(order),
            ClosedAtUtc: DateTimeOffset.UtcNow);
    }

    /// <summary>
    /// Looks the name up case-insensitively among the default methods; an unknown name falls back
    /// to itself trimmed and lowercased, so " Cheque " gives "cheque" and null gives an empty
    /// string.
    /// </summary>
    private static string MethodTypeOf(string paymentMethod) =>
        PaymentSetupCoordinator.DefaultPaymentMethods()
            .FirstOrDefault(method => string.Equals(method.Name, paymentMethod, StringComparison.OrdinalIgnoreCase))?.MethodType
            ?? (paymentMethod ?? "").Trim().ToLowerInvariant();

    /// <summary>
    /// The whole total is paid with the one method named.
    /// </summary>
    public Task<PaymentResult> CloseOrderAsync(int orderId, string paymentMethod, string reference, int? terminalId, OrderStaffAssignment staff, CancellationToken cancellationToken, IReadOnlyList<InvoiceCloseItemSnapshot>? invoiceSnapshot = null)
    {
        // The snapshot is applied here so the single payment covers the revised total; Close is
        // then given null so it is not applied twice.
        var order = EditableOrder(orderId);
        ApplySnapshot(order, invoiceSnapshot);
        var payment = new PaymentLineRequest(null, paymentMethod, MethodTypeOf(paymentMethod), Totals(order).Total, reference ?? "", terminalId);
        return Task.FromResult(Close(orderId, [payment], reference ?? "", staff, null));
    }

    /// <summary>
    /// The reference becomes the non-blank payment references joined with commas; no invoice
    /// snapshot is applied on this path.
    /// </summary>
    public Task<PaymentResult> CloseOrderAsync(int orderId, IReadOnlyList<PaymentLineRequest> payments, decimal change, decimal totalTendered, OrderStaffAssignment? staff, CancellationToken cancellationToken) =>
        Task.FromResult(Close(orderId, payments, string.Join(", ", payments.Select(payment => payment.Reference).Where(text => !string.IsNullOrWhiteSpace(text))), staff, null));

    public Task<PaymentResult> CloseOrderWithPaymentsAsync(int orderId, IReadOnlyList<PaymentLineRequest> payments, string reference, OrderStaffAssignment staff, CancellationToken cancellationToken, IReadOnlyList<InvoiceCloseItemSnapshot>? invoiceSnapshot = null) =>
        Task.FromResult(Close(orderId, payments, reference, staff, invoiceSnapshot));

    /// <summary>
    /// A missing, open or already voided order is rejected, so an order can be voided only once and
    /// cannot be refunded after a void.
    /// </summary>
    private MockOrder ClosedOrder(int orderId) =>
        FindOrder(orderId) is { Status: "closed" } order
            ? order
            : throw new InvalidOperationException("Only a closed order can be adjusted.");

    /// <summary>
    /// Counts every payment whose method type is cash, ignoring case, including cash collected by a
    /// recall; earlier refunds are not taken off here.
    /// </summary>
    private static decimal CashPaid(MockOrder order) =>
        order.Payments.Where(payment => string.Equals(payment.MethodType, "cash", StringComparison.OrdinalIgnoreCase)).Sum(payment => payment.Amount);

    public Task<AdjustmentResult> VoidOrderAsync(int orderId, string managerPin, string reason, string clientRequestKey, CancellationToken cancellationToken)
    {
        // The order's state is checked before the PIN, so an order that is not closed fails with
        // the order message whatever PIN is given.
        var order = ClosedOrder(orderId);
        if (!IsManagerPin(managerPin))
        {
            throw new InvalidOperationException("The manager PIN is not correct.");
        }

        // Totals are read before the status changes, so the result reports the sale as it stood
        // when closed.
        var totals = Totals(order);
        order.Status = "void";
        order.VoidedAt = DateTime.Now;
        // The amount reported is what is left of the sale: with a total of 100, a recall
        // difference of +20 and 30 already refunded, the void reports 90.
        return Task.FromResult(new AdjustmentResult(
            true,
            "Order voided.",
            totals.Total + order.RecallBalanceDelta - order.RefundedTotal,
            "void",
            order.Number,
            totals.Tax,
            PaymentMethodText(order),
            PaymentMethodText(order),
            order.PaymentReference,
            Math.Max(0m, CashPaid(order) - order.RefundedTotal),
            (reason ?? "").Trim(),
            Now(),
            NextId()));
    }

    /// <summary>
    /// The refund is capped at what is left of the order; tax is returned in the order's own
    /// proportion of tax to total. A line named by itemId records its refunded share.
    /// </summary>
    public Task<AdjustmentResult> RefundOrderAsync(int orderId, int? itemId, decimal amount, string managerPin, string reason, string clientRequestKey, CancellationToken cancellationToken)
    {
        var order = ClosedOrder(orderId);
        if (!IsManagerPin(managerPin))
        {
            throw new InvalidOperationException("The manager PIN is not correct.");
        }

        var totals = Totals(order);
        // The refund is capped at total plus recall difference less earlier refunds: on a 100
        // order with 80 refunded, asking for 50 refunds 20.
        var refund = Math.Min(amount, totals.Total + order.RecallBalanceDelta - order.RefundedTotal);
        // A zero or negative request, or an order with nothing left, fails here before any line or
        // total changes.
        if (refund <= 0m)
        {
            throw new InvalidOperationException("Nothing is left to refund on this order.");
        }

        if (itemId is { } lineId)
        {
            // The line keeps its quantity and only adds this refund to its refunded amount; the
            // refund is still capped by the order and not by the line.
            var old = FindLine(order, lineId);
            ReplaceLine(order, old, CopyLine(old, old.Quantity, refundedAmount: old.RefundedAmount + refund));
        }

        order.RefundedTotal += refund;
        // Cash goes back first: refunding 30 on an order with 20 paid in cash sends 20 to the
        // drawer and reports the method as Cash.
        var cashDrawerAmount = Math.Min(refund, CashPaid(order));
        return Task.FromResult(new AdjustmentResult(
            true,
            "Refund recorded.",
            refund,
            "refund",
            order.Number,
            totals.Total > 0m ? decimal.Round(refund * totals.Tax / totals.Total, 2, MidpointRounding.AwayFromZero) : 0m,
            PaymentMethodText(order),
            cashDrawerAmount > 0m ? "Cash" : PaymentMethodText(order),
            order.PaymentReference,
            cashDrawerAmount,
            (reason ?? "").Trim(),
            Now(),
            NextId()));
    }

    /// <summary>
    /// The drawer's pay-ins and pay-outs, as the reports read them.
    /// </summary>
    private readonly List<(int Id, DateTime At, string Type, decimal Amount, string Notes)> cashMovements = [];

    /// <summary>
    /// Rejected amounts are not stored and consume no id.
    /// </summary>
    public Task<CashResult> RecordCashAsync(string type, decimal amount, string category, string reference, string notes, CancellationToken cancellationToken)
    {
        if (amount <= 0m)
        {
            return Task.FromResult(new CashResult(false, "Enter an amount above zero."));
        }

        var id = NextId();
        // Any type other than pay_out, in any case, is stored as pay_in.
        cashMovements.Add((id, DateTime.Now, string.Equals(type, "pay_out", StringComparison.OrdinalIgnoreCase) ? "pay_out" : "pay_in", amount, FirstText(notes, category)));
        // The reference is the movement's id prefixed with cash-, so it is unique as long as
        // NextId is.
        return Task.FromResult(new CashResult(true, string.Equals(type, "pay_out", StringComparison.OrdinalIgnoreCase) ? "Pay out recorded." : "Pay in recorded.", id, "cash-" + id));
    }

    /// <summary>
    /// A recall compares the revised lines, totalled by the invoice policy, with the order as it
    /// was closed (after any earlier recall); the difference is collected or refunded.
    /// </summary>
    private OrderRecallSession Recall(MockOrder order, long sessionId, int version, string status, string reason, IReadOnlyList<OrderRecallItem> items, string message)
    {
        // Only name, category, quantity, price and tax flag of each recall item enter the revised
        // totals.
        var lines = items.Select(item => new InvoiceLine
        {
            Name = item.Name,
            Category = item.Category,
            Quantity = item.Quantity,
            UnitPrice = item.UnitPrice,
            Taxable = item.Taxable
        }).ToArray();
        // The revised lines are priced with the order's own discount settings and the store tax
        // rate, and without tax when the order's fleet account profile is tax exempt.
        var revised = VisibleInvoiceTotalsPolicy.Calculate(lines, 0m, order.DiscountLabel, DiscountCouponMode, order.DiscountIntentType, order.DiscountIntentValue, StoreTaxRate, FleetAccountOf(order.FleetAccountId)?.Profile?.TaxExempt == true);
        // Includes earlier committed differences: a 100 sale recalled up to 120 gives a baseline
        // of 120 for the next recall, so an unchanged second recall has delta 0.
        var original = Totals(order).Total + order.RecallBalanceDelta;
        var delta = revised.Total - original;
        var session = new OrderRecallSession(
            sessionId,
            order.Id,
            order.Number,
            status,
            version,
            original,
            order.Payments.Sum(payment => payment.Amount) - order.RefundedTotal,
            revised.Subtotal,
            revised.Tax,
            revised.Total,
            delta,
            delta > 0m ? "collect" : delta < 0m ? "refund" : "none",
            reason,
            items,
            message);
        // Overwrites any earlier record of the same session, so the stored session always reflects
        // the latest items.
        recallSessions[sessionId] = session;
        return session;
    }

    private OrderRecallSession FindRecall(long sessionId) =>
        recallSessions.TryGetValue(sessionId, out var session)
            ? session
            : throw new InvalidOperationException("The order recall was not found.");

    /// <summary>
    /// Settling a recall records its difference on the order, which keeps its closed lines.
    /// </summary>
    private OrderRecallSession CommitRecall(long sessionId, string managerPin, string settlementDirection, string message)
    {
        var session = FindRecall(sessionId);
        // The status and direction check comes first: a draft, a cancelled or an already committed
        // session fails here, as does settling a collect recall as a refund.
        if (session.Status != "authorized" || session.SettlementDirection != settlementDirection)
        {
            throw new InvalidOperationException("This order recall is not authorized for that settlement.");
        }

        if (!IsManagerPin(managerPin))
        {
            throw new InvalidOperationException("The manager PIN is not correct.");
        }

        // The order's lines are left untouched; only the running difference grows, which is what
        // later totals, refunds and recalls add to the closed total.
        var order = FindOrder(session.SourceOrderId);
        order.RecallSessionId = session.SessionId;
        order.RecallRevision++;
        order.RecallBalanceDelta += session.BalanceDelta;
        order.RecallReason = session.Reason;
        // Once committed, the session can no longer be committed, updated, authorized or
        // cancelled.
        return recallSessions[sessionId] = session with { Status = "committed", Message = message };
    }

    public Task<OrderRecallSession> StartOrderRecallAsync(int orderId, CancellationToken cancellationToken)
    {
        // Only closed orders can be recalled, and a recall read elsewhere is not checked for here,
        // so two sessions can start on the same order.
        var order = ClosedOrder(orderId);
        // An order recalled before starts from the lines of its last settled recall, so that with
        // no change there is no difference.
        var items = order.RecallSessionId > 0
            ? FindRecall(order.RecallSessionId).Items.Select(item => item with { Id = NextId() }).ToArray()
            : order.Lines.Select((line, index) => new OrderRecallItem(
            NextId(),
            line.ServerItemId,
            index + 1,
            line.Name,
            line.ReceiptLabel,
            line.Category,
            line.Quantity,
            line.UnitPrice,
            line.Taxable,
            line.LineTotal)).ToArray();
        // Every new session starts at version 1 as a draft with no reason.
        return Task.FromResult(Recall(order, NextId(), 1, "draft", "", items, "Order recall started."));
    }

    public Task<OrderRecallSession> UpdateOrderRecallAsync(long sessionId, int version, IReadOnlyList<OrderRecallItem> items, CancellationToken cancellationToken)
    {
        var session = FindRecall(sessionId);
        // A version check guards against lost edits: the caller must send the version it read, and
        // only drafts can still be changed; the saved session then has version + 1.
        if (session.Version != version || session.Status != "draft")
        {
            throw new InvalidOperationException("The order recall was changed elsewhere. Reload it and try again.");
        }

        // The reason already given is kept, and totals and delta are worked out again against the
        // order as it stands now.
        return Task.FromResult(Recall(FindOrder(session.SourceOrderId), sessionId, version + 1, "draft", session.Reason, items, "Order recall updated."));
    }

    public Task<OrderRecallSession> GetOrderRecallAsync(long sessionId, CancellationToken cancellationToken) =>
        Task.FromResult(FindRecall(sessionId));

    public Task<OrderRecallSession> AuthorizeOrderRecallAsync(long sessionId, string managerPin, string reason, CancellationToken cancellationToken)
    {
        var session = FindRecall(sessionId);
        // An authorized session can be authorized again, which replaces its reason; a committed or
        // cancelled one cannot.
        if (session.Status is not ("draft" or "authorized"))
        {
            throw new InvalidOperationException("This order recall is no longer open.");
        }

        if (!IsManagerPin(managerPin))
        {
            throw new InvalidOperationException("The manager PIN is not correct.");
        }

        return Task.FromResult(recallSessions[sessionId] = session with { Status = "authorized", Reason = (reason ?? "").Trim(), Message = "Order recall authorized." });
    }

    /// <summary>
    /// The collected amount is recorded as one more payment of the order.
    /// </summary>
    public Task<OrderRecallSession> CollectOrderRecallAsync(long sessionId, decimal amount, int? paymentMethodId, string paymentMethod, string methodType, string reference, string managerPin, string clientRequestKey, CancellationToken cancellationToken)
    {
        var session = FindRecall(sessionId);
        // Paying more than the difference is accepted, but only the difference is recorded as a
        // payment.
        if (amount < session.BalanceDelta)
        {
            throw new InvalidOperationException("The amount collected does not cover the recall difference.");
        }

        // The payment is added after the commit succeeds, so a wrong PIN or a session not
        // authorized for collection adds no payment.
        var committed = CommitRecall(sessionId, managerPin, "collect", "Order recall difference collected.");
        FindOrder(session.SourceOrderId).Payments.Add(new PaymentLineRequest(paymentMethodId, paymentMethod, methodType, session.BalanceDelta, reference ?? ""));
        return Task.FromResult(committed);
    }

    public Task<OrderRecallSession> RefundOrderRecallAsync(long sessionId, string managerPin, string clientRequestKey, CancellationToken cancellationToken) =>
        Task.FromResult(CommitRecall(sessionId, managerPin, "refund", "Order recall difference returned."));

    /// <summary>
    /// A recall with no difference is authorized and saved in one step.
    /// </summary>
    public async Task<OrderRecallSession> CommitZeroBalanceOrderRecallAsync(long sessionId, string managerPin, string reason, CancellationToken cancellationToken)
    {
        // If the difference is not zero, authorization still succeeds but the commit below throws,
        // leaving the session authorized.
        await AuthorizeOrderRecallAsync(sessionId, managerPin, reason, cancellationToken);
        return CommitRecall(sessionId, managerPin, "none", "Order recall saved.");
    }

    public Task<OrderRecallCancelResult> CancelOrderRecallAsync(long sessionId, CancellationToken cancellationToken)
    {
        var session = FindRecall(sessionId);
        // Any session that is not committed can be cancelled, including one already cancelled; a
        // cancelled session then fails every update, authorization and commit.
        if (session.Status == "committed")
        {
            return Task.FromResult(new OrderRecallCancelResult(sessionId, session.Status, "A settled order recall cannot be cancelled."));
        }

        recallSessions[sessionId] = session with { Status = "cancelled", Message = "Order recall cancelled." };
        return Task.FromResult(new OrderRecallCancelResult(sessionId, "cancelled", "Order recall cancelled."));
    }
}
