using System.Collections.Generic;
using System.Linq;
using System.Text;
using Autodesk.DesignScript.Interfaces;
using Autodesk.DesignScript.Runtime;

namespace Autodesk.DesignScript.Geometry
{
    /// <summary>
    /// PanelSurface represents a tessellation pattern on a surface.
    /// </summary>
    [ProtoGeometryGenerator.GenerateFromInterface(typeof(IPanelSurfaceEntity), typeof(IGeometryFactory))]
    public class PanelSurface : DesignScriptEntity
    {
        internal PanelSurface(IPanelSurfaceEntity host) : base(host) { }

        internal IPanelSurfaceEntity PanelSurfaceEntity
        {
            // The 'as' cast gives null for a non-panel host, and every member below would then
            // throw. The constructor must receive an IPanelSurfaceEntity.
            get { return this.HostImpl as IPanelSurfaceEntity; }
        }

        /// <summary>
        /// Returns the number of vertices in the PanelSurface.
        /// </summary>
        public int NumVertices
        {
            get { return PanelSurfaceEntity.NumVertices; }
        }

        /// <summary>
        /// Returns the number of panels in the PanelSurface.
        /// </summary>
        public int NumPanels
        {
            get { return PanelSurfaceEntity.NumPanels; }
        }

        /// <summary>
        /// Returns the number of vertices in the specified pane
        /// </summary>
        /// <param name="panelIndices">panelIndices</param>
        [AllowRankReduction]
        public int[] GetNumPanelVertices([DefaultArgument("null")] int[] panelIndices)
        {
            // panelIndices defaults to null in the script layer and is forwarded as is. What null
            // selects is decided by the entity. AllowRankReduction lets a one-element result
            // collapse a rank in the script layer.
            return PanelSurfaceEntity.GetNumPanelVertices(
                panelIndices);
        }

        /// <summary>
        /// Returns the vertex at index
        /// </summary>
        /// <param name="vertexIndex">vertexIndex</param>
        public Vertex GetVertex(int vertexIndex)
        {
            // The index is not range-checked here. Its valid range is 0 to NumVertices - 1 only as
            // far as the entity enforces it.
            return Vertex.Wrap(PanelSurfaceEntity.GetVertex(
                vertexIndex));
        }

        /// <summary>
        /// Returns the point at index
        /// </summary>
        /// <param name="vertexIndex">vertexIndex</param>
        public Point GetPoint(int vertexIndex)
        {
            return Point.Wrap(PanelSurfaceEntity.GetPoint(
                vertexIndex));
        }

        /// <summary>
        /// Returns the vertex index of the given vertex number of a panel
        /// </summary>
        /// <param name="panelIndex">panelIndex</param>
        /// <param name="vertexNumber">vertexNumber</param>
        public int GetVertexIndex(int panelIndex, int vertexNumber)
        {
            // vertexNumber counts within one panel, while the result indexes the whole surface's
            // vertex list. The result is the index accepted by GetVertex and GetPoint.
            return PanelSurfaceEntity.GetVertexIndex(
                panelIndex,
                vertexNumber);
        }

        /// <summary>
        /// Returns the Vertices of panel at index
        /// </summary>
        /// <param name="panelIndices">panelIndices</param>
        [AllowRankReduction]
        public Vertex[][] GetPanelVertices([DefaultArgument("null")] int[] panelIndices)
        {
            // The result is one vertex array per requested panel, in the order of panelIndices,
            // with the null default forwarded unchanged.
            return Vertex.Wrap(PanelSurfaceEntity.GetPanelVertices(
                panelIndices));
        }

        /// <summary>
        /// Returns the points of the panels at index
        /// </summary>
        /// <param name="panelIndices">panelIndices</param>
        [AllowRankReduction]
        public Point[][] GetPanelPoints([DefaultArgument("null")] int[] panelIndices)
        {
            // This has the same indexing and null default as GetPanelVertices, but returns points
            // instead of vertices.
            return Point.Wrap(PanelSurfaceEntity.GetPanelPoints(
                panelIndices));
        }

        /// <summary>
        /// Returns the polygons of the panels at index
        /// </summary>
        /// <param name="panelIndices">panelIndices</param>
        [AllowRankReduction]
        public Polygon[] GetPanelPolygon([DefaultArgument("null")] int[] panelIndices)
        {
            // This returns one polygon per requested panel. The null default is forwarded to the
            // entity.
            return Polygon.Wrap(PanelSurfaceEntity.GetPanelPolygon(
                panelIndices));
        }

        /// <summary>
        /// Scales the panels on the surface.
        /// </summary>
        /// <param name="scale">scaled by this scale value</param>
        /// <param name="uOffset">move along U by this value</param>
        /// <param name="vOffset">move along V by this value</param>
        /// <param name="rotation">rotated by this value</param>
        /// <param name="rotationPoint">rotate centered on this point</param>
        public PanelSurface SetTransform([DefaultArgument("1.0")] double scale, [DefaultArgument("0.0")] double uOffset, [DefaultArgument("0.0")] double vOffset, [DefaultArgument("0.0")] double rotation, [DefaultArgument("Autodesk.DesignScript.Geometry.Point.ByCoordinates(0, 0, 0)")] Point rotationPoint)
        {
            // The result is wrapped as a new PanelSurface. A null rotationPoint throws in
            // Point.Unwrap only if Point.Unwrap dereferences it. In the script layer the default
            // rotation point is the origin.
            return Wrap(PanelSurfaceEntity.SetTransform(
                scale,
                uOffset,
                vOffset,
                rotation,
                Point.Unwrap(rotationPoint)));
        }

        /// <summary>
        /// Provide a Surface and divisions in U and V, the algorithm will 
        /// compute a series of facted-Platonic hemispherical patterns
        /// starting from the bottom, i.e. from V.
        /// </summary>
        /// <param name="surface">Provide a surface on which the panels will be placed.</param>
        /// <param name="numU">numU</param>
        /// <param name="numV">numV</param>
        /// <param name="boundaryCondition">boundaryCondition</param>
        public static PanelSurface ByQuads(Surface surface, int numU, int numV, PanelSurfaceBoundaryCondition boundaryCondition = PanelSurfaceBoundaryCondition.Keep)
        {
            // numU and numV go to the factory unchecked. Keep is the boundary condition used when
            // none is given.
            return
                Wrap(
                    HostFactory.Factory.PanelSurfaceByQuads(
                        Surface.Unwrap(surface), numU, numV,
                        boundaryCondition));
        }

        /// <summary>
        /// Provide a Surface and divisions in U and V, the algorithm will 
        /// compute a series of facted-Platonic hemispherical patterns
        /// starting from the bottom, i.e. from V.
        /// </summary>
        /// <param name="surface">surface</param>
        /// <param name="numU">numU</param>
        /// <param name="numV">numV</param>
        /// <param name="boundaryCondition">boundaryCondition</param>
        public static PanelSurface ByCrossSplitSquares(Surface surface, int numU, int numV, PanelSurfaceBoundaryCondition boundaryCondition = PanelSurfaceBoundaryCondition.Keep)
        {
            // This uses the same argument order as ByQuads. The factory call is positional, so
            // parameters must not be reordered.
            return
                Wrap(
                    HostFactory.Factory.PanelSurfaceByCrossSplitSquares(
                        Surface.Unwrap(surface), numU, numV,
                        boundaryCondition));
        }


        /// <summary>
        /// Provide a Surface and divisions in U and V, the algorithm will 
        /// compute a series of facted-Platonic hemispherical patterns
        /// starting from the bottom, i.e. from V.
        /// </summary>
        /// <param name="surface">surface</param>
        /// <param name="numU">numU</param>
        /// <param name="numV">numV</param>
        /// <param name="alternativeDiagonal">alternativeDiagonal</param>
        /// <param name="boundaryCondition">boundaryCondition</param>
        public static PanelSurface ByDiagonallySplitSquares(Surface surface, int numU, int numV, bool alternativeDiagonal = false, PanelSurfaceBoundaryCondition boundaryCondition = PanelSurfaceBoundaryCondition.Keep)
        {
            // alternativeDiagonal comes before boundaryCondition in the factory call, matching the
            // parameter order here.
            return
                Wrap(
                    HostFactory.Factory.PanelSurfaceByDiagonallySplitSquares(
                        Surface.Unwrap(surface), numU, numV,
                        alternativeDiagonal, boundaryCondition));
        }


        /// <summary>
        /// Provide a Surface and divisions in U and V, the algorithm will 
        /// compute a series of facted-Platonic hemispherical patterns
        /// starting from the bottom, i.e. from V.
        /// </summary>
        /// <param name="surface">surface</param>
        /// <param name="numU">numU</param>
        /// <param name="numV">numV</param>
        /// <param name="boundaryCondition">boundaryCondition</param>
        public static PanelSurface ByDiamonds(Surface surface, int numU, int numV, PanelSurfaceBoundaryCondition boundaryCondition = PanelSurfaceBoundaryCondition.Keep)
        {
            // This has the same shape as ByQuads, with the pattern chosen only by the factory
            // method called.
            return
                Wrap(
                    HostFactory.Factory.PanelSurfaceByDiamonds(
                        Surface.Unwrap(surface), numU, numV,
                        boundaryCondition));
        }

        /// <summary>
        /// Provide a Surface and divisions in U and V, the algorithm will 
        /// compute a series of facted-Platonic hemispherical patterns
        /// starting from the bottom, i.e. from V.
        /// </summary>
        /// <param name="surface">surface</param>
        /// <param name="numU">numU</param>
        /// <param name="numV">numV</param>
        /// <param name="splitHorizontally">splitHorizontally</param>
        /// <param name="boundaryCondition">boundaryCondition</param>
        public static PanelSurface BySplitDiamonds(Surface surface, int numU, int numV, bool splitHorizontally = false, PanelSurfaceBoundaryCondition boundaryCondition = PanelSurfaceBoundaryCondition.Keep)
        {
            // splitHorizontally is passed just before the boundary condition, in the same position
            // as in the public signature.
            return
                Wrap(
                    HostFactory.Factory.PanelSurfaceBySplitDiamonds(
                        Surface.Unwrap(surface), numU, numV,
                        splitHorizontally, boundaryCondition));
        }


        /// <summary>
        /// Provide a Surface and divisions in U and V, the algorithm will compute a series of
        /// parallelogram split from a square. The pattern originates in the front bottom left corner.
        /// </summary>
        /// <param name="surface">surface</param>
        /// <param name="numU">numU</param>
        /// <param name="numV">numV</param>
        /// <param name="shearFactor">shearFactor</param>
        /// <param name="alignWithUAxis">alignWithUAxis</param>
        /// <param name="boundaryCondition">boundaryCondition</param>
        public static PanelSurface ByParallelograms(Surface surface, int numU, int numV, double shearFactor, bool alignWithUAxis = false, PanelSurfaceBoundaryCondition boundaryCondition = PanelSurfaceBoundaryCondition.Keep)
        {
            // shearFactor has no default and must be supplied. It goes to the factory unchanged,
            // with no range check here.
            return
                Wrap(
                    HostFactory.Factory.PanelSurfaceByParallelograms(
                        Surface.Unwrap(surface), numU, numV,
                        shearFactor, alignWithUAxis, boundaryCondition));
        }

        /// <summary>
        /// Provide a Surface and divisions in U and V, the algorithm will
        /// compute a grid of quads that are unaligned with U or V.
        /// </summary>
        /// <param name="surface">surface</param>
        /// <param name="numU">numU</param>
        /// <param name="numV">numV</param>
        /// <param name="staggerVertically">staggerVertically</param>
        /// <param name="displacementFactor">displacementFactor</param>
        /// <param name="boundaryCondition">boundaryCondition</param>
        public static PanelSurface ByStaggeredQuads(Surface surface, int numU, int numV, bool staggerVertically = false, double displacementFactor = 0.5, PanelSurfaceBoundaryCondition boundaryCondition = PanelSurfaceBoundaryCondition.Keep)
        {
            // displacementFactor defaults to 0.5 and is forwarded unchanged, as is
            // staggerVertically.
            return
                Wrap(
                    HostFactory.Factory.PanelSurfaceByStaggeredQuads(
                        Surface.Unwrap(surface), numU, numV,
                        staggerVertically, displacementFactor, boundaryCondition));
        }

        /// <summary>
        /// Provide a Surface and divisions in U and V, the algorithm will
        /// compute a grid of isotropic hexagons in areas where the pattern
        /// can be rendered at half resolutions due to "pentagon holes".
        /// </summary>
        /// <param name="surface">surface</param>
        /// <param name="numU">numU</param>
        /// <param name="numV">numV</param>
        /// <param name="boundaryCondition">boundaryCondition</param>
        public static PanelSurface ByHexagons(Surface surface, int numU, int numV, PanelSurfaceBoundaryCondition boundaryCondition = PanelSurfaceBoundaryCondition.Keep)
        {
            // This takes only divisions and a boundary condition. The hexagon layout is decided
            // entirely by the factory.
            return
                Wrap(
                    HostFactory.Factory.PanelSurfaceByHexagons(
                        Surface.Unwrap(surface), numU, numV,
                        boundaryCondition));
        }

        /// <summary>
        /// Provide a Surface and divisions in U and V, the algorithm will 
        /// compute a series of platonic split rhombi tessellation.
        /// </summary>
        /// <param name="surface">surface</param>
        /// <param name="numU">numU</param>
        /// <param name="numV">numV</param>
        /// <param name="boundaryCondition">boundaryCondition</param>
        public static PanelSurface ByRhombiTriHexagonals(Surface surface, int numU, int numV, PanelSurfaceBoundaryCondition boundaryCondition = PanelSurfaceBoundaryCondition.Keep)
        {
            // This is the same forwarding pattern as ByQuads, through the rhombi tri-hexagonal
            // factory method.
            return
                Wrap(
                    HostFactory.Factory.PanelSurfaceByRhombiTriHexagonals(
                        Surface.Unwrap(surface), numU, numV,
                        boundaryCondition));
        }

        /// <summary>
        /// Provide a Surface, divisions in U and V, "tile" U and V displacements 
        /// and UVs. The algorithm will compute an aperiodic orthogonal grid. The
        /// Grid follows exactly the same configurations as the cells of a nested
        /// list.
        /// </summary>
        /// <param name="surface">surface</param>
        /// <param name="numU">numU</param>
        /// <param name="numV">numV</param>
        /// <param name="uDisplacement">uDisplacement</param>
        /// <param name="vDisplacement">vDisplacement</param>
        /// <param name="tileUVs">tileUVs</param>
        /// <param name="boundaryCondition">boundaryCondition</param>
        public static PanelSurface ByCustomOrthogonalLattice(Surface surface, int numU, int numV, double uDisplacement, double vDisplacement, UV[][] tileUVs, PanelSurfaceBoundaryCondition boundaryCondition = PanelSurfaceBoundaryCondition.Keep)
        {
            // tileUVs is unwrapped row by row, keeping its jagged shape. The displacements are
            // passed unscaled.
            return
                Wrap(
                    HostFactory.Factory.PanelSurfaceByCustomOrthogonalLattice(
                        Surface.Unwrap(surface), numU, numV,
                        uDisplacement, vDisplacement, UV.Unwrap(tileUVs),
                        boundaryCondition));
        }
        #region INTERNAL METHODS

        internal static PanelSurface Wrap(IPanelSurfaceEntity host)
        {
            // A null entity from the factory becomes null rather than an empty wrapper. Every By*
            // constructor can therefore return null.
            return host == null ? null : new PanelSurface(host);
        }

        internal static PanelSurface[] Wrap(IPanelSurfaceEntity[] hosts)
        {
            // A null array throws from Select, while null elements stay null. Length and order are
            // kept.
            return hosts.Select(Wrap).ToArray();
        }

        internal static PanelSurface[][] Wrap(IPanelSurfaceEntity[][] hosts)
        {
            // Each row is wrapped by the one-dimensional overload, so the jagged shape is kept.
            return hosts.Select(Wrap).ToArray();
        }

        internal static IPanelSurfaceEntity Unwrap(PanelSurface o)
        {
            // A null PanelSurface throws NullReferenceException here.
            return o.PanelSurfaceEntity;
        }

        internal static IPanelSurfaceEntity[] Unwrap(IEnumerable<PanelSurface> o)
        {
            // The sequence is enumerated once, and output order follows enumeration order.
            return o.Select(Unwrap).ToArray();
        }

        internal static IPanelSurfaceEntity[] Unwrap(PanelSurface[] o)
        {
            // Arrays bind here instead of the IEnumerable overload, with identical results.
            return o.Select(Unwrap).ToArray();
        }

        internal static IPanelSurfaceEntity[][] Unwrap(PanelSurface[][] o)
        {
            // Rows are unwrapped independently, so ragged inputs keep their row lengths.
            return o.Select(Unwrap).ToArray();
        }

        #endregion

        #region object private overrides

        /// <summary>
        /// Returns a string representation of this PanelSurface.
        /// </summary>
        /// <returns>Returns a string representation of this PanelSurface.</returns>
        public override string ToString()
        {
            StringBuilder builder = GetBuilder();
            AppendTo(builder);
            return builder.ToString();
        }

        internal override void AppendTo(StringBuilder builder)
        {
            // The output has the form "PanelSurface(NumVertices = n, NumPanels = m)". Each count
            // is read from the entity on every call.
            builder.Add("PanelSurface(" + nameof(NumVertices) + " = ", NumVertices)
                .Add(", " + nameof(NumPanels) + " = ", NumPanels).Append(")");
        }
        #endregion
    }
}
