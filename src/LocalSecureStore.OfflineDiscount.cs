/*
 * Applies a manual or coupon discount to a locally stored offline order and persists it, all while
 * holding the store's gate. It loads the order payload, rejects missing or closed orders, and
 * recomputes totals with any existing discount stripped so the new discount is measured against a
 * clean base. A positive fixed amount takes precedence over a percent, and the result is clamped
 * to the base. The updated payload is saved, a sync event is recorded, and a result carrying the
 * new order total is returned.
 */
namespace MelreVo;

public sealed partial class LocalSecureStore
{
    public async Task<OrderCreateResult> ApplyOfflineDiscountAsync(
        int orderId,
        decimal percent,
        decimal amount,
        string? couponCode,
        string? label,
        string? reason,
        CancellationToken cancellationToken = default)
    {
        // The gate is taken before any work and released in the finally block, so every exit path,
        // including the validation throws, gives it back.
        await gate.WaitAsync(cancellationToken, nameof(ApplyOfflineDiscountAsync));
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

            // Totals are computed from a copy with every discount field cleared, so a previously
            // applied discount does not shrink the base for the new one.
            var unsaved = OfflineOrderTotals(payload with { Discount = 0m, DiscountLabel = "", CouponCode = "", DiscountIntentType = "", DiscountIntentValue = 0m, DiscountCouponMode = PaymentWorkflowPolicy.NormalizeDiscountTaxMode(payload.DiscountCouponMode) });
            var requestedMode = PaymentWorkflowPolicy.NormalizeDiscountTaxMode(payload.DiscountCouponMode);
            // The after_tax mode discounts subtotal plus tax, and any other mode discounts the
            // subtotal alone; a negative base becomes 0.
            var intentBase = requestedMode == "after_tax" ? Math.Max(0m, unsaved.Subtotal + unsaved.Tax) : Math.Max(0m, unsaved.Subtotal);
            // Percent is clamped to 0..100 and rounded to four places, so 150 becomes 100 and
            // 12.34567 becomes 12.3457.
            var cappedPercent = decimal.Round(Math.Min(Math.Max(percent, 0m), 100m), 4, MidpointRounding.AwayFromZero);
            decimal resolvedFixed;
            decimal resolvedPercent;
            decimal discountAmount;
            string intentType;
            // A positive amount always wins, and the percent argument is then ignored.
            if (amount > 0m)
            {
                resolvedFixed = Math.Max(0m, amount);
                resolvedPercent = 0m;
                discountAmount = resolvedFixed;
                intentType = "fixed";
            }
            else
            {
                resolvedFixed = 0m;
                resolvedPercent = cappedPercent;
                // With a base of 80 and a percent of 25, the raw value is 20 before the order's
                // own rounding is applied.
                discountAmount = OfflineOrderAccounting.RoundAmount(payload, intentBase * cappedPercent / 100m);
                intentType = "percent";
            }

            decimal resolvedDiscount = discountAmount;
            // The discount can never exceed the base, so a fixed 120 on a base of 100 stores 100.
            resolvedDiscount = Math.Min(Math.Max(0m, resolvedDiscount), intentBase);
            // This is reached when amount is not positive and percent is zero or below, or when
            // the base itself is zero.
            if (resolvedDiscount <= 0m)
            {
                throw new InvalidOperationException("Enter a discount or coupon amount.");
            }

            var requestedCode = (couponCode ?? string.Empty).Trim().ToUpperInvariant();
            // An explicit label is trimmed and used; without one, a coupon code produces a
            // "Coupon" label, otherwise "Manual discount".
            var storedLabel = string.IsNullOrWhiteSpace(label)
                ? string.IsNullOrWhiteSpace(requestedCode) ? "Manual discount" : $"Coupon {requestedCode}"
                : label.Trim();
            var updated = payload with
            {
                Discount = resolvedDiscount,
                DiscountLabel = storedLabel,
                CouponCode = requestedCode,
                DiscountCouponMode = requestedMode,
                DiscountIntentType = intentType,
                DiscountIntentValue = intentType == "fixed" ? resolvedFixed : resolvedPercent
            };
            // Once set, the touched flag stays set, and it is also set for any order that has a
            // positive server order id.
            updated.ShadowDiscountTouched = payload.OriginServerOrderId is > 0 || payload.ShadowDiscountTouched;
            updated.UpdatedUtc = DateTimeOffset.UtcNow;
            updated = OfflineShadowEvidencePolicy.Touch(updated, "discount");
            await SaveOfflineOrderPayloadAsync(connection, Math.Abs(orderId), updated, cancellationToken);
            // The reason is written only to the sync event and is not stored on the payload.
            await RecordSyncEventAsync(connection, "offline_order_discount_applied", new { updated.LocalOrderKey, amount = resolvedDiscount, couponCode = requestedCode, label = storedLabel, reason }, cancellationToken);
            return new OrderCreateResult(
                updated.LocalOrderId,
                updated.OrderNumber,
                OfflineOrderTotal(updated),
                null,
                "Discount applied.",
                "",
                null,
                "",
                false,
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
