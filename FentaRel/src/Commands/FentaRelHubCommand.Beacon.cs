/*
 * Handles requests from the hub page and returns a JObject for each one. Every reply carries an
 * "ok" flag plus either data or an "error" message, and exceptions are caught rather than thrown
 * to the caller. The export handlers need App.SharedUIApp to be set and pass work to
 * ExportToBeaconCommand or ExportStructuralToBeaconCommand. The library handlers read .rfa
 * metadata and cached thumbnails through RfaMetadataExtractor. The sleeve handlers change the
 * caller's Document inside Revit transactions. The UI-editor handlers share state only through
 * files under App.UserDataDir: ui-overrides.json and the branding folder.
 */
using System;
using System.IO;
using System.Linq;
using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using Microsoft.Win32;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using FentaRel.Helpers;
using FentaRel.Services;
using FentaRel.UI;
using ElementHelper = FentaRel.Helpers.ElementHelper;

namespace FentaRel.Commands
{
    public partial class FentaRelHubCommand : IExternalCommand
    {
        // ════ FentaRel → Beacon ═══════════════════════════════════════════

        /// <summary>Beacon tab status — enabled flag, live status, push stats, project id.</summary>
        private static JObject BeaconLiveStatus()
        {
            // Settings and the live snapshot are read fresh on every call, so the page always sees
            // current values. Missing values below become empty strings, and the push time uses
            // the round-trip "o" format.
            var s = BeaconSettings.Load();
            var snap = BeaconLiveService.Snapshot();
            return new JObject
            {
                ["ok"]        = true,
                ["enabled"]   = s.LiveToMomentum,
                ["status"]    = snap.Status,
                ["lastPushUtc"] = snap.LastPushUtc?.ToString("o") ?? "",
                ["pushCount"] = snap.PushCount,
                ["projectId"] = snap.ProjectId ?? "",
            };
        }

        /// <summary>Push the live model to the connected iScope Momentum project right now (interactive).</summary>
        private static JObject BeaconExport()
        {
            var uiapp = App.SharedUIApp;
            // Without a shared UIApplication no command can run, so the handler reports failure
            // instead of calling the export.
            if (uiapp == null)
                return new JObject { ["ok"] = false, ["error"] = "Revit UIApplication unavailable." };
            try
            {
                var r = ExportToBeaconCommand.RunInteractive(uiapp, out var error);
                // Only Result.Failed sets ok to false. A cancelled run returns ok=true with
                // cancelled=true, and a null error becomes "".
                return new JObject { ["ok"] = r != Result.Failed, ["cancelled"] = r == Result.Cancelled, ["error"] = error ?? "" };
            }
            catch (Exception ex) { return new JObject { ["ok"] = false, ["error"] = ex.Message }; }
        }

        /// <summary>Headless export driven by the Beacon page's own project/persona chooser.</summary>
        private static JObject BeaconSendEverything(JObject payload)
        {
            var uiapp = App.SharedUIApp;
            if (uiapp == null)
                return new JObject { ["ok"] = false, ["error"] = "Revit UIApplication unavailable." };
            try
            {
                var projectName     = payload?["projectName"]?.ToString();
                // exportSheets has three states. It is null when the key is missing or is not a
                // JSON boolean, which leaves the choice to RunHeadless. By contrast, respool and
                // replace are false unless the payload holds a real boolean true, so the string
                // "true" counts as false.
                bool? exportSheets  = payload?["exportSheets"]?.Type == JTokenType.Boolean ? payload["exportSheets"].Value<bool>() : (bool?)null;
                bool respool        = payload?["respool"]?.Type == JTokenType.Boolean && payload["respool"].Value<bool>();
                bool replace        = payload?["replacePrevious"]?.Type == JTokenType.Boolean && payload["replacePrevious"].Value<bool>();
                var modelScopeStr   = (string)payload?["modelScope"];
                // modelScope is null when absent or empty and true only for "view" in any letter
                // case. Any other text, such as "model", gives false.
                bool? modelScope    = string.IsNullOrEmpty(modelScopeStr) ? (bool?)null : string.Equals(modelScopeStr, "view", StringComparison.OrdinalIgnoreCase);
                // The explicit token casts throw when a value cannot convert, for example
                // "ductAreaNumber":"abc", and the catch below turns that into an error reply.
                // Missing values default to false, false and 1.
                return ExportToBeaconCommand.RunHeadless(uiapp, projectName, exportSheets, respool, replace, modelScope,
                    (string)payload?["exportScope"],
                    (bool?)payload?["includeCompletePackages"] ?? false,
                    (bool?)payload?["ductUseArea"] ?? false,
                    (int?)payload?["ductAreaNumber"] ?? 1,
                    (string)payload?["previewToken"]);
            }
            catch (Exception ex) { return new JObject { ["ok"] = false, ["error"] = ex.Message }; }
        }

        /// <summary>Push the structural export into the iScope Momentum project (interactive).</summary>
        private static JObject BeaconExportStructural()
        {
            var uiapp = App.SharedUIApp;
            if (uiapp == null)
                return new JObject { ["ok"] = false, ["error"] = "Revit UIApplication unavailable." };
            try
            {
                // Maps the result the same way as BeaconExport: cancelled still counts as ok.
                var r = ExportStructuralToBeaconCommand.RunInteractive(uiapp, out var error);
                return new JObject { ["ok"] = r != Result.Failed, ["cancelled"] = r == Result.Cancelled, ["error"] = error ?? "" };
            }
            catch (Exception ex) { return new JObject { ["ok"] = false, ["error"] = ex.Message }; }
        }

        // ════ Library: Family Detail + Thumbnail ══════════════════════════

        /// <summary>Read basic <c>.rfa</c> metadata (name, category, Revit version, format) for the Family Detail panel.</summary>
        private static JObject LibraryFamilyDetail(JObject payload)
        {
            string path = (string)payload?["path"] ?? "";
            // A blank path or a file that does not exist is rejected before any reading is tried.
            if (string.IsNullOrWhiteSpace(path) || !File.Exists(path))
                return new JObject { ["ok"] = false, ["error"] = "File not found." };

            // Starts with path and base name so the panel has something to show even if both
            // best-effort blocks below fail.
            var info = new JObject
            {
                ["path"]         = path,
                ["fileBaseName"] = Path.GetFileNameWithoutExtension(path),
            };

            try
            {
                // A null result leaves the four metadata keys absent rather than set to empty
                // strings.
                var meta = RfaMetadataExtractor.ReadBasicInfo(path);
                if (meta != null)
                {
                    info["familyName"]   = meta.Name ?? "";
                    info["category"]     = meta.Category ?? "";
                    info["revitVersion"] = meta.RevitVersion ?? "";
                    info["format"]       = meta.Format ?? "";
                }
            }
            catch { /* metadata extraction is best-effort */ }

            // A separate try block means a metadata failure does not skip the file details, and
            // the reverse holds too.
            try
            {
                var fi = new FileInfo(path);
                // Size is in bytes; the modified time is UTC in round-trip format.
                info["fileSize"]    = fi.Length;
                info["modifiedUtc"] = fi.LastWriteTimeUtc.ToString("o");
                info["folder"]      = fi.DirectoryName ?? "";
            }
            catch { /* file info is best-effort */ }

            return new JObject { ["ok"] = true, ["info"] = info };
        }

        /// <summary>Cached PNG thumbnail for a <c>.rfa</c> as a <c>data:image/png;base64,...</c> URL.</summary>
        private static JObject LibraryThumbnail(JObject p)
        {
            var path = (string)p?["path"] ?? "";
            if (string.IsNullOrWhiteSpace(path) || !File.Exists(path))
                return new JObject { ["ok"] = false, ["error"] = "File not found: " + path };
            try
            {
                // The value returned by EnsureThumbnailCache is passed to GetCachedThumbnailPath
                // to find the image file on disk.
                string cacheFile = RfaMetadataExtractor.EnsureThumbnailCache(path);
                string cached = RfaMetadataExtractor.GetCachedThumbnailPath(cacheFile);
                // A missing thumbnail is not an error: the reply is ok with an empty dataUrl.
                if (string.IsNullOrEmpty(cached) || !File.Exists(cached))
                    return new JObject { ["ok"] = true, ["dataUrl"] = "" };

                var bytes = File.ReadAllBytes(cached);
                // An empty cached file is treated the same as a missing thumbnail.
                if (bytes.Length == 0)
                    return new JObject { ["ok"] = true, ["dataUrl"] = "" };

                // The MIME type in the data URL comes from the file's bytes, not its extension.
                string mime = SniffImageMime(bytes);
                string b64 = Convert.ToBase64String(bytes);
                return new JObject { ["ok"] = true, ["dataUrl"] = $"data:{mime};base64,{b64}" };
            }
            catch (Exception ex) { return new JObject { ["ok"] = false, ["error"] = ex.Message }; }
        }

        /// <summary>Detect raster format from magic bytes (thumbnails extract as PNG, but stay tolerant of JPEG/GIF/WebP).</summary>
        private static string SniffImageMime(byte[] b)
        {
            // Inputs shorter than four bytes fall back to PNG, as does any signature not matched
            // below.
            if (b == null || b.Length < 4) return "image/png";
            if (b[0] == 0x89 && b[1] == 0x50 && b[2] == 0x4E && b[3] == 0x47) return "image/png";
            if (b[0] == 0xFF && b[1] == 0xD8 && b[2] == 0xFF) return "image/jpeg";
            if (b[0] == 0x47 && b[1] == 0x49 && b[2] == 0x46 && b[3] == 0x38) return "image/gif";
            // WebP needs at least 12 bytes because it checks the container tag in bytes 0–3 and
            // the format tag in bytes 8–11. Bytes 4–7 are skipped.
            if (b.Length >= 12 && b[0] == 0x52 && b[1] == 0x49 && b[2] == 0x46 && b[3] == 0x46 &&
                b[8] == 0x57 && b[9] == 0x45 && b[10] == 0x42 && b[11] == 0x50) return "image/webp";
            return "image/png";
        }

        // ════ Sleeves Tagging: tag existing / generate Sleeves-Tagging drawing ════

        /// <summary>Tag the sleeves visible in the active view with TagPlacementService (&quot;tag all in view&quot;).</summary>
        private static JObject SleevesTagExisting(UIDocument uidoc, Document doc)
        {
            // Both the UI document and the data document are needed: one supplies the active view,
            // the other the elements.
            if (uidoc == null || doc == null)
                return new JObject { ["ok"] = false, ["error"] = "No active document." };
            var view = uidoc.ActiveView;
            if (view == null)
                return new JObject { ["ok"] = false, ["error"] = "No active view." };
            try
            {
                var items = ElementHelper.GetSleeveElementsInView(doc, view).ToList();
                // An empty view returns ok=true with tagged 0 and a message, and no transaction is
                // opened.
                if (items.Count == 0)
                    return new JObject { ["ok"] = true, ["tagged"] = 0, ["error"] = "No sleeves in active view." };

                int placed;
                string layoutWarning;
                // Tag placement changes the model, so it must run in an open transaction.
                // Disposing an uncommitted Revit transaction rolls it back, so an exception before
                // Commit leaves no tags behind.
                using (var tx = new Transaction(doc, "FentaRel — Tag Existing Sleeves"))
                {
                    tx.Start();
                    var svc = new TagPlacementService(doc, view);
                    // Clusters are de-duplicated and leaders are added for this "tag all in view"
                    // action.
                    var settings = new FentaRel.Models.TagFabSettings { AutoDedupClusters = true, AddLeaders = true };
                    placed = svc.TagElements(items, settings);
                    // The layout warning is read from the service before the transaction ends and
                    // passed back as "warning".
                    layoutWarning = svc.LastLayoutResult?.Warning ?? "";
                    tx.Commit();
                }

                // tagged can be lower than scanned, for example when de-duplication merges
                // clusters.
                return new JObject { ["ok"] = true, ["tagged"] = placed, ["scanned"] = items.Count, ["warning"] = layoutWarning };
            }
            catch (Exception ex) { return new JObject { ["ok"] = false, ["error"] = ex.Message }; }
        }

        /// <summary>TitleBlock FamilySymbols for the Generate-Sleeves-Drawing combobox.</summary>
        private static JObject SleevesListTitleBlocks(Document doc)
        {
            var arr = new JArray();
            try
            {
                if (doc != null)
                {
                    // Sorted by family name, then type name, so the combobox lists them in a
                    // stable order.
                    foreach (var sym in new FilteredElementCollector(doc)
                                 .OfCategory(BuiltInCategory.OST_TitleBlocks)
                                 .OfClass(typeof(FamilySymbol))
                                 .Cast<FamilySymbol>()
                                 .OrderBy(s => s.Family?.Name ?? "")
                                 .ThenBy(s => s.Name ?? ""))
                    {
                        // The id is sent as a string; SleevesGenerateDrawing parses it back with
                        // long.TryParse.
                        arr.Add(new JObject
                        {
                            ["id"]     = sym.Id.Value.ToString(),
                            ["family"] = sym.Family?.Name ?? "",
                            ["name"]   = sym.Name ?? "",
                            ["label"]  = (sym.Family?.Name ?? "") + " : " + (sym.Name ?? "")
                        });
                    }
                }
            }
            catch { /* title blocks may not be loaded in this template */ }
            // Any failure still returns ok=true with the entries gathered so far, possibly an
            // empty list.
            return new JObject { ["ok"] = true, ["titleBlocks"] = arr };
        }

        /// <summary>Create a ViewSheet for the Sleeves Tagging drawing; best-effort adds a plan-view viewport on the chosen level.</summary>
        private static JObject SleevesGenerateDrawing(UIDocument uidoc, Document doc, JObject p)
        {
            if (doc == null)
                return new JObject { ["ok"] = false, ["error"] = "No active document." };

            // A missing or null levelId becomes 0, which the check below reports as "Pick a
            // level."
            long lvlId = (long?)p?["levelId"] ?? 0;
            var number = ((string)p?["sheetNumber"] ?? "").Trim();
            var name   = ((string)p?["sheetName"]   ?? "").Trim();
            var tbId   = (string)p?["titleBlockId"] ?? "";
            if (lvlId == 0)    return new JObject { ["ok"] = false, ["error"] = "Pick a level." };
            if (string.IsNullOrEmpty(number)) return new JObject { ["ok"] = false, ["error"] = "Sheet number is required." };
            if (!long.TryParse(tbId, out var tbIdLng) || tbIdLng == 0)
                return new JObject { ["ok"] = false, ["error"] = "Pick a title block." };

            var level = doc.GetElement(new ElementId(lvlId)) as Level;
            if (level == null) return new JObject { ["ok"] = false, ["error"] = "Level not found." };
            var sym = doc.GetElement(new ElementId(tbIdLng)) as FamilySymbol;
            if (sym == null)  return new JObject { ["ok"] = false, ["error"] = "Title block FamilySymbol not found." };

            // Sheet numbers are compared case-insensitively before any transaction starts, so
            // "s-101" clashes with an existing "S-101".
            var existingNumbers = new FilteredElementCollector(doc)
                .OfClass(typeof(ViewSheet))
                .Cast<ViewSheet>()
                .Select(sh => sh.SheetNumber)
                .ToList();
            if (existingNumbers.Any(x => string.Equals(x, number, StringComparison.OrdinalIgnoreCase)))
                return new JObject { ["ok"] = false, ["error"] = $"Sheet number \"{number}\" is already in use." };

            // An empty name produces a default; for example, level "L2" gives "Level L2 —
            // Sleeves".
            string sheetName = string.IsNullOrEmpty(name) ? $"Level {level.Name} — Sleeves" : name;

            try
            {
                ViewSheet sheet;
                ViewPlan planView;
                using (var tx = new Transaction(doc, "FentaRel — Generate Sleeve Drawing"))
                {
                    tx.Start();
                    // The view is resolved and configured inside the transaction, so any change to
                    // it is committed together with the sheet. A null view still yields a sheet,
                    // just without a viewport.
                    planView = ResolveSleevePlanView(doc, level);
                    if (planView != null)
                        ConfigureSleeveViewGraphics(doc, planView);

                    // Revit requires a family symbol to be active before instances of it are
                    // placed, including the title block that ViewSheet.Create adds.
                    if (!sym.IsActive) sym.Activate();
                    sheet = ViewSheet.Create(doc, sym.Id);
                    sheet.SheetNumber = number;
                    // If the name cannot be set, the sheet keeps Revit's default name and creation
                    // still goes ahead.
                    try { sheet.Name = sheetName; } catch { /* name fallback */ }

                    // CanAddViewToSheet returns false if the plan view cannot be placed on this
                    // sheet, for example when it already sits on another sheet. In that case the
                    // sheet is created without a viewport, which is placed at the sheet origin
                    // otherwise.
                    if (planView != null && Viewport.CanAddViewToSheet(doc, sheet.Id, planView.Id))
                        Viewport.Create(doc, sheet.Id, planView.Id, XYZ.Zero);

                    tx.Commit();
                }

                // Number and name are read back from the sheet after commit, so the reply shows
                // what Revit actually stored.
                return new JObject
                {
                    ["ok"]       = true,
                    ["sheetId"]  = sheet.Id.Value.ToString(),
                    ["sheetNumber"] = sheet.SheetNumber ?? "",
                    ["sheetName"]   = sheet.Name ?? "",
                    ["viewName"]    = planView?.Name ?? ""
                };
            }
            catch (Exception ex) { return new JObject { ["ok"] = false, ["error"] = ex.Message }; }
        }

        // ════ Customize-launcher: UI editor backend ═══════════════════════
        // Saves the Customize panel's edits to the per-user data folder as
        // ui-overrides.json and loads them back for the page.

        private static string UiOverridesDir =>
            Path.Combine(new[] { App.UserDataDir });
        /// <summary>
        /// Holds the Customize panel edits that UiEditorLoad and UiEditorSave read and write.
        /// </summary>
        private static string UiOverridesPath =>
            Path.Combine(UiOverridesDir, "ui-overrides.json");
        /// <summary>
        /// UiEditorPickVideo copies the sidebar video into this folder.
        /// </summary>
        private static string UiBrandingDir =>
            Path.Combine(UiOverridesDir, "branding");

        /// <summary>
        /// Returns null overrides when nothing has been saved yet, so the page keeps its built-in
        /// layout.
        /// </summary>
        private static JObject UiEditorLoad()
        {
            try
            {
                if (File.Exists(UiOverridesPath))
                    return new JObject { ["ok"] = true, ["overrides"] = JObject.Parse(File.ReadAllText(UiOverridesPath)) };
                return new JObject { ["ok"] = true, ["overrides"] = (JToken)null };
            }
            catch (Exception ex) // corrupt file — hand back empty so the page can keep what it has
            {
                // A parse failure is still reported as ok, with null overrides and the exception
                // text as a warning.
                return new JObject { ["ok"] = true, ["overrides"] = (JToken)null, ["warning"] = ex.Message };
            }
        }

        private static JObject UiEditorSave(JObject p)
        {
            try
            {
                // A missing or non-object "overrides" value is saved as an empty object.
                string text = (p?["overrides"] as JObject ?? new JObject()).ToString(Formatting.Indented);
                // The limit counts characters of the indented text, 524,288 in all, and is checked
                // before anything is written.
                if (text.Length > 512 * 1024)
                    return new JObject { ["ok"] = false, ["error"] = "Too many customizations (512 KB limit) — remove some edits first." };
                // CreateDirectory does nothing if the folder already exists, so the save works on
                // first use too.
                Directory.CreateDirectory(UiOverridesDir);
                File.WriteAllText(UiOverridesPath, text);
                return new JObject { ["ok"] = true };
            }
            catch (Exception ex) { return new JObject { ["ok"] = false, ["error"] = ex.Message }; }
        }

        // ── Video picker for the launcher Branding drawer ──

        /// <summary>Shows a file dialog filtered to .mp4/.webm and copies the
        /// picked file into the branding folder as <c>sidebar-video.&lt;ext&gt;</c>,
        /// replacing any earlier sidebar video.
        /// Returns <c>{ ok, fileName }</c> or <c>{ ok, cancelled: true }</c>.</summary>
        private static JObject UiEditorPickVideo()
        {
            try
            {
                using (var dlg = new System.Windows.Forms.OpenFileDialog())
                {
                    dlg.Title       = "Choose the sidebar video";
                    dlg.Filter      = "Video (*.mp4;*.webm)|*.mp4;*.webm";
                    dlg.CheckFileExists = true;
                    // Closing or cancelling the dialog returns cancelled=true and leaves the
                    // branding folder unchanged.
                    if (dlg.ShowDialog() != System.Windows.Forms.DialogResult.OK)
                        return new JObject { ["ok"] = false, ["cancelled"] = true };

                    var fi = new FileInfo(dlg.FileName);
                    // Sanity guard: a 200 MB cap stops accidental huge files
                    // while keeping room for a short loop.
                    const long VIDEO_CAP = 200L * 1024 * 1024;
                    // The megabyte figure in the message uses integer division, so a 250.7 MB file
                    // is shown as 250 MB.
                    if (fi.Length > VIDEO_CAP)
                        return new JObject { ["ok"] = false, ["error"] = $"That video is {fi.Length/1024/1024} MB — keep it under 200 MB (a short loop is plenty for the 120 px banner)." };

                    // The extension is lower-cased, so "Clip.MP4" is stored as
                    // "sidebar-video.mp4".
                    string ext = (Path.GetExtension(dlg.FileName) ?? ".mp4").ToLowerInvariant();
                    Directory.CreateDirectory(UiBrandingDir);
                    // Remove any prior sidebar-video.* (mp4 OR webm — whichever
                    // the user picked last) so we never accumulate stale videos.
                    foreach (var old in Directory.GetFiles(UiBrandingDir, "sidebar-video.*"))
                        try { File.Delete(old); } catch {}
                    var fileName = "sidebar-video" + ext;
                    // overwrite is true so the copy still succeeds if an earlier file of the same
                    // name could not be deleted above.
                    File.Copy(dlg.FileName, Path.Combine(UiBrandingDir, fileName), overwrite: true);
                    return new JObject { ["ok"] = true, ["fileName"] = fileName };
                }
            }
            catch (Exception ex) { return new JObject { ["ok"] = false, ["error"] = ex.Message }; }
        }
    }
}
