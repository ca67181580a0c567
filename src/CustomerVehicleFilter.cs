/*
 * Decides whether a vehicle matches a free-text search. A blank query matches every vehicle.
 * Otherwise each space-separated word must appear somewhere in the vehicle's fields, or the query
 * with punctuation removed must appear in the fields with punctuation removed.
 */
using System.Linq;

namespace MelreVo;

public static class CustomerVehicleFilter
{
    public static bool Matches(VehicleSummary vehicle, string? query)
    {
        var trimmed = (query ?? "").Trim();
        if (trimmed.Length == 0)
        {
            return true;
        }

        var searchable = string.Join(' ', [
            vehicle.PlateState, vehicle.Plate, vehicle.Vin, vehicle.Year, vehicle.Make,
            vehicle.Model, vehicle.Trim, vehicle.Engine, vehicle.DisplayName,
            vehicle.VehicleIdentifierLabel, vehicle.VehicleIdentifierValue
        ]);
        // Every token must appear, in any order and ignoring case, in the single joined string, so
        // one token can span two adjacent fields.
        var ordinaryTokensMatch = trimmed.Split(' ', StringSplitOptions.RemoveEmptyEntries
                | StringSplitOptions.TrimEntries)
            .All(token => searchable.Contains(token, StringComparison.OrdinalIgnoreCase));
        if (ordinaryTokensMatch)
        {
            return true;
        }

        // This fallback lets "ab-12" match plate "AB 12". Both sides become "AB12". A query of
        // only punctuation compacts to empty and matches nothing.
        var compactQuery = Compact(trimmed);
        return compactQuery.Length > 0
            && Compact(searchable).Contains(compactQuery, StringComparison.Ordinal);
    }

    private static string Compact(string value)
    {
        return new string([.. value.Where(char.IsLetterOrDigit).Select(char.ToUpperInvariant)]);
    }
}
