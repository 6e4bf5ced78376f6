using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB;
using FentaRel.Models;

namespace FentaRel.Services
{
    public sealed partial class FabTagPlacementService
    {
        // Prefix of the placement stamp a placed tag carries.
        private const string TagStampPrefix = "FentaRelTagStamp|";
        // Drawing scale the free offsets and text sizes are given for (1/4" = 1'-0").
        private const int FreeOffsetReferenceScale = 48;
        // Head box assumed when Revit reports none, in paper inches.
        private const double FallbackTagWPaperIn = 0.75;
        private const double FallbackTagHPaperIn = 3.0 / 16.0;
        // How far a head may be searched for a free spot, in paper inches.
        private const double MaxSearchPaperIn = 1.0;
        // A head moved farther than this from its nominal spot gets a leader, in paper inches.
        private const double LeaderAtPaperIn = 0.25;
        // Clearance kept between a head and what it must not touch, in paper inches.
        private const double ClearPadPaperIn = 1.0 / 32.0;
        // Plumbing transit fittings added to one selection at most.
        private const int MaxPlumbingTransitParts = 8;
        // Straights longer than this are a run of their own, not part of an offset module.
        private const double MaxOffsetStraightFt = 2.0;

        private readonly Document _doc;
        private List<Obstacle> _placementObstacles;
        private Dictionary<long, Obstacle> _obstacleById;
        private Dictionary<long, TagLayoutGeometry.Box> _headBoxes;
        private List<TagLayoutGeometry.Segment> _leaderSegments;
        private List<string> _assemblyNotes = new List<string>();
        // Whether each tag placed in this pass stands on a riser, by tag id.
        private Dictionary<long, bool> _initialRiserPreferences = new Dictionary<long, bool>();

        public FabTagPlacementService(Document doc)
        {
            _doc = doc;
        }

        /// <summary>Why tags cannot be placed in this view; null when they can.</summary>
        public static string ViewRejectReason(View view)
        {
            if (view == null) return "Open a view to tag in.";
            try
            {
                if (view.IsTemplate) return "A view template cannot hold tags. Open a model view.";
                if (view is ViewSheet || view is ViewSchedule || view.ViewType == ViewType.Legend
                    || view.ViewType == ViewType.DraftingView)
                    return "Tags need a model view: open a plan, section, elevation or locked 3D view.";
                if (view is View3D v3 && !v3.IsLocked)
                    return "Lock the 3D view (Save Orientation and Lock View) before tagging in it.";
            }
            catch { return "The active view could not be read."; }
            return null;
        }

        /// <summary>Why tags cannot be arranged in this view; null when they can.</summary>
        public static string ArrangeViewRejectReason(View view) => ViewRejectReason(view);

        /// <summary>
        /// Tags the parts of the selection (every fabrication part of the view without one) the
        /// preset picks, with the preset's tag type, then settles the new heads clear of what is
        /// drawn. Runs in the caller's open transaction.
        /// </summary>
        public Result ApplyPreset(View view, ICollection<ElementId> selectedIds, FabTagPreset preset)
        {
            if (!_doc.IsModifiable) throw new InvalidOperationException("Tag placement requires the caller's open transaction.");
            var result = new Result();
            string rejected = ViewRejectReason(view);
            if (rejected != null) { result.Warning = rejected; return result; }
            if (preset == null) { result.Warning = "Choose a tag preset."; return result; }

            IList<ElementId> partIds = selectedIds != null && selectedIds.Count > 0
                ? selectedIds.ToList()
                : new FilteredElementCollector(_doc, view.Id).OfClass(typeof(FabricationPart)).ToElementIds().ToList();
            var targets = ComputeTagTargets(partIds, preset, out int skippedRun, out int filteredOut, view);
            if (!string.IsNullOrEmpty(EligibilityWarning)) AppendWarning(result, EligibilityWarning);
            var symbol = ResolveSymbol(preset, view, out string typePicked);
            if (symbol == null)
            {
                AppendWarning(result, $"Tag family '{preset.Family}' is not loaded in this model.");
                return result;
            }
            result.ChosenType = typePicked ?? symbol.Name;
            if (!symbol.IsActive) symbol.Activate();

            // A host already tagged in this view by a tag of the same category keeps its tag.
            var tagged = new HashSet<long>();
            foreach (var existing in new FilteredElementCollector(_doc, view.Id).OfClass(typeof(IndependentTag)).Cast<IndependentTag>())
            {
                try
                {
                    if (existing.Category?.Id != symbol.Category?.Id) continue;
                    foreach (var id in existing.GetTaggedLocalElementIds()) tagged.Add(id.Value);
                }
                catch { }
            }

            _initialRiserPreferences = new Dictionary<long, bool>();
            var made = new List<ElementId>();
            foreach (var id in targets)
            {
                if (tagged.Contains(id.Value)) { result.SkippedDuplicates++; continue; }
                var el = _doc.GetElement(id);
                XYZ center = el == null ? null : GetPartAnchor(el, view);
                if (center == null) { result.NotVisible++; continue; }
                bool riser = IsRiserElement(el);
                XYZ head = ComputeAnchorPosition(el, view, center, preset, riser);
                try
                {
                    var tag = IndependentTag.Create(_doc, symbol.Id, view.Id, new Reference(el),
                        preset.HasLeader && !riser,
                        preset.RotateToMatchHost ? TagOrientation.AnyModelDirection : TagOrientation.Horizontal,
                        head);
                    WritePlacementStamp(tag, head, head, center);
                    _initialRiserPreferences[tag.Id.Value] = riser;
                    made.Add(tag.Id);
                    tagged.Add(id.Value);
                    result.Tagged++;
                }
                catch (Autodesk.Revit.Exceptions.RegenerationFailedException) { throw; }
                catch { result.Failed++; }
            }
            if (made.Count == 0)
            {
                if (targets.Count == 0) AppendWarning(result, "No part in the selection matches this preset.");
                return result;
            }

            // The new tags are settled by the same pass that repairs existing ones: each keeps its
            // stamped nominal spot unless something is drawn there.
            _doc.Regenerate();
            var settled = RepairTagHeads(view, made, preset.HasLeader, preserveNominal: true);
            result.Nudged = settled.Nudged;
            result.UnresolvedTagIds.AddRange(settled.UnresolvedTagIds);
            result.UnresolvedTags = result.UnresolvedTagIds.Count;
            if (!string.IsNullOrEmpty(settled.Warning)) AppendWarning(result, settled.Warning);
            if (!string.IsNullOrWhiteSpace(preset.ColorHex)) ApplyColor(_doc, view, made, preset.ColorHex);
            return result;
        }

        private static void AppendWarning(Result result, string warning)
        {
            if (string.IsNullOrEmpty(warning)) return;
            if (string.IsNullOrEmpty(result.Warning)) result.Warning = warning;
            else if (!result.Warning.Contains(warning)) result.Warning += " " + warning;
        }

        private static string SafeFamilyName(FamilySymbol symbol)
        {
            try { return symbol?.FamilyName ?? "(unknown family)"; }
            catch { return "(unknown family)"; }
        }

        private static long FamilyIdOf(FamilySymbol symbol)
        {
            try { return symbol?.Family?.Id.Value ?? -1L; }
            catch { return -1L; }
        }

        // The MEP parts drawn in the view, as boxes in the view plane; straights also as their
        // centreline with half their width, so a head may sit close beside a run.
        private List<Obstacle> CollectMepObstacles(View view)
        {
            var obstacles = new List<Obstacle>();
            var cats = new[]
            {
                BuiltInCategory.OST_FabricationDuctwork, BuiltInCategory.OST_FabricationPipework,
                BuiltInCategory.OST_FabricationContainment, BuiltInCategory.OST_FabricationHangers,
                BuiltInCategory.OST_DuctCurves, BuiltInCategory.OST_DuctFitting, BuiltInCategory.OST_DuctAccessory,
                BuiltInCategory.OST_PipeCurves, BuiltInCategory.OST_PipeFitting, BuiltInCategory.OST_PipeAccessory,
                BuiltInCategory.OST_Conduit, BuiltInCategory.OST_CableTray, BuiltInCategory.OST_MechanicalEquipment,
            };
            foreach (var el in new FilteredElementCollector(_doc, view.Id).WherePasses(new ElementMulticategoryFilter(cats))
                         .WhereElementIsNotElementType())
            {
                try
                {
                    var bb = el.get_BoundingBox(view) ?? el.get_BoundingBox(null);
                    if (bb == null) continue;
                    var box = ProjectBox(bb, view);
                    if (box == null || !box.Valid) continue;
                    var geometry = new TagLayoutGeometry.Obstacle { HostId = el.Id.Value, Bounds = box };
                    XYZ a = null, b = null;
                    if (!TryGetFabStraightEnds(el, out a, out b) && el.Location is LocationCurve lc && lc.Curve is Line line)
                    {
                        a = line.GetEndPoint(0);
                        b = line.GetEndPoint(1);
                    }
                    if (a != null && b != null)
                    {
                        geometry.Start = ToPlane(a, view);
                        geometry.End = ToPlane(b, view);
                        geometry.Radius = HalfAcrossFeet(el);
                    }
                    obstacles.Add(new Obstacle
                    {
                        ElementIdValue = el.Id.Value,
                        CenterX = (box.MinX + box.MaxX) / 2.0,
                        CenterY = (box.MinY + box.MaxY) / 2.0,
                        HalfW = (box.MaxX - box.MinX) / 2.0,
                        HalfH = (box.MaxY - box.MinY) / 2.0,
                        Geometry = geometry
                    });
                }
                catch (Autodesk.Revit.Exceptions.RegenerationFailedException) { throw; }
                catch { }
            }
            return obstacles;
        }
    }
}
