/*
 * Thin wrapper that forwards discount, void, refund, bulk-action, close and terminal-payment calls
 * to the API client and supplies a shared cancellation token. The client comes from a factory on
 * every call, so a replaced client is picked up without rebuilding the coordinator. The terminal
 * start and status calls take a caller-supplied wait token instead, so a payment wait can be
 * cancelled on its own; terminal cancel uses the shared token.
 */
using System.Threading;

namespace MelreVo;

public sealed class OrderFinancialCoordinator
{
    /// <summary>
    /// Invoked on each call and never stored.
    /// </summary>
    private readonly Func<ITechApiClient> api;
    /// <summary>
    /// Passed to every call except the three terminal start and status calls.
    /// </summary>
    private readonly CancellationToken cancellationToken;

    public OrderFinancialCoordinator(Func<ITechApiClient> api, CancellationToken cancellationToken)
    {
        this.api = api;
        this.cancellationToken = cancellationToken;
    }

    public Task<OrderCreateResult> ApplyDiscountAsync(int orderId, decimal amount, decimal percent, string couponCode, string label, string reason) =>
        api().ApplyDiscountAsync(orderId, amount, percent, couponCode, label, reason, cancellationToken);

    public Task<OrderCreateResult> RemoveDiscountAsync(int orderId) =>
        api().RemoveDiscountAsync(orderId, cancellationToken);

    /// <summary>
    /// Each void gets a fresh request key: wpf-void- followed by a GUID in N format, which is 32
    /// hex digits with no dashes. Calling this method again therefore sends a different key.
    /// </summary>
    public Task<AdjustmentResult> VoidAsync(int orderId, string managerPin, string reason) =>
        api().VoidOrderAsync(orderId, managerPin, reason, $"wpf-void-{Guid.NewGuid():N}", cancellationToken);

    /// <summary>
    /// Keyed the same way as void; a null itemId and the amount are passed through without checks
    /// here.
    /// </summary>
    public Task<AdjustmentResult> RefundAsync(int orderId, int? itemId, decimal amount, string managerPin, string reason) =>
        api().RefundOrderAsync(orderId, itemId, amount, managerPin, reason, $"wpf-refund-{Guid.NewGuid():N}", cancellationToken);

    public Task<OrderCreateResult> ApplyInvoiceBulkActionAsync(int orderId, string action) =>
        api().ApplyInvoiceBulkActionAsync(orderId, action, cancellationToken);

    /// <summary>
    /// Single-tender close; CloseOrderWithPaymentsAsync below is the form that takes several
    /// payment lines.
    /// </summary>
    public Task<PaymentResult> CloseOrderAsync(
        int orderId,
        string paymentMethod,
        string reference,
        int? terminalId,
        OrderStaffAssignment staff,
        IReadOnlyList<InvoiceCloseItemSnapshot>? invoiceSnapshot = null) =>
        api().CloseOrderAsync(orderId, paymentMethod, reference, terminalId, staff, cancellationToken, invoiceSnapshot);

    public Task<PaymentResult> CloseOrderWithPaymentsAsync(
        int orderId,
        IReadOnlyList<PaymentLineRequest> payments,
        string reference,
        OrderStaffAssignment staff,
        IReadOnlyList<InvoiceCloseItemSnapshot>? invoiceSnapshot = null) =>
        api().CloseOrderWithPaymentsAsync(orderId, payments, reference, staff, cancellationToken, invoiceSnapshot);

    /// <summary>
    /// Unlike void and refund, the request key comes from the caller, so the same key can later be
    /// passed to GetTerminalPaymentStatusByRequestAsync or CancelTerminalPaymentAsync for this
    /// attempt.
    /// </summary>
    public Task<TerminalPaymentResult> StartTerminalPaymentAsync(int orderId, int terminalId, decimal amount, string requestKey, IReadOnlyList<InvoiceCloseItemSnapshot> invoiceSnapshot, CancellationToken waitToken) =>
        api().StartTerminalPaymentAsync(orderId, terminalId, amount, requestKey, invoiceSnapshot, waitToken);

    public Task<TerminalPaymentResult> GetTerminalPaymentStatusAsync(int orderId, int attemptId, CancellationToken waitToken) =>
        api().GetTerminalPaymentStatusAsync(orderId, attemptId, waitToken);

    public Task<TerminalPaymentResult> GetTerminalPaymentStatusByRequestAsync(int orderId, int terminalId, string requestKey, bool lookupOnly, CancellationToken waitToken) =>
        api().GetTerminalPaymentStatusByRequestAsync(orderId, terminalId, requestKey, lookupOnly, waitToken);

    public Task<TerminalPaymentResult> CancelTerminalPaymentAsync(int orderId, int terminalId, string requestKey) =>
        api().CancelTerminalPaymentAsync(orderId, terminalId, requestKey, cancellationToken);
}
