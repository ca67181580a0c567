using System.Globalization;

namespace MelreVo;

/// <summary>
/// The filters and order rows of the vehicle history grid, built from the saved item lines.
/// </summary>
public static class VehicleHistoryPresentation
{
    private const string AllCategories = "All categories";
    private const string AllItems = "All items";
    private const string OtherCategory = "Other";

    /// <summary>
    /// "All categories" and then each category of the lines as a title ("oil_filter" reads
    /// "Oil Filter"), alphabetically; a line without one is "Other".
    /// </summary>
    public static IReadOnlyList<string> BuildCategories(List<VehicleHistoryLine> lines) =>
        lines.Select(line => CategoryLabel(line.Category))
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .Order(StringComparer.OrdinalIgnoreCase)
            .Prepend(AllCategories)
            .ToArray();

    /// <summary>
    /// "All items" and then the distinct item names of the chosen category, alphabetically.
    /// </summary>
    public static IReadOnlyList<string> BuildItems(List<VehicleHistoryLine> lines, string? category) =>
        lines.Where(line => InCategory(line, category))
            .Select(line => line.Item.Trim())
            .Where(item => item.Length > 0)
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .Order(StringComparer.OrdinalIgnoreCase)
            .Prepend(AllItems)
            .ToArray();

    /// <summary>
    /// The completed orders, newest first, that hold at least one line of the chosen category and
    /// item. Lines group into orders by invoice number (by date when a line has none), and each
    /// order keeps all of its lines and their summed amount.
    /// </summary>
    public static IReadOnlyList<VehicleHistoryOrderRow> FilterOrdersByItem(List<VehicleHistoryLine> lines, string? category, string? item) =>
        lines.GroupBy(line => string.IsNullOrWhiteSpace(line.InvoiceNumber) ? "date:" + line.Date.Trim() : line.InvoiceNumber.Trim(), StringComparer.OrdinalIgnoreCase)
            .Where(order => order.Any(line => InCategory(line, category) && IsItem(line, item)))
            .Select(order => new VehicleHistoryOrderRow(
                order.First().InvoiceNumber.Trim(),
                order.First().Date.Trim(),
                order.Sum(line => line.Amount).ToString("C", CultureInfo.CurrentCulture),
                order.ToArray()))
            .OrderByDescending(order => ParseDate(order.Date))
            .ThenByDescending(order => order.InvoiceNumber, StringComparer.OrdinalIgnoreCase)
            .ToArray();

    private static bool InCategory(VehicleHistoryLine line, string? category) =>
        string.IsNullOrWhiteSpace(category)
        || string.Equals(category.Trim(), AllCategories, StringComparison.OrdinalIgnoreCase)
        || string.Equals(CategoryLabel(line.Category), category.Trim(), StringComparison.OrdinalIgnoreCase);

    private static bool IsItem(VehicleHistoryLine line, string? item) =>
        string.IsNullOrWhiteSpace(item)
        || string.Equals(item.Trim(), AllItems, StringComparison.OrdinalIgnoreCase)
        || string.Equals(line.Item.Trim(), item.Trim(), StringComparison.OrdinalIgnoreCase);

    private static string CategoryLabel(string? category)
    {
        var words = (category ?? "").Split(['_', '-', ' '], StringSplitOptions.RemoveEmptyEntries);
        return words.Length == 0
            ? OtherCategory
            : CultureInfo.InvariantCulture.TextInfo.ToTitleCase(string.Join(' ', words).ToLowerInvariant());
    }

    /// <summary>
    /// The current culture first, then the invariant one; a date that reads in neither sorts last.
    /// </summary>
    private static DateTime ParseDate(string date) =>
        DateTime.TryParse(date, CultureInfo.CurrentCulture, DateTimeStyles.AllowWhiteSpaces, out var parsed)
        || DateTime.TryParse(date, CultureInfo.InvariantCulture, DateTimeStyles.AllowWhiteSpaces, out parsed)
            ? parsed
            : DateTime.MinValue;
}
