/*
 * Turns CAD ingest session data into Revit content and runs MEP system conversion preflights,
 * returning JSON results for each command. CadIngestGenerate merges every cached DXF summary for a
 * session into element guesses, level elevations and averaged grid positions, which are in inches.
 * It can add missing grids, then reads the document's grids back as placement anchors. It then
 * resolves family and type names and passes everything to StructuralModelBuilder for a preview or
 * a real build. The two System Converter methods list Mechanical and Piping systems and run
 * preflight on chosen systems. Each successful preflight batch is cached in the shared
 * _systemConverterRuns store, which keeps at most eight runs.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using FentaRel.Services;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using FentaRel.Models;
using FentaRel.Services.SystemConversion;
using FentaRel.UI;
using Newtonsoft.Json.Linq;

namespace FentaRel.Commands
{
    public partial class FentaRelHubCommand : IExternalCommand
    {
        /// <summary>
        /// Generate Revit grids, levels and elements from the cached DXF data
        /// of a CAD ingest session. DryRun returns a preview; execute creates
        /// real Revit elements.
        /// </summary>
        private static JObject CadIngestGenerate(Document doc, JObject payload)
        {
            // A missing or empty session id is kept as an empty string. It matches nothing in the
            // caches below, so the builder receives empty element and level lists.
            string sessionId = (string)payload?["sessionId"] ?? "";
            // Without an explicit flag the call is a preview. Grid creation below only happens
            // when dryRun is false.
            bool dryRun = (bool?)payload?["dryRun"] ?? true;
            bool createGrids = (bool?)payload?["createGrids"] ?? false;
            bool createLevels = (bool?)payload?["createLevels"] ?? false;

            var elements = new List<CadIngestService.DxfElementGuess>();
            var levelElevInches = new List<double>();
            // Each entry holds running sums of X and Y and a count N, so positions from several
            // files can be averaged later. Name matching ignores case, so "a" and "A" count as the
            // same grid.
            var gridCentroids = new Dictionary<string, (double X, double Y, int N)>(
                StringComparer.OrdinalIgnoreCase);

            // Merge across all DXF files in the session.
            if (!string.IsNullOrEmpty(sessionId) &&
                _cadIngestCache.TryGetValue(sessionId, out Dictionary<string,
                                            CadIngestService.DxfSummary> bySource))
            {
                foreach (var dxf in bySource.Values)
                {
                    if (dxf?.Elements != null)
                        elements.AddRange(dxf.Elements);
                    if (dxf?.LevelHeads != null)
                    {
                        foreach (var lh in dxf.LevelHeads)
                        {
                            // Level heads within one inch of an elevation already collected are
                            // treated as duplicates, and the first one seen wins. For example,
                            // 120.0 and 120.5 give the single level 120.0, while 120.0 and 121.5
                            // give two levels.
                            if (!levelElevInches.Any(v => Math.Abs(v - lh.YInches) < 1.0))
                                levelElevInches.Add(lh.YInches);
                        }
                    }
                    // Aggregate grid centroids by name (averaged across files
                    // when the same grid tag appears more than once).
                    if (dxf?.Grids != null)
                    {
                        foreach (var g in dxf.Grids)
                        {
                            if (string.IsNullOrEmpty(g.Name)) continue;
                            // If grid "A" sits at X=100 in one file and X=110 in another, the sums
                            // become 210 with N=2, which averages to 105 below.
                            if (gridCentroids.TryGetValue(g.Name, out var prev))
                                gridCentroids[g.Name] = (prev.X + g.X, prev.Y + g.Y, prev.N + 1);
                            else
                                gridCentroids[g.Name] = (g.X, g.Y, 1);
                        }
                    }
                }
            }

            // Average per-name to get the canonical line position.
            var dxfGridsByName = gridCentroids.ToDictionary(
                kv => kv.Key,
                kv => (kv.Value.X / kv.Value.N, kv.Value.Y / kv.Value.N),
                StringComparer.OrdinalIgnoreCase);

            // 1b. CreateGrids — only on execute, fills gaps in the RVT.
            if (createGrids && !dryRun && doc != null && dxfGridsByName.Count > 0)
            {
                // Grids whose names already exist in the document are skipped, so this step only
                // adds names that are missing and never moves existing grids.
                var ex = new HashSet<string>(
                    new FilteredElementCollector(doc).OfClass(typeof(Grid))
                        .Cast<Grid>().Select(g => g.Name),
                    StringComparer.OrdinalIgnoreCase);

                double minX = dxfGridsByName.Values.Min(p => p.Item1);
                double maxX = dxfGridsByName.Values.Max(p => p.Item1);
                double minY = dxfGridsByName.Values.Min(p => p.Item2);
                double maxY = dxfGridsByName.Values.Max(p => p.Item2);
                // Each new grid overshoots the DXF grid extents by 5% of the span, but by at least
                // 60 inches. A span from 0 to 600 gets 60 inches of padding, because 5% is only
                // 30. A span from 0 to 2400 gets 120.
                double padX = Math.Max((maxX - minX) * 0.05, 60.0);
                double padY = Math.Max((maxY - minY) * 0.05, 60.0);

                // All grids are created in a single transaction, and one grid that fails does not
                // stop the rest.
                using (var tx = new Transaction(doc, "CAD Ingest — Create Grids"))
                {
                    tx.Start();
                    foreach (var kv in dxfGridsByName)
                    {
                        if (ex.Contains(kv.Key)) continue;
                        double cx = kv.Value.Item1;
                        double cy = kv.Value.Item2;
                        // Heuristic: if more grids share the same X, make this
                        // a grid running along Y spanning the Y range.
                        // Otherwise a grid running along X spanning the X range.
                        int sharedX = dxfGridsByName.Values.Count(p => Math.Abs(p.Item1 - cx) < 100);
                        // Both counts include the current grid itself, and a tolerance of 100
                        // inches decides what counts as shared. Take centroids A(0,500),
                        // B(300,500) and C(600,500): for A, sharedX is 1 and sharedY is 3, so A
                        // becomes a line along X at Y=500.
                        int sharedY = dxfGridsByName.Values.Count(p => Math.Abs(p.Item2 - cy) < 100);
                        Line ln;
                        // A tie picks the line along Y. Dividing by 12 converts DXF inches to
                        // Revit's internal feet, and every grid line is placed at Z=0.
                        if (sharedX >= sharedY)
                            ln = Line.CreateBound(
                                new XYZ(cx / 12.0, (minY - padY) / 12.0, 0),
                                new XYZ(cx / 12.0, (maxY + padY) / 12.0, 0));
                        else
                            ln = Line.CreateBound(
                                new XYZ((minX - padX) / 12.0, cy / 12.0, 0),
                                new XYZ((maxX + padX) / 12.0, cy / 12.0, 0));
                        try
                        {
                            // If Grid.Create throws, only this grid is skipped.
                            var g = Grid.Create(doc, ln);
                            if (g != null)
                            {
                                // If the name cannot be assigned, the grid keeps the name Revit
                                // gave it. Because of that, a later execute will not recognise it
                                // as existing and may create it again.
                                try { g.Name = kv.Key; } catch { }
                            }
                        }
                        catch
                        {
                            // Skip grids Revit refuses to create.
                        }
                    }
                    // The commit keeps every grid that was created successfully, because creation
                    // failures were already caught inside the loop.
                    tx.Commit();
                }
            }

            // 1c. Scan the RVT after any createGrids — produces real RVT
            // coords for node placement.
            var rvtGridsByName = new Dictionary<string, (double X, double Y)>(
                StringComparer.OrdinalIgnoreCase);
            // This scan runs on both dry runs and executes, and it picks up grids that existed
            // before as well as any just created. It is skipped when the DXF had no named grids.
            if (doc != null && dxfGridsByName.Count > 0)
            {
                foreach (var g in new FilteredElementCollector(doc).OfClass(typeof(Grid)).Cast<Grid>())
                {
                    var curve = g.Curve;
                    if (curve == null || string.IsNullOrEmpty(g.Name)) continue;
                    var p0 = curve.GetEndPoint(0);
                    var p1 = curve.GetEndPoint(1);
                    // For node placement, use the grid end point closest to
                    // the DXF grid centroid.
                    if (dxfGridsByName.TryGetValue(g.Name, out var dxfPt))
                    {
                        // These are squared distances in inches, since the endpoints are converted
                        // from feet back to inches. Taking square roots is unnecessary because
                        // only the comparison matters.
                        double d0 = Math.Pow(p0.X * 12.0 - dxfPt.Item1, 2) + Math.Pow(p0.Y * 12.0 - dxfPt.Item2, 2);
                        double d1 = Math.Pow(p1.X * 12.0 - dxfPt.Item1, 2) + Math.Pow(p1.Y * 12.0 - dxfPt.Item2, 2);
                        // The endpoint nearest the DXF centroid is used, and a tie picks the start
                        // point. For a grid running from (0,0) to (0,100) feet with its DXF
                        // centroid near Y=1190 inches, the end at Y=1200 inches is chosen.
                        var clamp = d0 <= d1 ? p0 : p1;
                        rvtGridsByName[g.Name] = (clamp.X * 12.0, clamp.Y * 12.0);
                    }
                    else
                    {
                        // Grid not in DXF — use its midpoint as a last resort.
                        var mid = curve.Evaluate(0.5, true);
                        // Evaluate with normalized=true and parameter 0.5 gives the point halfway
                        // along the grid curve. The result is stored in inches so it matches the
                        // DXF grids.
                        rvtGridsByName[g.Name] = (mid.X * 12.0, mid.Y * 12.0);
                    }
                }
            }

            // When the session has no stored alignment or mappings, these variables stay at their
            // default values and are passed on as they are.
            _cadIngestTransforms.TryGetValue(sessionId, out var alignTransform);
            _cadIngestMappings.TryGetValue(sessionId, out var sessionMappings);

            // 1d. Family + type resolution against the document.
            var resolutions = new Dictionary<string, FamilyResolverService.ResolveResult>(
                StringComparer.OrdinalIgnoreCase);
            if (doc != null)
            {
                var requests = new Dictionary<string, FamilyResolverService.ResolveRequest>(
                    StringComparer.OrdinalIgnoreCase);
                // Element guesses are collapsed to one request per distinct "family|type" key, so
                // the resolver sees each pair only once however many elements use it. Elements
                // with no family name are left out.
                foreach (var e in elements)
                {
                    if (string.IsNullOrEmpty(e.Family)) continue;
                    string key = e.Family + "|" + e.Type;
                    if (!requests.ContainsKey(key))
                        requests[key] = new FamilyResolverService.ResolveRequest
                        {
                            Family = e.Family,
                            Type = e.Type,
                            Category = e.Category.ToString(),
                        };
                }
                // Results are keyed by the family and type that each result carries. The builder
                // looks them up in that form.
                var results = new FamilyResolverService().Resolve(requests.Values, doc, sessionMappings);
                foreach (var r in results)
                {
                    string finalKey = r.Family + "|" + r.Type;
                    resolutions[finalKey] = r;
                }
            }

            // 2. Build a report.
            var req = new StructuralModelBuilder.GenerateRequest
            {
                Elements = elements,
                Doc = doc,
                DryRun = dryRun,
                LevelElevationsInches = levelElevInches,
                CreateMissingLevels = createLevels,
                Transform = alignTransform,
                Resolutions = resolutions,
                DxfGridsByName = dxfGridsByName.Count > 0 ? dxfGridsByName : null,
                RvtGridsByName = rvtGridsByName.Count > 0 ? rvtGridsByName : null,
            };

            // Empty grid maps are passed to the builder as null rather than as empty dictionaries.
            // GenerateDryRun is chosen when dryRun is true and GenerateReal otherwise, and both
            // results go through the same JSON conversion.
            var builder = new StructuralModelBuilder();
            var report = dryRun
                ? builder.GenerateDryRun(req)
                : builder.GenerateReal(req);

            return StructuralModelBuilder.ReportToJson(report);
        }

        // ── System Converter ─────────────────────────────────────────────────

        /// <summary>
        /// List every Mechanical/Piping system in the active doc with the
        /// design, fabrication and terminal counts.
        /// </summary>
        private static JObject SystemConverterListSystems(Document doc)
        {
            // Every outcome is reported in the returned object as "ok" plus either a payload or an
            // "error" message, rather than as a thrown exception.
            if (doc == null)
                return new JObject { ["ok"] = false, ["error"] = "No active document." };
            try
            {
                var resolver = new SystemScopeResolver(doc);
                var summaries = resolver.ListSystems();
                var arr = new JArray();
                foreach (var s in summaries)
                {
                    // Null summaries from the resolver are skipped, and null text fields are sent
                    // as empty strings so the JSON never holds null for them.
                    if (s == null) continue;
                    arr.Add(new JObject
                    {
                        ["systemId"]          = s.SystemId,
                        ["name"]              = s.Name ?? "",
                        ["classification"]    = s.Classification ?? "",
                        ["domain"]            = s.Domain ?? "",
                        ["designCount"]       = s.DesignCount,
                        ["fabCount"]          = s.FabCount,
                        ["terminalCount"]     = s.TerminalCount,
                        ["hasDesignParts"]    = s.HasDesignParts,
                        ["hasFabricationParts"] = s.HasFabricationParts,
                        ["isMultipleNetwork"] = s.IsMultipleNetwork,
                        ["networkCount"]      = s.NetworkCount,
                        ["isEmpty"]           = s.IsEmpty,
                    });
                }
                return new JObject { ["ok"] = true, ["systems"] = arr };
            }
            catch (Exception ex)
            {
                // Any failure while listing systems becomes a single error message, with no
                // partial list.
                return new JObject { ["ok"] = false, ["error"] = ex.Message };
            }
        }

        /// <summary>
        /// Run preflight against one or more user-picked MEP system ids.
        /// Loads the user's saved MappingConfig, then calls
        /// ConversionPreflightService.Run for each selected system.
        /// Caches reports under a fresh RunId (oldest evicted at 8 entries)
        /// and returns the array.
        /// </summary>
        private static JObject SystemConverterPreflight(Document doc, JObject payload)
        {
            if (doc == null)
                return new JObject { ["ok"] = false, ["error"] = "No active document." };
            // A missing or non-array "systemIds" value is treated as an empty list and rejected
            // just below.
            var idsArr = payload?["systemIds"] as JArray ?? new JArray();
            var ids = new List<long>();
            foreach (var tok in idsArr)
            {
                long v = 0;
                // Tokens that cannot convert to a long become 0. Zero, negative and duplicate ids
                // are dropped, so [5, "x", 5, -1] gives [5].
                try { v = (long?)tok ?? 0; } catch { }
                if (v > 0 && !ids.Contains(v)) ids.Add(v);
            }
            if (ids.Count == 0)
                return new JObject { ["ok"] = false, ["error"] = "systemIds required — pick at least one system." };

            try
            {
                MappingConfig cfg;
                // If the saved mapping configuration cannot be loaded, a new MappingConfig is used
                // and preflight continues.
                try { cfg = MappingConfig.Load(MappingConfig.DefaultPath); }
                catch { cfg = new MappingConfig(); }

                var mapper   = new FabricationMapperService(doc);
                var resolver = new SystemScopeResolver(doc);
                var svc      = new ConversionPreflightService(doc, mapper);

                var reports     = new List<PreflightReport>();
                var reportsJson = new JArray();
                var failed      = new JArray();
                var runId       = Guid.NewGuid().ToString("N");

                int totalSystems = ids.Count;
                int sysIndex = 0;
                foreach (var sid in ids)
                {
                    sysIndex++;
                    // Progress is reported before each system starts. With three systems this
                    // reports 0, 33 and 67 percent, and 100 is reported once the batch finishes.
                    FentaRelPane.ReportProgress(
                        (int)Math.Round((sysIndex - 1) * 100.0 / totalSystems),
                        $"Preflight {sysIndex}/{totalSystems}",
                        $"system {sid}");
                    try
                    {
                        // Systems that cannot be resolved, or that have no domain, are added to
                        // the failed list and the loop moves on to the next id.
                        var scope = resolver.Resolve(new ElementId(sid));
                        if (scope == null || string.IsNullOrEmpty(scope.Domain))
                        {
                            failed.Add(new JObject {
                                ["systemId"] = sid,
                                ["error"] = "Not a duct or pipe MEP system, or it no longer exists.",
                            });
                            continue;
                        }
                        // The service reports its own progress through the same pane callback, so
                        // within each system the percentage comes from the service.
                        var report = svc.Run(scope, cfg.Mappings,
                            (pct, phase, sub) => FentaRelPane.ReportProgress(pct, phase, sub));
                        if (report == null)
                        {
                            failed.Add(new JObject { ["systemId"] = sid, ["error"] = "Preflight returned no report." });
                            continue;
                        }
                        reports.Add(report);
                        // Every report in a batch shares the same runId, which is also the key the
                        // batch is cached under below.
                        var obj = SystemConverterReportJson(report);
                        obj["runId"] = runId;   // echoed back for the UI to track
                        reportsJson.Add(obj);
                    }
                    catch (Exception innerEx)
                    {
                        // An exception in one system is recorded against that system's id, and the
                        // remaining systems still run.
                        failed.Add(new JObject { ["systemId"] = sid, ["error"] = innerEx.Message });
                    }
                }

                // Batches with no successful report are neither cached nor given a runId in the
                // response.
                if (reports.Count == 0)
                {
                    // Despite its name, firstErr joins every failure message, not just the first
                    // one.
                    string firstErr = string.Join(" ", failed
                        .Select(f => $"System {f["systemId"]}: {f["error"]}"));
                    return new JObject {
                        ["ok"] = false,
                        ["error"] = "Preflight produced no reports. " + firstErr,
                        ["failedSystems"] = failed,
                    };
                }

                // The shared run store is locked so eviction and insertion happen as one step. The
                // store holds up to eight runs, and the oldest by CachedAtUtc is removed until
                // there is room for the new one.
                lock (_systemConverterRuns)
                {
                    while (_systemConverterRuns.Count >= 8)
                    {
                        var oldest = _systemConverterRuns
                            .OrderBy(kv => kv.Value.CachedAtUtc)
                            .First().Key;
                        _systemConverterRuns.Remove(oldest);
                    }
                    // The run is tagged with a key for the document so it can be tied back to the
                    // document it was computed against.
                    _systemConverterRuns[runId] = new SystemConverterRun
                    {
                        DocKey      = ClearanceDocKey(doc),
                        CachedAtUtc = DateTime.UtcNow,
                        Reports     = reports,
                    };
                }

                FentaRelPane.ReportProgress(100, "Preflight complete",
                    $"{reports.Count} system(s), {reports.Sum(r => r.BlockCount)} block(s)");

                // Totals are summed over the successful reports only, and failed systems are
                // listed next to them rather than replacing them.
                return new JObject {
                    ["ok"]            = true,
                    ["runId"]         = runId,
                    ["reports"]       = reportsJson,
                    ["failedSystems"] = failed,
                    ["blockCount"]    = reports.Sum(r => r.BlockCount),
                    ["warnCount"]     = reports.Sum(r => r.WarnCount),
                    ["infoCount"]     = reports.Sum(r => r.InfoCount),
                };
            }
            catch (Exception ex)
            {
                // Only errors outside the per-system loop reach this point, such as a failure
                // while building the services, and in that case no run is cached.
                return new JObject { ["ok"] = false, ["error"] = ex.Message };
            }
        }
    }
}
