using System.Diagnostics;
using System.Globalization;

namespace MelreVo;

/// <summary>
/// Timing trace of UI actions, layout passes and local data work, written one line per event to
/// the daily "performance" file beside the support log, so the support bundle carries it too.
/// </summary>
public static class PerformanceTrace
{
    private const int MaximumOperationLength = 80;

    /// <summary>
    /// One tab-separated line: time, category, operation, elapsed milliseconds, outcome and details,
    /// e.g. "ui-action  card:services  12.4  ok  screen=start".
    /// </summary>
    public static void Write(string category, string operation, double elapsedMs, string outcome, string details)
    {
        FileLogger.Append("performance", string.Join('\t',
            DateTimeOffset.Now.ToString("yyyy-MM-dd'T'HH:mm:ss.fffzzz", CultureInfo.InvariantCulture),
            SafeOperation(category),
            SafeOperation(operation),
            Math.Max(0d, elapsedMs).ToString("0.0", CultureInfo.InvariantCulture),
            SafeOperation(outcome),
            (details ?? "").Replace('\t', ' ').Replace('\r', ' ').Replace('\n', ' ')));
    }

    /// <summary>
    /// Starts a timing that writes an "ok" line when disposed, so a "using" block traces its own
    /// duration.
    /// </summary>
    public static Measurement Measure(string category, string operation, string details) =>
        new(category, operation, details, Stopwatch.GetTimestamp());

    /// <summary>
    /// Keeps letters, digits and "-_:.@/" and cuts the name to 80 characters, so an operation name
    /// stays one trace field; a blank name reads "unknown".
    /// </summary>
    public static string SafeOperation(string operation)
    {
        var safe = new string((operation ?? "").Trim()
            .Select(character => char.IsLetterOrDigit(character) || character is '-' or '_' or ':' or '.' or '@' or '/' ? character : '_')
            .Take(MaximumOperationLength)
            .ToArray());
        return safe.Length == 0 ? "unknown" : safe;
    }

    public readonly struct Measurement(string category, string operation, string details, long startedAt) : IDisposable
    {
        public void Dispose() =>
            Write(category, operation, Stopwatch.GetElapsedTime(startedAt).TotalMilliseconds, "ok", details);
    }
}
