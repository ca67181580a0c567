/*
 * Keeps a per-scope book of oil price rules in the secure store's preferences as a JSON array and
 * reprices product summaries from it. Each public read or write goes through one gate, so
 * load-modify-save sequences on this instance do not interleave. SaveAsync and
 * RollbackRejectedAsync change one rule, keyed by normalized brand, type and viscosity, and then
 * rewrite the whole array. ApplyAsync looks up each product under the same key and replaces its
 * price fields with per-quart or base-plus-extra values.
 */
namespace MelreVo;

/// <summary>
/// Complete server-owned oil price rule. Unlike a highest-number catalog
/// reference, this record carries the brand/type/viscosity binding, pricing
/// mode, and every metric or imperial parameter required by checkout.
/// Equality is compiler-generated and includes every field.
/// </summary>
public sealed record LocalOilPricingRule(
    int RuleId,
    string BrandCode,
    string BrandName,
    string OilType,
    string Viscosity,
    string PricingMode,
    decimal PerQuartPrice,
    decimal BaseQuarts,
    decimal BasePrice,
    decimal ExtraQuartPrice,
    bool Taxable,
    bool Active,
    DateTimeOffset TriggeredAt,
    string EventId)
{
    /// <summary>
    /// Derived on each access from the binding fields, so two rules with the same brand code, type
    /// and viscosity share one slot in the book.
    /// </summary>
    public string Key { get { return LocalOilPricingBook.RuleKey(BrandCode, OilType, Viscosity); } }
}

public sealed class LocalOilPricingBook
{
    /// <summary>
    /// Combined with a truncated hash of the scope, so the raw scope string never appears in the
    /// preference name.
    /// </summary>
    private const string PreferencePrefix = "oil-pricing-book-v1:";

    /// <summary>
    /// Rules carrying one of these event ids are removed whenever the book is loaded, whatever
    /// their timestamps.
    /// </summary>
    private static readonly HashSet<string> PermanentlyRejectedEventIds = new(StringComparer.Ordinal)
    {
        "bbf2804146464f59a4a5e67e1490f150"
    };
    private readonly LocalSecureStore store;
    /// <summary>
    /// Allows one holder at a time. LoadCoreAsync may rewrite the store, so it is only called while
    /// this gate is held.
    /// </summary>
    private readonly SemaphoreSlim gate = new(1, 1);
    private readonly System.Text.Json.JsonSerializerOptions json = new(System.Text.Json.JsonSerializerDefaults.Web);

    public LocalOilPricingBook(LocalSecureStore store) { this.store = store; }

    public async Task SaveAsync(string scope, LocalOilPricingRule rule, CancellationToken cancellationToken)
    {
        await gate.WaitAsync(cancellationToken);
        try
        {
            var rules = await LoadCoreAsync(scope, cancellationToken);
            // A rule replaces the stored one only if its TriggeredAt is the same or later, so an
            // older event arriving late is dropped and nothing is written.
            if (!rules.TryGetValue(rule.Key, out var existing) || rule.TriggeredAt >= existing.TriggeredAt)
            {
                rules[rule.Key] = rule;
                await store.SavePreferenceAsync(PreferenceKey(scope), System.Text.Json.JsonSerializer.Serialize(rules.Values, json), cancellationToken);
            }
        }
        finally { gate.Release(); }
    }

    public async Task<IReadOnlyList<LocalOilPricingRule>> LoadAsync(string scope, CancellationToken cancellationToken)
    {
        await gate.WaitAsync(cancellationToken);
        // Returns a new array rather than the dictionary, so callers cannot change the cached
        // state.
        try { return (await LoadCoreAsync(scope, cancellationToken)).Values.ToArray(); }
        finally { gate.Release(); }
    }

    /// <summary>
    /// Restores the previous snapshot if the rejected event is still the
    /// current value. The event id check prevents a late replay from
    /// overwriting a newer valid price.
    /// </summary>
    public async Task<bool> RollbackRejectedAsync(
        string scope,
        LocalOilPricingRule rejectedRule,
        LocalOilPricingRule? previousRule,
        CancellationToken cancellationToken)
    {
        await gate.WaitAsync(cancellationToken);
        try
        {
            var rules = await LoadCoreAsync(scope, cancellationToken);
            // Does nothing and returns false when the key is gone or now holds a different event,
            // meaning a newer price has already replaced the rejected one.
            if (!rules.TryGetValue(rejectedRule.Key, out var current) ||
                !string.Equals(current.EventId, rejectedRule.EventId, StringComparison.Ordinal))
                return false;

            // A previous rule is restored only if it belongs to the same key; otherwise the slot
            // is cleared rather than filled with an unrelated rule.
            if (previousRule is not null &&
                string.Equals(previousRule.Key, rejectedRule.Key, StringComparison.OrdinalIgnoreCase))
                rules[rejectedRule.Key] = previousRule;
            else
                rules.Remove(rejectedRule.Key);

            await store.SavePreferenceAsync(
                PreferenceKey(scope),
                System.Text.Json.JsonSerializer.Serialize(rules.Values, json),
                cancellationToken);
            return true;
        }
        finally { gate.Release(); }
    }

    public async Task<IReadOnlyList<ProductSummary>> ApplyAsync(
        string scope,
        IReadOnlyList<ProductSummary> products,
        decimal? requestedQuarts,
        CancellationToken cancellationToken)
    {
        // LoadAsync takes and releases the gate, so the repricing below runs on a snapshot without
        // holding the lock.
        var rules = await LoadAsync(scope, cancellationToken);
        // With no rules, the caller's own list is returned unchanged.
        if (rules.Count == 0) return products;
        var byKey = new Dictionary<string, LocalOilPricingRule>(StringComparer.OrdinalIgnoreCase);
        foreach (var rule in rules)
        {
            // Rules are reachable by both the brand code and the brand name.
            byKey[rule.Key] = rule;
            // When two rules normalize to the same brand-name key, the one enumerated later wins
            // that entry.
            byKey[RuleKey(rule.BrandName, rule.OilType, rule.Viscosity)] = rule;
        }
        return products.Select(product =>
        {
            // A missing brand falls back to the oil type and a missing type falls back to the
            // brand, so products described by one field can still match.
            var brand = string.IsNullOrWhiteSpace(product.Brand) ? product.OilType : product.Brand;
            var oilType = string.IsNullOrWhiteSpace(product.OilType) ? brand : product.OilType;
            var viscosity = string.IsNullOrWhiteSpace(product.Viscosity) ? ExtractViscosity(product) : product.Viscosity;
            var key = RuleKey(brand, oilType, viscosity);
            if (!byKey.TryGetValue(key, out var rule)) return product;
            // An inactive rule does not leave the product untouched: it clears any configured
            // price and marks the product as needing one.
            if (!rule.Active) return product with
            {
                Price = 0m, PriceConfigured = false, PriceLocked = false, PricingMode = "",
                PricingDetail = "Price needed", BaseQuarts = null, BasePrice = null, ExtraQuartPrice = null
            };

            // Null, zero or negative quantities are treated as one quart.
            var quarts = requestedQuarts is > 0m ? requestedQuarts.Value : 1m;
            if (rule.PricingMode.Equals("base_plus_extra", StringComparison.OrdinalIgnoreCase))
            {
                // Price holds the per-quart average of the tiered total, rounded to 4 places with
                // banker's rounding; for example, a total of 45 over 6 quarts gives 7.5.
                var total = OrderWorkflowMath.BasePlusExtraTotal(
                    quarts, rule.BaseQuarts, rule.BasePrice, rule.ExtraQuartPrice);
                return product with
                {
                    Price = quarts > 0 ? decimal.Round(total / quarts, 4, MidpointRounding.ToEven) : 0m,
                    PriceConfigured = true,
                    PriceLocked = true,
                    Taxable = rule.Taxable,
                    PricingMode = "base_plus_extra",
                    PricingDetail = $"Metric: {rule.BasePrice:C} up to {rule.BaseQuarts:0.##} qt + {rule.ExtraQuartPrice:C}/extra qt",
                    BaseQuarts = rule.BaseQuarts,
                    BasePrice = rule.BasePrice,
                    ExtraQuartPrice = rule.ExtraQuartPrice
                };
            }
            // Price is the per-quart rate, not a total; the quantity appears only in the detail
            // text.
            return product with
            {
                Price = rule.PerQuartPrice,
                PriceConfigured = true,
                PriceLocked = true,
                Taxable = rule.Taxable,
                PricingMode = "per_quart",
                PricingDetail = $"{quarts:0.##} qt x {rule.PerQuartPrice:C}/qt",
                BaseQuarts = null, BasePrice = null, ExtraQuartPrice = null
            };
        }).ToArray();
    }

    /// <summary>
    /// Brand and type keep only letters and digits, uppercased, while viscosity is only trimmed and
    /// uppercased. For example, "Mobil 1", "Full Synthetic" and " 5w-30" give
    /// "MOBIL1|FULLSYNTHETIC|5W-30".
    /// </summary>
    public static string RuleKey(string brand, string oilType, string viscosity) =>
        string.Join('|', StableCode(brand), StableCode(oilType), viscosity.Trim().ToUpperInvariant());
    private static string StableCode(string value) =>
        new((value ?? "").Where(char.IsLetterOrDigit).Select(char.ToUpperInvariant).ToArray());

    private static string ExtractViscosity(ProductSummary product)
    {
        // Only an explicit SAE grade is extracted.  Never fall back to a token
        // that merely contains W (Winter Service, 2WD, braided fluid BW, etc.).
        var match = System.Text.RegularExpressions.Regex.Match(
            $"{product.Name} {product.Detail}",
            @"\b\d{1,2}W[- ]?\d{1,2}\b",
            System.Text.RegularExpressions.RegexOptions.IgnoreCase);
        // A space separator becomes a dash, so "5w 30" yields "5W-30", while "5W30" keeps its
        // form; with no match the key ends in an empty viscosity.
        return match.Success ? match.Value.Replace(" ", "-").ToUpperInvariant() : "";
    }

    private async Task<Dictionary<string, LocalOilPricingRule>> LoadCoreAsync(string scope, CancellationToken cancellationToken)
    {
        var raw = await store.LoadPreferenceAsync(PreferenceKey(scope), cancellationToken);
        // A missing or blank preference gives an empty book that uses the same case-insensitive
        // comparer as a loaded one.
        if (string.IsNullOrWhiteSpace(raw)) return new Dictionary<string, LocalOilPricingRule>(StringComparer.OrdinalIgnoreCase);
        try
        {
            var decoded = System.Text.Json.JsonSerializer.Deserialize<LocalOilPricingRule[]>(raw, json) ?? [];
            // Quarantine known-bad events locally so that a restored cache
            // cannot bring a rejected price back.
            var accepted = decoded.Where(rule => !PermanentlyRejectedEventIds.Contains(rule.EventId)).ToArray();
            // The filtered list is written back at once, so quarantined events are removed from
            // storage and not only from memory.
            if (accepted.Length != decoded.Length)
            {
                await store.SavePreferenceAsync(
                    PreferenceKey(scope),
                    System.Text.Json.JsonSerializer.Serialize(accepted, json),
                    cancellationToken);
                FileLogger.Warning($"Removed {decoded.Length - accepted.Length} permanently rejected oil pricing cache event(s).");
            }
            // Duplicate keys keep the rule with the latest TriggeredAt; OrderBy is stable, so on a
            // tie the one stored last wins.
            return accepted.GroupBy(rule => rule.Key, StringComparer.OrdinalIgnoreCase).ToDictionary(group => group.Key, group => group.OrderBy(rule => rule.TriggeredAt).Last(), StringComparer.OrdinalIgnoreCase);
        }
        catch (System.Text.Json.JsonException exception)
        {
            // The unreadable value stays in storage until the next save overwrites it with the
            // new, smaller book.
            FileLogger.Warning("Local oil pricing cache could not be read; a fresh price book will be created. " + exception.Message);
            return new Dictionary<string, LocalOilPricingRule>(StringComparer.OrdinalIgnoreCase);
        }
    }
    /// <summary>
    /// A null scope hashes like an empty string. Only the first 24 hex characters (12 bytes) of the
    /// SHA-256 digest are kept.
    /// </summary>
    private static string PreferenceKey(string scope) => PreferencePrefix +
        Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(System.Text.Encoding.UTF8.GetBytes(scope ?? ""))).Substring(0, 24);
}
