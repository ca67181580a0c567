/*
 * Immutable records that carry service charge input and the outcomes of price book edits: charge
 * saves, product and category removal, setup visibility and category reordering.
 */
namespace MelreVo;
public sealed record PriceBookServiceChargeUpdate(string Category, decimal UnitPrice, bool Taxable);
public sealed record PriceBookServiceChargeSaveResult(int UpdatedCount, string Message);
public sealed record PriceBookProductMutationResult(string ProductId, bool Deleted, bool Archived, int HistoricalOrderCount, string Message);
/// <summary>
/// Message defaults to empty here and in the two records below, so callers may omit it; the records
/// above require it.
/// </summary>
public sealed record PriceBookCategoryMutationResult(string Category, bool Deleted, bool Enabled, int HistoricalOrderCount, string Message = "");
public sealed record PriceBookSetupVisibilityResult(string Category, bool Hidden, string Message = "");

public sealed record PriceBookCategoryOrderResult(string Category, string Direction, bool Changed, string Message = "");
