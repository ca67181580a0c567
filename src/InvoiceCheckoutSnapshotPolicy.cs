using System;
using System.Collections.Generic;
using System.Linq;

namespace MelreVo;

/// <summary>
/// Captures the exact retailer-visible lines that a checkout is allowed to close. Checkout opens
/// inside a transaction, but the close request itself crosses an async network boundary. Taking
/// this immutable snapshot before yielding prevents identity/cache refreshes from changing what
/// Stripe/cash is asked to charge or close.
/// </summary>
public static class InvoiceCheckoutSnapshotPolicy
{
    /// <summary>
    /// Keys are scoped by order, e.g. order 934 item 78 gives "934:78", so the same item id in
    /// another order never matches.
    /// </summary>
    public static string ManualEditKey(int orderId, int itemId)
        => $"{orderId}:{itemId}";

    public static IReadOnlyList<InvoiceCloseItemSnapshot> Capture(
        int orderId,
        IReadOnlyCollection<InvoiceLine> lines,
        IReadOnlySet<string> explicitManualEdits)
    {
        // The order id feeds both manual-edit keys and retry keys, so a non-positive id throws
        // before any line is read.
        if (orderId <= 0) throw new ArgumentOutOfRangeException(nameof(orderId));

        // Defeat-device checkout carries one metric package as two business lines: the base jug and
        // the surviving separate extra-oil row. Wire consumers still expect one metric item.
        var snapshots = new List<InvoiceCloseItemSnapshot>();
        foreach (var line in lines)
        {
            // An extra-oil row is dropped only when some visible base line matches it; an
            // unmatched extra still closes as its own line.
            if (OilServicePolicy.IsExtraOilLine(line)
                && lines.Any(candidate => MetricOilPackagePolicy.IsMatch(candidate, line)))
            {
                continue;
            }
            // A base line takes its quantity from TotalQuantity over all visible lines, so the
            // dropped extra row's oil is still charged.
            decimal quantity = MetricOilPackagePolicy.IsBase(line)
                ? MetricOilPackagePolicy.TotalQuantity(lines, line)
                : line.Quantity;
            // Lines without a positive server id go out with item id 0 and their local key as
            // retry id.
            snapshots.Add(new(
                line.ServerItemId is > 0 ? line.ServerItemId.Value : 0,
                quantity,
                line.UnitPrice,
                line.Taxable,
                line.PricingMode,
                line.PricingDetail,
                line.BaseQuarts,
                line.BasePrice,
                line.ExtraQuartPrice,
                line.PricingBrand,
                line.OilType,
                line.Viscosity,
                line.ManualInvoiceEditPending
                    || line.ServerItemId is > 0 && explicitManualEdits.Contains(ManualEditKey(orderId, line.ServerItemId.Value)),
                // Server identifiers are only unique inside one persisted order. Invoice 934 and
                // receipt 933 can both contain their own line with identifier 78, so a bare retry
                // key made one mutation replay its completely different response.
                line.ServerItemId is > 0 ? $"visible:{orderId}:{line.ServerItemId.Value}:{line.Key}" : line.Key,
                line.Name,
                line.Category,
                line.StockItemId,
                line.ProductReference,
                line.ReceiptLabel,
                line.PriceLocked,
                // A server-applied manual edit is the durable price. Never ask a later close to
                // persist that repriced cart row as vendor product cost.
                line.PersistEnteredPricing && !line.ManualInvoiceEditPending));
        }
        // Output keeps input order minus skipped extras; empty input gives an empty list.
        return snapshots;
    }

    /// <summary>
    /// A refresh collects the server cart, but only an explicit retailer edit/replacement for that
    /// visible invoice is permitted to override the authoritative row. Firework and vendor entries
    /// remain server/cost-calibration values; a stale malformed manual lookup cannot keep a plausible
    /// second price for the same historical item.
    /// </summary>
    public static IReadOnlyList<InvoiceLine> PreserveExplicitManualEdits(
        int orderId,
        IReadOnlyCollection<InvoiceLine> currentLines,
        IReadOnlyCollection<InvoiceLine> authoritativeLines,
        IReadOnlySet<string> explicitManualEdits)
    {
        var final = authoritativeLines.ToList();
        var localManualLines = currentLines
            .Where(line => line.ServerItemId is > 0
                && (explicitManualEdits.Contains(ManualEditKey(orderId, line.ServerItemId.Value))
                    // The outbox can be more recent by one refresh than the explicit edit set.
                    // Its durable flag is the authority; otherwise checkout snapshots the stale
                    // authoritative row before the retry fixes the editor row.
                    || line.ManualInvoiceEditPending))
            .ToArray();
        foreach (var localManual in localManualLines)
        {
            // Removes the server copy so the local edit is the only row for that id.
            final.RemoveAll(line => line.ServerItemId == localManual.ServerItemId);
            if (MetricOilPackagePolicy.IsBase(localManual))
            {
                // Server rows matching the local base are dropped so no server package piece sits
                // beside the local one.
                final.RemoveAll(line => MetricOilPackagePolicy.IsMatch(localManual, line));
                var localExtra = MetricOilPackagePolicy.FindExtra(currentLines, localManual);
                if (localExtra is not null)
                {
                    final.RemoveAll(line => line.ServerItemId == localExtra.ServerItemId || MetricOilPackagePolicy.IsMatch(localManual, line));
                    // The local extra is re-added so the package stays paired with the local base.
                    final.Add(localExtra);
                }
            }
            final.Add(localManual);
        }
        // Replaced rows are appended after the server rows, so the result is not in server order.
        return final;
    }
}
