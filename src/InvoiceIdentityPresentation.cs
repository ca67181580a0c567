using System.Globalization;

namespace MelreVo;

/// <summary>
/// How an order, its plate and a fleet vehicle identifier read on screens and printed documents.
/// </summary>
public static class InvoiceIdentityPresentation
{
    private const string DefaultIdentifierLabel = "Unit Number";

    /// <summary>
    /// The invoice number once the server has assigned one, otherwise the order number; both
    /// blank give "".
    /// </summary>
    public static string DisplayNumber(string? invoiceNumber, string? orderNumber) =>
        !string.IsNullOrWhiteSpace(invoiceNumber)
            ? invoiceNumber.Trim()
            : (orderNumber ?? "").Trim();

    /// <summary>
    /// State and plate as printed, e.g. "MI ABC1234"; a plate without a state prints alone and a
    /// missing plate prints nothing, whatever the state.
    /// </summary>
    public static string Plate(string? plateState, string? plate)
    {
        var number = OrderInputPolicy.NormalizePlate(plate).Trim();
        if (number.Length == 0)
        {
            return "";
        }

        var state = (plateState ?? "").Trim().ToUpperInvariant();
        return state.Length == 0 ? number : state + " " + number;
    }

    /// <summary>
    /// The plate line of a vehicle card, labelled so it reads apart from the identifier beside it,
    /// e.g. "Plate MI ABC1234".
    /// </summary>
    public static string VehicleCardPlate(string? plateState, string? plate)
    {
        var printed = Plate(plateState, plate);
        return printed.Length == 0 ? "" : "Plate " + printed;
    }

    /// <summary>
    /// The fleet identifier as printed, e.g. "Unit Number 42"; it needs both a label and a value,
    /// because the receipt prints the label as its own column.
    /// </summary>
    public static string VehicleIdentifier(string? label, string? value) =>
        string.IsNullOrWhiteSpace(label) || string.IsNullOrWhiteSpace(value)
            ? ""
            : label.Trim() + " " + value.Trim();

    /// <summary>
    /// The identifier beside the plate on the order screen, e.g. "Unit Number: 42". A value without
    /// a label uses the default fleet label; no value gives "".
    /// </summary>
    public static string VehicleIdentifierEditorText(string? label, string? value) =>
        string.IsNullOrWhiteSpace(value)
            ? ""
            : (string.IsNullOrWhiteSpace(label) ? DefaultIdentifierLabel : label.Trim()) + ": " + value.Trim();

    /// <summary>
    /// The detail line under the selected vehicle's title: plate, fleet identifier, VIN and
    /// odometer, blank parts left out. No vehicle gives "".
    /// </summary>
    public static string SelectedVehicleRow(VehicleSummary? vehicle) =>
        vehicle is null
            ? ""
            : ProductNavigationPolicy.CompactJoin(
                VehicleCardPlate(vehicle.PlateState, vehicle.Plate),
                VehicleIdentifierEditorText(vehicle.VehicleIdentifierLabel, vehicle.VehicleIdentifierValue),
                string.IsNullOrWhiteSpace(vehicle.Vin) ? "" : "VIN " + vehicle.Vin.Trim().ToUpperInvariant(),
                vehicle.Odometer is > 0 ? vehicle.Odometer.Value.ToString("N0", CultureInfo.CurrentCulture) + " mi" : "");
}
