/*
 * Carries one order line as an immutable positional record: identifiers, name and category,
 * quantity and price, tax and lock flags, pricing inputs, stock link and label text.
 */
using System.Security.Cryptography;

namespace MelreVo;

/// <summary>
/// Being a record, two lines are equal only when every one of these positional values matches.
/// </summary>
public sealed record OfflineOrderShadowLine(
    string? ClientMutationId,
    int? OriginServerItemId,
    string? Name,
    string? Category,
    decimal Quantity,
    decimal Price,
    bool Taxable,
    bool QuantityLocked,
    bool PriceLocked,
    string? PricingMode,
    string? PricingDetail,
    decimal? BaseQuarts,
    decimal? BasePrice,
    decimal? ExtraQuartPrice,
    int? StockItemId,
    string? ProductReference,
    bool PersistEnteredPricing,
    string? PricingBrand,
    string? OilType,
    string? Viscosity,
    string? ReceiptLabel);
