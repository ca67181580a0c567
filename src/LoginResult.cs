namespace MelreVo;

/// <summary>
/// A sign-in, password change or PIN switch answer with the user's session and the store's
/// preferences. Everything after Message defaults, so a short result carries only the outcome.
/// CarfaxQuickvinReady is null when the server did not say, and TaxRate when the store rate is
/// unknown. Success and Message can be changed after the server answered, e.g. when a success
/// comes back without a session.
/// </summary>
public sealed record LoginResult(
    bool Success,
    string Token,
    string DisplayName,
    string Role,
    string BusinessName,
    string LocationName,
    string Message,
    bool IsMainOwner = false,
    string UserName = "",
    long RegistrationGeneration = 0,
    bool AutoPrintReceipt = true,
    bool AutoPrintSticker = false,
    bool OneScreenOrder = false,
    bool ShowCustomSticker = false,
    bool CouponCheckoutActionEnabled = false,
    bool ForceCloseOpenOrdersOnShiftClose = false,
    string ReceiptFinePrint = "",
    string ReceiptSocialUrl = "",
    string SupportPhone = "",
    int UserId = 0,
    bool CreditSurchargeEnabled = false,
    string LocationState = "",
    bool DebitSurchargeEnabled = false,
    string LocationTimezone = "",
    string ServerLocalTime = "",
    bool MustChangePin = false,
    string LocationAddressLine1 = "",
    string LocationAddressLine2 = "",
    string LocationCity = "",
    string LocationPostalCode = "",
    string LocationPhone = "",
    int ReceiptCopies = 2,
    bool OrderRecallEnabled = false,
    bool ExternalPlateVinEnabled = true,
    bool SubscriptionLocked = false,
    string VehicleHistoryView = "",
    string OilCapacityRoundingStrategy = "",
    string StickerDateStrategy = "",
    string OilSelectionSequence = "",
    string Signature = "",
    bool? CarfaxQuickvinReady = null,
    string ServiceMode = "",
    bool UntrackedOverage = false,
    bool TrackedOverage = false,
    IReadOnlyList<string>? DiscountReasons = null,
    string Email = "",
    string LogoUrl = "",
    string DiscountCouponMode = "",
    string ReceiptHeaderStyle = "",
    IReadOnlyList<RecommendationChecklistItem>? RecommendationItems = null,
    bool SubscriptionActive = false)
{
    internal LoginResult(bool success, string message)
        : this(success, "", "", "", "", "", message)
    {
    }

    public bool Success { get; set; } = Success;
    public string Message { get; set; } = Message;
    public bool Ok => Success;
    public int BusinessId { get; init; }
    public int LocationId { get; init; }
    public decimal? TaxRate { get; init; }
    public decimal CreditSurchargePercent { get; init; }
    public decimal DebitSurchargePercent { get; init; }
    public StickerOilIntervalSettings? StickerOilIntervals { get; init; }
    public CarfaxConsentState? CarfaxConsent { get; set; }
}

/// <summary>
/// The body of a PIN sign-in.
/// </summary>
public sealed record TechLoginRequest(string Pin);

/// <summary>
/// The store this workstation signed in to, kept encrypted beside the device registration.
/// TaxRate is null when the store rate was unknown or negative.
/// </summary>
public sealed record AuthenticatedStoreIdentity(
    int BusinessId,
    int LocationId,
    string BaseUrl,
    decimal? TaxRate,
    string LocationTimezone);
