/*
 * Supplies the two operations the node-help export calls into: one captures a workspace image to a
 * file, the other fetches a workspace's JSON. ExportResolved calls them through this object
 * instead of directly, so another instance can stand in for them. Default holds the real calls.
 */
using System;
using System.Collections.Generic;
using Common = Dynamo.MCP.Server.Common;

namespace Dynamo.MCP.Tools;

/// <summary>
/// Pairs a staged file with the final path it is moved to.
/// </summary>
internal sealed record StagedFile(string StagedPath, string FinalPath);

/// <summary>
/// Describes the outcome of committing staged files to their final destinations.
/// </summary>
internal sealed record CommitOutcome(bool Success,
    string Error,
    IReadOnlyList<string> Written,
    bool Overwrote,
    IReadOnlyList<string> Warnings);

internal sealed class NodeHelpDocExportDependencies
{
    internal required Func<Common.WorkspaceImageSource, string, int, Common.WorkspaceImageCaptureResult> CaptureImage
    {
        get;
        init;
    }

    internal required Func<Guid, (string Path, string WorkspaceJson)> GetWorkspaceJson
    {
        get;
        init;
    }

    /// <summary>
    /// The capture always passes the second CaptureOptions flag as true only for the Background3D
    /// source. The JSON read runs through RunOnUiThread, so it can throw TimeoutException.
    /// </summary>
    internal static NodeHelpDocExportDependencies Default { get; } = new()
    {
        CaptureImage = (source, destination, maxDimension) =>
            Common.WorkspaceImageCapture.CaptureToFile(
                source,
                destination,
                maxDimension,
                new Common.CaptureOptions(
                    true,
                    source == Common.WorkspaceImageSource.Background3D,
                    true),
                true),
        GetWorkspaceJson = workspaceGuid =>
            NodeHelpDocToolInternal.RunOnUiThread(() => Common.NodeDocLocator.GetWorkspaceJson(workspaceGuid))
    };
}
