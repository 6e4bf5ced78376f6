/*
 * Lays out Revit conduit runs from an electrical panel to the end devices of each circuit assigned
 * to it, and reports what was built. RoutePanel checks the panel, picks a conduit type and a trunk
 * height, then calls RouteCircuit once per circuit with one shared RouteResult. RouteCircuit
 * gathers device points, orders them greedily from the panel, and has ConduitRouteGeometry turn
 * them into points and edges. It creates one conduit per edge and then tries elbows at two-edge
 * joints. Every catch here lets RegenerationFailedException through, so that exception always
 * reaches the caller, while other failures become notes or error text.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Electrical;
using FentaRel.Models;
using FentaRel.Services.Clash.Core;
using FentaRel.Services.Electrical;

namespace FentaRel.Services
{
    /// <summary>
    /// Holds no state besides the document, so one instance can route several panels in turn; the
    /// caller must supply whatever transaction Conduit.Create and Regenerate need.
    /// </summary>
    public class ConduitRouterService
    {
        private readonly Document _doc;
        public ConduitRouterService(Document doc) { _doc = doc; }

        /// <summary>
        /// Returns a RouteResult in every case except a RegenerationFailedException; Ok stays false
        /// for the early validation failures.
        /// </summary>
        public RouteResult RoutePanel(ElementId panelId, ElectricalSettings settings)
        {
            var bag = new RouteResult();
            try
            {
                if (panelId == null || panelId == ElementId.InvalidElementId)
                { bag.Error = "Invalid panel id."; return bag; }
                var panel = _doc.GetElement(panelId) as FamilyInstance;
                if (panel == null)
                { bag.Error = "Element is not a panel FamilyInstance."; return bag; }
                var conduitTypeId = ResolveConduitType(settings.ConduitTypeName);
                if (conduitTypeId == ElementId.InvalidElementId)
                { bag.Error = "No ConduitType found in the project."; return bag; }
                // Missing or invalid level ids collapse to InvalidElementId, which also goes to
                // Conduit.Create and makes the elevation call get a null Level.
                var levelId = panel.LevelId != null && panel.LevelId != ElementId.InvalidElementId ? panel.LevelId : ElementId.InvalidElementId;
                // The result becomes the trunkZ handed to ConduitRouteGeometry.Build for every
                // circuit of this panel.
                var level = ProjectLevelElevation.Absolute(levelId != ElementId.InvalidElementId ? _doc.GetElement(levelId) as Level : null, settings.TrunkHeightFt);
                var panelXY = GetXY(panel);
                if (panelXY == null)
                { bag.Error = "Panel has no XY location."; return bag; }
                // The route starts at the panel's top: location Z is raised to the bounding-box
                // top when that is higher, and a failed bounding-box read keeps the location Z.
                double panelTopZ = panelXY.Z;
                try { var bb = panel.get_BoundingBox(null); if (bb != null && bb.Max.Z > panelTopZ) panelTopZ = bb.Max.Z; }
                catch (Exception ex) when (!(ex is Autodesk.Revit.Exceptions.RegenerationFailedException)) { }
                var systems = panel.MEPModel?.GetAssignedElectricalSystems();
                if (systems == null || systems.Count == 0)
                { bag.Ok = true; bag.Error = "Panel has no assigned circuits."; return bag; }
                foreach (var sys in systems)
                {
                    bag.CircuitsAttempted++;
                    var circuitTypeId = ResolveConduitTypeForCircuit(sys, conduitTypeId);
                    double prescribedDiameterFt = ReadPrescribedConduitDiameter(sys);
                    // The bag is passed in so RouteCircuit can add conduit ids directly, while the
                    // per-circuit counts come back through the outcome.
                    var outcome = RouteCircuit(sys, panelXY, panelTopZ, level, levelId, circuitTypeId, prescribedDiameterFt, bag);
                    bag.Outcomes.Add(outcome);
                    // A circuit counts as routed when at least one segment was created, even if
                    // other segments or joints failed.
                    if (outcome.SegmentsCreated > 0) bag.CircuitsRouted++;
                    if (outcome.SkippedUnsupported) bag.SkippedUnsupported++;
                }
                bag.Ok = true;
                return bag;
            }
            catch (Exception ex) when (!(ex is Autodesk.Revit.Exceptions.RegenerationFailedException))
            {
                bag.Ok = false; bag.Error = ex.GetType().Name + ": " + ex.Message; return bag;
            }
        }

        private CircuitOutcome RouteCircuit(ElectricalSystem sys, XYZ panelXY, double panelTopZ, double trunkZ,
            ElementId levelId, ElementId conduitTypeId, double prescribedDiameterFt, RouteResult bag)
        {
            // Builds one outcome per circuit; every early return below leaves SegmentsCreated at
            // zero and explains the reason in Note.
            var outcome = new CircuitOutcome { CircuitId = sys.Id.Value, CircuitName = sys.Name ?? "Circuit" };
            var devices = new List<XYZ>();
            try
            {
                if (sys.Elements != null)
                    foreach (Element el in sys.Elements)
                    {
                        if (el == null) continue;
                        // Members that have electrical systems assigned to them are skipped, so
                        // only elements without their own circuits are treated as end devices.
                        if (el is FamilyInstance fi)
                        {
                            var assigned = fi.MEPModel?.GetAssignedElectricalSystems();
                            if (assigned != null && assigned.Count > 0) continue;
                        }
                        var pt = GetXY(el);
                        if (pt != null) devices.Add(pt);
                    }
            }
            catch (Exception ex) when (!(ex is Autodesk.Revit.Exceptions.RegenerationFailedException))
            { outcome.Note = "Needs review: circuit devices could not be fully read; no route created. " + ex.Message; return outcome; }

            outcome.DeviceCount = devices.Count;
            if (devices.Count == 0) { outcome.Note = "No end-devices on circuit."; return outcome; }

            // Device Z values pass through unchanged; only the order depends on plan distance.
            var ordered = OrderByNearestNeighbor(panelXY, devices);

            ConduitRouteGeometry.Plan plan;
            try
            {
                plan = ConduitRouteGeometry.Build(
                    new Vec3(panelXY.X, panelXY.Y, panelTopZ),
                    trunkZ,
                    ordered.Select(p => new Vec3(p.X, p.Y, p.Z)).ToList());
            }
            catch (InvalidOperationException ex)
            { outcome.Note = "Needs review: " + ex.Message + " No route created."; return outcome; }

            // Checked before any conduit is created: a node with three or more edges is a branch,
            // so the whole circuit is skipped rather than partly built.
            if (plan.IncidentEdges.Any(edges => edges.Count > 2))
            {
                outcome.SkippedUnsupported = true;
                outcome.Note = "Needs review: intermediate device branch requires a junction box or fitting; no route created.";
                return outcome;
            }

            int segmentCount = 0;
            // Keyed by edge index so joints can be matched through IncidentEdges; an edge whose
            // creation failed has no entry, and its joints are skipped without being counted.
            var segments = new Dictionary<int, Conduit>();
            for (int i = 0; i < plan.Edges.Count; i++)
            {
                var edge = plan.Edges[i];
                var p0 = plan.Points[edge.Start];
                var p1 = plan.Points[edge.End];
                var a = new XYZ(p0.X, p0.Y, p0.Z); var b = new XYZ(p1.X, p1.Y, p1.Z);
                try
                {
                    var c = Conduit.Create(_doc, conduitTypeId, a, b, levelId);
                    if (c != null)
                    {
                        // The diameter is set only when the circuit named a parseable size;
                        // otherwise the type's default size stays.
                        if (prescribedDiameterFt > 0) TrySetConduitDiameter(c, prescribedDiameterFt);
                        bag.ConduitIds.Add(c.Id.Value);
                        segments.Add(i, c);
                        segmentCount++;
                    }
                }
                catch (Exception ex) when (!(ex is Autodesk.Revit.Exceptions.RegenerationFailedException))
                {
                    // Only the first creation error is kept, so later failures on the same circuit
                    // do not overwrite it.
                    if (string.IsNullOrEmpty(outcome.Note)) outcome.Note = ex.GetType().Name + ": " + ex.Message;
                }
            }

            int reviewJoints = 0;
            if (segments.Count > 1)
            {
                bool canFitElbows = true;
                // Regenerating first gives the new conduits connector positions to match against;
                // if it fails, no elbows are tried and one review joint is recorded.
                try { _doc.Regenerate(); } catch (Exception ex) when (!(ex is Autodesk.Revit.Exceptions.RegenerationFailedException)) { canFitElbows = false; reviewJoints++; }
                for (int node = 0; canFitElbows && node < plan.Points.Count; node++)
                {
                    var incident = plan.IncidentEdges[node];
                    // Only nodes joining exactly two edges can take an elbow; endpoints with one
                    // edge are left alone.
                    if (incident.Count != 2) continue;
                    if (!segments.TryGetValue(incident[0], out var c0) || !segments.TryGetValue(incident[1], out var c1)) continue;
                    try
                    {
                        var joint = plan.Points[node];
                        var jointXyz = new XYZ(joint.X, joint.Y, joint.Z);
                        var conn0 = EndConnectorAt(c0, jointXyz);
                        var conn1 = EndConnectorAt(c1, jointXyz);
                        // A missing connector within tolerance, or one that is already connected,
                        // counts as a joint for review instead of forcing a fitting.
                        if (conn0 == null || conn1 == null || conn0.IsConnected || conn1.IsConnected)
                        { reviewJoints++; continue; }
                        // Straight joints get no elbow and are counted for review.
                        if (AreCollinear(c0, c1)) { reviewJoints++; continue; }
                        if (_doc.Create.NewElbowFitting(conn0, conn1) == null) reviewJoints++;
                    }
                    catch (Exception ex) when (!(ex is Autodesk.Revit.Exceptions.RegenerationFailedException)) { reviewJoints++; }
                }
            }

            outcome.SegmentsCreated = segmentCount;
            bag.SegmentsCreated += segmentCount;
            if (segmentCount > 0)
            {
                string note = $"Placed {segmentCount} conduit segment(s) for {ordered.Count} device(s); device connectivity requires review.";
                if (reviewJoints > 0) note += $" {reviewJoints} other joint(s) need review.";
                // Any earlier error note is kept in front of the summary, so both appear.
                outcome.Note = string.IsNullOrEmpty(outcome.Note) ? note : outcome.Note + " " + note;
            }
            return outcome;
        }

        /// <summary>
        /// Greedy ordering by plan distance: from the panel it always takes the closest remaining
        /// point, and ties go to the earlier point. Example: start (0,0) with points (5,0), (1,0),
        /// (3,0) gives (1,0), (3,0), (5,0).
        /// </summary>
        private static List<XYZ> OrderByNearestNeighbor(XYZ start, List<XYZ> points)
        {
            var remaining = new List<XYZ>(points);
            var ordered = new List<XYZ>(points.Count);
            var current = start;
            while (remaining.Count > 0)
            {
                int bestIndex = 0;
                double best = double.MaxValue;
                for (int i = 0; i < remaining.Count; i++)
                {
                    double d = HorizDist(current, remaining[i]);
                    if (d < best) { best = d; bestIndex = i; }
                }
                ordered.Add(remaining[bestIndex]);
                current = remaining[bestIndex];
                remaining.RemoveAt(bestIndex);
            }
            return ordered;
        }

        /// <summary>
        /// Ignores Z, so devices stacked at the same XY are distance zero apart.
        /// </summary>
        private static double HorizDist(XYZ a, XYZ b) => Math.Sqrt((a.X - b.X) * (a.X - b.X) + (a.Y - b.Y) * (a.Y - b.Y));

        /// <summary>
        /// Despite its name, returns a full XYZ: the location point, the midpoint of a location
        /// curve, or the bounding-box centre, in that order; null if none is readable.
        /// </summary>
        private static XYZ GetXY(Element e)
        {
            if (e == null) return null;
            try
            {
                if (e.Location is LocationPoint lp) return lp.Point;
                if (e.Location is LocationCurve lc && lc.Curve != null) return lc.Curve.Evaluate(0.5, normalized: true);
                var bb = e.get_BoundingBox(null);
                if (bb != null) return (bb.Min + bb.Max) * 0.5;
            }
            catch (Exception ex) when (!(ex is Autodesk.Revit.Exceptions.RegenerationFailedException)) { }
            return null;
        }

        /// <summary>
        /// Returns the End connector closest to the point, only if it lies within 0.001 ft;
        /// otherwise null.
        /// </summary>
        private static Connector EndConnectorAt(Conduit owner, XYZ point)
        {
            try
            {
                Connector best = null;
                double bestDist = 1e-3;
                foreach (Connector c in owner.ConnectorManager.Connectors)
                {
                    if (c.ConnectorType != ConnectorType.End) continue;
                    double d = c.Origin.DistanceTo(point);
                    if (d < bestDist) { bestDist = d; best = c; }
                }
                return best;
            }
            catch (Exception ex) when (!(ex is Autodesk.Revit.Exceptions.RegenerationFailedException)) { return null; }
        }

        /// <summary>
        /// Compares only the directions of the two lines: an absolute dot product above 0.9999
        /// (within about 0.8 degrees, either way round) counts as collinear. A non-line curve gives
        /// false.
        /// </summary>
        private static bool AreCollinear(Conduit a, Conduit b)
        {
            try
            {
                var la = (a.Location as LocationCurve)?.Curve as Line;
                var lb = (b.Location as LocationCurve)?.Curve as Line;
                if (la == null || lb == null) return false;
                return Math.Abs(la.Direction.DotProduct(lb.Direction)) > 0.9999;
            }
            catch (Exception ex) when (!(ex is Autodesk.Revit.Exceptions.RegenerationFailedException)) { return false; }
        }

        /// <summary>
        /// Returns 0 when no named parameter has a value or the text has no positive size, and
        /// RouteCircuit treats 0 as "keep the type default".
        /// </summary>
        private static double ReadPrescribedConduitDiameter(ElectricalSystem sys)
        {
            string raw = ReadCircuitParam(sys, "Conduit Size", "Conduit", "Conduit Type");
            if (string.IsNullOrWhiteSpace(raw)) return 0;
            return ParseInchesToFeet(raw);
        }

        private static double ParseInchesToFeet(string s)
        {
            try
            {
                if (string.IsNullOrEmpty(s)) return 0;
                // "inches" is removed before "in" so that "inches" does not leave "ches" behind;
                // hyphens become spaces so mixed fractions split. Example: "1-1/2 in" becomes "1
                // 1/2", giving 1.5 in, returned as 0.125 ft.
                string trimmed = s.Replace("\"", "").Replace("inches", "").Replace("in", "").Trim().Replace('-', ' ');
                double inches = 0;
                foreach (var part in trimmed.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries))
                {
                    if (part.Contains('/'))
                    {
                        var f = part.Split('/');
                        // Malformed fractions or a zero denominator are skipped rather than
                        // failing the whole value.
                        if (f.Length == 2 && double.TryParse(f[0], out var num) && double.TryParse(f[1], out var den) && den != 0) inches += num / den;
                    }
                    else if (double.TryParse(part, out var whole)) inches += whole;
                }
                return inches > 0 ? inches / 12.0 : 0;
            }
            catch (Exception ex) when (!(ex is Autodesk.Revit.Exceptions.RegenerationFailedException)) { return 0; }
        }

        private ElementId ResolveConduitTypeForCircuit(ElectricalSystem sys, ElementId defaultTypeId) => defaultTypeId;

        private static bool TrySetConduitDiameter(Conduit c, double diameterFt)
        {
            try
            {
                var p = c.get_Parameter(BuiltInParameter.RBS_CONDUIT_DIAMETER_PARAM);
                // Returns false when the parameter is missing, read-only or the set throws; the
                // caller ignores the result.
                if (p != null && !p.IsReadOnly) { p.Set(diameterFt); return true; }
            }
            catch (Exception ex) when (!(ex is Autodesk.Revit.Exceptions.RegenerationFailedException)) { }
            return false;
        }

        /// <summary>
        /// Tries the names in order and returns the first non-empty value, preferring the formatted
        /// value string over the raw string, trimmed.
        /// </summary>
        private static string ReadCircuitParam(Element el, params string[] names)
        {
            if (el == null) return null;
            foreach (var name in names)
            {
                if (string.IsNullOrEmpty(name)) continue;
                try
                {
                    var p = FFParamCompat.GetFF(el, name);
                    if (p == null) continue;
                    string vs = null;
                    try { vs = p.AsValueString(); } catch (Exception ex) when (!(ex is Autodesk.Revit.Exceptions.RegenerationFailedException)) { }
                    if (string.IsNullOrEmpty(vs)) { try { vs = p.AsString(); } catch (Exception ex) when (!(ex is Autodesk.Revit.Exceptions.RegenerationFailedException)) { } }
                    if (!string.IsNullOrEmpty(vs)) return vs.Trim();
                }
                catch (Exception ex) when (!(ex is Autodesk.Revit.Exceptions.RegenerationFailedException)) { }
            }
            return null;
        }

        /// <summary>
        /// Picks a type whose name or family name matches case-insensitively; otherwise the first
        /// type reporting IsWithFitting, else the first type found. InvalidElementId only when the
        /// project has no conduit types.
        /// </summary>
        private ElementId ResolveConduitType(string preferredName)
        {
            var types = new FilteredElementCollector(_doc).OfClass(typeof(ConduitType)).Cast<ConduitType>().ToList();
            if (types.Count == 0) return ElementId.InvalidElementId;
            if (!string.IsNullOrEmpty(preferredName))
            {
                var match = types.FirstOrDefault(t =>
                    string.Equals(t.Name, preferredName, StringComparison.OrdinalIgnoreCase) ||
                    string.Equals(t.FamilyName, preferredName, StringComparison.OrdinalIgnoreCase));
                if (match != null) return match.Id;
            }
            return (types.FirstOrDefault(t => { try { return t.IsWithFitting; } catch (Exception ex) when (!(ex is Autodesk.Revit.Exceptions.RegenerationFailedException)) { return false; } })
                    ?? types[0]).Id;
        }

        /// <summary>
        /// Totals for one RoutePanel call; Ok can be true with Error holding an informational
        /// message.
        /// </summary>
        public class RouteResult
        {
            public bool Ok { get; set; }
            public int CircuitsAttempted { get; set; }
            public int CircuitsRouted { get; set; }
            public int SkippedUnsupported { get; set; }
            public int SegmentsCreated { get; set; }
            public string Error { get; set; }
            /// <summary>
            /// Ids of all conduits created across all circuits, including those of circuits whose
            /// joints need review.
            /// </summary>
            public List<long> ConduitIds { get; set; } = new List<long>();
            public List<CircuitOutcome> Outcomes { get; set; } = new List<CircuitOutcome>();
        }

        /// <summary>
        /// Result of one circuit; Note carries the skip reason, the first error, and the placement
        /// summary.
        /// </summary>
        public class CircuitOutcome
        {
            public long CircuitId { get; set; }
            public string CircuitName { get; set; }
            public int SegmentsCreated { get; set; }
            public int DeviceCount { get; set; }
            public bool SkippedUnsupported { get; set; }
            public string Note { get; set; }
        }
    }
}
