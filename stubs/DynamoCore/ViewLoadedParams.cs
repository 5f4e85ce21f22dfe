// Stand-in for the host program's view-loaded parameters (no window: HostWindow only carries its
// DataContext), written from this project's calls. The WPF build takes ViewExtensionsWpf.cs instead.
using Dynamo.Extensions;

namespace Dynamo.Wpf.Extensions
{
    /// <summary>The host's main window as extensions see it: its data context is the view model.</summary>
    public class HostWindow
    {
        public object DataContext { get; set; }
    }

    public partial class ViewLoadedParams
    {
        public ViewLoadedParams(Dynamo.ViewModels.DynamoViewModel viewModel)
        {
            DynamoWindow = new HostWindow { DataContext = viewModel };
            CommandExecutive = new ExtensionCommandExecutive(viewModel.Model);
        }

        public HostWindow DynamoWindow { get; }
        public ICommandExecutive CommandExecutive { get; }
    }
}
