/*
 * Immutable result of a price prompt: quantity, unit price, taxable flag and pricing mode and
 * detail; unset optional fields default to null, active, zero stock and price locked.
 */
using System.Windows;
using System.Windows.Controls;

namespace MelreVo;

internal sealed record PricePromptResult(
    decimal Quantity,
    decimal UnitPrice,
    bool Taxable,
    string PricingMode,
    string PricingDetail,
    decimal? BaseQuarts = null,
    decimal? BasePrice = null,
    decimal? ExtraQuartPrice = null,
    bool Active = true,
    decimal StockQuantity = 0,
    bool PriceLocked = true);
