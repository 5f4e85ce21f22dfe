using System.Collections.Generic;
using System.Linq;
using Autodesk.DesignScript.Interfaces;

namespace Autodesk.DesignScript.Geometry
{
    /// <summary>
    /// An axis-aligned box that holds a mesh.
    /// </summary>
    public class BoundingBox : DesignScriptEntity
    {
        internal BoundingBox(IBoundingBoxEntity host) : base(host)
        {
        }

        internal static BoundingBox Wrap(IBoundingBoxEntity host)
        {
            return host == null ? null : new BoundingBox(host);
        }
    }

    /// <summary>
    /// The three or four vertex indices of one mesh face.
    /// </summary>
    public class IndexGroup : DesignScriptEntity
    {
        internal IndexGroup(IIndexGroupEntity host) : base(host)
        {
        }

        internal IIndexGroupEntity IndexGroupEntity
        {
            get { return HostImpl as IIndexGroupEntity; }
        }

        internal static IndexGroup Wrap(IIndexGroupEntity host)
        {
            return host == null ? null : new IndexGroup(host);
        }

        internal static IndexGroup[] Wrap(IIndexGroupEntity[] hosts)
        {
            return hosts.Select(Wrap).ToArray();
        }

        internal static IIndexGroupEntity Unwrap(IndexGroup o)
        {
            return o.IndexGroupEntity;
        }

        internal static IIndexGroupEntity[] Unwrap(IEnumerable<IndexGroup> o)
        {
            return o.Select(Unwrap).ToArray();
        }
    }

    /// <summary>
    /// One face read from a mesh file: for each of its points the index of a vertex, and of a
    /// texture coordinate and a normal where the file gives them (-1 where it does not).
    /// </summary>
    internal class MeshFace
    {
        public int[] VertexIndices { get; private set; }
        public int[] TextureIndices { get; private set; }
        public int[] NormalIndices { get; private set; }

        public static MeshFace CreateFace(int pointCount)
        {
            return new MeshFace
            {
                VertexIndices = Enumerable.Repeat(-1, pointCount).ToArray(),
                TextureIndices = Enumerable.Repeat(-1, pointCount).ToArray(),
                NormalIndices = Enumerable.Repeat(-1, pointCount).ToArray(),
            };
        }

        public void AddFacePoint(int vertexIndex, int textureIndex, int normalIndex, int position)
        {
            VertexIndices[position] = vertexIndex;
            TextureIndices[position] = textureIndex;
            NormalIndices[position] = normalIndex;
        }

        public void AddFacePoint(int vertexIndex, int position)
        {
            VertexIndices[position] = vertexIndex;
        }
    }
}
