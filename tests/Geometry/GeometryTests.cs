using Autodesk.DesignScript.Geometry;
using Autodesk.DesignScript.Geometry.TSpline;
using DynamoServices;
using LibG.Interface;

namespace Tests.Geometry;

// One class: the library's scale factor, kernel factory and log events are process-wide.
public class GeometryTests
{
    /// <summary>
    /// Tolerance for results that have a closed form; the ellipse and the large-coordinate area use
    /// looser ones.
    /// </summary>
    private const double Eps = 1e-9;

    public GeometryTests()
    {
        HostFactory.Factory = StandInKernel.CreateFactory();
        HostFactory.Instance.ScaleFactor = 1;
    }

    /// <summary>
    /// The listener is removed in finally, so a throwing action cannot leave it attached for later
    /// tests.
    /// </summary>
    private static List<string> Logged(Action action)
    {
        var messages = new List<string>();
        Action<string> listener = messages.Add;
        LogWarningMessageEvents.LogInfoMessage += listener;
        try { action(); }
        finally { LogWarningMessageEvents.LogInfoMessage -= listener; }
        return messages;
    }

    [Fact]
    public void PointsVectorsUVsAndPlanes()
    {
        var a = Point.ByCoordinates(1, 2, 3);
        var v = Vector.ByTwoPoints(a, Point.ByCoordinates(4, 6, 3));
        Assert.Equal(5, v.Length, Eps);
        // (3,4,0) × (0,0,1) = (4·1 − 0·0, 0·0 − 3·1, 0) = (4, −3, 0).
        var c = v.Cross(Vector.ZAxis());
        Assert.Equal((4.0, -3.0, 0.0), (c.X, c.Y, c.Z));
        Assert.Equal(0, c.Dot(v), Eps);
        Assert.Equal(Point.ByCoordinates(4, 6, 3), a.Add(v));
        Assert.Equal(0.25, UV.ByCoordinates(0.25, 0.5).U);
        var plane = Plane.ByThreePoints(a, Point.ByCoordinates(1, 3, 3), Point.ByCoordinates(2, 2, 3));
        Assert.Equal(1, plane.Normal.Z, Eps);
        Assert.Equal(1, plane.XAxis.X, Eps);
    }

    [Fact]
    public void CoordinateSystemsMapAndCompose()
    {
        // Rotating 90° about Z through the origin moves the origin to (0,10,0), X to +Y and Y to
        // −X. Local (1,2,3) therefore maps to (0,10,0) + (0,1,0) + 2·(−1,0,0) + (0,0,3) =
        // (−2,11,3), rounded to absorb the rotation's floating residue.
        var cs = CoordinateSystem.ByOrigin(10, 0, 0).Rotate(Point.Origin(), Vector.ZAxis(), 90);
        var p = Point.ByCartesianCoordinates(cs, 1, 2, 3);
        Assert.Equal((-2.0, 11.0, 3.0), (Math.Round(p.X, 9), Math.Round(p.Y, 9), p.Z));
        Assert.True(cs.PostMultiplyBy(cs.Inverse()).IsEqualTo(CoordinateSystem.Identity()));
        Assert.True(cs.IsUniscaledOrtho);
        var scaled = CoordinateSystem.Identity().Scale(2, 2, 3);
        // Determinant 2·2·3 = 12; the unequal scales mean it is not uniscaled.
        Assert.Equal(12, scaled.Determinant, Eps);
        Assert.False(scaled.IsUniscaledOrtho);
    }

    [Fact]
    public void CurvesMeasureThemselves()
    {
        var line = Line.ByStartPointEndPoint(Point.ByCoordinates(0, 0, 0), Point.ByCoordinates(3, 4, 0));
        Assert.Equal(5, line.Length, Eps);
        Assert.Equal(Point.ByCoordinates(1.5, 2, 0), line.PointAtParameter(0.5));
        var circle = Circle.ByCenterPointRadius(Point.Origin(), 2);
        Assert.Equal(4 * Math.PI, circle.Length, Eps);
        // A regular hexagon on a circle of radius 2 has sides of 2, so its perimeter is 12.
        var hexagon = Polygon.RegularPolygon(circle, 6);
        Assert.Equal(12, hexagon.Length, 1e-9);
        Assert.True(hexagon.ContainmentTest(Point.ByCoordinates(0.5, 0.5, 0)));
        var rectangle = Rectangle.ByWidthLength(3, 2);
        // Length is the perimeter, 2·(3+2) = 10.
        Assert.Equal((3.0, 2.0, 10.0), (rectangle.Width, rectangle.Height, rectangle.Length));
        // An ellipse perimeter has no closed form, hence the looser tolerance.
        Assert.Equal(9.688448220547675, Ellipse.ByOriginRadii(Point.Origin(), 2, 1).Length, 1e-4);
        // Radius 1, pitch 2 and 720°, i.e. two turns. Each turn is √((2π)² + 2²) long.
        var helix = Helix.ByAxis(Point.Origin(), Vector.ZAxis(), Point.ByCoordinates(1, 0, 0), 2, 720);
        Assert.Equal(2 * Math.Sqrt(4 * Math.PI * Math.PI + 4), helix.Length, 1e-9);
        var error = Assert.Throws<NotSupportedException>(() => NurbsCurve.ByPoints(new[] { Point.Origin(), Point.ByCoordinates(1, 1, 0) }));
        Assert.Contains("needs the geometry kernel", error.Message);
    }

    [Fact]
    public void SolidsMeasureThemselvesAndOtherSurfacesNeedTheKernel()
    {
        var sphere = Sphere.ByCenterPointRadius(Point.Origin(), 3);
        // For r = 3, volume 4/3·π·27 and area 4·π·9 both equal 36π.
        Assert.Equal(36 * Math.PI, sphere.Volume, Eps);
        Assert.Equal(36 * Math.PI, sphere.Area, Eps);
        var cylinder = Cylinder.ByPointsRadius(Point.Origin(), Point.ByCoordinates(0, 0, 2), 1);
        Assert.Equal((1.0, 2.0), (cylinder.Radius, cylinder.Height));
        Assert.Equal(2 * Math.PI, cylinder.Volume, Eps);
        var cone = Cone.ByPointsRadii(Point.Origin(), Point.ByCoordinates(0, 0, 3), 2, 1);
        // Frustum π·h/3·(R² + Rr + r²) = π·3/3·(4 + 2 + 1) = 7π; RadiusRatio is 1/2.
        Assert.Equal(7 * Math.PI, cone.Volume, Eps);
        Assert.Equal(0.5, cone.RadiusRatio);
        var circle = Circle.ByCenterPointRadius(Point.Origin(), 1);
        Assert.Throws<NotSupportedException>(() => Surface.ByPatch(circle));
        Assert.Throws<NotSupportedException>(() => TSplineInitialSymmetry.ByAxial(false, false, false));
    }

    [Fact]
    public void MeshesMeasureThemselvesAndLogTheirPrecisionNote()
    {
        // Unit corner tetrahedron: volume 1/6. The area is three right triangles of 1/2 plus an
        // equilateral face of side √2, which is √3/2.
        var corners = new[] { Point.Origin(), Point.ByCoordinates(1, 0, 0), Point.ByCoordinates(0, 1, 0), Point.ByCoordinates(0, 0, 1) };
        Mesh mesh = null;
        // Each triple of indices is one face, four faces in all.
        var log = Logged(() => mesh = Mesh.ByPointsIndices(corners, new[] { 0, 2, 1, 0, 1, 3, 0, 3, 2, 1, 2, 3 }));
        Assert.Contains("single precision", Assert.Single(log));
        Assert.Equal((4, 4, 6), (mesh.VertexCount, mesh.TriangleCount, mesh.EdgeCount));
        Assert.Equal(1.0 / 6, mesh.Volume, Eps);
        Assert.Equal(1.5 + Math.Sqrt(3) / 2, mesh.Area, Eps);
    }

    [Fact]
    public void ScaleFactorRoundTripsAndMovesTheExtents()
    {
        // The scale factor is process-wide, so finally restores 1 for the other tests.
        try
        {
            HostFactory.Instance.ScaleFactor = 10;
            Point p = null;
            // At scale factor 10 this coordinate logs nothing, while 20000 at scale 1 logs a
            // warning.
            Assert.Empty(Logged(() => p = Point.ByCoordinates(25, 20000, 0)));
            Assert.Equal((25.0, 20000.0), (p.X, p.Y));
            // Area/4 = π·25² even at a large coordinate, with a wider tolerance.
            Assert.Equal(25 * 25 * Math.PI, Sphere.ByCenterPointRadius(p, 25).Area / 4, 1e-6);
            Assert.Equal(5, Vector.ByTwoPoints(Point.Origin(), Point.ByCoordinates(3, 4, 0)).Length, Eps);
        }
        finally { HostFactory.Instance.ScaleFactor = 1; }
    }

    [Fact]
    public void PointBeyondTheExtentsLogsAWarning()
    {
        Point p = null;
        var log = Logged(() => p = Point.ByCoordinates(20000, 0, 0));
        Assert.Equal(20000, p.X);
        Assert.Contains("Large working range", Assert.Single(log));
    }

    [Fact]
    public void MissingOrSharedKernelObjectsAndMissingFilesAreRefused()
    {
        var error = Assert.Throws<ArgumentNullException>(() => new Sphere(null));
        Assert.StartsWith("The geometry kernel returned no object", error.Message);
        var point = Point.ByCoordinates(1, 1, 1);
        // A kernel object already wrapped by one point cannot be wrapped by a second.
        var shared = Assert.Throws<ArgumentException>(() => new Point(point.PointEntity));
        Assert.StartsWith("The kernel object already belongs", shared.Message);
        // A path of only whitespace is treated as a missing argument, not as a missing file.
        Assert.Throws<ArgumentNullException>(() => TSplineSurface.ImportFromTSM(" "));
        var missing = Assert.Throws<ArgumentException>(() => TSplineSurface.ImportFromTSM("missing.tsm"));
        Assert.Contains("missing.tsm was not found", missing.Message);
        var empty = Assert.Throws<Exception>(() => TSplineSurface.ExportToTSS(Array.Empty<TSplineSurface>(), "out"));
        Assert.Equal("The T-spline surface could not be converted.", empty.Message);
    }

    [Fact]
    public void WrappingGivesTheMostSpecificType()
    {
        var kernel = HostFactory.Factory;
        // Pieces of a rectangle come back as Line, not as plain Curve.
        Assert.All(Rectangle.ByWidthLength(3, 2).Curves(), curve => Assert.IsType<Line>(curve));
        Assert.IsType<Rectangle>(Curve.Wrap(kernel.RectangleByWidthLength(3, 2)));
        Assert.IsType<Cylinder>(Solid.Wrap(kernel.CylinderByPointsRadius(kernel.PointOrigin(), kernel.PointByCoordinates(0, 0, 1), 1)));
        Assert.IsType<Circle>(Curve.Wrap(kernel.CircleByCenterPointRadius(kernel.PointOrigin(), 1)));
    }
}
