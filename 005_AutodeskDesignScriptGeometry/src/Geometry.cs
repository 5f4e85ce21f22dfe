using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.DesignScript.Interfaces;

namespace Autodesk.DesignScript.Geometry
{
    /// <summary>
    /// The base of every geometry wrapper. It maps each kernel entity interface to the wrapper that
    /// its InitType registered, so a kernel object comes back as its most specific wrapper.
    /// </summary>
    public class Geometry : DesignScriptEntity
    {
        private static readonly Dictionary<Type, Func<IGeometryEntity, Geometry>> hostTypes =
            new Dictionary<Type, Func<IGeometryEntity, Geometry>>();

        /// <summary>
        /// The start-up step: every wrapper type registers itself before the first wrap.
        /// </summary>
        static Geometry()
        {
            Point.InitType();
            Plane.InitType();
            Curve.InitType();
            Line.InitType();
            Arc.InitType();
            Circle.InitType();
            Ellipse.InitType();
            EllipseArc.InitType();
            Helix.InitType();
            NurbsCurve.InitType();
            PolyCurve.InitType();
            Polygon.InitType();
            Rectangle.InitType();
            Topology.InitType();
            Surface.InitType();
            NurbsSurface.InitType();
            PolySurface.InitType();
            Solid.InitType();
            Cone.InitType();
            Cylinder.InitType();
            Sphere.InitType();
            TSpline.TSplineSurface.InitType();
        }

        internal Geometry(IGeometryEntity host) : base(host)
        {
        }

        internal static void RegisterHostType(Type hostType, Func<IGeometryEntity, Geometry> constructor)
        {
            lock (hostTypes)
                hostTypes[hostType] = constructor;
        }

        /// <summary>
        /// Wraps a kernel object in the wrapper registered for the most derived of its interfaces;
        /// a null host gives null, an unregistered one a plain Geometry.
        /// </summary>
        internal static Geometry Wrap(IGeometryEntity host)
        {
            if (host == null)
                return null;

            Type best = null;
            Func<IGeometryEntity, Geometry> constructor = null;
            lock (hostTypes)
            {
                foreach (var type in host.GetType().GetInterfaces())
                {
                    if (hostTypes.TryGetValue(type, out var candidate) && (best == null || best.IsAssignableFrom(type)))
                    {
                        best = type;
                        constructor = candidate;
                    }
                }
            }
            return constructor != null ? constructor(host) : new Geometry(host);
        }

        internal static Geometry[] Wrap(IGeometryEntity[] hosts)
        {
            return hosts.Select(Wrap).ToArray();
        }

        internal static IGeometryEntity Unwrap(Geometry o)
        {
            return o.HostImpl as IGeometryEntity;
        }

        internal static IGeometryEntity[] Unwrap(IEnumerable<Geometry> o)
        {
            return o.Select(Unwrap).ToArray();
        }
    }
}
