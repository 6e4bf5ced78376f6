using System;
using System.Collections.Generic;
using System.Linq;

namespace FentaRel.Services.Clash;

/// <summary>
/// Decides which Revit model frame a Navis clash shell is in.
///
/// <para>This is an agreement test: each matched item's centre is mapped under every frame hypothesis and
/// compared with the centre of its Revit element. The frame whose median residual is small, and clearly
/// smaller than the runner-up's, wins; anything else is ambiguous and the caller must not act.</para>
///
/// <para>The arithmetic is Revit-free: the caller hands over plain <see cref="P3"/> centres.</para>
/// </summary>
public static class FrameVote
{
    /// <summary>A median residual further out than this is evidence the hypothesis is wrong.</summary>
    public const double AcceptFt = 1.0;
    /// <summary>The runner-up must be at least this factor worse than the best frame.</summary>
    public const double Margin = 2.0;
    /// <summary>Below this many matched items the vote is not trusted.</summary>
    public const int MinSamples = 5;

    /// <summary>Plain 3D point. X/Y/Z mirror the fields of Revit's XYZ, so the vote needs no Revit
    /// types.</summary>
    public struct P3
    {
        public double X, Y, Z;
        public P3(double x, double y, double z) { X = x; Y = y; Z = z; }

        public double DistanceTo(P3 o)
        {
            // Straight-line distance in whatever unit both points share; the thresholds assume
            // feet.
            double dx = X - o.X, dy = Y - o.Y, dz = Z - o.Z;
            return Math.Sqrt(dx * dx + dy * dy + dz * dz);
        }
    }

    public sealed class Hypothesis
    {
        public string Name;
        /// <summary>Maps an export-frame point to where the matching Revit element would be under this
        /// frame.</summary>
        public Func<P3, P3> Map;
    }

    public sealed class Sample
    {
        public P3 ItemCentre;          // where the export said the shell is
        public P3 ElementCentre;       // where the Revit element actually is
    }

    public sealed class Result
    {
        /// <summary>The chosen hypothesis name, or null when no consistent winner exists.</summary>
        public string Winner;
        /// <summary>True when the hypotheses tie, a runner-up is too close, or the samples are too few.</summary>
        public bool Ambiguous;
        public int Samples;
        /// <summary>Median residual per hypothesis - the disambiguation evidence.</summary>
        public Dictionary<string, double> MedianResidualFt = new Dictionary<string, double>(StringComparer.Ordinal);
        public string Reason = "";
    }

    /// <summary>
    /// Decides the frame. <paramref name="samples"/> are matched items only: an item with no Revit element is
    /// excluded by the caller, because a geometry-only item cannot be evidence either way.
    /// </summary>
    public static Result Decide(IReadOnlyList<Sample> samples, IReadOnlyList<Hypothesis> hypotheses)
    {
        // A null sample list counts as zero samples and so falls into the too-few case.
        var r = new Result { Samples = samples?.Count ?? 0 };
        // Hypotheses are checked first, so an empty list is reported as such even when samples are
        // also short.
        if (hypotheses == null || hypotheses.Count == 0) { r.Ambiguous = true; r.Reason = "no hypotheses"; return r; }
        if (r.Samples < MinSamples)
        {
            r.Ambiguous = true; r.Reason = "only " + r.Samples + " matched item(s); need " + MinSamples;
            return r;
        }

        foreach (var h in hypotheses)
        {
            var residuals = new double[samples.Count];
            for (int i = 0; i < samples.Count; i++)
                residuals[i] = h.Map(samples[i].ItemCentre).DistanceTo(samples[i].ElementCentre);
            // The median is used so a few wrongly matched items cannot outvote the rest; for an
            // even count it averages the middle two, so 4 residuals 0.1, 0.2, 0.4, 9 give 0.3.
            Array.Sort(residuals);
            // Each name is one dictionary key, so a repeated hypothesis name keeps only the last
            // one's median.
            r.MedianResidualFt[h.Name] = residuals.Length % 2 == 1
                ? residuals[residuals.Length / 2]
                : 0.5 * (residuals[residuals.Length / 2 - 1] + residuals[residuals.Length / 2]);
        }

        var ranked = r.MedianResidualFt.OrderBy(kv => kv.Value).ToList();
        var best = ranked[0];
        // A winner must also be close in absolute terms, not just better than the others.
        if (best.Value > AcceptFt)
        {
            r.Ambiguous = true;
            r.Reason = "best hypothesis '" + best.Key + "' still off by " + best.Value.ToString("0.00")
                     + " ft (median of " + r.Samples + ")";
            return r;
        }
        // Separation is measured between the best hypothesis and the runner-up.
        if (ranked.Count > 1)
        {
            var runner = ranked[1];
            // Both under 0.01 ft means the two frames match to within rounding, so neither ratio
            // test nor ambiguity applies.
            if (runner.Value < AcceptFt * 0.01 && best.Value < AcceptFt * 0.01)
            {
                // Both reduce to the same translation - which is exactly what happens when a project sits
                // at the global origin. EITHER is right then, and "internal" is named because it is the
                // readable default.
                r.Winner = r.MedianResidualFt.Any(kv => kv.Key == NwcExportOptions.Internal && kv.Value < AcceptFt * 0.01) ? NwcExportOptions.Internal : best.Key;
                r.Reason = "hypotheses coincide (project position at the origin)";
                return r;
            }
            // For example best 0.3 ft with runner-up 0.5 ft is ambiguous, since 0.5 is below 0.3 *
            // 2 = 0.6.
            if (runner.Value < best.Value * Margin)
            {
                r.Ambiguous = true;
                r.Reason = "'" + best.Key + "' (" + best.Value.ToString("0.00")
                         + " ft) is not " + Margin.ToString()
                         + "x better than '" + runner.Key + "' ("
                         + runner.Value.ToString("0.00") + " ft)";
                return r;
            }
        }

        r.Winner = best.Key;
        r.Reason = "'" + best.Key + "' median residual " + best.Value.ToString("0.00")
                 + " ft over " + r.Samples + " item(s)";
        return r;
    }
}
