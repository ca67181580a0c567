/*
 * Extension methods on MainWindow that keep the bookkeeping for shell refreshes. One part stores a
 * layout key so that a layout pass can be skipped when its inputs are unchanged. Another part
 * times one RefreshShell pass and counts its notifications and layout runs. The rest are targeted
 * refreshes for payment and catalog bindings. Layout callers capture a key, ask
 * ShellLayoutInputsChanged and call CompleteShellLayoutRefresh once layout has run. Tracing runs
 * Begin, then the Record calls, then Finish, which writes a single entry.
 */
using System.Windows.Threading;

namespace MelreVo;

internal static class ScopedRefreshController
{
    /// <summary>
    /// The key combines the size passed in with the card area's actual width (0 when that control
    /// is null), the screen and display flags, the card count, the requested columns, and whether
    /// three sale and invoice columns exist.
    /// </summary>
    internal static MainWindow.ShellLayoutRefreshKey CaptureShellLayoutRefreshKey(
        this MainWindow __mainWindow,
        double width,
        double height)
        => new(
            width,
            height,
            __mainWindow.CardItemsControl?.ActualWidth ?? 0d,
            __mainWindow.currentScreen,
            __mainWindow.oneScreenOrderEnabled,
            __mainWindow.showInvoice,
            __mainWindow.showInput,
            __mainWindow.Cards.Count,
            __mainWindow.requestedCardColumns,
            __mainWindow.InvoiceRailColumn is not null,
            __mainWindow.StickyOneScreenSaleColumn is not null,
            __mainWindow.BodyOneScreenSaleColumn is not null);

    /// <summary>
    /// Reports a change when no key has been stored yet, as on the first pass, or when the stored
    /// key differs from the current one.
    /// </summary>
    internal static bool ShellLayoutInputsChanged(
        this MainWindow __mainWindow, MainWindow.ShellLayoutRefreshKey current)
        => __mainWindow.lastShellLayoutRefreshKey is not { } previous || previous != current;

    /// <summary>
    /// Until a key is stored here, ShellLayoutInputsChanged keeps reporting a change.
    /// </summary>
    internal static void CompleteShellLayoutRefresh(
        this MainWindow __mainWindow, MainWindow.ShellLayoutRefreshKey current)
        => __mainWindow.lastShellLayoutRefreshKey = current;

    /// <summary>
    /// A start timestamp of zero means no trace is active. Setting it here also resets all four
    /// counters for the new pass.
    /// </summary>
    internal static void BeginShellRefreshTrace(this MainWindow __mainWindow)
    {
        __mainWindow.shellRefreshTraceStartedAt = System.Diagnostics.Stopwatch.GetTimestamp();
        __mainWindow.shellRefreshNotificationsAttempted = 0;
        __mainWindow.shellRefreshNotificationsEmitted = 0;
        __mainWindow.shellRefreshLayoutsCalculated = 0;
        __mainWindow.shellRefreshLayoutsSkipped = 0;
    }

    internal static void FinishShellRefreshTrace(this MainWindow __mainWindow)
    {
        // The start is read and cleared together, so a Finish without a matching Begin, or a
        // second Finish, writes nothing.
        long startedAt = __mainWindow.shellRefreshTraceStartedAt;
        __mainWindow.shellRefreshTraceStartedAt = 0;
        if (startedAt == 0) return;
        // suppressed is attempted minus emitted, floored at zero; e.g. 12 attempted and 9 emitted
        // gives 3.
        PerformanceTrace.Write(
            "ui-refresh",
            "RefreshShell",
            System.Diagnostics.Stopwatch.GetElapsedTime(startedAt).TotalMilliseconds,
            "ok",
            $"screen={__mainWindow.currentScreen};attempted={__mainWindow.shellRefreshNotificationsAttempted};emitted={__mainWindow.shellRefreshNotificationsEmitted};suppressed={Math.Max(0, __mainWindow.shellRefreshNotificationsAttempted - __mainWindow.shellRefreshNotificationsEmitted)};layoutRuns={__mainWindow.shellRefreshLayoutsCalculated};layoutSkips={__mainWindow.shellRefreshLayoutsSkipped}");
    }

    /// <summary>
    /// The notification counters increase whether or not a trace is running, whereas the layout
    /// counters below count only while one is active. Begin resets both kinds.
    /// </summary>
    internal static void RecordShellRefreshNotificationAttempt(this MainWindow __mainWindow)
        => __mainWindow.shellRefreshNotificationsAttempted++;

    internal static void RecordShellRefreshNotificationEmitted(this MainWindow __mainWindow)
        => __mainWindow.shellRefreshNotificationsEmitted++;

    internal static void RecordShellLayoutCalculated(this MainWindow __mainWindow)
    {
        if (__mainWindow.shellRefreshTraceStartedAt != 0) __mainWindow.shellRefreshLayoutsCalculated++;
    }

    internal static void RecordShellLayoutSkipped(this MainWindow __mainWindow)
    {
        if (__mainWindow.shellRefreshTraceStartedAt != 0) __mainWindow.shellRefreshLayoutsSkipped++;
    }

    internal static void RefreshPaymentEntryState(this MainWindow __mainWindow)
    {
        // The using declaration keeps the measurement open until the method returns, so it covers
        // the snapshot and every notification.
        using var trace = PerformanceTrace.Measure("ui-refresh", "RefreshPaymentEntryState",
            "screen=" + __mainWindow.currentScreen);
        // The snapshot is updated before any notification so that bindings read the new values;
        // this variant refreshes only the entry-related texts.
        PaymentEntryController.UpdatePaymentSnapshot(__mainWindow);
        __mainWindow.OnPropertyChanged(nameof(MainWindow.PaymentEntryText));
        __mainWindow.OnPropertyChanged(nameof(MainWindow.PaymentTenderedText));
        __mainWindow.OnPropertyChanged(nameof(MainWindow.PaymentRemainingText));
        __mainWindow.OnPropertyChanged(nameof(MainWindow.PaymentChangeText));
        __mainWindow.OnPropertyChanged(nameof(MainWindow.PaymentActionText));
    }

    internal static void RefreshPaymentState(this MainWindow __mainWindow)
    {
        using var trace = PerformanceTrace.Measure("ui-refresh", "RefreshPaymentState",
            "screen=" + __mainWindow.currentScreen);
        // The fuller refresh covers due, applied, method and pending state, and it also
        // re-evaluates whether the payment command can run.
        PaymentEntryController.UpdatePaymentSnapshot(__mainWindow);
        __mainWindow.OnPropertyChanged(nameof(MainWindow.PaymentDueText));
        __mainWindow.OnPropertyChanged(nameof(MainWindow.PaymentTenderedText));
        __mainWindow.OnPropertyChanged(nameof(MainWindow.PaymentRemainingText));
        __mainWindow.OnPropertyChanged(nameof(MainWindow.PaymentChangeText));
        __mainWindow.OnPropertyChanged(nameof(MainWindow.PaymentEntryText));
        __mainWindow.OnPropertyChanged(nameof(MainWindow.PaymentActionText));
        __mainWindow.OnPropertyChanged(nameof(MainWindow.PendingPaymentVisibility));
        __mainWindow.OnPropertyChanged(nameof(MainWindow.PaymentAppliedText));
        __mainWindow.OnPropertyChanged(nameof(MainWindow.PaymentMethodText));
        __mainWindow.OnPropertyChanged(nameof(MainWindow.PaymentMethodCards));

        // Only a RelayCommand is told to raise CanExecuteChanged; another command type is left as
        // it is.
        if (__mainWindow.PaymentCommand is RelayCommand paymentCommand)
            paymentCommand.RaiseCanExecuteChanged();

        // Do not refresh the catalog here. An active open-ended product search
        // owns that collection and may be rebasing its virtual rows while the
        // cashier types numeric portions or digital-change screens update.
    }

    internal static void RefreshServiceCatalog(this MainWindow __mainWindow)
    {
        using var trace = PerformanceTrace.Measure(
            "ui-refresh",
            "RefreshServiceCatalog",
            $"screen={__mainWindow.currentScreen};cards={__mainWindow.Cards.Count}");
        // Layout metrics are recalculated before the visibility and search notifications so that
        // those bindings see the new layout.
        ShellPresentationController.RefreshLayoutMetrics(__mainWindow);
        __mainWindow.OnPropertyChanged(nameof(MainWindow.CardsVisibility));
        __mainWindow.OnPropertyChanged(nameof(MainWindow.TaskPanelVisibility));
        __mainWindow.OnPropertyChanged(nameof(MainWindow.ProductSearchInputVisibility));
        __mainWindow.OnPropertyChanged(nameof(MainWindow.ProductSearchLabel));
        __mainWindow.OnPropertyChanged(nameof(MainWindow.ProductSearchResultText));
    }
}
