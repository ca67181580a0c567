/*
 * Drives MockTechApiClient, an in-memory back office, through the calls the program makes and
 * checks the views it derives from them. Each fact builds its own client, so no state carries over
 * between tests. Calls follow the order the mock needs: sign in, open an order, add lines, close
 * with payment lines, then void, refund or recall. The facts then read back the results that
 * depend on those earlier calls: open and closed orders, shift and sales summaries, rewards, the
 * staff roster and the price book. Where the program has a coordinator or workflow, it wraps a
 * factory that returns this same client, so direct calls and coordinator calls share one set of
 * records.
 */
using Xunit;

namespace MelreVo.Tests;

/// <summary>
/// The in-process back office of the UI automation fixture, driven as the program drives it: the
/// same calls, in the same order, through the program's own coordinators where it has them.
/// </summary>
public sealed class MockTechApiClientTests
{
    /// <summary>
    /// Every call in this class gets this token, which is never cancelled.
    /// </summary>
    private static readonly CancellationToken None = CancellationToken.None;

    [Fact]
    public async Task ACashSaleForANewCustomerAndVehicleEndsInTheClosedOrders()
    {
        var api = new MockTechApiClient("run-7");
        // The factory returns the same client, so the customer and vehicle created through the
        // coordinator are found by the direct searches below.
        var customers = new CustomerVehiclePersistenceCoordinator(() => api, None);

        var login = await api.LoginAsync("tech1", "tech1", None);
        Assert.True(login.Success);
        Assert.True(api.IsAuthenticated);
        // Right after login the subscription reports locked, and it unlocks only once
        // SubscriptionPaid is set on the mock.
        Assert.True((await api.GetSubscriptionStateAsync(None)).IsLocked);
        api.SubscriptionPaid = true;
        Assert.False((await api.GetSubscriptionStateAsync(None)).IsLocked);
        Assert.True((await api.OpenStoreShiftAsync(150m, None)).IsOpen);

        var customer = await customers.CreateCustomerAsync("Ana", "Reyes", "313-555-0142", "", "", "Detroit", "MI", "48201", false);
        // The plate is given in lowercase with no dash.
        var vehicle = await customers.CreateVehicleAsync(customer.Id, "abc1234", 42000, null, "MI");
        // The customer search matches the lowercase last name "reyes", so matching does not depend
        // on case.
        Assert.Equal(customer.Id, Assert.Single(await api.SearchCustomersAsync("reyes", None)).Id);
        // Searching "ABC-1234" finds the vehicle saved as "abc1234", so plate search ignores case
        // and the dash; the closed order later shows the plate as "ABC1234".
        Assert.Equal(vehicle.Id, Assert.Single(await api.SearchVehiclesAsync("ABC-1234", "MI", None)).Id);

        var order = await api.StartOrderAsync(vehicle.Id, customer.Id, 42000, false, null, None);
        var service = Assert.Single(await api.GetServiceProductsAsync("coolant_flush", vehicle.Id, None));
        // The line's price, taxability and category come straight from the catalog service, and
        // productReference ties the line to that catalog entry.
        var added = await api.AddItemAsync(order.OrderId, service.Name, 1m, service.Price, service.Taxable, service.Category, false, false, None, productReference: service.Id);
        Assert.Equal(vehicle.Id, Assert.Single(await api.GetOpenOrdersAsync(None)).VehicleId);

        // 129.99 taxed at the store's 6 percent: 7.80 tax.
        var totals = await api.GetOrderTotalsAsync(order.OrderId, None);
        // The tax is 129.99 × 0.06 = 7.7994, kept to two places as 7.80, which gives a total of
        // 137.79.
        Assert.Equal((129.99m, 7.80m, 137.79m), (totals.Subtotal, totals.Tax, totals.Total));
        // AddItemAsync returns the order's running total, and it equals the total read from
        // GetOrderTotalsAsync.
        Assert.Equal(totals.Total, added.Total);

        var staff = new OrderStaffAssignment(1, "Demo Owner", 2, "Demo Technician");
        // 100 paid against 137.79 leaves a balance, so the close is refused and the order stays
        // open for the second attempt.
        var underpaid = await api.CloseOrderAsync(order.OrderId, [new PaymentLineRequest(null, "Cash", "cash", 100m, "")], 0m, 100m, staff, None);
        Assert.False(underpaid.Ok);
        // 140 tendered on 137.79 leaves 2.21 in change, which is passed before the tendered
        // amount.
        var paid = await api.CloseOrderAsync(order.OrderId, [new PaymentLineRequest(null, "Cash", "cash", 137.79m, "")], 2.21m, 140m, staff, None);
        Assert.True(paid.Ok);
        Assert.Equal(137.79m, paid.Total);

        // Once paid, the order drops off the open list.
        Assert.Empty(await api.GetOpenOrdersAsync(None));
        // It shows up once under closed_today, with the customer's full name, the plate without a
        // dash, the total and the payment method.
        var closed = Assert.Single(await api.SearchOrdersAsync("closed_today", "", "today", 1, 8, None));
        Assert.Equal((order.OrderId, "closed", "Ana Reyes", "ABC1234", 137.79m, "Cash"), (closed.Id, closed.Status, closed.Customer, closed.Plate, closed.Total, closed.PaymentMethod));
        Assert.Equal(new TransactionPeriodSummary(137.79m, 1), await api.GetTransactionPeriodSummaryAsync("today", None));

        // No manager approves until the owner's POS PIN is set on the workforce screen.
        await Assert.ThrowsAsync<InvalidOperationException>(() => api.VoidOrderAsync(order.OrderId, "1234", "Wrong car", "void-1", None));
        // The void is retried with the same PIN, reason and key after user 1's PIN is set, and it
        // returns the voided order's total.
        await api.SetWorkforceUserPinAsync(1, "1234", None);
        Assert.Equal(137.79m, (await api.VoidOrderAsync(order.OrderId, "1234", "Wrong car", "void-1", None)).Total);
    }

    [Fact]
    public async Task TheUiTestBackOfficeRefusesAnyButItsTestUser()
    {
        var api = new MockTechApiClient("run-7");

        // The password differs from the username only in case and is refused, so the mock compares
        // passwords exactly.
        var refused = await api.LoginAsync("tech1", "Tech1", None);

        Assert.False(refused.Success);
        Assert.Equal("The UI test username or password is incorrect.", refused.Message);
        Assert.False(api.IsAuthenticated);
    }

    /// <summary>
    /// Used as the staff assignment by every sale helper and close in this class that doesn't build
    /// its own.
    /// </summary>
    private static readonly OrderStaffAssignment Staff = new(2, "Demo Technician", 2, "Demo Technician");

    /// <summary>
    /// One order of a single taxed line, paid in full with the method named.
    /// </summary>
    private static async Task<(int OrderId, decimal Total)> SaleAsync(MockTechApiClient api, decimal price, string method, int? customerId = null)
    {
        // When a customer id is given, the customer is fetched first so the quick order carries
        // them; the reward test relies on this to count visits.
        var order = await api.CreateQuickOrderAsync(null, None, customerId is { } id ? await api.GetCustomerAsync(id, None) : null);
        // The one line is always taxable at the store's 6 percent, so the total is the price plus
        // tax; for example, 50 becomes 53.
        var total = (await api.AddItemAsync(order.OrderId, "Service", 1m, price, true, "coolant_flush", false, false, None)).Total;
        // The payment equals the total, nothing is tendered beyond it and the change is zero, so
        // the close must succeed.
        Assert.True((await api.CloseOrderAsync(order.OrderId, [new PaymentLineRequest(null, method, method.ToLowerInvariant(), total, "")], 0m, total, Staff, None)).Ok);
        return (order.OrderId, total);
    }

    [Fact]
    public async Task TheShiftSummaryIsWorkedOutFromTheOrdersCashMovementsAndTimecards()
    {
        var api = new MockTechApiClient("run-7");
        await api.LoginAsync("tech1", "tech1", None);
        // Clocking in before the sales gives the summary its single open timecard.
        await api.ClockInAsync(None);
        await SaleAsync(api, 79.98m, "Cash");
        await SaleAsync(api, 29.00m, "Card");
        // The 20 pay-in raises the drawer but not sales.
        await api.RecordCashAsync("pay_in", 20m, "change", "", "Float", None);

        var summary = await api.GetShiftSummaryAsync(None, "today");

        // Sales are 79.98 → 84.78 and 29.00 → 30.74, which total 115.52. The drawer holds only the
        // cash sale plus the pay-in: 84.78 + 20 = 104.78.
        Assert.Equal((115.52m, 2, 20m, 104.78m), (summary.SalesTotal, summary.InvoiceCount, summary.PayIn, summary.DrawerCash));
        Assert.Equal([("Cash", 84.78m), ("Card", 30.74m)], summary.PaymentMethods!.Select(method => (method.Method, method.Total)));
        // Order numbers come out in sequence in the order the sales were closed.
        Assert.Equal(["5001", "5002"], summary.Orders!.Select(order => order.OrderNumber));
        var timecard = Assert.Single(summary.TimeClockEntries!);
        Assert.Equal(("Demo Technician", "Clocked In"), (timecard.UserName, timecard.Status));
        // The detail for the timecard credits both orders and their 115.52 gross to the user who
        // is clocked in.
        var detail = await api.GetEmployeeShiftDetailAsync(timecard.Id, None);
        Assert.Equal((2, 115.52m), (detail.OrderCount, detail.GrossPayments));
    }

    [Fact]
    public async Task TheDailySalesReportGroupsTheClosedOrdersLines()
    {
        var api = new MockTechApiClient("run-7");
        await SaleAsync(api, 50m, "Cash");
        await SaleAsync(api, 30m, "Card");

        var report = (await api.GetShiftSummaryAsync(None, "today")).DailySalesReport!;

        var group = Assert.Single(report.Groups);
        // Both lines share the coolant_flush category, so they fall into one group: 2 units on 2
        // tickets, 80 before tax, 100 percent of sales.
        Assert.Equal(("Coolant Flush", 2m, 2, 80m, 100m), (group.Description, group.Units, group.Tickets, group.Amount, group.SalesPercent));
        // Line sales exclude tax, while the invoice total includes it: 53.00 + 31.80 = 84.80.
        Assert.Equal((2, 80m, 84.80m), (report.Tickets, report.LineSales, report.InvoiceTotal));
    }

    [Fact]
    public async Task AnOpenTimecardOpensInEditTimesAndItsCorrectionIsKept()
    {
        var api = new MockTechApiClient("run-7");
        var shifts = new ShiftsWorkflow();
        await api.LoginAsync("tech1", "tech1", None);
        await api.ClockInAsync(None);
        // Loading fills Rows from the back office; the assertions below pick the single row with a
        // positive Id.
        await shifts.LoadAsync(api, "today", None);

        // OpenCorrectionEditor returns false when it refuses, and ManagementMessage becomes the
        // message of the failed assertion.
        Assert.True(shifts.OpenCorrectionEditor(Assert.Single(shifts.Rows, row => row.Id > 0)), shifts.ManagementMessage);
        shifts.CorrectionClockInTime = "12:00 AM";
        shifts.CorrectionReason = "Forgot to clock in";
        // CreateCorrectionRequest gives null plus an error when the typed fields don't form a
        // valid correction; the error becomes the assertion's message.
        var request = shifts.CreateCorrectionRequest(out var error);
        Assert.True((await api.ManageEmployeeTimeClockAsync(request!, None)).Ok, error);
        // Rows hold what was last loaded, so a reload is needed to see the saved correction.
        await shifts.LoadAsync(api, "today", None);

        // A "12:00 AM" clock-in is stored as midnight of today.
        Assert.Equal(DateTime.Today.ToString("yyyy-MM-dd HH:mm:ss"), Assert.Single(shifts.Rows, row => row.Id > 0).ClockInAt);
    }

    [Fact]
    public async Task CloseShiftIsRefusedWhileAnOrderIsOpenAndClosesOnceItIsPaid()
    {
        var api = new MockTechApiClient("run-7");
        var shift = new StoreShiftExecutionCoordinator(() => api, None);
        // Before any shift is opened, the status asks for one to be opened.
        Assert.True((await shift.GetStatusAsync()).RequiresOpen);
        Assert.True((await shift.OpenAsync(150m)).IsOpen);
        var order = await api.CreateQuickOrderAsync(null, None);
        var total = (await api.AddItemAsync(order.OrderId, "Service", 1m, 50m, true, "coolant_flush", false, false, None)).Total;

        // Closing with an unpaid order throws. IsOpenOrderBlock recognizes that exception, and the
        // shift stays open.
        Assert.True(StoreShiftExecutionCoordinator.IsOpenOrderBlock(await Assert.ThrowsAsync<InvalidOperationException>(() => shift.CloseAsync(200m))));
        Assert.True((await shift.GetStatusAsync()).IsOpen);

        await api.CloseOrderAsync(order.OrderId, [new PaymentLineRequest(null, "Cash", "cash", total, "")], 0m, total, Staff, None);
        var closed = await shift.CloseAsync(200m);
        // The expected cash is the 150 float plus the 53 cash sale, 203; counting 200 leaves an
        // over/short of -3.
        Assert.Equal((true, 203m, -3m), (closed.IsClosed, closed.ExpectedCash, closed.OverShort));
        // After closing, the status again asks for a shift to be opened.
        Assert.True((await shift.GetStatusAsync()).RequiresOpen);
    }

    [Fact]
    public async Task ClosingTheShiftWithItsOpenOrdersVoidsThem()
    {
        var api = new MockTechApiClient("run-7");
        var shift = new StoreShiftExecutionCoordinator(() => api, None);
        await shift.OpenAsync(0m);
        await api.CreateQuickOrderAsync(null, None);

        // Unlike CloseAsync, this close voids the open orders instead of refusing, and the shift
        // summary then lists the order as "Void".
        var result = await shift.CloseWithOpenOrdersAsync(0m);

        Assert.True(result.Status!.IsClosed);
        Assert.Empty(await api.GetOpenOrdersAsync(None));
        Assert.Equal("Void", Assert.Single((await api.GetShiftSummaryAsync(None, "today")).Orders!).Status);
    }

    [Fact]
    public async Task AWrongManagerPinOnARefundIsThrownAndRefundsNothing()
    {
        var api = new MockTechApiClient("run-7");
        var financial = new OrderFinancialCoordinator(() => api, None);
        var (orderId, _) = await SaleAsync(api, 50m, "Cash");
        // A PIN is set for user 1, so "9999" below is a mismatch rather than a missing PIN.
        await api.SetWorkforceUserPinAsync(1, "1234", None);

        await Assert.ThrowsAsync<InvalidOperationException>(() => financial.RefundAsync(orderId, null, 10m, "9999", "Comeback"));

        // The failed approval leaves RefundedTotal at zero on the closed order.
        Assert.Equal(0m, Assert.Single(await api.SearchOrdersAsync("closed_today", "", "today", 1, 8, None)).RefundedTotal);
    }

    [Fact]
    public async Task ASecondRecallOfARecalledOrderWithNoChangeHasNoDifference()
    {
        var api = new MockTechApiClient("run-7");
        var (orderId, _) = await SaleAsync(api, 100m, "Cash");
        await api.SetWorkforceUserPinAsync(1, "1234", None);
        var first = await api.StartOrderRecallAsync(orderId, None);
        // UpdateOrderRecallAsync takes the session's current Version and returns a new session,
        // which replaces first; the unit price drops from 100 to 95.
        first = await api.UpdateOrderRecallAsync(first.SessionId, first.Version, [first.Items[0] with { UnitPrice = 95m }], None);
        await api.AuthorizeOrderRecallAsync(first.SessionId, "1234", "Price match", None);
        // After the change is authorized with the manager PIN, the refund settles the difference
        // under the key "recall-1".
        await api.RefundOrderRecallAsync(first.SessionId, "1234", "recall-1", None);

        var second = await api.StartOrderRecallAsync(orderId, None);

        // The second recall starts from the settled 95 price, 95 × 1.06 = 100.70, so with no edits
        // there is nothing owed either way.
        Assert.Equal((0m, "none", 100.70m), (second.BalanceDelta, second.SettlementDirection, second.RevisedTotal));
    }

    [Fact]
    public async Task AnEnrolledCustomerEarnsAppliesAndGivesBackTheReward()
    {
        var api = new MockTechApiClient("run-7");
        var customer = await api.CreateCustomerAsync("Ana", "Reyes", "313-555-0142", "", "", None);
        // A new customer is offered exactly one reward program.
        var program = Assert.Single((await api.GetRewardStatusAsync(customer.Id, null, null, None)).Programs);
        Assert.True((await api.EnrollRewardAsync(customer.Id, null, program.Id, false, null, None)).Enrolled);
        // Five paid visits by the enrolled customer earn one reward, which the next order can
        // apply.
        for (var visit = 0; visit < 5; visit++)
        {
            await SaleAsync(api, 50m, "Cash", customer.Id);
        }

        var order = await api.CreateQuickOrderAsync(null, None, customer);
        var total = (await api.AddItemAsync(order.OrderId, "Service", 1m, 50m, true, "coolant_flush", false, false, None)).Total;
        Assert.True((await api.GetRewardStatusAsync(customer.Id, null, order.OrderId, None)).CanApply);

        var applied = await api.ApplyRewardAsync(customer.Id, null, order.OrderId, None);
        // Applying the reward takes 10 off the order and uses up the only reward.
        Assert.Equal((total - 10m, true, 0), (applied.Total, applied.RewardStatus.RewardApplied, applied.RewardStatus.AvailableRewards));
        var unapplied = await api.UnapplyRewardAsync(customer.Id, null, order.OrderId, None);
        // Unapplying restores the full total and returns the reward to the customer.
        Assert.Equal((total, true, 1), (unapplied.Total, unapplied.RewardStatus.CanApply, unapplied.RewardStatus.AvailableRewards));
    }

    [Fact]
    public async Task CustomersAreFoundByTheirVehiclesAndAVehicleKeepsItsHistoryAndVin()
    {
        var api = new MockTechApiClient("run-7");
        var customer = await api.CreateCustomerAsync("Ana", "Reyes", "313-555-0142", "", "", None);
        // The vehicle is saved with a VIN and a separate plate "ABC1234".
        var vehicle = await api.CreateVehicleAsync(customer.Id, "1HGCM82633A004352", 42000, "ABC1234", "MI", None);
        var other = await api.CreateVehicleAsync(customer.Id, "XYZ987", 1000, "", "MI", None);
        // The customer is found both by the plate typed with a dash and by the last characters of
        // the VIN.
        Assert.Equal(customer.Id, Assert.Single(await api.SearchCustomersAsync("abc-1234", None)).Id);
        Assert.Equal(customer.Id, Assert.Single(await api.SearchCustomersAsync("A004352", None)).Id);

        // Completing a second vehicle's profile with a VIN already on file is refused.
        await Assert.ThrowsAsync<InvalidOperationException>(() => api.CompleteVehicleProfileAsync(other, "2003", "Honda", "Accord", "", "", "", "1HGCM82633A004352", None));

        var order = await api.StartOrderAsync(vehicle.Id, customer.Id, 42000, false, null, None);
        await api.AddItemAsync(order.OrderId, "Service", 1m, 50m, true, "coolant_flush", false, false, None);
        // 50 taxed at 6 percent is 53, paid in full so the vehicle gains service history.
        await api.CloseOrderAsync(order.OrderId, [new PaymentLineRequest(null, "Cash", "cash", 53m, "")], 0m, 53m, Staff, None);
        // A vehicle with service history is not removed; HasServiceHistory is set and the vehicle
        // stays on the customer's list.
        var kept = await api.DeleteCustomerVehicleAsync(customer.Id, vehicle.Id, None);
        Assert.True(kept.HasServiceHistory);
        Assert.Contains(await api.GetCustomerVehiclesAsync(customer.Id, None), owned => owned.Id == vehicle.Id);
    }

    [Fact]
    public async Task TheStaffRosterFollowsTheWorkforceAndTheSignedInUserIsOnIt()
    {
        var api = new MockTechApiClient("run-7");
        var staff = new OrderStaffWorkflow();
        var login = await api.LoginAsync("tech1", "tech1", None);
        Assert.Equal("tech1", login.UserName);
        // ServerLocalTime is a date-time string that parses under the invariant culture.
        Assert.True(DateTime.TryParse(login.ServerLocalTime, System.Globalization.CultureInfo.InvariantCulture, out _));
        staff.SetRoster(await api.GetOrderStaffAsync(None));
        // Selecting from the signed-in user's id is enough to complete the staff selection.
        staff.PrepareAutomaticSelection(login.UserId);
        Assert.True(staff.IsComplete);

        // The new user's PIN 5678 lets a switch succeed, while the unknown 0000 throws.
        var created = await api.CreateWorkforceUserAsync("Sam Lee", "Tech", "sam", "Temp!2345", "5678", None);
        await Assert.ThrowsAsync<InvalidOperationException>(() => api.SwitchUserByPinAsync("0000", None));
        // After the switch, the new user is the one the roster marks as current.
        Assert.Equal((created.UserId, "Sam Lee"), ((await api.SwitchUserByPinAsync("5678", None)).UserId, (await api.GetOrderStaffAsync(None)).Single(user => user.IsCurrentUser).Name));

        // A deactivated user stays on the workforce list, marked inactive, but drops off the order
        // staff roster.
        await api.SetWorkforceUserStatusAsync(created.UserId, false, None);
        Assert.False((await api.GetOwnerWorkforceAsync(None)).Single(user => user.UserId == created.UserId).IsActive);
        Assert.DoesNotContain(await api.GetOrderStaffAsync(None), user => user.UserId == created.UserId);
    }

    [Fact]
    public async Task SavedServiceChargesAreListedAgainAndACustomEntryCanBeDeleted()
    {
        var api = new MockTechApiClient("run-7");
        await api.SavePriceBookServiceChargesAsync([new PriceBookServiceChargeUpdate("shop_service_fee", 4.99m, true)], None);
        // The second save replaces the fee's 4.99 with 5.99 and adds skid_plate_removal, so the
        // listing has one entry per category, not one per save.
        await api.SavePriceBookServiceChargesAsync([new PriceBookServiceChargeUpdate("shop_service_fee", 5.99m, true), new PriceBookServiceChargeUpdate("skid_plate_removal", 15m, false)], None);
        var charges = await api.BrowsePricingCatalogAsync("price_book_service_charges", "shop_service_fee", "", "", "", None);
        // The browse returns both categories even though the search argument names only
        // shop_service_fee.
        Assert.Equal([("shop_service_fee", 5.99m), ("skid_plate_removal", 15m)], charges.Select(charge => (charge.Category, charge.Price)));

        // An empty id creates a new owner entry, whose id is "owner_catalog:" followed by a
        // positive number.
        var entry = await api.SavePriceBookEntryAsync("", "oil_change", false, "Brake Check", 20m, true, "", None);
        Assert.Matches("^owner_catalog:[1-9][0-9]*$", entry.Id);
        Assert.True((await api.DeletePriceBookProductAsync(entry.Id, None)).Deleted);
    }
}
