/*
 * Extension methods on MainWindow that switch the shell to the invoice finder and run searches
 * from it. Showing the finder clears cards, input, invoice and reprint-return flags, then resets
 * the finder screen. A search needs an authenticated API, otherwise it shows login instead.
 */
using System.Threading.Tasks;

namespace MelreVo;

internal static class InvoiceFinderController
{
    internal static void ShowInvoiceFinder(this MainWindow window, bool preserveSearch = false)
    {
        window.currentScreen = "invoice-finder";
        window.HeaderTitle = "Invoice & Receipt Finder";
        window.ScreenTitle = "Find any invoice or receipt";
        window.ScreenSubtitle = "Search one field at a time. Results stay limited to this store and open in the existing receipt workflow.";
        window.showInput = false;
        window.showInvoice = false;
        window.reprintReturnToFleetAccount = false;
        window.reprintReturnToTodayClosedOrders = false;
        window.reprintReturnToInvoiceFinder = false;
        window.Cards.Clear();
        window.InvoiceFinderScreen.Reset(preserveSearch);
        window.OnPropertyChanged(nameof(window.InvoiceFinderVisibility));
        window.RefreshShell(true);
    }

    internal static async Task SearchInvoiceFinderAsync(this MainWindow window, string field)
    {
        // Checked before the busy wrapper, so a lost session goes straight to login without a busy
        // state.
        if (window.api is null || !window.api.IsAuthenticated)
        {
            window.ShowLogin();
            return;
        }
        await window.WithBusyAsync("Searching invoices and receipts",
            () => window.InvoiceFinderScreen.SearchAsync(window.api, field, window.green, window.lifetime.Token),
            false, false, false);
        // Runs after the busy wrapper completes so the shell reflects the finished search.
        window.RefreshShell(true);
    }
}
