using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.DesignScript.Interfaces;
using Autodesk.DesignScript.Runtime;
using ProtoGeometryGenerator;

namespace Autodesk.DesignScript.Geometry
{
    [GenerateFromInterface(
        typeof(ICoordinateSystemEntity),
        typeof(IGeometryFactory),
        new[] { typeof(ITransformableEntity) })]
    public class CoordinateSystem : DesignScriptEntity
    {

        // This overload exists because every ITransformableEntity call below returns the general
        // interface, not the coordinate-system one.
        private static CoordinateSystem Wrap(ITransformableEntity coordinateSystem)
        {
            // The `as` cast turns a transform result that is not a coordinate-system entity into
            // null, and the Wrap below maps null to null. Such a result reaches the caller as null
            // and never throws here.
            return CoordinateSystem.Wrap(
                coordinateSystem as ICoordinateSystemEntity);
        }

        #region Public static constructors

        /// <summary>
        /// Returns the identity CoordinateSystem, i.e. X-Axis = (1.0, 0.0, 0.0), 
        /// Y-Axis = (0.0, 1.0, 0.0) and Z-Axis (0.0, 0.0, 1.0).
        /// </summary>
        /// <returns>Identity coordinate system.</returns>
        public static CoordinateSystem Identity()
        {
            return Wrap(HostFactory.Factory.CoordinateSystemIdentity());
        }

        /// <summary>
        ///Constucts an orthogonal cartesian coordinate system positioned at the origin,
        /// specified as an (x,y) pair, whose default X-Axis = (1.0, 0.0, 0.0), 
        /// Y-Axis = (0.0, 1.0, 0.0) and Z-Axis (0.0, 0.0, 1.0).
        /// </summary>
        /// <param name="x">The origin.X</param>
        /// <param name="y">The origin.Y</param>
        /// <returns name="CoordinateSystem">CoordinateSystem by origin</returns>
        public static CoordinateSystem ByOrigin([Scaling(Scaling.ScalingDimensionEnum.Default)] double x = 0.0, [Scaling(Scaling.ScalingDimensionEnum.Default)] double y = 0.0)
        {
            DesignScriptEntity.CheckArgsForAsmExtents(x, y);
            // The origin is given in document units, while the host works in its own units, so
            // each coordinate is divided by scaleFactor. With scaleFactor 10, x = 50 reaches the
            // host as 5. The extents check runs on the undivided values.
            return Wrap(HostFactory.Factory.CoordinateSystemByOrigin(x / scaleFactor, y / scaleFactor));
        }


        /// <summary>
        /// Constucts an orthogonal cartesian coordinate system positioned at the origin,
        /// specified as an (x, y, z) triple, whose default
        /// X-Axis = (1.0, 0.0, 0.0), Y-Axis = (0.0, 1.0, 0.0) and Z-Axis (0.0, 0.0, 1.0).
        /// </summary>
        /// <param name="x">The origin.X</param>
        /// <param name="y">The origin.Y</param>
        /// <param name="z">The origin.Z</param>
        /// <returns name="CoordinateSystem">CoordinateSystem by origin</returns>
        public static CoordinateSystem ByOrigin([Scaling(Scaling.ScalingDimensionEnum.Default)] double x = 0.0, [Scaling(Scaling.ScalingDimensionEnum.Default)] double y = 0.0, [Scaling(Scaling.ScalingDimensionEnum.Default)] double z = 0.0)
        {
            DesignScriptEntity.CheckArgsForAsmExtents(x, y, z);
            return Wrap(HostFactory.Factory.CoordinateSystemByOrigin(x / scaleFactor, y / scaleFactor, z / scaleFactor));
        }

        /// <summary>
        /// Constucts an orthogonal cartesian coordinate system positioned at the origin,
        /// whose default X-Axis = (1.0, 0.0, 0.0), Y-Axis = (0.0, 1.0, 0.0) 
        /// and Z-Axis (0.0, 0.0, 1.0).
        /// </summary>
        /// <param name="origin">The origin.</param>
        /// <returns name="CoordinateSystem">CoordinateSystem by origin</returns>
        public static CoordinateSystem ByOrigin([DefaultArgument("Autodesk.DesignScript.Geometry.Point.ByCoordinates(0, 0, 0)")] Point origin)
        {
            // Unlike the numeric overloads, no scaleFactor division or extents check happens here.
            // The point is passed as its host entity.
            return Wrap(
                HostFactory.Factory.CoordinateSystemByOrigin(
                    Point.Unwrap(origin)));
        }

        /// <summary>
        /// Constucts a coordinate system that is described by a plane.
        /// </summary>
        /// <param name="plane">The plane.</param>
        /// <returns name="CoordinateSystem">CoordinateSystem based on a plane</returns>
        public static CoordinateSystem ByPlane([DefaultArgument("Autodesk.DesignScript.Geometry.Plane.XY()")] Plane plane)
        {
            // The plane goes straight to the host. A null plane throws inside Plane.Unwrap before
            // any host call.
            return Wrap(
                HostFactory.Factory.CoordinateSystemByPlane(
                    Plane.Unwrap(plane)));
        }

        /// <summary>
        /// Constructs an orthogonal cartesian coordinate system, specified as 
        /// an origin point and the two mutually perpendicular unit vectors, 
        /// namely, the X-Axis and the Y-Axis.
        /// </summary>
        /// <param name="origin">The origin.</param>
        /// <param name="xAxis">The X-Axis.</param>
        /// <param name="yAxis">The Y-Axis.</param>
        /// <returns name="CoordinateSystem">CoordinateSystem by vectors</returns>
        public static CoordinateSystem ByOriginVectors([DefaultArgument("Autodesk.DesignScript.Geometry.Point.ByCoordinates(0, 0, 0)")] Point origin, [DefaultArgument("Autodesk.DesignScript.Geometry.Vector.ByCoordinates(1, 0, 0)")] Vector xAxis, [DefaultArgument("Autodesk.DesignScript.Geometry.Vector.ByCoordinates(0, 1, 0)")] Vector yAxis)
        {
            // The axes are unwrapped and passed as given. Nothing here checks that they are unit
            // length or perpendicular.
            return Wrap(
                HostFactory.Factory.CoordinateSystemByOriginVectors(
                    Point.Unwrap(origin),
                    Vector.Unwrap(xAxis),
                    Vector.Unwrap(yAxis)));
        }

        /// <summary>
        /// Constructs an orthogonal cartesian coordinate system, specified as 
        /// an origin point and the three mutually perpendicular unit vectors, 
        /// namely, the X-Axis, the Y-Axis and the Z-Axis.
        /// </summary>
        /// <param name="origin">The origin.</param>
        /// <param name="xAxis">The X-Axis.</param>
        /// <param name="yAxis">The Y-Axis.</param>
        /// <param name="zAxis">The Z-Axis.</param>
        /// <returns name="CoordinateSystem">CoordinateSystem by vectors</returns>
        public static CoordinateSystem ByOriginVectors(
            [DefaultArgument("Autodesk.DesignScript.Geometry.Point.ByCoordinates(0, 0, 0)")] Point origin,
            [DefaultArgument("Autodesk.DesignScript.Geometry.Vector.ByCoordinates(1, 0, 0)")] Vector xAxis,
            [DefaultArgument("Autodesk.DesignScript.Geometry.Vector.ByCoordinates(0, 1, 0)")] Vector yAxis,
            [DefaultArgument("Autodesk.DesignScript.Geometry.Vector.ByCoordinates(0, 0, 1)")] Vector zAxis)
        {
            return Wrap(
                HostFactory.Factory.CoordinateSystemByOriginVectors(
                    Point.Unwrap(origin),
                    Vector.Unwrap(xAxis),
                    Vector.Unwrap(yAxis),
                    Vector.Unwrap(zAxis)));
        }

        /// <summary>
        /// Constructs a cylindrical coordinate system from an existing coordinate system.
        /// The cylindrical coordinate system is built off the provided existing coordinate system.
        /// </summary>
        /// <param name="cs">The coordinate system.</param>
        /// <param name="radius">The radius coordinate.</param>
        /// <param name="theta">The angle coordinate in radians.</param>
        /// <param name="height">The height coordinate.</param>
        /// <returns name="CoordinateSystem">CoordinateSystem by cylindrical coordinates</returns>
        public static CoordinateSystem ByCylindricalCoordinates(
            [DefaultArgument("Autodesk.DesignScript.Geometry.CoordinateSystem.ByOrigin(0, 0, 0)")]CoordinateSystem cs,
            [Scaling(Scaling.ScalingDimensionEnum.Default)] double radius = 0.0,
            double theta = 0.0,
            [Scaling(Scaling.ScalingDimensionEnum.Default)] double height = 0.0)
        {
            DesignScriptEntity.CheckArgsForAsmExtents(radius, height);
            // Only the lengths radius and height are divided by scaleFactor and checked against
            // extents. Theta is an angle in radians and passes through unchanged; scaling it would
            // change the direction.
            return Wrap(HostFactory.Factory.CoordinateSystemByCylindricalCoordinates(Unwrap(cs), radius / scaleFactor, theta, height / scaleFactor));
        }

        /// <summary>
        /// Constructs a spherical coordinate system from an existing coordinate system.
        /// The spherical coordinate system is built off the provided existing coordinate system.
        /// </summary>
        /// <param name="cs">The coordinate system.</param>
        /// <param name="radius">The radius coordinate.</param>
        /// <param name="theta">The theta angle coordinate in radians.</param>
        /// <param name="phi">The phi angle coordinate in radians.</param>
        /// <returns name="CoordinateSystem">CoordinateSystem by spherical coordinates</returns>
        public static CoordinateSystem BySphericalCoordinates(
            [DefaultArgument("Autodesk.DesignScript.Geometry.CoordinateSystem.ByOrigin(0, 0, 0)")]CoordinateSystem cs,
            [Scaling(Scaling.ScalingDimensionEnum.Default)] double radius = 0.0,
            double theta = 0.0,
            double phi = 0.0)
        {
            DesignScriptEntity.CheckArgsForAsmExtents(radius);
            // Radius is the only length here. Theta and phi are radians and are neither scaled nor
            // range-checked.
            return Wrap(HostFactory.Factory.CoordinateSystemBySphericalCoordinates(Unwrap(cs), radius / scaleFactor, theta, phi));
        }
        #endregion

        #region Public instance methods

        /// <summary>
        /// Returns the inverse of the current CoordinateSystem.
        /// </summary>
        /// <returns name="CoordinateSystem">CoordinateSystem</returns>
        public CoordinateSystem Inverse()
        {
            // The inverse and the products below return new wrappers, so this instance is never
            // modified.
            return Wrap(CoordinateSystemEntity.Inverse());
        }

        /// <summary>
        /// Returns the product of the current CoordinateSystem with the 
        /// passed-in CoordinateSystem.
        /// </summary>
        /// <param name="other">The other instance.</param>
        /// <returns name="CoordinateSystem">CoordinateSystem</returns>
        public CoordinateSystem PostMultiplyBy(CoordinateSystem other)
        {
            // Post and pre multiplication call different host methods, and matrix products do not
            // commute in general. Swapping them changes the result.
            return Wrap(CoordinateSystemEntity.PostMultiplyBy(Unwrap(other)));
        }

        /// <summary>
        /// Returns the product of the passed-in CoordinateSystem with the 
        /// current CoordinateSystem.
        /// </summary>
        /// <param name="other">The other instance.</param>
        /// <returns name="CoordinateSystem">CoordinateSystem</returns>
        public CoordinateSystem PreMultiplyBy(CoordinateSystem other)
        {
            return Wrap(CoordinateSystemEntity.PreMultiplyBy(Unwrap(other)));
        }

        /// <summary>
        /// Returns the Scale factors of the CoordinateSystem as a Vector.
        /// </summary>
        /// <returns name="Vector">Vector</returns>
        [Scaling(Scaling.ScalingDimensionEnum.ScaleVector)]
        public Vector ScaleFactor()
        {
            // The host reports scale in its own units, so the result is multiplied by
            // 1/scaleFactor. With scaleFactor 10, a host value of 20 becomes 2.
            return Vector.Wrap(CoordinateSystemEntity.ScaleFactor()).Scale(1.0 / scaleFactor);
        }

        /// <summary>
        /// Returns a Boolean indicating if the current CoordinateSystem is equal to 
        /// the passed-in CoordinateSystem.
        /// </summary>
        /// <param name="other">The other instance.</param>
        /// <returns name="isEqual">bool</returns>
        public bool IsEqualTo(CoordinateSystem other)
        {
            // This is the host's own comparison, separate from the overridden Equals, which
            // compares the seven wrapped values exactly.
            return CoordinateSystemEntity.IsEqualTo(Unwrap(other));
        }

        #endregion

        #region Implementation of ITransformableEntity

        /// <summary>
        /// Translates the CoordinateSystem along the X, Y and Z axes.
        /// </summary>
        /// <param name="xTranslation">Distance along the X-axis of world coordinates to translate the CoordinateSystem.</param>
        /// <param name="yTranslation">Distance along the Y-axis of world coordinates to translate the CoordinateSystem.</param>
        /// <param name="zTranslation">Distance along the Z-axis of world coordinates to translate the CoordinateSystem.</param>
        public CoordinateSystem Translate([Scaling(Scaling.ScalingDimensionEnum.Default)] double xTranslation = 0.0, [Scaling(Scaling.ScalingDimensionEnum.Default)] double yTranslation = 0.0, [Scaling(Scaling.ScalingDimensionEnum.Default)] double zTranslation = 0.0)
        {
            DesignScriptEntity.CheckArgsForAsmExtents(xTranslation, yTranslation, zTranslation);
            // All three distances are lengths, so each is divided by scaleFactor after the extents
            // check on the document-unit values.
            return Wrap(((ITransformableEntity)CoordinateSystemEntity).Translate(xTranslation / scaleFactor, yTranslation / scaleFactor, zTranslation / scaleFactor));
        }

        /// <summary>
        /// Translates the CoordinateSystem along the provided direction vector by a distance.
        /// </summary>
        /// <param name="direction">The direction vector along which to translate the CoordinateSystem.</param>
        public CoordinateSystem Translate(Vector direction)
        {
            // No division happens here. The vector is handed over as its host entity, and its own
            // length sets the distance.
            return Wrap(((ITransformableEntity)CoordinateSystemEntity).Translate(Vector.Unwrap(direction)));
        }

        /// <summary>
        /// Translates the CoordinateSystem along the provided direction vector by a distance.
        /// </summary>
        /// <param name="direction">The direction vector along which to translate the CoordinateSystem.</param>
        /// <param name="distance">Distance to translate the CoordinateSystem.</param>
        public CoordinateSystem Translate(Vector direction, [Scaling(Scaling.ScalingDimensionEnum.Default)] double distance = 0.0)
        {
            DesignScriptEntity.CheckArgsForAsmExtents(distance);
            // Only the distance is divided by scaleFactor. The direction vector is passed as its
            // host entity unchanged.
            return Wrap(((ITransformableEntity)CoordinateSystemEntity).Translate(Vector.Unwrap(direction), distance / scaleFactor));
        }

        /// <summary>
        /// Apply the transform computed by computing the CoordinateSystem that maps CoordinateSystem.World to the passed-in CoordinateSystem
        /// </summary>
        /// <param name="coordinateSystem">CoordinateSystem to transform to.</param>
        /// <returns name="CoordinateSystem">CoordinateSystem</returns>
        public CoordinateSystem Transform(CoordinateSystem coordinateSystem)
        {
            return Wrap(((ITransformableEntity)CoordinateSystemEntity).Transform(Unwrap(coordinateSystem)));
        }

        /// <summary>
        /// Transforms the CoordinateSystem from a source CoordinateSystem to a target CoordinateSystem.
        /// </summary>
        /// <param name="targetCoordinateSystem">The CoordinateSystem to be set as the new coordinate system.</param>
        /// <param name="sourceCoordinateSystem">The CoordinateSystem whose coordinates needs to be set to the targetCoordinateSystem.</param>
        public CoordinateSystem Transform(CoordinateSystem targetCoordinateSystem, CoordinateSystem sourceCoordinateSystem)
        {
            // The host receives target before source, the same order as the parameters. Swapping
            // them applies the reverse mapping.
            return Wrap(((ITransformableEntity)CoordinateSystemEntity).Transform(
                Unwrap(targetCoordinateSystem),
                Unwrap(sourceCoordinateSystem)));
        }

        /// <summary>
        /// Rotates the CoordinateSystem from an origin point by a provided axis and angle.
        /// </summary>
        /// <param name="origin">The origin point about which to rotate the CoordinateSystem.</param>
        /// <param name="axis">The axis vector about which to rotate the CoordinateSystem.</param>
        /// <param name="degrees">The angle (in degrees) by which to rotate the CoordinateSystem.</param>
        public CoordinateSystem Rotate(Point origin, Vector axis, double degrees = 0.0)
        {
            // Degrees are an angle and are passed through unscaled. Only the Rotate overloads here
            // take degrees; the cylindrical and spherical constructors take radians.
            return Wrap(((ITransformableEntity)CoordinateSystemEntity).Rotate(Point.Unwrap(origin), Vector.Unwrap(axis), degrees));
        }

        /// <summary>
        /// Rotates the CoordinateSystem by about a base plane in its local X (Red), Y (Green), and Z (Blue) axes, respectively.
        /// </summary>
        /// <param name="basePlane">The base plane about which axis to perform the rotation.</param>
        /// <param name="degrees">The angle (in degrees) by which to rotate the CoordinateSystem.</param>
        public CoordinateSystem Rotate(Plane basePlane, double degrees = 0.0)
        {
            return Wrap(((ITransformableEntity)CoordinateSystemEntity).Rotate(Plane.Unwrap(basePlane), degrees));
        }

        /// <summary>
        /// Scales the CoordinateSystem uniformly by a given amount.
        /// </summary>
        /// <param name="amount">The amount by which to scale the CoordinateSystem.</param>
        public CoordinateSystem Scale(double amount = 1.0)
        {
            // Scale amounts are ratios and carry no unit, so they are not divided by scaleFactor,
            // unlike the Translate distances.
            return Wrap(((ITransformableEntity)CoordinateSystemEntity).Scale(amount));
        }

        /// <summary>
        /// Scales the CoordinateSystem by the given amounts in their local X, Y, and Z axes, respectively.
        /// </summary>
        /// <param name="xamount">The amount by which to scale the CoordinateSystem about the local X axis.</param>
        /// <param name="yamount">The amount by which to scale the CoordinateSystem about the local Y axis.</param>
        /// <param name="zamount">The amount by which to scale the CoordinateSystem about the local Z axis.</param>
        public CoordinateSystem Scale(double xamount = 1.0, double yamount = 1.0, double zamount = 1.0)
        {
            // Each of the three ratios is passed unscaled in the same x, y, z order.
            return Wrap(((ITransformableEntity)CoordinateSystemEntity).Scale(xamount, yamount, zamount));
        }

        /// <summary>
        /// Scales the CoordinateSystem in its local X, Y, and Z axes, respectively, 
        /// by the given amounts from a given plane origin.
        /// </summary>
        /// <param name="plane">The plane from the origin of which to scale about.</param>
        /// <param name="xamount">The amount by which to scale the CoordinateSystem about the local X axis.</param>
        /// <param name="yamount">The amount by which to scale the CoordinateSystem about the local Y axis.</param>
        /// <param name="zamount">The amount by which to scale the CoordinateSystem about the local Z axis.</param>
        public CoordinateSystem Scale(Plane plane, double xamount = 1.0, double yamount = 1.0, double zamount = 1.0)
        {
            return Wrap(((ITransformableEntity)CoordinateSystemEntity).Scale(Plane.Unwrap(plane), xamount, yamount, zamount));
        }

        /// <summary>
        /// Scales the CoordinateSystem by a vector distance about a given plane.
        /// </summary>
        /// <param name="basePoint">The origin of the transform.</param>
        /// <param name="from">The start point of the transform.</param>
        /// <param name="to">The end point of the transform</param>
        public CoordinateSystem Scale(Point basePoint, Point from, Point to)
        {
            return Wrap(((ITransformableEntity)CoordinateSystemEntity).Scale(Point.Unwrap(basePoint), Point.Unwrap(from), Point.Unwrap(to)));
        }

        /// <summary>
        /// Scales the CoordinateSystem in a 1D plane by a vector distance.
        /// </summary>
        /// <param name="basePoint">The origin.</param>
        /// <param name="from">Where from point (for identifying the direction of measurement).</param>
        /// <param name="to">Where to point (for identifying the direction of measurement).</param>
        public CoordinateSystem Scale1D(Point basePoint, Point from, Point to)
        {
            return Wrap(((ITransformableEntity)CoordinateSystemEntity).Scale1D(Point.Unwrap(basePoint), Point.Unwrap(from), Point.Unwrap(to)));
        }

        /// <summary>
        ///  Scales the CoordinateSystem in a 2D plane by a vector distance.
        /// </summary>
        /// <param name="basePlane">The base Plane.</param>
        /// <param name="from">Where from point (for identifying the direction of measurement).</param>
        /// <param name="to">Where to point (for identifying the direction of measurement).</param>
        public CoordinateSystem Scale2D(Plane basePlane, Point from, Point to)
        {
            return Wrap(((ITransformableEntity)CoordinateSystemEntity).Scale2D(Plane.Unwrap(basePlane), Point.Unwrap(from), Point.Unwrap(to)));
        }

        /// <summary>
        /// Mirrors the CoordinateSystem about a specified plane.
        /// </summary>
        /// <param name="mirrorPlane">The plane about which to mirror.</param>
        public CoordinateSystem Mirror(Plane mirrorPlane)
        {
            return Wrap(((ITransformableEntity)CoordinateSystemEntity).Mirror(Plane.Unwrap(mirrorPlane)));
        }

        #endregion

        #region Internal Static Methods

        // `new` hides the base-class Wrap and Unwrap helpers, so the call resolves by the static
        // type used at the call site.
        internal static new CoordinateSystem Wrap(ICoordinateSystemEntity host)
        {
            // A null host yields null rather than a wrapper around nothing. Every constructor and
            // transform here relies on this to pass host failures back as null.
            return host == null ? null : new CoordinateSystem(host);
        }

        internal static new CoordinateSystem[] Wrap(ICoordinateSystemEntity[] hosts)
        {
            // The outer array must not be null. Select throws on it before any element is read.
            // Null elements become null entries because each one goes through the single-host
            // Wrap.
            return hosts.Select(Wrap).ToArray();
        }

        internal static new CoordinateSystem[][] Wrap(ICoordinateSystemEntity[][] hosts)
        {
            return hosts.Select(Wrap).ToArray();
        }

        internal static new ICoordinateSystemEntity Unwrap(CoordinateSystem o)
        {
            // A null argument throws NullReferenceException here, so every public method that
            // takes a CoordinateSystem needs a non-null one. The result can still be null if the
            // wrapped host is not a coordinate-system entity.
            return o.CoordinateSystemEntity;
        }

        internal static new ICoordinateSystemEntity[] Unwrap(IEnumerable<CoordinateSystem> o)
        {
            // Each element is unwrapped one by one, so one null element throws for the whole call.
            return o.Select(Unwrap).ToArray();
        }

        internal static new ICoordinateSystemEntity[] Unwrap(CoordinateSystem[] o)
        {
            return o.Select(Unwrap).ToArray();
        }

        internal static new ICoordinateSystemEntity[][] Unwrap(CoordinateSystem[][] o)
        {
            return o.Select(Unwrap).ToArray();
        }

        #endregion

        #region Internal Instance Methods

        internal CoordinateSystem(ICoordinateSystemEntity host)
            : base(host)
        {
        }

        #endregion

        #region Internal Instance Properties

        internal ICoordinateSystemEntity CoordinateSystemEntity
        {
            // The `as` cast yields null when the stored host is another entity type. Every
            // instance member then fails on first use rather than here.
            get { return HostImpl as ICoordinateSystemEntity; }
        }

        #endregion

        #region Obsolete static constructors

        /// <summary>
        /// Constructs a coordinate system from a matrix.
        /// </summary>
        /// <param name="matrix">The coordinate system as an array of 16 elements.</param>
        /// <returns>CoordinateSystem by matrix</returns>
        [Obsolete("This method is deprecated and will be removed in a future version of Dynamo.")]
        [IsObsolete("coordinatesystem_bymatrix_deprecated", typeof(Autodesk.DesignScript.Geometry.Properties.Resources))]
        [IsVisibleInDynamoLibrary(false)]
        public static CoordinateSystem ByMatrix(Double[] matrix)
        {
            // The matrix array goes to the host untouched. Its elements are neither divided by
            // scaleFactor nor checked against extents, and nothing here checks its length.
            return Wrap(HostFactory.Factory.CoordinateSystemByMatrix(matrix));
        }
        #endregion

        #region Rest
        /// <summary>
        /// Returns a Boolean indicating if the CoordinateSystem isSingular. Number of 
        /// zero scale factors across the three axis is one.
        /// </summary>
        public bool IsSingular
        {
            // These flags and the determinant come straight from the host. No unit conversion is
            // applied, because they are unitless.
            get { return CoordinateSystemEntity.IsSingular; }
        }

        /// <summary>
        /// Returns a Boolean indicating if the CoordinateSystem isScaledOrtho. If only 
        /// one of the axis has a scale factor.
        /// </summary>
        public bool IsScaledOrtho
        {
            get { return CoordinateSystemEntity.IsScaledOrtho; }
        }

        /// <summary>
        /// Returns a Boolean indicating if the CoordinateSystem isUniscaledOrtho. If 
        /// all three axis have same scale factor.
        /// </summary>
        public bool IsUniscaledOrtho
        {
            get { return CoordinateSystemEntity.IsUniscaledOrtho; }
        }

        /// <summary>
        /// Returns the determinant of the 3x3 matrix comprising the CoordinateSystem.
        /// </summary>
        public double Determinant
        {
            // The determinant is read from the host matrix and not rescaled, so it reflects
            // host-unit axes.
            get { return CoordinateSystemEntity.Determinant; }
        }

        /// <summary>
        /// Returns the Origin of the CoordinateSystem.
        /// </summary>
        public Point Origin
        {
            get { return (Point.Wrap(CoordinateSystemEntity.Origin)); }
        }

        /// <summary>
        /// Returns the X-axis of the CoordinateSystem.
        /// </summary>
        [Scaling(Scaling.ScalingDimensionEnum.ScaleVector)]
        public Vector XAxis
        {
            // The axis vector is multiplied by 1/scaleFactor on the way out, mirroring the
            // division applied to inputs. The same rule holds for YAxis and ZAxis, which Equals,
            // the hash and ToString all read. Origin is wrapped without this step.
            get { return Vector.Wrap(CoordinateSystemEntity.XAxis.Scale(1.0 / scaleFactor)); }
        }

        /// <summary>
        /// Returns the Y-axis of the CoordinateSystem.
        /// </summary>
        [Scaling(Scaling.ScalingDimensionEnum.ScaleVector)]
        public Vector YAxis
        {
            get { return Vector.Wrap(CoordinateSystemEntity.YAxis.Scale(1.0 / scaleFactor)); }
        }

        /// <summary>
        /// Returns the Z-axis of the CoordinateSystem.
        /// </summary>
        [Scaling(Scaling.ScalingDimensionEnum.ScaleVector)]
        public Vector ZAxis
        {
            get { return Vector.Wrap(CoordinateSystemEntity.ZAxis.Scale(1.0 / scaleFactor)); }
        }

        /// <summary>
        /// Returns the X-Scale factor of the CoordinateSystem.
        /// </summary>
        public double XScaleFactor
        {
            // The scale factors are ratios and pass through without unit conversion, so they read
            // the same under any document scale.
            get { return CoordinateSystemEntity.XScaleFactor; }
        }

        /// <summary>
        /// Returns the Y-Scale factor of the CoordinateSystem.
        /// </summary>
        public double YScaleFactor
        {
            get { return CoordinateSystemEntity.YScaleFactor; }
        }

        /// <summary>
        /// Returns the Z-Scale factor of the CoordinateSystem.
        /// </summary>
        public double ZScaleFactor
        {
            get { return CoordinateSystemEntity.ZScaleFactor; }
        }

        /// <summary>
        /// Returns the XY plane.
        /// </summary>
        public Plane XYPlane
        {
            get { return (Plane.Wrap(CoordinateSystemEntity.XYPlane)); }
        }

        /// <summary>
        /// Returns the YZ plane.
        /// </summary>
        public Plane YZPlane
        {
            get { return (Plane.Wrap(CoordinateSystemEntity.YZPlane)); }
        }

        /// <summary>
        /// Returns the ZX plane.
        /// </summary>
        public Plane ZXPlane
        {
            get { return (Plane.Wrap(CoordinateSystemEntity.ZXPlane)); }
        }

        #endregion

        #region Serialization

        /// <summary>
        /// Serializes the CoordinateSystem to a JSON string.
        /// </summary>
        /// <returns></returns>
        [SupressImportIntoVM]
        public string ToJson()
        {
            // The current scaleFactor is passed to the host serializer. Output written under one
            // document scale needs that same scale when read back.
            return HostImpl.ToJson(scaleFactor);
        }

        /// <summary>
        /// Constructs CoordinateSystem from JSON string
        /// </summary>
        /// <param name="json"></param>
        /// <returns></returns>
        [SupressImportIntoVM]
        [GenerateShadowing("FromJson", new[] { typeof(string), typeof(Double) })]
        public static CoordinateSystem FromJson(string json)
        {
            // The same scaleFactor that ToJson passes is used here, so a round trip only restores
            // the system when the document scale has not changed in between.
            return Wrap(HostFactory.Factory.CoordinateSystemFromJson(json, scaleFactor));
        }

        #endregion

        // Overriding Equals and GetHashCode methods. These are used in existance checks in geometry library
        // when an equal CoordinateSystem object to be deleted is received for deletion. At that time, the Hash
        // code computed to find the exists is based on the hash code of the different properties of CoordinateSystem object.
        // If these overrides are not provided, the base implmentation of hash based on reference equality
        // will be not satisfy this object equality checks. This will result in situations, as mentioned above, where the object to be deleted
        // will be reported as "not existing", even if a equal object is present in the list of live objects.
        protected override bool Equals(DesignScriptEntity other)
        {
            // The base comparison runs first and short-circuits, so the seven property reads are
            // only paid when it reports a mismatch.
            if (base.Equals(other))
            {
                return true;
            }
            else if (other is CoordinateSystem)
            {
                var otherCoordSys = other as CoordinateSystem;
                // Each side rebuilds its Origin and axis wrappers on every call, so comparison is
                // by value and never by reference. The doubles are compared exactly, with no
                // tolerance, so 1.0 and 1.0000000001 differ. Double.Equals treats NaN as equal to
                // NaN.
                return this.Origin.Equals(otherCoordSys.Origin)
                    && this.XAxis.Equals(otherCoordSys.XAxis)
                    && this.YAxis.Equals(otherCoordSys.YAxis)
                    && this.ZAxis.Equals(otherCoordSys.ZAxis)
                    && this.XScaleFactor.Equals(otherCoordSys.XScaleFactor)
                    && this.YScaleFactor.Equals(otherCoordSys.YScaleFactor)
                    && this.ZScaleFactor.Equals(otherCoordSys.ZScaleFactor);
            }

            // Any other DesignScriptEntity type, or null, is never equal to a coordinate system.
            return false;
        }

        // This hash must use the same seven values that Equals compares, so equal systems land in
        // the same bucket during the existence checks described above. A field added to one method
        // must be added to the other. HashCode.Combine is seeded per process, so these hashes must
        // never be persisted or compared across runs.
        protected override int ComputeHashCode()
        {
            return HashCode.Combine(
                Origin,
                XAxis,
                YAxis,
                ZAxis,
                XScaleFactor,
                YScaleFactor,
                ZScaleFactor);
        }

        /// <summary>
        /// Returns a string representation of this CoordinateSystem.
        /// </summary>
        public override string ToString()
        {
            // The builder comes from GetBuilder, and AppendTo writes into it. A CoordinateSystem
            // nested in another entity's text can reuse AppendTo without allocating its own
            // builder.
            var builder = GetBuilder();
            AppendTo(builder);
            return builder.ToString();
        }

        // The fields are written in the same order that Equals compares them. Origin and the axes
        // go through their own wrappers, so the printed axes are in document units.
        internal override void AppendTo(System.Text.StringBuilder builder)
        {
            builder
                .Add("CoordinateSystem(Origin = ", Origin)
                .Add(", XAxis = ", XAxis)
                .Add(", YAxis = ", YAxis)
                .Add(", ZAxis = ", ZAxis)
                .Add(", XScaleFactor = ", XScaleFactor)
                .Add(", YScaleFactor = ", YScaleFactor)
                .Add(", ZScaleFactor = ", ZScaleFactor)
                .Append(")");
        }

    }

}
