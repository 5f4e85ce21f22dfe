/*
 * Exposes a single MCP tool that exports a Dynamo node's help doc by gating the call and then
 * handing it to NodeHelpDocToolInternal. Arguments are validated first, so bad input is reported
 * even in a headless session. The screenshot choice and includeExampleGraph then decide whether
 * the Dynamo UI is needed, which selects the required model state and whether a Dynamo view must
 * exist. Only after every gate passes is an analytics event sent and a request built for the
 * internal exporter. Every early exit returns a failed ExportNodeHelpDocResponse, converted to
 * string like the final result.
 */
using System.ComponentModel;
using Dynamo.Graph.Nodes;
using Dynamo.Logging;
using Dynamo.MCP.Data.InputModels;
using Dynamo.MCP.Data.OutputResponses;
using Dynamo.MCP.Server.Common;
using Dynamo.MCP.Tools;
using Dynamo.Models;
using ModelContextProtocol.Server;

namespace Dynamo.MCP.Server.Tools
{
    /// <summary>
    /// Marks the class so the ModelContextProtocol server can find and register the static tool
    /// method it contains.
    /// </summary>
    [McpServerToolType]
    public sealed class NodeHelpDocTool
    {
        /// <summary>
        /// These flags are hints reported to MCP clients. The method says it writes files, can
        /// replace them, and may not give the same result when called again.
        /// </summary>
        [McpServerTool(
            Name = "export_node_help_doc",
            ReadOnly = false,
            Destructive = true,
            Idempotent = false,
            OpenWorld = false
        )]
        [Description(@"Export an authored help doc for a Dynamo node: its 'In Depth' text, screenshots and an example graph, written in the layout Dynamo's Documentation Browser and get_node_help read.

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
                    - Afterwards get_node_help and dynamo://node-help return the exported text and example graph for the full creationName and the nodeName passed; 'roundTripVerified' confirms it, and the message names the names that return it (without the @signature a sibling overload's doc may still win; errors say so). 'docBrowserVisible' and 'docBrowserNote' say whether Dynamo's Documentation Browser shows the doc: it does not read core-node docs outside Dynamo's install folder, and it picks up new package docs only after a restart.")]
        public static string ExportNodeHelpDoc(
            [Description("The node's creationName, with or without the @signature (same addressing as get_node_help), e.g. \"Autodesk.DesignScript.Geometry.Curve.Extrude@double\"; a custom node's function GUID or a node type name (e.g. \"Dynamo.Graph.Nodes.CodeBlockNodeModel\" for \"Code Block\") also works.")]
            string nodeName,
            [Description("Required. Markdown body of the node's \"In Depth\" section (a leading \"## In Depth\" heading is dropped). Max 20000 characters; no '___', no '## Example File' heading and no 'img'.")]
            string description,
            [Description("Optional absolute local folder for the doc (Desktop/Documents aliases, %VAR% and ~ accepted; network and device paths are refused). Omit for the default: the owning package's doc folder, else DynamoMCP's folder under Dynamo's user data folder. A <DynamoCore>\\<locale>\\fallback_docs folder gets Dynamo's core layout (images and .dyn in the sibling NodeHelpSharedDocs); that writes into Dynamo's install folder, so pass it only on purpose (e.g. a dev or CI build).")]
            string? outputDir = null,
            [Description("Screenshots to embed: 'none', 'canvas' (default), 'background3d' or 'both' (canvas first, then the 3D preview).")]
            NodeHelpScreenshot includeScreenshot = NodeHelpScreenshot.canvas,
            [Description("Also save the current workspace as the doc's example graph ({stem}.dyn). Default true; needs a Home workspace.")]
            bool includeExampleGraph = true,
            [Description("Replace existing doc files, and export even when another doc for this node exists elsewhere. Irreversible. Default false.")]
            bool overwrite = false,
            [Description("Long-edge cap in pixels for embedded screenshots, 256-4096. Default 1600. Never upscales.")]
            int maxImageDimension = 1600)
        {
            // Cheap input validation runs before the UI gate.
            string? error = NodeHelpDocToolInternal.ValidateArguments(
                nodeName, description, includeScreenshot, maxImageDimension, outputDir, out string normalizedScreenshot);
            // A non-null error means validation failed. Returning here, before any state check,
            // keeps argument errors ahead of UI or session errors, and normalizedScreenshot is
            // only used once this check passes.
            if (error != null)
            {
                // The cast uses the response type's own explicit conversion to string, which
                // produces the text the tool returns.
                return (string)new ExportNodeHelpDocResponse(false, error);
            }

            (bool wantsCanvas, bool wants3D) = NodeHelpDocToolInternal.GetScreenshotFlags(includeScreenshot);
            // With both screenshot flags false and includeExampleGraph false, needsUi is false,
            // and the markdown-only export can go ahead in a UI-less session.
            bool needsUi = wantsCanvas || wants3D || includeExampleGraph;

            // Headless gate, so a CLI session gets a clean explanation.
            if (needsUi && DynamoToolHelper.GetDynamoModel()?.State == DynamoModel.DynamoModelState.StartedUIless)
            {
                // This runs only when a model exists and was started UI-less. If GetDynamoModel
                // returns null, the null-conditional skips this gate and the state check below
                // reports the problem instead.
                return (string)new ExportNodeHelpDocResponse(false,
                    "export_node_help_doc needs the Dynamo UI for screenshots and the example graph; this session has no Dynamo view (headless/CLI). Pass includeScreenshot: none and includeExampleGraph: false to export the markdown only.");
            }

            // Example: includeScreenshot canvas sets wantsCanvas, so needsUi is true and StartedUI
            // is required. With no screenshots and no example graph, StartedUIless is passed
            // instead.
            DynamoModel.DynamoModelState requiredState = needsUi
                ? DynamoModel.DynamoModelState.StartedUI
                : DynamoModel.DynamoModelState.StartedUIless;
            // Whatever message IsDynamoStateValid gives back in stateError is returned to the
            // caller unchanged.
            if (!DynamoToolHelper.IsDynamoStateValid(requiredState, needsUi, out string stateError))
            {
                return (string)new ExportNodeHelpDocResponse(false, stateError);
            }

            // No Dynamo view for the screenshots: say the same thing as the gate above.
            if ((wantsCanvas || wants3D) && !DynamoViewImageInterop.HasDynamoView())
            {
                // The model state can be valid while no Dynamo view is reachable. This check
                // covers screenshots only, and it reuses the headless message so the caller gets
                // the same advice either way.
                return (string)new ExportNodeHelpDocResponse(false,
                    "export_node_help_doc needs the Dynamo UI for screenshots and the example graph; this session has no Dynamo view (headless/CLI). Pass includeScreenshot: none and includeExampleGraph: false to export the markdown only.");
            }

            // The event is recorded only after every gate passes but before the export runs, so an
            // export that later fails inside the internal step is still counted.
            Analytics.TrackEvent(Actions.Export, "MCP", "export_node_help_doc", 1);
            // Only nodeName is trimmed here; description and outputDir are passed on as given. The
            // request carries both the normalized screenshot name from validation and the two
            // derived flags.
            var request = new NodeHelpDocExportRequest(
                nodeName.Trim(),
                description,
                normalizedScreenshot,
                wantsCanvas,
                wants3D,
                includeExampleGraph,
                overwrite,
                maxImageDimension,
                outputDir: outputDir);
            // The internal exporter's result is converted to the returned string the same way as
            // the failure responses above.
            return (string)NodeHelpDocToolInternal.ExportNodeHelpDocInternal(request);
        }
    }
}
