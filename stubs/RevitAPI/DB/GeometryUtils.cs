// Stand-in for the Revit API: solid construction, booleans (convex operands, by plane clipping) and element moves.
using System;
using System.Collections.Generic;
using System.Linq;

namespace Autodesk.Revit.DB
{
    public enum BooleanOperationsType { Union, Difference, Intersect }

    public class SolidOptions
    {
        public SolidOptions(ElementId materialId, ElementId graphicsStyleId) { MaterialId = materialId; GraphicsStyleId = graphicsStyleId; }
        public ElementId MaterialId { get; set; }
        public ElementId GraphicsStyleId { get; set; }
    }

    public static class SolidUtils
    {
        public static Solid CreateTransformed(Solid solid, Transform transform) =>
            new Solid(solid.Polygons.Select(p => p.Select(transform.OfPoint).ToList())) { Owner = solid.Owner };

        public static Solid Clone(Solid solid) => CreateTransformed(solid, Transform.Identity);

        // pieces that share no vertex are separate volumes
        public static IList<Solid> SplitVolumes(Solid solid)
        {
            var groups = new List<List<List<XYZ>>>();
            foreach (var p in solid.Polygons)
            {
                var touching = groups.Where(g => g.Any(q => q.Any(a => p.Any(b => a.IsAlmostEqualTo(b, 1e-6))))).ToList();
                var merged = new List<List<XYZ>> { p };
                foreach (var g in touching) { merged.AddRange(g); groups.Remove(g); }
                groups.Add(merged);
            }
            return groups.Select(g => new Solid(g) { Owner = solid.Owner }).ToList();
        }

        public static bool IsValidForTessellation(Solid solid) => solid.Polygons.Count > 0;
    }

    public static partial class GeometryCreationUtilities
    {
        public static Solid CreateExtrusionGeometry(IList<CurveLoop> profileLoops, XYZ extrusionDir, double extrusionDist) =>
            CreateExtrusionGeometry(profileLoops, extrusionDir, extrusionDist, null);

        /// <summary>
        /// Each loop becomes its own closed prism here. Revit instead takes the loops together as
        /// one profile, in which loops lying inside another cut holes, so a profile with holes
        /// comes out here as overlapping solids rather than a hollow one.
        /// </summary>
        public static Solid CreateExtrusionGeometry(IList<CurveLoop> profileLoops, XYZ extrusionDir, double extrusionDist, SolidOptions options)
        {
            if (extrusionDist <= 0) throw new Exceptions.ArgumentException("extrusionDist must be positive.");
            XYZ offset = extrusionDir.Normalize() * extrusionDist;
            var polygons = new List<List<XYZ>>();
            foreach (var loop in profileLoops)
            {
                var ring = new List<XYZ>();
                foreach (var c in loop)
                {
                    var points = c.Tessellate();
                    for (int i = 0; i + 1 < points.Count; i++) ring.Add(points[i]);
                }
                // Having fewer than three tessellated points is the only loop test here. Revit
                // also rejects loops whose curves do not join end to end or do not lie in one
                // plane.
                if (ring.Count < 3) throw new Exceptions.ArgumentException("The profile loop is not closed.");
                // orient the ring so the bottom face looks away from the extrusion
                XYZ n = XYZ.Zero;
                for (int i = 0; i < ring.Count; i++) n = n + ring[i].CrossProduct(ring[(i + 1) % ring.Count]);
                if (n.DotProduct(offset) > 0) ring.Reverse();
                var top = ring.Select(p => p + offset).ToList();
                polygons.Add(ring);
                var topFace = new List<XYZ>(top); topFace.Reverse();
                polygons.Add(topFace);
                for (int i = 0; i < ring.Count; i++)
                {
                    int j = (i + 1) % ring.Count;
                    polygons.Add(new List<XYZ> { ring[j], ring[i], top[i], top[j] });
                }
            }
            return new Solid(polygons);
        }
    }

    public static class BooleanOperationsUtils
    {
        /// <summary>
        /// Each polygon is clipped against the face planes of the other solid, which gives the
        /// right pieces only when that other solid is convex. Revit's own boolean works on any
        /// valid solids, including concave ones.
        /// </summary>
        public static Solid ExecuteBooleanOperation(Solid solid0, Solid solid1, BooleanOperationsType booleanType)
        {
            var a = solid0.Polygons; var b = solid1.Polygons;
            var result = new List<List<XYZ>>();
            switch (booleanType)
            {
                case BooleanOperationsType.Intersect:
                    result.AddRange(a.SelectMany(p => Inside(p, b)));
                    result.AddRange(b.SelectMany(p => Inside(p, a)));
                    break;
                case BooleanOperationsType.Union:
                    result.AddRange(a.SelectMany(p => Outside(p, b)));
                    result.AddRange(b.SelectMany(p => Outside(p, a)));
                    break;
                default:
                    result.AddRange(a.SelectMany(p => Outside(p, b)));
                    result.AddRange(b.SelectMany(p => Inside(p, a)).Select(p => { var r = new List<XYZ>(p); r.Reverse(); return r; }));
                    break;
            }
            return new Solid(result.Where(p => PlanarFace.PolygonArea(p) > 1e-12)) { Owner = solid0.Owner };
        }

        private static IEnumerable<List<XYZ>> Inside(List<XYZ> polygon, List<List<XYZ>> convex)
        {
            var piece = polygon;
            foreach (var face in convex)
            {
                piece = Clip(piece, face, true);
                if (piece.Count < 3) yield break;
            }
            yield return piece;
        }

        private static IEnumerable<List<XYZ>> Outside(List<XYZ> polygon, List<List<XYZ>> convex)
        {
            var rest = polygon;
            foreach (var face in convex)
            {
                var outside = Clip(rest, face, false);
                if (outside.Count >= 3) yield return outside;
                rest = Clip(rest, face, true);
                if (rest.Count < 3) yield break;
            }
        }

        // Sutherland-Hodgman against the face's plane; keepInside keeps the side behind the outward normal
        private static List<XYZ> Clip(List<XYZ> polygon, List<XYZ> face, bool keepInside)
        {
            XYZ n = XYZ.Zero;
            for (int i = 0; i < face.Count; i++) n = n + face[i].CrossProduct(face[(i + 1) % face.Count]);
            n = n.Normalize();
            XYZ o = face[0];
            Func<XYZ, double> side = p => (keepInside ? 1 : -1) * (p - o).DotProduct(n);
            var output = new List<XYZ>();
            for (int i = 0; i < polygon.Count; i++)
            {
                XYZ cur = polygon[i], next = polygon[(i + 1) % polygon.Count];
                double dc = side(cur), dn = side(next);
                if (dc <= 1e-9) output.Add(cur);
                if ((dc < -1e-9 && dn > 1e-9) || (dc > 1e-9 && dn < -1e-9)) output.Add(cur + (next - cur) * (dc / (dc - dn)));
            }
            return output;
        }
    }

    public static class ElementTransformUtils
    {
        public static void MoveElement(Document document, ElementId elementToMove, XYZ translation)
        {
            var e = document.GetElement(elementToMove) ?? throw new Exceptions.ArgumentException("No such element.");
            if (e.Location == null || !e.Location.Move(translation)) e.MoveOwned(Transform.CreateTranslation(translation));
        }

        public static void MoveElements(Document document, ICollection<ElementId> elementsToMove, XYZ translation)
        {
            foreach (var id in elementsToMove) MoveElement(document, id, translation);
        }

        public static void RotateElement(Document document, ElementId elementToRotate, Line axis, double angle)
        {
            var e = document.GetElement(elementToRotate) ?? throw new Exceptions.ArgumentException("No such element.");
            if (e.Location == null || !e.Location.Rotate(axis, angle)) e.MoveOwned(Transform.CreateRotationAtPoint(axis.Direction, angle, axis.Origin));
        }

        public static void RotateElements(Document document, ICollection<ElementId> elementsToRotate, Line axis, double angle)
        {
            foreach (var id in elementsToRotate) RotateElement(document, id, axis, angle);
        }

        public static ICollection<ElementId> CopyElement(Document document, ElementId elementToCopy, XYZ translation) =>
            CopyElements(document, new List<ElementId> { elementToCopy }, translation);

        public static ICollection<ElementId> CopyElements(Document document, ICollection<ElementId> elementsToCopy, XYZ translation)
        {
            var copies = new List<ElementId>();
            foreach (var id in elementsToCopy)
            {
                var copy = document.CopyElement(document.GetElement(id));
                if (!translation.IsZeroLength()) MoveElement(document, copy.Id, translation);
                copies.Add(copy.Id);
            }
            return copies;
        }

        public static ICollection<ElementId> CopyElements(Document sourceDocument, ICollection<ElementId> elementsToCopy, Document destinationDocument, Transform transform, CopyPasteOptions options)
        {
            var copies = new List<ElementId>();
            var clashing = elementsToCopy.Select(sourceDocument.GetElement).OfType<ElementType>()
                .Where(t => destinationDocument.ElementsById.Values.OfType<ElementType>().Any(d => d.Name == t.Name && d.GetType() == t.GetType())).Select(t => t.Id).ToList();
            if (clashing.Count > 0 && options?.Handler != null && options.Handler.OnDuplicateTypeNamesFound(new DuplicateTypeNamesHandlerArgs(destinationDocument, clashing)) == DuplicateTypeAction.Abort)
                throw new Exceptions.OperationCanceledException("Copying was cancelled over duplicate type names.");
            foreach (var id in elementsToCopy)
            {
                var copy = destinationDocument.CopyElement(sourceDocument.GetElement(id));
                if (transform != null && !transform.IsIdentity)
                {
                    var lp = copy.Location as LocationPoint;
                    var lc = copy.Location as LocationCurve;
                    if (lp != null) lp.Point = transform.OfPoint(lp.Point);
                    if (lc != null) lc.Curve = lc.Curve.CreateTransformed(transform);
                    if (lp == null && lc == null) copy.MoveOwned(transform);
                }
                copies.Add(copy.Id);
            }
            return copies;
        }
    }

    public class CopyPasteOptions : IDisposable
    {
        /// <summary>
        /// The body is empty here, whereas in Revit Dispose releases the object's native resources.
        /// </summary>
        public void Dispose() { }
        internal IDuplicateTypeNamesHandler Handler;
        public void SetDuplicateTypeNamesHandler(IDuplicateTypeNamesHandler handler) => Handler = handler;
    }

    public interface IDuplicateTypeNamesHandler
    {
        DuplicateTypeAction OnDuplicateTypeNamesFound(DuplicateTypeNamesHandlerArgs args);
    }

    public class DuplicateTypeNamesHandlerArgs
    {
        internal DuplicateTypeNamesHandlerArgs(Document document, ICollection<ElementId> typeIds) { _document = document; _typeIds = typeIds; }
        private readonly Document _document;
        private readonly ICollection<ElementId> _typeIds;
        public Document GetDocument() => _document;
        public ICollection<ElementId> GetTypeIds() => _typeIds;
    }
}
