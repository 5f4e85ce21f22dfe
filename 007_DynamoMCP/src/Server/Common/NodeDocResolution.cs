namespace Dynamo.MCP.Server.Common;

/// <summary>
/// Outcome of node documentation resolution. Deliberately Dynamo-free
/// (string/bool/Guid only) so it can be constructed directly in unit tests.
/// </summary>
/// <param name="CreationName">Node name used to construct/place the node.</param>
/// <param name="Mqn">Qualified name of the node the document belongs to.</param>
/// <param name="DisplayName">Human-readable node name.</param>
/// <param name="PackageName">Name of the respective package, or null when not a package node.</param>
/// <param name="PackageDocDirectory">Package documentation directory path, or null when not a package node.</param>
/// <param name="UserDataDirectory">The user data directory.</param>
/// <param name="DynamoCoreDirectory">The directory containing the base documentation files.</param>
/// <param name="CultureName">The culture name.</param>
/// <param name="IsHomeWorkspace">True when the node lives in the home workspace.</param>
/// <param name="WorkspaceHasInstance">
/// True when at least one instance of this node type exists in the current workspace.
/// </param>
/// <param name="WorkspaceGuid">Guid of the workspace containing the node.</param>
internal sealed record NodeDocResolution(
    string CreationName,
    string Mqn,
    string DisplayName,
    string? PackageName,
    string? PackageDocDirectory,
    string UserDataDirectory,
    string DynamoCoreDirectory,
    string CultureName,
    bool IsHomeWorkspace,
    bool WorkspaceHasInstance,
    Guid WorkspaceGuid);
