using System.Threading;

namespace MelreVo;

/// <summary>
/// Invalidates customer/vehicle query responses after the operator selects a
/// new customer context.
/// </summary>
public sealed class CustomerVehicleContextGuard
{
    private long generation;

    /// <summary>Advances the generation and returns it for <see cref="IsCurrent"/>.</summary>
    public long BeginTransition() => Interlocked.Increment(ref generation);

    /// <summary>
    /// Take this before starting a query and pass it to IsCurrent when the reply arrives; any
    /// BeginTransition in between makes it stale.
    /// </summary>
    public long Capture() => Interlocked.Read(ref generation);

    public bool IsCurrent(long capturedGeneration)
        => capturedGeneration == Interlocked.Read(ref generation);
}
