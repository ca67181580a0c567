/*
 * Runs the sales ledger screen by storing the period, page and navigation state on the hosting
 * MainWindow, then asking ReprintTransactionsController to reload closed orders, so the window
 * holds the query state and this control does not. Period buttons and the date-range pair set
 * closedOrderPeriod, the page buttons move reprintPageIndex, and a row click opens that row's
 * order for reprint. Search text and the tender combo only filter rows already loaded, through the
 * default collection view, and then recompute the visible total and count. Loading restores a
 * saved custom range and subscribes to the window's row collection, and unloading releases that
 * subscription.
 */
using System;
using System.Collections.Specialized;
using System.Globalization;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;

namespace MelreVo;

/// <summary>
/// Sales Ledger - date period buttons, paging, row reprint and local search/filter.
/// </summary>
public partial class TransactionsView : UserControl
{
    /// <summary>
    /// Stops a second subscription when Loaded fires again before Unloaded has run.
    /// </summary>
    private bool rowsSubscribed;

    /// <summary>
    /// Holds the window that was subscribed to, so Unloaded detaches from that same instance even
    /// when the control may no longer sit inside it.
    /// </summary>
    private MainWindow? subscribedHost;

    public TransactionsView()
    {
        InitializeComponent();
        Loaded += TransactionsView_Loaded;
        Unloaded += TransactionsView_Unloaded;
    }

    /// <summary>
    /// Null when the control is not hosted in a MainWindow, and then the handlers below return
    /// without acting.
    /// </summary>
    private MainWindow? WindowHost => Window.GetWindow(this) as MainWindow;

    private async void Period_Click(object sender, RoutedEventArgs e)
    {
        if (WindowHost is not { } window ||
            sender is not Button { Tag: string period })
        {
            return;
        }

        window.reprintReturnToFleetAccount = false;
        // The button's Tag string carries the period key, and it is normalized before it is
        // stored.
        window.closedOrderPeriod = OrderHistoryPresentation.NormalizeClosedOrderPeriod(period);
        // Clears any message left by an earlier custom-range attempt.
        RangeErrorText.Text = "";
        await ReprintTransactionsController.ShowTodayClosedOrdersAsync(window, fromUser: true);
    }

    private async void ApplyDates_Click(object sender, RoutedEventArgs e)
    {
        if (WindowHost is not { } window)
        {
            return;
        }

        var today = DateOnly.FromDateTime(DateTime.Today);
        // Earliest allowed start, the same three-month limit that Loaded applies to the pickers.
        var earliest = today.AddMonths(-3);

        if (FromDatePicker.SelectedDate is not { } fromDateTime ||
            ToDatePicker.SelectedDate is not { } toDateTime)
        {
            RangeErrorText.Text = "Choose both dates.";
            return;
        }

        var from = DateOnly.FromDateTime(fromDateTime);
        var to = DateOnly.FromDateTime(toDateTime);
        // A start three months and one day ago fails, an end tomorrow fails, and a start after the
        // end fails.
        if (from < earliest || to > today || from > to)
        {
            RangeErrorText.Text = "Choose a valid range within the past 3 months.";
            return;
        }

        RangeErrorText.Text = "";
        // Stores the range as custom:from:to with yyyy-MM-dd dates, the form that
        // TryParseClosedOrderCustomPeriod reads back in Loaded to restore the pickers.
        window.closedOrderPeriod = $"custom:{from:yyyy-MM-dd}:{to:yyyy-MM-dd}";
        await ReprintTransactionsController.ShowTodayClosedOrdersAsync(window, fromUser: true);
    }

    private async void TransactionRow_Click(object sender, RoutedEventArgs e)
    {
        // The clicked button's DataContext is the ledger row it shows, and clicks from any other
        // source are ignored.
        if (WindowHost is not { } window ||
            sender is not Button { DataContext: TransactionLedgerRow row })
        {
            return;
        }

        window.reprintReturnToFleetAccount = false;
        window.reprintReturnToInvoiceFinder = false;
        await ReprintTransactionsController.ShowReprintOrderAsync(window, row.Order);
    }

    private async void PreviousPage_Click(object sender, RoutedEventArgs e)
    {
        // The index is zero-based, so the click does nothing on the first page.
        if (WindowHost is not { } window || window.reprintPageIndex <= 0)
        {
            return;
        }

        window.reprintPageIndex--;
        // Paging passes false for fromUser, while period and date changes pass true.
        await ReprintTransactionsController.ShowTodayClosedOrdersAsync(window, false);
    }

    private async void NextPage_Click(object sender, RoutedEventArgs e)
    {
        // reprintHasNext comes from the controller's last load and keeps the index from moving
        // past the final page.
        if (WindowHost is not { } window || !window.reprintHasNext)
        {
            return;
        }

        window.reprintPageIndex++;
        await ReprintTransactionsController.ShowTodayClosedOrdersAsync(window, false);
    }

    private void SearchBox_TextChanged(object sender, TextChangedEventArgs e) => RefreshFilter();

    private void TenderFilter_SelectionChanged(object sender, SelectionChangedEventArgs e) =>
        RefreshFilter();

    private void ClearSearch_Click(object sender, RoutedEventArgs e)
    {
        // Clearing the box raises TextChanged, which refilters the list, so no explicit refresh is
        // needed.
        SearchBox.Clear();
        SearchBox.Focus();
    }

    private void TransactionsView_Loaded(object sender, RoutedEventArgs e)
    {
        var today = DateTime.Today;
        // Limits both pickers to the past three months up to today, matching the check in
        // ApplyDates_Click.
        FromDatePicker.DisplayDateStart = today.AddMonths(-3);
        FromDatePicker.DisplayDateEnd = today;
        ToDatePicker.DisplayDateStart = today.AddMonths(-3);
        ToDatePicker.DisplayDateEnd = today;

        // If the window still holds a custom period, the pickers show that range; otherwise both
        // default to today.
        if (WindowHost is { } window &&
            OrderHistoryPresentation.TryParseClosedOrderCustomPeriod(
                window.closedOrderPeriod,
                out var restoredFrom,
                out var restoredTo))
        {
            // ToDateTime at midnight turns the DateOnly back into the DateTime the DatePicker
            // takes.
            FromDatePicker.SelectedDate = restoredFrom.ToDateTime(TimeOnly.MinValue);
            ToDatePicker.SelectedDate = restoredTo.ToDateTime(TimeOnly.MinValue);
        }
        else
        {
            FromDatePicker.SelectedDate = today;
            ToDatePicker.SelectedDate = today;
        }

        if (!rowsSubscribed && WindowHost is { } host)
        {
            // Refilters whenever the controller changes the rows, so the totals follow each newly
            // loaded page.
            host.TransactionLedgerRows.CollectionChanged += TransactionLedgerRows_CollectionChanged;
            subscribedHost = host;
            rowsSubscribed = true;
        }

        RefreshFilter();
    }

    private void TransactionsView_Unloaded(object sender, RoutedEventArgs e)
    {
        if (rowsSubscribed && subscribedHost is { } host)
        {
            host.TransactionLedgerRows.CollectionChanged -= TransactionLedgerRows_CollectionChanged;
            subscribedHost = null;
            rowsSubscribed = false;
        }
    }

    private void TransactionLedgerRows_CollectionChanged(
        object? sender, NotifyCollectionChangedEventArgs e) => RefreshFilter();

    private void RefreshFilter()
    {
        // The null-conditional covers handlers that run before TransactionList is set, and a list
        // with no source yet is also skipped.
        if (TransactionList?.ItemsSource is not { } itemsSource)
        {
            return;
        }

        var view = CollectionViewSource.GetDefaultView(itemsSource);
        var tenderFilter = (TenderFilter.SelectedItem as ComboBoxItem)?.Tag?.ToString();
        var searchText = SearchBox?.Text ?? "";
        // The lambda captures the current text and tender, so every later change calls
        // RefreshFilter again to build a new predicate.
        view.Filter = item => item is TransactionLedgerRow row &&
            TransactionLedgerPresentation.Matches(row, searchText, tenderFilter);
        view.Refresh();

        // Enumerating the view yields only the rows that passed the filter.
        var visibleRows = view.OfType<TransactionLedgerRow>().ToArray();
        // Blank search with tender "all" counts as unfiltered and shows PAGE TOTAL; any search
        // text or other tender shows FILTERED TOTAL.
        var filtered =
            !string.IsNullOrWhiteSpace(searchText) ||
            !string.Equals(
                TransactionLedgerPresentation.NormalizeTenderFilter(tenderFilter),
                "all",
                StringComparison.Ordinal);
        VisibleTotalLabel.Text = filtered ? "FILTERED TOTAL" : "PAGE TOTAL";
        VisibleTotalText.Text = TransactionLedgerPresentation.VisibleTotal(visibleRows)
            .ToString("C", CultureInfo.CurrentCulture);
        // Only a single row gets the singular wording, so zero rows read "0 transactions shown".
        VisibleCountText.Text = visibleRows.Length == 1
            ? "1 transaction shown"
            : $"{visibleRows.Length} transactions shown";
    }
}
