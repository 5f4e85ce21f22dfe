using Autodesk.DesignScript.Interfaces;
using ProtoGeometryGenerator;
using System.Collections.Generic;
using System.Linq;
using System.Text;
namespace Autodesk.DesignScript.Geometry
{
    /// <summary>
    /// A right solid circular cone.
    /// </summary>
    [GenerateFromInterface(typeof(IConeEntity), typeof(IGeometryFactory))]
    public partial class Cone : Solid
    {
        #region Rtf Methods

        /// <summary>
        /// The geometry entity object jointly implemented by this instance and others.
        /// </summary>
        internal IConeEntity ConeEntity
        {
            get
            {
                // This yields null if the host is not an IConeEntity. Every property then throws
                // on use.
                return HostImpl as IConeEntity;
            }
        }        

        #endregion

        #region Constructor
        /// <summary>
        /// Used to construct this type from a host object
        /// </summary>
        /// <param name="host"></param>
        internal Cone(IConeEntity host) : base(host)
        {
        }
        #endregion

        #region Static constructor
        internal static void InitType()
        {
            // This registers the factory that the generic Geometry.Wrap uses to turn an
            // IConeEntity host into a Cone. Cone.Wrap depends on this registration having run,
            // because otherwise its "as Cone" cast gets nothing usable.
            Geometry.RegisterHostType(typeof(IConeEntity),
                host => new Cone(host as IConeEntity));
        }
        #endregion
        #region CTF
        #region Properties
        /// <summary>
        /// The starting point of the cone’s central axis. Same as center for the extrusion surface.
        /// </summary>
        public Autodesk.DesignScript.Geometry.Point StartPoint
        {
            get
            {
                return Autodesk.DesignScript.Geometry.Point.Wrap(ConeEntity.StartPoint);
            }
        }

        /// <summary>
        /// The endpoint of the cone's central axis
        /// </summary>
        public Autodesk.DesignScript.Geometry.Point EndPoint
        {
            get
            {
                return Autodesk.DesignScript.Geometry.Point.Wrap(ConeEntity.EndPoint);
            }
        }

        /// <summary>
        /// The ratio of the radii at the end vs radii at the start.
        /// EndRadius = StartRadius * RadiusRatio
        /// </summary>
        public double RadiusRatio
        {
            get
            {
                // This value is not scaled because it is a ratio of two lengths and so has no
                // unit. For example, start 2 and end 1 give 0.5 at any scale.
                return ConeEntity.RadiusRatio;
            }
        }

        /// <summary>
        /// The cone’s radius at the start.
        /// </summary>
        [Autodesk.DesignScript.Runtime.Scaling(Autodesk.DesignScript.Runtime.Scaling.ScalingDimensionEnum.Absolute)]
        public double StartRadius
        {
            get
            {
                // The host stores lengths in its own units, and multiplying converts them to user
                // units. For example, a stored 0.5 with scaleFactor 2 reads as 1.0.
                return ConeEntity.StartRadius*scaleFactor;
            }
        }

        /// <summary>
        /// The cone’s radius at the end.
        /// </summary>
        [Autodesk.DesignScript.Runtime.Scaling(Autodesk.DesignScript.Runtime.Scaling.ScalingDimensionEnum.Absolute)]
        public double EndRadius
        {
            get
            {
                // This uses the same conversion as StartRadius, so EndRadius / StartRadius still
                // equals RadiusRatio after scaling.
                return ConeEntity.EndRadius*scaleFactor;
            }
        }

        /// <summary>
        /// The distance between the start and end.
        /// </summary>
        [Autodesk.DesignScript.Runtime.Scaling(Autodesk.DesignScript.Runtime.Scaling.ScalingDimensionEnum.Absolute)]
        public double Height
        {
            get
            {
                // This is scaled like the radii because Height is a length. The axis points
                // themselves come back as Point wrappers, not through this factor.
                return ConeEntity.Height*scaleFactor;
            }
        }

        #endregion

        #region Static constructors
        /// <summary>
        /// Creates a right circular cone with a given radius between two points.
        /// </summary>
        /// <param name="startPoint">The base of the cone. Defaults to (0,0,0)</param>
        /// <param name="endPoint">The position of the cone's apex. Defaults to (0,0,1)</param>
        /// <param name="startRadius">The cone's base radius. Defaults to 1
        /// Mininum radius: 1e-6
        /// ASM constraint for radii (upper and lower): -1e9..1e9</param>
        /// <returns cref="Cone">Cone</returns>
        public static Cone ByPointsRadius
        ([Autodesk.DesignScript.Runtime.DefaultArgument("Autodesk.DesignScript.Geometry.Point.ByCoordinates(0, 0, 0)")] Autodesk.DesignScript.Geometry.Point startPoint,
        [Autodesk.DesignScript.Runtime.DefaultArgument("Autodesk.DesignScript.Geometry.Point.ByCoordinates(0, 0, 1)")] Autodesk.DesignScript.Geometry.Point endPoint,
        [Autodesk.DesignScript.Runtime.Scaling(Autodesk.DesignScript.Runtime.Scaling.ScalingDimensionEnum.Absolute)] double startRadius = 1.0)
        {
            // The range check runs on the user-unit value before dividing, so the limits apply to
            // what the caller passed in and not to the host value.
            CheckArgsForAsmExtents(startRadius);

            // Dividing by scaleFactor is the inverse of the multiply in the getters. A radius of
            // 1.0 with scaleFactor 2 is sent to the host as 0.5 and reads back as 1.0.
            return Cone.Wrap(HostFactory.Factory.ConeByPointsRadius(Autodesk.DesignScript.Geometry.Point.Unwrap(startPoint),
                                                                    Autodesk.DesignScript.Geometry.Point.Unwrap(endPoint),
                                                                    startRadius/scaleFactor));
        }

        /// <summary>
        /// Creates a right circular cone.
        /// </summary>
        /// <param name="startPoint">The start point of the cone's central axis. Defaults to (0,0,0)</param>
        /// <param name="endPoint">The end of the cone's central axis. Defaults to (0,0,1)</param>
        /// <param name="startRadius">The cone's radius at the start. Defaults to 1</param>
        /// <param name="endRadius">The cone's radius at the end. Defaults to 1
        /// Mininum radius: 1e-6
        /// ASM constraint for radii (upper and lower): -1e9..1e9</param>
        /// <returns cref="Cone">Cone</returns>
        public static Cone ByPointsRadii
        ([Autodesk.DesignScript.Runtime.DefaultArgument("Autodesk.DesignScript.Geometry.Point.ByCoordinates(0, 0, 0)")] Autodesk.DesignScript.Geometry.Point startPoint,
        [Autodesk.DesignScript.Runtime.DefaultArgument("Autodesk.DesignScript.Geometry.Point.ByCoordinates(0, 0, 1)")] Autodesk.DesignScript.Geometry.Point endPoint,
        [Autodesk.DesignScript.Runtime.Scaling(Autodesk.DesignScript.Runtime.Scaling.ScalingDimensionEnum.Absolute)] double startRadius = 1.0,
        [Autodesk.DesignScript.Runtime.Scaling(Autodesk.DesignScript.Runtime.Scaling.ScalingDimensionEnum.Absolute)] double endRadius = 1.0)
        {
            // Both radii are checked before anything is sent to the host, so a bad endRadius stops
            // creation even when startRadius is valid.
            CheckArgsForAsmExtents(startRadius, endRadius);

            // Every length goes through the same divide, which keeps the ratio of the two radii
            // unchanged by scaling.
            return Cone.Wrap(HostFactory.Factory.ConeByPointsRadii(Autodesk.DesignScript.Geometry.Point.Unwrap(startPoint),
                                                                   Autodesk.DesignScript.Geometry.Point.Unwrap(endPoint),
                                                                   startRadius/scaleFactor, endRadius/scaleFactor));
        }

        /// <summary>
        /// Creates a right circular cone along a given axis of a coordinate system, from a given height and radius.
        /// </summary>
        /// <param name="cs">The coordinate system to align the cone with, such that the cone's central axis is parallel to the CS's z-axis, the cone starts at the CS's origin, and the cone points towards the CS's positive z-axis. Defaults to the world's origin plane</param>
        /// <param name="height">The distance between the start and end. Defaults to 1
        /// Mininum height: 1e-6
        /// ASM constraint: + 1e9</param>
        /// <param name="startRadius">The cone's radius at the start. Defaults to 1
        /// Mininum radius: 1e-6
        /// ASM constraint for radii (upper and lower): -1e9..1e9</param>
        /// <returns cref="Cone">Cone</returns>
        public static Cone ByCoordinateSystemHeightRadius
        ([Autodesk.DesignScript.Runtime.DefaultArgument("Autodesk.DesignScript.Geometry.CoordinateSystem.ByOrigin(0, 0, 0)")] Autodesk.DesignScript.Geometry.CoordinateSystem cs,
        [Autodesk.DesignScript.Runtime.Scaling(Autodesk.DesignScript.Runtime.Scaling.ScalingDimensionEnum.Absolute)] double height = 1.0,
        [Autodesk.DesignScript.Runtime.Scaling(Autodesk.DesignScript.Runtime.Scaling.ScalingDimensionEnum.Absolute)] double startRadius = 1.0)
        {
            // Height is checked along with the radius because it is also a length sent to the
            // host.
            CheckArgsForAsmExtents(height, startRadius);

            // The coordinate system is unwrapped as it is, with no scaling. Only the scalar
            // lengths are divided.
            return Cone.Wrap(HostFactory.Factory.ConeByCoordinateSystemHeightRadius(Autodesk.DesignScript.Geometry.CoordinateSystem.Unwrap(cs),
                                                                                    height/scaleFactor, startRadius/scaleFactor));
        }

        /// <summary>
        /// Creates a right circular cone.
        /// </summary>
        /// <param name="cs">The coordinate system to align the cone with, such that the cone's central axis is parallel to the CS's z-axis, the cone starts at the CS's origin, and the cone points towards the CS's positive z-axis. Defaults to the world's origin plane</param>
        /// <param name="height">The distance between the start and end. Defaults to 1
        /// Mininum height: 1e-6
        /// ASM constraint: + 1e9</param>
        /// <param name="startRadius">The cone's radius at the start. Defaults to 1
        /// Mininum radius: 1e-6
        /// ASM constraint for radii (upper and lower): -1e9..1e9</param>
        /// <param name="endRadius">The cone's radius at the end. Defaults to 1
        /// Mininum radius: 1e-6
        /// ASM constraint for radii (upper and lower): -1e9..1e9</param>
        /// <returns cref="Cone">Cone</returns>
        public static Cone ByCoordinateSystemHeightRadii
        ([Autodesk.DesignScript.Runtime.DefaultArgument("Autodesk.DesignScript.Geometry.CoordinateSystem.ByOrigin(0, 0, 0)")] Autodesk.DesignScript.Geometry.CoordinateSystem cs,
        [Autodesk.DesignScript.Runtime.Scaling(Autodesk.DesignScript.Runtime.Scaling.ScalingDimensionEnum.Absolute)] double height = 1.0,
        [Autodesk.DesignScript.Runtime.Scaling(Autodesk.DesignScript.Runtime.Scaling.ScalingDimensionEnum.Absolute)] double startRadius = 1.0,
        [Autodesk.DesignScript.Runtime.Scaling(Autodesk.DesignScript.Runtime.Scaling.ScalingDimensionEnum.Absolute)] double endRadius = 1.0)
        {
            // All three lengths are checked in one call before the host is asked to build the
            // cone.
            CheckArgsForAsmExtents(height, startRadius, endRadius);

            // Height and both radii are divided by the same factor, so the cone keeps its
            // proportions at any scale.
            return Cone.Wrap(HostFactory.Factory.ConeByCoordinateSystemHeightRadii(Autodesk.DesignScript.Geometry.CoordinateSystem.Unwrap(cs),
                                                                                   height/scaleFactor, startRadius/scaleFactor, endRadius/scaleFactor));
        }        
        #endregion

        #region Wrapper conversion utilities
        internal static Cone Wrap(IConeEntity host)
        {
            // This goes through the generic Geometry wrapper and its registered factory, not
            // through a direct constructor call. A null host, or a result that is not a Cone,
            // comes back as null from the "as" cast.
            return (Wrap(host as IGeometryEntity) as Cone);
        }
        internal static Cone[] Wrap(IConeEntity[] hosts)
        {
            Cone[] result;
            // Each element is wrapped with the single-item Wrap, so null entries stay null. A null
            // outer array throws.
            result = hosts.Select(Wrap).ToArray();
            
            return result;
        }
        internal static Cone[][] Wrap(IConeEntity[][] hosts)
        {
            Cone[][] result;
            result = hosts.Select(Wrap).ToArray();
            
            return result;
        }
        internal static IConeEntity Unwrap(Cone o)
        {
            // There is no null check, so a null Cone throws here.
            return o.ConeEntity;
        }
        internal static IConeEntity[] Unwrap(IEnumerable<Cone> o)
        {
            return o.Select(Unwrap).ToArray();
        }
        internal static IConeEntity[] Unwrap(Cone[] o)
        {
            return o.Select(Unwrap).ToArray();
        }
        internal static IConeEntity[][] Unwrap(Cone[][] o)
        {
            return o.Select(Unwrap).ToArray();
        }
        #endregion
        public override string ToString()
        {
           var builder = GetBuilder();
           this.AppendTo(builder);
           return builder.ToString();
        }
        internal override void AppendTo(StringBuilder builder)
        {
          // The text reads the scaled properties, so it shows lengths in user units. Each point
          // property builds a new Point wrapper every time it is read.
          builder.Add("Cone(StartPoint = ", this.StartPoint).Add(", EndPoint = ", this.EndPoint).Add(", RadiusRatio = ", this.RadiusRatio).Add(", StartRadius = ", this.StartRadius).Add(", EndRadius = ", this.EndRadius).Add(", Height = ", this.Height).Append(")");
        }        
        #endregion
    }
}
