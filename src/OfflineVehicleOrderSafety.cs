/*
 * Returns the order id only when it is negative; null, zero or positive ids throw
 * InvalidOperationException.
 */
namespace MelreVo;

public static class OfflineVehicleOrderSafety
{
    public static int RequireLocalOrder(int? orderId) =>
        orderId is < 0
            ? orderId.Value
            : throw new InvalidOperationException(
                "The selected vehicle could not be safely saved to this order. " +
                "The original order was kept.");
}
