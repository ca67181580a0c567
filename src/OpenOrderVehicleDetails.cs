/*
 * Snapshots the window's active order and selected vehicle into a value record, and keeps
 * per-order vehicle details (oil specs, history, insights) keyed by order id. GetOrCreate compares
 * the whole stored record with the new one, so any change to customer, walk-in flag or vehicle
 * fields replaces the entry with an empty one. The controller hands out an entry only for an open,
 * non-quote one-screen order with a nonzero order id and a positive vehicle id. The removal
 * helpers prune by order, by vehicle, or by the set of orders still open.
 */
namespace MelreVo;

/// <summary>
/// Record struct equality compares every field by value, which is what lets GetOrCreate detect a
/// changed context.
/// </summary>
internal readonly record struct OpenOrderVehicleContext(
    int OrderId,
    int UserId,
    int? CustomerId,
    bool IsWalkIn,
    int VehicleId,
    string? Vin,
    string? Plate,
    string? PlateState,
    string? Year,
    string? Make,
    string? Model,
    string? Trim,
    string? Engine,
    string? DriveType)
{
    internal static OpenOrderVehicleContext Capture(MainWindow window)
    {
        var vehicle = window.selectedVehicle;
        // A missing order or vehicle becomes 0 here, and the controller returns no entry for
        // either.
        return new OpenOrderVehicleContext(
            window.activeOrderId ?? 0,
            window.currentUserId,
            window.selectedCustomer?.Id,
            window.isWalkInCustomer,
            vehicle?.Id ?? 0,
            vehicle?.Vin,
            vehicle?.Plate,
            vehicle?.PlateState,
            vehicle?.Year,
            vehicle?.Make,
            vehicle?.Model,
            vehicle?.Trim,
            vehicle?.Engine,
            vehicle?.DriveType);
    }
}

/// <summary>
/// Keeps specs/history/insights per open order; an entry is recreated when the order's
/// vehicle context no longer matches.
/// </summary>
internal sealed class OpenOrderVehicleDetailsCache
{
    private readonly Dictionary<int, Entry> entries = new();

    internal Entry GetOrCreate(OpenOrderVehicleContext context)
    {
        // The entry is rebuilt rather than patched, so cached specs, history and insights never
        // outlive the context they were loaded for.
        if (!entries.TryGetValue(context.OrderId, out var entry) || entry.Context != context)
        {
            entry = new Entry(context);
            entries[context.OrderId] = entry;
        }
        return entry;
    }

    internal void Remove(int orderId) => entries.Remove(orderId);

    internal void RemoveClosedOrder(int orderId, int? vehicleId)
    {
        // The cached context's vehicle id takes precedence over the caller's, and every other
        // order's entry for that vehicle is dropped too; a null vehicleId makes the lifted
        // comparison below false.
        if (entries.TryGetValue(orderId, out var entry)) vehicleId = entry.Context.VehicleId;
        Remove(orderId);
        if (vehicleId > 0) RemoveForVehicle(vehicleId.Value);
    }

    internal void RemoveForVehicle(int vehicleId)
    {
        // The keys are copied with ToArray first, because removing from a Dictionary while
        // enumerating it throws.
        foreach (var id in entries.Where(pair => pair.Value.Context.VehicleId == vehicleId).Select(pair => pair.Key).ToArray())
        {
            Remove(id);
        }
    }

    internal void RetainOpenOrders(IEnumerable<OpenOrderSummary> orders)
    {
        var openIds = orders.Select(order => order.Id).ToHashSet();
        // Any cached order whose id is absent from the given list is dropped; an empty list clears
        // everything.
        foreach (var id in entries.Keys.Where(id => !openIds.Contains(id)).ToArray()) Remove(id);
    }

    internal void Clear() => entries.Clear();

    internal sealed class Entry(OpenOrderVehicleContext context)
    {
        internal OpenOrderVehicleContext Context { get; } = context;
        internal VehicleSpecsResult? OilSpecs { get; private set; }
        internal IReadOnlyList<VehicleHistoryLine>? History { get; set; }
        internal bool HasLoadedInsights { get; private set; }
        internal VehicleInsightsSnapshot? Insights { get; private set; }

        internal void RememberOilSpecs(VehicleSpecsResult specs, bool hasCapacityAndViscosity)
        {
            // A blank VIN on either side counts as a match; otherwise VINs are trimmed and
            // compared case-insensitively, so " ab12 " matches "AB12".
            var sameVehicle = string.IsNullOrWhiteSpace(Context.Vin) ||
                              string.IsNullOrWhiteSpace(specs.Vin) ||
                              string.Equals(Context.Vin.Trim(), specs.Vin.Trim(), StringComparison.OrdinalIgnoreCase);
            // Any failed condition stores null, clearing specs remembered earlier for this entry.
            OilSpecs = hasCapacityAndViscosity && sameVehicle && !specs.FromLocalResponseCache ? specs : null;
        }

        internal void RememberInsights(VehicleInsightsSnapshot insights)
        {
            Insights = insights;
            // The flag tells a completed load apart from one never attempted, independent of the
            // snapshot's contents.
            HasLoadedInsights = true;
        }
    }
}

internal static class OpenOrderVehicleDetailsController
{
    internal static OpenOrderVehicleDetailsCache.Entry? GetOpenOrderVehicleDetails(
        this MainWindow window,
        OpenOrderVehicleContext context)
    {
        if (!window.oneScreenOrderEnabled || window.activeOrderClosed || window.activeOrderIsQuote ||
            context.OrderId == 0 || context.VehicleId <= 0) return null;

        return window.openOrderVehicleDetails.GetOrCreate(context);
    }
}
