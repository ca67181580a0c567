namespace MelreVo;

/// <summary>
/// Split tender on the payment screen: each Complete Payment adds the entered amount as one tender
/// line until the lines cover the amount due, and the invoice closes with all of them. Only cash
/// may go over the balance; its line keeps what was handed over as Amount and what it paid as
/// BaseAmount, and the difference is the change.
/// </summary>
public static class PaymentTenderPolicy
{
    /// <summary>
    /// Why the entered amount cannot be added as a tender of this method, or "" when it can. An
    /// empty entry is accepted only once the lines already cover the amount due.
    /// </summary>
    public static string Validate(PaymentCalculationSnapshot snapshot, string methodType, string methodName)
    {
        if (!snapshot.EntryIsValid)
        {
            return "Enter a valid payment amount.";
        }
        if (snapshot.Entry <= 0m)
        {
            return snapshot.IsComplete ? "" : $"Enter the amount received. {snapshot.BalanceBeforeEntry:C} is still due.";
        }
        if (snapshot.BalanceBeforeEntry <= 0m)
        {
            return "The balance is already covered. Clear the entry and complete the payment.";
        }
        if (!GivesChange(methodType) && snapshot.Entry > snapshot.BalanceBeforeEntry)
        {
            return $"{methodName} cannot be more than the {snapshot.BalanceBeforeEntry:C} still due. Only cash gives change.";
        }
        return "";
    }

    public static bool GivesChange(string? methodType) =>
        string.Equals(methodType?.Trim(), "cash", StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// The part of the entry that pays the invoice: all of it up to the balance still due.
    /// </summary>
    public static decimal AppliedAmount(PaymentCalculationSnapshot snapshot) =>
        Math.Min(snapshot.Entry, snapshot.BalanceBeforeEntry);

    /// <summary>
    /// What the close reports: everything tendered, and the change, which is what the lines
    /// handed over beyond what they paid. A card surcharge is charged, not change.
    /// </summary>
    public static (decimal TotalTendered, decimal Change) CloseTotals(IEnumerable<PaymentTenderLine> lines)
    {
        var tendered = 0m;
        var change = 0m;
        foreach (var line in lines)
        {
            tendered += line.Amount;
            change += Math.Max(0m, line.Amount - line.SurchargeAmount - line.AppliedBaseAmount);
        }
        return (tendered, change);
    }
}
