/*
 * Static, stateless rules for the order screen: how long an open order has been running, and
 * yes/no decisions for offline-status blinking, automatic receipt and sticker printing, and
 * quick-sale resets.
 */
namespace MelreVo;

public static class OrderRuntimePolicy
{
    public static TimeSpan OfflineStatusBlinkInterval { get; } = TimeSpan.FromMilliseconds(1600);

    public static string FormatOpenOrderElapsed(DateTimeOffset openedAt, DateTimeOffset now)
    {
        var elapsed = now.ToUniversalTime() - openedAt.ToUniversalTime();
        // A future openedAt would give negative parts, so it is clamped to show 00:00:00.
        if (elapsed < TimeSpan.Zero)
            elapsed = TimeSpan.Zero;

        var timerText = $"{elapsed.Hours:00}:{elapsed.Minutes:00}:{elapsed.Seconds:00}";
        // For example, 1 day 2 h 3 min 4 s gives "1d 02:03:04", and 2 h 3 min 4 s gives
        // "02:03:04".
        return elapsed.Days > 0
            ? $"{elapsed.Days}d {timerText}"
            : timerText;
    }

    public static bool ShouldBlinkOfflineStatus(bool isAuthenticated, bool isOffline)
        => isAuthenticated && isOffline;

    public static bool ShouldAutoPrintReceipt(bool storePreferenceEnabled, bool orderPaid)
        => storePreferenceEnabled && orderPaid;

    public static bool ShouldAutoPrintSticker(bool storePreferenceEnabled, bool orderPaid, bool hasOilService)
        => storePreferenceEnabled && orderPaid && hasOilService;

    public static bool ShouldResetForFreshQuickSale(string currentScreen)
        => !string.Equals(currentScreen, "quick-quarts", StringComparison.OrdinalIgnoreCase);
}
