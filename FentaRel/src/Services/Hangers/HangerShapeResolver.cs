using System;
using System.Linq;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Mechanical;
using Autodesk.Revit.DB.Plumbing;
using FentaRel.Models;

namespace FentaRel.Services.Hangers
{
    public static class HangerShapeResolver
    {
        public sealed class HangerComposition
        {
            // Rod shape and diameter, picked by host size
            public string RodShapeId { get; set; }
            public double RodDiameterFt { get; set; }

            // Attachment shape, its category (Strap / Clevis / Strut) and how it was chosen
            public string AttachmentShapeId { get; set; }
            public string AttachmentCategory { get; set; }
            public string DecisionTag { get; set; }
        }

        public static HangerComposition Resolve(Element host, HangerCatalog catalog = null, HangerSettings settings = null)
        {
            return Resolve(GetNominalSizeInches(host), host, catalog, settings);
        }

        public static HangerComposition Resolve(double diameterIn, Element host, HangerCatalog catalog = null, HangerSettings settings = null)
        {
            // ── ROD DIAMETER (MSS SP-58) ────────────────────────────────
            string rodShape; double rodFt;
            // Thresholds are upper bounds checked in order, so a 2.5" host takes the 1/2" rod. The
            // rod diameter is eighths of an inch over 96 to get feet: 4/96 ft is 0.5". A size of 0
            // (unknown host) lands in the smallest band.
            if      (diameterIn <= 2) { rodShape = "HANGER_ROD_3_8"; rodFt = 3.0 / 96.0; }
            else if (diameterIn <= 3) { rodShape = "HANGER_ROD_1_2"; rodFt = 4.0 / 96.0; }
            else if (diameterIn <= 4) { rodShape = "HANGER_ROD_5_8"; rodFt = 5.0 / 96.0; }
            else if (diameterIn <= 6) { rodShape = "HANGER_ROD_3_4"; rodFt = 6.0 / 96.0; }
            else if (diameterIn <= 8) { rodShape = "HANGER_ROD_7_8"; rodFt = 7.0 / 96.0; }
            else                      { rodShape = "HANGER_ROD_1_0"; rodFt = 8.0 / 96.0; }

            // ── DEFAULT ATTACHMENT FAMILY BY SYSTEM + SIZE ──────────────
            // Rect duct ≤ 48" / round duct ≤ 24": Strap; larger ducts: Strut
            // Pipe ≤ 6": Clevis; larger pipes: Strut
            string defaultCategory;
            string defaultFallbackShape;

            if (IsDuctwork(host))
            {
                // Duct sizes compare the largest dimension: for a rectangular duct, the greater of
                // width and height. A duct of unknown shape is not rectangular, so it gets the 24"
                // round limit.
                bool clevisOrTB_Range = IsRectangularDuct(host)
                    ? (diameterIn <= 48)
                    : (diameterIn <= 24);
                if (clevisOrTB_Range)
                {
                    defaultCategory      = "Strap";
                    defaultFallbackShape = "BAND_HANGER";
                }
                else
                {
                    defaultCategory      = "Strut";
                    defaultFallbackShape = "STRUT_41x21";
                }
            }
            else
            {
                if (diameterIn <= 6)
                {
                    defaultCategory      = "Clevis";
                    defaultFallbackShape = "CLEVIS_HANGER";
                }
                else
                {
                    defaultCategory      = "Strut";
                    defaultFallbackShape = "STRUT_41x21";
                }
            }

            // ── RULES OVERRIDE ───────────────────────────────────────────
            // A matching rule names a fab support button; the resolver picks the
            // catalog shape carrying that button. Falls through to defaults if no match.
            string ruleShape = TryResolveFromRule(host, diameterIn, settings, catalog, out string ruleDecisionTag);
            // Precedence is rule shape, then the nearest-sized catalog entry of the default
            // category, then the hard-coded fallback, so the result is never null.
            string attachShape = ruleShape
                ?? PickFromCatalog(catalog, defaultCategory, diameterIn)
                ?? defaultFallbackShape;

            // Build decision tag
            string tag = ruleShape != null
                ? ruleDecisionTag
                : (attachShape.StartsWith("FAB_", StringComparison.OrdinalIgnoreCase)
                    ? $"Auto[{defaultCategory}] → catalog"
                    : $"Auto[{defaultCategory}] → procedural");

            // Prefer a catalog rod shape; fall back to the procedural rod
            string catalogRodShape = PickFromCatalog(catalog, "Rod", diameterIn);
            // RodDiameterFt always comes from the size table, even when a catalog rod shape
            // replaces the procedural one.
            string finalRodShape = catalogRodShape ?? rodShape;

            // AttachmentCategory is always the default category, even when a rule picked a shape
            // from another category.
            return new HangerComposition
            {
                RodShapeId        = finalRodShape,
                RodDiameterFt     = rodFt,
                AttachmentShapeId = attachShape,
                AttachmentCategory = defaultCategory,
                DecisionTag       = tag,
            };
        }

        /// <summary>
        /// Looks up the rule for the host's category, size and system. If it carries no
        /// fab support button, the rule of the same category whose size range centre is
        /// nearest is used instead. Then picks the catalog shape tagged with that button.
        /// Returns null if no button is found or no catalog shape carries it.
        /// </summary>
        private static string TryResolveFromRule(Element host, double sizeIn,
            HangerSettings settings, HangerCatalog catalog, out string tag)
        {
            tag = null;
            // Rules apply only when at least one rule exists and a catalog is supplied. Otherwise
            // the caller falls back to defaults.
            if (settings?.Rules == null || settings.Rules.Count == 0) return null;
            if (catalog == null) return null;

            string hostCat = GetHostMepCategory(host);
            string hostSys = GetHostSystemName(host);
            HangerRule match = settings.GetRule(hostCat, sizeIn, hostSys);
            string buttonName = match?.FabSupportButtonName?.Trim();

            // Fallback: if the rule doesn't carry a specific fab button, take the
            // nearest-sized rule of the same category that does.
            if (string.IsNullOrWhiteSpace(buttonName))
            {
                // Rules are ranked by the distance from the midpoint of their size range to the
                // host size. For a range of 2–6 and an 8" host, that distance is 4. Ties keep the
                // order of the rule list.
                var fallback = settings.Rules
                    .Where(r => string.Equals(r.Category, hostCat, StringComparison.OrdinalIgnoreCase)
                             && !string.IsNullOrWhiteSpace(r.FabSupportButtonName))
                    .OrderBy(r => Math.Abs((r.MinSizeInches + r.MaxSizeInches) / 2.0 - sizeIn))
                    .FirstOrDefault();
                if (fallback != null) buttonName = fallback.FabSupportButtonName.Trim();
            }
            if (string.IsNullOrWhiteSpace(buttonName)) return null;

            // Find every catalog shape tagged with this fab button. Multiple
            // service-scoped entries (e.g. one per system) may share the same
            // button; we pick the one whose FabServiceName best matches the
            // host's MEP system, then fall back to the first.
            var entries = catalog.Entries
                .Where(e => string.Equals(e.FabButtonName, buttonName, StringComparison.OrdinalIgnoreCase))
                .ToList();
            if (entries.Count == 0) return null;

            // The service match is a case-insensitive substring test of the system name within
            // FabServiceName. An empty system name never matches, so the first entry sharing the
            // button is used.
            var target = entries.FirstOrDefault(e =>
                    !string.IsNullOrEmpty(hostSys) &&
                    !string.IsNullOrEmpty(e.FabServiceName) &&
                    e.FabServiceName.IndexOf(hostSys, StringComparison.OrdinalIgnoreCase) >= 0)
                ?? entries.First();

            tag = $"Rule → {buttonName}  (svc={target.FabServiceName ?? "?"})";
            return target.ShapeId;
        }

        /// <summary>Classify the host element into one of Pipe / Duct / Conduit.</summary>
        private static string GetHostMepCategory(Element host)
        {
            // A host with no category yields 0, which matches none of the checks and falls through
            // to the service-name test or "Pipe".
            var cat = (int)(host?.Category?.Id.Value ?? 0);
            if (cat == (int)BuiltInCategory.OST_PipeCurves ||
                cat == (int)BuiltInCategory.OST_FlexPipeCurves) return "Pipe";
            if (cat == (int)BuiltInCategory.OST_DuctCurves ||
                cat == (int)BuiltInCategory.OST_FlexDuctCurves ||
                cat == (int)BuiltInCategory.OST_FabricationDuctwork) return "Duct";
            if (cat == (int)BuiltInCategory.OST_Conduit) return "Conduit";
            // Fallback: inspect fabrication service name
            if (host is FabricationPart fp)
            {
                var n = (fp.ServiceName ?? "").ToLowerInvariant();
                if (n.Contains("duct")) return "Duct";
                if (n.Contains("conduit")) return "Conduit";
            }
            // Anything unrecognised is treated as pipe, so its rules and defaults apply.
            return "Pipe";
        }

        private static string GetHostSystemName(Element host)
        {
            try
            {
                // For fabrication parts the service name stands in for the system name. Any
                // exception while reading a system name yields "", which disables service
                // matching.
                if (host is FabricationPart fp) return fp.ServiceName ?? "";
                if (host is MEPCurve mc)
                {
                    var s = mc.MEPSystem?.Name;
                    if (!string.IsNullOrEmpty(s)) return s;
                }
            }
            catch { }
            return "";
        }

        /// <summary>Picks a riser clamp, preferring one whose service matches the host's system.</summary>
        public static string TryPickRiserClamp(HangerCatalog catalog, Element host, double sizeIn)
        {
            if (catalog == null) return null;
            string hostSys = GetHostSystemName(host);
            // Only clamps whose service matches the host system are considered here. When none
            // matches, the choice falls back to the nearest size across all riser clamps.
            var candidates = catalog.ByCategory("Riser Clamp")
                .Where(e => !string.IsNullOrEmpty(hostSys) &&
                            !string.IsNullOrEmpty(e.FabServiceName) &&
                            e.FabServiceName.IndexOf(hostSys, StringComparison.OrdinalIgnoreCase) >= 0)
                .OrderBy(e => e.SizeInches <= 0 ? double.MaxValue : Math.Abs(e.SizeInches - sizeIn))
                .FirstOrDefault();
            if (candidates != null) return candidates.ShapeId;
            return PickFromCatalog(catalog, "Riser Clamp", sizeIn);
        }

        private static string PickFromCatalog(HangerCatalog catalog, string category, double sizeIn)
        {
            if (catalog == null || string.IsNullOrEmpty(category)) return null;
            var entries = catalog.ByCategory(category).ToList();
            if (entries.Count == 0) return null;
            // Entries with a size of 0 or less sort last, so they are chosen only when no sized
            // entry exists.
            return entries.OrderBy(e => e.SizeInches <= 0 ? double.MaxValue : Math.Abs(e.SizeInches - sizeIn))
                          .First().ShapeId;
        }

        /// <summary>Best-effort size detection, in inches, across pipes, ducts, and fabrication parts.</summary>
        public static double GetNominalSizeInches(Element host)
        {
            if (host == null) return 0;

            // Fabrication parts: use the first connector that reports a size.
            if (host is FabricationPart fp)
            {
                ConnectorSet cs = null;
                try { cs = fp.ConnectorManager?.Connectors; } catch { }
                if (cs != null)
                {
                    // The first connector reporting a positive size wins, and connectors that
                    // throw are skipped.
                    foreach (Connector c in cs)
                    {
                        try
                        {
                            double d = ConnectorMaxDimensionInches(c);
                            if (d > 0) return d;
                        }
                        catch { }
                    }
                }
                // Last resort: fabrication size parameter (feet)
                var dp = fp.get_Parameter(BuiltInParameter.FABRICATION_PART_SIZE);
                // Revit stores lengths internally in feet, hence the ×12 to get inches.
                if (dp != null && dp.AsDouble() > 0) return dp.AsDouble() * 12.0;
                return 0;
            }

            if (host is Pipe pipe)
            {
                var p = pipe.get_Parameter(BuiltInParameter.RBS_PIPE_DIAMETER_PARAM);
                if (p != null) return p.AsDouble() * 12.0;
            }
            if (host is Duct duct)
            {
                var round   = duct.get_Parameter(BuiltInParameter.RBS_CURVE_DIAMETER_PARAM);
                if (round != null && round.AsDouble() > 0) return round.AsDouble() * 12.0;
                var width = duct.get_Parameter(BuiltInParameter.RBS_CURVE_WIDTH_PARAM);
                var depth = duct.get_Parameter(BuiltInParameter.RBS_CURVE_HEIGHT_PARAM);
                // A rectangular duct reports its larger side, for example 24×12 gives 24.
                if (width != null && depth != null)
                    return Math.Max(width.AsDouble(), depth.AsDouble()) * 12.0;
            }

            if (host is MEPCurve mep)
            {
                try { return mep.Diameter * 12.0; }
                catch { /* ducts throw if not round */ }
            }
            // Returning 0 means the size is unknown. Callers then use the smallest rod band.
            return 0;
        }

        private static bool IsDuctwork(Element host)
        {
            if (host is Duct) return true;
            return host is FabricationPart fp && fp.Category?.Id?.Value == (long)BuiltInCategory.OST_FabricationDuctwork;
        }

        private static bool IsRoundDuct(Element host)
        {
            if (!IsDuctwork(host)) return false;
            return DetectDuctShape(host) != DuctShape.Rectangular;
        }

        private static bool IsRectangularDuct(Element host)
        {
            if (!IsDuctwork(host)) return false;
            return DetectDuctShape(host) == DuctShape.Rectangular;
        }

        private enum DuctShape { Unknown, Round, Rectangular }

        /// <summary>
        /// Detect whether a duct host is round or rectangular.
        /// Native ducts use their curve parameters; fabrication parts use the
        /// connector profile type.
        /// </summary>
        private static DuctShape DetectDuctShape(Element host)
        {
            // Native Duct — direct curve parameters are authoritative
            if (host is Duct duct)
            {
                var dR = duct.get_Parameter(BuiltInParameter.RBS_CURVE_DIAMETER_PARAM);
                if (dR != null && dR.AsDouble() > 0) return DuctShape.Round;
                var w = duct.get_Parameter(BuiltInParameter.RBS_CURVE_WIDTH_PARAM);
                var h = duct.get_Parameter(BuiltInParameter.RBS_CURVE_HEIGHT_PARAM);
                if (w != null && h != null && w.AsDouble() > 0 && h.AsDouble() > 0) return DuctShape.Rectangular;
                return DuctShape.Unknown;
            }

            // Fabrication Duct — read connector shape
            if (host is FabricationPart fab)
            {
                ConnectorSet cs = null;
                try { cs = fab.ConnectorManager?.Connectors; } catch { }
                if (cs != null)
                {
                    foreach (Connector c in cs)
                    {
                        try
                        {
                            switch (c.Shape)
                            {
                                case ConnectorProfileType.Round:
                                    return DuctShape.Round;
                                case ConnectorProfileType.Rectangular:
                                // Oval connectors count as rectangular, matching how sizing uses
                                // their larger side.
                                case ConnectorProfileType.Oval:       // treat oval as rect for hanger purposes
                                    return DuctShape.Rectangular;
                            }
                        }
                        catch { }
                    }
                }
                return DuctShape.Unknown;
            }

            return DuctShape.Unknown;
        }

        private static double ConnectorMaxDimensionInches(Connector c)
        {
            if (c == null) return 0;
            try
            {
                // ConnectorProfileType: 0=Round, 1=Rectangular, 2=Oval
                if (c.Shape == ConnectorProfileType.Round)
                    return c.Radius * 2.0 * 12.0;
                if (c.Shape == ConnectorProfileType.Rectangular ||
                    c.Shape == ConnectorProfileType.Oval)
                    return Math.Max(c.Width, c.Height) * 12.0;
            }
            catch { }
            return 0;
        }
    }
}
