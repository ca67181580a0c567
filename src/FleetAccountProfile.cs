namespace MelreVo;

/// <summary>
/// The full profile of a fleet account as the account form edits it. Only the first twelve
/// fields (identity and contact) are required; flags default to false, amounts to 0 and
/// AuthorizationMode to "none". Discounts and the authorization limit are money amounts, the
/// percentage discount a percent from 0 to 100.
/// </summary>
public sealed record FleetAccountProfile(
    string AccountNumber,
    string CompanyName,
    string ParentAccount,
    string Address,
    string City,
    string State,
    string PostalCode,
    string Email,
    string Phone,
    string Salesperson,
    string Trade,
    string StartDate,
    bool AutoEmailReceipt = false,
    decimal DollarDiscount = 0m,
    decimal PercentageDiscount = 0m,
    bool NoFsSurcharge = false,
    bool NoExtraOilFilterCharge = false,
    string SpecialInstructions = "",
    string PrimaryContactName = "",
    string PrimaryContactTitle = "",
    string PrimaryContactPhone = "",
    string PrimaryContactExtension = "",
    string SecondaryContactName = "",
    string SecondaryContactTitle = "",
    string SecondaryContactPhone = "",
    string SecondaryContactExtension = "",
    bool CashOnly = false,
    bool TaxExempt = false,
    string AuthorizationMode = "none",
    decimal AuthorizationLimit = 0m,
    string AuthorizedServices = "",
    bool RequireDriverName = false,
    bool RequireFleetCustomerName = false,
    bool RequirePoNumber = false,
    bool RequireAuthorizationNumber = false,
    bool RequireCardNumber = false,
    bool RequireVin = false,
    bool RequireLicensePlate = false,
    bool RequireFleetNumber = false,
    bool RequireUnitNumber = false);
