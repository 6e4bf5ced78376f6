using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB;
using FentaRel.Models;

namespace FentaRel.Services.Hangers
{
    /// <summary>
    /// Provides geometry for hangers imported from a fabrication profile (Source == "fab-palette").
    ///
    /// Inside a SubTransaction a temporary FabricationPart is created from the palette button,
    /// moved to the world origin and sized to the host diameter. Its solids are harvested
    /// (GeometryInstance wrappers unwrapped, non-solids dropped), then the part is deleted
    /// again before the SubTransaction commits. Net DB delta: 0.
    ///
    /// Results are cached per shape id and host size.
    /// </summary>
    public sealed class FabPaletteShapeProvider
    {
        private readonly Document _doc;
        private readonly HangerCatalog _catalog;
        private readonly Dictionary<string, IList<GeometryObject>> _cache
            = new Dictionary<string, IList<GeometryObject>>(StringComparer.OrdinalIgnoreCase);

        public FabPaletteShapeProvider(Document doc, HangerCatalog catalog)
        {
            _doc     = doc ?? throw new ArgumentNullException(nameof(doc));
            // With no catalog passed in an empty one is used, so every lookup returns null until
            // entries are added.
            _catalog = catalog ?? new HangerCatalog();
        }

        /// <summary>
        /// Returns solid geometry for a fab-palette hanger entry, sized to the requested
        /// context. Cache is keyed on (shapeId + size rounded to 0.01 ft). Returns null
        /// when (a) the entry isn't fab-palette sourced or (b) extraction fails.
        /// </summary>
        public IList<GeometryObject> TryGetGeometry(string shapeId, ShapeContext ctx = null)
        {
            if (string.IsNullOrEmpty(shapeId)) return null;
            ctx = ctx ?? new ShapeContext();

            string cacheKey = MakeCacheKey(shapeId, ctx);
            // Only non-empty results are cached, so a failed extraction is retried on every call.
            if (_cache.TryGetValue(cacheKey, out var cached)) return cached;

            var entry = _catalog.FindById(shapeId);
            if (entry is null) return null;
            if (!string.Equals(entry.Source, "fab-palette", StringComparison.OrdinalIgnoreCase))
                return null;

            var solids = ExtractSolidsFor(entry, ctx);
            if (solids != null && solids.Count > 0)
                _cache[cacheKey] = solids;
            return solids;
        }

        private static string MakeCacheKey(string shapeId, ShapeContext ctx)
        {
            // Sizes rounded to 0.01 ft (0.12") so near-identical sizes share an entry.
            double roundedD = Math.Round(ctx.HostDiameterFt / 0.01) * 0.01;
            return $"{shapeId}|D={roundedD:F2}";
        }

        /// <summary>Quick test to decide if a returned shapeId is candidate for this provider.</summary>
        public bool CanProvide(string shapeId)
        {
            var entry = _catalog?.FindById(shapeId);
            return entry != null && string.Equals(entry.Source, "fab-palette", StringComparison.OrdinalIgnoreCase);
        }

        private IList<GeometryObject> ExtractSolidsFor(HangerCatalogEntry entry, ShapeContext ctx)
        {
            var cfg = FabricationConfiguration.GetFabricationConfiguration(_doc);
            if (cfg is null) return null;

            // Find the service by id first, fall back to name.
            var svc = cfg.GetAllServices().FirstOrDefault(s => s.ServiceId == entry.FabServiceId)
                   ?? cfg.GetAllServices().FirstOrDefault(s => string.Equals(s.Name, entry.FabServiceName, StringComparison.OrdinalIgnoreCase));
            if (svc is null) return null;

            // Resolve the button. Prefer index; fall back to name lookup if the palette
            // was reordered between syncs.
            FabricationServiceButton btn;
            try   { btn = svc.GetButton(entry.FabPaletteIndex, entry.FabButtonIndex); }
            catch { btn = FindButtonByName(svc, entry.FabButtonName); if (btn is null) return null; }

            // Find a level to anchor the temp part — the lowest one.
            var anchor = new FilteredElementCollector(_doc)
                .OfClass(typeof(Level)).Cast<Level>()
                .OrderBy(l => l.Elevation).FirstOrDefault();
            if (anchor is null) return null;

            // One subtransaction holds Create → Move → SetDims → harvest → Delete → Commit.
            // Net DB delta: 0.
            using (var st = new SubTransaction(_doc))
            {
                st.Start();

                FabricationPart part;
                try
                {
                    part = FabricationPart.Create(_doc, btn, 0, anchor.Id);
                }
                catch (Exception)
                {
                    st.RollBack();   // button cannot be placed
                    return null;
                }
                if (part is null) { st.RollBack(); return null; }

                XYZ originalLoc = (part.Location as LocationPoint)?.Point;

                // Translate to world origin so our return solids are at origin regardless
                // of where the part was dropped (default location is not guaranteed to be 0,0,0).
                bool anchored = false;
                try
                {
                    if (part.Location is LocationPoint lp)
                    {
                        XYZ delta = XYZ.Zero - lp.Point;
                        ElementTransformUtils.MoveElement(_doc, part.Id, delta);
                        XYZ afterLoc = (part.Location as LocationPoint)?.Point;
                        // A part with no readable point after the move also counts as anchored, so
                        // NormalizeToOrigin is skipped for it.
                        anchored = afterLoc is null || afterLoc.GetLength() < 1e-6;
                    }
                }
                catch { anchored = false; }

                // Set size dims best-effort.
                if (ctx != null && ctx.HostDiameterFt > 0.01)
                    TrySetHangerSize(part, ctx.HostDiameterFt);

                var geom    = part.get_Geometry(new Options { ComputeReferences = false,
                                                              IncludeNonVisibleObjects = false,
                                                              DetailLevel = ViewDetailLevel.Fine });
                var solids = ExtractSolids(geom);

                // When the move to the origin could not be confirmed, shift the harvested
                // solids so the part's original location (or, lacking one, their bounding
                // box centre) ends up at the origin.
                if (!anchored) solids = NormalizeToOrigin(solids, originalLoc);

                // The delete is not wrapped in try; if it throws, the SubTransaction is disposed
                // without a commit.
                _doc.Delete(part.Id);
                st.Commit();
                return solids;
            }
        }

        private static FabricationServiceButton FindButtonByName(FabricationService svc, string name)
        {
            if (string.IsNullOrEmpty(name)) return null;
            for (int p = 0; p < svc.PaletteCount; p++)
            {
                int bc = 0;
                try { bc = svc.GetButtonCount(p); } catch { }
                for (int b = 0; b < bc; b++)
                {
                    try
                    {
                        var btn = svc.GetButton(p, b);
                        if (string.Equals(btn?.Name, name, StringComparison.OrdinalIgnoreCase))
                            return btn;
                    }
                    catch { }
                }
            }
            return null;
        }

        /// <summary>
        /// Translates every returned Solid by the given anchor so the anchor lands at the
        /// origin. Without an anchor, the centre of the solids' combined bounding box is
        /// used. Non-solid objects and solids that fail to transform are passed through.
        /// </summary>
        private static IList<GeometryObject> NormalizeToOrigin(IList<GeometryObject> solids,
                                                               XYZ anchor)
        {
            if (solids == null || solids.Count == 0) return solids;

            Transform xform;
            List<GeometryObject> outList;

            if (anchor is null)
            {
                // No anchor — use the centre of the combined bounding box of all solids,
                // each box corner mapped through its own transform.
                double minX = double.MaxValue, minY = double.MaxValue, minZ = double.MaxValue;
                double maxX = double.MinValue, maxY = double.MinValue, maxZ = double.MinValue;
                bool anyHit = false;
                foreach (var g in solids)
                {
                    if (!(g is Solid s)) continue;
                    BoundingBoxXYZ sb = null;
                    try { sb = s.GetBoundingBox(); } catch { }
                    if (sb is null) continue;
                    var bxform = sb.Transform ?? Transform.Identity;
                    foreach (var corner in new[] { sb.Min, sb.Max })
                    {
                        var p = bxform.OfPoint(corner);
                        minX = Math.Min(minX, p.X); maxX = Math.Max(maxX, p.X);
                        minY = Math.Min(minY, p.Y); maxY = Math.Max(maxY, p.Y);
                        minZ = Math.Min(minZ, p.Z); maxZ = Math.Max(maxZ, p.Z);
                        anyHit = true;
                    }
                }
                if (!anyHit) return solids;
                anchor = new XYZ((minX + maxX) / 2.0, (minY + maxY) / 2.0, (minZ + maxZ) / 2.0);
            }
            // An anchor within 1e-6 ft of the origin needs no shift, and the original list is
            // returned as is.
            if (anchor.GetLength() < 1e-6) return solids; // already at origin
            xform = Transform.CreateTranslation(-anchor);

            outList = new List<GeometryObject>(solids.Count);
            foreach (var g in solids)
            {
                try
                {
                    if (g is Solid s)
                        outList.Add(SolidUtils.CreateTransformed(s, xform));
                    else
                        outList.Add(g);
                }
                catch { outList.Add(g); }
            }
            return outList;
        }

        private static IList<GeometryObject> ExtractSolids(GeometryElement geom)
        {
            var results = new List<GeometryObject>();
            if (geom == null) return results;

            foreach (var obj in geom)
                CollectSolids(obj, results);

            return results;
        }

        private static void CollectSolids(GeometryObject obj, List<GeometryObject> sink)
        {
            // Zero-volume solids are dropped because the part geometry can hold empty solids that
            // carry no shape.
            if (obj is Solid s && s.Volume > 0)
            {
                sink.Add(s);
                return;
            }
            if (obj is GeometryInstance gi)
            {
                foreach (var sub in gi.GetInstanceGeometry())
                    CollectSolids(sub, sink);
            }
        }

        /// <summary>
        /// Walk the part's dimension definitions and set every diameter/width/height/OD dim
        /// to the host's diameter. Other dims stay at the palette default.
        /// </summary>
        private static void TrySetHangerSize(FabricationPart part, double hostDiaFt)
        {
            IList<FabricationDimensionDefinition> defs;
            try { defs = part.GetDimensions(); } catch { return; }
            if (defs is null) return;

            foreach (var d in defs)
            {
                if (d is null) continue;
                string dName = d.Name ?? "";
                bool looksLikeSize =
                    dName.IndexOf("diameter", StringComparison.OrdinalIgnoreCase) >= 0 ||
                    dName.Equals("width", StringComparison.OrdinalIgnoreCase) ||
                    dName.Equals("height", StringComparison.OrdinalIgnoreCase) ||
                    dName.IndexOf("o.d.", StringComparison.OrdinalIgnoreCase) >= 0 ||
                    dName.IndexOf("od", StringComparison.OrdinalIgnoreCase) == 0;
                if (!looksLikeSize) continue;

                // Every matched dimension gets the same value, so width and height become equal to
                // the diameter.
                try { part.SetDimensionValue(d, hostDiaFt); }
                catch { /* some dims demand other dims set first; continue */ }
            }
        }
    }
}
