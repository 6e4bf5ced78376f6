#nullable disable
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Autodesk.Revit.DB;
using FentaRel.Models;
using FentaRel.Services.Hangers;
using Newtonsoft.Json;

namespace FentaRel.Services
{
    public partial class HangerService
    {
        // Adds the insulation element ids of a pipe or duct host to the list, skipping duplicates.
        private void AddInsulationIds(ElementId hostId, List<long> into)
        {
            try
            {
                Element host = _doc.GetElement(hostId);
                if (!(host is Autodesk.Revit.DB.Plumbing.Pipe) && !(host is Autodesk.Revit.DB.Mechanical.Duct)) return;
                var ids = InsulationLiningBase.GetInsulationIds(_doc, hostId);
                if (ids == null) return;
                foreach (ElementId i in ids)
                {
                    long v = i.Value;
                    // Values are compared as longs, so an id already in the list, from this host
                    // or an earlier one, is not added again.
                    if (!into.Contains(v)) into.Add(v);
                }
            }
            catch { }
        }

        // All connectors of an element — FabricationParts, native MEPCurves and family instances
        // (through their MEPModel's ConnectorManager).
        private static IEnumerable<Connector> GetAllConnectors(Element e)
        {
            ConnectorManager cm = null;
            try
            {
                // FabricationPart is checked first and FamilyInstance last. An element with no
                // connector manager, or one that throws, yields nothing.
                if (e is FabricationPart fp) cm = fp.ConnectorManager;
                else if (e is MEPCurve curve) cm = curve.ConnectorManager;
                else if (e is FamilyInstance fi) cm = fi.MEPModel?.ConnectorManager;
            }
            catch { }
            if (cm == null) yield break;
            ConnectorSet connectors = null;
            try { connectors = cm.Connectors; } catch { }
            if (connectors == null) yield break;
            foreach (Connector c in connectors) yield return c;
        }

        public IList<(Element element, double maxAllowed, double actual)> FindUnsupportedLengths(IList<Element> elements)
        {
            var list = new List<(Element, double, double)>();
            foreach (Element element in elements)
            {
                if (IsUnderground(element))
                {
                    continue; // underground runs are skipped
                }
                if (!(element.Location is LocationCurve locationCurve))
                {
                    continue; // only curve-based MEP can be split for length
                }
                double actualLength = locationCurve.Curve.Length;
                string mepCat = GetMEPCategory(element);
                double sizeIn = GetSizeInches(element);
                string sysName = GetSystemName(element);
                HangerRule rule = _cfg.GetRule(mepCat, sizeIn, sysName, null, GetSolidCatalogNominalSizeInches(element));
                // Runs with no matching rule are never reported, however long they are.
                if (rule != null && actualLength > rule.MaxSpanFeet)
                {
                    list.Add((element, rule.MaxSpanFeet, actualLength));
                }
            }
            return list;
        }

        public int FixUnsupportedLengths(IList<(Element element, double maxAllowed, double actual)> issues, double overrideLengthFeet = 0.0)
        {
            int count = 0;
            foreach (var item in issues)
            {
                Element element = item.element;
                double maxAllowed = item.maxAllowed;
                // An override length above zero replaces every issue's own maximum span. Zero or a
                // negative value keeps each rule's span.
                double num = ((overrideLengthFeet > 0.0) ? overrideLengthFeet : maxAllowed);
                try
                {
                    // A split that fails or throws is left out of the count, and the remaining
                    // issues are still processed.
                    if (SplitMEPCurve(element, num))
                    {
                        count++;
                    }
                }
                catch { }
            }
            return count;
        }

        public IList<(XYZ point, double rodLength)> GetEmbedLocations(IList<Element> elements)
        {
            View3D default3DView = GetDefault3DView();
            var list = new List<(XYZ, double)>();
            foreach (Element element in elements)
            {
                if (IsUnderground(element))
                {
                    continue; // underground runs get no embed points
                }
                if (!(element.Location is LocationCurve locationCurve))
                    continue; // only curve-based MEP can be hung
                {
                    Curve curve = locationCurve.Curve;
                    string mepCat = GetMEPCategory(element);
                    double sizeIn = GetSizeInches(element);
                    string sysName = GetSystemName(element);
                    HangerRule rule = _cfg.GetRule(mepCat, sizeIn, sysName, null, GetSolidCatalogNominalSizeInches(element));
                    if (rule == null)
                        continue;
                    double length = curve.Length;
                    // Hangers sit at half a span in, then one full span apart, so each end
                    // overhang is at most half a span. Example: a 10 ft run with 4 ft span samples
                    // 2, 6 and 10; 10 is not below the length, so only 2 and 6 are kept. A run
                    // shorter than half a span gets no hanger.
                    for (double num = rule.MaxSpanFeet * 0.5; num < length; num += rule.MaxSpanFeet)
                    {
                        // Evaluate is normalized here, so the distance along the curve is turned
                        // into a 0..1 parameter first; 2 ft on a 10 ft run becomes 0.2.
                        XYZ point = curve.Evaluate(num / length, normalized: true);
                        double rodLength = GetRodLength(point, default3DView, element.Id);
                        // A non-positive rod length means the rod path is blocked; skip this sample.
                        if (rodLength > 0.0)
                            list.Add((point, rodLength));
                    }
                }
            }
            return list;
        }

        private FamilySymbol GetSymbolForRule(HangerRule rule, Dictionary<string, FamilySymbol> cache)
        {
            // The cache key is the support service name, otherwise the configured family name,
            // otherwise a fixed default key. A bundled-family rule also adds its button name, so
            // rules that share a key share one symbol only when their button names match.
            string key = (!string.IsNullOrEmpty(rule.FabSupportServiceName) ? rule.FabSupportServiceName : (_cfg.HangerFamilyName ?? "__default__"));
            if (string.Equals(rule.HangerSource, "RFA", StringComparison.OrdinalIgnoreCase) && !string.IsNullOrEmpty(rule.FabSupportButtonName))
                key = "RFA|" + rule.FabSupportButtonName + "|" + key;
            if (cache.TryGetValue(key, out FamilySymbol value))
            {
                return value;
            }
            FamilySymbol fs = null;

            bool isRfa = string.Equals(rule.HangerSource, "RFA", StringComparison.OrdinalIgnoreCase);
            // A bundled family named by the rule's button is tried first and takes priority over
            // every match by service name.
            if (isRfa && !string.IsNullOrEmpty(rule.FabSupportButtonName))
            {
                TryLoadBundledHangerFamily(rule.FabSupportButtonName);
                fs = new FilteredElementCollector(_doc).OfClass(typeof(FamilySymbol)).Cast<FamilySymbol>().FirstOrDefault((FamilySymbol fs2) => fs2.Family.Name.Equals(rule.FabSupportButtonName, StringComparison.OrdinalIgnoreCase));
                if (fs != null)
                {
                    cache[key] = fs;
                    return fs;
                }
            }

            if (isRfa && !string.IsNullOrEmpty(_cfg.HangerFamilyName))
            {
                // Ensure the bundled .rfa is present so the user-selected fallback family actually
                // resolves to a placeable symbol on a machine that doesn't already have it loaded.
                TryLoadBundledHangerFamily(_cfg.HangerFamilyName);
            }

            if (!string.IsNullOrEmpty(rule.FabSupportServiceName))
            {
                string target = rule.FabSupportServiceName;
                // The match goes both ways on a substring, case-insensitive: a family name
                // containing the service name matches, and so does one contained in it. The first
                // such symbol found wins.
                fs = new FilteredElementCollector(_doc).OfClass(typeof(FamilySymbol)).Cast<FamilySymbol>().FirstOrDefault((FamilySymbol fs2) => fs2.Family.Name.IndexOf(target, StringComparison.OrdinalIgnoreCase) >= 0 || target.IndexOf(fs2.Family.Name, StringComparison.OrdinalIgnoreCase) >= 0);
            }

            if (fs == null && !string.IsNullOrEmpty(_cfg.HangerFamilyName))
            {
                fs = new FilteredElementCollector(_doc).OfClass(typeof(FamilySymbol)).Cast<FamilySymbol>().FirstOrDefault((FamilySymbol fs2) => fs2.Family.Name.Equals(_cfg.HangerFamilyName, StringComparison.OrdinalIgnoreCase) && (string.IsNullOrEmpty(_cfg.HangerTypeName) || fs2.Name.Equals(_cfg.HangerTypeName, StringComparison.OrdinalIgnoreCase)));
            }

            // As a last resort any symbol in a hanger-type category whose family name suggests a
            // support is taken. This may not be the family the rule meant.
            if (fs == null)
            {
                fs = new FilteredElementCollector(_doc).OfClass(typeof(FamilySymbol)).Cast<FamilySymbol>().FirstOrDefault((FamilySymbol fs2) =>
                {
                    if (!IsHangerCandidateCategory(fs2.Category)) return false;
                    string lower = (fs2.Family.Name ?? "").ToLowerInvariant();
                    return lower.Contains("hanger") || lower.Contains("support")
                        || lower.Contains("trapeze") || lower.Contains("clevis");
                });
            }

            // A null result is not cached, so a later call with the same key searches again.
            if (fs != null)
            {
                cache[key] = fs;
            }
            return fs;
        }

        /// <summary>
        /// Loads a hanger family from the add-in's Families\Hangers folder when the project
        /// doesn't have it yet, and activates its types. Each family name is tried only once.
        /// </summary>
        private void TryLoadBundledHangerFamily(string familyName)
        {
            if (string.IsNullOrEmpty(familyName)) return;

            // If the project already has the family, nothing is loaded, and the name is not
            // recorded as attempted.
            if (new FilteredElementCollector(_doc).OfClass(typeof(Family)).Cast<Family>()
                .Any(f => f.Name.Equals(familyName, StringComparison.OrdinalIgnoreCase)))
                return;

            // The name is recorded before the load is attempted, so a missing file or a failed
            // load is not retried for the same name.
            if (_bundledLoadAttempted.Contains(familyName)) return;
            _bundledLoadAttempted.Add(familyName);

            try
            {
                string dir = Path.GetDirectoryName(typeof(HangerService).Assembly.Location);
                if (string.IsNullOrEmpty(dir)) return;
                string path = Path.Combine(dir, "Families", "Hangers", familyName + ".rfa");
                if (!File.Exists(path)) return;
                if (_doc.LoadFamily(path, new FentaRelFamilyLoadOptions(), out Family family) && family != null)
                {
                    // Symbols are activated because an inactive symbol cannot be used to place
                    // instances.
                    foreach (ElementId id in family.GetFamilySymbolIds())
                    {
                        if (_doc.GetElement(id) is FamilySymbol symbol && !symbol.IsActive)
                            symbol.Activate();
                    }
                }
            }
            catch { }
        }

        private static bool IsHangerCandidateCategory(Category cat)
        {
            if (cat == null) return false;
            BuiltInCategory bic = (BuiltInCategory)cat.Id.Value;
            // Fabrication parts, conduit/cable tray fittings, pipe/duct accessories,
            // structural framing, mechanical equipment, generic models
            return bic == BuiltInCategory.OST_FabricationPipework
                || bic == BuiltInCategory.OST_FabricationHangers
                || bic == BuiltInCategory.OST_FabricationDuctwork
                || bic == BuiltInCategory.OST_ConduitFitting
                || bic == BuiltInCategory.OST_CableTrayFitting
                || bic == BuiltInCategory.OST_PipeAccessory
                || bic == BuiltInCategory.OST_DuctAccessory
                || bic == BuiltInCategory.OST_StructuralFraming
                || bic == BuiltInCategory.OST_MechanicalEquipment
                || bic == BuiltInCategory.OST_GenericModel;
        }

        private double GetRodLength(XYZ pipePoint, View3D view3d)
        {
            // Overload without a host; delegates to the host-aware version.
            return GetRodLength(pipePoint, view3d, ElementId.InvalidElementId);
        }

        private double GetRodLength(XYZ pipePoint, View3D view3d, ElementId hostId)
        {
            if (view3d == null) return _cfg.MinRodLengthFeet;   // no view to ray-cast

            var idList = GetEnabledStructuralCategoryIds();
            // With no structure categories enabled there is nothing to hit, so the minimum rod
            // length is returned and no ray is cast.
            if (idList.Count == 0) return _cfg.MinRodLengthFeet;    // nothing enabled → shortest rod length

            XYZ direction = XYZ.BasisZ;
            // The clearance setting is in inches and ray proximity is in feet, so it is divided by
            // 12. Example: 6 in gives 0.5 ft.
            double clearanceFt = _cfg.ClearanceInches / 12.0;

            try
            {
                if (_cfg.ClashAwareRodPath)
                    return GetRodLengthClashAware(pipePoint, direction, view3d,
                                                    hostId, idList, clearanceFt);

                bool useFraming = _cfg.UseStructuralFraming;
                ReferenceIntersector refIntersector;
                if (!useFraming)
                {
                    // Hanging from framing is off: ray-cast the configured filter PLUS the framing
                    // categories so a beam or truss in the rod path can be detected and refused.
                    List<ElementId> idListWithExtras = new List<ElementId>(idList);
                    // With framing off, framing is still ray-cast so it can block a position; with
                    // framing on it is only hit if the filter already includes it.
                    idListWithExtras.AddRange(Hangers.FramingClearanceChecker.Categories
                        .Select(c => new ElementId(c)));
                    var catMulti = new ElementMulticategoryFilter(idListWithExtras);
                    refIntersector = new ReferenceIntersector(catMulti, FindReferenceTarget.Face, view3d)
                    { FindReferencesInRevitLinks = _cfg.IncludeLinkedStructure };
                }
                else
                {
                    var catMulti = new ElementMulticategoryFilter(idList);
                    refIntersector = new ReferenceIntersector(catMulti, FindReferenceTarget.Face, view3d)
                    { FindReferencesInRevitLinks = _cfg.IncludeLinkedStructure };
                }
                var nearest = refIntersector.FindNearest(pipePoint, direction);
                // With no hit overhead the maximum rod length is returned. A ray that leaves the
                // model still produces a hanger.
                if (nearest == null) return _cfg.MaxRodLengthFeet;   // nothing overhead → longest rod length

                if (useFraming)
                {
                    // Any element in the filter is a valid ceiling.
                    double normalRod = nearest.Proximity - clearanceFt;
                    // The rod length is the distance to the hit less the clearance, clamped to the
                    // configured range. Example: a 9 ft hit with 0.5 ft clearance and a maximum of
                    // 6 ft gives 6 ft.
                    return Math.Max(_cfg.MinRodLengthFeet, Math.Min(normalRod, _cfg.MaxRodLengthFeet));
                }

                // Framing off: did the ray land on a beam or truss?
                var refElem = ResolveRefElement(nearest);
                if (IsFraming(refElem))
                {
                    HangerTrace.Log($"   Rod path blocked: a beam or truss stands where the rod would go (hanging from beams and trusses is off)");
                    // Callers skip a position when the rod length is not positive; -1 is the value
                    // used for that.
                    return -1.0;   // sentinel: skip placement
                }

                // Otherwise the nearest hit is from the configured filter — normal rod-length behaviour.
                double rodLength = nearest.Proximity - clearanceFt;
                return Math.Max(_cfg.MinRodLengthFeet, Math.Min(rodLength, _cfg.MaxRodLengthFeet));
            }
            catch { return _cfg.MinRodLengthFeet; }
        }

        // Clash-aware rod path: walk the hits upward from the host in order of distance, ignoring
        // the host, its insulation and other FentaRel hangers. The first remaining hit decides:
        // an element of an enabled structure category sets the rod length; any other element
        // blocks the rod path (-1, the position is skipped).
        private double GetRodLengthClashAware(
            XYZ origin,
            XYZ rayDir,
            View3D view3d,
            ElementId hostId,
            IList<ElementId> structureCatIds,
            double clearance)
        {
            var intersector = new ReferenceIntersector(view3d)
            {
                FindReferencesInRevitLinks = _cfg.IncludeLinkedStructure,
                TargetType = FindReferenceTarget.Face
            };

            IList<ReferenceWithContext> allHits;
            try { allHits = intersector.Find(origin, rayDir); }
            catch { return -1.0; }

            if (allHits == null || allHits.Count == 0)
                return _cfg.MaxRodLengthFeet;

            var structureCatSet = new HashSet<long>(structureCatIds.Select(id => id.Value));
            var skipSet = new HashSet<long>();
            if (hostId != ElementId.InvalidElementId)
            {
                var host = _doc.GetElement(hostId);
                if (host is Autodesk.Revit.DB.Plumbing.Pipe || host is Autodesk.Revit.DB.Mechanical.Duct)
                {
                    try
                    {
                        var insulIds = InsulationLiningBase.GetInsulationIds(_doc, hostId);
                        foreach (var id in insulIds) skipSet.Add(id.Value);
                    }
                    catch { }
                }
            }

            // Hits are sorted by distance, so the first one that is not ignored decides the
            // result.
            foreach (var rwc in allHits.OrderBy(r => r.Proximity))
            {
                // Ignore hits at the ray origin.
                if (rwc.Proximity < 1e-6) continue;

                Element e = ResolveRefElement(rwc);
                if (e == null) continue;
                if (hostId != ElementId.InvalidElementId && e.Id == hostId) continue;
                if (skipSet.Contains(e.Id.Value)) continue;

                // Never stand a rod on another FentaRel hanger.
                if (IsFentaRelHangerTag(e)) continue;

                // An element with no category gets id 0, which is never in the structure set, so
                // it blocks the rod path.
                long catId = e.Category?.Id?.Value ?? 0;

                if (structureCatSet.Contains(catId))
                {
                    double rod = rwc.Proximity - clearance;
                    return Math.Max(_cfg.MinRodLengthFeet, Math.Min(rod, _cfg.MaxRodLengthFeet));
                }

                // Anything else in the rod path blocks it.
                return -1.0;
            }

            // Every hit was ignored, so the path above counts as clear up to the maximum rod
            // length.
            return _cfg.MaxRodLengthFeet;
        }

        // Pull the Element out of a ReferenceWithContext. Handles links by resolving
        // the LinkedElementId against the linked document.
        private Element ResolveRefElement(ReferenceWithContext rwc)
        {
            try
            {
                Reference r = rwc.GetReference();
                if (r == null) return null;
                // A hit in a linked model carries the link instance id in ElementId and the
                // element id in LinkedElementId. The element is looked up in the link's document.
                if (r.LinkedElementId != ElementId.InvalidElementId)
                {
                    var host = _doc.GetElement(r.ElementId) as RevitLinkInstance;
                    return host?.GetLinkDocument()?.GetElement(r.LinkedElementId);
                }
                return _doc.GetElement(r.ElementId);
            }
            catch { return null; }
        }

        private static bool IsFentaRelHangerTag(Element e)
        {
            try
            {
                Parameter tag = e.get_Parameter(BuiltInParameter.ALL_MODEL_INSTANCE_COMMENTS);
                var val = tag?.AsString();
                // This matches the prefix that PlaceHanger writes into the comments parameter.
                return !string.IsNullOrEmpty(val) && val.StartsWith("FentaRel|", StringComparison.Ordinal);
            }
            catch { return false; }
        }

        private void PlaceHanger(FamilySymbol symbol, XYZ point, double rodLength, Element host,
                                  XYZ ductDir = null)
        {
            FamilyInstance fi;
            // An MEP curve host uses the host-aware overload; any other host or null places the
            // hanger as a free instance.
            if (host is MEPCurve mep)
            {
                // Host-based creation when the host is an MEP curve.
                fi = _doc.Create.NewFamilyInstance(point, symbol, mep, Autodesk.Revit.DB.Structure.StructuralType.NonStructural);
            }
            else
            {
                fi = _doc.Create.NewFamilyInstance(point, symbol, Autodesk.Revit.DB.Structure.StructuralType.NonStructural);
            }

            // Host-driven sizing parameters (duct width, insulation thickness, clearance, rod span).
            TrySetConfiguredHangerParams(fi, host);

            // Tag the instance as FentaRel-owned so it can be recognized later.
            // We use the ALL_MODEL_INSTANCE_COMMENTS built-in param — universal, harmless.
            try
            {
                Parameter tag = fi.get_Parameter(BuiltInParameter.ALL_MODEL_INSTANCE_COMMENTS);
                if (tag != null && !tag.IsReadOnly && tag.StorageType == StorageType.String && host != null)
                {
                    // The tag holds the host's UniqueId, so a hanger can be traced back to its
                    // host and is skipped by the clash-aware rod path.
                    tag.Set($"FentaRel|Hanger|{host.UniqueId}");
                }
            }
            catch { /* tagging is best-effort */ }

            // Rotate to match host direction before centering, so the offset from the
            // host's centerline is measured on the aligned instance.
            if (ductDir != null)
                TryRotateToDuct(fi, point, ductDir);

            // Centre the instance across the host.
            if (ductDir != null && !TryAlignToCenterRef(fi, point, ductDir))
            {
                // Bbox fallback: move the type bounding box center onto the host point,
                // perpendicular to the duct direction.
                try
                {
                    BoundingBoxXYZ typeBB = null;
                    try { typeBB = symbol.get_BoundingBox(null); } catch { }
                    Transform inst = null;
                    try { inst = fi.GetTotalTransform(); } catch { }
                    if (typeBB != null && inst != null)
                    {
                        // The type bounding box is in family-local coordinates; the instance
                        // transform puts its centre into model space so it can be compared with
                        // the host point.
                        XYZ lc = (typeBB.Min + typeBB.Max) * 0.5;       // type-local bbox center
                        XYZ wc = inst.OfPoint(lc);                      // where the bbox center sits now
                        // This is the plan vector at right angles to the duct. A vertical duct
                        // gives a zero vector, and then the fallback does nothing.
                        XYZ perp = new XYZ(-ductDir.Y, ductDir.X, 0);
                        if (perp.GetLength() > 1e-9)
                        {
                            perp = perp.Normalize();
                            var v = point - wc;
                            // Only the part of the offset across the duct is used, so the move
                            // never slides the hanger along the run or changes its height.
                            double off = v.X * perp.X + v.Y * perp.Y;   // signed offset, centerline ⟂
                            var shift = new XYZ(perp.X * off, perp.Y * off, 0);
                            // Moves under about 1e-4 ft are skipped, so an instance that is
                            // already centred is not moved.
                            if (shift.GetLength() > 1e-4)
                                ElementTransformUtils.MoveElement(_doc, fi.Id, shift);
                        }
                    }
                }
                catch { }
            }

            // Write back rod length to the first rod-length parameter the family has.
            Parameter rodLengthParam = FFParamCompat.GetFF(fi, "Rod Length")
                                        ?? FFParamCompat.GetFF(fi, "Strap Extension")
                                        ?? FFParamCompat.GetFF(fi, "Length")
                                        ?? FFParamCompat.GetFF(fi, "Height");
            // Only the first of these names the family has is written. If that one is read-only or
            // not a length, no later name is tried.
            if (rodLengthParam != null && !rodLengthParam.IsReadOnly && rodLengthParam.StorageType == StorageType.Double)
            {
                rodLengthParam.Set(rodLength);
            }

            // Per-end rod extensions; no-op on families that lack them.
            TrySetInstanceDouble(fi, "Upper Rod Extension_1", rodLength);
            TrySetInstanceDouble(fi, "Upper Rod Extension_2", rodLength);

        }

        // Writes host-driven sizing values and the parent link onto the hanger instance. Every
        // write is best-effort: a family lacking a parameter is skipped through the StorageType gate.
        private void TrySetConfiguredHangerParams(FamilyInstance fi, Element host)
        {
            if (fi == null || host == null) return;
            try
            {
                double hostWidth = ReadHostWidthFeet(host);
                // With no width readable from parameters or bounding box, no sizing value or
                // parent link is written at all, because a zero width would size the hanger
                // wrongly.
                if (hostWidth <= 0.0) return;

                double insulFt    = GetHostInsulationThicknessFeet(host);
                double clearanceFt = _cfg.RodToInsulationClearanceInches / 12.0;
                // The rod span covers the host width plus insulation and clearance on both sides.
                // Example: a 2 ft duct with 1 in insulation and 0.5 in clearance gives 2 + 2 ×
                // (0.0833 + 0.0417) = 2.25 ft.
                double rodSpan    = hostWidth + 2.0 * (insulFt + clearanceFt);

                TrySetInstanceDouble(fi, "Mechanical Duct Width", hostWidth);
                TrySetInstanceDouble(fi, "Insulation Thickness", insulFt);
                TrySetInstanceDouble(fi, "Clearance", clearanceFt);
                TrySetInstanceDouble(fi, "Rod Span", rodSpan);
                TrySetInstanceText(fi, "FentaRel_ParentId", host.UniqueId);
                TrySetInstanceText(fi, "FentaRel_Kind", "Hanger");
            }
            catch { }
        }
        // Text instance param set; no-op when the family lacks it.
        private static void TrySetInstanceText(FamilyInstance fi, string name, string value)
        {
            Parameter p = FFParamCompat.GetFF(fi, name);
            if (p == null || p.IsReadOnly || p.StorageType != StorageType.String) return;
            try { p.Set(value ?? string.Empty); } catch { }
        }


        // Sets a length parameter (feet) on the instance. No-op when the family lacks the
        // parameter or it isn't a writable length, so it is safe on any hanger.
        private static void TrySetInstanceDouble(FamilyInstance fi, string name, double valueFt)
        {
            Parameter p = FFParamCompat.GetFF(fi, name);
            if (p == null || p.IsReadOnly || p.StorageType != StorageType.Double) return;
            try { p.Set(valueFt); } catch { }
        }

        // Host duct/pipe width: declared width parameters first, then the bbox cross-section
        // across the host's run axis. Insulation is not counted here.
        private static double ReadHostWidthFeet(Element host)
        {
            if (host == null) return 0.0;

            double hostWidth = 0.0;
            foreach (BuiltInParameter bip in new[]
            {
                BuiltInParameter.FAB_INSUL_PRIMARY_INSUL_INTERIOR_WIDTH,
                BuiltInParameter.FAB_INSUL_PRIMARY_INSUL_INTERIOR_DIAMETER,
            })
            {
                Parameter p = host.get_Parameter(bip);
                if (p != null && p.StorageType == StorageType.Double)
                {
                    // The widest declared value is kept, so an interior diameter and a width
                    // parameter on one host never shrink each other.
                    try { double v = p.AsDouble(); if (v > hostWidth) hostWidth = v; } catch { }
                }
            }
            foreach (string nm in new[] { "Main Primary Width", "Primary Width", "Duct Width", "Width" })
            {
                Parameter p = FFParamCompat.GetFF(host, nm);
                if (p != null && p.StorageType == StorageType.Double)
                    try { double v = p.AsDouble(); if (v > hostWidth) hostWidth = v; } catch { }
            }

            if (hostWidth <= 0.0)
            {
                try
                {
                    BoundingBoxXYZ bb = host.get_BoundingBox(null);
                    if (bb != null)
                    {
                        double dx = bb.Max.X - bb.Min.X;
                        double dy = bb.Max.Y - bb.Min.Y;
                        double cross = 0.0;
                        XYZ axis = null;
                        if (host.Location is LocationCurve hostLoc && hostLoc.Curve is Line hostLine)
                            axis = hostLine.Direction;
                        if (axis != null && (Math.Abs(axis.X) > 1e-6 || Math.Abs(axis.Y) > 1e-6))
                        {
                            // Width runs across the duct — the perpendicular bbox footprint.
                            cross = Math.Abs(axis.X) > Math.Abs(axis.Y) ? dy : dx;
                        }
                        else
                        {
                            // Vertical or non-line hosts have no plan axis, so the smaller
                            // footprint side stands in for the width.
                            cross = Math.Min(dx, dy);
                        }
                        if (cross > hostWidth) hostWidth = cross;
                    }
                }
                catch { }
            }

            return hostWidth;
        }

        // Host insulation thickness in feet: Fabrication Parts read their own InsulationThickness;
        // pipe/duct hosts read the thickness of their insulation elements.
        private double GetHostInsulationThicknessFeet(Element host)
        {
            if (host == null) return 0.0;
            try
            {
                // A Fabrication part carries its insulation thickness on the part itself; the
                // insulation-element query below finds nothing for it.
                if (host is FabricationPart fp)
                {
                    double ft = fp.InsulationThickness;
                    // NaN, infinite or negative thickness reads as 0, so the rod span never gets
                    // smaller than the host width.
                    return double.IsNaN(ft) || double.IsInfinity(ft) || ft < 0 ? 0.0 : ft;
                }
                if (!(host is Autodesk.Revit.DB.Plumbing.Pipe) && !(host is Autodesk.Revit.DB.Mechanical.Duct))
                    return 0.0;
                var insulIds = InsulationLiningBase.GetInsulationIds(_doc, host.Id);
                if (insulIds == null) return 0.0;
                foreach (var id in insulIds)
                {
                    if (!(_doc.GetElement(id) is InsulationLiningBase il)) continue;
                    Parameter th = il.get_Parameter(BuiltInParameter.RBS_INSULATION_THICKNESS);
                    if (th != null)
                    {
                        // The thickness of the first insulation element with a readable parameter
                        // is returned; other insulation layers are not added in.
                        try { return th.AsDouble(); } catch { }
                    }
                }
            }
            catch { }
            return 0.0;
        }

        private void TryRotateToDuct(FamilyInstance fi, XYZ point, XYZ ductDir)
        {
            try
            {
                // Turn the instance's basis X onto the host duct's run direction (in plan),
                // rotating about a vertical axis through the host point.
                XYZ dir2d = new XYZ(ductDir.X, ductDir.Y, 0);
                if (dir2d.GetLength() < 1e-9) return;
                dir2d = dir2d.Normalize();

                // Target angle: rotate the family's current basis X onto dir2d.
                XYZ targetX = dir2d;
                Transform xform = fi.GetTotalTransform();
                if (xform == null) return;
                XYZ currentX = new XYZ(xform.BasisX.X, xform.BasisX.Y, 0);
                if (currentX.GetLength() < 1e-9) return;
                currentX = currentX.Normalize();
                double dotP = currentX.DotProduct(targetX);
                double crossZ = currentX.CrossProduct(targetX).Z;
                // Atan2 of the cross-product Z and the dot product gives the signed plan angle
                // from the current basis X to the duct direction, so one rotation turns either
                // way.
                double deltaAngle = Math.Atan2(crossZ, dotP); // signed, in (-π, π]

                // Already aligned (within 0.0001 rad) — skip the rotation.
                if (Math.Abs(deltaAngle) < 0.0001) return;

                // Reduce the signed angle into [-π/2, π/2]; either direction along the duct is fine.
                if (deltaAngle > Math.PI / 2) deltaAngle -= Math.PI;
                if (deltaAngle < -Math.PI / 2) deltaAngle += Math.PI;

                // Rotate about a vertical axis through the host point.
                Line axis = Line.CreateBound(point, point + XYZ.BasisZ);
                ElementTransformUtils.RotateElement(_doc, fi.Id, axis, deltaAngle);
            }
            catch { }
        }
    }
}
