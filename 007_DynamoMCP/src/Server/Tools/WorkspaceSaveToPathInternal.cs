using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Runtime.CompilerServices;
using Dynamo.Graph.Annotations;
using Dynamo.Graph.Nodes;
using Dynamo.Graph.Notes;
using Dynamo.Graph.Workspaces;
using Dynamo.MCP.Tools;
using Dynamo.MCP.Server.Common;
using Dynamo.MCP.Data.OutputModels;
using Dynamo.MCP.Data.OutputResponses;
using Dynamo.Models;
using Newtonsoft.Json.Linq;

namespace Dynamo.MCP.Server.Tools;

/// <summary>
/// Stores the currently open workspace at a file path the caller chooses.
/// </summary>
internal static class WorkspaceSaveToPathInternal
{
    /// <summary>
    /// The folder that <c>directory</c> defaults to.
    /// </summary>
    internal const string defaultDirectory = @"C:\temp";

    /// <summary>
    /// The file name used when the caller provides no <c>filename</c>.
    /// </summary>
    internal const string defaultBaseName = "DynamoGraph";

    /// <summary>
    /// The suffix appended to every saved file name. Sortable and filesystem-safe.
    /// </summary>
    internal const string timestampFormat = "yyyyMMdd_HHmmss";

    /// <summary>
    /// The most name suffixes (<c>_1</c>..<c>_1000</c>) tried before giving up, so a
    /// saturated directory cannot stall the call.
    /// </summary>
    private const int maxNameAttempts = 1000;

    /// <summary>
    /// Note appended to the success message when Dynamo has no UI (headless save), because
    /// there the 3D camera is not saved.
    /// </summary>
    private const string uilessCameraNote = " Dynamo is running without its UI, so the file keeps node positions, "
        + "groups and notes, but the 3D camera is saved as Dynamo's default.";

    /// <summary>
    /// Resolves the <c>filename</c> and <c>directory</c> parameters to the full path a
    /// file is written to. Both are optional: a folder part inside <c>filename</c> is used
    /// when <c>directory</c> is not given.
    /// </summary>
    /// <param name="filename">The file name to use, or <c>null</c> or empty for none.</param>
    /// <param name="directory">The folder to save to, or <c>null</c> or empty for none.</param>
    /// <param name="isCustomNode">
    /// <c>true</c> when the current workspace is a custom node, whose extension is <c>.dyf</c>.
    /// </param>
    /// <param name="now">The moment the save is made, used for the timestamp.</param>
    /// <param name="fileExists">Returns <c>true</c> when a file path is already taken.</param>
    /// <param name="fallbackDirectory">
    /// The folder to use when no folder is provided, or one is provided empty.
    /// </param>
    /// <param name="filePath">The full path of the file to write when successful.</param>
    /// <param name="error">The reason for a failure, or empty on success.</param>
    /// <returns><c>true</c> when a save path could be built.</returns>
    internal static bool TryResolveTargetPath(
        string? filename,
        string? directory,
        bool isCustomNode,
        DateTime now,
        Func<string, bool> fileExists,
        string fallbackDirectory,
        out string filePath,
        out string error)
        => TryResolveTargetPath(
            filename,
            directory,
            isCustomNode,
            now,
            fileExists,
            fallbackDirectory,
            out filePath,
            out error,
            out _);

    /// <summary>
    /// Resolves the <c>filename</c> and <c>directory</c> parameters to the full path a
    /// file is written to, reporting through <paramref name="usedDefaultFolder"/> whether
    /// the location is the fallback folder rather than one the caller named. A directory
    /// named in the file name itself counts as one the caller named.
    /// </summary>
    internal static bool TryResolveTargetPath(
        string? filename,
        string? directory,
        bool isCustomNode,
        DateTime now,
        Func<string, bool> fileExists,
        string fallbackDirectory,
        out string filePath,
        out string error,
        out bool usedDefaultFolder)
    {
        usedDefaultFolder = false;
        filePath = string.Empty;
        error = string.Empty;
        // The extension always follows the workspace type. A .dyn or .dyf in filename is only
        // checked against it.
        string extension = isCustomNode ? ".dyf" : ".dyn";
        string baseName = defaultBaseName;
        string? folder = null;

        // A blank filename keeps defaultBaseName and leaves folder null.
        if (!string.IsNullOrWhiteSpace(filename))
        {
            if (!WorkspaceExecutionInternals.TryResolveSaveFileName(
                filename,
                out folder,
                out string fileName,
                out error))
            {
                return false;
            }

            string given = System.IO.Path.GetExtension(fileName);
            bool knownExtension = given.Equals(".dyn", StringComparison.OrdinalIgnoreCase)
                || given.Equals(".dyf", StringComparison.OrdinalIgnoreCase);
            // A known extension for the wrong workspace type is rejected rather than replaced.
            // That way the caller learns the file will not have the type they named.
            if (knownExtension && !given.Equals(extension, StringComparison.OrdinalIgnoreCase))
            {
                error = isCustomNode
                    ? $"The current workspace is a custom node, which saves as '{extension}'. Remove the '{given}' extension or use '{extension}'."
                    : $"The current workspace is a graph, which saves as '{extension}'. Remove the '{given}' extension or use '{extension}'.";
                return false;
            }

            // Only .dyn or .dyf is stripped. Any other extension stays in the base name, so
            // "plan.v2" saves as plan.v2_<timestamp>.dyn.
            baseName = knownExtension
                ? System.IO.Path.GetFileNameWithoutExtension(fileName) ?? fileName
                : fileName;
        }

        // A non-blank directory wins over a folder inside filename. A blank one falls back to that
        // folder part, and with neither the fallback folder is used.
        string? requested = string.IsNullOrWhiteSpace(directory) ? folder : directory;
        if (!string.IsNullOrWhiteSpace(requested))
        {
            // An ordinal Replace leaves the message unchanged when the phrase is absent. The
            // wording here must therefore match TryResolveSaveDirectory's text exactly.
            if (!WorkspaceExecutionInternals.TryResolveSaveDirectory(requested, out string resolved, out error))
            {
                // The advice names the folder actually used as the fallback.
                error = error.Replace(
                    "save under the Dynamo documents folder",
                    "save to " + fallbackDirectory,
                    StringComparison.Ordinal);
                return false;
            }

            // usedDefaultFolder stays false, so TryPrepareTarget reports a failure to create this
            // folder rather than redirecting the file.
            return TryResolveUniquePath(resolved, out filePath, out error);
        }

        usedDefaultFolder = true;
        // Only here does the location count as the default. That is what lets TryPrepareTarget
        // move the file to the temp folder.
        return TryResolveUniquePath(fallbackDirectory, out filePath, out error);

        // Joins the suffixed file name to a folder, trying further suffixes until the path
        // is free. Used for both the caller's folder and the fallback folder.
        bool TryResolveUniquePath(string folderPath, out string uniquePath, out string uniqueError)
        {
            uniquePath = string.Empty;
            uniqueError = string.Empty;
            // The invariant culture keeps the timestamp digits and calendar fixed whatever the
            // machine's culture.
            string suffixed = baseName + "_"
                + now.ToString(timestampFormat, CultureInfo.InvariantCulture);
            try
            {
                // GetFullPath and fileExists sit inside the try because a malformed folder can
                // make them throw. Such a failure is reported as an unusable folder.
                string candidate = System.IO.Path.GetFullPath(System.IO.Path.Combine(folderPath, suffixed + extension));
                // The first candidate has no counter. After it come _1 to _1000, so the call fails
                // only when all 1001 names are taken. Example: Bridge_<timestamp>.dyn, then
                // Bridge_<timestamp>_1.dyn, then Bridge_<timestamp>_2.dyn.
                int attempt = 1;
                while (fileExists(candidate))
                {
                    if (attempt > maxNameAttempts)
                    {
                        // The timestamp already has one-second resolution, so without
                        // this a fast caller in a busy directory could hang here.
                        uniqueError = $"Could not find a free file name for '{suffixed}{extension}' in '{folderPath}'.";
                        return false;
                    }

                    candidate = System.IO.Path.GetFullPath(
                        System.IO.Path.Combine(folderPath, $"{suffixed}_{attempt}{extension}"));
                    attempt++;
                }

                uniquePath = candidate;
                return true;
            }
            catch (Exception ex)
            {
                uniqueError = $"'{folderPath}' is not a usable folder: {ex.Message}";
                return false;
            }
        }
    }

    /// <summary>
    /// The folder a save falls back to when the default folder cannot be created.
    /// </summary>
    internal static string FallbackTempDirectory
        => System.IO.Path.Combine(System.IO.Path.GetTempPath(), "DynamoMCP");

    /// <summary>
    /// Resolves <c>filename</c> and <c>directory</c> to a full path and makes sure the
    /// folder it sits in exists. When the default folder cannot be made, the file falls
    /// back to <paramref name="tempDirectory"/> rather than failing the save, and
    /// <paramref name="folderNote"/> records the folder so the model can tell the user
    /// where the file went and offer another.
    /// </summary>
    internal static bool TryPrepareTarget(
        string? filename,
        string? directory,
        bool isCustomNode,
        DateTime now,
        Func<string, bool> fileExists,
        Action<string> createDirectory,
        string defaultFolder,
        string tempDirectory,
        out string filePath,
        out string folderNote,
        out string error)
    {
        folderNote = string.Empty;

        if (!TryResolveTargetPath(
            filename,
            directory,
            isCustomNode,
            now,
            fileExists,
            defaultFolder,
            out filePath,
            out error,
            out bool usedDefaultFolder))
        {
            return false;
        }

        // filePath is a full path ending in a file name, so it always has a parent folder.
        string folder = System.IO.Path.GetDirectoryName(filePath)!;
        try
        {
            // With Directory.CreateDirectory, as TrySaveWorkspaceToPath passes it, an existing
            // folder is not an error.
            createDirectory(folder);
            return true;
        }
        catch (Exception createEx)
        {
            // A folder the caller named, directly or inside filename, is never swapped for
            // another, so the file cannot land somewhere the caller did not ask for.
            if (!usedDefaultFolder)
            {
                error = $"Cannot create directory '{folder}': {createEx.Message}. "
                    + "Please ensure you have write permissions for this location.";
                return false;
            }

            // The default folder cannot be made, so the save moves to the temp folder.
            string reason = createEx.Message;
            // Reaching here means usedDefaultFolder was true. So filename held no folder part and
            // directory was blank, and passing directory as null lands the file under
            // tempDirectory. The same now keeps the timestamp unchanged, and the name is checked
            // again for uniqueness in the new folder.
            if (!TryResolveTargetPath(
                filename,
                directory: null,
                isCustomNode,
                now,
                fileExists,
                tempDirectory,
                out filePath,
                out error))
            {
                return false;
            }

            string fallbackFolder = System.IO.Path.GetDirectoryName(filePath)!;
            try
            {
                createDirectory(fallbackFolder);
            }
            catch (Exception tempEx)
            {
                // filePath is cleared so a caller never sees a path whose folder does not exist.
                filePath = string.Empty;
                error = $"Cannot create the default folder '{folder}' ({reason}) or the fallback "
                    + $"folder '{fallbackFolder}' ({tempEx.Message}). Ask the user for a folder they can write to and pass it as directory.";
                return false;
            }

            // The note starts with a space because it is appended directly after the success
            // message.
            folderNote = $" The default folder '{folder}' could not be created ({reason}), "
                + $"so the file was saved under '{fallbackFolder}'. Tell the user where it is, or ask for a folder to use next time.";
            return true;
        }
    }

    /// <summary>
    /// Saves the current workspace to an explicit file path. If the call
    /// does not provide a directory, the file is saved under <c>C:\temp</c>.
    /// </summary>
    /// <param name="filename">
    /// The file name to use. Defaults to "DynamoGraph" when not provided. A folder part
    /// inside the name is used when no directory is given. The extension must be .dyn
    /// for a graph or .dyf for a custom node.
    /// </param>
    /// <param name="directory">
    /// The folder to save the file to. Defaults to <c>C:\temp</c> when not provided.
    /// The extension comes from the current workspace and never from either parameter.
    /// </param>
    internal static string SaveWorkspaceToPathInternal(string? filename, string? directory)
    {
        SaveOutcome outcome = TrySaveWorkspaceToPath(filename, directory);
        return (string)(outcome.Success
            ? new WorkspaceResponse(
                true,
                outcome.Message,
                new WorkspaceSummary
                {
                    WorkspaceName = outcome.WorkspaceName,
                    FilePath = outcome.FilePath,
                })
            : new WorkspaceResponse(false, outcome.Message, null));
    }

    /// <summary>
    /// Does the whole save and returns what was decided, but never serialises it.
    /// </summary>
    internal static SaveOutcome TrySaveWorkspaceToPath(string? filename, string? directory)
    {
        try
        {
            var workspace = DynamoToolHelper.GetCurrentWorkspace();
            if (workspace == null)
            {
                return new SaveOutcome(false, "No workspace is currently open", null, null);
            }

            // DateTime.Now makes the timestamp local time. File.Exists returns false for a path it
            // cannot check, so such a name counts as free.
            if (!TryPrepareTarget(
                filename,
                directory,
                isCustomNode: workspace is CustomNodeWorkspaceModel,
                DateTime.Now,
                System.IO.File.Exists,
                createDirectory: dir => System.IO.Directory.CreateDirectory(dir),
                defaultDirectory,
                FallbackTempDirectory,
                out string filePath,
                out string folderNote,
                out string resolveError))
            {
                return new SaveOutcome(false, resolveError, null, null);
            }

            DynamoModel? dynamoModel = DynamoToolHelper.GetDynamoModel();
            // A null model counts as having no UI and takes the headless path.
            bool uiOpen = dynamoModel is { State: DynamoModel.DynamoModelState.StartedUI };

            // With the UI open Dynamo writes the view itself; without it the view block is
            // built here and carries Dynamo's default camera.
            string? saveError = uiOpen ? SaveWithView(workspace, filePath) : SaveWithoutView(workspace, dynamoModel, filePath);
            // Either save returns null on success or a message on failure. The folder and camera
            // notes are added only after success.
            if (saveError != null)
            {
                return new SaveOutcome(false, saveError, null, null);
            }

            string uilessNote = uiOpen ? string.Empty : uilessCameraNote;
            return new SaveOutcome(
                true,
                $"Successfully saved workspace to: {filePath}{folderNote}{uilessNote}",
                filePath,
                workspace.Name);
        }
        catch (Exception ex)
        {
            return new SaveOutcome(false, $"Error saving workspace: {ex.Message}", null, null);
        }
    }

    /// <summary>
    /// Saves the workspace together with its view data while the Dynamo UI is open.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    private static string? SaveWithView(WorkspaceModel workspace, string filePath)
        => WorkspaceExecutionInternals.WriteWorkspaceWithViewData(workspace, filePath);

    /// <summary>
    /// Saves the workspace when Dynamo has no UI: Dynamo writes the graph, then the
    /// <c>View</c> block built from the open workspace is added to the file on disk.
    /// Nothing is written when the view cannot be read.
    /// </summary>
    private static string? SaveWithoutView(WorkspaceModel workspace, DynamoModel? dynamoModel, string filePath)
    {
        // Both values are read before Save, so each failure below can put the open tab back as it
        // was.
        string? workspaceFilePath = workspace.FileName;
        bool workspaceUnsavedChanges = workspace.HasUnsavedChanges;

        string viewJson;
        try
        {
            viewJson = BuildViewBlock(workspace);
        }
        catch (Exception ex)
        {
            // Nothing is written until the view is known.
            return $"The graph's layout data (node positions, groups, notes) could not be read, "
                + $"so nothing was saved: {ex.Message}";
        }

        try
        {
            workspace.Save(filePath, false, dynamoModel?.EngineController);
        }
        catch (Exception ex)
        {
            // The path did not exist when it was resolved, so the file removed here is this save's
            // partial output.
            TryDelete(filePath);
            UndoRequestSaveViewInfo(workspace, workspaceFilePath, workspaceUnsavedChanges);
            return $"Failed to save workspace: {ex.Message}";
        }

        if (!System.IO.File.Exists(filePath))
        {
            UndoRequestSaveViewInfo(workspace, workspaceFilePath, workspaceUnsavedChanges);
            return $"Failed to save workspace to '{filePath}'. See the Dynamo log for details.";
        }

        // On failure AddViewBlockToFile removes the file and runs this undo, so neither a file
        // without its View block nor a rebound tab is left.
        string? injectError = AddViewBlockToFile(
            filePath,
            viewJson,
            () => UndoRequestSaveViewInfo(
                workspace, workspaceFilePath, workspaceUnsavedChanges));
        return injectError;
    }

    /// <summary>
    /// Restores the open workspace's file name and unsaved-changes flag after a failed
    /// save, so the tab in Dynamo is not changed by this tool.
    /// </summary>
    private static void UndoRequestSaveViewInfo(
        WorkspaceModel workspace,
        string? previousFileName,
        bool previousUnsavedChanges)
    {
        workspace.FileName = previousFileName;
        workspace.HasUnsavedChanges = previousUnsavedChanges;
    }

    /// <summary>
    /// Adds the <c>View</c> block to a file Dynamo has already written. On failure the file
    /// is removed and <paramref name="undoBinding"/> restores the workspace's state.
    /// </summary>
    internal static string? AddViewBlockToFile(string filePath, string viewJson, Action undoBinding)
    {
        try
        {
            string modelJson = System.IO.File.ReadAllText(filePath);
            // The whole file is replaced in one write. If reading, framing or writing fails, the
            // catch removes the file.
            System.IO.File.WriteAllText(filePath, InjectViewBlock(modelJson, viewJson));
            return null;
        }
        catch (Exception ex)
        {
            TryDelete(filePath);
            undoBinding();
            return "The graph could not be saved because its layout data (node positions, groups, notes) "
                + $"could not be added, so no file was kept: {ex.Message}";
        }
    }

    /// <summary>
    /// A value outcome rather than a <see cref="BaseResponse"/>, so callers can
    /// serialise their own response from it.
    /// </summary>
    internal readonly record struct SaveOutcome(bool Success, string Message, string? FilePath, string? WorkspaceName);

    /// <summary>
    /// The current workspace as Dynamo serialised it, with its view block, and the path of
    /// the recovery copy it was written to.
    /// </summary>
    internal readonly record struct CapturedWorkspace(string Json, string RecoveryPath);

    /// <summary>
    /// Writes the current workspace, with its view block, to a new recovery copy and reads
    /// it back. Returns <c>null</c> on success, or the reason for a failure.
    /// </summary>
    internal static string? TryCaptureWorkspace(WorkspaceModel workspace, DynamoModel? model, out CapturedWorkspace captured)
    {
        // On failure captured stays default, with null Json and RecoveryPath.
        captured = default;
        // This stays empty until the path is built, so a failure before that point makes the
        // TryDelete in the catch do nothing.
        string recoveryPath = string.Empty;
        try
        {
            string recoveryDirectory = RecoveryDirectory;
            // CreateDirectory does nothing when the folder already exists, so every capture can
            // call it.
            System.IO.Directory.CreateDirectory(recoveryDirectory);
            string extension = workspace is CustomNodeWorkspaceModel ? ".dyf" : ".dyn";
            // The GUID keeps names distinct even within one second, so no existence probe is
            // needed here.
            recoveryPath = System.IO.Path.Combine(
                recoveryDirectory,
                $"Graph_{DateTime.Now.ToString(timestampFormat, CultureInfo.InvariantCulture)}_{System.Guid.NewGuid():N}{extension}");

            workspace.Save(recoveryPath, true, model?.EngineController);

            string json = System.IO.File.ReadAllText(recoveryPath);
            // Here the view is built after the file is written. If that fails, the catch removes
            // the copy.
            string framed = InjectViewBlock(json, BuildViewBlock(workspace));
            System.IO.File.WriteAllText(recoveryPath, framed);
            captured = new CapturedWorkspace(framed, recoveryPath);
            return null;
        }
        catch (Exception ex)
        {
            TryDelete(recoveryPath);
            return $"The graph could not be captured: {ex.Message}";
        }
    }

    /// <summary>
    /// The folder that holds the recovery copies made by <see cref="TryCaptureWorkspace"/>.
    /// </summary>
    internal static string RecoveryDirectory
        => System.IO.Path.Combine(System.IO.Path.GetTempPath(), "DynamoMCP", "recovery");

    /// <summary>
    /// Removes every recovery copy older than <paramref name="maxAge"/>, so the folder does
    /// not grow without limit. <paramref name="now"/> is a parameter so the age can be tested
    /// without waiting it out.
    /// </summary>
    /// <param name="directory">The directory to prune.</param>
    internal static void PruneRecoveryCopies(string directory, TimeSpan maxAge, DateTime now)
    {
        try
        {
            // A missing folder means nothing has been captured yet, which is not an error.
            if (!System.IO.Directory.Exists(directory))
            {
                return;
            }

            // The Graph_ pattern must match the names TryCaptureWorkspace builds. Changing either
            // prefix alone stops the pruning, or widens it to other files.
            foreach (string path in System.IO.Directory.EnumerateFiles(directory, "Graph_*"))
            {
                // GetLastWriteTime returns local time, so now must be local too, or every age is
                // off by the UTC offset. A copy exactly maxAge old is kept.
                if (now - System.IO.File.GetLastWriteTime(path) > maxAge)
                {
                    // TryDelete never throws, so one locked copy does not stop the rest from being
                    // pruned.
                    TryDelete(path);
                }
            }
        }
        catch (Exception)
        {
            // Clean-up of files the server made itself, so a failure here costs the folder
            // some space and nothing else. It must never throw into a response.
        }
    }

    /// <summary>
    /// Deletes a file and never throws, so a failed cleanup cannot mask the real error.
    /// </summary>
    internal static void TryDelete(string? path)
    {
        try
        {
            // Null, empty or whitespace paths and missing files are a no-op.
            if (!string.IsNullOrWhiteSpace(path) && System.IO.File.Exists(path))
            {
                System.IO.File.Delete(path);
            }
        }
        catch (Exception)
        {
            // A failure to remove a stray copy is not worth an exception in the response.
        }
    }

    /// <summary>
    /// Adds the <c>View</c> block as the last member of the graph JSON Dynamo serialised,
    /// leaving the rest of the text unchanged.
    /// </summary>
    internal static string InjectViewBlock(string modelJson, string viewJson)
    {
        // Only the end is trimmed, so a trailing newline cannot hide the closing brace. Text that
        // starts with whitespace still fails the check below.
        string json = modelJson.TrimEnd();
        if (!json.StartsWith('{') || !json.EndsWith('}'))
        {
            // A graph file is a JSON object.
            throw new InvalidOperationException("The saved graph is not a JSON object.");
        }

        // A second View key would be silently dropped when the result is parsed, so an
        // existing one fails here.
        JObject graph = JObject.Parse(json);
        if (graph.ContainsKey("View"))
        {
            throw new InvalidOperationException("The saved graph already has a View block.");
        }

        // The closing brace is removed, the block appended, and the brace put back.
        string body = json[..^1].TrimEnd();
        // An empty object ends in '{' and takes no comma. Example: {"A": 1} becomes {"A": 1, then
        // a new line with "View": and the block, then a new line with }. With {} the result is the
        // same but without the comma.
        string comma = body.EndsWith('{') ? string.Empty : ",";
        // The text is spliced rather than writing out the parsed graph, so Dynamo's own formatting
        // and values reach the file unchanged. Environment.NewLine follows the platform.
        string framed = $"{body}{comma}{Environment.NewLine}  \"View\": {viewJson}{Environment.NewLine}}}";

        // A malformed result fails here rather than being written to disk.
        JObject.Parse(framed);
        return framed;
    }

    /// <summary>
    /// The <c>View</c> block for the graph, built from the open workspace: its preferences,
    /// connector pins, nodes, groups, notes and view position.
    /// </summary>
    internal static string BuildViewBlock(WorkspaceModel workspace)
    {
        HomeWorkspaceModel? home = workspace as HomeWorkspaceModel;
        CustomNodeWorkspaceModel? custom = workspace as CustomNodeWorkspaceModel;

        double scale = workspace.ScaleFactor;
        bool hasRunWithoutCrash = home?.HasRunWithoutCrash ?? false;
        // Library visibility applies only to custom nodes, so a graph writes true.
        // HasRunWithoutCrash applies only to graphs, so a custom node writes false.
        bool isVisibleInDynamoLibrary = custom?.IsVisibleInDynamoLibrary ?? true;
        string version = DynamoModel.Version;
        // Without home run settings, RunType is the enum's default value written by name.
        // RunPeriod falls back to "1000", in the same invariant form as a real value.
        string runType = (home?.RunSettings?.RunType).GetValueOrDefault().ToString();
        string runPeriod = home?.RunSettings?.RunPeriod.ToString(CultureInfo.InvariantCulture) ?? "1000";

        DynamoPreferencesData preferences = new DynamoPreferencesData(
            scale,
            hasRunWithoutCrash,
            isVisibleInDynamoLibrary,
            version,
            runType,
            runPeriod);

        // One entry per pin on every connector.
        List<ExtraConnectorPinInfo> connectorPins = workspace.Connectors
            .SelectMany(connector => connector.ConnectorPinModels)
            .Select(pin => new ExtraConnectorPinInfo
            {
                ConnectorGuid = pin.ConnectorId.ToString("N"),
                Left = pin.Position.X,
                Top = pin.Position.Y,
            })
            .ToList();

        // Ids in the block use the "N" format (32 hex digits, no hyphens), so group member ids and
        // pin connector ids match node view ids.
        return ComposeViewBlock(
            preferences,
            workspace.Nodes,
            workspace.Annotations,
            workspace.Notes,
            connectorPins,
            workspace.X,
            workspace.Y,
            workspace.Zoom);
    }

    /// <summary>
    /// Assembles the block's JSON from already-read values.
    /// </summary>
    /// <param name="preferences">The workspace preferences written under <c>Dynamo</c>.</param>
    internal static string ComposeViewBlock(
        DynamoPreferencesData preferences,
        IEnumerable<NodeModel> nodes,
        IEnumerable<AnnotationModel> groups,
        IEnumerable<NoteModel> notes,
        IEnumerable<ExtraConnectorPinInfo> pins,
        double x,
        double y,
        double zoom)
    {
        // Groups first, then notes.
        JArray annotations = new JArray();
        // Groups and notes share one Annotations array, which is why note entries carry every
        // group field.
        foreach (AnnotationModel group in groups)
        {
            annotations.Add(BuildGroupEntry(group));
        }
        foreach (NoteModel note in notes)
        {
            annotations.Add(BuildNoteEntry(note));
        }

        JObject view = new JObject
        {
            ["Dynamo"] = JToken.FromObject(preferences),
            // There is no live view to read a camera from, so Dynamo's default is written.
            ["Camera"] = BuildDefaultCamera(),
            ["ConnectorPins"] = JToken.FromObject(pins.ToList()),
            ["NodeViews"] = JToken.FromObject(nodes.Select(node => new ExtraNodeViewInfo
            {
                Id = node.GUID.ToString("N"),
                Name = node.Name,
                X = node.X,
                Y = node.Y,
                ShowGeometry = node.IsVisible,
                Excluded = node.IsFrozen,
                IsSetAsInput = node.IsSetAsInput,
                IsSetAsOutput = node.IsSetAsOutput,
                UserDescription = node.UserDescription,
            }).ToList()),
            ["Annotations"] = annotations,
            ["X"] = x,
            ["Y"] = y,
            ["Zoom"] = zoom,
        };

        return view.ToString(Newtonsoft.Json.Formatting.Indented);
    }

    /// <summary>
    /// Dynamo's default 3D camera.
    /// </summary>
    private static JObject BuildDefaultCamera()
        => new JObject
        {
            ["Name"] = "Default Camera",
            ["EyeX"] = -17.0,
            ["EyeY"] = 24.0,
            ["EyeZ"] = 50.0,
            ["LookX"] = 12.0,
            ["LookY"] = -13.0,
            ["LookZ"] = -58.0,
            ["UpX"] = 0.0,
            ["UpY"] = 1.0,
            ["UpZ"] = 0.0,
        };

    /// <summary>
    /// One annotation entry for a group. Every value comes from the open group.
    /// </summary>
    private static JObject BuildGroupEntry(AnnotationModel group)
        => new JObject
        {
            ["Id"] = group.GUID.ToString("N"),
            ["Title"] = group.AnnotationText,
            ["DescriptionText"] = group.AnnotationDescriptionText,
            ["IsExpanded"] = group.IsExpanded,
            ["WidthAdjustment"] = group.WidthAdjustment,
            ["HeightAdjustment"] = group.HeightAdjustment,
            ["UserSetWidth"] = group.UserSetWidth,
            ["UserSetHeight"] = group.UserSetHeight,
            // The ids of the group's members.
            ["Nodes"] = new JArray(group.Nodes.Select(member => member.GUID.ToString("N"))),
            ["HasNestedGroups"] = group.HasNestedGroups,
            ["Left"] = group.X,
            ["Top"] = group.Y,
            ["Width"] = group.Width,
            ["Height"] = group.Height,
            ["FontSize"] = group.FontSize,
            ["GroupStyleId"] = group.GroupStyleId,
            ["InitialTop"] = group.InitialTop,
            ["InitialHeight"] = group.InitialHeight,
            ["TextblockHeight"] = group.TextBlockHeight,
            ["IsOptionalInPortsCollapsed"] = group.IsOptionalInPortsCollapsed,
            ["IsUnconnectedOutPortsCollapsed"] = group.IsUnconnectedOutPortsCollapsed,
            ["HasToggledOptionalInPorts"] = group.HasToggledOptionalInPorts,
            ["HasToggledUnconnectedOutPorts"] = group.HasToggledUnconnectedOutPorts,
            ["Background"] = string.IsNullOrEmpty(group.Background) ? string.Empty : group.Background!,
        };

    /// <summary>
    /// One annotation entry for a note, with the same fields as a group entry. The text and
    /// position come from the note; every other field holds a fixed default.
    /// </summary>
    private static JObject BuildNoteEntry(NoteModel note)
        => new JObject
        {
            ["Id"] = note.GUID.ToString("N"),
            ["Title"] = note.Text,
            ["DescriptionText"] = string.Empty,
            ["IsExpanded"] = true,
            ["WidthAdjustment"] = 0.0,
            ["HeightAdjustment"] = 0.0,
            ["UserSetWidth"] = 0.0,
            ["UserSetHeight"] = 0.0,
            ["Nodes"] = new JArray(),
            ["HasNestedGroups"] = false,
            ["Left"] = note.X,
            ["Top"] = note.Y,
            ["Width"] = 0.0,
            ["Height"] = 0.0,
            ["FontSize"] = 36.0,
            ["GroupStyleId"] = Guid.Empty,
            ["InitialTop"] = 0.0,
            ["InitialHeight"] = 0.0,
            ["TextblockHeight"] = 0.0,
            ["IsOptionalInPortsCollapsed"] = false,
            ["IsUnconnectedOutPortsCollapsed"] = false,
            ["HasToggledOptionalInPorts"] = false,
            ["HasToggledUnconnectedOutPorts"] = false,
            ["Background"] = string.Empty,
        };
}
