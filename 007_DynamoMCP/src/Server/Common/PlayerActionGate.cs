using System;
using System.Diagnostics;
using System.Threading;
using System.Threading.Tasks;

namespace Dynamo.MCP.Server.Common;

/// <summary>
/// Serializes the calls that reach into ViewModels held by the Dynamo Player,
/// and bounds how long each of them may hold the gate.
///
/// ViewModels are owned by the Dynamo UI thread and are not thread-safe, so
/// concurrent calls must not reach one at the same time. Only one call holds
/// the gate at a time; the others wait for it, up to their start timeout.
/// </summary>
/// <remarks>
/// The wait itself is a single <see cref="SemaphoreSlim.WaitAsync(TimeSpan)"/>, so no
/// thread is blocked while queued; a caller whose wait times out never held
/// the gate.
///
/// The underlying call cannot be cancelled. The gate is released when that call
/// finishes, when the caller stops waiting for it after its timeout, or — for a
/// call started through <see cref="RunAction{T}"/> — when the action has already
/// produced its own result, has been replaced in the shared slot and Dynamo has
/// stayed idle for <see cref="LostActionGrace"/>.
/// </remarks>
internal sealed class PlayerActionGate
{
    /// <summary>
    /// How long Dynamo must stay idle, with a finished action no longer in the
    /// slot, before that call is treated as lost. Roughly ten polls.
    /// </summary>
    internal static readonly TimeSpan LostActionGrace = TimeSpan.FromSeconds(1);

    /// <summary>
    /// With LostActionGrace at one second, this interval allows about ten polls before a call is
    /// treated as lost.
    /// </summary>
    private static readonly TimeSpan pollInterval = TimeSpan.FromMilliseconds(100);

    /// <summary>
    /// The maximum count is 1, so releasing twice would throw. Every release goes through Hold,
    /// which allows only one.
    /// </summary>
    private readonly SemaphoreSlim gate = new(1, 1);
    private readonly Func<bool> isDynamoIdle;
    private readonly Func<object?> slotContent;

    /// <param name="isDynamoIdle">Whether the Dynamo UI thread is idle. Read on every poll while a call holds the slot.</param>
    /// <param name="slotContent">Identifies the occupant of the shared action slot. Read on every poll while a call holds the gate.</param>
    internal PlayerActionGate(Func<bool> isDynamoIdle, Func<object?> slotContent)
    {
        this.isDynamoIdle = isDynamoIdle;
        this.slotContent = slotContent;
    }

    /// <summary>
    /// Starts a call once the gate is free, releases the gate when that call
    /// finishes, and abandons the wait (releasing the gate) after <paramref name="timeout"/>.
    /// </summary>
    internal Task<T> Run<T>(Func<Task<T>> start, TimeSpan timeout)
        => Enter(timeout, (hold, sinceEntry) =>
        {
            var call = hold.Start(start);
            // This is registered before waiting, so the gate still returns when the call ends
            // after its caller has given up.
            hold.ReleaseWhenDone(call);
            // Time spent queued counts against the same timeout. With 30 seconds and 12 spent
            // waiting, the call gets 18.
            return WaitForCallAsync(call, Remaining(timeout, sinceEntry), timeout, hold);
        });

    /// <summary>
    /// Starts a call that runs <paramref name="action"/> through the player.
    /// The action is skipped when the caller has already stopped waiting before
    /// it started, and the gate is released once the call finishes, times out or
    /// is found to be lost.
    /// </summary>
    internal Task<T> RunAction<T>(
        Func<Func<T>, Task<T>> start,
        Func<T> action,
        TimeSpan startTimeout,
        TimeSpan runTimeout)
    {
        var call = new ActionCall<T>(action, slotContent);
        return Enter(startTimeout, (hold, sinceEntry) =>
        {
            // The player receives Guarded rather than the action itself, so a late start after
            // abandonment is declined.
            var playerAction = hold.Start(() => start(call.Guarded));
            hold.ReleaseWhenDone(playerAction);
            // The start timeout covers queueing plus the wait for the action to begin. The run
            // timeout then starts afresh.
            return call.WaitAsync(playerAction, Remaining(startTimeout, sinceEntry), startTimeout, runTimeout, hold, isDynamoIdle);
        });
    }

    private Task<T> Enter<T>(TimeSpan timeout, Func<Hold, Stopwatch, Task<T>> run)
    {
        var sinceEntry = Stopwatch.StartNew();
        // On the fast path, a free gate is taken synchronously and run starts on the caller's
        // thread.
        if (!gate.Wait(0))
        {
            return EnterWhenFreeAsync(timeout, sinceEntry, run);
        }

        return run(new Hold(gate), sinceEntry);
    }

    private async Task<T> EnterWhenFreeAsync<T>(
        TimeSpan timeout, Stopwatch sinceEntry, Func<Hold, Stopwatch, Task<T>> run)
    {
        var entered = await gate.WaitAsync(timeout).ConfigureAwait(false);
        // A caller that times out here never held the gate, and nothing was started.
        if (!entered) throw NotStartedError(timeout);

        return await run(new Hold(gate), sinceEntry).ConfigureAwait(false);
    }

    private static async Task<T> WaitForCallAsync<T>(
        Task<T> call, TimeSpan remaining, TimeSpan timeout, Hold hold)
    {
        try
        {
            return await call.WaitAsync(remaining).ConfigureAwait(false);
        }
        catch (TimeoutException)
        {
            // The call may have finished just as the wait gave up; return its
            // result rather than report a timeout.
            if (call.IsCompleted)
            {
                return await call.ConfigureAwait(false);
            }

            // Queued callers may proceed while the abandoned call keeps running. The later release
            // from ReleaseWhenDone is then a no-op.
            hold.Release();
            throw NotFinishedError(timeout);
        }
    }

    /// <summary>
    /// The result is floored at zero. Infinite is passed through because subtracting from it would
    /// go negative.
    /// </summary>
    private static TimeSpan Remaining(TimeSpan timeout, Stopwatch sinceEntry)
        => timeout == Timeout.InfiniteTimeSpan
            ? Timeout.InfiniteTimeSpan
            : TimeSpan.FromTicks(Math.Max(0, (timeout - sinceEntry.Elapsed).Ticks));

    private static TimeoutException NotStartedError(TimeSpan timeout) => new(
        $"Dynamo was busy with other requests, and this call did not start within {Describe(timeout)}. " +
        "Nothing was changed, so it is safe to retry.");

    private static TimeoutException NotFinishedError(TimeSpan timeout) => new(
        $"Dynamo did not finish this call within {Describe(timeout)}. " +
        "It may still finish later, so check the current state before retrying.");

    /// <summary>
    /// For example, 90 seconds reads "90 seconds" and 300 seconds reads "5 minutes".
    /// </summary>
    private static string Describe(TimeSpan timeout) => timeout.TotalSeconds switch
    {
        < 120 => $"{timeout.TotalSeconds:0.#} seconds",
        _ => $"{timeout.TotalMinutes:0.#} minutes",
    };

    /// <summary>
    /// Owns responsibility for the gate. Release is idempotent and is the single
    /// place the gate ever returns to the semaphore.
    /// </summary>
    private sealed class Hold
    {
        private readonly SemaphoreSlim gate;
        private int released;

        internal Hold(SemaphoreSlim gate) => this.gate = gate;

        internal bool IsReleased => Volatile.Read(in released) == 1;

        internal void Release()
        {
            // Only the first caller flips the flag and returns the gate.
            if (Interlocked.Exchange(ref released, 1) == 0)
            {
                gate.Release();
            }
        }

        internal Task<T> Start<T>(Func<Task<T>> start)
        {
            try
            {
                // A null task could never signal completion, so the gate would stay held. It is
                // treated as a failure and released.
                return start() ?? throw new InvalidOperationException("The Dynamo call returned no task.");
            }
            catch
            {
                Release();
                throw;
            }
        }

        internal void ReleaseWhenDone(Task task)
        {
            // TaskScheduler.Default keeps the release off whatever scheduler the caller is running
            // under.
            _ = task.ContinueWith(
                t =>
                {
                    // Reading the exception marks a faulted call as observed, so it is not
                    // reported as unobserved.
                    _ = t.Exception;
                    Release();
                },
                CancellationToken.None,
                TaskContinuationOptions.None,
                TaskScheduler.Default);
        }
    }

    /// <summary>
    /// A gated call whose action runs through <see cref="Guarded"/>, which records
    /// the slot's occupant and the action's own result.
    /// </summary>
    /// <remarks>
    /// <paramref name="slotContent"/> may return <see langword="null"/>: if the slot
    /// was empty when the action started, the call is never treated as lost.
    /// </remarks>
    private sealed class ActionCall<T>
    {
        /// <summary>
        /// State moves only once, from Waiting to either Started or Abandoned. Whichever
        /// compare-exchange wins decides whether the action runs.
        /// </summary>
        private const int Waiting = 0;
        private const int Started = 1;
        private const int Abandoned = 2;

        private readonly Func<T> action;
        private readonly Func<object?> slotContent;
        /// <summary>
        /// Continuations run asynchronously, so the waiter never resumes inline on the thread
        /// running the action.
        /// </summary>
        private readonly TaskCompletionSource<T> ownResult =
            new(TaskCreationOptions.RunContinuationsAsynchronously);
        private readonly TaskCompletionSource started =
            new(TaskCreationOptions.RunContinuationsAsynchronously);
        private int state;
        private object? playerAction;

        internal ActionCall(Func<T> action, Func<object?> slotContent)
        {
            this.action = action;
            this.slotContent = slotContent;
        }

        /// <summary>
        /// Runs the action after recording the slot's current occupant.
        /// Declines when the caller has already stopped waiting, so an
        /// abandoned call can never be executed late.
        /// </summary>
        internal T Guarded()
        {
            if (Interlocked.CompareExchange(ref state, Started, Waiting) != Waiting)
            {
                throw new OperationCanceledException(
                    "Skipped: the caller stopped waiting before Dynamo started this call.");
            }

            playerAction = slotContent();
            started.TrySetResult();
            // If the action throws, ownResult is never set, and only the player task can report
            // the failure.
            var result = action();
            ownResult.TrySetResult(result);
            return result;
        }

        internal async Task<T> WaitAsync(
            Task<T> playerTask, TimeSpan remaining, TimeSpan startTimeout, TimeSpan runTimeout, Hold hold,
            Func<bool> isDynamoIdle)
        {
            try
            {
                // This wait ends when the action starts, or when the player task finishes without
                // ever running it.
                await Task.WhenAny(playerTask, started.Task).WaitAsync(remaining).ConfigureAwait(false);
            }
            catch (TimeoutException)
            {
                // If this exchange fails, Guarded has already started, so the start timeout is
                // ignored and the run phase begins.
                if (Interlocked.CompareExchange(ref state, Abandoned, Waiting) == Waiting)
                {
                    hold.Release();
                    throw NotStartedError(startTimeout);
                }
            }

            var lost = WaitUntilLostAsync(playerTask, hold, isDynamoIdle);
            try
            {
                // The run timeout is measured from here, not from entry into the gate.
                await Task.WhenAny(playerTask, lost).WaitAsync(runTimeout).ConfigureAwait(false);
            }
            catch (TimeoutException)
            {
                // The call may have produced its result just as the timeout
                // fired; only give up when no result exists yet.
                if (!playerTask.IsCompleted && !ownResult.Task.IsCompleted)
                {
                    hold.Release();
                    throw NotFinishedError(runTimeout);
                }
            }

            // When the player task has finished, its own outcome takes precedence, including any
            // exception.
            if (playerTask.IsCompleted)
            {
                return await playerTask.ConfigureAwait(false);
            }

            // This is reached when the action returned but the player task has not ended. Either
            // the call was lost, or the run timeout fired after the result existed.
            hold.Release();
            return await ownResult.Task.ConfigureAwait(false);
        }

        private async Task WaitUntilLostAsync(Task<T> playerTask, Hold hold, Func<bool> isDynamoIdle)
        {
            var idleFor = Stopwatch.StartNew();
            while (!playerTask.IsCompleted && !hold.IsReleased)
            {
                await Task.Delay(PlayerActionGate.pollInterval).ConfigureAwait(false);

                bool lost =
                    ownResult.Task.IsCompleted && playerAction != null && !ReferenceEquals(slotContent(), playerAction);
                if (!lost || !isDynamoIdle())
                {
                    // Only a call that has produced its result, been replaced in
                    // the slot and left Dynamo idle counts as lost; anything else
                    // restarts the grace period.
                    idleFor.Restart();
                    continue;
                }

                if (idleFor.Elapsed >= LostActionGrace)
                {
                    return;
                }
            }
        }
    }
}
