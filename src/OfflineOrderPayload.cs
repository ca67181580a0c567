/*
 * Holds one order recorded while offline as a record that System.Text.Json writes to and reads
 * back from saved JSON. Most fields come from the positional constructor and can only change
 * through a with-expression copy. Five of them are redeclared as settable properties so callers
 * can update a stored instance in place. A further group of nullable strings sits outside the
 * constructor and is set by assignment afterwards. Those strings, ClosedAtUtc when null and
 * EodCloseTimeUnverified when false are all left out of the written JSON.
 */
using System.Text.Json;
using System.Text.Json.Serialization;

namespace MelreVo;

/// <summary>
/// Optional parameters carry defaults, so a JSON object missing a key gets them on reading. For
/// example, DiscountCouponMode becomes after_tax and MoneyRoundingVersion becomes 0.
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
    IReadOnlyList<OrderRecommendationResult>? Recommendations = null,
    int? OriginServerOrderId = null,
    decimal? TaxRate = null,
    IReadOnlyList<PaymentLineRequest>? PaymentLines = null,
    bool ShadowDiscountTouched = false,
    bool ShadowContextTouched = false,
    OfflineShadowEvidence? ShadowEvidence = null,
    int MoneyRoundingVersion = 0,
    bool RequiresKeyedStart = false,
    decimal EodSurchargeAmount = 0m,
    [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    DateTimeOffset? ClosedAtUtc = null,
    [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingDefault)]
    bool EodCloseTimeUnverified = false)
{
    /// <summary>Settable, so an edit can stamp the copy it is about to save.</summary>
    public DateTimeOffset UpdatedUtc { get; set; } = UpdatedUtc;

    // Redeclaring a parameter's name as a settable property replaces the init-only one the record
    // would otherwise generate. The constructor argument only seeds its first value.
    public bool ShadowDiscountTouched { get; set; } = ShadowDiscountTouched;

    // A with-expression copy takes the current value, so a change made in place before copying
    // carries into the copy.
    public int? VehicleId { get; set; } = VehicleId;

    // Only the account id and display name are settable. FleetAccountClientKey and the fleet
    // discount and tax fields stay init-only, so changing the account in place leaves them
    // unchanged.
    public int? FleetAccountId { get; set; } = FleetAccountId;

    public string FleetAccountName { get; set; } = FleetAccountName;

    /// <summary>
    /// Account, attention and vehicle details of a manually assigned invoice. Null until an
    /// assignment sets them, and then left out of the saved JSON.
    /// </summary>
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public string? ManualFleetName { get; set; }

    // Each extra has no constructor parameter, so deserializing fills it through its setter. A
    // null value is written as a missing key rather than as null.
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public string? ManualFleetNotes { get; set; }

    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public string? AttentionPhone { get; set; }

    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public string? AttentionBullet { get; set; }

    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public string? CustomerMode { get; set; }

    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public string? CustomerName { get; set; }

    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public string? Channel { get; set; }

    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public string? JacksAssignedType { get; set; }

    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public string? JacksAssignedDestination { get; set; }

    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public string? JacksAssignedLabel { get; set; }

    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public string? VehicleDisplayName { get; set; }

    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public string? VehiclePlate { get; set; }

    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public string? VehiclePlateState { get; set; }

    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public string? VehicleLicense { get; set; }

    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public string? VehicleVin { get; set; }

    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public string? VehicleInk { get; set; }

    // Body properties still take part in the record's generated equality and with-expression
    // copying. Two payloads that differ only here therefore compare unequal.
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public string? VinToCreate { get; set; }

    // Kept as free text, so no format is checked here.
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public string? TimeTaken { get; set; }
}
