/*
 * Declares display records for odometer history rows and for a customer's vehicle choices, whose
 * fields are already formatted text. It also declares a mutable form state for editing a fleet
 * account. The form state starts with blank text, "0.00" amounts, an authorization mode of "none"
 * and every flag off.
 */
using System.Net.Http;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;

namespace MelreVo;

public sealed record OneScreenOdometerReadingRow(string Date, string Mileage, string InvoiceNumber);
/// <summary>
/// Keeps the source VehicleSummary next to its ready-made display strings, so a chosen row can hand
/// back the vehicle itself.
/// </summary>
public sealed record OneScreenCustomerVehicleChoice(VehicleSummary Vehicle, string BrandIcon, string BrandName, string Title, string PlateText, string VinText, string OdometerText);

public sealed class FleetAccountFormState
{
    public string AccountNumber { get; set; } = "";
    public string CompanyName { get; set; } = "";
    public string ParentAccount { get; set; } = "";
    public string Address { get; set; } = "";
    public string City { get; set; } = "";
    public string State { get; set; } = "";
    public string PostalCode { get; set; } = "";
    public string Email { get; set; } = "";
    public string Phone { get; set; } = "";
    public string Salesperson { get; set; } = "";
    public string Trade { get; set; } = "";
    public string StartDate { get; set; } = "";
    /// <summary>
    /// Both discounts are held as text, so callers must parse them before doing any arithmetic.
    /// </summary>
    public string DollarDiscount { get; set; } = "0.00";
    public string PercentageDiscount { get; set; } = "0.00";
    public bool AutoEmailReceipt { get; set; }
    public bool NoFsSurcharge { get; set; }
    public bool NoExtraOilFilterCharge { get; set; }
    public bool CashOnly { get; set; }
    public bool TaxExempt { get; set; }
    public string SpecialInstructions { get; set; } = "";
    public string PrimaryContactName { get; set; } = "";
    public string PrimaryContactTitle { get; set; } = "";
    public string PrimaryContactPhone { get; set; } = "";
    public string PrimaryContactExtension { get; set; } = "";
    public string SecondaryContactName { get; set; } = "";
    public string SecondaryContactTitle { get; set; } = "";
    public string SecondaryContactPhone { get; set; } = "";
    public string SecondaryContactExtension { get; set; } = "";
    public string AuthorizationMode { get; set; } = "none";
    public string AuthorizationLimit { get; set; } = "0.00";
    public string AuthorizedServices { get; set; } = "";
    /// <summary>
    /// Each Require flag is a separate opt-in, and all of them default to false.
    /// </summary>
    public bool RequireDriverName { get; set; }
    public bool RequireFleetCustomerName { get; set; }
    public bool RequirePoNumber { get; set; }
    public bool RequireAuthorizationNumber { get; set; }
    public bool RequireCardNumber { get; set; }
    public bool RequireVin { get; set; }
    public bool RequireLicensePlate { get; set; }
    public bool RequireFleetNumber { get; set; }
    public bool RequireUnitNumber { get; set; }
}
