/*
 * Applies one of three whole-invoice actions to an offline order while holding the store's gate:
 * clear, make_untaxable or make_taxable. The order is loaded and rejected if it is missing or
 * closed, and then its items are rebuilt according to the action. Clearing also wipes every
 * discount field and marks discount evidence. The rewritten payload is saved and a sync event
 * records the normalized action.
 */
namespace MelreVo;

public sealed partial class LocalSecureStore
{
    public async Task<OrderCreateResult> ApplyOfflineInvoiceBulkActionAsync(
        int orderId,
        string action,
        CancellationToken cancellationToken = default)
    {
        await gate.WaitAsync(cancellationToken, nameof(ApplyOfflineInvoiceBulkActionAsync));
        try
        {
            await using var connection = OpenConnection();
            var payload = await LoadOfflineOrderPayloadAsync(connection, orderId, cancellationToken);
            if (payload is null)
            {
                throw new InvalidOperationException("The order was not found.");
            }

            if (string.Equals(payload.Status, "closed", StringComparison.OrdinalIgnoreCase))
            {
                throw new InvalidOperationException("Closed invoices are read-only.");
            }

            // A null action becomes empty, and matching ignores case and surrounding spaces.
            var normalized = (action ?? string.Empty).Trim().ToLowerInvariant();
            // An unknown action throws here, before anything is saved, and the gate is still
            // released by the finally block.
            var sourceItems = normalized switch
            {
                "clear" => Array.Empty<OfflineOrderItemPayload>(),
                "make_untaxable" => payload.Items.Select(item => item with { Taxable = false }).ToArray(),
                "make_taxable" => payload.Items.Select(item => item with { Taxable = true }).ToArray(),
                _ => throw new InvalidOperationException("Unsupported invoice action.")
            };
            // Only the clear action resets the discount. The taxable toggles keep the stored
            // discount as it is, even though the new item totals may differ from the base it was
            // computed on.
            var updated = normalized == "clear"
                ? payload with
                {
                    Items = sourceItems,
                    Discount = 0m,
                    DiscountLabel = "",
                    CouponCode = "",
                    DiscountIntentType = "",
                    DiscountIntentValue = 0m,
                    ShadowDiscountTouched = payload.OriginServerOrderId is > 0 || payload.ShadowDiscountTouched,
                    UpdatedUtc = DateTimeOffset.UtcNow
                }
                : payload with { Items = sourceItems, UpdatedUtc = DateTimeOffset.UtcNow };
            updated = OfflineShadowEvidencePolicy.Touch(updated, "invoice");
            // The clear action removes both items and discount, so the discount evidence is
            // touched in addition to the invoice evidence.
            if (normalized == "clear")
            {
                updated = OfflineShadowEvidencePolicy.Touch(updated, "discount");
            }

            await SaveOfflineOrderPayloadAsync(connection, Math.Abs(orderId), updated, cancellationToken);
            await RecordSyncEventAsync(connection, "offline_invoice_bulk_action", new { updated.LocalOrderKey, action = normalized }, cancellationToken);
            // The ninth argument is true only when the action was clear.
            return new OrderCreateResult(
                updated.LocalOrderId,
                updated.OrderNumber,
                OfflineOrderTotal(updated),
                null,
                "Invoice updated.",
                "",
                null,
                "",
                normalized == "clear",
                null,
                false,
                false);
        }
        finally
        {
            gate.Release();
        }
    }
}
