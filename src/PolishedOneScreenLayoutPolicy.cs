/*
 * Turns on the polished one-screen layout only when the workstation setting is true and the legacy
 * environment variable does not opt out.
 */
namespace MelreVo;

public static class PolishedOneScreenLayoutPolicy
{
    public const string LegacyLayoutEnvironmentVariable = "SYVIDEX_LEGACY_ONE_SCREEN_LAYOUT";

    public static bool IsEnabled(bool workstationSetting) => Resolve(workstationSetting, Environment.GetEnvironmentVariable(LegacyLayoutEnvironmentVariable));

    public static bool Resolve(bool workstationSetting, string? legacyLayoutValue)
    {
        var value = (legacyLayoutValue ?? "").Trim();
        // After trimming, only 1, true, yes or on in any case opt out; null, empty or any other
        // text, such as 0, leaves the workstation setting in force.
        var legacy = value.Equals("1", StringComparison.OrdinalIgnoreCase)
            || value.Equals("true", StringComparison.OrdinalIgnoreCase)
            || value.Equals("yes", StringComparison.OrdinalIgnoreCase)
            || value.Equals("on", StringComparison.OrdinalIgnoreCase);
        return workstationSetting && !legacy;
    }
}
