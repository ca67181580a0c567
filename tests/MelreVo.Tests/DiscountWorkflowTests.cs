/*
 * Checks how DiscountWorkflow keeps the amount, percent and target-total fields consistent, so
 * that the last one typed wins.
 */
using MelreVo;
using Xunit;

namespace MelreVo.Tests;

public class DiscountWorkflowTests
{
    [Theory]
    [InlineData("after_tax", "95.40", "10.60")]
    [InlineData("pre_tax", "95.40", "10.00")]
    [InlineData("after_tax", "200", "0.00")]
    public void DiscountTargetTotalBecomesTheAmountThatReachesIt(string taxMode, string targetTotal, string amount)
    {
        var discount = new DiscountWorkflow();
        // With 100 and 6 configured, after_tax takes 106 minus 95.40 to give 10.60. pre_tax takes
        // 95.40 / 1.06 = 90 and then 100 − 90 = 10.00. A target of 200 is above 106, so the amount
        // is 0.00 rather than negative.
        discount.Configure(100m, 6m, taxMode);
        discount.PercentText = "5";

        discount.TargetTotalText = targetTotal;

        Assert.Equal(amount, discount.AmountText);
        // Setting a target total clears the percent entered before it.
        Assert.Equal("", discount.PercentText);
    }

    [Fact]
    public void DiscountAmountAndPercentReplaceEachOther()
    {
        var discount = new DiscountWorkflow();
        // The currency sign is stripped when stored. Later, the percent sign is stripped the same
        // way, and each field clears the other.
        discount.AmountText = "$12.50";
        Assert.Equal("12.50", discount.AmountText);

        discount.PercentText = "10%";
        Assert.Equal("", discount.AmountText);
        Assert.Equal("10", discount.PercentText);

        discount.AmountText = "5";
        Assert.Equal("", discount.PercentText);
    }
}
