/*
 * Serves several hub requests as JObject replies: the Fab Tags Apply action, selecting listed tags
 * in the active view, converting tag presets to and from JSON, and listing and creating sheets.
 * FabTagsApply turns the incoming preset into a FabTagPreset, then branches on its Target.
 * Sleeves, Equipment and PlumbingFixtures are tagged by TagPlacementService inside a transaction
 * opened here. Any other target tags the current selection through FabTagPlacementService. Every
 * reply carries "ok"; failures add an "error" message, and tagging replies are finished by
 * WithLayoutReasons so they share the same layout counts.
 */
using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Architecture;
using Autodesk.Revit.DB.Electrical;
using Autodesk.Revit.DB.Structure;
using Autodesk.Revit.DB.Mechanical;
using Autodesk.Revit.DB.Plumbing;
using Autodesk.Revit.UI;
using Autodesk.Revit.UI.Selection;
using FentaRel.Services;
using FentaRel.Models;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.Linq;

namespace FentaRel.Commands
{
    public partial class FentaRelHubCommand : IExternalCommand
    {
        /// <summary>
        /// The Fab Tags tab's Apply button. Tags every not-yet-tagged fab part
        /// matching the active preset, anchored to the picked parts. For fab parts
        /// a selection is required — no hidden re-pick.
        /// </summary>
        private static JObject FabTagsApply(Document doc, UIDocument uidoc, JObject preset)
        {
            // Failure replies keep the shape {ok:false, error}; the caller reads "ok" before
            // anything else.
            if (doc == null || uidoc == null) return new JObject { ["ok"] = false, ["error"] = "No active document." };
            if (preset == null) return new JObject { ["ok"] = false, ["error"] = "No preset provided." };

            // PresetFromJson supplies a default for every missing or null field, so p.Target is
            // never null below; for example, a preset without "target" becomes "Fabrication" and
            // falls through to the selection branch.
            FabTagPreset p = PresetFromJson(preset);
            View activeView = uidoc.ActiveView;

            // Sleeves aren't solid parts — when this preset targets them, tag the
            // host(s) wherever a sleeve is.
            if (string.Equals(p.Target, "Sleeves", StringComparison.OrdinalIgnoreCase))
            {
                // Any exception, including the InvalidOperationException thrown when Start or
                // Commit fails, becomes an error reply; leaving the using block without a commit
                // rolls the transaction back.
                try
                {
                    using (var tx = new Transaction(doc, "Fab Tags — Tag Sleeves"))
                    {
                        if (tx.Start() != TransactionStatus.Started)
                            throw new InvalidOperationException("Could not start tagging.");

                        // Runs inside the open transaction because activating a type changes the
                        // document; a missing or unloaded family is silently ignored.
                        ActivatePreferredTagSymbol(doc, p);

                        var svc = new Services.TagPlacementService(doc, activeView);
                        // The sleeve path returns here and never looks at the user's selection.
                        int n = svc.TagSleeves(new Models.TagFabSettings { AddLeaders = p.HasLeader });

                        if (tx.Commit() != TransactionStatus.Committed)
                            throw new InvalidOperationException("Tagging was rolled back by Revit.");

                        // chosenType comes from the preset, not from the service: Family "Pipe
                        // Tag" with Type "Size" gives "Pipe Tag : Size", and an empty Type gives
                        // just "Pipe Tag".
                        return WithLayoutReasons(new JObject
                        {
                            ["ok"] = true,
                            ["tagged"] = n,
                            ["nudged"] = svc.LastLayoutResult.Nudged,
                            ["lockedTags"] = svc.LastLayoutResult.LockedTags,
                            ["unresolved"] = svc.LastLayoutResult.UnresolvedTags,
                            ["chosenType"] = p.Family + (string.IsNullOrEmpty(p.Type) ? "" : " : " + p.Type),
                            ["warning"] = svc.LastLayoutResult.Warning,
                        }, svc.LastLayoutResult);
                    }
                }
                catch (Exception ex)
                {
                    return new JObject { ["ok"] = false, ["error"] = ex.Message };
                }
            }

            // Equipment and plumbing fixtures take no host selection — the service
            // tags them in the active view. Branch on the preset's target.
            bool wantsMechEquip = string.Equals(p.Target, "Equipment", StringComparison.OrdinalIgnoreCase);
            // True only for the "PlumbingFixtures" target (case-insensitive); this branch
            // therefore serves exactly two targets.
            bool wantsElecEquip = string.Equals(p.Target, "PlumbingFixtures", StringComparison.OrdinalIgnoreCase);
            if (wantsMechEquip || wantsElecEquip)
            {
                // The transaction name shown in Revit's undo list follows the branch taken.
                string txName = wantsMechEquip ? "Fab Tags — Tag Equipment" : "Fab Tags — Tag Plumbing Fixtures";
                try
                {
                    using (var tx = new Transaction(doc, txName))
                    {
                        if (tx.Start() != TransactionStatus.Started) throw new InvalidOperationException("Could not start tagging.");

                        ActivatePreferredTagSymbol(doc, p);
                        var svc = new TagPlacementService(doc, activeView);
                        var settings = new TagFabSettings { AddLeaders = p.HasLeader };
                        // n is the count of new tags the chosen service method placed in the
                        // active view.
                        int n = wantsMechEquip ? svc.TagEquipment(settings) : svc.TagPlumbingFixtures(settings);
                        if (tx.Commit() != TransactionStatus.Committed) throw new InvalidOperationException("Tagging was rolled back by Revit.");
                        // Unlike the sleeve branch, a zero count with no service warning gets a
                        // generic hint, so the UI never shows a silent empty success.
                        return WithLayoutReasons(new JObject
                        {
                            ["ok"] = true,
                            ["tagged"] = n,
                            ["nudged"] = svc.LastLayoutResult.Nudged,
                            ["lockedTags"] = svc.LastLayoutResult.LockedTags,
                            ["unresolved"] = svc.LastLayoutResult.UnresolvedTags,
                            ["chosenType"] = p.Family + (string.IsNullOrEmpty(p.Type) ? "" : " : " + p.Type),
                            ["warning"] = n == 0 && string.IsNullOrEmpty(svc.LastLayoutResult.Warning)
                                ? "No new tags placed. Check existing tags, loaded tag families, and the active view."
                                : svc.LastLayoutResult.Warning,
                        }, svc.LastLayoutResult);
                    }
                }
                catch (Exception ex)
                {
                    return new JObject { ["ok"] = false, ["error"] = ex.Message };
                }
            }

            // A null Selection or null id set both yield an empty list, so the check below covers
            // every case.
            var selIds = (uidoc.Selection?.GetElementIds())?.ToList() ?? new List<ElementId>();
            // Returns before any service is built, so nothing in the model is touched when nothing
            // is picked.
            if (selIds.Count == 0)
                return new JObject { ["ok"] = false, ["error"] = "Selection is empty — pick fab parts first." };

            try
            {
                // No transaction is opened in this method for this path; the view is passed per
                // call to ApplyPreset along with the picked ids and the preset.
                var svc = new FabTagPlacementService(doc);
                FabTagPlacementService.Result r = svc.ApplyPreset(activeView, selIds, p);
                return WithLayoutReasons(new JObject
                {
                    ["ok"] = true,
                    ["tagged"] = r.Tagged,
                    ["nudged"] = r.Nudged,
                    ["lockedTags"] = r.LockedTags,
                    ["unresolved"] = r.UnresolvedTags,
                    ["chosenType"] = r.ChosenType,
                    ["warning"] = r.Warning,
                }, r);
            }
            catch (Exception ex)
            {
                return new JObject { ["ok"] = false, ["error"] = ex.Message };
            }
        }


        /// <summary>
        /// Adds the layout's carried/left-behind counts and locked-tag reasons to a reply.
        /// </summary>
        private static JObject WithLayoutReasons(JObject reply, FabTagPlacementService.Result layout)
        {
            // A null reply or layout passes through unchanged, so callers can wrap without
            // checking.
            if (reply == null || layout == null) return reply;
            reply["carriedByPart"] = layout.CarriedByPart;
            reply["leftBehind"] = layout.LeftBehind;
            var reasons = new JObject();
            // A null LockedReasons map still produces an empty "lockedReasons" object, so the key
            // is always present whenever a layout was given.
            foreach (var item in layout.LockedReasons ?? new Dictionary<string, int>())
                reasons[item.Key] = item.Value;
            reply["lockedReasons"] = reasons;
            return reply;
        }
        /// <summary>
        /// Selects the listed tags, but only those in the ACTIVE view. Tags in
        /// other views are counted, not hidden, so the user is pointed at the
        /// right view instead of a confusing nothing.
        /// </summary>
        private static JObject SelectTagsInActiveView(UIDocument uidoc, JObject p)
        {
            // Works from the UIDocument alone; the document and active view both come from it.
            if (uidoc == null) return new JObject { ["ok"] = false, ["error"] = "No active document." };
            Document doc = uidoc.Document;
            View view = uidoc.ActiveView;
            var here = new List<ElementId>();
            int elsewhere = 0;
            try
            {
                // A missing or non-array "ids" gives an empty loop; a token that cannot be read as
                // a number throws to the empty catch below, which ends the loop but keeps the ids
                // gathered so far.
                foreach (var tok in (p?["ids"] as JArray ?? new JArray()))
                {
                    // Null, zero and negative ids are skipped without being counted.
                    long raw = tok.Value<long?>() ?? 0;
                    if (raw <= 0) continue;
                    // Ids that no longer exist or are not IndependentTag elements are skipped and
                    // not counted as elsewhere.
                    var t = doc?.GetElement(new ElementId(raw)) as IndependentTag;
                    if (t == null) continue;
                    // With no active view every found tag is counted as elsewhere, so nothing is
                    // selected.
                    if (view != null && t.OwnerViewId == view.Id) here.Add(t.Id);
                    else elsewhere++;
                }
            }
            catch { }

            // When nothing is selectable, the message depends on elsewhere: two tags in other
            // views give "Those 2 tags are in other views…", one gives the singular text, and zero
            // means none of the ids resolved to a tag.
            if (here.Count == 0)
                return new JObject
                {
                    ["ok"] = false,
                    ["otherViews"] = elsewhere,
                    ["error"] = elsewhere > 0
                        ? (elsewhere == 1
                            ? "That tag is in another view. Open its view and select it there."
                            : "Those " + elsewhere + " tags are in other views. Open each view to select them there.")
                        : "Those tags are no longer in the model.",
                };

            try
            {
                // Replaces the whole current selection with only the active-view tags.
                uidoc.Selection.SetElementIds(here);
                // Example: 3 tags here and 1 elsewhere produce "Selected 3 tags in this view. 1
                // more is in other views."
                return new JObject
                {
                    ["ok"] = true,
                    ["selected"] = here.Count,
                    ["otherViews"] = elsewhere,
                    ["info"] = "Selected " + here.Count + (here.Count == 1 ? " tag" : " tags")
                        + " in this view."
                        + (elsewhere > 0 ? " " + elsewhere + " more " + (elsewhere == 1 ? "is" : "are") + " in other views." : ""),
                };
            }
            catch (Exception ex) { return new JObject { ["ok"] = false, ["error"] = ex.Message }; }
        }

        /// <summary>
        /// Activates the preset's chosen tag type if it is loaded.
        /// Non-fatal; any failure is ignored.
        /// </summary>
        internal static void ActivatePreferredTagSymbol(Document doc, FabTagPreset preset)
        {
            // A null preset or a blank family name does nothing.
            if (string.IsNullOrWhiteSpace(preset?.Family)) return;
            try
            {
                // Takes the first FamilySymbol in collector order whose family name matches
                // case-insensitively; an empty preset Type accepts any type of that family, and
                // the category is not checked.
                var sym = new FilteredElementCollector(doc)
                    .OfClass(typeof(FamilySymbol))
                    .Cast<FamilySymbol>()
                    .FirstOrDefault(s => string.Equals(s.FamilyName, preset.Family, StringComparison.OrdinalIgnoreCase)
                        && (string.IsNullOrEmpty(preset.Type)
                            || string.Equals(s.Name, preset.Type, StringComparison.OrdinalIgnoreCase)));
                if (sym == null) return;
                // Activation edits the document, so it needs an open transaction; both callers in
                // this file call it inside one, and any exception is swallowed by the catch.
                if (!sym.IsActive) sym.Activate();
            }
            catch { }
        }

        /// <summary>
        /// Writes each preset field under the key PresetFromJson reads, so a preset survives a
        /// round trip; only a null target becomes "Fabrication" and a null trade becomes "", while
        /// other fields are written as they are.
        /// </summary>
        private static JObject PresetToJson(FabTagPreset p) => new JObject
        {
            ["id"] = p.Id,
            ["name"] = p.Name,
            ["target"] = p.Target ?? "Fabrication",
            ["trade"] = p.Trade ?? "",
            ["service"] = p.Service,
            ["family"] = p.Family,
            ["type"] = p.Type,
            ["anchor"] = p.Anchor,
            ["anchorOffsetIn"] = p.AnchorOffsetIn,
            ["offsetX"] = p.OffsetX,
            ["offsetY"] = p.OffsetY,
            ["hasLeader"] = p.HasLeader,
            ["leaderElbowX"] = p.LeaderElbowX,
            ["leaderElbowY"] = p.LeaderElbowY,
            ["overlapNudge"] = p.OverlapNudge,
            ["autoResize"] = p.AutoResize,
            ["dedupePerRun"] = p.DedupePerRun,
            ["riserUpDownTag"] = p.RiserUpDownTag,
            ["riserTagFamily"] = p.RiserTagFamily,
            ["riserTagType"] = p.RiserTagType,
            ["colorHex"] = p.ColorHex,
            ["tagAtElevationChanges"] = p.TagAtElevationChanges,
            ["tagAtSizeChanges"] = p.TagAtSizeChanges,
            ["tagAtDirectionChanges"] = p.TagAtDirectionChanges,
            ["tagTransitions"] = p.TagTransitions,
            ["tagEveryN"] = p.TagEveryN,
            ["tagOnChangeOnly"] = p.TagOnChangeOnly,
            ["retagAfterFeet"] = p.RetagAfterFeet,
            ["transitionTagFamily"] = p.TransitionTagFamily,
            ["transitionTagType"] = p.TransitionTagType,
            ["rotateToMatchHost"] = p.RotateToMatchHost,
        };

        /// <summary>
        /// Absent keys and explicit JSON nulls both take the default on the right, e.g. no
        /// "anchorOffsetIn" gives 6.0 and no "offsetX" gives 1.5; Service alone stays null when
        /// absent.
        /// </summary>
        private static FabTagPreset PresetFromJson(JObject o) => new FabTagPreset
        {
            Id = (string)o["id"] ?? "",
            Name = (string)o["name"] ?? "Preset",
            // A preset saved before the Target field is a fabrication tag.
            Target = (string)o["target"] ?? "Fabrication",
            Trade = (string)o["trade"] ?? "",
            Service = (int?)o["service"],
            Family = (string)o["family"] ?? "",
            Type = (string)o["type"] ?? "",
            Anchor = (string)o["anchor"] ?? "Above",
            AnchorOffsetIn = (double?)o["anchorOffsetIn"] ?? 6.0,
            OffsetX = (double?)o["offsetX"] ?? 1.5,
            OffsetY = (double?)o["offsetY"] ?? 1.5,
            HasLeader = (bool?)o["hasLeader"] ?? true,
            LeaderElbowX = (double?)o["leaderElbowX"] ?? 0.75,
            LeaderElbowY = (double?)o["leaderElbowY"] ?? 0.75,
            OverlapNudge = (bool?)o["overlapNudge"] ?? true,
            AutoResize = (bool?)o["autoResize"] ?? true,
            DedupePerRun = (bool?)o["dedupePerRun"] ?? true,
            RiserUpDownTag = (bool?)o["riserUpDownTag"] ?? false,
            RiserTagFamily = (string)o["riserTagFamily"] ?? "",
            RiserTagType = (string)o["riserTagType"] ?? "",
            ColorHex = (string)o["colorHex"] ?? "",
            TagAtElevationChanges  = (bool?)o["tagAtElevationChanges"] ?? false,
            TagAtSizeChanges       = (bool?)o["tagAtSizeChanges"] ?? false,
            TagAtDirectionChanges  = (bool?)o["tagAtDirectionChanges"] ?? false,
            TagTransitions         = (bool?)o["tagTransitions"] ?? false,
            TagEveryN              = (int?)o["tagEveryN"] ?? 0,
            TagOnChangeOnly        = (bool?)o["tagOnChangeOnly"] ?? true,
            RetagAfterFeet         = (double?)o["retagAfterFeet"] ?? 0,
            TransitionTagFamily    = (string)o["transitionTagFamily"] ?? "",
            TransitionTagType      = (string)o["transitionTagType"] ?? "",
            // Default ON unless the preset explicitly opts out.
            RotateToMatchHost      = (bool?)o["rotateToMatchHost"] ?? true,
        };
        /// <summary>
        /// Each section is filled in its own try, so a failure while reading one leaves the others,
        /// and the reply always has all three arrays, possibly empty.
        /// </summary>
        private static JObject SheetsLoad(Document doc)
        {
            var sheets = new JArray();
            var views = new JArray();
            var templates = new JArray();
            if (doc == null)
                return new JObject { ["sheets"] = sheets, ["views"] = views, ["templates"] = templates };

            try
            {
                // Sheets are ordered by sheet number with the comparer supplied by
                // SheetRenamePlanner, not by plain string order.
                List<ViewSheet> allSheets = new FilteredElementCollector(doc)
                    .OfClass(typeof(ViewSheet)).Cast<ViewSheet>()
                    .OrderBy(s => s.SheetNumber, FentaRel.Services.Sheets.SheetRenamePlanner.NaturalNumberComparer)
                    .ToList();
                foreach (ViewSheet s in allSheets)
                {
                    int vpCount = 0;
                    // A sheet whose placed views cannot be read reports 0 viewports instead of
                    // dropping the sheet.
                    try { vpCount = s.GetAllPlacedViews()?.Count ?? 0; } catch { }
                    sheets.Add(new JObject
                    {
                        ["id"] = s.UniqueId,
                        ["number"] = s.SheetNumber,
                        ["sheetName"] = s.Name,
                        ["name"] = s.SheetNumber + " — " + s.Name,
                        ["viewports"] = vpCount,
                        ["lastEdit"] = "—",
                    });
                }
            }
            catch { }

            // Ids of views already placed on a sheet, so the placer can list only
            // what's still unplaced.
            var placed = new HashSet<long>();
            try
            {
                foreach (Viewport vp in new FilteredElementCollector(doc).OfClass(typeof(Viewport)).Cast<Viewport>())
                {
                    // Records the view shown by each viewport so the view list below can flag
                    // "placed"; a viewport that fails is skipped alone.
                    try { placed.Add(vp.ViewId.Value); } catch { }
                }
            }
            catch { }

            try
            {
                // Excludes templates and the internal, browser and sheet view types, then orders
                // by view type name and then by view name.
                List<View> allViews = new FilteredElementCollector(doc)
                    .OfClass(typeof(View)).Cast<View>()
                    .Where(v => !v.IsTemplate && v.ViewType != ViewType.Internal && v.ViewType != ViewType.SystemBrowser
                              && v.ViewType != ViewType.ProjectBrowser && v.ViewType != ViewType.DrawingSheet)
                    .OrderBy(v => v.ViewType.ToString()).ThenBy(v => v.Name)
                    .ToList();
                foreach (View v in allViews)
                {
                    // View ids are sent as the integer id in string form, whereas sheets above are
                    // identified by UniqueId.
                    views.Add(new JObject
                    {
                        ["id"] = v.Id.Value.ToString(),
                        ["name"] = v.Name,
                        ["type"] = v.ViewType.ToString(),
                        ["placed"] = placed.Contains(v.Id.Value),
                    });
                }
            }
            catch { }

            try
            {
                // Title block types only, ordered by family name; each becomes a template the user
                // can pick for SheetsNew.
                List<FamilySymbol> titleBlocks = new FilteredElementCollector(doc)
                    .OfCategory(BuiltInCategory.OST_TitleBlocks).WhereElementIsElementType().Cast<FamilySymbol>()
                    .OrderBy(s => s.Family.Name)
                    .ToList();
                foreach (FamilySymbol t in titleBlocks)
                {
                    templates.Add(new JObject
                    {
                        ["id"] = t.Id.Value.ToString(),
                        ["name"] = t.Family.Name + " : " + t.Name,
                    });
                }
            }
            catch { }
            // With no title block loaded, one entry with id "default" is listed; that id fails the
            // TryParse in SheetsNew, so the sheet is created with InvalidElementId as its title
            // block.
            if (templates.Count == 0)
                templates.Add(new JObject { ["id"] = "default", ["name"] = "(no title block loaded)" });

            return new JObject { ["sheets"] = sheets, ["views"] = views, ["templates"] = templates };
        }

        private static JObject SheetsNew(Document doc, JObject p)
        {
            if (doc == null) return new JObject { ["ok"] = false, ["error"] = "No active document." };
            // A null payload leaves number, name and templateId all null, which still creates a
            // sheet with Revit's own number and name.
            string number = (string)p?["number"];
            string name = (string)p?["name"];
            string templateId = (string)p?["templateId"];
            try
            {
                ElementId tb = ElementId.InvalidElementId;
                // A missing or non-numeric templateId keeps InvalidElementId, which makes
                // ViewSheet.Create build a sheet with no title block.
                if (long.TryParse(templateId, out long tid))
                    tb = new ElementId(tid);

                ViewSheet sh;
                using (Transaction tx = new Transaction(doc, "FentaRel — New Sheet"))
                {
                    if (tx.Start() != TransactionStatus.Started)
                        throw new InvalidOperationException("Revit could not start the new sheet transaction.");
                    // Failure handling is set before any change, so warnings raised by Create or
                    // the renames go to the preprocessor, and a rollback clears its failures.
                    tx.SetFailureHandlingOptions(tx.GetFailureHandlingOptions()
                        .SetFailuresPreprocessor(new FentaRel.Services.Sheets.SheetMutationFailurePreprocessor())
                        .SetClearAfterRollback(true)
                        .SetForcedModalHandling(true));
                    sh = ViewSheet.Create(doc, tb);
                    // Empty strings keep the values Revit assigned; an exception from these
                    // setters reaches the outer catch and the uncommitted transaction rolls back.
                    if (!string.IsNullOrEmpty(number)) sh.SheetNumber = number;
                    if (!string.IsNullOrEmpty(name)) sh.Name = name;
                    if (tx.Commit() != TransactionStatus.Committed)
                        throw new InvalidOperationException("Revit did not commit the new sheet transaction.");
                }
                // The new sheet is reported in the same shape SheetsLoad uses, with 0 viewports
                // since nothing is placed on it yet.
                return new JObject
                {
                    ["ok"] = true,
                    ["sheet"] = new JObject
                    {
                        ["id"] = sh.UniqueId,
                        ["number"] = sh.SheetNumber,
                        ["sheetName"] = sh.Name,
                        ["name"] = sh.SheetNumber + " — " + sh.Name,
                        ["viewports"] = 0,
                        ["lastEdit"] = "just now",
                    },
                };
            }
            catch (Exception ex) { return new JObject { ["ok"] = false, ["error"] = ex.Message }; }
        }

    }
}
