
/*
 * Declares two sealed positional records with value equality that carry order results.
 */
namespace MelreVo;

/// <summary>
/// Maps string keys to server item ids alongside the matching local and server order ids.
/// </summary>
public sealed record OnlineShadowHandoff(int LocalOrderId, int ServerOrderId, DateTimeOffset LocalUpdatedUtc, OrderTotalsResult Totals, IReadOnlyDictionary<string, int> ServerItemIds);
/// <summary>
/// Only OrderId, OrderNumber and Total are required; the rest default to null, empty strings or
/// false.
/// </summary>
public sealed record OrderCreateResult(int OrderId, string OrderNumber, decimal Total, int? ItemId = null, string Message = "", string OpenedAt = "", decimal? ItemLineTotal = null, string InvoiceNumber = "", bool DiscountReset = false, InvoiceLine? Item = null, bool LocalKeyAccepted = false, bool ResumedExisting = false);
