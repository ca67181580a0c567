/*
 * Turns Windows print queue status into per-printer diagnostic records marked READY, BUSY, ERROR
 * or TIMEOUT, and reads that status without letting a stuck print server hold up the caller.
 * PrinterQueueDiagnosticPolicy classifies: the readiness policy is applied first, then the job
 * count and activity flags. PrinterQueueDiagnostics reads the receipt, invoice, report and sticker
 * printers in parallel, each on a thread-pool task raced against a five-second delay. It can also
 * ask a child copy of the running executable for one queue's status, which comes back through a
 * temporary JSON file that is deleted afterwards.
 */
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Printing;
using System.Text.Json;

namespace MelreVo;

/// <summary>
/// Classifies a Windows print queue without interpreting an empty driver
/// flag as proof of a healthy device. This is intentionally separate from
/// <see cref="PrinterQueueReadinessPolicy"/>, which owns print admission.
/// </summary>
public sealed record PrinterQueueDiagnostic(
    string Kind,
    string Label,
    string PrinterName,
    string State,
    string Message,
    int QueuedJobs,
    bool HasError,
    bool IsBusy);

public static class PrinterQueueDiagnosticPolicy
{
    public static PrinterQueueDiagnostic Interpret(
        string kind,
        string label,
        string printerName,
        PrintQueueStatus status,
        int queuedJobs)
    {
        // Negative job counts are clamped, so -3 becomes 0 and the queue can still come out READY.
        var safeJobs = Math.Max(0, queuedJobs);
        // Any status the readiness policy rejects becomes ERROR with that policy's message, so the
        // activity check below only ever sees admitted queues.
        var readiness = PrinterQueueReadinessPolicy.Evaluate(status, safeJobs, false);
        if (!readiness.IsReady)
        {
            return new PrinterQueueDiagnostic(
                kind, label, printerName, "ERROR", readiness.Message, safeJobs, true, false);
        }

        // PrintQueueStatus.None means Windows found no driver-reported error.
        if (safeJobs > 0 || (status & (PrintQueueStatus.IOActive | PrintQueueStatus.Busy | PrintQueueStatus.Printing |
            PrintQueueStatus.Waiting | PrintQueueStatus.Processing | PrintQueueStatus.Initializing | PrintQueueStatus.WarmingUp)) != 0)
        {
            // One job gives "1 print job is currently queued" and three give "3 print jobs are
            // currently queued"; activity without jobs shows the flag names from the status text.
            var message = safeJobs > 0
                ? $"Windows can read the queue. {safeJobs} print job{(safeJobs == 1 ? " is" : "s are")} currently queued."
                : $"Windows can read the queue and reports activity ({status}).";
            // BUSY is not an error: HasError is false and IsBusy is true.
            return new PrinterQueueDiagnostic(kind, label, printerName, "BUSY", message, safeJobs, false, true);
        }

        // READY is reached only when the queue is admitted, has zero jobs and shows none of the
        // listed activity flags.
        return new PrinterQueueDiagnostic(
            kind,
            label,
            printerName,
            "READY",
            "Windows reports no printer error and the queue is idle.",
            safeJobs,
            false,
            false);
    }

    public static PrinterQueueDiagnostic Failed(string kind, string label, string printerName, string? detail, bool timedOut = false)
    {
        // A null detail becomes empty and adds nothing to the message; longer text is cut to 240
        // characters and trailing whitespace left by the cut is removed.
        var text = (detail ?? "").Trim();
        if (text.Length > 240) text = text[..240].TrimEnd();
        // A timeout ignores the detail; the "5 seconds" wording is literal text and matches
        // ReadTimeout only while both keep the same value.
        var message = timedOut
            ? "Windows did not return this printer's status within 5 seconds. Check the Windows print queue and connection."
            : "Windows could not read this printer queue." + (string.IsNullOrWhiteSpace(text) ? "" : " " + text);
        // Failures always report zero jobs and HasError true.
        return new PrinterQueueDiagnostic(kind, label, printerName, timedOut ? "TIMEOUT" : "ERROR", message, 0, true, false);
    }
}

internal static class PrinterQueueDiagnostics
{
    // LocalPrintServer can block when Windows/a device is stuck. Keep the
    // indicator observational: return one result per queue and never keep the
    // UI task alive for more than this timeout.
    private static readonly TimeSpan ReadTimeout = TimeSpan.FromSeconds(5);

    /// <summary>
    /// Reads the queue status through a child worker process. LocalPrintServer
    /// may block on a driver, so it stays out of the cashier's checkout path.
    /// </summary>
    internal static async Task<PrintQueueStatus?> ReadPostSubmitStatusAsync(string? configuredName)
    {
        var executablePath = Environment.ProcessPath;
        // Without a path to the running executable no worker can start, so the status is reported
        // as unknown (null).
        if (string.IsNullOrWhiteSpace(executablePath) || !File.Exists(executablePath)) return null;
        var workDir = Path.Combine(Path.GetTempPath(), "PitProPOS", "PrintJobs");
        // Each call gets its own GUID-named result file, so concurrent reads never share one.
        var resultPath = Path.Combine(workDir, Guid.NewGuid().ToString("N") + ".result.json");

        Process? process = null;
        try
        {
            Directory.CreateDirectory(workDir);
            var start = new ProcessStartInfo(executablePath)
            {
                UseShellExecute = false,
                CreateNoWindow = true,
                WorkingDirectory = AppContext.BaseDirectory
            };
            // ArgumentList passes each value as a separate argument, so printer names with spaces
            // stay intact; a null configured name is sent as an empty string.
            start.ArgumentList.Add("--pitpro-print-worker");
            start.ArgumentList.Add("--print-status-only");
            start.ArgumentList.Add("true");
            start.ArgumentList.Add("--print-printer");
            start.ArgumentList.Add(configuredName ?? string.Empty);
            start.ArgumentList.Add("--print-result");
            start.ArgumentList.Add(resultPath);

            process = Process.Start(start);
            if (process == null) return null;

            // The wait is bounded by ReadTimeout; on cancellation the worker and its whole process
            // tree are killed and the status stays null.
            using var timeout = new CancellationTokenSource(ReadTimeout);
            try { await process.WaitForExitAsync(timeout.Token).ConfigureAwait(false); }
            catch (OperationCanceledException)
            {
                try { process.Kill(true); } catch { }
                FileLogger.Warning("Post-submit printer status timed out; status remains unknown.");
                return null;
            }

            // A worker that exits without writing a result leaves the status unknown.
            if (!File.Exists(resultPath)) return null;
            var text = await File.ReadAllTextAsync(resultPath).ConfigureAwait(false);
            var result = JsonSerializer.Deserialize<PrintWorkerResult>(text);
            // A status is accepted only if Submitted is true, Stage is "status" and Message parses
            // as an invariant integer; Message "0" gives PrintQueueStatus.None, and anything else
            // gives null.
            return result?.Submitted == true && result.Stage == "status" &&
                   int.TryParse(result.Message, NumberStyles.Integer, CultureInfo.InvariantCulture, out var status)
                ? (PrintQueueStatus)status : null;
        }
        catch (Exception ex)
        {
            FileLogger.Warning("Post-submit printer status unavailable. Reason=" + ex.Message);
            return null;
        }
        finally
        {
            // This runs on every path, including early returns, so the process handle is disposed
            // and both the result file and its .tmp sibling are removed.
            process?.Dispose();
            IsolatedPrintService.TryDelete(resultPath);
            IsolatedPrintService.TryDelete(resultPath + ".tmp");
        }
    }

    internal static async Task<IReadOnlyList<PrinterQueueDiagnostic>> ReadAllAsync(MainWindow window)
    {
        var requests = new[]
        {
            ("receipt", "Receipt Printer", PrinterSettingsController.SelectedPrinterForKind(window, "receipt")),
            ("invoice", "Invoice Printer", PrinterSettingsController.SelectedPrinterForKind(window, "invoice")),
            ("report", "EOD / Report Printer", PrinterSettingsController.SelectedPrinterForKind(window, "report")),
            ("sticker", "Sticker Printer", PrinterSettingsController.SelectedPrinterForKind(window, "sticker"))
        };
        // WhenAll keeps the input order, so results come back as receipt, invoice, report,
        // sticker.
        return await Task.WhenAll(requests.Select(ReadWithTimeoutAsync));
    }

    private static async Task<PrinterQueueDiagnostic> ReadWithTimeoutAsync((string Kind, string Label, string? Name) request)
    {
        // On timeout the read task is not cancelled; it keeps running in the background and its
        // result is discarded.
        var read = Task.Run(() => Read(request));
        return await Task.WhenAny(read, Task.Delay(ReadTimeout)) == read
            ? await read
            : PrinterQueueDiagnosticPolicy.Failed(request.Kind, request.Label, DisplayName(request.Name), null, timedOut: true);
    }

    private static PrinterQueueDiagnostic Read((string Kind, string Label, string? Name) request)
    {
        var display = DisplayName(request.Name);
        try
        {
            using var server = new LocalPrintServer();
            // A blank name selects the Windows default queue; otherwise the trimmed name is looked
            // up on the local server.
            using var queue = string.IsNullOrWhiteSpace(request.Name)
                ? LocalPrintServer.GetDefaultPrintQueue()
                : server.GetPrintQueue(request.Name.Trim());
            // A null queue is taken to mean that no default printer exists.
            if (queue == null) return PrinterQueueDiagnosticPolicy.Failed(request.Kind, request.Label, display, "No Windows default printer is configured.");
            // Refresh loads current values from the server before status and job count are read.
            queue.Refresh();
            var name = string.IsNullOrWhiteSpace(queue.FullName) ? display : queue.FullName;
            return PrinterQueueDiagnosticPolicy.Interpret(request.Kind, request.Label, name, queue.QueueStatus, queue.NumberOfJobs);
        }
        catch (Exception ex) when (ex is PrintQueueException || ex is PrintServerException || ex is InvalidOperationException || ex is UnauthorizedAccessException)
        {
            // Expected print-system failures become ERROR records without being logged.
            return PrinterQueueDiagnosticPolicy.Failed(request.Kind, request.Label, display, ex.Message);
        }
        catch (Exception ex)
        {
            // Any other exception is logged first and then reported the same way, so one printer's
            // failure never faults WhenAll.
            FileLogger.Warning("Unexpected printer diagnostic failure. Kind=" + request.Kind + "; Error=" + ex.Message);
            return PrinterQueueDiagnosticPolicy.Failed(request.Kind, request.Label, display, ex.Message);
        }
    }

    /// <summary>
    /// Blank names are shown as "Windows default printer", matching the queue that Read selects for
    /// them.
    /// </summary>
    private static string DisplayName(string? configuredName) =>
        string.IsNullOrWhiteSpace(configuredName) ? "Windows default printer" : configuredName.Trim();
}
