// Stand-in for the geometry kernel's interfaces (entities and factory), written from the geometry library's calls.
namespace Autodesk.DesignScript.Interfaces
{
    public interface IDesignScriptEntity
    {
        object Owner { get; }
        void Dispose();
        void SetOwner(object owner);
        string ToJson(double scaleFactor);
    }

    /// <summary>
    /// IGeometryEntity declares no members of its own in this stub. The kernel's interface carries
    /// the operations common to all geometry, such as intersection and distance queries, so code
    /// written against it here can only reach the members inherited from IDesignScriptEntity.
    /// </summary>
    public interface IGeometryEntity : IDesignScriptEntity
    {
    }

    public interface ITransformableEntity : IDesignScriptEntity
    {
        ITransformableEntity Mirror(IPlaneEntity mirrorPlane);
        ITransformableEntity Rotate(IPlaneEntity basePlane, double degrees);
        ITransformableEntity Rotate(IPointEntity origin, IVectorEntity axis, double degrees);
        ITransformableEntity Scale(IPlaneEntity plane, double xamount, double yamount, double zamount);
        ITransformableEntity Scale(IPointEntity basePoint, IPointEntity from, IPointEntity to);
        ITransformableEntity Scale(double amount);
        ITransformableEntity Scale(double xamount, double yamount, double zamount);
        ITransformableEntity Scale1D(IPointEntity basePoint, IPointEntity from, IPointEntity to);
        ITransformableEntity Scale2D(IPlaneEntity basePlane, IPointEntity from, IPointEntity to);
        ITransformableEntity Transform(ICoordinateSystemEntity coordinateSystem);
        ITransformableEntity Transform(ICoordinateSystemEntity targetCoordinateSystem, ICoordinateSystemEntity sourceCoordinateSystem);
        ITransformableEntity Translate(IVectorEntity direction);
        ITransformableEntity Translate(IVectorEntity direction, double distance);
        ITransformableEntity Translate(double xTranslation, double yTranslation, double zTranslation);
    }

    public interface IPointEntity : IGeometryEntity
    {
        double X { get; }
        double Y { get; }
        double Z { get; }
        IPointEntity Add(IVectorEntity vectorToAdd);
        IVectorEntity AsVector();
        IGeometryEntity[] Project(IGeometryEntity baseGeometry, IVectorEntity projectionDirection);
        IPointEntity Subtract(IVectorEntity vectorToSubtract);
    }

    public interface IVectorEntity : IDesignScriptEntity
    {
        double Length { get; }
        double X { get; }
        double Y { get; }
        double Z { get; }
        IVectorEntity Add(IVectorEntity vectorToAdd);
        double AngleAboutAxis(IVectorEntity otherVector, IVectorEntity rotationAxis);
        double AngleWithVector(IVectorEntity otherVector);
        IPointEntity AsPoint();
        IVectorEntity Cross(IVectorEntity otherVector);
        double Dot(IVectorEntity vec);
        bool IsAlmostEqualTo(IVectorEntity otherVector);
        bool IsParallel(IVectorEntity otherVector);
        IVectorEntity Normalized();
        IVectorEntity Reverse();
        IVectorEntity Rotate(IPlaneEntity plane, double degrees);
        IVectorEntity Rotate(IVectorEntity axis, double degrees);
        IVectorEntity Scale(double scale_factor);
        IVectorEntity Scale(double xScaleFactor, double yScaleFactor, double zScaleFactor);
        IVectorEntity Subtract(IVectorEntity vectorToSubtract);
        IVectorEntity Transform(ICoordinateSystemEntity coordinateSystem);
    }

    public interface IUVEntity : IDesignScriptEntity
    {
        double U { get; }
        double V { get; }
    }

    public interface IPlaneEntity : IGeometryEntity
    {
        IVectorEntity Normal { get; }
        IPointEntity Origin { get; }
        IVectorEntity XAxis { get; }
        IVectorEntity YAxis { get; }
        IPlaneEntity Offset(double dist);
        ICoordinateSystemEntity ToCoordinateSystem();
    }

    public interface ICoordinateSystemEntity : IDesignScriptEntity
    {
        double Determinant { get; }
        bool IsScaledOrtho { get; }
        bool IsSingular { get; }
        bool IsUniscaledOrtho { get; }
        IPointEntity Origin { get; }
        IVectorEntity XAxis { get; }
        double XScaleFactor { get; }
        IPlaneEntity XYPlane { get; }
        IVectorEntity YAxis { get; }
        double YScaleFactor { get; }
        IPlaneEntity YZPlane { get; }
        IVectorEntity ZAxis { get; }
        double ZScaleFactor { get; }
        IPlaneEntity ZXPlane { get; }
        ICoordinateSystemEntity Inverse();
        bool IsEqualTo(ICoordinateSystemEntity other);
        ICoordinateSystemEntity PostMultiplyBy(ICoordinateSystemEntity other);
        ICoordinateSystemEntity PreMultiplyBy(ICoordinateSystemEntity other);
        IVectorEntity ScaleFactor();
    }

    public interface ICurveEntity : IGeometryEntity
    {
        IPointEntity EndPoint { get; }
        bool IsClosed { get; }
        bool IsPlanar { get; }
        double Length { get; }
        IVectorEntity Normal { get; }
        IPointEntity StartPoint { get; }
        ICurveEntity[] ApproximateWithArcAndLineSegments();
        ICoordinateSystemEntity CoordinateSystemAtParameter(double param);
        ICoordinateSystemEntity CoordinateSystemAtSegmentLength(double segmentLength);
        double EndParameter();
        ICurveEntity Extend(double distance, IPointEntity pickSide);
        ICurveEntity ExtendEnd(double distance);
        ICurveEntity ExtendStart(double distance);
        ISurfaceEntity Extrude(IVectorEntity direction);
        ISurfaceEntity Extrude(IVectorEntity direction, double distance);
        ISurfaceEntity Extrude(double distance);
        ISolidEntity ExtrudeAsSolid(IVectorEntity direction);
        ISolidEntity ExtrudeAsSolid(IVectorEntity direction, double distance);
        ISolidEntity ExtrudeAsSolid(double distance);
        ICoordinateSystemEntity HorizontalFrameAtParameter(double param);
        IPolyCurveEntity Join(ICurveEntity[] curves);
        IVectorEntity NormalAtParameter(double param);
        IVectorEntity NormalAtParameter(double param, bool side);
        ICurveEntity Offset(double distance);
        ICurveEntity[] OffsetMany(double signedDistance, IVectorEntity planeNormal);
        double ParameterAtChordLength(double chordLength, double parameter, bool forward);
        double ParameterAtPoint(IPointEntity point);
        double ParameterAtSegmentLength(double segmentLength);
        ISurfaceEntity Patch();
        IPlaneEntity PlaneAtParameter(double param);
        IPlaneEntity PlaneAtSegmentLength(double segmentLength);
        IPointEntity PointAtChordLength(double chordLength, double parameterLocation, bool forward);
        IPointEntity PointAtParameter(double param);
        IPointEntity PointAtSegmentLength(double segmentLength);
        IPointEntity[] PointsAtChordLengthFromPoint(IPointEntity point, double chordLength);
        IPointEntity[] PointsAtEqualChordLength(int divisions);
        IPointEntity[] PointsAtEqualSegmentLength(int divisions);
        IPointEntity[] PointsAtSegmentLengthFromPoint(IPointEntity point, double segmentLength);
        IGeometryEntity[] Project(IGeometryEntity baseGeometry, IVectorEntity projectionDirection);
        ICurveEntity PullOntoPlane(IPlaneEntity plane);
        ICurveEntity PullOntoSurface(ISurfaceEntity surface);
        ICurveEntity Reverse();
        double SegmentLengthAtParameter(double parameter);
        double SegmentLengthBetweenParameters(double startParam, double endParam);
        ICurveEntity Simplify(double tolerance);
        ICurveEntity[] SplitByParameter(double[] parameters);
        ICurveEntity[] SplitByPoints(IPointEntity[] points);
        double StartParameter();
        ISolidEntity SweepAsSolid(ICurveEntity path);
        ISolidEntity SweepAsSolid(ICurveEntity path, bool cutEndOff);
        ISurfaceEntity SweepAsSurface(ICurveEntity path);
        ISurfaceEntity SweepAsSurface(ICurveEntity path, bool cutEndOff);
        IVectorEntity TangentAtParameter(double param);
        INurbsCurveEntity ToNurbsCurve();
        ICurveEntity TrimByEndParameter(double endParameter);
        ICurveEntity TrimByParameter(double startParameter, double endParameter);
        ICurveEntity TrimByStartParameter(double startParameter);
        ICurveEntity[] TrimInteriorByParameter(double startParameter, double endParameter);
        ICurveEntity[] TrimSegmentsByParameter(double[] parameters);
        ICurveEntity[] TrimSegmentsByParameter(double[] parameters, bool discardEvenSegments);
    }

    public interface ILineEntity : ICurveEntity
    {
    }

    public interface IArcEntity : ICurveEntity
    {
    }

    public interface ICircleEntity : ICurveEntity
    {
        IPointEntity CenterPoint { get; }
        double Radius { get; }
    }

    public interface IEllipseEntity : ICurveEntity
    {
        IPointEntity CenterPoint { get; }
        IVectorEntity MajorAxis { get; }
        IVectorEntity MinorAxis { get; }
    }

    public interface IEllipseArcEntity : ICurveEntity
    {
        IPointEntity CenterPoint { get; }
        IVectorEntity MajorAxis { get; }
        IVectorEntity MinorAxis { get; }
        IPlaneEntity Plane { get; }
        double StartAngle { get; }
        double SweepAngle { get; }
    }

    public interface IHelixEntity : ICurveEntity
    {
        double Angle { get; }
        IVectorEntity AxisDirection { get; }
        IPointEntity AxisPoint { get; }
        double Pitch { get; }
        double Radius { get; }
    }

    public interface INurbsCurveEntity : ICurveEntity
    {
        int Degree { get; }
        bool IsPeriodic { get; }
        bool IsRational { get; }
        IPointEntity[] ControlPoints();
        double[] Knots();
        IPointEntity[] PeriodicControlPoints();
        double[] PeriodicKnots();
        double[] Weights();
    }

    public interface IPolyCurveEntity : ICurveEntity
    {
        int NumberOfCurves { get; }
        IPointEntity[] Points { get; }
        IPlaneEntity BasePlane();
        IPolyCurveEntity CloseWithLine();
        IPolyCurveEntity CloseWithLineAndTangentArcs(double radiusAtStart, double radiusAtEnd);
        ICurveEntity CurveAtIndex(int index, bool endOrStart);
        ICurveEntity[] Curves();
        IPolyCurveEntity ExtendWithArc(double length, double radius, bool endOrStart);
        IPolyCurveEntity ExtendWithEllipse(double length, double radius1, double radius2, double endEllipseParameter, bool endOrStart);
        IPolyCurveEntity Fillet(double radius, bool clockwise_corners);
        IPolyCurveEntity Heal(double trimLength);
        ICurveEntity Offset(double signedDistance, bool extendCircular);
        ICurveEntity[] OffsetMany(double signedDistance, bool extendCircular, IVectorEntity planeNormal);
    }

    public interface IPolygonEntity : IPolyCurveEntity
    {
        double PlaneDeviation { get; }
        IPointEntity[] Points { get; }
        IPointEntity Center();
        bool ContainmentTest(IPointEntity point);
        IPointEntity[] Corners();
        IPointEntity[] SelfIntersections();
    }

    public interface IRectangleEntity : IPolygonEntity
    {
        double Height { get; }
        double Width { get; }
    }

    public interface ITopologyEntity : IGeometryEntity
    {
        IEdgeEntity[] Edges { get; }
        IFaceEntity[] Faces { get; }
        IVertexEntity[] Vertices { get; }
    }

    public interface ISurfaceEntity : ITopologyEntity
    {
        double Area { get; }
        bool Closed { get; }
        bool ClosedInU { get; }
        bool ClosedInV { get; }
        double Perimeter { get; }
        INurbsSurfaceEntity ApproximateWithTolerance(double tolerance);
        ICoordinateSystemEntity CoordinateSystemAtParameter(double u, double v);
        ICoordinateSystemEntity CurvatureAtParameter(double u, double v);
        IVectorEntity[] DerivativesAtParameter(double u, double v);
        ISurfaceEntity Difference(ISurfaceEntity[] others);
        ISurfaceEntity FlipNormalDirection();
        double GaussianCurvatureAtParameter(double u, double v);
        ICurveEntity GetIsoline(int isoDirection, double parameter);
        IPolySurfaceEntity Join(ISurfaceEntity[] otherSurfaces);
        IVectorEntity NormalAtParameter(double u, double v);
        IVectorEntity NormalAtPoint(IPointEntity point);
        ISurfaceEntity Offset(double distance);
        ICurveEntity[] PerimeterCurves();
        IPointEntity PointAtParameter(double u, double v);
        double[] PrincipalCurvaturesAtParameter(double u, double v);
        IVectorEntity[] PrincipalDirectionsAtParameter(double u, double v);
        IGeometryEntity[] ProjectInputOnto(IGeometryEntity geometryToProject, IVectorEntity projectionDirection);
        IGeometryEntity Repair();
        IGeometryEntity[] SubtractFrom(ISolidEntity trimmingEntity);
        IVectorEntity TangentAtUParameter(double u, double v);
        IVectorEntity TangentAtVParameter(double u, double v);
        ISolidEntity Thicken(double thickness);
        ISolidEntity Thicken(double thickness, bool both_sides);
        INurbsSurfaceEntity ToNurbsSurface();
        INurbsSurfaceEntity ToNurbsSurface(bool limitSurface);
        ISurfaceEntity TrimWithEdgeLoops(IPolyCurveEntity[] loops);
        ISurfaceEntity TrimWithEdgeLoops(IPolyCurveEntity[] loops, double tolerance);
        IUVEntity UVParameterAtPoint(IPointEntity point);
    }

    public interface INurbsSurfaceEntity : ISurfaceEntity
    {
        int DegreeU { get; }
        int DegreeV { get; }
        bool IsPeriodicInU { get; }
        bool IsPeriodicInV { get; }
        bool IsRational { get; }
        int NumControlPointsU { get; }
        int NumControlPointsV { get; }
        IPointEntity[][] ControlPoints();
        double[] UKnots();
        double[] VKnots();
        double[][] Weights();
    }

    public interface IPolySurfaceEntity : ISurfaceEntity
    {
        IPolySurfaceEntity Chamfer(IEdgeEntity[] edges, double offset);
        int EdgeCount();
        ISolidEntity[] ExtractSolids();
        IPolySurfaceEntity Fillet(IEdgeEntity[] edges, double radius);
        ISurfaceEntity[] LocateSurfacesByLine(ILineEntity line);
        ISurfaceEntity[] LocateSurfacesByPoint(IPointEntity point, IVectorEntity direction);
        int SurfaceCount();
        ISurfaceEntity[] Surfaces();
        IPolyCurveEntity[] UnconnectedBoundaries();
        int VertexCount();
    }

    public interface ISolidEntity : ITopologyEntity
    {
        double Area { get; }
        double Volume { get; }
        IPointEntity Centroid();
        ISolidEntity Chamfer(IEdgeEntity[] edges, double offset);
        ISolidEntity Difference(ISolidEntity other);
        ISolidEntity DifferenceAll(ISolidEntity[] others);
        ISolidEntity Fillet(IEdgeEntity[] edges, double radius);
        IGeometryEntity[] ProjectInputOnto(IGeometryEntity geometryToProject, IVectorEntity projectDirection);
        IGeometryEntity Repair();
        ISolidEntity[] Separate();
        ISolidEntity ThinShell(double internalFaceThickness, double externalFaceThickness);
        ISolidEntity Union(ISolidEntity solid);
    }

    public interface IConeEntity : ISolidEntity
    {
        IPointEntity EndPoint { get; }
        double EndRadius { get; }
        double Height { get; }
        double RadiusRatio { get; }
        IPointEntity StartPoint { get; }
        double StartRadius { get; }
    }

    public interface ICylinderEntity : IConeEntity
    {
        IVectorEntity Axis { get; }
        double Height { get; }
        double Radius { get; }
    }

    public interface ISphereEntity : ISolidEntity
    {
        IPointEntity CenterPoint { get; }
        double Radius { get; }
    }

    public interface IVertexEntity : IDesignScriptEntity
    {
        IEdgeEntity[] AdjacentEdges { get; }
        IFaceEntity[] AdjacentFaces { get; }
        IPointEntity PointGeometry { get; }
    }

    public interface IEdgeEntity : IDesignScriptEntity
    {
        IFaceEntity[] AdjacentFaces { get; }
        ICoEdgeEntity[] CoEdges { get; }
        ICurveEntity CurveGeometry { get; }
        IVertexEntity EndVertex { get; }
        IVertexEntity StartVertex { get; }
    }

    public interface IFaceEntity : IDesignScriptEntity
    {
        IEdgeEntity[] Edges { get; }
        ILoopEntity[] Loops { get; }
        IVertexEntity[] Vertices { get; }
        ISurfaceEntity SurfaceGeometry();
    }

    public interface ILoopEntity : IDesignScriptEntity
    {
        ICoEdgeEntity[] CoEdges { get; }
        IFaceEntity Face { get; }
        bool IsExternal { get; }
    }

    public interface ICoEdgeEntity : IDesignScriptEntity
    {
        IEdgeEntity Edge { get; }
        IVertexEntity EndVertex { get; }
        ILoopEntity Loop { get; }
        ICoEdgeEntity Next { get; }
        ICurveEntity ParameterCurve { get; }
        ICoEdgeEntity Partner { get; }
        ICoEdgeEntity Previous { get; }
        bool Reversed { get; }
        IVertexEntity StartVertex { get; }
    }

    public interface IMeshEntity : IDesignScriptEntity
    {
        double Area { get; }
        int EdgeCount { get; }
        double[] EdgesAsSixNumbers { get; }
        IIndexGroupEntity[] FaceIndices { get; }
        int TriangleCount { get; }
        double[] TrianglesAsNineNumbers { get; }
        int VertexCount { get; }
        IVectorEntity[] VertexNormals { get; }
        IPointEntity[] VertexPositions { get; }
        double[] VerticesAsThreeNumbers { get; }
        double Volume { get; }
        IMeshEntity BooleanDifference(IMeshEntity tool);
        IMeshEntity BooleanIntersection(IMeshEntity tool);
        IMeshEntity BooleanUnion(IMeshEntity tool);
        IBoundingBoxEntity BoundingBox();
        IMeshEntity CloseCracks();
        ILineEntity[] Edges();
        IMeshEntity[] Explode();
        IMeshEntity GenerateSupport(double baseHeight, double baseDiameter, double postDiameter, double tipHeight, double tipDiameter);
        IPolyCurveEntity[] Intersect(IPlaneEntity intersectionPlane);
        IMeshEntity MakeHollow(int holeCount, double holeRadius, double wallThickness, double solidResolution, double meshResolution);
        IMeshEntity MakeWatertight();
        string MeshToJson(double scaleFactor);
        IMeshEntity Mirror(IPlaneEntity mirrorPlane);
        IPointEntity Nearest(IPointEntity point);
        IMeshEntity PlaneCut(IPlaneEntity plane, bool makeSolid);
        IPointEntity Project(IPointEntity point, IVectorEntity dir);
        IMeshEntity Reduce(double triangleCount);
        IMeshEntity Remesh();
        IMeshEntity Repair();
        IMeshEntity Rotate(IVectorEntity axis, double degrees);
        IMeshEntity Scale(double factor);
        IMeshEntity Scale(double x, double y, double z);
        IMeshEntity Smooth(double scale);
        IMeshEntity Translate(IVectorEntity vector);
        IMeshEntity Translate(IVectorEntity vector, double distance);
        IMeshEntity Translate(double x, double y, double z);
        IPointEntity[] TriangleCentroids();
        IVectorEntity[] TriangleNormals();
        ISurfaceEntity[] Triangles();
        List<int> VertexIndicesByTri();
    }

    /// <summary>
    /// IBoundingBoxEntity declares no members in this stub. The kernel's bounding box interface
    /// exposes the box's corner points and containment and intersection tests, so none of that is
    /// reachable through this stub type.
    /// </summary>
    public interface IBoundingBoxEntity : IDesignScriptEntity
    {
    }

    /// <summary>
    /// IIndexGroupEntity declares no members in this stub. The kernel's interface exposes the
    /// group's vertex indices and their count, and nothing here can read them.
    /// </summary>
    public interface IIndexGroupEntity : IDesignScriptEntity
    {
    }

    public interface IPanelSurfaceEntity : IDesignScriptEntity
    {
        int NumPanels { get; }
        int NumVertices { get; }
        int[] GetNumPanelVertices(int[] panelIndices);
        IPointEntity[][] GetPanelPoints(int[] panelIndices);
        IPolygonEntity[] GetPanelPolygon(int[] panelIndices);
        IVertexEntity[][] GetPanelVertices(int[] panelIndices);
        IPointEntity GetPoint(int vertexIndex);
        IVertexEntity GetVertex(int vertexIndex);
        int GetVertexIndex(int panelIndex, int vertexNumber);
        IPanelSurfaceEntity SetTransform(double scale, double uOffset, double vOffset, double rotation, IPointEntity rotationPoint);
    }

    public interface ITSplineTopologyEntity : ITopologyEntity
    {
        int EdgesCount { get; }
        int FacesCount { get; }
        int VerticesCount { get; }
    }

    public interface ITSplineSurfaceEntity : ITSplineTopologyEntity
    {
        bool IsClosed { get; }
        bool IsExtractable { get; }
        bool IsInBoxMode { get; }
        bool IsStandard { get; }
        bool IsWaterTight { get; }
        ITSplineReflectionEntity[] Reflections { get; }
        ITSplineSurfaceEntity AddReflections(ITSplineReflectionEntity[] reflections, bool weldSymmetricPortions, double weldTolerance);
        ITSplineSurfaceEntity BevelEdges(ITSplineEdgeEntity[] edges, double percentage, int segments, bool keepOnFace, double roundness);
        ITSplineSurfaceEntity BridgeEdgesToEdges(ITSplineEdgeEntity[] firstGroup, ITSplineEdgeEntity[] secondGroup, ICurveEntity[] followCurves, int[] frameRotations, int[] spansCounts, bool cleanBorderBridges, bool keepSubdCreases, ITSplineVertexEntity[] firstAlignVertices, ITSplineVertexEntity[] secondAlignVertices, bool[] flipAlignmentFlags);
        ITSplineSurfaceEntity BridgeEdgesToFaces(ITSplineEdgeEntity[] firstGroup, ITSplineFaceEntity[] secondGroup, ICurveEntity[] followCurves, int[] frameRotations, int[] spansCounts, bool cleanBorderBridges, bool keepSubdCreases, ITSplineVertexEntity[] firstAlignVertices, ITSplineVertexEntity[] secondAlignVertices, bool[] flipAlignmentFlags);
        ITSplineSurfaceEntity BridgeFacesToEdges(ITSplineFaceEntity[] firstGroup, ITSplineEdgeEntity[] secondGroup, ICurveEntity[] followCurves, int[] frameRotations, int[] spansCounts, bool cleanBorderBridges, bool keepSubdCreases, ITSplineVertexEntity[] firstAlignVertices, ITSplineVertexEntity[] secondAlignVertices, bool[] flipAlignmentFlags);
        ITSplineSurfaceEntity BridgeFacesToFaces(ITSplineFaceEntity[] firstGroup, ITSplineFaceEntity[] secondGroup, ICurveEntity[] followCurves, int[] frameRotations, int[] spansCounts, bool cleanBorderBridges, bool keepSubdCreases, ITSplineVertexEntity[] firstAlignVertices, ITSplineVertexEntity[] secondAlignVertices, bool[] flipAlignmentFlags);
        ITSplineSurfaceEntity CompressIndexes();
        ITSplineSurfaceEntity CreaseEdges(ITSplineEdgeEntity[] edges);
        ITSplineSurfaceEntity CreaseVertices(ITSplineVertexEntity[] vertices);
        ITSplineSurfaceEntity CreateMatch(ITSplineEdgeEntity[] tsEdges, ICurveEntity[] curves, int continuity, bool useArclength, bool useRefinement, int numRefinementSteps, double refinementTolerance, bool usePropagation, double widthOfPropagation, double scale, bool flipSourceTargetAlignment);
        ITSplineSurfaceEntity CreateMatch(ITSplineEdgeEntity[] tsEdges, IEdgeEntity[] brepEdges, int continuity, bool useArclength, bool useRefinement, int numRefinementSteps, double refinementTolerance, bool usePropagation, double widthOfPropagation, double scale, bool flipSourceTargetAlignment);
        ITSplineSurfaceEntity DeleteEdges(ITSplineEdgeEntity[] edges);
        ITSplineSurfaceEntity DeleteFaces(ITSplineFaceEntity[] faces);
        ITSplineSurfaceEntity DeleteVertices(ITSplineVertexEntity[] vertices);
        ITSplineSurfaceEntity DuplicateFaces(ITSplineFaceEntity[] faces);
        ITSplineSurfaceEntity EnableSmoothMode(bool enable);
        ITSplineSurfaceEntity ExtrudeEdges(ITSplineEdgeEntity[] edges, IVectorEntity direction, int spans);
        ITSplineSurfaceEntity ExtrudeEdgesAlongCurve(ITSplineEdgeEntity[] edges, ICurveEntity curve, int spans);
        ITSplineSurfaceEntity ExtrudeFaces(ITSplineFaceEntity[] faces, IVectorEntity direction, int spans);
        ITSplineSurfaceEntity ExtrudeFacesAlongCurve(ITSplineFaceEntity[] faces, ICurveEntity curve, int spans);
        ITSplineSurfaceEntity FillHole(ITSplineEdgeEntity[] edges, int fillMethod, bool keepSubdCreases);
        ITSplineSurfaceEntity FlattenVertices(ITSplineVertexEntity[] vertices);
        ITSplineSurfaceEntity FlattenVertices(ITSplineVertexEntity[] vertices, IPlaneEntity parallelPlane);
        ITSplineSurfaceEntity FlipNormals();
        ITSplineSurfaceEntity Interpolate(bool reverse);
        ITSplineSurfaceEntity MakeUniform();
        ITSplineSurfaceEntity MergeEdges(ITSplineEdgeEntity[] firstGroup, ITSplineEdgeEntity[] secondGroup, bool insertCreases);
        ITSplineSurfaceEntity MoveVertices(ITSplineVertexEntity[] vertices, IVectorEntity vector, bool onSurface);
        ITSplineSurfaceEntity PullVertices(ITSplineVertexEntity[] vertices, IGeometryEntity[] geometries, bool surfacePoints);
        ITSplineSurfaceEntity RemoveReflections();
        IGeometryEntity Repair();
        ITSplineSurfaceEntity SlideEdges(ITSplineEdgeEntity[] edges, double amount, double roundness);
        ITSplineSurfaceEntity Standardize();
        ITSplineSurfaceEntity SubdivideFaces(ITSplineFaceEntity[] faces, bool exact);
        ITSplineSurfaceEntity Thicken(IVectorEntity vector, bool softEdges);
        ITSplineSurfaceEntity Thicken(double distance, bool softEdges);
        ITopologyEntity[] ToBRep(bool matchTopology);
        IMeshEntity ToMesh(int minSegments, double tolerance);
        ITSplineSurfaceEntity UncreaseEdges(ITSplineEdgeEntity[] edges);
        ITSplineSurfaceEntity UncreaseVertices(ITSplineVertexEntity[] vertices);
        ITSplineSurfaceEntity UnweldEdges(ITSplineEdgeEntity[] edges);
        ITSplineSurfaceEntity UnweldVertices(ITSplineVertexEntity[] vertices);
        ITSplineSurfaceEntity WeldCoincidentVertices(double tolerance);
        ITSplineSurfaceEntity WeldVertices(ITSplineVertexEntity[] firstGroup, ITSplineVertexEntity[] secondGroup, bool keepSubdCreases);
        ITSplineSurfaceEntity WeldVertices(ITSplineVertexEntity[] vertices, IPointEntity newPosition, bool keepSubdCreases);
    }

    public interface ITSplineVertexEntity : IVertexEntity
    {
    }

    public interface ITSplineEdgeEntity : IEdgeEntity
    {
        ITSplineFaceEntity[] AdjacentFaces { get; }
        ITSplineVertexEntity EndVertex { get; }
        int Index { get; }
        bool IsBorder { get; }
        bool IsManifold { get; }
        ITSplineVertexEntity StartVertex { get; }
        ITSplineUVNFrameEntity UVNFrame { get; }
        IDictionary<string, object> Info();
    }

    public interface ITSplineFaceEntity : IFaceEntity
    {
        ITSplineEdgeEntity[] Edges { get; }
        int Index { get; }
        int Sides { get; }
        ITSplineUVNFrameEntity UVNFrame { get; }
        int Valence { get; }
        ITSplineVertexEntity[] Vertices { get; }
        IDictionary<string, object> Info();
    }

    public interface ITSplineUVNFrameEntity : IDesignScriptEntity
    {
    }

    public interface ITSplineInitialSymmetryEntity : IDesignScriptEntity
    {
        bool IsRadial { get; }
        int RadialSymmetryFaces { get; }
        bool XAxis { get; }
        bool YAxis { get; }
        bool ZAxis { get; }
    }

    public interface ITSplineReflectionEntity : IDesignScriptEntity
    {
        IVectorEntity Axis { get; }
        bool IsRadial { get; }
        IPlaneEntity Plane { get; }
        double SegmentAngle { get; }
        int SegmentsCount { get; }
    }

    public interface IGeometryFactory
    {
        IArcEntity[] ArcByStartEndAndTangencies(IPointEntity point1, IVectorEntity vector1, IPointEntity point2, IVectorEntity vector2);
        ICircleEntity CircleByCenterPointRadius(IPointEntity centerPoint, double radius);
        IConeEntity ConeByCoordinateSystemHeightRadii(ICoordinateSystemEntity cs, double height, double startRadius, double endRadius);
        IConeEntity ConeByCoordinateSystemHeightRadius(ICoordinateSystemEntity cs, double height, double startRadius);
        IConeEntity ConeByPointsRadii(IPointEntity startPoint, IPointEntity endPoint, double startRadius, double endRadius);
        IConeEntity ConeByPointsRadius(IPointEntity startPoint, IPointEntity endPoint, double startRadius);
        ICoordinateSystemEntity CoordinateSystemByCylindricalCoordinates(ICoordinateSystemEntity cs, double radius, double theta, double height);
        ICoordinateSystemEntity CoordinateSystemByMatrix(double[] matrix);
        ICoordinateSystemEntity CoordinateSystemByOrigin(IPointEntity origin);
        ICoordinateSystemEntity CoordinateSystemByOrigin(double x, double y);
        ICoordinateSystemEntity CoordinateSystemByOrigin(double x, double y, double z);
        ICoordinateSystemEntity CoordinateSystemByOriginVectors(IPointEntity origin, IVectorEntity xAxis, IVectorEntity yAxis);
        ICoordinateSystemEntity CoordinateSystemByOriginVectors(IPointEntity origin, IVectorEntity xAxis, IVectorEntity yAxis, IVectorEntity zAxis);
        ICoordinateSystemEntity CoordinateSystemByPlane(IPlaneEntity plane);
        ICoordinateSystemEntity CoordinateSystemBySphericalCoordinates(ICoordinateSystemEntity cs, double radius, double theta, double phi);
        ICoordinateSystemEntity CoordinateSystemFromJson(string json, double scaleFactor);
        ICoordinateSystemEntity CoordinateSystemIdentity();
        ICurveEntity CurveByBlendBetweenCurves(ICurveEntity curve1, ICurveEntity curve2, bool endOrStart1, bool endOrStart2, bool isG2Continuous);
        ICurveEntity CurveByIsoCurveOnSurface(ISurfaceEntity baseSurface, int direction, double parameter);
        ICurveEntity CurveByParameterLineOnSurface(ISurfaceEntity baseSurface, IUVEntity startParams, IUVEntity endParams);
        ICylinderEntity CylinderByPointsRadius(IPointEntity startPoint, IPointEntity endPoint, double radius);
        ICylinderEntity CylinderByRadiusHeight(ICoordinateSystemEntity coordinateSystem, double radius, double height);
        ITSplineSurfaceEntity DeserializeFromTSM(string content, double scaleFactor, bool inSmoothMode);
        IEllipseArcEntity EllipseArcByPlaneRadiiAngles(IPlaneEntity plane, double xRadius, double yRadius, double startAngle, double sweepAngle);
        IEllipseEntity EllipseByCoordinateSystemRadii(ICoordinateSystemEntity origin, double xAxisRadius, double yAxisRadius);
        IEllipseEntity EllipseByOriginRadii(IPointEntity origin, double xAxisRadius, double yAxisRadius);
        IEllipseEntity EllipseByOriginVectors(IPointEntity origin, IVectorEntity xAxisRadius, IVectorEntity yAxisRadius);
        IEllipseEntity EllipseByPlaneRadii(IPlaneEntity plane, double xAxisRadius, double yAxisRadius);
        IHelixEntity HelixByAxis(IPointEntity axisPoint, IVectorEntity axisDirection, IPointEntity startPoint, double pitch, double angleTurns);
        ILineEntity LineByStartPointEndPoint(IPointEntity startPoint, IPointEntity endPoint);
        ITSplineSurfaceEntity LoadTSM(string filePath, double scaleFactor, bool inSmoothMode);
        ITSplineSurfaceEntity[] LoadTSS(string fileName, double scaleFactor, bool inSmoothMode);
        IMeshEntity MeshByGeometry(IGeometryEntity inputGeometry, double tolerance, int maxGridLines);
        IMeshEntity MeshByPointsFaceIndices(IPointEntity[] vertexPositions, IIndexGroupEntity[] indices);
        IMeshEntity MeshByPointsIndexGroups(IPointEntity[] points, IIndexGroupEntity[] indexGroups);
        IMeshEntity MeshByPointsIndices(IPointEntity[] points, IEnumerable<int> indices);
        IMeshEntity MeshByVerticesAndIndices(IPointEntity[] vertices, IEnumerable<int> indices);
        IMeshEntity MeshCone(IPointEntity origin, double baseRadius, double topRadius, double height, int divisions, bool cap);
        IMeshEntity MeshCuboid(IPointEntity origin, double length, double width, double height, int xDivisions, int yDivisions, int zDivisions);
        string MeshExportMeshes(string filename, IMeshEntity[] meshes);
        IMeshEntity MeshExtrudePolyCurve(IPolyCurveEntity polycurve, double height, IVectorEntity direction, bool cap);
        IMeshEntity MeshFromJson(string json, double scaleFactor);
        IMeshEntity[] MeshImportFile(string fileName);
        IMeshEntity MeshPlane(IPointEntity origin, double xWidth, double yWidth, int xDivisions, int yDivisions);
        IMeshEntity MeshSphere(IPointEntity origin, double radius, int divisions, bool icosphere);
        INurbsCurveEntity NurbsCurveByControlPoints(IPointEntity[] points);
        INurbsCurveEntity NurbsCurveByControlPoints(IPointEntity[] points, int degree);
        INurbsCurveEntity NurbsCurveByControlPoints(IPointEntity[] points, int degree, bool closeCurve);
        INurbsCurveEntity NurbsCurveByControlPointsWeightsKnots(IPointEntity[] points, double[] weights, double[] knots, int degree);
        INurbsCurveEntity NurbsCurveByPoints(IPointEntity[] points);
        INurbsCurveEntity NurbsCurveByPoints(IPointEntity[] points, bool closeCurve);
        INurbsCurveEntity NurbsCurveByPoints(IPointEntity[] points, int degree);
        INurbsCurveEntity NurbsCurveByPointsTangents(IPointEntity[] points, IVectorEntity startTangent, IVectorEntity endTangent);
        INurbsSurfaceEntity NurbsSurfaceByControlPoints(IPointEntity[][] controlVertices, int uDegree, int vDegree);
        INurbsSurfaceEntity NurbsSurfaceByControlPointsWeightsKnots(IPointEntity[][] controlVertices, double[][] weights, double[] knotsU, double[] knotsV, int uDegree, int vDegree);
        INurbsSurfaceEntity NurbsSurfaceByPoints(IPointEntity[][] points, int uDegree, int vDegree);
        INurbsSurfaceEntity NurbsSurfaceByPointsTangents(IPointEntity[][] points, IVectorEntity[] startUTangents, IVectorEntity[] endUTangents, IVectorEntity[] startVTangents, IVectorEntity[] endVTangents);
        INurbsSurfaceEntity NurbsSurfaceByPointsTangentsKnotsDerivatives(IPointEntity[][] points, IVectorEntity[] startUTangents, IVectorEntity[] endUTangents, IVectorEntity[] startVTangents, IVectorEntity[] endVTangents, double[] uKnots, double[] vKnots, IVectorEntity[] cornerTwistDerivatives);
        IPanelSurfaceEntity PanelSurfaceByCrossSplitSquares(ISurfaceEntity surface, int numU, int numV, PanelSurfaceBoundaryCondition boundaryCondition);
        IPanelSurfaceEntity PanelSurfaceByCustomOrthogonalLattice(ISurfaceEntity surface, int numU, int numV, double uDisplacement, double vDisplacement, IUVEntity[][] tileUVs, PanelSurfaceBoundaryCondition boundaryCondition);
        IPanelSurfaceEntity PanelSurfaceByDiagonallySplitSquares(ISurfaceEntity surface, int numU, int numV, bool alternativeDiagonal, PanelSurfaceBoundaryCondition boundaryCondition);
        IPanelSurfaceEntity PanelSurfaceByDiamonds(ISurfaceEntity surface, int numU, int numV, PanelSurfaceBoundaryCondition boundaryCondition);
        IPanelSurfaceEntity PanelSurfaceByHexagons(ISurfaceEntity surface, int numU, int numV, PanelSurfaceBoundaryCondition boundaryCondition);
        IPanelSurfaceEntity PanelSurfaceByParallelograms(ISurfaceEntity surface, int numU, int numV, double shearFactor, bool alignWithUAxis, PanelSurfaceBoundaryCondition boundaryCondition);
        IPanelSurfaceEntity PanelSurfaceByQuads(ISurfaceEntity surface, int numU, int numV, PanelSurfaceBoundaryCondition boundaryCondition);
        IPanelSurfaceEntity PanelSurfaceByRhombiTriHexagonals(ISurfaceEntity surface, int numU, int numV, PanelSurfaceBoundaryCondition boundaryCondition);
        IPanelSurfaceEntity PanelSurfaceBySplitDiamonds(ISurfaceEntity surface, int numU, int numV, bool splitHorizontally, PanelSurfaceBoundaryCondition boundaryCondition);
        IPanelSurfaceEntity PanelSurfaceByStaggeredQuads(ISurfaceEntity surface, int numU, int numV, bool staggerVertically, double displacementFactor, PanelSurfaceBoundaryCondition boundaryCondition);
        IPlaneEntity PlaneByBestFitThroughPoints(IPointEntity[] points);
        IPlaneEntity PlaneByLineAndPoint(ILineEntity line, IPointEntity point);
        IPlaneEntity PlaneByOriginNormal(IPointEntity origin, IVectorEntity normal);
        IPlaneEntity PlaneByOriginNormalXAxis(IPointEntity origin, IVectorEntity normal, IVectorEntity xAxis);
        IPlaneEntity PlaneByOriginXAxisYAxis(IPointEntity origin, IVectorEntity xAxis, IVectorEntity yAxis);
        IPlaneEntity PlaneByThreePoints(IPointEntity origin, IPointEntity planePoint, IPointEntity xAxisPoint);
        IPlaneEntity PlaneXY();
        IPlaneEntity PlaneXZ();
        IPlaneEntity PlaneYZ();
        IPointEntity PointByCartesianCoordinates(ICoordinateSystemEntity coordinateSystem, double x, double y, double z);
        IPointEntity PointByCoordinates(double x, double y);
        IPointEntity PointByCoordinates(double x, double y, double z);
        IPointEntity PointByCylindricalCoordinates(ICoordinateSystemEntity coordinateSystem, double angle, double elevation, double radius);
        IPointEntity PointBySphericalCoordinates(ICoordinateSystemEntity coordinateSystem, double phi, double theta, double radius);
        IPointEntity PointOrigin();
        IPointEntity[] PointPruneDuplicates(IPointEntity[] points, double tolerance);
        IPolyCurveEntity[] PolyCurveByGroupedCurves(ICurveEntity[] curves, double joinTolerance);
        IPolyCurveEntity[] PolyCurveByGroupedCurves(ICurveEntity[] curves, double joinTolerance, bool trimCurves, double trimLength);
        IPolyCurveEntity PolyCurveByJoinedCurves(ICurveEntity[] curves, double joinTolerance);
        IPolyCurveEntity PolyCurveByJoinedCurves(ICurveEntity[] curves, double joinTolerance, bool trimCurves, double trimLength);
        IPolyCurveEntity PolyCurveByPoints(IPointEntity[] points, bool connectLastToFirst);
        IPolyCurveEntity PolyCurveByThickeningCurve(ICurveEntity curve, double thickness, IVectorEntity nor);
        IPolyCurveEntity PolyCurveByThickeningCurveNormal(ICurveEntity curve, double thickness, IVectorEntity normal);
        IPolySurfaceEntity PolySurfaceByJoinedSurfaces(ISurfaceEntity[] surfaces);
        IPolySurfaceEntity PolySurfaceByLoft(ICurveEntity[] crossSections);
        IPolySurfaceEntity PolySurfaceByLoft(ICurveEntity[] crossSections, ICurveEntity guideCurve);
        IPolySurfaceEntity PolySurfaceByLoftGuides(ICurveEntity[] crossSections, ICurveEntity[] guideCurves);
        IPolySurfaceEntity PolySurfaceBySolid(ISolidEntity solid);
        IPolySurfaceEntity PolySurfaceBySweep(ICurveEntity rail, ICurveEntity[] crossSection);
        IPolygonEntity PolygonByPoints(IPointEntity[] points);
        IPolygonEntity PolygonRegularPolygon(ICircleEntity circle, int numberSides);
        IRectangleEntity RectangleByCornerPoints(IPointEntity p1, IPointEntity p2, IPointEntity p3, IPointEntity p4);
        IRectangleEntity RectangleByCornerPoints(IPointEntity[] points);
        IRectangleEntity RectangleByWidthLength(ICoordinateSystemEntity coordinateSystem, double width, double length);
        IRectangleEntity RectangleByWidthLength(IPlaneEntity plane, double width, double length);
        IRectangleEntity RectangleByWidthLength(double width, double length);
        string SaveTSM(ITSplineSurfaceEntity tSplineSurface, string filePath, double scaleFactor);
        string SaveTSS(ITSplineSurfaceEntity[] tSplineHosts, string filePath, double scaleFactor);
        string SerializeAsTSM(ITSplineSurfaceEntity tSplineSurface, double scaleFactor);
        ISolidEntity SolidByJoinedSurfaces(ISurfaceEntity[] facesOfSolid);
        ISolidEntity SolidByLoft(ICurveEntity[] crossSections);
        ISolidEntity SolidByLoft(ICurveEntity[] crossSections, ICurveEntity[] guideCurves);
        ISolidEntity SolidByRevolve(ICurveEntity profile, IPointEntity axisOrigin, IVectorEntity axisDirection, double startAngle, double sweepAngle);
        ISolidEntity SolidByRuledLoft(IPolyCurveEntity[] crossSections, bool checkAndRepair);
        ISolidEntity SolidBySweep(ICurveEntity profile, ICurveEntity path);
        ISolidEntity SolidBySweep(ICurveEntity profile, ICurveEntity path, bool cutEndOff);
        ISolidEntity SolidBySweep2Rails(ICurveEntity path, ICurveEntity guideRail, ICurveEntity profile);
        ISolidEntity SolidByUnion(ISolidEntity[] solids);
        ISphereEntity SphereByBestFit(IPointEntity[] points);
        ISphereEntity SphereByCenterPointRadius(IPointEntity centerPoint, double radius);
        ISphereEntity SphereByFourPoints(IPointEntity[] points);
        ISurfaceEntity SurfaceByLoft(ICurveEntity[] crossSections);
        ISurfaceEntity SurfaceByLoft(ICurveEntity[] crossSections, ICurveEntity[] guideCurves);
        ISurfaceEntity SurfaceByPatch(ICurveEntity closedCurve);
        ISurfaceEntity SurfaceByPerimeterPoints(IPointEntity[] points);
        ISurfaceEntity SurfaceByRevolve(ICurveEntity profile, IPointEntity axisOrigin, IVectorEntity axisDirection, double startAngle, double sweepAngle);
        ISurfaceEntity SurfaceByRuledLoft(ILineEntity[] crossSections);
        ISurfaceEntity SurfaceBySweep(ICurveEntity profile, ICurveEntity path);
        ISurfaceEntity SurfaceBySweep(ICurveEntity profile, ICurveEntity path, bool cutEndOff);
        ISurfaceEntity SurfaceBySweep2Rails(ICurveEntity path, ICurveEntity guideRail, ICurveEntity profile);
        ISurfaceEntity SurfaceByUnion(ISurfaceEntity[] surfaces);
        ITSplineInitialSymmetryEntity TSplineInitialSymmetryByAxial(bool xAxis, bool yAxis, bool zAxis);
        ITSplineInitialSymmetryEntity TSplineInitialSymmetryByRadial(int symmetricFaces);
        ITSplineReflectionEntity TSplineReflectionByAxial(IPlaneEntity plane);
        ITSplineReflectionEntity TSplineReflectionByRadial(IPlaneEntity plane, int segmentsCount, double segmentAngle);
        ITSplineSurfaceEntity TSplineSurfaceBuildFromLines(ICurveEntity[] lines, int maxFaceValence, double snappingTolerance, bool creaseOuterVertices, bool inSmoothMode);
        ITSplineSurfaceEntity TSplineSurfaceBuildPipes(ICurveEntity[] curves, double defaultRadius, double snappingTolerance, int[] segmentsCount, bool autoHandleStart, bool autoHandleEnd, double[] startRotations, double[] endRotations, double[] startRadii, double[] endRadii, double[] startPositions, double[] endPositions, bool inSmoothMode);
        ITSplineSurfaceEntity TSplineSurfaceByBoxCorners(IPointEntity lowPoint, IPointEntity highPoint, int xSpans, int ySpans, int zSpans, ITSplineInitialSymmetryEntity symmetry, bool inSmoothMode);
        ITSplineSurfaceEntity TSplineSurfaceByBoxLengths(ICoordinateSystemEntity cs, double width, double length, double height, int xSpans, int ySpans, int zSpans, ITSplineInitialSymmetryEntity symmetry, bool inSmoothMode);
        ITSplineSurfaceEntity TSplineSurfaceByBoxLengths(IPointEntity origin, double width, double length, double height, int xSpans, int ySpans, int zSpans, ITSplineInitialSymmetryEntity symmetry, bool inSmoothMode);
        ITSplineSurfaceEntity TSplineSurfaceByBoxLengths(double width, double length, double height, int xSpans, int ySpans, int zSpans, ITSplineInitialSymmetryEntity symmetry, bool inSmoothMode);
        ITSplineSurfaceEntity TSplineSurfaceByCombinedTSplineSurfaces(ITSplineSurfaceEntity[] tSplineSurfaces);
        ITSplineSurfaceEntity TSplineSurfaceByConeCoordinateSystemHeightRadii(ICoordinateSystemEntity cs, double height, double startRadius, double endRadius, int radiusSpans, int heightSpans, ITSplineInitialSymmetryEntity symmetry, bool inSmoothMode);
        ITSplineSurfaceEntity TSplineSurfaceByConeCoordinateSystemHeightRadius(ICoordinateSystemEntity cs, double height, double radius, int radiusSpans, int heightSpans, ITSplineInitialSymmetryEntity symmetry, bool inSmoothMode);
        ITSplineSurfaceEntity TSplineSurfaceByConePointsRadii(IPointEntity startPoint, IPointEntity endPoint, double startRadius, double endRadius, int radiusSpans, int heightSpans, ITSplineInitialSymmetryEntity symmetry, bool inSmoothMode);
        ITSplineSurfaceEntity TSplineSurfaceByConePointsRadius(IPointEntity startPoint, IPointEntity endPoint, double radius, int radiusSpans, int heightSpans, ITSplineInitialSymmetryEntity symmetry, bool inSmoothMode);
        ITSplineSurfaceEntity TSplineSurfaceByCylinderPointsRadius(IPointEntity startPoint, IPointEntity endPoint, double radius, int radiusSpans, int heightSpans, ITSplineInitialSymmetryEntity symmetry, bool inSmoothMode);
        ITSplineSurfaceEntity TSplineSurfaceByCylinderRadiusHeight(ICoordinateSystemEntity cs, double radius, double height, int radiusSpans, int heightSpans, ITSplineInitialSymmetryEntity symmetry, bool inSmoothMode);
        ITSplineSurfaceEntity TSplineSurfaceByExtrude(ICurveEntity curve, IVectorEntity direction, double frontDistance, double backDistance, int frontSpans, int backSpans, int profileSpans, bool uniform, bool inSmoothMode);
        ITSplineSurfaceEntity TSplineSurfaceByNurbsSurfaceCurvature(INurbsSurfaceEntity nurbsSurface, bool inSmoothMode);
        ITSplineSurfaceEntity TSplineSurfaceByNurbsSurfaceUniform(INurbsSurfaceEntity nurbsSurface, int uSpans, int vSpans, bool uUseArcLen, bool vUseArcLen, bool inSmoothMode);
        ITSplineSurfaceEntity TSplineSurfaceByPlaneBestFitThroughPoints(IPointEntity[] points, IPointEntity minCorner, IPointEntity maxCorner, int xSpans, int ySpans, ITSplineInitialSymmetryEntity symmetry, bool inSmoothMode);
        ITSplineSurfaceEntity TSplineSurfaceByPlaneLineAndPoint(ILineEntity line, IPointEntity point, IPointEntity minCorner, IPointEntity maxCorner, int xSpans, int ySpans, ITSplineInitialSymmetryEntity symmetry, bool inSmoothMode);
        ITSplineSurfaceEntity TSplineSurfaceByPlaneOriginNormal(IPointEntity origin, IVectorEntity normal, IPointEntity minCorner, IPointEntity maxCorner, int xSpans, int ySpans, ITSplineInitialSymmetryEntity symmetry, bool inSmoothMode);
        ITSplineSurfaceEntity TSplineSurfaceByPlaneOriginNormalXAxis(IPointEntity origin, IVectorEntity normal, IVectorEntity xAxis, IPointEntity minCorner, IPointEntity maxCorner, int xSpans, int ySpans, ITSplineInitialSymmetryEntity symmetry, bool inSmoothMode);
        ITSplineSurfaceEntity TSplineSurfaceByPlaneOriginXAxisYAxis(IPointEntity origin, IVectorEntity xAxis, IVectorEntity yAxis, IPointEntity minCorner, IPointEntity maxCorner, int xSpans, int ySpans, ITSplineInitialSymmetryEntity symmetry, bool inSmoothMode);
        ITSplineSurfaceEntity TSplineSurfaceByPlaneThreePoints(IPointEntity p1, IPointEntity p2, IPointEntity p3, IPointEntity minCorner, IPointEntity maxCorner, int xSpans, int ySpans, ITSplineInitialSymmetryEntity symmetry, bool inSmoothMode);
        ITSplineSurfaceEntity TSplineSurfaceByQuadballCenterRadius(IPointEntity center, double radius, int spans, ITSplineInitialSymmetryEntity symmetry, bool inSmoothMode);
        ITSplineSurfaceEntity TSplineSurfaceByQuadballCoordinateSystemRadius(ICoordinateSystemEntity cs, double radius, int spans, ITSplineInitialSymmetryEntity symmetry, bool inSmoothMode);
        ITSplineSurfaceEntity TSplineSurfaceByRevolve(ICurveEntity profile, IPointEntity axisOrigin, IVectorEntity axisDirection, double startAngle, double sweepAngle, int radialSpans, int axialSpans, bool uniform, ITSplineInitialSymmetryEntity symmetry, bool inSmoothMode);
        ITSplineSurfaceEntity TSplineSurfaceBySphereBestFit(IPointEntity[] points, int radiusSpans, int heightSpans, ITSplineInitialSymmetryEntity symmetry, bool inSmoothMode);
        ITSplineSurfaceEntity TSplineSurfaceBySphereCenterPointRadius(IPointEntity centerPoint, double radius, int radiusSpans, int heightSpans, ITSplineInitialSymmetryEntity symmetry, bool inSmoothMode);
        ITSplineSurfaceEntity TSplineSurfaceBySphereFourPoints(IPointEntity[] points, int radiusSpans, int heightSpans, ITSplineInitialSymmetryEntity symmetry, bool inSmoothMode);
        ITSplineSurfaceEntity TSplineSurfaceBySweep(ICurveEntity profile, ICurveEntity path, bool parallel, int pathSpans, int profileSpans, bool pathUniform, bool profileUniform, bool inSmoothMode);
        ITSplineSurfaceEntity TSplineSurfaceByTorusCenterRadii(IPointEntity center, double innerRadius, double outerRadius, int innerRadiusSpans, int outerRadiusSpans, ITSplineInitialSymmetryEntity symmetry, bool inSmoothMode);
        ITSplineSurfaceEntity TSplineSurfaceByTorusCoordinateSystemRadii(ICoordinateSystemEntity cs, double innerRadius, double outerRadius, int innerRadiusSpans, int outerRadiusSpans, ITSplineInitialSymmetryEntity symmetry, bool inSmoothMode);
        IUVEntity UVByCoordinates(double u, double v);
        IVectorEntity VectorByCoordinates(double x, double y, double z);
        IVectorEntity VectorByCoordinates(double x, double y, double z, bool normalized);
        IVectorEntity VectorByTwoPoints(IPointEntity start, IPointEntity end);
        IVectorEntity VectorFromJson(string json, double scaleFactor);
        IVectorEntity VectorXAxis();
        IVectorEntity VectorYAxis();
        IVectorEntity VectorZAxis();
    }
}
