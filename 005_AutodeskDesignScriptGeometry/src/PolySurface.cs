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
    /// Wrapper over an IPolySurfaceEntity. Length arguments arrive in document units and are
    /// divided by the scale factor before they reach the host.
    /// </summary>
    [ProtoGeometryGenerator.GenerateFromInterface(type: typeof(IPolySurfaceEntity), factoryType: typeof(IGeometryFactory))]
    public class PolySurface : Surface
    {
        #region host
        internal PolySurface(IPolySurfaceEntity host) : base(host)
        {
        }
        /// <summary>
        /// This is null when the host is not an IPolySurfaceEntity. Members that read it would then
        /// throw NullReferenceException.
        /// </summary>
        internal IPolySurfaceEntity PolySurfaceEntity => this.HostImpl as IPolySurfaceEntity;

        internal static void InitType()
        {
            RegisterHostType(typeof(IPolySurfaceEntity), (IGeometryEntity host) => new PolySurface(host as IPolySurfaceEntity));
        }
        /// <summary>
        /// Returns the sub-surfaces of this PolySurface  
        /// as an array of Surface objects.
        /// </summary>
        public Surface[] Surfaces()
        {
            return Surface.Wrap(PolySurfaceEntity.Surfaces());
        }

        /// <summary>
        /// Returns all sub-surfaces of this PolySurface 
        /// that lie on a specified point and contains in a specified direction.
        /// </summary>
        /// <param name="point">
        ///     A point on the surface to locate.
        /// </param>
        /// <param name="direction">
        ///     A vector that points in a direction relative to the PolySurface
        /// </param>
        /// <returns>An array of Surfaces that are nested in PolySurface. It is empty if no surface is found in this PolySurface</returns>
        public Surface[] LocateSurfacesByPoint(Point point, Vector direction)
        {
            return Surface.Wrap(PolySurfaceEntity.LocateSurfacesByPoint(Point.Unwrap(point), Vector.Unwrap(direction)));
        }

        /// <summary>
        /// Returns all sub-surfaces of this PolySurface that are intersected by a specified Line
        /// </summary>
        /// <param name="line">The line to evaluate the surfaces on.</param>
        public Surface[] LocateSurfacesByLine(Line line)
        {
            return Surface.Wrap(PolySurfaceEntity.LocateSurfacesByLine(Line.Unwrap(line)));
        }

        /// <summary>
        /// Returns Unconnected Surface boundaries
        /// </summary>
        public PolyCurve[] UnconnectedBoundaries()
        {
            return PolyCurve.Wrap(PolySurfaceEntity.UnconnectedBoundaries());
        }

        /// <summary>
        /// Extracts Solids from these Surfaces
        /// </summary>
        public Solid[] ExtractSolids()
        {
            return Solid.Wrap(PolySurfaceEntity.ExtractSolids());
        }

        /// <summary>
        /// Returns the number of surfaces ("faces") that compose the topology.
        /// </summary>
        public int SurfaceCount()
        {
            // Counts come straight from the host and are never scaled.
            return PolySurfaceEntity.SurfaceCount();
        }

        /// <summary>
        /// Returns the number of edges that compose the topology.
        /// </summary>
        public int EdgeCount()
        {
            return PolySurfaceEntity.EdgeCount();
        }

        /// <summary>
        /// Returns the number of vertices that compose the topology.
        /// </summary>
        public int VertexCount()
        {
            return PolySurfaceEntity.VertexCount();
        }

        /// <summary>
        /// Fillets the edges of a surface by a given radius value
        /// </summary>
        /// <param name="edges">list of edges</param>
        /// <param name="radius">value above 0</param>
        /// <returns name="surface">Surface</returns> 
        public PolySurface Fillet(IEnumerable<Edge> edges, [Scaling(ScalingDimensionEnum.Length)] double radius)
        {
            // The check runs on the radius as the caller passed it, before conversion. The host
            // then receives radius / scaleFactor, so 5 with scaleFactor 10 becomes 0.5.
            DesignScriptEntity.CheckArgsForAsmExtents(radius);
            // Scale the length :
            return PolySurface.Wrap(PolySurfaceEntity.Fillet(Edge.Unwrap(edges), radius / DesignScriptEntity.scaleFactor));
        }

        /// <summary>
        /// Chamfer the edges of a surface by a given radius value
        /// </summary>
        /// <param name="edges">list of edges</param>
        /// <param name="offset">value above 0</param>
        /// <returns name="surface">Surface</returns> 
        public PolySurface Chamfer(IEnumerable<Edge> edges, [Scaling(ScalingDimensionEnum.Length)] double offset)
        {
            // The offset is checked before conversion, then divided by scaleFactor in the same way
            // as the fillet radius.
            DesignScriptEntity.CheckArgsForAsmExtents(offset);
            // Scale the length :
            return PolySurface.Wrap(PolySurfaceEntity.Chamfer(Edge.Unwrap(edges), offset / DesignScriptEntity.scaleFactor));

        }

    

        #region static constructors/methods

        /// <summary>
        /// Create loft surface through multiple cross sections. The formation of loft is ordered as input cross sections.
        /// </summary>
        /// <param name="crossSections"> An array mutually exclusive curves to define loft surface. </param>
        /// <returns name="surface">  PolySurface formed by loft through all cross sections. </returns> 
        public static PolySurface ByLoft( IEnumerable<Curve> crossSections)
        {
            // Cross sections keep their input order, and that order sets the order of the loft.
            return PolySurface.Wrap(HostFactory.Factory.PolySurfaceByLoft(Curve.Unwrap(crossSections)));
        }

        /// <summary>
        /// Create loft surface through multiple cross sections with a guide curve. 
        /// The formation of loft is ordered as input cross sections, and guide curve lies such that all cross sections intersects with it.
        /// </summary>
        /// <param name="crossSections"> Ordered cross sections for the loft surface. </param>
        /// <param name="guideCurve"> Curve intersecting all cross sections. </param>
        /// <returns name="surface">  PolySurface formed by loft through cross sections and guide curve. </returns>
        public static PolySurface ByLoft(IEnumerable<Curve> crossSections, Curve guideCurve)
        {
            // This overload takes a single guide curve. Several guides go through ByLoftGuides,
            // which uses a separate name rather than another ByLoft overload.
            return PolySurface.Wrap(HostFactory.Factory.PolySurfaceByLoft(Curve.Unwrap(crossSections), Curve.Unwrap(guideCurve)));
        }

        /// <summary>
        /// Create loft surface through multiple cross sections with specified guide curves.
        /// The formation of loft is ordered as input cross sections, and each guide curve lies such that all cross sections intersects with it.
        /// </summary>
        /// <param name="crossSections"> Ordered cross sections for the loft surface. </param>
        /// <param name="guideCurves"> Curves intersecting all cross sections. </param>
        /// <returns name="surface">  PolySurface formed by loft through cross sections and guide curves. </returns>
        public static PolySurface ByLoftGuides(IEnumerable<Curve> crossSections, IEnumerable<Curve> guideCurves)
        {
            // Both sequences are turned into arrays before the call, so each one is enumerated
            // once.
            return PolySurface.Wrap(HostFactory.Factory.PolySurfaceByLoftGuides(Curve.Unwrap(crossSections), Curve.Unwrap(guideCurves)));
        }

        /// <summary>
        /// A PolySurface constructed from a list of surfaces.
        /// </summary>
        /// <param name="surfaces">A list of surfaces to join</param>
        /// <returns name="polySurface">A Poly Surface composed of many surfaces</returns>
        public static PolySurface ByJoinedSurfaces(IEnumerable<Surface> surfaces)
        {
            return PolySurface.Wrap(HostFactory.Factory.PolySurfaceByJoinedSurfaces(Surface.Unwrap(surfaces)));
        }

        /// <summary>
        /// Constructs a PolySurface from a Solid.
        /// </summary>
        /// <param name="solid">The Solid to convert</param>
        public static PolySurface BySolid(Solid solid)
        {
            return PolySurface.Wrap(HostFactory.Factory.PolySurfaceBySolid(Solid.Unwrap(solid)));
        }

        /// <summary>
        /// Create surface by a perpendicularly swept curve.
        /// </summary>
        /// <param name="rail"> Curve representing a rail. </param>
        /// <param name="crossSection"> Cross sections swept through rail curve. </param>
        /// <returns name="sweptSurface">Swept PolySurface </returns>
        public static PolySurface BySweep(Curve rail, IEnumerable<Curve> crossSection)
        {
            return PolySurface.Wrap(HostFactory.Factory.PolySurfaceBySweep(Curve.Unwrap(rail), Curve.Unwrap(crossSection)));
        }

        #endregion

        #region internal

        internal static PolySurface Wrap(IPolySurfaceEntity host)
        {
            // A null host gives a null result rather than an exception.
            if (host == null)
                return null;

            // Built directly instead of through the registered factory. The result is therefore
            // always a plain PolySurface, even if the host also implements a more derived
            // interface.
            return new PolySurface(host);
        }
        internal static PolySurface[] Wrap(IPolySurfaceEntity[] hosts)
        {
            return hosts.Select(PolySurface.Wrap).ToArray();
        }
        internal static PolySurface[][] Wrap(IPolySurfaceEntity[][] hosts)
        {
            // Each row binds to the single-array overload.
            return hosts.Select(PolySurface.Wrap).ToArray();
        }
        internal static IPolySurfaceEntity Unwrap(PolySurface o)
        {
            // o must not be null because it is dereferenced directly.
            return o.PolySurfaceEntity;
        }
        internal static IPolySurfaceEntity[] Unwrap(IEnumerable<PolySurface> o)
        {
            // ToArray forces a single enumeration. A null sequence throws ArgumentNullException
            // from Select.
            return o.Select(PolySurface.Unwrap).ToArray();
        }
        internal static IPolySurfaceEntity[] Unwrap(PolySurface[] o)
        {
            return o.Select(PolySurface.Unwrap).ToArray();
        }
        internal static IPolySurfaceEntity[][] Unwrap(PolySurface[][] o)
        {
            return o.Select(PolySurface.Unwrap).ToArray();
        }
        #endregion

        public override string ToString()
        {
            return "PolySurface";
        }

        internal override void AppendTo(StringBuilder builder)
        {
            builder.Append("PolySurface");
        }
        #endregion
    }
}
