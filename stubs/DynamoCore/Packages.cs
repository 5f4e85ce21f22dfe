// Stand-in for the host program's packages, node search and Python engines, written from this project's calls.
using System.Collections.ObjectModel;
using Dynamo.Models;
using Dynamo.Search.SearchElements;

namespace Dynamo.PackageManager
{
    public static class DynamoModelExtensions
    {
        public static PackageManagerExtension GetPackageManagerExtension(this DynamoModel model) => model?.PackageManager;
    }

    public class PackageManagerExtension
    {
        public PackageLoader PackageLoader { get; } = new();
    }

    /// <summary>The packages loaded into the session: the stand-in host loads none, so its events never fire.</summary>
    public class PackageLoader
    {
        public event Action<Package> PackgeLoaded;
        public event Action<Package> PackageRemoved;

        public IEnumerable<Package> LocalPackages => [];
    }

    public class Package(string name, string rootDirectory)
    {
        public string Name { get; } = name;
        public string RootDirectory { get; } = rootDirectory;
        public string NodeDocumentaionDirectory { get; } = Path.Combine(rootDirectory, "doc");
        public PackageLoadState LoadState { get; } = new();
        public List<PackageAssembly> LoadedAssemblies { get; } = new();
        public List<CustomNodeInfo> LoadedCustomNodes { get; } = new();
    }

    public class PackageAssembly(string name, string localFilePath)
    {
        public string Name { get; } = name;
        public string LocalFilePath { get; } = localFilePath;
    }

    public class PackageLoadState
    {
        public enum StateTypes { Loaded, Unloaded, Error }

        public StateTypes State { get; internal set; } = StateTypes.Loaded;
    }
}

namespace Dynamo.Search
{
    /// <summary>The node library as search sees it.</summary>
    public class NodeSearchModel
    {
        internal List<NodeSearchElement> entries = new();

        public IEnumerable<NodeSearchElement> Entries => entries;
    }
}

namespace Dynamo.Search.SearchElements
{
    /// <summary>One entry of the node library.</summary>
    public abstract class NodeSearchElement
    {
        public string Name { get; set; }
        public string FullName { get; set; }
        public string CreationName { get; set; }
        public string FullCategoryName { get; set; }
        public string Description { get; set; } = string.Empty;
        public string Assembly { get; set; }
        public bool IsVisibleInSearch { get; set; } = true;
        public IEnumerable<Tuple<string, string>> InputParameters { get; set; } = new List<Tuple<string, string>>();
        public ICollection<string> SearchKeywords { get; } = new List<string>();
    }

    public class CustomNodeSearchElement(Guid id, string path) : NodeSearchElement
    {
        public Guid ID { get; } = id;
        public string Path { get; } = path;
    }
}

namespace Dynamo.PythonServices
{
    public class PythonEngine(string name)
    {
        public string Name { get; } = name;
    }

    /// <summary>The Python engines a host session lists, by name; the stand-in's engines run no Python.</summary>
    public class PythonEngineManager
    {
        /// <summary>The engine new Python nodes use.</summary>
        public const string DefaultEngineName = "CPython3";

        public static PythonEngineManager Instance { get; } = new();

        public ObservableCollection<PythonEngine> AvailableEngines { get; } = new() { new(DefaultEngineName), new("PythonNet3") };
    }
}
