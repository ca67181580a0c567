namespace MelreVo;

/// <summary>The enabled state of the dealer plate method.</summary>
public static class DealerPlateCapability
{
    public const bool IsAvailable = true;

    /// <summary>
    /// Returns the request unchanged; callers route every dealer flag through here.
    /// </summary>
    public static bool NormalizeRequested(bool requested) => requested;
}
