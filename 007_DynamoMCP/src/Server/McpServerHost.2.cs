using System;
using DynamoPlayer;
using System.IO.Pipes;
using System.Reflection;
using System.Runtime.InteropServices;
using Dynamo.Extensions;
using Dynamo.MCP.Server.Common;
using Dynamo.MCP.Server.Resources;
using Dynamo.Models;
using Dynamo.MCP.Tools;

namespace Dynamo.MCP.Server;

/// <summary>
/// Initializes, shuts down and reports on the MCP server for the Dynamo and Dynamo Player hosts.
/// </summary>
public static class McpServerHost
{
    /// <summary>
    /// The DynamoMCP version, read at runtime from the assembly's InformationalVersion.
    /// Falls back to the assembly version, and to "unknown" if neither is present.
    /// </summary>
    private static string McpServerVersion
    {
        get
        {
            var informational = typeof(McpServerHost).Assembly
                .GetCustomAttribute<System.Reflection.AssemblyInformationalVersionAttribute>()
                ?.InformationalVersion;
            // Falls back from the informational version to the assembly version, then to
            // "unknown".
            string raw = informational ?? typeof(McpServerHost).Assembly.GetName().Version?.ToString() ?? "unknown";
            int plus = raw.IndexOf('+');
            // For example "1.2.3+abc123" is logged as "1.2.3".
            return plus < 0 ? raw : raw.Substring(0, plus); // strip any +build metadata
        }
    }

    private static bool isInitialized = false;

    public static (bool success, string message) Initialize(
        ICommandExecutive commandExecutive,
        DynamoModel dynamoModel,
        Version dynamoVersion,
        object? dynamoViewModel)
    {
        // Repeat calls report success without touching state, so both hosts can call Initialize
        // freely.
        if (isInitialized)
        {
            return (true, "MCP Server already initialized");
        }

        // Only the first component in this process to claim the server initializes it.
        if (!McpServerProcessOwnership.TryClaim())
        {
            return (true, "MCP Server is already owned by another component in this process; extension initialization skipped");
        }

        try
        {
            // If the helper fails, the claim is released before returning so another component in
            // the process can try.
            var initResult = DynamoToolHelper.Initialize(commandExecutive, dynamoModel, dynamoVersion, dynamoViewModel);
            if (!initResult.success)
            {
                // Release the claim so a compatible component in this process can try again.
                McpServerProcessOwnership.Release();
                return initResult;
            }

            DynamoToolHelper.DynamoConsoleLog($"*** DynamoMCP v{McpServerVersion} ***");
            LogTestHooksBuild();
            NodeHelpPackageWatcher.Attach(dynamoModel);
            LogIdsdkInitialization();

            // Now start the MCP server
            var serverResult = DynamoMcpServer.StartMcpServer();
            // isInitialized is set only after StartMcpServer returns, so a throw here leaves the
            // flag false and the catch releases the claim.
            isInitialized = true;
            // The self-test runs after the server has started, and LogIdsdkSelfTest swallows its
            // own failures, so it cannot undo a successful start.
            LogIdsdkSelfTest();
            return (true, $"{initResult.message}\n{serverResult}");
        }
        catch (Exception ex)
        {
            McpServerProcessOwnership.Release();
            return (false, $"Failed to initialize MCP Server: {ex.Message}");
        }
    }

    /// <summary>
    /// Initializes the ADP IDSDK wrapper and logs whether Bearer-token validation uses it or
    /// falls back to JWKS signature verification.
    /// </summary>
    private static void LogIdsdkInitialization()
    {
        var ok = IdsdkValidator.Initialize();
        if (ok)
        {
            DynamoToolHelper.DynamoConsoleLog(
                $"*** MCP Bearer-token validation enabled via ADP IDSDK wrapper ({IdsdkValidator.DescribeWrapper()}); " +
                $"tokens the wrapper does not evaluate fall back to JWKS signature verification. ***");
            DynamoToolHelper.DynamoConsoleLog(
                $"*** MCP IDSDK load order: {IdsdkValidator.DescribeLoadedIdsdkModules()} ***");
        }
        else
        {
            DynamoToolHelper.DynamoConsoleLog(
                $"*** MCP Bearer-token validation via the ADP IDSDK wrapper is unavailable: {IdsdkValidator.LastInitializationError} " +
                $"Tokens will be verified against the issuing authority's published JWKS instead. ***");
        }
    }

    /// <summary>
    /// Runs the IDSDK self-test at startup and logs its result, flagging an unhealthy or
    /// bypassed result.
    /// </summary>
    private static void LogIdsdkSelfTest()
    {
        try
        {
            var (result, detail) = McpRequestAuthorizer.SelfTestIdsdk();
            DynamoToolHelper.DynamoConsoleLog(
                $"*** MCP IDSDK self-test: {detail} ***",
                result == IdsdkValidator.SelfTestResult.Unhealthy
                    || result == IdsdkValidator.SelfTestResult.Bypassed);
        }
        catch (Exception ex)
        {
            // The self-test must never be the thing that takes the server down.
            DynamoToolHelper.DynamoConsoleLog($"*** MCP IDSDK self-test could not run ({ex.GetType().Name}: {ex.Message}). ***");
        }
    }

    private static void LogTestHooksBuild()
    {
    }

    /// <summary>
    /// Dynamo Player Extension version of Initialize.
    /// </summary>
    /// <param name="playerHostDynamo">HostDynamo instance provided from Dynamo Player.</param>
    /// <param name="playerController">Dynamo Controller instance provided from Dynamo Player.</param>
    /// <param name="dynamoVersion">Player version of Dynamo Core.</param>
    /// <returns>Success or failure to initialize the extension</returns>
    public static (bool Success, string Message) Initialize(PlayerHostDynamo playerHostDynamo, DynamoController playerController, Version dynamoVersion)
    {
        if (isInitialized)
        {
            return (true, "MCP Server already initialized");
        }

        // The context is checked before claiming, so an invalid Player call never holds or
        // releases the process claim.
        if (playerHostDynamo == default || playerController == default || dynamoVersion == null)
        {
            return (false, "Invalid Dynamo Player context provided");
        }
        if (!McpServerProcessOwnership.TryClaim())
        {
            return (true, "MCP Server is already owned by another component in this process; add-in initialization skipped");
        }

        try
        {
            DynamoToolHelper.PlayerHost = playerHostDynamo;
            DynamoToolHelper.PlayerController = playerController;

            // A version mismatch releases the claim, but PlayerHost and PlayerController stay set.
            if (!DynamoToolHelper.CheckDynamoVersion(dynamoVersion))
            {
                McpServerProcessOwnership.Release();
                return (false, "Incompatible Dynamo version");
            }

            // Feed Dynamo's own logger into the log buffer. In Player mode the add-in
            // host owns the logger, so this hooks it.
            DynamoLogToolInternal.AttachToLogger(playerHostDynamo.DynamoModel?.Logger);

            DynamoToolHelper.DynamoConsoleLog($"*** DynamoMCP v{McpServerVersion} ***");
            NodeHelpPackageWatcher.Attach(DynamoToolHelper.GetDynamoModel());
            LogIdsdkInitialization();
            var serverResult = DynamoMcpServer.StartMcpServer();
            isInitialized = true;
            LogIdsdkSelfTest();
            return (true, serverResult ?? "");
        }
        catch (Exception ex)
        {
            McpServerProcessOwnership.Release();
            return (false, $"Failed to initialize MCP Server: {ex.Message}");
        }
    }

    public static string Shutdown()
    {
        if (!isInitialized)
        {
            return "MCP Server was not initialized";
        }

        try
        {
            // IdsdkValidator.Shutdown runs only if StopMcpServer does not throw.
            var result = DynamoMcpServer.StopMcpServer();
            IdsdkValidator.Shutdown();
            return result;
        }
        catch (Exception ex)
        {
            return $"Error during MCP Server shutdown: {ex.Message}";
        }
        finally
        {
            // The finally block always clears the flag and the claim, even when stopping fails, so
            // a later Initialize can run.
            DynamoLogToolInternal.DetachFromLogger();
            isInitialized = false;
            McpServerProcessOwnership.Release();
            NodeHelpPackageWatcher.Detach();
        }
    }

    public static string GetStatus()
    {
        if (!isInitialized)
        {
            return "MCP Server not initialized";
        }

        return DynamoMcpServer.GetMcpServerStatus();
    }
}
