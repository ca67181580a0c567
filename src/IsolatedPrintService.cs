/*
 * Turns a WPF document into an XPS package in a temp folder, records the attempt in the file log
 * and client telemetry, and hands an `IsolatedPrintJob` to a coordinator kept per window. The job
 * carries the package path, a result-file path, the configured printer and the paper or sticker
 * size. `Complete` reports an outcome: footer text, log entry, an error overlay when the job was
 * not submitted, and telemetry. A failure while preparing the package is reported through
 * `Complete` with stage "preparing", and the partial package is deleted.
 */
using System;
using System.Globalization;
using System.IO;
using System.Runtime.CompilerServices;
using System.Windows;
using System.Windows.Documents;
using System.Windows.Documents.Serialization;
using System.Windows.Xps;
using System.Windows.Xps.Packaging;

namespace MelreVo
{
internal static class IsolatedPrintService
{
    /// <summary>
    /// Holds one coordinator per window, created on first use by `GetValue`; an entry does not keep
    /// its window alive.
    /// </summary>
    private static readonly ConditionalWeakTable<MainWindow, IsolatedPrintCoordinator> Coordinators = new();
    /// <summary>
    /// A single shared folder in the user's temp path; each job's files are named after its job ID,
    /// so jobs do not collide.
    /// </summary>
    private static readonly string PrintDirectory = System.IO.Path.Combine(System.IO.Path.GetTempPath(), "PitProPOS", "PrintJobs");

    internal static bool Queue(
        MainWindow window,
        IDocumentPaginatorSource document,
        string title,
        string printerKind,
        string paperFormat,
        StickerMediaProfile customMedia)
    {
        // The "N" format gives 32 hex digits with no hyphens, which serves as both the file-name
        // stem and the log key.
        string jobId = Guid.NewGuid().ToString("N");
        // An empty result means no printer is configured for this kind; the footer then names the
        // Windows default printer.
        string printer = (PrinterSettingsController.SelectedPrinterForKind(window, printerKind) ?? string.Empty).Trim();
        string screen = string.IsNullOrWhiteSpace(window.currentScreen) ? "unknown" : window.currentScreen;
        // Recorded before any file work, so a job that fails while preparing still has a start
        // entry to pair with its failure entry.
        RecordAttempt(window, jobId, title, printerKind, printer, screen);
        string package = System.IO.Path.Combine(PrintDirectory, jobId + ".xps");
        // Only the path is chosen here; this method never creates the result file.
        string result = System.IO.Path.Combine(PrintDirectory, jobId + ".result.json");
        try
        {
            Directory.CreateDirectory(PrintDirectory);
            // `FileMode.Create` overwrites any existing file with this name. The using blocks
            // close the package before the job is enqueued, so the written XPS is complete on
            // disk.
            using (var packageFile = System.IO.Packaging.Package.Open(package, FileMode.Create, FileAccess.ReadWrite, FileShare.None))
            using (var generatedDocument = new XpsDocument(packageFile, System.IO.Packaging.CompressionOption.Maximum))
            {
                ((SerializerWriter)XpsDocument.CreateXpsDocumentWriter(generatedDocument)).Write(document.DocumentPaginator);
            }

            // When `customMedia` is null, both custom dimensions are null.
            var job = new IsolatedPrintJob(
                jobId,
                package,
                result,
                title,
                printerKind,
                printer,
                PrintLayoutProfile.NormalizePaperFormat(paperFormat),
                customMedia?.WidthInches,
                customMedia?.LabelHeightInches,
                screen);
            Coordinators.GetValue(window, owner => new IsolatedPrintCoordinator(owner, PrintDirectory)).Enqueue(job);
            window.FooterRight = string.IsNullOrWhiteSpace(printer)
                ? CultureInfo.CurrentCulture.TextInfo.ToTitleCase(PrintFailurePresentation.DocumentName(printerKind)) + " queued for the Windows default printer."
                : CultureInfo.CurrentCulture.TextInfo.ToTitleCase(PrintFailurePresentation.DocumentName(printerKind)) + " queued for " + printer + ".";
            // Logs only whether a printer was configured, not its name.
            FileLogger.Info($"Print job queued. Job={jobId}; Kind={printerKind}; Title={title}; ConfiguredPrinter={!string.IsNullOrWhiteSpace(printer)}");
            // True means queued, not printed; the print outcome arrives later through `Complete`.
            return true;
        }
        catch (Exception ex)
        {
            // Removes a partly written package; the result file is not touched.
            TryDelete(package);
            // Not submitted and not uncertain, so the user is told nothing was sent. "preparing"
            // matches no case in `Title`, so the overlay is headed "Printing did not complete".
            var queueFailure = new PrintWorkerResult(false, false, "preparing", ex.Message);
            Complete(window, jobId, title, printerKind, screen, queueFailure, ex);
            return false;
        }
    }

    /// <summary>
    /// The file log gets the printer name, or "Windows default" when none is set, while telemetry
    /// gets only whether one was configured.
    /// </summary>
    private static void RecordAttempt(MainWindow window, string jobId, string title, string printerKind, string configuredPrinter, string screen)
    {
        string printerText = string.IsNullOrWhiteSpace(configuredPrinter) ? "Windows default" : configuredPrinter;
        FileLogger.Info($"Print attempt started. Job={jobId}; Kind={printerKind}; Title={title}; Printer={printerText}; Screen={screen}");
        try
        {
            window.api.ReportClientEvent(
                "printing",
                "info",
                screen,
                "print_attempt_started",
                0,
                $"Print attempt started. Job={jobId}; Kind={printerKind}; Title={title}; ConfiguredPrinter={!string.IsNullOrWhiteSpace(configuredPrinter)}");
        }
        catch (Exception ex)
        {
            // Logging the print attempt is diagnostic telemetry. Do not block or
            // surface a failure before the print job has even been queued.
            FileLogger.Warning("Print-attempt telemetry could not be queued. Job=" + jobId + "; Reason=" + ex.Message);
        }
    }

    /// <summary>
    /// Updates the UI first and sends telemetry afterwards, so a telemetry failure never hides the
    /// outcome from the user.
    /// </summary>
    internal static void Complete(
        MainWindow window,
        string jobId,
        string title,
        string printerKind,
        string screen,
        PrintWorkerResult result,
        Exception exception = null)
    {
        if (result.Submitted)
        {
            PrintOperationPresentationController.ClosePrintProcessingOverlay(window);
            window.FooterRight = CultureInfo.CurrentCulture.TextInfo.ToTitleCase(PrintFailurePresentation.DocumentName(printerKind)) + " sent to the printer.";
            FileLogger.Info($"Print job submitted. Job={jobId}; Kind={printerKind}; Title={title}");
        }
        else
        {
            string message = PrintFailurePresentation.Message(result, printerKind);
            // Failure messages put a fixed summary sentence before a blank line and the detail, so
            // the footer shows only the summary and the overlay shows everything.
            window.FooterRight = message.Split('\n')[0];
            FileLogger.Error($"Print job failed. Job={jobId}; Kind={printerKind}; Title={title}; Stage={result.Stage}; OutcomeUncertain={result.OutcomeUncertain}; Message={result.Message}", exception);
            PrintOperationPresentationController.ShowPrintErrorOverlay(window, PrintFailurePresentation.Title(result), message);
        }

        try
        {
            window.api.ReportClientEvent(
                "printing",
                result.Submitted ? "info" : "warning",
                screen,
                result.Submitted ? "print_submitted" : "print_failed",
                0,
                $"Job={jobId}; Kind={printerKind}; Stage={result.Stage}; Submitted={result.Submitted}; OutcomeUncertain={result.OutcomeUncertain}; Message={result.Message}",
                exception);
        }
        catch (Exception ex)
        {
            // Telemetry failures are only logged; the user has already been told the outcome.
            FileLogger.Warning("Print-result telemetry could not be queued. Job=" + jobId + "; Reason=" + ex.Message);
        }
    }

    /// <summary>
    /// A file that is already gone is skipped. A deletion error is logged with just the file name
    /// and is never rethrown.
    /// </summary>
    internal static void TryDelete(string path)
    {
        try
        {
            if (System.IO.File.Exists(path))
                System.IO.File.Delete(path);
        }
        catch (Exception ex)
        {
            FileLogger.Warning("Temporary print file could not be removed. File=" + System.IO.Path.GetFileName(path) + "; Reason=" + ex.Message);
        }
    }
}
}
