/*
 * Builds conduit bridges between the ends of two conduit racks in a Revit model and shows them as
 * a cyan, semi-transparent preview that the user later keeps or discards. CommitBridgeRoutes turns
 * a stored BridgeSession and a chosen BridgeOption into conduit segments and interior elbows in
 * one transaction. It then passes every new element id, plus the fittings that appeared since a
 * snapshot, to ApplyGhostOverrides. ApplyGhostOverrides registers them under one preview id and
 * recolours them in the active view. Connecting the bridges to the existing racks is handed over
 * as a callback that runs only on Keep, while Keep and Discard both route through
 * RoutingPreviewAction. A separate interactive path picks the two racks and pairs their free ends
 * directly.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.IO;
using System.Runtime.InteropServices;
using OpenMcdf;
using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Electrical;
using Autodesk.Revit.UI;
using Autodesk.Revit.UI.Selection;
using FentaRel.UI;
using FentaRel.Services;
using FentaRel.Services.Electrical;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System.IO.Compression;
using Microsoft.Web.WebView2.Core;
using Microsoft.Win32;

namespace FentaRel.Commands;

public partial class FentaRelHubCommand : IExternalCommand
{
    // ============== SYSTEM SWITCH — Bridge Rack Ends ==============
    // Creates the chosen option's routes as preview conduits in one transaction; the existing racks are connected only on Keep.
    private static JObject CommitBridgeRoutes(Document doc, BridgeSession session, BridgeOption opt)
    {
        // The session must carry the same document token as the open document, so a preview built
        // for one project is never committed into another; a null session or empty key is rejected
        // the same way.
        if (session == null || string.IsNullOrEmpty(session.DocumentKey)
            || !string.Equals(session.DocumentKey, DocumentSessionIdentity.GetToken(doc), StringComparison.Ordinal))
            return new JObject { ["ok"] = false, ["error"] = "The bridge preview belongs to a different or closed project." };

        // RequireBridgeSources is called three times: before anything is created, again just
        // before commit, and again after the transaction closes.
        RequireBridgeSources(doc, session);
        var previewId = Guid.NewGuid().ToString("N");
        var previewSegments = new List<List<long>>();
        int created = 0, elbows = 0; var warnings = new JArray(); var bridgeIds = new JArray();
        // Fitting ids are snapshotted before the transaction so DiffFittingIds can report the
        // fittings Revit adds alongside the new conduits.
        var before = SnapshotFittingIds(doc);
        // Only complete pairs are bridged. With 5 sorted conduits on side A and 3 on side B, only
        // indices 0–2 are used. opt.RoutesByPair must hold at least that many routes.
        int pairs = Math.Min(session.SortedA.Count, session.SortedB.Count);
        using (var t = new Transaction(doc, "FentaRel — Bridge rack ends (" + opt.Name + ")"))
        {
            t.Start();
            var failures = RoutingFailurePreprocessor.Apply(t);
            for (int k = 0; k < pairs; k++)
            {
                // A route is a polyline of points. Each consecutive pair of points becomes one
                // conduit segment.
                var pts = opt.RoutesByPair[k];
                var ca = session.SortedA[k].Item1; var cb = session.SortedB[k].Item1;
                if (ca is null || cb is null)
                    throw new InvalidOperationException("An original rack conduit is unavailable.");
                if (pts.Count < 2) throw new InvalidOperationException("A bridge route is incomplete.");  // defensive: full route only
                // A route whose first and last points lie within 0.001 ft of each other is skipped
                // with a warning instead of failing the whole commit.
                if (pts[0].DistanceTo(pts[pts.Count - 1]) < 0.001)
                { warnings.Add($"Pair {k + 1}: ends already coincide."); continue; }
                // Each bridge takes its conduit type and level from the side-A conduit of its
                // pair.
                var typeId = ca.GetTypeId();
                var levelId = ca.LevelId;
                var previewParts = new List<Conduit>();
                // A route with 4 points gives segments 1–3, built from pts[0]→pts[1],
                // pts[1]→pts[2] and pts[2]→pts[3].
                for (int v = 1; v < pts.Count; v++)
                {
                    try
                    {
                        Conduit nc = Conduit.Create(doc, typeId, pts[v - 1], pts[v], levelId);
                        if (nc is null) throw new InvalidOperationException("A bridge preview segment could not be created.");
                        // Copying the rack diameter is best effort. If it fails, the segment keeps
                        // its type's default size, but a regeneration failure still propagates.
                        try { var dp = nc.get_Parameter(BuiltInParameter.RBS_CONDUIT_DIAMETER_PARAM); if (dp != null && !dp.IsReadOnly) dp.Set(ca.Diameter); } catch (Exception dpEx) when (dpEx is not Autodesk.Revit.Exceptions.RegenerationFailedException) { }
                        previewParts.Add(nc);
                        created++;
                        bridgeIds.Add(nc.Id.Value);
                    }
                    catch (Exception ex) when (ex is not Autodesk.Revit.Exceptions.RegenerationFailedException)
                    {
                        // Any segment failure aborts the whole commit. The transaction is disposed
                        // without commit and so rolled back, and the message carries the 1-based
                        // pair and segment numbers.
                        throw new InvalidOperationException($"Pair {k + 1} segment {v}: {ex.Message}", ex);
                    }
                }
                if (previewParts.Count > 0)
                {
                    // The ids of each pair's segments are kept in route order so the deferred Keep
                    // step knows which chain belongs to which pair.
                    previewSegments.Add(previewParts.Select(part => part.Id.Value).ToList());
                    for (int v = 0; v < previewParts.Count - 1; v++)
                    {
                        // Elbows join neighbouring segments at each interior route point. Four
                        // segments need three elbows, at pts[1], pts[2] and pts[3]. A failed elbow
                        // aborts the commit like a failed segment.
                        if (TryPlaceJunctionElbow(doc, previewParts[v], previewParts[v + 1], pts[v + 1], out var elbowError)) elbows++;
                        else throw new InvalidOperationException($"Pair {k + 1} interior elbow: {elbowError}");
                    }
                }
            }
            // If every pair was skipped, nothing is committed and the transaction is rolled back.
            if (created > 0)
            {
                RequireBridgeSources(doc, session);
                // Revit may still reject the commit through the failure preprocessor. In that case
                // the collected failure descriptions are returned instead of a preview.
                var status = t.Commit();
                if (status != TransactionStatus.Committed)
                    return new JObject { ["ok"] = false, ["warnings"] = warnings,
                        ["error"] = "Revit rolled back the bridge preview. " + string.Join("; ", failures.Failures.Select(f => f.Description)) };
            }
            else t.RollBack();
        }
        RequireBridgeSources(doc, session);
        // The fitting ids found here are both reported on their own and merged into createdIds, so
        // the ghost preview covers conduits and fittings alike.
        var diff = DiffFittingIds(doc, before);
        var createdIds = new JArray();
        foreach (var id in bridgeIds) createdIds.Add(id);
        foreach (var id in diff) createdIds.Add(id);
        // Connections to the original racks are not made here. The closure captures the document,
        // session, option and per-pair segment ids, and the preview registry stores it for the
        // Keep action.
        ApplyGhostOverrides(doc, createdIds, previewId, () => CompleteBridgeConnections(doc, session, opt, previewSegments));
        // ok is true only when at least one segment exists, and error is set only in the opposite
        // case.
        return new JObject
        {
            ["ok"] = created > 0,
            ["pairs"] = pairs, ["bridgesCreated"] = created, ["elbowsCreated"] = elbows,
            ["dzFt"] = Math.Round(opt.DeltaZFt, 3),
            ["bridgeIds"] = bridgeIds,
            ["fittingIds"] = new JArray(diff),
            ["createdIds"] = createdIds,
            ["warnings"] = warnings,
            ["optionId"] = opt.Id, ["optionName"] = opt.Name,
            ["documentKey"] = session.DocumentKey, ["previewId"] = previewId,
            ["note"] = "Connections to existing racks are completed when you choose Keep",
            ["error"] = created == 0 ? "No bridges created — see warnings." : null
        };
    }

    // Semi-transparent displays only fresh identified preview elements, then prepares the reviewed Keep operation.
    private static void ApplyGhostOverrides(Document doc, JArray ids, string previewId, Action completeKeep = null)
    {
        // Without an active view or any ids, nothing is registered and nothing is recoloured.
        if (doc?.ActiveView is null || ids is null || ids.Count == 0) return;
        string documentKey = DocumentSessionIdentity.GetToken(doc);
        var displayable = new HashSet<long>();
        foreach (var jt in ids)
        {
            var eid = jt.Value<long>();
            var e = doc.GetElement(new ElementId(eid));
            // Every id must still resolve to an element. A missing one aborts the preview before
            // any override is applied.
            if (e is null) throw new InvalidOperationException("A preview element was removed before review.");
            OverrideGraphicSettings original = null;
            // The element's current overrides in the active view are captured so they can be
            // stored with the preview entry. If reading them fails, null is stored.
            try { original = doc.ActiveView.GetElementOverrides(e.Id); } catch (Exception ex) when (ex is not Autodesk.Revit.Exceptions.RegenerationFailedException) { }
            // All ids share one preview id, so they land in one group. Every pass assigns the same
            // completeKeep callback to that group.
            var group = RoutingPreviews.Register(
                documentKey, previewId, eid, e.UniqueId, doc.ActiveView.Id.Value, doc.ActiveView.UniqueId, original);
            group.CompleteKeep = completeKeep;
            // Only entries that recorded their original overrides are recoloured. An element whose
            // overrides could not be read is still registered but stays unghosted.
            if (group.Entries[eid].OriginalOverrides != null) displayable.Add(eid);
        }
        try
        {
            using var t = new Transaction(doc, "FentaRel — Ghost preview");
            t.Start();
            try
            {
                // A single settings object is reused for all elements: cyan lines and patterns,
                // halftone, and 60 percent surface transparency.
                var ogs = new OverrideGraphicSettings();
                var cyan = new Autodesk.Revit.DB.Color(0, 220, 255);
                ogs.SetProjectionLineColor(cyan);
                ogs.SetCutLineColor(cyan);
                ogs.SetSurfaceForegroundPatternColor(cyan);
                ogs.SetCutForegroundPatternColor(cyan);
                ogs.SetHalftone(true);
                ogs.SetSurfaceTransparency(60);
                foreach (var jt in ids)
                {
                    var eid = 0L;
                    try { eid = jt.Value<long>(); } catch (Exception ex) when (ex is not Autodesk.Revit.Exceptions.RegenerationFailedException) { }
                    // Ids that failed to parse, or that lack recorded originals, are skipped.
                    if (eid is 0L || !displayable.Contains(eid)) continue;
                    try
                    {
                        // A failure on one element is swallowed, so the remaining elements are
                        // still ghosted.
                        doc.ActiveView.SetElementOverrides(new ElementId(eid), ogs);
                    }
                    catch (Exception ex) when (ex is not Autodesk.Revit.Exceptions.RegenerationFailedException) { }
                }
                t.Commit();
            }
            catch (Exception ex) when (ex is not Autodesk.Revit.Exceptions.RegenerationFailedException)
            {
                // If building or committing the overrides throws, the override transaction is
                // rolled back. The preview stays registered but is not ghosted.
                if (t.HasStarted() && !t.HasEnded()) t.RollBack();
            }
        }
        catch (Exception ex) when (ex is not Autodesk.Revit.Exceptions.RegenerationFailedException) { }
    }

    // ============== SYSTEM SWITCH — Keep removes Revit's ghosts and bridges the really-picked ends ==============
    private static JObject ElectricalBridgeRackKeep(UIDocument uidoc, JObject payload) =>
        RoutingPreviewAction(uidoc?.Document, payload, keep: true);

    // Discards the pending bridge preview.
    private static JObject ElectricalBridgeRackDiscard(UIDocument uidoc, JObject payload) =>
        RoutingPreviewAction(uidoc?.Document, payload, keep: false);

    /// <summary>
    /// Interactive variant: the user picks conduits at rack A, then at rack B, and each pair of
    /// facing free ends is joined by one straight conduit with an elbow at each end.
    /// </summary>
    private static JObject ElectricalBridgeRackEnds_OldBody(UIDocument uidoc, JObject payload)
    {
        if (uidoc is null) return new JObject { ["ok"] = false, ["error"] = "No active document." };
        var doc = uidoc.Document; if (doc is null) return new JObject { ["ok"] = false, ["error"] = "No active document." };

        IList<Reference> refsA;
        try
        {
            refsA = uidoc.Selection.PickObjects(
                ObjectType.Element,
                new ConduitPickFilter(),
                "Pick conduits at end of rack A (the source side). Enter when done.");
        }
        catch (Autodesk.Revit.Exceptions.OperationCanceledException)
        {
            // Cancelling either pick, or finishing it with nothing selected, counts as a
            // successful cancellation and not as an error.
            return new JObject { ["ok"] = true, ["cancelled"] = true };
        }
        if (refsA is null || refsA.Count == 0) return new JObject { ["ok"] = true, ["cancelled"] = true };

        IList<Reference> refsB;
        try
        {
            refsB = uidoc.Selection.PickObjects(
                ObjectType.Element,
                new ConduitPickFilter(),
                "Now pick conduits at end of rack B (the destination side). Enter when done.");
        }
        catch (Autodesk.Revit.Exceptions.OperationCanceledException)
        {
            return new JObject { ["ok"] = true, ["cancelled"] = true };
        }
        if (refsB is null || refsB.Count == 0) return new JObject { ["ok"] = true, ["cancelled"] = true };

        // Picked elements that are not conduits are dropped. An error is returned only if one side
        // ends up with none.
        var racksA = refsA.Select(r => doc.GetElement(r) as Conduit).Where(c => c != null).ToList();
        var racksB = refsB.Select(r => doc.GetElement(r) as Conduit).Where(c => c != null).ToList();
        if (racksA.Count == 0 || racksB.Count == 0) return new JObject { ["ok"] = false, ["error"] = "Picked elements weren't conduits." };

        // World centroid of each picked rack — picking names WHICH rack, not which of its two ends.
        var cA = Centroid(racksA);
        var cB = Centroid(racksB);
        // Each free end is chosen relative to the other rack's centroid. The tuple holds the
        // conduit, the end point and a direction, as unpacked below.
        var freeA = racksA.Select(c => FreeEndOfConduit(c, cB)).ToList();   // end facing rack B
        var freeB = racksB.Select(c => FreeEndOfConduit(c, cA)).ToList();   // end facing rack A

        // Order both racks along the horizontal direction perpendicular to the A->B centroid axis,
        // so pair k is the k-th conduit across each rack.
        var axis = cB - cA;
        double axLen = Math.Sqrt(axis.X * axis.X + axis.Y * axis.Y);
        // The sort axis is horizontal and perpendicular to the A→B centroid line. For centroids
        // (0,0,0) and (10,0,0), the axis is (10,0), lateral is (0,1,0), and ends are ordered by Y.
        // If the centroids stack vertically, X is used instead.
        var lateral = axLen > 1e-9 ? new XYZ(-axis.Y / axLen, axis.X / axLen, 0) : new XYZ(1, 0, 0);
        var pairsA = freeA.OrderBy(e => e.Item2.X * lateral.X + e.Item2.Y * lateral.Y).ToList();
        var pairsB = freeB.OrderBy(e => e.Item2.X * lateral.X + e.Item2.Y * lateral.Y).ToList();
        int pairs = Math.Min(pairsA.Count, pairsB.Count);
        // Conduits on the larger side beyond the shorter count are left unbridged and reported
        // once after commit.
        int mismatch = Math.Abs(pairsA.Count - pairsB.Count);

        int created = 0, elbows = 0;
        var warnings = new JArray();
        var bridgeIds = new JArray();
        // The suppressor is installed as the failures preprocessor, and DroppedByRevit later uses
        // it to count elements Revit removed during commit.
        var suppressor = new SuppressAllFailures();

        using (var t = new Transaction(doc, "FentaRel — Bridge rack ends"))
        {
            t.Start();
            try
            {
                var fh = t.GetFailureHandlingOptions();
                fh.SetFailuresPreprocessor(suppressor);
                fh.SetForcedModalHandling(false);
                t.SetFailureHandlingOptions(fh);
            }
            catch { /* if Revit rejects this until commit, the diff-based counter still reports the drops */ }

            for (int k = 0; k < pairs; k++)
            {
                var (ca, pa, dirA) = pairsA[k];
                var (cb, pb, dirB) = pairsB[k];
                if (ca is null || cb is null)
                    throw new InvalidOperationException("An original rack conduit is unavailable.");
                if (pa.DistanceTo(pb) < 0.001)
                { warnings.Add($"Pair {k + 1}: ends already coincide; skipped."); continue; }
                try
                {
                    var typeId = ca.GetTypeId();
                    var levelId = ca.LevelId;

                    // Unlike the routed path, each bridge is one straight segment from A's free
                    // end to B's free end.
                    Conduit nc = Conduit.Create(doc, typeId, pa, pb, levelId);
                    if (nc is null)
                    { warnings.Add($"Pair {k + 1}: bridge segment creation failed."); continue; }

                    try
                    {
                        var sizeParam = nc.get_Parameter(BuiltInParameter.RBS_CONDUIT_DIAMETER_PARAM);
                        if (sizeParam != null && !sizeParam.IsReadOnly)
                            sizeParam.Set(ca.Diameter);
                    }
                    catch { /* fall through with default type diameter */ }

                    created++;
                    bridgeIds.Add(nc.Id.Value);

                    // Each bridge gets two elbows, one joining rack A's conduit and one joining
                    // rack B's. Elbow messages are added only while fewer than five warnings
                    // exist, and a failed elbow does not undo the bridge.
                    if (TryPlaceJunctionElbow(doc, ca, nc, pa, out var errA)) elbows++;
                    else if (!string.IsNullOrEmpty(errA) && warnings.Count < 5)
                        warnings.Add($"Pair {k + 1} A-elbow: {errA}");

                    if (TryPlaceJunctionElbow(doc, cb, nc, pb, out var errB)) elbows++;
                    else if (!string.IsNullOrEmpty(errB) && warnings.Count < 5)
                        warnings.Add($"Pair {k + 1} B-elbow: {errB}");
                }
                catch (Exception ex) { warnings.Add($"Pair {k + 1}: {ex.Message}"); }
            }

            if (created > 0) t.Commit(); else t.RollBack();
        }

        if (mismatch > 0) warnings.Add($"{mismatch} unpaired conduit(s) on the larger side were skipped.");

        // The bridge count is taken before commit, so elements Revit deleted while committing are
        // reported separately.
        int dropped = DroppedByRevit(doc, suppressor);
        if (dropped > 0)
            warnings.Add($"Revit removed {dropped} element(s) during commit — 'bridges created' is high by that amount.");

        double dz = 0;
        // dz is the height difference between the first sorted free end of B and of A, rounded to
        // three decimals.
        if (pairsA.Count > 0 && pairsB.Count > 0)
            dz = Math.Round(pairsB[0].Item2.Z - pairsA[0].Item2.Z, 3);

        return new JObject
        {
            ["ok"] = created > 0,
            ["pairs"] = pairs,
            ["bridgesCreated"] = created,
            ["elbowsCreated"] = elbows,
            ["droppedByRevit"] = dropped,
            ["dzFt"] = dz,
            ["bridgeIds"] = bridgeIds,
            ["warnings"] = warnings,
            ["error"] = created == 0 ? "No bridges created — see warnings." : null
        };
    }

    // World centroid of a set of conduits (averaged from each one's location curve).
    private static XYZ Centroid(IList<Conduit> conduits)
    {
        // The centroid averages the midpoint of each conduit with a location curve. Midpoints
        // (0,0,0) and (2,0,0) give (1,0,0). Conduits without a curve are ignored, and if none has
        // one the origin is returned.
        double sx = 0, sy = 0, sz = 0; int n = 0;
        foreach (var d in conduits)
        {
            if (d.Location is LocationCurve lc && lc.Curve != null)
            {
                var p0 = lc.Curve.GetEndPoint(0); var p1 = lc.Curve.GetEndPoint(1);
                sx += (p0.X + p1.X) / 2.0; sy += (p0.Y + p1.Y) / 2.0; sz += (p0.Z + p1.Z) / 2.0; n++;
            }
        }
        return n > 0 ? new XYZ(sx / n, sy / n, sz / n) : XYZ.Zero;
    }
}
