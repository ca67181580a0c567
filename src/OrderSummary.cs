namespace MelreVo;

/// <summary>
/// One saved order as order lists, vehicle history and the fleet ledger show it. Amounts default
/// to 0, ids and the odometer to null, text to "" and the receipt email fields to "not sent". A
/// committed recall (a corrected invoice) is carried as its session id, revision, balance change
/// and reason.
/// </summary>
public sealed record OrderSummary
{
    public int Id { get; init; }
    public string OrderNumber { get; init; } = "";
    public string InvoiceNumber { get; init; } = "";
    public string Date { get; init; } = "";
    public string OpenedAt { get; init; } = "";
    public string ClosedAt { get; init; } = "";
    public string VoidedAt { get; init; } = "";
    public string Status { get; init; } = "";
    public string PaymentStatus { get; init; } = "";
    public string PaymentMethod { get; init; } = "";
    public string PaymentReference { get; init; } = "";
    public decimal Total { get; init; }
    public decimal AmountPaid { get; init; }
    public decimal BalanceDue { get; init; }
    public decimal RefundedTotal { get; init; }
    public bool FleetPaid { get; init; }
    public string Customer { get; init; } = "";
    public int? VehicleId { get; init; }
    public string Vehicle { get; init; } = "";
    public string VehicleYear { get; init; } = "";
    public string VehicleMake { get; init; } = "";
    public string VehicleModel { get; init; } = "";
    public string Plate { get; init; } = "";
    public string Vin { get; init; } = "";
    public int? Odometer { get; init; }
    public string CashierName { get; init; } = "";
    public string PitName { get; init; } = "";
    public string ReceiptNotes { get; init; } = "";
    public string PrivateComments { get; init; } = "";
    public int PhotoCount { get; init; }
    public IReadOnlyList<OrderRecommendationResult>? Recommendations { get; init; }
    public string? ReceiptEmailSentAt { get; init; }
    public string? ReceiptEmailSentTo { get; init; }
    public int ReceiptEmailSentCount { get; init; }
    public long RecallSessionId { get; init; }
    public int RecallRevision { get; init; }
    public decimal RecallBalanceDelta { get; init; }
    public string RecallReason { get; init; } = "";

    /// <summary>
    /// An email counts as sent when the count is positive or a sent time is recorded.
    /// </summary>
    public bool HasReceiptEmail => ReceiptEmailSentCount > 0 || !string.IsNullOrWhiteSpace(ReceiptEmailSentAt);

    /// <summary>
    /// A recall counts as committed once it has a session.
    /// </summary>
    public bool HasCommittedRecall => RecallSessionId > 0;

    /// <summary>
    /// The original total plus the committed recall's balance change, that is the corrected
    /// invoice's total; without a committed recall, the total.
    /// </summary>
    public decimal EffectiveTotal => HasCommittedRecall ? Total + RecallBalanceDelta : Total;
}
