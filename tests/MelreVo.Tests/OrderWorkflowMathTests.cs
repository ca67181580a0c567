/*
 * Checks OrderWorkflowMath's oil pricing: base-plus-extra totals and unit prices, and the split
 * into a package line and an extra line. It also covers recognizing the pricing mode, reading back
 * metric pricing text, and each line's refundable share after a discount, tax and earlier refunds.
 */
using System.Collections.ObjectModel;
using System.Globalization;
using MelreVo;
using Xunit;

namespace MelreVo.Tests;

public class OrderWorkflowMathTests
{
    [Theory]
    [InlineData("7", "51.99")]
    [InlineData("4", "39.99")]
    [InlineData("0", "0")]
    public void MetricOilCostsTheBasePriceUpToTheBaseQuartsThenTheExtraPrice(string quarts, string expected)
    {
        // 5 base quarts cost 39.99 and each extra quart costs 6. So 7 qt = 39.99 + 2 × 6 = 51.99,
        // 4 qt still costs the full 39.99, and 0 qt costs 0.
        Assert.Equal(Dec(expected), OrderWorkflowMath.BasePlusExtraTotal(Dec(quarts), 5m, 39.99m, 6m));
    }

    [Fact]
    public void MetricOilSplitsIntoAPackageLineAtTheBasePriceAndAnExtraLine()
    {
        // 6.5 qt splits into 5 covered quarts totaling 30 and 1.5 extra quarts at 6, which is 9,
        // for a package total of 39.
        var split = OrderWorkflowMath.SplitMetricOilLines(6.5m, 5m, 30m, 6m);
        var plan = MetricOilPackagePolicy.Plan(6.5m, 5m, 30m, 6m);

        Assert.Equal(5m, split.CoveredQuantity);
        Assert.Equal(1.5m, split.ExtraQuantity);
        Assert.Equal(30m, decimal.Round(split.CoveredQuantity * split.CoveredUnitPrice, 2));
        Assert.Equal(39m, plan.PackageTotal);
        // 51.99 / 7 = 7.42714…, which is kept to four decimal places as 7.4271.
        Assert.Equal(7.4271m, OrderWorkflowMath.BasePlusExtraUnitPrice(7m, 5m, 39.99m, 6m));
    }

    [Theory]
    [InlineData("base_plus_extra", true)]
    [InlineData(" Metric ", true)]
    [InlineData("per_quart", false)]
    [InlineData(null, false)]
    public void BasePlusExtraModeIsTheCatalogOrThePromptName(string? mode, bool expected)
    {
        // The mode name is matched with surrounding spaces and a capital letter, and null is never
        // base-plus-extra.
        Assert.Equal(expected, OrderWorkflowMath.IsBasePlusExtraPricingMode(mode));
    }

    [Fact]
    public void MetricPricingDetailReadsBackTheValuesItWasWrittenWith()
    {
        // The text is built with the current culture's currency format, so parsing must accept
        // that same format.
        var detail = $"Metric: {39.99m:C} up to {5.5m:0.##} qt + {6.25m:C}/extra qt";

        Assert.True(OrderWorkflowMath.TryParseMetricPricing(detail, out var quarts, out var basePrice, out var extra));
        Assert.Equal((5.5m, 39.99m, 6.25m), (quarts, basePrice, extra));
        Assert.False(OrderWorkflowMath.TryParseMetricPricing("5 qt x $8.00/qt", out _, out _, out _));
    }

    [Fact]
    public void RefundableLineShareTakesItsDiscountAndTaxShareLessWhatWasRefunded()
    {
        var oil = new InvoiceLine { Name = "Oil", Quantity = 1m, UnitPrice = 60m, Taxable = true, RefundedAmount = 10m, RefundedTaxAmount = 0.5m };
        var fee = new InvoiceLine { Name = "Fee", Quantity = 1m, UnitPrice = 40m, Taxable = false };
        var lines = new ObservableCollection<InvoiceLine> { oil, fee };

        // A $10 discount takes $6 from the $60 line, whose $54 carries all $3.24 of tax.
        var oilRefund = OrderWorkflowMath.RefundLine(lines, oil, 10m, 3.24m);
        var feeRefund = OrderWorkflowMath.RefundLine(lines, fee, 10m, 3.24m);

        // Oil: 54 + 3.24 tax − 10 refunded = 47.24, and its tax share is 3.24 − 0.50 = 2.74. Fee:
        // 40 minus its 4 share of the discount = 36, with no tax.
        Assert.Equal(new RefundLineBreakdown(47.24m, 2.74m), oilRefund);
        Assert.Equal(new RefundLineBreakdown(36m, 0m), feeRefund);
    }

    private static decimal Dec(string value) => decimal.Parse(value, CultureInfo.InvariantCulture);
}
