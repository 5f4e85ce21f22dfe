using System;
using System.Reflection;
using System.Threading;
using Dynamo.Events;
using Dynamo.Extensions;
using Dynamo.Logging;
using Dynamo.Models;

namespace Dynamo.MCP
{
    /// <summary>
    /// Lightweight Dynamo extension for CLI mode (DynamoWPFCLI).
    /// Unlike McpViewExtension (WPF), this extension does NOT depend on WPF types
    /// like DynamoView or DynamoViewModel, making it compatible with CLI-only loaders.
    /// 
    /// It extracts DynamoModel from ReadyParams via reflection, then delegates
    /// to McpServerLoader.LoadAndInitialize() (same as the WPF extension).
    /// </summary>
    public class McpExtension : IExtension, IDisposable, ILogSource
    {
        /// <summary>
        /// Set in Startup; Ready and the version gate read it afterwards, so Ready is expected to
        /// run after Startup.
        /// </summary>
        private Version dynamoVersion;
        /// <summary>
        /// 0 until the first Dispose, then 1; swapped atomically so concurrent Shutdown and Dispose
        /// calls stop the server at most once.
        /// </summary>
        private int disposed;
        /// <summary>
        /// Only true after this instance's LoadAndInitialize succeeded, so Dispose never stops a
        /// server started by the view extension.
        /// </summary>
        private bool startedServer;

        public event Action<ILogMessage> MessageLogged;

        /// <summary>
        /// An identifier used to uniquely identify an instance of an extension.
        /// </summary>
        public string UniqueId => "3F2A6B41-9C0E-4D5B-8A17-2E6D4C81B9F3";

        /// <summary>
        /// The name of the extension to display in the Dynamo UI.
        /// </summary>
        public string Name => "Dynamo MCP CLI Extension";

        /// <summary>
        /// Called to start an IExtension used to configure the application.
        /// </summary>
        /// <param name="startupParams"></param>
        public void Startup(StartupParams startupParams)
        {
            dynamoVersion = startupParams.DynamoVersion;

            // Startup only logs here; Ready checks the version again before starting the server.
            if (!IsSupportedDynamoVersion)
            {
                this.OnMessageLogged("Dynamo MCP Extension is incompatible with this version of Dynamo. You need Dynamo Version 4.0.0 or higher to connect to the MCP Server", true);
                return;
            }
        }

        /// <summary>
        /// Returns true if the current version of Dynamo supports this extension.  Gates Dynamo 4.0.0 and above
        /// </summary>
        private bool IsSupportedDynamoVersion => dynamoVersion >= new Version(4, 0, 0);

        /// <summary>
        /// Called when the IExtension is ready.  
        /// </summary>
        /// <param name="rp"></param>
        public void Ready(ReadyParams rp)
        {
            // Every failure is logged and then rethrown, so the host still sees the exception.
            try
            {
                // Extract DynamoModel from ReadyParams using reflection.
                // ReadyParams has a private field 'dynamoModel' that is the DynamoModel.
                var dynamoModelField = rp.GetType().GetField("dynamoModel",
                    BindingFlags.NonPublic | BindingFlags.Instance);

                // A renamed or missing field gives null here instead of throwing, which leads to
                // the logged error below.
                var dynamoModel = dynamoModelField?.GetValue(rp) as DynamoModel;

                if (dynamoModel == null)
                {
                    this.OnMessageLogged("Could not resolve DynamoModel from ReadyParams. Cannot initialize MCP Server.", true);
                    return;
                }

                // Outside CLI mode the view extension's Loaded starts the server, so returning
                // here avoids a second start.
                if (!dynamoModel.CLIMode)
                    return;

                if (!IsSupportedDynamoVersion)
                    return;

                if (!IsWpfRuntimeAvailable())
                {
                    // MCPServer binds DynamoPlayerSession, which transitively loads
                    // PresentationFramework and related WPF assemblies. Binding this
                    // extension on a host that doesn't provide the WindowsDesktop.App
                    // runtime (e.g., CLI on Linux/generic-host) would fail with
                    // FileNotFoundException during Initialize. Bail out cleanly instead.
                    this.OnMessageLogged(
                        "MCP server not started: this host does not provide the Microsoft.WindowsDesktop.App runtime, " +
                        "which DynamoPlayer requires. Use DynamoWPFCLI for headless MCP sessions.",
                        isError: false);
                    return;
                }

                // Passes null for the view model because none exists in CLI mode; the loader
                // forwards it to Initialize as-is.
                var (success, message) = McpServerLoader.LoadAndInitialize(rp.CommandExecutive, dynamoModel, dynamoVersion, null);

                if (success)
                {
                    startedServer = true;
                    OnMessageLogged(message);
                }
                else
                {
                    // Turns a reported failure into an exception so the catch below logs it and
                    // rethrows, just like a loader exception.
                    throw new InvalidOperationException(message);
                }
            }
            catch (Exception ex)
            {
                OnMessageLogged("Error initializing MCP Server: " + ex.Message, true);
                throw;
            }
        }

        // Detects whether the Microsoft.WindowsDesktop.App runtime (which hosts
        // PresentationFramework, PresentationCore, and WindowsBase) is loaded or
        // can be resolved. Probing for a WPF type avoids triggering a
        // FileNotFoundException during MCPServer's eager dependency resolution.
        private static bool IsWpfRuntimeAvailable()
        {
            // A type lookup with an assembly-qualified name returns null instead of throwing when
            // the assembly cannot be resolved.
            return Type.GetType("System.Windows.Application, PresentationFramework") != null;
        }

        public void Shutdown()
        {
            Dispose();
        }

        public void Dispose()
        {
            if (Interlocked.Exchange(ref disposed, 1) != 0)
            {
                return;
            }
            // The disposed flag is already set, so a later call never retries even if no server
            // was started.
            if (!startedServer) return;
            // Stop only what this extension started. Routing through
            // McpServerLoader.Shutdown mirrors McpViewExtension.
            string message = McpServerLoader.Shutdown();
            OnMessageLogged(message);
        }

        private void OnMessageLogged(string msg, bool isError = false)
        {
            if (string.IsNullOrEmpty(msg)) return;

            // The message is built only when someone listens; with no subscribers, log calls are
            // dropped.
            if (this.MessageLogged != null)
            {
                ILogMessage message = isError? LogMessage.Error("MCP: " + msg) : LogMessage.Info("MCP: " + msg);
                this.MessageLogged?.Invoke(message);
            }
        }
    }
}
