/*
 * Decides whether oil data already loaded can serve the selected vehicle again without a new
 * fetch.
 */
namespace MelreVo;

/// <summary>
/// The reusable oil-vehicle context represents exactly one selected vehicle.
/// </summary>
public static class VehicleOilSpecContextPolicy
{
    public static bool CanReuse(
        int selectedVehicleId,
        int loadedVehicleId,
        int loadingVehicleId,
        bool isFetching,
        decimal capacityQuarts,
        int matchedViscosityCount)
    {
        // Reuse needs a positive selection that matches the loaded id, no load or fetch in
        // progress, a positive capacity and at least one viscosity match.
        return selectedVehicleId > 0 &&
               loadedVehicleId == selectedVehicleId &&
               loadingVehicleId == 0 &&
               !isFetching &&
               capacityQuarts > 0m &&
               matchedViscosityCount > 0;
    }
}
