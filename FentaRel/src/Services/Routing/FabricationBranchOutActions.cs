/*
 * Connects many fabrication straight branches to one straight main by placing a chosen service
 * takeoff on the main for each branch, stretching the branch's open end to the takeoff's outlet,
 * and coupling the two. Run checks the picks and builds a plan per branch through
 * FabricationBranchOutPolicy. It then asks the user for a takeoff, snapshots the connected
 * networks, and hands work, verification, commit, assimilation and rollback delegates to
 * FabricationBranchOutBatch inside one transaction group. ConnectBranch places each takeoff in its
 * own sub-transaction, retrying tap connectors and rotation signs until one attempt connects.
 * VerifyNetworks, VerifyTapClearance and VerifyBranch only read the model and throw if anything
 * outside the planned branch ends moved, a takeoff collides, or a connection did not hold. Results
 * and errors come back as a JObject rather than as exceptions.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Forms;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using Autodesk.Revit.UI.Selection;
using FentaRel.Helpers;
using FentaRel.Services.Clash.Core;
using FentaRel.Services.Electrical;
using Newtonsoft.Json.Linq;
using Form = System.Windows.Forms.Form;
using ComboBox = System.Windows.Forms.ComboBox;
using Label = System.Windows.Forms.Label;
using Button = System.Windows.Forms.Button;
using Control = System.Windows.Forms.Control;

namespace FentaRel.Services.Routing;

/// <summary>Automates Revit's supported fabrication takeoff placement and coupling for many branches.</summary>
public static class FabricationBranchOutActions
{
    /// <summary>
    /// 1/384 ft equals 1/32 inch. It is the distance tolerance for positions, sizes, end
    /// adjustments and station overlaps.
    /// </summary>
    private const double Tol = 0.0026041666666666665; // 1/384 ft.
    /// <summary>
    /// Angular tolerance in radians for the tap turn. The separate 1e-6 literals below compare dot
    /// products of unit vectors, where 1 - 1e-6 allows about 0.08 degrees.
    /// </summary>
    private const double DirectionTol = 1e-06;

    /// <summary>
    /// Reports through JSON. Success gives ok, connected, createdPartIds and info; backing out
    /// gives ok with cancelled; any other exception gives ok false with its message. Both picks
    /// happen before any transaction starts, so cancelling at a pick leaves the model untouched.
    /// </summary>
    public static JObject Run(UIDocument ui)
    {
        try
        {
            var doc = ui?.Document;
            // IsModifiable is true while a transaction is already open; requiring it false lets
            // this method start its own transaction group.
            if (doc is not { IsValidObject: true, IsFamilyDocument: false }
                || doc.IsReadOnly
                || doc.IsModifiable)
                throw new InvalidOperationException("Open an editable Revit project before using Branch Out.");
            var mainRef = ui!.Selection.PickObject(ObjectType.Element, new StraightFilter(),
                "Branch Out: pick the fabrication straight MAIN (Esc to cancel)");
            var main = doc.GetElement(mainRef) as FabricationPart;
            RequirePart(main);
            // The main's id is excluded from the branch pick so it cannot be chosen as one of its
            // own branches.
            var references = ui.Selection.PickObjects(ObjectType.Element, new StraightFilter(main!.Id),
                "Branch Out: select one or more fabrication straight BRANCHES, then Finish (Esc cancels all)");
            // Several references to one element collapse to a single part by grouping on the
            // element id value.
            var branches = references.Select(r => doc.GetElement(r) as FabricationPart)
                .GroupBy(p => p!.Id.Value).Select(g => g.First()!).ToList();
            // An empty branch pick is reported as a cancel.
            if (branches.Count == 0) return Cancelled();
            if (branches.Count > 100)
                throw new InvalidOperationException("Select no more than 100 branches per Branch Out operation.");

            var mainEnds = Ends(main);
            // The main's first end connector is the host connector that every takeoff is placed
            // against, together with each plan's DistanceOnMain.
            int mainConnectorId = mainEnds[0].Id;
            var plans = new List<BranchPlan>();
            foreach (var branch in branches)
            {
                RequirePart(branch);
                // Each branch must differ from the main and share its fabrication service and
                // category, so one takeoff from the main's service can serve all of them.
                if (branch!.Id == main.Id || branch.ServiceId != main.ServiceId || branch.Category?.Id != main.Category?.Id)
                    throw new InvalidOperationException("Main and branches must be distinct fabrication parts from the same service and trade.");
                var branchEnds = Ends(branch);
                // The connector domain must match the main's, and oval branch profiles are
                // rejected before any planning.
                if (branchEnds[0].Domain != mainEnds[0].Domain || branchEnds[0].Shape == ConnectorProfileType.Oval)
                    throw new InvalidOperationException("Branch Out supports round and rectangular fabrication branches of the main's trade. Oval branches need manual routing.");
                // The larger branch dimension is used as the allowance along the main.
                double crossSize = Size(branchEnds[0]).Max();
                // The policy gets plain vectors for both ends of the main and both ends of the
                // branch. It returns the branch connector to extend and the station on the main.
                var plan = FabricationBranchOutPolicy.Create(
                    FitVec(mainEnds[0].Origin), FitVec(mainEnds[1].Origin),
                    ReadEnd(branchEnds[0]), ReadEnd(branchEnds[1]), crossSize);
                var adjustedConnector = Conn(branch, plan.ConnectorId);
                // The planned end must be length-adjustable because ConnectBranch stretches it to
                // the outlet with AdjustEndLength.
                if (!branch.CanAdjustEndLength(adjustedConnector))
                    throw new InvalidOperationException($"Branch {branch.Id} cannot adjust its open end. Use an adjustable fabrication straight.");
                // Size and Shape come from the adjusted connector, so the tap is created at the
                // size of the end it will mate with.
                plans.Add(new BranchPlan
                {
                    PartId = branch.Id,
                    Plan = plan,
                    Size = Size(adjustedConnector),
                    Shape = adjustedConnector.Shape
                });
            }
            // Spacing is checked across all plans before the dialog, so a crowded selection fails
            // before anything is created.
            FabricationBranchOutPolicy.ValidateSpacing(plans.Select(p => p.Plan));
            if (doc.GetElement(main.LevelId) is not Level)
                throw new InvalidOperationException("The main must have a valid reference level.");
            // Only the loaded service whose id equals the main's is used. SingleOrDefault also
            // throws if more than one loaded service has that id, and Run reports that as an
            // error.
            var service = LoadedFabricationServices.Get(FabricationConfiguration.GetFabricationConfiguration(doc))
                .SingleOrDefault(s => s.ServiceId == main.ServiceId)
                ?? throw new InvalidOperationException("Load the main's fabrication service before using Branch Out.");
            var choice = ChooseTakeoff(ui, service);
            // A null choice means the dialog ended without Connect.
            if (choice is null) return Cancelled();

            // Snapshot of every end connector reachable from the main and the branches, taken
            // before any change so VerifyNetworks has a baseline.
            var preserved = CaptureNetworks(doc, new[] { main }.Concat(branches));
            // Only the planned branch ends, keyed as "elementId:connectorId", may move or change
            // mates; every other saved end must stay as captured.
            var movable = new HashSet<string>(plans.Select(p => Key(p.PartId, p.Plan.ConnectorId)));
            // Ids of all fabrication parts before the change. Any part found afterwards that is
            // missing from this set counts as created by this run.
            var originalIds = new HashSet<long>(new FilteredElementCollector(doc).OfClass(typeof(FabricationPart)).Select(e => e.Id.Value));
            var createdIds = new HashSet<long>();
            // The group holds the single transaction so that, once assimilated, the whole
            // operation is one undo step.
            using var group = new TransactionGroup(doc, "FentaRel — Branch Out");
            if (group.Start() != TransactionStatus.Started)
                throw new InvalidOperationException("Revit could not start Branch Out.");
            using var transaction = new Transaction(doc, "Connect fabrication branches to main");
            // This is assigned inside the first delegate and used by the commit delegate, so the
            // commit depends on the first delegate having run.
            RoutingFailurePreprocessor failures = null;
            // The five delegates build the changes, verify them without writing, commit the
            // transaction, assimilate the group, and roll back whichever scopes are still started.
            FabricationBranchOutBatch.Execute(() =>
            {
                if (transaction.Start() != TransactionStatus.Started)
                    throw new InvalidOperationException("Revit could not start the branch transaction.");
                failures = RoutingFailurePreprocessor.Apply(transaction);
                foreach (var plan in plans)
                    ConnectBranch(doc, main.Id, mainConnectorId, plan, choice.Button);
                // Regenerating first makes any parts added by coupling visible to the collector
                // that follows.
                doc.Regenerate();
                foreach (var id in new FilteredElementCollector(doc).OfClass(typeof(FabricationPart)))
                    if (!originalIds.Contains(id.Id.Value)) createdIds.Add(id.Id.Value);
            }, () =>
            {
                VerifyNetworks(doc, preserved, movable);
                VerifyTapClearance(doc, main.Id, plans);
                // Verification is pure and must not call RollBack(): a failed transaction cannot commit,
                // and Revit can emit its rollback warning even when the host rejects the transaction.
                foreach (var plan in plans)
                    VerifyBranch(doc, main.Id, plan, createdIds);
            }, () => failures.CommitOrThrow(transaction, "Branch Out"), () =>
            {
                if (group.Assimilate() != TransactionStatus.Committed)
                    throw new InvalidOperationException("Revit did not commit Branch Out.");
            }, () =>
            {
                // Each rollback runs only for a scope still in the Started state. After a
                // successful commit this does nothing; a failed rollback raises its own error
                // asking the user to check the model.
                if (transaction.GetStatus() == TransactionStatus.Started && transaction.RollBack() != TransactionStatus.RolledBack)
                    throw new InvalidOperationException("Revit could not roll back the branch transaction. Check the model before retrying.");
                if (group.GetStatus() == TransactionStatus.Started && group.RollBack() != TransactionStatus.RolledBack)
                    throw new InvalidOperationException("Revit could not roll back Branch Out. Check the model before retrying.");
            });
            // createdPartIds is sorted ascending, and info adds "es" for any count other than one.
            return new JObject
            {
                ["ok"] = true,
                ["connected"] = plans.Count,
                ["createdPartIds"] = new JArray(createdIds.OrderBy(id => id)),
                ["info"] = $"Connected {plans.Count} fabrication branch{(plans.Count == 1 ? "" : "es")} to the main."
            };
        }
        catch (Autodesk.Revit.Exceptions.OperationCanceledException) { return Cancelled(); }
        catch (Exception ex) { return new JObject { ["ok"] = false, ["error"] = ex.Message }; }
    }

    /// <summary>
    /// Connects one branch by trying each tap connector id as the one placed on the main, with the
    /// turn applied in each sign, each try in its own sub-transaction. It stops at the first
    /// attempt that commits. A tap with two end connectors gives at most four attempts; if all
    /// fail, the error quotes up to three distinct failure messages.
    /// </summary>
    private static void ConnectBranch(Document doc, ElementId mainId, int hostConnectorId, BranchPlan plan, FabricationServiceButton button)
    {
        var notes = new List<string>();
        // Probe generated tap ports without mutating the host. A composite production place/connect
        // operation is avoided because Revit does not roll back the place half when the second half fails.
        int[] outletIds;
        using (var probe = new SubTransaction(doc))
        {
            if (probe.Start() != TransactionStatus.Started) throw new InvalidOperationException("Revit could not start the takeoff check.");
            // The throwaway tap and its regeneration are undone by the rollback; only its end
            // connector ids are kept.
            outletIds = Ends(CreateTap(doc, button, plan, doc.GetElement(mainId).LevelId), false)
                .Select(c => c.Id).ToArray();
            if (probe.RollBack() != TransactionStatus.RolledBack)
                throw new InvalidOperationException("Revit could not restore the takeoff check.");
        }
        foreach (int outletId in outletIds)
        foreach (int mainRotation in new[] { 1, -1 })
        {
            using var attempt = new SubTransaction(doc);
            if (attempt.Start() != TransactionStatus.Started)
                throw new InvalidOperationException("Revit could not start the takeoff attempt.");
            try
            {
                var main = (FabricationPart)doc.GetElement(mainId);
                var tap = CreateTap(doc, button, plan, main.LevelId);
                // The candidate connector is mated to the main at the planned station with both
                // placement angles at zero. The tap's remaining free end connector then serves as
                // the outlet.
                FabricationPart.PlaceAsTap(doc, Conn(tap, outletId), Conn(main, hostConnectorId), plan.Plan.DistanceOnMain, 0, 0);
                doc.Regenerate();
                // The outlet must face back toward the selected branch, but its roll around that axis
                // is chosen by the takeoff family. Keep every normal roll/rotation parameter at zero and
                // pick the corresponding whole-family rotation by this bounded attempt loop.
                if (HostId(tap) != mainId) throw new InvalidOperationException("The tap did not attach to the selected main.");
                var outlet = Outlet(tap);
                // The outlet must point opposite to the plan's TowardMain direction, back toward
                // the branch.
                var wantedAxis = -X(plan.Plan.TowardMain);
                var currentAxis = outlet.CoordinateSystem.BasisZ.Normalize();
                // Signed angle from the current outlet axis to the wanted one, measured about the
                // main connector's Z axis, in the range (-π, π]. For example, an outlet along +Y
                // and a wanted -X about +Z give atan2(1, 0) = π/2.
                double turn = Math.Atan2(
                    Conn(main, hostConnectorId).CoordinateSystem.BasisZ.Normalize()
                        .DotProduct(currentAxis.CrossProduct(wantedAxis)),
                    currentAxis.DotProduct(wantedAxis));
                if (Conn(main, hostConnectorId).Shape != ConnectorProfileType.Round)
                {
                    // Non-round mains accept only quarter turns. A turn of 1.5708 snaps to π/2 and
                    // passes; 0.8 rad also snaps to π/2 but is 0.77 away, so it throws and the
                    // loop moves to the next attempt.
                    double allowedTurn = Math.Round(turn / (Math.PI / 2)) * (Math.PI / 2);
                    if (Math.Abs(turn - allowedTurn) > DirectionTol)
                        throw new InvalidOperationException("Rectangular/oval mains require takeoffs on a main face, at 90-degree rotation steps.");
                    turn = allowedTurn;
                }
                // A turn below DirectionTol skips rotation, so both mainRotation signs then give
                // the same placement.
                if (Math.Abs(turn) > DirectionTol)
                    FabricationPart.RotateConnectedTap(doc, tap, mainRotation * turn, 0);
                doc.Regenerate();
                // The tap is fetched again after regeneration before its outlet is read.
                tap = (FabricationPart)doc.GetElement(tap.Id);
                outlet = Outlet(tap);
                var branch = (FabricationPart)doc.GetElement(plan.PartId);
                var near = Conn(branch, plan.Plan.ConnectorId);
                var far = Ends(branch).Single(c => c.Id != near.Id);
                // Size, shape and roll are compared before the branch is stretched, so a
                // mismatched takeoff fails the attempt at this point.
                RequireMatchingProfile(near, outlet);
                // The adjustment comes from the branch's two ends, the near end's outward axis,
                // and the outlet's position and axis. Amounts within Tol are not applied.
                double adjust = FabricationBranchOutPolicy.RequiredAdjustment(
                    FitVec(near.Origin), FitVec(far.Origin), FitVec(near.CoordinateSystem.BasisZ), FitVec(outlet.Origin), FitVec(outlet.CoordinateSystem.BasisZ));
                if (Math.Abs(adjust) > Tol) branch.AdjustEndLength(near, adjust, true);
                doc.Regenerate();
                near = Conn((FabricationPart)doc.GetElement(plan.PartId), plan.Plan.ConnectorId);
                outlet = Outlet((FabricationPart)doc.GetElement(tap.Id));
                // After stretching, the near end must sit on the outlet within Tol, or the attempt
                // is abandoned.
                if (near.Origin.DistanceTo(outlet.Origin) > Tol) throw new InvalidOperationException("The branch could not reach the takeoff without changing its far end.");
                // This position and direction are the values VerifyBranch compares against after
                // coupling.
                plan.OutletPosition = outlet.Origin;
                plan.OutletDirection = outlet.CoordinateSystem.BasisZ;
                if (!FabricationPart.ConnectAndCouple(doc, near, outlet))
                    throw new InvalidOperationException("Revit could not connect and couple the branch to the takeoff.");
                doc.Regenerate();
                plan.TapId = tap.Id;
                plan.OutletId = outlet.Id;
                // A rejected commit is raised as NativeScopeFailure, which the catch below lets
                // through instead of trying another attempt.
                if (attempt.Commit() != TransactionStatus.Committed)
                    throw new NativeScopeFailure("Revit rejected the branch connection.");
                return;
            }
            catch (Autodesk.Revit.Exceptions.RegenerationFailedException) { throw; }
            catch (NativeScopeFailure) { throw; }
            catch (Exception ex)
            {
                notes.Add(ex.Message);
                if (attempt.GetStatus() == TransactionStatus.Started && attempt.RollBack() != TransactionStatus.RolledBack)
                    throw new InvalidOperationException("Revit could not restore the rejected takeoff attempt.");
            }
        }
        // Reached only when every candidate attempt failed.
        throw new InvalidOperationException($"Branch {plan.PartId} could not connect using '{button.Name}'. {string.Join(" ", notes.Distinct().Take(3))}");
    }

    /// <summary>
    /// Creates a tap from the plan's two size figures on the main's level. It throws when the
    /// chosen button does not yield a tap; no earlier step excludes non-tap buttons offered by the
    /// dialog.
    /// </summary>
    private static FabricationPart CreateTap(Document doc, FabricationServiceButton button, BranchPlan plan, ElementId level)
    {
        var tap = FabricationPart.Create(doc, button, plan.Size[0], plan.Size[1], level);
        if (tap is null || !tap.IsATap())
            throw new InvalidOperationException("The selected service item is not a fabrication tap/takeoff. Select a compatible tap or saddle; cut-in tees are not supported.");
        doc.Regenerate();
        return tap;
    }

    /// <summary>
    /// Read-only check of one branch. The tap must exist, be hosted on the main and be newly
    /// created, and the outlet must not have moved or turned since placement. The branch must then
    /// mate with the outlet directly, or through exactly one new coupling.
    /// </summary>
    private static void VerifyBranch(Document doc, ElementId mainId, BranchPlan plan, HashSet<long> created)
    {
        // Verification only reads. Asking a failed external transaction to roll back is invalid and can
        // produce Revit's normal rollback warning; the outer operation owns its normal rollback path.
        var branch = doc.GetElement(plan.PartId) as FabricationPart;
        var tap = doc.GetElement(plan.TapId) as FabricationPart;
        // A tap missing from the created set would be a pre-existing part, so it fails here as
        // well.
        if (branch is null || tap is null || HostId(tap) != mainId || !created.Contains(tap.Id.Value))
            throw new InvalidOperationException("The new takeoff's exact main connection did not survive commit.");
        var near = Conn(branch, plan.Plan.ConnectorId);
        var outlet = Conn(tap, plan.OutletId);
        RequireMatchingProfile(near, outlet);
        if (outlet.Origin.DistanceTo(plan.OutletPosition) > Tol
            || outlet.CoordinateSystem.BasisZ.Normalize().DotProduct(plan.OutletDirection.Normalize()) < 1 - 1e-6
            || near.CoordinateSystem.BasisZ.Normalize().DotProduct(outlet.CoordinateSystem.BasisZ.Normalize()) > -1 + 1e-6)
            throw new InvalidOperationException("The takeoff shifted or the connection axes changed during coupling. All branches were rolled back.");
        if (ExactDirectMate(near, outlet)) return;
        // Coupling may insert a newly created part between the branch and the outlet; accept it only
        // when it mates exactly with both ends.
        var mates = PhysicalMates(near);
        // Only a single physical mate that is itself a newly created two-ended part is accepted.
        // Each of its ends must be an exact direct mate of the near end or the outlet, in either
        // order.
        if (mates.Count == 1 && mates[0].Owner is FabricationPart coupling && created.Contains(coupling.Id.Value))
        {
            var ends = Ends(coupling, false);
            if (ends.Count == 2 && ((ExactDirectMate(ends[0], near) && ExactDirectMate(ends[1], outlet))
                || (ExactDirectMate(ends[1], near) && ExactDirectMate(ends[0], outlet)))) return;
        }
        throw new InvalidOperationException(
            $"Branch {plan.PartId} did not retain the exact takeoff connection. All branches were rolled back.");
    }
    /// <summary>
    /// Throws unless domain, shape and both size figures match within Tol. For non-round profiles
    /// the X axes must also be parallel or antiparallel, so a 90° roll fails while a 180° roll
    /// passes.
    /// </summary>
    private static void RequireMatchingProfile(Connector a, Connector b)
    {
        var sa = Size(a); var sb = Size(b);
        if (a.Domain != b.Domain || a.Shape != b.Shape || Math.Abs(sa[0] - sb[0]) > Tol || Math.Abs(sa[1] - sb[1]) > Tol
            || (a.Shape != ConnectorProfileType.Round
                && Math.Abs(a.CoordinateSystem.BasisX.Normalize().DotProduct(b.CoordinateSystem.BasisX.Normalize())) < 1 - 1e-6))
            throw new InvalidOperationException("The takeoff outlet size/profile/roll does not match the branch. Select a matching service takeoff.");
    }

    private static void RequirePart(FabricationPart? part)
    {
        // Null, invalid, non-straight and hanger parts all get the same message.
        if (part is null || !part.IsValidObject || !part.IsAStraight() || part.IsAHanger())
            throw new InvalidOperationException("Select fabrication straight mains and branches only.");
        FabricationMutationMembership.RequireEditable(part);
        if (part.ServiceId < 0) throw new InvalidOperationException("A selected fabrication part has no valid service.");
        // Called only for its check of exactly two end connectors; the list is discarded.
        Ends(part);
    }

    /// <summary>
    /// Taps and couplings pass requireTwo false, because they may have any number of end
    /// connectors.
    /// </summary>
    private static List<Connector> Ends(FabricationPart part, bool requireTwo = true)
    {
        var ends = ConnectorHelper.GetEndConnectors(part);
        if (requireTwo && ends.Count != 2)
            throw new InvalidOperationException("Selected fabrication straights must have exactly two end connectors.");
        return ends;
    }

    /// <summary>
    /// Single throws when the id is absent. Inside ConnectBranch that counts as a failed attempt.
    /// </summary>
    private static Connector Conn(Element part, int id)
        => ConnectorHelper.GetConnectors(part, false).Single(c => c.Id == id);

    private static Connector Outlet(FabricationPart tap)
    {
        // The outlet is the only unconnected end connector; zero or several free ends throw.
        var outlets = Ends(tap, false).Where(c => !c.IsConnected).ToArray();
        if (outlets.Length != 1) throw new InvalidOperationException("The takeoff does not have one unambiguous free branch outlet.");
        return outlets[0];
    }

    private static double[] Size(Connector c)
    {
        // Round connectors report their diameter twice, so radius 0.25 ft gives [0.5, 0.5]. This
        // lets round and rectangular sizes compare element by element.
        var sizes = c.Shape == ConnectorProfileType.Round ? new[] { 2 * c.Radius, 2 * c.Radius } : new[] { c.Width, c.Height };
        if (sizes.Any(x => double.IsNaN(x) || double.IsInfinity(x) || x <= 0))
            throw new InvalidOperationException("A connector size is invalid.");
        return sizes;
    }

    /// <summary>
    /// The connection must hold in both directions and between different elements.
    /// </summary>
    private static bool AreMates(Connector a, Connector b)
        => a.Owner.Id != b.Owner.Id && a.IsConnectedTo(b) && b.IsConnectedTo(a);

    /// <summary>
    /// Reference connectors and connectors on the same element are dropped, leaving mates on other
    /// parts only.
    /// </summary>
    private static List<Connector> PhysicalMates(Connector c)
        => c.AllRefs.Cast<Connector>().Where(r => r.Owner.Id != c.Owner.Id
            && r.ConnectorType != ConnectorType.Reference && AreMates(c, r)).ToList();

    /// <summary>
    /// Exact means the two connect, lie within Tol of each other, and neither has any other
    /// physical mate.
    /// </summary>
    private static bool ExactDirectMate(Connector a, Connector b)
        => AreMates(a, b) && a.Origin.DistanceTo(b.Origin) <= Tol
            && PhysicalMates(a).Count == 1 && PhysicalMates(b).Count == 1;

    /// <summary>
    /// Returns null when the part has no hosting info, which compares unequal to the main's id.
    /// </summary>
    private static ElementId HostId(FabricationPart part)
    { using var info = part.GetHostedInfo(); return info?.HostId; }

    /// <summary>
    /// Element 812 with connector 2 gives "812:2". The same format serves the movable set and the
    /// saved mate lists.
    /// </summary>
    private static string Key(ElementId id, int connector) => $"{id.Value}:{connector}";
    private static Vec3 FitVec(XYZ p) => new(p.X, p.Y, p.Z);
    private static XYZ X(Vec3 p) => new(p.X, p.Y, p.Z);
    private static FabricationBranchOutPolicy.End ReadEnd(Connector c) => new()
    { Id = c.Id, Position = FitVec(c.Origin), Outward = FitVec(c.CoordinateSystem.BasisZ), Connected = c.IsConnected };
    private static JObject Cancelled() => new()
    { ["ok"] = true, ["cancelled"] = true, ["connected"] = 0, ["info"] = "Branch Out cancelled; no parts changed." };

    /// <summary>
    /// Marks a failed sub-transaction commit so ConnectBranch rethrows it instead of treating it as
    /// an ordinary failed attempt.
    /// </summary>
    private sealed class NativeScopeFailure : InvalidOperationException
    { internal NativeScopeFailure(string message) : base(message) { } }

    /// <summary>
    /// Per-branch state. PartId, Plan, Size and Shape come from planning; TapId, OutletId,
    /// OutletPosition and OutletDirection are filled in by ConnectBranch and read by the verifiers.
    /// </summary>
    private sealed class BranchPlan
    {
        internal ElementId PartId, TapId;
        internal FabricationBranchOutPolicy.Plan Plan;
        internal XYZ OutletPosition, OutletDirection;
        internal ConnectorProfileType Shape;
        internal double[] Size;
        internal int OutletId;
    }

    /// <summary>
    /// One captured end connector: its owner and the owner's UniqueId, geometry, profile, and the
    /// sorted keys of its physical mates.
    /// </summary>
    private sealed class SavedEnd
    {
        internal ElementId Owner;
        internal string UniqueId;
        internal int Id;
        internal XYZ Position, Direction;
        internal double[] Size;
        internal ConnectorProfileType Shape;
        internal string[] Mates;
    }

    /// <summary>
    /// Breadth-first walk from the main and the branches along physical mates, recording each End
    /// connector of each visited part. It throws once more than 5000 parts have been visited.
    /// </summary>
    private static List<SavedEnd> CaptureNetworks(Document doc, IEnumerable<FabricationPart> roots)
    {
        var result = new List<SavedEnd>();
        var done = new HashSet<long>();
        var stack = new Queue<Element>(roots.Cast<Element>());
        while (stack.Count > 0)
        {
            var part = stack.Dequeue();
            // The visited set skips parts reached through several mates, so loops in the network
            // terminate.
            if (!done.Add(part.Id.Value)) continue;
            if (done.Count > 5000) throw new InvalidOperationException("The connected network is too large to verify safely in one Branch Out operation.");
            var local = ConnectorHelper.GetConnectors(part, true).Where(c => c.ConnectorType == ConnectorType.End).ToList();
            foreach (var c in local)
            {
                var mates = PhysicalMates(c);
                result.Add(new SavedEnd
                {
                    Owner = part.Id, UniqueId = part.UniqueId, Id = c.Id, Position = c.Origin,
                    Direction = c.CoordinateSystem.BasisZ, Size = Size(c), Shape = c.Shape,
                    Mates = mates.Select(m => Key(m.Owner.Id, m.Id)).OrderBy(k => k).ToArray()
                });
                foreach (var m in mates) stack.Enqueue(m.Owner);
            }
        }
        return result;
    }

    /// <summary>
    /// Compares each saved end with the model after the change. Position and mate list are skipped
    /// for planned branch ends, but shape, direction and size are checked for every saved end,
    /// those included.
    /// </summary>
    private static void VerifyNetworks(Document doc, List<SavedEnd> saved, HashSet<string> movable)
    {
        foreach (var old in saved)
        {
            var part = doc.GetElement(old.Owner);
            // The saved element id must still resolve to an element with the same UniqueId.
            if (part is null || part.UniqueId != old.UniqueId)
                throw new InvalidOperationException("Branch Out changed an existing network part identity.");
            var c = Conn(part, old.Id);
            var size = Size(c);
            bool planMoved = movable.Contains(Key(old.Owner, old.Id));
            if (!planMoved && c.Origin.DistanceTo(old.Position) > Tol
                || c.Shape != old.Shape || c.CoordinateSystem.BasisZ.Normalize().DotProduct(old.Direction.Normalize()) < 1 - 1e-6
                || Math.Abs(size[0] - old.Size[0]) > Tol || Math.Abs(size[1] - old.Size[1]) > Tol)
                throw new InvalidOperationException("Branch Out would move, resize, or disconnect an existing network end. All branches were rolled back.");
            if (!planMoved && !PhysicalMates(c).Select(m => Key(m.Owner.Id, m.Id)).OrderBy(k => k).SequenceEqual(old.Mates))
                throw new InvalidOperationException("Branch Out would move, resize, or disconnect an existing network end. All branches were rolled back.");
        }
    }

    // Revit does not expose a general analytic check for volumes/connectors inside hosted fittings.
    // This applies a conservative rule over every tap on the host: all takeoff bodies
    // along that finite host must stay inside its segment and occupy disjoint stations.
    private static void VerifyTapClearance(Document doc, ElementId mainId, List<BranchPlan> plans)
    {
        // Stations are measured along the main from its first end a toward its second end b, in
        // feet.
        var main = (FabricationPart)doc.GetElement(mainId);
        var hostEnds = Ends(main);
        var a = hostEnds[0].Origin;
        var b = hostEnds[1].Origin;
        var axis = (b - a).Normalize();
        double length = a.DistanceTo(b);
        var additions = new HashSet<long>(plans.Select(p => p.TapId.Value));
        var extents = new List<Tuple<long, double, double>>();
        foreach (FabricationPart candidate in new FilteredElementCollector(doc).OfClass(typeof(FabricationPart)))
        {
            if (!candidate.IsATap() || HostId(candidate) != mainId) continue;
            var box = candidate.get_BoundingBox(null)
                ?? throw new InvalidOperationException("A takeoff's body bounds could not be verified. Branch Out was rolled back.");
            var stations = new List<double>();
            // The three bits of i select the eight bounding-box corners. Each corner is mapped
            // through the box transform and projected on the axis.
            for (int i = 0; i < 8; i++)
            {
                var local = new XYZ(
                    (i & 1) == 0 ? box.Min.X : box.Max.X,
                    (i & 2) == 0 ? box.Min.Y : box.Max.Y,
                    (i & 4) == 0 ? box.Min.Z : box.Max.Z);
                var world = box.Transform.OfPoint(local);
                double station = (world - a).DotProduct(axis);
                if (double.IsNaN(station) || double.IsInfinity(station))
                    throw new InvalidOperationException("A takeoff's body bounds are invalid.");
                stations.Add(station);
            }
            // On a 10 ft main, corners projecting between 3.9 and 4.6 give the extent [3.9, 4.6].
            // A new tap needs low > Tol and high < 10 - Tol.
            double low = stations.Min(), high = stations.Max();
            if (additions.Contains(candidate.Id.Value) && (low <= Tol || high >= length - Tol))
                throw new InvalidOperationException("The selected takeoff body extends past the main's end. Move the branch station farther inward.");
            extents.Add(Tuple.Create(candidate.Id.Value, low, high));
        }
        // Only pairs involving at least one new tap are tested, so existing taps that overlap each
        // other do not fail the run. Extents that come within Tol of each other also count as
        // overlapping, for example [3.9, 4.6] against [4.5, 5.2].
        foreach (var added in extents.Where(item => additions.Contains(item.Item1)))
        {
            if (extents.Any(other => other.Item1 != added.Item1
                && other.Item2 < added.Item3 + Tol && other.Item3 > added.Item2 - Tol))
                throw new InvalidOperationException("A takeoff body overlaps another takeoff's space along this main. Space the branches farther apart or choose a smaller takeoff.");
        }
    }

    private sealed class TakeoffChoice
    { internal FabricationServiceButton Button; internal string Label; public override string ToString() => Label; }

    /// <summary>
    /// Lists every valid non-hanger button from every palette of the main's service, sorted
    /// case-insensitively by "palette / button", in a modal picker. Returns null when the dialog
    /// ends any way other than OK.
    /// </summary>
    private static TakeoffChoice ChooseTakeoff(UIDocument ui, FabricationService service)
    {
        var choices = new List<TakeoffChoice>();
        for (int p = 0; p < service.PaletteCount; p++)
        for (int b = 0; b < service.GetButtonCount(p); b++)
        {
            var button = service.GetButton(p, b);
            if (button is not null && button.IsValid() && !button.IsAHanger)
                choices.Add(new TakeoffChoice { Button = button, Label = $"{service.GetPaletteName(p)} / {button.Name}" });
        }
        // One loaded service may expose thousands of manufacturer takeoff items; the list must remain sorted.
        choices = choices.OrderBy(c => c.Label, StringComparer.OrdinalIgnoreCase).ToList();
        if (choices.Count == 0) throw new InvalidOperationException("The loaded service has no available takeoff items. Load a suitable tap or saddle in its fabrication service.");
        using var form = new Form
        {
            Text = "FentaRel — Branch Out takeoff", Width = 660, Height = 220,
            StartPosition = FormStartPosition.CenterParent, FormBorderStyle = FormBorderStyle.FixedDialog,
            MaximizeBox = false, MinimizeBox = false
        };
        var label = new Label
        {
            Left = 16, Top = 16, Width = 610, Height = 55,
            Text = "Choose the tap, takeoff, saddle or olet from the main's loaded service.\nIt must fit every selected branch. Cut-in tees and offset routing are not supported."
        };
        var combo = new ComboBox { Left = 16, Top = 76, Width = 610, DropDownStyle = ComboBoxStyle.DropDownList };
        // The list starts with nothing selected; the handler below enables Connect only once an
        // item is chosen.
        combo.Items.AddRange(choices.Cast<object>().ToArray()); combo.SelectedIndex = -1;
        var connect = new Button { Text = "Connect branches", Left = 350, Top = 124, Width = 145, DialogResult = DialogResult.OK };
        connect.Enabled = false;
        combo.SelectedIndexChanged += (_, _) => connect.Enabled = combo.SelectedIndex >= 0;
        var cancel = new Button { Text = "Cancel", Left = 510, Top = 124, Width = 116, DialogResult = DialogResult.Cancel };
        form.Controls.AddRange(new Control[] { label, combo, connect, cancel });
        // Enter triggers Connect when it is enabled, and Esc triggers Cancel.
        form.AcceptButton = connect; form.CancelButton = cancel;
        // The Revit main window handle is passed as owner so the dialog stays modal over Revit.
        return form.ShowDialog(new RevitOwner(ui.Application.MainWindowHandle)) == DialogResult.OK ? combo.SelectedItem as TakeoffChoice : null;
    }
    private sealed class RevitOwner : IWin32Window { public IntPtr Handle { get; } internal RevitOwner(IntPtr handle) { Handle = handle; } }

    /// <summary>
    /// Admits only non-hanger fabrication straights, optionally excluding one element id.
    /// AllowReference always returns false.
    /// </summary>
    private sealed class StraightFilter : ISelectionFilter
    {
        private readonly ElementId? excluded;
        internal StraightFilter(ElementId? excluded = null) { this.excluded = excluded; }
        public bool AllowElement(Element element)
            => element is FabricationPart part && part.Id != excluded && part.IsAStraight() && !part.IsAHanger();
        public bool AllowReference(Reference reference, XYZ position) => false;
    }
}
