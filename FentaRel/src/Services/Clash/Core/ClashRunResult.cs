/*
 * Holds the outcome of one clash run: the hits, counters for pairs skipped, failed or tested,
 * containment gaps, timings, memory figures and notes. Counter setters are internal, so code
 * outside this assembly can read them but not set them. The per-kind and containment counts are
 * not stored; each read scans Hits again. Describe turns the whole record into a multi-line text
 * summary, using the options' own formatting helpers.
 */
using System;
using System.Collections.Generic;
using System.Text;

namespace FentaRel.Services.Clash.Core
{
    /// <summary>Countable quality of a run: what got skipped, what failed, and where the
    /// time and memory went.</summary>
    public sealed class ClashRunResult
    {
        /// <summary>
        /// The options object is stored as given, not cloned, so later changes to it show up in
        /// Describe; a null argument throws ArgumentNullException.
        /// </summary>
        public ClashRunResult(ClashOptions options)
        {
            Options = options ?? throw new ArgumentNullException(nameof(options));
        }

        public ClashOptions Options { get; }
        /// <summary>
        /// Starts empty; the derived counts read this list live, so hits added later are counted on
        /// the next read.
        /// </summary>
        public List<ClashHit> Hits { get; } = new List<ClashHit>();

        public int SubjectCount { get; internal set; }
        public int TargetCount { get; internal set; }
        public int SubjectsProcessed { get; internal set; }
        public int SkippedMeshes { get; internal set; }

        /// <summary>Narrow-phase pairs whose AABBs overlapped.</summary>
        public long CandidatePairs { get; internal set; }

        /// <summary>Pairs that reached the triangle test.</summary>
        public long PairsTested { get; internal set; }

        public long PairsSkippedSelf { get; internal set; }
        public long PairsSkippedHostRelation { get; internal set; }
        public long PairsSkippedConnected { get; internal set; }
        public long PairsSkippedDuplicate { get; internal set; }

        public long PairsOutOfBand { get; internal set; }

        /// <summary>Pairs whose triangle test failed.</summary>
        public long PairsFailed { get; internal set; }

        /// <summary>
        /// These three containment counters feed only the "containment gaps" line of Describe,
        /// which labels them not closed, undecided and bounds-only (multi-solid outer).
        /// </summary>
        public long ContainmentNotClosed { get; internal set; }

        public long ContainmentUndecided { get; internal set; }

        public long ContainmentBoundsOnly { get; internal set; }

        public int BvhBuilds { get; internal set; }
        public double BvhBuildMs { get; internal set; }
        public long BvhBytes { get; internal set; }
        public double GridBuildMs { get; internal set; }
        public double NarrowPhaseMs { get; internal set; }
        public double TotalMs { get; internal set; }

        /// <summary>Hits where the subject sits in a target cavity.</summary>
        public int ContainmentCount
        {
            // Scans every hit on each call, with no caching.
            get { int n = 0; foreach (var h in Hits) if (h.IsContainment) n++; return n; }
        }

        public bool Cancelled { get; internal set; }
        public bool CandidateCeilingHit { get; internal set; }

        /// <summary>Progress callbacks that threw.</summary>
        public int ProgressFaults { get; internal set; }

        public UniformGridIndex<ClashMesh> SubjectIndex { get; internal set; }
        public UniformGridIndex<ClashMesh> TargetIndex { get; internal set; }

        public List<string> SkippedMeshNotes { get; } = new List<string>();
        public List<string> Failures { get; } = new List<string>();
        public List<string> Warnings { get; } = new List<string>();

        /// <summary>
        /// Each of these three properties makes its own pass over Hits, so one Describe call scans
        /// the list four times, once more for ContainmentCount.
        /// </summary>
        public int HardCount => CountKind(ClashHitKind.Hard);
        public int TouchingCount => CountKind(ClashHitKind.Touching);
        public int ClearanceCount => CountKind(ClashHitKind.Clearance);

        /// <summary>
        /// For hits of kinds Hard, Touching, Hard, this returns 2 for Hard, 1 for Touching and 0
        /// for Clearance.
        /// </summary>
        private int CountKind(ClashHitKind k)
        {
            int n = 0;
            foreach (var h in Hits) if (h.Kind == k) n++;
            return n;
        }

        public string Describe()
        {
            var sb = new StringBuilder();
            sb.AppendLine("Clash engine core run");
            // Options.Describe already includes the tolerance, clearance and rule; the next three
            // lines repeat them under their own labels.
            sb.AppendLine("  options         : " + Options.Describe());
            sb.AppendLine("  hard tolerance  : " + ClashOptions.FormatLength(Options.HardToleranceFt));
            sb.AppendLine("  hard rule       : " + ClashOptions.HardRule);
            sb.AppendLine("  clearance       : " + (Options.ClearanceFt > 0.0 ? ClashOptions.FormatLength(Options.ClearanceFt) : "0 (off)"));
            // With 10 subjects, 40 targets, 9 processed and 1 skipped, this prints "10 / 40
            // (processed 9, skipped meshes 1)".
            sb.AppendLine("  subjects/targets: " + SubjectCount + " / " + TargetCount + " (processed " + SubjectsProcessed + ", skipped meshes " + SkippedMeshes + ")");
            sb.AppendLine("  candidate pairs : " + CandidatePairs + " (tested " + PairsTested + "; skipped self " + PairsSkippedSelf + ", host " + PairsSkippedHostRelation +
                          ", connected " + PairsSkippedConnected + ", duplicate " + PairsSkippedDuplicate +
                          ", out of band " + PairsOutOfBand + "; failed " + PairsFailed + ")");
            sb.AppendLine("  hits            : " + Hits.Count + " (hard " + HardCount + ", touching " + TouchingCount +
                          ", clearance " + ClearanceCount + "; containment " + ContainmentCount + ")");
            sb.AppendLine("  containment gaps: not closed " + ContainmentNotClosed +
                          ", undecided " + ContainmentUndecided + ", bounds-only (multi-solid outer) " + ContainmentBoundsOnly);
            // Times print to one decimal place, and BvhBytes is divided by 1024*1024, so 3,145,728
            // bytes shows as "3.0 MB".
            sb.AppendLine("  timings         : grid (target side) " + GridBuildMs.ToString("0.0") + " ms, bvh " +
                          BvhBuildMs.ToString("0.0") + " ms (" + BvhBuilds + " builds, " + (BvhBytes / (1024.0 * 1024.0)).ToString("0.0") + " MB resident), narrow " +
                          NarrowPhaseMs.ToString("0.0") + " ms, total " + TotalMs.ToString("0.0") + " ms");
            // Both cancellation and the candidate ceiling mark the run as partial; the ceiling
            // note is appended only when that flag is set.
            sb.AppendLine("  cancelled       : " + (Cancelled ? "YES (partial)" : "no") + (CandidateCeilingHit ? "; candidate ceiling hit (partial)" : ""));
            // Only Warnings are listed here; the SkippedMeshNotes and Failures lists are not
            // printed by this method.
            if (Warnings.Count == 0) sb.AppendLine("  warnings        : (none)");
            else foreach (var w in Warnings) sb.AppendLine("  warning         : " + w);
            return sb.ToString();
        }
    }
}
