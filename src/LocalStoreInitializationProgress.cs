namespace MelreVo;

/// <summary>
/// One step of opening the local store, shown on the startup window as its title, detail line and
/// progress percent.
/// </summary>
public sealed record LocalStoreInitializationProgress(string Title, string Detail, int Percent);
