using System;
using FentaRel.Services.Clash.Core;

namespace FentaRel.Services
{
    internal static class PipeSlopePolicy
    {
        /// <summary>
        /// Endpoints closer than this count as the same position; 1/1024 is a power of two, so the
        /// value is exact in binary floating point.
        /// </summary>
        internal const double PositionTolerance = 1.0 / 1024.0;
        internal const double DirectionTolerance = 1.0e-6;
        internal const double PitchTolerance = 1.0e-5;

        internal static void ValidatePitch(double pitch)
        {
            // NaN fails every comparison, so it needs its own check; without it NaN would pass the
            // range test.
            if (double.IsNaN(pitch) || double.IsInfinity(pitch) || pitch < 0.0 || pitch > 3.0) throw new InvalidOperationException("Enter a pitch between 0 and 3 inches per foot.");
        }

        /// <summary>
        /// MateOwner is null when the connector has no mate.
        /// </summary>
        internal sealed class End { internal int Id; internal Vec3 Position; internal Vec3 Direction; internal long? MateOwner; internal int MateConnector; }
        internal sealed class Part { internal long Id; internal bool Straight; internal End[] Ends; }
        internal sealed class Step { internal Part Part; internal int DownstreamConnector; internal int UpstreamConnector; internal double ExistingRatio; internal Vec3 UpstreamDirection; }
        internal sealed class Plan
        {
            internal Step[] Steps;
            internal int BranchCount;
            internal bool Linear;
            internal Vec3 Anchor;
            internal Vec3 RunDirection;
            internal Vec3 RotationAxis;
            internal double DeltaAngle;
        }
    }
}
