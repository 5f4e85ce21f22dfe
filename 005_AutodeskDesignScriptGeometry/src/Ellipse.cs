/*
 * Wraps an ellipse curve host and adds factory methods that build ellipses through
 * HostFactory.Factory. The radius-based factories first warn when a radius exceeds the modeller
 * extent and then divide each radius by scaleFactor before passing it to the kernel. The
 * vector-based factory passes its inputs through unchanged. Properties read the host lazily
 * through EllipseEntity and wrap new Point and Vector objects. Wrap, Unwrap and ToString follow
 * the same pattern as the other geometry wrappers.
 */
using System.Collections.Generic;
using System.Linq;
using System.Text;
using Autodesk.DesignScript.Interfaces;
using Autodesk.DesignScript.Runtime;
using DynamoServices;
using ProtoGeometryGenerator;
using Autodesk.DesignScript.Geometry.Properties;

namespace Autodesk.DesignScript.Geometry
{
    /// <summary>
    /// Represents an ellipse geometry.
    /// </summary>
    [GenerateFromInterface(typeof(Autodesk.DesignScript.Interfaces.IEllipseEntity), typeof(Autodesk.DesignScript.Interfaces.IGeometryFactory))]
    public class Ellipse : Curve
    {
        internal Ellipse(IEllipseEntity host)
            : base(host)
        {
        }

        internal IEllipseEntity EllipseEntity
        {
            // The host is cast with "as", so a host of another type yields null and property reads
            // then throw.
            get { return this.HostImpl as IEllipseEntity; }
        }

        /// <summary>
        /// Get a center point.
        /// </summary>
        public Point CenterPoint
        {
            get { return Point.Wrap(this.EllipseEntity.CenterPoint); }
        }

        /// <summary>
        /// Get the vector along the major axis.
        /// </summary>
        public Vector MajorAxis
        {
            get { return Vector.Wrap(this.EllipseEntity.MajorAxis); }
        }

        /// <summary>
        /// Get the vector along the minor axis.
        /// </summary>
        public Vector MinorAxis
        {
            get { return Vector.Wrap(this.EllipseEntity.MinorAxis); }
        }

        /// <summary>
        /// Registers how a bare IEllipseEntity host is turned into an Ellipse, so that generic
        /// geometry wrapping can produce this type.
        /// </summary>
        internal static void InitType()
        {
            Geometry.RegisterHostType(typeof(IEllipseEntity),
                 host => new Ellipse(host as IEllipseEntity));
        }

        /// <summary>
        ///     Create an ellipse from radii.
        /// </summary>
        /// <param name="origin">The origin.</param>
        /// <param name="xAxisRadius">The x-axis radius.</param>
        /// <param name="yAxisRadius">The y-axis radius.</param>
        public static Ellipse ByOriginRadii(
            [DefaultArgument("Autodesk.DesignScript.Geometry.Point.ByCoordinates(0, 0, 0)")]
            Point origin,
            [Scaling(Scaling.ScalingDimensionEnum.Length)] double xAxisRadius = 1.0,
            [Scaling(Scaling.ScalingDimensionEnum.Length)] double yAxisRadius = 1.0)
        {
            // The check uses the unscaled radii. Example: with scaleFactor 10 and radii 50 and 20,
            // 50/10 = 5 is below 10000, so no warning is logged, and the kernel receives 5 and 2.
            CheckArgsForAsmExtents(xAxisRadius, yAxisRadius);

            return Ellipse.Wrap(HostFactory.Factory.EllipseByOriginRadii(
                Point.Unwrap(origin), xAxisRadius / scaleFactor, yAxisRadius / scaleFactor));
        }


        /// <summary>
        ///    Create an ellipse from origin, x-vector, and y-vector
        ///    respectively.
        ///
        /// </summary>
        /// <param name="origin">The origin.</param>
        /// <param name="xAxisRadius">The x-axis vector.</param>
        /// <param name="yAxisRadius">The y-axis vector.</param>
        public static Ellipse ByOriginVectors(
            [DefaultArgument("Autodesk.DesignScript.Geometry.Point.ByCoordinates(0, 0, 0)")]
            Point origin,
            [DefaultArgument("Autodesk.DesignScript.Geometry.Vector.ByCoordinates(1, 0, 0)")]
            Vector xAxisRadius,
            [DefaultArgument("Autodesk.DesignScript.Geometry.Vector.ByCoordinates(0, 2, 0)")]
            Vector yAxisRadius)
        {
            // Unlike the radius factories, the vectors get no extent check and no division by
            // scaleFactor.
            return Ellipse.Wrap(
                HostFactory.Factory.EllipseByOriginVectors(
                    Point.Unwrap(origin),
                    Vector.Unwrap(xAxisRadius),
                    Vector.Unwrap(yAxisRadius)));
        }

        /// <summary>
        ///     Create an ellipse from a coordinate system, x-radius and y-radius.
        /// </summary>
        public static Ellipse ByCoordinateSystemRadii(
            [DefaultArgument("Autodesk.DesignScript.Geometry.CoordinateSystem.ByOrigin(0, 0, 0)")]
            CoordinateSystem origin,
            [Scaling(Scaling.ScalingDimensionEnum.Length)] double xAxisRadius = 1.0,
            [Scaling(Scaling.ScalingDimensionEnum.Length)] double yAxisRadius = 1.0)
        {
            // Same check-then-scale order as ByOriginRadii, with the frame taken from the
            // coordinate system.
            CheckArgsForAsmExtents(xAxisRadius, yAxisRadius);
            return Ellipse.Wrap(
                HostFactory.Factory.EllipseByCoordinateSystemRadii(
                    CoordinateSystem.Unwrap(origin),
                    xAxisRadius / scaleFactor,
                    yAxisRadius / scaleFactor));
        }

        /// <summary>
        ///     Create an ellipse from plane.
        /// </summary>
        public static Ellipse ByPlaneRadii(
            [DefaultArgument("Autodesk.DesignScript.Geometry.Plane.XY()")]
            Plane plane,
            [Scaling(Scaling.ScalingDimensionEnum.Length)] double xAxisRadius = 1.0,
            [Scaling(Scaling.ScalingDimensionEnum.Length)] double yAxisRadius = 1.0)
        {
            CheckArgsForAsmExtents(xAxisRadius, yAxisRadius);
            // Both radii are divided by scaleFactor only after the extent check has seen their
            // original values.
            return Ellipse.Wrap(HostFactory.Factory.EllipseByPlaneRadii(Plane.Unwrap(plane), xAxisRadius / scaleFactor, yAxisRadius / scaleFactor));
        }

        #region internal operations

        /// <summary>
        /// A null host gives null instead of an empty wrapper. Array overloads map each element the
        /// same way.
        /// </summary>
        internal static Ellipse Wrap(IEllipseEntity host)
        {
            if (host != null)
            {
                return new Ellipse(host);
            }

            return null;
        }

        internal static Ellipse[] Wrap(IEllipseEntity[] hosts)
        {
            return hosts.Select(Wrap).ToArray();
        }

        internal static Ellipse[][] Wrap(IEllipseEntity[][] hosts)
        {
            return hosts.Select(Wrap).ToArray();
        }

        /// <summary>
        /// A null Ellipse throws, because EllipseEntity is read on it directly.
        /// </summary>
        internal static IEllipseEntity Unwrap(Ellipse o)
        {
            return o.EllipseEntity;
        }

        internal static IEllipseEntity[] Unwrap(IEnumerable<Ellipse> o)
        {
            return o.Select(Unwrap).ToArray();
        }

        internal static IEllipseEntity[] Unwrap(Ellipse[] o)
        {
            return o.Select(Unwrap).ToArray();
        }

        internal static IEllipseEntity[][] Unwrap(Ellipse[][] o)
        {
            return o.Select(Unwrap).ToArray();
        }

        #endregion

        public override string ToString()
        {
            // Uses the per-thread shared builder, so the text is read before anything else on the
            // thread can clear it.
            StringBuilder builder = GetBuilder();
            AppendTo(builder);
            return builder.ToString();
        }

        internal override void AppendTo(StringBuilder builder)
        {
            // Normal comes from the Curve base. Each property read here wraps a fresh object from
            // the host.
            builder.Add("Ellipse(Normal = ", Normal)
                .Add(", CenterPoint = ", CenterPoint)
                .Add(", MajorAxis = ", MajorAxis)
                .Add(", MinorAxis = ", MinorAxis)
                .Append(")");
        }
    }
}
