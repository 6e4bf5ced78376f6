/*
 * Hub command handlers for electrical family inventory, fabrication insulation launches and MEP
 * network stamping, routing, tapping and rerouting, each returning a JObject with an "ok" flag
 * plus "info" or "error" text. Handlers that change the model wrap a single service call in a
 * Revit transaction. Routing, tap and reroute handlers commit only when the service reports
 * success, while stamping commits whenever the build returns. Exceptions are caught inside each
 * handler and turned into ok=false with the exception message, so callers always get a JObject
 * back. Inspect uses the same network builder as Stamp, but with stamping off and no transaction.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Plumbing;
using Autodesk.Revit.DB.Structure;
using Autodesk.Revit.UI;
using Autodesk.Revit.UI.Selection;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using FentaRel.Services;
using FentaRel.Services.Routing;
using FentaRel.Models;
using FentaRel.UI;

namespace FentaRel.Commands
{
    public partial class FentaRelHubCommand : IExternalCommand
    {
        /// <summary>
        /// Walks the fixed category table and, for each category, collects its family types, counts
        /// placed instances per type, groups the types by family name and emits them in
        /// case-insensitive sorted order. The totals cover only the types that are listed.
        /// </summary>
        private static JObject ElectricalFamilyTypes(Document doc)
        {
            // The order of this table sets the order of keys in "byCategory", and each Label
            // becomes the JSON key for that category.
            var cats = new[]
            {
                (Bic: BuiltInCategory.OST_ConduitFitting, Label: "Conduit Fittings"),
                (Bic: BuiltInCategory.OST_Conduit, Label: "Conduit"),
                (Bic: BuiltInCategory.OST_CableTrayFitting, Label: "Cable Tray Fittings"),
                (Bic: BuiltInCategory.OST_CableTray, Label: "Cable Tray"),
                (Bic: BuiltInCategory.OST_ElectricalEquipment, Label: "Electrical Equipment"),
                (Bic: BuiltInCategory.OST_ElectricalFixtures, Label: "Electrical Fixtures"),
                (Bic: BuiltInCategory.OST_LightingDevices, Label: "Lighting Devices"),
                (Bic: BuiltInCategory.OST_LightingFixtures, Label: "Lighting Fixtures"),
                (Bic: BuiltInCategory.OST_CommunicationDevices, Label: "Communication Devices"),
                (Bic: BuiltInCategory.OST_DataDevices, Label: "Data Devices"),
                (Bic: BuiltInCategory.OST_FireAlarmDevices, Label: "Fire Alarm Devices"),
                (Bic: BuiltInCategory.OST_NurseCallDevices, Label: "Nurse Call Devices"),
                (Bic: BuiltInCategory.OST_SecurityDevices, Label: "Security Devices"),
                (Bic: BuiltInCategory.OST_TelephoneDevices, Label: "Telephone Devices"),
            };
            var bycat = new JObject();
            int totalTypes = 0, totalInst = 0;
            foreach (var c in cats)
            {
                var types = new FilteredElementCollector(doc)
                    .OfCategory(c.Bic).OfClass(typeof(FamilySymbol)).Cast<FamilySymbol>().ToList();
                // A category with no loaded types is left out of "byCategory" entirely, rather
                // than being written as an empty array.
                if (types.Count == 0) continue;
                var instCounts = new Dictionary<string, int>();
                // Instance counts are keyed by the string form of the type's id, which is the same
                // form used for the lookup when types are emitted.
                foreach (var inst in new FilteredElementCollector(doc)
                                       .OfCategory(c.Bic).OfClass(typeof(FamilyInstance)).Cast<FamilyInstance>())
                {
                    // An instance whose Symbol is null cannot be attributed to a type, so it is
                    // skipped and never counted.
                    var sid = inst.Symbol?.Id;
                    if (sid == null) continue;
                    var key = sid.ToString();
                    // When the key is absent, TryGetValue leaves existing at 0, so the first
                    // instance of a type stores 1 and the third stores 3.
                    instCounts.TryGetValue(key, out int existing);
                    instCounts[key] = existing + 1;
                }
                var byFamily = new Dictionary<string, System.Collections.Generic.List<FamilySymbol>>();
                foreach (var t in types)
                {
                    // Types without a Family share the single "(unknown)" group.
                    var famName = t.Family?.Name ?? "(unknown)";
                    if (!byFamily.ContainsKey(famName)) byFamily[famName] = new System.Collections.Generic.List<FamilySymbol>();
                    byFamily[famName].Add(t);
                }
                var fams = new JArray();
                // Families are sorted ordinal ignore-case, so "Box" and "box" compare equal and
                // "Adapter" comes before "box".
                foreach (var fam in byFamily.OrderBy(k => k.Key, StringComparer.OrdinalIgnoreCase))
                {
                    var typesArr = new JArray();
                    foreach (var t in fam.Value.OrderBy(s => s.Name, StringComparer.OrdinalIgnoreCase))
                    {
                        // A type with no placed instances gets n = 0, because TryGetValue zeroes
                        // its out value when the key is missing.
                        instCounts.TryGetValue(t.Id.ToString(), out int n);
                        typesArr.Add(new JObject { ["typeName"] = t.Name, ["instanceCount"] = n });
                        // totalInst adds only instances whose type appears in this category's type
                        // list, so any instance counted under another id does not reach the total.
                        totalInst += n; totalTypes++;
                    }
                    fams.Add(new JObject { ["familyName"] = fam.Key, ["typeCount"] = fam.Value.Count, ["types"] = typesArr });
                }
                bycat[c.Label] = fams;
            }
            return new JObject { ["ok"] = true, ["totalTypes"] = totalTypes, ["totalInstances"] = totalInst, ["byCategory"] = bycat };
        }
        // ----------------------------------------------------- Fab Insulation
        private static JObject FabLaunchAlignBottom()
        {
            // If the shared UIApplication is missing, an error is returned before the interactive
            // command is attempted.
            var uiApp = App.SharedUIApp;
            if (uiApp == null) return new JObject { ["ok"] = false, ["error"] = "Revit UIApplication unavailable." };
            try
            {
                var result = AlignBottomInsulationCommand.RunInteractive(uiApp, out string err);
                // Only Result.Failed sets ok to false, so a user cancel reports ok=true together
                // with cancelled=true.
                return new JObject
                {
                    ["ok"] = result != Result.Failed,
                    ["cancelled"] = result == Result.Cancelled,
                    ["error"] = err ?? "",
                };
            }
            catch (Exception ex)
            {
                // Exceptions from the interactive run are reported as ok=false with the message.
                return new JObject { ["ok"] = false, ["error"] = ex.Message };
            }
        }

        private static JObject FabLaunchRouteAndFill()
        {
            // The launcher's JObject is returned unchanged, without the null check or try/catch
            // used in FabLaunchAlignBottom.
            return FabricationCommandLauncher.RequestRouteAndFill(App.SharedUIApp);
        }

        // -------------------------------------------------- MEP Network
        private static JObject MepNetworkStampActiveDoc(Document doc)
        {
            // Builds every network with stamping of unstamped elements turned on, inside one
            // transaction, and reports the summed run and node counts.
            if (doc == null) return new JObject { ["ok"] = false, ["error"] = "No active document." };
            try
            {
                // stampUnstamped: true is the only difference from the builder set up in
                // MepNetworkInspectActiveDoc, and it is why BuildAll must run inside a transaction
                // here.
                var builder = new MepNetworkBuilder(doc, stampUnstamped: true, "Hub MEP Network · Stamp");
                IList<MepNetwork> nets;
                using (var tx = new Transaction(doc, "FentaRel — Stamp MEP Network"))
                {
                    tx.Start();
                    nets = builder.BuildAll();
                    // The commit does not depend on what BuildAll returns; if BuildAll throws,
                    // Commit is skipped and the catch below reports the message.
                    tx.Commit();
                }
                int totalNodes = 0, totalRuns = 0;
                // For example, two networks with 3 and 4 runs give totalRuns = 7, and NodeCount is
                // summed the same way.
                foreach (var n in nets) { totalRuns += n.Runs.Count; totalNodes += n.NodeCount; }
                return new JObject
                {
                    ["ok"] = true,
                    ["totalNetworks"] = nets.Count,
                    ["totalRuns"] = totalRuns,
                    ["totalNodes"] = totalNodes,
                    ["info"] = $"Stamped {totalNodes} nodes across {totalRuns} runs in {nets.Count} networks.",
                };
            }
            catch (Exception ex) { return new JObject { ["ok"] = false, ["error"] = ex.Message }; }
        }
        /// <summary>
        /// Asks the user to pick two MEP curves, the main first and then the roll, and routes a
        /// branch between them in one transaction that is kept only if routing succeeds.
        /// </summary>
        private static JObject AutoRouteBranchFromSelection(UIDocument uidoc)
        {
            if (uidoc == null) return new JObject { ["ok"] = false, ["error"] = "No active document." };
            try
            {
                var doc = uidoc.Document;
                var filter = new MepCurvePickFilter();
                // When the user escapes a pick, Revit throws an OperationCanceledException; the
                // outer catch turns it into ok=false with the exception message.
                var mainRef = uidoc.Selection.PickObject(
                    ObjectType.Element, filter, "Pick the MAIN pipe/duct/conduit.");
                var rollRef = uidoc.Selection.PickObject(
                    ObjectType.Element, filter, "Pick the ROLL pipe/duct/conduit.");
                var main = doc.GetElement(mainRef) as MEPCurve;
                var roll = doc.GetElement(rollRef) as MEPCurve;
                // The pick filter is applied, but the elements are still cast and checked before
                // they are used.
                if (main == null || roll == null)
                {
                    return new JObject { ["ok"] = false, ["error"] = "Both picked elements must be MEPCurves." };
                }

                var svc = new FentaRel.Services.Routing.AutoRouteService(doc);
                FentaRel.Services.Routing.AutoRouteService.RouteResult rr;
                using (var tx = new Transaction(doc, "FentaRel — AutoRoute Branch"))
                {
                    tx.Start();
                    rr = svc.RouteBranch(main, roll);
                    // Rolling back on failure discards anything the service created during the
                    // failed attempt.
                    if (rr.Success) tx.Commit();
                    else tx.RollBack();
                }
                // "info" carries the service's reason on both success and failure, "error" only on
                // failure, and "takeoffId" is -1 when no takeoff fitting id is returned.
                return new JObject
                {
                    ["ok"] = rr.Success,
                    ["info"] = rr.Reason ?? "",
                    ["error"] = rr.Success ? "" : rr.Reason,
                    ["takeoffId"] = rr.TakeoffFittingId?.IntegerValueCompat() ?? -1,
                    ["newCount"] = rr.NewElementIds.Count,
                };
            }
            catch (Exception ex) { return new JObject { ["ok"] = false, ["error"] = ex.Message }; }
        }

        /// <summary>
        /// Works on the current selection instead of prompting a pick, and requires exactly one
        /// MEPCurve.
        /// </summary>
        private static JObject TapInDirection(UIDocument uidoc, TapService.TapDirection dir)
        {
            if (uidoc == null) return new JObject { ["ok"] = false, ["error"] = "No active document." };
            try
            {
                var doc = uidoc.Document;
                var sel = uidoc.Selection.GetElementIds();
                // Zero selected elements and several selected elements are both rejected, and the
                // count is included in the message.
                if (sel.Count != 1)
                {
                    return new JObject { ["ok"] = false, ["error"] = $"Tap requires exactly 1 selected MEPCurve (got {sel.Count})." };
                }
                var mep = doc.GetElement(sel.First()) as MEPCurve;
                if (mep == null)
                {
                    return new JObject { ["ok"] = false, ["error"] = "Selected element must be a Pipe or Duct (MEPCurve)." };
                }
                var tapSvc = new FentaRel.Services.Routing.TapService(doc);
                FentaRel.Services.Routing.TapService.TapResult tr;
                // The tap direction is part of the transaction name, so the undo entry shows which
                // direction was tapped.
                using (var tx = new Transaction(doc, $"FentaRel — Tap {dir}"))
                {
                    tx.Start();
                    tr = tapSvc.TapAt(mep, dir, null, 1.0);
                    // The tap is committed only when the service reports success; otherwise the
                    // transaction is rolled back.
                    if (tr.Success) tx.Commit();
                    else tx.RollBack();
                }
                // "stubId" and "takeoffId" fall back to -1 when the service returns no id.
                return new JObject
                {
                    ["ok"] = tr.Success,
                    ["info"] = tr.Reason ?? "",
                    ["error"] = tr.Success ? "" : tr.Reason,
                    ["stubId"] = tr.StubId?.IntegerValueCompat() ?? -1,
                    ["takeoffId"] = tr.TakeoffId?.IntegerValueCompat() ?? -1,
                };
            }
            catch (Exception ex) { return new JObject { ["ok"] = false, ["error"] = ex.Message }; }
        }
        /// <summary>
        /// Reroutes the one selected MEPCurve over or under in the given direction, and on success
        /// adds tag follow-up results to the "info" text.
        /// </summary>
        private static JObject RerouteInDirection(UIDocument uidoc, RerouteService.Direction dir)
        {
            if (uidoc == null) return new JObject { ["ok"] = false, ["error"] = "No active document." };
            try
            {
                var doc = uidoc.Document;
                var sel = uidoc.Selection.GetElementIds();
                if (sel.Count != 1)
                {
                    return new JObject { ["ok"] = false, ["error"] = $"Reroute requires exactly 1 selected MEPCurve (got {sel.Count})." };
                }
                var mep = doc.GetElement(sel.First()) as MEPCurve;
                if (mep == null)
                {
                    return new JObject { ["ok"] = false, ["error"] = "Selected element must be a Pipe or Duct (MEPCurve)." };
                }
                var svc = new RerouteService(doc);
                RerouteService.RerouteResult rr;
                // The tag snapshot is taken before the transaction starts, so it records the
                // element's state before the reroute; Classify is run against the document after
                // the commit.
                var hubTag = TagFollowUp.Snapshot(doc, new[] { mep.Id }, "Reroute");
                JObject hubOut;
                using (var tx = new Transaction(doc, $"FentaRel — Reroute {dir}"))
                {
                    tx.Start();
                    rr = svc.RerouteOverUnder(mep, dir, 1.0, 0.25);
                    // On failure the transaction is rolled back, and the JSON still reports the
                    // service's reason.
                    if (rr.Success) tx.Commit();
                    else tx.RollBack();
                }
                hubOut = new JObject
                {
                    ["ok"] = rr.Success,
                    ["info"] = rr.Reason ?? "",
                    ["error"] = rr.Success ? "" : rr.Reason,
                    ["deletedOriginalId"] = rr.DeletedOriginalId?.IntegerValueCompat() ?? -1,
                    ["newCount"] = rr.NewElementIds.Count,
                };
                // Tag classification runs only after a committed reroute; a failed reroute leaves
                // "info" as the plain reason.
                if (rr.Success)
                    hubTag.Classify(doc).AddTo(hubOut, "info");
                return hubOut;
            }
            catch (Exception ex) { return new JObject { ["ok"] = false, ["error"] = ex.Message }; }
        }

        /// <summary>
        /// Follows the same steps as RerouteInDirection, but calls RerouteAround with a horizontal
        /// direction and uses its own labels for the snapshot and the transaction.
        /// </summary>
        private static JObject RerouteAroundDirection(UIDocument uidoc, RerouteService.HorizDirection dir)
        {
            if (uidoc == null) return new JObject { ["ok"] = false, ["error"] = "No active document." };
            try
            {
                var doc = uidoc.Document;
                var sel = uidoc.Selection.GetElementIds();
                if (sel.Count != 1)
                {
                    return new JObject { ["ok"] = false, ["error"] = $"Reroute Around requires exactly 1 selected MEPCurve (got {sel.Count})." };
                }
                var mep = doc.GetElement(sel.First()) as MEPCurve;
                if (mep == null)
                {
                    return new JObject { ["ok"] = false, ["error"] = "Selected element must be a Pipe or Duct (MEPCurve)." };
                }
                var svc = new RerouteService(doc);
                RerouteService.RerouteResult rr;
                // As with the vertical reroute, the snapshot must be taken before the model is
                // changed.
                var hubTag = TagFollowUp.Snapshot(doc, new[] { mep.Id }, "Reroute Around");
                JObject hubOut;
                using (var tx = new Transaction(doc, $"FentaRel — Reroute Around {dir}"))
                {
                    tx.Start();
                    rr = svc.RerouteAround(mep, dir, 1.0, 0.25);
                    if (rr.Success) tx.Commit();
                    else tx.RollBack();
                }
                hubOut = new JObject
                {
                    ["ok"] = rr.Success,
                    ["info"] = rr.Reason ?? "",
                    ["error"] = rr.Success ? "" : rr.Reason,
                    ["deletedOriginalId"] = rr.DeletedOriginalId?.IntegerValueCompat() ?? -1,
                    ["newCount"] = rr.NewElementIds.Count,
                };
                // Tag follow-up text is appended to "info" only when the reroute succeeded.
                if (rr.Success)
                    hubTag.Classify(doc).AddTo(hubOut, "info");
                return hubOut;
            }
            catch (Exception ex) { return new JObject { ["ok"] = false, ["error"] = ex.Message }; }
        }

        // Returns a JSON summary of the selected element's network identity stamp.
        private static JObject MepNetworkShowIdentity(UIDocument uidoc)
        {
            if (uidoc == null) return new JObject { ["ok"] = false, ["error"] = "No active document." };
            try
            {
                var sel = uidoc.Selection.GetElementIds();
                // Exactly one element is required; the selection count is echoed in the error.
                if (sel.Count != 1)
                    return new JObject { ["ok"] = false, ["error"] = $"Select exactly 1 element to show its identity (got {sel.Count})." };
                var el = uidoc.Document.GetElement(sel.First());
                if (el == null)
                    return new JObject { ["ok"] = false, ["error"] = "Selected element not found." };
                // A null result from the stamp read means the element is unstamped, which is
                // reported as ok=true with stamped=false rather than as an error.
                var stamp = MepNetworkStorage.Read(el);
                if (stamp == null)
                {
                    return new JObject
                    {
                        ["ok"] = true,
                        ["info"] = $"Element {el.Id.IntegerValueCompat()} has NO MepNodeIdentity stamp. " +
                                   "Run 'Stamp MEP Network' from the Hub or modify the element to trigger the auto-stamp Updater.",
                        ["stamped"] = false,
                    };
                }
                // The GUIDs are written as strings, and the counts come from the stamp's neighbor
                // and connector collections.
                return new JObject
                {
                    ["ok"] = true,
                    ["stamped"] = true,
                    ["info"] = $"Element {el.Id.IntegerValueCompat()} stamped (role={stamp.Role}, " +
                               $"neighbors={stamp.NeighborNodeGuids.Count}, " +
                               $"writtenBy={stamp.WrittenBy}).",
                    ["nodeGuid"] = stamp.NodeGuid.ToString(),
                    ["runGuid"] = stamp.RunGuid.ToString(),
                    ["networkGuid"] = stamp.NetworkGuid.ToString(),
                    ["systemGuid"] = stamp.SystemGuid.ToString(),
                    ["role"] = stamp.Role.ToString(),
                    ["neighborCount"] = stamp.NeighborNodeGuids.Count,
                    ["connectorCount"] = stamp.ConnectorOrigins.Count,
                    ["schemaVersion"] = stamp.SchemaVersion,
                    ["writtenBy"] = stamp.WrittenBy,
                    ["writtenUtcTicks"] = stamp.WrittenUtcTicks,
                };
            }
            catch (Exception ex) { return new JObject { ["ok"] = false, ["error"] = ex.Message }; }
        }

        /// <summary>
        /// Builds every network without stamping and outside any transaction, then reports totals
        /// together with a sample of at most five networks.
        /// </summary>
        private static JObject MepNetworkInspectActiveDoc(Document doc)
        {
            if (doc == null) return new JObject { ["ok"] = false, ["error"] = "No active document." };
            try
            {
                var builder = new MepNetworkBuilder(doc, stampUnstamped: false, "Hub MEP Network · Inspect");
                // No transaction is opened here, since the builder is created with stampUnstamped:
                // false, as the "no stamps written" info text states.
                var nets = builder.BuildAll();
                int totalNodes = 0, totalRuns = 0;
                foreach (var n in nets) { totalRuns += n.Runs.Count; totalNodes += n.NodeCount; }
                var sample = new JArray();
                int s = 0;
                foreach (var n in nets)
                {
                    // Because s is post-incremented, networks are added while s is 0 to 4, and the
                    // sixth pass breaks; the totals above still cover every network.
                    if (s++ >= 5) break;
                    sample.Add(new JObject
                    {
                        ["networkGuid"] = n.NetworkGuid.ToString(),
                        ["systemGuid"] = n.SystemGuid.ToString(),
                        ["runs"] = n.Runs.Count,
                        ["nodes"] = n.NodeCount,
                    });
                }
                return new JObject
                {
                    ["ok"] = true,
                    ["totalNetworks"] = nets.Count,
                    ["totalRuns"] = totalRuns,
                    ["totalNodes"] = totalNodes,
                    ["sample"] = sample,
                    ["info"] = $"Inspected {totalNodes} nodes across {totalRuns} runs in {nets.Count} networks (no stamps written).",
                };
            }
            catch (Exception ex) { return new JObject { ["ok"] = false, ["error"] = ex.Message }; }
        }
    }
}
