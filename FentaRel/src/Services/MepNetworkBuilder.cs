/*
 * Groups MEP elements into connected networks by walking connector links breadth-first, and
 * assigns each member a node identity. BuildAll collects every fabrication part and MEP curve in
 * the document and starts a walk from each one not yet reached, sharing one visited set so an
 * element joins only one network; BuildFromElement walks from one seed with a fresh set. Each walk
 * reuses any identity already stored on an element through MepNetworkStorage, fills in run,
 * network, system, role, neighbour and connector-origin data, and can write the identity back to
 * unstamped elements. Each network it builds holds a single run.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB;
using FentaRel.Models;

namespace FentaRel.Services
{
    /// <summary>
    /// Walks physical connectivity (via Revit's ConnectorManager AllRefs) to discover
    /// MEP networks and propagate shared identity. Networks are derived from connector
    /// chains — not authored.
    /// </summary>
    public sealed class MepNetworkBuilder
    {
        private readonly Document _doc;
        /// <summary>
        /// When true, BuildFromSeed writes the computed identity to each member that has no stored
        /// entity yet; elements that are already stamped are not rewritten here.
        /// </summary>
        private readonly bool _stampUnstamped;
        /// <summary>
        /// This value is passed to MepNetworkStorage.Write, which hands it to the identity's Touch
        /// call; null falls back to the default text.
        /// </summary>
        private readonly string _writtenBy;

        public MepNetworkBuilder(Document doc, bool stampUnstamped = false, string writtenBy = "MepNetworkBuilder")
        {
            _doc = doc ?? throw new ArgumentNullException(nameof(doc));
            _stampUnstamped = stampUnstamped;
            _writtenBy = writtenBy ?? "MepNetworkBuilder";
        }

        /// <summary>
        /// Build all networks in the document. If stampUnstamped was passed at construction,
        /// elements that don't already carry FentaRel_MepNodeIdentity get one written.
        /// </summary>
        public IList<MepNetwork> BuildAll()
        {
            // Only fabrication parts and MEP curves are seeds. Connectable family instances are
            // reached only through connectors, so an unconnected one forms no network in BuildAll.
            var allElements = CollectAllMepElements(_doc);
            var visited = new HashSet<ElementId>();
            var networks = new List<MepNetwork>();

            foreach (var seed in allElements)
            {
                // An element already taken by an earlier walk is skipped, so a run of five
                // connected duct segments yields one network, not five.
                if (visited.Contains(seed.Id)) continue;
                var network = BuildFromSeed(seed, visited);
                if (network != null) networks.Add(network);
            }

            return networks;
        }

        /// <summary>
        /// Build the network containing a specific seed element. Useful for selection-aware
        /// processing where the user has already picked elements.
        /// </summary>
        public MepNetwork BuildFromElement(Element seed)
        {
            if (seed == null) return null;
            // A seed that IsMepElement rejects, such as a family instance with no connector
            // manager, returns null.
            if (!IsMepElement(seed)) return null;
            // A fresh visited set is used, so repeated calls walk the whole network again and give
            // it new network, run and system guids each time.
            return BuildFromSeed(seed, new HashSet<ElementId>());
        }

        private MepNetwork BuildFromSeed(Element seed, HashSet<ElementId> visited)
        {
            var members = new List<Element>();
            var queue = new Queue<Element>();
            queue.Enqueue(seed);
            // Elements are marked visited when they are queued rather than when they are dequeued,
            // so an element reachable through two connectors is queued once.
            visited.Add(seed.Id);

            while (queue.Count > 0)
            {
                var cur = queue.Dequeue();
                members.Add(cur);

                foreach (var nb in GetConnectedNeighbors(cur))
                {
                    if (nb == null) continue;
                    if (visited.Contains(nb.Id)) continue;
                    // Non-MEP owners on the far side of a connector are neither included nor
                    // walked through, so the walk stops at them.
                    if (!IsMepElement(nb)) continue;
                    visited.Add(nb.Id);
                    queue.Enqueue(nb);
                }
            }

            if (members.Count == 0) return null;

            // System, network and run guids are new on every build; only NodeGuid can carry over
            // between builds, through stored identities.
            var systemGuid = ResolveSystemGuid(members[0]);
            var networkGuid = Guid.NewGuid();
            var runGuid = Guid.NewGuid();

            var identities = new Dictionary<ElementId, MepNodeIdentity>();
            foreach (var el in members)
            {
                // The first pass settles every member's NodeGuid so the second pass can look up
                // neighbour guids. A stored identity keeps its NodeGuid; otherwise a new one is
                // generated.
                var identity = MepNetworkStorage.Read(el) ?? new MepNodeIdentity();
                if (identity.NodeGuid == Guid.Empty) identity.NodeGuid = Guid.NewGuid();
                identities[el.Id] = identity;
            }

            var nodes = new List<MepNode>();
            foreach (var el in members)
            {
                var identity = identities[el.Id];
                // Run, network, system and role values are overwritten on every build, whatever
                // the stored identity held.
                identity.RunGuid = runGuid;
                identity.NetworkGuid = networkGuid;
                identity.SystemGuid = systemGuid;
                identity.Role = ResolveRole(el);
                // Neighbour guids come from the node guids assigned to the members above.
                identity.NeighborNodeGuids = GetConnectedNeighbors(el)
                    .Where(nb => identities.ContainsKey(nb.Id))
                    .Select(nb => identities[nb.Id].NodeGuid)
                    .ToList();
                // Origins are captured at build time as plain coordinates, in connector
                // enumeration order.
                identity.ConnectorOrigins = SnapshotConnectorOrigins(el);
                nodes.Add(new MepNode(el, identity));

                // Only unstamped elements are written, so an element with an older stored identity
                // keeps that stored version even though the in-memory identity was updated.
                if (_stampUnstamped && !MepNetworkStorage.IsStamped(el))
                {
                    MepNetworkStorage.Write(el, identity, _writtenBy);
                }
            }

            // All members go into one run, in breadth-first order from the seed.
            var run = new MepRun(runGuid, networkGuid, systemGuid, nodes);
            return new MepNetwork(networkGuid, systemGuid, new List<MepRun> { run });
        }

        private static List<Element> CollectAllMepElements(Document doc)
        {
            var list = new List<Element>();
            try
            {
                // There is one collector per class; if the second throws, the list keeps the
                // fabrication parts already added.
                list.AddRange(new FilteredElementCollector(doc).OfClass(typeof(FabricationPart)).Cast<Element>());
                list.AddRange(new FilteredElementCollector(doc).OfClass(typeof(MEPCurve)).Cast<Element>());
            }
            catch { /* swallow – walker will simply find nothing */ }
            return list;
        }

        private static bool IsMepElement(Element e)
        {
            if (e == null) return false;
            if (e is FabricationPart || e is MEPCurve) return true;
            // A family instance counts as MEP only when its MEP model exposes a connector manager.
            if (e is FamilyInstance fi) return fi.MEPModel?.ConnectorManager != null;
            return false;
        }

        /// <summary>
        /// Pull every connected-elsewhere element off an element's ConnectorManager.
        /// Skips unconnected connectors. The Owner of a Connector ref is the element
        /// on the other end.
        /// </summary>
        private static IEnumerable<Element> GetConnectedNeighbors(Element e)
        {
            if (e == null) yield break;
            ConnectorSet connectors = null;
            try
            {
                // Any exception while reading the connector set ends enumeration for this element
                // with no neighbours.
                if (e is FabricationPart fp) connectors = fp.ConnectorManager?.Connectors;
                else if (e is MEPCurve mc) connectors = mc.ConnectorManager?.Connectors;
                else if (e is FamilyInstance fi) connectors = fi.MEPModel?.ConnectorManager?.Connectors;
            }
            catch
            {
                yield break;
            }

            if (connectors == null) yield break;
            foreach (Connector c in connectors)
            {
                // Unconnected connectors are skipped before AllRefs is read.
                if (!c.IsConnected) continue;
                ConnectorSet refs = null;
                try { refs = c.AllRefs; } catch { continue; }
                if (refs == null) continue;
                foreach (Connector rc in refs)
                {
                    if (rc?.Owner == null) continue;
                    if (rc.Owner.Id == e.Id) continue; // self-connection guard
                    // A neighbour joined through two connectors is yielded twice. The visited set
                    // absorbs this during the walk, while NeighborNodeGuids keeps both entries.
                    yield return rc.Owner;
                }
            }
        }

        /// <summary>
        /// Returns a fresh Guid so callers can tell networks apart.
        /// </summary>
        private static Guid ResolveSystemGuid(Element seed)
        {
            return Guid.NewGuid();
        }

        private static NodeRole ResolveRole(Element e)
        {
            if (e == null) return NodeRole.Unknown;
            try
            {
                // Order matters: the hanger, tap, straight and coupling checks run before the
                // connector count, so a two-connector straight becomes Straight, not Elbow.
                if (e is FabricationPart fp)
                {
                    if (fp.IsAHanger()) return NodeRole.Hanger;
                    if (fp.IsATap()) return NodeRole.Tap;
                    if (fp.IsAStraight()) return NodeRole.Straight;
                    // Couplings are detected through the reflection helper, which returns false
                    // whenever it cannot answer, so such parts fall through to the connector
                    // count.
                    if (e.IsAUnionOrWeldCompat()) return NodeRole.Coupling;
                    // A fabrication part with three connectors that matched none of the checks
                    // above becomes Tee; one with zero or five connectors becomes Unknown.
                    var count = fp.ConnectorManager?.Connectors?.Size ?? 0;
                    switch (count)
                    {
                        case 2:  return NodeRole.Elbow;
                        case 3:  return NodeRole.Tee;
                        case 4:  return NodeRole.Cross;
                        case 1:  return NodeRole.Cap;
                        default: return NodeRole.Unknown;
                    }
                }
                if (e is MEPCurve) return NodeRole.Straight;
                if (e is FamilyInstance fi && fi.MEPModel != null)
                {
                    // Family instances with any count other than 2, 3 or 4, including 1, become
                    // Equipment, whereas a fabrication part with 1 becomes Cap.
                    var count = fi.MEPModel.ConnectorManager?.Connectors?.Size ?? 0;
                    switch (count)
                    {
                        case 2:  return NodeRole.Elbow;
                        case 3:  return NodeRole.Tee;
                        case 4:  return NodeRole.Cross;
                        default: return NodeRole.Equipment;
                    }
                }
            }
            catch { }
            return NodeRole.Unknown;
        }

        private static List<XyzSnap> SnapshotConnectorOrigins(Element e)
        {
            var snaps = new List<XyzSnap>();
            try
            {
                ConnectorSet connectors = null;
                if (e is FabricationPart fp) connectors = fp.ConnectorManager?.Connectors;
                else if (e is MEPCurve mc) connectors = mc.ConnectorManager?.Connectors;
                else if (e is FamilyInstance fi) connectors = fi.MEPModel?.ConnectorManager?.Connectors;
                if (connectors == null) return snaps;

                foreach (Connector c in connectors)
                {
                    var o = c.Origin;
                    // A null origin is recorded as (0, 0, 0), and an exception partway through
                    // returns the points gathered so far.
                    snaps.Add(new XyzSnap(o?.X ?? 0, o?.Y ?? 0, o?.Z ?? 0));
                }
            }
            catch { }
            return snaps;
        }
    }

    /// <summary>
    /// Looks up ElementHelper.IsAUnionOrWeld by reflection and returns false
    /// when it is unavailable or fails.
    /// </summary>
    internal static class FabricationPartCompat
    {
        public static bool IsAUnionOrWeldCompat(this Element e)
        {
            try
            {
                var t = typeof(FentaRel.Helpers.ElementHelper);
                if (t != null)
                {
                    // Only a public static method with this name is looked up; if GetMethod throws
                    // because several overloads match, the catch turns that into false.
                    var method = t.GetMethod("IsAUnionOrWeld", System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.Static);
                    if (method != null)
                    {
                        var result = method.Invoke(null, new object[] { e });
                        if (result is bool b) return b;
                    }
                }
            }
            catch { }
            return false;
        }
    }
}
