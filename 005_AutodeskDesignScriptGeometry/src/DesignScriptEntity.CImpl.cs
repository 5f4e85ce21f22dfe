/*
 * Wraps host geometry entities as the scripting-facing Vector and Vertex types, and converts
 * between host units and user units through the shared static scaleFactor. Values read from the
 * host, such as coordinates, length, dot and cross products, are multiplied by scaleFactor, and
 * coordinates passed in are divided by it, so a user value of 10 with scaleFactor 10 is stored as
 * 1. Each public member forwards to a factory or entity interface, converting arguments with
 * Unwrap and results with Wrap. Vertex applies no scaling itself and hands back its point, edges
 * and faces as wrapped objects.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Text;

using Autodesk.DesignScript.Interfaces;
using Autodesk.DesignScript.Runtime;
using static Autodesk.DesignScript.Runtime.Scaling;

using ProtoGeometryGenerator;

namespace Autodesk.DesignScript.Geometry
{
    [GenerateFromInterface(typeof(IVectorEntity), typeof(IGeometryFactory), new Type[] { })]
    public partial class Vector : DesignScriptEntity
    {
        #region public static methods

        [SupressImportIntoVM]
        [GenerateShadowing("FromJson", new Type[] { typeof(string), typeof(double) })]
        public static Vector FromJson(String json)
        {
            
            // No conversion happens here; scaleFactor is passed to the host, which applies it
            // while reading the JSON.
            return Vector.Wrap(HostFactory.Factory.VectorFromJson(json, scaleFactor));
        }

        #endregion

        #region public methods

        [SupressImportIntoVM]
        public string ToJson()
        {
            
            // Mirrors FromJson: scaleFactor is passed to the host rather than applied to the
            // coordinates here.
            return HostImpl.ToJson(scaleFactor);
        }
        #endregion

        #region runtime helper methods
        internal Vector(IVectorEntity host) : base(host)
        {
        }

        #endregion

        #region internal properties
        internal IVectorEntity VectorEntity
        {
            get
            {
                // The as-cast yields null when the host object is not an IVectorEntity, and the
                // members below would then throw when they dereference it.
                return HostImpl as IVectorEntity;
            }
        }

        #endregion
        #region public properties

        [Scaling(ScalingDimensionEnum.CartesianPosition)]
        public double X
        {
            // Host coordinate times scaleFactor gives user units; with scaleFactor 2, a host X of
            // 1.5 reads as 3.
            get { return VectorEntity.X * scaleFactor; }
        }

        [Scaling(ScalingDimensionEnum.CartesianPosition)]
        public double Y
        {
            get { return VectorEntity.Y * scaleFactor; }
        }

        [Scaling(ScalingDimensionEnum.CartesianPosition)]
        public double Z
        {
            get { return VectorEntity.Z * scaleFactor; }
        }

        [Scaling(ScalingDimensionEnum.CartesianPosition)]
        public double Length
        {
            // Length uses the same factor as X, Y and Z, so it stays consistent with the scaled
            // coordinates.
            get { return VectorEntity.Length * scaleFactor; }
        }

        #endregion
        #region internal operators

        internal static Vector[] Wrap(IVectorEntity[] hosts)
        {
            // Each element goes through the single-entity Wrap, so null entries stay in place as
            // nulls and the array length is unchanged.
            return hosts.Select(Wrap).ToArray();
        }

        internal static Vector[][] Wrap(IVectorEntity[][] hosts)
        {
            // Select(Wrap) resolves to the one-dimensional array overload, so each inner array is
            // wrapped in turn.
            return hosts.Select(Wrap).ToArray();
        }

        internal static IVectorEntity[] Unwrap(IEnumerable<Vector> o)
        {
            // Relies on Unwrap(Vector) in Vector.cs, which maps a null vector to a null entity.
            return o.Select(Unwrap).ToArray();
        }

        internal static IVectorEntity[] Unwrap(Vector[] o)
        {
            return o.Select(Unwrap).ToArray();
        }
        internal static IVectorEntity[][] Unwrap(Vector[][] o)
        {
            return o.Select(Unwrap).ToArray();
        }
        #endregion
        #region  public instance methods

        public Point AsPoint()
        {
            return Point.Wrap(VectorEntity.AsPoint());
        }
        
        public Vector Reverse()
        {
            return Wrap(VectorEntity.Reverse());
        }

        public Vector Add(Vector vectorToAdd)
        {
            // Add and Subtract work entirely on host values, and the result is read back through
            // the scaled getters, so no extra factor is needed.
            return Wrap(VectorEntity.Add(Unwrap(vectorToAdd)));
        }

        public Vector Subtract(Vector vectorToSubtract)
        {
            return Wrap(VectorEntity.Subtract(Unwrap(vectorToSubtract)));
        }

        [Scaling(ScalingDimensionEnum.NormalComponent)]
        public Vector Cross(Vector cross)
        {
            // The host cross product is in squared host units, so one more factor of scaleFactor
            // is applied. With scaleFactor 2, user vectors (2,0,0) and (0,2,0) are stored as
            // (1,0,0) and (0,1,0). The host returns (0,0,1), which Scale turns into (0,0,2), and Z
            // then reads 2*2 = 4, which matches 2*2 in user units.
            return Wrap(VectorEntity.Cross(Unwrap(cross))).Scale(scaleFactor);
        }

        [Scaling(ScalingDimensionEnum.AreaScaling)]
        public double Dot(Vector vec)
        {
            // A dot product carries two lengths, so it needs scaleFactor squared. With scaleFactor
            // 2, user (2,0,0)·(2,0,0) is host 1*1 = 1, and 1*4 gives the user value 4.
            return VectorEntity.Dot(Unwrap(vec)) * Math.Pow(scaleFactor, 2);
        }

        [Scaling(ScalingDimensionEnum.Vector)]
        public Vector Normalized()
        {
            // The host unit vector is shrunk by 1/scaleFactor so that the scaled getters report
            // length 1. With scaleFactor 2, host (1,0,0) becomes (0.5,0,0) and X reads 0.5*2 = 1.
            return Vector.Wrap(VectorEntity.Normalized()).Scale(1.0 / scaleFactor);
        }

        public bool IsParallel(Vector otherVector)
        {
            // No scaling is applied to this result or to the angle methods below, since they
            // depend only on direction.
            return VectorEntity.IsParallel(Unwrap(otherVector));
        }

        public bool IsAlmostEqualTo(Vector otherVector)
        {
            return VectorEntity.IsAlmostEqualTo(Unwrap(otherVector));
        }

        public Vector Transform(CoordinateSystem coordinateSystem)
        {
            return Wrap(VectorEntity.Transform(CoordinateSystem.Unwrap(coordinateSystem)));
        }

        public Vector Rotate(Vector axis, double degrees  = 0)
        {
            return Wrap(VectorEntity.Rotate(Unwrap(axis), degrees));
        }

        public Vector Rotate(Plane plane, double degrees = 0)
        {
            return Wrap(VectorEntity.Rotate(Plane.Unwrap(plane), degrees));
        }

        public Vector Scale(double scale_factor = 1)
        {
            // The factor goes to the host unchanged; Cross, Normalized and the axis constructors
            // use this overload to apply their unit correction.
            return Wrap(VectorEntity.Scale(scale_factor));
        }

        public Vector Scale(double xScaleFactor = 1, double yScaleFactor = 1, double zScaleFactor = 1)
        {
            return Wrap(VectorEntity.Scale(xScaleFactor, yScaleFactor, zScaleFactor));
        }

        public double AngleWithVector(Vector otherVector)
        {
            return VectorEntity.AngleWithVector(Unwrap(otherVector));
        }

        public double AngleAboutAxis(Vector otherVector, Vector rotationAxis)
        {
            return VectorEntity.AngleAboutAxis(Unwrap(otherVector), Unwrap(rotationAxis));
        }

        #endregion

        #region public static constructors

        /// <summary>
        /// Creates a vector with the given x, y, z coordinates.
        /// </summary>
        /// <param name="x"></param>
        /// <param name="y"></param>
        /// <param name="z"></param>
        /// <returns></returns>
        public static Vector ByCoordinates([Scaling(ScalingDimensionEnum.CartesianPosition)]double x = 0,
                                           [Scaling(ScalingDimensionEnum.CartesianPosition)]double y = 0,
                                           [Scaling(ScalingDimensionEnum.CartesianPosition)]double z = 0)
        {
            // The extents check runs on the user-unit inputs before they are divided into host
            // units.
            CheckArgsForAsmExtents(x, y, z);

            // With scaleFactor 10, the call ByCoordinates(10, 20, 0) stores host coordinates (1,
            // 2, 0), and X and Y read back as 10 and 20.
            return Wrap(HostFactory.Factory.VectorByCoordinates(x / scaleFactor, y / scaleFactor, z / scaleFactor));
        }

        /// <summary>
        /// Creates a vector with the given x, y, z coordinates and a boolean to specify if the vector should be normalized.
        /// </summary>
        /// <param name="x"></param>
        /// <param name="y"></param>
        /// <param name="z"></param>
        /// <param name="normalized">Should the vector be normalized</param>
        /// <returns></returns>
        public static Vector ByCoordinates([Scaling(ScalingDimensionEnum.CartesianPosition)]double x = 0,
                                           [Scaling(ScalingDimensionEnum.CartesianPosition)]double y = 0,
                                           [Scaling(ScalingDimensionEnum.CartesianPosition)]double z = 0,
                                           bool normalized = false)
        {
            CheckArgsForAsmExtents(x, y, z);

            return Wrap(HostFactory.Factory.VectorByCoordinates(x / scaleFactor, y / scaleFactor, z / scaleFactor, normalized));
        }
        #endregion

        #region public static methods

        /// <summary>
        /// Creates a vector by connecting two points.
        /// </summary>
        /// <param name="start"></param>
        /// <param name="end"></param>
        /// <returns></returns>
        public static Vector ByTwoPoints(Point start, Point end)
        {
            // No scaleFactor is applied here; both points go to the host as they are.
            return Wrap(HostFactory.Factory.VectorByTwoPoints(Point.Unwrap(start), Point.Unwrap(end)));
        }

        [Scaling(ScalingDimensionEnum.Vector)]
        public static Vector XAxis()
        {
            // Same correction as Normalized: the host unit axis is divided by scaleFactor so that
            // X reads exactly 1 in user units.
            return Wrap(HostFactory.Factory.VectorXAxis()).Scale(1.0 / scaleFactor);
        }

        [Scaling(ScalingDimensionEnum.Vector)]
        public static Vector YAxis()
        {
            return Wrap(HostFactory.Factory.VectorYAxis()).Scale(1.0 / scaleFactor);
        }

        [Scaling(ScalingDimensionEnum.Vector)]
        public static Vector ZAxis()
        {
            return Wrap(HostFactory.Factory.VectorZAxis()).Scale(1.0 / scaleFactor);
        }
        #endregion

        #region internal static operators for type conversions

        internal static Vector Wrap(IVectorEntity host)
        {
            // A null host produces a null Vector rather than a wrapper around null.
            return (host == null ? null : new Vector(host));
        }

        #endregion

        #region equals, == overridden

        protected override bool Equals(DesignScriptEntity other)
        {
            // If the base comparison already reports equality, the coordinates are not compared.
            if (base.Equals(other))
            {
                return true;
            }

            var otherVector = other as Vector;
            // The coordinates are compared exactly after scaling, so values that differ only by
            // rounding count as unequal; a non-Vector argument gives false.
            return ((otherVector != null) && X.Equals(otherVector.X) && Y.Equals(otherVector.Y) && Z.Equals(otherVector.Z));
        }

        protected override int ComputeHashCode()
        {
            // The hash is built from the same scaled X, Y and Z that Equals compares, so vectors
            // that compare equal also hash equally.
            return HashCode.Combine(X, Y, Z);
        }
        #endregion

        #region ToString

        public override string ToString()
        {
            var builder = GetBuilder();
            AppendTo(builder);
            return builder.ToString();
        }

        internal override void AppendTo(StringBuilder builder)
        {
            // All four printed values come from the scaled getters, so the text shows user units.
            builder.Add("Vector(X = ", X)
                   .Add(", Y = ", Y)
                   .Add(", Z = ", Z)
                   .Add(", Length = ", Length)
                   .Append(")");
        }
        #endregion
    }


    [GenerateFromInterface(typeof(IVertexEntity), typeof(IGeometryFactory), new Type[] { })]
    public partial class Vertex : DesignScriptEntity
    {
        #region internal properties
        internal IVertexEntity VertexEntity
        {
            get
            {
                return HostImpl as IVertexEntity;
            }
        }

        #endregion
        #region runtime helper methods
        internal Vertex(IVertexEntity host) : base(host)
        {
        }

        #endregion
        #region public properties

        public Point PointGeometry
        {
            // The point is wrapped directly, without the Track call applied to the arrays below.
            get { return Point.Wrap(VertexEntity.PointGeometry); }
        }

        public Edge[] AdjacentEdges
        {
            // The wrapped edge array is passed through Track on this vertex before it is returned;
            // AdjacentFaces does the same.
            get { return this.Track(Edge.Wrap(VertexEntity.AdjacentEdges)); }
        }

        public Face[] AdjacentFaces
        {
            get { return this.Track(Face.Wrap(VertexEntity.AdjacentFaces)); }
        }
        #endregion

        #region internal static operators for type conversions

        internal static Vertex Wrap(IVertexEntity host)
        {
            // A null host gives a null Vertex.
            return (host == null ? null : new Vertex(host));
        }

        internal static Vertex[] Wrap(IVertexEntity[] hosts)
        {
            return hosts.Select(Wrap).ToArray();
        }

        internal static Vertex[][] Wrap(IVertexEntity[][] hosts)
        {
            return hosts.Select(Wrap).ToArray();
        }

        internal static IVertexEntity Unwrap(Vertex o)
        {
            // Unlike Vector.Unwrap, this dereferences o directly, so a null vertex throws a
            // NullReferenceException.
            return o.VertexEntity;
        }

        internal static IVertexEntity[] Unwrap(IEnumerable<Vertex> o)
        {
            return o.Select(Unwrap).ToArray();
        }

        internal static IVertexEntity[] Unwrap(Vertex[] o)
        {
            return o.Select(Unwrap).ToArray();
        }

        internal static IVertexEntity[][] Unwrap(Vertex[][] o)
        {
            return o.Select(Unwrap).ToArray();
        }

        #endregion


        #region ToString

        public override string ToString()
        {
            var builder = GetBuilder();
            AppendTo(builder);
            return builder.ToString();
        }


        internal override void AppendTo(StringBuilder builder)
        {
            // PointGeometry asks the host for the point again on each call, so the printed point
            // is wrapped anew every time.
            builder.Add("Vertex(PointGeometry = ", PointGeometry)
                .Append(")");
        }
        #endregion
    }

}
