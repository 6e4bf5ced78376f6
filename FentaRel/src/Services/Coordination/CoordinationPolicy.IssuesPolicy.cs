using System;
using System.Collections.Generic;
using System.Linq;

namespace FentaRel.Services.Coordination
{
    public static partial class CoordinationPolicy
    {
        // Identifies one attempt to read a package: a failed read is tried again
        // only when the package, its import or the server version changed.
        public static string FetchKey(CoordinationPackage header, string packageId,
            string serverVersion)
        {
            // A header id takes precedence over the given id; a changed clash count, import time
            // or server version gives a new key, and so a new attempt.
            return (header == null || header.Id == null ? packageId ?? "" : header.Id) + "|"
                + (header == null ? 0 : header.IssueCount) + "|"
                + (header == null ? null : header.ImportedUtc) + "|" + serverVersion;
        }

        public static string FailureStamp(string failedId, int failures, bool permanent)
        {
            // Empty means nothing to report: an unnamed id, no failures, or a single transient
            // failure. ":p" marks a permanent error.
            return string.IsNullOrEmpty(failedId) || failures <= 0 || (!permanent && failures < 2)
                ? ""
                : failedId + ":" + failures.ToString(System.Globalization.CultureInfo.InvariantCulture)
                    + (permanent ? ":p" : "");
        }

        // A signature of a package's content: its clashes, their revisions and
        // notes, its models and its import time.
        public static string ContentSignature(CoordinationPackage package)
        {
            // Null issues are skipped in every sum; like Stamp, the sums can coincide for
            // different content.
            return package == null ? "" : package.Id + "|" + (package.Issues ?? new List<CoordinationIssue>()).Count(i => i != null)
                + "|" + ((package.Issues ?? new List<CoordinationIssue>()).Sum(i => i == null ? 0L : i.Revision))
                + "|" + ((package.Issues ?? new List<CoordinationIssue>()).Sum(i => i == null || i.Notes == null ? 0L : i.Notes.Count))
                + "|" + ((package.Models == null ? 0 : package.Models.Count)) + "|" + package.ImportedUtc;
        }
    }
}
