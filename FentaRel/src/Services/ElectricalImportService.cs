/*
 * Takes a panel payload of circuits, finds the panel in the Revit document whose panel-name
 * parameter matches, and draws conduit from that panel to the devices each circuit serves.
 * ImportPanel runs everything. Pass 1 turns each circuit's Serving text into device positions
 * through ServingResolver and records one outcome per circuit; a dry run stops there. Pass 2
 * routes either Manhattan-style or as a rack, per circuit or per bundle of equal conduit size.
 * Every created conduit id goes into ImportResult.ConduitIds, which also holds the running total
 * that CreateAndConnectChain checks against the per-import cap. Strut placement, optional
 * panel-schedule filling and a JSON diagnostic file follow the routing.
 */
using Autodesk.Revit.DB;
using FentaRel.Models;
using FentaRel.Services.Electrical;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using RevitElectrical = Autodesk.Revit.DB.Electrical;

namespace FentaRel.Services
{
    public partial class ElectricalImportService
    {
        /// <summary>
        /// Document used for every lookup and every element this service creates; it is set once in
        /// the constructor.
        /// </summary>
        private readonly Document _doc;
        /// <summary>
        /// Only CreateAndConnectChain checks this cap. It compares the count of ids already in
        /// ImportResult.ConduitIds, so once 5000 conduits are recorded, later chains create nothing
        /// and return 0.
        /// </summary>
        private const int MaxConduitsPerImport = 5000;

        public ElectricalImportService(Document doc)
        {
            _doc = doc;
        }

        /// <summary>
        /// One payload row. Serving goes to ServingResolver. ConduitSize is both grouped by
        /// NormalizeSize and turned into a diameter by ParseInchesToFeet. Number links the row to
        /// its outcome. The load, trip, pole and wire fields are only passed through to
        /// PanelScheduleBuilder.
        /// </summary>
        public class ImportedCircuit
        {
            public int Number { get; set; }
            public string LoadType { get; set; }
            public string Serving { get; set; }
            public double Trip { get; set; }
            public int Poles { get; set; }
            public string ConduitSize { get; set; }
            public string PhaseSize { get; set; }
            public string NeutralSize { get; set; }
            public double LoadA { get; set; }
            public double LoadB { get; set; }
            public double LoadC { get; set; }
        }

        /// <summary>
        /// ImportPanel reads only PanelName and Circuits from this type. PanelName must equal a
        /// panel's RBS_ELEC_PANEL_NAME after trimming, ignoring case.
        /// </summary>
        public class ImportedPanel
        {
            public string PanelName { get; set; }
            public double? Rating { get; set; }
            public string Voltage { get; set; }
            public string Mounting { get; set; }
            public List<ImportedCircuit> Circuits { get; set; } = new List<ImportedCircuit>();
        }

        /// <summary>
        /// Per-circuit report row. Later steps find rows with FirstOrDefault on Number, so when two
        /// circuits share a number, only the first row gets routing results. Number -1 marks the
        /// extra rows about panel-schedule population.
        /// </summary>
        public class CircuitImportOutcome
        {
            public int Number { get; set; }
            public string Serving { get; set; }
            public string Strategy { get; set; }
            public int TargetsResolved { get; set; }
            public int SegmentsCreated { get; set; }
            public string ConduitSize { get; set; }
            public string Note { get; set; }
        }

        /// <summary>
        /// Ok is false only for three early failures: missing panel name, no usable level, or a
        /// panel without a point location. A panel that is not found returns Ok true with Error set
        /// and PanelMatched false. ConduitIds holds the id value of every conduit created during
        /// the call.
        /// </summary>
        public class ImportResult
        {
            public bool Ok { get; set; }
            public string PanelName { get; set; }
            public bool PanelMatched { get; set; }
            public int CircuitsProcessed { get; set; }
            public int CircuitsSkipped { get; set; }
            public int CircuitsRouted { get; set; }
            public int SegmentsCreated { get; set; }
            public string Error { get; set; }
            public List<CircuitImportOutcome> Outcomes { get; set; } = new List<CircuitImportOutcome>();
            public List<long> ConduitIds { get; set; } = new List<long>();
        }

        /// <summary>
        /// dryRun resolves and reports circuits without creating anything. A valid overrideLevelId
        /// takes priority over the panel's level. Non-empty userSpineStrokes make rack routing
        /// follow painted polylines. populateNativeSchedule writes every payload circuit into the
        /// panel's schedule after routing.
        /// </summary>
        public ImportResult ImportPanel(ImportedPanel panel, ElectricalSettings settings, bool dryRun, ElementId overrideLevelId = null, IList<List<XYZ>> userSpineStrokes = null, bool populateNativeSchedule = false)
        {
            // PanelName is filled before validation so even an early failure reports which panel
            // it concerned.
            var r = new ImportResult { PanelName = panel?.PanelName ?? "" };

            if (panel == null || string.IsNullOrWhiteSpace(panel.PanelName))
            {
                r.Error = "No panel name in payload.";
                return r;
            }

            // A miss here is not treated as a failure: Ok is set true, so a caller can tell "panel
            // absent from this model" apart from the hard errors that leave Ok false.
            var panelFi = FindPanelByName(panel.PanelName);
            if (panelFi == null)
            {
                r.Error = $"Panel '{panel.PanelName}' not found in this document. (Check that RBS_ELEC_PANEL_NAME matches.)";
                r.Ok = true;
                return r;
            }
            r.PanelMatched = true;

            // The reference level falls back in this order: override, panel's LevelId, the host's
            // level, the most common fixture level, then the first Level found. Each later step
            // runs only while the id is still null or invalid.
            ElementId levelId = (overrideLevelId != null && overrideLevelId != ElementId.InvalidElementId)
                ? overrideLevelId
                : panelFi.LevelId;

            if (levelId == null || levelId == ElementId.InvalidElementId)
            {
                // If reading the host throws, the exception is swallowed and the id stays invalid,
                // so the next fallback runs.
                try { levelId = panelFi.Host?.LevelId ?? ElementId.InvalidElementId; } catch {}
            }

            if (levelId == null || levelId == ElementId.InvalidElementId)
            {
                levelId = MostCommonFixtureLevel() ?? ElementId.InvalidElementId;
            }

            if (levelId == null || levelId == ElementId.InvalidElementId)
            {
                levelId = new FilteredElementCollector(_doc).OfClass(typeof(Level)).FirstOrDefault()?.Id ?? ElementId.InvalidElementId;
            }

            // Even a valid id may not be a Level, for example an override that points at another
            // element; that case also ends in the error below.
            var level = (levelId != null && levelId != ElementId.InvalidElementId) ? _doc.GetElement(levelId) as Level : null;
            if (level == null)
            {
                r.Error = "No valid reference level was found for electrical import.";
                return r;
            }
            // TrunkHeightFt is raised to at least 1.0 ft before it is offset from the level, so a
            // setting of 0.5 ft yields the same trunkZ as 1.0 ft.
            double levelElev = ProjectLevelElevation.Absolute(level, 0);
            double trunkZ = ProjectLevelElevation.Absolute(level, Math.Max(1.0, settings.TrunkHeightFt));

            // Every route starts at this point, including its Z, so a panel placed by a curve
            // instead of a point cannot be imported.
            var panelLoc = (panelFi.Location as LocationPoint)?.Point;
            if (panelLoc == null)
            {
                r.Error = "Panel has no XY location.";
                return r;
            }

            // One conduit type is chosen for the whole import. It can be InvalidElementId when the
            // document has no conduit types; the creation calls then fail inside their try blocks.
            var conduitTypeId = FindBestConduitType(settings.ConduitTypeName);
            var resolver = new ServingResolver(_doc);

            // Pass 1: resolve every circuit into a list of (circuitInfo, targetPositions).
            // We store world-location pairs so grouping can run before any conduit is drawn.
            var resolved = new List<(ImportedCircuit ck, ServingResolver.ResolveResult rr, List<XYZ> pos)>();
            // Every circuit adds exactly one outcome in this loop, whichever branch it takes, so
            // Outcomes lines up with the payload before pass 2 updates it.
            foreach (var ck in panel.Circuits ?? new List<ImportedCircuit>())
            {
                r.CircuitsProcessed++;
                var outcome = new CircuitImportOutcome { Number = ck.Number, Serving = ck.Serving ?? "", ConduitSize = ck.ConduitSize ?? "" };

                var rr = resolver.Resolve(ck.Serving);
                outcome.Strategy = rr.Strategy;
                outcome.TargetsResolved = rr.ElementIds.Count;
                outcome.Note = rr.Note;

                // Only the "skip" strategy counts as skipped. "unresolved" circuits, or circuits
                // with no ids, get an outcome but raise neither the skipped nor the routed count.
                if (rr.Strategy == "skip" || rr.Strategy == "unresolved" || rr.ElementIds.Count == 0)
                {
                    if (rr.Strategy == "skip") r.CircuitsSkipped++;
                    r.Outcomes.Add(outcome);
                    continue;
                }

                // Collect world positions of all resolved targets.
                var positions = new List<XYZ>();
                // A target's position is its location point, or else the centre of its model
                // bounding box. Elements with neither are left out silently, while TargetsResolved
                // still counts them.
                foreach (var id in rr.ElementIds)
                {
                    var e = _doc.GetElement(new ElementId(id));
                    if (e == null) continue;
                    XYZ pt = (e.Location as LocationPoint)?.Point;
                    if (pt == null)
                    {
                        var bb = e.get_BoundingBox(null);
                        if (bb != null) pt = (bb.Min + bb.Max) * 0.5;
                    }
                    if (pt != null) positions.Add(pt);
                }

                // Spatial sanity: optionally drop targets that are unreasonably far from the panel.
                int dropped = 0;
                // The distance check is in XY only and compares squared distances. With a 100 ft
                // cap, maxSq is 10000; a device at dx 60, dy 90 gives 3600 + 8100 = 11700 and is
                // dropped. Height is ignored.
                if (settings.MaxDistanceFromPanelFt > 0)
                {
                    double maxSq = settings.MaxDistanceFromPanelFt * settings.MaxDistanceFromPanelFt;
                    int beforePos = positions.Count;
                    positions = positions
                        .Where(p =>
                        {
                            double dx = p.X - panelLoc.X, dy = p.Y - panelLoc.Y;
                            return dx * dx + dy * dy <= maxSq;
                        })
                        .ToList();
                    dropped = beforePos - positions.Count;
                    if (dropped > 0)
                        outcome.Note = (outcome.Note ?? "") + $" [dropped {dropped} device(s) > {settings.MaxDistanceFromPanelFt:F0}ft from panel]";
                }

                // A circuit whose targets all lacked positions, or were all beyond the cap, keeps
                // its outcome with a note but is never routed.
                if (positions.Count == 0)
                {
                    outcome.Note = outcome.Note + (dropped > 0 ? " (all devices were beyond the distance cap)" : " (no device positions)");
                    r.Outcomes.Add(outcome);
                    continue;
                }

                // A dry run still reports the strategy, target count and any distance drops, but
                // adds nothing to the routing list.
                if (dryRun)
                {
                    r.Outcomes.Add(outcome);
                    continue;
                }

                resolved.Add((ck, rr, positions));
                r.Outcomes.Add(outcome);
            }

            // A dry run returns here, before trunk detection, routing, struts, schedule or
            // diagnostics.
            if (dryRun)
            {
                r.Ok = true;
                return r;
            }

            // ---- Pre-flight: compute trunk Z based on actual fixture heights ----
            // Take the median top Z of the resolved devices and clear it by
            // RackClearanceAboveCeilingFt. Falls back to the configured trunk height when
            // auto-detection is off, too few heights are known, or the result is not above
            // the level.
            if (settings.AutoDetectTrunkZ && resolved.Count > 0)
            {
                // With a median top of 9.5 ft and 1.5 ft clearance, the candidate is 11.0 ft. It
                // replaces trunkZ only if it lies more than 1 ft above the level elevation.
                var topZ = MedianFixtureTopZ(resolved);
                if (topZ != null)
                {
                    double trunkClearance = topZ.Value + settings.RackClearanceAboveCeilingFt;
                    if (trunkClearance > levelElev + 1.0)
                    {
                        trunkZ = trunkClearance;
                    }
                }
            }

            // Pass 2: create conduit paths.
            bool routeRack = string.Equals(settings.RoutingStyle, "rack",
                                           StringComparison.OrdinalIgnoreCase);
            // Track the XY extent of the device positions so struts can be laid along the
            // trunk after conduit creation completes.
            XYZ trunkXYMin = panelLoc;
            XYZ trunkXYMax = panelLoc;
            // A device point becomes the new minimum if its X or its Y is smaller than the current
            // minimum's, and likewise for the maximum. Both ends start at the panel and are real
            // points, not a box corner. The strut line later uses only their X values.
            if (routeRack && resolved.Count > 0)
            {
                foreach (var c in resolved)
                {
                    foreach (var p in c.pos)
                    {
                        if (p.X < trunkXYMin.X || p.Y < trunkXYMin.Y) trunkXYMin = p;
                        if (p.X > trunkXYMax.X || p.Y > trunkXYMax.Y) trunkXYMax = p;
                    }
                }
            }

            // Bundled mode draws one run per chunk of circuits. All circuits in the chunk share
            // the chunk's conduits and a single rack slot index.
            if (settings.BundleByConduitSize)
            {
                // Group by conduit size string. Within a group, split into chunks of max 3
                // (or the profile setting); each chunk shares one run.
                int maxPerRun = (settings.ActiveProfile != null &&
                                 settings.ActiveProfile.MaxCircuitsPerRun > 0)
                    ? settings.ActiveProfile.MaxCircuitsPerRun
                    : 3;
                // Group keys are normalized spellings, so `3/4"` and `3/4 in` land in one group.
                // Groups are processed in key order, which fixes which bundle gets which rack
                // slot.
                var groups = resolved
                    .GroupBy(x => NormalizeSize(x.ck.ConduitSize))
                    .OrderBy(g => g.Key);

                // The slot index grows once per chunk, not once per circuit. CreateRackRun turns
                // it into a side offset and a tier.
                int conduitGlobalIndex = 0; // cumulative index across all runs for strut placement
                foreach (var g in groups)
                {
                    // The whole group uses the first member's raw size text for the diameter and
                    // the label. ParseInchesToFeet returns feet despite the variable name.
                    string sizeStr = g.First().ck.ConduitSize ?? "";
                    double inches = ParseInchesToFeet(sizeStr);
                    // Sort within the size group by avg-X so the run order matches a scan.
                    var sorted = g.OrderBy(x => x.pos.Count != 0 ? x.pos.Average(p => p.X) : 0).ToList();
                    // Chunks hold at most maxPerRun circuits. For 7 circuits with a limit of 3,
                    // the chunks are 3, 3 and 1.
                    for (int i = 0; i < sorted.Count; i += maxPerRun)
                    {
                        var chunk = sorted.Skip(i).Take(maxPerRun).ToList();
                        if (chunk.Count == 0) continue;
                        var allTargets = chunk.SelectMany(c => c.pos).ToList();
                        if (allTargets.Count == 0) continue;
                        int cIdx = 0;
                        // The chunk's devices are pooled, so one run visits every device of every
                        // circuit in the chunk.
                        if (routeRack) {
                            // When the user painted spine strokes, route along the stroke
                            // closest to this run's devices.
                            var stroke = (userSpineStrokes != null && userSpineStrokes.Count > 0)
                                ? PickBestStrokeForDevices(allTargets, userSpineStrokes)
                                : null;
                            if (stroke != null)
                                cIdx = CreateRackRunOnSpine(panelLoc, allTargets, trunkZ, levelId, conduitTypeId, inches, settings, conduitGlobalIndex, stroke, r);
                            else
                                cIdx = CreateRackRun(panelLoc, allTargets, trunkZ, levelId, conduitTypeId, inches, settings, conduitGlobalIndex, r);
                        } else {
                            cIdx = CreateManhattan(panelLoc, allTargets, trunkZ, levelId, conduitTypeId, inches, r);
                        }

                        // Every circuit in the chunk gets the same label, marking its conduits as
                        // shared.
                        string bundleLabel = $" [{(routeRack ? "rack" : "daisy")} · {sizeStr} · shared with {chunk.Count} ckts]";
                        foreach (var c in chunk)
                        {
                            var ck = c.Item1;
                            var o = r.Outcomes.FirstOrDefault(x => x.Number == ck.Number);
                            if (o != null)
                            {
                                // The chunk's segment count is split evenly by integer division.
                                // For example, 10 segments over 3 circuits give 3 each, and 2
                                // segments over 3 give 0 each.
                                o.SegmentsCreated = chunk.Count > 0 ? cIdx / chunk.Count : 0;
                                if (string.IsNullOrEmpty(o.Note)) o.Note = "";
                                o.Note += bundleLabel;
                            }
                            // Each circuit in a chunk counts as routed if the chunk produced any
                            // segment at all.
                            if (cIdx > 0) r.CircuitsRouted++;
                        }
                        // The chunk's segments are added to the total once, not once per circuit.
                        r.SegmentsCreated += cIdx;
                        conduitGlobalIndex++;
                    }
                }
            }
            else
            {
                // Every circuit gets its own conduit run.
                int ci = 0;
                // Here the slot index ci grows once per circuit, so in rack mode every circuit
                // gets its own side offset and tier.
                foreach (var (ck, rr, positions) in resolved)
                {
                    double inches = ParseInchesToFeet(ck.ConduitSize);
                    int created;
                    // PickBestStrokeForDevices never returns null for a non-empty stroke list, so
                    // this branch always routes on a spine.
                    if (routeRack && userSpineStrokes != null && userSpineStrokes.Count > 0)
                    {
                        var stroke = PickBestStrokeForDevices(positions, userSpineStrokes);
                        created = CreateRackRunOnSpine(panelLoc, positions, trunkZ, levelId, conduitTypeId, inches, settings, ci, stroke, r);
                    }
                    else
                    {
                        created = routeRack
                            ? CreateRackRun(panelLoc, positions, trunkZ, levelId, conduitTypeId, inches, settings, ci, r)
                            : CreateManhattan(panelLoc, positions, trunkZ, levelId, conduitTypeId, inches, r);
                    }

                    // Only the first outcome with this circuit number receives the segment count.
                    var o = r.Outcomes.FirstOrDefault(x => x.Number == ck.Number);
                    if (o != null) o.SegmentsCreated = created;
                    if (created > 0) r.CircuitsRouted++;
                    r.SegmentsCreated += created;
                    ci++;
                }
            }

            // Now that every conduit run has been created, lay struts along the trunk.
            int strutCount = 0;
            // Struts are laid only in rack mode, only when enabled, and only when the tracked
            // extent points are more than 1 ft apart. The strut line runs along X at the panel's Y
            // and the base trunkZ, whatever the trunk axis or tier of the runs.
            if (routeRack && settings.Rack.PlaceStruts && trunkXYMin.DistanceTo(trunkXYMax) > 1.0)
            {
                var strutA = new XYZ(trunkXYMin.X, panelLoc.Y, trunkZ);
                var strutB = new XYZ(trunkXYMax.X, panelLoc.Y, trunkZ);
                strutCount = PlaceStrutsAlongTrunk(strutA, strutB, levelId, settings);
            }

            // Native panel schedule: fill the project's panel schedule view with the
            // imported circuit data.
            if (populateNativeSchedule && !dryRun)
            {
                try
                {
                    // Schedule input is built from all payload circuits, including skipped,
                    // unresolved and unrouted ones, since the schedule is independent of routing.
                    var sb = new PanelScheduleBuilder(_doc);
                    var input = new System.Collections.Generic.List<PanelScheduleBuilder.CircuitInput>();
                    foreach (var ckk in panel.Circuits)
                    {
                        input.Add(new PanelScheduleBuilder.CircuitInput
                        {
                            Number = ckk.Number,
                            LoadType = ckk.LoadType,
                            Serving = ckk.Serving,
                            Trip = ckk.Trip,
                            Poles = ckk.Poles,
                            ConduitSize = ckk.ConduitSize,
                            PhaseSize = ckk.PhaseSize,
                            NeutralSize = ckk.NeutralSize,
                            LoadA = ckk.LoadA,
                            LoadB = ckk.LoadB,
                            LoadC = ckk.LoadC,
                        });
                    }
                    // A result with Ok false adds no outcome row, so only success or a thrown
                    // exception is reported.
                    var res = sb.Populate(panelFi, input);
                    if (res.Ok)
                    {
                        r.Outcomes.Add(new CircuitImportOutcome
                        {
                            Number = -1,
                            Serving = "(panel schedule populated)",
                            Strategy = "schedule",
                            Note = $"View '{res.ViewName}' — wrote {res.CellsWritten} cells, " +
                                   $"rejected {res.CellsRejected}, {res.SpacesMarked} spaces, {res.SparesMarked} spares.",
                        });
                    }
                }
                catch (Exception exSched)
                {
                    // Exceptions from schedule filling become an outcome row instead of failing
                    // the import; routed conduits are kept.
                    r.Outcomes.Add(new CircuitImportOutcome
                    {
                        Number = -1,
                        Serving = "(panel schedule population)",
                        Strategy = "skip",
                        Note = $"Schedule populate failed: {exSched.Message}",
                    });
                }
            }

            // Write a diagnostic JSON so we can post-mortem what the routing engine actually did.
            try { WriteRunDiagnostic(panel, settings, panelFi, levelId, levelElev, trunkZ, resolved.Count, r, strutCount, routeRack); }
            catch { }

            // Reaching this point marks success even when no circuit was routed. Callers should
            // check the counts and outcomes, not just Ok.
            r.Ok = true;
            return r;
        }

        // ========================================================
        //  FIND PANEL / CONDUIT TYPE
        // ========================================================
        private FamilyInstance FindPanelByName(string name)
        {
            // Matching trims and ignores case on both sides. The collector's first matching
            // equipment instance wins when several share a name.
            string target = (name ?? "").Trim().ToUpperInvariant();
            if (string.IsNullOrEmpty(target)) return null;
            var col = new FilteredElementCollector(_doc)
                .OfCategory(BuiltInCategory.OST_ElectricalEquipment)
                .WhereElementIsNotElementType();
            foreach (FamilyInstance fi in col)
            {
                string pn = null;
                try
                {
                    var p = fi.get_Parameter(BuiltInParameter.RBS_ELEC_PANEL_NAME);
                    if (p != null) pn = p.AsString();
                }
                catch { }
                // Equipment with no panel name, or whose parameter read threw, cannot match.
                if (string.IsNullOrEmpty(pn)) continue;
                if (string.Equals(pn.Trim(), target, StringComparison.OrdinalIgnoreCase))
                    return fi;
            }
            return null;
        }

        // Returns the ConduitType id matching the given name, else the first type marked
        // IsWithFitting, else the first ConduitType in the doc. Returns InvalidElementId if none exist.
        private ElementId FindBestConduitType(string preferredName)
        {
            // Types are collected once into a list so the lookups by name, by flag and by index
            // all see the same order.
            var allTypes = new FilteredElementCollector(_doc)
                .OfClass(typeof(RevitElectrical.ConduitType))
                .Cast<RevitElectrical.ConduitType>()
                .ToList();

            if (allTypes.Count == 0)
                return ElementId.InvalidElementId;

            if (!string.IsNullOrEmpty(preferredName))
            {
                var byName = allTypes.FirstOrDefault(t =>
                    string.Equals(t.Name, preferredName, StringComparison.OrdinalIgnoreCase) ||
                    string.Equals(t.FamilyName, preferredName, StringComparison.OrdinalIgnoreCase));
                if (byName != null) return byName.Id;
            }

            // Fall back: prefer one marked IsWithFitting, else the first.
            var noFit = allTypes.FirstOrDefault(t =>
            {
                // A type whose IsWithFitting read throws counts as false and is passed over.
                try { return t.IsWithFitting; } catch { return false; }
            });
            if (noFit != null) return noFit.Id;
            return allTypes[0].Id;
        }

        // ========================================================
        //  SIZE PARSING
        // ========================================================
        private static string NormalizeSize(string s)
        {
            // This key is used only for grouping. For example, `3/4"` and `3/4 in` both become
            // `3/4`, while `1-1/4 in` becomes `1-1/4` and `1 1/4"` becomes `11/4`.
            if (string.IsNullOrEmpty(s)) return "";
            // Strip inch marks, inch words and spaces so equivalent size spellings group together.
            return s.Replace("\"", "").Replace("inches", "").Replace(" in", "")
                    .Replace("inch", "").Replace(" ", "").Trim().ToLowerInvariant();
        }

        /// <summary>
        /// Works segment by segment. `1-1/4"` loses the quote, becomes `1 1/4`, sums 1 + 0.25 =
        /// 1.25 in and returns 0.104 ft. Segments that do not parse add nothing, and a total of
        /// zero or less returns 0.
        /// </summary>
        private static double ParseInchesToFeet(string s)
        {
            // Returns 0 if unparsable; caller should then use conduit type's default.
            try
            {
                if (string.IsNullOrEmpty(s)) return 0;
                string t = s.Replace("\"", "").Replace("inches", "").Replace("in", "").Trim();
                // Handle mixed fractions like "1-1/4" (dash means whole+fraction, not ratio).
                t = t.Replace('-', ' ');
                double inches = 0;
                foreach (var seg in t.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries))
                {
                    if (seg.Contains('/'))
                    {
                        var parts = seg.Split('/');
                        if (parts.Length == 2 && double.TryParse(parts[0], out double num)
                                              && double.TryParse(parts[1], out double den) && den != 0)
                        {
                            inches += num / den;
                        }
                    }
                    else if (double.TryParse(seg, out double whole))
                    {
                        inches += whole;
                    }
                }
                return inches > 0 ? inches / 12.0 : 0;
            }
            catch { return 0; }
        }

        // ========================================================
        //  MANHATTAN ROUTING ALGORITHM
        // ========================================================
        // Creates a conduit path from the panel to each device using rectilinear (Manhattan) routing:
        // - Order the devices by greedy nearest-neighbor, starting at the panel.
        // - Build a path: panel → up to trunkZ → over to each device at trunkZ → down to the device → back up.
        // - Return the count of conduit segments created.
        private int CreateManhattan(
            XYZ panelXY,
            List<XYZ> devicePts,
            double trunkZ,
            ElementId levelId,
            ElementId conduitTypeId,
            double prescribedFt,
            ImportResult bag)
        {
            // This path creates conduits directly instead of through CreateAndConnectChain, so
            // stick splitting and the import cap do not apply to it.
            int conduitsMade = 0;

            // Step 1: Build a greedy nearest-neighbor visit order.
            var ordered = new List<XYZ>();
            var remaining = new List<XYZ>(devicePts);
            XYZ cur = panelXY;

            // Greedy order by XY distance from the last stop; when distances tie, the lower index
            // wins. Panel at (0,0) with devices at (10,0), (3,0) and (4,5) visits (3,0), then
            // (4,5) at about 5.10, then (10,0) at about 7.81.
            while (remaining.Count > 0)
            {
                int bestIdx = 0;
                double bestDist = double.MaxValue;
                for (int i = 0; i < remaining.Count; i++)
                {
                    double dx = cur.X - remaining[i].X, dy = cur.Y - remaining[i].Y;
                    double d = Math.Sqrt(dx * dx + dy * dy);
                    if (d < bestDist)
                    {
                        bestDist = d;
                        bestIdx = i;
                    }
                }
                ordered.Add(remaining[bestIdx]);
                cur = remaining[bestIdx];
                remaining.RemoveAt(bestIdx);
            }

            // Step 2: Build the conduit path with Manhattan bends.
            var verts = new List<XYZ>();

            // Start at panel.
            verts.Add(new XYZ(panelXY.X, panelXY.Y, panelXY.Z));

            // Go vertically up to trunk height (the main horizontal run).
            verts.Add(new XYZ(panelXY.X, panelXY.Y, trunkZ));

            // For each device in order:
            for (int i = 0; i < ordered.Count; i++)
            {
                var device = ordered[i];

                // Step 2a: horizontal to device XY at trunk height.
                verts.Add(new XYZ(device.X, device.Y, trunkZ));

                // Step 2b: vertical drop to device Z.
                verts.Add(new XYZ(device.X, device.Y, device.Z));

                // Step 2c: if not the last device, climb back up to trunk height.
                if (i < ordered.Count - 1) {
                    // The last device gets no climb back, so the path ends at that device.
                    verts.Add(new XYZ(device.X, device.Y, trunkZ));
                }
            }

            // Step 3: Create Conduit elements for each segment pair.
            RevitElectrical.Conduit prior = null;
            XYZ priorEnd = null;
            for (int i = 0; i < verts.Count - 1; i++)
            {
                var a = verts[i];
                var b = verts[i + 1];
                // Zero-length steps are skipped, such as the riser when the panel already sits at
                // trunk height.
                if (a.DistanceTo(b) < 0.001) continue;

                try
                {
                    // A failed creation is swallowed and the loop goes on. The next conduit then
                    // starts where the failed one should have ended, which is not the previous
                    // conduit's end, so it is left unconnected.
                    var c = RevitElectrical.Conduit.Create(_doc, conduitTypeId, a, b, levelId);
                    if (c != null)
                    {
                        // Set prescribed size if given.
                        if (prescribedFt > 0.0)
                        {
                            try
                            {
                                var diaParam = c.get_Parameter(BuiltInParameter.RBS_CONDUIT_DIAMETER_PARAM);
                                if (diaParam != null && !diaParam.IsReadOnly)
                                    diaParam.Set(prescribedFt);
                            }
                            catch { }
                        }

                        bag.ConduitIds.Add(c.Id.Value);
                        conduitsMade++;

                        // Connect this conduit to the previous one if they share an endpoint.
                        if (prior != null && priorEnd != null && priorEnd.DistanceTo(a) < 0.001)
                        {
                            TryConnect(prior, c, a);
                        }

                        prior = c;
                        priorEnd = b;
                    }
                }
                catch { }
            }

            return conduitsMade;
        }

        // ========================================================
        //  CONNECTOR ENGINE
        // ========================================================
        // Attempt to connect two adjacent conduits at their shared endpoint.
        private static void TryConnect(RevitElectrical.Conduit a, RevitElectrical.Conduit b, XYZ sharedPt)
        {
            try
            {
                // Both conduits need a connector within 0.05 ft of the shared point, and neither
                // may already be connected. Otherwise nothing happens and no error surfaces.
                var connA = FindFreeConnectorAt(a, sharedPt);
                var connB = FindFreeConnectorAt(b, sharedPt);
                if (connA != null && connB != null && !connA.IsConnected && !connB.IsConnected)
                {
                    connA.ConnectTo(connB);
                }
            }
            catch { }
        }

        // Find the connector on a conduit element nearest a given point (within 0.05 ft).
        private static Connector FindFreeConnectorAt(RevitElectrical.Conduit c, XYZ pt)
        {
            try
            {
                // Returns the nearest connector whether or not it is already connected; TryConnect
                // does the connected check.
                if (c?.ConnectorManager == null) return null;
                Connector best = null;
                double bestDist = double.MaxValue;
                foreach (Connector conn in c.ConnectorManager.Connectors)
                {
                    if (conn == null) continue;
                    double d = conn.Origin.DistanceTo(pt);
                    if (d < bestDist)
                    {
                        bestDist = d;
                        best = conn;
                    }
                }
                return bestDist < 0.05 ? best : null;
            }
            catch { return null; }
        }

        // ========================================================
        //  RACK ROUTING
        // ========================================================
        // Rack routing offsets each run sideways by its index on the strut and stacks
        // further runs in vertical tiers.
        private int CreateRackRun(
            XYZ panelXY,
            List<XYZ> devicePts,
            double trunkZ,
            ElementId levelId,
            ElementId conduitTypeId,
            double prescribedFt,
            ElectricalSettings settings,
            int conduitIndex,
            ImportResult bag)
        {
            // Slot math example: 1 in conduit (0.0833 ft) with 0.25 ft spacing gives a 0.333 ft
            // pitch. A 2.0 ft strut minus 2 × 0.125 ft end pad leaves 1.75 ft, floor(5.25) + 1 = 6
            // slots, capped by MaxConduitsPerStrut, say 4. Index 5 then gives tier 1 and slot 1,
            // offset (1 − 1.5) × 0.333 = −0.167 ft.
            if (devicePts == null || devicePts.Count == 0) return 0;

            // Calculate perpendicular offset based on conduit index.
            double effectiveConduitFt = (prescribedFt > 0 ? prescribedFt : 1.0 / 12.0);
            double runSpacing = settings.Rack.ConduitToConduit;
            double perStrutMaxWidth = settings.Rack.MaxStrutWidthFt - 2.0 * settings.Rack.StrutEndPad;
            int maxPerStrut = Math.Max(1, (int)Math.Floor(perStrutMaxWidth / (effectiveConduitFt + runSpacing)) + 1);
            maxPerStrut = Math.Min(maxPerStrut, Math.Max(1, settings.Rack.MaxConduitsPerStrut));
            int stackNumberAtCurrentRow = conduitIndex / maxPerStrut;
            double perpOffset = ((conduitIndex % maxPerStrut) - (maxPerStrut - 1) / 2.0) * (effectiveConduitFt + runSpacing);

            // Tier: move up vertically for each stack beyond the first.
            double tierZ = trunkZ + stackNumberAtCurrentRow * settings.Rack.RackTierVerticalSpacingFt;

            // The rack runs along the dominant axis of the devices' bounding box.
            double minX = devicePts.Min(p => p.X), maxX = devicePts.Max(p => p.X);
            double minY = devicePts.Min(p => p.Y), maxY = devicePts.Max(p => p.Y);
            // The trunk follows whichever device spread is larger; equal spreads choose X.
            bool trunkAlongX = (maxX - minX) >= (maxY - minY);

            // The trunk line passes the panel shifted by the slot offset across the trunk
            // direction. Runs with different slots therefore stay parallel instead of overlapping.
            double trunkPerp = trunkAlongX ? (panelXY.Y + perpOffset) : (panelXY.X + perpOffset);
            double panelAlong = trunkAlongX ? panelXY.X : panelXY.Y;

            // Partition devices by along-axis position relative to the panel: each side gets
            // its own side rack running away from the panel.
            var devicesPlus = devicePts
                .Where(p => (trunkAlongX ? p.X : p.Y) >= panelAlong)
                .OrderBy(p => trunkAlongX ? p.X : p.Y)
                .ToList();
            // Devices exactly level with the panel along the trunk go to the plus side. Each side
            // is ordered outward from the panel, so its trunk grows away from the riser.
            var devicesMinus = devicePts
                .Where(p => (trunkAlongX ? p.X : p.Y) <  panelAlong)
                .OrderByDescending(p => trunkAlongX ? p.X : p.Y)
                .ToList();

            int totalCreated = 0;

            // Riser: panel → up to tier height → over to the trunk line.
            var plusChain = new XYZ[] {
                new XYZ(panelXY.X, panelXY.Y, panelXY.Z),
                new XYZ(panelXY.X, panelXY.Y, tierZ),
                trunkAlongX ? new XYZ(panelXY.X, trunkPerp, tierZ) : new XYZ(trunkPerp, panelXY.Y, tierZ),
            };
            // The riser is panel point → straight up to tier height → across to the offset trunk
            // line. Both side racks then start from that landing point.
            totalCreated += CreateAndConnectChain(plusChain, conduitTypeId, levelId, prescribedFt,
                                 settings.ConduitStickLengthFt, bag);

            // Minus-side rack first, then plus-side rack; each ends at its outermost device.
            totalCreated += BuildSideRack(panelXY, trunkPerp, trunkAlongX, tierZ, devicesMinus,
                    conduitTypeId, levelId, prescribedFt, settings, bag);
            // When all devices lie on one side, the other BuildSideRack call gets an empty list
            // and returns 0.
            totalCreated += BuildSideRack(panelXY, trunkPerp, trunkAlongX, tierZ, devicesPlus,
                    conduitTypeId, levelId, prescribedFt, settings, bag);

            return totalCreated;
        }

        // Connect a sequence of points as a chain of conduits with bend fittings.
        private int CreateAndConnectChain(
            IList<XYZ> verts,
            ElementId conduitTypeId,
            ElementId levelId,
            double prescribedFt,
            ImportResult bag)
        {
            // A stick length of 0 means each vertex pair becomes one conduit with no splitting.
            return CreateAndConnectChain(verts, conduitTypeId, levelId, prescribedFt, 0.0, bag);
        }

        private int CreateAndConnectChain(
            IList<XYZ> verts,
            ElementId conduitTypeId,
            ElementId levelId,
            double prescribedFt,
            double stickLengthFt,
            ImportResult bag)
        {
            // Stop once the import has created MaxConduitsPerImport conduits.
            if (bag.ConduitIds.Count >= MaxConduitsPerImport) return 0;

            // If stickLengthFt > 0, split each segment into multiple stick conduits instead
            // of one long continuous run.
            int conduitsMade = 0;
            RevitElectrical.Conduit prior = null;
            XYZ priorEnd = null;

            // Consecutive vertices form segments. Only conduits created within this one call are
            // connected to each other; separate calls produce separate chains.
            for (int i = 0; i < verts.Count - 1; i++)
            {
                var a = verts[i];
                var b = verts[i + 1];
                if (a.DistanceTo(b) < 0.001) continue;

                // Determine segments to create: a single conduit, or multiple sticks of
                // at most stickLengthFt.
                IEnumerable<(XYZ, XYZ)> sticksToCreate;
                if (stickLengthFt <= 0.0)
                {
                    // No splitting: create single conduit for entire segment.
                    sticksToCreate = new[] { (a, b) };
                }
                else
                {
                    // Split this path into sticks of max length stickLengthFt.
                    sticksToCreate = SplitIntoSticks(a, b, stickLengthFt);
                }

                // Sticks of one segment share end points, so the connection check below also joins
                // sticks end to end. Sticks that straddle a bend join the same way.
                foreach (var (aPt, bPt) in sticksToCreate)
                {
                    if (aPt.DistanceTo(bPt) < 0.001) continue;
                    if (bag.ConduitIds.Count >= MaxConduitsPerImport) break;

                    try
                    {
                        var c = RevitElectrical.Conduit.Create(_doc, conduitTypeId, aPt, bPt, levelId);
                        // A null result is skipped without updating prior. The next conduit then
                        // fails the shared-end test and is not connected.
                        if (c == null) continue;

                        // Set prescribed size if given.
                        if (prescribedFt > 0.0)
                        {
                            try
                            {
                                var diaParam = c.get_Parameter(BuiltInParameter.RBS_CONDUIT_DIAMETER_PARAM);
                                if (diaParam != null && !diaParam.IsReadOnly)
                                    diaParam.Set(prescribedFt);
                            }
                            catch { }
                        }

                        bag.ConduitIds.Add(c.Id.Value);
                        conduitsMade++;

                        // Connect this conduit to the previous one if they share an endpoint.
                        if (prior != null && priorEnd != null && priorEnd.DistanceTo(aPt) < 0.001)
                        {
                            TryConnect(prior, c, aPt);
                        }

                        prior = c;
                        // The stored end is the planned point bPt, not the created conduit's
                        // actual end; the next start is compared against it.
                        priorEnd = bPt;
                    }
                    catch { }
                }
            }

            return conduitsMade;
        }

        private static IEnumerable<(XYZ, XYZ)> SplitIntoSticks(XYZ a, XYZ b, double stickLengthFt)
        {
            // Split a line segment into sticks of max length stickLengthFt.
            double total = a.DistanceTo(b);
            // Segments up to one inch longer than the stick length stay whole. With 10 ft sticks,
            // 10.05 ft gives one conduit, while 25 ft gives 0–10, 10–20 and 20–25.
            if (total <= stickLengthFt + 1.0 / 12.0) // One inch tolerance
            {
                yield return (a, b);
                yield break;
            }

            var direction = (b - a).Normalize();
            double accumulated = 0.0;

            // The 0.001 ft margin stops floating-point leftovers from producing a near-zero final
            // stick.
            while (accumulated + 0.001 < total)
            {
                double nextAccumulated = Math.Min(accumulated + stickLengthFt, total);
                var aPt = a + direction * accumulated;
                var bPt = a + direction * nextAccumulated;
                yield return (aPt, bPt);
                accumulated = nextAccumulated;
            }
        }

        // ========================================================
        //  BUILD SIDE RACK
        // ========================================================
        // Walks the given devices along the trunk line at trunkPerp, laying trunk segments
        // between successive projection points and a tap + drop to each device. The caller
        // partitions and sorts the devices, so this method just builds whichever list it's handed.
        private int BuildSideRack(
            XYZ panelXY, double trunkPerp, bool trunkAlongX, double trunkZ,
            List<XYZ> sortedDevices,
            ElementId conduitTypeId, ElementId levelId, double prescribedFt,
            ElectricalSettings settings, ImportResult bag)
        {
            // Trunk length is summed per side, starting from this side's landing point.
            if (sortedDevices.Count == 0) return 0;
            int totalCreated = 0;
            double accumulatedDist = 0.0;
            // Each side-rack starts at the trunk landing point so its first conduit segment
            // shares its endpoint with the riser's terminal vertex.
            XYZ prevSnake = trunkAlongX
                ? new XYZ(panelXY.X, trunkPerp, trunkZ)
                : new XYZ(trunkPerp, panelXY.Y, trunkZ);

            foreach (var d in sortedDevices)
            {
                // Project the device position along the trunk axis to land on the trunk line.
                double alongProj = trunkAlongX ? d.X : d.Y;
                var snakePt = trunkAlongX
                    ? new XYZ(alongProj, trunkPerp, trunkZ)
                    : new XYZ(trunkPerp, alongProj, trunkZ);

                // Devices sharing an along-trunk coordinate add no trunk segment; they only get
                // their own tap.
                if (prevSnake.DistanceTo(snakePt) > 0.001)
                {
                    accumulatedDist += prevSnake.DistanceTo(snakePt);
                    // When the running length passes 100 ft, a pull box goes at the midpoint of
                    // the segment that crossed the limit, and the count restarts. Segments of 60
                    // then 50 ft give a box at the middle of the 50 ft segment.
                    if (accumulatedDist > 100.0)
                    {
                        // Place a pull-box at the midpoint of this segment.
                        var midPoint = new XYZ(
                            (prevSnake.X + snakePt.X) / 2.0,
                            (prevSnake.Y + snakePt.Y) / 2.0,
                            (prevSnake.Z + snakePt.Z) / 2.0);
                        TryPlacePullBox(midPoint, levelId);
                        accumulatedDist = 0.0;
                    }
                    totalCreated += CreateAndConnectChain(
                        new[] { prevSnake, snakePt }, conduitTypeId, levelId, prescribedFt,
                        settings.ConduitStickLengthFt, bag);
                    prevSnake = snakePt;
                }

                // Each tap is a separate chain: trunk point → device XY at tier height (a move
                // across the trunk) → drop to the device. It therefore forms its own connected
                // chain apart from the trunk.
                var tap = new XYZ(d.X, d.Y, trunkZ);
                var dv = new XYZ(d.X, d.Y, d.Z);
                totalCreated += CreateAndConnectChain(new[] { snakePt, tap, dv }, conduitTypeId, levelId, prescribedFt,
                                     settings.ConduitStickLengthFt, bag);
            }
            return totalCreated;
        }

        // ========================================================
        //  ROUTE ALONG A USER-PAINTED SPINE
        // ========================================================
        // Walks a user-traced polyline so the rack conduit follows the painted path:
        // panel → up to tier height → spine start → along the spine, with a tap and drop
        // to each device at its projection onto the spine.
        private int CreateRackRunOnSpine(
            XYZ panelXY,
            List<XYZ> devicePts,
            double trunkZ,
            ElementId levelId,
            ElementId conduitTypeId,
            double prescribedFt,
            ElectricalSettings settings,
            int conduitIndex,
            IList<XYZ> spineRaw,
            ImportResult bag)
        {
            // A spine needs at least two points to define a segment; otherwise nothing is drawn
            // for this run.
            if (devicePts == null || devicePts.Count == 0) return 0;
            if (spineRaw == null || spineRaw.Count < 2) return 0;

            // Compute perpendicular offset using the same conduit-per-strut math as the
            // straight-line path so multiple bundles tier over a single spine row.
            double effectiveConduitFt = (prescribedFt > 0 ? prescribedFt : 1.0 / 12.0);
            double runSpacing = settings.Rack.ConduitToConduit;
            double perStrutMaxWidth = settings.Rack.MaxStrutWidthFt - 2.0 * settings.Rack.StrutEndPad;
            int maxPerStrut = Math.Max(1, (int)Math.Floor(perStrutMaxWidth / (effectiveConduitFt + runSpacing)) + 1);
            maxPerStrut = Math.Min(maxPerStrut, Math.Max(1, settings.Rack.MaxConduitsPerStrut));
            int stackNumberAtCurrentRow = conduitIndex / maxPerStrut;
            double perpOffset = ((conduitIndex % maxPerStrut) - (maxPerStrut - 1) / 2.0) * (effectiveConduitFt + runSpacing);
            double tierZ = trunkZ + stackNumberAtCurrentRow * settings.Rack.RackTierVerticalSpacingFt;

            // Offset the spine perpendicular to itself in XY so this bundle sits beside the
            // painted line. Per-vertex direction comes from the segment into/out of that
            // vertex (averaged at interior joints). All vertices sit at the tier height.
            var spineAtTier = new List<XYZ>();
            // The end vertices are offset along their single segment's normal. Interior vertices
            // average the two offset points from the incoming and outgoing segments, and every
            // vertex is then set to tier height.
            for (int i = 0; i < spineRaw.Count; i++)
            {
                var p = spineRaw[i];
                XYZ offP;
                if (i == 0 && spineRaw.Count > 1)
                    offP = OffsetPerp(spineRaw[i], spineRaw[i + 1], perpOffset);
                else if (i == spineRaw.Count - 1)
                    offP = OffsetPerp(spineRaw[i - 1], spineRaw[i], perpOffset);
                else
                {
                    var offIn  = OffsetPerp(spineRaw[i - 1], spineRaw[i],     perpOffset);
                    var offOut = OffsetPerp(spineRaw[i],     spineRaw[i + 1], perpOffset);
                    // Joint vertex: blend the two perp directions for a smooth corner.
                    offP = new XYZ((offIn.X + offOut.X) * 0.5, (offIn.Y + offOut.Y) * 0.5, p.Z);
                }
                spineAtTier.Add(new XYZ(offP.X, offP.Y, tierZ));
            }

            int totalCreated = 0;

            // Orient the spine end closest to the panel as the start.
            XYZ beginOfSpine = spineAtTier[0];
            // The end nearer the panel becomes the start. Both ends sit at tierZ, so only their XY
            // positions decide.
            if (panelXY.DistanceTo(spineAtTier[spineAtTier.Count - 1]) < panelXY.DistanceTo(spineAtTier[0]))
            {
                spineAtTier.Reverse();
                beginOfSpine = spineAtTier[0];
            }

            // Branch 1: panel → up to tier Z → over to the spine's first vertex.
            totalCreated += CreateAndConnectChain(
                new[] {
                    new XYZ(panelXY.X, panelXY.Y, panelXY.Z),   // panel corner at panel level
                    new XYZ(panelXY.X, panelXY.Y, tierZ),       // vertical to ridge height
                    new XYZ(beginOfSpine.X, beginOfSpine.Y, tierZ),  // ridge run to spine start
                },
                conduitTypeId, levelId, prescribedFt,
                settings.ConduitStickLengthFt, bag);

            // Branch 2: for each device, project onto the spine polyline and route:
            //   spine[k] → spineProj(t) → device.XY at tierZ → down to device.Z
            // Stops are sorted by the distance traveled along the spine.
            var sorted = devicePts.Select(d => {
                int segIdx;
                // Each device is projected onto the offset spine in XY. Its distance along the
                // spine sets the order of stops, so the run walks the spine from start to end.
                double t = ProjectOntoPolyline(d, spineAtTier, out segIdx);
                return new { d, t, segIdx, alongLength = AlongLength(spineAtTier, segIdx, t) };
            }).OrderBy(x => x.alongLength).ToList();

            // prev and prevSegIdx record how far along the spine conduit has already been drawn.
            XYZ prev = beginOfSpine;
            int prevSegIdx = 0;
            foreach (var stop in sorted)
            {
                var dev = stop.d;
                int segIdx = stop.segIdx;
                double t = stop.t;

                // Compute the projected point on the spine at the tier Z.
                var spinePt = spineAtTier[segIdx];
                var nextSpinePt = spineAtTier[segIdx + 1];
                var spineProj = new XYZ(
                    spinePt.X + (nextSpinePt.X - spinePt.X) * t,
                    spinePt.Y + (nextSpinePt.Y - spinePt.Y) * t,
                    tierZ);

                // Walk from prev through the spine vertices passed since the last stop to spineProj.
                var wrap = new List<XYZ> { prev };
                // The loop adds each spine vertex passed since the last stop and only moves
                // prevSegIdx forward. For example, with prev on segment 0 and a stop on segment 2,
                // it adds vertices 1 and 2 before the projection point.
                for (; prevSegIdx < segIdx; prevSegIdx++)
                    wrap.Add(spineAtTier[prevSegIdx + 1]);
                wrap.Add(spineProj);
                if (wrap.Count >= 2)
                    totalCreated += CreateAndConnectChain(wrap, conduitTypeId, levelId, prescribedFt,
                                         settings.ConduitStickLengthFt, bag);

                // The next spine chain starts at this projection, so spine runs between stops join
                // end to end inside their own chain calls.
                prev = spineProj;

                // Final drop: projection → device.XY at tierZ → device.XYZ.
                var hop = new XYZ(dev.X, dev.Y, tierZ);
                var dropTo = new XYZ(dev.X, dev.Y, dev.Z);
                totalCreated += CreateAndConnectChain(new[] { spineProj, hop, dropTo }, conduitTypeId, levelId, prescribedFt,
                                     settings.ConduitStickLengthFt, bag);
            }

            return totalCreated;
        }

        // Project a point onto a polyline in XY. Returns the parametric t in [0, 1] on the
        // closest segment and that segment's index.
        private static double ProjectOntoPolyline(XYZ p, IList<XYZ> poly, out int segIdx)
        {
            // Degenerate segments are skipped, and a nearer segment wins only when strictly
            // closer. If every segment is degenerate, the result is segment 0 with t = 0.
            segIdx = 0;
            double best = double.MaxValue;
            double bestT = 0.0;
            for (int i = 0; i < poly.Count - 1; i++)
            {
                double ax = poly[i].X,     ay = poly[i].Y;
                double bx = poly[i + 1].X, by = poly[i + 1].Y;
                double dx = bx - ax, dy = by - ay;
                double lenSq = dx * dx + dy * dy;
                if (lenSq < 1e-9) continue;
                // Example: segment (0,0)–(10,0) and point (4,3) give t = 0.4 and squared distance
                // 9.
                double t = ((p.X - ax) * dx + (p.Y - ay) * dy) / lenSq;
                // Clamping makes a point beyond either end land on that end.
                if (t < 0) t = 0; if (t > 1) t = 1;
                double cx = ax + t * dx, cy = ay + t * dy;
                double dist = (p.X - cx) * (p.X - cx) + (p.Y - cy) * (p.Y - cy);
                if (dist < best) { best = dist; bestT = t; segIdx = i; }
            }
            return bestT;
        }

        private static double AlongLength(IList<XYZ> poly, int segIdx, double t)
        {
            // Sums the full XY lengths of earlier segments plus the fraction t of this one. For
            // (0,0), (10,0), (10,5) with segIdx 1 and t 0.4, the result is 10 + 2 = 12.
            double along = 0;
            for (int i = 0; i < segIdx; i++)
            {
                double dx = poly[i + 1].X - poly[i].X;
                double dy = poly[i + 1].Y - poly[i].Y;
                along += Math.Sqrt(dx * dx + dy * dy);
            }
            double dxS = poly[segIdx + 1].X - poly[segIdx].X;
            double dyS = poly[segIdx + 1].Y - poly[segIdx].Y;
            along += t * Math.Sqrt(dxS * dxS + dyS * dyS);
            return along;
        }

        // Pick the user-traced stroke closest to the centroid of these devices. If only
        // one stroke is given, returns it.
        private static List<XYZ> PickBestStrokeForDevices(List<XYZ> devicePts, IList<List<XYZ>> strokes)
        {
            // With one stroke, or no devices, the first stroke is returned without measuring
            // anything.
            if (strokes == null || strokes.Count == 0) return null;
            if (strokes.Count == 1) return strokes[0];
            if (devicePts == null || devicePts.Count == 0) return strokes[0];
            double cx = devicePts.Average(p => p.X);
            double cy = devicePts.Average(p => p.Y);
            var bestStroke = strokes[0];
            double best = double.MaxValue;
            foreach (var s in strokes)
            {
                // Strokes with fewer than two points are ignored. If all are ignored, the first
                // stroke is returned anyway.
                if (s.Count < 2) continue;
                double dmin = double.MaxValue;
                // The centroid's Z is irrelevant, since the distance is measured in XY.
                var target = new XYZ(cx, cy, 0);
                for (int i = 0; i < s.Count - 1; i++)
                {
                    var a = s[i]; var b = s[i + 1];
                    double d = ClosestDistanceToSegment(target, a, b);
                    if (d < dmin) dmin = d;
                }
                if (dmin < best) { best = dmin; bestStroke = s; }
            }
            return bestStroke;
        }

        // XY-distance from a point to a segment.
        private static double ClosestDistanceToSegment(XYZ p, XYZ a, XYZ b)
        {
            double dx = b.X - a.X, dy = b.Y - a.Y;
            double lenSq = dx * dx + dy * dy;
            // A degenerate segment is treated as its start point.
            if (lenSq < 1e-9)
            {
                double ddx = p.X - a.X, ddy = p.Y - a.Y;
                return Math.Sqrt(ddx * ddx + ddy * ddy);
            }
            // Example: point (5,4) and segment (0,0)–(10,0) give t = 0.5, closest point (5,0) and
            // distance 4.
            double t = ((p.X - a.X) * dx + (p.Y - a.Y) * dy) / lenSq;
            if (t < 0) t = 0; if (t > 1) t = 1;
            double cx = a.X + t * dx, cy = a.Y + t * dy;
            double rx = p.X - cx, ry = p.Y - cy;
            return Math.Sqrt(rx * rx + ry * ry);
        }

        // Offset a point perpendicular to the (start → endpoint) direction in XY (constant Z).
        private static XYZ OffsetPerp(XYZ start, XYZ endpoint, double offset)
        {
            double dx = endpoint.X - start.X;
            double dy = endpoint.Y - start.Y;
            double len = Math.Sqrt(dx * dx + dy * dy);
            // A zero-length segment returns the endpoint unshifted.
            if (len < 1e-9) return endpoint;
            // The normal is the direction turned 90° anticlockwise. For start (0,0), end (10,0)
            // and offset 0.5, the result is (10,0.5); positive offsets go to the left of travel.
            double px = -dy / len;   // perpendicular in XY
            double py =  dx / len;
            return new XYZ(endpoint.X + px * offset, endpoint.Y + py * offset, endpoint.Z);
        }

        // ========================================================
        //  STRUT PLACEMENT (auto along trunk)
        // ========================================================
        private int PlaceStrutsAlongTrunk(XYZ start, XYZ end, ElementId levelId, ElectricalSettings settings)
        {
            // Delegates to the shared StrutPlacementService for a single 2-point segment.
            try
            {
                // Returns the number of struts placed as reported by StrutPlacementService. It
                // gives 0 when struts are disabled, no strut symbol resolves, or any call throws.
                if (!settings.Rack.PlaceStruts) return 0;
                var sym = FentaRel.Services.Electrical.StrutPlacementService.ResolveStrutSymbol(_doc, settings.Rack.StrutFamilyName, settings.Rack.StrutTypeName);
                if (sym == null) return 0;
                return FentaRel.Services.Electrical.StrutPlacementService.PlaceAlongSegment(_doc, sym, start, end, levelId, settings.Rack.StrutSpan, settings.Rack.FirstStrutOffset);
            }
            catch { return 0; }
        }

        private void WriteRunDiagnostic(ElectricalImportService.ImportedPanel panel, ElectricalSettings settings,
                                        FamilyInstance panelFi, ElementId levelId, double levelElev, double trunkZ,
                                        int routableCircuits, ElectricalImportService.ImportResult result,
                                        int strutCount, bool useRack)
        {
            // The file is written to App.UserDataDir under a fixed name, so each import overwrites
            // the previous run's diagnostics.
            var dir = Path.Combine(App.UserDataDir);
            Directory.CreateDirectory(dir);

            string levelName = "(unresolved)";
            try { levelName = (_doc.GetElement(levelId) as Level)?.Name ?? levelName; } catch { }

            var byZ = new Dictionary<double, int>();
            var byDiaIn = new Dictionary<double, int>();
            foreach (var id in result.ConduitIds)
            {
                try
                {
                    var c = _doc.GetElement(new ElementId(id)) as RevitElectrical.Conduit;
                    if (c == null) continue;
                    var loc = c.Location as LocationCurve;
                    if (loc?.Curve == null) continue;
                    // Midpoint Z is rounded to the nearest 0.25 ft, so a midpoint of 10.13 ft
                    // falls in the 10.25 bucket.
                    double z = Math.Round((loc.Curve.GetEndPoint(0).Z + loc.Curve.GetEndPoint(1).Z) * 0.5 * 4.0) / 4.0;
                    byZ[z] = byZ.TryGetValue(z, out int n0) ? n0 + 1 : 1;
                    // Diameter in feet is turned into inches and rounded to the nearest 1/8 in, so
                    // 0.0625 ft is counted as 0.75.
                    double diaIn = Math.Round(c.Diameter * 12.0 * 8.0) / 8.0;
                    byDiaIn[diaIn] = byDiaIn.TryGetValue(diaIn, out int n1) ? n1 + 1 : 1;
                }
                catch { }
            }

            // The JSON is built by hand. Strings go through Esc, and numbers are written with
            // fixed two-decimal formats.
            var sb = new System.Text.StringBuilder();
            sb.AppendLine("{");
            sb.AppendLine($"  \"timestamp\": \"{DateTime.Now:o}\",");
            sb.AppendLine("  \"panelName\": \"" + Esc(panel.PanelName) + "\",");
            sb.AppendLine("  \"panelMatched\": " + (result.PanelMatched ? "true" : "false") + ",");
            sb.AppendLine($"  \"panelLocation\": [{((panelFi?.Location as LocationPoint)?.Point.X ?? 0):F2}, {((panelFi?.Location as LocationPoint)?.Point.Y ?? 0):F2}, {((panelFi?.Location as LocationPoint)?.Point.Z ?? 0):F2}],");
            sb.AppendLine("  \"levelName\": \"" + Esc(levelName) + "\",");
            sb.AppendLine($"  \"levelElevationFt\": {levelElev:F2},");
            sb.AppendLine($"  \"trunkZFt\": {trunkZ:F2},");
            sb.AppendLine("  \"useRack\": " + (useRack ? "true" : "false") + ",");
            sb.AppendLine("  \"settings\": {");
            sb.AppendLine($"    \"trunkHeightFt\": {settings.TrunkHeightFt:F2},");
            sb.AppendLine("    \"autoDetectTrunkZ\": " + (settings.AutoDetectTrunkZ ? "true" : "false") + ",");
            sb.AppendLine($"    \"rackClearanceAboveCeilingFt\": {settings.RackClearanceAboveCeilingFt:F2},");
            sb.AppendLine($"    \"conduitStickLengthFt\": {settings.ConduitStickLengthFt:F2},");
            sb.AppendLine($"    \"strutSpanFt\": {settings.Rack.StrutSpan:F2},");
            sb.AppendLine($"    \"maxStrutWidthFt\": {settings.Rack.MaxStrutWidthFt:F2},");
            sb.AppendLine($"    \"tierVerticalSpacingFt\": {settings.Rack.RackTierVerticalSpacingFt:F2}");
            sb.AppendLine("  },");
            sb.AppendLine("  \"counts\": {");
            sb.AppendLine($"    \"circuitsProcessed\": {result.CircuitsProcessed},");
            sb.AppendLine($"    \"circuitsRouted\": {result.CircuitsRouted},");
            sb.AppendLine($"    \"circuitsSkipped\": {result.CircuitsSkipped},");
            sb.AppendLine($"    \"routableCircuits\": {routableCircuits},");
            sb.AppendLine($"    \"segmentsCreated\": {result.SegmentsCreated},");
            sb.AppendLine($"    \"strutsPlaced\": {strutCount}");
            sb.AppendLine("  },");
            sb.AppendLine("  \"conduitsByZ\": {");
            int i = 0;
            foreach (var kv in byZ.OrderBy(k => k.Key))
            {
                // The pre-increment hits the count only on the last entry, which is the only one
                // written without a trailing comma.
                sb.AppendLine($"    \"{kv.Key:F2}\": {kv.Value}{(++i == byZ.Count ? "" : ",")}");
            }
            sb.AppendLine("  },");
            sb.AppendLine("  \"conduitsByDiameterIn\": {");
            int j = 0;
            foreach (var kv in byDiaIn.OrderBy(k => k.Key))
            {
                sb.AppendLine($"    \"{kv.Key:F2}\": {kv.Value}{(++j == byDiaIn.Count ? "" : ",")}");
            }
            sb.AppendLine("  },");
            sb.AppendLine("  \"outcomes\": [");
            for (int k = 0; k < result.Outcomes.Count; k++)
            {
                var o = result.Outcomes[k];
                bool last = (k == result.Outcomes.Count - 1);
                sb.AppendLine($"    {{ \"number\": {o.Number}, \"serving\": \"{Esc(o.Serving)}\", \"strategy\": \"{Esc(o.Strategy)}\", \"targetsResolved\": {o.TargetsResolved}, \"segmentsCreated\": {o.SegmentsCreated}, \"conduitSize\": \"{Esc(o.ConduitSize)}\", \"note\": \"{Esc(o.Note)}\" }}{(last ? "" : ",")}");
            }
            sb.AppendLine("  ]");
            sb.AppendLine("}");

            File.WriteAllText(Path.Combine(dir, "ElectricalRoute.json"), sb.ToString());
        }

        private static string Esc(string s)
        {
            if (string.IsNullOrEmpty(s)) return "";
            // Backslashes are doubled first, so the backslashes added for quotes are not doubled
            // again. Line breaks become spaces so each outcome stays on one JSON line.
            return s.Replace("\\", "\\\\").Replace("\"", "\\\"").Replace("\n", " ").Replace("\r", " ");
        }

        // ========================================================
        //  SHARED UTILITIES
        // ========================================================
        private FamilySymbol ResolveStrutSymbol(string preferredFamily, string preferredType)
        {
            // Delegates to shared StrutPlacementService.
            return FentaRel.Services.Electrical.StrutPlacementService.ResolveStrutSymbol(_doc, preferredFamily, preferredType);
        }

        private void TryPlacePullBox(XYZ atPoint, ElementId levelId)
        {
            try
            {
                // Takes the first symbol whose family name contains any of the listed box words,
                // ignoring case. When no family matches, no box is placed and nothing is reported.
                var sym = new FilteredElementCollector(_doc)
                    .OfClass(typeof(FamilySymbol))
                    .Cast<FamilySymbol>()
                    .FirstOrDefault(s =>
                    {
                        var fam = s.Family?.Name ?? "";
                        var lc = fam.ToLowerInvariant();
                        return lc.Contains("pull box") || lc.Contains("pullbox")
                            || lc.Contains("junction box") || lc.Contains("j-box")
                            || lc.Contains("jbox");
                    });
                if (sym == null) return;
                // Revit requires an inactive symbol to be activated before instances of it can be
                // placed.
                if (!sym.IsActive) sym.Activate();
                var level = _doc.GetElement(levelId) as Level;
                // With a valid level the box is level-hosted at the point; otherwise it is placed
                // at the point without a level. Any failure is swallowed.
                if (level != null)
                    _doc.Create.NewFamilyInstance(atPoint, sym, level, Autodesk.Revit.DB.Structure.StructuralType.NonStructural);
                else
                    _doc.Create.NewFamilyInstance(atPoint, sym, Autodesk.Revit.DB.Structure.StructuralType.NonStructural);
            }
            catch { }
        }

        private double? MedianFixtureTopZ(IEnumerable<(ImportedCircuit ck, ServingResolver.ResolveResult rr, List<XYZ> pos)> circuits)
        {
            var heights = new List<double>();
            foreach (var (ck, rr, pos) in circuits)
            {
                // Heights come from every resolved id, including devices the distance filter
                // dropped from the positions, because this reads rr.ElementIds, not pos.
                foreach (var id in rr.ElementIds)
                {
                    var e = _doc.GetElement(new ElementId(id));
                    if (e == null) continue;
                    try
                    {
                        var bb = e.get_BoundingBox(null);
                        if (bb != null)
                            heights.Add(bb.Max.Z);
                    }
                    catch { }
                }
            }
            // With fewer than three known heights, the caller keeps the configured trunk height.
            if (heights.Count < 3) return null;
            heights.Sort();
            // Even counts take the upper middle value: heights 8, 9, 10 and 12 give 10.
            return heights[heights.Count / 2];
        }
    }
}
