using Xunit;

namespace MelreVo.Tests;

/// <summary>
/// The in-process back office of the UI automation fixture, driven as the program drives it: the
/// same calls, in the same order, through the program's own coordinators where it has them.
/// </summary>
public sealed class MockTechApiClientTests
{
    private static readonly CancellationToken None = CancellationToken.None;

    [Fact]
    public async Task ACashSaleForANewCustomerAndVehicleEndsInTheClosedOrders()
    {
        var api = new MockTechApiClient("run-7");
        var customers = new CustomerVehiclePersistenceCoordinator(() => api, None);

        var login = await api.LoginAsync("tech1", "tech1", None);
        Assert.True(login.Success);
        Assert.True(api.IsAuthenticated);
        Assert.True((await api.GetSubscriptionStateAsync(None)).IsLocked);
        api.SubscriptionPaid = true;
        Assert.False((await api.GetSubscriptionStateAsync(None)).IsLocked);
        Assert.True((await api.OpenStoreShiftAsync(150m, None)).IsOpen);

        var customer = await customers.CreateCustomerAsync("Ana", "Reyes", "313-555-0142", "", "", "Detroit", "MI", "48201", false);
        var vehicle = await customers.CreateVehicleAsync(customer.Id, "abc1234", 42000, null, "MI");
        Assert.Equal(customer.Id, Assert.Single(await api.SearchCustomersAsync("reyes", None)).Id);
        Assert.Equal(vehicle.Id, Assert.Single(await api.SearchVehiclesAsync("ABC-1234", "MI", None)).Id);

        var order = await api.StartOrderAsync(vehicle.Id, customer.Id, 42000, false, null, None);
        var service = Assert.Single(await api.GetServiceProductsAsync("coolant_flush", vehicle.Id, None));
        var added = await api.AddItemAsync(order.OrderId, service.Name, 1m, service.Price, service.Taxable, service.Category, false, false, None, productReference: service.Id);
        Assert.Equal(vehicle.Id, Assert.Single(await api.GetOpenOrdersAsync(None)).VehicleId);

        // 129.99 taxed at the store's 6 percent: 7.80 tax.
        var totals = await api.GetOrderTotalsAsync(order.OrderId, None);
        Assert.Equal((129.99m, 7.80m, 137.79m), (totals.Subtotal, totals.Tax, totals.Total));
        Assert.Equal(totals.Total, added.Total);

        var staff = new OrderStaffAssignment(1, "Demo Owner", 2, "Demo Technician");
        var underpaid = await api.CloseOrderAsync(order.OrderId, [new PaymentLineRequest(null, "Cash", "cash", 100m, "")], 0m, 100m, staff, None);
        Assert.False(underpaid.Ok);
        var paid = await api.CloseOrderAsync(order.OrderId, [new PaymentLineRequest(null, "Cash", "cash", 137.79m, "")], 2.21m, 140m, staff, None);
        Assert.True(paid.Ok);
        Assert.Equal(137.79m, paid.Total);

        Assert.Empty(await api.GetOpenOrdersAsync(None));
        var closed = Assert.Single(await api.SearchOrdersAsync("closed_today", "", "today", 1, 8, None));
        Assert.Equal((order.OrderId, "closed", "Ana Reyes", "ABC1234", 137.79m, "Cash"), (closed.Id, closed.Status, closed.Customer, closed.Plate, closed.Total, closed.PaymentMethod));
        Assert.Equal(new TransactionPeriodSummary(137.79m, 1), await api.GetTransactionPeriodSummaryAsync("today", None));

        // No manager approves until the owner's POS PIN is set on the workforce screen.
        Assert.False((await api.VoidOrderAsync(order.OrderId, "1234", "Wrong car", "void-1", None)).Ok);
        await api.SetWorkforceUserPinAsync(1, "1234", None);
        Assert.Equal(137.79m, (await api.VoidOrderAsync(order.OrderId, "1234", "Wrong car", "void-1", None)).Total);
    }

    [Fact]
    public async Task TheUiTestBackOfficeRefusesAnyButItsTestUser()
    {
        var api = new MockTechApiClient("run-7");

        var refused = await api.LoginAsync("tech1", "Tech1", None);

        Assert.False(refused.Success);
        Assert.Equal("The UI test username or password is incorrect.", refused.Message);
        Assert.False(api.IsAuthenticated);
    }
}
