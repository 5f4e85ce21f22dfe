// Stand-in for the host program's view model and view-extension API, written from this project's calls (no window; the view-loaded parameters are in ViewLoadedParams.cs).
using Dynamo.Graph;
using Dynamo.Graph.Workspaces;
using Dynamo.Models;
using Dynamo.Wpf.ViewModels.Watch3D;

namespace Dynamo.ViewModels
{
    public partial class DynamoViewModel
    {
        public DynamoViewModel(DynamoModel model)
        {
            Model = model;
            // A view model exists only when the host runs with its UI.
            model.State = DynamoModel.DynamoModelState.StartedUI;
        }

        public DynamoModel Model { get; }
        public HomeWorkspaceModel HomeSpace => Model.CurrentWorkspace as HomeWorkspaceModel;
        public WorkspaceViewModel CurrentSpaceViewModel => new(Model.CurrentWorkspace);
        public DefaultWatch3DViewModel BackgroundPreviewViewModel { get; } = new();
        /// <summary>The side bar's tabs (each with a Tag); the stand-in shows none.</summary>
        public List<object> SideBarTabItems { get; } = new();

        public void ExecuteCommand(DynamoModel.RecordableCommand command) => Model.ExecuteCommand(command);

        /// <summary>Replaces the home workspace with an empty one.</summary>
        public void MakeNewHomeWorkspace(object parameter)
        {
            Selection.DynamoSelection.Instance.ClearSelection();
            Model.CurrentWorkspace = new HomeWorkspaceModel(Model.EngineController);
        }

        /// <summary>Writes the current workspace with its view block, as File > Save As does.</summary>
        public void SaveAs(string path, SaveContext saveContext, bool isBackup = false)
            => GraphFile.Write(Model.CurrentWorkspace, path, withView: true, rebind: !isBackup);
    }

    public class WorkspaceViewModel(WorkspaceModel model)
    {
        public WorkspaceModel Model { get; } = model;
    }
}

namespace Dynamo.Wpf.ViewModels.Watch3D
{
    /// <summary>The background 3D preview. The stand-in draws nothing, so there is nothing to delete.</summary>
    public class DefaultWatch3DViewModel
    {
        public void DeleteGeometryForIdentifier(string identifier, bool shouldDraw = true) { }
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
}
