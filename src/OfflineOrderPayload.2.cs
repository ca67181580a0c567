/*
 * Defines an immutable record holding one order captured offline: its local identity, vehicle and
 * customer details, payment, timestamps and line items, plus optional walk-in, fleet, staff,
 * discount, inspection and recommendation data.
 */
using Microsoft.Data.Sqlite;

namespace MelreVo;

/// <summary>
/// Every parameter after Items has a default, so callers may omit it. If omitted, InspectionResults
/// and Recommendations stay null rather than empty. Record equality compares these lists by
/// reference, not by contents.
/// </summary>
public sealed record OfflineOrderPayload(
    int LocalOrderId,
    string LocalOrderKey,
    string Kind,
    int? VehicleId,
    int? CustomerId,
    int? Odometer,
    string OrderNumber,
    string Vehicle,
    string Customer,
    string Status,
    string PaymentMethod,
    string PaymentReference,
    DateTimeOffset CreatedUtc,
    DateTimeOffset UpdatedUtc,
    IReadOnlyList<OfflineOrderItemPayload> Items,
    bool IsWalkIn = false,
    string Plate = "",
    string Vin = "",
    int? FleetAccountId = null,
    string FleetAccountClientKey = "",
    string FleetAccountName = "",
    string ReceiptNotes = "",
    IReadOnlyList<OrderInspectionResult>? InspectionResults = null,
    int? CashierUserId = null,
    string CashierName = "",
    int? PitUserId = null,
    string PitName = "",
    decimal Discount = 0m,
    string DiscountLabel = "",
    string CouponCode = "",
    string DiscountCouponMode = "after_tax",
    string DiscountIntentType = "",
    decimal DiscountIntentValue = 0m,
    OfflineCustomerPayload? CustomerProfile = null,
    decimal FleetDiscountAmount = 0m,
    decimal FleetDiscountPercent = 0m,
    bool FleetTaxExempt = false,
    string PaymentCardBrand = "",
    string PrivateComments = "",
    IReadOnlyList<OrderRecommendationResult>? Recommendations = null);
