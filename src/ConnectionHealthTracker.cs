/*
 * Tracks a native connection's health from timestamped success and failure reports, moving between
 * Online, Degraded and Offline and deciding when the next probe may run. Every public member takes
 * the same lock, and each mutating method returns a snapshot built inside that lock, so callers on
 * different threads see consistent counters. Failures within two seconds of the last counted one
 * are ignored. Offline needs three counted failures spanning at least twelve seconds. After
 * trouble, restoration is reported only on the second consecutive success.
 */
namespace MelreVo;

public sealed class ConnectionHealthTracker
{
    /// <summary>
    /// Failure reports closer than this to the last counted failure are not counted again, so one
    /// outage seen by several callers raises the count once.
    /// </summary>
    private static readonly TimeSpan FailureCoalescingWindow = TimeSpan.FromSeconds(2);
    /// <summary>
    /// Offline is reached only after failures have lasted this long from the first counted one;
    /// three failures at 0s, 3s and 6s leave the state Degraded.
    /// </summary>
    private static readonly TimeSpan MinimumOfflineObservationWindow = TimeSpan.FromSeconds(12);
    /// <summary>
    /// Probe delay indexed by counted failures minus one, with the last entry reused from the
    /// fourth failure on.
    /// </summary>
    private static readonly TimeSpan[] RetrySchedule =
    {
        TimeSpan.FromSeconds(5),
        TimeSpan.FromSeconds(15),
        TimeSpan.FromSeconds(30),
        TimeSpan.FromSeconds(60)
    };

    private readonly object stateGate = new();
    private readonly Random jitter = new();
    private NativeConnectionState state;
    private int consecutiveFailures;
    private int consecutiveSuccesses;
    /// <summary>
    /// Set when a success follows trouble but is not yet the second in a row, so the next success
    /// still reports restored.
    /// </summary>
    private bool restorationPending;
    private DateTimeOffset firstFailureUtc = DateTimeOffset.MinValue;
    private DateTimeOffset lastCountedFailureUtc = DateTimeOffset.MinValue;
    private DateTimeOffset nextProbeUtc = DateTimeOffset.MinValue;

    public NativeConnectionState State
    {
        get
        {
            lock (stateGate)
                return state;
        }
    }

    public bool CanProbe(DateTimeOffset now)
    {
        lock (stateGate)
            return now >= nextProbeUtc;
    }

    public ConnectionHealthSnapshot RecordFailure(DateTimeOffset now)
    {
        lock (stateGate)
        {
            // The now >= check means a timestamp earlier than the last counted failure is not
            // coalesced and does count.
            if (lastCountedFailureUtc != DateTimeOffset.MinValue &&
                now >= lastCountedFailureUtc &&
                now - lastCountedFailureUtc < FailureCoalescingWindow)
            {
                return Snapshot(false);
            }

            // A new run of failures, or a timestamp earlier than the run's start, restarts the
            // observation window.
            if (consecutiveFailures == 0 ||
                firstFailureUtc == DateTimeOffset.MinValue ||
                now < firstFailureUtc)
            {
                firstFailureUtc = now;
            }

            lastCountedFailureUtc = now;
            consecutiveFailures++;
            consecutiveSuccesses = 0;
            // Example: counted failures at 0s, 5s and 13s give Online, then Degraded, then
            // Offline, because 13s - 0s is at least 12s.
            state = consecutiveFailures >= 3 &&
                    now - firstFailureUtc >= MinimumOfflineObservationWindow
                ? NativeConnectionState.Offline
                : consecutiveFailures >= 2
                    ? NativeConnectionState.Degraded
                    : NativeConnectionState.Online;
            var index = Math.Min(consecutiveFailures - 1, RetrySchedule.Length - 1);
            // Scales the delay to between 85% and 115%; for the second failure, 15s becomes 12.75s
            // to 17.25s.
            var multiplier = 0.85 + jitter.NextDouble() * 0.30;
            nextProbeUtc = now + TimeSpan.FromMilliseconds(RetrySchedule[index].TotalMilliseconds * multiplier);
            return Snapshot(false);
        }
    }

    public ConnectionHealthSnapshot RecordSuccess(DateTimeOffset now)
    {
        lock (stateGate)
        {
            // Captured before the counters are cleared below, because the clearing erases the
            // evidence of earlier trouble.
            var wasDegraded = restorationPending || state != NativeConnectionState.Online || consecutiveFailures > 0;
            consecutiveFailures = 0;
            firstFailureUtc = DateTimeOffset.MinValue;
            lastCountedFailureUtc = DateTimeOffset.MinValue;
            consecutiveSuccesses++;
            // A success drops any backoff, so the next probe may run at once.
            nextProbeUtc = DateTimeOffset.MinValue;

            // The first success after Offline only lifts the state to Degraded; the count is 1
            // here because every failure resets it to zero.
            if (state == NativeConnectionState.Offline && consecutiveSuccesses < 2)
            {
                state = NativeConnectionState.Degraded;
                return Snapshot(false);
            }

            state = NativeConnectionState.Online;
            // Trace: after a failure, the first success gives Online with restored false and
            // pending true; the second gives restored true and clears pending; a third has nothing
            // to report.
            var restored = wasDegraded && consecutiveSuccesses >= 2;
            restorationPending = wasDegraded && !restored;
            return Snapshot(restored);
        }
    }

    public ConnectionHealthSnapshot ForceOffline(DateTimeOffset now, bool allowImmediateProbe = false)
    {
        lock (stateGate)
        {
            // The counters are pushed to meet both Offline thresholds, so a later counted
            // RecordFailure keeps the state Offline instead of falling back to Degraded.
            consecutiveFailures = Math.Max(3, consecutiveFailures);
            consecutiveSuccesses = 0;
            firstFailureUtc = now - MinimumOfflineObservationWindow;
            lastCountedFailureUtc = now;
            state = NativeConnectionState.Offline;
            // Without an immediate probe, the wait is the longest schedule entry, 60 seconds, with
            // no jitter.
            nextProbeUtc = allowImmediateProbe ? DateTimeOffset.MinValue : now + RetrySchedule[^1];
            return Snapshot(false);
        }
    }

    /// <summary>
    /// Clears every counter and any pending restoration without reporting a restoration.
    /// </summary>
    public ConnectionHealthSnapshot ResetOnline()
    {
        lock (stateGate)
        {
            state = NativeConnectionState.Online;
            restorationPending = false;
            consecutiveFailures = 0;
            consecutiveSuccesses = 0;
            firstFailureUtc = DateTimeOffset.MinValue;
            lastCountedFailureUtc = DateTimeOffset.MinValue;
            nextProbeUtc = DateTimeOffset.MinValue;
            return Snapshot(false);
        }
    }

    /// <summary>
    /// Unjittered delay for a failure count; zero or negative counts clamp to the first entry, so 0
    /// gives 5s and 7 gives 60s.
    /// </summary>
    public static TimeSpan BackoffWithoutJitter(int consecutiveFailureCount)
    {
        return RetrySchedule[Math.Clamp(consecutiveFailureCount - 1, 0, RetrySchedule.Length - 1)];
    }

    private ConnectionHealthSnapshot Snapshot(bool restored)
    {
        return new ConnectionHealthSnapshot(
            state,
            consecutiveFailures,
            consecutiveSuccesses,
            nextProbeUtc,
            restored);
    }
}
