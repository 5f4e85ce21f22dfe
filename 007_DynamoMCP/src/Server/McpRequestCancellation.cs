using System;
using System.Collections.Generic;

namespace Dynamo.MCP.Server
{
    /// <summary>
    /// Handles graph-run cancellation notifications separately from tool dispatch so
    /// cancellation can be observed while a run_* request is still executing.
    /// </summary>
    internal static class McpRequestCancellation
    {
        /// <summary>
        /// Only these tools synchronously execute a Dynamo graph. Notifications for
        /// unrelated in-flight tools are ignored by design.
        /// </summary>
        internal static readonly IReadOnlySet<string> GraphRunTools =
            new HashSet<string>(StringComparer.Ordinal)
            {
                "run_workspace",
                "run_graph_from_path",
                "run_graph_from_json",
            };

        /// <summary>
        /// Begin, Complete and TryCancel can run on different threads, because a cancellation must
        /// be seen while a run_* call is still executing. Every read and write of inFlightToolCalls
        /// happens under this lock.
        /// </summary>
        private static readonly object gate = new object();

        // Keyed by (client, raw JSON id); the value is the tool name of the call.
        private static readonly Dictionary<(string ClientId, string Id), string> inFlightToolCalls =
            new Dictionary<(string ClientId, string Id), string>();

        /// <summary>
        /// Register a non-empty request id before tool execution.
        /// </summary>
        internal static bool Begin(
            string clientId,
            string requestIdKey,
            string toolName)
        {
            // With an empty id or tool name nothing is registered, so a later TryCancel for that
            // call can never match it.
            if (string.IsNullOrEmpty(requestIdKey) || string.IsNullOrEmpty(toolName))
            {
                return false;
            }

            lock (gate)
            {
                // TryAdd returns false for a duplicate (client, id) pair. The tool name registered
                // first is kept.
                return inFlightToolCalls.TryAdd(Key(clientId, requestIdKey), toolName);
            }
        }

        /// <summary>
        /// Remove a request id once its call has finished.
        /// </summary>
        internal static void Complete(
            string clientId,
            string requestIdKey)
        {
            lock (gate)
            {
                // Removing an unknown key does nothing. Calling Complete twice, or without Begin,
                // has no effect.
                inFlightToolCalls.Remove(Key(clientId, requestIdKey));
            }
        }

        /// <summary>
        /// Cancel the matching run only when the request is registered and a graph-run
        /// tool. Duplicate or already-complete ids are intentionally ignored.
        /// </summary>
        internal static bool TryCancel(
            string clientId,
            string requestIdKey,
            Action cancelRun)
        {
            ArgumentNullException.ThrowIfNull(cancelRun);

            if (string.IsNullOrEmpty(requestIdKey))
            {
                return false;
            }

            lock (gate)
            {
                if (!inFlightToolCalls.TryGetValue(
                        Key(clientId, requestIdKey),
                        out var toolName) ||
                    !GraphRunTools.Contains(toolName))
                {
                    return false;
                }

                // The callback runs while the lock is held. A concurrent Complete for the same id
                // waits until it returns. The entry stays registered until Complete removes it.
                cancelRun();
                return true;
            }
        }

        internal static int InFlightCountForTests
        {
            get
            {
                lock (gate)
                {
                    return inFlightToolCalls.Count;
                }
            }
        }

        internal static void ResetForTests()
        {
            lock (gate)
            {
                inFlightToolCalls.Clear();
            }
        }

        private static (string ClientId, string Id) Key(
            string clientId,
            string requestIdKey)
        {
            // A null client id maps to the empty string, so all calls without a client share one
            // key space.
            return (clientId ?? string.Empty, requestIdKey);
        }
    }
}
