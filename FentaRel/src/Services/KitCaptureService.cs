/*
 * Turns a Revit selection into kit recipe steps. CaptureFromSelection filters the selected
 * elements, then OrderMembers arranges them either by walking connector adjacency or by position
 * along the axis of widest spread. Each ordered element becomes a pipe, ITM or RFA step. One
 * warnings list is passed through every helper and returned beside the serialized steps in the
 * JObject built by Result. Revit reads are wrapped in try/catch, so a failing read falls back to a
 * default value or a skip instead of aborting the whole capture.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace FentaRel.Services
{
    // ==========================================================
    //  KitCaptureService — "save kit" from Revit → KitRecipe JSON.
    //
    //  Reads the selected kit elements INTO the portable recipe shape produced by
    //  KitRecipeService.SerializeSteps.
    //
    //  Captures, by Revit element kind:
    //   • fabrication STRAIGHT  -> PipeStep  {serviceId, lengthFt = centerlineLength}
    //   • fabrication ITM part  -> ItmStep   {serviceId, (paletteIdx,buttonIdx) by NAME}
    //   • RFA valve/accessory   -> RfaStep   {familyName, typeName, typeMatch, size}
    //  Hangers are skipped (not kit members). Order = connection topology when the selection is
    //  one branch-free connected run (end elements = single-connected members), else a position
    //  sort along the run's dominant axis (with a warning to verify).
    // ==========================================================
    public static class KitCaptureService
    {
        // Returns { ok, steps:[SerializeSteps…], warnings:[…] }. `ids` = the active selection.
        public static JObject CaptureFromSelection(Document doc, ICollection<ElementId> ids)
        {
            // This list is handed to OrderMembers and each Capture* helper, so every message from
            // the run ends up in the single result.
            var warnings = new List<string>();
            var steps = new List<ChainStep>();
            if (doc == null || ids == null || ids.Count == 0)
                return Result(false, steps, new List<string>{ "Nothing selected — select the kit's parts (a connected run works best)." });

            // 1) Collect capturable members, skipping hangers + unsupported kinds (reported).
            var members = new List<Element>();
            foreach (var id in ids)
            {
                // An element that cannot be fetched is dropped silently, with no warning.
                Element el = null; try { el = doc.GetElement(id); } catch { }
                if (el == null) continue;
                if (el is FabricationPart fp)
                {
                    // IsFabHanger returns false when the category read throws, so such a part is
                    // kept as a member.
                    if (IsFabHanger(fp)) warnings.Add($"Skipped hanger (id {IdStr(el)}) — hangers are not kit members.");
                    else members.Add(el);
                }
                else if (el is FamilyInstance rfa)
                {
                    // GetEndConnectors returns an empty list for an instance with no MEPModel, so
                    // such instances are rejected here as well.
                    if (GetEndConnectors(rfa).Count == 0)
                        warnings.Add($"Skipped '{SafeLabel(el)}' (id {IdStr(el)}) — no MEP end connectors.");
                    else members.Add(el);
                }
                else warnings.Add($"Skipped '{SafeLabel(el)}' (id {IdStr(el)}) — only fabrication parts and RFA accessories can join a kit.");
            }
            // The warning about skipped elements gathered so far is kept, and a final explanatory
            // message is appended.
            if (members.Count == 0)
                return Result(false, steps, Merge(warnings,
                    "No capturable elements in the selection (need fabrication parts and/or RFA valves/accessories)."));

            // 2) Order members into connection order.
            var ordered = OrderMembers(members, warnings);

            // 3) Capture each in order.
            FabricationConfiguration cfg = null; try { cfg = FabricationConfiguration.GetFabricationConfiguration(doc); } catch { }
            // cfg may be null here; CaptureItm then cannot look up the service and falls back to a
            // name-only capture.
            foreach (var el in ordered)
            {
                if (el is FabricationPart fp)
                {
                    // If IsAStraight throws, the part is treated as a non-straight and goes
                    // through the ITM path.
                    bool straight = false; try { straight = fp.IsAStraight(); } catch { }
                    steps.Add(straight ? (ChainStep)CaptureStraight(fp, warnings) : CaptureItm(fp, cfg, warnings));
                }
                else if (el is FamilyInstance rfa)
                    steps.Add(CaptureRfa(rfa, warnings));
            }
            // Every ordered member adds exactly one step, so ok is true whenever filtering left
            // any member; warnings travel with a successful result too.
            return Result(steps.Count > 0, steps, warnings);
        }

        // Connection-ordered sequence. Selection that is one simple run (no member with more
        // than two selected neighbours; walk from a single-connected end reaches every member) is
        // walked end-to-end; anything else falls back to spatial position along the dominant axis.
        private static List<Element> OrderMembers(List<Element> members, List<string> warnings)
        {
            // Zero or one member needs no ordering and produces no warning.
            if (members.Count <= 1) return members;
            var memberIds = new HashSet<ElementId>(members.Select(m => m.Id));
            var byId = new Dictionary<ElementId, Element>();
            // The adjacency is undirected: both directions are added at each link, so a reference
            // seen from only one side still joins the pair.
            var adj = new Dictionary<ElementId, HashSet<ElementId>>();
            foreach (var m in members)
            {
                byId[m.Id] = m;
                adj[m.Id] = new HashSet<ElementId>();
            }
            foreach (var m in members)
                foreach (var c in GetEndConnectors(m))
                {
                    // Connectors that are unconnected or whose state cannot be read contribute no
                    // edges.
                    bool conn = false; try { conn = c.IsConnected; } catch { }
                    if (!conn) continue;
                    try
                    {
                        foreach (Connector r in c.AllRefs)
                        {
                            if (r == null) continue;
                            ElementId oid = null; try { oid = r.Owner?.Id; } catch { continue; }
                            // Self-references and links to elements outside the selection are
                            // ignored; the HashSet collapses several connectors between the same
                            // pair into one edge.
                            if (oid == null || oid == m.Id || !memberIds.Contains(oid)) continue;
                            adj[m.Id].Add(oid);
                            adj[oid].Add(m.Id);
                        }
                    }
                    catch { /* AllRefs unavailable on some connector types */ }
                }

            // The axis is computed once and serves both to pick the walk's start and to drive the
            // fallback sort.
            var axis = DominantAxis(members);
            List<Element> ordered = null;
            // Any member with three or more selected neighbours is a branch, so the walk is
            // skipped.
            if (!adj.Values.Any(s => s.Count > 2))
            {
                // A closed loop has no degree-one member, so ends is empty and the position
                // fallback is used.
                var ends = members.Where(m => adj[m.Id].Count == 1).ToList();
                if (ends.Count > 0)
                {
                    // The end with the lowest projection starts the walk, with ties broken by the
                    // ordinal Id string so the order is repeatable. For example, ends at x=0 and
                    // x=10 along X start at x=0.
                    Element start = ends.OrderBy(m => Projection(m, axis))
                                        .ThenBy(m => m.Id.ToString(), StringComparer.Ordinal).First();
                    ordered = new List<Element>();
                    var visited = new HashSet<ElementId>();
                    Element cur = start;
                    // The loop stops when it revisits a member or has no unvisited neighbour. In a
                    // simple path there is at most one unvisited neighbour.
                    while (cur != null && visited.Add(cur.Id))
                    {
                        ordered.Add(cur);
                        Element next = null;
                        foreach (var nid in adj[cur.Id])
                            if (!visited.Contains(nid)) { next = byId[nid]; break; }
                        cur = next;
                    }
                    // Two separate runs A-B and C-D pass the degree checks, but the walk from A
                    // reaches only 2 of 4 members, so the result is discarded.
                    if (ordered.Count != members.Count) ordered = null;
                }
            }
            if (ordered == null)
            {
                warnings.Add("Selection is not one connected run (branch, gap, loop, or unconnected member) — ordered by position along the run axis instead. Verify step order before saving the kit.");
                // Members without a centroid project to 0 and sort together.
                ordered = members.OrderBy(m => Projection(m, axis))
                                 .ThenBy(m => m.Id.ToString(), StringComparer.Ordinal).ToList();
            }
            return ordered;
        }

        // Basis axis (X, Y or Z) along which the member centroids spread the most.
        private static XYZ DominantAxis(List<Element> members)
        {
            var pts = members.Select(Centroid).Where(p => p != null).ToList();
            // With fewer than two locatable members there is no spread to compare, so X is used.
            if (pts.Count < 2) return XYZ.BasisX;
            double sx = pts.Max(p => p.X) - pts.Min(p => p.X);
            double sy = pts.Max(p => p.Y) - pts.Min(p => p.Y);
            double sz = pts.Max(p => p.Z) - pts.Min(p => p.Z);
            // Ties prefer X and then Y. For example, spreads of 5, 5 and 2 give X.
            if (sx >= sy && sx >= sz) return XYZ.BasisX;
            return sy >= sz ? XYZ.BasisY : XYZ.BasisZ;
        }

        private static double Projection(Element e, XYZ axis)
        {
            var c = Centroid(e);
            return c != null ? c.DotProduct(axis) : 0;
        }

        private static XYZ Centroid(Element e)
        {
            try
            {
                // The order of preference is point location, then the curve midpoint at normalized
                // parameter 0.5, then the bounding-box centre.
                if (e.Location is LocationPoint lp) return lp.Point;
                if (e.Location is LocationCurve lc) return lc.Curve.Evaluate(0.5, true);
                var bb = e.get_BoundingBox(null);
                if (bb != null) return (bb.Min + bb.Max) * 0.5;
            }
            catch { }
            return null;
        }

        // ---- captures ------------------------------------------------------------------

        private static ChainStep CaptureStraight(FabricationPart fp, List<string> warnings)
        {
            // A value of -1 marks an unreadable service id.
            int sid = -1; try { sid = fp.ServiceId; } catch { }
            double len = 0; try { len = fp.CenterlineLength; } catch { }   // INTERNAL_UNITS = feet
            // Zero, negative or unreadable lengths all become 1 ft.
            if (len <= 0) { warnings.Add($"Straight (id {IdStr(fp)}): centerline length unreadable — defaulted to 1 ft."); len = 1.0; }
            // Rounding is to four decimals; 10.123456 ft is stored as 10.1235.
            return new PipeStep { ServiceId = sid, LengthFt = Math.Round(len, 4) };
        }

        private static ChainStep CaptureItm(FabricationPart fp, FabricationConfiguration cfg, List<string> warnings)
        {
            int sid = -1; try { sid = fp.ServiceId; } catch { }
            string sname = null; try { sname = fp.ServiceName; } catch { }
            // A value of -1 marks an unresolved index. ConditionIdx is never set by this method.
            var step = new ItmStep { ServiceId = sid, ServiceName = sname, PaletteIdx = -1, ButtonIdx = -1, ConditionIdx = -1 };

            var names = NameCandidates(fp);
            FabricationService svc = null;
            try { if (cfg != null && sid >= 0) svc = cfg.GetService(sid); } catch { }
            // The part's own service name takes precedence; the configuration's name only fills a
            // blank.
            if (svc != null && string.IsNullOrEmpty(step.ServiceName))
                try { step.ServiceName = svc.Name; } catch { }

            if (svc != null && names.Count > 0)
            {
                int palettes = 0; try { palettes = svc.PaletteCount; } catch { }
                // The outer loop stops once any palette yields a match, so the first hit in
                // palette-then-button order wins, whatever the order of the candidates.
                for (int p = 0; p < palettes && step.PaletteIdx < 0; p++)
                {
                    // A palette whose button count cannot be read is skipped.
                    int btns = 0; try { btns = svc.GetButtonCount(p); } catch { continue; }
                    for (int b = 0; b < btns; b++)
                    {
                        FabricationServiceButton btn = null; try { btn = svc.GetButton(p, b); } catch { continue; }
                        if (btn?.Name == null) continue;
                        if (names.Any(n => string.Equals(n, btn.Name, StringComparison.OrdinalIgnoreCase)))
                        { step.PaletteIdx = p; step.ButtonIdx = b; step.ButtonName = btn.Name; break; }
                    }
                }
            }
            // With no match, ButtonName takes the first candidate (null if there are none) and
            // both indices stay -1.
            if (step.PaletteIdx < 0)
            {
                step.ButtonName = names.FirstOrDefault();
                // The message shows the numeric service id when the service name is missing.
                warnings.Add($"Fab part (id {IdStr(fp)}, '{step.ButtonName ?? "?"}', service '{step.ServiceName ?? sid.ToString()}'): " +
                             "no matching service button found — captured by name only. Pick the button in the kit editor before placing.");
            }
            return step;
        }

        private static ChainStep CaptureRfa(FamilyInstance fi, List<string> warnings)
        {
            string fam = null, typeName = null;
            try { fam = fi.Symbol?.Family?.Name; } catch { }
            try { typeName = fi.Symbol?.Name; } catch { }
            if (string.IsNullOrEmpty(fam)) warnings.Add($"RFA (id {IdStr(fi)}): family name unreadable — step will need manual editing.");

            double pipeIn = 0;
            foreach (var c in GetEndConnectors(fi))
            {
                // Radius is in feet, so doubling it and multiplying by 12 gives the diameter in
                // inches. A radius of 0.0625 ft becomes 1.5 in. The largest end connector wins.
                try { double d = c.Radius * 2 * 12; if (d > pipeIn) pipeIn = d; } catch { }
            }
            return new RfaStep
            {
                FamilyName = fam, TypeName = typeName,
                TypeMatch = RfaTypeMatch.Select,
                PipeSideSizeIn = pipeIn > 0 ? Math.Round(pipeIn, 3) : double.NaN, // NaN = no readable connector size
            };
        }

        // Candidate service-button names for a fab part: element name, its type's name + family
        // name, then the item-description params. Deduped, case-insensitive.
        private static List<string> NameCandidates(FabricationPart fp)
        {
            var list = new List<string>();
            // The local helper trims each name, drops blanks and "Default", and skips
            // case-insensitive duplicates, keeping the first-seen spelling and order.
            void Add(string s)
            {
                if (string.IsNullOrWhiteSpace(s)) return;
                s = s.Trim();
                if (string.Equals(s, "Default", StringComparison.OrdinalIgnoreCase)) return; // useless as a match key
                if (!list.Contains(s, StringComparer.OrdinalIgnoreCase)) list.Add(s);
            }
            // Candidate order only matters for the fallback ButtonName in CaptureItm, which takes
            // the first entry.
            try { Add(fp.Name); } catch { }
            try
            {
                if (fp.Document.GetElement(fp.GetTypeId()) is ElementType t)
                {
                    try { Add(t.Name); } catch { }
                    try { Add(t.FamilyName); } catch { }
                }
            }
            catch { }
            foreach (var pn in new[] { "Item Description", "Product Name" })
            {
                try
                {
                    // Parameters that are null or not string-typed add nothing.
                    var p = FFParamCompat.GetFF(fp, pn);
                    if (p != null && p.StorageType == StorageType.String) Add(p.AsString());
                }
                catch { }
            }
            return list;
        }

        private static bool IsFabHanger(FabricationPart fp)
        {
            try { return fp.Category != null && (BuiltInCategory)fp.Category.BuiltInCategory == BuiltInCategory.OST_FabricationHangers; }
            catch { return false; }
        }

        // End-type MEP connectors of any element kind (FabricationPart / FamilyInstance / MEPCurve).
        private static List<Connector> GetEndConnectors(Element e)
        {
            var list = new List<Connector>();
            try
            {
                ConnectorManager cm = null;
                // A FamilyInstance without an MEPModel gets no connector manager and yields an
                // empty list.
                if (e is FabricationPart fp) cm = fp.ConnectorManager;
                else if (e is FamilyInstance fi && fi.MEPModel != null) cm = fi.MEPModel.ConnectorManager;
                else if (e is MEPCurve mc) cm = mc.ConnectorManager;
                if (cm == null) return list;
                // Only End connectors are kept; other connector types are filtered out.
                foreach (Connector c in cm.Connectors)
                    if (c.ConnectorType == ConnectorType.End) list.Add(c);
            }
            catch { }
            return list;
        }

        /// <summary>
        /// Returns "?" when the Id cannot be read, so warning text can always be built.
        /// </summary>
        private static string IdStr(Element e) { try { return e.Id.ToString(); } catch { return "?"; } }
        private static string SafeLabel(Element e)
        {
            try { var n = e.Name; if (!string.IsNullOrEmpty(n)) return n; } catch { }
            // The label falls back from the element name to the category name, then to the CLR
            // type name, and finally to "element".
            try { return e.Category?.Name ?? e.GetType().Name; } catch { return "element"; }
        }

        private static List<string> Merge(List<string> warnings, string extra)
        {
            // Copies the list so the caller's list is left unchanged; a null list is treated as
            // empty.
            var l = new List<string>(warnings ?? new List<string>()); l.Add(extra); return l;
        }

        private static JObject Result(bool ok, List<ChainStep> steps, List<string> warnings)
        {
            var warr = new JArray();
            // A null warnings list yields an empty array.
            foreach (var w in warnings ?? new List<string>()) warr.Add(w);
            return new JObject
            {
                ["ok"] = ok,
                ["steps"] = KitRecipeService.SerializeSteps(steps),
                ["warnings"] = warr,
            };
        }
    }
}
