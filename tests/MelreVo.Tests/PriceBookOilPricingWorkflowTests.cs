/*
 * Checks price-book editing rows. An oil pricing row sends only the prices of its pricing mode and
 * is dirty only while it differs from its saved rule. A new oil rule is checked field by field
 * before sending. A bulk price row parses prices typed with a decimal point under a comma culture.
 * PriceBookOilPricingWorkflow ignores new rules until a load has been shown.
 */
using MelreVo;
using Xunit;

namespace MelreVo.Tests;

public class PriceBookOilPricingWorkflowTests
{
    [Fact]
    public void OilRuleSendsOnlyThePricesOfItsModeAndIsUnchangedOnceSaved()
    {
        var rule = new OilPricingRuleSummary(4, "BR", "Brand", "Synthetic", "5W-30", "per_quart", 9.5m, 0m, 0m, 0m, true, true, "", "");
        var row = new PriceBookOilPricingRow(rule, []);
        Assert.False(row.IsDirty);

        // The rule is priced per quart, so editing its base price leaves the row clean.
        row.BasePriceText = "40";
        Assert.False(row.IsDirty);

        row.PerQuartPriceText = "10";
        row.ReadPrices(out var perQuart, out var baseQuarts, out var basePrice, out var extraQuart);
        // Only the per-quart price is read back, and the prices of the other mode come out as
        // zero.
        Assert.Equal((10m, 0m, 0m, 0m), (perQuart, baseQuarts, basePrice, extraQuart));
        Assert.True(row.IsDirty);

        // Once the saved rule carries the new price of 10, the row matches it again and is clean.
        row.AcceptSaved(rule with { PerQuartPrice = 10m });
        Assert.False(row.IsDirty);
    }

    /// <summary>
    /// Checks run in order (target, then viscosity, then base quarts), and the first failure sets
    /// ErrorText. The last row passes with an empty error.
    /// </summary>
    [Theory]
    [InlineData(false, "5W-30", "5", "Choose an oil brand or service tier.")]
    [InlineData(true, "", "5", "Choose a viscosity.")]
    [InlineData(true, "5W-30", "0", "Enter the base quarts.")]
    [InlineData(true, "5W-30", "5", "")]
    public void NewOilRuleIsCheckedBeforeItIsSent(bool withTarget, string viscosity, string baseQuarts, string error)
    {
        // A null rule makes a new row, which is dirty whether or not it validates.
        var row = new PriceBookOilPricingRow(null, [])
        {
            TargetSelection = withTarget ? new OilPricingTargetOption("BR", "Brand", "brand", "Synthetic") : null,
            OilTypeSelection = "Synthetic",
            ViscositySelection = viscosity,
            BaseQuartsText = baseQuarts,
            BasePriceText = "45",
            ExtraQuartPriceText = "8"
        };

        Assert.Equal(error.Length == 0, row.Validate());
        Assert.Equal(error, row.ErrorText);
        Assert.True(row.IsDirty);
    }

    [Fact]
    public void ABulkPriceTypedWithADecimalPointIsReadAsTypedUnderACommaCulture()
    {
        var culture = System.Globalization.CultureInfo.CurrentCulture;
        System.Globalization.CultureInfo.CurrentCulture = new System.Globalization.CultureInfo("de-DE");
        try
        {
            var row = new PriceBookEditablePriceRow(new ProductSummary("p1", "Wiper", "", "", 12.50m, true, true), false);
            Assert.False(row.IsDirty);

            row.PriceText = "12.50";
            Assert.True(row.TryGetPrice(out var price));
            Assert.Equal(12.50m, price);

            // "$1,234.50" parses to 1234.50 even though the current culture uses a comma for
            // decimals.
            row.PriceText = "$1,234.50";
            Assert.True(row.TryGetPrice(out price));
            Assert.Equal(1234.50m, price);
        }
        finally
        {
            System.Globalization.CultureInfo.CurrentCulture = culture;
        }
    }

    [Fact]
    public void OilRulesCannotBeAddedWhileLoading()
    {
        var oil = new PriceBookOilPricingWorkflow();
        oil.BeginLoading();
        // AddNewRule does nothing while loading, so no row appears.
        oil.AddNewRule();
        Assert.Empty(oil.Rows);

        oil.Show(new OilPricingAdminSettings(1, "Main", [], ["Synthetic"], ["5W-30"], []));
        oil.AddNewRule();
        Assert.Single(oil.Rows);
        // A row added after Show has no saved rule yet, so its RuleId is 0.
        Assert.Equal(0, oil.Rows[0].RuleId);
    }
}
