/*
 * Builds replay inputs for an offline order that continues a server order. These are a guard
 * deciding whether a matching closed server order may be acknowledged, anonymous snapshots of
 * context and discount fields, and a per-item invoice snapshot. OfflineShadowSnapshotFingerprint
 * combines these into one hash.
 */
using System.Text.Json;

namespace MelreVo;

public static class OfflineShadowReplayPolicy
{
    /// <summary>
    /// An empty list gives false; a single payment with a positive terminal attempt id or terminal
    /// id gives true.
    /// </summary>
    public static bool HasIntegratedTerminalTender(
        IReadOnlyList<PaymentLineRequest> payments) =>
        payments.Any(payment =>
            payment.TerminalAttemptId is > 0 ||
            payment.TerminalId is > 0);

    /// <summary>
    /// Every condition must hold: a positive origin id, status open in any casing, and version-1
    /// evidence with no closeout or lifecycle/payment touch. The baseline's origin id must match
    /// and both tax rates must be set. Notes, inspections, recommendations, payment lines, payment
    /// fields and cashier or pit staff must all be absent or empty. Unlike UpgradeOpenMetricShadow,
    /// synced_open does not qualify.
    /// </summary>
    public static bool CanAcknowledgeMatchingClosedOrder(
        OfflineOrderPayload order) =>
        order.OriginServerOrderId is > 0 &&
        string.Equals(order.Status, "open", StringComparison.OrdinalIgnoreCase) &&
        order.ShadowEvidence is { Version: 1, CloseoutTouched: false,
            LifecycleOrPaymentTouched: false } &&
        order.ShadowEvidence.VisibleBaseline.OriginServerOrderId ==
            order.OriginServerOrderId &&
        order.TaxRate is not null &&
        order.ShadowEvidence.VisibleBaseline.TaxRate is not null &&
        string.IsNullOrWhiteSpace(order.ReceiptNotes) &&
        string.IsNullOrWhiteSpace(order.PrivateComments) &&
        (order.InspectionResults is null || order.InspectionResults.Count == 0) &&
        (order.Recommendations is null || order.Recommendations.Count == 0) &&
        (order.PaymentLines is null || order.PaymentLines.Count == 0) &&
        string.IsNullOrWhiteSpace(order.PaymentMethod) &&
        string.IsNullOrWhiteSpace(order.PaymentReference) &&
        string.IsNullOrWhiteSpace(order.PaymentCardBrand) &&
        string.IsNullOrWhiteSpace(order.CashierName) &&
        string.IsNullOrWhiteSpace(order.PitName) &&
        order.CashierUserId is null &&
        order.PitUserId is null;

    /// <summary>
    /// The profile's client key is used only for a negative customer id; otherwise, and when the
    /// profile is null, an empty string is used.
    /// </summary>
    public static object ClosedContextSnapshot(OfflineOrderPayload order) => new
    {
        customerId = order.CustomerId,
        customerClientKey = order.CustomerId < 0
            ? order.CustomerProfile?.ClientKey ?? ""
            : "",
        vehicleId = order.VehicleId,
        odometer = order.Odometer,
        isWalkIn = order.IsWalkIn,
        fleetAccountId = order.FleetAccountId,
        fleetAccountClientKey = order.FleetAccountClientKey
    };

    /// <summary>
    /// These are the raw entered discount fields, not the amount Calculate derives from them.
    /// </summary>
    public static object DiscountSnapshot(OfflineOrderPayload order) => new
    {
        discount = order.Discount,
        discountLabel = order.DiscountLabel,
        couponCode = order.CouponCode,
        discountCouponMode = order.DiscountCouponMode,
        discountIntentType = order.DiscountIntentType,
        discountIntentValue = order.DiscountIntentValue
    };

    /// <summary>
    /// Same shape as ClosedContextSnapshot, but null unless the order has a positive origin id and
    /// ShadowContextTouched is set.
    /// </summary>
    public static object? ContextSnapshot(OfflineOrderPayload order) =>
        order.OriginServerOrderId is > 0 && order.ShadowContextTouched
            ? new
            {
                customerId = order.CustomerId,
                customerClientKey = order.CustomerId < 0
                    ? order.CustomerProfile?.ClientKey ?? ""
                    : "",
                vehicleId = order.VehicleId,
                odometer = order.Odometer,
                isWalkIn = order.IsWalkIn,
                fleetAccountId = order.FleetAccountId,
                fleetAccountClientKey = order.FleetAccountClientKey
            }
            : null;

    public static IReadOnlyList<InvoiceCloseItemSnapshot> Capture(
        OfflineOrderPayload order)
    {
        // Invoice snapshots exist only for continued server orders.
        if (order.OriginServerOrderId is not > 0)
            throw new ArgumentException(
                "A continued server order is required.",
                nameof(order));
        return InvoiceCheckoutSnapshotPolicy.Capture(
            order.OriginServerOrderId.Value,
            order.Items.Select(item =>
            {
                // One item without a ClientMutationId aborts the whole capture.
                var persistedStableKey =
                    !string.IsNullOrWhiteSpace(item.ClientMutationId)
                        ? item.ClientMutationId!
                        : throw new InvalidOperationException(
                            "A continued order item has no stable client identity.");
                // The server item id is kept only when it is positive, and entered pricing is not
                // persisted on orders with a positive fleet account id.
                return new InvoiceLine
            {
                Key = persistedStableKey,
                ServerItemId = item.OriginServerItemId is > 0
                    ? item.OriginServerItemId
                    : null,
                Name = item.Name,
                Category = item.Category,
                Quantity = item.Quantity,
                UnitPrice = item.Price,
                Taxable = item.Taxable,
                QuantityLocked = item.QuantityLocked,
                PriceLocked = item.PriceLocked,
                PricingMode = item.PricingMode,
                PricingDetail = item.PricingDetail,
                BaseQuarts = item.BaseQuarts,
                BasePrice = item.BasePrice,
                ExtraQuartPrice = item.ExtraQuartPrice,
                StockItemId = item.StockItemId,
                ProductReference = item.ProductReference,
                PersistEnteredPricing = item.PersistEnteredPricing &&
                    order.FleetAccountId is not > 0,
                PricingBrand = item.PricingBrand,
                OilType = item.OilType,
                Viscosity = item.Viscosity,
                ReceiptLabel = item.ReceiptLabel
            };
            }).ToArray(),
            new HashSet<string>(StringComparer.Ordinal));
    }
}
