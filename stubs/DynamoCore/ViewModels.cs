// Stand-in for the host program's view model and view-extension API (Dynamo.ViewModels,
// Dynamo.Wpf.Extensions). The host's window is not rebuilt: HostWindow only carries its DataContext.
using Dynamo.Extensions;
using Dynamo.Models;

namespace Dynamo.ViewModels
{
    public partial class DynamoViewModel
    {
        public DynamoViewModel(DynamoModel model) { Model = model; }

        public DynamoModel Model { get; }
    }
}

namespace Dynamo.Wpf.Extensions
{
    /// <summary>An extension of the host's UI.</summary>
    public interface IViewExtension : IDisposable
    {
        string UniqueId { get; }
        string Name { get; }
        void Startup(ViewStartupParams viewStartupParams);
        void Loaded(ViewLoadedParams viewLoadedParams);
        void Shutdown();
    }

    public class ViewStartupParams
    {
        public ViewStartupParams(Version dynamoVersion) { DynamoVersion = dynamoVersion; }

        public Version DynamoVersion { get; }
    }

    /// <summary>The host's main window as extensions see it: its data context is the view model.</summary>
    public class HostWindow
    {
        public object DataContext { get; set; }
    }

    public partial class ViewLoadedParams
    {
        public ViewLoadedParams(ViewModels.DynamoViewModel viewModel)
        {
            DynamoWindow = new HostWindow { DataContext = viewModel };
            CommandExecutive = new ExtensionCommandExecutive(viewModel.Model);
        }

        public HostWindow DynamoWindow { get; }
        public ICommandExecutive CommandExecutive { get; }
    }
}
