/*
 * Recomputes invoice totals from line items and discount settings, and tests whether a verified
 * tax rate reproduces the figures already shown. Calculate sums the non-negative line totals. It
 * takes the discount from a fixed or percent intent when one is set, or else from the current
 * discount amount. It taxes the taxable portion before or after the discount, depending on the
 * normalized mode. MatchingVerifiedRate runs Calculate with the supplied rate and returns that
 * rate only when tax, total and discount all equal the visible values.
 */
namespace MelreVo;

public static class VisibleInvoiceTotalsPolicy
{
    public static decimal? MatchingVerifiedRate(
        IReadOnlyCollection<InvoiceLine> lines,
        decimal discount,
        string discountLabel,
        string discountMode,
        string discountIntentType,
        decimal discountIntentValue,
        bool fleetTaxExempt,
        decimal? verifiedRate,
        decimal visibleTax,
        decimal visibleTotal)
    {
        // The rate is a fraction, so only a present value from 0 to 1 is tried.
        if (!verifiedRate.HasValue || verifiedRate.Value is < 0 or > 1)
            return null;
        var calculated = Calculate(
            lines,
            discount,
            discountLabel,
            discountMode,
            discountIntentType,
            discountIntentValue,
            verifiedRate.Value,
            fleetTaxExempt);
        // Comparison is exact decimal equality on values that Calculate has rounded to two places.
        return calculated.Tax == visibleTax &&
            calculated.Total == visibleTotal &&
            calculated.Discount == discount
                ? verifiedRate
                : null;
    }

    public static OrderTotalsResult Calculate(
        IReadOnlyCollection<InvoiceLine> lines,
        decimal currentDiscount,
        string? discountLabel,
        string? discountMode,
        string? discountIntentType,
        decimal discountIntentValue,
        decimal taxRate,
        bool fleetTaxExempt)
    {
        var subtotal = decimal.Round(lines.Sum(
            line => Math.Max(0m, line.LineTotal)), 2, MidpointRounding.AwayFromZero);
        // A fleet exemption zeroes the taxable subtotal, so tax comes out zero whatever the rate.
        var taxableSubtotal = fleetTaxExempt
            ? 0m
            : decimal.Round(lines.Where(line => line.Taxable)
                .Sum(line => Math.Max(0m, line.LineTotal)),
                2,
                MidpointRounding.AwayFromZero);
        var mode = PaymentWorkflowPolicy.NormalizeDiscountTaxMode(discountMode);
        var intentType = (discountIntentType ?? "").Trim().ToLowerInvariant();
        var intentValue = Math.Max(0m, discountIntentValue);
        // A durable intent needs a positive value and a type of fixed or percent; otherwise the
        // caller's current discount amount is reused.
        var hasDurableIntent = intentValue > 0m &&
            intentType is "fixed" or "percent";
        decimal discount;
        decimal tax;
        decimal total;
        taxRate = Math.Max(0m, taxRate);
        // Percent intents are capped at 100 and applied to the given base, and the result is
        // clamped to the base. Example: 15 percent of 80.00 gives 12.00, and a fixed 100.00
        // against that base becomes 80.00.
        decimal DiscountForBase(decimal discountBase)
        {
            var resolved = hasDurableIntent
                ? intentType == "percent"
                    ? decimal.Round(
                        Math.Max(0m, discountBase) *
                            Math.Min(intentValue, 100m) / 100m,
                        2,
                        MidpointRounding.AwayFromZero)
                    : decimal.Round(intentValue, 2, MidpointRounding.AwayFromZero)
                : decimal.Round(Math.Max(0m, currentDiscount),
                    2,
                    MidpointRounding.AwayFromZero);
            return Math.Min(resolved, Math.Max(0m, discountBase));
        }

        if (mode == "pre_tax")
        {
            discount = DiscountForBase(subtotal);
            // The discount is shared out in proportion to the taxable share of the subtotal.
            // Example: a discount of 10 with taxable 60 of subtotal 100 attributes 6.00. At rate
            // 0.08 the tax is then 4.32 on 54, and the total is 94.32.
            var discountAttribution = subtotal > 0m
                ? Math.Min(taxableSubtotal,
                    decimal.Round(discount * taxableSubtotal / subtotal,
                        2,
                        MidpointRounding.AwayFromZero))
                : 0m;
            tax = decimal.Round(Math.Max(0m, taxableSubtotal - discountAttribution) * taxRate,
                2,
                MidpointRounding.AwayFromZero);
            total = decimal.Round(Math.Max(0m, subtotal - discount) + tax,
                2,
                MidpointRounding.AwayFromZero);
        }
        else
        {
            // In any other mode, tax applies to the full taxable subtotal and the discount comes
            // off the taxed sum, so a percent intent also reduces the tax.
            tax = decimal.Round(taxableSubtotal * taxRate, 2, MidpointRounding.AwayFromZero);
            discount = DiscountForBase(subtotal + tax);
            total = decimal.Round(Math.Max(0m, subtotal + tax - discount),
                2,
                MidpointRounding.AwayFromZero);
        }

        // A non-durable discount records an empty intent type and a zero intent value.
        return new OrderTotalsResult(
            subtotal,
            discount,
            discountLabel ?? "",
            "",
            tax,
            total,
            mode,
            taxRate,
            hasDurableIntent ? intentType : "",
            hasDurableIntent ? intentValue : 0m,
            fleetTaxExempt,
            false);
    }
}
