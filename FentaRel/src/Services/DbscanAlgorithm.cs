/*
 * Groups items of any type into density-based clusters using a caller-supplied distance function.
 * ComputeClusters wraps each input in a DbscanPoint, labels each unvisited point as noise or as
 * the core of a new cluster, and passes each new core's neighborhood to ExpandCluster, which grows
 * that cluster through a worklist. RegionQuery scans every point, so each query makes one metric
 * call per point. BuildResult then sorts the labeled points into clusters keyed by id plus a noise
 * list.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;

namespace FentaRel.Services
{
    /// <summary>
    /// DBscan algorithm
    /// </summary> 
    public class DbscanAlgorithm<TF>
    {
        /// <summary>
        /// Every neighborhood test compares this function's result to epsilon, inclusive.
        /// </summary>
        private readonly Func<TF, TF, double> _metric;

        /// <summary>
        /// Initializes the DBscan algorithm.
        /// </summary>
        /// <param name="metric"> Distance metric.</param>
        public DbscanAlgorithm(Func<TF, TF, double> metric)
        {
            _metric = metric ?? throw new ArgumentNullException(nameof(metric));
        }

        /// <summary>
        /// Computes DBscan
        /// </summary>
        /// <param name="allPoints"></param>
        /// <param name="epsilon"> Size (radius) of the ball.</param>
        /// <param name="minimumPoints"> Minimum number of points needed to form a cluster. </param>
        /// <returns> Dbscan result. </returns>
        public DbscanResult<TF> ComputeClusters(TF[] allPoints, double epsilon, int minimumPoints)
        {
            if (epsilon <= 0)
            {
                throw new ArgumentOutOfRangeException(nameof(epsilon));
            }

            if (minimumPoints <= 0)
            {
                throw new ArgumentOutOfRangeException(nameof(minimumPoints));
            }

            if (allPoints == null)
            {
                throw new ArgumentNullException(nameof(allPoints));
            }

            // Labels are kept on these wrappers, not on the caller's items; PointType and
            // ClusterId both start null, meaning unvisited.
            var points = allPoints.Select(p => new DbscanPoint<TF>(p)).ToArray();

            // Ids are numbered from 1 in the order cores are found; 0 is never assigned.
            int clusterId = 0;
            // Where is lazy, so each point's label is checked only when the loop reaches it, and
            // points already labeled by an earlier ExpandCluster are skipped.
            foreach (var point in points.Where(p => p.PointType == null))
            {
                var neighbors = RegionQuery(points, point.Feature, epsilon);
                // The count includes the point itself when the metric returns 0 for it. Example
                // with minimumPoints 3: neighbors {A, B} count 2, so A is noise for now, though a
                // later cluster may still take it as a border point.
                if (neighbors.Count < minimumPoints)
                {
                    point.PointType = DbscanPointType.Noise;
                }
                else
                {
                    clusterId++;
                    point.ClusterId = clusterId;
                    point.PointType = DbscanPointType.Core;
                    // The seed holds this core point too; ExpandCluster skips it because its type
                    // is already set.
                    ExpandCluster(points, neighbors, clusterId, epsilon, minimumPoints);
                }
            }

            return BuildResult(points);
        }

        private void ExpandCluster(DbscanPoint<TF>[] all, List<DbscanPoint<TF>> seed, int clusterId, double epsilon,
            int minimumPoints)
        {
            // seed is a mutable worklist; visited dedupes by reference (already-clustered points too).
            var worklist = new List<DbscanPoint<TF>>(seed);
            // Seeded with the first neighborhood so none of those points is queued twice.
            var visited = new HashSet<DbscanPoint<TF>>(seed);

            int i = 0;
            while (i < worklist.Count)
            {
                // Walking by index lets the list grow while it is being consumed.
                var point = worklist[i++];

                // A noise point already had too few neighbors to be a core, so it joins as border
                // without another query.
                if (point.PointType == DbscanPointType.Noise)
                {
                    point.ClusterId = clusterId;
                    point.PointType = DbscanPointType.Border;
                    continue;
                }

                // Core or border points, including ones taken by an earlier cluster, keep their
                // first cluster.
                if (point.PointType != null)//already clustered
                {
                    continue;
                }

                point.ClusterId = clusterId;
                var neighbors = RegionQuery(all, point.Feature, epsilon);
                // Reachable but not dense: the point stays in the cluster, but its neighbors are
                // not added.
                if (neighbors.Count < minimumPoints)
                {
                    point.PointType = DbscanPointType.Border;
                }
                else
                {
                    point.PointType = DbscanPointType.Core;
                    // Only core points spread the cluster; visited.Add returns false for points
                    // already queued.
                    foreach (var neighbor in neighbors)
                    {
                        if (visited.Add(neighbor))
                        {
                            worklist.Add(neighbor);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Returns, in array order, every point whose distance from feature is at most epsilon.
        /// </summary>
        private List<DbscanPoint<TF>> RegionQuery(DbscanPoint<TF>[] all, TF feature, double epsilon)
        {
            var result = new List<DbscanPoint<TF>>();
            foreach (var p in all)
            {
                if (_metric(feature, p.Feature) <= epsilon)
                {
                    result.Add(p);
                }
            }

            return result;
        }

        //One pass that buckets every point by its final label.
        private static DbscanResult<TF> BuildResult(DbscanPoint<TF>[] points)
        {
            var result = new DbscanResult<TF>();
            foreach (var point in points)
            {
                // Noise points have no cluster id; every other point has one by now, because the
                // main loop labels each point it does not skip.
                if (point.PointType == DbscanPointType.Noise)
                {
                    result.Noise.Add(point);
                }
                else if (point.ClusterId != null)
                {
                    // A list is made the first time an id is seen, so each key maps to a non-empty
                    // list.
                    if (!result.Clusters.TryGetValue(point.ClusterId.Value, out List<DbscanPoint<TF>> cluster))
                    {
                        cluster = new List<DbscanPoint<TF>>();
                        result.Clusters[point.ClusterId.Value] = cluster;
                    }

                    cluster.Add(point);
                }
            }

            return result;
        }
    }
}
