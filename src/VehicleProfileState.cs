/*
 * Merges locally saved vehicle details into vehicle records. RestoreMissingSavedFields fills a
 * blank plate state or drive type on each authoritative vehicle from the last local record sharing
 * its positive Id. The Apply overloads overwrite descriptive fields on one vehicle, or on each
 * vehicle in a snapshot, whose Id equals the saved record's.
 */
namespace MelreVo;

public static class VehicleProfileState
{
    public static IReadOnlyList<VehicleSummary> RestoreMissingSavedFields(
        IReadOnlyList<VehicleSummary> authoritative,
        IReadOnlyList<VehicleSummary> locallySaved)
    {
        // Ids of zero or below are ignored, and for duplicate Ids the record appearing last in the
        // local list wins.
        var localById = locallySaved
            .Where(vehicle => vehicle.Id > 0)
            .GroupBy(vehicle => vehicle.Id)
            .ToDictionary(group => group.Key, group => group.Last());

        if (localById.Count == 0)
        {
            // Hands back the same list instance rather than a copy.
            return authoritative;
        }

        return authoritative
            .Select(vehicle => vehicle.Id > 0 && localById.TryGetValue(vehicle.Id, out var local)
                ? vehicle with
                {
                    PlateState = MatchingPlateState(vehicle, local),
                    DriveType = FirstNonBlank(vehicle.DriveType, local.DriveType)
                }
                : vehicle)
            .ToArray();
    }

    private static string MatchingPlateState(VehicleSummary authoritative, VehicleSummary local)
    {
        if (!string.IsNullOrWhiteSpace(authoritative.PlateState))
        {
            return authoritative.PlateState;
        }

        // Local plate state is used only when both plates match after trimming, ignoring case, so
        // " abc1 " matches "ABC1"; otherwise the blank authoritative value stays.
        return !string.IsNullOrWhiteSpace(authoritative.Plate) &&
               string.Equals(authoritative.Plate.Trim(), local.Plate?.Trim(), StringComparison.OrdinalIgnoreCase) &&
               !string.IsNullOrWhiteSpace(local.PlateState)
            ? local.PlateState.Trim()
            : authoritative.PlateState;
    }

    /// <summary>
    /// The fallback, trimmed, replaces the first value only when that value is blank and the
    /// fallback is not.
    /// </summary>
    private static string FirstNonBlank(string authoritative, string fallback)
        => !string.IsNullOrWhiteSpace(authoritative) || string.IsNullOrWhiteSpace(fallback) ? authoritative : fallback.Trim();

    public static VehicleSummary Apply(VehicleSummary vehicle, VehicleSummary saved)
    {
        if (vehicle.Id != saved.Id)
        {
            return vehicle;
        }

        // Id, Plate and PlateState keep the vehicle's own values.
        return vehicle with
        {
            DisplayName = saved.DisplayName,
            Vin = saved.Vin,
            Year = saved.Year,
            Make = saved.Make,
            Model = saved.Model,
            Trim = saved.Trim,
            Engine = saved.Engine,
            DriveType = saved.DriveType,
            RequiresProfileCompletion = saved.RequiresProfileCompletion,
            ProfileResolutionStatus = saved.ProfileResolutionStatus
        };
    }

    public static NativeSyncSnapshot Apply(NativeSyncSnapshot snapshot, VehicleSummary saved)
    {
        // Vehicles with a different Id pass through unchanged into a new array.
        return snapshot with
        {
            Vehicles = snapshot.Vehicles.Select(vehicle => Apply(vehicle, saved)).ToArray()
        };
    }
}
