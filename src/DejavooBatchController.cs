/*
 * Shows a read-only report of open terminal batches on the main window. ShowDejavooOpenBatchAsync
 * resets the screen to loading placeholders and refreshes the shell. It then either stops with an
 * unavailable message in offline mode, or fetches the batch under a busy overlay and passes it to
 * RenderDejavooOpenBatch. Rendering rebuilds the rows and terminal filters, derives the total,
 * counts and status notes, picks empty-state text and refreshes the shell again. Load failures are
 * reported, logged and shown as an unavailable state.
 */
namespace MelreVo;

/// <summary>
/// Read-only view of the current open batches on the store's payment terminals.
/// </summary>
internal static class DejavooBatchController
{
    internal static async Task ShowDejavooOpenBatchAsync(this MainWindow window)
    {
        // The screen key is set first because the check after the await compares against it to
        // detect navigation away during the load.
        window.currentScreen = "dejavoo-open-batch";
        window.HeaderTitle = "Payment Terminals";
        window.ScreenTitle = "Open batch transactions";
        window.ScreenSubtitle = "Current batches for your store’s payment terminals.";
        window.InputText = "";
        window.showInput = false;
        window.showInvoice = false;
        window.Cards.Clear();
        window.DejavooBatchRows.Clear();
        window.DejavooBatchTerminalFilters.Clear();
        // The null-id "All terminals" entry is re-added right after clearing, so it is always the
        // first filter.
        window.DejavooBatchTerminalFilters.Add(new DejavooBatchTerminalFilter(null, "All terminals"));
        window.dejavooBatchTotalText = "Loading…";
        window.dejavooBatchTransactionCountText = "0";
        window.dejavooBatchTerminalCountText = "0";
        window.dejavooBatchRefreshedText = "Not refreshed";
        window.dejavooBatchStatusText = "";
        window.dejavooBatchEmptyTitle = "Loading terminal batches";
        window.dejavooBatchEmptyMessage = "Reading the processor's current open batch without changing it.";
        // The shell is refreshed before any request, so the loading placeholders are visible while
        // the fetch runs.
        ShellPresentationController.RefreshShell(window, forceInputVisibilityRefresh: true);

        // In offline mode no request is made, and the cleared rows and filters from above stay as
        // they are.
        if (window.api.IsOfflineMode)
        {
            window.dejavooBatchTotalText = "Unavailable";
            window.dejavooBatchStatusText = "Connect to PitPro to load current batch details.";
            window.dejavooBatchEmptyTitle = "Batch details unavailable";
            window.dejavooBatchEmptyMessage = "No settlement or order data was changed.";
            ShellPresentationController.RefreshShell(window, forceInputVisibilityRefresh: true);
            return;
        }

        try
        {
            DejavooOpenBatchResult? result = null;
            // The closure assigns result, which stays null if the callback never completes that
            // assignment.
            await LoginStartupController.WithBusyAsync(window, "Loading terminal batches", async () =>
                result = await window.api.GetDejavooOpenBatchAsync(window.lifetime.Token), showScrim: true);
            // A result that arrives after the user has left this screen is dropped instead of
            // overwriting another screen's state.
            if (result is not null && string.Equals(window.currentScreen, "dejavoo-open-batch", StringComparison.Ordinal))
            {
                window.RenderDejavooOpenBatch(result);
            }
        }
        catch (Exception exception)
        {
            // Failures go to both the client event report and the file log before the screen
            // switches to its unavailable text.
            window.api.ReportClientEvent(
                "dejavoo_open_batch", "warning", window.currentScreen, "load",
                0, exception.Message, exception);
            FileLogger.Warning(
                $"Terminal open-batch report was unavailable. Reason={exception.Message}");
            window.dejavooBatchTotalText = "Unavailable";
            window.dejavooBatchStatusText = "PitPro could not load the current batch. Select Refresh to try again.";
            window.dejavooBatchEmptyTitle = "Open batch could not be loaded";
            window.dejavooBatchEmptyMessage = "PitPro left all orders, payments, and settlement state unchanged.";
            ShellPresentationController.RefreshShell(window, forceInputVisibilityRefresh: true);
        }
    }

    internal static void RenderDejavooOpenBatch(
        this MainWindow window, DejavooOpenBatchResult result)
    {
        // A null terminal list is treated as empty, which leads to the "No active payment
        // terminals" state below.
        var terminals = result.Terminals ?? Array.Empty<DejavooOpenBatchTerminal>();
        window.DejavooBatchRows.Clear();
        window.DejavooBatchTerminalFilters.Clear();
        window.DejavooBatchTerminalFilters.Add(new DejavooBatchTerminalFilter(null, "All terminals"));
        // Terminals are sorted by name, ignoring case. Each one gets a filter entry even if it
        // failed, but only terminals with Ok set contribute transaction rows.
        foreach (var terminal in terminals.OrderBy(item => item.TerminalName, StringComparer.OrdinalIgnoreCase))
        {
            window.DejavooBatchTerminalFilters.Add(new DejavooBatchTerminalFilter(
                terminal.TerminalId, terminal.TerminalName + " · " + terminal.ProcessorName));
            if (!terminal.Ok)
            {
                continue;
            }
            foreach (var transaction in terminal.Transactions ?? Array.Empty<DejavooOpenBatchTransaction>())
            {
                window.DejavooBatchRows.Add(
                    DejavooBatchPresentation.CreateRow(terminal, transaction));
            }
        }

        var availableTerminals = terminals.Count(item => item.Ok);
        var totalAvailable = terminals.Where(item =>
            item.Ok && item.SummaryAvailable && item.SettlementTotal.HasValue).ToArray();
        // A currency total appears only when every terminal is Ok, has a summary and has a value.
        // For example, with 3 terminals and 2 totals it shows "Unavailable", and zero terminals
        // also gives "Unavailable".
        window.dejavooBatchTotalText = terminals.Count > 0 && totalAvailable.Length == terminals.Count
            ? totalAvailable.Sum(item => item.SettlementTotal!.Value).ToString("C")
            : "Unavailable";
        // This sums each Ok terminal's reported TransactionCount, so it can differ from the number
        // of rows listed.
        window.dejavooBatchTransactionCountText = terminals
            .Where(item => item.Ok)
            .Sum(item => item.TransactionCount)
            .ToString("N0");
        // For example, 2 readable terminals out of 3 shows "2 of 3".
        window.dejavooBatchTerminalCountText = terminals.Count == 0
            ? "0"
            : $"{availableTerminals} of {terminals.Count}";
        window.dejavooBatchRefreshedText =
            DejavooBatchPresentation.RefreshedText(result.RefreshedAt);

        var unavailable = terminals.Where(item => !item.Ok).ToArray();
        var missingSummaries = terminals.Where(item =>
            item.Ok && !item.SummaryAvailable).ToArray();
        // Each note is added only when it applies. They are joined with spaces, so the status is
        // empty when nothing is worth noting.
        var parts = new List<string>();
        if (unavailable.Length > 0)
        {
            parts.Add("Could not read " +
                string.Join(", ", unavailable.Select(item => item.TerminalName)) +
                ". Other terminal results remain live.");
        }
        if (missingSummaries.Length > 0)
        {
            parts.Add("Settlement totals were unavailable for " +
                string.Join(", ", missingSummaries.Select(item => item.TerminalName)) + ".");
        }
        // An exact, case-sensitive processor name match on any readable terminal adds the note
        // about where totals and listed transactions come from.
        if (terminals.Any(item => item.Ok && item.ProcessorName == "Valor"))
        {
            parts.Add("Valor totals come from the terminal. The list shows Valor transactions recorded in PitPro.");
        }
        window.dejavooBatchStatusText = string.Join(" ", parts);

        // When rows exist, neither branch runs and the empty title and message keep their earlier
        // values.
        if (terminals.Count == 0)
        {
            window.dejavooBatchEmptyTitle = "No active payment terminals";
            window.dejavooBatchEmptyMessage = "Assign a terminal to this store in Onboarding, then refresh.";
        }
        else if (window.DejavooBatchRows.Count == 0)
        {
            // Every terminal failing is told apart from readable terminals that simply have no
            // transactions.
            window.dejavooBatchEmptyTitle = unavailable.Length == terminals.Count
                ? "Terminal reports unavailable"
                : "No transactions to display";
            window.dejavooBatchEmptyMessage = unavailable.Length == terminals.Count
                ? "No terminal returned a usable report. Nothing was settled or changed."
                : "There are no transaction details to display for the current batch.";
        }
        ShellPresentationController.RefreshShell(window, forceInputVisibilityRefresh: true);
    }
}
