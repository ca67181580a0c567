/*
 * Immutable report record listing visits; VehicleId defaults to 0 when omitted.
 */
namespace MelreVo;

public sealed record VehicleHistoryReportResult(
    string Vehicle,
    string Plate,
    string Vin,
    string GeneratedAt,
    IReadOnlyList<VehicleHistoryReportVisit> Visits,
    int VehicleId = 0);
