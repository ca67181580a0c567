/*
 * Reads the status of the four configured printer queues in parallel, each on a thread-pool task.
 * ReadAllAsync pairs each kind with its label and configured queue name. ReadWithTimeoutAsync
 * races each read against a delay, and Read opens the queue and hands its status and job count to
 * PrinterQueueDiagnosticPolicy. Errors and timeouts come back as failed diagnostics.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Printing;
using System.Threading.Tasks;

namespace MelreVo;

internal static class PrinterQueueDiagnostics
{
    /// <summary>
    /// Applies to each printer separately, so the whole scan takes roughly this long at worst.
    /// </summary>
    private static readonly TimeSpan ReadTimeout = TimeSpan.FromSeconds(5);

    /// <summary>
    /// Task.WhenAll keeps input order, so results always come back as receipt, invoice, report,
    /// sticker, whichever read finishes first.
    /// </summary>
    internal static async Task<IReadOnlyList<PrinterQueueDiagnostic>> ReadAllAsync(MainWindow window)
        => await Task.WhenAll(new[]
        {
            ("receipt", "Receipt Printer", PrinterSettingsController.SelectedPrinterForKind(window, "receipt")),
            ("invoice", "Invoice Printer", PrinterSettingsController.SelectedPrinterForKind(window, "invoice")),
            ("report", "EOD / Report Printer", PrinterSettingsController.SelectedPrinterForKind(window, "report")),
            ("sticker", "Sticker Printer", PrinterSettingsController.SelectedPrinterForKind(window, "sticker"))
        }.Select(ReadWithTimeoutAsync).ToArray());

    private static async Task<PrinterQueueDiagnostic> ReadWithTimeoutAsync(
        (string Kind, string Purpose, string Configured) request)
    {
        var read = Task.Run(() => Read(request));
        var delay = Task.Delay(ReadTimeout);
        // On timeout the read is not cancelled and its late result is dropped; the failed
        // diagnostic has an empty message and timedOut set.
        return await Task.WhenAny(read, delay) == read
            ? await read
            : PrinterQueueDiagnosticPolicy.Failed(
                request.Kind,
                request.Purpose,
                DisplayName(request.Configured),
                "",
                timedOut: true);
    }

    private static PrinterQueueDiagnostic Read(
        (string Kind, string Purpose, string Configured) request)
    {
        var fallbackName = DisplayName(request.Configured);
        try
        {
            using var server = new LocalPrintServer();
            // A blank name uses the Windows default queue; otherwise the trimmed name is looked up
            // on the local server.
            using var queue = string.IsNullOrWhiteSpace(request.Configured)
                ? LocalPrintServer.GetDefaultPrintQueue()
                : server.GetPrintQueue(request.Configured.Trim());
            if (queue is null)
            {
                return PrinterQueueDiagnosticPolicy.Failed(
                    request.Kind, request.Purpose, fallbackName,
                    "No Windows default printer is configured.");
            }

            // Refresh makes QueueStatus and NumberOfJobs reflect the printer's current state.
            queue.Refresh();
            var displayName = string.IsNullOrWhiteSpace(queue.FullName)
                ? fallbackName
                : queue.FullName;
            return PrinterQueueDiagnosticPolicy.Interpret(
                request.Kind, request.Purpose, displayName, queue.QueueStatus, queue.NumberOfJobs);
        }
        catch (Exception ex) when (ex is PrintQueueException or PrintServerException
            or InvalidOperationException or UnauthorizedAccessException)
        {
            return PrinterQueueDiagnosticPolicy.Failed(
                request.Kind, request.Purpose, fallbackName, ex.Message);
        }
        catch (Exception ex)
        {
            // Only errors outside the expected print, permission and state exceptions are logged,
            // but both paths return a failed diagnostic.
            FileLogger.Warning($"Unexpected printer diagnostic failure. Kind={request.Kind}; Error={ex.Message}");
            return PrinterQueueDiagnosticPolicy.Failed(
                request.Kind, request.Purpose, fallbackName, ex.Message);
        }
    }

    /// <summary>
    /// For example, " Front Desk " becomes "Front Desk".
    /// </summary>
    private static string DisplayName(string configuredName)
        => string.IsNullOrWhiteSpace(configuredName) ? "Windows default printer" : configuredName.Trim();
}
