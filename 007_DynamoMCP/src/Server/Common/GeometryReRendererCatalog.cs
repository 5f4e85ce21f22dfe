namespace Dynamo.MCP.Server.Common
{
    /// <summary>
    /// The nodes that draw the geometry arriving on an input port again in the 3D view, so the
    /// upstream preview only doubles it: the display-with-colour node and the geometry
    /// transforms (Scale, Translate, Rotate, Transform, Mirror), each on its geometry input.
    /// </summary>
    internal static class GeometryReRendererCatalog
    {
        /// <summary>
        /// Keyed by "Class.Method" of the creation name; the display node is keyed by its method
        /// alone, whatever class declares it.
        /// </summary>
        private static readonly Dictionary<string, int> reRenderedPortByMethod = new(StringComparer.Ordinal)
        {
            ["ByGeometryColor"] = 0,
            ["Geometry.Scale"] = 0,
            ["Geometry.Translate"] = 0,
            ["Geometry.Rotate"] = 0,
            ["Geometry.Transform"] = 0,
            ["Geometry.Mirror"] = 0,
        };

        /// <summary>
        /// True when the node with this creation name (e.g. "Namespace.Class.Method@argTypes")
        /// re-renders the geometry on input port <paramref name="portIndex"/>.
        /// </summary>
        internal static bool ReRendersInputPort(string creationName, int portIndex)
        {
            if (string.IsNullOrEmpty(creationName))
                return false;
            int at = creationName.IndexOf('@');
            string qualified = at < 0 ? creationName : creationName.Substring(0, at);
            int methodDot = qualified.LastIndexOf('.');
            if (methodDot <= 0)
                return false;
            string method = qualified.Substring(methodDot + 1);
            string classAndMethod = qualified.Substring(qualified.LastIndexOf('.', methodDot - 1) + 1);
            return (reRenderedPortByMethod.TryGetValue(classAndMethod, out int port)
                    || reRenderedPortByMethod.TryGetValue(method, out port))
                   && port == portIndex;
        }
    }
}
