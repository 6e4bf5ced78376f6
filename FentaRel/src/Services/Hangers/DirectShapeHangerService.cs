/*
 * Places generic-model DirectShape hangers along the centerlines of pipes, ducts and fabrication
 * parts, and deletes the ones placed earlier for given hosts. RegenerateForHosts first removes
 * existing hangers, found through the host id encoded in each DirectShape's ApplicationDataId,
 * then calls PlaceForHost for each host. PlaceForHost reads the host's LocationCurve and sends
 * near-vertical lines to the riser branch when that is enabled. Otherwise it samples the curve at
 * rule-driven spans and builds a rod and an attachment at each point through DirectShapeBuilder.
 * Callers must hold an open Revit transaction, because element creation and deletion need one.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB;
using FentaRel.Models;

namespace FentaRel.Services.Hangers
{
    /// <summary>
    /// High-level orchestrator: given a host element (Pipe/Duct/FabricationPart)
    /// and the current HangerSettings, decides which hanger shapes to place,
    /// places them, and can clean them up again.
    /// </summary>
    public sealed class DirectShapeHangerService
    {
        private readonly Document                                 _doc;
        private readonly HangerSettings                           _settings;
        private readonly string                                   _addinRoot;
        private readonly View                                     _importView;
        private readonly FabPaletteShapeProvider                  _fabProvider;
        private readonly HangerCatalog                            _catalog;
        private readonly Dictionary<string, IList<GeometryObject>> _geomCache =
            new Dictionary<string, IList<GeometryObject>>(StringComparer.OrdinalIgnoreCase);

        public DirectShapeHangerService(Document doc, HangerSettings settings,
                                string addinRoot,
                                View importView = null,
                                HangerCatalog catalog = null)
        {
            // Null settings, add-in root, import view and catalog fall back to defaults; only a
            // null document is rejected.
            _doc         = doc       ?? throw new ArgumentNullException(nameof(doc));
            _settings    = settings  ?? new HangerSettings();
            _addinRoot   = addinRoot ?? App.AssemblyDir;
            _importView  = importView ?? doc.ActiveView;
            _catalog     = catalog   ?? HangerCatalog.Load();
            // The fab provider is built from the resolved catalog, so it shares that catalog with
            // HangerShapeResolver.
            _fabProvider = new FabPaletteShapeProvider(_doc, _catalog);
        }

        /// <summary>
        /// Build hangers for every host. Existing ones for the same host
        /// are deleted first so re-runs are idempotent.
        /// Returns count of hangers created.
        /// </summary>
        public int RegenerateForHosts(IEnumerable<Element> hosts)
        {
            int created = 0;
            var hostList = hosts?.Where(h => h != null).ToList() ?? new List<Element>();
            if (hostList.Count == 0) return 0;

            var hostIds = hostList.Select(h => h.Id.Value).ToList();
            // Cleanup runs before any placement, so a host passed twice in one call is cleaned
            // once but placed twice.
            CleanupForHosts(hostIds);

            foreach (var host in hostList)
                created += PlaceForHost(host);

            return created;
        }

        public int CleanupForHosts(ICollection<long> hostIds)
        {
            var ids = DirectShapeBuilder.FindHangersForHosts(_doc, hostIds);
            if (ids.Count == 0) return 0;
            // Document.Delete returns every deleted id, including dependent elements, so this
            // count can exceed the number of hangers found.
            return _doc.Delete(ids)?.Count ?? 0;
        }

        // ---- Public so the run-updater can reuse ------------------------

        public int PlaceForHost(Element host)
        {
            if (host == null) return 0;

            Curve centerline = GetCenterline(host);
            if (centerline == null) return 0;

            // ---- Vertical member: dispatch into the canonical riser body ----
            if (_settings.AutoPlaceRiserClampsEnabled &&
                centerline is Line lineForStrategy &&
                IsRiser(lineForStrategy, _settings.RiserVerticalityThreshold))
            {
                return PlaceRisersForHost(host, lineForStrategy);
            }

            double spacing   = ResolveMaxSpanFt(host);
            double rodLength = ResolveRodLengthFt(host);

            // Pre-resolve the horizontal hanger composition once per host
            // (catalog/FAB/procedural + rod diameter + decision tag).
            HangerShapeResolver.HangerComposition comp = HangerShapeResolver.Resolve(host, _catalog, _settings);

            // Both the span and the rod length are resolved once per host and used at every sample
            // point.
            IList<XYZ> points = SpacedPointsAlong(centerline, spacing);
            if (points.Count == 0) return 0;

            // Run direction — used to orient both the loaded shape and the
            // fab part so trapezes/struts line up with the duct.
            XYZ runDir = (centerline.GetEndPoint(1) - centerline.GetEndPoint(0)).Normalize();

            // Pipe/duct nominal diameter (ft) — handed to the shape pipeline.
            double hostDiameterFt = HangerShapeResolver.GetNominalSizeInches(host) / 12.0;

            int created = 0;
            int idx     = 0;
            foreach (var p in points)
            {
                // Each sample point gets its own transform, but all points share the run direction
                // taken from the curve's endpoints.
                Transform t = DirectShapeBuilder.RunAlignedTransform(p, runDir);

                // ---- Rod ----------------------------------------------------
                var rodCtx = new ShapeContext
                {
                    HostElementId = host.Id.Value,
                    Index         = idx++,
                    RodLengthFt   = rodLength,
                    RodDiameterFt = comp.RodDiameterFt,
                    StrutSpanFt   = ResolveStrutSpanFt(host),
                    HostDiameterFt = hostDiameterFt > 0 ? hostDiameterFt : 0.5,
                    AttachmentCategory = comp.AttachmentCategory
                };
                // Build throws when the loader yields no geometry or every object fails the
                // transform; the catch skips that one shape and keeps placing the rest.
                try
                {
                    DirectShapeBuilder.Build(_doc, comp.RodShapeId, _addinRoot,
                        BuiltInCategory.OST_GenericModel, t, rodCtx, _importView,
                        _fabProvider, decisionTag: "ROD  |  " + comp.DecisionTag);
                    created++;
                }
                catch (Exception)
                {
                }

                // ---- Attachment (clamp / hook / bracket / trapeze / band) ---
                rodCtx.Index = idx++;
                // The rod's context is reused with the next index, so the rod and the attachment
                // at one point encode distinct IDX values in their data ids.
                try
                {
                    DirectShapeBuilder.Build(_doc, comp.AttachmentShapeId, _addinRoot,
                        BuiltInCategory.OST_GenericModel, t, rodCtx, _importView,
                        _fabProvider, decisionTag: "ATTACH  |  " + comp.DecisionTag);
                    created++;
                }
                catch (Exception)
                {
                    // Non-fatal.
                }
            }

            return created;
        }

        /// <summary>
        /// Pull the host's centerline curve. Falls back gracefully — for a
        /// FabricationPart we read its LocationCurve, identical to Pipe/Duct.
        /// </summary>
        private static Curve GetCenterline(Element host)
        {
            // A host whose location is not a LocationCurve, or whose location throws on read,
            // yields null, and the caller places nothing for it.
            try
            {
                if (host is FabricationPart fab &&
                    fab.Location is LocationCurve lc) return lc.Curve;
                if (host is MEPCurve mc &&
                    mc.Location is LocationCurve lc2) return lc2.Curve;
            }
            catch { }
            return null;
        }

        /// <summary>
        /// Break a centerline into evenly-spaced sample points, with one
        /// hanger anchored at each end and additional ones at
        /// <paramref name="maxSpanFt"/> intervals in between. Tiny curves
        /// (no room for endpoint hangers) return empty.
        /// </summary>
        private static IList<XYZ> SpacedPointsAlong(Curve curve, double maxSpanFt)
        {
            var pts = new List<XYZ>();
            double full = curve.Length;
            if (full < 0.5) return pts; // <6 inch — skip

            // Inset the endpoints a touch so hangers don't sit on connectors.
            double inset   = Math.Min(0.5, full * 0.1);
            double usable  = full - 2.0 * inset;
            if (usable <= 0) { pts.Add(curve.Evaluate(0.5, true)); return pts; }

            // The span is clamped to at least 1 ft, and spans + 1 points are returned. For
            // example, with full = 20 and maxSpan = 8: inset = 0.5, usable = 19, spans =
            // ceil(19/8) = 3, step ≈ 6.333, giving points at 0.5, 6.833, 13.167 and 19.5 ft.
            int spans = Math.Max(1, (int)Math.Ceiling(usable / Math.Max(maxSpanFt, 1.0)));
            double step = usable / spans;

            for (int i = 0; i <= spans; i++)
            {
                double lenDist = inset + i * step;
                double t       = lenDist / full;       // Evaluate expects [0..1] normalized
                pts.Add(curve.Evaluate(t, true));      // true = param 0..1
            }

            return pts;
        }

        private double ResolveMaxSpanFt(Element host)
        {
            // Pull from per-size rules if any apply.
            if (_settings?.Rules != null && _settings.Rules.Count > 0)
            {
                double sizeIn = HangerShapeResolver.GetNominalSizeInches(host);
                // Among the rules whose size range contains the host's size, the narrowest upper
                // bound wins. For a 2-inch pipe with rules of 0–2 and 0–4, the 0–2 rule is used.
                var match = _settings.Rules
                    .Where(r => sizeIn >= r.MinSizeInches && sizeIn <= r.MaxSizeInches)
                    .OrderBy(r => r.MaxSizeInches)
                    .FirstOrDefault();
                if (match != null && match.MaxSpanFeet > 0) return match.MaxSpanFeet;
            }
            // This 8 ft default also applies when a matching rule has a zero or negative
            // MaxSpanFeet.
            return 8.0; // ft
        }

        private double ResolveRodLengthFt(Element host)
        {
            if (_settings == null) return 1.0;
            // The rod length is the midpoint of the configured range. For example, a range of 1 to
            // 3 gives 2 ft; a non-positive midpoint falls back to 1 ft.
            double mid = (_settings.MinRodLengthFeet + _settings.MaxRodLengthFeet) * 0.5;
            return mid > 0 ? mid : 1.0;
        }

        private double ResolveStrutSpanFt(Element host)
        {
            double d = HangerShapeResolver.GetNominalSizeInches(host) / 12.0;
            // The strut span is the nominal diameter plus 8 inches, with a floor of 1 ft. A 6-inch
            // host gives 0.5 + 0.667 ≈ 1.167 ft, while a 2-inch host gives 0.833, which is clamped
            // to 1.0.
            return Math.Max(d + 8.0 / 12.0, 1.0);
        }

        // ---- Riser branch ---------------------------------------------------

        private static bool IsRiser(Line line, double threshold)
        {
            if (line.Length <= 1e-3) return false;
            // Direction is a unit vector, so |Z| is the cosine of the angle from vertical. A
            // threshold of 0.9 accepts lines within about 25.8 degrees of vertical.
            return Math.Abs(line.Direction.Z) >= threshold;
        }

        private int PlaceRisersForHost(Element host, Line line)
        {
            double sizeIn = HangerShapeResolver.GetNominalSizeInches(host);
            // When the catalog offers no riser clamp, the band hanger shape is used. The tag
            // labels FAB_-prefixed ids as catalog picks and all others as procedural.
            string risShapeId = HangerShapeResolver.TryPickRiserClamp(_catalog, host, sizeIn) ?? "BAND_HANGER";
            string risTag = risShapeId.StartsWith("FAB_", StringComparison.OrdinalIgnoreCase)
                ? "Auto[Riser Clamp] -> catalog (" + risShapeId + ")"
                : "Auto[Riser Clamp] -> procedural";

            XYZ p0 = line.GetEndPoint(0);
            XYZ p1 = line.GetEndPoint(1);
            double zLo = Math.Min(p0.Z, p1.Z);
            double zHi = Math.Max(p0.Z, p1.Z);
            // Every clamp sits at the XY midpoint of the line, so a slightly sloped riser gets
            // clamps on a single vertical axis.
            var xy0 = new XYZ((p0.X + p1.X) * 0.5, (p0.Y + p1.Y) * 0.5, 0);
            var samples = new List<XYZ>();

            if (_settings.RiserClampPerLevel)
            {
                // Only levels strictly inside the riser's height, at least 0.01 ft from either
                // end, qualify. With no such level, no clamps are placed and the method returns 0.
                var levels = new FilteredElementCollector(_doc)
                    .OfClass(typeof(Level))
                    .Cast<Level>()
                    .Where(l => l.Elevation > zLo + 0.01 && l.Elevation < zHi - 0.01)
                    .OrderBy(l => l.Elevation)
                    .ToList();

                foreach (var lvl in levels)
                    samples.Add(new XYZ(xy0.X, xy0.Y, lvl.Elevation));
            }
            else
            {
                // Without per-level placement, a single clamp goes 0.5 ft below the top end.
                samples.Add(new XYZ(xy0.X, xy0.Y, zHi - 0.5));
            }

            int created = 0;
            int idx     = 0;
            double sizeFt = sizeIn / 12.0;

            foreach (var pt in samples)
            {
                // Risers use a fixed world-X run direction, since projecting a vertical line onto
                // XY would give a zero or unstable direction.
                Transform t = DirectShapeBuilder.RunAlignedTransform(pt, XYZ.BasisX);
                // The riser context sets no rod length, rod diameter or attachment category, so
                // those keep the ShapeContext defaults.
                var ctx = new ShapeContext
                {
                    HostElementId = host.Id.Value,
                    Index         = idx++,
                    HostDiameterFt = sizeFt > 0 ? sizeFt : 0.5,
                    StrutSpanFt    = Math.Max(sizeFt + 8.0 / 12.0, 1.0)
                };

                try
                {
                    DirectShapeBuilder.Build(_doc, risShapeId, _addinRoot,
                        BuiltInCategory.OST_GenericModel, t, ctx, _importView,
                        _fabProvider, decisionTag: "RISER  |  " + risTag);
                    created++;
                }
                catch (Exception)
                {
                }
            }

            return created;
        }
    }
}
