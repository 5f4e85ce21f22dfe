using System;
using System.Collections.Generic;
using System.Text;
using System.Linq;

using Autodesk.DesignScript.Interfaces;
using Autodesk.DesignScript.Runtime;
using static Autodesk.DesignScript.Runtime.Scaling;
using ProtoGeometryGenerator;

using DynamoServices;
using Autodesk.DesignScript.Geometry.Properties;

namespace Autodesk.DesignScript.Geometry
{
    /// <summary>
    /// Class representing a General Mesh
    /// comprising of points in 3D space (vertices), faces and edges.
    /// </summary>
    [GenerateFromInterface((typeof(IMeshEntity)), typeof(IGeometryFactory))]
    public class Mesh : DesignScriptEntity
    {
        #region public properties

        /// <summary>
        /// Flatten vertices of the mesh, returning double
        /// x, y, z values of all the vertices whose indexes form the
        /// vertices of triangles comprising the surface. The resultant length
        /// of items is 3 times the list of VertexIndicesByTri.
        /// </summary>
        public IEnumerable<double> VerticesAsThreeNumbers
        {
            get
            {
                // Host coordinates are in kernel units; multiplying each by scaleFactor converts
                // them to document units. With scaleFactor 10, a host value of 0.5 comes back as
                // 5.
                return MeshEntity.VerticesAsThreeNumbers.Select(x=> x*scaleFactor).ToArray();
            }
        }

        /// <summary>
        /// Flatten edges of the mesh, returning double
        /// x, y, z values of all the vertices whose indexes form the
        /// endpoints of the edges comprising the mesh. The resultant length
        /// of items is 6 times the list of VertexIndicesByTri. Every six list elements
        /// whose index % 6 == 0 is the line segment to create.
        /// </summary>
        public IEnumerable<double> EdgesAsSixNumbers
        {
            get
            {

                // Every coordinate is linear, so the one factor converts all six numbers of each
                // edge.
                return MeshEntity.EdgesAsSixNumbers.Select(x => x * scaleFactor).ToArray();
            }
        }

        /// <summary>
        /// Flatten triangles of the mesh, returning double
        /// x, y, z values of all the vertices whose indexes form the
        /// fan triangles comprising the mesh. The resultant length
        /// of items is 9 times the list of VertexIndicesByTri. Every nine list elements
        /// whose index % 9 == 0 is the 3 points to create the fan triangle.
        /// </summary>
        public IEnumerable<double> TrianglesAsNineNumbers
        {
            get
            {
                // Same linear conversion as the vertex coordinates, applied to all nine numbers of
                // each triangle.
                return MeshEntity.TrianglesAsNineNumbers.Select(x => x * scaleFactor).ToArray();
            }
        }

        #endregion

        #region public static constructors

        /// <summary>
        /// Create a Mesh from Json.
        /// </summary>
        /// <param name="json">Json representing a mesh.</param>
        /// <returns name="mesh">Constructed Mesh.</returns>

        [SupressImportIntoVM]
        [GenerateShadowing("FromJson", new Type[] { typeof(string), typeof(double) })]
        public static Mesh FromJson(string json)
        {
            // The scale factor goes to the host so that incoming JSON values in document units
            // come out in kernel units.
            return Wrap(HostFactory.Factory.MeshFromJson(json, scaleFactor));
        }

        /// <summary>
        /// Serialize this Mesh to Json.
        /// </summary>
        /// <returns>Json representing the mesh.</returns>
        [SupressImportIntoVM]
        public virtual string ToJson()
        {
            // Serialises with the current scale factor, so the JSON holds document units and not
            // kernel units.
            return MeshEntity.MeshToJson(scaleFactor);
        }

        #endregion 

        #region internal methods

        /// <summary>
        /// Gets the ToString method for this type.
        /// </summary>
        public override string ToString()
        {
            // A fixed name; unlike NurbsCurve, no property values are included.
            return "Mesh";
        }

        internal override void AppendTo(StringBuilder builder)
        {
            // Kept identical to ToString so that both text forms of a mesh agree.
            builder.Append("Mesh");
        }

        /// <summary>
        /// The host entity is handed to the base class and read back later through MeshEntity.
        /// </summary>
        internal Mesh(IMeshEntity host) : base(host)
        {
        }

        internal IMeshEntity MeshEntity
        {
            // The "as" cast yields null and not an exception if HostImpl is not a mesh entity;
            // members that dereference MeshEntity would then throw.
            get { return HostImpl as IMeshEntity; }
        }

        /// <summary>
        /// The connections of triangles that define the faces making up the mesh.
        /// </summary>
        /// 
        public IndexGroup[] FaceIndices
        {
            get
            {
                // Face indices are unitless, so they are wrapped without any scaling.
                return IndexGroup.Wrap(MeshEntity.FaceIndices);
            }
        }

        /// <summary>
        /// The per vertex normals.
        /// </summary>
        /// 
        [Scaling(ScalingDimensionEnum.Volatile)]
        public Vector[] VertexNormals
        {
            get
            {
                // Normals are divided by scaleFactor, the reverse of the coordinate conversion,
                // and the property is marked Volatile for that reason. With scaleFactor 10, a host
                // normal of length 1 comes back with length 0.1.
                return Vector.Wrap(MeshEntity.VertexNormals.Select
                    (x=> x.Scale(Convert.ToDouble(1)/scaleFactor)).ToArray());
            }
        }
        
        /// <summary>
        /// The list of Vertices from which the mesh is constructed, in sequence.
        /// </summary>
        /// 
        public Point[] VertexPositions
        {
            get
            {
                // Points are wrapped as they are; any unit conversion is left to Point.Wrap.
                return Point.Wrap(MeshEntity.VertexPositions);
            }
        }

        /// <summary>
        /// The number of vertices that comprise this mesh instance.
        /// </summary>
        public int VertexCount
        {
            get
            {
                // Counts are unitless and are passed through unscaled.
                return MeshEntity.VertexCount;
            }
        }

        /// <summary>
        /// The count of the number of Edges in this mesh instance.
        /// </summary>
        public int EdgeCount
        {
            get
            {
                // Unitless count, passed through unscaled.
                return MeshEntity.EdgeCount;
            }
        }

        /// <summary>
        /// The count of the number of Triangles in this mesh instance.
        /// </summary>
        public int TriangleCount
        {
            get
            {
                // Unitless count, passed through unscaled.
                return MeshEntity.TriangleCount;
            }
        }

        /// <summary>
        /// Calculates the geometry's volume.
        /// </summary>
        /// <returns>Volume of the mesh instance.</returns>
        [Scaling(ScalingDimensionEnum.Volume)]
        public double Volume
        {
            get
            {
                // Volume scales with the cube of the length factor. With scaleFactor 10, a host
                // volume of 2 becomes 2000.
                return MeshEntity.Volume*Math.Pow(scaleFactor,3);
            }
        }

        /// <summary>
        /// Calculates the area of this mesh instance.
        /// </summary>
        /// <returns>Area of the mesh</returns>
        [Scaling(ScalingDimensionEnum.Area)]
        public double Area
        {
            get
            {
                // Area scales with the square of the length factor. With scaleFactor 10, a host
                // area of 2 becomes 200.
                return MeshEntity.Area*Math.Pow(scaleFactor,2);
            }
        }

        /// <summary>
        /// Indices of vertexes connected
        /// together by triangle connections e.g. the raw
        /// data which constructs the faces of the mesh
        /// </summary>
        /// <returns>Vertexes collected forming the faces of the mesh </returns>
        public List<int> VertexIndicesByTri()
        {
            // Raw vertex indices, unitless and unscaled. The list comes straight from the host.
            return MeshEntity.VertexIndicesByTri();
        }

        /// <summary>
        /// Calls the GetEdges method on the host to
        /// return lines from the mesh component.
        /// </summary>
        /// <returns> Lines of the Mesh's edges. </returns>
        public Line[] Edges()
        {
            // Edge lines are wrapped directly, and any unit conversion is left to Line.Wrap.
            return Line.Wrap(MeshEntity.Edges());
        }

        /// <summary>
        /// Calls the Fans method on the host to
        /// return triangles from the mesh component.
        /// </summary>
        /// <returns> Triangles of the Mesh component. </returns>
        public Surface[] Triangles()
        {
            // Each triangle is returned as a Surface, not as a Mesh.
            return Surface.Wrap(MeshEntity.Triangles());
        }

        /// <summary>
        /// Returns the bounding box of the mesh.
        /// </summary>
        /// <returns>Bounding Box of the mesh</returns>
        public BoundingBox BoundingBox()
        {
            // Fully qualified because this method's own name, BoundingBox, hides the BoundingBox
            // type inside this class.
            return Autodesk.DesignScript.Geometry.BoundingBox.Wrap(MeshEntity.BoundingBox());
        }
        

        /// <summary>
        /// Returns the current mesh instance exploded into its
        /// constituent triangles
        /// </summary>
        /// <returns>The mesh exploded into its constituent triangle components.</returns>
        public Mesh[] Explode()
        {
            // Uses the array overload of Wrap, which maps a null element to a null Mesh.
            return Wrap(MeshEntity.Explode());
        }

        /// <summary>
        /// Returns the per-triangle normals of the mesh.
        /// </summary>
        /// <returns>The per-triangle normals.</returns>
        [Scaling(ScalingDimensionEnum.Volatile)]
        public Vector[] TriangleNormals()
        {
            // Same inverse scaling as VertexNormals. Here it is applied after wrapping, to the
            // wrapped Vector objects.
            return Vector.Wrap(MeshEntity.TriangleNormals()).Select
                (x => x.Scale(Convert.ToDouble(1) / scaleFactor)).ToArray();
        }

        /// <summary>
        /// Returns the per-triangle centroids of the mesh.
        /// </summary>
        /// <returns>The per-triangle centroids.</returns>
        /// 
        public Point[] TriangleCentroids()
        {
            // Centroid points are wrapped as they are, with no explicit scaling.
            return Point.Wrap(MeshEntity.TriangleCentroids());
        }

        #endregion
        #region methods

        #region boolean

        /// <summary>
        /// Calculates the union between the instance it's called on and the
        /// other mesh specified.
        /// </summary>
        /// <param name="tool">The mesh to use when intersecting the current one.</param>
        /// <returns>Openscad union between the two instances called on and specified.</returns>
        public Mesh BooleanUnion(Mesh tool)
        {
            // Unwrap dereferences tool, so a null tool throws a NullReferenceException here.
            return Wrap(MeshEntity.BooleanUnion(Unwrap(tool)));
        }

        /// <summary>
        /// Calculates the difference using openscad differences between the mesh
        /// instance member is being called on and the tool specified.
        /// </summary>
        /// <param name="tool">The mesh to use when doing the difference calculation.</param>
        /// <returns>Mesh resulting from the calculation completed.</returns>
        public Mesh BooleanDifference(Mesh tool)
        {
            // The instance is the mesh being cut and tool is what is subtracted; swapping them
            // changes the result.
            return Wrap(MeshEntity.BooleanDifference(Unwrap(tool)));
        }

        /// <summary>
        /// Calculates the intersection using an algorithm similar to openscads
        /// intersection method with the incoming mesh instance and the tool
        /// specified.
        /// </summary>
        /// <param name="tool">Mesh to use when calculating the intersection between
        /// the called on instance and the specified.</param>
        /// <returns>Mesh that results from the intersection calculation.</returns>
        public Mesh BooleanIntersection(Mesh tool)
        {
            // A null tool fails inside Unwrap before the host is ever called.
            return Wrap(MeshEntity.BooleanIntersection(Unwrap(tool)));
        }

        #endregion

        #region mesh repair

        /// <summary>
        /// Runs a combination of two operations, close cracks, followed by make watertight.
        /// This calls harmonizenormals in the original.
        /// </summary>
        /// <returns>Mesh that results from the original.</returns>
        public Mesh Repair()
        {
            // Returns a new wrapped mesh, or null if the host returns null.
            return Wrap(MeshEntity.Repair());
        }

        /// <summary>
        /// Closes cracks detected in this mesh. And returns both results and number of cracks closed.
        /// </summary>
        /// <returns>Mesh generated from closing the cracks in the original.</returns>
        public Mesh CloseCracks()
        {
            // Only the mesh is returned here; the host result is wrapped as a mesh alone.
            return Wrap(MeshEntity.CloseCracks());
        }

        /// <summary>
        /// If the mesh has any unfilled hole this method fills them and returns a mesh
        /// which is watertight.
        /// Note: If your mesh has big holes, you should call CloseCracks first.
        /// </summary>
        /// <returns>If the method had to close more holes, it returns a new mesh instance whose
        /// triangles are all filled to be a closed shell.</returns>
        public Mesh MakeWatertight()
        {
            // Returns null if the host returns null, because Wrap maps null to null.
            return Wrap(MeshEntity.MakeWatertight());
        }

        /// <summary>
        /// Punch a number of hole through the mesh to make it hollow.
        /// </summary>
        /// <param name="holeCount">Number of holes to make</param>
        /// <param name="holeRadius">Size of hole to create in mm (or scaling unit).</param>
        /// <param name="wallThickness">Thickness of the wall in mm (or scaling unit).</param>
        /// <param name="solidResolution">Resolution to use when making an initial solid from the mesh</param>
        /// <param name="meshResolution">Resolution to use when remeshing our hollowed out mesh</param>
        /// <returns>Returns a new mesh instance.</returns>
        public Mesh MakeHollow(int holeCount = 1, double holeRadius = 1.5, double wallThickness = 2,
                                double solidResolution = 128.0, double meshResolution = 128.0)
        {
            // Lengths are passed to the host without dividing by scaleFactor, unlike Translate and
            // the primitive constructors.
            return Wrap(MeshEntity.MakeHollow(holeCount, holeRadius, wallThickness, solidResolution, meshResolution));
        }

        /// <summary>
        /// Generate support volumes of POM using the mesh faces to punch holes as supports for 3d printing.
        /// </summary>
        /// <param name="baseHeight">Radius of base of support in mm (or scaling if unit specified) - point of contact with mesh</param>
        /// <param name="baseDiameter">Diameter of base of support in mm (or scaling if unit specified) - point of contact with mesh</param>
        /// <param name="postDiameter">Diameter of post (scaling unit specified or mm).</param>
        /// <param name="tipHeight">Height of tip of the support (mm or scaling unit specified).</param>
        /// <param name="tipDiameter">Diameter of the tip of the support (point of contact with bed) - (mm or scaling unit specified).</param>
        /// <returns></returns>
        public Mesh GenerateSupport(double baseHeight = 0.4, double baseDiameter = 8.0, double postDiameter = 3.0,
                                  double tipHeight = 1.0, double tipDiameter = 0.5)
        {
            // All five dimensions are passed to the host as given, without any unit conversion
            // here.
            return Wrap(MeshEntity.GenerateSupport(baseHeight, baseDiameter, postDiameter, tipHeight, tipDiameter));
        }

        /// <summary>
        /// Returns the surface converted to the specified triangle count,specified as a value between 0 and 1.
        /// </summary>
        /// <param name="triangleCount">Count of triangles.</param>
        /// <returns>Mesh that results from the triangle count reduction operation.</returns>
        public Mesh Reduce(double triangleCount)
        {
            // The value is passed through unchecked; the documented range of 0 to 1 is not
            // enforced here.
            return Wrap(MeshEntity.Reduce(triangleCount));
        }

        /// <summary>
        /// Remesh the mesh instance this method is called on.
        /// </summary>
        /// <returns>Mesh result of remeshing instance.</returns>
        public Mesh Remesh()
        {
            // Returns a new mesh; this instance is not modified.
            return Wrap(MeshEntity.Remesh());
        }

        /// <summary>
        /// Returns a new mesh instance that is smoothed in all dimensions uniformly.
        /// </summary>
        /// <param name="scale">Smoothness factor. Use higher value to generate smoother mesh.</param>
        /// <returns>Mesh that results from the smooth operation.</returns>
        public Mesh Smooth(double scale = 4.0)
        {
            // The smoothing factor is unitless and is passed through unscaled.
            return Wrap(MeshEntity.Smooth(scale));
        }

        #endregion
        /// <summary>
        /// Calls the mesh host instance method mesh cut to create
        /// a new mesh resulting from the mesh instance and the plane specified.
        /// </summary>
        /// <param name="plane">The plane that is used in the cut calculations.</param>
        /// <param name="makeSolid">Flag specifying if the mesh cut should create a solid.</param>
        /// <returns>The mesh resulting from the mesh instance, which was cut by the incoming plane.</returns>
        public Mesh PlaneCut(Plane plane, bool makeSolid = false)
        {
            // Fully qualified because this class declares a static method named Plane, which would
            // otherwise shadow the Plane type.
            return Wrap(MeshEntity.PlaneCut(Autodesk.DesignScript.Geometry.Plane.Unwrap(plane), makeSolid));
        }

        /// <summary>
        /// Intersects this mesh with the provided plane.
        /// Returns a polycurve where the plane and the mesh intersect.
        /// </summary>
        /// <param name="intersectionPlane">Plane for intersection with mesh.</param>
        /// <returns>PolyCurve representing the intersection of the plane and the mesh.</returns>
        public PolyCurve[] Intersect(Plane intersectionPlane)
        {
            // Plane is fully qualified because of the static Mesh.Plane method in this class.
            return PolyCurve.Wrap(MeshEntity.Intersect(Autodesk.DesignScript.Geometry.Plane.Unwrap(intersectionPlane)));
        }

        /// <summary>
        /// Project a point in a direction onto a surface.
        /// </summary>
        /// <param name="point">Point which can be in arbitrary position outside or inside the mesh.</param>
        /// <param name="dir">Vector as direction in which to project. If the point is inside the mesh, you don't need to specify a vector, because it can be computed from the nearest point sample.</param>
        /// <returns>Where on the mesh does the point project to.</returns>
        public Point Project(Point point, Vector dir)
        {
            // Neither point nor dir is checked for null; either one being null throws here.
            return Point.Wrap(MeshEntity.Project(point.PointEntity, dir.VectorEntity));
        }

        /// <summary>
        /// Returns an approximate nearest point on a surface geometry.
        /// </summary>
        /// <param name="point">Input point, anywhere in space.</param>
        /// <returns>Point on the surface that is the closest to the input sample.
        /// If there is no nearest point within a threshold, the input point will be returned.</returns>
        public Point Nearest(Point point)
        {
            // The input point's host entity is passed straight to the host nearest-point query.
            return Point.Wrap(MeshEntity.Nearest(point.PointEntity));
        }

        /// <summary>
        /// Mirrors the current mesh across the plane specified and
        /// returns a new instance which is the mirrored version of the original.
        /// </summary>
        /// <param name="mirrorPlane">The plane to use when doing the mirroring calculation. </param>
        /// <returns>A mirrored version of the current mesh. </returns>
        /// <search>
        /// mesh, geomentry.mirror, mirror
        /// </search>
        public Mesh Mirror(Plane mirrorPlane)
        {
            // Reads PlaneEntity directly instead of going through Plane.Unwrap; the effect is the
            // same.
            return Wrap(MeshEntity.Mirror(mirrorPlane.PlaneEntity));
        }

        /// <summary>
        /// Rotates the current mesh on the axis specified by the number of
        /// degrees given to rotate it by, and returns a new instance which is the rotated
        /// version of the current mesh.
        /// </summary>
        /// <param name="axis">The axis on which to rotate the mesh.</param>
        /// <param name="degrees">The amount to rotate the mesh on that axis.</param>
        /// <returns>The original mesh with updated vertices that have been rotated by the
        /// supplied amount.</returns>
        /// <search>
        /// mesh, geomentry.rotate, rotate
        /// </search>
        public Mesh Rotate(Vector axis, double degrees = 0)
        {
            // The angle goes to the host unchanged. The default of 0 means no rotation.
            return Wrap(MeshEntity.Rotate(axis.VectorEntity, degrees));
        }  

        /// <summary>
        /// Scale the mesh instance by a uniform scaling factor.
        /// </summary>
        /// <param name="scaleFactor">The uniform scale factor to use when scaling the mesh.</param>
        /// <returns>The scaled mesh instance.</returns>
        /// <search>
        /// mesh, geomentry.scale, scale
        /// </search>
        public Mesh Scale(double scaleFactor = 1)
        {
            // The parameter hides the scaleFactor field, so the user's factor is what goes to the
            // host; it is a ratio and is not unit-converted.
            return Wrap(MeshEntity.Scale(scaleFactor));
        }

        /// <summary>
        /// Scales the mesh in the different coordinate directions by the given
        /// factors. The method provides both uniform and non-uniform scale.
        /// </summary>
        /// <param name="x">The scaling factor along X axis.</param>
        /// <param name="y">The scaling factor along Y axis.</param>
        /// <param name="z">The scaling factor along Z axis.</param>
        /// <returns>A scaled mesh with updated vertices. </returns>
        /// <search>
        /// replace, mesh, geomentry.scale, scale
        /// </search>
        public Mesh Scale(double x = 1, double y = 1, double z = 1)
        {
            // Per-axis ratios, passed through unconverted.
            return Wrap(MeshEntity.Scale(x, y, z));
        }

        /// <summary>
        /// Translates the mesh by the amount specified in the vector argument.
        /// </summary>
        /// <param name="vector">The vector of translation.</param>
        /// <returns>A translated mesh with its vertices updated according to the
        /// translation offset.</returns>
        /// <search>
        /// replace, mesh, geomentry.translate, translate
        /// </search>
        public Mesh Translate(Vector vector)
        {
            // The vector is passed without scaling, unlike the numeric Translate overload below.
            return Wrap(MeshEntity.Translate(vector.VectorEntity));
        }

        /// <summary>
        /// Translates the mesh by the amount specified by the vector argument,
        /// and the distance you wish to translate it.
        /// </summary>
        /// <param name="vector">The translation vector.</param>
        /// <param name="distance">The distance to translate.</param>
        /// <returns>A translated mesh with its vertices updated according to the
        /// translation offset.</returns>
        /// <search>
        /// replace, mesh, geomentry.translate, translate
        /// </search>
        public Mesh Translate(Vector vector, double distance = 0.0)
        {
            // The distance is passed without dividing by scaleFactor, unlike the x, y, z overload.
            return Wrap(MeshEntity.Translate(vector.VectorEntity, distance));
        }

        /// <summary>
        /// Translates the mesh by the amount specified in the x, y, and z inputs.
        /// </summary>
        /// <param name="x">Distance to translate along the X axis.</param>
        /// <param name="y">Distance to translate along the Y axis.</param>
        /// <param name="z">Distance to translate along the Z axis.</param>
        /// <returns>A translated mesh with its vertices updated according to the
        /// translation offset.</returns>
        public Mesh Translate([Scaling(ScalingDimensionEnum.Datum)] double x = 0.0f,
            [Scaling(ScalingDimensionEnum.Datum)] double y = 0.0f,
            [Scaling(ScalingDimensionEnum.Datum)] double z = 0.0f)
        {
            // The extent check runs on the document-unit values before they are converted.
            CheckArgsForAsmExtents(x, y, z);

            // Dividing converts document units to kernel units. With scaleFactor 10, x = 5 moves
            // the mesh by 0.5 in host units.
            return Wrap(MeshEntity.Translate(x/scaleFactor, y/scaleFactor, z/scaleFactor));
        }

        #endregion

        #region Serialization

        /// <summary>
        /// Serialize a DesignScript Mesh to Json.
        /// </summary>
        [SupressImportIntoVM]
        public string MeshToJson(double scaleFactor) 
        {
            // The parameter hides the field, so the caller chooses the scale; this differs from
            // ToJson, which uses the field.
            return MeshEntity.MeshToJson(scaleFactor);
        }

        #endregion
        #region static constructors
        /// <summary>
        /// Creates mesh from the given array of vertices
        /// forming the triangles of the mesh and an array of specified integers
        /// connecting the vertices to form the triangles of the faces.
        /// </summary>
        /// <param name="vertexPositions">Sequence of points each one representing a vertex in the mesh.</param>
        /// <param name="indices">Array containing sets of 3 triples
        /// representing the coordinate indexes triangle vertexes.</param>
        /// <returns>Mesh from array of vertices and specified integers.</returns>
        ///
        [IsVisibleInDynamoLibrary(false)]
        [IsObsolete(nameof(Resources.mesh_bypointsfaceindices_deprecated), typeof(Properties.Resources))]
        [Obsolete("This method is deprecated and will be removed in a future version of Dynamo. Use Mesh.ByPointsIndexGroups (Point[] points, IndexGroups : IndexGroup[]) instead")]
        public static Mesh ByPointsFaceIndices(IEnumerable<Point> vertexPositions, IEnumerable<IndexGroup> indices)
        {
            // Every constructor logs the mesh-precision info message before it builds the mesh.
            LogWarningMessageEvents.OnLogInfoMessage(Properties.Resources.MeshPrecisionInfo);
            // Points and index groups are unwrapped before the host is called, so a null element
            // fails in the unwrapping.
            return Wrap(HostFactory.Factory.MeshByPointsFaceIndices(Point.Unwrap(vertexPositions), IndexGroup.Unwrap(indices)));
        }

        /// <summary>
        /// Constructs a Mesh using a list of Point objects and a list of IndexGroup. 
        /// </summary>
        /// <param name="points">Sequence of points each one representing a vertex in the mesh.</param>
        /// <param name="indexGroups">Sequence of IndexGroup each one representing a set of 3 or 4 indices for triangles / quads making up the mesh.</param>
        /// <returns>Mesh constructed from the points and indices provided.</returns>
        public static Mesh ByPointsIndexGroups(IEnumerable<Point> points, IEnumerable<IndexGroup> indexGroups)
        {
            // Info message first, so it is logged even if the construction fails.
            LogWarningMessageEvents.OnLogInfoMessage(Properties.Resources.MeshPrecisionInfo);
            // Index groups may hold 3 or 4 indices each, as the documentation describes.
            return Wrap(HostFactory.Factory.MeshByPointsIndexGroups(Point.Unwrap(points), IndexGroup.Unwrap(indexGroups)));
        }

        /// <summary>
        /// Constructs a Mesh using a list of Point objects and a list of integers. 
        /// </summary>
        /// <param name="points">Sequence of points each one representing a vertex in the mesh.</param>
        /// <param name="indices">Sequence of integers. It must have a size multiple of 3 or 4. If the size is 3, every 
        /// item associated with index (% 3 == 0) will represent a triangle, if the size is 4, every item associated with
        /// index (% 4 == 0) represent a quad.
        /// </param>
        /// <returns>Mesh constructed from the points and indices provided.</returns>
        public static Mesh ByPointsIndices(IEnumerable<Point> points, IEnumerable<int> indices)
        {
            // Logs the mesh-precision info message before building.
            LogWarningMessageEvents.OnLogInfoMessage(Properties.Resources.MeshPrecisionInfo);
            // The integers go to the host as given; their grouping into triangles or quads is left
            // to the host.
            return Wrap(HostFactory.Factory.MeshByPointsIndices(Point.Unwrap(points), indices));
        }

        /// <summary>
        /// Creates a set of meshes from a Filename.
        /// Currently the only supported format for this is .obj.
        /// Containers like groups are broken out into separate meshes.
        /// Without scene information like transforms groups will not be re-united.
        /// </summary>
        /// <returns>Meshes from the obj filename.</returns>
        /// <param name="fileName">File to import from.</param>
        public static Mesh[] ImportFile(string fileName)
        {
            // Logs the mesh-precision info message before importing.
            LogWarningMessageEvents.OnLogInfoMessage(Properties.Resources.MeshPrecisionInfo);
            // One file can yield several meshes, one per container in the file.
            return Wrap(HostFactory.Factory.MeshImportFile(fileName));
        }

        /// <summary>
        /// Exports a set of Mesh to a .obj file, containing all triangles.
        /// </summary>
        /// <param name="filename">Path to file to export to.</param>
        /// <param name="meshes">Collection of meshes to export.</param>
        /// <returns>Absolute path to file.</returns>
        public static string ExportMeshes(string filename, IEnumerable<Mesh> meshes)
        {
            // Logs the mesh-precision info message before exporting.
            LogWarningMessageEvents.OnLogInfoMessage(Properties.Resources.MeshPrecisionInfo);
            // Returns the path reported by the host, not the filename that was passed in.
            return HostFactory.Factory.MeshExportMeshes(filename, Mesh.Unwrap(meshes));
        }

        /// <summary>
        /// Create a mesh from a geometry.
        /// </summary>
        /// <param name="inputGeometry">Geometry from which to create the mesh.</param>
        /// <param name="tolerance">Tolerance for converting input geometry to a polymesh. If tolerance is not given or
        /// specified as a negative value, it will be adaptively calculated from the input geometry's surface area.</param>
        /// <param name="maxGridLines">Maximum grid lines to use.</param>
        /// <returns>Constructed Mesh Geometry.</returns>
        public static Mesh ByGeometry(Geometry inputGeometry, double tolerance = -1, int maxGridLines = 512)
        {
            // Logs the mesh-precision info message before converting.
            LogWarningMessageEvents.OnLogInfoMessage(Properties.Resources.MeshPrecisionInfo);
            // A negative tolerance, such as the default of -1, asks for adaptive tolerance; it is
            // passed through without any unit conversion.
            return Wrap(HostFactory.Factory.MeshByGeometry(Geometry.Unwrap(inputGeometry), tolerance, maxGridLines));
        }

        #endregion

        #region public static constructors

        /// <summary>
        /// Create a mesh from a list of input points and an index pattern
        /// to connect the points to form the triangles making up the faces
        /// of the mesh.
        /// </summary>
        /// <param name="vertices">Sequence of points each one representing a vertex in the mesh.</param>
        /// <param name="indices">An index list describing the triangles making up the mesh.</param>
        /// <returns>Mesh built.</returns>
        /// 
        [IsVisibleInDynamoLibrary(false)]
        [IsObsolete(nameof(Resources.mesh_byverticesandindices_deprecated), typeof(Properties.Resources))]
        [Obsolete("This method is deprecated and will be removed in a future version of Dynamo. Use Mesh.ByPointsIndices (Point[] points, Indices : int[]) instead")]
        public static Mesh ByVerticesAndIndices(IEnumerable<Point> vertices, IEnumerable<int> indices)
        {
            // Logs the mesh-precision info message before building.
            LogWarningMessageEvents.OnLogInfoMessage(Properties.Resources.MeshPrecisionInfo);
            // Indices are passed as given. The vertex points are unwrapped first.
            return Wrap(HostFactory.Factory.MeshByVerticesAndIndices(Point.Unwrap(vertices), indices));
        }
            
        /// <summary>
        /// Creates a plane mesh from the given origin, 
        /// with specified width sizes and with points sampled across width
        /// and length lines.
        /// </summary>
        /// <param name="origin">Point of origin.</param>
        /// <param name="xWidth">Length of the mesh along the x axis.</param>
        /// <param name="yWidth">Length of the mesh along the y axis.</param>
        /// <param name="xDivisions">Number of divisions along the X axis.</param>
        /// <param name="yDivisions">Number of divisions along the Y axis.</param>
        /// <returns>Plane mesh created from the specifications.</returns>
        public static Mesh Plane(
            [DefaultArgument("Autodesk.DesignScript.Geometry.Point.ByCoordinates(0, 0, 0)")]Point origin,
            [Scaling(ScalingDimensionEnum.Datum)]double xWidth = 1, 
            [Scaling(ScalingDimensionEnum.Datum)]double yWidth = 1, 
            int xDivisions = 0, int yDivisions = 0)
        {
            // Logs the mesh-precision info message before building.
            LogWarningMessageEvents.OnLogInfoMessage(Properties.Resources.MeshPrecisionInfo);
            // The extent check runs before the widths are converted to kernel units.
            CheckArgsForAsmExtents(xWidth, yWidth); 
            // Only the widths are divided by scaleFactor; the origin point and the division counts
            // are passed unchanged.
            return Wrap(HostFactory.Factory.MeshPlane(Point.Unwrap(origin),xWidth/scaleFactor, yWidth/scaleFactor, xDivisions, yDivisions));
        }

        /// <summary>
        /// Create a cuboid mesh from the given origin and width specifics,
        /// with points sampled along the width, length, and height mesh lines.
        /// </summary>
        /// <param name="origin">Point of origin.</param>
        /// <param name="length">Length of the mesh along x axis.</param>
        /// <param name="width">Length of the mesh along the y axis.</param>
        /// <param name="height">Length of the mesh along the z axis.</param>
        /// <param name="xDivisions">Number of divisions along the X axis (0 creates a uniform normal fan).</param>
        /// <param name="yDivisions">Number of divisions along the Y axis (0 creates a uniform normal fan).</param>
        /// <param name="zDivisions">Number of divisions along the Z axis (0 creates a uniform normal fan).</param>
        /// <returns>Cuboid mesh constructed.</returns>
        public static Mesh Cuboid(
            [DefaultArgument("Autodesk.DesignScript.Geometry.Point.ByCoordinates(0, 0, 0)")]Point origin,
            [Scaling(ScalingDimensionEnum.Datum)]double length = 1, 
            [Scaling(ScalingDimensionEnum.Datum)]double width = 1, 
            [Scaling(ScalingDimensionEnum.Datum)]double height = 1, 
            int xDivisions = 0, int yDivisions = 0, int zDivisions = 0)
        {
            // Logs the mesh-precision info message before building.
            LogWarningMessageEvents.OnLogInfoMessage(Properties.Resources.MeshPrecisionInfo);
            // All three dimensions are checked before conversion.
            CheckArgsForAsmExtents(length, width, height); 
            // Each length is divided by scaleFactor. With scaleFactor 10, a length of 10 becomes 1
            // in host units.
            return Wrap(HostFactory.Factory.MeshCuboid(Point.Unwrap(origin), 
                                                        length/scaleFactor, 
                                                        width/scaleFactor, 
                                                        height/scaleFactor, 
                                                        xDivisions, yDivisions, zDivisions));
        }

        /// <summary>
        /// Creates the mesh representation of a Sphere at the origin specified
        /// using the radius and divisions given.
        /// </summary>
        /// <param name="origin">Point of origin for the sphere.</param>
        /// <param name="radius">Radius of the sphere.</param>
        /// <param name="divisions">Number of divisions along the sphere to create fans.</param>
        /// <param name="icosphere">if set to <c>true</c> sphere is triangulated.</param>
        /// <returns>Constructed mesh sphere at the origin specified.</returns>
        public static Mesh Sphere(
            [DefaultArgument("Autodesk.DesignScript.Geometry.Point.ByCoordinates(0, 0, 0)")]Point origin,
            [Scaling(ScalingDimensionEnum.Datum)]double radius = 1, int divisions = 0, bool icosphere = true)
        {
            // Logs the mesh-precision info message before building.
            LogWarningMessageEvents.OnLogInfoMessage(Properties.Resources.MeshPrecisionInfo);
            // The radius is checked before it is converted.
            CheckArgsForAsmExtents(radius); 
            // Only the radius is converted to kernel units; divisions is a count and is passed as
            // is.
            return Wrap(HostFactory.Factory.MeshSphere(Point.Unwrap(origin), radius/scaleFactor, divisions, icosphere));
        }

        /// <summary>
        /// Create a cone mesh from the origin and radius given and takes into account 
        /// divisions as to how many points around each normal to sample to create the connective
        /// mesh faces.
        /// </summary>
        /// <param name="origin">Point of origin for the cone.</param>
        /// <param name="baseRadius">The radius of the base of the cone.</param>
        /// <param name="topRadius">The radius of the top of the connective cone.</param>
        /// <param name="height">Height of the cone.</param>
        /// <param name="divisions">Set divisions to create the mesh faces. Set to zero to specify a default fan.</param>
        /// <param name="cap">Specifies if the mesh should be capped at the base and top.</param>
        /// <returns>Mesh representation of the cone.</returns>
        public static Mesh Cone(
            [DefaultArgument("Autodesk.DesignScript.Geometry.Point.ByCoordinates(0, 0, 0)")]Point origin,
            [Scaling(ScalingDimensionEnum.Datum)]double baseRadius = 1, 
            [Scaling(ScalingDimensionEnum.Datum)]double topRadius = 0,
            [Scaling(ScalingDimensionEnum.Datum)]double height = 1, 
            int divisions = 0, 
            bool cap= true)
        {
            // Logs the mesh-precision info message before building.
            LogWarningMessageEvents.OnLogInfoMessage(Properties.Resources.MeshPrecisionInfo);
            // Both radii and the height are checked before conversion.
            CheckArgsForAsmExtents(baseRadius, topRadius, height); 
            // Lengths are converted to kernel units. With the default topRadius of 0, the top
            // stays at 0 after dividing.
            return Wrap(HostFactory.Factory.MeshCone(Point.Unwrap(origin), 
                                                     baseRadius/scaleFactor, 
                                                     topRadius/scaleFactor,
                                                     height/scaleFactor, 
                                                     divisions, cap));
        }

        /// <summary>
        /// Extrudes a polycurve (representing a face) along a directional vector
        /// for a given height.
        /// </summary>
        /// <param name="polycurve">The face to extrude.</param>
        /// <param name="height">Height of extruded mesh.</param>
        /// <param name="direction">Direction of extrusion.</param>
        /// <param name="cap">Specifies whether the ends of the mesh should be capped.</param>
        /// <returns>Mesh constructed from the polycurve and the extrusion values.</returns>
        public static Mesh ExtrudePolyCurve(PolyCurve polycurve,
            [Scaling(ScalingDimensionEnum.Datum)]double height,
            Vector direction, bool cap= false)
        {
            // Logs the mesh-precision info message before building.
            LogWarningMessageEvents.OnLogInfoMessage(Properties.Resources.MeshPrecisionInfo);
            // The height is checked before it is divided by scaleFactor.
            CheckArgsForAsmExtents(height); 
            // Only the height is converted; the direction vector is passed as given.
            return Wrap(HostFactory.Factory.MeshExtrudePolyCurve(PolyCurve.Unwrap(polycurve),
                                                                 height/scaleFactor, 
                                                                 Vector.Unwrap(direction), cap));
        }
        
        #endregion

        #region wrap / unwrap

        /// <summary>
        /// A null host becomes a null Mesh, so failures on the host side come back as null instead
        /// of throwing here.
        /// </summary>
        internal static Mesh Wrap(IMeshEntity host)
        {
            return host == null ? null : new Mesh(host);
        }

        /// <summary>
        /// Each element goes through the single-item Wrap, so null elements stay null. A null array
        /// throws in Array.ConvertAll.
        /// </summary>
        internal static Mesh[] Wrap(IMeshEntity[] hosts)
        {
            return Array.ConvertAll(hosts, Wrap);
        }

        /// <summary>
        /// Wraps each inner array in turn through the one-dimensional overload.
        /// </summary>
        internal static Mesh[][] Wrap(IMeshEntity[][] hosts)
        {
            return Array.ConvertAll(hosts, Wrap);
        }

        internal static IMeshEntity Unwrap(Mesh o)
        {
            // A null o throws a NullReferenceException.
            return o.MeshEntity;
        }

        internal static IMeshEntity[] Unwrap(IEnumerable<Mesh> o)
        {
            // The sequence is materialised with ToArray once, then each element is unwrapped.
            return Array.ConvertAll(o.ToArray(), Unwrap);
        }

        internal static IMeshEntity[] Unwrap(Mesh[] o)
        {
            // A null element throws while it is being unwrapped.
            return Array.ConvertAll(o, Unwrap);
        }

        internal static IMeshEntity[][] Unwrap(Mesh[][] o)
        {
            // Unwraps each inner array through the one-dimensional overload.
            return Array.ConvertAll(o, Unwrap);
        }

        #endregion
    }
}
