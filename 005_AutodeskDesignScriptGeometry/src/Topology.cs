namespace Autodesk.DesignScript.Geometry;

/// <summary>
/// Wrapping representation of Autodesk.DesignScript.Interfaces.ITopologyEntity
/// </summary>
[System.Diagnostics.CodeAnalysis.SuppressMessage("Microsoft.Naming", "CA1724:TypeNamesShouldNotMatchNamespaces", Justification = "this matches types in other namespaces, at the moment, prefer to be consistent")]
[ProtoGeometryGenerator.GenerateFromInterface(typeof(Autodesk.DesignScript.Interfaces.ITopologyEntity), typeof(Autodesk.DesignScript.Interfaces.IGeometryFactory))]
public class Topology : Geometry
{
    #region Wrapped Methods

    /// <summary>
    /// Exposes an internal ITopologyEntity object.
    /// </summary>
    /// <param name="host"></param>
    /// <exclude></exclude>
    [System.Diagnostics.CodeAnalysis.SuppressMessage("Microsoft.Design", "CA1062:ValidateArgumentsOfPublicMethods", MessageId = "0", Justification = "DSCompiler's verified.")]
    internal Topology(Autodesk.DesignScript.Interfaces.ITopologyEntity host) : base(host)
    {

    }

    /// <summary>
    /// A wrapping representation of Autodesk.DesignScript.Interfaces.ITopologyEntity
    /// </summary>
    /// <exclude></exclude>
    internal new Autodesk.DesignScript.Interfaces.ITopologyEntity TopologyEntity
    {
        get
        {
            // Null when the host is not an ITopologyEntity. Vertices, Edges and Faces then throw
            // NullReferenceException.
            return HostImpl as Autodesk.DesignScript.Interfaces.ITopologyEntity;
        }
    }

    #endregion

    #region Properties

    /// <summary>
    /// Returns array of Vertex in a Topology object.
    /// </summary>
    public Vertex[] Vertices
    {
        // Every read asks the kernel, wraps a new array and passes it to this.Track. Store the
        // result rather than reading the property inside a loop.
        get { return this.Track(Vertex.Wrap(TopologyEntity.Vertices)); }
    }

    /// <summary>
    /// Returns array of Edge in a Topology object.
    /// </summary>
    public Edge[] Edges
    {
        // Like Vertices, each read builds and tracks a new Edge array.
        get { return this.Track(Edge.Wrap(TopologyEntity.Edges)); }
    }

    /// <summary>
    /// Returns array of Face in a Topology object.
    /// </summary>
    public Face[] Faces
    {
        // Like Vertices, each read builds and tracks a new Face array.
        get { return this.Track(Face.Wrap(TopologyEntity.Faces)); }
    }

    #endregion

    #region Type registration

    /// <summary>
    /// Registers the Topology wrapper for ITopologyEntity hosts.
    /// </summary>
    internal static void InitType()
    {
        // Registers the wrapper for plain ITopologyEntity hosts. Surface and Sphere register their
        // own, more specific, host types.
        Geometry.RegisterHostType(typeof(Autodesk.DesignScript.Interfaces.ITopologyEntity), host => new Topology(host as Autodesk.DesignScript.Interfaces.ITopologyEntity));
    }

    #endregion

    #region Internal static constructors

    /// <summary>
    /// Wraps an ITopologyEntity into a Topology
    /// </summary>
    /// <param name="host"></param>
    /// <returns></returns>
    internal static Topology Wrap(Autodesk.DesignScript.Interfaces.ITopologyEntity host)
    {
        // Goes through the registered factory. The as-cast gives null when the wrapper built is
        // not a Topology.
        return Wrap(host as Autodesk.DesignScript.Interfaces.IGeometryEntity) as Topology;
    }

    /// <summary>
    /// Wraps an Array of Autodesk.DesignScript.Interfaces.ITopologyEntity into an array of Topology
    /// </summary>
    /// <param name="hosts"></param>
    /// <returns></returns>
    [System.Diagnostics.CodeAnalysis.SuppressMessage("Microsoft.Design", "CA1062:ValidateArgumentsOfPublicMethods", MessageId = "0", Justification = "DSCompiler's verified.")]
    internal static Topology[] Wrap(Autodesk.DesignScript.Interfaces.ITopologyEntity[] hosts)
    {
        // ToArray wraps every element now. A null array throws ArgumentNullException.
        return System.Linq.Enumerable.ToArray(System.Linq.Enumerable.Select(hosts, Wrap));
    }

    /// <summary>
    /// Wraps an Array of Array of Autodesk.DesignScript.Interfaces.ITopologyEntity into an array of array of Topology
    /// </summary>
    /// <param name="hosts"></param>
    /// <returns></returns>
    [System.Diagnostics.CodeAnalysis.SuppressMessage("Microsoft.Design", "CA1062:ValidateArgumentsOfPublicMethods", MessageId = "0", Justification = "DSCompiler's verified.")]
    internal static Topology[][] Wrap(Autodesk.DesignScript.Interfaces.ITopologyEntity[][] hosts)
    {
        // Each inner array goes through the single-array overload.
        return System.Linq.Enumerable.ToArray(System.Linq.Enumerable.Select(hosts, Wrap));
    }

    #endregion

    #region Internal static methods

    /// <summary>
    /// Unwraps a Topology into an Autodesk.DesignScript.Interfaces.ITopologyEntity
    /// </summary>
    /// <param name="o"></param>
    /// <returns></returns>
    [System.Diagnostics.CodeAnalysis.SuppressMessage("Microsoft.Design", "CA1062:ValidateArgumentsOfPublicMethods", MessageId = "0", Justification = "DSCompiler's verified.")]
    internal static Autodesk.DesignScript.Interfaces.ITopologyEntity Unwrap(Topology o)
    {
        // A null Topology throws NullReferenceException here.
        return o.TopologyEntity;
    }

    /// <summary>
    /// Unwraps an IEnumerable of Topology into an Array of Autodesk.DesignScript.Interfaces.ITopologyEntity.
    /// </summary>
    /// <param name="o"></param>
    /// <returns></returns>
    [System.Diagnostics.CodeAnalysis.SuppressMessage("Microsoft.Design", "CA1062:ValidateArgumentsOfPublicMethods", MessageId = "0", Justification = "DSCompiler's verified.")]
    internal static Autodesk.DesignScript.Interfaces.ITopologyEntity[] Unwrap(System.Collections.Generic.IEnumerable<Topology> o)
    {
        // A null element in the sequence throws NullReferenceException.
        return System.Linq.Enumerable.ToArray(System.Linq.Enumerable.Select(o, Unwrap));
    }

    /// <summary>
    /// Unwraps an Array of Topology into an Autodesk.DesignScript.Interfaces.ITopologyEntity.
    /// </summary>
    /// <param name="o"></param>
    /// <returns></returns>
    [System.Diagnostics.CodeAnalysis.SuppressMessage("Microsoft.Design", "CA1062:ValidateArgumentsOfPublicMethods", MessageId = "0", Justification = "DSCompiler's verified.")]
    internal static Autodesk.DesignScript.Interfaces.ITopologyEntity[] Unwrap(Topology[] o)
    {
        return System.Linq.Enumerable.ToArray(System.Linq.Enumerable.Select(o, Unwrap));
    }

    /// <summary>
    /// Unwraps an Array of Array of Topology into an Autodesk.DesignScript.Interfaces.ITopologyEntity.
    /// </summary>
    /// <param name="o"></param>
    /// <returns></returns>
    [System.Diagnostics.CodeAnalysis.SuppressMessage("Microsoft.Design", "CA1062:ValidateArgumentsOfPublicMethods", MessageId = "0", Justification = "DSCompiler's verified.")]
    internal static Autodesk.DesignScript.Interfaces.ITopologyEntity[][] Unwrap(Topology[][] o)
    {
        return System.Linq.Enumerable.ToArray(System.Linq.Enumerable.Select(o, Unwrap));
    }

    #endregion

    #region Public methods

    /// <summary>
    /// Returns the string "Topology"
    /// </summary>
    /// <returns></returns>
    public override string ToString()
    {
        // This returns a constant and never reads the entity.
        return "Topology";
    }

    /// <summary>
    /// For debugging purpose.
    /// </summary>
    /// <param name="builder"></param>
    internal override void AppendTo(System.Text.StringBuilder builder)
    {
        builder.Append("Topology");
    }

    #endregion
}
