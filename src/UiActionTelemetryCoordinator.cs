/*
 * Wraps user-initiated UI actions with timing and telemetry. Track and TrackAsync record user
 * activity, capture the current screen and time the work, then write a trace line and either check
 * for slowness or report the exception and rethrow it. The API client, screen name and activity
 * callback are delegates invoked on each call, so every report uses the client and screen current
 * at that moment. Actions of 1200 ms or more become warning events, and actions of 3500 ms or more
 * become critical ones.
 */
using System;
using System.Diagnostics;
using System.Threading.Tasks;

namespace MelreVo;

/// <summary>
/// Product-wide foreground instrumentation for user-initiated actions.
/// It is deliberately thin: callers keep their own domain logic, while this
/// type guarantees consistent timing, exception, and performance events.
/// </summary>
public sealed class UiActionTelemetryCoordinator
{
    /// <summary>
    /// Shared by ReportIfSlow and ReportUserWaitIfNotable.
    /// </summary>
    private const int SlowUiThresholdMs = 1200;

    private readonly Func<ITechApiClient> api;
    private readonly Func<string> currentScreen;
    private readonly Action recordUserActivity;

    public UiActionTelemetryCoordinator(
        Func<ITechApiClient> api,
        Func<string> currentScreen,
        Action recordUserActivity)
    {
        this.api = api;
        this.currentScreen = currentScreen;
        this.recordUserActivity = recordUserActivity;
    }

    public void Track(string action, Action work)
    {
        // Activity is recorded and the screen captured before the work runs, so a screen change
        // made by the work does not alter the screen that is reported.
        recordUserActivity();
        var screen = currentScreen();
        var stopwatch = Stopwatch.StartNew();
        try
        {
            work();
            stopwatch.Stop();
            PerformanceTrace.Write("ui-action", action, stopwatch.Elapsed.TotalMilliseconds, "ok", $"screen={screen}");
            // The four card actions in ShouldSuppressAggregateSlow still get a trace line but
            // never a slow-action event.
            if (!ShouldSuppressAggregateSlow(action))
            {
                // ReportIfSlow writes a second, ui-phase trace line for the same action, after the
                // ui-action line above.
                ReportIfSlow(screen, action, stopwatch.ElapsedMilliseconds);
            }
        }
        catch (Exception exception)
        {
            stopwatch.Stop();
            PerformanceTrace.Write(
                "ui-action",
                action,
                stopwatch.Elapsed.TotalMilliseconds,
                "error",
                $"screen={screen};exception={exception.GetType().Name}");
            ReportException(screen, action, stopwatch.ElapsedMilliseconds, exception);
            // The bare throw keeps the original stack, so callers still see the failure after it
            // has been reported.
            throw;
        }
    }

    public async Task TrackAsync(string action, Func<Task> work)
    {
        recordUserActivity();
        var screen = currentScreen();
        var stopwatch = Stopwatch.StartNew();
        try
        {
            // The timing covers the whole awaited work, including its asynchronous part.
            await work();
            stopwatch.Stop();
            PerformanceTrace.Write("ui-action", action, stopwatch.Elapsed.TotalMilliseconds, "ok", $"screen={screen}");
            if (!ShouldSuppressAggregateSlow(action))
            {
                ReportIfSlow(screen, action, stopwatch.ElapsedMilliseconds);
            }
        }
        catch (Exception exception)
        {
            stopwatch.Stop();
            PerformanceTrace.Write(
                "ui-action",
                action,
                stopwatch.Elapsed.TotalMilliseconds,
                "error",
                $"screen={screen};exception={exception.GetType().Name}");
            ReportException(screen, action, stopwatch.ElapsedMilliseconds, exception);
            throw;
        }
    }

    public void ReportIfSlow(string screen, string action, long elapsedMs)
    {
        PerformanceTrace.Write("ui-phase", action, elapsedMs, "ok", $"screen={screen}");
        // Only the trace is written below the threshold; for example, 2000 ms sends a warning and
        // 4000 ms sends a critical event.
        if (elapsedMs < SlowUiThresholdMs)
        {
            return;
        }

        api().ReportClientEvent(
            "performance",
            elapsedMs >= 3500 ? "critical" : "warning",
            screen,
            action,
            elapsedMs,
            $"UI action {action} on {screen} took {elapsedMs} ms.",
            null);
    }

    /// <summary>
    /// Long waits for a user decision go only to the file log, and no client event is sent.
    /// </summary>
    public void ReportUserWaitIfNotable(string action, long elapsedMs)
    {
        if (elapsedMs < SlowUiThresholdMs)
        {
            return;
        }

        FileLogger.Info(
            $"User decision wait excluded from telemetry latency. " +
            $"Screen={currentScreen()}; Action={action}; WaitMs={elapsedMs}");
    }

    public static string CardAction(object? parameter)
    {
        // Falls back to plain "card" when the parameter is not an ActionCard or its Id is blank;
        // an Id of oil-type gives card:oil-type, which the slow-report suppression matches.
        return parameter is ActionCard card && !string.IsNullOrWhiteSpace(card.Id)
            ? $"card:{card.Id}"
            : "card";
    }

    public static string PaymentPadAction(object? parameter)
    {
        return parameter is string key && !string.IsNullOrWhiteSpace(key)
            ? $"payment-pad:{key}"
            : "payment-pad";
    }

    /// <summary>
    /// A null or blank prefix returns the child action unchanged; the prefix checkout with child
    /// pay gives checkout:pay.
    /// </summary>
    public static string ChildAction(string? telemetryPrefix, string childAction) =>
        string.IsNullOrWhiteSpace(telemetryPrefix)
            ? childAction
            : $"{telemetryPrefix}:{childAction}";

    private static bool ShouldSuppressAggregateSlow(string action) =>
        action is "card:oil-type" or
        "card:oil-product" or
        "card:filter-product" or
        "card:service-product";

    private void ReportException(string screen, string action, long elapsedMs, Exception exception)
    {
        // The duration is raised to at least 1 ms, so an instant failure still carries a positive
        // duration.
        api().ReportClientEvent(
            "exception",
            "critical",
            screen,
            action,
            Math.Max(1, elapsedMs),
            $"UI action {action} on {screen} failed: {exception.Message}",
            exception);
    }
}
