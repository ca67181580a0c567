/*
 * Decides whether a vehicle created from a captured selection may still attach to the current
 * order and on-screen selection.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Media.Effects;

namespace MelreVo;

public static class VehicleCreationSelectionPolicy
{
    /// <summary>
    /// Requires the same order id, the pending and displayed vehicles unchanged by reference, an
    /// unsaved current vehicle (Id &lt;= 0), and record equality with the original when odometer
    /// differences are ignored.
    /// </summary>
    public static bool MayAttach(int? expectedOrderId, int? currentOrderId, VehicleSummary originalSelection,
        VehicleSummary? pendingSelection, VehicleSummary? displayedSelection, VehicleSummary? currentVehicle)
        => expectedOrderId == currentOrderId &&
            ReferenceEquals(pendingSelection, originalSelection) &&
            ReferenceEquals(currentVehicle, displayedSelection) &&
            currentVehicle is not null && currentVehicle.Id <= 0 &&
            currentVehicle == originalSelection with { Odometer = currentVehicle.Odometer };
}
