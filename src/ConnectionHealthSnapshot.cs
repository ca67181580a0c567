/*
 * Immutable value snapshot of connection state, failure and success streaks, and next probe time.
 */
using System.Collections.Concurrent;

namespace MelreVo;

public readonly record struct ConnectionHealthSnapshot(
    NativeConnectionState State,
    int ConsecutiveFailures,
    int ConsecutiveSuccesses,
    DateTimeOffset NextProbeUtc,
    bool StableOnlineRestored);
