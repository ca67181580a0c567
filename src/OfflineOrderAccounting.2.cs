/*
 * Computes offline order totals at a flat 0.06 tax rate, with one discount taken either before tax
 * (shrinking the taxed amount) or after tax (off the taxed total). Line amounts are rounded to
 * cents, and the discount comes from a fixed or percent intent when one is set, else from the
 * plain discount amount.
 */
using System;
using System.Linq;

namespace MelreVo;

public static class OfflineOrderAccounting
{
    public static OrderTotalsResult Calculate(OfflineOrderPayload payload)
    {
        // Each line is rounded to cents before summing, so totals match per-line figures.
        var subtotal = payload.Items.Sum(item => decimal.Round(item.Quantity * item.Price, 2));
        var taxableBase = payload.Items
            .Where(item => item.Taxable)
            .Sum(item => decimal.Round(item.Quantity * item.Price, 2));
        // Any value other than pre_tax, including null, falls back to after_tax.
        var mode = string.Equals(payload.DiscountCouponMode, "pre_tax", StringComparison.OrdinalIgnoreCase)
            ? "pre_tax"
            : "after_tax";
        var intentType = (payload.DiscountIntentType ?? string.Empty).Trim().ToLowerInvariant();
        var intentValue = Math.Max(0m, payload.DiscountIntentValue);
        var hasDurableIntent = intentValue > 0m && intentType is "fixed" or "percent";
        // The discount is capped by its base, so it never goes below zero or above that base.
        decimal DiscountForBase(decimal discountBase)
        {
            if (!hasDurableIntent)
            {
                return Math.Min(Math.Max(0m, payload.Discount), Math.Max(0m, discountBase));
            }
            var amount = intentType == "percent"
                ? decimal.Round(Math.Max(0m, discountBase) * Math.Min(intentValue, 100m) / 100m, 2)
                : decimal.Round(intentValue, 2);
            return Math.Min(amount, Math.Max(0m, discountBase));
        }
        // Zeroed before branching so exempt orders pay no tax in either mode.
        if (payload.FleetTaxExempt)
        {
            taxableBase = 0m;
        }
        if (mode == "pre_tax")
        {
            var discount = DiscountForBase(subtotal);
            // Only the taxable share of the discount comes off taxed value: subtotal 100, taxable
            // 60, discount 10 gives 6, tax 3.24, total 93.24.
            var reducedTaxableBase = subtotal > 0m
                ? Math.Min(taxableBase, decimal.Round(discount * (taxableBase / subtotal), 2))
                : 0m;
            var tax = decimal.Round(Math.Max(0m, taxableBase - reducedTaxableBase) * 0.06m, 2);
            return new OrderTotalsResult(
                subtotal,
                discount,
                payload.DiscountLabel ?? "",
                payload.CouponCode ?? "",
                tax,
                Math.Max(0m, subtotal - discount + tax),
                mode,
                0.06m,
                string.Empty,
                0,
                false);
        }
        // In after_tax the same order gives tax 3.60 and total 93.60.
        var preTaxTax = decimal.Round(taxableBase * 0.06m, 2);
        var preCouponSubtotalTax = subtotal + preTaxTax;
        var afterTaxDiscount = DiscountForBase(preCouponSubtotalTax);
        return new OrderTotalsResult(
            subtotal,
            afterTaxDiscount,
            payload.DiscountLabel ?? "",
            payload.CouponCode ?? "",
            preTaxTax,
            Math.Max(0m, preCouponSubtotalTax - afterTaxDiscount),
            mode,
            0.06m,
            string.Empty,
            0,
            false);
    }
}
