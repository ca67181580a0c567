/*
 * Checks derived values on order records and small presentation helpers. These cover an invoice
 * line's total and receipt text, an order's total after a recall, and the receipt-email flag. They
 * also cover the merge of vehicle search results, offline extra-oil detection, and change
 * notification from a form field that normalizes its input.
 */
using System.ComponentModel;
using System.Globalization;
using MelreVo;
using Xunit;

namespace MelreVo.Tests;

public class OrderRecordsTests
{
    [Theory]
    [InlineData(null, "14.98")]
    [InlineData("12.00", "12.00")]
    public void InvoiceLineTotalIsTheSavedTotalOrQuantityTimesPriceRoundedToCents(string? persisted, string expected)
    {
        // With no saved total, 3 × 4.995 = 14.985 comes out as 14.98, so the half cent is not
        // rounded up. A saved 12.00 is used as is.
        var line = new InvoiceLine
        {
            Quantity = 3m,
            UnitPrice = 4.995m,
            PersistedLineTotal = persisted is null ? null : decimal.Parse(persisted, CultureInfo.InvariantCulture)
        };

        Assert.Equal(decimal.Parse(expected, CultureInfo.InvariantCulture), line.LineTotal);
    }

    [Theory]
    [InlineData("Shop Service Fee", "", "1 x $5.00", "Shop Service Fee", "")]
    [InlineData("Engine Oil (Synthetic 5W-30)", "Oil change", "5 qt x $8.00/qt", "Oil change", "5 qt x $8.00/qt")]
    public void ReceiptShowsTheLabelBeforeTheNameAndNoPricingDetailForTheShopFee(
        string name, string label, string detail, string expectedName, string expectedDetail)
    {
        // The first row has no label, so the name stays and the shop fee's detail is dropped. The
        // second row's label replaces the name, and its detail is kept.
        var line = new InvoiceLine { Name = name, ReceiptLabel = label, PricingDetail = detail };

        Assert.Equal(expectedName, line.ReceiptDisplayName);
        Assert.Equal(expectedDetail, line.ReceiptPricingDetail);
    }

    [Theory]
    [InlineData(0L, "100.00")]
    [InlineData(7L, "85.50")]
    public void EffectiveTotalAddsTheBalanceChangeOfACommittedRecall(long recallSessionId, string expected)
    {
        // The delta counts only when a recall session is set: 100 + (−14.50) = 85.50 for session
        // 7, and 100.00 for session 0.
        var order = new OrderSummary { Total = 100m, RecallSessionId = recallSessionId, RecallBalanceDelta = -14.50m };

        Assert.Equal(decimal.Parse(expected, CultureInfo.InvariantCulture), order.EffectiveTotal);
    }

    [Theory]
    [InlineData(0, null, false)]
    [InlineData(0, " ", false)]
    [InlineData(2, null, true)]
    [InlineData(0, "3/1/2025 9:15 AM", true)]
    public void ReceiptEmailCountsAsSentByCountOrSentTime(int sentCount, string? sentAt, bool expected)
    {
        // A sent time made only of whitespace counts as no time, so the flag then rests on the
        // count alone.
        var order = new OrderSummary { ReceiptEmailSentCount = sentCount, ReceiptEmailSentAt = sentAt };

        Assert.Equal(expected, order.HasReceiptEmail);
    }

    [Fact]
    public void VehicleSearchListsShopRecordsBeforeCarfaxResultsInTheirOwnSection()
    {
        // The Carfax hit has id 0 and source "carfax_plate", while the saved record has id 12 and
        // no source.
        var carfax = new VehicleSummary(0, "2019 HONDA CIVIC", "ABC123", "", "", null, LookupSource: "carfax_plate");
        var saved = new VehicleSummary(12, "2021 FORD F-150", "XYZ789", "", "PAT LEE", 45210);

        // The saved record is passed second but comes out first, and each result is labeled with
        // its section.
        var merged = VehicleSearchPresentation.Merge([carfax], [saved]);

        Assert.Equal(new[] { saved, carfax }, merged);
        Assert.Equal("SHOP RECORDS", merged[0].LookupSourceSection);
        Assert.Equal("CARFAX RECORDS", merged[1].LookupSourceSection);
    }

    [Theory]
    [InlineData("Extra Oil · Synthetic 5W-30", "oil", "base_plus_extra", true)]
    [InlineData("Synthetic 5W-30", "oil_extra", "", true)]
    [InlineData("Synthetic 5W-30", "oil", "extra_quart", true)]
    [InlineData("Synthetic 5W-30", "oil", "base_plus_extra", false)]
    public void OfflineLineIsExtraOilByCategoryPricingModeOrNamePrefix(string name, string category, string pricingMode, bool expected)
    {
        // Any one of these is enough: category "oil_extra", mode "extra_quart", or the "Extra Oil"
        // name prefix. The last row has none of them, so it is not extra oil.
        var item = new OfflineOrderItemPayload(-2, name, category, 1.5m, 8m, true, false, pricingMode);

        Assert.Equal(expected, item.IsOfflineExtraOil);
    }

    [Fact]
    public void FormFieldRaisesChangeOnlyWhenTheNormalizedValueChanges()
    {
        var form = new VehicleFormWorkflow();
        var changed = new List<string?>();
        ((INotifyPropertyChanged)form).PropertyChanged += (_, e) => changed.Add(e.PropertyName);

        // "12,345 mi" is stored as "12345", so the second assignment changes nothing and raises no
        // second notification.
        form.Odometer = "12,345 mi";
        form.Odometer = "12345";

        Assert.Equal("12345", form.Odometer);
        Assert.Equal(new string?[] { nameof(VehicleFormWorkflow.Odometer) }, changed);
    }
}
