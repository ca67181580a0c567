namespace MelreVo;

public static class CustomerVehicleFilter
{
    /// <summary>
    /// Matches the query against the vehicle's identifying fields, token by
    /// token and case-insensitively, then by letters and digits only.
    /// </summary>
    public static bool Matches(VehicleSummary vehicle, string query)
    {
        var text = (query ?? "").Trim();
        // An empty or blank query matches every vehicle.
        if (text.Length == 0)
        {
            return true;
        }

        var searchable = string.Join(" ",
            vehicle.PlateState,
            vehicle.Plate,
            vehicle.Vin,
            vehicle.Year,
            vehicle.Make,
            vehicle.Model,
            vehicle.Trim,
            vehicle.Engine,
            vehicle.DisplayName,
            vehicle.VehicleIdentifierLabel,
            vehicle.VehicleIdentifierValue);
        // Every space-separated token must appear somewhere in the joined fields, in any order;
        // "2018 civic" matches a 2018 Honda Civic.
        var tokenMatch = text.Split(' ', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
            .All(token => searchable.Contains(token, StringComparison.OrdinalIgnoreCase));
        if (tokenMatch)
        {
            return true;
        }

        // License plates are often entered without separators. Compare only
        // letters/digits, ignoring spaces, hyphens, and punctuation.
        var compactQuery = Compact(text);
        // "ab-12 3" and "AB123" both compact to "AB123"; a query of only punctuation compacts to
        // empty and matches nothing here.
        return compactQuery.Length > 0 && Compact(searchable).Contains(compactQuery, StringComparison.Ordinal);
    }

    private static string Compact(string value)
        => new(value.Where(char.IsLetterOrDigit).Select(char.ToUpperInvariant).ToArray());
}
