using System.Collections.Generic;
using System.Linq;
using System.Text;
using Autodesk.DesignScript.Geometry;
using Autodesk.DesignScript.Interfaces;
using Autodesk.DesignScript.Runtime;
using static Autodesk.DesignScript.Runtime.Scaling;

namespace Autodesk.DesignScript.Geometry
{
    /// <summary>
    /// A Polygon whose host is an IRectangleEntity. Width and Height are returned in document
    /// units.
    /// </summary>
    [ProtoGeometryGenerator.GenerateFromInterface(type: typeof(IRectangleEntity), factoryType: typeof(IGeometryFactory))]
    public class Rectangle : Polygon
    {
        #region host
        internal Rectangle(IRectangleEntity host) : base(host)
        {
        }
        /// <summary>
        /// This is null when the host is not an IRectangleEntity. Width and Height would then
        /// throw, and so would ToString and AppendTo, which read them.
        /// </summary>
        internal IRectangleEntity RectangleEntity => this.HostImpl as IRectangleEntity;

        /// <summary>
        /// Returns the scaled dimensions of the instance
        /// </summary>
        [Scaling(ScalingDimensionEnum.Length)]
        public double Width
        {
            get
            {
                // The host width is in internal units. For example, 3 with scaleFactor 10 returns
                // 30.
                return RectangleEntity.Width * DesignScriptEntity.scaleFactor;
            }
        }

        /// <summary>
        /// Returns the scaled dimensions of the instance
        /// </summary>
        [Scaling(ScalingDimensionEnum.Length)]
        public double Height
        {
            get
            {
                // Uses the same linear conversion as Width.
                return RectangleEntity.Height * DesignScriptEntity.scaleFactor;
            }
        }
        internal static void InitType()
        {
            RegisterHostType(typeof(IRectangleEntity), (IGeometryEntity host) => new Rectangle(host as IRectangleEntity));
        }
        #region static constructors/methods

        public static Rectangle ByCornerPoints(IEnumerable<Point> points)
        {
            return Rectangle.Wrap(HostFactory.Factory.RectangleByCornerPoints(Point.Unwrap(points)));
        }

        /// <summary>
        /// Constructs a Rectangle Surface from four corner points.
        /// </summary>
        /// <param name="p1">Corner point 1.</param>
        /// <param name="p2">Corner point 2.</param>
        /// <param name="p3">Corner point 3.</param>
        /// <param name="p4">Corner point 4.</param>
        /// <returns name="rectangleSurface">Rectangle.</returns>
        public static Rectangle ByCornerPoints(Point p1, Point p2, Point p3, Point p4)
        {
            return Rectangle.Wrap(HostFactory.Factory.RectangleByCornerPoints(Point.Unwrap(p1), Point.Unwrap(p2), Point.Unwrap(p3), Point.Unwrap(p4)));       
        }

        /// <summary>
        /// Create a rectangle froma width and length.
        /// </summary>
        /// <param name="width">Width of rectangle surface.</param>
        /// <param name="length">Length of rectangle surface.</param>
        /// <returns name="rectangleSurface">Rectangle.</returns>
        public static Rectangle ByWidthLength( [Scaling(ScalingDimensionEnum.Length)]double width = 1, [Scaling(ScalingDimensionEnum.Length)]double length = 1)
        {
            // The check runs on the caller's values before conversion. Both are then divided by
            // scaleFactor, so width 2 and length 4 with scaleFactor 10 reach the host as 0.2 and
            // 0.4. The defaults of 1 are also in document units.
            DesignScriptEntity.CheckArgsForAsmExtents(width, length);

            return Rectangle.Wrap(HostFactory.Factory.RectangleByWidthLength(width / DesignScriptEntity.scaleFactor, length / DesignScriptEntity.scaleFactor));
        }

        /// <summary>
        /// Create a rectangle from a plane, width and length.
        /// </summary>
        /// <param name="plane">Plane of rectangle surface.</param>
        /// <param name="width">Width of rectangle surface.</param>
        /// <param name="length">Length of rectangle surface.</param>
        /// <returns name="rectangleSurface">Rectangle.</returns>
        public static Rectangle ByWidthLength(Plane plane, [Scaling(ScalingDimensionEnum.Length)]double width = 1, [Scaling(ScalingDimensionEnum.Length)]double length = 1)
        {
            // Uses the same check-then-divide order; the plane is passed through unchanged.
            DesignScriptEntity.CheckArgsForAsmExtents(width, length);
            return Rectangle.Wrap(HostFactory.Factory.RectangleByWidthLength(Plane.Unwrap(plane), width / DesignScriptEntity.scaleFactor, length / DesignScriptEntity.scaleFactor));
        }

        /// <summary>
        /// Create a rectangle by a coordinate system, width and length. 
        /// </summary>
        /// <param name="coordinateSystem">coordinateSystem of rectangle surface</param>
        /// <param name="width">Width of rectangle surface.</param>
        /// <param name="length">Length of rectangle surface.</param>
        public static Rectangle ByWidthLength( [Autodesk.DesignScript.Runtime.DefaultArgument("Autodesk.DesignScript.Geometry.CoordinateSystem.ByOrigin(0, 0, 0)")] CoordinateSystem coordinateSystem, [Scaling(ScalingDimensionEnum.Length)]double width = 1, [Scaling(ScalingDimensionEnum.Length)]double length = 1)
        {
            // Uses the same check-then-divide order as the other overloads, with the coordinate
            // system passed through unchanged.
            DesignScriptEntity.CheckArgsForAsmExtents(width, length);

            return Rectangle.Wrap(HostFactory.Factory.RectangleByWidthLength(CoordinateSystem.Unwrap(coordinateSystem), width / DesignScriptEntity.scaleFactor, length / DesignScriptEntity.scaleFactor));
        }

      

        #endregion
        #region internal

        internal static Rectangle Wrap(IRectangleEntity host)
        {
            // A null host gives a null result rather than an exception.
            if (host == null)
                return null;

            // Built directly, not through the registered factory.
            return new Rectangle(host);
        }
        internal static Rectangle[] Wrap(IRectangleEntity[] hosts)
        {
            return hosts.Select(Rectangle.Wrap).ToArray();
        }
        internal static Rectangle[][] Wrap(IRectangleEntity[][] hosts)
        {
            // Each row binds to the single-array overload.
            return hosts.Select(Rectangle.Wrap).ToArray();
        }
        internal static IRectangleEntity Unwrap(Rectangle o)
        {
            // o must not be null because it is dereferenced directly.
            return o.RectangleEntity;
        }
        internal static IRectangleEntity[] Unwrap(IEnumerable<Rectangle> o)
        {
            return o.Select(Rectangle.Unwrap).ToArray();
        }
        internal static IRectangleEntity[] Unwrap(Rectangle[] o)
        {
            return o.Select(Rectangle.Unwrap).ToArray();
        }
        internal static IRectangleEntity[][] Unwrap(Rectangle[][] o)
        {
            return o.Select(Rectangle.Unwrap).ToArray();
        }
        #endregion

        public override string ToString()
        {
            StringBuilder stringBuilder = DesignScriptEntity.GetBuilder();
            // AppendTo reads the already scaled Width and Height, so the text shows document
            // units.
            this.AppendTo(stringBuilder);

            return stringBuilder.ToString();
        }

        internal override void AppendTo(StringBuilder builder)
        {
            builder.
              Add("Rectangle(Width = ", this.Width).
              Add(", Height = ", this.Height).
              Append(")");
        }
        #endregion
    }

}
