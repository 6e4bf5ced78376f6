/*
 * Places hanger meshes described as JSON along MEP elements in a Revit document.
 * PrepareHangerMeshes parses each hanger object's sub-mesh arrays once into PreparedMeshByObj,
 * along with bounds and a strut-top height. RehangForTarget looks up the variants stored in
 * ShapeForgeManifestByParent under the host's UniqueId, deletes that host's earlier hangers, and
 * picks a variant by host width. It then spaces anchors along the host's location curve and, at
 * each anchor, clones, scales, rotates and positions the variant before building a DirectShape and
 * writing its parameters. Shared parameters are bound once per document path, and the created ids
 * are recorded in ShapeForgeHangerIdsByParent under a lock on the per-host list.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace FentaRel.MCP
{
    public partial class McpRoutes
    {
        public static void PrepareHangerMeshes(IEnumerable<JObject> hangerObjects)
        {
            foreach (var obj in hangerObjects)
            {
                // Null objects and objects already in the cache are skipped, so calling this again
                // is cheap, but a later edit to a cached object's JSON is not re-read.
                if (obj == null || PreparedMeshByObj.ContainsKey(obj)) continue;
                // Bounds start inverted so the first vertex sets them. If no vertex is read, MinX
                // stays double.MaxValue, which ApplyHangerPlacementAtAnchor treats as an empty
                // mesh.
                var prep = new PreparedMesh { MinX = double.MaxValue, MinY = double.MaxValue, MinZ = double.MaxValue, MaxX = double.MinValue, MaxY = double.MinValue, MaxZ = double.MinValue };
                // Histogram of vertex Z values in 0.05-unit bands, keyed by floor(z / 0.05), used
                // to find the densest horizontal band.
                var zBuckets = new Dictionary<int, int>();
                var subMeshes = obj["subMeshes"] as JArray;
                // An object without a subMeshes array is never stored in the cache, so later
                // placement finds no entry and warns.
                if (subMeshes != null)
                {
                    foreach (var sm in subMeshes)
                    {
                        var smObj = sm as JObject;
                        var smVertices = smObj?["vertices"] as JArray;
                        var smIndices = smObj?["indices"] as JArray;
                        // A sub-mesh lacking either array is skipped entirely, so it adds nothing
                        // to the bounds or the histogram.
                        if (smVertices == null || smIndices == null) continue;

                        // Vertices are a flat x,y,z sequence, so i % 3 picks the axis. A
                        // non-numeric entry throws out of this method.
                        var vertsCopy = new double[smVertices.Count];
                        for (int i = 0; i < smVertices.Count; i++)
                        {
                            double v = Convert.ToDouble(smVertices[i]);
                            vertsCopy[i] = v;  // cache the parsed value
                            switch (i % 3)
                            {
                                case 0: if (v < prep.MinX) prep.MinX = v; if (v > prep.MaxX) prep.MaxX = v; break;
                                case 1: if (v < prep.MinY) prep.MinY = v; if (v > prep.MaxY) prep.MaxY = v; break;
                                default:
                                    if (v < prep.MinZ) prep.MinZ = v;
                                    if (v > prep.MaxZ) prep.MaxZ = v;
                                    // Example: z = 0.12 gives floor(2.4) = 2; z = -0.01 gives
                                    // floor(-0.2) = -1.
                                    int bkt = (int)Math.Floor(v / 0.05);
                                    int c;
                                    if (!zBuckets.TryGetValue(bkt, out c)) c = 0;
                                    zBuckets[bkt] = c + 1;
                                    break;
                            }
                        }
                        var indicesCopy = new int[smIndices.Count];
                        for (int i = 0; i < smIndices.Count; i++) indicesCopy[i] = Convert.ToInt32(smIndices[i]);
                        prep.SubMeshes.Add(new PreparedSubMesh { Vertices = vertsCopy, Indices = indicesCopy });
                    }
                    // This default is used only when no Z was counted. In that case MinZ is still
                    // double.MaxValue, so the bucket is 0 and StrutTopLocal becomes 0.05.
                    int bestBucket = prep.MinZ < 0 ? (int)Math.Floor(prep.MinZ / 0.05) : 0;
                    int bestCount = 0;
                    foreach (var kv in zBuckets)
                    {
                        // The strict > keeps the first bucket reached in dictionary order when
                        // counts tie.
                        if (kv.Value > bestCount) { bestCount = kv.Value; bestBucket = kv.Key; }
                    }
                    // The strut top is the upper edge of the densest band. For example, bucket 2
                    // gives (2 + 1) * 0.05 = 0.15 in mesh units, which placement treats as meters.
                    prep.StrutTopLocal = (bestBucket + 1) * 0.05;
                    PreparedMeshByObj[obj] = prep;
                }
            }
        }

        /// <summary>Re-place the cached hanger variant for this MEP element.</summary>
        public static List<long> RehangForTarget(Autodesk.Revit.ApplicationServices.Application app, Document doc, Element target, System.Collections.Generic.List<string> warnings)
        {
            // Holds the ids of every DirectShape created. It is empty when the target is null or
            // has no cached variants.
            var created = new List<long>();
            if (target == null) return created;
            string key = target.UniqueId;
            List<JObject> variants;
            if (!ShapeForgeManifestByParent.TryGetValue(key, out variants) || variants == null) return created;

            // Binding runs once per document path. A null PathName is keyed as an empty string,
            // and the flag is set even if binding only produced a warning.
            if (!_fentaRelParamsBoundByDocPath.ContainsKey(doc.PathName ?? ""))
            {
                EnsureFentaRelHangerParams(app, doc, warnings);
                _fentaRelParamsBoundByDocPath[doc.PathName ?? ""] = true;
            }

            // Earlier hangers for this host are removed first, so rehanging replaces them instead
            // of stacking new ones.
            DeleteHangersForParent(doc, key);

            var idList = ShapeForgeHangerIdsByParent.GetOrAdd(key, _ => new List<long>());
            // The list is shared through a concurrent dictionary, so every change to it locks on
            // the list itself.
            lock (idList) { idList.Clear(); }

            // Host width in feet is converted to inches. It is 0 when the host has no width or
            // diameter parameter, which still matches any variant whose range starts at 0.
            double strutWidth_in = GetHostCrossSectionWidth_ft(target) * 12.0;
            // With a non-empty list, SelectHangerVariant always returns an element, so the loop
            // below normally runs for exactly one variant.
            var selected = SelectHangerVariant(variants, strutWidth_in);

            foreach (var variant in selected == null ? variants : new List<JObject> { selected })
            {
                // A failure here becomes a warning for this variant only. DirectShapes already
                // created for earlier anchors are kept.
                try
                {
                    foreach (var anchor in ComputeHangerAnchors(target, variant, warnings))
                    {
                        // Each anchor gets its own clone, so scale and position writes never touch
                        // the cached manifest variant.
                        var obj = (JObject)variant.DeepClone();
                        // Anchor arrays are (x, y, bottomZ, trapezeWidth, direction, rodLength) in
                        // feet and radians. The length checks turn any missing trailing entry into
                        // 0.
                        ApplyHangerPlacementAtAnchor(obj, anchor[0], anchor[1], anchor[2], anchor.Length > 3 ? anchor[3] : 0, anchor.Length > 4 ? anchor[4] : 0, anchor.Length > 5 ? anchor[5] : 0, warnings);
                        // A null result from BuildDirectShape means nothing is recorded or
                        // parameterised for this anchor.
                        var ds = BuildDirectShape(doc, obj, warnings);
                        if (ds != null)
                        {
                            created.Add(ds.Id.Value);
                            lock (idList) { idList.Add(ds.Id.Value); }
                            var customParams = obj["customParams"] as JArray;
                            if (customParams != null)
                            {
                                foreach (var cp in customParams)
                                {
                                    var cpObj = cp as JObject;
                                    if (cpObj == null) continue;
                                    string name = cpObj["name"]?.ToString();
                                    string type = cpObj["type"]?.ToString();
                                    var val = cpObj["value"];
                                    // Entries without a name or value are skipped. The type may be
                                    // null and is passed through as is.
                                    if (string.IsNullOrEmpty(name) || val == null) continue;
                                    SetDirectShapeParam(ds, name, val, type, warnings);
                                }
                            }
                            // FentaRel parameters are written after the custom parameters, so
                            // where a name appears in both, the FentaRel value wins.
                            PopulateFentaRelParams(ds, obj, target, warnings);
                            WriteShapeForgeMeta(ds, obj, target, warnings);
                        }
                    }
                }
                catch (Exception ex) { warnings.Add($"Rehang failed for '{variant["name"]}': {ex.Message}"); }
            }
            return created;
        }

        static void EnsureFentaRelHangerParams(Autodesk.Revit.ApplicationServices.Application app, Document doc, System.Collections.Generic.List<string> warnings)
        {
            try
            {
                // The data directory is created if absent, and the parameter definition file is
                // rewritten on every call before the shared parameters are bound to
                // FentaRelParamCategories.
                string dir = Path.Combine(App.UserDataDir);
                Directory.CreateDirectory(dir);
                string path = Path.Combine(dir, "FentaRel_Params.txt");
                File.WriteAllText(path, FENTAREL_PARAMS_TXT);
                var cats = new HashSet<BuiltInCategory>(FentaRelParamCategories);
                BindSharedParameters(app, doc, path, cats, warnings);
            }
            catch (Exception ex) { warnings.Add("FentaRel param ensure failed: " + ex.Message); }
        }

        /// <summary>
        /// Copies values from the hanger JSON into the DirectShape's FentaRel parameters,
        /// converting to Revit's internal feet. Inch values are divided by 12, rodLengthM is
        /// multiplied by METERS_TO_FEET, and spacingFt is used as is. Any exception becomes one
        /// warning.
        /// </summary>
        static void PopulateFentaRelParams(Autodesk.Revit.DB.DirectShape ds, JObject obj, Element target, System.Collections.Generic.List<string> warnings)
        {
            try
            {
                string kind = obj["kind"]?.ToString();
                if (!string.IsNullOrEmpty(kind)) TrySetText(ds, "FentaRel_Kind", kind);
                if (target != null)
                {
                    // Setting ParentId is wrapped separately so a failure there still lets the
                    // hanger fields below be written.
                    try { TrySetText(ds, "FentaRel_ParentId", target.UniqueId); } catch { }
                }
                var hanger = obj["hanger"] as JObject;
                if (hanger == null) return;
                if (hanger["rodDiameterIn"] != null) TrySetLength_ft(ds, "FentaRel_RodDiameter", Convert.ToDouble(hanger["rodDiameterIn"]) / 12.0);
                if (hanger["rodLengthM"] != null) TrySetLength_ft(ds, "FF_RodLength", Convert.ToDouble(hanger["rodLengthM"]) * METERS_TO_FEET);
                if (hanger["strutWidthIn"] != null) TrySetLength_ft(ds, "FentaRel_StrutWidth", Convert.ToDouble(hanger["strutWidthIn"]) / 12.0);
                if (hanger["trapezeWidthIn"] != null) TrySetLength_ft(ds, "FentaRel_TrapezeWidth", Convert.ToDouble(hanger["trapezeWidthIn"]) / 12.0);
                if (hanger["clearanceIn"] != null) TrySetLength_ft(ds, "FentaRel_Clearance", Convert.ToDouble(hanger["clearanceIn"]) / 12.0);
                if (hanger["spacingFt"] != null) TrySetLength_ft(ds, "FentaRel_Spacing", Convert.ToDouble(hanger["spacingFt"]));
                // "embed" is preferred and "imbed" is accepted as an alternate key. A non-boolean
                // token makes the cast throw into the outer catch, so Vendor is then never set.
                var embedVal = hanger["embed"] ?? hanger["imbed"];
                if (embedVal != null) TrySetYesNo(ds, "FentaRel_Embed", (bool)embedVal);
                if (hanger["vendor"] != null) TrySetText(ds, "FentaRel_Vendor", hanger["vendor"].ToString());
            }
            catch (Exception ex) { warnings.Add("FentaRel param populate failed: " + ex.Message); }
        }
        /// <summary>
        /// These setters silently skip a parameter that is missing or read-only and swallow any
        /// error from Set. The Yes/No setter stores 1 or 0.
        /// </summary>
        static void TrySetText(Element el, string name, string val) { var p = FFParamCompat.GetFF(el, name); if (p != null && !p.IsReadOnly) { try { p.Set(val ?? ""); } catch { } } }
        static void TrySetLength_ft(Element el, string name, double feet) { var p = FFParamCompat.GetFF(el, name); if (p != null && !p.IsReadOnly) { try { p.Set(feet); } catch { } } }
        static void TrySetYesNo(Element el, string name, bool v) { var p = FFParamCompat.GetFF(el, name); if (p != null && !p.IsReadOnly) { try { p.Set(v ? 1 : 0); } catch { } } }

        /// <summary>
        /// Returns the thickest insulation attached to the host, in feet. It returns 0 for a null
        /// host, for no insulation, or on any error.
        /// </summary>
        static double GetInsulationThickness(Element host)
        {
            if (host == null) return 0;
            try
            {
                var doc = host.Document;
                var ids = Autodesk.Revit.DB.InsulationLiningBase.GetInsulationIds(doc, host.Id);
                if (ids == null || ids.Count == 0) return 0;
                double max = 0;
                foreach (var id in ids)
                {
                    var ins = doc.GetElement(id) as Autodesk.Revit.DB.InsulationLiningBase;
                    if (ins == null) continue;
                    try { if (ins.Thickness > max) max = ins.Thickness; } catch { }
                }
                return max;  // feet
            }
            catch { return 0; }
        }

        /// <summary>
        /// Returns the first selected element, in selection order, whose category is fabrication
        /// pipework or ductwork, conduit, cable tray, pipe or duct. It returns null if none matches
        /// or anything throws.
        /// </summary>
        static Element FindHangableSelection(Autodesk.Revit.UI.UIApplication uiApp, Document doc)
        {
            try
            {
                var sel = uiApp?.ActiveUIDocument?.Selection;
                if (sel == null) return null;
                var ids = sel.GetElementIds();
                if (ids == null) return null;
                foreach (var id in ids)
                {
                    var el = doc.GetElement(id);
                    if (el == null) continue;
                    // An element without a category maps to 0, which matches none of the cases.
                    switch ((BuiltInCategory)(el.Category?.Id?.Value ?? 0))
                    {
                        case BuiltInCategory.OST_FabricationPipework:
                        case BuiltInCategory.OST_FabricationDuctwork:
                        case BuiltInCategory.OST_Conduit:
                        case BuiltInCategory.OST_CableTray:
                        case BuiltInCategory.OST_PipeCurves:
                        case BuiltInCategory.OST_DuctCurves:
                            return el;
                    }
                }
            }
            catch { }
            return null;
        }

        /// <summary>
        /// Compute the hanger anchors for an MEP target. Each anchor is
        /// (x_ft, y_ft, bottomZ_ft, trapezeWidth_ft, direction_rad, rodLength_ft).
        /// Per-anchor X/Y are evaluated along the LocationCurve when the target
        /// has one; otherwise the single bbox-midpoint is returned.
        /// </summary>
        static List<double[]> ComputeHangerAnchors(Element target, JObject obj, List<string> warnings)
        {
            var anchors = new List<double[]>();
            if (target == null) return anchors;

            // Read the hanger params we'll use for spacing + clearance
            var hanger = obj?["hanger"] as JObject;
            // The default clearance is 1 inch. An unparsable clearanceIn keeps this default, and
            // the same holds for spacing below.
            double clearance_ft = 1.0 / 12.0;
            if (hanger != null && hanger["clearanceIn"] != null)
            {
                try { clearance_ft = Convert.ToDouble(hanger["clearanceIn"]) / 12.0; } catch { }
            }
            double spacing_ft = 5.0;
            if (hanger != null && hanger["spacingFt"] != null)
            {
                try { spacing_ft = Convert.ToDouble(hanger["spacingFt"]); } catch { }
            }

            double insThk_ft = GetInsulationThickness(target);

            // Half the host's outer duct height or pipe outside diameter = clearance from attach point
            double halfH = 0;
            // The first parameter found wins: duct height, then diameter, then "Main Primary
            // Depth", then pipe outer diameter. If none is found, halfH stays 0 and the strut sits
            // right under the centerline.
            var heightParam = target.get_Parameter(BuiltInParameter.RBS_CURVE_HEIGHT_PARAM)
                           ?? target.get_Parameter(BuiltInParameter.RBS_CURVE_DIAMETER_PARAM)
                           ?? FFParamCompat.GetFF(target, "Main Primary Depth")
                           ?? target.get_Parameter(BuiltInParameter.RBS_PIPE_OUTER_DIAMETER);
            if (heightParam != null)
            {
                try { halfH = heightParam.AsDouble() / 2.0; } catch { }
            }

            double hostWidth_ft = GetHostCrossSectionWidth_ft(target);

            double targetTrapezeWidth_ft = 0;
            if (hanger != null && hanger["trapezeWidthIn"] != null)
            {
                try { targetTrapezeWidth_ft = Convert.ToDouble(hanger["trapezeWidthIn"]) / 12.0; } catch { }
            }
            else if (hostWidth_ft > 0)
            {
                // Used only when trapezeWidthIn is absent. For example, a 1 ft wide host with 1
                // inch of insulation gives 1 + 2 * (1/12 + 0.5/12) = 1.25 ft. An unparsable
                // trapezeWidthIn leaves 0, which keeps the variant's Y scale.
                targetTrapezeWidth_ft = hostWidth_ft + 2.0 * (insThk_ft + 0.5 / 12.0);
            }

            bool extendToLevelAbove = false;
            if (hanger != null && hanger["extendToLevelAbove"] != null)
            {
                try { extendToLevelAbove = (bool)hanger["extendToLevelAbove"]; } catch { }
            }

            var locCurve = target.Location as Autodesk.Revit.DB.LocationCurve;
            // An element without a location curve gets one anchor at its bounding-box midpoint,
            // hung below the box bottom rather than below a centerline.
            if (locCurve?.Curve == null)
            {
                var bb = target.get_BoundingBox(null);
                if (bb == null) { warnings.Add("Target has no bounding box — skipped placement."); return anchors; }
                double midX = (bb.Min.X + bb.Max.X) / 2.0;
                double midY = (bb.Min.Y + bb.Max.Y) / 2.0;
                double bottomZ = bb.Min.Z - insThk_ft - clearance_ft;
                double rodLen = extendToLevelAbove ? ComputeRodLengthToLevel_ft(target.Document, bottomZ) : 0;
                anchors.Add(new double[] { midX, midY, bottomZ, targetTrapezeWidth_ft, 0.0, rodLen });
                return anchors;
            }

            // Compute horizontal direction from curve.
            double dirZ = 0;
            try
            {
                // The direction comes from the chord between the curve ends, so a curved host uses
                // one heading for every anchor. It stays 0 when the ends coincide or the curve
                // throws.
                var dir = (locCurve.Curve.GetEndPoint(1) - locCurve.Curve.GetEndPoint(0));
                if (dir.GetLength() > 1e-9) { dir = dir.Normalize(); dirZ = Math.Atan2(dir.Y, dir.X); }
            }
            catch { }

            double len = locCurve.Curve.Length;
            // Curves shorter than 2 ft get no anchors and no warning.
            if (len < 2.0) return anchors;
            int n = 1;
            // For example, len = 12 ft with spacing 5 ft gives n = ceil(2.4) = 3, and the anchors
            // fall at t = 2, 6 and 10 ft.
            if (spacing_ft > 0 && len > spacing_ft)
                n = (int)Math.Ceiling(len / spacing_ft);

            // Because len is at least 2 here, minT is 0.5 and maxT is len - 0.5, so no anchor sits
            // within 6 inches of either end. For example, spacing 0.5 on a 10 ft run gives a first
            // t of 0.25, which is clamped to 0.5.
            double eps = Math.Min(0.5, len / 2.0);
            double minT = eps;
            double maxT = Math.Max(len - 0.5, len / 2.0);

            for (int i = 0; i < n; i++)
            {
                double t = (i + 0.5) / n * len;
                if (t < minT) t = minT;
                else if (t > maxT) t = maxT;

                // Evaluate with normalized = true takes a 0–1 parameter, so the distance is
                // divided by the curve length.
                double tt = len > 0 ? t / len : 0.5;
                var point = locCurve.Curve.Evaluate(tt, true);
                // For example, a centerline at 10 ft with halfH 0.5, insulation 0.1 and clearance
                // 1/12 puts the strut at about 9.317 ft.
                double botZ = point.Z - halfH - insThk_ft - clearance_ft;
                double rodLen = extendToLevelAbove ? ComputeRodLengthToLevel_ft(target.Document, botZ) : 0;
                anchors.Add(new double[] { point.X, point.Y, botZ, targetTrapezeWidth_ft, dirZ, rodLen });
            }
            return anchors;
        }

        /// <summary>
        /// Returns the distance from the given Z up to the lowest level more than 0.01 ft above it.
        /// For example, Z = 9.5 with levels at 0 and 12 gives 2.5. It returns 0 when no level is
        /// higher or on error.
        /// </summary>
        static double ComputeRodLengthToLevel_ft(Document doc, double strutTopZ_ft)
        {
            if (doc == null) return 0;
            try
            {
                // Collect all levels sorted by elevation, find those above the
                // top end of the rod (strutTopZ_ft).
                var levels = new FilteredElementCollector(doc).OfClass(typeof(Level)).Cast<Level>()
                    .Where(l => l.Elevation > strutTopZ_ft + 0.01)
                    .OrderBy(l => l.Elevation)
                    .ToList();
                if (levels.Count == 0) return 0;
                // The +Z rod terminates at the next level
                double rodLen = levels[0].Elevation - strutTopZ_ft;
                return rodLen > 0 ? rodLen : 0;
            }
            catch { return 0; }
        }

        /// <summary>
        /// Pick the hanger variant whose size range covers `ductWidth_in`.
        /// Falls back to the first variant when none covers it.
        /// </summary>
        public static JObject SelectHangerVariant(List<JObject> variants, double ductWidth_in)
        {
            // Returns the first variant in list order whose inclusive [min, max] width range holds
            // the given width. A missing bound means 0 or double.MaxValue, so a variant with no
            // hanger object matches any non-negative width.
            if (variants == null || variants.Count == 0) return null;
            foreach (var v in variants)
            {
                var h = v?["hanger"] as JObject;
                double minW = 0, maxW = double.MaxValue;
                if (h != null)
                {
                    var mn = h["minDuctWidthIn"]; var mx = h["maxDuctWidthIn"];
                    if (mn != null) { try { minW = Convert.ToDouble(mn); } catch { } }
                    if (mx != null) { try { maxW = Convert.ToDouble(mx); } catch { } }
                }
                if (ductWidth_in >= minW && ductWidth_in <= maxW) return v;
            }
            // None cover it — fall back to the first variant
            return variants[0];
        }

        /// <summary>
        /// The first parameter found wins: "Main Primary Width", then duct width, then diameter,
        /// then pipe outer diameter. The value is in feet, and 0 means none was found or it could
        /// not be read.
        /// </summary>
        static double GetHostCrossSectionWidth_ft(Element target)
        {
            if (target == null) return 0;
            var wParam = FFParamCompat.GetFF(target, "Main Primary Width")
                      ?? target.get_Parameter(BuiltInParameter.RBS_CURVE_WIDTH_PARAM)
                      ?? target.get_Parameter(BuiltInParameter.RBS_CURVE_DIAMETER_PARAM)
                      ?? target.get_Parameter(BuiltInParameter.RBS_PIPE_OUTER_DIAMETER);
            if (wParam != null) { try { return wParam.AsDouble(); } catch { } }
            return 0;
        }

        /// <summary>
        /// Set position + scale + rotation-about-Z on a hanger JSON so its mesh
        /// lands on the anchor and follows the target's direction.
        ///
        /// Scale Y follows the trapeze width, scale X the strut width and scale Z
        /// the rod length (the target rod length, else obj["hanger"]["rodLengthM"]).
        /// </summary>
        static void ApplyHangerPlacementAtAnchor(JObject obj, double tgtMidX_ft, double tgtMidY_ft, double tgtBotZ_ft, double targetTrapezeWidth_ft, double thetaZ_rad, double targetRodLength_ft, List<string> warnings)
        {
            try
            {
                var scaleArr = obj["transform"]?["scale"] as JArray;
                // Existing scale components are read with 1.0 passed as the fallback. Each one is
                // kept unless a value below overrides it.
                double sx = JArrD(scaleArr, 0, 1.0);
                double sy = JArrD(scaleArr, 1, 1.0);
                double sz = JArrD(scaleArr, 2, 1.0);

                PreparedMesh meshPrep;
                // A missing cache entry is prepared on demand for this object alone.
                if (!PreparedMeshByObj.TryGetValue(obj, out meshPrep))
                {
                    // Lazy fallback: populate cache for this one hanger if the
                    // caller didn't pass through PrepareHangerMeshes.
                    PrepareHangerMeshes(new[] { obj });
                    PreparedMeshByObj.TryGetValue(obj, out meshPrep);
                }
                // With no cache entry or no vertices, obj is left unchanged and only a warning is
                // added.
                if (meshPrep == null || meshPrep.MinX == double.MaxValue) { warnings.Add("No vertices found — skipped placement."); return; }

                double minX = meshPrep.MinX;
                double maxX = meshPrep.MaxX;
                double minY = meshPrep.MinY;
                double maxY = meshPrep.MaxY;
                double minZ = meshPrep.MinZ;
                double maxZ = meshPrep.MaxZ;
                double strutTopLocal = meshPrep.StrutTopLocal;

                // Override scale components from params if explicitly set
                var hanger = obj["hanger"] as JObject;
                if (targetTrapezeWidth_ft > 0)
                {
                    // The 1e-6 floor avoids dividing by zero on a mesh that is flat along this
                    // axis.
                    double meshY = Math.Max(maxY - minY, 1e-6);
                    // The target width is converted from feet to meters and divided by the mesh's
                    // Y extent, so the trapeze spans the requested width.
                    sy = (targetTrapezeWidth_ft / METERS_TO_FEET) / meshY;
                }
                if (hanger != null && hanger["strutWidthIn"] != null)
                {
                    try
                    {
                        // For example, 1.625 in * 0.0254 = 0.041275 m over a 0.04 m mesh X extent
                        // gives sx ≈ 1.032.
                        double stMeters = Convert.ToDouble(hanger["strutWidthIn"]) * 0.0254;
                        double meshX = Math.Max(maxX - minX, 1e-6);
                        sx = stMeters / meshX;
                    }
                    catch { }
                }
                if (targetRodLength_ft > 0)
                {
                    // The mesh Z axis is the rod; it runs from the strut top up to MaxZ.
                    double meshZ = Math.Max(maxZ - strutTopLocal, 1e-6);
                    sz = (targetRodLength_ft / METERS_TO_FEET) / meshZ;
                }
                else if (hanger != null && hanger["rodLengthM"] != null)
                {
                    try
                    {
                        double rodM = Convert.ToDouble(hanger["rodLengthM"]);
                        // Without a target rod length, rodLengthM is fitted to the whole Z extent.
                        // A rodLengthM of zero or less keeps the current sz.
                        double meshZ = Math.Max(maxZ - minZ, 1e-6);
                        if (rodM > 0) sz = rodM / meshZ;
                    }
                    catch { }
                }

                // Push scale back into obj
                if (scaleArr != null && scaleArr.Count >= 3)
                { scaleArr[0] = sx; scaleArr[1] = sy; scaleArr[2] = sz; }
                else
                { if (!(obj["transform"] is JObject)) obj["transform"] = new JObject(); obj["transform"]["scale"] = new JArray(sx, sy, sz); }

                // World footprint center after scaling
                double scaledMidX = ((minX + maxX) / 2.0) * sx;
                double scaledMidY = ((minY + maxY) / 2.0) * sy;
                double scaledMinZ = strutTopLocal * sz;

                // Rotate about Z to follow the duct/pipe direction.
                double c = Math.Cos(thetaZ_rad), s = Math.Sin(thetaZ_rad);
                // Standard rotation about Z. For example, θ = 90° turns a centre at (1, 0) into
                // (0, 1).
                double rotX = scaledMidX * c - scaledMidY * s;
                double rotY = scaledMidX * s + scaledMidY * c;

                // Solve for translation so the rotated footprint center lands at
                // (tgtMidX, tgtMidY) and the strut top lands at tgtBotZ.
                double tgtMidX_m = tgtMidX_ft / METERS_TO_FEET;
                double tgtMidY_m = tgtMidY_ft / METERS_TO_FEET;
                double tgtBotZ_m = tgtBotZ_ft / METERS_TO_FEET;
                double posX = tgtMidX_m - rotX;
                double posY = tgtMidY_m - rotY;
                // This puts the scaled strut top, not the mesh's lowest point, at the anchor's
                // bottom Z.
                double posZ = tgtBotZ_m - scaledMinZ;

                var transform = obj["transform"] as JObject;
                if (transform == null) { transform = new JObject(); obj["transform"] = transform; }
                var posArr = transform["position"] as JArray;
                // A missing or short position array is replaced with zeros before it is written.
                if (posArr == null || posArr.Count < 3) { posArr = new JArray(0.0, 0.0, 0.0); transform["position"] = posArr; }
                posArr[0] = posX; posArr[1] = posY; posArr[2] = posZ;

                var rotArr = transform["rotation"] as JArray;
                if (rotArr == null || rotArr.Count < 3) { rotArr = new JArray(0.0, 0.0, 0.0); transform["rotation"] = rotArr; }
                // Only the Z rotation is set. Any X and Y rotation in the variant is kept as it
                // was.
                rotArr[2] = thetaZ_rad;
            }
            catch (Exception ex) { warnings.Add("Hanger placement failed: " + ex.Message); }
        }
    }
}
