using System.Collections.Generic;
using System.Linq;
using Autodesk.DesignScript.Geometry.Properties;
using Autodesk.DesignScript.Interfaces;
using Autodesk.DesignScript.Runtime;
using System;
using static Autodesk.DesignScript.Runtime.Scaling;

namespace Autodesk.DesignScript.Geometry;

/// <summary>
/// Wrapping representation of Autodesk.DesignScript.Interfaces.ISurfaceEntity
/// </summary>
[ProtoGeometryGenerator.GenerateFromInterface(typeof(Autodesk.DesignScript.Interfaces.ISurfaceEntity), typeof(Autodesk.DesignScript.Interfaces.IGeometryFactory))]
public class Surface : Topology
{
    #region Wrapped Methods

    /// <summary>
    /// Exposes an internal ISurfaceEntity object.
    /// </summary>
    /// <param name="host"></param>
    /// <exclude></exclude>
    [System.Diagnostics.CodeAnalysis.SuppressMessage("Microsoft.Design", "CA1062:ValidateArgumentsOfPublicMethods", MessageId = "0", Justification = "DSCompiler's verified.")]
    internal Surface(Autodesk.DesignScript.Interfaces.ISurfaceEntity host) : base(host)
    {

    }

    /// <summary>
    /// A wrapping representation of Autodesk.DesignScript.Interfaces.ISurfaceEntity
    /// </summary>
    /// <exclude></exclude>
    internal new Autodesk.DesignScript.Interfaces.ISurfaceEntity SurfaceEntity
    {
        get
        {
            // Null when the host is not an ISurfaceEntity. Every member below that reads
            // SurfaceEntity then throws NullReferenceException.
            return HostImpl as Autodesk.DesignScript.Interfaces.ISurfaceEntity;
        }
    }

    /// <summary>
    /// Area of a Surface object.
    /// </summary>
    [Scaling(ScalingDimensionEnum.Area)]
    public virtual double Area
    {
        // Area scales with the square of the factor. A kernel area of 3 with scaleFactor 10 reads
        // as 300.
        get { return SurfaceEntity.Area * Math.Pow(scaleFactor, 2); }
    }

    /// <summary>
    /// Perimeter of a Surface object.
    /// </summary>
    [Scaling(ScalingDimensionEnum.Distance)]
    public virtual double Perimeter
    {
        // Perimeter is a length, so it is scaled once. A kernel perimeter of 4 with scaleFactor 10
        // reads as 40.
        get { return SurfaceEntity.Perimeter * scaleFactor; }
    }

    #endregion

    #region Properties

    /// <summary>
    /// Defines if the surface is closed in the U parameter.
    /// </summary>
    public bool ClosedInU
    {
        get { return SurfaceEntity.ClosedInU; }
    }

    /// <summary>
    /// Defines if the surface is closed in the V parameter.
    /// </summary>
    public bool ClosedInV
    {
        get { return SurfaceEntity.ClosedInV; }
    }

    /// <summary>
    /// Defines if the surface is closed in both U and V parameter.
    /// </summary>
    public bool Closed
    {
        get { return SurfaceEntity.Closed; }
    }

    #endregion

    #region Type registration

    /// <summary>
    /// Registers the Surface wrapper for ISurfaceEntity hosts.
    /// </summary>
    internal static void InitType()
    {
        // Surface.Wrap goes through the generic Geometry.Wrap, so this registration is what lets
        // it produce a Surface for an ISurfaceEntity host.
        Geometry.RegisterHostType(typeof(Autodesk.DesignScript.Interfaces.ISurfaceEntity), host => new Surface(host as Autodesk.DesignScript.Interfaces.ISurfaceEntity));
    }

    #endregion

    #region Methods

    /// <summary>
    /// Subtracts the given Solid from this Surface.
    /// </summary>
    /// <param name="trimmingEntity">The geometry used to subtract from the surface.</param>
    /// <returns name="difference"></returns>
    /// <search>surface, subtractfrom</search>
    public Geometry[] SubtractFrom(Solid trimmingEntity)
    {
        // The kernel result may be any geometry type, so it goes through Geometry.Wrap rather than
        // Surface.Wrap.
        return Geometry.Wrap(SurfaceEntity.SubtractFrom(Solid.Unwrap(trimmingEntity)));
    }

    #region Difference
    
    /// <summary>
    /// This method takes multiple objects and subtracts them all together
    /// from a single surface
    /// </summary>
    ///
    /// <param name="others">The trimming surface used to subract from</param>
    /// <returns name="surface">The resulting surface.</returns>
    public Surface Difference(IEnumerable<Surface> others)
    {
        // Surface.Unwrap copies others into an array before the call and throws on a null element.
        return Wrap(SurfaceEntity.Difference(Unwrap(others)));
    }

    #endregion

    /// <summary>
    /// Returns the UV coordinates (in-surface parameters) of closest projection of 
    /// a given point onto the surface.
    /// </summary>
    /// <param name="point">The point to project onto the surface.</param>
    /// <returns name="UV">UV parameters of closest projection of the given point.</returns>
    /// <search>UVParameterAtPoint,surface</search>
    public UV UVParameterAtPoint(Point point)
    {
        // The UV is in the surface's own parameter space, so no scaleFactor is applied.
        return UV.Wrap(SurfaceEntity.UVParameterAtPoint(Point.Unwrap(point)));
    }

    /// <summary>
    ///     Returns a trimmed form of a Surface. The interior of the loops defines
    ///     the region that remains.
    /// </summary>
    /// <param name="loops"> The edge PolyCuves to trim the Surface.</param>
    /// <returns name="surface"> The trimmed surface</returns>    
    [Obsolete(message: "This method is deprecated and will be removed in a future Dynamo release. Use Surface."+nameof(TrimWithEdgeLoops)+"(PolyCurve[] loops, double tolerance) instead.")]
    [IsVisibleInDynamoLibrary(false)]
    [IsObsolete("surface_trimwithedgeloops_deprecated", typeof(Resources))]
    public Surface TrimWithEdgeLoops(IEnumerable<PolyCurve> loops)
    {
        // This calls the kernel overload that takes no tolerance. It does not forward to the newer
        // method with tolerance 0.
        return Wrap(SurfaceEntity.TrimWithEdgeLoops(PolyCurve.Unwrap(loops)));
    }

    /// <summary>
    ///     Returns a trimmed form of a Surface. The interior of the 
    ///     loops defines the region that remains.
    /// </summary>
    /// <param name="loops">The edge-loop PolyCurves to trim the Surface.</param>
    /// <param name="tolerance">Maximum allowable distance from the proposed
    ///     boundary to the surface edge.</param>
    /// <returns name="surface">The trimmed surface</returns>
    /// <search>trimwithedgeloops, surface</search>
    public Surface TrimWithEdgeLoops(IEnumerable<PolyCurve> loops, [Scaling(ScalingDimensionEnum.Distance)] double tolerance = 0)
    {
        // The check is given the tolerance in document units, before conversion.
        CheckArgsForAsmExtents(tolerance);
        // With the default of 0, the kernel gets 0 at any scale. A tolerance of 1 with scaleFactor
        // 10 reaches the kernel as 0.1.
        return Wrap(SurfaceEntity.TrimWithEdgeLoops(PolyCurve.Unwrap(loops), (tolerance / scaleFactor)));
    }

    /// <summary>
    /// Compute the normal of a Surface object at a given point.
    /// </summary>
    /// <param name="point">The point on the surface at which to locate the normal.</param>
    /// <returns name="Vector">The normal to the surface geometry at point.</returns>
    /// <search>surface, normalatpoint</search>
    [Scaling(ScalingDimensionEnum.UnitVector)]
    public Vector NormalAtPoint(Point point)
    {
        // This method is marked UnitVector. The wrapped vector is scaled by 1 / scaleFactor, which
        // is 0.1 for scaleFactor 10, while lengths elsewhere are multiplied by the factor.
        return Vector.Wrap(SurfaceEntity.NormalAtPoint(Point.Unwrap(point))).Scale(1 / scaleFactor);
    }


    /// <summary>
    /// Convert a surface to NurbsSurface format.
    /// </summary>
    /// <returns name="surface">NURB Surface equivalent of this surface.</returns>
    [IsVisibleInDynamoLibrary(false)]
    [Obsolete(message:"This method is deprecated and will be removed in a future version of Dynamo. Use " +  nameof(ToNurbsSurface) +  "(bool limitSurface) instead.")]
    [IsObsolete("surface_tonurbs_deprecated", typeof(Resources))]
    public NurbsSurface ToNurbsSurface()
    {
        // No limitSurface flag is passed, so the trimming choice is left to the kernel's own
        // overload.
        return NurbsSurface.Wrap(SurfaceEntity.ToNurbsSurface());
    }


    /// <summary>
    /// Convert a surface to NurbsSurface format.
    /// </summary>
    /// <param name="limitSurface">If True, output surface is trimmed to this surface's extents.</param>
    /// <returns name="surface">NURB Surface equivalent of this surface.</returns>
    /// <search>tonurbssurface, surface</search>
    public NurbsSurface ToNurbsSurface(bool limitSurface = true)
    {
        // By default limitSurface is true and the flag is forwarded unchanged.
        return NurbsSurface.Wrap(SurfaceEntity.ToNurbsSurface(limitSurface));
    }


    /// <summary>
    /// Convert a Surface to a NurbsSurface within a provided tolerance. 
    /// </summary>
    /// <param name="tolerance">Tolerance.</param>
    /// <returns name="surface">A NurbsSurface that lies within tolerance of this surface.</returns>
    public NurbsSurface ApproximateWithTolerance([Scaling(ScalingDimensionEnum.Distance)] double tolerance = 0.001)
    {
        // The check sees the tolerance in document units.
        CheckArgsForAsmExtents(tolerance);
        // The default of 0.001 with scaleFactor 10 reaches the kernel as 0.0001.
        return NurbsSurface.Wrap(SurfaceEntity.ApproximateWithTolerance((tolerance / scaleFactor)));
    }


    /// <summary>
    /// Thicken a surface by offseting it one-half its thickness in either direction.
    /// </summary>
    /// <param name="thickness">The thickness of the new solid.</param>
    /// <returns name="solid">A new solid created by offseting and joining two sections of the surface by one-half the thickness, in either direction.</returns>
    public Solid Thicken([Scaling(ScalingDimensionEnum.Distance)] double thickness = 1)
    {
        // The check sees the thickness in document units, before conversion.
        CheckArgsForAsmExtents(thickness);
        // A thickness of 1 with scaleFactor 10 reaches the kernel as 0.1.
        return Solid.Wrap(SurfaceEntity.Thicken((thickness / scaleFactor)));
    }

    /// <summary>
    /// Thicken a surface by a predefined amount.
    /// </summary>
    /// <param name="thickness">Thickness.</param>
    /// <param name="both_sides">True to apply distance on both sides, False to apply only on one side.</param>
    /// <returns name="solid">A new solid created by offseting and joining two sections of the surface by one-half the thickness, in either direction.</returns>
    /// <search>surface, thicken, solid</search>
    public Solid Thicken([Scaling(ScalingDimensionEnum.Distance)] double thickness = 1, bool both_sides = true)
    {
        CheckArgsForAsmExtents(thickness);
        // Only the thickness is converted. both_sides is forwarded as given.
        return Solid.Wrap(SurfaceEntity.Thicken((thickness / scaleFactor), both_sides));
    }

    /// <summary>
    /// Offset a surface.
    /// </summary>
    /// <param name="distance">Offset distance.</param>
    /// <returns>A new offset surface.</returns>
    /// <search>surface, offset</search>
    public Surface Offset([Scaling(ScalingDimensionEnum.Distance)] double distance = 1)
    {
        CheckArgsForAsmExtents(distance);
        // The distance is converted like every other length input. 2 with scaleFactor 10 becomes
        // 0.2.
        return Wrap(SurfaceEntity.Offset((distance / scaleFactor)));
    }

    /// <summary>
    /// Get the CoordinateSystem at a given UV parameter on a Surface.
    /// </summary>
    /// <param name="u">The U parameter of the surface to compute the CoordinateSystem.</param>
    /// <param name="v">The V parameter of the surface to compute the CoordinateSystem.</param>
    /// <returns name="CoordinateSystem">The curvature CoordinateSystem at the U,V parameters.</returns>
    /// <search>surface, curvatureatparameter</search>
    public CoordinateSystem CurvatureAtParameter(double u = 0, double v = 0)
    {
        // u and v are surface parameters, not lengths, so they pass through unscaled.
        return CoordinateSystem.Wrap(SurfaceEntity.CurvatureAtParameter(u, v));
    }

    /// <summary>
    /// Retrieves the Coordinate System on a surface at a given UV parameters.
    /// </summary>
    /// <param name="u">The U parameter of the surface to compute a Coordinate System.</param>
    /// <param name="v">The V parameter of the surface to compute a Coordinate System.</param>
    /// <returns name="CoordinateSystem">The CoordinateSystem at the U,V parameters.</returns>
    /// <search>surface, coordinatesystematparameter</search>
    public CoordinateSystem CoordinateSystemAtParameter(double u = 0, double v = 0)
    {
        return CoordinateSystem.Wrap(SurfaceEntity.CoordinateSystemAtParameter(u, v));
    }

    /// <summary>
    /// Compute the first partial derivative of a surface at a specific U parameter.
    /// </summary>
    /// <param name="u">The U parameter of the surface to compute a vector.</param>
    /// <param name="v">The V parameter of the surface to compute a vector.</param>
    /// <returns name="Vector">The computed vector tangent to the surface, in the U direction.</returns>
    /// <search>surface, tangentatuparameter</search>
    [Scaling(ScalingDimensionEnum.UnitVector)]
    public Vector TangentAtUParameter(double u = 0, double v = 0)
    {
        // The same 1 / scaleFactor scaling as NormalAtPoint applies here.
        return Vector.Wrap(SurfaceEntity.TangentAtUParameter(u, v)).Scale(1 / scaleFactor);
    }

    /// <summary>
    /// Compute the first partial derivative of a surface at a specific V parameter.
    /// </summary>
    /// <param name="u">The U parameter of the surface to compute a vector.</param>
    /// <param name="v">The V parameter of the surface to compute a vector.</param>
    /// <returns name="Vector">The computed vector tangent to the surface, in the V direction.</returns>
    /// <search>surface, tangentatvparameter</search>
    [Scaling(ScalingDimensionEnum.UnitVector)]
    public Vector TangentAtVParameter(double u = 0, double v = 0)
    {
        // The same 1 / scaleFactor scaling as TangentAtUParameter applies here.
        return Vector.Wrap(SurfaceEntity.TangentAtVParameter(u, v)).Scale(1 / scaleFactor);
    }


    /// <summary>
    /// Compute the normal to a surface at the U, V parameter.
    /// </summary>
    /// <param name="u">The U parameter of the surface to sample for a normal direction.</param>
    /// <param name="v">The V parameter of the surface to sample for a normal direction.</param>
    /// <returns name="Vector">The normal to the surface geometry.</returns>
    /// <search>surface, normalatparameter</search>
    [Scaling(ScalingDimensionEnum.UnitVector)]
    public Vector NormalAtParameter(double u = 0, double v = 0)
    {
        // The same 1 / scaleFactor scaling as NormalAtPoint applies here.
        return Vector.Wrap(SurfaceEntity.NormalAtParameter(u, v)).Scale(1 / scaleFactor);
    }

    /// <summary>
    /// Evaluate derivatives of the surface at the specified parameter.
    /// </summary>
    /// <param name="u">U parameter at which to evaluate derivatives.</param>
    /// <param name="v">V parameter at which to evaluate derivatives.</param>
    /// <returns name="vector">An array of Vectors representing the derivatives of the surface at the specified parameter.</returns>
    public Vector[] DerivativesAtParameter(double u = 0, double v = 0)
    {
        // Unlike the tangent and normal methods, these vectors are returned without the 1 /
        // scaleFactor scaling.
        return Vector.Wrap(SurfaceEntity.DerivativesAtParameter(u, v));
    }

    /// <summary>
    /// Get the Gaussian curvature of a Surface at a UV parameter.
    /// </summary>
    /// <param name="u">The U parameter of the surface to analyze.</param>
    /// <param name="v">The V parameter of the surface to analyze.</param>
    /// <returns name="double">The curvature value of the surface.</returns>
    /// <search>surface, gaussiancurvatureatparameter</search>
    public double GaussianCurvatureAtParameter(double u = 0, double v = 0)
    {
        // The kernel value is returned with no scaleFactor applied.
        return SurfaceEntity.GaussianCurvatureAtParameter(u, v);
    }


    /// <summary>
    /// Retrieve the minimum and maximum curvature of a Surface at a UV parameter.
    /// </summary>
    /// <param name="u">The U parameter of the surface to sample for curvature.</param>
    /// <param name="v">The V parameter of the surface to sample for curvature.</param>
    /// <returns name="doublearray">An array of values for the minimum and the maximum curvatures of the surface.</returns>
    /// <search>surface, principalcurvaturesatparameter</search>
    public double[] PrincipalCurvaturesAtParameter(double u = 0, double v = 0)
    {
        // The kernel values are returned with no scaleFactor applied.
        return SurfaceEntity.PrincipalCurvaturesAtParameter(u, v);
    }

    /// <summary>
    /// Get the vectors of the minimum and maximum directions of curvature of a Surface at a UV parameter.
    /// </summary>
    /// <param name="u">The U parameter of the surface to sample for curvature.</param>
    /// <param name="v">The V parameter of the surface to sample for curvature.</param>
    /// <returns name="Vector[]">An array of vectors indicating the directions of the minimum and the maximum curvature of the surface.</returns>
    /// <search>surface, principaldirectionsatparameter</search>
    [Scaling(ScalingDimensionEnum.UnitVector)]
    public Vector[] PrincipalDirectionsAtParameter(double u = 0, double v = 0)
    {
        // Each direction vector is scaled separately. ToArray applies the scaling now, not on a
        // later enumeration.
        return Vector.Wrap(SurfaceEntity.PrincipalDirectionsAtParameter(u, v)).Select(x => x.Scale(1 / scaleFactor)).ToArray();
    }

    /// <summary>
    /// Get a Point at a UV parameter on a Surface.
    /// </summary>
    /// <param name="u">The U parameter of the surface to sample a Point.</param>
    /// <param name="v">The V parameter of the surface to sample a Point.</param>
    /// <returns name="Point">A point geometry on the surface at the U, V parameter.</returns>
    /// <search>surface, pointatparameter</search>
    public Point PointAtParameter(double u = 0, double v = 0)
    {
        // u and v are parameters and pass through unscaled.
        return Point.Wrap(SurfaceEntity.PointAtParameter(u, v));
    }

    /// <summary>
    /// Get the curves that bounding the surface.
    /// </summary>
    /// <returns>Group of curves defining perimeter of surface.</returns>
    public Curve[] PerimeterCurves()
    {
        return Curve.Wrap(SurfaceEntity.PerimeterCurves());
    }

    /// <summary>
    /// Create an isoline at an U,V parameter of the Surface.
    /// </summary>
    /// <param name="isoDirection">The direction parameter of the Surface to create the isoline.</param>
    /// <param name="parameter">The U or V parameter of the Surface.</param>
    /// <returns name="Curve">Isolines from an U or V parameter on a Surface.</returns>
    /// <search>surface, getisoline</search>
    public Curve GetIsoline(int isoDirection = 0, double parameter = 0)
    {
        // isoDirection is forwarded without any check, so the kernel decides what each integer
        // value means.
        return Curve.Wrap(SurfaceEntity.GetIsoline(isoDirection, parameter));
    }

    /// <summary>
    /// Flip the normal direction of a Surface.
    /// </summary>
    /// <returns>Surface with flipped normal direction.</returns>
    public Surface FlipNormalDirection()
    {
        return Wrap(SurfaceEntity.FlipNormalDirection());
    }


    /// <summary>
    /// Join a surface with other surfaces at its edges, where edge curves overlap within a given tolerance. 
    /// </summary>
    /// <param name="otherSurfaces">A group of surfaces to join with this surface.</param>
    /// <returns name="PolySurface">A single, joined polysurface.</returns>
    [IsVisibleInDynamoLibrary(false)]
    [Obsolete(message:"This method is deprecated and will be removed in a future version of Dynamo. Use " + nameof(PolySurface)+ "." + nameof(PolySurface.ByJoinedSurfaces) + " node instead.")]
    [IsObsolete("surface_joinarr_deprecated", typeof(Resources))]
    public PolySurface Join(IEnumerable<Surface> otherSurfaces)
    {
        // Deprecated and hidden from the library. It is kept so existing callers still resolve.
        return PolySurface.Wrap(SurfaceEntity.Join(Unwrap(otherSurfaces)));
    }

    /// <summary>
    /// Performs projection of one geometry onto this Surface.
    /// </summary>    
    /// <param name="geometryToProject">The geometry to project onto this Surface.</param>
    /// <param name="projectionDirection">The Vector along which the geometry will be projected onto the Surface.</param>
    /// <returns name="ProjectionResult">An array of geometries that are either projections of inputted geometry onto Surface 
    /// or intersections of input geometry with a Surface</returns>
    public Geometry[] ProjectInputOnto(Geometry geometryToProject, Vector projectionDirection)
    {
        // The projection direction is unwrapped as given. No scaleFactor is applied to it here.
        return Geometry.Wrap(SurfaceEntity.ProjectInputOnto(Geometry.Unwrap(geometryToProject), Vector.Unwrap(projectionDirection)));
    }

    /// <summary>
    /// Repairs the surface
    /// </summary>
    /// <returns name="repairedSurface">The repaired surface.</returns>
    /// <search>surface, repair</search>
    public Geometry Repair()
    {
        // The repaired result may not be a Surface, so it is wrapped as general Geometry.
        return Geometry.Wrap(SurfaceEntity.Repair());
    }

    #endregion

    #region Static constructors

    /// <summary>
    /// Initializes a new surface from an union of other surfaces
    /// </summary>
    /// <param name="surfaces">The surfaces from which to construct the surface.</param>
    /// <returns name="surface">An initialized surface</returns>
    public static Surface ByUnion(IEnumerable<Surface> surfaces)
    {
        // The surfaces are copied into an array first, and a null element throws.
        return Wrap(HostFactory.Factory.SurfaceByUnion(Unwrap(surfaces)));
    }

    /// <summary>
    /// Loft through a set of curves in order. Curves should all be co-planar, or 
    /// adjacent curves should not cross when made planar and read in sequence.
    /// </summary>
    /// <param name="crossSections">An array of geometric representations of regions through 
    /// which the loft should be constructed</param>
    /// <returns name="Surface">The resulting surface</returns>
    public static Surface ByLoft(IEnumerable<Curve> crossSections)
    {
        // The kernel receives the curves in the order enumerated, and that order is the loft
        // sequence.
        return Wrap(HostFactory.Factory.SurfaceByLoft(Curve.Unwrap(crossSections)));
    }

    /// <summary>
    /// Loft through a set of lines in order. Curves should all be co-planar, or 
    /// adjacent lines should not cross when made planar and read in sequence.
    /// </summary>
    /// <param name="crossSections">An array of geometric representations of regions through 
    /// which the loft should be constructed</param>
    /// <returns name="Surface">The resulting surface</returns>
    /// <search>surface, byruledloft, createruledsurface</search>
    public static Surface ByRuledLoft(IEnumerable<Line> crossSections)
    {
        // The lines are passed in the order enumerated, as in ByLoft.
        return Wrap(HostFactory.Factory.SurfaceByRuledLoft(Line.Unwrap(crossSections)));
    }

    /// <summary>
    /// Loft through a set of curves in order, but influenced by a given guideCurves.
    /// Curves should all be co-planar, or adjacent curves should not cross when 
    /// made planar and read in sequence.
    /// </summary>
    /// <param name="crossSections">An array of geometric representations of regions through 
    /// which the loft should be constructed</param>
    /// <param name="guideCurves">An array of geometric representations which give inner
    /// guidance to the lofted surface.</param>
    /// <returns name="Surface">The resulting surface</returns>
    /// <search>surface, loft</search>
    public static Surface ByLoft(IEnumerable<Curve> crossSections, IEnumerable<Curve> guideCurves)
    {
        // Cross sections and guide curves are unwrapped separately. Neither is checked here for
        // count or null.
        return Wrap(HostFactory.Factory.SurfaceByLoft(Curve.Unwrap(crossSections), Curve.Unwrap(guideCurves)));
    }


    /// <summary>
    /// Sweeps a curve along a path.
    /// </summary>
    /// <param name="profile">The profile to be swept along the path.</param>
    /// <param name="path">The path along which the profile is to be swept.</param>
    /// <returns name="Surface">Surface swept from profile along the path curve.</returns>
    [IsVisibleInDynamoLibrary(false)]
    [Obsolete(message:"This method is deprecated and will be removed in a future version of Dynamo. Use SolidBySweep(ICurveEntity profile, ICurveEntity path, bool cutEndOff) instead")]
    [IsObsolete("solid_bysweep_deprecated", typeof(Resources))]
    public static Surface BySweep(Curve profile, Curve path)
    {
        // Deprecated overload that omits cutEndOff and calls the kernel overload without it.
        return Wrap(HostFactory.Factory.SurfaceBySweep(Curve.Unwrap(profile), Curve.Unwrap(path)));
    }


    /// <summary>
    /// Sweeps a curve along a path.
    /// </summary>
    /// <param name="profile">The profile to be swept along the path.</param>
    /// <param name="path">The path along which the profile is to be swept.</param>
    /// <param name="cutEndOff">Option passed on to the sweep operation for cutting off its end.</param>
    /// <returns name="Surface">Resulting surface from the sweep operation.</returns>
    public static Surface BySweep(Curve profile, Curve path, bool cutEndOff = false)
    {
        // cutEndOff defaults to false and is forwarded unchanged.
        return Wrap(HostFactory.Factory.SurfaceBySweep
            (Curve.Unwrap(profile), Curve.Unwrap(path), cutEndOff));
    }

    /// <summary>
    /// Create a surface from the given perimeter points.
    /// </summary>
    /// <param name="points">The points defining the perimeter of the surface.</param>
    /// <returns name="out">The resulting surface</returns>
    public static Surface ByPerimeterPoints(IEnumerable<Point> points)
    {
        return Wrap(HostFactory.Factory.SurfaceByPerimeterPoints(Point.Unwrap(points)));
    }

    /// <summary>
    /// Sweeps a curve along a path and guide rail to perform a skinning operation. 
    /// </summary>
    /// <param name="path">The path along which the profile is to be swept.</param>
    /// <param name="guideRail">The rail that a point on the profile curve will follow.</param>
    /// <param name="profile">The profile to be swept along the path.</param>
    /// <returns name="Surface">Resulting surface from the twosweeps operation.</returns>
    /// <search>surface, bysweep2rails, createskinsurface</search>
    public static Surface BySweep2Rails(Curve path, Curve guideRail, Curve profile)
    {
        // The argument order is path, guideRail, profile. The profile comes last, unlike BySweep.
        return Wrap(HostFactory.Factory.SurfaceBySweep2Rails(Curve.Unwrap(path), 
            Curve.Unwrap(guideRail), Curve.Unwrap(profile)));
    }

    /// <summary>
    /// Create a surface by revolving a profile curve around an axis by a sweep angle.
    /// </summary>
    /// <param name="profile">Curve to revolve around the axis.</param>
    /// <param name="axisOrigin">Point representing the origin of the rotation axis.</param>
    /// <param name="axisDirection">Vector representing the direction of the axis of rotation.</param>
    /// <param name="startAngle">Angle in degrees of surface's sector angle - Start angle</param>
    /// <param name="sweepAngle">Angle in degrees of surface's sector angle - Sweep angle</param>
    /// <returns name="surface">A new surface from the specified parameters.</returns>
    public static Surface ByRevolve(Curve profile, [DefaultArgument("Autodesk.DesignScript.Geometry.Point.ByCoordinates(0, 0, 0)")] Point axisOrigin, [DefaultArgument("Autodesk.DesignScript.Geometry.Vector.ByCoordinates(0, 0, 1)")] Vector axisDirection, double startAngle = 0,
        double sweepAngle = 180)
    {
        // The angles are in degrees, carry no Scaling attribute, and pass through unchanged. The
        // defaults of 0 and 180 sweep half a turn.
        return Wrap(HostFactory.Factory.SurfaceByRevolve(Curve.Unwrap(profile), 
            Point.Unwrap(axisOrigin), Vector.Unwrap(axisDirection), startAngle, sweepAngle));
    }

    /// <summary>
    /// Create surface with a closed planar curve
    /// The supplied closed curve must be planar
    /// </summary>
    /// <param name="closedCurve">A curve that represents the boundary of the surface to be created.</param>
    /// <returns name="Surface">The new Surface.</returns>
    public static Surface ByPatch(Curve closedCurve)
    {
       // Planarity and closure are not checked here. The kernel receives the curve as given.
       return Wrap(HostFactory.Factory.SurfaceByPatch(Curve.Unwrap(closedCurve)));
    }

    #endregion

    #region Internal static constructors

    /// <summary>
    /// Wraps an Autodesk.DesignScript.Interfaces.ISurfaceEntity into a Surface
    /// </summary>
    /// <param name="host"></param>
    /// <returns></returns>
    internal static Surface Wrap(Autodesk.DesignScript.Interfaces.ISurfaceEntity host)
    {
        // The registered factory picks the wrapper type. The as-cast gives null when the result is
        // not a Surface.
        return Wrap(host as Autodesk.DesignScript.Interfaces.IGeometryEntity) as Surface;
    }

    /// <summary>
    /// Wraps an Array of Autodesk.DesignScript.Interfaces.ISurfaceEntity into an array of Surface
    /// </summary>
    /// <param name="hosts"></param>
    /// <returns></returns>
    [System.Diagnostics.CodeAnalysis.SuppressMessage("Microsoft.Design", "CA1062:ValidateArgumentsOfPublicMethods", MessageId = "0", Justification = "DSCompiler's verified.")]
    internal static Surface[] Wrap(Autodesk.DesignScript.Interfaces.ISurfaceEntity[] hosts)
    {
        // ToArray wraps every element now. A null array throws ArgumentNullException.
        return hosts.Select(Wrap).ToArray();
    }

    /// <summary>
    /// Wraps an Array of Array of Autodesk.DesignScript.Interfaces.ISurfaceEntity into an array of array of Surface
    /// </summary>
    /// <param name="hosts"></param>
    /// <returns></returns>
    [System.Diagnostics.CodeAnalysis.SuppressMessage("Microsoft.Design", "CA1062:ValidateArgumentsOfPublicMethods", MessageId = "0", Justification = "DSCompiler's verified.")]
    internal static Surface[][] Wrap(Autodesk.DesignScript.Interfaces.ISurfaceEntity[][] hosts)
    {
        // Each inner array is wrapped eagerly by the single-array overload.
        return hosts.Select(Wrap).ToArray();
    }

    #endregion

    #region Internal static methods

    /// <summary>
    /// Unwraps a Surface into an Autodesk.DesignScript.Interfaces.ISurfaceEntity
    /// </summary>
    /// <param name="o"></param>
    /// <returns></returns>
    [System.Diagnostics.CodeAnalysis.SuppressMessage("Microsoft.Design", "CA1062:ValidateArgumentsOfPublicMethods", MessageId = "0", Justification = "DSCompiler's verified.")]
    internal static Autodesk.DesignScript.Interfaces.ISurfaceEntity Unwrap(Surface o)
    {
        // A null Surface throws NullReferenceException here.
        return o.SurfaceEntity;
    }

    /// <summary>
    /// Unwraps an IEnumerable of Surface into an Array of Autodesk.DesignScript.Interfaces.ISurfaceEntity.
    /// </summary>
    /// <param name="o"></param>
    /// <returns></returns>
    [System.Diagnostics.CodeAnalysis.SuppressMessage("Microsoft.Design", "CA1062:ValidateArgumentsOfPublicMethods", MessageId = "0", Justification = "DSCompiler's verified.")]
    internal static Autodesk.DesignScript.Interfaces.ISurfaceEntity[] Unwrap(IEnumerable<Surface> o)
    {
        // A null element in the sequence throws NullReferenceException.
        return o.Select(Unwrap).ToArray();
    }

    /// <summary>
    /// Unwraps an Array of Surface into an Autodesk.DesignScript.Interfaces.ISurfaceEntity.
    /// </summary>
    /// <param name="o"></param>
    /// <returns></returns>
    [System.Diagnostics.CodeAnalysis.SuppressMessage("Microsoft.Design", "CA1062:ValidateArgumentsOfPublicMethods", MessageId = "0", Justification = "DSCompiler's verified.")]
    internal static Autodesk.DesignScript.Interfaces.ISurfaceEntity[] Unwrap(Surface[] o)
    {
        return o.Select(Unwrap).ToArray();
    }

    /// <summary>
    /// Unwraps an Array of Array of Surface into an Autodesk.DesignScript.Interfaces.ISurfaceEntity.
    /// </summary>
    /// <param name="o"></param>
    /// <returns></returns>
    [System.Diagnostics.CodeAnalysis.SuppressMessage("Microsoft.Design", "CA1062:ValidateArgumentsOfPublicMethods", MessageId = "0", Justification = "DSCompiler's verified.")]
    internal static Autodesk.DesignScript.Interfaces.ISurfaceEntity[][] Unwrap(Surface[][] o)
    {
        return o.Select(Unwrap).ToArray();
    }

    #endregion

    #region Public methods

    /// <summary>
    /// Returns the string "Surface"
    /// </summary>
    /// <returns></returns>
    public override string ToString()
    {
        // This returns a constant and never reads the entity, so it works whatever the host is.
        return "Surface";
    }

    /// <summary>
    /// For debugging purpose.
    /// </summary>
    /// <param name="builder"></param>
    internal override void AppendTo(System.Text.StringBuilder builder)
    {
        // This matches ToString, so both give the same text.
        builder.Append("Surface");
    }

    #endregion
}
