/*
 * Handlers that turn palette JSON payloads into Revit electrical operations and answer with a
 * JObject that carries "ok" plus either results or an "error" message. EH_ParseSteps maps a steps
 * array onto ChainStep models. ElectricalLoad gathers panels with their circuits, fixtures and
 * levels through ElectricalService and the document. It merges in the code-profile catalog and
 * rack defaults from ElectricalCodeProfiles. The schedule and routing handlers each wrap their
 * service calls in one Revit Transaction, roll it back on a service failure or exception, and
 * treat any commit status other than Committed as a failure.
 */
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Electrical;
using Autodesk.Revit.UI;
using FentaRel.Models;
using FentaRel.Services;
using Newtonsoft.Json.Linq;
using System;
using System.Linq;

namespace FentaRel.Commands
{
    public partial class FentaRelHubCommand
    {
        // Convert a JSON steps array from a palette payload into a List<ChainStep>. Unknown kinds are
        // skipped silently so an old palette never breaks a new binary (forward-compat).
        private static System.Collections.Generic.List<ChainStep> EH_ParseSteps(JArray? arr)
        {
            // The result is never null: a null array, or one with no usable entries, gives an
            // empty list.
            var outList = new System.Collections.Generic.List<ChainStep>();
            if (arr is null) return outList;
            foreach (var jt in arr)
            {
                // Entries that are not JSON objects, such as bare numbers or strings, are skipped
                // just like unknown kinds.
                if (jt is not JObject jo) continue;
                // A missing or null "kind" becomes an empty string, which matches no case.
                // Lower-casing makes "ITM" and "itm" select the same branch.
                string kind = (jo["kind"]?.Value<string>() ?? "").ToLowerInvariant();
                ChainStep? step = null;
                switch (kind)
                {
                    case "itm":
                        // Absent keys fall back to defaults: service and condition indexes become
                        // -1, and palette and button indexes become 0.
                        step = new ItmStep
                        {
                            ServiceId = jo["service_id"]?.Value<int>() ?? -1,
                            PaletteIdx = jo["palette_idx"]?.Value<int>() ?? 0,
                            ButtonIdx = jo["button_idx"]?.Value<int>() ?? 0,
                            ConditionIdx = jo["condition_idx"]?.Value<int>() ?? -1
                        };
                        break;
                    case "pipe":
                        // The straight keyword stays null when absent, and the length falls back
                        // to 1.0 ft.
                        step = new PipeStep
                        {
                            ServiceId = jo["service_id"]?.Value<int>() ?? -1,
                            StraightKeyword = jo["straight_keyword"]?.Value<string>(),
                            LengthFt = jo["length_ft"]?.Value<double>() ?? 1.0
                        };
                        break;
                    case "rfa":
                        // Absent sizes become NaN rather than 0, so a reader can tell a missing
                        // size from a real zero. Only the string "auto" in any case gives Auto;
                        // for example, "AUTO" gives Auto, while "manual" or a missing key gives
                        // Select.
                        step = new RfaStep
                        {
                            FamilyName = jo["family_name"]?.Value<string>(),
                            TypeName = jo["type_name"]?.Value<string>(),
                            PumpSideSizeIn = jo["pump_side_size_in"]?.Value<double>() ?? double.NaN,
                            PipeSideSizeIn = jo["pipe_side_size_in"]?.Value<double>() ?? double.NaN,
                            TypeMatch = string.Equals(jo["type_match"]?.Value<string>(), "auto", StringComparison.OrdinalIgnoreCase)
                                ? RfaTypeMatch.Auto : RfaTypeMatch.Select
                        };
                        break;
                }
                // The step is still null here for any kind not handled above, so it is dropped.
                if (step is not null) outList.Add(step);
            }
            return outList;
        }

        // ---------------- Electrical ----------------

        // Electrical Hub handlers
        private static JObject ElectricalLoad(Document? doc)
        {
            // The null-document check runs before the try, so it returns its own fixed message.
            if (doc is null)
                return new JObject { ["ok"] = false, ["error"] = "No active document." };
            try
            {
                // Any exception thrown while collecting or serialising is caught below and
                // reported as ok=false with its message.
                var svc = new ElectricalService(doc);
                var panels = svc.ListPanels();
                var fixtures = svc.ListFixtures();

                var panelArr = new JArray();
                foreach (var p in panels)
                {
                    var circArr = new JArray();
                    // Each circuit is flattened to primitives. Null strings become "" so the
                    // palette always receives strings, and DeviceIds is wrapped in a JArray.
                    foreach (var c in p.Circuits)
                        circArr.Add(new JObject
                        {
                            ["id"] = c.Id,
                            ["name"] = c.Name ?? "",
                            ["slotsUsed"] = c.SlotsUsed,
                            ["loadVA"] = c.LoadVA,
                            ["load"] = c.Load ?? "",
                            ["deviceCount"] = c.DeviceCount,
                            ["deviceIds"] = new JArray(c.DeviceIds),
                            ["conduitSize"] = c.ConduitSize ?? "",
                            ["phaseSize"] = c.PhaseSize ?? "",
                            ["neutralSize"] = c.NeutralSize ?? "",
                            ["groundSize"] = c.GroundSize ?? "",
                            ["voltage"] = c.Voltage ?? "",
                            ["rating"] = c.Rating ?? "",
                            ["frame"] = c.Frame ?? "",
                            ["loadName"] = c.LoadName ?? ""
                        });
                    // Circuits are nested inside their panel, while the slot and circuit counts
                    // come from the service as they stand.
                    panelArr.Add(new JObject
                    {
                        ["id"] = p.Id,
                        ["name"] = p.Name ?? "",
                        ["familyName"] = p.FamilyName ?? "",
                        ["typeName"] = p.TypeName ?? "",
                        ["levelName"] = p.LevelName ?? "",
                        ["areaName"] = p.AreaName ?? "",
                        ["x"] = p.X,
                        ["y"] = p.Y,
                        ["z"] = p.Z,
                        ["circuitCount"] = p.CircuitCount,
                        ["usedSlots"] = p.UsedSlots,
                        ["totalSlots"] = p.TotalSlots,
                        ["voltage"] = p.Voltage ?? "",
                        ["circuits"] = circArr
                    });
                }

                // Fixtures form a flat list rather than being nested under panels. Each one
                // carries panelId and circuitName so the palette can link it to a panel.
                var fixArr = new JArray();
                foreach (var f in fixtures)
                {
                    fixArr.Add(new JObject
                    {
                        ["id"] = f.Id,
                        ["name"] = f.Name ?? "",
                        ["category"] = f.Category ?? "",
                        ["levelName"] = f.LevelName ?? "",
                        ["x"] = f.X,
                        ["y"] = f.Y,
                        ["z"] = f.Z,
                        ["panelId"] = f.PanelId,
                        ["circuitName"] = f.CircuitName ?? ""
                    });
                }

                // Only the "profiles" and "rackDefaults" parts of this object are copied into the
                // response; its own "ok" flag is dropped.
                var profileInfo = ElectricalCodeProfiles();

                // Levels ordered by project elevation (feet).
                var levelArr = new JArray();
                // Levels are sorted by ascending ProjectElevation, and each id is sent as the long
                // from ElementId.Value.
                foreach (var lvl in new FilteredElementCollector(doc).OfClass(typeof(Level)).Cast<Level>().OrderBy(l => l.ProjectElevation))
                    levelArr.Add(new JObject
                    {
                        ["id"] = lvl.Id.Value,
                        ["name"] = lvl.Name ?? "",
                        ["elevationFt"] = lvl.ProjectElevation
                    });

                return new JObject
                {
                    ["ok"] = true,
                    ["panels"] = panelArr,
                    ["fixtures"] = fixArr,
                    // shared code-profile catalog
                    ["profiles"] = profileInfo["profiles"],
                    // default rack dimensions
                    ["rackDefaults"] = profileInfo["rackDefaults"],
                    ["levels"] = levelArr
                };
            }
            catch (Exception ex)
            {
                // Only the exception message reaches the palette; the stack trace is dropped.
                return new JObject { ["ok"] = false, ["error"] = ex.Message };
            }
        }

        // Code-profile presets + default rack dims, shared with the electrical load response.
        private static JObject ElectricalCodeProfiles()
        {
            // One entry is added per preset, in the order CodeProfile.Presets yields them.
            var profiles = new JArray();
            foreach (var cp in CodeProfile.Presets)
            {
                profiles.Add(new JObject
                {
                    ["name"] = cp.Name,
                    ["region"] = cp.Region ?? "",
                    ["maxCircuitsPerRun"] = cp.MaxCircuitsPerRun,
                    ["maxFillPercent"] = cp.MaxFillPercent,
                    ["derateThreshold"] = cp.DerateThreshold,
                    ["note"] = cp.Note ?? ""
                });
            }
            // A default-constructed RackSpacing supplies the defaults, so these values track that
            // class's initialisers. Length keys get an "Ft" suffix; the strut count and the two
            // placement flags do not.
            var d = new RackSpacing();
            // The object carries its own "ok" flag, so it can also stand as a complete response.
            return new JObject
            {
                ["ok"] = true,
                ["profiles"] = profiles,
                ["rackDefaults"] = new JObject
                {
                    ["conduitToConduitFt"] = d.ConduitToConduit,
                    ["strutEndPadFt"] = d.StrutEndPad,
                    ["strutSpanFt"] = d.StrutSpan,
                    ["firstStrutOffsetFt"] = d.FirstStrutOffset,
                    ["maxConduitsPerStrut"] = d.MaxConduitsPerStrut,
                    ["maxStrutWidthFt"] = d.MaxStrutWidthFt,
                    ["rackTierVerticalSpacingFt"] = d.RackTierVerticalSpacingFt,
                    ["placeClamps"] = d.PlaceClamps,
                    ["placeStruts"] = d.PlaceStruts
                }
            };
        }

        private static JObject ElectricalCreateSchedule(UIDocument? uidoc, Document? doc, JObject p)
        {
            if (doc is null)
                return new JObject { ["ok"] = false, ["error"] = "No active document." };

            // Casting the token to long? gives null for a missing key or a null payload, so both
            // cases, and an explicit 0, are rejected.
            long panelLongId = (long?)p?["panelId"] ?? 0;
            if (panelLongId == 0)
                return new JObject { ["ok"] = false, ["error"] = "Provide panelId." };

            // The using block disposes the transaction on every return path, including the early
            // error returns.
            using (var t = new Transaction(doc, "Create Panel Schedule"))
            {
                t.Start();
                try
                {
                    var svc = new ElectricalService(doc);
                    // createAnother defaults to false when it is absent from the payload.
                    var result = svc.CreatePanelSchedule(
                        new ElementId(panelLongId),
                        (bool?)p?["createAnother"] ?? false);

                    if (!result.Ok)
                    {
                        // A service failure rolls back, so nothing it partly created stays in the
                        // model.
                        t.RollBack();
                        return new JObject { ["ok"] = false, ["error"] = result.Error };
                    }

                    // Commit can return a status other than Committed, for example when Revit's
                    // failure handling rolls the transaction back, so that status is reported as
                    // an error.
                    var status = t.Commit();
                    if (status != TransactionStatus.Committed)
                        return new JObject { ["ok"] = false, ["error"] = "Revit did not commit the panel schedule." };

                    // Reflect the new view in the visible Revit main window. Only the view is
                    // switched - selection / hover are left alone. The transaction has committed
                    // by now so the new view exists in the document.
                    try
                    {
                        // The view is looked up by its returned id, and the switch is only
                        // requested when that element is a View. Any exception here is swallowed
                        // so a committed schedule is still reported as ok.
                        if (doc.GetElement(new ElementId(result.ViewId)) is View sw) uidoc?.RequestViewChange(sw);
                    }
                    catch { /* view not yet visible / unsupported */ }

                    return new JObject
                    {
                        ["ok"] = true,
                        ["reused"] = result.Reused,
                        ["viewId"] = result.ViewId,
                        ["viewName"] = result.ViewName ?? ""
                    };
                }
                catch (System.Exception ex)
                {
                    // Rollback is attempted only while the transaction is still open. An exception
                    // thrown after Commit therefore just returns the error.
                    if (t.HasStarted() && !t.HasEnded()) t.RollBack();
                    return new JObject { ["ok"] = false, ["error"] = ex.Message };
                }
            }
        }

        private static JObject ElectricalCreateAllSchedules(UIDocument? uidoc, Document? doc)
        {
            if (doc is null)
                return new JObject { ["ok"] = false, ["error"] = "No active document." };

            // Panels are listed once, before the transaction starts. Each panel is then tried
            // independently inside a single transaction.
            var svc = new ElectricalService(doc);
            var panels = svc.ListPanels();
            // Example: with five panels, where one has no circuits, one schedule is reused, two
            // are created and one fails, the counts come out as skipped 1, reused 1, created 2,
            // with one entry in errors.
            int created = 0, skipped = 0, reused = 0;
            var errors = new JArray();

            using (var t = new Transaction(doc, "Create All Panel Schedules"))
            {
                t.Start();
                try
                {
                    foreach (var panel in panels)
                    {
                        // Panels with no circuits get no schedule and are counted only as skipped.
                        if (panel.CircuitCount == 0) { skipped++; continue; }
                        var result = svc.CreatePanelSchedule(new ElementId(panel.Id));
                        if (result.Ok && result.Reused) reused++;
                        else if (result.Ok) created++;
                        else
                            errors.Add(new JObject
                            {
                                ["panelName"] = panel.Name ?? "",
                                ["error"] = result.Error ?? ""
                            });
                    }

                    // Per-panel errors do not stop the commit. The response is ok=true even when
                    // errors is non-empty, and only an exception or a failed commit discards every
                    // schedule made here.
                    var status = t.Commit();
                    if (status != TransactionStatus.Committed)
                        return new JObject { ["ok"] = false, ["error"] = "Revit did not commit the panel schedules." };
                }
                catch (System.Exception ex)
                {
                    // An exception discards the schedules for all panels, not just the one being
                    // processed.
                    if (t.HasStarted() && !t.HasEnded()) t.RollBack();
                    return new JObject { ["ok"] = false, ["error"] = ex.Message };
                }
            }

            // No view is switched here: with many panels the visible window would just
            // end up on an arbitrary one, which reads as a bug.
            return new JObject
            {
                ["ok"] = true,
                ["created"] = created,
                ["skipped"] = skipped,
                ["reused"] = reused,
                ["errors"] = errors
            };
        }

        private static JObject ElectricalRoutePanel(Document? doc, JObject p)
        {
            if (doc is null)
                return new JObject { ["ok"] = false, ["error"] = "No active document." };

            // The same id rule applies as for schedules: a missing key, a null payload or 0 is
            // rejected before any transaction starts.
            long panelParamId = (long?)p?["panelId"] ?? 0;
            if (panelParamId == 0)
                return new JObject { ["ok"] = false, ["error"] = "Provide panelId." };

            // Routing settings are read from the payload before the transaction is opened.
            var settings = ElectricalSettingsFromPayload(p);

            using (var t = new Transaction(doc, "Auto-Route Conduits"))
            {
                t.Start();
                try
                {
                    var router = new ConduitRouterService(doc);
                    // The result can be a partial success: Ok can be false while some segments
                    // were already created.
                    var result = router.RoutePanel(new ElementId(panelParamId), settings);

                    // Roll back only when the route failed and nothing was created.
                    if (!result.Ok && result.SegmentsCreated == 0)
                    {
                        t.RollBack();
                        return new JObject { ["ok"] = false, ["error"] = result.Error };
                    }

                    // Transaction status is the truth - do not infer from the model.
                    var status = t.Commit();
                    // This throw lands in the catch below. Because the transaction has already
                    // ended, no rollback is attempted and only the message is returned.
                    if (status != TransactionStatus.Committed)
                        throw new System.InvalidOperationException("Revit rolled back the conduit route.");

                    // Each per-circuit outcome is copied with null names and notes turned into "".
                    var outcomesArr = new JArray();
                    foreach (var co in result.Outcomes)
                    {
                        outcomesArr.Add(new JObject
                        {
                            ["circuitId"] = co.CircuitId,
                            ["circuitName"] = co.CircuitName ?? "",
                            ["devices"] = co.DeviceCount,
                            ["segments"] = co.SegmentsCreated,
                            ["skippedUnsupported"] = co.SkippedUnsupported,
                            ["note"] = co.Note ?? ""
                        });
                    }

                    // A partial route is reported as ok=true, with the route's error text, which
                    // may be null, passed through as "note".
                    return new JObject
                    {
                        ["ok"] = true,
                        ["circuitsAttempted"] = result.CircuitsAttempted,
                        ["circuitsRouted"] = result.CircuitsRouted,
                        ["skippedUnsupported"] = result.SkippedUnsupported,
                        ["segmentsCreated"] = result.SegmentsCreated,
                        ["conduitIds"] = new JArray(result.ConduitIds),
                        ["outcomes"] = outcomesArr,
                        ["note"] = result.Error
                    };
                }
                catch (Exception ex)
                {
                    if (t.HasStarted() && !t.HasEnded()) t.RollBack();
                    return new JObject { ["ok"] = false, ["error"] = ex.Message };
                }
            }
        }

        private static JObject ElectricalRouteAll(Document? doc, JObject p)
        {
            if (doc is null)
                return new JObject { ["ok"] = false, ["error"] = "No active document." };

            // One settings object is shared by every panel's route.
            var settings = ElectricalSettingsFromPayload(p);

            var svc = new ElectricalService(doc);
            var panels = svc.ListPanels();
            // These totals are summed across all panels that have circuits.
            int segmentsCreated = 0, panelsRouted = 0, skippedUnsupported = 0;
            var failures = new JArray();
            var outcomesArr = new JArray();

            using (var t = new Transaction(doc, "Auto-Route All Conduits"))
            {
                t.Start();
                try
                {
                    var router = new ConduitRouterService(doc);
                    foreach (var panel in panels)
                    {
                        // Panels without circuits are neither routed nor counted in any total.
                        if (panel.CircuitCount == 0) continue;
                        // A failing panel does not stop the loop; its segments and error are
                        // accumulated along with every other panel's.
                        var result = router.RoutePanel(new ElementId(panel.Id), settings);
                        segmentsCreated += result.SegmentsCreated;
                        skippedUnsupported += result.SkippedUnsupported;
                        foreach (var co in result.Outcomes)
                        {
                            // Outcomes from all panels go into one array, tagged with the panel
                            // name so they can be told apart.
                            outcomesArr.Add(new JObject
                            {
                                ["panelName"] = panel.Name ?? "",
                                ["circuitId"] = co.CircuitId,
                                ["circuitName"] = co.CircuitName ?? "",
                                ["segments"] = co.SegmentsCreated,
                                ["skippedUnsupported"] = co.SkippedUnsupported,
                                ["note"] = co.Note ?? ""
                            });
                        }
                        // Example: panel A with 4 segments and no error, panel B with 2 segments
                        // and an error, and panel C with 0 segments and an error give panelsRouted
                        // 2, segmentsCreated 6 and two failures. B counts both as routed and as
                        // failed.
                        if (result.SegmentsCreated > 0) panelsRouted++;
                        // Failures are keyed on a non-empty Error string rather than on result.Ok.
                        if (!string.IsNullOrEmpty(result.Error))
                            failures.Add(new JObject
                            {
                                ["panelName"] = panel.Name ?? "",
                                ["error"] = result.Error
                            });
                    }

                    // Transaction status is the truth - do not infer from the model.
                    var status = t.Commit();
                    // A failed commit throws into the catch, so the work on every panel is lost
                    // and only the message is returned.
                    if (status != TransactionStatus.Committed)
                        throw new System.InvalidOperationException("Revit rolled back the conduit route.");
                }
                catch (Exception ex)
                {
                    if (t.HasStarted() && !t.HasEnded()) t.RollBack();
                    return new JObject { ["ok"] = false, ["error"] = ex.Message };
                }
            }

            // The response reports ok=true whenever the commit succeeded, even when failures is
            // non-empty.
            return new JObject
            {
                ["ok"] = true,
                ["panelsRouted"] = panelsRouted,
                ["skippedUnsupported"] = skippedUnsupported,
                ["outcomes"] = outcomesArr,
                ["segmentsCreated"] = segmentsCreated,
                ["failures"] = failures
            };
        }
    }
}
