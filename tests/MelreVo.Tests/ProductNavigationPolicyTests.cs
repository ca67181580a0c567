/*
 * Pins the text rules that product navigation relies on. These cover reading oil grades and quart
 * amounts from free text, recognising VIN strings and splitting a contact line into phone and
 * email. They also cover which category ids count as service categories, how wiper products are
 * split between brand groups, and when bottled oil is grouped and how a search inside that group
 * is split into terms. Every method under test is a static call with no state, so each case is
 * just an input and its expected output.
 */
using MelreVo;
using Xunit;

namespace MelreVo.Tests;

public class ProductNavigationPolicyTests
{
    /// <summary>
    /// A grade is written as digit, W, dash, digit in upper case. "5w30" and "(10W 40)" both
    /// normalise, while "2WD" gives an empty string because no second number follows the W.
    /// </summary>
    [Theory]
    [InlineData("Mobil 1 5w30 Full Synthetic", "5W-30")]
    [InlineData("Engine Oil (10W 40)", "10W-40")]
    [InlineData("2WD Conventional", "")]
    public void ViscosityIsReadFromAnySpellingButNotFromOtherWTokens(string text, string expected)
    {
        Assert.Equal(expected, ProductNavigationPolicy.NormalizeViscosity(text));
    }

    [Fact]
    public void CardTextYieldsEachGradeOnceAndTheFirstQuartAmount()
    {
        // Three grade mentions, two of which are the same grade spelled differently.
        const string text = "Engine Oil · 0W-20 or 5w30 · 0w20 / Capacity 5.7 qt with filter";

        // Duplicates are dropped and first-seen order is kept, so 0W-20 comes before 5W-30.
        Assert.Equal(new[] { "0W-20", "5W-30" }, ProductNavigationPolicy.ExtractViscosities(text));
        // The amount comes from the number before "qt"; text with no quart amount gives null
        // rather than zero.
        Assert.Equal(5.7m, ProductNavigationPolicy.ExtractQuarts(text));
        Assert.Null(ProductNavigationPolicy.ExtractQuarts("Capacity not listed"));
    }

    /// <summary>
    /// A VIN needs exactly seventeen characters, and case and outer spaces are ignored. The third
    /// case fails because it holds the letter O, and the fourth is only sixteen characters long.
    /// </summary>
    [Theory]
    [InlineData("1HGCM82633A004352", true)]
    [InlineData(" 1hgcm82633a004352 ", true)]
    [InlineData("1HGCM82633AO04352", false)]
    [InlineData("1HGCM82633A00435", false)]
    public void VinNeedsSeventeenCharactersWithoutIOQ(string value, bool expected)
    {
        Assert.Equal(expected, ProductNavigationPolicy.LooksLikeVin(value));
    }

    /// <summary>
    /// The first case joins phone and email with a middle dot. Index 0 asks for the phone and 1 for
    /// the email, and a missing part comes back empty instead of the other part sliding into its
    /// place.
    /// </summary>
    [Theory]
    [InlineData("555-0100 · pat@example.com", "555-0100", "pat@example.com")]
    [InlineData("pat@example.com", "", "pat@example.com")]
    [InlineData("555-0100", "555-0100", "")]
    public void ContactPartsAreFoundEvenWhenOneIsMissing(string contact, string phone, string email)
    {
        Assert.Equal(phone, ProductNavigationPolicy.ContactPart(contact, 0));
        Assert.Equal(email, ProductNavigationPolicy.ContactPart(contact, 1));
    }

    /// <summary>
    /// Matching is exact and case-sensitive, so "Oil_Filter" fails, and neither "services" nor a
    /// customer-style id falls into the service catch-all.
    /// </summary>
    [Theory]
    [InlineData("oil_filter", true)]
    [InlineData("belt", true)]
    [InlineData("customer-not-this", false)]
    [InlineData("services", false)]
    [InlineData("Oil_Filter", false)]
    public void OnlyServiceCategoryIdsReachTheCatchAllCategoryCase(string id, bool expected)
    {
        Assert.Equal(expected, ProductNavigationPolicy.IsServiceCategoryId(id));
    }

    /// <summary>
    /// "flex" and "conventional" each take only their own blade. "existing" takes neither blade,
    /// and an empty group takes both. The spec entry matches every group.
    /// </summary>
    [Theory]
    [InlineData("flex", true, false, true)]
    [InlineData("conventional", false, true, true)]
    [InlineData("existing", false, false, true)]
    [InlineData("", true, true, true)]
    public void WiperLinesSplitTheBladesAndSpecEntriesBelongToAll(string group, bool flex, bool conventional, bool spec)
    {
        var flexBlade = new ProductSummary("w1", "Flex Beam 22\"", "", "", 19m, true, true);
        var conventionalBlade = new ProductSummary("w2", "Conventional Blade 20\"", "", "", 12m, true, true);
        var specEntry = new ProductSummary("wiper-spec-driver", "Driver 22\"", "", "", 0m, false, true);

        Assert.Equal(flex, ProductNavigationPolicy.ProductMatchesWiperBrandGroup(flexBlade, group));
        Assert.Equal(conventional, ProductNavigationPolicy.ProductMatchesWiperBrandGroup(conventionalBlade, group));
        Assert.Equal(spec, ProductNavigationPolicy.ProductMatchesWiperBrandGroup(specEntry, group));
    }

    /// <summary>
    /// Only an "oil_choice_first" sequence with a choice already made turns grouping off;
    /// "viscosity_first" groups even when a choice exists.
    /// </summary>
    [Theory]
    [InlineData("viscosity_first", true, true)]
    [InlineData("oil_choice_first", false, true)]
    [InlineData("oil_choice_first", true, false)]
    public void BottledOilIsGroupedUnlessAnOilChoiceNarrowedTheList(string sequence, bool hasChoice, bool expected)
    {
        Assert.Equal(expected, ProductNavigationPolicy.ShouldGroupBottledOilProducts(sequence, hasChoice));
    }

    [Fact]
    public void SearchInsideTheBottledGroupIgnoresTheGroupsOwnWords()
    {
        // "bottled" and "oil" are dropped and the rest is split on runs of spaces, so the padded
        // input with a double space yields exactly two terms.
        Assert.Equal(new[] { "mobil", "5w30" }, ProductNavigationPolicy.BottledOilProductSearchTerms(" bottled mobil  oil 5w30 "));
    }
}
