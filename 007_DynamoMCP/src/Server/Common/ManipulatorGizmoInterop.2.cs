/*
 * Queues a background-priority pass on the calling thread's WPF dispatcher that deletes
 * manipulator gizmo preview geometry for each unselected node in a list. The Dispatcher methods
 * are found once by reflection and cached. If any piece is missing (view model, background
 * preview, WindowsBase types or a dispatcher for the thread), the call returns without scheduling
 * anything. The queued pass checks selection when it runs, and it logs a failure instead of
 * throwing.
 */
using System.Reflection;
using System.Runtime.CompilerServices;
using Dynamo.Graph.Nodes;
using Dynamo.ViewModels;

namespace Dynamo.MCP.Server.Common
{
    /// <summary>
    /// Helpers for removing orphaned manipulator gizmo geometry from the background 3D preview.
    /// </summary>
    internal static class ManipulatorGizmoInterop
    {
        /// <summary>
        /// Schedules, on the current thread's dispatcher at background priority, the removal of the
        /// manipulator gizmo geometry owned by every node in <paramref name="nodes"/> that is not
        /// selected.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        internal static void ScheduleOrphanGizmoSweep(IReadOnlyList<NodeModel> nodes)
        {
            DynamoViewModel? dynamoViewModel;
            try
            {
                // An ApplicationException while reaching the view model is treated like having
                // none: nothing is scheduled.
                dynamoViewModel = DynamoToolHelper.PlayerHost?.DynamoViewModel;
            }
            catch (ApplicationException)
            {
                return;
            }
            var preview = dynamoViewModel?.BackgroundPreviewViewModel;
            if (preview is null)
            {
                return;
            }
            // The first access runs the reflection lookup, and its result, including null, is kept
            // for the life of the process.
            var api = dispatcherApi.Value;
            if (api is null)
            {
                return;
            }
            var (fromThread, beginInvoke, priority) = api.Value;
            // FromThread is static, so the target is null. It returns null for a thread with no
            // dispatcher, such as a thread-pool thread.
            var dispatcher = fromThread.Invoke(null, [Thread.CurrentThread]);
            if (dispatcher is null)
            {
                return;
            }
            Action sweep = () =>
            {
                try
                {
                    // IsSelected is read when the pass runs, so a node selected after scheduling
                    // keeps its gizmo.
                    foreach (var n in nodes)
                    {
                        if (n.IsSelected)
                            continue;
                        foreach (var id in DynamoToolHelper.GetManipulatorGizmoIdentifiers(n.AstIdentifierBase))
                        {
                            preview.DeleteGeometryForIdentifier(id, shouldDraw: true);
                        }
                    }
                }
                catch (Exception ex)
                {
                    // Catching here keeps an exception from escaping onto the dispatcher thread,
                    // where nothing else handles it.
                    DynamoToolHelper.DynamoConsoleLog(
                        "Failed to remove orphaned manipulator gizmos: " + ex.Message,
                        true);
                }
            };
            // BeginInvoke returns at once, and the pass runs later when the dispatcher reaches
            // Background-priority work.
            beginInvoke.Invoke(dispatcher, [priority, sweep]);
        }

        // WindowsBase's Dispatcher / DispatcherPriority are reached via reflection; when
        // WindowsBase cannot be resolved the lookup yields null and no sweep is scheduled.
        private static readonly Lazy<(
            MethodInfo fromThread,
            MethodInfo beginInvoke,
            object priority)?> dispatcherApi = new(() =>
            {
                Type? dispatcherType = Type.GetType(
                    "System.Windows.Threading.Dispatcher, WindowsBase");
                Type? priorityType = Type.GetType(
                    "System.Windows.Threading.DispatcherPriority, WindowsBase");
                if (dispatcherType is null || priorityType is null)
                {
                    return null;
                }
                var fromThread = dispatcherType.GetMethod(
                    "FromThread",
                    BindingFlags.Public | BindingFlags.Static,
                    [typeof(Thread)]);
                // The exact parameter types pick the BeginInvoke(DispatcherPriority, Delegate)
                // overload among its several overloads.
                var beginInvoke = dispatcherType.GetMethod(
                    "BeginInvoke",
                    BindingFlags.Public | BindingFlags.Instance,
                    [priorityType, typeof(Delegate)]);
                if (fromThread is null || beginInvoke is null)
                {
                    return null;
                }
                // Enum.Parse returns the Background member boxed as the priority type, so it can
                // go straight into BeginInvoke's object[] arguments.
                return (fromThread, beginInvoke, Enum.Parse(priorityType, "Background"));
            });
    }
}
