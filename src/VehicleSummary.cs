namespace MelreVo;

/// <summary>
/// One vehicle as the server, a lookup or the local store knows it. Id 0 marks a vehicle that is
/// not saved yet. Every parameter after Odometer is optional: strings default to "", flags to
/// false and ids and amounts to 0 or null, so short positional calls still compile. Add new
/// parameters last, with defaults.
/// </summary>
public sealed record VehicleSummary(
    int Id,
    string DisplayName,
    string Plate,
    string Vin,
    string CustomerName,
    int? Odometer,
    int? OpenOrderId = null,
    string OpenOrderNumber = "",
    decimal OpenOrderTotal = 0m,
    string OpenOrderBay = "",
    string Year = "",
    string Make = "",
    string Model = "",
    string Trim = "",
    string Engine = "",
    bool OpenOrderIsWalkIn = false,
    bool RequiresProfileCompletion = false,
    string ProfileResolutionStatus = "",
    string ProfileRepairMessage = "",
    decimal? PreviousOilQuantity = null,
    string PreviousOilHint = "",
    string LookupSource = "",
    int CustomerId = 0,
    string PlateState = "",
    string DriveType = "",
    string VehicleIdentifierLabel = "",
    string VehicleIdentifierValue = "",
    bool CarfaxMileageReportingAvailable = false,
    int CarfaxRelatedVehicleId = 0,
    string SuggestedVin = "",
    string CarfaxVerificationStatus = "",
    string CarfaxVerificationMessage = "",
    string CarfaxResolutionProof = "",
    bool IsDealerPlate = false,
    int? FleetAccountId = null,
    string FleetAccountName = "",
    bool RequiresIdentityConfirmation = false,
    bool CarfaxMileageReportingEnabled = false)
{
    /// <summary>
    /// A vehicle came from a CARFAX lookup when its lookup source names CARFAX, ignoring case.
    /// </summary>
    public bool IsCarfaxSearchResult => (LookupSource ?? "").Contains("CARFAX", StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Group header of a search result list, so CARFAX results and the shop's own records show in
    /// separate sections.
    /// </summary>
    public string LookupSourceSection => IsCarfaxSearchResult ? "CARFAX RECORDS" : "SHOP RECORDS";
}
