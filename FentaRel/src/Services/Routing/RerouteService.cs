/*
 * Replaces a straight pipe, duct or conduit with a five-segment detour that steps up, down or
 * sideways in its middle. The two public methods check the inputs and build six points, then hand
 * them to ReplaceWithDetour. Inside one SubTransaction, ReplaceWithDetour deletes the original,
 * draws the segments, joins the corners and re-joins the neighbours that were captured by
 * connector ID beforehand. It then regenerates, verifies the joints, stamps network identities and
 * commits. Failures come back as a RerouteResult with Success false rather than as exceptions.
 * Failures after the SubTransaction starts roll back through FailRoll. The document must already
 * be inside an open transaction.
 */
using FentaRel.Models;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Electrical;
using Autodesk.Revit.DB.Mechanical;
using Autodesk.Revit.DB.Plumbing;
using FentaRel.Helpers;

namespace FentaRel.Services.Routing;

public sealed class RerouteService
{
    private readonly Document _doc;

    public RerouteService(Document doc)
    {
        _doc = doc ?? throw new ArgumentNullException(nameof(doc));
    }

    /// <summary>
    /// Example: a 10 ft run with a fraction of 0.25 gives a kick of 2.5 ft. The points are at 0,
    /// 2.5, 2.5 shifted, 7.5 shifted, 7.5 and 10 ft, so the shifted middle leg is 5 ft long.
    /// </summary>
    public RerouteResult RerouteOverUnder(MEPCurve original, Direction direction, double verticalOffsetFt = 1.0, double kickFractionFromEnds = 0.25)
    {
        // Casting to object makes this a plain reference test, whatever equality operators the
        // Revit types define.
        if ((object)original == null)
            return Failed("Original is null.");
        if (verticalOffsetFt <= 0)
            return Failed("Vertical offset must be positive.");
        // The range is exclusive: at 0.5, midStart and midEnd would coincide and the middle leg
        // would have no length.
        if (kickFractionFromEnds <= 0 || kickFractionFromEnds >= 0.5)
            return Failed("Kick fraction must be in (0, 0.5).");

        bool isPipe = (object)original is Pipe;
        bool isDuct = (object)original is Duct;
        bool isConduit = (object)original is Conduit;
        if (!isPipe && !isDuct && !isConduit)
            return Failed("Reroute supports Pipe, Duct, or Conduit only.");

        var line = GetCurveLine(original);
        if ((object)line == null) return Failed("Original has no straight centerline.");

        var start = line.GetEndPoint(0);
        var end = line.GetEndPoint(1);
        var along = (end - start).Normalize();
        double runFt = start.DistanceTo(end);
        double kickFt = runFt * kickFractionFromEnds;

        var midStart = start + along * kickFt;   // end of inbound leg
        var midEnd = end - along * kickFt;   // start of outbound leg

        double signedDz = (direction == Direction.Up) ? verticalOffsetFt : -verticalOffsetFt;
        var midStartShifted = new XYZ(midStart.X, midStart.Y, midStart.Z + signedDz);
        var midEndShifted = new XYZ(midEnd.X, midEnd.Y, midEnd.Z + signedDz);

        // Because the offset is positive, the shift length equals the offset, so offsets under
        // 1/24 ft are rejected here.
        if ((midStartShifted - midStart).GetLength() < 1.0 / 24.0)
            return Failed("Vertical offset too small to produce valid kick segments.");

        var systemTypeId = original.MEPSystem?.GetTypeId() ?? ElementId.InvalidElementId;
        var typeId = original.GetTypeId();
        var levelId = original.ReferenceLevel?.Id ?? original.LevelId;
        // Pipe.Create and Duct.Create take a system type, but Conduit.Create does not, so only
        // conduits may lack one.
        if (!isConduit && systemTypeId == ElementId.InvalidElementId)
            return Failed("Original has no system type — can't create matching segments.");

        return ReplaceWithDetour(
            original, isPipe, isConduit, systemTypeId, typeId, levelId,
            new[] { start, midStart, midStartShifted, midEndShifted, midEnd, end },
            nameof(RerouteService) + "." + nameof(RerouteOverUnder),
            $"Rerouted {direction} by {verticalOffsetFt:F2} ft.");
    }

    public RerouteResult RerouteAround(MEPCurve original, HorizDirection horizDir, double horizOffsetFt = 1.0, double kickFractionFromEnds = 0.25)
    {
        if ((object)original == null)
            return Failed("Original is null.");
        if (horizOffsetFt <= 0)
            return Failed("Horizontal offset must be positive.");
        if (kickFractionFromEnds <= 0 || kickFractionFromEnds >= 0.5)
            return Failed("Kick fraction must be in (0, 0.5).");

        bool isPipe = (object)original is Pipe;
        bool isDuct = (object)original is Duct;
        bool isConduit = (object)original is Conduit;
        if (!isPipe && !isDuct && !isConduit)
            return Failed("Reroute supports Pipe, Duct, or Conduit only.");

        var line = GetCurveLine(original);
        if ((object)line == null) return Failed("Original has no straight centerline.");

        var start = line.GetEndPoint(0);
        var end = line.GetEndPoint(1);
        var along = (end - start).Normalize();
        double runFt = start.DistanceTo(end);
        double kickFt = runFt * kickFractionFromEnds;

        // A sloped run keeps its slope along each leg; only its plan direction is used to find the
        // sideways shift.
        var runDirHorizontal = new XYZ(along.X, along.Y, 0);
        if (runDirHorizontal.GetLength() < 1e-9)
            return Failed("Cannot reroute around — original is vertical.");
        runDirHorizontal = runDirHorizontal.Normalize();
        // For a run along +X, BasisZ × (1,0,0) is (0,1,0), which lies left of travel from start to
        // end seen from above. Left uses this vector as is, and Right negates it.
        var rightDir = XYZ.BasisZ.CrossProduct(runDirHorizontal);
        var binormal = (horizDir == HorizDirection.Left) ? rightDir : rightDir.Negate();

        var midStart = start + along * kickFt;
        var midEnd = end - along * kickFt;
        var midStartShifted = midStart + binormal * horizOffsetFt;
        var midEndShifted = midEnd + binormal * horizOffsetFt;

        if ((midStartShifted - midStart).GetLength() < 1.0 / 24.0)
            return Failed("Horizontal offset too small to produce valid kick segments.");

        var systemTypeId = original.MEPSystem?.GetTypeId() ?? ElementId.InvalidElementId;
        var typeId = original.GetTypeId();
        var levelId = original.ReferenceLevel?.Id ?? original.LevelId;
        if (!isConduit && systemTypeId == ElementId.InvalidElementId)
            return Failed("Original has no system type — can't create matching segments.");

        return ReplaceWithDetour(
            original, isPipe, isConduit, systemTypeId, typeId, levelId,
            new[] { start, midStart, midStartShifted, midEndShifted, midEnd, end },
            nameof(RerouteService) + "." + nameof(RerouteAround),
            $"Rerouted Around ({horizDir}) by {horizOffsetFt:F2} ft.");
    }

    /// <summary>
    /// On failure, only Success and Reason are set; DeletedOriginalId stays null and NewElementIds
    /// stays empty.
    /// </summary>
    public sealed class RerouteResult
    {
        public bool Success { get; set; }
        public string Reason { get; set; } = "";
        public ElementId? DeletedOriginalId { get; set; }
        public List<ElementId> NewElementIds { get; set; } = new();
    }

    public enum Direction { Up, Down }
    public enum HorizDirection { Left, Right }




    /// <summary>
    /// Replaces the original run with a detour and leaves a connected run behind instead
    /// of an undrawn gap. The original run is measured first, so every new segment is drawn at
    /// its size and level, and joined by an elbow (a conduit type with
    /// no fitting family is joined by abutting). Its neighbours are re-joined afterwards, the
    /// whole set connectivity-checked and stamped as one network. Anything the
    /// model would not allow rolls the replacement back inside one sub-transaction.
    /// </summary>
    private RerouteResult ReplaceWithDetour(
        MEPCurve original, bool isPipe, bool isConduit,
        ElementId systemTypeId, ElementId typeId, ElementId levelId,
        XYZ[] pts, string stampSource, string successText)
    {
        string what = isPipe ? "pipe" : isConduit ? "conduit" : "duct";
        // Appended to messages from failures after the SubTransaction has started, where FailRoll
        // has undone the delete.
        string untouched = " The " + what + " was left as it was.";
        // A SubTransaction can only start inside an open transaction.
        if (!_doc.IsModifiable)
            return Failed("Reroute needs an open Revit transaction. Nothing was changed.");

        // A tap or branch joined along the run would be cut off by deleting it.
        if (HasConnectedMidSpanConnector(original))
            return Failed("This " + what + " has a tap or branch joined along its length. Reroute would cut it off, so nothing was changed.");

        // Must be read before the delete. Null means the connectors could not be read, while an
        // empty list means nothing was attached.
        var neighbors = SnapshotEndpointNeighbors(original);
        if (neighbors == null)
            return Failed("The ends of this " + what + " could not be read. Nothing was changed.");

        // Captured before the delete, because the original element is gone afterwards.
        var source = CurveSizeSnapshot.Capture(original);
        ElementId deletedOriginalId = original.Id;
        // Used below to decide whether each neighbour belonged to the start or the end of the run.
        XYZ runStart = pts[0], runEnd = pts[pts.Length - 1];

        List<MEPCurve> newSegments;
        List<(string what, ElementId connectorOwnerId, int connectorId, ElementId neighborOwnerId, int neighborConnectorId)> joints;
        bool conduitNoFittings;

        using (SubTransaction sub = new SubTransaction(_doc))
        {
            try
            {
                if (sub.Start() != TransactionStatus.Started)
                    return Failed("Revit could not start the reroute. Nothing was changed.");

                // Remove the original first so it does not overlap the new segments.
                try { _doc.Delete(deletedOriginalId); }
                catch (Exception ex) { return FailRoll(sub, "Revit could not remove the original " + what + " (Revit: " + Msg(ex) + ")." + untouched); }

                newSegments = new List<MEPCurve>();
                // One segment per consecutive pair of points: six points give five segments.
                for (int i = 0; i < pts.Length - 1; i++)
                {
                    MEPCurve seg = null; string segError = null;
                    try { seg = CreateLike(isPipe, isConduit, systemTypeId, typeId, levelId, pts[i], pts[i + 1], source); }
                    catch (Exception cex) { segError = Msg(cex); }
                    if (seg == null)
                        return FailRoll(sub, "Segment " + (i + 1) + " of " + (pts.Length - 1) + " could not be drawn" + (segError != null ? " (Revit: " + segError + ")" : "") + "." + untouched);
                    newSegments.Add(seg);
                }

                joints = new List<(string, ElementId, int, ElementId, int)>();
                conduitNoFittings = isConduit && ConduitTypeHasNoFittings(typeId);
                // One corner per pair of adjacent segments: four for five segments.
                for (int i = 0; i < newSegments.Count - 1; i++)
                {
                    FamilyInstance elbow = null; Connector ca = null, cb = null; string elbowError = null;
                    try
                    {
                        // Each segment's connector nearest the other segment's midpoint is their
                        // shared end. The far end of segment i is a whole kick or offset farther
                        // away.
                        ca = NearestConnector(newSegments[i], newSegments[i + 1]);
                        cb = NearestConnector(newSegments[i + 1], newSegments[i]);
                        if (ca == null || cb == null)
                            elbowError = "the segment ends could not be found";
                        else if (conduitNoFittings)
                            ca.ConnectTo(cb);
                        else
                            elbow = _doc.Create.NewElbowFitting(ca, cb);
                    }
                    catch (Exception eex) { elbowError = Msg(eex); }

                    // Only direct connections are added to joints for the check after Regenerate;
                    // elbow corners are not rechecked there.
                    if (conduitNoFittings)
                    {
                        if (elbowError != null)
                            return FailRoll(sub, "Corner " + (i + 1) + " of " + (newSegments.Count - 1) + " could not be joined (Revit: " + elbowError + "). The conduit type has no fittings." + untouched);
                        joints.Add(("corner " + (i + 1), newSegments[i].Id, ca.Id, newSegments[i + 1].Id, cb.Id));
                        continue;
                    }
                    if (elbow == null)
                        return FailRoll(sub, "Elbow " + (i + 1) + " of " + (newSegments.Count - 1) + " could not be placed (Revit: " + (elbowError ?? "no elbow was made") + ")." + untouched);
                }

                // Re-join the original's neighbours to whichever end they were attached at,
                // and make sure that join would survive the model's own checks.
                foreach (var n in neighbors)
                {
                    // A tie between the two distances counts as the end.
                    bool isStart = n.Origin.DistanceTo(runStart) < n.Origin.DistanceTo(runEnd);
                    string where = isStart ? "start" : "end";
                    MEPCurve straight = isStart ? newSegments[0] : newSegments[newSegments.Count - 1];

                    // The neighbour is fetched again by ID because the old Connector object may
                    // not survive the delete.
                    Connector target = RefetchConnector(n.OwnerId, n.ConnectorId);
                    if (target == null)
                        return FailRoll(sub, "The part joined at the " + where + " of the " + what + " (element " + n.OwnerId + ") was removed with it, so it could not be re-joined." + untouched);
                    // Open ends only, so the corner end already joined by an elbow or a direct
                    // connection is never chosen.
                    Connector wantedEnd = FreeEndNearest(straight, n.Origin);
                    if (wantedEnd == null)
                        return FailRoll(sub, "The new " + what + " has no open end at the " + where + " to re-join element " + n.OwnerId + "." + untouched);
                    // Moves the new end onto the neighbour's connector before joining so the two
                    // coincide.
                    try { wantedEnd.Origin = target.Origin; wantedEnd.ConnectTo(target); }
                    catch (Exception jex) { return FailRoll(sub, "The " + what + " could not be re-joined to element " + n.OwnerId + " at its " + where + " (Revit: " + Msg(jex) + ")." + untouched); }

                    joints.Add(("the joint to element " + n.OwnerId + " at the " + where + " of the " + what, straight.Id, wantedEnd.Id, n.OwnerId, n.ConnectorId));
                }

                // Regenerates first so the connection checks below read the updated model. Any
                // joint that is no longer linked fails the whole reroute.
                _doc.Regenerate();
                foreach (var joint in joints)
                {
                    Connector a = RefetchConnector(joint.connectorOwnerId, joint.connectorId);
                    Connector b = RefetchConnector(joint.neighborOwnerId, joint.neighborConnectorId);
                    bool linked = false;
                    // An exception while checking counts as not linked.
                    try { linked = a != null && b != null && a.IsConnectedTo(b); } catch { }
                    if (!linked)
                        return FailRoll(sub, "Revit did not keep " + joint.what + " joined." + untouched);
                }

                // Stamp the new sections as one network: every section under its own node
                // GUID, all sharing a single run, network and system GUID.
                try
                {
                    // Stamping failures are swallowed, so the segments are still committed without
                    // identities. Elbows are not stamped.
                    var runGuid = Guid.NewGuid();
                    var networkGuid = Guid.NewGuid();
                    var systemGuid = Guid.NewGuid();
                    foreach (var seg in newSegments)
                    {
                        var identity = new MepNodeIdentity
                        {
                            NodeGuid = Guid.NewGuid(),
                            RunGuid = runGuid,
                            NetworkGuid = networkGuid,
                            SystemGuid = systemGuid,
                            Role = NodeRole.Straight,
                        };
                        MepNetworkStorage.Write(seg, identity, stampSource);
                    }
                }
                catch { /* best effort */ }

                if (sub.Commit() != TransactionStatus.Committed)
                    return Failed("Revit did not accept the reroute." + untouched);

                // Example: a pipe gives "Created 5 segments + 4 elbows."
                return new RerouteResult
                {
                    Success = true,
                    Reason = successText + " Created " + newSegments.Count + " segments + " + (conduitNoFittings ? (newSegments.Count - 1) + " corners joined without fittings (the conduit type has none)." : (newSegments.Count - 1) + " elbows."),
                    DeletedOriginalId = deletedOriginalId,
                    NewElementIds = newSegments.Select(p => p.Id).ToList()
                };
            }
            catch (Exception ex)
            {
                // Any exception not handled above rolls back the whole replacement.
                return FailRoll(sub, "The reroute stopped (Revit: " + Msg(ex) + ")." + untouched);
            }
        }
    }

    private static RerouteResult Failed(string reason)
    {
        return new RerouteResult { Success = false, Reason = reason };
    }

    /// <summary>Undo the replacement's partial work, then report what blocked it.</summary>
    private static RerouteResult FailRoll(SubTransaction sub, string reason)
    {
        // Rolls back only while the SubTransaction is still started. Errors are swallowed so the
        // reason is always returned.
        try { if (sub.GetStatus() == TransactionStatus.Started) sub.RollBack(); } catch { }
        return Failed(reason);
    }

    private static string Msg(Exception ex)
    {
        // A null exception or message becomes "no message". Trailing periods are trimmed so the
        // text fits inside "(Revit: ...)." without a doubled period.
        return ((ex != null ? ex.Message : null) ?? "no message").Trim().TrimEnd('.');
    }

    /// <summary>
    /// Returns null for non-line curves, for elements without a LocationCurve, and on any
    /// exception.
    /// </summary>
    private static Autodesk.Revit.DB.Line GetCurveLine(MEPCurve curve)
    {
        try
        {
            var lc = curve.Location as LocationCurve;
            return lc?.Curve as Autodesk.Revit.DB.Line;
        }
        catch { return null; }
    }


    /// <summary>The replacement is drawn at the original's diameter or dimensions and level,
    /// so the detour does not change sizes along the run.</summary>
    private MEPCurve CreateLike(bool isPipe, bool isConduit, ElementId systemTypeId, ElementId typeId, ElementId levelId, XYZ start, XYZ end, CurveSizeSnapshot sizeSource)
    {
        // Sizes are set only when the captured value is positive, so a size that was never read
        // leaves the type's default. A round duct takes its diameter; otherwise width and height
        // are set.
        MEPCurve seg = null;
        if (isConduit)
        {
            seg = Conduit.Create(_doc, typeId, start, end, levelId);
            if (seg != null && sizeSource != null && sizeSource.ConduitDiameter > 0)
                SetParam(seg, BuiltInParameter.RBS_CONDUIT_DIAMETER_PARAM, sizeSource.ConduitDiameter);
        }
        else if (isPipe)
        {
            seg = Pipe.Create(_doc, systemTypeId, typeId, levelId, start, end);
            if (seg != null && sizeSource != null && sizeSource.PipeDiameter > 0)
                SetParam(seg, BuiltInParameter.RBS_PIPE_DIAMETER_PARAM, sizeSource.PipeDiameter);
        }
        else
        {
            seg = Duct.Create(_doc, systemTypeId, typeId, levelId, start, end);
            if (seg != null && sizeSource != null)
            {
                if (sizeSource.DuctDiameter > 0) SetParam(seg, BuiltInParameter.RBS_CURVE_DIAMETER_PARAM, sizeSource.DuctDiameter);
                else
                {
                    if (sizeSource.DuctWidth > 0) SetParam(seg, BuiltInParameter.RBS_CURVE_WIDTH_PARAM, sizeSource.DuctWidth);
                    if (sizeSource.DuctHeight > 0) SetParam(seg, BuiltInParameter.RBS_CURVE_HEIGHT_PARAM, sizeSource.DuctHeight);
                }
            }
        }
        return seg;
    }

    /// <summary>Sets a built-in size parameter, ignoring read-only ones.</summary>
    private static void SetParam(Element e, BuiltInParameter bip, double value)
    {
        try
        {
            Parameter p = e.get_Parameter(bip);
            if (p != null && !p.IsReadOnly) p.Set(value);
        }
        catch { }
    }

    /// <summary>
    /// Takes the connector of owner closest to the midpoint of toward; the first connector wins
    /// ties. Returns null if toward is not a line or reading fails.
    /// </summary>
    private static Connector NearestConnector(MEPCurve owner, MEPCurve toward)
    {
        try
        {
            Autodesk.Revit.DB.Line line = (toward.Location as LocationCurve)?.Curve as Autodesk.Revit.DB.Line;
            if ((object)line == null) return null;
            var mid = (line.GetEndPoint(0) + line.GetEndPoint(1)) * 0.5;
            Connector best = null;
            double bestDist = double.MaxValue;
            foreach (Connector c in owner.ConnectorManager.Connectors)
            {
                double d = c.Origin.DistanceTo(mid);
                if (d < bestDist) { bestDist = d; best = c; }
            }
            return best;
        }
        catch { return null; }
    }

    /// <summary>Snapshot the first part joined at each of the original's end
    /// connectors. Connectors are captured by ID rather than position; positions drift
    /// once the original is deleted and its segments take over.</summary>
    private static List<EndNeighbor> SnapshotEndpointNeighbors(MEPCurve original)
    {
        var result = new List<EndNeighbor>();
        try
        {
            foreach (Connector connector in original.ConnectorManager.Connectors)
            {
                if (connector == null)
                    continue;
                if (connector.ConnectorType != ConnectorType.End || !connector.IsConnected)
                    continue;
                foreach (Connector owner in connector.AllRefs)
                {
                    if (owner?.Owner == null)
                        continue;
                    if (owner.Owner.Id == original.Id)
                        continue;
                    if (owner.Owner is MEPSystem)
                        continue;
                    if (owner.ConnectorType != ConnectorType.End && owner.ConnectorType != ConnectorType.Curve)
                        continue;
                    result.Add(new EndNeighbor
                    {
                        Origin = connector.Origin,
                        OwnerId = owner.Owner.Id,
                        ConnectorId = owner.Id
                    });
                    break;
                }
            }
        }
        catch { return null; }
        return result;
    }

    /// <summary>True for conduit types with no fitting family. Such a type's joints are
    /// abutments (Connector.ConnectTo), not fittings, so elbows can't be placed there.</summary>
    private bool ConduitTypeHasNoFittings(ElementId typeId)
    {
        try
        {
            var type = _doc.GetElement(typeId) as ConduitType;
            return type != null && !type.IsWithFitting;
        }
        catch { return false; }
    }

    /// <summary>
    /// Any connected connector that is not an end means something joins mid-span. Read errors count
    /// as not connected.
    /// </summary>
    private static bool HasConnectedMidSpanConnector(MEPCurve curve)
    {
        try
        {
            foreach (Connector c in curve.ConnectorManager.Connectors)
            {
                try { if (c != null && c.ConnectorType != ConnectorType.End && c.IsConnected) return true; } catch { }
            }
        }
        catch { }
        return false;
    }

    /// <summary>
    /// Finds a connector by owner and ID in the current model, and returns null if the owner is
    /// gone, invalid or has no such connector.
    /// </summary>
    private Connector RefetchConnector(ElementId ownerId, int connectorId)
    {
        try
        {
            Element owner = _doc.GetElement(ownerId);
            if (owner == null || !owner.IsValidObject)
                return null;
            var manager = ConnectorHelper.GetConnectorManager(owner);
            if (manager == null)
                return null;
            foreach (Connector connector in manager.Connectors)
            {
                if (connector != null && connector.Id == connectorId)
                    return connector;
            }
        }
        catch { }
        return null;
    }

    /// <summary>
    /// Considers only unconnected end connectors; returns null when the curve has none or reading
    /// fails.
    /// </summary>
    private static Connector FreeEndNearest(MEPCurve curve, XYZ pt)
    {
        Connector best = null;
        double bestDist = double.MaxValue;
        try
        {
            foreach (Connector c in curve.ConnectorManager.Connectors)
            {
                try
                {
                    if (c == null) continue;
                    if (c.ConnectorType != ConnectorType.End) continue;
                    if (c.IsConnected) continue;
                    double d = c.Origin.DistanceTo(pt);
                    if (d < bestDist) { bestDist = d; best = c; }
                }
                catch { }
            }
        }
        catch { }
        return best;
    }

    /// <summary>Size parameters captured off the original, to copy onto the replacement.</summary>
    private sealed class CurveSizeSnapshot
    {
        public double PipeDiameter { get; private set; }
        public double DuctDiameter { get; private set; }
        public double DuctWidth { get; private set; }
        public double DuctHeight { get; private set; }
        public double ConduitDiameter { get; private set; }

        /// <summary>
        /// All five sizes are read whatever the element's kind; ones it lacks read as 0, and
        /// CreateLike skips those.
        /// </summary>
        public static CurveSizeSnapshot Capture(MEPCurve source)
        {
            var s = new CurveSizeSnapshot();
            if (source == null) return s;
            s.PipeDiameter = ReadDouble(source, BuiltInParameter.RBS_PIPE_DIAMETER_PARAM);
            s.DuctDiameter = ReadDouble(source, BuiltInParameter.RBS_CURVE_DIAMETER_PARAM);
            s.DuctWidth = ReadDouble(source, BuiltInParameter.RBS_CURVE_WIDTH_PARAM);
            s.DuctHeight = ReadDouble(source, BuiltInParameter.RBS_CURVE_HEIGHT_PARAM);
            s.ConduitDiameter = ReadDouble(source, BuiltInParameter.RBS_CONDUIT_DIAMETER_PARAM);
            return s;
        }

        /// <summary>
        /// Returns 0 for a missing parameter, a non-double parameter or a read error.
        /// </summary>
        private static double ReadDouble(Element element, BuiltInParameter bip)
        {
            try
            {
                Parameter p = element?.get_Parameter(bip);
                if (p != null && p.StorageType == StorageType.Double)
                    return p.AsDouble();
            }
            catch { }
            return 0;
        }
    }

    /// <summary>
    /// ConnectorId belongs to the neighbour, not to the original; the pair OwnerId and ConnectorId
    /// is what RefetchConnector looks up.
    /// </summary>
    private sealed class EndNeighbor
    {
        public XYZ Origin;
        public ElementId OwnerId;
        public int ConnectorId;
    }
}
