namespace MelreVo;

/// <summary>
/// One line of a saved offline order. LocalItemId is negative for a line made on this
/// workstation; OriginServerItemId names the server line it shadows, if any. ParentOrderItemId
/// ties an extra-oil line to its base line. Add new parameters last, with defaults, so positional
/// calls still compile.
/// </summary>
public sealed record OfflineOrderItemPayload(
    int LocalItemId,
    string Name,
    string Category,
    decimal Quantity,
    decimal Price,
    bool Taxable,
    bool QuantityLocked,
    string PricingMode = "",
    string PricingDetail = "",
    decimal? BaseQuarts = null,
    decimal? BasePrice = null,
    decimal? ExtraQuartPrice = null,
    int? StockItemId = null,
    string ProductReference = "",
    bool PersistEnteredPricing = false,
    string PricingBrand = "",
    string OilType = "",
    string Viscosity = "",
    string ReceiptLabel = "",
    int? OriginServerItemId = null,
    string ClientMutationId = "",
    bool PriceLocked = false,
    int? ParentOrderItemId = null)
{
    /// <summary>
    /// An extra-oil line by category, pricing mode, or either "Extra Oil" name prefix, the same
    /// test the metric oil package rules use for saved lines.
    /// </summary>
    public bool IsOfflineExtraOil =>
        string.Equals(Category, "oil_extra", StringComparison.OrdinalIgnoreCase)
        || string.Equals(PricingMode, "extra_quart", StringComparison.OrdinalIgnoreCase)
        || (Name ?? "").StartsWith("Extra Oil ·", StringComparison.OrdinalIgnoreCase)
        || (Name ?? "").StartsWith("Extra Oil -", StringComparison.OrdinalIgnoreCase);
}

/// <summary>
/// The customer an offline order was made for when that customer was also made offline; the
/// client key links the order to the customer's own queued creation.
/// </summary>
public sealed record OfflineCustomerPayload(string ClientKey);
