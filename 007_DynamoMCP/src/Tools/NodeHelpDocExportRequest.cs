/*
 * Immutable settings record for exporting one node's help document and optional images.
 */
namespace Dynamo.MCP.Tools
{
    internal sealed record NodeHelpDocExportRequest(
        string NodeName,
        string Description,
        string OutputDir,
        bool IncludeCanvasImage,
        bool IncludeBackground3DImage,
        bool IncludeExampleGraph,
        bool Overwrite,
        int MaxImageDimension);
}
