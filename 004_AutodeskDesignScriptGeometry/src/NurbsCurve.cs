using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using Autodesk.DesignScript.Interfaces;
using ProtoGeometryGenerator;

namespace Autodesk.DesignScript.Geometry
{
    /// <summary> 
    /// Representation of a NURBS Curve. 
    /// </summary> 
    [GenerateFromInterface(typeof(INurbsCurveEntity), typeof(IGeometryFactory))]
    public class NurbsCurve : Curve
    {
        #region internal methods

        /// <summary>
        /// The host entity is stored by the base Curve class.
        /// </summary>
        internal NurbsCurve(INurbsCurveEntity host) : base(host)
        {
        }

        internal INurbsCurveEntity NurbsCurveEntity
        {
            // The "as" cast yields null if the host is not a NURBS entity; members that
            // dereference it would then throw.
            get { return HostImpl as INurbsCurveEntity; }
        }

        #endregion

        #region public members

        /// <summary>
        /// The degree of the NURBS Curve.
        /// </summary>
        public int Degree
        {
            // Degree is an integer order and is not converted for units.
            get { return NurbsCurveEntity.Degree; }
        }

        /// <summary>
        /// Determines if the NURBS Curve is periodic.
        /// </summary>
        public bool IsPeriodic
        {
            // Read directly from the host.
            get { return NurbsCurveEntity.IsPeriodic; }
        }

        /// <summary>
        /// Determines if the NURBS Curve is Rational.
        /// </summary>
        public bool IsRational
        {
            // Read directly from the host.
            get { return NurbsCurveEntity.IsRational; }
        }
         
        /// <summary>
        /// Registers a factory so that host entities of this type are wrapped as NurbsCurve and not
        /// as a plain Curve. This must run before such hosts are wrapped generically.
        /// </summary>
        internal static void InitType()
        {
            // The lambda casts with "as", so it hands the constructor null if given a host of
            // another type.
            Geometry.RegisterHostType(typeof(INurbsCurveEntity),
                (host) => new NurbsCurve(host as INurbsCurveEntity));
        }

        #endregion

        /// <summary>
        /// Returns the control points of the NURBS Curve.
        /// </summary>
        /// <returns>
        /// An array of Points corresponding to the control points of the curve.
        /// </returns> 
        public Point[] ControlPoints()
        {
            // Control points are wrapped without any explicit scaling in this class.
            return Point.Wrap(NurbsCurveEntity.ControlPoints());
        }

        /// <summary>
        /// Returns the new control points as Point objects such that for a given periodic curve, 
        /// the first control point is repeated equal to the degree and the corresponding 
        /// knots are appropriately calculated. 
        /// </summary> 
        /// <returns>
        /// Returns an array of Points corresponding to the new control points
        /// </returns> 
        public Point[] PeriodicControlPoints()
        {
            // The host array is wrapped as it is; the extra repeated points come from the host.
            return Point.Wrap(NurbsCurveEntity.PeriodicControlPoints());
        }

        /// <summary>
        /// Returns the KnotVector or Knot of the NURBS Curve.
        /// </summary> 
        /// <returns>
        /// KnotVector or Knot of a NurbsCurve
        /// </returns> 
        public double[] Knots()
        {
            // Knot values are parameters, not lengths, so they are returned unscaled.
            return NurbsCurveEntity.Knots();
        }

        /// <summary>
        /// Returns the new Knots or KnotVector array such that for a given clamped non-uniform periodic curve, 
        /// the first control point is repeated equal to the degree and the corresponding 
        /// knots are appropriately calculated. 
        /// </summary> 
        /// <returns>
        /// New KnotVector or Knot array of a NurbsCurve for a given periodic NurbsCurve
        /// </returns> 
        public double[] PeriodicKnots()
        {
            // Returned as the host provides them, with no scaling.
            return NurbsCurveEntity.PeriodicKnots();
        }


        /// <summary>
        /// Returns the weights array when the curve is rational.
        /// If the NURBS curve is non-rational this method returns 0
        /// </summary>
        /// <returns>
        /// weights array for a given NURBS curve.
        /// </returns> 
        public double[] Weights()
        {
            // Weights are unitless ratios and are passed through unchanged.
            return NurbsCurveEntity.Weights();
        }

        #region constructors

        /// <summary> 
        /// Constructs a NURBS curve from a sequence of control points of degree 3.
        /// </summary> 
        /// <param name="points"> 
        /// A list of Points. Minimum number of Points should be greater than the degree of curve. If the number of 
        /// control points is less than the degree of the curve, then we reduce the degree of the curve to one less than the 
        /// number of control points and construct the curve with the reduced degree. The resulting curve will be clamped 
        /// by default.
        /// </param>
        /// <returns>
        /// NURBS Curve constructed by the specified control points <paramref name="points"/> 
        /// </returns> 
        public static NurbsCurve ByControlPoints(IEnumerable<Point> points)
        {
            // Uses the host's default degree overload; no degree is passed from here.
            return Wrap(HostFactory.Factory.NurbsCurveByControlPoints(Point.Unwrap(points)));
        }

        /// <summary> 
        /// Constructs a NURBS curve from a sequence of control points of degree 3.
        /// </summary> 
        /// <param name="points"> 
        /// A list of Points. Minimum number of Points should be greater than the degree of curve. If the number of 
        /// control points is less than the degree of the curve, then we reduce the degree of the curve to one less than the 
        /// number of control points and construct the curve with the reduced degree. The resulting curve will be clamped 
        /// by default.
        /// </param> 
        /// <param name="degree"> 
        /// The degree of the curve. 
        /// </param> 
        /// <returns>
        /// NURBS Curve constructed by the specified control points ,<paramref name="points"/> and degree(<paramref name="degree"/>) 
        /// </returns> 
        public static NurbsCurve ByControlPoints(IEnumerable<Point> points, int degree = 3)
        {
            // The degree is passed to the host as given. Any lowering of it for too few points is
            // left to the host.
            return Wrap(HostFactory.Factory.NurbsCurveByControlPoints(Point.Unwrap(points), degree));
        }

        /// <summary> 
        /// Constructs a NURBS curve from a sequence of control points of a specified degree. 
        /// </summary>
        /// <param name="points"> 
        /// A list of Points. Minimum number of Points should be greater than the degree of curve. If the number of 
        /// control points is less than the degree of the curve, then we reduce the degree of the curve to one less than the 
        /// number of control points and construct the curve with the reduced degree. The resulting curve will be clamped 
        /// by default.
        /// </param>
        /// <param name="degree"> 
        /// The degree of the curve. 
        /// </param> 
        /// <param name="closeCurve">
        /// Boolean specifying if the resulting curve should be closed. 
        /// </param>
        /// <returns>
        /// NURBS Curve constructed by the specified control points <paramref name="points"/> and degree.
        /// </returns> 
        public static NurbsCurve ByControlPoints(IEnumerable<Point> points, int degree = 3, bool closeCurve = false)
        {
            // Passes degree and closeCurve straight to the host.
            return Wrap(HostFactory.Factory.NurbsCurveByControlPoints(Point.Unwrap(points), degree, closeCurve));
        }

        /// <summary>
        /// Create a NURBS Curve by specifying the control points, the weights and the knots explicitly.
        /// </summary>
        /// <param name="points">
        /// Minimum size must be degree + 1.
        /// </param>
        /// <param name="weights">
        /// Minimum size must be degree + 1. If the curve is not rational, this should be null.
        /// </param>
        /// <param name="knots">
        /// Minimum size must be degree + 1.
        /// </param>
        /// <param name="degree">
        /// Must be positive number less than 25.
        /// </param>
        /// <returns>
        /// NURBS curve constructed with the specified control points <paramref name="points"/> 
        /// weights <paramref name="weights"/> knots <paramref name="knots"/> and with 
        /// degree <paramref name="degree"/>
        /// </returns>
        public static NurbsCurve ByControlPointsWeightsKnots(IEnumerable<Point> points, 
            double[] weights, double[] knots, int degree = 3)
        {
            // Neither the array sizes nor the degree are checked here; the host receives weights
            // and knots exactly as passed.
            return Wrap(HostFactory.Factory.NurbsCurveByControlPointsWeightsKnots(Point.Unwrap(points), 
                weights, knots, degree));
        }

        /// <summary>
        /// Create a clamped NURBS interpolation curve (of degree 3) that passes through the sequence of points given.
        /// </summary>
        /// <param name="points"> 
        /// A sequence of Points through which the curve must pass.
        /// </param> 
        /// <returns> 
        /// A NURBS Curve passing through the given sequence of points. 
        /// </returns> 
        public static NurbsCurve ByPoints(IEnumerable<Point> points)
        {
            // Interpolation through the points, unlike ByControlPoints, where the curve is shaped
            // by the points without necessarily passing through them.
            return Wrap(HostFactory.Factory.NurbsCurveByPoints(Point.Unwrap(points)));
        }

        /// <summary>
        /// Create a NURBS interpolation curve (of degree 3) that passes through the sequence of points given.
        /// </summary>
        /// <param name="points"> 
        /// A sequence of Points through which the curve must pass.
        /// </param> 
        /// <param name="closeCurve"> 
        /// A boolean specifying if the given sequence of points should be connected to form a closed curve. 
        /// </param> 
        /// <returns>
        /// A NURBS Curve passing through the given sequence of points.
        /// </returns> 
        public static NurbsCurve ByPoints(IEnumerable<Point> points, bool closeCurve = false)
        {
            // closeCurve is passed on so the host can join the last point back to the first.
            return Wrap(HostFactory.Factory.NurbsCurveByPoints(Point.Unwrap(points),closeCurve));
        }

        /// <summary>
        /// Create a clamped NURBS interpolation curve of degree 'degree' that passes through the sequence of points given.
        /// </summary>
        /// <param name="points">
        ///  A sequence of Points through which the curve must pass.
        /// </param>
        /// <param name="degree"> 
        /// Degree of the NURBS curve. 
        /// </param>
        /// <returns> 
        /// A NURBS Curve passing through the given sequence of points. 
        /// </returns> 
        public static NurbsCurve ByPoints(IEnumerable<Point> points, int degree = 3)
        {
            // The degree is passed to the host as given.
            return Wrap(HostFactory.Factory.NurbsCurveByPoints(Point.Unwrap(points), degree));
        }

        /// <summary> 
        /// Constructs a clamped NURBS interpolation curve of degree 3 that passes through the sequence of points given
        /// and also satisfies start tangent and end tangent specified. This curve is a Catmull-Rom spline.
        /// </summary> 
        /// <param name="points"> 
        /// A sequence of Points through which the curve must pass. 
        /// </param> 
        /// <param name="startTangent"> 
        /// A vector specifying the start tangent of the curve. 
        /// </param> 
        /// <param name="endTangent"> 
        /// A vector specifying the end tangent of the curve. 
        /// </param> 
        /// <returns> 
        /// A NURBS Curve passing through the given sequence of points with the specified start and end tangents. 
        /// </returns> 
        public static NurbsCurve ByPointsTangents(IEnumerable<Point> points, Vector startTangent, Vector endTangent)
        {
            // Both tangent vectors are unwrapped before the call, so a null tangent fails here.
            return Wrap(HostFactory.Factory.NurbsCurveByPointsTangents
                (Point.Unwrap(points), 
                Vector.Unwrap(startTangent), 
                Vector.Unwrap(endTangent)));
        }

        #endregion

        #region wrap / unwrap

        /// <summary>
        /// A null host maps to null and not to an empty curve.
        /// </summary>
        internal static NurbsCurve Wrap(INurbsCurveEntity host)
        {
            return host == null ? null : new NurbsCurve(host);
        }

        internal static NurbsCurve[] Wrap(INurbsCurveEntity[] hosts)
        {
            // Element-wise wrap; null elements stay null.
            return Array.ConvertAll(hosts, Wrap);
        }

        internal static NurbsCurve[][] Wrap(INurbsCurveEntity[][] hosts)
        {
            // Wraps each inner array through the one-dimensional overload.
            return Array.ConvertAll(hosts, Wrap);
        }

        internal static INurbsCurveEntity Unwrap(NurbsCurve o)
        {
            // A null o throws a NullReferenceException.
            return o.NurbsCurveEntity;
        }

        internal static INurbsCurveEntity[] Unwrap(IEnumerable<NurbsCurve> o)
        {
            // The sequence is materialised with ToArray before the elements are converted.
            return Array.ConvertAll(o.ToArray(), Unwrap);
        }

        internal static INurbsCurveEntity[] Unwrap(NurbsCurve[] o)
        {
            // Each element is unwrapped through the single-item overload.
            return Array.ConvertAll(o, Unwrap);
        }

        internal static INurbsCurveEntity[][] Unwrap(NurbsCurve[][] o)
        {
            // Unwraps each inner array through the one-dimensional overload.
            return Array.ConvertAll(o, Unwrap);
        }
        #endregion

        #region internal methods

        public override string ToString()
        {
            // Uses the shared builder from DesignScriptEntity so that the text matches AppendTo.
            var builder = DesignScriptEntity.GetBuilder();
            AppendTo(builder);
            return builder.ToString();
        }

        internal override void AppendTo(StringBuilder builder)
        {
            // Only the degree is shown. A degree 3 curve prints as "NurbsCurve(Degree = 3)".
            builder.Add("NurbsCurve(Degree = ", this.Degree).Append(")");
        }

        #endregion
    }
}
