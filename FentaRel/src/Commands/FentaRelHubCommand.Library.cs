using System;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using FentaRel.Helpers;
using FentaRel.UI;
using Newtonsoft.Json.Linq;

namespace FentaRel.Commands
{
    // Opens the FentaRel Hub WebView2 window.
    public partial class FentaRelHubCommand : IExternalCommand
    {
        // Reveal a path in Explorer. File → select it in its folder;
        // directory → open it. Payload: { "path": "..." }.
        private static JObject LibraryReveal(JObject p)
        {
            string path = (string)p?["path"] ?? "";
            if (string.IsNullOrWhiteSpace(path))
                return new JObject { ["ok"] = false, ["error"] = "Empty path." };
            try
            {
                if (File.Exists(path))
                    System.Diagnostics.Process.Start("explorer.exe",
                        $"/select,\"{path}\"");
                else if (Directory.Exists(path))
                    System.Diagnostics.Process.Start("explorer.exe", $"\"{path}\"");
                else
                    return new JObject { ["ok"] = false, ["error"] = "Path not found." };
                return new JObject { ["ok"] = true };
            }
            catch (Exception ex)
            {
                return new JObject { ["ok"] = false, ["error"] = ex.Message };
            }
        }


        // ── Consolidate family library via the in-process RFA extractor ──

        // Walk the given source folders (or a default set of common
        // locations if none given), classify every .rfa, and move it into
        // `<targetDir>\<category>\<Name>.rfa`.
        private static JObject LibraryConsolidate(JObject payload)
        {
            string targetDir = (string)payload?["targetDir"];
            if (string.IsNullOrWhiteSpace(targetDir))
                targetDir = FentaRel.Services.FamilyLibraryService.BundledLibraryRoot;

            var sources = new System.Collections.Generic.List<string>();
            if (payload?["sources"] is JArray skeys && skeys.Count > 0)
            {
                foreach (var tok in skeys)
                {
                    string s = (string)tok;
                    if (!string.IsNullOrWhiteSpace(s)) sources.Add(s);
                }
            }
            else
            {
                // Fallback: the two places downloaded families usually land
                sources.Add(Path.Combine(Environment.GetFolderPath(
                    Environment.SpecialFolder.DesktopDirectory), "Revit Families"));
                sources.Add(Path.Combine(Environment.GetFolderPath(
                    Environment.SpecialFolder.UserProfile), "Downloads"));
            }

            try { Directory.CreateDirectory(targetDir); }
            catch (Exception ex)
            {
                return new JObject
                {
                    ["ok"]    = false,
                    ["error"] = "Could not create target: " + ex.Message
                };
            }

            int moved = 0, skipped = 0, failed = 0;
            var log = new System.Collections.Generic.List<string>();
            var revitSessionPattern =
                new System.Text.RegularExpressions.Regex(@"\.\d{4}$");

            // Files already inside the target folder are left where they are.
            string canonicalTarget = "";
            try { canonicalTarget = Path.GetFullPath(targetDir); } catch { }

            foreach (string src in sources)
            {
                if (string.IsNullOrWhiteSpace(src) || !Directory.Exists(src))
                {
                    log.Add($"SKIP source (not found): {src}");
                    continue;
                }

                string[] files;
                try
                {
                    files = Directory.GetFiles(src, "*.rfa",
                        SearchOption.AllDirectories);
                }
                catch (Exception ex)
                {
                    log.Add($"FAIL list {src}: {ex.Message}");
                    continue;
                }

                foreach (string file in files)
                {
                    string stem = Path.GetFileNameWithoutExtension(file);
                    // Stems ending in a dot and four digits are counted as Revit backups and never
                    // moved. For example, "Valve.0003" from "Valve.0003.rfa" is skipped. A plain
                    // "Valve 2024" has no dot, so it still moves.
                    if (revitSessionPattern.IsMatch(stem))
                    {
                        skipped++;   // Revit's autosave backup
                        continue;
                    }

                    // Don't move files already inside our own target —
                    // leave them in place.
                    try
                    {
                        string fileAbs = Path.GetFullPath(file);
                        // This is a plain prefix test, so a sibling folder whose name starts with
                        // the target's name also counts as inside. For example, "Lib2" is treated
                        // as inside "Lib". If GetFullPath failed earlier, canonicalTarget stays
                        // empty and the check is skipped, so files inside the target can then be
                        // moved again.
                        if (!string.IsNullOrEmpty(canonicalTarget) &&
                            fileAbs.StartsWith(canonicalTarget,
                                StringComparison.OrdinalIgnoreCase))
                        {
                            skipped++;
                            continue;
                        }
                    }
                    catch { /* fall through */ }

                    string category = "";
                    string name = "";
                    try
                    {
                        var md = FentaRel.Services.RfaMetadataExtractor
                                    .ReadBasicInfo(file);
                        name     = md?.Name ?? "";
                        category = md?.Category ?? "";
                    }
                    catch { /* leave blank — classifier tolerates it */ }

                    // If there's no usable name in the metadata, fall back to
                    // the filename stem, then to a generic name.
                    string safeName = FentaRel.Services.RfaMetadataExtractor
                                        .SanitizeForFilename(name);
                    // The name is sanitized on its own, which can leave an empty string. The
                    // fallback chain is the metadata name, then the sanitized stem, then the
                    // literal "Family", so every moved file ends up with a non-empty name.
                    if (string.IsNullOrEmpty(safeName))
                        safeName = FentaRel.Services.RfaMetadataExtractor
                                        .SanitizeForFilename(stem);
                    if (string.IsNullOrEmpty(safeName))
                        safeName = "Family";

                    // The classifier gets the raw stem, not the sanitized name, so keyword
                    // matching sees the original spelling. A blank category from a failed metadata
                    // read still classifies by stem.
                    string subfolder = ClassifyForLibrary(category, stem);
                    string catFolder = Path.Combine(targetDir, subfolder);
                    // A failure here is ignored. File.Move below then fails into the per-file
                    // catch and is counted as failed, so one bad folder does not abort the whole
                    // run.
                    try { Directory.CreateDirectory(catFolder); } catch { }

                    string dest = Path.Combine(catFolder, safeName + ".rfa");
                    // Suffixes start at 2 to avoid overwriting. For example, "Valve.rfa", then
                    // "Valve_2.rfa", then "Valve_3.rfa". The existence check and the move are
                    // separate steps, so a file created in between makes the move fail rather than
                    // overwrite.
                    int n = 2;
                    while (File.Exists(dest))
                    {
                        dest = Path.Combine(catFolder,
                            $"{safeName}_{n}.rfa");
                        n++;
                    }

                    try
                    {
                        // The source file is removed from its folder. This is a move, not a copy.
                        File.Move(file, dest);
                        moved++;
                        log.Add($"MOVED: {Path.GetFileName(file)} → " +
                                $"{Path.GetFileName(dest)}");
                    }
                    catch (Exception ex)
                    {
                        failed++;
                        log.Add($"FAIL move {file}: {ex.Message}");
                    }
                }
            }

            // Persist the canonical target path so subsequent workspace
            // loads pick it up. Only touches the list if the target isn't
            // already included.
            try
            {
                // This runs even when nothing was moved, so naming a target registers it in the
                // settings. The comparison ignores case but not trailing slashes, so "C:\Lib" and
                // "C:\Lib\" are stored as two entries.
                var cur = FentaRel.Models.LibrarySettings.Load(
                    FentaRel.Models.LibrarySettings.DefaultPath);
                if (cur.Folders == null) cur.Folders = new System.Collections.Generic.List<string>();
                if (!cur.Folders.Any(f =>
                        string.Equals(f, targetDir, StringComparison.OrdinalIgnoreCase)))
                {
                    cur.Folders.Add(targetDir);
                    cur.Save();
                }
            }
            catch { /* best-effort — the move itself is what matters */ }

            // "ok" is true even when every file failed. Callers must read failed and log to learn
            // the real outcome.
            return new JObject
            {
                ["ok"]        = true,
                ["moved"]     = moved,
                ["skipped"]   = skipped,
                ["failed"]    = failed,
                ["targetDir"] = targetDir,
                ["log"]       = new JArray(log.Cast<object>().ToArray()),
            };
        }

        // Library subfolders follow Revit's family taxonomy for MEP content
        // plus a catch-all. We classify by:
        //   1) RFA category string (case-insensitive, contains-match), and
        //   2) filename keyword fallback.
        // The category match comes first; keywords are used when the
        // category is generic (e.g. "General" for hangers and clamps).
        private static string ClassifyForLibrary(string rawCategory, string fileName)
        {
            // Each check below is a substring match, so order decides the result. For example, a
            // category containing "symbol" or a name containing "tag" goes to Annotations before
            // any MEP rule. This makes "stage_platform" (which contains "tag") an annotation.
            string cat  = (rawCategory ?? "").ToLowerInvariant();
            // Normalize the filename too — real Revit content uses underscores
            // and hyphens (riser_clamp, b-line, power-strut) while our
            // keyword lists are written with spaces.
            string name = (fileName    ?? "").ToLowerInvariant()
                                              .Replace('_', ' ')
                                              .Replace('-', ' ');

            // Title blocks are checked first so their names never land in
            // another folder.
            if (cat.Contains("title block") || cat.Contains("titleblock") ||
                name.Contains("titleblock") || name.Contains("title block"))
                return "Title Blocks";

            // Only the filename is tested for "transition", and only inside this group. A
            // transition family with a generic category and no tag-like text falls through to the
            // later rules.
            if (cat.Contains("tag") || cat.Contains("annotation") ||
                cat.Contains("symbol") || name.Contains("tag"))
            {
                // Transition symbols get their own folder; everything else
                // in this group goes to Annotations.
                if (name.Contains("transition"))
                    return "Transitions";
                return "Annotations";
            }

            // Exact-Revit-category matches first (author intent is
            // authoritative when present), BEFORE keyword sniffing —
            // otherwise a "Riser Strap" filename would always land in
            // Supports even if someone explicitly tagged it Pipe
            // Accessories in Revit. Keyword sniffing is a fallback for
            // Revit's "General" bucket, not an override.
            if (cat.Contains("pipe accessory") || cat.Contains("pipe accessories"))
                return "Pipe Accessories";
            // These category tests run before the filename keyword list, so a family with an
            // explicit Revit category is never moved by a filename keyword. The same holds for
            // the two category checks on the lines above.
            if (cat.Contains("mechanical equipment"))
                return "Mechanical Equipment";
            if (cat.Contains("plumbing fixture")) return "Plumbing Fixtures";
            if (cat.Contains("sprinkler"))        return "Sprinklers";
            if (cat.Contains("electrical"))       return "Electrical";
            // Any category containing "electrical" is caught first. For example, "Electrical
            // Fixtures" goes to Electrical and never reaches the lighting test.
            if (cat.Contains("lighting"))         return "Lighting";

            // Category is Revit's "General" / "Generic Models" bucket (or
            // empty) — scan the filename for supports/hangers keywords or
            // category keywords. The first keyword in this list that the
            // name contains wins.
            string kw = MatchKeyword(name,
                "trapeze","hanger","clevis","riser clamp","half strap","strap","beam clamp",
                "rack","stand","kicker","saddle",
                "sleeve",
                "embed","anchor","drop in","wedge","screw anchor","expansion anchor",
                "strut","channel","unistrut","powerstrut","b line",
                // Pipe accessories
                "valve","strainer","gauge","meter","actuator",
                "pump","tank","expansion vessel","air separator",
                // Duct accessories
                "damper","diffuser","grille","register",
                // Generic fitting
                "fitting");

            // The keyword list order matters because the first contained keyword wins. For
            // example, "strap" before "strut" sends "strut_strap" to Hangers. "anchor" comes
            // before "expansion anchor", so the longer anchor keywords never decide the result;
            // they map to the same folder anyway.
            if (kw != null)
            {
                if (kw == "trapeze" || kw == "hanger" || kw == "clevis" ||
                    kw == "riser clamp" || kw == "half strap" || kw == "strap" ||
                    kw == "beam clamp")
                    return "Hangers";
                if (kw == "rack" || kw == "stand" ||
                    kw == "kicker" || kw == "saddle")
                    return "Racks & Stands";
                if (kw == "sleeve") return "Sleeves";
                if (kw == "embed" || kw == "anchor" || kw == "drop in" ||
                    kw == "wedge" || kw == "screw anchor" || kw == "expansion anchor")
                    return "Embeds & Anchors";
                if (kw == "strut" || kw == "channel" || kw == "unistrut" ||
                    kw == "powerstrut" || kw == "b line")
                    return "Strut & Channel";
                if (kw == "valve" || kw == "strainer" || kw == "gauge" ||
                    kw == "meter" || kw == "actuator")
                    return "Pipe Accessories";
                if (kw == "pump" || kw == "tank" ||
                    kw == "expansion vessel" || kw == "air separator")
                    return "Mechanical Equipment";
                if (kw == "damper" || kw == "diffuser" ||
                    kw == "grille" || kw == "register")
                    return "Air Distribution";
                if (kw == "fitting") return "Fittings";
            }

            // Generic fallback — preserve raw category but capitalize its
            // first letter so you don't end up with a lower-case subfolder.
            if (!string.IsNullOrEmpty(rawCategory))
            {
                // The remaining category text is kept as the folder name, with only its first
                // letter raised. It is not passed through the filename sanitizer, so any
                // path-invalid characters in the category would reach Path.Combine as they are.
                var trimmed = rawCategory.Trim();
                if (trimmed.Length > 0)
                    return char.ToUpper(trimmed[0]) + trimmed.Substring(1);
            }
            // Reached only when the category is empty or whitespace and no keyword matched.
            return "Misc";
        }

        private static string MatchKeyword(string text, params string[] candidates)
        {
            // A null result means no match. Callers rely on that to reach their ?? fallback.
            if (string.IsNullOrEmpty(text)) return null;
            foreach (var c in candidates)
                if (text.Contains(c)) return c;
            return null;
        }


        // ── Pull existing project families into the library folder ──
        // Walk every editable Family loaded in the active document, open it
        // with EditFamily, SaveAs to `targetDir\<classifier>\<Name>.rfa`,
        // then close the family document without saving changes (we're
        // just exporting a copy, not editing it).
        private static JObject LibraryPullFromProject(Document doc, JObject payload)
        {
            if (doc == null)
                return new JObject { ["ok"] = false, ["error"] = "No active document." };

            string targetDir = (string)payload?["targetDir"];
            if (string.IsNullOrWhiteSpace(targetDir))
                targetDir = FentaRel.Services.FamilyLibraryService.BundledLibraryRoot;

            // Optional filter — "annotations" limits the pull to annotation
            // families; anything else pulls all of them.
            string kindFilter = ((string)payload?["kind"] ?? "all").ToLowerInvariant();

            try { Directory.CreateDirectory(targetDir); }
            catch (Exception ex)
            {
                return new JObject
                {
                    ["ok"]    = false,
                    ["error"] = "Could not create target: " + ex.Message,
                };
            }

            // Only editable families with a category.
            var candidates = new FilteredElementCollector(doc)
                .OfClass(typeof(Family))
                .Cast<Family>()
                .Where(f => f != null
                         && f.IsEditable
                         && f.FamilyCategory != null);

            // Only the exact value "annotations" narrows the pull. Any other value, including a
            // missing kind, exports every editable, categorized family.
            if (kindFilter == "annotations")
            {
                candidates = candidates.Where(f =>
                {
                    try { return f.FamilyCategory.CategoryType == CategoryType.Annotation; }
                    catch { return false; }
                });
            }

            // Skip families without a real category.
            candidates = candidates.Where(f =>
            {
                // "<No Category>" is compared by its literal display name. A localized Revit could
                // show a different string and let such families through.
                try { return (f.FamilyCategory?.Name ?? "") != "<No Category>"; }
                catch { return false; }
            });

            // Materializing the list makes the count reported as "scanned" match the set that was
            // actually iterated.
            var families = candidates.ToList();

            int exported = 0, skipped = 0, failed = 0;
            var log      = new System.Collections.Generic.List<string>();
            var byCat    = new System.Collections.Generic.Dictionary<string, int>(StringComparer.Ordinal);

            foreach (var f in families)
            {
                string name = "";
                try { name = f.Name ?? ""; } catch { }
                // A family whose name cannot be read is skipped without a log line, so skipped can
                // exceed the number of logged SKIP lines.
                if (string.IsNullOrEmpty(name)) { skipped++; continue; }

                string catName = "";
                try { catName = f.FamilyCategory?.Name ?? ""; } catch { }
                string subfolder = ClassifyForLibrary(catName, name);
                string catFolder = Path.Combine(targetDir, subfolder);
                try { Directory.CreateDirectory(catFolder); } catch { }

                string safeName = FentaRel.Services.RfaMetadataExtractor
                                    .SanitizeForFilename(name);
                if (string.IsNullOrEmpty(safeName)) safeName = "Family";

                string dest = Path.Combine(catFolder, safeName + ".rfa");
                // Dest is made unique before SaveAs. OverwriteExistingFile therefore only matters
                // if a file appears between the check and the save. Re-running the pull creates
                // "_2" copies instead of replacing earlier exports.
                int n = 2;
                while (File.Exists(dest))
                {
                    dest = Path.Combine(catFolder, $"{safeName}_{n}.rfa");
                    n++;
                }

                // Open the family for editing. SaveAs / Close on the family
                // document don't touch the host project's transaction state.
                Document fdoc = null;
                // EditFamily cannot be called while the host document has an open transaction.
                // This handler opens none, so it must be invoked outside one.
                try { fdoc = doc.EditFamily(f); }
                catch (Exception ex)
                {
                    failed++;
                    log.Add($"FAIL EditFamily '{name}' ({catName}): {ex.Message}");
                    continue;
                }

                // A null result is counted as skipped, not failed, and the loop continues without
                // a Close call.
                if (fdoc == null)
                {
                    skipped++;
                    log.Add($"SKIP {name} ({catName}): EditFamily returned null");
                    continue;
                }

                try
                {
                    var saveOpts = new SaveAsOptions { OverwriteExistingFile = true };
                    fdoc.SaveAs(dest, saveOpts);
                    exported++;
                    // Counts are kept per subfolder, not per Revit category, so several categories
                    // that classify to the same folder add into one entry.
                    if (!byCat.ContainsKey(subfolder)) byCat[subfolder] = 0;
                    byCat[subfolder]++;
                    log.Add($"OK {name} → {subfolder}\\{Path.GetFileName(dest)}");
                }
                catch (Exception ex)
                {
                    failed++;
                    log.Add($"FAIL SaveAs '{name}': {ex.Message}");
                }
                finally
                {
                    // Close discards the family document in memory — which
                    // is what we want: exporting a copy must not mutate the
                    // host project.
                    try { fdoc.Close(false); } catch { }
                }
            }

            // Top-up the canonical library list so the new folder is picked
            // up on next workspace open. Matches what library-consolidate does.
            try
            {
                var cur = FentaRel.Models.LibrarySettings.Load(
                    FentaRel.Models.LibrarySettings.DefaultPath);
                if (cur.Folders == null) cur.Folders = new System.Collections.Generic.List<string>();
                if (!cur.Folders.Any(f =>
                        string.Equals(f, targetDir, StringComparison.OrdinalIgnoreCase)))
                {
                    cur.Folders.Add(targetDir);
                    cur.Save();
                }
            }
            catch { /* best-effort */ }

            var jBy = new JObject();
            // Categories are emitted largest count first. Ties follow dictionary order.
            foreach (var kv in byCat.OrderByDescending(x => x.Value))
                jBy[kv.Key] = kv.Value;

            return new JObject
            {
                ["ok"]         = true,
                ["exported"]   = exported,
                ["skipped"]    = skipped,
                ["failed"]     = failed,
                ["scanned"]    = families.Count,
                ["targetDir"]  = targetDir,
                ["byCategory"] = jBy,
                ["log"]        = new JArray(log.Cast<object>().ToArray()),
                ["projectName"] = TryReadProjectName(doc),
            };
        }

        // Best-effort active-project name:
        //   1) doc.Title                — "Project1" (unsaved) or the file stem
        //   2) ProjectInformation.Name  — user-defined (empty by default)
        //   3) the file-path stem
        // Returning '' means the JS UI should show nothing.
        private static string TryReadProjectName(Document doc)
        {
            try
            {
                if (doc == null) return "";
                // Title is almost always non-empty, so the ProjectInformation and path fallbacks
                // rarely run. An unsaved project reports its default title, not an empty string.
                if (!string.IsNullOrEmpty(doc.Title)) return doc.Title;
                if (doc.ProjectInformation != null &&
                    !string.IsNullOrEmpty(doc.ProjectInformation.Name))
                    return doc.ProjectInformation.Name;
                return System.IO.Path.GetFileNameWithoutExtension(doc.PathName ?? "");
            }
            catch { return ""; }
        }

        // --------------------------------------------------------------
        //  Dialog launch helpers
        // --------------------------------------------------------------

        // Resolves the Revit main window handle on demand. Falls back to the
        // current process main window handle when the API isn't reachable.
        private static System.IntPtr OwnerHwnd()
        {
            try
            {
                // When no shared UI application is available, the process main window is used.
                // That handle can be zero if this process has no visible main window.
                var uiApp = App.SharedUIApp;
                if (uiApp != null)
                    return uiApp.MainWindowHandle;
            }
            catch { /* fall through */ }
            return System.Diagnostics.Process
                         .GetCurrentProcess().MainWindowHandle;
        }

        // Launch the Parts Mapper dialog.
        private static JObject FabLaunchPartsMapper(UIDocument uidoc)
        {
            if (uidoc == null)
                return new JObject { ["ok"] = false, ["error"] = "No active document." };
            var doc = uidoc.Document;
            try
            {
                using (var dlg = new FentaRel.UI.PartsMapperForm(doc, uidoc))
                {
                    dlg.ShowDialog(new RevitWindowHandle(OwnerHwnd()));
                }
                return new JObject { ["ok"] = true };
            }
            catch (Exception ex)
            {
                return new JObject { ["ok"] = false, ["error"] = ex.Message };
            }
        }

        // Launch the ITM Editor modal against the current fabrication
        // part selection, falling back to every fabrication part in the document.
        // Returns { ok, changed }.
        private static JObject FabLaunchItmEditor(UIDocument uidoc)
        {
            if (uidoc == null)
                return new JObject { ["ok"] = false, ["error"] = "No active document." };
            var doc = uidoc.Document;
            try
            {
                var selected = uidoc.Selection.GetElementIds()
                    .Select(id => doc.GetElement(id) as FabricationPart)
                    .Where(p => p != null)
                    .ToList();
                // An explicit selection always wins. The whole-document list is used only when no
                // selected element is a fabrication part, so a mixed selection edits only the
                // fabrication parts in it.
                var parts = selected.Any()
                    ? selected
                    : FentaRel.Helpers.ElementHelper.GetAllFabricationParts(doc).ToList();
                if (!parts.Any())
                    return new JObject
                    {
                        ["ok"]    = false,
                        ["error"] = "No fabrication parts selected or visible.",
                    };

                var svc        = new FentaRel.Services.ITMService(doc);
                var connSvc    = new FentaRel.Services.ConnectorDefaultService(doc);
                using (var dlg = new FentaRel.UI.ITMEditorForm(doc, parts, svc))
                {
                    var owner = new RevitWindowHandle(OwnerHwnd());
                    var result = dlg.ShowDialog(owner);
                    // Cancelling is reported as ok with cancelled set. No transaction is opened,
                    // so nothing changes in the document.
                    if (result != System.Windows.Forms.DialogResult.OK)
                        return new JObject { ["ok"] = true, ["cancelled"] = true };

                    // Apply parameter and connector changes inside a single
                    // transaction so the user can Ctrl+Z the whole editor
                    // pass as one unit.
                    var notChanged = new System.Collections.Generic.List<string>();
                    int changed = 0;
                    using (var tx = new Transaction(doc, "ITM Editor — Apply Changes"))
                    {
                        tx.Start();
                        foreach (var (key, value, elementIds) in dlg.PendingChanges)
                        {
                            // Element IDs are resolved again after the dialog closes. Parts
                            // deleted or replaced in the meantime become null and are dropped
                            // without being reported.
                            var targets = elementIds
                                .Select(id => doc.GetElement(id) as FabricationPart)
                                .Where(p => p != null)
                                .ToList();
                            changed += svc.SetParameter(targets, key, value, notChanged);
                        }
                        // Flush any per-part connector-spec overrides gathered
                        // by the dialog.
                        foreach (var (partId, connId, profileId) in dlg.PendingConnectorChanges)
                        {
                            var part = doc.GetElement(partId) as FabricationPart;
                            if (part == null) continue;
                            // A connector change that throws is swallowed. It does not count
                            // toward changed and does not appear in notChanged.
                            try { connSvc.TrySetSpecOnPart(part, connId, profileId); } catch { }
                        }
                        // When the commit does not succeed, the notChanged list and changed count
                        // are discarded. The caller only gets the rollback message.
                        if (tx.Commit() != TransactionStatus.Committed)
                            return new JObject
                            {
                                ["ok"]    = false,
                                ["error"] = "Revit rolled the ITM Editor changes back. Nothing was changed.",
                            };
                    }
                    // The warning dialog blocks until dismissed. The JSON result reaches the page
                    // only afterwards.
                    var warning = FentaRel.Services.ITMService.DescribeNotChanged(notChanged);
                    if (warning != null)
                        Autodesk.Revit.UI.TaskDialog.Show("ITM Editor", warning);

                    return new JObject
                    {
                        ["ok"]         = true,
                        ["changed"]    = changed,
                        ["notChanged"] = new JArray(notChanged.ToArray()),
                    };
                }
            }
            catch (Exception ex)
            {
                return new JObject { ["ok"] = false, ["error"] = ex.Message };
            }
        }

        // Launch the Migrate Services dialog. Returns a summary JSON that
        // the JS side uses to report "Migrated N of M parts".
        private static JObject FabLaunchMigrateServices(UIDocument uidoc)
        {
            if (uidoc == null)
                return new JObject { ["ok"] = false, ["error"] = "No active document." };
            try
            {
                var outcome = MigrateServicesCommand.Run(uidoc, OwnerHwnd());
                // Error is checked before Cancelled, so an outcome carrying both is reported as a
                // failure.
                if (outcome.Error != null)
                    return new JObject { ["ok"] = false, ["error"] = outcome.Error };
                if (outcome.Cancelled)
                    return new JObject { ["ok"] = true, ["cancelled"] = true };

                var jObj = new JObject
                {
                    ["ok"]       = true,
                    ["migrated"] = outcome.Migrated,
                    ["total"]    = outcome.TotalParts,
                };
                // Only emit the reconnect block when the reconnect pass
                // actually ran.
                if (outcome.ReconnectCandidates >= 0)
                {
                    jObj["reconnectCandidates"] = outcome.ReconnectCandidates;
                    jObj["reconnected"]         = outcome.ReconnectConnected;
                }
                return jObj;
            }
            catch (Exception ex)
            {
                return new JObject { ["ok"] = false, ["error"] = ex.Message };
            }
        }
    }
}
