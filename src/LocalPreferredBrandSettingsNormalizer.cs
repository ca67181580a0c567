namespace MelreVo;

public static class LocalPreferredBrandSettingsNormalizer
{
    /// <summary>
    /// Brands keep the first of each code (trimmed, ignoring case) and need a code and a name. The
    /// selection keeps only codes of listed brands, each once and in the server's order, up to the
    /// location's limit (no limit when it is zero or less), and each brand's Selected flag follows
    /// the kept selection.
    /// </summary>
    public static PreferredBrandSettings Normalize(PreferredBrandSettings settings)
    {
        var brands = (settings.Brands ?? [])
            .Where(brand => !string.IsNullOrWhiteSpace(brand.Code) && !string.IsNullOrWhiteSpace(brand.Name))
            .Select(brand => brand with { Code = brand.Code.Trim(), Name = brand.Name.Trim() })
            .DistinctBy(brand => brand.Code, StringComparer.OrdinalIgnoreCase)
            .ToArray();
        var known = brands.ToDictionary(brand => brand.Code, brand => brand.Code, StringComparer.OrdinalIgnoreCase);
        var selected = (settings.SelectedCodes ?? [])
            .Select(code => (code ?? "").Trim())
            .Where(known.ContainsKey)
            .Select(code => known[code])
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .Take(settings.MaxSelections > 0 ? settings.MaxSelections : int.MaxValue)
            .ToArray();
        var selectedSet = selected.ToHashSet(StringComparer.OrdinalIgnoreCase);
        return settings with
        {
            LocationName = (settings.LocationName ?? "").Trim(),
            SelectedCodes = selected,
            Brands = brands.Select(brand => brand with { Selected = selectedSet.Contains(brand.Code) }).ToArray()
        };
    }
}
