/*
 * Decides whether an offline order that shadowed an existing server order can be handed back to
 * that online record. ContextMatches compares order-level context, VisibleMatches compares local
 * items with displayed shadow lines by ClientMutationId, and Match pairs every local item with
 * exactly one server invoice row, returning a ClientMutationId-to-ServerItemId map. Each check is
 * all-or-nothing: any mismatch gives false or a null map, never a partial result.
 */
namespace MelreVo;

public static class OnlineShadowHandoffPolicy
{
    /// <summary>
    /// Once context is touched, a negative customer or fleet id fails outright, and a non-positive
    /// fleet id is normalized to null before it is compared with the remote one. Example: local
    /// FleetAccountId 0 and CustomerId 12 need remote FleetAccountId null and remote CustomerId 12,
    /// while a local CustomerId of null or 0 skips the customer comparison.
    /// </summary>
    public static bool ContextMatches(
        OfflineOrderPayload local,
        OrderIdentitySummary remote) =>
        // Walk-in/quote/catalog-only shadows do not touch vehicle or customer
        // context.
        !local.ShadowContextTouched || ((local.CustomerId is null or >= 0) &&
         (local.FleetAccountId is null or >= 0) &&
         local.OriginServerOrderId == remote.OrderId &&
         local.VehicleId == remote.VehicleId &&
         local.Odometer == remote.Odometer &&
         local.IsWalkIn == remote.IsWalkIn &&
         (local.FleetAccountId is > 0 ? local.FleetAccountId : null) == remote.FleetAccountId &&
         (local.FleetAccountId is null or <= 0
             ? local.CustomerId is not > 0 || local.CustomerId == remote.CustomerId
             : local.FleetAccountId == remote.FleetAccountId));

    public static bool VisibleMatches(
        OfflineOrderPayload local,
        IReadOnlyList<OfflineOrderShadowLine> visible)
    {
        if (local.Items.Count != visible.Count)
            return false;
        // Keys compare ordinally, so ids that differ only in case are separate items, and
        // ToDictionary throws if two local items share a ClientMutationId. Each visible line
        // removes its entry, so a second line with the same id finds nothing left to claim.
        var remaining = local.Items.ToDictionary(
            item => item.ClientMutationId,
            StringComparer.Ordinal);
        foreach (var line in visible)
        {
            if (!remaining.Remove(line.ClientMutationId, out var item) ||
                item.Name != line.Name || item.Category != line.Category ||
                item.Quantity != line.Quantity || item.Price != line.Price ||
                item.BaseQuarts != line.BaseQuarts ||
                item.BasePrice != line.BasePrice ||
                item.ExtraQuartPrice != line.ExtraQuartPrice ||
                item.Taxable != line.Taxable ||
                item.ProductReference != line.ProductReference ||
                item.StockItemId != line.StockItemId ||
                item.PriceLocked != line.PriceLocked ||
                item.PersistEnteredPricing != line.PersistEnteredPricing ||
                item.PricingMode != line.PricingMode ||
                item.PricingDetail != line.PricingDetail ||
                item.PricingBrand != line.PricingBrand ||
                item.OilType != line.OilType ||
                item.Viscosity != line.Viscosity ||
                item.ReceiptLabel != line.ReceiptLabel)
                return false;
        }
        return remaining.Count == 0;
    }

    /// <summary>
    /// Maps each shadowed row to the server row that carries the matching
    /// quick-sale journal key. A null result means unresolved.
    /// </summary>
    public static IReadOnlyDictionary<string, int>? Match(
        OfflineOrderPayload local,
        IReadOnlyList<InvoiceLine> remote,
        OrderTotalsResult serverTotals)
    {
        // Only an open order that came from a positive server order id can be resolved; anything
        // else is reported as unresolved.
        if (local.OriginServerOrderId is not > 0 || local.Status != "open")
            return null;
        var replayItems = OfflineShadowReplayPolicy.Capture(local);
        // The server-side snapshot is captured from the remote rows under the origin order id, and
        // a size difference from the replay capture ends matching before any row is paired.
        var checkoutItems = InvoiceCheckoutSnapshotPolicy.Capture(
            local.OriginServerOrderId.Value, remote, new HashSet<string>(StringComparer.Ordinal));
        if (replayItems.Count != checkoutItems.Count)
            return null;
        // Only rows with a positive ServerItemId are indexed, and ToDictionary throws if two
        // remote rows share one.
        var byServerId = remote.Where(line => line.ServerItemId is > 0)
            .ToDictionary(line => line.ServerItemId!.Value);
        var checkoutByServerId =
            checkoutItems.ToDictionary(line => line.ItemId);
        var itemIds = new Dictionary<string, int>(StringComparer.Ordinal);
        foreach (var item in replayItems)
        {
            // A replay item's own ItemId wins when it names a known server row. Otherwise the
            // remote row whose Key equals the item's ClientMutationId supplies the id, or 0 when
            // no row matches.
            var serverMatchId = item.ItemId > 0
                && byServerId.ContainsKey(item.ItemId)
                    ? item.ItemId
                    : remote.FirstOrDefault(line => line.Key == item.ClientMutationId)?.ServerItemId
                        ?? 0;
            // Removing the row from the snapshot lets each server row be claimed by only one
            // replay item. Every listed field must agree exactly, and any difference leaves the
            // whole order unresolved.
            if (serverMatchId <= 0
                || !checkoutByServerId.Remove(serverMatchId, out var match)
                || item.Name != match.Name
                || item.Category != match.Category
                || item.Quantity != match.Quantity
                || item.Price != match.Price
                || item.BaseQuarts != match.BaseQuarts
                || item.BasePrice != match.BasePrice
                || item.ExtraQuartPrice != match.ExtraQuartPrice
                || item.Taxable != match.Taxable
                || item.ProductReference != match.ProductReference
                || item.PricingMode != match.PricingMode
                || item.PersistEnteredPricing != match.PersistEnteredPricing
                || item.PricingDetail != match.PricingDetail
                || item.PricingBrand != match.PricingBrand
                || item.OilType != match.OilType
                || item.Viscosity != match.Viscosity
                || item.ReceiptLabel != match.ReceiptLabel)
                return null;
        }
        if (checkoutByServerId.Count != 0)
            return null;
        // Second pass: every positive server row must be assigned to exactly one local item, and
        // removing ids from this set enforces that.
        var available = new HashSet<int>(remote.Where(line =>
                line.ServerItemId is > 0).Select(line => line.ServerItemId!.Value));
        foreach (var localItem in local.Items)
        {
            // An item that came from a server row uses the ClientMutationId the replay capture
            // gave that row, so the Key fallback below searches with the replay's id.
            var replayMutationId = localItem.OriginServerItemId is > 0
                ? replayItems.FirstOrDefault(item =>
                    item.ItemId == localItem.OriginServerItemId.Value)?.ClientMutationId
                : localItem.ClientMutationId;
            var match = localItem.OriginServerItemId is > 0
                && byServerId.TryGetValue(localItem.OriginServerItemId.Value, out var origin)
                    ? origin
                    : remote.FirstOrDefault(line => line.Key == replayMutationId);
            // An oil_extra item with no direct or key match is paired by content, with an
            // unclaimed oil_extra row that has the same quantity, unit price and product
            // reference.
            if (match is null && string.Equals(localItem.Category, "oil_extra", StringComparison.OrdinalIgnoreCase))
            {
                var candidates = remote.Where(line => line.ServerItemId is > 0
                    && available.Contains(line.ServerItemId!.Value)
                    && string.Equals(line.Category, "oil_extra", StringComparison.OrdinalIgnoreCase)
                    && line.Quantity == localItem.Quantity
                    && line.UnitPrice == localItem.Price
                    && line.ProductReference == localItem.ProductReference).ToArray();
                // Multiple identical remote rows are ambiguous and must remain
                // unresolved.
                if (candidates.Length == 1)
                    match = candidates[0];
            }
            // Fails when no positive server row was found, when that row was already claimed, or
            // when the local item has no ClientMutationId to key the result by.
            if (match?.ServerItemId is not > 0 || !available.Remove(match.ServerItemId.Value) ||
                string.IsNullOrWhiteSpace(localItem.ClientMutationId))
                return null;
            itemIds[localItem.ClientMutationId] = match.ServerItemId.Value;
        }
        if (available.Count > 0)
            return null;
        // Server totals and taxability must match the local totals exactly.
        var totals = OfflineOrderAccounting.Calculate(local);
        // Totals are recomputed from the local payload, so a matching 100.00 subtotal still fails
        // if the tax, rate or FleetTaxExempt flag differs.
        if (serverTotals.Subtotal != totals.Subtotal ||
            serverTotals.Discount != totals.Discount || serverTotals.Tax != totals.Tax ||
            serverTotals.Total != totals.Total || serverTotals.TaxRate != totals.TaxRate ||
            serverTotals.FleetTaxExempt != totals.FleetTaxExempt)
            return null;
        return itemIds;
    }
}
