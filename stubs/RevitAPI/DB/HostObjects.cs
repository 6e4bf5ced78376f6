// Stand-in for the Revit API: walls, floors, ceilings and their types; layers come from the type's data in the model file.
using System;
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json.Linq;

namespace Autodesk.Revit.DB
{
    public enum WallKind { Unknown, Basic, Curtain, Stacked }
    public enum WallLocationLine { WallCenterline, CoreCenterline, FinishFaceExterior, FinishFaceInterior, CoreExterior, CoreInterior }
    public enum ShellLayerType { Exterior, Interior }
    public enum MaterialFunctionAssignment { None, Structure, Substrate, Insulation, Finish1, Finish2, Membrane, StructuralDeck }

    public class HostObject : Element
    {
        protected HostObject() { }
        /// <summary>
        /// All four arguments are ignored in this stub: every family instance whose host or owner
        /// is this element is returned. In Revit these flags decide whether rectangular openings,
        /// shadows and embedded walls are included.
        /// </summary>
        public IList<ElementId> FindInserts(bool addRectOpenings, bool includeShadows, bool includeEmbeddedWalls, bool includeSharedEmbeddedInserts) =>
            Document.ElementsById.Values.Where(e => e.HostIdOrOwner == Id && e is FamilyInstance).Select(e => e.Id).ToList();
    }

    public class HostObjAttributes : ElementType
    {
        protected HostObjAttributes() { }

        public CompoundStructure GetCompoundStructure() =>
            Data["layers"] is JArray layers ? new CompoundStructure(layers.OfType<JObject>().Select(l => new CompoundStructureLayer(l)).ToList(), (int?)Data["coreFirst"] ?? 0, (int?)Data["coreLast"] ?? layers.Count - 1, (int?)Data["variableLayer"] ?? -1) : null;

        public double Width => GetCompoundStructure()?.GetWidth() ?? (double?)Data["width"] ?? 0;
    }

    public partial class WallType : HostObjAttributes
    {
        protected WallType() { }
        public WallKind Kind => Data["kind"] == null ? WallKind.Basic : (WallKind)Enum.Parse(typeof(WallKind), (string)Data["kind"]);
    }

    public class FloorType : HostObjAttributes { protected FloorType() { } }
    public class CeilingType : HostObjAttributes { protected CeilingType() { } }

    public class CompoundStructureLayer
    {
        internal CompoundStructureLayer(JObject data)
        {
            Width = (double?)data["width"] ?? 0;
            MaterialId = ModelJson.ReadId(data["material"]);
            Function = data["function"] == null ? MaterialFunctionAssignment.Structure : (MaterialFunctionAssignment)Enum.Parse(typeof(MaterialFunctionAssignment), (string)data["function"]);
        }
        public double Width { get; set; }
        public ElementId MaterialId { get; set; }
        public MaterialFunctionAssignment Function { get; set; }
    }

    // layers run from the exterior face to the interior face
    public class CompoundStructure : IDisposable
    {
        private readonly List<CompoundStructureLayer> _layers;
        private readonly int _coreFirst, _coreLast;
        internal CompoundStructure(List<CompoundStructureLayer> layers, int coreFirst, int coreLast, int variableLayer)
        {
            _layers = layers; _coreFirst = coreFirst; _coreLast = coreLast; VariableLayerIndex = variableLayer;
        }

        // the model file gives layers only, never vertical regions; a layer may vary in thickness ("variableLayer")
        public bool IsVerticallyCompound => false;
        public int VariableLayerIndex { get; }
        public void Dispose() { }

        public IList<CompoundStructureLayer> GetLayers() => _layers.ToList();
        public int LayerCount => _layers.Count;
        public int GetFirstCoreLayerIndex() => _coreFirst;
        public int GetLastCoreLayerIndex() => _coreLast;
        public double GetWidth() => _layers.Sum(l => l.Width);
        public double GetLayerWidth(int index) => _layers[index].Width;

        // offset of the location line from the wall centreline, positive towards the exterior
        public double GetOffsetForLocationLine(WallLocationLine locationLine)
        {
            double half = GetWidth() / 2;
            double coreExterior = half - _layers.Take(_coreFirst).Sum(l => l.Width);
            double coreInterior = -half + _layers.Skip(_coreLast + 1).Sum(l => l.Width);
            switch (locationLine)
            {
                case WallLocationLine.FinishFaceExterior: return half;
                case WallLocationLine.FinishFaceInterior: return -half;
                case WallLocationLine.CoreExterior: return coreExterior;
                case WallLocationLine.CoreInterior: return coreInterior;
                case WallLocationLine.CoreCenterline: return (coreExterior + coreInterior) / 2;
                default: return 0;
            }
        }
    }

    public partial class Wall : HostObject
    {
        protected Wall() { }

        public WallType WallType => Document.GetElement(GetTypeId()) as WallType;
        public double Width => WallType?.Width ?? (double?)Data["width"] ?? 0;
        public bool Flipped => (bool?)Data["flipped"] ?? false;
        public double Height => ParameterTable.TryGetValue("WALL_USER_HEIGHT_PARAM", out var p) ? p.AsDouble() : (double?)Data["height"] ?? 10;
        private Curve Path => (Location as LocationCurve)?.Curve;
        private double BaseZ => (Document.GetElement(LevelId) as Level)?.Elevation ?? Path?.GetEndPoint(0).Z ?? 0;

        // the exterior side, to the right of the location line walking from start to end
        public XYZ Orientation
        {
            get
            {
                var d = Path?.ComputeDerivatives(0.5, true).BasisX.Normalize() ?? XYZ.BasisX;
                var o = d.CrossProduct(XYZ.BasisZ).Normalize();
                return Flipped ? o.Negate() : o;
            }
        }

        public void Flip() => Data["flipped"] = !Flipped;

        public static Wall Create(Document document, Curve curve, ElementId levelId, bool structural)
        {
            // This stub takes the first wall type it finds in the document and ignores the
            // structural flag. Revit uses the default wall type and sets the wall's structural
            // usage from that flag.
            var type = document.ElementsById.Values.OfType<WallType>().FirstOrDefault();
            var wall = document.NewElement<Wall>(BuiltInCategory.OST_Walls, type?.Name ?? "Wall");
            if (type != null) wall.ChangeTypeId(type.Id);
            wall.LevelId = levelId;
            wall.Location = new LocationCurve { Owner = wall, Curve = curve };
            return wall;
        }

        public override BoundingBoxXYZ get_BoundingBox(View view)
        {
            if (StoredBox != null || Path == null) return base.get_BoundingBox(view);
            XYZ side = Orientation * (Width / 2);
            var points = Path.Tessellate().SelectMany(p => new[] { p + side, p - side }).ToList();
            return new BoundingBoxXYZ
            {
                Min = new XYZ(points.Min(p => p.X), points.Min(p => p.Y), BaseZ),
                Max = new XYZ(points.Max(p => p.X), points.Max(p => p.Y), BaseZ + Height)
            };
        }

        public override GeometryElement get_Geometry(Options options)
        {
            if (!(Path is Line line)) return base.get_Geometry(options);
            XYZ side = Orientation * (Width / 2);
            XYZ a = new XYZ(line.GetEndPoint(0).X, line.GetEndPoint(0).Y, BaseZ), b = new XYZ(line.GetEndPoint(1).X, line.GetEndPoint(1).Y, BaseZ);
            var loop = CurveLoop.Create(new List<Curve> { Line.CreateBound(a + side, b + side), Line.CreateBound(b + side, b - side), Line.CreateBound(b - side, a - side), Line.CreateBound(a - side, a + side) });
            var solid = GeometryCreationUtilities.CreateExtrusionGeometry(new List<CurveLoop> { loop }, XYZ.BasisZ, Height);
            solid.Owner = Id;
            if (!options.IncludeNonVisibleObjects) return new GeometryElement(new List<GeometryObject> { solid });
            // the non-visible location line at the wall's base, carrying the wall's centerline reference
            var path = Line.CreateBound(a, b);
            if (options.ComputeReferences) path.Reference = new Reference(Id, "centerline");
            return new GeometryElement(new List<GeometryObject> { solid, path });
        }

        internal Reference SideFace(ShellLayerType side)
        {
            XYZ mid = Path.Evaluate(0.5, true);
            XYZ normal = side == ShellLayerType.Exterior ? Orientation : Orientation.Negate();
            return new Reference(Id, "side:" + side) { GlobalPoint = new XYZ(mid.X, mid.Y, BaseZ + Height / 2) + normal * (Width / 2) };
        }
    }

    public static class HostObjectUtils
    {
        public static IList<Reference> GetSideFaces(HostObject hostObject, ShellLayerType side) =>
            hostObject is Wall wall && wall.Location is LocationCurve ? new List<Reference> { wall.SideFace(side) } : new List<Reference>();
    }

    public class Floor : HostObject
    {
        protected Floor() { }
        public FloorType FloorType => Document.GetElement(GetTypeId()) as FloorType;
    }

    public class Ceiling : HostObject
    {
        protected Ceiling() { }
    }

    public partial class Material : Element
    {
        protected Material() { }

        public Color Color
        {
            get { var c = Data["color"] as JArray; return c == null ? new Color(128, 128, 128) : new Color((byte)c[0], (byte)c[1], (byte)c[2]); }
            set => Data["color"] = new JArray(value.Red, value.Green, value.Blue);
        }
        public int Transparency { get => (int?)Data["transparency"] ?? 0; set => Data["transparency"] = value; }
        public string MaterialClass { get => (string)Data["class"] ?? ""; set => Data["class"] = value; }
        public string MaterialCategory { get => (string)Data["materialCategory"] ?? ""; set => Data["materialCategory"] = value; }

        public static ElementId Create(Document document, string name)
        {
            if (document.ElementsById.Values.OfType<Material>().Any(m => m.Name == name)) throw new Exceptions.ArgumentException("A material with this name exists.");
            return document.NewElement<Material>(BuiltInCategory.INVALID, name).Id;
        }
    }
}
