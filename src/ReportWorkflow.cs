/*
 * Holds the Reports page state. LoadAsync normalizes the requested range, clears earlier output
 * and calls the daily statistics endpoint. It then hands the result to Render, which fills the
 * headline texts and the row collections the page binds to. A shared generation counter lets only
 * the newest LoadAsync call update the status, the rows and the busy flag, so an older response
 * that finishes late is dropped. Range keys always pass through NormalizeRange, and RefreshRanges
 * rebuilds the selector with the active key flagged. The Custom dates are defaulted by
 * PrepareCustomRange and checked by TryValidateCustomRange, apart from loading.
 */
using System.Collections.ObjectModel;
using System.Globalization;
using System.Runtime.CompilerServices;
using System.Windows;
using MelreVo.Services;

namespace MelreVo;

/// <summary>Owns Reports presentation state.</summary>
public sealed class ReportWorkflow : ObservableViewModel
{
    /// <summary>Most recent summary payload rendered by the Reports page.</summary>
    public ShiftSummary? CurrentSummary { get; private set; }

    /// <summary>
    /// Each collection is emptied by Clear and refilled in place by Render, never replaced, so
    /// existing bindings to it stay attached.
    /// </summary>
    public ObservableCollection<ReportValueRow> FinancialRows { get; } = [];
    public ObservableCollection<ReportValueRow> OperationalRows { get; } = [];
    public ObservableCollection<PaymentMethodTotal> PaymentMethods { get; } = [];
    public ObservableCollection<CategoryUsageSummary> CategoryUsage { get; } = [];
    public ObservableCollection<OilSupplyUsageSummary> OilSupplyUsage { get; } = [];
    public ObservableCollection<ItemUsageSummary> ItemsUsed { get; } = [];
    public ObservableCollection<OrderTimelineSummary> Orders { get; } = [];
    public ObservableCollection<UserSalesSummary> UserSales { get; } = [];
    public ObservableCollection<WorkforcePerformanceSummary> Workforce { get; } = [];
    public ObservableCollection<TimeClockEntrySummary> TimeClockEntries { get; } = [];
    public ObservableCollection<ReportRangeOption> Ranges { get; } = [];

    /// <summary>
    /// The range key and label raise no change notifications; LoadAsync and Render set them, and
    /// the selector shows the active key through Ranges instead.
    /// </summary>
    public string CurrentRangeKey => _currentRangeKey;
    public string CurrentRangeLabel => _currentRangeLabel;

    public string StatusText { get => _statusText; private set => SetProperty(ref _statusText, value); }
    public string SalesTotalText { get => _salesTotalText; private set => SetProperty(ref _salesTotalText, value); }
    public string ServedVehiclesText { get => _servedVehiclesText; private set => SetProperty(ref _servedVehiclesText, value); }
    public string AverageTicketText { get => _averageTicketText; private set => SetProperty(ref _averageTicketText, value); }
    public string OpenOrdersText { get => _openOrdersText; private set => SetProperty(ref _openOrdersText, value); }
    public string LaborCostRateText { get => _laborCostRateText; set => SetProperty(ref _laborCostRateText, value); }
    public DateTime? CustomFromDate { get => _customFromDate; set => SetProperty(ref _customFromDate, value); }
    public DateTime? CustomToDate { get => _customToDate; set => SetProperty(ref _customToDate, value); }
    /// <summary>
    /// Both bounds are recomputed from DateTime.Today on every read, so the floor moves to January
    /// 1 of the new year once the year changes.
    /// </summary>
    public DateTime CustomRangeMinimum => new(DateTime.Today.Year, 1, 1); // current calendar year floor
    public DateTime CustomRangeMaximum => DateTime.Today; // maximum To date
    public string CustomRangeError { get => _customRangeError; set => SetProperty(ref _customRangeError, value); }
    /// <summary>
    /// GeneratingVisibility is derived from this flag, so its change is raised only when
    /// SetProperty reports that the flag actually changed.
    /// </summary>
    public bool IsGenerating { get => _isGenerating; private set { if (SetProperty(ref _isGenerating, value)) OnPropertyChanged(nameof(GeneratingVisibility)); } }
    public Visibility GeneratingVisibility => IsGenerating ? Visibility.Visible : Visibility.Collapsed;

    /// <summary>Fetches the daily statistics endpoint, ignoring stale concurrent responses.</summary>
    public async Task LoadAsync(ITechApiClient api, string range, DateTime? customFrom, DateTime? customTo, CancellationToken cancellationToken)
    {
        // Each call takes a new generation number, and later steps compare it with the shared
        // counter. For example, call A gets 1 and call B gets 2; when A's response arrives the
        // counter reads 2, so A's result, error text and busy-flag reset are all skipped.
        var generation = Interlocked.Increment(ref _requestGeneration);
        _currentRangeKey = NormalizeRange(range);
        // Caller dates replace the stored Custom dates only when both are supplied, with the time
        // stripped; otherwise the stored dates are sent as they are.
        if (_currentRangeKey == "custom" && customFrom.HasValue && customTo.HasValue)
        {
            CustomFromDate = customFrom.Value.Date;
            CustomToDate = customTo.Value.Date;
        }
        _currentRangeLabel = RangeLabel(_currentRangeKey);
        // Clearing before the request makes the page show zeroed totals and empty lists while
        // loading, instead of the previous range's figures.
        Clear();
        StatusText = $"Loading {_currentRangeLabel} analytics…";
        // This marks the newly requested key as active before any response arrives.
        RefreshRanges();
        IsGenerating = true;
        try
        {
            // Bounds are sent only for the custom key; every named range sends null for both
            // dates.
            var summary = await api.GetDailyStatisticsAsync(
                cancellationToken,
                _currentRangeKey,
                _currentRangeKey == "custom" ? CustomFromDate : null,
                _currentRangeKey == "custom" ? CustomToDate : null);
            if (generation == Interlocked.Read(ref _requestGeneration)) Render(summary);
        }
        catch (Exception ex)
        {
            // Any exception, cancellation included, becomes status text and is not rethrown; the
            // collections stay as cleared at the start of the call.
            if (generation == Interlocked.Read(ref _requestGeneration)) StatusText = $"Reports unavailable: {ex.Message}";
        }
        finally
        {
            // If a newer call has started, the busy flag stays on, because that call will clear it
            // when it finishes.
            if (generation == Interlocked.Read(ref _requestGeneration)) IsGenerating = false;
        }
    }

    /// <summary>Validates the inclusive Custom bounds without allowing the API to clamp invalid input.</summary>
    public bool TryValidateCustomRange(out DateTime from, out DateTime to)
    {
        // The out values are assigned even when a date is missing, so callers should use them only
        // when the method returns true.
        from = CustomFromDate?.Date ?? default;
        to = CustomToDate?.Date ?? default;
        // Checks stop at the first failure, so only one message is shown; a From date before the
        // floor that is also after To reports the floor error.
        if (!CustomFromDate.HasValue || !CustomToDate.HasValue) { CustomRangeError = "Choose both From and To dates."; return false; }
        if (from < CustomRangeMinimum) { CustomRangeError = $"From cannot be earlier than January 1, {DateTime.Today.Year}."; return false; }
        if (to > CustomRangeMaximum) { CustomRangeError = "To cannot be later than today."; return false; }
        if (from > to) { CustomRangeError = "From cannot be later than To."; return false; }
        // Success clears any message left by an earlier failed check.
        CustomRangeError = ""; return true;
    }

    /// <summary>Defaults an opened inline editor immediately instead of waiting for a click event.</summary>
    public void PrepareCustomRange()
    {
        // The ??= operators keep dates the user already chose and fill only the missing ones with
        // the year floor and today.
        CustomFromDate ??= CustomRangeMinimum;
        CustomToDate ??= CustomRangeMaximum;
        CustomRangeError = "";
    }

    /// <summary>Maps versioned payload fields into stable UI rows; absent sections render empty.</summary>
    public void Render(ShiftSummary summary)
    {
        CurrentSummary = summary;
        // The server's key and label take precedence. A blank key keeps the current key, and a
        // blank label is derived from the key.
        _currentRangeKey = string.IsNullOrWhiteSpace(summary.RangeKey) ? _currentRangeKey : NormalizeRange(summary.RangeKey);
        _currentRangeLabel = string.IsNullOrWhiteSpace(summary.RangeLabel) ? RangeLabel(_currentRangeKey) : summary.RangeLabel;
        var payments = summary.PaymentMethods ?? [];
        // A non-positive SalesTotal falls back to the sum of payment method totals, and a
        // non-positive GrossSales falls back to that invoice total. For example, SalesTotal 0 with
        // payments of 40 and 60 gives an invoice total of 100, and gross sales of 100 when
        // GrossSales is also 0.
        var invoiceTotal = summary.SalesTotal > 0 ? summary.SalesTotal : payments.Sum(method => method.Total);
        var grossSales = summary.GrossSales > 0 ? summary.GrossSales : invoiceTotal;
        // Clear runs before any rows are added, so rendering twice does not duplicate rows.
        Clear();
        SalesTotalText = grossSales.ToString("C");
        ServedVehiclesText = summary.ServedVehicles.ToString("N0", CultureInfo.CurrentCulture);
        // The invoice-based average is preferred; AverageTicket is used only when it is zero or
        // negative.
        AverageTicketText = (summary.AverageInvoiceTicket > 0 ? summary.AverageInvoiceTicket : summary.AverageTicket).ToString("C");
        OpenOrdersText = summary.OpenOrders.ToString("N0", CultureInfo.CurrentCulture);
        // The status shows the label alone when both bounds are blank, and "label · start" when
        // the bounds match ignoring case. Otherwise it shows "label · start through end".
        StatusText = string.IsNullOrWhiteSpace(summary.RangeStart) && string.IsNullOrWhiteSpace(summary.RangeEnd)
            ? _currentRangeLabel
            : string.Equals(summary.RangeStart, summary.RangeEnd, StringComparison.OrdinalIgnoreCase) ? $"{_currentRangeLabel} · {summary.RangeStart}" : $"{_currentRangeLabel} · {summary.RangeStart} through {summary.RangeEnd}";

        // Rows are added in a fixed display order. Apart from the two fallbacks above, every
        // figure comes straight from the summary and is only formatted here.
        FinancialRows.Add(new("Sales total", grossSales.ToString("C"), "Before discounts and sales tax"));
        FinancialRows.Add(new("Coupons / discounts", summary.Discounts.ToString("C"), "Reductions applied at checkout"));
        FinancialRows.Add(new("Subtotal", summary.Subtotal.ToString("C"), "After discounts, before tax"));
        FinancialRows.Add(new("Tax collected", summary.TaxCollected.ToString("C"), "Period liability"));
        FinancialRows.Add(new("Invoice total", invoiceTotal.ToString("C"), "After tax and refunds"));
        FinancialRows.Add(new("Refunds", summary.Refunds.ToString("C"), "Refunded during closed-order accounting"));
        FinancialRows.Add(new("Opening drawer cash", summary.OpeningCash.ToString("C"), $"{summary.BusinessShiftCount:N0} store shift(s)"));
        FinancialRows.Add(new("Cash sales", summary.CashSales.ToString("C"), "Cash tenders"));
        FinancialRows.Add(new("Pay in", summary.PayIn.ToString("C"), "Drawer additions"));
        FinancialRows.Add(new("Pay out", summary.PayOut.ToString("C"), "Drawer removals"));
        FinancialRows.Add(new("Expected drawer cash", summary.DrawerCash.ToString("C"), "Opening + cash sales + movement"));
        FinancialRows.Add(new("Closing cash counted", summary.ClosingCash.ToString("C"), "Completed Close Shift counts"));
        FinancialRows.Add(new("Drawer over / short", summary.OverShort.ToString("C"), "Closing count minus expected"));

        OperationalRows.Add(new("Ticket count", summary.InvoiceCount.ToString("N0", CultureInfo.CurrentCulture), "Closed invoices"));
        OperationalRows.Add(new("Quick sales", summary.QuickSaleCount.ToString("N0", CultureInfo.CurrentCulture), "Closed tickets without a saved vehicle"));
        OperationalRows.Add(new("Gift card tickets", summary.GiftCardCount.ToString("N0", CultureInfo.CurrentCulture), "Gift-card tender activity"));
        OperationalRows.Add(new("Average ticket (invoices)", summary.AverageInvoiceTicket.ToString("C"), "Gross sales / closed tickets"));
        OperationalRows.Add(new("Average ticket (adjusted)", summary.AverageAdjustedTicket.ToString("C"), "After discounts and refunds"));
        OperationalRows.Add(new("Average service time", FormatMinutes(summary.AverageServiceMinutes), "Open-to-close cycle time"));
        OperationalRows.Add(new("Vehicles served", summary.ServedVehicles.ToString("N0", CultureInfo.CurrentCulture), "Closed tickets"));
        OperationalRows.Add(new("Oil changes", summary.OilChanges.ToString("N0", CultureInfo.CurrentCulture), "Completed services"));
        OperationalRows.Add(new("Open orders", summary.OpenOrders.ToString("N0", CultureInfo.CurrentCulture), "Work in progress"));
        OperationalRows.Add(new("Line items", summary.LineItems.ToString("N0", CultureInfo.CurrentCulture), "Products and services sold"));
        OperationalRows.Add(new("Average repair order", summary.AverageTicket.ToString("C"), "Revenue per closed vehicle"));
        OperationalRows.Add(new("Labor hours", summary.LaborTotalHours.ToString("0.00", CultureInfo.CurrentCulture), "Clocked time in selected period"));
        OperationalRows.Add(new("Labor hours / vehicle", summary.LaborHoursPerVehicle.ToString("0.00", CultureInfo.CurrentCulture), "Clocked hours / closed ticket"));
        // When no labor cost basis is configured, the three labor-cost rows show placeholders
        // rather than zero amounts.
        OperationalRows.Add(new("Labor cost", summary.LaborCostConfigured ? summary.LaborCost.ToString("C") : "Not configured", summary.LaborCostConfigured ? $"{summary.LaborCostPerHour:C}/hour blended cost" : "Admin can set the store cost basis above"));
        OperationalRows.Add(new("Labor cost %", summary.LaborCostConfigured ? $"{summary.LaborCostPercent.ToString("0.00", CultureInfo.CurrentCulture)}%" : "—", "Labor cost / adjusted sales"));
        OperationalRows.Add(new("Labor cost / vehicle", summary.LaborCostConfigured ? summary.LaborCostPerVehicle.ToString("C") : "—", "Labor cost / closed ticket"));
        // The "0.#" format keeps at most one decimal, so 87.24 shows as 87.2 and 90 shows as 90.
        OperationalRows.Add(new("Parts cost", summary.PartsCost.ToString("C"), $"{summary.PartsCostCoveragePercent:0.#}% of invoice lines have captured unit cost"));
        OperationalRows.Add(new("Parts cost %", $"{summary.PartsCostPercent.ToString("0.00", CultureInfo.CurrentCulture)}%", "Captured parts cost / adjusted sales"));
        OperationalRows.Add(new("Parts cost / vehicle", summary.PartsCostPerVehicle.ToString("C"), "Captured parts cost / closed ticket"));
        OperationalRows.Add(new("Employees clocked in", summary.OpenShiftCount.ToString("N0", CultureInfo.CurrentCulture), "Active employee time clocks"));
        OperationalRows.Add(new("Store shifts", summary.BusinessShiftCount.ToString("N0", CultureInfo.CurrentCulture), $"{summary.OpenBusinessShiftCount:N0} Open Shift record(s)"));
        // Sections are copied item by item into the existing collections; a null section adds
        // nothing, so its grid renders empty.
        foreach (var item in payments) PaymentMethods.Add(item);
        foreach (var item in summary.CategoryUsage ?? []) CategoryUsage.Add(item);
        foreach (var item in summary.OilSupplyUsage ?? []) OilSupplyUsage.Add(item);
        foreach (var item in summary.ItemsUsed ?? []) ItemsUsed.Add(item);
        foreach (var order in summary.Orders ?? []) Orders.Add(order);
        foreach (var user in summary.UserSales ?? []) UserSales.Add(user);
        foreach (var person in summary.Workforce ?? []) Workforce.Add(person);
        foreach (var entry in summary.TimeClockEntries ?? []) TimeClockEntries.Add(entry);
        // The selector is marked again because the server's key may differ from the requested one.
        RefreshRanges();
    }

    /// <summary>
    /// Resets every list and the four headline texts; StatusText, the range key and label, the
    /// Custom dates and CurrentSummary are left unchanged.
    /// </summary>
    public void Clear()
    {
        FinancialRows.Clear();
        OperationalRows.Clear();
        PaymentMethods.Clear();
        CategoryUsage.Clear();
        OilSupplyUsage.Clear();
        ItemsUsed.Clear();
        Orders.Clear();
        UserSales.Clear();
        Workforce.Clear();
        TimeClockEntries.Clear();
        SalesTotalText = "$0.00";
        ServedVehiclesText = "0";
        AverageTicketText = "$0.00";
        OpenOrdersText = "0";
    }

    /// <summary>Rebuilds the fixed range choices, marking the active one.</summary>
    public void RefreshRanges()
    {
        Ranges.Clear();
        // The eight keys are already in normalized form, so each maps to its own label and at most
        // one option is marked active.
        foreach (var key in new[] { "today", "yesterday", "current_week", "last_week", "current_month", "last_month", "ytd", "custom" })
            Ranges.Add(new ReportRangeOption(key, RangeLabel(key), string.Equals(key, _currentRangeKey, StringComparison.OrdinalIgnoreCase)));
    }

    /// <summary>
    /// Trims and lowercases the input and accepts the "week" and "month" aliases. Anything else,
    /// null and empty included, becomes "today"; for example, " Week " gives "current_week".
    /// </summary>
    public static string NormalizeRange(string? range) => (range ?? "").Trim().ToLowerInvariant() switch
    {
        "yesterday" => "yesterday",
        "week" or "current_week" => "current_week",
        "last_week" => "last_week",
        "month" or "current_month" => "current_month",
        "last_month" => "last_month",
        "ytd" => "ytd",
        "custom" => "custom",
        _ => "today"
    };

    /// <summary>
    /// The input is normalized first, so "month" gives "Current Month" and an unknown string gives
    /// "Today".
    /// </summary>
    public static string RangeLabel(string? range) => NormalizeRange(range) switch
    {
        "yesterday" => "Yesterday",
        "current_week" => "Current Week",
        "last_week" => "Last Week",
        "current_month" => "Current Month",
        "last_month" => "Last Month",
        "ytd" => "YTD",
        "custom" => "From / To",
        _ => "Today"
    };

    /// <summary>Render elapsed minutes in the shortest operational unit.</summary>
    public static string FormatMinutes(decimal minutes)
    {
        // Zero or negative input gives "0 min". Otherwise the value is rounded half away from zero
        // and split into hours: 89.5 becomes 90 and shows "1h 30m", 45.4 shows "45 min", and 0.3
        // rounds to 0 and shows "0 min".
        if (minutes <= 0) return "0 min";
        var wholeMinutes = (int)Math.Round(minutes, MidpointRounding.AwayFromZero);
        var hours = wholeMinutes / 60;
        var remainder = wholeMinutes % 60;
        return hours > 0 ? $"{hours}h {remainder}m" : $"{remainder} min";
    }

    /// <summary>
    /// Shared by all LoadAsync calls and touched only through Interlocked.
    /// </summary>
    long _requestGeneration;
    bool _isGenerating;
    string _currentRangeKey = "today"; string _currentRangeLabel = "Today";
    string _statusText = "Loading analytics.";
    string _salesTotalText = "$0.00", _servedVehiclesText = "0", _averageTicketText = "$0.00", _openOrdersText = "0";
    string _laborCostRateText = "";
    /// <summary>
    /// These match PrepareCustomRange's defaults, fixed when the object is created: January 1 of
    /// the current year through today.
    /// </summary>
    DateTime? _customFromDate = new DateTime(DateTime.Today.Year, 1, 1), _customToDate = DateTime.Today;
    string _customRangeError = "";
}
