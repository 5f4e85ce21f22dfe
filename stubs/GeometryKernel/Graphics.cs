// Stand-in for the host's drawing interfaces that geometry passes its tessellation through; nothing draws here.
namespace Autodesk.DesignScript.Interfaces
{
    /// <summary>Receives the triangles, lines and points of drawn geometry.</summary>
    public interface IRenderPackage
    {
    }

    /// <summary>A render package that draws one base shape at many placements.</summary>
    public interface IInstancingRenderPackage
    {
    }

    public class TessellationParameters
    {
        /// <summary>Document units per kernel unit, for the drawn coordinates.</summary>
        public double ScaleFactor { get; set; } = 1.0;
    }

    /// <summary>Something the host can draw.</summary>
    public interface IGraphicItem
    {
        void Tessellate(IRenderPackage package, TessellationParameters parameters);
    }

    /// <summary>Something the host can draw as placements of one shared base shape.</summary>
    public interface IInstanceableGraphicItem
    {
        Guid BaseTessellationGuid { get; }
        bool InstanceInfoAvailable { get; }
        void AddBaseTessellation(IInstancingRenderPackage package, TessellationParameters parameters);
        void AddInstance(IInstancingRenderPackage package, TessellationParameters parameters, string labelKey);
    }

    /// <summary>How panels that cross a surface's boundary are treated.</summary>
    public enum PanelSurfaceBoundaryCondition
    {
        Keep,
    }
}
