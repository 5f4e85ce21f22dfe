using System.Collections.Generic;
using System.Linq;

using Autodesk.DesignScript.Interfaces;
using Autodesk.DesignScript.Runtime;
using ProtoGeometryGenerator;

namespace Autodesk.DesignScript.Geometry
{
    /// <summary>
    /// Represents a group of connected CoEdges, in 3D and 2D. A Face has at least one Loop,
    /// the outermost Loop, and may have other Loops for holes. 
    /// </summary>
    [Autodesk.DesignScript.Runtime.IsVisibleInDynamoLibrary(false)][GenerateFromInterface(typeof(ILoopEntity), typeof(IGeometryFactory))] 
    public class Loop : DesignScriptEntity
    {
        #region constructor

        internal Loop(ILoopEntity host) : base(host){}

        #endregion

        #region properties
        
        /// <summary>
        /// The as-cast yields null if the host is not an ILoopEntity, and every property then
        /// throws.
        /// </summary>
        internal ILoopEntity LoopEntity { get { return HostImpl as ILoopEntity; } }
        
        /// <summary>
        /// Returns the face the loop belongs to
        /// </summary>
        public Face Face
        {
            get { return Autodesk.DesignScript.Geometry.Face.Wrap(LoopEntity.Face); }
        }

        /// <summary>
        /// Returns an array of co-edges that are members of the loop
        /// </summary>
        public CoEdge[] CoEdges
        {
            // Each read queries the kernel and builds a new array, so callers that loop over it
            // should keep one copy.
            get { return CoEdge.Wrap(LoopEntity.CoEdges); }
        }

        /// <summary>
        /// Returns true if the loop is the external loop of the face, false otherwise
        /// </summary>
        public bool IsExternal
        {
            get { return LoopEntity.IsExternal; }
        }
        
        #endregion

        #region internal members

        
        #region Wrap methods

        internal static Loop Wrap(ILoopEntity host)
        {
            // A null host maps to null, not to a Loop with no host.
            return (host == null) ? null : new Loop(host);
        }

        internal static Loop[] Wrap(ILoopEntity[] hosts)
        {
            // Null entries keep their positions. A null array throws ArgumentNullException.
            return hosts.Select(Wrap).ToArray();
        }

        internal static Loop[][] Wrap(ILoopEntity[][] hosts)
        {
            return hosts.Select(Wrap).ToArray();
        }

        #endregion

        #region Unwrap methods

        internal static ILoopEntity Unwrap(Loop o)
        {
            // Throws on a null Loop.
            return o.LoopEntity;
        }

        internal static ILoopEntity[] Unwrap(IEnumerable<Loop> o)
        {
            return o.Select(Unwrap).ToArray();
        }

        internal static ILoopEntity[] Unwrap(Loop[] o)
        {
            return o.Select(Unwrap).ToArray();
        }

        internal static ILoopEntity[][] Unwrap(Loop[][] o)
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
            // CoEdges are left out of the text. Face and IsExternal are read from the kernel on
            // each call.
            builder.Add("Loop(Face = ", Face)
                   .Add(", IsExternal = ", IsExternal)
                   .Append(")");
        }            

        #endregion
    }
}
