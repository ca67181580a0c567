namespace MelreVo;

/// <summary>
/// Carries a saved plate change into the copies of vehicles and orders the screens hold. The saved
/// vehicle's copies take its plate; vehicles whose plate moved to it lose theirs.
/// </summary>
public static class VehiclePlateState
{
    public static OpenOrderSummary Apply(OpenOrderSummary order, VehicleSummary saved, int[] affectedVehicleIds)
    {
        var identity = order.Identity is null ? null : Apply(order.Identity, saved, affectedVehicleIds);
        if (order.VehicleId is int vehicleId && vehicleId == saved.Id)
        {
            return order with { Plate = saved.Plate, Identity = identity };
        }

        return order.VehicleId is int moved && affectedVehicleIds.Contains(moved)
            ? order with { Plate = "", Identity = identity }
            : order with { Identity = identity };
    }

    public static OrderIdentitySummary Apply(OrderIdentitySummary identity, VehicleSummary saved, int[] affectedVehicleIds)
    {
        if (identity.VehicleId is int vehicleId && vehicleId == saved.Id)
        {
            return identity with
            {
                Plate = saved.Plate,
                PlateState = saved.PlateState,
                VehicleIdentifierLabel = saved.VehicleIdentifierLabel,
                VehicleIdentifierValue = saved.VehicleIdentifierValue
            };
        }

        return identity.VehicleId is int moved && affectedVehicleIds.Contains(moved)
            ? identity with { Plate = "", PlateState = "" }
            : identity;
    }

    public static VehicleSummary Apply(VehicleSummary vehicle, VehicleSummary saved, int[] affectedVehicleIds)
    {
        if (vehicle.Id == saved.Id)
        {
            return RefreshSavedIdentity(vehicle, saved);
        }

        return affectedVehicleIds.Contains(vehicle.Id)
            ? vehicle with { Plate = "", PlateState = "", IsDealerPlate = false }
            : vehicle;
    }

    /// <summary>
    /// The on-screen vehicle keeps its odometer, open order and lookup details, and takes the
    /// saved plate, state, dealer flag, VIN, fleet account and identifier from the server's copy.
    /// </summary>
    public static VehicleSummary RefreshSavedIdentity(VehicleSummary current, VehicleSummary canonical) =>
        current with
        {
            Plate = canonical.Plate,
            PlateState = canonical.PlateState,
            IsDealerPlate = canonical.IsDealerPlate,
            Vin = string.IsNullOrWhiteSpace(canonical.Vin) ? current.Vin : canonical.Vin,
            FleetAccountId = canonical.FleetAccountId,
            FleetAccountName = canonical.FleetAccountName,
            VehicleIdentifierLabel = canonical.VehicleIdentifierLabel,
            VehicleIdentifierValue = canonical.VehicleIdentifierValue
        };
}
