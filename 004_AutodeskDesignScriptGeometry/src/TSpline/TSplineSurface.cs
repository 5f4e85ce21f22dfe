using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using Autodesk.DesignScript.Geometry;
using Autodesk.DesignScript.Runtime;
using Autodesk.DesignScript.Interfaces;
using DynamoServices;
using ProtoGeometryGenerator;

namespace Autodesk.DesignScript.Geometry.TSpline
{
    [GenerateFromInterface(typeof(ITSplineSurfaceEntity), typeof(IGeometryFactory), new Type[] { })]
    public class TSplineSurface : TSplineTopology
    {
        /// <summary>
        /// Builds pipes along the selected curves.
        /// </summary>
        /// <param name="curves">Curves to build the pipes along</param>
        /// <param name="defaultRadius">The default pipe radius (used unless defined radii are provided)</param>
        /// <param name="snappingTolerance">Snapping tolerance to the supplied lines</param>
        /// <param name="segmentsCount">A list of the subdivision segments counts along each curve (a value 0 will insert a retopoable element); a null value will set all segment counts to 6.</param>
        /// <param name="autoHandleStart">Automatically handle the start of the pipe's cross profile rotation for a smooth bending profile.</param>
        /// <param name="autoHandleEnd">Automatically handle the end of the pipe's cross profile rotation for a smooth bending profile.</param>
        /// <param name="startRotations">The rotations (in degrees) of the pipe cross profiles start points</param>
        /// <param name="endRotations">The rotations (in degrees) of the pipe cross profiles end points</param>
        /// <param name="startRadii">The radii of the pipe cross profiles start points</param>
        /// <param name="endRadii">The radii of the pipe cross profiles end points</param>
        /// <param name="startPositions">The positions of the pipe cross profiles start points</param>
        /// <param name="endPositions">The positions of the pipe cross profiles end points</param>
        /// <param name="inSmoothMode">Should this be created in smooth mode?</param>
        /// <returns name="pipesSurface">Pipes surface</returns>
        [GenerateShadowing("BuildPipes", new Type[] { typeof(IEnumerable<Curve>), typeof(Double), typeof(Double), typeof(Int32[]), typeof(Boolean), typeof(Boolean), typeof(Double[]), typeof(Double[]), typeof(Double[]), typeof(Double[]), typeof(Double[]), typeof(Double[]), typeof(Boolean) })]
        public static TSplineSurface BuildPipes(IEnumerable<Curve> curves,
            [DefaultArgument("1.0")] Double defaultRadius,
            [DefaultArgument("0.001")] Double snappingTolerance,
            [DefaultArgument("null")] IEnumerable<Int32> segmentsCount,
            [DefaultArgument("true")] Boolean autoHandleStart,
            [DefaultArgument("true")] Boolean autoHandleEnd,
            [DefaultArgument("null")] IEnumerable<Double> startRotations,
            [DefaultArgument("null")] IEnumerable<Double> endRotations,
            [DefaultArgument("null")] IEnumerable<Double> startRadii,
            [DefaultArgument("null")] IEnumerable<Double> endRadii,
            [DefaultArgument("null")] IEnumerable<Double> startPositions,
            [DefaultArgument("null")] IEnumerable<Double> endPositions,
            [DefaultArgument("false")] Boolean inSmoothMode)
        {
            // Lengths arrive in the host's units and are divided by the scale factor to get the
            // units the geometry kernel works in. For example, with a scale factor of 10 a default
            // radius of 1.0 becomes 0.1. Unlike the other length methods in this class, nothing
            // here runs CheckArgsForAsmExtents first.
            defaultRadius /= (Double)DesignScriptEntity.scaleFactor;
            // The snapping tolerance is a length too, so it is scaled the same way. Leaving it
            // unscaled would make snapping looser or tighter than the user asked for whenever the
            // scale factor is not 1.
            snappingTolerance /= (Double)DesignScriptEntity.scaleFactor;

            // Each optional list is passed on as null when it is omitted, so the host applies its
            // own defaults; the segmentsCount doc gives 6 per curve. Only startRadii and endRadii
            // are scaled here. Rotations are in degrees and positions and segment counts are not
            // lengths, so they are passed through unchanged.
            return Wrap(HostFactory.Factory.
                                    TSplineSurfaceBuildPipes(Curve.Unwrap(curves), defaultRadius, snappingTolerance,
                                                             segmentsCount != null ? segmentsCount.ToArray<Int32>() : null,
                                                             autoHandleStart, autoHandleEnd,
                                                             startRotations != null ? startRotations.ToArray<Double>() : null,
                                                             endRotations != null ? endRotations.ToArray<Double>() : null,
                                                             startRadii != null ? startRadii.Select(x => x / (Double)DesignScriptEntity.scaleFactor).ToArray<Double>() : null,
                                                             endRadii != null ? endRadii.Select(x => x / (Double)DesignScriptEntity.scaleFactor).ToArray<Double>() : null,
                                                             startPositions != null ? startPositions.ToArray<Double>() : null,
                                                             endPositions != null ? endPositions.ToArray<Double>() : null,
                                                             inSmoothMode));
        }

        // Converts this surface to a mesh. The tolerance is a length in host units. minSegments is
        // passed through unscaled.
        public Mesh ToMesh(Int32 minSegments = 1, Double tolerance = 0.01)
        {
            // An informational message about mesh precision is logged on every call, before any
            // argument checking.
            DynamoServices.LogWarningMessageEvents.OnLogInfoMessage (Properties.Resources.MeshPrecisionInfo);
            // The extents check runs on the tolerance in host units, before it is divided.
            // Swapping this line with the next one would check the kernel-unit value instead.
            DesignScriptEntity.CheckArgsForAsmExtents(tolerance);
            // With a scale factor of 10 the default tolerance of 0.01 becomes 0.001 in kernel
            // units.
            tolerance /= (Double)DesignScriptEntity.scaleFactor;

            return Mesh.Wrap(this.TSplineSurfaceEntity.ToMesh(minSegments, tolerance));
        }


        /// <summary>
        /// Weld vertices.
        /// </summary>
        /// <param name="vertices">The vertices to weld.</param>
        /// <param name="newPosition">The new position for the vertices (if null then will find the best fit one; else the origin will be used)</param>
        /// <param name="keepSubdCreases">Keep subdivision surface creases.</param>
        /// <returns name="welded">Welded vertices</returns>
        public TSplineSurface WeldVertices(IEnumerable<TSplineVertex> vertices, [DefaultArgument("null")] Point newPosition, [DefaultArgument("false")] Boolean keepSubdCreases)
        {
            // A null newPosition is passed on as null rather than unwrapped, which lets the host
            // choose the position itself.
            return Wrap(this.TSplineSurfaceEntity.WeldVertices(TSplineVertex.Unwrap(vertices), newPosition != null ? Point.Unwrap(newPosition) : null, keepSubdCreases));
        }

        /// <summary>
        /// Bridge two groups of polygons, side by side or end to end.
        /// </summary>
        /// <param name="firstGroup">The first set of faces to bridge.</param>
        /// <param name="secondGroup">The second set of faces to bridge.</param>
        /// <param name="followCurves">Follow these curves. (One curve can be optionally specified for every spans count)</param>
        /// <param name="frameRotations">The rotations of the frames (in degrees) along the path of the bridge. (If one specified) This rotation will be applied to the first and last frames and distributed evenly in-between; (If more than one is specified) The rotations will be applied along the frames of the bridge as the counts of this list dictate and interpolated evenly along the bridge. This argument will be ignored if 'followCurves' were specified.</param>
        /// <param name="spansCounts">A list of span counts defining the vertical segments of individual bridges.</param>
        /// <param name="cleanBorderBridges">Bridge border edges on non-oriented faces to seal the geometry's topological invariant.</param>
        /// <param name="keepSubdCreases">Keep subdivision surface creases.</param>
        /// <param name="firstAlignVertices">Aligns the output topology closer to the first group of vertices defined.</param>
        /// <param name="secondAlignVertices">Aligns the output topology closer to the second group of vertices defined.</param>
        /// <param name="flipAlignmentFlags">Flip the interaction of the alignment (the original vertices will be allowed to push/pull)</param>
        /// <returns name="tSplineSurface">T-Spline surface</returns>
        [GenerateShadowing("BridgeFacesToFaces", new Type[] { typeof(IEnumerable<TSplineFace>), typeof(IEnumerable<TSplineFace>), typeof(IEnumerable<Curve>), typeof(Int32[]), typeof(Int32[]), typeof(Boolean), typeof(Boolean), typeof(IEnumerable<TSplineVertex>), typeof(IEnumerable<TSplineVertex>), typeof(Boolean[]) })]
        public TSplineSurface BridgeFacesToFaces(IEnumerable<TSplineFace> firstGroup, IEnumerable<TSplineFace> secondGroup,
            [DefaultArgument("null")] IEnumerable<Curve> followCurves,
            [DefaultArgument("null")] IEnumerable<Int32> frameRotations,
            [DefaultArgument("null")] IEnumerable<Int32> spansCounts,
            [DefaultArgument("false")] Boolean cleanBorderBridges,
            [DefaultArgument("false")] Boolean keepSubdCreases,
            [DefaultArgument("null")] IEnumerable<TSplineVertex> firstAlignVertices,
            [DefaultArgument("null")] IEnumerable<TSplineVertex> secondAlignVertices,
            [DefaultArgument("null")] IEnumerable<Boolean> flipAlignmentFlags)
        {
            // Optional inputs that are omitted reach the host as null rather than as empty arrays,
            // so the host can tell "not given" apart from "given but empty". frameRotations are
            // degrees and are not scaled.
            return Wrap(this.TSplineSurfaceEntity.
                    BridgeFacesToFaces(TSplineFace.Unwrap(firstGroup), TSplineFace.Unwrap(secondGroup), UnwrapEnumerable(followCurves, Curve.Unwrap),
                        frameRotations != null ? frameRotations.ToArray<Int32>() : null,
                        spansCounts != null ? spansCounts.ToArray<Int32>() : null,
                        cleanBorderBridges, keepSubdCreases,
                        UnwrapEnumerable(firstAlignVertices, TSplineVertex.Unwrap), UnwrapEnumerable(secondAlignVertices, TSplineVertex.Unwrap),
                        flipAlignmentFlags != null ? flipAlignmentFlags.ToArray<Boolean>() : null));
        }

        /// <summary>
        /// Bridge two groups of polygons, side by side or end to end.
        /// </summary>
        /// <param name="firstGroup">The first set of faces to bridge.</param>
        /// <param name="secondGroup">The second set of edges to bridge.</param>
        /// <param name="followCurves">Follow these curves. (One curve can be optionally specified for every spans count)</param>
        /// <param name="frameRotations">The rotations of the frames (in degrees) along the path of the bridge. (If one specified) This rotation will be applied to the first and last frames and distributed evenly in-between; (If more than one is specified) The rotations will be applied along the frames of the bridge as the counts of this list dictate and interpolated evenly along the bridge. This argument will be ignored if 'followCurves' were specified.</param>
        /// <param name="spansCounts">A list of span counts defining the vertical segments of individual bridges.</param>
        /// <param name="cleanBorderBridges">Bridge border edges on non-oriented faces to seal the geometry's topological invariant.</param>
        /// <param name="keepSubdCreases">Keep subdivision surface creases.</param>
        /// <param name="firstAlignVertices">Aligns the output topology closer to the first group of vertices defined.</param>
        /// <param name="secondAlignVertices">Aligns the output topology closer to the second group of vertices defined.</param>
        /// <param name="flipAlignmentFlags">Flip the interaction of the alignment (the original vertices will be allowed to push/pull)</param>
        /// <returns name="tSplineSurface">T-Spline surface</returns>
        [GenerateShadowing("BridgeFacesToEdges", new Type[] { typeof(IEnumerable<TSplineFace>), typeof(IEnumerable<TSplineEdge>), typeof(IEnumerable<Curve>), typeof(Int32[]), typeof(Int32[]), typeof(Boolean), typeof(Boolean), typeof(IEnumerable<TSplineVertex>), typeof(IEnumerable<TSplineVertex>), typeof(Boolean[]) })]
        public TSplineSurface BridgeFacesToEdges(IEnumerable<TSplineFace> firstGroup, IEnumerable<TSplineEdge> secondGroup,
            [DefaultArgument("null")] IEnumerable<Curve> followCurves,
            [DefaultArgument("null")] IEnumerable<Int32> frameRotations,
            [DefaultArgument("null")] IEnumerable<Int32> spansCounts,
            [DefaultArgument("false")] Boolean cleanBorderBridges,
            [DefaultArgument("false")] Boolean keepSubdCreases,
            [DefaultArgument("null")] IEnumerable<TSplineVertex> firstAlignVertices,
            [DefaultArgument("null")] IEnumerable<TSplineVertex> secondAlignVertices,
            [DefaultArgument("null")] IEnumerable<Boolean> flipAlignmentFlags)
        {
            // Same argument handling as BridgeFacesToFaces, except that the second group is
            // unwrapped as edges.
            return Wrap(this.TSplineSurfaceEntity.
                    BridgeFacesToEdges(TSplineFace.Unwrap(firstGroup), TSplineEdge.Unwrap(secondGroup), UnwrapEnumerable(followCurves, Curve.Unwrap),
                        frameRotations != null ? frameRotations.ToArray<Int32>() : null,
                        spansCounts != null ? spansCounts.ToArray<Int32>() : null,
                        cleanBorderBridges, keepSubdCreases,
                        UnwrapEnumerable(firstAlignVertices, TSplineVertex.Unwrap), UnwrapEnumerable(secondAlignVertices, TSplineVertex.Unwrap),
                        flipAlignmentFlags != null ? flipAlignmentFlags.ToArray<Boolean>() : null));
        }

        /// <summary>
        /// Bridge two groups of polygons, side by side or end to end.
        /// </summary>
        /// <param name="firstGroup">The first set of edges to bridge.</param>
        /// <param name="secondGroup">The second set of faces to bridge.</param>
        /// <param name="followCurves">Follow these curves. (One curve can be optionally specified for every spans count)</param>
        /// <param name="frameRotations">The rotations of the frames (in degrees) along the path of the bridge. (If one specified) This rotation will be applied to the first and last frames and distributed evenly in-between; (If more than one is specified) The rotations will be applied along the frames of the bridge as the counts of this list dictate and interpolated evenly along the bridge. This argument will be ignored if 'followCurves' were specified.</param>
        /// <param name="spansCounts">A list of span counts defining the vertical segments of individual bridges.</param>
        /// <param name="cleanBorderBridges">Bridge border edges on non-oriented faces to seal the geometry's topological invariant.</param>
        /// <param name="keepSubdCreases">Keep subdivision surface creases.</param>
        /// <param name="firstAlignVertices">Aligns the output topology closer to the first group of vertices defined.</param>
        /// <param name="secondAlignVertices">Aligns the output topology closer to the second group of vertices defined.</param>
        /// <param name="flipAlignmentFlags">Flip the interaction of the alignment (the original vertices will be allowed to push/pull)</param>
        /// <returns name="tSplineSurface">T-Spline surface</returns>
        [GenerateShadowing("BridgeEdgesToFaces", new Type[] { typeof(IEnumerable<TSplineEdge>), typeof(IEnumerable<TSplineFace>), typeof(IEnumerable<Curve>), typeof(Int32[]), typeof(Int32[]), typeof(Boolean), typeof(Boolean), typeof(IEnumerable<TSplineVertex>), typeof(IEnumerable<TSplineVertex>), typeof(Boolean[]) })]
        public TSplineSurface BridgeEdgesToFaces(IEnumerable<TSplineEdge> firstGroup, IEnumerable<TSplineFace> secondGroup,
            [DefaultArgument("null")] IEnumerable<Curve> followCurves,
            [DefaultArgument("null")] IEnumerable<Int32> frameRotations,
            [DefaultArgument("null")] IEnumerable<Int32> spansCounts,
            [DefaultArgument("false")] Boolean cleanBorderBridges,
            [DefaultArgument("false")] Boolean keepSubdCreases,
            [DefaultArgument("null")] IEnumerable<TSplineVertex> firstAlignVertices,
            [DefaultArgument("null")] IEnumerable<TSplineVertex> secondAlignVertices,
            [DefaultArgument("null")] IEnumerable<Boolean> flipAlignmentFlags)
        {
            // Same argument handling as BridgeFacesToFaces, except that the first group is
            // unwrapped as edges.
            return Wrap(this.TSplineSurfaceEntity.
                    BridgeEdgesToFaces(TSplineEdge.Unwrap(firstGroup), TSplineFace.Unwrap(secondGroup), UnwrapEnumerable(followCurves, Curve.Unwrap),
                        frameRotations != null ? frameRotations.ToArray<Int32>() : null,
                        spansCounts != null ? spansCounts.ToArray<Int32>() : null,
                        cleanBorderBridges, keepSubdCreases,
                        UnwrapEnumerable(firstAlignVertices, TSplineVertex.Unwrap), UnwrapEnumerable(secondAlignVertices, TSplineVertex.Unwrap),
                        flipAlignmentFlags != null ? flipAlignmentFlags.ToArray<Boolean>() : null));
        }

        /// <summary>
        /// Bridge two groups of polygons, side by side or end to end.
        /// </summary>
        /// <param name="firstGroup">The first set of edges to bridge.</param>
        /// <param name="secondGroup">The second set of edges to bridge.</param>
        /// <param name="followCurves">Follow these curves. (One curve can be optionally specified for every spans count)</param>
        /// <param name="frameRotations">The rotations of the frames (in degrees) along the path of the bridge. (If one specified) This rotation will be applied to the first and last frames and distributed evenly in-between; (If more than one is specified) The rotations will be applied along the frames of the bridge as the counts of this list dicrate and interpolated evenly along the bridge. This argument will be ignored if 'followCurves' were specified.</param>
        /// <param name="spansCounts">A list of span counts defining the vertical segments of individual bridges.</param>
        /// <param name="cleanBorderBridges">Bridge border edges on non-oriented faces to seal the geometry's topological invariant.</param>
        /// <param name="keepSubdCreases">Keep subdivision surface creases.</param>
        /// <param name="firstAlignVertices">Align the output topology closer to the first group of vertices defined.</param>
        /// <param name="secondAlignVertices">Align the output topology closer to the second group of vertices defined.</param>
        /// <param name="flipAlignmentFlags">Flip the interaction of the alignment (the original vertices will be allowed to push/pull)</param>
        /// <returns name="tSplineSurface">T-Spline surface</returns>
        [GenerateShadowing("BridgeEdgesToEdges", new Type[] { typeof(IEnumerable<TSplineEdge>), typeof(IEnumerable<TSplineEdge>), typeof(IEnumerable<Curve>), typeof(Int32[]), typeof(Int32[]), typeof(Boolean), typeof(Boolean), typeof(IEnumerable<TSplineVertex>), typeof(IEnumerable<TSplineVertex>), typeof(Boolean[]) })]
        public TSplineSurface BridgeEdgesToEdges(IEnumerable<TSplineEdge> firstGroup, IEnumerable<TSplineEdge> secondGroup,
            [DefaultArgument("null")] IEnumerable<Curve> followCurves,
            [DefaultArgument("null")] IEnumerable<Int32> frameRotations,
            [DefaultArgument("null")] IEnumerable<Int32> spansCounts,
            [DefaultArgument("false")] Boolean cleanBorderBridges,
            [DefaultArgument("false")] Boolean keepSubdCreases,
            [DefaultArgument("null")] IEnumerable<TSplineVertex> firstAlignVertices,
            [DefaultArgument("null")] IEnumerable<TSplineVertex> secondAlignVertices,
            [DefaultArgument("null")] IEnumerable<Boolean> flipAlignmentFlags)
        {
            // Same argument handling as BridgeFacesToFaces, except that both groups are unwrapped
            // as edges.
            return Wrap(this.TSplineSurfaceEntity.
                    BridgeEdgesToEdges(TSplineEdge.Unwrap(firstGroup), TSplineEdge.Unwrap(secondGroup), UnwrapEnumerable(followCurves, Curve.Unwrap),
                        frameRotations != null ? frameRotations.ToArray<Int32>() : null,
                        spansCounts != null ? spansCounts.ToArray<Int32>() : null,
                        cleanBorderBridges, keepSubdCreases,
                        UnwrapEnumerable(firstAlignVertices, TSplineVertex.Unwrap), UnwrapEnumerable(secondAlignVertices, TSplineVertex.Unwrap),
                        flipAlignmentFlags != null ? flipAlignmentFlags.ToArray<Boolean>() : null));
        }

        // Unwraps an optional collection. It returns null for null input and never returns an
        // empty array in place of null, so the host still sees the argument as not given.
        private static U[] UnwrapEnumerable<T, U>(IEnumerable<T> items, Func<T, U> unwrap)
        {
            // ToArray forces the lazy Select, so every element is unwrapped now, while the
            // wrappers are still alive, rather than later inside the host call.
            return items == null ? null : items.Select(unwrap).ToArray();
        }

        // Resolves a relative file path against the folder of the root module; a rooted path is
        // returned unchanged.
        private static String GetAbsolutePath(String filePath)
        {
            if (!System.IO.Path.IsPathRooted(filePath))
            {
                // If the root module path is not set, the application's base directory is used
                // instead.
                String rootModulePath = GeometrySettings.RootModulePath;

                if (String.IsNullOrEmpty(rootModulePath))
                {
                    // BaseDirectory ends with a directory separator. Because of that,
                    // GetDirectoryName below returns that directory itself and not its parent:
                    // "app/bin/" gives "app/bin".
                    rootModulePath = AppDomain.CurrentDomain.BaseDirectory;
                }

                // Relative paths are resolved against the folder of the root module.
                String binFolder = System.IO.Path.GetDirectoryName(rootModulePath);

                // Combine is only reached for non-rooted paths, so filePath here can never replace
                // binFolder.
                return System.IO.Path.Combine(binFolder, filePath);
            }

            return filePath;
        }

        /// <summary>
        /// Exports T-Spline surfaces to a file.
        /// </summary>
        /// <param name="tSplineSurfaces">The T-Spline surfaces to export.</param>
        /// <param name="filePath">The the output file path.</param>
        /// <returns>The final filename written.</returns>
        public static String ExportToTSS(IEnumerable<TSplineSurface> tSplineSurfaces, String filePath)
        {
            // Hosts are collected first so that surfaces without a host are dropped. Only the
            // remaining hosts are written.
            var tSplineHosts = new List<ITSplineSurfaceEntity>();
            // A null tSplineSurfaces throws here, and so does a null element, because
            // x.TSplineSurfaceEntity is read without a null check.
            foreach (var x in tSplineSurfaces)
            {
                var host = x.TSplineSurfaceEntity;
                if (host != null)
                    tSplineHosts.Add(host);
            }
            // An empty input, or one where every surface lacks a host, throws here rather than
            // writing an empty file.
            if (tSplineHosts.Count == 0)
            {
                throw new Exception(Properties.Resources.ConversionException);
            }

            // The extension match is case-sensitive, so "model.TSS" becomes "model.TSS.tss".
            if (!filePath.EndsWith(".tss"))
            {
                filePath += ".tss";
            }

            // The extension is appended before the path is resolved, so the returned name is the
            // full resolved path including ".tss".
            filePath = TSplineSurface.GetAbsolutePath(filePath);
            // The scale factor is handed to the writer, so the file is written in the host's
            // units.
            return HostFactory.Factory.SaveTSS(tSplineHosts.ToArray(), filePath, DesignScriptEntity.scaleFactor);
        }

        /// <summary>
        /// Exports a T-Spline surface to a .tsm file.
        /// </summary>
        /// <param name="tSplineSurface">The T-Spline surface to export.</param>
        /// <param name="filePath">The the output file path.</param>
        /// <returns>The final filename written.</returns>
        public static String ExportToTSM(TSplineSurface tSplineSurface, String filePath)
        {
            // The same extension rule as ExportToTSS, but for ".tsm" files. There is no null
            // check: a null surface throws when its entity is read below.
            if (!filePath.EndsWith(".tsm"))
            {
                filePath += ".tsm";
            }

            filePath = TSplineSurface.GetAbsolutePath(filePath);
            // The return value is whatever the host reports as the written file name.
            return HostFactory.Factory.SaveTSM(tSplineSurface.TSplineSurfaceEntity, filePath, DesignScriptEntity.scaleFactor);
        }

        /// <summary>
        /// Serialize a T-Spline surface to a string buffer in .tsm format.
        /// </summary>
        /// <param name="tSplineSurface">The T-Spline surface to serialize.</param>
        /// <returns>A string buffer containing the serialized T-Spline using the .tsm format specification.</returns>
        public static String SerializeAsTSM(TSplineSurface tSplineSurface)
        {
            // The scale factor is passed so the text is written in the host's units, matching
            // SaveTSM.
            return HostFactory.Factory.SerializeAsTSM(tSplineSurface.TSplineSurfaceEntity, DesignScriptEntity.scaleFactor);
        }

        /// <summary>
        /// Constructs a T-Spline surface from .tsm format buffer
        /// </summary>
        /// <param name="content">The .tsm format's buffer to use for deserialization</param>
        /// <param name="inSmoothMode">Should this be created in smooth mode?</param>
        /// <returns>A T-Spline surface</returns>
        [AllowRankReduction]
        public static TSplineSurface[] DeserializeFromTSM(String content, Boolean inSmoothMode = false)
        {
            // Always returns a one-element array. A null host wraps to null, so that single
            // element can be null.
            ITSplineSurfaceEntity tSplineHost = HostFactory.Factory.DeserializeFromTSM(content, DesignScriptEntity.scaleFactor, inSmoothMode);
            return new[] { Wrap(tSplineHost) };
        }

        // Validates and locates a .tsm file, then loads it. filePath is passed by ref so that the
        // caller gets back the path LocateFile actually resolved.
        private static ITSplineSurfaceEntity[] ImportFromTSM(ref String filePath, Boolean inSmoothMode)
        {
            // Null, empty and whitespace-only paths are all rejected with the same exception type.
            if (String.IsNullOrWhiteSpace(filePath))
                throw new ArgumentNullException("filePath");

            // The existence check below runs on the located path, not on the path that was given.
            filePath = filePath.LocateFile();
            if (!System.IO.File.Exists(filePath))
                throw new ArgumentException(String.Format(Properties.Resources.FileNotFound, filePath), "filePath");

            // One .tsm file holds one surface, so the result is a single-element array.
            ITSplineSurfaceEntity tSplineHost = HostFactory.Factory.LoadTSM(filePath, DesignScriptEntity.scaleFactor, inSmoothMode);
            return new[] { tSplineHost };
        }

        [AllowRankReduction]
        public static TSplineSurface[] ImportFromTSM(String filePath, Boolean inSmoothMode = false)
        {
            // The resolved path written back through ref is not used by this overload.
            var tSplineHosts = ImportFromTSM(ref filePath, inSmoothMode);
            return Wrap(tSplineHosts);
        }

        [AllowRankReduction]
        public static TSplineSurface[] ImportFromTSM(System.IO.FileInfo file, Boolean inSmoothMode = false)
        {
            // A null file throws here before any validation runs.
            String filePath = file.FullName;
            var tSplineHosts = ImportFromTSM(ref filePath, inSmoothMode);
            return Wrap(tSplineHosts);
        }

        // Validates and locates a .tss file, then loads it. Unlike ImportFromTSM, this returns
        // however many hosts the file contains.
        private static ITSplineSurfaceEntity[] ImportFromTSS(ref String fileName, Boolean inSmoothMode)
        {
            // The same validation order as ImportFromTSM: first reject a blank name, then locate
            // the file, then check that it exists.
            if (String.IsNullOrWhiteSpace(fileName))
                throw new ArgumentNullException("fileName");

            fileName = fileName.LocateFile();
            if (!System.IO.File.Exists(fileName))
                throw new ArgumentException(String.Format(Properties.Resources.FileNotFound, fileName), "fileName");

            // Loads using the current scale factor, so the imported lengths come back in the
            // host's units.
            var tSplineHosts = HostFactory.Factory.LoadTSS(fileName, DesignScriptEntity.scaleFactor, inSmoothMode);
            return tSplineHosts;
        }

        [AllowRankReduction]
        public static TSplineSurface[] ImportFromTSS(String filePath, Boolean inSmoothMode = false)
        {
            var tSplineHosts = ImportFromTSS(ref filePath, inSmoothMode);
            // Converts the host array into wrapper objects.
            return tSplineHosts.ToArray<TSplineSurface, ITSplineSurfaceEntity>();
        }

        [AllowRankReduction]
        public static TSplineSurface[] ImportFromTSS(System.IO.FileInfo file, Boolean inSmoothMode = false)
        {
            String filePath = file.FullName;
            var tSplineHosts = ImportFromTSS(ref filePath, inSmoothMode);
            return tSplineHosts.ToArray<TSplineSurface, ITSplineSurfaceEntity>();
        }

        // Only InitType and Wrap call this constructor. Wrap never passes a null host.
        internal TSplineSurface(ITSplineSurfaceEntity host)
            : base(host)
        {
        }

        /// <summary>
        /// T-Spline surface's Host instance
        /// </summary>
        internal ITSplineSurfaceEntity TSplineSurfaceEntity
        {
            // The as-cast yields null when the stored host is not an ITSplineSurfaceEntity. Every
            // member below that reads this property then throws a NullReferenceException.
            get { return this.HostImpl as ITSplineSurfaceEntity; }
        }

        /// <summary>
        /// Gets the linearity reflections of this T-Spline surface (client facing).
        /// </summary>
        public TSplineReflection[] Reflections
        {
            // Each read builds new wrapper objects around the host's current reflections.
            get { return TSplineReflection.Wrap(TSplineSurfaceEntity.Reflections); }
        }

        /// <summary>
        /// Is this T-Spline surface in box mode or not (smooth mode, NURBS)
        /// </summary>
        public Boolean IsInBoxMode
        {
            // Read live from the host on every access, not cached.
            get { return TSplineSurfaceEntity.IsInBoxMode; }
        }

        /// <summary>
        /// Is this T-Spline surface still extractable or not (you cannot extract a NURBS surface, only smooth mode can)
        /// </summary>
        public Boolean IsExtractable
        {
            get { return TSplineSurfaceEntity.IsExtractable; }
        }

        /// <summary>
        /// Is this T-Spline surface closed or not?
        /// </summary>
        public Boolean IsClosed
        {
            get { return TSplineSurfaceEntity.IsClosed; }
        }

        /// <summary>
        /// Is this T-Spline surface water-tight or not?
        /// </summary>
        public Boolean IsWaterTight
        {
            get { return TSplineSurfaceEntity.IsWaterTight; }
        }

        /// <summary>
        /// Is this T-Spline surface standard (and therefore can flow boundaries) or not?
        /// </summary>
        public Boolean IsStandard
        {
            get { return TSplineSurfaceEntity.IsStandard; }
        }

        // Registers a factory with Geometry so that hosts of this interface type are wrapped as
        // TSplineSurface. It must run before such hosts are wrapped generically.
        internal static void InitType()
        {
            Geometry.RegisterHostType(typeof(ITSplineSurfaceEntity), host => new TSplineSurface(host as ITSplineSurfaceEntity));
        }

        /// <summary>
        /// Get back a topology-level representation of this T-Spline. Please note that T-Spline ngons (N-sided faces)
        /// will not be support by Dynamo's topology engine - therefore this will construct an internal brep (planar faces),
        /// but it is strongly recommended that you do not use this and instead export to/from mesh and pass that in as it
        /// will perform better.
        /// 
        /// </summary>
        /// <param name="matchTopology">Matching the topology attempts to match the harder-to-construct topology structure by performing a slow operation.</param>
        /// <returns>a brep</returns>
        [AllowRankReduction]
        public Topology[] ToBRep(Boolean matchTopology = true)
        {
            // Returns one or more topologies, so it is marked for rank reduction.
            return Topology.Wrap(TSplineSurfaceEntity.ToBRep(matchTopology));
        }

        /// <summary>
        /// Returns the T-Spline surface as a solid by moving each of its faces
        /// along the surface normal by the specified distance.
        /// Typically this operation will seal the given surface's open borders.
        /// </summary>
        /// <param name="distance">The distance to move each face.</param>
        /// <param name="softEdges">Indicates whether to blend tangentially neighboring faces of the given surface.</param>
        /// <returns></returns>
        public TSplineSurface Thicken([Scaling(Scaling.ScalingDimensionEnum.Linear)] Double distance, Boolean softEdges = true)
        {
            // Checked in host units and then scaled. The Vector overload below does neither.
            DesignScriptEntity.CheckArgsForAsmExtents(distance);
            // With a scale factor of 10, a distance of 2 becomes 0.2.
            distance /= (Double)DesignScriptEntity.scaleFactor;
            return Wrap(this.TSplineSurfaceEntity.Thicken(distance, softEdges));
        }

        /// <summary>
        /// Returns the T-Spline surface as a solid by moving each of its faces
        /// along the surface normal by the specified distance.
        /// Typically this operation will seal the given surface's open borders.
        /// </summary>
        /// <param name="vector">The movement direction and distance.</param>
        /// <param name="softEdges">Indicates whether to blend tangentially neighboring faces of the given surface.</param>
        /// <returns></returns>
        public TSplineSurface Thicken(Vector vector, Boolean softEdges = true)
        {
            // The vector is unwrapped as it is, with no extents check and no division by the scale
            // factor.
            return Wrap(this.TSplineSurfaceEntity.Thicken(Vector.Unwrap(vector), softEdges));
        }

        /// <summary>
        /// Apply a sharpened vertex crease to the provided shared edges.
        /// </summary>
        /// <param name="edges">The edges to crease between.</param>
        /// <search>CreaseEdges,Crease Vertices,Crease</search>
        public TSplineSurface CreaseEdges(IEnumerable<TSplineEdge> edges)
        {
            // Like every edit in this class, this returns a new wrapper around the host's result.
            return Wrap(this.TSplineSurfaceEntity.CreaseEdges(TSplineEdge.Unwrap(edges)));
        }

        /// <summary>
        /// Reset a vertex crease - causing the surface to flow smoothly between the provided shared edges.
        /// </summary>
        /// <param name="edges">The edges to smoothly flow over.</param>
        /// <search>UncreaseEdges,Crease Vertices,Crease,Uncrease</search>
        public TSplineSurface UncreaseEdges(IEnumerable<TSplineEdge> edges)
        {
            return Wrap(this.TSplineSurfaceEntity.UncreaseEdges(TSplineEdge.Unwrap(edges)));
        }

        /// <summary>
        /// Apply a sharpened vertex crease to the provided vertices.
        /// </summary>
        /// <param name="vertices">The vertices to crease.</param>
        /// <search>CreaseVertices,Crease Edges,Crease</search>
        public TSplineSurface CreaseVertices(IEnumerable<TSplineVertex> vertices)
        {
            return Wrap(this.TSplineSurfaceEntity.CreaseVertices(TSplineVertex.Unwrap(vertices)));
        }

        /// <summary>
        /// Reset a vertex crease - causing the surface to flow smoothly between the vertices.
        /// </summary>
        /// <param name="vertices">Teh vertices to modify.</param>
        /// <search>UncreaseEdges,Crease Vertices,Crease,Uncrease</search>
        public TSplineSurface UncreaseVertices(IEnumerable<TSplineVertex> vertices)
        {
            return Wrap(this.TSplineSurfaceEntity.UncreaseVertices(TSplineVertex.Unwrap(vertices)));
        }

        /// <summary>
        /// Weld vertices.
        /// </summary>
        /// <param name="firstGroup">The first group of welded vertices.</param>
        /// <param name="secondGroup">The second group of welded vertices.</param>
        /// <param name="keepSubdCreases">Keep subdivision surface creases.</param>
        /// <search>WeldVertices,Weld,Weld Vertices</search>
        public TSplineSurface WeldVertices(IEnumerable<TSplineVertex> firstGroup, IEnumerable<TSplineVertex> secondGroup, Boolean keepSubdCreases = false)
        {
            // Both groups are unwrapped and passed in the order given. The host pairs them up.
            return Wrap(this.TSplineSurfaceEntity.WeldVertices(TSplineVertex.Unwrap(firstGroup), TSplineVertex.Unwrap(secondGroup), keepSubdCreases));
        }

        /// <summary>
        /// Weld coincident vertices.
        /// </summary>
        /// <param name="tolerance">The world space tolerance for determining coincident.</param>
        /// <search>WeldCoincidentVertices,Weld,WeldCoincident,Vertices</search>
        public TSplineSurface WeldCoincidentVertices([Scaling(Scaling.ScalingDimensionEnum.Linear)] Double tolerance = 0.00001)
        {
            // The check runs on the host-unit value. Scaling happens inline in the next line.
            DesignScriptEntity.CheckArgsForAsmExtents(tolerance);
            // The default 0.00001 is in host units. With a scale factor of 10 it reaches the host
            // as 0.000001.
            return Wrap(this.TSplineSurfaceEntity.WeldCoincidentVertices(tolerance / (Double)DesignScriptEntity.scaleFactor));
        }

        /// <summary>
        /// Unweld edges.
        /// </summary>
        /// <param name="edges">The edges to unweld.</param>
        /// <search>UnweldEdges,Unweld,Weld Vertices</search>
        public TSplineSurface UnweldEdges(IEnumerable<TSplineEdge> edges)
        {
            return Wrap(this.TSplineSurfaceEntity.UnweldEdges(TSplineEdge.Unwrap(edges)));
        }

        /// <summary>
        /// Unweld vertices.
        /// </summary>
        /// <param name="vertices">The vertices to unweld.</param>
        /// <search>UnweldVertices,Unweld,Weld Vertices</search>
        public TSplineSurface UnweldVertices(IEnumerable<TSplineVertex> vertices)
        {
            return Wrap(this.TSplineSurfaceEntity.UnweldVertices(TSplineVertex.Unwrap(vertices)));
        }

        /// <summary>
        /// Create match matches the provided T-Spline surface edges to that of Dynamo (design script) curves.
        /// </summary>
        /// <param name="tsEdges">The T-Spline edges to align to the curves.</param>
        /// <param name="curves">The Dynamo curves to align the T-Spline edges to.</param>
        /// <param name="continuity">The type of continuity to apply to the T-Spline (0 = C0, 1 = C1, and 2 = C2).</param>
        /// <param name="useArclength">Sample T-spline from arclength or knotvector</param>
        /// <param name="useRefinement">bool indicating whether the tspline should be refined</param>
        /// <param name="numRefinementSteps">int indicating number of times to refine during refinement</param>
        /// <param name="refinementTolerance">double indicating refinement tolerance</param>
        /// <param name="usePropagation">Should stringing along the curves be used to propagate the operation across neighboring vertices?</param>
        /// <param name="widthOfPropagation">Stringing along the curves. 0 = no stringing; An amount above zero will search for topological neighbors (within 100%) to push/pull along the tangent (frame of reference).</param>
        /// <param name="scale">Specifies the degree to which to scale the curves up (>1) or down (<1) before applying the curvature.</param>
        /// <param name="flipSourceTargetAlignment">Specifies whether to switch the 'authoring' T-Spline edges to the 'target' Dynamo curves and vice versa.</param>
        /// <returns name="tSplineSurface">T-Spline surface</returns>
        public TSplineSurface CreateMatch(IEnumerable<TSplineEdge> tsEdges, IEnumerable<Curve> curves,
            [DefaultArgument("0")] Int32 continuity,
            [DefaultArgument("true")] Boolean useArclength,
            [DefaultArgument("true")] Boolean useRefinement,
            [DefaultArgument("20")] Int32 numRefinementSteps,
            [DefaultArgument("1.0e-3")][Scaling(Scaling.ScalingDimensionEnum.Linear)] Double refinementTolerance,
            [DefaultArgument("false")] Boolean usePropagation,
            [DefaultArgument("0.0")][Scaling(Scaling.ScalingDimensionEnum.Linear)] Double widthOfPropagation,
            [DefaultArgument("1.0")] Double scale,
            [DefaultArgument("false")] Boolean flipSourceTargetAlignment)
        {
            // Both length arguments are checked together, before either of them is scaled.
            DesignScriptEntity.CheckArgsForAsmExtents(refinementTolerance, widthOfPropagation);
            // Only refinementTolerance and widthOfPropagation are lengths. scale is a ratio and
            // continuity is an enum-like 0, 1 or 2, so neither of them is divided.
            refinementTolerance /= (Double)DesignScriptEntity.scaleFactor;
            widthOfPropagation /= (Double)DesignScriptEntity.scaleFactor;
            return Wrap(this.TSplineSurfaceEntity.CreateMatch(TSplineEdge.Unwrap(tsEdges), Curve.Unwrap(curves),
                                                              continuity, useArclength, useRefinement, numRefinementSteps,
                                                              refinementTolerance,
                                                              usePropagation,
                                                              widthOfPropagation, scale, flipSourceTargetAlignment));
        }

        /// <summary>
        /// Create match matches the provided T-Spline surface edges to that of Dynamo (design script) curves.
        /// </summary>
        /// <param name="tsEdges">The T-Spline edges to align to the curves.</param>
        /// <param name="brepEdges">The Brep (Boundary Representation) edges to align the T-Spline edges to.</param>
        /// <param name="continuity">The type of continuity to apply to the T-Spline (0 = C0, 1 = C1, and 2 = C2).</param>
        /// <param name="useArclength">Sample T-spline from arclength or knotvector</param>
        /// <param name="useRefinement">bool indicating whether the tspline should be refined</param>
        /// <param name="numRefinementSteps">int indicating number of times to refine during refinement</param>
        /// <param name="refinementTolerance">double indicating refinement tolerance</param>
        /// <param name="usePropagation">Should stringing along the curves be used to propagate the operation across neighboring vertices?</param>
        /// <param name="widthOfPropagation">Stringing along the curves. 0 = no stringing; An amount above zero will search for topological neighbors (within 100%) to push/pull along the tangent (frame of reference).</param>
        /// <param name="scale">Specifies the degree to which to scale the curves up (>1) or down (<1) before applying the curvature.</param>
        /// <param name="flipSourceTargetAlignment">Specifies whether to switch the 'authoring' T-Spline edges to the 'target' Dynamo curves and vice versa.</param>
        /// <returns name="tSplineSurface">T-Spline surface</returns>
        public TSplineSurface CreateMatch(IEnumerable<TSplineEdge> tsEdges, IEnumerable<Edge> brepEdges,
            [DefaultArgument("0")] Int32 continuity,
            [DefaultArgument("true")] Boolean useArclength,
            [DefaultArgument("true")] Boolean useRefinement,
            [DefaultArgument("20")] Int32 numRefinementSteps,
            [DefaultArgument("1.0e-3")][Scaling(Scaling.ScalingDimensionEnum.Linear)] Double refinementTolerance,
            [DefaultArgument("false")] Boolean usePropagation,
            [DefaultArgument("0.0")][Scaling(Scaling.ScalingDimensionEnum.Linear)] Double widthOfPropagation,
            [DefaultArgument("1.0")] Double scale,
            [DefaultArgument("false")] Boolean flipSourceTargetAlignment)
        {
            // Same scaling rules as the Curve overload. Only the target type differs.
            DesignScriptEntity.CheckArgsForAsmExtents(refinementTolerance, widthOfPropagation);
            refinementTolerance /= (Double)DesignScriptEntity.scaleFactor;
            widthOfPropagation /= (Double)DesignScriptEntity.scaleFactor;
            return Wrap(this.TSplineSurfaceEntity.CreateMatch(TSplineEdge.Unwrap(tsEdges), Edge.Unwrap(brepEdges),
                                                              continuity, useArclength, useRefinement, numRefinementSteps,
                                                              refinementTolerance,
                                                              usePropagation,
                                                              widthOfPropagation, scale, flipSourceTargetAlignment));
        }

        /// <summary>
        /// Delete vertices and its associated topology from the control cage.
        /// </summary>
        /// <param name="vertices">The vertices to delete.</param>
        /// <search>DeleteVertices,Delete,Vertices</search>
        public TSplineSurface DeleteVertices(IEnumerable<TSplineVertex> vertices)
        {
            return Wrap(this.TSplineSurfaceEntity.DeleteVertices(TSplineVertex.Unwrap(vertices)));
        }

        /// <summary>
        /// Delete edges and its associated topology from the control cage.
        /// </summary>
        /// <param name="edges">The edges to delete.</param>
        /// <search>DeleteEdges,Delete,Edges</search>
        public TSplineSurface DeleteEdges(IEnumerable<TSplineEdge> edges)
        {
            return Wrap(this.TSplineSurfaceEntity.DeleteEdges(TSplineEdge.Unwrap(edges)));
        }

        /// <summary>
        /// Delete faces and its associated topology from the control cage.
        /// </summary>
        /// <param name="faces">The faces to delete.</param>
        /// <search>DeleteFaces,Delete,Faces</search>
        public TSplineSurface DeleteFaces(IEnumerable<TSplineFace> faces)
        {
            return Wrap(this.TSplineSurfaceEntity.DeleteFaces(TSplineFace.Unwrap(faces)));
        }

        /// <summary>
        /// Enables or disables smooth mode. When not in smooth mode, the T-Spline surface will
        /// display its control cage.
        /// </summary>
        /// <param name="enable">Wheter to enable or disable smooth mode.</param>
        /// <returns></returns>
        public TSplineSurface EnableSmoothMode(Boolean enable = true)
        {
            // Passing false turns smooth mode off rather than being ignored.
            return Wrap(this.TSplineSurfaceEntity.EnableSmoothMode(enable));
        }

        /// <summary>
        /// Extrudes the provided T-Spline edges along the specified axis-aligned direction each 'num-spans' times.
        /// </summary>
        /// <param name="edges">The T-Spline edges to extrude.</param>
        /// <param name="direction">The axis-align direction: which is defined by the largest absolute dimension - where the sign is ignored
        /// (heuristically inferred as global x, y, z or in the inverse).</param>
        /// <param name="spans">Span the given 'direction' a number of times: a list with spans defined per side of the extrusion.</param>
        /// <returns name="extrudedSurface">a T-Spline surface</returns>
        public TSplineSurface ExtrudeEdges(IEnumerable<TSplineEdge> edges,
            [DefaultArgument("Autodesk.DesignScript.Geometry.Vector.ByCoordinates(0, 0, 0)")] Vector direction, Int32 spans = 1)
        {
            // The default direction is the zero vector, which is passed through as it is. How it
            // is resolved is up to the host.
            return Wrap(this.TSplineSurfaceEntity.ExtrudeEdges(TSplineEdge.Unwrap(edges), Vector.Unwrap(direction), spans));
        }

        /// <summary>
        /// Extrudes the provided T-Spline faces along the specified axis-aligned direction each 'num-spans' times.
        /// </summary>
        /// <param name="faces">The T-Spline faces to extrude.</param>
        /// <param name="direction">The axis-align direction: which is defined by the largest absolute dimension - where the sign is ignored
        /// (heuristically inferred as global x, y, z or in the inverse).</param>
        /// <param name="spans">Span the given 'direction' a number of times: a list with spans defined per side of the extrusion.</param>
        /// <returns name="extrudedSurface">a T-Spline surface</returns>
        public TSplineSurface ExtrudeFaces(IEnumerable<TSplineFace> faces,
            [DefaultArgument("Autodesk.DesignScript.Geometry.Vector.ByCoordinates(0, 0, 0)")] Vector direction, Int32 spans = 1)
        {
            return Wrap(this.TSplineSurfaceEntity.ExtrudeFaces(TSplineFace.Unwrap(faces), Vector.Unwrap(direction), spans));
        }

        /// <summary>
        /// Extrudes the provided T-Spline edges along the specified axis-aligned direction each 'num-spans' times.
        /// </summary>
        /// <param name="edges">The T-Spline edges to extrude.</param>
        /// <param name="curve">The curve to extrude along.</param>
        /// <param name="spans">Span the given 'curve' a number of times.</param>
        /// <returns name="extrudedSurface">a T-Spline surface</returns>
        public TSplineSurface ExtrudeEdgesAlongCurve(IEnumerable<TSplineEdge> edges, Curve curve, Int32 spans = 1)
        {
            return Wrap(this.TSplineSurfaceEntity.ExtrudeEdgesAlongCurve(TSplineEdge.Unwrap(edges), Curve.Unwrap(curve), spans));
        }

        /// <summary>
        /// Extrudes the provided T-Spline faces along the specified axis-aligned direction each 'num-spans' times.
        /// </summary>
        /// <param name="faces">The T-Spline faces to extrude.</param>
        /// <param name="curve">The curve to extrude along.</param>
        /// <param name="spans">Span the given 'curve' a number of times.</param>
        /// <returns name="extrudedSurface">a T-Spline surface</returns>
        public TSplineSurface ExtrudeFacesAlongCurve(IEnumerable<TSplineFace> faces, Curve curve, Int32 spans = 1)
        {
            return Wrap(this.TSplineSurfaceEntity.ExtrudeFacesAlongCurve(TSplineFace.Unwrap(faces), Curve.Unwrap(curve), spans));
        }

        /// <summary>
        /// Bevels the T-Spline edges, effectively chamfering along the two shared face edges.
        /// </summary>
        /// <param name="edges">The T-Spline edges to bevel.</param>
        /// <param name="percentage">How far to bevel along the planes defined by the selected topology - between 0.0 to 1.0</param>
        /// <param name="segments">How many segments to insert (must be two minimum), creating a faceted bevel when defined greater than two</param>
        /// <param name="keepOnFace">Keep the bevel flat 90 degrees to the face selected (do not angle)</param>
        /// <param name="roundness">How rounded should the group of segments become - between 0.0 to 1.0</param>
        /// <search>BevelEdges,Bevel Edges,Bevel</search>
        /// <returns name="tSplineSurface">a T-Spline surface</returns>
        public TSplineSurface BevelEdges(IEnumerable<TSplineEdge> edges, Double percentage = 0.5, Int32 segments = 3, Boolean keepOnFace = false, Double roundness = 0.0)
        {
            return Wrap(this.TSplineSurfaceEntity.BevelEdges(TSplineEdge.Unwrap(edges), percentage, segments, keepOnFace, roundness));
        }

        /// <summary>
        /// Slide the T-Spline edges, creating a diagonal edge flow that is comparable to a phenomenon on its left and right.
        /// </summary>
        /// <param name="edges">The T-Spline edges to slide.</param>
        /// <param name="amount">How much to slide the edge(s) between 0.0 to 1.0</param>
        /// <param name="roundness">How rounded should the group of segments become - between 0.0 to 1.0</param>
        /// <search>SlideEdges,Slide Edges,Slide</search>
        /// <returns name="tSplineSurface">a T-Spline surface</returns>
        public TSplineSurface SlideEdges(IEnumerable<TSplineEdge> edges, Double amount = 0.5, Double roundness = 0.0)
        {
            return Wrap(this.TSplineSurfaceEntity.SlideEdges(TSplineEdge.Unwrap(edges), amount, roundness));
        }

        /// <summary>
        /// Merge the T-Spline edges, extending the given first group of edges to the second group - and optionally insert corner creases.
        /// </summary>
        /// <param name="firstGroup">The first group of edges to merge.</param>
        /// <param name="secondGroup">The second group of edges to merge.</param>
        /// <param name="insertCreases">insert sharpened corner creases during the non-uniform extrusion along composite path process (after Merge).</param>
        /// <search>MergeEdges,Merge Edges,Merge</search>
        /// <returns name="tSplineSurface">a T-Spline surface</returns>
        public TSplineSurface MergeEdges(IEnumerable<TSplineEdge> firstGroup, IEnumerable<TSplineEdge> secondGroup, Boolean insertCreases = false)
        {
            return Wrap(this.TSplineSurfaceEntity.MergeEdges(TSplineEdge.Unwrap(firstGroup), TSplineEdge.Unwrap(secondGroup), insertCreases));
        }

        /// <summary>
        /// Insert new patches along the given boundary of the owning T-Spline surface.
        /// </summary>
        /// <param name="edges">The T-Spline edges to specify a boundary, in which to insert new patches along the given surface border.</param>
        /// <param name="fillMethod">4 different methods of insertion are listed within the API documentation - simple, ngon, ngon +front, and ngon +smart.</param>
        /// <param name="keepSubdCreases">Whether or not to keep creases from the subdivision that an adjacent surface may have.</param>
        /// <search>FillHole,Fill Hole</search>
        /// <returns name="tSplineSurface">a T-Spline surface</returns>
        public TSplineSurface FillHole(IEnumerable<TSplineEdge> edges, Int32 fillMethod = 0, Boolean keepSubdCreases = false)
        {
            return Wrap(this.TSplineSurfaceEntity.FillHole(TSplineEdge.Unwrap(edges), fillMethod, keepSubdCreases));
        }

        /// <summary>
        /// Adds a new linearity reflection: defined by a plane (allowed to extend to infinity) to this
        /// T-Spline surface - to allow this surface to contribute to a mirror operation.
        /// </summary>
        /// <param name="reflections">The reflections to add to the T-Spline surface.</param>
        /// <param name="weldSymmetricPortions"></param>
        /// <param name="weldTolerance"></param>
        /// <search>AddReflections,Add,Reflections</search>
        public TSplineSurface AddReflections(IEnumerable<TSplineReflection> reflections, Boolean weldSymmetricPortions = false, [Scaling(Scaling.ScalingDimensionEnum.Linear)] Double weldTolerance = 0.00001)
        {
            DesignScriptEntity.CheckArgsForAsmExtents(weldTolerance);
            // The tolerance is checked in host units and scaled inline. Reflections carry no
            // lengths here, so they are only unwrapped.
            return Wrap(this.TSplineSurfaceEntity.AddReflections(TSplineReflection.Unwrap(reflections), weldSymmetricPortions, weldTolerance / (Double)DesignScriptEntity.scaleFactor));
        }

        /// <summary>
        /// Removes any reflection planes that were previously added.
        /// </summary>
        /// <search>RemoveReflections,Remove,Reflections</search>
        public TSplineSurface RemoveReflections()
        {
            return Wrap(this.TSplineSurfaceEntity.RemoveReflections());
        }

        /// <summary>
        /// A T-Spline object can accumulate a large set of unused indexes. This function :  
        /// 1. Remove the unused indexes for vertices, halfedges, facets and faces stored in this T-Spline object.  
        /// 2. Reorder the Index field for each element based on its geometric relationship and assign a new Index to it. 
        /// 3. Reset the internal persistent entity count to the count of active elements.
        /// </summary>
        /// <search>CompressIndexes,Compress, Indexes</search>
        public TSplineSurface CompressIndexes()
        {
            return Wrap(this.TSplineSurfaceEntity.CompressIndexes());
        }

        /// <summary>
        /// Subdivides the T-Spline face topology via different modes of subdivision (split by two controlled via chamfer),
        /// before doing so it will also check for quad-validity and merge the new topology with adjacent.
        /// </summary>
        /// <param name="faces">The faces to subdivide.</param>
        /// <param name="exact">Exact subdiv uses the true position of the new edge creases; If exact subdiv is false, a predefined 
        /// amount is used in the middle of the new creases.  Exact subdiv is faster if possible (rectangular, outside border).</param>
        /// <returns></returns>
        public TSplineSurface SubdivideFaces(IEnumerable<TSplineFace> faces, Boolean exact = true)
        {
            return Wrap(this.TSplineSurfaceEntity.SubdivideFaces(TSplineFace.Unwrap(faces), exact));
        }

        /// <summary>
        /// Increase the number of vertical segments along all edges to make the input T-Spline profile surface more uniform.
        /// </summary>
        public TSplineSurface Interpolate(Boolean reverse = false)
        {
            return Wrap(this.TSplineSurfaceEntity.Interpolate(reverse));
        }

        /// <summary>
        /// Pull vertices onto the specified geometry.
        /// </summary>
        /// <param name="vertices">The vertices to pull.</param>
        /// <param name="geometries">The geometries to pull to.</param>
        /// <param name="surfacePoints">Project the T-Spline surface on the borders defined and pull the surface points onto the given surface (makes ISO curves).</param>
        /// <search>PullVertices,Pull Vertices,Pull,Vertices</search>
        public TSplineSurface PullVertices(IEnumerable<TSplineVertex> vertices, IEnumerable<Geometry> geometries, Boolean surfacePoints = true)
        {
            return Wrap(this.TSplineSurfaceEntity.PullVertices(TSplineVertex.Unwrap(vertices), Geometry.Unwrap(geometries), surfacePoints));
        }

        /// <summary>
        /// Flatten the given vertices to the plane defined by the smallest defined axis (in both T-Spline surface's local space, and world).
        /// </summary>
        /// <param name="vertices">The vertices to flatten.</param>
        /// <search>FlattenVertices,Flatten Vertices,Flatten,Vertices</search>
        public TSplineSurface FlattenVertices(IEnumerable<TSplineVertex> vertices)
        {
            return Wrap(this.TSplineSurfaceEntity.FlattenVertices(TSplineVertex.Unwrap(vertices)));
        }

        /// <summary>
        /// Flatten the given vertices to the plane defined (in world space).
        /// </summary>
        /// <param name="vertices">The vertices to flatten.</param>
        /// <param name="parallelPlane">The plane (in world space) to flatten to.</param>
        /// <search>FlattenVertices,Flatten Vertices,Flatten,Vertices</search>
        public TSplineSurface FlattenVertices(IEnumerable<TSplineVertex> vertices, Plane parallelPlane)
        {
            return Wrap(this.TSplineSurfaceEntity.FlattenVertices(TSplineVertex.Unwrap(vertices), Plane.Unwrap(parallelPlane)));
        }

        /// <summary>
        /// Duplicates the selected face - would set off the IsDirty flag.
        /// </summary>
        /// <param name="faces">The faces to duplicate.</param>
        /// <search>DuplicateFaces,Duplicate Faces,Duplicate,Faces</search>
        public TSplineSurface DuplicateFaces(IEnumerable<TSplineFace> faces)
        {
            return Wrap(this.TSplineSurfaceEntity.DuplicateFaces(TSplineFace.Unwrap(faces)));
        }

        /// <summary>
        /// Flips or reorients the normal of the T-Spline surface.
        /// </summary>
        /// <search>FlipNormals,Flip,Normals,Reorient Normals</search>
        public TSplineSurface FlipNormals()
        {
            return Wrap(this.TSplineSurfaceEntity.FlipNormals());
        }

        /// <summary>
        /// Translate the tiny O-Ring detail switched off in T-Spline - essentially nudging a vertex within
        /// the flow of its surface in order to make a portion of the faces uniformly coincident - then turning
        /// off the cage mode would reproduce a regularized galaxy of points.
        /// </summary>
        public TSplineSurface MakeUniform()
        {
            return Wrap(this.TSplineSurfaceEntity.MakeUniform());
        }

        /// <summary>
        /// T-Spline quad faces must be complanar and orthogonal (90 degrees) - clean and in that order.
        /// </summary>
        public TSplineSurface Standardize()
        {
            return Wrap(this.TSplineSurfaceEntity.Standardize());
        }

        /// <summary>
        /// Move the given vertices by the provided offset - and optionally onto the linear, curved (spline/NURBS) or ruled (curved) surface.
        /// </summary>
        /// <param name="vertices"></param>
        /// <param name="vector"></param>
        /// <param name="onSurface"></param>
        /// <search>MoveVertices,Move Vertices,Move,Vertices</search>
        public TSplineSurface MoveVertices(IEnumerable<TSplineVertex> vertices, Vector vector, Boolean onSurface = false)
        {
            return Wrap(this.TSplineSurfaceEntity.MoveVertices(TSplineVertex.Unwrap(vertices), Vector.Unwrap(vector), onSurface));
        }

        /// <summary>
        /// When importing a T-Spline as a Brep that is open (not closed) or butts into an illegal topology, DSCore will resolve
        /// the issue and return the solid rather than throwing an exception.
        /// </summary>
        /// <search>Repair,Solid,Closed Object</search>
        public Geometry Repair()
        {
            return Geometry.Wrap(this.TSplineSurfaceEntity.Repair());
        }

        /// <summary>
        /// Create a T-Spline surface by a plane origin and normal and domain.
        /// </summary>
        /// <param name="origin">The plane's origin</param>
        /// <param name="normal">The plane's surface normal - must be a unit vector</param>
        /// <param name="minCorner">The start of the plane (defaults to 0,0)</param>
        /// <param name="maxCorner">The end of the plane (defaults to 1,1)</param>
        /// <param name="xSpans">The number of spans to generate across the X axis</param>
        /// <param name="ySpans">The number of spans to generate across the Y axis</param>
        /// <param name="symmetry">The symmetry settings you wish to apply (axes to mirror across)</param>
        /// <param name="inSmoothMode">Should this be created in smooth mode?</param>
        /// <returns name="tSplineSurface"></returns>
        public static TSplineSurface ByPlaneOriginNormal(
            [DefaultArgument("Autodesk.DesignScript.Geometry.Point.ByCoordinates(0, 0, 0)")] Point origin,
            [DefaultArgument("Autodesk.DesignScript.Geometry.Vector.ByCoordinates(0, 0, 1)")] Vector normal,
            [DefaultArgument("Autodesk.DesignScript.Geometry.Point.ByCoordinates(0, 0)")] Point minCorner,
            [DefaultArgument("Autodesk.DesignScript.Geometry.Point.ByCoordinates(1, 1)")] Point maxCorner,
            [DefaultArgument("2")] Int32 xSpans,
            [DefaultArgument("2")] Int32 ySpans,
            [DefaultArgument("Autodesk.DesignScript.Geometry.TSplineInitialSymmetry.ByAxial(false, false, false)")] TSplineInitialSymmetry symmetry,
            [DefaultArgument("false")] Boolean inSmoothMode)
        {
            // None of the primitive builders below scale their inputs; points, vectors and sizes
            // go to the host as given. Symmetry is unwrapped even at its default of no axes.
            return Wrap(HostFactory.Factory.TSplineSurfaceByPlaneOriginNormal(
                Point.Unwrap(origin), Vector.Unwrap(normal), Point.Unwrap(minCorner), Point.Unwrap(maxCorner),
                xSpans, ySpans, TSplineInitialSymmetry.Unwrap(symmetry), inSmoothMode));
        }

        /// <summary>
        /// Create a T-Spline surface by a plane origin, normal, and x-axis vector, specified
        /// domain and number of spans across each direction.
        /// </summary>
        /// <param name="origin">The plane's origin</param>
        /// <param name="normal">The plane's surface normal - must be a unit vector</param>
        /// <param name="xAxis">The plane's x-axis vector (orthogonal)</param>
        /// <param name="minCorner">The start of the plane (defaults to 0,0)</param>
        /// <param name="maxCorner">The end of the plane (defaults to 1,1)</param>
        /// <param name="xSpans">The number of spans to generate across the X axis</param>
        /// <param name="ySpans">The number of spans to generate across the Y axis</param>
        /// <param name="symmetry">The symmetry settings you wish to apply (axes to mirror across)</param>
        /// <param name="inSmoothMode">Should this be created in smooth mode?</param>
        /// <returns name="tSplineSurface"></returns>
        public static TSplineSurface ByPlaneOriginNormalXAxis(
            [DefaultArgument("Autodesk.DesignScript.Geometry.Point.ByCoordinates(0, 0, 0)")] Point origin,
            [DefaultArgument("Autodesk.DesignScript.Geometry.Vector.ByCoordinates(0, 0, 1)")] Vector normal,
            [DefaultArgument("Autodesk.DesignScript.Geometry.Vector.ByCoordinates(1, 0, 0)")] Vector xAxis,
            [DefaultArgument("Autodesk.DesignScript.Geometry.Point.ByCoordinates(0, 0)")] Point minCorner,
            [DefaultArgument("Autodesk.DesignScript.Geometry.Point.ByCoordinates(1, 1)")] Point maxCorner,
            [DefaultArgument("2")] Int32 xSpans,
            [DefaultArgument("2")] Int32 ySpans,
            [DefaultArgument("Autodesk.DesignScript.Geometry.TSplineInitialSymmetry.ByAxial(false, false, false)")] TSplineInitialSymmetry symmetry,
            [DefaultArgument("false")] Boolean inSmoothMode)
        {
            return Wrap(HostFactory.Factory.TSplineSurfaceByPlaneOriginNormalXAxis(
                Point.Unwrap(origin), Vector.Unwrap(normal), Vector.Unwrap(xAxis),
                Point.Unwrap(minCorner), Point.Unwrap(maxCorner),
                xSpans, ySpans, TSplineInitialSymmetry.Unwrap(symmetry), inSmoothMode));
        }

        /// <summary>
        /// Create a T-Spline surface by a plane origin, x-axis vector and y-axis, specified
        /// domain and number of spans across each direction.
        /// </summary>
        /// <param name="origin">The plane's origin</param>
        /// <param name="xAxis">The plane's x-axis vector (orthogonal)</param>
        /// <param name="yAxis">The plane's y-axis vector (orthogonal)</param>
        /// <param name="minCorner">The start of the plane (defaults to 0,0)</param>
        /// <param name="maxCorner">The end of the plane (defaults to 1,1)</param>
        /// <param name="xSpans">The number of spans to generate across the X axis</param>
        /// <param name="ySpans">The number of spans to generate across the Y axis</param>
        /// <param name="symmetry">The symmetry settings you wish to apply (axes to mirror across)</param>
        /// <param name="inSmoothMode">Should this be created in smooth mode?</param>
        /// <returns name="tSplineSurface"></returns>
        public static TSplineSurface ByPlaneOriginXAxisYAxis(
            [DefaultArgument("Autodesk.DesignScript.Geometry.Point.ByCoordinates(0, 0, 0)")] Point origin,
            [DefaultArgument("Autodesk.DesignScript.Geometry.Vector.ByCoordinates(1, 0, 0)")] Vector xAxis,
            [DefaultArgument("Autodesk.DesignScript.Geometry.Vector.ByCoordinates(0, 1, 0)")] Vector yAxis,
            [DefaultArgument("Autodesk.DesignScript.Geometry.Point.ByCoordinates(0, 0)")] Point minCorner,
            [DefaultArgument("Autodesk.DesignScript.Geometry.Point.ByCoordinates(1, 1)")] Point maxCorner,
            [DefaultArgument("2")] Int32 xSpans,
            [DefaultArgument("2")] Int32 ySpans,
            [DefaultArgument("Autodesk.DesignScript.Geometry.TSplineInitialSymmetry.ByAxial(false, false, false)")] TSplineInitialSymmetry symmetry,
            [DefaultArgument("false")] Boolean inSmoothMode)
        {
            return Wrap(HostFactory.Factory.TSplineSurfaceByPlaneOriginXAxisYAxis(
                Point.Unwrap(origin), Vector.Unwrap(xAxis), Vector.Unwrap(yAxis),
                Point.Unwrap(minCorner), Point.Unwrap(maxCorner),
                xSpans, ySpans, TSplineInitialSymmetry.Unwrap(symmetry), inSmoothMode));
        }

        /// <summary>
        /// Create a T-Spline surface from a collection of points along the x/y/z plane(s) by projecting the points.
        /// </summary>
        /// <param name="points">The points to fit a plane through (requires at least 3 points).</param>
        /// <param name="minCorner">The start of the plane (defaults to 0,0)</param>
        /// <param name="maxCorner">The end of the plane (defaults to 1,1)</param>
        /// <param name="xSpans">The number of spans to generate across the X axis</param>
        /// <param name="ySpans">The number of spans to generate across the Y axis</param>
        /// <param name="symmetry">The symmetry settings you wish to apply (axes to mirror across)</param>
        /// <param name="inSmoothMode">Should this be created in smooth mode?</param>
        /// <returns name="tSplineSurface"></returns>
        public static TSplineSurface ByPlaneBestFitThroughPoints(
            IEnumerable<Point> points,
            [DefaultArgument("Autodesk.DesignScript.Geometry.Point.ByCoordinates(0, 0)")] Point minCorner,
            [DefaultArgument("Autodesk.DesignScript.Geometry.Point.ByCoordinates(1, 1)")] Point maxCorner,
            [DefaultArgument("2")] Int32 xSpans,
            [DefaultArgument("2")] Int32 ySpans,
            [DefaultArgument("Autodesk.DesignScript.Geometry.TSplineInitialSymmetry.ByAxial(false, false, false)")] TSplineInitialSymmetry symmetry,
            [DefaultArgument("false")] Boolean inSmoothMode)
        {
            return Wrap(HostFactory.Factory.TSplineSurfaceByPlaneBestFitThroughPoints(
                Point.Unwrap(points),
                Point.Unwrap(minCorner), Point.Unwrap(maxCorner), xSpans,
                ySpans,
                TSplineInitialSymmetry.Unwrap(symmetry), inSmoothMode));
        }

        /// <summary>
        /// Create a T-Spline surface from a line and point.
        /// </summary>
        /// <param name="line">The line in which to start and end the plane.</param>
        /// <param name="point">The point, which the plane will flow outwards while maintaining tangency.</param>
        /// <param name="minCorner">The start of the plane (defaults to 0,0)</param>
        /// <param name="maxCorner">The end of the plane (defaults to 1,1)</param>
        /// <param name="xSpans">The number of spans to generate across the X axis</param>
        /// <param name="ySpans">The number of spans to generate across the Y axis</param>
        /// <param name="symmetry">The symmetry settings you wish to apply (axes to mirror across)</param>
        /// <param name="inSmoothMode">Should this be created in smooth mode?</param>
        /// <returns name="tSplineSurface"></returns>
        public static TSplineSurface ByPlaneLineAndPoint(
            Line line,
            Point point,
            [DefaultArgument("Autodesk.DesignScript.Geometry.Point.ByCoordinates(0, 0)")] Point minCorner,
            [DefaultArgument("Autodesk.DesignScript.Geometry.Point.ByCoordinates(1, 1)")] Point maxCorner,
            [DefaultArgument("2")] Int32 xSpans,
            [DefaultArgument("2")] Int32 ySpans,
            [DefaultArgument("Autodesk.DesignScript.Geometry.TSplineInitialSymmetry.ByAxial(false, false, false)")] TSplineInitialSymmetry symmetry,
            [DefaultArgument("false")] Boolean inSmoothMode)
        {
            return Wrap(HostFactory.Factory.TSplineSurfaceByPlaneLineAndPoint(
                Line.Unwrap(line),
                Point.Unwrap(point),
                Point.Unwrap(minCorner), Point.Unwrap(maxCorner), xSpans,
                ySpans,
                TSplineInitialSymmetry.Unwrap(symmetry), inSmoothMode));
        }

        /// <summary>
        /// Create a T-Spline surface from three points in which describe the three corners of a plane rectilinearly.
        /// </summary>
        /// <param name="p1">The first point, to declare the origin of the surface.</param>
        /// <param name="p2">The second point (either needed to define a u/v space)</param>
        /// <param name="p3">The third point (either needed to define a u/v space)</param>
        /// <param name="minCorner">The start of the plane (defaults to 0,0)</param>
        /// <param name="maxCorner">The end of the plane (defaults to 1,1)</param>
        /// <param name="xSpans">The number of spans to generate across the X axis</param>
        /// <param name="ySpans">The number of spans to generate across the Y axis</param>
        /// <param name="symmetry">The symmetry settings you wish to apply (axes to mirror across)</param>
        /// <param name="inSmoothMode">Should this be created in smooth mode?</param>
        /// <returns name="tSplineSurface"></returns>
        public static TSplineSurface ByPlaneThreePoints(
            Point p1,
            Point p2,
            Point p3,
            [DefaultArgument("Autodesk.DesignScript.Geometry.Point.ByCoordinates(0, 0)")] Point minCorner,
            [DefaultArgument("Autodesk.DesignScript.Geometry.Point.ByCoordinates(1, 1)")] Point maxCorner,
            [DefaultArgument("2")] Int32 xSpans,
            [DefaultArgument("2")] Int32 ySpans,
            [DefaultArgument("Autodesk.DesignScript.Geometry.TSplineInitialSymmetry.ByAxial(false, false, false)")] TSplineInitialSymmetry symmetry,
            [DefaultArgument("false")] Boolean inSmoothMode)
        {
            return Wrap(HostFactory.Factory.TSplineSurfaceByPlaneThreePoints(
                Point.Unwrap(p1),
                Point.Unwrap(p2),
                Point.Unwrap(p3),
                Point.Unwrap(minCorner), Point.Unwrap(maxCorner), xSpans,
                ySpans,
                TSplineInitialSymmetry.Unwrap(symmetry), inSmoothMode));
        }

        /// <summary>
        /// Create a T-Spline surface by specifying a raidus and height.
        /// </summary>
        /// <param name="cs">The coordinate system in which to define the cylinder's local axis (by orientation) and-origin position.</param>
        /// <param name="radius">The radius of the cylinder.</param>
        /// <param name="height">The height of the cylinder.</param>
        /// <param name="radiusSpans">The number of spans to generate radially outward from the central origin</param>
        /// <param name="heightSpans">The number of spans to generate along the height axis (Z axis) from the central origin</param>
        /// <param name="symmetry">The symmetry settings you wish to apply (axes to mirror across)</param>
        /// <param name="inSmoothMode">Should this be created in smooth mode?</param>
        /// <returns name="tSplineSurface"></returns>
        public static TSplineSurface ByCylinderRadiusHeight(
            [DefaultArgument("Autodesk.DesignScript.Geometry.CoordinateSystem.ByOrigin(0, 0, 0)")] CoordinateSystem cs,
            [DefaultArgument("1")] Double radius,
            [DefaultArgument("1")] Double height,
            [DefaultArgument("8")] Int32 radiusSpans,
            [DefaultArgument("4")] Int32 heightSpans,
            [DefaultArgument("Autodesk.DesignScript.Geometry.TSplineInitialSymmetry.ByAxial(false, false, false)")] TSplineInitialSymmetry symmetry,
            [DefaultArgument("false")] Boolean inSmoothMode)
        {
            return Wrap(HostFactory.Factory.TSplineSurfaceByCylinderRadiusHeight(
                CoordinateSystem.Unwrap(cs),
                radius, height,
                radiusSpans, heightSpans,
                TSplineInitialSymmetry.Unwrap(symmetry), inSmoothMode));
        }

        /// <summary>
        /// Create a T-Spline surface by specifying a raidus and a start and end point to define as the height and origin.
        /// </summary>
        /// <param name="startPoint">A point to define the bottom origin of the cylinder (and local z-axis) where this point is the circumcenter.</param>
        /// <param name="endPoint">A point to define the upper height of the cylinder (and local z-axis) /// </param>
        /// <param name="radius">The radius of the cylinder.</param>
        /// <param name="radiusSpans">The number of spans to generate radially outward from the central origin</param>
        /// <param name="heightSpans">The number of spans to generate along the height axis (Z axis) from the central origin</param>
        /// <param name="symmetry">The symmetry settings you wish to apply (axes to mirror across)</param>
        /// <param name="inSmoothMode">Should this be created in smooth mode?</param>
        /// <returns name="tSplineSurface"></returns>
        public static TSplineSurface ByCylinderPointsRadius(
            [DefaultArgument("Autodesk.DesignScript.Geometry.Point.ByCoordinates(0, 0, 0)")] Point startPoint,
            [DefaultArgument("Autodesk.DesignScript.Geometry.Point.ByCoordinates(0, 0, 1)")] Point endPoint,
            [DefaultArgument("1")] Double radius,
            [DefaultArgument("8")] Int32 radiusSpans,
            [DefaultArgument("4")] Int32 heightSpans,
            [DefaultArgument("Autodesk.DesignScript.Geometry.TSplineInitialSymmetry.ByAxial(false, false, false)")] TSplineInitialSymmetry symmetry,
            [DefaultArgument("false")] Boolean inSmoothMode)
        {
            return Wrap(HostFactory.Factory.TSplineSurfaceByCylinderPointsRadius(
                Point.Unwrap(startPoint),
                Point.Unwrap(endPoint),
                radius,
                radiusSpans, heightSpans,
                TSplineInitialSymmetry.Unwrap(symmetry), inSmoothMode));
        }

        /// <summary>
        /// Create a T-Spline surface by specifying a raidus and a start and end point to define as the height and origin.
        /// </summary>
        /// <param name="startPoint">A point to define the bottom origin of the cone (and local z-axis) where this point is the circumcenter.</param>
        /// <param name="endPoint">A point to define the upper height of the cone (and local z-axis) /// </param>
        /// <param name="radius">The radius of the cone.</param>
        /// <param name="radiusSpans">The number of spans to generate radially outward from the central origin</param>
        /// <param name="heightSpans">The number of spans to generate along the height axis (Z axis) from the central origin</param>
        /// <param name="symmetry">The symmetry settings you wish to apply (axes to mirror across)</param>
        /// <param name="inSmoothMode">Should this be created in smooth mode?</param>
        /// <returns name="coneTSplineSurface"></returns>
        public static TSplineSurface ByConePointsRadius(
            [DefaultArgument("Autodesk.DesignScript.Geometry.Point.ByCoordinates(0, 0, 0)")] Point startPoint,
            [DefaultArgument("Autodesk.DesignScript.Geometry.Point.ByCoordinates(0, 0, 1)")] Point endPoint,
            [DefaultArgument("1")] Double radius,
            [DefaultArgument("8")] Int32 radiusSpans,
            [DefaultArgument("4")] Int32 heightSpans,
            [DefaultArgument("Autodesk.DesignScript.Geometry.TSplineInitialSymmetry.ByAxial(false, false, false)")] TSplineInitialSymmetry symmetry,
            [DefaultArgument("false")] Boolean inSmoothMode)
        {
            return Wrap(HostFactory.Factory.TSplineSurfaceByConePointsRadius(
                Point.Unwrap(startPoint),
                Point.Unwrap(endPoint),
                radius,
                radiusSpans, heightSpans,
                TSplineInitialSymmetry.Unwrap(symmetry), inSmoothMode));
        }

        /// <summary>
        /// Create a T-Spline surface by specifying a raidus and a start and end point to define as the height and origin.
        /// </summary>
        /// <param name="startPoint">A point to define the bottom origin of the cone (and local axis) where this point is the circumcenter.</param>
        /// <param name="endPoint">A point to define the upper height of the cone (and local axis) </param>
        /// <param name="startRadius">The bottom-start radius of the cone.</param>
        /// <param name="endRadius">The top-end radius of the cone.</param>
        /// <param name="radiusSpans">The number of spans to generate radially outward from the central origin</param>
        /// <param name="heightSpans">The number of spans to generate along the height axis (Z axis) from the central origin</param>
        /// <param name="symmetry">The symmetry settings you wish to apply (axes to mirror across)</param>
        /// <param name="inSmoothMode">Should this be created in smooth mode?</param>
        /// <returns name="coneTSplineSurface"></returns>
        public static TSplineSurface ByConePointsRadii(
            [DefaultArgument("Autodesk.DesignScript.Geometry.Point.ByCoordinates(0, 0, 0)")] Point startPoint,
            [DefaultArgument("Autodesk.DesignScript.Geometry.Point.ByCoordinates(0, 0, 1)")] Point endPoint,
            [DefaultArgument("1")] Double startRadius,
            [DefaultArgument("0")] Double endRadius,
            [DefaultArgument("8")] Int32 radiusSpans,
            [DefaultArgument("4")] Int32 heightSpans,
            [DefaultArgument("Autodesk.DesignScript.Geometry.TSplineInitialSymmetry.ByAxial(false, false, false)")] TSplineInitialSymmetry symmetry,
            [DefaultArgument("false")] Boolean inSmoothMode)
        {
            return Wrap(HostFactory.Factory.TSplineSurfaceByConePointsRadii(
                Point.Unwrap(startPoint),
                Point.Unwrap(endPoint),
                startRadius, endRadius,
                radiusSpans, heightSpans,
                TSplineInitialSymmetry.Unwrap(symmetry), inSmoothMode));
        }

        /// <summary>
        /// Constructor for ByConeCoordinateSystemHeightRadius
        /// </summary>
        /// <param name="cs">The coordinate system in which to define the cone's local axis (by orientation) and-origin position.</param>
        /// <param name="height">The height of the cone.</param>
        /// <param name="radius">The radius of the cone.</param>
        /// <param name="radiusSpans">The number of spans to generate radially outward from the central origin</param>
        /// <param name="heightSpans">The number of spans to generate along the height axis (local Z axis of the cone) from the central origin</param>
        /// <param name="symmetry">The symmetry settings you wish to apply (axes to mirror across)</param>
        /// <param name="inSmoothMode">Should this be created in smooth mode?</param>
        /// <returns name="coneTSplineSurface">a cone</returns>
        public static TSplineSurface ByConeCoordinateSystemHeightRadius(
            [DefaultArgument("Autodesk.DesignScript.Geometry.CoordinateSystem.ByOrigin(0, 0, 0)")] CoordinateSystem cs,
            [DefaultArgument("1")] Double height,
            [DefaultArgument("1")] Double radius,
            [DefaultArgument("8")] Int32 radiusSpans,
            [DefaultArgument("4")] Int32 heightSpans,
            [DefaultArgument("Autodesk.DesignScript.Geometry.TSplineInitialSymmetry.ByAxial(false, false, false)")] TSplineInitialSymmetry symmetry,
            [DefaultArgument("false")] Boolean inSmoothMode)
        {
            return Wrap(HostFactory.Factory.TSplineSurfaceByConeCoordinateSystemHeightRadius(CoordinateSystem.Unwrap(cs),
                height, radius,
                radiusSpans, heightSpans,
                TSplineInitialSymmetry.Unwrap(symmetry), inSmoothMode));
        }

        /// <summary>
        /// Constructor for ByConeCoordinateSystemHeightStartRadiusEndRadius
        /// </summary>
        /// <param name="cs">The coordinate system in which to define the cone's local axis (by orientation) and-origin position.</param>
        /// <param name="height">The height of the cone.</param>
        /// <param name="startRadius">The bottom-start radius of the cone.</param>
        /// <param name="endRadius">The top-end radius of the cone.</param>
        /// <param name="radiusSpans">The number of spans to generate radially outward from the central origin</param>
        /// <param name="heightSpans">The number of spans to generate along the height axis (local Z axis of the cone) from the central origin</param>
        /// <param name="symmetry">The symmetry settings you wish to apply (axes to mirror across)</param>
        /// <param name="inSmoothMode">Should this be created in smooth mode?</param>
        /// <returns name="coneTSplineSurface">a cone</returns>
        public static TSplineSurface ByConeCoordinateSystemHeightRadii(
            [DefaultArgument("Autodesk.DesignScript.Geometry.CoordinateSystem.ByOrigin(0, 0, 0)")] CoordinateSystem cs,
            [DefaultArgument("1")] Double height,
            [DefaultArgument("1")] Double startRadius,
            [DefaultArgument("0")] Double endRadius,
            [DefaultArgument("8")] Int32 radiusSpans,
            [DefaultArgument("4")] Int32 heightSpans,
            [DefaultArgument("Autodesk.DesignScript.Geometry.TSplineInitialSymmetry.ByAxial(false, false, false)")] TSplineInitialSymmetry symmetry,
            [DefaultArgument("false")] Boolean inSmoothMode)
        {
            return Wrap(HostFactory.Factory.TSplineSurfaceByConeCoordinateSystemHeightRadii(CoordinateSystem.Unwrap(cs),
                height, startRadius, endRadius,
                radiusSpans, heightSpans,
                TSplineInitialSymmetry.Unwrap(symmetry),
                inSmoothMode));
        }

        /// <summary>
        /// Create a geometrically accurate (not pinched at the poles) T-Spline sphere by a center point and raidus.
        /// </summary>
        /// <param name="centerPoint">The center of the sphere.</param>
        /// <param name="radius">The radius of the sphere.</param>
        /// <param name="radiusSpans">The number of spans to generate radially outward from the central origin</param>
        /// <param name="heightSpans">The number of spans to generate along the height (z) axis</param>
        /// <param name="symmetry">The symmetry settings you wish to apply (axes to mirror across)</param>
        /// <param name="inSmoothMode">Should this be created in smooth mode?</param>
        /// <returns name="sphereSurface"></returns>
        public static TSplineSurface BySphereCenterPointRadius(
            [DefaultArgument("Autodesk.DesignScript.Geometry.Point.ByCoordinates(0, 0, 0)")] Point centerPoint,
            [DefaultArgument("1")] Double radius,
            [DefaultArgument("8")] Int32 radiusSpans,
            [DefaultArgument("4")] Int32 heightSpans,
            [DefaultArgument("Autodesk.DesignScript.Geometry.TSplineInitialSymmetry.ByAxial(false, false, false)")] TSplineInitialSymmetry symmetry,
            [DefaultArgument("false")] Boolean inSmoothMode)
        {
            return Wrap(HostFactory.Factory.TSplineSurfaceBySphereCenterPointRadius(
                Point.Unwrap(centerPoint),
                radius,
                radiusSpans, heightSpans,
                TSplineInitialSymmetry.Unwrap(symmetry), inSmoothMode));
        }

        /// <summary>
        /// Create a T-Spline sphere from a point cloud of a collection of four points (west, east, south, and north).
        /// </summary>
        /// <param name="points">The four points to generate a sphere through - must be the points in west, east, south, north order respectively.</param>
        /// <param name="radiusSpans">The number of spans to generate radially outward from the central origin</param>
        /// <param name="heightSpans">The number of spans to generate along the height (z) axis</param>
        /// <param name="symmetry">The symmetry settings you wish to apply (axes to mirror across)</param>
        /// <param name="inSmoothMode">Should this be created in smooth mode?</param>
        /// <returns name="sphereSurface"></returns>
        public static TSplineSurface BySphereFourPoints(
            IEnumerable<Point> points,
            [DefaultArgument("8")] Int32 radiusSpans,
            [DefaultArgument("4")] Int32 heightSpans,
            [DefaultArgument("Autodesk.DesignScript.Geometry.TSplineInitialSymmetry.ByAxial(false, false, false)")] TSplineInitialSymmetry symmetry,
            [DefaultArgument("false")] Boolean inSmoothMode)
        {
            return Wrap(HostFactory.Factory.TSplineSurfaceBySphereFourPoints(
                Point.Unwrap(points),
                radiusSpans, heightSpans,
                TSplineInitialSymmetry.Unwrap(symmetry), inSmoothMode));
        }

        /// <summary>
        /// Create a T-Spline sphere from a point cloud.
        /// </summary>
        /// <param name="points">A collection of points to fit a sphere.</param>
        /// <param name="radiusSpans">The number of spans to generate radially outward from the central origin</param>
        /// <param name="heightSpans">The number of spans to generate along the height (z) axis</param>
        /// <param name="symmetry">The symmetry settings you wish to apply (axes to mirror across)</param>
        /// <param name="inSmoothMode">Should this be created in smooth mode?</param>
        /// <returns name="tSplineSurface"></returns>
        public static TSplineSurface BySphereBestFit(
            IEnumerable<Point> points,
            [DefaultArgument("8")] Int32 radiusSpans,
            [DefaultArgument("4")] Int32 heightSpans,
            [DefaultArgument("Autodesk.DesignScript.Geometry.TSplineInitialSymmetry.ByAxial(false, false, false)")] TSplineInitialSymmetry symmetry,
            [DefaultArgument("false")] Boolean inSmoothMode)
        {
            return Wrap(HostFactory.Factory.TSplineSurfaceBySphereBestFit(
                Point.Unwrap(points),
                radiusSpans, heightSpans,
                TSplineInitialSymmetry.Unwrap(symmetry),
                inSmoothMode));
        }

        /// <summary>
        /// Create a T-Spline torus by its coordinate system and two radii, outer and inner.
        /// </summary>
        /// <param name="cs">The coordinate system to define the orientation and origin of this T-Spline's torus.</param>
        /// <param name="innerRadius">The inner radius of the torus's cylindrical profile.</param>
        /// <param name="outerRadius">The outer radius of the torus, defining the size of the hole for instance and pull the profile out and away from the ccircumference's center.</param>
        /// <param name="innerRadiusSpans">The number of spans to generate radially about the center web (tube equivalent of a cylinder's center web) .</param>
        /// <param name="outerRadiusSpans">The number of spans of the web (circumferal direction).</param>
        /// <param name="symmetry">The symmetry settings you wish to apply (axes to mirror across)</param>
        /// <param name="inSmoothMode">Should this be created in smooth mode?</param>
        /// <returns name="torus"></returns>
        public static TSplineSurface ByTorusCoordinateSystemRadii(
            [DefaultArgument("Autodesk.DesignScript.Geometry.CoordinateSystem.ByOrigin(0, 0, 0)")] CoordinateSystem cs,
            [DefaultArgument("1")] Double innerRadius,
            [DefaultArgument("2")] Double outerRadius,
            [DefaultArgument("8")] Int32 innerRadiusSpans,
            [DefaultArgument("16")] Int32 outerRadiusSpans,
            [DefaultArgument("Autodesk.DesignScript.Geometry.TSplineInitialSymmetry.ByAxial(false, false, false)")] TSplineInitialSymmetry symmetry,
            [DefaultArgument("false")] Boolean inSmoothMode)
        {
            return Wrap(HostFactory.Factory.TSplineSurfaceByTorusCoordinateSystemRadii(
                CoordinateSystem.Unwrap(cs),
                innerRadius, outerRadius,
                innerRadiusSpans, outerRadiusSpans,
                TSplineInitialSymmetry.Unwrap(symmetry), inSmoothMode));
        }

        /// <summary>
        /// Create a T-Spline torus by its center point and two radii, outer and inner.
        /// </summary>
        /// <param name="center">The center of the torus, in which the inner and outer radii's post its circumference.</param>
        /// <param name="innerRadius">The inner radius of the torus's cylindrical profile.</param>
        /// <param name="outerRadius">The outer radius of the torus, defining the size of the hole for instance and pull the profile out and away from the ccircumference's center.</param>
        /// <param name="innerRadiusSpans">The number of spans to generate radially about the center web (tube equivalent of a cylinder's center web).</param>
        /// <param name="outerRadiusSpans">The number of spans of the web (circumferal direction).</param>
        /// <param name="symmetry">The symmetry settings you wish to apply (axes to mirror across)</param>
        /// <param name="inSmoothMode">Should this be created in smooth mode?</param>
        /// <returns name="torus"></returns>
        public static TSplineSurface ByTorusCenterRadii(
            [DefaultArgument("Autodesk.DesignScript.Geometry.Point.ByCoordinates(0, 0, 0)")] Point center,
            [DefaultArgument("1")] Double innerRadius,
            [DefaultArgument("2")] Double outerRadius,
            [DefaultArgument("8")] Int32 innerRadiusSpans,
            [DefaultArgument("16")] Int32 outerRadiusSpans,
            [DefaultArgument("Autodesk.DesignScript.Geometry.TSplineInitialSymmetry.ByAxial(false, false, false)")] TSplineInitialSymmetry symmetry,
            [DefaultArgument("false")] Boolean inSmoothMode)
        {
            return Wrap(HostFactory.Factory.TSplineSurfaceByTorusCenterRadii(
                Point.Unwrap(center),
                innerRadius, outerRadius,
                innerRadiusSpans, outerRadiusSpans,
                TSplineInitialSymmetry.Unwrap(symmetry), inSmoothMode));
        }

        /// <summary>
        /// Constructor for Box: BoxByWidthLengthHeight
        /// </summary>
        /// <param name="width">The width of the box</param>
        /// <param name="length">The length of the box</param>
        /// <param name="height">The height of the box</param>
        /// <param name="xSpans">The number of spans to generate across the X axis</param>
        /// <param name="ySpans">The number of spans to generate across the Y axis</param>
        /// <param name="zSpans">The number of spans to generate across the Z axis</param>
        /// <param name="symmetry">The symmetry settings you wish to apply (axes to mirror across)</param>
        /// <param name="inSmoothMode">Should this be created in smooth mode?</param>
        public static TSplineSurface ByBoxLengths(
            [DefaultArgument("1")] Double width,
            [DefaultArgument("1")] Double length,
            [DefaultArgument("1")] Double height,
            [DefaultArgument("2")] Int32 xSpans,
            [DefaultArgument("2")] Int32 ySpans,
            [DefaultArgument("2")] Int32 zSpans,
            [DefaultArgument("Autodesk.DesignScript.Geometry.TSplineInitialSymmetry.ByAxial(false, false, false)")] TSplineInitialSymmetry symmetry,
            [DefaultArgument("false")] Boolean inSmoothMode)
        {
            return Wrap(HostFactory.Factory.
                        TSplineSurfaceByBoxLengths(
                        width, length, height,
                        xSpans, ySpans, zSpans,
                        TSplineInitialSymmetry.Unwrap(symmetry), inSmoothMode));
        }

        // An overload of ByBoxLengths that places the box at origin.
        public static TSplineSurface ByBoxLengths(
            [DefaultArgument("Autodesk.DesignScript.Geometry.Point.ByCoordinates(0, 0, 0)")] Point origin,
            [DefaultArgument("1")] Double width,
            [DefaultArgument("1")] Double length,
            [DefaultArgument("1")] Double height,
            [DefaultArgument("2")] Int32 xSpans,
            [DefaultArgument("2")] Int32 ySpans,
            [DefaultArgument("2")] Int32 zSpans,
            [DefaultArgument("Autodesk.DesignScript.Geometry.TSplineInitialSymmetry.ByAxial(false, false, false)")] TSplineInitialSymmetry symmetry,
            [DefaultArgument("false")] Boolean inSmoothMode)
        {
            return Wrap(HostFactory.Factory.
                        TSplineSurfaceByBoxLengths(
                        Point.Unwrap(origin), width, length, height,
                        xSpans, ySpans, zSpans,
                        TSplineInitialSymmetry.Unwrap(symmetry), inSmoothMode));
        }

        // An overload of ByBoxLengths that places and orients the box by a coordinate system.
        public static TSplineSurface ByBoxLengths(
            [DefaultArgument("Autodesk.DesignScript.Geometry.CoordinateSystem.ByOrigin(0, 0, 0)")] CoordinateSystem cs,
            [DefaultArgument("1")] Double width,
            [DefaultArgument("1")] Double length,
            [DefaultArgument("1")] Double height,
            [DefaultArgument("2")] Int32 xSpans,
            [DefaultArgument("2")] Int32 ySpans,
            [DefaultArgument("2")] Int32 zSpans,
            [DefaultArgument("Autodesk.DesignScript.Geometry.TSplineInitialSymmetry.ByAxial(false, false, false)")] TSplineInitialSymmetry symmetry,
            [DefaultArgument("false")] Boolean inSmoothMode)
        {
            return Wrap(HostFactory.Factory.
                        TSplineSurfaceByBoxLengths(
                        CoordinateSystem.Unwrap(cs), width, length, height,
                        xSpans, ySpans, zSpans,
                        TSplineInitialSymmetry.Unwrap(symmetry), inSmoothMode));
        }

        /// <summary>
        /// Create a T-Spline box by two corner points inclusive of and encapsulating the cage's sides.
        /// </summary>
        /// <param name="lowPoint">The lower corner of the box (usually points 0, 0, 0)</param>
        /// <param name="highPoint">The upper corner of the box (usually points 1, 1, 1) where this point must be greater (in all dimen. X; Y; and Z) compared  to the input lowPoint.</param>
        /// <param name="xSpans">The number of spans to generate across the X axis</param>
        /// <param name="ySpans">The number of spans to generate across the Y axis</param>
        /// <param name="zSpans">The number of spans to generate across the Z axis</param>
        /// <param name="symmetry">The symmetry settings you wish to apply (axes to mirror across)</param>
        /// <param name="inSmoothMode">Should this be created in smooth mode?</param>
        /// <returns name="tSplineSurface"></returns>
        public static TSplineSurface ByBoxCorners(
            [DefaultArgument("Autodesk.DesignScript.Geometry.Point.ByCoordinates(0, 0, 0)")] Point lowPoint,
            [DefaultArgument("Autodesk.DesignScript.Geometry.Point.ByCoordinates(1, 1, 1)")] Point highPoint,
            [DefaultArgument("2")] Int32 xSpans,
            [DefaultArgument("2")] Int32 ySpans,
            [DefaultArgument("2")] Int32 zSpans,
            [DefaultArgument("Autodesk.DesignScript.Geometry.TSplineInitialSymmetry.ByAxial(false, false, false)")] TSplineInitialSymmetry symmetry,
            [DefaultArgument("false")] Boolean inSmoothMode)
        {
            return Wrap(HostFactory.Factory.
                        TSplineSurfaceByBoxCorners(Point.Unwrap(lowPoint), Point.Unwrap(highPoint),
                        xSpans, ySpans, zSpans,
                        TSplineInitialSymmetry.Unwrap(symmetry), inSmoothMode));
        }

        /// <summary>
        /// Create a T-Spline quadball by a center coordinate system Position, and a single radius.
        /// </summary>
        /// <param name="cs">The coordinate system to define the quadball's local z-axis and origin position.</param>
        /// <param name="radius">The radius of the sphere - poles are distance n/2.7071 where n = radius / 2, in which converges to 2.7071*2 (5.4142 or 5.4 in short).</param>
        /// <param name="spans">The number of spans to generate across the poles between the radius.</param>
        /// <param name="symmetry">The symmetry settings you wish to apply (axes to mirror across)</param>
        /// <param name="inSmoothMode">Should this be created in smooth mode?</param>
        /// <returns name="tSplineSurface"></returns>
        public static TSplineSurface ByQuadballCoordinateSystemRadius(
            [DefaultArgument("Autodesk.DesignScript.Geometry.CoordinateSystem.ByOrigin(0, 0, 0)")] CoordinateSystem cs,
            [DefaultArgument("1")] Double radius,
            [DefaultArgument("2")] Int32 spans,
            [DefaultArgument("Autodesk.DesignScript.Geometry.TSplineInitialSymmetry.ByAxial(false, false, false)")] TSplineInitialSymmetry symmetry,
            [DefaultArgument("false")] Boolean inSmoothMode)
        {
            return Wrap(HostFactory.Factory.
                        TSplineSurfaceByQuadballCoordinateSystemRadius(CoordinateSystem.Unwrap(cs),
                        radius, spans,
                        TSplineInitialSymmetry.Unwrap(symmetry), inSmoothMode));
        }

        /// <summary>
        /// Create a T-Spline quadball by a center point, and a Call radius.
        /// </summary>
        /// <param name="center">The center point of the sphere which the poles diverge from into eight sixth sections.</param>
        /// <param name="radius">The radius of the sphere - poles are distance n/2.7071 where n = radius / 2, in which converges to 2.7071*2 (5.4142 or 5.4 in short).</param>
        /// <param name="spans">The number of spans to generate across the poles between the radius.</param>
        /// <param name="symmetry">The symmetry settings you wish to apply (axes to mirror across)</param>
        /// <param name="inSmoothMode">Should this be created in smooth mode?</param>
        /// <returns name="tSplineSurface"></returns>
        public static TSplineSurface ByQuadballCenterRadius(
            [DefaultArgument("Autodesk.DesignScript.Geometry.Point.ByCoordinates(0, 0, 0)")] Point center,
            [DefaultArgument("1")] Double radius,
            [DefaultArgument("2")] Int32 spans,
            [DefaultArgument("Autodesk.DesignScript.Geometry.TSplineInitialSymmetry.ByAxial(false, false, false)")] TSplineInitialSymmetry symmetry,
            [DefaultArgument("false")] Boolean inSmoothMode)
        {
            return Wrap(HostFactory.Factory.
                        TSplineSurfaceByQuadballCenterRadius(Point.Unwrap(center),
                        radius, spans,
                        TSplineInitialSymmetry.Unwrap(symmetry), inSmoothMode));
        }

        /// <summary>
        /// Create a T-Spline surface by a Dynamo (Design Script) NURBS surface and uniformly approximate U and V directions.
        /// </summary>
        /// <param name="nurbsSurface">The Design Script NURBS surface to approximate.</param>
        /// <param name="uSpans">The number of spans to generate in the U (height axis).</param>
        /// <param name="vSpans">The number of spans to generate in the V (cross section axis).</param>
        /// <param name="uUseArcLen">Sample T-spline from arclength or knotvector</param>
        /// <param name="vUseArcLen">Sample T-spline from arclength or knotvector</param>
        /// <param name="inSmoothMode">Should this be created in smooth mode?</param>
        /// <returns name="tSplineSurface"></returns>
        public static TSplineSurface ByNurbsSurfaceUniform(NurbsSurface nurbsSurface,
            [DefaultArgument("8")] Int32 uSpans, [DefaultArgument("8")] Int32 vSpans,
            [DefaultArgument("true")] Boolean uUseArcLen,
            [DefaultArgument("true")] Boolean vUseArcLen,
            [DefaultArgument("false")] Boolean inSmoothMode)
        {
            return Wrap(HostFactory.Factory.TSplineSurfaceByNurbsSurfaceUniform(NurbsSurface.Unwrap(nurbsSurface), uSpans, vSpans, uUseArcLen, vUseArcLen, inSmoothMode));
        }

        /// <summary>
        /// Create a T-Spline surface by a Dynamo (Design Script) NURBS surface and preserve its curvature in U and V.
        /// </summary>
        /// <param name="nurbsSurface">The Design Script NURBS surface to approximate.</param>
        /// <param name="inSmoothMode">Should this be created in smooth mode?</param>
        /// <returns name="tSplineSurface"></returns>
        public static TSplineSurface ByNurbsSurfaceCurvature(NurbsSurface nurbsSurface, Boolean inSmoothMode = false)
        {
            return Wrap(HostFactory.Factory.TSplineSurfaceByNurbsSurfaceCurvature(NurbsSurface.Unwrap(nurbsSurface), inSmoothMode));
        }

        /// <summary>
        /// Create a plane constructed by extruding a profile curve along a given direction by a specified distance.
        /// In smooth mode, a T-Spline patch must be quadrilateral - therefore a profile curve must have four corner points before execution.
        /// Read more about T-Spline in Dynamo's Online help.
        /// </summary>
        public static TSplineSurface ByExtrude(Curve curve,
            [DefaultArgument("Autodesk.DesignScript.Geometry.Vector.ByCoordinates(0, 0, 1)")] Vector direction,
            Double frontDistance = 1.0, Double backDistance = 1.0,
            Int32 frontSpans = 1, Int32 backSpans = 0, Int32 profileSpans = 0,
            Boolean uniform = true, Boolean inSmoothMode = false)
        {
            return Wrap(HostFactory.Factory.TSplineSurfaceByExtrude(Curve.Unwrap(curve), Vector.Unwrap(direction),
                                                                    frontDistance, backDistance,
                                                                    frontSpans, backSpans, profileSpans,
                                                                    uniform, inSmoothMode));
        }

        /// <summary>
        /// Create a plane constructed by lofting profiles (Gregory) points via a T-Spline network of curves.
        /// </summary>
        public static TSplineSurface BySweep(Curve profile, Curve path, Boolean parallel = true,
            Int32 pathSpans = 1, Int32 profileSpans = 0, Boolean pathUniform = true, Boolean profileUniform = true,
            Boolean inSmoothMode = false)
        {
            return Wrap(HostFactory.Factory.TSplineSurfaceBySweep(Curve.Unwrap(profile), Curve.Unwrap(path),
                                                                  parallel, pathSpans, profileSpans,
                                                                  pathUniform, profileUniform, inSmoothMode));
        }

        /// <summary>
        /// Create a plane by revolving the profile curve (Gregory) points about the given axis via a rectilinear network aligned to the revolved profile control points.
        /// </summary>
        /// <param name="profile">The profile curve</param>
        /// <param name="axisOrigin">The origin of the revolution</param>
        /// <param name="axisDirection">The direction of the revolution</param>
        /// <param name="startAngle">The starting angle offset of the revolution</param>
        /// <param name="sweepAngle">The sweep angle of the revolution</param>
        /// <param name="radialSpans">How many segments along the revolution</param>
        /// <param name="axialSpans">How many segments along the extrusion</param>
        /// <param name="uniform"></param>
        /// <param name="symmetry"></param>
        /// <param name="inSmoothMode"></param>
        /// <returns name="surface">A revolved T-Spline surface</returns>
        public static TSplineSurface ByRevolve(Curve profile,
            [DefaultArgument("Autodesk.DesignScript.Geometry.Point.ByCoordinates(0, 0, 0)")] Point axisOrigin,
            [DefaultArgument("Autodesk.DesignScript.Geometry.Vector.ByCoordinates(0, 0, 1)")] Vector axisDirection,
            [DefaultArgument("0")] Double startAngle,
            [DefaultArgument("180")] Double sweepAngle,
            [DefaultArgument("16")] Int32 radialSpans,
            [DefaultArgument("0")] Int32 axialSpans,
            [DefaultArgument("true")] Boolean uniform,
            [DefaultArgument("Autodesk.DesignScript.Geometry.TSplineInitialSymmetry.ByAxial(false, false, false)")] TSplineInitialSymmetry symmetry,
            [DefaultArgument("false")] Boolean inSmoothMode)
        {
            return Wrap(HostFactory.Factory.TSplineSurfaceByRevolve(Curve.Unwrap(profile),
                                                                    Point.Unwrap(axisOrigin), Vector.Unwrap(axisDirection),
                                                                    startAngle, sweepAngle, radialSpans,
                                                                    axialSpans, uniform,
                                                                    TSplineInitialSymmetry.Unwrap(symmetry), inSmoothMode));
        }

        /// <summary>
        /// Create a T-Spline surface by a layout of curve(s).
        /// </summary>
        /// <param name="lines">The curves to connect/weld together into a surface.</param>
        /// <param name="maxFaceValence">The maximum number of sides for all faces (pushing over this would subdivide the face).</param>
        /// <param name="snappingTolerance">The distance between any two points to weld together; heuristically evaluated in X/Y/Z dimensions.</param>
        /// <param name="creaseOuterVertices">Should the outer-border vertices be creased? (Recommended, details border curvature minutiae in T-Spline to preserve Dynamo lines in NURBS.</param>
        /// <param name="inSmoothMode">Should this be generated as T-Spline "Smooth" surface by default.</param>
        public static TSplineSurface BuildFromLines(IEnumerable<Curve> lines,
            Int32 maxFaceValence = 4, Double snappingTolerance = 0.00001, Boolean creaseOuterVertices = true, Boolean inSmoothMode = false)
        {
            return Wrap(HostFactory.Factory.
                        TSplineSurfaceBuildFromLines(Curve.Unwrap(lines), maxFaceValence, snappingTolerance,
                                                     creaseOuterVertices, inSmoothMode));
        }

        /// <summary>
        /// Combine the selected T-Spline surfaces into a single surface.
        /// </summary>
        /// <param name="tSplineSurfaces">The T-Spline surfaces to combine.</param>
        /// <returns name="combined">The combined surface.</returns>
        public static TSplineSurface ByCombinedTSplineSurfaces(IEnumerable<TSplineSurface> tSplineSurfaces)
        {
            return Wrap(HostFactory.Factory.TSplineSurfaceByCombinedTSplineSurfaces(TSplineSurface.Unwrap(tSplineSurfaces)));
        }

        // Maps a null host to null instead of building an empty wrapper, so a failed host
        // operation surfaces as a null result.
        internal static TSplineSurface Wrap(ITSplineSurfaceEntity host)
        {
            return host != null ? new TSplineSurface(host) : null;
        }

        internal static TSplineSurface[] Wrap(ITSplineSurfaceEntity[] hosts)
        {
            // Method-group Select uses the single-host overload, so null elements become null. A
            // null array throws.
            return hosts.Select(Wrap).ToArray();
        }

        internal static TSplineSurface[][] Wrap(ITSplineSurfaceEntity[][] hosts)
        {
            // Each inner array is wrapped by the one-dimensional overload, so the nesting is kept.
            return hosts.Select(Wrap).ToArray();
        }

        internal static ITSplineSurfaceEntity Unwrap(TSplineSurface o)
        {
            // A null surface throws a NullReferenceException here. Unwrapping never returns null
            // for a non-null wrapper, though it can return null if the wrapper's host has another
            // type.
            return o.TSplineSurfaceEntity;
        }

        internal static ITSplineSurfaceEntity[] Unwrap(IEnumerable<TSplineSurface> o)
        {
            // The result is materialized right away, so the host receives a fixed array even when
            // the input is lazy.
            return o.Select(Unwrap).ToArray();
        }

        internal static ITSplineSurfaceEntity[] Unwrap(TSplineSurface[] o)
        {
            return o.Select(Unwrap).ToArray();
        }

        internal static ITSplineSurfaceEntity[][] Unwrap(TSplineSurface[][] o)
        {
            return o.Select(Unwrap).ToArray();
        }

        #region Object ToString() override

        /// <summary>
        /// Convert this T-Spline surface into its string representation.
        /// </summary>
        /// <returns></returns>
        public override String ToString()
        {
            // The builder comes from DesignScriptEntity rather than a new StringBuilder.
            StringBuilder s = DesignScriptEntity.GetBuilder();
            AppendTo(s);
            return s.ToString();
        }

        /// <summary>
        /// Appends the string representation of this T-Spline surface.
        /// </summary>
        internal override void AppendTo(StringBuilder builder)
        {
            // Each value is read from the host while formatting, so ToString costs one host call
            // per property and throws if the host is missing.
            builder.Add("TSplineSurface(VerticesCount = ", VerticesCount)
                .Add(", EdgesCount = ", EdgesCount)
                .Add(", FacesCount = ", FacesCount)
                .Add(", IsInBoxMode = ", IsInBoxMode)
                .Add(", IsExtractable = ", IsExtractable)
                .Add(", IsClosed = ", IsClosed)
                .Add(", IsWaterTight = ", IsWaterTight)
                .Add(", IsStandard = ", IsStandard)
                .Append(")");
        }

        #endregion
    }
}
