namespace MelreVo;

/// <summary>
/// Record equality compares both Action and ProfileKey, so duplicate refresh targets are equal.
/// </summary>
public sealed record CachedResponseRefreshTarget(string Action, string ProfileKey);
