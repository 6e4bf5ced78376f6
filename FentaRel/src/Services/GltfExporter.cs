using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Structure;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace FentaRel.Services
{
    /// <summary>
    /// Converts Revit elements' tessellated geometry to glTF 2.0 .glb format.
    /// Used by Export_to_Beacon to embed 3D spool previews in the Beacon manifest.
    /// No map/location data is included — geometry coordinates only.
    /// </summary>
    public static class GltfExporter
    {
        /// <summary>Maximum bytes per spool GLB. Spools exceeding this are skipped.</summary>
        public const int MaxBytesPerSpool = 716_800; // 700 KB

        // Revit triangulation level for 3D tessellation (0–1): 1 = max detail, 0 = coarsest.
        // 0.85 drops short-arc seams vs 0.5 while keeping GLBs small for batch export.
        private const double TriangulationLevel = 0.85;

        // Revit uses feet internally. glTF uses meters.
        private const double FtToM = 0.3048;

        // glTF component types
        private const int CT_FLOAT = 5126;
        private const int CT_UINT32 = 5125;
        private const int CT_UINT16 = 5123;

        // glTF buffer view targets
        private const int TGT_ARRAY = 34962;   // ARRAY_BUFFER
        private const int TGT_ELEMENT = 34963; // ELEMENT_ARRAY_BUFFER


        // ── Public API ───────────────────────────────────────────────────────────

        /// <summary>Area threshold below which an extracted face is considered degenerate (sq ft).</summary>
        private const double DegenerateFaceAreaSqFt = 1e-6;

        /// <summary>No-body failure reason (centerline/tie-in hangers), exposed for tests.</summary>
        internal const string NoBodyReason = "Revit returned no tessellatable model faces or meshes (geometry may be empty or curve-only).";

        /// <summary>A skipped element, reported back to the caller for the Push panel.</summary>
        public sealed class GeometryOmission
        {
            public string ElementId;
            public string Name;
            public string Category;
            public string ElementType;
            public string Reason;
            public bool NoBody;
        }

        public static byte[] ExportElementsAsBytes(
            IEnumerable<Element> elements,
            out int triangleCount,
            out int byteSize,
            XYZ sharedCenterFeet = null,
            ICollection<string> missingElementIds = null,
            ICollection<string> geometryDiagnostics = null,
            ICollection<GeometryOmission> omissions = null)
        {
            triangleCount = 0;
            byteSize = 0;
            if (elements == null) return null;

            var meshes = new List<ElementMesh>();
            foreach (Element e in elements)
            {
                if (e == null) continue;
                ElementMesh em = ExtractElementMesh(e, sharedCenterFeet, geometryDiagnostics, omissions);
                if (em != null && em.PositionCount > 0 && em.IndexCount > 0)
                {
                    meshes.Add(em);
                    triangleCount += em.IndexCount / 3;
                }
                else if (missingElementIds != null)
                    missingElementIds.Add(e.Id.ToString());
            }
            // Null means no element produced a usable mesh. The out counts stay at 0, and every
            // element id has already been added to missingElementIds.
            if (meshes.Count == 0) return null;

            float centerX = 0f, centerY = 0f, centerZ = 0f;
            bool localized = false;
            if (sharedCenterFeet == null)
            {
                // World-scale coordinates lose float32 detail during recentering.
                // Shift any scene already outside the coordinate system's useful
                // local range so each fabricated element remains measurable.
                float rawMinX = float.PositiveInfinity, rawMinY = float.PositiveInfinity, rawMinZ = float.PositiveInfinity;
                float rawMaxX = float.NegativeInfinity, rawMaxY = float.NegativeInfinity, rawMaxZ = float.NegativeInfinity;
                foreach (ElementMesh em in meshes)
                {
                    if (!em.BoundsSet) continue;
                    if (em.MinX < rawMinX) rawMinX = em.MinX;
                    if (em.MinY < rawMinY) rawMinY = em.MinY;
                    if (em.MinZ < rawMinZ) rawMinZ = em.MinZ;
                    if (em.MaxX > rawMaxX) rawMaxX = em.MaxX;
                    if (em.MaxY > rawMaxY) rawMaxY = em.MaxY;
                    if (em.MaxZ > rawMaxZ) rawMaxZ = em.MaxZ;
                }
                // Recentering happens only when no shared center was given and some bound lies
                // beyond 5000 in glTF units (meters). A scene whose bounds stay within ±5000 is
                // left in place. The infinity check skips the case where no mesh had its bounds
                // set.
                if (!float.IsInfinity(rawMinX) && !float.IsNaN(rawMinX)
                    && (Math.Abs(rawMinX) > 5000f || Math.Abs(rawMaxX) > 5000f
                     || Math.Abs(rawMinY) > 5000f || Math.Abs(rawMaxY) > 5000f
                     || Math.Abs(rawMinZ) > 5000f || Math.Abs(rawMaxZ) > 5000f))
                {
                    // The offset is the bounding-box midpoint. For example, X bounds of 6000 and
                    // 6010 give a center of 6005, so vertices end up between -5 and 5.
                    centerX = (rawMinX + rawMaxX) * 0.5f;
                    centerY = (rawMinY + rawMaxY) * 0.5f;
                    centerZ = (rawMinZ + rawMaxZ) * 0.5f;
                    localized = true;
                }
            }

            if (localized)
            {
                foreach (ElementMesh em in meshes)
                {
                    var pos = em.Positions;
                    for (int i = 0; i < pos.Count; i += 3)
                    {
                        pos[i] -= centerX;
                        pos[i + 1] -= centerY;
                        pos[i + 2] -= centerZ;
                    }
                    // Per-mesh bounds shift by the same center so the accessor min and max stay
                    // consistent with the moved positions.
                    em.MinX -= centerX; em.MaxX -= centerX;
                    em.MinY -= centerY; em.MaxY -= centerY;
                    em.MinZ -= centerZ; em.MaxZ -= centerZ;
                }
            }

            // ── Build binary buffer (positions + indices per primitive) ──────────
            byte[] bin = BuildBuffer(meshes, out List<BufferViewDef> bufferViews, out List<AccessorDef> accessors);

            // ── Build glTF JSON ──────────────────────────────────────────────────
            // In a GLB the buffer refers to the BIN chunk, so it carries no uri.
            JObject gltfDoc = JObject.Parse(BuildGltfJson(meshes, bin.Length, bufferViews, accessors));
            var gltfBuffers = (JArray)gltfDoc["buffers"];
            if (gltfBuffers != null && gltfBuffers.Count > 0)
                ((JObject)gltfBuffers[0]).Remove("uri");
            string json = gltfDoc.ToString(Formatting.None);

            // ── Assemble GLB ─────────────────────────────────────────────────────
            // GLB format: 12-byte header + JSON chunk + BIN chunk

            // Pad JSON to 4-byte boundary with spaces (per spec)
            byte[] jsonBytes = System.Text.Encoding.UTF8.GetBytes(json);
            // Padding makes each chunk length a multiple of 4, as GLB requires. A 1001-byte JSON
            // gets 3 padding bytes, and a length that is already a multiple of 4 gets 0.
            int jsonPadding = (4 - (jsonBytes.Length & 3)) & 3;
            int binPadding  = (4 - (bin.Length & 3)) & 3;

            int jsonChunkLength = jsonBytes.Length + jsonPadding;
            int binChunkLength  = bin.Length + binPadding;
            // The 12-byte file header plus two 8-byte chunk headers (length and type) give the
            // total declared in the header.
            int totalLength     = 12 + 8 + jsonChunkLength + 8 + binChunkLength;

            using (var ms = new MemoryStream(totalLength))
            using (var writer = new BinaryWriter(ms))
            {
                // Header
                writer.Write(0x46546C67u);   // magic: "glTF"
                writer.Write(2u);             // version
                writer.Write((uint)totalLength);

                // JSON chunk
                writer.Write((uint)(jsonChunkLength));
                writer.Write(0x4E4F534Au);    // chunk type: "JSON"
                writer.Write(jsonBytes);
                // JSON chunk padding must be spaces so the chunk still parses as JSON. The BIN
                // chunk uses zero bytes instead.
                for (int i = 0; i < jsonPadding; i++) writer.Write((byte)0x20);  // space padding

                // BIN chunk
                writer.Write((uint)(bin.Length + binPadding));
                writer.Write(0x004E4942u);    // chunk type: "BIN\0"
                writer.Write(bin);
                for (int i = 0; i < binPadding; i++) writer.Write((byte)0x00);   // zero padding

                writer.Flush();
                byte[] result = ms.ToArray();
                byteSize = result.Length;
                return result;
            }
        }

        /// <summary>
        /// Lightweight element metadata for Beacon Discover/build[] — no geometry, bytewise ~size of JSON only.
        /// Includes a handful of FF_/FentaRel_ hints used for client-side model split at 700 KB.
        /// </summary>
        public static byte[] ExportElementsManifestAsBytes(
            IEnumerable<Element> elements,
            Document doc,
            string projectId,
            string projectName,
            out int elementCount,
            BeaconCompanyPolicy companyPolicy = null,
            bool companyPolicyResolved = false)
        {
            // When the caller has not resolved the policy, it is loaded here even if a policy
            // object was passed. Only companyPolicyResolved=true makes the passed value, null
            // included, the one used.
            if (!companyPolicyResolved)
                companyPolicy = BeaconCompanyPolicyClient.Load();
            elementCount = 0;
            var list = new JArray();
            if (elements == null) return null;

            FabricationConfiguration fabConfig = null;
            // A document without a fabrication configuration leaves fabConfig null. The
            // insulation, service and specification lookups below are then skipped for every
            // element.
            try { fabConfig = FabricationConfiguration.GetFabricationConfiguration(doc); }
            catch { }

            foreach (Element e in elements)
            {
                if (e == null) continue;
                string id = e.Id.ToString();
                var row = new JObject
                {
                    ["id"] = id,
                    ["uniqueId"] = e.UniqueId,
                    ["name"] = SanitizeName(BestDisplayName(e))
                };
                try
                {
                    Category cat = e.Category;
                    if (cat != null) row["category"] = cat.Name;
                }
                catch { }
                try
                {
                    BoundingBoxXYZ b = e.get_BoundingBox(null);
                    if (b != null)
                    {
                        // The center is taken from the model bounding box in feet and rounded to
                        // 0.001 ft. It feeds the level offset and the room lookup below, which
                        // read these rounded values back.
                        XYZ c = (b.Min + b.Max) * 0.5;
                        row["centerXFt"] = Math.Round(c.X, 3);
                        row["centerYFt"] = Math.Round(c.Y, 3);
                        row["centerZFt"] = Math.Round(c.Z, 3);
                    }
                }
                catch { }
                row["system"] = FirstNonEmpty(e, "FF_System", "Fabrication Service Name", "Service Name", "System Abbreviation", "System Name", "System Type");
                row["size"] = FirstNonEmpty(e, "FentaRel_Size", "Size", "Pipe Size");
                row["material"] = FirstNonEmpty(e, "FentaRel_Material", "Material");
                // Beacon service hierarchy (TAG.OD.ENERGY) — Revit Fabrication Service Name (FabricationPart).
                row["service"] = FirstNonEmpty(e, "Fabrication Service Name", "Service Name");
                row["mark"] = FirstNonEmpty(e, "Mark", "Type Mark");
                row["pill"] = FirstNonEmpty(e, "FF_PillNumber");

                // ---- Fields the precon team needs but that the old
                // manifest silently nulled out. The v2.1.8d-rev26 spool
                // geometry pipeline was already populating these in the
                // spool body (item.name, item.size, item.cost,
                // item.service, item.specification, item.direction,
                // item.column). The web viewer was silently dropping
                // them in its unreleased per-item manifest build path, so
                // Beacon got nothing. That is fixed server-side in Beacon;
                // the Revit plugin only needs to ensure it keeps emitting them.
                //
                // Specifically, the viewer falls back on these guesses
                // when the manifest is missing them:
                //   length: round3D(it.fab, ['Pipe Length','Length','Overall Length'])
                //   weight: Weight or FentaRel_Weight
                //   material: Material or FentaRel_Material  (covered above)
                // and the viewer's `round3D` does `Math.round()` on the
                // raw feet value — `2.99` feet emitted an integer 3 ft,
                // producing the "viewer says 3, Revit says 35.88 in"
                // discrepancy. Revit's "Pipe Length" reads
                // feet at the API level but the IFC/Ops team expects
                // inches (the export to the 3D model is in inches), so
                // emit as inches here AND let the viewer trust the
                // explicit field via the parseDimNum fallback in
                // `modelInfoPartItems`.

                FentaRel.Services.SpoolItems.SpoolItemExportMetadata.Append(e, row);

                // lengthIn — try FabricationPart "Length" first, then
                // the legacy "Pipe Length" name. Convert ft -> in.
                try
                {
                    if (e is FabricationPart fp)
                    {
                        Parameter lenP = FFParamCompat.GetFF(fp, "Length")
                                          ?? FFParamCompat.GetFF(fp, "Pipe Length");
                        if (lenP != null && lenP.StorageType == StorageType.Double)
                        {
                            // Revit stores length in feet, so multiplying by 12 gives inches. For
                            // example, 2.99 ft becomes 35.88 in.
                            double inches = lenP.AsDouble() * 12.0;
                            row["lengthIn"] = Math.Round(inches, 2);
                        }
                    }
                }
                catch { }

                // Hangers: enrich with rod geometry + rod size + hanger
                // type so server-side cost estimation can price them.
                try
                {
                    if (e is FabricationPart fhangerTest && fhangerTest.IsAHanger())
                        TryAppendHangerFields(fhangerTest, row);
                }
                catch { }

                // weightLb — fall back through the FF_/FentaRel_
                // variants and skip emitting if the param is missing.
                // A Mass-typed parameter's AsDouble() is in Revit's
                // internal mass unit; FentaRel_Weight is conventionally
                // in pounds-mass. IFC consumers interpret weightLb
                // literally, so convert Mass-typed params to
                // UnitTypeId.PoundsMass at the boundary.
                try
                {
                    Parameter wP = FFParamCompat.GetFF(e, "Weight")
                                 ?? FFParamCompat.GetFF(e, "FentaRel_Weight");
                    if (wP != null && wP.StorageType == StorageType.Double)
                    {
                        double raw = wP.AsDouble();
                        try
                        {
                            if (wP.Definition != null
                                && wP.Definition.GetDataType() == SpecTypeId.Mass)
                            {
                                // Only Mass-typed parameters are converted. A plain Double weight
                                // is emitted unchanged on the assumption it is already in pounds,
                                // and a failed conversion also emits the raw value.
                                raw = UnitUtils.ConvertFromInternalUnits(raw, UnitTypeId.PoundsMass);
                            }
                        }
                        catch { }
                        row["weightLb"] = Math.Round(raw, 2);
                    }
                }
                catch { }

                // insulation, fabService, specification — FabricationPart exposes these
                // as integer Ids; resolve to human-readable names via FabricationConfiguration.
                try
                {
                    if (e is FabricationPart fPart && fabConfig != null)
                    {
                        int insSpecId = fPart.InsulationSpecification;
                        // An id of 0 or less is treated as "no insulation", and no field is
                        // emitted.
                        if (insSpecId > 0)
                        {
                            string insName = fabConfig.GetInsulationSpecificationName(insSpecId);
                            if (!string.IsNullOrEmpty(insName)) row["insulation"] = insName;
                        }
                        try
                        {
                            string svcName = null;
                            try { svcName = fabConfig.GetService(fPart.ServiceId)?.Name; }
                            catch { }
                            // The service name from the configuration comes first. The part's own
                            // ServiceName is used when the lookup throws or returns empty.
                            if (string.IsNullOrEmpty(svcName))
                                svcName = fPart.ServiceName;
                            if (!string.IsNullOrEmpty(svcName))
                                row["fabService"] = svcName;
                        }
                        catch { }
                        try
                        {
                            string specName = fabConfig.GetSpecificationName(fPart.Specification);
                            if (!string.IsNullOrEmpty(specName))
                                row["specification"] = specName;
                        }
                        catch { }
                    }
                }
                catch { }

                // Existing spool stamp (used by client-side model split to avoid double-counting fittings).
                row["existingSpool"] = FirstNonEmpty(e, "FF_Spool", "FentaRel_Spool");

                // Part type (Group A/B) — used by Beacon's Material & Cost reports.
                // Server-side fallback (_partTypeFromItem) also fills this in for
                // older manifests, but emitting it here is cheap and avoids the
                // round trip when the plugin itself decided the value.
                try
                {
                    string pt = FentaRel.Commands.ExportToBeaconCommand.GuessPartType(e);
                    if (!string.IsNullOrEmpty(pt)) row["partType"] = pt;
                }
                catch { }

                // ---------- Level (elevation) ----------
                // Most fabrication parts live on a plan level; the engineering
                // title block wants "Level a" (or "Level -1", "Site", etc.) and
                // the part's elevation relative to that level so the pipe call-
                // outs read like a real P&ID. We emit both the Level name and
                // an `elevFromLevelFt` value (computed from bbox center Z minus
                // Level.Elevation) so the viewer doesn't need to know any
                // Beacon-side building-elevation context.
                Level partLevel = null;
                try
                {
                    ElementId lid = e.LevelId;
                    if (lid != null && lid != ElementId.InvalidElementId)
                    {
                        partLevel = doc.GetElement(lid) as Level;
                    }
                }
                catch { }
                try
                {
                    if (partLevel != null)
                    {
                        if (!string.IsNullOrEmpty(partLevel.Name)) row["levelName"] = partLevel.Name;
                        double lvlElev = partLevel.Elevation; // ft, in Revit project coords
                        row["levelElevationFt"] = Math.Round(lvlElev, 1);
                        var cz = row["centerZFt"];
                        if (cz != null)
                            row["elevFromLevelFt"] = Math.Round(((double)cz) - lvlElev, 1);
                    }
                    else
                    {
                        // Fallback: some MEP elements (straight pipes placed
                        // between levels) leave LevelId invalid but carry a
                        // "Reference Level" / "Schedule Level" string param.
                        string lname = FirstNonEmpty(e, "Reference Level", "Schedule Level", "Level");
                        if (!string.IsNullOrEmpty(lname)) row["levelName"] = lname;
                    }
                }
                catch { }

                // ---------- Host (family instances only) ----------
                // Shares the "HOST" label column with the IFC Up Graph Builder's
                // _compute_neighbor_label so it becomes the natural section
                // header for any elevation table pasted into the same column.
                try
                {
                    Element hostElem = null;
                    if (e is FamilyInstance fi)
                        hostElem = fi.Host;
                    if (hostElem == null)
                    {
                        // Fallback: spool parts may store the host in an
                        // ElementId-typed FF_Host/Host param.
                        var hostParam = FFParamCompat.GetFF(e, "Host");
                        if (hostParam != null && hostParam.StorageType == StorageType.ElementId)
                        {
                            ElementId hid = hostParam.AsElementId();
                            if (hid != null && hid != ElementId.InvalidElementId)
                                hostElem = doc.GetElement(hid);
                        }
                    }
                    if (hostElem != null)
                    {
                        string cat = "";
                        try { cat = hostElem.Category?.Name ?? ""; } catch { }
                        string nm = "";
                        try { nm = hostElem.Name ?? ""; } catch { }
                        // The label is "Category: Name", or whichever part is present. If both are
                        // empty, no host is emitted.
                        string combined = !string.IsNullOrEmpty(cat)
                            ? (string.IsNullOrEmpty(nm) ? cat : cat + ": " + nm)
                            : nm;
                        if (!string.IsNullOrEmpty(combined)) row["host"] = combined;
                    }
                }
                catch { }

                // ---------- Room (spatial containment) ----------
                // The part's bbox center falls inside a Revit Room (architectural
                // space) on its level → emit "<Number> - <Name>" (e.g. "101 -
                // Mechanical Room") under the shared "ROOM" label column.
                try
                {
                    XYZ pt = null;
                    // The room point is built only when all three center coordinates exist, which
                    // means only when a bounding box was read.
                    if (row["centerXFt"] != null && row["centerYFt"] != null && row["centerZFt"] != null)
                    {
                        pt = new XYZ(
                            (double)row["centerXFt"],
                            (double)row["centerYFt"],
                            (double)row["centerZFt"]);
                    }
                    if (pt != null)
                    {
                        Autodesk.Revit.DB.Architecture.Room foundRoom = null;
                        try
                        {
                            foundRoom = doc.GetRoomAtPoint(pt);
                        }
                        catch { }
                        // GetRoomAtPoint is sensitive to phase. If the part
                        // bbox doesn't fall inside a room in the active
                        // phase, fall back to the last phase of the document
                        // (usually "New Construction").
                        if (foundRoom == null)
                        {
                            try
                            {
                                Autodesk.Revit.DB.PhaseArray phases = doc.Phases;
                                if (phases != null && phases.Size > 0)
                                {
                                    // The last phase in doc.Phases is used as the fallback phase.
                                    foundRoom = doc.GetRoomAtPoint(pt, phases[phases.Size - 1]);
                                }
                            }
                            catch { }
                        }
                        if (foundRoom != null)
                        {
                            string num = "";
                            try { num = foundRoom.Number ?? ""; } catch { }
                            string nm  = "";
                            // Prefer the Revit Room Name parameter (BuiltInParameter
                            // ROOM_NAME) which is what schedulers usually print.
                            try
                            {
                                nm = foundRoom.get_Parameter(BuiltInParameter.ROOM_NAME)?.AsString();
                            }
                            catch { }
                            if (string.IsNullOrEmpty(nm))
                            {
                                try { nm = foundRoom.Name ?? ""; } catch { }
                            }
                            // The label is "Number - Name" when both exist, otherwise whichever is
                            // present.
                            string combined = (!string.IsNullOrEmpty(num) && !string.IsNullOrEmpty(nm))
                                ? num + " - " + nm
                                : (!string.IsNullOrEmpty(num) ? num : nm);
                            if (!string.IsNullOrEmpty(combined)) row["room"] = combined;
                        }
                    }
                }
                catch { }

                // ---------- Universal V2 parameter extractor ----------
                // Emit every Revit parameter on this element (instance + type)
                // so any Beacon tenant's custom BOM can resolve their FF profile's
                // fieldRoles / materialQuantity.parameterName mappings server-side.
                // The flat legacy fields above remain for backward compat.
                try
                {
                    JArray paramsArr = ElementParamsExtractor.ExtractAsJArray(e, doc, companyPolicy);
                    if (paramsArr != null) row["params"] = paramsArr;
                }
                catch { }

                list.Add(row);
                elementCount++;
            }
            var o = new JObject
            {
                ["projectId"]   = projectId ?? "",
                ["projectName"] = projectName ?? "",
                ["exportedAt"]  = DateTime.UtcNow.ToString("yyyy-MM-ddTHH:mm:ssZ"),
                ["elementCount"] = elementCount,
                ["elements"]    = list
            };

            // sourceModelId is added only when an identity was read. Otherwise the key is left out
            // entirely rather than written as null.
            string modelId = BeaconRevitModelIdentity.Read(doc);
            if (modelId != null) o["sourceModelId"] = modelId;
            string json = o.ToString(Formatting.None);
            return System.Text.Encoding.UTF8.GetBytes(json);
        }

        /// <summary>
        /// Enrich the manifest row emitted by <see cref="ExportElementsManifestAsBytes"/>
        /// with the hanger-specific fields Beacon's cost estimator reads
        /// (<c>hangerType</c>, <c>rodLengthIn</c>, <c>rodSize</c>). These mirror the
        /// column values Beacon already produces for INSTALLEDHANGER items via
        /// <c>_item_from_series</c>. Without them, a plugin-pushed manifest would
        /// leave Beacon with no rod length to compute Length A from (the parent
        /// trapeze doesn't store Length A), and the estimator would fall through
        /// to the /12 fallback in <c>_estimate_hanger_cost</c>.
        ///
        /// Non-fatal: every accessor is wrapped in its own try/catch so a
        /// missing API name on some Revit version doesn't abort the whole
        /// manifest. <c>strutLengthIn</c> is populated for Strut Hangers only.
        /// </summary>
        private static void TryAppendHangerFields(FabricationPart fh, JObject row)
        {
            if (fh == null || row == null) return;

            // size (hanger NOMINAL_DIAMETER, e.g. "1-1/2\"")
            // Written to pre-existing row["size"] null leaf.
            try
            {
                // Size is filled in only when the generic size lookup left an empty or whitespace
                // value.
                if (string.IsNullOrWhiteSpace((string)row["size"]))
                {
                    string nominalHSize = GetHangerSizeString(fh);
                    if (!string.IsNullOrEmpty(nominalHSize)) row["size"] = nominalHSize;
                }
            }
            catch { }

            // rodLengthIn / lengthIn (rod drop for Length A / standard hangers)
            double rodDropIn = 0.0;
            try { rodDropIn = GetHangerRodDropInches(fh); } catch { }
            if (rodDropIn > 0)
            {
                // lengthIn is already set by the generic Length extraction above
                // (fh.Parameters["Length"]) for FabricationPart elements; only
                // write rodLengthIn (the hanger-formula-specific key) here.
                try
                {
                    if (row["lengthIn"] == null)
                        row["lengthIn"] = Math.Round(rodDropIn, 2);
                }
                catch { }
                row["rodLengthIn"] = Math.Round(rodDropIn, 2);
            }

            // hangerType: "strut" | "clevis" | "trapeze" | "strap" | "clamp" | "roller" | "hanger"
            bool isStrut = false;
            try { isStrut = StrutHangerAdjuster.IsStrutHanger(fh); } catch { }
            try
            {
                string htype;
                if (isStrut)
                {
                    htype = "strut";
                }
                else
                {
                    // Matching is by substring in a fixed order, so a name containing both
                    // "clevis" and "roller" is classified as clevis.
                    string name = (BestDisplayName(fh) ?? "").ToLowerInvariant();
                    if      (name.Contains("clevis"))   htype = "clevis";
                    else if (name.Contains("trapeze"))  htype = "trapeze";
                    else if (name.Contains("strap"))    htype = "strap";
                    else if (name.Contains("clamp"))    htype = "clamp";
                    else if (name.Contains("roller"))   htype = "roller";
                    else                                htype = "hanger";
                }
                row["hangerType"] = htype;
            }
            catch { }

            // Rod info: count (always), and exact kit for Strut Hangers.
            FabricationRodInfo ri = null;
            try { ri = fh.GetRodInfo(); } catch { }
            if (ri != null)
            {
                int rc = 0;
                try { rc = ri.RodCount; } catch { }
                // rodCount is emitted only when it is positive.
                if (rc > 0) row["rodCount"] = rc;
            }

            // rodSize (prefer explicit FF_/FentaRel_, then Rod Size / Rod Diameter,
            // finally the rod rebuild dimension and the Threaded Rod type param).
            try
            {
                string rs = GetHangerRodSizeString(fh);
                if (!string.IsNullOrEmpty(rs)) row["rodSize"] = rs;
            }
            catch { }

            // Strut Hanger-specific: strutLengthIn = Rod Length + bearer extension × rods.
            // This replicates exactly the sum that StrutHangerAdjuster.RecalculateStrutLength
            // computes: sum(rod_length) + sum(bearer_extension).
            if (isStrut)
            {
                // Prefer the param written by RecalculateStrutLength (already authoritative).
                double strutInches = 0.0;
                try
                {
                    Parameter sp = FFParamCompat.GetFF(fh, "FF_StrutLength");
                    // The parameter is in feet. For example, 1.5 ft gives 18 in.
                    if (sp != null && sp.StorageType == StorageType.Double && sp.AsDouble() > 0)
                        strutInches = sp.AsDouble() * 12.0;
                }
                catch { }

                // Fall back to computing from rod info if the param wasn't set.
                if (strutInches <= 0.0 && ri != null)
                {
                    try
                    {
                        // At least two rods are needed to measure the rod line. Rods beyond the
                        // first two are ignored in this fallback.
                        if (ri.RodCount >= 2)
                        {
                            XYZ e0 = ri.GetRodEndPosition(0);
                            XYZ e1 = ri.GetRodEndPosition(1);
                            double rodLineFt = (e0 != null && e1 != null) ? e0.DistanceTo(e1) : 0.0;
                            // RodLength is the overall end-to-end; extensions are measured from the host.
                            double ext0 = 0.0, ext1 = 0.0;
                            try { ext0 = ri.GetBearerExtension(0); } catch { }
                            try { ext1 = ri.GetBearerExtension(1); } catch { }
                            if (rodLineFt > 0)
                                strutInches = (rodLineFt + ext0 + ext1) * 12.0;
                        }
                    }
                    catch { }
                }
                if (strutInches > 0)
                    row["strutLengthIn"] = Math.Round(strutInches, 2);
            }
        }

        /// <summary>
        /// Best-effort string representation of a hanger's nominal size
        /// (for the `size` manifest field). Returns null if unknown.
        /// </summary>
        internal static string GetHangerSizeString(FabricationPart fh)
        {
            if (fh == null) return null;
            try
            {
                Parameter nd = fh.get_Parameter(BuiltInParameter.NOMINAL_DIAMETER);
                string s = nd?.AsString();
                if (!string.IsNullOrWhiteSpace(s)) return s.Trim();
            }
            catch { }
            try
            {
                // Falls back to rod/shape size via resolver (e.g. "1 1/2\"").
                double nominalIn = FentaRel.Services.Hangers.HangerShapeResolver.GetNominalSizeInches(fh);
                if (nominalIn > 0)
                    return $"{Math.Round(nominalIn, 2)}\"";
            }
            catch { }
            try
            {
                Parameter sz = FFParamCompat.GetFF(fh, "FentaRel_Size");
                if (sz != null)
                {
                    string v = sz.AsString() ?? sz.AsValueString();
                    if (!string.IsNullOrWhiteSpace(v)) return v.Trim();
                }
            }
            catch { }
            return null;
        }

        /// <summary>
        /// Best-effort rod-drop length in INCHES. For strut hangers this is the
        /// sum of rod lengths (not extended with structure). For RodHanger
        /// families the equivalent fabrication dimension is "Length A" which we
        /// can pick up through <see cref="FabricationPart.GetDimensions"/>.
        /// Returns 0 if unknown.
        /// </summary>
        internal static double GetHangerRodDropInches(FabricationPart fh)
        {
            if (fh == null) return 0.0;
            // Strut hangers drive rod length per-strut; use the rod-info API so
            // we match what the adjuster actually writes.
            try
            {
                Parameter rodLength = FFParamCompat.GetFF(fh, "FF_RodLength");
                if (rodLength != null && rodLength.StorageType == StorageType.Double
                    && rodLength.AsDouble() > 0)
                {
                    return rodLength.AsDouble() * 12.0;
                }
            }
            catch { }

            double total = 0.0;
            try
            {
                FabricationRodInfo ri = fh.GetRodInfo();
                if (ri != null)
                {
                    int n = 0;
                    try { n = ri.RodCount; } catch { }
                    for (int i = 0; i < n; i++)
                    {
                        double rl = 0.0, rse = 0.0;
                        try { rl = ri.GetRodLength(i); }        catch { }
                        try { rse = ri.GetRodStructureExtension(i); } catch { }
                        // Each rod contributes its length minus the structure extension, floored
                        // at 0. For example, rods of 3 ft and 2.5 ft with 0.5 ft extensions give
                        // (2.5 + 2.0) × 12 = 54 in.
                        total += Math.Max(0.0, rl - rse);
                    }
                }
            }
            catch { }

            if (total > 0) return total * 12.0;

            // Generic fallback: some hanger families (e.g. "Rod Hanger") expose
            // their rod drop as the fabrication "Length A" dimension.
            double la = GetFabDimensionValue(fh, "Length A");
            if (la > 0) return la * 12.0;
            return 0.0;
        }

        /// <summary>Best-effort rod diameter as a human-readable string.</summary>
        internal static string GetHangerRodSizeString(FabricationPart fh)
        {
            if (fh == null) return null;
            string explicit1 = FirstNonEmpty(fh, "FentaRel_RodSize", "Rod Size", "Rod Diameter");
            if (!string.IsNullOrEmpty(explicit1)) return explicit1;
            double rodDim = GetFabDimensionValue(fh, "Rod Size", "Rod Diameter", "Threaded Rod");
            // The dimension is in feet and is shown in inches to 3 places. For example, 0.03125 ft
            // gives 0.375".
            if (rodDim > 0) return $"{Math.Round(rodDim * 12.0, 3)}\"";
            return null;
        }

        private static double GetFabDimensionValue(FabricationPart fh, params string[] names)
        {
            try
            {
                var dims = fh.GetDimensions();
                if (dims == null) return 0;
                foreach (string name in names)
                {
                    FabricationDimensionDefinition match = null;
                    foreach (FabricationDimensionDefinition d in dims)
                        if (d.Name == name) { match = d; break; }
                    if (match == null) continue;
                    try
                    {
                        double v = fh.GetDimensionValue(match);
                        if (v > 0) return v;
                    }
                    catch { }
                }
            }
            catch { }
            return 0;
        }

        private static string FirstNonEmpty(Element e, params string[] names)
        {
            if (e == null || names == null) return "";
            foreach (string n in names)
            {
                try
                {
                    Parameter p = FFParamCompat.GetFF(e, n);
                    if (p == null) continue;
                    // A string value is preferred, then the formatted value string, so numeric
                    // parameters come back in display units. Empty or whitespace values move on to
                    // the next name.
                    string s = p.AsString() ?? p.AsValueString() ?? "";
                    if (!string.IsNullOrWhiteSpace(s)) return s.Trim();
                }
                catch { }
            }
            return "";
        }

        // Fallback chain: fabrication parts prefer their family name, everything
        // else its intrinsic name, then family/type parameters.
        private static string BestDisplayName(Element e)
        {
            if (e == null) return "";
            // Fabrication parts try family parameters first and fall back to the element name.
            // Other elements try the name first.
            if (e is FabricationPart)
            {
                string fam = FirstNonEmpty(e, "Family", "Family and Type");
                if (!string.IsNullOrEmpty(fam)) return fam;
            }
            string nm = e.Name ?? "";
            if (!string.IsNullOrEmpty(nm)) return nm;
            return FirstNonEmpty(e, "Family", "Family and Type");
        }

        /// <summary>
        /// Builds a complete glTF 2.0 document in one pass and returns it as a
        /// base64-encoded <c>data:model/gltf+json;base64,...</c> URI suitable for
        /// embedding directly inside a JavaScript array / JSON object on Beacon.
        ///
        /// We skip the GLB binary container because Beacon's WebView2 viewer only
        /// needs bytes that can be handed to Three.js's <c>GLTFLoader.parse()</c>
        /// as a string; base64 of a JSON document is ~33% larger than the GLB
        /// blob, but it lets the entire export respect the spool byte budget
        /// without an extra encode + decode hop on the JS side.
        ///
        /// Returns null when there are no extractable meshes or the encoded URI
        /// would exceed <see cref="MaxBytesPerSpool"/>.
        /// </summary>
        public static string ExportElementsAsDataUri(IEnumerable<Element> elements,
                                                     out int triangleCount,
                                                     out int byteSize)
        {
            triangleCount = 0;
            byteSize = 0;
            if (elements == null) return null;

            var meshes = new List<ElementMesh>();
            foreach (Element e in elements)
            {
                if (e == null) continue;
                // This path passes no shared origin and does no localization, so vertices stay in
                // meters relative to the Revit origin.
                var em = ExtractElementMesh(e, null);
                if (em != null && em.PositionCount > 0 && em.IndexCount > 0)
                {
                    meshes.Add(em);
                    triangleCount += em.IndexCount / 3;
                }
            }
            if (meshes.Count == 0) return null;

            byte[] bin = BuildBuffer(meshes, out var bufferViews, out var accessors);
            string gltf = BuildGltfJson(meshes, bin.Length, bufferViews, accessors);

            string binB64 = Convert.ToBase64String(bin);
            var jo = JObject.Parse(gltf);
            var buffers = (JArray)jo["buffers"];
            // The binary buffer is embedded as a base64 data URI, which makes the JSON
            // self-contained before the whole document is base64-encoded again.
            buffers[0]["uri"] = "data:application/octet-stream;base64," + binB64;

            string fullJson = jo.ToString(Formatting.None);
            string fullB64 = Convert.ToBase64String(System.Text.Encoding.UTF8.GetBytes(fullJson));
            string dataUri = "data:model/gltf+json;base64," + fullB64;

            byteSize = dataUri.Length;
            // The budget is checked against the encoded URI's character count, which roughly
            // equals its byte count since base64 output is ASCII. An oversized result returns null
            // while byteSize still reports the size, so callers can log what was skipped.
            if (byteSize > MaxBytesPerSpool) return null;

            return dataUri;
        }

        /// <summary>
        /// Extract a single Revit element's tessellated mesh in RAW Revit
        /// project coordinates (feet, no Z-up swap, no shared-center
        /// shift). Used by ValveChecker's colormap overlay where we need
        /// face-for-face alignment against a separately-pulled MD record's
        /// raw geometry — Beacon's GLB pipeline applies modelRelative
        /// coordinates + Y/Z swap, both of which would break the per-face
        /// joint between this plugin's mesh and Beacon's MD stream after
        /// delta transform.
        ///
        /// Returns null if Revit couldn't surface usable geometry for the
        /// element (e.g. a parametric-only placeholder).
        /// </summary>
        public static RevitFrameMesh ExtractElementMeshRevitFrame(
            Element element,
            double triLevel = 0.85)
        {
            if (element == null) return null;
            // The triangulation level is clamped to the range [0.02, 1.0], so values out of range
            // are corrected rather than rejected.
            if (triLevel < 0.02) triLevel = 0.02;
            if (triLevel > 1.0) triLevel = 1.0;

            var rm = new RevitFrameMesh();
            try
            {
                var opt = new Options
                {
                    DetailLevel = ViewDetailLevel.Fine,
                    ComputeReferences = false,
                    IncludeNonVisibleObjects = true
                };
                GeometryElement ge = element.get_Geometry(opt);
                // A null geometry returns an empty mesh, not null. Null is kept for an exception,
                // which separates "nothing to draw" from "read failed".
                if (ge == null) return rm; // empty mesh, will be caught by Vertices.Count==0 handling
                WalkGeometryRevitFrame(element.Document, ge, Transform.Identity, rm,
                    triLevel);
            }
            catch { return null; }
            return rm;
        }

        /// <summary>Raw-frame variant of <see cref="WalkGeometry"/> —
        /// no detail-level fallback, no shared-center transform, no
        /// Z-up swap. Used by ValveChecker's colormap to land vertices
        /// in the same coordinate space Beacon's MD stream uses.</summary>
        private static void WalkGeometryRevitFrame(
            Autodesk.Revit.DB.Document doc,
            GeometryElement ge, Transform xform, RevitFrameMesh rm,
            double triLevel)
        {
            foreach (GeometryObject go in ge)
            {
                if (go is Solid solid)
                {
                    // A clearance solid is dropped before tessellation. Only style-matched drops
                    // leave a reason; empty or zero-volume solids return true with a null reason
                    // and are dropped with no record.
                    if (IsClearanceSolid(doc, solid, out string droppedReason))
                    { if (droppedReason != null) rm.DroppedSolids.Add(droppedReason); }
                    else
                        ProcessSolidRevitFrame(solid, xform, rm, triLevel);
                }
                else if (go is Mesh mesh) ProcessMeshRevitFrame(mesh, xform, rm);
                else if (go is GeometryInstance inst)
                {
                    GeometryElement inst_ge = inst.GetInstanceGeometry();
                    // Instance geometry is already transformed, so it reuses the current
                    // transform. Only the symbol fallback combines in the instance transform.
                    if (inst_ge != null && inst_ge.Any())
                        WalkGeometryRevitFrame(doc, inst_ge, xform, rm, triLevel);
                    else
                    {
                        GeometryElement symGe = inst.GetSymbolGeometry();
                        if (symGe != null)
                        {
                            // The multiplication order applies the instance transform first, then
                            // the outer one, which matches nested family placement.
                            Transform nested = xform.Multiply(inst.Transform);
                            WalkGeometryRevitFrame(doc, symGe, nested, rm, triLevel);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// True when the solid is a clearance/space/annotation solid that must
        /// NOT be rendered but is NOT a zero-byte failure.
        /// REVIT API CONTRACT: clearance solids (IsElementClearance=true) come
        /// back from <c>get_Geometry</c> as Solid objects with ~zero face/edge
        /// counts and volume ≈ 0, and calling any vertex/triangle API on them
        /// throws or returns garbage.  They are geometry-zero for rendering
        /// purposes — they must be dropped silently WITHOUT aborting the
        /// element's extraction.  A *planar* face triangulating to an empty
        /// mesh on an empty solid is just "nothing to draw" (clearance, a
        /// degenerate space boundary), not the real failure; treating it as
        /// one poisoned every sibling solid of the element and produced
        /// "Revit returned no tessellatable model faces or meshes" on elements
        /// that otherwise tessellate fine (observed: a fabrication elbow's
        /// clearance solid).  Emptiness/zero-volume checks below are the
        /// backstop; this function is the explicit, precise filter.
        /// </summary>
        private static bool IsClearanceSolid(Autodesk.Revit.DB.Document doc,
                                             Solid solid,
                                             out string reason)
        {
            reason = null;
            if (solid == null) return true;
            if (solid.Faces == null || solid.Faces.Size == 0) return true;
            // Zero or negative volume counts as clearance here, and ProcessSolidRevitFrame repeats
            // the same check.
            if (solid.Volume <= 0.0) return true;

            // Graphics-style subcategory check (defensive): named clearance
            // styles are clearance mass even when Volume isn't quite zero.
            try
            {
                ElementId gsId = solid.GraphicsStyleId;
                if (gsId != null && gsId != ElementId.InvalidElementId && doc != null)
                {
                    if (doc.GetElement(gsId) is GraphicsStyle gs)
                    {
                        string n = gs.Name ?? "";
                        string sub = "";
                        try { sub = gs.GraphicsStyleCategory?.Name ?? ""; } catch { }
                        // The match is case-insensitive on either the style name or its category
                        // name, so any style or subcategory containing "clearance" is dropped even
                        // when its volume is positive.
                        if (n.IndexOf("clearance", StringComparison.OrdinalIgnoreCase) >= 0 ||
                            sub.IndexOf("clearance", StringComparison.OrdinalIgnoreCase) >= 0)
                        {
                            reason = $"dropped clearance solid: style='{n}' subcat='{sub}' " +
                                     $"vol={Math.Round(solid.Volume, 4)}ft^3 faces={solid.Faces.Size}";
                            return true;
                        }
                    }
                }
            }
            catch { }
            return false;
        }

        private static void ProcessSolidRevitFrame(Solid solid, Transform xform,
                                                   RevitFrameMesh rm, double triLevel)
        {
            if (solid == null || solid.Faces == null || solid.Faces.Size == 0) return;
            // Degenerate guard belt-and-braces: a solid with zero volume
            // can't be a real body.
            if (solid.Volume <= 0.0) return;
            foreach (Face face in solid.Faces)
            {
                Mesh tri = null;
                try { tri = face.Triangulate(triLevel); } catch { }
                // A face that fails to triangulate is skipped; the sibling
                // faces still contribute to the mesh.
                if (tri != null)
                    ProcessMeshRevitFrame(tri, xform, rm);
            }
        }

        private static void ProcessMeshRevitFrame(Mesh mesh, Transform xform,
                                                  RevitFrameMesh rm)
        {
            if (mesh == null || mesh.Vertices == null || mesh.NumTriangles <= 0) return;

            // The vertex offset is taken before appending, so this mesh's local indices map onto
            // the block just added. Unlike ProcessMesh, indices here are not range-checked.
            int startIdx = rm.VertexCount;
            foreach (XYZ v in mesh.Vertices)
            {
                XYZ transformed = xform.OfPoint(v);
                rm.AddVertex(transformed.X, transformed.Y, transformed.Z);
            }
            for (int i = 0; i < mesh.NumTriangles; i++)
            {
                MeshTriangle tri = mesh.get_Triangle(i);
                rm.Indices.Add(startIdx + (int)tri.get_Index(0));
                rm.Indices.Add(startIdx + (int)tri.get_Index(1));
                rm.Indices.Add(startIdx + (int)tri.get_Index(2));
            }
        }

        /// <summary>
        /// Raw-frame mesh payload: positions in Revit's XYZ (feet, no Z-up
        /// swap, no shared-center shift). Used by ValveChecker's per-spool
        /// colormap to overlay temperature data on the same frame Beacon's
        /// MD packet stream uses.
        /// </summary>
        public class RevitFrameMesh
        {
            public double MinX, MinY, MinZ, MaxX, MaxY, MaxZ;
            public bool BoundsSet;
            public readonly List<double> Vertices = new List<double>();
            public readonly List<int> Indices = new List<int>();
            // Reasons for any intentionally-dropped solids (e.g.
            // clearance / space / annotation mass). Surfaced by the
            // Push diagnostic cell so a hanger with a zero caused by
            // "we drop a clearance solid" is self-explanatory instead of
            // looking identical to a real geometry failure.
            public readonly List<string> DroppedSolids = new List<string>();

            public int VertexCount { get { return Vertices.Count / 3; } }
            public int TriangleCount { get { return Indices.Count / 3; } }

            internal void AddVertex(double x, double y, double z)
            {
                Vertices.Add(x);
                Vertices.Add(y);
                Vertices.Add(z);
                // The first vertex seeds all six bounds. Later vertices only widen them, so bounds
                // are meaningful only once BoundsSet is true.
                if (!BoundsSet)
                {
                    MinX = MaxX = x;
                    MinY = MaxY = y;
                    MinZ = MaxZ = z;
                    BoundsSet = true;
                }
                else
                {
                    if (x < MinX) MinX = x;
                    if (x > MaxX) MaxX = x;
                    if (y < MinY) MinY = y;
                    if (y > MaxY) MaxY = y;
                    if (z < MinZ) MinZ = z;
                    if (z > MaxZ) MaxZ = z;
                }
            }
        }

        // ── Internal helpers ─────────────────────────────────────────────────────

        private class BufferViewDef
        {
            public int ByteOffset;
            public int ByteLength;
            public int Target;
        }

        private class AccessorDef
        {
            public int BufferView;
            public int ComponentType;
            public int Count;
            public string Type; // "VEC3" or "SCALAR"
            public float[] Min;
            public float[] Max;
        }

        private sealed class ElementMesh
        {
            public readonly List<float> Positions = new List<float>();
            public readonly List<uint> Indices = new List<uint>();
            public readonly List<string> Issues = new List<string>();

            public string Name;
            public XYZ SharedOriginFeet;
            public bool ExtractionFailed;
            public float MinX, MinY, MinZ, MaxX, MaxY, MaxZ;
            public bool BoundsSet;

            public int PositionCount => Positions.Count / 3;
            public int IndexCount => Indices.Count;
            /// <summary>
            /// Complete requires no recorded failure plus at least one vertex and one index.
            /// Callers use it to decide whether an attempt can replace or join the accumulated
            /// mesh.
            /// </summary>
            public bool Complete => !ExtractionFailed && PositionCount > 0 && IndexCount > 0;

            public void AddVertex(float x, float y, float z)
            {
                Positions.Add(x);
                Positions.Add(y);
                Positions.Add(z);
                if (!BoundsSet)
                {
                    MinX = MaxX = x;
                    MinY = MaxY = y;
                    MinZ = MaxZ = z;
                    BoundsSet = true;
                    return;
                }
                if (x < MinX) MinX = x;
                if (x > MaxX) MaxX = x;
                if (y < MinY) MinY = y;
                if (y > MaxY) MaxY = y;
                if (z < MinZ) MinZ = z;
                if (z > MaxZ) MaxZ = z;
            }

            /// <summary>
            /// A new attempt inherits the name and shared origin but starts with empty geometry and
            /// no failure. This lets a retry be judged on its own before it is merged.
            /// </summary>
            public ElementMesh NewAttempt()
                => new ElementMesh { Name = Name, SharedOriginFeet = SharedOriginFeet };

            public void Fail(string issue)
            {
                ExtractionFailed = true;
                // Issues are capped at 8 distinct messages, which keeps per-element diagnostics
                // short even when many faces fail.
                if (Issues.Count < 8 && !Issues.Contains(issue)) Issues.Add(issue);
            }

            /// <summary>
            /// Appending a failed attempt copies only its issues and the failed flag, never its
            /// partial vertices. A mesh that is still marked as failed can therefore never hold
            /// triangles from a failed sub-attempt.
            /// </summary>
            public void Append(ElementMesh source)
            {
                if (source.ExtractionFailed)
                {
                    foreach (string issue in source.Issues) Fail(issue);
                    ExtractionFailed = true;
                    return;
                }
                // The offset is taken before the source vertices are appended, so the source's
                // zero-based indices shift onto the newly added block.
                uint offset = (uint)PositionCount;
                for (int i = 0; i < source.Positions.Count; i += 3)
                    AddVertex(source.Positions[i], source.Positions[i + 1], source.Positions[i + 2]);
                foreach (uint index in source.Indices) Indices.Add(offset + index);
            }
        }

        private static byte[] BuildBuffer(
            List<ElementMesh> elements,
            out List<BufferViewDef> bufferViews,
            out List<AccessorDef> accessors)
        {
            bufferViews = new List<BufferViewDef>();
            accessors   = new List<AccessorDef>();

            using (var ms = new MemoryStream())
            using (var bw = new BinaryWriter(ms))
            {
                foreach (ElementMesh em in elements)
                {
                    // ── Positions ────────────────────────────────────────────────
                    // glTF requires each bufferView byteOffset to be 4-byte aligned;
                    // pad with zeros before each view so byteOffset is always a
                    // multiple of 4.
                    AlignTo4(bw);
                    int posOffset = (int)bw.BaseStream.Position;
                    foreach (float f in em.Positions) bw.Write(f);
                    int posByteLen = (int)bw.BaseStream.Position - posOffset;

                    int posViewIdx = bufferViews.Count;
                    bufferViews.Add(new BufferViewDef
                    {
                        ByteOffset = posOffset,
                        ByteLength = posByteLen,
                        Target     = TGT_ARRAY
                    });
                    accessors.Add(new AccessorDef
                    {
                        BufferView    = posViewIdx,
                        ComponentType = CT_FLOAT,
                        Count         = em.PositionCount,
                        Type          = "VEC3",
                        Min           = new float[] { em.MinX, em.MinY, em.MinZ },
                        Max           = new float[] { em.MaxX, em.MaxY, em.MaxZ }
                    });

                    // ── Indices ──────────────────────────────────────────────────
                    // Index bufferView must also be 4-byte aligned (same reason as above).
                    AlignTo4(bw);
                    int idxOffset = (int)bw.BaseStream.Position;
                    foreach (uint idx in em.Indices) bw.Write(idx);
                    int idxByteLen = (int)bw.BaseStream.Position - idxOffset;

                    int idxViewIdx = bufferViews.Count;
                    bufferViews.Add(new BufferViewDef
                    {
                        ByteOffset = idxOffset,
                        ByteLength = idxByteLen,
                        Target     = TGT_ELEMENT
                    });
                    accessors.Add(new AccessorDef
                    {
                        BufferView    = idxViewIdx,
                        ComponentType = CT_UINT32,
                        Count         = em.IndexCount,
                        Type          = "SCALAR"
                    });
                }

                // Pad the end of the buffer to a 4-byte boundary.
                AlignTo4(bw);

                return ms.ToArray();
            }
        }

        /// <summary>Pad the BinaryWriter stream so the next byte lands on a 4-byte boundary.</summary>
        private static void AlignTo4(BinaryWriter bw)
        {
            // For example, a stream position of 10 gives rem 2, so 2 zero bytes bring the next
            // write to 12.
            int rem = (int)(bw.BaseStream.Position % 4L);
            if (rem == 0) return;
            int pad = 4 - rem;
            for (int i = 0; i < pad; i++) bw.Write((byte)0);
        }

        private static string BuildGltfJson(
            List<ElementMesh> elements,
            int bufferByteLength,
            List<BufferViewDef> bufferViews,
            List<AccessorDef> accessors)
        {
            var nodes    = new JArray();
            var meshes   = new JArray();
            var sceneRootNodes = new JArray();

            // Build one node + mesh per element
            for (int i = 0; i < elements.Count; i++)
            {
                // Accessors come in pairs per element, positions then indices, in the order
                // BuildBuffer adds them. Element i uses accessors 2i and 2i+1, so the two methods
                // must keep the same ordering.
                int posAccessor  = i * 2;
                int idxAccessor  = i * 2 + 1;

                meshes.Add(new JObject
                {
                    ["primitives"] = new JArray
                    {
                        new JObject
                        {
                            // Every primitive shares material 0, the single default material
                            // defined below.
                            ["attributes"] = new JObject { ["POSITION"] = posAccessor },
                            ["indices"]    = idxAccessor,
                            ["material"]   = 0
                        }
                    }
                });

                nodes.Add(new JObject
                {
                    ["mesh"] = i,
                    ["name"] = elements[i].Name
                });

                sceneRootNodes.Add(i);
            }

            // Buffer views JSON
            var bvJson = new JArray();
            foreach (BufferViewDef bv in bufferViews)
                bvJson.Add(new JObject
                {
                    ["buffer"]     = 0,
                    ["byteOffset"] = bv.ByteOffset,
                    ["byteLength"] = bv.ByteLength,
                    ["target"]     = bv.Target
                });

            // Accessors JSON
            var accJson = new JArray();
            foreach (AccessorDef a in accessors)
            {
                var o = new JObject
                {
                    ["bufferView"]    = a.BufferView,
                    ["componentType"] = a.ComponentType,
                    ["count"]         = a.Count,
                    ["type"]          = a.Type
                };
                if (a.Min != null) o["min"] = new JArray(Array.ConvertAll(a.Min, x => (object)x));
                if (a.Max != null) o["max"] = new JArray(Array.ConvertAll(a.Max, x => (object)x));
                accJson.Add(o);
            }

            // Full glTF document
            var material = new JArray
            {
                new JObject
                {
                    ["name"] = "default",
                    ["doubleSided"] = true,
                    ["pbrMetallicRoughness"] = new JObject
                    {
                        ["baseColorFactor"] = new JArray { 0.55f, 0.62f, 0.72f, 1.0f },
                        ["metallicFactor"]  = 0.1f,
                        ["roughnessFactor"] = 0.7f
                    }
                }
            };

            var doc = new JObject
            {
                ["asset"] = new JObject
                {
                    ["version"]   = "2.0",
                    ["generator"] = "FentaRel GltfExporter (Momentum)"
                    // NOTE: no copyright, author, or project info
                },
                ["scene"] = 0,
                ["scenes"] = new JArray
                {
                    new JObject { ["nodes"] = sceneRootNodes }
                },
                ["nodes"]      = nodes,
                ["meshes"]     = meshes,
                ["bufferViews"] = bvJson,
                ["accessors"]  = accJson,
                ["materials"]  = material,
                ["buffers"]    = new JArray
                {
                    new JObject
                    {
                        ["byteLength"] = bufferByteLength,
                        ["uri"] = ""   // placeholder; callers replace or remove it
                    }
                }
            };

            return doc.ToString(Formatting.None);
        }

        private static string SanitizeName(string s)
        {
            if (string.IsNullOrEmpty(s)) return "elem";
            var sb = new System.Text.StringBuilder(s.Length);
            foreach (char c in s)
                sb.Append(char.IsLetterOrDigit(c) || c == '_' || c == '-' ? c : '_');
            string result = sb.ToString();
            return result.Length > 60 ? result.Substring(0, 60) : result;
        }

        private static ElementMesh ExtractElementMesh(
            Element element,
            XYZ sharedOriginFeet = null,
            ICollection<string> geometryDiagnostics = null,
            ICollection<GeometryOmission> omissions = null)
        {
            if (element == null) return null;
            string displayName = "";
            try { displayName = BestDisplayName(element) ?? ""; }
            catch { }
            var em = new ElementMesh
            {
                Name = SanitizeName(displayName) + "_" + element.Id?.ToString(),
                SharedOriginFeet = sharedOriginFeet
            };
            bool completeAttempt = ReadElementGeometry(element,
                ViewDetailLevel.Fine, em);
            // The Medium retry runs only when Fine produced no triangles and either the read
            // itself failed or nothing was flagged as failed. A Fine read that did produce
            // triangles, even alongside a flagged failure, is never retried.
            if (em.IndexCount == 0 && (!completeAttempt || !em.ExtractionFailed)
                && FollowsDetailLevel(element))
            {
                ElementMesh coarse = em.NewAttempt();
                ReadElementGeometry(element, ViewDetailLevel.Medium, coarse);
                // A complete Medium result replaces the Fine attempt outright. Otherwise Append
                // folds in only the Medium issues, so the omission report lists the reasons from
                // both passes.
                if (coarse.Complete) em = coarse;
                else em.Append(coarse);
            }
            if (em.Complete) return em;

            string category = "unknown category";
            try { category = element.Category?.Name ?? category; }
            catch { /* Some internal elements have no category. */ }
            // The reason falls back to NoBodyReason when no issue was recorded, which happens when
            // every solid and face was empty or degenerate.
            string reason = em.Issues.Count > 0
                ? string.Join("; ", em.Issues)
                : NoBodyReason;
            geometryDiagnostics?.Add($"Element {element.Id} [{element.GetType().Name}; " +
                $"{GeometryDiagnosticLabel(category)}; {GeometryDiagnosticLabel(displayName)}]: " +
                reason);
            omissions?.Add(new GeometryOmission {
                ElementId   = element.Id.ToString(),
                Name        = GeometryDiagnosticLabel(displayName),
                Category    = GeometryDiagnosticLabel(category),
                ElementType = element.GetType().Name,
                Reason      = reason,
                NoBody      = !em.ExtractionFailed && em.IndexCount == 0
            });
            return null;
        }

        /// <summary>
        /// Revit applies most fabrication-part geometry to visual detail level,
        /// so Fine can legitimately return no solids for an otherwise valid part.
        /// </summary>
        private static bool FollowsDetailLevel(Element element)
        {
            // Only fabrication parts and the flex duct and flex pipe types, matched by runtime
            // type name, are retried at Medium detail.
            if (element is FabricationPart) return true;
            string typeName = element.GetType().Name;
            return typeName == "FlexDuct" || typeName == "FlexPipe";
        }

        /// <summary>True when a face's area is at/below the degenerate threshold.</summary>
        private static bool IsDegenerate(Face face)
        {
            // The threshold is 1e-6 sq ft. A NaN or negative area, or an exception while reading
            // the area, counts as not degenerate, so such a face can still fail the element.
            try { double a = face.Area; return !double.IsNaN(a) && a >= 0.0 && a <= DegenerateFaceAreaSqFt; }
            catch { return false; }
        }

        private static string GeometryDiagnosticLabel(string value)
        {
            if (string.IsNullOrWhiteSpace(value)) return "unnamed";
            string cleaned = new string(value.Select(c =>
                char.IsControl(c) ? ' ' : c).ToArray()).Trim();
            // Labels are capped at 160 characters, long ones keeping 157 plus "...". Control
            // characters become spaces so a diagnostic stays on one line.
            return cleaned.Length <= 160
                ? cleaned
                : cleaned.Substring(0, 157) + "...";
        }

        private static bool ReadElementGeometry(
            Element element,
            ViewDetailLevel detail,
            ElementMesh em)
        {
            GeometryElement geometry;
            try
            {
                var options = new Options
                {
                    DetailLevel              = detail,
                    ComputeReferences        = false,
                    IncludeNonVisibleObjects = true
                };
                geometry = element.get_Geometry(options);
            }
            catch (Exception ex)
            {
                em.Fail($"{detail} element geometry could not be read " +
                    $"({ex.GetType().Name}).");
                // Returning false lets the caller skip the Medium retry condition that depends on
                // a completed read.
                return false;
            }
            try
            {
                // An exception while walking is recorded on the mesh, yet the method still returns
                // true. Only a failed get_Geometry call returns false.
                if (geometry != null) WalkGeometry(geometry, Transform.Identity, em);
            }
            catch (Exception ex)
            {
                em.Fail($"{detail} geometry enumeration failed " +
                    $"({ex.GetType().Name}).");
            }
            return true;
        }

        private static void WalkGeometry(
            GeometryElement geometry,
            Transform transform,
            ElementMesh em)
        {
            // Each geometry object is read under its own try. One object throwing records an issue
            // but does not stop its siblings from being read.
            foreach (GeometryObject obj in geometry)
            {
                try
                {
                    if (obj is Solid solid) ProcessSolid(solid, transform, em);
                    else if (obj is Mesh mesh) ProcessMesh(mesh, transform, em);
                    else if (obj is GeometryInstance instance)
                        ProcessGeometryInstance(instance, transform, em);
                    else if (obj is GeometryElement nested)
                        WalkGeometry(nested, transform, em);
                }
                catch (Exception ex)
                {
                    em.Fail((obj?.GetType().Name ?? "Geometry") +
                        $" could not be read ({ex.GetType().Name}).");
                }
            }
        }

        /// <summary>
        /// Revit exposes the same part family differently depending on the
        /// product version and mode. Prefer the instance-transformed geometry;
        /// if a version returns it empty, fall back to symbol geometry with the
        /// instance transform explicitly applied.
        /// </summary>
        private static void ProcessGeometryInstance(
            GeometryInstance instance,
            Transform transform,
            ElementMesh em)
        {
            ElementMesh instanceMesh = em.NewAttempt();
            try
            {
                GeometryElement geometry = instance.GetInstanceGeometry();
                if (geometry != null) WalkGeometry(geometry, transform, instanceMesh);
            }
            catch (Exception ex)
            {
                instanceMesh.Fail($"Instance geometry failed ({ex.GetType().Name}).");
            }
            // Instance geometry wins whenever it is Complete. Symbol geometry is tried only as a
            // second source and is moved by the instance transform, because symbol geometry is in
            // family coordinates.
            if (instanceMesh.Complete)
            {
                em.Append(instanceMesh);
                return;
            }

            ElementMesh symbolMesh = em.NewAttempt();
            try
            {
                GeometryElement symbol = instance.GetSymbolGeometry();
                if (symbol != null)
                    WalkGeometry(symbol, transform.Multiply(instance.Transform), symbolMesh);
            }
            catch (Exception ex)
            {
                symbolMesh.Fail("Instance symbol geometry failed " +
                    $"({ex.GetType().Name}).");
            }
            if (symbolMesh.Complete) em.Append(symbolMesh);
            else
            {
                // When neither source is complete, only the attempts that actually failed are
                // folded in. This carries their issues into the element while leaving out empty
                // attempts that did not fail.
                if (instanceMesh.ExtractionFailed) em.Append(instanceMesh);
                if (symbolMesh.ExtractionFailed) em.Append(symbolMesh);
            }
        }

        private static void ProcessSolid(Solid solid, Transform transform, ElementMesh em)
        {
            if (solid?.Faces == null || solid.Faces.Size == 0) return;
            foreach (Face face in solid.Faces)
            {
                // One triangle per face (vs one per mm of curve) lets a big pipe
                // elbow shrink notably. On a detailed bend the higher level adds
                // nothing visually but doubled the elbow's triangle count.
                ElementMesh faceMesh = em.NewAttempt();
                try { ProcessMesh(face.Triangulate(TriangulationLevel), transform, faceMesh); }
                catch (Exception ex)
                {
                    faceMesh.Fail("Face detail tessellation failed " +
                        $"({ex.GetType().Name}).");
                }

                // An incomplete face first gets a second try with Revit's default tessellation.
                // Only when both passes come back empty or fail is it weighed as a failure.
                if (!faceMesh.Complete)
                {
                    // Detailed tessellation is chosen for visual quality, but
                    // some fabrication faces return no triangles. The standard
                    // setting asks Revit for its guaranteed coarse body mesh.
                    ElementMesh standard = em.NewAttempt();
                    try { ProcessMesh(face.Triangulate(), transform, standard); }
                    catch (Exception ex)
                    {
                        standard.Fail("Face standard tessellation failed " +
                            $"({ex.GetType().Name}).");
                    }

                    if (standard.Complete) faceMesh = standard;
                    else
                    {
                        // A degenerate (near-zero-area) planar face — shared-edge
                        // seam, connector cap — tessellates empty in BOTH passes
                        // yet the element still has tessellatable geometry through
                        // its other faces. Only a meaningful face that tessellates
                        // empty is a real failure.
                        if (IsDegenerate(face)) continue;
                        em.Fail("A model face could not be tessellated with " +
                            "either detail or standard settings.");
                        // The per-pass issues are copied into the element only after the generic
                        // message, so both the summary and the specific exception types are
                        // reported.
                        foreach (string issue in faceMesh.Issues.Concat(standard.Issues))
                            em.Fail(issue);
                        continue;
                    }
                }
                em.Append(faceMesh);
            }
        }

        private static void ProcessMesh(Mesh mesh, Transform transform, ElementMesh em)
        {
            if (mesh == null || mesh.Vertices == null || mesh.NumTriangles <= 0) return;
            // Revit triangle indices are local to this mesh. Offsetting them by the vertices
            // already in the accumulator keeps them valid once several meshes share one position
            // list. For example, if 120 vertices are already stored, local index 0 becomes 120.
            uint baseIdx = (uint)em.PositionCount;
            int meshVertexCount = mesh.Vertices.Count;

            // Transform vertices from Revit feet to Beacon meters. Fabrication
            // geometry must match Revit's measured length/diameter exactly;
            // Beacon may add display gizmos, but not inflate the physical part.
            foreach (XYZ v in mesh.Vertices)
            {
                XYZ pt = transform.OfPoint(v);
                float ex = BeaconCoordinates.RelativeMeters(
                    pt.X, em.SharedOriginFeet?.X ?? 0.0);
                // Revit Z is up; glTF Y is up. Convert Z-up → Y-up by (X, Z, -Y).
                float fy = BeaconCoordinates.RelativeMeters(
                    pt.Z, em.SharedOriginFeet?.Z ?? 0.0);
                // The negated Revit Y keeps the frame right-handed after the Z-up to Y-up swap. A
                // Revit point (1, 2, 3) ft with no shared origin maps to roughly (0.305, 0.914,
                // -0.610) m, assuming RelativeMeters simply subtracts the origin and scales by
                // 0.3048.
                float fz = -BeaconCoordinates.RelativeMeters(
                    pt.Y, em.SharedOriginFeet?.Y ?? 0.0);
                // Any non-finite coordinate fails the whole mesh. Positions added before the check
                // stay in the list, but the mesh is no longer Complete, so callers fold it in only
                // as a failure.
                if (float.IsNaN(ex) || float.IsInfinity(ex)
                    || float.IsNaN(fy) || float.IsInfinity(fy)
                    || float.IsNaN(fz) || float.IsInfinity(fz))
                {
                    em.Fail("Mesh has nonfinite vertex coordinates.");
                    return;
                }
                em.AddVertex(ex, fy, fz);
            }

            // Triangle indices
            for (int i = 0; i < mesh.NumTriangles; i++)
            {
                MeshTriangle tri = mesh.get_Triangle(i);
                uint a = tri.get_Index(0);
                uint b = tri.get_Index(1);
                uint c = tri.get_Index(2);
                // Indices are checked against this Revit mesh's own vertex count before the base
                // offset is added, so a bad index fails the element instead of pointing into
                // another mesh's vertices. A triangle with two equal corners is also treated as a
                // failure rather than dropped.
                if ((ulong)a >= (ulong)meshVertexCount
                    || (ulong)b >= (ulong)meshVertexCount
                    || (ulong)c >= (ulong)meshVertexCount
                    || a == b || b == c || c == a)
                {
                    em.Fail("Mesh has invalid triangle indices.");
                    return;
                }
                em.Indices.Add(baseIdx + a);
                em.Indices.Add(baseIdx + b);
                em.Indices.Add(baseIdx + c);
            }
        }
    }
}
