/*
 * Builds WPF FlowDocument content for printed receipts in two styles: full-page layouts made of
 * bordered tables coloured with caller-supplied brushes, and thermal layouts made of plain
 * paragraphs with dashed rules, padded labels and text wrapped at 34 characters. The Add methods
 * append to the FlowDocument, row group or row they receive, so the order of calls sets the
 * printed order. The New methods return cells for callers to place into their own rows. Both
 * styles share InspectionResultLabel and the same trim, drop-empty and case-insensitive
 * de-duplication of recommendation labels. No state is kept between calls.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Documents;
using System.Windows.Media;

namespace MelreVo
{
    internal static class ReceiptDocumentElements
    {
        /// <summary>
        /// Appends a two-row bordered table: the first row spans both columns and holds the heading
        /// and acknowledgment text, and the second holds signature and date cells in 2:1 star
        /// widths, so the signature line gets two thirds of the width.
        /// </summary>
        internal static void AddFullPageCustomerSignature(FlowDocument document, string acknowledgment, Brush accent, Brush border, Brush primary, Brush secondary)
        {
            var signature = new Table { CellSpacing = 0, BorderBrush = border, BorderThickness = new Thickness(1), Background = BrushFrom("#F8FAFC"), Margin = new Thickness(0, 2, 0, 18) };
            signature.Columns.Add(new TableColumn { Width = new GridLength(2, GridUnitType.Star) });
            signature.Columns.Add(new TableColumn { Width = new GridLength(1, GridUnitType.Star) });
            var group = new TableRowGroup();
            signature.RowGroups.Add(group);
            var statement = new TableRow();
            var paragraph = new Paragraph { Margin = new Thickness(0) };
            paragraph.Inlines.Add(new Run("CUSTOMER ACKNOWLEDGMENT") { FontSize = 10, FontWeight = FontWeights.Bold, Foreground = accent });
            paragraph.Inlines.Add(new LineBreak());
            paragraph.Inlines.Add(new Run(acknowledgment) { FontSize = 9, Foreground = secondary });
            // ColumnSpan 2 stretches the statement across both star columns, and its bottom border
            // separates it from the signature row below.
            statement.Cells.Add(new TableCell(paragraph) { ColumnSpan = 2, Padding = new Thickness(14, 11, 14, 10), BorderBrush = border, BorderThickness = new Thickness(0, 0, 0, 1) });
            group.Rows.Add(statement);
            var lines = new TableRow();
            lines.Cells.Add(NewFullPageSignatureCell("Customer signature", border, primary));
            lines.Cells.Add(NewFullPageSignatureCell("Date", border, primary));
            group.Rows.Add(lines);
            document.Blocks.Add(signature);
        }

        /// <summary>
        /// The blank paragraph's bottom border in the primary brush is the writing line, with the
        /// label under it. The cell's right border draws a divider, and the Date cell also gets it,
        /// beside the table's outer border.
        /// </summary>
        internal static TableCell NewFullPageSignatureCell(string label, Brush border, Brush primary)
        {
            var cell = new TableCell { Padding = new Thickness(14, 12, 14, 10), BorderBrush = border, BorderThickness = new Thickness(0, 0, 1, 0) };
            // The single space gives the paragraph one 18-point line of text, so the underline
            // sits low enough to leave room for handwriting.
            cell.Blocks.Add(new Paragraph(new Run(" ")) { FontSize = 18, BorderBrush = primary, BorderThickness = new Thickness(0, 0, 0, 1), Margin = new Thickness(0, 0, 0, 5) });
            cell.Blocks.Add(new Paragraph(new Run(label)) { FontSize = 9, FontWeight = FontWeights.SemiBold, Foreground = primary, Margin = new Thickness(0) });
            return cell;
        }

        /// <summary>
        /// Thermal counterpart of the full-page block: a rule, a centred heading, the
        /// acknowledgment wrapped to 34 characters, an underscore signing line and a padded Date
        /// line from AddReceiptLine.
        /// </summary>
        internal static void AddThermalCustomerSignature(FlowDocument document, string acknowledgment)
        {
            AddReceiptRule(document);
            document.Blocks.Add(new Paragraph(new Run("CUSTOMER ACKNOWLEDGMENT")) { FontWeight = FontWeights.Bold, TextAlignment = TextAlignment.Center, Margin = new Thickness(0, 4, 0, 3) });
            document.Blocks.Add(new Paragraph(new Run(WrapReceiptText(acknowledgment, 34))) { FontSize = 8.5, TextAlignment = TextAlignment.Center, Margin = new Thickness(0, 0, 0, 10) });
            // The leading newline adds a blank line above the underscores as signing space.
            document.Blocks.Add(new Paragraph(new Run("\n______________________________")) { FontSize = 10, Margin = new Thickness(0, 0, 0, 1) });
            document.Blocks.Add(new Paragraph(new Run("Customer signature")) { FontSize = 8.5, Margin = new Thickness(0, 0, 0, 8) });
            AddReceiptLine(document, "Date", "________________");
        }

        /// <summary>
        /// Greedy word wrap: a word joins the current line while current length + 1 + word length
        /// stays within width. For example, width 10 and "alpha beta gamma" gives 5+1+4=10, so
        /// "alpha beta" fits, then 10+1+5=16 starts "gamma" on a new line. Null or whitespace-only
        /// input returns an empty string.
        /// </summary>
        internal static string WrapReceiptText(string value, int width)
        {
            // Splitting on space, CR, LF and tab with empty entries removed collapses any run of
            // whitespace and discards the caller's own line breaks.
            var words = (value ?? "").Split([' ', '\r', '\n', '\t'], StringSplitOptions.RemoveEmptyEntries);
            if (words.Length == 0) return "";
            var lines = new List<string>();
            var current = "";
            foreach (var word in words)
            {
                // The first word of a line is taken whole, so a word longer than width is not
                // broken and exceeds the width on its own line.
                if (current.Length == 0) current = word;
                else if ((current.Length + 1 + word.Length) <= width) current += " " + word;
                else { lines.Add(current); current = word; }
            }
            // Flushes the last line still being built once the loop ends.
            if (current.Length > 0) lines.Add(current);
            return string.Join(Environment.NewLine, lines);
        }

        /// <summary>
        /// Parses a "#RRGGBB" string with BrushConverter, creating a new brush on every call.
        /// </summary>
        private static Brush BrushFrom(string hex) => (Brush)new BrushConverter().ConvertFromString(hex)!;

        /// <summary>
        /// Returns a one-paragraph cell with a bold label followed by each non-blank trimmed value
        /// on its own line. The compact flag shrinks the fonts and padding for denser layouts.
        /// </summary>
        internal static TableCell NewFullPageInfoCell(string label, IEnumerable<string> values, Brush background, Brush border, Brush primary, Brush secondary, bool compact = false)
        {
            var paragraph = new Paragraph { Margin = new Thickness(0), Padding = new Thickness(0) };
            paragraph.Inlines.Add(new Run(label) { FontSize = compact ? 8 : 9, FontWeight = FontWeights.Bold, Foreground = secondary });
            foreach (var value in values)
            {
                var text = (value ?? "").Trim();
                // Blank or null values are skipped before the LineBreak is added, so they leave no
                // empty lines.
                if (text.Length == 0) continue;
                paragraph.Inlines.Add(new LineBreak());
                // Inlines.Count is read before this run is added. After the label and the first
                // LineBreak it is 2, so only the first kept value is SemiBold. Later values see 4,
                // 6 and so on and stay Normal.
                paragraph.Inlines.Add(new Run(text)
                {
                    FontSize = compact ? 9.5 : 11,
                    FontWeight = paragraph.Inlines.Count == 2 ? FontWeights.SemiBold : FontWeights.Normal,
                    Foreground = primary,
                });
            }

            return new TableCell(paragraph)
            {
                Padding = compact ? new Thickness(9, 7, 9, 7) : new Thickness(14, 12, 14, 12),
                Background = background,
                BorderBrush = border,
                BorderThickness = new Thickness(1),
            };
        }

        /// <summary>
        /// Builds the payment cell: a heading, then all non-blank details on one line separated by
        /// middle dots. It can also add an acknowledgment sentence and a nested signature table
        /// inside the same cell.
        /// </summary>
        internal static TableCell NewFullPagePaymentCell(
            IReadOnlyList<string> values,
            bool includeAcknowledgment,
            Brush background,
            Brush border,
            Brush primary,
            Brush secondary,
            Brush accent)
        {
            var cell = new TableCell
            {
                Padding = new Thickness(9, 7, 9, 7),
                Background = background,
                BorderBrush = border,
                BorderThickness = new Thickness(1),
            };

            var paragraph = new Paragraph { Margin = new Thickness(0), Padding = new Thickness(0) };
            paragraph.Inlines.Add(new Run("PAYMENT") { FontSize = 8, FontWeight = FontWeights.Bold, Foreground = secondary });

            // Blank values are filtered out before trimming so no separator surrounds an empty
            // entry. If none remain, the cell shows only the heading.
            var details = values.Where(value => !string.IsNullOrWhiteSpace(value)).Select(value => value.Trim()).ToArray();
            if (details.Length > 0)
            {
                paragraph.Inlines.Add(new LineBreak());
                paragraph.Inlines.Add(new Run(string.Join("  ·  ", details))
                {
                    FontSize = 9,
                    FontWeight = FontWeights.SemiBold,
                    Foreground = primary,
                });
            }

            cell.Blocks.Add(paragraph);

            if (includeAcknowledgment)
            {
                cell.Blocks.Add(new Paragraph(new Run("I acknowledge receipt of the services, products, and payment details shown."))
                {
                    FontSize = 7.5,
                    Foreground = secondary,
                    Margin = new Thickness(0, 5, 0, 4),
                });

                // The nested table keeps the 2:1 signature-to-date split of the full-page block,
                // and CellSpacing 6 keeps the two underscore lines apart.
                var signatures = new Table { CellSpacing = 6, Margin = new Thickness(0) };
                signatures.Columns.Add(new TableColumn { Width = new GridLength(2, GridUnitType.Star) });
                signatures.Columns.Add(new TableColumn { Width = new GridLength(1, GridUnitType.Star) });
                var signatureGroup = new TableRowGroup();
                signatures.RowGroups.Add(signatureGroup);
                var row = new TableRow();
                signatureGroup.Rows.Add(row);
                row.Cells.Add(NewCompactSignatureCell("Customer signature", border, primary, accent));
                row.Cells.Add(NewCompactSignatureCell("Date", border, primary, accent));
                cell.Blocks.Add(signatures);
            }

            return cell;
        }

        /// <summary>
        /// The underscore run draws the line, with the label under it in the accent brush. The
        /// border thickness is zero, so no border is drawn around the cell.
        /// </summary>
        internal static TableCell NewCompactSignatureCell(string label, Brush border, Brush primary, Brush accent)
        {
            var paragraph = new Paragraph { Margin = new Thickness(0), Padding = new Thickness(0) };
            paragraph.Inlines.Add(new Run("________________________") { FontSize = 9, Foreground = primary });
            paragraph.Inlines.Add(new LineBreak());
            paragraph.Inlines.Add(new Run(label) { FontSize = 7, FontWeight = FontWeights.SemiBold, Foreground = accent });
            return new TableCell(paragraph)
            {
                Padding = new Thickness(0, 1, 0, 0),
                BorderBrush = border,
                BorderThickness = new Thickness(0),
            };
        }

        /// <summary>
        /// General-purpose table cell. A null value becomes an empty run, and the font size is
        /// inherited unless fontSize is given. A bottom border is drawn only when bottomBorder is
        /// supplied, which is how checklist rows get separators.
        /// </summary>
        internal static TableCell NewFullPageTableCell(string value, FontWeight weight, Brush foreground, TextAlignment alignment, Thickness padding, Brush? bottomBorder = null, double? fontSize = null)
        {
            var paragraph = new Paragraph(new Run(value ?? ""))
            {
                Margin = new Thickness(0),
                TextAlignment = alignment,
                FontWeight = weight,
                Foreground = foreground,
            };
            if (fontSize.HasValue) paragraph.FontSize = fontSize.Value;
            return new TableCell(paragraph)
            {
                Padding = padding,
                BorderBrush = bottomBorder,
                BorderThickness = bottomBorder == null ? new Thickness(0) : new Thickness(0, 0, 0, 1),
            };
        }

        /// <summary>
        /// Adds a label/value row with the label left-aligned and the value right-aligned and
        /// always bold. Emphasize bolds the label, raises both to 10 points and adds 6 rather than
        /// 2 of top padding to set the row apart.
        /// </summary>
        internal static void AddFullPageTotalRow(TableRowGroup group, string label, string value, Brush foreground, bool emphasize)
        {
            var row = new TableRow();
            row.Cells.Add(NewFullPageTableCell(label, emphasize ? FontWeights.Bold : FontWeights.Normal, foreground, TextAlignment.Left, new Thickness(0, emphasize ? 6 : 2, 12, emphasize ? 2 : 2), fontSize: emphasize ? 10 : 9));
            row.Cells.Add(NewFullPageTableCell(value, FontWeights.Bold, foreground, TextAlignment.Right, new Thickness(10, emphasize ? 6 : 2, 0, emphasize ? 2 : 2), fontSize: emphasize ? 10 : 9));
            group.Rows.Add(row);
        }

        /// <summary>
        /// Returns without adding anything when no usable label remains. Otherwise it adds one
        /// shaded cell listing the labels separated by bullets.
        /// </summary>
        internal static void AddFullPageRecommendations(FlowDocument document, IReadOnlyList<OrderRecommendationResult> recommendations, Brush ink, Brush lineBrush)
        {
            // Labels are trimmed, empty ones dropped and duplicates removed ignoring case, keeping
            // the first spelling. For example, "Wipers", " wipers " and "" reduce to "Wipers".
            var labels = recommendations.Select(recommendation => recommendation.ItemLabel.Trim()).Where(label => label.Length > 0).Distinct(StringComparer.OrdinalIgnoreCase).ToArray();
            if (labels.Length == 0) return;
            var paragraph = new Paragraph { Margin = new Thickness(0), Padding = new Thickness(0) };
            paragraph.Inlines.Add(new Run("RECOMMENDED SERVICES") { FontSize = 8, FontWeight = FontWeights.Bold, Foreground = BrushFrom("#C2410C") });
            paragraph.Inlines.Add(new LineBreak());
            paragraph.Inlines.Add(new Run(string.Join("  •  ", labels)) { FontSize = 8.5, FontWeight = FontWeights.SemiBold, Foreground = ink });
            // The section table comes from PrintLayoutProfile.CreateFullPageSectionTable, and one
            // star column is added so the single cell fills its width.
            var table = PrintLayoutProfile.CreateFullPageSectionTable(5, 6);
            table.Columns.Add(new TableColumn { Width = new GridLength(1, GridUnitType.Star) });
            var group = new TableRowGroup();
            table.RowGroups.Add(group);
            var row = new TableRow();
            row.Cells.Add(new TableCell(paragraph) { Padding = new Thickness(8, 5, 8, 5), Background = BrushFrom("#FFF7ED"), BorderBrush = lineBrush, BorderThickness = new Thickness(1) });
            group.Rows.Add(row);
            document.Blocks.Add(table);
        }

        /// <summary>
        /// A non-blank ResultLabel takes precedence. Otherwise the code is mapped, and any other
        /// code, including null, reads "Not Applicable".
        /// </summary>
        internal static string InspectionResultLabel(OrderInspectionResult result)
        {
            if (!string.IsNullOrWhiteSpace(result.ResultLabel)) return result.ResultLabel;
            return result.ResultCode switch
            {
                "good" => "Good",
                "needs_attention" => "Needs Attention",
                _ => "Not Applicable"
            };
        }

        internal static void AddReceiptRule(FlowDocument document)
        {
            // A row of 36 hyphens serves as the section divider on thermal receipts.
            document.Blocks.Add(new Paragraph(new Run(new string('-', 36))) { Margin = new Thickness(0, 3, 0, 3) });
        }

        internal static void AddReceiptLine(FlowDocument document, string label, string value, bool bold = false)
        {
            // The label is left-aligned and padded to 12 characters, so values start after column
            // 13. For example, "Date" becomes "Date" plus eight spaces, a space, then the value.
            // Labels longer than 12 characters push the value right.
            var line = $"{label,-12} {value}";
            document.Blocks.Add(new Paragraph(new Run(line)) { FontWeight = bold ? FontWeights.Bold : FontWeights.Normal, FontSize = bold ? 12 : 10, Margin = new Thickness(0, 1, 0, 1) });
        }

        /// <summary>
        /// Lays results out as two item/result column pairs side by side, filled column-major: the
        /// first half runs down the left pair and the rest down the right. Rows alternate between
        /// white and the panel brush. Returns without adding anything for an empty list.
        /// </summary>
        internal static void AddFullPageInspectionChecklist(
            FlowDocument document,
            IReadOnlyList<OrderInspectionResult> results,
            Brush ink,
            Brush slate,
            Brush lineBrush,
            Brush panelBrush,
            Brush accent)
        {
            if (results.Count == 0) return;
            document.Blocks.Add(new Paragraph(new Run("VEHICLE INSPECTION"))
            {
                FontSize = 9.5,
                FontWeight = FontWeights.Bold,
                Foreground = accent,
                Margin = new Thickness(0, 0, 0, 3),
            });
            var table = new Table
            {
                CellSpacing = 0,
                BorderBrush = lineBrush,
                BorderThickness = new Thickness(1),
                Margin = new Thickness(0, 0, 0, 8),
            };
            table.Columns.Add(new TableColumn { Width = new GridLength(2.2, GridUnitType.Star) });
            table.Columns.Add(new TableColumn { Width = new GridLength(1.2, GridUnitType.Star) });
            table.Columns.Add(new TableColumn { Width = new GridLength(2.2, GridUnitType.Star) });
            table.Columns.Add(new TableColumn { Width = new GridLength(1.2, GridUnitType.Star) });
            var group = new TableRowGroup();
            table.RowGroups.Add(group);

            var header = new TableRow { Background = ink };
            header.Cells.Add(NewFullPageTableCell("Checklist item", FontWeights.Bold, Brushes.White, TextAlignment.Left, new Thickness(5, 3, 4, 3), fontSize: 8));
            header.Cells.Add(NewFullPageTableCell("Result", FontWeights.Bold, Brushes.White, TextAlignment.Left, new Thickness(4, 3, 4, 3), fontSize: 8));
            header.Cells.Add(NewFullPageTableCell("Checklist item", FontWeights.Bold, Brushes.White, TextAlignment.Left, new Thickness(5, 3, 4, 3), fontSize: 8));
            header.Cells.Add(NewFullPageTableCell("Result", FontWeights.Bold, Brushes.White, TextAlignment.Left, new Thickness(4, 3, 4, 3), fontSize: 8));
            group.Rows.Add(header);

            // Integer ceiling of half the count. For 5 results rowCount is 3, so the rows pair
            // indices 0/3, 1/4 and 2 with nothing.
            var rowCount = (results.Count + 1) / 2;
            for (var rowIndex = 0; rowIndex < rowCount; rowIndex++)
            {
                var row = new TableRow { Background = rowIndex % 2 == 0 ? Brushes.White : panelBrush };
                AddFullPageInspectionPair(row, results[rowIndex], ink, slate, lineBrush);
                var secondIndex = rowIndex + rowCount;
                if (secondIndex < results.Count)
                {
                    AddFullPageInspectionPair(row, results[secondIndex], ink, slate, lineBrush);
                }
                else
                {
                    // Blank cells keep four cells in every row so the bottom borders and
                    // backgrounds line up across the table.
                    row.Cells.Add(NewFullPageTableCell("", FontWeights.Normal, ink, TextAlignment.Left, new Thickness(4, 2, 4, 2), lineBrush, 8.5));
                    row.Cells.Add(NewFullPageTableCell("", FontWeights.Normal, slate, TextAlignment.Left, new Thickness(4, 2, 4, 2), lineBrush, 8.5));
                }

                group.Rows.Add(row);
            }

            document.Blocks.Add(table);
        }

        internal static void AddFullPageInspectionPair(TableRow row, OrderInspectionResult result, Brush ink, Brush slate, Brush lineBrush)
        {
            // The good and needs_attention codes get fixed colours. Any other code, including one
            // with only a custom label, uses the slate brush.
            var resultColor = result.ResultCode switch
            {
                "good" => BrushFrom("#047857"),
                "needs_attention" => BrushFrom("#B91C1C"),
                _ => slate
            };
            row.Cells.Add(NewFullPageTableCell(result.ItemLabel, FontWeights.SemiBold, ink, TextAlignment.Left, new Thickness(5, 2, 4, 2), lineBrush, 8.5));
            row.Cells.Add(NewFullPageTableCell(InspectionResultLabel(result), FontWeights.Bold, resultColor, TextAlignment.Left, new Thickness(4, 2, 4, 2), lineBrush, 8.5));
        }

        /// <summary>
        /// Writes one paragraph per result as "item: result", wrapped to 34 characters. Items
        /// needing attention are bolded, since the thermal layout has no colour.
        /// </summary>
        internal static void AddThermalInspectionChecklist(FlowDocument document, IReadOnlyList<OrderInspectionResult> results)
        {
            if (results.Count == 0) return;
            AddReceiptRule(document);
            document.Blocks.Add(new Paragraph(new Run("VEHICLE INSPECTION")) { FontWeight = FontWeights.Bold, Margin = new Thickness(0, 4, 0, 3) });
            foreach (var result in results)
            {
                document.Blocks.Add(new Paragraph(new Run(WrapReceiptText(result.ItemLabel + ": " + InspectionResultLabel(result), 34)))
                {
                    FontSize = 9,
                    FontWeight = result.ResultCode == "needs_attention" ? FontWeights.Bold : FontWeights.Normal,
                    Margin = new Thickness(0, 0, 0, 1),
                });
            }
        }

        internal static void AddThermalRecommendations(FlowDocument document, IReadOnlyList<OrderRecommendationResult> recommendations)
        {
            // Uses the same trim, drop-empty and case-insensitive de-duplication as the full-page
            // recommendations, so both layouts list the same labels.
            var labels = recommendations.Select(recommendation => recommendation.ItemLabel.Trim()).Where(label => label.Length > 0).Distinct(StringComparer.OrdinalIgnoreCase).ToArray();
            if (labels.Length == 0) return;
            AddReceiptRule(document);
            document.Blocks.Add(new Paragraph(new Run("RECOMMENDED SERVICES")) { FontWeight = FontWeights.Bold, Margin = new Thickness(0, 4, 0, 3) });
            foreach (var label in labels)
            {
                // The bullet is part of the wrapped text, so continuation lines start flush left
                // rather than under the label.
                document.Blocks.Add(new Paragraph(new Run(WrapReceiptText("• " + label, 34))) { FontSize = 9, Margin = new Thickness(0, 0, 0, 1) });
            }
        }
    }
}
