/*
 * Builds the plain-text prompt shown before the current open order, and the plate if there is one,
 * is moved to a VIN-decoded vehicle. Decoded fields that are blank show "Not provided". The
 * question names the plate only when the source vehicle has one. The lines are joined with
 * Environment.NewLine.
 */
namespace MelreVo;

public static class VehicleIdentityTransferPrompt
{
    public static string Build(string vin, VehicleSummary decoded, VehicleSummary sourceVehicle)
    {
        var lines = new List<string>
        {
            $"VIN {ValueOrFallback(vin)} decoded as:",
            "",
            "Year: " + ValueOrFallback(decoded.Year),
            "Make: " + ValueOrFallback(decoded.Make),
            "Model: " + ValueOrFallback(decoded.Model),
            "Engine: " + ValueOrFallback(decoded.Engine),
            "Drivetrain: " + ValueOrFallback(decoded.DriveType),
            ""
        };

        if (string.IsNullOrWhiteSpace(sourceVehicle.Plate))
        {
            lines.Add("Move the current open order to this decoded vehicle?");
        }
        else
        {
            lines.Add($"Transfer plate {sourceVehicle.Plate.Trim()} and the current open order to this decoded vehicle?");
        }

        // The warning appears only when the decoded vehicle is saved (Id > 0) and has a plate
        // different from the source plate. The comparison is trimmed and case-insensitive, so
        // "abc123" against "ABC123" gives no warning.
        if (!string.IsNullOrWhiteSpace(sourceVehicle.Plate) &&
            decoded.Id > 0 &&
            !string.IsNullOrWhiteSpace(decoded.Plate) &&
            !string.Equals(decoded.Plate.Trim(), sourceVehicle.Plate.Trim(), StringComparison.OrdinalIgnoreCase))
        {
            lines.Add($"The decoded vehicle's saved plate {decoded.Plate.Trim()} will be replaced by {sourceVehicle.Plate.Trim()}.");
        }

        lines.Add("");
        lines.Add("Closed invoices and service history will remain with their original vehicles.");
        return string.Join(Environment.NewLine, lines);
    }

    private static string ValueOrFallback(string value) => string.IsNullOrWhiteSpace(value) ? "Not provided" : value.Trim();
}
