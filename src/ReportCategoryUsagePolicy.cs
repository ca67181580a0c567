using System.Globalization;

namespace MelreVo;

/// <summary>
/// The category rows of the usage report: one code per kind of item, so server rows and this
/// workstation's unsent sales merge, with the label, unit and order the report shows them in.
/// </summary>
public static class ReportCategoryUsagePolicy
{
    public const string EngineOil = "engine_oil";
    public const string Other = "other";

    private static readonly Dictionary<string, string> CategoryAliases = new(StringComparer.Ordinal)
    {
        ["oil"] = EngineOil,
        ["oil_change"] = EngineOil,
        ["oil_extra"] = EngineOil,
        ["engine_oil"] = EngineOil,
        ["customer_provided_oil"] = EngineOil,
        ["filter_product"] = "oil_filter",
        ["oil_filter"] = "oil_filter",
        ["customer_provided_filter"] = "oil_filter",
        ["air_filter"] = "engine_air_filter",
        ["engine_filter"] = "engine_air_filter",
        ["engine_air_filter"] = "engine_air_filter",
        ["cabin_filter"] = "cabin_air_filter",
        ["cabin_air_filter"] = "cabin_air_filter",
        ["wipers"] = "wiper_blade",
        ["wiper_blades"] = "wiper_blade",
        ["wiper_blade"] = "wiper_blade"
    };

    /// <summary>
    /// Known categories by report position; everything else follows in label order, "other" last.
    /// </summary>
    private static readonly string[] RankedCodes = [EngineOil, "oil_filter", "engine_air_filter", "cabin_air_filter", "wiper_blade"];

    private static readonly Dictionary<string, string> Labels = new(StringComparer.Ordinal)
    {
        [EngineOil] = "Oil Used",
        ["oil_filter"] = "Oil Filters",
        ["engine_air_filter"] = "Air Filters",
        ["cabin_air_filter"] = "Cabin Air Filters",
        ["wiper_blade"] = "Wiper Blades",
        [Other] = "Other Items"
    };

    /// <summary>
    /// The category decides when it is given, with its aliases merged ("oil_change" and "oil_extra"
    /// are engine oil, "air_filter" the engine air filter). A blank category is read from the item
    /// name or report label: oil lines, then cabin, air and oil filters, then wipers. Nothing
    /// recognizable gives "other".
    /// </summary>
    public static string NormalizeCode(string? category, string? nameOrLabel)
    {
        var code = string.Join('_', (category ?? "").Trim().ToLowerInvariant()
            .Split([' ', '-', '_'], StringSplitOptions.RemoveEmptyEntries));
        if (code.Length > 0)
        {
            return CategoryAliases.TryGetValue(code, out var alias) ? alias : code;
        }

        var text = (nameOrLabel ?? "").Trim().ToLowerInvariant();
        if (text.Length == 0)
        {
            return Other;
        }

        if (text.Contains("cabin", StringComparison.Ordinal))
        {
            return "cabin_air_filter";
        }

        if (text.Contains("air filter", StringComparison.Ordinal))
        {
            return "engine_air_filter";
        }

        if (text.Contains("oil filter", StringComparison.Ordinal))
        {
            return "oil_filter";
        }

        if (text.Contains("wiper", StringComparison.Ordinal))
        {
            return "wiper_blade";
        }

        return text.Contains("engine oil", StringComparison.Ordinal)
            || text.Contains("oil change", StringComparison.Ordinal)
            || text.Contains("extra oil", StringComparison.Ordinal)
            || text.Contains("oil used", StringComparison.Ordinal)
                ? EngineOil
                : Other;
    }

    /// <summary>
    /// Known codes have their report label; another code reads as its words in title case
    /// ("transmission_filter" gives "Transmission Filter").
    /// </summary>
    public static string Label(string? code)
    {
        var key = (code ?? "").Trim();
        if (Labels.TryGetValue(key, out var label))
        {
            return label;
        }

        var words = key.Split(['_', '-', ' '], StringSplitOptions.RemoveEmptyEntries);
        return words.Length == 0
            ? Labels[Other]
            : CultureInfo.InvariantCulture.TextInfo.ToTitleCase(string.Join(' ', words).ToLowerInvariant());
    }

    /// <summary>
    /// Oil is counted in quarts; every other category in units.
    /// </summary>
    public static string Unit(string? code) =>
        string.Equals((code ?? "").Trim(), EngineOil, StringComparison.Ordinal) ? "qt" : "units";

    /// <summary>
    /// Oil first, then oil, air and cabin filters and wipers, then the rest, with "other" last.
    /// </summary>
    public static int Rank(string? code)
    {
        var key = (code ?? "").Trim();
        var index = Array.IndexOf(RankedCodes, key);
        return index >= 0 ? index : key == Other ? 1000 : 100;
    }
}
