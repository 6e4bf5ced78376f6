/*
 * Scans one level of a Revit document, and of each link instance whose document is loaded, for
 * rooms, ceilings, walls, structural elements and MEP runs, and flattens them into plan-view
 * rectangles and segments inside a FloorAnalysis. Analyze first resolves the level through
 * ListFloors, which also supplies the next level's elevation that bounds the vertical band for
 * ceilings and structure. Host collectors run with the identity transform. Each link is matched to
 * a link level within 1 ft and rescanned with its total transform, so its coordinates land in host
 * space. Last, the plan envelope is computed as the union of every collected extent.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using Autodesk.Revit.DB;
using FentaRel.Helpers;
using FentaRel.Models;

namespace FentaRel.Services
{
    /// <summary>
    /// Discipline-aware whole-project scan. Walks rooms / ceilings / walls / MEP /
    /// structural framing across the host doc AND loaded Revit Link instances at a
    /// chosen level, returning a flat shape list per discipline.
    /// </summary>
    public partial class ProjectAnalysisService
    {
        /// <summary>
        /// Host document; ListFloors and Analyze query it directly, while the static collectors
        /// receive whichever document, host or link, they should scan.
        /// </summary>
        private readonly Document _doc;
        public ProjectAnalysisService(Document doc) { _doc = doc; }

        /// <summary>Sortable list of all project levels for the floor-picker combo.</summary>
        public List<FloorInfo> ListFloors()
        {
            // Sorted ascending by elevation so that index i + 1 is always the next level up.
            var lvls = new FilteredElementCollector(_doc)
                .OfClass(typeof(Level))
                .Cast<Level>()
                .OrderBy(l => l.Elevation)
                .ToList();
            var list = new List<FloorInfo>();
            for (int i = 0; i < lvls.Count; i++)
            {
                var l = lvls[i];
                // The topmost level has no successor, so a 20 ft storey is assumed: levels at 0,
                // 12 and 24 ft get NextLevelElevFt of 12, 24 and 44.
                double nextZ = (i + 1 < lvls.Count) ? lvls[i + 1].Elevation : (l.Elevation + 20.0);
                list.Add(new FloorInfo
                {
                    LevelId          = l.Id.IntegerValueCompat(),
                    Name             = l.Name ?? "",
                    ElevationFt      = l.Elevation,
                    NextLevelElevFt  = nextZ,
                });
            }
            return list;
        }

        /// <summary>Collect all top-level shapes at this level from host + links.</summary>
        public FloorAnalysis Analyze(ElementId levelId, bool includeLinks = true)
        {
            var fa = new FloorAnalysis();

            var level = _doc.GetElement(levelId) as Level;
            // An unknown or non-level id returns an empty analysis carrying only this warning,
            // with Level left null and the envelope fields at zero.
            if (level == null) { fa.Warnings.Add("Level not found in active doc."); return fa; }

            // fa.Level must be set before any collector runs, because the ceiling band, the
            // structure band and link level matching all read it; the fallback repeats ListFloors'
            // 20 ft default.
            fa.Level = ListFloors().FirstOrDefault(f => f.LevelId == levelId.IntegerValueCompat())
                     ?? new FloorInfo { LevelId = levelId.IntegerValueCompat(), Name = level.Name ?? "",
                                        ElevationFt = level.Elevation, NextLevelElevFt = level.Elevation + 20.0 };

            // Host
            CollectRooms      (_doc, levelId, Transform.Identity, "(host)", fa);
            // The identity transform tells each collector to keep coordinates unchanged.
            CollectCeilings   (_doc, levelId, Transform.Identity, "(host)", fa);
            CollectWalls      (_doc, levelId, Transform.Identity, "(host)", fa);
            // MEP is gathered from the host only; CollectFromLink makes no MEP call.
            CollectMep        (_doc, levelId, fa);
            CollectStructure  (_doc, levelId, Transform.Identity, "(host)", fa);

            // Links
            if (includeLinks)
            {
                var links = new FilteredElementCollector(_doc)
                    .OfClass(typeof(RevitLinkInstance)).Cast<RevitLinkInstance>().ToList();
                foreach (var li in links)
                {
                    // GetLinkDocument yields null for an unloaded link, which is skipped silently
                    // with no warning.
                    var ld = li.GetLinkDocument();
                    if (ld == null) continue;
                    // The total transform maps link coordinates into host coordinates, which is
                    // what every collector applies to bounding boxes and endpoints.
                    var xform = li.GetTotalTransform() ?? Transform.Identity;
                    var lname = li.Name ?? ld.Title ?? "(linked)";
                    CollectFromLink(ld, levelId, xform, lname, fa);
                }
            }

            // Runs after links so linked rooms, walls, ceilings and structure widen the envelope
            // too.
            ComputeFloorEnvelope(fa);
            return fa;
        }

        // ── rooms ──────────────────────────────────────────────────────────
        private static void CollectRooms(Document doc, ElementId levelId, Transform t, string linkName, FloorAnalysis fa)
        {
            // Rooms arrive as SpatialElement and are narrowed by type; Area > 0 drops rooms that
            // are unplaced or not enclosed, since those report zero area.
            var rooms = new FilteredElementCollector(doc)
                .OfClass(typeof(SpatialElement))
                .WhereElementIsNotElementType()
                .OfType<Autodesk.Revit.DB.Architecture.Room>()
                .Where(r => r.LevelId == levelId && r.Area > 0);
            foreach (var r in rooms)
            {
                var bb = r.get_BoundingBox(null);
                if (bb == null) continue;
                // Transformed only for links; host boxes are already in host coordinates.
                if (t != null && t != Transform.Identity) bb = BBoxUtils.TransformBBox(bb, t);
                var nm = r.Name ?? "";
                // NoGo is tested first, so a name matching both patterns, such as "Elevator
                // Lobby", becomes NoGo rather than Corridor.
                var kind = NoGoRoomRe.IsMatch(nm)  ? RoomKind.NoGo
                         : CorridorRoomRe.IsMatch(nm) ? RoomKind.Corridor : RoomKind.Generic;
                fa.Rooms.Add(new RoomRect
                {
                    Id       = r.Id.IntegerValueCompat(),
                    Name     = nm,
                    Number   = r.Number ?? "",
                    Kind     = kind,
                    MinX     = bb.Min.X, MinY = bb.Min.Y, MinZ = bb.Min.Z,
                    MaxX     = bb.Max.X, MaxY = bb.Max.Y, MaxZ = bb.Max.Z,
                    AreaSqFt = r.Area,
                });
            }
        }

        // ── ceilings ───────────────────────────────────────────────────────
        private static void CollectCeilings(Document doc, ElementId levelId, Transform t, string linkName, FloorAnalysis fa)
        {
            // Ceiling.LevelId is unreliable; filter by BB.Z within level range.
            double zMin = fa.Level?.ElevationFt ?? 0;
            // The band runs from this level up to the next one; without a level it falls back to
            // 0–20 ft.
            double zMax = fa.Level?.NextLevelElevFt ?? (zMin + 20);

            var ceilings = new FilteredElementCollector(doc).OfClass(typeof(Ceiling)).Cast<Ceiling>();
            foreach (var c in ceilings)
            {
                var bb = c.get_BoundingBox(null);
                if (bb == null) continue;
                if (t != null && t != Transform.Identity) bb = BBoxUtils.TransformBBox(bb, t);
                double midZ = 0.5*(bb.Min.Z + bb.Max.Z);
                // Uses the box midpoint in host coordinates with 0.5 ft slack: for a band of 12–24
                // ft a ceiling spanning 21.5–21.6 (mid 21.55) is kept, while one centred at 24.7
                // is dropped. The levelId argument plays no part here.
                if (midZ < zMin - 0.5 || midZ > zMax + 0.5) continue;   // ±6" tolerance

                // Kept when the type lookup fails or the type is not an ElementType.
                string typeName = "(unknown)";
                try
                {
                    var ct = doc.GetElement(c.GetTypeId()) as ElementType;
                    if (ct != null) typeName = ct.Name ?? typeName;
                }
                catch { }

                // HeightFt is the underside of the ceiling's bounding box, not a level offset.
                fa.Ceilings.Add(new CeilingRect
                {
                    Id       = c.Id.IntegerValueCompat(),
                    TypeName = typeName,
                    HeightFt = bb.Min.Z,
                    MinX = bb.Min.X, MinY = bb.Min.Y, MaxX = bb.Max.X, MaxY = bb.Max.Y,
                });
            }
        }

        // ── walls ──────────────────────────────────────────────────────────
        private static void CollectWalls(Document doc, ElementId levelId, Transform t, string linkName, FloorAnalysis fa)
        {
            // Matches on the wall's own LevelId, so walls based on another level are excluded even
            // if they pass through this one.
            var walls = new FilteredElementCollector(doc).OfClass(typeof(Wall)).Cast<Wall>()
                .Where(w => w.LevelId == levelId);
            foreach (var w in walls)
            {
                // Wall baseline = LocationCurve (line)
                Curve lc = null;
                // Walls without a curve location are skipped; for curved walls only the two
                // endpoints are kept, giving the chord.
                try { lc = (w.Location as LocationCurve)?.Curve; } catch { }
                if (lc == null) continue;
                var p0 = lc.GetEndPoint(0);
                var p1 = lc.GetEndPoint(1);
                if (t != null && t != Transform.Identity) { p0 = t.OfPoint(p0); p1 = t.OfPoint(p1); }

                var bb = w.get_BoundingBox(null);
                if (bb != null && t != null && t != Transform.Identity) bb = BBoxUtils.TransformBBox(bb, t);
                // A wall without a bounding box gets 0 for both top and bottom.
                double topZ    = bb?.Max.Z ?? 0;
                double bottomZ = bb?.Min.Z ?? 0;

                string typeName = "";
                double thicknessFt = 0;
                try
                {
                    var wt = doc.GetElement(w.GetTypeId()) as WallType;
                    typeName = wt?.Name ?? "";
                    // Width of the wall type, in feet, becomes the segment thickness.
                    thicknessFt = wt?.Width ?? 0;
                }
                catch { }

                string fireRating = ReadStringParam(w, BuiltInParameter.FIRE_RATING);
                // Any nonzero digit marks the wall fire-rated: "0" or "" give false, while "1 HR"
                // and "0.5" give true.
                bool isFire = !string.IsNullOrWhiteSpace(fireRating)
                              && Regex.IsMatch(fireRating, "[1-9]");

                string ratingCode = "";
                // The rating code falls back to an empty string when detection throws.
                try { ratingCode = SleeveService.DetectWallRatingCode(w); } catch { }

                fa.Walls.Add(new WallSeg
                {
                    Id          = w.Id.IntegerValueCompat(),
                    TypeName    = typeName,
                    FireRatingHrs = fireRating ?? "",
                    IsFireRated = isFire,
                    RatingCode  = ratingCode,
                    X1 = p0.X, Y1 = p0.Y, X2 = p1.X, Y2 = p1.Y,
                    TopZ = topZ, BottomZ = bottomZ,
                    ThicknessFt = thicknessFt,
                });
            }
        }

        // ── structure (framing, columns, slabs spanning floor) ─────────────
        private static void CollectStructure(Document doc, ElementId levelId, Transform t, string linkName, FloorAnalysis fa)
        {
            // For a structural overlay we want everything BELOW + AT level that
            // is NOT a duct/pipe/elec — collect by structural bip categories.
            BuiltInCategory[] cats;
            // Category set comes from the shared "structural" group when present, otherwise
            // framing and columns only.
            if (!ClashService.CategoryGroups.TryGetValue("structural", out cats))
                cats = new[] { BuiltInCategory.OST_StructuralFraming, BuiltInCategory.OST_StructuralColumns };

            var closeLvl = doc.GetElement(levelId) as Level;
            // Elevation of levelId in the document being scanned, or 0 when it resolves to no
            // level.
            double lvlZ  = closeLvl?.Elevation ?? 0;
            // The band reaches 4 ft above the next level to catch beams hung from it; with level 0
            // and next level 12 the kept midpoints run from -4 to 16 ft.
            double topBand = (fa.Level?.NextLevelElevFt ?? lvlZ + 25) + 4.0;  // include beams above

            var mcf = new ElementMulticategoryFilter(cats);
            var coll = new FilteredElementCollector(doc).WhereElementIsNotElementType().WherePasses(mcf);
            foreach (var el in coll)
            {
                BoundingBoxXYZ bb;
                // Elements whose bounding box throws are skipped rather than aborting the scan.
                try { bb = el.get_BoundingBox(null); } catch { continue; }
                if (bb == null) continue;
                if (t != null && t != Transform.Identity) bb = BBoxUtils.TransformBBox(bb, t);
                double midZ = 0.5*(bb.Min.Z + bb.Max.Z);
                if (midZ < lvlZ - 4.0 || midZ > topBand) continue;

                string typeName = "";
                try
                {
                    var et = doc.GetElement(el.GetTypeId()) as ElementType;
                    typeName = et?.Name ?? "";
                }
                catch { }

                fa.Structure.Add(new StructItem
                {
                    Id       = el.Id.IntegerValueCompat(),
                    Category = el.Category?.Name ?? "",
                    TypeName = typeName,
                    MinX = bb.Min.X, MinY = bb.Min.Y, MinZ = bb.Min.Z,
                    MaxX = bb.Max.X, MaxY = bb.Max.Y, MaxZ = bb.Max.Z,
                    FromLink  = (t != null && t != Transform.Identity),
                    LinkName  = linkName,
                });
            }
        }

        // ── link aggregation ───────────────────────────────────────────────
        private static void CollectFromLink(Document linkDoc, ElementId hostLevelId, Transform t, string linkName, FloorAnalysis fa)
        {
            // Map host level to nearest link level (by elevation z).
            var hostLvl = fa.Level;
            // Without a resolved host level there is nothing to match against.
            if (hostLvl == null) return;

            // Find link level matching elevation at host level (1 ft tolerance)
            double dz = t?.Origin.Z ?? 0;
            // Picks the link level nearest the host level once offset: host at 12 ft, dz 0.5, link
            // levels 0 and 11.2 give distances 12.5 and 0.3, so 11.2 wins.
            var llvl = new FilteredElementCollector(linkDoc).OfClass(typeof(Level))
                .Cast<Level>()
                .OrderBy(l => Math.Abs(l.Elevation + dz - hostLvl.ElevationFt))
                .FirstOrDefault();
            if (llvl == null) { fa.Warnings.Add($"Link '{linkName}': no levels."); return; }
            // The nearest link level is rejected when more than 1 ft away, so that link
            // contributes nothing to this floor.
            if (Math.Abs(llvl.Elevation + dz - hostLvl.ElevationFt) > 1.0)
            {
                fa.Warnings.Add($"Link '{linkName}': no level matching host {hostLvl.Name} within 1 ft (closest = {llvl.Name} at {llvl.Elevation:F2} ft).");
                return;
            }

            // Counts taken before collecting let the summary report only this link's additions.
            int roomsBefore = fa.Rooms.Count;
            int wallsBefore = fa.Walls.Count;
            int ceilBefore  = fa.Ceilings.Count;
            int structBefore = fa.Structure.Count;

            CollectRooms    (linkDoc, llvl.Id, t, linkName, fa);
            CollectWalls    (linkDoc, llvl.Id, t, linkName, fa);
            CollectCeilings (linkDoc, llvl.Id, t, linkName, fa);
            CollectStructure(linkDoc, llvl.Id, t, linkName, fa);

            int r = fa.Rooms.Count - roomsBefore;
            int w = fa.Walls.Count - wallsBefore;
            int c = fa.Ceilings.Count - ceilBefore;
            int s = fa.Structure.Count - structBefore;
            // Links that add nothing get no summary line; Warnings therefore also carries
            // informational entries.
            if (r + w + c + s > 0)
                fa.Warnings.Add($"Link '{linkName}' (lvl '{llvl.Name}'): +{r} rooms, +{w} walls, +{c} ceilings, +{s} struct.");
        }

        // ── floor envelope = union of every meaningful shape extent ────────
        private static void ComputeFloorEnvelope(FloorAnalysis fa)
        {
            // Infinite seeds make the first shape set all four bounds.
            double mnX = double.PositiveInfinity, mnY = double.PositiveInfinity;
            double mxX = double.NegativeInfinity, mxY = double.NegativeInfinity;
            // Local function updates the captured bounds in place.
            void Add(double a, double b, double c, double d)
            {
                if (a < mnX) mnX = a; if (b < mnY) mnY = b;
                if (c > mxX) mxX = c; if (d > mxY) mxY = d;
            }
            foreach (var r in fa.Rooms)    Add(r.MinX, r.MinY, r.MaxX, r.MaxY);
            foreach (var c in fa.Ceilings) Add(c.MinX, c.MinY, c.MaxX, c.MaxY);
            // Walls and MEP runs are segments, so their min/max endpoints form the box.
            foreach (var w in fa.Walls)    Add(Math.Min(w.X1, w.X2), Math.Min(w.Y1, w.Y2),
                                              Math.Max(w.X1, w.X2), Math.Max(w.Y1, w.Y2));
            foreach (var s in fa.Structure) Add(s.MinX, s.MinY, s.MaxX, s.MaxY);
            foreach (var m in fa.Mep)      Add(Math.Min(m.X1, m.X2), Math.Min(m.Y1, m.Y2),
                                              Math.Max(m.X1, m.X2), Math.Max(m.Y1, m.Y2));
            // With no shapes at all the envelope defaults to a 0–100 ft square; one shape is
            // enough to make all four bounds finite, so checking mnX suffices.
            if (double.IsInfinity(mnX)) { mnX = mnY = 0; mxX = mxY = 100; }
            fa.MinX = mnX; fa.MinY = mnY; fa.MaxX = mxX; fa.MaxY = mxY;
        }

        // ── parameter helpers ──────────────────────────────────────────────
        private static string ReadStringParam(Element el, BuiltInParameter bip)
        {
            // Returns "" when the parameter is absent, empty or unreadable, so callers need no
            // null checks.
            try { return el?.get_Parameter(bip)?.AsString() ?? ""; }
            catch { return ""; }
        }

        private static string ReadSystemName(Element el)
        {
            try
            {
                // The first parameter that exists wins, even if its value is empty; later ones are
                // not consulted.
                var p = el?.get_Parameter(BuiltInParameter.RBS_SYSTEM_NAME_PARAM)
                     ?? el?.get_Parameter(BuiltInParameter.RBS_DUCT_SYSTEM_TYPE_PARAM)
                     ?? el?.get_Parameter(BuiltInParameter.RBS_PIPING_SYSTEM_TYPE_PARAM);
                if (p == null) return "";
                // Display text comes first, which names system types stored as element ids; plain
                // string storage is the fallback.
                return p.AsValueString() ?? p.AsString() ?? "";
            }
            catch { return ""; }
        }

        private static double TryReadDouble(Element el, BuiltInParameter bip)
        {
            try
            {
                var p = el?.get_Parameter(bip);
                if (p == null) return 0;
                // Non-double parameters give 0, so 0 also means missing or unreadable; values stay
                // in Revit internal units.
                if (p.StorageType != StorageType.Double) return 0;
                return p.AsDouble();
            }
            catch { return 0; }
        }

        // ── room-name classification ───────────────────────────────────────
        private static readonly Regex NoGoRoomRe = new Regex(
            @"\b(electrical|elec rm|elec\.|elec\s*room|it\s*room|it\s*closet|telecom|telcom|server|data\s*closet|data\s*room|mdf|idf|mechanical|mech\s*room|mech\.\s*rm|mech\s*mezzanine|boiler|chiller|switchgear|transformer|generator|fire\s*pump|fire\s*riser|janitorial|janitor|stair|elevator|elev\s*shaft|shaft)\b",
            RegexOptions.IgnoreCase | RegexOptions.Compiled);

        /// <summary>
        /// Whole-word, case-insensitive corridor names, consulted only after the NoGo pattern
        /// fails.
        /// </summary>
        private static readonly Regex CorridorRoomRe = new Regex(
            @"\b(corridor|corr\.|hall|hallway|passage|breezeway|gallery|lobby)\b",
            RegexOptions.IgnoreCase | RegexOptions.Compiled);

        /// <summary>Room / space classification.</summary>
        public enum RoomKind
        {
            /// <summary>
            /// Generic is the default when neither name pattern matches.
            /// </summary>
            Generic = 0,
            Corridor,
            NoGo   // IT / mech / elec / stair
        }

        public class FloorInfo
        {
            /// <summary>
            /// Element id held as a long so it can be compared with converted ids from any Revit
            /// version.
            /// </summary>
            public long   LevelId;
            public string Name;
            public double ElevationFt;
            /// <summary>
            /// Elevation of the next level up, or 20 ft above ElevationFt for the topmost level.
            /// </summary>
            public double NextLevelElevFt;
        }

        public class RoomRect
        {
            public long     Id;
            public string   Name;
            public string   Number;
            public RoomKind Kind;
            public double MinX, MinY, MinZ, MaxX, MaxY, MaxZ;
            public double AreaSqFt;
        }

        public class CeilingRect
        {
            public long   Id;
            public string TypeName;
            /// <summary>
            /// Bottom of the ceiling's bounding box in host coordinates.
            /// </summary>
            public double HeightFt;
            public double MinX, MinY, MaxX, MaxY;
        }

        public class WallSeg
        {
            public long   Id;
            public string TypeName;
            /// <summary>
            /// Raw fire-rating parameter text, "" when unset; IsFireRated is derived from it.
            /// </summary>
            public string FireRatingHrs;
            public bool   IsFireRated;
            public string RatingCode;
            /// <summary>
            /// Plan endpoints in host coordinates, vertical extents from the bounding box, and
            /// thickness from the type width.
            /// </summary>
            public double X1, Y1, X2, Y2, TopZ, BottomZ, ThicknessFt;
        }

        public class StructItem
        {
            public long   Id;
            public string Category;
            public string TypeName;
            public double MinX, MinY, MinZ, MaxX, MaxY, MaxZ;
            /// <summary>
            /// True for items from a transformed link; LinkName is "(host)" otherwise.
            /// </summary>
            public bool   FromLink;
            public string LinkName;
        }

        public class MepRun
        {
            public long   Id;
            public string Category;
            public string SystemName;
            /// <summary>
            /// Segment endpoints; the envelope reads only their X and Y.
            /// </summary>
            public double X1, Y1, Z1, X2, Y2, Z2;
            public double Diameter, Width, Height;
        }

        public class FloorAnalysis
        {
            public FloorInfo Level;
            /// <summary>
            /// Plan envelope written by ComputeFloorEnvelope; zero until it runs.
            /// </summary>
            public double MinX, MinY, MaxX, MaxY;
            public List<RoomRect>     Rooms       = new List<RoomRect>();
            public List<CeilingRect>  Ceilings    = new List<CeilingRect>();
            public List<WallSeg>      Walls       = new List<WallSeg>();
            public List<StructItem>   Structure   = new List<StructItem>();
            public List<MepRun>       Mep         = new List<MepRun>();
            public List<string>       Warnings    = new List<string>();

            public int Counts_Rooms     => Rooms.Count;
            public int Counts_Ceilings  => Ceilings.Count;
            /// <summary>
            /// Recounted on every access rather than cached.
            /// </summary>
            public int Counts_FireWalls => Walls.Count(w => w.IsFireRated);
            public int Counts_Structure => Structure.Count;
            public int Counts_Mep       => Mep.Count;
        }
    }
}
