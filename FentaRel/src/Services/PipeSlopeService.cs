/*
 * Sets an absolute pitch on a selected run of round fabrication pipework in two calls.
 * PreviewSlope checks the selection, walks the connected network breadth-first over connector
 * mates to take a snapshot, asks PipeSlopePolicy for a plan and chooses a method. ApplySlope
 * re-checks that preview through ValidatePreview against its stored state and fingerprint. It then
 * either rotates the whole selection about the fixed anchor or edits each straight's native slope,
 * and Verify compares every captured end with the snapshot. The preview's State is shared between
 * the calls, is marked consumed on apply, and expires after five minutes. All edits run in one
 * transaction inside a transaction group, watched by a change journal, and any failed check throws
 * and rolls both back.
 */
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Fabrication;
using FentaRel.Helpers;
using FentaRel.Services.Clash.Core;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;

namespace FentaRel.Services
{
    /// <summary>
    /// Holds no state besides the document, so all state carried between review and apply lives in
    /// the SlopePreview it returns.
    /// </summary>
    public sealed class PipeSlopeService
    {
        /// <summary>
        /// Every lookup, transaction and collector in this class uses this document; a null or
        /// closed document is rejected by RequireDocument rather than here.
        /// </summary>
        private readonly Document _doc;

        public PipeSlopeService(Document doc)
        {
            _doc = doc;
        }

        /// <summary>
        /// Never changes the model: it builds the plan and decides whether apply may run. Failures
        /// other than regeneration failures come back in Error with Ok left false instead of being
        /// thrown.
        /// </summary>
        public SlopePreview PreviewSlope(
            IList<ElementId> ids,
            double slopeInPerFoot,
            string anchorOwnerUniqueId,
            int anchorConnectorId)
        {
            // PartsTotal is filled from the raw id list before any check, so even a failed preview
            // reports how many ids were passed.
            var preview = new SlopePreview
            {
                SlopeInPerFoot = slopeInPerFoot,
                AnchorOwnerUniqueId = anchorOwnerUniqueId,
                AnchorConnectorId = anchorConnectorId,
                PartsTotal = ids?.Count ?? 0
            };

            // Regeneration failures are rethrown below; every other exception becomes the
            // preview's Error message.
            try
            {
                RequireDocument();
                PipeSlopePolicy.ValidatePitch(slopeInPerFoot);
                if (ids == null || ids.Count == 0)
                    throw new InvalidOperationException("Select the fabrication run and its branch fittings first.");
                // Ids that no longer resolve give null elements here, which RequireSelected then
                // rejects with the selection message.
                var selected = ids.Select(id => _doc.GetElement(id)).ToArray();
                foreach (var element in selected) RequireSelected(element);
                // The 500-part limit is tested only after each element has passed RequireSelected,
                // so an invalid part is reported before an oversized selection.
                if (selected.Length > 500)
                    throw new InvalidOperationException("Select no more than 500 parts per pitch operation.");
                // The anchor is looked up by unique id and must be a fabrication part that is
                // itself among the selected elements.
                if (!(_doc.GetElement(anchorOwnerUniqueId) is FabricationPart anchorPart)
                    || !selected.Any(e => e.UniqueId == anchorOwnerUniqueId))
                    throw new InvalidOperationException("Pick the fixed downstream connector on the selected run.");

                var loaded = LoadedServices();
                // The cast cannot fail here because RequireSelected has already accepted every
                // element as a FabricationPart.
                var roots = selected.Cast<FabricationPart>().ToArray();
                if (roots.Any(p => !loaded.Contains(p.ServiceId)))
                    throw new InvalidOperationException(
                        "Load the fabrication service used by every selected part before setting pitch.");
                // Mixed services are refused even when each one is loaded; exactly one distinct
                // service id must remain.
                if (roots.Select(p => p.ServiceId).Distinct().Count() != 1)
                    throw new InvalidOperationException(
                        "Select one connected fabrication service at a time.");

                // The snapshot reaches past the selection to every connected element, up to 5000,
                // so unselected neighbours can later be checked for movement.
                var snapshot = Capture(roots);
                var selectedIds = new HashSet<long>(roots.Select(p => p.Id.Value));
                // ReadPolicyPart throws for tap or multi-mate ends, which ends the preview with
                // that message in Error.
                var parts = roots.Select(p => ReadPolicyPart(p, snapshot)).ToArray();
                var plan = PipeSlopePolicy.Create(parts, anchorPart.Id.Value, anchorConnectorId, slopeInPerFoot);
                preview.PartsConsidered = roots.Length;
                preview.StraightCount = plan.Steps.Count(s => s.Part.Straight);
                preview.BranchCount = plan.BranchCount;
                preview.Anchor = Vector(plan.Anchor);
                preview.SelectedIds = roots.Select(p => p.Id.Value).OrderBy(id => id).ToArray();
                // Only straights are listed. The existing ratio is rise over run in the same
                // length unit, so multiplying by 12 gives inches per foot: a ratio of 0.0208333
                // shows as 0.25.
                preview.Items = plan.Steps.Where(s => s.Part.Straight).Select(s => new SlopePreviewItem
                {
                    ElementId = s.Part.Id,
                    DownstreamConnectorId = s.DownstreamConnector,
                    UpstreamConnectorId = s.UpstreamConnector,
                    ExistingSlopeInPerFoot = s.ExistingRatio * 12.0,
                    TargetSlopeInPerFoot = slopeInPerFoot,
                    Downstream = Vector(s.Part.Ends.Single(e => e.Id == s.DownstreamConnector).Position),
                    Upstream = Vector(s.Part.Ends.Single(e => e.Id == s.UpstreamConnector).Position)
                }).ToArray();

                // The target ratio is slopeInPerFoot / 12, so 0.25 in/ft is compared as 0.0208333
                // with a tolerance of 0.00001. If there are no straights, All returns true and the
                // run counts as already correct.
                var alreadyCorrect = plan.Steps.Where(s => s.Part.Straight).All(s =>
                    Math.Abs(s.ExistingRatio - slopeInPerFoot / 12.0) <= 0.00001);

                // Single throws when the anchor connector id is not among the part's captured
                // ends, and that is reported as the preview error.
                var anchorB = snapshot.Ends.Single(e =>
                    e.OwnerId == anchorPart.Id.Value && e.Id == anchorConnectorId);
                // The anchor counts as fixed upstream when its connector already has a mate in the
                // snapshot.
                bool fixedUpstream = anchorB.Mates.Length != 0;
                // With a mated anchor, a rigid rotation is allowed only when the planned angle is
                // under 1e-8 radians, so the rotation cannot turn the anchor away from its mate.
                bool linear = plan.Linear && (!fixedUpstream || Math.Abs(plan.DeltaAngle) < 1e-8);
                // Native editing needs every selected straight to expose a writable slope
                // parameter and to accept a slope; fittings are not tested here.
                bool nativeSupported = roots.Where(p => p.IsAStraight()).All(p =>
                    NativeSlopeParameter(p) != null
                    && p.CanASlopeBeApplied());

                // Hosted attachments block apply unless nothing needs to change.
                bool hasHostedAttachments = HasHostedAttachments(selectedIds);
                preview.SupportsApply = alreadyCorrect
                    || (!hasHostedAttachments && (linear || nativeSupported));
                preview.RequiresNativeEditor = !preview.SupportsApply;
                // These method strings are compared literally in ValidatePreview, ApplySlope and
                // Verify, so renaming one here breaks those branches.
                preview.Method = alreadyCorrect ? "already-correct"
                    : !preview.SupportsApply ? "native-editor-required"
                    : (linear ? "absolute-linear" : "native-verified");
                preview.Warnings = preview.RequiresNativeEditor
                    ? new[]{hasHostedAttachments
                        ? "The selected run hosts hangers or taps whose placement is not verified by "
                          + "the pitch solver. Use Revit's Slope Editor and review those attachments; "
                          + "FentaRel has made no changes."
                        : "This selected fitting network cannot be changed safely through the available "
                          + "native slope API. Use Revit's Slope Editor with the same selected parts; "
                          + "FentaRel has made no changes."}
                    : preview.Method == "native-verified"
                        ? new[]
                        {
                            "Revit's native slope solver will be attempted. If the fittings, fixed "
                            + "connector, or any existing connection cannot be preserved, the whole "
                            + "operation rolls back."
                        }
                        : Array.Empty<string>();
                // The state keeps the snapshot and its SHA-256 fingerprint, so ValidatePreview can
                // detect any later change in the connected network.
                preview.State = new SlopePreviewState
                {
                    Document = _doc,
                    CreatedUtc = DateTime.UtcNow,
                    Snapshot = snapshot,
                    Signature = Fingerprint(snapshot),
                    Plan = plan,
                    Selected = selectedIds
                };
                // The token is a fresh GUID in 32-digit form; it is never checked anywhere in this
                // class.
                preview.Token = Guid.NewGuid().ToString("N");
                preview.Ok = true;
            }
            catch (Autodesk.Revit.Exceptions.RegenerationFailedException)
            {
                throw;
            }
            catch (Exception ex)
            {
                preview.Error = ex.Message;
            }

            return preview;
        }

        /// <summary>
        /// Returns null while the preview can still be applied, otherwise a message for the user.
        /// It never changes the model.
        /// </summary>
        public string ValidatePreview(SlopePreview preview)
        {
            try
            {
                RequireDocument();
                var state = preview?.State;
                // The preview is refused when it failed, belongs to another open document, was
                // already consumed, or is more than five minutes old.
                if (state == null || !preview.Ok
                    || !DocumentSessionIdentity.SameOpenDocument(state.Document, _doc)
                    || state.Consumed
                    || DateTime.UtcNow - state.CreatedUtc > TimeSpan.FromMinutes(5))
                    return "This pitch review has expired or belongs to another project. Review the selected run again.";

                // Deleted parts resolve to null and are then rejected by RequireSelected, ahead of
                // the fingerprint comparison.
                var selected = state.Selected.Select(id =>
                    _doc.GetElement(new ElementId(id)) as FabricationPart).ToArray();
                foreach (var element in selected) RequireSelected(element);
                // Recapturing from the same selection and comparing fingerprints catches any
                // moved, resized, reconnected or retyped element in the network, because
                // coordinates are hashed at round-trip precision.
                if (Fingerprint(Capture(selected)) != state.Signature)
                    return "The selected run or a connected part changed after review. Review the pitch again.";
                var loaded = LoadedServices();
                if (selected.Any(p => !loaded.Contains(p.ServiceId)))
                    return "A selected fabrication service is no longer loaded. Review again.";
                // Attachments are checked again only when apply would actually change geometry.
                if (preview.SupportsApply && preview.Method != "already-correct"
                    && HasHostedAttachments(state.Selected))
                    return "The selected run now has hosted attachments. Review the pitch again.";
                return null;
            }
            catch (Autodesk.Revit.Exceptions.RegenerationFailedException)
            {
                throw;
            }
            catch (Exception ex)
            {
                return ex.Message;
            }
        }

        /// <summary>
        /// The result's Error carries every failure except regeneration failures, which are
        /// rethrown. Ok is set only after the group has been assimilated.
        /// </summary>
        public SlopeResult ApplySlope(SlopePreview preview)
        {
            // SlopeInPerFoot falls back to 0 when the preview is null, so a result exists even
            // before validation fails.
            var result = new SlopeResult { SlopeInPerFoot = preview?.SlopeInPerFoot ?? 0.0 };
            try
            {
                string validation = ValidatePreview(preview);
                if (validation != null) throw new InvalidOperationException(validation);
                var state = preview.State;
                // Consumed is set before the SupportsApply check, so a refused or failed apply
                // cannot be retried with the same preview; a new review is needed.
                state.Consumed = true;
                if (!preview.SupportsApply)
                    throw new InvalidOperationException(string.Join(" ", preview.Warnings));

                // A direct cast is used here because ValidatePreview has just confirmed that every
                // stored id resolves to a valid FabricationPart.
                var roots = state.Selected.Select(id =>
                    (FabricationPart)_doc.GetElement(new ElementId(id))).ToArray();
                result.PartsTotal = preview.PartsTotal;
                result.PartsConsidered = preview.PartsConsidered;
                result.PivotPoint = preview.Anchor;
                result.RunDirection = Vector(state.Plan.RunDirection);

                // When the run already has the requested pitch, nothing is written: Verify runs
                // outside any transaction and the result reports zero parts rotated.
                if (preview.Method == "already-correct")
                {
                    Verify(preview, state);
                    result.Ok = true;
                    result.PartsRotated = 0;
                    result.AlreadyCorrect = true;
                    return result;
                }

                // The journal will accept modifications only to these ids: the selected parts plus
                // their dependents that match the category filter below.
                var changeable = new HashSet<long>(state.Selected);
                var exclusions = new ElementCategoryFilter((BuiltInCategory)(-2008210));
                foreach (long id in state.Selected)
                    if (_doc.GetElement(new ElementId(id)) is FabricationPart part)
                        foreach (ElementId dependent in part.GetDependentElements(exclusions))
                            changeable.Add(dependent.Value);

                // The journal subscribes before the group starts and unsubscribes on disposal, so
                // it records only changes made during this operation.
                using (var changeJournal = new PitchChangeJournal(_doc))
                using (var outer = new TransactionGroup(_doc, "FentaRel — Set Plumbing Pitch"))
                {
                    if (outer.Start() != TransactionStatus.Started)
                        throw new InvalidOperationException("Revit could not start the pitch operation.");
                    using (var tx = new Transaction(_doc, "Set selected fabrication pitch"))
                    {
                        try
                        {
                            if (tx.Start() != TransactionStatus.Started)
                                throw new InvalidOperationException("Revit could not start the pitch transaction.");
                            // The returned warnings object is what later commits the transaction
                            // through CommitOrThrow.
                            var warnings = Services.Electrical.RoutingFailurePreprocessor.Apply(tx);

                            if (preview.Method == "absolute-linear")
                            {
                                // The axis line starts at the fixed anchor and runs along the
                                // plan's rotation axis, so the anchor point stays in place while
                                // the selection turns by DeltaAngle radians.
                                var axis = Line.CreateBound(preview.Anchor, preview.Anchor
                                    + Vector(state.Plan.RotationAxis));
                                ElementTransformUtils.RotateElements(_doc,
                                    roots.Select(p => p.Id).ToList(), axis, state.Plan.DeltaAngle);
                                result.SlopeAngleRad = state.Plan.DeltaAngle;
                            }
                            else
                            {
                                ApplyNative(preview, state);
                            }

                            // Regeneration makes connector origins reflect the edit before Verify
                            // reads them.
                            _doc.Regenerate();
                            // Verify runs before the commit and again after it, so the state left
                            // by commit processing is checked as well.
                            Verify(preview, state);
                            warnings.CommitOrThrow(tx, "the selected pitch change");
                            Verify(preview, state);
                            // The journal fails if no change event was observed, if any element
                            // was added or deleted, or if an element outside the changeable set
                            // was modified.
                            changeJournal.Verify(changeable);
                            // Assimilate merges the group into a single undo step; any other
                            // status is treated as failure.
                            if (outer.Assimilate() != TransactionStatus.Committed)
                                throw new InvalidOperationException(
                                    "Revit did not commit the pitch operation.");
                            result.Ok = true;
                            result.PartsRotated = roots.Length;
                        }
                        catch
                        {
                            // The transaction is rolled back before the group. If either rollback
                            // fails, the original exception is replaced with a message asking the
                            // user to check the model.
                            if (tx.GetStatus() == TransactionStatus.Started
                                && tx.RollBack() != TransactionStatus.RolledBack)
                                throw new InvalidOperationException(
                                    "Revit could not roll back the pitch transaction. Check the model before continuing.");
                            if (outer.GetStatus() == TransactionStatus.Started
                                && outer.RollBack() != TransactionStatus.RolledBack)
                                throw new InvalidOperationException(
                                    "Revit could not restore the previous run. Check the model before continuing.");
                            // The original exception reaches the outer catch and becomes the
                            // result's Error, unless it is a regeneration failure.
                            throw;
                        }
                    }
                }
            }
            catch (Autodesk.Revit.Exceptions.RegenerationFailedException)
            {
                throw;
            }
            catch (Exception ex)
            {
                result.Error = ex.Message;
            }

            return result;
        }

        /// <summary>
        /// This overload always returns an error-only result and touches nothing, so callers must
        /// review with PreviewSlope and apply that preview.
        /// </summary>
        public SlopeResult ApplySlope(IList<ElementId> ids, double slopeInPerFoot, bool reverseDirection)
        {
            return new SlopeResult
            {
                Error = "Pick the fixed downstream connector and review the absolute pitch before applying."
            };
        }

        /// <summary>
        /// Runs inside the caller's open transaction and sets each straight's slope separately. Any
        /// straight that cannot reach the target throws, and the caller then rolls back everything.
        /// </summary>
        private void ApplyNative(SlopePreview preview, SlopePreviewState state)
        {
            foreach (var step in state.Plan.Steps.Where(s => s.Part.Straight))
            {
                var part = _doc.GetElement(new ElementId(step.Part.Id)) as FabricationPart;
                var slopeParameter = NativeSlopeParameter(part);
                if (slopeParameter == null || !part.CanASlopeBeApplied())
                    throw new InvalidOperationException("Revit requires its Slope Editor for part "
                        + step.Part.Id + ". No pitch change was kept.");
                // Straights already within 0.00001 of the target ratio are left untouched.
                if (Math.Abs(MeasuredRatio(part, step) - preview.SlopeInPerFoot / 12.0) <= 0.00001)
                    continue;
                bool supported = false;
                // The value is tried positive, then negative, because each attempt is judged by
                // the measured rise from the downstream to the upstream connector and not by the
                // sign of the parameter.
                foreach (double direction in new[] { 1.0, -1.0 })
                {
                    // Each attempt runs in its own subtransaction, so a rejected sign can be
                    // undone before the other sign is tried.
                    using (var attempt = new SubTransaction(_doc))
                    {
                        if (attempt.Start() != TransactionStatus.Started)
                            throw new InvalidOperationException(
                                "Revit could not start the native pitch attempt.");
                        try
                        {
                            // The part and parameter are fetched again inside the attempt so that
                            // no handle from before an earlier rollback is used.
                            part = _doc.GetElement(new ElementId(step.Part.Id)) as FabricationPart;
                            slopeParameter = NativeSlopeParameter(part);
                            if (slopeParameter == null
                                || !slopeParameter.Set(direction * preview.SlopeInPerFoot / 12.0))
                                throw new InvalidOperationException(
                                    "Revit refused the native slope value.");
                            _doc.Regenerate();
                            if (Math.Abs(MeasuredRatio(part, step) - preview.SlopeInPerFoot / 12.0) <= 0.00001)
                            {
                                if (attempt.Commit() != TransactionStatus.Committed)
                                    throw new InvalidOperationException(
                                        "Revit rejected the native pitch attempt.");
                                supported = true;
                                break;
                            }
                        }
                        catch (Autodesk.Revit.Exceptions.RegenerationFailedException)
                        {
                            throw;
                        }
                        catch (Exception)
                        {
                            // If the subtransaction is no longer open, it cannot be rolled back
                            // here, so the error propagates; otherwise the attempt is rolled back
                            // below and the next sign is tried.
                            if (attempt.GetStatus() != TransactionStatus.Started) throw;
                        }

                        if (attempt.GetStatus() == TransactionStatus.Started
                            && attempt.RollBack() != TransactionStatus.RolledBack)
                            throw new InvalidOperationException(
                                "Revit could not restore the rejected native pitch attempt.");
                    }
                }
                // Neither sign produced the target ratio, for example when the parameter always
                // tilts the run the wrong way, so the whole operation is abandoned.
                if (!supported)
                    throw new InvalidOperationException("Part " + step.Part.Id
                        + " could not take the requested pitch in the selected direction. Use Revit's "
                        + "Slope Editor; no pitch change was kept.");
            }
        }

        /// <summary>
        /// Compares the current model with the snapshot and throws on the first difference. The
        /// order is: identity, type and service of each owner; the connector id set; shape, domain,
        /// size and mates of each end; pose of unselected and selected ends; joint alignment; the
        /// anchor; and finally each straight's pitch.
        /// </summary>
        private void Verify(SlopePreview preview, SlopePreviewState state)
        {
            foreach (var old in state.Snapshot.Owners)
            {
                var element = _doc.GetElement(new ElementId(old.Id));
                if (element == null || element.UniqueId != old.UniqueId
                    || element.GetTypeId().Value != old.TypeId
                    || (element is FabricationPart changedPart && changedPart.ServiceId != old.ServiceId))
                    throw new InvalidOperationException("Pitch changed an existing part identity, type, or service. The operation was rolled back.");
                // Only selected parts must still pass fabrication validation; connected unselected
                // parts are checked only for identity and geometry.
                if (state.Selected.Contains(old.Id))
                    RequireValid(element);
                if (!ConnectorHelper.GetConnectors(element, false).Where(Physical)
                    .Select(c => c.Id).OrderBy(id => id)
                    .SequenceEqual(state.Snapshot.Ends.Where(e => e.OwnerId == old.Id)
                        .Select(e => e.Id).OrderBy(id => id)))
                    throw new InvalidOperationException("Pitch changed an existing part's connector identities. The operation was rolled back.");
            }
            foreach (var oldEnd in state.Snapshot.Ends)
            {
                var connector = Find(oldEnd.OwnerId, oldEnd.Id);
                var currentEnd = ReadEnd(connector);
                bool selected = state.Selected.Contains(oldEnd.OwnerId);
                // Sizes are compared within 1/1024 of a foot, Revit's internal length unit. Mates
                // must match exactly as sorted key lists, so any new or lost connection fails.
                if (currentEnd.Shape != oldEnd.Shape || currentEnd.Domain != oldEnd.Domain
                    || currentEnd.ConnectorType != oldEnd.ConnectorType
                    || currentEnd.BodyConnector != oldEnd.BodyConnector
                    || Math.Abs(currentEnd.SizeA - oldEnd.SizeA) > 1D / 1024
                    || Math.Abs(currentEnd.SizeB - oldEnd.SizeB) > 1D / 1024
                    || !currentEnd.Mates.SequenceEqual(oldEnd.Mates))
                    throw new InvalidOperationException("Pitch would resize or disconnect an existing end. The operation was rolled back.");
                // For unselected parts, a dot product below 0.999999 means a turn of more than
                // about 0.08 degrees (acos 0.999999 ≈ 0.0014 rad), which counts as movement.
                if (!selected && (Vec3.Distance(currentEnd.Position, oldEnd.Position) > 1D / 1024
                    || Vec3.Dot(currentEnd.Direction, oldEnd.Direction) < 0.999999
                    || Vec3.Dot(currentEnd.Roll, oldEnd.Roll) < 0.999999))
                    throw new InvalidOperationException("Pitch would move an unselected part. The operation was rolled back.");
                // A rigid rotation must place each selected end where the same rotation about the
                // anchor carries its snapshot position, direction and roll.
                if (selected && preview.Method == "absolute-linear")
                {
                    var planned = PipeSlopePolicy.Rotate(oldEnd.Position,
                        state.Plan.Anchor, state.Plan.RotationAxis, state.Plan.DeltaAngle);
                    var rolledDirection = PipeSlopePolicy.Rotate(oldEnd.Direction, Vec3.Zero,
                        state.Plan.RotationAxis, state.Plan.DeltaAngle);
                    var rolledRoll = PipeSlopePolicy.Rotate(oldEnd.Roll, Vec3.Zero,
                        state.Plan.RotationAxis, state.Plan.DeltaAngle);
                    if (Vec3.Distance(currentEnd.Position, planned) > 1D / 1024
                        || Vec3.Dot(currentEnd.Direction, rolledDirection) < 0.999999
                        || Vec3.Dot(currentEnd.Roll, rolledRoll) < 0.999999)
                        throw new InvalidOperationException("Revit changed the planned connector position or direction. The operation was rolled back.");
                }
                // Native edits tilt each part, so roll is expected to follow only the smallest
                // turn between the old and new connector directions.
                if (selected && preview.Method != "absolute-linear")
                {
                    var expectedRoll = MinimalRotationRoll(oldEnd, currentEnd);
                    if (Vec3.Dot(currentEnd.Roll, expectedRoll) < 0.999999)
                        throw new InvalidOperationException("Pitch would roll an existing fitting away from its reviewed orientation. The operation was rolled back.");
                }
                // Each mated pair must stay coincident within 1/1024 ft, and their Z axes must
                // face opposite ways, with a dot product of -0.999999 or less.
                foreach (string key in currentEnd.Mates)
                {
                    var mate = FindKey(key);
                    if (connector.Origin.DistanceTo(mate.Origin) > 1D / 1024
                        || connector.CoordinateSystem.BasisZ.Normalize()
                               .DotProduct(mate.CoordinateSystem.BasisZ.Normalize()) > -0.999999)
                        throw new InvalidOperationException("Pitch would leave a joint misaligned. The operation was rolled back.");
                }
            }
            // The anchor connector is looked up on the part of the plan's first step, so this
            // check depends on the plan listing the anchor's part first.
            if (Find(state.Plan.Steps[0].Part.Id, preview.AnchorConnectorId).Origin
                    .DistanceTo(preview.Anchor) > 1D / 1024)
                throw new InvalidOperationException("The fixed downstream connector moved. The operation was rolled back.");
            foreach (var step in state.Plan.Steps.Where(s => s.Part.Straight))
            {
                var part = (FabricationPart)_doc.GetElement(new ElementId(step.Part.Id));
                var down = Find(part.Id.Value, step.DownstreamConnector);
                var up = Find(part.Id.Value, step.UpstreamConnector);
                // The horizontal flow direction from the downstream to the upstream connector must
                // still match the planned upstream direction.
                var direction = new XYZ(up.Origin.X - down.Origin.X,
                    up.Origin.Y - down.Origin.Y, 0.0).Normalize();
                if (Math.Abs(MeasuredRatio(part, step) - preview.SlopeInPerFoot / 12.0) > 0.00001
                    || Vec3.Dot(Vec(direction), step.UpstreamDirection) < 0.999999)
                    throw new InvalidOperationException("Part " + part.Id
                        + " did not keep the requested absolute pitch and flow direction. The operation was rolled back.");
            }
        }

        /// <summary>
        /// Returns rise over horizontal run from the downstream to the upstream connector. For
        /// example, downstream at (0,0,0) and upstream at (10,0,0.2083) give 0.02083, which is 0.25
        /// in/ft, and the value is positive when the upstream end is higher.
        /// </summary>
        private double MeasuredRatio(FabricationPart part, PipeSlopePolicy.Step step)
        {
            var a = Find(part.Id.Value, step.DownstreamConnector).Origin;
            var b = Find(part.Id.Value, step.UpstreamConnector).Origin;
            double xy = Math.Sqrt(Math.Pow(b.X - a.X, 2) + Math.Pow(b.Y - a.Y, 2));
            // A horizontal run below 1/1024 ft would make the ratio unbounded, so a near-vertical
            // straight is treated as an error.
            if (xy < 1D / 1024)
                throw new InvalidOperationException("The selected straight became vertical.");
            return (b.Z - a.Z) / xy;
        }

        /// <summary>
        /// Returns the actual-slope parameter only for a straight whose parameter is writable,
        /// stored as a double and typed as a slope or piping slope; in every other case it returns
        /// null.
        /// </summary>
        private static Parameter NativeSlopeParameter(FabricationPart part)
        {
            if (part == null || !part.IsAStraight())
                return null;
            var p = part.get_Parameter(BuiltInParameter.FABRICATION_PART_SLOPE_ACTUAL);
            if (p == null || p.IsReadOnly || p.StorageType != StorageType.Double)
                return null;
            var type = p.Definition.GetDataType();
            return type == SpecTypeId.Slope || type == SpecTypeId.PipingSlope ? p : null;
        }

        /// <summary>
        /// Collects the ids of the services loaded in the document's fabrication configuration, for
        /// membership tests on ServiceId.
        /// </summary>
        private HashSet<int> LoadedServices()
        {
            return new HashSet<int>(LoadedFabricationServices.Get(
                FabricationConfiguration.GetFabricationConfiguration(_doc))
                .Select(s => s.ServiceId));
        }

        /// <summary>
        /// IsModifiable is true while a transaction is open, so a review or apply started inside
        /// another command is refused.
        /// </summary>
        private void RequireDocument()
        {
            if (_doc == null || !_doc.IsValidObject || _doc.IsFamilyDocument
                || _doc.IsReadOnly || _doc.IsModifiable)
                throw new InvalidOperationException(
                    "Open an editable Revit project and finish the current command before reviewing pitch.");
        }

        /// <summary>
        /// Accepts only valid, editable fabrication parts that have the expected category id and
        /// are not hangers; the first failure throws.
        /// </summary>
        private static void RequireSelected(Element element)
        {
            var part = element as FabricationPart;
            if (part == null || !part.IsValidObject
                || part.Category?.Id.Value != -2008208L
                || part.IsAHanger())
                throw new InvalidOperationException(
                    "Select fabrication pipework and its fittings only.");
            FabricationMutationMembership.RequireEditable(part);
            RequireValid(part);
        }

        /// <summary>
        /// Elements that are not fabrication parts pass without any check.
        /// </summary>
        private static void RequireValid(Element element)
        {
            if (element is FabricationPart part
                && part.ValidationStatus != Autodesk.Revit.DB.Fabrication.ValidationStatus.Valid)
                throw new InvalidOperationException(
                    "Fabrication part " + part.Id + " is not valid for fabrication ("
                    + part.ValidationStatus + ").");
        }

        /// <summary>
        /// Scans every fabrication part in the document and returns true as soon as one reports a
        /// selected part as its host; a null hosted info or an invalid host id is skipped.
        /// </summary>
        private bool HasHostedAttachments(HashSet<long> selected)
        {
            using (var collector = new FilteredElementCollector(_doc))
                foreach (Element element in collector
                    .OfClass(typeof(FabricationPart)))
                    using (var hostedInfo = ((FabricationPart)element).GetHostedInfo())
                        if (hostedInfo?.HostId != null
                            && hostedInfo.HostId != ElementId.InvalidElementId
                            && selected.Contains(hostedInfo.HostId.Value))
                            return true;
            return false;
        }

        /// <summary>
        /// Breadth-first walk from the selected parts through connector mates. It records each
        /// element's identity and every physical end, and throws if the network is too large or a
        /// part's connectors cannot be identified.
        /// </summary>
        private SlopeSnapshot Capture(IEnumerable<FabricationPart> roots)
        {
            var snapshot = new SlopeSnapshot();
            var seen = new HashSet<long>();
            var queue = new Queue<Element>(roots.Cast<Element>());
            while (queue.Count > 0)
            {
                var element = queue.Dequeue();
                // Mates are queued without checking them first, so duplicates are dropped here.
                // This also stops the walk from cycling around loops.
                if (!seen.Add(element.Id.Value)) continue;
                // The count includes the current element, so the 5001st distinct element aborts
                // the capture.
                if (seen.Count > 5000)
                    throw new InvalidOperationException("The connected network is too large to verify safely. Use a smaller isolated selection.");
                snapshot.Owners.Add(new SlopeOwner
                {
                    Id = element.Id.Value,
                    UniqueId = element.UniqueId,
                    TypeId = element.GetTypeId().Value,
                    ServiceId = element is FabricationPart part ? part.ServiceId : -1
                });
                var connectors = ConnectorHelper.GetConnectors(element, false)
                    .Where(Physical).ToArray();
                // Each element needs between 1 and 64 physical connectors with distinct ids,
                // because later checks match ends by owner and connector id.
                if (connectors.Length == 0 || connectors.Length > 64
                    || connectors.Select(c => c.Id).Distinct().Count() != connectors.Length)
                    throw new InvalidOperationException("Could not capture all connector identities on part "
                        + element.Id + ".");
                foreach (var connector in connectors)
                {
                    snapshot.Ends.Add(ReadEnd(connector));
                    foreach (var mate in Mates(connector))
                        queue.Enqueue(mate.Owner);
                }
            }
            return snapshot;
        }

        /// <summary>
        /// Converts a selected part's captured ends into the policy's input. It refuses ends that
        /// are not plain End connectors or that have more than one mate.
        /// </summary>
        private static PipeSlopePolicy.Part ReadPolicyPart(FabricationPart part, SlopeSnapshot snapshot)
        {
            var ends = snapshot.Ends.Where(e => e.OwnerId == part.Id.Value).ToArray();
            if (ends.Any(e => e.ConnectorType != Autodesk.Revit.DB.ConnectorType.End || e.Mates.Length > 1))
                throw new InvalidOperationException("Part " + part.Id
                    + " uses a hosted tap or multi-mate connection. Use Revit's Slope Editor for this arrangement.");
            return new PipeSlopePolicy.Part
            {
                Id = part.Id.Value,
                Straight = part.IsAStraight(),
                Ends = ends.Select(e =>
                {
                    // Mate keys have the form owner:connector, matching what ReadEnd writes; an
                    // unmated end gets a null owner and connector -1.
                    var mate = e.Mates.Length == 1 ? e.Mates[0].Split(':') : null;
                    return new PipeSlopePolicy.End
                    {
                        Id = e.Id,
                        Position = e.Position,
                        Direction = e.Direction,
                        MateOwner = mate == null ? (long?)null
                            : long.Parse(mate[0], CultureInfo.InvariantCulture),
                        MateConnector = mate == null ? -1
                            : int.Parse(mate[1], CultureInfo.InvariantCulture)
                    };
                }).ToArray()
            };
        }

        private static bool Physical(Connector c)
        {
            return FabricationConnectorReader.Physical(c.ConnectorType);
        }

        /// <summary>
        /// Returns the Revit connectors mated to this one, as reported by the fabrication connector
        /// reader.
        /// </summary>
        private static List<Connector> Mates(Connector c)
        {
            return FabricationConnectorReader.ReadForMutation(c, null).Mates
                .Select(m => m.NativeMate).ToList();
        }

        /// <summary>
        /// Captures one connector's pose, profile and mates in plain values. Anything other than a
        /// round profile throws, which ends the capture.
        /// </summary>
        private static SlopeEnd ReadEnd(Connector c)
        {
            var read = FabricationConnectorReader.ReadForMutation(c, null);
            if (read.Shape != ConnectorProfileType.Round)
                throw new InvalidOperationException("Plumbing pitch currently supports round fabrication pipework only.");
            // SizeA and SizeB both take the radius, so a round end's size is compared through both
            // fields.
            return new SlopeEnd
            {
                OwnerId = read.OwnerElementId,
                Id = read.ConnectorId.Value,
                Position = Vec(read.Origin),
                Direction = Vec(read.Direction),
                Roll = Vec(read.Roll),
                BodyConnector = read.BodyConnectorId,
                Domain = read.Domain.Value,
                Shape = read.Shape.Value,
                ConnectorType = read.ConnectorType.Value,
                SizeA = read.Radius.Value,
                SizeB = read.Radius.Value,
                Mates = read.Mates
                    .Select(m => m.OwnerElementId.ToString(CultureInfo.InvariantCulture) + ":"
                        + m.ConnectorId.ToString(CultureInfo.InvariantCulture))
                    .OrderBy(k => k, StringComparer.Ordinal)
                    .ToArray()
            };
        }

        /// <summary>
        /// Single throws when the owner has no connector with this id, or more than one.
        /// </summary>
        private Connector Find(long owner, int id)
        {
            return ConnectorHelper.GetConnectors(_doc.GetElement(new ElementId(owner)), false)
                .Single(c => c.Id == id);
        }

        /// <summary>
        /// Splits an owner:connector key and resolves it; a key without a colon fails at the index.
        /// </summary>
        private Connector FindKey(string key)
        {
            var parts = key.Split(':');
            return Find(long.Parse(parts[0], CultureInfo.InvariantCulture),
                int.Parse(parts[1], CultureInfo.InvariantCulture));
        }

        /// <summary>
        /// Builds the same owner:connector key format that ReadEnd uses for mates.
        /// </summary>
        private static string Key(Connector c)
        {
            return c.Owner.Id.Value.ToString(CultureInfo.InvariantCulture) + ":"
                + c.Id.ToString(CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// Owners and ends are sorted by id before hashing, so the same network always gives the
        /// same 64-character hex SHA-256 digest however it was traversed.
        /// </summary>
        private static string Fingerprint(SlopeSnapshot snapshot)
        {
            var b = new System.Text.StringBuilder();
            foreach (var owner in snapshot.Owners.OrderBy(o => o.Id))
                b.Append(owner.Id).Append('|').Append(owner.UniqueId).Append('|')
                .Append(owner.TypeId).Append('|').Append(owner.ServiceId).Append(';');
            foreach (var end in snapshot.Ends.OrderBy(e => e.OwnerId).ThenBy(e => e.Id))
            {
                b.Append(end.OwnerId).Append(':').Append(end.Id).Append('|')
                    .Append(end.Shape).Append('|').Append(end.Domain).Append('|')
                    .Append(end.ConnectorType).Append('|').Append(end.BodyConnector);
                // The round-trip format keeps every bit of each coordinate, so even a tiny move
                // changes the fingerprint.
                foreach (double v in new[]{
                    end.Position.X, end.Position.Y, end.Position.Z,
                    end.Direction.X, end.Direction.Y, end.Direction.Z,
                    end.Roll.X, end.Roll.Y, end.Roll.Z,
                    end.SizeA, end.SizeB})
                    b.Append('|').Append(v.ToString("R", CultureInfo.InvariantCulture));
                b.Append('|').Append(string.Join(",", end.Mates)).Append(';');
            }
            using (var sha = System.Security.Cryptography.SHA256.Create())
                return BitConverter.ToString(sha.ComputeHash(
                    System.Text.Encoding.UTF8.GetBytes(b.ToString()))).Replace("-", "");
        }

        private static Vec3 Vec(XYZ p) { return new Vec3(p.X, p.Y, p.Z); }
        private static XYZ Vector(Vec3 p) { return new XYZ(p.X, p.Y, p.Z); }

        /// <summary>
        /// Rotates the old roll by the smallest rotation that takes the old connector direction
        /// onto the new one. Tilting a direction by atan(0.0208) ≈ 1.19° turns the roll by that
        /// same angle about their cross product.
        /// </summary>
        private static Vec3 MinimalRotationRoll(SlopeEnd old, SlopeEnd current)
        {
            var axis = Vec3.Cross(old.Direction, current.Direction);
            // The cosine is clamped so rounding just beyond ±1 cannot make Acos return NaN.
            double cosine = Math.Max(-1, Math.Min(1, Vec3.Dot(old.Direction, current.Direction)));
            // Parallel directions leave roll unchanged; opposite directions have no unique
            // rotation and mean the connector flipped, so the method throws.
            if (axis.Length < 1e-9)
            {
                if (cosine < 0)
                    throw new InvalidOperationException(
                        "Pitch reversed a connector's direction. The operation was rolled back.");
                return old.Roll;
            }
            return PipeSlopePolicy.Rotate(old.Roll, Vec3.Zero, axis, Math.Acos(cosine));
        }

        // Records the elements added, deleted or modified in this document during the
        // pitch operation, so that any addition, deletion or unreviewed modification
        // causes rollback.
        private sealed class PitchChangeJournal : IDisposable
        {
            private readonly Document _doc;
            /// <summary>
            /// Set once any change event for this document arrives; Verify requires it, so an apply
            /// that recorded no change fails.
            /// </summary>
            private bool _observed;
            private readonly HashSet<long> _added = new HashSet<long>();
            private readonly HashSet<long> _deleted = new HashSet<long>();
            private readonly HashSet<long> _modified = new HashSet<long>();

            /// <summary>
            /// Subscribes at application level, so the instance must be disposed or the handler
            /// stays attached.
            /// </summary>
            internal PitchChangeJournal(Document doc)
            {
                _doc = doc;
                _doc.Application.DocumentChanged += Changed;
            }

            private void Changed(object sender, Autodesk.Revit.DB.Events.DocumentChangedEventArgs args)
            {
                // Events from other open documents are ignored.
                if (!Equals(args.GetDocument(), _doc)) return;
                _observed = true;
                foreach (var id in args.GetAddedElementIds()) _added.Add(id.Value);
                foreach (var id in args.GetDeletedElementIds()) _deleted.Add(id.Value);
                foreach (var id in args.GetModifiedElementIds()) _modified.Add(id.Value);
            }

            /// <summary>
            /// Fails on any addition or deletion, and on any modification of an id outside the
            /// given set.
            /// </summary>
            internal void Verify(HashSet<long> selected)
            {
                if (!_observed || _added.Count != 0 || _deleted.Count != 0
                    || _modified.Any(id => !selected.Contains(id)))
                    throw new InvalidOperationException(
                        "Pitch created, removed or changed an unreviewed element. The operation was rolled back.");
            }

            /// <summary>
            /// Unsubscribes the handler attached in the constructor.
            /// </summary>
            public void Dispose()
            {
                _doc.Application.DocumentChanged -= Changed;
            }
        }
    }
}
