/*
 * Turns JSON hanger descriptions into Revit DirectShapeTypes, and also stamps metadata and
 * parameter values on DirectShape instances. GetOrCreateHangerType looks up or fills the static
 * caches DirectShapeTypeByKey and PreparedMeshByObj. It scales each prepared sub-mesh from meters
 * to feet, tessellates it with a material per sub-mesh, and saves the resulting type id under its
 * geometry key. WriteShapeForgeMeta copies chosen JSON fields into the instance Comments
 * parameter. BindSharedParameters binds the shared parameter file's definitions to the used
 * categories, and SetDirectShapeParam then writes values by name. Most failures are added to the
 * caller's warnings list instead of being thrown.
 */
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Structure;
using Autodesk.Revit.DB.Electrical;
using Autodesk.Revit.DB.Mechanical;
using Autodesk.Revit.DB.Plumbing;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.Cryptography;

namespace FentaRel.MCP
{
    public partial class McpRoutes
    {
        /// <summary>
        /// Describes one saved hanger file for listing in a library.
        /// </summary>
        public sealed class HangerLibraryEntry
        {
            public string Path;
            public string ProjectName;
            public string HangerName;
            public string FileName;         // file name only
            public DateTime SavedAt;

            /// <summary>
            /// Display text is the hanger name plus its project, or the bare file name when no
            /// hanger name is set; for example, HangerName "H1" and ProjectName "P" give "H1
            /// (P)".
            /// </summary>
            public override string ToString()
            {
                return string.IsNullOrEmpty(HangerName)
                    ? FileName
                    : HangerName + "   (" + ProjectName + ")";
            }
        }

        /// <summary>Merged mesh and bounding box prepared for a hanger.</summary>
        public sealed class PreparedMesh
        {
            public double MinX, MaxX, MinY, MaxY, MinZ, MaxZ;
            public List<PreparedSubMesh> SubMeshes = new List<PreparedSubMesh>();

            /// <summary>Z of the strut top in hanger-local space.</summary>
            public double StrutTopLocal;
        }

        /// <summary>
        /// One sub-mesh of a prepared hanger; its position in PreparedMesh.SubMeshes matches its
        /// index in the object's "subMeshes" JSON array.
        /// </summary>
        public sealed class PreparedSubMesh
        {
            public double[] Vertices;   // flat [x0,y0,z0,...] meters, model-local
            public int[] Indices;       // flat triangle indices
        }

        /// <summary>
        /// Returns the DirectShapeType shared by every hanger with the same
        /// geometry key, building it from the prepared mesh on first use —
        /// ONE DirectShapeType per unique geometry instead of one per hanger.
        /// Failures are reported as warnings and yield InvalidElementId.
        /// </summary>
        private static ElementId GetOrCreateHangerType(Document doc, JObject obj,
            double sx, double sy, double sz, ElementId defaultMatId, int defaultRgb,
            ElementId catId, List<string> warnings)
        {
            // The key is built from the scale factors and default colour as well as the object, so
            // the same geometry at a different scale gets its own type.
            string key = BuildHangerTypeKey(obj, sx, sy, sz, defaultRgb);
            // A cache hit counts only if the id still resolves to a DirectShapeType in this
            // document; ids of deleted elements or ids from another document fall through to a
            // rebuild.
            if (DirectShapeTypeByKey.TryGetValue(key, out var cached)
                && doc.GetElement(cached) is DirectShapeType)
                return cached;
            // A non-null cached id here is stale, so it is dropped before the type is rebuilt.
            if (cached != null) DirectShapeTypeByKey.TryRemove(key, out _);

            // The mesh is prepared on demand for just this object when no earlier batch
            // preparation covered it.
            if (!PreparedMeshByObj.TryGetValue(obj, out var mesh))
            {
                PrepareHangerMeshes(new JObject[] { obj });
                PreparedMeshByObj.TryGetValue(obj, out mesh);
            }
            if (mesh == null)
            {
                warnings.Add("Could not prepare mesh for DirectShapeType.");
                return ElementId.InvalidElementId;
            }

            var tsb = new TessellatedShapeBuilder();
            // All sub-meshes go into one face set, so a single type holds the whole hanger.
            tsb.OpenConnectedFaceSet(false);

            int skippedFaces = 0;
            // Optional per-sub-mesh metadata, matched to mesh.SubMeshes by index; a missing entry
            // or missing colour keeps the default material.
            var subMeshMeta = obj["subMeshes"] as JArray;
            for (int si = 0; si < mesh.SubMeshes.Count; si++)
            {
                var sm = mesh.SubMeshes[si];
                double[] verts = sm.Vertices;
                int[] indices = sm.Indices;
                // Fewer than 9 coordinates means fewer than three vertices, and fewer than 3
                // indices means no triangle; such sub-meshes are skipped without being counted in
                // skippedFaces.
                if (verts == null || indices == null || verts.Length < 9 || indices.Length < 3) continue;

                ElementId matId = defaultMatId;
                if (subMeshMeta != null && si < subMeshMeta.Count)
                {
                    string col = (subMeshMeta[si] as JObject)?["color"]?.ToString();
                    if (!string.IsNullOrEmpty(col))
                        matId = GetOrCreateFlatMaterial(doc, ParseHexRgb(col, defaultRgb));
                }

                // Integer division drops any trailing coordinates that don't form a full vertex.
                // Each axis is scaled and then converted from meters to feet; for example, x = 0.5
                // with sx = 2 becomes 1 m times METERS_TO_FEET.
                int vCount = verts.Length / 3;
                var xyz = new XYZ[vCount];
                for (int vi = 0; vi < vCount; vi++)
                    xyz[vi] = new XYZ(verts[vi * 3] * sx * METERS_TO_FEET,
                                      verts[vi * 3 + 1] * sy * METERS_TO_FEET,
                                      verts[vi * 3 + 2] * sz * METERS_TO_FEET);

                // Trailing indices that don't complete a triangle are ignored in the same way.
                int faceCount = indices.Length / 3;
                for (int fi = 0; fi < faceCount; fi++)
                {
                    int i0 = indices[fi * 3], i1 = indices[fi * 3 + 1], i2 = indices[fi * 3 + 2];
                    // A triangle pointing at a vertex outside this sub-mesh's own array is counted
                    // and skipped, because indices are local to each sub-mesh.
                    if (i0 < 0 || i1 < 0 || i2 < 0 || i0 >= xyz.Length || i1 >= xyz.Length || i2 >= xyz.Length)
                    {
                        skippedFaces++;
                        continue;
                    }
                    var face = new TessellatedFace(new List<XYZ> { xyz[i0], xyz[i1], xyz[i2] }, matId);
                    // Faces the builder rejects are counted as well, so one bad triangle doesn't
                    // stop the build.
                    try { tsb.AddFace(face); }
                    catch { skippedFaces++; }
                }
            }
            tsb.CloseConnectedFaceSet();
            // AnyGeometry with a Mesh fallback lets the builder return mesh geometry when the
            // faces can't form a solid.
            tsb.Target = TessellatedShapeBuilderTarget.AnyGeometry;
            tsb.Fallback = TessellatedShapeBuilderFallback.Mesh;
            try { tsb.Build(); }
            catch (Exception ex)
            {
                warnings.Add("Type mesh build failed: " + ex.Message);
                return ElementId.InvalidElementId;
            }

            var builderResult = tsb.GetBuildResult();
            // The count covers both out-of-range triangles and faces the builder rejected.
            if (skippedFaces > 0)
                warnings.Add($"Type: skipped {skippedFaces} degenerate face(s).");

            // The name comes from the key's hash, so an existing type with that name is reused and
            // reshaped below instead of being duplicated.
            string typeName = "FentaRel_Hanger_" + Math.Abs(key.GetHashCode()).ToString("X8");
            DirectShapeType dst;
            try
            {
                dst = new FilteredElementCollector(doc)
                    .OfClass(typeof(DirectShapeType))
                    .Cast<DirectShapeType>()
                    .FirstOrDefault(t => t.Name == typeName) ?? DirectShapeType.Create(doc, typeName, catId);
                // SetShape runs on found types too, so their geometry is replaced with the new
                // build.
                dst.SetShape(builderResult.GetGeometricalObjects());
            }
            catch (Exception ex)
            {
                warnings.Add("DirectShapeType.Create failed: " + ex.Message);
                return ElementId.InvalidElementId;
            }
            DirectShapeTypeByKey[key] = dst.Id;
            return dst.Id;
        }

        /// <summary>
        /// Writes routing/metadata JSON on the DirectShape's instance Comments.
        /// Value is always a compact JSON string.
        /// </summary>
        private static void WriteShapeForgeMeta(DirectShape ds, JObject obj, Element target, List<string> warnings)
        {
            try
            {
                // "source" is always present, so a count of 1 at the check below means nothing
                // else was found to record.
                var meta = new JObject { ["source"] = "ShapeForge" };
                string kind = obj["kind"]?.ToString();
                if (!string.IsNullOrEmpty(kind)) meta["kind"] = kind;

                if (obj["hanger"] is JObject hc && hc.Count > 0)
                    meta["hanger"] = (JToken)hc.DeepClone();
                if (obj["fabRouting"] is JObject fr && fr.Count > 0)
                    meta["fabRouting"] = (JToken)fr.DeepClone();
                if (obj["familyRouting"] is JObject frr && frr.Count > 0)
                    meta["familyRouting"] = (JToken)frr.DeepClone();
                if (target != null)
                {
                    // UniqueId read failures are ignored, and parentId is still written.
                    try { meta["parentUniqueId"] = target.UniqueId; } catch { }
                    meta["parentId"] = target.Id.Value;
                }
                if (obj["subMeshes"] is JArray subs)
                {
                    var parts = new JArray();
                    foreach (var sm in subs)
                    {
                        var pj = sm as JObject;
                        // Only sub-meshes that carry a role are listed; a missing name becomes an
                        // empty string.
                        string role = pj?["role"]?.ToString();
                        if (string.IsNullOrEmpty(role)) continue;
                        parts.Add(new JObject
                        {
                            ["name"] = pj["name"]?.ToString() ?? "",
                            ["role"] = role
                        });
                    }
                    if (parts.Count > 0) meta["parts"] = parts;
                }

                if (meta.Count <= 1) return;

                // The metadata goes only to the instance Comments parameter; nothing is written
                // when that parameter is missing or read-only.
                var p = ds.get_Parameter(BuiltInParameter.ALL_MODEL_INSTANCE_COMMENTS);
                if (p == null || p.IsReadOnly) return;
                p.Set(meta.ToString(Formatting.None));
            }
            catch (Exception ex)
            {
                warnings.Add("Meta write failed: " + ex.Message);
            }
        }

        /// <summary>
        /// Binds every definition in the shared parameter file to the used
        /// categories, and hands back the names that actually resolved.
        /// </summary>
        private static List<string> BindSharedParameters(Autodesk.Revit.ApplicationServices.Application app, Document doc,
            string sharedParamsPath, HashSet<BuiltInCategory> categoriesUsed, List<string> warnings)
        {
            var bound = new List<string>();
            // The shared parameter file setting belongs to the whole application, so the previous
            // value is kept and put back in the finally block.
            string prev = app.SharedParametersFilename;
            try
            {
                app.SharedParametersFilename = sharedParamsPath;
                var defFile = app.OpenSharedParameterFile();
                if (defFile == null)
                {
                    warnings.Add("Could not open shared parameter file.");
                    return bound;
                }

                // Categories that can't take bound parameters, or that fail to resolve, are left
                // out silently.
                var catSet = app.Create.NewCategorySet();
                foreach (var bic in categoriesUsed)
                {
                    try
                    {
                        var c = Category.GetCategory(doc, bic);
                        if (c != null && c.AllowsBoundParameters) catSet.Insert(c);
                    }
                    catch { }
                }
                if (catSet.IsEmpty)
                {
                    warnings.Add("No bindable categories — shared params skipped.");
                    return bound;
                }
                // Instance binding: the value is per-element, not per-type.
                var instBinding = app.Create.NewInstanceBinding(catSet);
                var map = doc.ParameterBindings;

                foreach (DefinitionGroup grp in defFile.Groups)
                {
                    foreach (var d in grp.Definitions)
                    {
                        try
                        {
                            // For definitions that already have a binding, a type binding is left
                            // untouched, but its name is still reported as bound.
                            bool exists = map.Contains(d);
                            if (exists)
                            {
                                // Already bound (user schedule, or a prior run) —
                                // don't clobber it, just make sure the FentaRel
                                // categories are IN its binding so our baked
                                // DirectShapes actually pick up a value.
                                if (map[d] is InstanceBinding existingInst)
                                {
                                    bool grew = false;
                                    foreach (Category c in catSet)
                                    {
                                        if (!existingInst.Categories.Contains(c))
                                        {
                                            existingInst.Categories.Insert(c);
                                            grew = true;
                                        }
                                    }
                                    // Inserting categories into the binding object alone doesn't
                                    // change the document; ReInsert applies the enlarged category
                                    // set.
                                    if (grew) map.ReInsert(d, existingInst);
                                }
                                bound.Add(d.Name);
                            }
                            else if (map.Insert(d, instBinding, GroupTypeId.Data))
                                bound.Add(d.Name);
                        }
                        catch (Exception ex)
                        {
                            // A failure on one definition is reported and the loop moves on to the
                            // rest.
                            warnings.Add($"Bind '{d.Name}' failed: {ex.Message}");
                        }
                    }
                }
            }
            finally
            {
                // A null previous value is restored as an empty string, and a failed restore is
                // ignored so the bound list is still returned.
                try { app.SharedParametersFilename = prev ?? ""; } catch { }
            }
            return bound;
        }

        /// <summary>
        /// Writes one parameter by name. Unresolvable or read-only names are
        /// reported as warnings rather than failing.
        /// </summary>
        private static void SetDirectShapeParam(DirectShape ds, string name, JToken val, string ptype, List<string> warnings)
        {
            // A null result means the name doesn't resolve on this DirectShape.
            var p = FFParamCompat.GetFF(ds, name);
            if (p == null)
            {
                warnings.Add($"Param '{name}' not bound — skipped.");
                return;
            }
            if (p.IsReadOnly)
            {
                warnings.Add($"Param '{name}' is read-only.");
                return;
            }
            try
            {
                switch (ptype)
                {
                    case "YesNo":
                        // Boolean tokens map to 1 or 0 directly. For any other token only the text
                        // "0" gives 0, so "false" or "no" as strings give 1.
                        if (val.Type == JTokenType.Boolean) p.Set((bool)val ? 1 : 0);
                        else p.Set(val.ToString() == "0" ? 0 : 1);
                        break;
                    // Conversion errors, such as non-numeric text, are caught below and reported
                    // as warnings.
                    case "Number": p.Set(Convert.ToDouble(val)); break;
                    // Length values are taken as meters and stored in Revit's internal feet.
                    case "Length": p.Set(Convert.ToDouble(val) * METERS_TO_FEET); break;
                    // Any other ptype, including null, writes the token's text.
                    default: p.Set(val.ToString()); break;
                }
            }
            catch (Exception ex)
            {
                warnings.Add($"Set '{name}' failed: {ex.Message}");
            }
        }
    }
}
