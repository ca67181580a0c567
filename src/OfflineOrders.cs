/*
 * Declares immutable records for offline order drafts, shift retry state, local shift entries and
 * card terminal payment evidence, plus an exception for a confirmed card approval missing from
 * visible payments. The types hold data only, and the one computed value is the next sale ordinal,
 * derived from the projection ordinal.
 */
using System.Net.Http;
using System.Net.Http.Json;

namespace MelreVo;

public sealed record OfflineVehicleOrderDraft(int LocalVehicleId, VehicleSummary Vehicle);

public sealed record LocalShiftRetryReservation(
    string State,
    int Attempts,
    DateTimeOffset? NextAttemptUtc = null);

/// <summary>
/// ServerProjectionOrdinal starts at 0 and moves on by one each time the server acknowledges the
/// open shift; NextSaleServerOrdinal is the ordinal that acknowledgement records.
/// </summary>
public sealed record LocalStoreShiftEntry(
    string LocalKey,
    StoreShiftStatus Status,
    int OpenActorId,
    int? CloseActorId,
    long? OriginServerShiftId,
    DateTimeOffset OpenedUtc,
    DateTimeOffset? ClosedUtc,
    int Revision = 1)
{
    public int ServerProjectionOrdinal { get; init; }
    /// <summary>
    /// Computed on every read rather than stored, so it always follows ServerProjectionOrdinal: an
    /// entry at ordinal 0 gives 1, and after one acknowledgement, at ordinal 1, gives 2.
    /// </summary>
    public int NextSaleServerOrdinal => ServerProjectionOrdinal + 1;
}

public sealed record LocalTerminalPaymentEvidence(
    int OrderId,
    int TerminalId,
    string RequestKey,
    decimal RequestedAmount,
    decimal VisibleTotal,
    OfflineOrderShadowRequest Invoice,
    IReadOnlyList<InvoiceCloseItemSnapshot> InvoiceSnapshot,
    IReadOnlyList<PaymentLineRequest> EarlierPayments,
    OrderStaffAssignment Staff,
    DateTimeOffset StartedUtc,
    TerminalPaymentResult? Observation = null);

/// <summary>
/// The constructor takes no arguments, so every instance carries the same fixed message.
/// </summary>
public sealed class UnresolvedTerminalEvidenceException()
    : InvalidOperationException(
        "A confirmed card approval is missing from this invoice's visible payments. Review that payment before charging again.");
