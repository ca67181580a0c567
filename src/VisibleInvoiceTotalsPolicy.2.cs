/*
 * Computes an invoice's goods, discount, tax and grand total from its lines, rounding each figure
 * to cents. A discount intent of type fixed or percent with a positive value takes precedence over
 * the current discount, and either discount is capped at its base. In the pre_tax mode the
 * discount comes off goods before tax. Any other normalized mode taxes goods first and then
 * discounts the taxed total.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace MelreVo;

public static class VisibleInvoiceTotalsPolicy
{
    public static OrderTotalsResult Calculate(
        IReadOnlyCollection<InvoiceLine> lines,
        decimal currentDiscount,
        string discountLabel,
        string discountMode,
        string discountIntentType,
        decimal discountIntentValue,
        decimal taxRate,
        bool fleetTaxExempt)
    {
        // Negative line totals are clamped to zero, so a credit line never lowers goods or taxable
        // goods.
        var goods = decimal.Round(lines.Sum(line => Math.Max(0, line.LineTotal)), 2);
        // A fleet exemption zeroes taxable goods, which makes the tax zero in both modes.
        var taxableGoods = fleetTaxExempt
            ? 0
            : decimal.Round(lines.Where(line => line.Taxable).Sum(line => Math.Max(0, line.LineTotal)), 2);
        var normalizedMode = PaymentWorkflowPolicy.NormalizeDiscountTaxMode(discountMode);
        var intentType = (discountIntentType ?? "").Trim().ToLowerInvariant();
        var intentValue = Math.Max(0, discountIntentValue);
        // The pattern binds as ("fixed" or "percent"), so any other type, or a value of zero,
        // falls back to currentDiscount.
        var hasDurableIntent = intentValue > 0 && intentType is "fixed" or "percent";

        decimal DiscountForBase(decimal discountBase)
        {
            // A percent is capped at 100, e.g. 10 percent of a 150.00 base gives 15.00. A fixed
            // amount is only rounded here and then capped at the base below.
            var discount = hasDurableIntent
                ? intentType == "percent"
                    ? decimal.Round(
                        Math.Max(0, discountBase) * Math.Min(intentValue, 100) / 100m,
                        2)
                    : decimal.Round(intentValue, 2)
                : decimal.Round(Math.Max(0, currentDiscount), 2);
            return Math.Min(discount, Math.Max(0, discountBase));
        }

        taxRate = Math.Max(0, taxRate);
        decimal discountAmount;
        decimal tax;
        decimal grandTotal;
        if (normalizedMode == "pre_tax")
        {
            discountAmount = DiscountForBase(goods);
            // The discount is split in proportion to the taxable share of goods. With goods
            // 100.00, taxable goods 60.00, a 10.00 discount and rate 0.08, the taxable share of
            // the discount is 6.00, tax is 54.00 × 0.08 = 4.32 and the total is 94.32.
            var taxableAfterDiscount = goods > 0
                ? Math.Min(taxableGoods, decimal.Round(discountAmount * taxableGoods / goods, 2))
                : 0;
            tax = decimal.Round(Math.Max(0, taxableGoods - taxableAfterDiscount) * taxRate, 2);
            grandTotal = decimal.Round(Math.Max(0, goods - discountAmount) + tax, 2);
        }
        else
        {
            // With the same figures after tax: tax is 60.00 × 0.08 = 4.80, the discount of 10.00
            // comes off 104.80, and the total is 94.80. The rate is applied as a fraction, not as
            // a percent.
            tax = decimal.Round(taxableGoods * taxRate, 2);
            discountAmount = DiscountForBase(goods + tax);
            grandTotal = decimal.Round(Math.Max(0, goods + tax - discountAmount), 2);
        }

        return new(
            goods,
            discountAmount,
            discountLabel ?? "",
            "",
            tax,
            grandTotal,
            normalizedMode,
            taxRate,
            hasDurableIntent ? intentType : "",
            hasDurableIntent ? intentValue : 0,
            fleetTaxExempt);
    }
}
