/*
 * Static rules for oil service data: one path picks the base oil line from vehicle history and
 * folds extra-oil quantities into it, another infers viscosity and quarts for an invoice, and
 * others parse, round and order oil capacities and lines. The sticker path reduces an invoice oil
 * line to short grade text through descriptor and brand mapping. NormalizeOilViscosity is shared
 * by invoice inference and sticker text, and IsExtraOilLine with IsBaseOilLine drive the Extra Oil
 * ordering. Every method works only on its arguments and holds no state, so calls can come in any
 * order.
 */
using System.Globalization;
using System.Text.RegularExpressions;

namespace MelreVo;

public static class OilServicePolicy
{
    /// <summary>
    /// Returns the first base oil line in input order, with its quantity raised by every extra-oil
    /// line in the same history, or null when no base line exists.
    /// </summary>
    public static VehicleHistoryLine? SelectReusableBaseOilHistoryLine(IEnumerable<VehicleHistoryLine> lines)
    {
        var historyLines = lines.ToArray();
        // Extra lines are ruled out first, so an item such as "Extra Oil engine oil" can never
        // become the base line even though its text contains "engine oil".
        var baseLine = historyLines.FirstOrDefault(line =>
            !IsExtraOilHistoryLine(line) &&
            (string.Equals(line.Category, "oil", StringComparison.OrdinalIgnoreCase) ||
             string.Equals(line.Category, "engine_oil", StringComparison.OrdinalIgnoreCase) ||
             line.Item.Contains("engine oil", StringComparison.OrdinalIgnoreCase) ||
             line.Item.Contains("oil change", StringComparison.OrdinalIgnoreCase)));
        if (baseLine is null)
        {
            return null;
        }

        // The autocomplete represents one continuous service visit. If the
        // customer purchased extra oil at that visit, offer their combined
        // amount on the base oil line.
        var extraQuarts = historyLines
            .Where(IsExtraOilHistoryLine)
            .Sum(line => Math.Max(0m, line.Quantity));
        // Negative quantities count as zero. Example: base 5, extras 1 and 0.5 gives a copy with
        // Quantity 6.5; the `with` expression leaves the input line unchanged.
        return extraQuarts > 0
            ? baseLine with { Quantity = Math.Max(0m, baseLine.Quantity) + extraQuarts }
            : baseLine;
    }

    /// <summary>
    /// History lines count as extra when the category is oil_extra or the trimmed item starts with
    /// "Extra Oil", with no separator required.
    /// </summary>
    private static bool IsExtraOilHistoryLine(VehicleHistoryLine line) =>
        string.Equals(line.Category, "oil_extra", StringComparison.OrdinalIgnoreCase) ||
        line.Item.TrimStart().StartsWith("Extra Oil", StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Viscosity comes from the selected value, then the first matched viscosity that normalizes,
    /// then the oil line's text. Quarts come from selectedQuarts, then the oil line plus its
    /// extras; either result can be empty.
    /// </summary>
    public static InvoiceOilSpec InferInvoiceOilSpec(
        IEnumerable<InvoiceLine> lines,
        string? selectedViscosity,
        IEnumerable<string>? matchedViscosities,
        decimal selectedQuarts)
    {
        var invoiceLines = lines.ToList();
        // Category oil or oil_change wins anywhere in the list; only without one does a name
        // search run, and that search skips extra-oil rows.
        var oilLine = invoiceLines.FirstOrDefault(line =>
                          string.Equals(line.Category, "oil", StringComparison.OrdinalIgnoreCase) ||
                          string.Equals(line.Category, "oil_change", StringComparison.OrdinalIgnoreCase))
                      ?? invoiceLines.FirstOrDefault(line =>
                          !string.Equals(line.Category, "oil_extra", StringComparison.OrdinalIgnoreCase) &&
                          !line.Name.TrimStart().StartsWith("Extra Oil", StringComparison.OrdinalIgnoreCase) &&
                          (line.Name.Contains("engine oil", StringComparison.OrdinalIgnoreCase) ||
                           line.Name.Contains("oil change", StringComparison.OrdinalIgnoreCase)));
        var viscosity = NormalizeOilViscosity(selectedViscosity ?? "");
        if (viscosity.Length == 0)
        {
            // Example: matched values "abc" and "0w20" normalize to "" and "0W-20", so "0W-20" is
            // used.
            viscosity = (matchedViscosities ?? Array.Empty<string>()).Select(NormalizeOilViscosity)
                .FirstOrDefault(value => value.Length > 0) ?? "";
        }

        if (viscosity.Length == 0 && oilLine is not null)
        {
            // Name and pricing detail are joined so a grade in either field is found; only the
            // first grade in the joined text is kept.
            viscosity = NormalizeOilViscosity(oilLine.Name + " " + oilLine.PricingDetail);
        }

        // A zero or negative selection counts as no selection.
        var quarts = selectedQuarts > 0 ? (decimal?)selectedQuarts : null;
        if (quarts is null && oilLine is not null && oilLine.Quantity > 0)
        {
            // Existing invoice rows record only the difference between the
            // normal quantity and the product's full container. Reconstruct
            // the displayed vehicle capacity from that recorded overpurchase.
            var recordedOverage = invoiceLines
                .Where(line =>
                    string.Equals(line.Category, "oil_extra", StringComparison.OrdinalIgnoreCase) ||
                    line.Name.TrimStart().StartsWith("Extra Oil", StringComparison.OrdinalIgnoreCase))
                .Sum(line => Math.Max(0m, line.Quantity));
            quarts = oilLine.Quantity + recordedOverage;
        }

        return new InvoiceOilSpec(viscosity, quarts);
    }

    /// <summary>
    /// Returns quarts between 0.1 and 30 inclusive, or null for null, blank, unparsable or
    /// out-of-range text.
    /// </summary>
    public static decimal? ParseManualOilCapacity(string value)
    {
        // This workflow is explicitly for manual US quart capacities. Reject
        // unlabeled or impossible values at entry so a typo cannot add an
        // extreme Extra Oil charge later.
        if (!decimal.TryParse((value ?? "").Trim(), NumberStyles.Number & ~NumberStyles.AllowThousands, CultureInfo.InvariantCulture, out var quarts) &&
            !decimal.TryParse((value ?? "").Trim(), NumberStyles.Number, CultureInfo.CurrentCulture, out quarts))
        {
            // Invariant parsing without thousands separators runs first, so "5.5" is 5.5 in any
            // culture, while "1,5" fails there and falls through to the current culture.
            return null;
        }

        return quarts is >= 0.1m and <= 30m ? quarts : null;
    }

    public static string NormalizeOilViscosity(string value)
    {
        // Upper-casing lets "5w30" match. Examples: "5w30" and "5W 30" give "5W-30", "10W-40
        // synthetic" gives "10W-40", and text without a grade gives "".
        var normalized = (value ?? "").ToUpperInvariant();
        var match = Regex.Match(normalized, @"\b(\d{1,2})W[- ]?(\d{1,2})\b");
        return match.Success ? match.Groups[1].Value + "W-" + match.Groups[2].Value : "";
    }

    public static string NormalizeOilCapacityRoundingStrategy(string? strategy)
    {
        // Case and surrounding spaces are ignored; null, blank or unknown names become "exact".
        var normalized = (strategy ?? "").Trim().ToLowerInvariant();
        return normalized switch
        {
            "nearest_tenth" or
            "nearest_whole" or
            "nearest_quarter" or
            "nearest_half" or
            "up_quarter" or
            "up_half" or
            "up_whole" => normalized,
            _ => "exact"
        };
    }

    public static string NormalizeOilSelectionSequence(string? sequence)
    {
        // Historic settings used "viscosity_first".  Any unknown saved value
        // therefore falls back to the previous staff workflow.
        if (string.Equals(sequence?.Trim(), "oil_choice_first", StringComparison.OrdinalIgnoreCase))
        {
            // Only this value, trimmed and in any case, selects oil-choice-first.
            return "oil_choice_first";
        }

        return "viscosity_first";
    }

    public static bool UsesOilChoiceFirst(string? sequence) =>
        NormalizeOilSelectionSequence(sequence) == "oil_choice_first";

    public static decimal RoundOilCapacity(decimal quarts, string? strategy)
    {
        // Zero and negative amounts come back untouched before any strategy lookup.
        if (quarts <= 0m)
        {
            return quarts;
        }

        var normalized = NormalizeOilCapacityRoundingStrategy(strategy);
        // The strategy names describe the rounding unit; the up_* names
        // always round up to that unit.
        var unit = normalized switch
        {
            "nearest_tenth" => 0.1m,
            "nearest_quarter" or "up_quarter" => 0.25m,
            "nearest_half" or "up_half" => 0.5m,
            "nearest_whole" or "up_whole" => 1m,
            _ => 0m
        };
        // Reached for "exact" and every unknown strategy, which return the amount unchanged.
        if (unit <= 0m)
        {
            return quarts;
        }

        // Examples: 4.4 nearest_quarter is 17.6 units, rounded to 18, giving 4.5. 4.25
        // nearest_half is 8.5, rounded away from zero to 9, giving 4.5. 4.1 up_half is 8.2, raised
        // to 9, giving 4.5.
        var units = quarts / unit;
        return normalized.StartsWith("up_", StringComparison.Ordinal)
            ? Math.Ceiling(units) * unit
            : Math.Round(units, 0, MidpointRounding.AwayFromZero) * unit;
    }

    public static decimal InvoiceOilQuantity(decimal quarts, string? strategy, bool vehicleCatalogCapacity)
    {
        // Walk-ins and free-text capacity entries use the actual typed amount.
        // Saved vehicles use the selected rounding strategy.
        return vehicleCatalogCapacity ? RoundOilCapacity(quarts, strategy) : quarts;
    }

    /// <summary>
    /// Null-safe and trimmed; a name such as "Extra Oil - engine oil" also passes, so callers that
    /// must skip overages check the category themselves.
    /// </summary>
    public static bool IsOilServiceLine(string? category, string? name) =>
        (category ?? "").Trim().Equals("oil", StringComparison.OrdinalIgnoreCase) ||
        (category ?? "").Trim().Equals("oil_change", StringComparison.OrdinalIgnoreCase) ||
        (name ?? "").Trim().Contains("engine oil", StringComparison.OrdinalIgnoreCase) ||
        (name ?? "").Trim().Contains("oil change", StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Picks the line a sticker describes: category oil or oil_change first, else the first
    /// oil-named line outside the oil_filter and oil_extra categories; null or empty input gives
    /// null.
    /// </summary>
    public static InvoiceLine? StickerOilLine(IEnumerable<InvoiceLine>? lines)
    {
        var oilLines = lines?.ToList() ?? [];
        return oilLines.FirstOrDefault(line =>
                   string.Equals(line.Category, "oil", StringComparison.OrdinalIgnoreCase) ||
                   string.Equals(line.Category, "oil_change", StringComparison.OrdinalIgnoreCase))
               ?? oilLines.FirstOrDefault(line =>
                   !string.Equals(line.Category, "oil_filter", StringComparison.OrdinalIgnoreCase) &&
                   // Extra Oil is an overpurchase charge, not evidence that
                   // the customer received it. Exclude it like an oil filter
                   // so an isolated overage cannot produce an empty sticker.
                   !string.Equals(line.Category, "oil_extra", StringComparison.OrdinalIgnoreCase) &&
                   IsOilServiceLine(line.Category, line.Name));
    }

    /// <summary>
    /// Empty string when no sticker oil line is found.
    /// </summary>
    public static string StickerOilLineName(IEnumerable<InvoiceLine>? lines) =>
        StickerOilLine(lines)?.Name ?? "";

    /// <summary>
    /// Invoice lines need the category or an untrimmed "Extra Oil ·" or "Extra Oil -" prefix; a
    /// bare "Extra Oil" name does not count here.
    /// </summary>
    public static bool IsExtraOilLine(InvoiceLine? line) =>
        line is not null &&
        (string.Equals(line.Category, "oil_extra", StringComparison.OrdinalIgnoreCase) ||
         line.Name.StartsWith("Extra Oil ·", StringComparison.OrdinalIgnoreCase) ||
         line.Name.StartsWith("Extra Oil -", StringComparison.OrdinalIgnoreCase));

    /// <summary>
    /// Base lines are decided by category alone, never by name.
    /// </summary>
    private static bool IsBaseOilLine(InvoiceLine line) =>
        !IsExtraOilLine(line) &&
        (string.Equals(line.Category, "oil", StringComparison.OrdinalIgnoreCase) ||
         string.Equals(line.Category, "oil_change", StringComparison.OrdinalIgnoreCase));

    /// <summary>
    /// True when the candidate is a base line and either both product references match, ignoring
    /// case, or the extra's name minus its prefix equals the candidate's name.
    /// </summary>
    private static bool IsMatchingExtraOilBase(InvoiceLine extra, InvoiceLine candidate)
    {
        if (!IsBaseOilLine(candidate))
        {
            return false;
        }

        // Prefer the database product key used at checkout. Older rows only
        // have a descriptive label, which is the existing invoice format.
        if (!string.IsNullOrWhiteSpace(extra.ProductReference) &&
            !string.IsNullOrWhiteSpace(candidate.ProductReference) &&
            string.Equals(extra.ProductReference, candidate.ProductReference, StringComparison.OrdinalIgnoreCase))
        {
            return true;
        }

        // Example: "Extra Oil · Mobil 1 5W-30" becomes "Mobil 1 5W-30", which is then compared
        // with the trimmed base name.
        var extraOilName = Regex.Replace(
            extra.Name.Trim(),
            @"^Extra\s+Oil\s*(?:·|-)\s*",
            "",
            RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);
        // An extra whose name is only the prefix strips to empty and matches nothing.
        return extraOilName.Length > 0 &&
               string.Equals(extraOilName, candidate.Name.Trim(), StringComparison.OrdinalIgnoreCase);
    }

    // This pure ordering rule protects the generated invoice text. Each Extra
    // Oil line is placed directly below its matching base oil line, or below
    // the only base oil line; without such a base it stays where it is.
    public static IReadOnlyList<InvoiceLine> KeepExtraOilBelowBase(IEnumerable<InvoiceLine> lines)
    {
        // Works on a copy, so the caller's sequence is not reordered; null input gives an empty
        // list.
        var ordered = lines?.ToList() ?? [];
        var extras = ordered.Where(IsExtraOilLine).ToArray();
        foreach (var extra in extras)
        {
            // Base candidates are read again on each pass because earlier moves change their
            // positions.
            var baseCandidates = ordered.Where(IsBaseOilLine).ToArray();
            // A matching base wins; with no match, a lone base line is used, and two or more
            // unmatched bases leave the extra in place.
            var baseLine = baseCandidates.FirstOrDefault(candidate => IsMatchingExtraOilBase(extra, candidate))
                ?? (baseCandidates.Length == 1 ? baseCandidates[0] : null);
            if (baseLine is null)
            {
                continue;
            }

            // The pair goes to whichever of the two came first. Example: extra at 1, base at 3
            // puts the base at 1 and the extra at 2. A second extra for the same base then lands
            // directly under it, above the first extra.
            var anchor = Math.Min(ordered.IndexOf(baseLine), ordered.IndexOf(extra));
            ordered.Remove(baseLine);
            ordered.Remove(extra);
            // Holds the insert position within the shortened list.
            anchor = Math.Clamp(anchor, 0, ordered.Count);
            ordered.Insert(anchor, baseLine);
            ordered.Insert(anchor + 1, extra);
        }

        return ordered;
    }

    /// <summary>
    /// Each field falls back to its given value when the oil line is missing or the field is blank;
    /// values are trimmed.
    /// </summary>
    public static string CompactStickerOilGrade(InvoiceLine? oilLine, string? fallbackViscosity, string? fallbackOilType,
        StickerOilMappingSettings? mappings = null) =>
        CompactStickerOilGrade(oilLine?.Name, FirstNonBlankValue(oilLine?.Viscosity, fallbackViscosity), FirstNonBlankValue(oilLine?.OilType, fallbackOilType), oilLine?.PricingBrand, mappings);

    /// <summary>
    /// Builds "DESCRIPTOR VISCOSITY" in upper case, or only the mapped customer-provided value when
    /// any input says customer provided.
    /// </summary>
    public static string CompactStickerOilGrade(
        string? oilLineName,
        string? viscosity,
        string? oilType,
        string? pricingBrand = null,
        StickerOilMappingSettings? mappings = null)
    {
        var normalizedMappings = StickerOilMappingPolicy.Normalize(mappings);
        if (IsCustomerProvidedStickerOil(pricingBrand) ||
            IsCustomerProvidedStickerOil(oilLineName) ||
            IsCustomerProvidedStickerOil(oilType))
        {
            return normalizedMappings.CustomerProvided;
        }

        // Explicit viscosity is tried first, then a grade inside the line name.
        var normalizedViscosity = NormalizeOilViscosity(viscosity ?? "");
        if (normalizedViscosity.Length == 0)
        {
            normalizedViscosity = NormalizeOilViscosity(oilLineName ?? "");
        }

        // Example: "5W-30" becomes "5W30" for the compact form.
        normalizedViscosity = normalizedViscosity.Replace("-", "", StringComparison.Ordinal);
        var viscosityBrand = CompactStickerOilDescriptor(pricingBrand, normalizedMappings);
        var nameDescriptor = CompactStickerOilDescriptor(oilLineName, normalizedMappings);
        var typeDescriptor = CompactStickerOilDescriptor(oilType, normalizedMappings);
        // A line may carry both a type and a choice brand. Prefer a specific
        // viscosity brand such as Mobil over a generic category such as High
        // Mileage. Product names remain the fallback when no choice brand exists.
        var namedOil = new[] { viscosityBrand, nameDescriptor, typeDescriptor }
            .FirstOrDefault(value => value.Length > 0 && !IsGenericStickerOilDescriptor(value, normalizedMappings));
        // When every descriptor is generic, the order changes to brand, type, name, so a type such
        // as High Mileage beats the product name.
        namedOil ??= new[] { viscosityBrand, typeDescriptor, nameDescriptor }.FirstOrDefault(value => value.Length > 0) ?? "";
        // Blank parts are dropped. Example: descriptor "X" with "5W30" gives "X 5W30"; with
        // neither part it gives "".
        return string.Join(" ", new[] { namedOil, normalizedViscosity }.Where(value => !string.IsNullOrWhiteSpace(value))).ToUpperInvariant();
    }

    /// <summary>
    /// Matches "customer provided", "customer-provided" or "customer provided oil" as whole words,
    /// ignoring case.
    /// </summary>
    private static bool IsCustomerProvidedStickerOil(string? value) =>
        Regex.IsMatch(value ?? "", @"\bcustomer[- ]+provided(?:[- ]+oil)?\b", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);

    /// <summary>
    /// Example: "Engine Oil - Mobil 1 Full Synthetic 5W-30" loses its prefix and grade to become
    /// "MOBIL 1 FULL SYNTHETIC", then "MOBIL 1" once the grade words are removed, and so returns
    /// mappings.Mobil.
    /// </summary>
    private static string CompactStickerOilDescriptor(string? value, StickerOilMappingSettings mappings)
    {
        var descriptor = Regex.Replace(
            (value ?? "").Trim(),
            @"^(?:engine\s+oil|oil\s+change|oil)\b\s*(?:[-:]\s*|\(\s*)?",
            "",
            RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);
        descriptor = Regex.Replace(descriptor, @"\b[0-9]{1,2}W[- ]?[0-9]{1,2}\b", "", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);
        descriptor = Regex.Replace(descriptor, @"\s+", " ").Trim([' ', '-', ':', '(', ')']).ToUpperInvariant();
        if (descriptor.Length == 0)
        {
            return "";
        }

        // Oil-type values may report the same brand name for several grades.
        // Strip the grade words so the brand itself is recognized; a value
        // that is only a grade keeps its grade.
        var productName = Regex.Replace(
            descriptor,
            @"\b(?:FULL\s+SYNTHETIC|SYNTHETIC\s+BLEND|SEMI[- ]?SYNTHETIC|HIGH\s+MILEAGE|CONVENTIONAL)\b",
            "",
            RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);
        productName = Regex.Replace(productName, @"\s+", " ").Trim([' ', '-', ':', '(', ')']);
        // A value such as "FULL SYNTHETIC" strips to empty, so the grade words stay and map to
        // FullSynthetic below.
        if (productName.Length > 0)
        {
            descriptor = productName;
        }

        // Custom brands must be recognized before category names like
        // Full Synthetic because a database product name may be both.
        if (Regex.IsMatch(descriptor, @"^MOBI(?:L|LE)(?:\s+1)?\b", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant))
        {
            return mappings.Mobil;
        }

        if (Regex.IsMatch(descriptor, @"^AMSOIL\b", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant))
        {
            return mappings.Amsoil;
        }

        if (Regex.IsMatch(descriptor, @"^KEND(?:AL|ALL)\b", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant))
        {
            return mappings.Kendall;
        }

        if (descriptor.Equals("Conventional", StringComparison.OrdinalIgnoreCase))
        {
            return mappings.Conventional;
        }

        if (descriptor.Equals("Full Synthetic", StringComparison.OrdinalIgnoreCase))
        {
            return mappings.FullSynthetic;
        }

        if (descriptor.Equals("Synthetic Blend", StringComparison.OrdinalIgnoreCase) ||
            descriptor.Equals("Semi Synthetic", StringComparison.OrdinalIgnoreCase) ||
            descriptor.Equals("Semi-Synthetic", StringComparison.OrdinalIgnoreCase))
        {
            return mappings.SyntheticBlend;
        }

        if (descriptor.Equals("High Mileage", StringComparison.OrdinalIgnoreCase))
        {
            return mappings.HighMileage;
        }

        // Unrecognized descriptors come back upper-cased as they are.
        return descriptor;
    }

    /// <summary>
    /// Compares against the mapped values with ordinal case, since descriptors arrive already
    /// mapped.
    /// </summary>
    private static bool IsGenericStickerOilDescriptor(string value, StickerOilMappingSettings mappings) =>
        value.Equals(mappings.Conventional, StringComparison.Ordinal) ||
        value.Equals(mappings.FullSynthetic, StringComparison.Ordinal) ||
        value.Equals(mappings.SyntheticBlend, StringComparison.Ordinal) ||
        value.Equals(mappings.HighMileage, StringComparison.Ordinal);

    /// <summary>
    /// Returns the first non-blank value trimmed, or "" when all are blank.
    /// </summary>
    private static string FirstNonBlankValue(params string?[] values) =>
        values.FirstOrDefault(value => !string.IsNullOrWhiteSpace(value))?.Trim() ?? "";

    public static bool ShouldShowPaidOilReset(bool hasSavedVehicle, bool hasOilService, bool hasClosedOrder) =>
        // Payment is the completion point.
        hasSavedVehicle && hasOilService && hasClosedOrder;
}
