/*
 * Immutable records hold local runtime data: outbox commands with retry state, order totals per
 * payment method, and cash movement lines.
 */
namespace MelreVo;

/// <summary>
/// Record equality compares every field, so two copies that differ only in RetryCount or UpdatedUtc
/// are unequal.
/// </summary>
public sealed record LocalOutboxCommand(long Id, string IdempotencyKey, string CommandType, string AggregateType, string AggregateId, string PayloadJson, string Status, int RetryCount, string LastError, DateTimeOffset CreatedUtc, DateTimeOffset UpdatedUtc);
public sealed record PaymentMethodTotal(string Method, string MethodType, int Orders, decimal Total);
public sealed record CashMovementSummary(string Time, string Type, decimal Amount, string Note);
