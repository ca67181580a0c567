using System;
using System.Collections.Generic;
using System.Linq;

namespace MelreVo;

/// <summary>
/// Determines when a cached part-list result is insufficient and an authoritative server
/// recheck is required. A found high-confidence match is exact enough for immediate use;
/// everything else is an offline draft until the online fitment matcher is consulted.
/// </summary>
public static class VehicleFitmentCachePolicy
{
    /// <summary>
    /// Offline or recently checked results are never rechecked. Other actions need a recheck only
    /// when no cached product is fitment-verified, including an empty list.
    /// </summary>
    public static bool RequiresAuthoritativeRefresh(
        string action,
        IReadOnlyList<ProductSummary> cachedProducts,
        bool isOffline,
        bool checkedRecently)
    {
        if (isOffline || checkedRecently || !IsVehicleFitmentAction(action))
            return false;
        return !cachedProducts.Any(product => product.FitmentVerified);
    }

    private static bool IsVehicleFitmentAction(string action)
    {
        // Action format: the first segment is the action name and later segments are key=value
        // pairs split on '&', e.g. "filter_products&vehicle_id=42" qualifies. A zero, negative or
        // non-numeric id does not.
        var parts = (action ?? "")
            .Split('&', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
        return parts.Length > 0
               && (parts[0] is "service_products" or "filter_products")
               && parts.Skip(1).Any(p => p.StartsWith("vehicle_id=", StringComparison.OrdinalIgnoreCase)
                                         && int.TryParse(
                                             p["vehicle_id=".Length..],
                                             out var vehicleId)
                                         && vehicleId > 0);
    }
}
