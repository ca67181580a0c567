/*
 * Keeps the reprint dialog's search state and turns one page of order search results into action
 * cards. That state is the document mode, period, query and zero-based page. Start resets
 * everything for a new dialog, and SelectPeriod changes the period and returns to the first page.
 * SearchAsync fetches a page, builds the order cards, and appends pager cards when there is a
 * previous page or HasNext is set.
 */
using System.Collections.ObjectModel;
using System.Windows.Media;
using MelreVo.Services;

namespace MelreVo;

/// <summary>Immutable result of one searchable reprint query.</summary>
public sealed record ReprintSearchResult(IReadOnlyList<ActionCard> Cards, string Subtitle);

/// <summary>Owns reprint paging state; HTTP search and printing remain with page/printer dependencies.</summary>
public sealed class ReprintSearchWorkflow : ObservableViewModel
{
    public string Mode { get; set; } = "invoice";
    public string Period { get; set; } = "all";
    public string LastQuery { get; set; } = "";
    /// <summary>
    /// Zero-based; the API receives PageIndex + 1.
    /// </summary>
    public int PageIndex { get; set; }
    public int PageSize { get; set; } = 6;
    public bool HasNext { get; set; }
    public ObservableCollection<ReportRangeOption> Periods { get; } = [];

    /// <summary>Arms a new modal invocation for either invoice or sticker search.</summary>
    public void Start(string mode, int pageSize)
    {
        Mode = mode; Period = "all"; LastQuery = ""; PageIndex = 0; PageSize = pageSize; HasNext = false;
        RefreshPeriods();
    }

    /// <summary>Applies a dedicated modal time period; document mode and result paging remain unchanged.</summary>
    public void SelectPeriod(string period)
    {
        // Returning to the first page keeps a new period from opening on a page number past its
        // results.
        Period = OrderHistoryPresentation.NormalizeReprintPeriod(period);
        PageIndex = 0;
        RefreshPeriods();
    }

    /// <summary>Synchronizes the modal period selector's active invocation.</summary>
    public void RefreshPeriods()
    {
        Periods.Clear();
        foreach (var key in OrderHistoryPresentation.ReprintPeriodKeys)
            Periods.Add(new ReportRangeOption(key, OrderHistoryPresentation.ReprintPeriodLabel(key), string.Equals(key, Period, StringComparison.OrdinalIgnoreCase)));
    }

    /// <summary>Searches one server page; a page emptied by deletion falls back to the previous page.</summary>
    public async Task<ReprintSearchResult> SearchAsync(ITechApiClient api, string query, bool resetPage, int pageSize, int cardColumns, Brush green, Brush blue, Brush orange, CancellationToken cancellationToken)
    {
        query = (query ?? "").Trim();
        // The pageSize argument is adopted only on reset; otherwise the stored PageSize is kept.
        if (resetPage) { PageIndex = 0; PageSize = pageSize; }
        LastQuery = query;
        var orders = await api.SearchOrdersAsync(Mode, query, Period, PageIndex + 1, PageSize, cancellationToken);
        // One step back only: at PageIndex 2 an empty result decrements the index to 1 and
        // requests server page 2.
        if (orders.Count == 0 && PageIndex > 0) orders = await api.SearchOrdersAsync(Mode, query, Period, --PageIndex + 1, PageSize, cancellationToken);
        // HasNext is true only when the server returned more than PageSize orders; Take drops the
        // extra ones.
        HasNext = orders.Count > PageSize;
        var cards = orders.Take(PageSize).Select(order => new ActionCard
        {
            Id = "reprint-order",
            Title = order.OrderNumber,
            Subtitle = Join(order.Date, order.Vehicle, order.Customer),
            Meta = Join(order.Status, order.Total.ToString("C")),
            Icon = "\uE8A5",
            Accent = green,
            Payload = order
        }).ToList();
        if (cards.Count == 0) cards.Add(new ActionCard { Id = "empty", Title = "No order found", Subtitle = "Try a different search value.", Meta = "Re-print", Icon = "\uE946", Accent = orange });
        AddPagination(cards, cardColumns, blue, green);
        var periodLabel = OrderHistoryPresentation.ReprintPeriodLabel(Period);
        return new(cards, $"{periodLabel} · Page {PageIndex + 1} · Choose an order to print its invoice or sticker.");
    }

    /// <summary>Adds reusable pager actions at deterministic responsive slots.</summary>
    private void AddPagination(List<ActionCard> cards, int cardColumns, Brush previousAccent, Brush nextAccent)
    {
        // No pager cards appear for a single page. Slots other than previous or next become
        // transparent spacers. Captions are one-based, so at PageIndex 1 Previous says page 1 and
        // Next says page 3.
        var showPrevious = PageIndex > 0;
        if (!showPrevious && !HasNext) return;
        var period = OrderHistoryPresentation.ReprintPeriodLabel(Period);
        foreach (var slot in ResponsiveLayoutPolicy.PaginationSlots(cards.Count, cardColumns, showPrevious, HasNext))
            cards.Add(slot switch
            {
                "previous" => Card("reprint-page-prev", "Previous", $"Go to page {PageIndex}", period, previousAccent, "\uE72B"),
                "next" => Card("reprint-page-next", "Next", $"Go to page {PageIndex + 2}", period, nextAccent, "\uE72A"),
                _ => new ActionCard { Id = "pagination-spacer", Title = "", IsLayoutSpacer = true, Accent = Brushes.Transparent }
            });
    }

    /// <summary>Creates a non-order navigation card.</summary>
    private static ActionCard Card(string id, string title, string subtitle, string meta, Brush accent, string icon) =>
        new() { Id = id, Title = title, Subtitle = subtitle, Meta = meta, Accent = accent, Icon = icon };

    /// <summary>
    /// Blank values are dropped and the rest trimmed, so missing fields leave no doubled
    /// separators.
    /// </summary>
    private static string Join(params string[] values) => string.Join("  /  ", values.Where(value => !string.IsNullOrWhiteSpace(value)).Select(value => value.Trim()));
}
