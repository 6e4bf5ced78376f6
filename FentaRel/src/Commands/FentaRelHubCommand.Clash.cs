/*
 * Serves the clash page of the hub command: it keeps a per-document list of registered Navisworks
 * geometry exports, runs MEP clash detection, moves the view to a chosen clash and drives a
 * ghost-preview resolver session. ClashRun is the only writer of the shared static state:
 * _lastClashReport, _lastClashDocument, _lastClashReportId, _lastClashClearanceFeet,
 * _lastClashRunAt and _lastClashLabel. ClashLoad, ClashZoom and ClashResolverAction read that
 * state and refuse to act when the open document or the report id no longer matches it. Clashes
 * are addressed by ids of the form "c" plus their index in report.Clashes. The running resolver
 * session is held in _clashResolver, and ClearClashResolver disposes it before any new run, zoom
 * or session.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Windows;
using System.Windows.Interop;
using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Structure;
using Autodesk.Revit.UI;
using Forms = System.Windows.Forms;
using Autodesk.Revit.UI.Selection;
using Microsoft.Win32;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using FentaRel.UI;

using FentaRel.Models;
using FentaRel.Services;
using FentaRel.Services.Clash;

namespace FentaRel.Commands
{
    public partial class FentaRelHubCommand : IExternalCommand
    {
        /// <summary>
        /// Builds the export panel's full state: the registered sources, whether linking and its
        /// dialog are available, the paths already linked and the Navisworks preparation status.
        /// The add, remove, frame and trade handlers all end by returning this, so each change
        /// answers with a complete, fresh list.
        /// </summary>
        private static JObject ClashNwdList(Document doc)
        {
            if (doc == null)
                return new JObject { ["ok"] = false, ["error"] = "No document open." };
            return new JObject
            {
                ["ok"] = true,
                ["sources"] = NwdClashSources.ToJson(doc),
                ["linkSupported"] = CoordinationModelLink.IsSupported,
                ["linkDialogSupported"] = CoordinationModelUi.SupportsDialog(App.SharedUIApp),
                ["linkedPaths"] = new JArray(CoordinationModelLink.LinkedSourcePaths(doc)),
                ["preparation"] = CurrentNavisPreparation(doc)
            };
        }

        /// <summary>
        /// A path in the payload takes precedence; without one, a multi-select file dialog is
        /// shown. Each file is handled on its own, so a bad or empty file is reported but does not
        /// block the others.
        /// </summary>
        private static JObject ClashNwdAdd(Document doc, JObject payload)
        {
            if (doc == null)
                return new JObject { ["ok"] = false, ["error"] = "No document open." };

            var paths = new List<string>();
            var given = (string)payload?["path"];
            if (!string.IsNullOrWhiteSpace(given))
                paths.Add(given);
            else
            {
                // Cancelling the dialog returns a cancelled flag instead of an error, which lets
                // the page tell a user cancel apart from a failure.
                using (var dlg = new Forms.OpenFileDialog())
                {
                    dlg.Title = "Register a Navisworks geometry export";
                    dlg.Filter = "FentaRel clash export (*.ffclash)|*.ffclash";
                    dlg.CheckFileExists = true;
                    dlg.Multiselect = true;
                    if (dlg.ShowDialog() != Forms.DialogResult.OK)
                        return new JObject { ["ok"] = false, ["cancelled"] = true };
                    paths.AddRange(dlg.FileNames);
                }
            }

            var problems = new List<string>();
            foreach (var one in paths)
            {
                try
                {
                    var header = FfClashFile.ReadHeader(one);
                    // A file whose header reports zero items is refused. For example, picking
                    // a.ffclash with items and an empty b.ffclash registers a and adds the message
                    // "Not registered: b.ffclash (empty)".
                    if (header.ItemCount == 0)
                    {
                        problems.Add(Path.GetFileName(one) + " (empty)");
                        continue;
                    }
                    NwdClashSources.Add(doc, one);
                }
                catch (Exception ex)
                {
                    // A header that cannot be read, or a failed registration, is recorded by file
                    // name and exception text rather than stopping the loop.
                    problems.Add(Path.GetFileName(one) + " (" + ex.Message + ")");
                }
            }

            // The result is the refreshed list even when some files failed; the failures appear
            // only in "message".
            var result = ClashNwdList(doc);
            if (problems.Count > 0)
                result["message"] = "Not registered: " + string.Join("; ", problems);
            return result;
        }

        /// <summary>
        /// Starts a background job that reads the model list from a .nwd or .nwc file with a
        /// five-minute limit, and replies at once with only the job id; the models themselves come
        /// from that job, not from this reply.
        /// </summary>
        private static JObject ClashNwdModels(Document doc, JObject payload)
        {
            if (doc == null)
                return new JObject { ["ok"] = false, ["error"] = "Open a Revit project first." };
            try
            {
                var path = (string)payload?["nwd"];
                if (string.IsNullOrWhiteSpace(path))
                {
                    using var dialog = new Forms.OpenFileDialog();
                    dialog.Title = "Choose a saved Navisworks model for new clash checks";
                    dialog.Filter = "Navisworks models (*.nwd;*.nwc)|*.nwd;*.nwc";
                    dialog.CheckFileExists = true;
                    if (dialog.ShowDialog() != Forms.DialogResult.OK)
                        return new JObject { ["ok"] = false, ["cancelled"] = true };
                    path = dialog.FileName;
                }
                // The lambda captures the chosen path, while the progress and cancellation
                // arguments are supplied by NavisModelJobs when the job runs.
                var jobId = NavisModelJobs.Start((progress, cancellation) =>
                    FentaRel.Services.Clash.NwdExporter.ReadModels(
                        path, progress, TimeSpan.FromMinutes(5), cancellation));
                return new JObject { ["ok"] = true, ["jobId"] = jobId };
            }
            catch (Exception ex)
            {
                return new JObject { ["ok"] = false, ["error"] = "The model list could not be read: " + ex.Message };
            }
        }

        /// <summary>
        /// A blank path is not an error: nothing is removed and the current list is returned as it
        /// is.
        /// </summary>
        private static JObject ClashNwdRemove(Document doc, JObject payload)
        {
            if (doc == null)
                return new JObject { ["ok"] = false, ["error"] = "No document open." };
            var path = (string)payload?["path"];
            if (!string.IsNullOrWhiteSpace(path))
                NwdClashSources.Remove(doc, path);
            return ClashNwdList(doc);
        }

        private static JObject ClashNwdSetFrame(Document doc, JObject payload)
        {
            if (doc == null)
                return new JObject { ["ok"] = false, ["error"] = "No document open." };
            var path = (string)payload?["path"];
            var frame = (string)payload?["frame"];
            if (string.IsNullOrWhiteSpace(path))
                return new JObject { ["ok"] = false, ["error"] = "path is required." };
            // The frame value is passed on as given, even when null or blank. A false result means
            // the path is not registered for this document.
            if (!NwdClashSources.SetFrame(doc, path, frame))
                return new JObject { ["ok"] = false, ["error"] = "That export is not registered for this document." };
            return ClashNwdList(doc);
        }

        private static JObject ClashNwdSetTrades(Document doc, JObject payload)
        {
            if (doc == null)
                return new JObject { ["ok"] = false, ["error"] = "No document open." };
            var path = (string)payload?["path"];
            if (string.IsNullOrWhiteSpace(path))
                return new JObject { ["ok"] = false, ["error"] = "path is required." };
            // Blank entries are dropped, and a missing or non-array "trades" value becomes an
            // empty list rather than an error.
            var trades = (payload?["trades"] as JArray)?.Select(t => (string)t)
                .Where(s => !string.IsNullOrWhiteSpace(s)).ToList() ?? new List<string>();
            if (!NwdClashSources.SetTrades(doc, path, trades))
                return new JObject { ["ok"] = false, ["error"] = "That export is not registered for this document." };
            return ClashNwdList(doc);
        }

        private static JObject ClashNwdExport(Document doc, JObject payload)
        {
            // Export requests go through the same entry point as the Navisworks model preparation.
            return BeginNavisModels(doc, payload);
        }

        /// <summary>
        /// The clash page's opening state: the kept report of this model, in the shape ClashRun
        /// answers, or no runs when this model has none.
        /// </summary>
        private static JObject ClashLoad(Document doc)
        {
            if (doc == null)
                return new JObject { ["ok"] = false, ["error"] = "No document open." };
            // A kept report is shown only when it belongs to the document that is open now and has
            // an id; otherwise the page opens with no runs.
            var report = _lastClashReport;
            if (report == null || _lastClashReportId == null
                || !DocumentSessionIdentity.SameOpenDocument(_lastClashDocument, doc))
                return new JObject { ["ok"] = true, ["runs"] = new JArray(), ["clashes"] = new JArray() };
            var age = DateTime.Now - _lastClashRunAt;
            // Age text: under one minute gives "just now"; under an hour truncates the minutes, so
            // 12.7 minutes reads "12 min ago"; anything older shows the run time in the short "g"
            // date-time format.
            string when = age.TotalMinutes < 1 ? "just now"
                : age.TotalHours < 1 ? (int)age.TotalMinutes + " min ago"
                : _lastClashRunAt.ToString("g");
            return new JObject
            {
                ["ok"] = true,
                ["found"] = report.Clashes.Count,
                ["runs"] = new JArray { new JObject { ["id"] = "r-last", ["name"] = _lastClashLabel, ["when"] = when, ["total"] = report.Clashes.Count, ["resolved"] = report.Clashes.Count(c => c.IsResolved) } },
                ["clashes"] = ClashesAsJson(report),
                ["reportId"] = _lastClashReportId,
                ["warnings"] = new JArray(report.Warnings ?? new List<string>())
            };
        }

        /// <summary>
        /// Any preview or review session is ended first so that none keeps pointing at the report
        /// this run replaces. Each optional payload part is parsed in its own try block, so a
        /// malformed value falls back to its default and does not stop the run.
        /// </summary>
        private static JObject ClashRun(Document doc, JObject payload)
        {
            CloseClashReview();
            ClearClashResolver();
            if (doc == null)
                return new JObject { ["ok"] = false, ["error"] = "No document open." };

            var filter = FentaRel.Models.ClashLevelFilter.All();
            var levelLabel = "All levels";
            try
            {
                // Non-numeric level ids are skipped. When ids remain, the filter is built from
                // those levels and the label lists their names; otherwise the filter stays at all
                // levels.
                var levelIds = payload?["levelIds"] as JArray;
                if (levelIds != null && levelIds.Count > 0)
                {
                    var ids = levelIds.Select(t => (long?)t).Where(v => v.HasValue)
                        .Select(v => new ElementId(v.Value)).ToList();
                    if (ids.Count > 0)
                    {
                        filter = FentaRel.Models.ClashLevelFilter.FromLevels(doc, ids, 20.0);
                        if (filter.IsEnabled && filter.LevelNames.Count > 0)
                            levelLabel = string.Join(", ", filter.LevelNames);
                    }
                }
            }
            catch { }

            // The clearance arrives in inches and is stored in feet, with negatives clamped to
            // zero: 6 in gives 0.5 ft and -3 in gives 0. A value that cannot be cast leaves it at
            // 0.
            double clearanceFeet = 0;
            try
            {
                var token = payload?["clearanceInches"];
                if (token != null && token.Type != JTokenType.Null)
                    clearanceFeet = Math.Max(0, (double)token / 12.0);
            }
            catch { }

            // Null means no link category restriction was given. The label then reads "all
            // categories"; otherwise it joins the names with "/".
            List<string> linkCats = null;
            try
            {
                var arr = payload?["linkCategories"] as JArray;
                if (arr != null && arr.Count > 0)
                    linkCats = arr.Select(t => (string)t)
                                  .Where(s => !string.IsNullOrWhiteSpace(s))
                                  .ToList();
            }
            catch { }

            var label = linkCats == null || linkCats.Count == 0
                ? "all categories"
                : string.Join("/", linkCats);

            // A drawn section limits the check to the MEP elements inside it.
            IList<Element> scopedElements = null;
            // With a drawn section, only MEP elements whose bounding box overlaps it take part.
            // Any missing coordinate leaves that side open, so a bounds object holding only minX
            // limits the X axis from one side.
            try
            {
                var bounds = payload?["bounds"] as JObject;
                if (bounds != null)
                {
                    var minX = ((double?)bounds["minX"]) ?? double.MinValue;
                    var minY = ((double?)bounds["minY"]) ?? double.MinValue;
                    var maxX = ((double?)bounds["maxX"]) ?? double.MaxValue;
                    var maxY = ((double?)bounds["maxY"]) ?? double.MaxValue;
                    double? bandBottom = null;
                    double? bandTop = null;
                    try
                    {
                        // The vertical band comes from the first valid level id only. When it
                        // cannot be resolved, no height limit is applied.
                        var firstLevel = (payload?["levelIds"] as JArray)?
                            .Select(t => (long?)t).FirstOrDefault(v => v.HasValue);
                        if (firstLevel.HasValue
                            && TryResolveLevelBand(doc, new ElementId(firstLevel.Value),
                                out double bottom, out double top, out _))
                        {
                            bandBottom = bottom;
                            bandTop = top;
                        }
                    }
                    catch { }

                    var mepFilter = new ElementMulticategoryFilter(new List<BuiltInCategory>
                    {
                        BuiltInCategory.OST_DuctCurves,
                        BuiltInCategory.OST_PipeCurves,
                        BuiltInCategory.OST_FlexDuctCurves,
                        BuiltInCategory.OST_FlexPipeCurves,
                        BuiltInCategory.OST_Conduit,
                        BuiltInCategory.OST_CableTray,
                        BuiltInCategory.OST_FabricationDuctwork,
                        BuiltInCategory.OST_FabricationPipework,
                        BuiltInCategory.OST_FabricationContainment
                    });
                    var inside = new List<Element>();
                    // Only element instances in the listed MEP categories are tested. Elements
                    // without a bounding box in the model are skipped, and partial overlap in X
                    // and Y is enough to include an element.
                    foreach (var element in new FilteredElementCollector(doc)
                        .WhereElementIsNotElementType().WherePasses(mepFilter))
                    {
                        BoundingBoxXYZ box = null;
                        try { box = element.get_BoundingBox(null); } catch { }
                        if (box == null || box.Max.X < minX || box.Min.X > maxX
                            || box.Max.Y < minY || box.Min.Y > maxY)
                            continue;
                        // The band is widened by 0.5 ft above and below. With a band from 10 to
                        // 22, a box spanning 21.8 to 23 is kept, while one starting at 22.6 is
                        // dropped because 22.6 > 22.5.
                        if (bandBottom.HasValue
                            && (box.Max.Z < bandBottom.Value - 0.5 || box.Min.Z > bandTop.Value + 0.5))
                            continue;
                        inside.Add(element);
                    }
                    // A section that encloses no MEP elements still produces an empty list, not
                    // null, and the label records the count.
                    scopedElements = inside;
                    label += $" · section ({inside.Count} MEP)";
                }
            }
            catch { scopedElements = null; }

            ClashReport report;
            try
            {
                var service = new ClashService(doc);
                // Progress from detection is forwarded to the pane as percentage, phase and
                // detail.
                report = service.DetectClashes(scopedElements,
                    new Action<int, string, string>((pct, phase, detail) =>
                        FentaRel.UI.FentaRelPane.ReportProgress(pct, phase, detail)),
                    null, filter, clearanceFeet, linkCats);
            }
            catch (Exception ex) { return new JObject { ["ok"] = false, ["error"] = ex.Message }; }

            // Each run gets a new id, so report ids the page still holds from earlier runs are
            // rejected by ClashZoom and by resolver start.
            _lastClashReport = report;
            _lastClashDocument = doc;
            _lastClashReportId = Guid.NewGuid().ToString("N");
            _lastClashClearanceFeet = clearanceFeet;
            _lastClashRunAt = DateTime.Now;
            var locationText = filter.IsEnabled ? levelLabel + " · " + label : label;
            // The run name carries the level and location text only when categories or a level
            // filter were given.
            _lastClashLabel = (linkCats != null && linkCats.Count > 0) || filter.IsEnabled
                ? "MEP × " + locationText
                : "MEP × Linked structure";
            return new JObject
            {
                ["ok"] = true,
                ["found"] = report.Clashes.Count,
                ["runs"] = new JArray { new JObject { ["id"] = "r-last", ["name"] = _lastClashLabel, ["when"] = "just now", ["total"] = report.Clashes.Count, ["resolved"] = report.Clashes.Count(c => c.IsResolved) } },
                ["clashes"] = ClashesAsJson(report),
                ["reportId"] = _lastClashReportId,
                ["warnings"] = new JArray(report.Warnings ?? new List<string>())
            };
        }

        // Zoom to a clash: frame the pair's live geometry and select its host element.
        private static JObject ClashZoom(UIDocument uidoc, string id, string reportId = null)
        {
            // Moves the view to one clash of the current report. A null reportId skips the id
            // comparison, but the document and the presence of a stored report are still checked.
            if (uidoc == null || string.IsNullOrEmpty(id)) return new JObject { ["ok"] = false };
            var doc = uidoc.Document;
            if (doc == null) return new JObject { ["ok"] = false };
            if (!DocumentSessionIdentity.SameOpenDocument(_lastClashDocument, doc)
                || _lastClashReportId == null
                || (reportId != null && reportId != _lastClashReportId))
            {
                return new JObject
                {
                    ["ok"] = false,
                    ["error"] = "The model or report changed. Run analysis again."
                };
            }
            ClashResult pair = null;
            // Ids are matched case-insensitively here, so "c3" and "C3" both resolve to
            // Clashes[3]; an out-of-range index gives ok false.
            if (_lastClashReport != null && id.StartsWith("c", StringComparison.OrdinalIgnoreCase)
                && int.TryParse(id.Substring(1), out int ci)
                && ci >= 0 && ci < _lastClashReport.Clashes.Count)
                pair = _lastClashReport.Clashes[ci];
            if (pair == null) return new JObject { ["ok"] = false };

            // An open ghost preview is ended before navigating, so its marker and preview do not
            // stay at the previous clash.
            ClearClashResolver();
            View3D view = null;
            string viewWarning = null;
            ClashNavigation target = null;
            try
            {
                // The view mode comes from the floating review window when it is open, and is
                // "floor" otherwise.
                target = NavigateClash(uidoc, pair, id,
                    _floatingClashReview?.ViewMode ?? "floor", null);
                view = target.View;
                viewWarning = target.Warning;
            }
            catch (Exception ex)
            {
                viewWarning = "Navigator view: " + ex.Message;
            }

            if (view != null)
            {
                // If the view cannot be activated it is treated as absent, so the code falls back
                // to ShowElements below and skips the preview framing.
                try { uidoc.ActiveView = view; }
                catch (Exception ex)
                {
                    // A warning from navigation takes precedence over the activation failure.
                    viewWarning = viewWarning ?? "Activate view: " + ex.Message;
                    view = null;
                }
            }

            var selectionIds = new List<ElementId>();
            // Only the host element is selected; a missing or invalid host id leaves the selection
            // unchanged.
            if (pair.HostElementId != null && pair.HostElementId != ElementId.InvalidElementId)
                selectionIds.Add(pair.HostElementId);
            if (selectionIds.Count > 0)
            {
                try { uidoc.Selection.SetElementIds(selectionIds); } catch { }
                if (view == null) { try { uidoc.ShowElements(selectionIds); } catch { } }
            }
            // The clash is marked visited even when navigation produced no view.
            pair.IsVisited = true;
            if (target?.Bounds != null && view != null)
            {
                // Framing needs both the navigation bounds and an active view; the 5.0 value is
                // passed through to FramePreview as given.
                try { ClashResolverSession.FramePreview(uidoc, target.Bounds, 5.0); }
                catch { }
            }

            return new JObject {
                ["ok"] = true,
                ["viewId"] = view?.Id?.Value ?? -1,
                ["viewName"] = view?.Name ?? "",
                ["viewMode"] = _floatingClashReview?.ViewMode ?? "floor",
                ["viewLabel"] = target?.Label ?? "",
                ["warning"] = viewWarning
            };
        }

        /// <summary>
        /// Disposes the preview session, drops the reference and clears the location marker. When
        /// no session exists, only the marker is cleared.
        /// </summary>
        private static void ClearClashResolver()
        {
            _clashResolver?.Dispose();
            _clashResolver = null;
            ClearClashLocationMarker();
        }

        /// <summary>
        /// Dispatches every resolver action from the page. A session that no longer matches this
        /// document or report is dropped first, so the checks below see it as ended. Any exception
        /// becomes a reply carrying its message.
        /// </summary>
        private static JObject ClashResolverAction(UIDocument uidoc, string action, JObject payload)
        {
            try
            {
                if (_clashResolver != null && !_clashResolver.Matches(uidoc, _lastClashReport))
                    ClearClashResolver();

                if (action == "clash/resolver/state")
                    return ClashResolverReply(true, null, _clashResolver == null);

                var sessionId = (string)payload?["sessionId"];
                if (action == "clash/resolver/cancel")
                {
                    // Cancel ends the session only when the ids match, but it always answers ok so
                    // the page can close its preview.
                    if (_clashResolver != null && sessionId == _clashResolver.Id)
                        ClearClashResolver();
                    return ClashResolverReply(true, null, false);
                }

                if (uidoc?.Document == null)
                    return ClashResolverReply(false, "Open a model to review clash solutions.", false);

                if (action == "clash/resolver/start")
                {
                    // Start requires an exact match between the payload report id and the stored
                    // one, so a missing reportId is refused.
                    if (!DocumentSessionIdentity.SameOpenDocument(_lastClashDocument, uidoc.Document)
                        || _lastClashReportId == null
                        || (string)payload?["reportId"] != _lastClashReportId)
                    {
                        return ClashResolverReply(false, "The model or clash report changed. Run analysis again before reviewing a solution.", false);
                    }

                    var clashId = (string)payload?["id"];
                    int ordinal;
                    // Here the "c" prefix is compared ordinally, so only lowercase ids are
                    // accepted.
                    if (_lastClashReport == null || string.IsNullOrEmpty(clashId)
                        || !clashId.StartsWith("c", StringComparison.Ordinal)
                        || !int.TryParse(clashId.Substring(1), out ordinal)
                        || ordinal < 0 || ordinal >= _lastClashReport.Clashes.Count)
                    {
                        return ClashResolverReply(false, "This clash is no longer in the current report. Run analysis again.", false);
                    }

                    ClearClashResolver();
                    // The candidate index defaults to 0 when the payload does not give one.
                    var session = new ClashResolverSession(uidoc, _lastClashReport,
                        _lastClashReport.Clashes[ordinal], clashId,
                        _lastClashClearanceFeet,
                        ((int?)payload?["initialCandidateIndex"]) ?? 0);
                    try
                    {
                        var mode = _floatingClashReview?.ViewMode ?? "floor";
                        var navigation = NavigateClash(uidoc, _lastClashReport.Clashes[ordinal], clashId, mode,
                            session.PreviewBounds);
                        // Close-up mode gets no context frame; other modes frame the session with
                        // the navigation bounds.
                        session.SetContextFrame(mode == "closeup" ? null : navigation.Bounds);
                        _clashResolver = session;
                        session.Start();
                        return ClashResolverReply(true, null, false);
                    }
                    catch
                    {
                        // If navigation or Start fails, the half-built session is disposed and the
                        // marker cleared before the exception reaches the outer catch.
                        session.Dispose();
                        _clashResolver = null;
                        ClearClashLocationMarker();
                        throw;
                    }
                }

                // Step and accept actions need the running session's id, so a page still holding
                // an older session id gets a clear refusal.
                if (_clashResolver == null || sessionId != _clashResolver.Id)
                    return ClashResolverReply(false, "This ghost preview has ended. Select a solution again.", false);

                switch (action)
                {
                    case "clash/resolver/next":
                        _clashResolver.Step(1);
                        break;
                    case "clash/resolver/back":
                        _clashResolver.Step(-1);
                        break;
                    case "clash/resolver/accept":
                        // The snapshot of the host is taken before Accept changes the model, then
                        // classified afterwards, and its outcome is added to the reply under
                        // "info".
                        var acceptFollowUp = TagFollowUp.Snapshot(uidoc.Document,
                            new[] { _clashResolver.HostElementId }, "Clash accept");
                        _clashResolver.Accept();
                        // The session ends after accepting, and the third reply value tells the
                        // page that no preview remains.
                        ClearClashResolver();
                        var accepted = ClashResolverReply(true, null, true);
                        acceptFollowUp.Classify(uidoc.Document).AddTo(accepted, "info");
                        return accepted;
                    default:
                        return ClashResolverReply(false, "Unknown solution action.", false);
                }
                return ClashResolverReply(true, null, false);
            }
            catch (Exception ex)
            {
                return ClashResolverReply(false, ex.Message, false);
            }
        }

        /// <summary>
        /// Returns the per-user navigator 3D view, creating it when needed, and fits its section
        /// box to the clash inside one transaction. A new view gets Fine detail, Shading and the
        /// navigator's hidden categories. When SafeSectionBox gives null, the view's existing box
        /// is left alone.
        /// </summary>
        private static Autodesk.Revit.DB.View3D EnsureClashNavigatorView(
            Autodesk.Revit.DB.Document doc, Autodesk.Revit.DB.BoundingBoxXYZ desiredBox)
        {
            var viewName = ClashNavigatorViewNames.ForAutodeskId(ClashNavigatorViewName,
                doc.Application.LoginUserId);
            Autodesk.Revit.DB.View3D view;
            var box = SafeSectionBox(desiredBox);
            using var transaction = new Autodesk.Revit.DB.Transaction(doc, viewName);
            try
            {
                transaction.Start();
                var created = false;
                view = FentaRel.Services.ClashNavigatorViews
                    .GetOrCreate(doc, ClashNavigatorViewName, out created);
                if (created)
                {
                    // Style settings are attempted one by one, so one refused setting does not
                    // stop the rest.
                    try { view.DetailLevel = Autodesk.Revit.DB.ViewDetailLevel.Fine; } catch { }
                    try { view.DisplayStyle = Autodesk.Revit.DB.DisplayStyle.Shading; } catch { }
                    ApplyNavigatorVisibility(doc, view);
                }

                // Every click deliberately refits the dedicated view to the
                // clash, including one created earlier with an older box.
                if (box != null && view != null)
                {
                    try
                    {
                        view.SetSectionBox(box);
                        view.IsSectionBoxActive = true;
                    }
                    catch { }
                }

                // A commit that does not end in Committed is raised as an error, so callers never
                // receive a view whose changes were not saved.
                var status = transaction.Commit();
                if (status != Autodesk.Revit.DB.TransactionStatus.Committed)
                    throw new System.InvalidOperationException("Revit could not save the navigator view.");
            }
            catch
            {
                // The rollback runs only for a transaction that is still open, and the original
                // exception is rethrown in every case.
                if (transaction.HasStarted() && !transaction.HasEnded())
                {
                    try { transaction.RollBack(); }
                    catch { }
                }
                throw;
            }
            return view;
        }

        /// <summary>
        /// Hides each navigator category in the given view. It changes the view, so like every
        /// Revit model change it needs an open transaction, here the one in
        /// EnsureClashNavigatorView. Categories that are absent from the document or cannot be
        /// hidden in this view are skipped, and a failure on one category does not stop the others.
        /// </summary>
        internal static void ApplyNavigatorVisibility(Autodesk.Revit.DB.Document doc, Autodesk.Revit.DB.View3D view)
        {
            if (doc == null || view == null) return;
            foreach (var categoryId in NavigatorHiddenCategories)
            {
                try
                {
                    var category = Autodesk.Revit.DB.Category.GetCategory(doc, categoryId);
                    if (category == null || !category.get_AllowsVisibilityControl(view)) continue;

                    // Create the category override only when this category is not
                    // already hidden.
                    if (!view.GetCategoryHidden(category.Id))
                        view.SetCategoryHidden(category.Id, true);
                }
                catch { }
            }
        }
    }
}
