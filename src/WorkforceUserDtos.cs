/*
 * Immutable records carry a workforce user's details with derived display labels for PIN and
 * account state, plus the outcome of a user change.
 */
namespace MelreVo;

public sealed record WorkforceUserSummary(
    int UserId,
    string Name,
    string Username,
    string Role,
    int LocationId,
    string LocationName,
    bool PinConfigured,
    bool MustChangePin,
    bool IsActive,
    bool IsMainOwner,
    string ClockStatus,
    bool CanManage = false)
{
    public string PinDisplay => PinConfigured ? "••••" : "Not set";
    /// <summary>
    /// A required change outranks configuration, so a set PIN flagged for change shows "Change
    /// required".
    /// </summary>
    public string PinState => MustChangePin ? "Change required" : PinConfigured ? "Ready" : "Not configured";
    public string AccountStatus => IsActive ? "Active" : "Disabled";
    /// <summary>
    /// Offers the opposite of the current state.
    /// </summary>
    public string StatusActionText => IsActive ? "Disable" : "Enable";
}

public sealed record WorkforceMutationResult(bool Ok, string Message, int UserId = 0);
