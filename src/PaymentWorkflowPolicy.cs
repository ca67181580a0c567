/*
 * Payment rules: detect terminal-attempted lines and reduce discount tax mode to two values.
 */
namespace MelreVo;

public static class PaymentWorkflowPolicy
{
    public static bool RequiresTerminalSafeClose(IReadOnlyList<PaymentLineRequest> payments)
    {
        return payments.Any(payment => (payment.TerminalAttemptId ?? 0) > 0);
    }

    public static string NormalizeDiscountTaxMode(string? mode)
    {
        // Null, blank or unrecognised modes fall back to after_tax.
        return string.Equals(mode?.Trim(), "pre_tax", StringComparison.OrdinalIgnoreCase)
            ? "pre_tax"
            : "after_tax";
    }
}
