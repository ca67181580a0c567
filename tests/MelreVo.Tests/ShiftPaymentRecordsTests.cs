/*
 * Checks the payment label that shift reports show for a payment line.
 */
using MelreVo;
using Xunit;

namespace MelreVo.Tests;

public class ShiftPaymentRecordsTests
{
    /// <summary>
    /// The brand is added after a dash only for a card-type line that has one. The method name is
    /// trimmed, and a cash line ignores any brand.
    /// </summary>
    [Theory]
    [InlineData("Credit Card", "card", "VISA", "Credit Card — VISA")]
    [InlineData(" Credit Card ", "card", "", "Credit Card")]
    [InlineData("Cash", "cash", "VISA", "Cash")]
    public void ReportsShowTheCardBrandOnlyBesideACardTender(string method, string methodType, string brand, string expected)
    {
        var line = new PaymentLineRequest(null, method, methodType, 20m, "", CardBrand: brand);

        Assert.Equal(expected, line.DisplayPaymentMethod);
    }
}
