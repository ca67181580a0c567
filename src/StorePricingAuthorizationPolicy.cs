/*
 * Only the role "admin", in any case and trimmed, may manage pricing.
 */
using System;

namespace MelreVo;

public static class StorePricingAuthorizationPolicy
{
    public static bool CanManage(string? role)
    {
        return string.Equals(role?.Trim(), "admin", StringComparison.OrdinalIgnoreCase);
    }
}
