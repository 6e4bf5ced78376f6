/*
 * Backs a CAD-ingest UI with handlers that each return a JObject response carrying an "ok" flag.
 * Session state lives in three static dictionaries keyed by session id: parsed DXF results in
 * _cadIngestCache, per-DXF-key family picks in _cadIngestMappings, and solved grid transforms in
 * _cadIngestTransforms. Alignment pairs averaged DXF grid positions with Revit grid midpoints by
 * name or by manual override, solves a 2D transform, and caches it. Type generation reads the
 * parsed elements and the saved picks, resolves each unique family and type pair, and ensures the
 * Revit types inside one transaction. Alignment and type generation only have work to do once
 * _cadIngestCache holds parsed DXFs for the session.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using FentaRel.Services;
using Newtonsoft.Json.Linq;

namespace FentaRel.Commands
{
    public partial class FentaRelHubCommand : IExternalCommand
    {
        // List Family symbols + Wall/Floor types in the open Revit document.
        // Used by the FamilyResolver dropdowns. Caps at 50 types per family
        // so the JSON payload stays sane for big projects.
        static JObject CadIngestListLoadedFamilies(Autodesk.Revit.DB.Document doc) {
            // When doc is null these arrays stay empty and the response still says ok true;
            // docAvailable false is what tells the caller no document was open.
            var families = new JArray();
            var wallTypes = new JArray();
            var floorTypes = new JArray();
            if (doc != null) {
                foreach (var f in new FilteredElementCollector(doc).OfClass(typeof(Autodesk.Revit.DB.Family)).Cast<Autodesk.Revit.DB.Family>()) {
                    string cat = "";
                    // Any exception reading the category falls back to an empty string rather than
                    // aborting the listing.
                    try { cat = f.FamilyCategory?.Name ?? ""; } catch { /* ignore */ }
                    var types = new JArray();
                    try {
                        int n = 0;
                        foreach (ElementId sid in f.GetFamilySymbolIds()) {
                            // The counter is compared before it is incremented, so ids 0 to 49
                            // pass and the 51st breaks: at most 50 ids are looked at. Ids that are
                            // not FamilySymbol still use up a slot.
                            if (n++ >= 50) break;
                            var fs = doc.GetElement(sid) as FamilySymbol;
                            if (fs != null) types.Add(fs.Name);
                        }
                    } catch { /* ignore */ }
                    // A family is added even when its type list is empty. An exception part-way
                    // through the symbols keeps the names already gathered.
                    families.Add(new JObject {
                        ["name"]     = f.Name,
                        ["category"] = cat,
                        ["types"]    = types,
                    });
                }
                // Wall and floor type names are listed without the 50-item cap.
                foreach (var w in new FilteredElementCollector(doc).OfClass(typeof(WallType)).Cast<WallType>())
                    wallTypes.Add(w.Name);
                foreach (var fl in new FilteredElementCollector(doc).OfClass(typeof(FloorType)).Cast<FloorType>())
                    floorTypes.Add(fl.Name);
            }
            return new JObject {
                ["ok"]         = true,
                ["docAvailable"] = doc != null,
                ["families"]   = families,
                ["wallTypes"]  = wallTypes,
                ["floorTypes"] = floorTypes,
            };
        }

        // Save the user's per-DXF family pick for the session.
        static JObject CadIngestSaveFamilyMapping(JObject payload) {
            // A null payload or a missing field becomes an empty string, so the check below covers
            // both cases.
            string sessionId = (string)payload?["sessionId"] ?? "";
            string dxfKey    = (string)payload?["dxfKey"]    ?? "";
            string fam       = (string)payload?["revitFamily"] ?? "";
            string typ       = (string)payload?["revitType"]   ?? "";
            // revitType is optional and is not part of this check.
            if (String.IsNullOrEmpty(sessionId) || String.IsNullOrEmpty(dxfKey) || String.IsNullOrEmpty(fam))
                return new JObject { ["ok"] = false, ["error"] = "missing sessionId/dxfKey/revitFamily" };
            // The per-session map is created on first save. Its keys compare case-insensitively,
            // so "Door-A" and "door-a" replace each other.
            if (!_cadIngestMappings.TryGetValue(sessionId, out var byKey)) {
                byKey = new Dictionary<string, FamilyResolverService.FamilyMapping>(StringComparer.OrdinalIgnoreCase);
                _cadIngestMappings[sessionId] = byKey;
            }
            // Overwrites any earlier pick for the same key. An empty type is stored as null.
            byKey[dxfKey] = new FamilyResolverService.FamilyMapping {
                RevitFamily = fam,
                RevitType   = String.IsNullOrEmpty(typ) ? null : typ,
            };
            return new JObject { ["ok"] = true };
        }

        /// <summary>
        /// Always answers ok true, even when nothing matched. Only the one key is removed; the
        /// session map itself stays, even when empty.
        /// </summary>
        static JObject CadIngestClearFamilyMapping(JObject payload) {
            string sessionId = (string)payload?["sessionId"] ?? "";
            string dxfKey    = (string)payload?["dxfKey"]    ?? "";
            if (!String.IsNullOrEmpty(sessionId) && _cadIngestMappings.TryGetValue(sessionId, out var byKey) && !String.IsNullOrEmpty(dxfKey))
                byKey.Remove(dxfKey);
            return new JObject { ["ok"] = true };
        }

        // ── Grid alignment cmds ───────────────────────────────────────────

        // List Revit Grid elements with their centroid in display inches
        // (Revit's internal units are feet, so we x12).
        static JObject CadIngestListDocGrids(Autodesk.Revit.DB.Document doc) {
            var arr = new JArray();
            if (doc != null) {
                foreach (var g in new FilteredElementCollector(doc).OfClass(typeof(Autodesk.Revit.DB.Grid)).Cast<Autodesk.Revit.DB.Grid>()) {
                    // Grids without a curve are skipped.
                    var c = g.Curve;
                    if (c == null) continue;
                    var p0 = c.GetEndPoint(0);
                    var p1 = c.GetEndPoint(1);
                    // The centroid is the average of the two endpoints, which for a curved grid is
                    // the chord midpoint. Example: endpoints (0,0) and (10,0) ft give x 60 in, y
                    // 0, and x1 120.
                    double cx = (p0.X + p1.X) / 2.0 * 12.0; // ft → in
                    double cy = (p0.Y + p1.Y) / 2.0 * 12.0;
                    arr.Add(new JObject {
                        ["name"] = g.Name,
                        ["x"]    = cx,
                        ["y"]    = cy,
                        ["x0"]   = p0.X * 12.0, ["y0"]   = p0.Y * 12.0,
                        ["x1"]   = p1.X * 12.0, ["y1"]   = p1.Y * 12.0,
                    });
                }
            }
            return new JObject { ["ok"] = true, ["docAvailable"] = doc != null, ["grids"] = arr };
        }

        // Pair DXF grids with Revit grids by name, optionally honoring the
        // user's manual overrides on the right column. Returns the same
        // Transform2D + per-pair residuals the align modal preview shows.
        static JObject CadIngestComputeAlignment(Autodesk.Revit.DB.Document doc, JObject payload) {
            string sessionId = (string)payload?["sessionId"] ?? "";
            // Needs at least one parsed DXF for the session before it needs a document.
            if (String.IsNullOrEmpty(sessionId) || !_cadIngestCache.TryGetValue(sessionId, out var byKey) || byKey.Count == 0)
                return new JObject { ["ok"] = false, ["error"] = "No parsed DXFs in session." };
            if (doc == null)
                return new JObject { ["ok"] = false, ["error"] = "No active Revit document." };

            // Collect all DXF grids across the session, averaging duplicates
            // of the same name (typical when an A0 floor plan is tiled
            // across sheets and the same gridline appears in multiple DXFs).
            var dxfGridsByName = new Dictionary<string, (double sumX, double sumY, int n)>(StringComparer.OrdinalIgnoreCase);
            // Example: grid "A" at x 100 in one DXF and 102 in another yields a mean of 101.
            // Case-insensitive keys merge "a" with "A".
            foreach (var s in byKey.Values) {
                if (s == null || s.Grids == null) continue;
                foreach (var g in s.Grids) {
                    // Unnamed grids cannot be matched by name, so they are dropped.
                    if (String.IsNullOrEmpty(g.Name)) continue;
                    if (dxfGridsByName.TryGetValue(g.Name, out var acc))
                        dxfGridsByName[g.Name] = (acc.sumX + g.X, acc.sumY + g.Y, acc.n + 1);
                    else
                        dxfGridsByName[g.Name] = (g.X, g.Y, 1);
                }
            }
            // Turns the sums into means; n is at least 1, so there is no division by zero.
            var dxfGrids = dxfGridsByName.ToDictionary(kv => kv.Key, kv => (kv.Value.sumX / kv.Value.n, kv.Value.sumY / kv.Value.n), StringComparer.OrdinalIgnoreCase);

            // Collect Revit Grids in display inches (feet → inches).
            var rvtGrids = new Dictionary<string, (double x, double y)>(StringComparer.OrdinalIgnoreCase);
            // If two Revit grids share a name (ignoring case), the one the collector yields later
            // overwrites the earlier.
            foreach (var g in new FilteredElementCollector(doc).OfClass(typeof(Autodesk.Revit.DB.Grid)).Cast<Autodesk.Revit.DB.Grid>()) {
                var c = g.Curve;
                if (c == null) continue;
                var p0 = c.GetEndPoint(0);
                var p1 = c.GetEndPoint(1);
                // Uses the same endpoint-midpoint in inches as CadIngestListDocGrids, so previews
                // and pairing agree.
                rvtGrids[g.Name] = ((p0.X + p1.X) / 2.0 * 12.0, (p0.Y + p1.Y) / 2.0 * 12.0);
            }

            // Manual overrides: { dxfGridName : rvtGridName }. Empty string
            // means "no manual; let backend match by name".
            var overrides = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            var ovObj = payload?["overrides"] as JObject;
            if (ovObj != null) {
                foreach (var prop in ovObj.Properties()) {
                    string v = (string)prop.Value;
                    // Blank override values are left out, so those grids fall back to matching by
                    // their own name.
                    if (!String.IsNullOrEmpty(v)) overrides[prop.Name] = v;
                }
            }

            var pairs = new List<GridAlignmentService.Pair>();
            var pairDicts = new JArray();
            var unpairedDxf = new JArray();
            var unpairedRvt = new JArray();

            // An override wins over name matching. If the override target is absent in Revit, the
            // DXF grid is unpaired even when a same-named Revit grid exists. Several DXF grids can
            // pair with one Revit grid.
            foreach (var kv in dxfGrids) {
                string dxfName = kv.Key;
                string rvtName = (overrides != null && overrides.TryGetValue(dxfName, out var ov) && !String.IsNullOrEmpty(ov))
                    ? ov : dxfName;
                if (rvtGrids.TryGetValue(rvtName, out var rp)) {
                    pairs.Add(new GridAlignmentService.Pair {
                        Name  = dxfName,
                        Dxf_X = kv.Value.Item1, Dxf_Y = kv.Value.Item2,
                        Rvt_X = rp.Item1,       Rvt_Y = rp.Item2,
                    });
                    pairDicts.Add(new JObject {
                        ["dxfName"] = dxfName,
                        ["rvtName"] = rvtName,
                        ["dxfX"]    = kv.Value.Item1, ["dxfY"]    = kv.Value.Item2,
                        ["rvtX"]    = rp.Item1,       ["rvtY"]    = rp.Item2,
                    });
                } else {
                    // Unpaired DXF grids are still reported with their averaged position, so the
                    // UI can offer them for manual override.
                    unpairedDxf.Add(new JObject {
                        ["name"] = dxfName, ["x"] = kv.Value.Item1, ["y"] = kv.Value.Item2,
                    });
                }
            }
            foreach (var kv in rvtGrids) {
                // A Revit grid counts as unpaired when no pair's effective target, its override or
                // else its own name, equals it. The target is rebuilt the same way as in the
                // pairing loop above.
                if (!pairs.Any(p => String.Equals(overrides != null && overrides.TryGetValue(p.Name, out var ov) && !String.IsNullOrEmpty(ov) ? ov : p.Name, kv.Key, StringComparison.OrdinalIgnoreCase))) {
                    unpairedRvt.Add(new JObject {
                        ["name"] = kv.Key, ["x"] = kv.Value.x, ["y"] = kv.Value.y,
                    });
                }
            }

            var svc = new GridAlignmentService();
            // Solve runs whatever the pair count, and its values are returned either way.
            var t = svc.Solve(pairs);

            // Cache the solved transform for the session.
            if (pairs.Count >= 2) _cadIngestTransforms[sessionId] = t;

            // ok mirrors the two-pair threshold, but pairs, unpaired lists and solver fields are
            // sent even when ok is false.
            return new JObject {
                ["ok"]              = pairs.Count >= 2,
                ["pairs"]           = pairDicts,
                ["unpairedDxf"]     = unpairedDxf,
                ["unpairedRvt"]     = unpairedRvt,
                ["pairCount"]       = pairs.Count,
                ["angleDeg"]        = t.AngleDeg,
                ["translateX"]      = t.TranslateX,
                ["translateY"]      = t.TranslateY,
                ["maxResidualInch"] = t.MaxResidualInch,
                ["meanResidualInch"] = t.MeanResidualInch,
                ["note"]            = t.Note,
            };
        }

        static JObject CadIngestClearAlignment(JObject payload) {
            string sessionId = (string)payload?["sessionId"] ?? "";
            // Removes only the cached transform; DXF data and family mappings for the session are
            // untouched.
            if (!String.IsNullOrEmpty(sessionId)) _cadIngestTransforms.Remove(sessionId);
            return new JObject { ["ok"] = true };
        }

        // ── Type generation ───────────────────────────────────────────────
        // Walk every resolved group across the session, ensure the Revit
        // Family type with the DXF's dimensions exists. Single submit-wide
        // transaction so it's one undo entry.
        static JObject CadIngestEnsureTypes(Autodesk.Revit.DB.Document doc, JObject payload) {
            // No session check here: an empty or unknown session simply gathers no guesses.
            string sessionId = (string)payload?["sessionId"] ?? "";
            if (doc == null)
                return new JObject { ["ok"] = false, ["error"] = "No document open" };

            // Collect every element guess across the session — we want one
            // EnsureRequest per unique DxfFamily|DxfType pair, not one per
            // element (300 walls of the same DXF type don't need 300
            // separate type lookups).
            var allGuesses = new List<CadIngestService.DxfElementGuess>();
            if (!String.IsNullOrEmpty(sessionId) && _cadIngestCache.TryGetValue(sessionId, out var bySrc)) {
                foreach (var s in bySrc.Values)
                    if (s?.Elements != null) allGuesses.AddRange(s.Elements);
            }

            // resolverMap stays null when no picks were saved for the session, and is passed to
            // Resolve as it is.
            _cadIngestMappings.TryGetValue(sessionId, out var resolverMap);

            var resolveReqs = new Dictionary<string, FamilyResolverService.ResolveRequest>(StringComparer.OrdinalIgnoreCase);
            foreach (var g in allGuesses) {
                if (String.IsNullOrEmpty(g.Family)) continue;
                // Example: Family "Door" and Type "36x84" give the key "Door|36x84". Keys compare
                // case-insensitively, and the first guess seen supplies the Category for that key.
                string key = g.Family + "|" + g.Type;
                if (!resolveReqs.ContainsKey(key)) {
                    resolveReqs[key] = new FamilyResolverService.ResolveRequest {
                        Family   = g.Family,
                        Type     = g.Type,
                        Category = g.Category.ToString(),
                    };
                }
            }
            var resolver = new FamilyResolverService();
            var resolved = resolver.Resolve(resolveReqs.Values, doc, resolverMap);
            var resolvedByKey = new Dictionary<string, FamilyResolverService.ResolveResult>(StringComparer.OrdinalIgnoreCase);
            // Results are re-keyed in the same Family|Type form so the ensurer can find each
            // request's resolution. A later result with the same key overwrites.
            foreach (var r in resolved) resolvedByKey[r.Family + "|" + r.Type] = r;

            // Build one EnsureRequest per unique request; the resolved
            // families are handed to the ensurer alongside.
            var ensureReqs = resolveReqs.Values.Select(rq => new TypeEnsurerService.EnsureRequest {
                DxfFamily = rq.Family,
                DxfType   = rq.Type,
                Category  = rq.Category,
            }).ToList();

            var rows = new JArray();
            int created = 0, existed = 0, snapped = 0, noop = 0;
            // Revit needs an open transaction for model changes, and one transaction gives a
            // single undo entry for the whole run.
            using (var t = new Transaction(doc, "CAD Ingest — Generate Types")) {
                t.Start();
                try {
                    var svc = new TypeEnsurerService();
                    var nameResults = svc.EnsureAll(ensureReqs, doc, resolvedByKey);
                    foreach (var r in nameResults) {
                        // Each row lands in exactly one counter: created; existing with a note
                        // starting "Depth-snap" counts as snapped; other existing as existed; the
                        // rest as noop. The four counters therefore add up to total.
                        if (r.TypeWasCreated) created++;
                        else if (r.AlreadyExisted) {
                            if (r.Note?.StartsWith("Depth-snap") == true) snapped++;
                            else existed++;
                        }
                        else noop++;
                        rows.Add(new JObject {
                            ["dxfFamily"]  = r.DxfFamily,
                            ["dxfType"]    = r.DxfType,
                            ["revitFamily"] = r.RevitFamilyName,
                            ["revitType"]  = r.RevitTypeName,
                            ["created"]    = r.TypeWasCreated,
                            ["existed"]    = r.AlreadyExisted,
                            ["snapped"]    = r.Note?.StartsWith("Depth-snap") == true,
                            ["note"]       = r.Note,
                        });
                    }
                    t.Commit();
                } catch (Exception ex) {
                    // Any exception undoes every type change made in this run and drops the counts
                    // gathered so far.
                    t.RollBack();
                    return new JObject { ["ok"] = false, ["error"] = "Transaction rolled back: " + ex.Message };
                }
            }
            // ok is true here only after a successful commit.
            return new JObject {
                ["ok"]      = true,
                ["created"] = created,
                ["existed"] = existed,
                ["snapped"] = snapped,
                ["noop"]    = noop,
                ["total"]   = rows.Count,
                ["rows"]    = rows,
            };
        }
    }
}
