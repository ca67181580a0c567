namespace MelreVo;

public static class ReportPaymentTotals
{
    /// <summary>
    /// Splits the payment totals into cash (method type "cash", or a method named "Cash" without a
    /// type) and everything else.
    /// </summary>
    public static (decimal Cash, decimal NonCash) Calculate(IReadOnlyList<PaymentMethodTotal>? methods)
    {
        decimal cash = 0m, nonCash = 0m;
        foreach (var method in methods ?? [])
        {
            var type = (method.MethodType ?? "").Trim();
            var isCash = type.Length > 0
                ? type.Equals("cash", StringComparison.OrdinalIgnoreCase)
                : (method.Method ?? "").Trim().Equals("cash", StringComparison.OrdinalIgnoreCase);
            if (isCash)
            {
                cash += method.Total;
            }
            else
            {
                nonCash += method.Total;
            }
        }

        return (cash, nonCash);
    }
}
