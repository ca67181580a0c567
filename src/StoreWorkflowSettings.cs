namespace MelreVo;

/// <summary>
/// The store's live workflow settings. Signature changes whenever the server-side settings
/// change; list members are null when the server sends none, and the workstation then normalises
/// each value as it applies it.
/// </summary>
public sealed record StoreWorkflowSettings
{
    public string? Signature { get; init; }
    public bool OneScreenOrder { get; init; }
    public bool OrderRecallEnabled { get; init; }
    public bool ShowCustomSticker { get; init; }
    public bool ExternalPlateVinEnabled { get; init; } = true;
    public bool CouponCheckoutActionEnabled { get; init; }
    public bool ForceCloseOpenOrdersOnShiftClose { get; init; }
    public bool CreditSurchargeEnabled { get; init; }
    public decimal CreditSurchargePercent { get; init; }
    public bool DebitSurchargeEnabled { get; init; }
    public decimal DebitSurchargePercent { get; init; }
    public int ReceiptCopies { get; init; } = 2;
    public int TerminalPaymentTimeoutMinutes { get; init; }
    public string ReceiptFinePrint { get; init; } = "";
    public string ReceiptHeaderStyle { get; init; } = "";
    public string ReceiptSocialUrl { get; init; } = "";
    public string? SupportPhone { get; init; }
    public string? LocationPhone { get; init; }
    public string VehicleHistoryView { get; init; } = "";
    public string? OilCapacityRoundingStrategy { get; init; }
    public string? OilSelectionSequence { get; init; }
    public string StickerDateStrategy { get; init; } = "";
    public StickerOilIntervalSettings? StickerOilIntervals { get; init; }
    public IReadOnlyList<string>? DiscountReasons { get; init; }
    public IReadOnlyList<RecommendationChecklistItem>? RecommendationItems { get; init; }
    public IReadOnlyList<StoreServiceCategory>? Services { get; init; }
}

/// <summary>
/// One enabled service category as the store's workflow settings list it. Accent is a colour
/// text such as "#C91820"; DirectItemTaxable defaults to true like the service cards built from it.
/// </summary>
public sealed record StoreServiceCategory
{
    public string Id { get; init; } = "";
    public string Title { get; init; } = "";
    public string DefaultTitle { get; init; } = "";
    public string DisplayNameOverride { get; init; } = "";
    public string Subtitle { get; init; } = "";
    public string Meta { get; init; } = "";
    public string Accent { get; init; } = "";
    public string Icon { get; init; } = "";
    public bool DirectCustomItem { get; init; }
    public bool CustomServiceCategory { get; init; }
    public bool PromptForCustomName { get; init; }
    public decimal DirectItemPrice { get; init; }
    public bool DirectItemTaxable { get; init; } = true;
}
