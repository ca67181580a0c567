/*
 * Lets one local-data operation run at a time per gate instance, as an awaitable lease. Callers
 * await WaitAsync and must call Release once when done. Each waiter joins a foreground or
 * background FIFO queue, chosen by an async-local scope depth at the time WaitAsync is called.
 * Release hands the lease straight to the next waiter, taking foreground first, without ever
 * marking the lane free in between. Every resumption, granted or cancelled, is posted to the
 * thread pool. A cancelled waiter resumes with OperationCanceledException thrown from GetResult.
 */
using System.Diagnostics;
using System.Runtime.CompilerServices;
using System.Runtime.ExceptionServices;

namespace MelreVo;

/// <summary>Serializes local data operations within one process.</summary>
/// <remarks>
/// Work started inside a background scope waits behind queued foreground work.
/// A queued waiter whose token is cancelled leaves the queue without waiting
/// for the current holder.
/// </remarks>
public sealed class LocalDataExecutionGate
{
    internal enum LocalDataPriority
    {
        Foreground,
        Background
    }

    /// <summary>
    /// The depth is async-local, so a scope marks only the logical flow that entered it and the
    /// work that flow starts afterwards.
    /// </summary>
    private static readonly AsyncLocal<int> BackgroundDepth = new();

    private readonly object sync = new();
    private readonly LinkedList<Waiter> foreground = [];
    private readonly LinkedList<Waiter> background = [];
    /// <summary>
    /// The lease fields are guarded by sync. heldStartedAt, heldOperation and heldPriority exist
    /// for the trace written on Release.
    /// </summary>
    private bool held;
    private long heldStartedAt;
    private string heldOperation = "";
    private LocalDataPriority heldPriority;

    public static bool IsBackgroundScope => BackgroundDepth.Value > 0;

    /// <summary>
    /// Scopes nest. Two nested scopes give depth 2, and the flow counts as background until both
    /// are disposed.
    /// </summary>
    public static IDisposable EnterBackgroundScope()
    {
        BackgroundDepth.Value++;
        return new BackgroundScope();
    }

    public WaitAwaitable WaitAsync(
        CancellationToken cancellationToken,
        [CallerMemberName] string operation = "")
    {
        // Priority is fixed when WaitAsync is called, not when the result is awaited.
        var priority = BackgroundDepth.Value > 0
            ? LocalDataPriority.Background
            : LocalDataPriority.Foreground;
        return new WaitAwaitable(this, priority, cancellationToken, operation);
    }

    /// <summary>
    /// Throws when nothing holds the lane. When a successor exists, held stays true and the lease
    /// moves directly to it, so a new Register cannot take the lane in between.
    /// </summary>
    public void Release()
    {
        Waiter? next = null;
        var startedAt = 0L;
        var operation = "";
        var startedPriority = LocalDataPriority.Foreground;
        int foregroundCount;
        int backgroundCount;
        lock (sync)
        {
            if (!held)
                throw new SemaphoreFullException("The local-data execution lane is not held.");
            startedAt = heldStartedAt;
            operation = heldOperation;
            startedPriority = heldPriority;
            // Background waiters run only when no foreground waiter can be granted.
            next = TakeNext(foreground) ?? TakeNext(background);
            if (next is null)
            {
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

        if (startedAt != 0)
        {
            PerformanceTrace.Write("local-data-work", operation,
                Stopwatch.GetElapsedTime(startedAt).TotalMilliseconds, "ok",
                $"priority={startedPriority};foregroundPending={foregroundCount};backgroundPending={backgroundCount}");
        }

        // The grant is dispatched outside the lock, after the finished lease has been traced.
        next?.Grant();
    }

    /// <summary>
    /// Has three outcomes. A cancelled token fails at once, a free lane grants immediately, and a
    /// busy lane queues the waiter.
    /// </summary>
    private void Register(Waiter waiter, Action continuation)
    {
        waiter.SetContinuation(continuation);
        var granted = false;
        var cancelledNow = false;
        lock (sync)
        {
            // A waiter already cancelled is never queued. Its continuation still runs, so
            // GetResult throws.
            if (waiter.CancellationToken.IsCancellationRequested)
            {
                waiter.CancelWhileQueued();
                cancelledNow = true;
            }
            else if (!held)
            {
                held = true;
                waiter.MarkGranted();
                StartLeaseLocked(waiter);
                granted = true;
            }
            else
            {
                var queue = waiter.Priority == LocalDataPriority.Foreground
                    ? foreground
                    : background;
                // The node is kept so Cancel can unlink the waiter without searching the queue.
                waiter.QueueNode = queue.AddLast(waiter);
                waiter.MarkQueued();
                // If the token is cancelled after the check above, Register runs the callback on
                // this thread. Cancel then re-enters the same Monitor and removes the waiter that
                // was just queued.
                waiter.RegisterCancellation(this);
            }
        }

        if (granted) waiter.Grant();
        else if (cancelledNow) waiter.DispatchContinuation();
    }

    /// <summary>
    /// Returns without effect once the waiter has left the queue, whether by grant in TakeNext or
    /// by an earlier cancel. Both paths take sync, so only one of them wins.
    /// </summary>
    private void Cancel(Waiter waiter)
    {
        var cancelled = false;
        lock (sync)
        {
            if (!waiter.IsQueued || waiter.QueueNode?.List is null) return;
            waiter.QueueNode.List.Remove(waiter.QueueNode);
            waiter.QueueNode = null;
            waiter.CancelWhileQueued();
            cancelled = true;
        }
        if (!cancelled) return;
        PerformanceTrace.Write("local-data-queue", waiter.Operation,
            Stopwatch.GetElapsedTime(waiter.CreatedAt).TotalMilliseconds, "cancelled",
            $"priority={waiter.Priority}");
        waiter.DispatchContinuation();
    }

    /// <summary>
    /// Must be called under sync. It traces how long the waiter waited and whether it had to queue.
    /// </summary>
    private void StartLeaseLocked(Waiter waiter)
    {
        var now = Stopwatch.GetTimestamp();
        heldStartedAt = now;
        heldOperation = waiter.Operation;
        heldPriority = waiter.Priority;
        PerformanceTrace.Write("local-data-queue", waiter.Operation,
            Stopwatch.GetElapsedTime(waiter.CreatedAt, now).TotalMilliseconds,
            waiter.WasQueued ? "queued" : "immediate",
            $"priority={waiter.Priority};foregroundPending={foreground.Count};backgroundPending={background.Count}");
    }

    /// <summary>
    /// Skips entries that are no longer in the Queued state. The compare-exchange lets a waiter be
    /// granted at most once.
    /// </summary>
    private static Waiter? TakeNext(LinkedList<Waiter> queue)
    {
        while (queue.First is LinkedListNode<Waiter> node)
        {
            var waiter = node.Value;
            queue.RemoveFirst();
            waiter.QueueNode = null;
            if (waiter.TryGrantQueued()) return waiter;
        }
        return null;
    }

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

        /// <summary>
        /// Each GetAwaiter builds a new Waiter. Awaiting the same value twice therefore takes two
        /// leases and needs two Release calls.
        /// </summary>
        public Awaiter GetAwaiter() => new(gate, priority, cancellationToken, operation);

        /// <summary>
        /// Every grant already resumes on the thread pool, so the flag changes nothing and the same
        /// wait is returned.
        /// </summary>
        public WaitAwaitable ConfigureAwait(bool continueOnCapturedContext) => this;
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
        /// Even an uncontended wait goes through Register and resumes on the thread pool.
        /// </summary>
        public bool IsCompleted => false;
        public void OnCompleted(Action continuation) => UnsafeOnCompleted(continuation);
        public void UnsafeOnCompleted(Action continuation)
        {
            ArgumentNullException.ThrowIfNull(continuation);
            gate.Register(waiter, continuation);
        }

        /// <summary>
        /// Throws only for a cancelled waiter. A normal return means the caller now holds the lane.
        /// </summary>
        public void GetResult() => waiter.Error?.Throw();
    }

    /// <summary>
    /// State moves New to Granted on an immediate grant, New to Queued to Granted after waiting,
    /// and New or Queued to Cancelled.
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

        public Waiter(LocalDataPriority priority, CancellationToken token, string operation)
        {
            Priority = priority;
            CancellationToken = token;
            Operation = PerformanceTrace.SafeOperation(operation);
            CreatedAt = Stopwatch.GetTimestamp();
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
            if (Interlocked.CompareExchange(ref state, Granted, Queued) != Queued)
                return false;
            // After a grant, a late cancellation has nothing to remove.
            _ = cancellationRegistration.Unregister();
            return true;
        }

        public void RegisterCancellation(LocalDataExecutionGate gate)
        {
            // Tokens that cannot be cancelled get no registration, so the later Dispose calls act
            // on a default registration.
            if (!CancellationToken.CanBeCanceled) return;
            cancellationRegistration = CancellationToken.Register(
                static state =>
                {
                    var value = (CancellationState)state!;
                    value.Gate.Cancel(value.Waiter);
                },
                new CancellationState(gate, this));
        }

        /// <summary>
        /// Serves both the already-cancelled path in Register and removal from the queue in Cancel.
        /// </summary>
        public void CancelWhileQueued()
        {
            Volatile.Write(ref state, Cancelled);
            Error = ExceptionDispatchInfo.Capture(
                new OperationCanceledException(CancellationToken));
            cancellationRegistration.Dispose();
        }

        public void Grant()
        {
            cancellationRegistration.Dispose();
            DispatchContinuation();
        }

        public void DispatchContinuation()
        {
            var action = continuation
                ?? throw new InvalidOperationException("The local-data continuation was not registered.");
            // With preferLocal false the item goes to the global pool queue, so the continuation
            // never runs inline on the releasing or cancelling thread.
            _ = ThreadPool.QueueUserWorkItem(static action => action(), action, false);
        }
    }

    private sealed record CancellationState(LocalDataExecutionGate Gate, Waiter Waiter);

    private sealed class BackgroundScope : IDisposable
    {
        private int disposed;
        public void Dispose()
        {
            // A second Dispose is ignored, so a scope lowers the depth only once.
            if (Interlocked.Exchange(ref disposed, 1) != 0) return;
            // Clamping keeps the depth from going below zero.
            BackgroundDepth.Value = Math.Max(0, BackgroundDepth.Value - 1);
        }
    }
}
