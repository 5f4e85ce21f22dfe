using System;
using System.Collections.Generic;
using System.IO;
using Dynamo.Models;
using Dynamo.PackageManager;

namespace Dynamo.MCP.Server.Common
{
    /// <summary>
    /// Resolves a node's loading assembly, or its <c>.dyf</c> custom-node definition path, to
    /// the package that owns it.
    /// </summary>
    internal sealed class PackageNodeIndex
    {
        internal static readonly PackageNodeIndex Empty = new PackageNodeIndex(
            new List<(string dir, string name)>(),
            new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase),
            new Dictionary<Guid, string>());

        private readonly List<(string dir, string name)> packageRoots;
        private readonly Dictionary<string, string> assemblyToPackage;
        private readonly Dictionary<Guid, string> customNodeToPackage;
        /// <summary>
        /// This cache is filled lazily by ResolveByPackageRoot. The class has no lock, so one
        /// instance is meant to be used from one thread at a time.
        /// </summary>
        private readonly Dictionary<string, string> directoryToPackage =
            new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);

        private PackageNodeIndex(
            List<(string dir, string name)> packageRoots,
            Dictionary<string, string> assemblyToPackage,
            Dictionary<Guid, string> customNodeToPackage)
        {
            this.packageRoots = packageRoots;
            this.assemblyToPackage = assemblyToPackage;
            this.customNodeToPackage = customNodeToPackage;
        }

        /// <summary>
        /// Snapshots the installed packages: <c>PackageLoader.LocalPackages</c> with each package's
        /// root directory, <c>LoadedAssemblies</c> and <c>LoadedCustomNodes</c>.
        /// </summary>
        internal static PackageNodeIndex Build(DynamoModel dynamoModel)
        {
            if (dynamoModel == null) return Empty;

            PackageLoader loader;
            try
            {
                loader = dynamoModel.GetPackageManagerExtension()?.PackageLoader;
            }
            catch (Exception ex)
            {
                DynamoToolHelper.DynamoConsoleLog(
                    "PackageNodeIndex: package manager unavailable, package names will not resolve (" + ex.Message + ")", true);
                return Empty;
            }

            if (loader?.LocalPackages == null) return Empty;

            var roots = new List<(string, string)>();
            var assemblies = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            var customNodes = new Dictionary<Guid, string>();

            foreach (Package package in loader.LocalPackages)
            {
                // A package without a name cannot be reported, so its roots, assemblies and custom
                // nodes are all skipped.
                if (package == null || string.IsNullOrWhiteSpace(package.Name)) continue;
                string dir = NormalizeDirectory(package.RootDirectory);
                if (dir != null) roots.Add((dir, package.Name));

                if (package.LoadedAssemblies != null)
                {
                    foreach (PackageAssembly packageAssembly in package.LoadedAssemblies)
                    {
                        string key = ResolveAssemblyKey(packageAssembly);
                        // TryAdd keeps the first package seen for an assembly or function id. A
                        // later package with the same key does not replace it.
                        if (key != null) assemblies.TryAdd(key, package.Name);
                    }
                }

                if (package.LoadedCustomNodes != null)
                {
                    foreach (CustomNodeInfo info in package.LoadedCustomNodes)
                    {
                        // An empty function id is skipped so unset ids never map to a package.
                        if (info != null && info.FunctionId != Guid.Empty)
                            customNodes.TryAdd(info.FunctionId, package.Name);
                    }
                }
            }

            return new PackageNodeIndex(roots, assemblies, customNodes);
        }

        /// <summary>A loaded assembly's path or file name (e.g. "NoArgumentNode.dll") → package name; null when unowned.</summary>
        internal string ResolveForAssembly(string assemblyPathOrName)
        {
            string key = NormalizeAssemblyName(assemblyPathOrName);
            // The exact assembly-name lookup is tried first. The directory fallback catches
            // assemblies loaded from a package folder but not listed in LoadedAssemblies.
            if (key != null && assemblyToPackage.TryGetValue(key, out string package))
                return package;
            // Fallback: the assembly lives under a package directory.
            return ResolveByPackageRoot(assemblyPathOrName);
        }

        /// <summary>A custom node definition's function id → package name; null when unowned.</summary>
        internal string ResolveForCustomNode(Guid functionId)
        {
            return customNodeToPackage.TryGetValue(functionId, out string package) ? package : null;
        }

        /// <summary>
        /// A custom node definition's path → package name, by containment under an
        /// installed package root (roots carry a trailing separator, so "Pkg-backup"
        /// does not match root "Pkg").
        /// </summary>
        internal string ResolveForCustomNodePath(string customNodePath)
        {
            return ResolveByPackageRoot(customNodePath);
        }

        /// <summary>
        /// Root containment: the file's normalized directory is matched against the
        /// normalized package roots; the first containing root wins. Each resolved
        /// directory's answer is cached, including a miss.
        /// </summary>
        private string ResolveByPackageRoot(string filePath)
        {
            if (packageRoots.Count == 0 || string.IsNullOrWhiteSpace(filePath)) return null;
            string fileDirectory;
            try
            {
                // Relative paths are refused rather than resolved against the working directory,
                // which would match against unrelated roots.
                if (!Path.IsPathRooted(filePath)) return null;
                fileDirectory = NormalizeDirectory(Path.GetDirectoryName(filePath));
            }
            catch (Exception)
            {
                return null;
            }
            if (fileDirectory == null) return null;
            if (directoryToPackage.TryGetValue(fileDirectory, out string cached)) return cached;
            string best = null;
            foreach ((string root, string package) in packageRoots)
            {
                // Roots are checked in package enumeration order. With nested roots, whichever was
                // listed first wins, not the deepest one.
                if (!fileDirectory.StartsWith(root, StringComparison.OrdinalIgnoreCase)) continue;
                best = package; // first containing root wins
                break;
            }
            // A null answer is stored as well, so repeated misses for one directory skip the root
            // scan.
            directoryToPackage[fileDirectory] = best;
            return best;
        }

        /// <summary>
        /// Snapshot-time normalization: GetFullPath folds "..", separators and
        /// relative hops; the trailing separator makes StartsWith containment
        /// substring-safe ("Pkg" vs "PkgEvil"). Null rejects the root outright.
        /// </summary>
        private static string NormalizeDirectory(string directory)
        {
            if (string.IsNullOrWhiteSpace(directory)) return null;
            try
            {
                string full = Path.GetFullPath(directory);
                // "C:\Pkg" becomes "C:\Pkg\". A path already ending in either separator is left as
                // it is.
                return full.EndsWith(Path.DirectorySeparatorChar) || full.EndsWith(Path.AltDirectorySeparatorChar)
                    ? full
                    : full + Path.DirectorySeparatorChar;
            }
            catch (Exception)
            {
                return null;
            }
        }

        /// <summary>
        /// The assembly lookup key: the file name of <see cref="PackageAssembly.LocalFilePath"/>
        /// first, then the assembly Name.
        /// </summary>
        private static string ResolveAssemblyKey(PackageAssembly packageAssembly)
        {
            if (packageAssembly == null) return null;
            string byPath = NormalizeAssemblyName(packageAssembly.LocalFilePath);
            if (byPath != null) return byPath;
            try
            {
                return NormalizeAssemblyName(packageAssembly.Name);
            }
            catch (Exception)
            {
                return null;
            }
        }

        private static string NormalizeAssemblyName(string value)
        {
            if (string.IsNullOrWhiteSpace(value)) return null;
            try
            {
                // Only the bare file name is kept, so "C:\x\Foo.dll", "Foo.dll" and "Foo" all give
                // the key "Foo", and keys are compared ignoring case.
                string fileName = Path.GetFileNameWithoutExtension(value);
                return string.IsNullOrWhiteSpace(fileName) ? null : fileName;
            }
            catch (ArgumentException)
            {
                return null; // illegal path characters in an untrusted package assembly name
            }
        }
    }
}
