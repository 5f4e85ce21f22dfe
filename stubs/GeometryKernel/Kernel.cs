// Stand-in for the geometry kernel: computes points, vectors, planes, frames, simple curves, primitive solids and meshes; every other call throws NotSupportedException.
using System.Reflection;
using Autodesk.DesignScript.Interfaces;

namespace LibG.Interface
{
    /// <summary>
    /// Makes a kernel object for an entity interface from a plain model object. A call whose
    /// member the model has (same name and parameter types) runs on the model; any other call
    /// throws NotSupportedException, since it needs the real geometry kernel.
    /// </summary>
    public class StandIn : DispatchProxy
    {
        internal object Model { get; private set; }
        private string interfaceName;
        private object owner;

        public static T Create<T>(object model) where T : class
        {
            var proxy = DispatchProxy.Create<T, StandIn>();
            var standIn = (StandIn)(object)proxy;
            standIn.Model = model;
            standIn.interfaceName = typeof(T).Name;
            return proxy;
        }

        internal static NotSupportedException NeedsKernel(string member) =>
            new NotSupportedException($"{member} needs the geometry kernel; the stand-in kernel does only plain arithmetic.");

        protected override object Invoke(MethodInfo method, object[] args)
        {
            switch (method.Name)
            {
                case "get_Owner": return owner;
                case "SetOwner": owner = args[0]; return null;
                case "Dispose": return null;
            }
            var types = method.GetParameters().Select(p => p.ParameterType).ToArray();
            var target = Model.GetType().GetMethod(method.Name, BindingFlags.Public | BindingFlags.Instance, types);
            if (target == null || !method.ReturnType.IsAssignableFrom(target.ReturnType))
                throw NeedsKernel($"{interfaceName}.{method.Name.Replace("get_", "")}");
            try
            {
                return target.Invoke(Model, args);
            }
            catch (TargetInvocationException e) when (e.InnerException != null)
            {
                throw e.InnerException;
            }
        }

        public override string ToString() => Model.ToString();
        public override int GetHashCode() => Model.GetHashCode();
        public override bool Equals(object obj) => obj is StandIn other && Model.Equals(other.Model);
    }

    /// <summary>A 3D vector of doubles.</summary>
    public readonly record struct V3(double X, double Y, double Z)
    {
        public static V3 operator +(V3 a, V3 b) => new V3(a.X + b.X, a.Y + b.Y, a.Z + b.Z);
        public static V3 operator -(V3 a, V3 b) => new V3(a.X - b.X, a.Y - b.Y, a.Z - b.Z);
        public static V3 operator -(V3 a) => new V3(-a.X, -a.Y, -a.Z);
        public static V3 operator *(V3 a, double s) => new V3(a.X * s, a.Y * s, a.Z * s);
        public double Dot(V3 b) => X * b.X + Y * b.Y + Z * b.Z;
        public V3 Cross(V3 b) => new V3(Y * b.Z - Z * b.Y, Z * b.X - X * b.Z, X * b.Y - Y * b.X);
        public double Length => Math.Sqrt(Dot(this));
        public V3 Unit => Length == 0 ? this : this * (1 / Length);
        public bool IsZero => Length < 1e-12;
        public static readonly V3 Zero = new V3(0, 0, 0), XAxis = new V3(1, 0, 0), YAxis = new V3(0, 1, 0), ZAxis = new V3(0, 0, 1);

        /// <summary>Rotates about an axis through the origin (right hand rule).</summary>
        public V3 Rotate(V3 axis, double degrees)
        {
            var k = axis.Unit;
            double a = degrees * Math.PI / 180, c = Math.Cos(a), s = Math.Sin(a);
            return this * c + k.Cross(this) * s + k * (k.Dot(this) * (1 - c));
        }

        /// <summary>Some unit vector at right angles to this one.</summary>
        public V3 AnyPerpendicular() => (Math.Abs(Unit.Y) < 0.9 ? YAxis.Cross(this) : ZAxis.Cross(this)).Unit;

        public static V3 Of(IPointEntity p) => new V3(p.X, p.Y, p.Z);
        public static V3 Of(IVectorEntity v) => new V3(v.X, v.Y, v.Z);
        public override string ToString() => $"({X:0.###}, {Y:0.###}, {Z:0.###})";
    }

    internal static class Make
    {
        public static IPointEntity Point(V3 p) => StandIn.Create<IPointEntity>(new PointModel(p));
        public static IVectorEntity Vector(V3 v) => StandIn.Create<IVectorEntity>(new VectorModel(v));
        public static IPointEntity[] Points(IEnumerable<V3> ps) => ps.Select(Point).ToArray();
        public static IPlaneEntity Plane(V3 origin, V3 normal, V3 xAxis) => StandIn.Create<IPlaneEntity>(new PlaneModel(origin, normal, xAxis));
        public static ICoordinateSystemEntity Frame(Frame f)
        {
            // Only the coordinate-system interface is asked for; the proxy also answers the
            // transformable interface, which CoordinateSystem casts to.
            return (ICoordinateSystemEntity)StandIn.Create<ITransformableCoordinateSystem>(new FrameModel(f));
        }
    }

    /// <summary>A coordinate system's entity is transformable too.</summary>
    public interface ITransformableCoordinateSystem : ICoordinateSystemEntity, ITransformableEntity
    {
    }
}
