/*
 * Wraps an edge host from the geometry kernel and exposes its curve, adjacent faces, end vertices
 * and co-edges as script objects. Each property reads through EdgeEntity, which forces lazy host
 * creation, and wraps a fresh object on every access. The faces and vertices are tracked as
 * children of this edge, while the curve and co-edges are not. Static Wrap and Unwrap convert
 * single items, arrays and jagged arrays between wrappers and hosts.
 */
using System.Collections.Generic;
using System.Linq;
using System.Text;
using Autodesk.DesignScript.Interfaces;
using Autodesk.DesignScript.Runtime;
using ProtoGeometryGenerator;
using Autodesk.DesignScript.Geometry.Core;

namespace Autodesk.DesignScript.Geometry
{
    /// <summary>
    /// Represents edge topology. Edges can be curved.
    /// </summary>
    [GenerateFromInterface(typeof(Autodesk.DesignScript.Interfaces.IEdgeEntity), typeof(Autodesk.DesignScript.Interfaces.IGeometryFactory))]
    public class Edge : DesignScriptEntity
    {
        internal Edge(IEdgeEntity host)
            : base(host)
        {
        }

        internal IEdgeEntity EdgeEntity
        {
            // The host is cast with "as", so a host of another type yields null and the members
            // below then fail.
            get { return this.HostImpl as IEdgeEntity; }
        }

        /// <summary>
        /// Retrieve the underlying curve geometry
        /// </summary>
        public Curve CurveGeometry
        {
            get { return Curve.Wrap(this.EdgeEntity.CurveGeometry); }
        }

        /// <summary>
        /// Retrieve the adjacent faces
        /// </summary>
        public Face[] AdjacentFaces
        {
            // Each read wraps new Face objects and sets this edge as their parent.
            get { return Track(Face.Wrap(this.EdgeEntity.AdjacentFaces)); }
        }

        /// <summary>
        /// Retrieve the start vertex
        /// </summary>
        public Vertex StartVertex
        {
            get { return Track(Vertex.Wrap(this.EdgeEntity.StartVertex)); }
        }

        /// <summary>
        /// Retrieve the end vertex 
        /// </summary>
        public Vertex EndVertex
        {
            get { return Track(Vertex.Wrap(this.EdgeEntity.EndVertex)); }
        }

        [IsVisibleInDynamoLibrary(false)]
        public CoEdge[] CoEdges
        {
            get { return CoEdge.Wrap(this.EdgeEntity.CoEdges); }
        }
        #region internal operations

        /// <summary>
        /// A null host gives null. In the array overloads, null elements become null entries.
        /// </summary>
        internal static Edge Wrap(IEdgeEntity host)
        {
            if (host != null)
            {
                return new Edge(host);
            }

            return null;
        }

        internal static Edge[] Wrap(IEdgeEntity[] hosts)
        {
            return hosts.Select(Wrap).ToArray();
        }

        internal static Edge[][] Wrap(IEdgeEntity[][] hosts)
        {
            return hosts.Select(Wrap).ToArray();
        }

        /// <summary>
        /// A null Edge throws, because EdgeEntity is read on it directly.
        /// </summary>
        internal static IEdgeEntity Unwrap(Edge o)
        {
            return o.EdgeEntity;
        }

        internal static IEdgeEntity[] Unwrap(IEnumerable<Edge> o)
        {
            return o.Select(Unwrap).ToArray();
        }

        internal static IEdgeEntity[] Unwrap(Edge[] o)
        {
            return o.Select(Unwrap).ToArray();
        }

        internal static IEdgeEntity[][] Unwrap(Edge[][] o)
        {
            return o.Select(Unwrap).ToArray();
        }

        #endregion

        public override string ToString()
        {
            StringBuilder builder = GetBuilder();
            AppendTo(builder);
            return builder.ToString();
        }

        internal override void AppendTo(StringBuilder builder)
        {
            // Reading StartVertex and EndVertex here wraps and tracks new vertices each time the
            // edge is printed.
            builder.Add("Edge(StartVertex = ", StartVertex)
                .Add(", EndVertex = ", EndVertex)
                .Append(")");
        }
    }
}
