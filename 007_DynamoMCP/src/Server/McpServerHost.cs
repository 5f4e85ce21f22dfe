using System;
using System.Reflection;
using System.Text.Json;
using System.Linq;
using System.Threading;
using Dynamo.Extensions;
using Dynamo.Graph.Workspaces;
using Dynamo.MCP.Server.Common;
using Dynamo.MCP.Server.Resources;
using Dynamo.MCP.Tools;
using DynamoPlayer;
using DynamoServices;

namespace Dynamo.MCP.Server
{
    /// <summary>
    /// Host entry point for the MCP server. Handles initialization from Dynamo or Dynamo Player.
    /// </summary>
    public static class McpServerHost
    {
        /// <summary>
        /// This is set only after the server start call returns, and it is cleared only in
        /// Shutdown.
        /// </summary>
        private static bool isInitialized;
        /// <summary>
        /// This holds the reason the activity log could not start. LogActivityLogLocation reports
        /// it and StopActivityLog clears it.
        /// </summary>
        private static string activityLogError;

        private static string McpServerVersion
        {
            get
            {
                var informational = typeof(McpServerHost)
                    .Assembly
                    .GetCustomAttribute<AssemblyInformationalVersionAttribute>()?
                    .InformationalVersion;

                if (informational == null)
                {
                    // If there is no informational version, the assembly version is used. If that
                    // is also missing, "unknown" is used.
                    informational = typeof(McpServerHost).Assembly.GetName().Version?.ToString() ?? "unknown";
                }

                // Hide the source revision suffix from host logs.
                var plusIndex = informational.IndexOf('+');
                // For example, "1.4.0+5f2c1a" becomes "1.4.0". A string without '+' is returned
                // unchanged.
                return plusIndex >= 0 ? informational.Substring(0, plusIndex) : informational;
            }
        }

        /// <summary>
        /// Initialize with Dynamo extension context
        /// </summary>
        public static (bool success, string message) Initialize(
            ICommandExecutive commandExecutive,
            Dynamo.Models.DynamoModel dynamoModel,
            Version dynamoVersion,
            object dynamoViewModel)
        {
            // A repeated call reports success and touches no state.
            if (isInitialized)
            {
                return (true, "MCP Server already initialized");
            }

            if (!McpServerProcessOwnership.TryClaim())
            {
                // Losing the claim still reports success, so the host does not show a failure for
                // a server another component is running.
                return (true,
                    "MCP Server is already owned by another component in this process; " +
                    "extension initialization skipped");
            }

            try
            {
                // The log starts before tool setup, so a setup failure can be recorded and pointed
                // at.
                StartActivityLog(dynamoModel);
                var (toolsInitialized, toolsMessage) = DynamoToolHelper.Initialize(
                    commandExecutive, dynamoModel, dynamoVersion, dynamoViewModel);

                if (!toolsInitialized)
                {
                    // Release the claim so a retry (or another surface) can take the server.
                    McpServerProcessOwnership.Release();
                    // The pointer is built while the log is still open, before StopActivityLog
                    // runs.
                    var failed = WithLogPointer(toolsMessage);
                    StopActivityLog($"MCP Server initialization failed: {toolsMessage}");
                    return (false, failed);
                }

                DynamoToolHelper.DynamoConsoleLog($"*** DynamoMCP v{McpServerVersion} ***");
                LogActivityLogLocation();
                LogTestHooksBuild();
                NodeHelpPackageWatcher.Attach(dynamoModel);
                LogIdsdkInitialization();
                var serverMessage = StartServerWithLogPointer();
                // This is set even when the start message is an error. Shutdown then still runs
                // and releases the claim.
                isInitialized = true;
                LogIdsdkSelfTest();

                return (true, $"{toolsMessage}\n{serverMessage}");
            }
            catch (Exception ex)
            {
                // Any exception after the claim releases it, so a later Initialize can claim
                // again.
                McpServerProcessOwnership.Release();
                McpActivityLog.WriteException("MCP Server initialization failed", ex);
                var failed = WithLogPointer($"Failed to initialize MCP Server: {ex.Message}");
                StopActivityLog();
                return (false, failed);
            }
        }

        /// <summary>
        /// Starts the activity log in Dynamo's log folder, recording why if it cannot be started.
        /// </summary>
        private static void StartActivityLog(Dynamo.Models.DynamoModel dynamoModel)
        {
            string logDir = null;
            try
            {
                // A null model or path manager leaves logDir null, and that null is passed to
                // Start.
                logDir = dynamoModel?.PathManager?.LogDirectory;
            }
            catch (Exception ex)
            {
                activityLogError = $"could not read Dynamo's log folder ({ex.GetType().Name}: {ex.Message})";
                // The log is not started here. LogActivityLogLocation reports this reason instead
                // of a path.
                return;
            }

            McpActivityLog.Start(logDir, out activityLogError);
            // The folder is appended only when one was read.
            if (activityLogError != null && logDir != null)
            {
                activityLogError += $" (folder: {logDir})";
            }
        }

        private static void LogActivityLogLocation()
        {
            var path = McpActivityLog.LogPath;
            if (path != null)
            {
                DynamoToolHelper.DynamoConsoleLog($"*** MCP activity log: {path} ***");
            }
            else
            {
                DynamoToolHelper.DynamoConsoleLog(
                    $"*** MCP activity log could not be created: {activityLogError ?? "unknown reason"} ***");
            }
        }

        /// <summary>
        /// Appends the file pointer to an error message intended for the Activity bar.
        /// </summary>
        private static string WithLogPointer(string message)
        {
            var path = McpActivityLog.LogPath;
            return path == null
                ? message
                : $"{message} (details in the MCP activity log: {path})";
        }

        private static string StartServerWithLogPointer()
        {
            var serverMessage = DynamoMcpServer.StartMcpServer();
            // Only failures get the log pointer. A success message is returned unchanged.
            return IsStartError(serverMessage)
                ? WithLogPointer(serverMessage)
                : serverMessage;
        }

        // Server start failures are reported with an "Error" prefix.
        private static bool IsStartError(string serverResult) =>
            serverResult.StartsWith("Error", StringComparison.Ordinal);

        /// <summary>
        /// Shows a message in the Dynamo console only, without a file pointer.
        /// Nothing is emitted if the logger is absent.
        /// </summary>
        private static void ShowInDynamoConsoleOnly(string message)
        {
            try
            {
                // The message is redacted before it reaches the Dynamo console.
                DynamoToolHelper.GetDynamoModel()?.Logger?.LogError(
                    $"MCP: {McpActivityLog.Redact(message)}");
            }
            catch (Exception)
            {
                // Failure messaging is best-effort; never let it mask the original outcome.
            }
        }

        /// <summary>
        /// Shuts the activity log down, first appending the server's final message (if any)
        /// so the log records that it stopped and why.
        /// </summary>
        private static void StopActivityLog(string lastMessage = null)
        {
            McpActivityLog.Write(lastMessage);
            McpActivityLog.Stop();
            // Clearing this lets a later start report only its own failure reason.
            activityLogError = null;
        }

        private static void LogTestHooksBuild()
        {
        }

        private static void LogIdsdkInitialization()
        {
            DynamoToolHelper.DynamoConsoleLog(
                $"*** MCP IDSDK validation: {IdsdkValidator.DescribeDirectTransport()} ***");
            DynamoToolHelper.DynamoConsoleLog(
                $"*** MCP IDSDK load order: {IdsdkValidator.DescribeLoadedIdsdkModules()} ***");
        }

        private static void LogIdsdkSelfTest()
        {
            try
            {
                var (result, detail) = McpRequestAuthorizer.SelfTestIdsdk();
                // Unhealthy and Bypassed both count as unusable. All other results are logged
                // without the flag.
                var unusableDirectMode =
                    result == IdsdkValidator.SelfTestResult.Unhealthy ||
                    result == IdsdkValidator.SelfTestResult.Bypassed;
                DynamoToolHelper.DynamoConsoleLog(
                    $"*** MCP IDSDK self-test: {detail} ***",
                    unusableDirectMode);
            }
            catch (Exception ex)
            {
                // A failing self-test is only logged, so initialization still returns its result.
                DynamoToolHelper.DynamoConsoleLog(
                    $"*** MCP IDSDK self-test could not run ({ex.GetType().Name}: {ex.Message}). ***");
            }
        }

        /// <summary>
        /// Initialize with Dynamo Player context
        /// </summary>
        public static (bool success, string message) Initialize(
            PlayerHostDynamo playerHostDynamo,
            DynamoController playerController,
            Version dynamoVersion)
        {
            if (isInitialized)
            {
                return (true, "MCP Server already initialized");
            }

            // Invalid context is rejected before the claim, so it never takes ownership.
            if (playerHostDynamo == null || playerController == null || dynamoVersion == null)
            {
                return (false, "Invalid Dynamo Player context provided");
            }

            // Same process-wide claim as the Dynamo-extension path.
            if (!McpServerProcessOwnership.TryClaim())
            {
                return (true,
                    "MCP Server is already owned by another component in this process; " +
                    "add-in initialization skipped");
            }

            try
            {
                // As on the extension path, the log starts before anything that can fail.
                StartActivityLog(playerHostDynamo.DynamoModel);

                DynamoToolHelper.PlayerHost = playerHostDynamo;
                DynamoToolHelper.PlayerController = playerController;

                if (!DynamoToolHelper.CheckDynamoVersion(dynamoVersion))
                {
                    // The claim is released before returning, so a retry with a compatible version
                    // can take it.
                    McpServerProcessOwnership.Release();
                    var failed = WithLogPointer("Incompatible Dynamo version");
                    StopActivityLog($"MCP Server initialization failed: Incompatible Dynamo version");
                    return (false, failed);
                }

                // This path does not call DynamoToolHelper.Initialize, so attach the log tool
                // to the model's logger here.
                DynamoLogToolInternal.AttachToLogger(
                    playerHostDynamo.DynamoModel?.Logger);

                DynamoToolHelper.DynamoConsoleLog($"*** DynamoMCP v{McpServerVersion} ***");
                LogActivityLogLocation();
                NodeHelpPackageWatcher.Attach(DynamoToolHelper.GetDynamoModel());
                LogIdsdkInitialization();
                var serverMessage = StartServerWithLogPointer();
                // As on the extension path, this is set despite an error message, so Shutdown can
                // release the claim.
                isInitialized = true;
                if (IsStartError(serverMessage))
                {
                    // "Added / Loaded" looks like success; surface port/bind failures in the
                    // Dynamo console instead of only in the host Activity bar.
                    ShowInDynamoConsoleOnly(serverMessage);
                }
                LogIdsdkSelfTest();

                // A null start message becomes an empty string in the result.
                return (true, serverMessage ?? "");
            }
            catch (Exception ex)
            {
                McpServerProcessOwnership.Release();
                McpActivityLog.WriteException("MCP Server initialization failed", ex);
                var failed = WithLogPointer($"Failed to initialize MCP Server: {ex.Message}");
                StopActivityLog();
                return (false, failed);
            }
        }

        /// <summary>
        /// Shutdown the MCP Server
        /// </summary>
        public static string Shutdown()
        {
            // Without initialization, nothing is stopped and the claim is not touched.
            if (!isInitialized)
            {
                return "MCP Server was not initialized";
            }

            // This is declared outside the try so the finally block can write whichever message
            // was produced.
            string shutdownMessage = null;
            try
            {
                shutdownMessage = DynamoMcpServer.StopMcpServer();
                return shutdownMessage;
            }
            catch (Exception ex)
            {
                shutdownMessage = $"Error during MCP Server shutdown: {ex.Message}";
                return shutdownMessage;
            }
            finally
            {
                // Cleanup runs whether the stop succeeded or threw. Clearing isInitialized and
                // releasing the claim let a later Initialize start again.
                StopActivityLog(shutdownMessage);
                DynamoLogToolInternal.DetachFromLogger();
                isInitialized = false;
                McpServerProcessOwnership.Release();
                NodeHelpPackageWatcher.Detach();
            }
        }

        /// <summary>
        /// Stops the HTTP listener once an in-process transport has become active.
        /// </summary>
        public static string NotifyInProcessTransportActive()
        {
            if (!isInitialized)
            {
                return "MCP Server not initialized";
            }

            return DynamoMcpServer.StopHttpForInProcessTransport();
        }

        /// <summary>
        /// Check server status
        /// </summary>
        public static string GetStatus()
        {
            if (!isInitialized)
            {
                return "MCP Server not initialized";
            }

            return DynamoMcpServer.GetMcpServerStatus();
        }
    }

    /// <summary>
    /// Tracks whether this process already has an MCP server owner so a second surface
    /// or repeated initialization cannot start another server.
    /// </summary>
    internal static class McpServerProcessOwnership
    {
        private static readonly object gate = new object();
        private static System.Threading.Semaphore claim;

        /// <summary>
        /// Per-process named synchronization object. Local\ = this Windows session only.
        /// </summary>
        internal static string ClaimName => $@"Local\Autodesk.DynamoMcpServer.{Environment.ProcessId}";

        /// <summary>True while this process owns the claim (for tests / diagnostics).</summary>
        internal static bool IsClaimHeld
        {
            get
            {
                lock (gate)
                {
                    return claim != null;
                }
            }
        }

        /// <summary>
        /// Claim process ownership. Returns false only when another entry already holds the
        /// claim in this process. If the Semaphore name cannot be created/opened at all,
        /// fall back to allowing init rather than blocking the product.
        /// </summary>
        internal static bool TryClaim()
        {
            lock (gate)
            {
                // A claim already held through this class returns true again. False comes only
                // when the named semaphore has no free count.
                if (claim != null)
                {
                    return true;
                }

                System.Threading.Semaphore sem = null;
                try
                {
                    // Initial and maximum counts of 1 give a single slot, which the first WaitOne
                    // takes.
                    sem = new System.Threading.Semaphore(1, 1, ClaimName, out var createdNew);
                    // A zero timeout never blocks: it takes the slot or fails at once.
                    if (!sem.WaitOne(0))
                    {
                        sem.Dispose();
                        return false;
                    }

                    claim = sem;
                    return true;
                }
                catch (Exception)
                {
                    // Never exit an exclusive-owner branch with the claim still held.
                    sem?.Dispose();
                    claim = null;
                    // If the semaphore cannot be created or opened, initialization proceeds
                    // without any claim held.
                    return true;
                }
            }
        }

        /// <summary>Release a claim owned by this process (failure or shutdown).</summary>
        internal static void Release()
        {
            lock (gate)
            {
                if (claim == null)
                {
                    return;
                }

                try
                {
                    claim.Release();
                }
                catch (Exception)
                {
                    // Already released by another path, or object torn down — still dispose.
                }
                // Dispose and reset always run, so IsClaimHeld reports false afterwards even if
                // Release threw.
                claim.Dispose();
                claim = null;
            }
        }
    }
}
