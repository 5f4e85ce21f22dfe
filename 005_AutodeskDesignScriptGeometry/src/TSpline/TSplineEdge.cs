/*
 * Exposes a TSpline edge to DesignScript by wrapping a host ITSplineEdgeEntity. Each property and
 * Info forward to the host through TSplineEdgeEntity. Any host entity they return becomes a
 * wrapper through the Wrap method of TSplineFace, TSplineVertex or TSplineUVNFrame, so each read
 * builds new wrapper objects. The static Wrap and Unwrap overloads convert between host entities
 * and wrappers, and TSplineFace.Edges uses them. ToString fills a builder through AppendTo, which
 * reads Index, IsBorder and IsManifold from the host.
 */
using System.Collections.Generic;
using System.Linq;
using System.Text;

using Autodesk.DesignScript.Interfaces;
using Autodesk.DesignScript.Runtime;

using ProtoGeometryGenerator;

namespace Autodesk.DesignScript.Geometry.TSpline
{
    [GenerateFromInterface(typeof(ITSplineEdgeEntity), typeof(IGeometryFactory))]
    public class TSplineEdge : Edge
    {
        internal TSplineEdge(ITSplineEdgeEntity host) : base(host)
        {
        }

        /// <summary>
        /// Provides access to the underlying host TSplineEdge instance.
        /// </summary>
        internal ITSplineEdgeEntity TSplineEdgeEntity
        {
            get
            {
                // The as cast yields null when HostImpl is not an ITSplineEdgeEntity, and every
                // getter below would then throw NullReferenceException.
                return HostImpl as ITSplineEdgeEntity;
            }
        }

        /// <summary>
        /// TSpline Edge's Adjacent Faces ( 1 or 2 Faces)
        /// </summary>
        [IsVisibleInDynamoLibrary(false)]
        public TSplineFace[] AdjacentFaces
        {
            get { return TSplineFace.Wrap(TSplineEdgeEntity.AdjacentFaces); }
        }

        /// <summary>
        /// TSpline Edge's StartVertex
        /// </summary>
        [IsVisibleInDynamoLibrary(false)]
        public TSplineVertex StartVertex
        {
            get { return TSplineVertex.Wrap(TSplineEdgeEntity.StartVertex); }
        }

        /// <summary>
        /// TSpline Edge's EndVertex
        /// </summary>
        [IsVisibleInDynamoLibrary(false)]
        public TSplineVertex EndVertex
        {
            get { return TSplineVertex.Wrap(TSplineEdgeEntity.EndVertex); }
        }

        /// <summary>
        /// Gets the edge’s UVNFrame 
        /// </summary>
        public  TSplineUVNFrame UVNFrame
        {
            get { return TSplineUVNFrame.Wrap(TSplineEdgeEntity.UVNFrame); }
        }

        /// <summary>
        /// Gets the edge’s Index 
        /// </summary>
        public int Index
        {
            get { return TSplineEdgeEntity.Index; }
        }

        /// <summary>
        /// Gets the whether TSpline Edge is Border Edge
        /// </summary>
        public bool IsBorder
        {
            get { return TSplineEdgeEntity.IsBorder; }
        }

        /// <summary>
        /// Gets the whether TSpline Edge is Manifold Edge
        /// </summary>
        public bool IsManifold
        {
            get { return TSplineEdgeEntity.IsManifold; }
        }


        /// <summary>
        /// The TSplineEdge Info method
        /// </summary>
        [MultiReturn(new[] { "uvnFrame", "index", "isBorder", "isManifold" })]
        public Dictionary<string, object> Info()
        {
            var dict = new Dictionary<string, object>();
            // The result holds exactly the keys the host returns, so {"uvnFrame": frameEntity,
            // "index": 3} becomes {"uvnFrame": a wrapped TSplineUVNFrame, "index": 3}.
            var infoDict = TSplineEdgeEntity.Info();
            foreach (var KeyValuePair in infoDict)
            {
                switch (KeyValuePair.Key)
                {
                    // Only the frame is a host entity that needs wrapping; every other value is
                    // copied unchanged.
                    case "uvnFrame":
                        dict[KeyValuePair.Key] = TSplineUVNFrame.Wrap(KeyValuePair.Value as ITSplineUVNFrameEntity);
                        break;
                    default:
                        dict[KeyValuePair.Key] = KeyValuePair.Value;
                        break;
                }
            }
            return dict;
        }

        #region Internal Static Methods

        internal static TSplineEdge Wrap(ITSplineEdgeEntity host)
        {
            // A null host gives null rather than a wrapper, so callers must allow for a null edge.
            return host == null ? null : (new TSplineEdge(host));
        }

        internal static TSplineEdge[] Wrap(ITSplineEdgeEntity[] hosts)
        {
            // Each element goes through the single-entity Wrap, so null elements become null
            // entries, while a null array makes Select throw ArgumentNullException.
            return (hosts.Select(Wrap)).ToArray();
        }

        internal static TSplineEdge[][] Wrap(ITSplineEdgeEntity[][] hosts)
        {
            // Here Select resolves to the array overload for each row, so the result keeps the
            // jagged shape of the input.
            return (hosts.Select(Wrap)).ToArray();
        }

        internal static ITSplineEdgeEntity Unwrap(TSplineEdge o)
        {
            // Unlike Wrap, this has no null check, so a null o throws NullReferenceException.
            return o.TSplineEdgeEntity;
        }

        internal static ITSplineEdgeEntity[] Unwrap(IEnumerable<TSplineEdge> o)
        {
            return (o.Select(Unwrap)).ToArray();
        }

        internal static ITSplineEdgeEntity[] Unwrap(TSplineEdge[] o)
        {
            return (o.Select(Unwrap)).ToArray();
        }

        internal static ITSplineEdgeEntity[][] Unwrap(TSplineEdge[][] o)
        {
            // Each row goes through the array overload, keeping the jagged shape.
            return (o.Select(Unwrap)).ToArray();
        }

        #endregion

        #region Object Override (ToString)

        public override string ToString()
        {
            StringBuilder builder = GetBuilder();
            // AppendTo queries the host for each value at the moment ToString is called.
            AppendTo(builder);
            return builder.ToString();
        }

        internal override void AppendTo(StringBuilder builder)
        {
            StringBuilderHelper.Add(builder, "TSplineEdge(Index = ", Index);
            StringBuilderHelper.Add(builder,", IsBorder = ", IsBorder);
            // The closing parenthesis goes onto the builder returned by the last Add call.
            StringBuilderHelper.Add(builder,", IsManifold = ", IsManifold).Append(")");
        }

        #endregion



    }
}
