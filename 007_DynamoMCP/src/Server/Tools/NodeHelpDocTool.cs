/*
 * Exposes one MCP tool that exports a node help doc (markdown, optional screenshots and an
 * optional example graph). The method runs a fixed chain of guards, each of which returns a
 * failure ExportNodeHelpDocResponse as soon as it fails. First it validates the arguments and
 * resolves the output folder, then it turns the screenshot choice into two flags and decides from
 * them, together with includeExampleGraph, whether the Dynamo UI is needed. It then checks the
 * model state at the level that need calls for and confirms a Dynamo view exists before
 * screenshots. Only after every guard passes does it record analytics and hand one
 * NodeHelpDocExportRequest to NodeHelpDocToolInternal.ExportNodeHelpDocInternal. Unlike the
 * connection tools, nothing here is wrapped in DynamoToolHelper.RunAction.
 */
using System.ComponentModel;
using Dynamo.Logging;
using Dynamo.MCP.Data.InputModels;
using Dynamo.Models;
using Dynamo.MCP.Data.OutputResponses;
using Dynamo.MCP.Server;
using Dynamo.MCP.Server.Common;
using Dynamo.MCP.Tools;
using ModelContextProtocol.Server;

namespace Dynamo.MCP.Server.Tools
{
    /// <summary>
    /// The attribute makes the ModelContextProtocol server discover this class's static tool
    /// methods.
    /// </summary>
    [McpServerToolType]
    public sealed class NodeHelpDocTool
    {
        /// <summary>
        /// Authors a node help doc (markdown + screenshots + example graph) in the layout Dynamo's Documentation Browser and <c>get_node_help</c> read.
        /// </summary>
        /// <param name="nodeName">The node's creationName or a custom node's function GUID. Required.</param>
        /// <param name="description">Markdown for the doc's "In Depth" section. Required.</param>
        /// <param name="outputDir">Absolute local folder; omit for the default folder.</param>
        /// <param name="includeScreenshot">Which view(s) to embed: none, canvas, background3d, or both. Defaults to canvas.</param>
        /// <param name="includeExampleGraph">Also save the current workspace as the example graph. Defaults to true.</param>
        /// <param name="overwrite">Replace existing files for this node, or export one that loses to another doc. Defaults to false.</param>
        /// <param name="maxImageDimension">Long-edge cap, in pixels, on the embedded screenshots. Defaults to 1600.</param>
        [McpServerTool(Name = "export_node_help_doc", ReadOnly = false, Destructive = true, Idempotent = false, OpenWorld = false)]
        // Writes files to disk but never touches the open workspace, so no undo is recorded for this tool.
        [DoesNotRecordUndo]
        [
            Description(@"Export an authored help doc for a Dynamo node: its 'In Depth' text, screenshots and an example graph, written in the layout Dynamo's Documentation Browser and get_node_help read.

                    PREREQUISITES:
                    - The node must be loaded in this session. Pass its creationName from get_nodes_info; the @signature may be omitted when only one overload has that name.
                    - Screenshots and the example graph need the Dynamo UI and a Home workspace: first build (and run) a small graph that demonstrates the node. With includeScreenshot none and includeExampleGraph false only the markdown is written, which also works headless.

                    BEST PRACTICES:
                    - Ask the user before exporting: it writes files. By default a package node's doc goes to that package's doc folder (which a package update or reinstall replaces), and a core or host node's doc to DynamoMCP's own folder under Dynamo's user data folder; outputDir writes anywhere. An outputDir that is a <DynamoCore>\<locale>\fallback_docs folder writes into Dynamo's install folder: only do that on purpose, e.g. on a dev or CI build.
                    - Call get_node_help first to see whether the node already has a doc.
                    - Write 'description' as the markdown body of the In Depth section (what the node does, its inputs and outputs, how the example uses it). It must not contain '___', an '## Example File' heading or the letters 'img' (the Documentation Browser hooks its image controls onto the first line containing 'img', even without a screenshot).

                    BEHAVIOR:
                    - Writes {stem}.md, {stem}_img.png (the canvas, or the 3D preview when that is the only image), {stem}_3d_img.png (with both) and {stem}.dyn. The stem is the node's qualified name, hashed when it cannot be a file name. The markdown is written last, and a failed export leaves nothing half-written.
                    - Screenshots are captured like export_screenshot (canvas: full graph extent with the selection cleared; background3d: zoomed to fit all geometry, then the camera is restored) and downscaled to maxImageDimension (default 1600 px long edge).
                    - The example graph is a copy of the current workspace (new id, named after the node). The workspace itself, its file name and its unsaved state are not changed.
                    - Refuses to replace existing files, or to export a doc that would take precedence over the node's existing doc elsewhere, unless overwrite is true. overwrite irreversibly replaces those files.
                    - Afterwards get_node_help and dynamo://node-help return the exported text and example graph for the full creationName and the nodeName passed; 'roundTripVerified' confirms it, and the message names the names that return it (without the @signature a sibling overload's doc may still win; errors say so). 'docBrowserVisible' and 'docBrowserNote' say whether Dynamo's Documentation Browser shows the doc: it does not read core-node docs outside Dynamo's install folder, and it picks up new package docs only after a restart."
            )
        ]
        public static string ExportNodeHelpDoc(
            [Description("The node's creationName, with or without the @signature (same addressing as get_node_help), e.g. \"Autodesk.DesignScript.Geometry.Curve.Extrude@double\"; a custom node's function GUID or a node type name (e.g. \"Dynamo.Graph.Nodes.CodeBlockNodeModel\" for \"Code Block\") also works.")] string nodeName,
            [Description("Required. Markdown body of the node's \"In Depth\" section (a leading \"## In Depth\" heading is dropped). Max 20000 characters; no '___', no '## Example File' heading and no 'img'.")] string description,
            [Description("Optional absolute local folder for the doc (Desktop/Documents aliases, %VAR% and ~ accepted; network and device paths are refused). Omit for the default: the owning package's doc folder, else DynamoMCP's folder under Dynamo's user data folder. A <DynamoCore>\\<locale>\\fallback_docs folder gets Dynamo's core layout (images and .dyn in the sibling NodeHelpSharedDocs); that writes into Dynamo's install folder, so pass it only on purpose (e.g. a dev or CI build).")] string outputDir = null,
            [Description("Screenshots to embed: 'none', 'canvas' (default), 'background3d' or 'both' (canvas first, then the 3D preview).")] NodeHelpScreenshot includeScreenshot = NodeHelpScreenshot.canvas,
            [Description("Also save the current workspace as the doc's example graph ({stem}.dyn). Default true; needs a Home workspace.")] bool includeExampleGraph = true,
            [Description("Replace existing doc files, and export even when another doc for this node exists elsewhere. Irreversible. Default false.")] bool overwrite = false,
            [Description("Long-edge cap in pixels for embedded screenshots, 256-4096. Default 1600. Never upscales.")] int maxImageDimension = 1600)
        {
            // Validation comes before any state check, so bad arguments are reported even in a
            // session that would fail later. A non-null return is the error text, and
            // resolvedOutputDir is only used once this passes.
            string validationMessage = NodeHelpDocToolInternal.ValidateArguments(
                nodeName, description, includeScreenshot, maxImageDimension, outputDir, out string resolvedOutputDir);
            // Returning here means no flags, state checks or analytics run for invalid input.
            if (validationMessage != null)
                return new ExportNodeHelpDocResponse(success: false, message: validationMessage);

            // The two booleans drive both the UI decision below and the request, so the enum is
            // not read again after this point.
            var (snapshotCanvas, snapshot3d) = NodeHelpDocToolInternal.GetScreenshotFlags(includeScreenshot);

            // Screenshots and the example graph both need the Dynamo UI.
            bool needsDynamoView = snapshotCanvas || snapshot3d || includeExampleGraph;

            // A headless session can only export the markdown.
            if (needsDynamoView && DynamoToolHelper.GetDynamoModel()?.State == DynamoModel.DynamoModelState.StartedUIless)
                return new ExportNodeHelpDocResponse(success: false, message: "export_node_help_doc needs the Dynamo UI for screenshots and the example graph; this session has no Dynamo view (headless/CLI). Pass includeScreenshot: none and includeExampleGraph: false to export the markdown only.");

            // Anything that needs the UI requires the UI to be started; the markdown alone works headless.
            DynamoModel.DynamoModelState requiredState = needsDynamoView
                ? DynamoModel.DynamoModelState.StartedUI
                : DynamoModel.DynamoModelState.StartedUIless;
            // For example, includeScreenshot none with includeExampleGraph false gives
            // needsDynamoView false, so this checks StartedUIless with dynamoView false. Any
            // screenshot or the example graph requires StartedUI with dynamoView true. A headless
            // model needing the UI has already been turned away above.
            bool isValid = DynamoToolHelper.IsDynamoStateValid(
                state: requiredState,
                dynamoView: needsDynamoView,
                out string message);

            // The out message from the state check becomes the failure text unchanged.
            if (!isValid)
                return new ExportNodeHelpDocResponse(success: false, message: message);

            // This extra view check only applies when a screenshot flag is set. An export with
            // includeScreenshot none and includeExampleGraph true is not stopped here, even though
            // the message mentions the example graph.
            if ((snapshotCanvas || snapshot3d) && !DynamoViewImageInterop.HasDynamoView())
                return new ExportNodeHelpDocResponse(
                    success: false,
                    message: "export_node_help_doc needs the Dynamo UI for screenshots and the example graph; this session has no Dynamo view (headless/CLI). Pass includeScreenshot: none and includeExampleGraph: false to export the markdown only.");

            // Logged only after every guard has passed, so rejected calls are not counted. The
            // value is always 1.
            Analytics.TrackEvent(Actions.Changed, "MCP", "export_node_help_doc", value: 1);

            // The node name is trimmed of surrounding whitespace, while the description is passed
            // exactly as given. The folder is the one resolved during validation, not the raw
            // outputDir argument.
            var request = new NodeHelpDocExportRequest(
                nodeName.Trim(),
                description,
                resolvedOutputDir,
                snapshotCanvas,
                snapshot3d,
                includeExampleGraph,
                overwrite,
                maxImageDimension);

            // The internal export's response is returned directly, with no edit/run status
            // attached, because the workspace itself is not edited.
            return NodeHelpDocToolInternal.ExportNodeHelpDocInternal(request);
        }
    }
}
