/*
 * Finds one entry point for a conduit on the outward top or bottom face of an electrical panel.
 * The panel can sit in the host model or in a loaded link. `Read` checks the JSON request and
 * resolves the panel instance and its combined transform. It then collects the panel's planar
 * faces that point the requested vertical way and keeps only those at the extreme height. On each
 * such face it tries sample points in rank order and accepts the first one whose projection,
 * boundary clearance disk and occupied-entry spacing all pass. `BoundaryDistance` supplies the
 * disk test, and the best rank across faces must give exactly one candidate. Any failure comes
 * back as a JSON failure object, and the solids created for the link transform are disposed at the
 * end.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB;
using Newtonsoft.Json.Linq;

namespace FentaRel.Services.Electrical;

public sealed class ConduitPanelEntryReader
{
    /// <summary>
    /// Document used to resolve the panel source, either the host itself or a link instance within
    /// it.
    /// </summary>
    private readonly Document doc;
    /// <summary>
    /// A null document throws at construction, so later calls can rely on doc being set.
    /// </summary>
    public ConduitPanelEntryReader(Document document) => this.doc = document ?? throw new ArgumentNullException(nameof(document));
    /// <summary>
    /// Gives the shortest distance from a point to a face edge, used to check that the conduit disk
    /// fits inside the face outline.
    /// </summary>
    private static double BoundaryDistance(Curve curve, XYZ point)
    {
        // Only lines and arcs are measured; any other edge type fails the whole read instead of
        // being approximated.
        ConduitMeasurementProbe.Need(curve is Line || curve is Arc, "Panel top boundary contains unsupported native curve geometry.");
        // A full circle has no endpoints, so the distance is how far the point lies from the ring:
        // abs(distance to centre minus radius).
        if (curve is Arc arc && !arc.IsBound)
            return Math.Abs((point - arc.Center).GetLength() - arc.Radius);
        ConduitMeasurementProbe.Need(curve.IsBound, "Panel top boundary must be bounded.");
        // Starts from the nearer endpoint, which is the answer whenever the perpendicular foot
        // falls outside the curve. Example: a segment from (0,0) to (10,0) and the point (5,3)
        // give about 5.83 here and 3 after the projection step.
        double best = Math.Min(point.DistanceTo(curve.GetEndPoint(0)), point.DistanceTo(curve.GetEndPoint(1)));
        var projection = curve.Project(point);
        // The projection only counts when its parameter lies within the curve's end parameters, so
        // a foot beyond an endpoint cannot understate the distance.
        if (projection != null && projection.Parameter >= curve.GetEndParameter(0) && projection.Parameter <= curve.GetEndParameter(1))
            best = Math.Min(best, point.DistanceTo(projection.XYZPoint));
        return best;
    }
    /// <summary>
    /// Returns an ok object holding one entry frame and its proof, or a failure object; canApply is
    /// always false on success.
    /// </summary>
    public JObject Read(JObject request)
    {
        // These stay outside the try so the catch block can attach whatever was already computed
        // to the failure.
        JObject? frame = null, horizontalResolution = null, searchMetrics = null;
        // Holds solids created here by transformation; the finally block disposes them.
        var owned = new List<Solid>();
        try
        {
            bool horizontalEnabled = ConduitHorizontalFramePolicy.Enabled(request?["allowAlternateHorizontalAxes"]);
            bool searchEnabled = ConduitPanelEntryCandidatePolicy.Enabled(request?["searchAvailableEntryFootprints"]);
            // The counters record how many samples each check rejected; they are only kept when
            // the footprint search is enabled.
            if (searchEnabled)
                searchMetrics = new JObject { ["extremeFaceCount"] = 0, ["actualCandidateSamplesAttempted"] = 0, ["validFaceDiskCandidateCount"] = 0, ["eligibleFaceCandidateCount"] = 0, ["eligibleSelectedFaceCount"] = 0, ["eligibleSelectedPositionCount"] = 0, ["projectionOrOutsideFaceRejections"] = 0, ["boundaryDiskRejections"] = 0, ["occupiedEntryRejections"] = 0, ["scope"] = "Actual native sample attempts and unchanged disk/uniqueness checks only; no new geometry approval." };
            // The sign picks the measured face: positive means the upward top face and overhead
            // mode, negative means the downward bottom face and underground mode.
            int side = ConduitEntryAxisPolicy.PanelFaceSign((string?)request?["installationMode"]);
            string? source = (string?)request?["sourceKey"], panel = (string?)request?["panelUniqueId"];
            ConduitMeasurementProbe.Need(!string.IsNullOrWhiteSpace(source) && !string.IsNullOrWhiteSpace(panel), "Exact panel source and unique ID required.");
            var sourceDoc = doc; var linkTransform = Transform.Identity;
            // Any source key other than host is looked up in the host document as a link instance,
            // which must have a loaded document.
            if (source != "host")
            {
                var link = doc.GetElement(source!) as RevitLinkInstance;
                ConduitMeasurementProbe.Need(link?.GetLinkDocument() != null, "Panel source must be host or a loaded direct link.");
                sourceDoc = link!.GetLinkDocument()!; linkTransform = link.GetTotalTransform();
            }
            var panelInstance = sourceDoc.GetElement(panel!) as FamilyInstance;
            ConduitMeasurementProbe.Need(panelInstance != null, "Exact native panel family instance unavailable.");
            // The observed source position only steers the preferred point sideways from the lane;
            // it is not required to lie on the panel.
            var observed = ConduitMeasurementProbe.Point(request!["sourcePosition"]);
            var lane = ConduitMeasurementProbe.Point(request["initialMainDirection"]);
            // The lane must be horizontal and non-degenerate because the outward direction is
            // built by rotating it in plane.
            ConduitMeasurementProbe.Need(Math.Abs(lane.Z) < 1e-7 && lane.GetLength() > 1e-7, "Actual nonzero horizontal initial main direction required.");
            lane = lane.Normalize();
            double od = ConduitMeasurementProbe.Number(request["outerDiameterFt"]), clearance = ConduitMeasurementProbe.Number(request["clearanceFt"]);
            ConduitMeasurementProbe.Need(od > 0 && od <= 2 && clearance >= 0 && clearance <= 2, "Finite actual OD and bounded clearance required.");
            // The link transform is applied after the instance transform, so all later geometry
            // and axes are in host coordinates.
            Transform t = linkTransform.Multiply(panelInstance!.GetTransform());
            XYZ across, along;
            frame = new JObject { ["X"] = ConduitMeasurementProbe.Json(t.BasisX), ["Y"] = ConduitMeasurementProbe.Json(t.BasisY), ["Z"] = ConduitMeasurementProbe.Json(t.BasisZ) };
            // With the policy enabled, the across/along pair comes from the frame resolver;
            // otherwise instance X and Y must already be horizontal and perpendicular.
            if (horizontalEnabled)
            {
                horizontalResolution = ConduitHorizontalFramePolicy.Resolve((JObject)frame["X"]!, (JObject)frame["Y"]!, (JObject)frame["Z"]!);
                ConduitMeasurementProbe.Need((bool?)horizontalResolution["ok"] == true, "Panel requires an actual horizontal orthogonal axis pair: " + horizontalResolution["unresolved"]?.ToString());
                across = ConduitMeasurementProbe.Point(horizontalResolution["across"]!);
                along = ConduitMeasurementProbe.Point(horizontalResolution["along"]!);
            }
            else
            {
                across = t.BasisX.Normalize();
                along = t.BasisY.Normalize();
                ConduitMeasurementProbe.Need(Math.Abs(across.Z) < 1e-7 && Math.Abs(along.Z) < 1e-7 && Math.Abs(across.DotProduct(along)) < 1e-7, "Panel requires readable horizontal orthogonal instance axes.");
            }
            ConduitMeasurementProbe.Need(request["occupiedEntries"] == null || request["occupiedEntries"] is JArray, "Occupied entries must be an explicit bounded array.");
            var occupied = (request["occupiedEntries"] as JArray) ?? new JArray();
            // Taking one item past each cap (here 65 entries, later 129, 2049 and 1025) shows
            // overflow without reading the whole source.
            ConduitMeasurementProbe.Need(occupied.Count <= 64, "Occupied panel entry inventory exceeds64.");
            // Every occupied entry is validated up front with the same OD and clearance bounds as
            // the new conduit, so one bad entry fails the request before any geometry is read.
            foreach (JToken entry in occupied) { ConduitMeasurementProbe.Point(entry["origin"]); double occupiedOd = ConduitMeasurementProbe.Number(entry["outerDiameterFt"]), occupiedClearance = ConduitMeasurementProbe.Number(entry["clearanceFt"]); ConduitMeasurementProbe.Need(occupiedOd > 0 && occupiedOd <= 2 && occupiedClearance >= 0 && occupiedClearance <= 2, "Occupied entry must have actual finite OD and clearance."); }
            var geometryOptions = new Options { DetailLevel = ViewDetailLevel.Fine, IncludeNonVisibleObjects = false };
            // Bound the raw panel solids before any link transform, so an over-scope model is rejected before solids are transformed.
            var raw = ConduitMeasurementProbe.Solids(panelInstance.get_Geometry(geometryOptions), 0).Take(129).ToList(); ConduitMeasurementProbe.Need(raw.Count > 0 && raw.Count <= 128, "Panel solid scope is empty or exceeds128.");
            var solids = raw;
            // Link solids are rebuilt in host coordinates and recorded as owned; host solids are
            // used directly and are not disposed here.
            if (source != "host") { solids = raw.Select(s => SolidUtils.CreateTransformed(s, linkTransform)).ToList(); owned.AddRange(solids); }
            // A face counts only if its normal is almost exactly parallel to the chosen vertical
            // direction, so sloped or side faces are skipped.
            var faces = solids.SelectMany(s => s.Faces.Cast<Face>()).OfType<PlanarFace>().Where(f => f.FaceNormal.DotProduct(XYZ.BasisZ * side) > .999999999).Take(2049).ToList();
            ConduitMeasurementProbe.Need(faces.Count > 0 && faces.Count <= 2048, "No bounded actual horizontal panel-top face inventory.");
            // Extreme means the highest face origin for top entry and the lowest for bottom entry.
            double highest = side > 0 ? faces.Max(f => f.Origin.Z) : faces.Min(f => f.Origin.Z);
            var candidates = new List<JObject>();
            // Rotates the lane 90 degrees in plan. Example: lane (1,0,0) gives outward (0,1,0).
            var outward = new XYZ(-lane.Y, lane.X, 0);
            if (searchMetrics != null)
                searchMetrics["extremeFaceCount"] = faces.Count(f => Math.Abs(f.Origin.Z - highest) < 1e-7);
            // Several separate faces can share the extreme height; each is tried and then compared
            // by rank below.
            foreach (var face in faces.Where(f => Math.Abs(f.Origin.Z - highest) < 1e-7))
            {
                var curves = face.GetEdgesAsCurveLoops().SelectMany(loop => loop).Take(1025).ToList(); ConduitMeasurementProbe.Need(curves.Count > 0 && curves.Count <= 1024, "Panel top edge inventory is empty or exceeds1024.");
                // A full circle contributes its four axis-extreme points so that the bounding box
                // below still covers it.
                var points = curves.SelectMany(c => c is Arc a && !a.IsBound ? new[] { a.Center + a.XDirection * a.Radius, a.Center - a.XDirection * a.Radius, a.Center + a.YDirection * a.Radius, a.Center - a.YDirection * a.Radius } : new[] { c.GetEndPoint(0), c.GetEndPoint(1) }).ToList();
                var min = new XYZ(points.Min(p => p.X), points.Min(p => p.Y), 0); var max = new XYZ(points.Max(p => p.X), points.Max(p => p.Y), 0);
                // The body point is the centre of the face's plan bounding box, placed at the
                // extreme height.
                var body = new XYZ((min.X + max.X) / 2, (min.Y + max.Y) / 2, highest);
                // Moves the box centre only across the lane, by the observed offset. Example: body
                // (0,0,h), outward (0,1,0) and observed (3,2,z) give preferred (0,2,h).
                var preferred = body + outward * (observed - body).DotProduct(outward);
                JObject? searchPlan = null;
                JArray sampleCandidates;
                if (searchEnabled)
                {
                    searchPlan = ConduitPanelEntryCandidatePolicy.Plan(new JObject { ["preferred"] = ConduitMeasurementProbe.Json(preferred), ["bodyCenter"] = ConduitMeasurementProbe.Json(body), ["across"] = ConduitMeasurementProbe.Json(across), ["along"] = ConduitMeasurementProbe.Json(along), ["outerDiameterFt"] = od, ["clearanceFt"] = clearance, ["epsilonFt"] = 1e-5 });
                    ConduitMeasurementProbe.Need((bool?)searchPlan["ok"] == true, "Bounded panel entry sample search failed: " + searchPlan["unresolved"]?.ToString());
                    sampleCandidates = (JArray)searchPlan["candidates"]!;
                }
                else
                {
                    // With no occupied entries only the preferred point is tried. Otherwise
                    // offsets -8..8 on both axes (289 cells) are ordered by squared distance, then
                    // i, then j, and the first 256 are kept. The step is od + 2*clearance +
                    // 0.00002, so od 0.1 and clearance 0.05 give 0.20002 ft.
                    sampleCandidates = new JArray((occupied.Count == 0 ? new[] { new int[2] } : Enumerable.Range(-8, 17).SelectMany(i => Enumerable.Range(-8, 17).Select(j => new[] { i, j })).OrderBy(ij => ij[0] * ij[0] + ij[1] * ij[1]).ThenBy(ij => ij[0]).ThenBy(ij => ij[1]).Take(256).ToArray()).Select((ij, rank) => new JObject { ["position"] = ConduitMeasurementProbe.Json(preferred + across * (ij[0] * (od + 2 * clearance + .00002)) + along * (ij[1] * (od + 2 * clearance + .00002))), ["rank"] = rank }));
                }
                int sampleIndex = 0;
                foreach (JObject sampleCandidate in sampleCandidates.OfType<JObject>())
                {
                    // The rank comes from the sample ordering and is what later candidates are
                    // compared on; sampleIndex counts attempts on this face.
                    var candidate = ConduitMeasurementProbe.Point(sampleCandidate["position"]); int candidateIndex = (int)sampleCandidate["rank"]!; sampleIndex++;
                    if (searchMetrics != null) searchMetrics["actualCandidateSamplesAttempted"] = (int)searchMetrics["actualCandidateSamplesAttempted"]! + 1;
                    var xyz = face.Project(candidate);
                    // The sample must already lie on the face plane within 1e-6 ft and inside its
                    // trimmed outline; points that project from elsewhere are rejected, not moved.
                    if (xyz == null || xyz.XYZPoint.DistanceTo(candidate) > 1e-6 || !face.IsInside(xyz.UVPoint))
                    {
                        if (searchMetrics != null) searchMetrics["projectionOrOutsideFaceRejections"] = (int)searchMetrics["projectionOrOutsideFaceRejections"]! + 1;
                        continue;
                    }
                    // The required radius is od/2 + clearance + 0.00001; for od 0.1 and clearance
                    // 0.05 that is 0.10001 ft.
                    double nearest = curves.Min(c => BoundaryDistance(c, candidate)), required = od / 2 + clearance + .00001;
                    if (nearest < required) { if (searchMetrics != null) searchMetrics["boundaryDiskRejections"] = (int)searchMetrics["boundaryDiskRejections"]! + 1; continue; }
                    if (searchMetrics != null) searchMetrics["validFaceDiskCandidateCount"] = (int)searchMetrics["validFaceDiskCandidateCount"]! + 1;
                    // Usable width is the diameter left after clearance and the epsilon. Example:
                    // nearest 0.3, clearance 0.05 gives 2*(0.3-0.05-0.00001) = 0.49998 ft.
                    double usable = 2 * (nearest - clearance - .00001);
                    if (!ConduitPanelEntrySpacingPolicy.IsClear(ConduitMeasurementProbe.Json(candidate), od, clearance, occupied))
                    {
                        if (searchMetrics != null) searchMetrics["occupiedEntryRejections"] = (int)searchMetrics["occupiedEntryRejections"]! + 1;
                        continue;
                    }
                    // The origin keeps the sample's plan position, and its height comes from
                    // OutsideFaceZ given the face height, the disk radius and the side; the proof
                    // records every measured input.
                    candidates.Add(new JObject { ["origin"] = ConduitMeasurementProbe.Json(new XYZ(candidate.X, candidate.Y, ConduitEntryAxisPolicy.OutsideFaceZ(candidate.Z, required, side))), ["across"] = ConduitMeasurementProbe.Json(across), ["along"] = ConduitMeasurementProbe.Json(along), ["usableWidthFt"] = usable, ["usableDepthFt"] = usable, ["candidateIndex"] = candidateIndex, ["occupiedEntryCount"] = occupied.Count, ["maximumBankCount"] = 1, ["capacityBasis"] = "single-circular-bank-disk-only-not-multiple-bank-rectangle-proof", ["installationMode"] = side > 0 ? "overhead" : "underground", ["entryStatus"] = side > 0 ? "actual-BRep-top-coordination-stub-not-a-physical-port" : "actual-BRep-bottom-coordination-stub-not-a-physical-port", ["sourceOwnerUniqueId"] = panel, ["sourceKey"] = source, ["proof"] = new JObject { ["sourceTypeUniqueId"] = sourceDoc.GetElement(panelInstance.GetTypeId())?.UniqueId, ["occupiedEntries"] = occupied.DeepClone(), ["observedSourcePosition"] = ConduitMeasurementProbe.Json(observed), ["initialMainDirection"] = ConduitMeasurementProbe.Json(lane), ["actualFacePoint"] = ConduitMeasurementProbe.Json(candidate), ["actualFaceNormal"] = ConduitMeasurementProbe.Json(face.FaceNormal), ["nearestActualBoundaryDistanceFt"] = nearest, ["requiredDiskRadiusFt"] = required, ["edgeCount"] = curves.Count, ["actualExtremeFaceZFt"] = highest, [side > 0 ? "actualHighestFaceZFt" : "actualLowestFaceZFt"] = highest, ["measuredFaceSide"] = side > 0 ? "top" : "bottom", ["outwardVerticalSign"] = side, ["epsilonFt"] = 1e-5 } });
                    // Without the search, the first accepted sample ends work on this face.
                    if (!searchEnabled) break;
                    // Search mode also records where the accepted sample sat in the plan before it
                    // stops on this face.
                    candidates.Last()!["proof"]![(object)"entryFootprintSearch"] = new JObject
                    {
                        ["attemptedOnFace"] = sampleIndex,
                        ["selectedRank"] = candidateIndex,
                        ["selectedSearchBasis"] = sampleCandidate["searchBasis"]!.DeepClone(),
                        ["gridI"] = sampleCandidate["gridI"]!.DeepClone(),
                        ["gridJ"] = sampleCandidate["gridJ"]!.DeepClone(),
                        ["candidateCount"] = sampleCandidates.Count,
                        ["candidateCap"] = 256,
                        ["stepFt"] = searchPlan!["stepFt"]!.DeepClone(),
                        ["actualFaceEdgeCenter"] = ConduitMeasurementProbe.Json(body),
                        ["legacyPreferred"] = ConduitMeasurementProbe.Json(preferred),
                        ["scope"] = "Selected point passed unchanged actual native face, full-boundary disk and occupied-entry checks; no physical port inferred."
                    };
                    // At most one candidate comes from each face, so duplicates can only come from
                    // different faces.
                    break;
                }
            }
            // Counted before the rank filter, so it includes faces that later lose on rank.
            if (searchMetrics != null) searchMetrics["eligibleFaceCandidateCount"] = candidates.Count;
            if (candidates.Count > 0)
            {
                // Keep only the candidates of the earliest sample rank; the result must then be unique.
                int candidateRank = candidates.Min(m => (int)m["candidateIndex"]!);
                candidates = candidates.Where(m => (int)m["candidateIndex"]! == candidateRank).ToList();
            }
            if (searchMetrics != null)
            {
                searchMetrics["eligibleSelectedFaceCount"] = candidates.Count;
                // Positions are compared as compact JSON text, so two faces giving the same point
                // count once.
                searchMetrics["eligibleSelectedPositionCount"] = candidates.Select(m => m["proof"]!["actualFacePoint"]!.ToString(Newtonsoft.Json.Formatting.None)).Distinct(System.StringComparer.Ordinal).Count();
            }
            // Two faces tied at the best rank fail here as well as no faces at all, rather than
            // one being picked.
            ConduitMeasurementProbe.Need(candidates.Count == 1, "No unique extreme native enclosure face provides the lane-aligned OD/clearance disk; no entry was invented.");
            JObject result = candidates[0]; if (searchMetrics != null) result["proof"]![(object)"entryFootprintSearchMetrics"] = searchMetrics.DeepClone();
            // The raw instance axes and the resolver output are added only when the horizontal
            // policy produced the axes.
            if (horizontalEnabled) { result["proof"]![(object)"instanceAxes"] = frame.DeepClone(); result["proof"]![(object)"horizontalFrameResolution"] = horizontalResolution!.DeepClone(); }
            // The proof is copied to the top level as well as kept inside the frame.
            return new JObject { ["ok"] = true, ["complete"] = true, ["frame"] = result, ["proof"] = result["proof"]!.DeepClone(), ["unresolved"] = new JArray(), ["canApply"] = false };
        }
        catch (Exception ex) when (!(ex is Autodesk.Revit.Exceptions.RegenerationFailedException)) { var failure = ConduitMeasurementProbe.Failure(ex); if (frame != null) failure["instanceAxes"] = frame.DeepClone(); if (horizontalResolution != null) failure["horizontalFrameResolution"] = horizontalResolution.DeepClone(); if (searchMetrics != null) failure["entryFootprintSearchMetrics"] = searchMetrics.DeepClone(); return failure; }
        finally { foreach (Solid s in owned) s.Dispose(); }
    }
}
