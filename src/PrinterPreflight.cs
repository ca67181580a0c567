/*
 * Decides whether a Windows print queue can take a job, based on its status flags and how many
 * jobs it already holds, and returns a readiness flag with a message for the user.
 */
using System;
using System.Printing;

namespace MelreVo
{
public readonly record struct PrinterQueueReadinessResult(bool IsReady, string Message);

public static class PrinterQueueReadinessPolicy
{
    /// <summary>
    /// A queue with any one of these flags set counts as unavailable, whatever other flags it also
    /// has.
    /// </summary>
    private const PrintQueueStatus UnavailableStatuses =
        PrintQueueStatus.Paused |
        PrintQueueStatus.Error |
        PrintQueueStatus.PendingDeletion |
        PrintQueueStatus.PaperJam |
        PrintQueueStatus.PaperOut |
        PrintQueueStatus.ManualFeed |
        PrintQueueStatus.PaperProblem |
        PrintQueueStatus.Offline |
        PrintQueueStatus.OutputBinFull |
        PrintQueueStatus.NotAvailable |
        PrintQueueStatus.NoToner |
        PrintQueueStatus.PagePunt |
        PrintQueueStatus.UserIntervention |
        PrintQueueStatus.OutOfMemory |
        PrintQueueStatus.DoorOpen |
        PrintQueueStatus.ServerUnknown;

    public static PrinterQueueReadinessResult Evaluate(
        PrintQueueStatus status,
        int queuedJobs,
        bool requireIdle = true)
    {
        // For example, Paused together with Busy gives "not ready", and the message lists the flag
        // names.
        if ((status & UnavailableStatuses) != 0)
            return new PrinterQueueReadinessResult(
                false,
                "Windows reports that the selected printer is unavailable (" + status + ").");
        // A negative count is treated as zero. A count of 1 reads "1 existing print job is
        // queued"; a count of 3 reads "3 existing print jobs are queued".
        int pending = Math.Max(0, queuedJobs);
        return new PrinterQueueReadinessResult(
            true,
            pending <= 0
                ? "Windows reports no blocking printer error."
                : "Windows reports no blocking printer error; " + pending + " existing print job" + (pending == 1 ? " is" : "s are") + " queued.");
    }
}
}
