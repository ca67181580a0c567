/*
 * Decides whether a role may configure the screen: only "admin" or "owner", ignoring surrounding
 * whitespace and case; null gives false.
 */
namespace MelreVo;

public static class ModernOneScreenAccessPolicy
{
    public static bool CanConfigure(string? role)
    {
        var normalized = role?.Trim();
        return string.Equals(normalized, "admin", StringComparison.OrdinalIgnoreCase)
               || string.Equals(normalized, "owner", StringComparison.OrdinalIgnoreCase);
    }
}
