using System.Collections.Generic;
using System.Text;
using System.Linq;
using Autodesk.DesignScript.Runtime;
using CoreGeometry = Autodesk.DesignScript.Interfaces;

namespace Autodesk.DesignScript.Geometry
{
    /// <summary>
    /// Represents a topological body face
    /// </summary>
    [ProtoGeometryGenerator.GenerateFromInterface(typeof(CoreGeometry.IFaceEntity), typeof(CoreGeometry.IGeometryFactory))]
    public class Face : DesignScriptEntity
    {
        internal CoreGeometry.IFaceEntity FaceEntity
        {
            get
            {
                // This is null when the host is not an IFaceEntity, and every member below
                // dereferences it without a check.
                return HostImpl as CoreGeometry.IFaceEntity;
            }
        }

        #region public properties

        /// <summary>
        /// The property returns an array of edges that bound this Face.
        /// </summary>
        public Edge[] Edges
        {
            get
            {
                // Track is applied to the edges and vertices but not to the loops, so only the
                // first two are registered with this face.
                return Track(Edge.Wrap(FaceEntity.Edges));
            }
        }

        /// <summary>
        /// The property returns an array of vertices that bound this Face.
        /// </summary>
        public Vertex[] Vertices
        {
            get
            {
                return Track(Vertex.Wrap(FaceEntity.Vertices));
            }
        }

        /// <summary>
        /// The property returns an array of Loops that compose this Face. The first is always the outer loop.
        /// </summary>
        [IsVisibleInDynamoLibrary(false)]
        public Loop[] Loops
        {
            get
            {
                // The loops are returned untracked, and by the documented contract the outer loop
                // comes first.
                return Loop.Wrap(FaceEntity.Loops);
            }
        }

        #endregion

        #region public members

        /// <summary>
        /// This method return the underlying geometry for this Face. The underlying geometry should be one of the <see cref="Surface">Surface types.</see>
        /// </summary>
        /// <returns name="Surface">The underlying geometry on which this Face lies.</returns>
        public Surface SurfaceGeometry()
        {
            // This can return null when the kernel gives no surface, because Surface.Wrap is
            // handed the kernel result as is.
            return Surface.Wrap(FaceEntity.SurfaceGeometry());
        }

        #endregion

        internal Face(CoreGeometry.IFaceEntity host)
            : base(host)
        {
        }

        #region Wrap/Unwrap methods

        internal static Face Wrap(CoreGeometry.IFaceEntity host)
        {
            // A null host gives a null Face, so wrapped arrays keep their null entries and their
            // length.
            if (host != null)
                return new Face(host);
            return null;
        }

        internal static Face[] Wrap(CoreGeometry.IFaceEntity[] hosts)
        {
            return hosts.Select(Wrap).ToArray();
        }

        internal static Face[][] Wrap(CoreGeometry.IFaceEntity[][] hosts)
        {
            return hosts.Select(Wrap).ToArray();
        }

        internal static CoreGeometry.IFaceEntity Unwrap(Face o)
        {
            // A null Face throws here, and no null comes back.
            return o.FaceEntity;
        }

        internal static CoreGeometry.IFaceEntity[] Unwrap(IEnumerable<Face> o)
        {
            return o.Select(Unwrap).ToArray();
        }

        internal static CoreGeometry.IFaceEntity[] Unwrap(Face[] o)
        {
            return o.Select(Unwrap).ToArray();
        }

        internal static CoreGeometry.IFaceEntity[][] Unwrap(Face[][] o)
        {
            return o.Select(Unwrap).ToArray();
        }

        #endregion

        #region To String
        /// <summary>
        /// Return the human readable string representation of this face
        /// </summary>
        /// <returns></returns>
        public override string ToString()
        {
            // The text is fixed, so faces cannot be told apart by their string form.
            return "Face";
        }

        internal override void AppendTo(StringBuilder builder)
        {
            // This matches ToString, so a face nested inside another entity's text also prints
            // only "Face".
            builder.Append("Face");
        }

        #endregion
    }
}
