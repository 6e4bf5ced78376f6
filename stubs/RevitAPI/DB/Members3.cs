// Stand-in for the Revit API: geometry points and polylines, the instance and datum base classes, element kinds the
// add-in only tells apart, room boundaries, joins and solid cuts, name rules, cloud model ids, DWG export switches.
using System;
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json.Linq;

namespace Autodesk.Revit.DB
{
    // element geometry here is solids and curves; points and polylines are told apart only
    public class Point : GeometryObject
    {
        internal Point(XYZ coord, Reference reference) { Coord = coord; Reference = reference; }
        public XYZ Coord { get; }
        public Reference Reference { get; }
    }

    public class PolyLine : GeometryObject
    {
        private PolyLine() { }
    }

    public abstract class Instance : Element
    {
        protected Instance() { }

        // the instance's frame: its location point turned by its rotation
        public Transform GetTransform()
        {
            // Only a turn about Z and the location point make the frame, so a mirrored or flipped
            // instance gets the same frame as an unmirrored one; Revit's transform carries the
            // mirror.
            var t = Transform.CreateRotation(XYZ.BasisZ, (Location as LocationPoint)?.Rotation ?? 0);
            t.Origin = (Location as LocationPoint)?.Point ?? XYZ.Zero;
            return t;
        }

        /// <summary>
        /// Always equal to GetTransform in this stub; in Revit the total transform can differ, as
        /// for import and link instances.
        /// </summary>
        public Transform GetTotalTransform() => GetTransform();
    }

    // levels, grids and reference planes
    public abstract class DatumPlane : Element
    {
        protected DatumPlane() { }
    }

    public class Group : Element { protected Group() { } }
    public class Sketch : Element { protected Sketch() { } }
    public class Opening : Element { protected Opening() { } }
    public partial class PropertySetElement : Element { protected PropertySetElement() { } }
    public class BasePoint : Element { protected BasePoint() { } }
    public class InternalOrigin : Element { protected InternalOrigin() { } }
    public class AreaScheme : Element { protected AreaScheme() { } }
    public class ColorFillScheme : Element { protected ColorFillScheme() { } }
    public class SunAndShadowSettings : Element { protected SunAndShadowSettings() { } }
    public class LinePatternElement : Element { protected LinePatternElement() { } }
    public class ImageInstance : Element { protected ImageInstance() { } }
    public class GenericForm : Element { protected GenericForm() { } }
    public class GeomCombination : Element { protected GeomCombination() { } }
    public class RoofBase : HostObject { protected RoofBase() { } }

    public enum WallSweepType { Sweep, Reveal }

    public class WallSweepInfo
    {
        internal WallSweepInfo(WallSweepType wallSweepType) { WallSweepType = wallSweepType; }
        public WallSweepType WallSweepType { get; }
    }

    // a sweep or a reveal ("sweepType" in its data)
    public class WallSweep : HostObject
    {
        protected WallSweep() { }
        public WallSweepInfo GetWallSweepInfo() => new WallSweepInfo((string)Data["sweepType"] == "Reveal" ? WallSweepType.Reveal : WallSweepType.Sweep);
    }

    public enum SpatialElementBoundaryLocation { Finish, Center }

    public class SpatialElementBoundaryOptions : IDisposable
    {
        public SpatialElementBoundaryLocation SpatialElementBoundaryLocation { get; set; } = SpatialElementBoundaryLocation.Finish;
        public void Dispose() { }
    }

    public class BoundarySegment
    {
        private readonly Curve _curve;
        internal BoundarySegment(Curve curve) { _curve = curve; }
        public Curve GetCurve() => _curve;
    }

    public partial class SpatialElement
    {
        // no walls are traced: the one boundary loop is the element's box outline, counter-clockwise at its base
        public IList<IList<BoundarySegment>> GetBoundarySegments(SpatialElementBoundaryOptions options)
        {
            // The options are ignored, so Finish and Center give the same loop; Revit places the
            // boundary at the wall finish or the wall center by them.
            var loops = new List<IList<BoundarySegment>>();
            if (StoredBox == null || Area <= 0) return loops;
            XYZ min = StoredBox.Min, max = StoredBox.Max;
            var corners = new[] { min, new XYZ(max.X, min.Y, min.Z), new XYZ(max.X, max.Y, min.Z), new XYZ(min.X, max.Y, min.Z) };
            loops.Add(corners.Select((c, i) => new BoundarySegment(Line.CreateBound(c, corners[(i + 1) % 4]))).ToList());
            return loops;
        }
    }

    // joins are kept in the model file: an element lists the elements it cuts in its "joined" data; a solid that cuts
    // another lists it in "solidCuts"
    public static class JoinGeometryUtils
    {
        public static ICollection<ElementId> GetJoinedElements(Document document, Element element) =>
            document.ElementsById.Values.Where(e => e.Id != element.Id && (Lists(element, "joined", e.Id) || Lists(e, "joined", element.Id))).Select(e => e.Id).ToList();

        public static bool IsCuttingElementInJoin(Document document, Element element1, Element element2) => Lists(element1, "joined", element2.Id);

        internal static bool Lists(Element element, string key, ElementId id) => (element.Data[key] as JArray)?.Any(t => (long)t == id.Value) ?? false;
    }

    public static class SolidSolidCutUtils
    {
        public static ICollection<ElementId> GetCuttingSolids(Element element) =>
            element.Document.ElementsById.Values.Where(e => JoinGeometryUtils.Lists(e, "solidCuts", element.Id)).Select(e => e.Id).ToList();
    }

    public static class NamingUtils
    {
        private const string Prohibited = "\\:{}[]|;<>?`~";

        public static bool IsValidName(string name) =>
            !string.IsNullOrWhiteSpace(name) && !name.Any(c => char.IsControl(c) || Prohibited.IndexOf(c) >= 0);
    }

    public partial class ModelPath
    {
        // only cloud models carry these; a file path has none
        internal Guid ProjectGuid = Guid.Empty, ModelGuid = Guid.Empty;
        public Guid GetProjectGUID() => ProjectGuid;
        public Guid GetModelGUID() => ModelGuid;
    }

    public partial class DWGExportOptions
    {
        public bool HideUnreferenceViewTags { get; set; }
        public bool HideReferencePlane { get; set; }
        public bool HideScopeBox { get; set; }
    }

    public partial class CurveLoop : IDisposable
    {
        public void Dispose() { }
    }

    public partial class View
    {
        // browsers, templates and sheets are not duplicated; dependents are for plans, elevations and sections only
        public bool CanViewBeDuplicated(ViewDuplicateOption duplicateOption)
        {
            if (IsTemplate) return false;
            switch (ViewType)
            {
                case ViewType.FloorPlan: case ViewType.CeilingPlan: case ViewType.EngineeringPlan: case ViewType.AreaPlan:
                case ViewType.Elevation: case ViewType.Section: case ViewType.Detail:
                    return true;
                case ViewType.ThreeD: case ViewType.DraftingView: case ViewType.Legend:
                    return duplicateOption != ViewDuplicateOption.AsDependent;
                case ViewType.Schedule: case ViewType.PanelSchedule:
                    return duplicateOption == ViewDuplicateOption.Duplicate;
                default:
                    return false;
            }
        }
    }

    public partial class Material
    {
        public int Shininess { get => (int?)Data["shininess"] ?? 0; set => Data["shininess"] = value; }
        public int Smoothness { get => (int?)Data["smoothness"] ?? 0; set => Data["smoothness"] = value; }
        public ElementId StructuralAssetId { get => ModelJson.ReadId(Data["structuralAsset"]); set => Data["structuralAsset"] = value.Value; }
    }

    public enum StructuralAssetClass { Undefined, Concrete }

    public class StructuralAsset
    {
        internal StructuralAsset(StructuralAssetClass structuralAssetClass) { StructuralAssetClass = structuralAssetClass; }
        public StructuralAssetClass StructuralAssetClass { get; }
    }

    public partial class PropertySetElement
    {
        // the asset's class is "assetClass" in the element's data
        public StructuralAsset GetStructuralAsset() =>
            new StructuralAsset(Enum.TryParse((string)Data["assetClass"], out StructuralAssetClass c) ? c : StructuralAssetClass.Undefined);
    }

    public enum AssemblyDetailViewOrientation { ElevationTop, ElevationFront, ElevationRight }

    // assembly views are ordinary views tied to the assembly ("assembly" in their data), framed on its members
    public static class AssemblyViewUtils
    {
        public static ViewSheet CreateSheet(Document document, ElementId assemblyInstanceId, ElementId titleBlockId)
        {
            var assembly = Assembly(document, assemblyInstanceId);
            var sheet = ViewSheet.Create(document, titleBlockId);
            sheet.Name = assembly.Name;
            sheet.Data["assembly"] = assembly.Id.Value;
            return sheet;
        }

        public static View3D Create3DOrthographic(Document document, ElementId assemblyInstanceId)
        {
            var assembly = Assembly(document, assemblyInstanceId);
            var view = View3D.CreateIsometric(document, ElementId.InvalidElementId);
            view.Name = assembly.Name + " - 3D Ortho";
            view.Data["assembly"] = assembly.Id.Value;
            return view;
        }

        // a section through the members' box, looking down, from the front (towards +Y) or from the right (towards -X)
        public static ViewSection CreateDetailSection(Document document, ElementId assemblyInstanceId, AssemblyDetailViewOrientation viewOrientation)
        {
            var assembly = Assembly(document, assemblyInstanceId);
            var boxes = assembly.GetMemberIds().Select(id => document.GetElement(id)?.get_BoundingBox(null)).Where(b => b != null).ToList();
            if (boxes.Count == 0) throw new Exceptions.ArgumentException("The assembly's members have no extent to frame.");
            XYZ min = new XYZ(boxes.Min(b => b.Min.X), boxes.Min(b => b.Min.Y), boxes.Min(b => b.Min.Z));
            XYZ max = new XYZ(boxes.Max(b => b.Max.X), boxes.Max(b => b.Max.Y), boxes.Max(b => b.Max.Z));
            XYZ up = viewOrientation == AssemblyDetailViewOrientation.ElevationTop ? XYZ.BasisY : XYZ.BasisZ;
            XYZ towardsViewer = viewOrientation == AssemblyDetailViewOrientation.ElevationTop ? XYZ.BasisZ
                : viewOrientation == AssemblyDetailViewOrientation.ElevationFront ? XYZ.BasisY.Negate() : XYZ.BasisX;
            var t = Transform.Identity;
            t.Origin = (min + max) / 2;
            t.BasisY = up;
            t.BasisZ = towardsViewer;
            t.BasisX = up.CrossProduct(towardsViewer);
            XYZ half = (max - min) / 2;
            XYZ extent = new XYZ(Math.Abs(half.DotProduct(t.BasisX)), Math.Abs(half.DotProduct(t.BasisY)), Math.Abs(half.DotProduct(t.BasisZ)));
            var section = ViewSection.CreateSection(document, ElementId.InvalidElementId, new BoundingBoxXYZ { Transform = t, Min = extent.Negate(), Max = extent });
            section.Data["viewType"] = ViewType.Detail.ToString();
            section.Name = assembly.Name + " - Detail Section " + viewOrientation.ToString().Replace("Elevation", "");
            section.Data["assembly"] = assembly.Id.Value;
            return section;
        }

        public static ViewSchedule CreatePartList(Document document, ElementId assemblyInstanceId) =>
            AssemblySchedule(document, assemblyInstanceId, ElementId.InvalidElementId, " - Part List");

        public static ViewSchedule CreateSingleCategorySchedule(Document document, ElementId assemblyInstanceId, ElementId scheduleCategoryId) =>
            AssemblySchedule(document, assemblyInstanceId, scheduleCategoryId, " - " + (Category.GetCategory(document, scheduleCategoryId)?.Name ?? "Category") + " Schedule");

        private static ViewSchedule AssemblySchedule(Document document, ElementId assemblyInstanceId, ElementId categoryId, string suffix)
        {
            var assembly = Assembly(document, assemblyInstanceId);
            var schedule = ViewSchedule.CreateSchedule(document, categoryId);
            schedule.Name = assembly.Name + suffix;
            schedule.Data["assembly"] = assembly.Id.Value;
            return schedule;
        }

        private static AssemblyInstance Assembly(Document document, ElementId assemblyInstanceId)
        {
            var assembly = document.GetElement(assemblyInstanceId) as AssemblyInstance;
            if (assembly == null || !assembly.AllowsAssemblyViewCreation()) throw new Exceptions.ArgumentException("The element is not an assembly that views can be made for.");
            return assembly;
        }
    }

    public static class DocumentValidation
    {
        // the project information stays, and an element another user owns cannot be deleted here
        public static bool CanDeleteElement(Document document, ElementId elementId)
        {
            var e = document.GetElement(elementId);
            return e != null && !(e is ProjectInfo) && WorksharingUtils.GetCheckoutStatus(document, elementId) != CheckoutStatus.OwnedByOtherUser;
        }
    }

    public enum ShapeImporterSourceFormat { Auto, Step }

    // no geometry importer comes with the stand-in: the service says so and converts nothing
    public class ShapeImporter : IDisposable
    {
        public ShapeImporterSourceFormat InputFormat { get; set; }
        public static bool IsServiceAvailable() => false;
        public IList<GeometryObject> Convert(Document document, string filename) => throw new Exceptions.InvalidOperationException("The geometry importer is not available.");
        public void Dispose() { }
    }

    public partial class FabricationPart
    {
        public bool IsAPipe() => CategoryKey == BuiltInCategory.OST_FabricationPipework;
    }
}

namespace Autodesk.Revit.ApplicationServices
{
    public partial class Application
    {
        // the journal is the console here
        public void WriteJournalComment(string comment, bool timeStamp) =>
            Console.WriteLine("' " + (timeStamp ? DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss ") : "") + comment);
    }
}
