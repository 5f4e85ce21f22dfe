// Stand-in for the geometry kernel: points, vectors, UVs, planes and coordinate systems, computed with plain arithmetic.
using Autodesk.DesignScript.Interfaces;

namespace LibG.Interface
{
    /// <summary>An affine map: p -> O + X p.x + Y p.y + Z p.z (the axes may be scaled or skewed).</summary>
    public readonly record struct Frame(V3 O, V3 X, V3 Y, V3 Z)
    {
        public static readonly Frame World = new Frame(V3.Zero, V3.XAxis, V3.YAxis, V3.ZAxis);

        public V3 Point(V3 p) => O + Vector(p);
        public V3 Vector(V3 v) => X * v.X + Y * v.Y + Z * v.Z;
        public double Determinant => X.Dot(Y.Cross(Z));

        /// <summary>This map applied after the other one.</summary>
        public Frame After(Frame other) => new Frame(Point(other.O), Vector(other.X), Vector(other.Y), Vector(other.Z));

        public Frame Inverse()
        {
            double d = Determinant;
            if (Math.Abs(d) < 1e-12)
                throw new InvalidOperationException("The coordinate system is singular and has no inverse.");
            // The rows of the inverse of [X Y Z] are the cross products of the columns over the determinant.
            V3 r0 = Y.Cross(Z) * (1 / d), r1 = Z.Cross(X) * (1 / d), r2 = X.Cross(Y) * (1 / d);
            var ix = new V3(r0.X, r1.X, r2.X);
            var iy = new V3(r0.Y, r1.Y, r2.Y);
            var iz = new V3(r0.Z, r1.Z, r2.Z);
            var inverse = new Frame(V3.Zero, ix, iy, iz);
            return inverse with { O = -inverse.Vector(O) };
        }

        public static Frame Translation(V3 t) => World with { O = t };
        public static Frame Scaling(V3 origin, V3 x, V3 y, V3 z, double sx, double sy, double sz)
        {
            // Scales along the given orthonormal axes about the origin.
            var local = new Frame(origin, x, y, z);
            return local.After(new Frame(V3.Zero, V3.XAxis * sx, V3.YAxis * sy, V3.ZAxis * sz)).After(local.Inverse());
        }
        public static Frame Rotation(V3 origin, V3 axis, double degrees)
        {
            var r = new Frame(V3.Zero, V3.XAxis.Rotate(axis, degrees), V3.YAxis.Rotate(axis, degrees), V3.ZAxis.Rotate(axis, degrees));
            return Translation(origin).After(r).After(Translation(-origin));
        }
        public static Frame Mirror(V3 origin, V3 normal)
        {
            var n = normal.Unit;
            V3 M(V3 v) => v - n * (2 * n.Dot(v));
            return new Frame(origin - M(origin), M(V3.XAxis), M(V3.YAxis), M(V3.ZAxis));
        }
    }

    public class PointModel
    {
        public PointModel(V3 p) { P = p; }
        public V3 P { get; }
        public double X => P.X;
        public double Y => P.Y;
        public double Z => P.Z;
        public IPointEntity Add(IVectorEntity v) => Make.Point(P + V3.Of(v));
        public IPointEntity Subtract(IVectorEntity v) => Make.Point(P - V3.Of(v));
        public IVectorEntity AsVector() => Make.Vector(P);
        public override bool Equals(object obj) => obj is PointModel o && o.P == P;
        public override int GetHashCode() => P.GetHashCode();
        public override string ToString() => $"Point{P}";
    }

    public class VectorModel
    {
        public VectorModel(V3 v) { V = v; }
        public V3 V { get; }
        public double X => V.X;
        public double Y => V.Y;
        public double Z => V.Z;
        public double Length => V.Length;
        public IVectorEntity Add(IVectorEntity o) => Make.Vector(V + V3.Of(o));
        public IVectorEntity Subtract(IVectorEntity o) => Make.Vector(V - V3.Of(o));
        public IVectorEntity Cross(IVectorEntity o) => Make.Vector(V.Cross(V3.Of(o)));
        public double Dot(IVectorEntity o) => V.Dot(V3.Of(o));
        public IVectorEntity Normalized() => Make.Vector(V.Unit);
        public IVectorEntity Reverse() => Make.Vector(-V);
        public IVectorEntity Scale(double s) => Make.Vector(V * s);
        public IVectorEntity Scale(double x, double y, double z) => Make.Vector(new V3(V.X * x, V.Y * y, V.Z * z));
        public IPointEntity AsPoint() => Make.Point(V);
        public IVectorEntity Rotate(IVectorEntity axis, double degrees) => Make.Vector(V.Rotate(V3.Of(axis), degrees));
        public IVectorEntity Rotate(IPlaneEntity plane, double degrees) => Make.Vector(V.Rotate(V3.Of(plane.Normal), degrees));
        public IVectorEntity Transform(ICoordinateSystemEntity cs) => Make.Vector(FrameModel.Of(cs).Vector(V));

        public double AngleWithVector(IVectorEntity o)
        {
            var w = V3.Of(o);
            return Math.Atan2(V.Cross(w).Length, V.Dot(w)) * 180 / Math.PI;
        }

        /// <summary>The angle from this vector to the other, counter-clockwise about the axis, in [0, 360).</summary>
        public double AngleAboutAxis(IVectorEntity o, IVectorEntity axis)
        {
            var w = V3.Of(o);
            double a = Math.Atan2(V.Cross(w).Dot(V3.Of(axis).Unit), V.Dot(w)) * 180 / Math.PI;
            return a < 0 ? a + 360 : a;
        }

        public bool IsParallel(IVectorEntity o) => V.Cross(V3.Of(o)).Length <= 1e-6 * V.Length * V3.Of(o).Length;
        public bool IsAlmostEqualTo(IVectorEntity o) => (V - V3.Of(o)).Length < 1e-6;
        public override bool Equals(object obj) => obj is VectorModel o && o.V == V;
        public override int GetHashCode() => V.GetHashCode();
        public override string ToString() => $"Vector{V}";
    }

    public record UVModel(double U, double V);

    public class PlaneModel
    {
        public PlaneModel(V3 origin, V3 normal, V3 xAxis)
        {
            if (normal.IsZero)
                throw new ArgumentException("The plane's normal has zero length.");
            var n = normal.Unit;
            var x = xAxis - n * n.Dot(xAxis);
            O = origin;
            N = n;
            X = x.IsZero ? n.AnyPerpendicular() : x.Unit;
        }
        public V3 O { get; }
        public V3 N { get; }
        public V3 X { get; }
        public IPointEntity Origin => Make.Point(O);
        public IVectorEntity Normal => Make.Vector(N);
        public IVectorEntity XAxis => Make.Vector(X);
        public IVectorEntity YAxis => Make.Vector(N.Cross(X));
        public IPlaneEntity Offset(double d) => Make.Plane(O + N * d, N, X);
        public ICoordinateSystemEntity ToCoordinateSystem() => Make.Frame(new Frame(O, X, N.Cross(X), N));
        public override string ToString() => $"Plane(Origin = {O}, Normal = {N})";
    }

    public class FrameModel
    {
        public FrameModel(Frame f) { F = f; }
        public Frame F { get; }

        internal static Frame Of(ICoordinateSystemEntity cs) =>
            cs is StandIn s && s.Model is FrameModel m ? m.F :
            new Frame(V3.Of(cs.Origin), V3.Of(cs.XAxis), V3.Of(cs.YAxis), V3.Of(cs.ZAxis));

        internal static Frame Of(IPlaneEntity plane) => Of(plane.ToCoordinateSystem());

        private static ITransformableEntity T(Frame f) => (ITransformableEntity)Make.Frame(f);

        public IPointEntity Origin => Make.Point(F.O);
        public IVectorEntity XAxis => Make.Vector(F.X);
        public IVectorEntity YAxis => Make.Vector(F.Y);
        public IVectorEntity ZAxis => Make.Vector(F.Z);
        public double XScaleFactor => F.X.Length;
        public double YScaleFactor => F.Y.Length;
        public double ZScaleFactor => F.Z.Length;
        public IVectorEntity ScaleFactor() => Make.Vector(new V3(XScaleFactor, YScaleFactor, ZScaleFactor));
        public double Determinant => F.Determinant;
        public bool IsSingular => Math.Abs(F.Determinant) < 1e-12;
        public bool IsScaledOrtho => !IsSingular && Math.Abs(F.X.Unit.Dot(F.Y.Unit)) < 1e-9 && Math.Abs(F.Y.Unit.Dot(F.Z.Unit)) < 1e-9 && Math.Abs(F.Z.Unit.Dot(F.X.Unit)) < 1e-9;
        public bool IsUniscaledOrtho => IsScaledOrtho && Math.Abs(XScaleFactor - YScaleFactor) < 1e-9 && Math.Abs(YScaleFactor - ZScaleFactor) < 1e-9;
        public IPlaneEntity XYPlane => Make.Plane(F.O, F.Z, F.X);
        public IPlaneEntity YZPlane => Make.Plane(F.O, F.X, F.Y);
        public IPlaneEntity ZXPlane => Make.Plane(F.O, F.Y, F.Z);
        public ICoordinateSystemEntity Inverse() => Make.Frame(F.Inverse());
        public ICoordinateSystemEntity PostMultiplyBy(ICoordinateSystemEntity other) => Make.Frame(F.After(Of(other)));
        public ICoordinateSystemEntity PreMultiplyBy(ICoordinateSystemEntity other) => Make.Frame(Of(other).After(F));
        public bool IsEqualTo(ICoordinateSystemEntity other)
        {
            var o = Of(other);
            return (F.O - o.O).Length < 1e-6 && (F.X - o.X).Length < 1e-6 && (F.Y - o.Y).Length < 1e-6 && (F.Z - o.Z).Length < 1e-6;
        }

        public ITransformableEntity Translate(double x, double y, double z) => T(Frame.Translation(new V3(x, y, z)).After(F));
        public ITransformableEntity Translate(IVectorEntity direction) => T(Frame.Translation(V3.Of(direction)).After(F));
        public ITransformableEntity Translate(IVectorEntity direction, double distance) => T(Frame.Translation(V3.Of(direction).Unit * distance).After(F));
        public ITransformableEntity Rotate(IPointEntity origin, IVectorEntity axis, double degrees) => T(Frame.Rotation(V3.Of(origin), V3.Of(axis), degrees).After(F));
        public ITransformableEntity Rotate(IPlaneEntity plane, double degrees) => T(Frame.Rotation(V3.Of(plane.Origin), V3.Of(plane.Normal), degrees).After(F));
        public ITransformableEntity Scale(double amount) => Scale(amount, amount, amount);
        public ITransformableEntity Scale(double x, double y, double z) => T(Frame.Scaling(V3.Zero, V3.XAxis, V3.YAxis, V3.ZAxis, x, y, z).After(F));
        public ITransformableEntity Scale(IPlaneEntity plane, double x, double y, double z)
        {
            var p = Of(plane);
            return T(Frame.Scaling(p.O, p.X, p.Y, p.Z, x, y, z).After(F));
        }
        public ITransformableEntity Mirror(IPlaneEntity plane) => T(Frame.Mirror(V3.Of(plane.Origin), V3.Of(plane.Normal)).After(F));
        public ITransformableEntity Transform(ICoordinateSystemEntity cs) => T(Of(cs).After(F));
        public ITransformableEntity Transform(ICoordinateSystemEntity target, ICoordinateSystemEntity source) => T(Of(target).After(Of(source).Inverse()).After(F));
        public override string ToString() => $"CoordinateSystem(Origin = {F.O}, XAxis = {F.X}, YAxis = {F.Y}, ZAxis = {F.Z})";
    }
}
