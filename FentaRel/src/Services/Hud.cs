/*
 * Runs Revit connector tools and turns each outcome into a JObject with "ok", "requested",
 * "cancelled", "info" or "error" keys. The Align 3D path first checks that an editable project and
 * a 3D view are active. It then takes two picks and maps each pick to its nearest end connector.
 * It moves the fabrication part with Revit's connector alignment inside a transaction group, and
 * keeps that move only if snapshots taken before and after show the reference unchanged, the
 * moving part rigid and unconnected, and the two connectors coincident and facing each other. The
 * repair commands run the same project and access checks, then wrap interactive commands or
 * disconnect-navigator actions into the same result shape.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Text.RegularExpressions;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Interop;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Mechanical;
using Autodesk.Revit.DB.Plumbing;
using Autodesk.Revit.DB.Structure;
using Autodesk.Revit.UI;
using Autodesk.Revit.UI.Selection;
using Autodesk.Revit.UI.Events;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.Wpf;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System.Diagnostics.CodeAnalysis;

namespace FentaRel.Services
{
    /// <summary>
    /// Interactive Align 3D: moves one unconnected, unhosted fabrication part so that a chosen end
    /// connector meets an open end on a stationary part, without making a connection.
    /// </summary>
    internal static class HudAlign3DCommands
    {
        /// <summary>
        /// Lengths are in Revit internal feet, so positions must agree within 0.00001 ft after
        /// alignment.
        /// </summary>
        private const double PositionTolerance = 1.0e-5;
        /// <summary>
        /// Compared as the distance between two unit vectors, so this allows only a tiny angular
        /// deviation.
        /// </summary>
        private const double DirectionTolerance = 1.0e-5;
        /// <summary>
        /// 0.25/48 ft is 1/16 inch. Example: connector ends 2.000 ft and 2.004 ft from the pick
        /// differ by 0.004 ft, which is at most 0.0052 ft, so the pick counts as ambiguous.
        /// </summary>
        private const double PickTieTolerance = 0.25d / 48d;

        /// <summary>
        /// Never throws to the caller. Every check failure and every exception becomes a result
        /// object, and an Esc cancel still reports ok true.
        /// </summary>
        internal static JObject RunInteractive(UIApplication app)
        {
            var uidoc = app == null ? null : app.ActiveUIDocument;
            var doc = uidoc?.Document;
            if (doc == null || doc.IsFamilyDocument || doc.IsReadOnly)
                return Failure("Open an editable Revit project to use Align 3D.");
            // A modifiable document means a transaction is already open, and Align could not start
            // its own transaction group inside it.
            if (doc.IsModifiable)
                return Failure("Finish the active model edit before using Align 3D.");
            // A non-null value from the access gate is itself the result object returned to the
            // caller.
            var baetBlocked = FentaRel.Commands.BetaAccessGate.AccessError(doc, uidoc);
            if (baetBlocked != null) return baetBlocked;
            // A pick in a 3D view gives a GlobalPoint with a real elevation, and ResolvePickedEnd
            // ranks connector ends by that point.
            if (!(uidoc.ActiveView is View3D))
                return Failure("Open a 3D view to pick both connector ends with their correct elevation.");
            try
            {
                // The view id is kept so that a view switch during the two picks can be detected
                // afterwards.
                var pickedView = uidoc.ActiveView.Id;
                // The first pick is the stationary reference. Its filter admits both fabrication
                // parts and MEP family instances.
                var movingReference = uidoc.Selection.PickObject(ObjectType.PointOnElement,
                    new PartFilter(false), "Align 3D: pick near the OPEN connector on the stationary reference part. Esc cancels.");
                var reference = ResolvePickedEnd(doc, movingReference);
                // Checked before the second pick so the user is not asked to pick again for an end
                // that Align would reject anyway.
                if (reference.IsConnected)
                    return Failure("The reference connector is already connected. Pick an open end; Align 3D does not replace existing connections.");
                var movingSource = uidoc.Selection.PickObject(ObjectType.PointOnElement,
                    new PartFilter(true), "Align 3D: pick near the connector on the UNCONNECTED fabrication part to move. Esc cancels.");
                var moving = ResolvePickedEnd(doc, movingSource);
                // Both picks are modal, so the active document or view may have changed in
                // between. If so, the result is discarded before any edit.
                if (app.ActiveUIDocument == null || !app.ActiveUIDocument.Document.Equals(doc) || uidoc.ActiveView.Id != pickedView)
                    return Failure("The active project or view changed during selection. Run Align 3D again.");

                // Tags are snapshotted only for the part that will move, before it moves, so
                // ReportTags can compare them afterwards.
                object beforeTags = null;
                WatchTags(doc, new[] { moving.Owner.Id }, ref beforeTags);
                Align(doc, moving, reference);
                var result = new JObject
                {
                    ["ok"] = true, ["cancelled"] = false, ["requested"] = false, ["aligned"] = 1,
                    ["info"] = "Aligned the fabrication part's connector position and orientation in 3D. The ends remain unconnected.",
                };
                ReportTags(doc, beforeTags, result);
                return result;
            }
            catch (Autodesk.Revit.Exceptions.OperationCanceledException)
            {
                return new JObject { ["ok"] = true, ["cancelled"] = true, ["requested"] = false,
                    ["aligned"] = 0, ["info"] = "Align 3D cancelled." };
            }
            catch (Autodesk.Revit.Exceptions.RegenerationFailedException)
            {
                return Failure("Revit could not regenerate the alignment. The operation was rolled back. Resolve the model failure before retrying.");
            }
            catch (Exception ex)
            {
                return Failure(ex.Message);
            }
        }

        /// <summary>Returns Revit's own physical end connectors; do not infer MEP semantics from model/type text.</summary>
        private static IEnumerable<Connector> EndConnectors(Element element)
        {
            ConnectorManager manager;
            if (element is FabricationPart fab)
                manager = fab.ConnectorManager;
            else if (element is FamilyInstance family)
                manager = family.MEPModel == null ? null : family.MEPModel.ConnectorManager;
            else
                manager = null;
            if (manager == null) return Enumerable.Empty<Connector>();
            return manager.Connectors.Cast<Connector>()
                .Where(connector => connector.ConnectorType == ConnectorType.End);
        }

        /// <summary>
        /// Sorts the part's end connectors by distance to the pick point and returns the closest.
        /// It throws when there is no end connector, or when the runner-up is within
        /// PickTieTolerance of the closest.
        /// </summary>
        internal static Connector ResolvePickedEnd(Document doc, Reference picked)
        {
            if (picked == null || !Finite(picked.GlobalPoint))
                throw new InvalidOperationException("Revit did not return a 3D pick point. Pick the part close to the intended connector end.");
            var ranked = EndConnectors(doc.GetElement(picked.ElementId))
                .Select(connector => new { Connector = connector, Distance = connector.Origin.DistanceTo(picked.GlobalPoint) })
                .OrderBy(item => item.Distance).ToList();
            if (ranked.Count == 0) throw new InvalidOperationException("That part has no supported physical end connectors.");
            if (ranked.Count > 1 && ranked[1].Distance - ranked[0].Distance <= PickTieTolerance)
                throw new InvalidOperationException("The pick is equally close to two connector ends. Run Align 3D again and click closer to the intended end.");
            return ranked[0].Connector;
        }

        /// <summary>
        /// Checks every precondition before any change. It then runs the alignment in a transaction
        /// inside a group and verifies the result twice: before commit, and again after commit,
        /// once failure processing has run. Any throw leaves the group unassimilated, so disposal
        /// rolls everything back.
        /// </summary>
        internal static void Align(Document doc, Connector moving, Connector reference)
        {
            var movingPart = moving == null ? null : moving.Owner as FabricationPart;
            if (movingPart == null || reference == null || reference.Owner == null ||
                !movingPart.Document.Equals(doc) || !reference.Owner.Document.Equals(doc))
                throw new InvalidOperationException("Pick a fabrication part to move and a reference connector in the active project.");
            if (movingPart.Id == reference.Owner.Id)
                throw new InvalidOperationException("Pick two different parts. The reference part stays stationary.");
            FabricationMutationMembership.RequireEditable(movingPart);

            // GetHostedInfo returns a disposable object. Any non-null value means the part is
            // hosted, and hosted parts are refused just like hangers.
            using (var hosted = movingPart.GetHostedInfo())
            {
                if (movingPart.IsAHanger() || hosted != null)
                    throw new InvalidOperationException("Hosted parts and hangers cannot be moved by Align 3D. Choose an unhosted fabrication part.");
            }
            RequireUnconnected(movingPart);
            if (reference.IsConnected)
                throw new InvalidOperationException("The reference connector is already connected. Pick an open reference end.");
            // Revit only lines up connectors of one domain and profile shape. Mismatches are
            // refused here rather than left to the API.
            if (moving.ConnectorType != ConnectorType.End || reference.ConnectorType != ConnectorType.End ||
                moving.Domain != reference.Domain || moving.Shape != reference.Shape)
                throw new InvalidOperationException("Choose physical end connectors with the same domain and profile shape.");

            // Ids are stored instead of the element and connector objects, because Verify looks
            // everything up again after regeneration and commit.
            var movedPartId = movingPart.Id;
            var referencePartId = reference.Owner.Id;
            var movedConnectorId = moving.Id;
            var referenceConnectorId = reference.Id;
            // Before-snapshots of all end connectors on both parts. Verify compares them with
            // after-snapshots.
            var beforeReference = Capture(reference.Owner);
            var beforeMoving = Capture(movingPart);
            var failureHandler = new RejectAlignmentFailures();

            using (var group = new TransactionGroup(doc, "FentaRel — Align 3D"))
            {
                RequireStatus(group.Start(), TransactionStatus.Started, "start alignment");
                using (var transaction = new Transaction(doc, "Align fabrication connector in 3D"))
                {
                    RequireStatus(transaction.Start(), TransactionStatus.Started, "start alignment");
                    var failureOptions = transaction.GetFailureHandlingOptions();
                    failureOptions.SetFailuresPreprocessor(failureHandler);
                    // Failures clear on rollback and are handled through the preprocessor, so
                    // RejectAlignmentFailures decides the outcome.
                    failureOptions.SetClearAfterRollback(true);
                    failureOptions.SetForcedModalHandling(true);
                    transaction.SetFailureHandlingOptions(failureOptions);

                    // A false return throws while the transaction is still open. Disposing the
                    // transaction then rolls it back.
                    if (!FabricationPart.AlignPartByConnectors(doc, moving, reference, 0.0))
                        throw new InvalidOperationException("Revit could not align these connectors. The operation was rolled back.");
                    // Read connector transforms only after Revit has settled the model position.
                    doc.Regenerate();
                    Verify(doc, movedPartId, movedConnectorId, referencePartId, referenceConnectorId,
                        beforeMoving, beforeReference);
                    // Commit triggers failure processing. If the preprocessor asks for rollback,
                    // the status is not Committed and its collected Detail is added to the
                    // message.
                    TransactionStatus status = transaction.Commit();
                    if (status != TransactionStatus.Committed)
                        throw new InvalidOperationException("Revit did not commit the alignment (" + status + "). " + failureHandler.Detail);
                }
                // Repeated after commit because failure resolution or regeneration during commit
                // could still have moved connectors. Only a passing check lets the group be
                // assimilated.
                Verify(doc, movedPartId, movedConnectorId, referencePartId, referenceConnectorId,
                    beforeMoving, beforeReference);
                RequireStatus(group.Assimilate(), TransactionStatus.Committed, "accept alignment");
            }
        }

        /// <summary>
        /// Throws unless the reference part's end connectors kept their position, orientation,
        /// connected flag and mates, the moved part is still unconnected and kept its size, and the
        /// two selected connectors now meet face to face.
        /// </summary>
        private static void Verify(Document doc, ElementId movingId, int movingConnectorId,
            ElementId referenceId, int referenceConnectorId,
            List<ConnectorState> beforeMoving, List<ConnectorState> beforeReference)
        {
            var moved = doc.GetElement(movingId) as FabricationPart;
            var referenceElement = doc.GetElement(referenceId);
            if (moved == null || referenceElement == null)
                throw new InvalidOperationException("A selected part was removed during alignment. The operation was rolled back.");
            var afterReference = Capture(referenceElement);
            var afterMoving = Capture(moved);
            // A change in connector count means the parts were rebuilt, so the state-by-state
            // comparison below would not hold.
            if (beforeReference.Count != afterReference.Count || beforeMoving.Count != afterMoving.Count)
                throw new InvalidOperationException("The connector set changed during alignment. The operation was rolled back.");
            foreach (var before in beforeReference)
            {
                var after = Find(afterReference, before.Id);
                if (!Near(before.Origin, after.Origin, PositionTolerance) ||
                    !Near(before.X, after.X, DirectionTolerance) || !Near(before.Y, after.Y, DirectionTolerance) ||
                    !Near(before.Z, after.Z, DirectionTolerance) || !before.Mates.SetEquals(after.Mates) ||
                    before.Connected != after.Connected)
                    throw new InvalidOperationException("The reference part or its connections changed during alignment. The operation was rolled back.");
            }
            // Checked again after the move, so any connection Revit made as a side effect of the
            // alignment fails the operation.
            RequireUnconnected(moved); // Never split a participant's run to satisfy a spatial alignment.
            // Every pair of end connectors must keep its spacing, which proves the part only moved
            // rigidly. Example: two ends 4.0 ft apart must still be within 0.00001 ft of 4.0 ft
            // afterwards.
            for (int i = 0; i < beforeMoving.Count; i++)
                for (int j = i + 1; j < beforeMoving.Count; j++)
                {
                    double before = beforeMoving[i].Origin.DistanceTo(beforeMoving[j].Origin);
                    double after = Find(afterMoving, beforeMoving[i].Id).Origin
                        .DistanceTo(Find(afterMoving, beforeMoving[j].Id).Origin);
                    if (Math.Abs(before - after) > PositionTolerance)
                        throw new InvalidOperationException("The fabrication part changed size during alignment. The operation was rolled back.");
                }
            var selectedMoving = Find(afterMoving, movingConnectorId);
            var selectedReference = Find(afterReference, referenceConnectorId);
            // The origins must coincide, the Z axes must be opposite (the connectors face each
            // other), and the X axes must match, which fixes the roll about the joint.
            if (!Near(selectedMoving.Origin, selectedReference.Origin, PositionTolerance) ||
                !Near(selectedMoving.Z, selectedReference.Z * -1d, DirectionTolerance) ||
                !Near(selectedMoving.X, selectedReference.X, DirectionTolerance))
                throw new InvalidOperationException("Revit did not settle both connector positions and orientations at the requested alignment. The operation was rolled back.");
        }

        /// <summary>
        /// A connector id missing from the after-snapshot means the connector was replaced, which
        /// is treated as a failed alignment.
        /// </summary>
        private static ConnectorState Find(List<ConnectorState> connectors, int id)
        {
            return connectors.FirstOrDefault(c => c.Id == id)
                ?? throw new InvalidOperationException("A selected connector changed identity. The alignment was rolled back.");
        }

        /// <summary>
        /// Reference-type connectors are skipped. Any other connector that is connected, of any
        /// type, rejects the part.
        /// </summary>
        private static void RequireUnconnected(FabricationPart part)
        {
            foreach (Connector connection in part.ConnectorManager.Connectors)
            {
                if (connection.ConnectorType != ConnectorType.Reference && connection.IsConnected)
                    throw new InvalidOperationException("The moving fabrication part is connected to other parts. Align 3D only moves an unconnected part and will not detach a run.");
            }
        }

        private static List<ConnectorState> Capture(Element element)
        {
            return EndConnectors(element).Select(c => new ConnectorState(c)).ToList();
        }

        /// <summary>
        /// Any non-finite coordinate makes the test fail, so broken geometry is treated as a
        /// mismatch rather than as a match.
        /// </summary>
        private static bool Near(XYZ a, XYZ b, double tolerance)
        {
            return Finite(a) && Finite(b) && a.DistanceTo(b) <= tolerance;
        }

        private static bool Finite(XYZ point)
        {
            return point != null && Finite(point.X) && Finite(point.Y) && Finite(point.Z);
        }

        private static bool Finite(double number)
        {
            return !double.IsNaN(number) && !double.IsInfinity(number);
        }

        /// <summary>
        /// Used for group start, transaction start and assimilate. Any other status aborts with the
        /// action name in the message.
        /// </summary>
        private static void RequireStatus(TransactionStatus actual, TransactionStatus expected, string action)
        {
            if (actual != expected)
                throw new InvalidOperationException("Revit could not " + action + " (" + actual + "). No alignment was accepted.");
        }

        /// <summary>
        /// The Align result shape for errors. It always reports zero parts aligned.
        /// </summary>
        private static JObject Failure(string error)
        {
            return new JObject { ["ok"] = false, ["requested"] = false, ["aligned"] = 0, ["error"] = error };
        }

        /// <summary>
        /// The TagFollowUp snapshot is held as a plain object and handed back through the ref
        /// parameter.
        /// </summary>
        private static void WatchTags(Document doc, ICollection<ElementId> partIds, ref object watch)
        {
            watch = TagFollowUp.Snapshot(doc, partIds, "Align 3D");
        }

        /// <summary>
        /// A snapshot that is missing or of another type adds nothing. Otherwise the tag
        /// classification is added to the result's "info" text.
        /// </summary>
        private static void ReportTags(Document doc, object watch, JObject result)
        {
            (watch as TagFollowUp)?.Classify(doc).AddTo(result, "info");
        }

        /// <summary>
        /// A snapshot of one connector's state, taken when the object is constructed, so before and
        /// after states can be compared once the model has changed.
        /// </summary>
        private sealed class ConnectorState
        {
            internal readonly int Id;
            internal readonly XYZ Origin;
            internal readonly XYZ X;
            internal readonly XYZ Y;
            internal readonly XYZ Z;
            internal readonly bool Connected;
            internal readonly HashSet<string> Mates;

            internal ConnectorState(Connector connector)
            {
                Id = connector.Id;
                Origin = connector.Origin;
                var basis = connector.CoordinateSystem;
                X = basis.BasisX.Normalize();
                Y = basis.BasisY.Normalize();
                Z = basis.BasisZ.Normalize();
                // The basis axes are normalized first. Any axis still shorter than 0.99, or any
                // non-finite value, rejects the snapshot and aborts the alignment.
                if (!Finite(Origin) || !Finite(X) || !Finite(Y) || !Finite(Z) ||
                    X.GetLength() < 0.99 || Y.GetLength() < 0.99 || Z.GetLength() < 0.99)
                    throw new InvalidOperationException("A connector has invalid 3D geometry. The alignment was not accepted.");
                Connected = connector.IsConnected;
                // Mates are stored as "ownerId:connectorId" strings for connectors on other
                // elements that are not reference connectors, so the sets can be compared by
                // value.
                Mates = new HashSet<string>(connector.AllRefs.Cast<Connector>()
                    .Where(other => other.Owner != null && other.Owner.Id != connector.Owner.Id && other.ConnectorType != ConnectorType.Reference)
                    .Select(other => other.Owner.Id + ":" + other.Id));
            }
        }

        /// <summary>
        /// Restricts the picks. Hangers are never allowed. The moving pick accepts only fabrication
        /// parts, while the reference pick also accepts family instances that have an MEP connector
        /// manager.
        /// </summary>
        private sealed class PartFilter : ISelectionFilter
        {
            private readonly bool moving;

            internal PartFilter(bool moving)
            {
                this.moving = moving;
            }

            public bool AllowElement(Element element)
            {
                if (element is FabricationPart fab) return !fab.IsAHanger();
                return !moving && element is FamilyInstance family && family.MEPModel != null &&
                    family.MEPModel.ConnectorManager != null;
            }

            /// <summary>
            /// Any point on an allowed element is accepted. Which connector is meant is decided
            /// later by distance in ResolvePickedEnd.
            /// </summary>
            public bool AllowReference(Reference reference, XYZ position)
            {
                return true;
            }
        }

        /// <summary>
        /// Rolls back on any failure message, warnings included, and keeps the distinct description
        /// texts for the commit error.
        /// </summary>
        private sealed class RejectAlignmentFailures : IFailuresPreprocessor
        {
            internal string Detail { get; private set; } = "Review the Revit model failure details.";

            public FailureProcessingResult PreprocessFailures(FailuresAccessor accessor)
            {
                var failures = accessor.GetFailureMessages();
                // With no messages the transaction proceeds normally, and Detail keeps its default
                // text.
                if (failures.Count == 0) return FailureProcessingResult.Continue;
                Detail = string.Join(" ", failures.Select(message => message.GetDescriptionText()).Distinct());
                return FailureProcessingResult.ProceedWithRollBack;
            }
        }
    }

    /// <summary>
    /// Wraps repair and disconnect-navigation commands with project and access checks, and converts
    /// their outcomes into result objects.
    /// </summary>
    internal static class HudRepairCommands
    {
        /// <summary>
        /// Matches the interactive command entry points, which report an error text through the out
        /// parameter.
        /// </summary>
        private delegate Result InteractiveCommand(UIApplication app, out string error);

        /// <summary>
        /// The mutation flag adds only the read-only check. Family documents and a missing document
        /// are always refused.
        /// </summary>
        internal static bool TryGetProject(UIApplication app, bool mutation, out UIDocument uidoc, out string error)
        {
            uidoc = app == null ? null : app.ActiveUIDocument;
            var doc = uidoc?.Document;
            error = doc == null || doc.IsFamilyDocument ? "Open a Revit project to use this tool."
                : mutation && doc.IsReadOnly ? "The active project is read-only. Open an editable project to repair connections."
                : null;
            return error == null;
        }

        /// <summary>
        /// Runs as a mutation, so read-only projects are refused before the command starts.
        /// </summary>
        internal static JObject HealFabrication(UIApplication app)
        {
            return Run(app, true,
                (UIApplication a, out string e) => FentaRel.Commands.FabHealConnectionsCommand.RunInteractive(a, out e),
                "Connector Heal finished. Review the verified connections and any pairs requiring a different fitting or route.");
        }

        /// <summary>
        /// Navigation does not edit the model, so the guard lets read-only projects through.
        /// </summary>
        internal static JObject FindDisconnects(UIApplication app)
        {
            return Navigate(app, DisconnectNavigator.Scan);
        }

        internal static JObject PreviousDisconnect(UIApplication app)
        {
            return Navigate(app, DisconnectNavigator.Previous);
        }

        internal static JObject NextDisconnect(UIApplication app)
        {
            return Navigate(app, DisconnectNavigator.Next);
        }

        internal static JObject ShowDisconnectResults(UIApplication app)
        {
            return Navigate(app, DisconnectNavigator.ShowResults);
        }

        internal static JObject ReconnectFabrication(UIApplication app)
        {
            return Run(app, true,
                (UIApplication a, out string e) => FentaRel.Commands.FabReconnectCommand.RunInteractive(a, out e),
                "Fab Reconnect finished. Review the command's connected-pair count and skipped-pair details.");
        }

        internal static JObject HealStandardRuns(UIApplication app)
        {
            return Run(app, true,
                (UIApplication a, out string e) => FentaRel.Commands.HealRunsCommand.RunInteractive(a, out e),
                "Standard MEP Heal Runs finished. Review the command's healed-gap count and remaining gaps.");
        }

        /// <summary>
        /// Choose between two truthful repair paths without promising an automatic
        /// snap: nearby compatible ends can be healed, while larger gaps require
        /// Revit's native interactive route/fabrication-part placement.
        /// </summary>
        internal static JObject ConnectTo(UIApplication app)
        {
            // Read-only projects are refused before the dialog opens, and the nearby-repair choice
            // passes the same guard again inside Run.
            var blocked = Guard(app, true);
            if (blocked != null) return blocked;
            try
            {
                var dialog = new TaskDialog("Fabrication Connect To")
                {
                    MainInstruction = "Choose a fabrication connection tool",
                    MainContent = "Nearby repair reconnects compatible ends on the same service within 1 inch. To fill a larger gap, request Revit's Route and Fill and continue interactively in Revit. These tools do not provide a general snap or move-to-connector command.",
                    CommonButtons = TaskDialogCommonButtons.Cancel,
                    DefaultButton = TaskDialogResult.Cancel,
                };
                dialog.AddCommandLink(TaskDialogCommandLinkId.CommandLink1, "Nearby repair - Fab Reconnect", "Use selected fabrication parts, or confirm a whole-model scan when none are selected. Same service, within 1 inch.");
                dialog.AddCommandLink(TaskDialogCommandLinkId.CommandLink2, "Larger gap - Revit Route and Fill", "Request native routing with the loaded fabrication service; complete placement in Revit.");
                // Cancel, closing the dialog, or any other result falls through to the default
                // case and counts as a cancel.
                switch (dialog.Show())
                {
                    case TaskDialogResult.CommandLink1: return ReconnectFabrication(app);
                    case TaskDialogResult.CommandLink2: return FabricationCommandLauncher.RequestRouteAndFill(app);
                    default: return Cancelled("Connection tool choice cancelled.");
                }
            }
            catch (Exception error) { return Failure(error.Message); }
        }

        /// <summary>
        /// Converts the command's Result into a result object. Cancelled counts as ok, any other
        /// non-success uses the command's error text or a generic fallback, and exceptions become
        /// failures.
        /// </summary>
        private static JObject Run(UIApplication app, bool mutation, InteractiveCommand command, string completedInfo)
        {
            var blocked = Guard(app, mutation);
            if (blocked != null) return blocked;
            try
            {
                string consoleError;
                Result result = command.Invoke(app, out consoleError);
                if (result == Result.Cancelled) return Cancelled("Command cancelled.");
                if (result != Result.Succeeded) return Failure(consoleError ?? "The command could not finish.");
                return new JObject { ["ok"] = true, ["opened"] = true, ["requested"] = false, ["cancelled"] = false, ["info"] = completedInfo };
            }
            catch (Exception error) { return Failure(error.Message); }
        }

        /// <summary>
        /// Returns null when the tool may run. Otherwise it returns the project error or the access
        /// gate's own result.
        /// </summary>
        private static JObject Guard(UIApplication app, bool mutation)
        {
            UIDocument uidoc; string error;
            if (!TryGetProject(app, mutation, out uidoc, out error)) return Failure(error);
            return FentaRel.Commands.BetaAccessGate.AccessError(uidoc.Document, uidoc);
        }

        /// <summary>
        /// Every exception except RegenerationFailedException becomes a failure result. That one is
        /// passed on to the caller unchanged.
        /// </summary>
        private static JObject Navigate(UIApplication app, Func<UIApplication, JObject> action)
        {
            var blocked = Guard(app, false);
            if (blocked != null) return blocked;
            try { return action(app); }
            catch (Exception error) when (!(error is Autodesk.Revit.Exceptions.RegenerationFailedException)) { return Failure(error.Message); }
        }

        private static JObject Cancelled(string info)
        {
            return new JObject { ["ok"] = true, ["cancelled"] = true, ["requested"] = false, ["info"] = info };
        }

        /// <summary>
        /// Unlike the Align 3D failure shape, this one has no "aligned" key.
        /// </summary>
        private static JObject Failure(string error)
        {
            return new JObject { ["ok"] = false, ["requested"] = false, ["error"] = error };
        }
    }
}
