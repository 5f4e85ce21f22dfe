using Autodesk.DesignScript.Interfaces;
using ProtoGeometryGenerator;
using System.Collections.Generic;
using System.Linq;
using System.Text;
namespace Autodesk.DesignScript.Geometry
{
    /// <summary>
    /// Represents a topological edge when used in the context of a
    /// <see cref="Loop"/>, and bounds a face.
    /// </summary>
    [Autodesk.DesignScript.Runtime.IsVisibleInDynamoLibrary(false)]
    [GenerateFromInterface(typeof(ICoEdgeEntity), typeof(IGeometryFactory))]
    public partial class CoEdge : DesignScriptEntity
    {
        /// <summary>
        /// Used to construct this type from a host object
        /// </summary>
        /// <param name="host"></param>
        internal CoEdge(ICoEdgeEntity host) : base(host)
        {
        }
        /// <summary>
        /// The implementation entity object jointly implemented by this instance and others.
        /// </summary>
        internal ICoEdgeEntity CoEdgeEntity
        {
            get
            {
                // The "as" cast yields null rather than throwing when the host is some other
                // entity type, so every property below would then fail with a null reference on
                // first use.
                return HostImpl as ICoEdgeEntity;
            }
        }
        /// <summary>
        /// CoEdges are oriented along their boundary Loops.
        /// </summary>
        /// <returns>The preceding CoEdge along the boundary orientation of this CoEdge's Loop,
        /// or null if this CoEdge is the start of an open Loop</returns>
        public CoEdge Previous
        {
            get
            {
                // Wrap maps a null host to null, so the open-loop start comes back as null here
                // and no wrapper is ever built around nothing.
                return CoEdge.Wrap(CoEdgeEntity.Previous);
            }
        }
        /// <summary>
        /// CoEdges are oriented along their boundary Loops.
        /// </summary>
        /// <returns>The succeeding CoEdge along the boundary orientation of this CoEdge's Loop,
        /// or null if this CoEdge is the end of an open Loop</returns>
        public CoEdge Next
        {
            get
            {
                return CoEdge.Wrap(CoEdgeEntity.Next);
            }
        }
        /// <summary>
        /// CoEdges are oriented along their boundary Loops.
        /// Two CoEdges are partners if they follow the same path between end Vertices.
        /// </summary>
        /// <returns>The other CoEdge that is a partner of this CoEdge,
        /// or null if this is an open Loop or the Loop is part of a Wire (<see cref="Topology"/> with no face)</returns>
        public CoEdge Partner
        {
            get
            {
                // A null partner from the host passes through Wrap as null. Callers must check for
                // it on open loops and wires.
                return CoEdge.Wrap(CoEdgeEntity.Partner);
            }
        }
        /// <summary>
        /// The underlying Edge of a CoEdge
        /// </summary>
        public Autodesk.DesignScript.Geometry.Edge Edge
        {
            get
            {
                return Autodesk.DesignScript.Geometry.Edge.Wrap(CoEdgeEntity.Edge);
            }
        }
        /// <summary>
        /// The Loop that contains a CoEdge
        /// </summary>
        public Autodesk.DesignScript.Geometry.Loop Loop
        {
            get
            {
                return Autodesk.DesignScript.Geometry.Loop.Wrap(CoEdgeEntity.Loop);
            }
        }
        /// <summary>
        /// The starting vertex of the CoEdge
        /// </summary>
        public Autodesk.DesignScript.Geometry.Vertex StartVertex
        {
            get
            {
                return Autodesk.DesignScript.Geometry.Vertex.Wrap(CoEdgeEntity.StartVertex);
            }
        }
        /// <summary>
        /// The ending vertex of the CoEdge
        /// </summary>
        public Autodesk.DesignScript.Geometry.Vertex EndVertex
        {
            get
            {
                return Autodesk.DesignScript.Geometry.Vertex.Wrap(CoEdgeEntity.EndVertex);
            }
        }
        /// <summary>
        /// This returns true when the starting vertex of a CoEdge (that defines its orientation) differs from the starting vertex of the underlying Edge.
        /// </summary>
        public bool Reversed
        {
            get
            {
                // This is read straight from the host with no scaling, since it is a flag and not
                // a length.
                return CoEdgeEntity.Reversed;
            }
        }
        /// <summary>
        /// The optional parameter-space Nurbs curve called p-curve
        /// which defines this coedges running in the parent
        /// surface's parameter space, SSI intersection curves don't have
        /// p-curves and return null
        /// </summary>
        public Curve ParameterCurve
        {
            get
            {
                // May be null for curves that have no parameter-space form, and Wrap passes that
                // null through unchanged.
                return Curve.Wrap(CoEdgeEntity.ParameterCurve);
            }
        }
    }
    #region RTF

    /// <summary>
    /// Represents a topological edge when used in the context of a
    /// <see cref="Loop"/>, and bounds a face.
    /// </summary>
    public partial class CoEdge
    {
        #region Wrapper conversion utilities
        internal static CoEdge Wrap(ICoEdgeEntity host)
        {
            // This is the only Wrap overload that checks for null. Each call creates a new
            // wrapper, so two wrappers around the same host are separate objects.
            return host == null ? null : new CoEdge(host);
        }
        internal static CoEdge[] Wrap(ICoEdgeEntity[] hosts)
        {
            CoEdge[] result;
            // A null array throws here, but null elements inside it become null entries through
            // the single-item Wrap.
            result = hosts.Select(Wrap).ToArray();
            
            return result;
        }
        internal static CoEdge[][] Wrap(ICoEdgeEntity[][] hosts)
        {
            CoEdge[][] result;
            result = hosts.Select(Wrap).ToArray();
            
            return result;
        }
        internal static ICoEdgeEntity Unwrap(CoEdge o)
        {
            // There is no null check, so a null CoEdge throws instead of mapping to a null host.
            return o.CoEdgeEntity;
        }
        internal static ICoEdgeEntity[] Unwrap(IEnumerable<CoEdge> o)
        {
            return o.Select(Unwrap).ToArray();
        }
        internal static ICoEdgeEntity[] Unwrap(CoEdge[] o)
        {
            return o.Select(Unwrap).ToArray();
        }
        internal static ICoEdgeEntity[][] Unwrap(CoEdge[][] o)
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
          // Each Add reads a property, so printing one CoEdge builds two new Vertex wrappers.
          builder.Add("CoEdge(StartVertex = ", this.StartVertex).Add(", EndVertex = ", this.EndVertex).Add(", Reversed = ", this.Reversed).Append(")");
        }
    }
    #endregion
}
