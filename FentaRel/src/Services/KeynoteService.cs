/*
 * Reads the project's Revit keynote table into flat rows, writes those rows to a tab-delimited
 * text file, and loads a keynote file back into the project. ReadEntries is the shared reader:
 * ExtractToFile uses it to build the file, and ApplyFile uses it after committing to count what
 * Revit actually loaded. ApplyFile opens its own transaction, and EnsureKeynoteLegend runs inside
 * it, so a failed commit undoes both the load and any new legend. Most problems come back in
 * result objects rather than as exceptions.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using Autodesk.Revit.DB;

namespace FentaRel.Services
{
    /// <summary>
    /// Revit keynote-table helpers: read the current keynote table, dump it to a
    /// tab-delimited file, and load a keynote-table file into the project.
    /// </summary>
    public static class KeynoteService
    {
        // ── Read ────────────────────────────────────────────────────────────────

        public sealed class KeynoteRow
        {
            /// <summary>
            /// Each property starts as an empty string, and ReadEntries coalesces null node values,
            /// so the rows it builds hold no nulls.
            /// </summary>
            public string Key { get; set; } = "";
            public string ParentKey { get; set; } = "";
            public string Text { get; set; } = "";
        }

        /// <summary>
        /// Returns an empty list when the document, table or entry set is null, so callers cannot
        /// tell a missing table from an empty one.
        /// </summary>
        public static List<KeynoteRow> ReadEntries(Document doc)
        {
            var rows = new List<KeynoteRow>();
            if (doc == null) return rows;

            KeynoteTable table = KeynoteTable.GetKeynoteTable(doc);
            if (table == null) return rows;

            KeyBasedTreeEntries entries = table.GetKeyBasedTreeEntries();
            if (entries == null) return rows;

            KeyBasedTreeEntriesIterator it = entries.GetKeyBasedTreeEntriesIterator();
            // Reset puts the iterator before the first entry, so the first MoveNext yields the
            // first node.
            it.Reset();
            while (it.MoveNext())
            {
                KeyBasedTreeEntry node = it.Current;
                if (node == null) continue;
                // Only entries that are KeynoteEntry carry text; any other tree entry gets an
                // empty Text but keeps its key and parent.
                rows.Add(new KeynoteRow
                {
                    Key = node.Key ?? "",
                    ParentKey = node.ParentKey ?? "",
                    Text = (node as KeynoteEntry)?.KeynoteText ?? "",
                });
            }
            return rows;
        }

        /// <summary>Disk path of the keynote file currently linked to the project, or "" if embedded / unknown.</summary>
        public static string GetCurrentFilePath(Document doc)
        {
            // Every failure path, including any exception, returns an empty string, so callers
            // cannot tell why no path was found.
            try
            {
                if (doc == null) return "";
                KeynoteTable table = KeynoteTable.GetKeynoteTable(doc);
                if (table == null) return "";
                // Only a table held as an external file reference has a disk path, so embedded
                // tables stop here.
                if (!ExternalFileUtils.IsExternalFileReference(doc, table.Id)) return "";
                ExternalFileReference fileRef = ExternalFileUtils.GetExternalFileReference(doc, table.Id);
                if (fileRef == null) return "";
                ModelPath mp = fileRef.GetAbsolutePath();
                if (mp == null) return "";
                return ModelPathUtils.ConvertModelPathToUserVisiblePath(mp);
            }
            catch { return ""; }
        }

        public sealed class ExtractResult
        {
            public int Count { get; set; }
            public string SourcePath { get; set; } = "";
            public string OutPath { get; set; } = "";
            public List<KeynoteRow> Rows { get; set; } = new List<KeynoteRow>();
        }

        /// <summary>Write Key TAB Description TAB Parent for every keynote to <paramref name="outPath"/>.</summary>
        public static ExtractResult ExtractToFile(Document doc, string outPath)
        {
            // Only a blank path throws; a null document still writes an empty file and reports
            // zero rows, because ReadEntries returns an empty list.
            if (string.IsNullOrWhiteSpace(outPath))
                throw new ArgumentException("outPath is required.", nameof(outPath));

            List<KeynoteRow> rows = ReadEntries(doc);

            string dir = Path.GetDirectoryName(outPath);
            // GetDirectoryName gives an empty value for a bare file name, so folders are created
            // only when the path names one.
            if (!string.IsNullOrEmpty(dir)) Directory.CreateDirectory(dir);

            var sb = new StringBuilder();
            foreach (KeynoteRow r in rows)
            {
                // Tabs and line breaks in the text become spaces so each row stays on one line
                // with three columns, e.g. "Wall\tType\nA" becomes "Wall Type A"; keys are written
                // as they are.
                string txt = (r.Text ?? "").Replace('\t', ' ').Replace('\r', ' ').Replace('\n', ' ');
                // Columns are Key, Text, ParentKey, each row ending in CRLF.
                sb.Append(r.Key ?? "").Append('\t').Append(txt).Append('\t').Append(r.ParentKey ?? "").Append("\r\n");
            }
            // Writes UTF-8 without a byte-order mark and replaces any existing file.
            File.WriteAllText(outPath, sb.ToString(), new UTF8Encoding(encoderShouldEmitUTF8Identifier: false));

            return new ExtractResult
            {
                Count = rows.Count,
                SourcePath = GetCurrentFilePath(doc),
                OutPath = outPath,
                Rows = rows,
            };
        }

        // ── Apply ───────────────────────────────────────────────────────────────

        public sealed class ApplyResult
        {
            /// <summary>
            /// Set to true only after the transaction commits.
            /// </summary>
            public bool Ok { get; set; }
            public int Count { get; set; }
            public string Message { get; set; } = "";
            public string AppliedPath { get; set; } = "";
            public bool LegendCreated { get; set; }
            public string LegendName { get; set; } = "";
            public List<string> Warnings { get; set; } = new List<string>();
        }

        /// <summary>Load <paramref name="txtPath"/> as the project's keynote table and (optionally) rebuild the keynote legend.</summary>
        public static ApplyResult ApplyFile(Document doc, string txtPath, bool rebuildLegend)
        {
            var result = new ApplyResult();
            // Input problems come back as a Message with Ok still false rather than as exceptions.
            if (doc == null) { result.Message = "No document."; return result; }
            if (string.IsNullOrWhiteSpace(txtPath) || !File.Exists(txtPath))
            {
                result.Message = "Keynote file not found: " + txtPath;
                return result;
            }

            using (var t = new Transaction(doc, "FentaRel — Apply Keynote File"))
            {
                t.Start();

                KeynoteTable table = KeynoteTable.GetKeynoteTable(doc);
                if (table == null)
                {
                    // Rolls back explicitly before the early return from the started transaction.
                    t.RollBack();
                    result.Message = "No keynote table in this document.";
                    return result;
                }

                // The given path becomes an absolute local resource reference for the load.
                ModelPath mp = ModelPathUtils.ConvertUserVisiblePathToModelPath(txtPath);
                ExternalResourceReference extRef =
                    ExternalResourceReference.CreateLocalResource(
                        doc, ExternalResourceTypes.BuiltInExternalResourceTypes.KeynoteTable, mp, PathType.Absolute);

                var loadResults = new KeyBasedTreeEntriesLoadResults();
                // Problems reported during the load are collected in loadResults and copied into
                // Warnings below; they do not stop the apply.
                table.LoadFrom(extRef, loadResults);

                try
                {
                    IList<FailureMessage> failures = loadResults.GetFailureMessages();
                    if (failures != null)
                        foreach (FailureMessage fm in failures)
                            if (fm != null) result.Warnings.Add(fm.GetDescriptionText());
                }
                catch { /* older Revit / null list */ }

                if (rebuildLegend)
                {
                    try
                    {
                        // A legend failure only adds a warning, so the keynote load can still
                        // commit.
                        ViewSchedule legend = EnsureKeynoteLegend(doc, out bool created);
                        if (legend != null)
                        {
                            result.LegendCreated = created;
                            result.LegendName = legend.Name;
                        }
                    }
                    catch (Exception ex)
                    {
                        result.Warnings.Add("Legend: " + ex.Message);
                    }
                }

                TransactionStatus status = t.Commit();
                // If the commit fails, the legend was not kept either, so the legend fields are
                // cleared, with LegendName set to null.
                if (status != TransactionStatus.Committed)
                {
                    result.Message = "Revit did not commit the keynote changes.";
                    result.LegendCreated = false;
                    result.LegendName = null;
                    return result;
                }
            }

            result.AppliedPath = txtPath;
            // The count is read back from the table after commit, so it reflects what Revit
            // loaded, not the number of lines in the file.
            result.Count = ReadEntries(doc).Count;
            result.Ok = true;
            result.Message = "Applied " + result.Count + " keynote(s).";
            return result;
        }

        /// <summary>
        /// Find or create the project's keynote legend (schedule). Caller must have an open Transaction.
        /// </summary>
        private static ViewSchedule EnsureKeynoteLegend(Document doc, out bool created)
        {
            // Stays false unless a new legend is created.
            created = false;

            // Compared with each schedule definition's category id value to recognise an existing
            // legend.
            const long keynoteTagsCat = -2005029L;

            // Templates and the internal keynote schedule are skipped; if several schedules match,
            // the first one the collector returns is reused.
            ViewSchedule existing = new FilteredElementCollector(doc)
                .OfClass(typeof(ViewSchedule))
                .Cast<ViewSchedule>()
                .FirstOrDefault(v => v != null
                    && !v.IsTemplate
                    && !v.IsInternalKeynoteSchedule
                    && v.Definition != null
                    && v.Definition.CategoryId != null
                    && v.Definition.CategoryId.Value == keynoteTagsCat);

            if (existing != null) return existing;

            var legend = ViewSchedule.CreateKeynoteLegend(doc);
            // Set only after CreateKeynoteLegend returns, so an exception there leaves it false.
            created = true;
            try
            {
                // Applying Revit's default legend name is best-effort.
                string defName = ViewSchedule.GetDefaultNameForKeynoteLegend(doc);
                if (!string.IsNullOrEmpty(defName)) legend.Name = defName;
            }
            catch { /* name collision etc — keep Revit's generated name */ }
            return legend;
        }
    }
}
