namespace MelreVo;

/// <summary>
/// Decides whether a completed payment should open the drawer: only an approved payment that took
/// cash does.
/// </summary>
public static class CashDrawerPolicy
{
    /// <summary>
    /// With payment lines, any cash line with a positive amount opens the drawer; without lines,
    /// the payment's own method decides. A declined or failed payment never opens it.
    /// </summary>
    public static bool ShouldOpen(PaymentResult result, IReadOnlyList<PaymentLineRequest> payments)
    {
        if (result is not { Ok: true }
            || !string.Equals(result.PaymentStatus, "approved", StringComparison.OrdinalIgnoreCase))
        {
            return false;
        }

        return payments is { Count: > 0 }
            ? payments.Any(line => line.Amount > 0m && string.Equals(line.MethodType, "cash", StringComparison.OrdinalIgnoreCase))
            : string.Equals(result.PaymentMethod, "cash", StringComparison.OrdinalIgnoreCase);
    }
}
