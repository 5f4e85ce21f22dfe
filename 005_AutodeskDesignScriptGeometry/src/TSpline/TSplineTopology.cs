using System.Collections.Generic;
using System.Linq;
using Autodesk.DesignScript.Interfaces;

namespace Autodesk.DesignScript.Geometry.TSpline
{
    /// <summary>
    /// The topology of a T-spline surface: its T-spline vertices, edges and faces.
    /// </summary>
    public class TSplineTopology : Topology
    {
        internal TSplineTopology(ITSplineTopologyEntity host) : base(host)
        {
        }

        internal ITSplineTopologyEntity TSplineTopologyEntity
        {
            get { return HostImpl as ITSplineTopologyEntity; }
        }

        /// <summary>
        /// The number of T-spline vertices.
        /// </summary>
        public int VerticesCount
        {
            get { return TSplineTopologyEntity.VerticesCount; }
        }

        /// <summary>
        /// The number of T-spline edges.
        /// </summary>
        public int EdgesCount
        {
            get { return TSplineTopologyEntity.EdgesCount; }
        }

        /// <summary>
        /// The number of T-spline faces.
        /// </summary>
        public int FacesCount
        {
            get { return TSplineTopologyEntity.FacesCount; }
        }
    }

    /// <summary>
    /// A vertex of a T-spline surface.
    /// </summary>
    public class TSplineVertex : Vertex
    {
        internal TSplineVertex(ITSplineVertexEntity host) : base(host)
        {
        }

        internal ITSplineVertexEntity TSplineVertexEntity
        {
            get { return HostImpl as ITSplineVertexEntity; }
        }

        internal static TSplineVertex Wrap(ITSplineVertexEntity host)
        {
            return host == null ? null : new TSplineVertex(host);
        }

        internal static TSplineVertex[] Wrap(ITSplineVertexEntity[] hosts)
        {
            return hosts.Select(Wrap).ToArray();
        }

        internal static ITSplineVertexEntity Unwrap(TSplineVertex o)
        {
            return o.TSplineVertexEntity;
        }

        internal static ITSplineVertexEntity[] Unwrap(IEnumerable<TSplineVertex> o)
        {
            return o.Select(Unwrap).ToArray();
        }
    }

    /// <summary>
    /// The frame (position and U, V, N directions) at a T-spline edge or face.
    /// </summary>
    public class TSplineUVNFrame : DesignScriptEntity
    {
        internal TSplineUVNFrame(ITSplineUVNFrameEntity host) : base(host)
        {
        }

        internal static TSplineUVNFrame Wrap(ITSplineUVNFrameEntity host)
        {
            return host == null ? null : new TSplineUVNFrame(host);
        }
    }
}
