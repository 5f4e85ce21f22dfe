using System.Collections.Generic;
using System.Linq;
using Autodesk.DesignScript.Geometry.Properties;
using Autodesk.DesignScript.Interfaces;
using Autodesk.DesignScript.Runtime;
using Dynamo.Graph.Nodes;
using DynamoServices;
using ProtoGeometryGenerator;
using System.Collections;
using System;
using System.Text;
using System.Globalization;

namespace Autodesk.DesignScript.Geometry
{
    /// <summary>
    /// PolyCurve wraps a host IPolyCurveEntity. Every length argument is checked against kernel
    /// extents in user units and then divided by scaleFactor. Angles, fractions, indices and flags
    /// pass through unchanged.
    /// </summary>
    [GenerateFromInterface(typeof(IPolyCurveEntity), typeof(IGeometryFactory))]
    public class PolyCurve : Curve
    {
        /// <summary>
        /// Get points along the polycurve segments, it returns start/end points for Lines and Arcs.
        /// Linear and interpolated points of sub-curves are not technically included.
        /// </summary>
        public virtual Point[] Points
        {
            // Each call asks the host again and builds new Point wrappers. Nothing is cached, so
            // repeated reads return distinct wrapper objects.
            get { return Point.Wrap(PolyCurveEntity.Points); }
        }

        /// <summary>
        /// Get number of curves that make up the polycurve
        /// </summary>
        public virtual int NumberOfCurves
        {
            get { return this.PolyCurveEntity.NumberOfCurves; }
        }

        /// <summary>
        /// Get the curves that make up the polycurve
        /// </summary>
        public virtual Curve[] Curves()
        {
            return Curve.Wrap(this.PolyCurveEntity.Curves());
        }

        /// <summary>
        /// Get a curve by index of polycurve with/without parameter shifted
        /// </summary>
        public virtual Curve CurveAtIndex(int index = 0, bool endOrStart = false)
        {
            // index and endOrStart go to the host as given. No range check is done on this side.
            return Curve.Wrap(PolyCurveEntity.CurveAtIndex(index, endOrStart));
        }

        /// <summary>
        /// Get the base plane for the curve.
        /// </summary>
        /// <search>
        /// polycurve_baseplane, base plane, polycurve base plane
        /// </search>
        public virtual Plane BasePlane()
        {
            return (Plane)Plane.Wrap(PolyCurveEntity.BasePlane());
        }

        /// <summary>
        /// Close open polycurve with a line from last endpoint to first start point. If the polycurve is's already closed, returns self.
        /// </summary>
        /// <search>
        /// polycurve_fillet, fillet, polycurve
        /// </search>
        public virtual PolyCurve CloseWithLine()
        {
            return Wrap(PolyCurveEntity.CloseWithLine());
        }

        /// <summary>
        /// Creates multiple offset curves at a given distance.
        /// The offsets are performed on the X-Y plane.
        /// </summary>
        /// <search>
        /// polycurve_offset, offset, polycurve
        /// </search>
        /// <param name="signedDistance">Double</param>
        /// <param name="extendCircular">boolean, which controls how offsets behave on circular arcs.
        /// If set to true it will extend other geometry, otherwise the offset is a new arc that
        /// starts and ends between existing geometry that intersects the offset.</param>
        /// <param name="planeNormal">The normal of the plane for the offsets, if null, uses world Z normal</param>
        /// <returns name="curves">Offset curves</returns>
        [AllowRankReduction]
        public virtual Curve[] OffsetMany([Scaling(Runtime.Scaling.ScalingDimensionEnum.Length)] double signedDistance, bool extendCircular, [DefaultArgument("null")] Vector planeNormal)
        {
            DesignScriptEntity.CheckArgsForAsmExtents(signedDistance);
            // The sign of the distance survives scaling. With scaleFactor 10, a signedDistance of
            // -2 reaches the host as -0.2. planeNormal may be null through its DefaultArgument.
            return Curve.Wrap(PolyCurveEntity.OffsetMany(signedDistance / scaleFactor, extendCircular, Vector.Unwrap(planeNormal)));
        }

        /// <summary>
        /// Fillets every corner of the polycurve with the given radius.
        /// If arcs fail creation due to bigger radius or start/end curve intersections
        /// then corner is left untouched.
        /// </summary>
        /// <search>
        /// polycurve_fillet, fillet, polycurve
        /// </search>
        /// <param name="radius">Radius of all arcs to be created to connect two consecutive segments</param>
        /// <param name="clockwise_corners">Whether to fillet by making clockwise corners.</param>
        /// <returns name="polyCurve">Polycurve filleted</returns>
        public virtual PolyCurve Fillet([Scaling(Runtime.Scaling.ScalingDimensionEnum.Length)] double radius = 1, bool clockwise_corners = true)
        {
            DesignScriptEntity.CheckArgsForAsmExtents(radius);
            // Only the radius is scaled. clockwise_corners is passed through as is.
            return Wrap(PolyCurveEntity.Fillet(radius / scaleFactor, clockwise_corners));
        }


        /// <summary>
        /// Grouping and sorting curves based on internal directionality, returns a set of orientable polycurves.
        /// Use PolyCurve.JoinedCurve if curves are already oriented and sorted! Curves that can't be joined/healed will be discarded.
        /// <para/>
        /// Forked from BuildPolyCurvesFromCurves for vertical compatibility.
        /// </summary>
        /// <search>
        /// polycurve_by_curves_sorting
        /// </search>
        /// <param name="curves">Input set of curve segments</param>
        /// <param name="joinTolerance">Tolerance to consider curve's endpoints equal.</param>
        /// <param name="trimCurves">Whether to try trimming intersecting curves.</param>
        /// <param name="trimLength">Minimum length of a curve that results from trimming.</param>
        /// <returns name="polyCurves">Sorted set of polycurves.</returns>
        [AllowRankReduction]
        [NodeCategory("Create")]
        public static PolyCurve[] ByGroupedCurves(IEnumerable<Curve> curves, [Scaling(Runtime.Scaling.ScalingDimensionEnum.Length)] double joinTolerance = 0.001, bool trimCurves = false, [Scaling(Runtime.Scaling.ScalingDimensionEnum.Length)] double trimLength = 0.0)
        {
            // No format arguments are supplied, so the resource text comes back unchanged. Any
            // brace placeholder in that text would make string.Format throw a FormatException.
            string formattedWarning = string.Format(CultureInfo.InvariantCulture, Autodesk.DesignScript.Geometry.Properties.Resources.PolyCurveDirectionalityInfoMessage);
            // The info message is logged before the extents check. It is therefore logged even
            // when the check rejects the arguments.
            LogWarningMessageEvents.OnLogInfoMessage(formattedWarning, MinDynamoVersionForInfoMessages);
            DesignScriptEntity.CheckArgsForAsmExtents(joinTolerance, trimLength);
            // joinTolerance and trimLength are both lengths and are scaled the same way. The
            // trimLength default of 0 stays 0 after division, whatever scaleFactor is.
            return PolyCurve.Wrap(HostFactory.Factory.PolyCurveByGroupedCurves(Curve.Unwrap(curves), joinTolerance / scaleFactor, trimCurves, trimLength / scaleFactor));
        }

        #region internal members

        /// <summary>
        /// Create a wrapper around a host instance.  For internal use only.
        /// </summary>
        /// <param name="host"></param>
        internal PolyCurve(IPolyCurveEntity host) : base(host)
        {
        }

        /// <summary>
        /// Host safe reference to the geometry class, which
        /// wraps underlying ASM behavior.
        /// </summary>
        internal IPolyCurveEntity PolyCurveEntity
        {
            get
            {
                return HostImpl as IPolyCurveEntity;
            }
        }

        /// <summary>
        /// Type initialization.
        /// </summary>
        internal static new void InitType()
        {
            // Declared 'new' to hide Curve.InitType. This one registers the factory that turns
            // IPolyCurveEntity hosts into PolyCurve wrappers, and Wrap below relies on that
            // registration.
            RegisterHostType(typeof(IPolyCurveEntity),
                host => new PolyCurve(host as IPolyCurveEntity));
        }

        #endregion

        #region Extend
        /// <summary>
        /// Extend or "heal" an open PolyCurve with an elliptical curve.
        /// </summary>
        /// <search>
        /// polycurve_extendwithellipse,extendwithellipse
        /// </search>
        /// <param name="length">Parameter distance to extend tail end of PolyCurve by.</param>
        /// <param name="radius1">Major radius of the elliptical curve.</param>
        /// <param name="radius2">Minor radius of the elliptical curve.</param>
        /// <param name="endEllipseParameter">Parameter to extend to along the ellipse, between 0 and 1. Example: 0.25 would be quarter way around the ellipse. So one node would generate a quarter ellipse.</param>
        /// <param name="endOrStart">If true, extend the tail end of the PolyCurve with the elliptical curve, otherwise extend the head end of the PolyCurve.</param>
        /// <returns name="polyCurve">A new PolyCurve with the extended curve attached.</returns>
        public PolyCurve ExtendWithEllipse([Scaling(Runtime.Scaling.ScalingDimensionEnum.Length)] double length, [Scaling(Runtime.Scaling.ScalingDimensionEnum.Length)] double radius1, [Scaling(Runtime.Scaling.ScalingDimensionEnum.Length)] double radius2, double endEllipseParameter, bool endOrStart)
        {
            DesignScriptEntity.CheckArgsForAsmExtents(length, radius1, radius2);
            // endEllipseParameter is a fraction of the ellipse, not a length, so it is neither
            // checked nor scaled. A value of 0.25 stays 0.25. length and both radii are divided by
            // scaleFactor.
            return Wrap(PolyCurveEntity.ExtendWithEllipse(length / scaleFactor, radius1 / scaleFactor, radius2 / scaleFactor, endEllipseParameter, endOrStart));
        }

        /// <summary>
        /// Extend or "heal" an open PolyCurve with an arc.
        /// </summary>
        /// <search>
        /// polycurve_extendwitharc,extendwitharc
        /// </search>
        /// <param name="length">Parameter distance to extend tail end of PolyCurve by.</param>
        /// <param name="radius">Radius of the arc.</param>
        /// <param name="endOrStart">If true, extend the tail end of the PolyCurve with the arc, otherwise extend the head end of the PolyCurve.</param>
        /// <returns name="polyCurve">A new PolyCurve with the extended curve attached.</returns>
        public PolyCurve ExtendWithArc([Scaling(Runtime.Scaling.ScalingDimensionEnum.Length)] double length, [Scaling(Runtime.Scaling.ScalingDimensionEnum.Length)] double radius, bool endOrStart)
        {
            DesignScriptEntity.CheckArgsForAsmExtents(length, radius);
            // length and radius are checked together, before either is scaled.
            return Wrap(PolyCurveEntity.ExtendWithArc(length / scaleFactor, radius / scaleFactor, endOrStart));
        }


        #endregion

        #region Functionality

        /// <summary>
        /// Close open polycurve with a line from last endpoint to first start point, and connect the two with two tangent arcs.
        /// If the polycurve is's already closed, returns self.
        /// </summary>
        /// <search>
        /// polycurve_close, close line polycurve
        /// </search>
        /// <param name="radiusAtStart">Radius of the arc at the beginning of the line. This arc is tangent to the start of the PolyCurve.</param>
        /// <param name="radiusAtEnd">Radius at the end of the line, tangent to the line and the existing portion of the PolyCurve.</param>
        /// <returns name="curve">Closed polyCurve</returns>
        public PolyCurve CloseWithLineAndTangentArcs([Scaling(Runtime.Scaling.ScalingDimensionEnum.Length)] double radiusAtStart = 1, [Scaling(Runtime.Scaling.ScalingDimensionEnum.Length)] double radiusAtEnd = 1)
        {
            DesignScriptEntity.CheckArgsForAsmExtents(radiusAtStart, radiusAtEnd);
            // Both radii are lengths. With scaleFactor 10 and the defaults, each reaches the host
            // as 0.1.
            return Wrap(PolyCurveEntity.CloseWithLineAndTangentArcs(radiusAtStart / scaleFactor, radiusAtEnd / scaleFactor));
        }

        /// <summary>
        /// Creates an offset curve obtained by offsetting the base curve
        /// at a given distance. The offset is performed on the base plane of the curve.
        /// </summary>
        /// <search>
        /// polycurve_offset, offset, polycurve
        /// </search>
        /// <param name="signedDistance">Double</param>
        /// <param name="extendCircular">boolean, which controls how offsets behave on circular arcs.
        /// If set to true it will extend other geometry, otherwise the offset is a new arc that
        /// starts and ends between existing geometry that intersects the offset.</param>
        /// <returns name="curves">Offset curve</returns>
        [IsVisibleInDynamoLibrary(false)]
        [System.Obsolete("This method is deprecated and will be removed in a future version of Dynamo. Use PolyCurve.OffsetMany instead.")]
        [IsObsolete("polycurve_offset_deprecated", typeof(Properties.Resources))]
        public Curve Offset([Scaling(Runtime.Scaling.ScalingDimensionEnum.Length)] double signedDistance, bool extendCircular)
        {
            DesignScriptEntity.CheckArgsForAsmExtents(signedDistance);
            return Curve.Wrap(PolyCurveEntity.Offset(signedDistance / scaleFactor, extendCircular));
        }

        /// <summary>
        /// Trims or extends the ends of a polycurve by the specified trimLength.
        /// </summary>
        /// <search>
        /// polycurve_heal, heal, polycurve
        /// </search>
        /// <param name="trimLength">The minimum distance between start and end points, checked at both the start and end of the PolyCurve.</param>
        /// <returns name="polyCurve"></returns>
        public PolyCurve Heal([Scaling(Runtime.Scaling.ScalingDimensionEnum.Length)] double trimLength = 0.0)
        {
            DesignScriptEntity.CheckArgsForAsmExtents(trimLength);
            // A trimLength of 0 stays 0 after scaling.
            return Wrap(PolyCurveEntity.Heal(trimLength / scaleFactor));
        }
        #endregion

        #region static constructor

        /// <summary>
        /// Joins ordered curves in a chain based on their endpoints to create a PolyCurve.
        /// If you are unsure about curve sorting, use sorted curves, or use PolyCurve.GroupedCurves!
        /// </summary>
        /// <param name="curves">Ordered curves to construct PolyCurve from</param>
        /// <param name="joinTolerance">Tolerance to consider curve's endpoints equal.</param>
        /// <returns name="polyCurve"></returns>
        [IsVisibleInDynamoLibrary(false)]
        [System.Obsolete("This method is deprecated and will be removed in a future version of Dynamo. Use PolyCurve.ByJoinedCurves(Curve[] curves, double joinTolerance, bool trimCurves, double trimLength) instead")]
        [IsObsolete("polycurve_byjoinedcurves_deprecated", typeof(Properties.Resources))]
        public static PolyCurve ByJoinedCurves(IEnumerable<Curve> curves, [Scaling(Runtime.Scaling.ScalingDimensionEnum.Length)] double joinTolerance = 0.001)
        {
            string formattedWarning = string.Format(CultureInfo.InvariantCulture, Autodesk.DesignScript.Geometry.Properties.Resources.PolyCurveDirectionalityInfoMessage);
            LogWarningMessageEvents.OnLogInfoMessage(formattedWarning, MinDynamoVersionForInfoMessages);
            DesignScriptEntity.CheckArgsForAsmExtents(joinTolerance);
            // This overload is hidden but still logs the same info message and scales
            // joinTolerance exactly like the current overload.
            return Wrap(HostFactory.Factory.PolyCurveByJoinedCurves(Curve.Unwrap(curves), joinTolerance / scaleFactor));
        }

        /// <summary>
        /// For already sorted and oriented curves, returns a joined polycurve.
        /// If you are unsure about curve sorting, use this node after initial curve sorting (use OrientCurveSegments if curve directions are randomly aligned)!
        /// </summary>
        /// <param name="curves">Ordered curves to construct PolyCurve from</param>
        /// <param name="joinTolerance">Tolerance to consider curve's endpoints equal.</param>
        /// <param name="trimCurves">Whether to try trimming intersecting curves.</param>
        /// <param name="trimLength">Minimum length of a curve that results from trimming.</param>
        /// <returns name="polyCurve"></returns>
        public static PolyCurve ByJoinedCurves(IEnumerable<Curve> curves, [Scaling(Runtime.Scaling.ScalingDimensionEnum.Length)] double joinTolerance = 0.001, bool trimCurves = false, [Scaling(Runtime.Scaling.ScalingDimensionEnum.Length)] double trimLength = 0.0)
        {
            string formattedWarning = string.Format(CultureInfo.InvariantCulture, Autodesk.DesignScript.Geometry.Properties.Resources.PolyCurveDirectionalityInfoMessage);
            LogWarningMessageEvents.OnLogInfoMessage(formattedWarning, MinDynamoVersionForInfoMessages);
            DesignScriptEntity.CheckArgsForAsmExtents(joinTolerance, trimLength);
            // The order matches the other static builders: log the info message, check extents in
            // user units, then scale and call the host.
            return Wrap(HostFactory.Factory.PolyCurveByJoinedCurves(Curve.Unwrap(curves), joinTolerance / scaleFactor, trimCurves, trimLength / scaleFactor));
        }

        /// <summary>
        /// Grouping and sorting curves based on internal directionality, returns a set of orientable polycurves.
        /// Use PolyCurve.JoinedCurve if curves are already oriented and sorted! Curves that can't be joined/healed will be discarded.
        /// <para/>
        /// An overload of BuildPolyCurvesFromCurves for backward compatibility - leaves trimming to default options.
        /// </summary>
        /// <param name="curves">Input set of curve segments</param>
        /// <param name="joinTolerance">Tolerance to consider curve's endpoints equal.</param>
        /// <returns name="polyCurves">Sorted set of polycurves.</returns>
        [AllowRankReduction]
        [IsVisibleInDynamoLibrary(false)]
        [System.Obsolete("This method is deprecated and will be removed in a future version of Dynamo. Use PolyCurve.ByGroupedCurves(Curve[] curves, double joinTolerance, bool trimCurves, double trimLength) instead")]
        [IsObsolete("polycurve_bygroupedcurves_deprecated", typeof(Properties.Resources))]
        public static PolyCurve[] ByGroupedCurves(IEnumerable<Curve> curves, [Scaling(Runtime.Scaling.ScalingDimensionEnum.Length)] double joinTolerance = 0.001)
        {
            string formattedWarning = string.Format(CultureInfo.InvariantCulture, Autodesk.DesignScript.Geometry.Properties.Resources.PolyCurveDirectionalityInfoMessage);
            LogWarningMessageEvents.OnLogInfoMessage(formattedWarning, MinDynamoVersionForInfoMessages);
            DesignScriptEntity.CheckArgsForAsmExtents(joinTolerance);
            // The trimming options are left to the host defaults because this overload passes only
            // the join tolerance.
            return PolyCurve.Wrap(HostFactory.Factory.PolyCurveByGroupedCurves(Curve.Unwrap(curves), joinTolerance / scaleFactor));
        }

        /// <summary>
        /// Creates polycurve and connects the points with line segments.
        /// </summary>
        /// <param name="points">Points to create polycurve from</param>
        /// <param name="connectLastToFirst">If true, closes the polycurve by connecting last point to first</param>
        public static PolyCurve ByPoints(IEnumerable<Point> points, bool connectLastToFirst = false)
        {
            string formattedWarning = string.Format(CultureInfo.InvariantCulture, Autodesk.DesignScript.Geometry.Properties.Resources.PolyCurveDirectionalityInfoMessage);
            LogWarningMessageEvents.OnLogInfoMessage(formattedWarning, MinDynamoVersionForInfoMessages);
            // There is no length argument here, so there is no extents check and no scaling. The
            // points already hold host-unit coordinates and are unwrapped as they are. A null
            // element throws during Unwrap.
            return Wrap(HostFactory.Factory.PolyCurveByPoints(Point.Unwrap(points), connectLastToFirst));
        }

        /// <summary>
        /// Create a closed polycurve by thickening the curve by the given amount in both bidirectional directions.
        /// Tries to use arcs for offsetting all the corners.
        /// </summary>
        /// <param name="curve">Curve to offset</param>
        /// <param name="thickness">Thickness of the polycurve</param>
        /// <param name="nor">Normal is ignored</param>
        /// <returns name="polyCurve">Thickened curve</returns>
        [IsVisibleInDynamoLibrary(false)]
        [System.Obsolete("This method is deprecated and will be removed in a future version of Dynamo. Use PolyCurve.ByThickeningCurveNormal(Curve curve, double thickness, Vector normal) instead")]
        [IsObsolete("polycurve_bythickeningcurve_depreacted", typeof(Properties.Resources))]
        public static PolyCurve ByThickeningCurve(Curve curve, [Scaling(Runtime.Scaling.ScalingDimensionEnum.Length)] double thickness, Vector nor)
        {
            string formattedWarning = string.Format(CultureInfo.InvariantCulture, Autodesk.DesignScript.Geometry.Properties.Resources.PolyCurveDirectionalityInfoMessage);
            LogWarningMessageEvents.OnLogInfoMessage(formattedWarning, MinDynamoVersionForInfoMessages);
            DesignScriptEntity.CheckArgsForAsmExtents(thickness);
            // The normal is still unwrapped and handed to the host here, and thickness is scaled
            // like every other length.
            return Wrap(HostFactory.Factory.PolyCurveByThickeningCurve(Curve.Unwrap(curve), thickness / scaleFactor, Vector.Unwrap(nor)));
        }

        /// <summary>
        /// Create a closed polycurve by thickening the curve by the normal.
        /// Use Surface.ThickenNormal node if the thickening happens by the base surface normal.
        /// </summary>
        /// <search>
        /// polycurve_bythickeningcurve_normal,surface_thickennormal,thicken
        /// </search>
        /// <param name="curve">Curve to offset</param>
        /// <param name="thickness">Thickness of the polycurve</param>
        /// <param name="normal">Direction to offset the curve.</param>
        /// <returns name="polyCurve">Thickened curve. If normal is aligned or perpendicular to curve tangents, node returns null.</returns>
        public static PolyCurve ByThickeningCurveNormal(Curve curve, [Scaling(Runtime.Scaling.ScalingDimensionEnum.Length)] double thickness, [DefaultArgument("null")] Vector normal)
        {
            string formattedWarning = string.Format(CultureInfo.InvariantCulture, Autodesk.DesignScript.Geometry.Properties.Resources.PolyCurveDirectionalityInfoMessage);
            LogWarningMessageEvents.OnLogInfoMessage(formattedWarning, MinDynamoVersionForInfoMessages);
            DesignScriptEntity.CheckArgsForAsmExtents(thickness);
            // normal may be null through its DefaultArgument. Only thickness is checked and
            // divided by scaleFactor.
            return Wrap(HostFactory.Factory.PolyCurveByThickeningCurveNormal(Curve.Unwrap(curve), thickness / scaleFactor, Vector.Unwrap(normal)));
        }

        /// <summary>
        /// This static readonly field is set by the type initializer before any static member runs.
        /// Its place after the methods that read it therefore does not matter. It is passed with
        /// every info message logged above.
        /// </summary>
        private static readonly Version MinDynamoVersionForInfoMessages = new Version(4, 0, 0, 0);

        #endregion

        #region Wrap and Unwraps

        internal static PolyCurve Wrap(IPolyCurveEntity host)
        {
            // Wrapping goes through the generic path, which uses the factory registered in
            // InitType. The 'as' cast turns a null or non-PolyCurve result into null instead of
            // throwing.
            return Geometry.Wrap(host) as PolyCurve;
        }

        internal static PolyCurve[] Wrap(IPolyCurveEntity[] hosts)
        {
            // The array must not be null, because Select throws on a null source. Null entries
            // pass through Wrap individually.
            return hosts.Select(Wrap).ToArray();
        }

        internal static PolyCurve[][] Wrap(IPolyCurveEntity[][] hosts)
        {
            return hosts.Select(Wrap).ToArray();
        }

        internal static IPolyCurveEntity Unwrap(PolyCurve o)
        {
            // A null PolyCurve throws a NullReferenceException here. The collection overloads do
            // the same for any null element.
            return o.PolyCurveEntity;
        }

        internal static IPolyCurveEntity[] Unwrap(IEnumerable<PolyCurve> o)
        {
            return o.Select(Unwrap).ToArray();
        }

        internal static IPolyCurveEntity[] Unwrap(PolyCurve[] o)
        {
            return o.Select(Unwrap).ToArray();
        }

        internal static IPolyCurveEntity[][] Unwrap(PolyCurve[][] o)
        {
            return o.Select(Unwrap).ToArray();
        }
        #endregion

        public override string ToString()
        {
            var builder = GetBuilder();
            AppendTo(builder);
            return builder.ToString();
        }

        internal override void AppendTo(StringBuilder builder)
        {
            // NumberOfCurves is read from the host on each call, so the text always reflects the
            // current entity.
            builder.Add("PolyCurve(NumberOfCurves = ", NumberOfCurves).Append(")");
        }
    }
}
