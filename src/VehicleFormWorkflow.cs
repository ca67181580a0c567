/*
 * Holds the vehicle form's input fields and normalizes each value as it is assigned, so bound
 * controls read back cleaned text. State is upper-cased, plates keep only upper-cased letters and
 * digits, the odometer keeps digits, and the VIN keeps up to 17 allowed characters. Reset clears
 * every field and restores the default state code.
 */
using System.Collections.Generic;
using System.Linq;
using System.Text;

namespace MelreVo;

public sealed class VehicleFormWorkflow : ObservableViewModel
{
    private string state = "";
    private string lookup = "";
    private string odometer = "";
    private string confirmationPlate = "";
    private string confirmationVin = "";

    public string State
    {
        get => state;
        // Direct assignment only upper-cases; SetState instead goes through the policy with a
        // default code.
        set => SetProperty(ref state, (value ?? "").ToUpperInvariant());
    }

    public string Lookup
    {
        get => lookup;
        set => SetProperty(ref lookup, NormalizePlate(value));
    }

    public string Odometer
    {
        get => odometer;
        // "12,345 mi" is stored as "12345".
        set => SetProperty(ref odometer, Digits(value));
    }

    public string ConfirmationPlate
    {
        get => confirmationPlate;
        set => SetProperty(ref confirmationPlate, NormalizePlate(value));
    }

    public string ConfirmationVin
    {
        get => confirmationVin;
        set => SetProperty(ref confirmationVin, NormalizeVin(value));
    }

    public IReadOnlyList<string> StateOptions => VehicleIdentityPolicy.UsStateCodes;

    public void SetState(string? value, string defaultStateCode)
    {
        State = VehicleIdentityPolicy.NormalizeUsState(value, defaultStateCode);
    }

    public void Reset(string defaultStateCode)
    {
        SetState("", defaultStateCode);
        Lookup = "";
        Odometer = "";
        ConfirmationPlate = "";
        ConfirmationVin = "";
    }

    private static string Digits(string? value) =>
        new((value ?? "").Where(char.IsDigit).ToArray());

    /// <summary>
    /// "ab-12 3c" becomes "AB123C".
    /// </summary>
    private static string NormalizePlate(string? value) =>
        new((value ?? "").Where(char.IsLetterOrDigit).Select(char.ToUpperInvariant).ToArray());

    /// <summary>
    /// Upper-cases first, so a lower-case i, o or q is dropped as well. It keeps other letters and
    /// digits and stops at 17, so "1hgcm-82633a00 4352" becomes "1HGCM82633A004352".
    /// </summary>
    private static string NormalizeVin(string? value)
    {
        var vin = new StringBuilder(17);
        foreach (var ch in (value ?? "").ToUpperInvariant())
        {
            if (char.IsLetterOrDigit(ch) && ch is not 'I' and not 'O' and not 'Q') vin.Append(ch);
            if (vin.Length == 17) break;
        }

        return vin.ToString();
    }
}
