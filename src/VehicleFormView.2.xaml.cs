/*
 * Code-behind for the vehicle form view, plus the form's state object whose setters normalize each
 * input before storing and notifying. State is uppercased, lookup and plate keep only upper-cased
 * letters and digits, odometer keeps digits, and VIN keeps VIN characters up to 17. Reset returns
 * every field to empty, with state going through the default-state policy.
 */
using System.Windows.Controls;

namespace MelreVo;

public partial class VehicleFormView : UserControl
{
    public VehicleFormView()
    {
        InitializeComponent();
    }
}

/// <summary>Vehicle-intake form state.</summary>
public sealed class VehicleFormWorkflow : ObservableViewModel
{
    private string state = "";
    private string lookup = "";
    private string odometer = "";
    private string confirmationPlate = "";
    private string confirmationVin = "";

    public string State { get => state; set => SetProperty(ref state, (value ?? "").ToUpperInvariant()); }
    public string Lookup { get => lookup; set => SetProperty(ref lookup, NormalizePlate(value)); }
    public string Odometer { get => odometer; set => SetProperty(ref odometer, Digits(value)); }
    public string ConfirmationPlate { get => confirmationPlate; set => SetProperty(ref confirmationPlate, NormalizePlate(value)); }
    public string ConfirmationVin { get => confirmationVin; set => SetProperty(ref confirmationVin, NormalizeVin(value)); }

    public IReadOnlyList<string> StateOptions => VehicleIdentityPolicy.UsStateCodes;

    /// <summary>
    /// The policy decides what a blank or unknown value becomes, given the default code.
    /// </summary>
    public void SetState(string? value, string? defaultStateCode)
    {
        State = VehicleIdentityPolicy.NormalizeUsState(value, defaultStateCode);
    }

    public void Reset(string? defaultStateCode)
    {
        SetState("", defaultStateCode);
        Lookup = "";
        Odometer = "";
        ConfirmationPlate = "";
        ConfirmationVin = "";
    }

    /// <summary>
    /// "12,345 mi" becomes "12345"; null becomes empty.
    /// </summary>
    private static string Digits(string? value) => new((value ?? "").Where(char.IsDigit).ToArray());
    private static string NormalizePlate(string? value) => new((value ?? "").Where(char.IsLetterOrDigit).Select(char.ToUpperInvariant).ToArray());
    /// <summary>
    /// Uppercases, skips non-alphanumerics and the letters I, O and Q, and stops at 17 characters.
    /// Example: "1hgcm-82633a004352" becomes "1HGCM82633A004352".
    /// </summary>
    private static string NormalizeVin(string? value)
    {
        var identity = new System.Text.StringBuilder(17);
        foreach (var character in (value ?? "").ToUpperInvariant())
        {
            if (!char.IsLetterOrDigit(character) || character is 'I' or 'O' or 'Q') continue;
            identity.Append(character);
            if (identity.Length == 17) break;
        }

        return identity.ToString();
    }
}
