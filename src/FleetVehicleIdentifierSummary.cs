/*
 * Immutable record pairing a fleet account and a vehicle with one identifier value.
 */
namespace MelreVo;

public sealed record FleetVehicleIdentifierSummary(
    int FleetAccountId,
    int VehicleId,
    string Value);
