using System;
using System.Reflection;

namespace Dynamo.PridaTix
{
    /// <summary>
    /// Detects drift between the ADP SDK wrapper this build was compiled against
    /// and the wrapper loaded in the process at runtime.
    /// </summary>
    internal static class AdpWrapperCompatibility
    {
        internal const string CompiledAgainstWrapperVersion = "7.0.14";

        /// <summary>
        /// True when an exception indicates the resident wrapper binary doesn't
        /// satisfy the shapes this build was compiled against (missing member,
        /// changed type) — i.e. an incompatible SDK, not a transient failure.
        /// </summary>
        internal static bool IsBindingFailure(Exception ex)
        {
            // Any other exception type is treated as a non-binding failure.
            return ex is MissingMemberException or TypeLoadException;
        }

        /// <summary>
        /// Builds the user-facing text that names both the loaded and the required wrapper version,
        /// along with the exception that exposed the mismatch.
        /// </summary>
        internal static string BuildIncompatibleMessage(string loadedWrapperVersion, Exception ex)
        {
            return
                $"PridaTix is incompatible with the ADP SDK wrapper loaded in this process " +
                $"(AdpSDKCSharpWrapper {loadedWrapperVersion}); this build requires {CompiledAgainstWrapperVersion}. " +
                $"The Assistant is disabled for this session. {ex.GetType().Name}: {ex.Message}";
        }

        // Reads the wrapper's *file* version, falling back to its AssemblyVersion.
        internal static string DescribeLoadedWrapper(Type wrapperType)
        {
            // The file version is preferred because it can differ from the assembly version;
            // "unknown" covers a missing assembly version.
            var asm = wrapperType.Assembly;
            var fileVersion = asm.GetCustomAttribute<AssemblyFileVersionAttribute>()?.Version;
            if (!string.IsNullOrEmpty(fileVersion)) return fileVersion;
            return asm.GetName().Version?.ToString() ?? "unknown";
        }
    }
}
