/*
 * Serializes work on local data through a single lease: callers await WaitAsync, and must call
 * Release once after each await that returns without throwing. Each await registers a Waiter. The
 * Waiter is granted at once if the lease is free; otherwise it is queued in the foreground or
 * background list, chosen by whether the caller is inside an EnterBackgroundScope. Release hands
 * the lease straight to the next live foreground waiter, then to a background waiter, or else
 * marks it free. Continuations run on the thread pool outside the lock, and each grant,
 * cancellation and finished lease is reported to PerformanceTrace.
 */
using System.Runtime.CompilerServices;
using System.Runtime.ExceptionServices;

namespace MelreVo;

public sealed class LocalDataExecutionGate
{
    /// <summary>
    /// Any queued foreground waiter is served before every background waiter, whatever order they
    /// arrived in.
    /// </summary>
    internal enum LocalDataPriority
    {
        Foreground = 0,
        Background = 1
    }

    /// <summary>
    /// A nesting count per async flow; each EnterBackgroundScope adds one, and a value above zero
    /// makes WaitAsync pick Background.
    /// </summary>
    private static readonly AsyncLocal<int> BackgroundDepth = new();
    private readonly object sync = new();
    private readonly LinkedList<Waiter> foreground = new();
    private readonly LinkedList<Waiter> background = new();
    /// <summary>
    /// These four fields describe the current lease and are touched only under sync; heldStartedAt
    /// is the Stopwatch timestamp of the grant, which Release uses to time the lease.
    /// </summary>
    private bool held;
    private long heldStartedAt;
    private string heldOperation = "";
    private LocalDataPriority heldPriority;

    /// <summary>
    /// Each GetAwaiter call builds a fresh Awaiter and Waiter, so awaiting the same value twice
    /// makes two separate requests.
    /// </summary>
    public readonly struct WaitAwaitable
    {
        private readonly LocalDataExecutionGate gate;
        private readonly LocalDataPriority priority;
        private readonly CancellationToken cancellationToken;
        private readonly string operation;

        internal WaitAwaitable(
            LocalDataExecutionGate gate,
            LocalDataPriority priority,
            CancellationToken cancellationToken,
            string operation)
        {
            this.gate = gate;
            this.priority = priority;
            this.cancellationToken = cancellationToken;
            this.operation = operation;
        }

        public Awaiter GetAwaiter() =>
            new(gate, priority, cancellationToken, operation);
    }

    public sealed class Awaiter : ICriticalNotifyCompletion
    {
        private readonly LocalDataExecutionGate gate;
        private readonly Waiter waiter;

        internal Awaiter(
            LocalDataExecutionGate gate,
            LocalDataPriority priority,
            CancellationToken cancellationToken,
            string operation)
        {
            this.gate = gate;
            waiter = new Waiter(priority, cancellationToken, operation);
        }

        /// <summary>
        /// Always false, so an await always goes through UnsafeOnCompleted and Register, even when
        /// the lease is free; the continuation then resumes on the thread pool.
        /// </summary>
        public bool IsCompleted => false;

        public void OnCompleted(Action continuation) =>
            UnsafeOnCompleted(continuation);

        public void UnsafeOnCompleted(Action continuation)
        {
            ArgumentNullException.ThrowIfNull(continuation);
            gate.Register(waiter, continuation);
        }

        /// <summary>
        /// Throws the captured OperationCanceledException for a cancelled wait, which holds no
        /// lease; a normal return means the caller holds the lease and owes one Release.
        /// </summary>
        public void GetResult() => waiter.Error?.Throw();
    }

    public static bool IsBackgroundScope => BackgroundDepth.Value > 0;

    /// <summary>
    /// The method is not async, so the increment stays visible to the caller's flow after it
    /// returns; disposing the returned scope undoes it.
    /// </summary>
    public static IDisposable EnterBackgroundScope()
    {
        BackgroundDepth.Value += 1;
        return new BackgroundScope();
    }

    public WaitAwaitable WaitAsync(
        CancellationToken cancellationToken,
        [CallerMemberName] string operation = "")
    {
        // The priority is fixed when WaitAsync is called, not when the result is awaited.
        var priority = BackgroundDepth.Value > 0
            ? LocalDataPriority.Background
            : LocalDataPriority.Foreground;
        return new WaitAwaitable(this, priority, cancellationToken, operation);
    }

    public void Release()
    {
        Waiter? next = null;
        long completedStartedAt;
        string completedOperation;
        LocalDataPriority completedPriority;
        int foregroundCount;
        int backgroundCount;

        lock (sync)
        {
            if (!held)
                throw new SemaphoreFullException("The local-data execution lane is not held.");

            completedStartedAt = heldStartedAt;
            completedOperation = heldOperation;
            completedPriority = heldPriority;

            // Example: while A holds the lease, F1 (foreground), B1 (background) and F2
            // (foreground) queue in that order; successive Releases grant F1, F2, then B1. During
            // a handoff, held stays true.
            next = TakeNext(foreground) ?? TakeNext(background);
            if (next is null)
            {
                // heldPriority is left as is, since it is only read while a lease is held.
                held = false;
                heldStartedAt = 0;
                heldOperation = "";
            }
            else
            {
                StartLeaseLocked(next);
            }

            foregroundCount = foreground.Count;
            backgroundCount = background.Count;
        }

        if (completedStartedAt != 0)
        {
            PerformanceTrace.Write(
                "local-data-work",
                completedOperation,
                System.Diagnostics.Stopwatch.GetElapsedTime(completedStartedAt).TotalMilliseconds,
                "ok",
                $"priority={completedPriority};foregroundPending={foregroundCount};backgroundPending={backgroundCount}");
        }
        // The next holder's continuation is queued after the lock is left.
        next?.Grant();
    }

    private void Register(Waiter waiter, Action continuation)
    {
        // The continuation is stored before locking so that every path, including the cancellation
        // callback, can dispatch it.
        waiter.SetContinuation(continuation);
        var grantedWithoutQueue = false;
        var cancelledBeforeQueue = false;

        lock (sync)
        {
            // An already cancelled token never reaches a queue; the continuation is dispatched
            // below, and GetResult throws.
            if (waiter.CancellationToken.IsCancellationRequested)
            {
                waiter.CancelWhileQueued();
                cancelledBeforeQueue = true;
            }
            else if (!held)
            {
                held = true;
                waiter.MarkGranted();
                StartLeaseLocked(waiter);
                grantedWithoutQueue = true;
            }
            else
            {
                var queue = waiter.Priority == LocalDataPriority.Foreground
                    ? foreground
                    : background;
                // The node is kept so that Cancel can unlink this waiter directly from whichever
                // list holds it.
                waiter.QueueNode = queue.AddLast(waiter);
                waiter.MarkQueued();
                // This registers inside the lock after MarkQueued, so a cancellation callback
                // finds the waiter marked queued.
                waiter.RegisterCancellation(this);
            }
        }

        if (grantedWithoutQueue)
        {
            waiter.Grant();
            return;
        }

        if (cancelledBeforeQueue)
            waiter.DispatchContinuation();
    }

    private void Cancel(Waiter waiter)
    {
        bool cancelled;
        lock (sync)
        {
            // Returns early if TakeNext has already granted the waiter, so a late cancellation
            // cannot take away a granted lease.
            if (!waiter.IsQueued || waiter.QueueNode?.List is null)
                return;

            waiter.QueueNode.List.Remove(waiter.QueueNode);
            waiter.QueueNode = null;
            waiter.CancelWhileQueued();
            cancelled = true;
        }

        if (cancelled)
        {
            var elapsed = System.Diagnostics.Stopwatch.GetElapsedTime(waiter.CreatedAt).TotalMilliseconds;
            PerformanceTrace.Write(
                "local-data-queue",
                waiter.Operation,
                elapsed,
                "cancelled",
                $"priority={waiter.Priority}");
            // The continuation resumes the awaiting code, where GetResult throws the cancellation.
            waiter.DispatchContinuation();
        }
    }

    /// <summary>
    /// This must be called under sync; callers set held themselves.
    /// </summary>
    private void StartLeaseLocked(Waiter waiter)
    {
        var grantedAt = System.Diagnostics.Stopwatch.GetTimestamp();
        heldStartedAt = grantedAt;
        heldOperation = waiter.Operation;
        heldPriority = waiter.Priority;

        // The recorded time runs from the Waiter's creation to this grant, tagged "queued" or
        // "immediate".
        PerformanceTrace.Write(
            "local-data-queue",
            waiter.Operation,
            System.Diagnostics.Stopwatch.GetElapsedTime(waiter.CreatedAt, grantedAt).TotalMilliseconds,
            waiter.WasQueued ? "queued" : "immediate",
            $"priority={waiter.Priority};foregroundPending={foreground.Count};backgroundPending={background.Count}");
    }

    /// <summary>
    /// Pops waiters from the front until one moves from Queued to Granted, discarding any others.
    /// It runs under sync from Release, the same lock that Cancel takes.
    /// </summary>
    private static Waiter? TakeNext(LinkedList<Waiter> queue)
    {
        while (queue.First is { } node)
        {
            queue.RemoveFirst();
            var waiter = node.Value;
            waiter.QueueNode = null;
            if (waiter.TryGrantQueued())
                return waiter;
        }

        return null;
    }

    /// <summary>
    /// State goes from New to Queued and then to Granted or Cancelled, or directly from New to
    /// Granted or Cancelled when no queueing happens.
    /// </summary>
    private sealed class Waiter
    {
        private const int New = 0;
        private const int Queued = 1;
        private const int Granted = 2;
        private const int Cancelled = 3;

        private Action? continuation;
        private CancellationTokenRegistration cancellationRegistration;
        private int state;

        public Waiter(
            LocalDataPriority priority,
            CancellationToken cancellationToken,
            string operation)
        {
            Priority = priority;
            CancellationToken = cancellationToken;
            Operation = PerformanceTrace.SafeOperation(operation);
            CreatedAt = System.Diagnostics.Stopwatch.GetTimestamp();
        }

        public LocalDataPriority Priority { get; }
        public CancellationToken CancellationToken { get; }
        public string Operation { get; }
        public long CreatedAt { get; }
        public bool WasQueued { get; private set; }
        public LinkedListNode<Waiter>? QueueNode { get; set; }
        public ExceptionDispatchInfo? Error { get; private set; }

        public bool IsQueued => Volatile.Read(ref state) == Queued;
        public bool IsCancelled => Volatile.Read(ref state) == Cancelled;

        public void SetContinuation(Action value) => continuation = value;

        public void MarkQueued()
        {
            WasQueued = true;
            Volatile.Write(ref state, Queued);
        }

        public void MarkGranted() => Volatile.Write(ref state, Granted);

        public bool TryGrantQueued()
        {
            // The swap succeeds only from Queued, so a waiter already marked Cancelled is skipped
            // rather than granted.
            if (Interlocked.CompareExchange(ref state, Granted, Queued) != Queued)
                return false;

            cancellationRegistration.Unregister();
            return true;
        }

        public void RegisterCancellation(LocalDataExecutionGate gate)
        {
            // A token that can never cancel gets no registration; the default registration left in
            // the field is still disposed later.
            if (!CancellationToken.CanBeCanceled)
                return;

            cancellationRegistration = CancellationToken.Register(
                static state =>
                {
                    var cancellation = (CancellationState)state!;
                    cancellation.Gate.Cancel(cancellation.Waiter);
                },
                new CancellationState(gate, this));
        }

        /// <summary>
        /// This is used both before queueing and from Cancel after the node has been unlinked.
        /// </summary>
        public void CancelWhileQueued()
        {
            Volatile.Write(ref state, Cancelled);
            Error = ExceptionDispatchInfo.Capture(new OperationCanceledException(CancellationToken));
            cancellationRegistration.Dispose();
        }

        /// <summary>
        /// Disposing the registration first keeps the token's callback from acting on a waiter that
        /// now holds the lease.
        /// </summary>
        public void Grant()
        {
            cancellationRegistration.Dispose();
            DispatchContinuation();
        }

        public void DispatchContinuation()
        {
            var value = continuation ?? throw new InvalidOperationException(
                "The local-data continuation was not registered.");
            // With preferLocal false, the item goes to the pool's global queue, so continuations
            // never run inline on the thread that granted or cancelled.
            ThreadPool.QueueUserWorkItem(static action => action(), value, preferLocal: false);
        }
    }

    private sealed record CancellationState(
        LocalDataExecutionGate Gate,
        Waiter Waiter);

    private sealed class BackgroundScope : IDisposable
    {
        private int disposed;

        public void Dispose()
        {
            // A second Dispose does nothing, so the depth drops only once per scope.
            if (Interlocked.Exchange(ref disposed, 1) != 0)
                return;

            // The depth is clamped at zero, so it never goes negative.
            BackgroundDepth.Value = Math.Max(0, BackgroundDepth.Value - 1);
        }
    }
}
