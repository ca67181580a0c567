/*
 * Declares two records for version-2 sync: one stores a sync position (generation, business and
 * location heads, flags, business date), and one carries a batch of changes with the next heads
 * and optional upsert and delete lists.
 */
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Serialization;
using Microsoft.Data.Sqlite;
using SQLitePCL;

namespace MelreVo;

/// <summary>
/// Positional record with value equality, so two states with equal fields compare equal.
/// </summary>
public sealed record NativeSyncV2State(
    int ProtocolVersion,
    string Generation,
    long BusinessHead,
    long LocationHead,
    bool BootstrapCompleted,
    bool RepairRequired,
    string BusinessDate,
    DateTimeOffset UpdatedUtc);

/// <summary>
/// Every entity list defaults to null, so a delta built without one carries null rather than an
/// empty list; deleted fleet vehicle identifiers use FleetVehicleIdentifierKey instead of a long
/// id.
/// </summary>
public sealed record NativeSyncDeltaV2(
    int ProtocolVersion,
    string Generation,
    long NextBusinessHead,
    long NextLocationHead,
    bool HasMore,
    bool RepairRequired,
    string BusinessDate = "",
    IReadOnlyList<CustomerSummary>? CustomersUpsert = null,
    IReadOnlyList<long>? CustomerIdsDeleted = null,
    IReadOnlyList<VehicleSummary>? VehiclesUpsert = null,
    IReadOnlyList<long>? VehicleIdsDeleted = null,
    IReadOnlyList<OpenOrderSummary>? OpenOrdersUpsert = null,
    IReadOnlyList<long>? OpenOrderIdsDeleted = null,
    IReadOnlyList<FleetAccountSummary>? FleetAccountsUpsert = null,
    IReadOnlyList<long>? FleetAccountIdsDeleted = null,
    IReadOnlyList<FleetVehicleIdentifierSummary>? FleetVehicleIdentifiersUpsert = null,
    IReadOnlyList<FleetVehicleIdentifierKey>? FleetVehicleIdentifiersDeleted = null,
    string FleetVehicleIdentifierLabel = "");
