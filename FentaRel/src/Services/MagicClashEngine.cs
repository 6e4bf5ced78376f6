/*
 * Finds fabrication parts that collide with, or come too close to, structural framing and columns,
 * ceilings, or other parts in the same list, and reports each hit as a MagicIssue. DetectClashes
 * first fills three per-call dictionaries with each part's bounding box, first solid and connector
 * state. It then queries the document, for every part, for candidates inside the part's box grown
 * by the relevant clearance, and passes each candidate to ElementsClash. A confirmed clash is an
 * Error when the two solids share volume and a Warning otherwise; whether it may be auto-fixed
 * depends on the part's connectors and on the shape of the box overlap. The caches are set to null
 * in a finally block, so they hold values only while DetectClashes runs, and all distances are
 * compared in feet after converting the inch clearances from the settings.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Structure;
using FentaRel.Models;

namespace FentaRel.Services
{
    /// <summary>
    /// Detects clashes between fabrication parts and structural elements / ceilings / other parts.
    ///
    /// This version:
    /// - Pre-computes bounding boxes for each part ONCE (cached in dictionary)
    /// - Pre-computes Solid for each part ONCE (cached in dictionary)
    /// - Pre-computes connector state for each part ONCE (cached in dictionary)
    /// - Uses integer-based pair key (element id pair packed into a long) instead of string
    ///
    /// Return semantics: Returns IList<MagicIssue>; never returns null. Failures on a single
    /// element or part are skipped; an engine-level failure returns the issues found so far.
    /// </summary>
    public class MagicClashEngine
    {
        /// <summary>
        /// Document searched for structural elements and ceilings near each part.
        /// </summary>
        private readonly Document _doc;
        private readonly ClashResolutionSettings _cfg;
        /// <summary>
        /// Settings give clearances in inches while Revit geometry is in feet, so each clearance is
        /// multiplied by this; 2 inches becomes 2/12 ≈ 0.167 ft.
        /// </summary>
        private const double InchesToFeet = 1.0 / 12.0;

        // v2.7.50 caches — initialized per DetectClashes call to avoid leak across calls.
        private Dictionary<long, BoundingBoxXYZ> _bboxCache;
        /// <summary>
        /// Keyed by ElemKey of the part id; holds null for parts whose geometry could not be read
        /// or had no solid with volume.
        /// </summary>
        private Dictionary<long, Solid> _solidCache;
        /// <summary>
        /// True when at least one connector of the part is joined to something; read by
        /// IsSafeAutoFix through GetCachedHasLiveConnectors.
        /// </summary>
        private Dictionary<long, bool> _hasLiveConnectorsCache;

        /// <summary>
        /// A document is required; null settings fall back to a new ClashResolutionSettings with
        /// its own default clearances.
        /// </summary>
        public MagicClashEngine(Document doc, ClashResolutionSettings cfg)
        {
            if (doc == null) throw new ArgumentNullException("doc");
            _doc = doc;
            _cfg = cfg ?? new ClashResolutionSettings();
        }

        /// <summary>
        /// Returns the issues found for every part, never null, and empty when parts is null or
        /// empty. A part-to-part clash is reported once per pair, under whichever part comes first
        /// in the list.
        /// </summary>
        public IList<MagicIssue> DetectClashes(IList<FabricationPart> parts)
        {
            var issues = new List<MagicIssue>();

            try
            {
                // Returning here skips the pre-pass; the finally block still sets the cache fields
                // to null.
                if (parts == null || parts.Count == 0) return issues;

                // Each clearance is converted to feet once, for growing the part's bounding box in
                // the candidate queries below; ElementsClash takes the inch values and converts
                // them itself.
                double clearanceStructFt = _cfg.ClearanceToStructureInches * InchesToFeet;
                double clearanceCeilingFt = _cfg.ClearanceToCeilingInches * InchesToFeet;
                double clearanceDuctFt = _cfg.ClearanceToOtherDuctsInches * InchesToFeet;

                // Pre-compute caches ONCE
                PrecomputePartGeom(parts);

                // Track checked pairs using hash-based integer key instead of string
                var checkedPairs = new HashSet<long>();

                // A null entry yields a null cached box and is skipped on the next lines.
                foreach (var part in parts)
                {
                    try
                    {
                        var partBbox = GetCachedBBox(part);
                        // A part without a bounding box cannot be placed, so no check of any kind
                        // is made for it.
                        if (partBbox == null) continue;

                        // May be null; then every clash for this part is graded as a clearance
                        // Warning, since a hard clash needs a solid.
                        var partSolid = GetCachedSolid(part);
                        // Read once per part and reused for every structural and ceiling candidate
                        // when deciding CanAutoFix.
                        bool hasLiveConnectors = GetCachedHasLiveConnectors(part);

                        // --- Structure clash check ---
                        var nearby = GetNearbyStructure(ExpandBBox(partBbox, clearanceStructFt));
                        // Candidates are framing and columns whose boxes meet the part's box grown
                        // by the structural clearance; ElementsClash then applies the finer
                        // geometry test.
                        foreach (var elem in nearby)
                        {
                            try
                            {
                                if (!ElementsClash(part, elem, _cfg.ClearanceToStructureInches)) continue;

                                // Hard means the Boolean intersection of the two solids has more
                                // than 1e-9 cubic feet of volume; anything that passed
                                // ElementsClash without that is a clearance violation.
                                bool hard = partSolid != null && HardClash(partSolid, elem);
                                // The issue location is halfway between the two box centres and
                                // its Z is printed as the elevation; a part centred at Z 10 and a
                                // beam centred at Z 12 give 11'-0".
                                var locPoint = MidpointOfBBoxes(partBbox, elem.get_BoundingBox(null));
                                double elevFt = locPoint?.Z ?? 0;

                                // The ceiling block below builds an issue of the same shape; only
                                // the target label and the fix text differ.
                                issues.Add(new MagicIssue
                                {
                                    ElementId = part.Id,
                                    ElementDescription = BuildDescription(part),
                                    IssueType = MagicIssueType.Clash,
                                    Severity = hard ? MagicIssueSeverity.Error : MagicIssueSeverity.Warning,
                                    Description = FormatClashDescription(
                                        hard ? "Hard clash" : "Clearance violation",
                                        "structural element",
                                        elem,
                                        elevFt),
                                    SuggestedFix = hard
                                        ? "Reroute to clear structural element."
                                        : "Maintain at least " + _cfg.ClearanceToStructureInches + "\" clearance to structural elements.",
                                    Location = locPoint,
                                    CanAutoFix = IsSafeAutoFix(part, elem, hasLiveConnectors)
                                });
                            }
                            catch (Exception)
                            {
                                // Skip individual element on error
                            }
                        }

                        // --- Ceiling clash check ---
                        var nearbyCeilings = GetNearbyCeilings(ExpandBBox(partBbox, clearanceCeilingFt));
                        // Ceilings are gathered with the ceiling clearance and tested the same way
                        // as structure.
                        foreach (var elem in nearbyCeilings)
                        {
                            try
                            {
                                if (!ElementsClash(part, elem, _cfg.ClearanceToCeilingInches)) continue;

                                bool hard = partSolid != null && HardClash(partSolid, elem);
                                var locPoint = MidpointOfBBoxes(partBbox, elem.get_BoundingBox(null));
                                double elevFt = locPoint?.Z ?? 0;

                                issues.Add(new MagicIssue
                                {
                                    ElementId = part.Id,
                                    ElementDescription = BuildDescription(part),
                                    IssueType = MagicIssueType.Clash,
                                    Severity = hard ? MagicIssueSeverity.Error : MagicIssueSeverity.Warning,
                                    Description = FormatClashDescription(
                                        hard ? "Hard clash" : "Clearance violation",
                                        "ceiling",
                                        elem,
                                        elevFt),
                                    SuggestedFix = hard
                                        ? "Lower part or adjust ceiling to resolve penetration."
                                        : "Maintain at least " + _cfg.ClearanceToCeilingInches + "\" clearance to ceilings.",
                                    Location = locPoint,
                                    CanAutoFix = IsSafeAutoFix(part, elem, hasLiveConnectors)
                                });
                            }
                            catch (Exception)
                            {
                                // Skip individual element on error
                            }
                        }

                        // --- Part-to-other-part clash check ---
                        var partExpandedBbox = ExpandBBox(partBbox, clearanceDuctFt);
                        // Walks the whole list rather than only later parts, so each pair is met
                        // from both sides; checkedPairs stops a clashing pair being reported
                        // twice, while a pair that does not clash is tested again from the other
                        // side.
                        for (int j = 0, n = parts.Count; j < n; j++)
                        {
                            var other = parts[j];
                            try
                            {
                                // A part is never tested against itself.
                                if (other.Id == part.Id) continue;

                                // The key is the same whichever part comes first, because
                                // MakePairKey sorts the ids.
                                long pairKey = MakePairKey(part.Id, other.Id);
                                if (checkedPairs.Contains(pairKey)) continue;

                                var otherBbox = GetCachedBBox(other);
                                if (otherBbox == null) continue;

                                // CHEAP reject first — bbox overlap test avoids solid work
                                if (!BBoxesOverlap(partExpandedBbox, otherBbox)) continue;
                                if (!ElementsClash(part, other, _cfg.ClearanceToOtherDuctsInches)) continue;

                                // Added only once a clash is confirmed, so the skip above hides
                                // only pairs already reported.
                                checkedPairs.Add(pairKey);

                                // HardClash rebuilds the other part's solid from its geometry
                                // rather than taking it from the cache.
                                bool hard = partSolid != null && HardClash(partSolid, other);
                                // Uses the cached box of the other part, whereas the structure and
                                // ceiling checks read the target's box again.
                                var locPoint = MidpointOfBBoxes(partBbox, otherBbox);
                                double elevFt = locPoint?.Z ?? 0;

                                // CanAutoFix is always false for part-to-part clashes, whatever
                                // the connectors.
                                issues.Add(new MagicIssue
                                {
                                    ElementId = part.Id,
                                    ElementDescription = BuildDescription(part),
                                    IssueType = MagicIssueType.Clash,
                                    Severity = hard ? MagicIssueSeverity.Error : MagicIssueSeverity.Warning,
                                    Description = FormatClashDescription(
                                        hard ? "Hard clash" : "Clearance violation",
                                        ClassifyPart(other),
                                        other,
                                        elevFt),
                                    SuggestedFix = hard
                                        ? "Reroute one of the conflicting parts."
                                        : "Maintain at least " + _cfg.ClearanceToOtherDuctsInches + "\" clearance between parts.",
                                    Location = locPoint,
                                    CanAutoFix = false
                                });
                            }
                            catch (Exception)
                            {
                                // Skip individual element on error
                            }
                        }
                    }
                    catch (Exception)
                    {
                        // Skip individual part on error
                    }
                }
            }
            catch (Exception)
            {
                // Swallow engine-level failure and return the issues found so far.
            }
            finally
            {
                // Runs on every exit, including the early return and exceptions, so a later call
                // to the GetCached helpers outside DetectClashes returns null or false instead of
                // values from this run.
                _bboxCache = null;
                _solidCache = null;
                _hasLiveConnectorsCache = null;
            }

            return issues;
        }

        // ------------------------------------------------------------------
        // CACHE PRE-PASS — compute bbox, solid, connector state ONCE per element
        // ------------------------------------------------------------------

        private void PrecomputePartGeom(IList<FabricationPart> parts)
        {
            // A fresh dictionary per call means entries from an earlier call never survive;
            // capacity is the part count.
            _bboxCache = new Dictionary<long, BoundingBoxXYZ>(parts.Count);
            _solidCache = new Dictionary<long, Solid>(parts.Count);
            _hasLiveConnectorsCache = new Dictionary<long, bool>(parts.Count);

            foreach (var part in parts)
            {
                if (part == null) continue;
                // Each value below is read in its own try, so one failure stores null or false for
                // that part instead of ending the pre-pass; parts sharing an id share one entry,
                // the last write winning.
                long k = ElemKey(part.Id);
                // bbox
                try { _bboxCache[k] = part.get_BoundingBox(null); }
                catch { _bboxCache[k] = null; }

                // solid
                try { _solidCache[k] = GetSolid(part); }
                catch { _solidCache[k] = null; }

                // connectors
                try { _hasLiveConnectorsCache[k] = HasAnyConnectedConnector(part); }
                catch { _hasLiveConnectorsCache[k] = false; }
            }
        }

        /// <summary>
        /// Returns null whenever the cache is not built, and reads the box live for a part the
        /// pre-pass never saw.
        /// </summary>
        private BoundingBoxXYZ GetCachedBBox(FabricationPart p)
        {
            if (p == null || _bboxCache == null) return null;
            BoundingBoxXYZ b;
            if (!_bboxCache.TryGetValue(ElemKey(p.Id), out b))
                return p.get_BoundingBox(null);
            return b;
        }

        /// <summary>
        /// Same pattern as GetCachedBBox: null outside a DetectClashes call, a live GetSolid on a
        /// cache miss.
        /// </summary>
        private Solid GetCachedSolid(FabricationPart p)
        {
            if (p == null || _solidCache == null) return null;
            Solid s;
            if (!_solidCache.TryGetValue(ElemKey(p.Id), out s))
                return GetSolid(p);
            return s;
        }

        /// <summary>
        /// False outside a DetectClashes call; a miss scans the connectors live.
        /// </summary>
        private bool GetCachedHasLiveConnectors(FabricationPart p)
        {
            if (p == null || _hasLiveConnectorsCache == null) return false;
            bool c;
            if (!_hasLiveConnectorsCache.TryGetValue(ElemKey(p.Id), out c))
                return HasAnyConnectedConnector(p);
            return c;
        }

        /// <summary>
        /// Version-tolerant ElementId value — reads Value (long) where available,
        /// otherwise IntegerValue (int). Uses reflection.
        /// </summary>
        private static long ElemKey(ElementId id)
        {
            // A null id maps to 0, the same key a failed read produces.
            if (id == null) return 0L;
            try
            {
                // Reflection lets this work whether ElementId exposes a long Value or only an int
                // IntegerValue; Value is tried first.
                var prop = typeof(ElementId).GetProperty("Value");
                if (prop != null)
                {
                    var v = prop.GetValue(id);
                    // Convert.ToInt64 widens either an int or a long.
                    return v != null ? Convert.ToInt64(v) : 0L;
                }
            }
            catch { }

            try
            {
                var prop = typeof(ElementId).GetProperty("IntegerValue");
                if (prop != null)
                {
                    var v = prop.GetValue(id);
                    return v != null ? Convert.ToInt64(v) : 0L;
                }
            }
            catch { }
            // Reached only when neither property exists or both reads throw.
            return 0L;
        }

        /// <summary>
        /// Fast hash for ElementId pair — uses sorted int arithmetic instead of string concat.
        /// </summary>
        private static long MakePairKey(ElementId a, ElementId b)
        {
            long ai = ElemKey(a);
            long bi = ElemKey(b);
            long lo = Math.Min(ai, bi);
            long hi = Math.Max(ai, bi);
            // The smaller id goes into the upper 32 bits and is XORed with the larger, so (5, 3)
            // and (3, 5) both give (3 << 32) ^ 5 = 12884901893.
            return (lo << 32) ^ hi;
        }

        /// <summary>
        /// True as soon as one connector reports IsConnected; a part with no connector manager, or
        /// an error while reading it, counts as not connected.
        /// </summary>
        private static bool HasAnyConnectedConnector(FabricationPart part)
        {
            try
            {
                var mgr = part?.ConnectorManager;
                if (mgr == null) return false;
                foreach (Connector c in mgr.Connectors)
                {
                    // A connector that throws is skipped and the scan goes on with the next one.
                    try { if (c != null && c.IsConnected) return true; }
                    catch { }
                }
            }
            catch { }
            return false;
        }

        /// <summary>
        /// A part with any joined connector is never auto-fixable; otherwise the answer comes from
        /// the box-shape test in IsSimpleElevationClash.
        /// </summary>
        private static bool IsSafeAutoFix(Element a, Element b, bool partHasLiveConnectors)
        {
            if (partHasLiveConnectors) return false;
            return IsSimpleElevationClash(a, b);
        }

        /// <summary>
        /// Maps the part's category to a short label for the clash text: pipe, duct, containment or
        /// hanger, and "fab part" for any other category, a missing category or an error.
        /// </summary>
        private static string ClassifyPart(FabricationPart p)
        {
            try
            {
                var cat = p?.Category;
                if (cat == null) return "fab part";
                // Compares the long Value of the category id with each built-in category cast to
                // long.
                long catId = cat.Id.Value;
                if (catId == (long)BuiltInCategory.OST_FabricationPipework) return "pipe";
                if (catId == (long)BuiltInCategory.OST_FabricationDuctwork) return "duct";
                if (catId == (long)BuiltInCategory.OST_FabricationContainment) return "containment";
                if (catId == (long)BuiltInCategory.OST_FabricationHangers) return "hanger";
            }
            catch { }
            return "fab part";
        }

        // ------------------------------------------------------------------
        // HELPERS — accept pre-computed bbox
        // ------------------------------------------------------------------

        private IList<Element> GetNearbyStructure(BoundingBoxXYZ bbox)
        {
            // Any failure while collecting returns an empty list, so the part simply gets no
            // structural checks.
            var list = new List<Element>();
            try
            {
                // The outline is padded slightly so elements just touching the grown box are still
                // returned.
                var outline = OutlineFromBBox(bbox);
                var filter = new BoundingBoxIntersectsFilter(outline);
                var collector = new FilteredElementCollector(_doc)
                    .WherePasses(filter)
                    .WhereElementIsNotElementType();

                // Only framing and columns count as structure here; other structural categories
                // are not searched.
                var catFilter = new LogicalOrFilter(new ElementCategoryFilter(BuiltInCategory.OST_StructuralFraming),
                    new ElementCategoryFilter(BuiltInCategory.OST_StructuralColumns));
                var elems = collector.WherePasses(catFilter).ToList();
                foreach (var e in elems) list.Add(e);
            }
            catch (Exception)
            {
            }
            return list;
        }

        /// <summary>
        /// Same query as GetNearbyStructure, restricted to ceiling instances.
        /// </summary>
        private IList<Element> GetNearbyCeilings(BoundingBoxXYZ bbox)
        {
            var list = new List<Element>();
            try
            {
                var outline = OutlineFromBBox(bbox);
                var filter = new BoundingBoxIntersectsFilter(outline);
                var ceilings = new FilteredElementCollector(_doc)
                    .WherePasses(filter)
                    .WhereElementIsNotElementType()
                    .OfCategory(BuiltInCategory.OST_Ceilings)
                    .ToList();
                foreach (var c in ceilings) list.Add(c);
            }
            catch (Exception)
            {
            }
            return list;
        }

        /// <summary>
        /// Same query shape, restricted to floor instances.
        /// </summary>
        private IList<Element> GetNearbyFloors(BoundingBoxXYZ bbox)
        {
            var list = new List<Element>();
            try
            {
                var outline = OutlineFromBBox(bbox);
                var filter = new BoundingBoxIntersectsFilter(outline);
                var floors = new FilteredElementCollector(_doc)
                    .WherePasses(filter)
                    .WhereElementIsNotElementType()
                    .OfCategory(BuiltInCategory.OST_Floors)
                    .ToList();
                foreach (var f in floors) list.Add(f);
            }
            catch (Exception)
            {
            }
            return list;
        }

        // ------------------------------------------------------------------
        // TEST: does elemA clash with elemB within clearance?
        // ------------------------------------------------------------------

        private bool ElementsClash(Element a, Element b, double clearanceInches)
        {
            // Works in stages: a cheap box test, then a Boolean intersection of the solids, then a
            // point-to-surface distance check; any stage can settle the answer.
            try
            {
                var bboxA = a.get_BoundingBox(null);
                var bboxB = b.get_BoundingBox(null);
                // Without both boxes the pair cannot be placed and is treated as no clash.
                if (bboxA == null || bboxB == null) return false;

                double clearFt = clearanceInches * InchesToFeet;
                var expandedA = ExpandBBox(bboxA, clearFt);

                // Growing A by c on every side and testing against B's raw box asks whether the
                // boxes are no more than c apart on each axis, so swapping a and b gives the same
                // answer.
                if (!BBoxesOverlap(expandedA, bboxB)) return false;

                var solidA = GetSolid(a);
                var solidB = GetSolid(b);

                // With no solid on either side only the box test remains, which has already
                // passed, so the pair counts as a clash.
                if (solidA == null || solidB == null)
                {
                    return BBoxesOverlap(expandedA, bboxB);
                }

                if (!BBoxesOverlap(expandedA, bboxB)) return false;

                // When the raw boxes touch, the solids must intersect or come within the
                // clearance; boxes within the clearance band but apart are a clash without Boolean
                // work.
                if (BBoxesOverlap(bboxA, bboxB))
                {
                    var intersection = TryBooleanIntersect(solidA, solidB);
                    // Any shared volume above 1e-9 cubic feet is an overlap.
                    if (intersection != null && intersection.Volume > 1e-9) return true;
                    // Parts joined to each other meet at their ends by design, so only an overlap
                    // counts for them.
                    if (ConnectedTo(a, b)) return false;
                    // Checked in both directions because PointsNearSolid samples only the edges of
                    // its first solid.
                    return PointsNearSolid(solidA, solidB, clearFt) || PointsNearSolid(solidB, solidA, clearFt);
                }

                // Boxes that do not touch but lie within the clearance band count as a clash
                // without solid work, e.g. a duct 1 inch below a beam with a 2 inch clearance.
                return true;
            }
            catch (Exception)
            {
                // An error in any geometry call is reported as no clash.
                return false;
            }
        }

        /// <summary>
        /// True when one of a's connected connectors references a connector owned by b; only a's
        /// connectors are scanned, and an a that is not a fabrication part is never connected.
        /// </summary>
        private static bool ConnectedTo(Element a, Element b)
        {
            try
            {
                var mgr = (a as FabricationPart)?.ConnectorManager;
                if (mgr == null) return false;
                foreach (Connector c in mgr.Connectors)
                    if (c != null && c.IsConnected)
                        foreach (Connector r in c.AllRefs)
                            if (r?.Owner != null && r.Owner.Id == b.Id) return true;
            }
            catch { }
            return false;
        }

        /// <summary>
        /// Tessellates each edge of src and projects every point onto each face and edge curve of
        /// dst; the first distance below clearFt ends the search, and the work grows with edge
        /// points times dst faces and edges.
        /// </summary>
        private static bool PointsNearSolid(Solid src, Solid dst, double clearFt)
        {
            foreach (Edge e in src.Edges)
            {
                foreach (XYZ p in e.Tessellate())
                {
                    foreach (Face f in dst.Faces)
                    {
                        // Project gives null when the point has no projection onto the face, and
                        // such results are skipped.
                        var r = f.Project(p);
                        if (r != null && r.Distance < clearFt) return true;
                    }
                    foreach (Edge de in dst.Edges)
                    {
                        var r = de.AsCurve().Project(p);
                        if (r != null && r.Distance < clearFt) return true;
                    }
                }
            }
            return false;
        }

        /// <summary>
        /// Reads the other element's solid fresh and reports true only for an intersection volume
        /// above 1e-9; a missing solid or an error gives false, so the issue stays a Warning.
        /// </summary>
        private bool HardClash(Solid partSolid, Element other)
        {
            try
            {
                var otherSolid = GetSolid(other);
                if (otherSolid == null) return false;

                var intersection = TryBooleanIntersect(partSolid, otherSolid);
                return intersection != null && intersection.Volume > 1e-9;
            }
            catch (Exception)
            {
                return false;
            }
        }

        /// <summary>
        /// Boolean failures come back as null, which callers treat as no overlap.
        /// </summary>
        private static Solid TryBooleanIntersect(Solid a, Solid b)
        {
            try
            {
                return BooleanOperationsUtils.ExecuteBooleanOperation(a, b, BooleanOperationsType.Intersect);
            }
            catch (Exception)
            {
                return null;
            }
        }

        /// <summary>
        /// Fine detail gives the fullest geometry; references are not requested because only volume
        /// and shape are read.
        /// </summary>
        private Solid GetSolid(Element elem)
        {
            try
            {
                var opt = new Options { DetailLevel = ViewDetailLevel.Fine, ComputeReferences = false };
                var geomElem = elem.get_Geometry(opt);
                if (geomElem == null) return null;
                // Only the first qualifying solid is used, so an element made of several solids is
                // represented by one of them.
                return FindSolidRecursive(geomElem);
            }
            catch (Exception)
            {
                return null;
            }
        }

        /// <summary>
        /// Depth-first through nested instances; GetInstanceGeometry returns the instance content
        /// placed in model coordinates. Solids with no volume are passed over.
        /// </summary>
        private static Solid FindSolidRecursive(GeometryElement geomElem)
        {
            foreach (var obj in geomElem)
            {
                var s = obj as Solid;
                if (s != null && s.Volume > 1e-9) return s;

                var gi = obj as GeometryInstance;
                if (gi != null)
                {
                    var sub = FindSolidRecursive(gi.GetInstanceGeometry());
                    if (sub != null) return sub;
                }
            }
            return null;
        }

        /// <summary>
        /// Grows the box by expandFeet on all six sides; e.g. Min Z 10 and Max Z 11 with 0.25 ft
        /// become 9.75 and 11.25. On error the original box is returned unchanged.
        /// </summary>
        private BoundingBoxXYZ ExpandBBox(BoundingBoxXYZ bbox, double expandFeet)
        {
            try
            {
                return new BoundingBoxXYZ
                {
                    Min = new XYZ(bbox.Min.X - expandFeet, bbox.Min.Y - expandFeet, bbox.Min.Z - expandFeet),
                    Max = new XYZ(bbox.Max.X + expandFeet, bbox.Max.Y + expandFeet, bbox.Max.Z + expandFeet)
                };
            }
            catch (Exception)
            {
                return bbox;
            }
        }

        /// <summary>
        /// Sorts each axis so a box with swapped corners still gives a valid outline, and widens it
        /// by 1e-6 ft so zero-thickness or touching boxes are caught by the filter.
        /// </summary>
        private static Outline OutlineFromBBox(BoundingBoxXYZ bbox)
        {
            var min = bbox.Min;
            var max = bbox.Max;
            return new Outline(
                new XYZ(Math.Min(min.X, max.X) - 1e-6, Math.Min(min.Y, max.Y) - 1e-6, Math.Min(min.Z, max.Z) - 1e-6),
                new XYZ(Math.Max(min.X, max.X) + 1e-6, Math.Max(min.Y, max.Y) + 1e-6, Math.Max(min.Z, max.Z) + 1e-6)
            );
        }

        /// <summary>
        /// Inclusive comparisons, so boxes that only share a face or an edge count as overlapping;
        /// both boxes must be non-null.
        /// </summary>
        private static bool BBoxesOverlap(BoundingBoxXYZ a, BoundingBoxXYZ b)
        {
            return a.Min.X <= b.Max.X && a.Max.X >= b.Min.X &&
                   a.Min.Y <= b.Max.Y && a.Max.Y >= b.Min.Y &&
                   a.Min.Z <= b.Max.Z && a.Max.Z >= b.Min.Z;
        }

        /// <summary>
        /// Averages the two box centres; with no second box it is the first box's centre, and on
        /// error the origin.
        /// </summary>
        private static XYZ MidpointOfBBoxes(BoundingBoxXYZ a, BoundingBoxXYZ b)
        {
            try
            {
                var p1 = (a.Min + a.Max) * 0.5;
                if (b == null) return p1;
                var p2 = (b.Min + b.Max) * 0.5;
                return (p1 + p2) * 0.5;
            }
            catch (Exception)
            {
                return XYZ.Zero;
            }
        }

        /// <summary>
        /// Boxes overlap vertically while the lateral overlap on X or Y is under half of a's larger
        /// plan size. E.g. a 10 ft by 1 ft duct crossed by a 1 ft wide beam: overlap X 1 &lt; 5 is
        /// narrow, and with overlap Z 0.3 the result is true.
        /// </summary>
        private static bool IsSimpleElevationClash(Element a, Element b)
        {
            try
            {
                var bboxA = a.get_BoundingBox(null);
                var bboxB = b.get_BoundingBox(null);
                if (bboxA == null || bboxB == null) return false;

                double overlapX = Math.Min(bboxA.Max.X, bboxB.Max.X) - Math.Max(bboxA.Min.X, bboxB.Min.X);
                double overlapY = Math.Min(bboxA.Max.Y, bboxB.Max.Y) - Math.Max(bboxA.Min.Y, bboxB.Min.Y);
                // A negative overlap means a gap, so boxes that are apart vertically never
                // qualify.
                double overlapZ = Math.Min(bboxA.Max.Z, bboxB.Max.Z) - Math.Max(bboxA.Min.Z, bboxB.Min.Z);

                double maxDimA = Math.Max(bboxA.Max.X - bboxA.Min.X, bboxA.Max.Y - bboxA.Min.Y);
                bool lateralNarrow = (overlapX < maxDimA * 0.5) || (overlapY < maxDimA * 0.5);

                return overlapZ > 0 && lateralNarrow;
            }
            catch (Exception)
            {
                return false;
            }
        }

        /// <summary>
        /// Builds text such as Hard clash with the target's name at elevation 11'-0", using the
        /// type label when the name is null.
        /// </summary>
        private static string FormatClashDescription(string clashKind, string targetTypeName, Element target, double elevFeet)
        {
            try
            {
                string targetName = (target != null ? target.Name : null) ?? targetTypeName;
                // Feet and inches come from the magnitude and the sign is printed in front; e.g.
                // -0.5 ft becomes -0'-6".
                string sign = elevFeet < 0 ? "-" : "";
                int feetPart = (int)Math.Floor(Math.Abs(elevFeet));
                int inchPart = (int)Math.Round((Math.Abs(elevFeet) - feetPart) * 12.0);
                // Rounding can reach 12 inches; 10.99 ft gives 10 ft and 11.88 rounds to 12, which
                // rolls over to 11'-0".
                if (inchPart >= 12) { feetPart++; inchPart -= 12; }
                string elevStr = sign + feetPart + "'-" + inchPart + "\"";
                return clashKind + " with " + targetName + " at elevation " + elevStr;
            }
            catch (Exception)
            {
                // If anything fails, the elevation is left out of the text.
                return clashKind + " with " + targetTypeName;
            }
        }

        /// <summary>
        /// The part name followed by its id in brackets, or "FabricationPart" on error.
        /// </summary>
        private static string BuildDescription(FabricationPart part)
        {
            try
            {
                var name = part.Name ?? "FabricationPart";
                return name + " [Id " + part.Id.Value + "]";
            }
            catch (Exception)
            {
                return "FabricationPart";
            }
        }
    }
}
