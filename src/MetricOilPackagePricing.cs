/*
 * Prices a metric oil package as a base line plus an optional extra-quart line and finds how the
 * two lines pair on an order. Plan turns a requested quantity into the split, unit prices and
 * rounded totals of a MetricOilPackagePlan. The lookup and quantity helpers apply the base and
 * pairing rules to live invoice lines, and the offline helpers apply the same rules to offline
 * order payloads. Both paths decide pairing through IsIdentityMatch.
 */
namespace MelreVo;

/// <summary>
/// A metric oil package contains one quantity-controlled base row and at most one
/// separate monetary extra row.
/// </summary>
public sealed record MetricOilPackagePlan(
    decimal TotalQuantity,
    decimal BaseQuantity,
    decimal BaseUnitPrice,
    decimal BaseLineTotal,
    decimal ExtraQuantity,
    decimal ExtraUnitPrice,
    decimal ExtraLineTotal,
    decimal PackageTotal,
    string PricingDetail);

/// <summary>
/// Contextual rules for the two lines that form a metric oil package. The base line is an
/// ordinary quantity-controlled oil line; the extra line is a separate monetary charge.
/// </summary>
public static class MetricOilPackagePolicy
{
    /// <summary>
    /// A base must be an oil-category line in base-plus-extra pricing mode and must not itself be
    /// an extra line, so no line can pair with itself.
    /// </summary>
    public static bool IsBase(InvoiceLine? line) =>
        line is not null
        && !OilServicePolicy.IsExtraOilLine(line)
        && (string.Equals(line.Category, "oil", StringComparison.OrdinalIgnoreCase)
            || string.Equals(line.Category, "oil_change", StringComparison.OrdinalIgnoreCase)
            || string.Equals(line.Category, "engine_oil", StringComparison.OrdinalIgnoreCase))
        && OrderWorkflowMath.IsBasePlusExtraPricingMode(line.PricingMode);

    public static bool IsMatch(InvoiceLine? baseLine, InvoiceLine? extraLine) =>
        baseLine is not null && extraLine is not null
        && IsBase(baseLine)
        && OilServicePolicy.IsExtraOilLine(extraLine)
        && IsIdentityMatch(
            baseLine.Name,
            baseLine.ProductReference,
            extraLine.Name,
            extraLine.ProductReference);

    /// <summary>
    /// A selected base returns itself and a selected extra returns the first base it pairs with.
    /// Any other line returns null.
    /// </summary>
    public static InvoiceLine? FindBase(IEnumerable<InvoiceLine> lines, InvoiceLine selected)
    {
        if (IsBase(selected)) return selected;
        if (!OilServicePolicy.IsExtraOilLine(selected)) return null;
        return lines.FirstOrDefault(candidate => IsMatch(candidate, selected));
    }

    public static InvoiceLine? FindExtra(IEnumerable<InvoiceLine> lines, InvoiceLine baseLine) =>
        lines.FirstOrDefault(candidate => IsMatch(baseLine, candidate));

    /// <summary>
    /// Adds the paired extra's quantity when one exists: 5 base plus 1.5 extra gives 6.5. Without
    /// an extra the result is the base quantity rounded to two places.
    /// </summary>
    public static decimal TotalQuantity(IEnumerable<InvoiceLine> lines, InvoiceLine baseLine)
    {
        var extra = FindExtra(lines, baseLine);
        return decimal.Round(baseLine.Quantity + (extra?.Quantity ?? 0m), 2);
    }

    /// <summary>
    /// Each line total is rounded to cents before summing. decimal.Round(value, 2) rounds midpoints
    /// to even, so 1.5 extra quarts at 8.99 (13.485) gives 13.48. The detail text prints quarts
    /// with "0.##", so 5 shows as "5" and 4.5 as "4.5".
    /// </summary>
    public static MetricOilPackagePlan Plan(
        decimal quantity,
        decimal baseQuarts,
        decimal basePrice,
        decimal extraQuartPrice)
    {
        var split = OrderWorkflowMath.SplitMetricOilLines(quantity, baseQuarts, basePrice, extraQuartPrice);
        var baseTotal = decimal.Round(split.CoveredQuantity * split.CoveredUnitPrice, 2);
        var extraTotal = decimal.Round(split.ExtraQuantity * extraQuartPrice, 2);
        return new MetricOilPackagePlan(
            quantity,
            split.CoveredQuantity,
            split.CoveredUnitPrice,
            baseTotal,
            split.ExtraQuantity,
            extraQuartPrice,
            extraTotal,
            decimal.Round(baseTotal + extraTotal, 2),
            $"Metric: {basePrice:C} up to {baseQuarts:0.##} qt + {extraQuartPrice:C}/extra qt");
    }

    public static bool IsOfflineMatch(OfflineOrderItemPayload baseLine, OfflineOrderItemPayload extraLine) =>
        IsOfflineBase(baseLine)
        && IsOfflineExtra(extraLine)
        && IsIdentityMatch(
            baseLine.Name,
            baseLine.ProductReference,
            extraLine.Name,
            extraLine.ProductReference);

    public static bool IsOfflineBase(OfflineOrderItemPayload line) =>
        !IsOfflineExtra(line)
        && (string.Equals(line.Category, "oil", StringComparison.OrdinalIgnoreCase)
            || string.Equals(line.Category, "oil_change", StringComparison.OrdinalIgnoreCase)
            || string.Equals(line.Category, "engine_oil", StringComparison.OrdinalIgnoreCase))
        && OrderWorkflowMath.IsBasePlusExtraPricingMode(line.PricingMode);

    /// <summary>
    /// An offline line counts as extra by its category, its pricing mode, or a name starting with
    /// either marker that IsIdentityMatch accepts.
    /// </summary>
    private static bool IsOfflineExtra(OfflineOrderItemPayload line) =>
        string.Equals(line.Category, "oil_extra", StringComparison.OrdinalIgnoreCase)
        || string.Equals(line.PricingMode, "extra_quart", StringComparison.OrdinalIgnoreCase)
        || line.Name.StartsWith("Extra Oil ·", StringComparison.OrdinalIgnoreCase)
        || line.Name.StartsWith("Extra Oil -", StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// References decide only when both are non-blank, and they are compared trimmed and
    /// case-insensitively. Otherwise the extra's name must equal "Extra Oil · " or "Extra Oil - "
    /// plus the trimmed base name, so "Extra Oil - 5W-30" pairs with a base named "5W-30 ".
    /// </summary>
    private static bool IsIdentityMatch(
        string baseName,
        string baseReference,
        string extraName,
        string extraReference)
    {
        if (!string.IsNullOrWhiteSpace(baseReference) && !string.IsNullOrWhiteSpace(extraReference))
            return string.Equals(baseReference.Trim(), extraReference.Trim(), StringComparison.OrdinalIgnoreCase);
        var normalMarker = "Extra Oil · " + baseName.Trim();
        var legacyMarker = "Extra Oil - " + baseName.Trim();
        return string.Equals(extraName.Trim(), normalMarker, StringComparison.OrdinalIgnoreCase)
               || string.Equals(extraName.Trim(), legacyMarker, StringComparison.OrdinalIgnoreCase);
    }
}
