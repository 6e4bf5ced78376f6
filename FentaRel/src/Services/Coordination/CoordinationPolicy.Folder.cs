/*
 * Gives a natural ordering for names that contain numbers and a short fingerprint of everything
 * the coordination window reacts to. NaturalCompare compares digit runs by value and other
 * characters without regard to case. Stamp sorts each input ordinally before hashing, so the same
 * content in any order gives the same stamp.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace FentaRel.Services.Coordination
{
    public static partial class CoordinationPolicy
    {
        public static int NaturalCompare(string a, string b)
        {
            // Null compares as an empty string. The result is negative, zero or positive, as for a
            // comparer.
            a = a ?? "";
            b = b ?? "";
            int i = 0, j = 0;
            while (i < a.Length && j < b.Length)
            {
                if (char.IsDigit(a[i]) && char.IsDigit(b[j]))
                {
                    // Leading zeros are skipped, so "007" and "7" compare as the same number.
                    int s1 = i, s2 = j;
                    while (s1 < a.Length && a[s1] == '0') s1++;
                    while (s2 < b.Length && b[s2] == '0') s2++;
                    int e1 = s1, e2 = s2;
                    while (e1 < a.Length && char.IsDigit(a[e1])) e1++;
                    while (e2 < b.Length && char.IsDigit(b[e2])) e2++;
                    // A longer run of significant digits is the larger number. For example, "a9"
                    // against "a10" compares run lengths 1 and 2 and returns -1.
                    int lengths = (e1 - s1).CompareTo(e2 - s2);
                    if (lengths != 0) return lengths;
                    // Runs of equal length are compared digit by digit, which for digits matches
                    // numeric order.
                    int compare = string.CompareOrdinal(a, s1, b, s2, e1 - s1);
                    if (compare != 0) return compare;
                    i = e1; j = e2;
                    continue;
                }
                // Other characters are compared after invariant upper-casing, so "File" and "file"
                // tie here.
                int delta = char.ToUpperInvariant(a[i]).CompareTo(char.ToUpperInvariant(b[j]));
                if (delta != 0) return delta;
                i++; j++;
            }
            // When one string is a prefix of the other, the shorter sorts first. "a07" and "a7"
            // end with nothing left and compare equal.
            return (a.Length - i).CompareTo(b.Length - j);
        }

        // A short fingerprint of the packages, bindings, open Navisworks documents
        // and listed clashes; it changes whenever the window has something new to
        // act on.
        public static string Stamp(IEnumerable<CoordinationPackage> headers,
            IEnumerable<ModelBinding> bindings,
            IEnumerable<HostContext> hosts,
            IEnumerable<CoordinationIssue> summaries)
        {
            // Only the number of summaries and their summed revisions enter the stamp, so any edit
            // that raises a clash's revision changes it.
            long revisions = 0; int listed = 0;
            foreach (CoordinationIssue summary in summaries ?? new List<CoordinationIssue>())
                if (summary != null) { revisions += summary.Revision; listed++; }
            string work = listed + ":" + revisions;
            var lines = new System.Text.StringBuilder();
            // Each list is sorted ordinally before it is written, so the order in which items
            // arrive does not change the stamp.
            foreach (CoordinationPackage header in (headers ?? new List<CoordinationPackage>())
                .Where(p => p != null).OrderBy(p => p.Id, StringComparer.Ordinal))
                lines.Append(header.Id).Append('|').Append(header.IssueCount)
                    .Append('|').Append(header.ImportedUtc).Append('\n');
            foreach (ModelBinding record in (bindings ?? new List<ModelBinding>())
                .Where(b => b != null).OrderBy(b => b.PackageId + b.SourceModelId, StringComparer.Ordinal))
                lines.Append(record.PackageId).Append('>').Append(record.SourceModelId).Append('>')
                    .Append(record.TargetModelKey).Append('>').Append(record.TargetClientId).Append('\n');
            // Only Navisworks hosts are included, with the document fields that decide which
            // package is open.
            foreach (HostContext host in (hosts ?? new List<HostContext>())
                .Where(h => h != null && h.Host == "Navisworks").OrderBy(h => h.ClientId, StringComparer.Ordinal))
                lines.Append(host.ClientId).Append('|').Append(host.DocumentPath).Append('|')
                    .Append(host.DocumentKey).Append('|').Append(host.ImportEligibility)
                    .Append('|').Append(host.AutoImportState).Append('\n');
            lines.Append(work);
            // The stamp is the first 16 hex characters of the SHA-256 hash of the joined lines.
            return CoordinationPolicy.Hash(lines.ToString()).Substring(0, 16);
        }
    }
}
