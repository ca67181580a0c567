namespace MelreVo;

/// <summary>
/// The workstation account saved for one back-office address, used for automatic sign-in.
/// </summary>
public sealed record SavedLoginCredentials(string Username, string Password);
