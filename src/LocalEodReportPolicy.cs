/*
 * Builds a local end-of-day shift summary from offline sales, adjustment events, shift entries and
 * terminal payment evidence. Closed sales are deduplicated, those with an unverified close time
 * are counted and set aside, voided orders are removed, and the rest go through
 * OfflineReportSummaryReconciler.Reconcile for base totals. Same-day adjustment events are
 * deduplicated in two passes and then drive refunds, voids, recall deltas, pay-ins and pay-outs,
 * payment methods and transaction activity. The reconciled summary is copied with these adjusted
 * totals and local-ledger flags, and the two helpers supply the event grouping prefix and the
 * cash-or-card tender filter.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace MelreVo;

public static class LocalEodReportPolicy
{
    /// <summary>
    /// Null lists are treated as empty, and a null zone falls back to TimeZoneInfo.Local. Every
    /// "today" test compares dates after converting to that zone.
    /// </summary>
    public static ShiftSummary Build(
        IReadOnlyList<OfflineOrderPayload> sales,
        DateTimeOffset now,
        IReadOnlyList<LocalEodAdjustment>? adjustments = null,
        IReadOnlyList<LocalStoreShiftEntry>? shifts = null,
        IReadOnlyList<LocalTerminalPaymentEvidence>? terminalEvidence = null,
        TimeZoneInfo? businessTimeZone = null,
        bool businessTimezoneUnknown = false)
    {
        var zone = businessTimeZone ?? TimeZoneInfo.Local;
        var businessNow = TimeZoneInfo.ConvertTime(now, zone);
        // Only sales with status "closed" (any case) count. Each group is keyed by a positive
        // server order id, otherwise by local key. The copy kept sorts verified close times first
        // (false before true), then the newest UpdatedUtc. For example, two copies of server order
        // 42, one unverified and one verified but older, keep the verified one.
        var distinctAll = sales
            .Where(sale => string.Equals(sale.Status, "closed", StringComparison.OrdinalIgnoreCase))
            .GroupBy(sale => sale.OriginServerOrderId is > 0
                ? "server:" + sale.OriginServerOrderId.Value.ToString(CultureInfo.InvariantCulture)
                : "local:" + sale.LocalOrderKey,
                StringComparer.OrdinalIgnoreCase)
            .Select(group => group
                .OrderBy(sale => sale.EodCloseTimeUnverified)
                .ThenByDescending(sale => sale.UpdatedUtc)
                .First())
            .ToArray();
        // This counts the deduplicated sales whose kept copy still has an unverified close time.
        // It is reported as LocalSalesWithUnknownCloseTime, and those sales are excluded from the
        // totals below.
        var unknownSaleCount = distinctAll.Count(sale => sale.EodCloseTimeUnverified);
        var dedupedUnknownCloseSales = distinctAll
            .Where(sale => !sale.EodCloseTimeUnverified)
            .ToArray();
        // The first pass keeps events on today's business date and keys them by kind prefix plus
        // local key, else server id, else position, so keyless events never merge. It prefers
        // server-confirmed rows, then the earliest. The second pass regroups rows with a server id
        // by prefix plus server id. Two refunds with different local keys but ServerId 7 collapse
        // into the earlier one, while local-only rows stay separate.
        var todayEvents = (adjustments ?? Array.Empty<LocalEodAdjustment>())
            .Where(item => TimeZoneInfo.ConvertTime(item.OccurredUtc, zone).Date == businessNow.Date)
            .Select((item, index) => new { Item = item, Index = index })
            .GroupBy(row => AdjustmentKindPrefix(row.Item.Kind) + (!string.IsNullOrWhiteSpace(row.Item.LocalKey)
                ? "local:" + row.Item.LocalKey
                : row.Item.ServerId > 0
                    ? "server:" + row.Item.ServerId.ToString(CultureInfo.InvariantCulture)
                    : "unknown:" + row.Index.ToString(CultureInfo.InvariantCulture)), StringComparer.OrdinalIgnoreCase)
            .Select(group => group
                .OrderByDescending(row => row.Item.ServerId > 0)
                .ThenBy(row => row.Item.OccurredUtc)
                .First().Item)
            .Select((item, index) => new { Item = item, Index = index })
            .GroupBy(row => row.Item.ServerId > 0
                ? AdjustmentKindPrefix(row.Item.Kind) + row.Item.ServerId.ToString(CultureInfo.InvariantCulture)
                : "local-only:" + row.Index.ToString(CultureInfo.InvariantCulture), StringComparer.OrdinalIgnoreCase)
            .Select(group => group.OrderBy(row => row.Item.OccurredUtc).First().Item)
            .ToArray();
        // Sales without a positive server order id can never be matched here, so they are never
        // removed as voided.
        var voided = todayEvents.Where(item => item.Kind == "void" && item.OrderId > 0).Select(item => item.OrderId).ToHashSet();
        var eodSales = dedupedUnknownCloseSales.Where(sale =>
            sale.OriginServerOrderId is not > 0 || !voided.Contains(sale.OriginServerOrderId.Value)).ToArray();
        // summary excludes voided sales. eodSaleSummary keeps them, so its cash and card sales
        // still include voided orders, and voids are subtracted separately as CashCardVoids in
        // TotalTransactions.
        var summary = OfflineReportSummaryReconciler.Reconcile(null, eodSales, now, true, zone);
        var eodSaleSummary = OfflineReportSummaryReconciler.Reconcile(null, dedupedUnknownCloseSales, now, true, zone);
        // The close date falls back to UpdatedUtc when ClosedAtUtc is missing. Only refunds on
        // these orders reduce reported sales and tax.
        var todaysOrderIds = eodSales
            .Where(sale => TimeZoneInfo.ConvertTime(sale.ClosedAtUtc ?? sale.UpdatedUtc, zone).Date == businessNow.Date &&
                sale.OriginServerOrderId is > 0)
            .Select(sale => sale.OriginServerOrderId!.Value).ToHashSet();
        var salesAdjustments = todayEvents
            .Where(item => item.Kind == "refund" && todaysOrderIds.Contains(item.OrderId))
            .ToArray();
        // Pay-ins and pay-outs use the event Amount, not its allocations.
        var payIn = todayEvents
            .Where(item => item.Kind == "pay_in")
            .Sum(item => item.Amount);
        var payOut = todayEvents
            .Where(item => item.Kind == "pay_out")
            .Sum(item => item.Amount);
        // This sums only cash, card, credit or debit allocations for one event kind; other tender
        // types are ignored.
        decimal CashOnlyAmount(string kind) => todayEvents
            .Where(item => item.Kind == kind)
            .Sum(item => item.Allocations.Where(IsCashOrCardAllocation).Sum(part => part.Amount));
        var voidValue = CashOnlyAmount("void");
        var allowanceEvents = todayEvents.Where(item => item.Kind is "recall_collect" or "recall_refund" or "recall_zero").ToArray();
        var recallCollections = allowanceEvents
            .Where(item => item.Kind == "recall_collect")
            .Sum(item => item.Allocations.Where(IsCashOrCardAllocation)
                .Sum(part => part.Amount));
        // Returns are cash-or-card refund allocations plus cash-or-card recall refund allocations.
        var returnValue = CashOnlyAmount("refund") + allowanceEvents
            .Where(item => item.Kind == "recall_refund")
            .Sum(item => item.Allocations.Where(IsCashOrCardAllocation)
                .Sum(part => part.Amount));
        var adjustmentSales = salesAdjustments.Sum(item => item.Amount);
        var adjustmentTax = salesAdjustments.Sum(item => item.TaxAmount);
        var recallSales = allowanceEvents.Sum(item => item.RecallSalesDelta);
        var recallTax = allowanceEvents.Sum(item => item.RecallTaxDelta);
        // Every allocation of a recall collection is kept here, whatever its type. Each one later
        // adds one order to its payment method.
        var eventPayments = allowanceEvents
            .Where(item => item.Kind == "recall_collect")
            .SelectMany(item => item.Allocations)
            .ToArray();
        // The merge key trims and upper-cases the method and lower-cases the type, keeping the
        // first spelling seen. "Cash" and " CASH " with type "cash" become one row.
        var payments = (summary.PaymentMethods ?? Array.Empty<PaymentMethodTotal>())
            .Concat(eventPayments.Select(part => new PaymentMethodTotal(part.Name, part.Type, 1, part.Amount)))
            .GroupBy(part => (Method: part.Method.Trim().ToUpperInvariant(), MethodType: (part.MethodType ?? "").Trim().ToLowerInvariant()))
            .Select(group => new PaymentMethodTotal(group.First().Method, group.First().MethodType, group.Sum(part => part.Orders), group.Sum(part => part.Total)))
            .OrderBy(part => part.Method, StringComparer.OrdinalIgnoreCase)
            .ToArray();
        // The clamp stops refunds from driving sales below zero before the recall delta is added.
        // SalesTotal 100, refunds 120 and recall 5 give 5.
        var reportSales = Math.Max(0, summary.SalesTotal - adjustmentSales) + recallSales;
        // Only the pre-tax part of refunds (amount minus tax, floored at zero) comes off the
        // subtotal. Subtotal 80 and a refund of 22 with tax 2 give 60, before the recall sales
        // minus recall tax are added.
        var reportSubtotal = Math.Max(0, summary.Subtotal - Math.Max(0, adjustmentSales - adjustmentTax)) + recallSales - recallTax;
        var reportTax = Math.Max(0, summary.TaxCollected - salesAdjustments.Sum(item => item.TaxAmount)) + recallTax;
        var businessDate = businessNow.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);
        // When the reconciler returns no daily report but recall events exist, an empty report
        // dated today is created to carry the adjusted figures. Otherwise the report can stay
        // null.
        var report = summary.DailySalesReport ?? (allowanceEvents.Length == 0 ? null : new DailySalesReport(
            Array.Empty<DailySalesGroup>(), 0, 0m, 0m, 0m, 0m, 0m, 0, 0, 0, 0m, 0m, "", "", businessDate, businessDate));
        // Only the subtotal, tax and invoice total of the report are replaced; its other fields
        // come from the reconciler.
        var reportWithAdjustedNetSales = report is null ? report : report with
        {
            Subtotal = reportSubtotal,
            Tax = reportTax,
            InvoiceTotal = reportSales
        };
        // The time uses the current culture's "h:mm tt" form in the business zone.
        var cashMovements = todayEvents
            .Where(item => item.Kind is "pay_in" or "pay_out")
            .Select(item =>
            {
                var occurred = TimeZoneInfo.ConvertTime(item.OccurredUtc, zone);
                return new CashMovementSummary(
                occurred.ToString("h:mm tt", CultureInfo.CurrentCulture),
                item.Kind == "pay_in" ? "Pay In" : "Pay Out",
                item.Amount,
                item.Note);
            })
            .ToArray();
        // Sale rows from eodSaleSummary are kept as they are. One row is appended per event, with
        // pay-outs, refunds, voids and recall refunds negative. The zero filter applies only to
        // event rows, so recall_zero, unknown kinds and events with no cash-or-card allocation
        // drop out.
        var transactionActivity = (eodSaleSummary.TransactionActivity ?? Array.Empty<TransactionActivitySummary>())
            .Concat(todayEvents.Select(item =>
            {
                var signedAmount = item.Kind switch
                {
                    "pay_in" => item.Amount,
                    "pay_out" => -item.Amount,
                    "refund" or "void" or "recall_refund" => -item.Allocations.Where(IsCashOrCardAllocation).Sum(part => part.Amount),
                    "recall_collect" => item.Allocations.Where(IsCashOrCardAllocation).Sum(part => part.Amount),
                    _ => 0m
                };
                var label = item.Kind switch
                {
                    "pay_in" => "Pay In",
                    "pay_out" => "Pay Out",
                    "refund" => "Refund",
                    "void" => "Void",
                    "recall_collect" => "Recall Collection",
                    "recall_refund" => "Recall Refund",
                    _ => "Adjustment"
                };
                var occurred = TimeZoneInfo.ConvertTime(item.OccurredUtc, zone);
                return new TransactionActivitySummary(
                    occurred.ToString("MM/dd/yyyy", CultureInfo.CurrentCulture),
                    occurred.ToString("h:mm tt", CultureInfo.CurrentCulture),
                    label,
                    signedAmount);
            })
            .Where(item => item.Amount != 0))
            .ToArray();
        // A server-backed shift takes its business date from its status; a local one uses its
        // opening time in the business zone. The date must equal today exactly. Entries sharing a
        // LocalKey keep the highest Revision.
        var storeShifts = (shifts ?? Array.Empty<LocalStoreShiftEntry>())
            .Where(entry => string.Equals(entry.OriginServerShiftId is > 0
                ? entry.Status.BusinessDate
                : TimeZoneInfo.ConvertTime(entry.OpenedUtc, zone).ToString("yyyy-MM-dd", CultureInfo.InvariantCulture),
                businessDate, StringComparison.Ordinal))
            .GroupBy(entry => entry.LocalKey, StringComparer.Ordinal)
            .Select(group => group.OrderByDescending(entry => entry.Revision).First())
            .ToArray();
        // Local shifts render their times as round-trip "O" strings. A missing ClosedUtc becomes
        // an empty string.
        var shiftSummaries = storeShifts
            .Select(entry => new BusinessShiftSummary(
                entry.OriginServerShiftId is > 0 ? entry.Status.BusinessDate : TimeZoneInfo.ConvertTime(entry.OpenedUtc, zone).ToString("yyyy-MM-dd", CultureInfo.InvariantCulture),
                entry.Status.IsOpen ? "Open" : "Closed",
                entry.Status.OpeningCash,
                null,
                entry.Status.ClosingCash,
                null,
                entry.OriginServerShiftId is > 0 ? entry.Status.OpenedAt : TimeZoneInfo.ConvertTime(entry.OpenedUtc, zone).ToString("O", CultureInfo.InvariantCulture),
                entry.OriginServerShiftId is > 0 ? entry.Status.ClosedAt : entry.ClosedUtc is { } closedUtc ? TimeZoneInfo.ConvertTime(closedUtc, zone).ToString("O", CultureInfo.InvariantCulture) : "",
                entry.Status.OpenedBy,
                entry.Status.ClosedBy))
            .ToArray();
        // Declined, cancelled or reassigned evidence is dropped, and anything not approved-and-ok
        // is kept as unconfirmed. Approved evidence is kept only while no closed sale for the same
        // order, including those with unverified close times, already has a payment line with that
        // positive attempt id.
        var currentTerminalEvidence = (terminalEvidence ?? Array.Empty<LocalTerminalPaymentEvidence>()).Where(evidence =>
        {
            var status = (evidence.Observation?.Status ?? "").Trim().ToLowerInvariant();
            if (status is "declined" or "cancelled" or "canceled" or "terminal_assignment_changed") return false;
            if (status != "approved" || evidence.Observation?.Ok != true) return true;
            var attemptId = evidence.Observation.AttemptId;
            return attemptId <= 0
                || !distinctAll.Any(sale => sale.OriginServerOrderId == evidence.OrderId
                    && (sale.PaymentLines ?? Array.Empty<PaymentLineRequest>())
                        .Any(payment => payment.TerminalAttemptId == attemptId));
        }).ToArray();
        // The approved count is reported directly, and the remaining kept evidence is reported as
        // unconfirmed.
        var approvedTerminalEvidence = currentTerminalEvidence.Count(evidence =>
            evidence.Observation?.Ok == true &&
            string.Equals(evidence.Observation.Status, "approved", StringComparison.OrdinalIgnoreCase));
        // Pending items are counted across all adjustments, not just today's, and deduplicated by
        // local key in any case. Keyless ones each count once because of their index.
        var itemAdjustments = (adjustments ?? Array.Empty<LocalEodAdjustment>()).Where(item =>
            item.Kind is "pending_refund" or "pending_void" || item.Kind.StartsWith("pending_recall_", StringComparison.Ordinal))
            .Select((item, index) => string.IsNullOrWhiteSpace(item.LocalKey) ? "unknown:" + index.ToString(CultureInfo.InvariantCulture) : item.LocalKey)
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .Count();
        // Both average fields divide adjusted sales by the reconciler's invoice count, giving 0
        // when it is zero. TotalTransactions is the net cash-and-card flow: sales 500, recall
        // collections 20, voids 30, returns 10, pay-in 50 and pay-out 40 give 490.
        return summary with
        {
            SalesTotal = reportSales,
            Subtotal = reportSubtotal,
            DailySalesReport = reportWithAdjustedNetSales,
            AverageTicket = summary.InvoiceCount > 0 ? reportSales / summary.InvoiceCount : 0m,
            AverageAdjustedTicket = summary.InvoiceCount > 0 ? reportSales / summary.InvoiceCount : 0m,
            Refunds = adjustmentSales + allowanceEvents.Where(item => item.Kind == "recall_refund").Sum(item => item.Amount),
            TaxCollected = reportTax,
            PaymentMethods = payments,
            CashSales = summary.CashSales + eventPayments.Where(part => string.Equals(part.Type, "cash", StringComparison.OrdinalIgnoreCase)).Sum(part => part.Amount),
            CashCardSales = eodSaleSummary.CashCardSales + recallCollections,
            CashCardVoids = voidValue,
            CashCardReturns = returnValue,
            PayIn = payIn,
            PayOut = payOut,
            DrawerMovement = payIn - payOut,
            CashMovements = cashMovements,
            BusinessShifts = shiftSummaries,
            BusinessShiftCount = shiftSummaries.Length,
            OpenBusinessShiftCount = storeShifts.Count(entry => entry.Status.IsOpen),
            OpeningCash = shiftSummaries.Sum(entry => entry.OpeningCash),
            ClosingCash = shiftSummaries.Sum(entry => entry.ClosingCash ?? 0m),
            TotalTransactions = eodSaleSummary.CashCardSales + recallCollections - voidValue - returnValue + payIn - payOut,
            TransactionActivity = transactionActivity,
            IsOfflineLocalSummary = false,
            LocalPendingTransactionCount = 0,
            IsLocalLedgerSummary = true,
            LocalLedgerCoverageIncomplete = true,
            LocalUnconfirmedTerminalPayments = currentTerminalEvidence.Length - approvedTerminalEvidence,
            LocalApprovedUnclosedTerminalPayments = approvedTerminalEvidence,
            LocalBusinessTimezoneUnknown = businessTimezoneUnknown,
            LocalUnconfirmedAdjustments = itemAdjustments,
            LocalSalesWithUnknownCloseTime = unknownSaleCount,
            LocalRecallDetailsIncomplete = allowanceEvents.Length > 0
        };
    }

    /// <summary>
    /// Any kind other than recall_*, refund or void, including pay_in, pay_out and the pending
    /// kinds, shares the "cash:" prefix.
    /// </summary>
    internal static string AdjustmentKindPrefix(string kind) =>
        kind.StartsWith("recall_", StringComparison.Ordinal) ? "recall:" : kind is "refund" or "void" ? "adjustment:" : "cash:";

    /// <summary>
    /// A null type is treated as empty and so never matches.
    /// </summary>
    internal static bool IsCashOrCardAllocation(AdjustmentAllocation item) =>
        (item.Type ?? "").Trim().ToLowerInvariant() is "cash" or "card" or "credit" or "debit";
}
