/*
 * Immutable record that bundles the customer, vehicle and open order lists for sync; the fleet
 * lists may be null, and the label defaults to empty.
 */
namespace MelreVo;

public sealed record NativeSyncSnapshot(
    IReadOnlyList<CustomerSummary> Customers,
    IReadOnlyList<VehicleSummary> Vehicles,
    IReadOnlyList<OpenOrderSummary> OpenOrders,
    IReadOnlyList<FleetAccountSummary>? FleetAccounts = null,
    IReadOnlyList<FleetVehicleIdentifierSummary>? FleetVehicleIdentifiers = null,
    string FleetVehicleIdentifierLabel = "");
