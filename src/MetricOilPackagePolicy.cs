/*
 * Pairs a base oil line priced in base-plus-extra mode with its matching extra-oil line, and
 * prices how a total quantity splits between the two. The InvoiceLine methods handle live tickets,
 * and the OfflineOrderItemPayload methods apply the same category and identity checks to queued
 * snapshots. Both paths end in IsIdentityMatch. Plan takes the quantity split from
 * OrderWorkflowMath and only rounds the line totals and formats a pricing label.
 */
namespace MelreVo;

/// <summary>
/// Quantity, identity and revenue rules for a Metric base+extra oil package.
/// This is deliberately free of UI and server dependencies so checkout,
/// queueing and the server total can be tested with the same arithmetic.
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

public static class MetricOilPackagePolicy
{
    /// <summary>
    /// A base line must not itself count as extra oil. It must have one of three oil categories,
    /// compared ignoring case, and a pricing mode that OrderWorkflowMath accepts as
    /// base-plus-extra. Null is never a base.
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
        && IsBase(baseLine) && OilServicePolicy.IsExtraOilLine(extraLine)
        && IsIdentityMatch(baseLine.Name, baseLine.ProductReference, extraLine.Name, extraLine.ProductReference);

    /// <summary>
    /// From either half of a package, returns the base. That is the selection itself if it is a
    /// base, otherwise the first matching base in lines when the selection is an extra line,
    /// otherwise null.
    /// </summary>
    public static InvoiceLine? FindBase(IEnumerable<InvoiceLine> lines, InvoiceLine? selected)
    {
        if (IsBase(selected)) return selected;
        if (!OilServicePolicy.IsExtraOilLine(selected)) return null;
        return lines.FirstOrDefault(candidate => IsMatch(candidate, selected));
    }

    /// <summary>
    /// Returns null when baseLine is null or nothing matches, because IsMatch rejects nulls.
    /// </summary>
    public static InvoiceLine? FindExtra(IEnumerable<InvoiceLine> lines, InvoiceLine? baseLine) =>
        lines.FirstOrDefault(candidate => IsMatch(baseLine, candidate));

    /// <summary>
    /// Adds the extra quantity, or zero when there is no extra, and rounds to two places. For
    /// example, base 5 plus extra 1.5 gives 6.5.
    /// </summary>
    public static decimal TotalQuantity(IEnumerable<InvoiceLine> lines, InvoiceLine baseLine)
    {
        var extra = FindExtra(lines, baseLine);
        return decimal.Round(baseLine.Quantity + (extra?.Quantity ?? 0m), 2);
    }

    /// <summary>
    /// Each line total is rounded to two places, and their sum is rounded again. For example, if
    /// the split returns covered 5 at 6 and extra 2 with extraQuartPrice 8, the totals are 30, 16
    /// and 46. The label uses basePrice, not the covered unit price.
    /// </summary>
    public static MetricOilPackagePlan Plan(decimal quantity, decimal baseQuarts, decimal basePrice, decimal extraQuartPrice)
    {
        var split = OrderWorkflowMath.SplitMetricOilLines(quantity, baseQuarts, basePrice, extraQuartPrice);
        var baseTotal = decimal.Round(split.CoveredQuantity * split.CoveredUnitPrice, 2);
        var extraTotal = decimal.Round(split.ExtraQuantity * extraQuartPrice, 2);
        return new MetricOilPackagePlan(quantity, split.CoveredQuantity, split.CoveredUnitPrice, baseTotal,
            split.ExtraQuantity, extraQuartPrice, extraTotal, decimal.Round(baseTotal + extraTotal, 2),
            $"Metric: {basePrice:C} up to {baseQuarts:0.##} qt + {extraQuartPrice:C}/extra qt");
    }

    // Snapshot overloads preserve the same policy when a completed order is
    // queued for offline replay.
    public static bool IsOfflineMatch(OfflineOrderItemPayload baseLine, OfflineOrderItemPayload extraLine) =>
        IsOfflineBase(baseLine) && IsOfflineExtra(extraLine)
        && IsIdentityMatch(baseLine.Name, baseLine.ProductReference, extraLine.Name, extraLine.ProductReference);

    public static bool IsOfflineBase(OfflineOrderItemPayload line) =>
        !IsOfflineExtra(line)
        && (string.Equals(line.Category, "oil", StringComparison.OrdinalIgnoreCase)
            || string.Equals(line.Category, "oil_change", StringComparison.OrdinalIgnoreCase)
            || string.Equals(line.Category, "engine_oil", StringComparison.OrdinalIgnoreCase))
        && OrderWorkflowMath.IsBasePlusExtraPricingMode(line.PricingMode);

    /// <summary>
    /// An offline line counts as extra if any one of four markers holds: category oil_extra,
    /// pricing mode extra_quart, or a name starting with either Extra Oil prefix.
    /// </summary>
    private static bool IsOfflineExtra(OfflineOrderItemPayload line) =>
        string.Equals(line.Category, "oil_extra", StringComparison.OrdinalIgnoreCase)
        || string.Equals(line.PricingMode, "extra_quart", StringComparison.OrdinalIgnoreCase)
        || line.Name.StartsWith("Extra Oil ·", StringComparison.OrdinalIgnoreCase)
        || line.Name.StartsWith("Extra Oil -", StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// References decide the match only when both are present. Otherwise the extra name must equal
    /// either prefix plus the trimmed base name, ignoring case and outer spaces. For example, base
    /// "Synthetic 5W-30" matches "extra oil - Synthetic 5W-30".
    /// </summary>
    private static bool IsIdentityMatch(string baseName, string baseReference, string extraName, string extraReference)
    {
        if (!string.IsNullOrWhiteSpace(baseReference) && !string.IsNullOrWhiteSpace(extraReference))
            return string.Equals(baseReference.Trim(), extraReference.Trim(), StringComparison.OrdinalIgnoreCase);

        // Supports tickets captured before the extra line's reference was
        // shown on the ticket. New tickets use the cross-device reference.
        var middleDot = "Extra Oil · " + baseName.Trim();
        var hyphen = "Extra Oil - " + baseName.Trim();
        return string.Equals(extraName.Trim(), middleDot, StringComparison.OrdinalIgnoreCase)
            || string.Equals(extraName.Trim(), hyphen, StringComparison.OrdinalIgnoreCase);
    }
}
