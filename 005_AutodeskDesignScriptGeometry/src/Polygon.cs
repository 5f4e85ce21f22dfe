using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using Autodesk.DesignScript.Geometry;
using Autodesk.DesignScript.Interfaces;
using Autodesk.DesignScript.Runtime;
using static Autodesk.DesignScript.Runtime.Scaling;

namespace Autodesk.DesignScript.Geometry
{
    /// <summary>
    /// Thin wrapper over an IPolygonEntity. Lengths read from the host are in internal units and
    /// are multiplied by the document scale factor before this class returns them.
    /// </summary>
    [ProtoGeometryGenerator.GenerateFromInterface(type: typeof(IPolygonEntity), factoryType: typeof(IGeometryFactory))]
    public class Polygon : PolyCurve
    {
        /// <summary>
        /// A array of Points that make up the corners of this polygon.
        /// </summary>
        public virtual Point[] Corners()
        {
            return Point.Wrap(PolygonEntity.Corners());
        }
        /// <summary>
        /// Returns the center of the polygon.
        /// </summary>
        public virtual Point Center()
        {
            return Point.Wrap(PolygonEntity.Center());
        }
        #region host
        internal Polygon(IPolygonEntity host) : base(host)
        {
        }
        /// <summary>
        /// This is null when the host is not an IPolygonEntity. Every member below that reads it
        /// would then throw NullReferenceException.
        /// </summary>
        internal IPolygonEntity PolygonEntity => this.HostImpl as IPolygonEntity;

        /// <summary>
        /// A array of Points that make up the corners of this polygon.
        /// </summary>
        [IsObsolete("polygon_points_deprecated", typeof(Properties.Resources))]
        [IsVisibleInDynamoLibrary(false)]
        [Obsolete("This property is deprecated and will be removed in a future version of Dynamo. Use PolyCurve.Points instead.")]
        public Point[] Points
        {
            get
            {
                return Point.Wrap(PolygonEntity.Points);
            }
        }

        /// <summary>
        /// Returns the maximum distance from point to plane
        /// </summary>
        [Scaling(ScalingDimensionEnum.Length)]
        public double PlaneDeviation
        {
            get 
            { 
                // Plane deviation is a length, so it scales linearly. For example, a host value of
                // 0.2 with scaleFactor 10 returns 2.
                return PolygonEntity.PlaneDeviation * DesignScriptEntity.scaleFactor;
            }
        }

        internal static void InitType()
        {
            // Maps IPolygonEntity hosts to Polygon, so generic wrapping builds this type for them.
            RegisterHostType(typeof(IPolygonEntity), (IGeometryEntity host) => new Polygon(host as IPolygonEntity));
        }
        /// <summary>
        /// Returns all self intersections points
        /// </summary>
        public Point[] SelfIntersections()
        {
            return Point.Wrap(PolygonEntity.SelfIntersections());
        }

        /// <summary>
        /// Performs a containment test for a point in a polygon
        /// </summary>
        public bool ContainmentTest(Point point)
        {
            return PolygonEntity.ContainmentTest(Point.Unwrap(point));
        }

        /// <summary>
        /// Constructs freeform Polygon by Points.
        /// </summary>
        /// <param name="points">A list of Points.</param>
        /// <returns name="polygon">Polygon.</returns>
        public static Polygon ByPoints(IEnumerable<Point> points)
        {
            return Polygon.Wrap(HostFactory.Factory.PolygonByPoints(Point.Unwrap(points)));
        }

        /// <summary>
        /// Constructs a RegularPolygon by CircleRadius.
        /// </summary>
        /// <param name="circle">Circle/Radius of Polygon.</param>
        /// <param name="numberSides">Number of sides.</param>
        /// <returns name="polygon">Regular Polygon.</returns>
        public static Polygon RegularPolygon(Circle circle, int numberSides = 5)
        {
            // numberSides is a count and is passed through unscaled.
            return Polygon.Wrap(HostFactory.Factory.PolygonRegularPolygon(Circle.Unwrap(circle), numberSides));
        }

     

        #region internal

        internal static Polygon Wrap(IPolygonEntity host)
        {
            // The as cast returns null instead of throwing when the object built for the host is
            // not a Polygon. A Rectangle passes the cast because it derives from Polygon.
            return Geometry.Wrap(host) as Polygon;
        }
        internal static Polygon[] Wrap(IPolygonEntity[] hosts)
        {
            return hosts.Select(Polygon.Wrap).ToArray();
        }
        internal static Polygon[][] Wrap(IPolygonEntity[][] hosts)
        {
            // Each row binds to the single-array overload, so rows are wrapped element by element.
            return hosts.Select(Polygon.Wrap).ToArray();
        }
        internal static IPolygonEntity Unwrap(Polygon o)
        {
            // o must not be null because it is dereferenced directly.
            return o.PolygonEntity;
        }
        internal static IPolygonEntity[] Unwrap(IEnumerable<Polygon> o)
        {
            // Select runs eagerly through ToArray, so a lazy sequence is enumerated once here. A
            // null sequence throws ArgumentNullException.
            return o.Select(Polygon.Unwrap).ToArray();
        }
        internal static IPolygonEntity[] Unwrap(Polygon[] o)
        {
            return o.Select(Polygon.Unwrap).ToArray();
        }
        internal static IPolygonEntity[][] Unwrap(Polygon[][] o)
        {
            return o.Select(Polygon.Unwrap).ToArray();
        }
        #endregion
        public override string ToString()
        {
            return "Polygon";
        }

        internal override void AppendTo(StringBuilder builder)
        {
            builder.Append("Polygon");
        }
        #endregion
    }
}
