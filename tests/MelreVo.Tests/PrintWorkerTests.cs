/*
 * Checks how the print worker entry point treats its command line. A plain launch is not taken as
 * worker mode. A worker told to write its result outside the shared print-job folder writes
 * nothing there. A worker that cannot start its job still reports that failure as JSON in its
 * result file. The tests share only the job folder under the temp path, and each removes the
 * result file it creates.
 */
using System.Text.Json;
using MelreVo;
using Xunit;

namespace MelreVo.Tests;

public class PrintWorkerTests
{
    /// <summary>
    /// This is the one folder where result files are accepted; the second test puts its path
    /// outside it and the third test inside it.
    /// </summary>
    private static readonly string JobDirectory = Path.Combine(Path.GetTempPath(), "PitProPOS", "PrintJobs");

    [Fact]
    public void NormalLaunchIsNotAPrintWorker()
    {
        Assert.False(PrintWorkerHelper.TryRun(["--runtime-channel=demo"], out _));
    }

    [Fact]
    public void WorkerGivenAResultPathOutsideThePrintFolderWritesNothing()
    {
        // A fresh name in the temp root, so the file can exist only if the worker wrote outside
        // its folder.
        var outside = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N") + ".result.json");

        // TryRun still returns true, because the worker switch alone marks worker mode even when
        // the result path is refused.
        Assert.True(PrintWorkerHelper.TryRun([PrintWorkerHelper.WorkerSwitch, "--print-result", outside, "--print-title", "Receipt"], out _));
        Assert.False(File.Exists(outside));
    }

    [Fact]
    public void WorkerThatCannotStartItsJobReportsItThroughTheResultFile()
    {
        Directory.CreateDirectory(JobDirectory);
        var resultPath = Path.Combine(JobDirectory, Guid.NewGuid().ToString("N") + ".result.json");

        // Only a title is passed and no job, so the worker fails at startup and must still write
        // the result.
        Assert.True(PrintWorkerHelper.TryRun([PrintWorkerHelper.WorkerSwitch, "--print-result", resultPath, "--print-title", "Receipt"], out _));

        var result = JsonSerializer.Deserialize<PrintWorkerResult>(File.ReadAllText(resultPath))!;
        Assert.False(result.Submitted);
        Assert.False(result.OutcomeUncertain);
        // Submitted and OutcomeUncertain both false, with stage "worker_startup", tell the caller
        // that the job failed before anything was submitted.
        Assert.Equal("worker_startup", result.Stage);
        // No .tmp file may be left beside the finished result.
        Assert.False(File.Exists(resultPath + ".tmp"));
        File.Delete(resultPath);
    }
}
