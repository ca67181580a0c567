/*
 * Decides whether a vehicle summary counts as a saved record or a lookup result, whether its
 * identity still needs a physical VIN check, and strips lookup verification fields before caching.
 * It also turns free-form engine text into a short label such as "2.0L I4". VehicleCatalogOption
 * passes its engine text (or its title) to FormatForSelection, which starts from Format's label
 * and appends qualifier, family and VIN code when they are not already present.
 */
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text.RegularExpressions;

namespace MelreVo;

public sealed record VehicleAssociationResult(
    bool Ok,
    int VehicleId,
    int CustomerId,
    string Message,
    bool HasServiceHistory = false,
    int ServiceRecordCount = 0);

public static class CarfaxVehicleIdentity
{
    /// <summary>
    /// Gives the same answer as IsSavedPitProVehicle for the given vehicle.
    /// </summary>
    public static bool IsExplicitSavedPitProChoice(VehicleSummary vehicle, IEnumerable<VehicleSummary> displayedResults) => IsSavedPitProVehicle(vehicle);

    /// <summary>
    /// Saved means a positive Id and a lookup source without the marker, compared
    /// case-insensitively, so an Id of 0 is never saved.
    /// </summary>
    public static bool IsSavedPitProVehicle(VehicleSummary vehicle) => vehicle.Id > 0 && !vehicle.LookupSource.Contains("CARFAX", StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// All four conditions must hold: not saved, flagged for confirmation, no well-formed
    /// 17-character VIN (I, O and Q are excluded, as in the VIN standard), and a status other than
    /// the three listed values.
    /// </summary>
    public static bool NeedsPhysicalConfirmation(VehicleSummary vehicle) =>
        !IsSavedPitProVehicle(vehicle)
        && vehicle.RequiresIdentityConfirmation
        && !Regex.IsMatch(vehicle.Vin ?? "", "^[A-HJ-NPR-Z0-9]{17}$", RegexOptions.IgnoreCase)
        && vehicle.CarfaxVerificationStatus is not "match" and not "new_vehicle" and not "existing_vin";

    /// <summary>
    /// The stored VIN must be well-formed and equal the trimmed entry ignoring case, so
    /// "1hgcm82633a004352 " matches a stored "1HGCM82633A004352".
    /// </summary>
    public static bool MatchesPhysicalVin(VehicleSummary vehicle, string enteredVin) =>
        Regex.IsMatch(vehicle.Vin, "^[A-HJ-NPR-Z0-9]{17}$", RegexOptions.IgnoreCase)
        && string.Equals(vehicle.Vin, enteredVin.Trim(), StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Returns a copy with every verification field cleared; SuggestedVin is kept only when no
    /// related vehicle id is set.
    /// </summary>
    public static VehicleSummary CacheSafe(VehicleSummary vehicle) => vehicle with
    {
        SuggestedVin = vehicle.CarfaxRelatedVehicleId > 0 ? "" : vehicle.SuggestedVin,
        CarfaxVerificationStatus = "",
        CarfaxVerificationMessage = "",
        RequiresIdentityConfirmation = false,
        CarfaxRelatedVehicleId = 0,
        CarfaxResolutionProof = "",
        LookupSource = ""
    };
}

public static class VehicleEnginePresentation
{
    private static readonly Regex DisplacementPattern =
        new(@"(?<liters>\d+(?:\.\d+)?)\s*L\b", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant | RegexOptions.Compiled);

    private static readonly Regex CylinderPattern =
        new(@"(?<count>\d{1,2})\s*(?:CYL|CYLINDER)S?\b", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant | RegexOptions.Compiled);

    /// <summary>
    /// The lookbehind rejects a layout letter right after a digit or dot, so in "2.0L 4 CYL" the
    /// displacement's L is not read as layout "L4".
    /// </summary>
    private static readonly Regex LayoutPattern =
        new(@"(?<![\d.])\b(?<layout>[VILWH])\s*(?<count>\d{1,2})\b", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant | RegexOptions.Compiled);

    /// <summary>
    /// Matches a token of 2 to 32 characters that ends the text and follows a bracketed segment.
    /// </summary>
    private static readonly Regex TrailingFamilyPattern =
        new(@"\[[^\]]+\]\s*(?<family>[A-Z0-9][A-Z0-9._/-]{1,31})\s*$", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant | RegexOptions.Compiled);

    public static string Format(string? canonicalEngine)
    {
        var normalized = Regex.Replace((canonicalEngine ?? "").Trim(), @"\s+", " ");
        // Whitespace runs are collapsed first; null or blank input yields an empty string.
        if (normalized.Length == 0) return "";

        var displacementMatch = DisplacementPattern.Match(normalized);
        var cylinderMatch = CylinderPattern.Match(normalized);
        var layoutMatch = LayoutPattern.Match(normalized);

        // Whole litres keep one decimal and others drop trailing zeros: "2L" becomes "2.0L" and
        // "2.50L" becomes "2.5L".
        var displacement = displacementMatch.Success
            && decimal.TryParse(displacementMatch.Groups["liters"].Value, NumberStyles.Number, CultureInfo.InvariantCulture, out var liters)
            ? liters.ToString(liters == decimal.Truncate(liters) ? "0.0" : "0.##", CultureInfo.InvariantCulture) + "L"
            : "";

        var layout = "";
        // A layout such as "v6" wins over a cylinder count and becomes "V6"; otherwise "4 CYL"
        // becomes "4-cylinder".
        if (layoutMatch.Success)
            layout = layoutMatch.Groups["layout"].Value.ToUpperInvariant() + layoutMatch.Groups["count"].Value;
        else if (cylinderMatch.Success)
            layout = cylinderMatch.Groups["count"].Value + "-cylinder";

        var display = string.Join(' ', new[] { displacement, layout }.Where(part => part.Length > 0));
        // With neither part found, the normalized input is returned unchanged.
        return display.Length > 0 ? display : normalized;
    }

    public static string FormatForSelection(string? canonicalEngine, string? engineFamily, string? engineQualifier, string? engineVinCode = null)
    {
        var normalizedEngine = Regex.Replace((canonicalEngine ?? "").Trim(), @"\s+", " ");
        var displayEngine = Format(normalizedEngine);
        var qualifier = Regex.Replace((engineQualifier ?? "").Trim(), @"\s+", " ");
        var family = Regex.Replace((engineFamily ?? "").Trim(), @"\s+", " ");
        // Uppercased, then anything other than A–Z and 0–9 is removed.
        var vinCode = Regex.Replace((engineVinCode ?? "").Trim().ToUpperInvariant(), @"[^A-Z0-9]", "");
        if (family.Length == 0)
        {
            // Fall back to the family key that follows a bracketed segment
            // at the end of the canonical engine text.
            var trailingFamily = TrailingFamilyPattern.Match(normalizedEngine);
            family = trailingFamily.Success ? trailingFamily.Groups["family"].Value.ToUpperInvariant() : "";
        }

        // Each piece is added only if the label lacks it, e.g. "2.0L I4" with family "K20" and
        // code "5" becomes "2.0L I4 — K20 (VIN code 5)".
        if (qualifier.Length > 0 && !displayEngine.Contains(qualifier, StringComparison.OrdinalIgnoreCase))
            displayEngine = string.Join(' ', new[] { displayEngine, qualifier }.Where(part => part.Length > 0));
        if (family.Length > 0 && !displayEngine.Contains(family, StringComparison.OrdinalIgnoreCase))
            displayEngine = displayEngine.Length > 0 ? displayEngine + " — " + family : family;

        if (vinCode.Length > 0 && !displayEngine.Contains("VIN code " + vinCode, StringComparison.OrdinalIgnoreCase))
            displayEngine += " (VIN code " + vinCode + ")";
        return displayEngine;
    }
}

public sealed record VehicleCatalogOption(string Id, string Title, string Subtitle, string Meta, string Year = "", string Make = "", string Model = "", string Trim = "", string Engine = "", string DriveType = "", string EngineFamily = "", string EngineQualifier = "", string EngineVinCode = "")
{
    /// <summary>
    /// Falls back to Title when Engine is blank.
    /// </summary>
    public string EngineDisplayTitle => VehicleEnginePresentation.FormatForSelection(string.IsNullOrWhiteSpace(Engine) ? Title : Engine, EngineFamily, EngineQualifier, EngineVinCode);
    public override string ToString() => Title;
}
