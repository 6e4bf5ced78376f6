/*
 * Runs a two-phase review for one shared trapeze across parallel pipes. Preview checks the inputs
 * and plans any pipe moves. It then builds and validates the support inside transactions that are
 * rolled back, records fingerprints of the pipes, settings and resulting geometry in a single
 * static session, and shows the result as a ghost mesh. Accept checks those fingerprints again and
 * rebuilds the support in a transaction inside a transaction group. The group is kept only if the
 * committed result still matches the previewed one. Status, Cancel and the DocumentChanged handler
 * all work on the same static session, so Accept needs a prior successful Preview with the same
 * session id.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Events;
using Autodesk.Revit.Exceptions;
using Autodesk.Revit.UI;
using Autodesk.Revit.UI.Selection;
using FentaRel.Commands;
using FentaRel.Models;
using FentaRel.Services.Clash;
using FentaRel.Services.Clash.Core;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using InvalidOperationException = System.InvalidOperationException;

namespace FentaRel.Services.Hangers
{
    /// <summary>
    /// All review state lives in one static field, so each Preview call replaces whatever session
    /// existed before it.
    /// </summary>
    internal static class TrapezeCoordinator
    {
        /// <summary>
        /// The one active review, or null. Preview publishes it only after a successful build.
        /// Invalidate, a matching Cancel, and Accept clear it.
        /// </summary>
        private static Session _session;
        /// <summary>
        /// Joins the runtime session token to the project's UniqueId with a colon. Returns an empty
        /// string for a null, invalid or family document, for missing project information, or when
        /// no runtime token is available.
        /// </summary>
        public static string DocumentToken(Document document)
        {
            if (document == null || !document.IsValidObject || document.IsFamilyDocument) return "";
            ProjectInfo project = document.ProjectInformation; if (project == null) return "";
            var runtime = DocumentSessionIdentity.GetToken(document);
            return runtime == null ? "" : runtime + ":" + project.UniqueId;
        }
        /// <summary>
        /// The field is cleared before Release runs, so Status, Accept and the change handler see
        /// no session while the old ghost is being torn down.
        /// </summary>
        public static void Invalidate() { var previous = _session; _session = null; Release(previous); }
        /// <summary>
        /// Unsubscribes the change handler and swallows any error from doing so. The finally block
        /// disposes the ghost in every case. Application is set only once the ghost has been shown,
        /// so sessions released before that point skip the unsubscribe.
        /// </summary>
        private static void Release(Session session)
        {
            if (session == null) return;
            try { if (session.Application != null) session.Application.DocumentChanged -= OnDocumentChanged; } catch (Exception) { }
            finally { session.Ghost?.Dispose(); }
        }
        /// <summary>
        /// Fires for changes raised by the application. It only flags the current lifetime as
        /// dirty; TrapezeReviewLifetime decides what that flag means for Status and Accept.
        /// </summary>
        private static void OnDocumentChanged(object sender, DocumentChangedEventArgs args) { _session?.Lifetime.MarkDirty(); }

        /// <summary>
        /// Drops the session only when the request carries its exact id. The reply reports ok
        /// whether or not anything was dropped.
        /// </summary>
        public static JObject Cancel(JObject request)
        {
            if (_session != null && (string)request?["sessionId"] == _session.Id) Invalidate();
            return new JObject { ["ok"] = true };
        }
        /// <summary>
        /// canAccept is true only when the ghost has both rendered and is still visible. Any ghost
        /// error is passed through even when canAccept is true.
        /// </summary>
        public static JObject Status(UIDocument ui, JObject request)
        {
            Session s = _session;
            string error = SessionError(ui, request, s);
            if (error != null) return Failure(error);
            return new JObject { ["ok"] = true, ["canAccept"] = s.Ghost.HasRendered && s.Ghost.IsVisible, ["error"] = s.Ghost.Error };
        }

        /// <summary>
        /// Invalidating first removes any earlier ghost, so a failure anywhere below leaves no
        /// session behind. Regeneration and rollback exceptions are rethrown after invalidating. A
        /// cancelled pick returns a failure without another invalidate. Every other exception
        /// becomes a Failure reply.
        /// </summary>
        public static JObject Preview(UIDocument ui, JObject request)
        {
            Invalidate();
            try
            {
                Document doc = ui?.Document;
                if (doc == null || !doc.IsValidObject || doc.IsReadOnly || doc.IsFamilyDocument) throw new InvalidOperationException("Open an editable Revit project to review shared trapezes.");
                if (!string.Equals((string)request?["documentToken"], DocumentToken(doc), StringComparison.Ordinal)) throw new InvalidOperationException("The active project changed. Reload Rack Settings before previewing shared trapezes.");
                if (!(doc.ActiveView is View3D view) || view.IsTemplate || view.DisplayStyle == DisplayStyle.Wireframe) throw new InvalidOperationException("Open a shaded or hidden-line 3D view before previewing a shared trapeze.");
                // A missing value becomes NaN, which the Finite checks below reject. Clearance
                // arrives in inches and is stored in feet (divided by 12) on the session.
                double clearance = (double?)request?["clearanceInches"] ?? double.NaN;
                double maxWidth = (double?)request?["maxWidthFeet"] ?? double.NaN;
                if (!Finite(clearance) || clearance < 0 || clearance > 12) throw new InvalidOperationException("Enter a clearance between 0 and 12 inches.");
                if (!Finite(maxWidth) || maxWidth <= 0 || maxWidth > 30) throw new InvalidOperationException("Enter the maximum strut width allowed by your project support design (up to 30 feet).");

                // The whole config is kept as loaded so its JSON can serve as SettingsFingerprint.
                // Accept compares that string with a fresh load.
                var all = PipeRackSettingsBetaCommand.LoadConfig(doc);
                // A missing ruleIndex defaults to -1, which is out of range and rejected.
                int ruleIndex = (int?)request?["ruleIndex"] ?? -1;
                if (ruleIndex < 0 || ruleIndex >= all.Rules.Count) throw new InvalidOperationException("Save and select a rack standard first.");
                // The clone is narrowed to the chosen rule and has its edge buffer changed by the
                // retry loop, so neither change touches the object that was fingerprinted. After
                // this, Rules[0] is always the chosen standard.
                var settings = Clone(all); settings.Rules = new List<PipeRackRule> { settings.Rules[ruleIndex] };

                // Uses the current selection when it already holds at least two pipes; otherwise
                // it asks the user to pick. Cancelling the pick throws OperationCanceledException,
                // which is turned into a "selection cancelled" failure.
                var selected = ui.Selection.GetElementIds().Select(doc.GetElement).Where(RackSelectedPipeClassifier.IsPipe).ToList();
                if (selected.Count < 2)
                {
                    selected = ui.Selection.PickObjects(ObjectType.Element, new SelectedPipeFilter(), "Select the parallel pipes to share trapezes; Finish when ready.").Select(r => doc.GetElement(r.ElementId)).Where(RackSelectedPipeClassifier.IsPipe).ToList();
                }
                // Removes duplicate picks by UniqueId, keeping the first element seen for each.
                selected = selected.GroupBy(p => p.UniqueId).Select(g => g.First()).ToList();
                ValidatePipes(selected, settings.Rules[0], settings.AlignPipeElevations);
                if (TrapezeMembership.FindExisting(doc, selected.Select(pipe => pipe.UniqueId))) throw new InvalidOperationException("These pipes already belong to a reviewed shared trapeze. Review or remove that assembly before placing another.");
                // Captures the coordination obstacles, passing the UniqueIds of the pipes and
                // their native insulation. Later clearance checks and Accept's ValidateCurrent run
                // against this snapshot.
                TrapezeNwcObstacles.Snapshot nwc = TrapezeNwcObstacles.Capture(doc, SupportedIds(doc, selected));
                if (!nwc.IsValid) throw new InvalidOperationException(string.Join(" ", nwc.Errors));

                // The session is filled in here but not yet published to _session, so a failure
                // before the ghost step leaves no reachable state.
                var session = new Session
                {
                    Document = doc,
                    Lifetime = new TrapezeReviewLifetime(doc, DateTime.UtcNow),
                    Pipes = selected.Select(p => p.UniqueId).ToArray(),
                    PipeFingerprint = PipeFingerprint(selected),
                    SettingsFingerprint = JsonConvert.SerializeObject(all),
                    Settings = settings,
                    Clearance = clearance / 12.0,
                    MaxWidth = maxWidth,
                    Nwc = nwc
                };

                // ValidatePipes has already required exactly two end connectors, so indexes 0 and
                // 1 exist. BasisZ crossed with the run direction gives the horizontal axis across
                // the rack. For a pipe along +X, Z × X = +Y, so Across is each centre's Y
                // coordinate.
                var connectors = Connectors(selected[0]).Where(c => c.ConnectorType == ConnectorType.End).ToArray();
                XYZ axis = XYZ.BasisZ.CrossProduct((connectors[1].Origin - connectors[0].Origin).Normalize()).Normalize();
                // The plan receives each pipe's centre elevation, across-rack position, outside
                // diameter and insulation thickness. Spacing is passed in feet only when enforced;
                // for example, 6 inches becomes 0.5.
                var bearing = RackBearingPlan.Create(selected.Select(pipe => new RackBearingPlan.Member
                {
                    Id = pipe.Id.Value,
                    CenterZ = PipeCentre(pipe).Z,
                    Across = PipeCentre(pipe).DotProduct(axis),
                    OutsideDiameter = RackPipeEnvelope.OutsideDiameter(pipe),
                    Insulation = TrapezeInsulation.Thickness(pipe)
                }), settings.AlignPipeElevations, settings.EnforcePipeSpacing ? (double?)(settings.PipeSpacingInches / 12.0) : null);
                session.AnchorId = bearing.AnchorId;
                session.BearingBottom = bearing.Bottom;

                // A move is the planned centre minus the actual centre, split into an across
                // component and a vertical component. For example, a planned CenterZ of 10.25
                // against an actual 10.0, with no across change, gives a move of (0, 0, 0.25)
                // feet.
                if (settings.AlignPipeElevations || settings.EnforcePipeSpacing)
                    foreach (Element pipe in selected)
                    {
                        double vertical = bearing.CenterZ[pipe.Id.Value] - PipeCentre(pipe).Z;
                        double across = bearing.Across[pipe.Id.Value] - PipeCentre(pipe).DotProduct(axis);
                        XYZ move = axis * across + XYZ.BasisZ * vertical;
                        // Offsets shorter than 1e-6 feet count as no move, so that pipe stays out
                        // of Moves.
                        if (move.GetLength() < 0.000001) continue;
                        // Any pipe that needs a move but has a connected end fails the whole
                        // preview. As a result, every pipe in Moves has no connected end
                        // neighbours.
                        if (Connectors(pipe).Any(c => c.ConnectorType == ConnectorType.End && c.IsConnected)) throw new InvalidOperationException("Pipe " + pipe.Id.Value + " requires a reviewed layout change but is connected. The complete connected run cannot be moved safely by this preview; nothing was changed.");
                        session.Moves.Add(pipe.UniqueId, move);
                    }
                // This is the fingerprint the pipes should have once each recorded move is
                // applied. ValidateAssembly rejects a build that leaves the pipes in any other
                // state.
                session.ExpectedPipeFingerprint = PipeFingerprint(selected, session.Moves);

                // Makes up to 25 attempts. The edge buffer grows by 2 inches per attempt, from the
                // saved value up to that value plus 48. Only a TrapezeClearanceException triggers
                // another attempt; any other failure ends the loop with its message.
                Assembly final = null;
                string failure = "No shared trapeze fits the selected standard and clearance.";
                double baseBuffer = settings.StrutEdgeBufferInches;
                if (!Finite(baseBuffer) || baseBuffer < 0) throw new InvalidOperationException("The saved strut edge buffer is invalid.");
                for (int attempt = 0; attempt < 25; attempt++)
                {
                    bool tighter = false;
                    settings.StrutEdgeBufferInches = baseBuffer + attempt * 2;
                    // Every attempt is rolled back in finally, so the model is unchanged after
                    // each one. session.Settings still refers to the same object as settings here,
                    // so each build sees the widened buffer.
                    using (var tx = new Transaction(doc, "Preview shared trapezes"))
                    {
                        StartTransaction(tx);
                        try { final = BuildAndValidate(doc, selected, session); }
                        catch (RegenerationFailedException) { throw; }
                        catch (RackRollbackException) { throw; }
                        catch (TrapezeClearanceException ex) { final = null; failure = ex.Message; tighter = true; }
                        catch (Exception ex) { final = null; failure = ex.Message; }
                        finally { RollBackTransaction(tx, "support preview"); }
                    }
                    // Elements are fetched again after rollback. Comparing against the original
                    // fingerprint confirms the rollback restored every pipe and connection.
                    selected = session.Pipes.Select(doc.GetElement).ToList();
                    if (PipeFingerprint(selected) != session.PipeFingerprint) throw new InvalidOperationException("Pipe connections changed during preview. Undo the last model change and review the run.");
                    if (final != null || !tighter) break;
                }
                if (final == null) throw new InvalidOperationException(failure);
                // Freezes the settings with the buffer that succeeded, so Accept rebuilds with the
                // same buffer rather than the saved one.
                session.Settings = Clone(settings);

                // Hashes the meshes from the rolled-back build. Accept requires its rebuilt and
                // committed geometry to produce the same hash.
                session.GeometryFingerprint = GeometryFingerprint(final.Meshes);
                session.RackCount = final.Count;
                session.RodsAttached = final.Attached;
                session.Ghost = new ClashGhostPreview();
                // The session is published before the ghost is shown, so if showing fails, the
                // catch's Invalidate releases it.
                _session = session;

                // Merges every mesh into one vertex list and one index list. Each mesh's indices
                // are shifted by the number of vertices already added. For example, if the first
                // mesh has 8 vertices, the second mesh's index 0 becomes 8.
                var points = new List<XYZ>(); var indices = new List<int>();
                // After rollback the moved pipes are back in their original places in the model.
                // Their bodies and insulation are therefore translated by each recorded move so
                // the ghost shows the proposed positions.
                using (FabricationPipeInsulationProof.ReadOnly(doc))
                    foreach (ClashMesh mesh in final.Meshes.Concat(selected.Where(pipe => session.Moves.ContainsKey(pipe.UniqueId)).SelectMany(pipe => PipeBodies(doc, pipe).SelectMany(part => TrapezeSupportGeometry.Extract(part, null, null, true)).Select(m => TranslateMesh(m, session.Moves[pipe.UniqueId])))))
                    {
                        int offset = points.Count;
                        for (int i = 0; i < mesh.VertexCount; i++) { FentaRel.Services.Clash.Core.Vec3 p = mesh.GetVertex(i); points.Add(new XYZ(p.X, p.Y, p.Z)); }
                        indices.AddRange(mesh.Indices.Select(i => i + offset));
                    }
                // If Show fails, its error is read before the ghost is disposed, because disposing
                // may discard that error.
                if (!session.Ghost.Show(ui, points, indices, XYZ.Zero))
                {
                    string error = session.Ghost.Error; session.Ghost.Dispose();
                    throw new InvalidOperationException(error);
                }
                // Application is recorded only here, so Release unsubscribes only sessions that
                // actually subscribed below.
                session.Application = doc.Application;
                _session = session;
                session.Application.DocumentChanged += OnDocumentChanged;
                // Lengths are reported in inches. For a move of (0.3, 0.4, 0.25) feet, the reply
                // gives a vertical move of 3 inches and a horizontal move of 6 inches, since the
                // XY length is 0.5 feet. geometryVerification and fullSolidContainmentAvailable
                // depend on whether any mesh is a native surface rather than a closed solid.
                return new JObject
                {
                    ["ok"] = true,
                    ["sessionId"] = session.Id,
                    ["rackCount"] = final.Count,
                    ["pipeCount"] = selected.Count,
                    ["sourceCount"] = nwc.SourceCount,
                    ["widthFeet"] = final.Width,
                    ["documentName"] = doc.Title,
                    ["standardName"] = settings.Rules[0].Name,
                    ["movedPipeCount"] = session.Moves.Count,
                    ["anchorElementId"] = session.AnchorId,
                    ["bearingBottomFeet"] = session.BearingBottom,
                    ["attachedToStructure"] = final.Attached,
                    ["coverageNote"] = session.CoverageNote,
                    ["geometryVerification"] = final.Meshes.Any(NativeRackSurfaces.IsSurface) ? "actual-native-surfaces-and-measured-analytic-rods" : "closed-native-solids",
                    ["fullSolidContainmentAvailable"] = !final.Meshes.Any(NativeRackSurfaces.IsSurface),
                    ["moves"] = new JArray(selected.Where(pipe => session.Moves.ContainsKey(pipe.UniqueId)).Select(pipe => new JObject
                    {
                        ["elementId"] = pipe.Id.Value,
                        ["verticalMoveInches"] = session.Moves[pipe.UniqueId].Z * 12.0,
                        ["horizontalMoveInches"] = new XYZ(session.Moves[pipe.UniqueId].X, session.Moves[pipe.UniqueId].Y, 0).GetLength() * 12.0
                    })),
                    ["message"] = "Ghost preview in " + doc.Title + " using " +
                        (string.IsNullOrWhiteSpace(settings.Rules[0].Name) ? settings.Rules[0].StrutName : settings.Rules[0].Name) + ". " +
                        (session.Moves.Count == 0 ? "Pipe positions stay fixed. " : session.Moves.Count + " pipe(s) move using the saved spacing/bottom settings; ghost pipes show the proposed positions. ") +
                        (final.Attached ? "Rods attach to verified structure. " : "Freestanding rods are UNATTACHED to structure. ") +
                        (settings.Rules[0].UseSeparateClamps ? "Separate clamps are modeled. " : "Rack only: pipe clamps are not modeled. ") + session.CoverageNote + " Review the common bearing plane and supports, then accept."
                };
            }
            catch (RegenerationFailedException) { Invalidate(); throw; }
            catch (RackRollbackException) { Invalidate(); throw; }
            catch (Autodesk.Revit.Exceptions.OperationCanceledException) { return Failure("Pipe selection cancelled."); }
            catch (Exception ex) { Invalidate(); return Failure(ex.Message); }
        }

        /// <summary>
        /// Accept is single use. It checks the session, the ghost and the lifetime, then clears
        /// _session before any model work, so a second call fails. The finally block releases the
        /// ghost and the handler whatever the outcome, and every exception is returned as a Failure
        /// reply rather than rethrown.
        /// </summary>
        public static JObject Accept(UIDocument ui, JObject request)
        {
            Session s = _session;
            string error = SessionError(ui, request, s);
            if (error != null) return Failure(error);
            if (!s.Ghost.HasRendered || !s.Ghost.IsVisible) return Failure(s.Ghost.Error ?? "Wait for the ghost to appear in the original 3D view before accepting.");
            // TryConsume may refuse, for example on a wrong id or a dirty lifetime; the session is
            // then invalidated.
            if (!s.Lifetime.TryConsume(ui.Document, (string)request?["sessionId"], DateTime.UtcNow, out error)) { Invalidate(); return Failure(error); }
            _session = null;
            try
            {
                Document doc = ui.Document;
                // Compares a fresh serialization of the full config with the one captured at
                // preview time.
                if (JsonConvert.SerializeObject(PipeRackSettingsBetaCommand.LoadConfig(doc)) != s.SettingsFingerprint) throw new InvalidOperationException("Rack settings changed. Preview the shared trapezes again.");
                var pipes = s.Pipes.Select(doc.GetElement).ToList();
                // Uses the fingerprint from before any moves, because nothing has been placed yet.
                if (PipeFingerprint(pipes) != s.PipeFingerprint) throw new InvalidOperationException("The pipes or their connections changed. Preview again.");
                error = s.Nwc.ValidateCurrent(doc);
                if (error != null) throw new InvalidOperationException(error);

                Assembly final;
                // The inner transaction commits the placement and membership. The group is
                // assimilated only after the checks that follow the commit, and any failure rolls
                // the whole group back, undoing the committed work.
                using (var group = new TransactionGroup(doc, "Accept shared trapezes"))
                {
                    if (group.Start() != TransactionStatus.Started) throw new InvalidOperationException("Cannot start support acceptance.");
                    try
                    {
                        using (var tx = new Transaction(doc, "Place reviewed trapezes"))
                        {
                            StartTransaction(tx);
                            try
                            {
                                final = BuildAndValidate(doc, pipes, s);
                                // The rebuild must reproduce the preview's rack count, its rod
                                // attachment and its geometry hash exactly.
                                if (final.Count != s.RackCount || final.Attached != s.RodsAttached || GeometryFingerprint(final.Meshes) != s.GeometryFingerprint) throw new InvalidOperationException("The placed support differs from its ghost. Preview again before accepting.");
                                // Membership is written inside the same transaction as the
                                // supports, so both are kept or rolled back together.
                                TrapezeMembership.Write(doc, final.Ids, s.Pipes, s.Settings.Rules[0].UseSeparateClamps);
                                if (tx.Commit() != TransactionStatus.Committed) throw new InvalidOperationException("Revit rejected the support placement; nothing was accepted.");
                            }
                            catch
                            {
                                // Rolls back only if the transaction is still started; a failed
                                // commit has already ended it.
                                if (tx.GetStatus() == TransactionStatus.Started) RollBackTransaction(tx, "support acceptance");
                                throw;
                            }
                        }
                        // After the commit, the pipes must match the fingerprint that includes the
                        // planned moves, not the original one.
                        pipes = s.Pipes.Select(doc.GetElement).ToList();
                        if (PipeFingerprint(pipes) != s.ExpectedPipeFingerprint) throw new InvalidOperationException("Revit changed a pipe or connection outside the reviewed layout during placement. The supports were rolled back.");
                        error = s.Nwc.ValidateCurrent(doc);
                        if (error != null) throw new InvalidOperationException(error);
                        // Validates again after the commit. This recomputes the meshes, anchors
                        // and width on the existing assembly, so the geometry hash is compared
                        // once more below.
                        ValidateAssembly(doc, pipes, s, final);
                        if (final.Attached != s.RodsAttached || GeometryFingerprint(final.Meshes) != s.GeometryFingerprint) throw new InvalidOperationException("Revit changed the support after placement. The assembly was rolled back.");
                        if (group.Assimilate() != TransactionStatus.Committed) throw new InvalidOperationException("Revit could not retain the accepted trapezes.");
                    }
                    catch
                    {
                        // If the group cannot be rolled back, this new exception replaces the
                        // original one.
                        if (group.GetStatus() == TransactionStatus.Started && group.RollBack() != TransactionStatus.RolledBack) throw new InvalidOperationException("Revit could not roll back support acceptance.");
                        throw;
                    }
                }
                return new JObject { ["ok"] = true, ["placed"] = final.Count };
            }
            catch (Exception ex) { return Failure(ex.Message); }
            finally { Release(s); }
        }

        /// <summary>
        /// The caller owns the transaction. A rack count of zero or less, or any diagnostic text,
        /// counts as failure. Regeneration happens both before and after rod attachment, so rod
        /// positions are current when ValidateAssembly measures them.
        /// </summary>
        private static Assembly BuildAndValidate(Document doc, IList<Element> pipes, Session session)
        {
            var service = new PipeRackService(doc, session.Settings) { BindOutputParameters = false, ReviewedLayout = true, ReviewedRodClearanceFeet = session.Clearance };
            int count = service.BuildOne(pipes);
            if (count <= 0 || !string.IsNullOrWhiteSpace(service.LastDiagnostic)) throw new InvalidOperationException(service.LastDiagnostic ?? "The selected standard did not create a complete shared trapeze.");
            doc.Regenerate();
            var assembly = new Assembly { Count = count, Ids = service.LastPlacedElementIds.Distinct().ToList() };
            if (session.Settings.AttachRodsToStructure)
            foreach (FabricationPart strut in assembly.Ids.Select(doc.GetElement).OfType<FabricationPart>().Where(part => StrutHangerAdjuster.IsStrutHanger(part)))
            {
                using (FabricationRodInfo rodInfo = strut.GetRodInfo())
                {
                    // Each strut hanger must report exactly two rods.
                    if (rodInfo == null || rodInfo.RodCount != 2) throw new InvalidOperationException("The trapeze has no verifiable pair of rods.");
                    rodInfo.CanRodsBeHosted = true;
                    // A Revit InvalidOperationException from attaching is ignored. Whether the
                    // rods are actually attached is measured later through IsAttachedToStructure.
                    try { rodInfo.AttachToStructure(); } catch (RegenerationFailedException) { throw; } catch (Autodesk.Revit.Exceptions.InvalidOperationException) { }
                }
            }
            doc.Regenerate();
            ValidateAssembly(doc, pipes, session, assembly);
            return assembly;
        }
        /// <summary>
        /// Recomputes the meshes, anchors and width from scratch on each call and fills in
        /// session.CoverageNote. It throws InvalidOperationException for most failures, but a plain
        /// clearance conflict throws TrapezeClearanceException, which Preview retries.
        /// </summary>
        private static void ValidateAssembly(Document doc, IList<Element> pipes, Session session, Assembly assembly)
        {
            using (FabricationPipeInsulationProof.ReadOnly(doc))
            {
            int count = assembly.Count;
            assembly.Meshes.Clear(); assembly.Anchors.Clear(); assembly.Width = 0;
            bool separateClamps = session.Settings.Rules[0].UseSeparateClamps;
            // Expected component count is racks × (pipes + 1) with separate clamps, otherwise
            // racks alone. For example, 3 racks over 4 pipes with clamps gives 15 ids.
            if (assembly.Ids.Count != count * (separateClamps ? pipes.Count + 1 : 1)) throw new InvalidOperationException("The actual support components do not match the saved rack/clamp mode.");
            var support = assembly.Ids.Select(doc.GetElement).ToList();
            if (support.Any(part => part == null || !part.IsValidObject)) throw new InvalidOperationException("A required support component is missing.");
            var struts = support.OfType<FabricationPart>().Where(p => StrutHangerAdjuster.IsStrutHanger(p)).ToList();
            var shapes = support.Where(DirectShapeRackStorage.IsOwned).ToList();
            bool directShape = string.Equals(session.Settings.Rules[0].Source, "DirectShape", StringComparison.OrdinalIgnoreCase);
            // A DirectShape standard must give exactly one owned shape per rack and no struts. Any
            // other source must give one strut hanger per rack and no shapes.
            if (directShape ? shapes.Count != count || struts.Count != 0 : struts.Count != count || shapes.Count != 0) throw new InvalidOperationException("The complete support set does not match its saved native ITM or DirectShape source.");
            var verifiedShapes = shapes.Select(shape => DirectShapeRackGeometry.Verify(shape, pipes, session.Settings, session.Clearance, session.MaxWidth)).ToList();
            var connectors = Connectors(pipes[0]).Where(c => c.ConnectorType == ConnectorType.End).ToArray();
            XYZ direction = (connectors[1].Origin - connectors[0].Origin).Normalize();
            // Projects each pipe's ends onto the first pipe's direction to find the common
            // interval (free0 to free1). overlapTrimmed reports whether any pipe runs past that
            // interval.
            string coverage = TrapezeCoverage.CommonIntervalError(pipes.Select(pipe => { var ends = Connectors(pipe).Where(c => c.ConnectorType == ConnectorType.End).ToArray(); return (ends[0].Origin.DotProduct(direction), ends[1].Origin.DotProduct(direction)); }), out double free0, out double free1, out bool overlapTrimmed);
            if (coverage != null) throw new InvalidOperationException(coverage);
            // Station positions along the run are the shape origins and the midpoints between each
            // strut's two rod ends. StationError checks these positions against the interval and
            // the rule's maximum span.
            var stations = shapes.Select(shape => DirectShapeRackStorage.Point(DirectShapeRackStorage.Read(shape)["origin"]).DotProduct(direction)).ToList();
            foreach (FabricationPart part in struts)
                using (FabricationRodInfo rodInfo = part.GetRodInfo())
                {
                    if (rodInfo == null || rodInfo.RodCount != 2) throw new InvalidOperationException("A trapeze station cannot be measured.");
                    stations.Add(((rodInfo.GetRodEndPosition(0) + rodInfo.GetRodEndPosition(1)) * 0.5).DotProduct(direction));
                }
            string stationError = TrapezeCoverage.StationError(free0, free1, stations, session.Settings.Rules[0].MaxSpanFeet);
            if (stationError != null) throw new InvalidOperationException("Selected common overlap: " + stationError);
            // The note is reset on every call and stays null unless the overlap was trimmed. The
            // DirectShape text below is appended to whichever value results.
            session.CoverageNote = overlapTrimmed ? "Support coverage is verified only within the common overlap; outboard pipe portions remain unverified and need their separate support layout." : null;
            // All() over an empty list is true, so a strut-only assembly starts out attached and
            // is then ANDed with each strut's rod attachment.
            assembly.Attached = verifiedShapes.All(verified => verified.Attached);
            foreach (DirectShapeRackGeometry.Verified verified in verifiedShapes) { assembly.Width = Math.Max(assembly.Width, verified.Width); assembly.Anchors.AddRange(verified.Anchors); }
            if (directShape) session.CoverageNote += " Closed stock solids; pipe clamps and structural anchors are not modeled or approved. Rod contacts are measured geometric contacts only.";
            foreach (FabricationPart part in struts)
            {
                using (FabricationRodInfo rodInfo = part.GetRodInfo()) assembly.Attached &= rodInfo.IsAttachedToStructure;
                TrapezeSupportGeometry.VerifyMemberCoverage(part, pipes, session.Settings);
                TrapezeSupportGeometry.VerifyRodPipeClearance(part, pipes, session.Clearance);
                assembly.Anchors.AddRange(TrapezeSupportGeometry.VerifyRods(doc, part, session.Settings));
                FabricationRodInfo measured = part.GetRodInfo();
                XYZ rodSpan = measured.GetRodEndPosition(1) - measured.GetRodEndPosition(0);
                // Width is the horizontal distance between the rod ends plus both bearer
                // extensions. For example, rods 2 feet apart with 0.25-foot extensions give 2.5
                // feet, which must not exceed MaxWidth + 0.00001.
                double width = new XYZ(rodSpan.X, rodSpan.Y, 0).GetLength() + measured.GetBearerExtension(0) + measured.GetBearerExtension(1);
                if (!Finite(width) || width <= 0 || width > session.MaxWidth + 0.00001) throw new InvalidOperationException("The required trapeze exceeds the maximum allowed strut width.");
                assembly.Width = Math.Max(assembly.Width, width);
            }
            // Without separate clamps the loop runs over an empty list. With them, each pipe needs
            // exactly one clamp per rack, and each clamp must map to a different strut, so that
            // together they cover every strut.
            foreach (Element pipe in separateClamps ? pipes : (IList<Element>)new List<Element>())
            {
                // Clamps are found by an exact ordinal match of this tag against the Mark
                // parameter.
                string tag = "FentaRel|PipeRackClamp|" + pipe.UniqueId;
                var clampShapes = support.Where(part => string.Equals(part.get_Parameter(BuiltInParameter.ALL_MODEL_MARK)?.AsString(), tag, StringComparison.Ordinal)).ToList();
                if (clampShapes.Count != count) throw new InvalidOperationException("The complete set of clamps could not be verified for every supported pipe.");
                var usedStations = new HashSet<ElementId>();
                foreach (Element clampShape in clampShapes)
                    if (!usedStations.Add(TrapezeSupportGeometry.VerifyClampCoverage(clampShape, pipe, struts))) throw new InvalidOperationException("Two pipe clamps occupy the same trapeze station; the complete support layout could not be verified.");
                if (!usedStations.SetEquals(struts.Select(hanger => hanger.Id))) throw new InvalidOperationException("A supported pipe is missing its clamp at a trapeze station.");
            }
            // Every support part must yield at least one mesh, and every mesh must have triangles.
            foreach (Element part in support)
            {
                var meshes = TrapezeSupportGeometry.Extract(part, null, null, true).ToList();
                if (meshes.Count == 0 || meshes.Any(mesh => mesh == null || mesh.TriangleCount == 0)) throw new InvalidOperationException("A support component has no verifiable geometry.");
                assembly.Meshes.AddRange(meshes);
            }
            // A conflict involving unverified anchor contact fails outright. Any other conflict
            // throws the clearance exception that lets Preview retry with a wider buffer.
            foreach (ClashMesh mesh in assembly.Meshes)
            {
                var nwc = session.Nwc.CheckEnvelope(mesh, session.Clearance, assembly.Anchors);
                if (!nwc.IsClear)
                {
                    string reason = string.Join(" ", nwc.Conflicts.Take(3));
                    if (nwc.HasUnverifiedAnchorContact) throw new InvalidOperationException(reason);
                    throw new TrapezeClearanceException(reason);
                }
            }
            TrapezeSupportGeometry.VerifySupportedPipeContact(assembly.Meshes, pipes);
            TrapezeSupportGeometry.CheckNative(doc, assembly.Meshes, SupportedIds(doc, pipes), assembly.Ids, assembly.Anchors, session.Clearance);
            // These bodies come from the current model, where the build has already shifted the
            // pipes, so unlike the ghost they are not translated. They are checked with no anchor
            // exemptions.
            var movedMeshes = pipes.Where(pipe => session.Moves.ContainsKey(pipe.UniqueId)).SelectMany(pipe => PipeBodies(doc, pipe)).SelectMany(part => TrapezeSupportGeometry.Extract(part, null, null, true)).ToList();
            if (movedMeshes.Count > 0)
            {
                foreach (ClashMesh mesh in movedMeshes)
                {
                    var nwc = session.Nwc.CheckEnvelope(mesh, session.Clearance, new List<TrapezeSupportGeometry.Anchor>());
                    if (!nwc.IsClear) throw new InvalidOperationException("A proposed moved pipe or insulation clashes with coordination geometry: " + string.Join(" ", nwc.Conflicts.Take(3)));
                }
                TrapezeSupportGeometry.CheckNative(doc, movedMeshes, SupportedIds(doc, pipes), assembly.Ids, new List<TrapezeSupportGeometry.Anchor>(), session.Clearance);
            }
            // The final check requires the build to have moved each pipe by exactly its recorded
            // vector and changed nothing else.
            if (PipeFingerprint(pipes) != session.ExpectedPipeFingerprint) throw new InvalidOperationException("The proposed support changed a pipe or connection outside the reviewed layout and was rejected.");
            }
        }
        /// <summary>
        /// Returns null when the session is usable. The document is passed as null if the UI
        /// document is missing, invalid or throws on access. Any error from the lifetime also
        /// invalidates the session.
        /// </summary>
        private static string SessionError(UIDocument ui, JObject request, Session session)
        {
            string sessionId = (string)request?["sessionId"];
            if (session == null || session.Id != sessionId) return "This trapeze preview is no longer active. Preview again.";
            Document doc = null; try { if (ui != null && ui.Document?.IsValidObject == true) doc = ui.Document; } catch { }
            string reason = session.Lifetime.Error(doc, sessionId, DateTime.UtcNow);
            if (reason != null) Invalidate();
            return reason;
        }
        /// <summary>
        /// Enforces the preconditions for one review. There must be 2 to 24 pipes. The rule source
        /// must be DirectShape, Palette or ITM, with a strut name unless the source is DirectShape.
        /// Support spacing must be at least 0.5 feet.
        /// </summary>
        private static void ValidatePipes(IList<Element> pipes, PipeRackRule rule, bool alignBottoms)
        {
            if (rule == null) throw new InvalidOperationException("The selected rack standard is unavailable.");
            if (pipes.Count < 2 || pipes.Count > 24) throw new InvalidOperationException("Select between 2 and 24 pipes for one shared rack review.");
            bool directShape = string.Equals(rule.Source, "DirectShape", StringComparison.OrdinalIgnoreCase);
            if (!directShape && !string.Equals(rule.Source, "Palette", StringComparison.OrdinalIgnoreCase) && !string.Equals(rule.Source, "ITM", StringComparison.OrdinalIgnoreCase)) throw new InvalidOperationException("Coordinated trapezes currently require a Palette fabrication standard with measurable rods.");
            // A DirectShape rule needs a known recipe and cannot be combined with separate clamps.
            if (directShape) { DirectShapeRackRecipe.Require(rule.DirectShapeRecipeId); if (rule.UseSeparateClamps) throw new InvalidOperationException("The DirectShape stock recipe is rack-only; pipe clamps are not modeled. Choose that explicit saved mode or an ITM/RFA clamp standard."); }
            if ((!directShape && string.IsNullOrWhiteSpace(rule.StrutName)) || (rule.UseSeparateClamps && string.IsNullOrWhiteSpace(rule.ClampName))) throw new InvalidOperationException("Save a trapeze standard with a strut and, when enabled, separate per-pipe clamps.");
            if (!Finite(rule.MaxSpanFeet) || rule.MaxSpanFeet < 0.5) throw new InvalidOperationException("The standard needs valid support spacing.");
            XYZ direction = null; var bottoms = new List<double>(); var centres = new List<XYZ>();
            foreach (Element pipe in pipes)
            {
                var ends = Connectors(pipe).Where(c => c.ConnectorType == ConnectorType.End).ToList();
                if (ends.Count != 2) throw new InvalidOperationException("Select straight pipes with two verifiable ends.");
                var d = ends[1].Origin - ends[0].Origin;
                // A pipe counts as horizontal only if the Z component of its unit direction is
                // within 1e-5 of zero.
                if (d.GetLength() < 1e-6 || Math.Abs(d.Normalize().Z) > 1e-5) throw new InvalidOperationException("This shared-trapeze review supports horizontal pipes. Sloped runs need a dedicated support detail.");
                XYZ axis = d.Normalize(); direction = direction ?? axis;
                // Pipes count as parallel when the absolute dot product is at least 0.99999, so
                // pipes drawn in opposite directions still qualify.
                if (Math.Abs(axis.DotProduct(direction)) < 0.99999) throw new InvalidOperationException("Select parallel pipes for one shared trapeze group.");
                // Radius is in feet, so × 24 gives the diameter in inches; a 0.25-foot radius
                // gives 6. The value is used only to check that a size was measured.
                double diameter = ends[0].Radius * 24.0; if (!Finite(diameter) || diameter <= 0) throw new InvalidOperationException("A pipe diameter could not be measured.");
                double insulation = TrapezeInsulation.Thickness(pipe);
                if (!Finite(insulation) || insulation < 0) throw new InvalidOperationException("Pipe insulation could not be measured.");
                // The bearing bottom is the end's elevation minus half the outside diameter minus
                // the insulation thickness.
                bottoms.Add(ends[0].Origin.Z - RackPipeEnvelope.OutsideDiameter(pipe) * 0.5 - insulation);
                centres.Add(ends[0].Origin);
            }
            // Without bottom alignment, the insulated bottoms must agree within 1/8 inch, which is
            // about 0.0104 feet.
            if (!alignBottoms && bottoms.Max() - bottoms.Min() > 0.125 / 12.0) throw new InvalidOperationException("The insulated pipe bottoms need to share a bearing elevation (within 1/8 inch). Enable Align pipe bottoms in Rack Settings, save, then preview the proposed layout.");
            string overlapError = TrapezeCoverage.CommonIntervalError(pipes.Select(pipe => { var ends = Connectors(pipe).Where(c => c.ConnectorType == ConnectorType.End).ToArray(); return (ends[0].Origin.DotProduct(direction), ends[1].Origin.DotProduct(direction)); }), out _, out _, out _);
            if (overlapError != null) throw new InvalidOperationException(overlapError);
        }
        /// <summary>
        /// Reads connectors from a fabrication part, an MEP curve or a family instance's MEP model;
        /// any other element throws.
        /// </summary>
        private static IEnumerable<Connector> Connectors(Element element)
        {
            ConnectorManager manager = (element as FabricationPart)?.ConnectorManager ?? (element as MEPCurve)?.ConnectorManager ?? ((element as FamilyInstance)?.MEPModel?.ConnectorManager);
            if (manager == null) throw new InvalidOperationException("Pipe connector data is unavailable.");
            return manager.Connectors.Cast<Connector>();
        }
        /// <summary>
        /// Gathers the pipes and every element joined to one of their end connectors. For each
        /// element it records its envelope (if pipe-like), each end connector and three curve
        /// points, then hashes the sorted rows. A move shifts only the element stored under that
        /// UniqueId, so neighbours are fingerprinted where they are.
        /// </summary>
        internal static string PipeFingerprint(IEnumerable<Element> pipes, IReadOnlyDictionary<string, XYZ> moves = null)
        {
            var related = new Dictionary<string, Element>(StringComparer.Ordinal);
            foreach (Element pipe in pipes)
            {
                if (pipe == null || !pipe.IsValidObject) throw new InvalidOperationException("A selected pipe no longer exists.");
                related[pipe.UniqueId] = pipe;
                foreach (var c in Connectors(pipe).Where(c => c.ConnectorType == ConnectorType.End))
                    foreach (Connector owner in c.AllRefs)
                        if (owner.Owner != null && owner.ConnectorType == ConnectorType.End && c.IsConnectedTo(owner)) related[owner.Owner.UniqueId] = owner.Owner;
            }
            var rows = new List<string>();
            foreach (var owner in related.Values)
            {
                XYZ move = moves != null && moves.TryGetValue(owner.UniqueId, out XYZ q) ? q : XYZ.Zero;
                if (FentaRel.Commands.PipeRackFilters.IsPipeLike(owner)) rows.Add(owner.UniqueId + ":envelope:" + RackPipeEnvelope.OutsideDiameter(owner).ToString("R", System.Globalization.CultureInfo.InvariantCulture) + ":" + TrapezeInsulation.Thickness(owner).ToString("R", System.Globalization.CultureInfo.InvariantCulture));
                foreach (Connector c in Connectors(owner).Where(c => c.ConnectorType == ConnectorType.End))
                {
                    // Links are sorted so that connector enumeration order does not change the
                    // hash.
                    string[] linked = c.AllRefs.Cast<Connector>().Where(o => o.Owner != null && o.Owner.Id != owner.Id && o.ConnectorType == ConnectorType.End && c.IsConnectedTo(o)).Select(o => o.Owner.UniqueId + ":" + o.Id.ToString()).OrderBy(s => s, StringComparer.Ordinal).ToArray();
                    // A connector that reports connected but has no verifiable end link fails the
                    // fingerprint instead of hashing it as free.
                    if (c.IsConnected && linked.Length == 0) throw new InvalidOperationException("An existing pipe joint could not be verified.");
                    var t = c.CoordinateSystem;
                    // Round connectors record their radius; other shapes record width and height.
                    string extent = c.Shape == ConnectorProfileType.Round ? c.Radius.ToString("R", System.Globalization.CultureInfo.InvariantCulture) : c.Width.ToString("R", System.Globalization.CultureInfo.InvariantCulture) + "," + c.Height.ToString("R", System.Globalization.CultureInfo.InvariantCulture);
                    rows.Add(owner.UniqueId + ":" + c.Id.ToString() + ":" + c.Shape + ":" + c.Domain + ":" + extent + ":" + Point(c.Origin + move) + ":direction:" + Point(t?.BasisZ) + ":roll:" + Point(t?.BasisX) + ":" + string.Join(",", linked));
                }
                // Samples the curve at normalized parameters 0, 0.5 and 1, each shifted by the
                // element's move.
                if (owner.Location is LocationCurve curve) for (int i = 0; i < 3; i++) rows.Add(owner.UniqueId + ":curve:" + i + ":" + Point(curve.Curve.Evaluate(i * 0.5, true) + move));
            }
            return Hash(rows);
        }
        /// <summary>
        /// Lists each pipe's UniqueId followed by its native insulation's UniqueIds. Insulation ids
        /// that no longer resolve to an element are skipped.
        /// </summary>
        internal static List<string> SupportedIds(Document doc, IEnumerable<Element> pipes)
        {
            using (FabricationPipeInsulationProof.ReadOnly(doc))
            {
            var result = new List<string>();
            foreach (Element pipe in pipes)
            {
                result.Add(pipe.UniqueId);
                result.AddRange(TrapezeInsulation.NativeIds(pipe).Select(id => doc.GetElement(id)?.UniqueId).Where(s => s != null));
            }
            return result;
            }
        }
        /// <summary>
        /// The midpoint of the two end connector origins.
        /// </summary>
        private static XYZ PipeCentre(Element pipe) { var ends = Connectors(pipe).Where(c => c.ConnectorType == ConnectorType.End).ToArray(); return (ends[0].Origin + ends[1].Origin) * 0.5; }
        /// <summary>
        /// Yields the pipe, then each native insulation element, and throws if an insulation
        /// element no longer exists.
        /// </summary>
        private static IEnumerable<Element> PipeBodies(Document doc, Element pipe)
        {
            yield return pipe;
            foreach (var id in TrapezeInsulation.NativeIds(pipe)) yield return doc.GetElement(id) ?? throw new InvalidOperationException("A moved insulation wrapper disappeared.");
        }
        /// <summary>
        /// Builds a new mesh with every vertex shifted by the move, keeping the original indices
        /// and mesh metadata.
        /// </summary>
        private static ClashMesh TranslateMesh(ClashMesh mesh, XYZ move)
        {
            var vertices = new double[mesh.VertexCount * 3];
            for (int i = 0; i < mesh.VertexCount; i++) { FentaRel.Services.Clash.Core.Vec3 p = mesh.GetVertex(i); vertices[i * 3] = p.X + move.X; vertices[i * 3 + 1] = p.Y + move.Y; vertices[i * 3 + 2] = p.Z + move.Z; }
            return ClashMesh.Create(mesh.Key, mesh.Source, mesh.Category, vertices, mesh.Indices, mesh.IsClosedHint, mesh.IsProxy, mesh.SolidCount);
        }
        /// <summary>
        /// Each triangle's three rounded vertices are sorted, so vertex order and winding do not
        /// affect the hash. Hash then sorts the triangles, so mesh and triangle order do not
        /// either.
        /// </summary>
        private static string GeometryFingerprint(IEnumerable<ClashMesh> meshes)
        {
            var triangles = new List<string>();
            foreach (ClashMesh mesh in meshes) for (int i = 0; i < mesh.TriangleCount; i++) { mesh.GetTriangle(i, out var a, out var b, out var c); triangles.Add(string.Join(";", new[] { Point(new XYZ(a.X,a.Y,a.Z)), Point(new XYZ(b.X,b.Y,b.Z)), Point(new XYZ(c.X,c.Y,c.Z)) }.OrderBy(s => s, StringComparer.Ordinal))); }
            return Hash(triangles);
        }
        /// <summary>
        /// Rounds to 5 decimals, so 1.234567 becomes "1.23457". Negative zero is normalized, so
        /// -0.000001 gives "0.00000" rather than "-0.00000". Null or non-finite coordinates throw.
        /// </summary>
        private static string Point(XYZ p)
        {
            if (p == null || !Finite(p.X) || !Finite(p.Y) || !Finite(p.Z)) throw new InvalidOperationException("Model geometry could not be verified.");
            return string.Join(",", new[] { p.X, p.Y, p.Z }.Select(v => { double r = Math.Round(v, 5); return (r == 0 ? 0d : r).ToString("F5", System.Globalization.CultureInfo.InvariantCulture); }));
        }
        /// <summary>
        /// Rows are sorted ordinally and joined with newlines, hashed with SHA-256 over UTF-8, and
        /// returned as uppercase hex without dashes.
        /// </summary>
        private static string Hash(IEnumerable<string> rows)
        {
            using (var sha = System.Security.Cryptography.SHA256.Create()) return BitConverter.ToString(sha.ComputeHash(System.Text.Encoding.UTF8.GetBytes(string.Join("\n", rows.OrderBy(s => s, StringComparer.Ordinal))))).Replace("-", "");
        }
        private static bool Finite(double value) { return !double.IsInfinity(value) && !double.IsNaN(value); }
        /// <summary>
        /// A deep copy made by a JSON round trip. Replace makes collections replace any defaults
        /// built by the constructor instead of being appended to them.
        /// </summary>
        private static PipeRackSettings Clone(PipeRackSettings settings)
        {
            return JsonConvert.DeserializeObject<PipeRackSettings>(JsonConvert.SerializeObject(settings), new JsonSerializerSettings { ObjectCreationHandling = ObjectCreationHandling.Replace });
        }
        /// <summary>
        /// Every failure reply carries ok and canAccept as false along with the message.
        /// </summary>
        private static JObject Failure(string message) { return new JObject { ["ok"] = false, ["canAccept"] = false, ["error"] = message }; }
        /// <summary>
        /// With this preprocessor, any error-severity failure rolls the transaction back, while
        /// warnings alone let it continue.
        /// </summary>
        private static void StartTransaction(Transaction transaction)
        {
            if (transaction.Start() != TransactionStatus.Started) throw new InvalidOperationException("Cannot start the support operation.");
            var options = transaction.GetFailureHandlingOptions().SetFailuresPreprocessor(new RollBackErrors()).SetClearAfterRollback(true).SetForcedModalHandling(true);
            transaction.SetFailureHandlingOptions(options);
        }
        /// <summary>
        /// A transaction that is still started is rolled back. One that is already rolled back is
        /// accepted, and any other status, such as committed, throws.
        /// </summary>
        private static void RollBackTransaction(Transaction transaction, string operation)
        {
            var status = transaction.GetStatus();
            if (status == TransactionStatus.Started) status = transaction.RollBack();
            if (status != TransactionStatus.RolledBack) throw new InvalidOperationException("Revit could not roll back the " + operation + ".");
        }
        /// <summary>
        /// Id comes from the lifetime. PipeFingerprint describes the pipes before moves and
        /// ExpectedPipeFingerprint after them. Clearance is in feet and MaxWidth in feet. Moves is
        /// keyed by pipe UniqueId.
        /// </summary>
        private sealed class Session { public string Id { get { return Lifetime.Id; } } public TrapezeReviewLifetime Lifetime; public Document Document; public string[] Pipes; public string PipeFingerprint, ExpectedPipeFingerprint, SettingsFingerprint, GeometryFingerprint; public long AnchorId; public double BearingBottom; public string CoverageNote; public bool RodsAttached; public Dictionary<string, XYZ> Moves = new Dictionary<string, XYZ>(); public PipeRackSettings Settings; public double Clearance, MaxWidth; public int RackCount; public TrapezeNwcObstacles.Snapshot Nwc; public ClashGhostPreview Ghost; public Autodesk.Revit.ApplicationServices.Application Application; }
        /// <summary>
        /// Count is the number of racks built. Ids holds the distinct placed elements.
        /// ValidateAssembly rebuilds Width, Meshes and Anchors on each pass.
        /// </summary>
        private sealed class Assembly { public int Count; public double Width; public bool Attached; public List<ElementId> Ids = new List<ElementId>(); public List<ClashMesh> Meshes = new List<ClashMesh>(); public List<TrapezeSupportGeometry.Anchor> Anchors = new List<TrapezeSupportGeometry.Anchor>(); }
        /// <summary>
        /// Element filtering uses the same pipe test as the pre-selection path. References are not
        /// filtered further.
        /// </summary>
        private sealed class SelectedPipeFilter : ISelectionFilter
        {
            public bool AllowElement(Element element) { return RackSelectedPipeClassifier.IsPipe(element); }
            public bool AllowReference(Reference reference, XYZ point) { return true; }
        }
        /// <summary>
        /// Any error-severity message makes Revit roll back; warnings alone let the transaction
        /// proceed.
        /// </summary>
        private sealed class RollBackErrors : IFailuresPreprocessor
        {
            public FailureProcessingResult PreprocessFailures(FailuresAccessor failures) { if (!failures.GetFailureMessages().Any(m => m.GetSeverity() == FailureSeverity.Error)) return FailureProcessingResult.Continue; return FailureProcessingResult.ProceedWithRollBack; }
        }
    }
}
