using System;
using System.Collections.Generic;
using System.Linq;

namespace FentaRel.Algorithms
{
    /// <summary>
    /// Chu-Liu/Edmonds algorithm for the Maximum-Weight Spanning Arborescence.
    /// 
    /// This finds the directed subgraph rooted at a specific node where every other node 
    /// has exactly one incoming edge and is reachable from the root, maximizing the total
    /// edge weight.
    /// 
    /// Parameters:
    /// graph: Directed graph represented as Dict[From][To] = Weight
    /// root:  The integer ID of the root node
    /// 
    /// Returns:
    /// A new graph dictionary containing only the edges in the arborescence 
    /// (i.e., resulting[From][To] = Weight).
    /// </summary>
    public static class MaxSpanningArborescence
    {
        /// <summary>
        /// An immutable copy of one directed weighted edge, used in the flat edge lists.
        /// </summary>
        private readonly struct Edge
        {
            public readonly int From;
            public readonly int To;
            public readonly double Weight;

            public Edge(int from, int to, double weight)
            {
                From = from;
                To = to;
                Weight = weight;
            }
        }

        /// <summary>
        /// Throws if graph is null, or if root is not a key of graph. A root that appears only as a
        /// target therefore fails. The result is keyed by parent and holds no entry for the root
        /// itself.
        /// </summary>
        public static Dictionary<int, Dictionary<int, double>> Compute(
            Dictionary<int, Dictionary<int, double>> graph, int root)
        {
            if (graph == null) throw new ArgumentNullException(nameof(graph));
            if (!graph.ContainsKey(root)) throw new ArgumentException("root must be present in graph", nameof(root));

            // The vertex set includes nodes that appear only as edge targets.
            List<int> vertices = CollectVertices(graph);
            List<Edge> edges = FlattenEdges(graph);

            // Raises InvalidOperationException when any non-root vertex has no incoming edge.
            Dictionary<int, int> parent = ResolveParents(vertices, edges, root);
            return BuildOutgoingAdjacency(parent, graph, root);
        }

        // Returns parent[v] for every vertex in `vertices`, including `root` itself
        // (parent[root] == root as a self-marker). Recurses on a contracted graph only
        // when at least one cycle exists among the best incoming edges.
        private static Dictionary<int, int> ResolveParents(List<int> vertices, List<Edge> edges, int root)
        {
            // Holds the heaviest incoming edge for each non-root vertex. The strict > keeps the
            // first of equal-weight edges in list order.
            Dictionary<int, Edge> bestIn = new Dictionary<int, Edge>(vertices.Count);
            Dictionary<int, double> bestW = new Dictionary<int, double>(vertices.Count);

            foreach (var v in vertices)
            {
                if (v == root) continue;
                bool found = false;
                Edge bestEdge = default;
                foreach (var e in edges)
                {
                    if (e.To != v) continue;
                    if (!found || e.Weight > bestEdge.Weight)
                    {
                        bestEdge = e;
                        found = true;
                    }
                }
                if (!found)
                {
                    throw new InvalidOperationException(
                        $"Vertex {v} has no incoming edge — no arborescence exists.");
                }
                bestIn[v] = bestEdge;
                bestW[v] = bestEdge.Weight;
            }

            Dictionary<int, int> parent = new Dictionary<int, int>(vertices.Count);
            foreach (var v in vertices)
                parent[v] = v == root ? root : bestIn[v].From;

            // An empty result means the greedy choice of parents is already an arborescence.
            Dictionary<int, int> cycleOf = AssignCycleIds(vertices, parent, root);
            if (cycleOf.Count == 0)
                return parent;

            int cycleCount = 0;
            foreach (var cid in cycleOf.Values)
                if (cid + 1 > cycleCount) cycleCount = cid + 1;

            // Supernode ids start above every real id, so they never collide with one. For
            // example, vertices {0,3,7} with two cycles get supernodes 8 and 9. Starting the
            // maximum at 0 keeps supernode ids positive even when all vertex ids are negative.
            int maxVertex = 0;
            foreach (var v in vertices)
                if (v > maxVertex) maxVertex = v;
            int superBase = maxVertex + 1;

            Dictionary<int, int> vmap = new Dictionary<int, int>(vertices.Count);
            List<int> newVertices = new List<int>();
            foreach (var v in vertices)
            {
                if (!cycleOf.ContainsKey(v))
                {
                    vmap[v] = v;
                    newVertices.Add(v);
                }
            }
            for (int i = 0; i < cycleCount; i++)
                newVertices.Add(superBase + i);
            foreach (var kv in cycleOf)
                vmap[kv.Key] = superBase + kv.Value;

            // Build deduplicated, contracted edge list. For each (cu, cv) supernode
            // pair keep the highest-weight contracted edge, remembering which original
            // edge produced it so we can recover expansion details later.
            Dictionary<(int, int), Edge> contractedBest = new Dictionary<(int, int), Edge>(edges.Count);
            Dictionary<(int, int), Edge> originalByContractedKey = new Dictionary<(int, int), Edge>();      // cu -> cycle
            Dictionary<(int, int), Edge> originalSourceByContractedKey = new Dictionary<(int, int), Edge>(); // cycle -> cv


            foreach (var e in edges)
            {
                int cu = vmap[e.From];
                int cv = vmap[e.To];
                // Edges between two nodes of the same cycle vanish once the cycle is contracted.
                if (cu == cv) continue;

                bool toInCycle = cycleOf.ContainsKey(e.To);
                bool fromInCycle = cycleOf.ContainsKey(e.From);

                // An edge entering a cycle replaces its target's best incoming edge, so
                // only the weight difference counts.
                double adjustedW = toInCycle
                    ? e.Weight - bestW[e.To]
                    : e.Weight;
                (int, int) key = (cu, cv);
                // Only the heaviest edge between each pair of contracted nodes survives; on equal
                // weights the first one seen is kept.
                if (!contractedBest.TryGetValue(key, out var existing) || adjustedW > existing.Weight)
                {
                    contractedBest[key] = new Edge(cu, cv, adjustedW);
                    if (toInCycle)
                    {
                        originalByContractedKey[key] = e;
                    }
                    else if (fromInCycle && !toInCycle)
                    {
                        originalSourceByContractedKey[key] = e;
                    }
                }
            }

            List<Edge> contractedEdges = new List<Edge>(contractedBest.Values);

            int contractedRoot = vmap[root];
            // The recursion terminates because every contraction replaces a cycle of two or more
            // vertices with a single supernode.
            Dictionary<int, int> contractedParent = ResolveParents(newVertices, contractedEdges, contractedRoot);

            // Expand. Edges chosen in the contracted graph that touch a supernode map
            // back to the original edge that produced them; edges between real vertices
            // are kept verbatim.
            Dictionary<int, int> result = new Dictionary<int, int>(vertices.Count);
            foreach (var kv in contractedParent)
            {
                int cv = kv.Key;
                int cu = kv.Value;
                // Skips the root's self-marker so it is not expanded as an edge.
                if (cv == contractedRoot && cu == contractedRoot) continue;

                bool vIsSuper = IsSupernode(cv, superBase, cycleCount);
                bool uIsSuper = IsSupernode(cu, superBase, cycleCount);

                if (!vIsSuper && !uIsSuper)
                {
                    result[cv] = cu;
                }
                else if (!uIsSuper && vIsSuper)
                {
                    Edge original = originalByContractedKey[(cu, cv)];
                    result[original.To] = original.From;
                }
                else if (uIsSuper && !vIsSuper)
                {
                    Edge original = originalSourceByContractedKey[(cu, cv)];
                    result[original.To] = original.From;
                }
                else
                {
                    Edge original = originalByContractedKey[(cu, cv)];
                    result[original.To] = original.From;
                }
            }

            // Reinsert cycle back-edges. For each supernode, find the (single) cycle
            // node that received an external parent; every other cycle node gets its
            // original cycle parent back.
            for (int cycleId = 0; cycleId < cycleCount; cycleId++)
            {
                int superNodeId = superBase + cycleId;
                int? promotedNode = null;
                foreach (var kv in originalByContractedKey)
                {
                    if (kv.Key.Item2 == superNodeId
                        && kv.Key.Item1 == contractedParent[superNodeId]
                        && cycleOf.TryGetValue(kv.Value.To, out int cid)
                        && cid == cycleId)
                    {
                        promotedNode = kv.Value.To;
                        break;
                    }
                }

                foreach (var v in vertices)
                {
                    // The root is never assigned a cycle parent.
                    if (!cycleOf.TryGetValue(v, out int cid) || cid != cycleId || v == root) continue;
                    if (promotedNode.HasValue && v == promotedNode.Value) continue;
                    result[v] = bestIn[v].From;
                }
            }

            // Restores the self-marker that callers and the recursion expect.
            result[root] = root;
            return result;
        }

        // For each vertex with a non-root parent, follow the parent chain. If a chain
        // returns to a previously-visited vertex within the same walk, every vertex
        // on that loop forms a simple cycle. Returns the cycle id of every vertex that
        // lies on a cycle (empty when there is none).
        private static Dictionary<int, int> AssignCycleIds(List<int> vertices, Dictionary<int, int> parent, int root)
        {
            Dictionary<int, int> cycleOf = new Dictionary<int, int>();
            Dictionary<int, int> visitIds = new Dictionary<int, int>();
            int visitCounter = 0;
            int cycleCount = 0;

            // Walks are stamped with visitCounter. Reaching a vertex seen in an earlier walk ends
            // nothing, and only a repeat within the same walk marks a cycle.
            foreach (var start in vertices)
            {
                if (start == root || cycleOf.ContainsKey(start)) continue;
                visitCounter++;
                int current = start;

                while (current != root && !cycleOf.ContainsKey(current))
                {
                    // Here current has been seen in this walk, so following parents from it leads
                    // back to it and closes the loop.
                    if (visitIds.TryGetValue(current, out int visitId) && visitId == visitCounter)
                    {
                        int u = current;
                        do
                        {
                            cycleOf[u] = cycleCount;
                            u = parent[u];
                        } while (u != current);
                        cycleCount++;
                        break;
                    }

                    visitIds[current] = visitCounter;
                    // A vertex without a parent entry ends the walk instead of throwing.
                    if (!parent.TryGetValue(current, out int next)) break;
                    current = next;
                }
            }

            return cycleOf;
        }

        private static List<int> CollectVertices(Dictionary<int, Dictionary<int, double>> graph)
        {
            HashSet<int> set = new HashSet<int>();
            foreach (var kv in graph)
            {
                set.Add(kv.Key);
                foreach (var to in kv.Value.Keys)
                    set.Add(to);
            }
            List<int> result = new List<int>(set);
            // Sorting gives a deterministic vertex order, and so deterministic tie-breaking.
            result.Sort();
            return result;
        }

        private static List<Edge> FlattenEdges(Dictionary<int, Dictionary<int, double>> graph)
        {
            List<Edge> list = new List<Edge>();
            foreach (var kv in graph)
            {
                int from = kv.Key;
                foreach (var toKv in kv.Value)
                    list.Add(new Edge(from, toKv.Key, toKv.Value));
            }
            return list;
        }

        private static Dictionary<int, Dictionary<int, double>> BuildOutgoingAdjacency(
            Dictionary<int, int> parent,
            Dictionary<int, Dictionary<int, double>> graph,
            int root)
        {
            Dictionary<int, Dictionary<int, double>> result = new Dictionary<int, Dictionary<int, double>>();
            foreach (var kv in parent)
            {
                int v = kv.Key;
                int p = kv.Value;
                if (v == root && p == root) continue;

                // The weight is looked up again in the input graph, because the parent map holds
                // only ids.
                if (graph.TryGetValue(p, out var fromMap) && fromMap.TryGetValue(v, out double weight))
                {
                    if (!result.TryGetValue(p, out var outMap))
                    {
                        outMap = new Dictionary<int, double>();
                        result[p] = outMap;
                    }
                    outMap[v] = weight;
                }
            }
            return result;
        }

        private static bool IsSupernode(int id, int superBase, int cycleCount)
        {
            // True only for ids in the range assigned to supernodes at this recursion level.
            return id >= superBase && id < superBase + cycleCount;
        }
    }
}
