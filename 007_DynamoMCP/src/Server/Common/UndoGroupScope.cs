using System.Diagnostics.CodeAnalysis;

namespace Dynamo.MCP.Server.Common;

/// <summary>
/// Outcome of opening an undo group.
/// </summary>
/// <param name="GroupId">
/// The id the caller passes to <c>close_undo_group</c>. Freshly issued per open.
/// </param>
/// <param name="Label">The label Dynamo shows for the group in its undo menu.</param>
/// <param name="GroupingSupported">
/// True when the running Dynamo build exposes a group API and the group is actually open.
/// False means edits in this scope are NOT collapsed into one undo step — the tool keeps
/// working without grouping.
/// </param>
/// <param name="UnsupportedReason">
/// Why grouping is unavailable (wrong Dynamo version, no active workspace, …). Empty when
/// <see cref="GroupingSupported"/> is true.
/// </param>
/// <param name="AutoClosedPrevious">
/// Non-null when this open found a group already open and closed it first.
/// </param>
internal sealed record UndoGroupOpenResult(
    string GroupId,
    string Label,
    bool GroupingSupported,
    string UnsupportedReason,
    UndoGroupCloseResult AutoClosedPrevious);

/// <summary>
/// Outcome of closing an undo group.
/// </summary>
/// <param name="GroupId">Id of the group this action closed.</param>
/// <param name="Label">Label the group carried.</param>
/// <param name="CommandCount">Dynamo commands executed while the group was open.</param>
/// <param name="GroupingSupported">False when the group was not grouped or could not be closed.</param>
/// <param name="ClosedBy">
/// Why the close happened: <see cref="UndoGroupScope.ClosedByCaller"/>,
/// <see cref="UndoGroupScope.ClosedByAutoClose"/> (a new open displaced it),
/// <see cref="UndoGroupScope.ClosedBySessionEnd"/>,
/// <see cref="UndoGroupScope.ClosedByIdleTimeout"/>, or
/// <see cref="UndoGroupScope.ClosedByProcessExit"/>.
/// </param>
/// <param name="CloseSucceeded">
/// False when the provider refused to close; the group then stays open.
/// </param>
/// <param name="CloseFailureReason">
/// Why closing failed, when <see cref="CloseSucceeded"/> is false.
/// </param>
internal sealed record UndoGroupCloseResult(
    string GroupId,
    string Label,
    int CommandCount,
    bool GroupingSupported,
    string ClosedBy,
    bool CloseSucceeded,
    string CloseFailureReason);

/// <summary>
/// Keeps one Dynamo undo group open across every graph-mutating step of an MCP
/// workflow, so an assistant's edits land on Dynamo's undo stack as a single entry.
/// Begin and End are separate tool calls, so the group has to outlive those calls:
/// <see cref="Open"/> holds Dynamo's undo-group handle and the matching method
/// releases it when the workflow is done.
///
/// One invariant is maintained: a group is never left dangling unless grouping is
/// unavailable. It is released by Close, when a new group is opened (the previous
/// one is closed first), at session end, or from the idle timer.
///
/// <para>
/// Groups are owned per MCP client. Dynamo has only one undo stack for the whole
/// workspace, so only one group may be open at a time. Ownership is set when a group
/// opens and checked at every point an edit or a close could otherwise reach into a
/// group that does not belong to that caller.
/// </para>
/// </summary>
internal static class UndoGroupScope
{
    /// <summary>
    /// Reason a group was released. Carried into the close results.
    /// </summary>
    internal const string ClosedByCaller = "caller";
    internal const string ClosedByAutoClose = "auto-closed by a new begin_undo_group";
    internal const string ClosedBySessionEnd = "session teardown";
    internal const string ClosedByIdleTimeout = "idle timeout";
    internal const string ClosedByOwnerInactive = "owner inactive";
    internal const string ClosedByProcessExit = "host process exit";

    internal const string DefaultLabel = "MCP edits";

    private static readonly object gate = new();
    private static IUndoGroupProvider? provider;
    private static string? openGroupId;
    private static string openLabel = string.Empty;
    // The clientId that is allowed to manage the open group (OwnerKey-normalized;
    // empty is the single-client / test configuration). Only this owner may
    // mutate or close the group; other owners are refused.
    private static string openOwner = string.Empty;
    private static int openCommandCount;
    /// <summary>
    /// This is false when the provider could not begin a group. The group id still exists, and
    /// closing it only clears the bookkeeping.
    /// </summary>
    private static bool openGroupingSupported;
    private static System.Threading.Timer? idleTimer;
    // Tick of the last request that proved the owner is still connected. Refreshed on
    // every owner-tagged inspection (NotifyClientActivity) and on Begin. Used by
    // IsOwnerInactive to decide whether the owner has gone silent long enough for
    // its group to be released.
    private static long openOwnerLastSeen;
    // One counter per client with an edit in flight, keyed by the client's id; only that
    // client can decrement its own entry.
    private static readonly Dictionary<string, int> editsInFlight =
        new(StringComparer.Ordinal);

    /// <summary>
    /// How long an open group may sit with no command and no explicit close before
    /// the host releases it on its own. Settable so tests can shorten it to observe
    /// the expiry.
    /// </summary>
    internal static TimeSpan IdleTimeout { get; set; } = TimeSpan.FromMinutes(5);

    /// <summary>
    /// How long a group's owner must be unreachable before another client's workflow
    /// may release the group. Settable so tests can shorten it.
    /// </summary>
    internal static TimeSpan OwnerInactivityLimit { get; set; } = TimeSpan.FromMinutes(2);

    /// <summary>
    /// Appended to every "open by another client" refusal.
    /// </summary>
    internal static string InactiveOwnerHint =>
        $"If that client has disconnected, its group is released once it has gone " +
        $"{OwnerInactivityLimit.TotalMinutes:0.#} minute(s) without a request.";

    /// <summary>
    /// Returns the host undo-group provider, creating the default reflection-backed
    /// one on first use. Tests may assign a fake before any group opens.
    /// </summary>
    internal static IUndoGroupProvider Provider
    {
        get
        {
            // Creating the provider under the gate means concurrent first reads share one
            // provider.
            lock (gate)
                return provider ??= new ReflectionUndoGroupProvider();
        }

        set
        {
            lock (gate)
                provider = value;
        }
    }

    /// <summary>
    /// Dispatcher hook for running closes on Dynamo's own thread. Null runs the
    /// callback inline on the calling thread.
    /// </summary>
    internal static Func<Action, bool>? DynamoThreadInvoker { get; set; }

    /// <summary>True while an undo-action group is open.</summary>
    internal static bool IsOpen
    {
        get
        {
            lock (gate)
                return openGroupId != null;
        }
    }

    /// <summary>The open group's id, or null when none is open.</summary>
    internal static string? CurrentGroupId
    {
        get
        {
            lock (gate)
                return openGroupId;
        }
    }

    /// <summary>Commands attributed to the open group so far; zero when none is open.</summary>
    internal static int CurrentCommandCount
    {
        get
        {
            lock (gate)
                return openGroupId is null ? 0 : openCommandCount;
        }
    }

    /// <summary>
    /// True only when a group is open AND <paramref name="clientId"/> is its owner.
    /// </summary>
    internal static bool IsOwnedBy(string? clientId)
    {
        lock (gate)
            return openGroupId != null && openOwner == OwnerKey(clientId);
    }

    /// <summary>
    /// Opens an undo-action group owned by <paramref name="clientId"/>.
    /// <para>
    /// A group another client holds is refused, unless its owner has been inactive past
    /// <see cref="OwnerInactivityLimit"/>. An edit in progress from any other client also
    /// refuses the open, since that edit would otherwise be recorded into the new group.
    /// Any group already open and eligible to be replaced is closed first.
    /// </para>
    /// </summary>
    internal static UndoGroupOpenResult? TryOpen(string? label, string? clientId, out string? refusedReason)
    {
        // Labels that are null or only whitespace fall back to DefaultLabel, and all others are
        // trimmed.
        var resolvedLabel = string.IsNullOrWhiteSpace(label) ? DefaultLabel : label.Trim();
        var caller = OwnerKey(clientId);

        lock (gate)
        {
            // A group that someone else owns is refused, unless its owner has been idle
            // past OwnerInactivityLimit; then the group is reassigned to this caller.
            var otherActiveOwner = openGroupId != null && openOwner != caller;
            // Evaluated only when a different owner holds the group. That owner must have no edit
            // registered and must have been silent past the limit.
            var reassigningInactiveOwner = otherActiveOwner && IsOwnerInactive();

            if (otherActiveOwner && !reassigningInactiveOwner)
            {
                refusedReason =
                    "Cannot open an undo group: another MCP client has one open. Dynamo keeps one " +
                    "undo stack for the whole workspace, so only one group can be open at a time. " +
                    "Retry after that client calls end_undo_group. " + InactiveOwnerHint;
                return null;
            }

            // An edit another client has in flight would be recorded into the new group.
            if (editsInFlight.Keys.Any(owner => owner != caller))
            {
                refusedReason =
                    "Cannot open an undo group while another MCP client has an edit in progress, " +
                    "because that edit would be recorded into the new group. Retry in a moment.";
                return null;
            }

            UndoGroupCloseResult? autoClosed = null;
            if (openGroupId != null)
            {
                // This runs inside the gate before Begin, so no other caller can slip an edit
                // between the old group's release and the new group's start. The release result is
                // returned with the open result.
                autoClosed = CloseCore(
                    reassigningInactiveOwner ? ClosedByOwnerInactive : ClosedByAutoClose);

                // The previous group could not be ended, so it is still open and keeps its id.
                if (!autoClosed.CloseSucceeded)
                {
                    refusedReason =
                        "Cannot open an undo group: the group already open could not be closed. " +
                        (autoClosed.CloseFailureReason ?? string.Empty);
                    return null;
                }
            }

            // An unsupported build reports failure here, and the group is still opened:
            // the result relays UnsupportedReason.
            var provider = Provider;
            // Begin is never called when the provider reports no support, and the group is then
            // tracked with grouping off. Provider takes the gate again, which works because
            // Monitor locks are reentrant.
            var grouped = provider.IsSupported && provider.Begin(resolvedLabel);

            // Each open gets a new id, so an id from an earlier group never matches the current
            // one.
            openGroupId = Guid.NewGuid().ToString();
            openLabel = resolvedLabel;
            openOwner = caller;
            // Opening counts as the owner being seen, so a fresh group cannot be reassigned as
            // inactive at once.
            openOwnerLastSeen = Environment.TickCount64;
            openCommandCount = 0;
            openGroupingSupported = grouped;
            ArmIdleTimer();
            refusedReason = null;

            return new UndoGroupOpenResult(
                openGroupId,
                openLabel,
                grouped,
                // Empty rather than null when grouping succeeded.
                grouped ? string.Empty : provider.UnsupportedReason,
                autoClosed);
        }
    }

    /// <summary>
    /// Throwing convenience form, kept for callers that already hold the
    /// single-client guarantee and want an exception on refusal.
    /// </summary>
    internal static UndoGroupOpenResult Open(string? label) =>
        TryOpen(label, clientId: null, out var reason)
        ?? throw new InvalidOperationException(reason);

    /// <summary>
    /// Closes the open group — folding every recorded operation into the current undo step.
    /// A close from a client other than the group's owner is refused and the group is
    /// left open. Closing when nothing is open returns null.
    /// </summary>
    internal static UndoGroupCloseResult? TryClose(string? clientId, out string? refusedReason)
    {
        lock (gate)
        {
            refusedReason = null;
            if (openGroupId == null)
                return null;

            // Ids compare ordinally after OwnerKey, so a null, empty or whitespace id can close
            // only a group opened with the empty key.
            if (openOwner != OwnerKey(clientId))
            {
                refusedReason =
                    "The open undo group was opened by another MCP client, and only the " +
                    "client that opened a group can close it. It is still open.";
                return null;
            }

            return CloseCore(ClosedByCaller);
        }
    }

    /// <summary>
    /// Registers an in-flight edit, after re-checking that the workspace's open group
    /// belongs to this client. If another client owns the group and that owner is
    /// inactive, the group is released on Dynamo's thread and the registration retried.
    /// Pair every success with exactly one <see cref="ExitEdit"/> in a finally block.
    /// </summary>
    /// <param name="clientId">The MCP client running the tool; null is the single-client / test configuration.</param>
    /// <param name="refusedReason">Non-null, and nothing was registered, when another client owns the open group.</param>
    internal static bool TryEnterEdit(string? clientId, [NotNullWhen(false)] out string? refusedReason)
    {
        if (TryRegisterEdit(clientId, out refusedReason, out var ownerInactive))
            return true;

        // Past the quiet period the owner is treated as gone, so its group is released.
        // If the release could not be run on Dynamo's thread, the edit stays refused.
        if (ownerInactive && RunOnDynamoThread(() => CloseIfOwnerInactive()))
            return TryRegisterEdit(clientId, out refusedReason, out _);

        return false;
    }

    private static bool TryRegisterEdit(
        string? clientId, [NotNullWhen(false)] out string? refusedReason, out bool ownerInactive)
    {
        var caller = OwnerKey(clientId);

        lock (gate)
        {
            ownerInactive = false;

            // Only a competing client is refused; the owner's own edits are admitted.
            if (openGroupId != null && openOwner != caller)
            {
                ownerInactive = IsOwnerInactive();
                refusedReason =
                    "Edit refused: another MCP client has an undo group open, and Dynamo keeps one " +
                    "undo stack for the whole workspace, so this edit would be recorded into that " +
                    "client's group. Nothing was changed. Retry after that client calls end_undo_group. " +
                    InactiveOwnerHint;
                return false;
            }

            // The first edit for a key stores 1. Overlapping edits from the same client stack, so
            // two concurrent calls leave 2 and each needs its own ExitEdit.
            editsInFlight[caller] = editsInFlight.GetValueOrDefault(caller) + 1;
            refusedReason = null;
            return true;
        }
    }

    /// <summary>
    /// Releases an edit registered by <see cref="TryEnterEdit"/>. Counted per client, so
    /// one client cannot decrement another client's edit.
    /// </summary>
    internal static void ExitEdit(string? clientId)
    {
        var caller = OwnerKey(clientId);
        lock (gate)
        {
            // An exit with no matching enter is ignored, so the count never drops below zero.
            if (!editsInFlight.TryGetValue(caller, out var count))
                return;

            // The key must be removed at zero, because TryOpen and IsOwnerInactive test only
            // whether a key is present.
            if (count <= 1)
                editsInFlight.Remove(caller);
            else
                editsInFlight[caller] = count - 1;
        }
    }

    /// <summary>
    /// Records that the caller proved it is still connected. Only the owner counts: a
    /// competing client polling must not be able to keep another client's group alive.
    /// </summary>
    internal static void NotifyClientActivity(string? clientId)
    {
        lock (gate)
        {
            // Only the owner refreshes the timestamp, and requests from competing clients do not.
            if (openGroupId != null && openOwner == OwnerKey(clientId))
                openOwnerLastSeen = Environment.TickCount64;
        }
    }

    /// <summary>
    /// Releases the open group if its owner has been unreachable past <see cref="OwnerInactivityLimit"/>,
    /// otherwise does nothing.
    /// </summary>
    internal static UndoGroupCloseResult? CloseIfOwnerInactive()
    {
        lock (gate)
            return IsOwnerInactive() ? CloseCore(ClosedByOwnerInactive) : null;
    }

    /// <summary>
    /// Closes out whatever <paramref name="clientId"/> still owns when that client's
    /// session ends. Only the owner is allowed: a session ending on one client must
    /// never close a group that another client owns.
    /// <para>
    /// Runs its close on Dynamo's own thread.
    /// </para>
    /// </summary>
    internal static UndoGroupCloseResult? EndSession(string? clientId)
    {
        var caller = OwnerKey(clientId);
        // The empty single-client key is never closed here. Ownership is checked again under the
        // gate on Dynamo's thread, since it may change before the action runs.
        if (caller.Length == 0 || !IsOwnedBy(clientId))
            return null;

        UndoGroupCloseResult? closed = null;
        RunOnDynamoThread(() =>
        {
            lock (gate)
            {
                if (openGroupId != null && openOwner == caller)
                    closed = CloseCore(ClosedBySessionEnd);
            }
        });
        // This is null when the invoker refused or threw, or when the group was no longer this
        // caller's.
        return closed;
    }

    /// <summary>
    /// Whether the group's owner should be treated as gone: a group is open, the owner has
    /// nothing in flight, AND nobody has heard from them in <see cref="OwnerInactivityLimit"/>.
    /// Anchored to the owner's own last-seen time.
    /// </summary>
    private static bool IsOwnerInactive()
    {
        // An owner with any edit registered is never treated as inactive, however old its
        // last-seen tick, so a long-running edit cannot lose its group mid-flight.
        if (openGroupId is null || editsInFlight.ContainsKey(openOwner))
            return false;
        // TickCount64 counts milliseconds and ignores wall-clock changes. With the 2-minute
        // default, an owner last seen at tick 10000 counts as inactive from tick 130000.
        return Environment.TickCount64 - openOwnerLastSeen >= (long)OwnerInactivityLimit.TotalMilliseconds;
    }

    /// <summary>
    /// Runs an action on Dynamo's own thread through <see cref="DynamoThreadInvoker"/>.
    /// Runs inline when no invoker is installed (tests); returns false when the invoker
    /// throws.
    /// </summary>
    private static bool RunOnDynamoThread(Action action)
    {
        var invoke = DynamoThreadInvoker;
        if (invoke is null)
        {
            action();
            return true;
        }

        try
        {
            // The invoker's own result is passed through. False means the host did not run the
            // action.
            return invoke(action);
        }
        catch (Exception)
        {
            return false;
        }
    }

    internal static void ObserveClosed(UndoGroupCloseResult? closed) { if (closed is object) { } }

    /// <summary>
    /// Closes the open group — folding every recorded operation into the current undo step
    /// — unconditionally, on whatever thread the caller is already on. Callers hold the gate.
    /// </summary>
    /// <param name="closedBy">
    /// Which release path is retiring this group. Recorded on the result.
    /// </param>
    private static UndoGroupCloseResult? CloseCore(string closedBy)
    {
        // The timer is stopped first so it cannot fire during this close. It is re-armed below if
        // the close fails.
        idleTimer?.Change(Timeout.InfiniteTimeSpan, Timeout.InfiniteTimeSpan);

        // The fields are copied before they are cleared, so the result describes the group being
        // retired.
        var wasOpen = openGroupId;
        var label = openLabel;
        var commandCount = openCommandCount;
        var grouped = openGroupingSupported;

        // Only release the handle when End() succeeds. A provider that cannot actually
        // close a group returns false, and the group then stays open.
        var closed = true;
        string? failure = null;
        try
        {
            // Without host grouping there is no handle, so closed stays true and only the
            // bookkeeping is cleared.
            if (grouped)
            {
                closed = Provider.End();
                // EndFailureReason is read only after End returns false, as the provider contract
                // requires. A null reason is replaced with a generic message.
                if (!closed) failure = Provider.EndFailureReason ?? "The Dynamo undo-group provider reported that the group could not be closed.";
            }
        }
        catch (Exception ex)
        {
            closed = false;
            failure = ex.Message;
        }

        if (closed)
        {
            openGroupId = null;
            openLabel = string.Empty;
            openOwner = string.Empty;
            openCommandCount = 0;
            openGroupingSupported = false;
        }
        else
        {
            // The handle is still outstanding, so the group is still open.
            // Give it the same lifetime as a dangling group instead of leaking it.
            ArmIdleTimer();
        }

        return new UndoGroupCloseResult(
            wasOpen,
            label,
            commandCount,
            GroupingSupported: grouped && closed,
            ClosedBy: closedBy,
            CloseSucceeded: closed,
            CloseFailureReason: failure);
    }

    /// <summary>
    /// Closes the open group, if there is one, via <see cref="CloseCore"/>.
    /// </summary>
    /// <remarks>
    /// Does not check ownership. Anything that must not close a group a different client
    /// owns goes through <see cref="TryClose"/> instead.
    /// </remarks>
    internal static UndoGroupCloseResult? Close(string closedBy = ClosedByCaller)
    {
        lock (gate)
            return openGroupId is null ? null : CloseCore(closedBy);
    }

    /// <summary>
    /// Closes any group still open at session end, so a client that disconnects
    /// without ending its group cannot leave Dynamo's undo state stuck.
    /// </summary>
    /// <remarks>
    /// Physical process exit must use <see cref="AbandonIfOpen"/>.
    /// </remarks>
    internal static UndoGroupCloseResult? CloseIfOpen(string closedBy = ClosedBySessionEnd) =>
        Close(closedBy);

    /// <summary>
    /// Physical host exit only: drops the group's bookkeeping WITHOUT ending it.
    /// Public release paths use <see cref="CloseIfOpen"/>.
    /// </summary>
    internal static UndoGroupCloseResult? AbandonIfOpen(string closedBy = ClosedByProcessExit)
    {
        lock (gate)
        {
            if (openGroupId == null)
                return null;

            var result = new UndoGroupCloseResult(
                openGroupId,
                openLabel,
                openCommandCount,
                GroupingSupported: openGroupingSupported,
                ClosedBy: closedBy,
                CloseSucceeded: true,
                CloseFailureReason: null);

            // The timer is disposed rather than stopped, so a later open creates a new one. The
            // provider's handle is left untouched.
            idleTimer?.Dispose();
            idleTimer = null;
            openGroupId = null;
            openLabel = string.Empty;
            openOwner = string.Empty;
            openCommandCount = 0;
            openGroupingSupported = false;
            return result;
        }
    }

    /// <summary>
    /// Counts one recorded command against the open group and pushes the idle
    /// deadline out. Undo/redo records and selection churn are excluded so the
    /// count only reflects geometry-affecting work.
    /// </summary>
    internal static void NotifyCommandExecuted(string? commandTypeName)
    {
        // Names are filtered before taking the gate. They compare ordinally, and a null name is
        // ignored.
        if (commandTypeName is null
            || commandTypeName.StartsWith("UndoRedo", StringComparison.Ordinal)
            || commandTypeName == "SelectModelCommand"
            || commandTypeName == "SelectInRegionCommand")
            return;

        lock (gate)
        {
            if (openGroupId == null)
                return;

            // Commands count only while a group is open, and each one moves the idle deadline to
            // IdleTimeout from now.
            openCommandCount++;
            ArmIdleTimer();
        }
    }

    /// <summary>
    /// Releases any open group and clears all state. For tests, which share one
    /// static instance across the whole test process.
    /// </summary>
    internal static void ResetForTests()
    {
        lock (gate)
        {
            openGroupId = null;
            openLabel = string.Empty;
            openOwner = string.Empty;
            openOwnerLastSeen = 0;
            openCommandCount = 0;
            openGroupingSupported = false;
            // A leaked edit here would block every test that opens a group afterwards.
            editsInFlight.Clear();
            idleTimer?.Dispose();
            idleTimer = null;
            // Clearing the provider makes the next read create a fresh reflection-backed one.
            provider = null;
            DynamoThreadInvoker = null;
        }
    }

    private static void ArmIdleTimer()
    {
        // A zero or negative timeout turns idle release off, and a timer that is already armed
        // keeps its earlier deadline.
        if (IdleTimeout <= TimeSpan.Zero)
            return;

        // One timer is created and reused. An infinite period means each arming fires at most
        // once.
        idleTimer ??= new System.Threading.Timer(OnIdleTimeout);
        idleTimer.Change(IdleTimeout, Timeout.InfiniteTimeSpan);
    }

    private static void OnIdleTimeout(object? state)
    {
        // The close moves onto Dynamo's thread when an invoker is installed and runs inline
        // otherwise.
        var invoke = DynamoThreadInvoker;
        if (invoke is null)
        {
            ObserveClosed(CloseFromIdleTimer());
            return;
        }

        UndoGroupCloseResult? closed = null;
        bool ran;
        try
        {
            ran = invoke(() => closed = CloseFromIdleTimer());
        }
        catch (Exception)
        {
            ran = false;
        }

        if (!ran)
        {
            // The host refused. Keep the group and re-arm rather than
            // leaving it open with nothing left to ever close it.
            lock (gate)
            {
                // The timer is re-armed only while a group is still open.
                if (openGroupId != null)
                    ArmIdleTimer();
            }
            return;
        }

        ObserveClosed(closed);
    }

    /// <summary>
    /// Closes the open group, if any, on idle timeout.
    /// </summary>
    private static UndoGroupCloseResult? CloseFromIdleTimer()
    {
        // The group may already be closed by the time the timer callback gets here.
        lock (gate)
            return openGroupId is null ? null : CloseCore(ClosedByIdleTimeout);
    }

    /// <summary>
    /// The key used to compare group and edit owners.
    /// </summary>
    /// <remarks>
    /// Null, empty or whitespace ids map to the empty key, used when no MCP request is running.
    /// </remarks>
    private static string OwnerKey(string? clientId) =>
        string.IsNullOrWhiteSpace(clientId) ? string.Empty : clientId;
}
