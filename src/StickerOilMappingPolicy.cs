/*
 * Cleans each of eight configured oil-type sticker labels, replacing any missing or invalid one
 * with its matching default.
 */
using System.Text.RegularExpressions;

namespace MelreVo;

public static class StickerOilMappingPolicy
{
    /// <summary>
    /// The getter builds a new settings instance on every access.
    /// </summary>
    public static StickerOilMappingSettings Defaults => new(
        Mobil: "MOBIL",
        Amsoil: "AMSOIL",
        Kendall: "KENDAL",
        Conventional: "CONV",
        FullSynthetic: "FSYN",
        SyntheticBlend: "SYNB",
        HighMileage: "HIGHM",
        CustomerProvided: "CUST OIL");

    /// <summary>
    /// A null settings argument falls back to the defaults. Each field is normalized on its own, so
    /// one bad label falls back without affecting the others.
    /// </summary>
    public static StickerOilMappingSettings Normalize(StickerOilMappingSettings? settings)
    {
        var value = settings ?? Defaults;
        var defaults = Defaults;
        return new StickerOilMappingSettings(
            Mobil: NormalizeValue(value.Mobil, defaults.Mobil),
            Amsoil: NormalizeValue(value.Amsoil, defaults.Amsoil),
            Kendall: NormalizeValue(value.Kendall, defaults.Kendall),
            Conventional: NormalizeValue(value.Conventional, defaults.Conventional),
            FullSynthetic: NormalizeValue(value.FullSynthetic, defaults.FullSynthetic),
            SyntheticBlend: NormalizeValue(value.SyntheticBlend, defaults.SyntheticBlend),
            HighMileage: NormalizeValue(value.HighMileage, defaults.HighMileage),
            CustomerProvided: NormalizeValue(value.CustomerProvided, defaults.CustomerProvided));
    }

    private static string NormalizeValue(string? value, string fallback)
    {
        // Trims, collapses whitespace runs to one space and uppercases; for example "  full   syn
        // " becomes "FULL SYN".
        var normalized = Regex.Replace((value ?? "").Trim(), @"\s+", " ").ToUpperInvariant();
        // Accepts 1 to 24 characters starting with a letter or digit, so "-X" or an empty value
        // returns the fallback.
        return normalized.Length <= 24
            && normalized.Length > 0
            && Regex.IsMatch(normalized, "^[A-Z0-9][A-Z0-9 &+/.\\-]*$", RegexOptions.CultureInvariant)
            ? normalized
            : fallback;
    }
}
