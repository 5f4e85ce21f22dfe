using System;
using System.Text;
using Autodesk.DesignScript.Geometry;
using Autodesk.DesignScript.Interfaces;
using Autodesk.DesignScript.Runtime;
using System.Linq;
using System.Collections.Generic;
using static Autodesk.DesignScript.Runtime.Scaling;


namespace Autodesk.DesignScript.Geometry
{
    /// <summary>
    /// Wrapper over an ISolidEntity. Lengths convert by scaleFactor, areas by its square and
    /// volumes by its cube.
    /// </summary>
    [ProtoGeometryGenerator.GenerateFromInterface(type: typeof(ISolidEntity), factoryType: typeof(IGeometryFactory))]
    public class Solid : Topology
    {
        #region host

        internal Solid(ISolidEntity host) : base(host)
        {
        }
        /// <summary>
        /// This is null when the host is not an ISolidEntity. Members that read it would then throw
        /// NullReferenceException.
        /// </summary>
        internal ISolidEntity SolidEntity => this.HostImpl as ISolidEntity;

        /// <summary>
        /// 面积
        /// </summary>
        [Scaling(ScalingDimensionEnum.Area)]
        public double Area
        {
            get
            {
                // Area scales with the square of the factor. For example, a host area of 2 with
                // scaleFactor 10 returns 200.
                return SolidEntity.Area  * Math.Pow(DesignScriptEntity.scaleFactor, 2);
            }
        }

        /// <summary>
        /// 体积
        /// </summary>
        [Scaling(ScalingDimensionEnum.Volume)]
        public double Volume
        {
            get
            {
                // Volume scales with the cube of the factor. For example, a host volume of 2 with
                // scaleFactor 10 returns 2000.
                return SolidEntity.Volume * Math.Pow(DesignScriptEntity.scaleFactor, 3);
            }
        }
        internal static void InitType()
        {
            RegisterHostType(typeof(ISolidEntity), (IGeometryEntity host) => new Solid(host as ISolidEntity));
        }

        /// <summary>
        /// Calculates the centroid of the solid
        /// </summary>
        public Point Centroid()
        {
            return Point.Wrap(SolidEntity.Centroid());
        }

        /// <summary>
        /// Performs a Boolean Union between this solid and another solid
        /// </summary>
        public Solid Union(Solid solid)
        {
            // solid must not be null, because Unwrap dereferences it.
            return Solid.Wrap(SolidEntity.Union(Solid.Unwrap(solid)));
        }

        /// <summary>
        /// Performs a Boolean Difference between this Solid and another Solid.
        /// </summary>
        /// <param name="other">the other Solid to remove from this one</param>
        public Solid Difference(Solid other)
        {
            return Solid.Wrap(SolidEntity.Difference(Solid.Unwrap(other)));
        }

        /// <summary>
        /// Performs a Boolean Difference between this Solid and others Solids.
        /// </summary>
        /// <param name="others">the other Solids to remove from this one</param>
        public Solid DifferenceAll(IEnumerable<Solid> others)
        {
            // others is turned into an array before the host call, so a lazy sequence is
            // enumerated exactly once.
            return Solid.Wrap(SolidEntity.DifferenceAll(Solid.Unwrap(others)));
        }

        /// <summary>
        /// Make the solid hollow.  The solid will be turned into a shell with internal and external sfaces having the values supplied.
        /// </summary>
        /// <param name="internalFaceThickness">Offset value for internal faces.</param>
        /// <param name="externalFaceThickness">Offset value for external faces.</param>
        public Solid ThinShell([Scaling(ScalingDimensionEnum.Length)]double internalFaceThickness = 1, [Scaling(ScalingDimensionEnum.Length)]double externalFaceThickness = 1)
        {
            // Both thicknesses are checked as passed, then divided by scaleFactor. The default of
            // 1 is one document unit, which is 0.1 in host units at scaleFactor 10.
            DesignScriptEntity.CheckArgsForAsmExtents(internalFaceThickness, externalFaceThickness);
            return Solid.Wrap(SolidEntity.ThinShell(internalFaceThickness / DesignScriptEntity.scaleFactor,externalFaceThickness / DesignScriptEntity.scaleFactor));
        }      
       
        /// <summary>
        /// Projects point, curve or wire onto the top and bottom surface of solid. The returned geometry can be 
        /// a single geometry or list of Points, Curves, Wires or invalid geometries. This operation always 
        /// returns two results, except in the case of a point which always returns a single point.
        /// </summary>
        /// <param name="geometryToProject">The geometry to project onto a solid.</param>
        /// <param name="projectDirection">The direction vector of the project.</param>
        public Geometry[] ProjectInputOnto(Geometry geometryToProject, Vector projectDirection)
        {
            return Geometry.Wrap(SolidEntity.ProjectInputOnto(Geometry.Unwrap(geometryToProject),Vector.Unwrap(projectDirection)));
        }

        /// <summary>
        /// Fillets the edges of a solid by a given radius value
        /// </summary>
        /// <param name="edges">list of edges</param>
        /// <param name="radius">value above 0</param>
        /// <returns name="solid">Solid</returns>
        public Solid Fillet(IEnumerable<Edge> edges, [Scaling(ScalingDimensionEnum.Length)] double radius)
        {
            // The radius is checked before conversion, then divided by scaleFactor. For example, 5
            // at scaleFactor 10 reaches the host as 0.5.
            DesignScriptEntity.CheckArgsForAsmExtents(radius);
            // Scale the length :
            return Solid.Wrap(SolidEntity.Fillet(Edge.Unwrap(edges), radius / DesignScriptEntity.scaleFactor));
        }

        /// <summary>
        /// Chamfer the edges of a solid by a given radius value
        /// </summary>
        /// <param name="edges">list of edges</param>
        /// <param name="offset">value above 0</param>
        /// <returns name="solid">Solid</returns>
        public Solid Chamfer(IEnumerable<Edge> edges, [Scaling(ScalingDimensionEnum.Length)] double offset)
        {
            // The offset is checked before conversion, then divided by scaleFactor in the same way
            // as the fillet radius.
            DesignScriptEntity.CheckArgsForAsmExtents(offset);
            // Scale the length :
            return Solid.Wrap(SolidEntity.Chamfer(Edge.Unwrap(edges), offset / DesignScriptEntity.scaleFactor));

        }

        [AllowRankReductionAttribute]
        public Solid[] Separate()
        {
            return Solid.Wrap(SolidEntity.Separate());
        }


        /// <summary>
        /// Repair a solid, fixing and/or removing entities that are too small, have nonmanifold boundaries 
        /// or faces that intersect, and return a repaired solid or a list of solid and surface objects.
        /// </summary>
        public Geometry Repair()
        {
            return Geometry.Wrap(SolidEntity.Repair());
        }

        #region static constructors/methods
        /// <summary>
        /// A valid solid result constructed from a series of connected surfaces.
        /// </summary>
        /// <param name="facesOfSolid">surfaces of solid.</param>
        /// <returns name="solid">Solid</returns>
        public static Solid ByJoinedSurfaces(IEnumerable<Surface> facesOfSolid)
        {
            return Solid.Wrap(HostFactory.Factory.SolidByJoinedSurfaces(Surface.Unwrap(facesOfSolid)));
        }
        /// <summary>
        /// Create loft solid through multiple cross sections.
        /// The formation of loft is ordered as input cross sections.
        /// </summary>
        /// <param name="crossSections">Mutually exclusive curves defining solid.</param>
        /// <returns name="loftSolid">Solid from loft.</returns>
        public static Solid ByLoft(IEnumerable<Curve> crossSections)
        {
            return Solid.Wrap(HostFactory.Factory.SolidByLoft(Curve.Unwrap(crossSections)));
        }

        /// <summary>
        /// Create loft solid through multiple cross sections, and following guide curves.
        /// The formation of loft is ordered as input cross sections, and each guide curve lies such that all cross sections intersects with it.
        /// </summary>
        /// <param name="crossSections"> Mutually exclusive curves to define loft solid. </param>
        /// <param name="guideCurves"> Guide curves intersecting all cross sections. </param>
        /// <returns name="loftSolid">Solid from loft.</returns>
        public static Solid ByLoft(IEnumerable<Curve> crossSections, IEnumerable<Curve> guideCurves)
        {
            return Solid.Wrap(HostFactory.Factory.SolidByLoft(Curve.Unwrap(crossSections), Curve.Unwrap(guideCurves)));
        }
        /// <summary>
        /// Create ruled Loft Solid through closed PolyCurves along with a flag option for delete and auto repair.
        /// The Ruled Loft formation is ordered as input cross sections.
        /// </summary>
        /// <param name="crossSections"> List of multiple closed polycurves to define Ruled Loft Solid. </param>
        /// <param name="checkAndRepair"> Geometry errors detect and resolved using this flag. When on, this method calls for Check and Repair; and when off, not. </param>
        /// <returns name="ruledLoftSolid">Solid from ruled loft.</returns>
        public static Solid ByRuledLoft(IEnumerable<PolyCurve> crossSections, bool checkAndRepair = true)
        {
            // checkAndRepair is passed through unchanged, and its default is on.
            return Solid.Wrap(HostFactory.Factory.SolidByRuledLoft(PolyCurve.Unwrap(crossSections), checkAndRepair));
        }

        [IsVisibleInDynamoLibrary(false)]
        [IsObsolete("solid_bysweep_deprecated", typeof(Properties.Resources))]
        [Obsolete("This method is deprecated and will be removed in a future version of Dynamo. Use SolidBySweep(ICurveEntity profile, ICurveEntity path, bool cutEndOff) instead")]
        public static Solid BySweep(Curve profile, Curve path)
        {
            // A C# call with only profile and path binds to this obsolete overload, not to the one
            // below. C# prefers the candidate that needs no default argument, so reaching the
            // newer overload takes an explicit cutEndOff.
            return Solid.Wrap(HostFactory.Factory.SolidBySweep(Curve.Unwrap(profile), Curve.Unwrap(path)));
        }
        /// <summary>
        /// Create solid by sweeping profile perpendicularly through a path.
        /// </summary>
        /// <param name="profile">A profile curve used to sweep the solid.</param>
        /// <param name="path">A path curve through which the profile curve slides.</param>
        /// <param name="cutEndOff">Boolean value that cuts the end off</param>
        /// <returns name="sweptSolid">Solid by Sweep</returns>
        public static Solid BySweep(Curve profile, Curve path, bool cutEndOff = false)
        {
            return Solid.Wrap(HostFactory.Factory.SolidBySweep(Curve.Unwrap(profile), Curve.Unwrap(path), cutEndOff));
        }

        /// <summary>
        /// Create solid by sweep2 which is sweep of profile along two rail curves, one a path curve to guide the profile along and the other a constraint curve to adjust twist of profile.
        /// </summary>
        /// <param name="path"> A curve to guide profile along. </param>
        /// <param name="guideRail"> A rail curve to adjust twist of profile. </param>
        /// <param name="profile"> Curves used to sweep the solid. </param>
        /// <returns name="sweptSolid">Solid from sweep2</returns>
        public static Solid BySweep2Rails(Curve path, Curve guideRail ,Curve profile)
        {
            return Solid.Wrap(HostFactory.Factory.SolidBySweep2Rails(Curve.Unwrap(path),Curve.Unwrap(guideRail), Curve.Unwrap(profile)));
        }

        /// <summary>
        /// Create revolve solid.
        /// </summary>
        /// <param name="profile">Profile curve to revolve solid.</param>
        /// <param name="axisOrigin">Origin of revolve axis.</param>
        /// <param name="axisDirection">Direction of revolve axis.</param>
        /// <param name="startAngle">Starting angle of revolve solid.</param>
        /// <param name="sweepAngle">Ending angle of revolve solid.</param>
        /// <returns name="revolveSolid">Solid from revolve.</returns>
        public static Solid ByRevolve(
            Curve profile,
            [Autodesk.DesignScript.Runtime.DefaultArgument("Autodesk.DesignScript.Geometry.Point.ByCoordinates(0, 0, 0)")] Point axisOrigin,
            [Autodesk.DesignScript.Runtime.DefaultArgument("Autodesk.DesignScript.Geometry.Vector.ByCoordinates(0, 0, 1)")] Vector axisDirection,
            double startAngle = 0.0, double sweepAngle = 180.0)
        {
            // Angles are not lengths, so they pass through without the scale factor. The defaults
            // are 0 and 180.
            return Solid.Wrap(HostFactory.Factory.SolidByRevolve(Curve.Unwrap(profile), Point.Unwrap(axisOrigin), Vector.Unwrap(axisDirection), startAngle, sweepAngle));
        }

        /// <summary>
        /// Union passed in Solids.
        /// </summary>
        /// <param name="solids">Array of input Solids.</param>
        /// <returns name="solid">A single unioned solid.</returns>
        public static Solid ByUnion(IEnumerable<Solid> solids)
        {
            return Solid.Wrap(HostFactory.Factory.SolidByUnion(Solid.Unwrap(solids)));
        }
        #endregion

        #region internal

        internal static Solid Wrap(ISolidEntity host)
        {
            // The as cast returns null instead of throwing when the object built for the host is
            // not a Solid.
            return Geometry.Wrap(host) as Solid;
        }
        internal static Solid[] Wrap(ISolidEntity[] hosts)
        {
            return hosts.Select(Solid.Wrap).ToArray();
        }
        internal static Solid[][] Wrap(ISolidEntity[][] hosts)
        {
            // Each row binds to the single-array overload.
            return hosts.Select(Solid.Wrap).ToArray();
        }
        internal static ISolidEntity Unwrap(Solid o)
        {
            // o must not be null because it is dereferenced directly.
            return o.SolidEntity;
        }
        internal static ISolidEntity[] Unwrap(IEnumerable<Solid> o)
        {
            // ToArray forces a single enumeration. A null sequence throws ArgumentNullException
            // from Select.
            return o.Select(Solid.Unwrap).ToArray();
        }
        internal static ISolidEntity[] Unwrap(Solid[] o)
        {
            return o.Select(Solid.Unwrap).ToArray();
        }
        internal static ISolidEntity[][] Unwrap(Solid[][] o)
        {
            return o.Select(Solid.Unwrap).ToArray();
        }
        #endregion

        public override string ToString()
        {
            // Returns fixed text without reading the host.
            return "Solid";
        }

        internal override void AppendTo(StringBuilder builder)
        {
            builder.Append("Solid");
        }
        #endregion
    }
}
