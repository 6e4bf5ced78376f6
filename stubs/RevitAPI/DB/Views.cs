// Stand-in for the Revit API: views keep their kind, level, scale and section box in the model file; nothing is drawn.
using System;
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json.Linq;

namespace Autodesk.Revit.DB
{
    public enum ViewType
    {
        Undefined, FloorPlan, EngineeringPlan, AreaPlan, CeilingPlan, Elevation, Section, Detail, ThreeD, Schedule, DraftingView,
        DrawingSheet, Legend, Report, ProjectBrowser, SystemBrowser, CostReport, LoadsReport, PresureLossReport, ColumnSchedule,
        PanelSchedule, Walkthrough, Rendering, SystemsAnalysisReport, Internal
    }

    public enum ViewFamily { Invalid, ThreeDimensional, Walkthrough, ImageView, CostReport, Sheet, Drafting, Legend, FloorPlan, CeilingPlan, Section, Elevation, Detail, Schedule }

    public enum DisplayStyle { Undefined, Wireframe, HLR, Shading, ShadingWithEdges, Rendering, Realistic, FlatColors }

    public partial class View : Element
    {
        protected View() { }

        public ViewType ViewType => Data["viewType"] == null ? ViewType.Undefined : (ViewType)Enum.Parse(typeof(ViewType), (string)Data["viewType"]);
        public bool IsTemplate => (bool?)Data["isTemplate"] ?? false;
        public ElementId ViewTemplateId { get => ModelJson.ReadId(Data["template"]); set => Data["template"] = value.Value; }
        public int Scale { get => (int?)Data["scale"] ?? 96; set => Data["scale"] = value; }
        public ViewDetailLevel DetailLevel
        {
            get => Data["detailLevel"] == null ? ViewDetailLevel.Medium : (ViewDetailLevel)Enum.Parse(typeof(ViewDetailLevel), (string)Data["detailLevel"]);
            set => Data["detailLevel"] = value.ToString();
        }
        public DisplayStyle DisplayStyle
        {
            get => Data["displayStyle"] == null ? DisplayStyle.Wireframe : (DisplayStyle)Enum.Parse(typeof(DisplayStyle), (string)Data["displayStyle"]);
            set => Data["displayStyle"] = value.ToString();
        }
        public Level GenLevel => Document.GetElement(LevelId) as Level;
        public XYZ ViewDirection => ModelJson.ReadXYZ(Data["viewDirection"]) ?? (ViewType == ViewType.ThreeD ? new XYZ(-1, 1, -1).Normalize() : XYZ.BasisZ.Negate());
        public XYZ UpDirection => ModelJson.ReadXYZ(Data["upDirection"]) ?? (ViewType == ViewType.ThreeD ? new XYZ(-1, 1, 2).Normalize() : XYZ.BasisY);
        public XYZ RightDirection => UpDirection.CrossProduct(ViewDirection.Negate()).Normalize();
        public XYZ Origin => ModelJson.ReadXYZ(Data["origin"]) ?? XYZ.Zero;
        public bool CropBoxActive { get => (bool?)Data["cropActive"] ?? false; set => Data["cropActive"] = value; }
        public bool CropBoxVisible { get => (bool?)Data["cropVisible"] ?? false; set => Data["cropVisible"] = value; }

        public BoundingBoxXYZ CropBox
        {
            get => Data["crop"] is JObject c ? new BoundingBoxXYZ { Min = ModelJson.ReadXYZ(c["min"]), Max = ModelJson.ReadXYZ(c["max"]) } : null;
            set => Data["crop"] = new JObject { ["min"] = ModelJson.WriteXYZ(value.Min), ["max"] = ModelJson.WriteXYZ(value.Max) };
        }

        public SketchPlane SketchPlane { get; set; }
        public bool CanBePrinted => !IsTemplate && ViewType != ViewType.Schedule;
        public bool IsAssemblyView => Data["assembly"] != null;

        // elements hidden in the view are listed in the model file
        public void HideElements(ICollection<ElementId> elementIds) => Data["hidden"] = new JArray(HiddenIds().Union(elementIds.Select(i => i.Value)).Distinct());
        public void UnhideElements(ICollection<ElementId> elementIds) => Data["hidden"] = new JArray(HiddenIds().Except(elementIds.Select(i => i.Value)));
        public bool IsElementHidden(ElementId id) => HiddenIds().Contains(id.Value);
        private IEnumerable<long> HiddenIds() => (Data["hidden"] as JArray ?? new JArray()).Select(t => (long)t);

        public bool IsCategoryHidden(ElementId categoryId) => (Data["hiddenCategories"] as JArray ?? new JArray()).Any(t => (long)t == categoryId.Value);
        public bool GetCategoryHidden(ElementId categoryId) => IsCategoryHidden(categoryId);
        public void SetCategoryHidden(ElementId categoryId, bool hide)
        {
            var list = (Data["hiddenCategories"] as JArray ?? new JArray()).Select(t => (long)t).Where(v => v != categoryId.Value).ToList();
            if (hide) list.Add(categoryId.Value);
            Data["hiddenCategories"] = new JArray(list);
        }

        internal virtual bool Shows(Element element)
        {
            if (IsElementHidden(element.Id) || !IsElementVisibleInTemporaryViewMode(TemporaryViewMode.TemporaryHideIsolate, element.Id)) return false;
            var type = element.Category?.CategoryType;
            if ((AreModelCategoriesHidden && type == CategoryType.Model) || (AreAnnotationCategoriesHidden && type == CategoryType.Annotation)) return false;
            if (element.CategoryKey != BuiltInCategory.INVALID && IsCategoryHidden(new ElementId(element.CategoryKey))) return false;
            return true;
        }
    }

    public partial class View3D : View
    {
        protected View3D() { }

        /// <summary>
        /// Always false in this stub, unlike Revit, which reports true for a 3D view that uses a
        /// perspective camera.
        /// </summary>
        public bool IsPerspective => false;
        public bool IsSectionBoxActive { get => Data["sectionBox"] != null && ((bool?)Data["sectionBoxActive"] ?? true); set => Data["sectionBoxActive"] = value; }

        public BoundingBoxXYZ GetSectionBox() =>
            Data["sectionBox"] is JObject c ? new BoundingBoxXYZ { Min = ModelJson.ReadXYZ(c["min"]), Max = ModelJson.ReadXYZ(c["max"]) } : new BoundingBoxXYZ();

        public void SetSectionBox(BoundingBoxXYZ box)
        {
            // The box's transform is applied to both corners and only their axis-aligned world
            // extent is kept, so a rotated box comes back from GetSectionBox without its rotation
            // and with an identity transform. Revit keeps the transform of the section box.
            XYZ a = box.Transform.OfPoint(box.Min), b = box.Transform.OfPoint(box.Max);
            Data["sectionBox"] = new JObject
            {
                ["min"] = ModelJson.WriteXYZ(new XYZ(Math.Min(a.X, b.X), Math.Min(a.Y, b.Y), Math.Min(a.Z, b.Z))),
                ["max"] = ModelJson.WriteXYZ(new XYZ(Math.Max(a.X, b.X), Math.Max(a.Y, b.Y), Math.Max(a.Z, b.Z)))
            };
            Data["sectionBoxActive"] = true;
        }

        public void SetOrientation(ViewOrientation3D orientation)
        {
            Data["origin"] = ModelJson.WriteXYZ(orientation.EyePosition);
            Data["viewDirection"] = ModelJson.WriteXYZ(orientation.ForwardDirection);
            Data["upDirection"] = ModelJson.WriteXYZ(orientation.UpDirection);
        }

        public ViewOrientation3D GetOrientation() => new ViewOrientation3D(Origin, UpDirection, ViewDirection);

        public static View3D CreateIsometric(Document document, ElementId viewFamilyTypeId)
        {
            var view = document.NewElement<View3D>(BuiltInCategory.OST_Views, "{3D}");
            view.Data["viewType"] = ViewType.ThreeD.ToString();
            view.ChangeTypeId(viewFamilyTypeId);
            return view;
        }

        internal override bool Shows(Element element)
        {
            if (!base.Shows(element)) return false;
            if (!IsSectionBoxActive) return true;
            var box = GetSectionBox(); var e = element.get_BoundingBox(null);
            return e == null || new Outline(box.Min, box.Max).Intersects(new Outline(e.Min, e.Max), 0);
        }
    }

    public class ViewOrientation3D
    {
        public ViewOrientation3D(XYZ eyePosition, XYZ upDirection, XYZ forwardDirection)
        {
            EyePosition = eyePosition; UpDirection = upDirection; ForwardDirection = forwardDirection;
        }
        public XYZ EyePosition { get; }
        public XYZ UpDirection { get; }
        public XYZ ForwardDirection { get; }
    }

    public partial class ViewPlan : View
    {
        protected ViewPlan() { }

        public static ViewPlan Create(Document document, ElementId viewFamilyTypeId, ElementId levelId)
        {
            var level = document.GetElement(levelId) as Level;
            var type = document.GetElement(viewFamilyTypeId) as ViewFamilyType;
            var view = document.NewElement<ViewPlan>(BuiltInCategory.OST_Views, level?.Name ?? "Plan");
            view.Data["viewType"] = (type?.ViewFamily == ViewFamily.CeilingPlan ? ViewType.CeilingPlan : ViewType.FloorPlan).ToString();
            view.LevelId = levelId;
            view.ChangeTypeId(viewFamilyTypeId);
            return view;
        }
    }

    public partial class ViewSection : View
    {
        protected ViewSection() { }
    }

    public class ViewDrafting : View
    {
        protected ViewDrafting() { }

        public static ViewDrafting Create(Document document, ElementId viewFamilyTypeId)
        {
            var view = document.NewElement<ViewDrafting>(BuiltInCategory.OST_Views, "Drafting View");
            view.Data["viewType"] = ViewType.DraftingView.ToString();
            view.ChangeTypeId(viewFamilyTypeId);
            return view;
        }
    }

    public partial class ViewSheet : View
    {
        protected ViewSheet() { }

        public string SheetNumber { get => (string)Data["sheetNumber"] ?? ""; set => Data["sheetNumber"] = value; }

        public static ViewSheet Create(Document document, ElementId titleBlockTypeId)
        {
            var sheet = document.NewElement<ViewSheet>(BuiltInCategory.OST_Sheets, "Unnamed");
            sheet.Data["viewType"] = ViewType.DrawingSheet.ToString();
            sheet.SheetNumber = "S" + sheet.Id.Value;
            if (titleBlockTypeId != ElementId.InvalidElementId) sheet.Data["titleBlockType"] = titleBlockTypeId.Value;
            return sheet;
        }

        public ISet<ElementId> GetAllPlacedViews() =>
            new HashSet<ElementId>(Document.ElementsById.Values.OfType<Viewport>().Where(v => v.SheetId == Id).Select(v => v.ViewId));

        public ICollection<ElementId> GetAllViewports() =>
            Document.ElementsById.Values.OfType<Viewport>().Where(v => v.SheetId == Id).Select(v => v.Id).ToList();
    }

    public partial class Viewport : Element
    {
        protected Viewport() { }

        public ElementId SheetId => OwnerViewId;
        public ElementId ViewId => ModelJson.ReadId(Data["view"]);

        public XYZ GetBoxCenter() => ModelJson.ReadXYZ(Data["center"]) ?? XYZ.Zero;
        public void SetBoxCenter(XYZ point) => Data["center"] = ModelJson.WriteXYZ(point);

        /// <summary>
        /// A view that already has a viewport on any sheet is refused here, legends included. Revit
        /// lets a legend be placed on several sheets.
        /// </summary>
        public static bool CanAddViewToSheet(Document document, ElementId viewSheetId, ElementId viewId) =>
            document.GetElement(viewSheetId) is ViewSheet && document.GetElement(viewId) is View v && !(v is ViewSheet)
            && !document.ElementsById.Values.OfType<Viewport>().Any(p => p.ViewId == viewId);

        public static Viewport Create(Document document, ElementId viewSheetId, ElementId viewId, XYZ point)
        {
            if (!CanAddViewToSheet(document, viewSheetId, viewId)) throw new Exceptions.ArgumentException("The view cannot be placed on the sheet.");
            var port = document.NewElement<Viewport>(BuiltInCategory.OST_Viewports, document.GetElement(viewId).Name);
            port.OwnerViewId = viewSheetId;
            port.Data["view"] = viewId.Value;
            port.SetBoxCenter(point);
            return port;
        }
    }

    public partial class ViewFamilyType : ElementType
    {
        protected ViewFamilyType() { }
        public ViewFamily ViewFamily => Data["viewFamily"] == null ? ViewFamily.Invalid : (ViewFamily)Enum.Parse(typeof(ViewFamily), (string)Data["viewFamily"]);
    }

    public class SketchPlane : Element
    {
        protected SketchPlane() { }
        public Plane GetPlane() => Plane.CreateByOriginAndBasis(ModelJson.ReadXYZ(Data["origin"]) ?? XYZ.Zero, ModelJson.ReadXYZ(Data["x"]) ?? XYZ.BasisX, ModelJson.ReadXYZ(Data["y"]) ?? XYZ.BasisY);

        public static SketchPlane Create(Document document, Plane plane)
        {
            var sp = document.NewElement<SketchPlane>(BuiltInCategory.INVALID, "");
            sp.Data["origin"] = ModelJson.WriteXYZ(plane.Origin);
            sp.Data["x"] = ModelJson.WriteXYZ(plane.XVec);
            sp.Data["y"] = ModelJson.WriteXYZ(plane.YVec);
            return sp;
        }

        /// <summary>
        /// Only references to a FamilyInstance are accepted here, and any other element throws.
        /// Revit builds a sketch plane from any planar reference, such as a face of a wall.
        /// </summary>
        public static SketchPlane Create(Document document, Reference planarReference) =>
            Create(document, (document.GetElement(planarReference.ElementId) as FamilyInstance ?? throw new Exceptions.ArgumentException("The reference is not planar.")).GetReferencePlane(planarReference));
    }

    public class RevitLinkInstance : Instance
    {
        protected RevitLinkInstance() { }

        // a linked model is another model file, opened on demand
        public Document GetLinkDocument()
        {
            // A linked model is opened from the stored path as a new Document on each call, and
            // null comes back when the file is missing. Revit instead returns the link's already
            // loaded document, or null when the link is not loaded.
            string path = (string)Data["path"];
            if (string.IsNullOrEmpty(path) || !System.IO.File.Exists(path)) return null;
            var doc = Document.Open(Document.Application, path);
            doc.IsLinked = true;
            return doc;
        }

    }

    public class RevitLinkType : ElementType
    {
        protected RevitLinkType() { }
    }
}
