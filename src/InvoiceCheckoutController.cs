namespace MelreVo;

/// <summary>
/// One invoice line as it is sent to the server when an order is closed.
/// </summary>
public sealed record InvoiceCloseItemSnapshot(
    int ItemId,
    decimal Quantity,
    decimal Price,
    bool Taxable,
    string PricingMode,
    string PricingDetail,
    decimal? BaseQuarts,
    decimal? BasePrice,
    decimal? ExtraQuartPrice,
    string PricingBrand,
    string OilType,
    string Viscosity,
    bool ManualInvoiceEdit,
    string ClientMutationId = "",
    string Name = "",
    string Category = "",
    int? StockItemId = null,
    string ProductReference = "",
    string ReceiptLabel = "",
    bool PriceLocked = false,
    bool PersistEnteredPricing = false);

/// <summary>
/// Local mutation outbox state for a manual invoice update.
/// </summary>
public sealed record PendingManualInvoiceUpdate(string CommandType, string PayloadJson);
