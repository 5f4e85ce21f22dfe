using System.Text;
using Autodesk.DesignScript.Interfaces;
using Autodesk.DesignScript.Runtime;

namespace Autodesk.DesignScript.Geometry
{
    public partial class Circle : Curve
    {
        internal ICircleEntity CircleEntity
        {
            get { return HostImpl as ICircleEntity; }
        }

        internal Circle(ICircleEntity host) : base(host)
        {
        }

        internal static new void InitType()
        {
            Geometry.RegisterHostType(typeof(ICircleEntity), host => new Circle(host as ICircleEntity));
        }

        /// <summary>
        /// The center of the circle.
        /// </summary>
        public Point CenterPoint
        {
            get { return Point.Wrap(CircleEntity.CenterPoint); }
        }

        /// <summary>
        /// The radius of the circle.
        /// </summary>
        [Scaling(Scaling.ScalingDimensionEnum.Length)]
        public double Radius
        {
            get { return CircleEntity.Radius * scaleFactor; }
        }

        /// <summary>
        /// Creates a circle in the world XY plane with the given center and radius.
        /// </summary>
        /// <param name="centerPoint">The center of the circle. Defaults to (0,0,0)</param>
        /// <param name="radius">The radius of the circle. Defaults to 1</param>
        /// <returns name="circle">Circle</returns>
        public static Circle ByCenterPointRadius(
            [DefaultArgument("Autodesk.DesignScript.Geometry.Point.ByCoordinates(0, 0, 0)")] Point centerPoint,
            [Scaling(Scaling.ScalingDimensionEnum.Length)] double radius = 1.0)
        {
            CheckArgsForAsmExtents(radius);
            return Wrap(HostFactory.Factory.CircleByCenterPointRadius(Point.Unwrap(centerPoint), radius / scaleFactor));
        }

        internal static Circle Wrap(ICircleEntity host)
        {
            return Wrap(host as IGeometryEntity) as Circle;
        }

        internal static ICircleEntity Unwrap(Circle o)
        {
            return o.CircleEntity;
        }

        internal override void AppendTo(StringBuilder builder)
        {
            builder.Add("Circle(CenterPoint = ", this.CenterPoint).Add(", Radius = ", this.Radius).Append(")");
        }
    }
}
