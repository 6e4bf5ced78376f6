/*
 * Exports the triangle meshes of a Navisworks document's geometric items to a .ffclash file,
 * writes a JSON manifest beside it, and records counts and timings in the caller's report. Run
 * walks either every item in the document or only the items of selected models. For each item,
 * CollectTriangles pulls fragment triangles through the COM bridge into a TriSink, which moves
 * them into world space with the fragment matrix. The mesh is then checked against the API
 * bounding box, welded by Dedupe, scaled to feet and written. Selected mode is strict and aborts
 * on any failed check, while whole-document mode counts failures and infers the matrix convention
 * from bounds votes.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using Autodesk.Navisworks.Api;
using Autodesk.Navisworks.Api.Interop.ComApi;
using Autodesk.Navisworks.Api.ComApi;
using FentaRel.Services.Clash;

namespace NavisClashHarness
{
    /// <summary>
    /// Reads every geometric item of the open document with triangles carried
    /// into world coordinates by each fragment's own transform and streams
    /// them into a .ffclash file; see FfClashFile.
    /// </summary>
    internal static class MeshExport
    {
        // By default only fragments whose path matches the item's own path are
        // taken. Setting FFCLASH_ALL_FRAGMENTS=1 takes every fragment the item
        // reports (whole-document mode only).
        static readonly bool AllFragments =
            Environment.GetEnvironmentVariable("FFCLASH_ALL_FRAGMENTS") == "1";

        /// <summary>
        /// A name ending in one of these extensions, compared case-insensitively, is treated as a
        /// separate source file. The stamp pass uses this to pick child models, and FillIdentity
        /// uses it to pick an item's trade file.
        /// </summary>
        static readonly string[] FileLikeExtensions = {
            ".nwc", ".nwd", ".nwf", ".dwg", ".dxf", ".rvt", ".ifc", ".dgn", ".skp", ".fbx", ".obj", ".3ds",
            ".sat", ".step", ".stp"
        };

        /// <summary>
        /// CollectTriangles increments these and the manifest reports them. Run never resets them,
        /// so they keep counting across repeated calls in one process.
        /// </summary>
        static long s_fragTotal, s_fragSkippedByPath;

        /// <summary>
        /// Returns 0 when at least one item was written and 30 when none was. In selected mode it
        /// throws InvalidDataException instead of returning when an item cannot be prepared or the
        /// source file changed during the export.
        /// </summary>
        public static int Run(Document doc, Options opt, JObj report, JObj timings)
        {
            var sw = Stopwatch.StartNew();
            string outPath = opt.ExportMesh;
            // GetDirectoryName returns null for a root path, so "." is used then; without this the
            // writer could fail on a missing folder.
            Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(outPath)) ?? ".");
            // This one flag governs strictness, whether hidden items are skipped, how units are
            // mapped, and whether the matrix convention is probed natively or voted.
            var selectedMode = opt.SelectionFile != null || opt.ModelIds != null;

            var units = doc.Units;
            string units_name = units.ToString();
            // Only the whole-document branch rewrites units_name through the out parameter.
            // Example: Meters gives 3.280839895013123, so a 2 m coordinate becomes about 6.5617
            // ft.
            double toFeet = selectedMode ? NwdSelectedGeometry.UnitsToFeet(units_name)
                : UnitsToFeet(doc.Units, out units_name);
            Log.Info("export-mesh: units=" + units_name + " toFeet=" + toFeet.ToString("R", CultureInfo.InvariantCulture));
            // A hash supplied by the caller avoids reading the whole file again. Selected mode
            // hashes the file again after the loop and rejects the result if the two hashes
            // differ.
            string sha = opt.OpenSourceHash ?? Sha256Of(opt.NwdPath);
            List<NwdModelScope.Model> selectedModels = null;
            // A selection file takes precedence over ModelIds. The ModelIds list is split on
            // commas exactly as given, with no trimming.
            if (opt.SelectionFile != null)
                selectedModels = ModelScope.ResolveSelection(doc, opt, sha);
            else if (opt.ModelIds != null)
                selectedModels = NwdModelScope.Select(ModelScope.Discover(doc, opt.NwdPath, sha),
                    opt.SourceSha256, opt.ModelIds.Split(','));
            // The first eight hex characters of the hash prefix every whole-document item key.
            string srcHash8 = sha.Substring(0, 8);

            var header = new FfClashFile.Header
            {
                SourcePath = Path.GetFullPath(opt.NwdPath),
                SourceSha256 = sha,
                SourceUnits = units_name,
                UnitsToFeet = toFeet,
                Exporter = "NavisClashHarness " + typeof(MeshExport).Assembly.GetName().Version?.ToString()
                           + " Navisworks " + (ApplicationHost.NavisYearLabel ?? "?"),
                ExportedUtc = DateTime.UtcNow
            };

            // Coordinate stamps of the .nwc files behind the root models and
            // their file-like children, read from the files on disk.
            var tradeStamps = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            // Manifest record of each stamp lookup, keyed by the model or child display name.
            var stampJson = new JObj();
            // The try catches any failure of the whole stamp pass and only logs it, so a missing
            // or unreadable .nwc never stops the export. The else belongs to the if, so selected
            // mode records only a note.
            if (!selectedMode) try
            {
                var trade = new List<KeyValuePair<string, string>>();
                foreach (Model m in doc.Models)
                {
                    // Both the root and its name are read inside swallowing try blocks, so a model
                    // whose root fails yields no entry.
                    ModelItem root = null;
                    try { root = m.RootItem; } catch { }
                    string rootName = "";
                    try { rootName = root?.DisplayName ?? ""; } catch { }
                    // A root entry pairs its display name with the model's FileName, falling back
                    // to the name when FileName is null.
                    if (!string.IsNullOrEmpty(rootName))
                        trade.Add(new KeyValuePair<string, string>(rootName, m.FileName ?? rootName));
                    if (root == null) continue;
                    foreach (ModelItem ch in root.Children)
                    {
                        if (ch == null) continue;
                        string name = ""; try { name = ch.DisplayName ?? ""; } catch { }
                        // A child whose display name looks like a file is used both as the key and
                        // as the path to locate.
                        if (LooksLikeFile(name)) trade.Add(new KeyValuePair<string, string>(name, name));
                    }
                }
                foreach (var p in trade)
                {
                    // The first pair with a given name wins, and later duplicates are ignored,
                    // case-insensitively.
                    if (tradeStamps.ContainsKey(p.Key)) continue;
                    // When Locate finds nothing, the key gets an empty stamp. The note then tells
                    // a missing .nwc apart from a name that is not an .nwc at all.
                    string resolved = NwcExportOptions.Locate(p.Value, opt.NwdPath);
                    if (resolved == null)
                    {
                        tradeStamps[p.Key] = "";
                        stampJson.Set(p.Key, new JObj().Set("nwc", p.Value ?? "").Set("stamp", "")
                            .Set("note", LooksLikeNwc(p.Value) ? "nwc not on disk" : "not an nwc"));
                        continue;
                    }
                    var s = NwcExportOptions.Read(resolved);
                    // A null Coordinates value is stored as an empty stamp, so later lookups
                    // always find a string.
                    tradeStamps[p.Key] = s.Coordinates ?? "";
                    stampJson.Set(p.Key, new JObj().Set("nwc", resolved).Set("stamp", s.Coordinates ?? "")
                        .Set("text", s.CoordinatesText ?? "")
                        .Set("value", s.CoordinatesValue)
                        .Set("error", s.Error ?? ""));
                    Log.Info("export-mesh: stamp " + p.Key + " -> '" + s.Coordinates + "' ("
                             + s.CoordinatesText + " / " + s.CoordinatesValue + ") from " + resolved
                             + (s.Error.Length > 0 ? " [" + s.Error + "]" : ""));
                }
            }
            catch (Exception e) { Log.Info("export-mesh: stamp pass failed: " + e.Message); }
            else stampJson.Set("note", "External NWC coordinate hints were not read; selected geometry uses geometric or manual alignment.");

            // ComApi init before any COM geometry call.
            ComApiBridge.State.ToString();
            // items0 counts items with geometry that produced no triangles. conservative counts
            // selected items that passed the enclosure check but not the tolerance comparison.
            int itemsWalked = 0, itemsWithGeometry = 0, itemsWritten = 0, items0 = 0, mismatches = 0, failed = 0, conservative = 0;
            long triangles = 0;
            // Maps each trade file to a pair of values: items written and triangles written.
            var perTrade = new Dictionary<string, long[]>(StringComparer.Ordinal);

            // Selected mode settles the convention once from native probes. Whole-document mode
            // starts at -1 and decides later by votes.
            int conv = selectedMode ? VerifyNativeMatrixConvention() : -1;
            // Index 0 counts items whose bounds agreed under row convention, index 1 those that
            // agreed under column convention.
            int[] voteOrder = new int[2];
            // The writer is disposed when the loop ends, including when a selected-mode exception
            // leaves it early.
            using (var writer = new FfClashFile.Writer(outPath, header))
            foreach (ModelItem it in (selectedModels == null ? AllItems(doc) : ModelScope.SelectedItems(doc, selectedModels)))
            {
                    // Counts every visited item, including those without geometry.
                    itemsWalked++;
                    if (!it.HasGeometry) continue;
                    if (!selectedMode && it.IsHidden) continue;      // only visible things collide
                    itemsWithGeometry++;
                    try
                    {
                        // Flat lists: verts holds x,y,z triples and idx holds three vertex indices
                        // per triangle.
                        var verts = new List<float>(768);
                        var idx = new List<int>(256);
                        // Under FFCLASH_ALL_FRAGMENTS the per-path filter is bypassed, so
                        // foreign fragments widen the world bounds and could wrongly accept
                        // a position-shifted item's mesh.
                        var wb = EmptyBounds();
                        // conv is still undecided (-1) only in whole-document mode,
                        // until enough bounds votes have settled the matrix convention.
                        int c0 = conv < 0 ? 0 : conv;
                        // strict switches CollectTriangles to ownership checks and Require*
                        // validations. wb collects the item's world bounds in native units.
                        CollectTriangles(it, c0, verts, idx, strict: selectedMode, worldBounds: wb);
                        if (idx.Count == 0) { items0++; continue; }     // nothing visible to colliders
                        // Triangle bounds are checked against the API bounding box:
                        // selected items must be enclosed by it or fail, whole-document
                        // mismatches are counted and logged.
                        var bb = selectedMode ? it.Geometry.BoundingBox : it.BoundingBox();
                        // Selected mode reads the box from it.Geometry, and whole-document mode
                        // from it.BoundingBox(); both are compared with meshes that are still in
                        // native units.
                        if (selectedMode)
                        {
                            // A missing or empty API box is handed to RequireEnclosedBounds as
                            // null before the real enclosure check.
                            if (bb == null || bb.IsEmpty) NwdSelectedGeometry.RequireEnclosedBounds(wb, null);
                            // An enclosure failure is counted and logged, then rethrown. The outer
                            // catch then turns it into an InvalidDataException for the whole run.
                            try { NwdSelectedGeometry.RequireEnclosedBounds(wb, BoxValues(bb)); }
                            catch { mismatches++; LogMismatch(mismatches, it, verts, bb); throw; }
                            // Enclosure passed, but the mesh box is not within tolerance of the
                            // API box. The item is still accepted, and only the first three are
                            // logged.
                            if (!BoundsAgree(verts, bb))
                            {
                                conservative++;
                                if (conservative <= 3) Log.Info("export-mesh: accepted conservative own-geometry bounds #" + conservative + " for '" + SafeName(it) + "'; native transform and enclosure verified");
                            }
                        }
                        else if (bb != null && !bb.IsEmpty)
                        {
                            // Whole-document mode has no native probe. It infers the
                            // Row/Column convention by bounds votes.
                            bool agree = BoundsAgree(verts, bb);
                            // While undecided, each item with a usable box can cast one vote.
                            if (conv < 0)
                            {
                            // If the first convention disagrees, the item is triangulated again
                            // with the other one into separate lists. If that agrees, it gets the
                            // vote and its triangles replace the first ones. Example: with c0 = 0,
                            // a mesh shifted away by its translation that fits under column
                            // convention adds to voteOrder[1].
                            if (agree) voteOrder[c0]++; else
                            {
                                var alt = new List<float>(verts.Count); var aIdx = new List<int>(idx.Count);
                                CollectTriangles(it, 1 - c0, alt, aIdx, strict: false, worldBounds: null);
                                if (BoundsAgree(alt, bb)) { voteOrder[1 - c0]++; verts = alt; idx = aIdx; } else { mismatches++; LogMismatch(mismatches, it, verts, bb); }
                            }
                            // Each item adds at most one vote, so the total reaches exactly 5 the
                            // first time; a tie is impossible, and 2/3 picks column. Items written
                            // before the decision keep whichever convention agreed for them.
                            if (voteOrder[0] + voteOrder[1] >= 5)
                            {
                                conv = voteOrder[1] > voteOrder[0] ? 1 : 0;
                                Log.Info("export-mesh: matrix convention " + (conv == 0 ? "row-translation (m12..m14)" : "column-translation (m3,m7,m11)") + " chosen from " + voteOrder[0] + "/" + voteOrder[1] + " votes");
                            }
                            }
                            else if (!agree) { mismatches++; LogMismatch(mismatches, it, verts, bb); }
                        }

                        // Each item record is built only after its geometry passed the checks
                        // above.
                        var item = new FfClashFile.Item();
                        FillIdentity(it, item);
                        // Whole-document keys use the count of items already written, so they
                        // change if traversal order or skipped items change. Selected mode uses
                        // ModelScope.ItemKey.
                        item.Key = selectedModels == null ? "n:" + srcHash8 + ":" + itemsWritten.ToString(CultureInfo.InvariantCulture) : ModelScope.ItemKey(doc, sha, it);
                        // stamp stays null when the trade file has no entry, which is always the
                        // case in selected mode because the dictionary stays empty.
                        tradeStamps.TryGetValue(item.TradeFile ?? "", out var stamp);
                        item.ExportCoordinates = NwdSelectedGeometry.TrustedExternalCoordinates(selectedMode, stamp);
                        // Welding runs on native-unit floats before scaling, so only exactly equal
                        // coordinates merge.
                        Dedupe(verts, idx, out float[] vOut, out int[] iOut);
                        // Bounds are taken on the converted + feet coordinates,
                        // exactly as the reader's gate recomputes them.
                        float mnx = float.MaxValue, mny = float.MaxValue, mnz = float.MaxValue;
                        float mxx = float.MinValue, mxy = float.MinValue, mxz = float.MinValue;
                        // Each vertex is scaled to feet in double and then cast to float. Selected
                        // mode validates the double values before the cast. Example: with
                        // Millimeters, 1000 becomes about 3.2808 ft.
                        for (int i = 0; i < vOut.Length; i += 3)
                        {
                            if (selectedMode) NwdSelectedGeometry.RequireCoordinates(vOut[i] * toFeet, vOut[i + 1] * toFeet, vOut[i + 2] * toFeet);
                            vOut[i]     = (float)(vOut[i]     * toFeet);
                            vOut[i + 1] = (float)(vOut[i + 1] * toFeet);
                            vOut[i + 2] = (float)(vOut[i + 2] * toFeet);
                            if (vOut[i] < mnx) mnx = vOut[i];         if (vOut[i] > mxx) mxx = vOut[i];
                            if (vOut[i + 1] < mny) mny = vOut[i + 1]; if (vOut[i + 1] > mxy) mxy = vOut[i + 1];
                            if (vOut[i + 2] < mnz) mnz = vOut[i + 2]; if (vOut[i + 2] > mxz) mxz = vOut[i + 2];
                        }
                        // The stored bounds come from the same float values that are written.
                        item.Vertices = vOut; item.Indices = iOut;
                        item.MinX = mnx; item.MinY = mny; item.MinZ = mnz;
                        item.MaxX = mxx; item.MaxY = mxy; item.MaxZ = mxz;
                        writer.Write(item);
                        itemsWritten++; triangles += item.TriangleCount;
                        // Items with no trade file are grouped under "(root)" in the per-trade
                        // totals.
                        string tf = string.IsNullOrEmpty(item.TradeFile) ? "(root)" : item.TradeFile;
                        if (!perTrade.TryGetValue(tf, out var acc)) perTrade[tf] = acc = new long[2];
                        acc[0]++; acc[1] += item.TriangleCount;
                        // Progress is logged every 2000 written items.
                        if (itemsWritten % 2000 == 0) Log.Info("export-mesh: " + itemsWritten + " items, " + triangles + " triangles ...");
                    }
                    catch (Exception e)
                    {
                        // Only the first 20 failures are logged. Whole-document mode continues
                        // with the next item, while selected mode ends the whole run here.
                        failed++;
                        if (failed <= 20) Log.Info("export-mesh: item failed: " + SafeName(it) + " -> " + e.GetType().Name + ": " + e.Message);
                        if (selectedMode) throw new InvalidDataException("A selected item could not be prepared reliably. No geometry was accepted. " + e.Message, e);
                    }
                }
            // Rehashing after the loop catches a source file that was replaced while its geometry
            // was being read.
            if (selectedModels != null && NwdModelScope.HashFile(opt.NwdPath) != sha) throw new InvalidDataException("The Navisworks file changed during preparation. The result was not accepted; read its model list again.");
            if (selectedModels != null && failed > 0) throw new InvalidDataException("Geometry could not be read for " + failed + " selected items. Nothing was added to the project; see the preparation log.");

            sw.Stop();
            // The manifest section goes into the report and is also saved as a file next to the
            // output.
            var sec = new JObj()
                .Set("out", Path.GetFullPath(outPath))
                .Set("sourceSha256", sha)
                .Set("units", units_name)
                .Set("unitsToFeet", toFeet)
                .Set("itemsWalked", itemsWalked)
                .Set("itemsWithGeometry", itemsWithGeometry)
                .Set("itemsWritten", itemsWritten)
                .Set("emptyGeometry", items0)
                .Set("boundsMismatch", mismatches)
                .Set("failed", failed)
                .Set("conservativeBoundsAccepted", conservative)
                .Set("transformVerification", selectedMode ? "native-translation-and-rotation-probes; per-fragment-affine-and-translation" : "legacy-bounds-votes")
                .Set("fragmentsSeen", s_fragTotal)
                .Set("fragmentsSkippedByPath", s_fragSkippedByPath)
                .Set("allFragments", !selectedMode && AllFragments)
                .Set("triangles", triangles)
                .Set("matrixConvention", conv < 0 ? "undecided" : conv == 0 ? "row" : "column")
                .Set("ms", sw.ElapsedMilliseconds);
            // Flattens perTrade into JSON with items and triangles for each trade file.
            var tradeJson = new JObj();
            foreach (var kv in perTrade) tradeJson.Set(kv.Key, new JObj().Set("items", kv.Value[0]).Set("triangles", kv.Value[1]));
            sec.Set("perTradeFile", tradeJson);
            sec.Set("exporterStamps", stampJson);
            sec.Set("fileVersion", 2);
            if (selectedModels != null) sec.Set("selectedModels", selectedModels.Select(m => new JObj().Set("id", m.Id).Set("name", m.Name)).ToList());
            report.Set("exportMesh", sec);
            timings.Set("exportMeshMs", sw.ElapsedMilliseconds);
            // The manifest file is named after the output with ".json" appended. A write failure
            // is only logged and does not change the return code.
            try { File.WriteAllText(outPath + ".json", Json.Serialize(sec)); } catch (Exception e) { Log.Info("export-mesh: manifest write failed: " + e.Message); }
            Log.Info("export-mesh: wrote " + itemsWritten + " items / " + triangles + " triangles to " + outPath + " in "
                + sw.ElapsedMilliseconds + " ms (bounds mismatches " + mismatches + ", failed " + failed + ")");
            // Returns 0 when at least one item was written and 30 when none was.
            return itemsWritten > 0 ? 0 : 30;
        }

        // ---- traversal -------------------------------------------------------

        static IEnumerable<ModelItem> AllItems(Document doc)
        {
            // Lazily yields each root model item and then all its descendants, so items are
            // produced in the order the API enumerates them.
            foreach (ModelItem root in doc.Models.RootItems)
                foreach (ModelItem it in root.DescendantsAndSelf)
                    yield return it;
        }

        // ---- triangulation ---------------------------------------------------

        static double[] EmptyBounds()
        {
            // Inverted infinities make the first Min/Max replace them. If no vertex is added, the
            // bounds stay inverted.
            return new[] { double.PositiveInfinity, double.PositiveInfinity, double.PositiveInfinity,
                           double.NegativeInfinity, double.NegativeInfinity, double.NegativeInfinity };
        }

        /// <summary>
        /// Same layout as EmptyBounds: the three minimum values, then the three maximum values.
        /// </summary>
        static double[] BoxValues(BoundingBox3D box)
        {
            return new[] { box.Min.X, box.Min.Y, box.Min.Z, box.Max.X, box.Max.Y, box.Max.Z };
        }

        static double[] ReadMatrix(InwLTransform3f3 transform)
        {
            // The matrix arrives as a one-dimensional COM array that may have a non-zero lower
            // bound, so reads are offset by GetLowerBound. Any other shape is rejected.
            Array raw = transform.Matrix as Array;
            if (raw == null || raw.Rank != 1 || raw.Length != 16) throw new InvalidDataException("The native model transform has an unsupported matrix representation.");
            var values = new double[16];
            for (int i = 0; i < values.Length; i++) values[i] = Convert.ToDouble(raw.GetValue(raw.GetLowerBound(0) + i));
            return values;
        }

        /// <summary>
        /// Builds a translation matrix and then a 90 degree rotation about Z through the COM object
        /// factory, reads both matrices, and lets ResolveMatrixConvention turn them into 0 or 1.
        /// The translation object is reused for the rotation only after its matrix has been copied
        /// into expected.
        /// </summary>
        static int VerifyNativeMatrixConvention()
        {
            InwOpState10 state = ComApiBridge.State;
            var translation = (InwLTransform3f3)state.ObjectFactory(nwEObjectType.eObjectType_nwLTransform3f, null, null);
            var delta = (InwLVec3f)state.ObjectFactory(nwEObjectType.eObjectType_nwLVec3f, null, null);
            delta.SetValue(17.0, -29.0, 43.0);
            translation.MakeTranslation(delta);
            if (!translation.IsAffine) throw new InvalidDataException("The native translation probe was not affine.");
            double[] expected = ReadMatrix(translation);

            // The rotation probe removes the translation shortcut from the
            // matrix-order proof.
            var axis = (InwLUnitVec3f)state.ObjectFactory(nwEObjectType.eObjectType_nwLUnitVec3f, null, null);
            axis.SetValue(0.0, 0.0, 1.0);
            var rotation = (InwLRotation3f)state.ObjectFactory(nwEObjectType.eObjectType_nwLRotation3f, null, null);
            rotation.SetValue(axis, Math.PI / 2.0);
            translation.MakeRotation(rotation);
            if (!translation.IsAffine) throw new InvalidDataException("The native rotation probe was not affine.");
            int resolvedConvention = NwdSelectedGeometry.ResolveMatrixConvention(expected, ReadMatrix(translation));
            Log.Info("export-mesh: native translation and rotation probes verified matrix convention " + (resolvedConvention == 0 ? "row-translation (m12..m14)" : "column-translation (m3,m7,m11)"));
            return resolvedConvention;
        }

        /// <summary>
        /// Walks the item's geometry fragments and appends each fragment's
        /// triangles, carried into world coordinates by the fragment's own
        /// matrix, to verts/idx. conv 0 applies the matrix as row-vector
        /// (x*M, translation in m12..m14) and conv 1 as column-vector
        /// (m*x, translation in m3/m7/m11).
        /// </summary>
        static void CollectTriangles(ModelItem it, int conv, List<float> verts, List<int> idx, bool strict, double[] worldBounds)
        {
            // The item's own native path is compared with each fragment's path to decide
            // ownership.
            InwOaPath p = ComApiBridge.ToInwOaPath(it);
            Array selectedPath = (Array)p.ArrayData;
            foreach (InwOaFragment3 f in p.Fragments())
            {
                s_fragTotal++;
                // Path filtering always applies in strict mode; in whole-document mode it applies
                // unless FFCLASH_ALL_FRAGMENTS is set.
                if (strict || !AllFragments)
                {
                    // Strict mode asks OwnsFragment, otherwise SamePath requires an exact match.
                    // Each rejected fragment is counted and skipped.
                    try { Array fragmentPath = (Array)f.path.ArrayData; bool accepted = strict ? NwdSelectedGeometry.OwnsFragment(selectedPath, fragmentPath) : SamePath(fragmentPath, selectedPath); if (!accepted) { s_fragSkippedByPath++; continue; } }
                    // Native paths are authoritative for selected geometry. If a
                    // selected fragment reports an incomplete path, the precise
                    // selected item cannot be proved able to own that geometry.
                    catch { if (strict) throw; }
                }
                // A null m means the raw fragment coordinates are used unchanged. Strict mode also
                // checks affinity against the native translation and requires a transform.
                double[] m = null;
                try { if (f.GetLocalToWorldMatrix() is InwLTransform3f3 tr) { m = ReadMatrix(tr); if (strict) { var t = tr.GetTranslation(); NwdSelectedGeometry.RequireAffineTransform(m, conv, tr.IsAffine, t.data1, t.data2, t.data3); } } }	// null only if no transform at all
                catch (Exception) { if (strict) throw; m = null; }
                if (strict) NwdSelectedGeometry.RequireTransform(m);

                // v0 is the index of the fragment's first new vertex. Because TriSink appends
                // three fresh vertices per triangle, the indices run v0, v0+1, and so on, and
                // shared corners are only merged later by Dedupe.
                int v0 = verts.Count / 3;
                var sink = new TriSink { V = verts, M = m, Conv = conv, Strict = strict, WorldBounds = worldBounds };
                f.GenerateSimplePrimitives(nwEVertexProperty.eNORMAL, sink);
                int added = verts.Count / 3 - v0;        // == idx added below
                for (int k = 0; k < added; k++) idx.Add(v0 + k);
            }
        }

        /// <summary>
        /// Receives primitives from GenerateSimplePrimitives and keeps only triangles; lines,
        /// points and snap points are dropped.
        /// </summary>
        sealed class TriSink : InwSimplePrimitivesCB
        {
            /// <summary>
            /// These fields are set once per fragment by CollectTriangles before generation starts.
            /// </summary>
            public List<float> V; public double[] M; public int Conv;
            public bool Strict;
            // World bounds of the fragments, accumulated before the unit
            // conversion so the caller can check the item's enclosure.
            public double[] WorldBounds;

            public void Line(InwSimpleVertex v1, InwSimpleVertex v2) { }
            public void Point(InwSimpleVertex v1) { }
            public void SnapPoint(InwSimpleVertex v1) { }

            public void Triangle(InwSimpleVertex v1, InwSimpleVertex v2, InwSimpleVertex v3)
            {
                Add(v1); Add(v2); Add(v3);   // keep the source face winding
            }

            void Add(InwSimpleVertex v)
            {
                // Coordinates come as a COM array, so they are read relative to its lower bound.
                Array a = v.coord as Array;
                double x = Convert.ToDouble(a.GetValue(a.GetLowerBound(0)));
                double y = Convert.ToDouble(a.GetValue(a.GetLowerBound(0) + 1));
                double z = Convert.ToDouble(a.GetValue(a.GetLowerBound(0) + 2));
                if (Strict) NwdSelectedGeometry.RequireCoordinates(x, y, z);
                double wx, wy, wz;
                // Example: with conv 0, an identity rotation and (17,-29,43) in m12..m14, the
                // vertex (1,2,3) becomes (18,-27,46); with conv 1 the same values must sit in m3,
                // m7 and m11.
                if (M == null) { wx = x; wy = y; wz = z; }
                else if (Conv == 0) { wx = x * M[0] + y * M[4] + z * M[8] + M[12]; wy = x * M[1] + y * M[5] + z * M[9] + M[13]; wz = x * M[2] + y * M[6] + z * M[10] + M[14]; }
                else { wx = x * M[0] + y * M[1] + z * M[2] + M[3]; wy = x * M[4] + y * M[5] + z * M[6] + M[7]; wz = x * M[8] + y * M[9] + z * M[10] + M[11]; }
                if (Strict) NwdSelectedGeometry.RequireCoordinates(wx, wy, wz);
                // Bounds use the double world values before the float cast and before unit
                // conversion.
                if (WorldBounds != null)
                {
                    WorldBounds[0] = Math.Min(WorldBounds[0], wx); WorldBounds[3] = Math.Max(WorldBounds[3], wx);
                    WorldBounds[1] = Math.Min(WorldBounds[1], wy); WorldBounds[4] = Math.Max(WorldBounds[4], wy);
                    WorldBounds[2] = Math.Min(WorldBounds[2], wz); WorldBounds[5] = Math.Max(WorldBounds[5], wz);
                }
                // Stored as float, which keeps about seven significant digits.
                V.Add((float)wx); V.Add((float)wy); V.Add((float)wz);
            }
        }

        /// <summary>Welds exact vertex duplicates (coincident fragment borders) so the mesh is a closed surface for the ray test.</summary>
        static void Dedupe(List<float> verts, List<int> idx, out float[] va, out int[] ia)
        {
            // Maps each exact float triple to its new index in order of first appearance. Example:
            // two triangles sharing an edge give six vertices in and four out, with indices
            // rewritten through remap.
            var map = new Dictionary<(float, float, float), int>(verts.Count / 3);
            var outV = new List<float>(verts.Count / 2);
            int[] remap = new int[verts.Count / 3];
            for (int i = 0; i < remap.Length; i++)
            {
                var key = (verts[3 * i], verts[3 * i + 1], verts[3 * i + 2]);
                if (!map.TryGetValue(key, out int ni)) { ni = outV.Count / 3; map[key] = ni; outV.Add(key.Item1); outV.Add(key.Item2); outV.Add(key.Item3); }
                remap[i] = ni;
            }
            va = outV.ToArray();
            ia = new int[idx.Count];
            for (int i = 0; i < ia.Length; i++) ia[i] = remap[idx[i]];
        }

        /// <summary>Null/empty fragment paths match anything (the fragment belongs to the selection by construction).</summary>
        static bool SamePath(Array a, Array b)
        {
            // Otherwise equal length and element-wise Equals on the boxed values are required,
            // each array read from its own lower bound.
            if (a == null || b == null) return true;
            if (a.Length != b.Length) return false;
            int la = a.GetLowerBound(0), lb = b.GetLowerBound(0);
            for (int i = 0; i < a.Length; i++) if (!Equals(a.GetValue(la + i), b.GetValue(lb + i))) return false;
            return true;
        }

        /// <summary>Logs item diagnostics for the first few bounds mismatches, so the failing transform kind is visible in the log.</summary>
        static void LogMismatch(int n, ModelItem it, List<float> v, BoundingBox3D bb)
        {
            // Only the first 12 mismatches are logged, to keep the log short.
            if (n > 12) return;
            var inv = CultureInfo.InvariantCulture;
            string F(double d) { return d.ToString("0.###", inv); }
            float mnx = float.MaxValue, mny = float.MaxValue, mnz = float.MaxValue, mxx = float.MinValue, mxy = float.MinValue, mxz = float.MinValue;
            for (int i = 0; i < v.Count; i += 3) { if (v[i] < mnx) mnx = v[i]; if (v[i] > mxx) mxx = v[i]; if (v[i + 1] < mny) mny = v[i + 1]; if (v[i + 1] > mxy) mxy = v[i + 1]; if (v[i + 2] < mnz) mnz = v[i + 2]; if (v[i + 2] > mxz) mxz = v[i + 2]; }
            Log.Info("export-mesh: bounds mismatch #" + n + " '" + SafeName(it) + "' tris=" + (v.Count / 9) + " mesh=[" + F(mnx) + "," + F(mny) + "," + F(mnz) + " .. " + F(mxx) + "," + F(mxy) + "," + F(mxz) + "] api=[" + F(bb.Min.X) + "," + F(bb.Min.Y) + "," + F(bb.Min.Z) + " .. " + F(bb.Max.X) + "," + F(bb.Max.Y) + "," + F(bb.Max.Z) + "]");
        }

        static bool BoundsAgree(List<float> v, BoundingBox3D bb)
        {
            // A list with no vertex never agrees.
            if (v.Count < 3) return false;
            float mnx = float.MaxValue, mny = float.MaxValue, mnz = float.MaxValue, mxx = float.MinValue, mxy = float.MinValue, mxz = float.MinValue;
            for (int i = 0; i < v.Count; i += 3)
            {
                if (v[i] < mnx) mnx = v[i]; if (v[i] > mxx) mxx = v[i];
                if (v[i + 1] < mny) mny = v[i + 1]; if (v[i + 1] > mxy) mxy = v[i + 1];
                if (v[i + 2] < mnz) mnz = v[i + 2]; if (v[i + 2] > mxz) mxz = v[i + 2];
            }
            // The tolerance is 5% of the largest API box dimension and at least 0.001. Example: a
            // box whose largest side is 10 allows each of the six faces to differ by 0.5.
            double scale = Math.Max(1e-6, Math.Max(bb.Size.X, Math.Max(bb.Size.Y, bb.Size.Z)));
            double tol = Math.Max(0.05 * scale, 0.001);
            return Math.Abs(mnx - bb.Min.X) <= tol && Math.Abs(mxx - bb.Max.X) <= tol
                && Math.Abs(mny - bb.Min.Y) <= tol && Math.Abs(mxy - bb.Max.Y) <= tol
                && Math.Abs(mnz - bb.Min.Z) <= tol && Math.Abs(mxz - bb.Max.Z) <= tol;
        }

        // ---- identity --------------------------------------------------------

        /// <summary>
        /// Path, trade file, instance guid and the Revit ids reported for the
        /// item (element id, unique id, category, name, source file).
        /// </summary>
        static void FillIdentity(ModelItem it, FfClashFile.Item item)
        {
            // Ancestor display names are collected and then reversed so the path reads from root
            // to item.
            var parts = new List<string>();
            foreach (ModelItem a in it.AncestorsAndSelf)
            {
                parts.Add(a.DisplayName ?? "");
            }
            parts.Reverse();                          // root first
            item.Path = string.Join(" > ", parts);
            // The second path element is the trade file when it looks like a file, otherwise the
            // root name is used. Example: "Site.nwd > Mech.nwc > Duct" gives Mech.nwc.
            item.TradeFile = parts.Count > 1 && LooksLikeFile(parts[1]) ? parts[1]
                : (parts.Count > 0 ? parts[0] : "");
            // An empty guid is stored as an empty string, and read failures are ignored.
            try { item.InstanceGuid = it.InstanceGuid == Guid.Empty ? "" : it.InstanceGuid.ToString(); } catch { }

            JObj ids = null;
            // A failure from ItemIds is swallowed, so the Revit fields are simply not set.
            try { ids = ClashRunner.ItemIds(it); } catch { }
            if (ids != null)
            {
                item.RevitElementId = AsLong(ids.Get("revitElementNodeId"));     // -1 when missing
                item.RevitNearestId = AsLong(ids.Get("revitElementId"));
                item.RevitUniqueId = AsString(ids.Get("revitUniqueId"));
                item.Category = AsString(ids.Get("revitCategory"));
                item.Name = AsString(ids.Get("revitElementName"));
                item.SourceFile = AsString(ids.Get("sourceFileProperty"));
            }
        }

        static long AsLong(object o)
        {
            // Returns -1 for null or unparsable values. Doubles are truncated toward zero, so 3.9
            // gives 3, and other values are parsed from their invariant text, so "42" gives 42.
            if (o == null) return -1;
            if (o is long l) return l;
            if (o is int i) return i;
            if (o is double d) return (long)d;
            return long.TryParse(o.ToString(), NumberStyles.Integer, CultureInfo.InvariantCulture, out long r) ? r : -1;
        }

        static string AsString(object o) { return o == null ? "" : o.ToString(); }

        static bool LooksLikeFile(string name)
        {
            // Null or empty names are never treated as files.
            if (string.IsNullOrEmpty(name)) return false;
            foreach (string ext in FileLikeExtensions)
                if (name.EndsWith(ext, StringComparison.OrdinalIgnoreCase)) return true;
            return false;
        }

        /// <summary>
        /// Used only to choose the manifest note for a stamp that could not be located.
        /// </summary>
        static bool LooksLikeNwc(string name) { return !string.IsNullOrEmpty(name) && name.EndsWith(".nwc", StringComparison.OrdinalIgnoreCase); }

        static string SafeName(ModelItem it)
        {
            // DisplayName can throw on a failing item, so logging falls back to "?".
            try { return it.DisplayName; } catch { return "?"; }
        }

        // ---- units -----------------------------------------------------------

        static double UnitsToFeet(Units u, out string name)
        {
            // Maps the unit name to feet per unit using standard factors, for example Inches 1/12
            // and Meters 3.2808…. An unknown name is logged and treated as feet, leaving
            // coordinates unscaled.
            name = u.ToString();
            switch (name)
            {
                case "Feet": return 1.0;
                case "Inches": return 1.0 / 12.0;
                case "Yards": return 3.0;
                case "Miles": return 5280.0;
                case "Meters": return 3.280839895013123;
                case "Centimeters": return 0.03280839895013123;
                case "Millimeters": return 0.003280839895013123;
                case "Kilometers": return 3280.839895013123;
                case "Micrometers": return 3.280839895013123e-6;
                case "Mils": return 1.0 / 12000.0;
                case "Microinches": return 1.0 / (12.0 * 1e6);
                default: Log.Info("export-mesh: unknown units '" + name + "', assuming feet"); return 1.0;
            }
        }

        // ---- integrity -------------------------------------------------------

        static string Sha256Of(string path)
        {
            // Streams the file through SHA-256 and returns 64 lowercase hex characters.
            using (var sha = SHA256.Create())
            using (var fs = File.OpenRead(path))
            {
                byte[] h = sha.ComputeHash(fs);
                var sb = new StringBuilder(64);
                foreach (byte b in h) sb.Append(b.ToString("x2"));
                return sb.ToString();
            }
        }
    }
}
