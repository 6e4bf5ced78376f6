using System;
using System.Collections.Generic;
using Autodesk.Revit.DB;

namespace FentaRel.Helpers
{
    /// <summary>
    /// Captures and restores every connector attachment on a Fabrication Part or MEP Curve
    /// around a mutation (union, void-add, void-remove): connected neighbors are pinned and
    /// disconnected on construction, then reconnected to the nearest connector of the target
    /// on Dispose.
    /// </summary>
    public sealed class SafeMutationContext : IDisposable
    {
        private readonly Document _doc;
        private readonly Element _target;
        private readonly List<NeighborSnapshot> _savedNeighbors = new List<NeighborSnapshot>();
        private bool _disposed;

        /// <param name="target">The element being mutated (Fabrication Part or MEP Curve)</param>
        /// <param name="doc">The Revit document</param>
        public SafeMutationContext(Element target, Document doc)
        {
            _doc = doc ?? throw new ArgumentNullException(nameof(doc));
            _target = target ?? throw new ArgumentNullException(nameof(target));

            // Disconnection happens in the constructor, so create this object before the mutation
            // starts and dispose it afterwards.
            CaptureAndDisconnect();
        }

        /// <summary>True when one or more neighbors were captured for roundtrip.</summary>
        public bool HasNeighbors => _savedNeighbors.Count > 0;

        /// <summary>Number of neighbors captured (for diagnostic logging by the caller).</summary>
        public int NeighborCount => _savedNeighbors.Count;

        /// <summary>
        /// Restore captured connections. Safe to call more than once (guarded).
        /// </summary>
        public void Dispose()
        {
            if (_disposed) return;
            _disposed = true;

            // Exceptions here are swallowed; neighbors that fail to reconnect stay disconnected
            // and may stay pinned, with no signal to the caller.
            try { ReconnectAndUnpin(); } catch { /* never propagate from cleanup */ }
        }

        /// <summary>Walk the target's connectors; for each live ref that isn't the target itself,
        /// snapshot the neighbor's pin/origin and disconnect.</summary>
        private void CaptureAndDisconnect()
        {
            ConnectorSet connectors = GetConnectors(_target);
            if (connectors == null) return;

            foreach (Connector conn in connectors)
            {
                if (!conn.IsConnected) continue;

                ConnectorSet refs = null;
                try { refs = conn.AllRefs; }
                catch { continue; }
                // One connector can hold several refs, and each one that is not the target becomes
                // its own snapshot.
                if (refs == null) continue;

                foreach (Connector other in refs)
                {
                    if (other?.Owner == null) continue;
                    if (other.Owner.Id == _target.Id) continue;  // skip self

                    // Pin neighbor before disconnect so it stays put while the target is edited.
                    bool wasPinnedBefore = false;
                    try
                    {
                        wasPinnedBefore = other.Owner.Pinned;
                        // Only neighbors that were unpinned get pinned here, so ReconnectAndUnpin
                        // never unpins a part the user had pinned.
                        if (!wasPinnedBefore) other.Owner.Pinned = true;
                    }
                    catch { /* unsupported category or param — fall through */ }

                    try { conn.DisconnectFrom(other); }
                    catch { /* non-fatal — worst case the part sits without one connection */ }

                    // The snapshot is saved even when DisconnectFrom fails; in that case the
                    // neighbor is still connected and gets skipped on restore.
                    _savedNeighbors.Add(new NeighborSnapshot
                    {
                        OwnerId = other.Owner.Id,
                        ConnectorId = other.Id,
                        OriginX = other.Origin?.X ?? 0,
                        OriginY = other.Origin?.Y ?? 0,
                        OriginZ = other.Origin?.Z ?? 0,
                        WasPinnedBefore = wasPinnedBefore
                    });
                }
            }
        }

        /// <summary>Walk the saved-neighbor set, find the target's nearest open connector,
        /// move it to the neighbor's saved origin, reconnect, restore prior pin state.</summary>
        private void ReconnectAndUnpin()
        {
            if (_savedNeighbors.Count == 0) return;

            ConnectorSet targetConns = GetConnectors(_target);
            var targetConnList = new List<Connector>();
            if (targetConns != null)
            {
                foreach (Connector c in targetConns) targetConnList.Add(c);
            }

            foreach (var snap in _savedNeighbors)
            {
                try
                {
                    Element neighbor = _doc.GetElement(snap.OwnerId);
                    if (neighbor == null) continue; // neighbor no longer exists

                    // Locate neighbor connector by saved id.
                    ConnectorSet neighborConns = GetConnectors(neighbor);
                    if (neighborConns == null) continue;
                    Connector neighborConn = null;
                    foreach (Connector c in neighborConns)
                    {
                        if (c.Id == snap.ConnectorId) { neighborConn = c; break; }
                    }
                    // A neighbor connector that is already connected again is skipped, so nothing
                    // is connected twice.
                    if (neighborConn == null || neighborConn.IsConnected) continue;

                    Connector nearest = NearestConnector(targetConnList, snap.OriginX, snap.OriginY, snap.OriginZ);
                    // The nearest connector is picked again for each snapshot, and one already
                    // used for an earlier neighbor is skipped instead of stealing it.
                    if (nearest == null || nearest.IsConnected) continue;

                    // The target connector is moved to where the neighbor's connector sat, so the
                    // two coincide before connecting.
                    try { nearest.Origin = new XYZ(snap.OriginX, snap.OriginY, snap.OriginZ); }
                    catch { /* origin not settable for this connector */ }

                    // ConnectAndCouple for fab-to-fab, straight ConnectTo for MEP curves.
                    bool moved = false;
                    try
                    {
                        // Fabrication coupling is tried first for every pair; if it throws, a
                        // plain ConnectTo is used instead.
                        Autodesk.Revit.DB.FabricationPart.ConnectAndCouple(_doc, nearest, neighborConn);
                        moved = true;
                    }
                    catch
                    {
                        try
                        {
                            nearest.ConnectTo(neighborConn);
                            moved = true;
                        }
                        catch { /* give up — neighbor stays disconnected */ }
                    }

                    // The neighbor is unpinned only when it was unpinned before and the reconnect
                    // worked; on failure it stays pinned.
                    if (moved && !snap.WasPinnedBefore)
                    {
                        try { neighbor.Pinned = false; } catch { }
                    }
                }
                catch
                {
                    // Per-neighbor failure is non-fatal.
                    continue;
                }
            }
        }

        /// <summary>Get connector set for a Fab Part, MEP Curve, or Family Instance (via its
        /// MEPModel). Returns null for anything else.</summary>
        private static ConnectorSet GetConnectors(Element e)
        {
            if (e == null) return null;
            try
            {
                if (e is Autodesk.Revit.DB.FabricationPart fab) return fab.ConnectorManager?.Connectors;
                if (e is MEPCurve mep) return mep.ConnectorManager?.Connectors;
                if (e is FamilyInstance fi) return fi.MEPModel?.ConnectorManager?.Connectors;
            }
            catch { }
            return null;
        }

        private static Connector NearestConnector(IList<Connector> conns, double x, double y, double z)
        {
            Connector best = null;
            double bestDist = double.MaxValue;
            foreach (Connector c in conns)
            {
                if (c?.Origin == null) continue;
                double dx = c.Origin.X - x, dy = c.Origin.Y - y, dz = c.Origin.Z - z;
                // Squared distance is enough for picking the minimum and avoids the square root.
                double d = dx * dx + dy * dy + dz * dz;
                if (d < bestDist) { bestDist = d; best = c; }
            }
            return best;
        }

        private struct NeighborSnapshot
        {
            public ElementId OwnerId;
            public int ConnectorId;
            public double OriginX, OriginY, OriginZ;
            public bool WasPinnedBefore;
        }
    }
}
