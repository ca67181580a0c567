/*
 * Checks that a report category code comes out the same whether it starts from a server category
 * id or from a local item name or report label. It also checks that each code carries a fixed
 * label, unit and sort rank.
 */
using MelreVo;
using Xunit;

namespace MelreVo.Tests;

public class ReportCategoryUsagePolicyTests
{
    /// <summary>
    /// A given category decides whatever its case or separator, and "oil_change" or "Oil-Extra"
    /// both become engine oil. With the category empty the name or label decides, and anything
    /// unmatched becomes "other".
    /// </summary>
    [Theory]
    [InlineData("oil_change", "Engine Oil 5W-30", "engine_oil")]
    [InlineData("Oil-Extra", "", "engine_oil")]
    [InlineData("air-filter", "", "engine_air_filter")]
    [InlineData("transmission_filter", "", "transmission_filter")]
    [InlineData("", "Cabin Air Filters", "cabin_air_filter")]
    [InlineData("", "Oil Filters", "oil_filter")]
    [InlineData("", "Oil Used", "engine_oil")]
    [InlineData("", "Gift card", "other")]
    public void ServerRowsAndLocalItemsShareOneCode(string category, string nameOrLabel, string expected)
    {
        Assert.Equal(expected, ReportCategoryUsagePolicy.NormalizeCode(category, nameOrLabel));
    }

    /// <summary>
    /// Engine oil is counted in quarts and the rest in units; ranks order the report from engine
    /// oil at 0 to "other" at 1000.
    /// </summary>
    [Theory]
    [InlineData("engine_oil", "Oil Used", "qt", 0)]
    [InlineData("cabin_air_filter", "Cabin Air Filters", "units", 3)]
    [InlineData("transmission_filter", "Transmission Filter", "units", 100)]
    [InlineData("other", "Other Items", "units", 1000)]
    public void EachCodeHasItsLabelUnitAndPlace(string code, string label, string unit, int rank)
    {
        Assert.Equal((label, unit, rank), (ReportCategoryUsagePolicy.Label(code), ReportCategoryUsagePolicy.Unit(code), ReportCategoryUsagePolicy.Rank(code)));
    }
}
