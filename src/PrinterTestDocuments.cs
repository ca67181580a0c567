/*
 * Builds WPF FlowDocuments for printer tests: a receipt, an invoice or an end-of-day report, each
 * filled with fixed sample amounts and a visible "sample only" banner. Create picks the builder
 * from the kind string. The normalized paper format then chooses between a narrow thermal layout,
 * stacked from centered lines, dash rules and label/value lines, and a full-page document built
 * with MainWindow helpers and report tables. The end-of-day report ignores paper format and always
 * uses A4.
 */
using System.Globalization;
using System.Windows;
using System.Windows.Documents;
using System.Windows.Media;

namespace MelreVo;

public static class PrinterTestDocuments
{
    /// <summary>
    /// Any kind other than "receipt" or "report", including null, which the discard pattern also
    /// matches, produces the invoice test.
    /// </summary>
    public static FlowDocument Create(string kind, string businessName, string storeName, string stationName, string paperFormat, DateTime printedAt)
    {
        return kind switch
        {
            "receipt" => CreateReceipt(businessName, storeName, stationName, paperFormat, printedAt),
            "report" => CreateEndOfDay(businessName, storeName, stationName, printedAt),
            _ => CreateInvoice(businessName, storeName, stationName, paperFormat, printedAt)
        };
    }

    /// <summary>
    /// documentLabel lets CreateInvoice reuse this thermal layout under its own heading instead of
    /// duplicating it.
    /// </summary>
    private static FlowDocument CreateReceipt(string businessName, string storeName, string stationName, string paperFormat, DateTime printedAt, string documentLabel = "RECEIPT PRINTER TEST")
    {
        var normalizedPaper = PrintLayoutProfile.NormalizePaperFormat(paperFormat);
        // Non-thermal formats get the full-page table layout, so a receipt test sent to sheet
        // paper still prints a readable sample.
        if (!PrintLayoutProfile.IsThermal(normalizedPaper))
        {
            var a4 = MainWindow.NewA4Document(businessName, documentLabel, normalizedPaper);
            a4.Blocks.Add(new Paragraph(new Run("NO SALE · SAMPLE ONLY")) { FontSize = 14, FontWeight = FontWeights.Bold, Foreground = MainWindow.BrushFrom("#B91C1C"), Margin = new Thickness(0, 0, 0, 18) });
            AddContext(a4, storeName, stationName, printedAt);
            MainWindow.AddReportTable(a4, "Sample receipt", "Printer and paper-layout verification only.", ["Description", "Qty", "Amount"], [["Sample service", "1", "$1.00"]]);
            MainWindow.AddReportTable(a4, "Totals", "No sale or payment record was created.", ["Subtotal", "Tax", "Total"], [["$1.00", "$0.00", "$1.00"]]);
            return a4;
        }
        // Only the width comes from the paper size; no page height is set, so the document runs as
        // long as its content, as on a roll.
        var pageSize = PrintLayoutProfile.PageSizeDips(normalizedPaper);
        // An infinite ColumnWidth keeps the text in one column across the whole width, and the
        // monospaced font keeps the dash rules a predictable width.
        var doc = new FlowDocument { PagePadding = new Thickness(10), PageWidth = pageSize.Width, FontFamily = new FontFamily("Consolas"), FontSize = 10, ColumnWidth = double.PositiveInfinity, TextAlignment = TextAlignment.Left };
        doc.Blocks.Add(Centered(businessName, 17, FontWeights.Bold));
        doc.Blocks.Add(Centered(storeName, 10, FontWeights.Normal));
        doc.Blocks.Add(Centered(documentLabel, 14, FontWeights.Bold));
        doc.Blocks.Add(Centered("NO SALE · SAMPLE ONLY", 11, FontWeights.Bold));
        doc.Blocks.Add(Rule());
        doc.Blocks.Add(Line("Station", stationName));
        // Formatted with the current culture, matching the interpolated timestamp in AddContext,
        // so the AM/PM marker follows the machine's locale.
        doc.Blocks.Add(Line("Printed", printedAt.ToString("MM/dd/yyyy h:mm tt", CultureInfo.CurrentCulture)));
        doc.Blocks.Add(Rule());
        doc.Blocks.Add(Line("Sample service", "$1.00"));
        doc.Blocks.Add(Line("Tax", "$0.00"));
        doc.Blocks.Add(Line("TOTAL", "$1.00", true));
        doc.Blocks.Add(Rule());
        doc.Blocks.Add(Centered("If this is readable, receipt printing is ready.", 9, FontWeights.Normal));
        return doc;
    }

    private static FlowDocument CreateInvoice(string businessName, string storeName, string stationName, string paperFormat, DateTime printedAt)
    {
        var normalizedPaper = PrintLayoutProfile.NormalizePaperFormat(paperFormat);
        // Thermal paper gets the receipt layout headed "INVOICE PRINTER TEST", since the table
        // layout is built for full pages.
        if (PrintLayoutProfile.IsThermal(normalizedPaper)) return CreateReceipt(businessName, storeName, stationName, normalizedPaper, printedAt, "INVOICE PRINTER TEST");
        var doc = MainWindow.NewA4Document(businessName, "INVOICE PRINTER TEST", normalizedPaper);
        doc.Blocks.Add(new Paragraph(new Run("NO CUSTOMER · NO ORDER · SAMPLE ONLY")) { FontSize = 14, FontWeight = FontWeights.Bold, Foreground = MainWindow.BrushFrom("#B91C1C"), Margin = new Thickness(0, 0, 0, 18) });
        AddContext(doc, storeName, stationName, printedAt);
        MainWindow.AddReportTable(doc, "Sample invoice", "Layout verification only.", ["Description", "Qty", "Amount"], [["Sample service", "1", "$1.00"]]);
        MainWindow.AddReportTable(doc, "Totals", "No financial record was created.", ["Subtotal", "Tax", "Total"], [["$1.00", "$0.00", "$1.00"]]);
        return doc;
    }

    private static FlowDocument CreateEndOfDay(string businessName, string storeName, string stationName, DateTime printedAt)
    {
        // No paper format is taken, so this test never switches to the thermal layout.
        var doc = MainWindow.NewA4Document(businessName, "END OF DAY PRINTER TEST", "A4");
        doc.Blocks.Add(new Paragraph(new Run("SAMPLE ONLY · NO SHIFT WAS LOADED OR CLOSED")) { FontSize = 14, FontWeight = FontWeights.Bold, Foreground = MainWindow.BrushFrom("#B91C1C"), Margin = new Thickness(0, 0, 0, 18) });
        AddContext(doc, storeName, stationName, printedAt);
        MainWindow.AddReportTable(doc, "Sample daily totals", "Printer and page-layout verification only.", ["Metric", "Value"], [["Closed orders", "1"], ["Sales", "$1.00"], ["Tax", "$0.00"], ["Expected drawer", "$1.00"]]);
        MainWindow.AddReportTable(doc, "Sample payments", "No payments were read or changed.", ["Method", "Orders", "Total"], [["Cash", "1", "$1.00"]]);
        return doc;
    }

    /// <summary>
    /// Location, station and time share one Run, split by newline characters, so they print as a
    /// single three-line block.
    /// </summary>
    private static void AddContext(FlowDocument document, string storeName, string stationName, DateTime printedAt) =>
        document.Blocks.Add(new Paragraph(new Run($"Location: {storeName}\nStation: {stationName}\nPrinted: {printedAt:MM/dd/yyyy h:mm tt}")) { FontSize = 11, Margin = new Thickness(0, 0, 0, 8) });

    private static Paragraph Centered(string text, double size, FontWeight weight) => new(new Run(text)) { FontSize = size, FontWeight = weight, TextAlignment = TextAlignment.Center, Margin = new Thickness(0, 2, 0, 2) };
    /// <summary>
    /// The rule is always 34 dashes, not derived from the page width.
    /// </summary>
    private static Paragraph Rule() => new(new Run(new string('-', 34))) { TextAlignment = TextAlignment.Center, Margin = new Thickness(0, 3, 0, 3) };
    /// <summary>
    /// Label and value are separate Runs so only the value can be bold, e.g. "TOTAL: $1.00" with
    /// just "$1.00" in bold.
    /// </summary>
    private static Paragraph Line(string label, string value, bool bold = false)
    {
        var paragraph = new Paragraph { Margin = new Thickness(0, 1, 0, 1) };
        paragraph.Inlines.Add(new Run(label + ": "));
        paragraph.Inlines.Add(new Run(value) { FontWeight = bold ? FontWeights.Bold : FontWeights.Normal });
        return paragraph;
    }
}
