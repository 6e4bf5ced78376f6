/*
 * Produces world-space geometry for a hanger or support shape id. Load first builds rod ids
 * procedurally. Otherwise it tries a fabrication-content provider, then a registered SAT file
 * imported briefly into the document, and finally procedural fallback geometry. ShapeContext
 * supplies feet-based sizes and the category text used when the id is empty or unrecognised. SAT
 * import runs inside a SubTransaction, so the caller must already have a transaction open.
 */
using System;
using System.Collections.Generic;
using System.IO;
using Autodesk.Revit.DB;

namespace FentaRel.Services.Hangers
{
    /// <summary>Parameters for out-of-document procedural geometry (no SAT available).</summary>
    public sealed class ShapeContext
    {
        public double RodLengthFt { get; set; } = 1.0;
        /// <summary>
        /// 3/8 inch expressed in feet.
        /// </summary>
        public double RodDiameterFt { get; set; } = (3.0 / 8.0) / 12.0;
        public double StrutSpanFt { get; set; } = 1.0;
        public double HostDiameterFt { get; set; } = 0.5;
        /// <summary>Optional Revit host id.</summary>
        public long HostElementId { get; set; }
        public int Index { get; set; }
        /// <summary>
        /// Free text that BuildFromCategory searches for substrings such as strut, clevis or strap.
        /// </summary>
        public string AttachmentCategory { get; set; }
    }

    /// <summary>
    /// Returns world-space solids for a curated v2 hanger/support shape.
    /// </summary>
    public static class ShapeLoader
    {
        public static IList<GeometryObject> Load(Document doc, string shapeId, string addinRoot, ShapeContext ctx = null, View importView = null, FabPaletteShapeProvider fabProvider = null)
        {
            ctx = ctx ?? new ShapeContext();
            // HANGER_ROD_ ids are always built procedurally, so their registered SAT files are
            // never imported here.
            if (ShapeRegistry.IsProcedural(shapeId)) return BuildProcedural(shapeId, ctx);
            // Prefer geometry from loaded fabrication content; an empty result falls back to SAT/procedural.
            if (fabProvider != null && fabProvider.CanProvide(shapeId))
            {
                var extracted = fabProvider.TryGetGeometry(shapeId, ctx);
                // A null or empty provider result falls through to the SAT path.
                if (extracted != null && extracted.Count > 0) return extracted;
            }
            if (ShapeRegistry.IsKnown(shapeId))
            {
                string path = ShapeRegistry.GetShapePath(addinRoot, shapeId);
                if (File.Exists(path))
                {
                    // Any import failure is swallowed and the procedural fallback is used instead.
                    try { return LoadSatGeometry(doc, path, importView); }
                    catch (Exception) { /* fall through to procedural */ }
                }
            }
            return BuildProcedural(shapeId, ctx);
        }

        /// <summary>
        /// Import a .sat shape so preview/report geometry is real. Uses Document.Import inside a sub-transaction;
        /// the temp import is removed after its solids are extracted.
        /// </summary>
        public static IList<GeometryObject> LoadSatGeometry(Document doc, string satPath, View importView = null)
        {
            if (!File.Exists(satPath)) throw new FileNotFoundException("SAT file not found", satPath);
            var view = importView ?? doc.ActiveView;
            // Document.Import places the SAT into a view, so a view is required.
            if (view == null) throw new InvalidOperationException("SAT import needs an active or explicit 3D view; pass importView.");

            // The SAT file is read as millimetres, and only visible layers are imported.
            var opts = new SATImportOptions { Unit = ImportUnit.Millimeter, VisibleLayersOnly = true };
            ElementId importId = ElementId.InvalidElementId;
            IList<GeometryObject> solids;
            using (var sub = new SubTransaction(doc))
            {
                sub.Start();
                importId = doc.Import(satPath, opts, view);
                if (importId == ElementId.InvalidElementId) throw new InvalidOperationException("Document.Import returned no element for: " + satPath);
                // Geometry is read at Fine detail without references, and only visible objects are
                // included.
                solids = ExtractSolids(doc.GetElement(importId)?.get_Geometry(new Options
                {
                    ComputeReferences = false,
                    IncludeNonVisibleObjects = false,
                    DetailLevel = ViewDetailLevel.Fine
                }));
                // The temporary import is deleted once its solids have been collected, so no
                // import element remains after Commit.
                doc.Delete(importId);
                sub.Commit();
            }
            return solids;
        }

        private static IList<GeometryObject> BuildProcedural(string shapeId, ShapeContext ctx)
        {
            // An empty id skips the name patterns and goes straight to category matching.
            if (string.IsNullOrEmpty(shapeId)) return BuildFromCategory(ctx);
            if (shapeId.StartsWith("HANGER_ROD_", StringComparison.OrdinalIgnoreCase))
            {
                double dia = ResolveRodDiameter(shapeId, ctx);
                return FallbackHangerGeometry.RodCylinder(dia, ctx.RodLengthFt);
            }
            if (shapeId.StartsWith("STRUT_", StringComparison.OrdinalIgnoreCase))
            {
                // The size in the id is millimetres, converted to feet by /304.8. For example,
                // 41x21 gives about 0.1345 × 0.0689 ft.
                var (w, h) = ParseStrutSize(shapeId);
                double ww = w / 304.8, wh = h / 304.8;
                return FallbackHangerGeometry.StrutChannel(ww, wh, ctx.StrutSpanFt);
            }
            if (shapeId.Equals("BAND_HANGER", StringComparison.OrdinalIgnoreCase))
                return FallbackHangerGeometry.RoundStrapBand(ctx.HostDiameterFt);
            if (shapeId.Equals("CLEVIS_HANGER", StringComparison.OrdinalIgnoreCase))
                return FallbackHangerGeometry.ClevisHanger(ctx.HostDiameterFt);
            // Any id that matches no pattern, including a known SAT id whose import failed, is
            // handled by category matching.
            return BuildFromCategory(ctx);
        }

        private static IList<GeometryObject> BuildFromCategory(ShapeContext ctx)
        {
            // A null context gives an empty category, which matches nothing and returns an empty
            // list.
            string cat = ctx?.AttachmentCategory ?? string.Empty;
            if (cat.IndexOf("strut", StringComparison.OrdinalIgnoreCase) >= 0 ||
                cat.IndexOf("trapez", StringComparison.OrdinalIgnoreCase) >= 0)
                return FallbackHangerGeometry.StrutChannel(1.625 / 12.0, 0.8125 / 12.0, ctx.StrutSpanFt);
            if (cat.IndexOf("clevis", StringComparison.OrdinalIgnoreCase) >= 0)
                return FallbackHangerGeometry.ClevisHanger(ctx.HostDiameterFt);
            if (cat.IndexOf("strap", StringComparison.OrdinalIgnoreCase) >= 0 ||
                cat.IndexOf("band", StringComparison.OrdinalIgnoreCase) >= 0 ||
                cat.IndexOf("loop", StringComparison.OrdinalIgnoreCase) >= 0)
                return FallbackHangerGeometry.RoundStrapBand(ctx.HostDiameterFt);
            // An unmatched category returns an empty list rather than throwing.
            return new List<GeometryObject>();
        }

        private static double ResolveRodDiameter(string shapeId, ShapeContext ctx)
        {
            var parts = shapeId.Split('_');
            // Reads n and d from HANGER_ROD_n_d. HANGER_ROD_3_8 gives 0.375 in (0.03125 ft). A
            // zero d with positive n means whole inches, so HANGER_ROD_1_0 gives 1 in.
            if (parts.Length >= 4 && int.TryParse(parts[2], out var n) && int.TryParse(parts[3], out var d) && (d > 0 || (d == 0 && n > 0)))
                return (d > 0 ? n / (double)d : n) / 12.0;
            // An unparsable id uses the context diameter, or 3/8 inch if that is not positive.
            return ctx.RodDiameterFt > 0 ? ctx.RodDiameterFt : (3.0 / 8.0) / 12.0;
        }

        private static (int W, int H) ParseStrutSize(string shapeId)
        {
            // Only called after the STRUT_ prefix check, so the Substring start is in range.
            var tail = shapeId.Substring("STRUT_".Length); // e.g. 41x21
            var x = tail.Split('x', 'X');
            if (x.Length == 2 && int.TryParse(x[0], out var w) && int.TryParse(x[1], out var h))
                return (w, h);
            // An unparsable size falls back to a 41x21 channel.
            return (41, 21);
        }

        private static IList<GeometryObject> ExtractSolids(GeometryElement geomElem)
        {
            var solids = new List<GeometryObject>();
            if (geomElem == null) return solids;
            foreach (GeometryObject obj in geomElem)
                CollectSolids(obj, solids);
            return solids;
        }

        private static void CollectSolids(GeometryObject obj, List<GeometryObject> sink)
        {
            // Only solids with positive volume are kept. Other geometry types and empty solids are
            // dropped.
            if (obj is Solid solid && solid.Volume > 0)
            {
                sink.Add(solid);
                return;
            }
            if (obj is GeometryInstance inst)
            {
                // Instances are recursed into through GetInstanceGeometry, which returns geometry
                // already transformed into model coordinates.
                foreach (GeometryObject geo in inst.GetInstanceGeometry())
                    CollectSolids(geo, sink);
            }
        }
    }
}
