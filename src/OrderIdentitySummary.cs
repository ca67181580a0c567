namespace MelreVo;

/// <summary>
/// Who and what a saved order was for, as the server recorded it: customer contact, vehicle
/// identity and the receipt email state, used to print or reopen the order without the live
/// selection. FleetAccountId is optional and defaults to null.
/// </summary>
public sealed record OrderIdentitySummary(
    int OrderId,
    string OrderNumber,
    int CustomerId,
    string CustomerName,
    bool IsWalkIn,
    int? VehicleId,
    string VehicleName,
    string Plate,
    string PlateState,
    string Vin,
    string Year,
    string Make,
    string Model,
    string Trim,
    string Engine,
    int? Odometer,
    string OpenedAt,
    string CustomerEmail,
    string InvoiceNumber,
    string VehicleIdentifierLabel,
    string VehicleIdentifierValue,
    string CustomerPhone,
    string CustomerAddress,
    string CustomerCity,
    string CustomerState,
    string CustomerPostalCode,
    string? ReceiptEmailSentAt,
    string? ReceiptEmailSentTo,
    int ReceiptEmailSentCount,
    int? FleetAccountId = null);
