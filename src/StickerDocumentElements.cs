/*
 * Builds WPF elements for printable stickers. Fixed text goes at absolute page coordinates, while
 * copy lines are stacked into a Panel. AddFormattedStickerCopyLine reads a small tag language:
 * without layout tags the text becomes one wrapping TextBlock, and with them each line becomes a
 * spacer, a two-column grid, a centred line, a barcode or a left-aligned line. Inline [b] and
 * [size=] tags are handled by AddFormattedStickerInlines, which passes each plain segment to
 * AddFormattedStickerText to produce Runs and LineBreaks.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Printing;
using System.Text.RegularExpressions;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Media;
using System.Windows.Shapes;
using SWC = System.Windows.Controls;

namespace MelreVo;

/// <summary>
/// Shared printable-sticker layout helpers.  They use explicit
/// Fixed-Page coordinates and a Canvas Code 128 vector for encoded values.
/// </summary>
internal static class StickerDocumentElements
{
    /// <summary>
    /// A null template is passed on as an empty string; StickerTemplatePolicy.Resolve does the
    /// substitution.
    /// </summary>
    internal static string RenderStickerTemplate(string template, IReadOnlyDictionary<string, string> values) => StickerTemplatePolicy.Resolve(template ?? "", values);

    /// <summary>
    /// The label wraps inside the given width with ellipsis trimming, and its line height is the
    /// font size plus 2, so 10 gives 12.
    /// </summary>
    internal static void AddFixedStickerText(FixedPage page, string text, double left, double top, double width, double fontSize, FontWeight fontWeight, TextAlignment alignment = TextAlignment.Left)
    {
        System.Windows.Controls.TextBlock label = new System.Windows.Controls.TextBlock { Text = text, Width = width, FontFamily = new System.Windows.Media.FontFamily("Arial"), FontSize = fontSize, FontWeight = fontWeight, Foreground = System.Windows.Media.Brushes.Black, TextAlignment = alignment, TextWrapping = System.Windows.TextWrapping.Wrap, TextTrimming = System.Windows.TextTrimming.CharacterEllipsis, LineHeight = fontSize + 2 };
        FixedPage.SetLeft(label, left);
        FixedPage.SetTop(label, top);
        page.Children.Add(label);
    }

    internal static void AddStickerCopyLine(System.Windows.Controls.Panel parent, string text, double fontSize, System.Windows.FontWeight fontWeight, System.Windows.TextAlignment alignment, double bottomMargin)
    {
        // Width follows the parent panel's width so wrapping stops at its edge; the bottom margin
        // spaces it from the next line.
        parent.Children.Add(new System.Windows.Controls.TextBlock { Text = text, Width = parent?.Width ?? double.NaN, FontFamily = new System.Windows.Media.FontFamily("Arial"), FontSize = fontSize, FontWeight = fontWeight, Foreground = System.Windows.Media.Brushes.Black, TextAlignment = alignment, TextWrapping = System.Windows.TextWrapping.Wrap, TextTrimming = System.Windows.TextTrimming.CharacterEllipsis, LineHeight = fontSize + 2, Margin = new System.Windows.Thickness(0, 0, 0, bottomMargin) });
    }

    /// <summary>
    /// Adds a formatted sticker line.  A single run can be marked as
    /// heavier, for example "Do not [b]EVER[/b]...".
    /// The [b] tags are never shown on the sticker.
    /// </summary>
    internal static void AddFormattedStickerCopyLine(System.Windows.Controls.Panel parent, string text, double defaultSize, bool defaultBold, double bottomMargin)
    {
        // Text without layout tags stays a single TextBlock.
        if (!Regex.IsMatch(text ?? "", @"\[(?:columns|center|barcode)\]|\[space=", RegexOptions.IgnoreCase))
        {
            // In this path unbolded text is SemiBold, both for the block and for its runs, while
            // the per-line path below uses Normal; [b] and [size=] tags still apply.
            System.Windows.Controls.TextBlock block = new System.Windows.Controls.TextBlock
            {
                Width = parent?.Width ?? double.NaN,
                FontFamily = new System.Windows.Media.FontFamily("Arial"),
                FontSize = defaultSize,
                FontWeight = defaultBold ? System.Windows.FontWeights.Bold : System.Windows.FontWeights.SemiBold,
                Foreground = System.Windows.Media.Brushes.Black,
                TextAlignment = System.Windows.TextAlignment.Left,
                TextWrapping = System.Windows.TextWrapping.Wrap,
                LineStackingStrategy = System.Windows.LineStackingStrategy.BlockLineHeight,
                Margin = new System.Windows.Thickness(0, 0, 0, bottomMargin)
            };
            AddFormattedStickerInlines(block.Inlines, text, defaultSize, defaultBold);
            parent.Children.Add(block);
            return;
        }
        // Every line-break form becomes \n, so each line is checked on its own and a layout tag
        // matches only when it spans the whole line; "x [center]y[/center]" falls through to plain
        // left-aligned text with the tags shown.
        foreach (string rawLine in (text ?? "").Replace("\r\n", "\n", StringComparison.Ordinal).Replace('\r', '\n').Split('\n'))
        {
            Match space = Regex.Match(rawLine, @"^\[space=([0-9]+(?:\.[0-9]+)?)\]$", RegexOptions.IgnoreCase);
            if (space.Success && double.TryParse(space.Groups[1].Value, System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out double millimetres))
            {
                // The space value is clamped to 0 to 5 millimetres and then converted at 96 units
                // per 25.4 mm; for example [space=2.54] gives a 9.6-unit gap.
                parent.Children.Add(new System.Windows.Controls.Border { Height = Math.Clamp(millimetres, 0, 5) * 96 / 25.4 });
                continue;
            }
            // An empty line becomes a spacer of the default size plus 1, at least 4 units: size 7
            // gives 8, size 2 gives 4.
            if (rawLine.Length == 0)
            {
                parent.Children.Add(new System.Windows.Controls.Border { Height = Math.Max(4, defaultSize + 1) });
                continue;
            }
            // The split happens at the first "|" because the first group is lazy, so
            // "[columns]A|B|C[/columns]" gives "A" and "B|C"; each half is centred in an equal
            // star-width column.
            Match columns = Regex.Match(rawLine, @"^\[columns\](.*?)\|(.*?)\[/columns\]$", RegexOptions.IgnoreCase);
            if (columns.Success)
            {
                System.Windows.Controls.Grid grid = new System.Windows.Controls.Grid { Width = parent?.Width ?? double.NaN, Margin = new System.Windows.Thickness(0, 0, 0, bottomMargin) };
                grid.ColumnDefinitions.Add(new System.Windows.Controls.ColumnDefinition { Width = new System.Windows.GridLength(1, System.Windows.GridUnitType.Star) });
                grid.ColumnDefinitions.Add(new System.Windows.Controls.ColumnDefinition { Width = new System.Windows.GridLength(1, System.Windows.GridUnitType.Star) });
                System.Windows.Controls.TextBlock left = NewFormattedStickerTextBlock(columns.Groups[1].Value, defaultSize, defaultBold, System.Windows.TextAlignment.Center), right = NewFormattedStickerTextBlock(columns.Groups[2].Value, defaultSize, defaultBold, System.Windows.TextAlignment.Center);
                System.Windows.Controls.Grid.SetColumn(left, 0);
                System.Windows.Controls.Grid.SetColumn(right, 1);
                grid.Children.Add(left);
                grid.Children.Add(right);
                parent.Children.Add(grid);
                continue;
            }
            Match center = Regex.Match(rawLine, @"^\[center\](.*?)\[/center\]$", RegexOptions.IgnoreCase);
            if (center.Success)
            {
                System.Windows.Controls.TextBlock centered = NewFormattedStickerTextBlock(center.Groups[1].Value, defaultSize, defaultBold, System.Windows.TextAlignment.Center);
                centered.Margin = new System.Windows.Thickness(0, 0, 0, bottomMargin);
                parent.Children.Add(centered);
                continue;
            }
            // Barcode content gets no inline formatting, so any tag text inside it is encoded as
            // data.
            Match barcode = Regex.Match(rawLine, @"^\[barcode\](.*?)\[/barcode\]$", RegexOptions.IgnoreCase);
            if (barcode.Success)
            {
                AddCode128StickerBarcode(parent, barcode.Groups[1].Value, bottomMargin);
                continue;
            }
            // Any other line, including one with misplaced layout tags, becomes left-aligned text
            // with inline formatting.
            System.Windows.Controls.TextBlock block = NewFormattedStickerTextBlock(rawLine, defaultSize, defaultBold, System.Windows.TextAlignment.Left);
            block.Margin = new System.Windows.Thickness(0, 0, 0, bottomMargin);
            parent.Children.Add(block);
        }
    }

    internal static System.Windows.Controls.TextBlock NewFormattedStickerTextBlock(string text, double defaultSize, bool defaultBold, System.Windows.TextAlignment alignment)
    {
        // These lines neither wrap nor trim, and unbolded runs are Normal weight because
        // normalWhenUnbolded is passed as true.
        System.Windows.Controls.TextBlock block = new()
        {
            FontFamily = new System.Windows.Media.FontFamily("Arial"),
            FontSize = defaultSize,
            FontWeight = defaultBold ? System.Windows.FontWeights.Bold : System.Windows.FontWeights.Normal,
            Foreground = System.Windows.Media.Brushes.Black,
            TextAlignment = alignment,
            TextWrapping = System.Windows.TextWrapping.NoWrap,
            TextTrimming = System.Windows.TextTrimming.None,
            HorizontalAlignment = System.Windows.HorizontalAlignment.Stretch
        };
        AddFormattedStickerInlines(block.Inlines, text, defaultSize, defaultBold, normalWhenUnbolded: true);
        return block;
    }

    internal static void AddCode128StickerBarcode(System.Windows.Controls.Panel parent, string value, double bottomMargin)
    {
        // Each entry holds the alternating bar and space widths of one symbol, indexed by symbol
        // value; the split drops the whitespace between entries.
        string[] patterns = (@"212222 222122 222221 121223 121322 131222 122213 122312 132212 221213
221312 231212 112232 122132 122231 113222 123122 123221 223211 221132
221231 213212 223112 312131 311222 321122 321221 312212 322112 322211
212123 212321 232121 111323 131123 131321 112313 132113 132311 211313
231113 231311 112133 112331 132131 113123 113321 133121 313121 211331
231131 213113 213311 213131 311123 311321 331121 312113 312311 332111
314111 221411 431111 111224 111422 121124 121421 141122 141221 112214
112412 122114 122411 142112 142211 241211 221114 413111 241112 134111
111242 121142 121241 114212 124112 124211 411212 421112 421211 212141
214121 412121 111143 111341 131141 114113 114311 411113 411311 113141
114131 311141 411131 211412 211214 211232 2331112").Split((char[])null!, StringSplitOptions.RemoveEmptyEntries);
        // Only characters from space to tilde are kept, at most 48, so "AB\tC" becomes "ABC";
        // nothing is drawn when none remain.
        string text = new string((value ?? "").Where(character => character >= ' ' && character <= '~').Take(48).ToArray());
        if (text.Length == 0) return;
        // Each kept character becomes its code minus 32, after a leading 104; the checksum adds
        // 104 and each value times its position. For "A": [104, 33], checksum 104 + 33 = 137, 137
        // % 103 = 34, then 106 ends it as [104, 33, 34, 106].
        List<int> symbols = new() { 104 };
        symbols.AddRange(text.Select(character => character - 32));
        int checksum = 104; for (int position = 1; position < symbols.Count; position++) checksum += symbols[position] * position;
        symbols.Add(checksum % 103); symbols.Add(106);
        // The extra 20 modules are the 10 empty ones left before the first bar and after the last,
        // matching x starting at 10 * scale.
        int moduleCount = 20 + symbols.Sum(symbol => patterns[symbol].Sum(width => width - '0'));
        double availableWidth = parent is { } ? parent.Width : 140;
        if (double.IsNaN(availableWidth)) availableWidth = 140;
        // Scale spreads the modules across the available width, which is 140 when the parent gives
        // NaN, but is never below 0.35, so a long value can be wider than its panel; 200 modules
        // on 140 gives 0.7.
        double scale = Math.Max(0.35, availableWidth / moduleCount), barcodeWidth = moduleCount * scale;
        System.Windows.Controls.Canvas barcode = new() { Width = barcodeWidth, Height = 27, HorizontalAlignment = System.Windows.HorizontalAlignment.Center, Margin = new System.Windows.Thickness(0, 1, 0, bottomMargin), SnapsToDevicePixels = true };
        double x = 10 * scale;
        foreach (int symbol in symbols)
        {
            bool isBar = true;
            // In each pattern the first width is a bar and the rest alternate, so only bars become
            // 27-unit black rectangles, and spaces just advance x.
            foreach (char digit in patterns[symbol])
            {
                double width = (digit - '0') * scale;
                if (isBar) { System.Windows.Shapes.Rectangle bar = new() { Width = width, Height = 27, Fill = System.Windows.Media.Brushes.Black, SnapsToDevicePixels = true }; System.Windows.Controls.Canvas.SetLeft(bar, x); System.Windows.Controls.Canvas.SetTop(bar, 0); barcode.Children.Add(bar); }
                x += width; isBar = !isBar;
            }
        }
        parent.Children.Add(barcode);
    }

    internal static void AddFormattedStickerInlines(System.Windows.Documents.InlineCollection inlines, string text, double defaultSize, bool defaultBold, bool normalWhenUnbolded = false)
    {
        if (text == null) text = "";
        bool bold = defaultBold;
        double size = defaultSize;
        // [b] saves the current weight and turns bold on, [size=] saves the current size and sets
        // a new one clamped to 5 to 24, and each closing tag restores the saved value, or the
        // default when nothing was saved; "[size=30]X[/size]Y" draws X at 24 and Y at the default.
        Stack<bool> boldStack = new();
        Stack<double> sizeStack = new();
        int position = 0;
        foreach (Match match in Regex.Matches(text, @"\[b\]|\[/b\]|\[size=([0-9]+(?:\.[0-9]+)?)\]|\[/size\]", RegexOptions.IgnoreCase))
        {
            // Text before each tag is emitted with the state in force before that tag, and the
            // remainder after the last tag; tag characters never appear.
            if (match.Index > position) AddFormattedStickerText(inlines, text.Substring(position, match.Index - position), size, bold, normalWhenUnbolded);
            string marker = match.Value.ToLowerInvariant();
            if (marker == "[b]") { boldStack.Push(bold); bold = true; }
            else if (marker == "[/b]") { bold = boldStack.Count > 0 ? boldStack.Pop() : defaultBold; }
            else if (marker == "[/size]") { size = sizeStack.Count > 0 ? sizeStack.Pop() : defaultSize; }
            else if (double.TryParse(match.Groups[1].Value, System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out double point)) { sizeStack.Push(size); size = Math.Clamp(point, 5, 24); }
            position = match.Index + match.Length;
        }
        if (position < text.Length) AddFormattedStickerText(inlines, text.Substring(position), size, bold, normalWhenUnbolded);
    }

    internal static void AddFormattedStickerText(System.Windows.Documents.InlineCollection inlines, string text, double size, bool bold, bool normalWhenUnbolded)
    {
        // Breaks inside a segment become LineBreaks between pieces; empty pieces add no Run but
        // keep their break, so "a\n\nb" gives a, break, break, b.
        string[] lines = text.Replace("\r\n", "\n", StringComparison.Ordinal).Replace('\r', '\n').Split('\n');
        for (int index = 0; index < lines.Length; index++)
        {
            if (index > 0) inlines.Add(new System.Windows.Documents.LineBreak());
            if (lines[index].Length == 0) continue;
            // Unbolded runs are Normal when normalWhenUnbolded is set and SemiBold otherwise.
            inlines.Add(new System.Windows.Documents.Run(lines[index]) { FontSize = size, FontWeight = bold ? System.Windows.FontWeights.Bold : normalWhenUnbolded ? System.Windows.FontWeights.Normal : System.Windows.FontWeights.SemiBold });
        }
    }

    internal static string ShortStickerValue(string value, int maxLength)
    {
        // Runs of spaces, tabs and line breaks collapse to single spaces first; longer text keeps
        // maxLength − 1 characters plus "...", so ("Full synthetic oil", 10) gives "Full synt..."
        // at 12 characters.
        string text = string.Join(" ", (value ?? "").Split([' ', '\r', '\n', '\t'], StringSplitOptions.RemoveEmptyEntries));
        return text.Length <= maxLength ? text : text.Substring(0, Math.Max(0, maxLength - 1)) + "...";
    }
}
