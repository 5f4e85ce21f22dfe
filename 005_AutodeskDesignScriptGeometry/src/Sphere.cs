using Autodesk.DesignScript.Runtime;
using static Autodesk.DesignScript.Runtime.Scaling;

namespace Autodesk.DesignScript.Geometry;

/// <summary>
/// Wrapping representation of Autodesk.DesignScript.Interfaces.ISphereEntity
/// </summary>
[System.Diagnostics.CodeAnalysis.SuppressMessage("Microsoft.Naming", "CA1716:IdentifiersShouldNotMatchKeywords", MessageId = "Autodesk.DesignScript.Geometry.Sphere.SubtractFrom(Autodesk.DesignScript.Geometry.Solid)", Justification = "Suppressing as it is not possible to re-name this public API as we track all our public APIs using a string representation"), ProtoGeometryGenerator.GenerateFromInterface(typeof(Autodesk.DesignScript.Interfaces.ISphereEntity), typeof(Autodesk.DesignScript.Interfaces.IGeometryFactory))]
public class Sphere : Solid
{
    #region Wrapped Methods

    /// <summary>
    /// Exposes an internal ISphereEntity object.
    /// </summary>
    /// <param name="host"></param>
    /// <exclude></exclude>
    [System.Diagnostics.CodeAnalysis.SuppressMessage("Microsoft.Design", "CA1062:ValidateArgumentsOfPublicMethods", MessageId = "0", Justification = "DSCompiler's verified.")]
    internal Sphere(Autodesk.DesignScript.Interfaces.ISphereEntity host) : base(host)
    {

    }

    #endregion

    #region Methods

    /// <summary>
    /// A wrapping representation of Autodesk.DesignScript.Interfaces.ISphereEntity
    /// </summary>
    /// <exclude></exclude>
    internal new Autodesk.DesignScript.Interfaces.ISphereEntity SphereEntity
    {
        // Null when the host is not an ISphereEntity. CenterPoint, Radius and Unwrap then throw
        // NullReferenceException.
        get
        {
            return HostImpl as Autodesk.DesignScript.Interfaces.ISphereEntity;
        }
    }

    #endregion

    #region Properties

    /// <summary>
    /// The Sphere's CenterPoint.
    /// </summary>
    public Point CenterPoint
    {
        // Nothing is cached here. Every read asks the kernel again and calls Point.Wrap again.
        get { return Point.Wrap(SphereEntity.CenterPoint); }
    }

    /// <summary>
    /// The Sphere's Radius.
    /// </summary>
    [Scaling(ScalingDimensionEnum.Distance)]
    public double Radius
    {
        // Kernel lengths are multiplied by scaleFactor to give document units. With scaleFactor
        // 10, a kernel radius of 0.5 reads as 5.
        get { return SphereEntity.Radius * scaleFactor; }
    }

    #endregion

    #region Type registration

    /// <summary>
    /// Registers the Sphere wrapper for ISphereEntity hosts.
    /// </summary>
    internal static void InitType()
    {
        // Lets the generic Geometry wrapping build a Sphere for an ISphereEntity host. For any
        // other host the cast in the lambda gives null.
        Geometry.RegisterHostType(typeof(Autodesk.DesignScript.Interfaces.ISphereEntity), host => new Sphere(host as Autodesk.DesignScript.Interfaces.ISphereEntity));
    }

    #endregion

    #region Public members

    /// <summary>
    /// Constructs a Sphere object by specifying its center and radius.
    /// </summary>
    /// <param name="centerPoint">Point indicating the center of the sphere. Defaults to WorldOrigin.</param>
    /// <param name="radius">The radius of the sphere.</param>
    /// <returns name="Sphere">Sphere object based on the specified parameters.</returns>
    /// <search>sphere, sphere by center point radius</search>
    public static Sphere ByCenterPointRadius([DefaultArgument("Autodesk.DesignScript.Geometry.Point.ByCoordinates(0, 0, 0)")] Point centerPoint, [Scaling(ScalingDimensionEnum.Distance)] double radius = 1)
    {
        // The check is given the radius in document units, before the division below.
        CheckArgsForAsmExtents(radius);
        // This is the inverse of Radius. Dividing by scaleFactor returns to kernel units, so
        // radius 5 with scaleFactor 10 reaches the kernel as 0.5.
        return Wrap(HostFactory.Factory.SphereByCenterPointRadius(Point.Unwrap(centerPoint), (radius / scaleFactor)));
    }

    /// <summary>
    /// Determines a Sphere by specifying four points.
    /// </summary>
    /// <param name="points">A list of four points through which the sphere will pass.</param>
    /// <returns name="Sphere">Sphere object based on the specified parameters.</returns>
    /// <search>sphere, byfourpoints</search>
    public static Sphere ByFourPoints(System.Collections.Generic.IEnumerable<Point> points)
    {
        // The number of points is not checked here. The kernel gets whatever count the sequence
        // holds.
        return Wrap(HostFactory.Factory.SphereByFourPoints(Point.Unwrap(points)));
    }

    /// <summary>
    /// Determines a sphere based on a best fit algorithm through a set of provided points.
    /// </summary>
    /// <param name="points">A list of points through which the sphere will pass.</param>
    /// <returns name="Sphere">Sphere object.</returns>
    /// <search>sphere, bybestfit, geometry</search>
    public static Sphere ByBestFit(System.Collections.Generic.IEnumerable<Point> points)
    {
        return Wrap(HostFactory.Factory.SphereByBestFit(Point.Unwrap(points)));
    }

    #endregion

    #region Internal static constructors

    /// <summary>
    /// Wraps an ISphereEntity into a Sphere
    /// </summary>
    /// <param name="host"></param>
    /// <returns></returns>
    internal static Sphere Wrap(Autodesk.DesignScript.Interfaces.ISphereEntity host)
    {
        // A null host gives null rather than a Sphere, so a failed kernel call reaches the caller
        // as null.
        return host == null ? null : new Sphere(host);
    }

    [System.Diagnostics.CodeAnalysis.SuppressMessage("Microsoft.Design", "CA1062:ValidateArgumentsOfPublicMethods", MessageId = "0", Justification = "DSCompiler's verified.")]
    internal static Sphere[] Wrap(Autodesk.DesignScript.Interfaces.ISphereEntity[] hosts)
    {
        // ToArray wraps every element now. Null elements become null entries, and a null array
        // throws ArgumentNullException.
        return System.Linq.Enumerable.ToArray(System.Linq.Enumerable.Select(hosts, Wrap));
    }

    [System.Diagnostics.CodeAnalysis.SuppressMessage("Microsoft.Design", "CA1062:ValidateArgumentsOfPublicMethods", MessageId = "0", Justification = "DSCompiler's verified.")]
    internal static Sphere[][] Wrap(Autodesk.DesignScript.Interfaces.ISphereEntity[][] hosts)
    {
        return System.Linq.Enumerable.ToArray(System.Linq.Enumerable.Select(hosts, Wrap));
    }

    #endregion

    #region Internal static methods

    [System.Diagnostics.CodeAnalysis.SuppressMessage("Microsoft.Design", "CA1062:ValidateArgumentsOfPublicMethods", MessageId = "0", Justification = "DSCompiler's verified.")]
    internal static Autodesk.DesignScript.Interfaces.ISphereEntity Unwrap(Sphere o)
    {
        // A null Sphere throws NullReferenceException here.
        return o.SphereEntity;
    }

    [System.Diagnostics.CodeAnalysis.SuppressMessage("Microsoft.Design", "CA1062:ValidateArgumentsOfPublicMethods", MessageId = "0", Justification = "DSCompiler's verified.")]
    internal static Autodesk.DesignScript.Interfaces.ISphereEntity[] Unwrap(System.Collections.Generic.IEnumerable<Sphere> o)
    {
        // A null element throws here, unlike Wrap, which keeps nulls.
        return System.Linq.Enumerable.ToArray(System.Linq.Enumerable.Select(o, Unwrap));
    }

    [System.Diagnostics.CodeAnalysis.SuppressMessage("Microsoft.Design", "CA1062:ValidateArgumentsOfPublicMethods", MessageId = "0", Justification = "DSCompiler's verified.")]
    internal static Autodesk.DesignScript.Interfaces.ISphereEntity[] Unwrap(Sphere[] o)
    {
        return System.Linq.Enumerable.ToArray(System.Linq.Enumerable.Select(o, Unwrap));
    }

    [System.Diagnostics.CodeAnalysis.SuppressMessage("Microsoft.Design", "CA1062:ValidateArgumentsOfPublicMethods", MessageId = "0", Justification = "DSCompiler's verified.")]
    internal static Autodesk.DesignScript.Interfaces.ISphereEntity[][] Unwrap(Sphere[][] o)
    {
        return System.Linq.Enumerable.ToArray(System.Linq.Enumerable.Select(o, Unwrap));
    }

    #endregion

    #region Public methods

    /// <summary>
    /// Return string representation of this object.
    /// </summary>
    /// <returns>String</returns>
    /// <search>sphere,tostring,tostring,geometry</search>
    public override string ToString()
    {
        var builder = DesignScriptEntity.GetBuilder();
        AppendTo(builder);
        return builder.ToString();
    }

    /// <summary>
    /// For debugging purpose.
    /// </summary>
    /// <param name="builder"></param>
    internal override void AppendTo(System.Text.StringBuilder builder)
    {
        // Radius is written in document units, the same value the public property returns.
        builder.Add("Sphere(CenterPoint = ", CenterPoint)
        .Add(", Radius = ", Radius).Append(")");
    }

    #endregion
}
