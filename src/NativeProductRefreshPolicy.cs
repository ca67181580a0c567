using System.Globalization;
using System.Text.Json;

namespace MelreVo;

/// <summary>
/// Which cached product answers are worth rewriting, and which changed answers belong to the
/// product screen on display. Actions read "name&key=value", e.g.
/// "oil_products&viscosity=5W-30&vehicle_id=42".
/// </summary>
public static class NativeProductRefreshPolicy
{
    /// <summary>
    /// Server clock fields that change on every answer without the products changing.
    /// </summary>
    private static readonly HashSet<string> VolatileFields = new(StringComparer.OrdinalIgnoreCase)
    {
        "serverTime", "server_time", "generatedAt", "generated_at", "timestamp", "refreshedAt", "refreshed_at"
    };

    public static bool IsProductAction(string? action) =>
        ActionName(action) is "oil_viscosities" or "oil_type_products" or "oil_products" or "filter_products" or "service_products";

    /// <summary>
    /// Two answers are the same when their JSON holds the same values, whatever the property order
    /// or spacing and apart from the server's clock fields at the top level. Anything that is not
    /// JSON compares as text.
    /// </summary>
    public static bool SameContent(string? existingJson, string? newJson)
    {
        if (existingJson is null || newJson is null)
        {
            return false;
        }

        try
        {
            using var existing = JsonDocument.Parse(existingJson);
            using var incoming = JsonDocument.Parse(newJson);
            return SameElement(existing.RootElement, incoming.RootElement, topLevel: true);
        }
        catch (JsonException)
        {
            return string.Equals(existingJson, newJson, StringComparison.Ordinal);
        }
    }

    /// <summary>
    /// True when the action's product list is the one on screen: its screen matches, and each
    /// scope the action names (vehicle, fleet account, category, viscosity, quarts) equals the
    /// visible one. A scope the action leaves out matches any visible value.
    /// </summary>
    public static bool MatchesVisibleScreen(
        string? action,
        string? currentScreen,
        int? fitmentVehicleId,
        int? fleetAccountId,
        string? productPageCategory,
        string? selectedViscosity,
        decimal selectedQuarts)
    {
        var screen = ActionName(action) switch
        {
            "oil_viscosities" => "oil-viscosity",
            "oil_type_products" or "oil_products" => "oil-products",
            "filter_products" => "filter-products",
            "service_products" => "service-products",
            _ => ""
        };
        if (screen.Length == 0 || !string.Equals(screen, (currentScreen ?? "").Trim(), StringComparison.Ordinal))
        {
            return false;
        }

        foreach (var (key, value) in Parameters(action))
        {
            var matches = key switch
            {
                "vehicle_id" => SameId(value, fitmentVehicleId),
                "fleet_account_id" => SameId(value, fleetAccountId),
                "category" or "category_id" => string.Equals(NormalizeCategory(value), NormalizeCategory(productPageCategory), StringComparison.Ordinal),
                "viscosity" => string.Equals(ProductNavigationPolicy.NormalizeViscosity(value), ProductNavigationPolicy.NormalizeViscosity(selectedViscosity), StringComparison.OrdinalIgnoreCase),
                "quarts" => decimal.TryParse(value, NumberStyles.Number, CultureInfo.InvariantCulture, out var quarts)
                    ? quarts == selectedQuarts
                    : selectedQuarts <= 0m,
                _ => true
            };
            if (!matches)
            {
                return false;
            }
        }

        return true;
    }

    private static string ActionName(string? action) =>
        (action ?? "").Split('&', 2)[0].Trim().ToLowerInvariant();

    private static IEnumerable<(string Key, string Value)> Parameters(string? action) =>
        (action ?? "").Split('&', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
            .Skip(1)
            .Select(part => part.Split('=', 2))
            .Select(pair => (Uri.UnescapeDataString(pair[0]).ToLowerInvariant(), pair.Length > 1 ? Uri.UnescapeDataString(pair[1].Replace('+', ' ')) : ""));

    /// <summary>
    /// A blank or zero id in the action means no vehicle or account, like a null visible one.
    /// </summary>
    private static bool SameId(string value, int? visible)
    {
        var actionId = int.TryParse(value, NumberStyles.Integer, CultureInfo.InvariantCulture, out var parsed) && parsed != 0 ? parsed : (int?)null;
        var visibleId = visible is 0 ? null : visible;
        return actionId == visibleId;
    }

    private static string NormalizeCategory(string? category) =>
        (category ?? "").Trim().ToLowerInvariant().Replace('-', '_');

    private static bool SameElement(JsonElement left, JsonElement right, bool topLevel)
    {
        if (left.ValueKind != right.ValueKind)
        {
            return false;
        }

        switch (left.ValueKind)
        {
            case JsonValueKind.Object:
                var leftProperties = left.EnumerateObject()
                    .Where(property => !(topLevel && VolatileFields.Contains(property.Name)))
                    .ToDictionary(property => property.Name, property => property.Value, StringComparer.Ordinal);
                var rightProperties = right.EnumerateObject()
                    .Where(property => !(topLevel && VolatileFields.Contains(property.Name)))
                    .ToArray();
                return leftProperties.Count == rightProperties.Length
                    && rightProperties.All(property =>
                        leftProperties.TryGetValue(property.Name, out var value) && SameElement(value, property.Value, topLevel: false));
            case JsonValueKind.Array:
                var leftItems = left.EnumerateArray().ToArray();
                var rightItems = right.EnumerateArray().ToArray();
                return leftItems.Length == rightItems.Length
                    && leftItems.Zip(rightItems).All(pair => SameElement(pair.First, pair.Second, topLevel: false));
            case JsonValueKind.Number:
                return left.TryGetDecimal(out var leftNumber) && right.TryGetDecimal(out var rightNumber)
                    ? leftNumber == rightNumber
                    : left.GetRawText() == right.GetRawText();
            case JsonValueKind.String:
                return string.Equals(left.GetString(), right.GetString(), StringComparison.Ordinal);
            default:
                return true;
        }
    }
}
