using System;
using System.Threading;
using Dynamo.Logging;
using Dynamo.Wpf.Extensions;

namespace Dynamo.MCP
{
    /// <summary>
    /// ViewExtension is the Dynamo interface for View API access. If your extension needs to launch the Dynamo context menu, or to access the Dynamo main window,
    ///  use this extension point
    /// </summary>
    public class McpViewExtension : IViewExtension, IDisposable, ILogSource
    {
        private Version dynamoVersion;
        /// <summary>
        /// 0 until the first Dispose, then 1; swapped atomically so the server is stopped at most
        /// once.
        /// </summary>
        private int disposed;
        /// <summary>
        /// Set only when this instance started the server, so disposing never stops one started by
        /// the CLI extension.
        /// </summary>
        private bool startedServer;

        public event Action<ILogMessage> MessageLogged;

        /// <summary>
        /// An identifier used to uniquely identify an instance of an extension.
        /// </summary>
        public string UniqueId => "FAB268A8-6C83-4389-8AB8-F9AE92D6091E";

        /// <summary>
        /// The name of the extension to display in the Dynamo UI.
        /// </summary>
        public string Name => "Dynamo MCP View Extension";

        /// <summary>
        /// Called to start an IViewExtension used to configure the application.
        /// </summary>
        /// <param name="viewStartupParams"></param>
        public void Startup(ViewStartupParams viewStartupParams)
        {
            dynamoVersion = viewStartupParams.DynamoVersion;

            // Only logs here; unlike the CLI extension, Loaded does not check the version again.
            if(dynamoVersion < new Version(4,0,0))
            {
                this.OnMessageLogged("Dynamo MCP View Extension is incompatible with this version of Dynamo. You need Dynamo Version 4.0.0 or higher to connect to the MCP Server", true);
                return;
            }

        }

        /// <summary>
        /// Called when the IViewExtension is loaded.  
        /// </summary>
        /// <param name="viewLoadedParams"></param>
        public void Loaded(ViewLoadedParams viewLoadedParams)
        {
            try
            {
                // Read through dynamic, so a missing DynamoWindow member throws a binder exception
                // that the catch below logs and rethrows.
                dynamic dynamoWindow = ((dynamic)viewLoadedParams).DynamoWindow;
                object dataContext = dynamoWindow?.DataContext as object;
                // A window whose DataContext is anything else yields null and stops initialization
                // below.
                Dynamo.ViewModels.DynamoViewModel dynamoViewModel = dataContext as Dynamo.ViewModels.DynamoViewModel;

                if (dynamoViewModel == null)
                {
                    this.OnMessageLogged("Dynamo Model is null. Cannot initialize MCP Server.", true);
                    return;
                }

                // In CLI mode, do NOT start MCP server from Loaded event.
                //  CLI mode: McpExtension.Ready() method handles initialization by calling LoadAndInitialize()
                if (dynamoViewModel.Model.CLIMode)
                    return;

                // Passes the real view model as the last argument, which the CLI extension sets to
                // null.
                var (success, message) = McpServerLoader.LoadAndInitialize(viewLoadedParams.CommandExecutive, dynamoViewModel.Model, dynamoVersion, dynamoViewModel);

                if (success)
                {
                    startedServer = true;
                    OnMessageLogged(message);
                }
                else
                {
                    // The failure is logged here and again, with the same text, by the catch below
                    // before the rethrow.
                    this.OnMessageLogged("Failed to initialize MCP Server: " + message, true);
                    throw new Exception(message);
                }
            }
            catch (Exception ex)
            {
                this.OnMessageLogged("Error initializing MCP Server: " + ex.Message, true);
                throw;
            }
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
            if (!startedServer) return;
            string message = McpServerLoader.Shutdown();
            OnMessageLogged(message);
        }

        private void OnMessageLogged(string msg, bool isError = false)
        {
            if (string.IsNullOrEmpty(msg)) return;

            if (this.MessageLogged != null)
            {
                ILogMessage message = isError? LogMessage.Error("MCP: " + msg) : LogMessage.Info("MCP: " + msg);
                // The null check above skips building a message when there are no subscribers.
                this.MessageLogged?.Invoke(message);
            }
        }
    }
}
