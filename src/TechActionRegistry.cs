namespace MelreVo;

/// <summary>
/// Server action names shared by more than one request path, so the cache keys and the direct
/// requests name the same action.
/// </summary>
public static class TechActionRegistry
{
    public const string PreferredBrandSettings = "admin_preferred_brand_settings";
    public const string StickerDesignSettings = "admin_sticker_design_settings";
    public const string StickerOilMapping = "admin_sticker_oil_mappings";
    public const string StoreWorkflowSettings = "admin_store_workflow_settings";
    public const string VehicleHistoryReport = "vehicle_history";
}
