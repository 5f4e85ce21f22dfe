/*
 * Exposes a TSpline face to DesignScript by wrapping a host ITSplineFaceEntity and forwarding each
 * property and Info to it through TSplineFaceEntity. Edges, Vertices and UVNFrame turn the host's
 * entities into wrappers through TSplineEdge.Wrap, TSplineVertex.Wrap and TSplineUVNFrame.Wrap, so
 * each read constructs fresh wrapper objects. The static Wrap and Unwrap overloads convert between
 * host entities and wrappers, and TSplineEdge.AdjacentFaces relies on them. ToString reports
 * Index, Valence and Sides, each read from the host at that moment.
 */
using System.Collections.Generic;
using System.Linq;
using System.Text;

using Autodesk.DesignScript.Interfaces;
using Autodesk.DesignScript.Runtime;

using ProtoGeometryGenerator;

namespace Autodesk.DesignScript.Geometry.TSpline
{
    [GenerateFromInterface(typeof(ITSplineFaceEntity), typeof(IGeometryFactory))]
    public class TSplineFace : Face
    {
        internal TSplineFace(ITSplineFaceEntity host) : base(host)
        {
        }

        /// <summary>
        /// Provides access to the underlying host TSplineFace instance.
        /// </summary>
        internal ITSplineFaceEntity TSplineFaceEntity
        {
            get
            {
                // The as cast yields null when HostImpl is not an ITSplineFaceEntity, and every
                // getter below would then throw NullReferenceException.
                return HostImpl as ITSplineFaceEntity;
            }
        }

        /// <summary>
        /// TSpline Face Edges
        /// </summary>
        [IsVisibleInDynamoLibrary(false)]
        public TSplineEdge[] Edges
        {
            // The array overload of TSplineEdge.Wrap maps each host edge in order and turns null
            // entries into null.
            get { return TSplineEdge.Wrap(TSplineFaceEntity.Edges); }
        }

        /// <summary>
        /// TSpline Face Points
        /// </summary>
        [IsVisibleInDynamoLibrary(false)]
        public TSplineVertex[] Vertices
        {
            get { return TSplineVertex.Wrap(TSplineFaceEntity.Vertices); }
        }

        /// <summary>
        /// Gets the Face’s UVNFrame
        /// </summary>
        public  TSplineUVNFrame UVNFrame
        {
            get { return TSplineUVNFrame.Wrap(TSplineFaceEntity.UVNFrame); }
        }

        /// <summary>
        /// Gets the Face’s Index
        /// </summary>
        public int Index
        {
            get { return TSplineFaceEntity.Index; }
        }

        /// <summary>
        /// Gets the Face’s Valence
        /// </summary>
        public int Valence
        {
            get { return TSplineFaceEntity.Valence; }
        }

        /// <summary>
        /// Gets the Face’s Sides
        /// </summary>
        public int Sides
        {
            get { return TSplineFaceEntity.Sides; }
        }

        /// <summary>
        /// The TSplineFace Info method
        /// </summary>
        [MultiReturn(new[] { "uvnFrame", "index", "valence", "sides" })]
        public Dictionary<string, object> Info()
        {
            var dict = new Dictionary<string, object>();
            // Keys are copied as the host gives them, so {"uvnFrame": frameEntity, "sides": 4}
            // becomes {"uvnFrame": a wrapped TSplineUVNFrame, "sides": 4}.
            var infoDict = TSplineFaceEntity.Info();
            foreach (var KeyValuePair in infoDict)
            {
                switch (KeyValuePair.Key)
                {
                    // Only the frame is a host entity that needs wrapping; every other value
                    // passes through unchanged.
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

        internal static TSplineFace Wrap(ITSplineFaceEntity host)
        {
            // A null host gives null instead of a wrapper.
            return host == null ? null : (new TSplineFace(host));
        }

        internal static TSplineFace[] Wrap(ITSplineFaceEntity[] hosts)
        {
            // Null elements map to null entries through the single-entity Wrap, while a null array
            // makes Select throw ArgumentNullException.
            return (hosts.Select(Wrap)).ToArray();
        }

        internal static TSplineFace[][] Wrap(ITSplineFaceEntity[][] hosts)
        {
            // Select resolves to the array overload for each row, keeping the jagged shape.
            return (hosts.Select(Wrap)).ToArray();
        }

        internal static ITSplineFaceEntity Unwrap(TSplineFace o)
        {
            // There is no null check here, so a null o throws NullReferenceException.
            return o.TSplineFaceEntity;
        }

        internal static ITSplineFaceEntity[] Unwrap(IEnumerable<TSplineFace> o)
        {
            return (o.Select(Unwrap)).ToArray();
        }

        internal static ITSplineFaceEntity[] Unwrap(TSplineFace[] o)
        {
            return (o.Select(Unwrap)).ToArray();
        }

        internal static ITSplineFaceEntity[][] Unwrap(TSplineFace[][] o)
        {
            // Each row is unwrapped by the array overload, keeping the jagged shape.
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
            StringBuilderHelper.Add(builder, "TSplineFace(Index = ", Index);
            StringBuilderHelper.Add(builder,", Valence = ", Valence);
            // The closing parenthesis goes onto the builder returned by the last Add call.
            StringBuilderHelper.Add(builder,", Sides = ", Sides).Append(")");
        }

        #endregion



    }
}
