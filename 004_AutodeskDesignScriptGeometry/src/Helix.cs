using System;
using System.Collections.Generic;
using System.Linq;

using Autodesk.DesignScript.Geometry;
using Autodesk.DesignScript.Interfaces;
using Autodesk.DesignScript.Runtime;
using ProtoGeometryGenerator;

namespace Autodesk.DesignScript.Geometry
{
    /// <summary>
    /// represents a helical shape.
    /// </summary>
    [GenerateFromInterface(typeof(IHelixEntity), typeof(IGeometryFactory))] 
    public class Helix : Curve
    {
        #region constructor

        internal Helix(IHelixEntity host) : base(host)
        {
        }

        #endregion

        #region properties
        
        /// <summary>
        /// The as-cast yields null if the host is not an IHelixEntity, and every property below
        /// then throws.
        /// </summary>
        internal IHelixEntity HelixEntity { get { return HostImpl as IHelixEntity; } }
        
        /// <summary>
        /// The angle from unit x axis to the vector from the helix axis point to the start point.
        /// </summary>
        public double Angle
        {
            get { return HelixEntity.Angle; }
        }

        /// <summary>
        /// The length of the helix along its axis per revolution.
        /// </summary>
        [Scaling(Scaling.ScalingDimensionEnum.Radius)]
        public double Pitch
        {
            // Kernel values are multiplied by scaleFactor to give user units, the inverse of the
            // division in ByAxis. With scaleFactor 10, a kernel pitch of 0.5 reads as 5.
            get { return HelixEntity.Pitch * DesignScriptEntity.scaleFactor; }
        }

        /// <summary>
        /// The radius of the helix.
        /// </summary>
        [Scaling(Scaling.ScalingDimensionEnum.Radius)]
        public double Radius
        {
            // Converted from kernel to user units the same way as Pitch.
            get { return HelixEntity.Radius * DesignScriptEntity.scaleFactor; }
        }

        /// <summary>
        /// The direction of the axis of the helix.
        /// </summary>
        [Scaling(Scaling.ScalingDimensionEnum.Vector)]
        public Vector AxisDirection
        {
            // The kernel vector is divided by scaleFactor, so only its length changes and its
            // direction is kept. With scaleFactor 10, a kernel length of 10 becomes 1.
            get { return Vector.Wrap(HelixEntity.AxisDirection.Scale(1.0 / DesignScriptEntity.scaleFactor)); }
        }

        /// <summary>
        /// The point on the axis of the helix.
        /// </summary>
        public Point AxisPoint
        {
            get { return Point.Wrap(HelixEntity.AxisPoint); }
        }
        /// <summary>
        /// Type initialization method that registers the host type.
        /// </summary>
        internal static new void InitType()
        {
            // Registers the factory so that kernel helix hosts come back wrapped as Helix rather
            // than as a plain Curve.
            RegisterHostType(typeof(IHelixEntity),
                host => new Helix(host as IHelixEntity));
        }

        #endregion

        #region public members

        /// <summary>
        /// Create a helix by its axis definition.
        /// </summary>
        /// <param name="axisPoint">The point for the helix axis</param>
        /// <param name="axisDirection">The direction for the helix axis</param>
        /// <param name="startPoint">The start point of the helix</param>
        /// <param name="pitch">The pitch of the helix</param>
        /// <param name="angleTurns">The revolution of the helix in terms of turns. One turn is a complete cycle around the axis by 360 degress</param>
        /// <returns name="helix">A Helix object</returns>
        public static Helix ByAxis(
            [DefaultArgument("Autodesk.DesignScript.Geometry.Point.ByCoordinates(0, 0, 0)")] Point axisPoint,
            [DefaultArgument("Autodesk.DesignScript.Geometry.Vector.ByCoordinates(0, 0, 1)")] Vector axisDirection,
            [DefaultArgument("Autodesk.DesignScript.Geometry.Point.ByCoordinates(1, 0, 0)")] Point startPoint,
            [Scaling(Scaling.ScalingDimensionEnum.Radius)] double pitch = 1,
            double angleTurns = 360)
        {
            // The extents check runs on the pitch in user units, before conversion. angleTurns is
            // passed through unchecked.
            DesignScriptEntity.CheckArgsForAsmExtents(pitch);
            // The pitch is converted to kernel units here, so that reading Pitch gives back the
            // value passed in. With scaleFactor 10, a pitch of 5 is sent as 0.5.
            return Wrap(HostFactory.Factory.HelixByAxis(Point.Unwrap(axisPoint), Vector.Unwrap(axisDirection), Point.Unwrap(startPoint), pitch / DesignScriptEntity.scaleFactor, angleTurns));
        }

        #endregion

        #region internal members

        
        #region Wrap methods

        internal static Helix Wrap(IHelixEntity host)
        {
            // A null host maps to null, so a failed kernel call surfaces as null rather than as a
            // Helix with no host.
            return (host == null) ? null : new Helix(host);
        }

        internal static Helix[] Wrap(IHelixEntity[] hosts)
        {
            // Null entries stay null in the same positions. A null array makes Select throw
            // ArgumentNullException.
            return hosts.Select(Wrap).ToArray();
        }

        internal static Helix[][] Wrap(IHelixEntity[][] hosts)
        {
            return hosts.Select(Wrap).ToArray();
        }

        #endregion

        #region Unwrap methods

        internal static IHelixEntity Unwrap(Helix o)
        {
            // Throws on a null Helix. Returns null if the host is not an IHelixEntity.
            return o.HelixEntity;
        }

        internal static IHelixEntity[] Unwrap(IEnumerable<Helix> o)
        {
            return o.Select(Unwrap).ToArray();
        }

        internal static IHelixEntity[] Unwrap(Helix[] o)
        {
            return o.Select(Unwrap).ToArray();
        }

        internal static IHelixEntity[][] Unwrap(Helix[][] o)
        {
            return o.Select(Unwrap).ToArray();
        }

        #endregion

        #endregion

        #region object overrides

        public override string ToString()
        {
            var builder = GetBuilder();
            AppendTo(builder);
            return builder.ToString();
        }

        internal override void AppendTo(System.Text.StringBuilder builder)
        {
            // Reads every property, so each call queries the kernel and prints values in user
            // units.
            builder.Add("Helix(Angle = ", Angle)
                   .Add(", Pitch = ", Pitch)
                   .Add(", Radius = ", Radius)
                   .Add(", AxisDirection = ", AxisDirection)
                   .Add(", AxisPoint = ", AxisPoint)
                   .Append(")");
        }            

        #endregion
    }
}
