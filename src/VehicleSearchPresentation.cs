/*
 * Merges two sets of vehicle summaries into one deduplicated, ordered list, and tells whether two
 * summaries are the same result. Both depend on one key: the result's source, then its positive
 * Id, or else its VIN, or else its plate, plate state and display name.
 */
namespace MelreVo;

public static class VehicleSearchPresentation
{
    /// <summary>
    /// When keys collide, the last item in the group wins, so a completed result replaces a saved
    /// one. Results not flagged by IsCarfaxSearchResult sort first, then by name, then by Id.
    /// </summary>
    public static IReadOnlyList<VehicleSummary> Merge(IEnumerable<VehicleSummary> savedResults, IEnumerable<VehicleSummary> completedResults) =>
        savedResults.Concat(completedResults)
            .GroupBy(ResultKey, StringComparer.OrdinalIgnoreCase)
            .Select(group => group.Last())
            .OrderBy(vehicle => vehicle.IsCarfaxSearchResult ? 1 : 0)
            .ThenBy(vehicle => vehicle.DisplayName, StringComparer.OrdinalIgnoreCase)
            .ThenBy(vehicle => vehicle.Id)
            .ToArray();

    public static bool SameResult(VehicleSummary left, VehicleSummary right) =>
        string.Equals(ResultKey(left), ResultKey(right), StringComparison.OrdinalIgnoreCase);

    private static string ResultKey(VehicleSummary vehicle)
    {
        var source = vehicle.IsCarfaxSearchResult ? "carfax" : "syvidex";
        // An Id of zero or less falls through to the VIN or plate identity.
        if (vehicle.Id > 0)
        {
            return $"{source}:id:{vehicle.Id.ToString(System.Globalization.CultureInfo.InvariantCulture)}";
        }

        // Example: no VIN, plate " ab1 ", state "CA", null name gives "ab1|CA|", since Join turns
        // null into empty text. Keys compare case-insensitively.
        var identity = string.IsNullOrWhiteSpace(vehicle.Vin)
            ? string.Join("|", [vehicle.Plate?.Trim(), vehicle.PlateState?.Trim(), vehicle.DisplayName?.Trim()])
            : vehicle.Vin.Trim();
        return $"{source}:identity:{identity}";
    }
}
