using System.Collections.Generic;

namespace MelreVo;

/// <summary>
/// Keeps a bounded queue of recent foreground key events. A key must be the
/// next pending foreground key event to be consumed; short expiry prevents
/// stale typing from composing a VIN later.
/// </summary>
public sealed class BarcodeScannerForegroundKeyGate
{
    public const int MaximumPendingKeys = 4096;
    public const long CorrelationWindowMilliseconds = 500;

    private readonly Queue<ForegroundKey> pending = new();

    public int PendingCount => pending.Count;

    /// <summary>
    /// Background or zero keys are ignored. Stale entries are dropped first, then the oldest are
    /// evicted to keep at most 4096 pending.
    /// </summary>
    public void Record(ushort virtualKey, long occurredAtMilliseconds, bool isForeground)
    {
        if (!isForeground || virtualKey == 0)
        {
            return;
        }

        RemoveStale(occurredAtMilliseconds);
        while (pending.Count >= MaximumPendingKeys)
        {
            pending.Dequeue();
        }
        pending.Enqueue(new ForegroundKey(NormalizeVirtualKey(virtualKey), occurredAtMilliseconds));
    }

    /// <summary>
    /// Only the oldest pending key may match, so scanner keys must arrive in the same order as
    /// foreground input; a mismatch leaves the queue unchanged.
    /// </summary>
    public bool TryConsume(ushort virtualKey, long occurredAtMilliseconds)
    {
        RemoveStale(occurredAtMilliseconds);
        if (pending.Count == 0 || pending.Peek().VirtualKey != NormalizeVirtualKey(virtualKey))
        {
            return false;
        }

        pending.Dequeue();
        return true;
    }

    public void Reset() => pending.Clear();

    private void RemoveStale(long occurredAtMilliseconds)
    {
        while (pending.Count > 0)
        {
            var age = occurredAtMilliseconds - pending.Peek().OccurredAtMilliseconds;
            // Entries stamped after the given time (negative age) are treated as stale too, so
            // clock or ordering skew drops them. At 500 ms, a key recorded at 1000 survives until
            // 1500 and is removed at 1501.
            if (age >= 0 && age <= CorrelationWindowMilliseconds)
            {
                break;
            }
            pending.Dequeue();
        }
    }

    private readonly record struct ForegroundKey(ushort VirtualKey, long OccurredAtMilliseconds);

    /// <summary>
    /// Left and right modifier codes collapse to the generic one so either side of a modifier
    /// matches the other.
    /// </summary>
    private static ushort NormalizeVirtualKey(ushort virtualKey) => virtualKey switch
    {
        0xA0 or 0xA1 => 0x10, // VK_LSHIFT / VK_RSHIFT -> VK_SHIFT
        0xA2 or 0xA3 => 0x11, // VK_LCONTROL / VK_RCONTROL -> VK_CONTROL
        0xA4 or 0xA5 => 0x12, // VK_LMENU / VK_RMENU -> VK_MENU
        _ => virtualKey,
    };
}
