/*
 * Creates one drafting view per DWG file and imports that file into it, all inside a single Revit
 * transaction. Insert finds a drafting view type and collects existing view names, then for each
 * readable file builds a cleaned, unique name with SanitizeViewName and UniqueName, creates the
 * view and imports. A failed import deletes its view, and each outcome is tallied in a Result with
 * counts and per-file messages.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Autodesk.Revit.DB;

namespace FentaRel.Services
{
    // Inserts 2D DWG drawings as Drafting views, each imported into its own view. Must run on the Revit API thread.
    public static class DetailInserter
    {
        public static Result Insert(Document doc, IEnumerable<string> files, ImportUnit unit)
        {
            var result = new Result();
            // Null inputs give an empty result rather than an exception.
            if (doc == null || files == null)
            {
                return result;
            }

            // The first drafting view family type found is used for every created view.
            ViewFamilyType viaType = new FilteredElementCollector(doc).OfClass(typeof(ViewFamilyType))
                .Cast<ViewFamilyType>()
                .FirstOrDefault(v => v.ViewFamily == ViewFamily.Drafting);
            if (viaType == null)
            {
                throw new InvalidOperationException("No Drafting view type in this project.");
            }

            // Case-insensitive, so names that differ only in case count as taken; templates are
            // left out.
            var used = new HashSet<string>(
                new FilteredElementCollector(doc).OfClass(typeof(View)).Cast<View>()
                    .Where(v => !v.IsTemplate).Select(v => v.Name),
                StringComparer.OrdinalIgnoreCase);

            // Shared by every import: the drawing goes only into the target view, at the origin,
            // in black and white, with hidden layers included.
            var dwgOptions = new DWGImportOptions
            {
                ThisViewOnly = true,
                Placement = ImportPlacement.Origin,
                OrientToView = false,
                AutoCorrectAlmostVHLines = false,
                Unit = unit,
                ColorMode = ImportColorMode.BlackAndWhite,
                VisibleLayersOnly = false
            };

            using (var trans = new Transaction(doc, "FentaRel: Insert Details"))
            {
                trans.Start();
                foreach (string file in files)
                {
                    // Blank or missing paths are skipped and counted neither as success nor
                    // failure.
                    if (string.IsNullOrWhiteSpace(file) || !File.Exists(file))
                    {
                        continue;
                    }

                    // Example: 'Plan?' becomes 'Plan'; if 'Plan' is already taken, the name
                    // becomes 'Plan (2)'.
                    string viewName = UniqueName(SanitizeViewName(Path.GetFileNameWithoutExtension(file)), used);
                    ViewDrafting view = null;
                    try
                    {
                        view = ViewDrafting.Create(doc, viaType.Id);
                        view.Name = viewName;
                        ElementId imported;
                        // Success needs both a true return and a valid element id.
                        if (doc.Import(file, dwgOptions, view, out imported) && imported != ElementId.InvalidElementId)
                        {
                            // The name is reserved only on success; after a failure the view is
                            // deleted, so its name is free again.
                            used.Add(viewName);
                            result.Ok++;
                        }
                        else
                        {
                            // Removes the view just created so the failure leaves no empty
                            // drafting view.
                            doc.Delete(view.Id);
                            result.Fail++;
                            result.Failed.Add(Path.GetFileName(file) + " — import returned false");
                        }
                    }
                    catch (Exception ex)
                    {
                        // one failing DWG doesn't take down the rest.
                        try { if (view != null) { doc.Delete(view.Id); } } catch { }
                        result.Fail++;
                        result.Failed.Add(Path.GetFileName(file) + " — " + ex.Message);
                    }
                }
                // One commit covers every successful import; failed files have already had their
                // views removed.
                trans.Commit();
            }

            return result;
        }

        public static string SanitizeViewName(string raw)
        {
            if (string.IsNullOrWhiteSpace(raw))
            {
                return "Detail";
            }

            // View names can't contain \ : { } [ ] | ; < > ? ` ~ (and DWG leftovers like {X}).
            char[] invalid = { '\\', '/', ':', '*', '?', '"', '<', '>', '|', '{', '}', '[', ']', ';', '`', '~' };
            // Each invalid character becomes a hyphen, then whitespace, edge hyphens and any
            // whitespace they exposed are trimmed: ' -Plan- ' gives 'Plan'.
            string clean = new string(raw.Select(c => invalid.Contains(c) ? '-' : c).ToArray()).Trim().Trim('-').Trim();
            // A name made only of invalid characters, such as '??', ends up empty and falls back
            // to 'Detail'.
            return string.IsNullOrWhiteSpace(clean) ? "Detail" : clean;
        }

        private static string UniqueName(string baseName, HashSet<string> used)
        {
            if (!used.Contains(baseName))
            {
                return baseName;
            }
            // Suffixes start at 2: with 'A' and 'A (2)' taken, the result is 'A (3)'.
            int i = 2;
            while (used.Contains($"{baseName} ({i})"))
            {
                i++;
            }
            return $"{baseName} ({i})";
        }

        public class Result
        {
            /// <summary>
            /// Ok counts imported files, Fail counts failed ones, and Failed holds one message per
            /// failure, starting with the file name.
            /// </summary>
            public int Ok;
            public int Fail;
            public readonly List<string> Failed = new List<string>();
        }
    }
}
