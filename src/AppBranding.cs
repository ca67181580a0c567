namespace MelreVo;

/// <summary>
/// The program name used in messages about the server and the session.
/// </summary>
public static class AppBranding
{
    public const string ShopName = BusinessDisplayTitleCache.DefaultTitle;
}
