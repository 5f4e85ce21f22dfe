// Stand-in for the geometry kernel's factory: builds the plain-arithmetic entities; every other factory call throws NotSupportedException.
using Autodesk.DesignScript.Interfaces;

namespace LibG.Interface
{
    /// <summary>
    /// Factory calls for which FactoryModel has no public method with the same name, parameter
    /// types and a fitting return type throw NotSupportedException in this stub, unlike the
    /// geometry kernel's real factory, which builds those entities.
    /// </summary>
    public static class StandInKernel
    {
        /// <summary>The factory the host hands to the geometry library.</summary>
        public static IGeometryFactory CreateFactory() => StandIn.Create<IGeometryFactory>(new FactoryModel());
    }

    public class FactoryModel
    {
        private static V3 P(IPointEntity p) => V3.Of(p);
        private static Frame F(ICoordinateSystemEntity cs) => FrameModel.Of(cs);
        private static Frame F(IPlaneEntity plane) => FrameModel.Of(plane);
        private static T New<T>(object model) where T : class => StandIn.Create<T>(model);

        public IPointEntity PointOrigin() => Make.Point(V3.Zero);
        public IPointEntity PointByCoordinates(double x, double y) => Make.Point(new V3(x, y, 0));
        public IPointEntity PointByCoordinates(double x, double y, double z) => Make.Point(new V3(x, y, z));
        public IPointEntity PointByCartesianCoordinates(ICoordinateSystemEntity cs, double x, double y, double z) => Make.Point(F(cs).Point(new V3(x, y, z)));

        /// <summary>Angle (degrees) from the X axis in the XY plane, elevation along Z, radius from the Z axis.</summary>
        public IPointEntity PointByCylindricalCoordinates(ICoordinateSystemEntity cs, double angle, double elevation, double radius)
        {
            double a = angle * Math.PI / 180;
            return Make.Point(F(cs).Point(new V3(radius * Math.Cos(a), radius * Math.Sin(a), elevation)));
        }

        /// <summary>Phi (degrees) from the X axis in the XY plane, theta (degrees) up toward the Z axis.</summary>
        public IPointEntity PointBySphericalCoordinates(ICoordinateSystemEntity cs, double phi, double theta, double radius)
        {
            double p = phi * Math.PI / 180, t = theta * Math.PI / 180;
            return Make.Point(F(cs).Point(new V3(radius * Math.Cos(t) * Math.Cos(p), radius * Math.Cos(t) * Math.Sin(p), radius * Math.Sin(t))));
        }

        public IPointEntity[] PointPruneDuplicates(IPointEntity[] points, double tolerance)
        {
            var kept = new List<V3>();
            foreach (var p in points.Select(P))
                if (!kept.Any(k => (k - p).Length <= tolerance))
                    kept.Add(p);
            return Make.Points(kept);
        }

        public IVectorEntity VectorByCoordinates(double x, double y, double z) => Make.Vector(new V3(x, y, z));
        public IVectorEntity VectorByCoordinates(double x, double y, double z, bool normalized) => Make.Vector(normalized ? new V3(x, y, z).Unit : new V3(x, y, z));
        public IVectorEntity VectorByTwoPoints(IPointEntity start, IPointEntity end) => Make.Vector(P(end) - P(start));
        public IVectorEntity VectorXAxis() => Make.Vector(V3.XAxis);
        public IVectorEntity VectorYAxis() => Make.Vector(V3.YAxis);
        public IVectorEntity VectorZAxis() => Make.Vector(V3.ZAxis);
        public IUVEntity UVByCoordinates(double u, double v) => New<IUVEntity>(new UVModel(u, v));

        public IPlaneEntity PlaneXY() => Make.Plane(V3.Zero, V3.ZAxis, V3.XAxis);
        public IPlaneEntity PlaneYZ() => Make.Plane(V3.Zero, V3.XAxis, V3.YAxis);
        public IPlaneEntity PlaneXZ() => Make.Plane(V3.Zero, -V3.YAxis, V3.XAxis);
        public IPlaneEntity PlaneByOriginNormal(IPointEntity origin, IVectorEntity normal) => Make.Plane(P(origin), V3.Of(normal), V3.Of(normal).AnyPerpendicular());
        public IPlaneEntity PlaneByOriginNormalXAxis(IPointEntity origin, IVectorEntity normal, IVectorEntity xAxis) => Make.Plane(P(origin), V3.Of(normal), V3.Of(xAxis));
        public IPlaneEntity PlaneByOriginXAxisYAxis(IPointEntity origin, IVectorEntity xAxis, IVectorEntity yAxis) => Make.Plane(P(origin), V3.Of(xAxis).Cross(V3.Of(yAxis)), V3.Of(xAxis));
        public IPlaneEntity PlaneByThreePoints(IPointEntity origin, IPointEntity planePoint, IPointEntity xAxisPoint)
        {
            V3 o = P(origin), x = P(xAxisPoint) - o;
            return Make.Plane(o, x.Cross(P(planePoint) - o), x);
        }
        public IPlaneEntity PlaneByLineAndPoint(ILineEntity line, IPointEntity point)
        {
            V3 s = P(line.StartPoint), d = P(line.EndPoint) - s;
            return Make.Plane(s, d.Cross(P(point) - s), d);
        }

        public ICoordinateSystemEntity CoordinateSystemIdentity() => Make.Frame(Frame.World);
        public ICoordinateSystemEntity CoordinateSystemByOrigin(double x, double y) => Make.Frame(Frame.Translation(new V3(x, y, 0)));
        public ICoordinateSystemEntity CoordinateSystemByOrigin(double x, double y, double z) => Make.Frame(Frame.Translation(new V3(x, y, z)));
        public ICoordinateSystemEntity CoordinateSystemByOrigin(IPointEntity origin) => Make.Frame(Frame.Translation(P(origin)));
        public ICoordinateSystemEntity CoordinateSystemByPlane(IPlaneEntity plane) => plane.ToCoordinateSystem();
        public ICoordinateSystemEntity CoordinateSystemByOriginVectors(IPointEntity origin, IVectorEntity xAxis, IVectorEntity yAxis)
        {
            // An orthonormal frame: X along xAxis, Y from yAxis made square to X.
            V3 x = V3.Of(xAxis).Unit, z = x.Cross(V3.Of(yAxis)).Unit;
            if (x.IsZero || z.IsZero)
                throw new ArgumentException("The axes are zero or parallel.");
            return Make.Frame(new Frame(P(origin), x, z.Cross(x), z));
        }
        public ICoordinateSystemEntity CoordinateSystemByOriginVectors(IPointEntity origin, IVectorEntity xAxis, IVectorEntity yAxis, IVectorEntity zAxis) =>
            Make.Frame(new Frame(P(origin), V3.Of(xAxis), V3.Of(yAxis), V3.Of(zAxis)));

        /// <summary>Sixteen numbers, row by row, of the matrix that maps row vectors: rows 0-2 are the axes, row 3 the origin.</summary>
        public ICoordinateSystemEntity CoordinateSystemByMatrix(double[] m)
        {
            if (m == null || m.Length != 16)
                throw new ArgumentException("A coordinate system matrix needs 16 numbers.");
            return Make.Frame(new Frame(new V3(m[12], m[13], m[14]), new V3(m[0], m[1], m[2]), new V3(m[4], m[5], m[6]), new V3(m[8], m[9], m[10])));
        }

        /// <summary>A frame with the axes of the given one, moved to the cylindrical coordinates (theta in radians).</summary>
        public ICoordinateSystemEntity CoordinateSystemByCylindricalCoordinates(ICoordinateSystemEntity cs, double radius, double theta, double height)
        {
            var f = F(cs);
            return Make.Frame(f with { O = f.Point(new V3(radius * Math.Cos(theta), radius * Math.Sin(theta), height)) });
        }

        /// <summary>Theta (radians) from the X axis in the XY plane, phi (radians) up toward the Z axis.</summary>
        public ICoordinateSystemEntity CoordinateSystemBySphericalCoordinates(ICoordinateSystemEntity cs, double radius, double theta, double phi)
        {
            var f = F(cs);
            return Make.Frame(f with { O = f.Point(new V3(radius * Math.Cos(phi) * Math.Cos(theta), radius * Math.Cos(phi) * Math.Sin(theta), radius * Math.Sin(phi))) });
        }

        public ILineEntity LineByStartPointEndPoint(IPointEntity start, IPointEntity end) => New<ILineEntity>(new LineModel(P(start), P(end)));
        public IPolyCurveEntity PolyCurveByPoints(IPointEntity[] points, bool connectLastToFirst) => New<IPolyCurveEntity>(new PolylineModel(points.Select(P), connectLastToFirst));
        public IPolygonEntity PolygonByPoints(IPointEntity[] points) => New<IPolygonEntity>(new PolylineModel(points.Select(P), true));
        public IPolygonEntity PolygonRegularPolygon(ICircleEntity circle, int sides)
        {
            if (sides < 3)
                throw new ArgumentException("A polygon needs at least three sides.");
            V3 c = P(circle.CenterPoint), x = P(circle.StartPoint) - c, n = V3.Of(circle.Normal);
            return New<IPolygonEntity>(new PolylineModel(Enumerable.Range(0, sides).Select(i => c + x.Rotate(n, 360.0 * i / sides)), true));
        }
        public IRectangleEntity RectangleByCornerPoints(IPointEntity p1, IPointEntity p2, IPointEntity p3, IPointEntity p4) => RectangleByCornerPoints(new[] { p1, p2, p3, p4 });
        public IRectangleEntity RectangleByCornerPoints(IPointEntity[] points)
        {
            if (points.Length != 4)
                throw new ArgumentException("A rectangle needs four corner points.");
            return New<IRectangleEntity>(new PolylineModel(points.Select(P), true));
        }
        public IRectangleEntity RectangleByWidthLength(double width, double length) => RectangleByWidthLength(Frame.World, width, length);
        public IRectangleEntity RectangleByWidthLength(IPlaneEntity plane, double width, double length) => RectangleByWidthLength(F(plane), width, length);
        public IRectangleEntity RectangleByWidthLength(ICoordinateSystemEntity cs, double width, double length) => RectangleByWidthLength(F(cs), width, length);
        private static IRectangleEntity RectangleByWidthLength(Frame f, double w, double l)
        {
            if (w <= 0 || l <= 0)
                throw new ArgumentException("A rectangle's width and length must be greater than zero.");
            var corners = new[] { new V3(-w / 2, -l / 2, 0), new V3(w / 2, -l / 2, 0), new V3(w / 2, l / 2, 0), new V3(-w / 2, l / 2, 0) };
            return New<IRectangleEntity>(new PolylineModel(corners.Select(f.Point), true));
        }

        public ICircleEntity CircleByCenterPointRadius(IPointEntity center, double radius) => New<ICircleEntity>(new ConicModel(P(center), V3.XAxis, V3.ZAxis, radius, radius));
        public IEllipseEntity EllipseByOriginRadii(IPointEntity origin, double xRadius, double yRadius) => New<IEllipseEntity>(new ConicModel(P(origin), V3.XAxis, V3.ZAxis, xRadius, yRadius));
        public IEllipseEntity EllipseByOriginVectors(IPointEntity origin, IVectorEntity xAxis, IVectorEntity yAxis) =>
            New<IEllipseEntity>(new ConicModel(P(origin), V3.Of(xAxis), V3.Of(xAxis).Cross(V3.Of(yAxis)), V3.Of(xAxis).Length, V3.Of(yAxis).Length));
        public IEllipseEntity EllipseByCoordinateSystemRadii(ICoordinateSystemEntity cs, double xRadius, double yRadius) => Ellipse(F(cs), xRadius, yRadius);
        public IEllipseEntity EllipseByPlaneRadii(IPlaneEntity plane, double xRadius, double yRadius) => Ellipse(F(plane), xRadius, yRadius);
        private static IEllipseEntity Ellipse(Frame f, double rx, double ry) => New<IEllipseEntity>(new ConicModel(f.O, f.X, f.Z, rx, ry));
        public IEllipseArcEntity EllipseArcByPlaneRadiiAngles(IPlaneEntity plane, double xRadius, double yRadius, double startAngle, double sweepAngle)
        {
            var f = F(plane);
            return New<IEllipseArcEntity>(new ConicModel(f.O, f.X, f.Z, xRadius, yRadius, startAngle, sweepAngle));
        }

        /// <summary>Turns about the axis from the start point, rising one pitch a full turn.</summary>
        public IHelixEntity HelixByAxis(IPointEntity axisPoint, IVectorEntity axisDirection, IPointEntity startPoint, double pitch, double angleTurns)
        {
            V3 a = P(axisPoint), d = V3.Of(axisDirection).Unit, s = P(startPoint);
            var foot = a + d * d.Dot(s - a);
            double r = (s - foot).Length;
            return New<IHelixEntity>(new ConicModel(foot, s - foot, d, r, r, 0, angleTurns, pitch * angleTurns / 360));
        }

        public ISphereEntity SphereByCenterPointRadius(IPointEntity center, double radius) => New<ISphereEntity>(new SphereModel(P(center), radius));
        public IConeEntity ConeByPointsRadius(IPointEntity start, IPointEntity end, double radius) => New<IConeEntity>(new ConeModel(P(start), P(end), radius, 0));
        public IConeEntity ConeByPointsRadii(IPointEntity start, IPointEntity end, double startRadius, double endRadius) => New<IConeEntity>(new ConeModel(P(start), P(end), startRadius, endRadius));
        public IConeEntity ConeByCoordinateSystemHeightRadius(ICoordinateSystemEntity cs, double height, double radius) => ConeByCoordinateSystemHeightRadii(cs, height, radius, 0);
        public IConeEntity ConeByCoordinateSystemHeightRadii(ICoordinateSystemEntity cs, double height, double startRadius, double endRadius)
        {
            var f = F(cs);
            return New<IConeEntity>(new ConeModel(f.O, f.O + f.Z.Unit * height, startRadius, endRadius));
        }
        public ICylinderEntity CylinderByPointsRadius(IPointEntity start, IPointEntity end, double radius) => New<ICylinderEntity>(new ConeModel(P(start), P(end), radius, radius));
        public ICylinderEntity CylinderByRadiusHeight(ICoordinateSystemEntity cs, double radius, double height)
        {
            var f = F(cs);
            return New<ICylinderEntity>(new ConeModel(f.O, f.O + f.Z.Unit * height, radius, radius));
        }

        public IMeshEntity MeshByVerticesAndIndices(IPointEntity[] vertices, IEnumerable<int> indices) => New<IMeshEntity>(new MeshModel(vertices.Select(P).ToArray(), indices.ToArray()));
        public IMeshEntity MeshByPointsIndices(IPointEntity[] points, IEnumerable<int> indices) => MeshByVerticesAndIndices(points, indices);
    }
}
