/*
 * Pairs an order with its visible tax and total; pending action and payload default to empty
 * strings.
 */
namespace MelreVo;

public sealed record VisibleOrderMirror(
    OfflineOrderShadowRequest Order,
    decimal VisibleTax,
    decimal VisibleTotal,
    string PendingAction = "",
    string PendingPayloadJson = "");
