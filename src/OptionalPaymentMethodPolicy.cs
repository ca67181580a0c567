/*
 * Reads an on/off switch for an incremental sync shadow mode from the environment, and builds the
 * list of payment methods offered at checkout. Build keeps only active base methods and appends a
 * synthetic offline-terminal and gift-card entry when enabled and no equivalent exists. The
 * remaining helpers classify methods by name or type.
 */
namespace MelreVo;

public static class OperationalSyncShadowPolicy
{
    public const string EnvironmentVariable = "SYVIDEX_INCREMENTAL_SYNC_SHADOW";

    public static bool IsEnabled
    {
        get
        {
            var value = Environment.GetEnvironmentVariable(EnvironmentVariable)?.Trim();
            // After trimming, "1", "true" or "yes" in any case enable it; an unset variable gives
            // null and so false.
            return string.Equals(value, "1", StringComparison.OrdinalIgnoreCase) ||
                   string.Equals(value, "true", StringComparison.OrdinalIgnoreCase) ||
                   string.Equals(value, "yes", StringComparison.OrdinalIgnoreCase);
        }
    }
}

public static class OptionalPaymentMethodPolicy
{
    public const string OfflineTerminalName = "Offline Terminal";
    public const string GiftCardName = "Gift Card Payment";

    public static IReadOnlyList<PaymentMethodSummary> Build(
        IReadOnlyList<PaymentMethodSummary> baseMethods,
        bool offlineTerminalEnabled,
        bool giftCardEnabled)
    {
        // Inactive methods are filtered out first, so an inactive gift-card method does not stop
        // the synthetic one from being added.
        var methods = baseMethods.Where(method => method.IsActive).ToList();

        if (offlineTerminalEnabled &&
            !methods.Any(IsOfflineTerminal))
        {
            // The fixed negative ids -1001 and -1002 mark entries that did not come from
            // baseMethods.
            methods.Add(new PaymentMethodSummary(
                -1001,
                OfflineTerminalName,
                "card",
                true,
                false,
                null,
                string.Empty,
                string.Empty,
                "Manual card entry · no integrated terminal"));
        }

        if (giftCardEnabled &&
            !methods.Any(IsGiftCard))
        {
            methods.Add(new PaymentMethodSummary(
                -1002,
                GiftCardName,
                "gift",
                true,
                false,
                null,
                string.Empty,
                string.Empty,
                "Record a gift-card tender"));
        }

        return methods;
    }

    public static bool IsOfflineTerminal(PaymentMethodSummary method)
        => IsOfflineTerminal(method.Name);

    public static bool IsOfflineTerminal(string? methodName)
        => string.Equals(methodName?.Trim(), OfflineTerminalName, StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Matching on type "gift" as well means a base method of that type under another name also
    /// suppresses the synthetic gift card.
    /// </summary>
    public static bool IsGiftCard(PaymentMethodSummary method)
        => string.Equals(method.Name.Trim(), GiftCardName, StringComparison.OrdinalIgnoreCase) ||
           string.Equals(method.MethodType?.Trim(), "gift", StringComparison.OrdinalIgnoreCase);

    public static bool IsCardTender(string? methodType, string? methodName)
    {
        var normalizedType = (methodType ?? "").Trim().ToLowerInvariant();
        // An explicit type other than "other" decides alone: type "cash" named "Credit" is not a
        // card; with no type, a name like "Debit card" is.
        if (normalizedType is not ("" or "other"))
        {
            return normalizedType == "card";
        }

        var name = methodName ?? "";
        return name.Contains("card", StringComparison.OrdinalIgnoreCase)
            || name.Contains("credit", StringComparison.OrdinalIgnoreCase)
            || name.Contains("debit", StringComparison.OrdinalIgnoreCase)
            || name.Contains("valor", StringComparison.OrdinalIgnoreCase);
    }
}
