/*
 * Permits server lookups of an order only for positive ids.
 */
namespace MelreVo;

public static class OrderIdentityLookupPolicy
{
    public static bool CanQueryServer(int orderId) => orderId > 0;
}
