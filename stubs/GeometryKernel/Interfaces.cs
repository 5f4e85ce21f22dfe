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

    public interface IBoundingBoxEntity : IDesignScriptEntity
    {
    }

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
        IArcEntity[] ArcByStartEndAndTangencies(IPointEntity a0, IVectorEntity a1, IPointEntity a2, IVectorEntity a3);
        ICircleEntity CircleByCenterPointRadius(IPointEntity a0, double a1);
        IConeEntity ConeByCoordinateSystemHeightRadii(ICoordinateSystemEntity a0, double a1, double a2, double a3);
        IConeEntity ConeByCoordinateSystemHeightRadius(ICoordinateSystemEntity a0, double a1, double a2);
        IConeEntity ConeByPointsRadii(IPointEntity a0, IPointEntity a1, double a2, double a3);
        IConeEntity ConeByPointsRadius(IPointEntity a0, IPointEntity a1, double a2);
        ICoordinateSystemEntity CoordinateSystemByCylindricalCoordinates(ICoordinateSystemEntity a0, double a1, double a2, double a3);
        ICoordinateSystemEntity CoordinateSystemByMatrix(double[] a0);
        ICoordinateSystemEntity CoordinateSystemByOrigin(IPointEntity a0);
        ICoordinateSystemEntity CoordinateSystemByOrigin(double a0, double a1);
        ICoordinateSystemEntity CoordinateSystemByOrigin(double a0, double a1, double a2);
        ICoordinateSystemEntity CoordinateSystemByOriginVectors(IPointEntity a0, IVectorEntity a1, IVectorEntity a2);
        ICoordinateSystemEntity CoordinateSystemByOriginVectors(IPointEntity a0, IVectorEntity a1, IVectorEntity a2, IVectorEntity a3);
        ICoordinateSystemEntity CoordinateSystemByPlane(IPlaneEntity a0);
        ICoordinateSystemEntity CoordinateSystemBySphericalCoordinates(ICoordinateSystemEntity a0, double a1, double a2, double a3);
        ICoordinateSystemEntity CoordinateSystemFromJson(string a0, double a1);
        ICoordinateSystemEntity CoordinateSystemIdentity();
        ICurveEntity CurveByBlendBetweenCurves(ICurveEntity a0, ICurveEntity a1, bool a2, bool a3, bool a4);
        ICurveEntity CurveByIsoCurveOnSurface(ISurfaceEntity a0, int a1, double a2);
        ICurveEntity CurveByParameterLineOnSurface(ISurfaceEntity a0, IUVEntity a1, IUVEntity a2);
        ICylinderEntity CylinderByPointsRadius(IPointEntity a0, IPointEntity a1, double a2);
        ICylinderEntity CylinderByRadiusHeight(ICoordinateSystemEntity a0, double a1, double a2);
        ITSplineSurfaceEntity DeserializeFromTSM(string a0, double a1, bool a2);
        IEllipseArcEntity EllipseArcByPlaneRadiiAngles(IPlaneEntity a0, double a1, double a2, double a3, double a4);
        IEllipseEntity EllipseByCoordinateSystemRadii(ICoordinateSystemEntity a0, double a1, double a2);
        IEllipseEntity EllipseByOriginRadii(IPointEntity a0, double a1, double a2);
        IEllipseEntity EllipseByOriginVectors(IPointEntity a0, IVectorEntity a1, IVectorEntity a2);
        IEllipseEntity EllipseByPlaneRadii(IPlaneEntity a0, double a1, double a2);
        IHelixEntity HelixByAxis(IPointEntity a0, IVectorEntity a1, IPointEntity a2, double a3, double a4);
        ILineEntity LineByStartPointEndPoint(IPointEntity a0, IPointEntity a1);
        ITSplineSurfaceEntity LoadTSM(string a0, double a1, bool a2);
        ITSplineSurfaceEntity[] LoadTSS(string a0, double a1, bool a2);
        IMeshEntity MeshByGeometry(IGeometryEntity a0, double a1, int a2);
        IMeshEntity MeshByPointsFaceIndices(IPointEntity[] a0, IIndexGroupEntity[] a1);
        IMeshEntity MeshByPointsIndexGroups(IPointEntity[] a0, IIndexGroupEntity[] a1);
        IMeshEntity MeshByPointsIndices(IPointEntity[] a0, IEnumerable<int> a1);
        IMeshEntity MeshByVerticesAndIndices(IPointEntity[] a0, IEnumerable<int> a1);
        IMeshEntity MeshCone(IPointEntity a0, double a1, double a2, double a3, int a4, bool a5);
        IMeshEntity MeshCuboid(IPointEntity a0, double a1, double a2, double a3, int a4, int a5, int a6);
        string MeshExportMeshes(string a0, IMeshEntity[] a1);
        IMeshEntity MeshExtrudePolyCurve(IPolyCurveEntity a0, double a1, IVectorEntity a2, bool a3);
        IMeshEntity MeshFromJson(string a0, double a1);
        IMeshEntity[] MeshImportFile(string a0);
        IMeshEntity MeshPlane(IPointEntity a0, double a1, double a2, int a3, int a4);
        IMeshEntity MeshSphere(IPointEntity a0, double a1, int a2, bool a3);
        INurbsCurveEntity NurbsCurveByControlPoints(IPointEntity[] a0);
        INurbsCurveEntity NurbsCurveByControlPoints(IPointEntity[] a0, int a1);
        INurbsCurveEntity NurbsCurveByControlPoints(IPointEntity[] a0, int a1, bool a2);
        INurbsCurveEntity NurbsCurveByControlPointsWeightsKnots(IPointEntity[] a0, double[] a1, double[] a2, int a3);
        INurbsCurveEntity NurbsCurveByPoints(IPointEntity[] a0);
        INurbsCurveEntity NurbsCurveByPoints(IPointEntity[] a0, bool a1);
        INurbsCurveEntity NurbsCurveByPoints(IPointEntity[] a0, int a1);
        INurbsCurveEntity NurbsCurveByPointsTangents(IPointEntity[] a0, IVectorEntity a1, IVectorEntity a2);
        INurbsSurfaceEntity NurbsSurfaceByControlPoints(IPointEntity[][] a0, int a1, int a2);
        INurbsSurfaceEntity NurbsSurfaceByControlPointsWeightsKnots(IPointEntity[][] a0, double[][] a1, double[] a2, double[] a3, int a4, int a5);
        INurbsSurfaceEntity NurbsSurfaceByPoints(IPointEntity[][] a0, int a1, int a2);
        INurbsSurfaceEntity NurbsSurfaceByPointsTangents(IPointEntity[][] a0, IVectorEntity[] a1, IVectorEntity[] a2, IVectorEntity[] a3, IVectorEntity[] a4);
        INurbsSurfaceEntity NurbsSurfaceByPointsTangentsKnotsDerivatives(IPointEntity[][] a0, IVectorEntity[] a1, IVectorEntity[] a2, IVectorEntity[] a3, IVectorEntity[] a4, double[] a5, double[] a6, IVectorEntity[] a7);
        IPanelSurfaceEntity PanelSurfaceByCrossSplitSquares(ISurfaceEntity a0, int a1, int a2, PanelSurfaceBoundaryCondition a3);
        IPanelSurfaceEntity PanelSurfaceByCustomOrthogonalLattice(ISurfaceEntity a0, int a1, int a2, double a3, double a4, IUVEntity[][] a5, PanelSurfaceBoundaryCondition a6);
        IPanelSurfaceEntity PanelSurfaceByDiagonallySplitSquares(ISurfaceEntity a0, int a1, int a2, bool a3, PanelSurfaceBoundaryCondition a4);
        IPanelSurfaceEntity PanelSurfaceByDiamonds(ISurfaceEntity a0, int a1, int a2, PanelSurfaceBoundaryCondition a3);
        IPanelSurfaceEntity PanelSurfaceByHexagons(ISurfaceEntity a0, int a1, int a2, PanelSurfaceBoundaryCondition a3);
        IPanelSurfaceEntity PanelSurfaceByParallelograms(ISurfaceEntity a0, int a1, int a2, double a3, bool a4, PanelSurfaceBoundaryCondition a5);
        IPanelSurfaceEntity PanelSurfaceByQuads(ISurfaceEntity a0, int a1, int a2, PanelSurfaceBoundaryCondition a3);
        IPanelSurfaceEntity PanelSurfaceByRhombiTriHexagonals(ISurfaceEntity a0, int a1, int a2, PanelSurfaceBoundaryCondition a3);
        IPanelSurfaceEntity PanelSurfaceBySplitDiamonds(ISurfaceEntity a0, int a1, int a2, bool a3, PanelSurfaceBoundaryCondition a4);
        IPanelSurfaceEntity PanelSurfaceByStaggeredQuads(ISurfaceEntity a0, int a1, int a2, bool a3, double a4, PanelSurfaceBoundaryCondition a5);
        IPlaneEntity PlaneByBestFitThroughPoints(IPointEntity[] a0);
        IPlaneEntity PlaneByLineAndPoint(ILineEntity a0, IPointEntity a1);
        IPlaneEntity PlaneByOriginNormal(IPointEntity a0, IVectorEntity a1);
        IPlaneEntity PlaneByOriginNormalXAxis(IPointEntity a0, IVectorEntity a1, IVectorEntity a2);
        IPlaneEntity PlaneByOriginXAxisYAxis(IPointEntity a0, IVectorEntity a1, IVectorEntity a2);
        IPlaneEntity PlaneByThreePoints(IPointEntity a0, IPointEntity a1, IPointEntity a2);
        IPlaneEntity PlaneXY();
        IPlaneEntity PlaneXZ();
        IPlaneEntity PlaneYZ();
        IPointEntity PointByCartesianCoordinates(ICoordinateSystemEntity a0, double a1, double a2, double a3);
        IPointEntity PointByCoordinates(double a0, double a1);
        IPointEntity PointByCoordinates(double a0, double a1, double a2);
        IPointEntity PointByCylindricalCoordinates(ICoordinateSystemEntity a0, double a1, double a2, double a3);
        IPointEntity PointBySphericalCoordinates(ICoordinateSystemEntity a0, double a1, double a2, double a3);
        IPointEntity PointOrigin();
        IPointEntity[] PointPruneDuplicates(IPointEntity[] a0, double a1);
        IPolyCurveEntity[] PolyCurveByGroupedCurves(ICurveEntity[] a0, double a1);
        IPolyCurveEntity[] PolyCurveByGroupedCurves(ICurveEntity[] a0, double a1, bool a2, double a3);
        IPolyCurveEntity PolyCurveByJoinedCurves(ICurveEntity[] a0, double a1);
        IPolyCurveEntity PolyCurveByJoinedCurves(ICurveEntity[] a0, double a1, bool a2, double a3);
        IPolyCurveEntity PolyCurveByPoints(IPointEntity[] a0, bool a1);
        IPolyCurveEntity PolyCurveByThickeningCurve(ICurveEntity a0, double a1, IVectorEntity a2);
        IPolyCurveEntity PolyCurveByThickeningCurveNormal(ICurveEntity a0, double a1, IVectorEntity a2);
        IPolySurfaceEntity PolySurfaceByJoinedSurfaces(ISurfaceEntity[] a0);
        IPolySurfaceEntity PolySurfaceByLoft(ICurveEntity[] a0);
        IPolySurfaceEntity PolySurfaceByLoft(ICurveEntity[] a0, ICurveEntity a1);
        IPolySurfaceEntity PolySurfaceByLoftGuides(ICurveEntity[] a0, ICurveEntity[] a1);
        IPolySurfaceEntity PolySurfaceBySolid(ISolidEntity a0);
        IPolySurfaceEntity PolySurfaceBySweep(ICurveEntity a0, ICurveEntity[] a1);
        IPolygonEntity PolygonByPoints(IPointEntity[] a0);
        IPolygonEntity PolygonRegularPolygon(ICircleEntity a0, int a1);
        IRectangleEntity RectangleByCornerPoints(IPointEntity a0, IPointEntity a1, IPointEntity a2, IPointEntity a3);
        IRectangleEntity RectangleByCornerPoints(IPointEntity[] a0);
        IRectangleEntity RectangleByWidthLength(ICoordinateSystemEntity a0, double a1, double a2);
        IRectangleEntity RectangleByWidthLength(IPlaneEntity a0, double a1, double a2);
        IRectangleEntity RectangleByWidthLength(double a0, double a1);
        string SaveTSM(ITSplineSurfaceEntity a0, string a1, double a2);
        string SaveTSS(ITSplineSurfaceEntity[] a0, string a1, double a2);
        string SerializeAsTSM(ITSplineSurfaceEntity a0, double a1);
        ISolidEntity SolidByJoinedSurfaces(ISurfaceEntity[] a0);
        ISolidEntity SolidByLoft(ICurveEntity[] a0);
        ISolidEntity SolidByLoft(ICurveEntity[] a0, ICurveEntity[] a1);
        ISolidEntity SolidByRevolve(ICurveEntity a0, IPointEntity a1, IVectorEntity a2, double a3, double a4);
        ISolidEntity SolidByRuledLoft(IPolyCurveEntity[] a0, bool a1);
        ISolidEntity SolidBySweep(ICurveEntity a0, ICurveEntity a1);
        ISolidEntity SolidBySweep(ICurveEntity a0, ICurveEntity a1, bool a2);
        ISolidEntity SolidBySweep2Rails(ICurveEntity a0, ICurveEntity a1, ICurveEntity a2);
        ISolidEntity SolidByUnion(ISolidEntity[] a0);
        ISphereEntity SphereByBestFit(IPointEntity[] a0);
        ISphereEntity SphereByCenterPointRadius(IPointEntity a0, double a1);
        ISphereEntity SphereByFourPoints(IPointEntity[] a0);
        ISurfaceEntity SurfaceByLoft(ICurveEntity[] a0);
        ISurfaceEntity SurfaceByLoft(ICurveEntity[] a0, ICurveEntity[] a1);
        ISurfaceEntity SurfaceByPatch(ICurveEntity a0);
        ISurfaceEntity SurfaceByPerimeterPoints(IPointEntity[] a0);
        ISurfaceEntity SurfaceByRevolve(ICurveEntity a0, IPointEntity a1, IVectorEntity a2, double a3, double a4);
        ISurfaceEntity SurfaceByRuledLoft(ILineEntity[] a0);
        ISurfaceEntity SurfaceBySweep(ICurveEntity a0, ICurveEntity a1);
        ISurfaceEntity SurfaceBySweep(ICurveEntity a0, ICurveEntity a1, bool a2);
        ISurfaceEntity SurfaceBySweep2Rails(ICurveEntity a0, ICurveEntity a1, ICurveEntity a2);
        ISurfaceEntity SurfaceByUnion(ISurfaceEntity[] a0);
        ITSplineInitialSymmetryEntity TSplineInitialSymmetryByAxial(bool a0, bool a1, bool a2);
        ITSplineInitialSymmetryEntity TSplineInitialSymmetryByRadial(int a0);
        ITSplineReflectionEntity TSplineReflectionByAxial(IPlaneEntity a0);
        ITSplineReflectionEntity TSplineReflectionByRadial(IPlaneEntity a0, int a1, double a2);
        ITSplineSurfaceEntity TSplineSurfaceBuildFromLines(ICurveEntity[] a0, int a1, double a2, bool a3, bool a4);
        ITSplineSurfaceEntity TSplineSurfaceBuildPipes(ICurveEntity[] a0, double a1, double a2, int[] a3, bool a4, bool a5, double[] a6, double[] a7, double[] a8, double[] a9, double[] a10, double[] a11, bool a12);
        ITSplineSurfaceEntity TSplineSurfaceByBoxCorners(IPointEntity a0, IPointEntity a1, int a2, int a3, int a4, ITSplineInitialSymmetryEntity a5, bool a6);
        ITSplineSurfaceEntity TSplineSurfaceByBoxLengths(ICoordinateSystemEntity a0, double a1, double a2, double a3, int a4, int a5, int a6, ITSplineInitialSymmetryEntity a7, bool a8);
        ITSplineSurfaceEntity TSplineSurfaceByBoxLengths(IPointEntity a0, double a1, double a2, double a3, int a4, int a5, int a6, ITSplineInitialSymmetryEntity a7, bool a8);
        ITSplineSurfaceEntity TSplineSurfaceByBoxLengths(double a0, double a1, double a2, int a3, int a4, int a5, ITSplineInitialSymmetryEntity a6, bool a7);
        ITSplineSurfaceEntity TSplineSurfaceByCombinedTSplineSurfaces(ITSplineSurfaceEntity[] a0);
        ITSplineSurfaceEntity TSplineSurfaceByConeCoordinateSystemHeightRadii(ICoordinateSystemEntity a0, double a1, double a2, double a3, int a4, int a5, ITSplineInitialSymmetryEntity a6, bool a7);
        ITSplineSurfaceEntity TSplineSurfaceByConeCoordinateSystemHeightRadius(ICoordinateSystemEntity a0, double a1, double a2, int a3, int a4, ITSplineInitialSymmetryEntity a5, bool a6);
        ITSplineSurfaceEntity TSplineSurfaceByConePointsRadii(IPointEntity a0, IPointEntity a1, double a2, double a3, int a4, int a5, ITSplineInitialSymmetryEntity a6, bool a7);
        ITSplineSurfaceEntity TSplineSurfaceByConePointsRadius(IPointEntity a0, IPointEntity a1, double a2, int a3, int a4, ITSplineInitialSymmetryEntity a5, bool a6);
        ITSplineSurfaceEntity TSplineSurfaceByCylinderPointsRadius(IPointEntity a0, IPointEntity a1, double a2, int a3, int a4, ITSplineInitialSymmetryEntity a5, bool a6);
        ITSplineSurfaceEntity TSplineSurfaceByCylinderRadiusHeight(ICoordinateSystemEntity a0, double a1, double a2, int a3, int a4, ITSplineInitialSymmetryEntity a5, bool a6);
        ITSplineSurfaceEntity TSplineSurfaceByExtrude(ICurveEntity a0, IVectorEntity a1, double a2, double a3, int a4, int a5, int a6, bool a7, bool a8);
        ITSplineSurfaceEntity TSplineSurfaceByNurbsSurfaceCurvature(INurbsSurfaceEntity a0, bool a1);
        ITSplineSurfaceEntity TSplineSurfaceByNurbsSurfaceUniform(INurbsSurfaceEntity a0, int a1, int a2, bool a3, bool a4, bool a5);
        ITSplineSurfaceEntity TSplineSurfaceByPlaneBestFitThroughPoints(IPointEntity[] a0, IPointEntity a1, IPointEntity a2, int a3, int a4, ITSplineInitialSymmetryEntity a5, bool a6);
        ITSplineSurfaceEntity TSplineSurfaceByPlaneLineAndPoint(ILineEntity a0, IPointEntity a1, IPointEntity a2, IPointEntity a3, int a4, int a5, ITSplineInitialSymmetryEntity a6, bool a7);
        ITSplineSurfaceEntity TSplineSurfaceByPlaneOriginNormal(IPointEntity a0, IVectorEntity a1, IPointEntity a2, IPointEntity a3, int a4, int a5, ITSplineInitialSymmetryEntity a6, bool a7);
        ITSplineSurfaceEntity TSplineSurfaceByPlaneOriginNormalXAxis(IPointEntity a0, IVectorEntity a1, IVectorEntity a2, IPointEntity a3, IPointEntity a4, int a5, int a6, ITSplineInitialSymmetryEntity a7, bool a8);
        ITSplineSurfaceEntity TSplineSurfaceByPlaneOriginXAxisYAxis(IPointEntity a0, IVectorEntity a1, IVectorEntity a2, IPointEntity a3, IPointEntity a4, int a5, int a6, ITSplineInitialSymmetryEntity a7, bool a8);
        ITSplineSurfaceEntity TSplineSurfaceByPlaneThreePoints(IPointEntity a0, IPointEntity a1, IPointEntity a2, IPointEntity a3, IPointEntity a4, int a5, int a6, ITSplineInitialSymmetryEntity a7, bool a8);
        ITSplineSurfaceEntity TSplineSurfaceByQuadballCenterRadius(IPointEntity a0, double a1, int a2, ITSplineInitialSymmetryEntity a3, bool a4);
        ITSplineSurfaceEntity TSplineSurfaceByQuadballCoordinateSystemRadius(ICoordinateSystemEntity a0, double a1, int a2, ITSplineInitialSymmetryEntity a3, bool a4);
        ITSplineSurfaceEntity TSplineSurfaceByRevolve(ICurveEntity a0, IPointEntity a1, IVectorEntity a2, double a3, double a4, int a5, int a6, bool a7, ITSplineInitialSymmetryEntity a8, bool a9);
        ITSplineSurfaceEntity TSplineSurfaceBySphereBestFit(IPointEntity[] a0, int a1, int a2, ITSplineInitialSymmetryEntity a3, bool a4);
        ITSplineSurfaceEntity TSplineSurfaceBySphereCenterPointRadius(IPointEntity a0, double a1, int a2, int a3, ITSplineInitialSymmetryEntity a4, bool a5);
        ITSplineSurfaceEntity TSplineSurfaceBySphereFourPoints(IPointEntity[] a0, int a1, int a2, ITSplineInitialSymmetryEntity a3, bool a4);
        ITSplineSurfaceEntity TSplineSurfaceBySweep(ICurveEntity a0, ICurveEntity a1, bool a2, int a3, int a4, bool a5, bool a6, bool a7);
        ITSplineSurfaceEntity TSplineSurfaceByTorusCenterRadii(IPointEntity a0, double a1, double a2, int a3, int a4, ITSplineInitialSymmetryEntity a5, bool a6);
        ITSplineSurfaceEntity TSplineSurfaceByTorusCoordinateSystemRadii(ICoordinateSystemEntity a0, double a1, double a2, int a3, int a4, ITSplineInitialSymmetryEntity a5, bool a6);
        IUVEntity UVByCoordinates(double a0, double a1);
        IVectorEntity VectorByCoordinates(double a0, double a1, double a2);
        IVectorEntity VectorByCoordinates(double a0, double a1, double a2, bool a3);
        IVectorEntity VectorByTwoPoints(IPointEntity a0, IPointEntity a1);
        IVectorEntity VectorFromJson(string a0, double a1);
        IVectorEntity VectorXAxis();
        IVectorEntity VectorYAxis();
        IVectorEntity VectorZAxis();
    }
}
