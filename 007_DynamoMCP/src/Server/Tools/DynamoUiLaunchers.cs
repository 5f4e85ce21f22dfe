using Dynamo.MCP.Server.Common;

namespace Dynamo.MCP.Server.Tools
{
    /// <summary>
    /// A host that can start Dynamo with its UI.
    /// </summary>
    internal interface IDynamoUiLauncher
    {
        /// <summary>The host name as shown to the user.</summary>
        string DisplayName { get; }

        /// <summary>True when <paramref name="hostName"/> is this host.</summary>
        bool Supports(string hostName);

        /// <summary>
        /// Asks the host to open Dynamo and its UI.
        /// </summary>
        /// <param name="timedOut">
        /// True when the host did not answer in time; Dynamo may still start afterwards.
        /// </param>
        /// <returns>An error message, or null on success.</returns>
        string? RequestUi(out bool timedOut);
    }

    /// <summary>A Dynamo Player host, e.g. Civil 3D, Alias or Tyto.</summary>
    internal class PlayerDynamoUiLauncher : IDynamoUiLauncher
    {
        private readonly string hostNameFragment;

        internal PlayerDynamoUiLauncher(string displayName, string hostNameFragment)
        {
            DisplayName = displayName;
            this.hostNameFragment = hostNameFragment;
        }

        public string DisplayName { get; }

        /// <summary>
        /// The match is a case-insensitive substring test, so any host name that contains the
        /// fragment is accepted. A short fragment such as "Civil" therefore matches every name that
        /// contains it.
        /// </summary>
        public bool Supports(string hostName) =>
            hostName.Contains(hostNameFragment, StringComparison.OrdinalIgnoreCase);

        public string? RequestUi(out bool timedOut)
        {
            // An out parameter must be set on every path, including both catch blocks.
            timedOut = false;
            try
            {
                // A no-op that requires the UI: waiting for it waits until the host has started
                // Dynamo with its UI.
                DynamoToolHelper
                    .RunActionRequiringUI(() => true)
                    .GetAwaiter()
                    .GetResult();
                return null;
            }
            catch (TimeoutException)
            {
                // Callers treat a timeout as a possible restart, so a recovery copy is kept rather
                // than deleted.
                timedOut = true;
                return $"Timed out waiting for {DisplayName} to start Dynamo with its UI. Dynamo may still open; " +
                    $"check {DisplayName}, and try again once it is idle.";
            }
            catch (Exception ex)
            {
                return $"{DisplayName} could not start Dynamo with its UI: {ex.Message}";
            }
        }
    }

    /// <summary>
    /// The Revit host.
    /// </summary>
    internal sealed class RevitDynamoUiLauncher : PlayerDynamoUiLauncher
    {
        internal RevitDynamoUiLauncher() : base("Revit", "Revit") { }
    }

    /// <summary>The hosts open_dynamo can start the UI from.</summary>
    internal static class DynamoUiLaunchers
    {
        /// <summary>
        /// Find takes the first launcher whose fragment the host name contains, so the order of
        /// entries decides overlaps. The list has a setter, and Find reads it on every call.
        /// </summary>
        internal static IReadOnlyList<IDynamoUiLauncher> All { get; set; } = new IDynamoUiLauncher[]
        {
            new RevitDynamoUiLauncher(),
            new PlayerDynamoUiLauncher("Civil 3D", "Civil"),
            new PlayerDynamoUiLauncher("Alias", "Alias"),
            new PlayerDynamoUiLauncher("Tyto", "Tyto"),
        };

        internal static IDynamoUiLauncher? Find(string hostName) =>
            All.FirstOrDefault(launcher => launcher.Supports(hostName));
    }
}
