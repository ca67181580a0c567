/*
 * Builds a payment method list from the active base methods, then appends a synthetic
 * offline-terminal entry and a synthetic gift-card entry when their switches are on and no
 * matching method is already present. The Is* predicates classify methods by trimmed,
 * case-insensitive name or type, and Build uses them for its duplicate checks.
 */
namespace MelreVo;

public static class OptionalPaymentMethodPolicy
{
    public const string OfflineTerminalName = "Offline Terminal";
    public const string GiftCardName = "Gift Card Payment";

    public static IReadOnlyList<PaymentMethodSummary> Build(
        IReadOnlyList<PaymentMethodSummary> baseMethods,
        bool offlineTerminalEnabled,
        bool giftCardEnabled)
    {
        // Inactive base methods are dropped first, so an inactive offline terminal or gift card
        // does not stop the synthetic entry from being added.
        var methods = baseMethods.Where(static method => method.IsActive).ToList();
        if (offlineTerminalEnabled && !methods.Any(IsOfflineTerminal))
        {
            // Added at most once, because the Any check above matches by name, ignoring case and
            // surrounding spaces; the entry carries a fixed negative id and card type.
            methods.Add(new PaymentMethodSummary(
                Id: -1001,
                Name: OfflineTerminalName,
                MethodType: "card",
                IsActive: true,
                IsPoint: false,
                PointDays: null,
                DefaultTerminalStatus: "",
                MethodKind: "",
                Description: "Manual card entry · no integrated terminal"));
        }

        // Gift-card detection also matches any method whose type is gift, so an existing gift-type
        // method under another name suppresses the synthetic entry.
        if (giftCardEnabled && !methods.Any(IsGiftCard))
        {
            methods.Add(new PaymentMethodSummary(
                Id: -1002,
                Name: GiftCardName,
                MethodType: "gift",
                IsActive: true,
                IsPoint: false,
                PointDays: null,
                DefaultTerminalStatus: "",
                MethodKind: "",
                Description: "Record a gift-card tender"));
        }

        return methods;
    }

    public static bool IsOfflineTerminal(PaymentMethodSummary method)
        => IsOfflineTerminal(method.Name);

    public static bool IsOfflineTerminal(string? methodName)
        => string.Equals(methodName?.Trim(), OfflineTerminalName, StringComparison.OrdinalIgnoreCase);

    public static bool IsGiftCard(PaymentMethodSummary method)
        => string.Equals(method.Name.Trim(), GiftCardName, StringComparison.OrdinalIgnoreCase)
            || string.Equals(method.MethodType.Trim(), "gift", StringComparison.OrdinalIgnoreCase);

    public static bool IsCardTender(string? methodType, string? methodName)
    {
        var type = (methodType ?? "").Trim().ToLowerInvariant();
        // A specific type decides on its own, so type Cash with the name Credit Card returns
        // false; only an empty type or other falls through to the name check.
        if (type is not ("" or "other"))
        {
            return type == "card";
        }

        // The name fallback is a substring test, so with an empty type a name such as Debit Visa
        // or Gift Card counts as card tender.
        var name = methodName ?? "";
        return name.Contains("card", StringComparison.OrdinalIgnoreCase)
            || name.Contains("credit", StringComparison.OrdinalIgnoreCase)
            || name.Contains("debit", StringComparison.OrdinalIgnoreCase)
            || name.Contains("valor", StringComparison.OrdinalIgnoreCase);
    }
}
