using Dynamo.Graph.Workspaces;
using Dynamo.Models;
using Dynamo.Utilities;

namespace Dynamo.MCP.Server.Common
{
    /// <summary>
    /// Reports whether the graph can be undone/redone, read off the current workspace.
    /// </summary>
    internal static class UndoStackProbe
    {
        /// <summary>True when Dynamo has an operation it can undo; null when no workspace.</summary>
        internal static bool? CanUndo()
        {
            // The null-conditional turns a missing workspace into null, keeping "no workspace"
            // apart from "nothing to undo".
            return DynamoToolHelper.GetCurrentWorkspace()?.CanUndo;
        }

        /// <summary>True when an undone operation can be redone; null when no workspace.</summary>
        internal static bool? CanRedo()
        {
            return DynamoToolHelper.GetCurrentWorkspace()?.CanRedo;
        }
    }
}
