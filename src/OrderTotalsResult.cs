/*
 * Immutable record of computed order totals with discount, coupon and tax details.
 */
namespace MelreVo;

/// <summary>
/// Unless set, DiscountCouponMode is "after_tax", TaxRate is 0.06 and both flags are false.
/// </summary>
public sealed record OrderTotalsResult(
    decimal Subtotal,
    decimal Discount,
    string DiscountLabel,
    string CouponCode,
    decimal Tax,
    decimal Total,
    string DiscountCouponMode = "after_tax",
    decimal TaxRate = 0.06m,
    string DiscountIntentType = "",
    decimal DiscountIntentValue = 0m,
    bool FleetTaxExempt = false,
    bool ClosedShadowMatched = false);
