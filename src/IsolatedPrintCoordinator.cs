/*
 * Runs each print job in a separate copy of the same executable, so a driver or spooler that hangs
 * or crashes cannot take down the app. The coordinator queues jobs in memory and starts one worker
 * at a time, passing every setting as a separate command-line argument. It waits up to 20 seconds,
 * then reads the JSON result the worker wrote. On the worker side, the helper recognises the
 * worker switch, checks the file paths, prints the XPS package (or only reads the queue status)
 * and writes its result file. A failed job makes the coordinator drop every job still waiting; a
 * submitted one starts a separate status read.
 */
using System.Collections.Concurrent;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Printing;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Xps.Packaging;

namespace MelreVo;

internal sealed class IsolatedPrintCoordinator
{
    /// <summary>
    /// Caps how long a single worker may run before its whole process tree is killed; the timeout
    /// message below repeats this value in seconds.
    /// </summary>
    private static readonly TimeSpan WorkerTimeout = TimeSpan.FromSeconds(20);
    /// <summary>
    /// Held weakly, so the coordinator does not keep the window alive.
    /// </summary>
    private readonly WeakReference<MainWindow> owner;
    private readonly ConcurrentQueue<IsolatedPrintJob> jobs = new();
    /// <summary>
    /// Counts enqueued jobs; the loop wakes once per release but drains the whole queue, so later
    /// wakes may find it empty and simply wait again.
    /// </summary>
    private readonly SemaphoreSlim signal = new(0);
    private readonly PrinterStatusNoticeTracker statusNotices = new();

    internal IsolatedPrintCoordinator(MainWindow owner, string printDirectory)
    {
        // Stale files are removed before the loop starts, so no running job's files can be caught
        // by the age check.
        this.owner = new WeakReference<MainWindow>(owner);
        CleanupStaleFiles(printDirectory);
        // Started without awaiting; the loop never ends, so it runs for the life of the process.
        _ = ProcessQueueAsync();
    }

    internal void Enqueue(IsolatedPrintJob job)
    {
        jobs.Enqueue(job);
        signal.Release();
    }

    private async Task ProcessQueueAsync()
    {
        while (true)
        {
            await signal.WaitAsync().ConfigureAwait(false);
            while (jobs.TryDequeue(out var job))
            {
                // Dispatcher.Invoke blocks this background thread until the UI thread has
                // answered, so the window lookup and overlay happen before the worker starts.
                var startingWindow = Application.Current?.Dispatcher.Invoke(() =>
                    Application.Current?.Windows.OfType<MainWindow>().FirstOrDefault(candidate => candidate.IsVisible));
                Application.Current?.Dispatcher.Invoke(() =>
                    PrintOperationPresentationController.ShowPrintProcessingOverlay(
                        startingWindow,
                        job.Title,
                        job.PrinterKind));

                // The printer must be idle only when a visible main window existed when the job
                // started; with no window, the worker skips the idle requirement.
                var result = await RunWorkerAsync(job, requireIdle: startingWindow != null)
                    .ConfigureAwait(false);
                MainWindow? window = null;
                // The window is looked up again because the visible window may have changed while
                // the worker ran for up to 20 seconds.
                Application.Current?.Dispatcher.Invoke(() =>
                    window = Application.Current?.Windows.OfType<MainWindow>().FirstOrDefault(candidate => candidate.IsVisible));
                Application.Current?.Dispatcher.Invoke(() =>
                    IsolatedPrintService.Complete(
                        window,
                        job.JobId,
                        job.Title,
                        job.PrinterKind,
                        job.Screen,
                        result));
                // Only a job that Windows did not accept clears the rest of the queue; for
                // example, if three jobs are waiting and the first fails, the other two are logged
                // and deleted rather than printed.
                if (!result.Submitted)
                {
                    DiscardPendingJobsAfterFailure(job.JobId, result);
                }
                else
                {
                    // The status read runs beside the queue, so the next job does not wait for it.
                    _ = ShowPostSubmitStatusAsync(job.ConfiguredPrinter);
                }
            }
        }
    }

    /// <summary>
    /// Reads the queue once Windows has accepted a job and shows a jam, no paper, offline or toner
    /// condition in the printer status overlay, once per printer state. An unknown status shows
    /// nothing; a healthy one lets the same condition show again when it returns.
    /// </summary>
    private async Task ShowPostSubmitStatusAsync(string configuredPrinter)
    {
        // A null status means it could not be read, and nothing is shown.
        var status = await PrinterQueueDiagnostics.ReadPostSubmitStatusAsync(configuredPrinter).ConfigureAwait(false);
        if (status is not { } queueStatus)
            return;

        var notice = PrinterPostSubmitStatusPolicy.Evaluate(configuredPrinter, queueStatus);
        // The tracker is only touched on the UI thread, so concurrent reads do not share it.
        Application.Current?.Dispatcher.Invoke(() =>
        {
            var window = Application.Current.Windows.OfType<MainWindow>().FirstOrDefault(candidate => candidate.IsVisible);
            // Blank notices still go to the tracker as PrintQueueStatus.None, which lets a
            // condition show again after the printer reports healthy.
            if (window != null && statusNotices.ShouldShow(configuredPrinter, notice?.Issues ?? PrintQueueStatus.None))
                window.ShowPrinterStatusOverlay(notice!.Title, notice.Message);
        });
    }

    /// <summary>
    /// After a failed print, the jobs still waiting in memory are dropped and their
    /// temporary files deleted, so the same output is not printed again automatically.
    /// </summary>
    private void DiscardPendingJobsAfterFailure(
        string failedJobId,
        PrintWorkerResult result)
    {
        // Draining with TryDequeue also removes jobs enqueued while this loop runs, so they are
        // discarded too.
        while (jobs.TryDequeue(out var pendingJob))
        {
            FileLogger.Warning(
                $"Queued print job was not attempted after an earlier batch failure. Job={pendingJob.JobId}; PriorJob={failedJobId}; PriorStage={result.Stage}");
            IsolatedPrintService.TryDelete(pendingJob.PackagePath);
            IsolatedPrintService.TryDelete(pendingJob.ResultPath);
        }
    }

    private static async Task<PrintWorkerResult> RunWorkerAsync(
        IsolatedPrintJob job,
        bool requireIdle)
    {
        Process? process = null;
        try
        {
            // The worker is this same executable, started again with the worker switch and run by
            // PrintWorkerHelper.TryRun.
            var executable = Environment.ProcessPath;
            if (string.IsNullOrWhiteSpace(executable) || !File.Exists(executable))
            {
                return new PrintWorkerResult(
                    false,
                    false,
                    "starting_worker",
                    "The PitPro print worker executable could not be found.");
            }

            // Carry invariant doubles as separate argument elements. Do not
            // string-concatenate mixed culture formats when creating the child
            // ProcessStartInfo. The child parses with CultureInfo.InvariantCulture.
            var startInfo = new ProcessStartInfo(executable)
            {
                UseShellExecute = false,
                CreateNoWindow = true,
                WorkingDirectory = AppContext.BaseDirectory
            };
            // Called without a value, so only the switch itself is added.
            AddArgument(startInfo, PrintWorkerHelper.WorkerSwitch);
            AddArgument(startInfo, "--print-package", job.PackagePath);
            AddArgument(startInfo, "--print-result", job.ResultPath);
            AddArgument(startInfo, "--print-title", job.Title);
            AddArgument(startInfo, "--print-kind", job.PrinterKind);
            AddArgument(startInfo, "--print-printer", job.ConfiguredPrinter);
            AddArgument(startInfo, "--print-paper", job.PaperFormat);
            AddArgument(startInfo, "--print-require-idle", requireIdle ? "true" : "false");
            // Both dimensions must be present; if only one is set, neither is passed and the
            // worker falls back to the named paper format.
            if (job.CustomWidthInches is { } width
                && job.CustomHeightInches is { } height)
            {
                // Invariant formatting keeps the decimal point: 3.15 is passed as "3.15" even
                // under a culture that writes "3,15".
                AddArgument(
                    startInfo,
                    "--print-width",
                    width.ToString(CultureInfo.InvariantCulture));
                AddArgument(
                    startInfo,
                    "--print-height",
                    height.ToString(CultureInfo.InvariantCulture));
            }

            process = Process.Start(startInfo);
            if (process == null)
            {
                return new PrintWorkerResult(
                    false,
                    false,
                    "starting_worker",
                    "Windows could not start the isolated print worker.");
            }

            // The token cancels the wait after WorkerTimeout; the catch below then kills the
            // worker.
            using var timeout = new CancellationTokenSource(WorkerTimeout);
            try
            {
                await process.WaitForExitAsync(timeout.Token).ConfigureAwait(false);
            }
            catch (OperationCanceledException)
            {
                try
                {
                    // Killing the whole tree also ends any child processes the worker started.
                    process.Kill(entireProcessTree: true);
                }
                catch
                {
                    // The process may have exited in the same instant as the timeout.
                }

                return new PrintWorkerResult(
                    false,
                    true,
                    "timed_out",
                    "The printer driver or Windows print spooler did not respond within 20 seconds.");
            }

            // The result file exists only if the worker finished its write and rename, so a
            // missing file means the worker never reported.
            if (!File.Exists(job.ResultPath))
            {
                return new PrintWorkerResult(
                    false,
                    true,
                    "worker_result",
                    "The isolated print worker ended without returning a result.");
            }

            // Deserialize returns null only for a literal JSON null; malformed JSON throws and
            // ends in the general catch with stage "starting_worker".
            return JsonSerializer.Deserialize<PrintWorkerResult>(
                    await File.ReadAllTextAsync(job.ResultPath).ConfigureAwait(false))
                ?? new PrintWorkerResult(
                    false,
                    false,
                    "worker_result",
                    "The isolated print worker returned an unreadable result.");
        }
        catch (Exception ex)
        {
            // Any unexpected exception, including an unreadable result, is turned into a failed
            // result, so the queue loop never faults.
            return new PrintWorkerResult(false, false, "starting_worker", ex.Message);
        }
        finally
        {
            // Disposing frees the process handle only; a worker that was not killed keeps running.
            process?.Dispose();
        }
    }

    private static void AddArgument(
        ProcessStartInfo startInfo,
        string name,
        string? value = null)
    {
        startInfo.ArgumentList.Add(name);
        if (value != null)
            startInfo.ArgumentList.Add(value);
    }

    private static void CleanupStaleFiles(string printDirectory)
    {
        try
        {
            if (!Directory.Exists(printDirectory))
                return;

            // Files last written more than one day ago count as stale; newer ones are kept.
            var cutoff = DateTime.UtcNow.AddDays(-1);
            foreach (var file in Directory.EnumerateFiles(printDirectory))
            {
                if (File.GetLastWriteTimeUtc(file) < cutoff)
                    IsolatedPrintService.TryDelete(file);
            }
        }
        catch (Exception ex)
        {
            // A failed scan is only logged, so construction of the coordinator still succeeds.
            FileLogger.Warning(
                "Stale temporary print files could not be inspected. Reason=" + ex.Message);
        }
    }
}

internal static class PrintWorkerHelper
{
    internal const string WorkerSwitch = "--pitpro-print-worker";

    /// <summary>
    /// Returns true whenever the worker switch appears anywhere in args, in any letter case,
    /// telling the caller to run as a worker; exitCode is always 0, and outcomes are reported only
    /// through the result file.
    /// </summary>
    internal static bool TryRun(string[] args, out int exitCode)
    {
        exitCode = 0;
        if (!args.Any(argument => string.Equals(argument, WorkerSwitch, StringComparison.OrdinalIgnoreCase)))
            return false;

        string resultPath;
        try
        {
            // The result path must sit under the temporary print-job directory and end with
            // ".result.json"; otherwise the worker writes nothing and the parent reports
            // "worker_result".
            resultPath = ValidateWorkerPath(
                RequiredValue(args, "--print-result"),
                ".result.json");
        }
        catch
        {
            // A worker cannot safely report through a rejected result path.
            return true;
        }

        PrintWorkerResult result;
        try
        {
            // Exceptions thrown before Run reaches its own try, such as a missing or rejected
            // package path, are turned into a "worker_startup" result here.
            result = Run(args);
        }
        catch (Exception ex)
        {
            result = new PrintWorkerResult(false, false, "worker_startup", ex.Message);
        }

        try
        {
            if (!string.IsNullOrWhiteSpace(resultPath))
            {
                // Writing to a ".tmp" file and then moving it over the final name means the result
                // file appears only once it is complete.
                var temporaryPath = resultPath + ".tmp";
                File.WriteAllText(
                    temporaryPath,
                    JsonSerializer.Serialize(result));
                File.Move(temporaryPath, resultPath, overwrite: true);
            }
        }
        catch
        {
            // The parent treats a missing result as a recoverable worker failure.
        }

        return true;
    }

    private static PrintWorkerResult Run(string[] args)
    {
        // A status-only run (PrinterQueueDiagnostics) prints nothing: it reports the queue's
        // PrintQueueStatus flags as an invariant integer at stage "status".
        if (bool.TryParse(Value(args, "--print-status-only"), out var statusOnly) && statusOnly)
            return ReadQueueStatus(Value(args, "--print-printer"));

        var packagePath = ValidateWorkerPath(
            RequiredValue(args, "--print-package"),
            ".xps");
        var title = RequiredValue(args, "--print-title");
        var configuredPrinter = Value(args, "--print-printer");
        var paperFormat = Value(args, "--print-paper");
        // A missing or unparseable value parses as failure and yields true, so the idle
        // requirement applies unless "false" is passed explicitly.
        var requireIdle = !bool.TryParse(
            Value(args, "--print-require-idle"),
            out var requireIdleValue) || requireIdleValue;
        // Tracks the current step, so a failure is reported with the stage it happened in.
        var status = "opening_document";
        try
        {
            using var document = new XpsDocument(packagePath, FileAccess.Read);
            var sequence = document.GetFixedDocumentSequence()
                ?? throw new InvalidDataException("The prepared print document is empty.");

            var dialog = new PrintDialog();
            status = "resolving_printer";
            if (!string.IsNullOrWhiteSpace(configuredPrinter))
            {
                using var server = new LocalPrintServer();
                dialog.PrintQueue = server.GetPrintQueue(configuredPrinter);
            }
            else
            {
                dialog.PrintQueue = LocalPrintServer.GetDefaultPrintQueue();
            }

            status = "printer_preflight";
            // Refresh reloads the queue's status and job count before the readiness check reads
            // them.
            dialog.PrintQueue.Refresh();
            var readiness = PrinterQueueReadinessPolicy.Evaluate(
                dialog.PrintQueue.QueueStatus,
                dialog.PrintQueue.NumberOfJobs,
                requireIdle);
            // A printer that is not ready stops the job before anything is sent to the spooler.
            if (!readiness.IsReady)
            {
                return new PrintWorkerResult(
                    false,
                    false,
                    status,
                    readiness.Message);
            }

            status = "validating_ticket";
            var customWidthInches = OptionalDouble(args, "--print-width");
            var customHeightInches = OptionalDouble(args, "--print-height");
            ApplyPrintMedia(
                dialog,
                paperFormat,
                customWidthInches,
                customHeightInches);

            status = "submitting";
            // PrintDocument sends the pages through the ticket set by ApplyPrintMedia and returns
            // once Windows has taken the job.
            dialog.PrintDocument(sequence.DocumentPaginator, title);
            return new PrintWorkerResult(
                true,
                false,
                "submitted",
                "Windows accepted the print job.");
        }
        catch (Exception ex)
        {
            // The second flag is set only for failures during submission, when the spooler may
            // already hold part of the job.
            return new PrintWorkerResult(
                false,
                status == "submitting",
                status,
                ex.Message);
        }
    }

    private static PrintWorkerResult ReadQueueStatus(string configuredPrinter)
    {
        using var server = new LocalPrintServer();
        // A blank printer name reads the default queue; a named one is trimmed first.
        using var queue = string.IsNullOrWhiteSpace(configuredPrinter)
            ? LocalPrintServer.GetDefaultPrintQueue()
            : server.GetPrintQueue(configuredPrinter.Trim());
        queue.Refresh();
        // The status flags travel in the message field as an invariant integer, because the result
        // format has no separate status field.
        return new PrintWorkerResult(
            true,
            false,
            "status",
            ((int)queue.QueueStatus).ToString(CultureInfo.InvariantCulture));
    }

    internal static void ApplyPrintMedia(
        PrintDialog dialog,
        string paperFormat,
        double? customWidthInches,
        double? customHeightInches)
    {
        if (dialog.PrintQueue == null)
            return;

        // The user ticket is preferred, then the queue default; cloning lets the changes below
        // leave the queue's own ticket untouched.
        var candidateTicket = dialog.PrintQueue.UserPrintTicket
            ?? dialog.PrintQueue.DefaultPrintTicket;
        var ticket = candidateTicket?.Clone() ?? new PrintTicket();
        ticket.PageOrientation = System.Printing.PageOrientation.Portrait;
        if (customWidthInches is { } slipWidth
            && customHeightInches is { } slipHeight)
        {
            // PageMediaSize takes 1/96-inch units, so a 3.15 by 11 inch slip becomes 302.4 by
            // 1056.
            ticket.PageMediaSize = new PageMediaSize(
                slipWidth * 96,
                slipHeight * 96);
        }
        else
        {
            // Formats other than A4 and US Letter keep whatever size the cloned ticket already
            // has.
            ticket.PageMediaSize = PrintLayoutProfile.NormalizePaperFormat(paperFormat) switch
            {
                "A4" => new PageMediaSize(PageMediaSizeName.ISOA4),
                "US Letter" => new PageMediaSize(PageMediaSizeName.NorthAmericaLetter),
                _ => ticket.PageMediaSize
            };
        }

        // Merging with the default ticket lets the driver adjust any setting it cannot support;
        // the validated result is what is printed.
        var validation = dialog.PrintQueue.MergeAndValidatePrintTicket(
            dialog.PrintQueue.DefaultPrintTicket,
            ticket);
        dialog.PrintTicket = validation.ValidatedPrintTicket;
    }

    /// <summary>
    /// An argument that is missing, empty or only whitespace throws, which Run's caller turns into
    /// a failed result.
    /// </summary>
    private static string RequiredValue(string[] args, string name)
    {
        var value = Value(args, name);
        if (!string.IsNullOrWhiteSpace(value))
            return value;

        throw new ArgumentException(
            "Missing required print-worker argument " + name + ".");
    }

    internal static string Value(string[] args, string name)
    {
        // The loop stops one element early, so a name given as the last argument has no value and
        // yields "".
        for (var i = 0; i < args.Length - 1; i++)
        {
            if (string.Equals(args[i], name, StringComparison.OrdinalIgnoreCase))
                return args[i + 1];
        }

        return "";
    }

    private static double? OptionalDouble(string[] args, string name)
    {
        // Invariant parsing matches how the coordinator formats widths; an absent or bad value
        // gives null rather than zero.
        return double.TryParse(
            Value(args, name),
            NumberStyles.Float,
            CultureInfo.InvariantCulture,
            out var value)
                ? value
                : null;
    }

    private static string ValidateWorkerPath(string path, string expectedSuffix)
    {
        // Trailing separators are trimmed so exactly one separator can be appended next, making
        // the prefix check match only paths inside the directory.
        var jobRoot = Path.GetFullPath(Path.Combine(
            Path.GetTempPath(),
            "PitProPOS",
            "PrintJobs")).TrimEnd(
                Path.DirectorySeparatorChar,
                Path.AltDirectorySeparatorChar);
        var normalizedRoot = jobRoot + Path.DirectorySeparatorChar;
        var normalizedPath = Path.GetFullPath(path);
        // Requiring the separator after the root keeps a sibling such as a "PrintJobsOld"
        // directory from passing, and GetFullPath resolves ".." segments before the check.
        if (!normalizedPath.StartsWith(normalizedRoot, StringComparison.OrdinalIgnoreCase)
            || !normalizedPath.EndsWith(expectedSuffix, StringComparison.OrdinalIgnoreCase))
        {
            throw new UnauthorizedAccessException(
                "The print worker rejected a file outside the protected temporary print directory.");
        }

        return normalizedPath;
    }
}
