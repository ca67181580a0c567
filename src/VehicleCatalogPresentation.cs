namespace MelreVo;

/// <summary>
/// Framework-independent presentation rules for cached vehicle catalog options.
/// Keeping these rules outside WPF makes their public behavior verifiable and
/// ensures that action buttons, card rendering, and keyboard handlers do not
/// drift into separate definitions of what a screen or filter means.
/// </summary>
public static class VehicleCatalogPresentation
{
    /// <summary>
    /// Returns true for the manual vehicle filter screens. These screens own
    /// manual-filter controls and are not the age-only Vehicle screen.
    /// </summary>
    public static bool IsManualVehicleFilterScreen(string screen) =>
        screen is "manual-vehicle-make"
            or "manual-vehicle-model"
            or "manual-vehicle-year"
            or "manual-vehicle-engine";

    /// <summary>
    /// Applies the staff's full filter—including every typed character—to cached
    /// catalog options. Returning an immutable presentation snapshot means the
    /// caller rebuilds controls without holding a live collection view open in a
    /// WPF control handler.
    /// </summary>
    public static IReadOnlyList<VehicleCatalogOption> FilterVehicleCatalog(
        IEnumerable<VehicleCatalogOption> options,
        string filter)
    {
        // The source is enumerated once; an empty filter returns that whole snapshot unchanged.
        var snapshot = options.ToArray();
        var needle = (filter ?? "").Trim();
        if (needle.Length == 0) return snapshot;

        return snapshot.Where((option) =>
        {
            // Fields are joined with single spaces, so a filter can match across a field boundary,
            // e.g. the end of Title plus the start of Subtitle.
            var searchable = string.Join(
                " ",
                [option.Title, option.Subtitle, option.Meta]);
            // Case-insensitive substring match on the trimmed filter; inner spaces are kept as
            // typed.
            return searchable.Contains(needle, StringComparison.OrdinalIgnoreCase);
        }).ToArray();
    }
}
