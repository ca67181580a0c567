/*
 * Folds closed offline orders that have not yet synced into today's shift summary, so reports
 * reflect sales made while disconnected. Reconcile picks a base summary, keeps today's closed
 * local orders, and prices each one once through OfflineOrderAccounting. It then adds the local
 * figures to the scalar totals and hands the priced rows to the Merge helpers. Each helper
 * concatenates the base list with rows built from local orders and, where it groups, regroups by a
 * normalized key so base and local entries for the same thing combine. PaymentKind and
 * PaymentLabel classify each order's payment for the cash, card, gift and payment-method figures.
 */
using System.Globalization;

namespace MelreVo
{
    public static class OfflineReportSummaryReconciler
    {
        /// <summary>
        /// Returns a non-null summary on every path, despite the nullable return type. Scalar
        /// figures are added to the base, and lists are merged through the helpers below. "Today"
        /// is the calendar date of localNow, and order timestamps are converted with ToLocalTime
        /// before comparison.
        /// </summary>
        public static ShiftSummary? Reconcile(ShiftSummary? authoritative, IReadOnlyList<OfflineOrderPayload> pendingOrders, DateTimeOffset localNow)
        {
            var today = localNow.Date;
            // A base summary dated for another day is not used at all and is replaced by a zeroed
            // one, so local orders are never added onto a different day's totals.
            var baseSummary = IsForDate(authoritative, today) ? authoritative! : Empty(today);
            // Keeps only the newest payload per local order key, with keys compared ignoring case.
            // For example, if key A1 appears with updates at 10:00 and 10:05, only the 10:05 copy
            // counts.
            var localOrders = pendingOrders
                .Where(order => string.Equals(order.Status, "closed", StringComparison.OrdinalIgnoreCase))
                .Where(order => order.UpdatedUtc.ToLocalTime().Date == today)
                .GroupBy(order => order.LocalOrderKey, StringComparer.OrdinalIgnoreCase)
                .Select(group => group.OrderByDescending(order => order.UpdatedUtc).First())
                .ToArray();
            // Open orders are matched by creation date rather than update date, and they are not
            // deduplicated by key. They only raise OpenOrders and add no money figures.
            var openOrderCount = pendingOrders.Count(order =>
                string.Equals(order.Status, "open", StringComparison.OrdinalIgnoreCase)
                && order.CreatedUtc.ToLocalTime().Date == today);
            // With nothing local to add, the base comes back untouched, so IsOfflineLocalSummary
            // keeps whatever value the base had.
            if (localOrders.Length == 0 && openOrderCount == 0)
            {
                return baseSummary;
            }

            // Totals are computed once per order here and reused by every sum and merge helper
            // below.
            var rows = localOrders.Select(order => new LocalOrderRow(order, OfflineOrderAccounting.Calculate(order))).ToArray();
            var localTotal = rows.Sum(row => row.Totals.Total);
            // Net is total minus tax, floored at zero per order. For example, total 10 and tax 12
            // contribute 0. This feeds Subtotal, while the accounting subtotal feeds GrossSales
            // instead.
            var localNet = rows.Sum(row => Math.Max(0m, row.Totals.Total - row.Totals.Tax));
            var localTax = rows.Sum(row => row.Totals.Tax);
            var localGross = rows.Sum(row => row.Totals.Subtotal);
            var localDiscounts = rows.Sum(row => row.Totals.Discount);
            var localCashSales = rows.Where(row => PaymentKind(row.Order) == "cash").Sum(row => row.Totals.Total);
            // Fleet, gift and other payments are left out of both the cash and cash-plus-card
            // sums.
            var localCashCardSales = rows
                .Where(row => PaymentKind(row.Order) is "cash" or "card")
                .Sum(row => row.Totals.Total);
            // Counts orders, not lines, so an order with two oil-change items adds one.
            var localOilChanges = rows.Count(row => row.Order.Items.Any(IsOilChange));
            // Each local order counts as exactly one invoice and one served vehicle.
            var localInvoiceCount = baseSummary.InvoiceCount + rows.Length;
            var localServedVehicles = baseSummary.ServedVehicles + rows.Length;
            // Only cash-kind orders move the drawer. The same amount is also added to CashSales
            // and ExpectedCashAtClose.
            var adjustedDrawerCash = baseSummary.DrawerCash + localCashSales;
            var adjustedSales = baseSummary.SalesTotal + localTotal;

            // Properties not listed keep the base values. Averages are recomputed over combined
            // counts. For example, a base SalesTotal of 300 over 3 invoices plus one local order
            // of 100 gives 400 / 4 = 100. LocalPendingTransactionCount counts closed local orders
            // only.
            return baseSummary with
            {
                DrawerCash = adjustedDrawerCash,
                ServedVehicles = localServedVehicles,
                OilChanges = baseSummary.OilChanges + localOilChanges,
                OpenOrders = baseSummary.OpenOrders + openOrderCount,
                SalesTotal = adjustedSales,
                PaymentMethods = MergePaymentMethods(baseSummary.PaymentMethods, rows),
                Subtotal = baseSummary.Subtotal + localNet,
                TaxCollected = baseSummary.TaxCollected + localTax,
                AverageTicket = localInvoiceCount > 0 ? adjustedSales / localInvoiceCount : 0m,
                LineItems = baseSummary.LineItems + rows.Sum(row => row.Order.Items.Count),
                CashSales = baseSummary.CashSales + localCashSales,
                ExpectedCashAtClose = baseSummary.ExpectedCashAtClose + localCashSales,
                ItemsUsed = MergeItems(baseSummary.ItemsUsed, rows),
                CategoryUsage = MergeCategoryUsage(baseSummary.CategoryUsage, rows),
                OilSupplyUsage = MergeOilSupplyUsage(baseSummary.OilSupplyUsage, rows),
                Orders = MergeOrders(baseSummary.Orders, rows),
                UserSales = MergeUsers(baseSummary.UserSales, rows),
                GrossSales = baseSummary.GrossSales + localGross,
                Discounts = baseSummary.Discounts + localDiscounts,
                InvoiceCount = localInvoiceCount,
                QuickSaleCount = baseSummary.QuickSaleCount + rows.Count(row => string.Equals(row.Order.Kind, "quick", StringComparison.OrdinalIgnoreCase)),
                GiftCardCount = baseSummary.GiftCardCount + rows.Count(row => PaymentKind(row.Order) == "gift"),
                AverageInvoiceTicket = localInvoiceCount > 0 ? (baseSummary.GrossSales + localGross) / localInvoiceCount : 0m,
                AverageAdjustedTicket = localInvoiceCount > 0 ? adjustedSales / localInvoiceCount : 0m,
                DailySalesReport = MergeDailySales(baseSummary.DailySalesReport, rows, today),
                CashCardSales = baseSummary.CashCardSales + localCashCardSales,
                TotalTransactions = baseSummary.TotalTransactions + localCashCardSales,
                TransactionActivity = MergeActivity(baseSummary.TransactionActivity, rows),
                IsOfflineLocalSummary = true,
                LocalPendingTransactionCount = rows.Length,
            };
        }

        /// <summary>
        /// Builds a summary with zero and empty values for the given date. RangeStart and RangeEnd
        /// use an invariant yyyy-MM-dd form, which IsForDate parses back to the same date.
        /// </summary>
        private static ShiftSummary Empty(DateTime date)
            => new(
                0m, 0, 0, 0, 0m, null, 0m, 0m, 0m, 0, 0m, 0m, 0m, 0m, 0m, null, null, null, null,
                "today", "Today",
                date.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture),
                date.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture),
                0m, 0, null, null, false, 0m, 0m, 0m, 0m, 0, 0, null, 0m, 0m, 0m, 0, 0, 0,
                0m, 0m, 0m, 0m, 0m, false, 0m, 0m, 0m, 0m, 0m, 0m, 0m, 0m, "", "", null,
                0m, 0m, 0m, 0m, null, false, false, 0, null, null, null, null);

        /// <summary>
        /// A null summary never matches. A blank RangeStart is accepted as today. Any other value
        /// must parse with the invariant culture, and an unparseable value is treated as a
        /// different day.
        /// </summary>
        private static bool IsForDate(ShiftSummary? summary, DateTime date)
        {
            if (summary is null)
            {
                return false;
            }

            if (string.IsNullOrWhiteSpace(summary.RangeStart))
            {
                return true;
            }

            return DateTime.TryParse(summary.RangeStart, CultureInfo.InvariantCulture, DateTimeStyles.AllowWhiteSpaces, out var parsed)
                && parsed.Date == date;
        }

        /// <summary>
        /// Each local order adds one row with an order count of 1. Rows group on the trimmed method
        /// in upper case plus the trimmed type in lower case, so "Visa"/"card" and " VISA "/"Card"
        /// merge. The first row's spelling is kept, and base rows come first in the concatenation.
        /// </summary>
        private static IReadOnlyList<PaymentMethodTotal> MergePaymentMethods(IReadOnlyList<PaymentMethodTotal>? authoritative, IReadOnlyList<LocalOrderRow> local)
            => (authoritative ?? Array.Empty<PaymentMethodTotal>())
                .Concat(local.Select(row => new PaymentMethodTotal(PaymentLabel(row.Order), PaymentKind(row.Order), 1, row.Totals.Total)))
                .GroupBy(row => (method: row.Method.Trim().ToUpperInvariant(), type: row.MethodType.Trim().ToLowerInvariant()))
                .Select(group => new PaymentMethodTotal(group.First().Method, group.First().MethodType, group.Sum(row => row.Orders), group.Sum(row => row.Total)))
                .OrderBy(row => row.Method, StringComparer.OrdinalIgnoreCase)
                .ToArray();

        /// <summary>
        /// Local line totals are quantity times price rounded to two decimals per line. Items group
        /// by trimmed name ignoring case and are ordered by total descending, then by name.
        /// </summary>
        private static IReadOnlyList<ItemUsageSummary> MergeItems(IReadOnlyList<ItemUsageSummary>? authoritative, IReadOnlyList<LocalOrderRow> local)
            => (authoritative ?? Array.Empty<ItemUsageSummary>())
                .Concat(local.SelectMany(row => row.Order.Items.Select(item => new ItemUsageSummary(item.Name, item.Quantity, decimal.Round(item.Quantity * item.Price, 2)))))
                .GroupBy(row => row.Item.Trim(), StringComparer.OrdinalIgnoreCase)
                .Select(group => new ItemUsageSummary(group.First().Item, group.Sum(row => row.Qty), group.Sum(row => row.Total)))
                .OrderByDescending(row => row.Total)
                .ThenBy(row => row.Item, StringComparer.OrdinalIgnoreCase)
                .ToArray();

        /// <summary>
        /// Local items are mapped to policy codes, and each label and unit is derived from its
        /// code.
        /// </summary>
        private static IReadOnlyList<CategoryUsageSummary> MergeCategoryUsage(IReadOnlyList<CategoryUsageSummary>? authoritative, IReadOnlyList<LocalOrderRow> local)
        {
            var localRows = local.SelectMany(row => row.Order.Items.Select(item =>
            {
                var code = ReportCategoryUsagePolicy.NormalizeCode(item.Category, item.Name);
                return new CategoryUsageSummary(
                    code,
                    ReportCategoryUsagePolicy.Label(code),
                    item.Quantity,
                    decimal.Round(item.Quantity * item.Price, 2),
                    ReportCategoryUsagePolicy.Unit(code));
            })).ToArray();
            return (authoritative ?? Array.Empty<CategoryUsageSummary>())
                .Concat(localRows)
                .GroupBy(row => ReportCategoryUsagePolicy.NormalizeCode(row.Category, row.Label), StringComparer.OrdinalIgnoreCase)
                .Select(group =>
                {
                    var code = group.Key;
                    return new CategoryUsageSummary(code, ReportCategoryUsagePolicy.Label(code), group.Sum(row => row.Qty), group.Sum(row => row.Total), ReportCategoryUsagePolicy.Unit(code));
                })
                .OrderBy(row => ReportCategoryUsagePolicy.Rank(row.Category))
                .ThenBy(row => row.Label, StringComparer.OrdinalIgnoreCase)
                .ToArray();
        }

        /// <summary>
        /// Only items whose normalized code is engine_oil count here. Items whose supply type is
        /// exactly "customer_provided" are dropped. Grouping happens inside each order, so an order
        /// adds one service per supply type. For example, two house-oil lines give Services 1 with
        /// their quantities summed.
        /// </summary>
        private static IReadOnlyList<OilSupplyUsageSummary> MergeOilSupplyUsage(IReadOnlyList<OilSupplyUsageSummary>? authoritative, IReadOnlyList<LocalOrderRow> local)
        {
            var localRows = local
                .SelectMany(row => row.Order.Items
                    .Where(item => string.Equals(ReportCategoryUsagePolicy.NormalizeCode(item.Category, item.Name), "engine_oil", StringComparison.OrdinalIgnoreCase))
                    .Select(item => new { Item = item, SupplyType = OilSupplyTypePolicy.FromProductReference(item.ProductReference) })
                    .Where(entry => entry.SupplyType != "customer_provided")
                    .GroupBy(entry => entry.SupplyType, StringComparer.OrdinalIgnoreCase)
                    .Select(group => new OilSupplyUsageSummary(
                        group.Key,
                        OilSupplyTypePolicy.Label(group.Key),
                        1,
                        group.Sum(entry => entry.Item.Quantity),
                        group.Sum(entry => decimal.Round(entry.Item.Quantity * entry.Item.Price, 2)))))
                .ToArray();

            // Base and local rows combine on the policy-normalized supply type and are ordered by
            // policy rank, then by label.
            return (authoritative ?? Array.Empty<OilSupplyUsageSummary>())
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

        /// <summary>
        /// Local orders are appended after the base timeline without sorting or deduplication. Time
        /// and date strings use the current culture, and the status text is fixed.
        /// </summary>
        private static IReadOnlyList<OrderTimelineSummary> MergeOrders(IReadOnlyList<OrderTimelineSummary>? authoritative, IReadOnlyList<LocalOrderRow> local)
            => (authoritative ?? Array.Empty<OrderTimelineSummary>())
                .Concat(local.Select(row => new OrderTimelineSummary(
                    row.Order.UpdatedUtc.ToLocalTime().ToString("h:mm tt", CultureInfo.CurrentCulture),
                    row.Order.OrderNumber,
                    row.Order.Vehicle,
                    row.Order.Customer,
                    "Closed · pending sync",
                    row.Totals.Total,
                    row.Order.UpdatedUtc.ToLocalTime().ToString("MM/dd/yyyy", CultureInfo.CurrentCulture))))
                .ToArray();

        /// <summary>
        /// A missing cashier id becomes 0 and a blank name becomes "Offline cashier". Each order
        /// counts once, with its total used as both its sales and its average.
        /// </summary>
        private static IReadOnlyList<UserSalesSummary> MergeUsers(IReadOnlyList<UserSalesSummary>? authoritative, IReadOnlyList<LocalOrderRow> local)
            => (authoritative ?? Array.Empty<UserSalesSummary>())
                .Concat(local.Select(row => new UserSalesSummary(
                    row.Order.CashierUserId ?? 0,
                    string.IsNullOrWhiteSpace(row.Order.CashierName) ? "Offline cashier" : row.Order.CashierName,
                    "Cashier",
                    1,
                    row.Totals.Total,
                    row.Totals.Total)))
                .GroupBy(row => (userId: row.UserId, row.UserName.Trim().ToUpperInvariant()))
                .Select(group =>
                {
                    var orders = group.Sum(row => row.Orders);
                    var sales = group.Sum(row => row.Sales);
                    var first = group.First();
                    return new UserSalesSummary(first.UserId, first.UserName, first.Role, orders, sales, orders > 0 ? sales / orders : 0m);
                })
                .OrderByDescending(row => row.Sales)
                .ToArray();

        /// <summary>
        /// Only cash and card orders become activity entries, appended after the base entries in
        /// their given order.
        /// </summary>
        private static IReadOnlyList<TransactionActivitySummary> MergeActivity(IReadOnlyList<TransactionActivitySummary>? authoritative, IReadOnlyList<LocalOrderRow> local)
            => (authoritative ?? Array.Empty<TransactionActivitySummary>())
                .Concat(local.Where(row => PaymentKind(row.Order) is "cash" or "card").Select(row =>
                    new TransactionActivitySummary(
                        row.Order.UpdatedUtc.ToLocalTime().ToString("MM/dd/yyyy", CultureInfo.CurrentCulture),
                        row.Order.UpdatedUtc.ToLocalTime().ToString("h:mm tt", CultureInfo.CurrentCulture),
                        PaymentKind(row.Order) == "cash" ? "Cash Sale · pending sync" : "Card Sale · pending sync",
                        row.Totals.Total)))
                .ToArray();

        /// <summary>
        /// With no base report, starts from an empty one whose date strings use DateTime.ToString
        /// without an explicit culture.
        /// </summary>
        private static DailySalesReport MergeDailySales(DailySalesReport? authoritative, IReadOnlyList<LocalOrderRow> local, DateTime date)
        {
            var report = authoritative ?? new DailySalesReport(Array.Empty<DailySalesGroup>(), 0, 0m, 0m, 0m, 0m, 0m, 0, 0, 0, 0m, 0m, "", "", date.ToString("yyyy-MM-dd"), date.ToString("yyyy-MM-dd"));
            // Tickets per category count distinct order keys, so an order with several lines in
            // one category counts once there.
            var localGroups = local
                .SelectMany(row => row.Order.Items.Select(item => new { Row = row, Item = item }))
                .GroupBy(entry => FriendlyCategory(entry.Item), StringComparer.OrdinalIgnoreCase)
                .Select(group => new
                {
                    Description = group.Key,
                    Units = group.Sum(entry => entry.Item.Quantity),
                    Tickets = group.Select(entry => entry.Row.Order.LocalOrderKey).Distinct(StringComparer.OrdinalIgnoreCase).Count(),
                    Amount = group.Sum(entry => decimal.Round(entry.Item.Quantity * entry.Item.Price, 2)),
                })
                .ToArray();
            // Shares use these combined totals. For example, a group with 3 of 8 tickets gets
            // 37.5, and amounts are shared against line sales the same way. When a total is zero,
            // the share is 0.
            var tickets = report.Tickets + local.Count;
            var lineSales = report.LineSales + local.Sum(row => row.Totals.Subtotal);
            // Base groups are reshaped to the same anonymous shape as local groups so they can be
            // concatenated and regrouped by description, ignoring case.
            var groups = report.Groups
                .Select(row => new { row.Description, row.Units, row.Tickets, row.Amount })
                .Concat(localGroups)
                .GroupBy(row => row.Description, StringComparer.OrdinalIgnoreCase)
                .Select(group =>
                {
                    var units = group.Sum(row => row.Units);
                    var groupTickets = group.Sum(row => row.Tickets);
                    var amount = group.Sum(row => row.Amount);
                    return new DailySalesGroup(
                        group.First().Description,
                        units,
                        groupTickets,
                        tickets > 0 ? decimal.Round((decimal)groupTickets * 100m / tickets, 1) : 0m,
                        amount,
                        lineSales > 0 ? decimal.Round(amount * 100m / lineSales, 1) : 0m);
                })
                .OrderByDescending(row => row.Amount)
                .ToArray();
            // Sorted ascending so the first and last entries are the earliest and latest local
            // times. With no local orders, both lookups yield default.
            var localDates = local.Select(row => row.Order.UpdatedUtc.ToLocalTime()).OrderBy(value => value).ToArray();
            return report with
            {
                Groups = groups,
                Tickets = tickets,
                LineSales = lineSales,
                Discounts = report.Discounts + local.Sum(row => row.Totals.Discount),
                Subtotal = report.Subtotal + local.Sum(row => Math.Max(0m, row.Totals.Total - row.Totals.Tax)),
                Tax = report.Tax + local.Sum(row => row.Totals.Tax),
                InvoiceTotal = report.InvoiceTotal + local.Sum(row => row.Totals.Total),
                AnonymousTickets = report.AnonymousTickets + local.Count(row => row.Order.IsWalkIn),
                FirstReceipt = Earliest(report.FirstReceipt, localDates.FirstOrDefault()),
                LastReceipt = Latest(report.LastReceipt, localDates.LastOrDefault()),
            };
        }

        /// <summary>
        /// An existing first receipt is always kept. Otherwise the earliest local time is used, or
        /// "" when no local order exists.
        /// </summary>
        private static string Earliest(string existing, DateTimeOffset local)
            => string.IsNullOrWhiteSpace(existing) ? local == default ? "" : local.ToString("h:mm tt", CultureInfo.CurrentCulture) : existing;

        /// <summary>
        /// Any local order replaces the existing last receipt. Only without local orders is the
        /// existing value kept.
        /// </summary>
        private static string Latest(string existing, DateTimeOffset local)
            => local == default ? existing : local.ToString("h:mm tt", CultureInfo.CurrentCulture);

        /// <summary>
        /// Falls back to the item name when the category is blank. Underscores and hyphens become
        /// spaces before lower-casing and title-casing, so "engine_oil" becomes "Engine Oil".
        /// </summary>
        private static string FriendlyCategory(OfflineOrderItemPayload item)
        {
            var raw = string.IsNullOrWhiteSpace(item.Category) ? item.Name : item.Category;
            return CultureInfo.CurrentCulture.TextInfo.ToTitleCase(raw.Replace('_', ' ').Replace('-', ' ').Trim().ToLowerInvariant());
        }

        /// <summary>
        /// Category and name are joined with a space, and both the spaced and underscored spellings
        /// are matched, ignoring case.
        /// </summary>
        private static bool IsOilChange(OfflineOrderItemPayload item)
        {
            var text = string.Join(" ", item.Category, item.Name);
            return text.Contains("oil change", StringComparison.OrdinalIgnoreCase) || text.Contains("oil_change", StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Fleet accounts take precedence, showing the account name or "Fleet Account". A card
        /// brand is appended only when the method mentions card or is an offline terminal. A blank
        /// method is labeled "Cash".
        /// </summary>
        private static string PaymentLabel(OfflineOrderPayload order)
        {
            if ((!string.IsNullOrWhiteSpace(order.FleetAccountClientKey) || (order.FleetAccountId ?? 0) > 0)
                && !string.IsNullOrWhiteSpace(order.FleetAccountName))
            {
                return order.FleetAccountName;
            }
            if ((!string.IsNullOrWhiteSpace(order.FleetAccountClientKey) || (order.FleetAccountId ?? 0) > 0))
            {
                return "Fleet Account";
            }

            if (!string.IsNullOrWhiteSpace(order.PaymentCardBrand)
                && (order.PaymentMethod.Contains("card", StringComparison.OrdinalIgnoreCase)
                    || OptionalPaymentMethodPolicy.IsOfflineTerminal(order.PaymentMethod)))
            {
                return order.PaymentMethod + " — " + order.PaymentCardBrand!;
            }

            return string.IsNullOrWhiteSpace(order.PaymentMethod) ? "Cash" : order.PaymentMethod.Trim();
        }

        /// <summary>
        /// The order of checks decides overlaps. Fleet wins over any method, and "cash" is tested
        /// before card words, so a method containing both is cash. The returned strings are
        /// compared literally by the callers above.
        /// </summary>
        private static string PaymentKind(OfflineOrderPayload order)
        {
            if (!string.IsNullOrWhiteSpace(order.FleetAccountClientKey) || (order.FleetAccountId ?? 0) > 0)
            {
                return "fleet";
            }

            var text = order.PaymentMethod.Trim();
            if (text.Contains("cash", StringComparison.OrdinalIgnoreCase))
            {
                return "cash";
            }
            if (text.Contains("card", StringComparison.OrdinalIgnoreCase)
                || text.Contains("credit", StringComparison.OrdinalIgnoreCase)
                || text.Contains("debit", StringComparison.OrdinalIgnoreCase)
                || OptionalPaymentMethodPolicy.IsOfflineTerminal(text))
            {
                return "card";
            }
            if (text.Contains("gift", StringComparison.OrdinalIgnoreCase))
            {
                return "gift";
            }
            return "other";
        }

        /// <summary>
        /// Pairs each deduplicated payload with its totals, so accounting runs once per order.
        /// </summary>
        private sealed record LocalOrderRow(OfflineOrderPayload Order, OrderTotalsResult Totals);
    }
}
