namespace MelreVo;

/// <summary>
/// The preferred oil filters shown on the invoice for the selected vehicle.
/// </summary>
public static class PreferredOilFilterPresentation
{
    /// <summary>
    /// Only filters verified for the vehicle are recommended: primary brands first, then those in
    /// stock, one per part number.
    /// </summary>
    public static IReadOnlyList<ProductSummary> Select(IReadOnlyList<ProductSummary> filters) =>
        filters.Where(filter => filter.FitmentVerified)
            .OrderByDescending(filter => filter.PrimaryBrand)
            .ThenByDescending(filter => filter.InStock)
            .ThenBy(filter => filter.Brand, StringComparer.OrdinalIgnoreCase)
            .DistinctBy(filter => PartKey(filter), StringComparer.OrdinalIgnoreCase)
            .ToArray();

    public static string Label(IReadOnlyList<ProductSummary> filters) =>
        filters.Count == 1 ? "OIL FILTER" : "OIL FILTERS";

    /// <summary>
    /// Brand and part number of each filter, e.g. "FRAM PH7317 / WIX 51348"; a filter without a
    /// part number shows its name.
    /// </summary>
    public static string Title(IReadOnlyList<ProductSummary> filters) =>
        string.Join(" / ", filters
            .Select(filter => string.IsNullOrWhiteSpace(filter.PartNumber)
                ? filter.Name.Trim()
                : string.Join(" ", new[] { filter.Brand, filter.PartNumber }.Where(value => !string.IsNullOrWhiteSpace(value)).Select(value => value.Trim())))
            .Where(text => text.Length > 0));

    private static string PartKey(ProductSummary filter) =>
        string.IsNullOrWhiteSpace(filter.PartNumber) ? "id:" + filter.Id : (filter.Brand + "|" + filter.PartNumber).Trim();
}
