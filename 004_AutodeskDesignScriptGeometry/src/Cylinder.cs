/*
 * Cylinder wraps a host ICylinderEntity and exposes its radius, height and axis, plus two static
 * constructors that build new host cylinders through HostFactory. Lengths cross the boundary
 * through scaleFactor: values from callers are divided by it before reaching the host, and host
 * lengths are multiplied by it on the way out. Wrap and Unwrap convert between wrappers and host
 * entities, singly or in one- and two-level arrays. InitType registers a constructor so host
 * entities of this type are wrapped as Cylinder, and ToString renders through AppendTo.
 */
using System;
using System.Linq;
using System.Text;
using Autodesk.DesignScript.Interfaces;
using Autodesk.DesignScript.Runtime;
using Autodesk.DesignScript.Geometry.Properties;
using ProtoGeometryGenerator;

namespace Autodesk.DesignScript.Geometry
{
    /// <summary>
    /// A Mathematical Cylinder.
    /// </summary>
    [GenerateFromInterface(typeof(ICylinderEntity))]
    public class Cylinder : Cone
    {
        internal Cylinder(ICylinderEntity host)
            : base(host)
        {
        }

        internal ICylinderEntity CylinderEntity
        {
            get
            {
                // The as cast yields null rather than throwing when HostImpl is some other entity
                // type; the property getters below dereference whatever this returns.
                return HostImpl as ICylinderEntity;
            }
        }

        #region properties

        /// <summary>
        /// Radius <see cref="Autodesk.DesignScript.Geometry.Cylinder"/> 
        /// </summary>
        [Scaling(Runtime.Scaling.ScalingDimensionEnum.Distance)]
        public double Radius
        {
            get
            {
                // The host radius is in host units, so it is multiplied back out; with scaleFactor
                // 10, a host radius of 0.5 reads as 5.
                return CylinderEntity.Radius * scaleFactor;
            }
        }

        /// <summary>
        /// Height <see cref="Autodesk.DesignScript.Geometry.Cylinder"/> 
        /// </summary>
        [Scaling(Runtime.Scaling.ScalingDimensionEnum.Distance)]
        public double Height
        {
            get
            {
                return CylinderEntity.Height * scaleFactor;
            }
        }

        /// <summary>
        /// Axis <see cref="Autodesk.DesignScript.Geometry.Cylinder"/> 
        /// </summary>
        public Vector Axis
        {
            get
            {
                // The axis is wrapped as the host gives it, with no scaleFactor adjustment, unlike
                // Radius and Height.
                return Vector.Wrap(CylinderEntity.Axis);
            }
        }

        #endregion

        #region static constructors

        /// <summary>
        /// Create a cylinder with the given radius and height.
        /// </summary>
        /// <param name="coordinateSystem">The cylinder coordinate system. Defaults to <see cref="Autodesk.DesignScript.Geometry.CoordinateSystem.ByOrigin()"/>.</param>
        /// <param name="radius">Radius of the cylinder. Defaults to 1.</param>
        /// <param name="height">Height of the cylinder. Defaults to 1.</param>
        /// <returns><see cref="Autodesk.DesignScript.Geometry.Cylinder"/></returns>
        public static Cylinder ByRadiusHeight([DefaultArgument("Autodesk.DesignScript.Geometry.CoordinateSystem.ByOrigin(0, 0, 0)")]CoordinateSystem coordinateSystem,
            [Scaling(Runtime.Scaling.ScalingDimensionEnum.Distance)]double radius = 1.0, [Scaling(Runtime.Scaling.ScalingDimensionEnum.Distance)]double height = 1.0)
        {
            // The check receives the caller's values before they are divided by scaleFactor.
            DesignScriptEntity.CheckArgsForAsmExtents(radius, height);

            // Only radius and height are scaled; with scaleFactor 10, radius 5 reaches the host as
            // 0.5, and Radius later reads it back as 0.5 × 10 = 5.
            return Cylinder.Wrap(
                HostFactory.Factory.CylinderByRadiusHeight(CoordinateSystem.Unwrap(coordinateSystem),
                    radius / scaleFactor,
                    height / scaleFactor));
        }

        /// <summary>
        /// Create a cylinder between the two points with the given radius.
        /// </summary>
        /// <param name="startPoint">Start point of the cylinder. Defaults to Point.Origin.</param>
        /// <param name="endPoint">End point of the cylinder. Defaults to Point.ByCoordinates(0.0, 0.0, 1.0).</param>
        /// <param name="radius">Radius of the cylinder. Defaults to 1.</param>
        /// <returns><see cref="Autodesk.DesignScript.Geometry.Cylinder"/></returns>
        public static Cylinder ByPointsRadius([DefaultArgument("Autodesk.DesignScript.Geometry.Point.ByCoordinates(0, 0, 0)")] Point startPoint,
           [DefaultArgument("Autodesk.DesignScript.Geometry.Point.ByCoordinates(0, 0, 1)")] Point endPoint,
           [Scaling(Runtime.Scaling.ScalingDimensionEnum.Distance)]double radius = 1.0)
        {
            DesignScriptEntity.CheckArgsForAsmExtents(radius);

            // The two points are passed to the host unchanged; only the radius is divided by
            // scaleFactor.
            return Cylinder.Wrap(
                HostFactory.Factory.CylinderByPointsRadius(
                    Point.Unwrap(startPoint),
                    Point.Unwrap(endPoint),
                    radius / scaleFactor));
        }

        #endregion

        internal static void InitType()
        {
            // The lambda casts the registered host back to ICylinderEntity so the Cylinder
            // constructor gets the narrower interface.
            RegisterHostType(typeof(ICylinderEntity), (host) => new Cylinder(host as ICylinderEntity));
        }

        internal static Cylinder Wrap(ICylinderEntity host)
        {
            // A null host maps to a null wrapper, so array conversions pass null entries through
            // instead of constructing an empty Cylinder.
            if (host != null)
            {
                return new Cylinder(host);
            }
            return null;
        }

        internal static Cylinder[] Wrap(ICylinderEntity[] hosts)
        {
            return Array.ConvertAll<ICylinderEntity, Cylinder>(hosts, Wrap);
        }

        internal static Cylinder[][] Wrap(ICylinderEntity[][] hosts)
        {
            // Each inner array goes through the one-dimensional overload, so nulls and order are
            // kept at both levels.
            return Array.ConvertAll(hosts, Wrap);
        }

        internal static ICylinderEntity Unwrap(Cylinder o)
        {
            return o.CylinderEntity;
        }

        internal static ICylinderEntity[] Unwrap(System.Collections.Generic.IEnumerable<Cylinder> o)
        {
            // An input that is already an array is used directly; any other sequence is copied
            // once with ToArray before conversion.
            return Array.ConvertAll((o as Cylinder[] ?? o.ToArray()), Unwrap);
        }

        internal static ICylinderEntity[] Unwrap(Cylinder[] o)
        {
            return Array.ConvertAll(o, Unwrap);
        }

        internal static ICylinderEntity[][] Unwrap(Cylinder[][] o)
        {
            return Array.ConvertAll(o, Unwrap);
        }

        public override string ToString()
        {
            StringBuilder builder = DesignScriptEntity.GetBuilder();
            AppendTo(builder);
            return builder.ToString();
        }

        internal override void AppendTo(StringBuilder builder)
        {
            // The text uses the public properties, so Radius and Height appear in caller units
            // after scaleFactor, while Axis appears unscaled.
            builder.Add("Cylinder(Radius = ", Radius)
                .Add(", Height = ", Height)
                .Add(", Axis = ", Axis)
                .Append(")");
        }
    }
}
