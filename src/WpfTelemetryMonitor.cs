using System.Windows.Threading;

namespace MelreVo;

/// <summary>
/// Watches the UI thread of the main window: it reports how long startup took once the window
/// has loaded, then probes the dispatcher every few seconds and reports each time it was blocked
/// for StallThresholdMs or longer. Reporting failures are only logged.
/// </summary>
public sealed class WpfTelemetryMonitor : IDisposable
{
    private const int StallThresholdMs = 2000;
    private static readonly TimeSpan ProbeInterval = TimeSpan.FromSeconds(5);

    private readonly Dispatcher dispatcher;
    private readonly Func<ITechApiClient?> api;
    private readonly Func<string> currentScreen;
    private Timer? probeTimer;
    private int probePending;
    private bool disposed;

    /// <summary>
    /// Created on the UI thread, whose dispatcher it watches.
    /// </summary>
    public WpfTelemetryMonitor(Func<ITechApiClient?> api, Func<string> currentScreen)
    {
        dispatcher = Dispatcher.CurrentDispatcher;
        this.api = api;
        this.currentScreen = currentScreen;
    }

    /// <summary>
    /// Reports the time from process start to the loaded window and starts the stall probe; a
    /// second call does nothing.
    /// </summary>
    public void ReportMainWindowLoaded()
    {
        if (disposed || probeTimer is not null)
        {
            return;
        }

        var elapsed = DateTime.Now - Process.GetCurrentProcess().StartTime;
        PerformanceTrace.Write("startup", "main-window-loaded", elapsed.TotalMilliseconds, "ok", "");
        Report("info", "main_window_loaded", (long)elapsed.TotalMilliseconds, $"Main window loaded {elapsed.TotalSeconds:0.0} s after process start.");
        probeTimer = new Timer(_ => Probe(), null, ProbeInterval, ProbeInterval);
    }

    public void Dispose()
    {
        disposed = true;
        probeTimer?.Dispose();
        probeTimer = null;
    }

    /// <summary>
    /// One probe at a time: the next tick is skipped while the dispatcher has not yet run the
    /// previous one, so a long stall is reported once, when it ends.
    /// </summary>
    private void Probe()
    {
        if (disposed || Interlocked.Exchange(ref probePending, 1) == 1)
        {
            return;
        }

        var posted = Stopwatch.StartNew();
        dispatcher.BeginInvoke(DispatcherPriority.Input, () =>
        {
            var waitedMs = posted.ElapsedMilliseconds;
            Interlocked.Exchange(ref probePending, 0);
            if (waitedMs >= StallThresholdMs && !disposed)
            {
                FileLogger.Warning($"UI thread was unresponsive for {waitedMs} ms. Screen={currentScreen()}");
                Report("warning", "ui_thread_stall", waitedMs, $"UI thread was unresponsive for {waitedMs} ms.");
            }
        });
    }

    private void Report(string severity, string action, long elapsedMs, string message)
    {
        try
        {
            api()?.ReportClientEvent("performance", severity, currentScreen(), action, elapsedMs, message);
        }
        catch (Exception exception)
        {
            FileLogger.Warning("UI telemetry could not be queued. Action=" + action + "; Reason=" + exception.Message);
        }
    }
}
