/*
 * Turns CSV text into validated sheet rows of number, title and optional area. ReadRecords first
 * splits the text into records of raw fields and tags each record with the physical line where it
 * starts. Parse then picks the columns, either from a header row naming Number and Name or, when
 * neither appears, by position 0, 1 and 2, and checks every data row. Every problem surfaces as an
 * ArgumentException whose message carries the CSV line, so rows are returned only when all of them
 * pass.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;

namespace FentaRel.Services.Sheets
{
    internal static class SheetCsvParser
    {
        /// <summary>
        /// Numbers are compared ignoring case, so 'A101' in existingNumbers blocks 'a101' in the
        /// CSV; the returned rows keep the file's order.
        /// </summary>
        public static IReadOnlyList<SheetCsvRow> Parse(string csv, IEnumerable<string> existingNumbers = null)
        {
            if (string.IsNullOrWhiteSpace(csv)) throw new ArgumentException("CSV is empty.");
            List<Record> records = ReadRecords(csv);
            if (records.Count == 0) throw new ArgumentException("CSV contains no sheet rows.");
            // These defaults assume no header: number in column 0, name in 1, area in 2, and data
            // starting at the first record.
            int numberField = 0, nameField = 1, areaField = 2, first = 0; string[] header = records[0].Fields;
            int FindHeader(string text) { return Array.FindIndex(header, value => value.Trim().Equals(text, StringComparison.OrdinalIgnoreCase)); }
            int numberHeader = FindHeader("Number"), nameHeader = FindHeader("Name");
            // A header is recognized when either Number or Name appears as a trimmed,
            // case-insensitive cell; for example the header 'Name,Number' gives numberField 1 and
            // nameField 0.
            if (numberHeader >= 0 || nameHeader >= 0)
            {
                if (numberHeader < 0 || nameHeader < 0) throw Invalid(records[0].Line, "Headers must contain both Number and Name.");
                foreach (string key in new[] { "Number", "Name", "Area" })
                    if (header.Count(value => value.Trim().Equals(key, StringComparison.OrdinalIgnoreCase)) > 1)
                        throw Invalid(records[0].Line, "The " + key + " header appears more than once.");
                // Area is optional; FindHeader returns -1 when it is absent, which gives every row
                // an empty area.
                numberField = numberHeader; nameField = nameHeader; areaField = FindHeader("Area"); first = 1;
            }

            var existing = new HashSet<string>(existingNumbers ?? Enumerable.Empty<string>(), StringComparer.OrdinalIgnoreCase);
            var imported = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            var rows = new List<SheetCsvRow>();
            for (int index = first; index < records.Count; index++)
            {
                Record record = records[index];
                // A row too short to reach both required columns fails here rather than indexing
                // past Fields, while a short row missing only the area column is accepted.
                if (record.Fields.Length <= Math.Max(numberField, nameField))
                    throw Invalid(record.Line, "A sheet number and title are required.");
                string number = record.Fields[numberField].Trim(), name = record.Fields[nameField].Trim();
                string area = areaField >= 0 && areaField < record.Fields.Length ? record.Fields[areaField].Trim() : "";
                if (number.Length == 0 || name.Length == 0) throw Invalid(record.Line, "A sheet number and title are required.");
                // Add returns false on the second sighting of a number, so the error names the
                // line of the repeat, not the first occurrence.
                if (!imported.Add(number)) throw Invalid(record.Line, "Sheet number '" + number + "' is repeated in this CSV.");
                if (existing.Contains(number)) throw Invalid(record.Line, "Sheet number '" + number + "' already exists. CSV import creates new sheets; use Rename for existing sheets.");
                rows.Add(new SheetCsvRow(record.Line, number, name, area));
            }
            // Reached when the file holds only a header row.
            if (rows.Count == 0) throw new ArgumentException("CSV contains no sheet rows after the header.");
            return rows;
        }

        /// <summary>
        /// Line is the physical line where the record began, which differs from the record's index
        /// once blank lines, comment lines or quoted line breaks are involved.
        /// </summary>
        private sealed class Record { public readonly int Line; public readonly string[] Fields; public Record(int line, string[] fields) { Line = line; Fields = fields; } }

        /// <summary>
        /// A character-by-character state machine: quoted means inside a quoted field, and
        /// afterQuote means one was just closed, so only spaces or tabs may follow before a comma
        /// or line end.
        /// </summary>
        private static List<Record> ReadRecords(string csv)
        {
            var records = new List<Record>(); var fields = new List<string>(); var field = new StringBuilder(); bool quoted = false, afterQuote = false;
            int line = 1, recordLine = 1;
            void EndField() { fields.Add(field.ToString()); field.Clear(); afterQuote = false; }
            // Records whose fields are all blank are dropped, so empty lines and lines of only
            // commas produce nothing.
            void EndRecord() { EndField(); if (fields.Any(value => !string.IsNullOrWhiteSpace(value))) records.Add(new Record(recordLine, fields.ToArray())); fields.Clear(); }
            // Starting at index 1 skips a leading UTF-8 byte order mark.
            for (int i = csv.Length > 0 && csv[0] == '\uFEFF' ? 1 : 0; i < csv.Length; i++)
            {
                char c = csv[i];
                if (quoted)
                {
                    // A doubled quote inside a quoted field is a literal quote; a single one
                    // closes the field.
                    if (c == '"') { if (i + 1 < csv.Length && csv[i + 1] == '"') { field.Append('"'); i++; } else { quoted = false; afterQuote = true; } continue; }
                    field.Append(c);
                    // Line breaks inside quoted text are counted so later error lines stay
                    // accurate; a \r directly followed by \n is counted once, at the \n.
                    if (c == '\n' || (c == '\r' && (i + 1 == csv.Length || csv[i + 1] != '\n'))) line++;
                    continue;
                }
                if (c == ',') { EndField(); continue; }
                if (c == '\r' || c == '\n')
                {
                    // A \r\n pair is consumed as one break, and recordLine moves on so the next
                    // record reports the line where it starts.
                    EndRecord(); if (c == '\r' && i + 1 < csv.Length && csv[i + 1] == '\n') i++;
                    line++; recordLine = line; continue;
                }
                if (afterQuote) { if (c != ' ' && c != '\t') throw Invalid(line, "Unexpected text after a closing quote."); continue; }
                if (c == '"')
                {
                    // An opening quote is allowed only at the start of a field, and leading
                    // whitespace before it is discarded; for example ab"c fails here.
                    if (!string.IsNullOrWhiteSpace(field.ToString())) throw Invalid(line, "Quotes inside a field must be escaped as double quotes in a quoted field.");
                    field.Clear(); quoted = true; continue;
                }
                // A # as the first non-blank character of a record turns the whole line into a
                // comment, skipped up to and including its line break.
                if (c == '#' && fields.Count == 0 && string.IsNullOrWhiteSpace(field.ToString()))
                {
                    field.Clear();
                    while (i < csv.Length && csv[i] != '\r' && csv[i] != '\n') i++;
                    if (i < csv.Length)
                    {
                        if (csv[i] == '\r' && i + 1 < csv.Length && csv[i + 1] == '\n') i++;
                        line++; recordLine = line;
                    }
                    continue;
                }
                field.Append(c);
            }
            // The error reports the line where the record with the unclosed quote began.
            if (quoted) throw Invalid(recordLine, "A quoted field is missing its closing quote.");
            // Flushes a last record that has no trailing line break; afterQuote covers a final
            // field that was an empty quoted string.
            if (field.Length > 0 || fields.Count > 0 || afterQuote) EndRecord();
            return records;
        }

        private static ArgumentException Invalid(int line, string message) { return new ArgumentException("CSV line " + line + ": " + message); }
    }
}
