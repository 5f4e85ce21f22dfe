using System.Collections.Generic;
using System.Linq;
using System.Text;

using Autodesk.DesignScript.Interfaces;
using Autodesk.DesignScript.Runtime;

using ProtoGeometryGenerator;

namespace Autodesk.DesignScript.Geometry.TSpline
{
    /// <summary>
    /// Wrapper over an ITSplineReflectionEntity. The radial and axial settings share one type, and
    /// IsRadial tells them apart.
    /// </summary>
    [GenerateFromInterface(typeof(ITSplineReflectionEntity), typeof(IGeometryFactory))]
    public class TSplineReflection : DesignScriptEntity
    {
        internal TSplineReflection(ITSplineReflectionEntity host) : base(host)
        {
        }

        /// <summary>
        /// Provides access to the underlying host TSplineReflection instance.
        /// </summary>
        internal ITSplineReflectionEntity TSplineReflectionEntity
        {
            get
            {
                // A host of another type gives null, and every property below would then throw.
                return HostImpl as ITSplineReflectionEntity;
            }
        }

        /// <summary>
        /// Gets whether the reflection is radial or not 
        /// </summary>
        public bool IsRadial
        {
            get { return TSplineReflectionEntity.IsRadial; }
        }

        /// <summary>
        /// Gets the number of radial symmetry segments.
        /// </summary>
        public int SegmentsCount
        {
            get { return TSplineReflectionEntity.SegmentsCount; }
        }

        /// <summary>
        /// Gets the angle in radians that defines the rotation of the radial symmetry segments.
        /// </summary>
        public double SegmentAngle
        {
            get { return TSplineReflectionEntity.SegmentAngle; }
        }

        /// <summary>
        /// Gets the Geometry Plane
        /// </summary>
        public Plane Plane
        {
            // The plane is wrapped as the kernel returns it.
            get { return Plane.Wrap(TSplineReflectionEntity.Plane); }
        }

        /// <summary>
        /// Gets the Geometry Axis
        /// </summary>
        [Scaling(Scaling.ScalingDimensionEnum.Length)]
        public Vector Axis
        {
            // The kernel vector is multiplied by 1 / scaleFactor before wrapping. The Scaling
            // attribute marks the result as a length.
            get { return Vector.Wrap(TSplineReflectionEntity.Axis.Scale(1 / scaleFactor)); }
        }

        /// <summary>
        /// Creates an axial symmetry, with respect to a given plane.
        /// </summary>
        /// <param name="plane">The axial mirror plane.</param>
        public static TSplineReflection ByAxial([DefaultArgument("Autodesk.DesignScript.Geometry.Plane.XY()")]Plane plane)
        {
            // The default plane is built by the script engine from the DefaultArgument expression,
            // not by C#.
            return Wrap(HostFactory.Factory.TSplineReflectionByAxial(Plane.Unwrap(plane)));
        }

        /// <summary>
        /// Creates a radial symmetry around a given plane, with a specified number of segments, rotated with a specified angle.
        /// </summary>
        /// <param name="plane">Plane used as central axis and segment boundary.</param>
        /// <param name="segmentsCount">Number of radial reflection segments</param>
        public static TSplineReflection ByRadial([DefaultArgument("Autodesk.DesignScript.Geometry.Plane.XY()")]Plane plane, int segmentsCount = 8, double segmentAngle = 0.0)
        {
            // Count and angle go to the kernel unchecked. The angle is in radians, so with the
            // defaults there are eight segments and no rotation.
            return Wrap(HostFactory.Factory.TSplineReflectionByRadial(Plane.Unwrap(plane), segmentsCount, segmentAngle));
        }

        #region Internal Static Methods

        internal static TSplineReflection Wrap(ITSplineReflectionEntity host)
        {
            // A null host gives null, and array wrapping keeps null slots.
            return host == null ? null : (new TSplineReflection(host));
        }

        internal static TSplineReflection[] Wrap(ITSplineReflectionEntity[] hosts)
        {
            // Throws on a null array and preserves its length.
            return (hosts.Select(Wrap)).ToArray();
        }

        internal static TSplineReflection[][] Wrap(ITSplineReflectionEntity[][] hosts)
        {
            return (hosts.Select(Wrap)).ToArray();
        }

        internal static ITSplineReflectionEntity Unwrap(TSplineReflection o)
        {
            // o must not be null.
            return o.TSplineReflectionEntity;
        }

        internal static ITSplineReflectionEntity[] Unwrap(IEnumerable<TSplineReflection> o)
        {
            return (o.Select(Unwrap)).ToArray();
        }

        internal static ITSplineReflectionEntity[] Unwrap(TSplineReflection[] o)
        {
            return (o.Select(Unwrap)).ToArray();
        }

        internal static ITSplineReflectionEntity[][] Unwrap(TSplineReflection[][] o)
        {
            return (o.Select(Unwrap)).ToArray();
        }

        #endregion

        #region Object Override (ToString)

        public override string ToString()
        {
            StringBuilder builder = GetBuilder();
            AppendTo(builder);
            return builder.ToString();
        }

        internal override void AppendTo(StringBuilder builder)
        {
            StringBuilderHelper.Add(builder, "TSplineReflection(IsRadial = ", IsRadial);
            StringBuilderHelper.Add(builder,", SegmentsCount = ", SegmentsCount);
            StringBuilderHelper.Add(builder,", SegmentAngle = ", SegmentAngle);
            // Plane and Axis are new wrappers built on each read, so printing creates temporary
            // objects.
            StringBuilderHelper.Add(builder,", Plane = ", this.Plane);
            StringBuilderHelper.Add(builder,", Axis = ", Axis).Append(")");
        }

        #endregion



    }
}
