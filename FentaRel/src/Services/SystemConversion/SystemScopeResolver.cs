using System;
using System.Collections.Generic;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Electrical;
using Autodesk.Revit.DB.Mechanical;
using Autodesk.Revit.DB.Plumbing;
using FentaRel.Services;

namespace FentaRel.Services.SystemConversion
{
    /// <summary>
    /// Resolves a Revit MEPSystem element to the element set the fabrication
    /// converter would have to convert, by walking the system's elements and traversing
    /// its connectors.
    /// </summary>
    public sealed class SystemScopeResolver
    {
        private readonly Document _doc;

        public SystemScopeResolver(Document doc)
        {
            _doc = doc ?? throw new ArgumentNullException(nameof(doc));
        }

        /// <summary>
        /// Enumerate every mechanical and piping MEPSystem element in the document.
        /// Other systems are skipped. Returns an empty list when no such systems exist;
        /// errors are swallowed rather than thrown.
        /// </summary>
        public IList<SystemSummary> ListSystems()
        {
            var results = new List<SystemSummary>();
            try
            {
                var collector = new FilteredElementCollector(_doc)
                    .OfClass(typeof(MEPSystem));

                foreach (Element el in collector)
                {
                    // This guard also skips anything the class filter returns that is not an
                    // MEPSystem.
                    if (el is not MEPSystem sys) continue;

                    string domain;
                    if (sys is MechanicalSystem) domain = "Duct";
                    else if (sys is PipingSystem) domain = "Pipe";
                    else if (sys is ElectricalSystem) continue;  // skip electrical at the resolver boundary
                    else continue;

                    var summary = new SystemSummary { Domain = domain };
                    // Each property is read in its own try block, so one failed read leaves only
                    // that field at its default and the summary is still listed.
                    try { summary.SystemId = el.Id.Value; } catch { }
                    try { summary.Name = el.Name; } catch { }
                    try
                    {
                        var typeId = el.GetTypeId();
                        var t = _doc.GetElement(typeId) as MEPSystemType;
                        if (t != null) summary.Classification = t.SystemClassification.ToString();
                    }
                    catch { /* leave null */ }

                    try { summary.HasDesignParts = sys.HasDesignParts; } catch { }
                    try { summary.HasFabricationParts = sys.HasFabricationParts; } catch { }
                    try { summary.IsMultipleNetwork = sys.IsMultipleNetwork; } catch { }
                    try { summary.IsEmpty = sys.IsEmpty; } catch { }
                    try { summary.NetworkCount = sys.GetPhysicalNetworksNumber(); } catch { }

                    // Network element counts: fabrication parts versus design elements.
                    try
                    {
                        // Elements in the network set that are not FabricationPart are counted as
                        // design, whatever their category.
                        var netSet = GetNetworkSet(sys);
                        if (netSet != null)
                        {
                            foreach (Element ne in netSet)
                            {
                                if (ne == null) continue;
                                if (ne is FabricationPart) summary.FabCount++;
                                else summary.DesignCount++;
                            }
                        }
                    }
                    catch { }
                    try
                    {
                        // This counts MEPSystem.Elements, not the network set, so it can differ
                        // from DesignCount plus FabCount.
                        summary.TerminalCount = sys.Elements != null ? sys.Elements.Size : 0;
                    }
                    catch { }

                    results.Add(summary);
                }
            }
            catch
            {
                // Defensive: listing must not throw.
            }
            return results;
        }

        /// <summary>
        /// Walk the MEPSystem network and connector graph and return the elements of the
        /// system, classified as convertible, already fabricated, or excluded. Returns an
        /// empty SystemScope when mepSystemId is null, and one carrying only the id when
        /// the MEPSystem element cannot be located in the document.
        /// </summary>
        public SystemScope Resolve(ElementId mepSystemId)
        {
            var scope = new SystemScope();

            if (mepSystemId == null) return scope;

            MEPSystem sys = null;
            try { sys = _doc.GetElement(mepSystemId) as MEPSystem; } catch { }

            // The id is taken from the argument because there is no system element to read it
            // from.
            if (sys == null)
            {
                // Leave SystemName and Domain null; carry the id forward.
                try { scope.SystemId = mepSystemId.Value; } catch { }
                return scope;
            }

            long targetId = 0;
            try { targetId = sys.Id.Value; } catch { }
            // If reading the id fails, targetId stays 0. The walk then follows only peers with no
            // system.
            scope.SystemId = targetId;

            try { scope.SystemName = sys.Name; } catch { }

            Domain expectedDomain;
            if (sys is MechanicalSystem)
            {
                scope.Domain = "Duct";
                expectedDomain = Domain.DomainHvac;
            }
            else if (sys is PipingSystem)
            {
                scope.Domain = "Pipe";
                expectedDomain = Domain.DomainPiping;
            }
            else
            {
                // Other systems are not handled by the converter; return a scope with the
                // id set but no members.
                return scope;
            }

            // Seed from Revit's own network model (DuctNetwork/PipingNetwork) plus
            // MEPSystem.Elements; the connector walk below extends the set.
            var visited = new HashSet<long>();
            var queue = new Queue<Element>();
            try
            {
                var netSet = GetNetworkSet(sys);
                if (netSet != null)
                    foreach (Element ne in netSet)
                        Enqueue(ne, visited, queue);
            }
            catch { }
            // Elements reached from both seeds are deduplicated by the visited set.
            try
            {
                if (sys.Elements != null)
                    foreach (Element el in sys.Elements) Enqueue(el, visited, queue);
            }
            catch { }

            // The system's base equipment is not converted; record the reason and keep it
            // in the walk so its connections are followed.
            try
            {
                var baseEq = sys.BaseEquipment;
                if (baseEq != null)
                {
                    long beId = 0;
                    try { beId = baseEq.Id.Value; } catch { }
                    // An id of 0 means reading the id failed. Such an entry is not recorded, and
                    // Enqueue drops the element too.
                    if (beId != 0)
                    {
                        // The exclusion is recorded before the walk so Classify leaves this entry
                        // untouched. The equipment is still enqueued so parts attached to it
                        // through connectors are reached.
                        scope.ExcludedByDoctrine[beId] =
                            "System base equipment; the design-to-fabrication converter does not convert mechanical equipment. It stays design and connections are maintained.";
                    }
                    Enqueue(baseEq, visited, queue);
                }
            }
            catch { }

            while (queue.Count > 0)
            {
                var current = queue.Dequeue();
                Classify(current, scope);
                // Classify runs before WalkConnectors so that an element reached only through
                // connectors is still bucketed. Base equipment keeps its exclusion reason because
                // Classify returns early for ids already in ExcludedByDoctrine.
                WalkConnectors(current, targetId, expectedDomain, scope, visited, queue);
            }

            return scope;
        }

        /// <summary>
        /// Marks the element as visited (by Revit element id) and enqueues it for
        /// classification plus connector traversal. A repeat encounter is a no-op once the
        /// id is in the visited set, which keeps the walk bounded on cyclic networks.
        /// Null elements and invalid ids are silently dropped.
        /// </summary>
        private static void Enqueue(Element e, HashSet<long> visited, Queue<Element> queue)
        {
            if (e == null) return;
            long id = 0;
            try { id = e.Id.Value; } catch { }
            // An id of 0 marks a failed read. Dropping it means 0 can never enter visited or any
            // scope set.
            if (id == 0) return;
            // HashSet.Add returns false for a repeat id, so a duplicate encounter adds nothing to
            // the queue.
            if (!visited.Add(id)) return;
            queue.Enqueue(e);
        }

        /// <summary>
        /// Walks every connector on the current element. An unconnected end connector in the
        /// system's domain that belongs to the target system (or to none) increments
        /// scope.OpenEndCount. Every referenced connector that carries the target system id
        /// brings its owner into the queue; MEPSystem owners are skipped.
        /// </summary>
        private void WalkConnectors(Element current, long targetId, Domain expectedDomain,
            SystemScope scope, HashSet<long> visited, Queue<Element> queue)
        {
            var mgr = GetConnectorManager(current);
            if (mgr == null) return;

            ConnectorSet cset = null;
            try { cset = mgr.Connectors; } catch { }
            if (cset == null) return;

            foreach (Connector conn in cset)
            {
                if (conn == null) continue;

                // Open-end detection.
                try
                {
                    // Only End connectors in the system's own domain are considered, so curve
                    // connectors and other-domain connectors never count as open ends.
                    if (conn.ConnectorType == ConnectorType.End
                        && conn.Domain == expectedDomain
                        && !conn.IsConnected)
                    {
                        long sysId = SystemIdOf(conn);
                        // An open end counts when its connector has no system (id 0) or belongs to
                        // this system. Open ends belonging to a different system are not counted
                        // against this one.
                        if (sysId == 0 || sysId == targetId)
                            scope.OpenEndCount++;
                    }
                }
                catch { }

                ConnectorSet refs = null;
                try { refs = conn.AllRefs; } catch { }
                if (refs != null)
                {
                    foreach (Connector peer in refs)
                    {
                        if (peer == null) continue;
                        Element owner = null;
                        try { owner = peer.Owner; } catch { }
                        // System elements can own connectors in AllRefs. They are skipped so the
                        // walk stays on physical elements and never enqueues the system itself or
                        // another system.
                        if (owner is MEPSystem)
                            continue;
                        long ownerId = 0;
                        try { ownerId = owner.Id.Value; } catch { }
                        // Checking visited before testing the system id means each owner is
                        // enqueued at most once, even when several connectors reference it. This
                        // keeps the walk finite on looped networks.
                        if (ownerId == 0 || visited.Contains(ownerId)) continue;
                        long refSysId = SystemIdOf(peer);
                        // Only peers carrying this system's id are followed, so the walk stops at
                        // connections into other systems. Peers with no system (id 0) are not
                        // followed either.
                        if (refSysId == targetId)
                        {
                            visited.Add(ownerId);
                            queue.Enqueue(owner);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Decides which scope bucket an element belongs in: elements already recorded as
        /// excluded are left alone, FabricationParts go to AlreadyFabIds, flex ducts and flex
        /// pipes to ConvertibleIds and FlexOrTerminalIds, other convertible categories to
        /// ConvertibleIds, and everything else to ExcludedByDoctrine with a reason.
        /// </summary>
        private static void Classify(Element e, SystemScope scope)
        {
            if (e == null) return;
            long id = 0;
            try { id = e.Id.Value; } catch { }
            if (id == 0) return;

            // Anything already excluded, such as base equipment, keeps its original reason and is
            // not moved into another bucket.
            if (scope.ExcludedByDoctrine.ContainsKey(id)) return;

            bool isFabPart = false;
            try { isFabPart = e is FabricationPart; } catch { }
            if (isFabPart)
            {
                scope.AlreadyFabIds.Add(id);
                return;
            }

            long catId = 0;
            string catName = null;
            try
            {
                var cat = e.Category;
                if (cat != null)
                {
                    catId = cat.Id.Value;
                    catName = cat.Name;
                }
            }
            catch { }

            // Categories the converter does not convert.
            if (catId == MechanicalEquipmentCatId)
            {
                scope.ExcludedByDoctrine[id] = "Mechanical equipment; the design-to-fabrication converter does not convert it. It stays design and connections to converted parts are maintained.";
                return;
            }
            if (catId == AirTerminalCatId)
            {
                scope.ExcludedByDoctrine[id] = "Air terminals are not converted by design-to-fabrication; connections to converted duct are maintained.";
                return;
            }

            // Flex legs are convertible and also tracked in FlexOrTerminalIds.
            if (catId == FlexDuctCatId || catId == FlexPipeCatId)
            {
                scope.ConvertibleIds.Add(id);
                scope.FlexOrTerminalIds.Add(id);
                return;
            }

            if (ConvertibleCategoryIds.Contains(catId))
            {
                scope.ConvertibleIds.Add(id);
                return;
            }

            // Sprinklers / plumbing fixtures / anything else in design.
            scope.ExcludedByDoctrine[id] = ReasonForCategory(catId, catName);
        }

        private static string ReasonForCategory(long catId, string catName)
        {
            if (catId == SprinklerCatId)
                return "Sprinklers are not converted by the design-to-fabrication converter; the element stays design and connections are maintained.";
            if (catId == PlumbingFixtureCatId)
                return "Plumbing fixtures are not converted by the design-to-fabrication converter; the element stays design and connections are maintained.";
            // Unreadable or empty category names are shown as "(unknown)" so the message is never
            // blank.
            var label = string.IsNullOrEmpty(catName) ? "(unknown)" : catName;
            return $"Category '{label}' is outside the design-to-fabrication converter's scope; the element stays design and connections are maintained.";
        }

        private static ConnectorManager GetConnectorManager(Element e)
        {
            try
            {
                // Curves are tried first, then family instances through MEPModel, then fabrication
                // parts. The first non-null connector manager wins, and null means the element has
                // no connectors to walk.
                return (e as MEPCurve)?.ConnectorManager
                    ?? (e as FamilyInstance)?.MEPModel?.ConnectorManager
                    ?? (e as FabricationPart)?.ConnectorManager;
            }
            catch { return null; }
        }

        private static long SystemIdOf(Connector c)
        {
            try
            {
                var sys = c.MEPSystem;
                // An id of 0 stands for "no system". Callers compare against 0 to mean unassigned.
                return sys != null ? sys.Id.Value : 0;
            }
            catch { return 0; }
        }

        private static ElementSet GetNetworkSet(MEPSystem sys)
        {
            try
            {
                // Only mechanical and piping systems have a network set. Any other system type, or
                // a failed read, yields null.
                if (sys is MechanicalSystem m) return m.DuctNetwork;
                if (sys is PipingSystem p) return p.PipingNetwork;
            }
            catch { }
            return null;
        }

        /// <summary>
        /// This is built once per process. If reading MepCategories throws, the set stays empty and
        /// no category outside the flex and excluded cases is convertible.
        /// </summary>
        private static readonly HashSet<long> ConvertibleCategoryIds = BuildConvertibleCategoryIds();

        private static HashSet<long> BuildConvertibleCategoryIds()
        {
            var set = new HashSet<long>();
            try
            {
                // BuiltInCategory values cast to long equal Category.Id.Value, which is what
                // Classify compares against.
                foreach (BuiltInCategory bic in FabricationMapperService.MepCategories)
                    set.Add((long)bic);
            }
            catch { }
            return set;
        }

        /// <summary>
        /// These are built-in category id values compared against Category.Id.Value.
        /// </summary>
        private static readonly long MechanicalEquipmentCatId = -2001140L;
        private static readonly long FlexDuctCatId = -2008020L;
        private static readonly long FlexPipeCatId = -2008050L;
        private static readonly long AirTerminalCatId = -2008013L;
        private static readonly long SprinklerCatId = -2008099L;
        private static readonly long PlumbingFixtureCatId = -2001160L;
    }
}
