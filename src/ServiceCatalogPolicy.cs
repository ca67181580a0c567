/*
 * Decides which catalog products appear under a service section, using a normalized category,
 * exclusion terms and positive search terms over the product's text fields. Helpers also read
 * wiper position and length from free-text product fields. Nothing is stored or changed; each
 * method works only on its arguments.
 */
using System.Globalization;
using System.Text.RegularExpressions;

namespace MelreVo;

public static class ServiceCatalogPolicy
{
    // Filters and workflow choices decide what gets displayed. Inventory data
    // and order lines must never be rewritten or removed behind the scenes.
    public static bool ProductBelongsToServiceSection(string sectionCategory, ProductSummary product)
    {
        // Blank and engine_oil sections accept every product.
        var section = NormalizeProductSectionCategory(sectionCategory);
        if (section.Length == 0 || section == "engine_oil")
        {
            return true;
        }

        var searchableProduct = ProductSearchCorpus(product);
        // Exclusions run before the category check, so a product in the right category is still
        // hidden when its text names another filter. Example: a cabin_air_filter product whose
        // text says "fuel filter" is rejected.
        if (ProductSectionExclusionTerms(section).Any(term =>
                searchableProduct.Contains(term, StringComparison.OrdinalIgnoreCase)))
        {
            return false;
        }

        var productCategory = NormalizeProductSectionCategory(product.Category);
        if (productCategory.Length > 0)
        {
            // Aliases are mapped on both sides, so "air-filter" matches "engine_filter".
            return string.Equals(productCategory, section, StringComparison.OrdinalIgnoreCase);
        }

        var positiveTerms = ProductSectionPositiveTerms(section);
        if (positiveTerms.Length == 0)
        {
            // Uncategorized products pass in sections that have no positive term list.
            return true;
        }

        return positiveTerms.Any(term => searchableProduct.Contains(term, StringComparison.OrdinalIgnoreCase));
    }

    public static string NormalizeWiperPosition(params string?[] values)
    {
        // Non-blank values are joined and lower-cased, so one keyword in any field decides the
        // position.
        var text = string.Join(" ", values.Where(value => !string.IsNullOrWhiteSpace(value))).Trim().ToLowerInvariant();
        if (text.Length == 0)
        {
            return "";
        }

        // Check the most specific position language first; recurring imports
        // use phrases such as "front passenger" and "rear wiper".
        if (Regex.IsMatch(text, @"\b(rear|back)\b", RegexOptions.CultureInvariant))
        {
            return "rear";
        }

        // Passenger is checked before driver, so text containing both "left" and "right" gives
        // "passenger".
        if (Regex.IsMatch(text, @"\b(passenger|right|rh)\b", RegexOptions.CultureInvariant))
        {
            return "passenger";
        }

        if (Regex.IsMatch(text, @"\b(driver|left|lh)\b", RegexOptions.CultureInvariant))
        {
            return "driver";
        }

        // Text without a position word gives "", which WiperPositionLabel shows as Driver.
        return "";
    }

    public static string WiperPosition(ProductSummary product) =>
        NormalizeWiperPosition(product.Position, product.Detail, product.Meta, product.Name);

    public static string WiperPositionLabel(string position) =>
        NormalizeWiperPosition(position) switch
        {
            "passenger" => "Passenger",
            "rear" => "Rear",
            _ => "Driver"
        };

    public static int? WiperLengthInches(ProductSummary product) =>
        WiperLengthInches(product.Length, product.PartNumber, product.Detail, product.Name);

    /// <summary>
    /// Values are tried in order; within each value a labeled length comes before a trailing
    /// two-digit suffix, and results outside 10 to 40 fall through to the next value.
    /// </summary>
    public static int? WiperLengthInches(params string?[] values)
    {
        foreach (var value in values)
        {
            var text = value?.Trim() ?? "";
            if (text.Length == 0)
            {
                continue;
            }

            var labeled = Regex.Match(
                text,
                @"(?:length|size)\s*[=:]?\s*(?<length>\d{2})(?:\s*(?:in|inch|inches|""))?",
                RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);
            if (labeled.Success &&
                int.TryParse(labeled.Groups["length"].Value, NumberStyles.None, CultureInfo.InvariantCulture, out var labeledLength) &&
                labeledLength is >= 10 and <= 40)
            {
                return labeledLength;
            }

            // Takes the last two digits followed only by non-digits. Example: "ABC-2418" gives 18,
            // and "Size 9" matches neither pattern.
            var modelSuffix = Regex.Match(text, @"(?<length>\d{2})\D*$", RegexOptions.CultureInvariant);
            if (modelSuffix.Success &&
                int.TryParse(modelSuffix.Groups["length"].Value, NumberStyles.None, CultureInfo.InvariantCulture, out var suffixLength) &&
                suffixLength is >= 10 and <= 40)
            {
                return suffixLength;
            }
        }

        return null;
    }

    /// <summary>
    /// Null fields join as empty text, and the category itself is part of the searchable text.
    /// </summary>
    private static string ProductSearchCorpus(ProductSummary product) =>
        string.Join(
            " ",
            product.Id,
            product.Name,
            product.Brand,
            product.PartNumber,
            product.Position,
            product.Length,
            product.Detail,
            product.Meta,
            product.Viscosity,
            product.Category,
            product.PricingDetail);

    private static string NormalizeProductSectionCategory(string category)
    {
        // Hyphens become underscores before alias lookup. Example: "Wiper-Blades" becomes
        // "wiper_blades", then "wiper_blade"; unknown names pass through unchanged.
        var normalized = (category ?? "").Trim().ToLowerInvariant().Replace('-', '_');
        return normalized switch
        {
            "filter_product" => "oil_filter",
            "air_filter" => "engine_air_filter",
            "engine_filter" => "engine_air_filter",
            "cabin_filter" => "cabin_air_filter",
            "wipers" or "wiper_blades" => "wiper_blade",
            "pcv" => "pcv_valve",
            "spark_plug" or "spark_plug_plug" => "plug",
            "power_steering" => "power_steering_fluid",
            "coolant" or "radiator_service" or "coolant_radiator_service" => "coolant_flush",
            "engine_oil" or "oil_change" or "oil" => "engine_oil",
            _ => normalized
        };
    }

    private static string[] ProductSectionPositiveTerms(string section) => section switch
    {
        "oil_filter" => ["oil filter"],
        "engine_air_filter" => ["engine air filter", "air filter"],
        "cabin_air_filter" => ["cabin air filter", "cabin filter"],
        "fuel_filter" => ["fuel filter"],
        "breather_filter" => ["breather filter"],
        "transmission_filter" => ["transmission filter"],
        "wiper_blade" => ["wiper", "blade"],
        "pcv_valve" => ["pcv"],
        "belt" => ["belt"],
        "plug" => ["spark plug", "plug"],
        "motorcraft_part" => ["motorcraft"],
        "automatic_transmission_fluid" => ["automatic transmission", "atf"],
        "manual_transmission_fluid" => ["manual transmission"],
        "brake_fluid" => ["brake fluid"],
        "power_steering_fluid" => ["power steering"],
        "differential_fluid" => ["differential"],
        "transfer_case_fluid" => ["transfer case"],
        "clutch_fluid" => ["clutch"],
        "coolant_flush" => ["coolant", "radiator"],
        "washer_fluid" => ["washer"],
        "brake_service" => ["brake"],
        "battery_service" => ["battery"],
        "tire_pressure" => ["tire pressure", "lug torque"],
        _ => []
    };

    private static string[] ProductSectionExclusionTerms(string section) => section switch
    {
        "oil_filter" => ["engine air filter", "air filter", "cabin air filter", "cabin filter", "fuel filter", "transmission filter", "breather filter"],
        "engine_air_filter" => ["oil filter", "cabin air filter", "cabin filter", "fuel filter", "transmission filter", "breather filter"],
        "cabin_air_filter" => ["oil filter", "engine air filter", "fuel filter", "transmission filter", "breather filter"],
        "fuel_filter" => ["oil filter", "engine air filter", "air filter", "cabin filter", "transmission filter"],
        "transmission_filter" => ["oil filter", "engine air filter", "air filter", "cabin filter", "fuel filter"],
        "breather_filter" => ["oil filter", "engine air filter", "air filter", "cabin filter", "fuel filter", "transmission filter"],
        "brake_fluid" => ["brake replacement", "brake pads", "brake rotor"],
        _ => []
    };
}
