/*
 * Checks how the oil sticker picks its next-service interval from the store settings. It covers
 * which oil line and type on an invoice choose the rule, the reason given when no interval can be
 * resolved, and when an interval chosen at checkout still counts for an order. It also covers how
 * the invoice fingerprint follows the odometer and the lines. Intervals holds one rule per oil
 * type, and high mileage has zero miles.
 */
using System.Collections.ObjectModel;
using MelreVo;
using Xunit;

namespace MelreVo.Tests;

public class StickerOilIntervalPolicyTests
{
    /// <summary>
    /// Each rule gives miles and then months; the high mileage rule's zero miles makes it count as
    /// not configured.
    /// </summary>
    private static readonly StickerOilIntervalSettings Intervals = new(
        true,
        Conventional: new StickerOilIntervalRule(3000, 3),
        SyntheticBlend: new StickerOilIntervalRule(5000, 4),
        FullSynthetic: new StickerOilIntervalRule(7500, 6),
        HighMileage: new StickerOilIntervalRule(0, 6));

    /// <summary>
    /// The line's OilType is used when set. Otherwise the type is read from the name, as in the
    /// synthetic blend case. High mileage finds only a zero-mile rule and so fails as not
    /// configured. Customer-provided oil and an oil line with no type each get their own reason.
    /// The filter line is present in every case and never decides.
    /// </summary>
    [Theory]
    [InlineData("Full Synthetic", "Engine Oil 0W-20", true, "Full Synthetic", 7500, "configured")]
    [InlineData("", "Engine Oil (Synthetic Blend 5W-30)", true, "Synthetic Blend", 5000, "configured")]
    [InlineData("Conventional", "Oil Change", true, "Conventional", 3000, "configured")]
    [InlineData("High Mileage", "Engine Oil 5W-30", false, "High Mileage", 0, "interval_not_configured")]
    [InlineData("", "Customer Provided Oil · Manual", false, "", 0, "customer_provided_oil")]
    [InlineData("", "Engine Oil", false, "", 0, "oil_type_unknown")]
    public void OilLineTypePicksTheStoreInterval(string oilType, string name, bool resolved, string type, int miles, string reason)
    {
        var lines = new ObservableCollection<InvoiceLine>
        {
            new() { Name = "Oil Filter", Category = "oil_filter" },
            new() { Name = name, Category = "oil", OilType = oilType }
        };

        var result = StickerOilIntervalPolicy.Resolve(Intervals, lines);

        Assert.Equal((resolved, type, miles, reason), (result.Resolved, result.OilType, result.Miles, result.Reason));
    }

    [Fact]
    public void DisabledIntervalsOrAnInvoiceWithoutOilResolveNothing()
    {
        var oil = new ObservableCollection<InvoiceLine> { new() { Name = "Engine Oil", Category = "oil", OilType = "Conventional" } };
        var noOil = new ObservableCollection<InvoiceLine> { new() { Name = "Wiper Blade", Category = "wiper_blade" } };

        // Disabled settings are tested with oil present, and the oil-free invoice with settings
        // on, so each reason has a single cause.
        Assert.Equal("intervals_disabled", StickerOilIntervalPolicy.Resolve(Intervals with { Enabled = false }, oil).Reason);
        Assert.Equal("no_oil_line", StickerOilIntervalPolicy.Resolve(Intervals, noOil).Reason);
        // Normalize returns equal results for an equal copy and turns the zero-mile high mileage
        // rule into null.
        Assert.Equal(StickerOilIntervalPolicy.Normalize(Intervals), StickerOilIntervalPolicy.Normalize(Intervals with { }));
        Assert.Null(StickerOilIntervalPolicy.Normalize(Intervals).HighMileage);
    }

    /// <summary>
    /// An interval counts only when it was chosen, the order ids match and are non-zero, and the
    /// miles are positive; the months may be null. In the third case the interval was chosen for
    /// order 41, so order 42 gives false.
    /// </summary>
    [Theory]
    [InlineData(42, true, 42, 5000, null, true)]
    [InlineData(42, true, 42, 5000, 6, true)]
    [InlineData(42, true, 41, 5000, 6, false)]
    [InlineData(42, false, 42, 5000, 6, false)]
    [InlineData(0, true, 0, 5000, 6, false)]
    [InlineData(42, true, 42, 0, 6, false)]
    public void CheckoutIntervalCountsOnlyForTheOrderItWasChosenFor(int orderId, bool chosen, int chosenOrderId, int miles, int? months, bool expected)
    {
        Assert.Equal(expected, StickerOilIntervalPolicy.HasCapturedIntervalForOrder(orderId, chosen, chosenOrderId, miles, months));
    }

    [Fact]
    public void FingerprintChangesWithTheOdometerOrTheLines()
    {
        var lines = new ObservableCollection<InvoiceLine> { new() { Name = "Engine Oil", Category = "oil", Quantity = 5m, UnitPrice = 8m } };
        // The same inputs give the same fingerprint, while 100 more miles or one more line each
        // change it.
        var before = StickerOilIntervalPolicy.Fingerprint(42, 12, 48000, lines);

        Assert.Equal(before, StickerOilIntervalPolicy.Fingerprint(42, 12, 48000, lines));
        Assert.NotEqual(before, StickerOilIntervalPolicy.Fingerprint(42, 12, 48100, lines));
        // This adds to the same collection, so the later call sees two lines.
        lines.Add(new InvoiceLine { Name = "Oil Filter", Category = "oil_filter", Quantity = 1m, UnitPrice = 9m });
        Assert.NotEqual(before, StickerOilIntervalPolicy.Fingerprint(42, 12, 48000, lines));
    }
}
