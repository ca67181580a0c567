/*
 * Rules for turning invoice lines into closeout snapshots and for laying locally edited lines over
 * a list of server lines. A line counts as manually edited when its ManualInvoiceEditPending flag
 * is set or when the explicit-edit set holds its ManualEditKey. A metric oil package is a base
 * line plus a matching extra-oil line and is treated as one unit. On capture, matched extras are
 * skipped and the base takes its quantity from TotalQuantity; on merging, a local extra is kept
 * together with its local base.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace MelreVo;

public static class InvoiceCheckoutSnapshotPolicy
{
    /// <summary>
    /// Example: order 42, item 7 gives the key "42:7"; explicitManualEdits is only matched when it
    /// holds keys in this same format.
    /// </summary>
    public static string ManualEditKey(int orderId, int itemId) => $"{orderId}:{itemId}";

    public static bool HasUnsavedStandaloneLine(IReadOnlyCollection<InvoiceLine> lines)
        => lines.Any(line =>
        {
            // A line already saved on the server, meaning one with a positive item id, never
            // counts as unsaved.
            if (line.ServerItemId is > 0)
            {
                return false;
            }

            // An unsaved line counts unless it is an extra oil line that some saved line matches.
            return !OilServicePolicy.IsExtraOilLine(line) ||
                !lines.Any(candidate =>
                    candidate.ServerItemId is > 0 &&
                    MetricOilPackagePolicy.IsMatch(candidate, line));
        });

    public static IReadOnlyList<InvoiceCloseItemSnapshot> Capture(
        int orderId,
        IReadOnlyCollection<InvoiceLine> lines,
        IReadOnlySet<string> explicitManualEdits)
    {
        // An order id that is not positive throws before any line is read.
        if (orderId <= 0)
        {
            throw new ArgumentOutOfRangeException(nameof(orderId));
        }

        var items = new List<InvoiceCloseItemSnapshot>();
        foreach (var line in lines)
        {
            // This reads as A || (B && C): skip unsaved lines, and skip extra oil lines that any
            // line in the list matches, saved or not.
            if (line.ServerItemId is not > 0 ||
                OilServicePolicy.IsExtraOilLine(line) &&
                lines.Any(candidate => MetricOilPackagePolicy.IsMatch(candidate, line)))
            {
                continue;
            }

            // Base package lines send the package quantity from TotalQuantity; all other lines
            // send their own quantity.
            var quantity = MetricOilPackagePolicy.IsBase(line)
                ? MetricOilPackagePolicy.TotalQuantity(lines, line)
                : line.Quantity;
            // ServerItemId is not null here, because the check above skipped every line without a
            // positive id.
            items.Add(new InvoiceCloseItemSnapshot(
                line.ServerItemId!.Value,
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
                line.ManualInvoiceEditPending ||
                    explicitManualEdits.Contains(ManualEditKey(orderId, line.ServerItemId.Value))));
        }

        return items;
    }

    public static IReadOnlyList<InvoiceLine> PreserveExplicitManualEdits(
        int orderId,
        IReadOnlyCollection<InvoiceLine> currentLines,
        IReadOnlyCollection<InvoiceLine> authoritativeLines,
        IReadOnlySet<string> explicitManualEdits)
    {
        // Starts from the server lines; each local edit replaces its server line by item id and is
        // appended at the end, so the final order can differ from the server's.
        var reconciled = authoritativeLines.ToList();
        // A local line is overlaid only when its persisted item ID still has an explicit local marker.
        var localManualLines = currentLines
            .Where(line => line.ServerItemId is > 0 &&
                (line.ManualInvoiceEditPending ||
                    explicitManualEdits.Contains(ManualEditKey(orderId, line.ServerItemId.Value))))
            .ToArray();

        foreach (var localManual in localManualLines)
        {
            reconciled.RemoveAll(line =>
                line.ServerItemId == localManual.ServerItemId);
            if (MetricOilPackagePolicy.IsBase(localManual))
            {
                // Preserve a local metric package intact and omit its authoritative extra
                // row, so closeout transmits the whole package rather than its remainder.
                reconciled.RemoveAll(line => MetricOilPackagePolicy.IsMatch(localManual, line));
                // If a local extra exists, server rows with its id or matching the base are
                // removed again, and the local extra is added just before its base.
                var localExtra = MetricOilPackagePolicy.FindExtra(currentLines, localManual);
                if (localExtra is not null)
                {
                    reconciled.RemoveAll(line =>
                        line.ServerItemId == localExtra.ServerItemId ||
                        MetricOilPackagePolicy.IsMatch(localManual, line));
                    reconciled.Add(localExtra);
                }
            }

            // Each manual line is added last, after any local extra from its own package.
            reconciled.Add(localManual);
        }

        return reconciled;
    }
}

/// <summary>
/// Per-item closeout values built by Capture; ManualInvoiceEdit is true when the line was flagged
/// as pending or listed in the explicit-edit set.
/// </summary>
public sealed record InvoiceCloseItemSnapshot(
    int ItemId,
    decimal Quantity,
    decimal Price,
    bool Taxable,
    string PricingMode,
    string PricingDetail,
    decimal? BaseQuarts,
    decimal? BasePrice,
    decimal? ExtraQuartPrice,
    string PricingBrand,
    string OilType,
    string Viscosity,
    bool ManualInvoiceEdit);
