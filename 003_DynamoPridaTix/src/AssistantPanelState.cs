using System;
using System.Threading.Tasks;

namespace Dynamo.PridaTix
{
    /// <summary>The host the extension runs in, found from the process name.</summary>
    internal enum HostProduct { Unknown, Revit, Sandbox, Civil3D }

    /// <summary>What the extension shows: the Assistant panel, a disabled placeholder, or nothing.</summary>
    internal enum AssistantUiMode { None, Panel, DisabledPlaceholder }

    /// <summary>Registers dynamo-mcp with an Assistant that the host owns, where no panel is shown here.</summary>
    public static class RegistrationUtils
    {
        /// <summary>Set by a host add-in that registers dynamo-mcp itself for this session.</summary>
        public static bool RegisteredByHost { get; set; }

        /// <summary>Throws when nothing was registered, so the caller does not unregister it later.</summary>
        public static async Task RegisterDynamoMcpAsync(int maxAttempts)
        {
            var manager = AdpSdkManager.Instance;
            var registered = await manager.RegisterDynamoMcpWithRetryAsync(maxAttempts).ConfigureAwait(false)
                ?? throw new InvalidOperationException(
                    $"DynamoMCP was not found, or not accepted by the Assistant, in {maxAttempts} attempts.");
            manager.LogAction?.Invoke("dynamo-mcp registered: " + registered);
        }

        public static void UnregisterDynamoMcp() => AdpSdkManager.Instance.UnregisterMcpServers();
    }

    internal static class PanelShutdownPolicy
    {
        /// <summary>Only a panel that exists and finished loading is destroyed; one still loading is left to the SDK.</summary>
        internal static bool ShouldCleanUpPanel(bool hasPanelId, bool isReady) => hasPanelId && isReady;
    }

    /// <summary>
    /// Lets one open or close of the panel run at a time. Each open gets a generation, so callbacks of an
    /// open that was closed or superseded can tell they are stale.
    /// </summary>
    internal sealed class PanelTransitionGuard
    {
        private int _generation;
        private int _currentOpen;

        internal bool TransitionInProgress { get; private set; }

        internal bool TryBeginTransition()
        {
            if (TransitionInProgress)
                return false;
            TransitionInProgress = true;
            return true;
        }

        /// <summary>Releases a transition that was taken but not carried out.</summary>
        internal void Abandon() => TransitionInProgress = false;

        internal int BeginOpen() => _currentOpen = ++_generation;

        internal bool IsOpenCurrent(int generation) => generation != 0 && generation == _currentOpen;

        internal void CompleteOpen(int generation)
        {
            if (IsOpenCurrent(generation))
                TransitionInProgress = false;
        }

        /// <summary>Ends the transition, whatever open was in flight, and makes every open so far stale.</summary>
        internal void CompleteClose()
        {
            _currentOpen = 0;
            TransitionInProgress = false;
        }
    }
}
