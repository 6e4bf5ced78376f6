/*
 * Turns FentaRel manifest objects, which are JSON with sizes in meters, into Revit DirectShape
 * elements, and keeps an on-disk library of hanger manifests. BuildDirectShape picks a category
 * and gets a flat-colour material from GetOrCreateFlatMaterial, which shares the static
 * _materialByRgb cache across calls. Hangers are first tried as instances of a reusable type.
 * Otherwise triangles are tessellated, either from prepared arrays in PreparedMeshByObj or from
 * the raw JSON sub-meshes. For the library, TryArchiveHangerLibrary writes manifests into
 * HangerLibraryDir, GetHangerLibraryEntries lists them newest first, and SpawnHangerFromLibrary
 * reloads one, registers its hangers for a target element and then calls RehangForTarget. Material
 * and element creation change the document, so they need an open Revit transaction.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Structure;
using Autodesk.Revit.ApplicationServices;
using Autodesk.Revit.UI;
using Autodesk.Revit.UI.Selection;

namespace FentaRel.MCP
{
    public partial class McpRoutes
    {
    /// <summary>
    /// Master category name -> BuiltInCategory.
    /// </summary>
    static Dictionary<string, BuiltInCategory> CategoryMap()
    {
        // Lookup ignores case, and several aliases map to one category, such as "Beams" and
        // "Structural Framing". Each call builds a new dictionary, so changes a caller makes to it
        // don't carry over to later calls.
        return new Dictionary<string, BuiltInCategory>(StringComparer.OrdinalIgnoreCase)
        {
            { "Walls",                  BuiltInCategory.OST_Walls },
            { "Floors",                 BuiltInCategory.OST_Floors },
            { "Ceilings",               BuiltInCategory.OST_Ceilings },
            { "Roofs",                  BuiltInCategory.OST_Roofs },
            { "Doors",                  BuiltInCategory.OST_Doors },
            { "Windows",                BuiltInCategory.OST_Windows },
            { "Rooms",                  BuiltInCategory.OST_Rooms },
            { "Columns",                BuiltInCategory.OST_Columns },
            { "Beams",                  BuiltInCategory.OST_StructuralFraming },
            { "Structural Framing",     BuiltInCategory.OST_StructuralFraming },
            { "Structural Columns",     BuiltInCategory.OST_StructuralColumns },
            { "Furniture",              BuiltInCategory.OST_Furniture },
            { "Stairs",                 BuiltInCategory.OST_Stairs },
            { "Railings",               BuiltInCategory.OST_Railings },
            { "Plumbing Fixtures",      BuiltInCategory.OST_PlumbingFixtures },
            { "Lighting Fixtures",      BuiltInCategory.OST_LightingFixtures },
            { "Mechanical Equipment",   BuiltInCategory.OST_MechanicalEquipment },
            { "Ducts",                  BuiltInCategory.OST_DuctCurves },
            { "Pipes",                  BuiltInCategory.OST_PipeCurves },
            { "Conduit",                BuiltInCategory.OST_Conduit },
            { "Cable Tray",             BuiltInCategory.OST_CableTray },
            { "Air Terminals",          BuiltInCategory.OST_DuctTerminal },
            { "Air Terminal",           BuiltInCategory.OST_DuctTerminal },
            { "Pipe Accessory",         BuiltInCategory.OST_PipeAccessory },
            { "Pipe Accessories",       BuiltInCategory.OST_PipeAccessory },
            { "Pipe Fitting",           BuiltInCategory.OST_PipeFitting },
            { "Duct Accessory",         BuiltInCategory.OST_DuctAccessory },
            { "Duct Accessories",       BuiltInCategory.OST_DuctAccessory },
            { "Duct Fitting",           BuiltInCategory.OST_DuctFitting },
            { "Sprinklers",             BuiltInCategory.OST_Sprinklers },
            { "Specialty Equipment",    BuiltInCategory.OST_SpecialityEquipment },
            { "Parts",                  BuiltInCategory.OST_Parts },
            { "Fabrication Parts",      BuiltInCategory.OST_FabricationPipework },
            { "Fabrication Ductwork",   BuiltInCategory.OST_FabricationDuctwork },
            { "Fabrication Hangers",    BuiltInCategory.OST_FabricationHangers },
            { "Tags",                   BuiltInCategory.OST_Tags },
            { "Dimensions",             BuiltInCategory.OST_Dimensions },
            { "Spaces",                 BuiltInCategory.OST_MEPSpaces },
            { "Generic Models",         BuiltInCategory.OST_GenericModel },
            { "Generic Model",          BuiltInCategory.OST_GenericModel },
        };
    }

    /// <summary>
    /// Maps a spawn-style category string (e.g. "Furniture", "Casework", "GenericModel")
    /// to a supported Revit BuiltInCategory for DirectShape placement. Returns null if the
    /// category can't be used as a DirectShape category — callers fall back.
    /// </summary>
    static BuiltInCategory? DirectShapeCategoryMap(string name)
    {
        // A null name becomes "" and falls to default, returning null. Matching is exact and
        // case-sensitive and the keys have no spaces, so "furniture" or "Generic Models" also
        // return null here, unlike in CategoryMap.
        switch (name ?? "")
        {
            case "GenericModel":         return BuiltInCategory.OST_GenericModel;
            case "Furniture":            return BuiltInCategory.OST_Furniture;
            case "SpecialtyEquipment":   return BuiltInCategory.OST_SpecialityEquipment;
            case "Casework":             return BuiltInCategory.OST_Casework;
            case "PlumbingFixtures":     return BuiltInCategory.OST_PlumbingFixtures;
            case "LightingFixtures":     return BuiltInCategory.OST_LightingFixtures;
            case "MechanicalEquipment":  return BuiltInCategory.OST_MechanicalEquipment;
            case "Mass":                 return BuiltInCategory.OST_Mass;
            case "Site":                 return BuiltInCategory.OST_Site;
            default:                     return null;
        }
    }

    /// <summary>
    /// FentaRel editor uses meters; Revit uses feet.
    /// </summary>
    static XYZ MetersXYZ(double x, double y, double z)
    {
        // Only scales each axis by METERS_TO_FEET and adds no offset, so (0,0,0) stays at the
        // origin and signs are kept.
        return new XYZ(
            x * METERS_TO_FEET,
            y * METERS_TO_FEET,
            z * METERS_TO_FEET
        );
    }

    /// <summary>
    /// Converts a hex RGB color string to a 24-bit RGB int.
    /// Accepts "#RRGGBB", "RRGGBB", "#RGB", "RGB". Returns defaultRgb on parse failure.
    /// </summary>
    static int ParseHexRgb(string hex, int defaultRgb)
    {
        // Null or empty input returns the default without any parsing.
        if (string.IsNullOrEmpty(hex)) return defaultRgb;
        hex = hex.Trim();
        if (hex.StartsWith("#")) hex = hex.Substring(1);
        // Three-digit shorthand doubles each digit, so "#F80" becomes "FF8800", which parses to
        // 0xFF8800.
        if (hex.Length == 3) hex = "" + hex[0] + hex[0] + hex[1] + hex[1] + hex[2] + hex[2];
        // Any other length is rejected, including 4- or 8-digit strings that carry alpha.
        if (hex.Length != 6) return defaultRgb;
        int v;
        // HexNumber accepts upper or lower case, and any non-hex character makes the parse fail
        // and return the default. Six hex digits fit in 24 bits, so a parsed result lies between 0
        // and 0xFFFFFF and is never negative.
        if (!int.TryParse(hex, NumberStyles.HexNumber, CultureInfo.InvariantCulture, out v)) return defaultRgb;
        return v; // hex is already 0xRRGGBB with R in the high byte
    }

    /// <summary>
    /// Maps the element's category to its tag category, then scans every FamilySymbol in the
    /// document for one in that tag category or in the multi-category tag category. It returns
    /// InvalidElementId for null input, an unmapped host category, or no matching tag type.
    /// </summary>
    static ElementId ResolveTagTypeIdForCategory(Document doc, ElementId elemCatId)
    {
        if (doc == null || elemCatId == null || elemCatId == ElementId.InvalidElementId) return ElementId.InvalidElementId;
        long hostKey = elemCatId.Value;
        var tagCategoryByHost = new Dictionary<long, long>()
        {
            { (long)BuiltInCategory.OST_PipeCurves,             (long)BuiltInCategory.OST_PipeTags                   },
            { (long)BuiltInCategory.OST_DuctCurves,             (long)BuiltInCategory.OST_DuctTags                   },
            { (long)BuiltInCategory.OST_Conduit,                (long)BuiltInCategory.OST_ConduitTags                },
            { (long)BuiltInCategory.OST_PipeFitting,            (long)BuiltInCategory.OST_PipeFittingTags            },
            { (long)BuiltInCategory.OST_DuctFitting,            (long)BuiltInCategory.OST_DuctFittingTags            },
            { (long)BuiltInCategory.OST_MechanicalEquipment,    (long)BuiltInCategory.OST_MechanicalEquipmentTags    },
            { (long)BuiltInCategory.OST_FabricationPipework,    (long)BuiltInCategory.OST_FabricationPipeworkTags    },
            { (long)BuiltInCategory.OST_FabricationDuctwork,    (long)BuiltInCategory.OST_FabricationDuctworkTags    },
            { (long)BuiltInCategory.OST_FabricationHangers,     (long)BuiltInCategory.OST_FabricationHangerTags      },
            { (long)BuiltInCategory.OST_FabricationContainment, (long)BuiltInCategory.OST_FabricationContainmentTags },
        };
        long tagCatKey;
        if (!tagCategoryByHost.TryGetValue(hostKey, out tagCatKey)) return ElementId.InvalidElementId;
        foreach (var sData in new FilteredElementCollector(doc).OfClass(typeof(FamilySymbol)).Cast<FamilySymbol>())
        {
            var cat = sData.Category;
            if (cat == null) continue;
            long k = cat.Id.Value;
            // The first match in collector order wins, with no preference between the two tag
            // categories, so a multi-category tag found first is returned before a specific pipe
            // or duct tag.
            if (k == tagCatKey || k == (long)BuiltInCategory.OST_MultiCategoryTags)
                return sData.Id;
        }
        return ElementId.InvalidElementId;
    }

    // -------------------------------------------------------------------------
    // Material helpers
    // -------------------------------------------------------------------------

    /// <summary>
    /// Gets or creates a flat-colored material from an RGB int. Cached per RGB value.
    /// </summary>
    static ElementId GetOrCreateFlatMaterial(Document doc, int rgb)
    {
        ElementId cachedId;
        // A cached id is reused only while it still resolves to a Material in this document. If
        // the material was deleted, for example by an undone transaction, the entry is dropped and
        // the lookup goes on by name.
        if (_materialByRgb.TryGetValue(rgb, out cachedId))
        {
            Material cachedMatEl = doc.GetElement(cachedId) as Material;
            if (cachedMatEl != null && cachedMatEl.Name != null)
            {
                return cachedId;
            }
            ElementId staleRemove;
            _materialByRgb.TryRemove(rgb, out staleRemove);
        }

        // The name is a stable key for each colour, so a later run finds the same material and
        // doesn't create a duplicate. For example, rgb 0x8C9198 gives "FentaRel_Color_8C9198".
        string name = "FentaRel_Color_" + rgb.ToString("X6");
        // The name search ignores case and finds a material left by an earlier session, then
        // re-caches it, so no duplicate is created.
        Material existing = new FilteredElementCollector(doc)
            .OfClass(typeof(Material))
            .Cast<Material>()
            .FirstOrDefault(m => string.Equals(m.Name, name, StringComparison.OrdinalIgnoreCase));
        if (existing != null)
        {
            _materialByRgb[rgb] = existing.Id;
            return existing.Id;
        }

        try
        {
            // Material.Create changes the document. Any exception, such as a duplicate name or no
            // open transaction, returns InvalidElementId and caches nothing, so the next call for
            // this colour tries again.
            ElementId newId = Material.Create(doc, name);
            Material newMat = doc.GetElement(newId) as Material;
            if (newMat != null)
            {
                // Unpacks 0xRRGGBB. For 0x8C9198: r = 0x8C = 140, g = 0x91 = 145, b = 0x98 = 152.
                byte r = (byte)((rgb >> 16) & 0xFF);
                byte g = (byte)((rgb >> 8)  & 0xFF);
                byte b = (byte)( rgb        & 0xFF);
                newMat.Color = new Autodesk.Revit.DB.Color(r, g, b);
                newMat.Transparency = 0;
                newMat.Shininess = 64;
                newMat.Smoothness = 50;
            }
            _materialByRgb[rgb] = newId;
            return newId;
        }
        catch
        {
            return ElementId.InvalidElementId;
        }
    }

    // -------------------------------------------------------------------------
    // DirectShape construction from manifest data
    // -------------------------------------------------------------------------

    /// <summary>
    /// Reads a Newtonsoft JArray at index i as a double, returning def if out of range.
    /// </summary>
    static double JArrD(JArray a, int i, double def = 0.0)
    {
        if (a == null || i >= a.Count) return def;
        try { return Convert.ToDouble(a[i]); }
        catch { return def; }
    }

    /// <summary>
    /// Builds a Transform in Revit feet from a FentaRel Euler rotation and a position
    /// in meters: rotations about X, Y and Z are composed, then the origin is set
    /// from the position converted meters -> feet.
    /// </summary>
    static Transform BuildEulerTransform(JArray rot, JArray pos)
    {
        // Angles go straight to CreateRotation, which uses radians. T = Rx·Ry·Rz, so for a point
        // the Z rotation acts first, then Y, then X. A missing rotation array gives zero angles
        // and an identity rotation.
        Transform T = Transform.Identity
            .Multiply(Transform.CreateRotation(XYZ.BasisX, JArrD(rot, 0)))
            .Multiply(Transform.CreateRotation(XYZ.BasisY, JArrD(rot, 1)))
            .Multiply(Transform.CreateRotation(XYZ.BasisZ, JArrD(rot, 2)));
        // The origin is set after the rotations are composed, so the translation itself is not
        // rotated. It is in feet, so points must be in feet before T is applied.
        T.Origin = MetersXYZ(JArrD(pos, 0), JArrD(pos, 1), JArrD(pos, 2));
        return T;
    }

    /// <summary>
    /// Builds a DirectShape element from a FentaRel manifest object.
    ///
    /// Vertex data in subMeshes[].vertices is in meters; Revit expects feet, so each vertex
    /// is converted via METERS_TO_FEET. A sub-mesh "color" (hex RGB) becomes the material of
    /// its faces; otherwise the object's color is used.
    ///
    /// Each triangle is added as its own TessellatedFace; the shape is built with
    /// TessellatedShapeBuilder.Target = Mesh.
    /// </summary>
    static DirectShape BuildDirectShape(Document doc, JObject obj, List<string> warnings)
    {
        // The "kind" check ignores case, so "hanger" and "HANGER" both count.
        bool isHanger = string.Equals(obj["kind"]?.ToString(), "Hanger", StringComparison.OrdinalIgnoreCase);

        // Hangers always go to Mechanical Equipment and their "category" is ignored. For other
        // objects a missing category means GenericModel, and a name DirectShapeCategoryMap doesn't
        // know also falls back to GenericModel.
        BuiltInCategory cat = isHanger
            ? BuiltInCategory.OST_MechanicalEquipment
            : (DirectShapeCategoryMap(obj["category"]?.ToString() ?? "GenericModel")
                ?? BuiltInCategory.OST_GenericModel);

        ElementId catId = new ElementId(cat);

        // The object colour falls back to 0x8C9198 when it is missing or invalid. This material is
        // the default for every face that has no sub-mesh colour of its own.
        int rgb = ParseHexRgb(obj["color"]?.ToString(), 0x8C9198);
        ElementId catMaterialId = GetOrCreateFlatMaterial(doc, rgb);

        // Hangers are placed as instances of a reusable type; if that fails,
        // the inline build below is used.
        if (isHanger)
        {
            JObject htransform = obj["transform"] as JObject;
            // Per-axis scale defaults to 1.0 when the transform or its scale is missing. It goes
            // to type creation, not to the instance transform.
            double hsx = JArrD((htransform?["scale"]) as JArray, 0, 1.0);
            double hsy = JArrD((htransform?["scale"]) as JArray, 1, 1.0);
            double hsz = JArrD((htransform?["scale"]) as JArray, 2, 1.0);

            ElementId hangerTypeId = GetOrCreateHangerType(doc, obj, hsx, hsy, hsz,
                catMaterialId, rgb, catId, warnings);

            // If no type could be made, control falls through to the inline build without a
            // warning from this block.
            if (hangerTypeId != ElementId.InvalidElementId)
            {
                // The instance transform holds only rotation and position, since scale is already
                // part of the type. With no transform the hanger is placed at the model origin.
                Transform instTransform = htransform != null
                    ? BuildEulerTransform((htransform["rotation"]) as JArray, (htransform["position"]) as JArray)
                    : Transform.Identity;
                try
                {
                    DirectShape hangerInst = DirectShape.CreateElementInstance(
                        doc, hangerTypeId, catId, "ShapeForgeHanger", instTransform);
                    string hangerName = obj["name"]?.ToString();
                    if (!string.IsNullOrEmpty(hangerName))
                    {
                        // A failed rename is swallowed, so the placed instance is still returned.
                        try { hangerInst.Name = hangerName; } catch { }
                    }
                    return hangerInst;
                }
                catch (Exception hix)
                {
                    // Only an instance-creation exception adds a warning; the inline build below
                    // then produces the element.
                    warnings.Add($"Instance create failed: {hix.Message} — falling back to inline build.");
                }
            }
        }

        // Compose transform: Euler rotations, position (meters) -> Revit feet.
        var transform = obj["transform"] as JObject;
        // Identity and unit scale are kept when the object has no transform.
        Transform T = Transform.Identity;
        double sx = 1.0, sy = 1.0, sz = 1.0;
        if (transform != null)
        {
            T = BuildEulerTransform(transform["rotation"] as JArray, transform["position"] as JArray);
            var scaleArr = transform["scale"] as JArray;
            if (scaleArr != null)
            {
                sx = JArrD(scaleArr, 0, 1.0);
                sy = JArrD(scaleArr, 1, 1.0);
                sz = JArrD(scaleArr, 2, 1.0);
            }
        }

        // The face set is opened without claiming to be a closed solid, which suits the mesh
        // target set below.
        TessellatedShapeBuilder builder = new TessellatedShapeBuilder();
        builder.OpenConnectedFaceSet(false);

        // Counts triangles dropped for out-of-range indices or rejected by AddFace, and reports
        // them in a single warning after building.
        int degenerateCount = 0;

        var subMeshes = obj["subMeshes"] as JArray;
        McpRoutes.PreparedMesh preparedObj;
        // Prepared arrays, keyed by this exact JObject instance, take priority over the raw JSON.
        // Sub-mesh colours are still read from the JSON at the same index, so they only line up if
        // the prepared list keeps the JSON sub-mesh order.
        if (PreparedMeshByObj.TryGetValue(obj, out preparedObj))
        {
            for (int smIdx = 0; smIdx < preparedObj.SubMeshes.Count; smIdx++)
            {
                McpRoutes.PreparedSubMesh pSm = preparedObj.SubMeshes[smIdx];
                double[] verticesArr = pSm.Vertices;
                int[] indicesArr = pSm.Indices;
                // Fewer than 9 coordinates (three vertices) or fewer than 3 indices can't form a
                // triangle, so the sub-mesh is skipped without being counted as degenerate.
                if (verticesArr == null || indicesArr == null || verticesArr.Length < 9 || indicesArr.Length < 3)
                    continue;

                ElementId faceMatId = catMaterialId;
                if (subMeshes != null && smIdx < subMeshes.Count)
                {
                    string smColorHex = (subMeshes[smIdx] as JObject)?["color"]?.ToString();
                    if (!string.IsNullOrEmpty(smColorHex))
                        faceMatId = GetOrCreateFlatMaterial(doc, ParseHexRgb(smColorHex, rgb));
                }

                // Coordinates are flat x,y,z triples, and integer division drops a trailing
                // partial vertex. For example, 10 doubles give 3 vertices.
                int maxL = verticesArr.Length / 3;
                var outVerts = new XYZ[maxL];
                for (int o = 0; o < maxL; o++)
                    outVerts[o] = T.OfPoint(MetersXYZ(verticesArr[o * 3] * sx, verticesArr[o * 3 + 1] * sy, verticesArr[o * 3 + 2] * sz));

                // One or two leftover indices after the last full triple are ignored.
                int triCount = indicesArr.Length / 3;
                for (int t = 0; t < triCount; t++)
                {
                    int a = indicesArr[t * 3], b = indicesArr[t * 3 + 1], c = indicesArr[t * 3 + 2];
                    // Any index outside 0..maxL-1 drops the triangle. With maxL = 4, index 4 or -1
                    // is rejected.
                    if (a < 0 || b < 0 || c < 0 || a >= maxL || b >= maxL || c >= maxL) { degenerateCount++; continue; }
                    var face = new TessellatedFace(new[] { outVerts[a], outVerts[b], outVerts[c] }, faceMatId);
                    try { builder.AddFace(face); }
                    catch { degenerateCount++; }
                }
            }
        }
        else if (subMeshes != null)
        {
            // This path reads JSON tokens per triangle and converts a vertex again each time a
            // triangle references it.
            foreach (JToken subMeshTok in subMeshes)
            {
                JObject subMesh = subMeshTok as JObject;
                if (subMesh == null) continue;

                JArray verticesArr = subMesh["vertices"] as JArray;
                JArray indicesArr  = subMesh["indices"]  as JArray;
                // Sub-meshes too short to hold a triangle are skipped without being counted.
                if (verticesArr == null || indicesArr == null ||
                    verticesArr.Count < 3 || indicesArr.Count < 3) continue;

                ElementId faceMatId = catMaterialId;

                // An empty colour keeps the object material. An unparsable colour makes
                // ParseHexRgb return rgb, which is the object colour again.
                JToken stc = subMesh["color"];
                if (stc != null)
                {
                    string scStr = stc.ToString();
                    if (!string.IsNullOrEmpty(scStr))
                        faceMatId = GetOrCreateFlatMaterial(doc, ParseHexRgb(scStr, rgb));
                }

                int triCount = indicesArr.Count / 3;
                int maxL = verticesArr.Count / 3;

                for (int t = 0; t < triCount; t++)
                {
                    // Convert.ToInt32 throws on a non-numeric token, and nothing here catches it,
                    // so the exception leaves BuildDirectShape.
                    int idxA = Convert.ToInt32(indicesArr[t * 3]);
                    int idxB = Convert.ToInt32(indicesArr[t * 3 + 1]);
                    int idxC = Convert.ToInt32(indicesArr[t * 3 + 2]);

                    if (idxA < 0 || idxB < 0 || idxC < 0 ||
                        idxA >= maxL || idxB >= maxL || idxC >= maxL)
                    {
                        degenerateCount++;
                        continue;
                    }

                    XYZ pA = T.OfPoint(MetersXYZ(
                        Convert.ToDouble(verticesArr[idxA * 3])     * sx,
                        Convert.ToDouble(verticesArr[idxA * 3 + 1]) * sy,
                        Convert.ToDouble(verticesArr[idxA * 3 + 2]) * sz));
                    XYZ pB = T.OfPoint(MetersXYZ(
                        Convert.ToDouble(verticesArr[idxB * 3])     * sx,
                        Convert.ToDouble(verticesArr[idxB * 3 + 1]) * sy,
                        Convert.ToDouble(verticesArr[idxB * 3 + 2]) * sz));
                    XYZ pC = T.OfPoint(MetersXYZ(
                        Convert.ToDouble(verticesArr[idxC * 3])     * sx,
                        Convert.ToDouble(verticesArr[idxC * 3 + 1]) * sy,
                        Convert.ToDouble(verticesArr[idxC * 3 + 2]) * sz));

                    var face = new TessellatedFace(new[] { pA, pB, pC }, faceMatId);
                    try { builder.AddFace(face); }
                    catch { degenerateCount++; }
                }
            }
        }

        // Mesh target with mesh fallback produces mesh geometry rather than a solid, so open or
        // non-manifold triangle sets can still be stored.
        builder.CloseConnectedFaceSet();
        builder.Target = TessellatedShapeBuilderTarget.Mesh;
        builder.Fallback = TessellatedShapeBuilderFallback.Mesh;
        builder.Build();

        TessellatedShapeBuilderResult result = builder.GetBuildResult();
        if (degenerateCount > 0)
            warnings.Add($"Object '{obj["name"]}': skipped {degenerateCount} degenerate face(s).");

        // The element is created even when every face was skipped.
        DirectShape ds = DirectShape.CreateElement(doc, catId);
        ds.SetShape(result.GetGeometricalObjects());

        string dsName = obj["name"]?.ToString();
        if (!string.IsNullOrEmpty(dsName))
        {
            try { ds.Name = dsName; } catch { }
        }

        return ds;
    }

    // -------------------------------------------------------------------------
    // Hanger library — on-disk JSON repository + external-event spawn handoff
    // -------------------------------------------------------------------------

    public static string HangerLibraryDir => System.IO.Path.Combine(FentaRel.App.UserDataDir, "Hangers");

    /// <summary>
    /// Writes the whole manifest, indented, into the library folder. A file with the same stem is
    /// overwritten. Any failure, including a null manifest, becomes a warning, so archiving never
    /// stops the caller.
    /// </summary>
    static void TryArchiveHangerLibrary(JObject manifest, List<string> warnings)
    {
        try
        {
            System.IO.Directory.CreateDirectory(HangerLibraryDir);
            // A missing project name becomes "manifest". For example, project "Level 2" with first
            // object "Hanger A" gives "Level 2__Hanger A.json".
            string proj = manifest?["project"]?["name"]?.ToString() ?? "manifest";
            var objs = manifest?["objects"] as Newtonsoft.Json.Linq.JArray;
            string objName = "";
            if (objs != null && objs.Count > 0)
            {
                var o = objs[0] as JObject;
                if (o != null) objName = o["name"]?.ToString() ?? "";
            }
            string baseName = SanitizeFileStem(proj + "__" + objName);
            if (string.IsNullOrEmpty(baseName)) baseName = "manifest";
            string dest = System.IO.Path.Combine(HangerLibraryDir, baseName + ".json");
            System.IO.File.WriteAllText(dest, manifest.ToString(Formatting.Indented));
        }
        catch (Exception libEx)
        {
            warnings.Add("Library archive failed: " + libEx.Message);
        }
    }

    /// <summary>
    /// Every character that isn't a letter, a digit, '_', '-' or a space becomes '_', so "A/B:1"
    /// gives "A_B_1". Trim removes only leading and trailing whitespace, and the letter test is
    /// Unicode-aware, so accented letters are kept.
    /// </summary>
    static string SanitizeFileStem(string s)
    {
        if (string.IsNullOrEmpty(s)) return "";
        var sb = new System.Text.StringBuilder(s.Length);
        foreach (char c in s)
        {
            if (char.IsLetterOrDigit(c) || c == '_' || c == '-' || c == ' ') sb.Append(c);
            else sb.Append('_');
        }
        return sb.ToString().Trim();
    }

    /// <summary>
    /// Enumerates the hanger library and returns one HangerLibraryEntry per *.json manifest.
    /// </summary>
    public static List<HangerLibraryEntry> GetHangerLibraryEntries()
    {
        var entries = new List<HangerLibraryEntry>();
        try
        {
            // A missing folder gives an empty list rather than an error.
            if (!System.IO.Directory.Exists(HangerLibraryDir)) return entries;
            foreach (var file in System.IO.Directory.GetFiles(HangerLibraryDir, "*.json"))
            {
                try
                {
                    // Each file is parsed on its own, so an unreadable or invalid file is skipped
                    // silently and doesn't hide the others. The outer catch returns whatever was
                    // collected before a folder-level failure.
                    var jRaw = Newtonsoft.Json.Linq.JObject.Parse(System.IO.File.ReadAllText(file));
                    string project = jRaw["project"]?["name"]?.ToString() ?? "";
                    var objs = jRaw["objects"] as Newtonsoft.Json.Linq.JArray;
                    string hanger = "";
                    // The hanger name comes from the first object whatever its kind, matching how
                    // TryArchiveHangerLibrary names its files.
                    if (objs != null && objs.Count > 0) hanger = objs[0]?["name"]?.ToString() ?? "";
                    entries.Add(new HangerLibraryEntry
                    {
                        Path = file,
                        ProjectName = project,
                        HangerName = hanger,
                        FileName = System.IO.Path.GetFileNameWithoutExtension(file),
                        SavedAt = System.IO.File.GetLastWriteTime(file)
                    });
                }
                catch { }
            }
        }
        catch { }
        // Newest files come first.
        return entries.OrderByDescending(e => e.SavedAt).ToList();
    }

    /// <summary>
    /// Loads a hanger manifest from disk, registers its hangers for the target element and
    /// runs the ShapeForge rehang pipeline; callable from an ExternalEvent context.
    /// </summary>
    public static List<long> SpawnHangerFromLibrary(
        Autodesk.Revit.ApplicationServices.Application app,
        Document doc,
        Element target,
        string libraryFilePath,
        List<string> warnings)
    {
        var createdIds = new List<long>();
        // Missing inputs return an empty list without a warning, unlike a missing file or a bad
        // manifest.
        if (doc == null || target == null || string.IsNullOrEmpty(libraryFilePath)) return createdIds;
        if (!System.IO.File.Exists(libraryFilePath))
        {
            warnings.Add("Library file not found: " + libraryFilePath);
            return createdIds;
        }
        JObject manifest;
        try { manifest = JObject.Parse(System.IO.File.ReadAllText(libraryFilePath)); }
        catch (Exception mEx) { warnings.Add("Bad manifest: " + mEx.Message); return createdIds; }

        var objsArr = manifest["objects"] as Newtonsoft.Json.Linq.JArray;
        if (objsArr == null || objsArr.Count == 0) return createdIds;

        // Only objects whose kind is "Hanger" (case ignored) are kept; other manifest objects are
        // ignored.
        var hangerJObjs = new List<JObject>();
        foreach (var o in objsArr)
        {
            var jo = o as JObject;
            if (jo == null) continue;
            if (string.Equals(jo["kind"]?.ToString(), "Hanger", StringComparison.OrdinalIgnoreCase))
                hangerJObjs.Add(jo);
        }
        if (hangerJObjs.Count == 0) return createdIds;

        PrepareHangerMeshes(hangerJObjs);
        // These registrations replace any earlier hanger list and id mapping for the same element,
        // and they are made before RehangForTarget runs.
        ShapeForgeManifestByParent[target.UniqueId] = hangerJObjs;
        ShapeForgeParentIdToUid[target.Id.Value] = target.UniqueId;

        EnsureFentaRelHangerParams(app, doc, warnings);
        // The returned ids are exactly what RehangForTarget reports as created.
        return RehangForTarget(app, doc, target, warnings);
    }

    /// <summary>
    /// Builds a type key from the profile id, the per-axis scale and the colour: the first
    /// sub-mesh's id if present, otherwise the object id, otherwise "?".
    /// </summary>
    static string BuildHangerTypeKey(JObject obj, double sx, double sy, double sz, int defaultRgb)
    {
        string profileKey = "?";
        var sms = obj["subMeshes"] as Newtonsoft.Json.Linq.JArray;
        if (sms != null && sms.Count > 0 && sms[0] is JObject sm)
            profileKey = sm["id"]?.ToString() ?? "?";
        else profileKey = obj["id"]?.ToString() ?? "?";
        // Scales are rounded to units of 1e-5, so tiny float noise maps to the same key. For
        // example, sx = 1.0000004 gives 100000 and sy = 1.5 gives 150000.
        long k_sx = (long)System.Math.Round(sx * 100000.0);
        long k_sy = (long)System.Math.Round(sy * 100000.0);
        long k_sz = (long)System.Math.Round(sz * 100000.0);
        // The result has the form "P1|100000|150000|100000|8C9198". Hangers with the same profile,
        // scale and colour share a key.
        return $"{profileKey}|{k_sx}|{k_sy}|{k_sz}|{defaultRgb:X6}";
    }

    }
}
