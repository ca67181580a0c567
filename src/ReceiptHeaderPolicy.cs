namespace MelreVo;

/// <summary>
/// The store's receipt header style: "standard" prints the location name, address, phone and the
/// station; "compact" leaves out the location name and the station; "business_only" prints the
/// business name alone.
/// </summary>
public static class ReceiptHeaderPolicy
{
    /// <summary>
    /// Case, spaces and hyphens are ignored ("Business Only" gives "business_only"); unknown styles
    /// are "standard".
    /// </summary>
    public static string Normalize(string? style)
    {
        var normalized = string.Join('_', (style ?? "").Trim().ToLowerInvariant()
            .Split([' ', '-', '_'], StringSplitOptions.RemoveEmptyEntries));
        return normalized is "compact" or "business_only" ? normalized : "standard";
    }

    public static bool ShowLocation(string? style) => Normalize(style) == "standard";

    public static bool ShowStation(string? style) => Normalize(style) == "standard";

    /// <summary>
    /// The contact lines a style prints. The first line is the location name: compact drops it and
    /// keeps address and phone, business_only prints none, standard prints them all.
    /// </summary>
    public static IReadOnlyList<string> VisibleContactLines(IReadOnlyList<string> lines, string? style) =>
        Normalize(style) switch
        {
            "compact" => lines.Skip(1).ToArray(),
            "business_only" => [],
            _ => lines
        };
}
