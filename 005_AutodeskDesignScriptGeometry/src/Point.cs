using System;
using System.Linq;
using System.Collections.Generic;
using System.Collections;
using System.Text;
using DynamoServices;

using Autodesk.DesignScript.Runtime;
using Autodesk.DesignScript.Interfaces;

using ProtoGeometryGenerator;


namespace Autodesk.DesignScript.Geometry
{
    /// <summary>
    /// Point is a thin wrapper over a host IPointEntity. The host stores coordinates divided by
    /// scaleFactor, and this class converts them to and from user length units.
    /// </summary>
    [GenerateFromInterface(typeof(IPointEntity), typeof(IGeometryFactory))]
    public class Point : Geometry
    { 
        #region internal members

        /// <summary>
        /// Host safe reference to the geometry class, which
        /// wraps underlying ASM behavior.  Check the ASM behavior
        /// for more information on certain methods.
        /// </summary>
        internal IPointEntity PointEntity
        {
            get
            {
                // The 'as' cast gives null rather than throwing when HostImpl is not a point
                // entity, so a mismatch only shows up on first use of the entity.
                return HostImpl as IPointEntity;
            }
        }

        /// <summary>
        /// Create a wrapper around a host instance.  For internal use only.
        /// </summary>
        /// <param name="host"></param>
        internal Point(IPointEntity host) : base(host)
        {
        }

        /// <summary>
        /// Type initialization.
        /// </summary>
        internal static void InitType()
        {
            // Registers the factory that generic host-wrapping code uses when it meets an
            // IPointEntity, so such hosts come back as Point instances.
            RegisterHostType(typeof(IPointEntity),
                host => new Point(host as IPointEntity));
        }
        #endregion

        #region public members
        /// <summary>
        /// Returns the X value of the Point.
        /// </summary>
        /// <returns name="x">
        /// The x coordinate
        /// </returns>
        [Scaling(Runtime.Scaling.ScalingDimensionEnum.Length)]
        public double X
        {
            get
            {
                // Multiplying by scaleFactor turns the stored host value back into user units.
                // With scaleFactor 10, a stored 2.5 reads back as 25.
                return PointEntity.X * scaleFactor;
            }
        }

        /// <summary>
        /// Returns the Y value of the Point.
        /// </summary>
        /// <returns name="y">
        /// The Y coordinate
        /// </returns>
        [Scaling(Runtime.Scaling.ScalingDimensionEnum.Length)]
        public double Y
        {
            get
            {
                return PointEntity.Y * scaleFactor;
            }
        }

        /// <summary>
        /// Returns the Z value of the Point.
        /// </summary>
        /// <returns name="z">
        /// The Z coordinate
        /// </returns>
        [Scaling(Runtime.Scaling.ScalingDimensionEnum.Length)]
        public double Z
        {
            get
            {
                return PointEntity.Z * scaleFactor;
            }
        }

        /// <summary>
        /// Vectorizes the point at the world origin.
        /// </summary>
        /// <returns name="vector"/>
        public Vector AsVector()
        {
            return Vector.Wrap(this.PointEntity.AsVector());
        }

        /// <summary>
        /// Adds a vector to a point, returning a new Point.
        /// </summary>
        /// <param name="vectorToAdd">Vector to add to point.</param>
        /// <returns name="point">
        /// Resulting new point.
        /// </returns>
        public Point Add(Vector vectorToAdd)
        {
            return Point.Wrap(this.PointEntity.Add(Vector.Unwrap(vectorToAdd)));
        }

        /// <summary>
        /// Subtracts a vector from a point, returning a new Point.
        /// </summary>
        /// <param name="vectorToSubtract">Vector to subtract from point.</param>
        /// <returns name="point">
        /// Resulting new point.
        /// </returns>
        public Point Subtract(Vector vectorToSubtract)
        {
            return Point.Wrap(this.PointEntity.Subtract(Vector.Unwrap(vectorToSubtract)));
        }

        /// <summary>
        /// Projects point in a certain direction
        /// onto a geometry object such as a Line, Surface or Plane.
        /// </summary>
        /// <search>
        /// point_project, projection
        /// </search>
        /// <param name="baseGeometry">Base geometry object onto which 
        /// to project the projection point.</param>
        /// <param name="projectionDirection">Direction in which to project
        /// point onto base geometry</param>
        /// <returns name="projectedPoints">
        /// Projected points.
        /// </returns>
        [IsVisibleInDynamoLibrary(false)]
        [System.Obsolete("This method is deprecated and will be removed in a future version of Dynamo. Use Geometry.ProjectPointsOnto(Point[] points, Vector projectionDirection) instead.")]
        [IsObsolete("point_project_deprecated", typeof(Properties.Resources))]
        public Geometry[] Project(Geometry baseGeometry, Vector projectionDirection)
        {
            return Geometry.Wrap(PointEntity.Project(Geometry.Unwrap(baseGeometry), Vector.Unwrap(projectionDirection)));
        }


        /// <summary>
        /// Constructs a Point on the XY Plane
        /// </summary>
        /// <param name="x">x coordinate</param>
        /// <param name="y">y coordinate</param>
        /// <returns name="point">
        /// Constructed point
        /// </returns>
        public static Point ByCoordinates([Scaling(Runtime.Scaling.ScalingDimensionEnum.Length)]double x = 0, [Scaling(Runtime.Scaling.ScalingDimensionEnum.Length)]double y = 0)
        {
            DesignScriptEntity.CheckArgsForAsmExtents(x, y);
            // The extents check runs on the user-unit values, before they are divided. The host
            // then receives each value over scaleFactor, so with scaleFactor 10 an x of 25 arrives
            // as 2.5.
            return Wrap(HostFactory.Factory.PointByCoordinates(x / scaleFactor, y / scaleFactor));
        }

        /// <summary>
        /// Create a point at the World Origin
        /// </summary>
        /// <returns name="point"></returns>
        public static Point Origin()
        {
            return Wrap(HostFactory.Factory.PointOrigin());
        }

        /// <summary>
        /// Constructs a Point in 3D space
        /// </summary>
        /// <param name="x">x coordinate</param>
        /// <param name="y">y coordinate</param>
        /// <param name="z">z coordinate</param>
        /// <returns name="point">
        /// Constructed point
        /// </returns>
        public static Point ByCoordinates([Scaling(Runtime.Scaling.ScalingDimensionEnum.Length)]double x = 0, [Scaling(Runtime.Scaling.ScalingDimensionEnum.Length)]double y = 0, [Scaling(Runtime.Scaling.ScalingDimensionEnum.Length)]double z = 0)
        {
            DesignScriptEntity.CheckArgsForAsmExtents(x, y, z);
            return Wrap(HostFactory.Factory.PointByCoordinates(x / scaleFactor, y / scaleFactor, z / scaleFactor));
        }

        /// <summary>
        /// Construct a Point
        /// </summary>
        /// <param name="coordinateSystem">Coordinate system</param>
        /// <param name="x">X coordinate</param>
        /// <param name="y">Y coordinate</param>
        /// <param name="z">Z coordinate</param>
        /// <returns name="point"></returns>
        public static Point ByCartesianCoordinates([DefaultArgument("Autodesk.DesignScript.Geometry.CoordinateSystem.ByOrigin(0, 0, 0)")]CoordinateSystem coordinateSystem, [Scaling(Runtime.Scaling.ScalingDimensionEnum.Length)]double x = 0, [Scaling(Runtime.Scaling.ScalingDimensionEnum.Length)]double y = 0, [Scaling(Runtime.Scaling.ScalingDimensionEnum.Length)]double z = 0)
        {
            DesignScriptEntity.CheckArgsForAsmExtents(x, y, z);
            return Wrap(HostFactory.Factory.PointByCartesianCoordinates(CoordinateSystem.Unwrap(coordinateSystem), x / scaleFactor, y / scaleFactor, z / scaleFactor));
        }

        /// <summary>
        /// Construct a Point
        /// </summary>
        /// <param name="coordinateSystem">Coordinate system</param>
        /// <param name="angle">Angle from X Axis (Default : 0 degrees)</param>
        /// <param name="elevation">Distance above the X-Y plane (Default : 0 m)</param>
        /// <param name="radius">Distance from elevation axis</param>
        /// <returns name="point"></returns>
        public static Point ByCylindricalCoordinates([DefaultArgument("Autodesk.DesignScript.Geometry.CoordinateSystem.ByOrigin(0, 0, 0)")]CoordinateSystem coordinateSystem, double angle = 0, [Scaling(Runtime.Scaling.ScalingDimensionEnum.Length)]double elevation = 0, [Scaling(Runtime.Scaling.ScalingDimensionEnum.Length)]double radius = 1)
        {
            DesignScriptEntity.CheckArgsForAsmExtents(elevation, radius);
            // Only elevation and radius are lengths, so only they are checked and scaled. The
            // angle reaches the host unchanged.
            return Wrap(HostFactory.Factory.PointByCylindricalCoordinates(CoordinateSystem.Unwrap(coordinateSystem), angle, elevation / scaleFactor, radius / scaleFactor));
        }

        /// <summary>
        /// Construct a Point
        /// </summary>
        /// <param name="coordinateSystem">Coordinate system</param>
        /// <param name="phi">Angle from X Axis (Default : 0 degrees)</param>
        /// <param name="theta">Angle toward Z axis (Default : 0 degrees)</param>
        /// <param name="radius">Distance from origin</param>
        /// <returns name="point"></returns>
        public static Point BySphericalCoordinates([DefaultArgument("Autodesk.DesignScript.Geometry.CoordinateSystem.ByOrigin(0, 0, 0)")]CoordinateSystem coordinateSystem, double phi = 0, double theta = 0, [Scaling(Runtime.Scaling.ScalingDimensionEnum.Length)]double radius = 1)
        {
            DesignScriptEntity.CheckArgsForAsmExtents(radius);
            // phi and theta are angles and pass through untouched. Only radius is checked and
            // divided by scaleFactor.
            return Wrap(HostFactory.Factory.PointBySphericalCoordinates(CoordinateSystem.Unwrap(coordinateSystem), phi, theta, radius / scaleFactor));
        }

        /// <summary>
        /// Prunes the input points to remove duplicates.
        /// </summary>
        /// <search>
        /// point_pruneduplicates, duplicates
        /// </search>
        /// <param name="points">Input point collection</param>
        /// <param name="tolerance">Distance between points less than which tolerance to consider duplicate. Default is 0.001 model units.</param>
        /// <returns name="points">Pruned collection of Points</returns>
        public static Point[] PruneDuplicates(IEnumerable<Point> points, [Scaling(Runtime.Scaling.ScalingDimensionEnum.Length)]double tolerance = 0.001)
        {
            DesignScriptEntity.CheckArgsForAsmExtents(tolerance);
            // The tolerance is a length like the coordinates. Its 0.001 default is in user units
            // and is divided by scaleFactor before the host compares points.
            return Point.Wrap(HostFactory.Factory.PointPruneDuplicates(Unwrap(points), tolerance / scaleFactor));
        }
        #endregion

        #region Wrap and Unwraps

        /// <summary>
        /// A null host maps to a null Point instead of a wrapper around nothing. The array
        /// overloads therefore keep null entries as null elements.
        /// </summary>
        internal static Point Wrap(IPointEntity host)
        {
            if (host == null)
                return null;

            return new Point(host);
        }

        /// <summary>
        /// The array itself must not be null, because Select throws on a null source.
        /// </summary>
        internal static Point[] Wrap(IPointEntity[] hosts)
        {
            return hosts.Select(Wrap).ToArray();
        }

        internal static Point[][] Wrap(IPointEntity[][] hosts)
        {
            return hosts.Select(Wrap).ToArray();
        }

        internal static IPointEntity Unwrap(Point o)
        {
            // A null Point throws a NullReferenceException here. The collection overloads do the
            // same for any null element.
            return o.PointEntity;
        }

        internal static IPointEntity[] Unwrap(IEnumerable<Point> o)
        {
            return o.Select(Unwrap).ToArray();
        }

        internal static IPointEntity[] Unwrap(Point[] o)
        {
            return o.Select(Unwrap).ToArray();
        }

        internal static IPointEntity[][] Unwrap(Point[][] o)
        {
            return o.Select(Unwrap).ToArray();
        }
        #endregion

        /// <summary>
        /// Distinct wrappers count as equal only when their user-unit coordinates match exactly. No
        /// tolerance is applied, so points that differ in the last bit are unequal.
        /// </summary>
        protected override bool Equals(DesignScriptEntity other)
        {
            if (base.Equals(other)) return true;
            var p = other as Point;
            return p != null && (X.Equals(p.X) && Y.Equals(p.Y)) && Z.Equals(p.Z);
        }

        protected override int ComputeHashCode()
        {
            // The hash is built from the same scaled X, Y and Z that Equals compares, so equal
            // points always produce equal hash codes.
            return HashCode.Combine(X, Y, Z);
        }

        public override string ToString()
        {
            var builder = GetBuilder();
            AppendTo(builder);
            return builder.ToString();
        }

        internal override void AppendTo(StringBuilder builder)
        {
            // The text shows the scaled coordinates, so it reads in user units rather than host
            // values.
            builder.Add("Point(X = ", X)
                .Add(", Y = ", Y)
                .Add(", Z = ", Z)
                .Append(")");
        }
    }
}
