/*
 * Finds MEP runs, fittings, accessories, fabrication parts and equipment that sit too near a wall,
 * ride just above a wall top, or pass through a wall, and can also find mechanical equipment whose
 * front access space is blocked. CheckWallClearance drives the work: it collects subjects for the
 * chosen scope, indexes host walls and, if asked, linked walls, prefiltered to the subjects'
 * padded extent, and then tests each subject against each candidate wall. The cheap box and
 * sample-point tests run first, and the costly solid intersection runs only after them. Findings
 * become Violation records in a ClearanceResult, with a table of at most 50 entries sorted by
 * shortfall and a summary message, and ColorViolations, ClearColors and SelectViolations act on
 * those records. Progress is reported to FentaRelPane, and both passes stop at one shared
 * two-minute stopwatch budget.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using FentaRel.Helpers;
using FentaRel.UI;

namespace FentaRel.Services
{
    /// <summary>
    /// Clearance check of model elements against walls (local and optionally linked):
    /// elements closer than the required clearance, elements sitting just above a wall top,
    /// wall penetrations (excluded from the count) and, optionally, blocked service access
    /// in front of mechanical equipment.
    /// </summary>
    public sealed class ClearanceCheckService
    {
        /// <summary>
        /// Null when the constructor receives a null UIDocument; CheckWallClearance then returns an
        /// error result instead of running.
        /// </summary>
        private readonly Document _doc;
        /// <summary>
        /// Used by the Selection scope and by SelectViolations; ColorViolations and ClearColors
        /// work only from their arguments.
        /// </summary>
        private readonly UIDocument _uidoc;

        /// <summary>Override colors per violation type.</summary>
        public static readonly Color ColorTooClose      = new Color(255, 160, 0);
        /// <summary>
        /// ColorForType maps each violation Type string to one of these four colors; any unknown
        /// type falls back to ColorTooClose.
        /// </summary>
        public static readonly Color ColorPenetration   = new Color(160, 0, 200);
        public static readonly Color ColorOverWall      = new Color(0, 200, 200);
        public static readonly Color ColorServiceAccess = new Color(220, 30, 30);

        /// <summary>
        /// Tolerance in feet, Revit's internal length unit, used for box overlaps, zero-length
        /// checks and the lower bound of a too-close distance.
        /// </summary>
        private const double EPS = 0.0001;
        /// <summary>
        /// Caps the subject list and the equipment list separately, dropping items past the cap in
        /// collector order; only the subject cap sets Capped, and the equipment cap sets no flag.
        /// </summary>
        private const int MAX_SUBJECTS = 5000;
        /// <summary>
        /// Only the table (TopViolations) is cut to this many entries; AllViolations keeps every
        /// record for coloring and selection.
        /// </summary>
        private const int TOP_LIMIT = 50;
        /// <summary>
        /// Max vertical gap (above wall top) that still counts as riding the wall for “over-wall”.
        /// The check uses the nearer of this and the actual gap to the next level above.
        /// </summary>
        private const double OVER_WALL_MAX_GAP_FT = 30.0;
        /// <summary>Level elevations within this of the wall top are "the floor you're on" (snap), not the next ceiling.</summary>
        private const double LEVEL_SNAP_FT = 1.0;
        /// <summary>
        /// Upper bound on segments per location curve in BuildSamplePoints, so a 200 ft run gets 64
        /// segments (65 points) rather than 200.
        /// </summary>
        private const int MAX_CURVE_SAMPLES = 64;

        /// <summary>
        /// Soft wall-clock budget. Long passes (whole model / large scopes) stop here with a
        /// “stopped early” message instead of running forever.
        /// </summary>
        private const long TIME_BUDGET_MS = 120000;

        // Subjects are the MEP runs, fittings, accessories, fabrication parts and equipment checked
        // against walls; whatever stands in front of an equipment unit (those, walls and structure)
        // blocks its service access.
        private static readonly BuiltInCategory[] SubjectCategories =
        {
            BuiltInCategory.OST_PipeCurves, BuiltInCategory.OST_DuctCurves, BuiltInCategory.OST_Conduit, BuiltInCategory.OST_CableTray,
            BuiltInCategory.OST_FlexPipeCurves, BuiltInCategory.OST_FlexDuctCurves, BuiltInCategory.OST_PipeFitting, BuiltInCategory.OST_DuctFitting,
            BuiltInCategory.OST_ConduitFitting, BuiltInCategory.OST_CableTrayFitting, BuiltInCategory.OST_PipeAccessory, BuiltInCategory.OST_DuctAccessory,
            BuiltInCategory.OST_FabricationPipework, BuiltInCategory.OST_FabricationDuctwork, BuiltInCategory.OST_FabricationContainment,
            BuiltInCategory.OST_MechanicalEquipment, BuiltInCategory.OST_ElectricalEquipment, BuiltInCategory.OST_PlumbingFixtures,
        };
        /// <summary>
        /// Obstructions for the service-access box are every subject category plus walls,
        /// architectural and structural columns and structural framing; only host-document elements
        /// are searched with it.
        /// </summary>
        private static readonly BuiltInCategory[] ObstructionCategories = SubjectCategories.Concat(new[]
        {
            BuiltInCategory.OST_Walls, BuiltInCategory.OST_Columns, BuiltInCategory.OST_StructuralColumns, BuiltInCategory.OST_StructuralFraming,
        }).ToArray();

        /// <summary>
        /// Stores the UIDocument and its Document; a null argument leaves both null, which
        /// CheckWallClearance reports as "No active document."
        /// </summary>
        public ClearanceCheckService(UIDocument uidoc)
        {
            _uidoc = uidoc;
            _doc = uidoc?.Document;
        }

        /// <summary>
        /// Checks each subject element against the indexed walls: penetrations (solid
        /// intersection, excluded), over-wall (just above the wall top) and too-close
        /// (nearest wall face within the required clearance). Optionally runs the
        /// equipment service-access pass afterwards.
        /// </summary>
        public ClearanceResult CheckWallClearance(CheckScope scope, double clearanceInches,
            bool includeLinkedWalls, double serviceAccessInches = 0)
        {
            // RequiredInches is set before the null check, so even an error result carries the
            // requested clearance.
            var result = new ClearanceResult { RequiredInches = clearanceInches };
            if (_doc == null) { result.Ok = false; result.Error = "No active document."; return result; }

            // Inches to feet: 12 in becomes 1.0 ft and 6 in becomes 0.5 ft; all geometry below is
            // compared in feet.
            double clearanceFt = clearanceInches / 12.0;
            // One stopwatch spans the wall loop and the equipment pass, so both share the single
            // TIME_BUDGET_MS budget and the final message reports the total time.
            var sw = Stopwatch.StartNew();

            try
            {
                FentaRelPane.ReportProgress(2, "Clearance check", "Collecting elements…");
                var subjects = CollectSubjects(scope);
                // Only the first MAX_SUBJECTS subjects in collector order are kept; Capped then
                // makes BuildMessage ask for a narrower scope.
                if (subjects.Count > MAX_SUBJECTS) { subjects = subjects.Take(MAX_SUBJECTS).ToList(); result.Capped = true; }
                result.Checked = subjects.Count;
                result.Scope = scope;
                result.IncludeLinkedWalls = includeLinkedWalls;
                result.ServiceAccessInches = serviceAccessInches;

                // Subject boxes plus their overall extent, used to prefilter the wall index.
                double minX = double.PositiveInfinity, minY = minX, minZ = minX;
                double maxX = double.NegativeInfinity, maxY = maxX, maxZ = maxX;
                // boxes stays index-aligned with subjects: an element without a bounding box gets
                // a null slot, which the main loop skips.
                var boxes = new List<double[]>(subjects.Count);
                foreach (var subj in subjects)
                {
                    var bb = SafeBBox(subj);
                    if (bb == null) { boxes.Add(null); continue; }
                    var bmin = bb.Min; var bmax = bb.Max;
                    var box = new[] { bmin.X, bmin.Y, bmin.Z, bmax.X, bmax.Y, bmax.Z };
                    boxes.Add(box);
                    if (box[0] < minX) minX = box[0];
                    if (box[1] < minY) minY = box[1];
                    if (box[2] < minZ) minZ = box[2];
                    if (box[3] > maxX) maxX = box[3];
                    if (box[4] > maxY) maxY = box[4];
                    if (box[5] > maxZ) maxZ = box[5];
                }
                // A wall further from every subject than the clearance plus the largest over-wall
                // gap can never be a candidate, so the extent is grown by both; for a 12 in
                // clearance, pad = 1 + 30 = 31 ft on every side.
                double pad = clearanceFt + OVER_WALL_MAX_GAP_FT;
                // When no subject had a box the extent stays null and MakeWallEntry indexes every
                // wall without filtering; the loop below then skips all subjects anyway.
                double[] extent = double.IsInfinity(minX)
                    ? null
                    : new[] { minX - pad, minY - pad, minZ - pad, maxX + pad, maxY + pad, maxZ + pad };

                FentaRelPane.ReportProgress(6, "Clearance check", "Indexing walls…");
                var walls = CollectWalls(includeLinkedWalls, extent);
                var violations = new List<Violation>();
                // Progress is reported every progressStep subjects: 4000 subjects give a step of
                // 100, and any count under 1000 uses 25. The percentage runs from 8 up to just
                // under 78.
                int progressStep = Math.Max(25, subjects.Count / 40);

                for (int idx = 0; idx < subjects.Count; idx++)
                {
                    var elem = subjects[idx];
                    var sb = boxes[idx];
                    if (sb == null) continue;
                    if (idx % progressStep == 0)
                    {
                        FentaRelPane.ReportProgress(8 + (int)(70.0 * idx / Math.Max(1, subjects.Count)), "Clearance check",
                            $"{idx:N0} / {subjects.Count:N0} elements · {violations.Count} issue(s) so far");
                    }
                    // Checked is set to the index reached, so the message states how many subjects
                    // were processed before the budget ran out.
                    if (sw.ElapsedMilliseconds > TIME_BUDGET_MS)
                    {
                        result.Capped = true;
                        result.TimeCapped = true;
                        result.Checked = idx;
                        break;
                    }

                    double sMinX = sb[0], sMinY = sb[1], sMinZ = sb[2];
                    double sMaxX = sb[3], sMaxY = sb[4], sMaxZ = sb[5];
                    // The subject box grown by the clearance on every side; a wall box that
                    // overlaps it is a too-close candidate.
                    double iMinX = sMinX - clearanceFt, iMinY = sMinY - clearanceFt, iMinZ = sMinZ - clearanceFt;
                    double iMaxX = sMaxX + clearanceFt, iMaxY = sMaxY + clearanceFt, iMaxZ = sMaxZ + clearanceFt;

                    // Per-subject data is built lazily on the first candidate wall: the sample
                    // points, the element box and, only when a crossing is suspected, the element
                    // solid. Subjects with no nearby walls never build any of these.
                    BoundingBoxXYZ subjBox = null;
                    Solid subjSolid = null;
                    bool solidTried = false;
                    List<XYZ> samples = null;
                    int curveCount = 0;
                    WallEntry nearestWall = null;
                    double nearestFt = double.PositiveInfinity;
                    bool penetrates = false;
                    WallEntry penetratedWall = null;
                    WallEntry overWall = null;

                    foreach (var wall in walls)
                    {
                        // Over-wall candidate: the boxes overlap in plan, the subject reaches at
                        // least to the wall top, and the subject's bottom is no higher than the
                        // wall's OverGapFt above that top.
                        bool overCandidate = sMaxX >= wall.MinX - EPS && sMinX <= wall.MaxX + EPS
                            && sMaxY >= wall.MinY - EPS && sMinY <= wall.MaxY + EPS
                            && sMaxZ >= wall.MaxZ - EPS && sMinZ <= wall.MaxZ + wall.OverGapFt;
                        // Near candidate: the clearance-inflated subject box overlaps the wall box
                        // on all three axes, with no EPS tolerance.
                        bool nearCandidate = iMaxX >= wall.MinX && iMinX <= wall.MaxX
                            && iMaxY >= wall.MinY && iMinY <= wall.MaxY
                            && iMaxZ >= wall.MinZ && iMinZ <= wall.MaxZ;
                        if (!overCandidate && !nearCandidate) continue;

                        if (samples == null)
                        {
                            // subjBox supplies the eight corner samples and, later, the over-wall
                            // gap measurement.
                            if (subjBox == null) subjBox = SafeBBox(elem);
                            samples = BuildSamplePoints(elem, subjBox, out curveCount);
                        }
                        // With no location and no box there is nothing to measure, so every wall
                        // is passed over for this subject.
                        if (samples.Count == 0) continue;

                        // The penetration test runs in two steps. CrossesWallBody is a cheap
                        // geometric prefilter, and only when it passes is the solid intersection
                        // run. A subject or wall whose solid cannot be built never reports a
                        // penetration and goes on to the over-wall and too-close tests.
                        if (nearCandidate && CrossesWallBody(samples, curveCount, wall, sb))
                        {
                            // The subject solid is attempted once per subject even if it comes
                            // back null, so a failing element is not read again for every wall.
                            if (!solidTried)
                            {
                                solidTried = true;
                                subjSolid = TryGetSolid(elem);
                            }
                            // Reading WorldSolid builds and caches the wall solid on first use, so
                            // it is only touched when the subject has a solid to test against.
                            Solid wallSolid = subjSolid != null ? wall.WorldSolid : null;
                            if (wallSolid != null && GeometryHelper.SolidsIntersect(subjSolid, wallSolid))
                            {
                                penetrates = true;
                                if (penetratedWall == null) penetratedWall = wall;
                                // A penetrated wall skips the over-wall and too-close tests, so a
                                // pipe through a wall is not also reported against that same wall.
                                continue;
                            }
                        }

                        // A wall without a location curve still took part in the penetration test
                        // above, but it cannot be measured for over-wall or distance.
                        if (wall.WorldCenterline == null) continue;
                        // Only the first wall found under the subject is kept. It needs both the
                        // box test and IsOverWall confirming a point or segment inside the wall
                        // footprint above its top.
                        if (overWall == null && overCandidate && IsOverWall(samples, curveCount, wall, sb))
                            overWall = wall;
                        if (nearCandidate)
                        {
                            // A result of zero means a sample lies inside the wall prism; d > EPS
                            // keeps such contact out of too-close, and d < clearanceFt keeps only
                            // shortfalls. Among the qualifying walls the nearest wins: walls at
                            // 0.4 ft and 0.7 ft with a 1 ft clearance give 0.4 ft.
                            double d = MinDistanceToWallFace(samples, wall, nearestFt);
                            if (d > EPS && d < clearanceFt && d < nearestFt)
                            {
                                nearestFt = d;
                                nearestWall = wall;
                            }
                        }
                    }

                    // A penetration is recorded with clearance 0, so its DeltaInches equals the
                    // full requirement, and it is counted apart from Violations.
                    if (penetrates && penetratedWall != null)
                    {
                        violations.Add(MakeViolation(elem, penetratedWall, "penetration_excluded", 0, clearanceInches));
                        result.PenetrationExcludedCount++;
                    }
                    // Over-wall takes precedence: a subject that rides a wall is not also reported
                    // as too close, even against another wall. So a subject gets at most one of
                    // these two records, plus a possible penetration record.
                    if (overWall != null)
                    {
                        // The gap in inches from the wall top to the element bottom; a 4 in gap
                        // with 12 in required gives DeltaInches 8, and any gap at or beyond the
                        // requirement gives 0.
                        double gapIn = VerticalGapAboveWallTop(subjBox, overWall) * 12.0;
                        violations.Add(MakeViolation(elem, overWall, "over_wall", gapIn, clearanceInches));
                        result.OverWallCount++;
                    }
                    else if (nearestWall != null)
                    {
                        // Feet back to inches: 0.4 ft becomes 4.8 in, so with 12 in required
                        // DeltaInches is 7.2.
                        double clearIn = nearestFt * 12.0;
                        violations.Add(MakeViolation(elem, nearestWall, "too_close", clearIn, clearanceInches));
                        result.TooCloseCount++;
                    }
                }

                // The equipment pass is skipped when the wall loop has already used up the budget;
                // a zero access depth also turns it off.
                if (serviceAccessInches > 0 && sw.ElapsedMilliseconds <= TIME_BUDGET_MS)
                {
                    FentaRelPane.ReportProgress(80, "Clearance check", "Checking equipment service access…");
                    RunServiceAccessPass(scope, serviceAccessInches, violations, result, sw);
                }

                FentaRelPane.ReportProgress(96, "Clearance check", "Sorting results…");
                // Penetrations are left out of this headline count, although their records stay in
                // AllViolations and are colored and selected with the rest.
                result.Violations         = result.TooCloseCount + result.OverWallCount + result.ServiceAccessCount;
                result.AllViolations      = violations;
                // Largest shortfall first; OrderByDescending is stable, so ties keep the order in
                // which they were found.
                result.TopViolations      = violations
                    .OrderByDescending(v => v.DeltaInches)
                    .Take(TOP_LIMIT)
                    .ToList();
                result.Ok = true;
                result.Message = BuildMessage(result, sw.ElapsedMilliseconds);
            }
            catch (Exception ex)
            {
                // Any exception, for example from a collector or from the wall index, aborts the
                // whole check. Counts gathered so far stay in the result, but Ok is false and
                // Error holds the exception message.
                result.Ok = false;
                result.Error = ex.Message;
            }
            return result;
        }

        /// <summary>
        /// Builds the status line, e.g. "Checked 120 element(s), 7 clearance issue(s). 2
        /// penetration(s) excluded. 3.4s." The time-budget note is checked before the plain cap
        /// note because a time stop also sets Capped.
        /// </summary>
        private static string BuildMessage(ClearanceResult r, long elapsedMs)
        {
            var s = $"Checked {r.Checked} element(s), {r.Violations} clearance issue(s).";
            if (r.ServiceAccessCount > 0)
                s += $" {r.ServiceAccessCount} equipment access block(s).";
            if (r.PenetrationExcludedCount > 0)
                s += $" {r.PenetrationExcludedCount} penetration(s) excluded.";
            if (r.AllViolations.Count > TOP_LIMIT)
                s += $" Table shows the {TOP_LIMIT} largest; coloring/selection cover all.";
            if (r.TimeCapped)
            {
                // The equipment wording is used only when the equipment pass started and did not
                // finish; otherwise the stop happened in the wall loop.
                s += r.EquipmentTotal > 0 && r.EquipmentChecked < r.EquipmentTotal
                    ? $" (Stopped at the {TIME_BUDGET_MS / 1000}s time budget during the equipment access pass after {r.EquipmentChecked}/{r.EquipmentTotal} units; wall check complete for {r.Checked} elements — narrow the scope for full coverage.)"
                    : $" (Stopped at the {TIME_BUDGET_MS / 1000}s time budget after {r.Checked} elements — narrow the scope for full coverage.)";
            }
            else if (r.Capped)
                s += $" (Capped at {MAX_SUBJECTS} elements — narrow the scope for full coverage.)";
            // Milliseconds are shown as seconds with one decimal: 3412 ms becomes 3.4s.
            s += $" {elapsedMs / 1000.0:F1}s.";
            return s;
        }

        /// <summary>
        /// Does the element pass through the wall body? Sample points inside the wall prism,
        /// the sampled path crossing a straight wall, or (fallback) the element box touching
        /// the wall box.
        /// </summary>
        private static bool CrossesWallBody(List<XYZ> samplePts, int curveCount, WallEntry wall, double[] sb)
        {
            // A wall of zero or unreadable width has no slab to test, so only the final
            // box-overlap fallback applies to it.
            bool noThickness = wall.Thickness <= EPS;
            // Half the wall thickness plus EPS: for a 0.5 ft wall, a sample counts as inside when
            // it is within 0.2501 ft of the centerline.
            double half = wall.Thickness / 2.0 + EPS;
            if (!noThickness)
            {
                // First test: any sample, whether a curve point or a box corner, that lies inside
                // the wall box and within half the thickness of the centerline.
                for (int i = 0; i < samplePts.Count; i++)
                {
                    var p = samplePts[i];
                    if (p.Z < wall.MinZ - EPS || p.Z > wall.MaxZ + EPS) continue;
                    if (p.X < wall.MinX - EPS || p.X > wall.MaxX + EPS) continue;
                    if (p.Y < wall.MinY - EPS || p.Y > wall.MaxY + EPS) continue;
                    if (wall.PerpDistanceXY(p.X, p.Y, p.Z) <= half) return true;
                }
            }
            // Second test, for straight walls only: a subject can pass through a thin wall between
            // two samples, so each sampled segment is clipped against the wall slab, widened by
            // the element's own cross-section.
            if (wall.IsLine && !noThickness && curveCount >= 2)
            {
                CrossSectionHalfExtent(samplePts, curveCount, sb, out double padXY, out double padZ);
                // This branch returns directly, so straight walls tested against a subject with a
                // location curve never reach the box fallback; curved walls and point-based
                // subjects do.
                return SegmentCrossesWallLine(samplePts, curveCount, wall, half + padXY, padXY,
                    wall.MinZ - EPS - padZ, wall.MaxZ + EPS + padZ);
            }
            // Fallback: plain box overlap with EPS tolerance. It is loose, so a solid intersection
            // in the caller must confirm it.
            if (sb == null) return false;
            return sb[3] >= wall.MinX - EPS && sb[0] <= wall.MaxX + EPS
                && sb[4] >= wall.MinY - EPS && sb[1] <= wall.MaxY + EPS
                && sb[5] >= wall.MinZ - EPS && sb[2] <= wall.MaxZ + EPS;
        }

        /// <summary>
        /// How far the element box reaches beyond its location curve, horizontally and vertically
        /// (the element's cross-section half-size around the curve).
        /// </summary>
        private static void CrossSectionHalfExtent(List<XYZ> pts, int curveCount, double[] sb, out double padXY, out double padZ)
        {
            // Both pads stay 0 when there is no box or no curve sample.
            padXY = 0;
            padZ = 0;
            if (sb == null) return;
            int n = Math.Min(curveCount, pts.Count);
            if (n == 0) return;
            double minX = double.PositiveInfinity, minY = minX, minZ = minX;
            double maxX = double.NegativeInfinity, maxY = maxX, maxZ = maxX;
            for (int i = 0; i < n; i++)
            {
                var p = pts[i];
                if (p.X < minX) minX = p.X;
                if (p.X > maxX) maxX = p.X;
                if (p.Y < minY) minY = p.Y;
                if (p.Y > maxY) maxY = p.Y;
                if (p.Z < minZ) minZ = p.Z;
                if (p.Z > maxZ) maxZ = p.Z;
            }
            // How far the box sticks out beyond the curve's extent, on the larger side of each
            // axis. A pipe whose curve runs at z = 10 inside a box from 9.75 to 10.25 gets padZ
            // 0.25; a reach of 0.25 in X and 0.25 in Y combines to padXY ≈ 0.354.
            double dx = Math.Max(0, Math.Max(minX - sb[0], sb[3] - maxX));
            double dy = Math.Max(0, Math.Max(minY - sb[1], sb[4] - maxY));
            double dz = Math.Max(0, Math.Max(minZ - sb[2], sb[5] - maxZ));
            padXY = Math.Sqrt(dx * dx + dy * dy);
            padZ = dz;
        }

        /// <summary>
        /// Does any segment of the sampled curve pass through the slab of a straight wall
        /// (within halfT of its line, inside its padded XY box and the given Z range)?
        /// </summary>
        private static bool SegmentCrossesWallLine(List<XYZ> pts, int curveCount, WallEntry wall,
            double halfT, double xyPad, double zLo, double zHi)
        {
            // Only the leading curveCount samples form the path; the box corners after them are
            // never joined into segments.
            int n = Math.Min(curveCount, pts.Count);
            if (n < 2) return false;
            // The wall box is widened by xyPad, so a thick element whose curve passes just beyond
            // the end of the wall still counts.
            double xLo = wall.MinX - EPS - xyPad;
            double xHi = wall.MaxX + EPS + xyPad;
            double yLo = wall.MinY - EPS - xyPad;
            double yHi = wall.MaxY + EPS + xyPad;
            var prev = pts[0];
            // SignedPerpXY turns the "within half thickness" test into a one-dimensional slab: the
            // segment must have a stretch where this value lies in [-halfT, halfT].
            double prevPerp = wall.SignedPerpXY(prev.X, prev.Y);
            for (int i = 1; i < n; i++)
            {
                var cur = pts[i];
                double curPerp = wall.SignedPerpXY(cur.X, cur.Y);
                // Parametric clipping: the segment prev→cur is t in [0, 1], and each ClipSlab
                // narrows [t0, t1] to the part inside one slab. The segment crosses only if some t
                // survives all four slabs: across the wall, along X, along Y and in Z.
                double t0 = 0, t1 = 1;
                if (ClipSlab(prevPerp, curPerp, -halfT, halfT, ref t0, ref t1)
                    && ClipSlab(prev.X, cur.X, xLo, xHi, ref t0, ref t1)
                    && ClipSlab(prev.Y, cur.Y, yLo, yHi, ref t0, ref t1)
                    && ClipSlab(prev.Z, cur.Z, zLo, zHi, ref t0, ref t1))
                    return true;
                prev = cur;
                prevPerp = curPerp;
            }
            return false;
        }

        /// <summary>Clips the parameter range [t0, t1] of a → b to the slab [lo, hi]; false when empty.</summary>
        private static bool ClipSlab(double a, double b, double lo, double hi, ref double t0, ref double t1)
        {
            // Worked example: a = 0, b = 10 and slab [2, 4] give ta = 0.2 and tb = 0.4, narrowing
            // [0, 1] to [0.2, 0.4] and returning true. Running from 10 to 0 gives 0.8 and 0.6,
            // which the swap puts in order.
            double d = b - a;
            // A segment that is constant on this axis lies wholly inside or wholly outside the
            // slab, and t0 and t1 stay unchanged.
            if (Math.Abs(d) < 1e-12) return a >= lo && a <= hi;
            double ta = (lo - a) / d;
            double tb = (hi - a) / d;
            if (ta > tb) { double tmp = ta; ta = tb; tb = tmp; }
            if (ta > t0) t0 = ta;
            if (tb < t1) t1 = tb;
            return t0 <= t1;
        }

        /// <summary>
        /// Service access: a box of the requested depth in front of each mechanical equipment
        /// unit (facing side, full unit width and height) must be free of obstructions.
        /// </summary>
        private void RunServiceAccessPass(CheckScope scope, double accessInches, List<Violation> violations,
            ClearanceResult result, Stopwatch sw = null)
        {
            // A request of 30 in becomes 2.5 ft of depth in front of each unit.
            double depthFt = accessInches / 12.0;
            if (depthFt <= EPS) return;
            var equipment = CollectEquipment(scope);
            // EquipmentTotal is recorded before the loop, so BuildMessage can tell a stop inside
            // this pass from a stop in the wall loop.
            result.EquipmentTotal = equipment.Count;
            var obstructionFilter = new ElementMulticategoryFilter(ObstructionCategories.ToList());
            for (int i = 0; i < equipment.Count; i++)
            {
                var inst = equipment[i];
                // Progress advances from 80 toward 95 and is reported every ten units.
                if (i % 10 == 0)
                {
                    FentaRelPane.ReportProgress(80 + (int)(15.0 * i / Math.Max(1, equipment.Count)), "Clearance check",
                        $"Equipment access {i:N0} / {equipment.Count:N0}");
                }
                // On a budget stop, EquipmentChecked is the number of units finished so far, and
                // the assignment after the loop is skipped.
                if (sw != null && sw.ElapsedMilliseconds > TIME_BUDGET_MS)
                {
                    result.Capped = true;
                    result.TimeCapped = true;
                    result.EquipmentChecked = i;
                    return;
                }
                try
                {
                    var facing = inst.FacingOrientation;
                    // A unit with no horizontal facing direction (missing, zero, or pointing
                    // straight up or down) has no front and is skipped.
                    if (facing == null || facing.IsZeroLength()) continue;
                    var facingFlat = new XYZ(facing.X, facing.Y, 0);
                    if (facingFlat.IsZeroLength()) continue;
                    facingFlat = facingFlat.Normalize();
                    var bb = SafeBBox(inst);
                    if (bb == null) continue;
                    double sx = bb.Max.X - bb.Min.X;
                    double sy = bb.Max.Y - bb.Min.Y;
                    double sz = bb.Max.Z - bb.Min.Z;
                    // A box that is flat on any axis cannot give an access face.
                    if (sx <= EPS || sy <= EPS || sz <= EPS) continue;
                    var accessBox = BuildAccessBox(bb, facingFlat, depthFt);
                    if (accessBox == null) continue;

                    // The unit and its nested sub-components are excluded, so the unit never
                    // blocks its own access; if listing the sub-components fails, only the unit
                    // itself is excluded.
                    var exclude = new List<ElementId> { inst.Id };
                    try
                    {
                        foreach (var subId in inst.GetSubComponentIds())
                            if (subId != null) exclude.Add(subId);
                    }
                    catch { }

                    // The solid's box is passed with its own transform, or identity when it has
                    // none, and padded by EPS. It then serves as a fast bounding-box prefilter
                    // ahead of the exact solid-intersection filter.
                    var solidBox = accessBox.GetBoundingBox();
                    var worldBox = BBoxUtils.TransformBBox(solidBox, solidBox.Transform ?? Transform.Identity);
                    if (worldBox == null) continue;
                    var margin = new XYZ(EPS, EPS, EPS);
                    var outline = new Outline(worldBox.Min - margin, worldBox.Max + margin);
                    // Only the first obstruction found is reported, so each unit yields at most
                    // one service_access record however many elements block it. The collector runs
                    // on the host document, so linked elements never block access.
                    var obstruction = new FilteredElementCollector(_doc)
                        .WhereElementIsNotElementType()
                        .WherePasses(obstructionFilter)
                        .WherePasses(new BoundingBoxIntersectsFilter(outline))
                        .WherePasses(new ElementIntersectsSolidFilter(accessBox))
                        .Excluding(exclude)
                        .FirstElement();
                    if (obstruction == null) continue;
                    violations.Add(MakeServiceAccessViolation(inst, obstruction, accessInches));
                    result.ServiceAccessCount++;
                }
                catch { }
            }
            // Reached only when the loop runs to the end, marking every unit as checked.
            result.EquipmentChecked = equipment.Count;
        }

        /// <summary>
        /// Returns the mechanical equipment instances for the scope, capped at MAX_SUBJECTS. The
        /// category is checked again in the loop because the Selection scope yields any selected
        /// element; null lookups and elements that are not family instances fail the cast and are
        /// dropped.
        /// </summary>
        private List<FamilyInstance> CollectEquipment(CheckScope scope)
        {
            IEnumerable<Element> source;
            switch (scope)
            {
                case CheckScope.Selection:
                    source = _uidoc.Selection.GetElementIds().Select(id => _doc.GetElement(id));
                    break;
                case CheckScope.ActiveView:
                {
                    var view = _doc.ActiveView;
                    if (view == null) return new List<FamilyInstance>();
                    source = new FilteredElementCollector(_doc, view.Id)
                        .OfCategory(BuiltInCategory.OST_MechanicalEquipment)
                        .WhereElementIsNotElementType();
                    break;
                }
                default: // WholeModel
                    source = new FilteredElementCollector(_doc)
                        .OfCategory(BuiltInCategory.OST_MechanicalEquipment)
                        .WhereElementIsNotElementType();
                    break;
            }
            var list = new List<FamilyInstance>();
            foreach (var e in source)
            {
                var fi = e as FamilyInstance;
                if (fi != null && fi.Category != null
                    && (int)fi.Category.Id.Value == (int)BuiltInCategory.OST_MechanicalEquipment)
                    list.Add(fi);
            }
            if (list.Count > MAX_SUBJECTS) list = list.Take(MAX_SUBJECTS).ToList();
            return list;
        }

        /// <summary>
        /// Access volume in front of the unit: a rectangle across the facing side of the box,
        /// extruded depthFt along the facing direction.
        /// </summary>
        private static Solid BuildAccessBox(BoundingBoxXYZ bb, XYZ facingFlat, double depthFt)
        {
            try
            {
                // Worked example: facing +X with half sizes hx = 2 and hy = 1 gives side = facing
                // × Z = −Y, frontReach 2 and sideReach 1. The rectangle lies on the box's +X face,
                // spans 2 ft across and the full height, and is extruded depthFt along +X.
                var center = (bb.Min + bb.Max) * 0.5;
                var up = XYZ.BasisZ;
                var side = facingFlat.CrossProduct(up);
                if (side.IsZeroLength()) return null;
                side = side.Normalize();
                double hx = (bb.Max.X - bb.Min.X) * 0.5;
                double hy = (bb.Max.Y - bb.Min.Y) * 0.5;
                double hz = (bb.Max.Z - bb.Min.Z) * 0.5;
                // frontReach and sideReach project the box's half sizes onto the facing and side
                // directions, so for a diagonal facing the rectangle still reaches the outermost
                // corner of the box and covers its full projected width.
                double frontReach = Math.Abs(facingFlat.X) * hx + Math.Abs(facingFlat.Y) * hy;
                double sideReach = Math.Abs(side.X) * hx + Math.Abs(side.Y) * hy;
                if (sideReach <= EPS || hz <= EPS) return null;
                // origin is the bottom corner of the face rectangle on the −side end; p0 to p3
                // then go across, up, back and down, forming the closed loop CurveLoop.Create
                // needs.
                var origin = center + facingFlat * frontReach - side * sideReach - up * hz;
                var p0 = origin;
                var p1 = origin + side * (2.0 * sideReach);
                var p2 = p1 + up * (2.0 * hz);
                var p3 = origin + up * (2.0 * hz);
                var loop = CurveLoop.Create(new List<Curve>
                {
                    Line.CreateBound(p0, p1),
                    Line.CreateBound(p1, p2),
                    Line.CreateBound(p2, p3),
                    Line.CreateBound(p3, p0),
                });
                // The extrusion starts at the box face and runs depthFt outward, so the access
                // volume touches the unit without overlapping its box. Any failure returns null
                // and the caller skips the unit.
                return GeometryCreationUtilities.CreateExtrusionGeometry(new List<CurveLoop> { loop }, facingFlat, depthFt);
            }
            catch { return null; }
        }

        /// <summary>
        /// Reuses the wall fields of Violation for the obstruction. NearestWallId holds its id, the
        /// link id is 0 because obstructions come from the host document, and the label reads
        /// "Category - Name (#id)", falling back to "Element". Clearance is recorded as 0, so
        /// DeltaInches is the full requirement.
        /// </summary>
        private Violation MakeServiceAccessViolation(FamilyInstance inst, Element obstruction, double requiredInches)
        {
            string label = "Element";
            long obstructionId = 0;
            try { obstructionId = obstruction.Id.Value; } catch { }
            try
            {
                string obstructionCat = obstruction.Category?.Name;
                string obstructionName = null;
                try { obstructionName = obstruction.Name; } catch { }
                label = (obstructionCat ?? "Element")
                    + (string.IsNullOrEmpty(obstructionName) ? "" : " - " + obstructionName)
                    + $" (#{obstructionId})";
            }
            catch
            {
                label = $"Element (#{obstructionId})";
            }
            string cat = null;
            try { cat = inst.Category?.Name; } catch { }
            return new Violation
            {
                Type = "service_access",
                ElementId = inst.Id.Value,
                Category = cat ?? "Mechanical Equipment",
                NearestWallId = obstructionId,
                NearestWallLinkId = 0,
                NearestWallLabel = label,
                ClearanceInches = 0,
                RequiredInches = requiredInches,
                DeltaInches = requiredInches,
            };
        }

        /// <summary>Write violation color overrides to the target view.</summary>
        public int ColorViolations(View view, IReadOnlyList<Violation> violations)
        {
            // Sets each violation element's projection-line and surface-foreground-pattern color
            // to its type color. An element listed twice, such as a penetration plus a too-close
            // record, is overridden twice and keeps the later record's color, and both writes
            // count. Revit accepts these changes only inside an open transaction; per-element
            // failures are swallowed.
            if (view == null || violations == null) return 0;
            int n = 0;
            foreach (var v in violations)
            {
                try
                {
                    var c = ColorForType(v.Type);
                    var ogs = new OverrideGraphicSettings();
                    ogs.SetProjectionLineColor(c);
                    ogs.SetSurfaceForegroundPatternColor(c);
                    view.SetElementOverrides(new ElementId(v.ElementId), ogs);
                    n++;
                }
                catch { }
            }
            return n;
        }

        /// <summary>Clear check-clearance colors previously written to the given elements.</summary>
        public int ClearColors(IList<View> views, IReadOnlyList<long> elementIds)
        {
            if (views == null || elementIds == null) return 0;
            int n = 0;
            // A default OverrideGraphicSettings resets every graphic override on the element in
            // that view, not only the colors written by ColorViolations. The count is per
            // view-element pair, so 3 views and 10 ids can give 30.
            var clear = new OverrideGraphicSettings();
            foreach (var view in views)
            {
                if (view == null) continue;
                foreach (var eid in elementIds)
                {
                    try { view.SetElementOverrides(new ElementId(eid), clear); n++; }
                    catch { }
                }
            }
            return n;
        }

        /// <summary>Select offending elements in Revit after a check.</summary>
        public void SelectViolations(IReadOnlyList<Violation> violations)
        {
            if (_uidoc == null || violations == null || violations.Count == 0) return;
            try
            {
                // An element with several records is selected once, and SetElementIds replaces the
                // current selection.
                var ids = violations.Select(v => new ElementId(v.ElementId)).Distinct().ToList();
                if (ids.Count == 0) return;
                _uidoc.Selection.SetElementIds(ids);
            }
            catch { }
        }

        /// <summary>
        /// Any type string other than the three listed, including "too_close", maps to the
        /// too-close color.
        /// </summary>
        private static Color ColorForType(string type)
        {
            switch (type)
            {
                case "penetration_excluded": return ColorPenetration;
                case "over_wall": return ColorOverWall;
                case "service_access": return ColorServiceAccess;
                default: return ColorTooClose;
            }
        }

        // ---------------- subject collection (exact Revit BuiltInCategory Ids) ----------------

        private List<Element> CollectSubjects(CheckScope scope)
        {
            // IsSubject compares the category id as an int against the subject categories; an
            // element whose category cannot be read is treated as not a subject.
            var subjectSet = new HashSet<int>(SubjectCategories.Select(c => (int)c));
            bool IsSubject(Element e)
            {
                try
                {
                    var cat = e?.Category;
                    return cat != null && subjectSet.Contains((int)cat.Id.Value);
                }
                catch { return false; }
            }

            switch (scope)
            {
                // The Selection scope keeps only selected elements in subject categories, in
                // selection order, and, unlike the collector scopes, applies no element-type
                // filter.
                case CheckScope.Selection:
                {
                    var elems = _uidoc.Selection.GetElementIds()
                        .Select(id => _doc.GetElement(id))
                        .Where(e => e != null && IsSubject(e))
                        .ToList();
                    return elems;
                }
                case CheckScope.ActiveView:
                {
                    // The ActiveView scope collects only elements visible in the active view; with
                    // no active view it returns an empty list.
                    var view = _doc.ActiveView;
                    if (view == null) return new List<Element>();
                    var catFilter = new ElementMulticategoryFilter(SubjectCategories.ToList());
                    return new FilteredElementCollector(_doc, view.Id)
                        .WherePasses(catFilter)
                        .WhereElementIsNotElementType()
                        .ToList();
                }
                default: // WholeModel
                {
                    var catFilter = new ElementMulticategoryFilter(SubjectCategories.ToList());
                    return new FilteredElementCollector(_doc)
                        .WherePasses(catFilter)
                        .WhereElementIsNotElementType()
                        .ToList();
                }
            }
        }

        // ---------------- wall candidate index (local + optional linked) ----------------

        private List<WallEntry> CollectWalls(bool includeLinked, double[] extent)
        {
            // Host walls get the identity transform and link id 0. Linked walls get the link's
            // total transform, its instance id and the link document's title, which MakeViolation
            // uses to label them.
            var list = new List<WallEntry>();
            var localLevels = LevelElevations(_doc, Transform.Identity);
            foreach (var wall in new FilteredElementCollector(_doc).OfClass(typeof(Wall)).Cast<Wall>())
            {
                var entry = MakeWallEntry(wall, Transform.Identity, false, 0, null, extent, localLevels);
                if (entry != null) list.Add(entry);
            }
            if (!includeLinked) return list;

            var linkInstances = new FilteredElementCollector(_doc).OfClass(typeof(RevitLinkInstance))
                .Cast<RevitLinkInstance>().ToList();
            foreach (var li in linkInstances)
            {
                Document linkDoc = null;
                try { linkDoc = li.GetLinkDocument(); } catch { linkDoc = null; }
                // A link whose document cannot be read, such as an unloaded link, is skipped.
                if (linkDoc == null) continue;
                var transform = li.GetTotalTransform() ?? Transform.Identity;
                string title = null;
                try { title = linkDoc.Title; } catch { title = null; }
                // Levels are read from each link's own document, so a linked wall's over-wall cap
                // comes from the link's floors, moved into host coordinates.
                var linkLevels = LevelElevations(linkDoc, transform);
                foreach (var wall in new FilteredElementCollector(linkDoc).OfClass(typeof(Wall)).Cast<Wall>())
                {
                    var entry = MakeWallEntry(wall, transform, true, li.Id.Value, title, extent, linkLevels);
                    if (entry != null) list.Add(entry);
                }
            }
            return list;
        }

        /// <summary>
        /// Elevations of the model's levels (floor planes), transformed into host coordinates.
        /// Used to cap the over-wall search at the next level up, so an element on a higher floor
        /// is never mistaken for "on the wall".
        /// </summary>
        private static double[] LevelElevations(Document d, Transform t)
        {
            // Only the Z of the transformed point (0, 0, elevation) is kept. A failure while
            // reading stops the loop, and the levels gathered up to then are still returned.
            var list = new List<double>();
            try
            {
                foreach (var lvl in new FilteredElementCollector(d).OfClass(typeof(Level)).Cast<Level>())
                {
                    double z = lvl.ProjectElevation;
                    if (t != null && !t.IsIdentity) z = t.OfPoint(new XYZ(0, 0, z)).Z;
                    list.Add(z);
                }
            }
            catch { }
            // Sorted ascending because OverGapAbove takes the first qualifying level as the one
            // above the wall.
            list.Sort();
            return list.ToArray();
        }

        /// <summary>
        /// Effective largest vertical gap that still counts as riding this wall — OVER_WALL_MAX_GAP_FT,
        /// trimmed to the gap to the next level above when that is smaller.
        /// </summary>
        private static double OverGapAbove(double baseZ, double topZ, double[] levels)
        {
            // Worked example: a wall from 0 to 10 ft with levels [0, 4, 12]. Level 0 is the wall's
            // base and level 4 lies inside the wall height (below 10 − 1), so level 12 is next and
            // the gap is 2 ft. A level at 9.5 would qualify and give max(0, −0.5) = 0. With no
            // qualifying level, the full 30 ft applies.
            if (levels == null || levels.Length == 0) return OVER_WALL_MAX_GAP_FT;
            for (int i = 0; i < levels.Length; i++)
            {
                if (levels[i] <= baseZ + EPS) continue;          // the wall's own level or below
                if (levels[i] < topZ - LEVEL_SNAP_FT) continue;  // a level inside the wall height
                return Math.Min(Math.Max(0.0, levels[i] - topZ), OVER_WALL_MAX_GAP_FT);
            }
            return OVER_WALL_MAX_GAP_FT;
        }

        private static WallEntry MakeWallEntry(Wall w, Transform t, bool linked, long linkId, string linkTitle,
            double[] extent, double[] levels)
        {
            // The world box is computed first so walls outside the padded extent are dropped
            // early; a wall without a box is left out of the index.
            var worldBBox = ComputeWorldBBox(w, t);
            if (worldBBox == null) return null;
            var mn = worldBBox.Min; var mx = worldBBox.Max;
            if (extent != null)
            {
                if (mx.X < extent[0] || mn.X > extent[3] || mx.Y < extent[1] || mn.Y > extent[4] ||
                    mx.Z < extent[2] || mn.Z > extent[5]) return null;
            }
            // A wall without a location curve still gets an entry for the penetration test, but
            // the main loop skips distance and over-wall for it.
            var curve = GetWorldCenterline(w, t);
            var entry = new WallEntry
            {
                Wall = w,
                IsLinked = linked,
                LinkInstanceId = linkId,
                LinkTitle = linkTitle,
                LinkTransform = t ?? Transform.Identity,
                WorldCenterline = curve,
                Thickness = SafeWidth(w),
                WorldBBox = worldBBox,
                MinX = mn.X, MinY = mn.Y, MinZ = mn.Z,
                MaxX = mx.X, MaxY = mx.Y, MaxZ = mx.Z,
                OverGapFt = OverGapAbove(mn.Z, mx.Z, levels),
            };
            // A straight wall stores a start point and a unit plan direction, so perpendicular
            // distance becomes a 2D cross product. A line with zero length in plan is not treated
            // as a line.
            var line = curve as Line;
            if (line != null)
            {
                var p0 = line.GetEndPoint(0);
                var p1 = line.GetEndPoint(1);
                double dx = p1.X - p0.X;
                double dy = p1.Y - p0.Y;
                double len = Math.Sqrt(dx * dx + dy * dy);
                if (len > EPS)
                {
                    entry.IsLine = true;
                    entry.LX = p0.X;
                    entry.LY = p0.Y;
                    entry.LDX = dx / len;
                    entry.LDY = dy / len;
                }
            }
            // Other curves get an unbound copy, so Project measures to the whole underlying curve,
            // and an arc becomes its full circle. If unbounding fails the bounded copy is used,
            // and if cloning fails too the wall has no measurable centerline.
            if (!entry.IsLine && curve != null)
            {
                try
                {
                    var unbound = curve.Clone();
                    unbound.MakeUnbound();
                    entry.UnboundCenterline = unbound;
                }
                catch
                {
                    try { entry.UnboundCenterline = curve.Clone(); } catch { entry.UnboundCenterline = null; }
                }
            }
            return entry;
        }

        private static double SafeWidth(Wall w)
        {
            // A width that cannot be read yields 0, which the crossing tests treat as a wall with
            // no thickness.
            try { return w.Width; } catch { return 0.0; }
        }

        private static Curve GetWorldCenterline(Wall w, Transform t)
        {
            try
            {
                var lc = w.Location as LocationCurve;
                var c = lc?.Curve;
                if (c == null) return null;
                // Host walls return the location curve as it is; linked walls get a transformed
                // copy in host coordinates.
                if (t == null || t.IsIdentity) return c;
                return c.CreateTransformed(t);
            }
            catch { return null; }
        }

        /// <summary>
        /// Minimum horizontal distance from the element samples to the wall faces:
        /// 0 when a sample lies inside the wall prism, else the distance to the nearest face.
        /// Used for the too-close pass only.
        /// </summary>
        private static double MinDistanceToWallFace(List<XYZ> samplePts, WallEntry wall, double beatFt)
        {
            double half = wall.Thickness / 2.0;
            double best = double.PositiveInfinity;
            for (int i = 0; i < samplePts.Count; i++)
            {
                var p = samplePts[i];
                double dCenter = wall.PerpDistanceXY(p.X, p.Y, p.Z);
                // Points whose distance cannot be measured are ignored; if every point is ignored,
                // the result stays infinite and the wall is never too close.
                if (double.IsInfinity(dCenter)) continue;
                // Distance to the nearer face is the distance to the centerline minus half the
                // thickness, but never less than the plan distance to the wall box.
                double d = dCenter - half;
                double bx = Math.Max(0.0, Math.Max(wall.MinX - p.X, p.X - wall.MaxX));
                double by = Math.Max(0.0, Math.Max(wall.MinY - p.Y, p.Y - wall.MaxY));
                double dBox = Math.Sqrt(bx * bx + by * by);
                // Worked example: for a 0.5 ft wall, a sample 2 ft from the centerline and
                // alongside the wall gives 2 − 0.25 = 1.75 ft. For a sample 3 ft past the wall's
                // end the infinite line is near, but the box distance of 3 ft wins.
                if (dBox > d) d = dBox;
                if (d < 0) d = 0; // inside the wall prism
                if (d < best) best = d;
                // Returns as soon as a sample touches or enters the wall, since no smaller
                // distance is left to find.
                if (best <= EPS) return best;
            }
            return best;
        }

        /// <summary>
        /// Does the element ride this wall? A sampled point (or, for straight walls, a sampled
        /// segment) lies within the wall's footprint and between the wall top and the allowed
        /// gap above it (widened by how far the element box reaches below its curve).
        /// </summary>
        private static bool IsOverWall(List<XYZ> samplePts, int curveCount, WallEntry wall, double[] sb)
        {
            if (samplePts == null || samplePts.Count == 0) return false;
            double half = wall.Thickness / 2.0;
            double topZ = wall.MaxZ;
            // With a location curve only its points are used; point-based elements use the
            // location point and the box corners.
            int n = curveCount > 0 ? Math.Min(curveCount, samplePts.Count) : samplePts.Count;
            double drop = 0;
            // drop is how far the curve sits above the box bottom, and the ceiling is raised by
            // it, so an element whose underside is within the gap still counts. Wall top 10,
            // OverGapFt 2, curve at 12.3 and box bottom at 11.8 give drop 0.5 and ceiling 12.5, so
            // the point qualifies.
            if (curveCount > 0 && sb != null)
            {
                double lowest = double.PositiveInfinity;
                for (int i = 0; i < n; i++)
                    if (samplePts[i].Z < lowest) lowest = samplePts[i].Z;
                drop = lowest - sb[2];
                if (drop < 0) drop = 0;
            }
            double ceilingZ = topZ + wall.OverGapFt + drop;
            for (int i = 0; i < n; i++)
            {
                var p = samplePts[i];
                // A point qualifies when it lies between the wall top and the ceiling, inside the
                // wall box in plan, and within half the thickness of the centerline.
                if (p.Z < topZ - EPS || p.Z > ceilingZ) continue;
                if (p.X < wall.MinX - EPS || p.X > wall.MaxX + EPS) continue;
                if (p.Y < wall.MinY - EPS || p.Y > wall.MaxY + EPS) continue;
                if (wall.PerpDistanceXY(p.X, p.Y, p.Z) <= half + EPS) return true;
            }
            // Straight walls also accept a segment that crosses the wall slab in that height band,
            // catching a run that passes over the wall between two samples.
            return wall.IsLine && curveCount >= 2
                && SegmentCrossesWallLine(samplePts, curveCount, wall, half + EPS, 0, topZ - EPS, ceilingZ);
        }

        /// <summary>
        /// Vertical gap between the wall top and the bottom of the element box;
        /// 0 when the element starts at or below the wall top.
        /// </summary>
        private static double VerticalGapAboveWallTop(BoundingBoxXYZ subjBox, WallEntry wall)
        {
            if (subjBox == null || wall?.WorldBBox == null) return 0.0;
            // Uses the wall's stored world box, so for a linked wall the top is in host
            // coordinates.
            double gap = subjBox.Min.Z - wall.WorldBBox.Max.Z;
            // The negated test also returns 0 for a NaN gap.
            if (!(gap > 0.0)) return 0.0; // starts below the wall top — not the over-wall case
            return gap;
        }

        /// <summary>
        /// Sample points of a subject element: points along its location curve (about one per
        /// foot, at most MAX_CURVE_SAMPLES segments) or its location point, followed by the eight
        /// bbox corners. curveCount = number of leading entries that come from the location
        /// curve; 0 when there is no usable curve.
        /// </summary>
        private static List<XYZ> BuildSamplePoints(Element elem, BoundingBoxXYZ bb, out int curveCount)
        {
            var pts = new List<XYZ>();
            curveCount = 0;
            try
            {
                var lc = elem.Location as LocationCurve;
                if (lc != null && lc.Curve != null)
                {
                    var c = lc.Curve;
                    double len = 0;
                    try { len = c.Length; } catch { }
                    // One segment per foot of length, rounded up and clamped to [1,
                    // MAX_CURVE_SAMPLES], so 10.3 ft gives 11 segments and 12 points. A length
                    // that cannot be read counts as 0, giving one segment and just the two
                    // endpoints.
                    int n = Math.Max(1, (int)Math.Ceiling(len));
                    if (n > MAX_CURVE_SAMPLES) n = MAX_CURVE_SAMPLES;
                    for (int i = 0; i <= n; i++)
                    {
                        double p = (double)i / n;
                        // Evaluation is normalized, so p runs from 0 to 1 along the curve; a point
                        // that fails to evaluate is skipped, and curveCount is one smaller.
                        try { pts.Add(c.Evaluate(p, true)); } catch { }
                    }
                    curveCount = pts.Count;
                }
                else
                {
                    // A point-based element contributes one location point, which is not counted
                    // in curveCount.
                    var lp = elem.Location as LocationPoint;
                    if (lp != null && lp.Point != null) pts.Add(lp.Point);
                }
            }
            catch { }
            // The eight corners come after the curve points, so callers that want only the path
            // read the first curveCount entries.
            if (bb != null)
            {
                var mn = bb.Min; var mx = bb.Max;
                pts.Add(new XYZ(mn.X, mn.Y, mn.Z));
                pts.Add(new XYZ(mx.X, mn.Y, mn.Z));
                pts.Add(new XYZ(mn.X, mx.Y, mn.Z));
                pts.Add(new XYZ(mx.X, mx.Y, mn.Z));
                pts.Add(new XYZ(mn.X, mn.Y, mx.Z));
                pts.Add(new XYZ(mx.X, mn.Y, mx.Z));
                pts.Add(new XYZ(mn.X, mx.Y, mx.Z));
                pts.Add(new XYZ(mx.X, mx.Y, mx.Z));
            }
            return pts;
        }


        // ---------------- generic element solid-intersection pass ----------------

        private static Solid TryGetSolid(Element elem)
        {
            // Any failure in GeometryHelper yields null, which turns off the penetration test for
            // that subject.
            try { return GeometryHelper.GetSolid(elem); }
            catch { return null; }
        }

        private static BoundingBoxXYZ SafeBBox(Element elem)
        {
            // Passing null asks for the model bounding box rather than one for a view; any failure
            // yields null.
            try { return elem.get_BoundingBox(null); } catch { return null; }
        }

        private Violation MakeViolation(Element elem, WallEntry wall, string type,
            double clearanceInches, double requiredInches)
        {
            // Shortfall in inches, never negative: 12 required with 4.8 measured gives 7.2, and a
            // measure above the requirement gives 0.
            double delta = requiredInches - clearanceInches;
            if (delta < 0) delta = 0;
            string wallTypeName = null;
            try { wallTypeName = wall.Wall.WallType?.Name; } catch { }
            long wallUniqueId = 0;
            try { wallUniqueId = wall.Wall.Id.Value; } catch { }
            // Builds a label such as "TypeName (#id)", prefixed "[link title] " for linked walls.
            // The id is the wall's id in its own document, paired with NearestWallLinkId to locate
            // it.
            string nearest = (wallTypeName ?? "Wall") + " (#" + wallUniqueId + ")";
            if (wall.IsLinked && !string.IsNullOrEmpty(wall.LinkTitle))
                nearest = "[" + wall.LinkTitle + "] " + nearest;
            string cat = null;
            try { cat = elem.Category?.Name; } catch { }
            return new Violation
            {
                Type = type,
                ElementId = elem.Id.Value,
                Category = cat ?? "",
                NearestWallId = wallUniqueId,
                NearestWallLinkId = wall.LinkInstanceId,
                NearestWallLabel = nearest,
                ClearanceInches = clearanceInches,
                RequiredInches = requiredInches,
                DeltaInches = delta,
            };

        }

        private static BoundingBoxXYZ Inflate(BoundingBoxXYZ bb, double marginFt)
        {
            if (bb == null) return null;
            return new BoundingBoxXYZ
            {
                Min = new XYZ(bb.Min.X - marginFt, bb.Min.Y - marginFt, bb.Min.Z - marginFt),
                Max = new XYZ(bb.Max.X + marginFt, bb.Max.Y + marginFt, bb.Max.Z + marginFt),
            };
        }

        private static bool BoxesOverlap(BoundingBoxXYZ a, BoundingBoxXYZ b, double marginFt)
        {
            if (a == null || b == null) return true;
            return a.Max.X >= b.Min.X - marginFt && a.Min.X <= b.Max.X + marginFt &&
                   a.Max.Y >= b.Min.Y - marginFt && a.Min.Y <= b.Max.Y + marginFt &&
                   a.Max.Z >= b.Min.Z - marginFt && a.Min.Z <= b.Max.Z + marginFt;
        }
        private static bool BoxesOverlapXY(BoundingBoxXYZ a, BoundingBoxXYZ b)
        {
            if (a == null || b == null) return true;
            return a.Max.X >= b.Min.X - EPS && a.Min.X <= b.Max.X + EPS
                && a.Max.Y >= b.Min.Y - EPS && a.Min.Y <= b.Max.Y + EPS;
        }

        /// <summary>
        /// Axis-aligned world box of the element: its bounding box, or for a link transform the
        /// box around the eight transformed corners.
        /// </summary>
        private static BoundingBoxXYZ ComputeWorldBBox(Element elem, Transform t)
        {
            BoundingBoxXYZ bb;
            try { bb = elem.get_BoundingBox(null); } catch { return null; }
            if (bb == null) return null;
            if (t == null || t.IsIdentity) return bb;

            var mn = bb.Min; var mx = bb.Max;
            var pts = new XYZ[]
            {
                new XYZ(mn.X, mn.Y, mn.Z), new XYZ(mx.X, mn.Y, mn.Z),
                new XYZ(mn.X, mx.Y, mn.Z), new XYZ(mx.X, mx.Y, mn.Z),
                new XYZ(mn.X, mn.Y, mx.Z), new XYZ(mx.X, mn.Y, mx.Z),
                new XYZ(mn.X, mx.Y, mx.Z), new XYZ(mx.X, mx.Y, mx.Z),
            };
            // Re-boxing the eight transformed corners gives a world box larger than the wall's own
            // box when the link is rotated.
            var first = t.OfPoint(pts[0]);
            var wmin = first;
            var wmax = first;
            for (int i = 1; i < 8; i++)
            {
                var p = t.OfPoint(pts[i]);
                wmin = new XYZ(Math.Min(wmin.X, p.X), Math.Min(wmin.Y, p.Y), Math.Min(wmin.Z, p.Z));
                wmax = new XYZ(Math.Max(wmax.X, p.X), Math.Max(wmax.Y, p.Y), Math.Max(wmax.Z, p.Z));
            }
            return new BoundingBoxXYZ { Min = wmin, Max = wmax };
        }

        /// <summary>
        /// The outcome of one check. Violations counts too-close, over-wall and service-access
        /// records but not penetrations. Capped is set by the subject cap or the time budget,
        /// TimeCapped only by the budget, and EquipmentChecked and EquipmentTotal describe the
        /// service-access pass.
        /// </summary>
        public sealed class ClearanceResult
        {
            public bool Ok;
            public string Message;
            public string Error;
            public int Checked;
            public int Violations;
            public int TooCloseCount;
            public int PenetrationExcludedCount;
            public int OverWallCount;
            public int ServiceAccessCount;
            public double RequiredInches;
            public bool Capped;
            public bool TimeCapped;
            public int EquipmentChecked;
            public int EquipmentTotal;
            public CheckScope Scope;
            public bool IncludeLinkedWalls;
            public double ServiceAccessInches;
            public double OverWallMaxGapFt = 30.0;
            public List<Violation> TopViolations = new List<Violation>();
            public List<Violation> AllViolations = new List<Violation>();
        }

        /// <summary>
        /// One finding, with Type "too_close", "over_wall", "penetration_excluded" or
        /// "service_access". ClearanceInches is the measured distance or gap, 0 for penetrations
        /// and access; DeltaInches is RequiredInches minus it, floored at 0, and sets the table
        /// order. For access records the NearestWall fields name the obstruction.
        /// </summary>
        public sealed class Violation
        {
            public string Type;
            public long ElementId;
            public string Category;
            public long NearestWallId;
            public long NearestWallLinkId;
            public string NearestWallLabel;
            public double ClearanceInches;
            public double RequiredInches;
            public double DeltaInches;
        }

        /// <summary>
        /// An indexed wall in host coordinates. It holds box bounds copied out as doubles for fast
        /// overlap tests, plus line data for straight walls or an unbound curve for others.
        /// MakeWallEntry replaces the default OverGapFt with the level-capped gap.
        /// </summary>
        private sealed class WallEntry
        {
            public Wall Wall;
            public bool IsLinked;
            public long LinkInstanceId;
            public string LinkTitle;
            public Transform LinkTransform;
            public Curve WorldCenterline;
            public double Thickness;
            public BoundingBoxXYZ WorldBBox;
            public double MinX;
            public double MinY;
            public double MinZ;
            public double MaxX;
            public double MaxY;
            public double MaxZ;
            public bool IsLine;
            public double LX;
            public double LY;
            public double LDX;
            public double LDY;
            public Curve UnboundCenterline;
            public double OverGapFt = 30.0;

            /// <summary>
            /// _solidTried makes the solid build run at most once per wall, even when it fails or
            /// yields null.
            /// </summary>
            private Solid _worldSolid;
            private bool _solidTried;

            /// <summary>Wall solid in host coordinates, computed once on first use.</summary>
            public Solid WorldSolid
            {
                get
                {
                    if (_solidTried) return _worldSolid;
                    _solidTried = true;
                    try
                    {
                        var solid = GeometryHelper.GetSolid(Wall);
                        if (solid == null) return null;
                        // Linked wall solids are transformed into host coordinates so they can be
                        // intersected with the host subject solids.
                        _worldSolid = LinkTransform == null || LinkTransform.IsIdentity
                            ? solid
                            : SolidUtils.CreateTransformed(solid, LinkTransform);
                    }
                    catch { _worldSolid = null; }
                    return _worldSolid;
                }
            }

            /// <summary>Signed horizontal distance from a straight wall's line; NaN for other walls.</summary>
            public double SignedPerpXY(double px, double py)
            {
                if (!IsLine) return double.NaN;
                // This is the cross product of the offset with the unit direction. For a line
                // through (0, 0) along +X, point (5, 2) gives −2 and point (5, −2) gives 2, so the
                // sign tells the side.
                return (px - LX) * LDY - (py - LY) * LDX;
            }

            /// <summary>Horizontal distance from the wall centerline; infinity when it cannot be measured.</summary>
            public double PerpDistanceXY(double px, double py, double pz)
            {
                // For straight walls this is the distance to the infinite line, not to the
                // segment; callers bound it with the wall box.
                if (IsLine)
                {
                    double dx = px - LX;
                    double dy = py - LY;
                    return Math.Abs(dx * LDY - dy * LDX);
                }
                if (UnboundCenterline == null) return double.PositiveInfinity;
                try
                {
                    // The projection is done in 3D, but only the plan offset to the projected
                    // point is measured; any failure counts as infinitely far.
                    var proj = UnboundCenterline.Project(new XYZ(px, py, pz));
                    if (proj == null) return double.PositiveInfinity;
                    double dx = px - proj.XYZPoint.X;
                    double dy = py - proj.XYZPoint.Y;
                    return Math.Sqrt(dx * dx + dy * dy);
                }
                catch { return double.PositiveInfinity; }
            }
        }

        /// <summary>
        /// Chooses the element source in CollectSubjects and CollectEquipment; any value other than
        /// Selection or ActiveView is handled as WholeModel.
        /// </summary>
        public enum CheckScope
        {
            Selection = 0,
            ActiveView = 1,
            WholeModel = 2,
        }
    }
}
