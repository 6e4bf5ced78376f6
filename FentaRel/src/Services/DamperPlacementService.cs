/*
 * Finds where straight ducts pass through rated walls or rated floors and places a damper at each
 * such point, using either a fabrication-service button or a duct-accessory family type.
 * ListProducts gathers the candidate products. ScanWallCrossings or ScanFloorCrossings compare
 * rated host solids, taken from the model and its loaded links and moved into host coordinates,
 * against duct centerlines, and return RatedCrossing records. PlaceDampers takes those records
 * plus one chosen product per damper type, then creates, sizes, orients, centers and stamps one
 * element per crossing. Scanning only reads the document, while placement creates and moves
 * elements and calls Regenerate, so it needs an open transaction. Many Revit calls are wrapped in
 * try/catch, so a failing element, service or link is skipped rather than ending the run.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Structure;
using FentaRel.Helpers;
using FentaRel.Models;

namespace FentaRel.Services
{
    /// <summary>
    /// One-click fire-damper placement at every duct crossing of a rated wall
    /// or a rated floor/slab.
    ///
    /// Two product sources:
    ///   • ITM — fabrication-service buttons (FabricationPart.Create, then
    ///           connector size + orientation). A button qualifies when its
    ///           Name classifies to a damper type.
    ///   • RFA — DuctAccessory family symbols whose family + type name
    ///           classify to a damper type.
    ///
    /// A crossing is a segment of a duct centerline that runs inside a wall
    /// with a rating code (FR / FSR / SR), or through a rated floor. Walls and
    /// floors are matched in the current model AND in linked models, with the
    /// link transform applied to their geometry.
    /// </summary>
    public class DamperPlacementService
    {
        /// <summary>
        /// The only document read or changed. Linked documents are reached through its
        /// RevitLinkInstance elements, and every crossing point and placement is in its
        /// coordinates.
        /// </summary>
        private readonly Document _doc;

        public DamperPlacementService(Document doc)
        {
            _doc = doc;
        }

        // ─── 1. Product enumeration ──────────────────────────────────────

        /// <summary>
        /// Every damper-like product the current model can offer: ITM buttons
        /// of the loaded services (all services when none are loaded) and
        /// DuctAccessory RFA family types that Name-match the damper
        /// classifier, ordered by damper type, source, then display name.
        /// </summary>
        public List<DamperProduct> ListProducts()
        {
            // Both source blocks append here and sorting happens only at the end, so an exception
            // in one source leaves the other source's products intact.
            var all = new List<DamperProduct>();

            // ── ITM buttons ──
            try
            {
                // The whole ITM block sits in one try. When the model has no fabrication
                // configuration, or reading it throws, no ITM products are listed and the RFA scan
                // still runs.
                var cfg = FabricationConfiguration.GetFabricationConfiguration(_doc);
                if (cfg != null)
                {
                    foreach (var svc in SafeGetLoadedServices(cfg))
                    {
                        // Name and id fall back to empty and 0 when reading them throws; the
                        // service's buttons are still listed under those values.
                        string svcName = "";
                        long svcId = 0;
                        try { svcName = svc.Name ?? ""; } catch { }
                        try { svcId = svc.ServiceId; } catch { }

                        int paletteCount;
                        // A service whose palette count can't be read is skipped entirely. A
                        // palette whose button count fails, or a button that can't be fetched, is
                        // skipped on its own.
                        try { paletteCount = svc.PaletteCount; } catch { continue; }

                        for (int p = 0; p < paletteCount; p++)
                        {
                            int buttonCount;
                            try { buttonCount = svc.GetButtonCount(p); } catch { continue; }

                            for (int b = 0; b < buttonCount; b++)
                            {
                                FabricationServiceButton btn;
                                try { btn = svc.GetButton(p, b); } catch { continue; }
                                if (btn?.Name == null) continue;

                                // Only buttons whose name classifies to a damper type are kept.
                                // Palette and button indices are stored so ResolveItmButton can
                                // try the same slot first.
                                string dType = SleeveService.ClassifyDamperCorpus(btn.Name);
                                if (string.IsNullOrEmpty(dType)) continue;

                                all.Add(new DamperProduct
                                {
                                    Source = "itm",
                                    DamperType = dType,
                                    Display = "ITM · " + btn.Name + " (" + svcName + ")",
                                    ServiceId = svcId,
                                    ServiceName = svcName,
                                    PaletteIdx = p,
                                    ButtonIdx = b,
                                    ButtonName = btn.Name
                                });
                            }
                        }
                    }
                }
            }
            catch { /* fabrication configuration unavailable in this model */ }

            // ── RFA family symbols (DuctAccessory) ──
            try
            {
                // Every loaded family type is walked. The category test below reads the type's
                // family category, and a type whose family or category can't be read is skipped.
                var symbols = new FilteredElementCollector(_doc)
                    .OfClass(typeof(FamilySymbol))
                    .Cast<FamilySymbol>();

                foreach (var fs in symbols)
                {
                    BuiltInCategory bic;
                    try
                    {
                        var cat = fs.Family?.FamilyCategory;
                        if (cat == null) continue;
                        bic = (BuiltInCategory)ElementIdCompat.IntegerValueCompat(cat.Id);
                    }
                    catch { continue; }

                    if (bic != BuiltInCategory.OST_DuctAccessory) continue;

                    string famName = "";
                    string typeName = "";
                    try { famName = fs.Family?.Name ?? ""; } catch { }
                    try { typeName = fs.Name ?? ""; } catch { }

                    // The corpus is the family name, a space, then the type name, so a damper
                    // keyword in either name qualifies the type. SymbolId keeps the integer id
                    // that PlaceDampers turns back into an ElementId.
                    string dType = SleeveService.ClassifyDamperCorpus(famName + " " + typeName);
                    if (string.IsNullOrEmpty(dType)) continue;

                    all.Add(new DamperProduct
                    {
                        Source = "rfa",
                        DamperType = dType,
                        Display = "RFA · " + famName + " — " + typeName,
                        SymbolId = ElementIdCompat.IntegerValueCompat(fs.Id),
                        FamilyName = famName,
                        TypeName = typeName
                    });
                }
            }
            catch { }

            // Sorted by damper type, then by source ("itm" before "rfa"), then by display text
            // ignoring case, so all products of one damper type sit together.
            return all.OrderBy(d => d.DamperType)
                      .ThenBy(d => d.Source)
                      .ThenBy(d => d.Display, StringComparer.OrdinalIgnoreCase)
                      .ToList();
        }

        // ─── 2. Rated-assembly crossing scan ─────────────────────────────

        /// <summary>
        /// Scan duct crossings of rated walls. Reported crossings carry
        /// DamperType = FD (FR host) / FSD (FSR host) / SD (SR host).
        /// minZ/maxZ bound the working Z band (host-document feet); linked
        /// hosts pass through the link transform first.
        /// </summary>
        public List<RatedCrossing> ScanWallCrossings(double minZFt, double maxZFt,
                                                     Action<int, string, string> progress = null)
        {
            return Scan(minZFt, maxZFt, wantWalls: true, progress);
        }

        /// <summary>
        /// Scan duct crossings of rated floors/slabs (a duct passing through the
        /// slab). Reported crossings carry DamperType = FLOOR.
        /// </summary>
        public List<RatedCrossing> ScanFloorCrossings(double minZFt, double maxZFt,
                                                      Action<int, string, string> progress = null)
        {
            return Scan(minZFt, maxZFt, wantWalls: false, progress);
        }

        /// <summary>
        /// Shared body of both public scans. It collects rated hosts, then ducts, then existing
        /// damper centers, and for each duct tests every host solid, emitting one crossing per
        /// intersection segment. A duct through two rated hosts, or one host solid cut into several
        /// segments along it, therefore yields several crossings. It returns an empty list early
        /// when no hosts or no ducts fall in the band. progress receives a percent, a phase and a
        /// detail line.
        /// </summary>
        private List<RatedCrossing> Scan(double minZFt, double maxZFt, bool wantWalls,
                                         Action<int, string, string> progress)
        {
            void Progress(int pct, string phase, string detail = "")
                => progress?.Invoke(pct, phase, detail);

            var results = new List<RatedCrossing>();

            // ── Collect rated host solids (host model + linked, link-transformed) ──
            Progress(2, wantWalls ? "Collecting rated walls…" : "Collecting rated floors…");
            var hosts = wantWalls
                ? CollectRatedWalls(minZFt, maxZFt)
                : CollectRatedFloors(minZFt, maxZFt);
            if (hosts.Count == 0) return results;

            // ── Collect duct centerlines (host model) ──
            Progress(10, "Collecting ducts…");
            var ducts = CollectDucts(minZFt, maxZFt);
            if (ducts.Count == 0) return results;

            // ── Existing damper markers — crossings that already have one ──
            Progress(15, "Indexing existing dampers…");
            // Gathered once before the loop; each crossing is then flagged by its distance to
            // these points.
            var existing = CollectExistingDamperPoints();

            int total = ducts.Count;
            int done = 0;
            int lastPct = -1;

            foreach (var duct in ducts)
            {
                done++;
                // Ducts fill the 15–95 % band: with 200 ducts, the 100th reports 15 + 100*80/200 =
                // 55. The long cast keeps done*80 from overflowing int, and lastPct limits
                // callbacks to one per change of percent.
                int pct = 15 + (int)((long)done * 80 / total);
                if (pct != lastPct)
                {
                    Progress(pct, wantWalls ? "Scanning wall crossings…" : "Scanning floor crossings…",
                             done + " / " + total + " ducts · " + results.Count + " crossings");
                    lastPct = pct;
                }

                Line line = null;
                try { line = (duct.Location as LocationCurve)?.Curve as Line; }
                catch { }
                // Only ducts located by a straight line are tested; curved, point-located or
                // near-zero-length elements are skipped.
                if (line == null || line.Length < 0.0001) continue;

                var dir = line.Direction.Normalize();

                // Walls want HORIZONTAL runs (crossing the wall face); floors want
                // VERTICAL runs (crossing the slab).
                if (wantWalls && Math.Abs(dir.Z) > 0.5) continue;
                // Wall scans have already dropped runs steeper than 30° from horizontal (|Z| >
                // 0.5). Floor scans keep only runs within about 20° of vertical (|Z| ≥ 0.94), so a
                // run sloped between those limits is reported by neither scan.
                if (!wantWalls && Math.Abs(dir.Z) < 0.94) continue;

                BoundingBoxXYZ ductBB = null;
                try { ductBB = duct.get_BoundingBox(null); } catch { }

                foreach (var host in hosts)
                {
                    if (host.WorldSolid == null) continue;

                    // A cheap box test with a 1 ft margin runs before the solid intersection.
                    // BBoxesOverlap answers true when either box is missing, so such an element
                    // still reaches the exact test.
                    if (!BBoxesOverlap(ductBB, host.WorldBBox, 1.0))
                        continue;

                    SolidCurveIntersection inter = null;
                    try
                    {
                        // Returns the parts of the centerline lying inside the host solid. If the
                        // call throws, only this host is skipped for this duct.
                        inter = host.WorldSolid.IntersectWithCurve(line, new SolidCurveIntersectionOptions());
                    }
                    catch { continue; }
                    if (inter == null) continue;

                    for (int i = 0; i < inter.SegmentCount; i++)
                    {
                        Curve seg = null;
                        try { seg = inter.GetCurveSegment(i); } catch { }
                        if (seg == null || seg.Length < 0.0001) continue;

                        // Center of the in-host portion
                        var mid = (seg.GetEndPoint(0) + seg.GetEndPoint(1)) * 0.5;

                        // The midpoint must lie in the requested band: no more than 0.5 ft below
                        // minZ, and no more than 0.5 ft (walls) or 2 ft (floors) above maxZ. With
                        // minZ 10 and maxZ 20, a floor crossing at Z 21.5 is kept but a wall
                        // crossing there is not.
                        if (mid.Z < minZFt - 0.5) continue;
                        if (mid.Z > maxZFt + (wantWalls ? 0.5 : 2.0)) continue;

                        double w, h, d;
                        // Section size is read from the duct for each crossing; ReadMepDims falls
                        // back to connectors for fabrication ducts without size parameters.
                        ReadMepDims(duct, out w, out h, out d);

                        // Wall crossings get FD/FSD/SD from the host rating, while floor crossings
                        // get "FLOOR", so placement needs a product under that key.
                        // HasExistingDamper is true when any existing damper center lies within 4
                        // ft of the midpoint. For example, a crossing at (10,0,5) and a damper
                        // centered at (12,0,5) are 2 ft apart.
                        results.Add(new RatedCrossing
                        {
                            Mep = duct,
                            MepId = ElementIdCompat.IntegerValueCompat(duct.Id),
                            MepCategory = duct.Category?.Name ?? "",
                            SystemName = ReadSystemName(duct),
                            HostId = ElementIdCompat.IntegerValueCompat(host.Host.Id),
                            HostIsWall = host.IsWall,
                            HostIsLinked = host.IsLinked,
                            HostTypeName = host.HostTypeName,
                            LinkName = host.LinkName,
                            RatingCode = host.RatingCode,
                            RatingHours = host.RatingHours,
                            DamperType = wantWalls ? RatingToDamperType(host.RatingCode) : "FLOOR",
                            Point = mid,
                            DuctDir = dir,
                            WidthFt = w,
                            HeightFt = h,
                            DiameterFt = d,
                            HasExistingDamper = IsNearAny(mid, existing, 4.0)
                        });
                    }
                }
            }

            Progress(97, "Scan complete", results.Count + " rated crossings");
            return results;
        }

        /// <summary>
        /// Maps a wall rating code to its damper code. Any other code maps to an empty string,
        /// which PlaceDampers treats as having no product unless the caller maps the empty key.
        /// </summary>
        private static string RatingToDamperType(string ratingCode)
        {
            switch (ratingCode)
            {
                case "FSR": return "FSD";
                case "FR":  return "FD";
                case "SR":  return "SD";
                default:    return "";
            }
        }

        /// <summary>
        /// Gathers walls for which SleeveService reports a rating code, from the model and from
        /// every loaded link. It keeps those whose transformed box reaches the band widened by 0.5
        /// ft each way. Hours are parsed from the wall using the detected code.
        /// </summary>
        private List<RatedHostEntry> CollectRatedWalls(double minZFt, double maxZFt)
        {
            var list = new List<RatedHostEntry>();
            double bandMinZ = minZFt - 0.5, bandMaxZ = maxZFt + 0.5;

            void Visit(Document doc, Transform t, bool linked, string linkName)
            {
                var walls = new FilteredElementCollector(doc).OfClass(typeof(Wall));
                foreach (Wall w in walls)
                {
                    string code = SleeveService.DetectWallRatingCode(w);
                    if (string.IsNullOrEmpty(code)) continue;
                    int hours = SleeveService.ParseWallRatingHours(w, code);
                    var e = BuildHostEntry(w, t, linked, linkName, isWall: true, code, hours, bandMinZ, bandMaxZ);
                    if (e != null) list.Add(e);
                }
            }

            // The host model goes first, with the identity transform and an empty link name.
            Visit(_doc, Transform.Identity, false, "");
            WalkLinks(Visit);
            return list;
        }

        /// <summary>
        /// Same walk as CollectRatedWalls, but for floors and with a band from 1 ft below minZ to 2
        /// ft above maxZ.
        /// </summary>
        private List<RatedHostEntry> CollectRatedFloors(double minZFt, double maxZFt)
        {
            var list = new List<RatedHostEntry>();
            double bandMinZ = minZFt - 1.0, bandMaxZ = maxZFt + 2.0;

            void Visit(Document doc, Transform t, bool linked, string linkName)
            {
                var floors = new FilteredElementCollector(doc).OfClass(typeof(Floor));
                foreach (Floor f in floors)
                {
                    string code = SleeveService.DetectFloorRatingCode(f);
                    if (string.IsNullOrEmpty(code)) continue;
                    int hours = SleeveService.ParseFloorRatingHours(f, code);
                    var e = BuildHostEntry(f, t, linked, linkName, isWall: false, code, hours, bandMinZ, bandMaxZ);
                    if (e != null) list.Add(e);
                }
            }

            Visit(_doc, Transform.Identity, false, "");
            WalkLinks(Visit);
            return list;
        }

        /// <summary>
        /// Calls visit once for each RevitLinkInstance whose linked document is loaded. It passes
        /// that instance's total transform (identity if it can't be read) and its name, falling
        /// back to the document title. A failure inside one visit is swallowed so the remaining
        /// links are still visited. Two instances of the same link are visited separately, each
        /// with its own transform.
        /// </summary>
        private void WalkLinks(Action<Document, Transform, bool, string> visit)
        {
            try
            {
                var links = new FilteredElementCollector(_doc).OfClass(typeof(RevitLinkInstance));
                foreach (RevitLinkInstance rli in links)
                {
                    Document linkDoc = null;
                    try { linkDoc = rli.GetLinkDocument(); } catch { }
                    if (linkDoc == null) continue;

                    Transform lt = Transform.Identity;
                    try { lt = rli.GetTotalTransform() ?? Transform.Identity; } catch { }

                    string linkName = "";
                    try { linkName = rli.Name ?? linkDoc.Title ?? "(linked)"; } catch { }

                    try { visit(linkDoc, lt, true, linkName); } catch { }
                }
            }
            catch { }
        }

        /// <summary>
        /// Builds one host record in host-document coordinates. It returns null when the element
        /// has no box, lies outside the Z band, has no solid, or any step throws. For linked hosts,
        /// both the box and the solid are moved by the link transform, so they compare directly
        /// with host-model ducts.
        /// </summary>
        private RatedHostEntry BuildHostEntry(Element host, Transform t, bool linked, string linkName,
                                              bool isWall, string code, int hours,
                                              double bandMinZ, double bandMaxZ)
        {
            try
            {
                var bb = host.get_BoundingBox(null);
                if (bb == null) return null;

                if (linked && t != null && !t.IsIdentity)
                    bb = BBoxUtils.TransformBBox(bb, t);

                // The host is kept if any part of its transformed box overlaps [bandMinZ,
                // bandMaxZ].
                if (bb.Max.Z < bandMinZ || bb.Min.Z > bandMaxZ) return null;

                Solid solid = GeometryHelper.GetSolid(host);
                if (solid == null) return null;

                if (linked && t != null && !t.IsIdentity)
                {
                    try { solid = SolidUtils.CreateTransformed(solid, t); }
                    catch { return null; }
                }

                string hostTypeName = "";
                try
                {
                    // The type is looked up in the host's own document, which for a linked host is
                    // the link document, not _doc.
                    var ht = host.Document.GetElement(host.GetTypeId()) as ElementType;
                    hostTypeName = ht?.Name ?? "";
                }
                catch { }

                return new RatedHostEntry
                {
                    Host = host,
                    IsWall = isWall,
                    IsLinked = linked,
                    LinkName = linkName,
                    HostTypeName = hostTypeName,
                    RatingCode = code,
                    RatingHours = hours,
                    WorldSolid = solid,
                    WorldBBox = bb
                };
            }
            catch { return null; }
        }

        /// <summary>
        /// Collects duct and fabrication-ductwork instances of the host model only; ducts inside
        /// links are not scanned. An element is kept when its box overlaps the band from 0.5 ft
        /// below minZ to 2 ft above maxZ. An element without a box is dropped.
        /// </summary>
        private List<Element> CollectDucts(double minZFt, double maxZFt)
        {
            var cats = new ElementMulticategoryFilter(new List<BuiltInCategory>
            {
                BuiltInCategory.OST_DuctCurves,
                BuiltInCategory.OST_FabricationDuctwork
            });

            var list = new List<Element>();

            void TryAdd(Document doc, IEnumerable<Element> elements)
            {
                foreach (var el in elements)
                {
                    try
                    {
                        var bb = el.get_BoundingBox(null);
                        if (bb == null) continue;
                        if (bb.Max.Z < minZFt - 0.5 || bb.Min.Z > maxZFt + 2.0) continue;
                        list.Add(el);
                    }
                    catch { }
                }
            }

            TryAdd(_doc, new FilteredElementCollector(_doc)
                .WhereElementIsNotElementType()
                .WherePasses(cats));

            return list;
        }

        /// <summary>
        /// Centers (host doc feet) of existing duct accessories / fabrication
        /// parts that already classify as dampers — crossings that already have
        /// one are skipped (and badged in the UI).
        /// </summary>
        private List<XYZ> CollectExistingDamperPoints()
        {
            var pts = new List<XYZ>();

            // Adds the box center only when the text corpus classifies as a damper. An element
            // without a box adds nothing.
            void TryAdd(Element el, string corpus)
            {
                if (string.IsNullOrEmpty(SleeveService.ClassifyDamperCorpus(corpus))) return;
                try
                {
                    var bb = el.get_BoundingBox(null);
                    if (bb != null) pts.Add((bb.Min + bb.Max) * 0.5);
                }
                catch { }
            }

            try
            {
                var accessories = new FilteredElementCollector(_doc)
                    .OfCategory(BuiltInCategory.OST_DuctAccessory)
                    .WhereElementIsNotElementType()
                    .OfClass(typeof(FamilyInstance))
                    .Cast<FamilyInstance>();

                foreach (var fi in accessories)
                {
                    // The corpus joins instance name, type name, family name, Comments and Mark,
                    // so a damper word in any of them counts. A null symbol contributes empty text
                    // to the concatenation.
                    string corpus = fi.Name + " " + fi.Symbol?.Name + " " + fi.Symbol?.FamilyName
                                    + " " + SafeString(fi, BuiltInParameter.ALL_MODEL_INSTANCE_COMMENTS)
                                    + " " + SafeString(fi, BuiltInParameter.ALL_MODEL_MARK);
                    TryAdd(fi, corpus);
                }
            }
            catch { }

            try
            {
                var parts = new FilteredElementCollector(_doc)
                    .OfClass(typeof(FabricationPart))
                    .OfCategory(BuiltInCategory.OST_FabricationDuctwork)
                    .WhereElementIsNotElementType();

                foreach (FabricationPart fp in parts)
                {
                    // Fabrication duct that IS a damper
                    string dType = SleeveService.DetectDamperType(fp);
                    // A fabrication part that SleeveService detects as a damper adds its center
                    // directly. Other parts fall back to classifying their name alone.
                    if (!string.IsNullOrEmpty(dType))
                    {
                        try
                        {
                            var bb = fp.get_BoundingBox(null);
                            if (bb != null) pts.Add((bb.Min + bb.Max) * 0.5);
                        }
                        catch { }
                        continue;
                    }
                    TryAdd(fp, fp.Name ?? "");
                }
            }
            catch { }

            return pts;
        }

        // ─── 3. Placement ────────────────────────────────────────────────

        /// <summary>
        /// Place a damper instance at every crossing whose DamperType is a key in
        /// productByType. levelId is the level the new parts/instances go on.
        /// </summary>
        public PlaceResult PlaceDampers(IList<RatedCrossing> crossings,
                                        IDictionary<string, DamperProduct> productByType,
                                        ElementId levelId,
                                        Action<int, string, string> progress = null)
        {
            void Progress(int pct, string phase, string detail = "")
                => progress?.Invoke(pct, phase, detail);

            var result = new PlaceResult();
            // Null or empty input returns an empty result without touching the model.
            if (crossings == null || crossings.Count == 0) return result;

            // Resolve the chosen products ONCE.
            var itmButtons = new Dictionary<string, FabricationServiceButton>(StringComparer.OrdinalIgnoreCase);
            var rfaSymbols = new Dictionary<string, FamilySymbol>(StringComparer.OrdinalIgnoreCase);

            // Each chosen product is resolved to a live button or family type before the loop. An
            // unresolved product adds a single warning, and its crossings later count as
            // SkippedNoProduct.
            foreach (var kv in productByType)
            {
                var prod = kv.Value;
                if (prod == null) continue;

                if (prod.Source == "itm")
                {
                    var btn = ResolveItmButton(prod);
                    if (btn != null) itmButtons[kv.Key] = btn;
                    else result.Warnings.Add(kv.Key + ": fabrication button '" + prod.ButtonName + "' not found — its crossings were skipped.");
                }
                else
                {
                    var sym = _doc.GetElement(new ElementId(prod.SymbolId)) as FamilySymbol;
                    if (sym != null)
                    {
                        // A family type has to be active before instances of it are placed, and
                        // activation is followed by a regeneration. Failures here are ignored, and
                        // PlaceRfaOverlay retries activation.
                        try { if (!sym.IsActive) { sym.Activate(); _doc.Regenerate(); } } catch { }
                        rfaSymbols[kv.Key] = sym;
                    }
                    else result.Warnings.Add(kv.Key + ": family type '" + prod.Display + "' not found — its crossings were skipped.");
                }
            }

            // Per-type sequence seeded from existing dampers — never collide.
            var seq = SeedMarkSequences();

            // Points placed in this run, used for the 0.5 ft duplicate check below.
            var placedPoints = new List<XYZ>();
            int total = crossings.Count;
            int done = 0;
            int lastPct = -1;

            foreach (var x in crossings)
            {
                done++;
                // Placement reports 0–95 %: the 30th of 60 crossings reports 30*95/60 = 47.
                int pct = (int)((long)done * 95 / total);
                if (pct != lastPct)
                {
                    Progress(pct, "Placing dampers…", done + " / " + total + " · " + result.Placed.Count + " placed");
                    lastPct = pct;
                }

                // Two cases count as SkippedExisting: crossings flagged during the scan, and
                // crossings within 0.5 ft of one already placed in this run, such as two hosts met
                // at the same point.
                if (x.HasExistingDamper) { result.SkippedExisting++; continue; }

                // Dedup placements per run: one damper per crossing location.
                if (IsNearAny(x.Point, placedPoints, 0.5)) { result.SkippedExisting++; continue; }

                DamperProduct prod;
                // The crossing's DamperType (FD, FSD, SD or FLOOR) selects the product. A missing
                // or null entry skips the crossing.
                if (!productByType.TryGetValue(x.DamperType ?? "", out prod) || prod == null)
                { result.SkippedNoProduct++; continue; }

                Element placed = null;
                try
                {
                    if (prod.Source == "itm")
                    {
                        FabricationServiceButton btn;
                        // A product listed but not resolved earlier is absent from these maps, so
                        // its crossing is skipped here.
                        if (!itmButtons.TryGetValue(x.DamperType, out btn)) { result.SkippedNoProduct++; continue; }
                        placed = PlaceItmOverlay(btn, x, levelId, result);
                    }
                    else
                    {
                        FamilySymbol sym;
                        if (!rfaSymbols.TryGetValue(x.DamperType, out sym)) { result.SkippedNoProduct++; continue; }
                        placed = PlaceRfaOverlay(sym, x, levelId, result);
                    }
                }
                catch (Exception ex)
                {
                    // An exception from either placement path becomes a warning naming the duct,
                    // and the crossing stays unplaced.
                    result.Warnings.Add("Crossing at duct " + x.MepId + ": " + ex.Message);
                }

                if (placed == null) continue;

                // The mark prefix comes from the product's own damper type, not the crossing's, so
                // a floor crossing placed with an FD product is marked FD-n. The counter advances
                // only on a successful placement. If the model already holds FD-3 and FD-7, the
                // next two FD dampers become FD-8 and FD-9.
                string typeCode = prod.DamperType;
                int n;
                if (!seq.TryGetValue(typeCode, out n)) n = 0;
                n++;
                seq[typeCode] = n;

                StampDamper(placed, x, typeCode, n);
                result.Placed.Add(placed.Id);
                // Recorded only after success, so a failed placement does not block a later
                // crossing at the same spot.
                placedPoints.Add(x.Point);
                int c;
                result.ByType[typeCode] = result.ByType.TryGetValue(typeCode, out c) ? c + 1 : 1;
            }

            Progress(97, "Placement complete", result.Placed.Count + " dampers placed");
            return result;
        }

        /// <summary>
        /// Creates the fabrication part from the button on the given level and regenerates. It then
        /// resizes the end connectors to the duct, turns the first end connector against the duct
        /// direction, and finally moves the box center onto the crossing. It returns null, with a
        /// warning, when creation throws.
        /// </summary>
        private Element PlaceItmOverlay(FabricationServiceButton btn, RatedCrossing x,
                                        ElementId levelId, PlaceResult result)
        {
            FabricationPart part;
            try
            {
                part = FabricationPart.Create(_doc, btn, 0, levelId);
            }
            catch (Exception ex)
            {
                result.Warnings.Add("ITM create failed ('" + btn.Name + "'): " + ex.Message);
                return null;
            }
            if (part == null) return null;

            // Regenerates so the connectors and box read below reflect the new part.
            _doc.Regenerate();

            TrySizeToDuct(part, x);

            var conns = GetEndConnectors(part);
            if (conns.Count > 0)
            {
                // The first end connector is turned to point along -DuctDir, so on a duct running
                // +X that connector ends up facing -X.
                OrientByConnector(part, conns[0], -x.DuctDir);
                _doc.Regenerate();
            }

            RecenterOnPoint(part, x.Point);
            return part;
        }

        /// <summary>
        /// Places a family instance at the crossing point: on the level when levelId resolves to a
        /// Level, and without a level otherwise. It then orients and centers the instance the same
        /// way as an ITM part.
        /// </summary>
        private Element PlaceRfaOverlay(FamilySymbol sym, RatedCrossing x,
                                        ElementId levelId, PlaceResult result)
        {
            FamilyInstance fi;
            try
            {
                if (!sym.IsActive) { sym.Activate(); _doc.Regenerate(); }
                var level = _doc.GetElement(levelId) as Level;
                fi = level != null
                    ? _doc.Create.NewFamilyInstance(x.Point, sym, level, StructuralType.NonStructural)
                    : _doc.Create.NewFamilyInstance(x.Point, sym, StructuralType.NonStructural);
            }
            catch (Exception ex)
            {
                result.Warnings.Add("RFA create failed ('" + sym.Name + "'): " + ex.Message);
                return null;
            }
            if (fi == null) return null;

            _doc.Regenerate();

            // If the family carries connectors, they orient it like an ITM part.
            var conns = GetEndConnectors(fi);
            if (conns.Count > 0)
            {
                OrientByConnector(fi, conns[0], -x.DuctDir);
                _doc.Regenerate();
            }
            else if (Math.Abs(x.DuctDir.Z) < 0.9) // non-vertical duct — turn the damper to the run's plan direction
            {
                try
                {
                    // Without connectors, the instance is spun about a vertical line through the
                    // point by the run's plan angle from +X. A duct running +Y gives atan2(1,0) =
                    // 90°. Vertical runs (|Z| ≥ 0.9) keep their placed orientation.
                    double ang = Math.Atan2(x.DuctDir.Y, x.DuctDir.X);
                    ElementTransformUtils.RotateElement(_doc, fi.Id,
                        Line.CreateBound(x.Point, x.Point + XYZ.BasisZ), ang);
                    _doc.Regenerate();
                }
                catch { }
            }

            RecenterOnPoint(fi, x.Point);
            return fi;
        }

        /// <summary>
        /// Size the fabrication part's end connectors to the duct's section
        /// so the damper reads as in-line with the run.
        /// </summary>
        private void TrySizeToDuct(FabricationPart part, RatedCrossing x)
        {
            // Rectangular size is used when both width and height are positive; otherwise the
            // diameter is applied as a radius, so a 1 ft round duct sets radius 0.5. A setter that
            // throws does not set changed, and the single regeneration runs only after at least
            // one successful change.
            bool changed = false;
            try
            {
                foreach (Connector c in part.ConnectorManager?.Connectors ?? new ConnectorSet())
                {
                    if (c == null || c.ConnectorType != ConnectorType.End) continue;

                    if (x.WidthFt > 0 && x.HeightFt > 0)
                    {
                        try { c.Width = x.WidthFt; changed = true; } catch { }
                        try { c.Height = x.HeightFt; changed = true; } catch { }
                    }
                    else if (x.DiameterFt > 0)
                    {
                        try { c.Radius = x.DiameterFt / 2.0; changed = true; } catch { }
                    }
                }
                if (changed) _doc.Regenerate();
            }
            catch { }
        }

        /// <summary>
        /// Rotate the placed part about the connector's origin so the
        /// connector's Z axis aligns with targetDir.
        /// </summary>
        private void OrientByConnector(Element part, Connector conn, XYZ targetDir)
        {
            // Rotates by the angle between the connector's Z and the target, about their cross
            // product, so a connector facing +X with target +Y turns 90° about +Z. Already-aligned
            // connectors return at once. The dot product is clamped so that rounding beyond ±1
            // cannot make Acos return NaN.
            try
            {
                XYZ currentZ;
                try { currentZ = conn.CoordinateSystem.BasisZ.Normalize(); }
                catch { return; }

                var target = targetDir.Normalize();
                double dot = currentZ.DotProduct(target);
                if (Math.Abs(dot - 1.0) < 1e-6) return;

                dot = Math.Max(-1.0, Math.Min(1.0, dot));
                double angle = Math.Acos(dot);

                var axis = currentZ.CrossProduct(target);
                if (axis.IsZeroLength())
                {
                    // Anti-parallel: any axis perpendicular to currentZ
                    var fallback = Math.Abs(currentZ.Z) > 0.9 ? XYZ.BasisX : XYZ.BasisZ;
                    // For example, currentZ +Z and target -Z give dot -1 and a zero cross product.
                    // The fallback +X then yields axis +Z × +X = +Y and a 180° turn.
                    axis = currentZ.CrossProduct(fallback);
                    if (axis.IsZeroLength()) axis = XYZ.BasisX;
                    axis = axis.Normalize();
                }
                else axis = axis.Normalize();

                // The rotation line passes through the connector origin, so that point stays put;
                // RecenterOnPoint later moves the whole element.
                var origin = conn.Origin;
                ElementTransformUtils.RotateElement(_doc, part.Id,
                    Line.CreateBound(origin, origin + axis), angle);
            }
            catch { }
        }

        /// <summary>
        /// Move an element so its bounding-box center sits on the target point.
        /// Rotation changes the bbox, so callers re-center AFTER orienting.
        /// </summary>
        private void RecenterOnPoint(Element el, XYZ target)
        {
            try
            {
                // Uses the model-space box (null view), so the move aligns the box center, not the
                // insertion point, with the target. Offsets of 0.02 ft or less are left alone.
                var bb = el.get_BoundingBox(null);
                if (bb == null) return;
                var center = (bb.Min + bb.Max) * 0.5;
                var delta = target - center;
                if (delta.GetLength() > 0.02)
                {
                    ElementTransformUtils.MoveElement(_doc, el.Id, delta);
                    _doc.Regenerate();
                }
            }
            catch { }
        }

        /// <summary>
        /// Stamp FentaRel|Damper identity into Comments and a damper mark
        /// (FD-n / FSD-n / SD-n / CRD-n) into Mark.
        /// </summary>
        private void StampDamper(Element damper, RatedCrossing x, string typeCode, int seq)
        {
            // A crossing without a duct reference gets an empty uid in the identity text.
            string mepUid = "";
            try { mepUid = x.Mep?.UniqueId ?? ""; } catch { }

            // Identity for the dampers ledger: FentaRel|Damper|<ductUid>|Kind:wall|Rating:FR|Hrs:2
            try
            {
                // Only writable Comments and Mark are set. A read-only or missing parameter is
                // left untouched, while PlaceDampers has already advanced the mark counter.
                var ff = damper.get_Parameter(BuiltInParameter.ALL_MODEL_INSTANCE_COMMENTS);
                if (ff != null && !ff.IsReadOnly)
                    ff.Set($"FentaRel|Damper|{mepUid}|Kind:{(x.HostIsWall ? "wall" : "floor")}|Rating:{x.RatingCode}|Hrs:{x.RatingHours}");
            }
            catch { }

            // Mark in the damper mark format <type>-<n>, read back by SeedMarkSequences.
            try
            {
                var mark = damper.get_Parameter(BuiltInParameter.ALL_MODEL_MARK);
                if (mark != null && !mark.IsReadOnly)
                    mark.Set($"{typeCode}-{seq}");
            }
            catch { }
        }

        /// <summary>
        /// Seed per-type damper sequence numbers with the highest existing
        /// mark suffix, so newly minted marks never collide with marks
        /// already on the model. Covers DuctAccessory instances and fabrication
        /// parts (the two forms dampers land in after placement).
        /// </summary>
        private Dictionary<string, int> SeedMarkSequences()
        {
            // Keys ignore case, so FD and fd share one counter.
            var seq = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
            // Only whole marks of the form TYPE-number match: "FD-12" and "fd-12" both count as FD
            // 12, while "FD-12a" and "FLOOR-1" do not. A suffix too large for int fails TryParse
            // and is ignored.
            var re = new System.Text.RegularExpressions.Regex(@"^(FSD|FD|SD|CRD)-(\d+)$",
                                                              System.Text.RegularExpressions.RegexOptions.IgnoreCase);

            void Scan(IEnumerable<Element> elems)
            {
                foreach (var el in elems)
                {
                    string mark = SafeString(el, BuiltInParameter.ALL_MODEL_MARK);
                    var m = re.Match(mark ?? "");
                    if (!m.Success) continue;
                    string type = m.Groups[1].Value.ToUpperInvariant();
                    int n;
                    if (!int.TryParse(m.Groups[2].Value, out n)) continue;
                    int cur;
                    seq.TryGetValue(type, out cur);
                    if (n > cur)
                        seq[type] = n;
                }
            }

            try
            {
                // Both forms dampers take after placement are scanned. A type absent from the
                // result starts at 0 in PlaceDampers, so its first mark ends in -1.
                Scan(new FilteredElementCollector(_doc)
                    .OfCategory(BuiltInCategory.OST_DuctAccessory)
                    .WhereElementIsNotElementType());
            }
            catch { }

            try
            {
                Scan(new FilteredElementCollector(_doc)
                    .OfClass(typeof(FabricationPart))
                    .OfCategory(BuiltInCategory.OST_FabricationDuctwork)
                    .WhereElementIsNotElementType());
            }
            catch { }

            return seq;
        }

        // ─── 4. Helpers ──────────────────────────────────────────────────

        private FabricationServiceButton ResolveItmButton(DamperProduct prod)
        {
            // Finds the button again within the service whose id equals the product's. It first
            // tries the stored palette and button indices, accepting them if the name still
            // matches ignoring case, then searches all of that service's palettes by name. It
            // returns null when no service or name matches, or when the configuration can't be
            // read.
            try
            {
                var cfg = FabricationConfiguration.GetFabricationConfiguration(_doc);
                if (cfg == null) return null;

                foreach (var svc in SafeGetLoadedServices(cfg))
                {
                    long svcId = 0;
                    try { svcId = svc.ServiceId; } catch { }
                    if (svcId != prod.ServiceId) continue;

                    // Fast path: same indices.
                    try
                    {
                        var b = svc.GetButton(prod.PaletteIdx, prod.ButtonIdx);
                        if (b != null && string.Equals(b.Name, prod.ButtonName, StringComparison.OrdinalIgnoreCase))
                            return b;
                    }
                    catch { }

                    // Fallback: search by name.
                    int paletteCount;
                    try { paletteCount = svc.PaletteCount; } catch { continue; }
                    for (int p = 0; p < paletteCount; p++)
                    {
                        int bc;
                        try { bc = svc.GetButtonCount(p); } catch { continue; }
                        for (int b = 0; b < bc; b++)
                        {
                            FabricationServiceButton btn;
                            try { btn = svc.GetButton(p, b); } catch { continue; }
                            if (btn?.Name != null && string.Equals(btn.Name, prod.ButtonName, StringComparison.OrdinalIgnoreCase))
                                return btn;
                        }
                    }
                }
            }
            catch { }
            return null;
        }

        /// <summary>
        /// Prefers the loaded services. It falls back to every service in the configuration when
        /// none are loaded or the call fails, and it never returns null.
        /// </summary>
        private static IList<FabricationService> SafeGetLoadedServices(FabricationConfiguration cfg)
        {
            try
            {
                var loaded = cfg.GetAllLoadedServices();
                if (loaded != null && loaded.Count > 0) return loaded;
            }
            catch { }
            try { return cfg.GetAllServices() ?? new List<FabricationService>(); }
            catch { return new List<FabricationService>(); }
        }

        /// <summary>
        /// Collects only End connectors. Fabrication parts and family instances with an MEP model
        /// are read; any other element gives an empty list.
        /// </summary>
        private static List<Connector> GetEndConnectors(Element e)
        {
            var list = new List<Connector>();
            try
            {
                ConnectorManager cm = null;
                if (e is FabricationPart)
                    cm = ((FabricationPart)e).ConnectorManager;
                else if (e is FamilyInstance)
                    cm = ((FamilyInstance)e).MEPModel?.ConnectorManager;

                if (cm == null) return list;
                foreach (Connector c in cm.Connectors)
                {
                    if (c.ConnectorType == ConnectorType.End) list.Add(c);
                }
            }
            catch { }
            return list;
        }

        /// <summary>
        /// Axis-aligned overlap test with each box grown by marginFt, so boxes 0.8 ft apart still
        /// overlap with a 1 ft margin. A null box counts as overlapping.
        /// </summary>
        private static bool BBoxesOverlap(BoundingBoxXYZ a, BoundingBoxXYZ b, double marginFt)
        {
            if (a == null || b == null) return true;
            return a.Min.X <= b.Max.X + marginFt && a.Max.X >= b.Min.X - marginFt &&
                   a.Min.Y <= b.Max.Y + marginFt && a.Max.Y >= b.Min.Y - marginFt &&
                   a.Min.Z <= b.Max.Z + marginFt && a.Max.Z >= b.Min.Z - marginFt;
        }

        /// <summary>
        /// Inclusive distance test; an empty list gives false. The cost grows with the list size
        /// and is paid once per crossing.
        /// </summary>
        private static bool IsNearAny(XYZ pt, List<XYZ> pts, double toleranceFt)
        {
            foreach (var p in pts)
            {
                if (pt.DistanceTo(p) <= toleranceFt) return true;
            }
            return false;
        }

        /// <summary>
        /// Reads the width, height and diameter parameters; any missing or non-double one reads 0.
        /// Only when all three are 0 does it read a fabrication part's End connectors, taking width
        /// and height from a rectangular one or 2 × radius from a round one. It stops at the first
        /// connector that yields a width or diameter.
        /// </summary>
        private static void ReadMepDims(Element el, out double wFt, out double hFt, out double dFt)
        {
            wFt = TryDouble(el, BuiltInParameter.RBS_CURVE_WIDTH_PARAM);
            hFt = TryDouble(el, BuiltInParameter.RBS_CURVE_HEIGHT_PARAM);
            dFt = TryDouble(el, BuiltInParameter.RBS_CURVE_DIAMETER_PARAM);

            if (wFt > 0 || hFt > 0 || dFt > 0) return;

            try
            {
                if (el is FabricationPart fp && fp.ConnectorManager != null)
                {
                    foreach (Connector c in fp.ConnectorManager.Connectors)
                    {
                        if (c.ConnectorType != ConnectorType.End) continue;
                        try
                        {
                            if (c.Shape == ConnectorProfileType.Rectangular)
                            {
                                if (c.Width > 0) wFt = c.Width;
                                if (c.Height > 0) hFt = c.Height;
                            }
                            else if (c.Shape == ConnectorProfileType.Round && c.Radius > 0)
                                dFt = c.Radius * 2.0;
                        }
                        catch { }
                        if (wFt > 0 || dFt > 0) break;
                    }
                }
            }
            catch { }
        }

        /// <summary>
        /// Returns 0 for a null element, a missing or non-double parameter, or a read that throws,
        /// so callers treat 0 as "not available".
        /// </summary>
        private static double TryDouble(Element el, BuiltInParameter bip)
        {
            try
            {
                var p = el?.get_Parameter(bip);
                if (p == null || p.StorageType != StorageType.Double) return 0.0;
                return p.AsDouble();
            }
            catch { return 0.0; }
        }

        /// <summary>
        /// Returns an empty string for a null element, a missing parameter, a null value or an
        /// error.
        /// </summary>
        private static string SafeString(Element el, BuiltInParameter bip)
        {
            try { return el?.get_Parameter(bip)?.AsString() ?? ""; }
            catch { return ""; }
        }

        /// <summary>
        /// Uses the first of the system name, duct system type and piping system type parameters
        /// that exists on the element, even if its value is empty. It prefers the display value
        /// over the raw string.
        /// </summary>
        private static string ReadSystemName(Element el)
        {
            try
            {
                var p = el?.get_Parameter(BuiltInParameter.RBS_SYSTEM_NAME_PARAM)
                        ?? el?.get_Parameter(BuiltInParameter.RBS_DUCT_SYSTEM_TYPE_PARAM)
                        ?? el?.get_Parameter(BuiltInParameter.RBS_PIPING_SYSTEM_TYPE_PARAM);
                return p?.AsValueString() ?? p?.AsString() ?? "";
            }
            catch { return ""; }
        }

        // ─── Data classes ────────────────────────────────────────────────

        public class DamperProduct
        {
            public string Source;        // "itm" | "rfa"
            public string DamperType;    // SD / FD / FSD / CRD
            /// <summary>
            /// Text shown for the product; ListProducts also sorts by it.
            /// </summary>
            public string Display;

            /// <summary>
            /// ResolveItmButton matches services by this id. The indices below are tried first, and
            /// the button name is the fallback key.
            /// </summary>
            public long ServiceId;       // itm
            public string ServiceName;   // itm
            public int PaletteIdx;       // itm
            public int ButtonIdx;        // itm
            public string ButtonName;    // itm

            /// <summary>
            /// Integer value of the family type's ElementId in _doc.
            /// </summary>
            public long SymbolId;        // rfa
            public string FamilyName;    // rfa
            public string TypeName;      // rfa
        }

        public class RatedCrossing
        {
            /// <summary>
            /// The duct element from _doc; StampDamper reads its UniqueId.
            /// </summary>
            public Element Mep;
            public long MepId;
            public string MepCategory;
            public string SystemName;

            /// <summary>
            /// Id within the host's own document, which for a linked host is the link document.
            /// </summary>
            public long HostId;
            public bool HostIsWall;
            public bool HostIsLinked;
            public string HostTypeName;
            public string LinkName;
            public string RatingCode;
            public int RatingHours;
            public string DamperType;    // FD / FSD / SD for walls, FLOOR for floors

            public XYZ Point;            // model-frame coords (host doc feet)
            public XYZ DuctDir;          // unit vector along duct
            public double WidthFt;       // 0 for round / non-rect
            public double HeightFt;
            public double DiameterFt;
            /// <summary>
            /// Set when an existing damper center lies within 4 ft; PlaceDampers skips these
            /// crossings.
            /// </summary>
            public bool HasExistingDamper;
        }

        private sealed class RatedHostEntry
        {
            /// <summary>
            /// Element in its own document. For linked hosts, only WorldSolid and WorldBBox are in
            /// _doc coordinates.
            /// </summary>
            public Element Host;
            public bool IsWall;
            public bool IsLinked;
            public string LinkName;
            public string HostTypeName;
            public string RatingCode;
            public int RatingHours;
            /// <summary>
            /// Host solid and box after the link transform, in _doc coordinates, compared directly
            /// with duct centerlines and boxes.
            /// </summary>
            public Solid WorldSolid;
            public BoundingBoxXYZ WorldBBox;
        }

        public class PlaceResult
        {
            /// <summary>
            /// Counts crossings flagged with an existing damper plus those within 0.5 ft of a
            /// damper placed earlier in the same run.
            /// </summary>
            public int SkippedExisting;
            /// <summary>
            /// Crossings whose type has no product, or whose product failed to resolve.
            /// </summary>
            public int SkippedNoProduct;
            public List<ElementId> Placed = new List<ElementId>();
            /// <summary>
            /// Placed count per product damper type, with keys compared ignoring case.
            /// </summary>
            public Dictionary<string, int> ByType = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
            public List<string> Warnings = new List<string>();
        }
    }
}
