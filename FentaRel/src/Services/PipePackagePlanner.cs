/*
 * Groups pipe elements into transport packages. Create keeps one part per Id and links two parts
 * only when an unblocked edge joins them and their Bucket strings match exactly. Parts with
 * unusable bounds, or bounds longer than maxFeet, each become a single-element package. Create
 * then grows packages greedily, seeding first from junctions, then from run ends, then from
 * anything left, while keeping within maxParts and within the diagonal of the combined bounding
 * box. It throws unless every part lands in exactly one package and each package is connected.
 * ParseInches and the other predicates classify nominal sizes, joint types, valves and flex names.
 */
using System.Text.RegularExpressions;

namespace FentaRel.Services;

/// <summary>
/// Revit-free deterministic packaging model. The host supplies connectivity after
/// the native connector/body gates; this encodes the fixed transport/planning rules
/// and remains directly testable away from the add-in runtime.
/// </summary>
internal static class PipePackagePlanner
{
    /// <summary>
    /// Axis-aligned box; a null reference or an invalid box makes a part unsafe to package.
    /// </summary>
    internal sealed class Bounds
    {
        public double MinX, MinY, MinZ, MaxX, MaxY, MaxZ;
        /// <summary>
        /// NaN or infinite corners fail, and so do inverted axes; a zero-size point box is still
        /// valid.
        /// </summary>
        public bool IsValid => Finite(MinX) && Finite(MinY) && Finite(MinZ)
                             && Finite(MaxX) && Finite(MaxY) && Finite(MaxZ)
                             && MaxX >= MinX && MaxY >= MinY && MaxZ >= MinZ;
        /// <summary>
        /// Length of the box's space diagonal, e.g. a 3 by 4 by 0 box gives 5.
        /// </summary>
        public double Diagonal => Math.Sqrt(Square(MaxX - MinX) + Square(MaxY - MinY) + Square(MaxZ - MinZ));
        /// <summary>
        /// A null a returns b itself, not a copy; b must not be null.
        /// </summary>
        public static Bounds Union(Bounds a, Bounds b)
            => a == null ? b : new Bounds
            {
                MinX = Math.Min(a.MinX, b.MinX), MinY = Math.Min(a.MinY, b.MinY), MinZ = Math.Min(a.MinZ, b.MinZ),
                MaxX = Math.Max(a.MaxX, b.MaxX), MaxY = Math.Max(a.MaxY, b.MaxY), MaxZ = Math.Max(a.MaxZ, b.MaxZ),
            };
    }
    internal sealed class Part
    {
        public long Id;
        public string Bucket;       // system + service + nominal size
        public Bounds Envelope;
        public bool StopsGrowth;    // a spool never grows through this element's connections
    }
    internal sealed class Edge
    {
        public long A, B;
        public bool Blocked;        // flex/valve/major equipment/non-main branch
    }
    internal sealed class Plan
    {
        /// <summary>
        /// Each inner list holds part Ids, and a grown package starts with its seed.
        /// </summary>
        public readonly List<List<long>> Packages = new();
        public readonly List<string> ReviewMessages = new();
    }

    internal static Plan Create(IEnumerable<Part> input, IEnumerable<Edge> edges,
        int maxParts, double maxFeet)
    {
        // Rejects a zero part limit and a NaN, infinite or non-positive length before any work is
        // done.
        if (maxParts < 1) throw new ArgumentOutOfRangeException(nameof(maxParts));
        if (!Finite(maxFeet) || maxFeet <= 0) throw new ArgumentOutOfRangeException(nameof(maxFeet));

        // Null parts are dropped, and for a repeated Id only the first occurrence is kept.
        var parts = input.Where(p => p != null).GroupBy(p => p.Id).Select(g => g.First())
                    .ToDictionary(p => p.Id);
        var graph = parts.Keys.ToDictionary(id => id, _ => new HashSet<long>());
        // Self-loops are discarded, and A-B and B-A edges fall into one group, so a single Blocked
        // duplicate removes the whole link.
        foreach (var pair in edges.Where(e => e != null && e.A != e.B)
                     .GroupBy(e => Tuple.Create(Math.Min(e.A, e.B), Math.Max(e.A, e.B))))
        {
            long a = pair.Key.Item1, b = pair.Key.Item2;
            // An edge that names an unknown Id is ignored.
            if (!parts.ContainsKey(a) || !parts.ContainsKey(b)) continue;
            // System, service and nominal diameter are discontinuities even across
            // a connector.
            if (pair.Any(e => e.Blocked)
                || !string.Equals(parts[a].Bucket, parts[b].Bucket, StringComparison.Ordinal))
                continue;
            graph[a].Add(b);
            graph[b].Add(a);
        }

        var plan = new Plan();
        var assigned = new HashSet<long>();
        var safe = new HashSet<long>();
        // The fixed ordering makes review messages and single-element packages come out in the
        // same order on every run.
        foreach (var p in Ordered(parts.Values))
        {
            if (p.Envelope == null || !p.Envelope.IsValid)
                plan.ReviewMessages.Add("Pipe element " + p.Id + " has no reliable bounds; kept in its own spool for review.");
            else if (!Finite(p.Envelope.Diagonal) || p.Envelope.Diagonal > maxFeet + 1e-7)
                plan.ReviewMessages.Add("Pipe element " + p.Id + " exceeds the transport envelope; kept in its own spool for review.");
            else
            {
                safe.Add(p.Id);
                continue;
            }
            // Marking the part as assigned keeps it out of every later Grow call.
            assigned.Add(p.Id);
            plan.Packages.Add(new List<long> { p.Id });   // never grow a spool from an unsafe element
        }

        // Counts linked safe neighbours whether or not they are assigned yet; a tee with three
        // safe neighbours gives 3.
        int SafeDegree(long id) => graph[id].Count(safe.Contains);

        void Grow(Part seed)
        {
            // The later seeding loops revisit parts already placed, and this return skips them.
            if (!assigned.Add(seed.Id)) return;
            var ids = new List<long> { seed.Id };
            var envelope = seed.Envelope;

            while (ids.Count < maxParts)
            {
                List<long> bestIds = null;
                Bounds best = null;
                // Members flagged StopsGrowth can join a package, but their own links never supply
                // candidates, so a StopsGrowth seed stays alone.
                var candidates = new HashSet<long>(ids.Where(id => !parts[id].StopsGrowth)
                                   .SelectMany(id => graph[id])
                                   .Where(id => safe.Contains(id) && !assigned.Contains(id)));
                // Sorting by Id keeps tie-breaking deterministic.
                foreach (var candidate in candidates.OrderBy(id => id))
                {
                    var part = parts[candidate];
                    var next = Bounds.Union(envelope, part.Envelope);
                    if (next.Diagonal > maxFeet + 1e-7) continue;
                    var addition = new List<long> { candidate };
                    var onward = graph[candidate].Where(n => safe.Contains(n) && !assigned.Contains(n)).ToList();
                    // A junction is only taken together with its best onward element,
                    // so the spool never ends on an open branch point.
                    if (SafeDegree(candidate) >= 3 && onward.Count > 0)
                    {
                        // A junction that stops growth, or one with no room for itself plus one
                        // onward element, is skipped entirely.
                        if (part.StopsGrowth || ids.Count + 2 > maxParts) continue;
                        // Chooses the onward neighbour that keeps the union diagonal smallest,
                        // breaking ties by lower Id.
                        var stop = onward
                            .Select(n => new { Id = n, Envelope = Bounds.Union(next, parts[n].Envelope) })
                            .Where(x => x.Envelope.Diagonal <= maxFeet + 1e-7)
                            .OrderBy(x => x.Envelope.Diagonal).ThenBy(x => x.Id)
                            .FirstOrDefault();
                        // If no onward neighbour fits the length limit, the junction is not taken
                        // at all.
                        if (stop == null) continue;
                        addition.Add(stop.Id);
                        next = stop.Envelope;
                    }
                    // The smallest resulting diagonal wins. Within 1e-7 the larger addition wins,
                    // then the lower candidate Id, so diagonals of 10.0 for Id 7 and 10.00000005
                    // for Id 3 tie, and Id 3 is chosen.
                    if (bestIds == null || next.Diagonal < best.Diagonal - 1e-7
                        || (Math.Abs(next.Diagonal - best.Diagonal) <= 1e-7
                            && (addition.Count > bestIds.Count || (addition.Count == bestIds.Count && candidate < bestIds[0]))))
                    {
                        bestIds = addition;
                        best = next;
                    }
                }
                // Stops when no candidate fits; the package keeps whatever it has gathered so far.
                if (bestIds == null) break;   // seed plus every safe addition exceeds transport limit
                foreach (var id in bestIds)
                {
                    // The candidate filter should make this unreachable; it guards the
                    // one-package-per-part rule.
                    if (!assigned.Add(id)) throw new InvalidOperationException("Pipe planner assigned an element twice.");
                    ids.Add(id);
                }
                envelope = best;
            }
            plan.Packages.Add(ids);
        }

        var safeParts = Ordered(parts.Values.Where(p => safe.Contains(p.Id))).ToList();
        // Junctions seed first, then run ends, then whatever is still unassigned.
        foreach (var seed in safeParts.Where(p => SafeDegree(p.Id) >= 3))
            Grow(seed);
        // This pass includes isolated parts with a safe degree of 0, which become single packages.
        foreach (var seed in safeParts.Where(p => SafeDegree(p.Id) <= 1))
            Grow(seed);
        // Catches anything not yet placed, such as middle parts of runs or closed loops.
        foreach (var seed in safeParts)
            Grow(seed);

        // Three checks together show that each part appears exactly once: the assigned count, the
        // total entry count and the distinct entry count.
        if (assigned.Count != parts.Count || plan.Packages.SelectMany(p => p).Count() != parts.Count
            || plan.Packages.SelectMany(p => p).Distinct().Count() != parts.Count)
            throw new InvalidOperationException("Pipe planning did not cover every element exactly once.");
        // Runs a breadth-first search from the first element through links inside the package
        // only; it must reach every member.
        foreach (var package in plan.Packages)
        {
            var owned = new HashSet<long>(package);
            var seen = new HashSet<long> { package[0] };
            var queue = new Queue<long>();
            queue.Enqueue(package[0]);
            while (queue.Count > 0)
                foreach (var next in graph[queue.Dequeue()])
                    if (owned.Contains(next) && seen.Add(next)) queue.Enqueue(next);
            if (seen.Count != package.Count)
                throw new InvalidOperationException("Pipe planning created a disconnected spool.");
        }
        return plan;
    }

    /// <summary>
    /// Sorts by Bucket (null treated as empty), then by the minimum corner X, Y and Z, with invalid
    /// bounds last, then by Id.
    /// </summary>
    private static IOrderedEnumerable<Part> Ordered(IEnumerable<Part> parts)
        => parts.OrderBy(p => p.Bucket ?? "", StringComparer.Ordinal)
                .ThenBy(p => p.Envelope != null && p.Envelope.IsValid ? p.Envelope.MinX : double.MaxValue)
                .ThenBy(p => p.Envelope != null && p.Envelope.IsValid ? p.Envelope.MinY : double.MaxValue)
                .ThenBy(p => p.Envelope != null && p.Envelope.IsValid ? p.Envelope.MinZ : double.MaxValue)
                .ThenBy(p => p.Id);

    /// <summary>
    /// The comparison is exact and case-sensitive; a flanged or grooved side always counts, and a
    /// threaded side counts only when union is true.
    /// </summary>
    internal static bool IsFieldBoundary(string a, string b, bool union)
        => a == "flanged" || b == "flanged" || a == "grooved" || b == "grooved"
        || (union && (a == "threaded" || b == "threaded"));

    /// <summary>
    /// Strictly below 2.5, so 2 gives true while 2.5, zero, negative values and NaN give false.
    /// </summary>
    internal static bool IsSmallIsolationValve(double inches)
        => Finite(inches) && inches > 0 && inches < 2.5;

    // A flex member is matched by its identity/family name.
    private static readonly Regex FlexIdentity = new Regex(
        @"\b(?:flex|flexible)\b", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);
    /// <summary>
    /// The pattern matches whole words only, so "Flex Hose" and "flexible" match, while "Flexport"
    /// does not.
    /// </summary>
    internal static bool IsFlexIdentity(string identity)
        => !string.IsNullOrWhiteSpace(identity) && FlexIdentity.IsMatch(identity);

    // Conservative nominal parser for the deliberately limited pipe families.
    // Fractions/mixed inches, inch-mark/unit text and multi-part unit variations
    // are accepted; an unrecognised size returns 0 rather than being guessed.
    internal static double ParseInches(string text)
    {
        if (string.IsNullOrWhiteSpace(text)) return 0;
        // Splits reducer-style text on x, X or ×, so "4 x 3 in" becomes "4" and "3 in".
        var mainParts = Regex.Split(text.Trim(), @"\s*[xX×]\s*");
        if (mainParts.Length > 1)
        {
            // A unit found on the last component is copied onto earlier components that have none,
            // so "4" is read as "4 in".
            var trailingUnit = Regex.Match(mainParts[mainParts.Length - 1],
                @"(?<unit>mm|cm|in(?:ch(?:es)?)?|ft|[""'′″])\s*$",
                RegexOptions.IgnoreCase);
            double max = 0;
            foreach (var nested in mainParts)
            {
                var component = nested;
                if (trailingUnit.Success
                    && !Regex.IsMatch(component,
                        @"(?:mm|cm|in(?:ch(?:es)?)?|ft|[""'′″])\s*$",
                        RegexOptions.IgnoreCase))
                    component += " " + trailingUnit.Groups["unit"].Value;
                double size = ParseInches(component);
                // A single unreadable component makes the whole text return 0.
                if (size <= 0) return 0;           // fail closed, don't guess a size
                // For "4 x 3 in" the result is 4.
                max = Math.Max(max, size);         // the larger end of a reducer decides
            }
            return max;
        }
        // Accepts a bare fraction ("3/4"), or a whole or decimal number optionally followed by a
        // fraction after a space or hyphen ("1-1/2"), then an optional unit.
        var match = Regex.Match(text.Trim(),
            @"^(?:(?<num>\d+)\s*/\s*(?<den>\d+)|(?<whole>\d+(?:\.\d+)?)(?:[\s-]+(?<num>\d+)\s*/\s*(?<den>\d+))?)\s*(?<unit>mm|cm|in(?:ch(?:es)?)?|ft|[""'′″])?\s*$",
            RegexOptions.IgnoreCase);
        if (!match.Success) return 0;
        var unit = match.Groups["unit"].Value.ToLowerInvariant();
        // A bare fraction has no whole part and starts from 0.
        double value = match.Groups["whole"].Success ? double.Parse(match.Groups["whole"].Value,
            System.Globalization.CultureInfo.InvariantCulture) : 0;
        if (match.Groups["num"].Success)
        {
            double der = double.Parse(match.Groups["den"].Value, System.Globalization.CultureInfo.InvariantCulture);
            // A zero denominator returns 0; "1-1/2" gives 1 + 0.5 = 1.5.
            if (der <= 0) return 0;
            value += double.Parse(match.Groups["num"].Value,
                System.Globalization.CultureInfo.InvariantCulture) / der;
        }
        // No unit, any inch word, a double quote or ″ all count as inches; 50 mm gives about 1.97,
        // and "1 ft" gives 12.
        if (unit == "mm") value /= 25.4;
        else if (unit == "cm") value /= 2.54;
        else if (unit == "ft" || unit == "'" || unit == "′") value *= 12;
        // Zero, and any overflow to infinity, return 0 rather than a size.
        return Finite(value) && value > 0 ? value : 0;
    }

    private static double Square(double value) => value * value;
    private static bool Finite(double value) => !double.IsNaN(value) && !double.IsInfinity(value);
}
