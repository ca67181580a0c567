/*
 * Builds a same-day shift summary that adds locally stored, unsynced orders on top of a
 * server-provided summary. Reconcile picks the base summary for the business day, keeps the latest
 * closed version of each local order, computes its totals once into LocalOrderRow, and then feeds
 * those rows through the Merge helpers, which each concatenate authoritative rows with local ones
 * and regroup them. Payment figures all come from PaymentTenders, which splits an order into
 * tenders and classifies each as cash, card, gift, fleet or other. The inputs are never modified;
 * a new record is returned via `with`.
 */
using System.Globalization;

namespace MelreVo;

public static class OfflineReportSummaryReconciler
{
    /// <summary>
    /// When localLedger is true, orders without a vehicle are not counted as served and timeline
    /// and activity rows drop the pending-sync suffix. When businessTimeZone is null, the machine's
    /// local zone decides which calendar day counts as today.
    /// </summary>
    public static ShiftSummary Reconcile(
        ShiftSummary? authoritative,
        IReadOnlyList<OfflineOrderPayload> pendingOrders,
        DateTimeOffset localNow,
        bool localLedger = false,
        TimeZoneInfo? businessTimeZone = null)
    {
        var zone = businessTimeZone ?? TimeZoneInfo.Local;
        var today = TimeZoneInfo.ConvertTime(localNow, zone).Date;
        // An authoritative summary for another day is discarded rather than merged, so yesterday's
        // totals never leak into today's figures.
        var baseSummary = IsForDate(authoritative, today) ? authoritative! : Empty(today);

        // The status filter runs before grouping, so among several stored versions of one
        // LocalOrderKey the newest closed one is kept. Keys match case-insensitively, so "A1" and
        // "a1" are one order.
        var closed = pendingOrders
            .Where(order => string.Equals(order.Status, "closed", StringComparison.OrdinalIgnoreCase))
            .Where(order => TimeZoneInfo.ConvertTime(order.ClosedAtUtc ?? order.UpdatedUtc, zone).Date == today)
            .GroupBy(order => order.LocalOrderKey, StringComparer.OrdinalIgnoreCase)
            .Select(group => group.OrderByDescending(order => order.UpdatedUtc).First())
            .ToArray();
        // Here grouping runs before the status filter, so an order is counted as open only if its
        // newest version is open and was created today in the business zone.
        var openOrders = pendingOrders
            .GroupBy(order => order.LocalOrderKey, StringComparer.OrdinalIgnoreCase)
            .Select(group => group.OrderByDescending(order => order.UpdatedUtc).First())
            .Count(order =>
            string.Equals(order.Status, "open", StringComparison.OrdinalIgnoreCase)
            && TimeZoneInfo.ConvertTime(order.CreatedUtc, zone).Date == today);

        // With nothing local to add, the base summary comes back untouched, so
        // IsOfflineLocalSummary keeps whatever value it already had.
        if (closed.Length == 0 && openOrders == 0)
        {
            return baseSummary;
        }

        // Totals are calculated once per order here and reused by every sum and merge below.
        var rows = closed
            .Select(order => new LocalOrderRow(order, OfflineOrderAccounting.Calculate(order)))
            .ToArray();

        var localSales = rows.Sum(row => row.Totals.Total);
        // Tax is taken back out of the total and floored at zero: total 108 with tax 8 gives 100,
        // while total 5 with tax 8 gives 0 rather than -3.
        var localInvoiceSubtotal = rows.Sum(row => Math.Max(0m, row.Totals.Total - row.Totals.Tax));
        var localTax = rows.Sum(row => row.Totals.Tax);
        var localGross = rows.Sum(row => row.Totals.Subtotal);
        var localDiscounts = rows.Sum(row => row.Totals.Discount);
        // Orders with split payment lines contribute one tender per line, so cash and card sums
        // reflect each line rather than the whole order total.
        var localTenders = rows.SelectMany(PaymentTenders).ToArray();
        var localCash = localTenders.Where(row => row.Kind == "cash").Sum(row => row.Amount);
        var localCashCard = localTenders.Where(row => row.Kind is "cash" or "card").Sum(row => row.Amount);
        var localOil = rows.Count(row => row.Order.Items.Any(IsOilChange));
        var invoiceCount = baseSummary.InvoiceCount + rows.Length;
        // Example: three closed orders, one with VehicleId 0, give 2 vehicles when localLedger is
        // true and 3 otherwise.
        var localVehicles = localLedger
            ? rows.Count(row => row.Order.VehicleId is not (null or 0))
            : rows.Length;
        var localSalesTotal = baseSummary.SalesTotal + localSales;

        // Averages divide combined sales by combined invoice count: a base of 300 over 3 invoices
        // plus one local order of 100 gives 400 / 4 = 100. GiftCardCount counts orders that have
        // at least one gift tender, not the tenders themselves.
        return baseSummary with
        {
            DrawerCash = baseSummary.DrawerCash + localCash,
            ServedVehicles = baseSummary.ServedVehicles + localVehicles,
            OilChanges = baseSummary.OilChanges + localOil,
            OpenOrders = baseSummary.OpenOrders + openOrders,
            SalesTotal = localSalesTotal,
            PaymentMethods = MergePaymentMethods(baseSummary.PaymentMethods, rows),
            Subtotal = baseSummary.Subtotal + localInvoiceSubtotal,
            TaxCollected = baseSummary.TaxCollected + localTax,
            AverageTicket = invoiceCount > 0 ? localSalesTotal / invoiceCount : 0m,
            LineItems = baseSummary.LineItems + rows.Sum(row => row.Order.Items.Count),
            CashSales = baseSummary.CashSales + localCash,
            ExpectedCashAtClose = baseSummary.ExpectedCashAtClose + localCash,
            ItemsUsed = MergeItems(baseSummary.ItemsUsed, rows),
            CategoryUsage = MergeCategoryUsage(baseSummary.CategoryUsage, rows),
            OilSupplyUsage = MergeOilSupplyUsage(baseSummary.OilSupplyUsage, rows),
            Orders = MergeOrders(baseSummary.Orders, rows, localLedger, zone),
            UserSales = MergeUsers(baseSummary.UserSales, rows),
            GrossSales = baseSummary.GrossSales + localGross,
            Discounts = baseSummary.Discounts + localDiscounts,
            InvoiceCount = invoiceCount,
            QuickSaleCount = baseSummary.QuickSaleCount + rows.Count(row => string.Equals(row.Order.Kind, "quick", StringComparison.OrdinalIgnoreCase)),
            GiftCardCount = baseSummary.GiftCardCount + rows.Count(row => PaymentTenders(row).Any(tender => tender.Kind == "gift")),
            AverageInvoiceTicket = invoiceCount > 0 ? (baseSummary.GrossSales + localGross) / invoiceCount : 0m,
            AverageAdjustedTicket = invoiceCount > 0 ? localSalesTotal / invoiceCount : 0m,
            DailySalesReport = MergeDailySales(baseSummary.DailySalesReport, rows, today, zone),
            CashCardSales = baseSummary.CashCardSales + localCashCard,
            TotalTransactions = baseSummary.TotalTransactions + localCashCard,
            TransactionActivity = MergeActivity(baseSummary.TransactionActivity, rows, localLedger, zone),
            IsOfflineLocalSummary = true,
            LocalPendingTransactionCount = rows.Length
        };
    }

    /// <summary>
    /// Yields a summary for the given day in which every amount and count is zero, flags are false
    /// and lists are null; the only text set is the "today" labels and two dates written as
    /// yyyy-MM-dd in invariant culture.
    /// </summary>
    private static ShiftSummary Empty(DateTime date) => new(
        0m, 0, 0, 0, 0m, null, 0m, 0m, 0m, 0, 0m, 0m, 0m, 0m, 0m,
        null, null, null, null, "today", "Today", date.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture),
        date.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture), 0m, 0, null, null,
        false, 0m, 0m, 0m, 0m, 0, 0, null, 0m, 0m, 0m, 0, 0, 0,
        0m, 0m, 0m, 0m, 0m, false, 0m, 0m, 0m, 0m, 0m, 0m, 0m, 0m,
        "", "", null, 0m, 0m, 0m, 0m, null, false, false, 0, null, null, null, null,
        false, false, 0, 0, false, 0, 0, false, 0, false, 0, 0, false);

    private static bool IsForDate(ShiftSummary? summary, DateTime date)
    {
        if (summary is null)
        {
            return false;
        }

        // A summary with no range start is treated as belonging to the requested day.
        if (string.IsNullOrWhiteSpace(summary.RangeStart))
        {
            return true;
        }

        // A range start that cannot be parsed counts as a different day, so Reconcile falls back
        // to an empty summary.
        return DateTime.TryParse(
            summary.RangeStart,
            CultureInfo.InvariantCulture,
            DateTimeStyles.AllowWhiteSpaces,
            out var parsed) && parsed.Date == date;
    }

    /// <summary>
    /// Each local tender becomes a row with one order, then rows are grouped by trimmed method name
    /// (case-insensitive) and type. Authoritative rows come first, so their spelling wins: existing
    /// "Visa"/card with 2 orders and 50 plus a local "VISA " card tender of 20 gives "Visa", 3
    /// orders, 70.
    /// </summary>
    private static IReadOnlyList<PaymentMethodTotal> MergePaymentMethods(
        IReadOnlyList<PaymentMethodTotal>? authoritative,
        IReadOnlyList<LocalOrderRow> local)
    {
        var localRows = local
            .SelectMany(PaymentTenders)
            .Select(tender => new PaymentMethodTotal(tender.Label, tender.Kind, 1, tender.Amount));

        return (authoritative ?? [])
            .Concat(localRows)
            .GroupBy(row => (row.Method.Trim().ToUpperInvariant(), row.MethodType.Trim().ToLowerInvariant()))
            .Select(group => new PaymentMethodTotal(
                group.First().Method,
                group.First().MethodType,
                group.Sum(row => row.Orders),
                group.Sum(row => row.Total)))
            .OrderBy(row => row.Method, StringComparer.OrdinalIgnoreCase)
            .ToArray();
    }

    private static IReadOnlyList<ItemUsageSummary> MergeItems(
        IReadOnlyList<ItemUsageSummary>? authoritative,
        IReadOnlyList<LocalOrderRow> local)
    {
        // Each line total is quantity times price rounded by the order's accounting rules, so a
        // merged item total is a sum of already-rounded lines.
        var localRows = local.SelectMany(row => row.Order.Items.Select(item => new ItemUsageSummary(
            item.Name,
            item.Quantity,
            OfflineOrderAccounting.RoundAmount(row.Order, item.Quantity * item.Price))));

        // Items merge by trimmed name regardless of case, then sort by total, highest first, with
        // ties ordered by name.
        return (authoritative ?? [])
            .Concat(localRows)
            .GroupBy(row => row.Item.Trim(), StringComparer.OrdinalIgnoreCase)
            .Select(group => new ItemUsageSummary(
                group.First().Item,
                group.Sum(row => row.Qty),
                group.Sum(row => row.Total)))
            .OrderByDescending(row => row.Total)
            .ThenBy(row => row.Item, StringComparer.OrdinalIgnoreCase)
            .ToArray();
    }

    private static IReadOnlyList<CategoryUsageSummary> MergeCategoryUsage(
        IReadOnlyList<CategoryUsageSummary>? authoritative,
        IReadOnlyList<LocalOrderRow> local)
    {
        var localRows = local.SelectMany(row => row.Order.Items.Select(item =>
        {
            // Local items are turned into category codes from their category, falling back on the
            // name inside the policy call.
            var code = ReportCategoryUsagePolicy.NormalizeCode(item.Category, item.Name);
            return new CategoryUsageSummary(
                code,
                ReportCategoryUsagePolicy.Label(code),
                item.Quantity,
                OfflineOrderAccounting.RoundAmount(row.Order, item.Quantity * item.Price),
                ReportCategoryUsagePolicy.Unit(code));
        })).ToArray();

        // Authoritative rows are normalized again by category and label before grouping, and the
        // label and unit are rebuilt from the key, so the text from the server rows is replaced by
        // the policy's text.
        return (authoritative ?? [])
            .Concat(localRows)
            .GroupBy(row => ReportCategoryUsagePolicy.NormalizeCode(row.Category, row.Label), StringComparer.OrdinalIgnoreCase)
            .Select(group =>
            {
                var key = group.Key;
                return new CategoryUsageSummary(
                    key,
                    ReportCategoryUsagePolicy.Label(key),
                    group.Sum(row => row.Qty),
                    group.Sum(row => row.Total),
                    ReportCategoryUsagePolicy.Unit(key));
            })
            .OrderBy(row => ReportCategoryUsagePolicy.Rank(row.Category))
            .ThenBy(row => row.Label, StringComparer.OrdinalIgnoreCase)
            .ToArray();
    }

    private static IReadOnlyList<OilSupplyUsageSummary> MergeOilSupplyUsage(
        IReadOnlyList<OilSupplyUsageSummary>? authoritative,
        IReadOnlyList<LocalOrderRow> local)
    {
        // Only lines that normalize to engine oil count, and customer-provided oil is left out.
        // Grouping inside each order makes an order count as one service per supply type: two
        // engine-oil lines of the same type with quantities 5 and 1 give one row with 1 service
        // and quantity 6.
        var localRows = local.SelectMany(row => row.Order.Items
            .Where(item => string.Equals(ReportCategoryUsagePolicy.NormalizeCode(item.Category, item.Name), "engine_oil", StringComparison.OrdinalIgnoreCase))
            .Select(item => new
            {
                item,
                SupplyType = OilSupplyTypePolicy.FromProductReference(item.ProductReference)
            })
            .Where(entry => entry.SupplyType != "customer_provided")
            .GroupBy(entry => entry.SupplyType, StringComparer.OrdinalIgnoreCase)
            .Select(group => new OilSupplyUsageSummary(
                group.Key,
                OilSupplyTypePolicy.Label(group.Key),
                1,
                group.Sum(entry => entry.item.Quantity),
                group.Sum(entry => OfflineOrderAccounting.RoundAmount(row.Order, entry.item.Quantity * entry.item.Price)))));

        // Supply types from both sources are normalized before merging, so services, quantities
        // and totals add across differently spelled types.
        return (authoritative ?? [])
            .Concat(localRows)
            .GroupBy(row => OilSupplyTypePolicy.Normalize(row.SupplyType), StringComparer.OrdinalIgnoreCase)
            .Select(group => new OilSupplyUsageSummary(
                group.Key,
                OilSupplyTypePolicy.Label(group.Key),
                group.Sum(row => row.Services),
                group.Sum(row => row.Qty),
                group.Sum(row => row.Total)))
            .OrderBy(row => OilSupplyTypePolicy.Rank(row.SupplyType))
            .ThenBy(row => row.Label, StringComparer.OrdinalIgnoreCase)
            .ToArray();
    }

    private static IReadOnlyList<OrderTimelineSummary> MergeOrders(
        IReadOnlyList<OrderTimelineSummary>? authoritative,
        IReadOnlyList<LocalOrderRow> local,
        bool localLedger,
        TimeZoneInfo zone)
    {
        // Time and date use the business zone and the current culture. The closed time falls back
        // to the last update when no close time was stored.
        var localOrders = local.Select(row => new OrderTimelineSummary(
            TimeZoneInfo.ConvertTime(row.Order.ClosedAtUtc ?? row.Order.UpdatedUtc, zone).ToString("h:mm tt", CultureInfo.CurrentCulture),
            row.Order.OrderNumber,
            row.Order.Vehicle,
            row.Order.Customer,
            localLedger ? "Closed" : "Closed · pending sync",
            row.Totals.Total,
            TimeZoneInfo.ConvertTime(row.Order.ClosedAtUtc ?? row.Order.UpdatedUtc, zone).ToString("MM/dd/yyyy", CultureInfo.CurrentCulture)));

        // Local orders are appended after the authoritative ones without any check for duplicates.
        return (authoritative ?? []).Concat(localOrders).ToArray();
    }

    private static IReadOnlyList<UserSalesSummary> MergeUsers(
        IReadOnlyList<UserSalesSummary>? authoritative,
        IReadOnlyList<LocalOrderRow> local)
    {
        // A missing cashier id becomes 0 and a blank name becomes "Offline cashier". Each order
        // contributes one order, and its total as both its sales and its single-order average.
        var localUsers = local.Select(row => new UserSalesSummary(
            row.Order.CashierUserId ?? 0,
            string.IsNullOrWhiteSpace(row.Order.CashierName) ? "Offline cashier" : row.Order.CashierName,
            "Cashier",
            1,
            row.Totals.Total,
            row.Totals.Total));

        return (authoritative ?? [])
            .Concat(localUsers)
            .GroupBy(row => (row.UserId, row.UserName.Trim().ToUpperInvariant()))
            .Select(group => new UserSalesSummary(
                group.First().UserId,
                group.First().UserName,
                group.First().Role,
                group.Sum(row => row.Orders),
                group.Sum(row => row.Sales),
                group.Sum(row => row.Orders) > 0
                    ? group.Sum(row => row.Sales) / group.Sum(row => row.Orders)
                    : 0m))
            .OrderByDescending(row => row.Sales)
            .ToArray();
    }

    private static IReadOnlyList<TransactionActivitySummary> MergeActivity(
        IReadOnlyList<TransactionActivitySummary>? authoritative,
        IReadOnlyList<LocalOrderRow> local,
        bool localLedger,
        TimeZoneInfo zone)
    {
        // Only cash and card tenders produce activity rows, one per tender, so an order split
        // across cash and card yields two entries.
        var localRows = local.SelectMany(row => PaymentTenders(row)
            .Where(tender => tender.Kind is "cash" or "card")
            .Select(tender => new TransactionActivitySummary(
                TimeZoneInfo.ConvertTime(row.Order.ClosedAtUtc ?? row.Order.UpdatedUtc, zone).ToString("MM/dd/yyyy", CultureInfo.CurrentCulture),
                TimeZoneInfo.ConvertTime(row.Order.ClosedAtUtc ?? row.Order.UpdatedUtc, zone).ToString("h:mm tt", CultureInfo.CurrentCulture),
                tender.Kind == "cash"
                    ? localLedger ? "Cash Sale" : "Cash Sale · pending sync"
                    : localLedger ? "Card Sale" : "Card Sale · pending sync",
                tender.Amount)));

        return (authoritative ?? []).Concat(localRows).ToArray();
    }

    internal static DailySalesReport MergeDailySales(
        DailySalesReport? authoritative,
        IReadOnlyList<LocalOrderRow> local,
        DateTime date,
        TimeZoneInfo zone)
    {
        // With no authoritative report, a zeroed report for the given day is used, with its groups
        // starting empty.
        var report = authoritative ?? new DailySalesReport([], 0, 0m, 0m, 0m, 0m, 0m, 0, 0, 0, 0m, 0m, "", "", date.ToString("yyyy-MM-dd"), date.ToString("yyyy-MM-dd"));

        // Local items are grouped by display category. Tickets counts distinct orders per group,
        // so an order with three lines in one category is one ticket there.
        var groups = local
            .SelectMany(row => row.Order.Items.Select(item => new { row, item }))
            .GroupBy(item => FriendlyCategory(item.item), StringComparer.OrdinalIgnoreCase)
            .Select(group => new
            {
                Description = group.Key,
                Units = group.Sum(row => row.item.Quantity),
                Tickets = group.Select(row => row.row.Order.LocalOrderKey).Distinct(StringComparer.OrdinalIgnoreCase).Count(),
                Amount = group.Sum(row => OfflineOrderAccounting.RoundAmount(row.row.Order, row.item.Quantity * row.item.Price))
            })
            .ToArray();

        // Both denominators combine authoritative and local figures, so percentages are computed
        // after the merge, not carried over.
        var tickets = report.Tickets + local.Count;
        var lineSales = report.LineSales + local.Sum(row => row.Totals.Subtotal);
        var mergedGroups = report.Groups
            .Select(row => new
            {
                row.Description,
                Units = row.Units,
                Tickets = row.Tickets,
                Amount = row.Amount
            })
            .Concat(groups)
            .GroupBy(row => row.Description, StringComparer.OrdinalIgnoreCase)
            .Select(group =>
            {
                var units = group.Sum(row => row.Units);
                var ticketCount = group.Sum(row => row.Tickets);
                var amount = group.Sum(row => row.Amount);
                // Percentages round to one decimal using decimal.Round's default banker's
                // rounding: 3 tickets of 8 gives 37.5 and 50 of 200 in line sales gives 25.0. An
                // order spanning several groups is counted in each, so ticket shares can sum past
                // 100.
                return new DailySalesGroup(
                    group.First().Description,
                    units,
                    ticketCount,
                    tickets > 0 ? decimal.Round(ticketCount * 100m / tickets, 1) : 0m,
                    amount,
                    lineSales > 0 ? decimal.Round(amount * 100m / lineSales, 1) : 0m);
            })
            .OrderByDescending(row => row.Amount)
            .ToArray();

        // Times are sorted so the first and last elements are the earliest and latest local
        // receipts; for no local orders both become the default value.
        var localTimes = local
            .Select(row => TimeZoneInfo.ConvertTime(row.Order.ClosedAtUtc ?? row.Order.UpdatedUtc, zone))
            .OrderBy(value => value)
            .ToArray();

        return report with
        {
            Groups = mergedGroups,
            Tickets = tickets,
            LineSales = lineSales,
            Discounts = report.Discounts + local.Sum(row => row.Totals.Discount),
            Subtotal = report.Subtotal + local.Sum(row => Math.Max(0m, row.Totals.Total - row.Totals.Tax)),
            Tax = report.Tax + local.Sum(row => row.Totals.Tax),
            InvoiceTotal = report.InvoiceTotal + local.Sum(row => row.Totals.Total),
            AnonymousTickets = report.AnonymousTickets + local.Count(row => row.Order.IsWalkIn),
            FirstReceipt = Earliest(report.FirstReceipt, localTimes.FirstOrDefault()),
            LastReceipt = Latest(report.LastReceipt, localTimes.LastOrDefault())
        };
    }

    /// <summary>
    /// A non-blank existing first receipt is kept as is; only when it is blank is the earliest
    /// local time used, and a default time yields empty text.
    /// </summary>
    private static string Earliest(string existing, DateTimeOffset local)
    {
        if (!string.IsNullOrWhiteSpace(existing))
        {
            return existing;
        }

        return local == default
            ? ""
            : local.ToString("h:mm tt", CultureInfo.CurrentCulture);
    }

    /// <summary>
    /// Any local time replaces the stored last receipt, since local orders are assumed to close
    /// after the synced ones; without local times the existing value stays.
    /// </summary>
    private static string Latest(string existing, DateTimeOffset local)
    {
        if (local != default)
        {
            return local.ToString("h:mm tt", CultureInfo.CurrentCulture);
        }

        return existing;
    }

    /// <summary>
    /// Falls back to the item name when the category is blank, then swaps underscores and hyphens
    /// for spaces and title-cases: "engine_oil" becomes "Engine Oil".
    /// </summary>
    private static string FriendlyCategory(OfflineOrderItemPayload item)
    {
        var raw = string.IsNullOrWhiteSpace(item.Category) ? item.Name : item.Category;
        return CultureInfo.CurrentCulture.TextInfo.ToTitleCase(raw.Replace('_', ' ').Replace('-', ' ').Trim().ToLowerInvariant());
    }

    private static bool IsOilChange(OfflineOrderItemPayload item)
    {
        // Category and name are joined with a space, so a match may span both: category "oil" and
        // name "change filter" form "oil change filter" and count as an oil change.
        var text = string.Join(
            ' ',
            [item.Category, item.Name]);

        return text.Contains("oil change", StringComparison.OrdinalIgnoreCase)
            || text.Contains("oil_change", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Fleet accounts take precedence over every other label. A card brand is appended only when
    /// the method mentions card or is an offline terminal, giving labels such as "Card — Visa".
    /// </summary>
    private static string PaymentLabel(OfflineOrderPayload order)
    {
        if (!string.IsNullOrWhiteSpace(order.FleetAccountClientKey)
            || order.FleetAccountId is > 0)
        {
            return string.IsNullOrWhiteSpace(order.FleetAccountName)
                ? "Fleet Account"
                : order.FleetAccountName;
        }

        if (!string.IsNullOrWhiteSpace(order.PaymentCardBrand))
        {
            if (order.PaymentMethod.Contains("card", StringComparison.OrdinalIgnoreCase)
                || OptionalPaymentMethodPolicy.IsOfflineTerminal(order.PaymentMethod))
            {
                return order.PaymentMethod + " — " + order.PaymentCardBrand;
            }
        }

        return string.IsNullOrWhiteSpace(order.PaymentMethod)
            ? "Cash"
            : order.PaymentMethod.Trim();
    }

    /// <summary>
    /// Checks run in a fixed order, so the first match wins: fleet, then blank or "cash", then card
    /// words, then gift. A method such as "gift card" contains "card" and is reported as card.
    /// </summary>
    private static string PaymentKind(OfflineOrderPayload order)
    {
        if (!string.IsNullOrWhiteSpace(order.FleetAccountClientKey)
            || order.FleetAccountId is > 0)
        {
            return "fleet";
        }

        var payment = order.PaymentMethod?.Trim() ?? "";
        if (payment.Length == 0)
        {
            return "cash";
        }

        if (payment.Contains("cash", StringComparison.OrdinalIgnoreCase))
        {
            return "cash";
        }

        if (payment.Contains("card", StringComparison.OrdinalIgnoreCase)
            || payment.Contains("credit", StringComparison.OrdinalIgnoreCase)
            || payment.Contains("debit", StringComparison.OrdinalIgnoreCase)
            || OptionalPaymentMethodPolicy.IsOfflineTerminal(payment))
        {
            return "card";
        }

        if (payment.Contains("gift", StringComparison.OrdinalIgnoreCase))
        {
            return "gift";
        }

        return "other";
    }

    /// <summary>
    /// Rows with payment lines produce one tender per line at that line's amount; the yield break
    /// stops the whole-order tender from also being emitted. Without lines, one tender carries the
    /// full order total. The sequence is lazy and is rebuilt each time a caller enumerates it.
    /// </summary>
    private static IEnumerable<LocalTender> PaymentTenders(LocalOrderRow row)
    {
        if (row.Order.PaymentLines is { Count: > 0 } tenders)
        {
            foreach (var tender in tenders)
            {
                // A line's method type is preferred over its method name for classification.
                var kind = string.IsNullOrWhiteSpace(tender.MethodType)
                    ? PaymentKind(tender.PaymentMethod, row.Order)
                    : PaymentKind(tender.MethodType, row.Order);
                yield return new LocalTender(tender.DisplayPaymentMethod, kind, tender.Amount);
            }

            yield break;
        }

        yield return new LocalTender(PaymentLabel(row.Order), PaymentKind(row.Order), row.Totals.Total);
    }

    /// <summary>
    /// Unlike the order-level overload, blank text is not read as cash; it falls through to the
    /// order check and becomes fleet for fleet orders and other otherwise.
    /// </summary>
    private static string PaymentKind(string payment, OfflineOrderPayload order)
    {
        if (payment.Contains("cash", StringComparison.OrdinalIgnoreCase)) return "cash";
        if (payment.Contains("card", StringComparison.OrdinalIgnoreCase)
            || payment.Contains("credit", StringComparison.OrdinalIgnoreCase)
            || payment.Contains("debit", StringComparison.OrdinalIgnoreCase)
            || OptionalPaymentMethodPolicy.IsOfflineTerminal(payment)) return "card";
        if (payment.Contains("gift", StringComparison.OrdinalIgnoreCase)) return "gift";
        if (payment.Contains("fleet", StringComparison.OrdinalIgnoreCase)) return "fleet";
        return PaymentKind(order) == "fleet" ? "fleet" : "other";
    }

    /// <summary>
    /// Kind is always one of cash, card, gift, fleet or other, as produced by the PaymentKind
    /// overloads, and the report code compares against these exact lowercase strings.
    /// </summary>
    private sealed record LocalTender(string Label, string Kind, decimal Amount);

    /// <summary>
    /// Pairs a payload with its totals as calculated once in Reconcile.
    /// </summary>
    internal sealed record LocalOrderRow(
        OfflineOrderPayload Order,
        OrderTotalsResult Totals);
}
