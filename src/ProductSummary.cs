namespace MelreVo;

/// <summary>
/// One catalog product, service or price-book entry. The positional part is what every product
/// card shows; the rest arrives from the catalog or is set with an initializer. Products are
/// taxable unless the catalog says otherwise; the other flags default to false, strings to "" and
/// the oil package prices to null; a stock item id of 0 means none.
/// </summary>
public sealed record ProductSummary(
    string Id,
    string Name,
    string Detail,
    string Meta,
    decimal Price,
    bool InStock,
    bool FitmentVerified)
{
    public string Category { get; init; } = "";
    public string Brand { get; init; } = "";
    public string PartNumber { get; init; } = "";
    public string Viscosity { get; init; } = "";
    public string OilType { get; init; } = "";
    public string OilSupplyType { get; init; } = "";
    public string Position { get; init; } = "";
    public string Length { get; init; } = "";
    public bool PrimaryBrand { get; init; }
    public int StockItemId { get; init; }
    public decimal StockQuantity { get; init; }
    public string ReceiptLabel { get; init; } = "";
    public bool Taxable { get; init; } = true;
    public bool PriceConfigured { get; init; }
    public bool PriceLocked { get; init; }
    public string PricingMode { get; init; } = "";
    public string PricingDetail { get; init; } = "";
    public decimal? BaseQuarts { get; init; }
    public decimal? BasePrice { get; init; }
    public decimal? ExtraQuartPrice { get; init; }
    public string CustomServiceCategoryId { get; init; } = "";
    public string CustomServiceParentId { get; init; } = "";
    public string CustomServiceNodeType { get; init; } = "";
    public bool PromptForCustomName { get; init; }
    public string Icon { get; init; } = "";
    public string PriceBookIconKey { get; init; } = "";
    public bool PriceBookManualEntry { get; init; }
    public bool PriceBookCanDelete { get; init; }
}
