/*
 * Extension methods on MainWindow show and hide three print overlays: processing, error and
 * printer status. Each method sets a backing flag and any text, then raises OnPropertyChanged for
 * the matching visibility property so that bindings refresh. Showing the processing overlay hides
 * the error overlay, and showing the error overlay closes the processing overlay first, so these
 * methods never leave both visible. The printer-status overlay is separate and also moves keyboard
 * focus into itself.
 */
using System.Windows;

namespace MelreVo;

internal static class PrintOperationPresentationController
{
    internal static void ShowPrintProcessingOverlay(this MainWindow window, string title, string printerKind)
    {
        // TextInfo.ToTitleCase capitalises each word for the current culture, but it leaves
        // all-uppercase words as they are.
        var displayName = System.Globalization.CultureInfo.CurrentCulture.TextInfo.ToTitleCase(PrintFailurePresentation.DocumentName(printerKind));
        window.PrintProcessingTitle = $"Printing {displayName}";
        // A blank title falls back to a generic message, and otherwise the message names the
        // title.
        window.PrintProcessingMessage = string.IsNullOrWhiteSpace(title)
            ? "PitPro is checking that the selected printer is available and idle, then sending the document."
            : $"{title} is being sent. PitPro will stop waiting automatically after 20 seconds.";
        window.showPrintErrorOverlay = false;
        window.showPrintProcessingOverlay = true;
        // Both flags changed, so both visibility properties are raised.
        window.OnPropertyChanged(nameof(MainWindow.PrintErrorOverlayVisibility));
        window.OnPropertyChanged(nameof(MainWindow.PrintProcessingOverlayVisibility));
    }

    internal static void ClosePrintProcessingOverlay(this MainWindow window)
    {
        // Returns early when the overlay is already hidden, so no redundant change notification is
        // raised.
        if (!window.showPrintProcessingOverlay) return;
        window.showPrintProcessingOverlay = false;
        window.OnPropertyChanged(nameof(MainWindow.PrintProcessingOverlayVisibility));
    }

    internal static void ShowPrintErrorOverlay(this MainWindow window, string title, string message)
    {
        // The processing overlay is closed first so that the error overlay replaces it.
        ClosePrintProcessingOverlay(window);
        window.PrintErrorTitle = title;
        window.PrintErrorMessage = message;
        window.showPrintErrorOverlay = true;
        window.OnPropertyChanged(nameof(MainWindow.PrintErrorOverlayVisibility));
    }

    internal static void ClosePrintErrorOverlay(this MainWindow window)
    {
        // No guard here, so the notification is raised even when the overlay is already closed.
        window.showPrintErrorOverlay = false;
        window.OnPropertyChanged(nameof(MainWindow.PrintErrorOverlayVisibility));
    }

    internal static void ShowPrinterStatusOverlay(this MainWindow window, string title, string message)
    {
        window.PrinterStatusTitle = title;
        window.PrinterStatusMessage = message;
        window.showPrinterStatusOverlay = true;
        window.OnPropertyChanged(nameof(MainWindow.PrinterStatusOverlayVisibility));
        // Called on the UI thread (the status read hands over by Dispatcher.Invoke); Enter then presses Close, not the button beneath.
        window.FocusOpenedOverlay(window.PrinterStatusOverlayRoot);
    }

    internal static void ClosePrinterStatusOverlay(this MainWindow window)
    {
        window.showPrinterStatusOverlay = false;
        window.OnPropertyChanged(nameof(MainWindow.PrinterStatusOverlayVisibility));
    }
}
