using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB;
using FentaRel.Models;

namespace FentaRel.Services
{
    /// <summary>
    /// Tags elements of one view with the loaded tag type of their category (or the type the
    /// settings name), then lets FabTagPlacementService settle the new heads clear of what is
    /// drawn. Elements already tagged in the view are left alone. Runs in the caller's open
    /// transaction, or in its own when there is none.
    /// </summary>
    public class TagPlacementService
    {
        private readonly Document _doc;
        private readonly View _view;

        // The tag category that tags each model category.
        private static readonly Dictionary<BuiltInCategory, BuiltInCategory> TagCategoryOf = new Dictionary<BuiltInCategory, BuiltInCategory>
        {
            [BuiltInCategory.OST_FabricationPipework] = BuiltInCategory.OST_FabricationPipeworkTags,
            [BuiltInCategory.OST_FabricationDuctwork] = BuiltInCategory.OST_FabricationDuctworkTags,
            [BuiltInCategory.OST_FabricationContainment] = BuiltInCategory.OST_FabricationContainmentTags,
            [BuiltInCategory.OST_FabricationHangers] = BuiltInCategory.OST_FabricationHangerTags,
            [BuiltInCategory.OST_PipeCurves] = BuiltInCategory.OST_PipeTags,
            [BuiltInCategory.OST_PipeFitting] = BuiltInCategory.OST_PipeFittingTags,
            [BuiltInCategory.OST_PipeAccessory] = BuiltInCategory.OST_PipeAccessoryTags,
            [BuiltInCategory.OST_DuctCurves] = BuiltInCategory.OST_DuctTags,
            [BuiltInCategory.OST_DuctFitting] = BuiltInCategory.OST_DuctFittingTags,
            [BuiltInCategory.OST_DuctAccessory] = BuiltInCategory.OST_DuctAccessoryTags,
            [BuiltInCategory.OST_Conduit] = BuiltInCategory.OST_ConduitTags,
            [BuiltInCategory.OST_ConduitFitting] = BuiltInCategory.OST_ConduitFittingTags,
            [BuiltInCategory.OST_CableTray] = BuiltInCategory.OST_CableTrayTags,
            [BuiltInCategory.OST_CableTrayFitting] = BuiltInCategory.OST_CableTrayFittingTags,
            [BuiltInCategory.OST_MechanicalEquipment] = BuiltInCategory.OST_MechanicalEquipmentTags,
            [BuiltInCategory.OST_PlumbingFixtures] = BuiltInCategory.OST_PlumbingFixtureTags,
            [BuiltInCategory.OST_GenericModel] = BuiltInCategory.OST_GenericModelTags,
        };

        // Alike elements closer than this are one cluster when clusters are deduplicated, in feet.
        private const double ClusterReachFt = 2.0;

        public TagPlacementService(Document doc, View view)
        {
            _doc = doc;
            _view = view;
        }

        /// <summary>How the last pass laid its tags out.</summary>
        public FabTagPlacementService.Result LastLayoutResult { get; private set; }

        /// <summary>Tags the given elements; returns how many tags were placed.</summary>
        public int TagElements(IList<Element> elements, TagFabSettings settings)
        {
            settings = settings ?? new TagFabSettings();
            return InTransaction("FentaRel — Tag elements", () => Place(elements ?? new List<Element>(), settings));
        }

        /// <summary>Tags every FentaRel sleeve of the view.</summary>
        public int TagSleeves(TagFabSettings settings = null)
        {
            var sleeves = InView().Where(IsSleeve).ToList();
            return TagElements(sleeves, settings ?? new TagFabSettings { AddLeaders = true, AutoDedupClusters = true });
        }

        /// <summary>Tags the mechanical equipment of the view.</summary>
        public int TagEquipment(TagFabSettings settings)
        {
            return TagElements(InView(BuiltInCategory.OST_MechanicalEquipment).ToList(), settings);
        }

        /// <summary>Tags the plumbing fixtures of the view.</summary>
        public int TagPlumbingFixtures(TagFabSettings settings)
        {
            return TagElements(InView(BuiltInCategory.OST_PlumbingFixtures).ToList(), settings);
        }

        /// <summary>Tags every pipe, duct, conduit, tray and fabrication part of the view.</summary>
        public int TagAllMEP()
        {
            var cats = new[]
            {
                BuiltInCategory.OST_FabricationPipework, BuiltInCategory.OST_FabricationDuctwork,
                BuiltInCategory.OST_FabricationContainment, BuiltInCategory.OST_PipeCurves,
                BuiltInCategory.OST_DuctCurves, BuiltInCategory.OST_Conduit, BuiltInCategory.OST_CableTray,
            };
            return TagElements(cats.SelectMany(InView).ToList(), new TagFabSettings { AutoDedupClusters = true });
        }

        /// <summary>Moves the given tags (every FentaRel tag of the view when none are given) clear of each other; returns how many moved.</summary>
        public int FixExistingOverlaps(ICollection<ElementId> tagIds)
        {
            return InTransaction("FentaRel — Fix tag overlaps", () =>
            {
                LastLayoutResult = new FabTagPlacementService(_doc).ArrangeExistingTags(_view, tagIds);
                return LastLayoutResult.Nudged;
            });
        }

        private int Place(IList<Element> elements, TagFabSettings settings)
        {
            var result = new FabTagPlacementService.Result();
            LastLayoutResult = result;
            string rejected = FabTagPlacementService.ViewRejectReason(_view);
            if (rejected != null) { result.Warning = rejected; return 0; }

            var tagged = new HashSet<long>();
            foreach (var tag in new FilteredElementCollector(_doc, _view.Id).OfClass(typeof(IndependentTag)).Cast<IndependentTag>())
            {
                try { foreach (var id in tag.GetTaggedLocalElementIds()) tagged.Add(id.Value); }
                catch { }
            }

            var made = new List<ElementId>();
            // An element already tagged in the view stands for its cluster too, so a second pass adds none.
            var placedCenters = tagged.Select(id => _doc.GetElement(new ElementId(id))).Where(e => e != null && Center(e) != null)
                .Select(e => (Type: e.GetTypeId(), Center: Center(e))).ToList();
            foreach (var el in elements.Where(e => e != null && e.IsValidObject))
            {
                if (tagged.Contains(el.Id.Value)) { result.SkippedDuplicates++; continue; }
                XYZ center = Center(el);
                if (center == null) { result.NotVisible++; continue; }
                ElementId typeId = el.GetTypeId();
                if (settings.AutoDedupClusters && placedCenters.Any(p => p.Type == typeId && p.Center.DistanceTo(center) < ClusterReachFt))
                {
                    result.SkippedDuplicates++;
                    continue;
                }
                ElementId symbolId = settings.PreferredTagTypeId ?? TagTypeFor(el);
                if (symbolId == null || symbolId == ElementId.InvalidElementId)
                {
                    result.Failed++;
                    AppendWarning(result, "No tag type is loaded for " + (el.Category?.Name ?? "some elements") + ".");
                    continue;
                }
                try
                {
                    var tag = IndependentTag.Create(_doc, symbolId, _view.Id, new Reference(el), settings.AddLeaders,
                        TagOrientation.Horizontal, center);
                    made.Add(tag.Id);
                    tagged.Add(el.Id.Value);
                    placedCenters.Add((typeId, center));
                    result.Tagged++;
                }
                catch (Autodesk.Revit.Exceptions.RegenerationFailedException) { throw; }
                catch { result.Failed++; }
            }
            if (made.Count == 0) return 0;

            _doc.Regenerate();
            var settled = new FabTagPlacementService(_doc).RepairExistingTags(_view, made, settings.AddLeaders);
            result.Nudged = settled.Nudged;
            result.UnresolvedTagIds.AddRange(settled.UnresolvedTagIds);
            result.UnresolvedTags = result.UnresolvedTagIds.Count;
            if (!string.IsNullOrEmpty(settled.Warning)) AppendWarning(result, settled.Warning);
            return made.Count;
        }

        // The first loaded tag type of the element's tag category, else of the multi-category tags.
        private ElementId TagTypeFor(Element el)
        {
            var cats = new List<BuiltInCategory>();
            long catId = el.Category?.Id.Value ?? 0L;
            foreach (var kv in TagCategoryOf)
                if ((long)kv.Key == catId) cats.Add(kv.Value);
            cats.Add(BuiltInCategory.OST_MultiCategoryTags);
            foreach (var cat in cats)
            {
                var symbol = new FilteredElementCollector(_doc).OfClass(typeof(FamilySymbol)).OfCategory(cat)
                    .Cast<FamilySymbol>().OrderBy(s => s.FamilyName).ThenBy(s => s.Name).FirstOrDefault();
                if (symbol != null) return symbol.Id;
            }
            return null;
        }

        private IEnumerable<Element> InView(BuiltInCategory category)
        {
            return new FilteredElementCollector(_doc, _view.Id).OfCategory(category).WhereElementIsNotElementType();
        }

        private IEnumerable<Element> InView()
        {
            return new FilteredElementCollector(_doc, _view.Id).WhereElementIsNotElementType();
        }

        // A FentaRel sleeve: a DirectShape of a sleeve type, or an instance of a FentaRel sleeve family.
        private bool IsSleeve(Element e)
        {
            try
            {
                if (e is DirectShape) return SleeveService.IsFentaRelSleeveType(_doc.GetElement(e.GetTypeId()));
                return e is FamilyInstance fi && (fi.Symbol?.FamilyName ?? "").StartsWith("FentaRel_Sleeve", StringComparison.OrdinalIgnoreCase);
            }
            catch { return false; }
        }

        private XYZ Center(Element el)
        {
            try
            {
                if (el.Location is LocationPoint lp) return lp.Point;
                if (el.Location is LocationCurve lc) return lc.Curve.Evaluate(0.5, true);
                var bb = el.get_BoundingBox(_view) ?? el.get_BoundingBox(null);
                return bb == null ? null : (bb.Min + bb.Max) * 0.5;
            }
            catch { return null; }
        }

        private int InTransaction(string name, Func<int> action)
        {
            if (_doc.IsModifiable) return action();
            using (var t = new Transaction(_doc, name))
            {
                t.Start();
                int n = action();
                t.Commit();
                return n;
            }
        }

        private static void AppendWarning(FabTagPlacementService.Result result, string warning)
        {
            if (string.IsNullOrEmpty(result.Warning)) result.Warning = warning;
            else if (!result.Warning.Contains(warning)) result.Warning += " " + warning;
        }
    }
}
