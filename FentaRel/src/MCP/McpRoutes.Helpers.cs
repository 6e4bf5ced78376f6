/*
 * Shared static helpers for the McpRoutes handlers: they read values from query-string
 * dictionaries and JSON bodies with defaults, resolve documents, levels, view family types and
 * categories, and apply optional view settings. They also shape system-conversion reports and
 * results into anonymous objects for serialization, with ShapeConversionFinding reused by both
 * report shapers. CacheSystemConverterRun keeps the shared SystemConverterRuns cache bounded.
 * Other helpers classify service names, parse connector bindings, button identities and
 * fabrication dimension values, and walk element geometry to list or count faces, edges and
 * curves. Many of them catch exceptions per item, so one unreadable element, connector or face is
 * skipped and the rest are still processed.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Mechanical;
using Autodesk.Revit.DB.Plumbing;
using Autodesk.Revit.DB.Structure;
using Autodesk.Revit.DB.Electrical;
using Autodesk.Revit.DB.ExtensibleStorage;
using Autodesk.Revit.UI;
using Autodesk.Revit.UI.Events;
using Autodesk.Revit.UI.Selection;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using FentaRel.Models;
using FentaRel.Services;
using FentaRel.Services.SystemConversion;

namespace FentaRel.MCP
{
    public partial class McpRoutes
    {
        // ── Shared helper: find ViewFamilyType by ViewFamily enum ────────────
        private static ViewFamilyType FindViewFamilyType(Document doc, ViewFamily fam)
            => new FilteredElementCollector(doc).OfClass(typeof(ViewFamilyType))
                   .Cast<ViewFamilyType>()
                   .FirstOrDefault(v => v.ViewFamily == fam);

        // ── Shared helper: parse element ids from a JSON body ──
        // Accepts an array of ids under arrayKey or a single id under singleKey.
        private static List<ElementId> ParseIdArray(JObject b, string arrayKey, string singleKey)
        {
            // Result order follows the JSON array order, and duplicates are kept.
            var ids = new List<ElementId>();
            // A key present but holding a non-array value falls through to the single-id branch.
            if (b[arrayKey] is JArray arr)
            {
                // Entries that do not parse as a long (for example "abc" or 12.5) are dropped
                // silently and do not fail the call.
                foreach (var t in arr)
                    if (long.TryParse(t.ToString(), out long v)) ids.Add(new ElementId(v));
            }
            else
            {
                // JLng returns 0 for a missing or unparsable value, so 0 serves as "no id" and an
                // explicit id of 0 is never added, which leaves an empty list.
                long single = JLng(b, singleKey, 0);
                if (single != 0) ids.Add(new ElementId(single));
            }
            // An empty list is returned when neither key yields a usable id, so callers must check
            // Count.
            return ids;
        }

        // ── Shared helper: scale + detail level + template applied to a created view ────
        private static void ApplyOptionalView(View view, JObject b)
        {
            // Each of the three settings below is independent and wrapped in its own try, so a
            // value Revit rejects is ignored without blocking the others.
            if (view == null || b == null) return;

            // The token is read through its string form, so both "scale": 96 and "scale": "96" set
            // Scale to 96, while "1:96" is ignored.
            var scaleTok = b["scale"];
            if (scaleTok != null && int.TryParse(scaleTok.ToString(), out int vscale))
            { try { view.Scale = vscale; } catch { } }

            // An absent or empty detail_level leaves the view's current detail level untouched.
            string dl = JStr(b, "detail_level", "");
            if (!string.IsNullOrEmpty(dl))
            {
                // Any non-empty value other than Coarse or Medium (case-insensitive) maps to Fine:
                // "medium" gives Medium, while "fine" or "xyz" both give Fine.
                ViewDetailLevel ddl = ViewDetailLevel.Fine;
                if (dl.Equals("Coarse",  StringComparison.OrdinalIgnoreCase)) ddl = ViewDetailLevel.Coarse;
                else if (dl.Equals("Medium", StringComparison.OrdinalIgnoreCase)) ddl = ViewDetailLevel.Medium;
                try { view.DetailLevel = ddl; } catch { }
            }

            // A template_id of 0 or an unparsable one means no template is applied.
            long tmplId = JLng(b, "template_id", 0);
            if (tmplId != 0)
            { try { view.ViewTemplateId = new ElementId(tmplId); } catch { } }
        }

        /// <summary>
        /// Returns the level whose name matches exactly (case-sensitive), else the lowest-elevation
        /// level, else null when the document has no levels.
        /// </summary>
        private static Level FindLevel(Document doc, string name)
        {
            var levels = new FilteredElementCollector(doc).OfClass(typeof(Level)).Cast<Level>().ToList();
            var lv = levels.FirstOrDefault(l => l.Name == name);
            // The fallback means a misspelled name silently places work on the lowest level rather
            // than failing.
            if (lv == null) lv = levels.OrderBy(l => l.Elevation).FirstOrDefault();
            return lv;
        }

        // ── Query-string helpers ─────────────────────────────────────────────
        private static string GetQ(Dictionary<string, string> q, string key, string def = "")
        {
            // A missing key returns def; a key present with an empty value returns the empty
            // string, not def.
            return q.TryGetValue(key, out string v) ? v : def;
        }

        // ── Body helpers ──────────────────────────────────────────────────────
        private static string JStr(JObject b, string key, string def = "") =>
            b[key]?.ToString() ?? def;

        /// <summary>
        /// Parses with the current culture; a missing or unparsable value such as "abc" yields def.
        /// </summary>
        private static double JDbl(JObject b, string key, double def = 0) =>
            b[key] != null && double.TryParse(b[key].ToString(), out double d) ? d : def;

        /// <summary>
        /// Only whole-number text parses, so "12" gives 12 but "12.0" or "1e3" fall back to def.
        /// </summary>
        private static long JLng(JObject b, string key, long def = 0) =>
            b[key] != null && long.TryParse(b[key].ToString(), out long l) ? l : def;

        /// <summary>
        /// Uses the current culture, so "1.5" may parse differently where the decimal separator is
        /// a comma.
        /// </summary>
        private static double ParseDouble(string s, double def = 0) =>
            double.TryParse(s, out double d) ? d : def;

        // ── Reads the native-wire button identity off the payload ──
        // item_custom_id (flat id) and palette_index + button_index are the
        // same button viewed two ways:
        //   flat = palette_index * 100000 + button_index
        // The palette/button pair is stored when it agrees with the flat id (or
        // no flat id is given); otherwise the flat id is stored. A payload with
        // neither form clears the key.
        private static void ReadWireButton(JObject m, PartMapping pm)
        {
            // A JSON null counts as no flat id, exactly as if the key were absent.
            JToken idTok = m?["item_custom_id"];
            bool hasFlat = idTok != null && idTok.Type != JTokenType.Null;
            int flat = 0;
            // A value that cannot convert to int, such as text or an out-of-range number, is
            // treated as a flat id of 0 while hasFlat stays true.
            try { if (hasFlat) flat = ((int?)idTok).GetValueOrDefault(); } catch { flat = 0; }

            // Each index is read independently so a bad palette_index does not stop button_index
            // from being read; either one failing leaves it null.
            int? palette = null, button = null;
            try { palette = (int?)m?["palette_index"]; } catch { }
            try { button = (int?)m?["button_index"]; } catch { }

            // Both indices must be present and non-negative for the pair form to be considered at
            // all.
            if (palette.HasValue && button.HasValue && palette.Value >= 0 && button.Value >= 0)
            {
                // Example: palette 3, button 12 encodes to 300012; that value is stored when
                // item_custom_id is absent or also 300012.
                int encoded = palette.Value * 100000 + button.Value;
                if (!hasFlat || encoded == flat) { pm.SetButtonKey(encoded); return; }
            }
            // Reached when the pair is missing, negative or disagrees with the flat id; a flat id
            // of 0 or below becomes null. Example: pair 3/12 with flat 500 stores 500.
            pm.SetButtonKey(flat > 0 ? flat : (int?)null);
        }

        // ── GUARD 13: resolve + validate a dimension value against its definition ──
        // Type-validate dimension values and refuse the call on a bad value.
        private static bool TryReadFabDimensionValue(
            Document doc, FabricationDimensionDefinition def, JToken token,
            out double value, out string error)
        {
            // Outputs are reset first so a false return always leaves value 0 and a non-null
            // error.
            value = 0.0;
            error = null;
            // A missing token and an explicit JSON null are rejected the same way.
            if (token == null || token.Type == JTokenType.Null)
            {
                error = "value missing";
                return false;
            }
            // Native JSON numbers are accepted as-is without any unit interpretation.
            if (token.Type == JTokenType.Integer || token.Type == JTokenType.Float)
            {
                value = (double)token;
                // Guards JSON float tokens carrying NaN or Infinity.
                if (double.IsNaN(value) || double.IsInfinity(value))
                {
                    error = "value not numeric";
                    return false;
                }
                return true;
            }
            // Trimmed so surrounding whitespace does not defeat the numeric parses below.
            string s = token.ToString().Trim();
            // Bare numeric strings come straight through.
            if (double.TryParse(s, System.Globalization.NumberStyles.Float,
                    System.Globalization.CultureInfo.InvariantCulture, out value)
                || double.TryParse(s, out value))
            {
                // Invariant-culture parsing accepts text such as "NaN" or "Infinity", so those are
                // rejected here; "12.5" passes as 12.5.
                if (double.IsNaN(value) || double.IsInfinity(value))
                {
                    value = 0.0;
                    error = "value not numeric";
                    return false;
                }
                return true;
            }
            // Any other string is parsed with the dimension's unit spec; a
            // unitless dimension needs a plain number.
            ForgeTypeId specDimType = null;
            // Only Length and Angle dimensions get a unit spec; every other unit type leaves
            // specDimType null.
            try { if (def.UnitType == FabricationDimensionUnitType.Length) specDimType = SpecTypeId.Length; }
            catch { }
            try { if (def.UnitType == FabricationDimensionUnitType.Angle) specDimType = SpecTypeId.Angle; }
            catch { }
            // A string like "6 in" on a unitless dimension fails here instead of being passed to
            // the unit parser.
            if (specDimType == null)
            {
                value = 0.0;
                error = "value not numeric. This dimension has no units, so send a plain number.";
                return false;
            }
            // Text such as a length with units is handed to the unit-aware parser, which supplies
            // both the value and any error message.
            return FentaRel.Helpers.ParameterValueParser.TryParseDouble(doc, specDimType, s, out value, out error);
        }

        /// <summary>
        /// Whole-number text only, current culture; "3.0" or "" return def.
        /// </summary>
        private static int ParseInt(string s, int def = 0) =>
            int.TryParse(s, out int v) ? v : def;

        // ── SCC: preflight-report cache ─────────────────────────────────────────
        // Bounded so a long session of surveys can't grow without limit. When the
        // cap is hit we drop the oldest entry by UtcWhen.
        private static void CacheSystemConverterRun(PreflightReport report)
        {
            // Storing by RunId means a report with an existing id replaces the earlier entry
            // rather than adding a second one.
            if (report == null) return;
            SystemConverterRuns[report.RunId] = report;
            // Loops rather than removing once, so the cache always shrinks back to at most
            // SystemConverterRunCap entries.
            while (SystemConverterRuns.Count > SystemConverterRunCap)
            {
                // Guid.Empty marks "nothing found" for this scan.
                Guid oldest = Guid.Empty;
                DateTime oldestWhen = DateTime.MaxValue;
                foreach (KeyValuePair<Guid, PreflightReport> kv in SystemConverterRuns)
                {
                    // Entries with null values are never chosen for eviction.
                    if (kv.Value == null) continue;
                    if (kv.Value.UtcWhen < oldestWhen) { oldestWhen = kv.Value.UtcWhen; oldest = kv.Key; }
                }
                // Stops the loop when no evictable entry was found, for example when every value
                // is null, so it cannot spin forever.
                if (oldest == Guid.Empty) break;
                // Each pass rescans for the minimum UtcWhen, so evicting several entries costs one
                // full scan per removal.
                SystemConverterRuns.TryRemove(oldest, out _);
            }
        }

        // ── SCC: serializers ──────────────────────────────────────────────────────

        private static void AddSystemScopeRows(
            Document doc, SystemScope scope, IEnumerable<long> ids,
            string classification, List<object> sink)
        {
            // Rows are appended to the caller's sink, so repeated calls with different
            // classifications build one combined list.
            if (scope == null || ids == null) return;
            foreach (long id in ids)
            {
                // A failure on one id skips only that row; the remaining ids are still added.
                try
                {
                    // An id not found in the document gives a null element, and its type and
                    // system fields become empty strings.
                    Element el = doc.GetElement(new ElementId(id));
                    // Here "type" holds the element's name and "system" its category name;
                    // flex_or_terminal and doctrine_reason are false and "" when the scope's sets
                    // are null or do not contain the id.
                    sink.Add(new
                    {
                        id           = id,
                        type         = el?.Name ?? "",
                        system       = el?.Category?.Name ?? "",
                        classification = classification,
                        flex_or_terminal = scope.FlexOrTerminalIds != null
                                          && scope.FlexOrTerminalIds.Contains(id),
                        doctrine_reason  = scope.ExcludedByDoctrine != null
                                          && scope.ExcludedByDoctrine.TryGetValue(id, out string r)
                                            ? r : ""
                    });
                }
                catch { }
            }
        }

        /// <summary>
        /// Null strings become "" and enums are written by name, so every field in the output is
        /// non-null.
        /// </summary>
        private static object ShapeConversionFinding(ConversionFinding f)
        {
            return new
            {
                phase       = f.Phase ?? "",
                element_id  = f.ElementId,
                category    = f.Category ?? "",
                family      = f.Family ?? "",
                type        = f.Type ?? "",
                size        = f.Size ?? "",
                service     = f.ServiceName ?? "",
                mapping_key = f.MappingKey ?? "",
                code        = f.Code.ToString(),
                severity    = f.Severity.ToString(),
                message     = f.Message ?? "",
                fix_hint    = f.FixHint ?? ""
            };
        }

        /// <summary>
        /// Every count falls back to 0 when Scope or the collection is null, and findings is always
        /// a list, possibly empty.
        /// </summary>
        private static object ShapePreflightReport(PreflightReport r)
        {
            return new
            {
                run_id          = r.RunId,
                when_utc        = r.UtcWhen,
                system_id       = r.Scope?.SystemId ?? 0,
                system_name     = r.Scope?.SystemName ?? "",
                domain          = r.Scope?.Domain ?? "",
                convertible     = r.Scope?.ConvertibleIds?.Count ?? 0,
                already_fab     = r.Scope?.AlreadyFabIds?.Count ?? 0,
                excluded        = r.Scope?.ExcludedByDoctrine?.Count ?? 0,
                open_ends       = r.Scope?.OpenEndCount ?? 0,
                block_count     = r.BlockCount,
                warn_count      = r.WarnCount,
                info_count      = r.InfoCount,
                clean_count     = r.CleanIds?.Count ?? 0,
                mapping_count   = r.EffectiveMappings?.Count ?? 0,
                findings        = (r.Findings ?? new List<ConversionFinding>())
                                  .Select(ShapeConversionFinding).ToList()
            };
        }

        /// <summary>
        /// Groups and findings are flattened to lists (empty when null); group and finding shapes
        /// are built inline and by ShapeConversionFinding respectively.
        /// </summary>
        private static object ShapeFullSystemConvertResult(FullSystemConvertResult r)
        {
            return new
            {
                run_id            = r.RunId,
                system_id         = r.SystemId,
                system_name       = r.SystemName ?? "",
                in_scope          = r.InScope,
                converted         = r.Converted,
                survivors         = r.Survivors,
                excluded          = r.Excluded,
                already_fab       = r.AlreadyFab,
                any_group_rolled_back = r.AnyGroupRolledBack,
                groups            = (r.Groups ?? new List<ServiceGroupSummary>()).Select(g => new
                {
                    service_id      = g.ServiceId,
                    service_name    = g.ServiceName ?? "",
                    result          = g.ConverterResult ?? "",
                    parts_created   = g.PartsCreated,
                    rolled_back     = g.RolledBack
                }).ToList<object>(),
                findings          = (r.Findings ?? new List<ConversionFinding>())
                                    .Select(ShapeConversionFinding).ToList(),
                run_log_path      = r.RunLogPath ?? ""
            };
        }

        // ── SCC: mech-pipe service classifier ─────────────────────────────────────

        private static bool IsMechPipeServiceName(string name)
        {
            // Matching is on a lower-cased copy with substring tests, so it is case-insensitive
            // and ignores word boundaries.
            if (string.IsNullOrEmpty(name)) return false;
            string n = name.ToLowerInvariant();

            // Sanity rails — explicit duct / refrigerant / domestic signatures
            // rule a name out even when one of the pipe needles appears.
            string[] duct = { "duct", "hvac air", "supply air", "return air",
                              "exhaust", "outside air", "sanitary",
                              "waste", "vent ", "storm", "domestic" };
            // The exclusion lists run before the positive list: "Domestic Hot Water" is rejected
            // by "domestic" even though it contains "hot water". "vent " needs the trailing space,
            // so "Vent Pipe" is excluded.
            foreach (string d in duct) if (n.Contains(d)) return false;
            string[] refrig = { "vrf", "dx-vrf", "dx-(", " acr", "(acr",
                                "refrigerant", "(bacr" };
            // Refrigerant signatures also win over pipe needles, so "Refrigerant Pipe" returns
            // false.
            foreach (string rr in refrig) if (n.Contains(rr)) return false;

            // Positive match — hydronic / steam / process / etc.
            string[] pipe = { "pipe", "piping", "hydronic", "chilled", "condenser",
                              "heating hot water", "hot water", "glycol",
                              "steam", "low pressure", "medium pressure",
                              "high pressure", "process", "compressed air",
                              "natural gas", "diesel", "fuel", "tower", "sump",
                              "condensate" };
            // First positive needle wins: "Chilled Water Supply" matches "chilled" and "Low
            // Pressure Steam" matches "low pressure".
            foreach (string p in pipe) if (n.Contains(p)) return true;

            // "Mech:" prefix counts even without keyword match.
            if (n.StartsWith("mech:") || n.StartsWith("mech ")) return true;

            // Names with neither a needle nor a mech prefix, such as "Vent" alone, are not
            // classified as mechanical pipe.
            return false;
        }

        /// <summary>
        /// Returns the zero-based position of target in cm.Connectors enumeration order, matching
        /// on both connector id and owner id, or -1 when absent or either argument is null.
        /// </summary>
        private static int IndexOfConn(ConnectorManager cm, Connector target)
        {
            if (cm == null || target == null) return -1;
            // The counter is incremented outside the try, so a connector that throws still
            // occupies its position and later indices stay aligned with enumeration order.
            int i = 0;
            foreach (Connector c in cm.Connectors)
            {
                try
                {
                    if (c.Id == target.Id && c.Owner.Id == target.Owner.Id) return i;
                }
                catch { }
                i++;
            }
            return -1;
        }

        /// <summary>
        /// A null point serializes as JSON null rather than an object with zero coordinates.
        /// </summary>
        private static object XyzObj(XYZ p) =>
            p == null ? (object)null : new { x = p.X, y = p.Y, z = p.Z };

        /// <summary>
        /// Any exception from reading Radius yields null, letting callers emit null instead of
        /// failing.
        /// </summary>
        private static double? SafeRadius(Connector c)
        {
            try { return c.Radius; } catch { return null; }
        }

        /// <summary>
        /// Returns the placeholder text when reading Direction throws.
        /// </summary>
        private static string SafeDir(Connector c)
        {
            try { return c.Direction.ToString(); } catch { return "(unavailable)"; }
        }

        /// <summary>
        /// Thin delegate so steps parsed here follow the same rules as KitRecipeService.
        /// </summary>
        private static List<ChainStep> ParseChainSteps(JArray arr) =>
            KitRecipeService.ParseSteps(arr);

        /// <summary>
        /// A null array yields an empty list, never null.
        /// </summary>
        private static List<ConnectorChainBinding> ParseConnectorBindings(JArray arr)
        {
            // Order of bindings matches the input array order.
            var list = new List<ConnectorChainBinding>();
            if (arr == null) return list;
            foreach (JToken t in arr)
            {
                // Non-object entries in the array are skipped without error.
                if (!(t is JObject o)) continue;
                var b = new ConnectorChainBinding
                {
                    DescriptionContains = o["description_contains"]?.Value<string>(),
                    Steps = ParseChainSteps(o["steps"] as JArray)
                };
                // The direction match is case-insensitive; an unrecognized or missing value leaves
                // Direction at its default.
                string dir = o["direction"]?.Value<string>();
                if (!string.IsNullOrEmpty(dir))
                {
                    if (string.Equals(dir, "in",            StringComparison.OrdinalIgnoreCase))
                        b.Direction = FlowDirectionType.In;
                    else if (string.Equals(dir, "out",     StringComparison.OrdinalIgnoreCase))
                        b.Direction = FlowDirectionType.Out;
                    else if (string.Equals(dir, "bidirectional", StringComparison.OrdinalIgnoreCase))
                        b.Direction = FlowDirectionType.Bidirectional;
                }
                // A binding is added even when description_contains and steps are absent.
                list.Add(b);
            }
            return list;
        }
        // ── Faced-element reference probe / harvest helpers ─────────────────

        private static bool ContainsCI(string source, string value)
        {
            // Either argument null gives false; an empty value gives true, since IndexOf finds ""
            // at position 0.
            return source != null && value != null
                && source.IndexOf(value, StringComparison.OrdinalIgnoreCase) >= 0;
        }

        // Stable text form of a reference, or "" when Revit can't serialize it.
        private static string SafeStableRep(Reference r, Document doc)
        {
            // Any exception during conversion returns "", so callers can emit a row even for
            // references Revit cannot serialize.
            try { return r.ConvertToStableRepresentation(doc); }
            catch { return ""; }
        }

        // Recurse GeometryInstance (both the instance geometry and its symbol
        // geometry), then pull Face/Edge out of Solids and take Curves as they
        // are. Each face carries its local normal and a stable string where
        // Revit will produce one.
        private static void EnumRefsRecursive(GeometryObject obj, Document doc,
            string strategy, string path, List<object> results, int limit)
        {
            // Checked at entry so every recursive call stops once limit rows exist; results may
            // still reach limit exactly, never beyond it.
            if (results.Count >= limit) return;

            // Path segments accumulate per nesting level, giving paths such as "GI>Face[3]" or
            // "GI>SYM>Edge[0]".
            if (obj is GeometryInstance gi)
            {
                foreach (var child in gi.GetInstanceGeometry())
                    EnumRefsRecursive(child, doc, strategy, path + "GI>", results, limit);
                // Symbol geometry is walked after instance geometry, so one face can appear twice
                // with different path prefixes.
                try
                {
                    foreach (var child in gi.GetSymbolGeometry())
                        EnumRefsRecursive(child, doc, strategy, path + "SYM>", results, limit);
                }
                catch { /* symbol geometry unavailable - instance geometry still counted */ }
                // Instances end here; their content is only reported through the child calls.
                return;
            }

            if (obj is Solid sol)
            {
                // fi advances for every face, including those without a reference, so Face[n]
                // always reflects the face's position in sol.Faces.
                int fi = 0;
                foreach (Face f in sol.Faces)
                {
                    if (results.Count >= limit) return;
                    if (f?.Reference != null)
                    {
                        string normal = "";
                        try
                        {
                            // The normal is sampled at the midpoint of the face's UV bounding box;
                            // for a curved face it reflects only that point.
                            var bb = f.GetBoundingBox();
                            UV mid = (bb.Min + bb.Max) * 0.5;
                            XYZ n = f.ComputeNormal(mid);
                            // Formatted to two decimals, for example [0.00,0.00,1.00] for an
                            // upward-facing face.
                            normal = $"[{n.X:F2},{n.Y:F2},{n.Z:F2}]";
                        }
                        catch { }
                        results.Add(new
                        {
                            strategy = strategy,
                            path = path + $"Face[{fi}]",
                            kind = f.GetType().Name,
                            refType = f.Reference.ElementReferenceType.ToString(),
                            normal = normal,
                            stable = SafeStableRep(f.Reference, doc)
                        });
                    }
                    fi++;
                }
                // Edges are listed after all faces of the same solid and carry no normal.
                int ei = 0;
                foreach (Edge e in sol.Edges)
                {
                    if (results.Count >= limit) return;
                    if (e?.Reference != null)
                        results.Add(new
                        {
                            strategy = strategy,
                            path = path + $"Edge[{ei}]",
                            kind = "Edge",
                            refType = e.Reference.ElementReferenceType.ToString(),
                            normal = "",
                            stable = SafeStableRep(e.Reference, doc)
                        });
                    ei++;
                }
                return;
            }

            // Loose curves are reported only when they carry a reference; other geometry kinds
            // such as points produce no row.
            if (obj is Curve cv && cv.Reference != null)
                results.Add(new
                {
                    strategy = strategy,
                    path = path + "Curve",
                    kind = cv.GetType().Name,
                    refType = cv.Reference.ElementReferenceType.ToString(),
                    normal = "",
                    stable = SafeStableRep(cv.Reference, doc)
                });
        }

        /// <summary>
        /// Counters are added to, not reset, so callers must initialise them and can accumulate
        /// across several elements.
        /// </summary>
        private static void CountFaces(GeometryElement geom,
            ref int solidFaces, ref int cylFaces, ref int facesWithRefs)
        {
            if (geom == null) return;
            foreach (GeometryObject obj in geom) CountFacesRec(obj, ref solidFaces, ref cylFaces, ref facesWithRefs);
        }

        private static void CountFacesRec(GeometryObject obj,
            ref int solidFaces, ref int cylFaces, ref int facesWithRefs)
        {
            // Only instance geometry is followed here, unlike EnumRefsRecursive, which also walks
            // symbol geometry.
            if (obj is GeometryInstance gi)
            {
                foreach (var child in gi.GetInstanceGeometry())
                    CountFacesRec(child, ref solidFaces, ref cylFaces, ref facesWithRefs);
                return;
            }
            if (obj is Solid solid)
                foreach (Face face in solid.Faces)
                {
                    // solidFaces counts every face, cylFaces is the cylindrical subset and
                    // facesWithRefs those carrying a reference, so both are at most solidFaces.
                    solidFaces++;
                    if (face is CylindricalFace) cylFaces++;
                    if (face?.Reference != null) facesWithRefs++;
                }
        }

        /// <summary>
        /// Appends up to maxSamples face descriptions to samples, stopping the walk as soon as the
        /// cap is reached.
        /// </summary>
        private static void DescribeFaces(GeometryElement geom, List<object> samples, int maxSamples)
        {
            if (geom == null) return;
            foreach (GeometryObject obj in geom)
            {
                DescribeFacesRec(obj, samples, maxSamples);
                // Checked after each top-level object so no further geometry is visited once full.
                if (samples.Count >= maxSamples) return;
            }
        }

        private static void DescribeFacesRec(GeometryObject obj, List<object> samples, int maxSamples)
        {
            // Entry check lets nested instances stop immediately when the cap was reached deeper
            // in the walk.
            if (samples.Count >= maxSamples) return;
            if (obj is GeometryInstance gi)
            {
                foreach (var child in gi.GetInstanceGeometry())
                {
                    DescribeFacesRec(child, samples, maxSamples);
                    if (samples.Count >= maxSamples) return;
                }
                return;
            }
            // Only solids contribute samples; curves and other objects are ignored.
            if (obj is Solid solid)
                foreach (Face face in solid.Faces)
                {
                    if (samples.Count >= maxSamples) return;
                    // Each face is guarded separately, so one face that throws is omitted and the
                    // walk continues.
                    try
                    {
                        XYZ normal = null;
                        try
                        {
                            // Same UV-midpoint sampling as EnumRefsRecursive; a failure leaves
                            // normal null in the output.
                            var bb = face.GetBoundingBox();
                            UV mid = (bb.Min + bb.Max) * 0.5;
                            normal = face.ComputeNormal(mid);
                        }
                        catch { }
                        samples.Add(new
                        {
                            kind = face.GetType().Name,
                            hasRef = face.Reference != null,
                            refType = face.Reference?.ElementReferenceType.ToString(),
                            normal = normal == null ? null : new double?[] { normal.X, normal.Y, normal.Z },
                            area = face.Area
                        });
                    }
                    catch { }
                }
        }

        // Resolve doc_index/doc_title/doc_path to a Document, falling back to
        // ActiveUIDocument.Document when nothing matches.
        private static Document ResolveDoc(UIApplication uiApp, Dictionary<string, string> q)
        {
            // Without an application there is nothing to resolve, so null is returned.
            if (uiApp == null) return null;
            var docs = uiApp.Application.Documents;

            if (q != null)
            {
                // Lookup precedence is index, then exact title, then title substring, then path
                // substring, then the active document; the first hit wins.
                if (q.TryGetValue("doc_index", out string idx) && int.TryParse(idx, out int i) && i >= 0)
                {
                    int k = 0;
                    // Index counts in Documents enumeration order: doc_index=1 returns the second
                    // document; an index past the end falls through to the title and path checks.
                    foreach (Document d in docs) { if (k == i) return d; k++; }
                }
                // Exact case-insensitive title matches are tried on all documents before any
                // substring match, so "Tower" prefers a document titled "Tower" over "Tower
                // Annex".
                if (q.TryGetValue("doc_title", out string t) && !string.IsNullOrEmpty(t))
                {
                    foreach (Document d in docs)
                        if (string.Equals(d.Title, t, StringComparison.OrdinalIgnoreCase)) return d;
                    foreach (Document d in docs)
                        if ((d.Title ?? "").IndexOf(t, StringComparison.OrdinalIgnoreCase) >= 0) return d;
                }
                // Path matching is substring-only, so a file name or folder fragment is enough.
                if (q.TryGetValue("doc_path", out string p) && !string.IsNullOrEmpty(p))
                {
                    foreach (Document d in docs)
                        if ((d.PathName ?? "").IndexOf(p, StringComparison.OrdinalIgnoreCase) >= 0) return d;
                }
            }

            // Returns null when no document is active and nothing above matched.
            var uiDoc = uiApp.ActiveUIDocument;
            return uiDoc?.Document;
        }

        /// <summary>
        /// Maps a category name to its BuiltInCategory via the lookup table, returning null when
        /// the name is not present.
        /// </summary>
        private static BuiltInCategory? CategoryMap(string name)
        {
            return CategoryMap().TryGetValue(name, out BuiltInCategory bic) ? (BuiltInCategory?)bic : null;
        }
    }
}
