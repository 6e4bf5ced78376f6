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
            var t = Transform.CreateRotation(XYZ.BasisZ, (Location as LocationPoint)?.Rotation ?? 0);
            t.Origin = (Location as LocationPoint)?.Point ?? XYZ.Zero;
            return t;
        }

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
    public class PropertySetElement : Element { protected PropertySetElement() { } }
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
