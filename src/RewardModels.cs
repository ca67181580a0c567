/*
 * Immutable records describing a customer's reward progress and the result of applying a reward to
 * an order.
 */
namespace MelreVo;

public sealed record RewardStatus(
    int CustomerId,
    bool Enrolled,
    long EnrollmentId,
    RewardProgramSummary? Program,
    int Visits,
    int RequiredVisits,
    int RemainingVisits,
    int Percent,
    bool Earned,
    string Summary,
    bool RewardApplied,
    bool CanApply,
    string ApplyMessage,
    IReadOnlyList<RewardProgramSummary> Programs,
    bool ShouldOfferPrint = false,
    int OrderId = 0,
    string OrderNumber = "",
    int AvailableRewards = 0,
    int ProgressVisits = 0);

/// <summary>
/// Carries a nested RewardStatus, so one result returns both the order total and the reward state;
/// InvoiceNumber defaults to empty.
/// </summary>
public sealed record RewardApplyResult(
    int OrderId,
    string OrderNumber,
    decimal Total,
    string Message,
    RewardStatus RewardStatus,
    string InvoiceNumber = "");
