/*
 * Fills a FlowDocument with the printable report for one stored trouble code, appending blocks in
 * a fixed order. Every table goes through MainWindow.AddReportTable.
 */
using System.Windows;
using System.Windows.Documents;

namespace MelreVo;

public static class ObdReportDocumentBuilder
{
    /// <summary>
    /// Fills the printed check-engine handoff: the code's summary, its description, then likely
    /// causes, symptoms and related codes. A code the library does not know says so, and empty
    /// lists print one placeholder row.
    /// </summary>
    public static void Populate(FlowDocument document, Obd2CodeResult result)
    {
        // The code is printed exactly as given. Every other field goes through Value, so blank
        // fields print "Not listed". The column widths 1 and 2.5 are relative.
        MainWindow.AddReportTable(
            document,
            "Diagnostic Code",
            result.Found ? "Reference information for the stored trouble code." : "This code is not in the reference library; confirm it with a scan tool.",
            ["Field", "Detail"],
            [
                ["Code", result.Code],
                ["System", Value(result.SystemLabel)],
                ["Title", Value(result.Title)],
                ["Severity", Value(result.Severity)],
                ["Repair difficulty", Value(result.RepairDifficulty)],
                ["Estimated cost", Value(result.EstimatedCost)],
                ["Estimated time", Value(result.EstimatedTime)]
            ],
            [1, 2.5]);

        // The description goes between the table and the lists only when it has text, with a
        // 12-unit bottom margin.
        if (!string.IsNullOrWhiteSpace(result.Description))
        {
            document.Blocks.Add(new Paragraph(new Run(result.Description.Trim())) { Margin = new Thickness(0, 0, 0, 12) });
        }

        AddList(document, "Likely Causes", "Check these first, most common first.", result.LikelyCauses);
        AddList(document, "Symptoms", "What the driver may notice.", result.Symptoms);
        AddList(document, "Related Codes", "Codes that often appear with this one.", result.RelatedCodes);
    }

    private static void AddList(FlowDocument document, string title, string subtitle, string[]? values)
    {
        // A null list counts as empty, blank entries are dropped and each remaining item becomes a
        // one-cell row. If no rows remain, the single placeholder row keeps the heading printed.
        var rows = (values ?? [])
            .Where(value => !string.IsNullOrWhiteSpace(value))
            .Select(value => new[] { value.Trim() })
            .ToArray();
        MainWindow.AddReportTable(document, title, subtitle, [title], rows.Length == 0 ? [["None listed"]] : rows);
    }

    private static string Value(string? value) => string.IsNullOrWhiteSpace(value) ? "Not listed" : value.Trim();
}
