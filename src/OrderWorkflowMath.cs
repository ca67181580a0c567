using System.Collections.ObjectModel;
using System.Globalization;
using System.Text.RegularExpressions;

namespace MelreVo;

/// <summary>
/// How the package and extra quarts of metric oil pricing divide a quantity.
/// </summary>
public sealed record MetricOilLineSplit(decimal CoveredQuantity, decimal CoveredUnitPrice, decimal ExtraQuantity, decimal ExtraUnitPrice);

/// <summary>
/// Money rules of an order: metric ("base plus extra") oil pricing and the refundable part of a
/// line.
/// </summary>
public static partial class OrderWorkflowMath
{
    /// <summary>
    /// "base_plus_extra" is the catalog's name and "metric" the price prompt's; case, spaces and
    /// hyphens do not matter.
    /// </summary>
    public static bool IsBasePlusExtraPricingMode(string? pricingMode)
    {
        var mode = (pricingMode ?? "").Trim().ToLowerInvariant().Replace('-', '_').Replace(' ', '_');
        return mode is "base_plus_extra" or "metric";
    }

    /// <summary>
    /// The base price covers the quantity up to the base quarts, and each quart above it costs the
    /// extra price. Example: 7 qt at $39.99 up to 5 qt plus $6.00 per extra qt is $51.99. No
    /// quantity costs nothing.
    /// </summary>
    public static decimal BasePlusExtraTotal(decimal quantity, decimal baseQuarts, decimal basePrice, decimal extraQuartPrice)
    {
        if (quantity <= 0m)
        {
            return 0m;
        }

        var extraQuantity = Math.Max(0m, quantity - Math.Max(0m, baseQuarts));
        return decimal.Round(Math.Max(0m, basePrice) + extraQuantity * Math.Max(0m, extraQuartPrice), 2);
    }

    /// <summary>
    /// The package total spread over the whole quantity, to four places as the catalog stores it:
    /// $51.99 over 7 qt gives 7.4271.
    /// </summary>
    public static decimal BasePlusExtraUnitPrice(decimal quantity, decimal baseQuarts, decimal basePrice, decimal extraQuartPrice) =>
        quantity > 0m
            ? decimal.Round(BasePlusExtraTotal(quantity, baseQuarts, basePrice, extraQuartPrice) / quantity, 4, MidpointRounding.ToEven)
            : 0m;

    /// <summary>
    /// The package line takes the quantity up to the base quarts at the base price spread over it,
    /// and the extra line takes the rest at the extra price. Example: 6.5 qt against a 5 qt base
    /// gives 5 qt and 1.5 qt; 4 qt gives 4 qt and none, still at the full base price.
    /// </summary>
    public static MetricOilLineSplit SplitMetricOilLines(decimal quantity, decimal baseQuarts, decimal basePrice, decimal extraQuartPrice)
    {
        var covered = Math.Max(0m, Math.Min(quantity, Math.Max(0m, baseQuarts)));
        var extra = Math.Max(0m, quantity - covered);
        return new MetricOilLineSplit(
            covered,
            covered > 0m ? Math.Max(0m, basePrice) / covered : 0m,
            extra,
            Math.Max(0m, extraQuartPrice));
    }

    /// <summary>
    /// Reads back the pricing detail written for a metric line, "Metric: $39.99 up to 5 qt +
    /// $6.00/extra qt", in the current culture or with plain invariant numbers.
    /// </summary>
    public static bool TryParseMetricPricing(string? pricingDetail, out decimal baseQuarts, out decimal basePrice, out decimal extraQuartPrice)
    {
        baseQuarts = basePrice = extraQuartPrice = 0m;
        var match = MetricDetailPattern().Match(pricingDetail ?? "");
        return match.Success
            && TryParseAmount(match.Groups["quarts"].Value, out baseQuarts)
            && TryParseAmount(match.Groups["base"].Value, out basePrice)
            && TryParseAmount(match.Groups["extra"].Value, out extraQuartPrice)
            && baseQuarts > 0m;
    }

    /// <summary>
    /// What is left to refund on one line, tax included. The order discount is shared over the
    /// lines by their totals and the order tax over the taxable lines by their discounted totals;
    /// amounts already refunded on the line are taken off. Nothing goes below zero.
    /// </summary>
    public static RefundLineBreakdown RefundLine(ObservableCollection<InvoiceLine> lines, InvoiceLine line, decimal orderDiscount, decimal orderTax)
    {
        var lineTotal = Math.Max(0m, line.LineTotal);
        var grossTotal = lines.Sum(item => Math.Max(0m, item.LineTotal));
        var discountShare = grossTotal > 0m ? Math.Max(0m, orderDiscount) * lineTotal / grossTotal : 0m;
        var netLine = Math.Max(0m, lineTotal - discountShare);

        var taxableNet = lines
            .Where(item => item.Taxable)
            .Sum(item => Math.Max(0m, Math.Max(0m, item.LineTotal) - (grossTotal > 0m ? Math.Max(0m, orderDiscount) * Math.Max(0m, item.LineTotal) / grossTotal : 0m)));
        var taxShare = line.Taxable && taxableNet > 0m ? Math.Max(0m, orderTax) * netLine / taxableNet : 0m;

        var remainingTax = decimal.Round(Math.Max(0m, taxShare - line.RefundedTaxAmount), 2);
        var remainingTotal = decimal.Round(Math.Max(0m, netLine + taxShare - line.RefundedAmount), 2);
        return new RefundLineBreakdown(remainingTotal, Math.Min(remainingTax, remainingTotal));
    }

    private static bool TryParseAmount(string text, out decimal value)
    {
        var trimmed = text.Trim();
        return decimal.TryParse(trimmed, NumberStyles.Currency, CultureInfo.CurrentCulture, out value)
            || decimal.TryParse(new string(trimmed.Where(character => char.IsDigit(character) || character is '.' or '-').ToArray()),
                NumberStyles.Number, CultureInfo.InvariantCulture, out value);
    }

    [GeneratedRegex(@"Metric:\s*(?<base>.+?)\s+up to\s+(?<quarts>[\d.,]+)\s*qt\s*\+\s*(?<extra>.+?)\s*/\s*extra qt", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant)]
    private static partial Regex MetricDetailPattern();
}
