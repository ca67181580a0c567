/*
 * Covers when a fleet tender must open the account search, and how a fleet amount typed with a
 * comma is parsed.
 */
using MelreVo;
using Xunit;

namespace MelreVo.Tests;

public class FleetCheckoutPolicyTests
{
    // The fleet key of the payment pad and the "pay-fleet" card open the fleet account search
    // overlay only when the active order resolves no fleet account.
    [Theory]
    [InlineData("fleet", 0, 0, true)]
    [InlineData("Fleet ", 7, 0, false)]
    [InlineData("fleet", 0, 42, false)]
    [InlineData("fleet", 0, 41, true)]
    [InlineData("cash", 0, 0, false)]
    public void FleetTenderSearchesForAnAccountOnlyWhenTheActiveOrderResolvesNone(string methodType, int accountSavedOnOrder, int accountPickedForOrder, bool expectedSearch)
    {
        // The active order always has id 42 and carries a saved fleet account only when
        // accountSavedOnOrder is positive, as in row two with 7.
        var activeOrder = new OpenOrderSummary(42, "A-42", "Truck", "Acme", "1", 120m,
            FleetAccountId: accountSavedOnOrder > 0 ? accountSavedOnOrder : null, FleetAccountName: "Acme Fleet");
        var pickedAccount = new FleetAccountSummary(5, "Picked Fleet", "", "");

        // The picked account counts only when the order it was picked for equals the active order.
        // So 42 resolves it and no search is needed, while 41 leaves the order unresolved and a
        // search opens.
        var context = FleetCheckoutPolicy.Resolve(activeOrder, pickedAccount, activeOrderId: 42, paymentSelectionOrderId: accountPickedForOrder);

        Assert.Equal(expectedSearch, FleetCheckoutPolicy.RequiresAccountSearch(methodType, context));
    }

    [Fact]
    public void AFleetPaymentAmountKeepsItsDecimalPointUnderACommaCulture()
    {
        var culture = System.Globalization.CultureInfo.CurrentCulture;
        // de-DE uses the comma as its decimal separator. The previous culture is restored in
        // finally so later tests on this thread keep theirs.
        System.Globalization.CultureInfo.CurrentCulture = new System.Globalization.CultureInfo("de-DE");
        try
        {
            var payment = new FleetPaymentWorkflow { AmountText = "12,50" };
            Assert.True(payment.TryGetAmount(out var amount));
            Assert.Equal(12.50m, amount);
        }
        finally
        {
            System.Globalization.CultureInfo.CurrentCulture = culture;
        }
    }
}
