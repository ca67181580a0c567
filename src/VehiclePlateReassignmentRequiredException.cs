namespace MelreVo;

/// <summary>
/// The plate asked for is assigned to other vehicles of this business; saving needs the user to
/// confirm moving it. ConflictingVehicleIds may be empty when the server named no vehicle, and
/// VehicleDescription says which vehicle holds the plate now.
/// </summary>
public sealed class VehiclePlateReassignmentRequiredException : InvalidOperationException
{
    public VehiclePlateReassignmentRequiredException(string message, IReadOnlyList<int> conflictingVehicleIds, string vehicleDescription)
        : base(message)
    {
        ConflictingVehicleIds = conflictingVehicleIds;
        VehicleDescription = vehicleDescription;
    }

    public IReadOnlyList<int> ConflictingVehicleIds { get; }

    public string VehicleDescription { get; }
}
