/*
 * Hands the geometry library a kernel factory and sends its logged messages to the console. It
 * then builds points, vectors, a plane, a rotated coordinate system, a line, a circle with an
 * inscribed hexagon and a sphere, printing each with some measured values.
 */
using Autodesk.DesignScript.Geometry;
using DynamoServices;
using LibG.Interface;

// The host's part: hand the geometry library its kernel and print what the library logs.
HostFactory.Factory = StandInKernel.CreateFactory();
LogWarningMessageEvents.LogInfoMessage += message => Console.WriteLine($"warning: {message}");

var a = Point.ByCoordinates(1, 2, 3);
var b = Point.ByCoordinates(4, 6, 3);
Console.WriteLine($"a = {a}, b = {b}");
// From a (1, 2, 3) to b (4, 6, 3) the vector is (3, 4, 0), so the printed distance is 5.
var ab = Vector.ByTwoPoints(a, b);
var up = Vector.ZAxis();
Console.WriteLine($"vector a->b: {ab}, distance a-b: {ab.Length}");
// Crossing (3, 4, 0) with the Z axis (0, 0, 1) gives (4, -3, 0).
Console.WriteLine($"a->b x Z: {ab.Cross(up)}");

var plane = Plane.ByOriginNormal(a, up);
Console.WriteLine($"plane: {plane}");

var cs = CoordinateSystem.ByOrigin(10, 0, 0).Rotate(Point.Origin(), up, 90);
Console.WriteLine($"coordinate system: {cs}");
Console.WriteLine($"(1, 2, 3) in it: {Point.ByCartesianCoordinates(cs, 1, 2, 3)}");

var line = Line.ByStartPointEndPoint(a, b);
Console.WriteLine($"line: {line}, length {line.Length}, midpoint {line.PointAtParameter(0.5)}");

var circle = Circle.ByCenterPointRadius(a, 2);
Console.WriteLine($"circle: {circle}, length {circle.Length}");
var hexagon = Polygon.RegularPolygon(circle, 6);
Console.WriteLine($"hexagon inscribed in it: {hexagon.Corners().Length} corners, perimeter {hexagon.Length}");

var sphere = Sphere.ByCenterPointRadius(b, 3);
Console.WriteLine($"sphere: {sphere}, volume {sphere.Volume}, area {sphere.Area}");

// A point beyond the kernel's extents is still made, with a warning.
Console.WriteLine($"far point: {Point.ByCoordinates(20000, 0, 0)}");
