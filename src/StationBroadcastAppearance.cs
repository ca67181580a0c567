/*
 * Maps a free-text theme name to one of four fixed colour sets and builds the close-button caption
 * for station broadcasts. Each set holds frozen brushes for the WPF overlay, plus the border and
 * action colour strings that are written into the broadcast HTML stylesheet.
 */
using System.Text.RegularExpressions;
using System.Windows;
using System.Windows.Media;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.Wpf;

namespace MelreVo;

/// <summary>Centrally maps owner/manager-supplied colour names to conservative alert chrome.</summary>
public sealed class StationBroadcastAppearance
{
    private static readonly StationBroadcastAppearance Blue = new("#0B1F43", "#38BDF8", "#67E8F9", "#0E7490");
    private static readonly StationBroadcastAppearance Red = new("#7F1D1D", "#F87171", "#FECACA", "#B91C1C");
    private static readonly StationBroadcastAppearance Green = new("#064E3B", "#34D399", "#A7F3D0", "#047857");
    private static readonly StationBroadcastAppearance Amber = new("#78350F", "#FBBF24", "#FDE68A", "#92400E");

    private StationBroadcastAppearance(string header, string border, string eyebrow, string action)
    {
        Header = CreateBrush(header);
        Border = CreateBrush(border);
        Eyebrow = CreateBrush(eyebrow);
        Action = CreateBrush(action);
        BorderColor = border;
        ActionColor = action;
    }

    public Brush Header { get; }
    public Brush Border { get; }
    public Brush Eyebrow { get; }
    public Brush Action { get; }
    public string BorderColor { get; }
    public string ActionColor { get; }

    /// <summary>
    /// Matching ignores case and surrounding spaces, so " RED " gives Red; null, empty or any
    /// unknown name falls back to Blue.
    /// </summary>
    public static StationBroadcastAppearance Resolve(string? theme) => theme?.Trim().ToLowerInvariant() switch
    {
        "red" => Red,
        "green" => Green,
        "amber" => Amber,
        _ => Blue
    };

    public static string CloseCaption(string? label)
    {
        // Runs of control characters and whitespace become a single space before trimming, so "
        // Got\n\nit " becomes "Got it"; at most 36 runes are kept, so a surrogate pair is never
        // split.
        var text = Regex.Replace(label ?? "", @"[\p{Cc}\s]+", " ").Trim();
        return text.Length == 0 ? "Close message" : string.Concat(text.EnumerateRunes().Take(36));
    }

    private static Brush CreateBrush(string color)
    {
        var brush = new SolidColorBrush((Color)ColorConverter.ConvertFromString(color));
        // Freezing makes the shared static brushes read-only, which lets every overlay reuse the
        // same instances.
        brush.Freeze();
        return brush;
    }
}
