using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB;
using FentaRel.Helpers;

namespace FentaRel.Services
{
    /// <summary>
    /// Detects and corrects unnecessary elevation offsets in Revit MEP networks
    /// (the "dog-leg" / unnecessary-offset pattern).
    ///
    /// Horizontals are walked by connected component (BFS over connector
    /// adjacency); a non-horizontal ramp linking two horizontals whose
    /// elevations are within MaxNetOffset is reported as a dog-leg, unless the
    /// ramp's horizontal run exceeds MaxOffsetHorizontalRun.
    /// </summary>
    public partial class CoordinationService
    {
        private readonly Document _doc;

        /// <summary>
        /// Optional view-scope filter. When set, only MEP curves visible in this
        /// view are considered for offset elimination.
        /// </summary>
        public View ScopeView { get; set; }

        /// <summary>
        /// Optional level scope filter. Used only when ScopeView is not set;
        /// then only MEP curves on the given levels are considered.
        /// </summary>
        public IList<ElementId> ScopeLevelIds { get; set; }

        /// <summary>
        /// Maximum elevation delta for a network to qualify as a "dog-leg".
        /// Stored internally in decimal feet; UI may present in user-preferred
        /// display units. 1.0 ft = 12 in.
        /// </summary>
        public double MaxNetOffset { get; set; } = 1.0;

        /// <summary>
        /// Maximum horizontal-run length used by the safety guard (decimal feet).
        /// Larger value = catches longer slow ramps. Default 5 ft.
        /// </summary>
        public double MaxOffsetHorizontalRun { get; set; } = 5.0;

        public CoordinationService(Document doc)
        {
            _doc = doc;
        }

        /// <summary>
        /// Detect dog-leg groups in the configured scope. Read-only.
        ///
        /// <list type="number">
        ///   <item>Collect every placed MEP curve in scope (ScopeView, otherwise
        ///         ScopeLevelIds, otherwise the whole model).</item>
        ///   <item>Build an adjacency map (ElementId → list of ElementIds via
        ///         shared connectors).</item>
        ///   <item>BFS-walk to discover connected components.</item>
        ///   <item>For each component, consider only its horizontal MEP curves
        ///         (end point Z difference below 0.01 ft). Apply the dog-leg
        ///         signature: A and B are horizontals connected to a non-
        ///         horizontal ramp R. If |centerlineZ(A) - centerlineZ(B)| is
        ///         within MaxNetOffset, flag as dog-leg.</item>
        ///   <item>Apply MaxOffsetHorizontalRun as a safety guard: skip ramps
        ///         whose horizontal length exceeds that bound (these are true
        ///         slow transitions, not unnecessary).</item>
        /// </list>
        /// </summary>
        public IList<DogLegGroup> DetectUnnecessaryOffsets()
        {
            (var allCurves, var horizontalCache, var curveById, var adj) = BuildWorkingSet();

            if (allCurves.Count == 0)
                return new List<DogLegGroup>();

            var visited = new HashSet<ElementId>();
            var result = new List<DogLegGroup>();

            // Each component is walked once. Seeds already reached from an earlier seed are
            // skipped, because visited persists across iterations.
            foreach (var seed in allCurves)
            {
                if (visited.Contains(seed.Id))
                    continue;

                var network = WalkNetwork(seed.Id, adj, curveById, visited);
                var networkGroups = FindDogLegsInNetwork(network, adj, curveById, horizontalCache);
                result.AddRange(networkGroups);
            }

            return result;
        }

        /// <summary>
        /// Apply offset elimination to the supplied groups. Returns the count
        /// successfully modified; failures are silently skipped.
        /// Must be called inside a Revit Transaction.
        /// </summary>
        public int EliminateOffsets(IList<DogLegGroup> groups)
        {
            int modified = 0;

            foreach (var g in groups)
            {
                try
                {
                    // One failing group does not stop the rest. Only groups where FlattenDogLeg
                    // returns true are counted.
                    if (FlattenDogLeg(g))
                        modified++;
                }
                catch { /* Skip failures */ }
            }

            return modified;
        }

        /// <summary>
        /// Dry-run count for the Normalize action exposed in the dialog's preview
        /// label. Returns (QualifyingRunCount, PipeAdjustmentCount).
        /// </summary>
        public (int QualifyingRunCount, int PipeAdjustmentCount) PreviewNormalization(
            ElevationReference elevRef,
            RunNormTarget normTarget)
        {
            (var allCurves, var horizontalCache, var curveById, var adj) = BuildWorkingSet();

            if (allCurves.Count == 0)
                return (0, 0);

            int qualifyingRuns = 0;
            int pipeAdj = 0;
            var visited = new HashSet<ElementId>();

            foreach (var seed in allCurves)
            {
                if (visited.Contains(seed.Id))
                    continue;

                var network = WalkNetwork(seed.Id, adj, curveById, visited);
                var horizontals = GetHorizontals(network, horizontalCache);
                // A component with fewer than two horizontals has nothing to align. It is neither
                // counted here nor touched by NormalizeRunElevations.
                if (horizontals.Count < 2) continue;

                // The target is shared by every horizontal in the component. It is the lowest,
                // highest or mean reference height, measured at the top, bottom or centre as
                // chosen.
                double targetRef = ComputeTargetRef(horizontals, elevRef, normTarget);

                foreach (var h in horizontals)
                {
                    double halfH = GetHalfHeight(h);
                    double desired = RefToCenter(targetRef, halfH, elevRef);
                    double current = GetElevation(h);
                    // This uses the same 0.001 ft threshold as NormalizeRunElevations, so the
                    // preview count matches what would actually move.
                    if (Math.Abs(desired - current) >= 0.001)
                        pipeAdj++;
                }

                // A qualifying run is counted even if none of its horizontals needs to move.
                qualifyingRuns++;
            }

            return (qualifyingRuns, pipeAdj);
        }

        /// <summary>
        /// Normalize horizontal MEP elevations within each connected run.
        /// Must be called inside a Revit Transaction.
        /// Returns the number of horizontal MEP curve centerlines that were moved.
        /// </summary>
        public int NormalizeRunElevations(
            ElevationReference elevRef,
            RunNormTarget normTarget)
        {
            (var allCurves, var horizontalCache, var curveById, var adj) = BuildWorkingSet();

            if (allCurves.Count == 0)
                return 0;

            int moved = 0;
            var visited = new HashSet<ElementId>();

            foreach (var seed in allCurves)
            {
                if (visited.Contains(seed.Id))
                    continue;

                var network = WalkNetwork(seed.Id, adj, curveById, visited);
                var horizontals = GetHorizontals(network, horizontalCache);
                if (horizontals.Count < 2) continue;

                double targetRef = ComputeTargetRef(horizontals, elevRef, normTarget);

                foreach (var h in horizontals)
                {
                    double halfH = GetHalfHeight(h);
                    double desired = RefToCenter(targetRef, halfH, elevRef);
                    double current = GetElevation(h);
                    double delta = desired - current;

                    // Differences under 0.001 ft are treated as already aligned and the curve is
                    // left alone.
                    if (Math.Abs(delta) < 0.001) continue;

                    var lc = h.Location as LocationCurve;
                    if (lc == null) continue;

                    try
                    {
                        var pt0 = lc.Curve.GetEndPoint(0);
                        var pt1 = lc.Curve.GetEndPoint(1);
                        // Both endpoints shift by the same delta, so the curve keeps its plan
                        // position, length and direction. Connected elements are not moved by this
                        // code.
                        lc.Curve = Line.CreateBound(
                            new XYZ(pt0.X, pt0.Y, pt0.Z + delta),
                            new XYZ(pt1.X, pt1.Y, pt1.Z + delta));
                        moved++;
                    }
                    catch { }
                }
            }

            return moved;
        }

        // ------------------------------------------------------------------
        // Working-set construction
        // ------------------------------------------------------------------

        private (List<MEPCurve> AllCurves,
                Dictionary<ElementId, bool> HorizontalCache,
                Dictionary<ElementId, MEPCurve> CurveById,
                Dictionary<ElementId, List<ElementId>> Adjacency) BuildWorkingSet()
        {
            var raw = GetScopedElements().OfType<MEPCurve>().ToList();

            // Cache horizontal classification once so later lookups are a
            // dictionary hit.
            var horizCache = new Dictionary<ElementId, bool>(raw.Count);
            // Classification is computed once per curve, so later passes all see the same
            // horizontal or non-horizontal answer.
            foreach (var m in raw)
                horizCache[m.Id] = IsHorizontal(m);

            var curveById = raw.ToDictionary(c => c.Id, c => c);
            var adj = BuildAdjacency(raw, curveById);

            return (raw, horizCache, curveById, adj);
        }

        private IList<Element> GetScopedElements()
        {
            // View scope takes precedence over level scope.
            if (ScopeView != null)
                return CollectMEPCurvesInView(ScopeView);

            // No view scope — level scope alone.
            if (ScopeLevelIds != null && ScopeLevelIds.Count > 0)
                return CollectMEPCurvesByLevels(ScopeLevelIds);

            // No scope at all — whole model.
            return ElementHelper.GetAllMEPCurves(_doc);
        }

        /// <summary>
        /// Collects placed MEP curves visible in the given view, using an
        /// ElementMulticategoryFilter on a view-scoped FilteredElementCollector.
        /// </summary>
        private IList<Element> CollectMEPCurvesInView(View view)
        {
            var mepFilter = new ElementMulticategoryFilter(MepCurveCategories());
            // The view id restricts the collector to elements visible in that view.
            return new FilteredElementCollector(_doc, view.Id)
                .WherePasses(mepFilter)
                .WhereElementIsNotElementType()
                .ToList();
        }

        private IList<Element> CollectMEPCurvesByLevels(IList<ElementId> levelIds)
        {
            var mepFilter = new ElementMulticategoryFilter(MepCurveCategories());
            // A set makes each per-curve level check a hash lookup.
            var levelSet = new HashSet<ElementId>(levelIds);
            return new FilteredElementCollector(_doc)
                .WherePasses(mepFilter)
                .WhereElementIsNotElementType()
                .OfType<MEPCurve>()
                .Where(mep => levelSet.Contains(GetMEPCurveLevelId(mep)))
                .Cast<Element>()
                .ToList();
        }

        private static List<BuiltInCategory> MepCurveCategories() => new()
        {
            BuiltInCategory.OST_PipeCurves,
            BuiltInCategory.OST_DuctCurves,
            BuiltInCategory.OST_FlexDuctCurves,
            BuiltInCategory.OST_FlexPipeCurves,
            BuiltInCategory.OST_Conduit,
            BuiltInCategory.OST_CableTray,
        };

        /// <summary>
        /// Build a connector-based adjacency map. Two curves are considered
        /// adjacent when one connector on A is connected to one connector on B.
        /// This does not depend on Revit's MEPSystem reconstruction.
        /// </summary>
        private static Dictionary<ElementId, List<ElementId>> BuildAdjacency(
            IList<MEPCurve> curves,
            Dictionary<ElementId, MEPCurve> curveById)
        {
            var adj = new Dictionary<ElementId, List<ElementId>>(curves.Count);
            foreach (var c in curves)
                adj[c.Id] = new List<ElementId>();

            foreach (var curve in curves)
            {
                foreach (Connector conn in curve.ConnectorManager.Connectors)
                {
                    if (!conn.IsConnected) continue;

                    foreach (Connector refConn in conn.AllRefs)
                    {
                        // Only curve-to-curve links count. Connectors owned by anything that is
                        // not an MEPCurve are skipped, so curves that meet only through such an
                        // element fall into separate components.
                        if (refConn.Owner is not MEPCurve neighbor) continue;
                        // Neighbours outside the scoped set are ignored. This keeps every walk,
                        // and every later edit, inside the chosen view, levels or model.
                        if (!curveById.ContainsKey(neighbor.Id)) continue; // out of scope
                        // A pair can be joined through more than one connector, or AllRefs can
                        // list the same neighbour twice. The check keeps each neighbour once per
                        // list.
                        if (adj[curve.Id].Contains(neighbor.Id)) continue;

                        adj[curve.Id].Add(neighbor.Id);
                    }
                }
            }

            return adj;
        }

        /// <summary>
        /// BFS walk from a seed element, returning every visited curve. The
        /// caller mutates `visited` to avoid re-walking the same component.
        /// O(V + E) per component.
        /// </summary>
        private static List<MEPCurve> WalkNetwork(
            ElementId seedId,
            Dictionary<ElementId, List<ElementId>> adj,
            Dictionary<ElementId, MEPCurve> curveById,
            HashSet<ElementId> visited)
        {
            var component = new List<MEPCurve>();
            var queue = new Queue<ElementId>();
            queue.Enqueue(seedId);

            while (queue.Count > 0)
            {
                var current = queue.Dequeue();
                // Several neighbours can queue the same id before it is dequeued, so membership is
                // settled here. Add returns false for an id already walked, and that copy is
                // dropped.
                if (!visited.Add(current)) continue;

                if (curveById.TryGetValue(current, out var curve))
                    component.Add(curve);

                if (!adj.TryGetValue(current, out var neighbors)) continue;
                foreach (var nbrId in neighbors)
                {
                    // This only trims the queue; the check at dequeue is still needed because
                    // duplicates can already be waiting.
                    if (!visited.Contains(nbrId))
                        queue.Enqueue(nbrId);
                }
            }

            return component;
        }

        private static List<MEPCurve> GetHorizontals(
            List<MEPCurve> network,
            Dictionary<ElementId, bool> horizontalCache)
        {
            return network.Where(m => horizontalCache.TryGetValue(m.Id, out var h) && h).ToList();
        }

        /// <summary>
        /// Within a single network, find dog-leg candidates: pairs of
        /// horizontals (A, B) that are linked through a non-horizontal ramp R,
        /// where A and B's centerline Z values are within MaxNetOffset of each
        /// other. Each result describes an ordered triple (A, R, B).
        /// </summary>
        private IList<DogLegGroup> FindDogLegsInNetwork(
            List<MEPCurve> network,
            Dictionary<ElementId, List<ElementId>> adj,
            Dictionary<ElementId, MEPCurve> curveById,
            Dictionary<ElementId, bool> horizontalCache)
        {
            var groups = new List<DogLegGroup>();
            // A dog-leg needs three distinct curves, so smaller components are skipped before any
            // ramp is examined.
            if (network.Count < 3) return groups;   // need at least A, R, B

            foreach (var ramp in network)
            {
                // A curve missing from the cache is treated as non-horizontal and can act as a
                // ramp.
                if (horizontalCache.TryGetValue(ramp.Id, out var rampIsHorizontal) && rampIsHorizontal)
                    continue;   // never flatten a real horizontal

                if (!adj.TryGetValue(ramp.Id, out var rampNbrs)) continue;

                MEPCurve? pipeA = null, pipeB = null;
                foreach (var nbrId in rampNbrs)
                {
                    if (!curveById.TryGetValue(nbrId, out var nbr)) continue;
                    if (!horizontalCache.TryGetValue(nbrId, out var nbrIsH)) continue;

                    if (nbrIsH)
                    {
                        // Only the first two horizontal neighbours in adjacency order become A and
                        // B. A ramp with three or more horizontal neighbours is judged on those
                        // two alone.
                        if (pipeA == null) pipeA = nbr;
                        else if (pipeB == null) { pipeB = nbr; break; }
                    }
                }

                if (pipeA == null || pipeB == null) continue;

                var deltaZ = Math.Abs(GetElevation(pipeA) - GetElevation(pipeB));
                // Example: A centre at 10.00 ft and B at 10.75 ft give deltaZ 0.75. That is within
                // the default 1.0, so the pair qualifies. A 1.25 ft difference would be skipped.
                if (deltaZ > MaxNetOffset) continue;   // not a dog-leg, just a transition

                // Safety guard: protect long slow ramps. A ramp longer than
                // MaxOffsetHorizontalRun is treated as intentional and skipped.
                var rampLen = HorizontalLength(ramp);
                // The run is measured in plan. A ramp running 3 ft in X and 4 ft in Y is 5 ft
                // long, which is exactly the default limit, so it is still kept as a candidate.
                if (rampLen > MaxOffsetHorizontalRun) continue;

                // Emit at most one DogLegGroup per ramp.
                groups.Add(new DogLegGroup
                {
                    SegmentA = pipeA,
                    RampCurve = ramp,
                    SegmentB = pipeB,
                    NetElevationDelta = deltaZ,
                    RampHorizontalLength = rampLen,
                });
            }

            return groups;
        }

        // ------------------------------------------------------------------
        // Elevation helpers
        // ------------------------------------------------------------------

        private static double ComputeTargetRef(
            List<MEPCurve> horizontals,
            ElevationReference elevRef,
            RunNormTarget normTarget)
        {
            var refs = horizontals.Select(m => GetRefElevation(m, elevRef)).ToList();
            // Example with FlatBottom: centres 10.0 ft and 10.2 ft with half-heights 0.5 ft and
            // 0.25 ft give bottoms 9.5 ft and 9.95 ft. LowestInRun picks 9.5 ft, and the second
            // curve's centre becomes 9.5 + 0.25 = 9.75 ft.
            return normTarget switch
            {
                RunNormTarget.LowestInRun  => refs.Min(),
                RunNormTarget.HighestInRun => refs.Max(),
                _                          => refs.Average(),
            };
        }

        private static double RefToCenter(double targetRef, double halfH, ElevationReference elevRef)
        {
            // This is the inverse of GetRefElevation: it turns a shared top or bottom height back
            // into this curve's own centreline height.
            return elevRef switch
            {
                ElevationReference.FlatTop    => targetRef - halfH,
                ElevationReference.FlatBottom => targetRef + halfH,
                _                             => targetRef,
            };
        }

        private static double GetRefElevation(MEPCurve curve, ElevationReference elevRef)
        {
            double z = GetElevation(curve);
            double halfH = GetHalfHeight(curve);
            return elevRef switch
            {
                ElevationReference.FlatTop    => z + halfH,
                ElevationReference.FlatBottom => z - halfH,
                _                             => z,
            };
        }

        /// <summary>
        /// The half-height comes from the first connector with a round, rectangular or oval
        /// profile. For any other profile, or if reading the connectors throws, the result is 0, so
        /// top and bottom then equal the centreline.
        /// </summary>
        private static double GetHalfHeight(MEPCurve curve)
        {
            try
            {
                foreach (Connector conn in curve.ConnectorManager.Connectors)
                {
                    var shape = conn.Shape;
                    if (shape == ConnectorProfileType.Round)
                        return conn.Radius;
                    if (shape == ConnectorProfileType.Rectangular ||
                        shape == ConnectorProfileType.Oval)
                        return conn.Height / 2.0;
                }
            }
            catch { }
            return 0.0;
        }

        // ------------------------------------------------------------------
        // Flatten — called only from EliminateOffsets
        // ------------------------------------------------------------------

        private bool FlattenDogLeg(DogLegGroup group)
        {
            var pipeA = group.SegmentA;
            var pipeB = group.SegmentB;
            var ramp  = group.RampCurve;

            Connector? connA = GetConnectorToward(pipeA, ramp);
            Connector? connB = GetConnectorToward(pipeB, ramp);
            if (connA == null || connB == null) return false;

            // Example: A at 10.0 ft and B at 10.5 ft give 10.25 ft. This value is used only in the
            // non-collinear branch.
            double newElevation = (GetElevation(pipeA) + GetElevation(pipeB)) * 0.5;

            var curveA = (pipeA.Location as LocationCurve)?.Curve;
            var curveB = (pipeB.Location as LocationCurve)?.Curve;
            if (curveA == null || curveB == null) return false;

            var dirA = (curveA.GetEndPoint(1) - curveA.GetEndPoint(0)).Normalize();
            var dirB = (curveB.GetEndPoint(1) - curveB.GetEndPoint(0)).Normalize();
            // The absolute value makes A and B count as collinear whether they point the same way
            // or opposite ways. A dot product of 0.98 allows roughly 11.5 degrees between them.
            bool sameDir = Math.Abs(dirA.DotProduct(dirB)) > 0.98;

            if (sameDir)
            {
                var aStart = GetFarEndPoint(pipeA, ramp);
                var bEnd = GetFarEndPoint(pipeB, ramp);
                if (aStart == null || bEnd == null) return false;

                bool farIsStart = aStart.DistanceTo(curveA.GetEndPoint(0)) <= aStart.DistanceTo(curveA.GetEndPoint(1));
                (pipeA.Location as LocationCurve)!.Curve = farIsStart ? Line.CreateBound(aStart, bEnd) : Line.CreateBound(bEnd, aStart);

                var bDetach = GetConnectorAwayFrom(pipeB, ramp);
                Connector? bOuter = null;
                if (bDetach != null && bDetach.IsConnected)
                    foreach (Connector other in bDetach.AllRefs)
                        if (other.Owner.Id != pipeB.Id) { bOuter = other; break; }
                var aAttach = connA;
                _doc.Delete(ramp.Id);
                // The ramp and B are removed only after A has taken their span.
                _doc.Delete(pipeB.Id);
                // A takes over B's outer connection. If either connector is missing, A is
                // stretched without reconnecting.
                if (bOuter != null && aAttach != null)
                    aAttach.ConnectTo(bOuter);
            }
            else
            {
                // When A and B are not collinear, only the ramp is changed. It is laid flat at the
                // midpoint height of A and B, and A and B keep their own heights.
                var rampLocation = ramp.Location as LocationCurve;
                if (rampLocation == null) return false;

                var s = rampLocation.Curve.GetEndPoint(0);
                var e = rampLocation.Curve.GetEndPoint(1);
                rampLocation.Curve = Line.CreateBound(
                    new XYZ(s.X, s.Y, newElevation),
                    new XYZ(e.X, e.Y, newElevation));
            }

            return true;
        }

        // ------------------------------------------------------------------
        // Geometry helpers
        // ------------------------------------------------------------------

        private static bool IsHorizontal(MEPCurve curve, double tolerance = 0.01)
        {
            var lc = curve.Location as LocationCurve;
            if (lc == null) return false;
            var c = lc.Curve;
            // The default tolerance of 0.01 ft, about 0.12 in, absorbs small end-Z noise. Curves
            // with no LocationCurve are never horizontal.
            return Math.Abs(c.GetEndPoint(0).Z - c.GetEndPoint(1).Z) < tolerance;
        }

        private static double GetElevation(MEPCurve curve)
        {
            var lc = curve.Location as LocationCurve;
            if (lc == null) return 0;
            var c = lc.Curve;
            // The midpoint Z is used, which is exact for the horizontal curves this is mostly
            // applied to. Curves with no LocationCurve report 0.
            return (c.GetEndPoint(0).Z + c.GetEndPoint(1).Z) * 0.5;
        }

        private static double HorizontalLength(MEPCurve curve)
        {
            var lc = curve.Location as LocationCurve;
            if (lc == null) return 0;
            var c = lc.Curve;
            var p0 = c.GetEndPoint(0);
            var p1 = c.GetEndPoint(1);
            // Z is ignored, so a steep ramp and a flat run with the same plan footprint have the
            // same length.
            return Math.Sqrt(
                (p1.X - p0.X) * (p1.X - p0.X) +
                (p1.Y - p0.Y) * (p1.Y - p0.Y));
        }

        private static Connector? GetConnectorToward(MEPCurve source, MEPCurve target)
        {
            foreach (Connector conn in source.ConnectorManager.Connectors)
            {
                if (!conn.IsConnected) continue;
                foreach (Connector other in conn.AllRefs)
                {
                    if (other.Owner.Id == target.Id)
                        return conn;
                }
            }
            return null;
        }

        private static Connector? GetConnectorAwayFrom(MEPCurve source, MEPCurve exclude)
        {
            foreach (Connector conn in source.ConnectorManager.Connectors)
            {
                bool toward = false;
                if (conn.IsConnected)
                {
                    foreach (Connector other in conn.AllRefs)
                    {
                        if (other.Owner.Id == exclude.Id) { toward = true; break; }
                    }
                }
                // The first connector not joined to the excluded curve is returned, and this
                // includes connectors that are not connected at all.
                if (!toward) return conn;
            }
            return null;
        }

        private static XYZ? GetFarEndPoint(MEPCurve curve, MEPCurve exclude)
        {
            var lc = curve.Location as LocationCurve;
            if (lc == null) return null;

            var other = GetConnectorAwayFrom(curve, exclude);
            // The connector origin is used as the far end instead of a curve endpoint, so it is
            // taken from the side facing away from the excluded curve.
            return other?.Origin;
        }
    }

    /// <summary>
    /// Represents a dog-leg group: pipeA -> ramp -> pipeB that should be flattened.
    /// </summary>
    public class DogLegGroup
    {
        public MEPCurve SegmentA { get; set; }   // First pipe
        public MEPCurve RampCurve { get; set; }  // The ramp between them
        public MEPCurve SegmentB { get; set; }   // Second pipe
        public double NetElevationDelta { get; set; }   // ft, decimal — |Z(A) - Z(B)|
        public double RampHorizontalLength { get; set; } // ft, decimal — safety-guard evidence

        public override string ToString()
        {
            // NetElevationDelta is stored in feet and shown in inches. For example, 0.5 ft prints
            // as ±6.00".
            return $"Dog-leg: ±{NetElevationDelta * 12:F2}\" over {RampHorizontalLength:F1}' " +
                   $"(Ramp id={RampCurve?.Id.Value})";
        }
    }
}
