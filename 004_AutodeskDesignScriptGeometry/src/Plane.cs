using System.Collections.Generic;
using System.Linq;
using System.Text;
using Autodesk.DesignScript.Interfaces;
using Autodesk.DesignScript.Runtime;

namespace Autodesk.DesignScript.Geometry
{
    /// <summary>
    /// An object describing a plane in 3D space.
    /// </summary>
    [ProtoGeometryGenerator.GenerateFromInterface(typeof(IPlaneEntity), typeof(IGeometryFactory))]
    public class Plane : Geometry
    {
        internal Plane(IPlaneEntity host) : base(host) { }

        internal IPlaneEntity PlaneEntity
        {
            // The 'as' cast gives null for a non-plane host, and the getters below would then
            // throw.
            get { return HostImpl as IPlaneEntity; }
        }

        /// <summary>
        /// The origin of this Plane object.
        /// </summary>
        public Point Origin
        {
            get { return Point.Wrap(PlaneEntity.Origin); }
        }

        /// <summary>
        /// The Normal vector of this Plane object.
        /// </summary>
        [Scaling(Scaling.ScalingDimensionEnum.Point)]
        public Vector Normal
        {
            // The kernel stores vectors at scaleFactor times user size, so dividing restores user
            // units. With scaleFactor 10, a kernel length of 10 reads back as 1.
            get { return Vector.Wrap(PlaneEntity.Normal.Scale(1.0 / (DesignScriptEntity.scaleFactor))); }
        }

        /// <summary>
        /// The X axis of this Plane object.
        /// </summary>
        [Scaling(Scaling.ScalingDimensionEnum.Point)]
        public Vector XAxis
        {
            // This undoes the kernel scale in the same way as Normal, so the axes are reported in
            // user units.
            get { return Vector.Wrap(PlaneEntity.XAxis.Scale(1.0 / (DesignScriptEntity.scaleFactor))); }
        }

        /// <summary>
        /// The Y axis of this Plane object.
        /// </summary>
        [Scaling(Scaling.ScalingDimensionEnum.Point)]
        public Vector YAxis
        {
            // This uses the same 1 / scaleFactor rescale as XAxis, keeping the three reported
            // vectors consistent.
            get { return Vector.Wrap(PlaneEntity.YAxis.Scale(1.0 / (DesignScriptEntity.scaleFactor))); }
        }

        internal static void InitType()
        {
            // This registers the factory so that kernel IPlaneEntity results are wrapped as Plane.
            RegisterHostType(typeof(IPlaneEntity), (IGeometryEntity host) => new Plane(host as IPlaneEntity));
        }

        #region public methods

        /// <summary>
        /// Returns the CoordinateSystem of this Plane.
        /// </summary>
        public CoordinateSystem ToCoordinateSystem()
        {
            return CoordinateSystem.Wrap(PlaneEntity.ToCoordinateSystem());
        }

        /// <summary>
        /// Offsets this plane
        /// </summary>
        /// <param name="dist">The distance to offset the plane by.</param>
        public Plane Offset([Scaling(Scaling.ScalingDimensionEnum.Length)] double dist = 1.0)
        {
            // The extent check sees the distance in user units, before it is divided down for the
            // kernel.
            DesignScriptEntity.CheckArgsForAsmExtents(dist);
            // The distance is converted to kernel units. With scaleFactor 10, an offset of 5
            // becomes 0.5 in the kernel.
            return Wrap(PlaneEntity.Offset(dist / (DesignScriptEntity.scaleFactor)));
        }

        #endregion

        #region public static constructors

        /// <summary>
        /// Create a plane through the given origin and with the given normal direction.
        /// </summary>
        /// <param name="origin">The origin point of the plane. Default value: **Point.ByCoordinates(0, 0, 0)**</param>
        /// <param name="normal">The normal vector to the plane.  Default value : **Vector.ByCoordinates(0, 0, 1)**</param>
        /// <search>plane, byoriginnormal</search>
        public static Plane ByOriginNormal([DefaultArgument("Autodesk.DesignScript.Geometry.Point.ByCoordinates(0, 0, 0)")] Point origin, [DefaultArgument("Autodesk.DesignScript.Geometry.Vector.ByCoordinates(0, 0, 1)")] Vector normal)
        {
            return Wrap(HostFactory.Factory.PlaneByOriginNormal(Point.Unwrap(origin), Vector.Unwrap(normal)));
        }

        /// <summary>
        /// Create a plane through the given origin, with the given normal and XAxis directions.
        /// </summary>
        /// <param name="origin">The origin point of the plane. Default value: **Point.ByCoordinates(0, 0, 0)**</param>
        /// <param name="normal">The normal vector to the plane.  Default value : **Vector.ByCoordinates(0, 0, 1)**</param>
        /// <param name="xAxis">The XAxis of the plane. Default value: **Vector.ByCoordinates(1, 0, 0)**</param>
        /// <search>plane, byoriginnormalxaxis</search>
        public static Plane ByOriginNormalXAxis([DefaultArgument("Autodesk.DesignScript.Geometry.Point.ByCoordinates(0, 0, 0)")] Point origin, [DefaultArgument("Autodesk.DesignScript.Geometry.Vector.ByCoordinates(0, 0, 1)")] Vector normal, [DefaultArgument("Autodesk.DesignScript.Geometry.Vector.ByCoordinates(1, 0, 0)")] Vector xAxis)
        {
            return Wrap(HostFactory.Factory.PlaneByOriginNormalXAxis(Point.Unwrap(origin), Vector.Unwrap(normal), Vector.Unwrap(xAxis)));
        }

        /// <summary>
        /// Create a plane through the given origin with given X and Y axes.
        /// </summary>
        /// <param name="origin">The origin point of the plane. Default value: **Point.ByCoordinates(0, 0, 0)**</param>
        /// <param name="xAxis">The XAxis of the plane. Default value: **Vector.ByCoordinates(1, 0, 0)**</param>
        /// <param name="yAxis">The YAxis of the plane. Default value: **Vector.ByCoordinates(0, 1, 0)**</param>
        /// <search>plane, byoriginnormalxaxis</search>
        public static Plane ByOriginXAxisYAxis([DefaultArgument("Autodesk.DesignScript.Geometry.Point.ByCoordinates(0, 0, 0)")] Point origin, [DefaultArgument("Autodesk.DesignScript.Geometry.Vector.ByCoordinates(1, 0, 0)")] Vector xAxis, [DefaultArgument("Autodesk.DesignScript.Geometry.Vector.ByCoordinates(0, 1, 0)")] Vector yAxis)
        {
            return Wrap(HostFactory.Factory.PlaneByOriginXAxisYAxis(Point.Unwrap(origin), Vector.Unwrap(xAxis), Vector.Unwrap(yAxis)));
        }

        /// <summary>
        /// Create a plane that is the least squares best fit of the given points.
        /// </summary>
        /// <param name="points">The input points of the plane.</param>
        /// <search>plane, bybestfitthroughpoints</search>
        public static Plane ByBestFitThroughPoints(IEnumerable<Point> points)
        {
            return Wrap(HostFactory.Factory.PlaneByBestFitThroughPoints(Point.Unwrap(points)));
        }

        /// <summary>
        /// Create a plane through the given line and point.
        /// </summary>
        /// <param name="line">The input Line of the plane.</param>
        /// <param name="point">The input point of the plane.</param>
        /// <search>plane, bylineandpoint</search>
        public static Plane ByLineAndPoint(Line line, Point point)
        {
            return Wrap(HostFactory.Factory.PlaneByLineAndPoint(Line.Unwrap(line), Point.Unwrap(point)));
        }

        /// <summary>
        /// Create a plane through three points.
        /// </summary>
        /// <param name="origin">The origin point of the plane.</param>
        /// <param name="planePoint">The plane point of the plane.</param>
        /// <param name="xAxisPoint">The plane point of the plane.</param>
        /// <search>plane, bythreepoints</search>
        public static Plane ByThreePoints(Point origin, Point planePoint, Point xAxisPoint)
        {
            // The arguments are forwarded positionally as origin, planePoint, then xAxisPoint, so
            // their order matters.
            return Wrap(HostFactory.Factory.PlaneByThreePoints(Point.Unwrap(origin), Point.Unwrap(planePoint), Point.Unwrap(xAxisPoint)));
        }

        /// <summary>
        /// A plane perpendicular to the global canonical Z axis. 
        /// The XY Plane is two-dimensional, meaning that the XAxis and YAxis are aligned with the canonical X and Y axes.
        /// </summary>
        /// <search>plane, xy</search>
        public static Plane XY()
        {
            return Wrap(HostFactory.Factory.PlaneXY());
        }

        /// <summary>
        /// A plane perpendicular to the global canonical Y axis.
        /// </summary>
        /// <search>plane, xz</search>
        public static Plane XZ()
        {
            return Wrap(HostFactory.Factory.PlaneXZ());
        }

        /// <summary>
        /// A plane perpendicular to the global canonical X Axis.
        /// </summary>
        /// <search>plane, yz</search>
        public static Plane YZ()
        {
            return Wrap(HostFactory.Factory.PlaneYZ());
        }
        #endregion

        #region INTERNAL METHODS

        internal static Plane Wrap(IPlaneEntity host)
        {
            // A null entity from the factory becomes null, so the constructors below can return
            // null.
            return host == null ? null : new Plane(host);
        }

        internal static Plane[] Wrap(IPlaneEntity[] hosts)
        {
            // A null array throws, null elements stay null, and order is kept.
            return hosts.Select(Wrap).ToArray();
        }

        internal static Plane[][] Wrap(IPlaneEntity[][] hosts)
        {
            // Rows are wrapped independently through the one-dimensional overload.
            return hosts.Select(Wrap).ToArray();
        }

        internal static IPlaneEntity Unwrap(Plane o)
        {
            // A null Plane throws NullReferenceException here.
            return o.PlaneEntity;
        }

        internal static IPlaneEntity[] Unwrap(IEnumerable<Plane> o)
        {
            // The sequence is enumerated once, in order.
            return o.Select(Unwrap).ToArray();
        }

        internal static IPlaneEntity[] Unwrap(Plane[] o)
        {
            return o.Select(Unwrap).ToArray();
        }

        internal static IPlaneEntity[][] Unwrap(Plane[][] o)
        {
            // The jagged shape is kept row by row.
            return o.Select(Unwrap).ToArray();
        }

        #endregion
        #region object private overrides

        /// <summary>
        /// Returns a string representation of this Plane.
        /// </summary>
        /// <returns>Returns a string representation of this Plane.</returns>
        public override string ToString()
        {
            StringBuilder builder = GetBuilder();
            AppendTo(builder);
            return builder.ToString();
        }

        internal override void AppendTo(StringBuilder builder)
        {
            // Each getter creates new wrapped Point or Vector objects, and the vectors are shown
            // rescaled to user units.
            builder.Add("Plane(" + nameof(Origin) + " = ", Origin)
                .Add(", " + nameof(Normal) + " = ", Normal)
                .Add(", " + nameof(XAxis) + " = ", XAxis)
                .Add(", " + nameof(YAxis) + " = ", YAxis).Append(")");
        }
        #endregion
    }
}
