namespace MelreVo;

/// <summary>
/// US plate-state codes and how an open order names and restores its vehicle.
/// </summary>
public static class VehicleIdentityPolicy
{
    /// <summary>
    /// The 50 states and the District of Columbia, in alphabetical order of code.
    /// </summary>
    public static IReadOnlyList<string> UsStateCodes { get; } =
    [
        "AK", "AL", "AR", "AZ", "CA", "CO", "CT", "DC", "DE", "FL", "GA", "HI", "IA", "ID", "IL", "IN", "KS",
        "KY", "LA", "MA", "MD", "ME", "MI", "MN", "MO", "MS", "MT", "NC", "ND", "NE", "NH", "NJ", "NM", "NV",
        "NY", "OH", "OK", "OR", "PA", "RI", "SC", "SD", "TN", "TX", "UT", "VA", "VT", "WA", "WI", "WV", "WY"
    ];

    private static readonly HashSet<string> StateCodeSet = new(UsStateCodes, StringComparer.Ordinal);

    public static bool IsUsStateCode(string? value) => StateCodeSet.Contains(Clean(value));

    /// <summary>
    /// A US code in any case or spacing ("mi " gives "MI"); anything else takes the fallback, itself
    /// checked, and "MI" when the fallback is no US code either.
    /// </summary>
    public static string NormalizeUsState(string? value, string? fallback = "MI")
    {
        var state = Clean(value);
        if (StateCodeSet.Contains(state))
        {
            return state;
        }

        var fallbackState = Clean(fallback);
        return StateCodeSet.Contains(fallbackState) ? fallbackState : "MI";
    }

    /// <summary>
    /// Like NormalizeUsState, but a blank or unknown state stays "" so the field may be left
    /// empty.
    /// </summary>
    public static string NormalizeOptionalUsState(string? value)
    {
        var state = Clean(value);
        return StateCodeSet.Contains(state) ? state : "";
    }

    /// <summary>
    /// The plate, else the VIN, upper-cased; an order with neither reads "Quick Sale" when it is a
    /// quick sale and "No plate or VIN" otherwise.
    /// </summary>
    public static string OrderVehicleIdentity(string? plate, string? vin, bool isQuickSale)
    {
        var normalizedPlate = OrderInputPolicy.NormalizePlate(plate).Trim();
        if (normalizedPlate.Length > 0)
        {
            return normalizedPlate;
        }

        var normalizedVin = (vin ?? "").Trim().ToUpperInvariant();
        if (normalizedVin.Length > 0)
        {
            return normalizedVin;
        }

        return isQuickSale ? "Quick Sale" : "No plate or VIN";
    }

    /// <summary>
    /// Bay and total on one line, e.g. "Bay 2 · $84.50"; an order without a bay shows the total
    /// alone.
    /// </summary>
    public static string OpenOrderMeta(string? bay, decimal total) =>
        ProductNavigationPolicy.CompactJoin(bay, total.ToString("C"));

    /// <summary>
    /// Rebuilds the order's vehicle from the open-order summary and the identity saved with it.
    /// An order with no vehicle id, plate, VIN or vehicle name has no vehicle, as a quick sale
    /// without one.
    /// </summary>
    public static VehicleSummary? VehicleFromOrder(OpenOrderSummary order)
    {
        var identity = order.Identity;
        var vehicleId = order.VehicleId ?? identity?.VehicleId ?? 0;
        var plate = FirstNonBlank(order.Plate, identity?.Plate);
        var vin = FirstNonBlank(order.Vin, identity?.Vin);
        var name = FirstNonBlank(order.Vehicle, identity?.VehicleName);
        if (vehicleId == 0 && plate.Length == 0 && vin.Length == 0 && name.Length == 0)
        {
            return null;
        }

        return new VehicleSummary(
            vehicleId,
            name,
            plate,
            vin,
            FirstNonBlank(order.Customer, identity?.CustomerName),
            order.Odometer ?? identity?.Odometer,
            OpenOrderId: order.Id,
            OpenOrderNumber: order.OrderNumber,
            OpenOrderTotal: order.Total,
            OpenOrderBay: order.Bay,
            Year: identity?.Year ?? "",
            Make: identity?.Make ?? "",
            Model: identity?.Model ?? "",
            Trim: identity?.Trim ?? "",
            Engine: identity?.Engine ?? "",
            OpenOrderIsWalkIn: order.IsWalkIn,
            CustomerId: identity?.CustomerId ?? 0,
            PlateState: NormalizeOptionalUsState(identity?.PlateState),
            VehicleIdentifierLabel: identity?.VehicleIdentifierLabel ?? "",
            VehicleIdentifierValue: identity?.VehicleIdentifierValue ?? "",
            FleetAccountId: order.FleetAccountId ?? identity?.FleetAccountId,
            FleetAccountName: order.FleetAccountName);
    }

    private static string Clean(string? value) => (value ?? "").Trim().ToUpperInvariant();

    private static string FirstNonBlank(params string?[] values) =>
        values.FirstOrDefault(value => !string.IsNullOrWhiteSpace(value))?.Trim() ?? "";
}
