using System;
using System.Collections.Generic;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Mechanical;
using Autodesk.Revit.DB.Plumbing;
using Autodesk.Revit.DB.Electrical;

namespace FentaRel.Pcag
{
    public sealed class SystemGraph
    {
        /// <summary>
        /// 1/32 inch is 1/384 ft, about 0.0013 ft. It serves as the connector origin match
        /// distance, the size tolerance and the grid step for QuantizeOrigin.
        /// </summary>
        private const double ConnectorTolFeet = 0.0013020833333333333; // 1/32"

        private readonly Document _hostDoc;
        private readonly IList<PcagElementRecord> _records;
        private readonly Dictionary<ElementId, Document> _linkDocs;

        private Dictionary<PcagElementKey, List<PcagElementKey>> _adj;

        public List<PcagEdge> Edges { get; } = new List<PcagEdge>();

        public SystemGraph(Document hostDoc, IList<PcagElementRecord> records, Dictionary<ElementId, Document> linkDocs)
        {
            _hostDoc = hostDoc ?? throw new ArgumentNullException(nameof(hostDoc));
            _records = records ?? new List<PcagElementRecord>();
            _linkDocs = linkDocs ?? new Dictionary<ElementId, Document>();
        }

        public void Build()
        {
            // 1. HostedOn + LogicalSystem
            // Gather connector cache: origin key → list of (PcagElementKey owner, profile type, size, origin…)
            var cache = new Dictionary<long, List<ConnectorRef>>();

            foreach (var rec in _records)
            {
                // Records from a link whose document is absent from linkDocs are skipped entirely.
                // They get no edges and no cache entries.
                var doc = ResolveDoc(rec.Key.LinkInstanceId);
                if (doc == null) continue;
                var el = doc.GetElement(rec.Key.ElementId);
                if (el == null) continue;

                // HostedOn
                if (rec.HostElementId != null && rec.HostElementId != ElementId.InvalidElementId)
                {
                    var host = doc.GetElement(rec.HostElementId);
                    if (host != null)
                    {
                        Edges.Add(new PcagEdge
                        {
                            From = rec.Key,
                            To = new PcagElementKey(rec.Key.LinkInstanceId, host.Id, host.UniqueId),
                            Kind = PcagEdgeKind.HostedOn,
                        });
                    }
                }

                // LogicalSystem
                if (rec.LogicalSystem != null && rec.LogicalSystem != ElementId.InvalidElementId)
                {
                    var ls = doc.GetElement(rec.LogicalSystem);
                    if (ls != null)
                    {
                        Edges.Add(new PcagEdge
                        {
                            From = rec.Key,
                            To = new PcagElementKey(rec.Key.LinkInstanceId, ls.Id, ls.UniqueId),
                            Kind = PcagEdgeKind.LogicalSystem,
                        });
                    }
                }

                // ConnectorManager (cache)
                var cman = GetConnectorManager(el);
                if (cman == null) continue;
                // Gauge and material are read per part, not per connector, so every connector of
                // one element carries the same two ids. Non-fabrication elements read -1.
                int fabGauge = SafeFabPartGauge(el);
                int fabMat   = SafeFabPartMaterial(el);
                foreach (Connector c in cman.Connectors)
                {
                    if (c == null) continue;
                    var key = QuantizeOrigin(c.Origin);
                    if (!cache.TryGetValue(key, out var list))
                    {
                        list = new List<ConnectorRef>();
                        cache[key] = list;
                    }
                    list.Add(new ConnectorRef
                    {
                        Owner = rec.Key,
                        Origin = c.Origin,
                        Domain = c.Domain,
                        Shape = SafeShape(c),
                        Size = SafeSize(c),
                        Direction = SafeDirection(c),
                        IsFab = rec.IsFabricationPart,
                        FabGaugeId = fabGauge,
                        FabConnTypeId = SafeFabConnTypeId(c),
                        FabMaterialId = fabMat,
                    });
                }
            }

            // Connectors: 1/32" tolerance on origin
            foreach (var kv in cache)
            {
                // Pairwise check within one bucket and against the buckets of adjacent grid cells.
                // Each unordered pair is visited once (within a bucket j starts at i + 1, across
                // buckets only from the lower key), so each match adds one Connector edge in
                // From→To order.
                var list = kv.Value;
                for (int i = 0; i < list.Count; i++)
                {
                    var others = LaterCandidates(cache, kv.Key, list, i);
                    for (int j = 0; j < others.Count; j++)
                    {
                        var ca = list[i];
                        var cb = others[j];
                        // Two connectors on the same element share an owner key and never form an
                        // edge.
                        if (object.Equals(ca.Owner, cb.Owner)) continue;
                        // The bucket hash only groups candidates. The real distance test still
                        // decides the match, and two different grid cells could hash to the same
                        // key.
                        if (ca.Origin.DistanceTo(cb.Origin) > ConnectorTolFeet) continue;
                        // Match found → Connector edge
                        bool mismatch = ca.Domain != cb.Domain
                                        || ca.Shape != cb.Shape
                                        || Math.Abs(ca.Size - cb.Size) > ConnectorTolFeet;
                        Edges.Add(new PcagEdge
                        {
                            From = ca.Owner,
                            To = cb.Owner,
                            Kind = PcagEdgeKind.Connector,
                            Soft = mismatch,
                            Note = mismatch ? "connector_mismatch" : null,
                        });

                        // When both connectors belong to FabricationParts we
                        // additionally surface catalog drift (gauge, joint or
                        // material).
                        if (ca.IsFab && cb.IsFab)
                        {
                            if (FabConnectorsIncompatible(ca, cb))
                            {
                                Edges.Add(new PcagEdge
                                {
                                    From = ca.Owner,
                                    To = cb.Owner,
                                    Kind = PcagEdgeKind.FabricationConnectorMismatch,
                                    Soft = true,
                                    Note = FabMismatchReason(ca, cb),
                                });
                            }
                        }
                        else if (ca.IsFab != cb.IsFab)
                        {
                            // A FabricationPart joined to a non-fab element is
                            // the seam between design and fabrication content.
                            // Tagged once, without severity.
                            Edges.Add(new PcagEdge
                            {
                                From = ca.Owner,
                                To = cb.Owner,
                                Kind = PcagEdgeKind.FabricationDesignSeam,
                                Soft = false,
                                Note = "design_fab_seam",
                            });
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Returns true when two matched fabrication connectors disagree on
        /// at least one fab catalog axis: gauge, joint (body connector id)
        /// or material. An axis is only compared when both sides carry a
        /// positive catalog id.
        /// </summary>
        private static bool FabConnectorsIncompatible(ConnectorRef a, ConnectorRef b)
        {
            // Only flag when both sides have a positive fab catalog reading
            // on a given axis AND those readings differ. A zero or negative
            // reading means the part is a placeholder or the connector
            // carries no fab metadata — neither is drift.
            if (a.FabGaugeId > 0 && b.FabGaugeId > 0 && a.FabGaugeId != b.FabGaugeId) return true;
            if (a.FabConnTypeId > 0 && b.FabConnTypeId > 0 && a.FabConnTypeId != b.FabConnTypeId) return true;
            if (a.FabMaterialId > 0 && b.FabMaterialId > 0 && a.FabMaterialId != b.FabMaterialId) return true;
            return false;
        }

        /// <summary>
        /// Compact human-readable summary of the fab-axis drift between two
        /// matched fabrication connectors. Used as <see cref="PcagEdge.Note"/>.
        /// </summary>
        private static string FabMismatchReason(ConnectorRef a, ConnectorRef b)
        {
            // Uses the same three tests as FabConnectorsIncompatible, so every axis that triggered
            // the edge is named. For example: "fab_spec_drift gauge:3≠5,material:2≠7".
            var parts = new List<string>();
            if (a.FabGaugeId > 0 && b.FabGaugeId > 0 && a.FabGaugeId != b.FabGaugeId)
                parts.Add($"gauge:{a.FabGaugeId}≠{b.FabGaugeId}");
            if (a.FabConnTypeId > 0 && b.FabConnTypeId > 0 && a.FabConnTypeId != b.FabConnTypeId)
                parts.Add($"joint:{a.FabConnTypeId}≠{b.FabConnTypeId}");
            if (a.FabMaterialId > 0 && b.FabMaterialId > 0 && a.FabMaterialId != b.FabMaterialId)
                parts.Add($"material:{a.FabMaterialId}≠{b.FabMaterialId}");
            return parts.Count > 0 ? "fab_spec_drift " + string.Join(",", parts) : "fab_spec_drift";
        }

        /// <summary>
        /// Fabrication-system group detection. A fabrication system is the
        /// union of every fabrication part connected through the connector
        /// graph that shares the same service id. Connected elements that
        /// are not members are recorded as the system's <c>DesignBoundary</c>.
        ///
        /// Each returned <see cref="PcagFabricationSystem"/> carries the
        /// members with unmatched connectors in <c>OpenConnectors</c>.
        /// </summary>
        public List<PcagFabricationSystem> FabricationSystems()
        {
            // The adjacency is built once, from the Edges present at the first query. Build must
            // therefore finish before any query method is called.
            EnsureAdj();

            // Index records once to keep BFS lookups constant-time.
            var byKey = new Dictionary<PcagElementKey, PcagElementRecord>();
            var fabKeys = new List<PcagElementRecord>();
            foreach (var r in _records)
            {
                byKey[r.Key] = r;
                if (r.IsFabricationPart) fabKeys.Add(r);
            }

            var seen = new HashSet<PcagElementKey>();
            var systems = new List<PcagFabricationSystem>();

            // Seed BFS from every fab element that has not been visited yet.
            foreach (var seed in fabKeys)
            {
                if (seen.Contains(seed.Key)) continue;
                // A part with no positive service id never seeds a system. It can still become a
                // member when it is reached from another seed with the same id, but only if that
                // id matches.
                if (seed.ServiceId <= 0) continue; // skip parts with no service

                var sys = new PcagFabricationSystem
                {
                    ServiceId   = seed.ServiceId,
                    ServiceName = seed.ServiceName,
                    Discipline  = seed.Discipline,
                };
                // localSeen is per system, so one non-member can appear in the DesignBoundary of
                // several systems. The global seen only marks members, to stop reseeding.
                var localSeen = new HashSet<PcagElementKey>();
                var queue = new Queue<PcagElementKey>();
                queue.Enqueue(seed.Key);
                while (queue.Count > 0)
                {
                    var cur = queue.Dequeue();
                    if (!localSeen.Add(cur)) continue;
                    // Keys with no record, such as a neighbour from a link the caller did not
                    // pass, are dropped. They are neither members nor boundary.
                    if (!byKey.TryGetValue(cur, out var rec)) continue;
                    // Traversal continues only through members. A boundary element ends the walk,
                    // so two same-service runs joined by a non-member end up as separate systems.
                    bool isMemberHere = rec.IsFabricationPart && rec.ServiceId == sys.ServiceId;
                    if (isMemberHere)
                    {
                        sys.Members.Add(cur);
                        seen.Add(cur);
                        if (_adj.TryGetValue(cur, out var nbrs))
                            foreach (var n in nbrs) if (!localSeen.Contains(n)) queue.Enqueue(n);
                    }
                    else
                    {
                        // Record the boundary of the system.
                        sys.DesignBoundary.Add(cur);
                    }
                }

                // Open connectors: any member with an unmatched connector.
                foreach (var m in sys.Members)
                {
                    if (HasUnmatchedConnector(m)) sys.OpenConnectors.Add(m);
                }
                // Membership is never empty once the seed passes the service filter, since the
                // seed is always a member.
                if (sys.Members.Count > 0) systems.Add(sys);
            }
            return systems;
        }

        /// <summary>
        /// Returns connected components on the connector adjacency that
        /// contain &gt;=1 fab part and &gt;=1 non-fab element, i.e. runs
        /// where a non-fab element splits a fabrication spool.
        /// </summary>
        public List<List<PcagElementKey>> MixedSystemSpools()
        {
            EnsureAdj();
            var byKey = new Dictionary<PcagElementKey, PcagElementRecord>();
            foreach (var r in _records) byKey[r.Key] = r;

            var seenComp = new HashSet<PcagElementKey>();
            var spools = new List<List<PcagElementKey>>();
            // Depth-first flood over the whole connector adjacency. Each key lands in exactly one
            // component via seenComp.
            foreach (var r in _records)
            {
                if (seenComp.Contains(r.Key)) continue;

                var comp = new List<PcagElementKey>();
                bool hasFab = false, hasNonFab = false;
                var stack = new Stack<PcagElementKey>();
                stack.Push(r.Key);
                while (stack.Count > 0)
                {
                    var cur = stack.Pop();
                    if (!seenComp.Add(cur)) continue;
                    comp.Add(cur);
                    if (byKey.TryGetValue(cur, out var rec))
                    {
                        if (rec.IsFabricationPart) hasFab = true;
                        else hasNonFab = true;
                    }
                    if (_adj.TryGetValue(cur, out var nbrs))
                        foreach (var n in nbrs) if (!seenComp.Contains(n)) stack.Push(n);
                }
                // Components of one element are dropped even though a lone record can never carry
                // both flags.
                if (hasFab && hasNonFab && comp.Count > 1) spools.Add(comp);
            }
            return spools;
        }

        /// <summary>
        /// Returns the subset of edges that record fab-spec drift between two
        /// FabricationParts (gauge / joint / material mismatch), with the
        /// per-edge <see cref="PcagEdge.Note"/> naming the specific axes.
        /// </summary>
        public List<PcagEdge> FabConnectorMismatches()
        {
            var results = new List<PcagEdge>();
            foreach (var e in Edges)
            {
                if (e.Kind == PcagEdgeKind.FabricationConnectorMismatch)
                    results.Add(e);
            }
            return results;
        }

        /// <summary>
        /// Counts Connector edges that touch this key and compares them with the number of End and
        /// Curve connectors on the element.
        /// </summary>
        public bool HasUnmatchedConnector(PcagElementKey key)
        {
            int matchedCount = 0;
            foreach (var e in Edges)
            {
                if (e.Kind != PcagEdgeKind.Connector) continue;
                if (object.Equals(e.From, key) || object.Equals(e.To, key)) matchedCount++;
            }
            try
            {
                var doc = ResolveDoc(key.LinkInstanceId);
                var el  = doc?.GetElement(key.ElementId);
                var cm  = GetConnectorManager(el);
                // An element without a connector manager, or whose document cannot be resolved,
                // reports no open connectors.
                if (cm == null) return false;
                int total = 0;
                foreach (Connector c in cm.Connectors)
                    if (c != null && (c.ConnectorType == ConnectorType.End ||
                                      c.ConnectorType == ConnectorType.Curve))
                        total++;
                return matchedCount < total;
            }
            catch { return false; }
        }

        /// <summary>
        /// Runs = connected components of element keys whose
        /// <see cref="PcagElementRecord.PrimarySpace"/> equals the given Space.
        /// </summary>
        public List<List<PcagElementKey>> RunsThrough(PcagElementKey spaceKey)
        {
            EnsureAdj();
            // All element keys whose record's primary space = the given space.
            var inSpace = new HashSet<PcagElementKey>();
            foreach (var r in _records)
                if (object.Equals(r.PrimarySpace, spaceKey)) inSpace.Add(r.Key);

            var seenComp = new HashSet<PcagElementKey>();
            var runs = new List<List<PcagElementKey>>();
            foreach (var start in inSpace)
            {
                if (seenComp.Contains(start)) continue;
                var comp = new List<PcagElementKey>();
                var stack = new Stack<PcagElementKey>();
                stack.Push(start);
                while (stack.Count > 0)
                {
                    var cur = stack.Pop();
                    if (!seenComp.Add(cur)) continue;
                    // A key outside the space is marked seen but not added. The walk does not pass
                    // through it, so a run that leaves the space and re-enters is split into two
                    // runs.
                    if (!inSpace.Contains(cur)) continue;
                    comp.Add(cur);
                    if (_adj.TryGetValue(cur, out var nbrs))
                        foreach (var n in nbrs) if (!seenComp.Contains(n)) stack.Push(n);
                }
                if (comp.Count > 0) runs.Add(comp);
            }
            return runs;
        }

        public List<PcagElementKey> Neighbourhood(PcagElementKey seed, int maxHops)
        {
            EnsureAdj();
            var depth = new Dictionary<PcagElementKey, int>();
            var q = new Queue<PcagElementKey>();
            depth[seed] = 0;
            q.Enqueue(seed);
            while (q.Count > 0)
            {
                var cur = q.Dequeue();
                int d = depth[cur];
                // A node at maxHops is kept but not expanded. maxHops 0 returns just the seed, and
                // so does a seed with no connector edges.
                if (d >= maxHops) continue;
                if (!_adj.TryGetValue(cur, out var nbrs)) continue;
                foreach (var n in nbrs)
                {
                    // Breadth-first order means the first depth recorded is the shortest hop
                    // count, so later visits are skipped.
                    if (depth.ContainsKey(n)) continue;
                    depth[n] = d + 1;
                    q.Enqueue(n);
                }
            }
            return new List<PcagElementKey>(depth.Keys);
        }

        public List<PcagElementKey> CrossingFaces(PcagSpaceRecord space)
        {
            var result = new List<PcagElementKey>();
            if (space?.Outline == null) return result;
            foreach (var r in _records)
            {
                if (r.Bbox == null) continue;
                // Element bbox partially inside space outline AND also partially outside.
                bool minIn = OutlineContains(space.Outline, r.Bbox.Min);
                bool maxIn = OutlineContains(space.Outline, r.Bbox.Max);
                bool outlineOverlaps = OutlineOverlaps(space.Outline, r.Bbox);
                bool fullyIn = minIn && maxIn;
                // Reports element boxes that touch the space outline without having both corners
                // inside it, so they straddle or stick out of the outline. Touching only at a face
                // counts as overlap, because the comparisons are inclusive.
                if (outlineOverlaps && !fullyIn) result.Add(r.Key);
            }
            return result;
        }

        private void EnsureAdj()
        {
            if (_adj != null) return;
            _adj = new Dictionary<PcagElementKey, List<PcagElementKey>>();
            foreach (var e in Edges)
            {
                // Only Connector edges form the traversal graph. HostedOn, LogicalSystem and
                // fabrication-note edges are excluded.
                if (e.Kind != PcagEdgeKind.Connector) continue; // topology only
                Push(e.From, e.To);
                Push(e.To, e.From);
            }
        }

        private void Push(PcagElementKey a, PcagElementKey b)
        {
            if (!_adj.TryGetValue(a, out var list))
            {
                list = new List<PcagElementKey>();
                _adj[a] = list;
            }
            list.Add(b);
        }

        private Document ResolveDoc(ElementId linkId)
        {
            // A null or invalid link id means the host model. An unknown link id gives null, and
            // callers then skip the element.
            if (linkId == null || linkId == ElementId.InvalidElementId) return _hostDoc;
            return _linkDocs.TryGetValue(linkId, out var d) ? d : null;
        }

        private struct ConnectorRef
        {
            public PcagElementKey Owner;
            public XYZ Origin;
            public Domain Domain;
            public ConnectorProfileType Shape;
            public double Size;
            public FlowDirectionType Direction;
            public bool IsFab;
            public int FabGaugeId;
            public int FabConnTypeId;
            public int FabMaterialId;
        }

        private static ConnectorManager GetConnectorManager(Element e)
        {
            try
            {
                if (e is MEPCurve mc) return mc.ConnectorManager;
                if (e is FamilyInstance fi)
                {
                    if (fi.MEPModel != null) return fi.MEPModel.ConnectorManager;
                }
                if (e is FabricationPart fp) return fp.ConnectorManager;
            }
            catch { }
            return null;
        }

        /// <summary>
        /// Snaps each coordinate to the 1/32-inch grid and hashes the three integers into one
        /// bucket key. For example, X = 1.0 ft gives round(1.0 / 0.0013020833) = 768. Build
        /// compares each connector only with those in its own and adjacent cells, so the search
        /// stays within nearby buckets instead of across every pair.
        /// </summary>
        private static long QuantizeOrigin(XYZ p)
        {
            long qx = (long)Math.Round(p.X / ConnectorTolFeet);
            long qy = (long)Math.Round(p.Y / ConnectorTolFeet);
            long qz = (long)Math.Round(p.Z / ConnectorTolFeet);
            return HashCell(qx, qy, qz);
        }

        private static List<ConnectorRef> LaterCandidates(Dictionary<long, List<ConnectorRef>> cache, long key, List<ConnectorRef> list, int i)
        {
            var result = new List<ConnectorRef>();
            var p = list[i].Origin;
            long qx = (long)Math.Round(p.X / ConnectorTolFeet);
            long qy = (long)Math.Round(p.Y / ConnectorTolFeet);
            long qz = (long)Math.Round(p.Z / ConnectorTolFeet);
            var keys = new HashSet<long>();
            for (long dx = -1; dx <= 1; dx++)
                for (long dy = -1; dy <= 1; dy++)
                    for (long dz = -1; dz <= 1; dz++)
                    {
                        long nk = HashCell(qx + dx, qy + dy, qz + dz);
                        if (nk < key || !keys.Add(nk) || !cache.TryGetValue(nk, out var other)) continue;
                        for (int j = nk == key ? i + 1 : 0; j < other.Count; j++) result.Add(other[j]);
                    }
            return result;
        }

        private static long HashCell(long qx, long qy, long qz)
        {
            // The multiplications are meant to wrap. unchecked keeps them from throwing even if
            // the project is built with overflow checking on.
            unchecked
            {
                // FNV-1a-flavoured combine.
                long h = (long)1469598103934665603;
                h = (h ^ qx) * 1099511628211L;
                h = (h ^ qy) * 1099511628211L;
                h = (h ^ qz) * 1099511628211L;
                return h;
            }
        }

        private static ConnectorProfileType SafeShape(Connector c)
        {
            try { return c.Shape; }
            catch { return ConnectorProfileType.Invalid; }
        }
        private static double SafeSize(Connector c)
        {
            try
            {
                // Size is the diameter for round connectors and the width for rectangular and oval
                // ones, in feet. Any other shape, or a failed read, gives 0.
                if (c.Shape == ConnectorProfileType.Round) return c.Radius * 2.0;
                if (c.Shape == ConnectorProfileType.Rectangular) return c.Width;
                if (c.Shape == ConnectorProfileType.Oval) return c.Width;
            }
            catch { }
            return 0.0;
        }
        private static FlowDirectionType SafeDirection(Connector c)
        {
            try { return c.Direction; }
            catch { return FlowDirectionType.Bidirectional; }
        }

        // Fab catalog identifiers are int handles, cheap to compare.
        // Wrapped in try/catch so a missing or detached part reads as -1
        // instead of throwing.
        private static int SafeFabConnTypeId(Connector c)
        {
            try
            {
                var info = c.GetFabricationConnectorInfo();
                // -1 marks "no fab reading", which FabConnectorsIncompatible treats as not
                // comparable.
                return info != null ? (int)info.BodyConnectorId : -1;
            }
            catch { return -1; }
        }
        private static int SafeFabPartGauge(Element e)
        {
            try { if (e is FabricationPart fp) return fp.MaterialGauge; } catch { }
            return -1;
        }
        private static int SafeFabPartMaterial(Element e)
        {
            try { if (e is FabricationPart fp) return fp.Material; } catch { }
            return -1;
        }

        private static bool OutlineContains(Outline o, XYZ p)
        {
            return p.X >= o.MinimumPoint.X && p.X <= o.MaximumPoint.X
                && p.Y >= o.MinimumPoint.Y && p.Y <= o.MaximumPoint.Y
                && p.Z >= o.MinimumPoint.Z && p.Z <= o.MaximumPoint.Z;
        }
        private static bool OutlineOverlaps(Outline o, BoundingBoxXYZ bb)
        {
            return o.MaximumPoint.X >= bb.Min.X && o.MinimumPoint.X <= bb.Max.X
                && o.MaximumPoint.Y >= bb.Min.Y && o.MinimumPoint.Y <= bb.Max.Y
                && o.MaximumPoint.Z >= bb.Min.Z && o.MinimumPoint.Z <= bb.Max.Z;
        }
    }
}
