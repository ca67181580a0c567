/*
 * Wraps the server's payment actions. These list payment methods and terminals, start, poll, look
 * up and cancel a terminal charge, and close an order with one method or with several payment
 * lines. Every call posts or fetches a named action, except that an order with a negative id is
 * closed in the local store instead. Terminal charges are bracketed locally within the current
 * end-of-day scope: StageTerminalPaymentEvidenceAsync must succeed before a charge starts, and
 * ObserveTerminalPaymentEvidenceAsync records each answer against the same request key.
 */
namespace MelreVo;

/// <summary>
/// Payment methods, payment terminals and the close of an order. A terminal charge is staged in
/// the local store first, so an approval whose answer is lost can still be proven.
/// </summary>
public sealed partial class TechApiClient : ITechApiClient
{
    public Task<IReadOnlyList<PaymentMethodSummary>> GetPaymentMethodsAsync(CancellationToken cancellationToken) =>
        GetListAsync<PaymentMethodSummary>("payment_methods", cancellationToken);

    public Task<IReadOnlyList<ValorTerminalSummary>> GetValorTerminalsAsync(CancellationToken cancellationToken) =>
        GetListAsync<ValorTerminalSummary>("valor_terminals", cancellationToken);

    public Task<DejavooOpenBatchResult> GetDejavooOpenBatchAsync(CancellationToken cancellationToken) =>
        FetchUncachedPayloadAsync<DejavooOpenBatchResult>("dejavoo_open_batch", cancellationToken);

    /// <summary>
    /// The clientRequestKey names this charge attempt, so later status lookups and cancels by
    /// request can refer to it. acknowledgedAttemptIds is sent as null when the caller gives none.
    /// </summary>
    public Task<TerminalPaymentResult> StartTerminalPaymentAsync(int orderId, int terminalId, decimal amount, string clientRequestKey, IReadOnlyList<InvoiceCloseItemSnapshot> invoiceSnapshot, CancellationToken cancellationToken, IReadOnlyList<int>? acknowledgedAttemptIds = null) =>
        PostAsync<TerminalPaymentResult>("start_terminal_payment", new
        {
            orderId,
            terminalId,
            amount,
            clientRequestKey,
            invoiceSnapshot,
            acknowledgedAttemptIds
        }, cancellationToken);

    /// <summary>
    /// Polls one known attempt by order and attempt id through the uncached fetch rather than a
    /// cached read.
    /// </summary>
    public Task<TerminalPaymentResult> GetTerminalPaymentStatusAsync(int orderId, int attemptId, CancellationToken cancellationToken) =>
        FetchUncachedPayloadAsync<TerminalPaymentResult>(Action("terminal_payment_status", ("order_id", orderId), ("attempt_id", attemptId)), cancellationToken);

    /// <summary>
    /// Finds a charge by its request key when the attempt id is not known, for example after the
    /// start answer was lost; lookupOnly is passed through unchanged.
    /// </summary>
    public Task<TerminalPaymentResult> GetTerminalPaymentStatusByRequestAsync(int orderId, int terminalId, string clientRequestKey, bool lookupOnly, CancellationToken cancellationToken) =>
        PostAsync<TerminalPaymentResult>("terminal_payment_status_by_request", new { orderId, terminalId, clientRequestKey, lookupOnly }, cancellationToken);

    public Task<TerminalPaymentResult> CancelTerminalPaymentAsync(int orderId, int terminalId, string clientRequestKey, CancellationToken cancellationToken) =>
        PostAsync<TerminalPaymentResult>("cancel_terminal_payment", new { orderId, terminalId, clientRequestKey }, cancellationToken);

    /// <summary>
    /// Closes with a single payment method and reference. Staff is read with null checks, so a null
    /// assignment sends null cashier and pit ids.
    /// </summary>
    public Task<PaymentResult> CloseOrderAsync(int orderId, string paymentMethod, string reference, int? terminalId, OrderStaffAssignment staff, CancellationToken cancellationToken, IReadOnlyList<InvoiceCloseItemSnapshot>? invoiceSnapshot = null) =>
        PostAsync<PaymentResult>("close_order", new
        {
            orderId,
            paymentMethod,
            reference,
            terminalId,
            cashierUserId = staff?.CashierUserId,
            pitUserId = staff?.PitUserId,
            invoiceSnapshot
        }, cancellationToken);

    /// <summary>
    /// A local order is closed in its own saved copy with these payment lines; the replay sends it.
    /// </summary>
    public Task<PaymentResult> CloseOrderAsync(int orderId, IReadOnlyList<PaymentLineRequest> payments, decimal change, decimal totalTendered, OrderStaffAssignment? staff, CancellationToken cancellationToken) =>
        orderId < 0
            ? RequireLocalStore().CloseOfflineOrderAsync(orderId, payments, staff, cancellationToken)
            : PostAsync<PaymentResult>("close_order", new
        {
            orderId,
            payments,
            change,
            totalTendered,
            cashierUserId = staff?.CashierUserId,
            pitUserId = staff?.PitUserId
        }, cancellationToken);

    /// <summary>
    /// Unlike the overloads above, it sends several payment lines plus a reference and an optional
    /// invoice snapshot, with no change or tendered totals. All three shapes post to the same
    /// close_order action.
    /// </summary>
    public Task<PaymentResult> CloseOrderWithPaymentsAsync(int orderId, IReadOnlyList<PaymentLineRequest> payments, string reference, OrderStaffAssignment staff, CancellationToken cancellationToken, IReadOnlyList<InvoiceCloseItemSnapshot>? invoiceSnapshot = null) =>
        PostAsync<PaymentResult>("close_order", new
        {
            orderId,
            reference,
            payments,
            cashierUserId = staff?.CashierUserId,
            pitUserId = staff?.PitUserId,
            invoiceSnapshot
        }, cancellationToken);

    /// <summary>
    /// Without a local store or a signed-in store the request cannot be kept, and the charge must
    /// not start.
    /// </summary>
    public Task StageTerminalPaymentEvidenceAsync(LocalTerminalPaymentEvidence evidence, CancellationToken cancellationToken) =>
        localStore is not null && CurrentEodScopeOrNull() is { } scope
            ? localStore.StageTerminalPaymentEvidenceAsync(scope, evidence, cancellationToken)
            : Task.FromException(new InvalidOperationException("The workstation cannot save the payment request."));

    /// <summary>
    /// Unlike staging, a missing store or scope is not an error here: the answer is simply not
    /// recorded and the task completes.
    /// </summary>
    public Task ObserveTerminalPaymentEvidenceAsync(string requestKey, TerminalPaymentResult result, CancellationToken cancellationToken) =>
        localStore is not null && CurrentEodScopeOrNull() is { } scope
            ? localStore.ObserveTerminalPaymentEvidenceAsync(scope, requestKey, result, cancellationToken)
            : Task.CompletedTask;
}
