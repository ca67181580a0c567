/*
 * Pairs a pending manual invoice update's command type with its JSON payload.
 */
namespace MelreVo;

public sealed record PendingManualInvoiceUpdate(string CommandType, string PayloadJson);
