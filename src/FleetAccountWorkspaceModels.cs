/*
 * Builds display-ready rows and filter summaries for a fleet account's invoice ledger.
 * FleetAccountLedgerRow.From first runs each order through FleetReceivablePolicy.Normalize, then
 * formats invoice, vehicle, money and status strings once. After construction only Order and
 * IsSelected change. Selection is allowed only on outstanding rows and is reported through
 * SelectionChanged. ApplyReceiptEmailStatus swaps in an updated copy of Order and raises
 * notifications for the email-derived properties.
 */
using System.Globalization;
using System.Windows;

namespace MelreVo;

public sealed record FleetInvoiceFilterCriteria(
    DateTime? DateFrom,
    DateTime? DateTo,
    string Year,
    string Make,
    string Model,
    string PlateOrVin)
{
    /// <summary>
    /// Unused text filters are empty strings, not null; ActiveCount and Summary read Length
    /// directly, so a null text value would throw.
    /// </summary>
    public static FleetInvoiceFilterCriteria Empty { get; } = new(null, null, "", "", "", "");

    /// <summary>
    /// Both date bounds together count as one filter; for example, DateFrom set plus Make "Ford"
    /// gives 2.
    /// </summary>
    public int ActiveCount => new[]
    {
        DateFrom.HasValue || DateTo.HasValue,
        Year.Length > 0,
        Make.Length > 0,
        Model.Length > 0,
        PlateOrVin.Length > 0
    }.Count(active => active);

    public string Summary
    {
        get
        {
            var parts = new List<string>();
            if (DateFrom.HasValue || DateTo.HasValue)
            {
                // Both bounds give an en-dash range in M/d/yyyy, and a single bound gives "From …"
                // or "Through …"; in the last branch DateTo must be set, because the outer check
                // passed and DateFrom is not set.
                parts.Add(DateFrom.HasValue && DateTo.HasValue
                    ? $"{DateFrom.Value:M/d/yyyy}–{DateTo.Value:M/d/yyyy}"
                    : DateFrom.HasValue
                        ? $"From {DateFrom.Value:M/d/yyyy}"
                        : $"Through {DateTo!.Value:M/d/yyyy}");
            }

            if (Year.Length > 0) parts.Add(Year);
            if (Make.Length > 0) parts.Add(Make);
            if (Model.Length > 0) parts.Add(Model);
            if (PlateOrVin.Length > 0) parts.Add($"Plate/VIN {PlateOrVin}");
            // Empty criteria produce an empty string.
            return string.Join(" · ", parts);
        }
    }
}

public sealed class FleetAccountLedgerRow : ObservableViewModel
{
    private bool isSelected;

    public FleetAccountLedgerRow(
        OrderSummary order,
        string invoice,
        string date,
        string vehicle,
        string vehicleMeta,
        string total,
        string paid,
        string balance,
        string status,
        bool isOutstanding)
    {
        Order = order;
        Invoice = invoice;
        Date = date;
        Vehicle = vehicle;
        VehicleMeta = vehicleMeta;
        Total = total;
        Paid = paid;
        Balance = balance;
        Status = status;
        IsOutstanding = isOutstanding;
    }

    public OrderSummary Order { get; private set; }
    public string Invoice { get; }
    public string Date { get; }
    public string Vehicle { get; }
    public string VehicleMeta { get; }
    public string Total { get; }
    public string Paid { get; }
    public string Balance { get; }
    public string Status { get; }
    public bool IsOutstanding { get; }
    /// <summary>
    /// The selection checkbox appears only on rows that still owe money.
    /// </summary>
    public Visibility SelectionVisibility => IsOutstanding ? Visibility.Visible : Visibility.Collapsed;
    public bool IsSelected
    {
        get => isSelected;
        set
        {
            // A paid row cannot be selected, because true is turned into false; if isSelected is
            // already false, SetProperty reports no change and no event fires.
            if (!IsOutstanding)
            {
                value = false;
            }

            if (!SetProperty(ref isSelected, value)) return;
            // Raised only on an actual change, so listeners never see repeat notifications for the
            // same state.
            SelectionChanged?.Invoke(this);
        }
    }

    public event Action<FleetAccountLedgerRow>? SelectionChanged;
    public string ActionLabel => IsOutstanding ? "Pay" : "View";
    public bool HasReceiptEmail => Order.HasReceiptEmail;
    public string EmailStatusTitle => HasReceiptEmail ? "SENT" : "NOT SENT";
    public string EmailStatusDetail => HasReceiptEmail
        ? FirstEmailDetail(Order.ReceiptEmailSentAt, Order.ReceiptEmailSentTo)
        : "Email invoice";

    public void ApplyReceiptEmailStatus(string? sentAt, string? sentTo, int sentCount)
    {
        // Order is a record, so `with` builds a new instance; the count is floored at 1 because a
        // recorded send implies at least one email, for example sentCount 0 becomes 1.
        Order = Order with
        {
            ReceiptEmailSentAt = sentAt,
            ReceiptEmailSentTo = sentTo,
            ReceiptEmailSentCount = Math.Max(1, sentCount)
        };
        // The email properties all read Order, so each one needs its own notification before
        // bindings refresh.
        OnPropertyChanged(nameof(Order));
        OnPropertyChanged(nameof(HasReceiptEmail));
        OnPropertyChanged(nameof(EmailStatusTitle));
        OnPropertyChanged(nameof(EmailStatusDetail));
    }

    /// <summary>
    /// Prefers the send time, then the recipient, then the generic "Sent".
    /// </summary>
    private static string FirstEmailDetail(string? sentAt, string? sentTo)
    {
        if (!string.IsNullOrWhiteSpace(sentAt)) return sentAt.Trim();
        if (!string.IsNullOrWhiteSpace(sentTo)) return sentTo.Trim();
        return "Sent";
    }

    public static FleetAccountLedgerRow From(OrderSummary order)
    {
        // Normalizing first keeps the money strings, the outstanding flag and the status
        // consistent with the same clamped amounts.
        order = FleetReceivablePolicy.Normalize(order);
        // Falls back to the order number when the invoice number is blank.
        var invoice = string.IsNullOrWhiteSpace(order.InvoiceNumber)
            ? order.OrderNumber
            : order.InvoiceNumber;
        // Joins the plate and a positive odometer, dropping blanks; for example, plate "ABC123"
        // and odometer 45210 give "ABC123 · 45,210 mi" under a comma-grouping culture.
        var vehicleMeta = string.Join(" · ", new[]
        {
            order.Plate,
            order.Odometer.HasValue && order.Odometer.Value > 0
                ? $"{order.Odometer:N0} mi"
                : ""
        }.Where(value => !string.IsNullOrWhiteSpace(value)));
        // A balance of half a cent or less counts as settled, so the row is not payable.
        var outstanding = order.BalanceDue > FleetReceivablePolicy.SettlementTolerance;
        // Shortens "PAID IN FULL" to "PAID" and passes the other statuses through.
        var status = FleetReceivablePolicy.Status(order) == "PAID IN FULL" ? "PAID" : FleetReceivablePolicy.Status(order);
        return new FleetAccountLedgerRow(
            order,
            invoice,
            order.Date,
            string.IsNullOrWhiteSpace(order.Vehicle) ? "Vehicle not recorded" : order.Vehicle,
            vehicleMeta,
            order.Total.ToString("C", CultureInfo.CurrentCulture),
            order.AmountPaid.ToString("C", CultureInfo.CurrentCulture),
            order.BalanceDue.ToString("C", CultureInfo.CurrentCulture),
            status,
            outstanding);
    }
}
