/*
 * Removes leftover manipulator gizmo geometry from the background preview for nodes touched by an
 * MCP mutation. The removal is queued on the current thread's WPF dispatcher at Background
 * priority, using dispatcher methods found by reflection once and cached. If no view model,
 * preview, dispatcher type or dispatcher for this thread is available, nothing is scheduled.
 * Failures during the sweep go to the Dynamo console instead of propagating.
 */
using System.Reflection;
using Dynamo.Graph.Nodes;

namespace Dynamo.MCP.Server.Common
{
    /// <summary>
    /// Bridges MCP mutations to the preview geometry cache. The WPF dispatcher used to queue the
    /// sweep is resolved by reflection rather than referenced.
    /// </summary>
    internal static class ManipulatorGizmoInterop
    {
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        internal static void ScheduleOrphanGizmoSweep(IReadOnlyList<NodeModel> nodes)
        {
            Dynamo.ViewModels.DynamoViewModel? viewModel;
            // An ApplicationException while reaching the view model is treated as no view model,
            // so the sweep is skipped.
            try
            {
                viewModel = DynamoToolHelper.PlayerHost?.DynamoViewModel;
            }
            catch (ApplicationException)
            {
                return;
            }

            var preview = viewModel?.BackgroundPreviewViewModel;
            var dispatcher = dispatcherApi.Value;
            if (preview == null || dispatcher == null)
            {
                return;
            }

            // Dispatcher.FromThread yields null for a thread without a dispatcher, so calls from a
            // non-UI thread schedule nothing.
            var current = dispatcher.Value.fromThread.Invoke(null, new object[] { Thread.CurrentThread });
            if (current == null)
            {
                return;
            }

            // Queued rather than run inline: the caller is still inside MCPAppModel.ProcessRequest.
            System.Action act = () =>
            {
                try
                {
                    // Selected nodes keep their manipulators; only unselected nodes have theirs removed.
                    foreach (var node in nodes)
                    {
                        if (node.IsSelected)
                        {
                            continue;
                        }
                        foreach (var identifier in DynamoToolHelper.GetManipulatorGizmoIdentifiers(node.AstIdentifierBase))
                        {
                            preview.DeleteGeometryForIdentifier(identifier, true);
                        }
                    }
                }
                catch (Exception ex)
                {
                    DynamoToolHelper.DynamoConsoleLog($"Failed to remove orphaned manipulator gizmos: {ex.Message}", true);
                }
            };

            // BeginInvoke returns at once. The selection check inside the action therefore sees
            // node state when the action runs, not when it was queued.
            dispatcher.Value.beginInvoke.Invoke(current, new object[] { dispatcher.Value.background, act });
        }

        /// <summary>
        /// Lazy computes this once; a null result is cached too, so a failed lookup is not retried.
        /// </summary>
        private static readonly Lazy<(MethodInfo fromThread, MethodInfo beginInvoke, object background)?> dispatcherApi = new Lazy<(MethodInfo fromThread, MethodInfo beginInvoke, object background)?>(() =>
        {
            var dispatcherType = Type.GetType("System.Windows.Threading.Dispatcher, WindowsBase");
            var priorityType = Type.GetType("System.Windows.Threading.DispatcherPriority, WindowsBase");
            if (dispatcherType == null || priorityType == null)
            {
                return null;
            }

            var fromThread = dispatcherType.GetMethod("FromThread", BindingFlags.Public | BindingFlags.Static, new Type[] { typeof(Thread) });
            // The signature match picks the (priority, delegate) overload, which fixes the
            // argument order used when invoking it.
            var beginInvoke = dispatcherType.GetMethod("BeginInvoke", BindingFlags.Public | BindingFlags.Instance, new[] { priorityType, typeof(Delegate) });
            if (fromThread == null || beginInvoke == null)
            {
                return null;
            }
            // Enum.Parse returns the boxed Background value of the reflected priority type, ready
            // to pass through reflection.
            return (fromThread, beginInvoke, Enum.Parse(priorityType, "Background"));
        });
    }
}
