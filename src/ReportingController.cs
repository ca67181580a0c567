namespace MelreVo;

/// <summary>
/// The manager's sales and performance report (Daily Statistics) for a chosen range. The figures
/// themselves are loaded and rendered by ReportWorkflow; this opens the screen for a range and
/// keeps the loaded summary for printing.
/// </summary>
internal static class ReportingController
{
    /// <summary>
    /// A range picked on the report screen. "From / To" opens the date editor first; its Apply
    /// loads the custom range. Any other range loads at once.
    /// </summary>
    internal static async Task SelectManagerReportRangeAsync(this MainWindow __mainWindow, string range)
    {
        if (ReportWorkflow.NormalizeRange(range) == "custom")
        {
            __mainWindow.ReportScreen.PrepareCustomRange();
            __mainWindow.ShowReportCustomRange();
            return;
        }

        await __mainWindow.LoadManagerReportRangeAsync(range);
    }

    /// <summary>
    /// A custom range is checked before anything loads; an invalid one reopens the date editor
    /// with its message instead of letting the server clamp it.
    /// </summary>
    internal static async Task LoadManagerReportRangeAsync(this MainWindow __mainWindow, string range, DateTime? customFrom = null, DateTime? customTo = null)
    {
        var rangeKey = ReportWorkflow.NormalizeRange(range);
        if (rangeKey == "custom")
        {
            if (customFrom.HasValue && customTo.HasValue)
            {
                __mainWindow.ReportScreen.CustomFromDate = customFrom.Value.Date;
                __mainWindow.ReportScreen.CustomToDate = customTo.Value.Date;
            }
            if (!__mainWindow.ReportScreen.TryValidateCustomRange(out _, out _))
            {
                __mainWindow.FooterRight = __mainWindow.ReportScreen.CustomRangeError;
                __mainWindow.ShowReportCustomRange();
                return;
            }
        }

        __mainWindow.currentScreen = "reports";
        __mainWindow.HeaderTitle = "Daily Statistics";
        __mainWindow.ScreenTitle = ReportWorkflow.RangeLabel(rangeKey);
        __mainWindow.ScreenSubtitle = "Sales, tickets, tenders, employee productivity, service mix, and cost performance.";
        __mainWindow.showInput = false;
        __mainWindow.showInvoice = false;
        __mainWindow.CardColumns = 3;
        __mainWindow.Cards.Clear();
        __mainWindow.Cards.Add(__mainWindow.MenuCard(
            "print-manager-report",
            "Print Report",
            __mainWindow.PrinterSelectionSubtitle("report", "report printer"),
            ReportWorkflow.RangeLabel(rangeKey),
            __mainWindow.red,
            "\uE749"));
        // The previous range's summary is dropped first, so Print never prints it under the new
        // range's label.
        __mainWindow.currentShiftSummary = null;
        ShellPresentationController.RefreshShell(__mainWindow, true);

        await __mainWindow.ReportScreen.LoadAsync(__mainWindow.api, rangeKey, customFrom, customTo, __mainWindow.lifetime.Token);
        // Another screen or range chosen while this one loaded keeps what it shows.
        if (__mainWindow.currentScreen != "reports" || __mainWindow.ReportScreen.CurrentRangeKey != rangeKey)
        {
            return;
        }

        __mainWindow.currentShiftSummary = __mainWindow.ReportScreen.CurrentSummary;
        ShellPresentationController.RefreshShell(__mainWindow, true);
    }

    private static void ShowReportCustomRange(this MainWindow __mainWindow)
    {
        __mainWindow.showReportCustomRange = true;
        __mainWindow.OnPropertyChanged(nameof(MainWindow.ReportCustomFromDate));
        __mainWindow.OnPropertyChanged(nameof(MainWindow.ReportCustomToDate));
        __mainWindow.OnPropertyChanged(nameof(MainWindow.ReportCustomRangeError));
        __mainWindow.OnPropertyChanged(nameof(MainWindow.ReportCustomRangeVisibility));
        __mainWindow.FocusOpenedOverlay(__mainWindow.ReportCustomRangeOverlayRoot);
    }
}
