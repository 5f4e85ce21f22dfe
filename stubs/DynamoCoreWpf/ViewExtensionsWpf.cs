// Stand-in for the host program's view-loaded parameters as WPF extensions see them: stubs/DynamoCore/
// ViewLoadedParams.cs with the window a WPF Window, plus the menu and side-bar members that take WPF
// types. Written from this project's calls.
using System.Windows;
using System.Windows.Controls;
using Dynamo.Extensions;

namespace Dynamo.Wpf.Extensions
{
    public partial class ViewLoadedParams
    {
        private readonly List<MenuItem> extensionMenuItems = new();
        private readonly Dictionary<IViewExtension, UIElement> sideBarTabs = new();

        public ViewLoadedParams(Dynamo.ViewModels.DynamoViewModel viewModel)
        {
            DynamoWindow = new Window { DataContext = viewModel };
            CommandExecutive = new ExtensionCommandExecutive(viewModel.Model);
        }

        public Window DynamoWindow { get; }
        public ICommandExecutive CommandExecutive { get; }

        /// <summary>Adds an item to the host's Extensions menu.</summary>
        public void AddExtensionMenuItem(MenuItem menuItem) => extensionMenuItems.Add(menuItem);

        /// <summary>Shows the extension's control as a tab of the host's side bar.</summary>
        public void AddToExtensionsSideBar(IViewExtension viewExtension, UIElement content) => sideBarTabs[viewExtension] = content;

        /// <summary>Closes the extension's side-bar tab and tells the extension.</summary>
        public void CloseExtensioninInSideBar(ViewExtensionBase viewExtension)
        {
            if (sideBarTabs.Remove(viewExtension))
                viewExtension.Closed();
        }
    }
}
