/*
 * Maps a Vector to its host entity and passes null through as null.
 */
using Autodesk.DesignScript.Interfaces;
using Autodesk.DesignScript.Runtime;

namespace Autodesk.DesignScript.Geometry
{
    public partial class Vector
    {
        internal static IVectorEntity Unwrap(Vector o)
        {
            return o?.VectorEntity;
        }
    }
}
