using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using Newtonsoft.Json;
using FentaRel.Helpers;
using FentaRel.Models;

namespace FentaRel.Services
{
    public partial class SleeveService
    {
        // One sleeve solid built the same way for either shape, round or rectangular.
        // Round is an OD diameter; rectangular is W by H. No pad. lenFt is the solid's full length along the axis.
        private static Solid BuildSleeveSolid(XYZ center, XYZ axis,
            bool round, double odFt, double wFt, double hFt, double lenFt)
        {
            // The extrusion needs a positive length, so anything under 0.01 ft is raised to 0.01
            // ft.
            if (lenFt < 0.01) lenFt = 0.01;
            // A missing or zero axis falls back to X so Normalize never divides by zero.
            XYZ a = axis; if (a == null || a.GetLength() < 1e-9) a = XYZ.BasisX;
            a = a.Normalize();
            // Near-vertical axes take BasisX projected onto the profile plane as the first
            // in-plane direction. Otherwise the horizontal perpendicular is used, which keeps the
            // profile axis-aligned in plan.
            XYZ perp = Math.Abs(a.Z) > 0.9 ? (XYZ.BasisX - a * a.X).Normalize() : new XYZ(-a.Y, a.X, 0).Normalize();
            XYZ perp2 = a.CrossProduct(perp).Normalize();
            // Loop placed around a point on the solid's axis, so the solid sits evenly about that point.
            CurveLoop CircleLoop(XYZ basePt, double radius)
            {
                Arc halfA = Arc.Create(basePt, radius, 0, Math.PI, perp, perp2);
                Arc halfB = Arc.Create(basePt, radius, Math.PI, 2 * Math.PI, perp, perp2);
                return CurveLoop.Create(new List<Curve> { halfA, halfB });
            }
            CurveLoop RectLoop(XYZ basePt, double halfW, double halfH)
            {
                XYZ p00 = basePt - perp * halfW - perp2 * halfH, p10 = basePt + perp * halfW - perp2 * halfH;
                XYZ p11 = basePt + perp * halfW + perp2 * halfH, p01 = basePt - perp * halfW + perp2 * halfH;
                return CurveLoop.Create(new List<Curve> {
                    Line.CreateBound(p00,p10), Line.CreateBound(p10,p11), Line.CreateBound(p11,p01), Line.CreateBound(p01,p00) });
            }
            XYZ baseA = center - a * (lenFt / 2.0);                      // solid span
            // The hole is 4% longer than the solid, 2% past each end, so the difference cuts clean
            // through both faces instead of leaving a skin. For lenFt 1.0, openLen is 1.04 and
            // baseB sits 0.52 behind the centre, against 0.50 for baseA.
            double openLen = lenFt * 1.04;                               // hole 2% longer at each end
            XYZ baseB = center - a * (openLen / 2.0);
            try
            {
                Solid solid; Solid hole = null;
                if (round)
                {
                    double r = Math.Max(odFt, 0.01) / 2.0;
                    solid = GeometryCreationUtilities.CreateExtrusionGeometry(
                        new List<CurveLoop> { CircleLoop(baseA, r) }, a, lenFt);
                    // The hole is the solid's outline shrunk by DamperExtraClearance, so the
                    // result is a tube wall of that thickness. When the shrunk radius is 0.005 ft
                    // or less, no hole is made and the solid is returned whole.
                    double rOpen = r - DamperExtraClearance;
                    if (rOpen > 0.005)
                        hole = GeometryCreationUtilities.CreateExtrusionGeometry(
                            new List<CurveLoop> { CircleLoop(baseB, rOpen) }, a, openLen);
                }
                else
                {
                    double w = Math.Max(wFt, 0.01) / 2.0, h = Math.Max(hFt, 0.01) / 2.0;
                    solid = GeometryCreationUtilities.CreateExtrusionGeometry(
                        new List<CurveLoop> { RectLoop(baseA, w, h) }, a, lenFt);
                    double wOpen = w - DamperExtraClearance, hOpen = h - DamperExtraClearance;
                    if (wOpen > 0.005 && hOpen > 0.005)
                        hole = GeometryCreationUtilities.CreateExtrusionGeometry(
                            new List<CurveLoop> { RectLoop(baseB, wOpen, hOpen) }, a, openLen);
                }
                if (solid == null) return null;
                if (hole != null)
                {
                    try
                    {
                        Solid cut = BooleanOperationsUtils.ExecuteBooleanOperation(
                            solid, hole, BooleanOperationsType.Difference);
                        // A difference that fails or leaves no volume falls back to the uncut
                        // solid, so a sleeve is still placed.
                        if (cut != null && cut.Volume > 1e-9) return cut;
                    } catch { }
                }
                return solid;
            }
            catch { return null; }
        }

        // Record a winning pen for the post-pass. Only pipe penetrations are kept.
        private void RecordGangPen(List<GangPen> pens, Element sleeve, Element mep, XYZ axis, string wallHostKey, object hostWall = null)
        {
            try
            {
                if (pens == null || sleeve == null || mep == null) return;
                if (_settings == null || !_settings.GangPipesEnabled) return;
                MepTrade trade = ClassifyMepTrade(mep);
                if (trade != MepTrade.PlumbingPipe && trade != MepTrade.MechPipe) return;
                // BBox captured now: writing the anchor as a comment can move it.
                BoundingBoxXYZ bb = null;
                try { bb = sleeve.get_BoundingBox(null); } catch { }
                // A zero or missing axis is treated as vertical, which makes the sleeve a floor
                // crossing.
                XYZ ax = axis != null && axis.GetLength() >= 1e-9 ? axis : XYZ.BasisZ;
                // Only an axis within about 26° of vertical counts as a floor crossing. A floor
                // gets its host key from the sleeve's mid Z, and a wall takes the key it was
                // given.
                bool floor = Math.Abs(ax.Normalize().Z) > 0.9;
                pens.Add(new GangPen
                {
                    SleeveId = sleeve.Id, MepUid = mep.UniqueId,
                    HostKey = floor ? (bb != null ? FloorHostKey((bb.Min.Z + bb.Max.Z) * 0.5) : null) : (wallHostKey ?? "W:"),
                    Axis = ax, BoxMin = bb?.Min, BoxMax = bb?.Max, LenFt = 0, HostWall = hostWall
                });
            }
            catch { }
        }

        // World bounds first, then each pen's own measured frame.
        private void FillPenBounds(List<GangPen> pens)
        {
            FillPenWorldBounds(pens);
            foreach (var p in pens)
                if (p != null && p.Frame == null) p.Frame = MeasuredSleeve(p.SleeveId);
        }

        // Reads a sleeve's own measured frame. Null when it cannot be read.
        private SleeveFrame MeasuredSleeve(ElementId id)
        {
            try
            {
                DirectShape ds = id == null ? null : _doc.GetElement(id) as DirectShape;
                return ds == null ? null : TryGetSleeveFrame(ds);
            }
            catch { return null; }
        }

        private void FillPenWorldBounds(List<GangPen> pens)
        {
            // Revit caches, so a sleeve only just made reads as without bounds until the document regenerates.
            if (!pens.Any(p => p != null && p.BoxMin == null)) return;
            // A regeneration failure is rethrown so the enclosing transaction fails as a whole.
            // Any other failure only loses bounds for the fresh sleeves, and those are dropped
            // below.
            try { _doc.Regenerate(); }
            catch (Autodesk.Revit.Exceptions.RegenerationFailedException) { throw; }
            catch (Exception e) {
                // Say what failed, and proceed regardless.
                DiagLog("Gang: regenerate failed: " + e.Message);
            }
            // This iterates over a copy because pens without bounds are removed from the list
            // inside the loop.
            foreach (var p in pens.Where(q => q != null && q.BoxMin == null).ToList())
            {
                BoundingBoxXYZ bb = null;
                try { bb = p.SleeveId == null ? null : _doc.GetElement(p.SleeveId)?.get_BoundingBox(null); } catch { }
                if (bb == null) { DiagLog("Gang: sleeve " + p.SleeveId?.Value + " has no bounds, so it stays a single sleeve."); pens.Remove(p); continue; }
                p.BoxMin = bb.Min; p.BoxMax = bb.Max;
                // A floor pen recorded before its bounds were known gets its host key here.
                if (p.HostKey == null) p.HostKey = FloorHostKey((bb.Min.Z + bb.Max.Z) * 0.5);
            }
        }

        // The Z a floor belongs to, to the foot, so the slab we read back and the
        // slab we cut agree. Two different floors a foot apart do not.
        private static string FloorHostKey(double z) { return "F:" + Math.Round(z).ToString(); }

        // Wherever two or more sleeves on one object are within the gap, they are stood in
        // one box. Run after the per-object pass: each object first gets its own sleeve sized
        // to it alone, and a gang then replaces what crowded together. A sleeve that is not
        // upsized stays as it was, the same as a single opening.
        private void GangPipeSleevesIntoBoxes(List<GangPen> pens, List<ElementId> placed)
        {
            if (_settings == null || !_settings.GangPipesEnabled) return;
            if (pens == null || pens.Count < 1) return;
            FillPenBounds(pens);
            // The gap is clamped to 0–24 inches and converted to feet, so 6" becomes 0.5 ft.
            double gapFt = Math.Max(0, Math.Min(24, _settings.GangPipesGapInches)) / 12.0;
            // Sleeves already standing in the building count just as the fresh ones do.
            // Left out, a run placed here reads a crowded gap, grows a second box over the
            // first, and replaces it: two boxes that both claim the same pipes.
            try { AugmentWithExistingFloorPipeSleeves(pens); }
            catch (Exception badEx) { DiagLog("Augment existing floor sleeves THREW: " + badEx.Message); }
            // The run counts as a floor run when any pen is vertical, and only boxes of that kind
            // are reconciled.
            bool floorKind = pens.Any(p => p != null && p.Axis != null && Math.Abs(p.Axis.Z) > 0.9);
            try { ReconcileExistingGangBoxes(pens, floorKind, gapFt); }
            catch (Autodesk.Revit.Exceptions.RegenerationFailedException) { throw; }
            catch (Exception ex) { DiagLog("Existing gang boxes THREW: " + ex.Message); }
            // Too few to gang unless a sleeve of this run grew a standing box.
            if (pens.Count < 2) return;
            int ganged = 0;
            // Only pens on the same host can share a box. Pens with no key all fall into one ""
            // group.
            foreach (var grp in pens.Where(p => p != null && p.SleeveId != null).GroupBy(p => p.HostKey ?? ""))
            {
                var pensOnHost = grp.ToList();
                if (pensOnHost.Count < 2) continue;
                int n = pensOnHost.Count;
                var parent = new int[n];
                for (int i = 0; i < n; i++) parent[i] = i;
                // Union-find with path halving. Closeness chains, so if A is near B and B is near
                // C, all three go in one box even when A and C are far apart.
                int Find(int x) { while (parent[x] != x) { parent[x] = parent[parent[x]]; x = parent[x]; } return x; }
                void Union(int a, int b) { int ra = Find(a), rb = Find(b); if (ra != rb) parent[ra] = rb; }
                for (int i = 0; i < n; i++)
                    for (int j2 = i + 1; j2 < n; j2++)
                        if (PenGapFt(pensOnHost[i], pensOnHost[j2]) <= gapFt) Union(i, j2);
                var comps = new Dictionary<int, List<GangPen>>();
                for (int i = 0; i < n; i++)
                {
                    int r = Find(i);
                    if (!comps.TryGetValue(r, out var g)) { g = new List<GangPen>(); comps[r] = g; }
                    g.Add(pensOnHost[i]);
                }
                foreach (var comp in comps.Values)
                {
                    // A sleeve with no neighbour inside the gap keeps its single opening.
                    if (comp.Count < 2) continue;
                    try { if (BuildOneGangBox(comp, placed)) ganged++; }
                    catch (Autodesk.Revit.Exceptions.RegenerationFailedException) { throw; }
                    catch (Exception ex) { DiagLog("BuildOneGangBox THREW: " + ex.Message); }
                }
            }
            if (ganged > 0)
                DiagLog($"Gang: {ganged} box penetration(s) placed (gap≤{_settings.GangPipesGapInches}\").");
            else
            {
                // Say why, or an empty log reads the same as a crash.
                double closest = double.MaxValue;
                var all = pens.Where(p => p != null && p.SleeveId != null).ToList();
                // The closest same-host gap is measured only to explain in the log why nothing
                // ganged.
                for (int a = 0; a < all.Count; a++)
                    for (int b = a + 1; b < all.Count; b++)
                        if (all[a].HostKey == all[b].HostKey)
                            closest = Math.Min(closest, PenGapFt(all[a], all[b]));
                DiagLog("Gang: no box from " + all.Count + " pipe sleeve(s); closest gap on one host " + (closest == double.MaxValue ? "none" : (closest * 12).ToString("0.###") + "\"") + ", limit " + _settings.GangPipesGapInches + "\".");
            }
        }

        // Pens for floor pipe sleeves already standing on this run's floors, so a new
        // run judges its gap against them rather than reading an empty floor. Sleeves
        // that are already gang boxes are left out. Read failures are skipped
        // individually, so one corrupt sleeve does not discard the rest of the building.
        private void AugmentWithExistingFloorPipeSleeves(List<GangPen> pens)
        {
            var hosts = new HashSet<string>(StringComparer.Ordinal);
            foreach (var p in pens)
                if (p != null && p.Axis != null && Math.Abs(p.Axis.Z) > 0.9 && !string.IsNullOrEmpty(p.HostKey))
                    hosts.Add(p.HostKey);
            // No floor sleeve of this run: nothing to find, and nobody to act for.
            if (hosts.Count == 0) return;
            var have = new HashSet<long>();
            // Ids already in the run are skipped so that no sleeve is counted twice.
            foreach (var p in pens) if (p?.SleeveId != null) have.Add(p.SleeveId.Value);
            foreach (var e in new FilteredElementCollector(_doc).WherePasses(SleeveClassFilter()).ToElements())
            {
                try
                {
                    if (!ElementHelper.IsSleeve(e)) continue;
                    if (have.Contains(e.Id.Value)) continue;
                    string c0 = e.get_Parameter(BuiltInParameter.ALL_MODEL_INSTANCE_COMMENTS)?.AsString() ?? "";
                    // Sleeves that are already gang boxes are handled by the reconcile step, not
                    // here.
                    if (c0.IndexOf(GangMembersTag, StringComparison.OrdinalIgnoreCase) >= 0) continue;
                    if (c0.IndexOf("|Kind:floor", StringComparison.OrdinalIgnoreCase) < 0) continue;
                    string uid = ParseSleeveParentUid(c0);
                    if (string.IsNullOrEmpty(uid)) continue;
                    var bb = e.get_BoundingBox(null);
                    if (bb == null) continue;
                    string hk = FloorHostKey((bb.Min.Z + bb.Max.Z) * 0.5);
                    // Only floors this run touches are read, matched by the same rounded-Z key.
                    if (!hosts.Contains(hk)) continue;
                    var mep = _doc.GetElement(uid);
                    if (mep == null) continue;
                    MepTrade trade = ClassifyMepTrade(mep);
                    if (trade != MepTrade.PlumbingPipe && trade != MepTrade.MechPipe) continue;
                    // Pipes that run along the slab rather than through it are never ganged.
                    if (RunsAlongSlab(mep, out double zOnSlab)) continue;
                    // A floor sleeve crosses the slab, so its axis is Z.
                    pens.Add(new GangPen
                    {
                        SleeveId = e.Id, MepUid = uid, HostKey = hk,
                        Axis = XYZ.BasisZ, BoxMin = bb.Min, BoxMax = bb.Max, LenFt = 0,
                        Frame = MeasuredSleeve(e.Id), Existing = true
                    });
                    // The id is recorded so a duplicate returned by the collector is not added
                    // again.
                    have.Add(e.Id.Value);
                }
                catch { }
            }
        }

        // Standing gang boxes met by this run's fresh sleeves. A box whose every member
        // this run crosses right at the box is rebuilt from the run's sleeves, unless it
        // also serves other parts; a box within reach of the nearest fresh sleeve on the
        // same host joins the run's pens and grows to take them.
        private void ReconcileExistingGangBoxes(List<GangPen> pens, bool floorKind, double gapFt)
        {
            var fresh = pens.Where(p => p != null && !p.Existing && p.BoxMin != null).ToList();
            if (fresh.Count == 0) return;
            // Every sleeve already in the pens, fresh or existing, is kept from being read back as
            // a standing box.
            var skip = new HashSet<long>(pens.Where(p => p?.SleeveId != null).Select(p => p.SleeveId.Value));
            var rebuild = new List<ElementId>();
            int grown = 0;
            using (Measuring())
            {
                foreach (var box in ExistingGangBoxes(floorKind, skip))
                {
                    var atBox = fresh.Where(p => AtBoxCrossing(p, box)).ToList();
                    if (atBox.Count == 0) continue;
                    Element bex = null;
                    try { bex = _doc.GetElement(box.SleeveId); } catch { }
                    if (bex != null)
                    {
                        string locked = CanEditSleeve(bex);
                        if (locked != null) { DiagLog("Gang: box " + box.SleeveId.Value + " stays as it is. " + locked); continue; }
                    }
                    // On floors, members that run along the slab do not count towards whether the
                    // run covers the box.
                    var members = floorKind ? box.Members.Where(m => !PartRunsAlongSlab(m)).ToList() : box.Members;
                    if (members.Count == 0)
                    {
                        DiagLog("Gang: box " + box.SleeveId.Value + " holds only pipes along the slab, so no new sleeve joins it.");
                        continue;
                    }
                    // 0.05 ft is about 0.6". Within that, a fresh sleeve sits on the box itself.
                    var over = atBox.Where(p => AcrossGapFt(p, box) <= 0.05).ToList();
                    double reachFt = gapFt;
                    // A rebuild happens only when every remaining member is one this run places
                    // right at the box.
                    if (members.All(m => over.Any(p => string.Equals(p.MepUid, m, StringComparison.OrdinalIgnoreCase))))
                    {
                        if (!ServesOtherParts(box, fresh, out string why)) { rebuild.Add(box.SleeveId); continue; }
                        DiagLog("Gang: box " + box.SleeveId.Value + " stays open (" + why + "), so it grows to take this run's sleeves.");
                        // A box that also serves other parts must grow, so its reach is at least
                        // 0.05 ft even when the gap is zero.
                        reachFt = Math.Max(gapFt, 0.05);
                    }
                    var nearest = atBox.Where(p => AcrossGapFt(p, box) <= reachFt && SameHost(p, box))
                        .OrderBy(p => AcrossGapFt(p, box)).FirstOrDefault();
                    if (nearest != null)
                    {
                        // The box borrows the nearest sleeve's host key so the grouping below puts
                        // it with that sleeve.
                        box.HostKey = nearest.HostKey;
                        pens.Add(box);
                        grown++;
                    }
                }
                if (grown > 0) DiagLog("Gang: " + grown + " existing box(es) grow to take this run's sleeves.");
                if (rebuild.Count == 0) return;
                // User-set sizes are stored before the boxes are deleted, so the rebuilt ones can
                // keep them.
                RememberUserSizedSleeves(_doc, rebuild);
                int removed = 0;
                foreach (var id in rebuild)
                    if (RemoveWithPoints(id)) removed++;
                DiagLog("Gang: " + removed + " box(es) rebuilt from this run's sleeves.");
            }
        }

        // A box serving parts this run does not cross belongs to them too, and is not
        // rebuilt to fit one run.
        private bool ServesOtherParts(GangPen box, List<GangPen> fresh, out string why)
        {
            why = null;
            Element bex = null; try { bex = box.SleeveId == null ? null : _doc.GetElement(box.SleeveId); } catch { }
            if (bex == null) return false;
            var sides = ReadOpening(bex);
            var partUids = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (string uid in box.Members.Concat(fresh.Select(p => p.MepUid)))
            {
                if (string.IsNullOrEmpty(uid)) continue;
                partUids.Add(uid);
                Element pex = null; try { pex = _doc.GetElement(uid); } catch { }
                // Fittings joined to a part that fully crosses the opening count as this run's
                // too.
                if (pex != null && sides != null && CrossesFully(sides, pex))
                    partUids.UnionWith(WithJoinedFittings(new[] { pex }));
            }
            return OtherPartPassesThrough(bex, partUids, out why, sides);
        }

        private static bool SameHost(GangPen pen, GangPen box)
        {
            // Every floor box is taken as on the host because the floor key has already matched
            // it. A wall box must pass the solid test.
            if (Math.Abs((box.Axis ?? XYZ.BasisZ).Normalize().Z) > 0.9) return true;
            var wall = (pen?.HostWall) as WallEntry;
            return wall != null && HostHolds(wall, box);
        }

        // A slab's bounding is as big as the tallest object on it, and an axis line
        // judges sleeves that are not on the one object at all. The wall has an actual
        // extent: the object must come clear out the other side, and this sleeve must be
        // one the wall really holds.
        private static bool HostHolds(WallEntry wall, GangPen box)
        {
            try
            {
                Solid w = wall?.WorldSolid;
                if (w == null || box?.BoxMin == null || box.BoxMax == null) return false;
                // At the sleeve's own centre, not the mouth: a sleeve is its recess
                // prism plus the opening, every solid sharing its plane, and a point on
                // that plane cuts all of them, so a set of sleeves on one object clears
                // every test together or fails it together.
                var c = box.Frame?.Center ?? (box.BoxMin + box.BoxMax) * 0.5;
                var n = (box.Axis ?? XYZ.BasisZ).Normalize();
                // The probe runs at least 1 ft each way, or the box diagonal when that is longer,
                // so it reaches past the wall's faces.
                double far = Math.Max(1.0, (box.BoxMax - box.BoxMin).GetLength());
                var seg = Line.CreateBound(c - n * far, c + n * far);
                var inter = w.IntersectWithCurve(seg, new SolidCurveIntersectionOptions { ResultType = SolidCurveIntersectionMode.CurveSegmentsInside });
                for (int i = 0; i < inter.SegmentCount; i++)
                {
                    var s = inter.GetCurveSegment(i);
                    double a = (s.GetEndPoint(0) - c).DotProduct(n), b = (s.GetEndPoint(1) - c).DotProduct(n);
                    // A segment inside the wall that spans the centre plane, within 1e-6 ft,
                    // proves the wall holds this sleeve.
                    if (Math.Min(a, b) <= 1e-6 && Math.Max(a, b) >= -1e-6) return true;
                }
                return false;
            }
            catch { return false; }
        }

        // Standing gang boxes of the given kind as pens, with the member uids carried
        // in their comments. Sleeves in the skip set are left out.
        private List<GangPen> ExistingGangBoxes(bool floorKind, HashSet<long> skip)
        {
            var pens = new List<GangPen>();
            foreach (var e in new FilteredElementCollector(_doc).WherePasses(SleeveClassFilter()).ToElements())
            {
                try
                {
                    if (skip.Contains(e.Id.Value) || !ElementHelper.IsSleeve(e)) continue;
                    string c0 = CommentsOf(e);
                    // Footing sleeves can carry member uids but are not gang boxes.
                    if (FootingSleevePolicy.IsFootingComments(c0)) continue; // footing sleeve, not a gang box
                    var uids = ParseSleeveGangMemberUids(c0);
                    if (uids.Count == 0) continue;
                    bool isFloor = c0.IndexOf("|Kind:floor", StringComparison.OrdinalIgnoreCase) >= 0;
                    if (isFloor != floorKind) continue;
                    var bb = e.get_BoundingBox(null);
                    if (bb == null) continue;
                    // Measured axis first, then the stored one; a floor box falls back to vertical.
                    var frame = MeasuredSleeve(e.Id);
                    // The measured axis wins, then the axis stored in the comment. Only a floor
                    // box falls back to vertical, and a wall box with neither is skipped.
                    XYZ stored = (frame?.Axis) ?? TryParseAxisSegment(c0) ?? (isFloor ? XYZ.BasisZ : null);
                    var pen = stored;
                    if (pen == null) continue;
                    pens.Add(new GangPen
                    {
                        SleeveId = e.Id, Axis = pen.Normalize(), BoxMin = bb.Min, BoxMax = bb.Max,
                        Frame = frame, Existing = true,
                        Members = uids
                    });
                }
                catch { }
            }
            return pens;
        }

        private List<string> UidsOf(IEnumerable<ElementId> ids)
        {
            var o = new List<string>();
            foreach (var id in ids)
            {
                // Elements that are missing or have no uid are left out, so the result can be
                // shorter than the input.
                try { string u = id == null ? null : _doc.GetElement(id)?.UniqueId; if (!string.IsNullOrEmpty(u)) o.Add(u); }
                catch { }
            }
            return o;
        }

        private static void PenBasis(XYZ axis, out XYZ n, out XYZ u, out XYZ v)
        {
            n = (axis == null || axis.GetLength() < 1e-9 ? XYZ.BasisZ : axis).Normalize();
            // The same basis rule as the sleeve solid, so measured and built frames line up.
            u = Math.Abs(n.Z) > 0.9 ? (XYZ.BasisX - n * n.X).Normalize() : new XYZ(-n.Y, n.X, 0).Normalize();
            v = n.CrossProduct(u).Normalize();
        }
    }
}
