namespace Dynamo.PridaTix
{
    /// <summary>The colour theme the Assistant's panel is created and answered with.</summary>
    internal sealed class ThemeManager
    {
        internal static ThemeManager Instance { get; } = new ThemeManager();

        private ThemeManager()
        {
        }

        /// <summary>The host's UI is dark (its toolbar hovers in #444444), so the panel is dark too.</summary>
        internal string CurrentThemeName => "dark";
    }
}
