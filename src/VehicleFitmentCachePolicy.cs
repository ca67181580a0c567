using System;
using System.Collections.Generic;
using System.Linq;

namespace MelreVo;

// A selected-vehicle cache is reusable for the outage only after it has a verified row;
// solely that uncertain case merits reconciling with the authoritative catalog.
public static class VehicleFitmentCachePolicy
{
    /// <summary>
    /// A refresh happens only when online, not checked recently, and the action is vehicle-scoped.
    /// It also needs no verified cached row, and an empty cache counts as unverified.
    /// </summary>
    public static bool RequiresAuthoritativeRefresh(string action, IReadOnlyList<ProductSummary> cachedProducts, bool isOffline, bool checkedRecently)
        => !isOffline && !checkedRecently && IsVehicleFitmentAction(action) && !cachedProducts.Any(product => product.FitmentVerified);
    static bool IsVehicleFitmentAction(string action)
    {
        // A null action is treated as empty and yields false. "service_products&vehicle_id=42"
        // qualifies. A vehicle_id of zero, a negative one or a non-numeric one does not.
        var parts = (action ?? "").Split('&', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
        if (parts.Length == 0 || parts[0] is not ("service_products" or "filter_products")) return false;
        return parts.Skip(1).Any(part => part.StartsWith("vehicle_id=", StringComparison.OrdinalIgnoreCase)
            && int.TryParse(part["vehicle_id=".Length..], out int vehicleId) && vehicleId > 0);
    }
}
