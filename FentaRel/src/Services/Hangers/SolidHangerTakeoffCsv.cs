/*
 * Turns a finished hanger takeoff report, held as JSON, into CSV text for either its purchasing
 * list or its rod cut list. Export first rejects any report that is not the expected schema, is
 * not marked complete, or still has issues. It then writes a fixed header and one row per entry.
 * Text and Numeric check each field's JSON type and format it, and Append and Cell join and escape
 * the cells.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using Newtonsoft.Json.Linq;

namespace FentaRel.Services.Hangers
{
    public static class SolidHangerTakeoffCsv
    {
        public static string Export(JObject report, string section)
        {
            if (section != "purchasing" && section != "rods")
                throw new ArgumentException("Choose purchasing or rods for this export.", "section");
            // The export is refused unless the report is marked complete with a boolean true and
            // its issues array is empty; a missing, non-boolean or false "complete" also fails
            // here.
            if (report == null
                || (string)report["schema"] != "fentarel.hanger-takeoff/1"
                || report["complete"] == null || report["complete"].Type != JTokenType.Boolean
                || !(bool)report["complete"]
                || !(report["issues"] is JArray)
                || ((JArray)report["issues"]).Count != 0)
                throw new InvalidOperationException("Resolve the incomplete hanger records before exporting a purchasing or rod cut list.");

            string arrayName = section == "purchasing" ? "purchasing" : "rodCuts";
            JArray rows = report[arrayName] as JArray;
            // Every element of the chosen array must be a JSON object, so a single string or
            // number among the rows fails the whole export rather than being skipped.
            if (rows == null || rows.Count != rows.OfType<JObject>().Count())
                throw new InvalidOperationException("The selected hanger report is malformed. Refresh it before exporting.");
            StringBuilder output = new StringBuilder();
            Append(output, section == "purchasing"
                ? new[] { "Component", "Manufacturer", "Model", "Description", "Size", "Quantity", "Unit", "Review status", "Review notes" }
                : new[] { "Rod diameter (in)", "Cut length (in)", "Quantity", "Total length (ft)", "Review status", "Review notes" });
            foreach (JObject row in rows.OfType<JObject>())
            {
                // Both review fields are checked before they are cast, so a row missing them fails
                // with a clear message instead of a cast exception.
                if (row["reviewRequired"] == null || row["reviewRequired"].Type != JTokenType.Boolean || !(row["reviewReasons"] is JArray)
                    || ((JArray)row["reviewReasons"]).Any(reason => reason.Type != JTokenType.String))
                    throw new InvalidOperationException("The report's selection-review information is malformed. Refresh it before exporting.");
                string review = (bool)row["reviewRequired"] ? "Review required" : "No report flags";
                // Reasons are joined with "; ", so ["a","b"] becomes "a; b", and an empty array
                // gives an empty notes cell.
                string notes = string.Join("; ", ((JArray)row["reviewReasons"]).Values<string>());
                string quantity = Numeric(row, "quantity", true);
                if (section == "purchasing")
                    Append(output, new[] { Text(row, "component"), Text(row, "manufacturer"), Text(row, "model"), Text(row, "description"), Text(row, "size"), quantity, Text(row, "unit"), review, notes });
                else
                    Append(output, new[] { Numeric(row, "diameterInches"), Numeric(row, "lengthInches"), quantity, Numeric(row, "totalLengthFeet"), review, notes });
            }
            return output.ToString();
        }

        private static string Text(JObject row, string name)
        {
            JToken value = row[name];
            // A missing or null text field becomes an empty cell, but a number or object in a text
            // field stops the export.
            if (value == null || value.Type == JTokenType.Null)
                return "";
            if (value.Type != JTokenType.String)
                throw new InvalidOperationException("The report contains an invalid text field. Refresh it before exporting.");
            return (string)value;
        }

        /// <summary>
        /// Accepts only JSON integers or floats greater than zero. With integer set, 3.0 gives "3",
        /// while 2.5 or a value above int.MaxValue throws. Otherwise the output is rounded to six
        /// decimals, so 12.3456789 gives "12.345679". InvariantCulture keeps a dot as the decimal
        /// mark.
        /// </summary>
        private static string Numeric(JObject row, string name, bool integer = false)
        {
            JToken token = row[name];
            if (token == null || (token.Type != JTokenType.Integer && token.Type != JTokenType.Float))
                throw new InvalidOperationException("The report contains an invalid quantity or rod dimension. Refresh it before exporting.");
            double value = (double)token;
            if (double.IsNaN(value) || double.IsInfinity(value) || value <= 0 || (integer && (value != Math.Floor(value) || value > int.MaxValue)))
                throw new InvalidOperationException("The report contains an invalid quantity or rod dimension. Refresh it before exporting.");
            return value.ToString(integer ? "0" : "0.######", System.Globalization.CultureInfo.InvariantCulture);
        }

        private static void Append(StringBuilder output, IEnumerable<string> cells)
        {
            // Each row, including the header, ends in CRLF, so the returned text ends with a line
            // break.
            output.Append(string.Join(",", cells.Select(Cell))).Append("\r\n");
        }

        private static string Cell(string value)
        {
            value = value ?? "";
            int start = 0;
            // Leading whitespace, control characters, BOM and zero-width spaces are skipped so a
            // formula sign hidden behind them is still found.
            while (start < value.Length
                && (char.IsWhiteSpace(value[start]) || char.IsControl(value[start])
                    || value[start] == '\uFEFF' || value[start] == '\u200B'))
                start++;
            // A text cell whose first visible character is =, +, - or @ gets an apostrophe prefix
            // so a spreadsheet shows it as text. For example, " =SUM(A1)" becomes "' =SUM(A1)".
            // Numeric cells never start with '-' because Numeric rejects values of zero or below.
            if (start < value.Length && (value[start] == '=' || value[start] == '+'
                                         || value[start] == '-' || value[start] == '@'))
                value = "'" + value;
            // Cells with commas, quotes, CR/LF or edge whitespace are wrapped in quotes with inner
            // quotes doubled, so He said "hi" becomes "He said ""hi""".
            return value.IndexOfAny(new[] { ',', '"', '\r', '\n' }) >= 0
                || value.Length > 0 && (char.IsWhiteSpace(value[0]) || char.IsWhiteSpace(value[value.Length - 1]))
                ? "\"" + value.Replace("\"", "\"\"") + "\""
                : value;
        }
    }
}
