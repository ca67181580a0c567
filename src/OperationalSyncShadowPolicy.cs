/*
 * Decides whether the incremental sync shadow mode is on by reading an environment variable fresh
 * on every access, with no caching.
 */
namespace MelreVo;

public static class OperationalSyncShadowPolicy
{
    public const string EnvironmentVariable = "PITPRO_INCREMENTAL_SYNC_SHADOW";

    public static bool IsEnabled
    {
        get
        {
            var value = Environment.GetEnvironmentVariable(EnvironmentVariable)?.Trim();
            // Only 1, true or yes turn it on, in any case and after trimming; an unset variable,
            // empty text or anything else counts as off.
            return string.Equals(value, "1", StringComparison.OrdinalIgnoreCase)
                || string.Equals(value, "true", StringComparison.OrdinalIgnoreCase)
                || string.Equals(value, "yes", StringComparison.OrdinalIgnoreCase);
        }
    }
}
