/*
 * Exposes tail_dynamo_log as an MCP tool. Inside DynamoToolHelper.RunAction it first checks
 * Dynamo's model state, then records an analytics start event, and then hands the actual log
 * reading to DynamoLogToolInternal.TailDynamoLogInternal. If the state check fails, the reply is a
 * TailDynamoLogResponse carrying the error, so both paths produce a string reply.
 */
using System.ComponentModel;
using ModelContextProtocol.Server;
using Dynamo.Logging;
using Dynamo.Models;
using Dynamo.MCP.Data;
using Dynamo.MCP.Data.InputModels;
using Dynamo.MCP.Data.OutputResponses;
using Dynamo.MCP.Server.Common;

namespace Dynamo.MCP.Server.Tools
{
    /// <summary>
    /// MCP tool that reads the tail of Dynamo's session log.
    /// </summary>
    [McpServerToolType]
    public sealed class DynamoLogTool
    {
        /// <summary>
        /// Tail Dynamo's in-memory session log.
        /// </summary>
        /// <param name="options">
        /// Optional <see cref="TailDynamoLogArgs"/>: maximum line count (capped at 2000; default 100 when omitted)
        /// and optional substring filter. The filter is not a severity level — the in-memory
        /// log has no ERROR/WARN tags. Tail does not require an open workspace.
        /// </param>
        [McpServerTool(
            Name = "tail_dynamo_log",
            ReadOnly = true,
            Destructive = false,
            Idempotent = true,
            OpenWorld = false)]
        [Description(
            "Read the tail of Dynamo's in-memory session log. " +
            "Use after a tool call fails unexpectedly, after loading a graph, or when the " +
            "user reports something other tools cannot explain. Returns the most recent log " +
            "lines (default 100, hard maximum 2000; asking for more is capped to 2000). Large " +
            "logs are truncated with an explicit 'truncated' flag that is always present " +
            "(true or false). Optional 'filter' is a case-insensitive substring, not a severity " +
            "level -- the in-memory log has no ERROR/WARN tags. Also returns 'logPath' (on-disk " +
            "file) and 'startupNotifications' -- Dynamo LogNotification / library-load toasts " +
            "only. startupNotifications is not Workspace References: uninstalled graph package " +
            "dependencies (missing-package dialog, names like Crumple) do not appear there. " +
            "Unresolved custom nodes typically show in logLines as " +
            "'Unable to create instance of custom node with id: <guid>' with no package name. " +
            "For node warning/error text on the canvas, prefer get_workspace_warnings. " +
            "Does not require an open workspace.")]
        public static string TailDynamoLog([Description(
            "Optional. Controls how many trailing log lines to return (default 100, max 2000) " +
            "and an optional substring filter. Omit to use defaults (last 100 lines, no filter)."
        )]
        TailDynamoLogArgs options = null)
        {
            // Both branches of the lambda return a string, and the tool's reply is read back
            // through the Result of RunAction's return value.
            var result = DynamoToolHelper.RunAction(() =>
            {
                // When this check fails, toolError holds the reason, and the method returns before
                // any analytics event is sent or the log is read.
                if (!DynamoToolHelper.IsDynamoStateValid(
                        DynamoModel.DynamoModelState.StartedUIless, false, out var toolError))
                {
                    // The explicit string conversion turns the failed response, with its false
                    // flag and the error, into the tool's reply.
                    return (string)new TailDynamoLogResponse(false, toolError);
                }

                // This runs only after the state check passes, so calls rejected for an invalid
                // state are not counted.
                Analytics.TrackEvent(
                    Actions.Start,
                    "MCP",
                    "tail_dynamo_log",
                    1);

                // options is passed on unchanged and may be null when the caller omits it.
                return Dynamo.MCP.Tools.DynamoLogToolInternal.TailDynamoLogInternal(options);
            }).Result;

            return result;
        }
    }
}
