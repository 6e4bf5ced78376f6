/*
 * Builds a JSON snapshot of one Revit element for an inspector panel, and writes single parameter
 * edits back to the model. InspectCurrentSelection takes the first selected id and passes it to
 * InspectById. InspectById fills sections for identity, geometry, connectors, parameters,
 * fabrication data, spatial context and connector validation. Each section comes from its own
 * private builder that reads the element on its own. Almost every API read sits in its own
 * try/catch, so a failed read drops one field rather than the whole snapshot. SetParameter
 * resolves a parameter by id, GUID or name, writes it inside a transaction and reads the stored
 * value back. Expected failures come back as {"ok": false, "error": ...} objects built by Err.
 */
using System;
using System.Linq;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Mechanical;
using Autodesk.Revit.DB.Plumbing;
using Autodesk.Revit.DB.Structure;
using Autodesk.Revit.DB.Architecture;
using Autodesk.Revit.DB.Electrical;
using System.Globalization;
using Autodesk.Revit.UI;
using Newtonsoft.Json.Linq;

namespace FentaRel.Services
{
    /// <summary>
    /// v1.2.75.31 — Properties Inspector backend. Builds a JSON snapshot of
    /// an element: parameters (named, readonly flag, value, storage type),
    /// geometry computed with Revit API, connectors (size/flow/shape),
    /// connected refs, fab-specific props, validation issues, spatial
    /// computations (level intersections, ceiling above, insulation
    /// envelope).
    ///
    /// All API reads are robust (try/catch) — Revit version + element
    /// class drive what's available. Returned values are JSON-friendly.
    /// </summary>
    public static class PropertiesInspectorService
    {
        /// <summary>
        /// Get a snapshot of the currently selected element. Returns an
        /// "empty" result when nothing is selected.
        /// </summary>
        public static JObject InspectCurrentSelection(UIDocument uidoc)
        {
            // A missing UI document is an error, while an empty selection is a successful result
            // flagged "empty", so the panel can tell the two apart.
            if (uidoc == null) return Err("No active UI document.");
            // A null Selection leaves ids null, and that is handled the same way as an empty
            // selection.
            var ids = uidoc.Selection?.GetElementIds();
            if (ids == null || ids.Count == 0)
                return new JObject { ["ok"] = true, ["empty"] = true };
            // Take first only — multi-select could be supported but spec
            // calls for single-element inspection.
            var first = ids.First();
            return InspectById(uidoc.Document, first);
        }

        /// <summary>
        /// Checks the document, the id and the element in that order, then calls the section
        /// builders. The builders do not depend on each other, so their order in the initializer
        /// only sets the key order in the JSON. "fab" is left null for elements that are not
        /// fabrication parts.
        /// </summary>
        public static JObject InspectById(Document doc, ElementId id)
        {
            if (doc == null) return Err("No document.");
            // Rejects the invalid-id sentinel before GetElement is called.
            if (id == null || id == ElementId.InvalidElementId) return Err("Invalid id.");
            var el = doc.GetElement(id);
            // A deleted element, or an id from another document, ends here with the id in the
            // message.
            if (el == null) return Err($"Element not found: {id}");

            var result = new JObject
            {
                ["ok"]          = true,
                ["element"]     = BuildIdentity(doc, el),
                ["geometry"]    = BuildGeometry(el),
                ["connectors"]  = BuildConnectors(doc, el),
                ["parameters"]  = BuildParameters(el),
                ["fab"]         = BuildFabData(doc, el),
                ["spatial"]     = BuildSpatial(doc, el),
                ["validation"]  = BuildValidation(doc, el),
            };
            return result;
        }

        // ───────── Identity ─────────
        private static JObject BuildIdentity(Document doc, Element el)
        {
            // Elements with no category show the "—" placeholder rather than an empty string.
            string category = el.Category?.Name ?? "—";
            string className = el.GetType().Name;
            string level = "—";
            try
            {
                // If LevelId does not resolve to a Level (for example an element with no level),
                // the pattern fails and level stays "—".
                if (doc.GetElement(el.LevelId) is Level lvl) level = lvl.Name;
            }
            catch { }
            // Each ParamStr call tries its names in order, and the first non-blank value wins. For
            // example, if "System Abbreviation" is empty but "System Name" is set, "System Name"
            // is used.
            string system  = ParamStr(el, "System Abbreviation", "System Name", "System Type");
            string spool   = ParamStr(el, "FentaRel_Spool", "FF_Spool", "Spool Number");
            string status  = ParamStr(el, "FentaRel_Status", "FF_Status", "Status");
            string package = ParamStr(el, "FF_PackageArea", "FentaRel_PackageArea");
            // Null lookups are turned into "", so every identity key is always present as a
            // string.
            return new JObject
            {
                ["id"]          = el.Id.ToString(),
                ["uniqueId"]    = el.UniqueId,
                ["name"]        = el.Name ?? "",
                ["category"]    = category,
                ["className"]   = className,
                ["level"]       = level,
                ["system"]      = system ?? "",
                ["spoolId"]     = spool ?? "",
                ["status"]      = status ?? "",
                ["packageArea"] = package ?? "",
            };
        }

        // ───────── Geometry ─────────
        private static JObject BuildGeometry(Element el)
        {
            // Keys are added only when their value could be read, so a consumer must allow any
            // geometry key to be missing.
            var g = new JObject();
            BoundingBoxXYZ bbox = null;
            // Passing null asks for the model-space box rather than a view-specific one. It can
            // come back null for elements with no geometry, and then every bbox-derived key is
            // skipped.
            try { bbox = el.get_BoundingBox(null); } catch { }
            if (bbox != null)
            {
                g["bboxMin"] = XyzToArray(bbox.Min);
                g["bboxMax"] = XyzToArray(bbox.Max);
                // Height is in feet (Revit internal units) and the inch copy is ×12. For example,
                // Min.Z 10 and Max.Z 10.5 give 0.5 ft and 6 in.
                g["bboxHeightFt"] = Round3(bbox.Max.Z - bbox.Min.Z);
                g["bboxHeightIn"] = Round2((bbox.Max.Z - bbox.Min.Z) * 12.0);
            }
            try
            {
                if (el.Location is LocationCurve lc && lc.Curve != null)
                {
                    var p0 = lc.Curve.GetEndPoint(0);
                    var p1 = lc.Curve.GetEndPoint(1);
                    g["locationKind"] = "Curve";
                    g["p0"] = XyzToArray(p0);
                    g["p1"] = XyzToArray(p1);
                    // Uses the straight distance between the two endpoints, so for an arc this is
                    // the chord, not the arc length.
                    g["lengthFt"] = Round3(p0.DistanceTo(p1));
                    g["lengthIn"] = Round2(p0.DistanceTo(p1) * 12.0);
                    // The unit direction from start to end feeds both the reported direction and
                    // the vertical test below.
                    var dir = (p1 - p0).Normalize();
                    g["direction"] = XyzToArray(dir);
                    // Counts as vertical when the Z part of the unit direction is above 0.5,
                    // meaning the curve is tilted more than 30° from horizontal. For example,
                    // (0.6, 0, 0.8) is vertical and (0.9, 0, 0.44) is not.
                    bool isVert = Math.Abs(dir.Z) > 0.5;
                    g["isVertical"] = isVert;
                    // The centerline height of a curve is the average of its endpoint Z values.
                    g["centerlineZFt"] = Round3((p0.Z + p1.Z) / 2.0);
                }
                else if (el.Location is LocationPoint lp)
                {
                    g["locationKind"] = "Point";
                    g["point"] = XyzToArray(lp.Point);
                    g["centerlineZFt"] = Round3(lp.Point.Z);
                    // Rotation is in radians and converted to degrees. It has its own try so a
                    // point element that cannot report rotation still keeps its point.
                    try { g["rotationDeg"] = Round2(lp.Rotation * 180.0 / Math.PI); } catch { }
                }
                else
                {
                    // With no curve or point location, the centerline height falls back to the
                    // middle of the bounding box, if there is one.
                    g["locationKind"] = "None";
                    if (bbox != null)
                        g["centerlineZFt"] = Round3((bbox.Min.Z + bbox.Max.Z) / 2.0);
                }
            }
            catch { }
            // Insulation envelope.
            try
            {
                var insP = FFParamCompat.GetFF(el, "Insulation Thickness");
                // The value is read only when it is stored as a double, and it is treated as a
                // length in feet.
                if (insP != null && insP.StorageType == StorageType.Double)
                {
                    double thicknessFt = insP.AsDouble();
                    g["insulationThicknessIn"] = Round2(thicknessFt * 12.0);
                    if (bbox != null)
                    {
                        // The insulation envelope grows the bounding box down and up by the
                        // thickness. For example, Min.Z 9 ft with 1 in (0.0833 ft) of insulation
                        // gives a bottom at 8.917 ft.
                        g["bottomOfInsulationZFt"] = Round3(bbox.Min.Z - thicknessFt);
                        g["topOfInsulationZFt"]    = Round3(bbox.Max.Z + thicknessFt);
                    }
                }
            }
            catch { }
            return g;
        }

        // ───────── Connectors ─────────
        private static JArray BuildConnectors(Document doc, Element el)
        {
            // Elements with no connector set return an empty array, not null.
            var arr = new JArray();
            var conns = GetConnectorSet(el);
            if (conns == null) return arr;
            // The index only advances for non-null connectors, the same counting BuildValidation
            // uses for connectorIndex, so validation entries can be matched to these.
            int idx = 0;
            foreach (Connector c in conns)
            {
                if (c == null) continue;
                var obj = new JObject { ["index"] = idx++ };
                try { obj["id"] = c.Id; } catch { }
                try { obj["origin"] = XyzToArray(c.Origin); } catch { }
                try
                {
                    // Reports the Z axis of the connector's coordinate system as its direction.
                    var basis = c.CoordinateSystem?.BasisZ;
                    if (basis != null) obj["direction"] = XyzToArray(basis);
                }
                catch { }
                // Shape, domain and type each have their own try, so a connector that throws on
                // one still reports the others.
                try { obj["shape"]   = c.Shape.ToString(); } catch { }
                try { obj["domain"]  = c.Domain.ToString(); } catch { }
                try { obj["type"]    = c.ConnectorType.ToString(); } catch { }
                // Radius → diameter in inches for round connectors.
                try
                {
                    // Radius is in feet. For example, a radius of 0.25 ft gives radiusIn 3 and
                    // diameterIn 6.
                    if (c.Shape == ConnectorProfileType.Round)
                    {
                        obj["radiusIn"]   = Round3(c.Radius * 12.0);
                        obj["diameterIn"] = Round3(c.Radius * 2.0 * 12.0);
                    }
                    else if (c.Shape == ConnectorProfileType.Rectangular
                          || c.Shape == ConnectorProfileType.Oval)
                    {
                        // Rectangular and oval profiles report width and height in inches instead
                        // of a radius; other shapes get no size keys.
                        obj["widthIn"]  = Round3(c.Width  * 12.0);
                        obj["heightIn"] = Round3(c.Height * 12.0);
                    }
                }
                catch { }
                // When IsConnected throws, the connector is reported as not connected, so the key
                // is always present.
                try { obj["isConnected"] = c.IsConnected; } catch { obj["isConnected"] = false; }
                try { obj["angleDeg"] = Round2(c.Angle * 180.0 / Math.PI); } catch { }
                var refs = new JArray();
                try
                {
                    // Lists the connectors this one is joined to; each joined element becomes one
                    // entry in matedTo.
                    foreach (Connector r in c.AllRefs)
                    {
                        if (r == null || r.Owner == null) continue;
                        // References that point back at the inspected element are dropped, so
                        // matedTo lists only other elements.
                        if (r.Owner.Id == el.Id) continue; // skip self
                        var refObj = new JObject
                        {
                            ["ownerId"]   = r.Owner.Id.ToString(),
                            ["ownerName"] = r.Owner.Name ?? "",
                            ["ownerCategory"] = r.Owner.Category?.Name ?? "",
                        };
                        try
                        {
                            // A mating radius is added only for round mating connectors; other
                            // shapes produce an entry without one.
                            if (r.Shape == ConnectorProfileType.Round)
                                refObj["matingRadiusIn"] = Round3(r.Radius * 12.0);
                        }
                        catch { }
                        refs.Add(refObj);
                    }
                }
                catch { }
                obj["matedTo"] = refs;
                arr.Add(obj);
            }
            return arr;
        }

        /// <summary>
        /// Checks for a fabrication part, then an MEP curve, then a family instance's MEP model,
        /// and returns the first connector manager's set it finds. It returns null for any other
        /// element or on an exception, and callers treat that as having no connectors.
        /// </summary>
        private static ConnectorSet GetConnectorSet(Element el)
        {
            try
            {
                if (el is FabricationPart fp && fp.ConnectorManager != null)
                    return fp.ConnectorManager.Connectors;
                if (el is MEPCurve mc && mc.ConnectorManager != null)
                    return mc.ConnectorManager.Connectors;
                if (el is FamilyInstance fi)
                {
                    if (fi.MEPModel?.ConnectorManager != null)
                        return fi.MEPModel.ConnectorManager.Connectors;
                }
            }
            catch { }
            return null;
        }

        // ───────── Fab data (only for FabricationPart) ─────────
        // Revit fab API uses int IDs everywhere — the fabrication
        // configuration maps them to names.
        //
        // Every call is wrapped in its own try/catch so a Revit version
        // that renames or removes any of these accessors does not crash
        // the whole Inspector — it just leaves the field blank.
        private static JObject BuildFabData(Document doc, Element el)
        {
            // Returns null for anything that is not a FabricationPart.
            if (!(el is FabricationPart fp)) return null;
            var d = new JObject();
            FabricationConfiguration cfg = null;
            // When no fabrication configuration can be read, cfg stays null: the numeric ids are
            // still reported, but every name lookup is skipped.
            try { cfg = FabricationConfiguration.GetFabricationConfiguration(doc); }
            catch { }

            try { d["serviceId"] = fp.ServiceId; } catch { }
            try
            {
                if (cfg != null)
                {
                    // Resolves the service number to its name through the configuration; the name
                    // key is added only when a service is found.
                    var svc = cfg.GetService(fp.ServiceId);
                    if (svc != null) d["serviceName"] = svc.Name ?? "";
                }
            }
            catch { }
            try { d["itemCustomId"] = fp.ItemCustomId; } catch { }
            try { d["productCode"] = fp.ProductCode ?? ""; } catch { }
            // Centerline length is in feet, like the other lengths here.
            try { d["centerlineLengthFt"] = Round3(fp.CenterlineLength); } catch { }
            try { d["isAStraight"] = fp.IsAStraight(); } catch { }
            try { d["isAHanger"] = fp.IsAHanger(); } catch { }
            try { d["partGuid"] = fp.PartGuid.ToString(); } catch { }
            try { d["alias"] = fp.Alias ?? ""; } catch { }
            try { d["cutType"] = fp.CutType.ToString(); } catch { }

            // Material ID is the fab descriptor's catalog ID. Names come
            // from cfg.GetMaterialName(int).
            try
            {
                // The numeric id is written before the name lookup, so it stays even when the name
                // cannot be found.
                int matId = fp.Material;
                d["materialId"] = matId;
                if (cfg != null)
                {
                    // TryProp turns an exception into null, and a null or empty name simply leaves
                    // "materialName" out.
                    var matName = TryProp(() => cfg.GetMaterialName(matId));
                    if (!string.IsNullOrEmpty(matName)) d["materialName"] = matName;
                }
            }
            catch { }
            try
            {
                int specId = fp.Specification;
                d["specificationId"] = specId;
                if (cfg != null)
                {
                    var specName = TryProp(() => cfg.GetSpecificationName(specId));
                    if (!string.IsNullOrEmpty(specName)) d["specificationName"] = specName;
                }
            }
            catch { }
            try
            {
                // Insulation specification follows the same pattern: the id is always written and
                // the name only when the configuration returns a non-empty one.
                int insSpecId = fp.InsulationSpecification;
                d["insulationSpecId"] = insSpecId;
                if (cfg != null)
                {
                    var insName = TryProp(() => cfg.GetInsulationSpecificationName(insSpecId));
                    if (!string.IsNullOrEmpty(insName)) d["insulationSpecName"] = insName;
                }
            }
            catch { }

            // Ancillary usage list.
            try
            {
                var ancList = fp.GetPartAncillaryUsage();
                // The "ancillaries" key is added only when the list has at least one entry.
                if (ancList != null && ancList.Count > 0)
                {
                    var arr = new JArray();
                    foreach (var anc in ancList)
                    {
                        // Each field is read through TryProp and falls back to "", so one failing
                        // property does not drop the ancillary entry.
                        var ao = new JObject
                        {
                            ["type"] = TryProp(() => anc.Type.ToString())            ?? "",
                            ["usageType"] = TryProp(() => anc.UsageType.ToString())  ?? "",
                            ["ancillaryId"] = TryProp(() => anc.AncillaryId.ToString()) ?? "",
                        };
                        try
                        {
                            if (cfg != null)
                            {
                                // The name key is added only when the configuration is present and
                                // returns a non-empty name.
                                var name = cfg.GetAncillaryName(anc.AncillaryId);
                                if (!string.IsNullOrEmpty(name)) ao["name"] = name;
                            }
                        }
                        catch { }
                        arr.Add(ao);
                    }
                    d["ancillaries"] = arr;
                }
            }
            catch { }
            return d;
        }

        // ───────── Parameters (full dump) ─────────
        private static JArray BuildParameters(Element el)
        {
            // One entry per parameter, in the order el.Parameters yields them. The whole loop
            // shares one try, so an exception mid-loop returns the entries gathered up to that
            // point.
            var arr = new JArray();
            try
            {
                foreach (Parameter p in el.Parameters)
                {
                    // Parameters without a definition have no name to show and are skipped.
                    if (p == null || p.Definition == null) continue;
                    var obj = new JObject
                    {
                        ["name"]        = p.Definition.Name ?? "",
                        ["storageType"] = p.StorageType.ToString(),
                        ["isReadOnly"]  = p.IsReadOnly,
                    };
                    // v1.2.75.38 — stable id + guid so the webview can send
                    // them back when sharing the same name across Group
                    // headers AND table columns (e.g. "Length" is both a
                    // section in the type editor and a column). Name alone
                    // resolves to one Parameter; the id disambiguates.
                    try
                    {
                        // The numeric parameter id is written with invariant culture; it is the
                        // value SetParameter takes back as paramId.
                        if (p.Id != null)
                            obj["id"] = p.Id.Value.ToString(System.Globalization.CultureInfo.InvariantCulture);
                    }
                    catch { }
                    // A GUID is added only for shared parameters.
                    try { if (p.IsShared) obj["guid"] = p.GUID.ToString(); } catch { }
                    // Group is always sent as an empty string.
                    obj["group"] = "";
                    string valueStr = "";
                    JToken raw = null;
                    try
                    {
                        // "raw" holds the stored value (doubles in internal units, such as feet)
                        // and "value" holds the display text. When AsValueString returns null, the
                        // text falls back to the raw value's string.
                        switch (p.StorageType)
                        {
                            case StorageType.String:
                                raw = p.AsString() ?? "";
                                // Casts the JToken back to string so the display text equals the
                                // stored text.
                                valueStr = (string)raw;
                                break;
                            case StorageType.Double:
                                raw = p.AsDouble();
                                valueStr = p.AsValueString() ?? raw.ToString();
                                break;
                            case StorageType.Integer:
                                raw = p.AsInteger();
                                valueStr = p.AsValueString() ?? raw.ToString();
                                break;
                            case StorageType.ElementId:
                                var eid = p.AsElementId();
                                // ElementId values are sent as their string form, or "" when null.
                                raw = eid != null ? eid.ToString() : "";
                                valueStr = p.AsValueString() ?? (string)raw;
                                break;
                        }
                    }
                    catch { }
                    // raw stays null for storage types not listed in the switch, or when a read
                    // threw, so the entry carries a null raw value and an empty display string.
                    obj["raw"]   = raw;
                    obj["value"] = valueStr;
                    arr.Add(obj);
                }
            }
            catch { }
            return arr;
        }

        // ───────── Spatial — level intersections, ceiling, envelope ─────────
        // Geometry for an element in this model. Returns level transitions,
        // ceiling / slab above and floor below (by bounding box).
        private static JObject BuildSpatial(Document doc, Element el)
        {
            // Without a bounding box, an empty object is returned and no spatial keys are set.
            var s = new JObject();
            BoundingBoxXYZ bbox = null;
            try { bbox = el.get_BoundingBox(null); } catch { }
            if (bbox == null) return s;

            double centerZ = (bbox.Min.Z + bbox.Max.Z) * 0.5;
            double topZ    = bbox.Max.Z;
            double botZ    = bbox.Min.Z;
            // Probe point at the box center; its X and Y are used to find ceilings and floors, and
            // its Z to pick levels.
            var centerXY   = new XYZ((bbox.Min.X + bbox.Max.X) * 0.5,
                                      (bbox.Min.Y + bbox.Max.Y) * 0.5, centerZ);

            // Level intersections: the highest level at or below the
            // element's center and the lowest level at or above it.
            try
            {
                // Levels are sorted by ascending elevation, which the selection loop below depends
                // on.
                var levels = new FilteredElementCollector(doc).OfClass(typeof(Level))
                    .Cast<Level>().OrderBy(l => l.Elevation).ToList();
                Level hostLevel = null;
                Level belowTopLevel = null;
                Level aboveBottomLevel = null;
                foreach (var lvl in levels)
                {
                    // Because the list is ascending, the last level at or below centerZ is the
                    // highest one below, and the first at or above is the lowest one above. For
                    // example, with levels at 0, 12 and 24 and centerZ 15, the level below is 12
                    // and the level above is 24. A level exactly at centerZ counts as both.
                    if (lvl.Elevation <= centerZ) belowTopLevel = lvl;
                    if (lvl.Elevation >= centerZ && aboveBottomLevel == null) aboveBottomLevel = lvl;
                }
                try { hostLevel = doc.GetElement(el.LevelId) as Level; } catch { }
                if (hostLevel != null)
                {
                    s["hostLevelName"] = hostLevel.Name;
                    s["hostLevelZ"]    = Round3(hostLevel.Elevation);
                    // Height of the element's center, not its bottom, above its host level.
                    s["aboveHostLevelFt"] = Round3(centerZ - hostLevel.Elevation);
                    s["aboveHostLevelIn"] = Round2((centerZ - hostLevel.Elevation) * 12.0);
                }
                // The level below is reported only when it differs from the host level.
                if (belowTopLevel != null && belowTopLevel != hostLevel)
                {
                    s["levelBelowName"] = belowTopLevel.Name;
                    s["levelBelowZ"]    = Round3(belowTopLevel.Elevation);
                }
                if (aboveBottomLevel != null)
                {
                    s["levelAboveName"] = aboveBottomLevel.Name;
                    s["levelAboveZ"]    = Round3(aboveBottomLevel.Elevation);
                    // Clearance is measured from the element's top, so it goes negative when the
                    // top passes the level above. For example, a level at 24 with topZ 24.5 gives
                    // -0.5 ft.
                    s["levelAboveClearanceFt"] = Round3(aboveBottomLevel.Elevation - topZ);
                    s["levelAboveClearanceIn"] = Round2((aboveBottomLevel.Elevation - topZ) * 12.0);
                }
            }
            catch { }

            // Ceiling above: find ceilings within XY plane who's min Z is
            // above this element's top Z. v1.2.76.05 — also scans linked
            // Revit files so a fabricated tee near a wall in the link can
            // detect the actual ceiling above it, not (-inf).
            double? ceilZ = null;
            // Null means nothing has been found yet; FindCeilingsAndFloors updates these through
            // ref parameters.
            string ceilSrc = null;
            double? slabAboveZ = null;
            string slabAboveSrc = null;
            double? floorBelowZ = null;
            string floorBelowSrc = null;
            // 1. Walk the host document first.
            FindCeilingsAndFloors(doc, centerXY, topZ, botZ,
                ref ceilZ, ref ceilSrc,
                ref slabAboveZ, ref slabAboveSrc,
                ref floorBelowZ, ref floorBelowSrc,
                isLink: false, linkName: "");

            // 2. Walk every loaded Revit link instance. Transform the
            //    element's XY/Z by the inverse of the link's total
            //    transform so we can compare apples to link's apples
            //    (link's local coordinate system).
            try
            {
                // Every link instance is checked, and each link's results are merged into the host
                // results.
                foreach (RevitLinkInstance linkInst in
                    new FilteredElementCollector(doc).OfClass(typeof(RevitLinkInstance))
                        .Cast<RevitLinkInstance>())
                {
                    Document linkDoc = linkInst.GetLinkDocument();
                    // A link with no loaded document returns null and is skipped.
                    if (linkDoc == null) continue;
                    // Link geometry is stored in the link's own coordinates. Mapping the
                    // host-space center, top and bottom through the inverse of the link's total
                    // transform lets the same comparisons run against the link's bounding boxes.
                    // The depths found are mapped back to host space before they are merged.
                    Transform fwd = linkInst.GetTotalTransform();
                    Transform inv = fwd.Inverse;
                    XYZ linkCenter = inv.OfPoint(centerXY);
                    double linkTopZ = inv.OfPoint(new XYZ(centerXY.X, centerXY.Y, topZ)).Z;
                    double linkBotZ = inv.OfPoint(new XYZ(centerXY.X, centerXY.Y, botZ)).Z;
                    string lname = linkInst.Name ?? linkDoc.Title ?? "linked";
                    // Fresh locals for each link, so its results stay in link coordinates until
                    // they are mapped back below.
                    double? lCeil = null, lSlab = null, lFloor = null;
                    string lCeilSrc = null, lSlabSrc = null, lFloorSrc = null;
                    FindCeilingsAndFloors(linkDoc, linkCenter, linkTopZ, linkBotZ,
                        ref lCeil, ref lCeilSrc,
                        ref lSlab, ref lSlabSrc,
                        ref lFloor, ref lFloorSrc,
                        isLink: true, linkName: lname);
                    if (lCeil.HasValue)
                    {
                        // Maps the link ceiling height back to host space at the same XY. The
                        // lowest ceiling across the host and all links wins.
                        double hz = fwd.OfPoint(new XYZ(linkCenter.X, linkCenter.Y, lCeil.Value)).Z;
                        if (ceilZ == null || hz < ceilZ.Value) { ceilZ = hz; ceilSrc = lCeilSrc; }
                    }
                    if (lSlab.HasValue)
                    {
                        double hz = fwd.OfPoint(new XYZ(linkCenter.X, linkCenter.Y, lSlab.Value)).Z;
                        // The lowest slab above also wins across documents.
                        if (slabAboveZ == null || hz < slabAboveZ.Value) { slabAboveZ = hz; slabAboveSrc = lSlabSrc; }
                    }
                    if (lFloor.HasValue)
                    {
                        double hz = fwd.OfPoint(new XYZ(linkCenter.X, linkCenter.Y, lFloor.Value)).Z;
                        // For the floor below, the highest one wins instead, because it is the
                        // nearest surface under the element.
                        if (floorBelowZ == null || hz > floorBelowZ.Value) { floorBelowZ = hz; floorBelowSrc = lFloorSrc; }
                    }
                }
            }
            catch { }

            // Ceiling clearance is measured from the element's top. For example, a ceiling at 10
            // ft with topZ 9.5 gives 0.5 ft and 6 in.
            if (ceilZ.HasValue)
            {
                s["ceilingAboveZ"] = Round3(ceilZ.Value);
                s["ceilingAboveClearanceFt"] = Round3(ceilZ.Value - topZ);
                s["ceilingAboveClearanceIn"] = Round2((ceilZ.Value - topZ) * 12.0);
                s["ceilingSource"] = ceilSrc ?? "";
            }
            // Expose slab above for completeness — useful for attic /
            // mechanical-room routing where structural slabs (not the
            // drop ceiling) are the true overhead constraint.
            if (slabAboveZ.HasValue)
            {
                s["slabAboveZ"] = Round3(slabAboveZ.Value);
                s["slabAboveClearanceFt"] = Round3(slabAboveZ.Value - topZ);
                s["slabAboveClearanceIn"] = Round2((slabAboveZ.Value - topZ) * 12.0);
                s["slabAboveSource"] = slabAboveSrc ?? "";
            }
            if (floorBelowZ.HasValue)
            {
                s["floorBelowZ"] = Round3(floorBelowZ.Value);
                // Floor clearance is measured down from the element's bottom to the top of the
                // floor.
                s["floorBelowClearanceFt"] = Round3(botZ - floorBelowZ.Value);
                s["floorBelowClearanceIn"] = Round2((botZ - floorBelowZ.Value) * 12.0);
                s["floorBelowSource"] = floorBelowSrc ?? "";
            }
            return s;
        }

        /// <summary>
        /// Walk a single Revit document looking for ceiling / floor (slab)
        /// elements whose footprint bbox contains the given XY center. Used
        /// for both the host doc and each loaded link doc — the caller
        /// already transformed the centerXY/topZ/botZ into the target doc's
        /// coordinate space.
        /// </summary>
        private static void FindCeilingsAndFloors(
            Document searchDoc, XYZ centerXY, double topZ, double botZ,
            ref double? ceilZ, ref string ceilSrc,
            ref double? slabAboveZ, ref string slabAboveSrc,
            ref double? floorBelowZ, ref string floorBelowSrc,
            bool isLink, string linkName)
        {
            // FilteredElementCollector bbox intersects filter expects an
            // Outline, not a BoundingBoxXYZ. Expand the XY by 1.5ft each side
            // so we catch ceilings whose footprint just barely covers us.
            ElementFilter bboxFilter = null;
            // The search outline is 3 ft square around the center in plan, and ±1e6 ft in Z so
            // that every height is included.
            try
            {
                var search = new Outline(
                    new XYZ(centerXY.X - 1.5, centerXY.Y - 1.5, -1e6),
                    new XYZ(centerXY.X + 1.5, centerXY.Y + 1.5, +1e6));
                bboxFilter = new BoundingBoxIntersectsFilter(search);
            }
            catch { bboxFilter = null; }

            try
            {
                var collector = new FilteredElementCollector(searchDoc)
                    .OfCategory(BuiltInCategory.OST_Ceilings)
                    .WhereElementIsNotElementType();
                // The outline filter is only a coarse pass; the ±0.5 ft containment check below
                // decides.
                if (bboxFilter != null) collector = collector.WherePasses(bboxFilter);
                foreach (var c in collector)
                {
                    var bb = c.get_BoundingBox(null);
                    if (bb == null) continue;
                    // The center must lie inside the element's box grown by 0.5 ft. For example,
                    // with a box from X 0 to 10, center X 10.3 passes and 10.6 fails.
                    if (centerXY.X < bb.Min.X - 0.5 || centerXY.X > bb.Max.X + 0.5) continue;
                    if (centerXY.Y < bb.Min.Y - 0.5 || centerXY.Y > bb.Max.Y + 0.5) continue;
                    double cz = bb.Min.Z;
                    // A ceiling counts only when its underside is at or above the element's top;
                    // among those, the lowest underside is kept.
                    if (cz < topZ) continue;
                    if (ceilZ == null || cz < ceilZ.Value)
                    {
                        ceilZ = cz;
                        ceilSrc = isLink ? ("ceiling in link: " + linkName) : "ceiling (host)";
                    }
                }
            }
            catch { }

            try
            {
                var collector = new FilteredElementCollector(searchDoc)
                    .OfCategory(BuiltInCategory.OST_Floors)
                    .WhereElementIsNotElementType();
                if (bboxFilter != null) collector = collector.WherePasses(bboxFilter);
                foreach (var f in collector)
                {
                    var bb = f.get_BoundingBox(null);
                    if (bb == null) continue;
                    if (centerXY.X < bb.Min.X - 0.5 || centerXY.X > bb.Max.X + 0.5) continue;
                    if (centerXY.Y < bb.Min.Y - 0.5 || centerXY.Y > bb.Max.Y + 0.5) continue;
                    // A floor whose bottom is at or above the element's top is a slab above, and
                    // one whose top is at or below the element's bottom is a floor below. Floors
                    // that overlap the element's height range fall into neither group.
                    if (bb.Min.Z >= topZ)
                    {
                        if (slabAboveZ == null || bb.Min.Z < slabAboveZ.Value)
                        {
                            slabAboveZ = bb.Min.Z;
                            slabAboveSrc = isLink ? ("slab in link: " + linkName) : "slab (host)";
                        }
                    }
                    else if (bb.Max.Z <= botZ)
                    {
                        // Among floors below, the highest top surface is kept.
                        if (floorBelowZ == null || bb.Max.Z > floorBelowZ.Value)
                        {
                            floorBelowZ = bb.Max.Z;
                            floorBelowSrc = isLink ? ("floor in link: " + linkName) : "floor (host)";
                        }
                    }
                }
            }
            catch { }
        }

        // ───────── Validation ─────────
        private static JObject BuildValidation(Document doc, Element el)
        {
            var v = new JObject();
            int unconnected = 0;
            var sizeMismatches = new JArray();
            var serviceMismatches = new JArray();
            var conns = GetConnectorSet(el);
            // With no connector set, an empty object is returned with no counts at all, not zero
            // counts.
            if (conns == null) return v;
            try
            {
                int idx = 0;
                foreach (Connector c in conns)
                {
                    if (c == null) continue;
                    int thisIdx = idx++;
                    // An unconnected End connector counts as open and needs no further checks.
                    if (c.ConnectorType == ConnectorType.End && !c.IsConnected)
                    {
                        unconnected++;
                        continue;
                    }
                    // Unconnected connectors of other types are skipped without being counted.
                    if (!c.IsConnected) continue;
                    foreach (Connector r in c.AllRefs)
                    {
                        if (r == null || r.Owner == null) continue;
                        if (r.Owner.Id == el.Id) continue;
                        // Round-vs-round diameter mismatch (0.05 in threshold).
                        try
                        {
                            // The radius difference ×24 is the diameter difference in inches, and
                            // the threshold is 0.05 in. For example, radii of 0.25 and 0.252 ft
                            // differ by 0.048 in, which is not flagged.
                            if (c.Shape == ConnectorProfileType.Round
                                && r.Shape == ConnectorProfileType.Round
                                && Math.Abs(c.Radius - r.Radius) * 24.0 > 0.05)
                            {
                                sizeMismatches.Add(new JObject
                                {
                                    ["connectorIndex"] = thisIdx,
                                    ["ourDiameterIn"]  = Round3(c.Radius * 24.0),
                                    ["matingDiameterIn"] = Round3(r.Radius * 24.0),
                                    ["matingOwnerId"]  = r.Owner.Id.ToString(),
                                });
                            }
                        }
                        catch { }
                        // Service mismatch (fab parts).
                        try
                        {
                            if (el is FabricationPart fp)
                            {
                                // Services are compared only when both this element and the mating
                                // element are fabrication parts.
                                if (r.Owner is FabricationPart rfp && fp.ServiceId != rfp.ServiceId)
                                {
                                    serviceMismatches.Add(new JObject
                                    {
                                        ["connectorIndex"]   = thisIdx,
                                        ["ourServiceId"]     = fp.ServiceId,
                                        ["matingServiceId"]  = rfp.ServiceId,
                                        ["matingOwnerId"]    = rfp.Id.ToString(),
                                    });
                                }
                            }
                        }
                        catch { }
                    }
                }
            }
            catch { }
            v["openConnectors"]     = unconnected;
            v["sizeMismatches"]     = sizeMismatches;
            v["serviceMismatches"]  = serviceMismatches;
            // Adds the open count and both mismatch lists. One connector with several mating
            // references can add more than one entry.
            v["totalIssues"]        = unconnected + sizeMismatches.Count + serviceMismatches.Count;
            return v;
        }

        // ───────── SetParameter ─────────
        /// <summary>
        /// Set a parameter on an element. Returns ok + new value
        /// on success, or ok=false + reason on failure (read-only,
        /// type mismatch, doc locked etc.).
        /// </summary>
        public static JObject SetParameter(Document doc, ElementId id, string paramName, string value)
        {
            // Name-only overload: no id or GUID, so resolution relies on the name alone.
            return SetParameter(doc, id, null, null, paramName, value);
        }

        /// <summary>
        /// v1.2.75.38 — Id/GUID-aware setter. When the caller has the stable
        /// ids from <see cref="BuildParameters"/>, resolve directly and skip
        /// the LookupParameter name race (section + column sharing the same
        /// name, e.g. "Length"). If no ids are given, fall back to name.
        /// </summary>
        public static JObject SetParameter(Document doc, ElementId id,
                                            long? paramId, string paramGuid,
                                            string paramName, string value)
        {
            if (doc == null) return Err("No document.");
            var el = doc.GetElement(id);
            if (el == null) return Err("Element not found.");
            // Passes the id, GUID and name together to ParameterValueParser.Resolve.
            var p = FentaRel.Helpers.ParameterValueParser.Resolve(el, paramId, paramGuid, paramName);
            if (p == null) return Err($"Parameter not found: {paramName}. Refresh the panel and try again.");
            string label = p.Definition?.Name ?? paramName;
            // Read-only parameters are rejected before any transaction is opened.
            if (p.IsReadOnly) return Err($"{label} is read-only.");

            bool changed = false;
            using (var t = new Transaction(doc, "FentaRel Properties — Set Param"))
            {
                t.Start();
                try
                {
                    // TryWrite reports failure through false and a reason; the transaction is
                    // rolled back so nothing half-written remains.
                    if (!FentaRel.Helpers.ParameterValueParser.TryWrite(doc, p, value, out changed, out string why))
                    {
                        t.RollBack();
                        return Err(why);
                    }
                    // A write that changed nothing is rolled back instead of committed, so no
                    // empty change is recorded.
                    if (!changed)
                        t.RollBack();            // No-op: nothing to commit.
                    else if (t.Commit() != TransactionStatus.Committed)
                        return Err($"Revit rolled the change back. {label} was not changed.");
                }
                catch (Exception ex)
                {
                    // Rolls back only while the transaction is still open, because the exception
                    // may come after a commit or rollback has already ended it.
                    if (t.HasStarted() && !t.HasEnded()) t.RollBack();
                    return Err($"Set failed: {ex.Message}");
                }
            }
            // Read back through the same resolver so the webview sees the value
            // Revit actually stored.
            var fresh = FentaRel.Helpers.ParameterValueParser.Resolve(doc.GetElement(id), paramId, paramGuid, paramName) ?? p;
            return new JObject
            {
                ["ok"]      = true,
                ["changed"] = changed,
                ["name"]    = label,
                ["value"]   = FentaRel.Helpers.ParameterValueParser.Display(fresh),
            };
        }

        // ───────── Helpers ─────────
        private static JArray XyzToArray(XYZ p) =>
            new JArray { Round3(p.X), Round3(p.Y), Round3(p.Z) };
        /// <summary>
        /// Math.Round with a digit count uses its default midpoint rounding, which rounds halves to
        /// even.
        /// </summary>
        private static double Round2(double v) => Math.Round(v, 2);
        private static double Round3(double v) => Math.Round(v, 3);

        /// <summary>
        /// Returns the trimmed value of the first name that gives non-blank text, or null. String
        /// parameters are read with AsString and others with AsValueString. An exception on one
        /// name moves on to the next.
        /// </summary>
        private static string ParamStr(Element el, params string[] names)
        {
            foreach (var n in names)
            {
                try
                {
                    var p = FFParamCompat.GetFF(el, n);
                    if (p == null) continue;
                    string s = p.StorageType == StorageType.String
                        ? p.AsString() : p.AsValueString();
                    if (!string.IsNullOrWhiteSpace(s)) return s.Trim();
                }
                catch { }
            }
            return null;
        }

        /// <summary>
        /// Returns null when the delegate throws. The class constraint means value types must be
        /// turned into strings first, as in the ancillary fields.
        /// </summary>
        private static T TryProp<T>(Func<T> f) where T : class
        {
            try { return f(); } catch { return null; }
        }

        /// <summary>
        /// Builds the shared failure shape: ok is false and error holds the message.
        /// </summary>
        private static JObject Err(string msg) =>
            new JObject { ["ok"] = false, ["error"] = msg };
    }
}
