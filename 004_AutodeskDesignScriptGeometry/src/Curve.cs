using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using Autodesk.DesignScript.Geometry.Properties;
using Autodesk.DesignScript.Runtime;
using ProtoGeometryGenerator;
using Autodesk.DesignScript.Interfaces;
using ArgumentNullException = System.ArgumentNullException;

namespace Autodesk.DesignScript.Geometry
{
    /// <summary>
    /// A Mathematical Curve, can be NURBS or otherwise
    /// </summary>
    [GenerateFromInterface(typeof(ICurveEntity))]
    public class Curve : Geometry
    {
        #region properties

        /// <summary>
        /// Curve Length
        /// </summary>
        [Scaling(Runtime.Scaling.ScalingDimensionEnum.Distance)]
        public virtual double Length
        {
            get
            {
                // Kernel lengths are in kernel units; multiplying by scaleFactor converts back to
                // document units. With a scaleFactor of 10 and a kernel length of 2.5, this
                // returns 25.
                return CurveEntity.Length*scaleFactor;
            }
        }

        /// <summary>
        /// Is this curve planer?
        /// </summary>
        public virtual bool IsPlanar
        {
            get
            {
                return this.CurveEntity.IsPlanar;
            }
        }

        /// <summary>
        /// Is this curve closed?
        /// </summary>
        public virtual bool IsClosed
        {
            get
            {
                return this.CurveEntity.IsClosed;
            }
        }

        /// <summary>
        /// First point <see cref="Autodesk.DesignScript.Geometry.Point"/> of a curve
        /// </summary>
        public virtual Point StartPoint
        {
            get
            {
                return Point.Wrap(CurveEntity.StartPoint);
            }
        }

        /// <summary>
        /// End point <see cref="Autodesk.DesignScript.Geometry.Point"/> of a curve
        /// </summary>
        public virtual Point EndPoint
        {
            get
            {
                return Point.Wrap(CurveEntity.EndPoint);
            }
        }

        /// <summary>
        /// Normal <see cref="Autodesk.DesignScript.Geometry.Vector"/> of a curve
        /// </summary>
        [Scaling(Runtime.Scaling.ScalingDimensionEnum.Direction)]
        public virtual Vector Normal
        {
            // The kernel vector is divided by scaleFactor, so the result is scaled inversely to
            // lengths. With a scaleFactor of 10, a unit normal comes back with magnitude 0.1.
            get { return Vector.Wrap(CurveEntity.Normal.Scale(1.0 / scaleFactor)); }
        }
        #endregion

        #region public methods

        /// <summary>
        /// Point at the given parameter divided by curve length along the curve.
        /// </summary>
        /// <param name="param">The parameter to retreive the point at. Defaults to 0.</param>
        /// <returns><see cref="Autodesk.DesignScript.Geometry.Point"/> at the parameter defined</returns>
        /// <search>point</search>
        public virtual Point PointAtParameter(double param = 0.0)
        {
            // The parameter is passed through unscaled because it is unitless. Only distances go
            // through scaleFactor in this class.
            return Point.Wrap(CurveEntity.PointAtParameter(param));
        }

        /// <summary>
        /// Tangent vector <see cref="Autodesk.DesignScript.Geometry.Vector"/> at the given parameter
        /// </summary>
        /// <param name="param">The parameter at which to retreive the unit vector tangent to <see cref="Autodesk.DesignScript.Geometry.Curve"/>, Defaults to 0.</param>
        /// <returns>Tangent unit vector <see cref="Autodesk.DesignScript.Geometry.Vector"/></returns>
        [Scaling(Runtime.Scaling.ScalingDimensionEnum.Direction)]
        public virtual Vector TangentAtParameter(double param = 0.0)
        {
            // The tangent is divided by scaleFactor in the same way as Normal, so direction
            // results share one convention across the class.
            return Vector.Wrap(CurveEntity.TangentAtParameter(param)).Scale(1.0 / scaleFactor);
        }

        /// <summary>
        /// Normal <see cref="Autodesk.DesignScript.Geometry.Vector"/> at the given parameter
        /// </summary>
        /// <param name="param">The parameter at which to retreive the unit vector normal to <see cref="Autodesk.DesignScript.Geometry.Curve"/>, Defaults to 0.</param>
        /// <returns>Normal unit vector <see cref="Autodesk.DesignScript.Geometry.Vector"/></returns>
        [Scaling(Runtime.Scaling.ScalingDimensionEnum.Direction)]
        public virtual Vector NormalAtParameter(double param = 0.0)
        {
            return Vector.Wrap(CurveEntity.NormalAtParameter(param)).Scale(1.0 / scaleFactor);
        }

        /// <summary>
        /// Normal <see cref="Autodesk.DesignScript.Geometry.Vector"/> at the given parameter.
        /// </summary>
        /// <param name="param">The parameter to retreive the unit vector perpendicular to the curve. Defaults to 0.</param>
        /// <param name="side">Boolean representing the side to retreive the normal from - true will retrieve the normal on the right side and false will retrieve on the left. Defaults to false.</param>
        /// <returns>Unit vector <see cref="Autodesk.DesignScript.Geometry.Vector"/></returns>
        [Scaling(Runtime.Scaling.ScalingDimensionEnum.Direction)]
        public virtual Vector NormalAtParameter(double param = 0.0, bool side = false)
        {
            // This overload adds the side flag and otherwise follows the same scaling rule as the
            // single-argument NormalAtParameter.
            return Vector.Wrap(CurveEntity.NormalAtParameter(param, side)).Scale(1.0 / scaleFactor);
        }

        /// <summary>
        /// Coordinate system <see cref="Autodesk.DesignScript.Geometry.CoordinateSystem"/> at the given parameter, where X axis = Tangent vector, Z = Normal Vector and Y = cross product of Postive X and Positive Z 
        /// </summary>
        /// <param name="param">The parameter at which to retreive the coordinate system. Defaults to 0. </param>
        /// <returns><see cref="Autodesk.DesignScript.Geometry.CoordinateSystem"/> at parameter</returns>
        /// <search>Coordinatesystem at parameter</search>
        public virtual CoordinateSystem CoordinateSystemAtParameter(double param = 0.0)
        {
            return CoordinateSystem.Wrap(CurveEntity.CoordinateSystemAtParameter(param));
        }

        /// <summary>
        /// Horizontal frame <see cref="Autodesk.DesignScript.Geometry.CoordinateSystem"/> at the given parameter
        /// </summary>
        /// <param name="param">The paramter at which to retreive the horizontal coordinate system. Defaults to 0.</param>
        /// <returns><see cref="Autodesk.DesignScript.Geometry.CoordinateSystem"/></returns>
        public virtual CoordinateSystem HorizontalFrameAtParameter(double param = 0.0)
        { 
            return CoordinateSystem.Wrap(CurveEntity.HorizontalFrameAtParameter(param));
        }

        /// <summary>
        /// Plane <see cref="Autodesk.DesignScript.Geometry.Plane"/> at the given parameter
        /// </summary>
        /// <param name="param">The parameter at which to retreive the plane</param>
        /// <returns><see cref="Autodesk.DesignScript.Geometry.Plane"/></returns>
        /// <search>plane at parameter</search>
        public virtual Plane PlaneAtParameter(double param = 0.0)
        {
            return Plane.Wrap(CurveEntity.PlaneAtParameter(param));
        }

        /// <summary>
        /// Point <see cref="Autodesk.DesignScript.Geometry.Point"/> at the given segment length along the curve from the beginning 
        /// </summary>
        /// <param name="segmentLength">The distance along the curve. Defaults to 0.</param>
        /// <returns><see cref="Autodesk.DesignScript.Geometry.Point"/> at a distance along the curve</returns>
        /// <search>segmentlengthfrombeginning</search>
        public virtual Point PointAtSegmentLength([Scaling(Runtime.Scaling.ScalingDimensionEnum.Distance)]double segmentLength = 0.0)
        {
            // The range check runs on the document-unit value, before it is divided down to kernel
            // units.
            DesignScriptEntity.CheckArgsForAsmExtents(segmentLength);

            // Document units are converted to kernel units by dividing by scaleFactor. A length of
            // 50 with a scaleFactor of 10 reaches the kernel as 5.
            return Point.Wrap(CurveEntity.PointAtSegmentLength(segmentLength / scaleFactor));
        }

        /// <summary>
        /// Points <see cref="Autodesk.DesignScript.Geometry.Point"/> at the equal segment lengths along the curve from the beginning 
        /// </summary>
        /// <param name="divisions">Number of divisions. Defaults to 10.</param>
        /// <returns><see cref="Autodesk.DesignScript.Geometry.Point"/> array at a distance along the curve</returns>
        public virtual Point[] PointsAtEqualSegmentLength(int divisions = 10)
        {
            // The division count is a count, not a distance, so it is neither checked nor scaled.
            return Point.Wrap(CurveEntity.PointsAtEqualSegmentLength(divisions));
        }

        /// <summary> 
        /// Points <see cref="Autodesk.DesignScript.Geometry.Point"/> at equal intersection 
        /// points from the given <see cref="Autodesk.DesignScript.Geometry.Curve"/>.                 
        /// </summary>
        /// <param name="divisions">Number of divisions. Defaults to 10.</param>
        /// <returns><see cref="Autodesk.DesignScript.Geometry.Point"/> array at a distance along the curve</returns>
        /// <search>equal intersection points from curve</search>
        public virtual Point[] PointsAtEqualChordLength(int divisions = 10)
        {
            return Point.Wrap(CurveEntity.PointsAtEqualChordLength(divisions));
        }

        /// <summary>
        /// Point at a fixed chord length from the given location.
        /// </summary>
        /// <param name="chordLength">Distance in a straight line between points, Defaults to 1. </param>
        /// <param name="parameterLocation">The location to measure from. Defaults to 0.</param>
        /// <param name="forward">The direction to measure towards.  If true, the direction is towards the end of the curve.  If false, the direction is towards the start of the curve.</param>
        /// <returns><see cref="Autodesk.DesignScript.Geometry.Point"/></returns>
        /// <search>straight line distance from point</search>
        public virtual Point PointAtChordLength([Scaling(Runtime.Scaling.ScalingDimensionEnum.Distance)]double chordLength = 1.0, double parameterLocation = 0.0, bool forward = true)
        {
            DesignScriptEntity.CheckArgsForAsmExtents(chordLength);

            // Only chordLength is scaled; parameterLocation is a unitless curve parameter and
            // passes through unchanged.
            return Point.Wrap(CurveEntity.PointAtChordLength(chordLength / scaleFactor, parameterLocation, forward));
        }

        /// <summary>
        /// Divide curve into segments by distance fixed along curve interval from the given point <see cref="Autodesk.DesignScript.Geometry.Point"/>.
        /// </summary>
        /// <param name="point">The origin point. Defaults to <see cref="Autodesk.DesignScript.Geometry.Point.Origin"/>.</param>
        /// <param name="segmentLength">Length of each segment along the curve from the given point. Defaults to 1.</param>
        /// <returns></returns>
        /// <search>points from curve</search>
        public virtual Point[] PointsAtSegmentLengthFromPoint(
            [DefaultArgument("Autodesk.DesignScript.Geometry.Point.ByCoordinates(0, 0, 0)")] Point point,
            [Scaling(Runtime.Scaling.ScalingDimensionEnum.Distance)] double segmentLength = 1.0)
        {
            DesignScriptEntity.CheckArgsForAsmExtents(segmentLength);

            // The point is unwrapped without conversion; only segmentLength is divided by
            // scaleFactor.
            return Point.Wrap(CurveEntity.PointsAtSegmentLengthFromPoint(Point.Unwrap(point), segmentLength / scaleFactor));
        }

        /// <summary>
        /// Divide curve into segments by fixed line distance from the given point <see cref="Autodesk.DesignScript.Geometry.Point"/>.
        /// </summary>
        /// <param name="point">Origin point. Defaults to <see cref="Autodesk.DesignScript.Geometry.Point.Origin"/>.</param>
        /// <param name="chordLength">The straight line distance. Defaults to 1.</param>
        /// <returns></returns>
        /// <search>points from curve</search>
        public virtual Point[] PointsAtChordLengthFromPoint(
            [DefaultArgument("Autodesk.DesignScript.Geometry.Point.ByCoordinates(0, 0, 0)")] Point point,
            [Scaling(Runtime.Scaling.ScalingDimensionEnum.Distance)]double chordLength = 1.0)
        {
            DesignScriptEntity.CheckArgsForAsmExtents(chordLength);

            return Point.Wrap(CurveEntity.PointsAtChordLengthFromPoint(Point.Unwrap(point), chordLength / scaleFactor));
        }

        /// <summary>
        /// Coordinate system <see cref="Autodesk.DesignScript.Geometry.CoordinateSystem"/> at the a given segment length along curve interval from the start of the curve.  Coordinate system has X axis = Tangent vector, Z = Normal Vector and Y = cross product of Positive X and Positive Z.
        /// </summary>
        /// <param name="segmentLength">The distance along the curve. Defaults to 0.</param>
        /// <returns><see cref="Autodesk.DesignScript.Geometry.CoordinateSystem"/></returns>
        public virtual CoordinateSystem CoordinateSystemAtSegmentLength([Scaling(Runtime.Scaling.ScalingDimensionEnum.Distance)] double segmentLength = 0)
        {
            DesignScriptEntity.CheckArgsForAsmExtents(segmentLength);
       
            return CoordinateSystem.Wrap(CurveEntity.CoordinateSystemAtSegmentLength(segmentLength / scaleFactor));
        }

        /// <summary>
        /// Plane <see cref="Autodesk.DesignScript.Geometry.Plane"/> at the a given segment length along curve interval from the start of the curve
        /// </summary>
        /// <param name="segmentLength">The distance along the curve. Defaults to 0.</param>
        /// <returns><see cref="Autodesk.DesignScript.Geometry.Plane"/></returns>
        public virtual Plane PlaneAtSegmentLength([Scaling(Runtime.Scaling.ScalingDimensionEnum.Distance)] double segmentLength = 0)
        {
            DesignScriptEntity.CheckArgsForAsmExtents(segmentLength);

            return Plane.Wrap(CurveEntity.PlaneAtSegmentLength(segmentLength / scaleFactor));
        }

        /// <summary>
        /// Segment Length along a Curve's Interval from parameter
        /// </summary>
        /// <param name="parameter">The location at which to retreive the length. Defaults to 0.</param>
        /// <returns>Segment Length</returns>
        /// <search>length from parameter</search>
        [Scaling(Runtime.Scaling.ScalingDimensionEnum.Distance)]
        public virtual double SegmentLengthAtParameter(double parameter = 0.0)
        {
            // The kernel returns a length in kernel units, which is converted back to document
            // units by multiplying.
            return CurveEntity.SegmentLengthAtParameter(parameter) * scaleFactor;
        }

        /// <summary>
        /// Point parameter for a segment length along a Curve's Interval.  Divides curve into parameter (0 to 1) and generates a parameter at a distance along the normalized curve.
        /// </summary>
        /// <param name="segmentLength">The length of the curve segment to calculate. Defaults to 0.</param>
        /// <returns>Point parameter</returns>
        /// <search>parameterfromlength</search>
        public virtual double ParameterAtSegmentLength(
            [Scaling(Runtime.Scaling.ScalingDimensionEnum.Distance)]double segmentLength = 0.0)
        {
            DesignScriptEntity.CheckArgsForAsmExtents(segmentLength);

            // The result is a unitless parameter, so only the input length is scaled and the
            // return value is not.
            return CurveEntity.ParameterAtSegmentLength(segmentLength / scaleFactor);
        }

        /// <summary>
        /// Parameter for a chord length along a Curve's Interval.
        /// Divides curve into parameter (0 to 1) and generates a parameter at a straight-line distance 
        /// along the normalized curve parameters.
        /// </summary>
        /// <param name="chordLength">Distance in a straight line between points.Defaults to 0.5.</param>
        /// <param name="parameter">The location to measure from. Defaults to 0.</param>
        /// <param name="forward">The direction to measure towards.  If true, the direction is towards the end of the curve.  If false, the direction is towards the start of the curve.</param>
        /// <returns>Point parameter</returns>
        /// <search>parameterfromlength</search>
        public virtual double ParameterAtChordLength(
            [Scaling(Runtime.Scaling.ScalingDimensionEnum.Distance)]double chordLength = 0.5, 
            double parameter = 0.0, 
            bool forward = true)
        {
            DesignScriptEntity.CheckArgsForAsmExtents(chordLength);

            // The chord length is converted to kernel units, while the parameter argument and the
            // returned parameter stay unitless.
            return CurveEntity.ParameterAtChordLength(chordLength / scaleFactor, parameter, forward);
        }

        /// <summary>
        /// Start parameter of a curve
        /// </summary>
        /// <returns></returns>
        public virtual double StartParameter()
        {
            return CurveEntity.StartParameter();
        }

        /// <summary>
        /// End parameter of a curve
        /// </summary>
        /// <returns></returns>
        public virtual double EndParameter()
        {
            return CurveEntity.EndParameter();
        }

        /// <summary>
        /// Curve length between two parameters
        /// </summary>
        /// <param name="startParam">A start parameter. Defaults to 0.</param>
        /// <param name="endParam">An end parameter. Defaults to 1.</param>
        /// <returns></returns>
        [Scaling(Runtime.Scaling.ScalingDimensionEnum.Distance)]
        public virtual double SegmentLengthBetweenParameters(double startParam = 0.0, double endParam = 1.0)
        {
            // The parameters go in unscaled and the resulting length comes back multiplied into
            // document units.
            return CurveEntity.SegmentLengthBetweenParameters(startParam, endParam) * scaleFactor;
        }

        /// <summary>
        /// Parameter on a curve near a point
        /// </summary>
        /// <param name="point">The point</param>
        /// <returns></returns>
        public virtual double ParameterAtPoint(Point point)
        {
            // The returned parameter is unitless, so no scaling is applied.
            return CurveEntity.ParameterAtPoint(Point.Unwrap(point));
        }

        /// <summary>
        /// Reverse a curve from pt to end to end to start
        /// </summary>
        /// <returns></returns>
        public virtual Curve Reverse()
        {
            return Curve.Wrap(CurveEntity.Reverse());
        }

        /// <summary>
        /// Trim a curve from start to parameter
        /// </summary>
        /// <param name="startParameter">The start parameter. Defaults to 0.</param>
        /// <returns></returns>
        public virtual Curve TrimByStartParameter(double startParameter = 0.0)
        {
            return Curve.Wrap(CurveEntity.TrimByStartParameter(startParameter));
        }

        /// <summary>
        /// Trim a curve from parameter to end
        /// </summary>
        /// <param name="endParameter">The end parameter. Defaults to 1.</param>
        /// <returns></returns>
        public virtual Curve TrimByEndParameter(double endParameter = 1.0)
        {
            return Curve.Wrap(CurveEntity.TrimByEndParameter(endParameter));
        }

        /// <summary>
        /// Trim a curve between two parameters
        /// </summary>
        /// <param name="startParameter">The start parameter. Defaults to 0.</param>
        /// <param name="endParameter">The end parameter. Defaults to 1.</param>
        /// <returns></returns>
        public virtual Curve TrimByParameter(double startParameter = 0.0, double endParameter = 1.0)
        {
            return Curve.Wrap(CurveEntity.TrimByParameter(startParameter, endParameter));
        }

        /// <summary>
        /// Trim the interior between two parameters
        /// </summary>
        /// <param name="startParameter">The start parameter. Defaults to 0.</param>
        /// <param name="endParameter">The end parameter. Defaults to 1.</param>
        /// <returns></returns>
        public virtual Curve[] TrimInteriorByParameter(double startParameter = 0.0, double endParameter = 1.0)
        {
            return Curve.Wrap(CurveEntity.TrimInteriorByParameter(startParameter, endParameter));
        }

        /// <summary>
        /// Trim a curve into segments using parameters, discard even or odd curves.
        /// </summary>
        /// <param name="parameters">The parameters for the segments to trim</param>
        /// <param name="discardEvenSegments">Boolean value to discard odd or even segments. `True` to discard even segments. Defaults to `True`.</param>
        /// <returns></returns>
        public virtual Curve[] TrimSegmentsByParameter(double[] parameters, bool discardEvenSegments = true)
        {
            // The discardEvenSegments flag decides which alternating pieces between the parameters
            // are dropped.
            return Curve.Wrap(CurveEntity.TrimSegmentsByParameter(parameters, discardEvenSegments));
        }

        /// <summary>
        /// Split curve into segments using parameters
        /// </summary>
        /// <param name="parameters">The parameters at which to split the curve</param>
        /// <returns></returns>
        public virtual Curve[] SplitByParameter(double[] parameters)
        {
            return Curve.Wrap(CurveEntity.SplitByParameter(parameters));
        }

        /// <summary>
        /// Split curve into segments by closest points.
        /// </summary>
        /// <param name="points">An array of points to split with.</param>
        /// <returns></returns>
        public virtual Curve[] SplitByPoints(IEnumerable<Point> points)
        {
            return Curve.Wrap(CurveEntity.SplitByPoints(Point.Unwrap(points)));
        }
        #endregion

        #region operators

        /// <summary>
        /// Join all the curves to the calling <see cref="Autodesk.DesignScript.Geometry.Curve"/>, returns a <see cref="Autodesk.DesignScript.Geometry.PolyCurve"/>
        /// </summary>
        /// <param name="curves">Array of curves to join. The array must contain only closed curves or opened curves. </param>
        /// <returns><see cref="Autodesk.DesignScript.Geometry.Curve"/></returns>
        public virtual PolyCurve Join(IEnumerable<Curve> curves)
        {
            // The calling curve is the base of the join; the other curves are unwrapped and passed
            // to the kernel together.
            return PolyCurve.Wrap(CurveEntity.Join(Unwrap(curves)));
        }

        /// <summary>
        /// Extend the calling <see cref="Autodesk.DesignScript.Geometry.Curve"/> by the supplied distance (from start or end point associated with the provided pickPoint).
        /// </summary>
        /// <param name="distance">The new length.</param>
        /// <param name="pickSide">Any point near the end of the curve to determine direction of extension.</param>
        /// <returns><see cref="Autodesk.DesignScript.Geometry.Curve"/></returns>
        public virtual Curve Extend([Scaling(Runtime.Scaling.ScalingDimensionEnum.Distance)] double distance, Point pickSide)
        {
            DesignScriptEntity.CheckArgsForAsmExtents(distance);

            // Only the distance is scaled; pickSide chooses which end is extended.
            return Curve.Wrap(CurveEntity.Extend(distance / scaleFactor, Point.Unwrap(pickSide)));
        }

        /// <summary>
        /// Extend the calling <see cref="Autodesk.DesignScript.Geometry.Curve"/> by the supplied distance from the start point.
        /// </summary>
        /// <param name="distance">New length of curve. Defaults to 1.</param>
        /// <returns><see cref="Autodesk.DesignScript.Geometry.Curve"/></returns>
        public virtual Curve ExtendStart([Scaling(Runtime.Scaling.ScalingDimensionEnum.Distance)] double distance = 1.0)
        {
            DesignScriptEntity.CheckArgsForAsmExtents(distance);

            return Curve.Wrap(CurveEntity.ExtendStart(distance / scaleFactor));
        }

        /// <summary>
        /// Extend the calling <see cref="Autodesk.DesignScript.Geometry.Curve"/> by the supplied distance from the end point.
        /// </summary>
        /// <param name="distance">New length of curve. Defaults to 1.</param>
        /// <returns><see cref="Autodesk.DesignScript.Geometry.Curve"/></returns>
        public virtual Curve ExtendEnd([Scaling(Runtime.Scaling.ScalingDimensionEnum.Distance)] double distance = 1.0)
        {
            DesignScriptEntity.CheckArgsForAsmExtents(distance);

            return Curve.Wrap(CurveEntity.ExtendEnd(distance / scaleFactor));
        }

        /// <summary>
        /// Approximate the curve as an array of curves of arcs and line segments
        /// </summary>
        /// <returns></returns>
        public virtual Curve[] ApproximateWithArcAndLineSegments()
        {
            return Curve.Wrap(CurveEntity.ApproximateWithArcAndLineSegments());
        }

        /// <summary>
        /// Simplify the curve using tolerance
        /// </summary>
        /// <param name="tolerance">The tolerance to simplify curve to.</param>
        /// <returns></returns>
        public virtual Curve Simplify([Scaling(Runtime.Scaling.ScalingDimensionEnum.Distance)] double tolerance)
        {
            DesignScriptEntity.CheckArgsForAsmExtents(tolerance);

            // The tolerance is a distance, so it is range-checked and converted to kernel units
            // like any other length.
            return Curve.Wrap(CurveEntity.Simplify(tolerance / scaleFactor));
        }

        /// <summary>
        /// This method is hidden from the library and marked obsolete, but it still does the same
        /// distance check and scaling as OffsetMany.
        /// </summary>
        [IsVisibleInDynamoLibrary(false)]
        [IsObsolete("curve_offset_deprecated", typeof(Properties.Resources))]
        [Obsolete("This method is deprecated and will be removed in a future version of Dynamo. Use 'OffsetMany' instead.")]
        public Curve Offset([Scaling(Runtime.Scaling.ScalingDimensionEnum.Distance)] double distance = 1.0)
        {
            DesignScriptEntity.CheckArgsForAsmExtents(distance);

            return Curve.Wrap(CurveEntity.Offset(distance / scaleFactor));
        }
        #endregion public methods

        #region protected/internal methods

        internal Curve(ICurveEntity host) : base(host)
        {
        }

        internal ICurveEntity CurveEntity
        {
            get
            {
                // This is null if HostImpl is not an ICurveEntity, and members that dereference it
                // would then throw.
                return HostImpl as ICurveEntity;
            }
        }

        internal static void InitType()
        {
            // This registers the factory that Geometry.Wrap uses to build a Curve for an
            // ICurveEntity host.
            RegisterHostType(typeof(ICurveEntity), (host) => new Curve(host as ICurveEntity));
        }
        #endregion protected/internal methods

        #region Method moved from custom partials

        /// <summary>Offsets this curve by (at most) Signed Distance in the direction of the provided normal. 
        /// This may result in multiple output curves.</summary>
        /// <param name="signedDistance">Distance to offset.</param>
        /// <param name="planeNormal">The normal direction used to compute the offset vector. If this is null, 
        /// a vector from the origin to the cross product of this curve's endpoints will be used. This parameter will 
        /// be ignored if this curve is planar: it will use the normal of the corresponding plane.</param>
        /// <returns>One or many offset curves</returns>
        /// <search>curve.offset</search>
        [AllowRankReduction]
        public Curve[] OffsetMany(
            [Scaling(Runtime.Scaling.ScalingDimensionEnum.Distance)]
            [DefaultArgument("1")] double signedDistance,
            [DefaultArgument("null")] Vector planeNormal)
        {
            DesignScriptEntity.CheckArgsForAsmExtents(signedDistance);

            // A null planeNormal is passed to Vector.Unwrap unchanged; the kernel decides the
            // direction in that case.
            return Curve.Wrap(CurveEntity.OffsetMany(signedDistance/scaleFactor, Vector.Unwrap(planeNormal)));
        }

        /// <summary>
        /// Project the curve onto the given plane.
        /// </summary>
        /// <param name="plane">The plane to project onto.</param>
        /// <returns></returns>
        public Curve PullOntoPlane(Plane plane)
        {
            return Curve.Wrap(CurveEntity.PullOntoPlane(Plane.Unwrap(plane)));
        }

        /// <summary>
        /// Project the curve onto the given surface.
        /// </summary>
        /// <param name="surface">The surface to project onto.</param>
        /// <returns></returns>
        public Curve PullOntoSurface(Surface surface)
        {
            return Curve.Wrap(CurveEntity.PullOntoSurface(Surface.Unwrap(surface)));
        }

        [IsVisibleInDynamoLibrary(false)]
        [IsObsolete("curve_trimsegmentsbyparam_deprecated", typeof(Properties.Resources))]
        [Obsolete("This method is deprecated and will be removed in a future version of Dynamo. Use Curve.TrimSegmentsByParameter(double[] parameters, bool discardEvenSegments) instead.")]
        public Curve[] TrimSegmentsByParameter(double[] parameters)
        {
            // The single-argument overload leaves the choice of which segments to discard to the
            // kernel.
            return Curve.Wrap(CurveEntity.TrimSegmentsByParameter(parameters));
        }

        #region Sweep/Extrude operations

        /// <summary>
        /// Extrude the <see cref="Autodesk.DesignScript.Geometry.Curve"/> to create a <see cref="Autodesk.DesignScript.Geometry.Surface"/>
        /// </summary>
        /// <param name="distance">Extrude distance. Defaults to 1.0.</param>
        /// <returns><see cref="Autodesk.DesignScript.Geometry.Surface"/></returns>
        public Surface Extrude([Scaling(Runtime.Scaling.ScalingDimensionEnum.Distance)]double distance = 1.0)
        {
            DesignScriptEntity.CheckArgsForAsmExtents(distance);

            // When only a distance is given, the extrude direction is chosen by the kernel.
            return Surface.Wrap(CurveEntity.Extrude(distance / scaleFactor));
        }

        /// <summary>
        /// Extrude the <see cref="Autodesk.DesignScript.Geometry.Curve"/> to create a <see cref="Autodesk.DesignScript.Geometry.Surface"/>
        /// </summary>
        /// <param name="direction">Normalized vector to extrude along. Defaults to Vector.ZAxis().</param>
        /// <returns><see cref="Autodesk.DesignScript.Geometry.Surface"/></returns>
        public Surface Extrude([DefaultArgument("Autodesk.DesignScript.Geometry.Vector.ByCoordinates(0, 0, 1)")] Vector direction)
        {
            // The direction vector is not scaled; only distance arguments are divided by
            // scaleFactor.
            return Surface.Wrap(CurveEntity.Extrude(Vector.Unwrap(direction)));
        }

        /// <summary>
        /// Extrude the <see cref="Autodesk.DesignScript.Geometry.Curve"/> to create a <see cref="Autodesk.DesignScript.Geometry.Surface"/>
        /// </summary>
        /// <param name="direction">Normalized vector to extrude along. Defaults to Vector.ZAxis().</param>
        /// <param name="distance">Extrude distance. Defaults to 1.0.</param>
        /// <returns><see cref="Autodesk.DesignScript.Geometry.Surface"/></returns>
        public Surface Extrude([DefaultArgument("Autodesk.DesignScript.Geometry.Vector.ByCoordinates(0, 0, 1)")] Vector direction, 
            [Scaling(Runtime.Scaling.ScalingDimensionEnum.Distance)]double distance = 1.0)
        {
            DesignScriptEntity.CheckArgsForAsmExtents(distance);

            // The direction sets the orientation and the distance sets the length, and only the
            // distance is converted.
            return Surface.Wrap(CurveEntity.Extrude(Vector.Unwrap(direction), distance / scaleFactor));
        }

        /// <summary>
        /// Extrude the <see cref="Autodesk.DesignScript.Geometry.Curve"/> to create a <see cref="Autodesk.DesignScript.Geometry.Solid"/>
        /// </summary>
        /// <param name="distance">Extrude distance. Defaults to 1.0.</param>
        /// <returns><see cref="Autodesk.DesignScript.Geometry.Solid"/></returns>
        public Solid ExtrudeAsSolid([Scaling(Runtime.Scaling.ScalingDimensionEnum.Distance)]double distance = 1.0)
        {
            DesignScriptEntity.CheckArgsForAsmExtents(distance);

            return Solid.Wrap(CurveEntity.ExtrudeAsSolid(distance / scaleFactor));
        }

        /// <summary>
        /// Extrude the <see cref="Autodesk.DesignScript.Geometry.Curve"/> to create a <see cref="Autodesk.DesignScript.Geometry.Solid"/>
        /// </summary>
        /// <param name="direction">Normalized vector to extrude along. Defaults to Vector.ZAxis().</param>
        /// <returns><see cref="Autodesk.DesignScript.Geometry.Solid"/></returns>
        public Solid ExtrudeAsSolid([DefaultArgument("Autodesk.DesignScript.Geometry.Vector.ByCoordinates(0, 0, 1)")]Vector direction)
        {
            return Solid.Wrap(CurveEntity.ExtrudeAsSolid(Vector.Unwrap(direction)));
        }

        /// <summary>
        /// Extrude the <see cref="Autodesk.DesignScript.Geometry.Curve"/> to create a <see cref="Autodesk.DesignScript.Geometry.Solid"/>
        /// </summary>
        /// <param name="direction">Normalized vector to extrude along. Defaults to Vector.ZAxis().</param>
        /// <param name="distance">Extrude distance. Defaults to 1.0.</param>
        /// <returns><see cref="Autodesk.DesignScript.Geometry.Solid"/></returns>
        public Solid ExtrudeAsSolid([DefaultArgument("Autodesk.DesignScript.Geometry.Vector.ByCoordinates(0, 0, 1)")] Vector direction,
            [Scaling(Runtime.Scaling.ScalingDimensionEnum.Distance)]double distance = 1.0)
        {
            DesignScriptEntity.CheckArgsForAsmExtents(distance);

            return Solid.Wrap(CurveEntity.ExtrudeAsSolid(Vector.Unwrap(direction), distance / scaleFactor));
        }

        /// <summary>
        /// Convert to nurbs curve and return
        /// </summary>
        /// <returns></returns>
        public NurbsCurve ToNurbsCurve()
        {
            return NurbsCurve.Wrap(CurveEntity.ToNurbsCurve());
        }

        /// <summary>
        /// Patch a planar boundary to create a planar surface
        /// </summary>
        /// <returns></returns>
        public Surface Patch()
        {
            return Surface.Wrap(CurveEntity.Patch());
        }

        /// <summary>
        /// Project curve onto plane
        /// </summary>
        /// <param name="baseGeometry"></param>
        /// <param name="projectionDirection"></param>
        /// <returns></returns>
        public Geometry[] Project(Geometry baseGeometry, Vector projectionDirection)
        {
            // The kernel may return several geometries, so the result is wrapped as an array.
            return Geometry.Wrap(CurveEntity.Project(Geometry.Unwrap(baseGeometry), Vector.Unwrap(projectionDirection)));
        }

        /// <summary>
        /// Function to sweep a surface along a path
        /// </summary>
        /// <param name="path">The curve to sweep along</param>
        /// <returns></returns>
        [IsVisibleInDynamoLibrary(false)]
        [IsObsolete("curve_sweepassurface_deprecated", typeof(Properties.Resources))]
        [Obsolete("This method is deprecated and will be removed in a future version of Dynamo. Use Curve.SweepAsSurface(profile, path, cutEndOff) instead")]
        public Surface SweepAsSurface(Curve path)
        {
            return Surface.Wrap(CurveEntity.SweepAsSurface(Unwrap(path)));
        }

        /// <summary>
        /// Function to sweep a surface along a path
        /// </summary>
        /// <param name="path">The curve to sweep along</param>
        /// <param name="cutEndOff">Optional bool for sweeping flat surfaces with cutEndOff, indicating if surface profile curve remains fixed parallel regardless of sweep path.  Defaults to false.</param>
        /// <returns></returns>
        public Surface SweepAsSurface(Curve path, bool cutEndOff = false)
        {
            // Unwrap(path) reads path.CurveEntity, so a null path throws before the kernel is
            // called.
            return Surface.Wrap(CurveEntity.SweepAsSurface(Unwrap(path), cutEndOff));
        }

        /// <summary>
        /// Function to sweep a solid along a path
        /// </summary>
        /// <param name="path">The curve to sweep along</param>
        /// <returns></returns>
        [IsVisibleInDynamoLibrary(false)]
        [IsObsolete("curve_sweepassolidsingle_deprecated", typeof(Properties.Resources))]
        [Obsolete("This method is deprecated and will be removed in a future version of Dynamo. Use SweepAsSolid(ICurveEntity path, bool cutEndOff) instead")]
        public Solid SweepAsSolid(Curve path)
        {
            return Solid.Wrap(CurveEntity.SweepAsSolid(Unwrap(path)));
        }

        /// <summary>
        /// Function to sweep a cross-section curve along a path
        /// </summary>
        /// <param name="path">The curve to sweep along</param>
        /// <param name="cutEndOff">Optional bool for sweeping flat surfaces with cutEndOff, indicating if surface profile remains fixed parallel regardless of sweep path.  Defaults to false.</param>
        /// <returns></returns>
        public Solid SweepAsSolid(Curve path, bool cutEndOff = false)
        {
            return Solid.Wrap(CurveEntity.SweepAsSolid(Unwrap(path), cutEndOff));
        }

        #endregion Sweep/Extrude operations

        /// <summary>
        /// Create a curve from a ruled between two curves.
        /// </summary>
        /// <param name="curve1">The first curve to loft from.</param>
        /// <param name="curve2">The second curve to loft to.</param>
        /// <param name="endOrStart1">True to connect to the end of Curve1. False to connect to the start.</param>
        /// <param name="endOrStart2">True to connect to the end of Curve2. False to connect to the start.</param>
        /// <param name="isG2Continuous">True to make loft G2 Continuous. False to make G1 Continuous.</param>
        /// <returns></returns>
        public static Curve ByBlendBetweenCurves(Curve curve1, Curve curve2, 
            bool endOrStart1 = true, bool endOrStart2 = false, bool isG2Continuous = false)
        {
            // This is a static factory; curve1 and curve2 are unwrapped through Curve.Unwrap, so a
            // null argument throws.
            return Curve.Wrap(HostFactory.Factory.CurveByBlendBetweenCurves(Curve.Unwrap(curve1), Curve.Unwrap(curve2), endOrStart1, endOrStart2, isG2Continuous));
        }

        /// <summary>
        /// Create a curve that runs either horizontally (direction = 0) or vertically (direction = 1) on a surface.
        /// </summary>
        /// <param name="baseSurface"></param>
        /// <param name="direction"></param>
        /// <param name="parameter">Parameter, between 0 and 1, on the surface.</param>
        /// <returns></returns>
        public static Curve ByIsoCurveOnSurface(Surface baseSurface, int direction = 0, double parameter = 0.0)
        {
            // The direction is passed as an int, with 0 and 1 used as described in the summary.
            return Curve.Wrap(HostFactory.Factory.CurveByIsoCurveOnSurface(Surface.Unwrap(baseSurface), direction, parameter));
        }

        /// <summary>
        /// Create a curve that runs along a surface using two parameters.
        /// </summary>
        /// <param name="baseSurface"></param>
        /// <param name="startParams">UV of start parameter.</param>
        /// <param name="endParams">UV of end parameter.</param>
        /// <returns></returns>
        public static Curve ByParameterLineOnSurface(Surface baseSurface, UV startParams, UV endParams)
        {
            return Curve.Wrap(HostFactory.Factory.CurveByParameterLineOnSurface(Surface.Unwrap(baseSurface), 
                UV.Unwrap(startParams), UV.Unwrap(endParams)));
        }

        internal static Curve Wrap(ICurveEntity host)
        {
            // Geometry.Wrap picks the registered wrapper, and the "as" cast gives null if the
            // result is not a Curve.
            return Geometry.Wrap(host) as Curve;
        }

        internal static Curve[] Wrap(ICurveEntity[] hosts)
        {
            // This maps each host through the single-host Wrap, so the output array keeps the
            // input length and order.
            return hosts.Select(Wrap).ToArray();
        }

        internal static Curve[][] Wrap(ICurveEntity[][] hosts)
        {
            // Each inner array is wrapped by the one-dimensional overload, so the jagged shape is
            // kept.
            return hosts.Select(Wrap).ToArray();
        }

        internal static ICurveEntity Unwrap(Curve o)
        {
            // A null argument throws a NullReferenceException here.
            return o.CurveEntity;
        }

        internal static ICurveEntity[] Unwrap(IEnumerable<Curve> o)
        {
            // This enumerates the sequence once, keeping order and duplicates.
            return o.Select(Unwrap).ToArray();
        }

        internal static ICurveEntity[] Unwrap(Curve[] o)
        {
            return o.Select(Unwrap).ToArray();
        }

        internal static ICurveEntity[][] Unwrap(Curve[][] o)
        {
            return o.Select(Unwrap).ToArray();
        }
        #endregion
        
        public override string ToString()
        {
            StringBuilder builder = DesignScriptEntity.GetBuilder();
            AppendTo(builder);
            return builder.ToString();
        }

        internal override void AppendTo(StringBuilder builder)
        {
            // Each call reads StartPoint and EndPoint, which wraps new kernel points every time
            // the string is built.
            builder.Add("Curve(StartPoint = ", StartPoint)
                .Add(", EndPoint = ", EndPoint)
                .Append(")");
        }
    }
}
