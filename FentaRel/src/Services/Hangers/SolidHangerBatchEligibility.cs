/*
 * Turns facts the caller has already gathered into yes/no gates for batch hanger placement: the
 * feature switch, batch start, host, assembly, catalog rule and station.
 */
using System;

namespace FentaRel.Services.Hangers;

/// <summary>Batch eligibility and nominal-host gates.</summary>
internal static class SolidHangerBatchEligibility
{
    internal static bool Enabled(string value)
    {
        // Release kill switch: empty or "1" keeps the feature, any other value skips it.
        return string.IsNullOrEmpty(value) || string.Equals(value, "1", StringComparison.Ordinal);
    }

    internal static bool Start(bool enabled, bool clashAware, bool retainedSupports)
    {
        return enabled && !clashAware && !retainedSupports;
    }

    internal static bool Host(
        bool fabricationPipe, bool straight, bool horizontal, bool underground)
    {
        return fabricationPipe && straight && horizontal && !underground;
    }

    internal static bool Assembly(bool spring, int rods)
    {
        // Only non-spring assemblies with exactly one rod qualify.
        return !spring && rods == 1;
    }

    internal static bool Rule(bool catalog, double nominal)
    {
        // The nominal value must be finite and strictly positive.
        return catalog && !double.IsNaN(nominal) && !double.IsInfinity(nominal)
            && nominal > 0;
    }

    internal static bool Station(
        bool exactFirstCandidate, bool outsideZones, bool outsideWall)
    {
        return exactFirstCandidate && outsideZones && outsideWall;
    }
}
