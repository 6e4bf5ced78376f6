/*
 * Handlers that turn the pane's JSON requests for project standards and project analysis into JSON
 * replies, each with "ok" and, on failure, "error" in place of a thrown exception. Standards live
 * as one JSON string in ProjectStandardsStorage: load returns it raw, save overwrites it inside a
 * transaction, and ProjectStandardsSettingsFor turns it into typed settings with defaults. The
 * wall clearance check keeps its result in static fields stamped with the document's session
 * token, and highlight-plan only runs against a result from the same document. Highlighting
 * records the view and element ids it coloured so that clearing can undo it later. The damper scan
 * likewise keeps its crossings with a document token, and place-dampers picks from that list by
 * the indexes the scan returned.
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
        // ================= PROJECT STANDARDS =================

        private static JObject ProjectStandardsLoadAction(Document doc)
        {
            if (doc == null) return new JObject { ["ok"] = false, ["error"] = "No active document." };
            string json = ProjectStandardsStorage.Read(doc);
            JToken standards;
            // Blank storage gives an empty object, and unparseable stored text also falls back to
            // an empty object, so loading does not fail on bad stored data.
            try { standards = string.IsNullOrWhiteSpace(json) ? new JObject() : JToken.Parse(json); }
            catch { standards = new JObject(); }
            // "saved" only reflects whether Read returned non-null, so a blank or unparseable
            // stored string still reports true while "standards" comes back empty.
            return new JObject { ["ok"] = true, ["saved"] = json != null, ["standards"] = standards };
        }

        private static JObject ProjectStandardsSaveAction(Document doc, JObject p)
        {
            if (doc == null) return new JObject { ["ok"] = false, ["error"] = "No active document." };
            try
            {
                // Accepts either { "standards": { ... } } or the standards object itself as the
                // payload; if "standards" is present but not an object, the whole payload is
                // saved, and a null payload saves an empty object.
                var standards = (p?["standards"] as JObject) ?? p ?? new JObject();
                using (var t = new Transaction(doc, "FentaRel — Save Project Standards"))
                {
                    t.Start();
                    // The write changes the document, so it must sit inside a started transaction;
                    // the JSON is stored compact, without indentation.
                    ProjectStandardsStorage.Write(doc, standards.ToString(Newtonsoft.Json.Formatting.None));
                    t.Commit();
                }
                return new JObject { ["ok"] = true };
            }
            catch (Exception ex)
            {
                return new JObject { ["ok"] = false, ["error"] = ex.Message };
            }
        }

        // The saved standards (the object project-standards/save stores), else the defaults.
        private static Models.ProjectStandardsSettings ProjectStandardsSettingsFor(Document doc)
        {
            Models.ProjectStandardsSettings settings = null;
            try
            {
                string json = ProjectStandardsStorage.Read(doc);
                // Blank storage leaves settings null here, and a parse or conversion failure is
                // swallowed by the empty catch, so both cases end in the defaults below.
                if (!string.IsNullOrWhiteSpace(json)) settings = JToken.Parse(json).ToObject<Models.ProjectStandardsSettings>();
            }
            catch { }
            settings = settings ?? Models.ProjectStandardsSettings.CreateDefault();
            // Normalize runs on the defaults as well as on parsed settings, so callers always get
            // normalized values.
            settings.Normalize();
            return settings;
        }

        /// <summary>
        /// Checks MEP clearance to walls (and, with a service clearance, equipment access) in the
        /// chosen scope, with the request's values over the project standards; keeps the result
        /// for highlight-plan.
        /// </summary>
        private static JObject ProjectStandardsCheckWallClearance(UIDocument uidoc, Document doc, JObject p)
        {
            if (uidoc == null || doc == null) return new JObject { ["ok"] = false, ["error"] = "No active document." };
            try
            {
                var standards = ProjectStandardsSettingsFor(doc);
                // Hyphens and underscores are stripped and the match ignores case, so
                // "active-view", "active_view" and "ActiveView" all parse to the same CheckScope.
                string scopeText = ((string)p?["scope"] ?? "").Replace("-", "").Replace("_", "");
                if (!Enum.TryParse(scopeText, true, out ClearanceCheckService.CheckScope scope))
                    scope = uidoc.Selection.GetElementIds().Count > 0 ? ClearanceCheckService.CheckScope.Selection : ClearanceCheckService.CheckScope.ActiveView;
                // A request value overrides the project standard only when present; for example,
                // clearanceInches 6 checks at 6 inches whatever MinWallClearanceInches holds, and
                // an absent key uses the standard. A value that cannot cast to a number throws and
                // ends in the error reply.
                double clearance = (double?)p?["clearanceInches"] ?? standards.MinWallClearanceInches;
                bool linked = (bool?)p?["includeLinkedWalls"] ?? standards.IncludeLinkedWalls;
                double serviceAccess = (double?)p?["serviceAccessInches"] ?? standards.MinServiceClearanceInches;
                var svc = new ClearanceCheckService(uidoc);
                var result = svc.CheckWallClearance(scope, clearance, linked, serviceAccess);
                // A failed check returns here before the kept fields are touched, so an earlier
                // successful result stays available to highlight-plan.
                if (!result.Ok) return new JObject { ["ok"] = false, ["error"] = result.Error ?? result.Message ?? "The clearance check failed." };
                _lastClearance = result;
                // The session token ties the kept result to this document; highlight-plan compares
                // it and refuses a result from another open model.
                _lastClearanceDoc = DocumentSessionIdentity.GetToken(doc);
                _lastClearanceAt = DateTime.Now;
                // Selecting the offending elements follows the request's "select" flag, or the
                // AutoSelectViolations standard when the flag is absent.
                if ((bool?)p?["select"] ?? standards.AutoSelectViolations) svc.SelectViolations(result.AllViolations);
                return new JObject
                {
                    ["ok"] = true,
                    ["message"] = result.Message ?? "",
                    ["scope"] = scope.ToString(),
                    ["checked"] = result.Checked,
                    ["violations"] = result.Violations,
                    ["tooClose"] = result.TooCloseCount,
                    ["penetrationsExcluded"] = result.PenetrationExcludedCount,
                    ["overWall"] = result.OverWallCount,
                    ["serviceAccess"] = result.ServiceAccessCount,
                    ["requiredInches"] = result.RequiredInches,
                    ["serviceAccessInches"] = result.ServiceAccessInches,
                    ["includeLinkedWalls"] = result.IncludeLinkedWalls,
                    ["equipmentChecked"] = result.EquipmentChecked,
                    ["equipmentTotal"] = result.EquipmentTotal,
                    ["capped"] = result.Capped,
                    ["timeCapped"] = result.TimeCapped,
                    ["top"] = JArray.FromObject(result.TopViolations)
                };
            }
            catch (Exception ex)
            {
                return new JObject { ["ok"] = false, ["error"] = ex.Message };
            }
        }

        /// <summary>
        /// Colours the kept check's offending elements by violation type in the active view, after
        /// clearing an earlier highlight.
        /// </summary>
        private static JObject ProjectStandardsHighlightPlan(UIDocument uidoc, Document doc, JObject p)
        {
            if (uidoc == null || doc == null) return new JObject { ["ok"] = false, ["error"] = "No active document." };
            // Requires a kept clearance result whose token matches this document's current token.
            if (_lastClearance == null || _lastClearanceDoc != DocumentSessionIdentity.GetToken(doc))
                return new JObject { ["ok"] = false, ["error"] = "Run the wall clearance check in this model first." };
            var view = doc.ActiveView;
            if (view == null || view.IsTemplate) return new JObject { ["ok"] = false, ["error"] = "Open a view to highlight in." };
            try
            {
                var svc = new ClearanceCheckService(uidoc);
                int colored;
                using (var t = new Transaction(doc, "FentaRel — Highlight Clearance"))
                {
                    t.Start();
                    // The earlier highlight, possibly drawn in another view, is removed in the
                    // same transaction as the new colouring.
                    ClearClearanceHighlight(doc, svc);
                    colored = svc.ColorViolations(view, _lastClearance.AllViolations);
                    t.Commit();
                }
                _lastClearanceViewId = view.Id.Value;
                // Every violation's element id is recorded, not only the count ColorViolations
                // reports, so a later clear resets overrides on all of them in the recorded view.
                foreach (var v in _lastClearance.AllViolations) _lastColoredIds.Add(v.ElementId);
                return new JObject { ["ok"] = true, ["colored"] = colored, ["viewId"] = view.Id.Value, ["viewName"] = view.Name };
            }
            catch (Exception ex)
            {
                return new JObject { ["ok"] = false, ["error"] = ex.Message };
            }
        }

        /// <summary>Removes the clearance highlight from the view it was drawn in.</summary>
        private static JObject ProjectStandardsClearHighlight(UIDocument uidoc, Document doc, JObject p)
        {
            if (uidoc == null || doc == null) return new JObject { ["ok"] = false, ["error"] = "No active document." };
            try
            {
                int cleared;
                using (var t = new Transaction(doc, "FentaRel — Clear Clearance Highlight"))
                {
                    t.Start();
                    // Needs no kept check result: with no recorded view nothing is cleared, the
                    // reply reports 0, and the transaction still commits.
                    cleared = ClearClearanceHighlight(doc, new ClearanceCheckService(uidoc));
                    t.Commit();
                }
                return new JObject { ["ok"] = true, ["cleared"] = cleared };
            }
            catch (Exception ex)
            {
                return new JObject { ["ok"] = false, ["error"] = ex.Message };
            }
        }

        // Clears the kept highlight (inside the caller's transaction) and forgets it.
        private static int ClearClearanceHighlight(Document doc, ClearanceCheckService svc)
        {
            // A positive id marks a recorded highlight, and -1 is the cleared state; if that view
            // no longer exists, GetElement gives null and nothing is cleared.
            var view = _lastClearanceViewId > 0 ? doc.GetElement(new ElementId(_lastClearanceViewId)) as View : null;
            // ToList copies the ids before the set is emptied on the next line.
            int cleared = view == null ? 0 : svc.ClearColors(new List<View> { view }, _lastColoredIds.ToList());
            // The ids and view are forgotten even when the view could not be found, so a stale
            // highlight record is never retried.
            _lastColoredIds.Clear();
            _lastClearanceViewId = -1;
            return cleared;
        }

        // ================= PROJECT ANALYSIS =================

        static List<DamperPlacementService.RatedCrossing> _lastDamperCrossings;
        static string _lastDamperCrossingsDoc;

        private static JObject ProjectAnalysisListFloors(Document doc)
        {
            if (doc == null) return new JObject { ["ok"] = false, ["error"] = "No active document." };
            try
            {
                return new JObject { ["ok"] = true, ["floors"] = JArray.FromObject(new ProjectAnalysisService(doc).ListFloors()) };
            }
            catch (Exception ex)
            {
                return new JObject { ["ok"] = false, ["error"] = ex.Message };
            }
        }

        private static JObject ProjectAnalysisLoadFloor(Document doc, JObject p)
        {
            if (doc == null) return new JObject { ["ok"] = false, ["error"] = "No active document." };
            long? levelId = (long?)p?["levelId"];
            if (levelId == null) return new JObject { ["ok"] = false, ["error"] = "Choose a floor." };
            try
            {
                // Linked models are included unless the request sets includeLinks to false.
                var analysis = new ProjectAnalysisService(doc).Analyze(new ElementId(levelId.Value), (bool?)p?["includeLinks"] ?? true);
                return new JObject { ["ok"] = true, ["analysis"] = JObject.FromObject(analysis) };
            }
            catch (Exception ex)
            {
                return new JObject { ["ok"] = false, ["error"] = ex.Message };
            }
        }

        private static JObject ProjectAnalysisListDampers(Document doc)
        {
            if (doc == null) return new JObject { ["ok"] = false, ["error"] = "No active document." };
            try
            {
                return new JObject { ["ok"] = true, ["products"] = JArray.FromObject(new DamperPlacementService(doc).ListProducts()) };
            }
            catch (Exception ex)
            {
                return new JObject { ["ok"] = false, ["error"] = ex.Message };
            }
        }

        /// <summary>
        /// Finds the duct crossings of rated walls and floors in a floor's Z band and keeps them for
        /// place-dampers.
        /// </summary>
        private static JObject ProjectAnalysisScanCrossings(Document doc, JObject p)
        {
            if (doc == null) return new JObject { ["ok"] = false, ["error"] = "No active document." };
            try
            {
                // A missing bound is open, so without minZFt and maxZFt the Z band takes in every
                // height.
                double minZ = (double?)p?["minZFt"] ?? double.NegativeInfinity;
                double maxZ = (double?)p?["maxZFt"] ?? double.PositiveInfinity;
                var svc = new DamperPlacementService(doc);
                var crossings = new List<DamperPlacementService.RatedCrossing>();
                // Wall crossings go first and floor crossings after them, both on by default; a
                // row's "index" is its position in this combined list.
                if ((bool?)p?["walls"] ?? true) crossings.AddRange(svc.ScanWallCrossings(minZ, maxZ));
                if ((bool?)p?["floors"] ?? true) crossings.AddRange(svc.ScanFloorCrossings(minZ, maxZ));
                // The kept list is replaced on each scan, even by an empty one when both walls and
                // floors are turned off.
                _lastDamperCrossings = crossings;
                _lastDamperCrossingsDoc = DocumentSessionIdentity.GetToken(doc);
                var rows = new JArray(crossings.Select((c, i) => new JObject
                {
                    ["index"] = i, ["mepId"] = c.MepId, ["mepCategory"] = c.MepCategory, ["systemName"] = c.SystemName,
                    ["hostId"] = c.HostId, ["hostIsWall"] = c.HostIsWall, ["hostIsLinked"] = c.HostIsLinked,
                    ["hostTypeName"] = c.HostTypeName, ["linkName"] = c.LinkName, ["ratingCode"] = c.RatingCode,
                    ["ratingHours"] = c.RatingHours, ["damperType"] = c.DamperType,
                    ["point"] = c.Point == null ? null : new JArray(c.Point.X, c.Point.Y, c.Point.Z),
                    ["widthFt"] = c.WidthFt, ["heightFt"] = c.HeightFt, ["diameterFt"] = c.DiameterFt,
                    ["hasExistingDamper"] = c.HasExistingDamper
                }));
                return new JObject { ["ok"] = true, ["count"] = crossings.Count, ["crossings"] = rows };
            }
            catch (Exception ex)
            {
                return new JObject { ["ok"] = false, ["error"] = ex.Message };
            }
        }

        /// <summary>
        /// Places dampers at the scanned crossings (all, or the listed indexes), with the product
        /// chosen per damper type by its display name.
        /// </summary>
        private static JObject ProjectAnalysisPlaceDampers(UIDocument uidoc, Document doc, JObject p)
        {
            if (doc == null) return new JObject { ["ok"] = false, ["error"] = "No active document." };
            if (_lastDamperCrossings == null || _lastDamperCrossingsDoc != DocumentSessionIdentity.GetToken(doc))
                return new JObject { ["ok"] = false, ["error"] = "Scan the crossings in this model first." };
            try
            {
                var svc = new DamperPlacementService(doc);
                var products = svc.ListProducts();
                var byType = new Dictionary<string, DamperPlacementService.DamperProduct>(StringComparer.OrdinalIgnoreCase);
                foreach (var choice in (p?["products"] as JObject)?.Properties() ?? Enumerable.Empty<JProperty>())
                {
                    // The chosen display name must equal a product's Display exactly, case
                    // included; an unknown name is dropped, leaving that damper type without a
                    // product.
                    var product = products.FirstOrDefault(x => x.Display == (string)choice.Value);
                    // Keys compare without regard to case, so "Fire" and "fire" both land in one
                    // entry and the later property wins.
                    if (product != null) byType[choice.Name] = product;
                }
                // Without an "indexes" array every scanned crossing is placed; an empty array
                // places none. Non-integer entries throw and end in the error reply.
                var indexes = (p?["indexes"] as JArray)?.Select(t => (int)t).ToList();
                var chosen = indexes == null ? _lastDamperCrossings
                    : indexes.Where(i => i >= 0 && i < _lastDamperCrossings.Count).Select(i => _lastDamperCrossings[i]).ToList();
                // The level comes from the request's levelId, else from the active plan view's
                // level, else InvalidElementId when the active view is not a plan.
                ElementId levelId = (long?)p?["levelId"] is long l ? new ElementId(l) : (uidoc?.ActiveView as ViewPlan)?.GenLevel?.Id ?? ElementId.InvalidElementId;
                DamperPlacementService.PlaceResult result;
                using (var t = new Transaction(doc, "FentaRel — Place Dampers"))
                {
                    t.Start();
                    // All placements share one transaction, so they commit together or the whole
                    // placement rolls back on an exception.
                    result = svc.PlaceDampers(chosen, byType, levelId);
                    t.Commit();
                }
                return new JObject
                {
                    ["ok"] = true,
                    ["placed"] = result.Placed.Count,
                    ["skippedExisting"] = result.SkippedExisting,
                    ["skippedNoProduct"] = result.SkippedNoProduct,
                    ["byType"] = JObject.FromObject(result.ByType),
                    ["warnings"] = new JArray(result.Warnings)
                };
            }
            catch (Exception ex)
            {
                return new JObject { ["ok"] = false, ["error"] = ex.Message };
            }
        }
    }
}
