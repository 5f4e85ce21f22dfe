using System.Collections;
using System.Reflection;
using Dynamo.Selection;

namespace Dynamo.MCP.Server.Common
{
    /// <summary>
    /// Renders the host's view to PNG for <see cref="WorkspaceImageCaptureBackend"/>: the workspace
    /// canvas or the background 3D preview. WPF is resolved by reflection rather than referenced,
    /// so where it is absent there is no view and every call says so. Except
    /// <see cref="HasDynamoView"/>, members run on the UI thread.
    /// </summary>
    internal static class DynamoViewImageInterop
    {
        private const double Dpi = 96.0;

        /// <summary>What <see cref="Prepare"/> changed, for <see cref="Restore"/> to put back.</summary>
        private sealed record PreparedView(List<ISelectable> ClearedSelection);

        /// <summary>True when a WPF application runs and the host has a view model to show.</summary>
        internal static bool HasDynamoView()
        {
            var application = Type.GetType("System.Windows.Application, PresentationFramework");
            return application?.GetProperty("Current")?.GetValue(null) != null && ViewModel() != null;
        }

        /// <summary>Null when the source can be captured, otherwise the error text to report.</summary>
        internal static string Preflight(WorkspaceImageSource source)
        {
            var viewModel = ViewModel();
            var window = FindDynamoWindow(viewModel);
            if (window == null)
                return WorkspaceImageCapture.NoViewError;
            if (viewModel.GetType().GetProperty("ShowStartPage")?.GetValue(viewModel) is true)
                return WorkspaceImageCapture.StartPageError;
            var workspace = DynamoToolHelper.GetCurrentWorkspace();
            if (workspace == null)
                return WorkspaceImageCapture.NoWorkspaceError;

            if (source == WorkspaceImageSource.Background3D)
                return IsShown(FindElement(window, viewModel.BackgroundPreviewViewModel))
                    ? null
                    : WorkspaceImageCapture.Background3DUnavailableError;

            var nodes = workspace.Nodes.ToList();
            if (nodes.Count == 0 && !workspace.Notes.Any() && !workspace.Annotations.Any())
                return WorkspaceImageCapture.EmptyWorkspaceError;
            return nodes.Count == 0
                ? null
                : WorkspaceImageCapture.CheckCanvasExtent(
                    nodes.Max(n => n.X + n.Width) - nodes.Min(n => n.X),
                    nodes.Max(n => n.Y + n.Height) - nodes.Min(n => n.Y));
        }

        /// <summary>
        /// Empties the selection when asked, so no node draws its selection outline. The view's
        /// zoom and camera are left as they are, so nothing is zoomed to fit.
        /// </summary>
        internal static (object Token, bool NeedsSettle, bool ZoomedToFit) Prepare(WorkspaceImageSource source, CaptureOptions options)
        {
            var selection = DynamoSelection.Instance;
            if (options?.ClearSelection != true || selection == null || !selection.Selection.Any())
                return (new PreparedView(null), false, false);

            var cleared = selection.Selection.OfType<ISelectable>().ToList();
            selection.ClearSelection();
            return (new PreparedView(cleared), true, false);
        }

        internal static void Restore(object token)
        {
            if (token is PreparedView { ClearedSelection: { } cleared } && DynamoSelection.Instance is { } selection)
            {
                foreach (var item in cleared)
                    selection.Selection.Add(item);
            }
        }

        /// <summary>Writes the view as laid out to <paramref name="path"/>; null on success, otherwise the error.</summary>
        internal static string CaptureToPng(WorkspaceImageSource source, string path)
        {
            var viewModel = ViewModel();
            var window = FindDynamoWindow(viewModel);
            if (window == null)
                return WorkspaceImageCapture.NoViewError;

            bool background = source == WorkspaceImageSource.Background3D;
            var element = FindElement(window, background ? viewModel.BackgroundPreviewViewModel : viewModel.CurrentSpaceViewModel);
            string failure = background
                ? WorkspaceImageCapture.Background3DUnavailableError
                : WorkspaceImageCapture.CanvasRenderFailedError;
            return IsShown(element) && RenderToPng(element, path) ? null : failure;
        }

        private static Dynamo.ViewModels.DynamoViewModel ViewModel()
        {
            try
            {
                return DynamoToolHelper.PlayerHost?.DynamoViewModel;
            }
            catch (ApplicationException)
            {
                return null;
            }
        }

        /// <summary>The WPF window whose DataContext is the host's view model, or null.</summary>
        private static object FindDynamoWindow(object viewModel)
        {
            var application = Type.GetType("System.Windows.Application, PresentationFramework");
            var current = application?.GetProperty("Current")?.GetValue(null);
            if (current == null || viewModel == null)
                return null;
            var windows = current.GetType().GetProperty("Windows")?.GetValue(current) as IEnumerable;
            return windows?.Cast<object>().FirstOrDefault(w => ReferenceEquals(Read(w, "DataContext"), viewModel));
        }

        /// <summary>The first element under <paramref name="root"/> bound to <paramref name="dataContext"/>.</summary>
        private static object FindElement(object root, object dataContext)
        {
            var tree = Type.GetType("System.Windows.Media.VisualTreeHelper, PresentationCore");
            if (tree == null || dataContext == null)
                return null;
            var count = tree.GetMethod("GetChildrenCount");
            var child = tree.GetMethod("GetChild");
            var pending = new Stack<object>();
            pending.Push(root);
            while (pending.Count > 0)
            {
                var element = pending.Pop();
                if (!ReferenceEquals(element, root) && ReferenceEquals(Read(element, "DataContext"), dataContext))
                    return element;
                int children = (int)count.Invoke(null, new[] { element });
                for (int i = children - 1; i >= 0; i--)
                    pending.Push(child.Invoke(null, new[] { element, i }));
            }
            return null;
        }

        private static bool IsShown(object element) =>
            element != null && Read(element, "IsVisible") is true
            && Read(element, "ActualWidth") is double width && width >= 1
            && Read(element, "ActualHeight") is double height && height >= 1;

        /// <summary>RenderTargetBitmap of the element, encoded by PngBitmapEncoder.</summary>
        private static bool RenderToPng(object element, string path)
        {
            var imaging = "System.Windows.Media.Imaging.{0}, PresentationCore";
            var bitmapType = Type.GetType(string.Format(imaging, "RenderTargetBitmap"));
            var encoderType = Type.GetType(string.Format(imaging, "PngBitmapEncoder"));
            var frameType = Type.GetType(string.Format(imaging, "BitmapFrame"));
            var sourceType = Type.GetType(string.Format(imaging, "BitmapSource"));
            var pbgra32 = Type.GetType("System.Windows.Media.PixelFormats, PresentationCore")?.GetProperty("Pbgra32")?.GetValue(null);
            if (bitmapType == null || encoderType == null || frameType == null || sourceType == null || pbgra32 == null)
                return false;

            int width = (int)Math.Ceiling((double)Read(element, "ActualWidth"));
            int height = (int)Math.Ceiling((double)Read(element, "ActualHeight"));
            var bitmap = Activator.CreateInstance(bitmapType, width, height, Dpi, Dpi, pbgra32);
            bitmapType.GetMethod("Render")!.Invoke(bitmap, new[] { element });

            var encoder = Activator.CreateInstance(encoderType);
            var frame = frameType.GetMethod("Create", BindingFlags.Public | BindingFlags.Static, new[] { sourceType })!.Invoke(null, new[] { bitmap });
            ((IList)encoderType.GetProperty("Frames")!.GetValue(encoder)!).Add(frame);
            using (var stream = File.Create(path))
                encoderType.GetMethod("Save", new[] { typeof(Stream) })!.Invoke(encoder, new object[] { stream });
            return true;
        }

        private static object Read(object target, string property) =>
            target?.GetType().GetProperty(property, BindingFlags.Public | BindingFlags.Instance)?.GetValue(target);
    }
}
