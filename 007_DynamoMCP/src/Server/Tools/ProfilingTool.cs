using System;
using System.ComponentModel;
using Dynamo.Logging;
using Dynamo.MCP.Data.OutputResponses;
using Dynamo.MCP.Server.Common;
using Dynamo.MCP.Tools;
using Dynamo.Models;
using ModelContextProtocol.Server;

namespace Dynamo.MCP.Server.Tools
{
    /// <summary>
    /// MCP tool that times every node of one run. The body marshals its own steps to the UI
    /// thread around the run, so the tool does not run inside RunAction.
    /// </summary>
    [McpServerToolType]
    public sealed class ProfilingTool
    {
        [McpServerTool(Name = "profile_workspace", ReadOnly = false, Destructive = true, Idempotent = false, OpenWorld = false)]
        // Runs the graph and may switch its run mode, but edits nothing that undo would revert.
        [DoesNotRecordUndo]
        [Description("Run the graph once with profiling on and return each node's execution time, slowest first, plus the total. " +
            "Only on the user's clear request: their explicit ask to profile or time the graph is the approval, so pass approved: true; without it nothing runs. " +
            "An Automatic graph is switched to Manual and left there (runModeSwitched, originalRunMode); Periodic graphs are refused.")]
        public static string ProfileWorkspace(
            [Description("True only when the user asked for profiling or agreed to it.")] bool approved = false,
            [Description("How many of the slowest nodes to list, 1-200. Default 10.")] int topN = ProfilingInternals.DefaultTopN)
        {
            if (!approved)
                return new ProfileWorkspaceResponse(false, ProfilingInternals.ApprovalRequiredMessage).ToString();
            if (!DynamoToolHelper.IsDynamoStateValid(DynamoModel.DynamoModelState.StartedUIless, true, out var stateError))
                return new ProfileWorkspaceResponse(false, stateError).ToString();

            Analytics.TrackEvent(Actions.Run, "MCP", "profile_workspace", 1);
            return ProfilingInternals.ProfileWorkspaceInternal(Math.Min(topN, ProfilingInternals.MaxTopN)).ToString();
        }
    }
}
