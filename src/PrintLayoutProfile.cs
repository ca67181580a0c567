using System.Windows;
using System.Windows.Documents;
using System.Windows.Media;

namespace MelreVo;

/// <summary>
/// Paper formats of the receipt and invoice printers, their page sizes in WPF units (1/96 inch),
/// the sticker media limits and the shared full-page document frame.
/// </summary>
public static class PrintLayoutProfile
{
    public const string Automatic = "Automatic";
    public const string Thermal80 = "Thermal 80 mm";
    public const string Thermal58 = "Thermal 58 mm";
    public const string A4 = "A4";
    public const string UsLetter = "US Letter";

    private const double DipsPerInch = 96d;
    private const double MillimetresPerInch = 25.4d;

    /// <summary>
    /// A receipt roll has no fixed length; the page height only bounds one printed page.
    /// </summary>
    private const double ThermalPageHeightDips = 11d * DipsPerInch;

    public static IReadOnlyList<string> PaperFormats { get; } = [Automatic, Thermal80, Thermal58, A4, UsLetter];

    /// <summary>
    /// Maps any spelling to one of PaperFormats: "a4" or "ISOA4" give A4, "letter" or
    /// "NorthAmericaLetter" give US Letter, a 58 mm roll gives Thermal 58 mm and any other roll,
    /// receipt or thermal name gives Thermal 80 mm. Blank and unknown values are Automatic.
    /// </summary>
    public static string NormalizePaperFormat(string? value)
    {
        var text = new string((value ?? "").Where(char.IsLetterOrDigit).ToArray()).ToUpperInvariant();
        if (text.Length == 0 || text is "AUTO" or "AUTOMATIC")
        {
            return Automatic;
        }

        if (text.Contains("A4", StringComparison.Ordinal))
        {
            return A4;
        }

        if (text.Contains("LETTER", StringComparison.Ordinal))
        {
            return UsLetter;
        }

        if (text.Contains("58", StringComparison.Ordinal) && (text.Contains("MM", StringComparison.Ordinal) || text.Contains("THERMAL", StringComparison.Ordinal) || text.Contains("ROLL", StringComparison.Ordinal)))
        {
            return Thermal58;
        }

        return text.Contains("THERMAL", StringComparison.Ordinal)
            || text.Contains("ROLL", StringComparison.Ordinal)
            || text.Contains("RECEIPT", StringComparison.Ordinal)
            || text.Contains("80MM", StringComparison.Ordinal)
                ? Thermal80
                : Automatic;
    }

    public static bool IsThermal(string? paperFormat) =>
        NormalizePaperFormat(paperFormat) is Thermal80 or Thermal58;

    /// <summary>
    /// A4 is 210 by 297 mm and US Letter 8.5 by 11 in. A roll is as wide as its paper; Automatic
    /// and unknown formats are laid out as the 80 mm roll, the receipt printers' usual paper.
    /// </summary>
    public static (double Width, double Height) PageSizeDips(string? paperFormat) =>
        NormalizePaperFormat(paperFormat) switch
        {
            A4 => (Dips(210), Dips(297)),
            UsLetter => (8.5 * DipsPerInch, 11 * DipsPerInch),
            Thermal58 => (Dips(58), ThermalPageHeightDips),
            _ => (Dips(80), ThermalPageHeightDips)
        };

    /// <summary>
    /// Reads the media the Windows queue reports. The media name decides first, then the page
    /// width (a page narrower than 4 in is a roll, up to 65 mm a 58 mm one), then a queue name
    /// that names a receipt or thermal printer. With nothing known the page is US Letter.
    /// </summary>
    public static string DetectPaperFormat(string? mediaName, double? widthDips, double? heightDips, string? queueName)
    {
        var fromMedia = NormalizePaperFormat(mediaName);
        if (fromMedia != Automatic)
        {
            return fromMedia;
        }

        if (widthDips is double width && width > 0)
        {
            if (width < 4 * DipsPerInch)
            {
                return width <= Dips(65) ? Thermal58 : Thermal80;
            }

            // A4 is 793.7 wide and 1122.5 high; Letter is 816 by 1056.
            if (Math.Abs(width - Dips(210)) < 8 && (heightDips is null || Math.Abs(heightDips.Value - Dips(297)) < 8))
            {
                return A4;
            }

            if (Math.Abs(width - 8.5 * DipsPerInch) < 8)
            {
                return UsLetter;
            }
        }

        var queue = (queueName ?? "").ToUpperInvariant();
        if (queue.Contains("RECEIPT", StringComparison.Ordinal)
            || queue.Contains("THERMAL", StringComparison.Ordinal)
            || queue.Contains("80MM", StringComparison.Ordinal)
            || queue.Contains("80 MM", StringComparison.Ordinal))
        {
            return queue.Contains("58", StringComparison.Ordinal) ? Thermal58 : Thermal80;
        }

        return UsLetter;
    }

    /// <summary>
    /// Keeps sticker media printable: width 0.5 to 4 in, label height 0.75 to 11 in, gap 0 to 1 in,
    /// each content margin at most half the label, feed offsets within ±1 in. Values are rounded to
    /// thousandths, and the pitch is the label height plus the gap. A value that is not a number
    /// takes the lower limit.
    /// </summary>
    public static StickerMediaProfile NormalizeSticker(
        double widthInches,
        double labelHeightInches,
        double gapInches,
        double contentTopInches,
        double contentRightInches,
        double contentBottomInches,
        double contentLeftInches,
        double offsetXInches,
        double offsetYInches,
        bool preprinted,
        bool upsideDown)
    {
        var width = Limit(widthInches, 0.5, 4);
        var height = Limit(labelHeightInches, 0.75, 11);
        var gap = Limit(gapInches, 0, 1);
        return new StickerMediaProfile
        {
            WidthInches = width,
            LabelHeightInches = height,
            GapInches = gap,
            PitchInches = Math.Round(height + gap, 3),
            ContentTopInches = Limit(contentTopInches, 0, height / 2),
            ContentRightInches = Limit(contentRightInches, 0, width / 2),
            ContentBottomInches = Limit(contentBottomInches, 0, height / 2),
            ContentLeftInches = Limit(contentLeftInches, 0, width / 2),
            OffsetXInches = Limit(offsetXInches, -1, 1),
            OffsetYInches = Limit(offsetYInches, -1, 1),
            Preprinted = preprinted,
            UpsideDown = upsideDown
        };
    }

    /// <summary>
    /// An empty page-sized document for full-page receipts and invoices: one column, 36-unit
    /// margins and Segoe UI.
    /// </summary>
    public static FlowDocument CreateFullPageDocument(string? paperFormat)
    {
        var format = NormalizePaperFormat(paperFormat) is A4 ? A4 : UsLetter;
        var (width, height) = PageSizeDips(format);
        return new FlowDocument
        {
            PageWidth = width,
            PageHeight = height,
            PagePadding = new Thickness(36),
            ColumnWidth = double.PositiveInfinity,
            FontFamily = new FontFamily("Segoe UI"),
            FontSize = 11,
            TextAlignment = TextAlignment.Left
        };
    }

    /// <summary>
    /// A borderless table whose cells are cellSpacing apart, followed by bottomMargin of space;
    /// the caller adds the columns.
    /// </summary>
    public static Table CreateFullPageSectionTable(int cellSpacing, int bottomMargin) =>
        new() { CellSpacing = cellSpacing, Margin = new Thickness(0, 0, 0, bottomMargin) };

    /// <summary>
    /// Label and amount columns for the totals box, the amounts right of a wider label column.
    /// </summary>
    public static Table CreateFullPageTotalsTable()
    {
        var table = new Table { CellSpacing = 0, Margin = new Thickness(0) };
        table.Columns.Add(new TableColumn { Width = new GridLength(1.6, GridUnitType.Star) });
        table.Columns.Add(new TableColumn { Width = new GridLength(1, GridUnitType.Star) });
        return table;
    }

    private static double Dips(double millimetres) => millimetres / MillimetresPerInch * DipsPerInch;

    private static double Limit(double value, double minimum, double maximum) =>
        double.IsFinite(value) ? Math.Round(Math.Clamp(value, minimum, maximum), 3) : minimum;
}
