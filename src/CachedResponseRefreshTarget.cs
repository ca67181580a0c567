namespace MelreVo;

/// <summary>
/// Record equality compares both Action and ProfileKey, so duplicate refresh targets are equal.
/// </summary>
public sealed record CachedResponseRefreshTarget(string Action, string ProfileKey)
{
    /// <summary>
    /// A target to fetch again: the request method, the action and the offline token of the
    /// profile it was cached under ("" for none).
    /// </summary>
    public CachedResponseRefreshTarget(string method, string action, string identityToken)
        : this(action, "")
    {
        Method = method;
        IdentityToken = identityToken;
    }

    public string Method { get; init; } = "";

    public string IdentityToken { get; init; } = "";
}
