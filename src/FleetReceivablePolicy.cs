/*
 * Reconciles an order's total, amount paid and balance due into consistent two-decimal amounts,
 * and derives a status label from them. Amounts of half a cent or less count as zero. The detail
 * overload normalizes every order in the result.
 */
namespace MelreVo;

public static class FleetReceivablePolicy
{
    public const decimal SettlementTolerance = 0.005m;

    public static OrderSummary Normalize(OrderSummary order)
    {
        var total = Money(Math.Max(0m, order.Total));
        var paid = Money(Math.Max(0m, order.AmountPaid));
        // When no payment is recorded but the balance is plausible, paid is inferred; for example,
        // total 100, paid 0 and balance 40 give paid 60.
        if (paid <= SettlementTolerance
            && order.BalanceDue > SettlementTolerance
            && order.BalanceDue <= total + SettlementTolerance)
        {
            paid = Money(Math.Max(0m, total - order.BalanceDue));
        }

        // Capping at the total turns overpayment into a zero balance; for example, total 50 and
        // paid 70 give paid 50, balance 0 and FleetPaid true.
        paid = Math.Min(total, paid);
        var balance = Money(Math.Max(0m, total - paid));

        return order with
        {
            AmountPaid = paid,
            BalanceDue = balance,
            FleetPaid = balance <= SettlementTolerance
        };
    }

    public static FleetAccountDetailResult Normalize(FleetAccountDetailResult detail)
        => detail with
        {
            Orders = detail.Orders.Select(Normalize).ToArray()
        };

    public static string Status(OrderSummary order)
    {
        var normalized = Normalize(order);
        if (normalized.BalanceDue <= SettlementTolerance) return "PAID IN FULL";
        if (normalized.AmountPaid > SettlementTolerance) return "PARTIALLY PAID";
        return "PAYMENT DUE";
    }

    /// <summary>
    /// Midpoints round away from zero, so 2.345 becomes 2.35 rather than banker's 2.34.
    /// </summary>
    private static decimal Money(decimal value)
        => decimal.Round(value, 2, MidpointRounding.AwayFromZero);
}
