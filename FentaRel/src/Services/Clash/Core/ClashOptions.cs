using System;
using System.Collections.Generic;
using System.Threading;

namespace FentaRel.Services.Clash.Core
{
    /// <summary>
    /// Everything behavioural about a run. <b>Length units are feet</b>.
    /// </summary>
    public sealed class ClashOptions
    {
        /// <summary>
        /// Hard policy: Hard when penetration &gt; tolerance; at or below tolerance is touching.
        /// </summary>
        public const string HardRule = "Hard when penetration > tolerance (strict); equal or below, including a shared face at tolerance 0, is Touching";

        /// <summary>
        /// Penetration above which a hit is Hard. Default 1/8 in.
        /// </summary>
        public double HardToleranceFt { get; set; } = 1.0 / 96.0;

        /// <summary>
        /// Clearance distance. Off when 0. Non-negative only.
        /// </summary>
        public double ClearanceFt { get; set; } = 0.0;

        /// <summary>Duplicate-suppression rules.</summary>
        public ClashDedupeRules DedupeRules { get; set; } = ClashDedupeRules.Default;

        /// <summary>
        /// Run the narrow phase in parallel.
        /// </summary>
        public bool Parallel { get; set; } = true;

        /// <summary>Parallel worker cap; &lt;=0 uses the scheduler default.</summary>
        public int MaxDegreeOfParallelism { get; set; } = -1;

        /// <summary>Estimate how far two overlapping meshes interpenetrate (bounded - see
        /// <see cref="PenetrationSampleCap"/>). Off skips the estimate entirely.</summary>
        public bool EstimatePenetration { get; set; } = true;

        /// <summary>Per-triangle probe cap for the penetration estimate, per side.</summary>
        public int PenetrationSampleCap { get; set; } = 64;

        /// <summary>Operational ceiling on narrow-phase pairs.</summary>
        public long MaxCandidatePairs { get; set; } = 10000000;

        /// <summary>
        /// Cell size of the broad-phase grid.
        /// </summary>
        public double GridCellFt { get; set; } = 16.0;

        /// <summary>Slack for surface checks.</summary>
        public double SurfaceEpsilonFt { get; set; } = 1e-9;

        /// <summary>Failures retained from a run for the summary.</summary>
        public int MaxFailuresRecorded { get; set; } = 50;

        /// <summary>Cooperative cancellation.</summary>
        public CancellationToken Cancel { get; set; }

        /// <summary>Progress (subjects done, subjects total). May be null.</summary>
        public Action<int, int> Progress { get; set; }

        /// <summary>
        /// This is a shallow copy: the Progress delegate and the CancellationToken are shared with
        /// the original.
        /// </summary>
        public ClashOptions Clone() => (ClashOptions)MemberwiseClone();

        /// <summary>
        /// Cheap structural checks. Throws <see cref="ArgumentOutOfRangeException"/>.
        /// </summary>
        public void Validate()
        {
            // Writing !(x >= 0) also rejects NaN, which a plain x < 0 test would let through.
            if (!(HardToleranceFt >= 0.0) || double.IsInfinity(HardToleranceFt))
                throw new ArgumentOutOfRangeException(nameof(HardToleranceFt), "must be a finite length >= 0");
            if (!(ClearanceFt >= 0.0) || double.IsInfinity(ClearanceFt))
                throw new ArgumentOutOfRangeException(nameof(ClearanceFt), "must be a finite length >= 0");
            // A zero, negative or infinite cell size cannot divide space into grid cells, so only
            // positive finite values pass.
            if (!(GridCellFt > 0.0) || double.IsInfinity(GridCellFt))
                throw new ArgumentOutOfRangeException(nameof(GridCellFt), "must be a positive finite length");
            // Validate does not check MaxDegreeOfParallelism or MaxFailuresRecorded; any value is
            // accepted for them.
            if (PenetrationSampleCap < 1)
                throw new ArgumentOutOfRangeException(nameof(PenetrationSampleCap), "must be >= 1");
            if (MaxCandidatePairs < 1)
                throw new ArgumentOutOfRangeException(nameof(MaxCandidatePairs), "must be >= 1");
            // Unlike the lengths above, infinity is not rejected here; only NaN and negative
            // values fail.
            if (!(SurfaceEpsilonFt >= 0.0)) throw new ArgumentOutOfRangeException(nameof(SurfaceEpsilonFt), "must be >= 0");
        }

        /// <summary>Decimal feet with inches.</summary>
        public static string FormatLength(double ft) =>
            ft.ToString("0.0000") + " ft (" + (ft * 12.0).ToString("0.###") + " in)";

        public static string DescribeRules(ClashDedupeRules rules)
        {
            // This early return keeps an empty flag set from printing as an empty string.
            if (rules == ClashDedupeRules.None) return "None";
            var parts = new List<string>(3);
            // Only the three named flags are listed; any other bits set in rules do not appear in
            // the text.
            if ((rules & ClashDedupeRules.SkipSelf) != 0) parts.Add(nameof(ClashDedupeRules.SkipSelf));
            if ((rules & ClashDedupeRules.SkipHostRelation) != 0) parts.Add(nameof(ClashDedupeRules.SkipHostRelation));
            if ((rules & ClashDedupeRules.SkipConnected) != 0) parts.Add(nameof(ClashDedupeRules.SkipConnected));
            return string.Join(", ", parts);
        }

        public string Describe() =>
            "hard tolerance " + FormatLength(HardToleranceFt) +
            "; clearance " + (ClearanceFt > 0.0 ? FormatLength(ClearanceFt) : "0 (off)") +
            "; dedupe " + DescribeRules(DedupeRules) +
            "; grid " + GridCellFt.ToString("0.#") + " ft" +
            "; penetration " + (EstimatePenetration ? "estimated (" + PenetrationSampleCap + " samples/side)" : "not estimated") +
            "; " + (Parallel ? "parallel" : "sequential") +
            "; rule: " + HardRule;
    }
}
