/*
 * Validates the geometry of branch takeoffs on a straight main and also runs a batch of delegates
 * with rollback. Create picks the branch end nearer the main's axis and checks that it is open and
 * points square at the axis. It then returns a Plan holding that end's foot on the axis and its
 * distance along the main. ValidateSpacing compares such plans with each other, and
 * RequiredAdjustment gives the length change that lands a branch end on an outlet. Each failed
 * check throws InvalidOperationException with a user-facing message instead of returning a partial
 * result.
 */
namespace FentaRel.Services.Routing;

using Clash.Core;

internal static class FabricationBranchOutPolicy
{
    /// <summary>
    /// Distance tolerance for every length and position test here: lengths at or below it count as
    /// zero, and stations and spacings must clear their limits by it.
    /// </summary>
    internal const double PositionTolerance = 0.25 / 96.0;
    /// <summary>
    /// Applied to dot products of unit vectors, so two directions count as the same only when their
    /// dot product is at least 1 minus this value.
    /// </summary>
    internal const double DirectionTolerance = 1e-6;

    /// <summary>
    /// Output of Create: the branch connector to move, its foot on the main axis, the unit vector
    /// from that end to the foot, the foot's distance from the main's first end, and half the
    /// branch cross size.
    /// </summary>
    internal sealed class Plan
    {
        internal int ConnectorId;
        internal Vec3 Station;
        internal Vec3 TowardMain;
        internal double DistanceOnMain;
        internal double HalfWidth;
    }

    /// <summary>
    /// Caller's description of one branch end: connector id, position, outward direction and
    /// whether it is already joined.
    /// </summary>
    internal sealed class End
    {
        internal int Id;
        internal Vec3 Position;
        internal Vec3 Outward;
        internal bool Connected;
    }

    /// <summary>
    /// Plans one branch takeoff: the open branch end that faces the main moves to the main, its
    /// foot on the main axis is the station, measured from the main's first end.
    /// </summary>
    internal static Plan Create(Vec3 mainStart, Vec3 mainEnd, End first, End second, double crossSize)
    {
        if (!mainStart.IsFinite || !mainEnd.IsFinite || first == null || second == null || !Finite(crossSize) || crossSize <= 0)
            throw new InvalidOperationException("The main or branch geometry is unreadable.");
        var axis = new Vec3(mainEnd.X - mainStart.X, mainEnd.Y - mainStart.Y, mainEnd.Z - mainStart.Z);
        double length = axis.Length;
        if (length <= PositionTolerance) throw new InvalidOperationException("The main is too short for a takeoff.");
        axis = axis.Normalized();
        // Projects a point onto the infinite line through the main, so the foot can lie beyond
        // either end; the station check below rejects that case.
        Vec3 Foot(Vec3 p) { double t = Vec3.Dot(new Vec3(p.X - mainStart.X, p.Y - mainStart.Y, p.Z - mainStart.Z), axis); return new Vec3(mainStart.X + axis.X * t, mainStart.Y + axis.Y * t, mainStart.Z + axis.Z * t); }
        // The end nearer to the main axis is the one that moves.
        var near = Vec3.Distance(first.Position, Foot(first.Position)) <= Vec3.Distance(second.Position, Foot(second.Position)) ? first : second;
        var foot = Foot(near.Position);
        var toward = new Vec3(foot.X - near.Position.X, foot.Y - near.Position.Y, foot.Z - near.Position.Z);
        if (toward.Length <= PositionTolerance) throw new InvalidOperationException("The branch end already lies on the main's axis.");
        toward = toward.Normalized();
        if (near.Connected) throw new InvalidOperationException("The branch end facing the main is already connected.");
        // The outward direction must match the direction to the foot. Because toward is square to
        // the axis, this also forces the branch to run square to the main.
        if (!near.Outward.IsFinite || near.Outward.Length < 1e-9 || Vec3.Dot(near.Outward.Normalized(), toward) < 1 - DirectionTolerance)
            throw new InvalidOperationException("The branch must run square to the main and point at its axis.");
        double station = Vec3.Dot(new Vec3(foot.X - mainStart.X, foot.Y - mainStart.Y, foot.Z - mainStart.Z), axis);
        double halfWidth = crossSize / 2.0;
        // Example: a main of length 10 and a cross size of 1 give a half width of 0.5, so the
        // station must fall between about 0.5 and 9.5, each pulled inward by the tolerance. A foot
        // before the first end gives a negative station and fails here.
        if (station < halfWidth + PositionTolerance || station > length - halfWidth - PositionTolerance)
            throw new InvalidOperationException("The branch meets the main too close to its end for a takeoff.");
        return new Plan { ConnectorId = near.Id, Station = foot, TowardMain = toward, DistanceOnMain = station, HalfWidth = halfWidth };
    }

    /// <summary>
    /// Length change of the near branch end that lands it on the takeoff outlet, with the far end
    /// fixed. The outlet must face the branch on its own axis.
    /// </summary>
    internal static double RequiredAdjustment(Vec3 near, Vec3 far, Vec3 nearOutward, Vec3 outlet, Vec3 outletAxis)
    {
        // run points from the far end to the near end; the near end must face outward along it,
        // and the outlet axis must point back against it.
        var run = new Vec3(near.X - far.X, near.Y - far.Y, near.Z - far.Z);
        if (!near.IsFinite || !far.IsFinite || !outlet.IsFinite || run.Length <= PositionTolerance || nearOutward.Length < 1e-9 || outletAxis.Length < 1e-9)
            throw new InvalidOperationException("The branch or takeoff geometry is unreadable.");
        var d = run.Normalized();
        if (Vec3.Dot(nearOutward.Normalized(), d) < 1 - DirectionTolerance || Vec3.Dot(outletAxis.Normalized(), d) > -1 + DirectionTolerance)
            throw new InvalidOperationException("The takeoff outlet does not face the branch.");
        var gap = new Vec3(outlet.X - near.X, outlet.Y - near.Y, outlet.Z - near.Z);
        // Signed distance along the branch to the outlet: positive lengthens, negative shortens.
        // Example: far (0,0,0), near (4,0,0), outlet (5,0,0) give adjust 1 and a new length of 5.
        double adjust = Vec3.Dot(gap, d);
        // Since d is a unit vector, this cross product's length is the outlet's distance from the
        // branch axis.
        if (Vec3.Cross(gap, d).Length > PositionTolerance)
            throw new InvalidOperationException("The takeoff outlet is off the branch axis.");
        if (run.Length + adjust <= PositionTolerance)
            throw new InvalidOperationException("The branch is too short to reach the takeoff.");
        return adjust;
    }

    /// <summary>
    /// Sorts plans along the main and rejects any neighbouring pair that is not farther apart than
    /// their summed half widths plus the tolerance. Example: stations 2.0 and 2.9 with half widths
    /// 0.5 and 0.4 need more than 0.9, so they fail. With fewer than two plans, nothing is
    /// compared.
    /// </summary>
    internal static void ValidateSpacing(IEnumerable<Plan> plans)
    {
        var ordered = plans.OrderBy(p => p.DistanceOnMain).ToArray();
        for (int i = 1; i < ordered.Length; i++)
        {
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
    /// Runs the steps in this fixed order, validating once after the change and again after commit.
    /// Any exception, including one raised after commit, calls rollback and then rethrows unless
    /// rollback itself throws. Rollback must therefore cope with work that has already been
    /// committed.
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
