/*
 * Assigns Item Numbers to selected fabrication parts and checks the result before anything is
 * written. Build validates the inputs, numbers parts in list order from start with an optional
 * prefix and zero padding, sharing one number per key, then lays manual edits over whole keys and
 * finally rejects any number held by two different keys. A broken rule raises
 * InvalidOperationException with a message for the user. ComparisonBudget is a separate
 * five-second timer whose Check throws once the time is up.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace FentaRel.Services.SpoolItems {
internal static class SpoolItemNumberingPolicy {
    internal const int MaximumParts = 1000;

    /// <summary>
    /// GroupKey is required for every part, even in unique mode.
    /// </summary>
    internal sealed class Part {
        public string UniqueId;
        public string Before;
        public string GroupKey;
    }

    internal sealed class Edit {
        public string UniqueId;
        public string ItemNumber;
    }

    internal sealed class Assignment {
        public string UniqueId;
        public string Before;
        public string After;
        public string GroupKey;
    }

    /// <summary>
    /// Measures time from construction; the clock and tick frequency can be passed in.
    /// </summary>
    internal sealed class ComparisonBudget {
        private readonly Func<long> timestamp;
        private readonly long start;
        private readonly long maximumTicks;

        internal ComparisonBudget() : this(
            System.Diagnostics.Stopwatch.GetTimestamp,
            System.Diagnostics.Stopwatch.Frequency) {}

        internal ComparisonBudget(Func<long> clock, long frequency) {
            timestamp = clock;
            start = clock();
            // Five seconds in ticks; checked makes an overflowing frequency throw instead of
            // wrapping.
            maximumTicks = checked(frequency * 5L);
        }

        internal void Check() {
            if (timestamp() - start >= maximumTicks) {
                throw new InvalidOperationException(
                    "Comparing these fabrication parts exceeded five seconds. "
                    + "Select fewer parts and preview again; no numbers were changed.");
            }
        }
    }

    /// <summary>
    /// In unique mode each part is its own key; in identical mode parts sharing GroupKey share a
    /// number. Each assignment's GroupKey holds the key actually used.
    /// </summary>
    internal static List<Assignment> Build(
        IList<Part> parts,
        string mode,
        int start,
        string prefix,
        int padding,
        IList<Edit> edits) {
        if (mode != "identical" && mode != "unique")
            throw new InvalidOperationException("Choose identical or unique Item Numbers.");
        if (parts == null || parts.Count == 0 || parts.Count > MaximumParts)
            throw new InvalidOperationException(
                "Select between 1 and " + MaximumParts + " fabrication parts.");
        if (start < 1 || start > 999999999 || padding < 0 || padding > 9)
            throw new InvalidOperationException(
                "Start must be 1 to 999999999 and padding must be 0 to 9.");
        prefix = prefix ?? "";
        if (prefix.Length > 40 || prefix.Any(char.IsControl) || prefix != prefix.Trim())
            throw new InvalidOperationException(
                "Use a prefix of at most 40 characters without line breaks or surrounding spaces.");

        HashSet<string> selected =
            new HashSet<string>(StringComparer.Ordinal);
        Dictionary<string, string> byGroup =
            new Dictionary<string, string>(StringComparer.Ordinal);
        List<Assignment> assignments = new List<Assignment>();
        int next = start;
        // A null part, a blank id or group, or a repeated id rejects the whole list.
        foreach (Part part in parts) {
            if (part == null
                || string.IsNullOrWhiteSpace(part.UniqueId)
                || !selected.Add(part.UniqueId)
                || string.IsNullOrWhiteSpace(part.GroupKey))
                throw new InvalidOperationException(
                    "The selected part list is incomplete or duplicated. Refresh it.");
            string key = mode == "unique" ? part.UniqueId : part.GroupKey;
            string number;
            if (!byGroup.TryGetValue(key, out number)) {
                if (next > 999999999)
                    throw new InvalidOperationException(
                        "The requested sequence exceeds 999999999.");
                // Padding 0 prints the plain number; otherwise it is zero-padded. Example: prefix
                // SP-, start 7, padding 3 gives SP-007, then SP-008 for the next new key.
                number = prefix + next.ToString(
                    padding == 0 ? "0" : "D" + padding,
                    System.Globalization.CultureInfo.InvariantCulture);
                byGroup.Add(key, number);
                next++;
            }
            assignments.Add(new Assignment {
                UniqueId = part.UniqueId,
                Before = part.Before ?? "",
                After = number,
                GroupKey = key,
            });
        }

        Dictionary<string, Assignment> byUnique = assignments.ToDictionary(
            row => row.UniqueId,
            StringComparer.Ordinal);
        Dictionary<string, string> manual =
            new Dictionary<string, string>(StringComparer.Ordinal);
        HashSet<string> seenEdits =
            new HashSet<string>(StringComparer.Ordinal);
        // Null edits mean none. An edit applies to its part's whole key, and two edits on one key
        // must agree exactly.
        foreach (Edit edit in edits ?? new List<Edit>()) {
            Assignment row;
            if (edit == null || edit.UniqueId == null
                || !byUnique.TryGetValue(edit.UniqueId, out row)
                || !seenEdits.Add(edit.UniqueId))
                throw new InvalidOperationException(
                    "A manual edit refers to an unselected or duplicate part. Refresh the preview.");
            string value = edit.ItemNumber;
            if (string.IsNullOrWhiteSpace(value) || value.Length > 80
                || value.Any(char.IsControl) || value != value.Trim())
                throw new InvalidOperationException(
                    "Item Numbers need 1 to 80 characters, with no line breaks or surrounding spaces.");
            string previous;
            if (manual.TryGetValue(row.GroupKey, out previous)
                && !string.Equals(previous, value, StringComparison.Ordinal))
                throw new InvalidOperationException(
                    "Identical parts have conflicting manual numbers. Edit one part "
                    + "in that group; its number applies to the group.");
            manual[row.GroupKey] = value;
        }
        foreach (Assignment row in assignments) {
            string number;
            if (manual.TryGetValue(row.GroupKey, out number))
                row.After = number;
        }
        // Case-insensitive, so a manual sp-007 clashes with an automatic SP-007 on another key;
        // rows sharing a key may repeat a number.
        Dictionary<string, string> used =
            new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        foreach (Assignment row in assignments) {
            string owner;
            if (used.TryGetValue(row.After, out owner)
                && owner != row.GroupKey)
                throw new InvalidOperationException(
                    "Different " + (mode == "unique" ? "parts" : "part groups")
                    + " cannot share Item Number " + row.After
                    + " in this selection.");
            used[row.After] = row.GroupKey;
        }
        return assignments;
    }
}
}
