/*
 * Wraps kernel line entities as Line curves. InitType registers a constructor with Geometry, so
 * wrapping an ILineEntity host builds a Line. ByStartPointEndPoint unwraps both points, has the
 * kernel factory build the line and wraps the result, and Unwrap reads the entity back out.
 */
using System.Collections.Generic;
using System.Linq;
using System.Text;
using Autodesk.DesignScript.Interfaces;

namespace Autodesk.DesignScript.Geometry
{
    /// <summary>
    /// A straight curve between two points.
    /// </summary>
    public class Line : Curve
    {
        internal Line(ILineEntity host) : base(host)
        {
        }

        internal ILineEntity LineEntity
        {
            get { return HostImpl as ILineEntity; }
        }

        internal static new void InitType()
        {
            RegisterHostType(typeof(ILineEntity), host => new Line(host as ILineEntity));
        }

        /// <summary>
        /// Creates a straight line between two points.
        /// </summary>
        /// <param name="startPoint">Line start point</param>
        /// <param name="endPoint">Line end point</param>
        /// <returns name="line">Line from start and end point</returns>
        public static Line ByStartPointEndPoint(Point startPoint, Point endPoint)
        {
            // HostFactory.Factory must be set by the host beforehand, or this throws a
            // NullReferenceException.
            return Wrap(HostFactory.Factory.LineByStartPointEndPoint(Point.Unwrap(startPoint), Point.Unwrap(endPoint)));
        }

        internal static Line Wrap(ILineEntity host)
        {
            // A null host gives null; the cast also gives null if Geometry.Wrap chose a wrapper
            // other than Line.
            return Wrap(host as IGeometryEntity) as Line;
        }

        internal static Line[] Wrap(ILineEntity[] hosts)
        {
            return hosts.Select(Wrap).ToArray();
        }

        internal static ILineEntity Unwrap(Line o)
        {
            // Throws on a null line; gives null if the host is not an ILineEntity.
            return o.LineEntity;
        }

        internal static ILineEntity[] Unwrap(IEnumerable<Line> o)
        {
            return o.Select(Unwrap).ToArray();
        }

        internal override void AppendTo(StringBuilder builder)
        {
            builder.Add("Line(StartPoint = ", StartPoint).Add(", EndPoint = ", EndPoint).Append(")");
        }
    }
}
