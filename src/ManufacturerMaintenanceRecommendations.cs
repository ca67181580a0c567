using System.Collections.Generic;
using System.Text.Json;

namespace MelreVo;

/// <summary>
/// Positional record with value equality; IntervalMiles and IntervalMonths stay null when no
/// interval of that kind applies, and FrequencyCode defaults empty.
/// </summary>
public sealed record ManufacturerMaintenanceRecommendation(
    string Service,
    string Action,
    string Interval,
    string Qualifier,
    bool SevereService,
    string Source,
    string ItemCode,
    string ActionCode,
    int? IntervalMiles = null,
    int? IntervalMonths = null,
    string FrequencyCode = "");

/// <summary>
/// Data is a JsonElement, so it stays valid only while its owning JsonDocument is undisposed.
/// </summary>
public sealed record VehicleServiceSnapshotSection(
    string Action,
    JsonElement Data);

public sealed record VehicleServiceSnapshotResult(
    int VehicleId,
    string GeneratedAt,
    IReadOnlyList<VehicleServiceSnapshotSection> Sections);
