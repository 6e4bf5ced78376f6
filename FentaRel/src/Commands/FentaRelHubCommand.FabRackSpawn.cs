/*
 * Reads a parallel fab rack request from JSON, checks its rows, level and options, then lets the
 * user pick points one after another in the active plan view. Each pick after the first places one
 * segment in its own transaction. The segment works on copies of the shared SpawnState and
 * PlaceResult, and the copies replace the originals only when the transaction commits. After Esc,
 * hangers are finalized in one more transaction and ghost overrides are applied to every placed
 * element. The method then returns a JSON report of counts, created ids, per-row elevations and
 * warnings. After every pick it checks that the document and view are still the ones captured at
 * entry, and the diagnostics log records each stage.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using FentaRel.Models;
using FentaRel.Services;
using FentaRel.Services.Electrical;

namespace FentaRel.Commands
{
    public partial class FentaRelHubCommand : IExternalCommand
    {
        // Runs the synchronous pick-and-spawn loop for a parallel fab rack and returns
        // its outcome as JSON.
        private static JObject FabRackSpawn(UIDocument uidoc, JObject p)
        {
            // Both the null UIDocument and the null Document cases return the same error object,
            // so callers see one failure shape.
            if (uidoc == null)
                return new JObject { ["ok"] = false, ["error"] = "No active document." };
            var doc = uidoc.Document;
            if (doc == null)
                return new JObject { ["ok"] = false, ["error"] = "No active document." };

            // Created before parsing so that every later stage, including level rejection, can
            // write to the same log.
            var diagnostics = new RoutingDiagnostics();

            // ── Rows — sourceIndex keeps each row's identity in the caller's list.
            var fabRowSpecs = new List<MultiSystemRouter.RowSpec>();
            // This list runs parallel to fabRowSpecs, so the same index names the same row in both
            // and in finalRows.
            var fabSourceIndexes = new List<int>();
            // Newtonsoft's explicit casts throw when a token has an incompatible type, such as an
            // object where a number is expected; the catch turns that into an "Invalid routing
            // row" response.
            try
            {
                // A missing or non-array "rows" adds nothing, and the empty check below rejects
                // the request; non-object entries are skipped by OfType.
                if (p?["rows"] is JArray rowsArr)
                    foreach (var r in rowsArr.OfType<JObject>())
                    {
                        // This must run before the RowSpec is added, because a missing sourceIndex
                        // falls back to the current Count; for example, the third kept row gets 2.
                        fabSourceIndexes.Add((int?)r["sourceIndex"] ?? fabRowSpecs.Count);
                        fabRowSpecs.Add(new MultiSystemRouter.RowSpec
                        {
                            FabServiceId   = (int?)r["serviceId"]        ?? -1,
                            PipePaletteIdx = (int?)r["paletteIdx"]       ?? -1,
                            PipeButtonIdx  = (int?)r["buttonIdx"]        ?? -1,
                            ProductEntry   = (string)r["productEntry"]   ?? "",
                            OffsetFt       = (double?)r["offsetFt"]      ?? 0,
                            ElevationFt    = (double?)r["elevationFt"]   ?? 0
                        });
                    }
            }
            catch (Exception ex)
            {
                return new JObject { ["ok"] = false, ["error"] = "Invalid routing row: " + ex.Message };
            }

            // ── Options and level, resolved before the first pick.
            if (fabRowSpecs.Count == 0)
                return new JObject { ["ok"] = false, ["error"] = "Configure at least one fab row before starting parallel draw." };

            Level fabLevel;
            // A null return means success and fabLevel is set; a non-null JObject is the error
            // response, which is logged and returned as is.
            var levelRejection = ResolveRoutingLevel(uidoc, p, out fabLevel);
            if (levelRejection != null)
            {
                diagnostics.Write("level-rejected",
                    new { viewId = uidoc.ActiveView?.Id.Value, mode = (string)p?["levelMode"], levelId = (long?)p?["levelId"], error = (string)levelRejection["error"] });
                return levelRejection;
            }
            // Level id and elevation are captured once; every segment and the finalRows elevations
            // are computed against them.
            var fabLevelElementId    = fabLevel.Id;
            var fabLevelElevationFt  = fabLevel.ProjectElevation;
            var fabLevelBottomAlign  = (bool?)p?["bottomAlign"] ?? false;
            // Defaults when absent: ortho snapping on, a 12 degree snap tolerance, and no bottom
            // alignment.
            var fabDrawOrtho         = (bool?)p?["orthoSnap"] ?? true;
            var fabSnapTolDeg        = (double?)p?["snapToleranceDeg"] ?? 12.0;
            var ov                  = uidoc.ActiveView;
            var drawViewId          = ov.Id;
            // Plan views give their own right and up axes for ortho snapping; any other view falls
            // back to world X and Y.
            var viewRight           = ov is ViewPlan ? ov.RightDirection : XYZ.BasisX;
            var viewUp              = ov is ViewPlan ? ov.UpDirection : XYZ.BasisY;
            var documentKey         = RoutingDocumentKey(doc);
            diagnostics.Write("start", new
            {
                viewId = drawViewId.Value, viewType = ov.ViewType.ToString(), levelId = fabLevelElementId.Value,
                levelName = fabLevel.Name, levelElevationFt = fabLevelElevationFt,
                mode = (string)p?["levelMode"], bottomAlign = fabLevelBottomAlign, orthoSnap = fabDrawOrtho,
                snapToleranceDeg = fabSnapTolDeg, viewRight = RoutingDiagnosticPoint(viewRight),
                viewUp = RoutingDiagnosticPoint(viewUp),
                rows = fabRowSpecs.Select((row, index) => new
                {
                    sourceIndex = index, row.FabServiceId, row.PipePaletteIdx, row.PipeButtonIdx,
                    row.ProductEntry, row.OffsetFt, row.ElevationFt
                })
            });

            // Turns a native failure description into a single prompt line: whitespace is
            // collapsed, dashes become hyphens and the text is cut to about 120 characters.
            Func<string, string> pickFailureLine = reason =>
            {
                // Splitting on a null separator splits on any whitespace, and RemoveEmptyEntries
                // drops the runs, so "Pipe\n   too  short" becomes "Pipe too short".
                var clean = string.Join(" ", (reason ?? "").Replace('—', '-').Replace('–', '-').Split((char[])null, StringSplitOptions.RemoveEmptyEntries));
                // LastIndexOf searches backward from index 120. If that space sits past index 60,
                // the text is cut there at a word boundary; otherwise, including when there is no
                // space, it is cut hard at 120.
                if (clean.Length > 120) { int cut = clean.LastIndexOf(' ', 120); clean = clean.Substring(0, cut > 60 ? cut : 120); }
                // Trailing punctuation is removed because the prompt appends its own sentence, so
                // "Pipe too short." reads "Pipe too short. Pick again…".
                clean = clean.TrimEnd('.', ' ', ';', ':', ',');
                // Text that is empty after cleaning gets a generic line, so the retry prompt never
                // shows "Point not placed: .".
                return clean.Length > 0 ? clean : "Revit did not place the segment";
            };

            // ── The hanger spec block, with defaults for fields the caller left out.
            var hangerSpec = new MultiSystemRouter.HangerSpec
            {
                SupportMode = (string)p?["supportMode"] ?? "legacy",
                RackRuleIndex = (int?)p?["rackRuleIndex"],
                RackRuleName = (string)p?["rackRuleName"],
                RackStrutName = (string)p?["rackStrutName"],
                RackRuleSnapshotJson = (p?["rackRuleSnapshot"] as JObject)?.ToString(Newtonsoft.Json.Formatting.None),
                RodClearanceFt = (double?)p?["rackRodClearanceFt"] ?? 2.0 / 12.0,
                MaximumRackWidthFt = (double?)p?["maximumRackWidthFt"] ?? 30.0,
                FabServiceId = (int?)p?["hangerServiceId"],
                PaletteIdx = (int?)p?["hangerPaletteIdx"],
                ButtonIdx = (int?)p?["hangerButtonIdx"],
                SpanFt = (double?)p?["hangerSpanFt"] ?? 10.0,
                FirstOffsetFt = (double?)p?["firstHangerOffsetFt"] ?? 1.0
            };

            // Escape during the FIRST pick is the cancel path: uidoc.Selection.PickPoint
            // throws Autodesk.Revit.Exceptions.OperationCanceledException there, which the
            // catch returns as cancelled.
            XYZ segStart;
            try
            {
                // The prompt states the ortho default and how Shift reverses it, matching the XOR
                // applied to each later pick.
                segStart = uidoc.Selection.PickPoint(fabDrawOrtho
                    ? "Start parallel draw - pick start. Click to extend (ortho-snap ON · hold Shift to free); Esc to finish."
                    : "Start parallel draw - pick start. Click to extend (ortho OFF · hold Shift to force ortho); Esc to finish.");
            }
            catch (Autodesk.Revit.Exceptions.OperationCanceledException)
            {
                diagnostics.Write("cancelled-before-start", null);
                // ok is true because a cancel is not a failure; no transaction has started, so
                // nothing needs undoing.
                return new JObject { ["ok"] = true, ["cancelled"] = true };
            }

            // A pick can resume after the user switched or closed the active document.
            // Every value computed above belongs only to the document captured at entry.
            if (!DocumentSessionIdentity.SameOpenDocument(uidoc.Document, doc) || uidoc.ActiveView.Id != drawViewId)
                return new JObject { ["ok"] = false, ["error"] = "The model or view changed. Restart drawing from the intended plan level." };

            // Clear the axis cross before the route loop.
            ClearAxisCross(doc);

            // One router and one rack state serve every segment and the final hanger pass;
            // state.RackId ties the results together.
            var router = new MultiSystemRouter(doc);
            var state  = new MultiSystemRouter.SpawnState();
            // The scope covers the whole loop and the finalize step, and the using disposes it on
            // every exit, including a rethrown regeneration failure.
            using (RouteAutoHangerScope.Enter(doc))
            {
            // The result takes the rack id from the state so that rackId and previewId match in
            // the response.
            var segResults = new MultiSystemRouter.PlaceResult { RackId = state.RackId };
            int segCount = 0, shiftForceOrtho = 0, midRunEdits = 0;
            // A non-empty value means the last attempt failed, and it switches the next prompt to
            // retry wording; a commit or a size edit clears it.
            string spawnFreshStatus = "";

            // The loop ends only on Esc, a null pick, or a changed document or view; failed
            // segments just re-prompt.
            while (true)
            {
                XYZ end;
                try
                {
                    end = uidoc.Selection.PickPoint(spawnFreshStatus.Length > 0
                        ? "Point not placed: " + spawnFreshStatus + ". Pick again from the last point, or press Esc to finish."
                        : $"Pick next point. {segCount} segment(s) placed · Esc to finish · Ctrl+click to edit row sizes.");
                }
                catch (Autodesk.Revit.Exceptions.OperationCanceledException)
                {
                    // Inside the loop Esc finishes rather than cancels, so committed segments stay
                    // and still get hangers below.
                    break;
                }
                if (end == null) break;
                // Checked before any transaction opens, so nothing is written into a different
                // document or drawn from a different view.
                if (!DocumentSessionIdentity.SameOpenDocument(uidoc.Document, doc) || uidoc.ActiveView.Id != drawViewId)
                {
                    segResults.Warnings.Add("The model or view changed. Drawing stopped at the last connected segment.");
                    break;
                }

                // The key state is read after PickPoint returns, so Ctrl must still be down when
                // the click lands.
                if (IsControlHeld())
                {
                    // Ctrl+click opens the row size editor instead of placing a point.
                    if (EditSpawnRowSizes(doc, fabRowSpecs, fabSourceIndexes, out int committedEdits))
                    {
                        midRunEdits++;
                        spawnFreshStatus = "";
                    }
                    // An edit does not move segStart, so the next pick still draws from the last
                    // connected point.
                    continue;
                }
                // Picks within 0.001 ft of the start are ignored, which prevents a zero-length
                // segment.
                if (segStart.DistanceTo(end) < 0.001) continue;

                // XOR flips the default: with ortho on, Shift frees the pick; with ortho off,
                // Shift forces ortho.
                bool effOrtho = fabDrawOrtho ^ IsShiftHeld();
                if (effOrtho)
                {
                    var snapped = OrthoSnapPoint(segStart, end, fabSnapTolDeg, viewRight, viewUp);
                    // Only a pick that the snap actually moves replaces end and counts as a forced
                    // snap.
                    if (!snapped.IsAlmostEqualTo(end)) { end = snapped; shiftForceOrtho++; }
                }

                // Copies let a rolled-back or thrown attempt leave state and segResults exactly as
                // the last commit left them.
                var attemptSpawnState = state.CopyForAttempt();
                var attemptResult = segResults.CopyForAttempt();
                // attemptCommitted keeps a failure after a successful commit from rolling
                // back or overwriting the prompt.
                bool attemptCommitted = false;
                diagnostics.Write("segment-attempt", new
                {
                    index = segCount + 1, start = RoutingDiagnosticPoint(segStart), end = RoutingDiagnosticPoint(end),
                    ortho = effOrtho
                });
                // One transaction per segment gives one undo step per segment, and a failed
                // segment rolls back without touching earlier ones.
                using (var tx = new Transaction(doc, $"Fab rack — segment {segCount + 1}"))
                {
                    tx.Start();
                    // The handler collects failure messages, which feed the warnings, the retry
                    // prompt and the diagnostics.
                    var failureHandler = RoutingFailurePreprocessor.Apply(tx);
                    try
                    {
                        // SpawnSegment works on copies of the state and result; they are
                        // promoted only when the transaction commits.
                        int before = state.AllPlaced.Count;
                        // Rows are rebuilt on every attempt, so size edits made with Ctrl+click
                        // apply from the next segment on.
                        var segRows = BuildMsrRowsForLevel(fabRowSpecs, fabLevelElevationFt);
                        router.SpawnSegment(segStart, end, segRows, fabLevelElementId, attemptSpawnState, attemptResult, hangerSpec, fabLevelBottomAlign);
                        // Commit can return a non-committed status when failures force a rollback,
                        // rather than throwing, so the status is checked.
                        var segSw = tx.Commit();
                        if (segSw == TransactionStatus.Committed)
                        {
                            // Promotion point: from here the attempt copies become the state that
                            // later segments and the final report read.
                            state = attemptSpawnState; segResults = attemptResult; segCount++;
                            attemptCommitted = true;
                            var segIdsArr = new JArray();
                            // Skip(before) keeps only this segment's ids; for example, with 12
                            // elements already placed and 4 added, ids 13 to 16 are logged and
                            // ghosted.
                            foreach (var eid in state.AllPlaced.Skip(before)) segIdsArr.Add(FentaRel.Models.ElementIdCompat.IntegerValueCompat(eid));
                            spawnFreshStatus = "";
                            ApplyGhostOverrides(doc, segIdsArr, state.RackId, null);
                            diagnostics.Write("segment-committed", new
                            {
                                index = segCount,
                                childIds = segIdsArr, centerlineZByRow = state.CenterlineZByRow
                            });
                        }
                        else
                        {
                            // The warning lists at most three non-empty descriptions and goes into
                            // the last committed result, since the attempt copy was dropped.
                            segResults.Warnings.Add($"Segment {segCount + 1} was rolled back by Revit: " + string.Join("; ", failureHandler.Failures.Select(f => f.Description).Where(d => !string.IsNullOrEmpty(d)).Take(3)));
                            // An error-level description is preferred for the prompt; if none has
                            // text, any failure with a description is used.
                            var nativeFailure = failureHandler.Failures.FirstOrDefault(f => !string.IsNullOrWhiteSpace(f.Description) && !string.Equals(f.Severity, "Warning", StringComparison.OrdinalIgnoreCase))
                                ?? failureHandler.Failures.FirstOrDefault(f => !string.IsNullOrWhiteSpace(f.Description));
                            spawnFreshStatus = pickFailureLine(nativeFailure?.Description ?? "Revit rolled the segment back");
                            diagnostics.Write("segment-rolled-back", new { index = segCount + 1, failures = failureHandler.Failures, prompt = spawnFreshStatus });
                        }
                    }
                    catch (Autodesk.Revit.Exceptions.RegenerationFailedException) { if (!attemptCommitted) tx.RollBack(); throw; }
                    catch (System.Exception ex)
                    {
                        // A throw leaves the attempt transaction open; roll it back so a bad
                        // segment places nothing.
                        if (tx.HasStarted() && !tx.HasEnded()) tx.RollBack();
                        // segStart stays put on failure, so the next pick retries the same segment
                        // from the same point.
                        segResults.Warnings.Add($"Segment {segCount + 1} failed: {ex.Message}");
                        // After a commit the prompt stays cleared, so a throw in the post-commit
                        // steps does not report an unplaced point.
                        if (!attemptCommitted) spawnFreshStatus = pickFailureLine(ex.Message);
                        diagnostics.Write("segment-failed", new { index = segCount + 1, error = ex.Message, exceptionType = ex.GetType().FullName, failures = failureHandler.Failures, prompt = spawnFreshStatus });
                    }
                }
                // Only a committed attempt advances the start, which keeps the drawn chain
                // connected through failed picks.
                if (attemptCommitted) segStart = end;
            }

            // Hangers are finalized only when something was placed; with an empty rack this
            // transaction is skipped.
            if (state.AllPlaced.Count > 0)
            {
                // These hold the fallback: unless the finalize transaction commits, the
                // pre-finalize state and result are restored at the end of this block.
                var prevSegResults = state; var prevResult = segResults;
                var finState  = state.CopyForAttempt();
                var finResult = segResults.CopyForAttempt();
                // A separate transaction means a hanger failure cannot undo the committed
                // segments.
                using (var tx = new Transaction(doc, "FentaRel — Finalize route hangers"))
                {
                    tx.Start();
                    var failureHandler = RoutingFailurePreprocessor.Apply(tx);
                    try
                    {
                        router.FinalizeHangers(finState, finResult);
                        // A non-committed status is turned into an exception so that rollback and
                        // warning share the single catch below.
                        if (tx.Commit() != TransactionStatus.Committed)
                            throw new InvalidOperationException("Revit rejected final hanger placement: " + string.Join("; ", failureHandler.Failures.Select(f => f.Description).Where(d => !string.IsNullOrEmpty(d)).Take(3)));
                        prevSegResults = finState; prevResult = finResult;
                        diagnostics.Write("hangers-finalized", new { hangersPlaced = finResult.HangersPlaced });
                    }
                    catch (Autodesk.Revit.Exceptions.RegenerationFailedException) { tx.RollBack(); throw; }
                    catch (System.Exception ex)
                    {
                        // After Commit has returned, the transaction has ended, so only a throw
                        // before or inside Commit needs a rollback here.
                        if (tx.HasStarted() && !tx.HasEnded()) tx.RollBack();
                        // The warning goes into the pre-finalize result, which is the one kept
                        // when finalizing fails.
                        prevResult.Warnings.Add("Route geometry was kept; final hangers were not placed: " + ex.Message);
                        diagnostics.Write("hangers-failed", new { error = ex.Message, failures = failureHandler.Failures });
                    }
                }
                state = prevSegResults; segResults = prevResult;
            }

            // Success depends only on placed pipes; segments or hangers alone do not make the
            // result ok.
            segResults.Ok = segResults.PipesPlaced > 0;
            // Overrides are applied again over every placed element, so hangers added by the
            // finalize pass are ghosted as well.
            if (state.AllPlaced.Count > 0)
            {
                var ghostIdsArr = new JArray();
                foreach (var eid in state.AllPlaced) ghostIdsArr.Add(FentaRel.Models.ElementIdCompat.IntegerValueCompat(eid));
                ApplyGhostOverrides(doc, ghostIdsArr, state.RackId, null);
            }
            var warnArr = new JArray();
            foreach (var w in segResults.Warnings) warnArr.Add(w);
            // createdIds reports every element the spawn added.
            var createdIdsArr = new JArray();
            // When finalize committed, the list also holds the hangers it added, because state is
            // then the finalized copy.
            foreach (var eid in state.AllPlaced) createdIdsArr.Add(FentaRel.Models.ElementIdCompat.IntegerValueCompat(eid));
            var finalRows = new JArray();
            // Rows are reported in fabRowSpecs order, including any sizes changed mid-run.
            for (int rowIndex = 0; rowIndex < fabRowSpecs.Count; rowIndex++)
            {
                var row = fabRowSpecs[rowIndex];
                double measuredElevation;
                // A negative or missing sourceIndex falls back to the row's position. In
                // shared-rack mode without bottom alignment, a measured centerline replaces the
                // requested elevation as a level-relative value: a centerline at 112.5 ft on a
                // level at 100 ft reports 12.5.
                finalRows.Add(new JObject
                {
                    ["sourceIndex"] = rowIndex < fabSourceIndexes.Count && fabSourceIndexes[rowIndex] >= 0
                        ? fabSourceIndexes[rowIndex] : rowIndex,
                    ["serviceId"] = row.FabServiceId,
                    ["paletteIdx"] = row.PipePaletteIdx,
                    ["buttonIdx"] = row.PipeButtonIdx,
                    ["productEntry"] = row.ProductEntry ?? "",
                    ["offsetFt"] = row.OffsetFt,
                    ["requestedElevationFt"] = row.ElevationFt,
                    ["elevationFt"] = !fabLevelBottomAlign && hangerSpec.SupportMode == "shared-rack"
                        && state.CenterlineZByRow.TryGetValue(rowIndex, out measuredElevation)
                        ? measuredElevation - fabLevelElevationFt : row.ElevationFt
                });
            }
            diagnostics.Write("complete", new
            {
                segments = segCount, ok = segResults.Ok, pipesPlaced = segResults.PipesPlaced,
                elbowsPlaced = segResults.ElbowsPlaced, couplingsPlaced = segResults.CouplingsPlaced,
                hangersPlaced = segResults.HangersPlaced, centerlineZByRow = state.CenterlineZByRow,
                warnings = warnArr
            });
            // The error is null when ok; otherwise no committed segments reads as a cancel, and
            // segments without pipes read as "No pipes placed.".
            return new JObject
            {
                ["ok"]             = segResults.Ok,
                ["pipesPlaced"]    = segResults.PipesPlaced,
                ["elbowsPlaced"]   = segResults.ElbowsPlaced,
                ["couplingsPlaced"]= segResults.CouplingsPlaced,
                ["hangersPlaced"]  = segResults.HangersPlaced,
                ["bottomAligned"]  = segResults.BottomAligned,
                ["segments"]       = segCount,
                ["rackId"]         = state.RackId,
                ["documentKey"]    = documentKey,
                ["previewId"]      = state.RackId,
                ["levelId"]        = (long)fabLevelElementId.Value,
                ["levelName"]      = fabLevel.Name,
                ["createdIds"]     = createdIdsArr,
                ["midRunEdits"]    = midRunEdits,
                ["finalRows"]      = finalRows,
                ["warnings"]       = warnArr,
                ["error"]          = segResults.Ok ? null : (segCount == 0 ? "Cancelled before any segment placed." : "No pipes placed.")
            };
            }
        }
        // Rows are level-relative; this converts their elevations to absolute ones on the
        // selected plan level.
        private static List<MultiSystemRouter.RowSpec> BuildMsrRowsForLevel(IEnumerable<MultiSystemRouter.RowSpec> rows, double levelElevationFt)
        {
            // New RowSpec objects are built so that the absolute elevations never overwrite the
            // level-relative values kept in fabRowSpecs and reported as requestedElevationFt.
            var result = new List<MultiSystemRouter.RowSpec>();
            // A null list gives an empty row set, and null entries are skipped below.
            if (rows == null) return result;
            foreach (var row in rows)
                if (row != null)
                    result.Add(new MultiSystemRouter.RowSpec
                    {
                        FabServiceId = row.FabServiceId,
                        PipePaletteIdx = row.PipePaletteIdx,
                        PipeButtonIdx = row.PipeButtonIdx,
                        ProductEntry = row.ProductEntry,
                        OffsetFt = row.OffsetFt,
                        ElevationFt = RoutingLevelPolicy.AbsoluteElevation(levelElevationFt, row.ElevationFt)
                    });
            return result;
        }
        private static bool IsShiftHeld()
        {
            // The high bit 0x8000 of GetAsyncKeyState is set while the key is down; any exception
            // from the call reads as not held.
            try { return (GetAsyncKeyState(VK_SHIFT) & 0x8000) != 0; } catch { return false; }
        }
        private static bool IsControlHeld()
        {
            // Same test for Ctrl; a failed call reads as not held, so the click places a point
            // instead of opening the editor.
            try { return (GetAsyncKeyState(VK_CONTROL) & 0x8000) != 0; } catch { return false; }
        }
    }
}
