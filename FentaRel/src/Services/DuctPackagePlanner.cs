/*
 * Splits duct elements into packages of connected elements, each no larger than a cap, where
 * elements share a package only when they have the same system, level and service id. Duplicate
 * node records are merged first, then an undirected adjacency is built from neighbor links that
 * stay inside one boundary. Packages grow greedily from seeds taken in a fixed sort order, and a
 * final check requires each element to appear in exactly one package. Ties are always broken by
 * id, so the same input gives the same packages.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace FentaRel.Services
{
    /// <summary>
    /// Neighbors may name ids outside the input or across a boundary; Partition ignores such links.
    /// </summary>
    internal sealed class DuctPackageNode
    {
        public long Id;
        public string System;
        public int Level;
        public int ServiceId;
        public IEnumerable<long> Neighbors = Array.Empty<long>();
    }

    internal static class DuctPackagePlanner
    {
        /// <summary>
        /// A cap of zero or less means no size limit; a null source gives an empty list and null
        /// nodes are skipped.
        /// </summary>
        internal static List<List<long>> Partition(IEnumerable<DuctPackageNode> source, int cap)
        {
            var nodes = new Dictionary<long, DuctPackageNode>();
            foreach (DuctPackageNode node in source ?? Array.Empty<DuctPackageNode>())
            {
                if (node == null)
                    continue;
                DuctPackageNode existing;
                if (nodes.TryGetValue(node.Id, out existing))
                {
                    // Repeated ids must agree on system (null counts as ""), level and service id;
                    // their neighbor lists are merged.
                    if (!SameBoundary(existing, node))
                        throw new InvalidOperationException("Conflicting duct metadata for element " + node.Id + ".");
                    existing.Neighbors = (existing.Neighbors ?? Array.Empty<long>())
                        .Concat(node.Neighbors ?? Array.Empty<long>())
                        .Distinct()
                        .ToArray();
                }
                else
                {
                    // Stores a copy, so merging and the null-system default never change the
                    // caller's objects.
                    nodes.Add(node.Id, new DuctPackageNode
                    {
                        Id = node.Id,
                        System = node.System ?? "",
                        Level = node.Level,
                        ServiceId = node.ServiceId,
                        Neighbors = (node.Neighbors ?? Array.Empty<long>()).ToArray()
                    });
                }
            }

            Dictionary<long, HashSet<long>> graph = nodes.Keys.ToDictionary(id => id, id => new HashSet<long>());
            foreach (DuctPackageNode node in nodes.Values)
            {
                foreach (long neighbor in node.Neighbors)
                {
                    DuctPackageNode other;
                    // Self-links, unknown ids and cross-boundary links are dropped. Both
                    // directions are added, so a link listed by only one side still counts.
                    if (neighbor != node.Id && nodes.TryGetValue(neighbor, out other) && SameBoundary(node, other))
                    {
                        graph[node.Id].Add(neighbor);
                        graph[neighbor].Add(node.Id);
                    }
                }
            }

            int limit = cap > 0 ? cap : int.MaxValue;
            var remaining = new HashSet<long>(nodes.Keys);
            var packages = new List<List<long>>();
            // Ordered by system, level and service id, then fewest connections, then id, so each
            // boundary's packages come together and each package starts at a low-degree element
            // such as the end of a run.
            List<long> seeds = nodes.Keys
                .OrderBy(id => nodes[id].System, StringComparer.Ordinal)
                .ThenBy(id => nodes[id].Level)
                .ThenBy(id => nodes[id].ServiceId)
                .ThenBy(id => graph[id].Count)
                .ThenBy(id => id)
                .ToList();

            foreach (long seed in seeds)
            {
                if (!remaining.Contains(seed))
                    continue;
                var members = new List<long> { seed };
                var memberSet = new HashSet<long> { seed };
                remaining.Remove(seed);
                // Frontier holds unassigned neighbors of the growing package.
                var frontier = new HashSet<long>(graph[seed].Where(remaining.Contains));
                while (members.Count < limit && frontier.Count > 0)
                {
                    // Prefers the candidate with the most links into the package, then the fewest
                    // links to unassigned elements, then the lowest id. E.g. if 9 touches two
                    // members and 7 only one, 9 is taken first.
                    long pick = frontier
                        .OrderByDescending(id => graph[id].Count(memberSet.Contains))
                        .ThenBy(id => graph[id].Count(remaining.Contains))
                        .ThenBy(id => id)
                        .First();
                    frontier.Remove(pick);
                    // Checks the id is still unassigned before adding it, so no element enters two
                    // packages.
                    if (remaining.Remove(pick))
                    {
                        members.Add(pick);
                        memberSet.Add(pick);
                        foreach (long next in graph[pick])
                        {
                            if (remaining.Contains(next))
                                frontier.Add(next);
                        }
                    }
                }
                // A package ends at the cap or when no unassigned neighbor remains, so a run
                // longer than the cap splits into several packages and an isolated element forms a
                // package of one.
                packages.Add(members);
            }

            // Counts both the total and the distinct ids, so a missing element or one placed twice
            // fails.
            List<long> covered = packages.SelectMany(group => group).ToList();
            if (covered.Count != nodes.Count || covered.Distinct().Count() != nodes.Count)
                throw new InvalidOperationException("Duct package planning did not cover each eligible element exactly once.");
            return packages;
        }

        /// <summary>
        /// Null and empty system names count as equal.
        /// </summary>
        private static bool SameBoundary(DuctPackageNode first, DuctPackageNode second)
        {
            return string.Equals(first.System ?? "", second.System ?? "", StringComparison.Ordinal)
                && first.Level == second.Level
                && first.ServiceId == second.ServiceId;
        }
    }
}
