using System.Globalization;

namespace MelreVo;

/// <summary>
/// Decides whether a vehicle summary may open a catalog preview and builds the query-string
/// fragment that describes it.
/// </summary>
public static class VehicleCatalogPreview
{
    public static bool CanOpen(VehicleSummary? vehicle)
    {
        if (vehicle is null) return false;
        // A saved vehicle (positive Id) can always open, and an unsaved one needs a plain-digit
        // year from 1886 to two years past the current UTC year, plus a make and a model that are
        // not blank.
        if (vehicle.Id > 0) return true;
        return int.TryParse(vehicle.Year, NumberStyles.None, CultureInfo.InvariantCulture, out var year)
            && year >= 1886 && year <= DateTime.UtcNow.Year + 2
            && !string.IsNullOrWhiteSpace(vehicle.Make)
            && !string.IsNullOrWhiteSpace(vehicle.Model);
    }

    /// <summary>
    /// A saved requested vehicle only matches the very same instance, while an unsaved one matches
    /// any current vehicle whose preview query is equal, ignoring case.
    /// </summary>
    public static bool MatchesSelection(VehicleSummary requested, VehicleSummary? current)
        => ReferenceEquals(requested, current)
            || (requested.Id <= 0 && current is not null
                && string.Equals(Query(requested), Query(current), StringComparison.OrdinalIgnoreCase));

    /// <summary>
    /// Begins with "&amp;" so it can be appended to an existing query, and every value is trimmed
    /// and escaped, for example make "Land Rover" gives "&amp;make=Land%20Rover".
    /// </summary>
    public static string Query(VehicleSummary vehicle)
        => "&catalog_preview=1&year=" + Uri.EscapeDataString(vehicle.Year.Trim())
           + "&make=" + Uri.EscapeDataString(vehicle.Make.Trim())
           + "&model=" + Uri.EscapeDataString(vehicle.Model.Trim())
           + "&trim=" + Uri.EscapeDataString(vehicle.Trim.Trim())
           + "&engine=" + Uri.EscapeDataString(vehicle.Engine.Trim())
           + "&drive_type=" + Uri.EscapeDataString(vehicle.DriveType.Trim());
}
