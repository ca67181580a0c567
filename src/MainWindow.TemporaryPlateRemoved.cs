/*
 * Dealer plate support is always available; requests pass through unchanged.
 */
namespace MelreVo;

public static class DealerPlateCapability
{
    public const bool IsAvailable = true;

    public static bool NormalizeRequested(bool requested) => requested;
}
