namespace Dynamo.MCP.Server.Common;

/// <summary>
/// One serialization of a workspace kept for paging: every page is cut from <see cref="Json"/> at
/// <see cref="PageStarts"/>, so pages of one snapshot never mix serializations.
/// </summary>
internal sealed record GraphJsonSnapshot(
    Guid Id,
    string Json,
    IReadOnlyList<int> PageStarts,
    string WorkspaceName,
    string? FileName)
{
    internal int TotalPages => PageStarts.Count;
}
