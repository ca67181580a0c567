/*
 * A view model for a fleet account workspace with four modes (orders, vehicles, activity and
 * detail), which are held in one mode string. Each Show method switches the mode, refills that
 * mode's collection and sets the header and empty-state texts. The Visibility properties are
 * computed from the mode and the collection counts, so they update only when SetMode or
 * NotifyEmpty raises change notifications. The detail panel reads from SelectedOrder, whose setter
 * notifies every derived Detail property. ShowVehicleVisits reuses ShowOrders and then overwrites
 * its texts.
 */
using System.Collections.ObjectModel;
using System.Windows;
using static System.Globalization.CultureInfo;

namespace MelreVo;

public sealed class FleetAccountWorkspaceWorkflow : ObservableViewModel
{
    /// <summary>
    /// Compared only against the literals "orders", "vehicles", "activity" and "detail", so any
    /// other value hides every panel; it starts as "orders", so the orders panel shows before
    /// anything is loaded.
    /// </summary>
    private string mode = "orders";
    private string statusText = "Fleet account";
    private string summaryText = "No account details loaded.";
    private string emptyTitle = "Nothing to show";
    private string emptySubtitle = "Account records will appear here.";
    private string visitCountText = "0";
    private string billedTotalText = "$0.00";
    private string receivedTotalText = "$0.00";
    private string remainingBalanceText = "$0.00";
    private OrderSummary? selectedOrder;
    /// <summary>
    /// Updates each ledger row whose order id matches, which may be none; the totals and texts of
    /// the workspace are left unchanged.
    /// </summary>
    public void ApplyReceiptEmailStatus(int orderId, string sentAt, string sentTo, int sentCount)
    {
        foreach (var row in Orders.Where(row => row.Order.Id == orderId))
            row.ApplyReceiptEmailStatus(sentAt, sentTo, sentCount);
    }

    public string StatusText
    {
        get => statusText;
        private set => SetProperty(ref statusText, value);
    }

    public string SummaryText
    {
        get => summaryText;
        private set => SetProperty(ref summaryText, value);
    }

    public string EmptyTitle
    {
        get => emptyTitle;
        private set => SetProperty(ref emptyTitle, value);
    }

    public string EmptySubtitle
    {
        get => emptySubtitle;
        private set => SetProperty(ref emptySubtitle, value);
    }

    public string VisitCountText
    {
        get => visitCountText;
        private set => SetProperty(ref visitCountText, value);

    }
    public ObservableCollection<FleetAccountLedgerRow> Orders { get; } = new();
    public string BilledTotalText
    {
        get => billedTotalText;
        private set => SetProperty(ref billedTotalText, value);

    }
    public string ReceivedTotalText
    {
        get => receivedTotalText;
        private set => SetProperty(ref receivedTotalText, value);

    }

    public string RemainingBalanceText
    {
        get => remainingBalanceText;
        private set => SetProperty(ref remainingBalanceText, value);

    }
    /// <summary>
    /// NotifyOrder runs only when SetProperty reports a change, so assigning the same order again
    /// raises no Detail notifications.
    /// </summary>
    public OrderSummary? SelectedOrder
    {
        get => selectedOrder;
        private set
        {
            if (SetProperty(ref selectedOrder, value))
                NotifyOrder();
        }
    }

    public Visibility OrdersVisibility
        => mode == "orders" ? Visibility.Visible : Visibility.Collapsed;
    public ObservableCollection<FleetVehicleLedgerRow> Vehicles { get; } = new();

    public Visibility VehiclesVisibility
        => mode == "vehicles" ? Visibility.Visible : Visibility.Collapsed;

    public Visibility ActivityVisibility
        => mode == "activity" ? Visibility.Visible : Visibility.Collapsed;

    public Visibility DetailVisibility
        => mode == "detail" ? Visibility.Visible : Visibility.Collapsed;

    /// <summary>
    /// Shown in both orders and activity modes, but not in vehicles or detail mode.
    /// </summary>
    public Visibility GeneralPaymentVisibility
        => mode is "orders" or "activity" ? Visibility.Visible : Visibility.Collapsed;

    /// <summary>
    /// Count can change without this property being notified, so each Show method calls NotifyEmpty
    /// after filling its collection.
    /// </summary>
    public Visibility OrdersEmptyVisibility
        => mode == "orders" && Orders.Count == 0 ? Visibility.Visible : Visibility.Collapsed;

    public Visibility VehiclesEmptyVisibility
        => mode == "vehicles" && Vehicles.Count == 0 ? Visibility.Visible : Visibility.Collapsed;
    public ObservableCollection<FleetActivityLedgerRow> Activity { get; } = new();

    public Visibility ActivityEmptyVisibility
        => mode == "activity" && Activity.Count == 0 ? Visibility.Visible : Visibility.Collapsed;

    /// <summary>
    /// Falls back from invoice number to order number to an em dash; whitespace-only values count
    /// as missing.
    /// </summary>
    public string DetailInvoice
        => SelectedOrder is { } order
            ? FirstNonBlank(order.InvoiceNumber, order.OrderNumber, "—")
            : "—";

    public string DetailDate
        => SelectedOrder?.Date ?? "—";

    public string DetailVehicle
        => SelectedOrder?.Vehicle ?? "Vehicle not recorded";

    /// <summary>
    /// Plate "ABC1", no VIN and odometer 12345 give "ABC1 · 12,345 mi" with en-US grouping; a null
    /// or zero odometer is left out.
    /// </summary>
    public string DetailVehicleMeta
        => SelectedOrder is { } order
            ? Join(order.Plate, order.Vin, order.Odometer is > 0 ? $"{order.Odometer:N0} mi" : "")
            : "";

    /// <summary>
    /// With no selected order the literal "$0.00" is returned whatever the culture, while a real
    /// amount uses the current culture's currency format.
    /// </summary>
    public string DetailTotal
        => SelectedOrder?.Total.ToString("C", CurrentCulture) ?? "$0.00";

    public string DetailPaid
        => SelectedOrder?.AmountPaid.ToString("C", CurrentCulture) ?? "$0.00";

    public string DetailBalance
        => SelectedOrder?.BalanceDue.ToString("C", CurrentCulture) ?? "$0.00";

    public string DetailPaymentStatus
        => SelectedOrder is { } order
            ? FleetReceivablePolicy.Status(order)
            : "PAYMENT DUE";

    /// <summary>
    /// Balances of half a cent or less count as paid, so a balance of 0.004 shows the paid marker
    /// instead. With no order, both lifted comparisons on null are false, so both panels collapse.
    /// </summary>
    public Visibility DetailPaymentVisibility
        => SelectedOrder?.BalanceDue > 0.005M
            ? Visibility.Visible
            : Visibility.Collapsed;

    public Visibility DetailPaidVisibility
        => SelectedOrder?.BalanceDue <= 0.005M
            ? Visibility.Visible
            : Visibility.Collapsed;

    /// <summary>
    /// Rows are the given orders, normalized and sorted by descending Id; outstandingOnly changes
    /// only the texts and never filters. SetMode notified the empty states against the old counts,
    /// which is why NotifyEmpty runs again at the end.
    /// </summary>
    public void ShowOrders(IEnumerable<OrderSummary> orders, bool outstandingOnly)
    {
        SetMode("orders");
        Orders.Clear();
        foreach (var order in orders.Select(FleetReceivablePolicy.Normalize).OrderByDescending(order => order.Id))
            Orders.Add(FleetAccountLedgerRow.From(order));

        // The remaining balance sums BalanceDue, not Total minus AmountPaid. Totals of 100 and 50
        // with 100 and 20 paid give $150.00 billed, $120.00 received and $30.00 remaining, if
        // BalanceDue matches.
        var remainingBalance = Orders.Sum(row => row.Order.BalanceDue);
        VisitCountText = Orders.Count.ToString("N0", CurrentCulture);
        BilledTotalText = Orders.Sum(row => row.Order.Total).ToString("C", CurrentCulture);
        ReceivedTotalText = Orders.Sum(row => row.Order.AmountPaid).ToString("C", CurrentCulture);
        RemainingBalanceText = remainingBalance.ToString("C", CurrentCulture);
        StatusText = outstandingOnly ? "Outstanding fleet invoices" : "Completed fleet visits";
        SummaryText = outstandingOnly
            ? $"{Orders.Count:N0} invoice(s) · {remainingBalance:C} due"
            : $"{Orders.Count:N0} completed visit(s) · {Orders.Sum(row => row.Order.Total):C} total";
        EmptyTitle = outstandingOnly ? "No outstanding invoices" : "No completed visits";
        EmptySubtitle = outstandingOnly
            ? "Every completed fleet invoice is paid."
            : "Completed fleet visits will appear here.";
        NotifyEmpty();
    }

    /// <summary>
    /// Orders without a positive VehicleId are dropped, and these orders are not normalized, unlike
    /// in ShowOrders. GroupBy keeps vehicles in the order of their first appearance in the input.
    /// </summary>
    public void ShowVehicles(IEnumerable<OrderSummary> orders)
    {
        SetMode("vehicles");
        Vehicles.Clear();

        var grouped = orders
            .Where(order => order.VehicleId is > 0)
            .GroupBy(order => order.VehicleId!.Value)
            .Select(group =>
            {
                // The name, plate, VIN and date come from the group's highest-Id order, while the
                // visit count and total cover every order in the group.
                var latest = group.OrderByDescending(order => order.Id).First();
                var total = group.Sum(order => order.Total);
                return new FleetVehicleLedgerRow(
                    group.Key,
                    FirstNonBlank(latest.Vehicle, "Vehicle not recorded"),
                    FirstNonBlank(latest.Plate, "No plate"),
                    FirstNonBlank(latest.Vin, "VIN not recorded"),
                    group.Count(),
                    latest.Date,
                    total.ToString("C", CurrentCulture));
            });

        foreach (var vehicle in grouped)
            Vehicles.Add(vehicle);

        StatusText = "Fleet vehicles";
        SummaryText = Vehicles.Count == 1
            ? "1 vehicle with recorded account activity"
            : $"{Vehicles.Count:N0} vehicles with recorded account activity";
        EmptyTitle = "No fleet vehicles";
        EmptySubtitle = "Vehicles appear after their first fleet order is recorded.";
        NotifyEmpty();
    }

    /// <summary>
    /// The visits are copied to an array because they are enumerated several times. StatusText uses
    /// the Vehicle of the first input item, not the newest; it falls back only when that value is
    /// null, so a blank name is kept.
    /// </summary>
    public void ShowVehicleVisits(IEnumerable<OrderSummary> visits)
    {
        var array = visits.ToArray();
        ShowOrders(array, false);
        StatusText = array.FirstOrDefault()?.Vehicle ?? "Vehicle visits";
        SummaryText = array.Length == 1
            ? "1 completed visit"
            : $"{array.Length:N0} completed visits";
        EmptyTitle = "No completed visits for this vehicle";
        EmptySubtitle = "Completed services for this fleet vehicle will appear here.";
        NotifyEmpty();
    }
    /// <summary>
    /// Rows keep the input order without sorting. Amounts are summed by absolute value, so a -40
    /// payment and a 60 charge give "$60.00 charges · $40.00 payments".
    /// </summary>
    public void ShowActivity(IEnumerable<FleetAccountTransactionSummary> transactions)
    {
        SetMode("activity");
        Activity.Clear();
        foreach (var transaction in transactions)
            Activity.Add(FleetActivityLedgerRow.From(transaction));

        var charges = Activity.Where(row => !row.IsPayment).Sum(row => Math.Abs(row.Transaction.Amount));
        var payments = Activity.Where(row => row.IsPayment).Sum(row => Math.Abs(row.Transaction.Amount));
        StatusText = "Account activity";
        SummaryText = $"{Activity.Count:N0} entries · {charges:C} charges · {payments:C} payments";
        EmptyTitle = "No account activity";
        EmptySubtitle = "Fleet charges and payments will appear here.";
        NotifyEmpty();
    }

    /// <summary>
    /// The mode is switched first so the detail panel appears; the Orders collection is left
    /// untouched for a later return to orders.
    /// </summary>
    public void ShowOrderDetail(OrderSummary order)
    {
        SetMode("detail");
        SelectedOrder = FleetReceivablePolicy.Normalize(order);
        StatusText = FirstNonBlank(SelectedOrder.InvoiceNumber, SelectedOrder.OrderNumber, "Fleet visit");
        // Blank parts are skipped, so an order with only a date shows just that date.
        SummaryText = Join(SelectedOrder.Date, SelectedOrder.Vehicle, SelectedOrder.Plate);
    }

    /// <summary>
    /// One switch can change up to three panel visibilities, so all of them are notified; the
    /// Detail properties are notified only through SelectedOrder.
    /// </summary>
    private void SetMode(string value)
    {
        mode = value;
        OnPropertyChanged(nameof(OrdersVisibility));
        OnPropertyChanged(nameof(VehiclesVisibility));
        OnPropertyChanged(nameof(ActivityVisibility));
        OnPropertyChanged(nameof(DetailVisibility));
        OnPropertyChanged(nameof(GeneralPaymentVisibility));
        NotifyEmpty();
    }

    private void NotifyEmpty()
    {
        OnPropertyChanged(nameof(OrdersEmptyVisibility));
        OnPropertyChanged(nameof(VehiclesEmptyVisibility));
        OnPropertyChanged(nameof(ActivityEmptyVisibility));
    }

    private void NotifyOrder()
    {
        OnPropertyChanged(nameof(DetailInvoice));
        OnPropertyChanged(nameof(DetailDate));
        OnPropertyChanged(nameof(DetailVehicle));
        OnPropertyChanged(nameof(DetailVehicleMeta));
        OnPropertyChanged(nameof(DetailTotal));
        OnPropertyChanged(nameof(DetailPaid));
        OnPropertyChanged(nameof(DetailBalance));
        OnPropertyChanged(nameof(DetailPaymentStatus));
        OnPropertyChanged(nameof(DetailPaymentVisibility));
        OnPropertyChanged(nameof(DetailPaidVisibility));
    }

    /// <summary>
    /// Returns an empty string when every value is null or whitespace.
    /// </summary>
    private static string FirstNonBlank(params string?[] values)
        => values.FirstOrDefault(value => !string.IsNullOrWhiteSpace(value)) ?? "";

    /// <summary>
    /// Join("ABC1", null, " ") gives "ABC1", with no dangling separators.
    /// </summary>
    private static string Join(params string?[] values)
        => string.Join(" · ", values.Where(value => !string.IsNullOrWhiteSpace(value)));
}

/// <summary>
/// One row per vehicle, with the service total already formatted as currency in ShowVehicles.
/// </summary>
public sealed record FleetVehicleLedgerRow(
    int VehicleId,
    string Vehicle,
    string Plate,
    string Vin,
    int VisitCount,
    string LastVisit,
    string ServiceTotal)
{
    /// <summary>
    /// Gives "1 visit" for one visit and "1,200 visits" for 1200 in en-US grouping.
    /// </summary>
    public string VisitCountText => VisitCount == 1 ? "1 visit" : $"{VisitCount:N0} visits";
}
