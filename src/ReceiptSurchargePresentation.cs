using System.Globalization;
using System.Text.RegularExpressions;

namespace MelreVo;

/// <summary>
/// Presentation facts for one completed receipt. The payment journal is the
/// preferred source for card-surcharge truth because it retains the rate and
/// pre-surcharge amount. Older receipts without that evidence fall back to the
/// persisted surcharge line and then to the rate implied by the stored final total.
/// </summary>
public sealed record ReceiptSurchargeSummary(
    decimal Amount,
    decimal Percent,
    decimal BaseTotal,
    decimal TotalAfterSurcharge,
    decimal PersistedLineAmount)
{
    /// <summary>
    /// The 0.009 threshold treats sub-cent residues from rounding as no surcharge.
    /// </summary>
    public bool HasSurcharge => Amount > 0.009m;

    public string Label => HasSurcharge
        ? $"Surcharge ({Percent.ToString("0.###", CultureInfo.InvariantCulture)}%)"
        : "Surcharge";
}

public static class ReceiptSurchargePresentation
{
    public static bool IsSurchargeLine(InvoiceLine? line) =>
        line is not null && (
            string.Equals(line.Category?.Trim(), "payment_surcharge", StringComparison.OrdinalIgnoreCase) ||
            string.Equals(line.PricingMode?.Trim(), "terminal_surcharge", StringComparison.OrdinalIgnoreCase));

    public static IReadOnlyList<InvoiceLine> CustomerItems(IEnumerable<InvoiceLine>? lines) =>
        (lines ?? Array.Empty<InvoiceLine>()).Where(line => !IsSurchargeLine(line)).ToArray();

    public static ReceiptSurchargeSummary Summarize(IEnumerable<InvoiceLine>? lines, IEnumerable<PaymentLineResult>? payments, decimal finalTotal)
    {
        var invoiceLines = (lines ?? Array.Empty<InvoiceLine>()).ToArray();
        var cardPayments = (payments ?? Array.Empty<PaymentLineResult>())
            .Where(payment => payment.SurchargeAmount > 0.009m).ToArray();
        // Negative surcharge lines are clamped to zero before summing, so they cannot reduce the
        // amount.
        var persistedAmount = Math.Round(invoiceLines.Where(IsSurchargeLine).Sum(line => Math.Max(0m, line.LineTotal)), 2);
        var journalAmount = Math.Round(cardPayments.Sum(payment => Math.Max(0m, payment.SurchargeAmount)), 2);
        // Prefer the immutable authorized-payment amount. If an older receipt
        // lacks one, its persisted line still proves its own printed amount.
        var amount = journalAmount > 0m ? journalAmount : persistedAmount;
        // The base is derived by subtraction; e.g. final 104.00 with surcharge 4.00 gives a base
        // of 100.00, and never drops below zero.
        var provedFinal = Math.Max(0m, decimal.Round(finalTotal, 2));
        var provedBase = Math.Max(0m, decimal.Round(provedFinal - amount, 2));
        var percent = ResolvePercent(invoiceLines, cardPayments, amount, provedBase);

        // The persisted line amount is returned separately so callers can compare it with the
        // journal amount.
        return new(amount, percent, provedBase, provedFinal, persistedAmount);
    }

    private static decimal ResolvePercent(
        IReadOnlyList<InvoiceLine> lines,
        IReadOnlyList<PaymentLineResult> payments,
        decimal amount,
        decimal baseTotal)
    {
        // One distinct positive rate across card payments is reported exactly; several rates fall
        // back to a blended rate.
        var rates = payments.Select(payment => payment.SurchargePercent).Where(rate => rate > 0m).Distinct().ToArray();
        if (rates.Length == 1) return Math.Round(rates[0], 3);
        if (rates.Length > 1)
        {
            var surchargedBase = payments.Sum(payment => Math.Max(0m, payment.BaseAmount));
            // Example: 3.50 surcharge over 100.00 surcharged base gives 3.5%.
            if (surchargedBase > 0m) return Math.Round(amount / surchargedBase * 100m, 3);
        }

        // The first surcharge line whose pricing detail contains a number before "%" supplies the
        // rate, e.g. "3.5 %" gives 3.5.
        foreach (var line in lines.Where(IsSurchargeLine))
        {
            var match = Regex.Match(line.PricingDetail ?? "", @"(?<rate>\d+(?:\.\d+)?)\s*%", RegexOptions.CultureInvariant);
            if (match.Success && decimal.TryParse(match.Groups["rate"].Value, NumberStyles.Number, CultureInfo.InvariantCulture, out var pricedRate) && pricedRate > 0m)
                return Math.Round(pricedRate, 3);
        }
        // As a last resort the rate is implied from the totals, returning 0 when the amount or
        // base is not positive.
        return amount <= 0m || baseTotal <= 0m ? 0m : Math.Round(amount / baseTotal * 100m, 3);
    }
}
