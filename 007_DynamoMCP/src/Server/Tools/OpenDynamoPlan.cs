namespace Dynamo.MCP.Server.Tools;

/// <summary>
/// How open_dynamo proceeds (see DynamoUiInternal.DecidePlan).
/// </summary>
internal enum OpenDynamoPlan
{
    /// <summary>The UI is already up; nothing to do.</summary>
    AlreadyOpen,

    /// <summary>No launcher can start the UI for this host.</summary>
    UnsupportedHost,

    /// <summary>The current workspace is a custom node, which is not reopened.</summary>
    UnsupportedWorkspace,

    /// <summary>No graph is open: start the UI with an empty graph.</summary>
    OpenWithoutGraph,

    /// <summary>The graph is saved and unchanged: reopen it from its file.</summary>
    OpenSavedGraph,

    /// <summary>The graph has no file or unsaved changes: keep a recovery copy, then reopen it.</summary>
    OpenUnsavedGraph,
}
