/*
 * Handles WebView requests for the System Converter and for drawing duct specification tables. A
 * convert request looks up a preflight run in the shared `_systemConverterRuns` registry under a
 * lock and checks that it belongs to the current document. It then flags reports whose saved
 * mappings have changed since preflight, converts each report, and removes the run so it cannot be
 * converted twice. The JSON helpers turn findings, preflight reports and conversion results into
 * camelCase objects for the page. The duct spec path hands out a document session token and view
 * ids, and later draws into a view only if that token and the view's unique id still match.
 */
using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Electrical;
using Autodesk.Revit.DB.Mechanical;
using Autodesk.Revit.UI;
using FentaRel.Models;
using FentaRel.Services.SystemConversion;
using FentaRel.UI;
using OpenMcdf;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Newtonsoft.Json.Linq;

namespace FentaRel.Commands
{
    public partial class FentaRelHubCommand : IExternalCommand
    {
        /// <summary>Convert the scopes of a staged preflight run with
        /// <see cref="FentaRel.Services.SystemConversion.FullSystemConverterService"/>. The WebView supplies
        /// the run id, its excluded element ids and the stitch/validate options; the server holds the reports.</summary>
        private static JObject SystemConverterConvert(Document doc, JObject payload)
        {
            // A missing document is rejected before the payload is read, so no run is looked up or
            // consumed.
            if (doc == null)
                return new JObject { ["ok"] = false, ["error"] = "No active document." };
            // A null payload or absent runId becomes the empty string, which the next check
            // rejects.
            var runId = (string)payload?["runId"] ?? "";
            if (string.IsNullOrEmpty(runId))
                return new JObject { ["ok"] = false, ["error"] = "runId required — run preflight first." };
            // `regKey` is the registry dictionary itself, so this lookup and the removal after the
            // loop lock the same object; TryGetValue leaves `run` null for an unknown id.
            SystemConverterRun run; var regKey = _systemConverterRuns;
            lock (regKey) { _systemConverterRuns.TryGetValue(runId, out run); }
            // A run with no reports counts as not found; this also keeps `run.Reports.Count`
            // nonzero, which the progress calculation below divides by.
            if (run == null || run.Reports == null || run.Reports.Count == 0)
                return new JObject { ["ok"] = false, ["error"] = "Preflight run not found (expired or already converted) — re-run preflight." };
            // The run's stored document key must equal `ClearanceDocKey` of the open document, so
            // a run staged in another project is refused.
            if (run.DocKey != ClearanceDocKey(doc))
                return new JObject { ["ok"] = false, ["error"] = "Preflight belongs to a different document — re-run preflight." };
            var excluded = new HashSet<long>();
            // Each token that cannot be read as a long, or reads as zero or negative, is dropped,
            // and repeats collapse in the set; for example `[12, "x", -3, 12]` yields `{12}`.
            foreach (var t in payload?["excludeElementIds"] as JArray ?? new JArray())
            { long v = 0; try { v = (long?)t ?? 0; } catch { } if (v > 0) excluded.Add(v); }
            // Both stitch and validate default to true when the payload omits them or sends null.
            bool stitch = (bool?)payload?["stitch"] ?? true;
            bool validate = (bool?)payload?["validate"] ?? true;
            long activeViewId = -1;
            // activeViewId stays -1 when there is no active view or reading its id throws.
            try { activeViewId = doc.ActiveView == null ? -1 : FentaRel.Models.ElementIdCompat.IntegerValueCompat(doc.ActiveView.Id); } catch { }
            try
            {
                // Resolve the saved mapping set once; fall back to an empty configuration if loading fails.
                MappingConfig savedMappings;
                try { savedMappings = MappingConfig.Load(MappingConfig.DefaultPath); }
                catch { savedMappings = new MappingConfig(); }
                // Capture, BEFORE conversion, which preflighted reports the saved mappings have changed
                // under (the run keeps the mapping set preflight produced). Keyed by report, not by hash,
                // so two reports with the same hash don't share or swallow each other's warning.
                var staleReports = new HashSet<PreflightReport>();
                foreach (var rep in run.Reports)
                {
                    // Reports with no stored hash are never compared, so they can never receive
                    // the mappings-changed warning.
                    if (rep == null || string.IsNullOrEmpty(rep.MappingSetHash)) continue;
                    try
                    {
                        // The recomputed hash and the stored hash are compared case-insensitively,
                        // so hex strings that differ only in letter case still count as equal.
                        if (!string.Equals(SystemConverterCurrentMappingHash(rep, savedMappings?.Mappings),
                                rep.MappingSetHash, StringComparison.OrdinalIgnoreCase))
                            staleReports.Add(rep);
                    }
                    catch { /* optional warning only */ }
                }
                // One engine instance built for this document converts every report in the run,
                // one after another.
                var engine = new FentaRel.Services.SystemConversion.FullSystemConverterService(doc);
                var results = new JArray();
                int convertedTotal = 0, survivorsTotal = 0;
                bool anyRoll = false, anyFail = false;
                // The ordinal is 1-based and is used only for progress text and the percentage.
                int systemOrdinal = 0;
                foreach (var report in run.Reports)
                {
                    systemOrdinal++;
                    var systemName = report?.Scope?.SystemName ?? "?";
                    // Progress is reported before each system starts, as (k−1)×100/n rounded; with
                    // 3 systems that gives 0, 33 and 67, and the final 100 is sent after the loop.
                    FentaRelPane.ReportProgress(
                        (int)Math.Round((systemOrdinal - 1) * 100.0 / run.Reports.Count),
                        "Converting system " + systemOrdinal + "/" + run.Reports.Count, systemName);
                    try
                    {
                        // Each system gets its own copy of the excluded set, plus the active view.
                        var options = new FentaRel.Services.SystemConversion.FullSystemConvertOptions
                        {
                            Stitch = stitch, ValidateParts = validate,
                            ExcludeIds = new HashSet<long>(excluded),
                            ActiveViewId = activeViewId,
                        };
                        // Each call gets a new options object, so exclusions the engine adds for
                        // one system do not leak into the next.
                        var r = engine.Convert(report, options);
                        // A null result adds nothing to the totals and does not set the rollback
                        // flag; it still yields a result entry below.
                        convertedTotal += r?.Converted ?? 0;
                        survivorsTotal += r?.Survivors ?? 0;
                        anyRoll |= r?.AnyGroupRolledBack ?? false;
                        // The stale-mapping warning is added after conversion and only to reports
                        // captured before it. ElementId 0 makes it a scope-wide finding, which
                        // `SystemConverterFindingsJson` de-duplicates by scope key.
                        if (r != null && staleReports.Contains(report))
                            r.Findings.Add(new FentaRel.Services.SystemConversion.ConversionFinding
                            {
                                Phase = "Convert", ElementId = 0,
                                Code = FentaRel.Services.SystemConversion.FindingCode.MappingsChangedSincePreflight,
                                Severity = FentaRel.Services.SystemConversion.FindingSeverity.Warn,
                                Message = "Saved mappings changed since preflight; this run used the preflighted mapping set. Re-run preflight to pick them up.",
                                FixHint = "Re-run preflight so the current saved mappings (and their probe checks) drive the conversion.",
                            });
                        // When `r` is null this adds an ok=false entry with a "no result" error
                        // instead of a result object.
                        results.Add(SystemConverterResultJson(r));
                    }
                    catch (Exception exSys)
                    {
                        // One system's failure never aborts the batch — the rest still convert.
                        anyFail = true;
                        // The failure entry keeps the system id and name so the page can still
                        // label that system; systemId falls back to 0.
                        results.Add(new JObject
                        {
                            ["ok"] = false, ["systemId"] = report?.Scope?.SystemId ?? 0,
                            ["systemName"] = systemName, ["error"] = exSys.Message,
                        });
                    }
                }
                // The run is removed only once the loop finishes. An exception caught by the outer
                // handler, such as one from the engine constructor, returns before this line and
                // leaves the run registered.
                lock (regKey) { _systemConverterRuns.Remove(runId); }
                FentaRelPane.ReportProgress(100, "Convert complete", convertedTotal + " converted");
                // The top-level ok is true even when some systems failed; per-system status is in
                // each result entry and in anySystemFailed.
                return new JObject
                {
                    ["ok"] = true, ["runId"] = runId, ["results"] = results,
                    ["totalConverted"] = convertedTotal, ["totalSurvivors"] = survivorsTotal,
                    ["anyGroupRolledBack"] = anyRoll, ["anySystemFailed"] = anyFail,
                };
            }
            catch (Exception ex) { return new JObject { ["ok"] = false, ["error"] = ex.Message }; }
        }

        /// <summary>
        /// Hash of the current saved mappings as used by a report: the saved mappings are indexed by
        /// <c>family|type</c> (first wins), then the report's <c>EffectiveMappings</c> are walked in
        /// order, de-duplicated by <c>family|type</c> (first wins), and each is replaced by its saved
        /// counterpart where one exists. The result is hashed with
        /// <c>ConversionPreflightService.ComputeMappingSetHash</c>;
        /// <see cref="SystemConverterConvert"/> compares it to the report's stored hash and surfaces
        /// <see cref="FentaRel.Services.SystemConversion.FindingCode.MappingsChangedSincePreflight"/>
        /// without altering the run.
        /// </summary>
        internal static string SystemConverterCurrentMappingHash(
            FentaRel.Services.SystemConversion.PreflightReport report, List<PartMapping> savedMappings)
        {
            // Saved mappings are keyed by family and type case-insensitively, so "Elbow|A" and
            // "elbow|a" collide and the earlier one is kept.
            var byKey = new Dictionary<string, PartMapping>(StringComparer.OrdinalIgnoreCase);
            foreach (var m in savedMappings ?? new List<PartMapping>())
                if (m != null && !byKey.ContainsKey(m.FamilyName + "|" + m.TypeName))
                    byKey[m.FamilyName + "|" + m.TypeName] = m;
            // `lifted` holds saved mappings in the order of the report's effective mappings, and
            // only for keys that the saved set contains.
            var lifted = new List<PartMapping>();
            var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (var m in report.EffectiveMappings ?? new List<PartMapping>())
            {
                if (m == null) continue;
                // The key is built the same way as the saved-mapping key, so lookups line up.
                var k = m.FamilyName + "|" + m.TypeName;
                // `seen.Add` is false on a repeated key, so each key contributes at most once. For
                // example, effective `[A|1, B|2, A|1]` with only `A|1` saved lifts just the saved
                // `A|1`; `B|2` has no saved entry and is not hashed.
                if (seen.Add(k) && byKey.TryGetValue(k, out var pm)) lifted.Add(pm);
            }
            // The value returned here is what `SystemConverterConvert` compares against the
            // report's stored MappingSetHash.
            return FentaRel.Services.SystemConversion.ConversionPreflightService.ComputeMappingSetHash(lifted);
        }

        /// <summary>
        /// Select + show converted/offending System Converter elements by ID, re-resolving each id
        /// in the CURRENT document so a stale/deleted id just drops out instead of throwing.
        /// </summary>
        private static JObject SystemConverterShow(UIDocument uidoc, JObject payload)
        {
            // Either a null UIDocument or one with no document gives the same error.
            if (uidoc?.Document == null)
                return new JObject { ["ok"] = false, ["error"] = "No active document." };
            var doc = uidoc.Document;
            var ids = new List<ElementId>();
            try
            {
                // Ids that are not positive longs are skipped. Any exception while reading the
                // payload is swallowed by the catch below, keeping the ids gathered up to that
                // point.
                foreach (var t in payload?["elementIds"] as JArray ?? new JArray())
                {
                    long v = 0; try { v = (long?)t ?? 0; } catch { }
                    if (v <= 0) continue;
                    var eid = new ElementId(v);
                    if (doc.GetElement(eid) == null) continue;   // deleted/undone since — drop it
                    // Repeated ids are not filtered, so the returned "selected" count includes
                    // duplicates.
                    ids.Add(eid);
                }
            }
            catch { }
            // An empty list at this point covers both an empty request and a request whose ids all
            // failed to resolve.
            if (ids.Count == 0)
                return new JObject { ["ok"] = false, ["error"] = "Nothing to select — elements were deleted, undone, or already converted." };
            try
            {
                uidoc.Selection.SetElementIds(ids);
                // A failure to zoom to the elements is ignored; the selection has already been
                // set, so the reply still reports success.
                try { uidoc.ShowElements(ids); } catch { }
                return new JObject { ["ok"] = true, ["selected"] = ids.Count };
            }
            catch (Exception ex)
            {
                // Only a failure in setting the selection reaches here.
                return new JObject { ["ok"] = false, ["error"] = ex.Message };
            }
        }

        /// <summary>Serialize a single conversion finding to camelCase JSON. <c>Code</c> and
        /// <c>Severity</c> are serialized by ENUM NAME (e.g. "ExactDictionaryMatch") — NOT the numeric
        /// value — so the SPA's string-keyed lookups match.</summary>
        private static JObject SystemConverterFindingJson(FentaRel.Services.SystemConversion.ConversionFinding f)
        {
            // Null findings are skipped by the array helper before this is called, so the empty
            // object only appears on a direct call.
            if (f == null) return new JObject();
            return new JObject
            {
                ["phase"]       = f.Phase ?? "",
                ["elementId"]   = f.ElementId,
                ["category"]    = f.Category ?? "",
                ["family"]      = f.Family ?? "",
                ["type"]        = f.Type ?? "",
                ["size"]        = f.Size ?? "",
                ["serviceName"] = f.ServiceName ?? "",
                ["mappingKey"]  = f.MappingKey ?? "",
                ["code"]        = f.Code.ToString(),
                ["severity"]    = f.Severity.ToString(),
                ["message"]     = f.Message ?? "",
                ["fixHint"]     = f.FixHint ?? "",
            };
        }

        /// <summary>
        /// Builds the findings array in input order, skipping null entries and keeping only the
        /// first scope-wide finding for each scope key.
        /// </summary>
        private static JArray SystemConverterFindingsJson(IEnumerable<FentaRel.Services.SystemConversion.ConversionFinding> findings)
        {
            var arr = new JArray();
            if (findings == null) return arr;
            // Scope-wide entries (ElementId == 0) are de-duplicated on their scope key;
            // per-element entries are all kept.
            var seenScopeOnly = new HashSet<string>(StringComparer.Ordinal);
            foreach (var f in findings)
            {
                if (f == null) continue;
                // ScopeFindingKey decides when two scope-wide findings count as the same. For
                // example, two MappingsChangedSincePreflight entries with equal keys produce one
                // JSON item.
                if (f.ElementId == 0 && !seenScopeOnly.Add(FentaRel.Services.SystemConversion.ConversionPreflightService.ScopeFindingKey(f))) continue;
                arr.Add(SystemConverterFindingJson(f));
            }
            return arr;
        }

        /// <summary>Serialize a whole pre-flight report. The extra <c>*Count</c> fields are convenience
        /// aggregates so the UI's header/empty-state logic doesn't have to re-derive them; the source of
        /// truth is still the arrays/findings themselves.</summary>
        private static JObject SystemConverterReportJson(FentaRel.Services.SystemConversion.PreflightReport r)
        {
            // Expects a non-null report: `r.Findings` is read without a null check, unlike the
            // scope fields below.
            var findings = SystemConverterFindingsJson(r.Findings);
            var excludedArr = new JArray();
            // Each doctrine exclusion becomes an object with the element id taken from the key and
            // the reason from the value, with a null reason written as "".
            if (r.Scope?.ExcludedByDoctrine != null)
                foreach (var kv in r.Scope.ExcludedByDoctrine)
                    excludedArr.Add(new JObject { ["elementId"] = kv.Key, ["reason"] = kv.Value ?? "" });
            var cleanJ = new JArray();
            if (r.CleanIds != null) foreach (var id in r.CleanIds) cleanJ.Add(id);
            var alreadyFabJ = new JArray();
            if (r.Scope?.AlreadyFabIds != null) foreach (var id in r.Scope.AlreadyFabIds) alreadyFabJ.Add(id);
            // The two counts are taken once and reused, so cleanCount and blockedCount stay
            // consistent; with 10 convertible and 12 clean, blockedCount is 0, not −2.
            int convertibleCount = r.Scope?.ConvertibleIds?.Count ?? 0;
            int cleanCount = r.CleanIds?.Count ?? 0;
            return new JObject
            {
                ["reportRunId"]      = r.RunId.ToString(),
                ["utcWhen"]          = r.UtcWhen.ToString("o"),
                ["systemId"]         = r.Scope?.SystemId ?? 0,
                ["systemName"]       = r.Scope?.SystemName ?? "",
                ["domain"]           = r.Scope?.Domain ?? "",
                ["convertibleCount"] = convertibleCount,
                // cleanCount is the clean subset (== r.CleanIds.Count); blockedCount is derived as
                // convertible minus clean, never below zero.
                ["cleanCount"]       = cleanCount,
                ["blockedCount"]     = Math.Max(0, convertibleCount - cleanCount),
                ["alreadyFabCount"]  = r.Scope?.AlreadyFabIds?.Count ?? 0,
                ["excludedCount"]    = r.Scope?.ExcludedByDoctrine?.Count ?? 0,
                ["openEndCount"]     = r.Scope?.OpenEndCount ?? 0,
                ["cleanIds"]         = cleanJ,
                ["alreadyFabIds"]    = alreadyFabJ,
                ["excluded"]         = excludedArr,
                ["findings"]         = findings,
                ["blockCount"]       = r.BlockCount,
                ["warnCount"]        = r.WarnCount,
                ["infoCount"]        = r.InfoCount,
                ["effectiveMappingCount"] = r.EffectiveMappings?.Count ?? 0,
            };
        }

        /// <summary>Serialize a conversion result. Groups are written with camelCase keys and enum
        /// names; if they cannot be serialized, an empty array is sent instead.</summary>
        private static JObject SystemConverterResultJson(FentaRel.Services.SystemConversion.FullSystemConvertResult r)
        {
            // A null result becomes an ok=false entry, which `SystemConverterConvert` adds to its
            // results like any other.
            if (r == null)
                return new JObject { ["ok"] = false, ["error"] = "Converter returned no result." };
            var findings = SystemConverterFindingsJson(r.Findings);
            JArray groups;
            try
            {
                // A new serializer is built on each call. NullValueHandling.Ignore omits null
                // group properties rather than writing them as null.
                var ser = Newtonsoft.Json.JsonSerializer.Create(new Newtonsoft.Json.JsonSerializerSettings
                {
                    ContractResolver   = new Newtonsoft.Json.Serialization.CamelCasePropertyNamesContractResolver(),
                    Converters         = { new Newtonsoft.Json.Converters.StringEnumConverter() },
                    NullValueHandling  = Newtonsoft.Json.NullValueHandling.Ignore,
                });
                // Null Groups gives an empty array; a serialization exception also ends in an
                // empty array, while findings and counts are still returned.
                groups = r.Groups != null ? JArray.FromObject(r.Groups, ser) : new JArray();
            }
            catch { groups = new JArray(); }
            // This object always carries ok=true; a conversion that rolled back groups is reported
            // through anyGroupRolledBack, not through ok.
            return new JObject
            {
                ["ok"]                 = true,
                ["runId"]              = r.RunId.ToString(),
                ["systemId"]           = r.SystemId,
                ["systemName"]         = r.SystemName ?? "",
                ["inScope"]            = r.InScope,
                ["converted"]          = r.Converted,
                ["survivors"]          = r.Survivors,
                ["excluded"]           = r.Excluded,
                ["alreadyFab"]         = r.AlreadyFab,
                ["anyGroupRolledBack"] = r.AnyGroupRolledBack,
                ["groups"]             = groups,
                ["findings"]           = findings,
                ["runLogPath"]         = r.RunLogPath ?? "",
            };
        }

        // ── Duct specification schedule: draws a spec table into a legend or drafting view ───
        private static JObject? ResolveDuctSpecTarget(Document doc, JObject payload, out View view)
        {
            // The out parameter is cleared first so every early return leaves it null.
            view = null;
            // Reject the request when the project session changed since the view list was fetched.
            var current = FentaRel.Services.DocumentSessionIdentity.GetToken(doc);
            // A missing or empty current token is rejected even if the payload also has none, so a
            // request can only go through with a token issued by `DuctSpecListViews` for this
            // session.
            if (string.IsNullOrEmpty(current) || !string.Equals(current, (string)payload?["documentKey"], StringComparison.Ordinal))
                return new JObject { ["ok"] = false, ["error"] = "The target project changed. Refresh the duct spec view list and select its destination again." };
            long viewId = (long?)payload?["viewId"] ?? 0;
            string uniqueId = (string)payload?["viewUniqueId"];
            // A zero or negative viewId skips the lookup, and the null view fails the next check.
            view = viewId > 0 ? doc.GetElement(new ElementId(viewId)) as View : null;
            // The view must still exist, must not be a template, must be a legend or a drafting
            // view, and its UniqueId must equal the one sent; a reused numeric id with a different
            // UniqueId is refused.
            if (view == null || !view.IsValidObject || view.IsTemplate ||
                ((view.ViewType != ViewType.Legend && !(view is ViewDrafting)) ||
                 string.IsNullOrEmpty(uniqueId) || !string.Equals(view.UniqueId, uniqueId, StringComparison.Ordinal)))
                return new JObject { ["ok"] = false, ["error"] = "The selected legend or drafting view changed. Refresh the view list before importing or clearing." };
            // Null means the target is valid and `view` is set; the caller reads `view` only in
            // that case.
            return null;
        }

        /// <summary>
        /// Lists candidate legend and drafting views along with the session token that
        /// `ResolveDuctSpecTarget` later requires as documentKey.
        /// </summary>
        private static JObject DuctSpecListViews(Document doc)
        {
            if (doc == null)
                return new JObject { ["ok"] = false, ["error"] = "No active document." };
            var arr = new JArray();
            // Each entry carries both the numeric id and the UniqueId because the draw request
            // must echo both; uniqueId is null if the element no longer resolves.
            foreach (var vi in FentaRel.Services.DuctSpecScheduleService.ListTargetViews(doc))
                arr.Add(new JObject
                {
                    ["id"] = vi.Id, ["uniqueId"] = doc.GetElement(new ElementId(vi.Id))?.UniqueId,
                    ["name"] = vi.Name, ["kind"] = vi.Kind,
                    ["scale"] = vi.Scale, ["onSheet"] = vi.OnSheet, ["imported"] = vi.Imported,
                });
            return new JObject { ["ok"] = true, ["views"] = arr, ["documentKey"] = FentaRel.Services.DocumentSessionIdentity.GetToken(doc) };
        }

        /// <summary>Build a SpecTable from the spec JSON payload.</summary>
        private static FentaRel.Services.DuctSpecScheduleService.SpecTable ParseSpecTable(JObject p)
        {
            // A null payload yields a table with an empty title and no columns, which
            // `DuctSpecDraw` rejects.
            var t = new FentaRel.Services.DuctSpecScheduleService.SpecTable { Title = (string)p?["title"] ?? "" };
            // Columns: array of {header,widthIn} objects, or plain header strings (uniform width).
            foreach (var c in p?["columns"] as JArray ?? new JArray())
            {
                // Object columns default to 1.5 inches when widthIn is absent; a plain string
                // column leaves WidthIn at SpecColumn's own initial value.
                if (c is JObject co)
                    t.Columns.Add(new FentaRel.Services.DuctSpecScheduleService.SpecColumn
                    {
                        Header  = (string)co["header"] ?? "",
                        WidthIn = (double?)co["widthIn"] ?? 1.5,
                    });
                else
                    t.Columns.Add(new FentaRel.Services.DuctSpecScheduleService.SpecColumn { Header = (string)c ?? "" });
            }
            // Rows: arrays of cell values, each written as its text; a JSON null cell becomes an empty string.
            foreach (var r in p?["rows"] as JArray ?? new JArray())
            {
                var row = new List<string>();
                foreach (var cell in r as JArray ?? new JArray())
                    row.Add(cell == null || cell.Type != JTokenType.Null ? (string)cell ?? "" : "");
                // A row that is not an array is still added, as an empty row.
                t.Rows.Add(row);
            }
            return t;
        }

        private static JObject DuctSpecDraw(Document doc, JObject p)
        {
            if (doc == null)
                return new JObject { ["ok"] = false, ["error"] = "No active document." };
            var targetError = ResolveDuctSpecTarget(doc, p, out var view);
            if (targetError != null) return targetError;
            // The numeric id is kept so the draw call can refer to the view with a fresh
            // ElementId.
            long viewId = view.Id.Value;
            var table = ParseSpecTable(p);
            // The column check runs before any transaction is opened, so a column-less request
            // changes nothing.
            if (table.Columns.Count == 0)
                return new JObject { ["ok"] = false, ["error"] = "The selected sheet produced no columns." };

            // Origin, padding and title gap are read through JNum with fallbacks of 0, 0, 0.05 and
            // 0.18 inches; borders and clearing the view first both default to true.
            var opts = new FentaRel.Services.DuctSpecScheduleService.DrawOptions
            {
                OriginXIn  = JNum(p, "originXIn",  0),
                OriginYIn  = JNum(p, "originYIn",  0),
                PaddingIn  = JNum(p, "paddingIn",  0.05),
                TitleGapIn = JNum(p, "titleGapIn", 0.18),
                DrawBorders = (bool?)p?["drawBorders"] ?? true,
                ClearFirst  = (bool?)p?["clearFirst"]  ?? true,
            };
            // A zero text type id leaves that option unset on the DrawOptions.
            long bodyTid   = (long?)p?["bodyTextTypeId"]   ?? 0;
            long headerTid = (long?)p?["headerTextTypeId"] ?? 0;
            if (bodyTid   != 0) opts.BodyTextTypeId   = new ElementId(bodyTid);
            if (headerTid != 0) opts.HeaderTextTypeId = new ElementId(headerTid);

            var svc = new FentaRel.Services.DuctSpecScheduleService();
            FentaRel.Services.DuctSpecScheduleService.DrawResult res;
            try
            {
                // The using declaration disposes the transaction on every path; in Revit,
                // disposing a started transaction that was never committed rolls it back.
                using var t = new Transaction(doc, "FentaRel — Import Duct Spec Schedule");
                t.Start();
                // Failures go through the routing preprocessor; the import commits only when the draw succeeded.
                var preprocessor = FentaRel.Services.Electrical.RoutingFailurePreprocessor.Apply(t);
                res = svc.DrawIntoView(doc, new ElementId(viewId), table, opts);
                // If CommitOrThrow throws, the outer catch returns its message with ok=false and
                // disposing the transaction undoes the draw.
                if (res.Ok)
                    preprocessor.CommitOrThrow(t, "the duct spec import");
                else t.RollBack();
                // A rolled-back draw still returns the draw result's counts and warnings along
                // with its error, so the page can show what was attempted.
                return new JObject
                {
                    ["ok"] = res.Ok, ["error"] = res.Error,
                    ["viewId"] = res.ViewId, ["viewName"] = res.ViewName,
                    ["rowsDrawn"] = res.RowsDrawn, ["notesCreated"] = res.NotesCreated,
                    ["linesCreated"] = res.LinesCreated, ["cleared"] = res.Cleared,
                    ["widthIn"] = res.WidthIn, ["heightIn"] = res.HeightIn,
                    ["warnings"] = new JArray(res.Warnings),
                };
            }
            catch (Exception ex) { return new JObject { ["ok"] = false, ["error"] = ex.Message }; }
        }
    }
}
