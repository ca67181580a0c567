/*
 * Shows a read-only screen of the processor's current open-batch transactions for each terminal.
 * ShowDejavooOpenBatchAsync resets the window's batch fields and collections to loading
 * placeholders. It then either shows an offline message or fetches the batch and passes it to
 * RenderDejavooOpenBatch, which rebuilds the rows, terminal filters, totals and status texts. Both
 * stages share the window's state and call RefreshShell(true) after each change so the screen
 * reflects it.
 */
using System.Windows;
using System.Windows.Controls;

namespace MelreVo;

/// <summary>Processor truth retrieval, mapping and presentation for the read-only Dejavoo report.</summary>
internal static class DejavooBatchController
{
    /// <summary>
    /// Sets currentScreen first so that the check after the await can tell whether the user has
    /// navigated elsewhere.
    /// </summary>
    internal static async Task ShowDejavooOpenBatchAsync(this MainWindow window)
    {
            window.currentScreen = "dejavoo-open-batch";
            window.HeaderTitle = "Dejavoo";
            window.ScreenTitle = "Open batch transactions";
            window.ScreenSubtitle = "Live Dejavoo processor data · Read only · This screen cannot settle a batch or change an order.";
            window.InputText = "";
            window.showInput = false; window.showInvoice = false; window.Cards.Clear();
            window.DejavooBatchRows.Clear();
            window.DejavooBatchTerminalFilters.Clear();
            // A null TerminalId marks the "All terminals" filter, which is always added first.
            window.DejavooBatchTerminalFilters.Add(new DejavooBatchTerminalFilter(null, "All terminals"));
            window.dejavooBatchTotalText = "Loading…"; window.dejavooBatchTransactionCountText = "0";
            window.dejavooBatchTerminalCountText = "0"; window.dejavooBatchRefreshedText = "Not refreshed";
            window.dejavooBatchStatusText = "";
            window.dejavooBatchEmptyTitle = "Loading Dejavoo open batch";
            window.dejavooBatchEmptyMessage = "Reading the processor's current open batch without changing it.";
            // Refreshes before any network call so the loading placeholders are visible while the
            // request runs.
            window.RefreshShell(true);
            if (window.api.IsOfflineMode)
            {
                window.dejavooBatchTotalText = "Unavailable";
                window.dejavooBatchStatusText = "A live internet connection is required because this information comes directly from Dejavoo and is not read from SyviDex's local cache.";
                window.dejavooBatchEmptyTitle = "Dejavoo is unavailable offline";
                window.dejavooBatchEmptyMessage = "Reconnect, then select Refresh. No settlement or order data was changed.";
                window.RefreshShell(true);
                return;
            }
            try
            {
                DejavooOpenBatchResult? result = null;
                await LoginStartupController.WithBusyAsync(window, "Loading Dejavoo open batch", async () =>
                {
                    result = await window.api.GetDejavooOpenBatchAsync(window.lifetime.Token);
                }, true);
                // If another screen became current during the await, the result is dropped so it
                // does not overwrite that screen's state.
                if (result is not null && string.Equals(window.currentScreen, "dejavoo-open-batch", StringComparison.Ordinal))
                    window.RenderDejavooOpenBatch(result);
            }
            catch (Exception itemError)
            {
                // The error goes to client telemetry and the file log, then the placeholders
                // switch to an error state; the rows stay empty because they were cleared above.
                window.api.ReportClientEvent("dejavoo_open_batch", "warning", window.currentScreen, "load", 0,
                    itemError.Message, itemError);
                FileLogger.Warning("Dejavoo open-batch report was unavailable. Reason=" + itemError.Message);
                window.dejavooBatchTotalText = "Unavailable";
                window.dejavooBatchStatusText = "Dejavoo did not return the open batch. Nothing was settled or changed. Select Refresh to try again.";
                window.dejavooBatchEmptyTitle = "Open batch could not be loaded";
                window.dejavooBatchEmptyMessage = "SyviDex left all orders, payments, and settlement state unchanged.";
                window.RefreshShell(true);
            }
    }

    /// <summary>
    /// Rebuilds everything from scratch on each call; a null terminal list is treated as empty.
    /// </summary>
    internal static void RenderDejavooOpenBatch(this MainWindow window, DejavooOpenBatchResult result)
    {
            var terminals = result.Terminals ?? Array.Empty<DejavooOpenBatchTerminal>();
            window.DejavooBatchRows.Clear();
            window.DejavooBatchTerminalFilters.Clear();
            window.DejavooBatchTerminalFilters.Add(new DejavooBatchTerminalFilter(null, "All terminals"));
            // Sorting by name, case-insensitively, gives the filters and rows the same order. A
            // failed terminal still gets a filter entry but adds no rows.
            foreach (var item in terminals.OrderBy(item => item.TerminalName, StringComparer.OrdinalIgnoreCase))
            {
                window.DejavooBatchTerminalFilters.Add(new DejavooBatchTerminalFilter(item.TerminalId, item.TerminalName));
                if (!item.Ok) continue;
                foreach (var transaction in item.Transactions ?? Array.Empty<DejavooOpenBatchTransaction>())
                    window.DejavooBatchRows.Add(DejavooBatchPresentation.CreateRow(item, transaction));
            }
            var successful = terminals.Count(item => item.Ok);
            var summaries = terminals.Where(item => item.Ok && item.SummaryAvailable && item.SettlementTotal.HasValue).ToArray();
            // A total is shown only when every terminal succeeded and supplied a settlement total,
            // so there is never a partial sum. With three terminals and two totals, or with no
            // terminals, it shows "Unavailable".
            window.dejavooBatchTotalText = terminals.Count > 0 && summaries.Length == terminals.Count
                ? summaries.Sum(item => item.SettlementTotal!.Value).ToString("C")
                : "Unavailable";
            window.dejavooBatchTransactionCountText = window.DejavooBatchRows.Count.ToString("N0");
            // For example, "2 of 3" when one of three terminals failed.
            window.dejavooBatchTerminalCountText = terminals.Count == 0 ? "0" : $"{successful} of {terminals.Count}";
            window.dejavooBatchRefreshedText = DejavooBatchPresentation.RefreshedText(result.RefreshedAt);
            var failures = terminals.Where(item => !item.Ok).ToArray();
            var summaryUnavailable = terminals.Where(item => item.Ok && !item.SummaryAvailable).ToArray();
            var status = new List<string>();
            if (failures.Length != 0)
                status.Add("Could not read " + string.Join(", ", failures.Select(item => item.TerminalName)) + ". Other terminal results remain live.");
            if (summaryUnavailable.Length != 0)
                status.Add("Dejavoo transaction rows loaded, but the processor settlement total was unavailable for " + string.Join(", ", summaryUnavailable.Select(item => item.TerminalName)) + ".");
            // Joins the failure and missing-summary notes with a space; the text is empty when
            // neither case occurs.
            window.dejavooBatchStatusText = string.Join(" ", status);
            if (terminals.Count == 0)
            {
                window.dejavooBatchEmptyTitle = "No active Dejavoo terminals";
                window.dejavooBatchEmptyMessage = "Assign an active Dejavoo terminal to this location, then refresh this screen.";
            }
            else if (window.DejavooBatchRows.Count == 0)
            {
                // With two terminals that both failed this reads "Dejavoo report unavailable";
                // with one failed and one succeeding without rows it reads "No open-batch
                // transactions".
                window.dejavooBatchEmptyTitle = failures.Length == terminals.Count
                    ? "Dejavoo report unavailable"
                    : "No open-batch transactions";
                window.dejavooBatchEmptyMessage = failures.Length == terminals.Count
                    ? "No terminal returned a usable report. Nothing was settled or changed."
                    : "Dejavoo did not return any transactions in the current open batch.";
            }
            window.RefreshShell(true);
    }
}

/// <summary>
/// A null TerminalId stands for all terminals.
/// </summary>
public sealed record DejavooBatchTerminalFilter(int? TerminalId, string Label);
