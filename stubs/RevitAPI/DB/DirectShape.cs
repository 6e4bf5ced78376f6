// Stand-in for the Revit API: direct shapes keep the geometry given to them (solids, meshes, lines) in the model file.
using System;
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json.Linq;

namespace Autodesk.Revit.DB
{
    internal static class ShapeJson
    {
        public static JArray Write(IEnumerable<GeometryObject> geometry)
        {
            var shape = new JArray();
            foreach (var g in geometry)
            {
                if (g is Solid s) shape.Add(new JObject { ["solid"] = Polygons(s.Polygons) });
                else if (g is Mesh m) shape.Add(new JObject { ["mesh"] = Polygons(m.Triangles.Select(t => t.ToList())) });
                else if (g is Line l) shape.Add(new JObject { ["line"] = new JArray(ModelJson.WriteXYZ(l.GetEndPoint(0)), ModelJson.WriteXYZ(l.GetEndPoint(1))) });
                else if (g is Curve c) shape.Add(new JObject { ["polyline"] = new JArray(c.Tessellate().Select(ModelJson.WriteXYZ)) });
                else if (g is GeometryInstance gi) foreach (var o in Write(gi.GetInstanceGeometry())) shape.Add(o);
            }
            return shape;
        }

        private static JArray Polygons(IEnumerable<List<XYZ>> polygons) => new JArray(polygons.Select(p => new JArray(p.Select(ModelJson.WriteXYZ))));

        public static List<GeometryObject> Read(JArray shape, Transform t, ElementId owner)
        {
            var list = new List<GeometryObject>();
            foreach (JObject o in shape ?? new JArray())
            {
                Func<JToken, List<List<XYZ>>> polygons = a => a.Select(p => p.Select(x => t.OfPoint(ModelJson.ReadXYZ(x))).ToList()).ToList();
                if (o["solid"] != null) list.Add(new Solid(polygons(o["solid"])) { Owner = owner });
                else if (o["mesh"] != null) list.Add(new Mesh(polygons(o["mesh"]).Select(p => p.ToArray()).ToList()));
                else if (o["line"] != null) list.Add(Line.CreateBound(t.OfPoint(ModelJson.ReadXYZ(o["line"][0])), t.OfPoint(ModelJson.ReadXYZ(o["line"][1]))));
                else if (o["polyline"] is JArray pl)
                    for (int i = 0; i + 1 < pl.Count; i++) list.Add(Line.CreateBound(t.OfPoint(ModelJson.ReadXYZ(pl[i])), t.OfPoint(ModelJson.ReadXYZ(pl[i + 1]))));
            }
            return list;
        }

        public static BoundingBoxXYZ Box(JArray shape)
        {
            var points = new List<XYZ>();
            Action<JToken> collect = null;
            collect = token =>
            {
                if (token is JArray a && a.Count == 3 && a[0].Type != JTokenType.Array && a[0].Type != JTokenType.Object) points.Add(ModelJson.ReadXYZ(a));
                else foreach (var child in token.Children()) collect(child);
            };
            collect(shape ?? new JArray());
            if (points.Count == 0) return null;
            return new BoundingBoxXYZ
            {
                Min = new XYZ(points.Min(p => p.X), points.Min(p => p.Y), points.Min(p => p.Z)),
                Max = new XYZ(points.Max(p => p.X), points.Max(p => p.Y), points.Max(p => p.Z))
            };
        }
    }

    public partial class DirectShape : Element
    {
        protected DirectShape() { }

        public string ApplicationId { get => (string)Data["applicationId"] ?? ""; set => Data["applicationId"] = value; }
        public string ApplicationDataId { get => (string)Data["applicationDataId"] ?? ""; set => Data["applicationDataId"] = value; }

        public static DirectShape CreateElement(Document document, ElementId categoryId)
        {
            // The stub accepts any defined BuiltInCategory. Revit accepts only categories that
            // pass its own IsValidCategoryId check, which is limited to top-level model
            // categories, and throws for the rest.
            if (!Enum.IsDefined(typeof(BuiltInCategory), (int)categoryId.Value)) throw new Exceptions.ArgumentException("The category is not valid for a direct shape.");
            return document.NewElement<DirectShape>((BuiltInCategory)(int)categoryId.Value, "");
        }

        public static DirectShape CreateElementInstance(Document document, ElementId typeId, ElementId categoryId, string definitionId, Transform transform)
        {
            var type = document.GetElement(typeId) as DirectShapeType ?? throw new Exceptions.ArgumentException("Not a direct shape type.");
            var shape = CreateElement(document, categoryId);
            shape.ChangeTypeId(typeId);
            shape.Name = type.Name;
            shape.SetShape(ShapeJson.Read(type.Data["shape"] as JArray, transform, shape.Id));
            shape.Data["definitionId"] = definitionId;
            return shape;
        }

        public static IList<GeometryObject> CreateGeometryInstance(Document document, string definitionId, Transform transform)
        {
            var typeId = DirectShapeLibrary.GetDirectShapeLibrary(document).FindDefinitionType(definitionId);
            var type = document.GetElement(typeId) as DirectShapeType ?? throw new Exceptions.ArgumentException("No definition " + definitionId + " in the library.");
            return ShapeJson.Read(type.Data["shape"] as JArray, transform, ElementId.InvalidElementId);
        }

        /// <summary>
        /// The stub stores the shape without validating it. Revit throws when the geometry fails
        /// IsValidShape.
        /// </summary>
        public void SetShape(IList<GeometryObject> shape) { Data["shape"] = ShapeJson.Write(shape); StoredBox = ShapeJson.Box((JArray)Data["shape"]); }
        /// <summary>
        /// The view type is ignored in this stub, so the shape is stored as for Default. In Revit,
        /// Plan geometry is shown only in plan views.
        /// </summary>
        public void SetShape(IList<GeometryObject> shape, DirectShapeTargetViewType viewType) => SetShape(shape);
        public void AppendShape(IList<GeometryObject> shape)
        {
            var all = Data["shape"] as JArray ?? new JArray();
            foreach (var o in ShapeJson.Write(shape)) all.Add(o);
            Data["shape"] = all;
            StoredBox = ShapeJson.Box(all);
        }

        public void SetName(string name) => Name = name;
        public bool IsValidTypeId(ElementId typeId) => Document.GetElement(typeId) is DirectShapeType t && t.CategoryKey == CategoryKey;
        public void SetTypeId(ElementId typeId) { if (!IsValidTypeId(typeId)) throw new Exceptions.ArgumentException("The type is not valid for this shape."); ChangeTypeId(typeId); }
        public bool IsValidShape(IList<GeometryObject> shape) => shape.All(g => g is Solid || g is Mesh || g is Curve || g is GeometryInstance);
        /// <summary>
        /// Like CreateElement, the stub accepts any defined BuiltInCategory here. Revit returns
        /// true only for top-level model categories.
        /// </summary>
        public static bool IsValidCategoryId(ElementId categoryId, Document document) => Enum.IsDefined(typeof(BuiltInCategory), (int)categoryId.Value);

        public override GeometryElement get_Geometry(Options options) => new GeometryElement(ShapeJson.Read(Data["shape"] as JArray, Transform.Identity, Id));
    }

    public enum DirectShapeTargetViewType { Default, Plan }

    public partial class DirectShapeType : ElementType
    {
        protected DirectShapeType() { }

        public static DirectShapeType Create(Document document, string name, ElementId categoryId) =>
            document.NewElement<DirectShapeType>((BuiltInCategory)(int)categoryId.Value, name);

        public void SetShape(IList<GeometryObject> shape) { Data["shape"] = ShapeJson.Write(shape); StoredBox = ShapeJson.Box((JArray)Data["shape"]); }
        public void SetFamilyName(string name) => Data["familyName"] = name;
        public override GeometryElement get_Geometry(Options options) => new GeometryElement(ShapeJson.Read(Data["shape"] as JArray, Transform.Identity, Id));
    }

    // definition id -> direct shape type, kept with the document
    public class DirectShapeLibrary
    {
        private readonly Document _document;
        private DirectShapeLibrary(Document document) { _document = document; }
        private JObject Map => _document.Info["directShapeLibrary"] as JObject ?? (JObject)(_document.Info["directShapeLibrary"] = new JObject());

        public static DirectShapeLibrary GetDirectShapeLibrary(Document document) => new DirectShapeLibrary(document);
        public void AddDefinitionType(string id, ElementId typeId) => Map[id] = typeId.Value;
        public ElementId FindDefinitionType(string id) => Map[id] == null ? ElementId.InvalidElementId : new ElementId((long)Map[id]);
        public bool ContainsType(string id) => Map[id] != null && _document.GetElement(FindDefinitionType(id)) != null;
        public void Reset() => _document.Info.Remove("directShapeLibrary");
    }

    public enum TessellatedShapeBuilderTarget { AnyGeometry, Solid, Mesh }
    public enum TessellatedShapeBuilderFallback { Mesh, Abort, Salvage }
    public enum TessellatedShapeBuilderOutcome { Nothing, Mesh, Solid, SolidOrMesh }

    public class TessellatedFace
    {
        /// <summary>
        /// The material id is kept here but never used by Build, whereas Revit applies each face's
        /// material to the built geometry.
        /// </summary>
        public TessellatedFace(IList<XYZ> outerLoop, ElementId materialId) { Loop = outerLoop.ToList(); MaterialId = materialId; }
        internal List<XYZ> Loop;
        internal ElementId MaterialId;
    }

    // faces that close up (every edge used twice) make a solid, otherwise a mesh
    public class TessellatedShapeBuilder
    {
        private readonly List<List<XYZ>> _faces = new List<List<XYZ>>();
        private bool _open;
        private TessellatedShapeBuilderResult _result;

        public TessellatedShapeBuilderTarget Target { get; set; } = TessellatedShapeBuilderTarget.AnyGeometry;
        public TessellatedShapeBuilderFallback Fallback { get; set; } = TessellatedShapeBuilderFallback.Mesh;
        public ElementId GraphicsStyleId { get; set; } = ElementId.InvalidElementId;

        /// <summary>
        /// The isSolid flag is ignored in this stub, and whether the result is a solid is judged
        /// only from edge use in Build.
        /// </summary>
        public void OpenConnectedFaceSet(bool isSolid) { _open = true; }
        public void CloseConnectedFaceSet() { _open = false; }

        public void AddFace(TessellatedFace face)
        {
            if (!_open) throw new Exceptions.InvalidOperationException("No face set is open.");
            if (face.Loop.Count < 3 || PlanarFace.PolygonArea(face.Loop) < 1e-12) throw new Exceptions.ArgumentException("The face is degenerate.");
            _faces.Add(face.Loop);
        }

        /// <summary>
        /// GraphicsStyleId is never applied to the built objects, unlike in Revit. An open face set
        /// with Target Solid gives Nothing under both Abort and Salvage here, while Revit's Salvage
        /// returns whatever geometry it can recover.
        /// </summary>
        public void Build()
        {
            var edges = new Dictionary<string, int>();
            foreach (var f in _faces)
                for (int i = 0; i < f.Count; i++)
                {
                    XYZ a = f[i], b = f[(i + 1) % f.Count];
                    string key = string.CompareOrdinal(a.ToString(), b.ToString()) < 0 ? a + "|" + b : b + "|" + a;
                    edges[key] = edges.TryGetValue(key, out var n) ? n + 1 : 1;
                }
            bool closed = _faces.Count > 0 && edges.Values.All(n => n == 2);
            var objects = new List<GeometryObject>();
            var outcome = TessellatedShapeBuilderOutcome.Nothing;
            if (closed && Target != TessellatedShapeBuilderTarget.Mesh) { objects.Add(new Solid(_faces)); outcome = TessellatedShapeBuilderOutcome.Solid; }
            else if (_faces.Count > 0 && (Target == TessellatedShapeBuilderTarget.Mesh || Fallback == TessellatedShapeBuilderFallback.Mesh || Target == TessellatedShapeBuilderTarget.AnyGeometry))
            {
                objects.Add(new Mesh(_faces.SelectMany(f => Enumerable.Range(1, f.Count - 2).Select(i => new[] { f[0], f[i], f[i + 1] })).ToList()));
                outcome = TessellatedShapeBuilderOutcome.Mesh;
            }
            _result = new TessellatedShapeBuilderResult(objects, outcome);
        }

        public TessellatedShapeBuilderResult GetBuildResult() => _result ?? throw new Exceptions.InvalidOperationException("Build has not been called.");
        public void Clear() { _faces.Clear(); _result = null; }
    }

    public class TessellatedShapeBuilderResult
    {
        private readonly IList<GeometryObject> _objects;
        internal TessellatedShapeBuilderResult(IList<GeometryObject> objects, TessellatedShapeBuilderOutcome outcome) { _objects = objects; Outcome = outcome; }
        public TessellatedShapeBuilderOutcome Outcome { get; }
        public bool AreObjectsAvailable => _objects.Count > 0;
        public IList<GeometryObject> GetGeometricalObjects() => new List<GeometryObject>(_objects);
    }
}
