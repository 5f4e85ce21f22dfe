/*
 * Creates circular arcs through the host geometry layer: each input wrapper is unwrapped into its
 * host entity, the host factory builds the arcs, and the resulting entities are wrapped back as
 * Arc objects.
 */
using ProtoGeometryGenerator;
using Autodesk.DesignScript.Interfaces;

using Dynamo.Graph.Nodes;

namespace Autodesk.DesignScript.Geometry
{
    /// <summary>
    /// Represents a circular arc. 
    /// </summary>
    [GenerateFromInterface(typeof(IArcEntity), typeof(IGeometryFactory))]
    public partial class Arc : Curve
    {
        [NodeCategory("Create")]
        public static Arc[] ByStartEndAndTangencies(
            Point point1, 
            Vector vector1, 
            Point point2, 
            Vector vector2)
        {
            // The factory returns an array, so one call may yield several arcs.
            return Arc.Wrap(
                HostFactory.Factory.ArcByStartEndAndTangencies(
                    Point.Unwrap(point1),
                    Vector.Unwrap(vector1),
                    Point.Unwrap(point2),
                    Vector.Unwrap(vector2)));
        }
    }
}
