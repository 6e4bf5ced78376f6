/*
 * Translates unconnected straight MEP parts, without rotating them, so that each one's two-end
 * centerline falls on the axis of a chosen master part. AlignToMaster first captures the master
 * through Capture. For each candidate it checks that the part can be moved, snapshots its
 * connectors, computes the perpendicular offset to the master's axis and moves the part inside its
 * own SubTransaction. After regeneration, Verify compares fresh snapshots with the stored ones,
 * and VerifyAcceptedAlignment re-checks the master and every part accepted earlier, so a move that
 * disturbs any of them is rolled back. The caller must already hold an open transaction.
 */
using System.Linq;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Plumbing;
using Autodesk.Revit.Exceptions;

namespace FentaRel.Services.Routing;

// Single-part alignment. The user picks a master part, then runs align against other
// unconnected parts. Each other part is translated, without rotation, so that its
// centerline lies on the master's axis.

public sealed class AlignService
{
    // Revit internal coordinates are in feet.
    private const double PositionTolerance = 1e-5; // feet
    /// <summary>
    /// Bounds cross-product lengths and dot products of unit vectors, so it limits a sine or cosine
    /// rather than a distance.
    /// </summary>
    private const double DirectionTolerance = 1e-5;

    /// <summary>
    /// Skipped counts null, duplicate and master-itself entries plus parts rejected before any
    /// move; Failed counts parts whose move or verification threw and was rolled back. Notes holds
    /// one message per problem, prefixed with the element id where one is known.
    /// </summary>
    public sealed class AlignResult
    {
        public bool Success { get; set; }
        public int  Aligned { get; set; }
        public int  Skipped { get; set; }
        public int  Failed  { get; set; }
        public System.Collections.Generic.List<string> Notes { get; set; } = new();
        public string Summary => $"Aligned {Aligned}, skipped {Skipped}, failed {Failed}.";
    }

    private readonly Document _doc;
    /// <summary>
    /// Snapshot of the current run's master; it is null until Capture succeeds. Its Translation
    /// stays zero, so Verify requires that its ends have not moved.
    /// </summary>
    private ElementSnapshot? _master;
    /// <summary>
    /// Snapshots of the parts committed in this run, each carrying its applied translation, so
    /// every later move re-verifies them.
    /// </summary>
    private readonly System.Collections.Generic.List<ElementSnapshot> _accepted = new();

    public AlignService(Document doc)
    {
        _doc = doc ?? throw new System.ArgumentNullException(nameof(doc));
    }

    // Move each of `othersToAlign` so its centerline lies on the master's axis.
    // Parts that are not parallel to the master, or that are connected, are skipped.
    public AlignResult AlignToMaster(Element master,
                                     System.Collections.Generic.IList<Element> othersToAlign)
    {
        // Clearing state first means an early return cannot leave the previous run's master and
        // parts for VerifyAcceptedAlignment to check.
        _master = null;
        _accepted.Clear();
        var result = new AlignResult();
        // A SubTransaction can only start inside an open transaction, which IsModifiable reports;
        // family documents are refused outright.
        if (!_doc.IsModifiable || _doc.IsReadOnly || _doc.IsFamilyDocument)
        {
            result.Notes.Add("Align requires an editable project and an active transaction.");
            return result;
        }
        // Only 1 to 200 candidates are accepted; a null or empty list, or one with more than 200
        // entries, returns with Success false and all counts zero.
        if (othersToAlign == null || othersToAlign.Count == 0 || othersToAlign.Count > 200)
        {
            result.Notes.Add("Choose between 1 and 200 parts to align.");
            return result;
        }

        // Capture the master's two physical ends and its axis.
        try { _master = Capture(master); }
        catch (RegenerationFailedException) { throw; }
        catch (System.Exception exception) { result.Notes.Add($"Master: {exception.Message}"); return result; }

        // Tracks the ids already seen, so a part listed twice is handled once and then counted as
        // skipped.
        var unique = new System.Collections.Generic.HashSet<ElementId>();
        foreach (var other in othersToAlign)
        {
            if (other == null || other.Id == master.Id || !unique.Add(other.Id))
            {
                result.Skipped++;
                continue;
            }
            ElementSnapshot snapshot;
            XYZ translation;
            try
            {
                RequireMovable(other);
                snapshot = Capture(other);
                // Moving makes Verify re-run RequireMovable on this part, so it must stay unhosted
                // and unconnected through every later move; the master keeps false and gets only
                // the geometry checks.
                snapshot.Moving = true;
                // Only parallel parts are accepted because this service translates and
                // never rotates.
                if (snapshot.Axis.CrossProduct(_master.Axis).GetLength() > PositionTolerance)
                    throw new System.InvalidOperationException(
                        "The centerline is not parallel to the master. Align does not rotate parts.");
                // Projects the part's midpoint onto the master axis and moves the part by the
                // difference, which is perpendicular to the axis, so the part does not slide along
                // its length. Because the axes are parallel, this puts the whole centerline on the
                // axis. Example: master Mid (0,0,0), Axis (1,0,0), part Mid (5,2,3): the dot
                // product is 5, the projected point is (5,0,0), and the translation is (0,-2,-3).
                translation = _master.Mid +
                              _master.Axis * (snapshot.Mid - _master.Mid).DotProduct(_master.Axis) - snapshot.Mid;
                if (!Finite(translation))
                    throw new System.InvalidOperationException("The projected translation is not finite.");
            }
            catch (RegenerationFailedException) { throw; }
            catch (System.Exception exception) { result.Skipped++; result.Notes.Add($"[{other.Id}] {exception.Message}"); continue; }

            // One subtransaction per part, disposed at the end of each iteration, so a failure
            // undoes only that part's move.
            using var tx = new SubTransaction(_doc);
            try
            {
                RequireStatus(tx.Start(), TransactionStatus.Started, "start the part alignment");
                if (translation.GetLength() > PositionTolerance)
                    ElementTransformUtils.MoveElement(_doc, other.Id, translation);
                // A move within tolerance is treated as no move.
                else translation = XYZ.Zero;

                // Regeneration has to come before Verify so that connector origins reflect the
                // move.
                _doc.Regenerate();
                // Storing the zeroed translation makes Verify expect the ends to stay within
                // tolerance of where they were.
                snapshot.Translation = translation;
                Verify(snapshot);
                // Re-checking the master and all earlier accepted parts inside this subtransaction
                // catches a move that dragged or connected one of them, and that move is then
                // rolled back.
                VerifyAcceptedAlignment();

                RequireStatus(tx.Commit(), TransactionStatus.Committed, "commit the part alignment");
                // A part is added only after its commit, so a rolled-back part is never
                // re-verified.
                _accepted.Add(snapshot);
                result.Aligned++;
            }
            catch (RegenerationFailedException) { throw; }
            catch (System.Exception exception)
            {
                // Rolls back only if the subtransaction started and has not ended; if the rollback
                // itself fails, RequireStatus throws out of this catch and ends the whole run.
                if (tx.HasStarted() && !tx.HasEnded())
                    RequireStatus(tx.RollBack(), TransactionStatus.RolledBack, "roll back the part alignment");
                result.Failed++;
                result.Notes.Add($"[{other.Id}] {exception.Message}");
            }
        }
        result.Success = result.Aligned > 0;
        return result;
    }

    /// <summary>
    /// Public, so callers can re-check after a run; it throws InvalidOperationException at the
    /// first snapshot that no longer matches.
    /// </summary>
    public void VerifyAcceptedAlignment()
    {
        if (_master != null) Verify(_master);
        foreach (var accepted in _accepted) Verify(accepted);
    }

    /// <summary>
    /// Throws when the element is unavailable, fails FabricationMutationMembership.RequireEditable,
    /// is a fabrication hanger or hosted fabrication part, is a hosted or nested family, or has a
    /// physical connector that is connected or refers to another element's connector.
    /// </summary>
    private void RequireMovable(Element element)
    {
        RequireAvailable(element);
        // This service translates but does not rotate. Hosted, nested or hanger parts
        // are rejected explicitly instead of being moved.
        FabricationMutationMembership.RequireEditable(element);
        if (element is FabricationPart fabrication)
        {
            using var host = fabrication.GetHostedInfo();
            if (fabrication.IsAHanger() || host != null)
                throw new System.InvalidOperationException(
                    "Hosted fabrication and hangers cannot be translated by Align.");
        }
        if (element is FamilyInstance instance &&
            (instance.Host != null || instance.SuperComponent != null))
            throw new System.InvalidOperationException(
                "Hosted or nested families cannot be translated by Align.");

        // Connected parts are rejected; Align only moves unconnected parts.
        foreach (var connector in PhysicalConnectors(element))
            if (connector.IsConnected || ExternalMates(connector).Count > 0)
                throw new System.InvalidOperationException(
                    "The part is connected. Use Revit's native route editor to move the connected run; Align only moves unconnected parts.");
    }

    private void RequireAvailable(Element element)
    {
        // The element must belong to this service's document, not just any open one.
        if (element == null || !element.IsValidObject || !_doc.Equals(element.Document))
            throw new System.InvalidOperationException("Choose a valid part in the active project.");
    }

    /// <summary>
    /// Snapshots only parts with exactly two End-type physical connectors. The axis points from the
    /// first connector to the second in connector-manager order, and Mid is their midpoint.
    /// </summary>
    private ElementSnapshot Capture(Element element)
    {
        RequireAvailable(element);
        var physical = PhysicalConnectors(element);
        if (physical.Count != 2 || physical.Any(c => c.ConnectorType != ConnectorType.End))
            throw new System.InvalidOperationException(
                "Choose a straight or inline part with exactly two physical end connectors.");
        var connectorSnapshots = physical
            .Select(c => new ConnectorSnapshot(c))
            .ToList();
        // Rejects two connectors that share an id or sit within tolerance of each other, since
        // Normalize needs a real length.
        if (connectorSnapshots[0].Id == connectorSnapshots[1].Id ||
            connectorSnapshots[0].Origin.DistanceTo(connectorSnapshots[1].Origin) <= PositionTolerance)
            throw new System.InvalidOperationException("The two end connectors do not define a usable centerline.");
        var axis = (connectorSnapshots[1].Origin - connectorSnapshots[0].Origin).Normalize();
        // Both connector Z directions must be parallel to the axis and opposite each other, with a
        // sum near zero. Example: ends at (0,0,0) and (10,0,0) give axis (1,0,0); Z vectors
        // (-1,0,0) and (1,0,0) pass, while two (1,0,0) vectors sum to length 2 and fail.
        if (connectorSnapshots[0].Z.CrossProduct(axis).GetLength() > DirectionTolerance ||
            connectorSnapshots[1].Z.CrossProduct(axis).GetLength() > DirectionTolerance ||
            (connectorSnapshots[0].Z + connectorSnapshots[1].Z).GetLength() > DirectionTolerance)
            throw new System.InvalidOperationException("The physical ends do not define one straight axis.");
        // Pipes and ducts must also have a Line location whose endpoints coincide with the two
        // connector origins, in either order.
        if (element is MEPCurve)
        {
            var line = (element.Location as LocationCurve)?.Curve as Line;
            if (line == null || !EndpointsMatch(line, connectorSnapshots))
                throw new System.InvalidOperationException(
                    "Align supports straight MEP curves with matching physical ends.");
        }
        return new ElementSnapshot
        {
            Id = element.Id,
            Pinned = element.Pinned,
            Group = element.GroupId,
            Assembly = element.AssemblyInstanceId,
            Ends = connectorSnapshots,
            Axis = axis,
            Mid = (connectorSnapshots[0].Origin + connectorSnapshots[1].Origin) * 0.5,
            Translation = XYZ.Zero
        };
    }

    /// <summary>
    /// Re-reads the element from the document and captures it again, which repeats every shape
    /// check. Pin state, group and assembly must be unchanged, and each stored end is matched to
    /// the new one by connector id.
    /// </summary>
    private void Verify(ElementSnapshot expected)
    {
        var element = _doc.GetElement(expected.Id);
        if (expected.Moving) RequireMovable(element);
        var actual = Capture(element);
        if (actual.Pinned != expected.Pinned || actual.Group != expected.Group ||
            actual.Assembly != expected.Assembly)
            throw new System.InvalidOperationException(
                "Alignment changed a protected part state. The operation was not accepted.");
        foreach (var before in expected.Ends)
        {
            var after = actual.Ends.SingleOrDefault(c => c.Id == before.Id);
            // Each end must have moved exactly by the translation and kept its frame,
            // profile, domain, size and connections.
            if (after == null ||
                !Near(after.Origin, before.Origin + expected.Translation, PositionTolerance) ||
                !Near(after.X, before.X, PositionTolerance) || !Near(after.Y, before.Y, PositionTolerance) ||
                !Near(after.Z, before.Z, PositionTolerance) || after.Shape != before.Shape ||
                after.Domain != before.Domain ||
                System.Math.Abs(after.SizeA - before.SizeA) > PositionTolerance ||
                System.Math.Abs(after.SizeB - before.SizeB) > PositionTolerance ||
                after.Connected != before.Connected || !after.Mates.SetEquals(before.Mates))
                throw new System.InvalidOperationException(
                    "Revit changed the requested translation, size, orientation, or connections. The operation was not accepted.");
        }
    }

    /// <summary>
    /// Accepts either direction of the line relative to the connector order.
    /// </summary>
    private static bool EndpointsMatch(Line line, System.Collections.Generic.List<ConnectorSnapshot> ends)
    {
        return (Near(line.GetEndPoint(0), ends[0].Origin, PositionTolerance) &&
                Near(line.GetEndPoint(1), ends[1].Origin, PositionTolerance))
            || (Near(line.GetEndPoint(0), ends[1].Origin, PositionTolerance) &&
                Near(line.GetEndPoint(1), ends[0].Origin, PositionTolerance));
    }

    /// <summary>
    /// Takes the first connector manager found on a fabrication part, an MEP curve or a family
    /// instance's MEP model; Reference connectors are dropped and all others are kept.
    /// </summary>
    private static System.Collections.Generic.List<Connector> PhysicalConnectors(Element element)
    {
        var manager = (element as FabricationPart)?.ConnectorManager
            ?? (element as MEPCurve)?.ConnectorManager
            ?? (element as FamilyInstance)?.MEPModel?.ConnectorManager;
        if (manager == null)
            throw new System.InvalidOperationException("The part has no supported physical connectors.");
        return manager.Connectors.Cast<Connector>()
            .Where(connector => connector.ConnectorType != ConnectorType.Reference)
            .ToList();
    }

    /// <summary>
    /// Builds "ownerId:connectorId" keys so that snapshots can compare mate sets with SetEquals
    /// without holding Connector objects; references back to the same element and Reference-type
    /// connectors are excluded.
    /// </summary>
    private static System.Collections.Generic.HashSet<string> ExternalMates(Connector connector)
    {
        // References to connectors owned by other elements.
        return new System.Collections.Generic.HashSet<string>(connector.AllRefs.Cast<Connector>()
            .Where(reference => reference.Owner != null && reference.Owner.Id != connector.Owner.Id &&
                                reference.ConnectorType != ConnectorType.Reference)
            .Select(reference => $"{reference.Owner.Id}:{reference.Id}"));
    }

    private static bool Unit(XYZ point)
        => Finite(point) && System.Math.Abs(point.GetLength() - 1.0) <= DirectionTolerance;

    /// <summary>
    /// Returns false when either point is null or non-finite, so bad geometry fails every
    /// comparison.
    /// </summary>
    private static bool Near(XYZ a, XYZ b, double tolerance)
        => Finite(a) && Finite(b) && a.DistanceTo(b) <= tolerance;

    private static bool Finite(XYZ point)
        => point != null && Finite(point.X) && Finite(point.Y) && Finite(point.Z);

    private static bool Finite(double number) => !double.IsNaN(number) && !double.IsInfinity(number);
    /// <summary>
    /// Turns a transaction status mismatch into an exception whose message names the action and the
    /// status actually returned.
    /// </summary>
    private static void RequireStatus(TransactionStatus actual, TransactionStatus expected, string action)
    {
        if (actual != expected)
            throw new System.InvalidOperationException($"Revit could not {action} ({actual}).");
    }

    /// <summary>
    /// State of one part compared before and after a move; Translation is the expected displacement
    /// of its ends since capture, and it is zero for the master.
    /// </summary>
    private sealed class ElementSnapshot
    {
        public ElementId Id;
        public ElementId Group;
        public ElementId Assembly;
        public bool Pinned;
        public bool Moving;
        public System.Collections.Generic.List<ConnectorSnapshot> Ends;
        public XYZ Mid;
        public XYZ Axis;
        public XYZ Translation;
    }

    /// <summary>
    /// Per-connector state used in Verify; the constructor throws on a non-orthonormal frame, an
    /// unsupported profile or a non-positive size.
    /// </summary>
    private sealed class ConnectorSnapshot
    {
        public int Id;
        public XYZ Origin;
        public XYZ X;
        public XYZ Y;
        public XYZ Z;
        public ConnectorProfileType Shape;
        public Domain Domain;
        public double SizeA;
        public double SizeB;
        public bool Connected;
        public System.Collections.Generic.HashSet<string> Mates;

        public ConnectorSnapshot(Connector connector)
        {
            Id = connector.Id;
            Origin = connector.Origin;
            var frame = connector.CoordinateSystem;
            X = frame.BasisX;
            Y = frame.BasisY;
            Z = frame.BasisZ;
            // The frame must be orthonormal, with each basis vector of unit length and every
            // pairwise dot product within DirectionTolerance.
            if (!Finite(Origin) || !Unit(X) || !Unit(Y) || !Unit(Z) ||
                System.Math.Abs(X.DotProduct(Y)) > DirectionTolerance ||
                System.Math.Abs(X.DotProduct(Z)) > DirectionTolerance ||
                System.Math.Abs(Y.DotProduct(Z)) > DirectionTolerance)
                throw new System.InvalidOperationException("A connector has invalid geometry.");
            Shape = connector.Shape;
            Domain = connector.Domain;
            // Round profiles store the radius in both size fields, so one comparison covers every
            // profile; shapes other than round, rectangular and oval are rejected.
            if (Shape == ConnectorProfileType.Round)
                SizeA = SizeB = connector.Radius;
            else if (Shape == ConnectorProfileType.Rectangular ||
                     Shape == ConnectorProfileType.Oval)
            {
                SizeA = connector.Width;
                SizeB = connector.Height;
            }
            else throw new System.InvalidOperationException("The connector profile is unsupported.");
            if (!Finite(SizeA) || !Finite(SizeB) || SizeA <= 0 || SizeB <= 0)
                throw new System.InvalidOperationException("A connector has an invalid size.");
            Connected = connector.IsConnected;
            Mates = ExternalMates(connector);
        }
    }
}
