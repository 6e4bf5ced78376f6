/*
 * Serves the hub's schedule, hanger-takeoff and parameter-sync pages, and every handler returns a
 * JObject for the web client. Loading lists the built-in presets and the model's schedules with
 * their field counts, and creation turns a preset or a custom field list into a new schedule
 * inside one transaction. Cleanup deletes schedules that have no fields, using the same zero-field
 * test that loading reports as "broken". The two hanger handlers rebuild the takeoff from the
 * model on each call, and export writes one section of it as CSV through a save dialog. The
 * parameter-sync profiles are read from a JSON file in the user data folder, and the defaults are
 * written there when that file is missing or unusable.
 */
using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Electrical;
using Autodesk.Revit.DB.Mechanical;
using Autodesk.Revit.UI;
using Microsoft.Web.WebView2.Core;
using Microsoft.Win32;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System.IO;

using Autodesk.Revit.UI.Events;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using System.Windows;
using System.Windows.Interop;
using RevitClipboard = System.Windows.Clipboard;
using WF = System.Windows.Forms;
using WpfApp = System.Windows.Application;

namespace FentaRel.Commands {
    public partial class FentaRelHubCommand : IExternalCommand
    {
        /// <summary>The schedule presets plus every existing (non-template) schedule with its field count.</summary>
        private static JObject SchedulesLoad(Document doc) {
            // Presets come from the static SchedulePresets list, and each category is sent as its
            // enum name.
            var presets = new JArray();
            foreach (var pre in SchedulePresets)
                presets.Add(new JObject { ["id"] = pre.Id, ["name"] = pre.Name, ["icon"] = pre.Icon, ["category"] = pre.Category.ToString(),
                    ["description"] = pre.Description, ["fields"] = new JArray(pre.Fields) });

            // With a null document this array stays empty, so the page still receives the presets.
            var existing = new JArray();
            if (doc != null) {
                IList<ViewSchedule> schedules = new List<ViewSchedule>();
                try {
                    // Each property read is wrapped in its own try. A schedule that throws is
                    // filtered out or sorted as an empty name instead of aborting the list, and if
                    // the collector itself throws the list stays empty.
                    schedules = new FilteredElementCollector(doc).OfClass(typeof(ViewSchedule)).Cast<ViewSchedule>()
                        .Where(s => { try { return !s.IsTemplate && !s.IsTitleblockRevisionSchedule; } catch { return false; } })
                        .OrderBy(s => { try { return s.Name; } catch { return ""; } })
                        .ToList();
                } catch { }
                foreach (var v in schedules) {
                    // These defaults let a schedule whose reads fail still appear, as "?" with 0
                    // fields, and therefore flagged broken.
                    string id = ""; string name = "?"; int rows = 0;
                    try { id = v.Id.Value.ToString(); } catch { }
                    try { name = v.Name; } catch { }
                    // "rows" holds the number of scheduled fields, not table rows. A schedule with
                    // zero fields is marked broken, which is the same test SchedulesCleanupBroken
                    // uses to pick what it deletes.
                    try { rows = v.Definition?.GetFieldCount() ?? 0; } catch { }
                    existing.Add(new JObject { ["id"] = id, ["name"] = name, ["rows"] = rows, ["broken"] = rows == 0 });
                }
            }
            return new JObject { ["presets"] = presets, ["existing"] = existing };
        }

        /// <summary>
        /// Take off solid catalog hangers without placing or modifying any Revit elements and return
        /// the takeoff JSON with an ok flag.
        /// </summary>
        private static JObject SolidHangerTakeoff(Document doc) {
            try {
                // Build only reads the model, and the ok flag is added to the returned takeoff
                // object itself.
                var takeoff = FentaRel.Services.Hangers.SolidHangerTakeoff.Build(doc);
                takeoff["ok"] = true;
                return takeoff;
            }
            catch (Autodesk.Revit.Exceptions.RegenerationFailedException) { throw; }
            catch (Exception ex) { return new JObject { ["ok"] = false, ["error"] = ex.Message }; }
        }

        /// <summary>Export either the purchasing report or the rod cut list without closing FentaRel.</summary>
        private static JObject ExportSolidHangerTakeoff(Document doc, JObject payload) {
            try {
                // A section of "rods" selects the rod cut list. Any other value, null included,
                // selects purchasing for the dialog title, the file name and the count key.
                var section = (string)payload?["section"];
                var takeoff = FentaRel.Services.Hangers.SolidHangerTakeoff.Build(doc);
                var csv = FentaRel.Services.Hangers.SolidHangerTakeoffCsv.Export(takeoff, section);
                // The dialog starts at a fixed drive root when that directory exists. Otherwise a
                // null InitialDirectory leaves the dialog's own default.
                using (var dialog = new WF.SaveFileDialog {
                    Title = section == "rods" ? "Export hanger rod cut list" : "Export hanger purchasing quantities",
                    Filter = "CSV files (*.csv)|*.csv",
                    DefaultExt = "csv", AddExtension = true, OverwritePrompt = true,
                    FileName = section == "rods" ? "FentaRel-Hanger-Rod-Cuts.csv" : "FentaRel-Hanger-Purchasing.csv",
                    InitialDirectory = Directory.Exists("O:\\") ? "O:\\" : null
                }) {
                    // Cancelling is reported as ok with a cancelled flag rather than as an error,
                    // even though the takeoff and CSV were already built.
                    if (dialog.ShowDialog() != WF.DialogResult.OK) return new JObject { ["ok"] = true, ["cancelled"] = true };
                    // UTF8Encoding(true) writes a byte-order mark, which spreadsheet tools use to
                    // detect UTF-8 text.
                    File.WriteAllText(dialog.FileName, csv, new UTF8Encoding(true));
                    // The count is the length of the takeoff array for the chosen section, and 0
                    // when that key is missing or not an array.
                    return new JObject { ["ok"] = true, ["path"] = dialog.FileName, ["count"] = (takeoff[section == "rods" ? "rodCuts" : "purchasing"] as JArray)?.Count ?? 0 };
                }
            }
            catch (Autodesk.Revit.Exceptions.RegenerationFailedException) { throw; }
            catch (Exception ex) { return new JObject { ["ok"] = false, ["error"] = ex.Message }; }
        }

        private static JObject SchedulesCreate(Document doc, JObject p) {
            if (doc == null) return new JObject { ["ok"] = false, ["error"] = "No active document." };
            // A non-empty presetId takes precedence, and any name, category or fields in the
            // payload are then ignored.
            var presetId = (string)p?["presetId"];
            // The solid-hangers preset is refused here and the user is pointed to the takeoff
            // page.
            if (string.Equals(presetId, "solid-hangers", StringComparison.Ordinal))
                return new JObject { ["ok"] = false, ["error"] = "Open Hanger Takeoff and Purchasing in FentaRel. Solid hanger reports use hidden model records and no longer add a native parameter-heavy schedule." };

            string name; BuiltInCategory cat; string[] fields;
            if (!string.IsNullOrEmpty(presetId)) {
                // Preset ids are matched exactly and case-sensitively.
                var pre = SchedulePresets.FirstOrDefault(x => x.Id == presetId);
                if (pre == null) return new JObject { ["ok"] = false, ["error"] = "Unknown preset." };
                name = pre.Name; cat = pre.Category; fields = pre.Fields;
            } else {
                // Without a preset, the payload supplies the name, category and fields, falling
                // back to "Custom Schedule" and fabrication pipework. Because TryParseBic ignores
                // case, "ost_pipecurves" is accepted.
                name = (string)p?["name"] ?? "Custom Schedule";
                var catStr = (string)p?["category"] ?? "OST_FabricationPipework";
                if (!TryParseBic(catStr, out cat)) return new JObject { ["ok"] = false, ["error"] = "Unknown category '" + catStr + "'." };
                // Blank entries are dropped. A missing fields array defaults to Family and Type
                // plus Count, but an array of only blanks becomes empty, so no fields are added
                // and the fallback below takes over.
                fields = (p?["fields"] as JArray)?.Select(t => (string)t).Where(s => !string.IsNullOrWhiteSpace(s)).ToArray()
                         ?? new[] { "Family and Type", "Count" };
            }

            try {
                ViewSchedule schedule;
                int added;
                // Creation, naming and field adding share one transaction. An exception before
                // Commit disposes it uncommitted, which rolls it back, so no partly built schedule
                // is left in the model.
                using (var t = new Transaction(doc, "FentaRel — Create Schedule")) {
                    t.Start();
                    schedule = ViewSchedule.CreateSchedule(doc, new ElementId(cat));
                    // The name is made unique before it is assigned, because Revit rejects a
                    // duplicate view name.
                    schedule.Name = UniqueScheduleName(doc, name);
                    added = string.Equals(presetId, "solid-hangers", StringComparison.Ordinal)
                        ? AddSolidHangerScheduleFields(schedule, fields)
                        : AddFieldsByName(schedule, fields);
                    if (string.Equals(presetId, "solid-hangers", StringComparison.Ordinal)) {
                        var marker = schedule.Definition.GetFieldOrder().Select(schedule.Definition.GetField)
                            .SingleOrDefault(field => field.GetName() == "FF_CatalogId");
                        if (marker == null || !schedule.Definition.CanFilterByValue(marker.FieldId)
                                || !schedule.Definition.CanFilterByValuePresence(marker.FieldId))
                            throw new InvalidOperationException("Place a solid catalog hanger before creating its schedule; its report fields are not available yet.");
                        schedule.Definition.AddFilter(new ScheduleFilter(marker.FieldId, ScheduleFilterType.HasValue));
                        schedule.Definition.AddFilter(new ScheduleFilter(marker.FieldId, ScheduleFilterType.GreaterThan, string.Empty));
                        schedule.Definition.IsItemized = true;
                    }
                    // This fallback runs whenever no requested field could be added, including for
                    // an unknown or empty custom list.
                    if (added == 0) added = AddFallbackFields(schedule, 4); // still produce a table
                    t.Commit();
                }
                // The id is returned as the string form of the ElementId value, matching the ids
                // that SchedulesLoad reports.
                return new JObject { ["ok"] = true, ["scheduleId"] = schedule.Id.Value.ToString(), ["scheduleName"] = schedule.Name, ["fieldsAdded"] = added };
            } catch (Exception ex) { return new JObject { ["ok"] = false, ["error"] = ex.Message }; }
        }

        /// <summary>
        /// Delete broken schedules — schedules that have zero scheduled fields.
        /// </summary>
        private static JObject SchedulesCleanupBroken(Document doc) {
            if (doc == null) return new JObject { ["ok"] = false, ["error"] = "No active document." };
            var deleted = new JArray();
            try {
                // Ids are collected first and deleted afterwards in a single transaction, so the
                // collector is not walked while the document changes.
                var toDelete = new List<ElementId>();
                var deletedNames = new List<string>();
                foreach (var v in new FilteredElementCollector(doc).OfClass(typeof(ViewSchedule)).Cast<ViewSchedule>()) {
                    try {
                        if (v.IsTemplate || v.IsTitleblockRevisionSchedule) continue;
                        var fieldCount = v.Definition?.GetFieldCount() ?? 0;
                        // Names are captured now because a deleted element can no longer be read.
                        if (fieldCount == 0) { toDelete.Add(v.Id); deletedNames.Add(v.Name ?? "?"); }
                    } catch { }
                }
                if (toDelete.Count > 0) {
                    using (var t = new Transaction(doc, "FentaRel — Cleanup Broken Schedules")) {
                        t.Start();
                        // A failure inside Delete is ignored and the transaction still commits.
                        try { doc.Delete(toDelete); } catch { }
                        t.Commit();
                    }
                    foreach (var n in deletedNames) deleted.Add(n);
                }
            } catch (Exception ex) { return new JObject { ["ok"] = false, ["error"] = ex.Message }; }
            return new JObject { ["ok"] = true, ["deleted"] = deleted, ["count"] = deleted.Count };
        }

        private static bool TryParseBic(string s, out BuiltInCategory cat) {
            // On failure cat is left as INVALID. Parsing ignores case, a null or unknown name
            // makes Enum.Parse throw and return false, and a numeric string also parses.
            cat = BuiltInCategory.INVALID;
            try { cat = (BuiltInCategory)Enum.Parse(typeof(BuiltInCategory), s, true); return true; } catch { return false; }
        }

        private static string UniqueScheduleName(Document doc, string baseName) {
            // Existing names are compared ignoring case, so "pipe schedule" collides with "Pipe
            // Schedule".
            var existing = new HashSet<string>(new FilteredElementCollector(doc).OfClass(typeof(ViewSchedule)).Cast<ViewSchedule>().Select(v => v.Name), StringComparer.OrdinalIgnoreCase);
            if (!existing.Contains(baseName)) return baseName;
            // For example, if "Pipe Schedule" and "Pipe Schedule (2)" exist, the result is "Pipe
            // Schedule (3)". After (99) the code appends " (new)" without checking it against
            // existing names.
            for (int i = 2; i < 100; i++) { var n = baseName + " (" + i + ")"; if (!existing.Contains(n)) return n; }
            return baseName + " (new)";
        }

        /// <summary>
        /// Adds the solid hanger report fields. Every requested table field must resolve to exactly
        /// one schedulable field.
        /// </summary>
        private static int AddSolidHangerScheduleFields(ViewSchedule schedule, IEnumerable<string> wanted) {
            // The rod-length definition must resolve before any field is added, otherwise the
            // whole creation throws and its transaction rolls back.
            var rodDefinition = FentaRel.Services.Hangers.SolidHangerParameters.ResolveRodLengthDefinition(schedule.Document)
                ?? throw new InvalidOperationException("Place a solid catalog hanger before creating its schedule; its rod-length report field is not available yet.");
            var schedulable = schedule.Definition.GetSchedulableFields();
            int added = 0;
            foreach (var name in wanted) {
                // FF_RodLength is matched by its shared parameter id, Mark by the built-in mark
                // parameter, and every other name by its display name.
                var matches = name == "FF_RodLength"
                    ? schedulable.Where(field => field.ParameterId == rodDefinition.Id).ToList()
                    : name == "Mark"
                        ? schedulable.Where(field => field.ParameterId == new ElementId(BuiltInParameter.ALL_MODEL_MARK)).ToList()
                        : schedulable.Where(field => field.GetName(schedule.Document) == name).ToList();
                // Zero matches or more than one both throw, so the method either adds every
                // requested field or none survive the rollback.
                if (matches.Count != 1) throw new InvalidOperationException("Place a solid catalog hanger before creating its schedule; a unique report field is unavailable: " + name);
                var added_field = schedule.Definition.AddField(matches[0]);
                // The column heading is set to the requested name, whatever label Revit gives the
                // field.
                added_field.ColumnHeading = name;
                added++;
            }
            return added;
        }

        /// <summary>
        /// Add only the fields the preset asks for. Name matching is the API's own: a schedulable field
        /// labels itself with GetName().
        /// </summary>
        private static int AddFieldsByName(ViewSchedule schedule, IEnumerable<string> wanted) {
            var def = schedule.Definition;
            if (def == null) return 0;
            // Match the USER's selection against Revit's own schedulable list, never a
            // hard-coded allow-list: a match forwards the original SchedulableField.
            var byName = new Dictionary<string, SchedulableField>(StringComparer.OrdinalIgnoreCase);
            // Display names are compared ignoring case, and the first field wins when two share a
            // name. A field whose GetName throws is skipped.
            foreach (var sf in def.GetSchedulableFields()) {
                string n; try { n = sf.GetName(schedule.Document); } catch { continue; }
                if (!byName.ContainsKey(n)) byName[n] = sf;
            }
            int added = 0;
            foreach (var name in wanted) {
                // Requested names are trimmed before lookup, and unknown ones are skipped
                // silently, so the count can be lower than the number requested.
                if (string.IsNullOrWhiteSpace(name) || !byName.TryGetValue(name.Trim(), out SchedulableField sf)) continue;
                try { def.AddField(sf); added++; } catch { /* Revit can reject a field the list still shows */ }
            }
            return added;
        }

        private static int AddFallbackFields(ViewSchedule schedule, int max) {
            var def = schedule.Definition;
            if (def == null) return 0;
            int added = 0;
            // Fields are tried in Revit's schedulable order, and only accepted ones count. With
            // max 4, the first four that Revit accepts are added.
            foreach (var sf in def.GetSchedulableFields()) { try { def.AddField(sf); added++; if (added >= max) break; } catch { } }
            return added;
        }

        /// <summary>
        /// The profiles file sits in the app's user data folder.
        /// </summary>
        private static string ParamSyncProfilesPath => Path.Combine(App.UserDataDir, "ParameterSyncProfiles.json");

        private static JArray LoadParamSyncProfiles() {
            var path = ParamSyncProfilesPath;
            try {
                if (File.Exists(path)) {
                    // The file is used only if it parses and holds a non-empty "profiles" array.
                    // Any read or parse error falls through to the defaults.
                    var existing = JObject.Parse(File.ReadAllText(path))["profiles"] as JArray;
                    if (existing != null && existing.Count > 0) return existing;
                }
            } catch { }
            var profiles = DefaultParamSyncProfiles();
            try {
                Directory.CreateDirectory(Path.GetDirectoryName(path));
                // The defaults are written back, replacing an unreadable or empty file. A write
                // failure is ignored, and the defaults are still returned.
                File.WriteAllText(path, new JObject { ["profiles"] = profiles }.ToString(Formatting.Indented));
            } catch { }
            return profiles;
        }

        /// <summary>
        /// These are three profiles, each mapping the same five logical fields to parameter names.
        /// The custom profile leaves every name empty for the user to fill in.
        /// </summary>
        private static JArray DefaultParamSyncProfiles() => new JArray {
            new JObject { ["id"] = "fentarel", ["name"] = "FentaRel (canonical)", ["description"] = "FentaRel's SHOP_* shared parameters.",
                ["fields"] = new JObject { ["Spool"] = ParamField("FF_Spool", false), ["PackageArea"] = ParamField("FF_PackageArea", false),
                    ["Status"] = ParamField("FF_Status", false), ["Description"] = ParamField("SHOP_ItemDesc", false),
                    ["ScheduleNumber"] = ParamField("FF_ScheduleNumber", false) } },
            new JObject { ["id"] = "evolve", ["name"] = "eVolve (Mech + Electrical)", ["description"] = "Cross-product eV_/eVolve_ params. eM_*/eE_* are eVolve-managed (read-only by their docs).",
                ["fields"] = new JObject { ["Spool"] = ParamField("eV_SourceId", false, "eV_SpoolId"), ["PackageArea"] = ParamField("eV_PackageId", false),
                    ["Status"] = ParamField("eVolve_SpoolStatus", false), ["Description"] = ParamField("eVolve_Description", false),
                    ["ScheduleNumber"] = ParamField("eVolve_PrefabId", false) } },
            new JObject { ["id"] = "custom", ["name"] = "Custom", ["description"] = "Edit field names below to match a different addin's convention.",
                ["fields"] = new JObject { ["Spool"] = ParamField("", false), ["PackageArea"] = ParamField("", false), ["Status"] = ParamField("", false),
                    ["Description"] = ParamField("", false), ["ScheduleNumber"] = ParamField("", false) } }
        };

        private static JObject ParamField(string param, bool readOnly, string fallback = null) {
            var o = new JObject { ["param"] = param, ["readOnly"] = readOnly };
            // The fallback key is emitted only when it is given. For example,
            // ParamField("eV_SourceId", false, "eV_SpoolId") yields param, readOnly false and
            // fallback eV_SpoolId.
            if (!string.IsNullOrEmpty(fallback)) o["fallback"] = fallback;
            return o;
        }

        private static JObject ParamSyncLoad(Document doc) {
            // The fabrication-part count is 0 for a null document, a null result or any exception,
            // so loading the page never fails on it.
            int count = 0; try { if (doc != null) count = FentaRel.Helpers.ElementHelper.GetAllFabricationParts(doc)?.Count ?? 0; } catch { }
            return new JObject { ["profiles"] = LoadParamSyncProfiles(),
                ["canonicalFields"] = new JArray(CanonicalFields), ["fabPartCount"] = count,
                ["fentarelParams"] = new JArray(FentaRel.Services.SpoolParameterService.CanonicalParamNames) };
        }
    }
}
