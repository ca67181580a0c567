namespace MelreVo;

/// <summary>
/// Filters the loaded recommendation rows by display label and sorts them by
/// label, then by item key.
/// </summary>
public static class RecommendationSelectionPresentation
{
    public static IReadOnlyList<RecommendationSelectionRow> FilterAndSort(IEnumerable<RecommendationSelectionRow>? rows, string? filterText)
    {
        var query = (filterText ?? "").Trim();
        return (rows ?? Array.Empty<RecommendationSelectionRow>())
            .Where(row => query.Length == 0 || row.ItemLabel.Contains(query, StringComparison.CurrentCultureIgnoreCase))
            .OrderBy(row => row.ItemLabel, StringComparer.CurrentCultureIgnoreCase)
            .ThenBy(row => row.ItemKey, StringComparer.OrdinalIgnoreCase)
            .ToArray();
    }
}
