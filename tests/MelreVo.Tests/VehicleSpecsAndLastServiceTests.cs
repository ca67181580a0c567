using Xunit;

namespace MelreVo.Tests;

/// <summary>
/// What the one-screen sale context's last-service panel and the specs' Part Fitments card are
/// filled from: the vehicle's history and the verified parts that the back office answers.
/// </summary>
public sealed class VehicleSpecsAndLastServiceTests
{
    private static readonly CancellationToken None = CancellationToken.None;
    private static readonly OrderStaffAssignment Staff = new(2, "Demo Technician", 2, "Demo Technician");

    /// <summary>
    /// One paid visit of the vehicle with the lines given as (name, quantity, category, product id).
    /// </summary>
    private static async Task VisitAsync(MockTechApiClient api, int customerId, int vehicleId, params (string Name, decimal Quantity, string Category, string Product)[] lines)
    {
        var order = await api.StartOrderAsync(vehicleId, customerId, 42000, false, null, None);
        var total = 0m;
        foreach (var line in lines)
        {
            total = (await api.AddItemAsync(order.OrderId, line.Name, line.Quantity, 10m, true, line.Category, false, false, None, productReference: line.Product)).Total;
        }

        Assert.True((await api.CloseOrderAsync(order.OrderId, [new PaymentLineRequest(null, "Cash", "cash", total, "")], 0m, total, Staff, None)).Ok);
    }

    [Fact]
    public async Task ReuseFindsTheOilWithItsExtraQuartsAndTheFilterOfTheLastThreeVisitsAtTodaysProducts()
    {
        var api = new MockTechApiClient("run-7");
        var customers = new CustomerVehiclePersistenceCoordinator(() => api, None);
        var customer = await customers.CreateCustomerAsync("Ana", "Reyes", "313-555-0142", "", "", "Detroit", "MI", "48201", false);
        var vehicle = await customers.CreateVehicleAsync(customer.Id, "abc1234", 42000, null, "MI");
        await VisitAsync(api, customer.Id, vehicle.Id,
            ("5W-30 Conventional", 5m, "engine_oil", "oil-5w30-conventional"),
            ("Extra quart", 1m, "oil_extra", ""),
            ("Oil Filter", 1m, "oil_filter", ""));
        await VisitAsync(api, customer.Id, vehicle.Id, ("Wiper Blade 22 in", 2m, "wiper_blade", "wiper-22"));
        await VisitAsync(api, customer.Id, vehicle.Id, ("Wiper Blade 22 in", 2m, "wiper_blade", "wiper-22"));

        var last = RecentVehicleServiceHistory.Select(await api.GetVehicleHistoryAsync(vehicle.Id, None, customer.Id));

        Assert.Equal(("5W-30 Conventional", 6m), (last.LastOil!.Item, last.LastOil.Quantity));
        Assert.Equal("Oil Filter", last.LastFilter!.Item);
        // The oil is matched by its product id among today's service tiers and branded oils, the
        // filter by its name among today's filters.
        var oils = (await api.GetOilTypeProductsAsync("5W-30", 6m, None)).Concat(await api.GetOilProductsAsync("5W-30", 6m, vehicle.Id, None));
        Assert.Equal("oil-5w30-conventional", OneScreenVehicleHistoryController.MatchHistoricalProduct(oils, last.LastOil)!.Id);
        Assert.Equal("filter-oil", OneScreenVehicleHistoryController.MatchHistoricalProduct(await api.GetFilterProductsAsync("5W-30", vehicle.Id, None), last.LastFilter)!.Id);

        // A fourth visit pushes the oil change out of the three invoices looked back on.
        await VisitAsync(api, customer.Id, vehicle.Id, ("Wiper Blade 22 in", 2m, "wiper_blade", "wiper-22"));
        last = RecentVehicleServiceHistory.Select(await api.GetVehicleHistoryAsync(vehicle.Id, None, customer.Id));
        Assert.Null(last.LastOil);
        Assert.Null(last.LastFilter);
    }

    [Fact]
    public void FitmentsGroupVerifiedNumberedPartsByCategoryAndKeepOneInStockCopyOfEachPart()
    {
        static ProductSummary Part(string id, string category, string brand, string partNumber, bool inStock = true, bool verified = true) =>
            new(id, brand + " " + partNumber, "", "", 10m, inStock, verified) { Category = category, Brand = brand, PartNumber = partNumber };

        var groups = SpecFitmentPresentation.Build(
        [
            Part("a", "oil_filter", "Wix", "57060", inStock: false),
            Part("b", "oil_filter", "WIX", "57060"),
            Part("c", "oil_filter", "Fram", "PH7317"),
            Part("d", "engine_air_filter", "Fram", "CA10171"),
            Part("e", "engine_air_filter", "Fram", "CA9999", verified: false),
            Part("f", "cabin_air_filter", "Fram", ""),
        ]);

        Assert.Equal(["Engine Air Filter", "Oil Filter"], groups.Select(group => group.Category));
        Assert.Equal(["d"], groups[0].Parts.Select(part => part.Product.Id));
        Assert.Equal(["c", "b"], groups[1].Parts.Select(part => part.Product.Id));
    }
}
