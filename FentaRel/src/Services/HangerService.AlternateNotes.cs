/*
 * Decides where hangers go when a run uses alternate spacing, and keeps rods from being hung under
 * beams or trusses below the deck. AlternateZones collects a host's keep-clear stretches, beam
 * stretches and rod clearance into the AlternateHost once. BuildAlternate then tries single
 * stations against those results and records each hanger it makes. AlternateReason and
 * AlternateMessage turn a shortfall into report text, while TraceAlternate and
 * NoteAlternateSpacing log and sum up the pass. StartBeamClearance must run before BeamZones: it
 * resets the per-run framing check, the per-host beam cache and the deck view that DeckAbove reads
 * through BeamDeckView.
 */
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Electrical;
using FentaRel.Models;
using FentaRel.Services.Hangers;
using FentaRel.UI;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
namespace FentaRel.Services
{
    public partial class HangerService {
        /// <summary>
        /// Fills the shared AlternateHost so every station tried on this host reuses the same
        /// zones. It returns false only when the linked fabrication check exists and the host has
        /// no bounding box, and then nothing on ctx is set.
        /// </summary>
        private bool AlternateZones(AlternateHost ctx, View3D view) {
            List<(double S, double E)> linkZones = null;
            List<(double S, double E)> hostZones = null;
            if (_linkedFabCheck != null) {
                BoundingBoxXYZ box = ctx.Host.get_BoundingBox(null);
                if (box == null) return false;
                // The scope reaches out from the host box by the longest rod plus 3 ft, and it is
                // given ids built from the host itself.
                ctx.Scoped = _linkedFabCheck.ScopeTo(box, _cfg.MaxRodLengthFeet + 3.0, BuildSelfExclusionIds(ctx.Host));
                // Linked and host obstacles are asked for separately, both with the beam pad and
                // 0.25, and are merged below.
                linkZones = ctx.Scoped.GetRunExclusionZones(ctx.Line, LinkedFabAvoidanceChecker.Src.LinkOnly, BeamPadFt, 0.25);
                hostZones = ctx.Scoped.GetRunExclusionZones(ctx.Line, LinkedFabAvoidanceChecker.Src.HostOnly, BeamPadFt, 0.25);
            }
            // Branch stretches are only looked for when the setting asks for them; otherwise this
            // list stays null.
            List<(double S, double E)> more = _cfg.AvoidBranchConnections ? BuildBranchExclusionZones(ctx.Host, ctx.Line) : null;

            // Beam stretches are kept apart in ctx.Beams and only join these zones inside
            // BuildAlternate.
            ctx.Zones = MergeExclusionZones(MergeExclusionZones(more, linkZones), hostZones);
            ctx.Beams = BeamZones(ctx.Host, ctx.Line, ctx.Rule);
            ctx.Clearance = SolidRodClearance(ctx.Host, ctx.Line, ctx.Rule, ctx.Nominal, view);
            return true;
        }

        /// <summary>Tries to put a hanger on one spot. Says so and says why if it cannot, rather than making a hanger somewhere else.</summary>
        private bool BuildAlternate(AlternateHost ctx, double station, View3D view, out string failure) {
            // Turns the search station into the offset along the line that the placement call
            // works in.
            double offset = OffsetOn(ctx, station);
            // The cache is rebuilt from this host's placed stations as new points in a new list,
            // so later adds change only the cache.
            _hangerLocationCache = _placedRunStations.TryGetValue(ctx.Host.Id.Value, out var stops)
                ? stops.Select(p => new XYZ(p.X, p.Y, p.Z)).ToList()
                : new List<XYZ>();
            // The shared _scoped field is switched to this host's scoped check before placing.
            _scoped = ctx.Scoped;
            List<(double S, double E)> allZones = MergeExclusionZones(ctx.Zones, ctx.Beams);
            XYZ stop;
            // The last argument accepts only a station within 1e-9 ft of the offset, so the hanger
            // lands on that exact spot or fails; on failure, failure carries the reason.
            if (!TryPlaceSolidSupport(ctx.Host, ctx.Line, offset, ctx.Rule, ctx.Nominal, view, allZones, out double at, out failure, s => Math.Abs(s - offset) <= 1e-9))
                return false;
            // The point is the line start moved along the unit direction by at feet, so at = 3.5
            // lands 3.5 ft from end 0.
            stop = ctx.Line.GetEndPoint(0) + ctx.Line.Direction * at;
            // Recorded both in the per-host station list and in the live cache, so later stations
            // on this host see this hanger.
            RecordPlacedStation(ctx.Host.Id, stop);
            _hangerLocationCache.Add(stop);
            return true;
        }

        /// <summary>
        /// Picks one cause for a shortfall from the stations tried inside its stretch, which is
        /// widened by 1e-6 ft at each end. The most frequent cause wins, and a tie goes to the
        /// lower enum value. For example, two Zone hits and one Wall hit give Zone. With no tries
        /// in range it falls back to Blocked, which has no case of its own and so gets the default
        /// text.
        /// </summary>
        private static string AlternateReason(Dictionary<long, (double At, AlternateWhy Why)> tried, HangerAlternateSpacing.Short shortfall, string buildFailure) {
            List<(double At, AlternateWhy Why)> seen = tried.Values
                .Where(t => t.At > shortfall.From - 1e-6 && t.At < shortfall.To + 1e-6)
                .ToList();
            AlternateWhy why = seen.Count == 0 ? AlternateWhy.Blocked
                : seen.GroupBy(t => t.Why).OrderByDescending(g => g.Count()).ThenBy(g => (int)g.Key).First().Key;
            switch (why) {
                case AlternateWhy.Beam:
                    return "a beam or truss is over the pipe there and hanging from them is off";
                case AlternateWhy.Zone:
                    return "a branch, fitting or other pipe or duct is in the way";
                case AlternateWhy.Rod:
                    return "a duct, pipe, conduit or tray stands above the pipe where the rod would go";
                case AlternateWhy.Wall:
                    return "a wall is in the way";
                case AlternateWhy.Structure:
                    return "the structure above cannot take a rod there";
                case AlternateWhy.InsertNeedsDeck:
                    return "only framing is above it, and the selected deck insert needs a deck";
                case AlternateWhy.Build:
                    // A trailing full stop is trimmed because the reason is placed inside
                    // parentheses in the message.
                    return string.IsNullOrWhiteSpace(buildFailure) ? "the hanger could not be built there"
                        : buildFailure.TrimEnd('.');
                case AlternateWhy.Budget:
                    return "the search reached its limit on this run";
                default:
                    return "walls, fittings or what the run keeps clear of take up that stretch";
            }
        }

        /// <summary>
        /// Builds the user message for one shortfall, with both distances shown in the document's
        /// length units.
        /// </summary>
        private string AlternateMessage(HangerAlternateSpacing.Short shortfall, string reason) {
            string Length(double feet) {
                // If formatting fails, feet are printed with up to two decimals, so 7.456 becomes
                // "7.46 ft".
                try { return UnitFormatUtils.Format(_doc.GetUnits(), SpecTypeId.Length, feet, false); }
                catch (Exception) { return feet.ToString("0.##", CultureInfo.InvariantCulture) + " ft"; }
            }
            string actual = Length(shortfall.Actual);
            string rule = Length(shortfall.Rule);
            // Nothing needs no distances. Any kind not listed here is worded as a gap between two
            // hangers.
            switch (shortfall.Kind) {
                case HangerAlternateSpacing.ShortKind.Start:
                    return $"Alternate spacing: no spot near the start of this run can take a hanger ({reason}), so the first hanger stands {actual} from the start (saved end distance {rule}). Add a support there by hand.";
                case HangerAlternateSpacing.ShortKind.End:
                    return $"Alternate spacing: no spot near the end of this run can take a hanger ({reason}), so the last hanger stands {actual} from the end (saved end distance {rule}). Add a support there by hand.";
                case HangerAlternateSpacing.ShortKind.StartElbow:
                case HangerAlternateSpacing.ShortKind.EndElbow:
                    return $"Alternate spacing: no spot beside the elbow can take a hanger ({reason}), so the nearest hanger stands {actual} from the fitting (saved distance {rule}). Add a support there by hand.";
                case HangerAlternateSpacing.ShortKind.Nothing:
                    return $"Alternate spacing: no spot on this run can take a hanger ({reason}). Add supports by hand.";
                default:
                    return $"Alternate spacing: no spot between two hangers on this run can take a hanger ({reason}), so they stand {actual} apart (saved spacing {rule}). Add a support there by hand.";
            }
        }

        // Says what one placed run's alternate pass did, for the trace.
        // No decision reads it back, and a refusal must not take the run down
        private static void TraceAlternate(HangerWholeRunLayout.Run run, int built,
            int planned, HangerAlternateSpacing.Result result, int searches, int rounds, double elapsed) {
            // Everything, including building the JSON, sits inside the try, so any failure is
            // swallowed and the run goes on.
            try {
                // Each shortfall becomes one object, with feet rounded to four places.
                var shorts = result.Shorts.Select(s => new JObject {
                    ["kind"] = s.Kind.ToString(),
                    ["fromFeet"] = Math.Round(s.From, 4),
                    ["toFeet"] = Math.Round(s.To, 4),
                    ["actualFeet"] = Math.Round(s.Actual, 4),
                    ["ruleFeet"] = Math.Round(s.Rule, 4)
                });
                // Written as a single compact JSON line after a fixed prefix, with the time in
                // round-trip UTC format.
                HangerTrace.Log("ALTERNATE_SPACING " + new JObject {
                    ["utc"] = DateTime.UtcNow.ToString("o"),
                    ["hostIds"] = new JArray(run.Placeable),
                    ["lengthFeet"] = run.Length,
                    ["spanFeet"] = run.Span,
                    ["built"] = built,
                    ["plannedOnConnectedPipe"] = planned,
                    ["stationsFeet"] = new JArray(result.Added.Select(x => Math.Round(x, 4))),
                    ["shortfalls"] = new JArray(shorts),
                    ["searches"] = searches,
                    ["rounds"] = rounds,
                    ["elapsedMilliseconds"] = elapsed
                }.ToString(Newtonsoft.Json.Formatting.None));
            }
            catch { }
        }

        /// <summary>
        /// Adds up to four report notes, each one only when its counter is above zero, with
        /// singular wording when the count is 1.
        /// </summary>
        private void NoteAlternateSpacing() {
            if (_alternateRunsSolved > 0) {
                LastPlacementReport.Notes.Add(_alternateRunsSolved == 1
                    ? "Alternate spacing: 1 run could not use its planned spots, so its hangers went to the nearest spots that could take them, within the saved spacing and end distance."
                    : $"Alternate spacing: {_alternateRunsSolved} runs could not use their planned spots, so their hangers went to the nearest spots that could take them, within the saved spacing and end distance.");
            }
            if (_alternateRunsShort > 0) {
                LastPlacementReport.Notes.Add(_alternateRunsShort == 1
                    ? "Alternate spacing: on 1 run no spot could keep the saved spacing everywhere. Its hangers went to the nearest spots that could take them, and each place still over the rule is listed with its real distance."
                    : $"Alternate spacing: on {_alternateRunsShort} runs no spot could keep the saved spacing everywhere. Their hangers went to the nearest spots that could take them, and each place still over the rule is listed with its real distance.");
            }
            if (_alternateRunsUnchanged > 0) {
                LastPlacementReport.Notes.Add(_alternateRunsUnchanged == 1
                    ? "Alternate spacing: 1 run is still over the saved spacing, and no spot there can take another hanger. Each place is listed with its real distance."
                    : $"Alternate spacing: {_alternateRunsUnchanged} runs are still over the saved spacing, and no spot there can take another hanger. Each place is listed with its real distance.");
            }
            if (_alternateVirtual > 0) {
                LastPlacementReport.Notes.Add(_alternateVirtual == 1
                    ? "1 alternate hanger position falls on connected pipe outside the selection. Select that pipe as well to place it."
                    : $"{_alternateVirtual} alternate hanger positions fall on connected pipe outside the selection. Select that pipe as well to place them.");
            }
        }

        // How many hangers the run left out because framing was in the way.
        public int BeamSkippedHangers => _beamSkippedHangers;

        // An environment variable set to 0 turns this off without changing
        // the person's own setting.
        internal static bool BeamClearanceEnabled =>
            !string.Equals(Environment.GetEnvironmentVariable("FENTAREL_HANGER_BEAM_CLEARANCE"), "0",
                StringComparison.Ordinal);

        // Starts the run's framing check: finds the beams and trusses to keep rods clear of,
        // unless hanging from framing is on or the check is turned off.
        private void StartBeamClearance() {
            // Clears everything the last run left behind, so the deck view is searched for again
            // and the skipped-hanger count starts at 0.
            _framingCheck = null;
            _beamZones = null;
            _beamDeckView = null;
            _beamDeckViewLooked = false;
            _beamSkippedHangers = 0;
            // Returning here leaves _framingCheck null, so both BeamZones overloads give null for
            // the whole run.
            if (_cfg.UseStructuralFraming || !BeamClearanceEnabled) return;
            var sw = System.Diagnostics.Stopwatch.StartNew();
            // Links are included in the framing search only when the linked-structure setting is
            // on.
            FramingClearanceChecker check = FramingClearanceChecker.Build(_doc, _cfg.IncludeLinkedStructure);
            try { HangerTrace.Log($"Beams and trusses kept clear: {check.Count} member(s) found, {check.LinkCount} of them in links, in {sw.ElapsedMilliseconds} ms"); } catch { }
            // A check that found no members is dropped, so it behaves the same as having no check.
            if (check.Count > 0) _framingCheck = check;
        }

        // The stretches along a run that lie under a beam or truss below the deck. Cached per host.
        private List<(double S, double E)> BeamZones(Element host, Line line, HangerRule rule) {
            // With no framing check or no host or line there are no beam stretches, and nothing is
            // cached.
            if (_framingCheck == null || host == null || line == null) return null;
            if (_beamZones == null) _beamZones = new Dictionary<long, List<(double S, double E)>>();
            // The cache is keyed by host id alone, so the line and rule from the first call for a
            // host decide its stretches for the rest of the run.
            if (_beamZones.TryGetValue(host.Id.Value, out var known)) return known;
            List<(double S, double E)> zones = null;
            try {
                BoundingBoxXYZ pipeBox = host.get_BoundingBox(null);
                if (pipeBox != null) {
                    double lower = pipeBox.Min.Z;
                    double upper = pipeBox.Max.Z;
                    // Framing is looked for up to the top of the pipe plus the longest rod plus 1
                    // ft. A pipe top at 10 ft with 6 ft rods reaches 17 ft.
                    double reach = upper + _cfg.MaxRodLengthFeet + 1.0;
                    double halfWidth = BeamBandHalfWidth(host, rule);
                    // Only members crossing the band around the line, between the pipe bottom and
                    // that reach, come back.
                    List<FramingClearanceChecker.Crossing> framing = _framingCheck.Crossings(line, halfWidth, lower, reach, BeamPadFt);
                    if (framing.Count > 0) {
                        // The deck is read once at mid run and reused for every crossing unless a
                        // member rises to it.
                        double deckThere = DeckAbove(line, line.Length * 0.5, upper, reach);
                        List<(double, double)> raw = new List<(double, double)>();
                        foreach (var crossing in framing) {
                            // A member at or above the deck read at mid run is checked against the deck over its own crossing.
                            double ceiling = deckThere;
                            // A member at or above the mid-run deck, within 0.0001 ft, may sit on
                            // a different deck, so the deck is read again at the middle of its own
                            // crossing.
                            if (crossing.Member.Bottom >= ceiling - 0.0001)
                                ceiling = DeckAbove(line, (crossing.S + crossing.E) * 0.5, upper, reach);
                            // A member still at or above the deck is not under it and makes no
                            // stretch.
                            if (crossing.Member.Bottom >= ceiling - 0.0001) continue;
                            raw.Add((crossing.S, crossing.E));
                        }
                        // Crossings are handed to Merge with 1.5 times the beam pad.
                        List<(double, double)> merged = FramingClearanceChecker.Merge(raw, BeamPadFt * 1.5);
                        // An empty merge leaves zones null rather than an empty list.
                        if (merged.Count > 0) zones = merged;
                        try { HangerTrace.Log($"   Beam zones {host.Id.Value}: {merged.Count} stretch(es) under a beam or truss" + (merged.Count == 0 ? "" : " " + string.Join(", ", merged.Select(z => $"[{z.Item1:F2}..{z.Item2:F2}]ft"))) + $" (band {halfWidth * 12:F1} in each side, deck at {deckThere:F2} ft, {framing.Count} member(s) near)"); } catch { }
                    }
                }
            }
            catch (Autodesk.Revit.Exceptions.RegenerationFailedException) { throw; }
            catch (Exception ex) { zones = null; try { HangerTrace.Log($"   Beam zones {host.Id.Value}: not worked out ({ex.Message}); each rod is still tested"); } catch { } }
            // Null results, including those after an error, are cached too, so a host is not
            // worked out twice in one run.
            _beamZones[host.Id.Value] = zones;
            return zones;
        }

        // The same stretches for an element alone: its line and rule are worked out here,
        // and anything unworkable gives none
        private List<(double S, double E)> BeamZones(Element element) {
            // Only elements whose location is a straight line can be checked; anything else gives
            // null.
            if (_framingCheck == null || element == null || !(element.Location is LocationCurve curve)
                || !(curve.Curve is Line line)) return null;
            HangerRule rule;
            try {
                // Any failure finding the rule, other than a regeneration failure, gives null.
                rule = _cfg.GetRule(GetMEPCategory(element), GetSizeInches(element), GetSystemName(element), GetMEPShape(element), GetSolidCatalogNominalSizeInches(element));
            }
            catch (Autodesk.Revit.Exceptions.RegenerationFailedException) { throw; }
            catch (Exception) { return null; }
            return rule == null ? null : BeamZones(element, line, rule);
        }

        // Half width of the band a rod passes through to be under a member. For the solid catalogue it is half the rod;
        // otherwise it covers half the pipe, its insulation, the rod and its buffer
        private double BeamBandHalfWidth(Element host, HangerRule rule) {
            // For the solid catalogue the rod is taken as at least 3/8 in. Its diameter in inches
            // / 24 gives half of it in feet, so 0.5 in gives about 0.0208 ft.
            if (rule?.UsesSolidCatalog == true)
                return Math.Max(rule.DirectShapeRodDiameterInches, 0.375) / 24.0;
            double insulation = 0.0;
            try { insulation = TrapezeInsulation.Thickness(host); }
            catch (Autodesk.Revit.Exceptions.RegenerationFailedException) { throw; }
            catch (Exception) { }
            // For example, a 4 in pipe with no insulation and a 0.5 in buffer gives 0.1667 +
            // 0.0833 + 0.0417 + 0.0417 = 0.3333 ft, or 4 in each side.
            return GetSizeInches(host) / 12.0 * 0.5 + Math.Max(0.0, insulation) + 1.0 / 12.0
                + Math.Max(0.0, _cfg.StrutRodBufferInches) / 12.0 + 0.5 / 12.0;
        }

        // The height of the nearest enabled structure above a point on the line, read in the deck view.
        // Without a view or enabled categories, or when nothing is hit, the answer is the run's reach.
        private double DeckAbove(Line line, double station, double fromZ, double reach) {
            // With no usable view or no enabled categories, the deck is taken to be at the reach.
            View3D view = BeamDeckView();
            IList<ElementId> enabled = GetEnabledStructuralCategoryIds();
            if (view == null || enabled.Count == 0) return reach;
            // The station is clamped to the line, so a station past either end reads at that end.
            XYZ at = line.GetEndPoint(0) + line.Direction * Math.Max(0.0, Math.Min(line.Length, station));
            // The ray starts 0.001 ft above fromZ and points straight up.
            XYZ start = new XYZ(at.X, at.Y, fromZ + 0.001);
            try {
                // Only faces of enabled structure categories are hit, and links are searched only
                // when linked structure is on.
                using (ReferenceIntersector surfaces = new ReferenceIntersector(
                    new ElementMulticategoryFilter(enabled), FindReferenceTarget.Face, view) {
                    FindReferencesInRevitLinks = _cfg.IncludeLinkedStructure
                }) {
                    ReferenceWithContext found = surfaces.FindNearest(start, XYZ.BasisZ);
                    // The answer is the start height plus the distance to the nearest face, capped
                    // at the reach. A start at 10.001 ft and a face 3 ft away give 13.001 ft.
                    return found == null ? reach : Math.Min(reach, start.Z + found.Proximity);
                }
            }
            catch (Autodesk.Revit.Exceptions.RegenerationFailedException) { throw; }
            catch (Exception) { return reach; }
        }

        // A 3D view to read the deck from: not a template, perspective or sectioned view, and one that shows
        // the enabled structure categories, and links when those count. One of ours is preferred. Looked for once per run.
        private View3D BeamDeckView() {
            // After the first search a call never searches again; it returns the found view while
            // it is still valid, and null otherwise.
            if (_beamDeckViewLooked) return _beamDeckView != null && _beamDeckView.IsValidObject ? _beamDeckView : null;
            _beamDeckViewLooked = true;
            IList<ElementId> shown = GetEnabledStructuralCategoryIds().ToList();
            // When links count, the link category must also be visible in the view.
            if (_cfg.IncludeLinkedStructure) shown.Add(new ElementId(BuiltInCategory.OST_RvtLinks));
            var usable = new FilteredElementCollector(_doc).OfClass(typeof(View3D)).Cast<View3D>()
                .Where(view => {
                    try {
                        return view != null && view.IsValidObject && !view.IsTemplate && !view.IsPerspective
                            && view.ViewTemplateId == ElementId.InvalidElementId
                            && !view.IsSectionBoxActive
                            && shown.All(category => !view.CanCategoryBeHidden(category) || !view.GetCategoryHidden(category));
                    }
                    catch (Autodesk.Revit.Exceptions.RegenerationFailedException) { throw; }
                    catch (Exception) { return false; }
                }).ToList();
            // A view that SolidHangerSearchView.IsOurs accepts is preferred; otherwise the first
            // usable view is taken, or null if there is none.
            _beamDeckView = usable.FirstOrDefault(SolidHangerSearchView.IsOurs) ?? usable.FirstOrDefault();
            return _beamDeckView;
        }

        private static bool IsFraming(Element element) {
            // A null element or category gives 0 and so counts as not framing.
            long category = element?.Category?.Id.Value ?? 0L;
            return category == (long)BuiltInCategory.OST_StructuralFraming || category == (long)BuiltInCategory.OST_StructuralTruss;
        }

        private bool CancelRequested => _progress != null && _progress.CancelRequested;

        /// <summary>Stops the placing pass when the person asked to stop.</summary>
        private void ThrowIfCancelled() {
            // Checks with the progress window and throws PlacementCancelled to leave the pass;
            // with no window it never throws.
            if (_progress != null && _progress.CancelRequestedAtStation())
                throw new PlacementCancelled();
        }

        /// <summary>One progress window over the whole placing pass, closed again however it ends.</summary>
        private ProgressScope BeginProgress(int runs) {
            // _progress is set before the scope is made, so cancel checks during the pass go
            // through this window.
            _progress = HangerPlacementProgress.Begin(ShowProgress, runs);
            return new ProgressScope(this);
        }
        /// <summary>
        /// Looks up the hanger rule for a host from its category, size, system, shape and catalogue
        /// size; a null host gives null.
        /// </summary>
        internal HangerRule CatalogRuleFor(Element host) => host == null ? null : _cfg.GetRule(GetMEPCategory(host), GetSizeInches(host), GetSystemName(host), GetMEPShape(host), GetSolidCatalogNominalSizeInches(host));
        internal bool UsesCatalogRule(Element host) =>
            CatalogRuleFor(host)?.UsesSolidCatalog == true;
        }
}
