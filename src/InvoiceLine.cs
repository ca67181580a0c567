namespace MelreVo;

/// <summary>
/// One line of the visible invoice. A class, not a record, because the screens edit a line in place
/// and find it again by reference in the invoice list. Lines are taxable unless set otherwise;
/// ServerItemId stays null until the server has saved the line.
/// </summary>
public sealed class InvoiceLine
{
    public string Key { get; init; } = Guid.NewGuid().ToString("N");
    public int? ServerItemId { get; set; }
    public int? StockItemId { get; set; }
    public string ProductReference { get; set; } = "";
    public bool PersistEnteredPricing { get; init; }
    public string PricingBrand { get; init; } = "";
    public string OilType { get; init; } = "";
    public string Viscosity { get; init; } = "";
    public string Category { get; init; } = "";
    public string Name { get; init; } = "";
    public string ReceiptLabel { get; set; } = "";
    public bool ManualInvoiceEditPending { get; set; }
    public decimal Quantity { get; init; }
    public decimal UnitPrice { get; set; }
    public bool Taxable { get; set; } = true;
    public bool QuantityLocked { get; init; }
    public bool PriceLocked { get; init; }
    public string PricingMode { get; set; } = "";
    public string PricingDetail { get; set; } = "";
    public decimal? BaseQuarts { get; init; }
    public decimal? BasePrice { get; init; }
    public decimal? ExtraQuartPrice { get; init; }
    public decimal RefundedAmount { get; init; }
    public decimal RefundedTaxAmount { get; init; }

    /// <summary>
    /// The total the server saved for this line; null while the line has no saved total or was
    /// edited since.
    /// </summary>
    public decimal? PersistedLineTotal { get; set; }

    /// <summary>
    /// The saved total when there is one; otherwise quantity times unit price rounded to cents
    /// (decimal.Round's default midpoint-to-even rule, as a manual edit persists it).
    /// </summary>
    public decimal LineTotal => PersistedLineTotal ?? decimal.Round(Quantity * UnitPrice, 2);

    public string DisplayName => Name;

    public bool IsShopServiceFee => InvoiceLinePolicy.IsShopServiceFeeLine(this);

    /// <summary>
    /// The receipt label when one is set, otherwise the line name.
    /// </summary>
    public string ReceiptDisplayName => string.IsNullOrWhiteSpace(ReceiptLabel) ? Name : ReceiptLabel.Trim();

    /// <summary>
    /// The pricing detail printed under the line; empty for the shop service fee, which prints only
    /// its total.
    /// </summary>
    public string ReceiptPricingDetail => IsShopServiceFee ? "" : (PricingDetail ?? "").Trim();
}
