/*
 * Finds straight duct, pipe, conduit and fabrication-pipework runs of one service tier that
 * collide with obstacle boxes from the host model and loaded links, and proposes or applies one
 * jog per run. BuildPlan is read-only: it collects obstacle boxes once, classifies each run, asks
 * the resolver which side must move, and for each run that must move picks the smallest Under,
 * Over or Around offset whose three legs miss every obstacle box. Apply takes a Plan built by
 * BuildPlan on the same open document, checks every chosen source again, and runs the jogs through
 * the reroute services inside one transaction. Tag follow-up and the hierarchy log run only after
 * that commit. The constructor loads the rule pack and the link documents, which the classifier
 * and resolver share.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Mechanical;
using Autodesk.Revit.DB.Plumbing;
using Autodesk.Revit.DB.Electrical;
using FentaRel.Helpers;
using FentaRel.Services.Routing;

namespace FentaRel.Pcag
{
    /// <summary>
    /// PCAG Coordinate — "make this trade clash-free" using REAL placement.
    ///
    /// This service dodges a run UP/DOWN or AROUND so a whole service layer
    /// can be driven conflict-free in one pass.
    ///
    /// Scope of one Coordinate pass
    /// ----------------------------
    /// Every straight (duct/pipe/conduit + fab pipe) of the trade in scope is
    /// tested against real geometry: all loaded links and the host model —
    /// structure, ceilings, floors, walls, doors, windows, generic models and
    /// mechanical/plumbing runs and fittings.
    ///
    /// Decision per run
    /// ----------------
    ///   1. Classify the run within its own service layer.
    ///   2. Build the conflict set: the inflated bbox vs every candidate
    ///      element. Elements the run itself connects to (end connectors)
    ///      are excluded.
    ///   3. If the resolver says the obstacle holds → the run yields to it.
    ///   4. Else → propose the CHEAPEST jog (smallest offset among under,
    ///      over and around) whose legs clear every obstacle.
    ///
    /// Safety
    /// ------
    /// Dry-run first. Runs with connected taps mid-span, sloped runs,
    /// code-locked runs and conflicts pinned near a run end are escalated,
    /// not jogged.
    /// </summary>
    public sealed class TradeCoordinationService
    {
        // ------------------------------------------------------------------
        // Constants
        // ------------------------------------------------------------------

        // Categories that can physically occupy ceiling/wall space. Both the
        // host model and every link are filtered through this.
        private static readonly BuiltInCategory[] StructureCats =
        {
            BuiltInCategory.OST_Columns, BuiltInCategory.OST_StructuralColumns,
            BuiltInCategory.OST_StructuralFraming, BuiltInCategory.OST_StructuralFoundation,
            BuiltInCategory.OST_Floors,
        };
        /// <summary>
        /// Ceiling, wall, opening and generic-model categories; CollectObstacles joins them with
        /// the structural and MEP arrays into a single multicategory filter.
        /// </summary>
        private static readonly BuiltInCategory[] ArchCats =
        {
            BuiltInCategory.OST_Ceilings, BuiltInCategory.OST_Walls,
            BuiltInCategory.OST_GenericModel, BuiltInCategory.OST_Doors,
            BuiltInCategory.OST_Windows,
        };
        /// <summary>
        /// MEP runs, fittings and insulation. Insulation obstacles carry their host id, so PlanOne
        /// can drop insulation that belongs to the run or to a connected neighbour.
        /// </summary>
        private static readonly BuiltInCategory[] MepCats =
        {
            BuiltInCategory.OST_PipeCurves, BuiltInCategory.OST_FabricationPipework,
            BuiltInCategory.OST_DuctCurves, BuiltInCategory.OST_FabricationDuctwork,
            BuiltInCategory.OST_Conduit, BuiltInCategory.OST_PipeFitting,
            BuiltInCategory.OST_DuctFitting,
            BuiltInCategory.OST_PipeInsulations, BuiltInCategory.OST_DuctInsulations,
        };

        /// <summary>
        /// Cap on plan.Items, counting the summary rows with ids -1 and -2. Once reached, BuildPlan
        /// sets Truncated and stops planning further runs.
        /// </summary>
        private const int MaxPlanItems = 500;
        private const double MinRunLengthFt = 2.0;     // skip whips/stubs
        /// <summary>
        /// Worked number: a 20 ft run may rise 0.04 ft between its ends and still be planned.
        /// PlanOne floors the allowance at 0.01 ft for short runs.
        /// </summary>
        private const double SlopeTolPerFt = 0.002;    // rise per foot still treated as level
        /// <summary>
        /// PlanOne adds this to both ends of the conflict span, together with twice the run
        /// half-size and the clearance.
        /// </summary>
        private const double EndMarginFt = 0.5;        // conflict must sit mid-run, not at an end

        /// <summary>
        /// Tier name to count of selected fabrication pipework straights that classified outside
        /// the requested trade. CollectTradeRuns fills it, and BuildPlan turns it into the Id -2
        /// summary row.
        /// </summary>
        private readonly Dictionary<string, int> _fabTierMismatch = new Dictionary<string, int>();

        private readonly Document _doc;
        private readonly PcagHierarchyRulePack _pack;
        /// <summary>
        /// Link instance id to its loaded document. Only links whose GetLinkDocument returned a
        /// document are here, so unloaded links contribute no obstacles.
        /// </summary>
        private readonly Dictionary<ElementId, Document> _linkDocs;
        private readonly HierarchyClassifier _classifier;
        /// <summary>
        /// The resolver is built on the same classifier and rule pack, so verdicts and tiers come
        /// from one set of rules.
        /// </summary>
        private readonly MovementResolver _resolver;

        public TradeCoordinationService(Document doc)
        {
            _doc = doc ?? throw new ArgumentNullException(nameof(doc));
            // Loaded once per service. The classifier and resolver share it, and tier matching in
            // CollectTradeRuns depends on its keywords.
            _pack = PcagHierarchyRulePack.LoadOrDefault();
            _linkDocs = new Dictionary<ElementId, Document>();
            // If enumerating links throws, the map keeps the links read so far, and planning runs
            // against the host plus those links.
            try
            {
                foreach (RevitLinkInstance li in new FilteredElementCollector(doc)
                             .OfClass(typeof(RevitLinkInstance)).Cast<RevitLinkInstance>())
                {
                    Document ld = li?.GetLinkDocument();
                    if (ld != null) _linkDocs[li.Id] = ld;
                }
            }
            catch { /* host-only */ }

            _classifier = new HierarchyClassifier(doc, _linkDocs, _pack);
            _resolver = new MovementResolver(_classifier, _pack);
        }

        // ------------------------------------------------------------------
        // Plan
        // ------------------------------------------------------------------

        /// <summary>
        /// Build the per-run plan for one trade pass. Pure read-only: no
        /// transaction, no modification. <paramref name="selectionIds"/> narrows
        /// the pass to runs the user picked (empty/null = every run in tier).
        /// </summary>
        public Plan BuildPlan(PcagSystemTier trade, double clearanceIn, ICollection<ElementId> selectionIds)
        {
            // DocumentToken is stored so that ValidatePlanSources can refuse this plan if a
            // different project is open at Apply time.
            var plan = new Plan
            {
                TradeTier = trade.ToString(),
                ClearanceIn = clearanceIn,
                DocumentToken = FentaRel.Services.DocumentSessionIdentity.GetToken(_doc)
            };

            // Clearance is floored at 0.5 in and then converted to feet. For example, 3 in gives
            // 0.25 ft, and 0 or a negative value gives about 0.0417 ft.
            double clearFt = Math.Max(0.5, clearanceIn) / 12.0;
            // Obstacles are gathered once and reused for every run, so jogs proposed earlier in
            // the same plan are not seen as obstacles by later runs.
            var obstacles = CollectObstacles();
            // Must run before the mismatch check below, because CollectTradeRuns is what fills
            // _fabTierMismatch.
            var runs = CollectTradeRuns(trade, selectionIds, out int fabPartCount);

            // Id -1 summary row for same-tier fabrication parts that are not pipework straights.
            // Those parts never reach PlanOne and cannot be applied, because Apply only takes
            // ready items.
            if (fabPartCount > 0)
                plan.Items.Add(new PlanItem
                {
                    Id = -1, Status = "skipped",
                    ElementName = fabPartCount + " fabrication part(s) in this trade",
                    Reason = "only fab PIPEWORK STRAIGHTS auto-jog — fittings, taps and other fab categories still route via the MSR engine or manually",
                    Tier = trade.ToString()
                });

            if (_fabTierMismatch.Count > 0)
            {
                // Builds text such as "3 as <tier>" for each tier that held mismatched selected
                // straights.
                var classified = _fabTierMismatch.Select(kv => $"{kv.Value} as {kv.Key}").ToList();
                plan.Items.Add(new PlanItem
                {
                    Id = -2, Status = "skipped",
                    ElementName = _fabTierMismatch.Values.Sum() + " selected fab pipe straight(s) in another trade",
                    Reason = "classified " + string.Join(", ", classified) + " — not " + trade.ToString() +
                             ". Pick that trade above, or extend the tier keywords in %APPDATA%\\FentaRel\\Pcag\\hierarchy-rules.json to match your service names.",
                    Tier = trade.ToString()
                });
            }

            // With a user selection, a run that comes back clean still gets a skipped row so the
            // user sees why. In a bulk pass such runs are dropped silently.
            bool narrowed = selectionIds != null && selectionIds.Count > 0;
            // Fabrication services are read at most once per plan, and only when a ready fab item
            // needs them. A read failure is remembered, and every later ready fab item escalates
            // with the same message.
            IDictionary<int, FabricationService> fabServices = null;
            string fabServicesError = null;
            bool fabServicesLoaded = false;
            // Sequential ids are given only to rows added in this loop, so they never collide with
            // the negative summary ids.
            int id = 0;

            foreach (var (curve, myClass) in runs)
            {
                if (plan.Items.Count >= MaxPlanItems) { plan.Truncated = true; break; }

                // PlanOne returns null for curved runs, stubs, elements without a box, runs with
                // no conflicts, and runs that yield to every conflict.
                var item = PlanOne(curve, myClass, obstacles, clearFt, plan);
                if (item == null)
                {
                    if (narrowed)
                        plan.Items.Add(new PlanItem
                        {
                            Id = id++, Status = "skipped",
                            ElementName = myClass?.ElementName ?? "(run)",
                            SystemName = myClass?.SystemName,
                            Tier = myClass?.Tier.ToString(),
                            Reason = "no conflicts within clearance where this run must move — nothing to dodge"
                        });
                    continue;
                }

                // A ready fab item needs an elbow from a loaded fabrication service. The ServiceId
                // returned here is stored; ValidatePlanSources passes it back to RequireElbow, and
                // the fab jog calls receive it.
                if (item.Status == "ready" && curve is FabricationPart fp)
                {
                    try
                    {
                        if (!fabServicesLoaded)
                        {
                            fabServicesLoaded = true;
                            try { fabServices = FabRerouteServiceSelection.ReadLoaded(_doc); }
                            catch (Exception ex) { fabServicesError = ex.Message; }
                        }
                        if (fabServicesError != null) throw new InvalidOperationException(fabServicesError);
                        item.SourceServiceId = (int?)FabRerouteServiceSelection.RequireElbow(_doc, fp, fabServices, null).ServiceId;
                    }
                    catch (Exception ex) { Escalated(item, ex.Message); }
                }

                // The id is assigned after any escalation above, so escalated fab items keep a row
                // id like ready ones.
                item.Id = id++;
                plan.Items.Add(item);
            }

            return plan;
        }

        /// <summary>
        /// Decides one run. It returns null when there is nothing to plan, otherwise a PlanItem
        /// marked ready or escalate. It also increments plan.ConflictsWhereTradeHolds for each
        /// conflict the other element wins.
        /// </summary>
        private PlanItem PlanOne(Element curve, PcagHierarchyClass myClass,
                                 List<Obstacle> obstacles, double clearFt, Plan plan)
        {
            bool isFab = curve is FabricationPart;
            // Only runs whose location curve is a Line are planned. Arcs and point-located
            // elements return null.
            var line = (curve.Location as LocationCurve)?.Curve as Line;
            if (line == null) return null;                       // not a straight

            XYZ p0 = line.GetEndPoint(0);
            XYZ p1 = line.GetEndPoint(1);
            double runLen = p0.DistanceTo(p1);
            if (runLen < MinRunLengthFt) return null;            // whip/stub

            // Half the cross size in feet, floored at half an inch: a 10 in duct gives 10/12/2 ≈
            // 0.417 ft. A fab part with no cross size uses connector radius plus insulation
            // instead.
            double runHalfFt = Math.Max(myClass.CrossSizeInches / 12.0 / 2.0, 0.5 / 12.0);
            if (isFab && myClass.CrossSizeInches <= 0)
                runHalfFt = Math.Max(runHalfFt, FabHalfSizeFt(curve as FabricationPart));

            var bb = curve.get_BoundingBox(null);
            if (bb == null) return null;

            // Every face of the run's box is pushed out by clearance plus half-size. For example,
            // 0.25 ft clearance and a 0.417 ft half-size pad each side by 0.667 ft.
            var inflated = Inflate(bb, clearFt + runHalfFt);
            // Elements attached at the run's connectors. They are excluded below because a
            // connected fitting always touches the run's box.
            var neighbors = EndpointNeighborIds(curve);
            bool insulatedRun = false;

            var conflicts = new List<Obstacle>();
            // Obstacles the jog legs are later tested against: everything except the run, its
            // connected neighbours and their insulation. Linked obstacles are never excluded here,
            // because their element ids belong to another document.
            var soft = new List<Obstacle>(obstacles.Count);
            foreach (var o in obstacles)
            {
                if (o.Key.IsHost)
                {
                    if (o.Key.ElementId == curve.Id || neighbors.Contains(o.Key.ElementId)) continue;
                    if (o.InsulationHostId != ElementId.InvalidElementId)
                    {
                        // Insulation hosted by this run would always intersect the run's own box.
                        // It is skipped, and the run is flagged so a re-apply constraint is added.
                        if (o.InsulationHostId == curve.Id) { insulatedRun = true; continue; }
                        if (neighbors.Contains(o.InsulationHostId)) continue;
                    }
                }
                soft.Add(o);
                // Conflicts are a subset of soft, so every conflict is also checked against the
                // proposed legs.
                if (Intersects(inflated, o.Bbox)) conflicts.Add(o);
            }

            if (conflicts.Count == 0) return null;               // clean — leave alone

            // Filter to what the resolver says actually moves.
            var shouldMove = new List<Obstacle>();
            foreach (var o in conflicts)
            {
                // Unclassified, unknown-tier and same-tier obstacles are not dodged. They stay in
                // soft, though, so a jog leg still may not hit them.
                var oc = _classifier.Classify(o.Key);
                if (oc == null || oc.Tier == PcagSystemTier.Unknown || oc.Tier == myClass.Tier) continue;

                // The run moves only when the verdict names this run's key as the mover. Any other
                // mover means the run holds its place for this conflict.
                var v = _resolver.Resolve(myClass, oc, "coordinate");
                if (v?.Mover == null) continue;                  // no rule → unknown → leave it
                if (!v.Mover.Equals(myClass.Key))
                {
                    plan.ConflictsWhereTradeHolds++;             // counted, not listed
                    continue;
                }

                // Prefers the classifier's element name for the row, keeping the collected name
                // when the classifier gives none.
                o.Name = oc.ElementName ?? o.Name;
                shouldMove.Add(o);
            }

            if (shouldMove.Count == 0) return null;              // run yields to everything

            // The largest-volume obstacle is used only to label the row and its verdict. The jog
            // geometry below uses every obstacle in shouldMove.
            var primary = shouldMove.OrderByDescending(o => BoxVolume(o.Bbox)).First();
            var primaryClass = _classifier.Classify(primary.Key);

            var item = new PlanItem
            {
                IsFabPart = isFab,
                ElementId = curve.Id.Value,
                SourceUniqueId = curve.UniqueId,
                ElementName = myClass.ElementName,
                SystemName = myClass.SystemName,
                Tier = myClass.Tier.ToString(),
                ObstructionName = primary.Name,
                ObstructionTier = primaryClass?.Tier.ToString() ?? primary.Category.ToString(),
                ObstructionDoc = primary.DocTitle,
                ObstructionCount = shouldMove.Count,
                Verdict = _resolver.Resolve(myClass, primaryClass, "coordinate"),
            };
            // Code constraints are listed first, so the code-locked escalation below quotes a code
            // citation when one exists.
            foreach (var cc in myClass.Constraints ?? new List<PcagCodeConstraint>())
                item.Constraints.Add(cc.Citation + " — " + cc.Note);
            if (insulatedRun)
                item.Constraints.Add("insulated run — re-apply insulation to the new segments after coordinating");

            // Hard refusals — no safe local edit.
            if (Math.Abs(p1.Z - p0.Z) > Math.Max(0.01, SlopeTolPerFt * runLen))
                return Escalated(item, "sloped run — auto-jog would flatten the pitch; reroute manually");
            if (HasConnectedTaps(curve))
                return Escalated(item, "run has taps/branch connections mid-span — jog would orphan them");
            // The reason quotes the first constraint collected above, and is blank inside the
            // parentheses when there is none.
            if (myClass.HasPositionLock)
                return Escalated(item, $"run is code-locked ({item.Constraints.FirstOrDefault()})");

            // Span of the conflicts along the run axis, padded by the end
            // margin, the run size and the clearance; the kick fraction is the
            // shorter free end of the run, capped at 45%.
            XYZ dir = (p1 - p0).Normalize();
            // Each obstacle's eight box corners are projected onto the run axis to get the span
            // along the run, in feet from p0. The lowest and highest box Z values are tracked as
            // well.
            double spanLo = double.MaxValue, spanHi = double.MinValue;
            double zMin = double.MaxValue, zMax = double.MinValue;
            foreach (var o in shouldMove)
            {
                foreach (var c in Corners(o.Bbox))
                {
                    double s = (c - p0).DotProduct(dir);
                    if (s < spanLo) spanLo = s;
                    if (s > spanHi) spanHi = s;
                }
                zMin = Math.Min(zMin, o.Bbox.Min.Z);
                zMax = Math.Max(zMax, o.Bbox.Max.Z);
            }

            // Worked numbers: a 20 ft run with conflicts at s 8–10, clearance 0.25 and half-size
            // 0.25 gives a pad of 0.5+0.5+0.25 = 1.25. The span becomes 6.75–11.25, so the kick
            // fraction is min(6.75, 8.75)/20 = 0.3375.
            spanLo = Math.Max(0, spanLo - EndMarginFt - 2 * runHalfFt - clearFt);    // leave end margin
            spanHi = Math.Min(runLen, spanHi + EndMarginFt + 2 * runHalfFt + clearFt);
            double kickFraction = Math.Min(spanLo, runLen - spanHi) / runLen;
            // At 2% or less there is no room for a kick. On a 20 ft run that means the shorter
            // free end is 0.4 ft or less.
            if (kickFraction <= 0.02)
                return Escalated(item, "conflict sits at the end of the run — extend/split the run first");
            // Capping at 45% keeps the kick-off and kick-on points at least 10% of the run length
            // apart.
            kickFraction = Math.Min(kickFraction, 0.45);

            double midZ = (p0.Z + p1.Z) / 2.0;
            // Down offset puts the run's top a clearance below the lowest obstacle bottom.
            // Example: midZ 10, zMin 9.5, clearance and half-size 0.25 each give 10 − 9.0 = 1.0
            // ft. Up mirrors this against the highest top.
            double needElevDown = midZ - (zMin - clearFt - runHalfFt);
            double needElevUp = zMax + clearFt + runHalfFt - midZ;
            // For a vertical run this returns double.MaxValue, which the 20 ft limit below removes
            // from the candidates.
            double needLateral = LateralOffsetNeeded(shouldMove, p0, dir, clearFt + runHalfFt);

            // Tuple fields are name, horizontal flag, vertical direction, horizontal direction and
            // offset. Around jogs ignore the vertical direction, and Under/Over ignore the
            // horizontal one. Offsets below 0.1 ft or above 20 ft are dropped, including negative
            // needs.
            var candidates = new[]
            {
                ("Under", false, RerouteService.Direction.Down, RerouteService.HorizDirection.Left, needElevDown),
                ("Over", false, RerouteService.Direction.Up, RerouteService.HorizDirection.Left, needElevUp),
                ("AroundRight", true, RerouteService.Direction.Up, RerouteService.HorizDirection.Right, needLateral),
                ("AroundLeft", true, RerouteService.Direction.Up, RerouteService.HorizDirection.Left, needLateral),
            }.Where(c => c.Item5 >= 0.1 && c.Item5 <= 20.0);

            // The smallest offset is tried first, so the first clear candidate is the cheapest. On
            // equal offsets the stable OrderBy keeps Under, Over, AroundRight, AroundLeft order.
            foreach (var c in candidates.OrderBy(c => c.Item5))
            {
                // The legs are tested against soft, not just conflicts, so the detour may not hit
                // any obstacle still in play.
                bool clear = JogIsClear(p0, dir, runLen, kickFraction, c.Item2, c.Item3, c.Item4, c.Item5, clearFt, runHalfFt, soft);
                if (!clear) continue;

                item.Action = c.Item1;
                item.OffsetFt = Math.Round(c.Item5, 2);
                item.KickFraction = kickFraction;
                item.IsHorizontalJog = c.Item2;
                item.VertDirection = c.Item3;
                item.HorizDirection = c.Item4;
                item.Status = "ready";
                item.Reason = $"jog {c.Item1} {c.Item5:F2} ft clears {shouldMove.Count} obstruction(s) + every ceiling/structure " +
                              $"obstacle within {plan.ClearanceIn:F1}\" clearance";
                return item;
            }

            // Every remaining candidate had a leg hitting an obstacle, or no candidate survived
            // the 0.1–20 ft range.
            return Escalated(item, "no clear path — Under/Over/Around all collide with ceilings, structure, or other systems");
        }

        /// <summary>
        /// Builds the three legs of the proposed jog as padded axis-aligned boxes and returns false
        /// if any leg touches any obstacle box. It also returns false when a vertical run is asked
        /// to jog sideways.
        /// </summary>
        private static bool JogIsClear(XYZ p0, XYZ dir, double len, double kickFraction, bool horiz,
                                       RerouteService.Direction vDir, RerouteService.HorizDirection hDir,
                                       double offset, double clearFt, double halfFt,
                                       List<Obstacle> obstacles)
        {
            // Kick-off and kick-on points sit at `kickFraction * len` from each
            // end — NOT at the conflict span.
            double a = len * kickFraction;
            // Worked numbers: len 20 and kickFraction 0.3375 give a = 6.75, so the legs leave the
            // run at 6.75 ft and rejoin at 13.25 ft.
            XYZ pK1 = p0 + dir * a;
            XYZ pK2 = p0 + dir * (len - a);

            XYZ shift;
            if (horiz)
            {
                XYZ flat = new XYZ(dir.X, dir.Y, 0);
                if (flat.GetLength() < 1e-9) return false;
                // Z cross the flattened direction turns it a quarter turn in plan: a run along +X
                // gets left = +Y, and Right uses −Y.
                XYZ left = XYZ.BasisZ.CrossProduct(flat.Normalize());
                shift = (hDir == RerouteService.HorizDirection.Left ? left : -left) * offset;
            }
            else
            {
                double up = vDir == RerouteService.Direction.Up ? offset : -offset;
                shift = new XYZ(0, 0, up);
            }

            XYZ p1 = pK1 + shift, p2 = pK2 + shift;
            double padding = clearFt + halfFt;
            // The legs are the drop or side-step, the shifted middle, and the return. For runs not
            // parallel to X or Y, the middle box covers the whole plan rectangle between its ends,
            // so the test is conservative there.
            var legs = new[] { SegmentBox(pK1, p1, padding), SegmentBox(p1, p2, padding), SegmentBox(p2, pK2, padding) };

            foreach (var o in obstacles)
            foreach (var leg in legs)
                if (Intersects(leg, o.Bbox)) return false;

            return true;
        }

        // ------------------------------------------------------------------
        // Apply
        // ------------------------------------------------------------------

        public ApplyResult Apply(Plan plan, ICollection<int> itemIds)
        {
            var result = new ApplyResult();
            if (plan == null) return result;

            var chosen = plan.Items.Where(i => i.Status == "ready" &&
                        (itemIds == null || itemIds.Count == 0 || itemIds.Contains(i.Id))).ToList();
            if (chosen.Count == 0) return result;

            // Any stale source aborts before the transaction starts, so every chosen item counts
            // as failed and nothing changes.
            try { ValidatePlanSources(plan, chosen); }
            catch (Exception ex)
            {
                result.Failed = chosen.Count;
                result.Failures.Add(ex.Message + " No selected runs were changed.");
                return result;
            }

            var verdicts = new List<PcagMovementVerdict>();
            var svc = new RerouteService(_doc);
            var fabSvc = new FabRerouteService(_doc);
            // The tag snapshot is taken before any edit, so that after commit it can classify what
            // happened to tags on the routed runs.
            var baseline = FentaRel.Services.TagFollowUp.Snapshot(_doc, chosen.Select(i => new ElementId(i.ElementId)), "PCAG Coordinate");
            var routed = new List<ElementId>();

            using (var tx = new Transaction(_doc, "PCAG Coordinate — " + plan.TradeTier))
            {
                // A failed start throws instead of returning a result, unlike the per-item
                // failures below.
                if (tx.Start() != TransactionStatus.Started)
                    throw new InvalidOperationException("Revit could not start the coordination transaction.");

                foreach (var item in chosen)
                {
                    // A missing element fails only its own item. The other items still run in the
                    // same transaction.
                    var elem = _doc.GetElement(new ElementId(item.ElementId));
                    if (elem == null || !elem.IsValidObject)
                    {
                        result.Failed++; result.Failures.Add($"{item.ElementName}: element no longer exists — re-run Inspect");
                        continue;
                    }

                    bool success; string reason;
                    // The fab path needs both the planned flag and a FabricationPart now. Any
                    // other mismatch falls to the MEPCurve check or the unsupported branch.
                    if (item.IsFabPart && elem is FabricationPart fp)
                    {
                        var fr = item.IsHorizontalJog
                            ? fabSvc.JogAround(fp, item.HorizDirection == RerouteService.HorizDirection.Left,
                                               item.OffsetFt, item.KickFraction, item.SourceServiceId)
                            : fabSvc.JogOverUnder(fp, item.VertDirection == RerouteService.Direction.Up,
                                                  item.OffsetFt, item.KickFraction, item.SourceServiceId);
                        success = fr.Success; reason = fr.Reason;
                        // Warnings are added to Failures marked "(note)" but do not raise the
                        // Failed count.
                        foreach (string note in fr.Warnings)
                            result.Failures.Add(item.ElementName + " (note): " + note);
                    }
                    else if (elem is MEPCurve mc)
                    {
                        var r = item.IsHorizontalJog
                            ? svc.RerouteAround(mc, item.HorizDirection, item.OffsetFt, item.KickFraction)
                            : svc.RerouteOverUnder(mc, item.VertDirection, item.OffsetFt, item.KickFraction);
                        success = r.Success; reason = r.Reason;
                    }
                    else
                    {
                        result.Failed++; result.Failures.Add(item.ElementName + ": unsupported element kind — re-run Inspect");
                        continue;
                    }

                    // On success, the plan item's verdict object gets a coordinate citation and
                    // source, so the Plan passed in is changed too.
                    if (success)
                    {
                        result.Applied++;
                        routed.Add(new ElementId(item.ElementId));
                        if (item.Verdict != null)
                        {
                            item.Verdict.Citation = $"coordinated: jogged {item.Action} {item.OffsetFt:F2} ft " +
                                                    $"to clear {item.ObstructionName} ({item.ObstructionDoc})";
                            item.Verdict.Source = "coordinate";
                            verdicts.Add(item.Verdict);
                        }
                    }
                    else
                    {
                        result.Failed++; result.Failures.Add($"{item.ElementName}: {reason}");
                    }
                }

                // If commit fails, applied counts move to Failed and the verdicts are cleared, so
                // nothing is logged. Tag follow-up is skipped because Applied is zero.
                if (tx.Commit() != TransactionStatus.Committed)
                {
                    result.Failed += result.Applied;
                    result.Applied = 0;
                    verdicts.Clear();
                    result.Failures.Add("transaction rolled back at commit — no changes were applied");
                }
            }

            // Tag follow-up runs AFTER the routing transaction commits.
            if (result.Applied > 0)
                result.Tags = baseline.Classify(_doc, routed);
            // Log entries are written only for committed jogs that carry a verdict, under
            // Guid.Empty.
            if (verdicts.Count > 0)
                PcagHierarchyLog.Append(_doc, Guid.Empty, verdicts, "coordinate");

            return result;
        }

        // ------------------------------------------------------------------
        // Internals
        // ------------------------------------------------------------------

        private List<(Element curve, PcagHierarchyClass cls)> CollectTradeRuns(
            PcagSystemTier trade, ICollection<ElementId> selectionIds, out int fabPartCount)
        {
            // Returns the trade's plannable runs with their classes. fabPartCount counts same-tier
            // fab parts that are not pipework straights.
            fabPartCount = 0;
            var result = new List<(Element, PcagHierarchyClass)>();

            IEnumerable<Element> pool;
            // Selected ids are used as given, and missing ones are dropped. Non-run elements in a
            // selection are filtered out below.
            if (selectionIds != null && selectionIds.Count > 0)
                pool = selectionIds.Select(id => _doc.GetElement(id)).Where(e => e != null);
            else
            {
                // A bulk pass takes host Pipe, Duct and Conduit instances plus fab pipework. Fab
                // ductwork is not gathered here.
                var mepFilter = new ElementMulticlassFilter(new List<Type>
                {
                    typeof(Pipe), typeof(Duct), typeof(Conduit)
                });
                var mep = new FilteredElementCollector(_doc).WherePasses(mepFilter).WhereElementIsNotElementType().Cast<Element>();
                var fab = new FilteredElementCollector(_doc).OfClass(typeof(FabricationPart))
                                         .OfCategory(BuiltInCategory.OST_FabricationPipework)
                                         .WhereElementIsNotElementType().Cast<Element>();
                pool = mep.Concat(fab);
            }

            bool narrowed = selectionIds != null && selectionIds.Count > 0;
            foreach (var e in pool)
            {
                if (e is FabricationPart fp)
                {
                    // InvalidElementId as the link id marks the key as a host element for the
                    // classifier.
                    var key = new PcagElementKey(ElementId.InvalidElementId, e.Id, e.UniqueId);
                    var cls = _classifier.Classify(e, key);
                    bool piping = IsFabPipeStraight(fp);
                    if (cls?.Tier == trade && piping)
                        result.Add((e, cls));
                    else if (cls?.Tier == trade) fabPartCount++;
                    // User asked to coordinate THIS run: say below why it was
                    // skipped. Bulk passes (tree-wide runs) stay silent.
                    else if (narrowed && piping && cls != null)
                    {
                        string t = cls.Tier.ToString();
                        _fabTierMismatch.TryGetValue(t, out int n);
                        _fabTierMismatch[t] = n + 1;
                    }
                    continue;
                }

                // Anything that is not an MEPCurve, such as a selected fitting or wall, is not a
                // run and is dropped.
                if (!(e is MEPCurve)) continue;
                {
                    var key = new PcagElementKey(ElementId.InvalidElementId, e.Id, e.UniqueId);
                    var cls = _classifier.Classify(e, key);
                    if (cls?.Tier == trade) result.Add((e, cls));
                }
            }
            return result;
        }

        // Only genuine pipework straights qualify; other fab categories are rejected.
        private static bool IsFabPipeStraight(FabricationPart fp)
        {
            // When IsAStraight returns false or throws, the part still counts as a straight if its
            // location is a Line and it has exactly two end connectors. Any other exception
            // returns false.
            try
            {
                var cid = fp.Category?.Id;
                if (cid == null || cid.Value != -2008208L) return false; // OST_FabricationPipework
                try { if (fp.IsAStraight()) return true; } catch { }
                if (!(((fp as Element)?.Location as LocationCurve)?.Curve is Line)) return false;
                int ports = 0;
                foreach (Connector c in fp.ConnectorManager?.Connectors ?? new ConnectorSet())
                {
                    try { if (c.ConnectorType == ConnectorType.End) ports++; } catch { }
                }
                return ports == 2;
            }
            catch { return false; }
        }

        /// <summary>
        /// The host is read with identity, and each link with its instance's total transform, so
        /// every obstacle box ends up in host coordinates.
        /// </summary>
        private List<Obstacle> CollectObstacles()
        {
            var obs = new List<Obstacle>();
            var cats = StructureCats.Concat(ArchCats).Concat(MepCats).ToArray();

            CollectFrom(_doc, ElementId.InvalidElementId, Transform.Identity, cats, obs);
            foreach (var kv in _linkDocs)
            {
                var t = Transform.Identity;
                // If the link instance cannot be read, its boxes keep link coordinates under the
                // identity transform.
                try { if (_doc.GetElement(kv.Key) is RevitLinkInstance li) t = li.GetTotalTransform() ?? Transform.Identity; }
                catch { /* keep identity */ }
                CollectFrom(kv.Value, kv.Key, t, cats, obs);
            }
            return obs;
        }

        /// <summary>
        /// Adds one Obstacle per element that has a bounding box, keyed with linkId so host
        /// obstacles carry InvalidElementId. An exception ends collection for this document, and
        /// obstacles already added are kept.
        /// </summary>
        private static void CollectFrom(Document doc, ElementId linkId, Transform t,
                                        BuiltInCategory[] cats, List<Obstacle> sink)
        {
            try
            {
                var col = new FilteredElementCollector(doc)
                    .WherePasses(new ElementMulticategoryFilter(cats))
                    .WhereElementIsNotElementType();

                foreach (var e in col)
                {
                    var bb = e?.get_BoundingBox(null);
                    if (bb == null) continue;

                    var obs = new Obstacle
                    {
                        Bbox = TransformBox(bb, t),
                        Key = new PcagElementKey(linkId, e.Id, e.UniqueId),
                        Name = SafeName(e),
                        DocTitle = doc.Title ?? "",
                        Category = e.Category != null ? (BuiltInCategory)e.Category.Id.Value : BuiltInCategory.INVALID
                    };
                    try
                    {
                        // Records the insulation's host so PlanOne can skip insulation of the run
                        // or of its neighbours.
                        if (e is InsulationLiningBase il)
                            obs.InsulationHostId = il.HostElementId ?? ElementId.InvalidElementId;
                    }
                    catch { }
                    sink.Add(obs);
                }
            }
            catch { /* unloaded link mid-read — skip */ }
        }

        /// <summary>
        /// Returns the same item so callers can escalate and return in one statement.
        /// </summary>
        private static PlanItem Escalated(PlanItem item, string reason)
        {
            item.Status = "escalate";
            item.Reason = reason;
            return item;
        }

        /// <summary>Max perpendicular (horizontal) distance from the run line to any conflict corner.</summary>
        private double LateralOffsetNeeded(List<Obstacle> conflicts, XYZ p0, XYZ dir, double pad)
        {
            // The distance is taken from the infinite run line on both sides, so one value serves
            // both Around directions. Example: corners 1.2 ft right and 0.3 ft left with 0.5 ft
            // pad give 1.7 ft. A vertical run returns MaxValue.
            XYZ flat = new XYZ(dir.X, dir.Y, 0);
            if (flat.GetLength() < 1e-9) return double.MaxValue;
            XYZ left = XYZ.BasisZ.CrossProduct(flat.Normalize());
            double need = 0;
            foreach (var o in conflicts)
                foreach (var c in Corners(o.Bbox))
                    need = Math.Max(need, Math.Abs((c - p0).DotProduct(left)));
            return need + pad;
        }

        /// <summary>
        /// Gathers owners of whatever any connector of the run is joined to, excluding the run
        /// itself. An exception on one connector drops only that connector's neighbours.
        /// </summary>
        private HashSet<ElementId> EndpointNeighborIds(Element curve)
        {
            var ids = new HashSet<ElementId>();
            var cm = ConnectorHelper.GetConnectorManager(curve);
            if (cm == null) return ids;
            try
            {
                foreach (Connector c in cm.Connectors)
                {
                    try
                    {
                        if (!c.IsConnected) continue;
                        foreach (Connector r in c.AllRefs)
                            if (r?.Owner != null && r.Owner.Id != curve.Id) ids.Add(r.Owner.Id);
                    }
                    catch { }
                }
            }
            catch { }
            return ids;
        }

        /// <summary>
        /// Any connected non-end connector counts as a tap. For a fab part, a connected end also
        /// counts when a partner connector sits more than 1 ft away or more than one other owner
        /// attaches.
        /// </summary>
        private static bool HasConnectedTaps(Element curve)
        {
            var cm = ConnectorHelper.GetConnectorManager(curve);
            if (cm == null) return false;
            bool isFab = curve is FabricationPart;
            try
            {
                foreach (Connector c in cm.Connectors)
                {
                    try
                    {
                        if (c.ConnectorType != ConnectorType.End) { if (c.IsConnected) return true; continue; }
                        if (isFab && c.IsConnected)
                        {
                            int others = 0;
                            foreach (Connector r in c.AllRefs)
                            {
                                try
                                {
                                    if (r?.Owner == null || r.Owner.Id == curve.Id) continue;
                                    others++;
                                    if (r.Origin.DistanceTo(c.Origin) > 1.0) return true;
                                }
                                catch { }
                            }
                            if (others > 1) return true;
                        }
                    }
                    catch { }
                }
            }
            catch { }
            return false;
        }

        /// <summary>
        /// Half-size is the radius of the first round end connector (default half an inch) plus the
        /// thickest hosted insulation. The "Insulation Thickness" parameter is the fallback.
        /// Example: 2 in radius plus 1 in insulation gives 0.25 ft.
        /// </summary>
        private double FabHalfSizeFt(FabricationPart fp)
        {
            if (fp == null) return 0.5 / 12.0;
            double nom = 0.5 / 12.0;
            try
            {
                foreach (Connector c in fp.ConnectorManager?.Connectors ?? new ConnectorSet())
                {
                    try
                    {
                        if (c.ConnectorType != ConnectorType.End) continue;
                        if (c.Shape == ConnectorProfileType.Round && c.Radius > 0) { nom = c.Radius; break; }
                    }
                    catch { }
                }
            }
            catch { }
            double insR = 0;
            try
            {
                foreach (ElementId iid in InsulationLiningBase.GetInsulationIds(_doc, fp.Id))
                    if (_doc.GetElement(iid) is InsulationLiningBase il && il.Thickness > insR)
                        insR = il.Thickness;
            }
            catch { }
            if (insR <= 0)
            {
                try
                {
                    var p = FFParamCompat.GetFF(fp, "Insulation Thickness");
                    if (p != null && p.StorageType == StorageType.Double)
                        insR = Math.Max(0, p.AsDouble());
                }
                catch { }
            }
            return nom + insR;
        }

        // ---------------- geometry helpers ----------------

        private static BoundingBoxXYZ SegmentBox(XYZ a, XYZ b, double pad)
        {
            // Axis-aligned box around the segment, padded on every side so the leg's own radius
            // and clearance are included.
            return new BoundingBoxXYZ
            {
                Min = new XYZ(Math.Min(a.X, b.X) - pad, Math.Min(a.Y, b.Y) - pad, Math.Min(a.Z, b.Z) - pad),
                Max = new XYZ(Math.Max(a.X, b.X) + pad, Math.Max(a.Y, b.Y) + pad, Math.Max(a.Z, b.Z) + pad)
            };
        }

        private static BoundingBoxXYZ Inflate(BoundingBoxXYZ b, double pad)
        {
            return new BoundingBoxXYZ
            {
                Min = new XYZ(b.Min.X - pad, b.Min.Y - pad, b.Min.Z - pad),
                Max = new XYZ(b.Max.X + pad, b.Max.Y + pad, b.Max.Z + pad)
            };
        }

        /// <summary>
        /// A closed test, so boxes that only touch on a face still count as intersecting.
        /// </summary>
        private static bool Intersects(BoundingBoxXYZ a, BoundingBoxXYZ b)
        {
            return a.Max.X >= b.Min.X && a.Min.X <= b.Max.X &&
                   a.Max.Y >= b.Min.Y && a.Min.Y <= b.Max.Y &&
                   a.Max.Z >= b.Min.Z && a.Min.Z <= b.Max.Z;
        }

        private static double BoxVolume(BoundingBoxXYZ b)
        {
            // Negative extents clamp to zero, so a degenerate box never outranks a real one when
            // the primary is chosen.
            return Math.Max(0, b.Max.X - b.Min.X) * Math.Max(0, b.Max.Y - b.Min.Y) * Math.Max(0, b.Max.Z - b.Min.Z);
        }

        private static IEnumerable<XYZ> Corners(BoundingBoxXYZ bb)
        {
            for (int i = 0; i < 2; i++)
                for (int j = 0; j < 2; j++)
                    for (int k = 0; k < 2; k++)
                        yield return new XYZ(i == 0 ? bb.Min.X : bb.Max.X,
                                             j == 0 ? bb.Min.Y : bb.Max.Y,
                                             k == 0 ? bb.Min.Z : bb.Max.Z);
        }

        /// <summary>
        /// Transforms all eight corners and re-boxes them, so a rotated link yields a larger
        /// axis-aligned box than the element itself.
        /// </summary>
        private static BoundingBoxXYZ TransformBox(BoundingBoxXYZ bb, Transform t)
        {
            var mn = new XYZ(double.MaxValue, double.MaxValue, double.MaxValue);
            var mx = new XYZ(double.MinValue, double.MinValue, double.MinValue);
            foreach (var c in Corners(bb))
            {
                XYZ p = t.OfPoint(c);
                mn = new XYZ(Math.Min(mn.X, p.X), Math.Min(mn.Y, p.Y), Math.Min(mn.Z, p.Z));
                mx = new XYZ(Math.Max(mx.X, p.X), Math.Max(mx.Y, p.Y), Math.Max(mx.Z, p.Z));
            }
            return new BoundingBoxXYZ { Min = mn, Max = mx };
        }

        private static string SafeName(Element e)
        {
            // Family instances show as "Family : Type name". Any exception gives an empty name.
            try { return e is FamilyInstance fi && fi.Symbol?.Family != null ? (fi.Symbol.Family.Name + " : " + e.Name) : (e.Name ?? ""); }
            catch { return ""; }
        }

        /// <summary>
        /// Runs before any edit. The first stale item throws, so Apply changes either all chosen
        /// runs or none of them.
        /// </summary>
        private void ValidatePlanSources(Plan plan, IList<PlanItem> chosen)
        {
            if (string.IsNullOrEmpty(plan.DocumentToken) ||
                plan.DocumentToken != FentaRel.Services.DocumentSessionIdentity.GetToken(_doc))
                throw new InvalidOperationException("The open project changed. Run Inspect again before coordinating.");
            IDictionary<int, FabricationService> services = null;
            foreach (var item in chosen)
            {
                var source = _doc.GetElement(new ElementId(item.ElementId));
                if (source == null || !source.IsValidObject ||
                    string.IsNullOrEmpty(item.SourceUniqueId) ||
                    !string.Equals(source.UniqueId, item.SourceUniqueId, StringComparison.Ordinal))
                    throw new InvalidOperationException(item.ElementName + ": the inspected element changed or was removed. Run Inspect again.");

                if (item.IsFabPart)
                {
                    if (!(source is FabricationPart fp) || !item.SourceServiceId.HasValue)
                        throw new InvalidOperationException(item.ElementName + ": the fabrication source changed. Run Inspect again.");
                    // Services are read once per validation. RequireElbow is called with the
                    // stored service id, so a fab item fails if that service is no longer usable.
                    if (services == null) services = FabRerouteServiceSelection.ReadLoaded(_doc);
                    FabRerouteServiceSelection.RequireElbow(_doc, fp, services, item.SourceServiceId.Value);
                }
                else if (!(source is MEPCurve))
                {
                    throw new InvalidOperationException(item.ElementName + ": the inspected run changed kind. Run Inspect again.");
                }
            }
        }

        // ------------------------------------------------------------------
        // Public model
        // ------------------------------------------------------------------

        public sealed class PlanItem
        {
            public int Id { get; set; }
            public long ElementId { get; set; }
            public string ElementName { get; set; }
            public string SystemName { get; set; }
            public string Tier { get; set; }
            public string ObstructionName { get; set; }
            public string ObstructionTier { get; set; }
            public string ObstructionDoc { get; set; }
            public int ObstructionCount { get; set; }
            public string Action { get; set; }
            public double OffsetFt { get; set; }
            /// <summary>
            /// One of "ready", "escalate" or "skipped". Apply only acts on "ready".
            /// </summary>
            public string Status { get; set; }
            public string Reason { get; set; }
            public List<string> Constraints { get; set; } = new List<string>();

            // Apply-time parameters
            internal double KickFraction;
            internal RerouteService.Direction VertDirection;
            internal RerouteService.HorizDirection HorizDirection;
            internal bool IsHorizontalJog;
            /// <summary>
            /// Resolved against the primary obstruction. Apply rewrites its citation and logs it
            /// after a successful jog.
            /// </summary>
            internal PcagMovementVerdict Verdict;
            internal bool IsFabPart;
            /// <summary>
            /// Compared with the live element's UniqueId at Apply, so a deleted or replaced element
            /// is refused.
            /// </summary>
            internal string SourceUniqueId;
            /// <summary>
            /// Set only for ready fab items during BuildPlan. Validation refuses a fab item without
            /// it.
            /// </summary>
            internal int? SourceServiceId;
        }

        public sealed class Plan
        {
            public string TradeTier { get; set; }
            public double ClearanceIn { get; set; }
            public List<PlanItem> Items { get; } = new List<PlanItem>();
            public bool Truncated { get; set; }
            /// <summary>
            /// Conflicts where the resolver picked the other element, counted across all runs
            /// without listing them.
            /// </summary>
            public int ConflictsWhereTradeHolds { get; set; }
            /// <summary>
            /// Session token of the planning document. Empty or different at Apply aborts the whole
            /// apply.
            /// </summary>
            internal string DocumentToken;
        }

        public sealed class ApplyResult
        {
            public int Applied { get; set; }
            /// <summary>
            /// Also increased by every applied item when commit fails.
            /// </summary>
            public int Failed { get; set; }
            internal FentaRel.Services.TagFollowUp.Result Tags { get; set; }
            /// <summary>
            /// Holds both real failures and "(note)" warnings from fabrication jogs.
            /// </summary>
            public List<string> Failures { get; } = new List<string>();
        }

        private sealed class Obstacle
        {
            public BoundingBoxXYZ Bbox;
            public PcagElementKey Key;
            public string Name;
            public string DocTitle;
            public BuiltInCategory Category;
            /// <summary>
            /// Stays InvalidElementId for anything that is not insulation or lining.
            /// </summary>
            public ElementId InsulationHostId = ElementId.InvalidElementId;
        }
    }
}
