/*
 * Places parallel rows of fabrication straights along picked spine strokes in a Revit document. It
 * joins each row's turns with elbow chains, couples consecutive parts, tags everything with one
 * rack id, and then adds either per-pipe hangers or shared rack supports. Place checks every row,
 * opens one transaction and feeds each pair of stroke points to SpawnSegment. SpawnSegment runs
 * SpawnSegmentCore inside a subtransaction and restores SpawnState and PlaceResult from snapshots
 * when that subtransaction fails. SpawnState carries each row's last part, travel direction and
 * centerline elevation from one leg to the next, so legs can be added one call at a time before
 * FinalizeHangers runs once inside the RouteAutoHangerScope. After each Regenerate, every
 * geometric step re-reads connectors by id and throws when a position or direction drifted, so the
 * enclosing subtransaction undoes the partial work.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.ExtensibleStorage;
using FentaRel.Services.Clash.Core;
using Newtonsoft.Json;

namespace FentaRel.Services.Electrical
{
 public class MultiSystemRouter
 {
 readonly Document _doc;
 /// <summary>
 /// Schema name and field name that StampRackIds uses to write the route's rack id into extensible
 /// storage. The schema is looked up by RACK_SCHEMA_GUID first, so it is built at most once per
 /// document.
 /// </summary>
 const string RACK_SCHEMA_NAME ="FentaRelFabRackTag";
 const string RACK_FIELD_NAME ="RackId";
 static readonly Guid RACK_SCHEMA_GUID = new("c0a4f2d6-8c1b-4e7f-9a31-7e5c2f4d6b1a");

 /// <summary>
 /// One parallel row of the rack. It names the service, palette and button that create the row's
 /// straight, and the size text. OffsetFt is the lateral shift in feet from the spine:
 /// PlaceOneSegment uses the normal (-u.Y, u.X), so positive values lie to the left of travel.
 /// ElevationFt is a centerline height, or a bottom height when Place is called with bottomAlign.
 /// </summary>
 public class RowSpec
 {
 public int FabServiceId { get; set; }
 public int PipePaletteIdx { get; set; }
 public int PipeButtonIdx { get; set; }
 public string ProductEntry { get; set; }
 public double OffsetFt { get; set; }
 public double ElevationFt { get; set; }
 }

 // Optional: auto-drop a hanger / strut on every completed straight pipe segment.
 public class HangerSpec
 {
 public int? RackRuleIndex { get; set; }
 public string RackRuleName { get; set; }
 public string RackStrutName { get; set; }
 public string RackRuleSnapshotJson { get; set; }
 /// <summary>
 /// Filled once by CaptureRouteSupportSettings with the whole rack settings JSON. Each deferred
 /// host copies it, and FinalizeConfiguredSupports refuses to build racks when the current settings
 /// serialize differently.
 /// </summary>
 internal string FrozenRackSettingsJson { get; set; }
 public int? FabServiceId { get; set; }
 public int? PaletteIdx { get; set; }
 public int? ButtonIdx { get; set; }
 /// <summary>
 /// True only when service, palette and button are all set. Hanger choice itself is resolved
 /// through FabricationButtonCatalog.GetRoutingHangerChoice, which also handles partial selections.
 /// </summary>
 public bool IsConfigured => FabServiceId.HasValue && PaletteIdx.HasValue && ButtonIdx.HasValue;
 /// <summary>
 /// Normalized through RouteSupportPlan.Mode. The code here branches on "legacy", "shared-rack" and
 /// "hanger-settings".
 /// </summary>
 public string SupportMode { get; set; } = "legacy";
 /// <summary>
 /// Defaults to 0.5 / 3 = 1/6 ft, which is 2 inches. It is handed unchanged to the rack builder at
 /// each station.
 /// </summary>
 public double RodClearanceFt { get; set; } = 0.5 / 3d;
 public double MaximumRackWidthFt { get; set; } = 30d;
 /// <summary>
 /// In legacy mode a span of zero or less means no hanger host is recorded for the pipe at all (see
 /// SpawnSegmentCore). Other modes record hosts regardless of this value.
 /// </summary>
 public double SpanFt { get; set; } = 10.0;
 public double FirstOffsetFt { get; set; } = 1.0;
 }

 public MultiSystemRouter(Document doc) { _doc = doc; }

 /// <summary>
 /// Builds a whole route in one transaction. Any failed leg, coupling or support step rolls back
 /// everything placed by this call and returns a result with only RackId and Error set. A
 /// RegenerationFailedException is rethrown instead of being reported.
 /// </summary>
 public PlaceResult Place(IList<List<XYZ>> spineStrokes, IList<RowSpec> rows, ElementId levelId, HangerSpec hangerSpec, bool bottomAlign)
 {
 // The rack id uses the "N" format, 32 hex digits without hyphens. The same id is copied into
 // SpawnState so that every stamp and the returned result agree.
 var result = new PlaceResult { RackId = Guid.NewGuid().ToString("N") };
 // These early returns happen before any transaction exists, so nothing needs rolling back.
 if (spineStrokes == null || spineStrokes.Count ==0)
 { result.Error = "No spine — pick a path first."; return result; }
 if (rows == null || rows.Count ==0)
 { result.Error = "No rows configured."; return result; }

 // Check every row's service and button before any part is created.
 var fabCfg = FabricationConfiguration.GetFabricationConfiguration(_doc);
 if (fabCfg == null)
 { result.Error = "No fabrication configuration in this project."; return result; }
 IList<FabricationService> svcs;
 // If the service list cannot be read, an empty list is used instead. Every row then fails with
 // "not loaded" rather than the whole call throwing. RegenerationFailedException is excluded by
 // the filter throughout this file so that it always propagates.
 try { svcs = fabCfg.GetAllLoadedServices(); }
 catch (Exception ex) when (ex is not Autodesk.Revit.Exceptions.RegenerationFailedException) { svcs = new List<FabricationService>(); }
 // Validation covers every row before any element is created. A stale service id or palette/button
 // pair therefore aborts without partial geometry.
 foreach (var row in rows)
 {
 if (row == null)
 { result.Error = "A route row is missing its configuration."; return result; }
 var rowSvc = svcs.FirstOrDefault(s => s.ServiceId == row.FabServiceId);
 if (rowSvc == null)
 { result.Error = $"Service id {row.FabServiceId} is not loaded."; return result; }
 FabricationServiceButton b = null;
 try { b = rowSvc.GetButton(row.PipePaletteIdx, row.PipeButtonIdx); }
 catch (Exception ex) when (ex is not Autodesk.Revit.Exceptions.RegenerationFailedException) { }
 if (b == null)
 { result.Error = $"Button {row.PipePaletteIdx}/{row.PipeButtonIdx} was not found in service {rowSvc.Name}."; return result; }
 }

 // A fresh state is created for each Place call. Elevations, button caches and pending hangers do
 // not leak between calls.
 var st = new SpawnState { RackId = result.RackId };

 // The scope is entered before the transaction is created, so it is disposed after it. It
 // therefore stays active through FinalizeHangers and Commit, and FinalizeHangers requires it to
 // be active.
 using (RouteAutoHangerScope.Enter(_doc))
 using (var txn = new Transaction(_doc, "FentaRel — Place fab rack"))
 {
 if (txn.Start() != TransactionStatus.Started)
 throw new InvalidOperationException("Could not start routing.");
 // Applied to the transaction right after it starts and before any part exists, so it covers every
 // subtransaction opened inside it.
 RoutingFailurePreprocessor.Apply(txn);
 try
 {
 foreach (var stroke in spineStrokes)
 {
 // Strokes with fewer than two points have no leg and are skipped silently. If all strokes are
 // skipped, the PipesPlaced check below fails the call.
 if (stroke == null || stroke.Count <2) continue;
 // Clearing the anchors makes a new stroke start unjoined: it gets no corner chain and no coupling
 // to the previous stroke's ends. CenterlineZByRow is kept, so each row keeps the elevation fixed
 // on its first leg.
 st.LastPartByRow.Clear();
 st.LastDirByRow.Clear();
 // Each consecutive point pair is one leg. A four-point stroke gives three SpawnSegment calls, and
 // each call can add a corner to the previous leg of the same stroke.
 for (int i =0; i < stroke.Count -1; i++)
 {
 // SpawnSegment rethrows its failures, so one bad leg reaches the catch below and discards the
 // whole route, not just that leg.
 SpawnSegment(stroke[i], stroke[i +1], rows, levelId, st, result, hangerSpec, bottomAlign);
 }
 }

 if (result.PipesPlaced == 0)
 throw new InvalidOperationException("No complete route was placed.");

 // Runs inside the same transaction, so hanger or rack failures that throw here also roll back the
 // route. FinalizeConfiguredSupports turns ordinary failures into a warning and keeps the
 // geometry.
 FinalizeHangers(st, result);

 // Commit only after route, couplings and hangers were accepted.
 if (txn.Commit() != TransactionStatus.Committed)
 throw new InvalidOperationException("Revit rejected the complete route.");
 result.Ok = true;
 }
 catch (Autodesk.Revit.Exceptions.RegenerationFailedException)
 {
 // Regeneration failures are rolled back and rethrown rather than turned into an Error result.
 txn.RollBack();
 throw;
 }
 catch (Exception ex)
 {
 // The rollback may already have happened inside Revit. This check avoids rolling back a
 // transaction that is no longer started.
 if (txn.GetStatus() == TransactionStatus.Started) txn.RollBack();
 // A new result is returned so that counts, PlacedIds and warnings from the discarded attempt are
 // not reported for elements that no longer exist.
 return new PlaceResult { RackId = result.RackId, Error = ex.Message };
 }
 }

 return result;
 }

 /// <summary>
 /// Adds one leg for every row and returns how many straights and couplings it made. It can be
 /// called repeatedly with the same state and result, and each call is all-or-nothing. The state
 /// and result snapshots are restored whenever the subtransaction is rolled back, so the caller's
 /// bookkeeping matches the model again.
 /// </summary>
 public (int pipesPlaced, int couplingsMade) SpawnSegment(
 XYZ prevPoint, XYZ newPoint,
 IList<RowSpec> rows, ElementId levelId,
 SpawnState state, PlaceResult result, HangerSpec hangerSpec = null, bool bottomAlign = false)
 {
 if (state == null || result == null) throw new ArgumentNullException("Routing state is required.");
 // Once hangers are finalized, the route's straights may already be hung. Extending them would
 // conflict with RequireUnhungOwnedHost, so further legs are refused.
 if (state.HangersFinalized) throw new InvalidOperationException("This route has finished placing its hangers. Start a new route.");
 var stateSnapshot = state.CopyForAttempt();
 var resultSnapshot = result.CopyForAttempt();
 // Records every connected end of the parts placed so far, plus the ends of parts they mate with.
 // This happens before the leg is built, so VerifyConnectedEnds can prove that existing joints did
 // not move.
 var attachments = CaptureConnectedEnds(state.AllPlaced);
 // Keep failed cleanup tied to this exact segment inside any longer route
 // or pick transaction. Existing endpoints must remain bit-for-bit connected.
 using var subTransaction = new SubTransaction(_doc);
 if (subTransaction.Start() != TransactionStatus.Started)
 throw new InvalidOperationException("Could not start a route segment.");
 try
 {
 var counts = SpawnSegmentCore(prevPoint, newPoint, rows, levelId, state, result, hangerSpec, bottomAlign);
 // Runs after SpawnSegmentCore and before Commit. A leg that trimmed or rotated something it
 // should not have is rejected while it can still be rolled back.
 VerifyConnectedEnds(attachments);
 if (subTransaction.Commit() != TransactionStatus.Committed)
 throw new InvalidOperationException("Revit rejected this route segment.");
 return counts;
 }
 catch (Autodesk.Revit.Exceptions.RegenerationFailedException)
 {
 // Bookkeeping is restored before the rollback, so the state never points at elements that are
 // about to vanish.
 RestoreAttempt(state, stateSnapshot, result, resultSnapshot);
 subTransaction.RollBack();
 throw;
 }
 catch
 {
 RestoreAttempt(state, stateSnapshot, result, resultSnapshot);
 // Revit may already have ended the subtransaction, so rollback is attempted only while it is
 // started. A rollback that reports anything else is escalated, because the model and state would
 // no longer agree.
 if (subTransaction.GetStatus() == TransactionStatus.Started
 && subTransaction.RollBack() != TransactionStatus.RolledBack)
 throw new InvalidOperationException("The failed route segment could not be rolled back.");
 throw;
 }
 }

 (int pipesPlaced, int couplingsMade) SpawnSegmentCore(
 XYZ prevPoint, XYZ newPoint,
 IList<RowSpec> rows, ElementId levelId,
 SpawnState state, PlaceResult result, HangerSpec hangerSpec = null, bool bottomAlign = false)
 {
 // Does the actual work for one leg. For each row, in order, it may trim the previous straight and
 // insert a corner chain, then places the new straight, fixes or reuses the row elevation, couples
 // it to the incoming part and records a pending hanger host. After all rows it aligns the first
 // shared-rack leg, rejects overlaps with existing straights and restamps the rack id.
 int placedPipes =0, coupledJoints =0;
 if (prevPoint == null || newPoint == null || rows == null || rows.Count ==0)
 throw new InvalidOperationException("A route needs two points and at least one configured row.");
 // Legs shorter than 0.001 ft are refused outright rather than producing a zero-length straight.
 if (prevPoint.DistanceTo(newPoint) <0.001) throw new InvalidOperationException("The route leg is too short.");

 // Services are re-read for each leg, because SpawnSegment can be called long after Place or
 // outside it.
 var fabCfg = FabricationConfiguration.GetFabricationConfiguration(_doc);
 if (fabCfg == null) throw new InvalidOperationException("No fabrication configuration is loaded.");

 IList<FabricationService> loadedServices;
 try { loadedServices = fabCfg.GetAllLoadedServices(); }
 catch (Exception ex) when (ex is not Autodesk.Revit.Exceptions.RegenerationFailedException) { loadedServices = new List<FabricationService>(); }

 // Plan direction of the leg.
 var SpineR = newPoint - prevPoint;
 // Only the plan direction matters. A purely vertical leg has no plan direction and is rejected
 // here.
 var SpineU_v = new XYZ(SpineR.X, SpineR.Y,0);
 if (SpineU_v.IsZeroLength()) throw new InvalidOperationException("The route leg must have a plan direction.");
 var dir = SpineU_v.Normalize();

 // Legacy mode defers per-host hangers; shared-rack mode collects the rows
 // of each segment so one rack can be built for them.
 string supportMode = RouteSupportPlan.Mode(hangerSpec?.SupportMode);
 // One id per leg. Every deferred host recorded for this leg's rows carries it, so support
 // finalization can group the rows of one leg together.
 string runId = Guid.NewGuid().ToString("N");
 // True only on the first shared-rack leg when bottomAlign is off: no row has a recorded elevation
 // yet. That leg's rows are later moved onto a common bearing level by EstablishFirstSharedBottom.
 bool firstSharedBottom =
 supportMode == "shared-rack" && !bottomAlign && state.CenterlineZByRow.Count ==0;
 if (supportMode == "shared-rack")
 {
 // A missing row contributes NaN, so a null row is caught here for shared racks before the per-row
 // loop reports it.
 RouteSupportPlan.RequireSharedElevation(rows.Select(row => row?.ElevationFt ?? double.NaN));
 // Freezes the rack settings into the spec on the first shared-rack leg. Later legs find
 // FrozenRackSettingsJson already set and skip the checks.
 CaptureRouteSupportSettings(hangerSpec);
 }
 for (int rowIndex =0; rowIndex < rows.Count; rowIndex++)
 {
 var row = rows[rowIndex];
 if (row == null) throw new InvalidOperationException($"Row {rowIndex +1}: configuration is missing.");
 // If the row has an anchor from the previous leg, that anchor must still be a fabrication part
 // with a recorded direction. Otherwise, corners and couplings would attach to something that no
 // longer exists.
 if (state.LastPartByRow.TryGetValue(rowIndex, out var prevId)
 && (_doc.GetElement(prevId) is not FabricationPart || !state.LastDirByRow.TryGetValue(rowIndex, out var anchorDir) || anchorDir == null))
 throw new InvalidOperationException($"Row {rowIndex +1}: the previous route anchor is no longer available.");

 var svc = loadedServices.FirstOrDefault(s => s.ServiceId == row.FabServiceId);
 if (svc == null) throw new InvalidOperationException($"Row {rowIndex +1}: fabrication service is not loaded.");
 FabricationServiceButton pipeBtn = null;
 try { pipeBtn = svc.GetButton(row.PipePaletteIdx, row.PipeButtonIdx); }
 catch (Exception ex) when (ex is not Autodesk.Revit.Exceptions.RegenerationFailedException) { }
 if (pipeBtn == null) throw new InvalidOperationException($"Row {rowIndex +1}: the pipe button is unavailable.");

 // A null ProductEntry becomes an empty string. The sizing steps then skip resizing and leave the
 // button's default size.
 string sizeStr = row.ProductEntry ??"";

 FabricationPart cornerPipe = null;
 // A corner chain is built only when the row has a previous part and the plan dot product of the
 // two leg directions is below 0.99, which is a turn of more than about 8.1 degrees. Smaller turns
 // skip the corner, and the new straight is coupled directly to the previous one.
 if (state.LastPartByRow.TryGetValue(rowIndex, out var prevPartId)
 && state.LastDirByRow.TryGetValue(rowIndex, out var prevDir)
 && prevDir != null
 && (prevDir.X * dir.X + prevDir.Y * dir.Y) <0.99) // not nearly-parallel
 {
 var prevPart = _doc.GetElement(prevPartId) as FabricationPart;
 if (prevPart != null)
 {
 // The previous straight is about to be trimmed, so it must be a part of this route with no hanger
 // attached.
 RequireUnhungOwnedHost(prevPart, state);
 // The miter is taken on the row's offset line, not on the spine, so outer rows turn at points
 // farther out. Its Z is then replaced by the previous pipe's free-end height, so the corner stays
 // at the row's actual elevation.
 var miterPoint = ComputeMiterCorner(prevPoint, prevDir, dir, row.OffsetFt);
 miterPoint = new XYZ(miterPoint.X, miterPoint.Y,
 RequireFreeEndToward(prevPart, prevDir).Origin.Z);

 // Revit owns the setback of a straight connected at its origin
 // end. Measure the same owned bend before committing it.
 double projectedSetback;
 // The setback is measured in a throwaway subtransaction. The previous pipe is pushed to the miter
 // point, the corner chain is built on copies of state and result, the outlet position is read,
 // and then everything is rolled back. Because the copies absorb cache and id changes, no restore
 // is needed after the rollback.
 using (var projection = new SubTransaction(_doc))
 {
 if (projection.Start() != TransactionStatus.Started)
 throw new InvalidOperationException("Could not measure the corner fitting.");
 try
 {
 PushPrevPipeFreeToMiter(prevPart, miterPoint, prevDir);
 var measuredInlet = RequireFreeEndToward(
 PlaceCornerChain(prevPart, prevDir, dir, row, svc, sizeStr, levelId,
 state.CopyForAttempt(), result.CopyForAttempt()),
 dir);
 // The result is the distance the previous pipe's free end must be pulled back along prevDir, so
 // the real chain's outlet lands on the new leg. For a setback of 0.5 ft, the free end is placed
 // 0.5 ft short of the miter point.
 projectedSetback = MultiSystemRouteGeometry.IncomingSetback(
 ToVector(miterPoint),
 ToVector(measuredInlet.Origin),
 ToVector(prevDir),
 ToVector(dir));
 }
 finally
 {
 // Rolled back in finally, so a failed measurement also leaves the model untouched before the
 // exception continues.
 if (projection.RollBack() != TransactionStatus.RolledBack)
 throw new InvalidOperationException("The fitting measurement could not be rolled back.");
 }
 }
 // Re-resolve after the rolled-back measurement disposes its elements.
 prevPart = _doc.GetElement(prevPartId) as FabricationPart;
 PushPrevPipeFreeToMiter(prevPart, miterPoint - prevDir * projectedSetback, prevDir);
 // The real chain is built on the live state and result, and its ids and counters are kept.
 cornerPipe = PlaceCornerChain(prevPart, prevDir, dir, row, svc, sizeStr, levelId,
 state, result);
 }
 }

 // When a corner exists, its outlet origin becomes the exact start of the new straight. The
 // straight then meets the fitting where Revit placed it, instead of at the computed offset point.
 XYZ expectedLeadingLower = null;
 if (cornerPipe != null)
 {
 var leadingOutlet = RequireFreeEndToward(cornerPipe, dir);
 expectedLeadingLower = leadingOutlet.Origin;
 }

 // A row whose elevation was fixed on an earlier leg reuses it. This keeps later legs level with a
 // bottom-aligned or rack-aligned first leg.
 double rowElevation = state.CenterlineZByRow.TryGetValue(rowIndex, out var aligned)
 ? aligned : row.ElevationFt;
 // A copy is made so the caller's RowSpec keeps its configured elevation while this leg uses the
 // established one.
 var placementRow = new RowSpec
 {
 FabServiceId = row.FabServiceId,
 PipePaletteIdx = row.PipePaletteIdx,
 PipeButtonIdx = row.PipeButtonIdx,
 ProductEntry = row.ProductEntry,
 OffsetFt = row.OffsetFt,
 ElevationFt = rowElevation,
 };
 var placementRowInfo = (Row: placementRow, Btn: pipeBtn, SizeText: sizeStr);
 var onePipe = PlaceOneSegment(prevPoint, newPoint, placementRowInfo, levelId, result,
 expectedLeadingLower);
 // PlaceOneSegment returns null for a degenerate direction or a failed Create. The warning it may
 // add is then followed by this hard failure.
 if (onePipe == null) throw new InvalidOperationException($"Row {rowIndex +1}: straight placement failed.");
 // Shared racks are built only around pipe rows, so a duct button fails the leg rather than being
 // supported differently.
 if (supportMode == "shared-rack"
 && !FentaRel.Services.Hangers.RackSelectedPipeClassifier.IsPipe(onePipe))
 throw new InvalidOperationException("Shared Rack currently supports straight pipe rows only. Choose individual Hanger Settings for duct or mixed pipe/duct routes; no per-row struts were substituted.");
 // The row elevation is fixed only once, on the first leg that places the row. With bottomAlign,
 // ElevationFt is read as the bottom of the outer envelope, and the straight, first placed with
 // its centerline at ElevationFt, is lifted by the solved centerline minus ElevationFt.
 if (!state.CenterlineZByRow.ContainsKey(rowIndex))
 {
 if (bottomAlign)
 {
 rowElevation = CenterlineForBottom(onePipe, row.ElevationFt);
 ElementTransformUtils.MoveElement(_doc, onePipe.Id, new XYZ(0, 0,
 rowElevation - placementRow.ElevationFt));
 _doc.Regenerate();
 }
 else rowElevation = row.ElevationFt;
 state.CenterlineZByRow[rowIndex] = rowElevation;
 }
 // Both ends must sit at the row's recorded centerline within 1e-4 ft, with one end facing along
 // the leg and one facing back.
 VerifyRowElevation(onePipe, state.CenterlineZByRow[rowIndex], dir);
 // Counts every straight placed while bottomAlign is on, not only the first leg of each row.
 if (bottomAlign) result.BottomAligned++;
 placedPipes++;
 state.AllPlaced.Add(onePipe.Id);
 result.PlacedIds.Add(onePipe.Id.Value);
 result.PipesPlaced++;

 // The incoming part is the corner chain's last part when a corner was built. Otherwise it is this
 // row's previous straight on a nearly parallel leg. On the first leg of a stroke there is none
 // and no coupling is made.
 FabricationPart incomingForCoupling = cornerPipe;
 if (incomingForCoupling == null &&
 state.LastPartByRow.TryGetValue(rowIndex, out var lastId))
 incomingForCoupling = _doc.GetElement(lastId) as FabricationPart;
 if (incomingForCoupling != null)
 coupledJoints += TryCoupleSegments(incomingForCoupling, onePipe, state, result);
 // A pending host is recorded for every new straight when a spec is given, except in legacy mode
 // with a span of zero or less. Hangers themselves are placed only by FinalizeHangers.
 if (hangerSpec != null &&
 (supportMode != "legacy" || hangerSpec.SpanFt >0))
 state.PendingHangerHosts.Add(new DeferredRouteHangerHost(
 onePipe.Id.Value, svc.ServiceId, levelId.Value,
 hangerSpec.FabServiceId, hangerSpec.PaletteIdx, hangerSpec.ButtonIdx,
 hangerSpec.SpanFt, hangerSpec.FirstOffsetFt, supportMode, runId, hangerSpec.RackRuleIndex, hangerSpec.RackRuleName, hangerSpec.RackStrutName, hangerSpec.RodClearanceFt, hangerSpec.MaximumRackWidthFt, rows.Count, hangerSpec.FrozenRackSettingsJson));
 // These anchors are updated last. A leg that throws earlier leaves the previous anchors in place,
 // and the snapshot restore in SpawnSegment also puts them back.
 state.LastPartByRow[rowIndex] = onePipe.Id;
 state.LastDirByRow[rowIndex] = dir;
 }
 // This runs after every row of the leg exists. The bearing plan needs all rows' diameters and
 // offsets together.
 if (firstSharedBottom)
 EstablishFirstSharedBottom(rows, state, result, dir);

 // After the loop every row's anchor is this leg's straight, so each new straight is checked
 // against existing collinear straights.
 foreach (var pid in state.LastPartByRow.Values)
 {
 var pipe = (FabricationPart)_doc.GetElement(pid);
 RejectOverlappingStraight(pipe);
 }

 // All parts placed so far are restamped on every leg, including couplings recorded during this
 // leg.
 StampRackIds(state.AllPlaced, state.RackId);

 state.Couplings += coupledJoints;
 result.CouplingsPlaced += coupledJoints;
 return (placedPipes, coupledJoints);
 }

 /// <summary>
 /// Throws when the straight shares any length with another collinear straight in the same
 /// category, phase pair and design option. The other straight's ends are projected onto this one's
 /// axis, and the projection is clamped to 0..length. For a length of 10 ft with the other
 /// straight's ends at 8 and 15, the overlap is min(10, 15) - max(0, 8) = 2 ft, which throws. An
 /// end-to-end touch from 10 to 20 gives 0 ft and passes.
 /// </summary>
 void RejectOverlappingStraight(FabricationPart part)
 {
 var ends = GetEndConnectors(part);
 var a = ends[0].Origin;
 var b = ends[1].Origin;
 var axis = (b - a).Normalize();
 double length = a.DistanceTo(b);
 // The probe widens the box by 1e-5 ft on each side, so a straight lying exactly on the box faces
 // is still collected.
 var probe = new XYZ(1e-5,1e-5,1e-5);
 var outline = new Outline(
 new XYZ(Math.Min(a.X, b.X), Math.Min(a.Y, b.Y), Math.Min(a.Z, b.Z)) - probe,
 new XYZ(Math.Max(a.X, b.X), Math.Max(a.Y, b.Y), Math.Max(a.Z, b.Z)) + probe);
 var nearby = new FilteredElementCollector(_doc)
 .OfCategoryId(part.Category.Id)
 .WherePasses(new BoundingBoxIntersectsFilter(outline))
 .OfClass(typeof(FabricationPart));
 foreach (FabricationPart other in nearby)
 {
 if (other.Id == part.Id || !other.IsAStraight()) continue;
 if (other.CreatedPhaseId != part.CreatedPhaseId
 || other.DemolishedPhaseId != part.DemolishedPhaseId) continue;
 if (other.DesignOption?.Id != part.DesignOption?.Id) continue;
 var otherEnds = GetEndConnectors(other);
 if (otherEnds.Count !=2) continue;
 var aFrom = otherEnds[0].Origin - a;
 var bFrom = otherEnds[1].Origin - a;
 // Only straights whose both ends lie within 1e-5 ft of this axis line count. Parallel but offset
 // rows are ignored.
 if (aFrom.CrossProduct(axis).GetLength() >1e-5
 || bFrom.CrossProduct(axis).GetLength() >1e-5) continue;
 double first = aFrom.DotProduct(axis), second = bFrom.DotProduct(axis);
 double overlap = Math.Min(length, Math.Max(first, second))
 - Math.Max(0, Math.Min(first, second));
 if (overlap >1e-5)
 throw new InvalidOperationException(
 $"This route overlaps existing fabrication part {other.Id.Value}. Select the existing run or move the route.");
 }
 }

 /// <summary>
 /// Collects every fabrication hanger whose hosted info points at this host. It passes them, the
 /// route's own ids and the finalized flag to DeferredRouteHangers.RequireResizable before the host
 /// is trimmed or supported.
 /// </summary>
 void RequireUnhungOwnedHost(FabricationPart host, SpawnState state)
 {
 var hanged = new List<long>();
 foreach (FabricationPart other in new FilteredElementCollector(_doc)
 .OfCategory(BuiltInCategory.OST_FabricationHangers)
 .WhereElementIsNotElementType().OfType<FabricationPart>())
 using (var info = other.GetHostedInfo())
 if (info != null && info.HostId == host.Id) hanged.Add(other.Id.Value);
 DeferredRouteHangers.RequireResizable(host.Id.Value, state.AllPlaced.Select(id => id.Value), hanged, state.HangersFinalized);
 }

 /// <summary>
 /// Places the deferred supports once per route and returns how many were placed. A second call
 /// returns 0. Hosts recorded in any non-legacy mode hand off to FinalizeConfiguredSupports. The
 /// legacy path drops fabrication hangers per host inside its own subtransaction and restores the
 /// snapshots when it fails.
 /// </summary>
 public int FinalizeHangers(SpawnState state, PlaceResult result)
 {
 if (state == null || result == null) throw new ArgumentNullException("Routing state is required.");
 if (state.HangersFinalized) return 0;
 if (!RouteAutoHangerScope.IsActive(_doc))
 throw new InvalidOperationException("Route hanger finalization requires its active routing scope.");
 if (state.PendingHangerHosts.Any(host => host.SupportMode != "legacy"))
 return FinalizeConfiguredSupports(state, result);
 var attemptSnapshot = state.CopyForAttempt();
 var resultSnapshot = result.CopyForAttempt();
 using (var subTransaction = new SubTransaction(_doc))
 {
 if (subTransaction.Start() != TransactionStatus.Started)
 throw new InvalidOperationException("Could not finalize route hangers.");
 try
 {
 var cfg = FabricationConfiguration.GetFabricationConfiguration(_doc);
 // Services are read only when there are hosts. A missing configuration then yields null and the
 // explicit error below, rather than a null reference later.
 var loadedServices = state.PendingHangerHosts.Count == 0
 ? new List<FabricationService>() : cfg?.GetAllLoadedServices();
 if (loadedServices == null)
 throw new InvalidOperationException("Fabrication services are unavailable for final hanger placement.");
 // Each pending host is resolved again by id and checked again for hangers. A HangerSpec is
 // rebuilt from the host's recorded button and spacing values, so later edits to the caller's spec
 // are ignored.
 int placed = DeferredRouteHangers.FinishPending(state, result, item =>
 {
 var fabric = _doc.GetElement(new ElementId(item.HostId)) as FabricationPart
 ?? throw new InvalidOperationException("A route hanger host is no longer available.");
 RequireUnhungOwnedHost(fabric, state);
 var service = loadedServices.FirstOrDefault(value => value.ServiceId == item.RowServiceId)
 ?? throw new InvalidOperationException("A route hanger host's fabrication service is no longer loaded.");
 return TryDropHangersOnPipe(fabric, service,
 new HangerSpec { FabServiceId = item.HangerServiceId, PaletteIdx = item.PaletteIdx, ButtonIdx = item.ButtonIdx, SpanFt = item.SpanFt, FirstOffsetFt = item.FirstOffsetFt },
 new ElementId(item.LevelId), state, result);
 });
 // Restamps so the new hangers, which TryDropHangersOnPipe added to AllPlaced, carry the rack id.
 StampRackIds(state.AllPlaced, state.RackId);
 if (subTransaction.Commit() != TransactionStatus.Committed)
 throw new InvalidOperationException("Revit rejected the route hangers.");
 return placed;
 }
 catch (Autodesk.Revit.Exceptions.RegenerationFailedException)
 {
 RestoreAttempt(state, attemptSnapshot, result, resultSnapshot);
 subTransaction.RollBack();
 throw;
 }
 catch
 {
 RestoreAttempt(state, attemptSnapshot, result, resultSnapshot);
 if (subTransaction.GetStatus() == TransactionStatus.Started) subTransaction.RollBack();
 throw;
 }
 }
 }

 // Triangle: O = spine corner, D1 = prev lateral, D2 = new-stroke lateral.
 // Returns the offset corner (the pipe vertex after the lateral shift).
 static XYZ ComputeMiterCorner(XYZ spineCorner, XYZ d1, XYZ d2, double lateralFt)
 {
 // The miter point is computed by MultiSystemRouteGeometry on plain vectors. Its Z follows the
 // spine corner, but the caller replaces Z with the previous pipe's free-end height.
 var p = MultiSystemRouteGeometry.MiterCorner(
 ToVector(spineCorner), ToVector(d1), ToVector(d2), lateralFt);
 return new XYZ(p.X, p.Y, p.Z);
 }

 // Move the previous pipe's free end to the offset corner, keeping its fixed end.
 void PushPrevPipeFreeToMiter(FabricationPart prevPart, XYZ miterCorner, XYZ prevDir)
 {
 // The free end is the single unconnected end facing prevDir, and the fixed end is the other end
 // connector. The straight must have exactly these two for Single to succeed.
 var freeCo = RequireFreeEndToward(prevPart, prevDir);
 var staticCo = GetEndConnectors(prevPart).Single(c => c.Id != freeCo.Id);
 var relocated = new XYZ(miterCorner.X, miterCorner.Y, freeCo.Origin.Z);
 MultiSystemRouteGeometry.ForwardLength(
 ToVector(staticCo.Origin), ToVector(relocated), ToVector(prevDir));
 // Ids and the fixed end's pose are kept before moving. Connector objects can go stale after
 // Regenerate, and the check below must compare against the pose from before the move.
 int freeId = freeCo.Id, staticId = staticCo.Id;
 XYZ staticPoint = staticCo.Origin, staticOutward = SafeOutward(staticCo);
 // Moves under 0.0001 ft are skipped, which avoids a needless regenerate when the end already sits
 // there.
 if (freeCo.Origin.DistanceTo(relocated) >0.0001)
 {
 freeCo.Origin = relocated;
 _doc.Regenerate();
 }
 var verifiedFree = RefreshEnd(prevPart, freeId);
 var verifiedStatic = RefreshEnd(prevPart, staticId);
 // The trim is accepted only if the part still has two ends, the free end reached the target, the
 // fixed end neither moved nor turned, and the free end still faces prevDir.
 if (GetEndConnectors(prevPart).Count !=2
 || verifiedFree == null || verifiedStatic == null
 || !ToVector(verifiedFree.Origin).IsFinite
 || !ToVector(verifiedStatic.Origin).IsFinite
 || verifiedFree.Origin.DistanceTo(relocated) >0.0001
 || verifiedStatic.Origin.DistanceTo(staticPoint) >0.0001
 || !MultiSystemRouteGeometry.SameDirection(ToVector(SafeOutward(verifiedFree)), ToVector(prevDir))
 || !MultiSystemRouteGeometry.SameDirection(ToVector(SafeOutward(verifiedStatic)), ToVector(staticOutward)))
 throw new InvalidOperationException("The previous pipe could not be trimmed without moving its fixed end.");
 }

 // Place the corner chain on prevPart's free end: optional joint, elbow turned
 // toward the new leg, optional joint.
 FabricationPart PlaceCornerChain(FabricationPart prevPart, XYZ prevDir, XYZ newDir,
 RowSpec row, FabricationService svc, string sizeText,
 ElementId levelId, SpawnState state, PlaceResult result)
 {
 // Pick an elbow whose native fitting angle matches the turn being built.
 // For a small offset leg the turn is LESS than 90°, so the angle must be
 // computed, not assumed. Elbows are cached per 5° bucket.
 double bendDeg = ComputeBendAngleDeg(prevDir, newDir);
 // Buckets to the nearest multiple of 5 degrees with Math.Round, which rounds halves to even. For
 // example, 37.6 / 5 = 7.52 rounds to 8, giving bucket 40, while 12.5 / 5 = 2.5 rounds to 2,
 // giving bucket 10. The first turn in a bucket searches with its exact angle, and later turns in
 // the same bucket reuse that elbow.
 int angleBucket = (int)Math.Round(bendDeg /5.0) *5;
 // Packs service, palette and bucket into one int. Service 12, palette 3 and bucket 40 give
 // 1,200,000 + 3,000 + 40 = 1,203,040.
 int elbowCacheKey = (svc.ServiceId *100000) + (row.PipePaletteIdx *1000) + angleBucket;
 // A null from the search is cached too, so a palette without a matching elbow is scanned only
 // once per bucket.
 if (!state.ElbowBtnByService.TryGetValue(elbowCacheKey, out var elbowBtn))
 {
 elbowBtn = FindElbowForAngleInPalette(svc, row.PipePaletteIdx, bendDeg);
 state.ElbowBtnByService[elbowCacheKey] = elbowBtn;
 }
 if (elbowBtn == null)
 {
 // Warnings are capped at five throughout this class. With a null result the comparison is false
 // and nothing is added.
 if (result?.Warnings.Count <5)
 result.Warnings.Add($"Service '{svc.Name}' palette {row.PipePaletteIdx} has no elbow matching {bendDeg:F1}° — corner chain skipped.");
 throw new InvalidOperationException("No matching elbow is available for the requested turn.");
 }

 // Joint button from the same palette, when present.
 FabricationServiceButton jointBtn = ResolveJointInPalette(svc, row.PipePaletteIdx, state);

 FabricationPart precededByJoint = null;
 // The chain grows from the previous straight's free end facing prevDir. After an inlet joint, it
 // grows from the joint's free end facing the same way.
 var dockConn = RequireFreeEndToward(prevPart, prevDir);
 if (jointBtn != null)
 {
 precededByJoint = CreateAndDockChainPart(jointBtn, sizeText, dockConn, levelId, state, result, orientBeforeConnect: null);
 if (precededByJoint != null)
 {
 state.AllPlaced.Add(precededByJoint.Id);
 result.PlacedIds.Add(precededByJoint.Id.Value);
 dockConn = RequireFreeEndToward(precededByJoint, prevDir);
 }
 }

 // The elbow is oriented before it is connected, and its bend is set to the exact turn in radians
 // before docking, so an adjustable elbow matches the angle instead of its catalog default.
 var elbow = CreateAndDockChainPart(elbowBtn, sizeText, dockConn, levelId, state, result,
 (part, elbowConn) => RotateElbowToFaceDirection(part, elbowConn, newDir),
 bendDeg * Math.PI /180.0);
 if (elbow == null) throw new InvalidOperationException("The corner elbow could not be placed.");
 state.AllPlaced.Add(elbow.Id);
 result.PlacedIds.Add(elbow.Id.Value);
 result.ElbowsPlaced++;
 state.Elbows++;

 // After rotation, exactly one free elbow end must face the new leg. That end is where the
 // outgoing joint or the new straight attaches.
 var forwardConn = RequireFreeEndToward(elbow, newDir);

 // Outgoing joint on the elbow's outlet.
 if (jointBtn != null)
 {
 var follow = CreateAndDockChainPart(jointBtn, sizeText, forwardConn, levelId, state, result);
 if (follow != null)
 {
 state.AllPlaced.Add(follow.Id);
 result.PlacedIds.Add(follow.Id.Value);
 return follow;
 }
 }
 // The returned part's free end facing newDir is what SpawnSegmentCore reads as the new straight's
 // start point.
 return elbow; // elbow becomes the incoming edge of newPart
 }

 /// <summary>
 /// Creates a fitting and docks one of its end connectors onto targetConn. Candidate ends are tried
 /// in order, primary connector first. Each try runs in its own subtransaction: align, optionally
 /// orient, then a verified connect. The first success is returned. A failed try restores state and
 /// result and rolls back, and if every end fails the last error message is thrown.
 /// </summary>
 FabricationPart CreateAndDockChainPart(FabricationServiceButton btn,
 string sizeText, Connector targetConn,
 ElementId levelId, SpawnState state, PlaceResult result,
 Action<FabricationPart, Connector> orientBeforeConnect = null,
 double? elbowBendRadians = null)
 {
 // If no connector of the new part docks, throw instead of leaving it unmoved.
 if (targetConn == null || targetConn.IsConnected)
 throw new InvalidOperationException("The fitting inlet is not free.");
 // Only the owner and the connector id are kept, because the target connector is refetched after
 // each regenerate and rollback.
 var targetOwner = targetConn.Owner as FabricationPart;
 int targetConnId = targetConn.Id;

 var newPart = FabricationPart.Create(_doc, btn, FindConditionForSize(btn, sizeText), levelId);
 if (newPart == null) throw new InvalidOperationException("The fitting could not be created.");
 _doc.Regenerate();

 if (!string.IsNullOrEmpty(sizeText))
 {
 // Connector size and the product-entry label are both attempted. Either may fail quietly, but the
 // elbow path verifies the size later through VerifyResult.
 TrySetConnectorSize(newPart, sizeText);
 TrySetProductEntry(newPart, sizeText);
 _doc.Regenerate();
 }

 if (elbowBendRadians.HasValue)
 {
 try { PrepareElbowBend(newPart, elbowBendRadians.Value, sizeText); }
 catch (Autodesk.Revit.Exceptions.RegenerationFailedException) { throw; }
 catch (Exception ex) when (ex is not Autodesk.Revit.Exceptions.RegenerationFailedException) { throw new InvalidOperationException("Cannot prepare '" + btn.Name + "': " + ex.Message, ex); }
 }

 // Ordering puts primary connectors first. A connector whose info cannot be read sorts with the
 // non-primary ones.
 var connCandidateIds = GetEndConnectors(newPart)
 .OrderByDescending(c => { try { return c.GetMEPConnectorInfo()?.IsPrimary ?? false; } catch (Exception ex) when (ex is not Autodesk.Revit.Exceptions.RegenerationFailedException) { return false; } })
 .Select(c => c.Id).ToArray();
 string originalFailure = "The fitting has no compatible end connectors.";
 foreach (int candidateId in connCandidateIds)
 {
 var stateCopy = state.CopyForAttempt(); var beforeCopy = result.CopyForAttempt();
 using var alignScope = new SubTransaction(_doc);
 if (alignScope.Start() != TransactionStatus.Started)
 throw new InvalidOperationException("Could not start fitting alignment.");
 try
 {
 var freshConn = RefreshEnd(newPart, candidateId);
 var freshTargetConn = RefreshEnd(targetOwner, targetConnId);
 // The alignment is asked for a rotation of 0.0 about the docking axis. Any turn toward the new
 // leg is left to orientBeforeConnect.
 if (!FabricationPart.AlignPartByConnectors(_doc, freshConn, freshTargetConn, 0.0))
 throw new InvalidOperationException("The fitting connector could not align.");
 _doc.Regenerate();

 freshConn = RefreshEnd(newPart, candidateId);
 orientBeforeConnect?.Invoke(newPart, freshConn);
 _doc.Regenerate();

 freshConn = RefreshEnd(newPart, candidateId);
 freshTargetConn = RefreshEnd(targetOwner, targetConnId);
 ConnectVerified(freshConn, freshTargetConn, state, result);
 if (alignScope.Commit() != TransactionStatus.Committed)
 throw new InvalidOperationException("Revit rejected the fitting alignment.");
 return newPart;
 }
 catch (Autodesk.Revit.Exceptions.RegenerationFailedException) { throw; }
 catch (Exception ex) when (ex is not Autodesk.Revit.Exceptions.RegenerationFailedException)
 {
 originalFailure = ex.Message;
 RestoreAttempt(state, stateCopy, result, beforeCopy);
 if (alignScope.GetStatus() == TransactionStatus.Started
 && alignScope.RollBack() != TransactionStatus.RolledBack)
 throw new InvalidOperationException("The failed fitting alignment could not be rolled back.");
 }
 }
 throw new InvalidOperationException("Cannot dock '" + btn.Name + "': " + originalFailure);
 }

 // Find the connector on a FabricationPart that is NOT currently connected
 // (the free outlet we want to dock onto new fittings).
 static Connector FindFreeEndConnector(FabricationPart part)
 {
 try
 {
 // Returns the first unconnected end connector in the manager's order. It returns null when there
 // is none or when reading the connectors fails.
 if (part?.ConnectorManager == null) return null;
 foreach (Connector c in part.ConnectorManager.Connectors)
 if (c != null && c.ConnectorType == ConnectorType.End && !c.IsConnected) return c;
 }
 catch (Exception ex) when (ex is not Autodesk.Revit.Exceptions.RegenerationFailedException) { }
 return null;
 }

 // Direction-aware search: among the free ends, choose the one lying farthest
 // along the travel direction from their common center.
 static Connector FindFreeEndConnectorToward(FabricationPart part, XYZ direction)
 {
 // Chooses among the free ends by plan position, not by connector direction. With free ends at
 // (0,0) and (10,0), the center is (5,0). For an eastward direction the scores are -5 and +5, so
 // (10,0) wins. A single free end is returned without scoring.
 try
 {
 if (part?.ConnectorManager == null || direction == null) return null;
 var dir = new XYZ(direction.X, direction.Y,0);
 if (dir.IsZeroLength()) return null; // pure Z — caller should fallback
 dir = dir.Normalize();

 var free = new List<Connector>();
 foreach (Connector c in part.ConnectorManager.Connectors)
 if (c != null && c.ConnectorType == ConnectorType.End && !c.IsConnected)
 free.Add(c);

 if (free.Count ==0) return null;
 if (free.Count ==1) return free[0];

 var center = XYZ.Zero;
 foreach (var f in free) center += f.Origin;
 center /= free.Count;

 Connector best = null;
 double bestAlign = double.NegativeInfinity;
 foreach (var c in free)
 {
 var toC = c.Origin - center;
 double align = toC.X * dir.X + toC.Y * dir.Y;
 if (align > bestAlign) { bestAlign = align; best = c; }
 }
 return best;
 }
 catch (Exception ex) when (ex is not Autodesk.Revit.Exceptions.RegenerationFailedException) { return null; }
 }

 // Choose the end connector farthest from 'awayFrom'.
 static Connector FindOtherEndConnector(FabricationPart part, XYZ awayFrom)
 {
 // Returns the end connector with the greatest distance from awayFrom. The variable named dot
 // holds that distance, and starting at -1 lets any end qualify.
 try
 {
 if (part?.ConnectorManager == null) return null;
 Connector best = null;
 double bestScore = -1;
 foreach (Connector c in part.ConnectorManager.Connectors)
 {
 if (c == null) continue;
 if (c.ConnectorType != ConnectorType.End) continue;
 double dot = c.Origin.DistanceTo(awayFrom);
 if (dot > bestScore) { bestScore = dot; best = c; }
 }
 return best;
 }
 catch (Exception ex) when (ex is not Autodesk.Revit.Exceptions.RegenerationFailedException) { return null; }
 }

 /// <summary>
 /// The bend is set through MultiSystemElbowPreparation, with NativeElbowPreparation adapting this
 /// part and size to its interface.
 /// </summary>
 void PrepareElbowBend(FabricationPart part, double radians, string sizeText)
 {
 MultiSystemElbowPreparation.Prepare(
 new NativeElbowPreparation(this, part, sizeText), radians);
 }

 /// <summary>
 /// Rotates the elbow about the inlet's own outward axis through the inlet origin. The inlet stays
 /// in place and only the outlet swings around. The angle comes from DockAxisRotation, and the
 /// result is accepted only if the inlet did not move or turn, the outlet faces newDir, and the
 /// outlet is at the inlet's height.
 /// </summary>
 void RotateElbowToFaceDirection(FabricationPart elbow, Connector dockConn, XYZ newDir)
 {
 if (dockConn == null || dockConn.Owner.Id != elbow.Id)
 throw new InvalidOperationException("The elbow inlet identity was lost during alignment.");
 var ends = GetEndConnectors(elbow);
 if (ends.Count != 2) throw new InvalidOperationException(
 "A route elbow must have exactly two end connectors.");
 int inletId = dockConn.Id;
 var outlet = ends.Single(c => c.Id != inletId);
 int outletId = outlet.Id;
 var inletAnchor = dockConn.Origin;
 var inletOutward = SafeOutward(dockConn);
 double axisRotation = MultiSystemRouteGeometry.DockAxisRotation(
 ToVector(inletOutward), ToVector(SafeOutward(outlet)), ToVector(newDir));
 if (Math.Abs(axisRotation) >1e-9)
 {
 ElementTransformUtils.RotateElement(_doc, elbow.Id,
 Line.CreateBound(inletAnchor, inletAnchor + inletOutward), axisRotation);
 _doc.Regenerate();
 }
 var inlet = RefreshEnd(elbow, inletId);
 var outletAfter = RefreshEnd(elbow, outletId);
 if (inlet == null || outletAfter == null
 || inlet.Origin.DistanceTo(inletAnchor) >1e-4
 || !MultiSystemRouteGeometry.SameDirection(ToVector(SafeOutward(inlet)), ToVector(inletOutward))
 || !MultiSystemRouteGeometry.SameDirection(ToVector(SafeOutward(outletAfter)), ToVector(newDir))
 || Math.Abs(outletAfter.Origin.Z - inletAnchor.Z) >1e-4)
 throw new InvalidOperationException(
 "The elbow could not face the route while preserving its inlet and row elevation.");
 }

 // Auto-drop hangers on a freshly-placed straight pipe segment.
 // (1) An explicit hanger choice -> the selected button, or the first hanger
 // button of the selected service; it must be a hanger.
 // (2) No choice -> the first hanger button of the row's own service.
 int TryDropHangersOnPipe(FabricationPart pipe, FabricationService rowSvc, HangerSpec hangerSpec, ElementId levelId, SpawnState state, PlaceResult result)
 {
 // Hangers are placed by the legacy path only. A selection marked invalid, an unloaded service or
 // a non-hanger button adds a warning and returns 0 without failing the route.
 if (pipe?.ConnectorManager == null) return 0;

 FabricationServiceButton btn = null;
 var route = FabricationButtonCatalog.GetRoutingHangerChoice(
 hangerSpec.FabServiceId, hangerSpec.PaletteIdx, hangerSpec.ButtonIdx);
 if (route != RoutingHangerChoice.AutomaticRowService) {
 try {
 if (route == RoutingHangerChoice.Invalid) throw new InvalidOperationException("Choose the hanger service, palette and button again.");
 var hso = LoadedFabricationServices.Get(FabricationConfiguration.GetFabricationConfiguration(_doc)).FirstOrDefault(s => s.ServiceId == hangerSpec.FabServiceId.Value)
 ?? throw new InvalidOperationException("The selected hanger service is no longer loaded.");
 btn = route == RoutingHangerChoice.AutomaticSelectedService
 ? ResolveHangerButton(hso, state)
 : hso.GetButton(hangerSpec.PaletteIdx.Value, hangerSpec.ButtonIdx.Value);
 if (!FabricationButtonCatalog.IsHanger(btn)) throw new InvalidOperationException("The selected fabrication button is not a valid hanger.");
 } catch (Exception ex) when (ex is not Autodesk.Revit.Exceptions.RegenerationFailedException) {
 if (result?.Warnings.Count <5) result.Warnings.Add("Selected hanger was not placed: " + ex.Message);
 return 0;
 }
 } else {
 // No explicit choice: first hanger button of the row's service.
 btn = ResolveHangerButton(rowSvc, state);
 }

 if (btn == null)
 {
 // Report the resolved service (rowSvc), not hangerSpec.FabServiceId.
 if (result?.Warnings.Count <5)
 result.Warnings.Add("No hanger button in service '" + (rowSvc?.Name ?? "?") + "' — hangers skipped on this pipe.");
 return 0;
 }

 // Hangers start at hangerSpec.FirstOffsetFt from the chosen end, every hangerSpec.SpanFt along the pipe.
 var loc = pipe.Location as LocationCurve;
 if (loc?.Curve == null) return 0;
 double pipeLen = loc.Curve.Length;
 if (pipeLen <0.001) return 0;

 // Prefer the primary end connector; otherwise the first end found.
 Connector nearCorner = null;
 foreach (Connector k in pipe.ConnectorManager.Connectors)
 {
 if (k == null || k.ConnectorType != ConnectorType.End) continue;
 bool isPrimary = false;
 try { isPrimary = k.GetMEPConnectorInfo()?.IsPrimary ?? false; } catch (Exception ex) when (ex is not Autodesk.Revit.Exceptions.RegenerationFailedException) { }
 if (isPrimary) { nearCorner = k; break; }
 if (nearCorner == null) nearCorner = k; // fallback — whichever end we found first
 }
 if (nearCorner == null) return 0;
 int hangCount =0;
 // Each offset is measured from nearCorner along the pipe. A failed placement at one offset is
 // reported and skipped, and the remaining offsets are still tried.
 foreach (double offFt in DeferredRouteHangers.Offsets(pipeLen, hangerSpec.FirstOffsetFt, hangerSpec.SpanFt))
 {
 try
 {
 var hanger = FabricationPart.CreateHanger(
 _doc,
 btn,
 pipe.Id,
 nearCorner,
 offFt,
 true);
 if (hanger != null)
 {
 state.AllPlaced.Add(hanger.Id);
 result.PlacedIds.Add(hanger.Id.Value);
 hangCount++;
 }
 }
 catch (Exception ex) when (ex is not Autodesk.Revit.Exceptions.RegenerationFailedException)
 {
 if (result?.Warnings.Count <5)
 result.Warnings.Add($"Hanger placement at {offFt:F2}ft failed: {ex.Message}");
 // placement failures are non-fatal
 }
 }
 return hangCount;
 }

 // Resolve (and cache) the first hanger button in `svc`.
 FabricationServiceButton ResolveHangerButton(FabricationService svc, SpawnState state)
 {
 // Results are cached per service id in SpawnState, including null for a service without hangers.
 if (svc == null) return null;
 if (state.HangerBtnByService.TryGetValue(svc.ServiceId, out var cached)) return cached;
 var btn = FindFirstHangerButton(svc);
 state.HangerBtnByService[svc.ServiceId] = btn;
 return btn;
 }

 // Walk every palette of `svc`; return the first button whose IsHanger() passes.
 static FabricationServiceButton FindFirstHangerButton(FabricationService svc)
 {
 // Palettes are scanned in order, then buttons within each palette. An unreadable count or button
 // skips only that palette or button.
 int pCount =0;
 try { pCount = svc.PaletteCount; } catch (Exception ex) when (ex is not Autodesk.Revit.Exceptions.RegenerationFailedException) { }
 for (int p =0; p < pCount; p++)
 {
 int bCount;
 try { bCount = svc.GetButtonCount(p); } catch (Exception ex) when (ex is not Autodesk.Revit.Exceptions.RegenerationFailedException) { continue; }
 for (int b =0; b < bCount; b++)
 {
 FabricationServiceButton bt;
 try { bt = svc.GetButton(p, b); } catch (Exception ex) when (ex is not Autodesk.Revit.Exceptions.RegenerationFailedException) { continue; }
 if (FabricationButtonCatalog.IsHanger(bt)) return bt;
 }
 }
 return null;
 }

 // Pick (and cache) a joint/coupling button from the row's palette.
 FabricationServiceButton ResolveJointInPalette(FabricationService svc, int paletteIdx, SpawnState state)
 {
 // The key packs service and palette as ServiceId * 100 + palette, so service 12, palette 3 gives
 // 1203. The result is stored in the same dictionary that ResolveJointButton keys by service id
 // alone.
 if (svc == null) return null;
 int key = svc.ServiceId *100 + paletteIdx;
 if (state.JointBtnByService.TryGetValue(key, out var cached)) return cached;
 var btn = FindJointInPalette(svc, paletteIdx);
 state.JointBtnByService[key] = btn;
 return btn;
 }

 /// <summary>
 /// A fixed 90-degree request through the angle-aware picker.
 /// </summary>
 static FabricationServiceButton FindElbowInPalette(FabricationService svc, int paletteIdx)
 { return FindElbowForAngleInPalette(svc, paletteIdx,90.0); }

 /// <summary>
 /// Button names go to MultiSystemCornerPicker, and the returned index maps back to the same
 /// filtered list. A negative index means no match.
 /// </summary>
 static FabricationServiceButton FindElbowForAngleInPalette(FabricationService svc, int paletteIdx, double targetAngleDeg)
 {
 var buttons = RoutableCornerButtons(svc, paletteIdx);
 var idx = MultiSystemCornerPicker.PickElbow(
 buttons.ConvertAll(b => b.Name), targetAngleDeg);
 return idx >=0 ? buttons[idx] : null;
 }

 /// <summary>
 /// The dot product is clamped to -1..1, because rounding can push it slightly past 1 and make Acos
 /// return NaN. For (1,0,0) and (0,1,0) the result is 90, and for (1,0,0) and (0.7071,0.7071,0) it
 /// is 45. A null direction gives 0.
 /// </summary>
 static double ComputeBendAngleDeg(XYZ prevDir, XYZ newDir)
 {
 if (prevDir == null || newDir == null) return 0;
 double dot = prevDir.X * newDir.X + prevDir.Y * newDir.Y + prevDir.Z * newDir.Z;
 dot = Math.Max(-1.0, Math.Min(1.0, dot));
 return Math.Acos(dot) *180.0 / Math.PI;
 }

 static FabricationServiceButton FindJointInPalette(FabricationService svc, int paletteIdx)
 {
 var buttons = RoutableCornerButtons(svc, paletteIdx);
 var idx = MultiSystemCornerPicker.PickJoint(buttons.ConvertAll(b => b.Name));
 return idx >=0 ? buttons[idx] : null;
 }

 /// <summary>
 /// Returns the palette's usable buttons in palette order. Null, invalid or unnamed buttons and
 /// buttons the service excludes are dropped, and any that throw are skipped.
 /// </summary>
 static List<FabricationServiceButton> RoutableCornerButtons(FabricationService svc, int paletteIdx)
 {
 var result = new List<FabricationServiceButton>();
 int count;
 try { count = svc.GetButtonCount(paletteIdx); }
 catch (Exception ex) when (ex is not Autodesk.Revit.Exceptions.RegenerationFailedException) { return result; }
 for (int i = 0; i < count; i++)
 {
 try
 {
 var button = svc.GetButton(paletteIdx, i);
 if (button == null || !button.IsValidObject || button.Name == null) continue;
 if (!button.IsValid() || button.IsExcluded()) continue;
 result.Add(button);
 }
 catch (Exception ex) when (ex is not Autodesk.Revit.Exceptions.RegenerationFailedException) { }
 }
 return result;
 }

 /// <summary>
 /// Caches the first name-matched joint per service id, using the same dictionary as
 /// ResolveJointInPalette.
 /// </summary>
 FabricationServiceButton ResolveJointButton(FabricationService svc,
 SpawnState state)
 {
 if (svc == null) return null;
 if (state.JointBtnByService.TryGetValue(svc.ServiceId, out var cached)) return cached;
 var jointBtn = FindFirstJointButton(svc);
 state.JointBtnByService[svc.ServiceId] = jointBtn;
 return jointBtn;
 }

 // Scan every palette for a button whose NAME indicates a weld, coupling,
 // union or slip joint between two fittings.
 static FabricationServiceButton FindFirstJointButton(FabricationService svc)
 {
 int pCount =0;
 try { pCount = svc.PaletteCount; } catch (Exception ex) when (ex is not Autodesk.Revit.Exceptions.RegenerationFailedException) { }
 for (int p =0; p < pCount; p++)
 {
 int bCount;
 try { bCount = svc.GetButtonCount(p); } catch (Exception ex) when (ex is not Autodesk.Revit.Exceptions.RegenerationFailedException) { continue; }
 for (int b =0; b < bCount; b++)
 {
 FabricationServiceButton bt;
 try { bt = svc.GetButton(p, b); } catch (Exception ex) when (ex is not Autodesk.Revit.Exceptions.RegenerationFailedException) { continue; }
 // Names are compared in lowercase. "Shop Weld" and "Butt Weld" match, while "Weld Elbow" and
 // "Weld Tee" are passed over, because the generic weld test excludes elbow and tee names.
 if (bt?.Name == null) continue;
 string nm = bt.Name.ToLowerInvariant();
 if (nm.Contains("field weld") || nm.Contains("shop weld")
 || nm.Contains("coupling") || nm.Contains("union")
 || nm.Contains("slip joint") || nm.Contains("slip-joint")
 || (nm.Contains("weld") && !nm.Contains("elbow") && !nm.Contains("tee")))
 return bt;
 }
 }
 return null;
 }

 // --------------------------------------------------------------------------
 // Place a single straight segment from `a` to `b`. The segment runs along the
 // step direction, offset LATERALLY by RowSpec.OffsetFt from the spine.
 // SpineU = unit vector along (b-a)
 // SpineN = unit vector perpendicular to SpineU in the XY plane
 // RowOrigin = a + SpineN·Offset, RowEnd = b + SpineN·Offset
 // --------------------------------------------------------------------------
 FabricationPart PlaceOneSegment(
 XYZ a, XYZ b,
 (RowSpec Row, FabricationServiceButton Btn, string SizeText) rr,
 ElementId levelId,
 PlaceResult result,
 XYZ overrideStart = null)
 {
 // Perpendicular lateral unit (in plan).
 var SpineU_ = new XYZ(b.X - a.X, b.Y - a.Y,0);
 // Worked case: for a=(0,0), b=(10,0), offset 2 and elevation 9, u is (1,0,0), n is (0,1,0), s is
 // (0,2,9) and e is (10,2,9). A null return means the leg had no plan length.
 if (SpineU_.GetLength() <0.001) return null;
 var u = SpineU_.Normalize();
 var n = new XYZ(-u.Y, u.X,0);
 // Rotating a unit vector keeps its length at 1, so this renormalization only guards against
 // rounding.
 double nm = Math.Sqrt(n.X * n.X + n.Y * n.Y);
 if (nm <1e-9) return null;
 n = n / nm;

 XYZ s, e;
 if (overrideStart != null) {
 // A corner outlet more than 1e-4 ft off the row elevation is refused rather than bending the
 // straight out of level.
 if (Math.Abs(overrideStart.Z - rr.Row.ElevationFt) >1e-4)
 throw new InvalidOperationException(
 "The corner outlet does not match the row elevation.");
 // The fitting was placed at its native radial setback and verified.
 // Restoring that exact outlet avoids changing owned fitting geometry.
 s = overrideStart;
 var preferredEnd = new XYZ(
 b.X + n.X * rr.Row.OffsetFt,
 b.Y + n.Y * rr.Row.OffsetFt,
 rr.Row.ElevationFt);
 MultiSystemRouteGeometry.ForwardLength(
 ToVector(s), ToVector(preferredEnd), ToVector(u));
 e = preferredEnd;
 } else {
 s = new XYZ(a.X + n.X * rr.Row.OffsetFt, a.Y + n.Y * rr.Row.OffsetFt, rr.Row.ElevationFt);
 e = new XYZ(b.X + n.X * rr.Row.OffsetFt, b.Y + n.Y * rr.Row.OffsetFt, rr.Row.ElevationFt);
 }
 MultiSystemRouteGeometry.ForwardLength(
 ToVector(s), ToVector(e), ToVector(u));
 var dir = (e - s).Normalize();

 int condIdx = FindConditionForSize(rr.Btn, rr.SizeText);
 FabricationPart part;
 // A Create failure is reported as a warning and returns null. SpawnSegmentCore then turns the
 // null into a hard error for the leg.
 try { part = FabricationPart.Create(_doc, rr.Btn, condIdx, levelId); }
 catch (Exception ex) when (ex is not Autodesk.Revit.Exceptions.RegenerationFailedException)
 {
 if (result != null && result.Warnings.Count <5)
 result.Warnings.Add($"Create failed (svc {rr.Row.FabServiceId}, btn {rr.Row.PipeButtonIdx}, cond {condIdx}, productEntry '{rr.Row.ProductEntry}'): {ex.Message}");
 return null;
 }
 if (part == null) return null;
 _doc.Regenerate();

 // Size the part before it is rotated and moved into place.
 if (!string.IsNullOrEmpty(rr.SizeText))
 {
 // Sizing prefers the native product list. Connector sizing is tried only when that did not apply,
 // and the product-entry label is written only in that case too. TrySetNativeProductList throws
 // rather than falling back when the list has no unique exact row.
 bool appliedNativeSize = TrySetNativeProductList(part, rr.SizeText);
 bool appliedSize = appliedNativeSize || TrySetConnectorSize(part, rr.SizeText);
 // Also label it so run schedules show the real size.
 bool appliedEntry = appliedNativeSize || TrySetProductEntry(part, rr.SizeText);
 _doc.Regenerate();
 if (!appliedEntry && result != null)
 {
 if (result.Warnings.Count <5) {
 string how = appliedSize ? "connector geometry drove the actual size" : "the part stayed at the service default size";
 result.Warnings.Add($"Product Entry label rejected for '{rr.SizeText}' on cond {condIdx} - {how}.");
 }
 }
 }
 var conns0 = GetEndConnectors(part);
 // The button must yield a two-ended straight, because everything below moves one end and
 // stretches the other.
 if (conns0.Count != 2 || !part.IsAStraight())
 throw new InvalidOperationException(
 "The selected pipe button did not create a two-ended straight.");
 // Checked before any move, so a wrong size fails before the geometry is touched.
 VerifySelectedSize(part, rr.SizeText);
 int startId = conns0[0].Id, endId = conns0[1].Id;

 // Turn the straight in plan so its first connector faces back along the leg.
 var firstConnector = RefreshEnd(part, startId);
 // The first connector must point horizontally, because the turn below is only about the vertical
 // axis.
 var outward = SafeOutward(firstConnector);
 if (Math.Abs(outward.Z) >1e-6)
 throw new InvalidOperationException("The straight's inlet is not horizontal.");
 // The part is turned in plan so its first connector faces back along the leg, -dir. The rotation
 // axis is vertical through that connector, so the connector keeps its location during the turn.
 double alignAngle = SignedAngleOnXY(outward, -dir);
 if (Math.Abs(alignAngle) >1e-9)
 {
 ElementTransformUtils.RotateElement(_doc, part.Id,
 Line.CreateBound(firstConnector.Origin,
 firstConnector.Origin + XYZ.BasisZ), alignAngle);
 _doc.Regenerate();
 }

 // Move the first connector onto the start point.
 firstConnector = RefreshEnd(part, startId);
 // A pure translation puts the first connector on s. Its direction was fixed by the rotation
 // above.
 ElementTransformUtils.MoveElement(_doc, part.Id, s - firstConnector.Origin);
 _doc.Regenerate();

 // Stretch the other end to the end point.
 var freeEndBefore = RefreshEnd(part, endId);
 // The second end is moved to e, which sets the straight's length. Moves within 1e-4 ft are
 // skipped.
 if (freeEndBefore.Origin.DistanceTo(e) >1e-4)
 {
 freeEndBefore.Origin = e;
 _doc.Regenerate();
 }

 // Read both ends again and verify position and direction.
 var firstConn = RefreshEnd(part, startId);
 var freeEndAfter = RefreshEnd(part, endId);

 // Both ends are checked against s and e within 1e-4 ft, and their outward directions against -dir
 // and dir.
 if (firstConn == null || freeEndAfter == null
 || firstConn.Origin.DistanceTo(s) >1e-4
 || freeEndAfter.Origin.DistanceTo(e) >1e-4
 || !MultiSystemRouteGeometry.SameDirection(ToVector(SafeOutward(firstConn)), ToVector(-dir))
 || !MultiSystemRouteGeometry.SameDirection(ToVector(SafeOutward(freeEndAfter)), ToVector(dir)))
 throw new InvalidOperationException(
 "The straight could not match its requested endpoints and direction.");
 return part;
 }

 // Join the new segment to the previous part through their single coincident,
 // opposed pair of free ends.
 int TryCoupleSegments(FabricationPart prev, FabricationPart next, SpawnState state, PlaceResult result)
 {
 // Every pairing of a free end on prev with a free end on next is tested with CanDock. Exactly one
 // pair must qualify. None means a gap and two means ambiguity, and nothing is moved to close
 // either.
 var candidatePairs = GetEndConnectors(prev)
 .SelectMany(prevEnd => GetEndConnectors(next), (prevEnd, nextEnd) => new { prevEnd, nextEnd })
 .Where(pair => !pair.prevEnd.IsConnected && !pair.nextEnd.IsConnected
 && CanDock(pair.prevEnd, pair.nextEnd))
 .Select(pair => new { A = pair.prevEnd, B = pair.nextEnd })
 .ToList();
 if (candidatePairs.Count != 1)
 throw new InvalidOperationException(
 "The route has no unique coincident, opposed connector pair; no pipe was moved to hide the gap.");
 ConnectVerified(candidatePairs[0].A, candidatePairs[0].B, state, result);
 return 1;
 }

 // Fetch a fresh Connector object on `owner` (FabricationPart) by Id. Always
 // re-query ConnectorManager after any regenerate because a stale Connector
 // may be invalid.
 static Connector RefreshEnd(FabricationPart owner, int connId)
 {
 // Looks up the end connector with this id again on the current element. It returns null if the
 // owner was deleted, is invalid, or has no such end.
 try
 {
 if (owner == null || !owner.IsValidObject) return null;
 foreach (Connector c in (owner.ConnectorManager?.Connectors ?? new ConnectorSet()))
 if (c != null && c.ConnectorType == ConnectorType.End && c.Id == connId) return c;
 }
 catch (Exception ex) when (ex is not Autodesk.Revit.Exceptions.RegenerationFailedException) { }
 return null;
 }

 /// <summary>
 /// A null point becomes a non-finite vector, which the IsFinite checks in this file test for,
 /// instead of throwing a null reference inside the geometry helpers.
 /// </summary>
 static Vec3 ToVector(XYZ point) =>
 point != null
 ? new Vec3(point.X, point.Y, point.Z)
 : new Vec3(double.NaN, double.NaN, double.NaN);

 /// <summary>
 /// Picks by the connector's outward normal, unlike FindFreeEndConnectorToward, which picks by
 /// position. Exactly one free end may face the direction, otherwise it throws.
 /// </summary>
 static Connector RequireFreeEndToward(FabricationPart part, XYZ direction)
 {
 var candidates = GetEndConnectors(part).Where(c =>
 !c.IsConnected && MultiSystemRouteGeometry.SameDirection(
 ToVector(SafeOutward(c)), ToVector(direction))).ToList();
 if (candidates.Count != 1)
 throw new InvalidOperationException(
 "The route needs one free connector facing the next leg.");
 return candidates[0];
 }

 /// <summary>
 /// Two ends can join only if they belong to different elements, share domain and shape, and pass
 /// MultiSystemRouteGeometry.CanDock on position and outward normal. Their sizes must also agree
 /// within 1e-5 ft: radius for round, width and height for rectangular or oval. Any other shape is
 /// refused.
 /// </summary>
 static bool CanDock(Connector a, Connector b)
 {
 if (a == null || b == null || a.Owner.Id == b.Owner.Id || a.Domain != b.Domain || a.Shape != b.Shape)
 return false;
 if (!MultiSystemRouteGeometry.CanDock(
 ToVector(a.Origin), ToVector(SafeOutward(a)),
 ToVector(b.Origin), ToVector(SafeOutward(b)))) return false;
 if (a.Shape == ConnectorProfileType.Round)
 return Math.Abs(a.Radius - b.Radius) <= 1e-5;
 if (a.Shape == ConnectorProfileType.Rectangular || a.Shape == ConnectorProfileType.Oval)
 return Math.Abs(a.Width - b.Width) <= 1e-5 && Math.Abs(a.Height - b.Height) <= 1e-5;
 return false;
 }

 /// <summary>
 /// A mate counts only if it is an end on another element, in the same domain, and each connector
 /// reports being connected to the other.
 /// </summary>
 static List<Connector> PhysicalMates(Connector connector) =>
 connector.AllRefs.Cast<Connector>().Where(other =>
 other.Owner.Id != connector.Owner.Id && other.ConnectorType == ConnectorType.End
 && other.Domain == connector.Domain && connector.IsConnectedTo(other)
 && other.IsConnectedTo(connector)).ToList();

 /// <summary>
 /// Accepts two joint shapes. The first is a direct joint where a and b mate only each other, which
 /// returns no extra ids. The second is one inserted two-ended coupling part whose opposite ends
 /// each mate a and b exactly once, which returns the coupling's id so the caller can record it.
 /// Anything else throws.
 /// </summary>
 static List<ElementId> VerifyJoint(Connector a, Connector b)
 {
 if (a == null || b == null || !a.IsConnected || !b.IsConnected || !CanDock(a, b))
 throw new InvalidOperationException(
 "The route joint did not remain coincident and opposed.");
 var aMates = PhysicalMates(a);
 var bMates = PhysicalMates(b);
 if (aMates.Count == 1 && bMates.Count == 1
 && aMates[0].Owner.Id == b.Owner.Id && aMates[0].Id == b.Id
 && bMates[0].Owner.Id == a.Owner.Id && bMates[0].Id == a.Id)
 return new List<ElementId>();
 if (aMates.Count == 1 && bMates.Count == 1 && aMates[0].Owner.Id == bMates[0].Owner.Id
 && aMates[0].Id != bMates[0].Id
 && aMates[0].Owner is FabricationPart coupling && coupling.Id != a.Owner.Id
 && coupling.Id != b.Owner.Id && GetEndConnectors(coupling).Count == 2
 && CanDock(a, aMates[0]) && CanDock(b, bMates[0])
 && PhysicalMates(aMates[0]).Count == 1 && PhysicalMates(bMates[0]).Count == 1)
 return new List<ElementId> { coupling.Id };
 throw new InvalidOperationException(
 "The connected endpoints do not join the intended route parts.");
 }

 /// <summary>
 /// Owner UniqueId plus connector id stays stable across regenerations, so mate sets from before
 /// and after a leg can be compared as strings.
 /// </summary>
 static string ConnectorKey(Connector connector) =>
 connector.Owner.UniqueId + ":" + connector.Id.ToString();

 sealed class EndSnapshot
 {
 public string Owner;
 public int Connector;
 public XYZ Point;
 public XYZ Direction;
 public HashSet<string> Mates;
 }

 /// <summary>
 /// Throws if any placed id no longer resolves. The owners of mates are included, for example an
 /// existing pipe the route joined, so their joints are checked too. Owners are then deduplicated
 /// by UniqueId, and only connected ends are snapshotted.
 /// </summary>
 List<EndSnapshot> CaptureConnectedEnds(IEnumerable<ElementId> ids)
 {
 var elements = ids.Distinct().Select(_doc.GetElement).ToList();
 if (elements.Any(element => element == null))
 throw new InvalidOperationException(
 "A previously placed route part was removed. Start a new route before continuing.");
 var mateOwners = elements.SelectMany(GetEndConnectors).Where(c => c.IsConnected)
 .SelectMany(PhysicalMates).Select(c => c.Owner).ToList();
 var snapshotOwners = elements.Concat(mateOwners)
 .GroupBy(element => element.UniqueId).Select(g => g.First()).ToList();
 return snapshotOwners.SelectMany(GetEndConnectors).Where(c => c.IsConnected)
 .Select(c => new EndSnapshot
 {
 Owner = c.Owner.UniqueId,
 Connector = c.Id,
 Point = c.Origin,
 Direction = SafeOutward(c),
 Mates = new HashSet<string>(PhysicalMates(c).Select(ConnectorKey)),
 }).ToList();
 }

 /// <summary>
 /// Each saved end must still exist, still be connected, be within 1e-4 ft of its old origin, face
 /// the same way, and have exactly the same mate set. Ends that were free when captured are not
 /// compared.
 /// </summary>
 void VerifyConnectedEnds(IEnumerable<EndSnapshot> snapshots)
 {
 foreach (var saved in snapshots)
 {
 var current = GetEndConnectors(_doc.GetElement(saved.Owner))
 .SingleOrDefault(c => c.Id == saved.Connector);
 if (current == null || !current.IsConnected
 || current.Origin.DistanceTo(saved.Point) > 1e-4
 || !MultiSystemRouteGeometry.SameDirection(ToVector(SafeOutward(current)), ToVector(saved.Direction))
 || !saved.Mates.SetEquals(PhysicalMates(current).Select(ConnectorKey)))
 throw new InvalidOperationException(
 "Routing changed an existing connection; the segment was rolled back.");
 }
 }

 /// <summary>
 /// Joins two free, dockable ends. It tries FabricationPart.ConnectAndCouple first and a plain
 /// ConnectTo second, each in its own subtransaction. An attempt is committed only if VerifyJoint
 /// accepts the result and no end of either part moved or turned. Any coupling part that was
 /// created is then recorded in the state and the result.
 /// </summary>
 void ConnectVerified(Connector a, Connector b, SpawnState state,
 PlaceResult result)
 {
 if (a == null || b == null || a.IsConnected || b.IsConnected || !CanDock(a, b))
 throw new InvalidOperationException(
 "Only matching, coincident, opposed free endpoints can be joined.");
 var ownerA = (FabricationPart)a.Owner;
 var ownerB = (FabricationPart)b.Owner;
 int idA = a.Id, idB = b.Id;
 // Poses of all ends of both parts are captured, not just the two being joined. A couple that
 // slides either part is caught. Mates are left null because only position and direction are
 // compared here.
 var unchanged = GetEndConnectors(ownerA).Concat(GetEndConnectors(ownerB))
 .Select(c => new EndSnapshot
 {
 Owner = c.Owner.UniqueId,
 Connector = c.Id,
 Point = c.Origin,
 Direction = SafeOutward(c),
 }).ToList();
 string lastError = null;
 // Try the fabrication couple first, then a plain connection. Verify after
 // every attempt and roll back a failed one.
 for (int attempt = 0; attempt < 2; attempt++)
 {
 using var subTransaction = new SubTransaction(_doc);
 if (subTransaction.Start() != TransactionStatus.Started)
 throw new InvalidOperationException("Could not start the route joint.");
 try
 {
 // The connectors are fetched again on each attempt, because a rolled-back first attempt can
 // invalidate the earlier objects.
 a = RefreshEnd(ownerA, idA);
 b = RefreshEnd(ownerB, idB);
 if (attempt == 0)
 {
 if (!FabricationPart.ConnectAndCouple(_doc, a, b))
 throw new InvalidOperationException(
 "The fabrication coupling operation reported failure.");
 }
 else a.ConnectTo(b);
 _doc.Regenerate();
 var freshA = RefreshEnd(ownerA, idA);
 var freshB = RefreshEnd(ownerB, idB);
 var joinedIds = VerifyJoint(freshA, freshB);
 foreach (var pose in unchanged)
 {
 var current = GetEndConnectors(_doc.GetElement(pose.Owner))
 .SingleOrDefault(c => c.Id == pose.Connector);
 if (current == null || current.Origin.DistanceTo(pose.Point) > 1e-4
 || !MultiSystemRouteGeometry.SameDirection(ToVector(SafeOutward(current)), ToVector(pose.Direction)))
 throw new InvalidOperationException(
 "Joining would move or rotate a route part.");
 }
 if (subTransaction.Commit() != TransactionStatus.Committed)
 throw new InvalidOperationException("The route joint was rejected.");
 foreach (var id in joinedIds)
 {
 if (!state.AllPlaced.Contains(id)) state.AllPlaced.Add(id);
 if (!result.PlacedIds.Contains(id.Value)) result.PlacedIds.Add(id.Value);
 }
 return;
 }
 catch (Autodesk.Revit.Exceptions.RegenerationFailedException) { throw; }
 catch (Exception ex) when (ex is not Autodesk.Revit.Exceptions.RegenerationFailedException)
 {
 lastError = ex.Message;
 if (subTransaction.GetStatus() == TransactionStatus.Started
 && subTransaction.RollBack() != TransactionStatus.RolledBack)
 throw new InvalidOperationException(
 "The failed route joint could not be rolled back.");
 }
 }
 throw new InvalidOperationException(
 "The route joint could not be verified: " + lastError);
 }

 // Solve the centerline elevation that puts the outer envelope, insulation
 // included, on the requested bottom.
 double CenterlineForBottom(FabricationPart part, double bottom)
 {
 // The outer half-height is the largest over both ends. For round ends it is the radius. For
 // rectangular or oval ends it is the vertical extent from Width and Height weighted by how
 // upright each basis axis is: a 12 x 8 inch duct with BasisY vertical gives (0 x 1.0 + 1 x
 // 0.6667) / 2 = 0.3333 ft. Other shapes give NaN. Insulation thickness is passed alongside.
 var ends = GetEndConnectors(part);
 if (ends.Count != 2)
 throw new InvalidOperationException("The straight has no measurable envelope.");
 double outerHalf = ends.Max(c => c.Shape == ConnectorProfileType.Round ? c.Radius
 : c.Shape == ConnectorProfileType.Rectangular || c.Shape == ConnectorProfileType.Oval
 ? (Math.Abs(c.CoordinateSystem.BasisX.Z) * c.Width
 + Math.Abs(c.CoordinateSystem.BasisY.Z) * c.Height) / 2.0 : double.NaN);
 double insulation = part.InsulationThickness;
 return MultiSystemRouteGeometry.CenterlineForBottom(bottom, outerHalf, insulation);
 }

 static void VerifyRowElevation(FabricationPart part, double elevation,
 XYZ direction)
 {
 var ends = GetEndConnectors(part);
 // A NaN or infinite elevation, a non-finite end, or any end off the elevation by more than 1e-4
 // ft fails. So does anything other than one end facing each way along the leg.
 if (ends.Count != 2 || double.IsNaN(elevation) || double.IsInfinity(elevation)
 || ends.Any(c => !ToVector(c.Origin).IsFinite || Math.Abs(c.Origin.Z - elevation) >1e-4)
 || ends.Count(c => MultiSystemRouteGeometry.SameDirection(ToVector(SafeOutward(c)), ToVector(direction))) != 1
 || ends.Count(c => MultiSystemRouteGeometry.SameDirection(ToVector(SafeOutward(c)), ToVector(-direction))) != 1)
 throw new InvalidOperationException(
 "The straight left its configured row elevation or direction.");
 }

 static void VerifySelectedSize(FabricationPart part, string size)
 {
 // A blank size skips the check. "4" needs every end to be round with diameter 4/12 = 0.3333 ft
 // within 1e-5. "12x10" needs rectangular or oval ends of 1.0 by 0.8333 ft.
 if (string.IsNullOrWhiteSpace(size)) return;
 bool rect = TryParseRectangularSize(size, out double width, out double height);
 double diameter = rect ? 0 : ParseDiameterInches(size);
 if (!rect && diameter <= 0)
 throw new InvalidOperationException("The selected pipe size could not be interpreted.");
 foreach (var c in GetEndConnectors(part))
 {
 bool matched = rect
 && (c.Shape == ConnectorProfileType.Rectangular || c.Shape == ConnectorProfileType.Oval)
 && Math.Abs(c.Width - width / 12.0) < 1e-5
 && Math.Abs(c.Height - height / 12.0) < 1e-5;
 if (!rect) matched = c.Shape == ConnectorProfileType.Round && Math.Abs(c.Radius * 2 - diameter / 12.0) < 1e-5;
 if (!matched)
 throw new InvalidOperationException(
 "The fabrication part did not take the selected size.");
 }
 }

 // End connectors of a fabrication part or an MEP family instance.
 static IList<Connector> GetEndConnectors(Element el)
 {
 // Handles fabrication parts and MEP family instances. Other elements, including null, give an
 // empty list. A failure while reading returns whatever was collected before it.
 var result = new List<Connector>();
 try
 {
 ConnectorManager manager = null;
 if (el is FabricationPart part) manager = part.ConnectorManager;
 else if (el is FamilyInstance instance) manager = instance.MEPModel?.ConnectorManager;
 if (manager == null) return result;
 foreach (Connector c in manager.Connectors)
 if (c != null && c.ConnectorType == ConnectorType.End) result.Add(c);
 }
 catch (Exception ex) when (ex is not Autodesk.Revit.Exceptions.RegenerationFailedException) { }
 return result;
 }

 // Outward normal of a connector from its CoordinateSystem; zero when unavailable.
 static XYZ SafeOutward(Connector c)
 {
 // The connector's local Z axis is used as its outward direction. The zero vector returned on
 // failure will not match any direction in the SameDirection checks.
 try
 {
 var basisZ = c.CoordinateSystem.BasisZ;
 if (basisZ == null || basisZ.IsZeroLength()) return XYZ.Zero;
 return basisZ.Normalize();
 }
 catch (Exception ex) when (ex is not Autodesk.Revit.Exceptions.RegenerationFailedException)
 {
 return XYZ.Zero;
 }
 }

 /// <summary>
 /// Gives the counterclockwise plan angle from a to b in -π..π. For a=(1,0) and b=(0,1), cross is 1
 /// and dot is 0, giving +π/2. For b=(-1,0) it gives π. If either vector has no plan length, 0 is
 /// returned.
 /// </summary>
 static double SignedAngleOnXY(XYZ a, XYZ b)
 {
 var A = new XYZ(a.X, a.Y,0);
 var B = new XYZ(b.X, b.Y,0);
 if (A.IsZeroLength() || B.IsZeroLength()) return 0;
 A = A.Normalize(); B = B.Normalize();
 var cross = A.X * B.Y - A.Y * B.X;
 var dot = A.X * B.X + A.Y * B.Y;
 return Math.Atan2(cross, dot);
 }

 // Parse rectangular-size strings — returns widthIn / heightIn if TYPESIZE is a WxH form.
 // Recognized: "12 x 10 x 8", "12 x 10", "12x10". Unit defaults to inches.
 static bool TryParseRectangularSize(string s, out double widthIn, out double heightIn)
 {
 // Only the first two dimensions are read. "12 x 10 x 8" captures "12 " and "10 ", giving 12 and
 // 10, and "2-1/2x1-1/2" gives 2.5 and 1.5. Both must parse above zero.
 widthIn =0; heightIn =0;
 if (string.IsNullOrWhiteSpace(s)) return false;
 var m = Regex.Match(s.Trim(), @"^\s*([0-9][0-9./\-\s]*)\s*[xX]\s*([0-9][0-9./\-\s]*)");
 if (!m.Success) return false;
 widthIn = ParseDiameterInches(m.Groups[1].Value);
 heightIn = ParseDiameterInches(m.Groups[2].Value);
 return widthIn >0 && heightIn >0;
 }

 static bool TrySetProductEntry(FabricationPart part, string sizeText)
 {
 try
 {
 // Returns false when the parameter is missing or read-only, or when Set rejects the text.
 var param = part.get_Parameter(BuiltInParameter.FABRICATION_PART_PRODUCT_ENTRY);
 if (param == null || param.IsReadOnly) return false;
 return param.Set(sizeText);
 }
 catch (Exception ex) when (ex is not Autodesk.Revit.Exceptions.RegenerationFailedException)
 {
 return false;
 }
 }

 // Select the native product-list row whose name matches the requested round size.
 bool TrySetNativeProductList(FabricationPart part, string sizeText)
 {
 // Applies only to round sizes on parts that have a product list, where ProductListEntry is not
 // negative. With entries "3/4", "1" and "1-1/4" and size "1", only index 1 parses to 1.0 and is
 // chosen. Zero or several matches throw instead of keeping the default row.
 if (part.ProductListEntry < 0 || TryParseRectangularSize(sizeText, out _, out _)) return false;
 double desired = ParseDiameterInches(sizeText);
 if (desired <= 0)
 throw new InvalidOperationException("The selected native pipe product size is invalid.");
 var matches = Enumerable.Range(0, part.GetProductListEntryCount())
 .Where(index => Math.Abs(ParseDiameterInches(part.GetProductListEntryName(index)) - desired) < 1e-5)
 .ToList();
 if (matches.Count != 1)
 throw new InvalidOperationException(
 "The native product list has no unique exact row for " + sizeText + "; no default pipe size was substituted.");
 part.ProductListEntry = matches[0];
 _doc.Regenerate();
 VerifySelectedSize(part, sizeText);
 FentaRel.Services.Hangers.RackPipeEnvelope.OutsideDiameter(part);
 return true;
 }

 // Write the requested size onto the part's end connectors (width/height or radius, in feet).
 bool TrySetConnectorSize(FabricationPart part, string sizeText)
 {
 // Sizes are written to every end connector in feet. For a round size, "2" gives radius 2 / 2 / 12
 // = 0.0833 ft. For "12x10", width is 1.0 ft and height is 0.8333 ft. The method returns true if
 // any single write succeeded.
 if (part == null || string.IsNullOrWhiteSpace(sizeText)) return false;
 bool applied = false;
 if (TryParseRectangularSize(sizeText, out double widthIn, out double heightIn))
 {
 double widthFt = widthIn / 12.0;
 double heightFt = heightIn / 12.0;
 try
 {
 foreach (Connector c in (part.ConnectorManager?.Connectors ?? new ConnectorSet()))
 {
 if (c == null || c.ConnectorType != ConnectorType.End) continue;
 try { c.Width = widthFt; applied = true; }
 catch (Exception ex) when (ex is not Autodesk.Revit.Exceptions.RegenerationFailedException) { }
 try { c.Height = heightFt; applied = true; }
 catch (Exception ex) when (ex is not Autodesk.Revit.Exceptions.RegenerationFailedException) { }
 }
 if (applied) _doc.Regenerate();
 }
 catch (Exception ex) when (ex is not Autodesk.Revit.Exceptions.RegenerationFailedException) { }
 return applied;
 }

 double diameterIn = ParseDiameterInches(sizeText);
 if (diameterIn <= 0) return false;
 double radiusFt = diameterIn / 2.0 / 12.0;
 try
 {
 foreach (Connector c in (part.ConnectorManager?.Connectors ?? new ConnectorSet()))
 {
 if (c == null || c.ConnectorType != ConnectorType.End) continue;
 try { c.Radius = radiusFt; applied = true; }
 catch (Exception ex) when (ex is not Autodesk.Revit.Exceptions.RegenerationFailedException) { }
 }
 if (applied) _doc.Regenerate();
 }
 catch (Exception ex) when (ex is not Autodesk.Revit.Exceptions.RegenerationFailedException) { }
 return applied;
 }

 /// <summary>
 /// Picks the narrowest condition whose parsed range covers the round size. It returns 0 when there
 /// are one or fewer conditions, the size is rectangular or unparseable, or nothing covers it. With
 /// "Up to 2", "3 to 6" and "Above 6", size 4 picks "3 to 6". Size 6 also picks "3 to 6", because
 /// its span of 3 beats the open-ended one. Ties keep the earlier condition.
 /// </summary>
 static int FindConditionForSize(FabricationServiceButton btn, string sizeText)
 {
 int condCount =0;
 try { condCount = btn.ConditionCount; } catch (Exception ex) when (ex is not Autodesk.Revit.Exceptions.RegenerationFailedException) { }
 if (condCount <=1) return 0;

 double desiredIn;
 // Rectangular size (e.g. "12x10") — return 0 and let the native button pick.
 if (TryParseRectangularSize(sizeText, out _, out _))
 return 0;
 desiredIn = ParseDiameterInches(sizeText);
 if (desiredIn <=0) return 0;

 int bestIdx =0; double bestSpan = double.MaxValue; bool sawRange = false;
 for (int c =0; c < condCount; c++)
 {
 string desc = "";
 try { desc = btn.GetConditionDescription(c) ?? ""; }
 catch (Exception ex) when (ex is not Autodesk.Revit.Exceptions.RegenerationFailedException) { }
 var (minIn, maxIn) = ParseSizeRange(desc);
 if (minIn <0) continue; // unrecognized condition

 // Only consider sizes inside the condition's covered range.
 // (Above-only conditions extend maxIn to effectively infinite.)
 if (desiredIn < minIn -0.001 || desiredIn > maxIn +0.001) continue;
 double span = maxIn - minIn;
 if (!sawRange || span < bestSpan)
 {
 sawRange = true; bestSpan = span; bestIdx = c;
 }
 }
 return bestIdx;
 }

 // Parse a condition description into (minInches, maxInches). Returns (-1, -1) when
 // unrecognized — so an unrecognized condition is skipped and the numbers that ARE
 // recognized pick the tightest cover.
 static (double min, double max) ParseSizeRange(string desc)
 {
 // The order matters: below/up-to is tested before above/over, then unrestricted, then an A-to-B
 // split, then a single exact size widened by ±0.001. "Below 2" gives (0, 2), "Over 6" gives (6,
 // 1e6), and "4" gives (3.999, 4.001).
 if (string.IsNullOrWhiteSpace(desc)) return (-1, -1);
 string d = desc.ToLowerInvariant();

 // "up to X", "below X"
 if (d.Contains("below") || d.Contains("up to"))
 {
 double n = ParseDiameterInches(Regex.Match(desc, @"\d.*").Value);
 if (n > 0) return (0, n);
 }
 if (d.Contains("above") || d.Contains("over"))
 {
 double n = ParseDiameterInches(Regex.Match(desc, @"\d.*").Value);
 if (n > 0) return (n, 1e6);
 }
 if (d.Contains("unrestricted") || d.Trim() == "")
 return (0, 1e6);

 // "A to B" or "A - B" or "A–B"
 var ms = Regex.Split(d, @"\s+to\s+|\s*-\s*(?=\d)|\s*–\s*");
 if (ms.Length >= 2)
 {
 double a = ParseDiameterInches(ms[0]);
 double b = ParseDiameterInches(ms[ms.Length -1]);
 if (a >0 && b >0 && b >= a) return (a, b);
 }

 // Single number (exact size)
 double single = ParseDiameterInches(desc);
 if (single >0) return (single - 0.001, single + 0.001);

 return (-1, -1);
 }

 // Read the leading diameter of the condition at `condIdx` as a pipe-size label
 // (e.g. "4\""); returns "" when the condition has no parseable diameter.
 static string ExtractSizeFromCondition(FabricationServiceButton btn, int condIdx)
 {
 // Reads the leading number of the condition description as a diameter and formats it: "4 to 6"
 // gives "4\"". An out-of-range index, an unreadable description or no number gives "".
 try
 {
 var cc = btn.ConditionCount;
 if (condIdx <0 || condIdx >= cc) return "";
 string desc = btn.GetConditionDescription(condIdx) ?? "";
 double diamIn = ParseDiameterInches(desc);
 if (diamIn <=0) return "";
 return FormatPipeSize(diamIn);
 }
 catch (Exception ex) when (ex is not Autodesk.Revit.Exceptions.RegenerationFailedException) { return ""; }
 }

 // Parse a diameter string like "1/2", "2-1/2", "3", "3/4" → inches (double). 0 on invalid.
 static double ParseDiameterInches(string s)
 {
 // Reads a leading fraction, or a whole number with an optional fraction after a hyphen or space.
 // "3/4" gives 0.75, "2-1/2" and "2 1/2" give 2.5, and "4\"" gives 4. Decimals are not recognized,
 // so "1.5" reads as 1. Text without a leading digit gives 0.
 if (string.IsNullOrWhiteSpace(s)) return 0;
 var m = Regex.Match(s.TrimStart(), @"^(?:(\d+/\d+)|(\d+)(?:\s*[-\s]\s*(\d+/\d+))?)");
 if (!m.Success) return 0;
 double val =0;
 if (m.Groups[1].Success) val = ParseFraction(m.Groups[1].Value);
 else
 {
 if (double.TryParse(m.Groups[2].Value, out double whole)) val += whole;
 if (m.Groups[3].Success) val += ParseFraction(m.Groups[3].Value);
 }
 return val;
 }

 static double ParseFraction(string frac)
 {
 // Anything other than exactly one slash, a non-numeric part or a zero denominator gives 0, which
 // callers treat as unparseable.
 var p = frac.Split('/');
 if (p.Length != 2) return 0;
 if (!double.TryParse(p[0], out double num)) return 0;
 if (!double.TryParse(p[1], out double den) || den ==0) return 0;
 return num / den;
 }

 static string FormatPipeSize(double diamIn)
 {
 var map = new (double val, string label)[]
 {
 (0.125,"1/8\""), (0.25,"1/4\""), (0.375,"3/8\""),
 (0.5,"1/2\""), (0.75,"3/4\""), (1.0,"1\""),
 (1.25,"1-1/4\""), (1.5,"1-1/2\""), (2.0,"2\""),
 (2.5,"2-1/2\""), (3.0,"3\""), (3.5,"3-1/2\""),
 (4,"4\""), (5,"5\""), (6,"6\""),
 (8,"8\""), (10,"10\""), (12,"12\""),
 (14,"14\""), (16,"16\""), (18,"18\""), (20,"20\""),
 (24,"24\""),(30,"30\""),(36,"36\""),
 };
 // A value within 0.01 of a table entry takes that label, so 2.5 gives "2-1/2\"". Anything else is
 // printed with up to two decimals, so 2.75 gives "2.75\"".
 foreach (var (val, label) in map)
 if (Math.Abs(diamIn - val) <0.01) return label;
 return diamIn.ToString("0.##") +"\"";
 }

 // Tag the route's parts with the rack id in extensible storage.
 void StampRackIds(IList<ElementId> ids, string rackId)
 {
 // The schema is created with public read and write access the first time it is missing. Setting
 // the entity replaces any earlier value of this schema on the element. Elements that cannot be
 // resolved or written are skipped.
 try
 {
 var schema = Schema.Lookup(RACK_SCHEMA_GUID);
 if (schema == null)
 {
 var sb = new SchemaBuilder(RACK_SCHEMA_GUID);
 sb.SetSchemaName(RACK_SCHEMA_NAME);
 sb.SetReadAccessLevel(AccessLevel.Public);
 sb.SetWriteAccessLevel(AccessLevel.Public);
 sb.AddSimpleField(RACK_FIELD_NAME, typeof(string));
 schema = sb.Finish();
 }
 foreach (var id in ids)
 {
 var el = _doc.GetElement(id);
 if (el == null) continue;
 try
 {
 var entity = new Entity(schema);
 entity.Set(RACK_FIELD_NAME, rackId);
 el.SetEntity(entity);
 }
 catch (Exception ex) when (ex is not Autodesk.Revit.Exceptions.RegenerationFailedException) { }
 }
 }
 catch (Exception ex) when (ex is not Autodesk.Revit.Exceptions.RegenerationFailedException) { }
 }

 // Align the first shared-rack rows so they bear on one common rack level.
 void EstablishFirstSharedBottom(IList<RowSpec> rows, SpawnState state, PlaceResult result, XYZ direction)
 {
 // Used only on the first shared-rack leg. Every row's newest straight must still be an
 // unconnected pipe, so moving it vertically cannot break a joint. Each row's start Z, offset,
 // outside diameter and insulation go into RackBearingPlan, and each pipe is moved to the plan's
 // center Z. That Z becomes the row elevation that later legs reuse.
 var members = rows.Select((row, index) => new
 {
 Row = row,
 Index = index,
 Pipe = _doc.GetElement(state.LastPartByRow[index]) as FabricationPart,
 }).ToList();
 if (members.Any(member => member.Pipe == null
 || !FentaRel.Services.Hangers.RackSelectedPipeClassifier.IsPipe(member.Pipe)
 || GetEndConnectors(member.Pipe).Any(connector => connector.IsConnected)))
 throw new InvalidOperationException(
 "Shared rack start alignment requires every new row to remain an unconnected straight pipe.");
 var plan = FentaRel.Services.Hangers.RackBearingPlan.Create(members.Select(member =>
 {
 var start = (member.Pipe.Location as LocationCurve)?.Curve?.GetEndPoint(0);
 if (start == null)
 throw new InvalidOperationException("A new routed row has no measurable centerline.");
 return new FentaRel.Services.Hangers.RackBearingPlan.Member
 {
 Id = member.Pipe.Id.Value,
 CenterZ = start.Z,
 Across = member.Row.OffsetFt,
 OutsideDiameter = FentaRel.Services.Hangers.RackPipeEnvelope.OutsideDiameter(member.Pipe),
 Insulation = FentaRel.Services.Hangers.TrapezeInsulation.Thickness(member.Pipe),
 };
 }), true, null);
 foreach (var member in members)
 {
 double current = state.CenterlineZByRow[member.Index];
 double target = plan.CenterZ[member.Pipe.Id.Value];
 // Moves under 1e-8 ft are skipped, but the recorded elevation still takes the plan value.
 if (Math.Abs(target - current) > 1e-8)
 ElementTransformUtils.MoveElement(_doc, member.Pipe.Id, new XYZ(0, 0, target - current));
 state.CenterlineZByRow[member.Index] = target;
 }
 _doc.Regenerate();
 foreach (var member in members)
 VerifyRowElevation(member.Pipe, state.CenterlineZByRow[member.Index], direction);
 result.BottomAligned += members.Count;
 }


 /// <summary>
 /// Exposes one new elbow to MultiSystemElbowPreparation. It reads the two free end directions,
 /// lists the editable bend-angle dimensions, opens each trial as its own subtransaction, writes an
 /// angle with a regenerate, and verifies validity and size. Only a RegenerationFailedException is
 /// reported as fatal.
 /// </summary>
 sealed class NativeElbowPreparation : IRouteElbowPreparation
 {
 private readonly MultiSystemRouter _router;
 private readonly FabricationPart _part;
 private readonly string _size;
 internal NativeElbowPreparation(
 MultiSystemRouter router, FabricationPart part, string size)
 { _router = router; _part = part; _size = size; }
 public (FentaRel.Services.Clash.Core.Vec3 First,
 FentaRel.Services.Clash.Core.Vec3 Conjugate)
 ReadDirections()
 {
 var ends = MultiSystemRouter.GetEndConnectors(_part);
 // Reading directions requires both ends to be free, because the bend is prepared before the elbow
 // is docked.
 if (ends.Count != 2 || ends.Any(c => c.IsConnected))
 throw new InvalidOperationException(
 "A route elbow must have exactly two free end connectors before docking.");
 return (MultiSystemRouter.ToVector(MultiSystemRouter.SafeOutward(ends[0])),
 MultiSystemRouter.ToVector(MultiSystemRouter.SafeOutward(ends[1])));
 }
 public IReadOnlyList<string> EditableBendDimensions()
 {
 var names = _part.GetDimensions().Where(d =>
 d.IsModifiable && d.Type == FabricationDimensionType.Angle
 && d.UnitType == FabricationDimensionUnitType.Angle)
 .Select(d => d.Name).Distinct(StringComparer.Ordinal).ToList();
 // With one or no angle dimension the list is returned as is. With several, only names that are
 // exactly angle, bend, bend angle, elbow or elbow angle, in any case, are kept.
 return names.Count <=1 ? names : names.Where(name => Regex.IsMatch(
 name ?? "", @"^(?:angle|bend(?:\s+angle)?|elbow(?:\s+angle)?)$",
 RegexOptions.IgnoreCase | RegexOptions.CultureInvariant)).ToList();
 }
 public IRouteElbowAngleAttempt BeginAttempt() =>
 new NativeElbowAngleAttempt(_router._doc);
 public void SetBendAngle(string name, double radians)
 {
 // Single throws when the name is not unique among the modifiable angle dimensions, so an
 // ambiguous definition is not written.
 var definition = _part.GetDimensions().Single(d =>
 d.Name == name && d.IsModifiable && d.Type == FabricationDimensionType.Angle
 && d.UnitType == FabricationDimensionUnitType.Angle);
 _part.SetDimensionValue(definition, radians);
 _router._doc.Regenerate();
 }
 public void VerifyResult()
 {
 if (_part.ValidationStatus != Autodesk.Revit.DB.Fabrication.ValidationStatus.Valid)
 throw new InvalidOperationException(
 "Revit reports invalid fabrication dimensions or material.");
 VerifySelectedSize(_part, _size);
 }
 public bool IsFatal(Exception error) =>
 error is Autodesk.Revit.Exceptions.RegenerationFailedException;
 }

 /// <summary>
 /// Wraps one trial angle in a subtransaction started at construction. Dispose rolls back anything
 /// not committed, throws if that rollback fails, and disposes the subtransaction in every case.
 /// </summary>
 sealed class NativeElbowAngleAttempt : IRouteElbowAngleAttempt, IDisposable
 {
 private readonly SubTransaction _transaction;
 internal NativeElbowAngleAttempt(Document doc)
 {
 _transaction = new SubTransaction(doc);
 if (_transaction.Start() != TransactionStatus.Started)
 { _transaction.Dispose(); throw new InvalidOperationException(
 "Could not start the elbow angle adjustment."); }
 }
 public void Commit()
 {
 if (_transaction.Commit() != TransactionStatus.Committed)
 throw new InvalidOperationException(
 "Revit rejected the elbow angle adjustment.");
 }
 public void Dispose()
 {
 try {
 if (_transaction.GetStatus() == TransactionStatus.Started
 && _transaction.RollBack() != TransactionStatus.RolledBack)
 throw new InvalidOperationException(
 "The elbow angle adjustment could not be rolled back.");
 }
 finally { _transaction.Dispose(); }
 }
 }

 public class PlaceResult
 {
 public bool Ok { get; set; }
 public int PipesPlaced { get; set; }
 public int ElbowsPlaced { get; set; }
 public int CouplingsPlaced { get; set; }
 public int HangersPlaced { get; set; }
 public int BottomAligned { get; set; }
 public string RackId { get; set; }
 public string Error { get; set; }
 // Revit element ids of every part this route placed (pipes/elbows/couplings/
 // hangers). Lets a caller select/swap the whole route as one transaction.
 public List<long> PlacedIds { get; set; } = new List<long>();
 public List<string> Warnings { get; set; } = new List<string>();
 /// <summary>
 /// The member-wise clone copies the counters and strings, and the two lists are copied into new
 /// lists. Adds made to the live result afterwards therefore do not reach the snapshot.
 /// </summary>
 public PlaceResult CopyForAttempt()
 {
 var copy = (PlaceResult)MemberwiseClone();
 copy.PlacedIds = new List<long>(PlacedIds);
 copy.Warnings = new List<string>(Warnings);
 return copy;
 }
 }

 // Persistent spawn state for live two-click routing — keeps track of the
 // previous segment per row so consecutive calls share miter + stamp.
 public class SpawnState
 {
 /// <summary>
 /// Overwritten by Place with the result's rack id. A state built directly keeps its own random id.
 /// </summary>
 public string RackId { get; set; } = Guid.NewGuid().ToString("N");
 /// <summary>
 /// These three maps are keyed by row index, so rows must keep their order across legs.
 /// LastPartByRow and LastDirByRow are cleared per stroke by Place, while CenterlineZByRow persists
 /// for the route.
 /// </summary>
 public Dictionary<int, ElementId> LastPartByRow { get; set; } = new Dictionary<int, ElementId>();
 public Dictionary<int, XYZ> LastDirByRow { get; set; } = new Dictionary<int, XYZ>();
 public Dictionary<int, double> CenterlineZByRow { get; set; } = new Dictionary<int, double>();
 public bool HangersFinalized {get;set;}
 /// <summary>
 /// Every element this route created or recorded: straights, chain parts, couplings and supports.
 /// SpawnSegment snapshots their connected ends, and the support paths use it as the set of owned
 /// hosts.
 /// </summary>
 public List<ElementId> AllPlaced { get; set; } = new List<ElementId>();
 public List<DeferredRouteHangerHost> PendingHangerHosts { get; set; } = new List<DeferredRouteHangerHost>();
 public int Couplings {get;set;}
 public int Elbows {get;set;}

 // Cache resolved elbow, hanger + joint buttons so the pointer loop doesn't
 // re-enumerate palettes on every segment. null value means "scanned and none found".
 public Dictionary<int, FabricationServiceButton> ElbowBtnByService { get; set; } = new Dictionary<int, FabricationServiceButton>();
 public Dictionary<int, FabricationServiceButton> HangerBtnByService { get; set; } = new Dictionary<int, FabricationServiceButton>();
 public Dictionary<int, FabricationServiceButton> JointBtnByService { get; set; } = new Dictionary<int, FabricationServiceButton>();
 /// <summary>
 /// Copies each collection so the snapshot stays frozen while the live state grows. The element
 /// ids, XYZ values and cached buttons inside them are shared, not duplicated.
 /// </summary>
 public SpawnState CopyForAttempt()
 {
 var copy = (SpawnState)MemberwiseClone();
 copy.LastPartByRow = new Dictionary<int, ElementId>(LastPartByRow);
 copy.LastDirByRow = new Dictionary<int, XYZ>(LastDirByRow);
 copy.CenterlineZByRow = new Dictionary<int, double>(CenterlineZByRow);
 copy.AllPlaced = new List<ElementId>(AllPlaced);
 copy.PendingHangerHosts = new List<DeferredRouteHangerHost>(PendingHangerHosts);
 copy.ElbowBtnByService = new Dictionary<int, FabricationServiceButton>(ElbowBtnByService);
 copy.HangerBtnByService = new Dictionary<int, FabricationServiceButton>(HangerBtnByService);
 copy.JointBtnByService = new Dictionary<int, FabricationServiceButton>(JointBtnByService);
 return copy;
 }
 }

 /// Restores routing state and results to a saved checkpoint after a failed
 /// attempt whose nested Revit transaction was rolled back.
 internal static void RestoreAttempt(
 SpawnState target, SpawnState saved,
 PlaceResult result, PlaceResult before)
 {
 // The saved collections are assigned directly, not copied, so after a restore the snapshot's
 // collections are the live ones and the snapshot must not be used again.
 target.RackId = saved.RackId;
 target.LastPartByRow = saved.LastPartByRow;
 target.LastDirByRow = saved.LastDirByRow;
 target.CenterlineZByRow = saved.CenterlineZByRow;
 target.AllPlaced = saved.AllPlaced;
 target.PendingHangerHosts = saved.PendingHangerHosts;
 target.HangersFinalized = saved.HangersFinalized;
 target.Couplings = saved.Couplings;
 target.Elbows = saved.Elbows;
 target.ElbowBtnByService = saved.ElbowBtnByService;
 target.HangerBtnByService = saved.HangerBtnByService;
 target.JointBtnByService = saved.JointBtnByService;

 result.Ok = before.Ok;
 result.PipesPlaced = before.PipesPlaced;
 result.ElbowsPlaced = before.ElbowsPlaced;
 result.CouplingsPlaced = before.CouplingsPlaced;
 result.HangersPlaced = before.HangersPlaced;
 result.BottomAligned = before.BottomAligned;
 result.RackId = before.RackId;
 result.PlacedIds = before.PlacedIds;
 result.Warnings = before.Warnings;
 result.Error = before.Error;
 }

 /// <summary>
 /// When set, these loaders replace the project-level loaders in CaptureRouteSupportSettings and
 /// FinalizeConfiguredSupports.
 /// </summary>
 internal Func<Document, FentaRel.Models.HangerSettings> RouteHangerSettingsLoader { get; set; }
 internal Func<Document, FentaRel.Models.PipeRackSettings> RouteRackSettingsLoader { get; set; }

 internal void CaptureRouteSupportSettings(HangerSpec spec)
 {
 // Only the shared-rack mode freezes the rack settings for the route;
 // legacy/manual hanger modes read their settings when they finish.
 if (spec == null || RouteSupportPlan.Mode(spec.SupportMode) != "shared-rack"
 || spec.FrozenRackSettingsJson != null) return;
 // The rule is accepted only if its index is in range, its name and strut name match the spec, and
 // its source is a shared-rack kind. When a snapshot exists, the rule must also serialize to the
 // same JSON as the snapshot. Only then is the whole settings object frozen into the spec.
 var settings = RouteRackSettingsLoader != null
 ? RouteRackSettingsLoader(_doc)
 : FentaRel.Commands.PipeRackSettingsBetaCommand.LoadConfig(_doc);
 if (settings?.Rules == null || spec.RackRuleIndex is null
 || spec.RackRuleIndex < 0 || spec.RackRuleIndex >= settings.Rules.Count)
 throw new InvalidOperationException(
 "Choose a saved shared rack support standard before routing.");
 var rule = settings.Rules[spec.RackRuleIndex.Value];
 if (rule == null || (rule.Name ?? "") != (spec.RackRuleName ?? "") || (rule.StrutName ?? "") != (spec.RackStrutName ?? ""))
 throw new InvalidOperationException(
 "The selected saved rack standard changed. Reopen routing to reload it.");
 if (!RouteSupportPlan.IsSharedRackSource(rule.Source))
 throw new InvalidOperationException(
 "Choose a saved ITM or DirectShape shared rack standard before routing.");
 if (!string.IsNullOrEmpty(spec.RackRuleSnapshotJson)
 && JsonConvert.SerializeObject(JsonConvert.DeserializeObject<FentaRel.Models.PipeRackRule>(spec.RackRuleSnapshotJson)) != JsonConvert.SerializeObject(rule))
 throw new InvalidOperationException(
 "The selected rack standard identity or hardware changed. Reopen routing to reload it.");
 spec.FrozenRackSettingsJson = JsonConvert.SerializeObject(settings);
 }

 /// <summary>
 /// Places hanger-settings or shared-rack supports for all pending hosts in one subtransaction.
 /// Elements that did not exist before and that IsOwnedRouteSupport links to these hosts are
 /// recorded and stamped. An ordinary failure rolls back only the supports, keeps the route
 /// geometry, adds a warning and marks the route finalized with 0 placed.
 /// </summary>
 int FinalizeConfiguredSupports(SpawnState state, PlaceResult result)
 {
 var hosts = state.PendingHangerHosts.ToList();
 // Every host must carry the same non-legacy mode, because the two support builders below are not
 // mixed in one finalize.
 var modes = hosts.Select(host => RouteSupportPlan.Mode(host.SupportMode)).Distinct().ToList();
 if (modes.Count != 1 || modes[0] == "legacy")
 throw new InvalidOperationException(
 "A routing session must keep one explicit support mode until it finishes.");
 // This attempt may finalize only straights created in this route session.
 var owned = new HashSet<long>(state.AllPlaced.Select(id => id.Value));
 if (hosts.Select(item => item.HostId).Distinct().Count() != hosts.Count
 || hosts.Any(item => !owned.Contains(item.HostId)))
 throw new InvalidOperationException(
 "Final route supports require every distinct host to belong to this routing session.");
 // Every non-type element id is taken before building, so the new elements can be found afterwards
 // by difference.
 var beforeIds = new HashSet<long>(new FilteredElementCollector(_doc)
 .WhereElementIsNotElementType().ToElementIds().Select(id => id.Value));
 int placed = 0;
 var warnings = new List<string>();
 List<ElementId> created = null;
 var declaredRackIds = new HashSet<long>();
 using var scope = new SubTransaction(_doc);
 if (scope.Start() != TransactionStatus.Started)
 throw new InvalidOperationException("Could not start final routing supports.");
 try
 {
 var hostParts = hosts.Select(host => _doc.GetElement(new ElementId(host.HostId))
 ?? throw new InvalidOperationException(
 "A final route host is missing.")).ToList();
 foreach (var pipe in hostParts.OfType<FabricationPart>())
 RequireUnhungOwnedHost(pipe, state);
 if (modes[0] == "hanger-settings")
 {
 var settings = RouteHangerSettingsLoader != null
 ? RouteHangerSettingsLoader(_doc)
 : FentaRel.Models.HangerSettings.LoadForProject(_doc).Item1;
 if (settings == null) throw new InvalidOperationException(
 "Hanger Settings could not be loaded.");
 var hangerService = new HangerService(_doc, settings);
 placed = hangerService.PlaceHangers(hostParts);
 // An incomplete report, any note, or zero placements adds the report summary as a warning. The
 // placement itself is still kept.
 if (!hangerService.LastPlacementReport.IsComplete
 || hangerService.LastPlacementReport.Notes.Count != 0 || placed == 0)
 warnings.Add(hangerService.LastPlacementReport.Summary);
 }
 else
 {
 var settings = RouteRackSettingsLoader != null
 ? RouteRackSettingsLoader(_doc)
 : FentaRel.Commands.PipeRackSettingsBetaCommand.LoadConfig(_doc);
 if (settings?.Rules == null) throw new InvalidOperationException(
 "Rack Settings could not be loaded.");
 var currentSettings = JsonConvert.SerializeObject(settings);
 // Each host's frozen JSON must match the current settings exactly, so racks are built with the
 // standard that was in force when the route started.
 if (hosts.Any(item => string.IsNullOrEmpty(item.FrozenRackSettingsJson)
 || item.FrozenRackSettingsJson != currentSettings))
 throw new InvalidOperationException(
 "Rack Settings changed after this route started. Route geometry was kept; review the support standard before placing supports.");
 foreach (var group in hosts.GroupBy(host => host.GroupId))
 {
 if (string.IsNullOrEmpty(group.Key))
 throw new InvalidOperationException(
 "A routed shared rack has no complete segment group.");
 var intent = group.First();
 // A group's size must equal the row count recorded with it. A leg missing a row's host cannot get
 // a partial rack.
 if (intent.GroupMemberCount != group.Count()
 || group.Any(item => item.GroupMemberCount != intent.GroupMemberCount))
 throw new InvalidOperationException(
 "A shared rack must include every routed row in its segment group.");
 if (intent.RackRuleIndex is null || intent.RackRuleIndex < 0
 || intent.RackRuleIndex >= settings.Rules.Count)
 throw new InvalidOperationException(
 "Choose one saved Rack Settings support standard before drawing a shared rack.");
 var sourceRule = settings.Rules[intent.RackRuleIndex.Value];
 if (sourceRule == null || (sourceRule.Name ?? "") != (intent.RackRuleName ?? "")
 || (sourceRule.StrutName ?? "") != (intent.RackStrutName ?? "")
 || !RouteSupportPlan.IsSharedRackSource(sourceRule.Source))
 throw new InvalidOperationException(
 "The saved shared rack standard changed or is not an ITM or DirectShape provider. Review the routing choice.");
 // A deep copy is made through a JSON round trip. ObjectCreationHandling.Replace keeps collections
 // created by constructors from being appended to. The copy is then limited to the single chosen
 // rule.
 var ruleSettings = JsonConvert.DeserializeObject<FentaRel.Models.PipeRackSettings>(
 JsonConvert.SerializeObject(settings),
 new JsonSerializerSettings
 {
 ObjectCreationHandling = ObjectCreationHandling.Replace
 });
 ruleSettings.Rules = new List<FentaRel.Models.PipeRackRule>
 {
 JsonConvert.DeserializeObject<FentaRel.Models.PipeRackRule>(
 JsonConvert.SerializeObject(sourceRule))
 };
 // Elevation alignment and spacing enforcement are switched off, so the rack builder supports the
 // rows where they are and does not move them.
 ruleSettings.AlignPipeElevations = false;
 ruleSettings.EnforcePipeSpacing = false;
 var members = group.Select(item =>
 _doc.GetElement(new ElementId(item.HostId))).ToList();
 var lines = members.Select(member =>
 member.Location is LocationCurve location
 && location.Curve is Line line ? line : null).ToList();
 if (lines.Any(line => line == null))
 throw new InvalidOperationException(
 "Every routed row must retain its final straight geometry for the shared rack.");
 var origin = lines[0].GetEndPoint(0);
 var axis = lines[0].Direction;
 // The first row's direction must be horizontal within 1e-5, and every row must be parallel to it
 // within a dot product of 0.99999.
 if (Math.Abs(axis.Z) > 1e-5 || lines.Any(line =>
 Math.Abs(line.Direction.DotProduct(axis)) < 0.99999))
 throw new InvalidOperationException(
 "Shared routing racks require horizontal parallel final rows; route geometry was kept at the requested elevations.");
 // Each row's start and end are projected onto the first row's axis from the first row's start.
 // Stations are then laid along that same axis.
 var offsets = lines.Select(line => (
 ((line.GetEndPoint(0) - origin).DotProduct(axis)),
 ((line.GetEndPoint(1) - origin).DotProduct(axis))));
 // The requested span is capped by the rule's maximum. A 10 ft request with an 8 ft MaxSpanFeet
 // uses 8 ft.
 double span = Math.Min(intent.SpanFt, sourceRule.MaxSpanFeet);
 var stations = RouteSupportPlan.Stations(
 offsets, intent.FirstOffsetFt, span).Select(offset => origin + axis * offset).ToList();
 var rackService = new PipeRackService(_doc, ruleSettings) { BindOutputParameters = false };
 placed += rackService.BuildFixedLayoutAtStations(
 members, stations, intent.RodClearanceFt, intent.MaximumRackWidthFt);
 // Ids the rack service reports as placed are accepted by IsOwnedRouteSupport without the
 // hanger-host checks.
 foreach (var id in rackService.LastPlacedElementIds) declaredRackIds.Add(id.Value);
 if (!string.IsNullOrWhiteSpace(rackService.CoverageNote))
 warnings.Add(rackService.CoverageNote);
 }
 }
 var hostIds = new HashSet<long>(hostParts.Select(host => host.Id.Value));
 var hostUids = new HashSet<string>(hostParts.Select(host => host.UniqueId), StringComparer.Ordinal);
 created = new FilteredElementCollector(_doc).WhereElementIsNotElementType().ToElementIds()
 .Where(id => !beforeIds.Contains(id.Value)
 && IsOwnedRouteSupport(_doc.GetElement(id), hostIds, hostUids, declaredRackIds)).ToList();
 // If supports were counted but none of the new elements can be traced to these hosts, the whole
 // support step fails.
 if (placed > 0 && created.Count == 0)
 throw new InvalidOperationException(
 "The created supports did not retain verified ownership of the routed hosts.");
 StampRackIds(created, state.RackId);
 if (scope.Commit() != TransactionStatus.Committed)
 throw new InvalidOperationException(
 "Revit rejected the final routing supports.");
 }
 catch (Autodesk.Revit.Exceptions.RegenerationFailedException)
 {
 RollBackRouteSupports(scope);
 throw;
 }
 catch (RackRollbackException)
 {
 RollBackRouteSupports(scope);
 throw;
 }
 catch (Exception ex)
 {
 RollBackRouteSupports(scope);
 result.Warnings.Add("Route geometry was kept; final supports were not placed: " + ex.Message);
 // The pending list is cleared and the route marked finalized even on this failure, so a later
 // FinalizeHangers returns 0 instead of retrying.
 state.PendingHangerHosts.Clear();
 state.HangersFinalized = true;
 return 0;
 }
 foreach (var id in created)
 {
 if (!state.AllPlaced.Contains(id)) state.AllPlaced.Add(id);
 if (!result.PlacedIds.Contains(id.Value)) result.PlacedIds.Add(id.Value);
 }
 result.HangersPlaced += placed;
 result.Warnings.AddRange(warnings);
 state.PendingHangerHosts.Clear();
 state.HangersFinalized = true;
 return placed;
 }

 /// <summary>
 /// While the scope is started it must roll back successfully. Once it has ended, only an already
 /// rolled-back status is accepted. Either violation throws RackRollbackException, which the caller
 /// rethrows.
 /// </summary>
 static void RollBackRouteSupports(SubTransaction scope)
 {
 if (scope.GetStatus() == TransactionStatus.Started)
 {
 if (scope.RollBack() != TransactionStatus.RolledBack)
 throw new RackRollbackException("Final routing supports could not be rolled back safely.");
 }
 else if (scope.GetStatus() != TransactionStatus.RolledBack)
 throw new RackRollbackException("Final routing supports ended without a verified rollback.");
 }

 /// <summary>
 /// Ownership checks run in this order. An id declared by the rack service counts if it is a
 /// fabrication part, family instance or DirectShape. A fabrication hanger counts if its host is a
 /// route host. A DirectShape counts if its catalog or builder identity names a route host by
 /// unique id or id. A family instance counts if its mark, after the prefix, or the shared
 /// parameter with this GUID holds a host's UniqueId.
 /// </summary>
 bool IsOwnedRouteSupport(Element element, HashSet<long> hosts,
 HashSet<string> hostUids, HashSet<long> declaredRackIds)
 {
 if (declaredRackIds.Contains(element.Id.Value))
 return element is FabricationPart || element is FamilyInstance
 || element is DirectShape;
 if (element is FabricationPart fabric)
 {
 if (!fabric.IsAHanger()) return false;
 using var info = fabric.GetHostedInfo();
 return info != null && info.HostId != null && hosts.Contains(info.HostId.Value);
 }
 if (element is DirectShape shape)
 {
 if (shape.ApplicationId == "FentaRel.SolidCatalogHanger")
 return FentaRel.Services.Hangers.SolidCatalogHangerService
 .ReadHostIdentity(shape, out _, out var uid)
 && hostUids.Contains(uid);
 if (shape.ApplicationId != "FentaRel.DirectShapeHanger") return false;
 return FentaRel.Services.Hangers.DirectShapeBuilder
 .TryDecodeDataId(shape.ApplicationDataId, out _, out var hostId, out _)
 && hosts.Contains(hostId);
 }
 if (!(element is FamilyInstance)) return false;
 const string mark = "FentaRel|Hanger|";
 string markValue = element.get_Parameter(BuiltInParameter.ALL_MODEL_MARK)?.AsString();
 if (markValue != null && markValue.StartsWith(mark, StringComparison.OrdinalIgnoreCase))
 return hostUids.Contains(markValue.Substring(mark.Length));
 var uidParam = element.get_Parameter(new Guid("af000001-f16e-4e00-9000-000000000002"));
 return uidParam != null && uidParam.StorageType == StorageType.String
 && hostUids.Contains(uidParam.AsString());
 }
 }
}
