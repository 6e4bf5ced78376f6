/*
 * Holds the per-pass state and helpers that decide whether an existing sleeve lies within a
 * Replace run, and whether it may be replaced or must be kept. ReplaceScope carries the run's
 * bounds, picked and run uids, kept counters and caches that are filled lazily, each behind a read
 * flag, so each is read at most once per pass. WhyKeepSleeve checks a sleeve's linked parts and
 * then the pass-through parts around it. ShouldReplaceForDamper judges a damper's sleeves against
 * the damper's slab read. The geometry helpers walk solids, meshes and nested instances to collect
 * extents.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB;
using System.Security.Cryptography;
using FentaRel.Helpers;

namespace FentaRel.Services
{
    /// <summary>
    /// Sleeve / opening service.
    /// </summary>
    public partial class SleeveService
    {
        // Reason reported when a sleeve's damper has no slab near it.
        private const string DamperNoSlabWhy = "no slab within 1 ft of it";

        /// <summary>
        /// Prefix of a sleeve's comments value; it marks an element as a FentaRel sleeve.
        /// </summary>
        public const string SleeveCommentsTag = "FentaRel|Sleeve|";

        /// <summary>
        /// Family names accepted as sleeves; several also appear in the floor and wall lists below.
        /// </summary>
        private static readonly string[] AcceptedSleeveFamilyNames = {
            "FentaRel_Sleeve_RD",
            "FentaRel_Sleeve_SQ",
            "MEP Sleeve",
            "FentaRel_WallSleeve_Round",
            "FentaRel_WallSleeve_Rect"
        };


        // MEP/MEP-joinable categories pass through sleeve voids; structural and architectural
        // categories remain material obstacles.
        private static readonly List<BuiltInCategory> PassThroughCategories = new List<BuiltInCategory>
        {
            BuiltInCategory.OST_PipeCurves,
            BuiltInCategory.OST_DuctCurves,
            BuiltInCategory.OST_FlexDuctCurves,
            BuiltInCategory.OST_FlexPipeCurves,
            BuiltInCategory.OST_Conduit,
            BuiltInCategory.OST_CableTray,
            BuiltInCategory.OST_PipeFitting,
            BuiltInCategory.OST_DuctFitting,
            BuiltInCategory.OST_ConduitFitting,
            BuiltInCategory.OST_CableTrayFitting,
            BuiltInCategory.OST_PipeAccessory,
            BuiltInCategory.OST_DuctAccessory,
            BuiltInCategory.OST_FabricationPipework,
            BuiltInCategory.OST_FabricationDuctwork,
            BuiltInCategory.OST_FabricationContainment
        };

        /// <summary>
        /// Fitting and accessory categories, stored as long so they can be compared with numeric
        /// category id values; every entry is also in PassThroughCategories.
        /// </summary>
        private static readonly HashSet<long> JoinedCategories = new HashSet<long>
        {
            (long)BuiltInCategory.OST_PipeFitting,
            (long)BuiltInCategory.OST_DuctFitting,
            (long)BuiltInCategory.OST_ConduitFitting,
            (long)BuiltInCategory.OST_CableTrayFitting,
            (long)BuiltInCategory.OST_PipeAccessory,
            (long)BuiltInCategory.OST_DuctAccessory
        };


        // ──────────────────────────────────────────────────────────────
        //  Hilti sleeve family-type dropdown
        // ──────────────────────────────────────────────────────────────
        // Name is the family name, Label what the dropdown shows. The first entry (empty name)
        // means "no override — use the bundled CFS-CID family".
        internal static readonly (string Name, string Label)[] HiltiFamilyDropdownOptions = new[]
        {
            ("", "Default — bundled CFS-CID"),                         // empty = no override
            ("Hilti CP 680-P Cast-in Firestop Devices",      "CP 680-P — cast-in (plastic / insulated)"),
            ("Hilti CP 680-M Cast-in Firestop Devices",      "CP 680-M — cast-in (bare metal)"),
            ("Hilti CP 653 Speed Sleeve_Floor",              "CP 653 — speed sleeve (2\" / 4\" only)"),
            ("Hilti FS Drop-In Device CFS-DID",              "CFS-DID — drop-in device"),
        };

        // Every family a fire sleeve may have been built with.
        private static readonly string[] KnownHiltiFireSleeveFamilies =
            new[] { "FentaRel_Sleeve_Hilti_FS" }
                .Concat(HiltiFamilyDropdownOptions
                        .Where(o => !string.IsNullOrEmpty(o.Name))
                        .Select(o => o.Name))
                .ToArray();

        // Accepted floor sleeve family names.
        private static readonly string[] AcceptedFloorSleeveFamilyNames = {
            "FentaRel_Sleeve_RD_Floor", "FentaRel_Sleeve_SQ_Floor",
            "FentaRel_Sleeve_RD", "FentaRel_Sleeve_SQ",
            "FentaRel_FloorSleeve_Round", "FentaRel_FloorSleeve_Rect"
        };

        // Wall-authored sleeve families. Round + rect (+ legacy MEP Sleeve).
        private static readonly string[] WallAuthoredSleeveFamilies = {
            "FentaRel_Sleeve_RD", "FentaRel_Sleeve_SQ",
            "FentaRel_WallSleeve_Round", "FentaRel_WallSleeve_Rect",
            "MEP Sleeve"
        };


        // ──────────────────────────────────────────────────────────────
        //  Damper-ring steps
        // ──────────────────────────────────────────────────────────────
        private static readonly double[] DamperRingStepsFt = { 0.0, 0.5, 1.0, 1.5, 2.0 };


        // The Hilti device sizes (inches).
        private static readonly int[] HiltiDeviceSizesIn = { 2, 3, 4, 6, 8, 10 };

        /// <summary>
        /// Fixed schema identifier for type-level data; it must stay constant so that lookups by
        /// this id keep matching.
        /// </summary>
        private static readonly Guid TypeSchemaId =
            new Guid("6268b86f-f669-4b1e-bbdf-f70b76640da5");
        /// <summary>
        /// Fixed schema identifier for occurrence-level data; like the type id, it must not change.
        /// </summary>
        private static readonly Guid OccurrenceSchemaId =
            new Guid("3048119c-8c8d-4b27-9230-4a63565a2f9a");

        /// <summary>
        /// Static lock object, shared by every SleeveService instance.
        /// </summary>
        private static readonly object CarryGate = new object();

        /// <summary>
        /// Static list shared by every instance, so its entries outlive any one service object.
        /// </summary>
        private static readonly List<CarryOver> CarryOvers = new List<CarryOver>();

        /// <summary>
        /// Reports progress only when a callback is given; with a null progress it does nothing, so
        /// callers can report unconditionally.
        /// </summary>
        private static void Phase(
            int pct, string phase, string detail = "", Action<int, string, string> progress = null)
            => progress?.Invoke(pct, phase, detail);

        /// <summary>State of one Replace pass over a run: its bounds, picks and cached reads.</summary>
        private sealed class ReplaceScope
        {
            /// <summary>
            /// When set, InRunBand and InOtherRunWindow apply the shifted floor-sleeve Z band; when
            /// null, every sleeve uses the narrow band.
            /// </summary>
            public double? MinZFt;
            /// <summary>
            /// Level band that InRunBand tests a sleeve's Z against.
            /// </summary>
            public double LoZ, HiZ;
            /// <summary>
            /// True when NX through XZ hold a real extent; when false, InRunPlan accepts any
            /// position and ReadOutsideParts passes a null area.
            /// </summary>
            public bool Any;
            /// <summary>
            /// Lower corner (NX, NY, NZ) and upper corner (XX, XY, XZ) of the run, as
            /// ReadOutsideParts builds its outline from them.
            /// </summary>
            public double NX, XX, NY, XY, NZ, XZ;
            /// <summary>
            /// True when the other-runs extent below is set; InOtherRunWindow rejects every sleeve
            /// without it while dampers are in the run.
            /// </summary>
            public bool AnyOther;
            /// <summary>
            /// Lower (ONX, ONY, ONZ) and upper (OXX, OXY, OXZ) corners of the other runs, used only
            /// by InOtherRunWindow.
            /// </summary>
            public double ONX, OXX, ONY, OXY, ONZ, OXZ;
            /// <summary>
            /// Uids that WhyKeepSleeve counts as the run's own when no damper read is passed; they
            /// are also left out of PassThroughParts queries.
            /// </summary>
            public HashSet<string> PickUids;
            /// <summary>
            /// Uids that WhyKeepSleeve uses instead of PickUids when a damper read is passed;
            /// DamperSlabOfParent also needs the parent among them.
            /// </summary>
            public HashSet<string> RunUids;
            /// <summary>
            /// Marks Outside as read, so a null Outside is not queried again in the same pass.
            /// </summary>
            public bool OutsideRead;
            /// <summary>
            /// Cached parts around the run; when null, WhyKeepSleeve falls back to querying around
            /// each sleeve.
            /// </summary>
            public List<(Element, BoundingBoxXYZ)> Outside;
            /// <summary>
            /// Gives a damper's slab read; when null, DamperSlabOfParent returns null for every
            /// sleeve.
            /// </summary>
            public Func<Element, DamperSlabRead> DamperSlab;
            public bool FloorKind;
            public bool ExcludedBoxesRead;
            /// <summary>
            /// Read once from the floors of the first damper that needs it and reused for later
            /// dampers in the pass.
            /// </summary>
            public List<BoundingBoxXYZ> ExcludedBoxes;
            /// <summary>
            /// Counts sleeves kept because the run does not take their damper's slab.
            /// </summary>
            public int DamperKept;
            /// <summary>
            /// Counts sleeves kept by KeepOutsideSlab in ShouldReplaceForDamper.
            /// </summary>
            public int DamperElsewhere;
            /// <summary>
            /// When false, InOtherRunWindow accepts every sleeve.
            /// </summary>
            public bool DampersInRun;
            /// <summary>
            /// Must be non-null before PickedDamperAt is called, since its Count is read directly.
            /// </summary>
            public List<DamperSlabRead> PickedDampers;
        }

        /// <summary>Whether a damper's opening lies within the Z filter (half a foot of slack).</summary>
        private static bool DamperInZBand(Element damper, double? minZFt, double? maxZFt)
        {
            // With no Z filter at all, every damper passes.
            if (!minZFt.HasValue && !maxZFt.HasValue)
                return true;

            BoundingBoxXYZ bb = null;
            // A failed box read is treated like a missing box, so the damper is excluded.
            try { bb = damper.get_BoundingBox(null); } catch { }
            if (bb == null)
                return false;

            // The box center is passed to DamperOpeningCenter along with the damper.
            XYZ center = DamperOpeningCenter(damper, (bb.Min + bb.Max) * 0.5);
            double frameOffset = TryGetFabDamperFrameOffsetZ(damper);
            // The frame offset is added only when its magnitude exceeds 1e-06; e.g. opening Z 10.2
            // with offset -0.3 gives 9.9.
            double z = center.Z + (Math.Abs(frameOffset) > 1e-06 ? frameOffset : 0.0);
            // Each bound gets 0.5 ft of slack: with min 10, z = 9.9 passes, since 9.9 is not below
            // 9.5.
            return (!minZFt.HasValue || !(z < minZFt.Value - 0.5))
                && (!maxZFt.HasValue || !(z > maxZFt.Value + 0.5));
        }

        /// <summary>Counts the loose wall points whose parent is <paramref name="uid"/>.</summary>
        private static int CountLooseWallPoints(List<SleevePt> pts, string uid)
        {
            if (pts == null || string.IsNullOrEmpty(uid))
                return 0;
            // Loose points are wall points with no Members list; the parent uid must match
            // exactly, case included.
            return pts.Count(sp => sp.Wall && sp.Members == null
                                   && string.Equals(sp.ParentUid, uid, StringComparison.Ordinal));
        }

        /// <summary>An element's location point, or its bounding box center when it has none.</summary>
        private static XYZ PointOrBoxCenter(Element fi)
        {
            XYZ p = null;
            // Elements placed by a curve, or with no location, fall through to the box center.
            try { p = (fi.Location as LocationPoint)?.Point; } catch { }
            if (p == null)
            {
                try
                {
                    BoundingBoxXYZ bb = fi.get_BoundingBox(null);
                    if (bb != null)
                        p = (bb.Min + bb.Max) * 0.5;
                }
                catch { }
            }
            // Null when neither a location point nor a bounding box could be read.
            return p;
        }

        /// <summary>Whether a sleeve sits in the run's level band and near its plan extent.</summary>
        private bool InRunBand(Element fi, ReplaceScope run)
        {
            XYZ p = PointOrBoxCenter(fi);
            if (p == null)
                return false;

            // The floor-sleeve band applies only when the run has a MinZFt.
            bool floorSleeve = run.MinZFt.HasValue && IsFloorSleeve(fi);
            // Floor sleeves get a band shifted 2 ft down at both ends, others a 0.01 ft widening;
            // with LoZ 10 and HiZ 20 that is 8..18 against 9.99..20.01.
            double lo = floorSleeve ? run.LoZ - 2.0 : run.LoZ - 0.01;
            double hi = floorSleeve ? run.HiZ - 2.0 : run.HiZ + 0.01;
            if (p.Z < lo || p.Z > hi)
                return false;
            // Without a plan extent, the Z band alone decides.
            if (!run.Any)
                return true;
            // The plan test allows 5 ft of margin on each side of the run extent.
            return p.X >= run.NX - 5.0 && p.X <= run.XX + 5.0
                && p.Y >= run.NY - 5.0 && p.Y <= run.XY + 5.0;
        }

        /// <summary>Whether a sleeve is a floor sleeve, by its comments' kind or else its family name.</summary>
        internal static bool IsFloorSleeve(Element fi)
        {
            try
            {
                string comments = fi.get_Parameter(BuiltInParameter.ALL_MODEL_INSTANCE_COMMENTS)?.AsString() ?? "";
                // The kind markers in the comments win over the family name; floor is checked
                // first, so comments holding both count as floor.
                if (comments.IndexOf("|Kind:floor", StringComparison.OrdinalIgnoreCase) >= 0)
                    return true;
                if (comments.IndexOf("|Kind:wall", StringComparison.OrdinalIgnoreCase) >= 0)
                    return false;
            }
            catch { }

            string familyName = "";
            try { familyName = (fi as FamilyInstance)?.Symbol?.Family?.Name ?? ""; } catch { }
            // As a fallback, any family name containing "floor" in any case counts; an unreadable
            // name becomes "" and gives false.
            return familyName.IndexOf("floor", StringComparison.OrdinalIgnoreCase) >= 0;
        }

        /// <summary>The pass-through parts around the run that are not picked; null when unreadable.</summary>
        private List<(Element, BoundingBoxXYZ)> ReadOutsideParts(ReplaceScope run)
        {
            // Pads the run by 15 ft in X and Y, 15 ft above and 17 ft below; with NZ 10 and XZ 12
            // the area spans Z -7 to 27.
            Outline area = run.Any
                ? new Outline(
                    new XYZ(run.NX - 5.0 - 10.0, run.NY - 5.0 - 10.0, run.NZ - 5.0 - 2.0 - 10.0),
                    new XYZ(run.XX + 5.0 + 10.0, run.XY + 5.0 + 10.0, run.XZ + 5.0 + 10.0))
                : null;
            List<(Element, BoundingBoxXYZ)> parts = PassThroughParts(area, run.PickUids);
            // A null result is logged here and cached by the caller, which then queries around
            // each sleeve.
            if (parts == null)
                DiagLog("Replace: parts outside the run could not be read.");
            return parts;
        }

        /// <summary>Why a sleeve must be kept rather than replaced, or null when it may go.
        /// Code 0: its own damper/part is outside the run, 1: a foreign part passes through it,
        /// 2: it could not be measured, 3: it is not a sleeve.</summary>
        private (int, string)? WhyKeepSleeve(Element fi, ReplaceScope run, DamperSlabRead own = null)
        {
            string comments = CommentsOf(fi);
            // The tag check ignores case, so a lower-case prefix still marks a FentaRel sleeve.
            if (!comments.StartsWith(SleeveCommentsTag, StringComparison.OrdinalIgnoreCase))
                return (3, "it is not a FentaRel sleeve");

            // Linked uids are the gang members plus the parent, when a parent is recorded.
            List<string> linkedUids = ParseSleeveGangMemberUids(comments);
            string parentUid = ParseSleeveParentUid(comments);
            if (!string.IsNullOrEmpty(parentUid))
                linkedUids.Add(parentUid);

            OpeningProbe opening = null;
            bool measured = false;
            BoundingBoxXYZ sleeveBox = null;
            try { sleeveBox = fi.get_BoundingBox(null); } catch { }

            // Reads the opening once, on first need, so sleeves settled without it are never
            // measured.
            OpeningProbe Opening()
            {
                if (!measured)
                {
                    opening = ReadOpening(fi);
                    measured = true;
                }
                return opening;
            }

            // Boxes overlap with 0.1 ft tolerance on every axis; a missing box on either side
            // means not near.
            bool NearSleeve(BoundingBoxXYZ pb)
                => sleeveBox != null && pb != null
                   && pb.Min.X <= sleeveBox.Max.X + 0.1 && pb.Max.X >= sleeveBox.Min.X - 0.1
                   && pb.Min.Y <= sleeveBox.Max.Y + 0.1 && pb.Max.Y >= sleeveBox.Min.Y - 0.1
                   && pb.Min.Z <= sleeveBox.Max.Z + 0.1 && pb.Max.Z >= sleeveBox.Min.Z - 0.1;

            // Keeps only the first uncertain reason; it is reported only if no decisive keep
            // reason turns up.
            string unsure = null;
            // Element ids of linked elements already judged, so the loop over the surrounding
            // parts skips them.
            var seen = new HashSet<long>();
            var ownParts = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (string uid in linkedUids)
            {
                if (string.IsNullOrEmpty(uid))
                    continue;

                Element linked = null;
                try { linked = _doc.GetElement(uid); } catch { }

                // A linked uid counts as the run's own against RunUids when a damper read is
                // given, otherwise against PickUids.
                if ((own != null ? run.RunUids : run.PickUids).Contains(uid))
                {
                    // Own parts that fully cross the opening, together with their joined fittings,
                    // are later ignored as surrounding parts.
                    if (linked != null && CrossesFully(Opening(), linked))
                        ownParts.UnionWith(WithJoinedFittings(new[] { linked }));
                }
                else if (linked != null && seen.Add(linked.Id.Value))
                {
                    // A linked damper outside the run keeps the sleeve only if its box is near the
                    // sleeve; otherwise the case is marked unsure.
                    if (IsFireSmokeDamper(linked))
                    {
                        BoundingBoxXYZ damperBox = null;
                        try { damperBox = linked.get_BoundingBox(null); } catch { }
                        if (NearSleeve(damperBox))
                            return (0, "its damper " + linked.Id.Value + " is outside this run");
                        unsure = unsure ?? "it could not be measured against its damper " + linked.Id.Value;
                    }
                    else
                    {
                        // Any other linked element keeps the sleeve only when it runs through the
                        // opening; Unknown is marked unsure.
                        Crossing crossing = RunsThrough(Opening(), linked);
                        if (crossing == Crossing.Through)
                            return (0, "its part " + linked.Id.Value + " is outside this run");
                        if (crossing == Crossing.Unknown)
                            unsure = unsure ?? "it could not be measured against its part " + linked.Id.Value;
                    }
                }
            }

            // Checked after the linked loop, so a code-0 reason from linked parts still wins over
            // a missing position.
            if (sleeveBox == null)
                return (2, "it has no readable position");

            // The outside parts are read once per pass, on the first sleeve that gets this far.
            if (!run.OutsideRead)
            {
                run.Outside = ReadOutsideParts(run);
                run.OutsideRead = true;
            }
            var pad = new XYZ(0.1, 0.1, 0.1);
            // The fallback query covers only the sleeve's box padded by 0.1 ft.
            List<(Element, BoundingBoxXYZ)> around = run.Outside
                ?? PassThroughParts(new Outline(sleeveBox.Min - pad, sleeveBox.Max + pad), run.PickUids);
            if (around == null)
                return (2, "the parts around it could not be read");

            foreach (var (part, partBox) in around)
            {
                // Skips parts already judged as links, parts not near the sleeve, and the run's
                // own crossing parts.
                if (seen.Contains(part.Id.Value) || !NearSleeve(partBox) || ownParts.Contains(part.UniqueId))
                    continue;
                // With a damper read, any part in the run is skipped even if it does not cross.
                if (own != null && run.RunUids.Contains(part.UniqueId))
                    continue;

                Crossing crossing = RunsThrough(Opening(), part);
                if (crossing == Crossing.Through)
                    return (1, "part " + part.Id.Value + " outside this run passes through it");
                if (crossing == Crossing.Unknown)
                    unsure = unsure ?? "it could not be measured against part " + part.Id.Value;
            }

            // Code 2 is returned only after no part gave a decisive reason.
            if (unsure != null)
                return (2, unsure);
            // Null means nothing holds the sleeve back, so it may be replaced.
            return null;
        }

        /// <summary>The slab read of the damper a floor sleeve belongs to, when that damper is in the run.</summary>
        private DamperSlabRead DamperSlabOfParent(Element fi, ReplaceScope run)
        {
            // Needs both a damper reader and a floor-kind run.
            if (run.DamperSlab == null || !run.FloorKind)
                return null;

            string parentUid = ParseSleeveParentUid(CommentsOf(fi));
            // Sleeves without a recorded parent, or whose parent is outside the run, get no damper
            // read.
            if (string.IsNullOrEmpty(parentUid) || !run.RunUids.Contains(parentUid))
                return null;

            Element parent = null;
            try { parent = _doc.GetElement(parentUid); } catch { }
            return parent != null ? run.DamperSlab(parent) : null;
        }

        /// <summary>Whether a sleeve lies near the run's plan extent.</summary>
        private bool InRunPlan(Element fi, ReplaceScope run)
        {
            if (!run.Any)
                return true;

            XYZ p = PointOrBoxCenter(fi);
            if (p == null)
                return false;
            return p.X >= run.NX - 5.0 && p.X <= run.XX + 5.0
                && p.Y >= run.NY - 5.0 && p.Y <= run.XY + 5.0;
        }

        /// <summary>Whether a sleeve of a damper in the run should be replaced, judged by the damper's slab.</summary>
        private bool ShouldReplaceForDamper(Element fi, DamperSlabRead d, ReplaceScope run)
        {
            // Records the reason in the damper's Kept map with code 2 and counts it under
            // DamperElsewhere.
            void KeepOutsideSlab()
            {
                string why = "it is not in its damper's slab as this run reads it (floor " + FloorRef(d.Slab)
                             + "), so it may be an opening in a slab this run leaves out";
                run.DamperElsewhere++;
                DiagLog("Replace kept sleeve " + fi.Id.Value + ": " + why + ".");
                d.Kept[fi.Id] = (2, why);
            }

            // Without a slab in the run, the sleeve is never replaced; it is logged and counted
            // only when it sits in the run band.
            if (d.Slab == null || !d.InRun)
            {
                if (InRunBand(fi, run))
                {
                    run.DamperKept++;
                    // Names the floor when one was read, otherwise the damper's own reason or the
                    // default no-slab reason.
                    string why = d.Slab != null
                        ? "floor " + FloorRef(d.Slab) + " lies outside this run's level band"
                        : d.Why ?? DamperNoSlabWhy;
                    DiagLog("Replace kept sleeve " + fi.Id.Value
                            + ": this run does not take its damper's slab (" + why + ").");
                }
                return false;
            }

            BoundingBoxXYZ bb = null;
            try { bb = fi.get_BoundingBox(null); } catch { }
            // Without a box, the run band alone decides.
            if (bb == null)
                return InRunBand(fi, run);

            if (d.Crosses(fi, bb))
            {
                // With a parsed proud-up value of zero or more, the probe sits that far below the
                // box top; e.g. top 10.5 and proud-up 0.5 put the probe at Z 10.0.
                double proudUp = TryParseProudUpFt(CommentsOf(fi));
                XYZ probe = (bb.Min + bb.Max) * 0.5;
                if (proudUp >= 0.0)
                    probe = new XYZ(probe.X, probe.Y, bb.Max.Z - proudUp);

                if (!run.ExcludedBoxesRead)
                {
                    run.ExcludedBoxes = ExcludedFloorBounds(_doc, d.Floors);
                    run.ExcludedBoxesRead = true;
                }
                // Tolerance is SleeveFloorProudPerSide when the proud-up is known, otherwise 4.0;
                // a probe inside an excluded floor keeps the sleeve.
                if (InsideExcludedBounds(run.ExcludedBoxes, probe, proudUp >= 0.0 ? SleeveFloorProudPerSide : 4.0))
                {
                    // The keep is counted and logged only when the sleeve is in the run's plan; it
                    // is kept either way.
                    if (InRunPlan(fi, run))
                        KeepOutsideSlab();
                    return false;
                }
                // A crossing sleeve outside every excluded floor is replaced when it lies in the
                // run's plan.
                return InRunPlan(fi, run);
            }

            // Above the damper's window top, a sleeve in no slab is replaced if it is in the run
            // band or floats.
            if (bb.Min.Z > d.WindowTop)
            {
                if (!d.InAnySlab(fi, bb) && (InRunBand(fi, run) || d.Floats(fi, bb)))
                    return true;
                if (InRunBand(fi, run))
                    KeepOutsideSlab();
                return false;
            }

            // A sleeve that does not cross and is not above the window is always kept.
            if (InRunBand(fi, run))
                KeepOutsideSlab();
            return false;
        }

        /// <summary>Whether a sleeve lies near the other runs' extent while dampers are in the run.</summary>
        private bool InOtherRunWindow(Element fi, ReplaceScope run)
        {
            if (!run.DampersInRun)
                return true;
            // While dampers are in the run, a missing other-runs extent rejects every sleeve.
            if (!run.AnyOther)
                return false;

            XYZ p = PointOrBoxCenter(fi);
            if (p == null)
                return false;

            // Same band rule as InRunBand around a 5 ft-padded Z range; with ONZ 10 and OXZ 12,
            // wall sleeves pass in 4.99..17.01 and floor sleeves in 3..15.
            bool floorSleeve = run.MinZFt.HasValue && IsFloorSleeve(fi);
            double lo = run.ONZ - 5.0;
            double hi = run.OXZ + 5.0;
            if (p.Z < (floorSleeve ? lo - 2.0 : lo - 0.01) || p.Z > (floorSleeve ? hi - 2.0 : hi + 0.01))
                return false;
            // The plan test uses a 5 ft margin around the other runs' extent.
            return p.X >= run.ONX - 5.0 && p.X <= run.OXX + 5.0
                && p.Y >= run.ONY - 5.0 && p.Y <= run.OXY + 5.0;
        }

        /// <summary>The picked damper whose opening this sleeve sits at and crosses, if any.</summary>
        private DamperSlabRead PickedDamperAt(Element fi, ReplaceScope run)
        {
            if (run.PickedDampers.Count == 0)
                return null;

            XYZ p = null;
            BoundingBoxXYZ bb = null;
            try
            {
                // Both reads share one try, so if the sleeve point throws, the box is left unread
                // and the method returns null.
                p = ElementHelper.GetSleevePoint(fi);
                bb = fi.get_BoundingBox(null);
            }
            catch { }
            if (p == null || bb == null)
                return null;

            foreach (DamperSlabRead d in run.PickedDampers)
            {
                // The first damper in list order that matches both tests wins.
                if (d.AtOpening(p) && d.Crosses(fi, bb))
                    return d;
            }
            return null;
        }

        /// <summary>A tag size without its trailing inch mark.</summary>
        private string TagSizeNoInchMark(double inches, bool fracTag)
            => FormatTagSizeIn(inches, fracTag).TrimEnd('"');

        /// <summary>A trimmed FentaRel text parameter, or "" when missing or unreadable.</summary>
        internal static string ReadFFText(Element e, string name)
        {
            try
            {
                // The value is trimmed; a missing parameter or a null string gives "".
                return (FFParamCompat.GetFF(e, name)?.AsString() ?? "").Trim();
            }
            catch
            {
                // Any failure while reading also gives "".
                return "";
            }
        }

        /// <summary>Adds the extent of <paramref name="points"/> in the (u, v, axis) frame as
        /// { uMin, uMax, vMin, vMax, aMin, aMax } when at least two points were given.</summary>
        private static void AddFrameBox(IEnumerable<XYZ> points, XYZ u, XYZ v, XYZ axis, List<double[]> boxes)
        {
            // Starts each minimum at MaxValue and each maximum at MinValue, so the first point
            // sets every bound.
            double[] box = { double.MaxValue, double.MinValue, double.MaxValue, double.MinValue, double.MaxValue, double.MinValue };
            int count = 0;
            foreach (XYZ p in points)
            {
                double du = p.DotProduct(u);
                double dv = p.DotProduct(v);
                double da = p.DotProduct(axis);
                box[0] = Math.Min(box[0], du);
                box[1] = Math.Max(box[1], du);
                box[2] = Math.Min(box[2], dv);
                box[3] = Math.Max(box[3], dv);
                box[4] = Math.Min(box[4], da);
                box[5] = Math.Max(box[5], da);
                count++;
            }
            // Fewer than two points add no box, so one point never makes a zero-size box.
            if (count >= 2)
                boxes.Add(box);
        }

        /// <summary>One frame box per solid or mesh in the geometry, nested instances included.</summary>
        private static void CollectFrameBoxes(GeometryElement geometry, XYZ u, XYZ v, XYZ axis, List<double[]> boxes)
        {
            foreach (GeometryObject obj in geometry)
            {
                // Nested instances are walked recursively, their geometry read with the instance
                // transform.
                if (obj is GeometryInstance instance)
                {
                    GeometryElement nested = instance.GetInstanceGeometry();
                    if (nested != null)
                        CollectFrameBoxes(nested, u, v, axis, boxes);
                }
                else if (obj is Solid solid && solid.Volume > 1e-09)
                {
                    // Solids with near-zero volume are skipped; tessellating the edges samples
                    // curved edges as points.
                    AddFrameBox(solid.Edges.Cast<Edge>().SelectMany(e => e.Tessellate()), u, v, axis, boxes);
                }
                else if (obj is Mesh mesh)
                {
                    // A mesh contributes its vertices as one box.
                    AddFrameBox(mesh.Vertices, u, v, axis, boxes);
                }
            }
        }

        /// <summary>
        /// The caller must seed min and max; pts counts every point projected.
        /// </summary>
        private static void ProjectPoint(XYZ p, XYZ dir, ref double min, ref double max, ref int pts)
        {
            double t = p.DotProduct(dir);
            if (t < min)
                min = t;
            if (t > max)
                max = t;
            pts++;
        }

        /// <summary>Extends the range of the geometry's points projected on <paramref name="dir"/>.</summary>
        private static void ProjectGeometry(GeometryElement geometry, XYZ dir, ref double min, ref double max, ref int pts)
        {
            // Walks geometry the same way as CollectFrameBoxes but widens one shared range instead
            // of adding a box per object.
            foreach (GeometryObject obj in geometry)
            {
                if (obj is GeometryInstance instance)
                {
                    GeometryElement nested = instance.GetInstanceGeometry();
                    if (nested != null)
                        ProjectGeometry(nested, dir, ref min, ref max, ref pts);
                }
                else if (obj is Solid solid && solid.Volume > 1e-09)
                {
                    foreach (Edge edge in solid.Edges)
                    {
                        foreach (XYZ p in edge.Tessellate())
                            ProjectPoint(p, dir, ref min, ref max, ref pts);
                    }
                }
                else if (obj is Mesh mesh)
                {
                    foreach (XYZ p in mesh.Vertices)
                        ProjectPoint(p, dir, ref min, ref max, ref pts);
                }
            }
        }

        /// <summary>
        /// Null and empty parts are dropped: ("a", "", "b") gives "a | b".
        /// </summary>
        internal static string JoinParts(params string[] parts)
            => string.Join(" | ", parts.Where(p => !string.IsNullOrEmpty(p)));

        /// <summary>
        /// A null min or max takes the first point as it is.
        /// </summary>
        private static void ExtendBounds(XYZ point, ref XYZ min, ref XYZ max)
        {
            min = min == null
                ? point
                : new XYZ(Math.Min(min.X, point.X), Math.Min(min.Y, point.Y), Math.Min(min.Z, point.Z));
            max = max == null
                ? point
                : new XYZ(Math.Max(max.X, point.X), Math.Max(max.Y, point.Y), Math.Max(max.Z, point.Z));
        }

        /// <summary>Bounds of the geometry's solid faces; the normals of planar faces with more
        /// than one edge loop are collected as cap normals.</summary>
        private static void CollectBounds(GeometryElement geometry, ref XYZ min, ref XYZ max, List<XYZ> capNormals)
        {
            // Also handles a null instance geometry passed by the recursion below.
            if (geometry == null)
                return;

            foreach (GeometryObject obj in geometry)
            {
                if (obj is GeometryInstance instance)
                {
                    CollectBounds(instance.GetInstanceGeometry(), ref min, ref max, capNormals);
                }
                else if (obj is Solid solid && solid.Faces.Size != 0 && !(Math.Abs(solid.Volume) <= 1e-09))
                {
                    foreach (Face face in solid.Faces)
                    {
                        // Bounds come from triangulated face vertices, so curved faces add sampled
                        // points.
                        Mesh mesh = face.Triangulate();
                        if (mesh != null)
                        {
                            foreach (XYZ p in mesh.Vertices)
                                ExtendBounds(p, ref min, ref max);
                        }

                        // Planar faces with more than one edge loop add their unit normal;
                        // zero-length normals are skipped and duplicates are kept.
                        if (face is PlanarFace planar && planar.EdgeLoops.Size > 1 && planar.FaceNormal.GetLength() > 1e-09)
                            capNormals.Add(planar.FaceNormal.Normalize());
                    }
                }
            }
        }
    }
}
