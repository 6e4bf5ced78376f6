/*
 * Turns a sheet selection and rename options into a preview plan without touching Revit. Create
 * checks the options and orders the selected snapshots by natural sheet-number order. It then
 * derives each new number or title by prefix, literal find-and-replace or numbered template, and
 * records any per-row validation error. ValidateFinalNumbers marks rows whose final number would
 * clash, case-insensitively, with another sheet's final number; the session calls it again at
 * apply time against the current sheets.
 */
namespace FentaRel.Services.Sheets;

using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text.RegularExpressions;

/// <summary>Pure sheet-rename rules. These types cannot access the Revit API.</summary>
internal static class SheetRenamePlanner
{
    private const string InvalidCharacters = "\\:{}[]|;<>?`~";
    private static readonly Regex NumberToken = new("\\{(N+)\\}", RegexOptions.CultureInvariant);

    /// <summary>
    /// Returns null when the value is acceptable, otherwise a message that starts with the label,
    /// such as "Sheet number cannot be empty."
    /// </summary>
    public static string ValidateValue(string value, string label)
    {
        if (string.IsNullOrWhiteSpace(value)) return label + " cannot be empty.";
        if (value.Any(c => char.IsControl(c) || InvalidCharacters.IndexOf(c) >= 0))
            return label + " contains a character Revit does not allow.";
        return null;
    }

    public static SheetRenamePlan Create(IEnumerable<SheetRenameSnapshot> sheets, SheetRenameOptions options)
    {
        var snapshot = sheets.ToArray();
        SheetRenamePair[] empty = [];
        if (options is null) return new SheetRenamePlan(empty, "Missing rename options.");
        if (options.Field != "number" && options.Field != "name") return new SheetRenamePlan(empty, "Choose sheet numbers or sheet titles.");
        if (options.Mode != "prefix" && options.Mode != "replace" && options.Mode != "sequence") return new SheetRenamePlan(empty, "Choose prefix, find and replace, or sequence.");
        if (options.Field == "name" && options.Mode == "sequence") return new SheetRenamePlan(empty, "Use prefix or find and replace for sheet titles. Number sequences apply to sheet numbers.");
        if (options.Ids.Count == 0) return new SheetRenamePlan(empty, "Select at least one sheet.");
        if (options.Ids.Any(string.IsNullOrWhiteSpace) || options.Ids.Distinct(StringComparer.Ordinal).Count() != options.Ids.Count)
            return new SheetRenamePlan(empty, "Sheet selection contains missing or duplicate IDs. Reload and select the sheets again.");
        // An empty Find is rejected here because ReplaceLiteral cannot move past an empty match.
        if (options.Mode != "sequence" && options.Find.Length == 0) return new SheetRenamePlan(empty, "Enter the text to find.");

        if (options.Mode == "sequence")
        {
            if (options.Start < 0 || options.Step <= 0) return new SheetRenamePlan(empty, "Sequence start must be zero or greater, and step must be greater than zero.");
            if (!NumberToken.IsMatch(options.Template)) return new SheetRenamePlan(empty, "Include a number placeholder such as {N}, {NN}, or {NNN} in the sequence template.");
            // Each N sets one digit of zero-padded width, so this count caps the "D" format
            // precision used below.
            if (NumberToken.Matches(options.Template).Cast<Match>().Any(m => m.Groups[1].Length > 99))
                return new SheetRenamePlan(empty, "Sequence number placeholders may contain at most 99 N characters.");
        }

        var byId = snapshot.ToDictionary(s => s.Id, StringComparer.Ordinal);
        if (options.Ids.Any(id => !byId.ContainsKey(id))) return new SheetRenamePlan(empty, "A selected sheet no longer exists. Reload and select the sheets again.");
        // Sequence numbers follow the natural order of the current sheet numbers, not the
        // selection order, and the UniqueId gives a stable tie-break.
        var selected = options.Ids.Select(id => byId[id])
            .OrderBy(s => s.Number, NaturalNumberComparer)
            .ThenBy(s => s.Id, StringComparer.Ordinal)
            .ToArray();

        var pairs = new List<SheetRenamePair>();
        for (var i = 0; i < selected.Length; i++)
        {
            var sheet = selected[i];
            var original = options.Field == "number" ? sheet.Number : sheet.Name;
            var proposed = original;
            string error = null;
            try
            {
                if (options.Mode == "sequence")
                {
                    // Example: with Start 10, Step 5 and template "A{NNN}", the fourth sheet (i =
                    // 3) gets n = 25 and becomes "A025". The checked keyword turns an int overflow
                    // into the OverflowException handled below, so only that row gets an error.
                    int n = checked(options.Start + i * options.Step);
                    proposed = NumberToken.Replace(options.Template, m => n.ToString("D" + m.Groups[1].Length, CultureInfo.InvariantCulture));
                }
                else
                {
                    var comparison = options.MatchCase ? StringComparison.Ordinal : StringComparison.OrdinalIgnoreCase;
                    // Example: with Find "A" and Replace "AB", "A101" becomes "AB101", "AB101"
                    // stays as it is, and "X101" also stays because it does not start with Find.
                    if (options.Mode == "prefix")
                    {
                        // Repeating a prefix is conservative and idempotent: it is not duplicated.
                        proposed = (options.Replace.Length > options.Find.Length && options.Replace.StartsWith(options.Find, comparison) && original.StartsWith(options.Replace, comparison))
                            || !original.StartsWith(options.Find, comparison)
                            ? original
                            : options.Replace + original.Substring(options.Find.Length);
                    }
                    else proposed = ReplaceLiteral(original, options.Find, options.Replace, comparison);
                }
                error = ValidateValue(proposed, options.Field == "number" ? "Sheet number" : "Sheet title");
            }
            catch (OverflowException)
            {
                error = "Sequence exceeds the supported whole-number range.";
            }

            // Only the chosen field carries the proposed value, and the other field is copied
            // unchanged. Collision starts false and is set by ValidateFinalNumbers.
            pairs.Add(new SheetRenamePair(sheet.Id, sheet.Number, options.Field == "number" ? proposed : sheet.Number,
                sheet.Name, options.Field == "name" ? proposed : sheet.Name, false, error));
        }
        return ValidateFinalNumbers(snapshot, pairs);
    }

    public static SheetRenamePlan ValidateFinalNumbers(IEnumerable<SheetRenameSnapshot> all, IEnumerable<SheetRenamePair> pairs)
    {
        var commitments = pairs.ToArray();
        // ToDictionary throws on a repeated Id; Create has already rejected duplicate IDs.
        var targets = commitments.ToDictionary(p => p.Id, StringComparer.Ordinal);
        // Group every sheet in the document by its final number; a shared number is a collision.
        var duplicateNumbers = new HashSet<string>(
            all.GroupBy(s => targets.TryGetValue(s.Id, out var p) ? p.NewNumber : s.Number, StringComparer.OrdinalIgnoreCase)
               .Where(g => g.Count() > 1)
               .Select(g => g.Key),
            StringComparer.OrdinalIgnoreCase);

        // Only the plan's rows are returned, so a clash with an unselected sheet marks only the
        // selected row. Example: renaming A101 to "a102" while A102 stays puts two sheets in the
        // "A102" group, so the A101 row is marked.
        return new SheetRenamePlan(commitments.Select(row =>
            new SheetRenamePair(row.Id, row.OldNumber, row.NewNumber, row.OldName, row.NewName,
                duplicateNumbers.Contains(row.NewNumber), row.Error)), null);
    }

    public static readonly IComparer<string> NaturalNumberComparer = new NaturalComparer();

    private sealed class NaturalComparer : IComparer<string>
    {
        /// <summary>
        /// Compares runs of digits by numeric value and other characters case-insensitively, so
        /// "A2" sorts before "A10"; a null string counts as empty.
        /// </summary>
        public int Compare(string left, string right)
        {
            left ??= "";
            right ??= "";
            int a = 0, b = 0;
            while (a < left.Length && b < right.Length)
            {
                if (IsDigit(left[a]) && IsDigit(right[b]))
                {
                    int sa = a, sb = b;
                    while (a < left.Length && IsDigit(left[a])) a++;
                    while (b < right.Length && IsDigit(right[b])) b++;
                    // Leading zeros are skipped, but the last digit of a run is always kept, so
                    // "000" compares as "0".
                    int lo = sa, ro = sb;
                    while (lo < a - 1 && left[lo] == '0') lo++;
                    while (ro < b - 1 && right[ro] == '0') ro++;
                    // A longer significant run is the larger number, and runs of equal length
                    // compare digit by digit, which avoids parsing and any overflow on long runs.
                    int c = (a - lo).CompareTo(b - ro);
                    if (c != 0) return c;
                    c = string.CompareOrdinal(left, lo, right, ro, a - lo);
                    if (c != 0) return c;
                    // When the values are equal, the shorter run comes first, so "A1" sorts before
                    // "A01".
                    c = (a - sa).CompareTo(b - sb);
                    if (c != 0) return c;
                }
                else
                {
                    int c = char.ToUpperInvariant(left[a]).CompareTo(char.ToUpperInvariant(right[b]));
                    if (c != 0) return c;
                    a++; b++;
                }
            }
            // When one string runs out, the one with fewer characters left comes first, for
            // example "A1" before "A1B". A full tie is broken by ordinal comparison, so "a1" and
            // "A1" still get a consistent order.
            int diff = (left.Length - a).CompareTo(right.Length - b);
            return diff == 0 ? string.CompareOrdinal(left, right) : diff;
        }

        /// <summary>
        /// Accepts only ASCII digits; char.IsDigit would also accept digits from other scripts.
        /// </summary>
        private static bool IsDigit(char c) => c >= '0' && c <= '9';
    }

    /// <summary>
    /// Replaces every non-overlapping occurrence from left to right as literal text; for example,
    /// "A-1-1" with "-" replaced by "." gives "A.1.1". find must not be empty, because an empty
    /// match is found at position every time and position never advances.
    /// </summary>
    private static string ReplaceLiteral(string value, string find, string replace, StringComparison comparison)
    {
        var result = new System.Text.StringBuilder();
        var position = 0;
        var found = value.IndexOf(find, position, comparison);
        while (found >= 0)
        {
            result.Append(value, position, found - position).Append(replace);
            position = found + find.Length;
            found = value.IndexOf(find, position, comparison);
        }
        return result.Append(value, position, value.Length - position).ToString();
    }
}
