using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Autodesk.DesignScript.Interfaces;

namespace Autodesk.DesignScript.Geometry
{
    public static class GeometrySettings
    {
        /// <summary>
        /// The path of the graph being run; relative file names are found beside it.
        /// </summary>
        public static string RootModulePath { get; set; }
    }

    internal static class GeometryExtensions
    {
        /// <summary>
        /// Finds a file given by a relative name: first from the working folder, then beside the
        /// root module (or the application). A rooted path is returned unchanged.
        /// </summary>
        internal static string LocateFile(this string fileName)
        {
            if (Path.IsPathRooted(fileName) || File.Exists(fileName))
                return Path.GetFullPath(fileName);

            string root = GeometrySettings.RootModulePath;
            string folder = string.IsNullOrEmpty(root) ? AppDomain.CurrentDomain.BaseDirectory : Path.GetDirectoryName(root);
            return Path.Combine(folder, fileName);
        }

        /// <summary>
        /// Wraps each kernel object in its most specific wrapper.
        /// </summary>
        internal static TOut[] ToArray<TOut, TIn>(this IEnumerable<TIn> hosts)
            where TOut : Geometry where TIn : IGeometryEntity
        {
            return hosts.Select(host => Geometry.Wrap(host) as TOut).ToArray();
        }
    }
}

namespace Autodesk.DesignScript.Geometry.Core
{
    public class EntityTags
    {
        /// <summary>
        /// The entity this one was taken from, if any.
        /// </summary>
        public DesignScriptEntity Parent { get; set; }
    }
}
