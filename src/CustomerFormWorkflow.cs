/*
 * Bindable state for one customer form, where each setter turns null into an empty string before
 * storing the value through SetProperty. Names are trimmed at the start and uppercased, the phone
 * is reformatted by PhoneNumberInputPolicy, and the state is uppercased. SetState and StateOptions
 * take their rules and list from VehicleIdentityPolicy. Reset puts every field back in one pass,
 * routing the state through the default code.
 */
using System.Windows;

namespace MelreVo;

/// <summary>
/// Holds and normalizes the customer form's field values.
/// Phone and U.S. state rules live in
/// <see cref="PhoneNumberInputPolicy"/> and <see cref="VehicleIdentityPolicy"/>.
/// </summary>
public sealed class CustomerFormWorkflow : ObservableViewModel
{
    private string firstName = "";
    private string lastName = "";
    private string phone = "";
    private bool phoneInvalid;
    private string email = "";
    private string address = "";
    private string city = "";
    private string state = "";
    private string postalCode = "";
    private bool autoEmailReceipt;

    public string FirstName
    {
        get => firstName;
        // Only leading whitespace is removed, so a trailing space typed mid-entry survives; for
        // example "  ann " is stored as "ANN ".
        set => SetProperty(ref firstName, (value ?? "").TrimStart().ToUpperInvariant());
    }

    public string LastName
    {
        get => lastName;
        set => SetProperty(ref lastName, (value ?? "").TrimStart().ToUpperInvariant());
    }

    public string Phone
    {
        get => phone;
        set
        {
            // When SetProperty returns false the setter stops here, so the invalid flag is cleared
            // only when the stored phone actually changes and a stale error hides as soon as the
            // user edits the number.
            if (!SetProperty(ref phone, PhoneNumberInputPolicy.Format(value ?? "")))
            {
                return;
            }

            PhoneInvalid = false;
        }
    }

    public bool PhoneInvalid
    {
        get => phoneInvalid;
        set
        {
            if (SetProperty(ref phoneInvalid, value))
            {
                // PhoneValidationVisibility has no backing field, so bindings see its new value
                // only through this extra notification.
                OnPropertyChanged(nameof(PhoneValidationVisibility));
            }
        }
    }

    public Visibility PhoneValidationVisibility
        => PhoneInvalid ? Visibility.Visible : Visibility.Collapsed;

    public string Email
    {
        get => email;
        set => SetProperty(ref email, value ?? "");
    }
    public string Address
    {
        get => address;
        set => SetProperty(ref address, value ?? "");
    }
    public string City
    {
        get => city;
        set => SetProperty(ref city, value ?? "");
    }
    public string State
    {
        get => state;
        // This setter only uppercases the value and does not check it against StateOptions;
        // SetState is the path that applies VehicleIdentityPolicy normalization.
        set => SetProperty(ref state, (value ?? "").ToUpperInvariant());
    }
    public string PostalCode
    {
        get => postalCode;
        set => SetProperty(ref postalCode, value ?? "");
    }
    public bool AutoEmailReceipt
    {
        get => autoEmailReceipt;
        set => SetProperty(ref autoEmailReceipt, value);
    }

    public IReadOnlyList<string> StateOptions => VehicleIdentityPolicy.UsStateCodes;

    /// <summary>
    /// Reset passes an empty value here, so the state a new customer starts with is whatever
    /// NormalizeUsState returns for blank input with the given default code.
    /// </summary>
    public void SetState(string? value, string? defaultStateCode)
        => State = VehicleIdentityPolicy.NormalizeUsState(value, defaultStateCode);

    /// <summary>Returns all fields to their blank/default state for a new customer.</summary>
    public void Reset(string? defaultStateCode)
    {
        FirstName = "";
        LastName = "";
        Phone = "";
        // Setting Phone to empty clears the flag only if the phone value changed, so this explicit
        // reset covers a phone that was already empty.
        PhoneInvalid = false;
        Email = "";
        Address = "";
        City = "";
        SetState("", defaultStateCode);
        PostalCode = "";
        AutoEmailReceipt = false;
    }
}
