/*
 * Immutable records for operational sync: per-entity counts with newest UpdatedAt and Id,
 * server-versus-local comparison with a readiness flag, a run summary, and a checkpoint.
 */
namespace MelreVo;

public sealed record OperationalSyncManifestEntity(
    string Entity,
    long Count,
    string MaxUpdatedAt,
    long MaxId);

public sealed record OperationalSyncManifest(
    IReadOnlyList<OperationalSyncManifestEntity> Entities,
    string GeneratedAt);

public sealed record OperationalSyncValidation(
    string Entity,
    long ServerCount,
    long LocalCount,
    string ServerUpdatedAt,
    long ServerId,
    string LocalUpdatedAt,
    long LocalId,
    bool IsReady,
    DateTimeOffset VerifiedUtc);

public sealed record OperationalSyncResult(
    int Entities,
    int Records,
    string Message);

/// <summary>
/// As a record, two checkpoints are equal only when both UpdatedAt and Id match.
/// </summary>
public sealed record OperationalSyncCheckpoint(
    string UpdatedAt,
    long Id);
