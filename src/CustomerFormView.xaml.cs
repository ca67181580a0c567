/*
 * Holds the state of a customer entry form and cleans up input as each value is set. Every string
 * setter turns null into an empty string. Names lose leading spaces and are uppercased, the state
 * code is uppercased, and the phone text goes through PhoneNumberInputPolicy.Format. A new phone
 * value clears the invalid-phone flag, and that flag drives a computed Visibility, so it raises a
 * second change notice. Reset blanks every field and sets the state to a caller-supplied default
 * through the same normalization as SetState.
 */
using System.Text.Json.Serialization;
using System.Windows;
using System.Windows.Controls;
using MelreVo.Managed;

namespace MelreVo;

public partial class CustomerFormView : UserControl
{
    public CustomerFormView()
    {
        InitializeComponent();
    }
}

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
        // Only leading whitespace is trimmed, so a space typed between words survives each
        // keystroke. For example, " ann lee" is stored as "ANN LEE".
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
            // When SetProperty returns false, for example when the formatted text matches what is
            // stored, PhoneInvalid keeps its current value.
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
            if (!SetProperty(ref phoneInvalid, value))
            {
                return;
            }

            // PhoneValidationVisibility has no backing field, so bindings only re-read it because
            // of this explicit notification.
            OnPropertyChanged(nameof(PhoneValidationVisibility));
        }
    }

    public Visibility PhoneValidationVisibility => PhoneInvalid ? Visibility.Visible : Visibility.Collapsed;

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

    public void SetState(string? value, string defaultStateCode)
    {
        // The raw value and the default both go through NormalizeUsState, so the stored code
        // depends on that policy and not on the caller's input alone.
        State = VehicleIdentityPolicy.NormalizeUsState(value, defaultStateCode);
    }

    public void Reset(string defaultStateCode)
    {
        FirstName = "";
        LastName = "";
        Phone = "";
        // Setting Phone to "" clears the flag only when the phone text actually changes, so an
        // already-empty phone with the flag set needs this explicit reset.
        PhoneInvalid = false;
        Email = "";
        Address = "";
        City = "";
        // An empty value is passed so that NormalizeUsState falls back to defaultStateCode.
        SetState("", defaultStateCode);
        PostalCode = "";
        AutoEmailReceipt = false;
    }
}
