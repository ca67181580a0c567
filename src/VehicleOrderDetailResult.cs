/*
 * Immutable records carry the detail of a vehicle order (lines, totals, payments, location, staff,
 * inspections) and the staff data that names an order's cashier and pit users.
 */
using System.Collections.Generic;

namespace MelreVo;

/// <summary>
/// Every parameter after Odometer is optional: strings default to empty and the three lists to
/// null, so omitted lists arrive as null, not empty.
/// </summary>
public sealed record VehicleOrderDetailResult(
    IReadOnlyList<InvoiceLine> Items,
    OrderTotalsResult Totals,
    string PaymentMethod,
    string PaymentReference,
    string ClosedAt,
    string LocationName,
    int? Odometer,
    string ReceiptNotes = "",
    IReadOnlyList<OrderInspectionResult>? InspectionResults = null,
    string LocationAddressLine1 = "",
    string LocationAddressLine2 = "",
    string LocationCity = "",
    string LocationState = "",
    string LocationPostalCode = "",
    string LocationPhone = "",
    string CashierName = "",
    string PitName = "",
    string PrivateComments = "",
    IReadOnlyList<OrderRecommendationResult>? Recommendations = null,
    IReadOnlyList<PaymentLineResult>? Payments = null);

public sealed record OrderStaffSummary(
    int UserId,
    string Name,
    string Role,
    bool IsCurrentUser = false);

/// <summary>
/// Pairs one cashier and one pit user, each as an id with its name.
/// </summary>
public sealed record OrderStaffAssignment(
    int CashierUserId,
    string CashierName,
    int PitUserId,
    string PitName);
