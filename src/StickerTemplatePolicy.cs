using System.Text.RegularExpressions;

namespace MelreVo;

public static partial class StickerTemplatePolicy
{
    /// <summary>
    /// Half a unit of slack absorbs rounding in measured text, so an exact fit is not overflow.
    /// </summary>
    private const double Slack = 0.5;

    /// <summary>
    /// Fills each {{token}} (spaces inside the braces ignored) with its value from values; a token
    /// with no value prints nothing. Line breaks become "\n"; layout tags such as [b] are left for
    /// the renderer, and a value is kept on one line.
    /// </summary>
    public static string Resolve(string template, IReadOnlyDictionary<string, string> values) =>
        TokenPattern().Replace(
            (template ?? "").Replace("\r\n", "\n", StringComparison.Ordinal).Replace('\r', '\n'),
            match => values.TryGetValue(match.Groups["name"].Value, out var value)
                ? (value ?? "").Replace("\r\n", " ", StringComparison.Ordinal).Replace('\r', ' ').Replace('\n', ' ')
                : "");

    /// <summary>
    /// The measured content fits the label's content area in both directions.
    /// </summary>
    public static bool Fits(double contentWidth, double contentHeight, double availableWidth, double availableHeight) =>
        contentWidth <= availableWidth + Slack && contentHeight <= availableHeight + Slack;

    [GeneratedRegex(@"\{\{\s*(?<name>[A-Za-z0-9_]+)\s*\}\}", RegexOptions.CultureInvariant)]
    private static partial Regex TokenPattern();
}
