// Stand-in for the host program's members that the Assistant extension calls and that take no WPF type
// (view-extension base, IDSDK status, start page flag), written from its calls.
using System.ComponentModel;

namespace Dynamo.Wpf.Extensions
{
    /// <summary>A view extension with empty defaults; the host calls Closed when its side-bar tab closes.</summary>
    public abstract class ViewExtensionBase : IViewExtension
    {
        public abstract string UniqueId { get; }
        public abstract string Name { get; }
        public virtual void Startup(ViewStartupParams viewStartupParams) { }
        public virtual void Loaded(ViewLoadedParams viewLoadedParams) { }
        public virtual void Shutdown() { }
        public virtual void Dispose() { }
        public virtual void Closed() { }
    }

    public partial class ViewLoadedParams
    {
        /// <summary>Whether the host's identity library is initialised; null when the host has not said.</summary>
        public bool? IsIDSDKInitialized { get; set; }
    }
}

namespace Dynamo.ViewModels
{
    public partial class DynamoViewModel : INotifyPropertyChanged
    {
        private bool showStartPage;

        public event PropertyChangedEventHandler PropertyChanged;

        /// <summary>True while the start page is shown instead of a graph.</summary>
        public bool ShowStartPage
        {
            get => showStartPage;
            set
            {
                if (showStartPage == value) return;
                showStartPage = value;
                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(ShowStartPage)));
            }
        }
    }
}
