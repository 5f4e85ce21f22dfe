using Autodesk.ADPDesktopSDK;
using System.IO.Pipes;
using System.Text.Json;
using System.Windows;

namespace Dynamo.PridaTix
{
    /// <summary>
    /// Pure helpers for the assistant button's image and enabled state, free of UI state so they
    /// can be checked in isolation.
    /// </summary>
    internal static class AssistantButtonAppearance
    {
        /// <summary>Logical size of the Assistant button image.</summary>
        internal const int IconRenderSize = 16;

        /// <summary>Opacity of the button image while the Assistant command is disabled.</summary>
        internal const double DisabledOpacity = 0.4;

        /// <summary>Opacity of the button image while the Assistant command is enabled.</summary>
        internal const double EnabledOpacity = 1.0;

        // Pre-rasterized logical-px square sizes: 16pt toolbar glyph × 100%/200%/300%,
        // plus spares so a toolbar-zoom Image.Width growth still hits a packed bitmap.
        internal static readonly int[] IconAssetSizes = { 16, 24, 32, 64 };

        internal static string IconAssetUri(int assetSize)
            => $"pack://application:,,,/PrivaZo;component/Images/aa-pingrid-{assetSize}.png";

        /// <summary>
        /// Picks the smallest packed bitmap at least as large as the scaled size, e.g. scale 1.5
        /// gives 24 and 2.0 gives 32; above 4.0 it stays at 64.
        /// </summary>
        internal static int ResolveIconAssetSize(double dpiScale)
        {
            // Zero, negative and NaN scales fall back to 1.0, giving the 16 px asset.
            if (!(dpiScale > 0)) dpiScale = 1.0;
            double logical = IconRenderSize * dpiScale;
            foreach (var size in IconAssetSizes)
            {
                if (size >= logical) return size;
            }
            return IconAssetSizes[IconAssetSizes.Length - 1];
        }

        /// <summary>
        /// Button-enabled rule: the Assistant command is enabled only when the IDSDK is
        /// available, the ADP wrapper is compatible, and either a graph is open or an
        /// Assistant panel is already active.
        /// </summary>
        internal static bool ResolveEnabled(
            bool graphOpen,
            bool panelActive,
            bool idsdkAvailable,
            bool adpWrapperCompatible = true)
            => idsdkAvailable && adpWrapperCompatible && (graphOpen || panelActive);

        /// <summary>
        /// Button opacity per the rule above: fully opaque when the conditions are met
        /// (command enabled → colored button), grayed at <see cref="DisabledOpacity"/>
        /// when not (command disabled → grayed button).
        /// </summary>
        internal static double ResolveButtonOpacity(
            bool graphOpen,
            bool panelActive,
            bool idsdkAvailable,
            bool adpWrapperCompatible = true)
            => ResolveEnabled(graphOpen, panelActive, idsdkAvailable, adpWrapperCompatible)
                ? EnabledOpacity
                : DisabledOpacity;
    }
}
