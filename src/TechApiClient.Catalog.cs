/*
 * Turns catalog, vehicle, pricing and store-setting calls into named server actions with key and
 * value pairs, read as lists, payloads or posts. Product list actions get the pricing fleet
 * account appended, so fleet and store prices are requested and cached under different actions.
 * Oil prices have a local path: lists are overlaid with the local oil price book, a save that
 * fails offline is kept in that book and queued in the outbox, and admin settings merge local
 * rules newer than the server's. Vehicle fitment lists read the local copy first and refresh it
 * from the server when the cache policy requires it, stamping each refresh.
 */
using System.Globalization;
using System.Text.Json;

namespace MelreVo;

/// <summary>
/// Vehicle specifications, the product catalog, the price book, oil pricing and the store's
/// settings. Product lists carry the pricing fleet account, so fleet prices are cached apart.
/// </summary>
public sealed partial class TechApiClient : ITechApiClient
{
    /// <summary>
    /// Null means store pricing; SetPricingFleetAccount is the only method here that sets it.
    /// </summary>
    private int? pricingFleetAccountId;
    private OilPricingAdminSettings? lastOilPricingAdminSettings;
    private LocalOilPricingBook? oilPricingBook;

    /// <summary>
    /// Zero and negative ids mean no fleet, so 0 becomes null while 17 stays 17.
    /// </summary>
    public void SetPricingFleetAccount(int? fleetAccountId) =>
        pricingFleetAccountId = fleetAccountId is > 0 ? fleetAccountId : null;

    /// <summary>
    /// Added to product list actions so each fleet account gets its own action string.
    /// </summary>
    private (string Key, object? Value) FleetPricing() => ("fleet_account_id", pricingFleetAccountId);

    /// <summary>
    /// An unsaved vehicle is described by its identity instead of an id.
    /// </summary>
    private static (string Key, object? Value)[] DraftVehicle(VehicleSummary? draftVehicle) =>
        draftVehicle is null
            ? []
            :
            [
                ("year", draftVehicle.Year),
                ("make", draftVehicle.Make),
                ("model", draftVehicle.Model),
                ("trim", draftVehicle.Trim),
                ("engine", draftVehicle.Engine),
                ("vin", draftVehicle.Vin)
            ];

    /// <summary>
    /// The draft vehicle, when given, is sent as identity fields next to the vehicle id.
    /// </summary>
    public Task<VehicleSpecsResult> GetVehicleSpecsAsync(int vehicleId, CancellationToken cancellationToken, VehicleSummary? draftVehicle = null) =>
        LoadVehicleSpecs(vehicleId, draftVehicle, cancellationToken);

    public Task<IReadOnlyList<ManufacturerMaintenanceRecommendation>> GetManufacturerRecommendationsAsync(int vehicleId, CancellationToken cancellationToken) =>
        GetRecommendedMaintenanceAsync(vehicleId, cancellationToken);

    public Task<IReadOnlyList<ManufacturerMaintenanceRecommendation>> GetManufacturerRecommendationsForIdentityAsync(VehicleSummary vehicle, CancellationToken cancellationToken) =>
        GetListAsync<ManufacturerMaintenanceRecommendation>(Action("vehicle_recommendations", DraftVehicle(vehicle)), cancellationToken);

    /// <summary>
    /// The spread adds the draft vehicle's identity pairs after vehicle_id; a null draft adds none.
    /// </summary>
    public Task<IReadOnlyList<ProductSummary>> GetSpecFitmentProductsAsync(int vehicleId, CancellationToken cancellationToken, VehicleSummary? draftVehicle = null) =>
        GetListAsync<ProductSummary>(Action("spec_fitment_products", [("vehicle_id", vehicleId), .. DraftVehicle(draftVehicle)]), cancellationToken);

    /// <summary>
    /// The customer id pair is sent even when null; the history can be narrowed to one customer.
    /// </summary>
    public Task<IReadOnlyList<VehicleHistoryLine>> GetVehicleHistoryAsync(int vehicleId, CancellationToken cancellationToken, int? customerId = null) =>
        GetListAsync<VehicleHistoryLine>(Action("vehicle_service_history", ("vehicle_id", vehicleId), ("customer_id", customerId)), cancellationToken);

    public Task<VehicleHistoryReportResult> GetVehicleHistoryReportAsync(int vehicleId, CancellationToken cancellationToken, int? customerId = null) =>
        LoadVehicleHistoryAsync(vehicleId, customerId, cancellationToken);

    /// <summary>
    /// An order id may be null; it goes with the vehicle and any draft identity.
    /// </summary>
    public Task<OilResetResult> GetOilResetAsync(int vehicleId, int? orderId, CancellationToken cancellationToken, VehicleSummary? draftVehicle = null) =>
        FetchPayloadAsync<OilResetResult>(Action("oil_reset", [("vehicle_id", vehicleId), ("order_id", orderId), .. DraftVehicle(draftVehicle)]), cancellationToken);

    public Task<DiagramImageResult> GetVehicleDiagramAsync(int vehicleId, string kind, CancellationToken cancellationToken, VehicleSummary? draftVehicle = null) =>
        FetchPayloadAsync<DiagramImageResult>(Action("vehicle_diagram", [("vehicle_id", vehicleId), ("kind", kind), .. DraftVehicle(draftVehicle)]), cancellationToken);

    /// <summary>
    /// The code is trimmed and upper-cased, so " p0420 " is looked up as "P0420".
    /// </summary>
    public Task<Obd2CodeResult> LookupObd2CodeAsync(string code, CancellationToken cancellationToken) =>
        FetchPayloadAsync<Obd2CodeResult>(Action("obd2_code", ("code", code.Trim().ToUpperInvariant())), cancellationToken);

    /// <summary>
    /// Viscosities are read as a plain list, without the local oil price overlay used by the
    /// product lists below.
    /// </summary>
    public Task<IReadOnlyList<ProductSummary>> GetOilViscositiesAsync(decimal? quarts, CancellationToken cancellationToken) =>
        GetListAsync<ProductSummary>(Action("oil_viscosities", ("quarts", quarts), FleetPricing()), cancellationToken);

    public Task<IReadOnlyList<ProductSummary>> GetOilTypeProductsAsync(string viscosity, decimal? quarts, CancellationToken cancellationToken) =>
        GetOilListAsync(Action("oil_type_products", ("viscosity", viscosity), ("quarts", quarts), FleetPricing()), quarts, cancellationToken);

    /// <summary>
    /// Delegates with an empty oil type, meaning no oil type filter is sent.
    /// </summary>
    public Task<IReadOnlyList<ProductSummary>> GetOilTypeChoiceProductsAsync(decimal? quarts, CancellationToken cancellationToken) =>
        GetOilTypeChoiceProductsAsync(quarts, "", cancellationToken);

    public Task<IReadOnlyList<ProductSummary>> GetOilTypeChoiceProductsAsync(decimal? quarts, string oilType, CancellationToken cancellationToken) =>
        GetOilListAsync(Action("oil_type_products", ("choice", true), ("quarts", quarts), ("oil_type", oilType), FleetPricing()), quarts, cancellationToken);

    /// <summary>
    /// Delegates with no vehicle id.
    /// </summary>
    public Task<IReadOnlyList<ProductSummary>> GetOilProductsAsync(string viscosity, decimal? quarts, CancellationToken cancellationToken) =>
        GetOilProductsAsync(viscosity, quarts, null, cancellationToken);

    public Task<IReadOnlyList<ProductSummary>> GetOilProductsAsync(string viscosity, decimal? quarts, int? vehicleId, CancellationToken cancellationToken) =>
        GetOilListAsync(Action("oil_products", ("viscosity", viscosity), ("quarts", quarts), ("vehicle_id", vehicleId), FleetPricing()), quarts, cancellationToken);

    /// <summary>
    /// Oil prices saved on this workstation and not yet synced are applied over the listed
    /// prices, so the counter sells at the price the manager just set. A fleet account's list
    /// keeps the server's fleet prices.
    /// </summary>
    private async Task<IReadOnlyList<ProductSummary>> GetOilListAsync(string action, decimal? quarts, CancellationToken cancellationToken)
    {
        // The list is read first; the local prices are laid over it only afterwards.
        var products = await GetListAsync<ProductSummary>(action, cancellationToken);
        // Without a local store OilPricingBook returns null and the server list is returned
        // unchanged; the fleet account is read at the time of the call.
        return OilPricingBook() is { } book && InvoicePricingAuthorityPolicy.AllowsLocalOilOverlay(pricingFleetAccountId)
            ? await book.ApplyAsync(SnapshotScopeKey(), products, quarts, cancellationToken)
            : products;
    }

    /// <summary>
    /// fast answers from the local copy first; otherwise the server is asked directly.
    /// </summary>
    public Task<IReadOnlyList<ProductSummary>> GetFilterProductsAsync(string viscosity, int? vehicleId, CancellationToken cancellationToken, bool allBrands = false, bool fast = true)
    {
        // Built once so both paths use the same action string and therefore the same cache key.
        var action = Action("filter_products", ("viscosity", viscosity), ("vehicle_id", vehicleId), ("all_brands", allBrands), FleetPricing());
        // The slow path always asks the server and overwrites the local copy.
        return fast ? GetFittedProductsAsync(action, cancellationToken) : RefreshListAsync<ProductSummary>(action, cancellationToken);
    }

    /// <summary>
    /// Service products always take the local-first path.
    /// </summary>
    public Task<IReadOnlyList<ProductSummary>> GetServiceProductsAsync(string category, int? vehicleId, CancellationToken cancellationToken) =>
        GetFittedProductsAsync(Action("service_products", ("category", category), ("vehicle_id", vehicleId), FleetPricing()), cancellationToken);

    /// <summary>
    /// A cached vehicle list with no verified fitment row is checked once against the server,
    /// so an outage copy never hides a part that fits.
    /// </summary>
    private async Task<IReadOnlyList<ProductSummary>> GetFittedProductsAsync(string action, CancellationToken cancellationToken)
    {
        // The normal list read comes first, and it is the answer unless a server check is needed.
        var products = await GetListAsync<ProductSummary>(action, cancellationToken);
        var profileKey = await ProfileKeyForActionAsync(action, cancellationToken);
        // Uses the same key that RefreshListAsync stamps; a stamp younger than
        // CacheFirstBackgroundRefreshInterval counts as a recent check.
        var checkedRecently = cacheFirstRefreshes.TryGetValue(profileKey + "::" + action, out var checkedAt) &&
                              DateTimeOffset.UtcNow - checkedAt < CacheFirstBackgroundRefreshInterval;
        // VehicleFitmentCachePolicy decides from the action, the list, offline mode and the recent
        // check.
        if (!VehicleFitmentCachePolicy.RequiresAuthoritativeRefresh(action, products, isOfflineMode, checkedRecently))
        {
            return products;
        }

        try
        {
            // A successful refresh also stamps the check time, so the next read within the
            // interval skips it.
            return await RefreshListAsync<ProductSummary>(action, cancellationToken);
        }
        catch (Exception ex) when (!cancellationToken.IsCancellationRequested && IsOfflineReadyFailure(ex))
        {
            return products;
        }
    }

    /// <summary>
    /// Asks the server, replaces the local copy with the answer and stamps it as refreshed.
    /// </summary>
    private async Task<IReadOnlyList<T>> RefreshListAsync<T>(string action, CancellationToken cancellationToken)
    {
        // Read past the cache, so the answer is the server's current list.
        var data = await FetchUncachedPayloadAsync<JsonElement>(action, cancellationToken);
        // Without a local store nothing is stored or stamped, so the fitment check is not marked
        // as recent.
        if (localStore is not null)
        {
            var profileKey = await ProfileKeyForActionAsync(action, cancellationToken);
            // Stored wrapped in an object with a data property.
            await localStore.CacheResponseAsync(action, profileKey, JsonSerializer.Serialize(new { data }, jsonOptions), cancellationToken: cancellationToken);
            cacheFirstRefreshes[profileKey + "::" + action] = DateTimeOffset.UtcNow;
        }

        // The list is read from the fetched element, not from the stored copy.
        return ReadList<T>(data);
    }

    public Task<IReadOnlyList<ActionCard>> GetServiceCategoriesAsync(CancellationToken cancellationToken) =>
        GetListAsync<ActionCard>("service_categories", cancellationToken);

    public Task<IReadOnlyList<ActionCard>> GetPriceBookCategoriesAsync(CancellationToken cancellationToken) =>
        GetListAsync<ActionCard>("price_book_categories", cancellationToken);

    public Task<StickerOilMappingSettings> GetStickerOilMappingsAsync(CancellationToken cancellationToken) =>
        LoadStickerOilMappingAsync(cancellationToken);

    public Task<ServiceCategoryDisplayResult> SetServiceCategoryDisplayAsync(string category, string displayName, bool hidden, CancellationToken cancellationToken) =>
        PostAsync<ServiceCategoryDisplayResult>("set_service_category_display", new { category, displayName, hidden }, cancellationToken);

    public Task<CustomServiceEntryResult> CreateCustomServiceEntryAsync(string parentCategoryId, bool isParent, string name, decimal price, CancellationToken cancellationToken) =>
        PostAsync<CustomServiceEntryResult>("create_custom_service_entry", new { parentCategoryId, isParent, name, price }, cancellationToken);

    public Task<CustomServiceEntryResult> SavePriceBookEntryAsync(string entryId, string parentCategoryId, bool isParent, string name, decimal price, bool taxable, string iconKey, CancellationToken cancellationToken) =>
        PostAsync<CustomServiceEntryResult>("save_price_book_entry", new { entryId, parentCategoryId, isParent, name, price, taxable, iconKey }, cancellationToken);

    public Task<PriceBookCategoryMutationResult> ChangePriceBookCategoryStateAsync(string category, bool enable, CancellationToken cancellationToken) =>
        PostAsync<PriceBookCategoryMutationResult>("change_price_book_category_state", new { category, enable }, cancellationToken);

    public Task<PriceBookSetupVisibilityResult> SetPriceBookSetupVisibilityAsync(string category, bool hidden, CancellationToken cancellationToken) =>
        PostAsync<PriceBookSetupVisibilityResult>("set_price_book_setup_visibility", new { category, hidden }, cancellationToken);

    public Task<PriceBookCategoryOrderResult> MovePriceBookCategoryAsync(string category, string direction, bool hiddenView, CancellationToken cancellationToken) =>
        PostAsync<PriceBookCategoryOrderResult>("move_price_book_category", new { category, direction, hiddenView }, cancellationToken);

    public Task<PriceBookServiceChargeSaveResult> SavePriceBookServiceChargesAsync(IReadOnlyCollection<PriceBookServiceChargeUpdate> charges, CancellationToken cancellationToken) =>
        PostAsync<PriceBookServiceChargeSaveResult>("save_price_book_service_charges", new { charges }, cancellationToken);

    public Task<PriceBookProductMutationResult> DeletePriceBookProductAsync(string productId, CancellationToken cancellationToken) =>
        PostAsync<PriceBookProductMutationResult>("delete_price_book_product", new { productId }, cancellationToken);

    /// <summary>
    /// Read uncached, so price book edits show on the next call.
    /// </summary>
    public Task<IReadOnlyList<ProductSummary>> GetPriceBookServiceProductsAsync(string category, CancellationToken cancellationToken) =>
        GetUncachedListAsync<ProductSummary>(Action("price_book_service_products", ("category", category)), cancellationToken);

    public Task<PreferredBrandSettings> GetPreferredBrandsAsync(CancellationToken cancellationToken) =>
        LoadPreferredBrandSettingsAsync(cancellationToken);

    /// <summary>
    /// The server's answer is normalized before it is returned.
    /// </summary>
    public async Task<PreferredBrandSettings> SavePreferredBrandsAsync(IReadOnlyCollection<string> brandCodes, CancellationToken cancellationToken) =>
        LocalPreferredBrandSettingsNormalizer.Normalize(await PostAsync<PreferredBrandSettings>("save_preferred_brands", new { brandCodes }, cancellationToken));

    public async Task<PreferredBrandSettings> GetOilPreferredBrandsAsync(CancellationToken cancellationToken) =>
        LocalPreferredBrandSettingsNormalizer.Normalize(await FetchPayloadAsync<PreferredBrandSettings>("admin_oil_preferred_brand_settings", cancellationToken));

    public async Task<PreferredBrandSettings> SaveOilPreferredBrandsAsync(IReadOnlyCollection<string> brandCodes, CancellationToken cancellationToken) =>
        LocalPreferredBrandSettingsNormalizer.Normalize(await PostAsync<PreferredBrandSettings>("save_oil_preferred_brands", new { brandCodes }, cancellationToken));

    public Task<StickerDesignSettings> GetStickerDesignAsync(CancellationToken cancellationToken) =>
        LoadStickerDesignAsync(cancellationToken);

    public Task<StickerDesignSettings> SaveStickerDesignAsync(StickerDesignSettings design, CancellationToken cancellationToken) =>
        PostAsync<StickerDesignSettings>("save_sticker_design", design, cancellationToken);

    public async Task<OilPricingAdminSettings> GetOilPricingAdminAsync(CancellationToken cancellationToken)
    {
        // A missing settings object becomes an error, because the admin screen has nothing to show
        // without it.
        var settings = await GetOilPricingSettingsAsync(cancellationToken)
            ?? throw new InvalidOperationException("Oil pricing is unavailable on this workstation.");
        var merged = await MergeLocalOilPricingAsync(settings, cancellationToken);
        // Remembered so the offline save path can merge onto the latest known settings.
        lastOilPricingAdminSettings = merged;
        return merged;
    }

    /// <summary>
    /// Offline, the rule is kept in the local oil price book and queued; oil lists use it at
    /// once, and the replay saves it on the server.
    /// </summary>
    public async Task<OilPricingAdminSettings> SaveOilPricingRuleAsync(int ruleId, string brandCode, string brandName, string oilType, string viscosity, string pricingMode, decimal perQuartPrice, decimal baseQuarts, decimal basePrice, decimal extraQuartPrice, bool taxable, bool active, CancellationToken cancellationToken)
    {
        // One id goes into the posted body, the local rule and the outbox entry, so they all
        // describe the same change.
        var eventId = NewRequestKey("oil-price");
        var body = new
        {
            ruleId,
            brandCode,
            brandName,
            oilType,
            viscosity,
            pricingMode,
            perQuartPrice,
            baseQuarts,
            basePrice,
            extraQuartPrice,
            taxable,
            active,
            syncEventId = eventId
        };
        try
        {
            var saved = await PostAsync<OilPricingAdminSettings>("save_oil_pricing_rule", body, cancellationToken);
            // The server's settings and rules are stored locally with their change times before
            // merging.
            await RememberRemoteOilPricingAsync(saved, cancellationToken);
            var merged = await MergeLocalOilPricingAsync(saved, cancellationToken);
            lastOilPricingAdminSettings = merged;
            // Cached product lists still hold the old prices, so they are cleared after the save.
            await InvalidateLocalOilResponsesAsync(cancellationToken);
            return merged;
        }
        catch (Exception ex) when (OilPricingBook() is { } book && !cancellationToken.IsCancellationRequested && IsOfflineReadyFailure(ex))
        {
            // Stamped with the current time, so the merge prefers it over the server's rule until
            // the server has a newer change.
            var rule = new LocalOilPricingRule(ruleId, brandCode, brandName, oilType, viscosity, pricingMode, perQuartPrice, baseQuarts, basePrice, extraQuartPrice, taxable, active, DateTimeOffset.UtcNow, eventId);
            await book.SaveAsync(SnapshotScopeKey(), rule, cancellationToken);
            await EnqueueOutboxAsync("save_oil_pricing_rule", "oil_pricing_rule", rule.Key, body, cancellationToken);
            FileLogger.Warning("Oil price saved locally; it syncs when the server is back. Reason=" + ex.Message);
            // Uses the last merged settings, then the locally stored ones, and fails with the
            // original error when neither exists.
            var known = lastOilPricingAdminSettings
                ?? await localStore!.LoadOilPricingSettingsAsync(SnapshotScopeKey(), cancellationToken)
                ?? throw new InvalidOperationException("Oil pricing is unavailable on this workstation.", ex);
            var merged = await MergeLocalOilPricingAsync(known, cancellationToken);
            lastOilPricingAdminSettings = merged;
            return merged;
        }
    }

    /// <summary>
    /// Created lazily and reused; always null without a local store.
    /// </summary>
    private LocalOilPricingBook? OilPricingBook() =>
        localStore is null ? null : oilPricingBook ??= new LocalOilPricingBook(localStore);

    /// <summary>
    /// Keeps the server's price book locally, with each rule in the local oil price book at the
    /// time the server last changed it.
    /// </summary>
    private async Task RememberRemoteOilPricingAsync(OilPricingAdminSettings saved, CancellationToken cancellationToken)
    {
        if (localStore is null || OilPricingBook() is not { } book)
        {
            return;
        }

        await localStore.SaveOilPricingSettingsAsync(SnapshotScopeKey(), saved, cancellationToken);
        foreach (var rule in saved.Rules)
        {
            // Each server rule is saved with the server's change time, so a local rule only wins
            // when it is later.
            await book.SaveAsync(SnapshotScopeKey(), new LocalOilPricingRule(
                rule.Id,
                rule.BrandCode,
                rule.BrandName,
                rule.OilType,
                rule.Viscosity,
                rule.PricingMode,
                rule.PerQuartPrice,
                rule.BaseQuarts,
                rule.BasePrice,
                rule.ExtraQuartPrice,
                rule.Taxable,
                rule.Active,
                RuleChangedAt(rule),
                rule.SyncEventId), cancellationToken);
        }
    }

    /// <summary>
    /// AssumeUniversal reads a time without an offset as UTC; an unparsable or blank time gives
    /// MinValue, so any local rule for that key is newer.
    /// </summary>
    private static DateTimeOffset RuleChangedAt(OilPricingRuleSummary rule) =>
        DateTimeOffset.TryParse(rule.UpdatedAt, CultureInfo.InvariantCulture, DateTimeStyles.AssumeUniversal, out var updated)
            ? updated
            : DateTimeOffset.MinValue;

    /// <summary>
    /// Rules changed on this workstation after the server's copy replace the server's rule of the
    /// same brand, oil type and viscosity.
    /// </summary>
    private async Task<OilPricingAdminSettings> MergeLocalOilPricingAsync(OilPricingAdminSettings saved, CancellationToken cancellationToken)
    {
        if (OilPricingBook() is not { } book)
        {
            return saved;
        }

        var local = (await book.LoadAsync(SnapshotScopeKey(), cancellationToken))
            .ToDictionary(rule => rule.Key, StringComparer.OrdinalIgnoreCase);
        var rules = saved.Rules.Select(rule =>
        {
            var key = LocalOilPricingBook.RuleKey(rule.BrandCode, rule.OilType, rule.Viscosity);
            // The server rule stays unless the local one is strictly later; for a server change at
            // 10:00, a local change at 10:05 wins and one at 10:00 does not.
            if (!local.TryGetValue(key, out var newer) || newer.TriggeredAt <= RuleChangedAt(rule))
            {
                return rule;
            }

            // Id, brand, oil type and viscosity stay from the server rule; only prices, flags,
            // time and event id come from the local rule.
            return rule with
            {
                PricingMode = newer.PricingMode,
                PerQuartPrice = newer.PerQuartPrice,
                BaseQuarts = newer.BaseQuarts,
                BasePrice = newer.BasePrice,
                ExtraQuartPrice = newer.ExtraQuartPrice,
                Taxable = newer.Taxable,
                Active = newer.Active,
                UpdatedAt = newer.TriggeredAt.ToString("O", CultureInfo.InvariantCulture),
                SyncEventId = newer.EventId
            };
        }).ToArray();
        // Only server rules are returned, so a local rule with no server counterpart does not
        // appear here.
        return saved with { Rules = rules };
    }

    /// <summary>
    /// Cached oil lists carry the old prices; they are dropped and the screens told to reload.
    /// </summary>
    private async Task InvalidateLocalOilResponsesAsync(CancellationToken cancellationToken)
    {
        if (localStore is null)
        {
            return;
        }

        // Only the "products" cache area is cleared.
        string[] areas = ["products"];
        var deleted = await localStore.ClearCachedResponsesByAreasAsync(SnapshotScopeKey(), areas, cancellationToken);
        // The cleared areas and the number of deleted responses are passed on to listeners.
        RaiseCacheAreasChanged(areas, deleted);
    }

    /// <summary>
    /// The query is trimmed before it is sent; the results are never cached.
    /// </summary>
    public Task<IReadOnlyList<ProductSummary>> SearchPricingProductsAsync(string query, CancellationToken cancellationToken) =>
        GetUncachedListAsync<ProductSummary>(Action("pricing_products", ("query", query.Trim())), cancellationToken);

    /// <summary>
    /// Each stage, category, viscosity and brand filter goes as its own pair; only the query is
    /// trimmed.
    /// </summary>
    public Task<IReadOnlyList<ProductSummary>> BrowsePricingCatalogAsync(string stage, string category, string viscosity, string brand, string query, CancellationToken cancellationToken) =>
        GetUncachedListAsync<ProductSummary>(
            Action("pricing_catalog", ("stage", stage), ("category", category), ("viscosity", viscosity), ("brand", brand), ("query", query.Trim())),
            cancellationToken);

    /// <summary>
    /// The vehicle id may be null; the new product is returned as the server saved it.
    /// </summary>
    public Task<ProductSummary> CreatePricingProductAsync(string category, string categoryName, string viscosity, string brand, string partNumber, string description, decimal price, string sourceContext, int? vehicleId, CancellationToken cancellationToken) =>
        PostAsync<ProductSummary>("create_pricing_product", new { category, categoryName, viscosity, brand, partNumber, description, price, sourceContext, vehicleId }, cancellationToken);

    /// <summary>
    /// The quart fields are nullable and sent as null when not used by the pricing mode.
    /// </summary>
    public Task<ProductSummary> SaveProductPriceAsync(string productId, decimal unitPrice, decimal stockQuantity, bool taxable, bool priceLocked, string pricingMode, decimal? baseQuarts, decimal? basePrice, decimal? extraQuartPrice, CancellationToken cancellationToken) =>
        PostAsync<ProductSummary>("save_product_price", new { productId, unitPrice, stockQuantity, taxable, priceLocked, pricingMode, baseQuarts, basePrice, extraQuartPrice }, cancellationToken);

    /// <summary>
    /// Same as SaveProductPriceAsync but without a stock quantity, under the price book action.
    /// </summary>
    public Task<ProductSummary> SavePriceBookProductPriceAsync(string productId, decimal unitPrice, bool taxable, bool priceLocked, string pricingMode, decimal? baseQuarts, decimal? basePrice, decimal? extraQuartPrice, CancellationToken cancellationToken) =>
        PostAsync<ProductSummary>("save_price_book_product_price", new { productId, unitPrice, taxable, priceLocked, pricingMode, baseQuarts, basePrice, extraQuartPrice }, cancellationToken);

    public Task<AutoPrintReceiptResult> SetAutoPrintReceiptAsync(bool enabled, CancellationToken cancellationToken) =>
        PostAsync<AutoPrintReceiptResult>("set_auto_print_receipt", new { enabled }, cancellationToken);

    /// <summary>
    /// This and the toggles below reuse the AutoPrintReceiptResult type for their answers.
    /// </summary>
    public Task<AutoPrintReceiptResult> SetAutoPrintStickerAsync(bool enabled, CancellationToken cancellationToken) =>
        PostAsync<AutoPrintReceiptResult>("set_auto_print_sticker", new { enabled }, cancellationToken);

    public Task<AutoPrintReceiptResult> SetCustomStickerVisibilityAsync(bool enabled, CancellationToken cancellationToken) =>
        PostAsync<AutoPrintReceiptResult>("set_custom_sticker_visibility", new { enabled }, cancellationToken);

    public Task<AutoPrintReceiptResult> SetOneScreenOrderAsync(bool enabled, CancellationToken cancellationToken) =>
        PostAsync<AutoPrintReceiptResult>("set_one_screen_order", new { enabled }, cancellationToken);

    /// <summary>
    /// The sequence string is sent as given, without trimming.
    /// </summary>
    public Task<OilSelectionSequenceResult> SetOilSelectionSequenceAsync(string sequence, CancellationToken cancellationToken) =>
        PostAsync<OilSelectionSequenceResult>("set_oil_selection_sequence", new { sequence }, cancellationToken);
}
