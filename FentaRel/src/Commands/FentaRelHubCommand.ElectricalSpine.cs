/*
 * Turns JSON payloads from the hub into electrical routing work and returns JSON results. The
 * circuit import reads a panel with its circuits, the routing settings and an optional conduit
 * spine, then passes them to ElectricalImportService.ImportPanel. That call is either a dry run or
 * runs inside a transaction that has a failure collector attached. The export reads a panel
 * through ElectricalService and returns it in the same panel/circuits shape the import accepts.
 * The spine picker collects points interactively, snaps them to 0°, 45° or 90°, draws them in the
 * active view, and returns them as [x,y,z] arrays, the same shape the import reads from
 * spinePoints and spineStrokes.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Globalization;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using FentaRel.Models;
using FentaRel.Services;
using Newtonsoft.Json.Linq;

namespace FentaRel.Commands
{
    public partial class FentaRelHubCommand : IExternalCommand
    {
        /// <summary>
        /// Starts from ElectricalSettings defaults and overrides a field only when its key is
        /// present and passes the check beside it. A null payload, a missing key or a JSON null
        /// leaves the default in place.
        /// </summary>
        static ElectricalSettings ElectricalSettingsFromPayload(JObject p)
        {
            var s = new ElectricalSettings();
            // The checks differ by key. Trunk height, strut span, max conduits per strut, max
            // strut width and tier spacing must be greater than zero. Spacings, pads and offsets
            // may be zero. For example, trunkHeightFt 0 keeps the default, while
            // conduitToConduitFt 0 is applied.
            if ((double?)p?["trunkHeightFt"] is double th && th > 0)
                s.TrunkHeightFt = th;
            if ((string)p?["conduitTypeName"] is string ct && !string.IsNullOrEmpty(ct))
                s.ConduitTypeName = ct;
            if ((double?)p?["conduitToConduitFt"] is double c2 && c2 >= 0)
                s.Rack.ConduitToConduit = c2;
            if ((double?)p?["strutEndPadFt"] is double pad && pad >= 0)
                s.Rack.StrutEndPad = pad;
            if ((double?)p?["strutSpanFt"] is double span && span > 0)
                s.Rack.StrutSpan = span;
            if ((double?)p?["firstStrutOffsetFt"] is double fso && fso >= 0)
                s.Rack.FirstStrutOffset = fso;
            if ((int?)p?["maxConduitsPerStrut"] is int mc && mc > 0)
                s.Rack.MaxConduitsPerStrut = mc;
            // The boolean keys fall back to the current setting, so only an explicit true or false
            // changes them.
            s.Rack.PlaceStruts = (bool?)p?["placeStruts"] ?? s.Rack.PlaceStruts;
            s.Rack.PlaceClamps = (bool?)p?["placeClamps"] ?? s.Rack.PlaceClamps;
            if ((double?)p?["maxStrutWidthFt"] is double msw && msw > 0)
                s.Rack.MaxStrutWidthFt = msw;
            if ((double?)p?["rackTierVerticalSpacingFt"] is double rtv && rtv > 0)
                s.Rack.RackTierVerticalSpacingFt = rtv;

            // The name is stored even when no preset matches it. ActiveProfile is replaced only
            // when a preset name matches, ignoring case. Otherwise the default profile stays
            // active.
            var profileName = (string)p?["codeProfileName"] ?? "";
            if (!string.IsNullOrEmpty(profileName))
            {
                s.CodeProfileName = profileName;
                var match = CodeProfile.Presets.FirstOrDefault(x =>
                    string.Equals(x.Name, profileName, StringComparison.OrdinalIgnoreCase));
                if (match != null) s.ActiveProfile = match;
            }
            s.BundleByConduitSize = (bool?)p?["bundleByConduitSize"] ?? s.BundleByConduitSize;
            // Any non-empty routingStyle string is accepted as is. It is not checked against known
            // styles here.
            var ds = (string)p?["routingStyle"] ?? "";
            if (!string.IsNullOrEmpty(ds)) s.RoutingStyle = ds;
            s.AutoDetectTrunkZ = (bool?)p?["autoDetectTrunkZ"] ?? s.AutoDetectTrunkZ;
            if ((double?)p?["rackClearanceAboveCeilingFt"] is double rca && rca > 0)
                s.RackClearanceAboveCeilingFt = rca;
            // Stick length and max distance from panel accept zero, unlike the rack clearance,
            // which must be positive.
            if ((double?)p?["conduitStickLengthFt"] is double csl && csl >= 0)
                s.ConduitStickLengthFt = csl;
            if ((double?)p?["maxDistanceFromPanelFt"] is double mdfp && mdfp >= 0)
                s.MaxDistanceFromPanelFt = mdfp;
            return s;
        }

        /// <summary>
        /// Builds an ImportedPanel from payload.panel and settings from the top-level payload, then
        /// parses an optional spine and runs the import. dryRun defaults to true, so the model is
        /// written only when the payload sends dryRun false.
        /// </summary>
        static JObject ElectricalImportXlsxCircuits(global::Autodesk.Revit.DB.Document doc, JObject p)
        {
            if (doc == null)
                return new JObject { ["ok"] = false, ["error"] = "No active document." };

            // panel must be a JSON object. Any other token, or a missing one, returns an error
            // before anything else is read.
            var panel = p?["panel"] as JObject;
            if (panel == null)
                return new JObject { ["ok"] = false, ["error"] = "Provide panel{}." };

            var imported = new global::FentaRel.Services.ElectricalImportService.ImportedPanel
            {
                // Missing text fields become empty strings. Rating stays null when absent rather
                // than becoming zero.
                PanelName = (string)panel["panelName"] ?? "",
                Voltage   = (string)panel["voltage"] ?? "",
                Mounting  = (string)panel["mounting"] ?? "",
                Rating    = (double?)panel["rating"],
            };
            // circuits is optional. Without it the panel is imported with an empty circuit list.
            var cjson = panel["circuits"] as JArray;
            if (cjson != null)
            {
                foreach (JObject c in cjson)
                {
                    imported.Circuits.Add(new global::FentaRel.Services.ElectricalImportService.ImportedCircuit
                    {
                        // Missing circuit values get fixed defaults: number 0, trip 0, poles 1,
                        // per-phase loads 0 and empty size strings.
                        Number      = (int)(c["number"] ?? 0),
                        LoadType    = (string)c["loadType"] ?? "",
                        Serving     = (string)c["serving"] ?? "",
                        Trip        = (double)(c["trip"] ?? 0.0),
                        Poles       = (int)(c["poles"] ?? 1),
                        ConduitSize = (string)c["conduitSize"] ?? "",
                        PhaseSize   = (string)c["phaseSize"] ?? "",
                        NeutralSize = (string)c["neutralSize"] ?? "",
                        LoadA       = (double)(c["loadA"] ?? 0.0),
                        LoadB       = (double)(c["loadB"] ?? 0.0),
                        LoadC       = (double)(c["loadC"] ?? 0.0),
                    });
                }
            }

            var settings = ElectricalSettingsFromPayload(p);
            // Defaults to true when dryRun is absent, so a payload has to opt in to changing the
            // model.
            var dryRun = (bool?)p?["dryRun"] ?? true;

            // A levelId of zero, a negative value or a missing key becomes a null level id for
            // ImportPanel.
            var levelIdVal = (long?)p?["levelId"] ?? 0L;
            var panelLevelId = levelIdVal > 0 ? new ElementId(levelIdVal) : null;

            // The spine comes from spineStrokes first. This is a list of strokes, each an array of
            // [x,y,z] points. spinePoints, a single stroke, is read only when no stroke survives
            // parsing.
            List<List<XYZ>> spineStrokes = null;
            try
            {
                var strokesJ = p?["spineStrokes"] as JArray;
                if (strokesJ != null && strokesJ.Count > 0)
                {
                    spineStrokes = new List<List<XYZ>>();
                    foreach (var jStroke in strokesJ)
                    {
                        var arr = jStroke as JArray;
                        // A stroke with fewer than two entries is skipped before its points are
                        // read.
                        if (arr == null || arr.Count < 2) continue;
                        var stroke = new List<XYZ>();
                        foreach (var jp in arr)
                        {
                            var xyz = jp as JArray;
                            // Points with fewer than three coordinates are dropped. A stroke like
                            // [[0,0,10],[5,0]] is left with one point and is discarded by the
                            // count check below.
                            if (xyz != null && xyz.Count >= 3)
                                stroke.Add(new XYZ((double)xyz[0], (double)xyz[1], (double)xyz[2]));
                        }
                        if (stroke.Count >= 2)
                            spineStrokes.Add(stroke);
                    }
                    // Resets to null when every stroke was discarded, which lets the spinePoints
                    // fallback run.
                    if (spineStrokes.Count == 0) spineStrokes = null;
                }
                if (spineStrokes == null)
                {
                    var spineJ = p?["spinePoints"] as JArray;
                    if (spineJ != null && spineJ.Count >= 2)
                    {
                        var spine = new List<XYZ>();
                        foreach (var jp in spineJ)
                        {
                            var arr = jp as JArray;
                            if (arr != null && arr.Count >= 3)
                                spine.Add(new XYZ((double)arr[0], (double)arr[1], (double)arr[2]));
                        }
                        if (spine.Count >= 2)
                            spineStrokes = new List<List<XYZ>> { spine };
                    }
                }
            }
            catch { spineStrokes = null; }

            var svc = new ElectricalImportService(doc);
            // Defaults to false when populateNativeSchedule is absent.
            var populateNative = (bool?)p?["populateNativeSchedule"] ?? false;

            global::FentaRel.Services.Electrical.RoutingFailurePreprocessor failures = null;
            global::FentaRel.Services.ElectricalImportService.ImportResult result;
            // The dry run calls ImportPanel with its dry-run flag set and opens no transaction.
            if (dryRun)
            {
                result = svc.ImportPanel(imported, settings, true, panelLevelId, spineStrokes, populateNative);
            }
            else
            {
                // A real import runs in one transaction. Everything ImportPanel creates is either
                // committed or rolled back together.
                using (var tx = new Transaction(doc, "Import xlsx Circuits"))
                {
                    tx.Start();
                    // Install the pre-commit failure collector for this transaction.
                    failures = global::FentaRel.Services.Electrical.RoutingFailurePreprocessor.Apply(tx);
                    try
                    {
                        result = svc.ImportPanel(imported, settings, false, panelLevelId, spineStrokes, populateNative);
                        // Rolls back only when the import failed and created no segments. A failed
                        // result that still created segments is committed, keeping the partial
                        // work.
                        if (!result.Ok && result.SegmentsCreated == 0)
                            tx.RollBack();
                        else
                            failures.CommitOrThrow(tx, "the electrical circuit import");
                    }
                    catch (Exception ex)
                    {
                        // Rolls back only if the transaction is still open, so one already
                        // committed or rolled back is not touched again. This path returns the
                        // exception message and no partial result.
                        if (tx.HasStarted() && !tx.HasEnded()) tx.RollBack();
                        return new JObject { ["ok"] = false, ["error"] = ex.Message };
                    }
                }
            }

            // Each circuit outcome is copied field by field, with null strings written as empty
            // strings.
            var outcomes = new JArray();
            foreach (var o in result.Outcomes)
            {
                outcomes.Add(new JObject
                {
                    ["number"]          = o.Number,
                    ["serving"]         = o.Serving ?? "",
                    ["strategy"]        = o.Strategy ?? "",
                    ["targetsResolved"] = o.TargetsResolved,
                    ["segmentsCreated"] = o.SegmentsCreated,
                    ["conduitSize"]     = o.ConduitSize ?? "",
                    ["note"]            = o.Note ?? "",
                });
            }
            // The dry run and the real import return the same shape. droppedByRevit is always
            // reported as 0 here.
            return new JObject
            {
                ["ok"]                 = result.Ok,
                ["panelName"]          = result.PanelName ?? "",
                ["panelMatched"]       = result.PanelMatched,
                ["droppedByRevit"]     = 0,
                ["circuitsProcessed"]  = result.CircuitsProcessed,
                ["circuitsRouted"]     = result.CircuitsRouted,
                ["circuitsSkipped"]    = result.CircuitsSkipped,
                ["segmentsCreated"]    = result.SegmentsCreated,
                ["dryRun"]             = dryRun,
                ["outcomes"]           = outcomes,
                ["conduitIds"]         = new JArray(result.ConduitIds),
                ["error"]              = result.Error ?? "",
            };
        }

        /// <summary>
        /// Returns a panel in the same JSON shape ElectricalImportXlsxCircuits reads from
        /// payload.panel, filled from ElectricalService.ListPanels.
        /// </summary>
        static JObject ElectricalExportPanelData(global::Autodesk.Revit.DB.Document doc, JObject p)
        {
            if (doc == null)
                return new JObject { ["ok"] = false, ["error"] = "No active document." };

            var panelId = (long?)p?["panelId"] ?? 0L;
            // A missing or zero panelId is rejected. Any other value goes to the lookup below.
            if (panelId == 0)
                return new JObject { ["ok"] = false, ["error"] = "Provide panelId." };

            try
            {
                var svc = new ElectricalService(doc);
                var panels = svc.ListPanels();
                // Looks the panel up by matching Id in the full panel list. No match returns an
                // error naming the id.
                var panel = panels.FirstOrDefault(x => x.Id == panelId);
                if (panel == null)
                    return new JObject { ["ok"] = false, ["error"] = $"Panel id {panelId} not in panel list." };

                // Build echo of the imported format: panel-level metadata + circuits[].
                // Where xlsx-only metadata (loadType, conduit/phase/neutral sizes, per-phase loads)
                // doesn't exist in Revit, we leave the cell EMPTY — no guessing, no fabrication.
                var circuitsArr = new JArray();
                foreach (var c in panel.Circuits)
                {
                    circuitsArr.Add(new JObject
                    {
                        ["number"]      = TryParseFirstInt(c.Name) ?? 0,
                        ["loadType"]    = "",   // not stored in Revit
                        ["serving"]     = c.LoadName ?? c.Name ?? "",
                        ["trip"]        = TryParseFirstDouble(c.Rating) ?? 0.0,
                        ["poles"]       = c.SlotsUsed,
                        ["conduitSize"] = c.ConduitSize ?? "",
                        ["phaseSize"]   = c.PhaseSize   ?? "",
                        ["neutralSize"] = c.NeutralSize ?? "",
                        ["loadA"]       = c.LoadVA,             // VA is what Revit stores (Apparent Load)
                        ["loadB"]       = 0.0,                  // per-phase split not represented in single Revit value
                        ["loadC"]       = 0.0,
                    });
                }

                // Mounting is empty and rating is null because this panel data has no values for
                // them.
                return new JObject
                {
                    ["ok"]       = true,
                    ["panelName"]= panel.Name ?? "",
                    ["voltage"]  = panel.Voltage ?? "",
                    ["mounting"] = "",   // not in Revit panel schedule data
                    ["rating"]   = (double?)null,
                    ["circuits"] = circuitsArr,
                };
            }
            catch (Exception ex)
            {
                // Any exception from the service or the lookup becomes an error result rather than
                // escaping the command.
                return new JObject { ["ok"] = false, ["error"] = ex.Message };
            }
        }

        /// <summary>
        /// Returns the first run of digits as an int and ignores any sign, so "Ckt-12A" gives 12. A
        /// digit run too long for int fails TryParse and returns null.
        /// </summary>
        static int? TryParseFirstInt(string s)
        {
            if (string.IsNullOrEmpty(s)) return null;
            var m = System.Text.RegularExpressions.Regex.Match(s, @"\d+");
            return m.Success && int.TryParse(m.Value, out var n) ? n : (int?)null;
        }

        /// <summary>
        /// Matches an optional minus, digits and an optional fraction, parsed with invariant
        /// culture so '.' is the decimal mark. "20.5A" gives 20.5, "1,5" gives 1, and ".5" gives 5
        /// because a digit is required before the point.
        /// </summary>
        static double? TryParseFirstDouble(string s)
        {
            if (string.IsNullOrEmpty(s)) return null;
            var m = System.Text.RegularExpressions.Regex.Match(s, @"-?\d+(?:\.\d+)?");
            return m.Success && double.TryParse(m.Value, NumberStyles.Float, CultureInfo.InvariantCulture, out var d) ? d : (double?)null;
        }

        /// <summary>
        /// Interactive spine picker — sequential PickPoint with ESC to finish.
        /// After picking, we apply ortho-snap and draw the polyline as DetailCurves
        /// on the active view so the user can see the spine.
        /// payload: {orthoSnap?: bool, snapToleranceDeg?: double, strokeIndex?: int (for distinct visuals per stroke)}
        /// Returns: {ok, count, totalFt, points: [[x,y,z], ...], cancelled?: bool}
        /// </summary>
        static JObject ElectricalPickSpine(global::Autodesk.Revit.UI.UIDocument uidoc, JObject payload)
        {
            if (uidoc == null)
                return new JObject { ["ok"] = false, ["error"] = "No active document." };
            var doc = uidoc.Document;
            if (doc == null)
                return new JObject { ["ok"] = false, ["error"] = "No active document." };

            // Defaults that hold when payload keys are absent: ortho-snap on, 12° tolerance, and
            // no stroke index.
            bool orthoSnap = true;
            double tolDeg = 12.0;
            int strokeIndex = -1;   // -1 = no stroke index, shared marker value
            // Keys are read in order, so a malformed value stops reading there. For example, a bad
            // snapToleranceDeg keeps a valid orthoSnap but leaves strokeIndex at -1.
            try
            {
                if (payload != null)
                {
                    if (payload["orthoSnap"] != null) orthoSnap = (bool)payload["orthoSnap"];
                    if (payload["snapToleranceDeg"] != null) tolDeg = (double)payload["snapToleranceDeg"];
                    if (payload["strokeIndex"] != null) strokeIndex = (int)payload["strokeIndex"];
                }
            }
            catch { /* ignore malformed payload — defaults apply */ }

            // A non-negative stroke index is appended to the Mark value, so strokeIndex 2 tags its
            // visuals with the suffix _2, while -1 uses the bare value.
            string vizMarkerValue = strokeIndex >= 0
                ? $"FF_ELEC_SPINE_VIS_{strokeIndex}"
                : $"FF_ELEC_SPINE_VIS";

            var pts = new List<XYZ>();
            int captureCount = 0;
            try
            {
                // Keeps asking for points until the pick is cancelled. Every returned point is
                // kept in pick order.
                while (true)
                {
                    XYZ p;
                    try
                    {
                        // The first prompt says whether ortho-snap is on. Later prompts show how
                        // many points are captured so far.
                        p = uidoc.Selection.PickPoint(captureCount == 0
                            ? (orthoSnap
                                ? "Click points to draw the conduit spine path · ortho-snap ON · ESC to finish"
                                : "Click points to draw the conduit spine path (ESC to finish)")
                            : $"Pick next point — {captureCount} point(s) captured · ESC to finish");
                    }
                    catch (global::Autodesk.Revit.Exceptions.OperationCanceledException)
                    {
                        break; // user pressed ESC or right-clicked → done
                    }
                    // A null point also ends picking, the same as a cancel.
                    if (p == null) break;
                    pts.Add(p);
                    captureCount++;
                }
            }
            catch (Exception ex)
            {
                // Any other pick failure discards the points already picked and returns an error
                // with an empty points array.
                return new JObject { ["ok"] = false, ["error"] = ex.Message, ["points"] = new JArray() };
            }

            // With fewer than two points nothing is snapped or drawn. The result is still ok but
            // marked cancelled, and a single picked point is not returned.
            if (pts.Count < 2)
            {
                return new JObject
                {
                    ["ok"] = true,
                    ["count"] = pts.Count,
                    ["totalFt"] = 0,
                    ["points"] = new JArray(),
                    ["cancelled"] = true,
                    ["note"] = pts.Count == 0 ? "Cancelled — no points picked." : "Need at least 2 points to draw a spine. Try again.",
                };
            }

            // Ortho-snap: for each consecutive pair, if the segment is within tolDeg of
            // horizontal, vertical or 45°, snap the END point onto that direction.
            int snappedSegs = 0;
            // Snapping works only in the XY plane and keeps each point's Z. It compares each point
            // with the already-snapped previous point, so corrections carry forward. For example,
            // prev (0,0) and cur (10,1) give an angle of about 5.7°, so cur becomes (10,0).
            if (orthoSnap)
            {
                double tolRad = tolDeg * Math.PI / 180.0;
                for (int i = 1; i < pts.Count; i++)
                {
                    var prev = pts[i - 1];
                    var cur = pts[i];
                    double dx = cur.X - prev.X;
                    double dy = cur.Y - prev.Y;
                    double r = Math.Sqrt(dx * dx + dy * dy);
                    // Pairs with the same XY, such as a purely vertical pick, have no plan
                    // direction and are left alone.
                    if (r < 1e-9) continue;
                    double angleFromXAxis = Math.Atan2(Math.Abs(dy), Math.Abs(dx)); // 0 horiz, π/2 vert
                    double nearestHoriz = angleFromXAxis;
                    double nearestVert  = Math.PI/2.0 - angleFromXAxis;
                    double nearestDiag  = Math.Abs(angleFromXAxis - Math.PI/4.0);
                    // Horizontal is tried first, then vertical, then 45°. With a tolerance above
                    // 22.5° the ranges overlap, and the earlier choice wins.
                    if (nearestHoriz <= tolRad && nearestHoriz <= nearestVert)
                    {
                        // Snap to horizontal: keep X, set Y to prev.Y
                        pts[i] = new XYZ(cur.X, prev.Y, cur.Z);
                        snappedSegs++;
                    }
                    else if (nearestVert <= tolRad)
                    {
                        // Snap to vertical: keep Y, set X to prev.X
                        pts[i] = new XYZ(prev.X, cur.Y, cur.Z);
                        snappedSegs++;
                    }
                    else if (nearestDiag <= tolRad)
                    {
                        // Snap to 45° diagonal
                        double sgnX = Math.Sign(dx), sgnY = Math.Sign(dy);
                        // Projects the move onto the diagonal with the same signs. For example,
                        // prev (0,0) and cur (10,9) is about 42°, so step = (10+9)/2 = 9.5 and the
                        // point becomes (9.5,9.5).
                        double step = (dx * sgnX + dy * sgnY) / 2.0;
                        pts[i] = new XYZ(prev.X + sgnX * step, prev.Y + sgnY * step, cur.Z);
                        snappedSegs++;
                    }
                }
            }

            // SERIALIZE final pts to return path
            var jPoints = new JArray();
            // Coordinates are rounded to 6 decimals for output only. totalFt below uses the
            // unrounded points.
            foreach (var p in pts)
                jPoints.Add(new JArray(Math.Round(p.X,6), Math.Round(p.Y,6), Math.Round(p.Z,6)));

            // DRAW VISUALIZATION in the ACTIVE VIEW:
            //  (a) orange DetailCurve polyline through the final points
            //  (b) orange square marker at every vertex (the picks)
            //  (c) length labels at segment midpoints
            // All tagged with the same vizMarkerValue in the Mark parameter.
            int curvesDone = 0, markersDone = 0, labelsDone = 0;
            try
            {
                // Drawing runs in its own transaction, separate from any import. Its failures are
                // caught below so the picked points are still returned.
                using (var t = new Transaction(doc, "FentaRel — Spine visualization"))
                {
                    t.Start();
                    var fho = t.GetFailureHandlingOptions();
                    fho.SetForcedModalHandling(false);
                    t.SetFailureHandlingOptions(fho);

                    // With no active view the transaction commits empty, and all drawn counts stay
                    // at 0.
                    var view = uidoc.ActiveView;
                    if (view != null)
                    {
                        // Shared orange visual style — for segments and square markers
                        var orange = new Autodesk.Revit.DB.Color(255, 80, 0);
                        var orangeWide = new OverrideGraphicSettings();
                        // Each override setter is guarded on its own, so a rejected color or
                        // weight still lets the curve be drawn.
                        try { orangeWide.SetProjectionLineColor(orange); } catch { }
                        try { orangeWide.SetProjectionLineWeight(6); } catch { }

                        // (a) Polyline segments
                        for (int i = 0; i < pts.Count - 1; i++)
                        {
                            try
                            {
                                var a = pts[i];
                                var b = pts[i + 1];
                                // Near-zero segments, such as a repeated click, are skipped
                                // because they would not make a valid bound line.
                                if (a.DistanceTo(b) < 0.001) continue;
                                var line = Line.CreateBound(a, b);
                                var dc = doc.Create.NewDetailCurve(view, line);
                                if (dc != null)
                                {
                                    try { 
                                        // Every curve, marker side and label gets the same Mark
                                        // value, so all visuals of one stroke share one tag.
                                        var p = dc.get_Parameter(BuiltInParameter.ALL_MODEL_MARK);
                                        if (p != null && !p.IsReadOnly) p.Set(vizMarkerValue);
                                    } catch { }
                                    try { view.SetElementOverrides(dc.Id, orangeWide); } catch { }
                                    curvesDone++;
                                }
                            }
                            catch { }
                        }

                        // (b) SQUARE MARKERS — orange-outlined squares, each a rectangle of 4 DetailCurves.
                        //   Z matches picked Z so they sit ON the routing plane.
                        double sidePx = Math.Max(1, view.Scale) / 96.0;
                        // The half side scales with the view: 1/96 ft per unit of view scale. At
                        // scale 96 it is 1.0 ft, giving a 2 ft square. At scale 48 the 0.5 ft
                        // result is raised to the 0.75 ft minimum.
                        double squareHalfSide = Math.Max(0.75, sidePx * 1.0); // at least 0.75' half-side = 1.5' total square

                        var markerStyle = new OverrideGraphicSettings();
                        try { markerStyle.SetProjectionLineColor(orange); } catch { }
                        try { markerStyle.SetProjectionLineWeight(7); } catch { }

                        for (int i = 0; i < pts.Count; i++)
                        {
                            try
                            {
                                var c = pts[i];
                                double half = squareHalfSide;
                                // 4 corners of the square — horizontal in X-Y plane at z = c.Z
                                var corner1 = new XYZ(c.X - half, c.Y - half, c.Z);
                                var corner2 = new XYZ(c.X + half, c.Y - half, c.Z);
                                var corner3 = new XYZ(c.X + half, c.Y + half, c.Z);
                                var corner4 = new XYZ(c.X - half, c.Y + half, c.Z);
                                var sides = new[]
                                {
                                    Line.CreateBound(corner1, corner2),
                                    Line.CreateBound(corner2, corner3),
                                    Line.CreateBound(corner3, corner4),
                                    Line.CreateBound(corner4, corner1),
                                };
                                foreach (var s in sides)
                                {
                                    try
                                    {
                                        var dc = doc.Create.NewDetailCurve(view, s);
                                        if (dc != null)
                                        {
                                            try {
                                                var mp = dc.get_Parameter(BuiltInParameter.ALL_MODEL_MARK);
                                                if (mp != null && !mp.IsReadOnly) mp.Set(vizMarkerValue);
                                            } catch { }
                                            try { view.SetElementOverrides(dc.Id, markerStyle); } catch { }
                                        }
                                    }
                                    catch { }
                                }
                                // Counts the vertex once its four sides were attempted, even if
                                // some sides failed to draw.
                                markersDone++;
                            }
                            catch { }
                        }

                        // (c) Length labels at each segment midpoint, as TextNotes.
                        //     Label text e.g. "12'-5\"" formatted in feet and inches.
                        TextNoteType labelType = null;
                        try
                        {
                            // Uses the first text note type found in the document. If none exists,
                            // no labels are drawn and labelsDone stays 0.
                            labelType = new FilteredElementCollector(doc).OfClass(typeof(TextNoteType)).Cast<TextNoteType>().FirstOrDefault();
                        }
                        catch { }
                        if (labelType != null)
                        {
                            for (int i = 0; i < pts.Count - 1; i++)
                            {
                                try
                                {
                                    var a = pts[i];
                                    var b = pts[i + 1];
                                    double segLen = a.DistanceTo(b);
                                    // Segments under 1 ft get no label, but they are still drawn
                                    // as curves.
                                    if (segLen < 1.0) continue;                    // skip segments under 1 ft
                                    var midpoint = (a + b) * 0.5;
                                    // Format length as F'-I"
                                    int totFt = (int)segLen;
                                    // Inches are rounded, and 12 carries into feet. For example,
                                    // 12.45 ft gives 12'-5", and 7.97 ft gives 11.64 in, rounded
                                    // to 12, so the label is 8'.
                                    int totIn = (int)Math.Round((segLen - totFt) * 12.0);
                                    if (totIn >= 12) { totFt += 1; totIn = 0; }
                                    string label = totIn > 0 ? $"{totFt}'-{totIn}\"" : $"{totFt}'";
                                    var tn = TextNote.Create(doc, view.Id, midpoint, label, labelType.Id);
                                    if (tn != null)
                                    {
                                        try {
                                            var mp = tn.get_Parameter(BuiltInParameter.ALL_MODEL_MARK);
                                            if (mp != null && !mp.IsReadOnly) mp.Set(vizMarkerValue);
                                        } catch { }
                                        labelsDone++;
                                    }
                                }
                                catch { }
                            }
                        }
                    }
                    // Commits only after every drawing step. An exception that escapes before this
                    // leaves the transaction uncommitted when it is disposed, so it rolls back.
                    t.Commit();
                }
            }
            catch { /* visualization failures don't abort the routing — silent fallback */ }

            // Compute total path length
            double totalLen = 0;
            // The total sums 3D distances between the snapped points, so Z differences between
            // picks add length. It is rounded to 2 decimals.
            for (int i = 0; i < pts.Count - 1; i++) totalLen += pts[i].DistanceTo(pts[i+1]);

            return new JObject
            {
                ["ok"] = true,
                ["count"] = pts.Count,
                ["totalFt"] = Math.Round(totalLen, 2),
                ["points"] = jPoints,
                ["cancelled"] = false,
                ["curvesDrawn"] = curvesDone,
                ["markersDrawn"] = markersDone,
                ["labelsDrawn"] = labelsDone,
                ["orthoSnap"] = orthoSnap,
                ["snappedSegs"] = snappedSegs,
            };
        }
    }
}
