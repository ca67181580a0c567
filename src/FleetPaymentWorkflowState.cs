/*
 * Decides which fleet account a checkout charges and what the payment button reads. Resolve first
 * takes the account saved on the active order, then a selected account chosen while that same
 * order was active, else null. RequiresAccountSearch and PaymentActionText both depend on whether
 * the tender is fleet and whether Resolve found a context.
 */
namespace MelreVo;

public sealed record FleetCheckoutContext(int AccountId, string AccountName, bool SavedOnOrder);

public static class FleetCheckoutPolicy
{
    public static FleetCheckoutContext? Resolve(OpenOrderSummary? order, FleetAccountSummary? selectedAccount, int? activeOrderId, int? paymentSelectionOrderId)
    {
        // Applies only when the order is the active one and carries a positive account id.
        if (order is not null && activeOrderId is int orderId && order.Id == orderId && order.FleetAccountId is > 0 and int accountId)
        {
            // The name falls back to the selected account's name only when its id matches, then to
            // a fixed label.
            var accountName = FirstNonBlank(order.FleetAccountName, selectedAccount?.Id == order.FleetAccountId ? selectedAccount.Name : "", "Fleet Account");
            return new FleetCheckoutContext(accountId, accountName, true);
        }

        // The selection must have been made for this active order; a selection left from another
        // order yields null.
        if (selectedAccount is { Id: > 0 } && activeOrderId.HasValue && activeOrderId != 0 && paymentSelectionOrderId == activeOrderId)
        {
            return new FleetCheckoutContext(selectedAccount.Id, FirstNonBlank(selectedAccount.Name, "Fleet Account"), false);
        }

        return null;
    }

    public static bool RequiresAccountSearch(string? methodType, FleetCheckoutContext? context) =>
        IsFleetTender(methodType) && context is null;

    public static string PaymentActionText(bool paymentIsComplete, string? methodType, FleetCheckoutContext? context)
    {
        if (!paymentIsComplete)
        {
            return "Add Payment";
        }

        // A complete fleet payment with a resolved account finishes the whole transaction; any
        // other complete tender only completes the payment.
        return IsFleetTender(methodType) && context is not null ? "Complete Transaction" : "Complete Payment";
    }

    /// <summary>
    /// Trimmed and case-insensitive, so " Fleet " matches; null never does.
    /// </summary>
    public static bool IsFleetTender(string? methodType) =>
        string.Equals(methodType?.Trim(), "fleet", StringComparison.OrdinalIgnoreCase);

    private static string FirstNonBlank(params string?[] values) =>
        values.FirstOrDefault(value => !string.IsNullOrWhiteSpace(value))?.Trim() ?? "";
}
