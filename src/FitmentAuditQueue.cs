/*
 * Immutable records describing a fitment audit event (user, station, vehicle, order, displayed
 * items and oil data), a pending entry pairing an event id with that snapshot, and the counts
 * returned by an upload.
 */
using Microsoft.Data.Sqlite;
using System.Collections.Generic;

namespace MelreVo;

/// <summary>
/// Record equality compares the two list members by reference, so snapshots with equal list
/// contents but different list instances are not equal.
/// </summary>
public sealed record FitmentAuditSnapshot(
    string EventId,
    string ObservedAtUtc,
    string BusinessDate,
    string MachineName,
    string StationName,
    int UserId,
    string UserName,
    int VehicleId,
    int? OrderId,
    string OrderNumber,
    string Year,
    string Make,
    string Model,
    string Trim,
    string Engine,
    string Vin,
    string Plate,
    string PlateState,
    string CategoryCode,
    IReadOnlyList<FitmentAuditDisplayedItem> DisplayedItems,
    IReadOnlyList<string> DisplayedViscosities,
    decimal? OilCapacityQuarts,
    decimal? OilCapacityWithoutFilterQuarts,
    decimal? OilFilterAllowanceQuarts,
    bool? OilCapacityIncludesFilter,
    string CatalogVersion
);

/// <summary>
/// Nothing here requires EventId to match Snapshot.EventId.
/// </summary>
public sealed record PendingFitmentAudit(string EventId, FitmentAuditSnapshot Snapshot);
/// <summary>
/// Message defaults to an empty string when the caller omits it.
/// </summary>
public sealed record FitmentAuditUploadResult(
    bool Ok,
    IReadOnlyList<string> AcceptedEventIds,
    int Accepted,
    int Duplicate,
    string Message = ""
);
