/*
 * Places wall sleeves for MEP runs and fire/smoke dampers, and records what it skipped and why.
 * PlaceSleeves first resolves sleeve family symbols (unless direct shapes are used), binds
 * parameters, prepares types, collects walls in the height window, and gathers existing sleeve
 * points. Each element is then placed. Upright dampers are left for the slab pass. Other dampers
 * snap to the nearest wall or get a frame at their centre. Everything else is tested
 * box-then-solid against each wall, filtered for along-wall and grazing contact, and deduplicated
 * against the growing point list. Afterwards it gangs pipe sleeves, reports a summary, and settles
 * and finishes the types.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Electrical;
using Autodesk.Revit.DB.Plumbing;
using Autodesk.Revit.DB.Mechanical;
using Autodesk.Revit.DB.Structure;
using FentaRel.Helpers;
using FentaRel.Models;

#pragma warning disable CS8602, CS8073, CS8629, CS8632, CS8600, CS8604

namespace FentaRel.Services
{
    /// <summary>
    /// Places sleeve/penetration elements where an MEP pipe, duct, conduit or
    /// fabrication part passes through a wall.
    ///
    ///  • Ducts, pipes, conduit and fabrication parts are all candidates.
    ///  • Detection uses solid intersection of the MEP's actual geometry against each
    ///    wall solid; runs along a wall and grazing contacts are skipped.
    ///  • Fire/smoke dampers get a sleeve at the nearest wall, or a VERIFY WALL frame
    ///    when no wall is close enough.
    ///  • Every situation is logged with a reason string.
    /// </summary>
    public partial class SleeveService
    {
        /// <summary>
        /// The document every collector, transaction-free creation call and parameter write in this
        /// class works against; fixed for the service's lifetime.
        /// </summary>
        private readonly Document _doc;

        public const string SleeveFamilyName = "MEP Sleeve";

        /// <summary>Nominal clearance around the sleeve, in feet.</summary>
        public const double SleeveClearance = 0.0833;

        /// <summary>Sleeve length overlap along the run, in feet (1").</summary>
        public const double SleeveLengthOverlap = 1.0 / 12.0;

        /// <summary>Allowance added to a damper's body dimensions, in feet (1/4").</summary>
        public const double SleeveFloorProudPerSide = 0.25 / 12.0;

        /// <summary>Extra cut-opening clearance for smoke/fire dampers, in feet (1/8").</summary>
        public const double DamperExtraClearance = 0.125 / 12.0;

        /// <summary>
        /// Loaded in the constructor and replaceable through Settings; it drives the round-duct
        /// choice, the Hilti choice, and the cross-angle and graze filters in PlaceSleeves.
        /// </summary>
        private SleeveSettings _settings;
        internal static Action<string> DiagnosticWriterOverride;

        /// <summary>
        /// When set, PlaceSleeves invokes this instead of binding parameters through
        /// SpoolParameterService; failures of either path are swallowed.
        /// </summary>
        internal Action<Document> ParameterSetupOverride;

        /// <summary>Told when a sleeve transaction comes back rolled back without throwing.</summary>
        internal const string RolledBackNote = "Revit rolled back sleeve placement; no new sleeves were kept.";

        private const string Unmeasured = "a wall, slab, foundation or sleeve could not be measured";
        private const string CutterUnmeasured = "an element cutting a wall, slab or foundation, directly or through other elements, could not be measured";
        private MeasureScope _measure;

        private const double FloorBandShiftFt = 2.0;
        private const string SplitSleeveFamilyRound = "FentaRel_Sleeve_RD";
        private const string SplitSleeveFamilySquare = "FentaRel_Sleeve_SQ";
        private const string WallSquareFamilyName = "FentaRel_Sleeve_SQ_Wall";
        private const string WallRoundFamilyName = "FentaRel_Sleeve_RD_Wall";
        private const string SplitSleeveFamilyRoundFloor = "FentaRel_Sleeve_RD_Floor";
        private const string SplitSleeveFamilySquareFloor = "FentaRel_Sleeve_SQ_Floor";
        private const string HiltiFireSleeveFamilyName = "FentaRel_Sleeve_Hilti_FS";
        /// <summary>
        /// Skip tallies from the last run. PlaceSleeves writes only the two wall counters, at its
        /// end, from its local parallel and graze counts.
        /// </summary>
        private int _lastSlabGrazeCount;
        private int _lastWallGrazeCount;
        private int _lastWallParallelCount;
        private int _lastSlabParallelCount;

        private const double DamperBodyMaxFt = 6.0;
        /// <summary>
        /// A damper tilted less than this many degrees counts as upright and is left to the slab
        /// pass; at 15° or more it is treated as passing through a wall.
        /// </summary>
        private const double DamperUprightDeg = 15.0;
        private const double DamperSlabDipFt = 1.0 / 24.0;
        private List<FloorEntry> _damperSweepFloors;
        private const double DamperFitTolFt = 1.0 / 192.0;

        // Explicit orientation axis stored ON the sleeve.
        internal const string AxisTag = "|Axis:";

        // Floor-only: how far the sleeve's underside runs past the floor's lower face.
        internal const string ProudUpTag = "|ProudUp:";

        internal const string GangFirestopNote = "Several pipes share this opening. Use a firestop system listed for multiple penetrations.";

        // Appended to a placed sleeve's tag with the properties of each pipe it stands for.
        public const string GangMembersTag = "|GM:";

        private const double DamperVerifyOffFt = 1.0 / 12.0;
        private const double DamperObliqueDeg = 5.0;

        /// <summary>
        /// 1/192 ft is 1/16 inch. It is the allowance for a damper whose wall point lies past a
        /// free, unjoined wall end; joined ends allow half the wall thickness instead.
        /// </summary>
        private const double FreeWallEndToleranceFt = 1.0 / 192.0;
        private bool _dimTypeResolved;
        private const double FootingTolerance = 1.0 / 64.0 / 12.0;

        private const string StateField = "Data";

        internal const string SleeveTypeFamilyName = "FentaRel Sleeve";
        internal bool InsideUpdater;
        internal ICollection<ElementId> NewTypeIds;
        private bool _typesPrepared;
        private Dictionary<string, DirectShapeType> _autoTypes;
        private HashSet<string> _typeNames;

        private readonly Dictionary<ElementId, List<(FamilySymbol, int, string)>> _hiltiTypeTableCache = new Dictionary<ElementId, List<(FamilySymbol, int, string)>>();
        public string LastTagWarning { get; private set; } = "";

        /// <summary>
        /// Reads settings from the default path at construction, so one instance keeps the settings
        /// current at that moment unless Settings is assigned later.
        /// </summary>
        public SleeveService(Document doc)
        {
            _doc = doc;
            _settings = SleeveSettings.Load(SleeveSettings.DefaultPath);
        }

        public SleeveSettings Settings
        {
            get => _settings;
            // Assigning null falls back to a fresh default settings object rather than leaving the
            // field empty.
            set => _settings = value ?? new SleeveSettings();
        }

        /// <summary>
        /// Finds every wall the MEP element's actual geometry passes through (solid
        /// intersection) and places a sleeve at each penetration.
        /// </summary>
        public IList<ElementId> PlaceSleeves(
            IList<Element> mepElements = null, bool replaceExisting = false,
            Action<int, string, string> progress = null,
            double? minZFt = null, double? maxZFt = null)
        {
            // Progress runs 0 here, up to 95 through the loop, and 100 only after the summary is
            // built.
            ReportProgress(progress, 0, "Starting sleeve placement…", "", minZFt, maxZFt);

            // In direct-shape mode no family symbols are resolved, so wallSym stays null for every
            // element; the null check further down lets this mode through.
            bool direct = UseDirectShapeSleeves;
            FamilySymbol wallRoundSym = null, wallSquareSym = null, approvedSym = null;
            if (!direct)
            {
                EnsureUnifiedSleeveFamilyReady();
                // Each wall symbol tries its dedicated resolver first, then a family-name lookup.
                // The generic approved symbol is only consulted when neither wall symbol was
                // found.
                wallRoundSym = ResolveWallRoundSymbol() ?? ResolveSleeveSymbolByName("FentaRel_WallSleeve_Round");
                wallSquareSym = ResolveWallSquareSymbol() ?? ResolveSleeveSymbolByName("FentaRel_WallSleeve_Rect");
                approvedSym = (wallRoundSym == null && wallSquareSym == null) ? GetSleeveSymbol() : null;
                if (wallRoundSym == null && wallSquareSym == null && approvedSym == null)
                {
                    // Second attempt after trying to auto-load a sleeve family, re-running the
                    // same resolvers in case the load brought in wall families.
                    approvedSym = TryAutoLoadSleeveSymbol();
                    wallRoundSym = wallRoundSym ?? ResolveWallRoundSymbol() ?? ResolveSleeveSymbolByName("FentaRel_WallSleeve_Round");
                    wallSquareSym = wallSquareSym ?? ResolveWallSquareSymbol() ?? ResolveSleeveSymbolByName("FentaRel_WallSleeve_Rect");
                }
                // The message names the first accepted name via SleeveFamilyName and lists the
                // rest of AcceptedSleeveFamilyNames after skipping the first.
                if (wallRoundSym == null && wallSquareSym == null && approvedSym == null)
                    throw new InvalidOperationException(
                        "No sleeve family is loaded in the project. Load one named \"" + SleeveFamilyName + "\" " +
                        "(or " + string.Join(" / ", AcceptedSleeveFamilyNames.Skip(1).Select(n => "\"" + n + "\"")) +
                        "), or click \"Generate Round Sleeve\" / \"Generate Rect Sleeve\" in the Hub's Sleeves panel to create one.");
                // Inactive symbols make FamilyInstance.Create throw.
                if (wallRoundSym != null && !wallRoundSym.IsActive) { try { wallRoundSym.Activate(); } catch { } }
                if (wallSquareSym != null && !wallSquareSym.IsActive) { try { wallSquareSym.Activate(); } catch { } }
                if (approvedSym != null && !approvedSym.IsActive) { try { approvedSym.Activate(); } catch { } }
            }

            FamilySymbol hiltiFireSym = null;
            // The Hilti symbol is only sought in family mode with the setting on; a failed load
            // leaves it null, and symbol selection then falls back to the ordinary round or square
            // symbols.
            if (!direct && _settings.UseHiltiFireSleeveForRoundPipes)
            {
                try { TryAutoLoadHiltiFireSleeveFamily(HiltiFireSleeveFamilyName); } catch { }
                hiltiFireSym = ResolveFirstSleeveSymbolByName(HiltiFireSleeveFamilyName);
                if (hiltiFireSym != null && !hiltiFireSym.IsActive)
                    try { hiltiFireSym.Activate(); } catch { }
            }

            try
            {
                if (ParameterSetupOverride != null) ParameterSetupOverride.Invoke(_doc);
                else new SpoolParameterService(_doc.Application, _doc).EnsureSpoolParametersBound();
            }
            catch { /* best effort */ }

            // Paired with FinishSleeveTypes at the very end; sleeves placed between the two calls
            // are typed through this setup.
            PrepareSleeveTypes();

            // Walls are filtered by the optional height window; the same window bounds damper
            // centres below, with half a foot of slack.
            var walls = CollectAllWalls(minZFt, maxZFt);
            mepElements = mepElements ?? WithDesignDampers(_doc, ElementHelper.GetAllMEPCurves(_doc));
            _lastDamperNote = "";

            // Under Replace, the sleeve points before the delete are kept too, so the
            // report can tell what Replace cleared from what it kept.
            List<SleevePt> existingPts = null, beforeReplacePts = null;
            // Under Replace, points are collected before and after the scoped delete. Per damper,
            // the difference tells how many of its wall sleeves were cleared and how many
            // survived.
            if (replaceExisting)
            {
                beforeReplacePts = CollectExistingSleevePoints();
                DeleteExistingSleevesScoped(mepElements, minZFt, maxZFt, false);
                existingPts = CollectExistingSleevePoints();
            }
            else existingPts = CollectExistingSleevePoints();

            // When false, round elements get square sleeves first (see the symbol choice below).
            bool roundForRund          = _settings.UseRoundSleeveForRoundDuct;
            var       placed             = new List<ElementId>();

            var gangPens = new List<GangPen>();
            // One box around all walls gives a cheap rejection test for non-damper elements before
            // any per-wall work.
            var wallsBBox = UnionBBoxes(walls.Select(e => e.WorldBBox));

            // Counts a damper's own plain wall sleeves: wall points with no gang members whose
            // parent id matches exactly. An empty id or a null list counts as zero.
            int OwnWallSleeves(List<SleevePt> pts, string uid)
                => string.IsNullOrEmpty(uid) || pts == null ? 0
                    : pts.Count(sp => sp.Wall && sp.Members == null &&
                                      string.Equals(sp.ParentUid, uid, StringComparison.Ordinal));
            int total = mepElements.Count, done = 0;
            int lastPct = -1;
            int bboxPairs = 0, solidHits = 0, parallelSkips = 0, grazeSkips = 0;
            int damperWallLeft = 0, damperStaleSleeve = 0, damperCleared = 0, damperKept = 0;
            int damperFlagged = 0;
            foreach (var mep in mepElements)
            {
                done++;
                // Scaled to 95 so the final 100 is left for completion; the long cast keeps
                // done*95 from overflowing. Example: done 3 of 8 gives 3*95/8 = 35.
                int pct = total > 0 ? (int)((long)done * 95 / total) : 0;
                // Reporting only on change keeps thousands of elements from flooding the progress
                // callback.
                if (pct != lastPct) // only report when the percentage changes
                {
                    ReportProgress(progress, pct, "Placing wall sleeves…",
                        $"{done} / {total} MEP · {placed.Count} placed", minZFt, maxZFt);
                    lastPct = pct;
                }

                bool isDamper = IsFireSmokeDamper(mep);
                // An upright damper always ends here with continue. It is only logged when
                // DamperMadeReal holds, and the stale, cleared and kept tallies only move for a
                // real damper body.
                if (isDamper && DamperTiltDeg(mep, out _) < DamperUprightDeg)
                {
                    // An upright damper gets its floor sleeve from the slab pass, not here.
                    if (DamperMadeReal(mep, minZFt, maxZFt))
                    {
                        if (IsDamperBody(mep))
                        {
                            damperWallLeft++;
                            int kept = OwnWallSleeves(existingPts, mep.UniqueId);
                            int cleared = 0;
                            // Without Replace, every older wall sleeve is stale and counted as
                            // such. With Replace, cleared is the before count minus the survivors,
                            // clamped at zero. Example: before 3, kept 1 gives cleared 2.
                            if (beforeReplacePts == null)
                            {
                                damperStaleSleeve += kept;
                            }
                            else
                            {
                                cleared = Math.Max(0, OwnWallSleeves(beforeReplacePts, mep.UniqueId) - kept);
                                damperCleared += cleared;
                                damperKept += kept;
                            }
                            string line = $"DAMPER LEFT TO SLAB: mep={mep.Id} stands upright, so Slab Penetrations gives it its floor sleeve and this pass none";
                            string tail;
                            if (beforeReplacePts != null)
                                tail = cleared > 0 || kept > 0 ? $"; Replace cleared {cleared} of its older wall sleeves and kept {kept}" : "";
                            else if (kept <= 0)
                                tail = "";
                            else
                                tail = $"; it has {kept} older wall sleeve{(kept == 1 ? "" : "s")}: run Replace to clear {(kept == 1 ? "it" : "them")}";
                            DiagLog(line + tail);
                        }
                        else DiagLog($"DAMPER LEFT TO SLAB: mep={mep.Id} reads as a damper only by its text; it stands upright, so it gets no wall sleeve");
                    }
                    continue;
                }

                BoundingBoxXYZ mepBB = null;
                try { mepBB = mep.get_BoundingBox(null); } catch { }
                // Non-dampers not within 1 ft of the combined wall box are skipped outright;
                // dampers are exempt because they snap to the nearest wall rather than needing an
                // intersection.
                if (!isDamper && !BoxesOverlap(mepBB, wallsBBox, 1.0)) continue;

                // Dampers are never treated as round, so their sleeve is always taken from the
                // square or approved symbols.
                bool round      = !isDamper && IsRoundMEP(mep);
                MepTrade trade  = ClassifyMepTrade(mep);
                bool plumbMech  = trade == MepTrade.PlumbingPipe || trade == MepTrade.MechPipe;
                FamilySymbol wallSym;
                // Rectangular elements try square, then round, then approved. Dampers drop the
                // round fallback. Round plumbing or mechanical pipes use the Hilti symbol when it
                // resolved and the round-duct setting is on. Otherwise round comes first, or
                // square first when that setting is off.
                if (!round)
                    wallSym = !isDamper ? (wallSquareSym ?? wallRoundSym ?? approvedSym)
                                        : (wallSquareSym ?? approvedSym);
                else if (roundForRund)
                    wallSym = plumbMech && hiltiFireSym != null
                        ? hiltiFireSym
                        : (wallRoundSym ?? wallSquareSym ?? approvedSym);
                else
                    wallSym = wallSquareSym ?? wallRoundSym ?? approvedSym;

                // In family mode with no usable symbol the element is skipped; only dampers log
                // the reason.
                if (!direct && wallSym == null)
                {
                    if (isDamper)
                        DiagLog($"DAMPER SKIPPED: mep={mep.Id} family mode and no square sleeve family loaded");
                    continue;
                }

                if (isDamper)
                {
                    var damperBB = mep.get_BoundingBox(null);
                    if (damperBB == null) continue;
                    // The box midpoint is refined by DamperOpeningCenter, then raised or lowered
                    // by any fabrication frame offset before the height-window test.
                    XYZ center = DamperOpeningCenter(mep, (damperBB.Min + damperBB.Max) * 0.5);
                    double frameOffsetZ = TryGetFabDamperFrameOffsetZ(mep);
                    if (Math.Abs(frameOffsetZ) > 1e-6)
                        center = new XYZ(center.X, center.Y, center.Z + frameOffsetZ);
                    // Half a foot of slack either side of the window, so a damper just outside the
                    // band is still considered.
                    if (minZFt.HasValue && center.Z < minZFt.Value - 0.5) continue;
                    if (maxZFt.HasValue && center.Z > maxZFt.Value + 0.5) continue;

                    // Nearest wall (horizontally) whose height range holds the damper.
                    WallEntry nearestWall = null;
                    double nearestDist = double.PositiveInfinity;
                    // Only walls whose box height holds the centre within 0.5 ft compete. Linked
                    // wall curves are moved into host coordinates, curved walls are skipped, and
                    // any failure drops that wall silently.
                    foreach (var we in walls)
                    {
                        try
                        {
                            var wb = we.WorldBBox;
                            if (wb != null && (center.Z < wb.Min.Z - 0.5 || center.Z > wb.Max.Z + 0.5)) continue;
                            var lc = we.Wall.Location as LocationCurve;
                            if (lc?.Curve == null) continue;
                            var wallLine = (we.IsLinked ? lc.Curve.CreateTransformed(we.LinkTransform) : lc.Curve) as Line;
                            if (wallLine == null) continue;
                            double dist = HorizontalDistToSegment(center, wallLine);
                            if (dist < nearestDist)
                            {
                                nearestDist = dist;
                                nearestWall = we;
                            }
                        }
                        catch { }
                    }

                    // Skips the damper if a sleeve point already sits near its centre, using the
                    // same tolerances as ordinary penetrations below.
                    if (IsNearAnyPoint(center, existingPts, mep.UniqueId, 0.5, 0.1, 0.0, mep)) continue;

                    double diameter = GetDiameter(mep);
                    Element sleeve = null;
                    string mode = "none";
                    string midplaneNote = "n/a";
                    // A wall farther than 50 ft horizontally is not snapped to; the damper then
                    // gets a placement at its own centre.
                    bool snapToWall = nearestWall != null && nearestDist <= 50.0;
                    XYZ wallPt = null;
                    string verifyNote = null;
                    if (snapToWall)
                    {
                        wallPt = ProjectOntoWallMidplane(nearestWall, center, out midplaneNote);
                        // A second dedupe at the point projected onto the wall midplane, since an
                        // existing sleeve there may be far from the damper's own centre.
                        if (wallPt != null && IsNearAnyPoint(wallPt, existingPts, mep.UniqueId, 0.5, 0.0, 0.0, mep))
                        {
                            DiagLog($"DAMPER SLEEVE EXISTS: mep={mep.Id} its own sleeve is already in wall {WallRef(nearestWall)} where it meets it");
                            continue;
                        }
                        double pastEnd = PastWallEndFt(nearestWall, wallPt ?? center, out int endIndex);
                        // Past a free wall end the tolerance is 1/16 inch; past a joined end, or
                        // not past at all, it is half the thickness. Example: a 0.5 ft wall allows
                        // 0.25 ft past a joined end.
                        double allowed = pastEnd > 0.0 && !WallEndJoined(nearestWall, endIndex)
                            ? FreeWallEndToleranceFt
                            : nearestWall.Thickness / 2.0;
                        if (pastEnd > allowed)
                        {
                            snapToWall = false;
                            verifyNote = "VERIFY WALL: the nearest wall ends before this damper";
                            DiagLog($"DAMPER PAST WALL END: mep={mep.Id} its point in wall {WallRef(nearestWall)} lies {pastEnd:0.##} ft " +
                                    "past the wall's end, so it gets a VERIFY WALL frame at its centre");
                        }
                    }

                    // Exactly one of three placements runs, recorded in mode for the final damper
                    // log: wall-snap, a direct shape at the centre, or a level-hosted family
                    // instance at the centre.
                    if (snapToWall)
                    {
                        mode = "wall-snap";
                        sleeve = PlaceSleeve(wallSym, nearestWall, mep, wallPt ?? center, diameter);
                    }
                    else if (direct)
                    {
                        mode = "ds-no-wall";
                        try
                        {
                            var (bodyWidth, bodyHeight) = GetDamperBodyDims(mep, false);
                            DirectShape shape = CreateSleeveDirectShape(mep);
                            if (shape != null)
                            {
                                XYZ axis = TryGetDuctAxisHorizontal(mep, true) ?? XYZ.BasisX;
                                // Body dimensions plus a quarter inch, or the larger of diameter
                                // and 1 ft when the body is unknown. Example: a 2 ft body gives
                                // 2.0208 ft, tagged 24.25".
                                double width = (bodyWidth > 0.0 ? bodyWidth : Math.Max(diameter, 1.0)) + SleeveFloorProudPerSide;
                                double height = (bodyHeight > 0.0 ? bodyHeight : Math.Max(diameter, 1.0)) + SleeveFloorProudPerSide;
                                SetSleeveDsGeometry(shape, center, axis, false, diameter, width, height, 0.5);
                                try
                                {
                                    Parameter comments = shape.get_Parameter(BuiltInParameter.ALL_MODEL_INSTANCE_COMMENTS);
                                    if (comments != null && !comments.IsReadOnly && comments.StorageType == StorageType.String)
                                        comments.Set(SleeveCommentsTag + mep?.UniqueId + "|Kind:wall");
                                }
                                catch { }
                                UpsertAxisSegment(shape, axis);
                                SetParam(shape, "FF_SleeveWidth", width);
                                SetParam(shape, "FF_SleeveHeight", height);
                                SetParam(shape, "FF_SleeveLength", 0.5);
                                SetTextParam(shape, "FF_TagText",
                                    $"{width * 12.0:0.##}\" x {height * 12.0:0.##}\"\n" + (verifyNote ?? "VERIFY WALL — no wall within 50 ft"));
                                TypePlacedSleeve(shape, mep, center, axis, 0.5, 0.0, false, null);
                                sleeve = shape;
                            }
                        }
                        catch { }
                    }
                    else
                    {
                        mode = "level-no-wall";
                        try
                        {
                            if (!wallSym.IsActive) wallSym.Activate();
                            Level level = ResolveBestLevel(mep, center.Z, false);
                            if (level != null)
                            {
                                sleeve = _doc.Create.NewFamilyInstance(center, wallSym, level, StructuralType.NonStructural);
                                StampNoWallDamperFamily(sleeve, mep, diameter, verifyNote);
                            }
                        }
                        catch { }
                    }

                    if (sleeve != null)
                    {
                        placed.Add(sleeve.Id);
                        // The new point joins existingPts at once, so later dampers or runs near
                        // the same spot are deduplicated in this same pass.
                        existingPts.Add(new SleevePt { Pt = center, ParentUid = mep.UniqueId });
                        if (IsDamperBody(mep))
                        {
                            // Size checks apply to any placed damper body; the oblique check only
                            // applies when it was snapped to a wall.
                            bool flagged = LogDamperSizeVerify(mep, false);
                            if (mode == "wall-snap" && LogDamperOblique(mep, nearestWall, wallPt ?? center))
                                flagged = true;
                            if (flagged) damperFlagged++;
                        }
                    }
                    LogDamperDone(mep, sleeve, mode, nearestWall, nearestDist, center, frameOffsetZ, midplaneNote);
                    continue;
                }

                // The MEP solid is built lazily, at most once, and only after a wall box overlaps
                // and that wall has a solid. If building it fails, the break abandons all
                // remaining walls for this element.
                Solid mepSolid = null;
                bool solidTried = false;
                foreach (var we in walls)
                {
                    if (!BoxesOverlap(mepBB, we.WorldBBox, 1.0)) continue;
                    bboxPairs++;
                    Solid wallSolid = we.WorldSolid;
                    if (wallSolid == null) continue;
                    if (!solidTried)
                    {
                        solidTried = true;
                        try { mepSolid = GeometryHelper.GetSolid(mep); } catch { }
                    }
                    if (mepSolid == null) break;
                    if (!GeometryHelper.SolidsIntersect(mepSolid, wallSolid)) continue;
                    solidHits++;

                    XYZ normal = WallNormalWorld(we, null);
                    if (_settings != null && _settings.WallMinCrossAngleDeg > 0.0 && normal != null)
                    {
                        XYZ runDir = MepRunDirection(mep);
                        if (runDir != null)
                        {
                            // The absolute dot of the run direction with the wall normal is the
                            // sine of the angle between the run and the wall plane. Example: a 10°
                            // minimum gives 0.174, so a run 5° off the wall (0.087) is skipped as
                            // running along it.
                            double cross = Math.Abs(runDir.DotProduct(normal));
                            double minCross = Math.Sin(_settings.WallMinCrossAngleDeg * Math.PI / 180.0);
                            if (cross < minCross)
                            {
                                parallelSkips++;
                                DiagLog($"WALL PARALLEL skip: mep={mep.Id} wall={we.Wall?.Id} " +
                                        $"cross={Math.Asin(Math.Min(1.0, cross)) * 180.0 / Math.PI:F1}° " +
                                        $"(min {_settings.WallMinCrossAngleDeg:F0}°) — runs along the wall, not through it");
                                continue;
                            }
                        }
                    }

                    if (_settings != null && _settings.WallMinPenetrationFraction > 0.0 && normal != null)
                    {
                        double depth = SolidOverlapDepthAlong(mepSolid, wallSolid, normal);
                        double wallThickness = WallThicknessFt(we, normal);
                        double mepExtent = SolidExtentAlong(mepSolid, normal);
                        // The span is the smaller of the element's extent along the normal and the
                        // wall thickness. Example: a 0.5 ft wall with fraction 0.5 and overlap
                        // depth 0.2 ft is skipped as a graze. A negative depth disables the test.
                        double span = mepExtent > 0.001 && mepExtent < wallThickness ? mepExtent : wallThickness;
                        if (depth >= 0.0 && span > 0.001 && depth < span * _settings.WallMinPenetrationFraction)
                        {
                            grazeSkips++;
                            DiagLog($"WALL GRAZE skip: mep={mep.Id} wall={we.Wall?.Id} " +
                                    $"depth={depth * 12.0:F2}\" span={span * 12.0:F2}\" ({depth / span:P0})");
                            continue;
                        }
                    }

                    XYZ penetration = ComputePenetrationCenter(mep, we, mepSolid, wallSolid);
                    if (penetration == null) continue;
                    // Rejects a computed centre that falls outside the element's own bounds,
                    // logging it instead of placing a sleeve far from the run.
                    if (!IsPlausibleSleeveCenter(mep, penetration))
                    {
                        DiagLog($"STRAY GUARD: computed center {penetration} is outside element {mep.Id} bounds — skipped (coordinate defect, not a real penetration)");
                        continue;
                    }
                    if (IsNearAnyPoint(penetration, existingPts, mep.UniqueId, 0.5, 0.1, 0.0, mep)) continue;

                    double diameter = GetDiameter(mep);
                    Element sleeve = PlaceSleeve(wallSym, we, mep, penetration, diameter);
                    // If the Hilti symbol fails to place, the ordinary symbols are tried once more
                    // at the same point, provided one differs from the Hilti symbol.
                    if (sleeve == null && hiltiFireSym != null && wallSym == hiltiFireSym)
                    {
                        FamilySymbol fallbackSym = wallRoundSym ?? wallSquareSym ?? approvedSym;
                        if (fallbackSym != null && fallbackSym != hiltiFireSym)
                            sleeve = PlaceSleeve(fallbackSym, we, mep, penetration, diameter);
                    }
                    if (sleeve != null)
                    {
                        placed.Add(sleeve.Id);
                        existingPts.Add(new SleevePt { Pt = penetration, ParentUid = mep.UniqueId });
                        // Only wall penetrations that produced a sleeve are recorded, keyed by the
                        // wall's unique id, for grouping after the loop.
                        RecordGangPen(gangPens, sleeve, mep, WallNormalWorld(we, penetration), "W:" + we.Wall?.UniqueId, we);
                    }
                }
            }

            // Runs after every element so pipes sharing a wall opening can be combined; it may
            // change the contents of placed.
            GangPipeSleevesIntoBoxes(gangPens, placed);
            // Saved to fields so the last run's skip counts outlive this call.
            _lastWallGrazeCount = grazeSkips;
            _lastWallParallelCount = parallelSkips;
            DiagLog($"PlaceSleeves(wall) DONE: walls={walls.Count} mep={total} " +
                    $"bboxPairs={bboxPairs} solidHits={solidHits} " +
                    $"parallelSkip={parallelSkips} grazed={grazeSkips}" +
                    (damperWallLeft > 0 ? $" damperLeft={damperWallLeft}" : "") +
                    $" → PLACED={placed.Count}");

            // The progress summary carries skip and damper notes; _lastDamperNote keeps only the
            // damper part.
            var notes = new List<string>();
            if (parallelSkips > 0 || grazeSkips > 0)
                notes.Add($"{parallelSkips} along-wall, {grazeSkips} grazing — no opening cut");
            var damperNotes = new List<string>();
            if (damperWallLeft > 0)
                damperNotes.Add($"{damperWallLeft} damper{(damperWallLeft == 1 ? "" : "s")} left to Slab Penetrations");
            if (damperFlagged > 0)
                damperNotes.Add(DamperVerifyNote(damperFlagged));
            if (damperStaleSleeve > 0)
                damperNotes.Add(damperStaleSleeve == 1
                    ? "1 older wall sleeve on a damper left to Slab Penetrations: run Replace to clear it"
                    : damperStaleSleeve + " older wall sleeves on dampers left to Slab Penetrations: run Replace to clear them");
            if (damperCleared > 0)
                damperNotes.Add(damperCleared == 1
                    ? "Replace cleared 1 older wall sleeve on a damper left to Slab Penetrations"
                    : "Replace cleared " + damperCleared + " older wall sleeves on dampers left to Slab Penetrations");
            if (damperKept > 0)
                damperNotes.Add(damperKept == 1
                    ? "Replace kept 1 older wall sleeve on a damper left to Slab Penetrations: see the sleeve log"
                    : "Replace kept " + damperKept + " older wall sleeves on dampers left to Slab Penetrations: see the sleeve log");
            notes.AddRange(damperNotes);
            _lastDamperNote = JoinNotes(damperNotes);

            string summary = notes.Count > 0 ? " (" + string.Join("; ", notes) + ")" : "";
            ReportProgress(progress, 100, "Done",
                $"{placed.Count} sleeve{(placed.Count == 1 ? "" : "s")} placed{summary}", minZFt, maxZFt);
            // Shapes are settled before FinishSleeveTypes closes out the type setup started by
            // PrepareSleeveTypes.
            SettlePlacedShapes(placed);
            FinishSleeveTypes();
            return placed;
        }

        /// <summary>
        /// Returns the first symbol of any family whose name matches, ignoring case. An empty name,
        /// no match, or any collector failure gives null.
        /// </summary>
        private FamilySymbol ResolveSleeveSymbolByName(string familyName)
        {
            if (string.IsNullOrEmpty(familyName)) return null;
            try
            {
                return new FilteredElementCollector(_doc)
                    .OfClass(typeof(FamilySymbol))
                    .Cast<FamilySymbol>()
                    .FirstOrDefault(s => s.Family != null &&
                                         s.Family.Name.Equals(familyName, StringComparison.OrdinalIgnoreCase));
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// Decides the sleeve shape. The tests run in order: null, pipes and conduit count as
        /// round; fabrication pipework is round and containment is not. A positive diameter means
        /// round and a positive width means rectangular. Round or oval connectors beat rectangular
        /// ones. Anything still undecided is treated as round.
        /// </summary>
        private static bool IsRoundMEP(Element mep)
        {
            if (mep == null) return true;
            if (mep is Pipe) return true;
            if (mep is Conduit) return true;

            try
            {
                var fab = mep as FabricationPart;
                if (fab != null && fab.Category != null)
                {
                    // Category ids are compared as long values against the built-in category enum.
                    long catId = fab.Category.Id.Value;
                    if (catId == (long)BuiltInCategory.OST_FabricationPipework) return true;
                    if (catId == (long)BuiltInCategory.OST_FabricationContainment) return false;
                }
            }
            catch { }

            try
            {
                // The first diameter-like parameter found is used, trying the two named parameters
                // before the built-in ones; only a positive double counts.
                Parameter dia = FFParamCompat.GetFF(mep, "Outside Diameter")
                                ?? FFParamCompat.GetFF(mep, "Diameter")
                                ?? mep.get_Parameter(BuiltInParameter.RBS_PIPE_OUTER_DIAMETER)
                                ?? mep.get_Parameter(BuiltInParameter.RBS_CURVE_DIAMETER_PARAM)
                                ?? mep.get_Parameter(BuiltInParameter.RBS_CONDUIT_DIAMETER_PARAM);
                if (dia != null && dia.StorageType == StorageType.Double && dia.AsDouble() > 0.0)
                    return true;
            }
            catch { }

            try
            {
                Parameter width = mep.get_Parameter(BuiltInParameter.RBS_CURVE_WIDTH_PARAM);
                if (width != null && width.StorageType == StorageType.Double && width.AsDouble() > 0.0)
                    return false;
            }
            catch { }

            try
            {
                var fab = mep as FabricationPart;
                if (fab != null && fab.ConnectorManager != null)
                {
                    bool hasRound = false;
                    bool hasRect = false;
                    foreach (Connector c in fab.ConnectorManager.Connectors)
                    {
                        // Oval connectors count as round, and any round or oval connector
                        // outweighs rectangular ones on the same part.
                        if (c.Shape == ConnectorProfileType.Round || c.Shape == ConnectorProfileType.Oval)
                            hasRound = true;
                        else if (c.Shape == ConnectorProfileType.Rectangular)
                            hasRect = true;
                    }
                    if (hasRound) return true;
                    if (hasRect) return false;
                }
            }
            catch { }

            return true;
        }

        private string _lastReplaceNote = "";
        /// <summary>
        /// Reset at the start of PlaceSleeves and set at its end to the joined damper notes only.
        /// </summary>
        private string _lastDamperNote = "";
        private readonly HashSet<ElementId> _takenAlong = new HashSet<ElementId>();

        private ElementId _dimTypeIdCache = ElementId.InvalidElementId;
        public string LastFootingNote { get; private set; } = "";

        internal bool UpgradeExistingSleeveTypes = true;

        private readonly List<DirectShapeType> _createdTypes = new List<DirectShapeType>();
    }
}
