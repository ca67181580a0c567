/*
 * Extension methods on MainWindow that switch the shell to the invoice finder screen and run a
 * finder search inside the window's busy wrapper. If there is no API client, or it is not
 * authenticated, the user is sent to login instead.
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
        // When preserveSearch is true, Reset returns at once, so the typed fields, results and
        // message from the previous visit all stay.
        window.InvoiceFinderScreen.Reset(preserveSearch);
        // Raised here so bindings re-read InvoiceFinderVisibility after the screen fields above
        // have changed.
        window.OnPropertyChanged(nameof(window.InvoiceFinderVisibility));
        window.RefreshShell(true);
    }

    internal static async Task SearchInvoiceFinderAsync(this MainWindow window, string field)
    {
        if (window.api == null || !window.api.IsAuthenticated)
        {
            window.ShowLogin();
            return;
        }

        // The search gets the window's lifetime token, so cancelling window.lifetime also cancels
        // the API request.
        await window.WithBusyAsync(
            "Searching invoices and receipts",
            () => window.InvoiceFinderScreen.SearchAsync(
                window.api,
                field,
                window.green,
                window.lifetime.Token),
            false,
            false,
            false);

        // The shell is refreshed only after the busy wrapper has returned, so it shows the
        // finished results.
        window.RefreshShell(true);
    }
}
