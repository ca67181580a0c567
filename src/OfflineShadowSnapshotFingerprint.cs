/*
 * Produces a lowercase hex SHA-256 fingerprint of an order's replay-relevant state, or an empty
 * string when the order has no positive origin id. Status and the invoice, discount and context
 * snapshots are always included. The closed-order context and computed total are included only
 * when acknowledgement is allowed, and are null otherwise. Renaming or adding members changes the
 * JSON and therefore every fingerprint.
 */
using System.Security.Cryptography;
using System.Text.Json;

namespace MelreVo;

internal static class OfflineShadowSnapshotFingerprint
{
    public static string Compute(OfflineOrderPayload order)
    {
        if (order.OriginServerOrderId is not > 0)
            return "";
        // Evaluated once so that the flag and both conditional fields agree.
        var canAcceptVisibleFacts =
            OfflineShadowReplayPolicy.CanAcknowledgeMatchingClosedOrder(order);
        // Capture throws for items without a ClientMutationId, so Compute throws too.
        var value = new
        {
            status = order.Status,
            invoiceSnapshot = OfflineShadowReplayPolicy.Capture(order),
            discountSnapshot = OfflineShadowReplayPolicy.DiscountSnapshot(order),
            orderContextSnapshot = OfflineShadowReplayPolicy.ContextSnapshot(order),
            allowClosedSnapshotAcknowledgement = canAcceptVisibleFacts,
            closedShadowContextSnapshot = canAcceptVisibleFacts
                ? OfflineShadowReplayPolicy.ClosedContextSnapshot(order)
                : null,
            closedShadowVisibleTotal = canAcceptVisibleFacts
                ? OfflineOrderAccounting.Calculate(order).Total
                : null as decimal?
        };
        var bytes = JsonSerializer.SerializeToUtf8Bytes(
            value,
            new JsonSerializerOptions(JsonSerializerDefaults.Web));
        return Convert.ToHexString(SHA256.HashData(bytes)).ToLowerInvariant();
    }
}
