/*
 * Shared clash-detection settings: combinable skip rules, default tolerances and limits in feet,
 * hit kinds, and a closest-pair result record.
 */
using System;

namespace FentaRel.Services.Clash.Core
{
    /// <summary>
    /// Each member is a distinct power of two, so rules combine with |. Default equals 7, which
    /// sets all three skips.
    /// </summary>
    [Flags]
    public enum ClashDedupeRules
    {
        None = 0,
        SkipSelf = 1,
        SkipHostRelation = 2,
        SkipConnected = 4,
        Default = SkipSelf | SkipHostRelation | SkipConnected,
    }

    public static class ClashDefaults
    {
        /// <summary>1/8 inch, in feet.</summary>
        public const double HardToleranceFt = 0.010416666666666666;
        public const double ClearanceFt = 0d;
        public const double GridCellFt = 16d;
        /// <summary>
        /// Long constant, so the pair limit can exceed the int range.
        /// </summary>
        public const long MaxCandidatePairs = 10000000L;
        public const int PenetrationSampleCap = 64;
    }

    public enum ClashHitKind { Hard, Touching, Clearance }

    public struct ClosestPairResult
    {
        /// <summary>
        /// A default-constructed struct has Found false and every number zero.
        /// </summary>
        public bool Found;
        public double Distance;
        public int TriangleA;
        public int TriangleB;
        public Vec3 PointA;
        public Vec3 PointB;
    }
}
