using ProtoGeometryGenerator;
using Autodesk.DesignScript.Interfaces;

namespace Autodesk.DesignScript.Geometry
{
    [GenerateFromInterface(typeof(ICircleEntity), typeof(IGeometryFactory))]
    public partial class Circle : Curve
    {
    }


}
