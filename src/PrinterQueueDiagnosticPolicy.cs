/*
 * Turns a Windows print-queue status and job count, or a failed read, into a
 * PrinterQueueDiagnostic. Interpret ranks the outcome as error, then busy, then ready. Failed
 * builds the error or timeout result when the queue could not be read.
 */
using System.Printing;

namespace MelreVo;

public static class PrinterQueueDiagnosticPolicy
{
    /// <summary>
    /// Any of these flags marks the queue as active; the flags are checked only after the readiness
    /// check passes.
    /// </summary>
    private const PrintQueueStatus BusyStatusMask =
        PrintQueueStatus.IOActive
        | PrintQueueStatus.Busy
        | PrintQueueStatus.Printing
        | PrintQueueStatus.Waiting
        | PrintQueueStatus.Processing
        | PrintQueueStatus.Initializing
        | PrintQueueStatus.WarmingUp;

    public static PrinterQueueDiagnostic Interpret(
        string kind,
        string label,
        string printerName,
        PrintQueueStatus status,
        int queuedJobs)
    {
        // Negative job counts are clamped, so -1 becomes 0.
        var normalizedJobs = Math.Max(0, queuedJobs);
        var readiness = PrinterQueueReadinessPolicy.Evaluate(status, normalizedJobs, unavailable: false);
        if (!readiness.IsReady)
            return new PrinterQueueDiagnostic(kind, label, printerName, "ERROR", readiness.Message, normalizedJobs, true, false);

        // Queued jobs or an active flag make the queue busy; with 2 jobs the detail reads "2 print
        // jobs are currently queued", and with none it names the status flags.
        if (normalizedJobs > 0 || (status & BusyStatusMask) != 0)
        {
            var detail = normalizedJobs > 0
                ? $"Windows can read the queue. {normalizedJobs} print job{(normalizedJobs == 1 ? " is" : "s are")} currently queued."
                : $"Windows can read the queue and reports activity ({status}).";
            return new PrinterQueueDiagnostic(kind, label, printerName, "BUSY", detail, normalizedJobs, false, true);
        }

        return new PrinterQueueDiagnostic(
            kind,
            label,
            printerName,
            "READY",
            "Windows reports no printer error and the queue is idle.",
            normalizedJobs,
            false,
            false);
    }

    public static PrinterQueueDiagnostic Failed(
        string kind,
        string label,
        string printerName,
        string detail,
        bool timedOut = false)
    {
        // Null becomes empty; detail longer than 240 characters is cut to 240 and then loses any
        // trailing whitespace.
        var normalizedDetail = (detail ?? "").Trim();
        if (normalizedDetail.Length > 240)
            normalizedDetail = normalizedDetail[..240].TrimEnd();
        // On timeout the detail is dropped for a fixed message and the state becomes "TIMEOUT"
        // instead of "ERROR"; the job count is 0 in both cases.
        var message = timedOut
            ? "Windows did not return this printer's status within 5 seconds. Check the Windows print queue and connection."
            : "Windows could not read this printer queue." + (string.IsNullOrWhiteSpace(normalizedDetail) ? "" : " " + normalizedDetail);
        return new PrinterQueueDiagnostic(kind, label, printerName, timedOut ? "TIMEOUT" : "ERROR", message, 0, true, false);
    }
}
