/*
 * Handles the electrical JSON requests of the hub command against a Revit document. Manual rack
 * draw parses spine strokes, tiers and an optional per-conduit layout. It turns relative heights
 * into absolute elevations from the chosen level, draws everything in one transaction through
 * ManualRackDrawer, optionally chains wall openings, then commits and returns a JSON summary of
 * counts, warnings and created ids. Place openings collects conduits from supplied ids or the
 * Revit selection and runs RackOpeningService in its own transaction. The transactions here follow
 * one order: start, apply RoutingFailurePreprocessor, then either roll back or commit through
 * CommitOrThrow. The remaining members read a circuit-builder panel view, count dropped ids,
 * classify pipe service names and start a CAD ingest session.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using Autodesk.Revit.Exceptions;
using WinForms = System.Windows.Forms;
using Newtonsoft.Json.Linq;
using FentaRel.Services;
using FentaRel.Services.Electrical;
using FentaRel.Models;
namespace FentaRel.Commands;

public partial class FentaRelHubCommand : IExternalCommand
{
    // ---- Manual rack draw -------------------------------------------------
    // p = { spineStrokes:[[[x,y,z]..]], tiers:[{count,size,typeName,elevationFt,
    //       lateralOffsetFt}], levelId, trunkHeightFt, tierVerticalSpacingFt,
    //       conduitToConduitFt, conduitStickLengthFt }
    // All coords in feet.
    private static JObject ElectricalManualRackDraw(Document doc, JObject p)
    {
        // A null sequence gives an empty array, so every id field in the response is an array even
        // when the drawer or the opening service returned no list.
        static JArray ToIdArr(IEnumerable<long> xs)
        {
            var a = new JArray();
            if (xs != null) foreach (var x in xs) a.Add(x);
            return a;
        }

        if (doc == null) return new JObject { ["ok"] = false, ["error"] = "No active document." };
        var spines = new List<List<XYZ>>();
        // Any conversion error, such as a non-numeric coordinate, is swallowed and ends parsing.
        // Strokes already added are kept. Points with fewer than three values are skipped, and
        // strokes left with fewer than two points are dropped.
        try
        {
            if (p?["spineStrokes"] is JArray ss)
                foreach (var stroke in ss.OfType<JArray>())
                {
                    var s = new List<XYZ>();
                    foreach (var pt in stroke.OfType<JArray>())
                        if (pt.Count >= 3) s.Add(new XYZ((double)pt[0], (double)pt[1], (double)pt[2]));
                    if (s.Count >= 2) spines.Add(s);
                }
        }
        catch { }
        if (spines.Count == 0) return new JObject { ["ok"] = false, ["error"] = "No spine — Draw a path first." };

        // Stock elbows are 22.5 / 30 / 45 / 60 / 90 deg; warn at every corner that turns
        // by any other angle.
        var warnings = new List<string>();
        double[] archDeg = { 22.5, 30, 45, 60, 90 };
        for (int si = 0; si < spines.Count; si++)
        {
            var s = spines[si];
            // Only interior vertices are corners, so a three-point stroke has exactly one corner
            // at i = 1 and a two-point stroke has none.
            for (int i = 1; i < s.Count - 1; i++)
            {
                var u = s[i]     - s[i - 1];
                var v = s[i + 1] - s[i];
                // A zero-length segment, for example from a duplicated pick, has no direction to
                // normalize, so that corner is not measured.
                if (u.GetLength() < 1e-6 || v.GetLength() < 1e-6) continue;
                // Clamping the dot product to [-1, 1] stops rounding from handing Acos an
                // out-of-range value, which would give NaN. The result is the angle between the
                // incoming and outgoing directions. For example, u = (1,0,0) and v = (1,1,0) give
                // a dot of 0.7071, so 45°. u = (1,0,0) and v = (2,1,0) give 0.894, so about 26.6°.
                double turnDeg = Math.Acos(Math.Max(-1.0, Math.Min(1.0, u.Normalize().DotProduct(v.Normalize())))) * 180.0 / Math.PI;
                if (turnDeg < 1.0) continue; // straight continuation
                // The tolerance is ±1°, so a 44.2° turn matches the 45° elbow and passes, while
                // the 26.6° turn above is more than 1° from both 22.5 and 30 and gets a warning.
                if (archDeg.Any(a => Math.Abs(turnDeg - a) <= 1.0)) continue;
                warnings.Add($"Stroke {si + 1} corner {i}: {turnDeg:0.#}° turn has no stock elbow — " +
                             $"re-pick with ortho snap (90/45) or expect the fitting to fail there.");
            }
        }

        var tiers = new List<ManualRackDrawer.TierSpec>();
        try
        {
            if (p?["tiers"] is JArray ta)
                foreach (var tj in ta.OfType<JObject>())
                {
                    // A missing count defaults to 1 and a missing size to 3/4". A tier whose count
                    // is zero or negative is dropped, and if none remain the request fails.
                    var t = new ManualRackDrawer.TierSpec
                    {
                        ConduitCount       = (int?)tj["count"] ?? 1,
                        ConduitSize        = (string)tj["size"] ?? "3/4\"",
                        ConduitTypeName    = (string)tj["typeName"],
                        ElevationFt        = (double?)tj["elevationFt"],
                        LateralOffsetFt    = (double?)tj["lateralOffsetFt"]
                    };
                    if (t.ConduitCount > 0) tiers.Add(t);
                }
        }
        catch { }
        if (tiers.Count == 0) return new JObject { ["ok"] = false, ["error"] = "No tiers configured." };

        // A missing or non-positive levelId falls back to the first Level the collector yields,
        // which is not necessarily the lowest. With no levels at all the id stays invalid and the
        // base elevation stays 0.
        long lvlId = (long?)p?["levelId"] ?? 0L;
        ElementId levelId = lvlId > 0L ? new ElementId(lvlId) : ElementId.InvalidElementId;
        if (levelId == ElementId.InvalidElementId)
            levelId = new FilteredElementCollector(doc).OfClass(typeof(Level)).FirstOrDefault()?.Id
                      ?? ElementId.InvalidElementId;
        double lvlElev = 0.0;
        if (levelId != ElementId.InvalidElementId
            && doc.GetElement(levelId) is Level lv0) lvlElev = lv0.ProjectElevation;

        double? relBottomFt = null, relTopFt = null;
        // The level band is only used for wall openings. When it cannot be resolved, null bounds
        // are passed on.
        if (TryResolveLevelBand(doc, levelId, out var bBot, out var bTop, out _))
        { relBottomFt = bBot; relTopFt = bTop; }

        // The trunk height defaults to 9 ft above the level. With a level at 12 ft, the default
        // elevation is 12 + 9 = 21 ft absolute.
        double trunk    = (double?)p?["trunkHeightFt"] ?? 9.0;
        double globalEl = lvlElev + trunk;
        // Tier elevations arrive relative to the level and are rewritten in place as absolute
        // values, for example 10 on a 12 ft level becomes 22. Tiers without an elevation stay null
        // and are passed that way to the drawer.
        foreach (var t in tiers)
            if (t.ElevationFt.HasValue) t.ElevationFt = lvlElev + t.ElevationFt.Value;

        // The defaults are 6 in (0.5 ft) between tiers, 0.5 in (about 0.0417 ft) between conduits,
        // and a stick length of 0.
        double spacing  = (double?)p?["tierVerticalSpacingFt"] ?? (6.0 / 12.0);
        double c2c      = (double?)p?["conduitToConduitFt"]    ?? (0.5 / 12.0);
        double stick    = (double?)p?["conduitStickLengthFt"]  ?? 0.0;

        // Individual mode ships a customLayout of [{elevationFt (RELATIVE), size, typeName,
        // offsetFt}] — one row per conduit.
        List<ManualRackDrawer.ConduitSpec> customLayout = null;
        try
        {
            // An empty array leaves customLayout null. Any parse failure discards the whole layout
            // instead of keeping a partial one. A row without elevationFt is placed at the global
            // elevation.
            if (p?["customLayout"] is JArray ca && ca.Count > 0)
            {
                customLayout = new List<ManualRackDrawer.ConduitSpec>();
                foreach (var cj in ca.OfType<JObject>())
                {
                    double? relEl = (double?)cj["elevationFt"];
                    customLayout.Add(new ManualRackDrawer.ConduitSpec
                    {
                        ConduitSize     = (string)cj["size"] ?? "3/4\"",
                        ConduitTypeName = (string)cj["typeName"],
                        OffsetFt        = (double?)cj["offsetFt"] ?? 0.0,
                        ElevationFt     = relEl.HasValue ? lvlElev + relEl.Value : globalEl
                    });
                }
            }
        }
        catch { customLayout = null; }

        // Struts are placed by default every 10 ft, with the first one 1 ft in. Family and type
        // names pass through as given, including null.
        var strut = new ManualRackDrawer.StrutSpec
        {
            Place          = (bool?)p?["placeStruts"]  ?? true,
            SpanFt         = (double?)p?["strutSpanFt"]        ?? 10.0,
            FirstOffsetFt  = (double?)p?["firstStrutOffsetFt"] ?? 1.0,
            FamilyName     = (string)p?["strutFamilyName"],
            TypeName       = (string)p?["strutTypeName"]
        };
        // Openings are chained by default; placeOpenings:false opts out.
        bool wantOpenings = (bool?)p?["placeOpenings"] ?? true;
        RackOpeningService.Result openingResult = null;

        ManualRackDrawer.DrawResult result;
        using (var tx = new Transaction(doc, "Manual Rack Draw"))
        {
            // The preprocessor is applied right after Start, before any element is created, so the
            // rest of this transaction runs under it.
            tx.Start();
            var pre = RoutingFailurePreprocessor.Apply(tx);
            try
            {
                // Bind FentaRel spool parameters first; a failure here is not fatal.
                try
                {
                    var spoolSvc = new SpoolParameterService(doc.Application, doc);
                    spoolSvc.EnsureSpoolParametersBound();
                }
                catch (Exception spoolEx) when (spoolEx is not Autodesk.Revit.Exceptions.RegenerationFailedException)
                {
                    // optional
                }

                var drawer = new ManualRackDrawer(doc);
                result = drawer.Draw(spines, tiers, globalEl, spacing, c2c, stick,
                                     levelId, strut, customLayout);
                // The transaction is rolled back only when the drawer both failed and created
                // nothing. A partial draw with some conduits is still committed and reported with
                // ok false.
                if (!result.Ok && result.ConduitsCreated == 0)
                {
                    tx.RollBack();
                }
                else
                {
                    // Openings run inside the same transaction, after the conduits exist. Ids are
                    // re-resolved to elements, and unresolved ones are skipped. The label passed
                    // to the service is built from the rack uid.
                    if (wantOpenings && result.ConduitIds != null && result.ConduitIds.Count > 0)
                    {
                        try
                        {
                            var conduits = new List<Autodesk.Revit.DB.Element>();
                            foreach (var cid in result.ConduitIds)
                            {
                                var e = doc.GetElement(new ElementId(cid));
                                if (e != null) conduits.Add(e);
                            }
                            if (conduits.Count > 0)
                            {
                                var openingSvc = new RackOpeningService(doc);
                                openingResult = openingSvc.PlaceOpenings(
                                    conduits, relBottomFt, relTopFt, "FentaRel|Rack|" + result.RackUid);
                            }
                        }
                        catch (Exception oex) when (oex is not Autodesk.Revit.Exceptions.RegenerationFailedException)
                        {
                            // A failed opening placement must NOT roll back the routing --
                            // the draws stand, openings are additive.
                            openingResult = new RackOpeningService.Result
                            {
                                Ok = false,
                                Error = "Opening placement failed: " + oex.Message
                            };
                        }
                    }

                    // If the commit throws, the outer catch rolls back if needed and returns only
                    // the error, so the drawer's counts and ids are not reported.
                    pre.CommitOrThrow(tx, "the manual conduit route");
                }
            }
            catch (Exception ex)
            {
                // The ended check matters because the earlier RollBack branch may already have
                // closed the transaction.
                if (tx.HasStarted() && !tx.HasEnded()) tx.RollBack();
                return new JObject { ["ok"] = false, ["error"] = ex.Message };
            }
        }

        // Warnings are listed in a fixed order: corner-angle warnings first, then the drawer's,
        // then the opening service's.
        var warnArr = new JArray();
        foreach (var wg in warnings) warnArr.Add(wg);
        if (result.Warnings != null) foreach (var wr in result.Warnings) warnArr.Add(wr);
        if (openingResult?.Warnings != null)
            foreach (var wo in openingResult.Warnings) warnArr.Add(wo);
        // The ok flag reflects the drawer alone. An opening failure shows up only in openingError
        // and the opening counts.
        return new JObject
        {
            ["ok"]               = result.Ok,
            ["conduitsCreated"]  = result.ConduitsCreated,
            // Kept for the HUD's schema; always 0 on this path.
            ["droppedByRevit"]   = 0,
            ["tiersDrawn"]       = result.TiersDrawn,
            ["elbowsExpected"]   = result.ElbowsExpected,
            ["strutsPlaced"]     = result.StrutsPlaced,
            ["openingsPlaced"]   = openingResult?.OpeningsPlaced ?? 0,
            ["wallsHit"]         = openingResult?.WallsHit ?? 0,
            ["openingError"]     = openingResult?.Error ?? "",
            ["warnings"]         = warnArr,
            ["error"]            = result.Error ?? "",
            // Created element IDs for follow-up passes.
            ["conduitIds"]       = ToIdArr(result.ConduitIds),
            ["strutIds"]         = ToIdArr(result.StrutIds),
            ["fittingIds"]       = ToIdArr(result.FittingIds),
            ["openingIds"]       = ToIdArr(openingResult?.OpeningIds),
            ["rackUid"]          = result.RackUid ?? ""
        };
    }

    // ---- Place rack wall openings ----------------------------
    // Targets (source arg): "ids" (conduitIds in p) | "selection" (conduits picked in Revit).
    // p = { source:"ids"|"selection", conduitIds:[ids…], levelId, placeLayoutPoints:false }
    private static JObject ElectricalPlaceRackOpenings(UIDocument uidoc, JObject p)
    {
        if (uidoc == null || uidoc.Document == null)
            return new JObject { ["ok"] = false, ["error"] = "No active document." };
        var doc = uidoc.Document;
        // Any source other than "ids", compared case-insensitively, falls back to the current
        // Revit selection.
        string source = ((string)p?["source"] ?? "selection").ToLowerInvariant();

        double? relBottomFt = null, relTopFt = null;
        {
            long lvlId = (long?)p?["levelId"] ?? 0L;
            // The level is optional. When it is given but cannot be resolved, the request fails
            // before any transaction starts. When it is absent, the band bounds stay null.
            if (lvlId > 0L)
            {
                if (!TryResolveLevelBand(doc, new ElementId(lvlId), out var b, out var top, out _))
                    return new JObject { ["ok"] = false, ["error"] = "Selected level was not found." };
                relBottomFt = b; relTopFt = top;
            }
        }

        var conduits = new List<Autodesk.Revit.DB.Element>();
        if (source == "ids")
        {
            if (p?["conduitIds"] is JArray ia)
                foreach (var tok in ia)
                {
                    // A token that is not an integer becomes 0 and is skipped. Ids that resolve to
                    // no element are skipped as well.
                    long id = 0; try { id = (long)tok; } catch { }
                    if (id == 0) continue;
                    var el = doc.GetElement(new ElementId(id));
                    if (el != null) conduits.Add(el);
                }
        }
        else
        {
            foreach (var eid in uidoc.Selection.GetElementIds())
            {
                var el = doc.GetElement(eid);
                if (el == null) continue;
                // From the selection, only elements whose category id equals the Conduit built-in
                // category are kept. Everything else is ignored silently.
                if ((long?)(el.Category?.Id?.IntegerValueCompat()) == (long)BuiltInCategory.OST_Conduit)
                    conduits.Add(el);
            }
        }
        if (conduits.Count == 0)
            return new JObject { ["ok"] = false, ["error"] = source == "ids"
                ? "No conduits resolved from supplied IDs."
                : "Select conduits in Revit first, then click Place openings on selection." };

        bool placePoints = (bool?)p?["placeLayoutPoints"] ?? false;
        int pointsPlaced = 0;
        using (var tx = new Transaction(doc, "Place Rack Wall Openings"))
        {
            try
            {
                tx.Start();
                // The preprocessor is applied after Start, mirroring the rack draw, so opening
                // placement runs under the same failure handling.
                var pre = RoutingFailurePreprocessor.Apply(tx);
                try
                {
                    var svc = new RackOpeningService(doc);
                    var res = svc.PlaceOpenings(conduits, relBottomFt, relTopFt, null);
                    // Layout points are placed only after a successful placement that produced at
                    // least one opening. They are created in the same transaction, so they are
                    // committed together with the openings.
                    if (res.Ok && placePoints && res.OpeningIds?.Count > 0)
                    {
                        var ids = res.OpeningIds.Select(v => new ElementId(v)).ToList();
                        var lps = new PointLayoutService(doc);
                        pointsPlaced = lps.PlaceLayoutPointsForSleeves(ids)?.PointsPlaced ?? 0;
                    }
                    // A failed placement is rolled back rather than committed.
                    if (!res.Ok) tx.RollBack();
                    else pre.CommitOrThrow(tx, "the rack wall openings");

                    var warnArr = new JArray();
                    if (res.Warnings != null) foreach (var w in res.Warnings) warnArr.Add(w);
                    int treeDropped = 0;
                    return new JObject
                    {
                        ["ok"]                  = res.Ok,
                        ["openingsPlaced"]      = res.OpeningsPlaced,
                        // Always 0 on this path.
                        ["droppedByRevit"]      = treeDropped,
                        ["wallsHit"]            = res.WallsHit,
                        ["conduitsConsidered"]  = res.ConduitsConsidered,
                        ["pointsPlaced"]        = pointsPlaced,
                        ["warnings"]            = warnArr,
                        ["error"]               = res.Error ?? ""
                    };
                }
                catch (Exception ex)
                {
                    if (tx.HasStarted() && !tx.HasEnded()) tx.RollBack();
                    return new JObject { ["ok"] = false, ["error"] = ex.Message };
                }
            }
            finally { tx.Dispose(); }
        }
    }

    // ---- Read the circuit-builder panel view ------------------
    // p = { panelName, circuits:[{number,serving}] }
    private static JObject ElectricalCbLoadPanel(Autodesk.Revit.DB.Document doc, JObject p)
    {
        if (doc == null) return new JObject { ["ok"] = false, ["error"] = "No active document." };
        string panel = (string)p?["panelName"] ?? "";
        if (string.IsNullOrWhiteSpace(panel))
            return new JObject { ["ok"] = false, ["error"] = "Provide panelName." };

        // Circuits with a missing or non-positive number are skipped. A parse failure keeps the
        // circuits already read and continues with them.
        var typed = new List<(int Number, string Serving)>();
        try
        {
            if (p?["circuits"] is JArray arr)
                foreach (var j in arr.OfType<JObject>())
                {
                    int n = (int?)j["number"] ?? 0;
                    string s = (string)j["serving"] ?? "";
                    if (n > 0) typed.Add((n, s));
                }
        }
        catch { }

        try
        {
            var svc = new CircuitBuilderService(doc);
            var view = svc.Load(panel, typed);
            // A view that reports failure returns its own error and nothing else.
            if (!view.Ok) return new JObject { ["ok"] = false, ["error"] = view.Error };

            var rooms = new JArray();
            foreach (var r in view.Rooms)
            {
                var b = new JArray();
                if (r.BoundaryXY != null)
                    foreach (var pt in r.BoundaryXY) b.Add(new JArray(pt[0], pt[1]));
                rooms.Add(new JObject
                {
                    ["id"]       = r.Id,
                    ["number"]   = r.Number ?? "",
                    ["name"]     = r.Name ?? "",
                    ["origin"]   = r.DocOrigin ?? "",
                    ["area"]     = r.Area,
                    ["boundary"] = b
                });
            }
            var fixtures = new JArray();
            foreach (var f in view.Fixtures)
                fixtures.Add(new JObject
                {
                    ["id"]       = f.Id,
                    ["name"]     = f.Name ?? "",
                    ["category"] = f.Category ?? "",
                    ["x"] = f.X, ["y"] = f.Y, ["z"] = f.Z,
                    ["room"]     = f.Room ?? ""
                });
            var circuits = new JArray();
            foreach (var c in view.Circuits)
                circuits.Add(new JObject
                {
                    ["number"]  = c.Number,
                    ["serving"] = c.Serving ?? "",
                    ["intent"]  = c.Intent ?? "",
                    ["mark"]    = c.Mark ?? "",
                    ["targets"] = c.Targets,
                    ["rooms"]   = new JArray(c.Rooms)
                });

            // Null strings from the view are written as empty strings, so the client never
            // receives null for these text fields.
            return new JObject
            {
                ["ok"]        = true,
                ["panelId"]   = view.PanelId,
                ["panelName"] = view.PanelName ?? "",
                ["x"] = view.X, ["y"] = view.Y, ["z"] = view.Z,
                ["level"]     = view.Level ?? "",
                ["rooms"]     = rooms,
                ["fixtures"]  = fixtures,
                ["circuits"]  = circuits
            };
        }
        catch (Exception ex)
        {
            return new JObject { ["ok"] = false, ["error"] = ex.Message };
        }
    }

    // How many of the ids deleted during a suppressed transaction no longer resolve.
    private static int DroppedByRevit(Document doc, SuppressAllFailures suppress)
    {
        // A null document, a null suppressor or an empty deletion list all give 0 without touching
        // the document.
        if (doc == null || suppress == null || suppress.DeletedElementIds.Count == 0) return 0;
        int dropped = 0;
        foreach (var id in suppress.DeletedElementIds)
        {
            // An id whose lookup throws is counted as dropped, the same as one that no longer
            // resolves.
            try { if (doc.GetElement(id) == null) dropped++; }
            catch { dropped++; }
        }
        return dropped;
    }

    // ---- shared helper ----------------------------------------
    // True when a piping-system name reads as a mechanical pipe service the rack
    // electrical pipeline shouldn't touch. Matching is by token: any duct, plumbing
    // or refrigerant token excludes first, then any pipe token includes.
    internal static bool EH_IsMechPipeServiceName(string name)
    {
        // A null or empty name is never treated as a mechanical pipe service.
        if (string.IsNullOrEmpty(name)) return false;
        string lower = name.ToLowerInvariant();
        // Matching is by case-insensitive substring, so an excluding token wins even when a pipe
        // token is also present. For example, "Domestic Hot Water" contains "domestic" and returns
        // false, while "Hydronic Supply" has no excluding token and returns true on "hydronic".
        string[] ductTokens =
        {
            "duct", "hvac air", "supply air", "return air", "exhaust",
            "outside air", "sanitary", "waste", "vent ", "storm", "domestic",
            "vrf", "dx-vrf", "dx-(", " acr", "(acr", "refrigerant", "(bacr"
        };
        // The trailing space in "vent " means "vent pipe" is excluded but "ventilation" is not
        // caught by this token.
        foreach (var t in ductTokens) if (lower.Contains(t)) return false;
        string[] pipeTokens =
        {
            "pipe", "piping", "hydronic", "chilled", "condenser",
            "heating hot water", "hot water", "glycol", "steam",
            "low pressure", "medium pressure", "high pressure",
            "process", "compressed air", "natural gas", "diesel",
            "fuel", "tower", "sump", "condensate"
        };
        // The first pipe token found decides, so the order within this list does not change the
        // result.
        foreach (var t in pipeTokens) if (lower.Contains(t)) return true;
        // Fallback: a name carrying a "MECH:" or "MECH " prefix and no identifying word.
        if (lower.StartsWith("mech:") || lower.StartsWith("mech ")) return true;
        return false;
    }

    // ===== CAD floor-plan ingest =====
    // Starts a new ingest session and returns its id and directory.
    private static JObject CadIngestStart()
    {
        // The session is created through the shared static _cadIngest instance, and the response
        // is always ok with the new id and its directory.
        string sid = _cadIngest.CreateSession();
        return new JObject { ["ok"] = true, ["sessionId"] = sid, ["dir"] = _cadIngest.SessionDir(sid) };
    }
}
