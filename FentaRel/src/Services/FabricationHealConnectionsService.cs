/*
 * Heals open ends between selected fabrication parts in two phases. Inspect collects unconnected
 * physical end connectors without changing the model, snapshots each part's ends and the ends of
 * every part mated to them as a baseline, and asks FabricationHealConnectionPolicy for unique
 * pairs. Apply rechecks that baseline and then connects each pair in its own nested transaction
 * inside one transaction group, sliding an adjustable straight end first when there is a gap.
 * Every captured end is re-read and compared with its snapshot before and after commit, and a
 * ChangeJournal listening to DocumentChanged limits which elements the commit may add or modify.
 * Recoverable failures become per-part warnings or per-pair skips, while regeneration and
 * transaction failures propagate.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Events;
using Autodesk.Revit.DB.Fabrication;
using FentaRel.Helpers;

namespace FentaRel.Services;

internal sealed class FabricationHealConnectionsService
{
    /// <summary>
    /// Greatest distance between connector origins that still counts as coincident; also the drift
    /// allowed when a captured end point is compared again.
    /// </summary>
    private const double ConnectorTolerance = 0.0026041666666666665;
    /// <summary>
    /// Greatest difference in connector width or height that still counts as the same size.
    /// </summary>
    private const double ConnectorSizeTolerance = 1e-05;
    private readonly Document _doc;
    /// <summary>
    /// Ids of elements that some fabrication part reports as its host, filled lazily by Adjustable
    /// and reset at each Apply so attachments added since the last run are seen.
    /// </summary>
    private HashSet<long>? _hostsWithAttachments;
    internal FabricationHealConnectionsService(Document doc) { _doc = doc; }
    /// <summary>
    /// Rejects selections outside 2 to 500 parts and collapses duplicates by UniqueId. Each part
    /// that is not a hanger is counted, checked and has its open ends described for pairing. When a
    /// part fails with a recoverable exception, it adds a warning, and any ends already collected
    /// from it are removed so that no pair refers to it.
    /// </summary>
    internal Review Inspect(IList<FabricationPart> selected)
    {
        if (selected is null || selected.Count < 2) { throw new InvalidOperationException("Select at least two fabrication parts containing the ends to heal."); }
        if (selected.Count > 500) { throw new InvalidOperationException("Select at most 500 fabrication parts per Heal pass."); }
        // Throws when no service is loaded, so an empty configuration stops the whole inspection
        // instead of producing a warning for every part.
        HashSet<int> services = LoadedServices();
        var review = new Review { Document = _doc };
        var ends = new List<FabricationHealConnectionPolicy.End>();
        foreach (FabricationPart part in selected.GroupBy(p => p.UniqueId, StringComparer.Ordinal).Select(g => g.First()))
        {
            // This check sits outside the try, so a foreign document or deleted part aborts the
            // inspection rather than being downgraded to a warning.
            if (!DocumentSessionIdentity.SameOpenDocument(part.Document, _doc) || !part.IsValidObject) { throw new InvalidOperationException("The selected project or part changed."); }
            if (part.IsAHanger()) { continue; }
            review.SelectedParts++;
            try
            {
                FabricationMutationMembership.RequireEditable(part);
                RequireValid(part);
                if (!services.Contains(part.ServiceId)) { review.Warnings.Add(part.Id + ": Its fabrication service is not loaded; reload that service before healing."); continue; }
                // The snapshot stays local until the part's loop finishes, so a part that throws
                // leaves nothing in the baseline.
                var saved = new Dictionary<string, EndState>(StringComparer.Ordinal);
                CaptureOwnerAndNeighbors(part, saved);
                foreach (Connector end in Ends(part))
                {
                    // Connected ends are not candidates, but they were already captured above and
                    // are still compared later.
                    if (end.IsConnected) { continue; }
                    review.OpenEnds++;
                    FabricationHealConnectionPolicy.End d = Describe(end, services);
                    // Throwing here sends control to the catch below, which discards every end
                    // already collected from this part.
                    if (!FabricationHealConnectionPolicy.Valid(d)) { throw new InvalidOperationException("Physical connector data or fabrication end type is unavailable."); }
                    if (!d.ServiceLoaded) { review.Warnings.Add(Label(end) + ": Its fabrication service is not loaded; reload that service before healing."); continue; }
                    ends.Add(d);
                }
                // Parts that share a neighbor capture the same ends; only the first snapshot of
                // each key is kept.
                foreach (KeyValuePair<string, EndState> item in saved) { if (!review.Baseline.ContainsKey(item.Key)) { review.Baseline.Add(item.Key, item.Value); } }
            }
            catch (Exception ex) when (Recoverable(ex))
            {
                ends.RemoveAll(e => e.Owner == part.UniqueId);
                review.Warnings.Add(part.Id + ": " + ex.Message);
            }
        }
        // Pairing and conflict reporting are left to the policy, which may add its own warnings.
        review.Pairs.AddRange(FabricationHealConnectionPolicy.UniquePairs(ends, review.Warnings));
        return review;
    }
    /// <summary>
    /// Requires the same open document, editable and with no transaction already running, because
    /// Apply starts its own group. The whole baseline is rechecked before any pair is touched. Each
    /// pair then runs independently: a recoverable failure is recorded in Skipped and the loop
    /// continues, while any other exception leaves the group.
    /// </summary>
    internal Result Apply(Review review)
    {
        if (review is null || !DocumentSessionIdentity.SameOpenDocument(review.Document, _doc) || _doc.IsReadOnly || _doc.IsModifiable) { throw new InvalidOperationException("Reopen Heal Pipe in the same editable project."); }
        // An empty changedMates set means every captured mate set must match exactly, so a
        // connection made anywhere in the baseline since Inspect stops the run.
        VerifyStates(review.Baseline.Values, new HashSet<string>(StringComparer.Ordinal));
        HashSet<int> services = LoadedServices();
        var result = new Result();
        _hostsWithAttachments = null;
        // With no pairs the method returns before any transaction group is opened.
        if (review.Pairs.Count == 0) { return result; }
        using var group = new TransactionGroup(_doc, "Heal selected fabrication connections");
        RepairTransactionSafety.RequireStarted(group.Start());
        foreach (FabricationHealConnectionPolicy.Pair pair in review.Pairs)
        {
            try { int added = ApplyPair(pair, services); result.ConnectedPairs++; result.AddedFittings += added; }
            catch (Exception ex) when (Recoverable(ex)) { result.Skipped.Add(pair.A.Key + " / " + pair.B.Key + ": " + ex.Message); }
        }
        // Assimilate merges the per-pair transactions into a single undo step.
        RepairTransactionSafety.RequireCommitted(group.Assimilate());
        return result;
    }
    /// <summary>
    /// Connects one reviewed pair and returns the number of fittings added, zero or one. Connectors
    /// are resolved again by key and described again, so the policy judges the current state rather
    /// than the reviewed one. Both owners and their neighbors are captured again. After the edit,
    /// every snapshot must still hold, except the mate sets of the two intended ends and the
    /// planned position of a slid end.
    /// </summary>
    private int ApplyPair(FabricationHealConnectionPolicy.Pair pair, HashSet<int> services)
    {
        Connector a = Resolve(pair.A.Key), b = Resolve(pair.B.Key);
        if (a.IsConnected || b.IsConnected) { throw new InvalidOperationException("An intended end is no longer open."); }
        string? rejection = FabricationHealConnectionPolicy.Rejection(Describe(a, services), Describe(b, services));
        if (rejection is not null) { throw new InvalidOperationException(rejection); }
        var aOwner = (FabricationPart)a.Owner;
        var bOwner = (FabricationPart)b.Owner;
        FabricationMutationMembership.RequireEditable(aOwner);
        FabricationMutationMembership.RequireEditable(bOwner);
        var expectedSaved = new Dictionary<string, EndState>(StringComparer.Ordinal);
        CaptureOwnerAndNeighbors(aOwner, expectedSaved);
        CaptureOwnerAndNeighbors(bOwner, expectedSaved);
        // Element ids of every captured owner; these are the only existing elements the journal
        // lets the repair modify.
        var intendedOwners = new HashSet<long>(expectedSaved.Values.Select(s => _doc.GetElement(s.Owner).Id.Value));
        // Only the two intended ends may gain mates; every other captured end must keep its exact
        // mate set.
        var changedMates = new HashSet<string>(new[] { pair.A.Key, pair.B.Key }, StringComparer.Ordinal);
        var adjustedEndPoints = new Dictionary<string, XYZ>(StringComparer.Ordinal);
        // Created before the transaction so that the DocumentChanged notification raised at commit
        // is recorded.
        using var journal = new ChangeJournal(_doc);
        // Because this outer group wraps the inner transaction, a committed change can still be
        // undone when the later checks throw: disposing an unassimilated group rolls it back.
        using var verification = new TransactionGroup(_doc, "Verify fabrication joint");
        RepairTransactionSafety.RequireStarted(verification.Start());
        using var transaction = new Transaction(_doc, "Connect fabrication ends with required coupling");
        RepairTransactionSafety.RequireStarted(transaction.Start());
        List<long> fittings;
        // A gap wider than the tolerance is closed only by lengthening a straight; ends within
        // tolerance go directly to docking and coupling.
        if (a.Origin.DistanceTo(b.Origin) > ConnectorTolerance)
        {
            // If both ends can slide, a is chosen.
            Connector? sliding = Adjustable(a) ? a : Adjustable(b) ? b : null;
            if (sliding is null) { throw new InvalidOperationException("The gap needs a fitting or an adjustable straight end. Use Route and Fill."); }
            Connector fixedEnd = sliding == a ? b : a;
            // The gap is projected onto the sliding end's face normal. For example, a normal of
            // (1,0,0) and a fixed origin 0.5 further along X and 0.1 along Y give a length of 0.5.
            // The lateral 0.1 remains, and Docked rejects it.
            XYZ direction = Unit(sliding.CoordinateSystem.BasisZ), delta = fixedEnd.Origin - sliding.Origin;
            double length = delta.DotProduct(direction);
            if (length <= 0) { throw new InvalidOperationException("The gap cannot be closed by extending an open straight end."); }
            // Records the moved end's expected position so that VerifyStates accepts it at the
            // fixed end's origin instead of its captured point.
            adjustedEndPoints[Key(sliding)] = fixedEnd.Origin;
            ((FabricationPart)sliding.Owner).AdjustEndLength(sliding, length, true);
            // Regenerates so that connector geometry reflects the new length before it is read
            // again.
            _doc.Regenerate();
            // No ends have been connected yet, so every mate set must still match here.
            VerifyStates(expectedSaved.Values, new HashSet<string>(StringComparer.Ordinal), adjustedEndPoints);
            // Connectors are fetched again after regeneration instead of being reused.
            a = Resolve(pair.A.Key);
            b = Resolve(pair.B.Key);
        }
        // Checks alignment before asking Revit to connect, so a slide that landed off-axis fails
        // instead of coupling across a gap.
        if (!Docked(a, b)) { throw new InvalidOperationException("The connector faces did not become coincident and opposed."); }
        if (!FabricationPart.ConnectAndCouple(_doc, a, b)) { throw new InvalidOperationException("The loaded fabrication service could not create a valid connection/coupling for these end types."); }
        _doc.Regenerate();
        // Accepts either a direct mate or exactly one inserted two-ended coupling, and returns
        // that coupling's id.
        fittings = VerifyJoint(Resolve(pair.A.Key), Resolve(pair.B.Key), services);
        VerifyStates(expectedSaved.Values, changedMates, adjustedEndPoints);
        RepairTransactionSafety.RequireCommitted(transaction.Commit());
        // Repeated after commit so the joint and the snapshots are confirmed in the committed
        // state, not only in the pending one.
        fittings = VerifyJoint(Resolve(pair.A.Key), Resolve(pair.B.Key), services);
        VerifyStates(expectedSaved.Values, changedMates, adjustedEndPoints);
        journal.Verify(fittings, intendedOwners);
        RepairTransactionSafety.RequireCommitted(verification.Assimilate());
        return fittings.Count;
    }
    /// <summary>
    /// An end may slide only on an unpinned straight with exactly two physical ends, where Revit
    /// reports the end as adjustable, no other connector of the part is connected, and no
    /// fabrication part is hosted on it.
    /// </summary>
    private bool Adjustable(Connector end)
    {
        if (end.Owner is not FabricationPart part || !part.IsAStraight() || part.Pinned || Ends(part).Count != 2 || !part.CanAdjustEndLength(end)) { return false; }
        var endKeys = new HashSet<string>(Ends(part).Select(Key), StringComparer.Ordinal);
        // Any connected connector of the part, other than its two ends, blocks sliding.
        if (ConnectorHelper.GetConnectors(part, true).Any(c => !endKeys.Contains(Key(c)) && c.IsConnected)) { return false; }
        if (_hostsWithAttachments is null)
        {
            var hosts = new HashSet<long>();
            // Scans every fabrication part in the document once per Apply and collects the valid
            // host ids they report.
            foreach (Element element in new FilteredElementCollector(_doc).OfClass(typeof(FabricationPart)))
            {
                using FabricationHostedInfo? hosted = ((FabricationPart)element).GetHostedInfo();
                if (hosted is not null && hosted.HostId is not null && hosted.HostId != ElementId.InvalidElementId) { hosts.Add(hosted.HostId.Value); }
            }
            _hostsWithAttachments = hosts;
        }
        return !_hostsWithAttachments.Contains(part.Id.Value);
    }
    /// <summary>
    /// Returns the ids of the loaded services. A null entry or a repeated id throws instead of
    /// being skipped, and an empty result throws too.
    /// </summary>
    private HashSet<int> LoadedServices()
    {
        var services = new HashSet<int>();
        foreach (FabricationService? service in LoadedFabricationServices.Get(FabricationConfiguration.GetFabricationConfiguration(_doc)))
        {
            if (service is null || !services.Add(service.ServiceId)) { throw new InvalidOperationException("Loaded fabrication service identities are unavailable or ambiguous."); }
        }
        if (services.Count == 0) { throw new InvalidOperationException("Load the fabrication service in this project before healing."); }
        return services;
    }
    /// <summary>
    /// Turns a physical end into the policy's flat record: origin, face normal and roll vector as
    /// separate coordinates, plus profile, size, body connector, owner service and whether that
    /// service is loaded.
    /// </summary>
    private static FabricationHealConnectionPolicy.End Describe(Connector connector, HashSet<int> services)
    {
        if (connector.Owner is not FabricationPart owner || connector.ConnectorType != ConnectorType.End) { throw new InvalidOperationException("A physical fabrication end is required."); }
        FabricationConnectorReader.ReadResult end = FabricationConnectorReader.ReadForMutation(connector, owner);
        XYZ p = end.Origin, d = end.Direction, r = end.Roll;
        return new FabricationHealConnectionPolicy.End
        {
            Key = end.UniqueKey, Owner = end.OwnerUniqueId, Service = owner.ServiceId, ServiceLoaded = services.Contains(owner.ServiceId),
            BodyConnector = end.BodyConnectorId.Value, Domain = end.Domain.Value.ToString(), Shape = end.Shape.Value.ToString(),
            X = p.X, Y = p.Y, Z = p.Z, Nx = d.X, Ny = d.Y, Nz = d.Z, Rx = r.X, Ry = r.Y, Rz = r.Z,
            Width = end.SizeWidth, Height = end.SizeHeight
        };
    }
    /// <summary>
    /// Two ends are docked when domain, profile and size match, origins coincide within tolerance,
    /// and face normals are nearly opposite, with a dot product below -0.9998; normals (1,0,0) and
    /// (-1,0,0) give -1 and pass. Non-round profiles also need roll vectors that are parallel or
    /// antiparallel, hence the absolute value.
    /// </summary>
    private static bool Docked(Connector a, Connector b)
    {
        FabricationConnectorReader.ReadResult ea = FabricationConnectorReader.ReadForMutation(a), eb = FabricationConnectorReader.ReadForMutation(b);
        return ea.Domain == eb.Domain && ea.Shape == eb.Shape && Math.Abs(ea.SizeWidth - eb.SizeWidth) <= ConnectorSizeTolerance && Math.Abs(ea.SizeHeight - eb.SizeHeight) <= ConnectorSizeTolerance &&
            ea.Origin.DistanceTo(eb.Origin) <= ConnectorTolerance && ea.Direction.DotProduct(eb.Direction) < -0.9998 &&
            (ea.Shape == ConnectorProfileType.Round || Math.Abs(ea.Roll.DotProduct(eb.Roll)) >= 0.999999);
    }
    /// <summary>
    /// Returns an empty list when the two ends are mated directly to each other and docked.
    /// Otherwise, each end must have exactly one mate. Both mates must be different ends of one
    /// two-ended, non-hanger part in the first end's loaded service, each docked to its intended
    /// end and mated only to it. That part's id is then returned as the only element allowed to
    /// appear.
    /// </summary>
    private List<long> VerifyJoint(Connector expectedA, Connector expectedB, HashSet<int> services)
    {
        RequireValid(expectedA.Owner);
        RequireValid(expectedB.Owner);
        if (!expectedA.IsConnected || !expectedB.IsConnected) { throw new InvalidOperationException("Revit did not connect both intended ends."); }
        List<Connector> mates = Mates(expectedA);
        List<Connector> reverse = Mates(expectedB);
        if (mates.Count != 1 || reverse.Count != 1) { throw new InvalidOperationException("The joint has ambiguous physical mates."); }
        if (Key(mates[0]) == Key(expectedB) && Key(reverse[0]) == Key(expectedA) && Docked(expectedA, expectedB)) { return new List<long>(); }
        if (mates[0].Owner.UniqueId != reverse[0].Owner.UniqueId || mates[0].Id == reverse[0].Id ||
            mates[0].Owner is not FabricationPart coupling || coupling.IsAHanger() || coupling.ServiceId != ((FabricationPart)expectedA.Owner).ServiceId || !services.Contains(coupling.ServiceId) ||
            Ends(coupling).Count != 2 || !Docked(expectedA, mates[0]) || !Docked(expectedB, reverse[0]) || Mates(mates[0]).Count != 1 || Mates(reverse[0]).Count != 1)
        { throw new InvalidOperationException("The inserted fitting does not form a verified same-service connection between the intended ends."); }
        RequireValid(coupling);
        return new List<long> { coupling.Id.Value };
    }
    /// <summary>
    /// Any mate that is not an end connector throws, so hosted or multiport joints stop the heal
    /// instead of being verified loosely.
    /// </summary>
    private static List<Connector> Mates(Connector end)
    {
        List<Connector> mates = FabricationConnectorReader.ReadForMutation(end).Mates.Select(m => m.NativeMate).ToList();
        if (mates.Any(m => m.ConnectorType != ConnectorType.End)) { throw new InvalidOperationException("Heal requires end-to-end mates; review hosted or multiport connections first."); }
        return mates;
    }
    /// <summary>
    /// Captures each end of the owner and every end of each part mated to it, one level deep, so
    /// disturbing a neighbor's other joints is detected.
    /// </summary>
    private void CaptureOwnerAndNeighbors(Element owner, Dictionary<string, EndState> saved)
    {
        foreach (Connector end in Ends(owner))
        {
            Capture(end, saved);
            foreach (Connector mate in Mates(end))
                foreach (Connector neighbor in Ends(mate.Owner)) { Capture(neighbor, saved); }
        }
    }
    /// <summary>
    /// An end that is already captured keeps its first snapshot.
    /// </summary>
    private static void Capture(Connector end, Dictionary<string, EndState> saved)
    {
        if (saved.ContainsKey(Key(end))) { return; }
        FabricationConnectorReader.ReadResult r = FabricationConnectorReader.ReadForMutation(end);
        saved.Add(r.UniqueKey, new EndState
        {
            Owner = r.OwnerUniqueId, Connector = r.ConnectorId.Value, Key = r.UniqueKey, Point = r.Origin, Direction = r.Direction, Roll = r.Roll, Domain = r.Domain.Value.ToString(), Shape = r.Shape.Value.ToString(),
            Width = r.SizeWidth, Height = r.SizeHeight, Service = (end.Owner as FabricationPart)?.ServiceId, BodyConnector = r.BodyConnectorId,
            Mates = new HashSet<string>(r.Mates.Select(m => m.UniqueKey), StringComparer.Ordinal)
        });
    }
    /// <summary>
    /// First checks that each captured owner still exists with exactly the same set of end keys.
    /// Then checks, for each end, that position, direction, roll, profile, size, service and body
    /// connector still match. Mate sets are compared only for keys outside changedMates, and
    /// expectedPoints replaces the captured origin for ends that were moved on purpose.
    /// </summary>
    private void VerifyStates(IEnumerable<EndState> saved, HashSet<string> changedMates,
        Dictionary<string, XYZ>? expectedPoints = null)
    {
        List<EndState> all = saved.ToList();
        foreach (IGrouping<string, EndState> group in all.GroupBy(s => s.Owner, StringComparer.Ordinal))
        {
            Element? element = _doc.GetElement(group.Key);
            // A deleted owner also falls through to the throw.
            if (element is not null && new HashSet<string>(Ends(element).Select(Key), StringComparer.Ordinal).SetEquals(group.Select(s => s.Key))) { continue; }
            throw new InvalidOperationException("A reviewed owner gained or lost physical end connectors.");
        }
        foreach (EndState s in all)
        {
            Connector end = Resolve(s.Key);
            RequireValid(end.Owner);
            XYZ point = expectedPoints is not null && expectedPoints.TryGetValue(s.Key, out XYZ? expected) ? expected : s.Point;
            FabricationConnectorReader.ReadResult e = FabricationConnectorReader.ReadForMutation(end);
            // Direction and roll must keep a dot product of at least 0.999999 with the captured
            // vectors; unlike in Docked, a flipped roll fails here.
            if (e.Origin.DistanceTo(point) > ConnectorTolerance || e.Direction.DotProduct(s.Direction) < 0.999999 || e.Roll.DotProduct(s.Roll) < 0.999999 ||
                e.Domain.Value.ToString() != s.Domain || e.Shape.Value.ToString() != s.Shape || Math.Abs(e.SizeWidth - s.Width) > ConnectorSizeTolerance || Math.Abs(e.SizeHeight - s.Height) > ConnectorSizeTolerance ||
                (end.Owner as FabricationPart)?.ServiceId != s.Service || e.BodyConnectorId != s.BodyConnector || (!changedMates.Contains(s.Key) && !s.Mates.SetEquals(e.Mates.Select(m => m.UniqueKey))))
            { throw new InvalidOperationException("The repair changed an existing connector, neighboring connection or reviewed endpoint."); }
        }
    }
    /// <summary>
    /// Splits the key at its last slash, so "abc-1/3" yields owner "abc-1" and connector 3. An
    /// empty owner part or a non-numeric id is rejected. Only physical end connectors are searched,
    /// so any other connector id fails as missing.
    /// </summary>
    private Connector Resolve(string key)
    {
        int separator = key.LastIndexOf('/');
        if (separator < 1 || !int.TryParse(key.Substring(separator + 1), out int id)) { throw new InvalidOperationException("Invalid reviewed connector identity."); }
        Element? owner = _doc.GetElement(key.Substring(0, separator));
        if (owner is null || !owner.IsValidObject) { throw new InvalidOperationException("A reviewed connector owner no longer exists."); }
        return Ends(owner).SingleOrDefault(c => c.Id == id) ?? throw new InvalidOperationException("A reviewed connector no longer exists.");
    }
    /// <summary>
    /// Rejects owners with no connectors, more than 64, or any null, negative or duplicate id.
    /// Non-physical connectors are skipped. A physical connector that is not an end is tolerated
    /// only while it is unconnected, and only End connectors are returned.
    /// </summary>
    private static List<Connector> Ends(Element owner)
    {
        List<Connector> connectors = ConnectorHelper.GetConnectors(owner, false);
        if (connectors.Count == 0 || connectors.Count > 64 || connectors.Any(c => c is null || c.Id < 0) || connectors.Select(c => c.Id).Distinct().Count() != connectors.Count)
        { throw new InvalidOperationException("Could not capture all connector identities on the reviewed owner."); }
        var ends = new List<Connector>();
        foreach (Connector connector in connectors)
        {
            if (!FabricationConnectorReader.Physical(connector.ConnectorType)) { continue; }
            FabricationConnectorReader.ReadResult state = FabricationConnectorReader.ReadForMutation(connector, owner);
            if (connector.ConnectorType == ConnectorType.End) { ends.Add(connector); }
            else if (state.IsConnected == true) { throw new InvalidOperationException("Heal cannot verify this owner's connected hosted or non-end topology."); }
        }
        return ends;
    }
    /// <summary>
    /// Resolve parses this format back, splitting at the last slash.
    /// </summary>
    private static string Key(Connector c) => c.Owner.UniqueId + "/" + c.Id;
    private static string Label(Connector c) => c.Owner.Id + " connector " + c.Id;
    /// <summary>
    /// Elements that are not fabrication parts pass without a check.
    /// </summary>
    private static void RequireValid(Element element)
    {
        if (element is FabricationPart part && part.ValidationStatus != ValidationStatus.Valid)
        { throw new InvalidOperationException("Fabrication part " + part.Id + " is not valid for fabrication (" + part.ValidationStatus + ")."); }
    }
    /// <summary>
    /// Rejects a null, NaN, infinite or near-zero vector before normalizing it.
    /// </summary>
    private static XYZ Unit(XYZ p)
    {
        if (p is null || double.IsNaN(p.GetLength()) || double.IsInfinity(p.GetLength()) || p.GetLength() < 1e-06) { throw new InvalidOperationException("Connector face direction is unavailable."); }
        return p.Normalize();
    }
    /// <summary>
    /// Regeneration and transaction failures are never caught as recoverable, so they end the whole
    /// Inspect or Apply run.
    /// </summary>
    private static bool Recoverable(Exception ex) => ex is not Autodesk.Revit.Exceptions.RegenerationFailedException and not RepairTransactionFailureException;
    /// <summary>
    /// Output of Inspect and input of Apply. Baseline holds every captured end by connector key,
    /// for the recheck that Apply makes first.
    /// </summary>
    internal sealed class Review { internal Document Document = null!; internal int SelectedParts, OpenEnds; internal readonly List<FabricationHealConnectionPolicy.Pair> Pairs = new(); internal readonly List<string> Warnings = new(); internal readonly Dictionary<string, EndState> Baseline = new(StringComparer.Ordinal); }
    internal sealed class Result { internal int ConnectedPairs, AddedFittings; internal readonly List<string> Skipped = new(); }
    /// <summary>
    /// Snapshot of one end connector, including the keys of its mates, compared field by field in
    /// VerifyStates.
    /// </summary>
    internal sealed class EndState { internal string Owner = null!, Key = null!; internal int Connector; internal XYZ Point = null!, Direction = null!, Roll = null!; internal string Domain = null!, Shape = null!; internal double Width, Height; internal int? Service, BodyConnector; internal HashSet<string> Mates = null!; }
    /// <summary>
    /// Records the element ids that DocumentChanged reports as added, deleted or modified in this
    /// document while it is alive; Dispose unsubscribes.
    /// </summary>
    private sealed class ChangeJournal : IDisposable
    {
        private readonly Document _document; private bool _observed;
        private readonly HashSet<long> _added = new(), _deleted = new(), _modified = new();
        internal ChangeJournal(Document document) { _document = document; _document.Application.DocumentChanged += Changed; }
        private void Changed(object? sender, DocumentChangedEventArgs args)
        {
            if (!Equals(args.GetDocument(), _document)) { return; }
            _observed = true; foreach (ElementId id in args.GetAddedElementIds()) { _added.Add(id.Value); } foreach (ElementId id in args.GetDeletedElementIds()) { _deleted.Add(id.Value); } foreach (ElementId id in args.GetModifiedElementIds()) { _modified.Add(id.Value); }
        }
        /// <summary>
        /// Requires at least one notification, no deletions, additions exactly equal to the
        /// verified fittings, and modifications only to reviewed owners or those fittings. For a
        /// direct joint the fittings list is empty, so any added element fails. The error lists at
        /// most eight unexpected ids.
        /// </summary>
        internal void Verify(List<long> fittings, HashSet<long> reviewedOwners)
        {
            if (!_observed) { throw new InvalidOperationException("The committed repair could not be independently observed."); }
            if (_deleted.Count != 0) { throw new InvalidOperationException("The repair deleted an existing model element."); }
            if (!_added.SetEquals(fittings)) { throw new InvalidOperationException("The repair created unexpected elements outside the verified joint."); }
            var allowed = new HashSet<long>(reviewedOwners); allowed.UnionWith(fittings);
            if (!_modified.IsSubsetOf(allowed)) { throw new InvalidOperationException("The repair modified unreviewed model elements (" + string.Join(", ", _modified.Except(allowed).Take(8)) + "); the pair was rolled back."); }
        }
        public void Dispose() { _document.Application.DocumentChanged -= Changed; }
    }
}
