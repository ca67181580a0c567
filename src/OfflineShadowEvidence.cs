/*
 * Defines two immutable records: an order snapshot, and evidence that embeds such a snapshot as
 * its visible baseline alongside flags that all default to false.
 */
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Security.Cryptography;
using System.Text.Json;
using Microsoft.Data.Sqlite;

namespace MelreVo;

/// <summary>
/// Record equality compares Lines by reference, because IReadOnlyList has no value equality;
/// SnapshotOutboxWatermark is the only optional parameter and defaults to null.
/// </summary>
public sealed record OfflineOrderShadowRequest(
    int OriginServerOrderId,
    string? OrderNumber,
    string Kind,
    int? VehicleId,
    int? CustomerId,
    int? Odometer,
    string Vehicle,
    string Customer,
    bool IsWalkIn,
    string Plate,
    string Vin,
    int? FleetAccountId,
    string? FleetAccountClientKey,
    string? FleetAccountName,
    decimal Discount,
    string DiscountLabel,
    string? CouponCode,
    string? DiscountCouponMode,
    string DiscountIntentType,
    decimal DiscountIntentValue,
    bool FleetTaxExempt,
    decimal? TaxRate,
    IReadOnlyList<OfflineOrderShadowLine> Lines,
    long? SnapshotOutboxWatermark = null);

/// <summary>
/// Only Version and VisibleBaseline must be supplied; the known and touched flags stay false unless
/// a caller sets them.
/// </summary>
public sealed record OfflineShadowEvidence(
    int Version,
    OfflineOrderShadowRequest VisibleBaseline,
    bool CloseoutBaselineKnown = false,
    bool PaymentBaselineKnown = false,
    bool InvoiceTouched = false,
    bool ContextTouched = false,
    bool DiscountTouched = false,
    bool CloseoutTouched = false,
    bool LifecycleOrPaymentTouched = false)
{
}
