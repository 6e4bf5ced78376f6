/*
 * Turns a panel feed point and an ordered list of device points into a graph of route points and
 * straight segments with no duplicates. Build lays out one polyline that runs from the feed
 * straight up or down to the trunk height. For each device it then runs along the trunk to the
 * spot above or below that device, goes to the device and comes back. Point merges points closer
 * than Tolerance, and Build drops segments that are too short, collapse to one point or repeat.
 * Points and IncidentEdges grow together, so a point's index also selects its list of edge IDs.
 */
namespace FentaRel.Services.Electrical;

using FentaRel.Services.Clash.Core;

internal static class ConduitRouteGeometry
{
    internal const double Tolerance = 0.001;

    /// <summary>
    /// Start and End are indexes into Plan.Points.
    /// </summary>
    internal sealed class Edge
    {
        internal int Start;
        internal int End;
    }

    internal sealed class Plan
    {
        internal readonly List<Vec3> Points = new();
        internal readonly List<Edge> Edges = new();
        internal readonly List<List<int>> IncidentEdges = new();
    }

    internal static Plan Build(Vec3 panelFeed, double trunkZ,
        IReadOnlyList<Vec3> orderedDevices)
    {
        if (!panelFeed.IsFinite || double.IsNaN(trunkZ) ||
            double.IsInfinity(trunkZ) || orderedDevices == null)
        {
            throw new InvalidOperationException(
                "The conduit route contains invalid coordinates.");
        }
        Plan plan = new();
        List<Vec3> polyline = new() { panelFeed, new Vec3(panelFeed.X, panelFeed.Y, trunkZ) };
        foreach (Vec3 device in orderedDevices)
        {
            if (!device.IsFinite)
            {
                throw new InvalidOperationException(
                    "A device has invalid route coordinates.");
            }
            Vec3 drop = new(device.X, device.Y, trunkZ);
            // Going back to the drop repeats the down leg, and the key check below discards it.
            // Example: feed (0,0,0), trunkZ 10 and device (5,0,2) give points (0,0,0), (0,0,10),
            // (5,0,10) and (5,0,2), joined by three edges.
            polyline.Add(drop); polyline.Add(device); polyline.Add(drop);
        }
        HashSet<string> edgeKeys = new(StringComparer.Ordinal);
        for (int index = 0; index + 1 < polyline.Count; index++)
        {
            if (Vec3.Distance(polyline[index], polyline[index + 1]) < Tolerance)
            {
                continue;
            }
            int startId = Point(plan, polyline[index]);
            int endId = Point(plan, polyline[index + 1]);
            // Two points at least Tolerance apart can still both resolve to one stored point that
            // lies within Tolerance of each.
            if (startId == endId)
            {
                continue;
            }
            // The key puts the lower ID first, so A to B and B to A count as the same edge.
            string key = Math.Min(startId, endId) + ":" + Math.Max(startId, endId);
            if (!edgeKeys.Add(key))
            {
                continue;
            }
            int edgeId = plan.Edges.Count;
            plan.Edges.Add(new Edge { Start = startId, End = endId });
            plan.IncidentEdges[startId].Add(edgeId);
            plan.IncidentEdges[endId].Add(edgeId);
        }
        return plan;
    }

    private static int Point(Plan plan, Vec3 point)
    {
        // Linear search returns the first stored point within Tolerance, so when several match,
        // the lowest index wins.
        for (int index = 0; index < plan.Points.Count; index++)
        {
            if (Vec3.Distance(plan.Points[index], point) < Tolerance)
            {
                return index;
            }
        }
        plan.Points.Add(point);
        plan.IncidentEdges.Add(new List<int>());
        return plan.Points.Count - 1;
    }
}
