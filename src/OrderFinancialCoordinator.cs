/*
 * Forwards discount, void, refund, bulk-action, close and terminal-payment calls to the API
 * client, adding a cancellation token. The client factory is invoked on every call, so each
 * request uses whatever client it returns at that moment. Most calls use the token given at
 * construction; terminal start and status calls take a caller-supplied wait token instead.
 */
namespace MelreVo;

public sealed class OrderFinancialCoordinator(Func<ITechApiClient> api, CancellationToken cancellationToken)
{
    public Task<OrderCreateResult> ApplyDiscountAsync(int orderId, decimal amount, decimal percent, string? couponCode, string? label, string? reason)
        => api().ApplyDiscountAsync(orderId, amount, percent, couponCode, label, reason, cancellationToken);

    public Task<OrderCreateResult> RemoveDiscountAsync(int orderId) => api().RemoveDiscountAsync(orderId, cancellationToken);

    public Task<AdjustmentResult> VoidAsync(int orderId, string managerPin, string? reason)
        => api().VoidOrderAsync(orderId, managerPin, reason, $"wpf-void-{Guid.NewGuid():N}", cancellationToken);

    public Task<AdjustmentResult> RefundAsync(int orderId, int? itemId, decimal amount, string managerPin, string reason)
        => api().RefundOrderAsync(orderId, itemId, amount, managerPin, reason, $"wpf-refund-{Guid.NewGuid():N}", cancellationToken);

    public Task<OrderCreateResult> ApplyInvoiceBulkActionAsync(int orderId, string action)
        => api().ApplyInvoiceBulkActionAsync(orderId, action, cancellationToken);

    public Task<PaymentResult> CloseOrderAsync(int orderId, string paymentMethod, string? reference, int? terminalId, OrderStaffAssignment staff, IReadOnlyList<InvoiceCloseItemSnapshot>? invoiceSnapshot = null)
        => api().CloseOrderAsync(orderId, paymentMethod, reference, terminalId, staff, cancellationToken, invoiceSnapshot);

    public Task<PaymentResult> CloseOrderWithPaymentsAsync(
        int orderId,
        IReadOnlyList<PaymentLineRequest> payments,
        string? reference,
        OrderStaffAssignment staff,
        IReadOnlyList<InvoiceCloseItemSnapshot>? invoiceSnapshot = null)
        => api().CloseOrderWithPaymentsAsync(orderId, payments, reference, staff, cancellationToken, invoiceSnapshot);

    /// <summary>
    /// Here the caller supplies the request key, so the same key can later be passed to the
    /// status-by-request and cancel calls.
    /// </summary>
    public Task<TerminalPaymentResult> StartTerminalPaymentAsync(int orderId, int terminalId, decimal amount, string requestKey, IReadOnlyList<InvoiceCloseItemSnapshot> invoiceSnapshot, CancellationToken waitToken, IReadOnlyList<int>? acknowledgedAttemptIds = null)
        => api().StartTerminalPaymentAsync(orderId, terminalId, amount, requestKey, invoiceSnapshot, waitToken, acknowledgedAttemptIds);

    public Task<TerminalPaymentResult> GetTerminalPaymentStatusAsync(int orderId, int attemptId, CancellationToken waitToken)
        => api().GetTerminalPaymentStatusAsync(orderId, attemptId, waitToken);

    public Task<TerminalPaymentResult> GetTerminalPaymentStatusByRequestAsync(int orderId, int terminalId, string requestKey, bool lookupOnly, CancellationToken waitToken)
        => api().GetTerminalPaymentStatusByRequestAsync(orderId, terminalId, requestKey, lookupOnly, waitToken);

    /// <summary>
    /// Cancellation uses the coordinator's token, not a wait token, so it is not stopped by
    /// abandoning a status wait.
    /// </summary>
    public Task<TerminalPaymentResult> CancelTerminalPaymentAsync(int orderId, int terminalId, string requestKey)
        => api().CancelTerminalPaymentAsync(orderId, terminalId, requestKey, cancellationToken);
}
