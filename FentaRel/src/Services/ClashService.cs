/*
 * Finds hard and clearance clashes between host-model MEP elements and target elements, and can
 * later move or rotate the host elements to clear them. DetectClashes drives the whole scan. It
 * collects the host elements, may run a Navisworks check, and records link and workset warnings.
 * It then builds host-frame target boxes from loaded links and current-project fabrication parts,
 * indexes them in LinkedGridIndex, keeps the pairs whose box gap is within clearance, and tests
 * those pairs with solids. SuggestResolution writes offset strings that ParseSuggestion reads back
 * in AutoOffset, so the two formats must stay in step. AutoOffset and AutoRotateFittings change
 * the document and open no transaction of their own.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB;
using FentaRel.Helpers;
using FentaRel.Models;
using FentaRel.Services.Clash;

namespace FentaRel.Services
{
    /// <summary>
    /// Detects clashes between MEP elements in the host document and target elements.
    /// Targets come from loaded linked Revit models and from the current project's
    /// fabrication pipework/ductwork.
    /// <list type="bullet">
    ///   <item>Target elements go into a uniform spatial grid.</item>
    ///   <item>Each linked element's bounding box is transformed into the host frame once
    ///         and cached.</item>
    ///   <item>Host MEP and target AABBs are tested with an optional clearance in feet.
    ///         Soft-clash candidates are reported even when no geometry intersection exists.</item>
    ///   <item>Narrow phase: <c>BooleanOperationsType.Intersect</c> on the solids.</item>
    /// </list>
    /// </summary>
    public class ClashService
    {
        /// <summary>
        /// Host document. It feeds the collectors, the Navisworks check, room lookup for the host,
        /// and the element moves in the auto-resolve methods.
        /// </summary>
        private readonly Document _doc;
        /// <summary>
        /// Hard-clash threshold. A solid intersection smaller than this becomes a soft clash when
        /// clearance is above zero and is dropped otherwise.
        /// </summary>
        private const double MinClashVolume = 0.001; // ft³ — ignore sub-pixel overlaps

        /// <summary>Fab-relevant categories mapped to readable source-model aliases.</summary>
        public static readonly Dictionary<string, BuiltInCategory[]> CategoryGroups = new()
        {
            ["pipes"]         = new[] { BuiltInCategory.OST_PipeCurves         },
            ["ducts"]         = new[] { BuiltInCategory.OST_DuctCurves         },
            ["flanges"]       = new[] { BuiltInCategory.OST_PipeFitting        },
            ["pipe fittings"] = new[] { BuiltInCategory.OST_PipeFitting        },
            ["duct fittings"] = new[] { BuiltInCategory.OST_DuctFitting        },
            ["cable trays"]   = new[] { BuiltInCategory.OST_CableTray          },
            ["conduits"]      = new[] { BuiltInCategory.OST_Conduit            },
        };

        /// <summary>
        /// Default target categories, used when no category group is named. The "flanges" and "pipe
        /// fittings" groups above both map to OST_PipeFitting, so ResolveCategories removes
        /// duplicates when groups are combined.
        /// </summary>
        private static readonly BuiltInCategory[] LinkedCategories =
        {
            BuiltInCategory.OST_PipeCurves,
            BuiltInCategory.OST_DuctCurves,
            BuiltInCategory.OST_PipeFitting,
            BuiltInCategory.OST_DuctFitting,
            BuiltInCategory.OST_CableTray,
            BuiltInCategory.OST_Conduit,
        };

        // Safety valve — abort if the pre-filter produces far more pairs than expected.
        private const long MaxCandidatePairs = 10_000_000L;

        /// <summary>
        /// Apart from the static tables, the only state is the document, so one instance can run
        /// detection and then auto-resolve on the same model.
        /// </summary>
        public ClashService(Document doc) => _doc = doc;

        /// <summary>
        /// Main entry point.
        /// <list type="bullet">
        ///   <item>If Navisworks exports are staged for this project, a Navisworks clash check
        ///         runs first and its results go into the same report.</item>
        ///   <item>Host MEP elements are then checked against loaded linked models and the
        ///         current project's fab pipework/ductwork through one grid pre-filter and a
        ///         solid-intersection narrow phase.</item>
        /// </list>
        /// An optional elevation band ("check only these levels") filters both sides.
        /// </summary>
        public ClashReport DetectClashes(
            IList<Element>? mepElements = null,
            Action<int, string, string>? progress = null,
            Func<bool>? cancel = null,
            ClashLevelFilter? levelFilter = null,
            double clearanceFeet = 0.0,
            IList<string>? linkCategoryGroups = null)
        {
            // Local wrapper so that a null progress callback needs no checks at each call site.
            // The detail text defaults to empty.
            void p(int pct, string ph, string d = "") => progress?.Invoke(pct, ph, d);
            // Cancellation is polled only at fixed checkpoints. When it fires, the method returns
            // the report as filled so far instead of throwing.
            bool C() => cancel != null && cancel();
            // A null filter becomes the all-levels filter, so the IsEnabled checks below need no
            // null guard.
            levelFilter ??= ClashLevelFilter.All();

            var report = new ClashReport();

            /* ── 1. Host MEP (current project) ──────────────────────────────*/
            p(0, "Collecting host MEP elements…");
            // Collects all host MEP elements only when the caller passed none. An empty caller
            // list also ends the run early with an empty report.
            mepElements ??= ElementHelper.GetAllMEPElements(_doc);
            if (mepElements.Count == 0)
            {
                p(100, "No MEP elements found in host model.");
                return report;
            }

            if (levelFilter.IsEnabled)
            {
                var before = mepElements.Count;
                // Reassigning the parameter to a new list leaves the caller's list untouched. The
                // band test uses each element's model bounding box.
                mepElements = mepElements
                    .Where(e => levelFilter.BoxInBand(e.get_BoundingBox(null)))
                    .ToList();
                p(8, "Applied level filter to MEP elements.",
                    $"{mepElements.Count}/{before} within band");
                if (mepElements.Count == 0)
                {
                    p(100, "No MEP elements fall within the selected levels.");
                    return report;
                }
            }
            else
            {
                p(8, "MEP elements collected.", $"{mepElements.Count} elements");
            }

            /* ── 2. Navisworks clash check ───────────────────────────────────
             * Runs only when Navisworks exports are staged for this project.
             * Its clashes and warnings go into the same report; a failed check
             * is a warning, never a fatal scan error.
             * ──────────────────────────────────────────────────────────────────*/
            try
            {
                // The Navisworks step gets the host list after level filtering, plus the same
                // clearance, progress and cancel callbacks. Its clashes share the report with the
                // Revit-based clashes found later.
                var nwdPaths = NwdClashSources.Paths(_doc);
                if (nwdPaths.Count > 0)
                {
                    // Cancelling before the exports load returns an empty report, because no
                    // Revit-based clashes have been found yet.
                    if (C()) return report;
                    p(3, "Loading Navisworks exports", $"{nwdPaths.Count} file(s)");

                    var nwOutcome = NwdClashRunner.Run(_doc, mepElements, nwdPaths,
                        clearanceFeet, progress, cancel);
                    report.Clashes.AddRange(nwOutcome.Clashes);
                    foreach (var w in nwOutcome.Warnings)
                        report.Warnings.Add(w);
                    // Host elements the Navisworks runner could not turn into geometry are counted
                    // and reported as one warning instead of being listed one by one.
                    if (nwOutcome.HostFailed > 0)
                        report.Warnings.Add(
                            $"Navisworks check: {nwOutcome.HostFailed} host element(s) produced no geometry and were skipped.");

                    p(9, "Navisworks check done", nwOutcome.Summary);
                }
            }
            catch (Exception ex)
            {
                report.Warnings.Add("Navisworks check failed: " + ex.Message);
            }

            /* ── 3. Linked models + current-project fab targets ─────────────*/
            p(10, "Collecting linked models and current-project fab targets…");
            // Every link instance is collected once. The same list is used here for status counts,
            // then for target caching, and then for room lookup.
            var links = new FilteredElementCollector(_doc)
                .OfClass(typeof(RevitLinkInstance))
                .Cast<RevitLinkInstance>()
                .ToList();

            int loadedLinkCount = 0;
            var unloadedLinkNames = new List<string>();
            // A link counts as loaded when it yields a document. Any other link is named from its
            // link type, falling back to the instance name, so the warning can point the user to
            // it.
            foreach (var li in links)
            {
                Document? ld = null;
                // An exception from GetLinkDocument is treated the same as an unloaded link.
                try { ld = li.GetLinkDocument(); } catch { }
                if (ld != null)
                {
                    loadedLinkCount++;
                    continue;
                }
                // The "?" placeholder survives when both name lookups throw. It is not whitespace,
                // so the link still appears in the warning.
                string name = "?";
                try
                {
                    var linkType = li.Document.GetElement(li.GetTypeId()) as RevitLinkType;
                    name = linkType?.Name ?? li.Name;
                }
                catch
                {
                    try { name = li.Name; } catch { }
                }
                if (!string.IsNullOrWhiteSpace(name))
                    unloadedLinkNames.Add(name);
            }
            p(11, $"Linked models found.", $"{loadedLinkCount} loaded, {unloadedLinkNames.Count} unloaded of {links.Count} total");

            if (unloadedLinkNames.Count > 0)
            {
                report.Warnings.Add(
                    $"Unloaded / missing link{(unloadedLinkNames.Count == 1 ? "" : "s")} skipped: " +
                    string.Join(", ", unloadedLinkNames.Distinct()) +
                    ". Reload them in Manage Links to include their elements in the scan.");
            }

            // Workset visibility heads-up: closed worksets are not scanned,
            // so surface them as a warning.
            try
            {
                if (_doc.IsWorkshared)
                {
                    // Only user worksets are checked. The message lists at most five closed names
                    // and adds an ellipsis when there are more.
                    var closedWorksetNames = new FilteredWorksetCollector(_doc)
                        .OfKind(WorksetKind.UserWorkset)
                        .Cast<Workset>()
                        .Where(w => !w.IsOpen)
                        .Select(w => w.Name)
                        .ToList();
                    if (closedWorksetNames.Count > 0)
                    {
                        report.Warnings.Add(
                            $"{closedWorksetNames.Count} workset{(closedWorksetNames.Count == 1 ? "" : "s")} closed " +
                            $"({string.Join(", ", closedWorksetNames.Take(5))}{(closedWorksetNames.Count > 5 ? ", …" : "")}). " +
                            "Any links or elements on closed worksets are NOT scanned. " +
                            "Open the workset (Collaborate → Worksets) and re-run if you expect more clashes.");
                    }
                }
            }
            catch { /* non-fatal */ }

            // The result is empty only when every named group is blank or unknown. In that case no
            // targets can be indexed, so the run stops here.
            var activeCategories = ResolveCategories(linkCategoryGroups);
            if (activeCategories.Length == 0)
            {
                p(100, "No clash categories selected.");
                return report;
            }

            p(14, linkCategoryGroups != null && linkCategoryGroups.Count > 0
                    ? $"Indexing target elements ({linkCategoryGroups.Count} category group{(linkCategoryGroups.Count == 1 ? "" : "s")})…"
                    : "Indexing target elements…");

            // The linked count is taken before the current-project fab targets are appended, so
            // the progress message can report the two sources separately.
            var linkedCache = BuildLinkedCache(links, activeCategories);
            int linkedCount = linkedCache.Count;

            var hostTargetCache = BuildHostFabPeerCache(activeCategories);
            linkedCache.AddRange(hostTargetCache);

            if (levelFilter.IsEnabled)
            {
                var before = linkedCache.Count;
                // The filter tests the host-frame box of each target, so linked and host elements
                // are judged against the same elevation band.
                linkedCache = linkedCache.Where(li => levelFilter.BoxInBand(li.TransformedBBox)).ToList();
                p(26, "Applied level filter to linked elements.",
                    $"{linkedCache.Count}/{before} within band");
            }
            if (linkedCache.Count == 0)
            {
                p(100, levelFilter.IsEnabled
                    ? "No target elements fall within the selected levels."
                    : "No linked/current-project target elements found.");
                return report;
            }
            // The linked and current-project counts are taken before the level filter, while the
            // total shown is the count after filtering.
            int hostTargetCount = hostTargetCache.Count;
            p(28, "Target elements indexed.",
                $"{linkedCache.Count} elements ({linkedCount:N0} linked, {hostTargetCount:N0} current-project fab)");
            if (C()) return report;

            /* ── 4. Spatial grid + AABB pre-filter ───────────────────────────*/
            p(28, "Building spatial index…", $"{linkedCache.Count} elements");
            // Uniform grid with 16 ft cells. A target is stored in every cell its box touches, and
            // queries return candidates that may be farther away than the clearance.
            var index = new LinkedGridIndex(linkedCache, cellSize: 16.0);

            // A negative clearance is clamped to zero, which turns off all soft-clash reporting.
            // The message shows the value in inches, for example 0.25 ft is shown as 3.0".
            double clearanceFt = Math.Max(0, clearanceFeet);
            p(30, clearanceFt > 0
                    ? $"Running pre-filter (incl. {clearanceFt * 12:F1}\" clearance)…"
                    : "Running pre-filter…");

            // Each candidate carries the host box and the box gap, so the narrow phase reuses them
            // without recomputing.
            var candidates = new List<(Element mep, BoundingBoxXYZ mepBB, LinkedElemInfo target, double gap)>();
            // Shared across the whole host loop. When two current-project fab elements meet each
            // other as host and as target, only the first order of the pair is kept.
            var seenPairs = new HashSet<string>();
            int txCount = 0;
            foreach (var mep in mepElements)
            {
                txCount++;
                var mepBB = mep.get_BoundingBox(null);
                // Host elements without a bounding box cannot be placed in the grid and are left
                // out of the scan.
                if (mepBB == null) continue;

                foreach (var target in index.Query(mepBB, clearanceFt))
                {
                    if (ShouldSkipHostPeerCandidate(mep, target, seenPairs)) continue;
                    double gap = BBoxGap(mepBB, target.TransformedBBox);
                    // Example: with a 0.25 ft clearance, boxes 0.2 ft apart along X only give a
                    // gap of 0.2 and are kept. At 0.3 ft apart they are dropped.
                    if (gap > clearanceFt) continue;  // grid over-fetches by expand — re-test here
                    candidates.Add((mep, mepBB, target, gap));
                }
                // Every 100 host elements, cancel is checked and progress moves across the 30–45%
                // band. For example, 250 of 1000 elements scanned gives 30 + 3 = 33%.
                if (txCount % 100 == 0)
                {
                    if (C()) return report;
                    p(30 + (int)(txCount * 15.0 / mepElements.Count),
                        "Pre-filtering…",
                        $"{txCount}/{mepElements.Count} MEP elements scanned");
                }
            }

            p(45, "Pre-filter complete.",
                $"{candidates.Count} candidate pairs (grid-indexed from {linkedCache.Count:N0} linked elements)");

            // The limit is checked only after the whole candidate list is built. Exceeding it
            // throws instead of returning a partial report.
            if (candidates.Count > MaxCandidatePairs)
            {
                throw new InvalidOperationException(
                    $"Pre-filter produced {candidates.Count:N0} candidate pairs (limit: {MaxCandidatePairs:N0}). " +
                    $"Narrow the run by selecting fewer levels, fewer category groups, or reducing clearance.");
            }

            /* ── 5. Narrow phase — actual solid intersection ─────────────────*/
            var solidCache = new Dictionary<int, Solid?>();

            // Progress and cancel checks run every 20 pairs across the 45–95% band. For example,
            // 20 of 200 pairs gives 45 + 5 = 50%. Math.Max guards against dividing by zero.
            int narrowCount = 0;
            foreach (var (mep, mepBB, li, gap) in candidates)
            {
                narrowCount++;
                if (narrowCount % 20 == 0)
                {
                    if (C()) return report;
                    int pct = 45 + (int)(narrowCount * 50.0 / Math.Max(1, candidates.Count));
                    p(pct, "Checking solid intersections…",
                        $"{narrowCount}/{candidates.Count}  ·  {report.Clashes.Count} clashes so far");
                }

                // Host solids are cached by element id because one host element usually appears in
                // many candidate pairs. A null result is cached too, so failed geometry is not
                // retried.
                int mepKey = (int)mep.Id.Value;
                if (!solidCache.TryGetValue(mepKey, out var mepSolid))
                {
                    mepSolid = GeometryHelper.GetSolid(mep);
                    solidCache[mepKey] = mepSolid;
                }
                if (mepSolid == null) continue;

                // Target solids are not cached. Each pair fetches the solid in its own document's
                // coordinates and transforms it again.
                var linkedLocalSolid = GeometryHelper.GetSolid(li.Element);
                if (linkedLocalSolid == null) continue;

                Solid linkedSolid;
                // Moves the target solid into the host frame. Current-project targets carry the
                // identity transform, so they come through unchanged. A failed transform skips the
                // pair.
                try { linkedSolid = SolidUtils.CreateTransformed(linkedLocalSolid, li.Transform); }
                catch { continue; }

                // Solids that touch are then intersected to measure volume. A failed boolean
                // operation yields volume 0, which routes the pair to the soft-clash rule below.
                if (GeometryHelper.SolidsIntersect(mepSolid, linkedSolid))
                {
                    var intSolid = TryIntersect(mepSolid, linkedSolid);
                    double vol  = intSolid?.Volume ?? 0;

                    // The clash point is the centre of the overlap of the two host-frame boxes. If
                    // the boxes share no region, the centre of the host box is used instead.
                    var interBB = AabbIntersect(mepBB, li.TransformedBBox);
                    XYZ centre = interBB is not null
                        ? (interBB.Min + interBB.Max) * 0.5
                        : (mepBB.Min + mepBB.Max) * 0.5;

                    var worldBounds = BuildWorldBounds(interBB, centre, padFt: 0.5);

                    // Overlaps below the threshold count as soft clashes only when a clearance is
                    // set. Otherwise they are not reported at all.
                    if (vol < MinClashVolume)
                    {
                        if (clearanceFt > 0)
                            report.Clashes.Add(MakeSoftClash(mep, li, linkedSolid, worldBounds, gap));
                        continue;
                    }

                    // Hard clash: the reported volume is that of the boolean intersection, and the
                    // gap is fixed at zero.
                    report.Clashes.Add(new ClashResult
                    {
                        HostElementId  = mep.Id,
                        LinkedElementId = li.Element.Id,
                        LinkInstanceId  = li.LinkInstanceId,
                        LinkedDocTitle  = li.DocTitle,
                        ClashPoint      = centre,
                        ClashVolume     = vol,
                        HostCategory    = mep.Category?.Name ?? "MEP",
                        LinkedCategory  = li.Element.Category?.Name ?? "Linked",
                        HostElementName     = DescribeElement(mep),
                        LinkedElementName   = DescribeElement(li.Element),
                        Suggestion      = SuggestResolution(mep, li.Element, linkedSolid),
                        ClashBounds     = worldBounds,
                        Kind            = ClashKind.Hard,
                        GapFeet         = 0.0,
                    });
                }
                else if (clearanceFt > 0 && gap <= clearanceFt)
                {
                    var hostCentroid = (mepBB.Min + mepBB.Max) * 0.5;
                    var linkedCentroid = (li.TransformedBBox.Min + li.TransformedBBox.Max) * 0.5;
                    // The marker sits midway between the two box centres. For example, centres
                    // (0,0,10) and (0,2,10) give (0,1,10), and the bounds extend ±0.5 ft around
                    // that point.
                    var mid = (hostCentroid + linkedCentroid) * 0.5;

                    var worldBounds = BuildWorldBounds(null, mid, padFt: 0.5);

                    report.Clashes.Add(MakeSoftClash(mep, li, linkedSolid, worldBounds, gap));
                }
            }

            // Room labelling runs only when there is something to label. It is the last step
            // before the final progress report.
            if (report.Clashes.Count > 0)
            {
                p(96, "Resolving room locations…", $"{report.Clashes.Count} clash(es) to label");
                ResolveRooms(report, links);
            }

            p(100, "Detection complete.", $"{report.Clashes.Count} clash(es) found.");
            return report;
        }

        /// <summary>
        /// Look up Room / Space names for every reported clash. Tries each doc
        /// in the scan (host + every loaded link). The clash point lives in
        /// the host model's world coordinates; to read a link's room, the
        /// point is moved into link-local space via the inverse of the instance
        /// transform. Leaves <see cref="ClashResult.RoomLabel"/> empty when
        /// no room/space contains that point.
        /// </summary>
        private void ResolveRooms(ClashReport report, List<RevitLinkInstance> links)
        {
            // Build the doc list: host doc with identity, then each loaded link
            // with the inverse of its world transform.
            var docs = new List<(Document doc, Transform worldToLocal)>();
            // The host document goes first, so a host room or space takes precedence over one
            // found in any link.
            docs.Add((_doc, Transform.Identity));
            foreach (var li in links)
            {
                // Unloaded links have no document and are skipped. Their rooms cannot be read.
                var ld = li.GetLinkDocument();
                if (ld == null) continue;
                Transform w2l;
                try
                {
                    // The inverse of the link's total transform maps host coordinates into the
                    // link. If it is missing or throws, the identity is used, which treats the
                    // link as sharing the host frame.
                    w2l = li.GetTotalTransform()?.Inverse ?? Transform.Identity;
                }
                catch { w2l = Transform.Identity; }
                docs.Add((ld, w2l));
            }

            foreach (var c in report.Clashes)
            {
                // Clashes without a point keep an empty room label.
                if (c.ClashPoint == null) continue;
                foreach (var (doc, w2l) in docs)
                {
                    // The same clash point is mapped into each document in turn. The first
                    // non-empty label wins, and later documents are not checked.
                    var pt = w2l.OfPoint(c.ClashPoint);
                    string label = TryRoomLabel(doc, pt);
                    if (!string.IsNullOrEmpty(label)) { c.RoomLabel = label; break; }
                }
            }
        }

        /// <summary>Try Room then Space at a single point. Returns empty string on miss.</summary>
        private static string TryRoomLabel(Document? doc, XYZ? localPt)
        {
            // Rooms are tried before spaces, and a space label gets a " (Space)" suffix.
            // Exceptions from either lookup count as a miss, so the caller just moves on to the
            // next document.
            if (doc == null || localPt == null) return "";
            try
            {
                var room = doc.GetRoomAtPoint(localPt);
                if (room != null) return FormatSpatial(room);
            }
            catch { /* doc may not be a building doc with rooms */ }
            try
            {
                var space = doc.GetSpaceAtPoint(localPt);
                if (space != null) return FormatSpatial(space) + " (Space)";
            }
            catch { /* MEP space doc may not be active */ }
            return "";
        }

        /// <summary>
        /// Builds the label from the number and name parameters. For example, number "101" and name
        /// "Office" give "101 — Office". If only one is set, that one is returned. If neither is
        /// set, the element's own Name is used.
        /// </summary>
        private static string FormatSpatial(Element spatial)
        {
            string number = "";
            string name = "";
            try
            {
                number = spatial.get_Parameter(BuiltInParameter.ROOM_NUMBER)?.AsString() ?? "";
                name   = spatial.get_Parameter(BuiltInParameter.ROOM_NAME)?.AsString()   ?? "";
            }
            catch { }
            if (string.IsNullOrEmpty(number) && string.IsNullOrEmpty(name))
                return spatial.Name ?? "";
            if (!string.IsNullOrEmpty(number) && !string.IsNullOrEmpty(name))
                return $"{number} — {name}";
            return string.IsNullOrEmpty(number) ? name : number;
        }

        /// <summary>Soft (clearance) clash record — minimum separation below threshold, no geometric touch.</summary>
        private ClashResult MakeSoftClash(
            Element mep,
            LinkedElemInfo li,
            Solid linkedWorld,
            BoundingBoxXYZ bounds,
            double gapFt)
        {
            // The clash point is the centre of the given bounds, the volume is always zero, and a
            // negative gap is reported as zero.
            return new ClashResult
            {
                HostElementId   = mep.Id,
                LinkedElementId = li.Element.Id,
                LinkInstanceId  = li.LinkInstanceId,
                LinkedDocTitle  = li.DocTitle,
                ClashPoint      = (bounds.Min + bounds.Max) * 0.5,
                ClashVolume     = 0,
                HostCategory    = mep.Category?.Name   ?? "MEP",
                LinkedCategory  = li.Element.Category?.Name ?? "Linked",
                HostElementName     = DescribeElement(mep),
                LinkedElementName   = DescribeElement(li.Element),
                Suggestion      = SuggestResolution(mep, li.Element, linkedWorld),
                ClashBounds     = bounds,
                Kind            = ClashKind.Soft,
                GapFeet         = Math.Max(0, gapFt),
            };
        }

        /// <summary>Resolve user-visible category-group names into BuiltIn enums.
        /// Empty/null group list returns the full default set.</summary>
        private static BuiltInCategory[] ResolveCategories(IList<string>? groups)
        {
            // A null or empty group list means every default category.
            if (groups == null || groups.Count == 0)
                return LinkedCategories;

            // Group names are matched after trimming, using the dictionary's default
            // case-sensitive comparer. Unknown names are ignored. The set keeps each category once
            // and in first-seen order, so "flanges" plus "pipe fittings" gives a single
            // OST_PipeFitting.
            var seen = new HashSet<BuiltInCategory>();
            var list = new List<BuiltInCategory>();
            foreach (var g in groups)
            {
                if (string.IsNullOrWhiteSpace(g)) continue;
                if (!CategoryGroups.TryGetValue(g.Trim(), out var cats)) continue;
                foreach (var bic in cats)
                    if (seen.Add(bic)) list.Add(bic);
            }
            return list.ToArray();
        }

        /// <summary>BuildLinkedCache — enumerate elements in each link using the
        /// selected category set, transform each BB into host frame once.</summary>
        private List<LinkedElemInfo> BuildLinkedCache(
            List<RevitLinkInstance> links,
            BuiltInCategory[] categories)
        {
            var result = new List<LinkedElemInfo>();
            // One multi-category filter is built here and reused for every link document.
            var filter = new ElementMulticategoryFilter(categories.ToList());

            foreach (var li in links)
            {
                // Unloaded links are skipped silently here. The warning for them was already added
                // in DetectClashes.
                var linkedDoc = li.GetLinkDocument();
                if (linkedDoc == null) continue;

                // The total transform maps link coordinates into host coordinates. It is stored on
                // each entry so the narrow phase can move that element's solid the same way.
                var t = li.GetTotalTransform();

                foreach (var elem in new FilteredElementCollector(linkedDoc)
                             .WherePasses(filter)
                             .WhereElementIsNotElementType()
                             .ToList())
                {
                    // The element's own box is in link coordinates. Elements without one are
                    // dropped, because they cannot be indexed.
                    var bb = elem.get_BoundingBox(null);
                    if (bb == null) continue;

                    result.Add(new LinkedElemInfo
                    {
                        Element         = elem,
                        Transform       = t,
                        TransformedBBox = TransformBBox(bb, t),
                        DocTitle        = linkedDoc.Title,
                        LinkInstanceId  = li.Id
                    });
                }
            }
            return result;
        }

        /// <summary>
        /// Cache of current-project fabrication pipework/ductwork used as clash targets.
        /// Each entry is a LinkedElemInfo with LinkInstanceId = InvalidElementId and
        /// IsHostDocument = true, so the pre-filter compares them against the host MEP set.
        /// Fab pipework is indexed when pipes are in the active category run, and fab
        /// ductwork when ducts are.
        /// </summary>
        private List<LinkedElemInfo> BuildHostFabPeerCache(BuiltInCategory[] activeCategories)
        {
            var result = new List<LinkedElemInfo>();
            // Fabrication parts are added as targets only when pipes or ducts are among the active
            // categories. Pipework follows OST_PipeCurves and ductwork follows OST_DuctCurves, so
            // selecting only "pipes" indexes only fab pipework.
            if (activeCategories == null || activeCategories.Length == 0) return result;

            var activeCategorySet = new HashSet<BuiltInCategory>(activeCategories);
            var peerCategories = new[]
            {
                (Fab: BuiltInCategory.OST_FabricationPipework, Active: BuiltInCategory.OST_PipeCurves),
                (Fab: BuiltInCategory.OST_FabricationDuctwork, Active: BuiltInCategory.OST_DuctCurves),
            }.Where(pc => activeCategorySet.Contains(pc.Active)).Select(pc => pc.Fab).ToList();
            if (peerCategories.Count == 0) return result;

            var multiFilter = new ElementMulticategoryFilter(peerCategories);
            var hostMepCol = new FilteredElementCollector(_doc)
                .WherePasses(multiFilter)
                .WhereElementIsNotElementType()
                .ToList();

            foreach (var elem in hostMepCol)
            {
                var bb = elem.get_BoundingBox(null);
                if (bb is null) continue;
                // These elements are already in the host frame, so the transform is the identity
                // and the box is stored as-is. The InvalidElementId link id together with
                // IsHostDocument marks them as current-project targets.
                result.Add(new LinkedElemInfo
                {
                    Element         = elem,
                    Transform       = Transform.Identity,
                    TransformedBBox = bb,
                    DocTitle        = "Current Project",
                    LinkInstanceId  = ElementId.InvalidElementId,
                    IsHostDocument  = true
                });
            }
            return result;
        }

        /// <summary>Host-peer targets only pair a fab pipe with a fab duct (each pair once).
        /// Linked targets are never skipped here.</summary>
        private static bool ShouldSkipHostPeerCandidate(
            Element mep,
            LinkedElemInfo target,
            HashSet<string> seenPairs)
        {
            // Entries missing an element are always skipped.
            if (mep == null || target?.Element == null) return true;
            // Linked targets always pass this check. Pair rules below apply only to
            // current-project targets.
            if (!target.IsHostDocument) return false;

            long mepId = mep.Id.Value;
            long hostId = target.Element.Id.Value;
            // An element is never compared with itself when it appears in both the host list and
            // the target cache.
            if (mepId == hostId) return true;

            long mepCat = mep.Category?.Id?.Value ?? 0;
            long hostCat = target.Element.Category?.Id?.Value ?? 0;
            // Both sides must be fab pipework or fab ductwork. A host element from any other
            // category is never paired with a current-project target.
            if (!IsFabPipeOrDuct(mepCat) || !IsFabPipeOrDuct(hostCat)) return true;
            if (mepCat == hostCat) return true; // pipe↔pipe / duct↔duct

            // The key orders the two ids, so the pairs (5, 9) and (9, 5) both give "5|9".
            // HashSet.Add returns false on the second sighting, which skips that pair.
            long lowId = Math.Min(mepId, hostId);
            long highId = Math.Max(mepId, hostId);
            string pairKey = lowId + "|" + highId;
            return seenPairs != null && !seenPairs.Add(pairKey);
        }

        /// <summary>
        /// Compares the raw category id value with the enum value cast to long. For built-in
        /// categories the category id value equals the enum value.
        /// </summary>
        private static bool IsFabPipeOrDuct(long categoryId)
            => categoryId == (long)BuiltInCategory.OST_FabricationPipework
            || categoryId == (long)BuiltInCategory.OST_FabricationDuctwork;

        /// <summary>
        /// Transforms all eight corners and takes the per-axis minimum and maximum. The result is
        /// an axis-aligned box in the target frame that encloses the transformed box. When the
        /// transform includes a rotation, it can be larger than the element itself.
        /// </summary>
        private static BoundingBoxXYZ? TransformBBox(BoundingBoxXYZ bb, Transform t)
        {
            if (bb is null) return null;
            var corners = new[]
            {
                new XYZ(bb.Min.X, bb.Min.Y, bb.Min.Z), new XYZ(bb.Max.X, bb.Min.Y, bb.Min.Z),
                new XYZ(bb.Min.X, bb.Max.Y, bb.Min.Z), new XYZ(bb.Max.X, bb.Max.Y, bb.Min.Z),
                new XYZ(bb.Min.X, bb.Min.Y, bb.Max.Z), new XYZ(bb.Max.X, bb.Min.Y, bb.Max.Z),
                new XYZ(bb.Min.X, bb.Max.Y, bb.Max.Z), new XYZ(bb.Max.X, bb.Max.Y, bb.Max.Z),
            };
            double mnX = double.PositiveInfinity, mnY = double.PositiveInfinity, mnZ = double.PositiveInfinity;
            double mxX = double.NegativeInfinity, mxY = double.NegativeInfinity, mxZ = double.NegativeInfinity;
            foreach (var c in corners)
            {
                var p = t.OfPoint(c);
                if (p.X < mnX) mnX = p.X; if (p.X > mxX) mxX = p.X;
                if (p.Y < mnY) mnY = p.Y; if (p.Y > mxY) mxY = p.Y;
                if (p.Z < mnZ) mnZ = p.Z; if (p.Z > mxZ) mxZ = p.Z;
            }
            return new BoundingBoxXYZ { Min = new XYZ(mnX, mnY, mnZ), Max = new XYZ(mxX, mxY, mxZ) };
        }

        private static bool BBoxOverlap(BoundingBoxXYZ? a, BoundingBoxXYZ? b)
            => a is not null && b is not null
            && a.Min.X <= b.Max.X && a.Max.X >= b.Min.X
            && a.Min.Y <= b.Max.Y && a.Max.Y >= b.Min.Y
            && a.Min.Z <= b.Max.Z && a.Max.Z >= b.Min.Z;

        /// <summary>
        /// Returns the shared region per axis. For example, X ranges [0,2] and [1,3] give [1,2].
        /// Boxes that only touch give a zero-thickness box rather than null.
        /// </summary>
        private static BoundingBoxXYZ? AabbIntersect(BoundingBoxXYZ? a, BoundingBoxXYZ? b)
        {
            if (a is null || b is null) return null;
            double mnX = Math.Max(a.Min.X, b.Min.X), mnY = Math.Max(a.Min.Y, b.Min.Y), mnZ = Math.Max(a.Min.Z, b.Min.Z);
            double mxX = Math.Min(a.Max.X, b.Max.X), mxY = Math.Min(a.Max.Y, b.Max.Y), mxZ = Math.Min(a.Max.Z, b.Max.Z);
            if (mxX < mnX || mxY < mnY || mxZ < mnZ) return null;
            return new BoundingBoxXYZ { Min = new XYZ(mnX, mnY, mnZ), Max = new XYZ(mxX, mxY, mxZ) };
        }

        /// <summary>Euclidean distance between two AABBs (0 if they overlap).
        /// Used for the soft-clash clearance test before the expensive solid intersect.</summary>
        private static double BBoxGap(BoundingBoxXYZ? a, BoundingBoxXYZ? b)
        {
            // A missing box gives infinity, so such a pair can never fall within clearance. For
            // example, gaps of 3 on X, 4 on Y and 0 on Z give 5.
            if (a is null || b is null) return double.PositiveInfinity;
            double dx = AxisGap(a.Min.X, a.Max.X, b.Min.X, b.Max.X);
            double dy = AxisGap(a.Min.Y, a.Max.Y, b.Min.Y, b.Max.Y);
            double dz = AxisGap(a.Min.Z, a.Max.Z, b.Min.Z, b.Max.Z);
            return Math.Sqrt(dx * dx + dy * dy + dz * dz);
        }

        /// <summary>
        /// The distance between two intervals along one axis. Overlapping or touching intervals
        /// give 0.
        /// </summary>
        private static double AxisGap(double aMin, double aMax, double bMin, double bMax)
        {
            if (aMax < bMin) return bMin - aMax;
            if (bMax < aMin) return aMin - bMax;
            return 0.0;
        }

        /// <summary>Return an axis-aligned BB in world coords for the given bb.
        /// If the BB carries an identity transform, the bb is returned as-is.</summary>
        private static BoundingBoxXYZ? ToWorldAabb(BoundingBoxXYZ bb)
        {
            // Solid boxes carry their own transform, and this applies it. A box with an identity
            // transform is returned as the same instance, without a copy.
            if (bb is null) return null;
            var t = bb.Transform ?? Transform.Identity;
            if (t.IsIdentity) return bb;

            var min = bb.Min; var max = bb.Max;
            var corners = new[]
            {
                new XYZ(min.X, min.Y, min.Z), new XYZ(max.X, min.Y, min.Z),
                new XYZ(min.X, max.Y, min.Z), new XYZ(min.X, min.Y, max.Z),
                new XYZ(max.X, max.Y, min.Z), new XYZ(max.X, min.Y, max.Z),
                new XYZ(min.X, max.Y, max.Z), new XYZ(max.X, max.Y, max.Z),
            };
            double mnX = double.MaxValue, mnY = double.MaxValue, mnZ = double.MaxValue;
            double mxX = double.MinValue, mxY = double.MinValue, mxZ = double.MinValue;
            foreach (var c in corners)
            {
                var p = t.OfPoint(c);
                mnX = Math.Min(mnX, p.X); mnY = Math.Min(mnY, p.Y); mnZ = Math.Min(mnZ, p.Z);
                mxX = Math.Max(mxX, p.X); mxY = Math.Max(mxY, p.Y); mxZ = Math.Max(mxZ, p.Z);
            }
            return new BoundingBoxXYZ { Min = new XYZ(mnX, mnY, mnZ), Max = new XYZ(mxX, mxY, mxZ) };
        }

        private string SuggestResolution(Element mep, Element linked, Solid linkedSolid)
        {
            // Compares four move distances, up and down along Z and left and right along X, each
            // with a 0.25 ft pad. For example, target Z [10,11] and host Z [10.5,11.2] give up
            // 0.75 ft and down 1.45 ft, so the result is "Offset UP 9.0"". On a tie the order is
            // up, down, left, right.
            var linkedAabb = ToWorldAabb(linkedSolid.GetBoundingBox());
            var mepAabb    = ToWorldAabb(mep.get_BoundingBox(null));
            // This fallback text has no number and no direction word. ParseSuggestion therefore
            // turns it into a 0.25 ft upward move.
            if (linkedAabb is null || mepAabb is null) return "Manual reroute required.";

            double padFt  = 0.25;
            double upNeed = linkedAabb.Max.Z - mepAabb.Min.Z + padFt;
            double dnNeed = mepAabb.Max.Z - linkedAabb.Min.Z + padFt;
            double ltNeed = mepAabb.Max.X - linkedAabb.Min.X + padFt;
            double rtNeed = linkedAabb.Max.X - mepAabb.Min.X + padFt;

            double best = Math.Min(Math.Min(upNeed, dnNeed), Math.Min(ltNeed, rtNeed));
            if (best == upNeed) return $"Offset UP {upNeed * 12:F1}\"";
            if (best == dnNeed) return $"Offset DOWN {dnNeed * 12:F1}\"";
            if (best == ltNeed) return $"Offset LEFT {ltNeed * 12:F1}\"";
            return $"Offset RIGHT {rtNeed * 12:F1}\"";
        }

        // ────────────────────────────────────────────────────────────────
        //  AUTO‑RESOLVE  (transactions owned by caller)
        // ────────────────────────────────────────────────────────────────
        public int AutoOffset(IList<ClashResult> clashes)
        {
            // Skips resolved clashes and host elements that no longer exist. Each remaining host
            // element moves by the vector parsed from its suggestion text. A clash is marked
            // resolved only after a successful move, and the count returned is the number of
            // elements moved.
            int count = 0;
            foreach (var clash in clashes)
            {
                if (clash.IsResolved) continue;
                var elem = _doc.GetElement(clash.HostElementId);
                if (elem is null) continue;
                var offsetVec = ParseSuggestion(clash.Suggestion);
                if (offsetVec is null || offsetVec.IsZeroLength()) continue;
                try
                {
                    ElementTransformUtils.MoveElement(_doc, elem.Id, offsetVec);
                    clash.IsResolved = true;
                    count++;
                }
                catch { /* skip immovable elements */ }
            }
            return count;
        }

        /// <summary>
        /// Every unresolved clash whose host is a point-based family instance is rotated 90° about
        /// a vertical axis through its location point. Line-based elements, such as pipes, have no
        /// LocationPoint and are left alone.
        /// </summary>
        public int AutoRotateFittings(IList<ClashResult> clashes)
        {
            int count = 0;
            foreach (var clash in clashes)
            {
                if (clash.IsResolved) continue;
                if (_doc.GetElement(clash.HostElementId) is not FamilyInstance fi) continue;
                try
                {
                    var lp = fi.Location as LocationPoint;
                    if (lp is null) continue;
                    const double rot90 = Math.PI / 2.0;
                    lp.Rotate(Line.CreateBound(lp.Point, lp.Point + XYZ.BasisZ), rot90);
                    clash.IsResolved = true;
                    count++;
                }
                catch { /* skip immovable elements */ }
            }
            return count;
        }

        /// <summary>
        /// Returns null when the boolean operation throws. DetectClashes then treats the
        /// intersection volume as zero.
        /// </summary>
        private static Solid? TryIntersect(Solid a, Solid b)
        {
            try
            {
                return BooleanOperationsUtils.ExecuteBooleanOperation(
                    a, b, BooleanOperationsType.Intersect);
            }
            catch { return null; }
        }

        /// <summary>Build a padded AABB around (intersection box | centre).</summary>
        private static BoundingBoxXYZ BuildWorldBounds(
            BoundingBoxXYZ? interBB, XYZ? centre, double padFt)
        {
            // Pads the intersection box, or a point when there is no box, on every side. For
            // example, centre (1,2,3) with a 0.5 ft pad gives (0.5,1.5,2.5) to (1.5,2.5,3.5). A
            // null centre falls back to the origin.
            var pad = new XYZ(padFt, padFt, padFt);
            XYZ lo, hi;
            if (interBB is not null)
            {
                lo = interBB.Min - pad;
                hi = interBB.Max + pad;
            }
            else
            {
                var c = centre ?? XYZ.Zero;
                lo = c - pad;
                hi = c + pad;
            }
            return new BoundingBoxXYZ { Min = lo, Max = hi };
        }

        /// <summary>Describes an element as "Family : Type  ·  Name" so the user can tell
        /// what is clashing without clicking through to Revit first.</summary>
        private static string DescribeElement(Element? e)
        {
            // A null element shows as a dash. The type label is "Family : Type" when the element's
            // type resolves, and the result joins it with the element name using "  ·  ". If only
            // one part exists, that part is returned alone.
            if (e == null) return "—";
            string typeLabel = "";
            try
            {
                var tid = e.GetTypeId();
                if (tid != null && tid != ElementId.InvalidElementId
                    && e.Document.GetElement(tid) is ElementType et)
                    typeLabel = et.FamilyName + " : " + et.Name;
            }
            catch { /* not every element has a reachable type */ }
            string inst = e.Name ?? "";
            if (string.IsNullOrEmpty(typeLabel)) return inst;
            if (string.IsNullOrEmpty(inst))      return typeLabel;
            return typeLabel + "  ·  " + inst;
        }

        /// <summary>Parse strings like "Offset UP 3.2\"" into a translation XYZ.</summary>
        private static XYZ? ParseSuggestion(string? suggestion)
        {
            // The text is upper-cased, and the first space-separated token that parses as a
            // number, after trimming the inch mark, gives the inches. For example, "Offset UP
            // 9.0"" gives 9.0 in, or 0.75 ft, and so (0,0,0.75).
            if (string.IsNullOrEmpty(suggestion)) return null;
            suggestion = suggestion.ToUpper();

            double inches = 0;
            foreach (var token in suggestion.Split(' '))
            {
                if (double.TryParse(token.TrimEnd('"'), out double v)) { inches = v; break; }
            }

            double feet = inches / 12.0;
            // Values under 0.01 ft, including the case where no number is found, are replaced by a
            // 0.25 ft move.
            if (feet < 0.01) feet = 0.25;

            // Directions are checked in the order UP, DOWN, LEFT, RIGHT. Left and right move along
            // X only. Text with no direction word moves the element up.
            if (suggestion.Contains("UP"))    return new XYZ(0, 0,  feet);
            if (suggestion.Contains("DOWN"))  return new XYZ(0, 0, -feet);
            if (suggestion.Contains("LEFT"))  return new XYZ(-feet, 0, 0);
            if (suggestion.Contains("RIGHT")) return new XYZ( feet, 0, 0);
            return new XYZ(0, 0, feet);
        }

        // ────────────────────────────────────────────────────────────────
        //  Spatial index for linked/current-project targets
        // ────────────────────────────────────────────────────────────────
        private sealed class LinkedElemInfo
        {
            public Element   Element         { get; set; } = null!;
            /// <summary>
            /// Maps the element's own coordinates into the host frame. It is the link's total
            /// transform for linked elements and the identity for current-project targets.
            /// </summary>
            public Transform Transform       { get; set; } = null!;
            /// <summary>
            /// Box in host coordinates, used both for grid placement and for every gap and overlap
            /// test.
            /// </summary>
            public BoundingBoxXYZ? TransformedBBox { get; set; }
            public string    DocTitle         { get; set; } = "";
            /// <summary>
            /// The link instance that holds the element. For current-project targets it is
            /// InvalidElementId.
            /// </summary>
            public ElementId LinkInstanceId   { get; set; } = null!;
            /// <summary>True = current-project fab element used as a comparison target
            /// alongside linked geometry.</summary>
            public bool IsHostDocument { get; set; }
        }

        /// <summary>
        /// Uniform 3D grid over target boxes. Each item index is stored in every cell its box
        /// touches, so Query returns every item in the scanned cells, including ones farther away
        /// than the clearance. Callers must re-test the box gap.
        /// </summary>
        private sealed class LinkedGridIndex
        {
            /// <summary>
            /// Maps a packed cell key to the indices of the items in that cell. Indices point into
            /// _items, so the item list must not be reordered after construction.
            /// </summary>
            private readonly Dictionary<long, List<int>> _cells = new();
            private readonly List<LinkedElemInfo> _items;
            private readonly double _cellSize;

            public LinkedGridIndex(List<LinkedElemInfo> items, double cellSize)
            {
                _items    = items;
                // The cell size is clamped to at least 1 ft, which limits the number of cells that
                // one large box can occupy.
                _cellSize = Math.Max(1.0, cellSize);
                for (int i = 0; i < _items.Count; i++)
                {
                    var bb = _items[i].TransformedBBox;
                    if (bb is null) continue;
                    AddToCells(i, bb);
                }
            }

            /// <summary>
            /// Widens the query box by the clearance and visits every overlapped cell. For example,
            /// X [15,17] with a 1 ft expansion and 16 ft cells covers cells floor(14/16)=0 to
            /// floor(18/16)=1. Results are yielded lazily.
            /// </summary>
            public IEnumerable<LinkedElemInfo> Query(BoundingBoxXYZ q, double expand)
            {
                if (q is null) yield break;
                int x0 = CellIdx(q.Min.X - expand), x1 = CellIdx(q.Max.X + expand);
                int y0 = CellIdx(q.Min.Y - expand), y1 = CellIdx(q.Max.Y + expand);
                int z0 = CellIdx(q.Min.Z - expand), z1 = CellIdx(q.Max.Z + expand);

                // Items that span several cells would otherwise be returned once per cell. This
                // set makes each item appear once per query.
                var seen = new HashSet<int>();
                for (int x = x0; x <= x1; x++)
                for (int y = y0; y <= y1; y++)
                for (int z = z0; z <= z1; z++)
                {
                    if (!_cells.TryGetValue(PackKey(x, y, z), out var bucket)) continue;
                    foreach (var idx in bucket)
                        if (seen.Add(idx))
                            yield return _items[idx];
                }
            }

            /// <summary>
            /// A box touching a cell boundary is also stored in the neighbouring cell, because
            /// floor puts boundary values in the higher cell.
            /// </summary>
            private void AddToCells(int itemIndex, BoundingBoxXYZ bb)
            {
                int x0 = CellIdx(bb.Min.X), x1 = CellIdx(bb.Max.X);
                int y0 = CellIdx(bb.Min.Y), y1 = CellIdx(bb.Max.Y);
                int z0 = CellIdx(bb.Min.Z), z1 = CellIdx(bb.Max.Z);
                for (int x = x0; x <= x1; x++)
                for (int y = y0; y <= y1; y++)
                for (int z = z0; z <= z1; z++)
                {
                    long key = PackKey(x, y, z);
                    if (!_cells.TryGetValue(key, out var bucket))
                    {
                        bucket = new List<int>();
                        _cells[key] = bucket;
                    }
                    bucket.Add(itemIndex);
                }
            }

            private int CellIdx(double v)
            {
                // NaN or infinite coordinates map to cell 0, so a malformed box cannot produce an
                // unbounded loop range.
                if (double.IsNaN(v) || double.IsInfinity(v)) return 0;
                return (int)Math.Floor(v / _cellSize);
            }

            // 21-bit signed components packed into a 63-bit long key.
            private static long PackKey(int x, int y, int z)
            {
                // Masking keeps the low 21 bits of each two's-complement index, so -1 becomes
                // 0x1FFFFF. The three masked values then occupy bits 42–62, 21–41 and 0–20.
                long ux = x & 0x1FFFFF;
                long uy = y & 0x1FFFFF;
                long uz = z & 0x1FFFFF;
                return (ux << 42) | (uy << 21) | uz;
            }
        }
    }
}
