/*
 * Pins the vehicle and invoice identity rules: US state normalization with fallbacks, how an open
 * order is labelled, rebuilding a vehicle from a reopened order's saved identity, and how invoice
 * numbers and plates are printed.
 */
using MelreVo;
using Xunit;

namespace MelreVo.Tests;

public class VehicleIdentityPolicyTests
{
    /// <summary>
    /// A valid value is trimmed and uppercased; a non-US value falls back to the normalized
    /// fallback; when that is invalid too, the result is "MI".
    /// </summary>
    [Theory]
    [InlineData(" mi ", "OH", "MI")]
    [InlineData("Ontario", "oh", "OH")]
    [InlineData("", "ZZ", "MI")]
    public void StateIsAUsCodeOrTheFallbackOrMichigan(string value, string fallback, string expected)
    {
        Assert.Equal(expected, VehicleIdentityPolicy.NormalizeUsState(value, fallback));
    }

    /// <summary>
    /// Unlike the required form, an unknown or null state gives an empty string.
    /// </summary>
    [Theory]
    [InlineData("tx", "TX")]
    [InlineData("XX", "")]
    [InlineData(null, "")]
    public void OptionalStateStaysBlankWhenUnknown(string? value, string expected)
    {
        Assert.Equal(expected, VehicleIdentityPolicy.NormalizeOptionalUsState(value));
    }

    /// <summary>
    /// A plate wins and is trimmed and uppercased; the VIN is used only when the plate is blank;
    /// with neither, the label depends on whether the order is a quick sale.
    /// </summary>
    [Theory]
    [InlineData(" abc 123 ", "1HGCM82633A004352", false, "ABC 123")]
    [InlineData("", "1hgcm82633a004352", false, "1HGCM82633A004352")]
    [InlineData("", "", true, "Quick Sale")]
    [InlineData("", "", false, "No plate or VIN")]
    public void OpenOrderIsNamedByPlateThenVin(string plate, string vin, bool quickSale, string expected)
    {
        Assert.Equal(expected, VehicleIdentityPolicy.OrderVehicleIdentity(plate, vin, quickSale));
    }

    [Fact]
    public void ReopenedOrderRestoresItsVehicleFromTheSavedIdentity()
    {
        // Positional arguments; the checks below depend on customer 7, vehicle 12, state "oh",
        // odometer 48210, identifier value "17" and the final fleet account 3.
        var identity = new OrderIdentitySummary(
            40, "R-40", 7, "Pat Lee", false, 12, "2018 Honda Civic", "ABC123", "oh", "", "2018", "Honda", "Civic",
            "EX", "2.0L", 48210, "", "", "", "Unit Number", "17", "", "", "", "", "", null, null, 0, 3);
        var order = new OpenOrderSummary(40, "R-40", "2018 Honda Civic", "Pat Lee", "Bay 2", 84.5m,
            VehicleId: 12, Plate: "ABC123", Identity: identity, FleetAccountName: "ACME");

        // The non-null case must return a vehicle, hence the null-forgiving operator.
        var vehicle = VehicleIdentityPolicy.VehicleFromOrder(order)!;

        Assert.Equal(12, vehicle.Id);
        Assert.Equal("OH", vehicle.PlateState);
        Assert.Equal(48210, vehicle.Odometer);
        Assert.Equal(7, vehicle.CustomerId);
        Assert.Equal(40, vehicle.OpenOrderId);
        Assert.Equal(3, vehicle.FleetAccountId);
        Assert.Equal("17", vehicle.VehicleIdentifierValue);
        // A quick sale with no vehicle identity gives null.
        Assert.Null(VehicleIdentityPolicy.VehicleFromOrder(new OpenOrderSummary(41, "R-41", "", "", "", 0m, IsQuickSale: true)));
    }

    [Theory]
    [InlineData("INV-9", "R-40", "INV-9")]
    [InlineData(" ", " R-40 ", "R-40")]
    public void InvoiceNumberIsShownOnceAssigned(string invoice, string order, string expected)
    {
        // A blank invoice number falls back to the trimmed order number.
        Assert.Equal(expected, InvoiceIdentityPresentation.DisplayNumber(invoice, order));
    }

    [Theory]
    [InlineData("mi", "abc 123", "MI ABC 123", "Plate MI ABC 123")]
    [InlineData("", "abc123", "ABC123", "Plate ABC123")]
    [InlineData("MI", "", "", "")]
    public void PlatePrintsWithItsStateAndNothingWithoutAPlate(string state, string plate, string printed, string card)
    {
        // The state is uppercased and comes before the plate; the card form adds a "Plate "
        // prefix, and an empty plate gives empty text in both forms.
        Assert.Equal(printed, InvoiceIdentityPresentation.Plate(state, plate));
        Assert.Equal(card, InvoiceIdentityPresentation.VehicleCardPlate(state, plate));
    }
}
