/*
 * Records that name the directories searched for node help documents: optional core fallback and
 * user export folders, plus per-package doc folders that each list custom node IDs with relative
 * paths.
 */
using System;
using System.Collections.Generic;

namespace Dynamo.MCP.Server.Resources
{
    internal sealed record NodeHelpDocRoots(
        string? CoreFallbackDocsDir,
        string? UserExportDir,
        IReadOnlyList<PackageDocRoot> Packages)
    {
        /// <summary>
        /// Shared instance with no directories and zero packages.
        /// </summary>
        internal static readonly NodeHelpDocRoots Empty = new(null, null, Array.Empty<PackageDocRoot>());
    }

    internal sealed record PackageDocRoot(
        string PackageName,
        string DocDirectory,
        IReadOnlyList<(Guid NodeId, string RelativePath)> CustomNodes);
}
