/*
 * Defines the exceptions and result records for local adjustments and recalls. There are three
 * internal exceptions, each an InvalidOperationException carrying only a message: one for a
 * rejected item operation, one for a rejected discount operation and one for a rejected invoice
 * snapshot. In each proof-result record, Confirmed says whether proof was found, and the optional
 * Result or Proof defaults to null.
 */
namespace MelreVo;

internal sealed class ItemOperationRejectedException : InvalidOperationException
{
    public ItemOperationRejectedException(string message) : base(message)
    {
    }
}

internal sealed class DiscountOperationRejectedException : InvalidOperationException
{
    public DiscountOperationRejectedException(string message) : base(message)
    {
    }
}

internal sealed class InvoiceSnapshotRejectedException : InvalidOperationException
{
    public InvoiceSnapshotRejectedException(string message) : base(message)
    {
    }
}

public sealed record LocalAdjustmentProofResult(bool Confirmed, AdjustmentResult? Result = null);

/// <summary>
/// Amount and both recall deltas are nullable, and OccurredUtc is kept as a string, not a parsed
/// timestamp.
/// </summary>
public sealed record LocalRecallProof(
    long SessionId,
    string RequestKey,
    int ActorUserId,
    int SettlementId,
    int SourceOrderId,
    string Direction,
    decimal? Amount,
    decimal? RecallSalesDelta,
    decimal? RecallTaxDelta,
    string OccurredUtc,
    IReadOnlyList<AdjustmentAllocation> Allocations);

public sealed record LocalRecallProofResult(bool Confirmed, LocalRecallProof? Proof = null);
