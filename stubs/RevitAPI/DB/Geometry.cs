// Stand-in for the Revit API: geometry. A solid is a closed set of planar polygon faces; no rendering.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;

namespace Autodesk.Revit.DB
{
    public enum ViewDetailLevel { Undefined, Coarse, Medium, Fine }

    public partial class Options
    {
        public bool ComputeReferences { get; set; }
        public bool IncludeNonVisibleObjects { get; set; }
        public ViewDetailLevel DetailLevel { get; set; } = ViewDetailLevel.Medium;
        public View View { get; set; }
    }

    public abstract class GeometryObject : IDisposable
    {
        public ElementId GraphicsStyleId { get; internal set; } = ElementId.InvalidElementId;
        /// <summary>
        /// In this stub Visibility is a bool fixed at true and IsElementGeometry is always true. In
        /// Revit, Visibility is an enum value and IsElementGeometry reports whether the object was
        /// obtained directly from an element.
        /// </summary>
        public bool Visibility => true;
        public bool IsElementGeometry => true;
        public void Dispose() { }
    }

    public class GeometryElement : GeometryObject, IEnumerable<GeometryObject>
    {
        private readonly List<GeometryObject> _items;
        internal GeometryElement(IEnumerable<GeometryObject> items) { _items = items.ToList(); }


        public GeometryElement GetTransformed(Transform transform) => new GeometryElement(_items.Select(o => Transformed(o, transform)));

        internal static GeometryObject Transformed(GeometryObject o, Transform transform)
        {
            if (o is Solid s) return SolidUtils.CreateTransformed(s, transform);
            if (o is Curve c) return c.CreateTransformed(transform);
            if (o is GeometryInstance g) return new GeometryInstance(g.Symbol, transform.Multiply(g.Transform));
            return o;
        }

        /// <summary>
        /// Only Solid items held directly in this element contribute to the box, and the result is
        /// null when there are none. Curves and geometry instances are skipped, unlike Revit, which
        /// bounds all of the element's geometry.
        /// </summary>
        public BoundingBoxXYZ GetBoundingBox()
        {
            var boxes = _items.OfType<Solid>().Select(s => s.GetBoundingBox()).Where(b => b != null).ToList();
            if (boxes.Count == 0) return null;
            return new BoundingBoxXYZ
            {
                Min = new XYZ(boxes.Min(b => b.Min.X), boxes.Min(b => b.Min.Y), boxes.Min(b => b.Min.Z)),
                Max = new XYZ(boxes.Max(b => b.Max.X), boxes.Max(b => b.Max.Y), boxes.Max(b => b.Max.Z))
            };
        }

        public IEnumerator<GeometryObject> GetEnumerator() => _items.GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }

    public partial class GeometryInstance : GeometryObject
    {
        internal GeometryInstance(GeometryElement symbol, Transform transform) { Symbol = symbol; Transform = transform; }
        internal GeometryElement Symbol;
        public Transform Transform { get; }
        public GeometryElement GetSymbolGeometry() => Symbol;
        public GeometryElement GetSymbolGeometry(Transform transform) => new GeometryElement(Symbol.Select(o => GeometryElement.Transformed(o, transform)));
        public GeometryElement GetInstanceGeometry() => GetSymbolGeometry(Transform);
        public GeometryElement GetInstanceGeometry(Transform transform) => GetSymbolGeometry(transform.Multiply(Transform));
    }

    public class Solid : GeometryObject
    {
        // each face is one outer polygon, counter-clockwise seen from outside
        internal readonly List<List<XYZ>> Polygons;
        internal ElementId Owner = ElementId.InvalidElementId;

        internal Solid(IEnumerable<List<XYZ>> polygons) { Polygons = polygons.Where(p => p.Count >= 3).ToList(); }

        internal static Solid CreateBox(XYZ min, XYZ max, ElementId owner)
        {
            XYZ[] c =
            {
                new XYZ(min.X, min.Y, min.Z), new XYZ(max.X, min.Y, min.Z), new XYZ(max.X, max.Y, min.Z), new XYZ(min.X, max.Y, min.Z),
                new XYZ(min.X, min.Y, max.Z), new XYZ(max.X, min.Y, max.Z), new XYZ(max.X, max.Y, max.Z), new XYZ(min.X, max.Y, max.Z)
            };
            int[][] faces = { new[] { 0, 3, 2, 1 }, new[] { 4, 5, 6, 7 }, new[] { 0, 1, 5, 4 }, new[] { 1, 2, 6, 5 }, new[] { 2, 3, 7, 6 }, new[] { 3, 0, 4, 7 } };
            return new Solid(faces.Select(f => f.Select(i => c[i]).ToList())) { Owner = owner };
        }

        public FaceArray Faces
        {
            get
            {
                var faces = new FaceArray();
                for (int i = 0; i < Polygons.Count; i++) faces.Append(new PlanarFace(Polygons[i], new Reference(Owner, "face:" + i)));
                return faces;
            }
        }

        public EdgeArray Edges
        {
            get
            {
                var edges = new EdgeArray();
                var seen = new HashSet<string>();
                foreach (var p in Polygons)
                    for (int i = 0; i < p.Count; i++)
                    {
                        XYZ a = p[i], b = p[(i + 1) % p.Count];
                        string key = Key(a, b), back = Key(b, a);
                        if (a.DistanceTo(b) < 1e-9 || seen.Contains(back)) continue;
                        seen.Add(key);
                        edges.Append(new Edge(Line.CreateBound(a, b), new Reference(Owner, "edge:" + edges.Size)));
                    }
                return edges;
            }
        }

        private static string Key(XYZ a, XYZ b) => a.ToString() + b.ToString();

        public double Volume
        {
            get
            {
                // divergence theorem over fan triangles
                double v = 0;
                foreach (var p in Polygons)
                    for (int i = 1; i + 1 < p.Count; i++) v += p[0].DotProduct(p[i].CrossProduct(p[i + 1])) / 6.0;
                return Math.Abs(v);
            }
        }

        public double SurfaceArea => Polygons.Sum(p => PlanarFace.PolygonArea(p));

        public XYZ ComputeCentroid()
        {
            double v = 0; XYZ sum = XYZ.Zero;
            foreach (var p in Polygons)
                for (int i = 1; i + 1 < p.Count; i++)
                {
                    double tv = p[0].DotProduct(p[i].CrossProduct(p[i + 1])) / 6.0;
                    v += tv;
                    sum = sum + (p[0] + p[i] + p[i + 1]) * (tv / 4.0);
                }
            return Math.Abs(v) < 1e-12 ? XYZ.Zero : sum / v;
        }

        public BoundingBoxXYZ GetBoundingBox()
        {
            var points = Polygons.SelectMany(p => p).ToList();
            if (points.Count == 0) return null;
            return new BoundingBoxXYZ
            {
                Min = new XYZ(points.Min(p => p.X), points.Min(p => p.Y), points.Min(p => p.Z)),
                Max = new XYZ(points.Max(p => p.X), points.Max(p => p.Y), points.Max(p => p.Z))
            };
        }

        /// <summary>
        /// options.ResultType is ignored in this stub, so the inside segments come back even for
        /// CurveSegmentsOutside. Revit returns the outside segments for that mode.
        /// </summary>
        public SolidCurveIntersection IntersectWithCurve(Curve curve, SolidCurveIntersectionOptions options)
        {
            // parts of the curve inside the solid, found by sampling
            var result = new SolidCurveIntersection();
            IList<XYZ> points = curve.Tessellate();
            var samples = new List<XYZ>();
            for (int i = 0; i + 1 < points.Count; i++)
                for (int k = 0; k < 50; k++) samples.Add(points[i] + (points[i + 1] - points[i]) * (k / 50.0));
            samples.Add(points[points.Count - 1]);
            XYZ start = null, last = null;
            foreach (var s in samples)
            {
                bool inside = Contains(s);
                if (inside && start == null) start = s;
                if (!inside && start != null) { if (start.DistanceTo(last) > 1e-6) result.Add(Line.CreateBound(start, last)); start = null; }
                last = s;
            }
            if (start != null && start.DistanceTo(last) > 1e-6) result.Add(Line.CreateBound(start, last));
            return result;
        }

        // ray parity test
        internal bool Contains(XYZ point)
        {
            XYZ dir = new XYZ(0.5773, 0.5774, 0.5775).Normalize();
            int hits = 0;
            foreach (var p in Polygons)
                for (int i = 1; i + 1 < p.Count; i++)
                    if (RayHitsTriangle(point, dir, p[0], p[i], p[i + 1])) hits++;
            return hits % 2 == 1;
        }

        private static bool RayHitsTriangle(XYZ origin, XYZ dir, XYZ a, XYZ b, XYZ c)
        {
            XYZ e1 = b - a, e2 = c - a, h = dir.CrossProduct(e2);
            double det = e1.DotProduct(h);
            if (Math.Abs(det) < 1e-12) return false;
            XYZ s = origin - a;
            double u = s.DotProduct(h) / det;
            if (u < 0 || u > 1) return false;
            XYZ q = s.CrossProduct(e1);
            double v = dir.DotProduct(q) / det;
            if (v < 0 || u + v > 1) return false;
            return e2.DotProduct(q) / det > 1e-12;
        }
    }

    public partial class SolidCurveIntersectionOptions
    {
        public SolidCurveIntersectionMode ResultType { get; set; }
    }

    public enum SolidCurveIntersectionMode { CurveSegmentsInside, CurveSegmentsOutside }

    public partial class SolidCurveIntersection : IEnumerable<Curve>
    {
        private readonly List<Curve> _segments = new List<Curve>();
        internal void Add(Curve c) => _segments.Add(c);
        public int SegmentCount => _segments.Count;
        public Curve GetCurveSegment(int index) => _segments[index];
        public IEnumerator<Curve> GetEnumerator() => _segments.GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }

    public abstract partial class Face : GeometryObject
    {
        public Reference Reference { get; internal set; }
        public abstract double Area { get; }
        public abstract Mesh Triangulate();
        /// <summary>
        /// levelOfDetail is ignored in this stub and the same fan triangulation is returned. In
        /// Revit, values from 0 to 1 choose coarser or finer meshes.
        /// </summary>
        public Mesh Triangulate(double levelOfDetail) => Triangulate();
        public abstract XYZ ComputeNormal(UV point);
        public abstract XYZ Evaluate(UV point);
        public abstract IntersectionResult Project(XYZ point);
        public abstract EdgeArrayArray EdgeLoops { get; }
        public virtual bool IsInside(UV point) => false;
    }

    public partial class PlanarFace : Face
    {
        private readonly List<XYZ> _points;

        internal PlanarFace(List<XYZ> points, Reference reference)
        {
            _points = points; Reference = reference;
            XYZ n = XYZ.Zero;
            for (int i = 0; i < points.Count; i++) n = n + points[i].CrossProduct(points[(i + 1) % points.Count]);
            FaceNormal = n.Normalize();
            Origin = points[0];
            XVector = (points[1] - points[0]).Normalize();
            YVector = FaceNormal.CrossProduct(XVector).Normalize();
        }

        public XYZ FaceNormal { get; }
        public XYZ Origin { get; }
        public XYZ XVector { get; }
        public XYZ YVector { get; }
        public override double Area => PolygonArea(_points);

        internal static double PolygonArea(List<XYZ> p)
        {
            XYZ n = XYZ.Zero;
            for (int i = 0; i < p.Count; i++) n = n + p[i].CrossProduct(p[(i + 1) % p.Count]);
            return n.GetLength() / 2;
        }

        public override Mesh Triangulate()
        {
            var triangles = new List<XYZ[]>();
            for (int i = 1; i + 1 < _points.Count; i++) triangles.Add(new[] { _points[0], _points[i], _points[i + 1] });
            return new Mesh(triangles);
        }

        public override XYZ ComputeNormal(UV point) => FaceNormal;
        public override XYZ Evaluate(UV point) => Origin + XVector * point.U + YVector * point.V;

        /// <summary>
        /// A result is always returned here, even when the foot of the perpendicular lies outside
        /// the polygon. Revit returns null for a point that cannot be projected onto the face.
        /// </summary>
        public override IntersectionResult Project(XYZ point)
        {
            XYZ d = point - Origin;
            double distance = d.DotProduct(FaceNormal);
            XYZ onPlane = point - FaceNormal * distance;
            return new IntersectionResult { XYZPoint = onPlane, UVPoint = new UV(d.DotProduct(XVector), d.DotProduct(YVector)), Distance = Math.Abs(distance) };
        }

        public override EdgeArrayArray EdgeLoops
        {
            get
            {
                var loop = new EdgeArray();
                for (int i = 0; i < _points.Count; i++)
                    if (_points[i].DistanceTo(_points[(i + 1) % _points.Count]) > 1e-9)
                        loop.Append(new Edge(Line.CreateBound(_points[i], _points[(i + 1) % _points.Count]), Reference));
                var loops = new EdgeArrayArray();
                loops.Append(loop);
                return loops;
            }
        }

        public override bool IsInside(UV point)
        {
            // winding test in the face's own plane
            var uv = _points.Select(p => new UV((p - Origin).DotProduct(XVector), (p - Origin).DotProduct(YVector))).ToList();
            bool inside = false;
            for (int i = 0, j = uv.Count - 1; i < uv.Count; j = i++)
                if ((uv[i].V > point.V) != (uv[j].V > point.V) && point.U < (uv[j].U - uv[i].U) * (point.V - uv[i].V) / (uv[j].V - uv[i].V) + uv[i].U) inside = !inside;
            return inside;
        }
    }

    public partial class Edge : GeometryObject
    {
        private readonly Curve _curve;
        internal Edge(Curve curve, Reference reference) { _curve = curve; Reference = reference; }
        public Reference Reference { get; }
        public double ApproximateLength => _curve.Length;
        public Curve AsCurve() => _curve;
        public IList<XYZ> Tessellate() => _curve.Tessellate();
        public XYZ Evaluate(double parameter) => _curve.Evaluate(parameter, true);
    }

    public class FaceArray : IEnumerable<Face>
    {
        private readonly List<Face> _items = new List<Face>();
        public int Size => _items.Count;
        public bool IsEmpty => _items.Count == 0;
        public Face get_Item(int index) => _items[index];
        [System.Runtime.CompilerServices.IndexerName("Items")]
        public Face this[int index] => _items[index];
        public void Append(Face item) => _items.Add(item);
        public IEnumerator<Face> GetEnumerator() => _items.GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }

    public class EdgeArray : IEnumerable<Edge>
    {
        private readonly List<Edge> _items = new List<Edge>();
        public int Size => _items.Count;
        public bool IsEmpty => _items.Count == 0;
        public Edge get_Item(int index) => _items[index];
        [System.Runtime.CompilerServices.IndexerName("Items")]
        public Edge this[int index] => _items[index];
        public void Append(Edge item) => _items.Add(item);
        public IEnumerator<Edge> GetEnumerator() => _items.GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }

    public class EdgeArrayArray : IEnumerable<EdgeArray>
    {
        private readonly List<EdgeArray> _items = new List<EdgeArray>();
        public int Size => _items.Count;
        public bool IsEmpty => _items.Count == 0;
        public EdgeArray get_Item(int index) => _items[index];
        [System.Runtime.CompilerServices.IndexerName("Items")]
        public EdgeArray this[int index] => _items[index];
        public void Append(EdgeArray item) => _items.Add(item);
        public IEnumerator<EdgeArray> GetEnumerator() => _items.GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }

    public partial class Mesh : GeometryObject
    {
        private readonly List<XYZ> _vertices = new List<XYZ>();
        private readonly List<int[]> _triangles = new List<int[]>();

        // shared corners become one vertex
        internal Mesh(List<XYZ[]> triangles)
        {
            foreach (var tri in triangles)
                _triangles.Add(tri.Select(p =>
                {
                    int i = _vertices.FindIndex(v => v.IsAlmostEqualTo(p));
                    if (i < 0) { _vertices.Add(p); i = _vertices.Count - 1; }
                    return i;
                }).ToArray());
        }

        internal IEnumerable<XYZ[]> Triangles => _triangles.Select(t => t.Select(i => _vertices[i]).ToArray());
        public int NumTriangles => _triangles.Count;
        public IList<XYZ> Vertices => _vertices.ToList();
        public MeshTriangle get_Triangle(int index) => new MeshTriangle(_triangles[index], _vertices);
    }

    public partial class MeshTriangle
    {
        private readonly int[] _indices;
        private readonly List<XYZ> _vertices;
        internal MeshTriangle(int[] indices, List<XYZ> vertices) { _indices = indices; _vertices = vertices; }
        public XYZ get_Vertex(int index) => _vertices[_indices[index]];
        public uint get_Index(int index) => (uint)_indices[index];
    }
}
