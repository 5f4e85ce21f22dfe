using System.Collections.Generic;
using Autodesk.DesignScript.Interfaces;

namespace Autodesk.DesignScript.Geometry
{
    /// <summary>
    /// Holds the geometry kernel's factory that the host hands in, the document's scale factor,
    /// and the entities whose kernel objects wait to be released on a constructing thread.
    /// </summary>
    public class HostFactory
    {
        private readonly List<DesignScriptEntity> pendingDisposals = new List<DesignScriptEntity>();

        public static HostFactory Instance { get; } = new HostFactory();

        /// <summary>
        /// The kernel's factory. The host sets it before any geometry is made.
        /// </summary>
        public static IGeometryFactory Factory { get; set; }

        /// <summary>
        /// Document units per kernel unit.
        /// </summary>
        public double ScaleFactor { get; set; } = 1.0;

        internal void MarkDSEntityForDisposal(DesignScriptEntity entity)
        {
            lock (pendingDisposals)
                pendingDisposals.Add(entity);
        }

        internal void clearPendingDisposals()
        {
            DesignScriptEntity[] entities;
            lock (pendingDisposals)
            {
                if (pendingDisposals.Count == 0)
                    return;
                entities = pendingDisposals.ToArray();
                pendingDisposals.Clear();
            }
            foreach (var entity in entities)
                entity.Dispose();
        }
    }
}
