using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB;

namespace FentaRel.Services.Hangers
{
    /// <summary>
    /// Materialises a single hanger part as a Revit DirectShape. Geometry is
    /// resolved by <see cref="ShapeLoader"/> (or, for FAB shapes, directly by
    /// the fab pipeline), transformed into the host's coordinate system, and
    /// committed as an element.
    ///
    /// The Application / DataId stamp lets us find and clean up every hanger
    /// we own later without resorting to fragile string matching: any DS
    /// with Application == "FentaRel.DirectShapeHanger" is ours.
    /// </summary>
    public static class DirectShapeBuilder
    {
        /// <summary>
        /// Cleanup matches this Application id by exact equality. Changing the value leaves hangers
        /// placed earlier unfindable by FindHangersForHosts.
        /// </summary>
        public const string AppId = "FentaRel.DirectShapeHanger";

        /// <summary>
        /// Build the DirectShape for <paramref name="shapeId"/>
        /// at the given transform in <paramref name="category"/>.
        /// </summary>
        public static DirectShape Build(
            Document          doc,
            string            shapeId,
            string            addinRoot,
            BuiltInCategory   category,
            Transform         transform,
            ShapeContext      ctx      = null,
            View              importView = null,
            FabPaletteShapeProvider fabProvider = null,
            string            decisionTag = null)
        {
            if (doc == null)        throw new ArgumentNullException(nameof(doc));
            if (transform == null)  throw new ArgumentNullException(nameof(transform));
            if (string.IsNullOrEmpty(shapeId))
                throw new ArgumentException("shapeId is required", nameof(shapeId));

            // Geometry from ShapeLoader only (throws if empty — no silent placeholder).
            IList<GeometryObject> srcGeoms = ShapeLoader.Load(doc, shapeId, addinRoot, ctx, importView, fabProvider);
            // An empty geometry list is an error here rather than an empty element, so callers
            // only ever get a shape with real geometry or an exception.
            if (srcGeoms == null || srcGeoms.Count == 0)
                throw new InvalidOperationException(
                    "ShapeLoader returned no geometry for shapeId '" + shapeId + "'.");

            // Pieces that are not solids or meshes, zero-volume solids and pieces whose transform
            // throws are dropped silently. Only a fully empty result is an error.
            var transformed = srcGeoms
                .Select(g => SafeGetTransformed(g, transform))
                .Where(g => g != null)
                .ToList();

            if (transformed.Count == 0)
                throw new InvalidOperationException(
                    "All geometry for '" + shapeId + "' rejected during transform.");

            DirectShape ds = DirectShape.CreateElement(doc, new ElementId(category));
            ds.ApplicationId     = AppId;
            // The data id carries the host id and index. It must stay in the format
            // TryDecodeDataId reads, or cleanup cannot find this element.
            ds.ApplicationDataId = EncodeDataId(shapeId, ctx);
            ds.SetShape(transformed);

            // Verify the shape is near the target, not at the FAB origin.
            try
            {
                // If the placed shape's bounding-box centre is more than 20 ft from the target
                // origin, it is deleted and null is returned, so callers must expect null. For
                // example, a shape aimed at (100,0,10) whose box centres near (0,0,0) is removed.
                // If the check itself throws, the shape is kept.
                var shapeBb = ds.get_BoundingBox(null);
                if (shapeBb != null)
                {
                    var shapeCentroid = (shapeBb.Min + shapeBb.Max) * 0.5;
                    if (shapeCentroid.DistanceTo(transform.Origin) > 20.0)
                    {
                        doc.Delete(ds.Id);
                        return null;
                    }
                }
            }
            catch { /* non-fatal — leave the shape in place */ }

            // Setting the name can throw, and a failure here must not lose an otherwise valid
            // element.
            try { ds.Name = "FF Hanger – " + shapeId; } catch { }

            // Stamp decision tag onto Comments when provided.
            if (!string.IsNullOrEmpty(decisionTag))
            {
                try { ds.get_Parameter(BuiltInParameter.ALL_MODEL_INSTANCE_COMMENTS)?.Set(decisionTag); } catch { }
            }

            return ds;
        }

        /// <summary>
        /// Build the canonical run-aligned transform: the host runs along
        /// <paramref name="runDirection"/> at world position
        /// <paramref name="origin"/>, the hanger's local +X maps onto the run,
        /// and local +Z maps onto world +Z (so rods/wall-struts point up and
        /// trapezes have their ducts horizontal at the supporting point).
        ///
        /// Callers that need the hanger's mount-point to sit on the host
        /// centerline must pass the actual centerline <c>origin</c>; no
        /// secret normal offset is added here.
        /// </summary>
        public static Transform RunAlignedTransform(XYZ origin, XYZ runDirection)
        {
            // Local Z is always world up, whatever the run slope, so rods on sloped pipes stay
            // vertical.
            XYZ up = XYZ.BasisZ;

            XYZ localX, localY;
            if (runDirection == null || runDirection.IsZeroLength())
            {
                localX = XYZ.BasisX;
                localY = XYZ.BasisY;
            }
            else
            {
                // Dropping Z keeps local X horizontal. For a run of (3,4,5), X becomes (0.6,0.8,0)
                // and Y = Z×X = (-0.8,0.6,0). Vertical or zero-length directions fall back to the
                // world axes.
                var projected = new XYZ(runDirection.X, runDirection.Y, 0.0);
                if (projected.IsZeroLength())
                {
                    localX = XYZ.BasisX;
                    localY = XYZ.BasisY;
                }
                else
                {
                    localX = projected.Normalize();
                    localY = up.CrossProduct(localX).Normalize();
                }
            }

            Transform t = Transform.Identity;
            t.Origin = origin;
            t.BasisX = localX;
            t.BasisY = localY;
            t.BasisZ = up;

            return t;
        }

        // ---- Encoding/decoding for lookup later --------------------------

        /// <summary>
        /// Pack shapeId + host pointer into a short ASCII string. Used as
        /// DirectShape.ApplicationDataId so we can find what we placed later.
        /// Format: shapeId|HOST=&lt;id&gt;|IDX=&lt;n&gt;
        /// </summary>
        public static string EncodeDataId(string shapeId, ShapeContext ctx)
        {
            // A null context encodes HOST=0, which TryDecodeDataId rejects, so such a shape is
            // never picked up by cleanup. A typical result is "ROD|HOST=12345|IDX=2".
            ctx = ctx ?? new ShapeContext();
            return $"{shapeId}|HOST={ctx.HostElementId}|IDX={ctx.Index}";
        }

        public static bool TryDecodeDataId(string dataId,
            out string shapeId, out long hostId, out int index)
        {
            shapeId = null;
            hostId  = 0;
            index   = 0;
            if (string.IsNullOrEmpty(dataId)) return false;
            // The first '|' field is taken as the shape id, so a shape id must not contain '|'.
            var parts = dataId.Split('|');
            if (parts.Length < 3) return false;
            shapeId = parts[0];
            foreach (var p in parts.Skip(1))
            {
                if (p.StartsWith("HOST=", StringComparison.OrdinalIgnoreCase)
                    && long.TryParse(p.Substring(5), out long hid))
                    hostId = hid;
                else if (p.StartsWith("IDX=", StringComparison.OrdinalIgnoreCase)
                    && int.TryParse(p.Substring(4), out int idx))
                    index = idx;
            }
            // Decoding succeeds only when a non-zero host id was parsed; a missing or unparsable
            // IDX simply stays 0.
            return hostId != 0;
        }

        // ---- Cleanup -----------------------------------------------------

        public static IList<ElementId> FindHangersForHosts(
            Document doc, ICollection<long> hostIds)
        {
            var found = new List<ElementId>();
            if (doc == null || hostIds == null || hostIds.Count == 0)
                return found;

            // Matching on host only ignores shape id and index, so every hanger of a listed host
            // is returned.
            var hostSet = new HashSet<long>(hostIds);
            var all = new FilteredElementCollector(doc)
                .OfClass(typeof(DirectShape))
                .Cast<DirectShape>()
                .ToList();

            foreach (var ds in all)
            {
                if (ds.ApplicationId != AppId) continue;
                if (!TryDecodeDataId(ds.ApplicationDataId, out _, out long host, out _))
                    continue;
                if (hostSet.Contains(host)) found.Add(ds.Id);
            }
            return found;
        }

        // ---- Internals ---------------------------------------------------

        internal static GeometryObject SafeGetTransformed(GeometryObject g, Transform t)
        {
            try
            {
                switch (g)
                {
                    // Zero-volume solids are skipped so that empty solids from the loader never
                    // reach SetShape.
                    case Solid s when s.Volume > 0:
                        return SolidUtils.CreateTransformed(s, t);
                    case Mesh m:
                        return TransformMesh(m, t);
                    default:
                        return null;
                }
            }
            catch { return null; }
        }

        /// <summary>
        /// Re-build a Mesh through TessellatedShapeBuilder so we can apply a
        /// transform without losing its triangles.
        /// </summary>
        private static Mesh TransformMesh(Mesh src, Transform t)
        {
            var tsb = new TessellatedShapeBuilder();
            // With Mesh as both target and fallback, the builder does not need the faces to close
            // into a solid.
            tsb.Fallback        = TessellatedShapeBuilderFallback.Mesh;
            tsb.Target          = TessellatedShapeBuilderTarget.Mesh;
            tsb.GraphicsStyleId = ElementId.InvalidElementId;
            // The face set is opened as not solid, because source meshes are not required to be
            // watertight.
            tsb.OpenConnectedFaceSet(false);
            for (int i = 0; i < src.NumTriangles; i++)
            {
                MeshTriangle tri = src.get_Triangle(i);
                var pts = new List<XYZ>
                {
                    t.OfPoint(tri.get_Vertex(0)),
                    t.OfPoint(tri.get_Vertex(1)),
                    t.OfPoint(tri.get_Vertex(2)),
                };
                tsb.AddFace(new TessellatedFace(pts, ElementId.InvalidElementId));
            }
            tsb.CloseConnectedFaceSet();
            tsb.Build();
            TessellatedShapeBuilderResult r = tsb.GetBuildResult();
            // This can return null if the builder yields no mesh. The caller then filters that
            // piece out.
            return r.GetGeometricalObjects().OfType<Mesh>().FirstOrDefault();
        }
    }
}
