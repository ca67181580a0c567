/*
 * Immutable record carrying subscription status, bounce and lock details, and messages for
 * display.
 */
namespace MelreVo;

public sealed record SubscriptionStateResult(
    bool Ok,
    string Status,
    bool IsBounced,
    bool IsLocked,
    int DaysInBounced,
    int MaxBounceDays,
    int? DaysRemaining,
    string LockAt,
    string BannerMessage,
    string Message);
