/*
 * Computes offline order totals: each item's rounded line total, a subtotal and taxable total,
 * then a discount and tax applied in pre-tax or after-tax order. The payload's
 * MoneyRoundingVersion selects the rules: 0 rounds midpoints to even, 1 or higher rounds them away
 * from zero, and 2 or higher also prices qualifying metric oil items as a base package plus extra
 * quarts. UpgradeOpenMetricShadow raises qualifying open continued orders from version 1 to 2, so
 * Calculate then applies package pricing to them.
 */
namespace MelreVo;

public static class OfflineOrderAccounting
{
    /// <summary>
    /// Version 0 rounds 2.345 to 2.34 (banker's rounding); version 1 or higher rounds it to 2.35.
    /// </summary>
    public static decimal RoundAmount(OfflineOrderPayload payload, decimal value) =>
        decimal.Round(value, 2, payload.MoneyRoundingVersion >= 1
            ? MidpointRounding.AwayFromZero
            : MidpointRounding.ToEven);

    private static decimal LineTotal(
        OfflineOrderPayload payload,
        OfflineOrderItemPayload item)
    {
        // Package pricing needs all of these; if any fails, the item falls back to quantity times
        // unit price.
        if (payload.MoneyRoundingVersion >= 2 &&
            MetricOilPackagePolicy.IsOfflineBase(item) &&
            item.BaseQuarts is > 0m and var bq &&
            item.BasePrice is >= 0m and var bp &&
            (item.Quantity <= bq ||
             item.ExtraQuartPrice is >= 0m))
        {
            // Example: 5 base quarts at 30, extra quarts at 6, quantity 7 gives 30 + 2 * 6 = 42; a
            // quantity below the base quarts still pays the full base price.
            var extraQuarts = Math.Max(0m, item.Quantity - bq);
            // The zero default only applies when the quantity fits in the base quarts, because the
            // guard otherwise requires a non-negative extra-quart price.
            var extraPrice = item.ExtraQuartPrice ?? 0m;
            return RoundAmount(payload, bp + extraQuarts * extraPrice);
        }

        return RoundAmount(payload, item.Quantity * item.Price);
    }

    public static OfflineOrderPayload UpgradeOpenMetricShadow(
        OfflineOrderPayload payload)
    {
        // The item test repeats LineTotal's package guard, so the upgrade happens only when
        // Calculate's result can actually change; the status match is case-sensitive.
        if (payload.MoneyRoundingVersion != 1 ||
            payload.OriginServerOrderId is not > 0 ||
            payload.Status is not ("open" or "synced_open") ||
            !payload.Items.Any(item =>
                MetricOilPackagePolicy.IsOfflineBase(item) &&
                item.BaseQuarts is > 0m and var bq &&
                item.BasePrice is >= 0m &&
                (item.Quantity <= bq || item.ExtraQuartPrice is >= 0m)))
        {
            return payload;
        }

        return payload with { MoneyRoundingVersion = 2 };
    }

    public static OrderTotalsResult Calculate(OfflineOrderPayload payload)
    {
        // Materialized so LineTotal runs once per item and both sums below reuse the same rounded
        // totals.
        var lines = payload.Items.Select(item =>
            (Item: item, Total: LineTotal(payload, item))).ToArray();
        var subtotal = lines.Sum(line => line.Total);
        var taxableTotal = lines
            .Where(line => line.Item.Taxable)
            .Sum(line => line.Total);
        // Null or any value other than pre_tax, in any casing, means after_tax.
        var mode = string.Equals(
            payload.DiscountCouponMode,
            "pre_tax",
            StringComparison.OrdinalIgnoreCase)
            ? "pre_tax"
            : "after_tax";
        var intentType = (payload.DiscountIntentType ?? string.Empty)
            .Trim()
            .ToLowerInvariant();
        var intentValue = Math.Max(0m, payload.DiscountIntentValue);
        // Without a positive fixed or percent intent, the flat payload.Discount is used instead.
        var hasDurableIntent = intentValue > 0m &&
            intentType is "fixed" or "percent";

        // Zeroing the taxable total makes the tax zero in both branches.
        if (payload.FleetTaxExempt)
            taxableTotal = 0m;

        // The discount never exceeds the base, and a negative base counts as zero; percentages
        // above 100 are clamped, so 150 percent of 80 gives 80.
        decimal EffectiveDiscount(decimal discountBase) => hasDurableIntent
            ? Math.Min(
                intentType == "percent"
                    ? RoundAmount(
                        payload,
                        Math.Max(0m, discountBase) *
                        Math.Min(intentValue, 100m) / 100m)
                    : RoundAmount(payload, intentValue),
                Math.Max(0m, discountBase))
            : Math.Min(
                Math.Max(0m, payload.Discount),
                Math.Max(0m, discountBase));

        if (mode == "pre_tax")
        {
            var discount = EffectiveDiscount(subtotal);
            // The coupon is the taxable share of the discount: subtotal 100, taxable 60 and
            // discount 10 give coupon 6 and tax on 54. A zero or negative subtotal skips the
            // division.
            var coupon = subtotal <= 0m
                ? 0m
                : Math.Min(taxableTotal, RoundAmount(payload, discount * (taxableTotal / subtotal)));
            var tax = RoundAmount(
                payload,
                Math.Max(0m, taxableTotal - coupon) * (payload.TaxRate ?? 0.06m));
            return new OrderTotalsResult(
                subtotal,
                discount,
                payload.DiscountLabel ?? string.Empty,
                payload.CouponCode ?? string.Empty,
                tax,
                Math.Max(0m, subtotal - discount + tax),
                mode,
                payload.TaxRate ?? 0.06m,
                payload.DiscountIntentType ?? string.Empty,
                payload.DiscountIntentValue,
                payload.FleetTaxExempt,
                false);
        }

        // After tax, the discount is taken from subtotal plus tax: subtotal 100 with taxable 60 at
        // 0.06 gives tax 3.60, gross 103.60, a 10 percent discount of 10.36 and a total of 93.24.
        var postTaxTax = RoundAmount(
            payload,
            taxableTotal * (payload.TaxRate ?? 0.06m));
        var grossBeforeDiscount = subtotal + postTaxTax;
        var durableDiscount = EffectiveDiscount(grossBeforeDiscount);
        return new OrderTotalsResult(
            subtotal,
            durableDiscount,
            payload.DiscountLabel ?? string.Empty,
            payload.CouponCode ?? string.Empty,
            postTaxTax,
            Math.Max(0m, grossBeforeDiscount - durableDiscount),
            mode,
            payload.TaxRate ?? 0.06m,
            payload.DiscountIntentType ?? string.Empty,
            payload.DiscountIntentValue,
            payload.FleetTaxExempt,
            false);
    }
}
