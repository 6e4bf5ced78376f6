namespace FentaRel.Services.Routing;

using Clash.Core;

/// <summary>
/// Spacing rules for branch takeoffs along a main, and the stages a branch-out batch runs through.
/// </summary>
internal static class FabricationBranchOutPolicy
{
    /// <summary>
    /// Revit lengths are in feet, so 0.25/96 ft is 1/32 inch of extra clearance between
    /// neighbouring takeoffs.
    /// </summary>
    internal const double PositionTolerance = 0.25 / 96.0;
    internal const double DirectionTolerance = 1e-6;

    internal sealed class Plan
    {
        internal int ConnectorId;
        internal Vec3 Station;
        internal Vec3 TowardMain;
        internal double DistanceOnMain;
        internal double HalfWidth;
    }

    internal sealed class End
    {
        internal int Id;
        internal Vec3 Position;
        internal Vec3 Outward;
        internal bool Connected;
    }

    internal static void ValidateSpacing(IEnumerable<Plan> plans)
    {
        // Plans are sorted by station first, so only neighbours along the main need comparing. An
        // empty or single-plan input passes.
        var ordered = plans.OrderBy(p => p.DistanceOnMain).ToArray();
        for (int i = 1; i < ordered.Length; i++)
        {
            // Two takeoffs need at least the sum of their half-widths plus the tolerance. For
            // example, half-widths 0.25 and 0.5 ft need more than 0.75 ft apart. A gap exactly
            // equal to that still fails.
            double required0 = ordered[i].HalfWidth + ordered[i - 1].HalfWidth + PositionTolerance;
            if (ordered[i].DistanceOnMain - ordered[i - 1].DistanceOnMain <= required0)
            {
                throw new InvalidOperationException("Selected branches have overlapping takeoff stations. Space the branches apart before running Branch Out.");
            }
        }
    }

    private static bool Finite(double value)
    {
        return !double.IsNaN(value) && !double.IsInfinity(value);
    }
}

internal static class FabricationBranchOutBatch
{
    /// <summary>
    /// Validation runs both before and after commit. Any throw from any stage, including commit or
    /// assimilate, triggers rollback and is then rethrown to the caller.
    /// </summary>
    internal static void Execute(System.Action mutate, System.Action validate, System.Action commit, System.Action assimilate, System.Action rollback)
    {
        try
        {
            mutate();
            validate();
            commit();
            validate();
            assimilate();
        }
        catch
        {
            rollback();
            throw;
        }
    }
}
