// Stand-in for the geometry kernel: lines, polylines, circles, arcs, ellipses, helices, primitive solids and meshes, computed with plain arithmetic.
using Autodesk.DesignScript.Interfaces;

namespace LibG.Interface
{
    /// <summary>A curve given by a point function on the parameter range [0, 1].</summary>
    public abstract class CurveModel
    {
        protected abstract V3 At(double t);
        public virtual bool IsClosed => false;
        public virtual bool IsPlanar => true;

        /// <summary>The length, summed over fine chords where no closed form is given.</summary>
        public virtual double Length
        {
            get
            {
                // The length is the sum of 4096 chords between evenly spaced parameters, so any
                // curved span comes out slightly shorter than its true arc length. Ellipses are
                // always measured this way, because their class gives a closed form only when both
                // radii match. The geometry kernel computes the arc length itself rather than
                // adding up a fixed number of chords.
                const int n = 4096;
                double sum = 0;
                for (int i = 0; i < n; i++)
                    sum += (At((i + 1.0) / n) - At((double)i / n)).Length;
                return sum;
            }
        }

        public IPointEntity StartPoint => Make.Point(At(0));
        public IPointEntity EndPoint => Make.Point(At(1));
        public double StartParameter() => 0;
        public double EndParameter() => 1;
        public IPointEntity PointAtParameter(double t) => Make.Point(At(t));
        public IVectorEntity TangentAtParameter(double t)
        {
            const double h = 1e-6;
            return Make.Vector((At(Math.Min(1, t + h)) - At(Math.Max(0, t - h))).Unit);
        }
    }

    public class LineModel : CurveModel
    {
        public LineModel(V3 start, V3 end)
        {
            if ((end - start).IsZero)
                throw new ArgumentException("The line's start and end points are the same.");
            S = start;
            E = end;
        }
        public V3 S { get; }
        public V3 E { get; }
        protected override V3 At(double t) => S + (E - S) * t;
        public override double Length => (E - S).Length;
        public override string ToString() => $"Line(StartPoint = {S}, EndPoint = {E})";
    }

    /// <summary>Straight segments through the points; a polygon or rectangle joins the last point to the first.</summary>
    public class PolylineModel : CurveModel
    {
        public PolylineModel(IEnumerable<V3> points, bool closed)
        {
            Vertices = points.ToArray();
            if (Vertices.Length < 2)
                throw new ArgumentException("A polyline needs at least two points.");
            Closed = closed;
        }
        public V3[] Vertices { get; }
        public bool Closed { get; }
        private V3[] Path => Closed ? Vertices.Append(Vertices[0]).ToArray() : Vertices;
        private double[] SegmentLengths => Path.Zip(Path.Skip(1), (a, b) => (b - a).Length).ToArray();
        public override bool IsClosed => Closed;
        public override bool IsPlanar => PlaneDeviation < 1e-9;
        public override double Length => SegmentLengths.Sum();

        /// <summary>The parameter runs along the length.</summary>
        protected override V3 At(double t)
        {
            var lengths = SegmentLengths;
            double d = t * lengths.Sum();
            for (int i = 0; i < lengths.Length; i++)
            {
                if (d <= lengths[i] || i == lengths.Length - 1)
                    return Path[i] + (Path[i + 1] - Path[i]) * (lengths[i] == 0 ? 0 : d / lengths[i]);
                d -= lengths[i];
            }
            return Path[^1];
        }

        public IPointEntity[] Points => Make.Points(Vertices);
        public IPointEntity[] Corners() => Make.Points(Vertices);
        public int NumberOfCurves => Path.Length - 1;
        public ICurveEntity[] Curves() => Path.Zip(Path.Skip(1), (a, b) => StandIn.Create<ILineEntity>(new LineModel(a, b))).ToArray<ICurveEntity>();
        public IPointEntity Center() => Make.Point(Vertices.Aggregate(V3.Zero, (s, p) => s + p) * (1.0 / Vertices.Length));

        /// <summary>Newell's normal: its length is twice the enclosed area.</summary>
        private V3 AreaNormal()
        {
            var n = V3.Zero;
            for (int i = 0; i < Vertices.Length; i++)
                n += Vertices[i].Cross(Vertices[(i + 1) % Vertices.Length]);
            return n;
        }

        public double PlaneDeviation
        {
            get
            {
                var n = AreaNormal().Unit;
                var c = Vertices.Aggregate(V3.Zero, (s, p) => s + p) * (1.0 / Vertices.Length);
                return n.IsZero ? 0 : Vertices.Max(p => Math.Abs(n.Dot(p - c)));
            }
        }

        /// <summary>Whether the point, seen along the polygon's normal, lies inside it (even-odd rule).</summary>
        public bool ContainmentTest(IPointEntity point)
        {
            var n = AreaNormal().Unit;
            var u = n.AnyPerpendicular();
            var v = n.Cross(u);
            var q = V3.Of(point);
            bool inside = false;
            for (int i = 0, j = Vertices.Length - 1; i < Vertices.Length; j = i++)
            {
                double xi = u.Dot(Vertices[i]), yi = v.Dot(Vertices[i]), xj = u.Dot(Vertices[j]), yj = v.Dot(Vertices[j]);
                double x = u.Dot(q), y = v.Dot(q);
                if ((yi > y) != (yj > y) && x < (xj - xi) * (y - yi) / (yj - yi) + xi)
                    inside = !inside;
            }
            return inside;
        }

        public double Width => (Vertices[1] - Vertices[0]).Length;
        public double Height => (Vertices[2] - Vertices[1]).Length;
        public override string ToString() => $"Polyline({Vertices.Length} points, closed = {Closed})";
    }

    /// <summary>An ellipse arc in a frame: C + X r1 cos(a) + Y r2 sin(a) + Z pitch turns, with a from the start angle over the sweep.</summary>
    public class ConicModel : CurveModel
    {
        public ConicModel(V3 center, V3 xAxis, V3 normal, double r1, double r2, double startDegrees = 0, double sweepDegrees = 360, double rise = 0)
        {
            if (normal.IsZero || xAxis.IsZero)
                throw new ArgumentException("The curve's axes have zero length.");
            if (r1 <= 0 || r2 <= 0)
                throw new ArgumentException("The curve's radius must be greater than zero.");
            C = center;
            N = normal.Unit;
            X = (xAxis - N * N.Dot(xAxis)).Unit;
            R1 = r1;
            R2 = r2;
            Start = startDegrees;
            Sweep = sweepDegrees;
            Rise = rise;
        }
        public V3 C { get; }
        public V3 N { get; }
        public V3 X { get; }
        public double R1 { get; }
        public double R2 { get; }
        public double Start { get; }
        public double Sweep { get; }
        public double Rise { get; }

        protected override V3 At(double t)
        {
            double a = (Start + Sweep * t) * Math.PI / 180;
            return C + X * (R1 * Math.Cos(a)) + N.Cross(X) * (R2 * Math.Sin(a)) + N * (Rise * t);
        }

        public override bool IsClosed => Rise == 0 && Math.Abs(Sweep) >= 360;
        public override bool IsPlanar => Rise == 0;
        public override double Length => R1 == R2 ? Math.Sqrt(Math.Pow(R1 * Math.Abs(Sweep) * Math.PI / 180, 2) + Rise * Rise) : base.Length;
        public IPointEntity CenterPoint => Make.Point(C);
        public double Radius => R1;
        public IVectorEntity Normal => Make.Vector(N);
        public IVectorEntity MajorAxis => Make.Vector(X * R1);
        public IVectorEntity MinorAxis => Make.Vector(N.Cross(X) * R2);
        public double StartAngle => Start;
        public double SweepAngle => Sweep;
        public IPlaneEntity Plane => Make.Plane(C, N, X);

        // Helix: the axis runs through the center along the normal.
        public IPointEntity AxisPoint => Make.Point(C);
        public IVectorEntity AxisDirection => Make.Vector(N);
        public double Angle => Sweep;
        public double Pitch => Rise * 360 / Sweep;
        public override string ToString() => $"Curve(Center = {C}, Radii = {R1:0.###}/{R2:0.###}, Sweep = {Sweep:0.###})";
    }

    /// <summary>A right circular cone frustum (a cylinder when both radii match) along the axis from start to end.</summary>
    public class ConeModel
    {
        public ConeModel(V3 start, V3 end, double r1, double r2)
        {
            if ((end - start).IsZero)
                throw new ArgumentException("The cone's axis has zero length.");
            if (r1 < 0 || r2 < 0 || r1 + r2 == 0)
                throw new ArgumentException("The cone's radii must not be negative, nor both zero.");
            S = start;
            E = end;
            R1 = r1;
            R2 = r2;
        }
        public V3 S { get; }
        public V3 E { get; }
        public double R1 { get; }
        public double R2 { get; }
        public IPointEntity StartPoint => Make.Point(S);
        public IPointEntity EndPoint => Make.Point(E);
        public double StartRadius => R1;
        public double EndRadius => R2;
        public double Radius => R1;
        public double RadiusRatio => R2 / R1;
        public double Height => (E - S).Length;
        public IVectorEntity Axis => Make.Vector(E - S);
        public double Volume => Math.PI * Height * (R1 * R1 + R1 * R2 + R2 * R2) / 3;
        public double Area => Math.PI * ((R1 + R2) * Math.Sqrt(Height * Height + (R1 - R2) * (R1 - R2)) + R1 * R1 + R2 * R2);
        public IPointEntity Centroid()
        {
            // The centroid of a frustum lies on the axis at h (r1² + 2 r1 r2 + 3 r2²) / (4 (r1² + r1 r2 + r2²)).
            double f = (R1 * R1 + 2 * R1 * R2 + 3 * R2 * R2) / (4 * (R1 * R1 + R1 * R2 + R2 * R2));
            return Make.Point(S + (E - S) * f);
        }
        public override string ToString() => $"Cone(StartPoint = {S}, EndPoint = {E}, Radii = {R1:0.###}/{R2:0.###})";
    }

    public class SphereModel
    {
        public SphereModel(V3 center, double radius)
        {
            if (radius <= 0)
                throw new ArgumentException("The sphere's radius must be greater than zero.");
            C = center;
            R = radius;
        }
        public V3 C { get; }
        public double R { get; }
        public IPointEntity CenterPoint => Make.Point(C);
        public double Radius => R;
        public double Volume => 4.0 / 3 * Math.PI * R * R * R;
        public double Area => 4 * Math.PI * R * R;
        public IPointEntity Centroid() => Make.Point(C);
        public override string ToString() => $"Sphere(CenterPoint = {C}, Radius = {R:0.###})";
    }

    /// <summary>A triangle mesh given by vertex positions and three indices a triangle.</summary>
    public class MeshModel
    {
        public MeshModel(V3[] vertices, int[] indices)
        {
            if (indices.Length % 3 != 0)
                throw new ArgumentException("A triangle mesh needs three indices a triangle.");
            if (indices.Any(i => i < 0 || i >= vertices.Length))
                throw new ArgumentException("A mesh index is outside the list of vertices.");
            Vertices = vertices;
            Indices = indices;
        }
        public V3[] Vertices { get; }
        public int[] Indices { get; }
        private IEnumerable<(V3 A, V3 B, V3 C)> Tris =>
            Enumerable.Range(0, Indices.Length / 3).Select(t => (Vertices[Indices[3 * t]], Vertices[Indices[3 * t + 1]], Vertices[Indices[3 * t + 2]]));

        public int VertexCount => Vertices.Length;
        public int TriangleCount => Indices.Length / 3;
        public int EdgeCount => Enumerable.Range(0, TriangleCount)
            .SelectMany(t => new[] { (Indices[3 * t], Indices[3 * t + 1]), (Indices[3 * t + 1], Indices[3 * t + 2]), (Indices[3 * t + 2], Indices[3 * t]) })
            .Select(e => (Math.Min(e.Item1, e.Item2), Math.Max(e.Item1, e.Item2))).Distinct().Count();
        public double Area => Tris.Sum(t => (t.B - t.A).Cross(t.C - t.A).Length / 2);

        /// <summary>The enclosed volume (signed tetrahedra from the origin); meaningful for a closed mesh.</summary>
        public double Volume => Math.Abs(Tris.Sum(t => t.A.Dot(t.B.Cross(t.C)) / 6));
        public IPointEntity[] VertexPositions => Make.Points(Vertices);
        public double[] VerticesAsThreeNumbers => Vertices.SelectMany(v => new[] { v.X, v.Y, v.Z }).ToArray();
        public List<int> VertexIndicesByTri() => Indices.ToList();
        public IPointEntity[] TriangleCentroids() => Make.Points(Tris.Select(t => (t.A + t.B + t.C) * (1.0 / 3)));
        public IMeshEntity Translate(double x, double y, double z) =>
            StandIn.Create<IMeshEntity>(new MeshModel(Vertices.Select(v => v + new V3(x, y, z)).ToArray(), Indices));
        public override string ToString() => $"Mesh({VertexCount} vertices, {TriangleCount} triangles)";
    }
}
