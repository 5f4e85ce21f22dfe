using System.Collections.Generic;
using System.Linq;

namespace Autodesk.DesignScript.Geometry;

/// <summary>
/// Wrapping representation of Autodesk.DesignScript.Interfaces.IUVEntity
/// </summary>
[System.Diagnostics.CodeAnalysis.SuppressMessage("Microsoft.Naming", "CA1716:IdentifiersShouldNotMatchKeywords", MessageId = "Autodesk.DesignScript.Geometry.UV.V", Justification = "Suppressing as it is not possible to re-name this public API as we track all our public APIs using a string representation"), ProtoGeometryGenerator.GenerateFromInterface(typeof(Autodesk.DesignScript.Interfaces.IUVEntity), typeof(Autodesk.DesignScript.Interfaces.IGeometryFactory))]
public class UV
{
    #region Private members

    /// <summary>
    /// A wrapping representation of Autodesk.DesignScript.Interfaces.IUVEntity
    /// </summary>
    /// <exclude></exclude>
    internal Autodesk.DesignScript.Interfaces.IUVEntity UVEntity { get; }

    /// <summary>
    /// Exposes an internal IUVEntity object.
    /// </summary>
    /// <param name="host"></param>
    /// <exclude></exclude>
    [System.Diagnostics.CodeAnalysis.SuppressMessage("Microsoft.Design", "CA1062:ValidateArgumentsOfPublicMethods", MessageId = "0", Justification = "DSCompiler's verified.")]
    internal UV(Autodesk.DesignScript.Interfaces.IUVEntity host)
    {
        // The host is stored as given. Wrap filters out null, but a direct call with null makes U
        // and V throw.
        UVEntity = host;
    }

    #endregion

    #region Properties

    /// <summary>
    /// Get the U parameter value of a UV object.
    /// </summary>
    public double U
    {
        // Read from the entity on every access. Nothing is cached.
        get { return UVEntity.U; }
    }

    /// <summary>
    /// Get the V parameter value of a UV object.
    /// </summary>
    public double V
    {
        get { return UVEntity.V; }
    }

    #endregion

    #region Static constructors

    /// <summary>
    /// Construct a UV by specifying its U, V parameters.
    /// </summary>
    /// <param name="u">U param value for a UV object.</param>
    /// <param name="v">V param value for a UV object.</param>
    /// <returns name="UV">The resulting UV object.</returns>
    public static UV ByCoordinates(double u = 0, double v = 0)
    {
        // u and v are parameters, not lengths, so they pass through unscaled.
        return Wrap(HostFactory.Factory.UVByCoordinates(u, v));
    }
    #endregion

    #region Internal static constructors

    /// <summary>
    /// Wraps an IUVEntity into a UV
    /// </summary>
    /// <param name="host"></param>
    /// <returns></returns>
    internal static UV Wrap(Autodesk.DesignScript.Interfaces.IUVEntity host)
    {
        // A null host gives null rather than a UV.
        return host == null ? null : new UV(host);
    }

    [System.Diagnostics.CodeAnalysis.SuppressMessage("Microsoft.Design", "CA1062:ValidateArgumentsOfPublicMethods", MessageId = "0", Justification = "DSCompiler's verified.")]
    internal static UV[] Wrap(Autodesk.DesignScript.Interfaces.IUVEntity[] hosts)
    {
        return System.Linq.Enumerable.ToArray(System.Linq.Enumerable.Select(hosts, Wrap));
    }

    [System.Diagnostics.CodeAnalysis.SuppressMessage("Microsoft.Design", "CA1062:ValidateArgumentsOfPublicMethods", MessageId = "0", Justification = "DSCompiler's verified.")]
    internal static UV[][] Wrap(Autodesk.DesignScript.Interfaces.IUVEntity[][] hosts)
    {
        return System.Linq.Enumerable.ToArray(System.Linq.Enumerable.Select(hosts, Wrap));
    }

    #endregion

    #region Internal static methods

    [System.Diagnostics.CodeAnalysis.SuppressMessage("Microsoft.Design", "CA1062:ValidateArgumentsOfPublicMethods", MessageId = "0", Justification = "DSCompiler's verified.")]
    internal static Autodesk.DesignScript.Interfaces.IUVEntity Unwrap(UV o)
    {
        // A null UV throws NullReferenceException here.
        return o.UVEntity;
    }

    [System.Diagnostics.CodeAnalysis.SuppressMessage("Microsoft.Design", "CA1062:ValidateArgumentsOfPublicMethods", MessageId = "0", Justification = "DSCompiler's verified.")]
    internal static Autodesk.DesignScript.Interfaces.IUVEntity[] Unwrap(System.Collections.Generic.IEnumerable<UV> o)
    {
        return System.Linq.Enumerable.ToArray(System.Linq.Enumerable.Select(o, Unwrap));
    }

    [System.Diagnostics.CodeAnalysis.SuppressMessage("Microsoft.Design", "CA1062:ValidateArgumentsOfPublicMethods", MessageId = "0", Justification = "DSCompiler's verified.")]
    internal static Autodesk.DesignScript.Interfaces.IUVEntity[] Unwrap(UV[] o)
    {
        return System.Linq.Enumerable.ToArray(System.Linq.Enumerable.Select(o, Unwrap));
    }

    [System.Diagnostics.CodeAnalysis.SuppressMessage("Microsoft.Design", "CA1062:ValidateArgumentsOfPublicMethods", MessageId = "0", Justification = "DSCompiler's verified.")]
    internal static Autodesk.DesignScript.Interfaces.IUVEntity[][] Unwrap(UV[][] o)
    {
        return System.Linq.Enumerable.ToArray(System.Linq.Enumerable.Select(o, Unwrap));
    }

    #endregion
    #region Public methods

    /// <summary>
    /// Test whether an object deep equals to this UV object.
    /// </summary>
    /// <param name="other">The other object to test equals with.</param>
    /// <returns>true if the specified object is a UV with equal U and V values.</returns>
    public override bool Equals(object other)
    {
        // UV derives from object, so this is reference equality. The same instance returns true
        // without reading U and V.
        if (base.Equals(other))
            return true;

        UV testObj = other as UV;
        // Exact comparison with no tolerance, so 0.1 + 0.2 and 0.3 are not equal. double.Equals
        // counts NaN as equal to NaN, unlike ==.
        if (testObj != null && U.Equals(testObj.U) && V.Equals(testObj.V))
        {
            return true;
        }

        return false;
    }

    /// <summary>
    /// Return the hashcode of this UV object.
    /// </summary>
    /// <returns name="int"></returns>
    public override int GetHashCode()
    {
        // Hashes the same two values Equals compares, so equal UVs hash alike. Changing one method
        // without the other breaks dictionary and set lookups.
        return (U, V).GetHashCode();
    }

    /// <summary>
    /// Return string representation of this object.
    /// </summary>
    /// <returns>String</returns>
    /// <search>UVParameters,UV,tostring</search>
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
    internal void AppendTo(System.Text.StringBuilder builder)
    {
        // Gives text such as "UV(U = 0.5, V = 1)", using the same U and V values that Equals
        // compares.
        builder.Add("UV(U = ", U)
        .Add(", V = ", V).Append(")");
    }

    #endregion
}
