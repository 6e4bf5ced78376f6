// Stand-in for the Revit API: more members the add-in calls (temporary view modes, subcategories, parts,
// stacked and curtain walls, joins at curve ends, failure resolutions). No rendering: preview images are absent.
using System;
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json.Linq;

namespace Autodesk.Revit.DB
{
    public partial class BoundingBoxXYZ
    {
        /// <summary>
        /// All four accessors share the one Enabled flag and ignore the dimension, so enabling one
        /// bound enables every bound in this stub; Revit keeps a separate flag for each dimension
        /// of the minimum and of the maximum.
        /// </summary>
        public bool get_MinEnabled(int dimension) => Enabled;
        public bool get_MaxEnabled(int dimension) => Enabled;
        public void set_MinEnabled(int dimension, bool enabled) => Enabled = enabled;
        public void set_MaxEnabled(int dimension, bool enabled) => Enabled = enabled;
    }

    public partial class Element
    {
        public Guid VersionGuid => Data["versionGuid"] == null ? Guid.Empty : new Guid((string)Data["versionGuid"]);
    }

    public partial class ElementType
    {
        public bool CanBeCopied => !(this is ViewFamilyType);
        public System.Drawing.Bitmap GetPreviewImage(System.Drawing.Size size) => null;
    }

    public partial class DirectShapeType
    {
        public bool CanChangeFamilyName() => true;
    }

    public partial class FabricationServiceButton
    {
        public System.Drawing.Bitmap GetImage() => null;
    }

    public partial class FabricationPart
    {
        public bool IsDimensionCalculated(FabricationDimensionDefinition dimension) => Data["calculated"]?[dimension.Name] != null;
        public bool IsProductListEntryCompatibleSize(int entry) => entry >= 0 && entry < GetProductListEntryCount();
    }

    public partial class ViewSchedule
    {
        public bool IsTitleblockRevisionSchedule => (bool?)Data["revisionSchedule"] ?? false;
        public bool IsInternalKeynoteSchedule => ViewType == ViewType.Legend;
    }

    public partial class ScheduleDefinition
    {
        public bool CanFilterByValuePresence(ScheduleFieldId fieldId) => CanFilterByValue(fieldId);
    }

    public partial class ReferenceIntersector
    {
        private ICollection<ElementId> _targets;
        public void SetTargetElementIds(ICollection<ElementId> elementIds) => _targets = elementIds;
        internal bool Targets(ElementId id) => _targets == null || _targets.Contains(id);
    }

    public enum FailureResolutionType { Invalid, Default, DeleteElements, DetachElements, FixElements, UnlockConstraints, SkipElements }

    public partial class FailureMessageAccessor
    {
        private FailureResolutionType _resolution = FailureResolutionType.Default;
        /// <summary>
        /// Only DeleteElements is ever reported here, and only when the message has ids; in Revit a
        /// message offers whichever resolution types its failure defines.
        /// </summary>
        public bool HasResolutionOfType(FailureResolutionType resolutionType) => resolutionType == FailureResolutionType.DeleteElements && _ids.Count > 0;
        public void SetCurrentResolutionType(FailureResolutionType resolutionType) => _resolution = resolutionType;
        public FailureResolutionType GetCurrentResolutionType() => _resolution;
    }

    public partial class Face
    {
        /// <summary>
        /// Always InvalidElementId in this stub, whatever the face; Revit gives the material of the
        /// face.
        /// </summary>
        public ElementId MaterialElementId => ElementId.InvalidElementId;
    }

    public partial class OverrideGraphicSettings
    {
        public OverrideGraphicSettings SetSurfaceForegroundPatternVisible(bool visible) => Put("surfacePatternVisible", visible);
        public OverrideGraphicSettings SetCutForegroundPatternVisible(bool visible) => Put("cutPatternVisible", visible);
    }

    public enum TemporaryViewMode { TemporaryHideIsolate, RevealHiddenElements, WorksharingDisplay, RevealConstraints, TemporaryViewProperties }

    public partial class View
    {
        // a temporary isolate lists the ids left visible; it is not saved
        private HashSet<ElementId> _isolated;
        public bool IsTemporaryHideIsolateActive() => _isolated != null;
        public void IsolateElementsTemporary(ICollection<ElementId> elementIds) => _isolated = new HashSet<ElementId>(elementIds);
        public void DisableTemporaryViewMode(TemporaryViewMode mode) { if (mode == TemporaryViewMode.TemporaryHideIsolate) _isolated = null; }
        public bool IsElementVisibleInTemporaryViewMode(TemporaryViewMode mode, ElementId elementId) =>
            mode != TemporaryViewMode.TemporaryHideIsolate || _isolated == null || _isolated.Contains(elementId);

        public void SetFilterOverrides(ElementId filterElementId, OverrideGraphicSettings overrideGraphicSettings) =>
            Overrides("filterOverrides")[filterElementId.ToString()] = overrideGraphicSettings.Data.DeepClone();
        public void SetCategoryOverrides(ElementId categoryId, OverrideGraphicSettings overrideGraphicSettings) =>
            Overrides("categoryOverrides")[categoryId.ToString()] = overrideGraphicSettings.Data.DeepClone();
        private JObject Overrides(string key) => Data[key] as JObject ?? (JObject)(Data[key] = new JObject());

        public ViewCropRegionShapeManager GetCropRegionShapeManager() => new ViewCropRegionShapeManager(this);
    }

    public class ViewCropRegionShapeManager : IDisposable
    {
        private readonly View _view;
        internal ViewCropRegionShapeManager(View view) { _view = view; }
        public bool ShapeSet => false;
        public bool Split => false;
        public int NumberOfSplitRegions => 1;
        public bool CanHaveShape => true;
        public IList<CurveLoop> GetCropShape()
        {
            var box = _view.CropBox;
            if (box == null) return new List<CurveLoop>();
            XYZ a = box.Min, b = new XYZ(box.Max.X, box.Min.Y, box.Min.Z), c = new XYZ(box.Max.X, box.Max.Y, box.Min.Z), d = new XYZ(box.Min.X, box.Max.Y, box.Min.Z);
            return new List<CurveLoop> { CurveLoop.Create(new List<Curve> { Line.CreateBound(a, b), Line.CreateBound(b, c), Line.CreateBound(c, d), Line.CreateBound(d, a) }) };
        }
        public void Dispose() { }
    }

    public partial class View3D
    {
        public void SaveOrientationAndLock() => Data["locked"] = true;
    }

    public partial class View
    {
        public bool AreModelCategoriesHidden { get => (bool?)Data["modelCategoriesHidden"] ?? false; set => Data["modelCategoriesHidden"] = value; }
        public bool AreAnnotationCategoriesHidden { get => (bool?)Data["annotationCategoriesHidden"] ?? false; set => Data["annotationCategoriesHidden"] = value; }
    }

    public enum GraphicsStyleType { Projection, Cut }

    public partial class Category
    {
        // subcategories live in the model file's info ("subcategories": {"id": {"parent": "OST_...", "name": ".."}})
        internal Category ParentCategory;
        internal long SubcategoryId;
        /// <summary>
        /// Always true in this stub; in Revit some categories do not allow their visibility to be
        /// controlled in a view.
        /// </summary>
        public bool get_AllowsVisibilityControl(View view) => true;
        public int? GetLineWeight(GraphicsStyleType graphicsStyleType) => (int?)Document.Info["lineWeights"]?[Id.ToString()];
        public void SetLineWeight(int lineWeight, GraphicsStyleType graphicsStyleType)
        {
            var weights = Document.Info["lineWeights"] as JObject ?? (JObject)(Document.Info["lineWeights"] = new JObject());
            weights[Id.ToString()] = lineWeight;
        }

        // a graphics style element for the category, made when first asked for
        public GraphicsStyle GetGraphicsStyle(GraphicsStyleType graphicsStyleType)
        {
            var style = Document.ElementsById.Values.OfType<GraphicsStyle>().FirstOrDefault(g => (long?)g.Data["styleCategory"] == Id.Value && (string)g.Data["styleType"] == graphicsStyleType.ToString());
            if (style != null) return style;
            style = Document.NewElement<GraphicsStyle>(BuiltInCategory.INVALID, Name);
            style.Data["styleCategory"] = Id.Value;
            style.Data["styleType"] = graphicsStyleType.ToString();
            return style;
        }
    }

    public partial class Categories
    {
        public Category NewSubcategory(Category parentCategory, string name)
        {
            var all = _document.Info["subcategories"] as JObject ?? (JObject)(_document.Info["subcategories"] = new JObject());
            if (all.Properties().Any(p => (string)p.Value["name"] == name && (string)p.Value["parent"] == parentCategory.BuiltInCategory.ToString()))
                throw new Exceptions.ArgumentException("The subcategory exists.");
            long id = -4000000 - all.Count;
            all[id.ToString()] = new JObject { ["parent"] = parentCategory.BuiltInCategory.ToString(), ["name"] = name };
            return Subcategory(id, parentCategory, name);
        }

        internal Category Subcategory(long id, Category parent, string name) => new Category(_document, id, parent, name);
    }

    public partial class Wall
    {
        public bool IsStackedWall => WallType?.Kind == WallKind.Stacked;
        public bool IsStackedWallMember => ModelJson.ReadId(Data["stackedWall"]) != ElementId.InvalidElementId;
        public IList<ElementId> GetStackedWallMemberIds() => Document.ElementsById.Values.Where(e => ModelJson.ReadId(e.Data["stackedWall"]) == Id).Select(e => e.Id).ToList();
        public CurtainGrid CurtainGrid => WallType?.Kind == WallKind.Curtain ? new CurtainGrid(this) : null;
        public WallCrossSection CrossSection => Data["crossSection"] == null ? WallCrossSection.Vertical : (WallCrossSection)Enum.Parse(typeof(WallCrossSection), (string)Data["crossSection"]);
        public Autodesk.Revit.DB.Structure.StructuralWallUsage StructuralUsage =>
            Data["structuralUsage"] == null ? Autodesk.Revit.DB.Structure.StructuralWallUsage.NonBearing : (Autodesk.Revit.DB.Structure.StructuralWallUsage)Enum.Parse(typeof(Autodesk.Revit.DB.Structure.StructuralWallUsage), (string)Data["structuralUsage"]);
    }

    public enum WallCrossSection { Vertical, Tapered, SlantedOrVertical }

    // panels and mullions of a curtain wall are the elements it hosts, told apart by category
    public class CurtainGrid
    {
        private readonly Wall _wall;
        internal CurtainGrid(Wall wall) { _wall = wall; }
        public ICollection<ElementId> GetPanelIds() => Hosted().Where(e => e.CategoryKey != BuiltInCategory.INVALID && e.CategoryKey.ToString().Contains("Panel")).Select(e => e.Id).ToList();
        public ICollection<ElementId> GetMullionIds() => Hosted().Where(e => e.CategoryKey.ToString().Contains("Mullion")).Select(e => e.Id).ToList();
        private IEnumerable<Element> Hosted() => _wall.Document.ElementsById.Values.Where(e => e.HostIdOrOwner == _wall.Id);
    }

    public partial class Part : Element { protected Part() { } }

    // parts are elements whose data names their source ("source": id)
    public static class PartUtils
    {
        private static IEnumerable<Part> Of(Document document, ElementId id) => document.ElementsById.Values.OfType<Part>().Where(p => ModelJson.ReadId(p.Data["source"]) == id);
        public static bool HasAssociatedParts(Document document, ElementId elementId) => Of(document, elementId).Any();
        /// <summary>
        /// Both flags are ignored in this stub, and the result is just the parts whose source is
        /// the element itself; Revit widens the list by them.
        /// </summary>
        public static ICollection<ElementId> GetAssociatedParts(Document document, ElementId elementId, bool includePartsWithAssociatedParts, bool includeAllChildren) =>
            Of(document, elementId).Select(p => p.Id).ToList();

        public static void CreateParts(Document document, ICollection<ElementId> elementIds)
        {
            foreach (var id in elementIds)
            {
                var source = document.GetElement(id);
                if (source == null || HasAssociatedParts(document, id)) continue;
                var part = document.NewElement<Part>(BuiltInCategory.INVALID, source.Name);
                part.Data["source"] = id.Value;
                part.StoredBox = source.get_BoundingBox(null);
                part.LevelId = source.LevelId;
            }
        }
    }

    public class ElementArray : IEnumerable<Element>
    {
        private readonly List<Element> _items;
        internal ElementArray(IEnumerable<Element> items) { _items = items.ToList(); }
        public int Size => _items.Count;
        public bool IsEmpty => _items.Count == 0;
        public Element get_Item(int index) => _items[index];
        public IEnumerator<Element> GetEnumerator() => _items.GetEnumerator();
        System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator() => GetEnumerator();
    }

    public partial class LocationCurve
    {
        // the elements connected at the curve's end through a connector there
        public ElementArray get_ElementsAtJoin(int end)
        {
            XYZ point = Curve.GetEndPoint(end);
            var connectors = Owner?.ConnectorList.Where(c => c.Origin.IsAlmostEqualTo(point, 1e-6)) ?? Enumerable.Empty<Connector>();
            return new ElementArray(connectors.SelectMany(c => c.AllRefs).Select(c => c.Owner).Distinct());
        }
    }

    public partial class Document
    {
        // loads the family file and hands back the named type
        public bool LoadFamilySymbol(string filename, string name, out FamilySymbol symbol)
        {
            symbol = null;
            if (!LoadFamily(filename, out Family family) || family == null) return false;
            symbol = ElementsById.Values.OfType<FamilySymbol>().FirstOrDefault(s => s.FamilyId == family.Id && s.Name == name);
            return symbol != null;
        }
    }
}

namespace Autodesk.Revit.DB
{
    public class Frame
    {
        public Frame(XYZ origin, XYZ basisX, XYZ basisY, XYZ basisZ) { Origin = origin; BasisX = basisX; BasisY = basisY; BasisZ = basisZ; }
        public XYZ Origin { get; }
        public XYZ BasisX { get; }
        public XYZ BasisY { get; }
        public XYZ BasisZ { get; }
    }

    public static partial class GeometryCreationUtilities
    {
        // the profile turned about the frame's Z axis in 48 steps a full turn; a part turn gets end caps
        public static Solid CreateRevolvedGeometry(Frame coordinateFrame, IList<CurveLoop> profileLoops, double startAngle, double endAngle, SolidOptions options)
        {
            int steps = Math.Max(3, (int)Math.Ceiling(Math.Abs(endAngle - startAngle) / (2 * Math.PI) * 48));
            bool full = Math.Abs(Math.Abs(endAngle - startAngle) - 2 * Math.PI) < 1e-9;
            var polygons = new List<List<XYZ>>();
            foreach (var loop in profileLoops)
            {
                var ring = loop.SelectMany(c => c.Tessellate().Take(c.Tessellate().Count - 1)).ToList();
                Func<int, List<XYZ>> at = i => ring.Select(Transform.CreateRotationAtPoint(coordinateFrame.BasisZ, startAngle + (endAngle - startAngle) * i / steps, coordinateFrame.Origin).OfPoint).ToList();
                var rings = Enumerable.Range(0, steps + 1).Select(at).ToList();
                for (int s = 0; s < steps; s++)
                    for (int i = 0; i < ring.Count; i++)
                    {
                        int j = (i + 1) % ring.Count;
                        polygons.Add(new List<XYZ> { rings[s][i], rings[s][j], rings[s + 1][j], rings[s + 1][i] });
                    }
                if (!full)
                {
                    polygons.Add(rings[0].AsEnumerable().Reverse().ToList());
                    polygons.Add(rings[steps]);
                }
            }
            var solid = new Solid(polygons.Where(p => PlanarFace.PolygonArea(p) > 1e-12));
            // keep faces facing out
            if (OrientedVolume(solid) < 0) solid = new Solid(solid.Polygons.Select(p => p.AsEnumerable().Reverse().ToList()));
            return solid;
        }

        private static double OrientedVolume(Solid s)
        {
            double v = 0;
            foreach (var p in s.Polygons) for (int i = 1; i + 1 < p.Count; i++) v += p[0].DotProduct(p[i].CrossProduct(p[i + 1])) / 6.0;
            return v;
        }
    }

    public partial class ViewSection
    {
        public static ViewSection CreateSection(Document document, ElementId viewFamilyTypeId, BoundingBoxXYZ sectionBox)
        {
            var view = document.NewElement<ViewSection>(BuiltInCategory.OST_Views, "Section " + (document.ElementsById.Values.OfType<ViewSection>().Count() + 1));
            view.Data["viewType"] = ViewType.Section.ToString();
            view.ChangeTypeId(viewFamilyTypeId);
            view.Data["origin"] = ModelJson.WriteXYZ(sectionBox.Transform.Origin);
            view.Data["viewDirection"] = ModelJson.WriteXYZ(sectionBox.Transform.BasisZ.Negate());
            view.Data["upDirection"] = ModelJson.WriteXYZ(sectionBox.Transform.BasisY);
            view.CropBox = sectionBox;
            return view;
        }
    }

    public partial class TextElement
    {
        // widths on paper, from the type's data or 1/16" to 10'
        public static double GetMinimumAllowedWidth(Document document, ElementId typeId) => (double?)document.GetElement(typeId)?.Data["minWidth"] ?? 1.0 / 192;
        public static double GetMaximumAllowedWidth(Document document, ElementId typeId) => (double?)document.GetElement(typeId)?.Data["maxWidth"] ?? 10;
    }

    public partial class DWGExportOptions
    {
        /// <summary>
        /// The document and the name are ignored, and default options come back for any name; Revit
        /// returns the options of the document's predefined setup with that name.
        /// </summary>
        public static DWGExportOptions GetPredefinedOptions(Document document, string name) => new DWGExportOptions();
    }
}

namespace Autodesk.Revit.ApplicationServices
{
    public partial class Application
    {
        public string LoginUserId => Username;
    }
}
