namespace MelreVo;

/// <summary>
/// The breakdowns behind the F1 daily summary's sales and total-transactions figures. They show
/// the summary already loaded for the card and follow its timed refreshes while open.
/// </summary>
internal static class F1TransactionBreakdownController
{
    internal static void ShowSales(this MainWindow __mainWindow) => ShowBreakdown(__mainWindow, "sales");

    internal static void ShowTotalTransactions(this MainWindow __mainWindow) => ShowBreakdown(__mainWindow, "transactions");

    internal static void CloseTransactionBreakdown(this MainWindow __mainWindow) => __mainWindow.F1TransactionBreakdownScreen.Close();

    /// <summary>
    /// Opens only over the open summary card, and only once its figures have loaded.
    /// </summary>
    private static void ShowBreakdown(MainWindow __mainWindow, string kind)
    {
        if (!__mainWindow.showF1ServiceSummary || __mainWindow.f1DailySummary is not { } summary)
        {
            __mainWindow.FooterRight = "Today's summary is still loading.";
            return;
        }

        __mainWindow.F1TransactionBreakdownScreen.Open(kind, summary);
    }
}
