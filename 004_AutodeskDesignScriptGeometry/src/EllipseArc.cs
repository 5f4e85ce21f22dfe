/*
 * Wraps a geometry-kernel ellipse-arc entity as a script-facing EllipseArc curve. Each property
 * getter reads the current value from the wrapped host and, where the value is itself a kernel
 * entity, wraps it in Point, Vector or Plane. ByPlaneRadiiAngles unwraps the plane, scales the
 * radii and asks the host factory for a new entity. The Wrap and Unwrap overloads convert between
 * wrapper and host form, element by element for arrays and jagged arrays, and InitType registers
 * the constructor so base code can wrap hosts of this interface.
 */
using System.Collections.Generic;
using System.Linq;
using System.Text;
using Autodesk.DesignScript.Runtime;
using CoreGeometry = Autodesk.DesignScript.Interfaces;

namespace Autodesk.DesignScript.Geometry
{
    /// <summary>
    /// Represents a 3-dimensional Ellipse arc
    /// </summary>
    [ProtoGeometryGenerator.GenerateFromInterface(typeof(CoreGeometry.IEllipseArcEntity), typeof(CoreGeometry.IGeometryFactory))]
    public class EllipseArc : Curve
    {
        internal EllipseArc(CoreGeometry.IEllipseArcEntity host)
            : base(host)
        {
        }

        /// <summary>
        /// Casts the base host with `as`, so a host that is not an ellipse-arc entity yields null
        /// here, and the property getters below would then throw on member access.
        /// </summary>
        internal CoreGeometry.IEllipseArcEntity EllipseArcEntity
        {
            get
            {
                return HostImpl as CoreGeometry.IEllipseArcEntity;
            }
        }

        #region public properties
        /// <summary>
        /// Access the center point of this ellipse arc.
        /// </summary>
        public Point CenterPoint
        {
            get
            {
                // A new Point wrapper is made on each read rather than cached.
                return Point.Wrap(EllipseArcEntity.CenterPoint);
            }
        }

        /// <summary>
        /// Access the major axis of this ellipse arc.
        /// </summary>
        public Vector MajorAxis
        {
            get
            {
                return Vector.Wrap(EllipseArcEntity.MajorAxis);
            }
        }

        /// <summary>
        /// Access the minor axis of this ellipse arc.
        /// </summary>
        public Vector MinorAxis
        {
            get
            {
                return Vector.Wrap(EllipseArcEntity.MinorAxis);
            }
        }

        /// <summary>
        /// Start angle in degrees of the arc
        /// </summary>
        public double StartAngle
        {
            get
            {
                // Returned unchanged from the host, with no unit conversion; the documentation
                // gives this value in degrees.
                return EllipseArcEntity.StartAngle;
            }
        }

        /// <summary>
        /// Sweep angle in degrees of the arc
        /// </summary>
        public double SweepAngle
        {
            get
            {
                return EllipseArcEntity.SweepAngle;
            }
        }

        public Plane Plane
        {
            get
            {
                return Plane.Wrap(EllipseArcEntity.Plane);
            }
        }

        #endregion

        /// <summary>
        /// Register EllipseArc as the Wrapper type for IEllipseArcEntity
        /// </summary>
        internal static void InitType()
        {
            // The lambda lets code holding only a host of this interface build the matching
            // EllipseArc wrapper.
            RegisterHostType(typeof(CoreGeometry.IEllipseArcEntity), (host) => new EllipseArc(host as CoreGeometry.IEllipseArcEntity));
        }
        
        #region public static constructors

        /// <summary>
        /// Creates an Ellipse Arc by plane radii and angles.
        /// </summary>
        /// <param name="plane">Plane.</param>
        /// <param name="xRadius">X Radius.</param>
        /// <param name="yRadius">Y Radius.</param>
        /// <param name="startAngle">Start Angle in degrees.</param>
        /// <param name="sweepAngle">Sweep Angle in degrees.</param>
        /// <returns></returns>
        public static EllipseArc ByPlaneRadiiAngles([DefaultArgument("Autodesk.DesignScript.Geometry.Plane.XY()")]Plane plane,
                                                    [Scaling(Scaling.ScalingDimensionEnum.Length)] double xRadius = 1,
                                                    [Scaling(Scaling.ScalingDimensionEnum.Length)] double yRadius = 1,
                                                    double startAngle = 0,
                                                    double sweepAngle = 180)
        {
            // The raw radii are checked before the scale division on the next line.
            DesignScriptEntity.CheckArgsForAsmExtents(xRadius, yRadius);
            // Only the radii are divided by scaleFactor; both angles reach the factory unchanged.
            // If scaleFactor were 10, an xRadius of 10 would reach the factory as 1. With the
            // defaults, the result is a half ellipse from 0 to 180 degrees with both radii 1 on
            // the XY plane.
            return EllipseArc.Wrap(HostFactory.Factory.EllipseArcByPlaneRadiiAngles(Plane.Unwrap(plane),
                                                                               xRadius / scaleFactor,
                                                                               yRadius / scaleFactor,
                                                                               startAngle,
                                                                               sweepAngle));
        }

        #endregion

        #region Wrap/Unwrap methods

        internal static EllipseArc Wrap(CoreGeometry.IEllipseArcEntity host)
        {
            // A null host gives a null wrapper, so the array overloads keep null elements as
            // nulls.
            if (host != null)
                return new EllipseArc(host);
            return null;
        }

        internal static EllipseArc[] Wrap(CoreGeometry.IEllipseArcEntity[] hosts)
        {
            return hosts.Select(Wrap).ToArray();
        }

        internal static EllipseArc[][] Wrap(CoreGeometry.IEllipseArcEntity[][] hosts)
        {
            // Each inner array is passed to the one-dimensional overload, so the jagged shape is
            // kept. A null outer array makes LINQ Select throw.
            return hosts.Select(Wrap).ToArray();
        }

        internal static CoreGeometry.IEllipseArcEntity Unwrap(EllipseArc o)
        {
            // The argument must not be null; a null wrapper throws here.
            return o.EllipseArcEntity;
        }

        internal static CoreGeometry.IEllipseArcEntity[] Unwrap(IEnumerable<EllipseArc> o)
        {
            return o.Select(Unwrap).ToArray();
        }

        internal static CoreGeometry.IEllipseArcEntity[] Unwrap(EllipseArc[] o)
        {
            return o.Select(Unwrap).ToArray();
        }

        internal static CoreGeometry.IEllipseArcEntity[][] Unwrap(EllipseArc[][] o)
        {
            return o.Select(Unwrap).ToArray();
        }

        #endregion

        #region To String

        /// <summary>
        /// Return the human readable string representation of this ellipse arc
        /// </summary>
        /// <returns></returns>
        public override string ToString()
        {
            var builder = DesignScriptEntity.GetBuilder();
            // AppendTo fills the builder obtained from the shared base helper.
            this.AppendTo(builder);
            return builder.ToString();
        }

        internal override void AppendTo(StringBuilder builder)
        {
            // Writes Normal, which comes from the base curve, and then the ellipse fields in a
            // fixed order. Plane is not included in the text.
            builder.Add("EllipseArc(Normal = ", Normal)
                   .Add(", CenterPoint = ", CenterPoint)
                   .Add(", MajorAxis = ", MajorAxis)
                   .Add(", MinorAxis = ", MinorAxis)
                   .Add(", StartAngle = ", StartAngle)
                   .Add(", SweepAngle = ", SweepAngle)
                   .Append(")");
        }

        #endregion
    }
}
