/*
 * Clashes the model's host elements against triangle meshes read from exported clash files, in
 * three timed stages. Stage one reads each file, resolves a per-file placement transform and trade
 * filter from its saved source entry, drops host-own and excluded-trade items, and builds target
 * meshes keyed by item key. Stage two triangulates the host elements into subject meshes keyed
 * "h:" plus UniqueId. Stage three runs the engine on a worker task while polling for cancellation
 * and progress, then maps each hit back through the key dictionaries to a ClashResult. Cancelling
 * at any stage returns the partly filled Outcome.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using Autodesk.Revit.DB;
using FentaRel.Models;
using FentaRel.Services.Clash.Core;

namespace FentaRel.Services.Clash
{
    /// <summary>Clashes this model's MEP hosts against exported .nwd Navisworks geometry (.ffclash files).</summary>
    public static class NwdClashRunner
    {
        /// <summary>
        /// Collects counts, timings and warnings across all stages; Run hands it back even when it
        /// stops early, so callers see whatever was filled so far.
        /// </summary>
        public sealed class Outcome
        {
            public List<ClashResult> Clashes = new List<ClashResult>();
            public List<string> Warnings = new List<string>();
            public List<string> FrameNotes = new List<string>();   // per-file frame-correction outcome

            /// <summary>
            /// HostFailed counts host elements whose extraction threw or gave no triangles;
            /// HostMeshes is set once, after extraction, from the subject count.
            /// </summary>
            public int Files, Items, Triangles, HostMeshes, HostFailed;
            public int SkippedHostOwn;       // items that belong to this model
            public int SkippedByTrade;       // items in a trade the user excluded for this file
            public long CandidatePairs, PairsTested;
            /// <summary>
            /// LoadMs runs from the start of Run; ExtractMs and EngineMs each run from a stopwatch
            /// restart at the start of their stage.
            /// </summary>
            public double LoadMs, ExtractMs, EngineMs;

            public string Summary => $"{Files} Navisworks export(s), {Items} items / {Triangles:N0} triangles vs {HostMeshes} host meshes: {Clashes.Count} clash(es) ({PairsTested:N0} pairs tested, {EngineMs:0} ms; {SkippedHostOwn} host-own item(s) skipped)";
        }

        /// <summary>Run the check. Returns a ready <see cref="Outcome"/> (never null).</summary>
        public static Outcome Run(Document doc, IList<Element> hostElements, IList<string> files,
                                  double clearanceFt, Action<int, string, string> progress, Func<bool> cancelled)
        {
            var outcome = new Outcome();
            // Missing input gives an empty Outcome with zero counts and no warnings, not null.
            if (doc == null || hostElements == null || files == null || files.Count == 0) return outcome;
            // Null callbacks become no-ops so later calls need no null checks.
            progress = progress ?? delegate { };
            cancelled = cancelled ?? (() => false);
            var sw = Stopwatch.StartNew();

            // ---- 1. Load export geometry into the engine's mesh representation ----
            var targets = new List<ClashMesh>();
            // Item key to source item and to its file, used when turning hits into results; a key
            // repeated in a later file overwrites both entries while both meshes stay in targets.
            var byKey = new Dictionary<string, FfClashFile.Item>(StringComparer.Ordinal);
            var itemFile = new Dictionary<string, string>(StringComparer.Ordinal);
            foreach (var file in files)
            {
                // Cancelling here returns at once, before the host-own warning is added, with
                // counts for the files read so far.
                if (cancelled()) return outcome;
                try
                {
                    // Any exception while reading, resolving the frame or converting items is
                    // caught per file and becomes a warning; items already added from that file
                    // before the throw stay in targets.
                    var doc2 = FfClashFile.Read(file);
                    outcome.Files++;

                    // Per-file placement correction: tuned so the export's own host items line up
                    // with the elements they came from before anything is tested against them.
                    var sourceEntry = NwdClashSources.Find(doc, file) ?? new NwdSourceStore.Entry { Path = file };
                    // With no saved entry for this path, a fresh entry holding only the path is
                    // used, so the resolver gets that entry's default frame setting.
                    var frame = NwdFrameResolver.Resolve(doc, file, doc2, sourceEntry.Frame);
                    if (!string.IsNullOrEmpty(frame.Warning)) outcome.Warnings.Add(frame.Warning);
                    // For example "a.ffclash: frame X (0.12 ft over 30), 4 host-own item(s)"; the
                    // residual part is left out when it is NaN.
                    outcome.FrameNotes.Add(Path.GetFileName(file) + ": frame " + frame.Mode
                        + (double.IsNaN(frame.MedianResidualFt) ? "" : $" ({frame.MedianResidualFt:0.00} ft over {frame.Samples})")
                        + $", {frame.HostOwnItems} host-own item(s)");

                    // Trades the user excluded for this export: skipped outright.
                    var includedTrades = sourceEntry.Trades.Count == 0 ? null
                        : new HashSet<string>(sourceEntry.Trades, StringComparer.OrdinalIgnoreCase);

                    // Filters apply in order (degenerate, host-own, trade), so a skipped item
                    // counts in at most one counter.
                    foreach (var it in doc2.Items)
                    {
                        // Fewer than three indices cannot form a triangle; such items are dropped
                        // without being counted.
                        if (it.Indices.Length < 3) continue;
                        if (frame.HostOwnKeys.Contains(it.Key)) { outcome.SkippedHostOwn++; continue; }
                        // An empty TradeFile is matched as "(root)", ignoring case; a null set,
                        // from an empty saved list, lets every trade through.
                        if (includedTrades != null && !includedTrades.Contains(string.IsNullOrEmpty(it.TradeFile) ? "(root)" : it.TradeFile))
                        { outcome.SkippedByTrade++; continue; }

                        // The transform is chosen per item, so items of one file may be placed
                        // differently.
                        var t = frame.TransformFor(it);
                        var verts = new double[it.Vertices.Length];
                        // The identity case copies coordinates directly and allocates no XYZ per
                        // vertex.
                        if (t.IsIdentity)
                        {
                            for (int i = 0; i < verts.Length; i++) verts[i] = it.Vertices[i];
                        }
                        else
                        {
                            // Vertices are packed x,y,z triples; the i + 2 guard stops at the last
                            // full triple, leaving any trailing one or two slots at zero.
                            for (int i = 0; i + 2 < verts.Length; i += 3)
                            {
                                var p = t.OfPoint(new XYZ(it.Vertices[i], it.Vertices[i + 1], it.Vertices[i + 2]));
                                verts[i] = p.X; verts[i + 1] = p.Y; verts[i + 2] = p.Z;
                            }
                        }
                        var m = ClashMesh.Create(it.Key, "nwd:" + it.TradeFile, it.Category, verts, it.Indices,
                                                 isProxy: false);
                        targets.Add(m);
                        byKey[it.Key] = it;
                        itemFile[it.Key] = file;
                        outcome.Items++;
                        outcome.Triangles += it.TriangleCount;
                    }
                }
                catch (Exception e)
                {
                    outcome.Warnings.Add("Navisworks export skipped: " + Path.GetFileName(file) + " (" + e.Message + ")");
                }
            }
            // The host-own total spans all files, so one summary warning covers every export.
            outcome.LoadMs = sw.Elapsed.TotalMilliseconds;
            if (outcome.SkippedHostOwn > 0)
                outcome.Warnings.Add($"Navisworks: {outcome.SkippedHostOwn} item(s) belong to this model and were not clashed against themselves.");

            // When every file failed, only the per-file warnings remain, since this one needs at
            // least one file read.
            if (targets.Count == 0) { if (outcome.Files > 0) outcome.Warnings.Add("Navisworks exports contained no geometry to clash (after the host-own and trade filters)."); return outcome; }
            // Progress runs 0–4 for loading, 4–6 for triangulation and 6–9 for the engine.
            progress(4, "Navisworks geometry loaded", $"{outcome.Items} items / {outcome.Triangles:N0} triangles");

            // ---- 2. Triangulate the host elements ----
            sw.Restart();
            // hostById lets the result stage tell which side of a hit is the host.
            var subjects = new List<ClashMesh>(hostElements.Count);
            var hostById = new Dictionary<string, Element>(StringComparer.Ordinal);
            var ex = new ExtractorOptions();
            int s2 = 0;
            foreach (var e in hostElements)
            {
                s2++;
                // Every 64th element checks cancellation and reports; for example 640 of 1280
                // gives 4 + (int)(640 * 2.0 / 1280) = 5.
                if ((s2 & 0x3F) == 0)
                {
                    if (cancelled()) return outcome;
                    progress(4 + (int)(s2 * 2.0 / Math.Max(1, hostElements.Count)), "Triangulating host elements", $"{s2}/{hostElements.Count}");
                }
                if (e == null) continue;
                string key;
                // An element whose UniqueId throws is skipped and not counted in HostFailed.
                try { key = "h:" + e.UniqueId; } catch { continue; }
                try
                {
                    var r = ClashMeshExtractor.Extract(e, key, source: "host", linkTransform: null, options: ex);
                    if (r?.Mesh == null || r.Mesh.TriangleCount == 0) { outcome.HostFailed++; continue; }
                    subjects.Add(r.Mesh);
                    hostById[key] = e;
                }
                catch { outcome.HostFailed++; }
            }
            outcome.HostMeshes = subjects.Count;
            outcome.ExtractMs = sw.Elapsed.TotalMilliseconds;
            // ExtractMs is already set, so the timing survives this early return.
            if (subjects.Count == 0) { outcome.Warnings.Add("No host element produced geometry for the Navisworks check."); return outcome; }

            // ---- 3. Run the engine (Hard + Soft, toleranced: MEP doesn't share exact surfaces with the NWD export) ----
            sw.Restart();
            // The engine listens to its own token; the polling loop below forwards the caller's
            // cancelled callback into it.
            using (var cts = new System.Threading.CancellationTokenSource())
            {
                // The engine's progress callback writes these, possibly from the worker thread,
                // while the polling loop reads them, hence the Volatile reads and writes.
                int eng = 0, engTotal = subjects.Count;
                // The hard tolerance is one eighth of an inch in feet; a negative clearance is
                // clamped to zero.
                var opts = new ClashOptions
                {
                    HardToleranceFt = 0.125 / 12.0,
                    ClearanceFt = Math.Max(0.0, clearanceFt),
                    Cancel = cts.Token,
                    Progress = (done, total) => { System.Threading.Volatile.Write(ref eng, done); System.Threading.Volatile.Write(ref engTotal, total); },
                };
                var task = System.Threading.Tasks.Task.Run(() => ClashEngineCore.Run(subjects, targets, opts));
                // Waits in 250 ms slices; for example 50 of 200 host elements reports 6 + (int)(50
                // * 3.0 / 200) = 6.
                while (!task.Wait(250))
                {
                    if (cancelled()) { try { cts.Cancel(); } catch { } }
                    int d = System.Threading.Volatile.Read(ref eng), tt = Math.Max(1, System.Threading.Volatile.Read(ref engTotal));
                    progress(6 + (int)(d * 3.0 / tt), "Clashing against Navisworks geometry", $"{d}/{tt} host elements");
                }
                // A cancelled run drops all results and leaves EngineMs and the pair counts at
                // zero; an engine failure surfaces through task.Result as an AggregateException
                // that Run does not catch.
                if (cancelled()) return outcome;
                var res = task.Result;
                outcome.EngineMs = sw.Elapsed.TotalMilliseconds;
                outcome.CandidatePairs = res.CandidatePairs;
                outcome.PairsTested = res.PairsTested;
                // Only the first five skipped-mesh notes become warnings.
                foreach (var n in res.SkippedMeshNotes.Take(5)) outcome.Warnings.Add("Navisworks: " + n);

                foreach (var h in res.Hits)
                {
                    // subject should be the host side, target the Navisworks item; swap if not.
                    string hk = h.SubjectKey ?? h.KeyA, nk = h.TargetKey ?? h.KeyB;
                    // SubjectKey and TargetKey take priority over KeyA and KeyB; when the first
                    // key is not a host key the two are swapped, and a hit with no host key or no
                    // known item is dropped.
                    if (!hostById.TryGetValue(hk, out var host)) { var tmp = hk; hk = nk; nk = tmp; if (!hostById.TryGetValue(hk, out host)) continue; }
                    if (!byKey.TryGetValue(nk, out var item)) continue;

                    // MeshB is taken whenever MeshA's key does not match, without checking MeshB's
                    // key.
                    var subjMesh = h.MeshA?.Key == hk ? h.MeshA : h.MeshB;
                    var tgtMesh = h.MeshA?.Key == nk ? h.MeshA : h.MeshB;
                    var pt = new XYZ(h.Centre.X, h.Centre.Y, h.Centre.Z);
                    // The clash box is the overlap of both mesh bounds, or a 1 ft half-size cube
                    // around the centre when that is missing or empty, then padded by 0.5 ft; with
                    // no overlap that gives the centre ±1.5 ft.
                    var overlap = OverlapBox(subjMesh?.Bounds, tgtMesh?.Bounds);
                    var bounds = Pad(overlap ?? BoxAround(pt, 1.0), 0.5);

                    // LinkedElementId is set only when the item carries a non-negative Revit id;
                    // the title falls back to the export's file name when the item has no trade
                    // file.
                    var cr = new ClashResult
                    {
                        HostElementId = host.Id,
                        LinkedElementId = item.RevitElementId >= 0 ? new ElementId(item.RevitElementId) : ElementId.InvalidElementId,
                        LinkInstanceId = ElementId.InvalidElementId,
                        LinkedDocTitle = "NWD: " + (string.IsNullOrEmpty(item.TradeFile) ? Path.GetFileName(itemFile[nk]) : item.TradeFile),
                        ClashPoint = pt,
                        HostCategory = SafeCategory(host),
                        LinkedCategory = string.IsNullOrEmpty(item.Category) ? "Navisworks" : item.Category,
                        HostElementName = Describe(host),
                        LinkedElementName = item.DisplayName,
                        ClashBounds = bounds,
                        SolutionObstacleBounds = tgtMesh == null ? null : new BoundingBoxXYZ
                        {
                            Min = new XYZ(tgtMesh.Bounds.MinX, tgtMesh.Bounds.MinY, tgtMesh.Bounds.MinZ),
                            Max = new XYZ(tgtMesh.Bounds.MaxX, tgtMesh.Bounds.MaxY, tgtMesh.Bounds.MaxZ),
                        },
                        Suggestion = "",
                        HostUniqueId = SafeUniqueId(host),
                        LinkedKey = item.Key,
                        LinkedUniqueId = item.RevitUniqueId ?? "",
                        PairKey = h.PairKey ?? ClashHit.MakePairKey(hk, nk),
                    };

                    switch (h.Kind)
                    {
                        case ClashHitKind.Hard:
                            cr.Kind = ClashKind.Hard;
                            cr.GapFeet = 0;
                            // Volume is penetration times footprint, floored at 1e-6; for
                            // penetration 0.1 ft and a 1 × 0.5 × 0.2 ft overlap the faces sort to
                            // 0.1, 0.2, 0.5, the footprint is 0.35 and the volume 0.035 ft³.
                            cr.ClashVolume = Math.Max(1e-6, h.PenetrationFt * FootprintArea(overlap, h.PenetrationFt));
                            break;
                        case ClashHitKind.Touching:
                            cr.Kind = ClashKind.Soft; cr.GapFeet = 0; cr.ClashVolume = 0;
                            cr.Suggestion = "Touching (shared face or grazing contact)";
                            break;
                        default:
                            // Any other kind is reported as a clearance hit whose gap is the
                            // engine's distance.
                            cr.Kind = ClashKind.Soft; cr.GapFeet = h.DistanceFt; cr.ClashVolume = 0;
                            break;
                    }
                    outcome.Clashes.Add(cr);
                }
            }
            return outcome;
        }

        /// <summary>
        /// A missing category or a throwing lookup both give "MEP".
        /// </summary>
        static string SafeCategory(Element e) { try { return e.Category?.Name ?? "MEP"; } catch { return "MEP"; } }
        static string SafeUniqueId(Element e) { try { return e.UniqueId; } catch { return ""; } }
        /// <summary>
        /// Prefixes the family name unless the element name already contains it, so family "Duct"
        /// with name "Round" gives "Duct Round"; any exception falls back to the element id text.
        /// </summary>
        static string Describe(Element e)
        {
            try
            {
                var name = e.Name ?? "";
                var t = e.Document.GetElement(e.GetTypeId()) as ElementType;
                if (t != null && !string.IsNullOrEmpty(t.FamilyName) && !name.Contains(t.FamilyName))
                    name = t.FamilyName + " " + name;
                return name.Trim();
            }
            catch { return e.Id.ToString(); }
        }

        /// <summary>
        /// Boxes that only touch yield a zero-thickness box rather than null, as the check only
        /// rejects max below min.
        /// </summary>
        static BoundingBoxXYZ OverlapBox(Aabb? a, Aabb? b)
        {
            if (a == null || b == null) return null;
            var x = a.Value; var y = b.Value;
            double minX = Math.Max(x.Min.X, y.Min.X), minY = Math.Max(x.Min.Y, y.Min.Y), minZ = Math.Max(x.Min.Z, y.Min.Z);
            double maxX = Math.Min(x.Max.X, y.Max.X), maxY = Math.Min(x.Max.Y, y.Max.Y), maxZ = Math.Min(x.Max.Z, y.Max.Z);
            if (maxX < minX || maxY < minY || maxZ < minZ) return null;
            return new BoundingBoxXYZ { Min = new XYZ(minX, minY, minZ), Max = new XYZ(maxX, maxY, maxZ) };
        }
        static BoundingBoxXYZ BoxAround(XYZ c, double half) => new BoundingBoxXYZ { Min = new XYZ(c.X - half, c.Y - half, c.Z - half), Max = new XYZ(c.X + half, c.Y + half, c.Z + half) };
        static BoundingBoxXYZ Pad(BoundingBoxXYZ b, double pad) => new BoundingBoxXYZ { Min = new XYZ(b.Min.X - pad, b.Min.Y - pad, b.Min.Z - pad), Max = new XYZ(b.Max.X + pad, b.Max.Y + pad, b.Max.Z + pad) };

        /// <summary>Mean of the two largest overlap-box faces.</summary>
        static double FootprintArea(BoundingBoxXYZ overlap, double depth)
        {
            // Without an overlap the footprint is the square of the depth, with a side of at least
            // one inch; depth 0.05 ft gives (1/12)² ≈ 0.00694.
            if (overlap == null) return Math.Max(depth, 1.0 / 12.0) * Math.Max(depth, 1.0 / 12.0);
            // Negative extents are clamped to zero so a malformed box cannot produce a negative
            // area.
            double dx = Math.Max(0, overlap.Max.X - overlap.Min.X), dy = Math.Max(0, overlap.Max.Y - overlap.Min.Y), dz = Math.Max(0, overlap.Max.Z - overlap.Min.Z);
            double[] faces = { dx * dy, dy * dz, dx * dz };
            Array.Sort(faces);
            return Math.Max(1e-6, (faces[1] + faces[2]) * 0.5);
        }
    }
}
