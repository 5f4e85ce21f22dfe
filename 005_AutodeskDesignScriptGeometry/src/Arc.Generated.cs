/*
 * InitType registers an Arc constructor with Geometry, so Geometry.Wrap turns kernel IArcEntity
 * hosts into Arc wrappers.
 */
using System.Linq;
using Autodesk.DesignScript.Interfaces;

namespace Autodesk.DesignScript.Geometry
{
    public partial class Arc : Curve
    {
        internal Arc(IArcEntity host) : base(host)
        {
        }

        internal static new void InitType()
        {
            Geometry.RegisterHostType(typeof(IArcEntity), host => new Arc(host as IArcEntity));
        }

        internal static Arc Wrap(IArcEntity host)
        {
            // Via Geometry.Wrap; the cast gives null if a wrapper other than Arc is chosen.
            return Wrap(host as IGeometryEntity) as Arc;
        }

        internal static Arc[] Wrap(IArcEntity[] hosts)
        {
            return hosts.Select(Wrap).ToArray();
        }
    }
}
