/*
 * Turns layout points into export names, positive COGO numbers and comma- or tab-separated text.
 * AssignNames maps each persistent UniqueId to a point name, keeping a usable control ID or
 * deriving a hashed "FF" name; AssignCogoNumbers maps names to integers. Row carries one point's
 * coordinates and rod metadata, and ValidateRow with RodCode rejects non-finite values and
 * inconsistent rod fields before a line is formatted. The assignment and file-building methods
 * throw on the first bad input instead of returning a partial result.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace FentaRel.Services;

internal static class PointLayoutExportData
{
    /// <summary>
    /// Input to AssignNames: UniqueId is required and becomes the result key; ControlId becomes the
    /// name only when it passes the rules there.
    /// </summary>
    internal sealed class Identity
    {
        internal string UniqueId { get; set; }
        internal string ControlId { get; set; }
    }

    /// <summary>
    /// Null counts as empty, and the prefix match ignores case.
    /// </summary>
    internal static bool IsLpStamp(string value)
        => (value ?? "").StartsWith("FentaRel|LpPoint|", StringComparison.OrdinalIgnoreCase);

    internal static Dictionary<string, string> AssignNames(
        string documentKey, IEnumerable<Identity> identities)
    {
        if (string.IsNullOrWhiteSpace(documentKey))
            throw new InvalidOperationException("The project's persistent point identity could not be read.");
        // Materialized once so the checks and the naming loop see the same sequence.
        var all = identities.ToList();
        if (all.Any(p => p == null || string.IsNullOrWhiteSpace(p.UniqueId)))
            throw new InvalidOperationException("An LP point has no persistent identity.");
        // A usable control ID has 1 to 64 characters, starts with a letter or digit, continues
        // with letters, digits, '_' or '-', and must not be "FF" plus 12 hex digits in any case,
        // which is the shape StableName produces, so a supplied ID cannot take a generated name.
        bool safe(string value) => !string.IsNullOrEmpty(value)
            && !System.Text.RegularExpressions.Regex.IsMatch(value, @"\AFF[A-Fa-f0-9]{12}\z",
                System.Text.RegularExpressions.RegexOptions.IgnoreCase)
            && System.Text.RegularExpressions.Regex.IsMatch(value, "\\A[A-Za-z0-9][A-Za-z0-9_-]{0,63}\\z");
        // Duplicate usable control IDs are reported before anything is assigned; case is ignored,
        // so "CP1" and "cp1" conflict.
        if (all.Where(p => safe(p.ControlId)).GroupBy(p => p.ControlId, StringComparer.OrdinalIgnoreCase)
            .ToDictionary(g => g.Key, g => g.Count(), StringComparer.OrdinalIgnoreCase)
            .Any(pair => pair.Value > 1))
            throw new InvalidOperationException("Control point IDs are duplicated in this project. Give each control point a unique ID before exporting; no points were renamed.");
        var result = new Dictionary<string, string>(StringComparer.Ordinal);
        var used = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var identity in all)
        {
            // The hashed fallback depends only on the document key and UniqueId, so it repeats
            // across exports.
            string name = safe(identity.ControlId) ? identity.ControlId : StableName(documentKey, identity.UniqueId);
            // Rejects a UniqueId seen twice (exact case) and a name already taken ignoring case,
            // such as two hashed names sharing their 48-bit prefix.
            if (result.ContainsKey(identity.UniqueId) || !used.Add(name))
                throw new InvalidOperationException("LP point identities are duplicated; no point file was written.");
            result.Add(identity.UniqueId, name);
        }
        return result;
    }

    private static string StableName(string documentKey, string uniqueId)
    {
        // Length prefixes keep part boundaries fixed: key "AB" with id "C" gives "2:AB1:C", key
        // "A" with id "BC" gives "1:A2:BC".
        string raw = documentKey.Length.ToString(System.Globalization.CultureInfo.InvariantCulture)
            + ":" + documentKey
            + uniqueId.Length.ToString(System.Globalization.CultureInfo.InvariantCulture)
            + ":" + uniqueId;
        using var sha = System.Security.Cryptography.SHA256.Create();
        byte[] hash = sha.ComputeHash(System.Text.Encoding.UTF8.GetBytes(raw));
        // The first 6 hash bytes become 12 uppercase hex digits once the dashes are removed,
        // giving a 14-character name.
        return "FF" + BitConverter.ToString(hash, 0, 6).Replace("-", "");
    }

    // COGO numbers must be positive 32-bit signed integers. Positive numeric
    // names are kept; all other names use the fixed SHA-256 → positive signed
    // 31-bit projection. Supplied numbers are never silently rewritten.
    internal static Dictionary<string, int> AssignCogoNumbers(IEnumerable<string> allNames)
    {
        // Names compare exactly and numbers by value; a repeated name or a number already used
        // aborts the whole assignment.
        var result = new Dictionary<string, int>(StringComparer.Ordinal);
        var used = new HashSet<int>();
        using var sha = System.Security.Cryptography.SHA256.Create();
        foreach (string name in allNames)
        {
            if (string.IsNullOrEmpty(name))
                throw new InvalidOperationException("A COGO point has no stable identity.");
            // NumberStyles.None accepts digits only, so "+5", " 5" and values above int.MaxValue
            // are hashed, while "007" keeps 7 and then collides with a point named "7".
            if (!int.TryParse(name, System.Globalization.NumberStyles.None,
                System.Globalization.CultureInfo.InvariantCulture, out int value) || value <= 0)
            {
                byte[] hash = sha.ComputeHash(System.Text.Encoding.UTF8.GetBytes(name));
                // The first four hash bytes are read big-endian; a leading byte of 128 or more
                // makes the int negative, and the uint cast keeps the same bits.
                uint bits = (uint)((hash[0] << 24) | (hash[1] << 16) | (hash[2] << 8) | hash[3]);
                // The remainder lies in 0 to 2147483646, so adding 1 yields 1 to int.MaxValue
                // without overflow.
                value = (int)(bits % 2147483647U) + 1;
            }
            if (result.ContainsKey(name) || !used.Add(value))
                throw new InvalidOperationException("Stable COGO point numbers collide in this project. Export CSV, TXT or FieldLink CSV instead; no points were renumbered.");
            result.Add(name, value);
        }
        return result;
    }

    /// <summary>
    /// One exported point; RodIndex is zero-based and shown one-based, and the rod fields are
    /// checked only when PointKind is "rod".
    /// </summary>
    internal class Row
    {
        public string PointId { get; set; } = "";
        public int CogoPointNumber { get; set; }
        public string Code { get; set; } = "";
        public double X { get; set; }
        public double Y { get; set; }
        public double Z { get; set; }
        public string SleeveUid { get; set; } = "";
        public string SleeveMark { get; set; } = "";
        public string Service { get; set; } = "";
        public string Layer { get; set; } = "FentaRel_LpPoint";
        public string PointKind { get; set; } = "sleeve";
        public string HangerUniqueId { get; set; } = "";
        public int? RodIndex { get; set; }
        public double? RodLengthFeet { get; set; }
        public string SourceMode { get; set; } = "";
        public string ManualPointId { get; set; } = "";
        public string SourceDescription { get; set; } = "";
        public double? StructureExtensionFeet { get; set; }
        public double? DisplayDropFeet { get; set; }
    }
    internal static void RequireFinite(double value, string field)
    {
        if (double.IsNaN(value) || double.IsInfinity(value))
            throw new InvalidOperationException("An LP point has an invalid " + field + "; no point file was written.");
    }

    /// <summary>
    /// Four fixed decimals in invariant culture, e.g. 12.3 becomes "12.3000".
    /// </summary>
    internal static string Feet(double value)
    {
        RequireFinite(value, "coordinate");
        return value.ToString("F4", System.Globalization.CultureInfo.InvariantCulture);
    }
    /// <summary>
    /// Quotes only when a quote, comma, CR or LF is present, doubling inner quotes: a"b becomes
    /// "a""b". Null gives an empty field.
    /// </summary>
    internal static string Csv(string raw)
    {
        string s = raw ?? "";
        return s.IndexOfAny(new[] { '"', ',', '\r', '\n' }) >= 0
            ? "\"" + s.Replace("\"", "\"\"") + "\""
            : s;
    }

    /// <summary>
    /// Uppercases, turns each run of other characters into one underscore and trims the ends, e.g.
    /// "2.5000" becomes "2_5000"; an empty result returns the fallback.
    /// </summary>
    internal static string SafeCode(string value, string fallback)
    {
        string code = System.Text.RegularExpressions.Regex
            .Replace((value ?? "").ToUpperInvariant(), "[^A-Z0-9]+", "_").Trim('_');
        return string.IsNullOrEmpty(code) ? fallback : code;
    }

    internal static void ValidateTrimbleOrder(string order)
    {
        if (order != "name-code-nez" && order != "name-nez-code"
            && order != "name-xyz-description")
            throw new ArgumentException("Choose a supported FieldLink CSV column order before exporting.");
    }

    /// <summary>
    /// The description order writes X, Y, Z with up to 15 significant digits and a trailing comma
    /// matching the header's empty sixth column; the other orders put northing (Y) before easting
    /// (X) at four decimals, with the code before or after.
    /// </summary>
    internal static string TrimbleLine(Row row, string code, string order)
    {
        ValidateTrimbleOrder(order);
        ValidateRow(row);
        if (order == "name-xyz-description")
            return Csv(row.PointId) + "," + PreciseFeet(row.X) + "," + PreciseFeet(row.Y)
                + "," + PreciseFeet(row.Z) + "," + Csv(SampleDescription(row)) + ",";
        string nez = Feet(row.Y) + "," + Feet(row.X) + "," + Feet(row.Z);
        return order == "name-code-nez"
            ? Csv(row.PointId) + "," + Csv(code) + "," + nez
            : Csv(row.PointId) + "," + nez + "," + Csv(code);
    }

    internal static string TrimbleFile<T>(
        IEnumerable<T> rows, string order, Func<T, string> codeForRow) where T : Row
    {
        ValidateTrimbleOrder(order);
        var output = new System.Text.StringBuilder();
        // Only the description order has a header, and codeForRow is not called for it.
        if (order == "name-xyz-description")
            output.Append("Point Name,X,Y,Z,Description,\r\n");
        foreach (T row in rows)
            output.Append(TrimbleLine(row, order == "name-xyz-description" ? "" : codeForRow(row), order)).Append("\r\n");
        return output.ToString();
    }

    private static string PreciseFeet(double value)
    {
        RequireFinite(value, "coordinate");
        return value.ToString("G15", System.Globalization.CultureInfo.InvariantCulture);
    }

    /// <summary>
    /// Non-rod points fall back from source description to sleeve mark to a generic label; rod
    /// points always append the rod length.
    /// </summary>
    internal static string SampleDescription(Row row)
    {
        string desc = (row.SourceDescription ?? "").Trim();
        if (row.PointKind == "rod")
        {
            // Validating first guarantees RodLengthFeet, and RodIndex for non-manual rods, have
            // values before .Value is read.
            ValidateRow(row);
            bool manual = row.SourceMode == "manual";
            if (desc.Length == 0)
                desc = manual ? "Manual rod" : row.SourceMode == "solidCatalog" ? "Catalog hanger" : row.SourceMode == "directShapeRack" ? "DirectShape rack" : "Fabrication hanger";
            // A fabrication rod with index 0, length 2.5 and no description gives "Fabrication
            // hanger | rod 1 | modeled rod length 2.5 ft"; adding 1L avoids overflow at
            // int.MaxValue.
            return desc + (manual ? " | entered rod length " : " | rod " + (row.RodIndex.Value + 1L).ToString(System.Globalization.CultureInfo.InvariantCulture) + " | modeled rod length ") + PreciseFeet(row.RodLengthFeet.Value) + " ft";
        }
        if (desc.Length == 0) desc = (row.SleeveMark ?? "").Trim();
        if (desc.Length == 0) desc = row.PointKind == "control" ? "Control point" : "Layout point";
        return desc;
    }

    /// <summary>
    /// Every row passes ValidateRow, so one bad row aborts the file; the 17 header names follow the
    /// value order below.
    /// </summary>
    internal static string Structured(IEnumerable<Row> rows, bool tabs)
    {
        var output = new System.Text.StringBuilder();
        string sep = tabs ? "\t" : ",";
        output.Append(string.Join(sep, new[] { "PointID", "Code", "X_ft", "Y_ft", "Z_ft",
            "Layer", "SleeveUID", "Service", "SleeveMark", "PointKind", "HangerUID",
            "RodIndex0", "RodLength_ft", "StructureExtension_ft", "DisplayDrop_ft",
            "SourceMode", "ManualPointID" })).Append("\r\n");
        foreach (Row row in rows)
        {
            ValidateRow(row);
            string[] values = { row.PointId, row.Code, Feet(row.X), Feet(row.Y), Feet(row.Z),
                row.Layer, row.SleeveUid, row.Service, row.SleeveMark, row.PointKind,
                row.HangerUniqueId,
                row.RodIndex?.ToString(System.Globalization.CultureInfo.InvariantCulture) ?? "",
                OptionalFeet(row.RodLengthFeet), OptionalFeet(row.StructureExtensionFeet),
                OptionalFeet(row.DisplayDropFeet),
                row.SourceMode, row.ManualPointId };
            // Tab output replaces tabs and line breaks inside values with spaces rather than
            // quoting.
            output.Append(string.Join(sep, values.Select(value => tabs ? TabSafe(value) : Csv(value)))).Append("\r\n");
        }
        return output.ToString();
    }

    private static string OptionalFeet(double? value)
        => value.HasValue ? Feet(value.Value) : "";

    private static string TabSafe(string value)
        => (value ?? "").Replace('\t', ' ').Replace('\r', ' ').Replace('\n', ' ');

    private static bool IsBoundRodSource(string sourceMode)
        => sourceMode == "fabrication" || sourceMode == "solidCatalog" || sourceMode == "directShapeRack";

    internal static string RodCode(Row row)
    {
        if (row.PointKind != "rod") return "";
        // A bound rod needs a hanger source mode, a non-negative RodIndex, a hanger ID and no
        // manual ID.
        bool bound = IsBoundRodSource(row.SourceMode)
            && row.RodIndex.HasValue && row.RodIndex.Value >= 0
            && !string.IsNullOrWhiteSpace(row.HangerUniqueId)
            && string.IsNullOrEmpty(row.ManualPointId);
        // A manual rod has neither RodIndex nor hanger ID, and its ManualPointId must parse as a
        // 32-hex-digit GUID without dashes.
        bool manual = row.SourceMode == "manual" && !row.RodIndex.HasValue
            && string.IsNullOrEmpty(row.HangerUniqueId)
            && Guid.TryParseExact(row.ManualPointId, "N", out _);
        // NaN passes the <= 0 test but is rejected by Feet below.
        if ((!bound && !manual) || row.RodLengthFeet is null || row.RodLengthFeet <= 0)
            throw new InvalidOperationException("Rod point metadata is incomplete; no point file was written.");
        // Fabrication, RodIndex 0, length 2.5 gives "ROD_FABRICATION_R1_LEN_2_5000_FT"; a manual
        // rod omits the _R part.
        return "ROD_" + SafeCode(row.SourceMode, "SOURCE")
            + (bound ? "_R" + (row.RodIndex.Value + 1L).ToString(System.Globalization.CultureInfo.InvariantCulture) : "")
            + "_LEN_" + SafeCode(Feet(row.RodLengthFeet.Value), "0") + "_FT";
    }

    internal static void ValidateRow(Row row)
    {
        if (row == null || string.IsNullOrWhiteSpace(row.PointId))
            throw new InvalidOperationException("An LP point has no export identity.");
        RequireFinite(row.X, "easting");
        RequireFinite(row.Y, "northing");
        RequireFinite(row.Z, "elevation");
        if (row.PointKind != "rod") return;
        // Called only for its checks; the code is discarded.
        RodCode(row);
        // NaN passes the < 0 tests and infinity passes both, so the RequireFinite calls below
        // catch them.
        if (row.StructureExtensionFeet is null || row.DisplayDropFeet is null
            || row.StructureExtensionFeet < 0 || row.DisplayDropFeet < 0)
            throw new InvalidOperationException("Rod point dimensions are incomplete; no point file was written.");
        RequireFinite(row.StructureExtensionFeet.Value, "structure extension");
        RequireFinite(row.DisplayDropFeet.Value, "display drop");
    }

    internal static string RodDescription(Row row)
    {
        // RodCode guarantees RodIndex for bound modes; extension and drop are not validated here
        // and print empty when null.
        if (row.PointKind != "rod") return "";
        RodCode(row);
        bool bound = IsBoundRodSource(row.SourceMode);
        return (bound ? "ROD " + (row.RodIndex.Value + 1L).ToString(System.Globalization.CultureInfo.InvariantCulture)
            : "MANUAL ROD") + " | length " + Feet(row.RodLengthFeet.Value)
            + " ft | " + row.SourceMode + (bound ? " | hanger " + row.HangerUniqueId
                : " | manual point " + row.ManualPointId)
            + " | structure extension " + OptionalFeet(row.StructureExtensionFeet)
            + " ft | symbol drop " + OptionalFeet(row.DisplayDropFeet) + " ft";
    }
}
