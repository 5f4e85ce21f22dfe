using System;
using Autodesk.ADPDesktopSDK;

namespace Dynamo.PridaTix
{
    /// <summary>
    /// What the Assistant SDK wrapper loaded in this process can do. Routing an in-process server's calls
    /// to its own callback came with the wrapper this build is compiled against, so older ones register
    /// by URL only.
    /// </summary>
    internal static class AdpAssistantSdkSupport
    {
        internal static readonly Version PerServerRoutingSince = new Version(AdpWrapperCompatibility.CompiledAgainstWrapperVersion);

        internal static bool SupportsPerServerRouting(out string reason) =>
            SupportsPerServerRouting(AdpWrapperCompatibility.DescribeLoadedWrapper(typeof(ADPDesktopSDKAPI)), out reason);

        /// <summary>Reason tells the outcome either way, for the log.</summary>
        internal static bool SupportsPerServerRouting(string loadedWrapperVersion, out string reason)
        {
            if (!Version.TryParse(loadedWrapperVersion, out var loaded) || loaded < PerServerRoutingSince)
            {
                reason = $"the loaded SDK wrapper ({loadedWrapperVersion}) has no per-server routing, which needs {PerServerRoutingSince} or later";
                return false;
            }
            reason = $"per-server routing supported (wrapper {loadedWrapperVersion}, needs {PerServerRoutingSince} or later)";
            return true;
        }
    }
}
