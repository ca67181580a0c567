namespace MelreVo;

/// <summary>
/// Every member defaults, so a plain instance describes a business with no logo and no display
/// title of its own.
/// </summary>
public sealed record BusinessBrandingState(int BusinessId = 0, bool HasLogo = false, long Revision = 0, string LogoUrl = "", string Sha256 = "", int Width = 0, int Height = 0, string DisplayTitle = "");
