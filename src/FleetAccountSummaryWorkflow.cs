/*
 * View model for a fleet account screen. It turns a full account detail (Load) or a cached summary
 * (LoadLocal) into display strings and a ledger table of closed orders. Rows come from an
 * in-memory order list, filtered by the outstanding/recent tab and the advanced criteria and
 * capped at ten. Later pages arrive through ApplyServerPage, with SetPageLoading around the fetch.
 * When outstanding rows are selected, each row raises SelectionChanged back into this class, and
 * the selection is mirrored into a dictionary keyed by order id that feeds the bulk mark-paid
 * action. Loads, tab and filter changes, and server page resets clear that selection first.
 */
using System.Collections.ObjectModel;
using System.Globalization;
using System.Windows;

namespace MelreVo;

public sealed class FleetAccountSummaryWorkflow : ObservableViewModel
{
    /// <summary>
    /// Used both as the number of rows shown from local data and as the threshold for
    /// RequiresBackendPaging: an account with 11 completed visits turns backend paging on.
    /// </summary>
    public const int PageSize = 10;
    public ObservableCollection<ReportRangeOption> Filters { get; } = [];
    public ObservableCollection<FleetAccountLedgerRow> Rows { get; } = [];
    /// <summary>
    /// Set to true only by Load and back to false by LoadLocal. It gates SetFilter and
    /// CanMarkSelectedPaid.
    /// </summary>
    private bool hasAuthoritativeDetail;
    private bool canDeleteAccount;
    /// <summary>
    /// Holds closed orders, newest id first. Load replaces it, LoadLocal empties it, and
    /// ApplyReceiptEmailStatus patches single entries.
    /// </summary>
    private IReadOnlyList<OrderSummary> completedOrders = [];
    /// <summary>
    /// Compared on each load so the advanced filter is reset only when a different account is
    /// loaded and survives a refresh of the same one.
    /// </summary>
    private int loadedAccountId;
    private bool requiresBackendPaging;
    private bool hasMore;
    private bool pageLoading;
    /// <summary>
    /// Holds only "outstanding" or "recent", and is compared ordinally everywhere.
    /// </summary>
    private string currentFilter = "recent";
    /// <summary>
    /// Totals for the current result set. RefreshRows computes them locally, ApplyServerPage takes
    /// them from the server page, and UpdateTableCopy reads them.
    /// </summary>
    private int totalMatches;
    private decimal matchingBalanceDue;
    private string balanceText = "$0.00";
    private string balanceLabel = "ACCOUNT BALANCE";
    private string outstandingAmountText = "$0.00";
    private string outstandingCountText = "0 due";
    private string vehicleCountText = "0";
    private string completedVisitCountText = "0";
    private string activityCountText = "0 activity entries";
    private string tableTitle = "Recent completed visits";
    private string tableSummary = "No completed visits loaded.";
    private string emptyTitle = "No completed visits";
    private string emptySubtitle = "Completed fleet invoices will appear here.";
    private string deleteBlockReason = string.Empty;
    private FleetInvoiceFilterCriteria advancedFilter = FleetInvoiceFilterCriteria.Empty;
    /// <summary>
    /// Keyed by order id and holding only rows that are both outstanding and selected. Rows
    /// appended by a non-reset server page leave it intact.
    /// </summary>
    private readonly Dictionary<int, OrderSummary> selectedInvoices = [];
    /// <summary>
    /// While true, per-row selection events update the dictionary but skip notifications, so a bulk
    /// change raises one NotifySelectionChanged at the end.
    /// </summary>
    private bool changingSelection;

    public string BalanceText { get => balanceText; private set => SetProperty(ref balanceText, value); }
    public string BalanceLabel { get => balanceLabel; private set => SetProperty(ref balanceLabel, value); }
    public string OutstandingAmountText { get => outstandingAmountText; private set => SetProperty(ref outstandingAmountText, value); }
    public string OutstandingCountText { get => outstandingCountText; private set => SetProperty(ref outstandingCountText, value); }
    public string VehicleCountText { get => vehicleCountText; private set => SetProperty(ref vehicleCountText, value); }
    public string CompletedVisitCountText { get => completedVisitCountText; private set => SetProperty(ref completedVisitCountText, value); }
    public string ActivityCountText { get => activityCountText; private set => SetProperty(ref activityCountText, value); }
    public string TableTitle { get => tableTitle; private set => SetProperty(ref tableTitle, value); }
    public string TableSummary { get => tableSummary; private set => SetProperty(ref tableSummary, value); }
    public string EmptyTitle { get => emptyTitle; private set => SetProperty(ref emptyTitle, value); }
    public string EmptySubtitle { get => emptySubtitle; private set => SetProperty(ref emptySubtitle, value); }
    public bool HasAuthoritativeDetail { get => hasAuthoritativeDetail; private set => SetProperty(ref hasAuthoritativeDetail, value); }
    public bool CanDeleteAccount { get => canDeleteAccount; private set => SetProperty(ref canDeleteAccount, value); }
    public string DeleteBlockReason { get => deleteBlockReason; private set => SetProperty(ref deleteBlockReason, value); }
    public Visibility DeleteAccountVisibility => CanDeleteAccount ? Visibility.Visible : Visibility.Collapsed;
    /// <summary>
    /// Rows changes do not raise this by themselves; UpdateTableCopy raises it after each rebuild
    /// or page.
    /// </summary>
    public Visibility EmptyVisibility => Rows.Count == 0 ? Visibility.Visible : Visibility.Collapsed;

    public FleetInvoiceFilterCriteria AdvancedFilter => advancedFilter;
    public bool HasAdvancedFilter => advancedFilter.ActiveCount > 0;
    public string AdvancedFilterButtonText => HasAdvancedFilter ? $"Filters ({advancedFilter.ActiveCount})" : "Filter";
    public string AdvancedFilterSummary => advancedFilter.Summary;
    public Visibility AdvancedFilterVisibility => HasAdvancedFilter ? Visibility.Visible : Visibility.Collapsed;

    public string CurrentFilter => currentFilter;
    public bool RequiresBackendPaging { get => requiresBackendPaging; private set => SetProperty(ref requiresBackendPaging, value); }
    public bool HasMore
    {
        get => hasMore;
        // Dependent properties are raised only when the value actually changes.
        private set
        {
            if (SetProperty(ref hasMore, value))
            {
                OnPropertyChanged(nameof(LoadMoreVisibility));
                OnPropertyChanged(nameof(CanLoadMore));
            }
        }
    }
    public bool PageLoading
    {
        get => pageLoading;
        private set
        {
            if (SetProperty(ref pageLoading, value))
            {
                OnPropertyChanged(nameof(LoadMoreButtonText));
                OnPropertyChanged(nameof(CanLoadMore));
            }
        }
    }
    /// <summary>
    /// Stays false while a page is loading, so another load cannot start before the current page is
    /// applied.
    /// </summary>
    public bool CanLoadMore => HasMore && !PageLoading;
    public string LoadMoreButtonText => PageLoading ? "Loading…" : "Load 10 more";
    public Visibility LoadMoreVisibility => HasMore ? Visibility.Visible : Visibility.Collapsed;

    public int SelectedInvoiceCount => selectedInvoices.Count;
    public decimal SelectedInvoiceBalance => selectedInvoices.Values.Sum(order => order.BalanceDue);
    public string MarkPaidButtonText => $"Mark Paid ({SelectedInvoiceCount:N0})";
    /// <summary>
    /// Needs authoritative detail, so a cached-only view can never offer mark-paid.
    /// </summary>
    public bool CanMarkSelectedPaid => HasAuthoritativeDetail && SelectedInvoiceCount > 0;
    public Visibility MarkPaidVisibility => string.Equals(currentFilter, "outstanding", StringComparison.Ordinal)
        ? Visibility.Visible
        : Visibility.Collapsed;
    public bool AllVisibleOutstandingSelected
    {
        // Returns false when no outstanding row is visible, so an empty table never reads as fully
        // selected.
        get
        {
            var visible = Rows.Where(row => row.IsOutstanding).ToArray();
            return visible.Length > 0 && visible.All(row => row.IsSelected);
        }
        set
        {
            // Only outstanding rows are touched. The dictionary is updated directly here, and any
            // row event raised meanwhile is muted by the flag.
            changingSelection = true;
            try
            {
                foreach (var row in Rows.Where(row => row.IsOutstanding))
                {
                    row.IsSelected = value;
                    UpdateSelectedInvoice(row);
                }
            }
            finally
            {
                changingSelection = false;
            }
            NotifySelectionChanged();
        }
    }

    public IReadOnlyList<OrderSummary> SelectedInvoices() =>
        selectedInvoices.Values.OrderBy(order => order.Id).ToArray();

    /// <summary>
    /// Patches three copies of the same order: the completedOrders record (via with), the
    /// selected-invoice record, and each displayed row. Non-positive ids are ignored.
    /// </summary>
    public void ApplyReceiptEmailStatus(int orderId, string? sentAt, string? sentTo, int sentCount)
    {
        if (orderId <= 0)
            return;
        // The stored count is at least 1, so a status applied with sentCount 0 still records one
        // send.
        completedOrders = completedOrders.Select(order => order.Id != orderId
            ? order
            : order with
            {
                ReceiptEmailSentAt = sentAt,
                ReceiptEmailSentTo = sentTo,
                ReceiptEmailSentCount = Math.Max(1, sentCount)
            }).ToArray();
        if (selectedInvoices.TryGetValue(orderId, out var selected))
        {
            selectedInvoices[orderId] = selected with
            {
                ReceiptEmailSentAt = sentAt,
                ReceiptEmailSentTo = sentTo,
                ReceiptEmailSentCount = Math.Max(1, sentCount)
            };
        }
        foreach (var row in Rows.Where(row => row.Order.Id == orderId))
            row.ApplyReceiptEmailStatus(sentAt, sentTo, sentCount);
    }

    /// <summary>
    /// Normalizes the detail, rebuilds completedOrders and the summary strings, picks the default
    /// tab, then rebuilds rows.
    /// </summary>
    public void Load(FleetAccountDetailResult detail, bool canManageAccount = true)
    {
        ClearSelection();
        detail = FleetReceivablePolicy.Normalize(detail);
        // Switching to another account drops any advanced filter from the previous one.
        if (loadedAccountId != detail.Account.Id)
            advancedFilter = FleetInvoiceFilterCriteria.Empty;
        loadedAccountId = detail.Account.Id;
        // Only status "Closed" (any case) counts as a completed visit.
        completedOrders = detail.Orders
            .Where(order => order.Status.Equals("Closed", StringComparison.OrdinalIgnoreCase))
            .OrderByDescending(order => order.Id)
            .ToArray();
        // Only balances above the settlement tolerance count as outstanding, so rounding residues
        // are excluded.
        var outstandingOrders = completedOrders.Where(order => order.BalanceDue > FleetReceivablePolicy.SettlementTolerance).ToArray();
        var historicalVehicleCount = completedOrders
            .Where(order => order.VehicleId is > 0)
            .Select(order => order.VehicleId!.Value)
            .Distinct()
            .Count();
        // Takes the larger of the server count and the local count, so a partial local list never
        // undercounts.
        var completedVisitCount = Math.Max(detail.CompletedOrderCount, completedOrders.Count);
        // When the server reports completed orders, its aggregates are used. Otherwise they come
        // from local orders: with a server count of 0 and three local closed orders, two of them
        // owing, this shows "2 invoices due".
        var outstandingCount = detail.CompletedOrderCount > 0
            ? detail.OutstandingOrderCount
            : outstandingOrders.Length;
        var outstandingAmount = detail.CompletedOrderCount > 0
            ? detail.OutstandingOrderAmount
            : outstandingOrders.Sum(order => order.BalanceDue);
        var vehicleCount = detail.CompletedOrderCount > 0
            ? detail.VehicleCount
            : historicalVehicleCount;
        HasAuthoritativeDetail = true;
        CanDeleteAccount = canManageAccount && detail.CanDelete;
        DeleteBlockReason = detail.DeleteBlockReason;
        OnPropertyChanged(nameof(DeleteAccountVisibility));
        // More visits than one page means the rest must be fetched from the backend.
        RequiresBackendPaging = completedVisitCount > PageSize;
        ShowAccountBalance(detail.Balance);
        OutstandingAmountText = outstandingAmount.ToString("C", CultureInfo.CurrentCulture);
        OutstandingCountText = outstandingCount == 1 ? "1 invoice due" : $"{outstandingCount:N0} invoices due";
        VehicleCountText = vehicleCount.ToString("N0", CultureInfo.CurrentCulture);
        CompletedVisitCountText = completedVisitCount.ToString("N0", CultureInfo.CurrentCulture);
        ActivityCountText = detail.Transactions.Count == 1
            ? "1 activity entry"
            : $"{detail.Transactions.Count:N0} activity entries";
        // Opens on the outstanding tab whenever anything is owed.
        currentFilter = outstandingCount > 0 ? "outstanding" : "recent";
        NotifyAdvancedFilterChanged();
        // Runs last because it reads currentFilter, RequiresBackendPaging and advancedFilter set
        // above.
        RefreshRows();
    }

    /// <summary>
    /// Shows a cached summary without orders, fills placeholder text, and disables deletion and
    /// paging.
    /// </summary>
    public void LoadLocal(FleetAccountSummary account, bool offline)
    {
        ClearSelection();
        if (loadedAccountId != account.Id)
            advancedFilter = FleetInvoiceFilterCriteria.Empty;
        loadedAccountId = account.Id;
        completedOrders = [];
        HasAuthoritativeDetail = false;
        CanDeleteAccount = false;
        DeleteBlockReason = offline
            ? "Reconnect before deleting a fleet account."
            : "Refresh the account before deleting it.";
        OnPropertyChanged(nameof(DeleteAccountVisibility));
        RequiresBackendPaging = false;
        HasMore = false;
        // A balance that is not yet synced is not displayed as an amount.
        if (account.PendingSync)
        {
            BalanceLabel = "ACCOUNT BALANCE";
            BalanceText = "Pending sync";
        }
        else
        {
            ShowAccountBalance(account.Balance);
        }
        OutstandingAmountText = "Unavailable";
        OutstandingCountText = offline ? "Reconnect to refresh" : "Refresh to load";
        VehicleCountText = "—";
        CompletedVisitCountText = "—";
        ActivityCountText = account.PendingSync ? "Account saved locally" : "Cached account";
        currentFilter = "recent";
        NotifyAdvancedFilterChanged();
        // Must run before the table text below, because UpdateTableCopy inside it would overwrite
        // those assignments.
        RefreshRows();
        TableTitle = account.PendingSync ? "Account pending cloud sync" : "Live account details unavailable";
        TableSummary = offline
            ? "Reconnect to load invoices, vehicles, and account activity."
            : "Refresh this account to load its current activity.";
        EmptyTitle = account.PendingSync ? "Fleet account saved locally" : "Cached summary only";
        EmptySubtitle = TableSummary;
    }

    private void ShowAccountBalance(decimal balance)
    {
        // A balance more negative than the tolerance is shown as a credit using its absolute
        // value: -25 gives ACCOUNT CREDIT and 25 formatted as currency. Smaller negatives clamp to
        // zero under ACCOUNT BALANCE.
        var isCredit = balance < -FleetReceivablePolicy.SettlementTolerance;
        BalanceLabel = isCredit ? "ACCOUNT CREDIT" : "ACCOUNT BALANCE";
        BalanceText = (isCredit ? Math.Abs(balance) : Math.Max(0m, balance))
            .ToString("C", CultureInfo.CurrentCulture);
    }

    public void SetFilter(string filter)
    {
        // Tabs cannot change until Load has supplied real orders.
        if (!HasAuthoritativeDetail)
            return;
        ClearSelection();
        // Any value other than "outstanding" (any case) falls back to "recent".
        currentFilter = string.Equals(filter, "outstanding", StringComparison.OrdinalIgnoreCase)
            ? "outstanding"
            : "recent";
        RefreshRows();
    }

    public bool TryApplyAdvancedFilter(
        DateTime? dateFrom,
        DateTime? dateTo,
        string? year,
        string? make,
        string? model,
        string? plateOrVin,
        out string error)
    {
        // On failure it returns false with a message and keeps the previous filter and selection.
        error = "";
        var normalizedYear = (year ?? "").Trim();
        // Only the date parts are compared, so a same-day range with different times passes.
        if (dateFrom is not null && dateTo is not null && dateFrom.Value.Date > dateTo.Value.Date)
        {
            error = "From date must be on or before To date.";
            return false;
        }

        // NumberStyles.None rejects signs and spaces. The year must be exactly four digits between
        // 1886 and two years past the current year, so "0199" fails because it parses to 199.
        if (normalizedYear.Length > 0 &&
            (!int.TryParse(normalizedYear, NumberStyles.None, CultureInfo.InvariantCulture, out var parsedYear) ||
             normalizedYear.Length != 4 ||
             parsedYear < 1886 ||
             parsedYear > DateTime.Today.Year + 2))
        {
            error = "Enter a valid four-digit vehicle year.";
            return false;
        }

        // Stores normalized values: dates truncated to midnight, make and model with whitespace
        // collapsed, and plate/VIN reduced to uppercase letters and digits so they match the
        // normalization in MatchesAdvancedFilter.
        advancedFilter = new FleetInvoiceFilterCriteria(
            dateFrom?.Date,
            dateTo?.Date,
            normalizedYear,
            NormalizeText(make),
            NormalizeText(model),
            NormalizeVehicleIdentity(plateOrVin));
        ClearSelection();
        NotifyAdvancedFilterChanged();
        RefreshRows();
        return true;
    }

    public void ClearAdvancedFilter()
    {
        ClearSelection();
        advancedFilter = FleetInvoiceFilterCriteria.Empty;
        NotifyAdvancedFilterChanged();
        RefreshRows();
    }

    public void SetPageLoading(bool loading) => PageLoading = loading;

    /// <summary>
    /// With reset, the selection and rows are cleared before adding. Otherwise the page is
    /// appended. Orders are normalized like Load but are added without MatchesAdvancedFilter, and
    /// the server totals replace the local ones.
    /// </summary>
    public void ApplyServerPage(FleetOrderPage page, bool reset)
    {
        if (reset)
        {
            ClearSelection();
            Rows.Clear();
        }
        foreach (var order in page.Orders)
            AddRow(FleetReceivablePolicy.Normalize(order));
        HasMore = page.HasMore;
        totalMatches = page.TotalMatches;
        matchingBalanceDue = page.BalanceDue;
        UpdateTableCopy();
    }

    private void RefreshRows()
    {
        // Rebuilds the tab options so their selected flags follow currentFilter.
        RefreshFilters();
        Rows.Clear();
        var source = string.Equals(currentFilter, "outstanding", StringComparison.Ordinal)
            ? completedOrders.Where(order => order.BalanceDue > FleetReceivablePolicy.SettlementTolerance)
            : completedOrders;
        var filtered = source.Where(MatchesAdvancedFilter).ToArray();
        // Filtering happens before Take, so totals cover all matches while at most ten rows are
        // shown.
        foreach (var order in filtered.Take(PageSize))
            AddRow(order);
        totalMatches = filtered.Length;
        matchingBalanceDue = filtered.Sum(order => order.BalanceDue);
        // With backend paging on, HasMore stays true even when the local matches fit on one page,
        // so the server can be asked for the rest.
        HasMore = RequiresBackendPaging || filtered.Length > PageSize;
        UpdateTableCopy();
    }

    private void UpdateTableCopy()
    {
        var outstanding = string.Equals(currentFilter, "outstanding", StringComparison.Ordinal);
        TableTitle = outstanding ? "Outstanding invoices" : "Recent completed visits";
        // The outstanding summary uses the match totals; the recent summary compares shown rows to
        // matches, for example "10 of 23 completed visit(s) shown".
        TableSummary = outstanding
            ? $"{totalMatches:N0} unpaid invoice(s) · {matchingBalanceDue:C} due"
            : $"{Rows.Count:N0} of {totalMatches:N0} completed visit(s) shown";
        if (HasAdvancedFilter)
            TableSummary += " · filtered";
        EmptyTitle = outstanding ? "No outstanding invoices" : "No completed visits";
        EmptySubtitle = outstanding
            ? (HasAdvancedFilter ? "No outstanding invoice matches these filters." : "Every completed fleet invoice is paid.")
            : (HasAdvancedFilter ? "No completed visit matches these filters." : "Completed fleet invoices will appear here.");
        // These three read Rows and currentFilter, which have no change events of their own.
        OnPropertyChanged(nameof(EmptyVisibility));
        OnPropertyChanged(nameof(MarkPaidVisibility));
        OnPropertyChanged(nameof(AllVisibleOutstandingSelected));
    }

    private void AddRow(OrderSummary order)
    {
        var row = FleetAccountLedgerRow.From(order);
        // Routes the row's own checkbox changes back into the selection dictionary.
        row.SelectionChanged += RowSelectionChanged;
        Rows.Add(row);
    }

    private void RowSelectionChanged(FleetAccountLedgerRow row)
    {
        UpdateSelectedInvoice(row);
        // Bulk operations set changingSelection and notify once themselves.
        if (!changingSelection)
            NotifySelectionChanged();
    }

    private void UpdateSelectedInvoice(FleetAccountLedgerRow row)
    {
        // Deselected or non-outstanding rows are removed, so the dictionary never holds a paid
        // invoice.
        if (row.IsOutstanding && row.IsSelected)
            selectedInvoices[row.Order.Id] = row.Order;
        else
            selectedInvoices.Remove(row.Order.Id);
    }

    private void ClearSelection()
    {
        // The dictionary is emptied before rows are deselected, so removals from row events during
        // the loop find nothing left to remove.
        selectedInvoices.Clear();
        changingSelection = true;
        try
        {
            foreach (var row in Rows)
                row.IsSelected = false;
        }
        finally
        {
            changingSelection = false;
        }
        NotifySelectionChanged();
    }

    private void NotifySelectionChanged()
    {
        OnPropertyChanged(nameof(SelectedInvoiceCount));
        OnPropertyChanged(nameof(SelectedInvoiceBalance));
        OnPropertyChanged(nameof(MarkPaidButtonText));
        OnPropertyChanged(nameof(CanMarkSelectedPaid));
        OnPropertyChanged(nameof(AllVisibleOutstandingSelected));
    }

    // ── Filter matching ───────────────────────────────────────────────────────

    private bool MatchesAdvancedFilter(OrderSummary order)
    {
        // With no active criteria, every order matches.
        if (!HasAdvancedFilter)
            return true;
        // When any date bound is set, an order whose date cannot be parsed is excluded.
        if ((advancedFilter.DateFrom is not null || advancedFilter.DateTo is not null) &&
            (!TryParseOrderDate(order.Date, out var orderDate) ||
             (advancedFilter.DateFrom is not null && orderDate.Date < advancedFilter.DateFrom.Value) ||
             (advancedFilter.DateTo is not null && orderDate.Date > advancedFilter.DateTo.Value)))
            return false;
        // The year comes from the structured field or the leading word of the vehicle text.
        if (advancedFilter.Year.Length > 0 &&
            !string.Equals(ResolveVehicleYear(order), advancedFilter.Year, StringComparison.OrdinalIgnoreCase))
            return false;
        // Make and model fall back to the whole vehicle description, so a make filter of "Ford"
        // still matches "2019 Ford Transit".
        if (advancedFilter.Make.Length > 0 &&
            !ContainsNormalized(ResolveVehiclePart(order.VehicleMake, order.Vehicle), advancedFilter.Make))
            return false;
        if (advancedFilter.Model.Length > 0 &&
            !ContainsNormalized(ResolveVehiclePart(order.VehicleModel, order.Vehicle), advancedFilter.Model))
            return false;
        // Both sides are stripped to letters and digits before the substring test, so "ab-12"
        // matches plate "AB 12 CD".
        return advancedFilter.PlateOrVin.Length == 0 ||
               NormalizeVehicleIdentity(order.Plate).Contains(advancedFilter.PlateOrVin, StringComparison.OrdinalIgnoreCase) ||
               NormalizeVehicleIdentity(order.Vin).Contains(advancedFilter.PlateOrVin, StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Tries the current culture first, then the invariant culture.
    /// </summary>
    private static bool TryParseOrderDate(string? value, out DateTime parsed) =>
        DateTime.TryParse(value, CultureInfo.CurrentCulture, DateTimeStyles.AllowWhiteSpaces, out parsed) ||
        DateTime.TryParse(value, CultureInfo.InvariantCulture, DateTimeStyles.AllowWhiteSpaces, out parsed);

    private static string ResolveVehicleYear(OrderSummary order)
    {
        if (!string.IsNullOrWhiteSpace(order.VehicleYear))
            return order.VehicleYear.Trim();
        // Fallback for orders without a structured year: "2019 Ford Transit" yields "2019", and
        // "Ford Transit" yields an empty string, which never matches a set year.
        var firstWord = order.Vehicle.Split(' ', StringSplitOptions.RemoveEmptyEntries).FirstOrDefault() ?? "";
        return firstWord.Length == 4 && int.TryParse(firstWord, NumberStyles.None, CultureInfo.InvariantCulture, out _)
            ? firstWord
            : "";
    }

    private static string ResolveVehiclePart(string? structuredValue, string fallback) =>
        string.IsNullOrWhiteSpace(structuredValue) ? fallback : structuredValue;

    /// <summary>
    /// value is expected to be normalized already by TryApplyAdvancedFilter; only source is
    /// normalized here.
    /// </summary>
    private static bool ContainsNormalized(string source, string value) =>
        NormalizeText(source).Contains(value, StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// A null separator splits on any whitespace, so "  Ford   Transit " becomes "Ford Transit".
    /// </summary>
    private static string NormalizeText(string? value) =>
        string.Join(' ', (value ?? "").Split((char[]?)null, StringSplitOptions.RemoveEmptyEntries)).Trim();

    /// <summary>
    /// Keeps only letters and digits in uppercase: "ab-12 cd" becomes "AB12CD".
    /// </summary>
    private static string NormalizeVehicleIdentity(string? value) =>
        new((value ?? "")
            .Where(char.IsLetterOrDigit)
            .Select(char.ToUpperInvariant)
            .ToArray());

    private void NotifyAdvancedFilterChanged()
    {
        OnPropertyChanged(nameof(AdvancedFilter));
        OnPropertyChanged(nameof(HasAdvancedFilter));
        OnPropertyChanged(nameof(AdvancedFilterButtonText));
        OnPropertyChanged(nameof(AdvancedFilterSummary));
        OnPropertyChanged(nameof(AdvancedFilterVisibility));
    }

    private void RefreshFilters()
    {
        // Rebuilt on each refresh, so exactly one option is marked as current.
        Filters.Clear();
        Filters.Add(new ReportRangeOption("outstanding", "Outstanding", currentFilter == "outstanding"));
        Filters.Add(new ReportRangeOption("recent", "Recent visits", currentFilter == "recent"));
    }
}
