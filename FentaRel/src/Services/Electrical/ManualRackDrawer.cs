using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Electrical;

namespace FentaRel.Services.Electrical
{
    /// <summary>
    /// Draws a rack by offsetting each picked stroke in plan once per conduit, cutting it into
    /// sticks, joining the sticks with fittings, and stamping every piece with one rack mark.
    /// </summary>
    public class ManualRackDrawer
    {
        public class TierSpec
        {
            public int ConduitCount { get; set; } = 1;
            public string ConduitTypeName { get; set; }   // null = default conduit type
            public string ConduitSize { get; set; } = "3/4\"";
            public double? ElevationFt { get; set; }       // null = trunkZ + index*tierVerticalSpacing
            public double? LateralOffsetFt { get; set; }   // null = 0 (tier centered on the spine)
        }

        public class StrutSpec
        {
            public string FamilyName { get; set; }   // null = auto-resolve
            public string TypeName { get; set; }
            public bool Place { get; set; } = true;
            public double SpanFt { get; set; } = 10.0; // spacing between hangers along the run
            public double FirstOffsetFt { get; set; } = 1.0; // first hanger offset from each polyline start
        }

        public class ConduitSpec
        {
            public string ConduitTypeName { get; set; }
            public double OffsetFt { get; set; } // Positive is left of the path direction
            public double ElevationFt { get; set; }
            public string ConduitSize { get; set; } = "3/4\"";
        }

        public class DrawResult
        {
            public bool Ok { get; set; }
            public int ConduitsCreated { get; set; }
            public int TiersDrawn { get; set; }
            public int ElbowsExpected { get; set; }
            public List<long> ConduitIds { get; set; } = new();
            public int StrutsPlaced { get; set; }
            public List<long> StrutIds { get; set; } = new();
            public List<long> FittingIds { get; set; } = new();
            public List<string> Warnings { get; set; } = new();
            public string Error { get; set; }
            public string RackUid { get; set; }   // shared GUID stamped on every conduit so they can be deleted as one rack
        }

        private readonly Document _doc;
        private readonly Dictionary<string, double> _odCache = new();
        private string _activeRackStamp;

        public ManualRackDrawer(Document doc) { _doc = doc; }

        /// <summary>
        /// Resolve outer geometric diameter for a (conduit type, nominal size) pair.
        /// Caches results — a Conduit created+deleted in Revit to read its actual OD per call is slow.
        /// </summary>
        private double ResolveOuterDiameterFt(ElementId typeId, double nominalFt, ElementId levelId)
        {
            // The key combines type id and nominal size to 4 decimals, so the same size on another
            // type is measured separately. A cached fallback is reused as well, so a failed probe
            // is not retried for this drawer.
            string cacheKey = typeId.Value.ToString() + ":" + nominalFt.ToString("F4");
            if (_odCache.TryGetValue(cacheKey, out var cached)) return cached;

            // Fallback to nominal; measured value overrides if available
            double result = nominalFt;

            try
            {
                // Create a transient conduit just to inspect its real diameter, then delete it
                var Pa = new XYZ(0, 0, -10000);
                // The probe sits far below the model so it is not drawn over real conduits while
                // it briefly exists.
                var Pb = new XYZ(1, 0, -10000);
                var probe = Conduit.Create(_doc, typeId, Pa, Pb, levelId);
                if (probe != null)
                {
                    try
                    {
                        var dp = probe.get_Parameter(BuiltInParameter.RBS_CONDUIT_DIAMETER_PARAM);
                        // The probe is sized to the nominal before reading OD; otherwise the OD
                        // would be that of the type's default size.
                        if (dp != null && !dp.IsReadOnly) { dp.Set(nominalFt); _doc.Regenerate(); }
                    }
                    catch { }

                    var od = probe.get_Parameter(BuiltInParameter.RBS_CONDUIT_OUTER_DIAM_PARAM);
                    double measured = od != null && od.StorageType == StorageType.Double ? od.AsDouble() : 0;
                    if (measured <= 0)
                    {
                        // OD param needs a regenerated doc to be accurate
                        try { _doc.Regenerate(); } catch { }
                        measured = od != null && od.StorageType == StorageType.Double ? od.AsDouble() : 0;
                    }
                    if (measured > 0) result = measured;

                    // The probe is deleted whether or not a measurement was obtained, so it does
                    // not remain in the rack.
                    try { _doc.Delete(probe.Id); } catch { }
                }
            }
            catch { /* fallback to nominal */ }

            _odCache[cacheKey] = result;
            return result;
        }

        /// <summary>
        /// Draw a rack from N path strokes × M tiers.
        /// Each stroke is offset sideways; tiers stacked vertically; corners get elbows.
        /// </summary>
        /// <param name="spineStrokes">List of polylines (each is a stroke's XY points at trunkZ)</param>
        /// <param name="tiers">User-defined tier specs (conduit count per row)</param>
        /// <param name="trunkZ">Elevation of the bottom tier (model feet, or file units)</param>
        /// <param name="tierVerticalSpacingFt">Vertical gap between adjacent tiers</param>
        /// <param name="conduitToConduitFt">Center-to-center distance between conduits within a tier</param>
        public DrawResult Draw(
            IList<List<XYZ>> spineStrokes,
            IList<TierSpec> tiers,
            double trunkZ,
            double tierVerticalSpacingFt,
            double conduitToConduitFt,
            double conduitStickLengthFt,
            ElementId levelId,
            StrutSpec strutSpec = null,
            IList<ConduitSpec> customLayout = null)
        {
            var bag = new DrawResult();
            // The first 8 hex characters of a GUID are the rack id, and the full mark stamped on
            // pieces is "FentaRel|Rack|" plus that id.
            bag.RackUid = Guid.NewGuid().ToString("N").Substring(0, 8);   // 8-char shared key for batch delete
            // This is set before any element is created, because CreateConduitChain and
            // TryPlaceFitting read it to stamp their elements.
            _activeRackStamp = "FentaRel|Rack|" + bag.RackUid;
            if (spineStrokes == null || spineStrokes.Count == 0)
            {
                bag.Error = "No spine — pick at least one path first.";
                return bag;
            }

            bool useCustomLayout = customLayout != null && customLayout.Count > 0;

            if (!useCustomLayout)
            {
                // Tiers are required only when there is no custom layout; a non-empty custom
                // layout ignores tiers entirely.
                if (tiers == null || tiers.Count == 0)
                {
                    bag.Error = "No tiers configured.";
                    return bag;
                }
            }

            // Default conduit type — first ConduitType in the doc with fitting support.
            // We need "with fittings" for corners to auto-elbow into a connected rack instead
            // of leaving the path as 4 disconnected runs.
            var defaultTypeId = ResolveConduitType(null);
            // The default type is reached when a tier or layout entry names no type or names one
            // that does not match.
            if (defaultTypeId == ElementId.InvalidElementId)
            {
                bag.Error = "No ConduitType in project.";
                return bag;
            }
            try
            {
                var dct = _doc.GetElement(defaultTypeId) as ConduitType;
                if (dct != null)
                {
                    bool withFittings = false;
                    try { withFittings = dct.IsWithFitting; } catch { }
                    if (!withFittings)
                    {
                        bag.Warnings.Add(
                            $"ConduitType '{dct.Name}' has no fittings — corners won't auto-elbow. " +
                            "Switch to a 'with fittings' type or add an elbow family.");
                    }
                }
            }
            catch { }

            // Track rack bounds for strut placement
            double rackMinZ = double.PositiveInfinity;
            double rackMaxOD = 0;
            double rackMaxExtentFt = 0;
            double rackMinLateralOffset = double.PositiveInfinity;
            double rackMaxLateralOffset = double.NegativeInfinity;

            if (useCustomLayout)
            {
                foreach (var stroke in spineStrokes)
                {
                    if (stroke == null || stroke.Count < 2) continue;

                    // The custom layout pair id is the 1-based entry index. It counts null entries
                    // too, so ids stay tied to layout positions.
                    int strokePairId = 0;
                    foreach (var c in customLayout)
                    {
                        strokePairId++;
                        if (c == null) continue;

                        var condTypeId = ResolveConduitType(c.ConduitTypeName);
                        if (condTypeId == ElementId.InvalidElementId) condTypeId = defaultTypeId;

                        double sizeFt = ParseInchesToFeet(c.ConduitSize);
                        // A size that does not parse falls back to 1 inch (1/12 ft), so a bad size
                        // string still draws a conduit.
                        if (sizeFt <= 0) sizeFt = 1.0 / 12.0;

                        rackMinZ = Math.Min(rackMinZ, c.ElevationFt);
                        double conduitOD = ResolveOuterDiameterFt(condTypeId, sizeFt, levelId);
                        rackMaxOD = Math.Max(rackMaxOD, conduitOD);
                        rackMinLateralOffset = Math.Min(rackMinLateralOffset, c.OffsetFt);
                        rackMaxLateralOffset = Math.Max(rackMaxLateralOffset, c.OffsetFt);

                        // Offset mathematically in plan view, then use a single absolute Z height
                        var vertsCurve = OffsetPolylineInPlan(stroke, c.OffsetFt, c.ElevationFt);
                        
                        if (vertsCurve.Count >= 2)
                        {
                            var drawnInChain = CreateConduitChain(vertsCurve, condTypeId, levelId, sizeFt, conduitStickLengthFt, bag, strokePairId);
                            bag.ConduitsCreated += drawnInChain;
                        }
                    }
                    int cornerCount = Math.Max(0, stroke.Count - 2);
                    // The expected elbows are one per interior vertex per conduit. Example: a
                    // 4-point stroke with 3 layout entries expects 2 × 3 = 6.
                    bag.ElbowsExpected += cornerCount * customLayout.Count;
                }
                // Each layout entry counts as one tier in the result.
                bag.TiersDrawn = customLayout.Count;
            }
            else
            {
                // Process each stroke independently
                foreach (var stroke in spineStrokes)
                {
                    if (stroke == null || stroke.Count < 2) continue;

                    for (int ti = 0; ti < tiers.Count; ti++)
                    {
                    var tier = tiers[ti];
                    if (tier == null || tier.ConduitCount <= 0) continue;

                    var condTypeId = ResolveConduitType(tier.ConduitTypeName);
                    if (condTypeId == ElementId.InvalidElementId) condTypeId = defaultTypeId;

                    // Resolve nominal size and the conduit's real outer geometric diameter (accounts for
                    // wall-thickness differences between types — e.g., EMT 1" OD = 1.165" vs SCH80 PVC 1" OD = 1.317").
                    double sizeFt = ParseInchesToFeet(tier.ConduitSize);
                    if (sizeFt <= 0) sizeFt = 1.0 / 12.0;
                    double conduitOD = ResolveOuterDiameterFt(condTypeId, sizeFt, levelId);
                    // Pitch between conduit centers: at least outer diameter, plus the optional gap.
                    double pitch = conduitOD + Math.Max(0, conduitToConduitFt);

                    // Example: trunkZ 10, spacing 1.5, tier index 2 with no elevation gives tierZ
                    // 13. An explicit elevation ignores the spacing.
                    double tierZ = tier.ElevationFt ?? (trunkZ + ti * tierVerticalSpacingFt);

                    // Track rack bounds for strut placement
                    rackMinZ = Math.Min(rackMinZ, tierZ);
                    rackMaxOD = Math.Max(rackMaxOD, conduitOD);
                    // The tier width runs from outer edge to outer edge. Example: 4 conduits at
                    // pitch 0.12 and OD 0.1 give 3 × 0.12 + 0.1 = 0.46 ft.
                    rackMaxExtentFt = Math.Max(rackMaxExtentFt, (tier.ConduitCount - 1) * pitch + conduitOD);
                    double tierLateralOff = tier.LateralOffsetFt ?? 0.0;

                    // Lay out N conduits centered around the spine + the tier's lateral offset for this tier
                    int n = tier.ConduitCount;
                    for (int ck = 0; ck < n; ck++)
                    {
                        // This centers n conduits on the spine. Example: n 3, pitch 0.12 gives
                        // offsets -0.12, 0, 0.12, each then shifted by the tier's lateral offset.
                        double offsetSigned = (ck - (n - 1) / 2.0) * pitch + tierLateralOff;

                        // Offset mathematically in plan view, then use a single absolute Z height
                        var fineGrainedVerts = OffsetPolylineInPlan(stroke, offsetSigned, tierZ);
                        
                        if (fineGrainedVerts.Count >= 2)
                        {
                            // The pair id encodes tier and conduit as tier×100 + conduit, both
                            // 1-based; tier 2 conduit 3 gives 203. It stays unique only while a
                            // tier has fewer than 100 conduits.
                            int pairId = (ti + 1) * 100 + (ck + 1);
                            var drawnInChain = CreateConduitChain(fineGrainedVerts, condTypeId, levelId, sizeFt, conduitStickLengthFt, bag, pairId);
                            bag.ConduitsCreated += drawnInChain;
                        }
                    }

                    // The tier count is the highest tier index that drew, so skipped tiers below
                    // it still count.
                    bag.TiersDrawn = Math.Max(bag.TiersDrawn, ti + 1);
                    int cornerCountForStroke = Math.Max(0, stroke.Count - 2);
                    bag.ElbowsExpected += cornerCountForStroke * tier.ConduitCount;
                }
            }
            }

            // Place trapeze struts under the rack along each stroke, if requested.
            if (strutSpec != null && strutSpec.Place && spineStrokes.Count > 0)
            {
                var strutSym = StrutPlacementService.ResolveStrutSymbol(_doc, strutSpec.FamilyName, strutSpec.TypeName);
                if (strutSym == null)
                {
                    bag.Warnings.Add(
                        "Strut placement skipped — no trapeze/unistrut family in project and " +
                        "Atkore_Trapeze_Hanger.rfa not found in the bundled families dir.");
                }
                else
                {
                    // The struts sit half the widest OD below the lowest conduit centerline, at
                    // the conduit bottoms. If no bounds were recorded, trunkZ is used.
                    double strutZ = double.IsPositiveInfinity(rackMinZ) ? trunkZ : rackMinZ - (rackMaxOD / 2.0);
                    // The offset strokes expand the rack's effective horizontal
                    // footprint beyond what the stored tier count + pitch know about.
                    // Add the lateral offset span + conduit OD to the strut's allocated
                    // half-width so the trapeze's holes straddle the outermost stroke.
                    if (useCustomLayout && !double.IsPositiveInfinity(rackMinLateralOffset))
                    {
                        rackMaxExtentFt = Math.Max(
                            rackMaxExtentFt,
                            (rackMaxLateralOffset - rackMinLateralOffset) + rackMaxOD);
                    }
                    // The trapeze width is the rack extent plus 4 inches, and never less than 1
                    // ft.
                    double strutPitch = Math.Max(1.0, rackMaxExtentFt + 4.0 / 12.0);

                    foreach (var stroke in spineStrokes)
                    {
                        if (stroke == null || stroke.Count < 2) continue;
                        // Flatten the polyline to the strut elevation below the drawn conduits.
                        var strutCurve = stroke.Select(p => new XYZ(p.X, p.Y, strutZ)).ToList();
                        bag.StrutsPlaced += StrutPlacementService.PlaceAlongPolyline(
                            _doc, strutSym, strutCurve, levelId,
                            strutSpec.SpanFt, strutSpec.FirstOffsetFt, strutPitch,
                            _activeRackStamp, bag.StrutIds);
                    }
                }
            }

            // Success means at least one conduit; struts or fittings alone do not count.
            bag.Ok = bag.ConduitsCreated > 0;
            if (!bag.Ok && string.IsNullOrEmpty(bag.Error)) bag.Error = "No conduits created — check spine length and tier config.";
            return bag;
        }

        /// <summary>
        /// Offset each spine vertex perpendicular to the stroke direction.
        /// Per-vertex pinning: first vertex uses first segment, last uses last segment,
        /// middle vertices intersect the two adjacent offset lines so the rack rails meet
        /// at the corner cleanly without overshooting.
        /// </summary>
        private static List<XYZ> OffsetPolylineInPlan(IList<XYZ> spine, double offset, double zAbs)
        {
            var pts = new List<XYZ>();
            int n = spine.Count;
            if (n < 2) return pts;

            for (int i = 0; i < n; i++)
            {
                XYZ target;
                if (i == 0)
                {
                    // Start: offset perpendicular to first segment
                    target = OffsetPoint(spine[0], spine[1], offset, false);
                }
                else if (i == n - 1)
                {
                    // End: offset perpendicular to last segment
                    target = OffsetPoint(spine[i - 1], spine[i], offset, true);
                }
                else
                {
                    // Middle vertex: intersect the two offset lines of adjacent segments
                    // This ensures all parallel rack lines meet cleanly at the corner pivot.
                    var pPrevOutStart = OffsetPoint(spine[i - 1], spine[i], offset, false);
                    var pPrevOutEnd = OffsetPoint(spine[i - 1], spine[i], offset, true);

                    // Both offset lines use the same signed offset, so at a corner the inner rails
                    // shorten and the outer rails lengthen. This keeps rails parallel through the
                    // turn.
                    var pNextOutStart = OffsetPoint(spine[i], spine[i + 1], offset, false);
                    var pNextOutEnd = OffsetPoint(spine[i], spine[i + 1], offset, true);

                    var intersection = IntersectLinesInPlan(pPrevOutStart, pPrevOutEnd, pNextOutStart, pNextOutEnd);
                    // Collinear segments give no intersection, so the point offset at the end of
                    // the previous segment is used; for a straight-through vertex that is the
                    // correct point.
                    target = intersection ?? pPrevOutEnd; // Fallback to prev out-end if collinear
                }
                
                // Apply target elevation to ALL vertices in this row (including intermediate corners)
                // to prevent skewed diagonal tiers when segments have different lengths/directions.
                pts.Add(new XYZ(target.X, target.Y, zAbs));
            }
            return pts;
        }

        private static XYZ OffsetPoint(XYZ start, XYZ end, double offset, bool atEnd = false)
        {
            double dx = end.X - start.X;
            double dy = end.Y - start.Y;
            double len = Math.Sqrt(dx * dx + dy * dy);
            // A zero-length segment gives no direction, so the point is not offset at all and that
            // rail touches the spine there.
            if (len < 1e-9) return atEnd ? end : start; // degenerate: collapse to corner

            // 90° in-plane rotation of direction: (-dy, dx), so a positive offset
            // lies to the left of the path direction.
            double px = -dy / len;
            double py = dx / len;

            XYZ anchor = atEnd ? end : start;
            return new XYZ(anchor.X + px * offset, anchor.Y + py * offset, anchor.Z);
        }

        /// <summary>
        /// Compute exact intersection point of two infinite 2D lines in XY plane.
        /// </summary>
        private static XYZ IntersectLinesInPlan(XYZ p1, XYZ p2, XYZ p3, XYZ p4)
        {
            double x1 = p1.X, y1 = p1.Y;
            double x2 = p2.X, y2 = p2.Y;
            double x3 = p3.X, y3 = p3.Y;
            double x4 = p4.X, y4 = p4.Y;

            double denom = (x1 - x2) * (y3 - y4) - (y1 - y2) * (x3 - x4);
            if (Math.Abs(denom) < 1e-9) return null; // Parallel or collinear

            // The parameter t runs along p1→p2, so the returned point lies on the first line and
            // takes p1's Z.
            double t = ((x1 - x3) * (y3 - y4) - (y1 - y3) * (x3 - x4)) / denom;
            double x = x1 + t * (x2 - x1);
            double y = y1 + t * (y2 - y1);
            return new XYZ(x, y, p1.Z);
        }

        /// <summary>
        /// Create a chain of conduits along a vertex list, then connect them with elbows.
        /// -1140123 = RBS_CONDUIT_DIAMETER_PARAM, -1140127 = RBS_CONDUIT_OUTER_DIAM_PARAM
        /// -1010106 = ALL_MODEL_MARK
        /// Returns the number of conduits actually created.
        /// </summary>
        private int CreateConduitChain(IList<XYZ> verts,
            ElementId conduitTypeId, ElementId levelId, double diameterFt, double stickLengthFt,
            DrawResult bag, int pairId = 0)
        {
            int count = 0;
            Conduit? lastCond = null;
            XYZ lastPt = null;
            XYZ lastDir = null; // direction of the last segment created

            for (int i = 0; i < verts.Count - 1; i++)
            {
                var p1 = verts[i];
                var p2 = verts[i + 1];
                // Segments under 0.001 ft are skipped; they come from repeated or collapsed
                // vertices and would fail conduit creation.
                if (p1.DistanceTo(p2) < 0.001) continue;

                IEnumerable<(XYZ start, XYZ end)> segments;
                if (stickLengthFt > 0)
                {
                    var splits = new List<(XYZ start, XYZ end)>();
                    var dist = p1.DistanceTo(p2);
                    var dir = (p2 - p1).Normalize();
                    // The segment is cut into full sticks plus a shorter remainder. Example: 25 ft
                    // with 10 ft sticks gives 10, 10, 5. The 0.001 guard stops a sliver stick when
                    // the length is an exact multiple.
                    for (double pos = 0; pos + 0.001 < dist; pos += stickLengthFt)
                    {
                        var nextPos = Math.Min(pos + stickLengthFt, dist);
                        splits.Add((p1 + dir * pos, p1 + dir * nextPos));
                    }
                    segments = splits;
                }
                else
                {
                    segments = new[] { (p1, p2) };
                }

                foreach (var (segStart, segEnd) in segments)
                {
                    try
                    {
                        var curve = Conduit.Create(_doc, conduitTypeId, segStart, segEnd, levelId);
                        if (curve == null) continue;

                        if (diameterFt > 0)
                        {
                            try
                            {
                                var sp = curve.get_Parameter(BuiltInParameter.RBS_CONDUIT_DIAMETER_PARAM);
                                if (sp != null && !sp.IsReadOnly) sp.Set(diameterFt);
                            }
                            catch { }
                        }

                        // Tag the conduit with its pair id.
                        if (pairId > 0)
                        {
                            try
                            {
                                var pp = FFParamCompat.GetFF(curve, "FF_PairID");
                                if (pp != null && !pp.IsReadOnly && pp.StorageType == StorageType.Integer)
                                    pp.Set(pairId);
                            }
                            catch { }
                        }

                        // Stamp every conduit with the rack GUID so the whole rack can be
                        // deleted later as one.
                        if (!string.IsNullOrEmpty(_activeRackStamp))
                        {
                            try
                            {
                                var mp = curve.get_Parameter(BuiltInParameter.ALL_MODEL_MARK);
                                if (mp != null && !mp.IsReadOnly) mp.Set(_activeRackStamp);
                            }
                            catch { }
                        }

                        bag.ConduitIds.Add(curve.Id.Value);
                        count++;

                        var segmentDir = (segEnd - segStart).Normalize();

                        // Connect with previous conduit by attaching a fitting
                        if (lastCond != null && lastPt != null && lastPt.DistanceTo(segStart) < 0.001)
                        {
                            TryPlaceFitting(lastCond, curve, segStart, lastDir, segmentDir, bag);
                        }

                        lastCond = curve;
                        lastPt = segEnd;
                        lastDir = segmentDir;
                    }
                    catch { /* skip failures, keep going */ }
                }
            }
            return count;
        }

        /// <summary>
        /// At a corner, place the right Conduit fitting between two adjacent ends.
        /// Nearly straight-through (within ~11°) → Union; otherwise → Elbow.
        /// Falls back to ConnectTo if no fitting can be placed for that pair.
        /// </summary>
        private void TryPlaceFitting(Conduit a, Conduit b, XYZ sharedPt,
            XYZ aInDir, XYZ bOutDir, DrawResult bag)
        {
            try
            {
                var aCon = FindFreeConnectorAt(a, sharedPt);
                var bCon = FindFreeConnectorAt(b, sharedPt);
                if (aCon == null || bCon == null) return;
                // Connectors already joined are left alone, so a fitting is never placed twice
                // between the same ends.
                if (aCon.IsConnected || bCon.IsConnected) return;

                // Decide Elbow vs Union by the angle between the two stick directions:
                //   ~0° or ~180° → straight-through → Union
                //   otherwise    → corner           → Elbow
                double angle = aInDir != null && bOutDir != null ? aInDir.DotProduct(bOutDir) : 0;
                // 0.98 is the cosine of about 11.5°. Sticks within that angle of straight,
                // including reversed ones, get a union.
                bool straight = Math.Abs(angle) > 0.98; // ~11° tolerance either side of straight

                bool placed = false;
                try
                {
                    var fit = straight
                        ? _doc.Create.NewUnionFitting(aCon, bCon)
                        : _doc.Create.NewElbowFitting(aCon, bCon);
                    placed = fit != null;
                    if (placed && fit != null)
                    {
                        bag.FittingIds.Add(fit.Id.Value);
                        // Stamp so the rack delete-by-GUID also wipes its fittings.
                        if (!string.IsNullOrEmpty(_activeRackStamp))
                        {
                            try
                            {
                                var mp = fit.get_Parameter(BuiltInParameter.ALL_MODEL_MARK);
                                if (mp != null && !mp.IsReadOnly) mp.Set(_activeRackStamp);
                            }
                            catch { }
                        }
                    }
                }
                catch (Exception placementEx)
                {
                    // When the fitting call throws, a direct connection is tried so the rack still
                    // counts as joined. A warning is added only if that also fails.
                    try { aCon.ConnectTo(bCon); placed = true; } catch { }
                    if (!placed)
                    {
                        var msg = straight
                            ? $"Couldn't place union at corner: {placementEx.Message}"
                            : $"Couldn't place elbow at corner: {placementEx.Message}";
                        // At most 5 warnings are kept, and duplicates are dropped, so a long rack
                        // with a missing elbow family does not flood the result.
                        if (bag.Warnings.Count < 5 && !bag.Warnings.Contains(msg))
                            bag.Warnings.Add(msg);
                    }
                }
            }
            catch { /* silent skip */ }
        }

        private static Connector? FindFreeConnectorAt(Conduit c, XYZ pt)
        {
            try
            {
                var cm = c?.ConnectorManager;
                if (cm == null) return null;
                Connector best = null;
                double bestDist = double.MaxValue;
                foreach (Connector con in cm.Connectors)
                {
                    if (con == null) continue;
                    var d = con.Origin.DistanceTo(pt);
                    if (d < bestDist) { bestDist = d; best = con; }
                }
                // The nearest connector counts only within 0.05 ft of the shared point; otherwise
                // the ends are not treated as meeting.
                return bestDist < 0.05 ? best : null;
            }
            catch { return null; }
        }


        private ElementId ResolveConduitType(string preferredName)
        {
            var allTypes = new FilteredElementCollector(_doc)
                .OfClass(typeof(ConduitType))
                .Cast<ConduitType>()
                .ToList();
            if (allTypes.Count == 0) return ElementId.InvalidElementId;

            // "With fittings" types only — corners need real Conduit fitting families
            // to snap sticks together. Plain types would leave each stick disconnected.
            bool HasFittings(ConduitType t) { try { return t.IsWithFitting; } catch { return false; } }

            if (!string.IsNullOrEmpty(preferredName))
            {
                var matching = allTypes.Where(t =>
                    string.Equals(t.Name, preferredName, StringComparison.OrdinalIgnoreCase) ||
                    string.Equals(t.FamilyName, preferredName, StringComparison.OrdinalIgnoreCase) ||
                    (t.Name ?? "").IndexOf(preferredName, StringComparison.OrdinalIgnoreCase) >= 0
                ).ToList();
                if (matching.Count > 0)
                {
                    var withFittingMatch = matching.FirstOrDefault(HasFittings);
                    // Among the matches a type with fittings is preferred, but a match without
                    // fittings still wins over the general fallback.
                    return (withFittingMatch ?? matching[0]).Id;
                }
            }

            // Fall back to the first type WITH fittings anywhere in the doc; otherwise
            // first type at all.
            var fallback = allTypes.FirstOrDefault(HasFittings);
            return (fallback ?? allTypes[0]).Id;
        }

        /// <summary>
        /// '3/4"', '1"', '1-1/4"', '0.75in' → feet (decimal). Returns 0 on parse failure.
        /// </summary>
        private static double ParseInchesToFeet(string s)
        {
            try
            {
                if (string.IsNullOrEmpty(s)) return 0;
                // Hyphens become spaces so "1-1/4" splits into "1" and "1/4", and the parts are
                // summed to 1.25 inches. Example: "3/4\"" gives 0.75 / 12 = 0.0625 ft.
                string clean = s.Replace("\"", "").Replace("inches", "").Replace("in", "").Trim().Replace('-', ' ');
                double val = 0;
                var parts = clean.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
                foreach (var p in parts)
                {
                    if (p.Contains('/'))
                    {
                        var frac = p.Split('/');
                        if (frac.Length == 2 && double.TryParse(frac[0], out var n) && double.TryParse(frac[1], out var d) && d != 0)
                            val += n / d;
                    }
                    else if (double.TryParse(p, out var n)) { val += n; }
                }
                return val > 0 ? val / 12.0 : 0;
            }
            catch { return 0; }
        }
    }
}
