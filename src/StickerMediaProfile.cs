namespace MelreVo;

/// <summary>
/// The label stock and alignment a sticker prints on, all in inches. PitchInches is the feed
/// length of one label, its height plus the gap. Content margins are inside the label; offsets
/// shift the content for this workstation's feed.
/// </summary>
public sealed record StickerMediaProfile
{
    public double WidthInches { get; init; }
    public double LabelHeightInches { get; init; }
    public double GapInches { get; init; }
    public double PitchInches { get; init; }
    public double ContentTopInches { get; init; }
    public double ContentRightInches { get; init; }
    public double ContentBottomInches { get; init; }
    public double ContentLeftInches { get; init; }
    public double OffsetXInches { get; init; }
    public double OffsetYInches { get; init; }
    public bool Preprinted { get; init; }
    public bool UpsideDown { get; init; }
}

/// <summary>
/// The last sticker printed for an order: the fingerprint of what it showed, when, the interval
/// printed and which path printed it ("manual" or "automatic_…").
/// </summary>
public sealed record StickerPrintState(
    string Fingerprint,
    DateTimeOffset PrintedUtc,
    int Miles,
    int Months,
    string Source);

/// <summary>
/// Staff's answer when a sticker would print again or a print failed.
/// </summary>
public enum StickerPrintDecision
{
    Skip,
    Print
}
