using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using Autodesk.DesignScript.Interfaces;

namespace Autodesk.DesignScript.Geometry
{
    /// <summary>
    /// Represents a Non-Uniform Rational B-spline surface.
    /// This entity represents a 4-sided B-Rep entity. 
    /// It is unbounded, in that it can be produced as a result of an extrusion or sweep operation, or by chamfer or spin operations.
    /// </summary>
    [ProtoGeometryGenerator.GenerateFromInterface(typeof(INurbsSurfaceEntity), typeof(IGeometryFactory))]
    public class NurbsSurface : Surface
    {
        internal NurbsSurface(INurbsSurfaceEntity host) : base(host) { }

        internal INurbsSurfaceEntity NurbsSurfaceEntity
        {
            // The 'as' cast gives null when the host is some other entity type. Every property
            // below would then throw NullReferenceException, so only an INurbsSurfaceEntity host
            // may be passed to the constructor.
            get { return HostImpl as INurbsSurfaceEntity; }
        }

        /// <summary>
        /// A read only Int property that returns the degree in u direction of the Nurbs surface.
        /// </summary>
        public int DegreeU
        {
            get { return NurbsSurfaceEntity.DegreeU; }
        }
        /// <summary>
        /// A read only Int property that returns the degree in v direction of the Nurbs surface.
        /// </summary>
        public int DegreeV
        {
            get { return NurbsSurfaceEntity.DegreeV; }
        }
        /// <summary>
        /// A read only property that returns the number of points used in u direction to define the Nurbs surface.
        /// </summary>
        public int NumControlPointsU
        {
            get { return NurbsSurfaceEntity.NumControlPointsU; }
        }
        /// <summary>
        /// A read only property that returns the number of points used in v direction to define the Nurbs surface.
        /// </summary>
        public int NumControlPointsV
        {
            get { return NurbsSurfaceEntity.NumControlPointsV; }
        }
        /// <summary>
        /// Returns true if this NurbsSurface is periodic in U.
        /// </summary>
        public bool IsPeriodicInU
        {
            get { return NurbsSurfaceEntity.IsPeriodicInU; }
        }

        /// <summary>
        /// Returns true if this NurbsSurface is periodic in V.
        /// </summary>
        public bool IsPeriodicInV
        {
            get { return NurbsSurfaceEntity.IsPeriodicInV; }
        }

        /// <summary>
        /// Returns true if this NurbsSurface is defined in homogeneous space.
        /// </summary>
        public bool IsRational
        {
            get { return NurbsSurfaceEntity.IsRational; }
        }

        internal static void InitType()
        {
            // This registers the factory that turns a kernel INurbsSurfaceEntity into this wrapper
            // type. It must run before any generic wrapping of such entities, or they will not
            // come back as NurbsSurface.
            RegisterHostType(typeof(INurbsSurfaceEntity), (IGeometryEntity host) => new NurbsSurface(host as INurbsSurfaceEntity));
        }

        #region public methods

        /// <summary>
        /// Returns the control points of the Nurbs surface. These represent the inputs used to define a Nurbs surface.
        /// </summary>
        public Point[][] ControlPoints()
        {
            return Point.Wrap(NurbsSurfaceEntity.ControlPoints());
        }

        /// <summary>
        /// Returns the weights at the control points of the Nurbs surface. These define how much influence each control point has on the geometric shape of a nurbs surface.
        /// Returns null if surface is non-rational.
        /// </summary>
        public double[][] Weights()
        {
            // This is returned straight from the entity, so for a non-rational surface it can be
            // null, as the summary says.
            return NurbsSurfaceEntity.Weights();
        }

        /// <summary>
        /// Returns the Knot values of the Nurbs surface in the U direction.
        /// </summary>
        public double[] UKnots()
        {
            return NurbsSurfaceEntity.UKnots();
        }

        /// <summary>
        /// Returns the Knot values of the Nurbs surface in the v direction.
        /// </summary>
        public double[] VKnots()
        {
            return NurbsSurfaceEntity.VKnots();
        }

        #endregion

        #region public static constructors

        /// <summary>
        /// Creates NURBS surface by fitting points. The points input into this function are fitted with a B-spline. 
        /// Uses the surface fitting algorithm from Piegl NURBS Book, ISBN 3-540-61545-8.
        /// The given points are represented as [row_index][col_index] with row_index into U direction and col_index into V direction.
        /// </summary>
        /// <param name="points"> 2-Dimensional array of points to fit. should be at least of size = (uDegree + 1) x (vDegree + 1).</param>
        /// <param name="uDegree">degree of the fitting curve in U direction (default = 3)</param>
        /// <param name="vDegree">degree of the fitting curve in V direction</param>
        /// <returns name="fittedNurbsSurface">fitted NURBS surface from the given points.</returns>
        /// <search>nurbssurface, surface, fitting, fit points, localspline</search>
        public static NurbsSurface ByPoints(Point[][] points, int uDegree = 3, int vDegree = 3)
        {
            // The doc asks for at least (uDegree + 1) x (vDegree + 1) points, which is 4 x 4 for
            // the defaults. This wrapper does not check that, and a null result from the factory
            // comes back as null.
            return Wrap(
                HostFactory.Factory.NurbsSurfaceByPoints(
                    Point.Unwrap(points), uDegree, vDegree));
        }

        /// <summary>
        /// Creates NURBS surface by fitting points and partially prescribing tangents. 
        /// The points input into this function are fitted with a B-spline of the given degree.
        /// The tangents are prescribed in u and v directions at the four boundary conditions.
        /// Function adds additional points if needed to produce full-continuity at the surface corners.
        /// Uses the surface fitting algorithm from Piegl NURBS Book, ISBN 3-540-61545-8.
        /// The points are given in [row_index][col_index] with row_index into U direction and col_index into V direction.
        /// </summary>
        /// <param name="points"> 2-Dimensional array of points to fit. Size = (N x M).</param>
        /// <param name="startUTangents">tangents prescribed at the starting boundary condition along U direction.</param>
        /// <param name="endUTangents">tangents prescribed at the end boundary condition along U direction.</param>
        /// <param name="startVTangents">tangents prescribed at the starting boundary condition along V direction.</param>
        /// <param name="endVTangents">tangents prescribed at the end boundary condition along V direction.</param>
        /// <returns name="fittedNurbsSurface">NURBS surface fitted to the given points and partial tangent constraints.</returns>
        /// <search>nurbssurface, surface, fitting, fit points, localspline</search>
        public static NurbsSurface ByPointsTangents(Point[][] points, IEnumerable<Vector> startUTangents, IEnumerable<Vector> endUTangents, IEnumerable<Vector> startVTangents, IEnumerable<Vector> endVTangents)
        {
            // The tangent sequences are unwrapped in the order start U, end U, start V, end V. The
            // factory receives them positionally, so that order must not change.
            return Wrap(
                    HostFactory.Factory.NurbsSurfaceByPointsTangents(
                        Point.Unwrap(points), Vector.Unwrap(startUTangents), Vector.Unwrap(endUTangents), Vector.Unwrap(startVTangents), Vector.Unwrap(endVTangents)));
        }

        /// <summary>
        /// Creates NURBS surface by fitting points, fully prescribing Knots and partially prescribing tangents. 
        /// The points input are interpolated in the surface and the corner tangents are prescribed as well.
        /// </summary>
        /// <param name="points"> 2-Dimensional array of points to fit. Size = (N x M).</param>
        /// <param name="startUTangents">tangents prescribed at the starting boundary condition along U direction.</param>
        /// <param name="endUTangents">tangents prescribed at the end boundary condition along U direction.</param>
        /// <param name="startVTangents">tangents prescribed at the starting boundary condition along V direction.</param>
        /// <param name="endVTangents">tangents prescribed at the end boundary condition along V direction.</param>
        /// <param name="uKnots">The knot values along U direction of the NURBS surface.</param>
        /// <param name="vKnots">The knot values along V direction of the NURBS surface.</param>
        /// <param name="cornerTwistDerivatives">Twists at the four corner points of the surface used to constrain in Hermite coons patch along U and V directions.</param>
        /// <returns name="fittedNurbsSurface">NURBS surface fitted to the given points, knots, and partial tangent constraints.</returns>
        /// <search>nurbssurface, surface, fitting, fit points, localspline</search>
        public static NurbsSurface ByPointsTangentsKnotsDerivatives(Point[][] points, IEnumerable<Vector> startUTangents, IEnumerable<Vector> endUTangents, IEnumerable<Vector> startVTangents, IEnumerable<Vector> endVTangents, double[] uKnots, double[] vKnots, IEnumerable<Vector> cornerTwistDerivatives)
        {
            // The knots go to the factory as given. Points, tangents and twists are unwrapped to
            // kernel entities first.
            return Wrap(
                HostFactory.Factory.NurbsSurfaceByPointsTangentsKnotsDerivatives(
                    Point.Unwrap(points), Vector.Unwrap(startUTangents), Vector.Unwrap(endUTangents), Vector.Unwrap(startVTangents), Vector.Unwrap(endVTangents), uKnots, vKnots, Vector.Unwrap(cornerTwistDerivatives)));
        }

        /// <summary>
        /// Create a NURBS surface directly from control points with degrees. 
        /// Defines a clamped uniform surface in cases where number of control points is greater than degree of the NURBS surface. Otherwise defines a bezier surface.
        /// </summary>
        /// <param name="controlVertices">2-Dimensional array of points as control points for the NURBS surface.</param>
        /// <param name="uDegree">Degree of the NURBS surface in u direction.</param>
        /// <param name="vDegree">Degree of the NURBS surface in v direction.</param>
        /// <returns name="nurbsSurface">NURBS surface with the given control points and degrees.</returns>
        /// <search>nurbssurface, surface, fitting, create, controlpoints</search>
        public static NurbsSurface ByControlPoints(Point[][] controlVertices, int uDegree = 3, int vDegree = 3)
        {
            // The degrees are passed unchanged. Whether the surface is clamped uniform or Bezier
            // depends on the control point count relative to these degrees.
            return Wrap(
                HostFactory.Factory.NurbsSurfaceByControlPoints(
                    Point.Unwrap(controlVertices), uDegree, vDegree));
        }

        /// <summary>
        /// Create a NURBS surface directly from control points, weights and knots.
        /// </summary>
        /// <param name="controlVertices">2-Dimensional array of points as control points for the NURBS surface.</param>
        /// <param name="weights">2-Dimensional array of doubles for the weights of the control vertices.</param>
        /// <param name="knotsU">Knots for the nurbs surface in u direction. Size = (N + u_degree + 1) where N is the number of control points per row.</param>
        /// <param name="knotsV">Knots for the nurbs surface in v direction. Size = (N + v_degree + 1) where N is the number of control points in a column.</param>
        /// <param name="uDegree">Degree of the NURBS surface in u direction.</param>
        /// <param name="vDegree">Degree of the NURBS surface in v direction.</param>
        /// <returns name="nurbsSurface">
        /// NURBS surface with the control points with weights and knots and degrees.
        /// </returns>
        /// <search>nurbssurface, create, iges, controlpoints, knots, weights</search>
        public static NurbsSurface ByControlPointsWeightsKnots(Point[][] controlVertices, double[][] weights, double[] knotsU, double[] knotsV, int uDegree = 3, int vDegree = 3)
        {
            // The knot arrays are passed through without checks. For 4 control points per row at
            // degree 3, knotsU needs 4 + 3 + 1 = 8 values.
            return Wrap(
                HostFactory.Factory.NurbsSurfaceByControlPointsWeightsKnots(
                    Point.Unwrap(controlVertices), weights, knotsU, knotsV, uDegree, vDegree));
        }
        #endregion

        #region INTERNAL METHODS

        /// <summary>
        /// A null entity maps to null rather than to a wrapper around nothing, so a kernel call
        /// that yields no surface reaches the caller as null.
        /// </summary>
        internal static NurbsSurface Wrap(INurbsSurfaceEntity host)
        {
            return host == null ? null : new NurbsSurface(host);
        }

        internal static NurbsSurface[] Wrap(INurbsSurfaceEntity[] hosts)
        {
            // A null array throws from Select, while a null element becomes a null entry. The
            // output has the same length and order as the input.
            return hosts.Select(Wrap).ToArray();
        }

        internal static NurbsSurface[][] Wrap(INurbsSurfaceEntity[][] hosts)
        {
            // Select picks the one-dimensional overload for each row. The jagged shape is kept,
            // and each row is wrapped independently.
            return hosts.Select(Wrap).ToArray();
        }

        internal static INurbsSurfaceEntity Unwrap(NurbsSurface o)
        {
            // A null argument throws NullReferenceException here. Callers must not pass missing
            // surfaces through.
            return o.NurbsSurfaceEntity;
        }

        internal static INurbsSurfaceEntity[] Unwrap(IEnumerable<NurbsSurface> o)
        {
            // Entities come out in the order the sequence yields them, and the sequence is
            // enumerated exactly once.
            return o.Select(Unwrap).ToArray();
        }

        internal static INurbsSurfaceEntity[] Unwrap(NurbsSurface[] o)
        {
            // An array argument binds to this overload rather than the IEnumerable one. Both give
            // the same result.
            return o.Select(Unwrap).ToArray();
        }

        internal static INurbsSurfaceEntity[][] Unwrap(NurbsSurface[][] o)
        {
            // The jagged shape is kept, and each row is unwrapped by the array overload.
            return o.Select(Unwrap).ToArray();
        }

        #endregion
        #region object private overrides

        /// <summary>
        /// Returns a string representation of this Nurbs Surface.
        /// </summary>
        /// <returns>Returns a string representation of this Nurbs Surface.</returns>
        public override string ToString()
        {
            StringBuilder builder = GetBuilder();
            // Subclasses override AppendTo, so ToString always prints the most derived
            // description.
            AppendTo(builder);
            return builder.ToString();
        }

        internal override void AppendTo(StringBuilder builder)
        {
            // The output has the form "NurbsSurface(DegreeU = 3, DegreeV = 3)". nameof keeps the
            // labels in step if the properties are renamed.
            builder.Add("NurbsSurface(" + nameof(DegreeU) + " = ", DegreeU)
                .Add(", " + nameof(DegreeV) + " = ", DegreeV).Append(")");
        }
        #endregion
    }
}
