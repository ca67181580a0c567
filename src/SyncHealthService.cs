/*
 * Immutable records holding one sync conflict per entity, with its retry count and timestamps, and
 * the attempted, synced and failed counts of a replay.
 */
namespace MelreVo;

public sealed record SyncConflict(
    long Id,
    string EntityType,
    string EntityKey,
    string ConflictCode,
    string Message,
    string PayloadSummary,
    int RetryCount,
    DateTimeOffset CreatedUtc,
    DateTimeOffset UpdatedUtc);

public sealed record SyncReplayResult(
    int Attempted,
    int Synced,
    int Failed,
    string Message);
