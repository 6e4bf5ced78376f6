/*
 * Lets the user pick conduits in Revit, groups them into chains of conduits joined through
 * connectors, orders each chain's centrelines into one polyline and returns the strokes with
 * length, type and elevation data as JSON. WalkConduitChain gathers a chain and LineariseChain
 * puts its points in order. The two fabrication helpers list the loaded fabrication services with
 * their named buttons, and then the conditions of one button chosen by service id and
 * palette/button indexes. The three JSON-returning methods turn failures into an "ok": false
 * object with an error message instead of throwing.
 */
using System;
using System.Collections.Generic;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using Autodesk.Revit.UI.Selection;
using FabricationConduit = Autodesk.Revit.DB.Electrical.Conduit;
using FabricationConduitType = Autodesk.Revit.DB.Electrical.ConduitType;
using FabricationService = Autodesk.Revit.DB.FabricationService;
using FabricationServiceButton = Autodesk.Revit.DB.FabricationServiceButton;
using FentaRel.Services;
using Newtonsoft.Json.Linq;

namespace FentaRel.Commands
{
    public partial class FentaRelHubCommand : IExternalCommand
    {
        // ─── Electrical: pick conduit → routing spine ─────────────────────

        /// <summary>
        /// Pick one or more conduits, walk each one's connector chain
        /// (using <see cref="FabricationConduit.ConnectorManager"/> + AllRefs),
        /// and return the geometry as a JSON blob of spine strokes. The "chain" is
        /// every conduit transitively connected via connector arcs starting
        /// from the picked subset.
        /// </summary>
        private static JObject ElectricalPickConduitAsSpine(UIDocument uidoc)
        {
            // A null UIDocument and a null Document both give the same error object, so the caller
            // only has to check "ok".
            if (uidoc == null) return new JObject { ["ok"] = false, ["error"] = "No active document." };
            var doc = uidoc.Document;
            if (doc == null)
                return new JObject { ["ok"] = false, ["error"] = "No active document." };

            IList<Reference> picks;
            try
            {
                // PickObjects blocks until the user finishes. The filter decides what can be
                // selected, but the seed loop below still type-checks every picked element.
                picks = uidoc.Selection.PickObjects(
                    ObjectType.Element,
                    new ConduitPickFilter(),
                    "Pick one or more conduits (each chain becomes a spine). Press Enter / Esc when done.");
            }
            catch (Autodesk.Revit.Exceptions.OperationCanceledException)
            {
                // Esc raises OperationCanceledException. It is reported as success with a
                // "cancelled" flag so the caller can tell it apart from a real error.
                return new JObject { ["ok"] = true, ["cancelled"] = true };
            }
            catch (Exception ex)
            {
                return new JObject { ["ok"] = false, ["error"] = ex.Message };
            }
            // Finishing with nothing selected is treated the same as cancelling.
            if (picks == null || picks.Count == 0)
                return new JObject { ["ok"] = true, ["cancelled"] = true };

            // Walk each picked conduit's connector chain. Each chain
            // becomes one spine; multiple chains stay separate.
            var seeds = new List<FabricationConduit>();
            foreach (var r in picks)
            {
                // Picked elements that are not conduits are dropped silently. An error is returned
                // only if no conduit remains.
                if (doc.GetElement(r) is FabricationConduit c) seeds.Add(c);
            }
            if (seeds.Count == 0)
                return new JObject { ["ok"] = false, ["error"] = "Picked elements weren't conduits." };

            // BFS across connectors to collect each chain.
            var visited = new HashSet<long>();
            // The visited set is shared across seeds, so two picks on the same chain produce one
            // spine. For example, picking A and C of chain A–B–C marks A, B and C during A's walk,
            // so C is skipped.
            var chains = new List<List<FabricationConduit>>();
            foreach (var seed in seeds)
            {
                if (visited.Contains(seed.Id.Value)) continue;
                var chain = WalkConduitChain(doc, seed);
                if (chain.Count == 0) continue;
                foreach (var c in chain) visited.Add(c.Id.Value);
                chains.Add(chain);
            }

            var strokes = new JArray();
            double totalFt = 0.0;
            int chainConduitCount = 0;
            double sumZ = 0.0; int nZ = 0;
            string typeName = "";
            string familyName = "";
            double diameterIn = 0;
            foreach (var chain in chains)
            {
                var pts = LineariseChain(chain);
                if (pts.Count < 2) continue;
                var firstConduit = chain[0];
                // Every stroke point takes the Z of the first conduit's start point, which
                // flattens the chain. chain[0] is the seed, because WalkConduitChain adds its
                // start first.
                double chainZFt = firstConduit.Location is LocationCurve lc && lc.Curve != null
                    ? lc.Curve.GetEndPoint(0).Z : 0.0;
                sumZ += chainZFt; nZ++;
                var stroke = new JArray();
                foreach (var p in pts) stroke.Add(new JArray(p.X, p.Y, chainZFt));
                strokes.Add(stroke);
                // Length is summed over the ordered points with their real Z, in Revit's internal
                // feet. A sloped run therefore measures longer than its flattened stroke.
                for (int i = 0; i < pts.Count - 1; i++) totalFt += pts[i].DistanceTo(pts[i + 1]);
                chainConduitCount += chain.Count;
                // Type, family and diameter come only from the first chain that produced a stroke.
                // Later chains of another type are not reported.
                if (string.IsNullOrEmpty(typeName))
                {
                    var ct = doc.GetElement(firstConduit.GetTypeId()) as FabricationConduitType;
                    typeName = ct?.Name ?? "";
                    familyName = ct?.FamilyName ?? "";
                    // Diameter is stored in feet, so multiplying by 12 gives inches: 0.0625 ft
                    // becomes 0.75 in.
                    diameterIn = firstConduit.Diameter * 12.0;
                }
            }
            // The mean is over the chains that produced strokes: chains at 10 ft and 12 ft give
            // 11.
            double meanZ = nZ > 0 ? (sumZ / nZ) : 0.0;

            // levelId is taken from the first chain's seed conduit even if that chain produced no
            // stroke. It falls back to 0 when LevelId is null.
            return new JObject
            {
                ["ok"] = true,
                ["strokes"] = strokes,
                ["strokeCount"] = strokes.Count,
                ["chainConduitCount"] = chainConduitCount,
                ["totalFt"] = Math.Round(totalFt, 2),
                ["typeName"] = typeName,
                ["familyName"] = familyName,
                ["diameterIn"] = Math.Round(diameterIn, 3),
                ["sourceZFt"] = meanZ,
                ["levelId"] = chains.Count > 0
                    ? (chains[0][0].LevelId?.Value ?? 0L)
                    : ElementId.InvalidElementId.Value,
            };
        }

        /// <summary>
        /// BFS across the connector manager of each visited conduit; collect
        /// every neighbouring Conduit reachable through connectors. The
        /// returned list is the spine's chain in arbitrary order — the
        /// linearisation step in <see cref="LineariseChain"/> reorders.
        /// </summary>
        private static List<FabricationConduit> WalkConduitChain(Document doc, FabricationConduit start)
        {
            // This set is local to one walk. The caller keeps its own set to skip seeds that were
            // already reached.
            var visited = new HashSet<long>();
            var chain = new List<FabricationConduit>();
            // Visit is recursive, so call depth grows with the number of conduits in the chain.
            void Visit(FabricationConduit c)
            {
                if (c == null) return;
                if (visited.Contains(c.Id.Value)) return;
                visited.Add(c.Id.Value);
                chain.Add(c);
                if (c.ConnectorManager == null) return;
                foreach (Connector conn in c.ConnectorManager.Connectors)
                {
                    // Unconnected connectors have no neighbours to follow.
                    if (conn == null || !conn.IsConnected) continue;
                    foreach (Connector refConn in conn.AllRefs)
                    {
                        if (refConn == null) continue;
                        var owner = refConn.Owner;
                        // Skips references that point back to the conduit being visited.
                        if (owner == null || owner.Id == c.Id) continue;
                        // Conduits that connect directly are visited recursively. A fitting is
                        // crossed only one hop: its other conduits are visited, but the fitting is
                        // not added to the chain, and a fitting joined to another fitting is not
                        // followed.
                        if (owner is FabricationConduit nextConduit) Visit(nextConduit);
                        // Bend / coupling family instances expose their
                        // connectors through MEPModel. Walk into them too,
                        // then out again.
                        else if (owner is FamilyInstance fi
                                 && fi.MEPModel?.ConnectorManager != null)
                        {
                            foreach (Connector cc in fi.MEPModel.ConnectorManager.Connectors)
                            {
                                if (cc == null || !cc.IsConnected) continue;
                                foreach (var nr in cc.AllRefs)
                                {
                                    // Filters out the fitting's link back to the current conduit.
                                    // Every other conduit on the fitting is visited.
                                    if (nr is Connector nconn
                                        && nconn.Owner is FabricationConduit more
                                        && more.Id != c.Id)
                                    {
                                        Visit(more);
                                    }
                                }
                            }
                        }
                    }
                }
            }
            // start is added to the chain first, which the caller relies on for Z, type and level.
            Visit(start);
            return chain;
        }

        /// <summary>
        /// Order the per-conduit centrelines into a single polyline.
        /// Simple greedy: start at a free endpoint, then repeatedly pick
        /// the first unused conduit with an endpoint touching the current
        /// tail. Good enough for the typical 2-10 conduit chain the user
        /// picks; if the chain branches, the walk stops at the first branch
        /// it cannot continue from.
        /// </summary>
        private static List<XYZ> LineariseChain(IList<FabricationConduit> conduits)
        {
            // Build a list of (start, end) segments per conduit.
            var segments = new List<(XYZ a, XYZ b)>();
            // Helper: how many segment endpoints (including the segment's
            // own) touch this point? Endpoints near nothing else count 1
            // and are the chain ends.
            int CountAt(XYZ p)
            {
                // Counts endpoints within 0.05 ft of p, including the endpoint being tested. A
                // free chain end gives 1 and a butt joint gives 2. Joints are recognised only by
                // endpoint proximity, not by the connector links used to build the chain.
                int n = 0;
                foreach (var s in segments)
                {
                    if (s.a.DistanceTo(p) < 0.05) n++;
                    if (s.b.DistanceTo(p) < 0.05) n++;
                }
                return n;
            }
            foreach (var c in conduits)
            {
                var lc = c.Location as LocationCurve;
                // Conduits without a curve location add no segment.
                if (lc?.Curve == null) continue;
                segments.Add((lc.Curve.GetEndPoint(0), lc.Curve.GetEndPoint(1)));
            }
            if (segments.Count == 0) return new List<XYZ>();
            // A single conduit returns both endpoints in their stored direction.
            if (segments.Count == 1)
                return new List<XYZ>(new[] { segments[0].a, segments[0].b });

            // Pick the chain start: an endpoint touching no other conduit
            // (the chain end); fall back to seg[0].a if we can't find one
            // (closed loop).
            XYZ startPt = null;
            // The first free end found in list order wins, so which end of an open chain starts
            // the walk depends on the chain's order.
            foreach (var s in segments)
            {
                if (CountAt(s.a) == 1) { startPt = s.a; break; }
                if (CountAt(s.b) == 1) { startPt = s.b; break; }
            }
            // When every endpoint touches another, as in a closed loop, the walk starts at the
            // first segment's start point.
            if (startPt == null) startPt = segments[0].a;

            // Walk: at each step pick the first unused conduit with an
            // endpoint touching the tail, and move to its other endpoint.
            var used = new bool[segments.Count];
            var ordered = new List<XYZ> { startPt };
            var tail = startPt;
            // Each pass uses the first unused segment in list order that touches the tail. The
            // loop ends when none touches, and any unreached segments are dropped. Example: A
            // (0,0)–(10,0) and B (10,0)–(10,5) start at (0,0), land on (10,0), then on (10,5). The
            // loop always terminates because each pass marks one segment as used.
            while (true)
            {
                int best = -1; XYZ landing = null;
                for (int i = 0; i < segments.Count; i++)
                {
                    if (used[i]) continue;
                    if (segments[i].a.DistanceTo(tail) < 0.05)
                    { best = i; landing = segments[i].b; break; }
                    if (segments[i].b.DistanceTo(tail) < 0.05)
                    { best = i; landing = segments[i].a; break; }
                }
                if (best < 0) break;
                used[best] = true;
                ordered.Add(landing);
                tail = landing;
            }
            // Drop consecutive duplicates (within 0.05 ft) so the fit loop
            // doesn't see zero-length segments.
            var dedup = new List<XYZ> { ordered[0] };
            // Only points more than 0.05 ft from the last kept point are appended.
            for (int i = 1; i < ordered.Count; i++)
                if (ordered[i].DistanceTo(dedup[dedup.Count - 1]) > 0.05) dedup.Add(ordered[i]);
            return dedup;
        }

        /// <summary>
        /// Walks every palette and button of each loaded fabrication service and labels each named
        /// button through FabricationButtonCatalog. Services with no usable buttons are left out. A
        /// missing fabrication configuration returns success with an empty list. Failures on a
        /// single palette or button are skipped one by one so they don't abort the listing, and any
        /// other exception becomes an error result.
        /// </summary>
        private static JObject FabRackLoadedServices(Document doc)
        {
            if (doc == null) return new JObject { ["ok"] = false, ["error"] = "No active document." };
            var services = new JArray();
            try
            {
                var config = FabricationConfiguration.GetFabricationConfiguration(doc);
                if (config == null)
                    return new JObject
                    {
                        ["ok"] = true,
                        ["documentKey"] = RoutingDocumentKey(doc),
                        ["services"] = services,
                    };

                var loaded = LoadedFabricationServices.Get(config);
                foreach (var svc in loaded)
                {
                    if (svc == null) continue;
                    var buttonsArr = new JArray();
                    int paletteCount = 0;
                    // If PaletteCount throws, the count stays 0, the service ends up with no
                    // buttons and is omitted below.
                    try { paletteCount = svc.PaletteCount; } catch { /* property throws when not loaded */ }
                    for (int p = 0; p < paletteCount; p++)
                    {
                        int btnCount;
                        try { btnCount = svc.GetButtonCount(p); }
                        catch { continue; }
                        for (int b = 0; b < btnCount; b++)
                        {
                            FabricationServiceButton btn;
                            try { btn = svc.GetButton(p, b); }
                            catch { continue; }
                            // Buttons with blank names are left out, but the indexes of later
                            // buttons keep their true positions.
                            if (btn == null || string.IsNullOrWhiteSpace(btn.Name)) continue;
                            string kind = FabricationButtonCatalog.ClassifyRoutingKind(btn);
                            buttonsArr.Add(new JObject
                            {
                                ["paletteIdx"] = p,
                                ["buttonIdx"] = b,
                                ["name"] = btn.Name,
                                ["kind"] = kind,
                            });
                        }
                    }
                    // Services without any listed button are not added to the result.
                    if (buttonsArr.Count == 0) continue;
                    services.Add(new JObject
                    {
                        ["id"] = svc.ServiceId,
                        ["name"] = svc.Name ?? "",
                        ["buttons"] = buttonsArr,
                    });
                }
            }
            catch (Exception ex)
            {
                return new JObject { ["ok"] = false, ["error"] = ex.Message };
            }

            return new JObject
            {
                ["ok"] = true,
                ["documentKey"] = RoutingDocumentKey(doc),
                ["services"] = services,
            };
        }

        /// <summary>
        /// Looks up a button by the service id and palette/button indexes that
        /// FabRackLoadedServices reports, then lists the description of each of its conditions by
        /// index.
        /// </summary>
        private static JObject FabRackButtonConditions(Document doc, JObject p)
        {
            if (doc == null) return new JObject { ["ok"] = false, ["error"] = "No active document." };

            // Missing or null parameters become -1 and are rejected by the check below.
            int serviceId = p?["serviceId"]?.ToObject<int?>() ?? -1;
            int paletteIdx = p?["paletteIdx"]?.ToObject<int?>() ?? -1;
            int buttonIdx = p?["buttonIdx"]?.ToObject<int?>() ?? -1;
            if (serviceId < 0 || paletteIdx < 0 || buttonIdx < 0)
                return new JObject { ["ok"] = false, ["error"] = "Missing serviceId/paletteIdx/buttonIdx." };

            var arr = new JArray();
            try
            {
                var config = FabricationConfiguration.GetFabricationConfiguration(doc);
                if (config == null) return new JObject { ["ok"] = false, ["error"] = "No fab configuration." };

                var loaded = LoadedFabricationServices.Get(config);
                FabricationService svc = null;
                // Takes the first loaded service whose ServiceId matches.
                foreach (var s in loaded) if (s.ServiceId == serviceId) { svc = s; break; }
                if (svc == null) return new JObject { ["ok"] = false, ["error"] = "Service not loaded." };

                // Unlike the listing method, GetButton is not guarded here. If it throws, the
                // outer catch turns the exception into an error result.
                var btn = svc.GetButton(paletteIdx, buttonIdx);
                if (btn == null) return new JObject { ["ok"] = false, ["error"] = "Button not found." };

                int count = 0;
                // If ConditionCount throws, the result is success with an empty conditions list.
                try { count = btn.ConditionCount; } catch { /* unsupported on some services */ }
                for (int i = 0; i < count; i++)
                {
                    string desc = "";
                    // A description that fails to load becomes an empty string, so the entry still
                    // appears and the indexes stay aligned with the button's conditions.
                    try { desc = btn.GetConditionDescription(i) ?? ""; } catch { /* skip */ }
                    arr.Add(new JObject { ["index"] = i, ["description"] = desc });
                }
            }
            catch (Exception ex)
            {
                return new JObject { ["ok"] = false, ["error"] = ex.Message };
            }
            return new JObject { ["ok"] = true, ["conditions"] = arr };
        }
    }
}
