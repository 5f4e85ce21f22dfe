using System;
using System.Diagnostics;
using System.Linq;
using System.Reflection;
using System.Threading;

namespace Dynamo.MCP.Server.Common
{
    /// <summary>
    /// Process-wide, single-open undo group scope behind <c>begin_undo_group</c> /
    /// <c>close_undo_group</c>. Collapses a deliberate batch of MCP edits into ONE Dynamo
    /// undo step instead of one per executed command.
    ///
    /// Single open, not a stack: a second open while one is open closes the first, opens the
    /// second, and reports that it did so.
    ///
    /// Grouping reaches through <c>WorkspaceModel.BeginUndoActionGroup()</c> or, failing that,
    /// the workspace's undo recorder <c>BeginActionGroup()</c> — both return an
    /// <see cref="IDisposable"/> whose Dispose closes the group. We store that handle;
    /// "close" disposes it.
    /// </summary>
    internal static class UndoGroupScope
    {
        /// <summary>
        /// Closes an open group that nobody closed within this window. Any executed command
        /// refreshes it, as does opening a new group. Keeps a forgotten
        /// <c>close_undo_group</c> from leaving every later edit silently grouped.
        /// </summary>
        internal static TimeSpan IdleTimeout { get; set; } = TimeSpan.FromMinutes(5);

        /// <summary>Reason a group closed because its caller asked.</summary>
        internal const string ClosedByCaller = "caller";

        /// <summary>Reason a group closed because a new open displaced it.</summary>
        internal const string ClosedByAutoClose = "auto-closed by a new begin_undo_group";

        /// <summary>Reason a group closed because the MCP session went away.</summary>
        internal const string ClosedBySessionEnd = "session teardown";

        /// <summary>Reason a group closed because it sat idle past <see cref="IdleTimeout"/>.</summary>
        internal const string ClosedByIdleTimeout = "idle timeout";

        /// <summary>Reason a group was abandoned because the Dynamo host process itself exited.</summary>
        internal const string ClosedByProcessExit = "host process exit";

        /// <summary>
        /// Label used when <c>begin_undo_group</c> is called without one. Makes the group
        /// identifiable in Dynamo's Edit menu rather than showing a blank entry.
        /// </summary>
        internal const string DefaultLabel = "MCP edits";

        private static readonly object gate = new object();

        // Guarded by gate.
        private static IUndoGroupProvider? provider;
        private static string openGroupId = null;
        private static string openLabel = string.Empty;
        private static int openCommandCount = 0;
        private static bool openGroupingSupported = false;
        private static Timer? idleTimer;

        /// <summary>Provider used to open and close groups; swappable for tests.</summary>
        internal static IUndoGroupProvider Provider
        {
            get
            {
                lock (gate) { return provider ??= new ReflectionUndoGroupProvider(); }
            }
            set
            {
                lock (gate) { provider = value; }
            }
        }

        /// <summary>
        /// Runs an action on the Dynamo UI thread and reports whether it was dispatched.
        /// When null, the idle close runs on the timer thread.
        /// </summary>
        internal static Func<Action, bool>? DynamoThreadInvoker { get; set; }

        /// <summary>Whether a group is currently open.</summary>
        internal static bool IsOpen
        {
            get { lock (gate) { return openGroupId != null; } }
        }

        /// <summary>Id of the open group, or null when none is open. For status and tests.</summary>
        internal static string? CurrentGroupId
        {
            get { lock (gate) { return openGroupId; } }
        }

        /// <summary>Dynamo commands recorded inside the open group so far; 0 when none is open.</summary>
        internal static int CurrentCommandCount
        {
            get { lock (gate) { return openGroupId == null ? 0 : openCommandCount; } }
        }

        /// <summary>
        /// Opens the undo group.
        ///
        /// If a group is already open it is CLOSED first (never silently nested), and the
        /// returned <see cref="UndoGroupOpenResult.AutoClosedPrevious"/> reports that it happened.
        ///
        /// On a Dynamo build without a group API the group still opens as an id (so close
        /// behaves consistently for the caller) but <see cref="UndoGroupOpenResult.GroupingSupported"/>
        /// is false and the reason is surfaced.
        /// </summary>
        internal static UndoGroupOpenResult Open(string label)
        {
            // A null, empty or whitespace label falls back to DefaultLabel; any other label is
            // trimmed, so "  batch " is shown as "batch".
            string resolvedLabel = string.IsNullOrWhiteSpace(label) ? DefaultLabel : label.Trim();
            lock (gate)
            {
                UndoGroupCloseResult? autoClosed = null;
                // A group already open is closed before the new one begins, so the provider never
                // holds two groups and the caller learns of the displacement through
                // AutoClosedPrevious.
                if (openGroupId != null)
                {
                    autoClosed = CloseCore(ClosedByAutoClose);
                    // A refused close leaves the previous group open, so it stays tracked and no
                    // new group begins; the caller gets its id back to retry the close.
                    if (!autoClosed.CloseSucceeded)
                    {
                        return new UndoGroupOpenResult(
                            openGroupId,
                            openLabel,
                            false,
                            autoClosed.CloseFailureReason,
                            autoClosed);
                    }
                }

                // Read through the property so a provider is created lazily on first use; the lock
                // is re-entrant, so taking gate again here is fine.
                IUndoGroupProvider provider = Provider;
                // Begin is tried only when the provider claims support, and a failed Begin counts
                // as unsupported, so the id below is issued either way and Close behaves the same
                // for the caller.
                bool supported = provider.IsSupported && provider.Begin(resolvedLabel);

                // A fresh id on every open lets a caller tell a displaced group from the one it
                // now holds.
                openGroupId = Guid.NewGuid().ToString();
                openLabel = resolvedLabel;
                openCommandCount = 0;
                openGroupingSupported = supported;
                // Opening counts as activity, so the idle window starts from here.
                ArmIdleTimer();

                return new UndoGroupOpenResult(
                    openGroupId,
                    openLabel,
                    supported,
                    supported ? string.Empty : provider.UnsupportedReason,
                    autoClosed);
            }
        }

        /// <summary>
        /// Closes the open group, if any. When none is open this is a no-op that returns
        /// null — never an exception.
        /// </summary>
        internal static UndoGroupCloseResult? Close(string closedBy = ClosedByCaller)
        {
            lock (gate)
            {
                // With nothing open this returns null instead of throwing, so a repeated or late
                // close is harmless.
                return openGroupId == null ? null : CloseCore(closedBy);
            }
        }

        /// <summary>
        /// Closes the group only if one is open, reporting why. Used for teardown paths (MCP
        /// session end) that must never leak an open group but must not invent one either.
        /// </summary>
        internal static UndoGroupCloseResult? CloseIfOpen(string closedBy = ClosedBySessionEnd)
        {
            return Close(closedBy);
        }

        /// <summary>
        /// Abandons the open group WITHOUT asking the provider to close it. For paths where the
        /// Dynamo host itself is going away; clears the scope so no stale group dangles.
        /// </summary>
        internal static UndoGroupCloseResult? AbandonIfOpen(string closedBy = ClosedByProcessExit)
        {
            lock (gate)
            {
                // The provider is never called here, because the host it would talk to is going
                // away; the result reports success since nothing is left to retry.
                if (openGroupId == null) return null;
                var result = new UndoGroupCloseResult(
                    openGroupId, openLabel, openCommandCount, openGroupingSupported,
                    closedBy, CloseSucceeded: true, CloseFailureReason: null);
                // The timer is disposed rather than paused, so no idle callback can fire after the
                // scope is cleared.
                idleTimer?.Dispose();
                idleTimer = null;
                openGroupId = null;
                openLabel = string.Empty;
                openCommandCount = 0;
                openGroupingSupported = false;
                return result;
            }
        }

        /// <summary>
        /// Records one executed Dynamo command against the open group (count + idle refresh).
        /// No-op when no group is open.
        /// </summary>
        internal static void NotifyCommandExecuted(string commandTypeName)
        {
            // Dynamo's own undo/redo commands are not graph edits of the batch, so they are
            // not counted.
            if (commandTypeName is not null &&
                commandTypeName.StartsWith("UndoRedo", StringComparison.Ordinal))
                return;
            lock (gate)
            {
                // Commands run outside a group are neither counted nor allowed to start a timer.
                if (openGroupId == null) return;
                openCommandCount++;
                // Each counted command pushes the idle deadline a full IdleTimeout further out;
                // with the default five minutes, a command at minute four moves the close to
                // minute nine.
                ArmIdleTimer();
            }
        }

        /// <summary>Test seam: resets all static state. Production code MUST NOT call this.</summary>
        internal static void ResetForTests()
        {
            // Clears the provider and invoker too, so the next test gets a fresh reflection
            // provider and runs idle closes on the timer thread.
            lock (gate)
            {
                openGroupId = null;
                openLabel = string.Empty;
                openCommandCount = 0;
                openGroupingSupported = false;
                idleTimer?.Dispose();
                idleTimer = null;
                provider = null;
                DynamoThreadInvoker = null;
            }
        }

        // ------------------------------------------------------------------
        // Idle timeout.
        // ------------------------------------------------------------------

        /// <summary>
        /// Arms (or re-arms) the idle timer. Does nothing when <see cref="IdleTimeout"/> is
        /// not positive.
        /// </summary>
        private static void ArmIdleTimer()
        {
            // A zero or negative IdleTimeout turns the idle close off; a timer armed earlier keeps
            // its old deadline.
            if (IdleTimeout <= TimeSpan.Zero) return;
            if (idleTimer is null)
            {
                // One timer is reused for the life of the scope and only rescheduled, so re-arming
                // on every command costs no allocation.
                idleTimer = new Timer(OnIdleTimeout);
            }
            // An infinite period makes this a one-shot: the timer fires once per arming and never
            // repeats on its own.
            idleTimer.Change(IdleTimeout, Timeout.InfiniteTimeSpan);
        }

        /// <summary>
        /// Thread-pool callback that closes an idle group, through
        /// <see cref="DynamoThreadInvoker"/> when one is set. If dispatch fails, the timer is
        /// re-armed while the group is still open.
        /// </summary>
        private static void OnIdleTimeout(object? state)
        {
            // Read once, so a concurrent change to the invoker cannot split this callback between
            // two dispatch paths.
            Func<Action, bool>? invoker = DynamoThreadInvoker;
            if (invoker == null)
            {
                ReportIdleClose(CloseFromIdleTimer());
                return;
            }

            UndoGroupCloseResult? closed = null;
            bool dispatched;
            try
            {
                // Whether closed has been set when the invoker returns depends on whether the
                // invoker runs the action before returning; if it queues it, the close happens
                // later and closed is still null when reported.
                dispatched = invoker(() => { closed = CloseFromIdleTimer(); });
            }
            catch (Exception)
            {
                // An invoker that throws is treated the same as one that declined to dispatch.
                dispatched = false;
            }

            if (!dispatched)
            {
                lock (gate)
                {
                    // The group is checked again under the lock because another close may have
                    // finished meanwhile; only a still-open group gets another idle window.
                    if (openGroupId != null) ArmIdleTimer();
                }
                return;
            }
            ReportIdleClose(closed);
        }

        /// <summary>
        /// Closes an idle group and returns what closed. Guarded against a racing close:
        /// whichever got the lock first wins; the loser sees the group already gone and no-ops.
        /// </summary>
        private static UndoGroupCloseResult? CloseFromIdleTimer()
        {
            lock (gate)
            {
                // The open check sits under the same lock as the close, so a caller's close and
                // this timer close cannot both close the same group.
                return openGroupId == null ? null : CloseCore(ClosedByIdleTimeout);
            }
        }

        /// <summary>
        /// Diagnostic hook for an idle close; writes only in debug builds.
        /// </summary>
        internal static void ReportIdleClose(UndoGroupCloseResult? closed)
        {
            if (closed is not null)
            {
                Debug.WriteLine(
                    $"idle undo group {closed.GroupId} ({closed.Label}) closed after " +
                    $"{IdleTimeout}; {closed.CommandCount} command(s) grouped, " +
                    $"success={closed.CloseSucceeded}");
            }
        }

        /// <summary>Ends the provider group. Caller holds gate.</summary>
        private static UndoGroupCloseResult CloseCore(string closedBy)
        {
            // Whatever happens below, the idle clock is done with this group.
            idleTimer?.Change(Timeout.InfiniteTimeSpan, Timeout.InfiniteTimeSpan);

            // The state is captured before anything can clear it, so the result always describes
            // the group being closed.
            string groupId = openGroupId!;
            string label = openLabel;
            int commandCount = openCommandCount;
            bool supported = openGroupingSupported;

            // A group that was never grouped counts as closed successfully, since there is no
            // provider group to end.
            bool closeSucceeded = true;
            string? closeFailureReason = null;
            try
            {
                if (supported)
                {
                    // End runs only for a group the provider actually began; otherwise it would be
                    // asked to close a group it never opened.
                    closeSucceeded = Provider.End();
                    if (!closeSucceeded)
                    {
                        // The provider can refuse to end its group and still retain it. Keep our
                        // handle so status/close still describe reality, and so a later close can
                        // retry rather than pretending the group closed.
                        closeFailureReason = Provider.EndFailureReason
                            ?? "The Dynamo undo-group provider reported that the group could not be closed.";
                    }
                }
            }
            catch (Exception ex)
            {
                closeSucceeded = false;
                // An exception from the provider is reported as a refused close, so the group
                // stays tracked just as for a false return.
                closeFailureReason = ex.Message;
            }

            // Clear the scope only once the provider has accepted the end. If it refused, the
            // group still exists and erasing our handle would make later begin/close attempts
            // misreport it.
            if (closeSucceeded)
            {
                openGroupId = null;
                openLabel = string.Empty;
                openCommandCount = 0;
                openGroupingSupported = false;
            }
            else
            {
                // A refused close gets a new idle window, so the timer retries on its own after
                // another IdleTimeout.
                ArmIdleTimer();
            }

            // GroupingSupported is true only when a real group ended, so a refused close never
            // reads as a grouped batch.
            return new UndoGroupCloseResult(
                groupId, label, commandCount,
                GroupingSupported: supported && closeSucceeded,
                ClosedBy: closedBy,
                CloseSucceeded: closeSucceeded,
                CloseFailureReason: closeFailureReason);
        }
    }

    /// <summary>
    /// Provider used when no group API can be reached on the running Dynamo build. It records
    /// the reason so the tool can surface it, and never pretends to have grouped anything.
    /// </summary>
    internal sealed class NullUndoGroupProvider : IUndoGroupProvider
    {
        internal NullUndoGroupProvider(string unsupportedReason)
        {
            // A null reason becomes an empty string, so callers can show it without a null check.
            UnsupportedReason = unsupportedReason ?? string.Empty;
        }

        public bool IsSupported => false;

        public string UnsupportedReason { get; }

        public bool Begin(string label) => false;

        public bool End() => false;

        public string? EndFailureReason => null;
    }

    /// <summary>
    /// Production undo-group provider: locates the group API at call time via reflection.
    ///
    /// <para>
    /// Preferred path is a method on the workspace:
    /// <code>
    ///   IDisposable BeginUndoActionGroup()   // close = Dispose
    /// </code>
    /// Otherwise the workspace's undo recorder is used:
    /// <code>
    ///   UndoRecorder                                // property, or undoRecorder field
    ///   IDisposable BeginActionGroup()              // close = Dispose
    /// </code>
    /// The binding is resolved on every call rather than cached, because the current
    /// workspace can change.
    /// </para>
    /// </summary>
    internal sealed class ReflectionUndoGroupProvider : IUndoGroupProvider
    {
        private const BindingFlags MemberFlags =
            BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance;

        private const string WorkspaceBeginMethodName = "BeginUndoActionGroup";
        private const string RecorderPropertyName = "UndoRecorder";
        private const string RecorderBeginMethodName = "BeginActionGroup";

        private readonly Func<object?> currentWorkspace;

        // The open group's IDisposable, the workspace it came from, and the reason the last
        // close was refused.
        private IDisposable? openGroup;
        private object? openWorkspace;
        private string? endFailureReason;

        private string unsupportedReason =
            "Undo grouping has not been probed yet.";

        internal ReflectionUndoGroupProvider(Func<object?>? currentWorkspace = null)
        {
            // The workspace source is injectable so tests can supply their own workspace object
            // without a running Dynamo.
            this.currentWorkspace = currentWorkspace ?? (() => DynamoToolHelper.GetCurrentWorkspace());
        }

        /// <summary>
        /// See <see cref="IUndoGroupProvider.EndFailureReason"/>. Set when the last close
        /// refused; cleared when a group closes cleanly.
        /// </summary>
        public string? EndFailureReason => endFailureReason;

        public bool IsSupported => ResolveBinding() != null;

        public string UnsupportedReason
        {
            get
            {
                // Resolving refreshes the reason, so querying it before any Begin() still
                // tells the truth instead of echoing the initial placeholder.
                ResolveBinding();
                return unsupportedReason;
            }
        }

        public bool Begin(string label)
        {
            (object Workspace, object Target, MethodInfo BeginGroup)? binding = ResolveBinding();
            if (binding is null) return false;

            try
            {
                // Close any group we forgot rather than stacking them.
                if (openGroup != null && !End()) return false;

                // The `as` cast yields null for a method that returns anything other than an
                // IDisposable.
                openGroup = binding.Value.BeginGroup.Invoke(binding.Value.Target, Array.Empty<object?>()) as IDisposable;
                // Without a disposable handle the group cannot be closed later, so it is not
                // reported as open.
                if (openGroup == null)
                {
                    openWorkspace = null;
                    unsupportedReason = binding.Value.BeginGroup.Name +
                        " returned no disposable, so the group could not be tracked.";
                    return false;
                }
                // The workspace is remembered so End can refuse a handle whose workspace is no
                // longer current.
                openWorkspace = binding.Value.Workspace;
                return true;
            }
            catch (Exception ex)
            {
                // Unwrap the reflection wrapper once so the reported reason is the real one.
                Exception inner = ex is TargetInvocationException tie ? tie.InnerException ?? ex : ex;
                DynamoToolHelper.DynamoConsoleLog(
                    "Failed to open undo action group: " + inner.Message, true);
                openGroup = null;
                openWorkspace = null;
                return false;
            }
        }

        public bool End()
        {
            // With no handle, End reports failure but leaves endFailureReason as it was.
            if (openGroup is null) return false;

            // Reference comparison: a different workspace object, even one of equal content,
            // counts as a change.
            if (openWorkspace != currentWorkspace.Invoke())
            {
                endFailureReason =
                    "The workspace changed while the undo group was open; the group was not closed " +
                    "because its handle belongs to the original workspace.";
                return false;
            }

            try
            {
                openGroup.Dispose();
                // Handle and workspace are cleared only after Dispose returns, so a throwing
                // Dispose leaves the handle for a later retry.
                openGroup = null;
                openWorkspace = null;
                endFailureReason = null;
                return true;
            }
            catch (Exception ex)
            {
                DynamoToolHelper.DynamoConsoleLog(
                    "Failed to close undo action group: " + ex.Message, true);
                endFailureReason = ex.Message;
                return false;
            }
        }

        // Probe order: the workspace's own BeginUndoActionGroup() first, then the undo
        // recorder's BeginActionGroup(). A missing member is reported as unsupported rather
        // than failing.
        private (object Workspace, object Target, MethodInfo BeginGroup)? ResolveBinding()
        {
            object? workspace = currentWorkspace.Invoke();
            if (workspace is null)
            {
                unsupportedReason = "No active workspace.";
                return null;
            }

            MethodInfo? workspaceBegin = FindParameterlessMethod(workspace.GetType(), WorkspaceBeginMethodName);
            if (workspaceBegin is not null)
            {
                // A usable binding clears the reason, so it reads as empty whenever grouping is
                // available.
                unsupportedReason = string.Empty;
                return (workspace, workspace, workspaceBegin);
            }

            object? recorder = GetUndoRecorder(workspace);
            if (recorder is null)
            {
                unsupportedReason =
                    "This Dynamo build exposes neither WorkspaceModel.BeginUndoActionGroup() nor " +
                    "an undo recorder, so edits cannot be collapsed into a single undo step.";
                return null;
            }

            MethodInfo? recorderBegin = FindParameterlessMethod(recorder.GetType(), RecorderBeginMethodName);
            if (recorderBegin is null)
            {
                unsupportedReason =
                    $"This Dynamo build's {recorder.GetType().Name} exposes no {RecorderBeginMethodName}(), " +
                    "so edits cannot be collapsed into a single undo step.";
                return null;
            }

            unsupportedReason = string.Empty;
            return (workspace, recorder, recorderBegin);
        }

        /// <summary>
        /// Reads the undo recorder off the workspace, whether it is exposed as a property or a
        /// field. Callers treat null as "unsupported", so this must not throw.
        /// </summary>
        private static object? GetUndoRecorder(object workspace)
        {
            try
            {
                Type type = workspace.GetType();

                PropertyInfo? property = type.GetProperty(RecorderPropertyName, MemberFlags);
                // The property takes precedence over the field; a property whose value is null
                // ends the search without trying the field.
                if (property is not null) return property.GetValue(workspace);

                FieldInfo? field = type.GetField("undoRecorder", MemberFlags);
                return field?.GetValue(workspace);
            }
            catch (Exception ex)
            {
                DynamoToolHelper.DynamoConsoleLog(
                    "Failed to read the undo recorder: " + ex.Message, true);
                return null;
            }
        }

        private static MethodInfo? FindParameterlessMethod(Type type, string name)
        {
            // Public and non-public instance methods are searched, matched by exact case-sensitive
            // name; only a parameterless overload qualifies, and the first match wins.
            return type.GetMethods(MemberFlags)
                       .FirstOrDefault(m => string.Equals(m.Name, name, StringComparison.Ordinal)
                                            && m.GetParameters().Length == 0);
        }
    }
}
