/*
 * Produces offsets along a host at which a measurement may be tried, ordered from nearest to the
 * requested offset outward. It also tests whether an offset falls clear of exclusion ranges. Both
 * methods return an empty list or false for non-finite input instead of throwing.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace FentaRel.Services.Hangers;

/// <summary>Pure, nearest-first measurement candidate search.</summary>
internal static class SolidHangerAttachmentSearch
{
    private static bool Finite(double value)
    {
        return !double.IsNaN(value) && !double.IsInfinity(value);
    }

    /// <summary>
    /// Most nearly requested measurement station first; the exact nominal
    /// station is never replaced. Tiny hosts retain their centered location.
    /// </summary>
    internal static IReadOnlyList<double> Candidates(
        double requestedOffset, double hostLength)
    {
        var candidates = new List<double>();
        if (!Finite(requestedOffset) || !Finite(hostLength)
            || hostLength <= 0 || requestedOffset < 0 || requestedOffset > hostLength)
            return candidates;
        // A host shorter than 1 accepts only its exact midpoint. For length 0.8, requested 0.4
        // gives [0.4], and requested 0.3 gives an empty list.
        if (hostLength < 1.0)
        {
            if (Math.Abs(requestedOffset - hostLength * .5) <= 1e-8)
                candidates.Add(hostLength * .5);
            return candidates;
        }
        // Steps alternate plus then minus at each quarter up to 1. For length 10 and requested
        // 0.6, the result is [0.6, 0.85, 1.1, 1.35, 1.6], because every minus step lands below
        // 0.5.
        foreach (double delta in new[] { 0.0, .25, -.25, .5, -.5, .75, -.75, 1.0, -1.0 })
        {
            double candidate = requestedOffset + delta;
            // Each candidate must stay 0.5 inside both ends, so a requested offset near an end is
            // itself dropped and the list starts elsewhere.
            if (!Finite(candidate) || candidate < .5 || candidate > hostLength - .5
                || candidates.Contains(candidate)) continue;
            candidates.Add(candidate);
        }
        return candidates;
    }

    internal static bool OutsideExclusionZones(
        double offset, IEnumerable<(double Start, double End)> zones)
    {
        if (!Finite(offset)) return false;
        // A null zone list excludes nothing. Zone ends count as inside the zone, and any
        // non-finite or reversed zone fails every offset.
        return zones == null || zones.All(zone => Finite(zone.Start) && Finite(zone.End)
            && zone.Start <= zone.End && (offset < zone.Start || offset > zone.End));
    }
}
