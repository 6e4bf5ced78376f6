/*
 * Finishes a route's deferred hanger plan once, checks whether a route host may still be resized,
 * and computes hanger offsets along a host. FinishPending checks the pending hosts, calls the
 * caller's placement callback once per host, and adds the total to the result. It then clears the
 * plan and sets the finalized flag, which RequireResizable later uses to refuse any resize.
 */
namespace FentaRel.Services.Electrical;

using Autodesk.Revit.DB;

internal static class DeferredRouteHangers
{
    internal static int FinishPending(MultiSystemRouter.SpawnState state, MultiSystemRouter.PlaceResult result,
        Func<DeferredRouteHangerHost, int> placeOnFinalHost)
    {
        if (state.HangersFinalized)
            return 0;
        var hosts = state.PendingHangerHosts.ToList();
        var owned = new HashSet<long>(state.AllPlaced.Select(id => id.Value));
        // Duplicate hosts, or hosts missing from AllPlaced, throw before any callback runs, so no
        // hangers are placed.
        if (hosts.Select(item => item.HostId).Distinct().Count() != hosts.Count ||
            hosts.Any(item => !owned.Contains(item.HostId)))
            throw new InvalidOperationException("The hanger plan must contain only distinct hosts created by this route.");
        var placed = 0;
        foreach (var item in hosts) placed += placeOnFinalHost(item);
        result.HangersPlaced += placed;
        // Clearing the plan and setting the flag make a second call return 0 at the guard above.
        state.PendingHangerHosts.Clear();
        state.HangersFinalized = true;
        return placed;
    }

    internal static void RequireResizable(long hostId, IEnumerable<long>? ownedHostIds,
        IEnumerable<long>? attachedHangerIds, bool finalized)
    {
        if (finalized)
            throw new InvalidOperationException("This route has finished placing its hangers. Start a new route.");
        if (ownedHostIds == null || !ownedHostIds.Contains(hostId))
            throw new InvalidOperationException("The route may resize only a straight created in this session.");
        // Any attached hanger blocks the resize; the message names the first one.
        var supports = (attachedHangerIds ?? Enumerable.Empty<long>()).ToArray();
        if (supports.Length > 0)
            throw new InvalidOperationException(
                "The previous route host already has hanger " + supports[0] +
                ". The turn was not made; existing supports must be reviewed before changing that host.");
    }

    internal static IReadOnlyList<double> Offsets(double finalLength, double firstOffset, double span)
    {
        var offsets = new List<double>();
        if (!Finite(finalLength) || !Finite(firstOffset) || !Finite(span))
            throw new InvalidOperationException("Hanger spacing and host length must be finite.");
        // A non-positive length or span yields an empty list.
        if (finalLength <= 0 || span <= 0) return offsets;
        var o = Math.Max(0, firstOffset);
        // The step is at least 0.5 and at most 50 offsets are produced. Example: length 10, first
        // offset 1, span 4 gives 1, 5, 9.
        var step = Math.Max(0.5, span);
        // The 0.001 margin drops an offset that lands on the end: length 9, first offset 1, span 4
        // gives only 1 and 5.
        while (o < finalLength - 0.001 && offsets.Count < 50)
        {
            offsets.Add(o);
            o += step;
        }
        return offsets;
    }

    private static bool Finite(double value) => !double.IsNaN(value) && !double.IsInfinity(value);
}
