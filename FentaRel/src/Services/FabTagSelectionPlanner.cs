/*
 * Plans which fabrication parts get a tag, from a list of parts that name their connected
 * neighbours and the distance to each. Select first normalizes the input, folding pipe evidence
 * from CanTagPipe into each part's CanTag flag. It then builds a graph that keeps only links
 * confirmed from both ends. Automatic mode tags one representative per same-callout run, then adds
 * more tags spaced by graph distance. Manual mode walks parts in depth-first order and applies
 * rule targets, every-Nth counting or one-per-run selection. The remaining helpers build grouping
 * keys for profiles and elevations, and classify part identities and directions.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;

namespace FentaRel.Services
{
    internal static class FabTagSelectionPlanner
    {
        /// <summary>
        /// Smallest length or direction magnitude treated as real; it is also the last-resort
        /// travel distance in VerifiedJointTravel.
        /// </summary>
        private const double PositionToleranceFeet = 1e-6;
        /// <summary>
        /// Band of 1/192 foot within which a run's minimum and maximum Z still count as one level.
        /// </summary>
        private const double ElevationToleranceFeet = 1.0 / 192;

        /// <summary>
        /// Planner input for one part. Links maps a neighbour id to the travel distance to it; that
        /// distance is compared directly with repeatFeet in automatic mode.
        /// </summary>
        internal sealed class Part
        {
            public long Id;
            public string Callout = "";
            public bool CanTag = true;
            public bool Branch;
            public bool ReadableStraight;
            public double Length;
            public double X, Y, Z;
            public bool HasPosition;
            public PipeEligibility PipeEligibility;
            public bool RiserTagEnabled;
            public bool RiserTagReady;
            public readonly Dictionary<long, double> Links = new Dictionary<long, double>();
        }

        /// <summary>
        /// Evidence about a pipe. Nullable flags mean unknown, and CanTagPipe rejects unknown
        /// straightness, hanger status or riser status rather than guessing.
        /// </summary>
        internal sealed class PipeEligibility
        {
            public bool? IsStraight;
            public bool? IsHanger;
            public bool KnownJointOrFitting;
            public int? PatternCid;
            public int PhysicalEndCount;
            public bool MatchingRoundEnds;
            public bool OpposedEndDirections;
            public double AxisLengthFeet;
            public double CenterlineLengthFeet;
            public IEnumerable<string> PartIdentity;
            public string RuntimePartType;
            public bool? IsRiser;
        }

        /// <summary>
        /// Returns true only when every geometric check passes positively: straight, not a hanger,
        /// not a joint, exactly two matching round opposed ends, and both lengths finite and above
        /// tolerance.
        /// </summary>
        internal static bool CanTagPipe(PipeEligibility evidence, bool riserEnabled, bool riserTagReady)
        {
            if (evidence == null || evidence.IsStraight != true || evidence.IsHanger != false ||
                evidence.KnownJointOrFitting || evidence.PhysicalEndCount != 2 || !evidence.MatchingRoundEnds ||
                !evidence.OpposedEndDirections || !Finite(evidence.AxisLengthFeet) ||
                evidence.AxisLengthFeet <= PositionToleranceFeet ||
                !Finite(evidence.CenterlineLengthFeet) ||
                evidence.CenterlineLengthFeet <= PositionToleranceFeet ||
                evidence.IsRiser == null)
            {
                return false;
            }

            // CID 2522 is the straight-pipe transition pattern, but it is not
            // a physical pipe joint and cannot prove what type the pipe ends.
            if (evidence.PatternCid == 2522 ||
                IsObviousPipeNonRunIdentity(evidence.PartIdentity) ||
                IsObviousPipeNonRunIdentity(new[] { evidence.RuntimePartType }))
            {
                return false;
            }
            // Non-risers pass here; risers are tagged only when riser tagging is both enabled and
            // ready.
            return evidence.IsRiser != true || (riserEnabled && riserTagReady);
        }

        /// <summary>
        /// Returns null for non-finite or near-zero vectors. Otherwise it returns true when the
        /// vector's cosine with the Z axis is at least 0.85. Because the Z component is taken as an
        /// absolute value, upward and downward vectors are treated alike.
        /// </summary>
        internal static bool? ClassifyRiser(double dx, double dy, double dz)
        {
            if (!Finite(dx) || !Finite(dy) || !Finite(dz)) return null;

            // Compare a unit vector with +Z using only square roots.
            double scale = Math.Max(Math.Abs(dx), Math.Max(Math.Abs(dy), Math.Abs(dz)));
            if (scale <= PositionToleranceFeet) return null;
            double nx = dx / scale, ny = dy / scale, nz = dz / scale;
            return Math.Abs(nz) / Math.Sqrt(nx * nx + ny * ny + nz * nz) >= 0.85;
        }

        /// <summary>
        /// Whole-word fitting, support and equipment names. A bare "socket" matches only when it is
        /// the entire normalized string.
        /// </summary>
        private static readonly Regex PipeNonRunBody = new Regex(
            @"\b(couplings?|couplers?|unions?|elbows?|bends?|reducers?|transitions?|offsets?|flanges?|fittings?|tees?|cross(?:es)?|end\s*caps?|caps?|valves?|strainers?|hangers?|supports?|equipment|pumps?|flex(?:ible)?)\b|^sockets?$",
            RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);
        /// <summary>
        /// Weld names, unless they are followed by end, pipe or tube words. "Field Weld" matches,
        /// while "Butt Weld End" describes a pipe end and does not.
        /// </summary>
        private static readonly Regex PipeWeldBody = new Regex(
            @"\b(?:field|shop|site|pipe)\s*welds?\b(?!\s+(?:ends?|pipe|tube|tubing)\b)|\b(?:butt|socket)\s*welds?\b(?!\s+(?:ends?|pipe|tube|tubing)\b)|^welds?\b(?!\s+(?:ends?|pipe|tube|tubing)\b)",
            RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);

        /// <summary>
        /// Explicit-member counterpart to the male/female fitting metadata
        /// matcher. The physical part-type table is intentionally excluded.
        /// </summary>
        internal static bool IsObviousPipeNonRunIdentity(IEnumerable<string> partIdentity)
        {
            // A single matching entry is enough; null and blank entries are skipped, so a null
            // RuntimePartType from CanTagPipe is harmless.
            foreach (string source in partIdentity ?? Enumerable.Empty<string>())
            {
                if (string.IsNullOrWhiteSpace(source)) continue;
                // Splits camelCase and turns separators into spaces so the word-boundary patterns
                // can see each word. For example, "Pipe_EndCap" becomes "Pipe End Cap" and matches
                // the cap pattern.
                string normalized = Regex.Replace(source, "([a-z])([A-Z])", "$1 $2");
                normalized = Regex.Replace(normalized, @"[_/\\-]+", " ").Trim();
                if (PipeNonRunBody.IsMatch(normalized) || PipeWeldBody.IsMatch(normalized))
                    return true;
            }
            return false;
        }

        /// <summary>
        /// An absent request matches any service; a requested service never matches an unknown
        /// actual one.
        /// </summary>
        internal static bool ServiceMatches(int? requested, int? actual) =>
            !requested.HasValue || (actual.HasValue && requested.Value == actual.Value);

        private static readonly Regex PlumbingFitting = new Regex(
            @"\b(couplings?|couplers?|sockets?|unions?|elbows?|bends?|reducers?|transitions?|offsets?|flanges?|welds?|fittings?)\b",
            RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);
        private static readonly Regex PlumbingDevice = new Regex(
            @"\b(valves?|strainers?|gauges?|gages?|meters?|thermometers?|vents?|flex|flexible|equipment|pumps?|diffusers?|terminals?|vav|ahu|fcu|rtu)\b|\bexpansion[ -]+joints?\b",
            RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);

        /// <summary>
        /// Recognizes explicitly named fittings and transitions, but rejects
        /// device/valve names.
        /// </summary>
        internal static bool IsPlumbingFittingIdentity(IEnumerable<string> identity)
        {
            // All entries are joined before matching, so a device word in any entry vetoes a
            // fitting word in another. For example, "Elbow" plus "Valve" returns false.
            string text = string.Join(" ", (identity ?? Enumerable.Empty<string>())
                .Where(value => !string.IsNullOrWhiteSpace(value)));
            return PlumbingFitting.IsMatch(text) && !PlumbingDevice.IsMatch(text);
        }

        // Transitions are normal straight-run members after equipment counting
        // has already removed equipment.
        internal static bool IsPipeTransitFittingIdentity(IEnumerable<string> identity) =>
            IsPlumbingFittingIdentity(identity);

        /// <summary>
        /// Guard used throughout, so NaN and infinite inputs fall through to null, zero or
        /// rejection rather than propagating.
        /// </summary>
        internal static bool Finite(double value) =>
            !double.IsNaN(value) && !double.IsInfinity(value);

        // Use half of each run length as the travel between centroids. Otherwise
        // fall back to the centroid chord, and finally to the tiny tolerance.
        internal static double VerifiedJointTravel(double firstLength, double secondLength, double centroidChord)
        {
            // Invalid or non-positive lengths count as zero, so one valid length still contributes
            // its half. For example, lengths 4 and 6 give 5, and 4 with NaN gives 2.
            double first = Finite(firstLength) && firstLength > 0 ? firstLength : 0;
            double second = Finite(secondLength) && secondLength > 0 ? secondLength : 0;
            double horizontal = first * .5 + second * .5;
            if (Finite(horizontal) && horizontal > 0) return horizontal;
            if (Finite(centroidChord) && centroidChord > 0) return centroidChord;
            return PositionToleranceFeet;
        }

        // Canonicalize dimensions to 1/192 for grouping without changing
        // the exact values retained and formatted by the run record.
        internal static string ProfileKey(string shape, double first, double second = 0)
        {
            // Returns null for unusable sizes so that ProfileSet can reject the whole set.
            if (!Finite(first) || first <= 0) return null;
            // Expresses a size in whole 1/192 steps; a round 0.5 becomes "R:96", and rectangular 1
            // by 0.5 becomes "Rectangular:192x96".
            string key(double value) => Math.Round(value * 192).ToString("0", System.Globalization.CultureInfo.InvariantCulture);
            if (shape == "Round") return "R:" + key(first);
            if ((shape != "Rectangular" && shape != "Oval") || !Finite(second) || second <= 0) return null;
            return shape + ":" + key(first) + "x" + key(second);
        }

        internal static string ProfileSet(IEnumerable<string> profiles)
        {
            var values = profiles?.ToList();
            // One missing profile makes the set unknown; otherwise duplicates collapse and ordinal
            // sorting makes the key independent of input order.
            if (values == null || values.Count == 0 || values.Any(string.IsNullOrEmpty)) return null;
            return string.Join("/", values.Distinct(StringComparer.Ordinal).OrderBy(x => x, StringComparer.Ordinal));
        }

        // Jogs have the same detection direction but different elevation Z
        // values. Collapse only a tiny native-value comparison error.
        internal static string ElevationKey(double minZ, double maxZ, bool vertical)
        {
            if (!Finite(minZ) || !Finite(maxZ) || minZ > maxZ) return null;
            if (maxZ - minZ > ElevationToleranceFeet)
                return vertical ? "riser" : "slope";
            // (minZ + maxZ) * 96 equals the midpoint times 192. For example, 10 and 10.004 give
            // Math.Round(1920.384), producing "level:1920".
            return "level:" + Math.Round((minZ + maxZ) * 96).ToString("0", System.Globalization.CultureInfo.InvariantCulture);
        }

        internal static List<long> Select(IEnumerable<Part> input, bool automatic, int everyN,
            bool rulesOn, ISet<long> ruleTargets, ISet<long> ruleTriggers, double repeatFeet,
            bool dedupePerRun = false)
        {
            // Both the automatic and manual paths share the normalized parts and the
            // two-way-confirmed graph.
            var parts = Normalize(input);
            var graph = ValidGraph(parts);
            if (automatic) return SelectAuto(parts, graph, repeatFeet);

            // The walk covers every part, including untaggable ones, but only taggable ids are
            // counted or selected, so blocked parts never consume an every-Nth slot.
            var order = ConnectedOrder(parts, graph).Where(id => parts[id].CanTag).ToList();
            int manualIndex = 0;
            var selected = new HashSet<long>();
            // One-per-run applies only when rules are off and no every-N spacing is set. It groups
            // by plain connectivity, ignoring callouts and branches.
            if (!rulesOn && everyN < 1 && dedupePerRun)
            {
                foreach (var group in Components(parts, graph, false))
                {
                    var tagable = group.Where(id => parts[id].CanTag).ToList();
                    if (tagable.Count == 0) continue;
                    // One-per-run emits one representative per component:
                    // the longest part, then the lowest id.
                    selected.Add(tagable
                        .OrderByDescending(id => parts[id].Length)
                        .ThenBy(id => id)
                        .First());
                }
            }
            else
            {
                foreach (long id in order)
                {
                    // With rules on, targets are always tagged and triggers are skipped without
                    // advancing the counter. Other parts are tagged every Nth only when everyN is
                    // at least 1, so everyN of 0 tags targets alone.
                    if (rulesOn)
                    {
                        if (ruleTargets != null && ruleTargets.Contains(id)) selected.Add(id);
                        else if (ruleTriggers == null || !ruleTriggers.Contains(id))
                        {
                            if (everyN >= 1 && manualIndex++ % everyN == 0) selected.Add(id);
                        }
                    }
                    else if (everyN <= 1 || manualIndex++ % everyN == 0) selected.Add(id);
                }
            }
            // Results come back in connected-walk order rather than id order, unlike the automatic
            // path.
            return order.Where(selected.Contains).ToList();
        }

        private static Dictionary<long, Part> Normalize(IEnumerable<Part> input)
        {
            var parts = new Dictionary<long, Part>();
            foreach (var original in input ?? Enumerable.Empty<Part>())
            {
                // Null entries, non-positive ids and repeated ids are dropped; the first
                // occurrence of an id wins.
                if (original == null || original.Id <= 0 || parts.ContainsKey(original.Id)) continue;
                if (original.PipeEligibility == null) parts.Add(original.Id, original);
                else
                {
                    var tri = CanTagPipe(
                        original.PipeEligibility,
                        original.RiserTagEnabled,
                        original.RiserTagReady);
                    // Pipe parts are copied rather than mutated, with CanTag narrowed by the pipe
                    // verdict. Risers are marked as branches so callout grouping never joins them
                    // into a run.
                    var p = new Part {
                        Id = original.Id,
                        Callout = original.Callout,
                        CanTag = original.CanTag && tri,
                        Branch = original.Branch || original.PipeEligibility.IsRiser.GetValueOrDefault(),
                        ReadableStraight = original.ReadableStraight,
                        Length = original.Length, X = original.X, Y = original.Y, Z = original.Z,
                        HasPosition = original.HasPosition,
                        PipeEligibility = original.PipeEligibility,
                        RiserTagEnabled = original.RiserTagEnabled,
                        RiserTagReady = original.RiserTagReady
                    };
                    foreach (var link in original.Links) p.Links.Add(link.Key, link.Value);
                    parts.Add(p.Id, p);
                }
            }
            return parts;
        }

        private static Dictionary<long, Dictionary<long, double>> ValidGraph(Dictionary<long, Part> parts)
        {
            // Every part gets an entry, even one with no valid edges, so later lookups by id never
            // miss.
            var graph = parts.Keys.ToDictionary(id => id, _ => new Dictionary<long, double>());
            foreach (var part in parts.Values)
                foreach (var link in part.Links)
                    if (link.Key != part.Id && parts.TryGetValue(link.Key, out var target) &&
                        Finite(link.Value) && link.Value > 0 &&
                        target.Links.TryGetValue(part.Id, out var reverse) &&
                        Finite(reverse) && reverse > 0)
                        graph[part.Id][link.Key] = Math.Max(link.Value, reverse);
            return graph;
        }

        private static List<long> ConnectedOrder(Dictionary<long, Part> parts,
            Dictionary<long, Dictionary<long, double>> graph)
        {
            var order = new List<long>();
            var visited = new HashSet<long>();
            // Starting from each id in ascending order places every part exactly once, including
            // isolated ones.
            foreach (long start in parts.Keys.OrderBy(id => id))
            {
                var stack = new Stack<long>();
                stack.Push(start);
                while (stack.Count > 0)
                {
                    long id = stack.Pop();
                    if (!visited.Add(id)) continue;
                    order.Add(id);
                    // Neighbours are pushed in descending order so the lowest id pops first. For
                    // example, 1 linked to 2 and 5, and 2 linked to 3, yields 1, 2, 3, 5.
                    foreach (long next in graph[id].Keys.OrderByDescending(x => x))
                        if (!visited.Contains(next)) stack.Push(next);
                }
            }
            return order;
        }

        private static IEnumerable<List<long>> Components(Dictionary<long, Part> parts,
            Dictionary<long, Dictionary<long, double>> graph, bool byCallout)
        {
            var visited = new HashSet<long>();
            foreach (long start in parts.Keys.OrderBy(id => id))
            {
                if (visited.Contains(start)) continue;
                var group = new List<long>();
                var queue = new Queue<long>();
                // Marking parts visited on enqueue keeps a part reachable by two paths from being
                // added twice. Because this is an iterator, the visited set persists across
                // yielded groups.
                queue.Enqueue(start); visited.Add(start);
                while (queue.Count > 0)
                {
                    long current = queue.Dequeue();
                    group.Add(current);
                    foreach (long next in graph[current].Keys.OrderBy(x => x))
                    {
                        // In callout mode an edge is followed only between two non-branch parts
                        // with the same non-empty callout. Branch parts therefore end up as
                        // single-part groups.
                        if (!byCallout || (!parts[current].Branch && !parts[next].Branch &&
                            !string.IsNullOrEmpty(parts[current].Callout) &&
                            string.Equals(parts[current].Callout, parts[next].Callout, StringComparison.Ordinal)))
                        {
                            if (visited.Add(next)) queue.Enqueue(next);
                        }
                    }
                }
                yield return group;
            }
        }

        private static List<long> SelectAuto(Dictionary<long, Part> parts,
            Dictionary<long, Dictionary<long, double>> graph, double repeatFeet)
        {
            var keep = new HashSet<long>();
            foreach (var group in Components(parts, graph, true))
            {
                var tagable = group.Where(id => parts[id].CanTag).ToList();
                if (tagable.Count == 0) continue;
                long first = Representative(tagable, parts);
                keep.Add(first);
                // Repeat spacing is skipped for invalid or non-positive repeatFeet and for
                // one-part groups; the representative alone stays.
                if (!Finite(repeatFeet) || repeatFeet <= 0 || group.Count < 2) continue;

                var within = new HashSet<long>(group);
                var nearest = group.ToDictionary(id => id, _ => double.PositiveInfinity);
                // nearest holds each group member's graph distance to the closest kept tag. Each
                // new tag can only lower these values.
                UpdateDistances(first, within, graph, nearest);
                while (true)
                {
                    // This is a greedy farthest-first step: it picks the untagged taggable part
                    // farthest from all tags, provided it is at least repeatFeet away, with ties
                    // going to the lowest id. For example, a chain A-B-C-D with 10-foot edges and
                    // repeat 15 keeps A, then D, and then stops because B and C are each 10 from a
                    // tag.
                    var next = tagable
                        .Where(id => !keep.Contains(id) && nearest[id] >= repeatFeet)
                        .OrderByDescending(id => nearest[id]).ThenBy(id => id).ToList();
                    if (next.Count == 0) break;
                    long id = next[0];
                    keep.Add(id);
                    UpdateDistances(id, within, graph, nearest);
                }
            }
            // Output is id-ordered regardless of how the tags were chosen.
            return keep.OrderBy(id => id).ToList();
        }

        private static long Representative(List<long> group, Dictionary<long, Part> parts)
        {
            // The centroid uses only parts with finite positions. If none exist, it defaults to
            // the origin.
            var located = group.Select(id => parts[id]).Where(p => p.HasPosition &&
                Finite(p.X) && Finite(p.Y) && Finite(p.Z)).ToList();
            double x = located.Count > 0 ? located.Average(p => p.X) : 0;
            double y = located.Count > 0 ? located.Average(p => p.Y) : 0;
            double z = located.Count > 0 ? located.Average(p => p.Z) : 0;
            // Preference order is readable straight parts first, then the part nearest the
            // centroid, then the longest, then the lowest id. Parts without a position sort after
            // every positioned part.
            return group
                .OrderByDescending(id => parts[id].ReadableStraight)
                .ThenBy(id => parts[id].HasPosition ? DistanceSquared(parts[id], x, y, z) : double.PositiveInfinity)
                .ThenByDescending(id => parts[id].Length)
                .ThenBy(id => id)
                .First();
        }

        private static double DistanceSquared(Part p, double x, double y, double z)
        {
            double dx = p.X - x, dy = p.Y - y, dz = p.Z - z;
            double result = dx * dx + dy * dy + dz * dz;
            // An overflowing or non-finite distance becomes infinity so the part ranks last
            // instead of breaking the sort.
            return Finite(result) ? result : double.PositiveInfinity;
        }

        private static void UpdateDistances(long source, HashSet<long> within,
            Dictionary<long, Dictionary<long, double>> graph, Dictionary<long, double> nearest)
        {
            // The sorted set works as a Dijkstra priority queue. Ties on distance are broken by
            // id, so two parts at equal distance are both kept as distinct entries.
            var queue = new SortedSet<Tuple<double, long>>(Comparer<Tuple<double, long>>.Create((a, b) =>
            {
                int compare = a.Item1.CompareTo(b.Item1);
                return compare == 0 ? a.Item2.CompareTo(b.Item2) : compare;
            }));
            // Resetting the source to 0 makes the newly kept tag a zero-distance origin while
            // earlier distances remain as upper bounds.
            nearest[source] = 0; queue.Add(Tuple.Create(0.0, source));
            while (queue.Count > 0)
            {
                var first = queue.Min; queue.Remove(first);
                // A part can be queued more than once, so entries whose distance is larger than
                // the current best are outdated and skipped.
                if (first.Item1 > nearest[first.Item2]) continue;
                foreach (var edge in graph[first.Item2])
                {
                    // Edges leading outside the current group are ignored, so distances stay
                    // within one run.
                    if (!within.Contains(edge.Key)) continue;
                    double distance = first.Item1 + edge.Value;
                    // The distance is relaxed only when the new path is shorter than the stored
                    // one. Each improvement queues a fresh entry.
                    if (!(distance >= nearest[edge.Key]))
                    {
                        nearest[edge.Key] = distance;
                        queue.Add(Tuple.Create(distance, edge.Key));
                    }
                }
            }
        }
    }
}
