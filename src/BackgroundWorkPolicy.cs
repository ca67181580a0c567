namespace MelreVo;

/// <summary>
/// How often this workstation's background timers run. Each machine adds its own offset of up to
/// 15 seconds, taken from a stable hash of its name, so the workstations of a store do not all
/// call the server at the same moment.
/// </summary>
public static class BackgroundWorkPolicy
{
    public static TimeSpan UpdateCheckInterval { get; } = TimeSpan.FromMinutes(30);

    public static TimeSpan BroadcastInterval(string machineName) =>
        TimeSpan.FromSeconds(60) + MachineOffset(machineName);

    /// <summary>
    /// Online the sync runs every 90 seconds. While the connection is degraded it retries after 30
    /// seconds, and offline after 45, so a recovery is noticed soon without hammering a server that
    /// is down.
    /// </summary>
    public static TimeSpan RecoveryInterval(NativeConnectionState state, string machineName) =>
        state switch
        {
            NativeConnectionState.Degraded => TimeSpan.FromSeconds(30),
            NativeConnectionState.Offline => TimeSpan.FromSeconds(45),
            _ => TimeSpan.FromSeconds(90)
        } + MachineOffset(machineName);

    /// <summary>
    /// FNV-1a over the upper-cased name, which, unlike string.GetHashCode, is the same in every run.
    /// </summary>
    private static TimeSpan MachineOffset(string? machineName)
    {
        var hash = 2166136261u;
        foreach (var character in (machineName ?? "").Trim().ToUpperInvariant())
        {
            hash = (hash ^ character) * 16777619u;
        }

        return TimeSpan.FromMilliseconds(hash % 15000u);
    }
}
