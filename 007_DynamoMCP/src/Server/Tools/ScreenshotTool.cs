/*
 * Exports the canvas or the 3D preview as a PNG through a chain of early checks: argument
 * validation, a headless refusal, a UI state check and output path resolution. Every failure
 * before the export is returned as an unsuccessful ExportScreenshotResponse cast to McpToolResult.
 * Only when every check passes is an analytics event recorded and ExportScreenshotInternal called.
 * Its McpToolResult is returned as is, so the inline image copy can be part of the answer.
 */
using System;
using System.ComponentModel;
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
    /// MCP tool that saves the canvas or the background 3D preview as a PNG. The capture marshals
    /// its own steps to the UI thread, so the tool does not run inside RunAction.
    /// </summary>
    [McpServerToolType]
    public sealed class ScreenshotTool
    {
        /// <summary>
        /// Not idempotent: a repeated call can fail on an existing file when overwrite is false, or
        /// write another file.
        /// </summary>
        [McpServerTool(Name = "export_screenshot", ReadOnly = false, Destructive = false, Idempotent = false, OpenWorld = false)]
        // Writes a file but never touches the workspace, so nothing is recorded for undo.
        [DoesNotRecordUndo]
        [Description("Save the canvas or the background 3D preview as a PNG. Needs the Dynamo UI and an open workspace. " +
            "'canvas' renders the full graph extent at 100% zoom, not the visible viewport; 'background3d' is captured twice so the first call after run_workspace already shows the geometry. " +
            "Omit path to write next to the saved graph like File > Export as Image (%TEMP%\\DynamoMCP\\screenshots for an unsaved graph). " +
            "Returns path, width/height and the render size sourceWidth/sourceHeight. Only with includeImage: true is a copy returned inline; without it do not describe the image.")]
        public static McpToolResult ExportScreenshot(
            [Description("'canvas' (default) or 'background3d'.")] ScreenshotTarget target = ScreenshotTarget.canvas,
            [Description("Optional absolute local .png path. Omit to write next to the saved graph.")] string path = null,
            [Description("Long-edge cap in pixels, 64-16384; 0 (default) keeps the full resolution. Never upscales.")] int maxDimension = 0,
            [Description("background3d only: zoom the camera to fit all geometry for the capture, then restore it. Default false.")] bool zoomToFit = false,
            [Description("Also return a bounded copy of the image inline. Default false.")] bool includeImage = false,
            [Description("Replace an existing file at path. Default false.")] bool overwrite = false)
        {
            // With ??, the maxDimension check runs only when the target is valid. For example, an
            // invalid target with maxDimension 10 reports only the target error.
            string argumentError = ScreenshotToolInternal.ValidateTarget(target) ?? ScreenshotToolInternal.ValidateMaxDimension(maxDimension);
            if (argumentError != null)
                return (string)new ExportScreenshotResponse(false, argumentError);

            // Checked before the general state gate so that a headless model gets the dedicated
            // HeadlessError. A null model does not match here and falls through to
            // IsDynamoStateValid.
            if (DynamoToolHelper.GetDynamoModel()?.State == DynamoModel.DynamoModelState.StartedUIless)
                return (string)new ExportScreenshotResponse(false, ScreenshotToolInternal.HeadlessError);
            // Screenshots need the UI, so StartedUI is required here, where the note and profiling
            // tools pass StartedUIless.
            if (!DynamoToolHelper.IsDynamoStateValid(DynamoModel.DynamoModelState.StartedUI, true, out var stateError))
                return (string)new ExportScreenshotResponse(false, stateError);

            // The current workspace's FileName, or null when there is none, lets an omitted path
            // resolve next to the saved graph. The clock value is passed in for the resolver to
            // use.
            if (!ScreenshotToolInternal.TryResolveOutputPath(path, target, overwrite, DateTime.Now,
                    out string resolvedPath, out string pathError, DynamoToolHelper.GetCurrentWorkspace()?.FileName))
                return (string)new ExportScreenshotResponse(false, pathError);

            Analytics.TrackEvent(Actions.Export, "MCP", "export_screenshot", 1);
            // Warnings for argument combinations are collected from target and zoomToFit and
            // returned along with the export.
            return ScreenshotToolInternal.ExportScreenshotInternal(target, resolvedPath, maxDimension, zoomToFit, includeImage, overwrite,
                ScreenshotToolInternal.CollectArgumentWarnings(target, zoomToFit));
        }
    }
}
