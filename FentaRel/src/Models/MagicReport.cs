/*
 * Gathers the issues and counters from one scan and fix pass, and turns them into a one-line
 * summary. It also reports whether any fix is still pending.
 */
using System;
using System.Collections.Generic;
using Autodesk.Revit.DB;

namespace FentaRel.Models {
    public class MagicReport {
        public List<MagicIssue> Issues { get; set; } = new List<MagicIssue>();
        public int SmacnaIssueCount { get; set; }
        public int ClashIssueCount { get; set; }
        public int FixedCount { get; set; }
        public int FailedCount { get; set; }
        public int ElementsScanned { get; set; }
        public int ITMsFound { get; set; }
        public int NonITMsFound { get; set; }
        public TimeSpan Elapsed { get; set; }

        /// <summary>
        /// The elapsed time is written as minutes and seconds only, so 1h05m30s shows as "05:30".
        /// </summary>
        public string Summary =>
            $"Scanned {ElementsScanned} elements ({ITMsFound} ITM / {NonITMsFound} non-ITM) | " +
            $"SMACNA issues: {SmacnaIssueCount} | Clashes: {ClashIssueCount} | " +
            $"Fixed: {FixedCount} | Failed: {FailedCount} | " +
            $"Elapsed: {Elapsed:mm\\:ss}";

        /// <summary>
        /// True only while at least one auto-fixable issue has not yet been attempted.
        /// </summary>
        public bool HasFixable =>
            Issues.Exists(i => i.CanAutoFix && i.FixStatus == MagicFixStatus.NotAttempted);
    }
}
