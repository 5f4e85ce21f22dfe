/*
 * Loads MCPServer.dll from an "mcp_server" folder beside the running assembly into its own
 * collectible load context, then reaches the server's host type only through reflection to start
 * and stop it. LoadAndInitialize must run first: it fills the static context, assembly and host
 * type that Shutdown later reads, and it loads them at most once per process, so repeated calls
 * reuse the same host type. Both methods turn failures, including exceptions thrown inside the
 * server, into returned messages instead of throwing.
 */
using System;
using System.IO;
using System.Reflection;
using System.Runtime.Loader;
using Dynamo.Extensions;
using Dynamo.Models;

namespace Dynamo.MCP
{
    /// <summary>
    /// Custom AssemblyLoadContext for loading MCP Server and its dependencies
    /// </summary>
    public class McpServerAssemblyLoadContext : AssemblyLoadContext
    {
        private readonly AssemblyDependencyResolver resolver;

        public McpServerAssemblyLoadContext(string mcpServerPath) : base("McpServerContext", isCollectible: true)
        {
            resolver = new AssemblyDependencyResolver(mcpServerPath);
        }

        protected override Assembly Load(AssemblyName assemblyName)
        {
            string path = resolver.ResolveAssemblyToPath(assemblyName);
            if (path != null)
            {
                return LoadFromAssemblyPath(path);
            }
            // For names the resolver can't map, returning null lets the default context supply the
            // assembly.
            return null;
        }
    }

    /// <summary>
    /// Loads and initializes the MCP Server assembly using reflection
    /// This avoids parameter mismatch issues between Dynamo versions
    /// </summary>
    public static class McpServerLoader
    {
        /// <summary>
        /// These three are set together on the first load and never cleared, so Shutdown acts on
        /// the host type from that one load.
        /// </summary>
        private static McpServerAssemblyLoadContext loadContext;
        private static Assembly mcpServerAssembly;
        private static Type mcpServerHostType;

        /// <summary>
        /// Loads the MCP Server assembly and initializes it
        /// </summary>
        public static (bool success, string message) LoadAndInitialize(
            ICommandExecutive commandExecutive,
            DynamoModel dynamoModel,
            Version dynamoVersion,
            object dynamoViewModel)
        {
            try
            {
                // Load MCP Server assembly if not already loaded
                if (loadContext == null)
                {
                    // The server path is built from this assembly's file location, e.g. bin/X.dll
                    // gives bin/mcp_server/MCPServer.dll.
                    string localAssemblyPath = Assembly.GetExecutingAssembly().Location;
                    string localAssemblyFolderPath = Path.GetDirectoryName(localAssemblyPath);
                    string mcpServerPath = Path.Combine(localAssemblyFolderPath, "mcp_server", "MCPServer.dll");

                    // Checked before the context is created, so a missing file leaves loadContext
                    // null and a later call tries the load again.
                    if (!File.Exists(mcpServerPath))
                    {
                        return (false, $"MCPServer.dll not found at: {mcpServerPath}");
                    }

                    loadContext = new McpServerAssemblyLoadContext(mcpServerPath);
                    mcpServerAssembly = loadContext.LoadFromAssemblyPath(mcpServerPath);
                    mcpServerHostType = mcpServerAssembly.GetType("Dynamo.MCP.Server.McpServerHost");
                }

                // If the type was missing on the first load, loadContext is already set, so every
                // later call fails here without reloading.
                if (mcpServerHostType == null)
                {
                    return (false, "McpServerHost type not found in MCPServer assembly");
                }

                // Dynamically find the Initialize method by its parameter types
                // This ensures we call the method with the correct number of parameters
                var initializeMethod = mcpServerHostType.GetMethod(
                    "Initialize",
                    BindingFlags.Public | BindingFlags.Static,
                    null,
                    new Type[] {
                        typeof(ICommandExecutive),
                        typeof(DynamoModel),
                        typeof(Version),
                        typeof(object)
                    },
                    null);

                // The lookup needs the exact parameter types (ICommandExecutive, DynamoModel,
                // Version, object); an Initialize that differs in any of them is reported here
                // instead of invoked.
                if (initializeMethod == null)
                {
                    return (false, "Initialize method not found in McpServerHost");
                }

                // Call Initialize method with appropriate parameters
                var result = initializeMethod.Invoke(
                    null,
                    new object[] { commandExecutive, dynamoModel, dynamoVersion, dynamoViewModel });

                // Only a (bool, string) tuple is accepted; any other return value, null included,
                // becomes a failure.
                if (result is ValueTuple<bool, string> tuple)
                {
                    return tuple;
                }

                return (false, "Initialize method returned unexpected result");
            }
            catch (Exception ex)
            {
                // Invoke wraps the server's exceptions in TargetInvocationException; unwrapping
                // reports the server's own message, or the wrapper's if there is no inner
                // exception.
                var innerException = ex is TargetInvocationException tie ? tie.InnerException ?? ex : ex;
                return (false, $"Failed to load and initialize MCPServer: {innerException.Message}");
            }
        }

        /// <summary>
        /// Tears down what the extension loaded. Safe to call multiple times: a
        /// no-op before <see cref="LoadAndInitialize"/> has run.
        /// </summary>
        public static string Shutdown()
        {
            // Only a null host type counts as not loaded; a host type left by a load whose
            // Initialize failed still gets its Shutdown invoked.
            if (mcpServerHostType == null)
            {
                return "MCP Server was not loaded by the extension; nothing to shut down";
            }

            try
            {
                var method = mcpServerHostType.GetMethod(
                    "Shutdown",
                    BindingFlags.Public | BindingFlags.Static,
                    null,
                    Type.EmptyTypes,
                    null);

                if (method == null)
                {
                    return "Shutdown method not found in McpServerHost";
                }

                var result = method.Invoke(null, null);
                // A null or non-string return is replaced by a generic completion message.
                return result as string ?? "MCP Server shutdown completed";
            }
            catch (Exception ex)
            {
                var innerException = ex is TargetInvocationException tie ? tie.InnerException ?? ex : ex;
                return $"Failed to shut down MCPServer: {innerException.Message}";
            }
        }
    }
}
