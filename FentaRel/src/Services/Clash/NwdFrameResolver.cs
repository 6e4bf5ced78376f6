/*
 * Works out which coordinate frame a Navisworks clash export uses relative to the active Revit
 * document, and the transform that brings its geometry into the document's internal frame. Resolve
 * reads the file if needed and caches one FrameResult per document, path, write time and override.
 * Compute then does four things in turn. It summarises the trades and reads Revit's project
 * position. It pairs exported items with host or linked elements to get sample centres. Finally it
 * settles the frame by override first, then by exporter stamps, by the origin shortcut, or by a
 * residual vote across four candidate transforms.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB;
using Newtonsoft.Json.Linq;

namespace FentaRel.Services.Clash
{
    /// <summary>Decides whether the pinned Navisworks file sits in Revit's shared coordinate frame or
    /// the project (internal) frame, and hands the first into the second.</summary>
    /// <remarks>
    /// <para>Reading Revit's own transform and handing a shared-frame file into the internal frame
    /// places it: no tick box, no guess.</para>
    /// <para>A per-source override always wins, and a file whose frame cannot be established is
    /// never silently moved.</para>
    /// </remarks>
    public static class NwdFrameResolver
    {
        // Mode values shown in the Manage Sources card.
        public const string ModeAmbiguous = "ambiguous";
        /// <summary>
        /// Hypothesis names double as Mode strings and as the names handed to FrameVote. The
        /// override switch and the winner lookup compare against these exact values.
        /// </summary>
        public const string HypShared = "shared";
        public const string HypTotal = "shared-total";
        public const string HypTotalInverse = "shared-inverse";

        /// <summary>
        /// Shared by every caller. An entry stays until Invalidate clears the whole dictionary; a
        /// changed write time simply produces a new key.
        /// </summary>
        private static readonly ConcurrentDictionary<string, FrameResult> s_cache =
            new ConcurrentDictionary<string, FrameResult>(StringComparer.Ordinal);

        /// <summary>
        /// Caps how many item/element pairs reach the vote. Items past the cap are still checked
        /// for host ownership.
        /// </summary>
        private const int MaxSamples = 500;

        public static void Invalidate() { s_cache.Clear(); }

        /// <summary>
        /// The key joins four parts: the document key, the lower-cased path, the file's last-write
        /// ticks and the normalised override. Re-exporting the file or changing the override
        /// therefore misses the cache and forces a fresh Compute.
        /// </summary>
        private static string CacheKey(Autodesk.Revit.DB.Document doc, string path, string overrideMode)
        {
            long ticks = 0;
            // If the write time cannot be read, ticks stays 0, so the key still forms and remains
            // stable for that file.
            try { ticks = System.IO.File.GetLastWriteTimeUtc(path).Ticks; } catch { }
            return NwdClashSources.DocKey(doc) + "|" + path.ToLowerInvariant() + "|" + ticks + "|"
                + NwdSourceStore.NormalizeFrame(overrideMode);
        }

        /// <summary>The cached verdict for this exact file + override, if any.</summary>
        public static bool TryGetCached(Autodesk.Revit.DB.Document doc, string path, string overrideMode,
            out FrameResult result)
        {
            return s_cache.TryGetValue(CacheKey(doc, path, overrideMode), out result);
        }

        public static FrameResult Resolve(Autodesk.Revit.DB.Document doc, string path, string overrideMode)
        {
            if (TryGetCached(doc, path, overrideMode, out var hit))
                return hit;
            // The file is only read on a cache miss. The overload below rechecks the cache under
            // the same key, so callers that already hold the parsed file can call it directly.
            FfClashFile.Document file = FfClashFile.Read(path);
            return Resolve(doc, path, file, overrideMode);
        }

        public static FrameResult Resolve(Autodesk.Revit.DB.Document doc, string path, FfClashFile.Document file,
            string overrideMode)
        {
            string key = CacheKey(doc, path, overrideMode);
            if (s_cache.TryGetValue(key, out var hit))
                return hit;

            string ov = NwdSourceStore.NormalizeFrame(overrideMode);
            var r = new FrameResult { Override = ov, ComputedUtc = DateTime.UtcNow };
            try
            {
                // Compute fills r in place. A throw part-way leaves partial trades and probe data,
                // and the catch then overrides the verdict.
                Compute(doc, file, r);
            }
            catch (Exception ex)
            {
                // Any failure falls back to identity with the ambiguous mode, so the geometry is
                // used unmoved and the warning names the file.
                r.T = Transform.Identity;
                r.Mode = ModeAmbiguous;
                r.Warning = "Navisworks frame check failed for " + System.IO.Path.GetFileName(path)
                    + ": " + ex.Message;
                r.Reason = ex.GetType().Name;
            }
            s_cache[key] = r; // cache failures too, so a bad file is not re-read every time
            return r;
        }

        /// <summary>The shared->internal transform for a project position, derived from
        /// DB.ProjectPosition.
        /// </summary>
        /// <remarks>Translate so the shared origin lands at the project position, then spin back so
        /// the shared axes land on the internal ones. At Angle 0 this is exactly p - position.</remarks>
        public static Transform SharedToInternal(ProjectPosition pp)
        {
            // Example: EastWest 100, NorthSouth 50, Elevation 0, Angle 0 sends the shared point
            // (100,50,0) to (0,0,0). With a non-zero Angle the translated point is then turned by
            // -Angle about Z.
            var translate = Transform.CreateTranslation(new XYZ(-pp.EastWest, -pp.NorthSouth, -pp.Elevation));
            // Multiply applies the right-hand transform first: translate, then rotate.
            return Transform.CreateRotation(XYZ.BasisZ, -pp.Angle).Multiply(translate);
        }

        private static void Compute(Autodesk.Revit.DB.Document doc, FfClashFile.Document file, FrameResult r)
        {
            // Trade inventory + per-trade coordinate stamps.
            foreach (var g in file.Items.GroupBy(i => string.IsNullOrEmpty(i.TradeFile) ? "(root)" : i.TradeFile))
            {
                // A trade's stamp is the first non-empty ExportCoordinates among its items, or ""
                // when none of them carries one. Items with no TradeFile are grouped under
                // "(root)", the same key TransformFor uses.
                string stamp = g.Select(i => i.ExportCoordinates ?? "").Where(s => s.Length > 0)
                    .FirstOrDefault() ?? "";
                r.Trades.Add(new TradeSummary
                {
                    File = g.Key,
                    Items = g.Count(),
                    Triangles = g.Sum(i => i.TriangleCount),
                    Stamp = stamp
                });
            }
            // Trades are listed with the most items first.
            r.Trades.Sort((a, b) => b.Items.CompareTo(a.Items));

            // Revit's own frame knowledge.
            ProjectLocation loc = doc.ActiveProjectLocation;
            // The position is taken at the internal origin. Its offsets and angle feed both
            // SharedToInternal and the origin test.
            ProjectPosition pp = loc.GetProjectPosition(XYZ.Zero);
            Transform sharedToInternal = SharedToInternal(pp);
            Transform total = loc.GetTotalTransform();
            Transform totalInv = total.Inverse;
            // Offsets under 0.01 ft and an angle under 1e-6 rad count as "at the origin". In that
            // case shared and internal coincide and every shared-stamped trade gets identity.
            bool atOrigin = Math.Abs(pp.EastWest) < 1e-2 && Math.Abs(pp.NorthSouth) < 1e-2
                && Math.Abs(pp.Elevation) < 1e-2 && Math.Abs(pp.Angle) < 1e-6;
            // Probe the formula itself, not just atOrigin, and record how Revit's total transform
            // relates to the shared-to-internal convention.
            XYZ probe = new XYZ(pp.EastWest, pp.NorthSouth, pp.Elevation);
            // These two checks only land in r.Probe as diagnostics; the frame decision below does
            // not read them. The second one compares two points, the position and a point 100 ft
            // along X, so that a rotation difference shows up as well.
            bool totalIsSharedPlusPP = total.OfPoint(probe).IsAlmostEqualTo(XYZ.Zero, 0.01);
            bool totalMatchesRevitRule = total.OfPoint(probe).IsAlmostEqualTo(sharedToInternal.OfPoint(probe), 0.01)
                && total.OfPoint(probe + XYZ.BasisX * 100).IsAlmostEqualTo(
                    sharedToInternal.OfPoint(probe + XYZ.BasisX * 100), 0.01);
            r.Probe = new JObject
            {
                ["ew"] = Math.Round(pp.EastWest, 4),
                ["ns"] = Math.Round(pp.NorthSouth, 4),
                ["elev"] = Math.Round(pp.Elevation, 4),
                ["angleDeg"] = Math.Round(pp.Angle * 180.0 / Math.PI, 6),
                ["atOrigin"] = atOrigin,
                ["totalTransformOrigin"] = new JArray(Math.Round(total.Origin.X, 4),
                    Math.Round(total.Origin.Y, 4), Math.Round(total.Origin.Z, 4)),
                ["totalTransformIsSharedToInternal"] = totalIsSharedPlusPP,
                ["totalTransformMatchesRevitRule"] = totalMatchesRevitRule
            };

            // Which items Revit already knows (host elements or elements of loaded links).
            string ownTitle = BaseTitle(doc.Title);
            Dictionary<string, LinkRef> links = LoadedLinks(doc);
            var samples = new List<FrameVote.Sample>();
            foreach (var it in file.Items)
            {
                bool own = false;
                XYZ centre = null;
                if (!string.IsNullOrEmpty(it.RevitUniqueId))
                {
                    Autodesk.Revit.DB.Element el = null;
                    // A stale or malformed UniqueId is treated as no match rather than an error.
                    try { el = doc.GetElement(it.RevitUniqueId); } catch { }
                    // Only a host element found by UniqueId supplies a centre. A match on title
                    // alone marks the item as own but leaves centre null, so the link lookup below
                    // may still run.
                    if (el != null) { own = true; centre = Centre(el.get_BoundingBox(null)); }
                }
                if (!own && !string.IsNullOrEmpty(it.SourceFile) && string.Equals(
                        BaseTitle(it.SourceFile), ownTitle, StringComparison.OrdinalIgnoreCase))
                    own = true;
                // HostOwnKeys collects every own item, not just the sampled ones.
                if (own) { r.HostOwnKeys.Add(it.Key); r.HostOwnItems++; }

                // Link matching needs a non-negative element id and a source file whose base title
                // equals a loaded link's title. The link element's box is moved into host
                // coordinates by the link's total transform before its centre is taken.
                if (centre == null && it.RevitElementId >= 0 && !string.IsNullOrEmpty(it.SourceFile)
                    && links.Count > 0 && links.TryGetValue(BaseTitle(it.SourceFile), out var lr))
                {
                    try
                    {
                        BoundingBoxXYZ bb = lr.Doc.GetElement(new ElementId(it.RevitElementId))
                            ?.get_BoundingBox(null);
                        if (bb != null)
                            centre = Centre(FentaRel.Helpers.BBoxUtils.TransformBBox(bb, lr.Transform));
                    }
                    catch { /* no host match; the file stands on its own */ }
                }
                // ItemCentre is the exported box centre in the file's frame; ElementCentre is in
                // the host's internal frame. A hypothesis is judged by how closely it maps the
                // first onto the second.
                if (centre != null && samples.Count < MaxSamples)
                    samples.Add(new FrameVote.Sample
                    {
                        ItemCentre = new FrameVote.P3((it.MinX + it.MaxX) * 0.5, (it.MinY + it.MaxY) * 0.5,
                                                      (it.MinZ + it.MaxZ) * 0.5),
                        ElementCentre = new FrameVote.P3(centre.X, centre.Y, centre.Z)
                    });
            }
            r.Samples = samples.Count;

            Transform hypShared = sharedToInternal;

            // A user override wins outright.
            Transform forced = null;
            // Only these three override values force a frame. Any other normalised value falls
            // through to detection.
            switch (r.Override)
            {
                case "internal": forced = Transform.Identity; r.Mode = "internal"; break;
                case HypShared: forced = hypShared; r.Mode = HypShared; break;
                case HypTotalInverse: forced = totalInv; r.Mode = HypTotalInverse; break;
            }
            if (forced != null)
            {
                // A forced transform is applied to every trade, ignoring stamps. Detected stays
                // false and the method returns before any voting.
                r.T = forced; r.Detected = false; r.Reason = "override";
                foreach (var tr in r.Trades) { tr.Mode = r.Mode; r.SetTradeTransform(tr.File, forced); }
                return;
            }

            // Trade stamps from the exporter are conclusive for their own trade.
            int stamped = 0, sharedTrades = 0, unstamped = 0;
            foreach (var tr in r.Trades)
            {
                // "internal" and "shared" are the only stamp values recognised. An empty or any
                // other stamp counts as unstamped and is left for the fallback loop at the end.
                if (tr.Stamp == "internal") { stamped++; tr.Mode = "internal"; r.SetTradeTransform(tr.File, Transform.Identity); }
                else if (tr.Stamp == HypShared) { sharedTrades++; tr.Mode = atOrigin ? "internal" : HypShared; r.SetTradeTransform(tr.File, atOrigin ? Transform.Identity : hypShared); }
                else unstamped++;
            }

            if (atOrigin)
            {
                // At the origin the shared transform equals identity, so no vote is needed. The
                // residual check only runs with at least 5 samples.
                r.T = Transform.Identity; r.Mode = "internal"; r.Detected = true;
                r.Reason = "project position at the origin";
                // At the origin a frame mismatch moves nothing, so warn when the residuals say the
                // frames disagree.
                if (samples.Count >= 5)
                {
                    var v0 = FrameVote.Decide(samples, new[] { Hyp("internal", Transform.Identity) });
                    r.MedianResidualFt = v0.MedianResidualFt.TryGetValue("internal", out var m0) ? m0 : double.NaN;
                    // A median gap above 1 ft under identity means the export and the model
                    // disagree even though nothing will move.
                    if (!double.IsNaN(r.MedianResidualFt) && r.MedianResidualFt > 1.0)
                        r.Warning = $"Navisworks export sits {r.MedianResidualFt:0.0} ft from the matching "
                                    + "Revit elements even though the project position is at the origin; "
                                    + "the NWC may come from a different model version.";
                }
            }
            else if (unstamped == 0)
            {
                // Example: 2 internal-stamped and 1 shared-stamped trade give Mode "mixed" with T
                // identity, while each trade keeps the transform already set above. A file with no
                // items has no trades and lands here as "internal".
                r.T = sharedTrades > 0 && stamped == 0 ? hypShared : Transform.Identity;
                r.Mode = sharedTrades > 0 && stamped == 0 ? HypShared : sharedTrades > 0 ? "mixed" : "internal";
                r.Detected = true;
                r.Reason = $"every trade is stamped by its exporter ({stamped} internal, {sharedTrades} shared)";
            }
            else
            {
                // Unstamped trades get a vote: one interpretation must place the matched elements
                // consistently.
                var v = FrameVote.Decide(samples, new[]
                {
                    Hyp("internal", Transform.Identity), Hyp(HypShared, hypShared),
                    Hyp(HypTotal, total), Hyp(HypTotalInverse, totalInv)
                });
                r.Reason = v.Reason;
                // Ambiguity leaves the geometry unmoved and only warns. A file whose frame cannot
                // be established is never shifted by a guess.
                if (v.Ambiguous || v.Winner == null)
                {
                    r.T = Transform.Identity; r.Mode = ModeAmbiguous; r.Detected = false;
                    r.Warning = $"Navisworks frame could not be verified for the unstamped trade(s) ({v.Reason}); "
                                + "geometry is used as-is. Set Frame on the Navisworks sources card if it is offset.";
                }
                else
                {
                    r.Detected = true; r.Mode = v.Winner;
                    r.MedianResidualFt = v.MedianResidualFt[v.Winner];
                    // Maps the winning hypothesis name back to its transform. An unrecognised name
                    // falls back to identity.
                    r.T = v.Winner == HypShared ? hypShared : v.Winner == HypTotal ? total
                        : v.Winner == HypTotalInverse ? totalInv : Transform.Identity;
                }
            }
            foreach (var tr in r.Trades)
            {
                // Only trades without a Mode, the unstamped ones when no override applied, take
                // the overall verdict. Stamped trades keep their own transforms.
                if (string.IsNullOrEmpty(tr.Mode)) { tr.Mode = r.Mode; r.SetTradeTransform(tr.File, r.T); }
            }
            if (stamped + sharedTrades > 0)
                r.Reason += $"; stamped trades: {stamped} internal, {sharedTrades} shared, {unstamped} unstamped";
        }

        private static Dictionary<string, LinkRef> LoadedLinks(Autodesk.Revit.DB.Document doc)
        {
            // Links are keyed by base title, case-insensitively. When a link has several
            // instances, the first one enumerated supplies the transform.
            var map = new Dictionary<string, LinkRef>(StringComparer.OrdinalIgnoreCase);
            try
            {
                foreach (Autodesk.Revit.DB.RevitLinkInstance li
                         in new FilteredElementCollector(doc).OfClass(typeof(Autodesk.Revit.DB.RevitLinkInstance)))
                {
                    Autodesk.Revit.DB.Document ld = null;
                    // Unloaded links return no document and are skipped.
                    try { ld = li.GetLinkDocument(); } catch { }
                    if (ld == null)
                        continue;
                    string key = BaseTitle(ld.Title);
                    if (!map.ContainsKey(key))
                        map[key] = new LinkRef { Doc = ld, Transform = li.GetTotalTransform() };
                }
            }
            catch { }
            return map;
        }

        private sealed class LinkRef
        {
            public Autodesk.Revit.DB.Document Doc;
            public Transform Transform;
        }

        /// <summary>
        /// Adapts a Revit Transform to FrameVote's point-mapping delegate; the transform is
        /// captured and applied to each sample's item centre.
        /// </summary>
        private static FrameVote.Hypothesis Hyp(string name, Transform t)
        {
            return new FrameVote.Hypothesis
            {
                Name = name,
                Map = p =>
                {
                    XYZ q = t.OfPoint(new XYZ(p.X, p.Y, p.Z));
                    return new FrameVote.P3(q.X, q.Y, q.Z);
                }
            };
        }

        /// <summary>
        /// A missing bounding box yields null, which keeps the item out of the samples.
        /// </summary>
        private static XYZ Centre(BoundingBoxXYZ bb) { return bb == null ? null : (bb.Min + bb.Max) * 0.5; }

        /// <summary>Title stem: 'Name (2).rvt' and 'Name.rvt' lose their extension the same way.</summary>
        private static string BaseTitle(string s)
        {
            if (string.IsNullOrEmpty(s))
                return "";
            // Path.GetFileName strips any folder, so full paths and bare titles compare alike.
            try { s = System.IO.Path.GetFileName(s); } catch { }
            int dot = s.LastIndexOf('.');
            // Strips a suffix of up to four characters after the last dot: "Tower.rvt" gives
            // "Tower" and "A.B.nwc" gives "A.B". "Site.backup" is kept whole, and a leading dot is
            // never treated as an extension.
            if (dot > 0 && s.Length - dot <= 5) s = s.Substring(0, dot);
            return s.Trim();
        }

        /// <summary>
        /// One row per trade: item and triangle totals, the exporter stamp, and the mode finally
        /// assigned to it.
        /// </summary>
        public sealed class TradeSummary
        {
            public string File = "";
            public int Items;
            public long Triangles;
            public string Stamp = "";
            public string Mode = "";
        }

        /// <summary>
        /// The verdict for one file: the overall transform T and Mode, per-trade transforms,
        /// diagnostics and the reason text shown to the user. Instances are cached and shared
        /// across calls.
        /// </summary>
        public sealed class FrameResult
        {
            public bool Detected;
            public int Samples;
            public string Warning;
            public int HostOwnItems;
            public DateTime ComputedUtc;

            /// <summary>
            /// A null trade is stored under "". TransformFor never looks up "", because it maps
            /// empty names to "(root)".
            /// </summary>
            internal void SetTradeTransform(string trade, Transform t) { _byTrade[trade ?? ""] = t; }

            public Transform TransformFor(FfClashFile.Item it)
            {
                // Trade lookup is case-insensitive and a null or empty trade file maps to the root
                // key; an item whose trade has no entry falls back to the overall transform T.
                return it != null && _byTrade.TryGetValue(string.IsNullOrEmpty(it.TradeFile) ? "(root)" : it.TradeFile,
                    out Transform t) ? t : T;
            }

            public bool AnyTransform
            {
                get
                {
                    // True when applying the result would move any geometry at all, either through
                    // T or through any per-trade entry.
                    return !T.IsIdentity || _byTrade.Values.Any(t => !t.IsIdentity);
                }
            }
            public Transform T = Transform.Identity;
            public string Mode = "internal";
            public string Override = "auto";
            public double MedianResidualFt = double.NaN;
            public string Reason = "";
            public JObject Probe = new JObject();
            public HashSet<string> HostOwnKeys = new HashSet<string>(StringComparer.Ordinal);
            public List<TradeSummary> Trades = new List<TradeSummary>();
            /// <summary>
            /// Filled only by Compute through SetTradeTransform, keyed by the trade name or
            /// "(root)".
            /// </summary>
            private readonly Dictionary<string, Transform> _byTrade =
                new Dictionary<string, Transform>(StringComparer.OrdinalIgnoreCase);
        }
    }
}
