using System.Collections.Generic;
using System.Linq;
using System.Text;

using Autodesk.DesignScript.Interfaces;
using Autodesk.DesignScript.Runtime;

using ProtoGeometryGenerator;

namespace Autodesk.DesignScript.Geometry.TSpline
{
    /// <summary>
    /// Read-only view of a host symmetry setting. The two static factories are the only public way
    /// to create one.
    /// </summary>
    [GenerateFromInterface(typeof(ITSplineInitialSymmetryEntity), typeof(IGeometryFactory))]
    public class TSplineInitialSymmetry : DesignScriptEntity
    {
        internal TSplineInitialSymmetry(ITSplineInitialSymmetryEntity host) : base(host)
        {
        }

        /// <summary>
        /// Provides access to the underlying host TSplineInitialSymmetry instance.
        /// </summary>
        internal ITSplineInitialSymmetryEntity TSplineInitialSymmetryEntity
        {
            get
            {
                // Null when the host is not a symmetry entity; the properties below would then
                // throw.
                return HostImpl as ITSplineInitialSymmetryEntity;
            }
        }

        /// <summary>
        /// Gets whether the original TSpline mesh had radial symmetry
        /// </summary>
        public bool IsRadial
        {
            get { return TSplineInitialSymmetryEntity.IsRadial; }
        }

        /// <summary>
        /// Gets whether the original TSpline mesh had x axis symmetry
        /// </summary>
        public bool XAxis
        {
            get { return TSplineInitialSymmetryEntity.XAxis; }
        }

        /// <summary>
        /// Gets whether the original TSpline mesh had y axis symmetry
        /// </summary>
        public bool YAxis
        {
            get { return TSplineInitialSymmetryEntity.YAxis; }
        }

        /// <summary>
        /// Gets whether the original TSpline mesh had z axis symmetry
        /// </summary>
        public bool ZAxis
        {
            get { return TSplineInitialSymmetryEntity.ZAxis; }
        }

        /// <summary>
        /// Gets the number of radial symmetry faces in the original TSpline topology.
        /// </summary>
        public int RadialSymmetryFaces
        {
            get { return TSplineInitialSymmetryEntity.RadialSymmetryFaces; }
        }

        /// <summary>
        /// Create a ByRadial TSplineInitialSymmetry, which checks and destroys radial symmetry in the topology
        /// </summary>
        public static TSplineInitialSymmetry ByRadial(int symmetricFaces = 1)
        {
            // The count goes to the kernel unchecked, so zero or negative values reach it as
            // given. The default is one face.
            return Wrap(HostFactory.Factory.TSplineInitialSymmetryByRadial(symmetricFaces));
        }

        /// <summary>
        /// Create a ByAxial TSplineInitialSymmetry, which checks and destroys axial symmetry in the topology
        /// </summary>
        public static TSplineInitialSymmetry ByAxial(bool xAxis = true, bool yAxis = true, bool zAxis = true)
        {
            // All three axes default to true, and passing false for every axis still calls the
            // kernel.
            return Wrap(HostFactory.Factory.TSplineInitialSymmetryByAxial(xAxis, yAxis, zAxis));
        }

       #region Internal Static Methods

        internal static TSplineInitialSymmetry Wrap(ITSplineInitialSymmetryEntity host)
        {
            // A null result from the factory or from a collection is returned as null.
            return host == null ? null : (new TSplineInitialSymmetry(host));
        }

        internal static TSplineInitialSymmetry[] Wrap(ITSplineInitialSymmetryEntity[] hosts)
        {
            // Throws on a null array; null elements stay null and keep their position.
            return (hosts.Select(Wrap)).ToArray();
        }

        internal static TSplineInitialSymmetry[][] Wrap(ITSplineInitialSymmetryEntity[][] hosts)
        {
            // Inner arrays use the overload above; a null inner array throws.
            return (hosts.Select(Wrap)).ToArray();
        }

        internal static ITSplineInitialSymmetryEntity Unwrap(TSplineInitialSymmetry o)
        {
            // o must not be null.
            return o.TSplineInitialSymmetryEntity;
        }

        internal static ITSplineInitialSymmetryEntity[] Unwrap(IEnumerable<TSplineInitialSymmetry> o)
        {
            return (o.Select(Unwrap)).ToArray();
        }

        internal static ITSplineInitialSymmetryEntity[] Unwrap(TSplineInitialSymmetry[] o)
        {
            return (o.Select(Unwrap)).ToArray();
        }

        internal static ITSplineInitialSymmetryEntity[][] Unwrap(TSplineInitialSymmetry[][] o)
        {
            return (o.Select(Unwrap)).ToArray();
        }

        #endregion

        #region Object Override (ToString)

        public override string ToString()
        {
            StringBuilder builder = GetBuilder();
            AppendTo(builder);
            return builder.ToString();
        }

        internal override void AppendTo(StringBuilder builder)
        {
            // Five separate host reads, so the text matches the host at the time of printing.
            StringBuilderHelper.Add(builder, "TSplineInitialSymmetry(IsRadial = ", IsRadial);
            StringBuilderHelper.Add(builder,", XAxis = ", XAxis);
            StringBuilderHelper.Add(builder,", YAxis = ", YAxis);
            StringBuilderHelper.Add(builder,", ZAxis = ", ZAxis);
            StringBuilderHelper.Add(builder,", RadialSymmetryFaces = ", RadialSymmetryFaces).Append(")");
        }

        #endregion



    }
}
