/*
 * Keeps orders, quotes and their invoice lines in the in-memory orders dictionary and answers the
 * back office's order calls from it. Changes to lines, customer and vehicle, status or discount go
 * through EditableOrder, which refuses finalized orders, while notes and closeout data use
 * FindOrder and so can still be saved after closing. Totals are never stored: Totals recomputes
 * them from the saved lines and discount intent on every read, and OrderResult, Summary and
 * OpenSummary all call it. Lines leave the class only as copies made by CopyLine, and edits put
 * the replacement at the old line's position so invoice order and ServerItemId are kept. Lists are
 * cut by Page, which returns one row beyond the requested page.
 */
namespace MelreVo;

/// <summary>
/// Orders, quotes and invoice lines of the in-process back office. Totals always come from the
/// program's own invoice policy over the saved lines, so they are what the screen would show.
/// </summary>
public sealed partial class MockTechApiClient : ITechApiClient
{
    /// <summary>
    /// Passed as the coupon mode on every totals calculation, so every order here is totalled with
    /// the same mode, and changing it changes every total and summary at once.
    /// </summary>
    private const string DiscountCouponMode = "after_tax";

    /// <summary>
    /// Throws rather than returning null, so any public call given an unknown order id fails with
    /// this message before touching state.
    /// </summary>
    private MockOrder FindOrder(int orderId) =>
        orders.TryGetValue(orderId, out var order)
            ? order
            : throw new InvalidOperationException("The order was not found.");

    /// <summary>
    /// An order that can still be changed: a closed or voided one refuses every edit.
    /// </summary>
    private MockOrder EditableOrder(int orderId)
    {
        // The lookup comes first, so a missing order reports not found rather than closed.
        var order = FindOrder(orderId);
        return order.IsFinalized
            ? throw new InvalidOperationException("This order is already closed and cannot be changed.")
            : order;
    }

    /// <summary>
    /// Linear search over customers; an order with no CustomerId, or with one that matches no
    /// customer, yields null, and callers fall back to empty text or to 0.
    /// </summary>
    private CustomerSummary? CustomerOf(MockOrder order) => customers.FirstOrDefault(customer => customer.Id == order.CustomerId);

    /// <summary>
    /// Same lookup for the vehicle; a quick sale started without a vehicle gets null here until one
    /// is attached.
    /// </summary>
    private VehicleSummary? VehicleOf(MockOrder order) => vehicles.FirstOrDefault(vehicle => vehicle.Id == order.VehicleId);

    /// <summary>
    /// A matched customer's name wins even on a walk-in order; with no match, walk-in orders read
    /// "Walk-In" and others an empty string.
    /// </summary>
    private string CustomerName(MockOrder order) =>
        CustomerOf(order)?.DisplayName ?? (order.IsWalkIn ? "Walk-In" : "");

    /// <summary>
    /// Recomputed on every call from the live lines, so a line edit, discount change or fleet
    /// change shows in the next result with no stored total to refresh. Tax exemption applies only
    /// when the fleet account exists, has a profile and that profile is exempt; a missing account
    /// or profile counts as taxable. The policy's result is copied with the order's own coupon code
    /// set on it.
    /// </summary>
    private OrderTotalsResult Totals(MockOrder order) =>
        VisibleInvoiceTotalsPolicy.Calculate(
            order.Lines,
            0m,
            order.DiscountLabel,
            DiscountCouponMode,
            order.DiscountIntentType,
            order.DiscountIntentValue,
            StoreTaxRate,
            FleetAccountOf(order.FleetAccountId)?.Profile?.TaxExempt == true) with { CouponCode = order.CouponCode };

    /// <summary>
    /// Builds the reply of every write: the total is recomputed through Totals, and when a line is
    /// given, its id, line total and a fresh copy are included, so the caller never holds the
    /// stored line. OpenedAt is written in the sortable "s" form with the invariant culture, so it
    /// reads the same under any regional settings.
    /// </summary>
    private OrderCreateResult OrderResult(MockOrder order, InvoiceLine? item = null, string message = "", bool resumedExisting = false) =>
        new(
            order.Id,
            order.Number,
            Totals(order).Total,
            item?.ServerItemId,
            message,
            order.OpenedAt.ToString("s", System.Globalization.CultureInfo.InvariantCulture),
            item?.LineTotal,
            order.InvoiceNumber,
            false,
            item is null ? null : CopyLine(item, item.Quantity),
            false,
            resumedExisting);

    /// <summary>
    /// Lines are handed out as copies, since the screens edit the lines they hold in place.
    /// </summary>
    private static InvoiceLine CopyLine(
        InvoiceLine line,
        decimal quantity,
        decimal? baseQuarts = null,
        decimal? basePrice = null,
        decimal? extraQuartPrice = null,
        decimal? refundedAmount = null) =>
        new()
        {
            Key = line.Key,
            ServerItemId = line.ServerItemId,
            StockItemId = line.StockItemId,
            ProductReference = line.ProductReference,
            PersistEnteredPricing = line.PersistEnteredPricing,
            PricingBrand = line.PricingBrand,
            OilType = line.OilType,
            Viscosity = line.Viscosity,
            Category = line.Category,
            Name = line.Name,
            ReceiptLabel = line.ReceiptLabel,
            Quantity = quantity,
            UnitPrice = line.UnitPrice,
            Taxable = line.Taxable,
            QuantityLocked = line.QuantityLocked,
            PriceLocked = line.PriceLocked,
            PricingMode = line.PricingMode,
            PricingDetail = line.PricingDetail,
            BaseQuarts = baseQuarts ?? line.BaseQuarts,
            BasePrice = basePrice ?? line.BasePrice,
            ExtraQuartPrice = extraQuartPrice ?? line.ExtraQuartPrice,
            RefundedAmount = refundedAmount ?? line.RefundedAmount,
            RefundedTaxAmount = line.RefundedTaxAmount,
            PersistedLineTotal = line.PersistedLineTotal
        };

    /// <summary>
    /// Matches on ServerItemId, the id given out when a line is added or a package extra is
    /// created, and throws when the line is gone, for example after a delete or a bulk clear.
    /// </summary>
    private static InvoiceLine FindLine(MockOrder order, int itemId) =>
        order.Lines.FirstOrDefault(line => line.ServerItemId == itemId)
            ?? throw new InvalidOperationException("The invoice line was not found.");

    /// <summary>
    /// Writes the replacement at the old line's index so invoice order is kept; the old line must
    /// still be in the list, because a missing one gives index -1 and the list indexer throws.
    /// Callers pass a line just returned by FindLine.
    /// </summary>
    private static void ReplaceLine(MockOrder order, InvoiceLine old, InvoiceLine replacement) =>
        order.Lines[order.Lines.IndexOf(old)] = replacement;

    /// <summary>
    /// Flattens the order with its customer and vehicle into one record; each missing text field
    /// becomes an empty string and a missing customer id becomes 0, so these fields never reach the
    /// screen as null.
    /// </summary>
    private OrderIdentitySummary Identity(MockOrder order)
    {
        var customer = CustomerOf(order);
        var vehicle = VehicleOf(order);
        return new OrderIdentitySummary(
            order.Id,
            order.Number,
            customer?.Id ?? 0,
            CustomerName(order),
            order.IsWalkIn,
            order.VehicleId,
            vehicle?.DisplayName ?? "",
            vehicle?.Plate ?? "",
            vehicle?.PlateState ?? "",
            vehicle?.Vin ?? "",
            vehicle?.Year ?? "",
            vehicle?.Make ?? "",
            vehicle?.Model ?? "",
            vehicle?.Trim ?? "",
            vehicle?.Engine ?? "",
            order.Odometer,
            order.OpenedAt.ToString("s", System.Globalization.CultureInfo.InvariantCulture),
            customer?.Email ?? "",
            order.InvoiceNumber,
            vehicle?.VehicleIdentifierLabel ?? "",
            vehicle?.VehicleIdentifierValue ?? "",
            customer?.Phone ?? "",
            customer?.Address ?? "",
            customer?.City ?? "",
            customer?.State ?? "",
            customer?.PostalCode ?? "",
            null,
            null,
            0,
            order.FleetAccountId);
    }

    /// <summary>
    /// Row of the open-order and quote lists, carrying the list's own fields, a full Identity
    /// record and a total recomputed through Totals.
    /// </summary>
    private OpenOrderSummary OpenSummary(MockOrder order)
    {
        var vehicle = VehicleOf(order);
        return new OpenOrderSummary(
            order.Id,
            order.Number,
            vehicle?.DisplayName ?? "",
            CustomerName(order),
            "",
            Totals(order).Total,
            order.VehicleId,
            vehicle?.Plate ?? "",
            vehicle?.Vin ?? "",
            order.IsQuickSale,
            order.Odometer,
            order.IsWalkIn,
            order.Status,
            order.FleetAccountId,
            FleetAccountOf(order.FleetAccountId)?.Name ?? "",
            Identity(order),
            order.OpenedAt.ToString("s", System.Globalization.CultureInfo.InvariantCulture),
            order.InvoiceNumber);
    }

    /// <summary>
    /// Distinct display names of the order's payments joined with commas, in order of first
    /// appearance: payments shown as A, A and B read "A, B", and an order without payments gives an
    /// empty string.
    /// </summary>
    private static string PaymentMethodText(MockOrder order) =>
        string.Join(", ", order.Payments.Select(payment => payment.DisplayPaymentMethod).Distinct());

    /// <summary>
    /// Ledger row of an order. Date falls back to the opening time while ClosedAt is null and is
    /// written MM/dd/yyyy in the invariant culture, while the timestamp fields use the sortable
    /// form.
    /// </summary>
    private OrderSummary Summary(MockOrder order)
    {
        var vehicle = VehicleOf(order);
        var total = Totals(order).Total;
        var paid = order.Payments.Sum(payment => payment.Amount);
        var closedOrOpened = order.ClosedAt ?? order.OpenedAt;
        // Payment status checks refunds first: with nothing refunded a finalized order is paid and
        // any other unpaid; a refund at or above the total, such as 80 of 80, is refunded;
        // anything between, such as 30 of 80, is partially refunded. Balance due is 0 once
        // finalized and otherwise the unpaid rest, never below 0: total 100 with 40 paid leaves
        // 60, with 120 paid leaves 0.
        return new OrderSummary
        {
            Id = order.Id,
            OrderNumber = order.Number,
            InvoiceNumber = order.InvoiceNumber,
            Date = closedOrOpened.ToString("MM/dd/yyyy", System.Globalization.CultureInfo.InvariantCulture),
            OpenedAt = order.OpenedAt.ToString("s", System.Globalization.CultureInfo.InvariantCulture),
            ClosedAt = order.ClosedAt?.ToString("s", System.Globalization.CultureInfo.InvariantCulture) ?? "",
            VoidedAt = order.VoidedAt?.ToString("s", System.Globalization.CultureInfo.InvariantCulture) ?? "",
            Status = order.Status,
            PaymentStatus = order.RefundedTotal <= 0m ? (order.IsFinalized ? "paid" : "unpaid")
                : order.RefundedTotal >= total ? "refunded" : "partially_refunded",
            PaymentMethod = PaymentMethodText(order),
            PaymentReference = order.PaymentReference,
            Total = total,
            AmountPaid = paid,
            BalanceDue = order.IsFinalized ? 0m : Math.Max(0m, total - paid),
            RefundedTotal = order.RefundedTotal,
            FleetPaid = order.Payments.Any(payment => payment.FleetAccountId is not null),
            Customer = CustomerName(order),
            VehicleId = order.VehicleId,
            Vehicle = vehicle?.DisplayName ?? "",
            VehicleYear = vehicle?.Year ?? "",
            VehicleMake = vehicle?.Make ?? "",
            VehicleModel = vehicle?.Model ?? "",
            Plate = vehicle?.Plate ?? "",
            Vin = vehicle?.Vin ?? "",
            Odometer = order.Odometer,
            CashierName = order.CashierName,
            PitName = order.PitName,
            ReceiptNotes = order.ReceiptNotes,
            PrivateComments = order.PrivateComments,
            Recommendations = order.Recommendations,
            RecallSessionId = order.RecallSessionId,
            RecallRevision = order.RecallRevision,
            RecallBalanceDelta = order.RecallBalanceDelta,
            RecallReason = order.RecallReason
        };
    }

    /// <summary>
    /// One page of a list, with one row past the page when a further page exists, as the screens
    /// tell a next page by that extra row.
    /// </summary>
    private static T[] Page<T>(IEnumerable<T> rows, int page, int pageSize) =>
        rows.Skip((Math.Max(1, page) - 1) * Math.Max(1, pageSize)).Take(Math.Max(1, pageSize) + 1).ToArray();

    /// <summary>
    /// Whether a date falls in a period of the order lists ("today", "yesterday", "current_week",
    /// "current_month", "custom:from:to"; anything else is every date).
    /// </summary>
    private static bool InPeriod(DateTime date, string period)
    {
        // Read once, so every comparison below uses the same day.
        var today = DateTime.Today;
        // Custom ranges are tried before the named periods and compared by calendar day with both
        // ends included, so a range from one day to itself covers that whole day.
        if (OrderHistoryPresentation.TryParseClosedOrderCustomPeriod(period, out var from, out var to))
        {
            var day = DateOnly.FromDateTime(date);
            return day >= from && day <= to;
        }

        // The week starts on Sunday, as DayOfWeek numbers Sunday 0: on a Wednesday the range runs
        // from three days back up to today, and on a Sunday it is today alone. An unknown or empty
        // period matches every date.
        return period switch
        {
            "today" => date.Date == today,
            "yesterday" => date.Date == today.AddDays(-1),
            "current_week" => date.Date >= today.AddDays(-(int)today.DayOfWeek) && date.Date <= today,
            "current_month" => date.Year == today.Year && date.Month == today.Month,
            _ => true
        };
    }

    /// <summary>
    /// Case-insensitive substring test; a null field is read as empty, so it never matches a
    /// non-empty query.
    /// </summary>
    private static bool Has(string? value, string query) =>
        (value ?? "").Contains(query, StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Finalized orders, newest first. "closed_today" lists a period of the ledger; the invoice
    /// finder's fields match that field alone; any other mode (reprint) matches the query against
    /// number, plate, VIN and customer.
    /// </summary>
    public Task<IReadOnlyList<OrderSummary>> SearchOrdersAsync(string mode, string query, string period, int page, int pageSize, CancellationToken cancellationToken)
    {
        // A null query is treated as empty and surrounding spaces are dropped; an empty query
        // keeps every finalized order of the period whatever the mode.
        var text = (query ?? "").Trim();
        // Only closed_today uses the closed-order period rules; every other mode, the field
        // searches included, normalizes the period as a reprint search does.
        var normalizedPeriod = mode == "closed_today"
            ? OrderHistoryPresentation.NormalizeClosedOrderPeriod(period)
            : OrderHistoryPresentation.NormalizeReprintPeriod(period);
        // An order's date is its closing time, or its opening time when it has none, both for the
        // period test and for the newest-first sort below.
        var rows = orders.Values
            .Where(order => order.IsFinalized && InPeriod(order.ClosedAt ?? order.OpenedAt, normalizedPeriod))
            .Where(order =>
            {
                var customer = CustomerOf(order);
                var vehicle = VehicleOf(order);
                // The invoice_number field matches either the invoice number or the order number,
                // so a number taken from either place finds the order.
                return text.Length == 0 || mode switch
                {
                    "vin" => Has(vehicle?.Vin, text),
                    "plate" => Has(vehicle?.Plate, text),
                    "customer_name" => Has(CustomerName(order), text),
                    "email" => Has(customer?.Email, text),
                    "address" => Has(customer?.Address, text),
                    "invoice_number" => Has(order.InvoiceNumber, text) || Has(order.Number, text),
                    _ => Has(order.InvoiceNumber, text) || Has(order.Number, text) || Has(vehicle?.Plate, text)
                        || Has(vehicle?.Vin, text) || Has(CustomerName(order), text)
                };
            })
            .OrderByDescending(order => order.ClosedAt ?? order.OpenedAt)
            .Select(Summary);
        // Paged after sorting, so page 2 of size 20 returns the rows ranked 21 to 41, the 41st
        // only showing that a next page exists. A page or size below 1 is read as 1.
        return Task.FromResult<IReadOnlyList<OrderSummary>>(Page(rows, page, pageSize));
    }

    /// <summary>
    /// The back office is in this process, so its answer is always the current one and there is
    /// no older copy to show first.
    /// </summary>
    public Task<IReadOnlyList<OrderSummary>> TryGetCachedSearchOrdersAsync(string mode, string query, string period, int page, int pageSize, CancellationToken cancellationToken) =>
        SearchOrdersAsync(mode, query, period, page, pageSize, cancellationToken);

    /// <summary>
    /// A refresh has nothing to reload either and simply reruns the search.
    /// </summary>
    public Task<IReadOnlyList<OrderSummary>> RefreshSearchOrdersCacheAsync(string mode, string query, string period, int page, int pageSize, CancellationToken cancellationToken) =>
        SearchOrdersAsync(mode, query, period, page, pageSize, cancellationToken);

    /// <summary>
    /// Voided orders count as transactions of no value; refunds lower the period total.
    /// </summary>
    public Task<TransactionPeriodSummary> GetTransactionPeriodSummaryAsync(string period, CancellationToken cancellationToken)
    {
        // Always uses the closed-order period rules, whichever screen asks.
        var normalizedPeriod = OrderHistoryPresentation.NormalizeClosedOrderPeriod(period);
        var finalized = orders.Values
            .Where(order => order.IsFinalized && InPeriod(order.ClosedAt ?? order.OpenedAt, normalizedPeriod))
            .ToArray();
        // Each non-voided order adds its recomputed total plus its recall balance change minus its
        // refunds: total 100, recall change 10 and refunds 25 add 85. The count below is taken
        // from the array before this filter.
        var total = finalized
            .Where(order => !OrderHistoryPresentation.IsVoidedOrderStatus(order.Status))
            .Sum(order => Totals(order).Total + order.RecallBalanceDelta - order.RefundedTotal);
        return Task.FromResult(new TransactionPeriodSummary(total, finalized.Length));
    }

    /// <summary>
    /// Only status "open" is listed, so quotes and finalized orders stay out; rows come oldest
    /// first by opening time.
    /// </summary>
    public Task<IReadOnlyList<OpenOrderSummary>> GetOpenOrdersAsync(CancellationToken cancellationToken) =>
        Task.FromResult<IReadOnlyList<OpenOrderSummary>>(orders.Values
            .Where(order => order.Status == "open")
            .OrderBy(order => order.OpenedAt)
            .Select(OpenSummary)
            .ToArray());

    public Task<IReadOnlyList<OpenOrderSummary>> GetQuotesAsync(string query, CancellationToken cancellationToken)
    {
        // A null query counts as empty and lists every quote.
        var text = (query ?? "").Trim();
        // The query is matched against the built summary row, so it searches the displayed order
        // number, customer name, vehicle name and plate; rows come by descending order id.
        return Task.FromResult<IReadOnlyList<OpenOrderSummary>>(orders.Values
            .Where(order => order.Status == "quote")
            .Select(OpenSummary)
            .Where(quote => text.Length == 0 || Has(quote.OrderNumber, text) || Has(quote.Customer, text)
                || Has(quote.Vehicle, text) || Has(quote.Plate, text))
            .OrderByDescending(quote => quote.Id)
            .ToArray());
    }

    /// <summary>
    /// Every closed visit of the vehicle, whichever customer owned it then, newest first.
    /// </summary>
    public Task<IReadOnlyList<OrderSummary>> GetVehicleOrdersAsync(int vehicleId, int customerId, int page, int pageSize, CancellationToken cancellationToken) =>
        Task.FromResult<IReadOnlyList<OrderSummary>>(Page(
            orders.Values
                .Where(order => order.IsFinalized && order.VehicleId == vehicleId)
                .OrderByDescending(order => order.ClosedAt)
                .Select(Summary),
            page,
            pageSize));

    /// <summary>
    /// Same answer as the plain call, since the data held in this process has no stale copy to
    /// bypass.
    /// </summary>
    public Task<IReadOnlyList<OrderSummary>> GetVehicleOrdersFreshAsync(int vehicleId, int customerId, int page, int pageSize, CancellationToken cancellationToken) =>
        GetVehicleOrdersAsync(vehicleId, customerId, page, pageSize, cancellationToken);

    /// <summary>
    /// Found by order id alone; the vehicle and customer ids do not narrow the lookup, and an
    /// unknown order throws through FindOrder. Lines are handed out as copies, and the closing time
    /// is empty text while the order is still open.
    /// </summary>
    public Task<VehicleOrderDetailResult> GetVehicleOrderDetailAsync(int vehicleId, int customerId, int orderId, CancellationToken cancellationToken)
    {
        var order = FindOrder(orderId);
        return Task.FromResult(new VehicleOrderDetailResult(
            order.Lines.Select(line => CopyLine(line, line.Quantity)).ToArray(),
            Totals(order),
            PaymentMethodText(order),
            order.PaymentReference,
            order.ClosedAt?.ToString("s", System.Globalization.CultureInfo.InvariantCulture) ?? "",
            TestLocationName,
            order.Odometer,
            order.ReceiptNotes,
            order.Inspection,
            CashierName: order.CashierName,
            PitName: order.PitName,
            PrivateComments: order.PrivateComments,
            Recommendations: order.Recommendations,
            Payments: PaymentResults(order.Payments)));
    }

    public Task<VehicleOrderDetailResult> GetVehicleOrderDetailFreshAsync(int vehicleId, int customerId, int orderId, CancellationToken cancellationToken) =>
        GetVehicleOrderDetailAsync(vehicleId, customerId, orderId, cancellationToken);

    /// <summary>
    /// Copies each line with its own quantity, so the caller can edit the returned lines without
    /// changing the order.
    /// </summary>
    public Task<IReadOnlyList<InvoiceLine>> GetOrderItemsAsync(int orderId, CancellationToken cancellationToken) =>
        Task.FromResult<IReadOnlyList<InvoiceLine>>(FindOrder(orderId).Lines.Select(line => CopyLine(line, line.Quantity)).ToArray());

    /// <summary>
    /// Computed fresh on each call through Totals.
    /// </summary>
    public Task<OrderTotalsResult> GetOrderTotalsAsync(int orderId, CancellationToken cancellationToken) =>
        Task.FromResult(Totals(FindOrder(orderId)));

    /// <summary>
    /// Nothing is cached here, so this returns the same live calculation.
    /// </summary>
    public Task<OrderTotalsResult> GetCachedOrderTotalsAsync(int orderId, CancellationToken cancellationToken) =>
        GetOrderTotalsAsync(orderId, cancellationToken);

    /// <summary>
    /// An unknown order throws through FindOrder instead of yielding an empty identity.
    /// </summary>
    public Task<OrderIdentitySummary> GetOrderIdentityAsync(int orderId, CancellationToken cancellationToken) =>
        Task.FromResult(Identity(FindOrder(orderId)));

    /// <summary>
    /// Lines whose catalog product now has another price than the line was sold at.
    /// </summary>
    public Task<OrderPriceImpactResult> GetOrderPriceImpactAsync(int orderId, CancellationToken cancellationToken)
    {
        // A line counts when some catalog product's Id equals its ProductReference and that
        // product's Price differs from the line's UnitPrice; a line with no matching product is
        // never counted. Names are returned as they stand, so two affected lines of the same name
        // both appear.
        var affected = FindOrder(orderId).Lines
            .Where(line => catalog.Any(product =>
                product.Id == line.ProductReference && product.Price != line.UnitPrice))
            .Select(line => line.Name)
            .ToArray();
        // The flag and the count both come from the same array, so the flag is true exactly when
        // the count is above 0.
        return Task.FromResult(new OrderPriceImpactResult(affected.Length > 0, affected.Length, affected));
    }

    /// <summary>
    /// Shared by quick sales and vehicle orders; the id comes from NextId, the same source that
    /// numbers invoice lines.
    /// </summary>
    private MockOrder NewOrder(bool isQuickSale, int? customerId, int? vehicleId, int? odometer, bool isWalkIn, int? fleetAccountId)
    {
        var order = new MockOrder
        {
            Id = NextId(),
            IsQuickSale = isQuickSale,
            CustomerId = customerId,
            VehicleId = vehicleId,
            Odometer = odometer,
            IsWalkIn = isWalkIn,
            FleetAccountId = fleetAccountId
        };
        // Stored before returning, so the new order appears in the lists and can be edited by its
        // id at once.
        orders[order.Id] = order;
        return order;
    }

    /// <summary>
    /// A quick sale has no vehicle and is a walk-in exactly when no customer is given; the fleet
    /// account is taken from the given summary's id.
    /// </summary>
    public Task<OrderCreateResult> CreateQuickOrderAsync(int? odometer, CancellationToken cancellationToken, CustomerSummary? customer = null, FleetAccountSummary? fleetAccount = null) =>
        Task.FromResult(OrderResult(NewOrder(true, customer?.Id, null, odometer, customer is null, fleetAccount?.Id), message: "Quick sale started."));

    /// <summary>
    /// A vehicle that already has an open order resumes that order instead of opening a second.
    /// </summary>
    public Task<OrderCreateResult> StartOrderAsync(int vehicleId, int? customerId, int? odometer, bool isWalkIn, int? fleetAccountId, CancellationToken cancellationToken)
    {
        // Looked up before anything else, since its record supplies the owner, odometer and fleet
        // account used when the caller gives none.
        var vehicle = FindVehicle(vehicleId);
        // Only an order with status open counts; a quote for the same vehicle does not stop a new
        // order from starting.
        var existing = orders.Values.FirstOrDefault(order => order.Status == "open" && order.VehicleId == vehicleId);
        if (existing is not null)
        {
            // The resumed order is returned unchanged: the given customer, odometer, walk-in flag
            // and fleet account are not applied to it.
            return Task.FromResult(OrderResult(existing, message: "The open order of this vehicle was resumed.", resumedExisting: true));
        }

        // The vehicle's stored odometer is updated only when a reading is given and a new order is
        // actually started.
        if (odometer is not null)
        {
            SaveVehicle(vehicle with { Odometer = odometer });
        }

        // Fallbacks: with no customer id the vehicle's owner is used when that id is above 0, else
        // none; with no odometer the vehicle's reading; with no fleet account the vehicle's.
        var started = NewOrder(false, customerId ?? (vehicle.CustomerId > 0 ? vehicle.CustomerId : null), vehicleId, odometer ?? vehicle.Odometer, isWalkIn, fleetAccountId ?? vehicle.FleetAccountId);
        return Task.FromResult(OrderResult(started, message: "Order started."));
    }

    public Task<OrderCreateResult> AttachOrderContextAsync(int orderId, int? customerId, int? vehicleId, CancellationToken cancellationToken, int? odometer = null, bool updateVehicleOwner = false, int? fleetAccountId = null, string fleetAccountClientKey = "", bool updateFleetAccount = false, bool clearVehicle = false, int? expectedVehicleCustomerId = null)
    {
        // Every change below needs an editable order, so a closed order rejects the whole call
        // before anything is set.
        var order = EditableOrder(orderId);
        // Attaching a customer also clears the walk-in flag; a null customerId leaves both as they
        // are.
        if (customerId is not null)
        {
            order.CustomerId = customerId;
            order.IsWalkIn = false;
        }

        // clearVehicle wins over vehicleId: when both are given, the vehicle is removed and the id
        // is ignored.
        if (clearVehicle)
        {
            order.VehicleId = null;
        }
        else if (vehicleId is not null)
        {
            var vehicle = FindVehicle(vehicleId.Value);
            // Checked before any vehicle change, so a mismatch leaves the vehicle record untouched
            // and the order on its previous vehicle.
            if (expectedVehicleCustomerId is not null && vehicle.CustomerId != expectedVehicleCustomerId)
            {
                throw new InvalidOperationException("The vehicle belongs to another customer now.");
            }

            // Uses the order's customer after the step above, so a customer attached in this same
            // call becomes the owner; nothing is saved when the order has no customer.
            if (updateVehicleOwner && order.CustomerId is { } ownerId)
            {
                SaveVehicle(vehicle with { CustomerId = ownerId, CustomerName = CustomerName(order) });
            }

            order.VehicleId = vehicleId;
        }

        // A null odometer keeps the order's current reading.
        if (odometer is not null)
        {
            order.Odometer = odometer;
        }

        // The fleet account changes only when asked, so null with updateFleetAccount true clears
        // it, while null alone changes nothing.
        if (updateFleetAccount)
        {
            order.FleetAccountId = fleetAccountId;
        }

        return Task.FromResult(OrderResult(order));
    }

    public Task<OrderCreateResult> AddItemAsync(int orderId, string name, decimal quantity, decimal price, bool taxable, string category, bool quantityLocked, bool priceLocked, CancellationToken cancellationToken, string pricingMode = "", string pricingDetail = "", decimal? baseQuarts = null, decimal? basePrice = null, decimal? extraQuartPrice = null, int? stockItemId = null, string productReference = "", bool persistEnteredPricing = false, string pricingBrand = "", string oilType = "", string viscosity = "", string receiptLabel = "", string clientMutationId = "", string listKey = "")
    {
        var order = EditableOrder(orderId);
        // Null text arguments are stored as empty strings and the name is trimmed, so later
        // matching and display never meet null; the ServerItemId comes from NextId, as order ids
        // do.
        var line = new InvoiceLine
        {
            ServerItemId = NextId(),
            StockItemId = stockItemId,
            ProductReference = productReference ?? "",
            PersistEnteredPricing = persistEnteredPricing,
            PricingBrand = pricingBrand ?? "",
            OilType = oilType ?? "",
            Viscosity = viscosity ?? "",
            Category = category ?? "",
            Name = (name ?? "").Trim(),
            ReceiptLabel = receiptLabel ?? "",
            Quantity = quantity,
            UnitPrice = price,
            Taxable = taxable,
            QuantityLocked = quantityLocked,
            PriceLocked = priceLocked,
            PricingMode = pricingMode ?? "",
            PricingDetail = pricingDetail ?? "",
            BaseQuarts = baseQuarts,
            BasePrice = basePrice,
            ExtraQuartPrice = extraQuartPrice
        };
        // Appended, so a new line always lands at the end of the invoice.
        order.Lines.Add(line);
        // The reply carries a copy of the new line with its ServerItemId, which later updates and
        // deletes must use.
        return Task.FromResult(OrderResult(order, line));
    }

    public Task<OrderCreateResult> UpdateItemAsync(int orderId, int itemId, decimal quantity, decimal price, bool taxable, CancellationToken cancellationToken, string pricingMode = "", string pricingDetail = "", decimal? baseQuarts = null, decimal? basePrice = null, decimal? extraQuartPrice = null, bool persistEnteredPricing = false, string pricingBrand = "", string oilType = "", string viscosity = "", bool manualInvoiceEdit = false, bool queueOnConnectivityFailure = true, bool reapplyRewards = false)
    {
        var order = EditableOrder(orderId);
        var old = FindLine(order, itemId);
        // CopyLine keeps the line's Key, ServerItemId and other fields; a null package figure
        // keeps the old value, since CopyLine applies each override only when it is not null.
        var line = CopyLine(old, quantity, baseQuarts, basePrice, extraQuartPrice);
        line.UnitPrice = price;
        line.Taxable = taxable;
        // The stored line total is cleared here, while the package update below sets it from its
        // plan.
        line.PersistedLineTotal = null;
        // An empty pricing mode or detail keeps the old value, so a plain quantity or price edit
        // does not erase them.
        line.PricingMode = string.IsNullOrEmpty(pricingMode) ? old.PricingMode : pricingMode;
        line.PricingDetail = string.IsNullOrEmpty(pricingDetail) ? old.PricingDetail : pricingDetail;
        ReplaceLine(order, old, line);
        return Task.FromResult(OrderResult(order, line));
    }

    /// <summary>
    /// The package is split by the program's own package rule into the covered base line and an
    /// extra-quart line, which is added, changed or dropped to match.
    /// </summary>
    public Task<OrderCreateResult> UpdateMetricOilPackageAsync(int orderId, int itemId, decimal quantity, bool taxable, decimal baseQuarts, decimal basePrice, decimal extraQuartPrice, string pricingDetail, string pricingBrand, string oilType, string viscosity, CancellationToken cancellationToken, bool manualInvoiceEdit = false, bool queueOnConnectivityFailure = true, bool reapplyRewards = false)
    {
        var order = EditableOrder(orderId);
        var oldBase = FindLine(order, itemId);
        // The extra line is found from the old base before that base is replaced, since FindExtra
        // is given the old line and the current list.
        var oldExtra = MetricOilPackagePolicy.FindExtra(order.Lines, oldBase);
        // The plan supplies the base quantity, unit price and line total, the extra quantity and
        // price, and a default pricing detail.
        var plan = MetricOilPackagePolicy.Plan(quantity, baseQuarts, basePrice, extraQuartPrice);
        var baseLine = CopyLine(oldBase, plan.BaseQuantity, baseQuarts, basePrice, extraQuartPrice);
        baseLine.UnitPrice = plan.BaseUnitPrice;
        baseLine.Taxable = taxable;
        // A blank pricing detail takes the plan's text rather than keeping the old line's, unlike
        // the plain item update.
        baseLine.PricingDetail = string.IsNullOrWhiteSpace(pricingDetail) ? plan.PricingDetail : pricingDetail;
        baseLine.PersistedLineTotal = plan.BaseLineTotal;
        ReplaceLine(order, oldBase, baseLine);
        // The old extra is removed before the new one's position is taken, so the index below is
        // computed on the list without it and the extra lands directly after the base.
        if (oldExtra is not null)
        {
            order.Lines.Remove(oldExtra);
        }

        // A plan with zero extra quantity leaves the package as the base line alone.
        if (plan.ExtraQuantity > 0m)
        {
            // A new extra line reuses the old extra's ServerItemId when one existed, so a screen
            // holding that id still finds it; it takes the base's product reference and the given
            // taxable flag.
            order.Lines.Insert(order.Lines.IndexOf(baseLine) + 1, new InvoiceLine
            {
                ServerItemId = oldExtra?.ServerItemId ?? NextId(),
                ProductReference = baseLine.ProductReference,
                PricingBrand = pricingBrand ?? "",
                OilType = oilType ?? "",
                Viscosity = viscosity ?? "",
                Category = "oil_extra",
                Name = "Extra Oil · " + baseLine.Name,
                Quantity = plan.ExtraQuantity,
                UnitPrice = plan.ExtraUnitPrice,
                Taxable = taxable,
                PricingMode = "extra_quart"
            });
        }

        // The reply describes the base line, not the extra.
        return Task.FromResult(OrderResult(order, baseLine));
    }

    public Task<OrderCreateResult> DeleteItemAsync(int orderId, int itemId, CancellationToken cancellationToken)
    {
        var order = EditableOrder(orderId);
        // Removes only the given line; a package's extra line is removed with it only through
        // DeleteMetricOilPackageAsync.
        order.Lines.Remove(FindLine(order, itemId));
        return Task.FromResult(OrderResult(order, message: "Item removed."));
    }

    public Task<OrderCreateResult> DeleteMetricOilPackageAsync(int orderId, int itemId, CancellationToken cancellationToken)
    {
        var order = EditableOrder(orderId);
        var baseLine = FindLine(order, itemId);
        // Looked up while the base is still in the list, since FindExtra finds the extra from the
        // base line.
        var extra = MetricOilPackagePolicy.FindExtra(order.Lines, baseLine);
        order.Lines.Remove(baseLine);
        if (extra is not null)
        {
            order.Lines.Remove(extra);
        }

        return Task.FromResult(OrderResult(order, message: "Oil package removed."));
    }

    /// <summary>
    /// "clear" empties the invoice; "make_taxable" and "make_untaxable" set tax on every line.
    /// </summary>
    public Task<OrderCreateResult> ApplyInvoiceBulkActionAsync(int orderId, string action, CancellationToken cancellationToken)
    {
        var order = EditableOrder(orderId);
        // An unknown action throws before any line is changed.
        switch (action)
        {
            case "clear":
                order.Lines.Clear();
                break;
            case "make_taxable" or "make_untaxable":
                // Both actions set the same flag on every stored line in place, true only for
                // make_taxable.
                order.Lines.ForEach(line => line.Taxable = action == "make_taxable");
                break;
            default:
                throw new InvalidOperationException("Unsupported invoice action.");
        }

        return Task.FromResult(OrderResult(order));
    }

    public Task<OrderCreateResult> DeleteOpenOrderAsync(int orderId, CancellationToken cancellationToken)
    {
        // EditableOrder keeps closed orders from being deleted; the reply is built from the
        // removed order, so it still carries its id and total.
        var order = EditableOrder(orderId);
        orders.Remove(orderId);
        return Task.FromResult(OrderResult(order, message: "Order deleted."));
    }

    public Task<OrderCreateResult> SaveQuoteAsync(int orderId, CancellationToken cancellationToken)
    {
        var order = EditableOrder(orderId);
        // Only the status changes: lines, discount and context stay, and the order moves from the
        // open list to the quote list.
        order.Status = "quote";
        return Task.FromResult(OrderResult(order, message: "Quote saved."));
    }

    public Task<OrderCreateResult> ConvertQuoteAsync(int orderId, CancellationToken cancellationToken)
    {
        var order = EditableOrder(orderId);
        // Any editable order is set open, so StartOrderAsync will then resume it for its vehicle.
        order.Status = "open";
        return Task.FromResult(OrderResult(order, message: "Quote converted to an order."));
    }

    /// <summary>
    /// A positive percent makes a percent discount, otherwise the amount a fixed one; the totals
    /// policy then works out the discount from the invoice.
    /// </summary>
    public Task<OrderCreateResult> ApplyDiscountAsync(int orderId, decimal amount, decimal percent, string couponCode, string label, string reason, CancellationToken cancellationToken)
    {
        var order = EditableOrder(orderId);
        // Percent wins whenever it is above 0: percent 15 with amount 10 stores percent 15;
        // percent 0 with amount 10 stores fixed 10; a negative amount stores fixed 0.
        order.DiscountIntentType = percent > 0m ? "percent" : "fixed";
        order.DiscountIntentValue = percent > 0m ? percent : Math.Max(0m, amount);
        // Each call replaces the previous discount, as the order holds a single intent.
        order.CouponCode = (couponCode ?? "").Trim();
        // A blank label falls back to the trimmed coupon code.
        order.DiscountLabel = string.IsNullOrWhiteSpace(label) ? order.CouponCode : label.Trim();
        return Task.FromResult(OrderResult(order, message: "Discount applied."));
    }

    public Task<OrderCreateResult> RemoveDiscountAsync(int orderId, CancellationToken cancellationToken)
    {
        var order = EditableOrder(orderId);
        // All four fields are reset together, so Totals sees no intent and no label on the next
        // read.
        order.DiscountIntentType = "";
        order.DiscountIntentValue = 0m;
        order.CouponCode = "";
        order.DiscountLabel = "";
        return Task.FromResult(OrderResult(order, message: "Discount removed."));
    }

    public Task<OrderReceiptNotesResult> SetOrderReceiptNotesAsync(int orderId, string receiptNotes, CancellationToken cancellationToken)
    {
        // Uses FindOrder rather than EditableOrder, so receipt notes can still be set on a closed
        // order.
        var order = FindOrder(orderId);
        order.ReceiptNotes = (receiptNotes ?? "").Trim();
        return Task.FromResult(new OrderReceiptNotesResult(true, "Receipt notes saved.", order.ReceiptNotes));
    }

    public Task<OrderCloseoutResult> SetOrderCloseoutAsync(int orderId, string receiptNotes, string privateComments, IReadOnlyList<OrderInspectionResult> inspectionResults, IReadOnlyList<OrderRecommendationResult> recommendations, CancellationToken cancellationToken)
    {
        // Also allowed on a closed order; null lists are stored as empty ones, so later reads
        // never return null.
        var order = FindOrder(orderId);
        order.ReceiptNotes = (receiptNotes ?? "").Trim();
        order.PrivateComments = (privateComments ?? "").Trim();
        order.Inspection = inspectionResults ?? [];
        order.Recommendations = recommendations ?? [];
        return Task.FromResult(new OrderCloseoutResult(true, "Closeout saved.", order.ReceiptNotes, order.Inspection, order.PrivateComments, order.Recommendations));
    }

    public Task<OrderCloseoutDetails> GetOrderCloseoutDetailsAsync(int orderId, CancellationToken cancellationToken)
    {
        var order = FindOrder(orderId);
        // Payments are converted through PaymentResults next to the stored closeout data.
        return Task.FromResult(new OrderCloseoutDetails(order.Inspection, order.Recommendations, order.ReceiptNotes, order.PrivateComments, PaymentResults(order.Payments)));
    }

    /// <summary>
    /// Same data as the plain call, since the in-process store is already the authoritative one.
    /// </summary>
    public Task<OrderCloseoutDetails> GetAuthoritativeOrderCloseoutDetailsAsync(int orderId, CancellationToken cancellationToken) =>
        GetOrderCloseoutDetailsAsync(orderId, cancellationToken);

    /// <summary>
    /// An unknown order throws through FindOrder.
    /// </summary>
    public Task<IReadOnlyList<OrderInspectionResult>> GetOrderInspectionAsync(int orderId, CancellationToken cancellationToken) =>
        Task.FromResult(FindOrder(orderId).Inspection);

    /// <summary>
    /// Photos are taken with the shop's phones, which never reach the in-process back office.
    /// </summary>
    public Task<IReadOnlyList<OrderPhotoSummary>> GetOrderPhotosAsync(int orderId, CancellationToken cancellationToken)
    {
        // Called only for its check: an unknown order throws, while a known one always gets an
        // empty list.
        FindOrder(orderId);
        return Task.FromResult<IReadOnlyList<OrderPhotoSummary>>([]);
    }

    /// <summary>
    /// Returns a faulted task rather than throwing, so the error surfaces when the caller awaits
    /// it, whatever photo id is given.
    /// </summary>
    public Task<byte[]> GetOrderPhotoImageAsync(int photoId, CancellationToken cancellationToken) =>
        Task.FromException<byte[]>(new InvalidOperationException("The photo was not found."));
}
