namespace MelreVo;

/// <summary>
/// A refund, void, pay in/out or recall settlement kept in the local end-of-day ledger. A pending
/// entry has a "pending_" kind and ServerId 0 until the server confirms it. ItemId defaults to
/// null for whole-order entries; the recall fields stay at null and zero outside recalls.
/// </summary>
public sealed record LocalEodAdjustment(
    string Kind,
    int ServerId,
    int OrderId,
    decimal Amount,
    decimal TaxAmount,
    decimal CashAmount,
    IReadOnlyList<AdjustmentAllocation> Allocations,
    string Note,
    DateTimeOffset OccurredUtc,
    string LocalKey,
    string Category,
    string Reference,
    int ActorUserId,
    int? ItemId = null)
{
    public OrderRecallSession? RecallSession { get; init; }
    public decimal RecallSalesDelta { get; init; }
    public decimal RecallTaxDelta { get; init; }
}

/// <summary>
/// A closed integrated-terminal sale staged for the local end-of-day report until the server's
/// invoice confirms it. ProofInvoiceSnapshot is null when no invoice snapshot was captured.
/// </summary>
public sealed record LocalEodTerminalIntent(
    OfflineOrderShadowRequest Invoice,
    decimal VisibleTotal,
    IReadOnlyList<InvoiceCloseItemSnapshot>? ProofInvoiceSnapshot,
    IReadOnlyList<PaymentLineRequest> Payments,
    OrderStaffAssignment Staff);
