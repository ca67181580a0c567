/*
 * Immutable records for a versioned sync protocol: a revision header with generation, heads and
 * bootstrap or repair flags, and a full bootstrap payload that converts into a snapshot.
 */
using System;
using System.Collections.Generic;

namespace MelreVo;

public sealed record NativeSyncRevisionV2(
    int ProtocolVersion,
    string Generation,
    long BusinessHead,
    long LocationHead,
    bool BootstrapRequired,
    bool RepairRequired,
    string BusinessDate = "",
    bool Available = true);

public sealed record NativeSyncBootstrapV2(
    int ProtocolVersion,
    string Generation,
    long BusinessHead,
    long LocationHead,
    IReadOnlyList<CustomerSummary> Customers,
    IReadOnlyList<VehicleSummary> Vehicles,
    IReadOnlyList<OpenOrderSummary> OpenOrders,
    IReadOnlyList<FleetAccountSummary>? FleetAccounts = null,
    IReadOnlyList<FleetVehicleIdentifierSummary>? FleetVehicleIdentifiers = null,
    string FleetVehicleIdentifierLabel = "",
    string BusinessDate = "")
{
    /// <summary>
    /// Null lists become empty arrays and a null label becomes an empty string, so the snapshot
    /// gets no nulls even if deserialization left a non-nullable list null.
    /// </summary>
    public NativeSyncSnapshot ToSnapshot() => new(
        Customers ?? Array.Empty<CustomerSummary>(),
        Vehicles ?? Array.Empty<VehicleSummary>(),
        OpenOrders ?? Array.Empty<OpenOrderSummary>(),
        FleetAccounts ?? Array.Empty<FleetAccountSummary>(),
        FleetVehicleIdentifiers ?? Array.Empty<FleetVehicleIdentifierSummary>(),
        FleetVehicleIdentifierLabel ?? "");
}

/// <summary>
/// Record value equality lets this pair serve as a dictionary or set key.
/// </summary>
public sealed record FleetVehicleIdentifierKey(int FleetAccountId, int VehicleId);
