/*
 * Declares two immutable positional records, a trouble-code lookup result and an order summary,
 * which carry data only and have no behavior.
 */
using System.Text.Json;
using System.Text.Json.Serialization;

namespace MelreVo;

/// <summary>
/// Every parameter is required, since none has a default value.
/// </summary>
public sealed record Obd2CodeResult(
    string Code,
    bool Found,
    string SystemLabel,
    string Title,
    string Description,
    string[] LikelyCauses,
    string[] Symptoms,
    string RepairDifficulty,
    string EstimatedCost,
    string EstimatedTime,
    string Severity,
    string[] RelatedCodes);

/// <summary>
/// Only the first six parameters are required; the rest default to null, false, empty strings or
/// "open".
/// </summary>
public sealed record OpenOrderSummary(
    int Id,
    string OrderNumber,
    string Vehicle,
    string Customer,
    string Bay,
    decimal Total,
    int? VehicleId = null,
    string Plate = "",
    string Vin = "",
    bool IsQuickSale = false,
    int? Odometer = null,
    bool IsWalkIn = false,
    string Status = "open",
    int? FleetAccountId = null,
    string FleetAccountName = "",
    OrderIdentitySummary? Identity = null,
    string OpenedAt = "",
    string InvoiceNumber = "");
