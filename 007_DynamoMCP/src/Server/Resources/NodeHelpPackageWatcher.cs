using System;
using Dynamo.Models;
using Dynamo.PackageManager;
using Dynamo.Engine;
using Dynamo.ViewModels;

namespace Dynamo.MCP.Server.Resources
{
    // Watches the Dynamo PackageLoader for loaded/removed package events and
    // invalidates the cross-session NodeHelpResourceProvider index when the set
    // of loaded packages changes. Without this, packages loaded later this
    // session would be missed by the node help index.
    internal static class NodeHelpPackageWatcher
    {
        /// <summary>
        /// One static subscription is shared process-wide, so Attach and Detach serialise on this
        /// lock.
        /// </summary>
        private static readonly object gate = new();
        private static PackageLoader? subscribedLoader;

        internal static void Attach(DynamoModel model)
        {
            try
            {
                // If the package manager extension is absent, the loader is null and any previous
                // subscription is still dropped.
                var loader = model is not null
                    ? DynamoModelExtensions.GetPackageManagerExtension(model)?.PackageLoader
                    : null;
                Attach(loader);
            }
            catch (Exception) { /* never break model init */ }
        }

        internal static void Attach(PackageLoader? loader)
        {
            lock (gate)
            {
                // Detaching first guarantees at most one loader is subscribed. It also means
                // re-attaching the same loader never adds a duplicate handler, which would
                // otherwise cause double invalidation.
                DetachLocked();
                // Attaching with null leaves the watcher detached, so it doubles as a reset.
                if (loader is null) return;

                loader.PackgeLoaded += OnPackagesChanged;   // sic — the SDK's event is spelled "Packge..."
                loader.PackageRemoved += OnPackagesChanged;
                subscribedLoader = loader;
            }
        }

        internal static void Detach()
        {
            lock (gate)
            {
                DetachLocked();
            }
        }

        private static void DetachLocked()
        {
            // The field is cleared before unsubscribing so that, even if removing a handler
            // throws, the watcher no longer considers that loader attached.
            var loader = subscribedLoader;
            subscribedLoader = null;
            if (loader is null) return;
            try
            {
                loader.PackgeLoaded -= OnPackagesChanged;
                loader.PackageRemoved -= OnPackagesChanged;
            }
            catch (Exception) { /* best effort */ }
        }

        // Pure invalidation: cheap, no reads, no rebuilds.
        private static void OnPackagesChanged(Package package)
        {
            // Both load and remove events only mark the index stale; the package argument is
            // ignored, so any change forces a full rebuild on next use.
            try { NodeHelpResourceProvider.InvalidateIndex(); }
            catch (Exception) { /* never break the Dynamo UI thread */ }
        }
    }
}
