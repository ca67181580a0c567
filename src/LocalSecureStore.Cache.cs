namespace MelreVo;

public sealed partial class LocalSecureStore
{
    /// <summary>
    /// Cached GET answers without a time to live of their own stay usable offline for a year;
    /// newer answers replace them on every successful request.
    /// </summary>
    private static readonly TimeSpan DefaultResponseLifetime = TimeSpan.FromDays(365);

    /// <summary>
    /// The cache area of each cached action name, the names the server's cache versions use.
    /// Actions outside this map are cached but belong to no area, so no area refresh clears them.
    /// </summary>
    private static readonly Dictionary<string, string> CacheAreasByAction = new(StringComparer.OrdinalIgnoreCase)
    {
        ["oil_viscosities"] = "products",
        ["oil_type_products"] = "products",
        ["oil_products"] = "products",
        ["filter_products"] = "products",
        ["service_products"] = "services",
        ["service_categories"] = "services",
        ["price_book_categories"] = "pricing",
        ["vehicle_catalog_options"] = "vehicle_catalog",
        ["payment_methods"] = "payment_methods",
        ["inspection_checklist"] = "inspection",
        ["admin_preferred_brand_settings"] = "preferred_brands",
        ["admin_oil_preferred_brand_settings"] = "preferred_brands",
        ["admin_sticker_design_settings"] = "settings",
        ["admin_sticker_oil_mappings"] = "settings",
        ["admin_store_workflow_settings"] = "settings"
    };

    /// <summary>
    /// Caches a GET answer for the default lifetime; the form used by the request paths that pass
    /// no time to live.
    /// </summary>
    public Task<bool> CacheResponseAsync(
        string action,
        string? profileKey,
        string json,
        CancellationToken cancellationToken = default,
        long? expectedVehicleIdentityRevision = null) =>
        CacheResponseAsync(action, profileKey, json, DefaultResponseLifetime, cancellationToken, expectedVehicleIdentityRevision);

    /// <summary>The action name without its query part, for example "oil_products" of "oil_products&amp;vehicle_id=4".</summary>
    private static string CachedActionName(string action) =>
        (action ?? "").Split(['&', '?'], 2)[0].Trim();

    private static bool IsCacheableAction(string action) => CachedActionName(action).Length > 0;

    private static string CacheKey(string action, string? profileKey) =>
        NormalizeScopeKey(profileKey ?? "") + "::" + action.Trim();

    private static string CacheAreaForAction(string action) =>
        CacheAreasByAction.TryGetValue(CachedActionName(action), out var area) ? area : "";

    /// <summary>Every cached answer came from a GET request, so a refresh repeats it as GET.</summary>
    private static string CacheableActionMethod(string action) =>
        IsCacheableAction(action) ? "GET" : "";

    /// <summary>
    /// Trims and lower-cases the requested areas; "all" stands for every area, and
    /// "response:ACTION" for the area of that action.
    /// </summary>
    private static IEnumerable<string> ExpandCacheAreas(IEnumerable<string> areas)
    {
        foreach (var requested in areas)
        {
            var area = (requested ?? "").Trim().ToLowerInvariant();
            if (area == "all")
            {
                foreach (var known in CacheAreasByAction.Values.Distinct())
                {
                    yield return known;
                }
            }
            else if (area.StartsWith("response:", StringComparison.Ordinal))
            {
                var actionArea = CacheAreaForAction(area["response:".Length..]);
                if (actionArea.Length > 0)
                {
                    yield return actionArea;
                }
            }
            else if (area.Length > 0)
            {
                yield return area;
            }
        }
    }

    /// <summary>The cache profile of answers that belong to this workstation rather than a user.</summary>
    private static string DeviceApiProfileKey(string normalizedBaseUrl) => "device::" + normalizedBaseUrl;
}
