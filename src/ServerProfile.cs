namespace MelreVo;

/// <summary>
/// The server a local store call acts for. It is only passed along; no caller reads a member of it
/// yet.
/// </summary>
public sealed record ServerProfile;
