using System;
using System.Collections.Generic;
using System.Linq;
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
        /// Walks the selected parts from the fixed (downstream) anchor connector through their
        /// mates. Each part becomes a step, entered at its downstream end and left at its
        /// upstream end; ratios are rise over horizontal run, positive when the upstream end is
        /// higher. The run is linear when nothing branches and every part runs the same way in
        /// plan at the same ratio, so one rigid turn about the anchor gives every straight the
        /// requested pitch.
        /// </summary>
        internal static Plan Create(Part[] parts, long anchorPart, int anchorConnector, double slopeInPerFoot)
        {
            ValidatePitch(slopeInPerFoot);
            var byId = parts.ToDictionary(p => p.Id);
            if (!byId.TryGetValue(anchorPart, out Part first) || first.Ends.All(e => e.Id != anchorConnector))
                throw new InvalidOperationException("The fixed connector is not on a selected part.");
            var steps = new List<Step>();
            var visited = new HashSet<long> { anchorPart };
            var work = new Queue<(Part Part, int Down)>();
            work.Enqueue((first, anchorConnector));
            int branches = 0;
            while (work.Count > 0)
            {
                var (part, downId) = work.Dequeue();
                End down = part.Ends.First(e => e.Id == downId);
                End[] others = part.Ends.Where(e => e.Id != downId).ToArray();
                branches += Math.Max(0, others.Length - 1);
                End up = others.FirstOrDefault() ?? down;
                double dx = up.Position.X - down.Position.X, dy = up.Position.Y - down.Position.Y;
                double xy = Math.Sqrt(dx * dx + dy * dy);
                if (part.Straight && xy < PositionTolerance)
                    throw new InvalidOperationException("Part " + part.Id + " is vertical and cannot take a pitch.");
                steps.Add(new Step
                {
                    Part = part,
                    DownstreamConnector = down.Id,
                    UpstreamConnector = up.Id,
                    ExistingRatio = xy < PositionTolerance ? 0.0 : (up.Position.Z - down.Position.Z) / xy,
                    UpstreamDirection = xy < PositionTolerance ? Vec3.Zero : new Vec3(dx / xy, dy / xy, 0.0)
                });
                foreach (End end in others)
                    if (end.MateOwner.HasValue && byId.TryGetValue(end.MateOwner.Value, out Part next) && visited.Add(next.Id))
                        work.Enqueue((next, end.MateConnector));
            }
            if (visited.Count != byId.Count)
                throw new InvalidOperationException("The selected parts do not form one connected run from the fixed connector.");

            Step[] straights = steps.Where(s => s.Part.Straight).ToArray();
            Step lead = straights.FirstOrDefault() ?? steps[0];
            Vec3 run = lead.UpstreamDirection;
            bool linear = branches == 0 && run.Length > 0.5
                && steps.All(s => s.UpstreamDirection.Length < 0.5 || Vec3.Dot(s.UpstreamDirection, run) >= 1.0 - DirectionTolerance)
                && straights.All(s => Math.Abs(s.ExistingRatio - lead.ExistingRatio) <= PitchTolerance);
            return new Plan
            {
                Steps = steps.ToArray(),
                BranchCount = branches,
                Linear = linear,
                Anchor = first.Ends.First(e => e.Id == anchorConnector).Position,
                RunDirection = run,
                // Turning the run direction about run x Z by a positive angle raises its far end.
                RotationAxis = Vec3.Cross(run, new Vec3(0.0, 0.0, 1.0)),
                DeltaAngle = Math.Atan(slopeInPerFoot / 12.0) - Math.Atan(lead.ExistingRatio)
            };
        }

        /// <summary>
        /// The point turned by angle (radians, right hand) about the axis through center.
        /// </summary>
        internal static Vec3 Rotate(Vec3 point, Vec3 center, Vec3 axis, double angle)
        {
            Vec3 k = axis.Normalized();
            Vec3 v = new Vec3(point.X - center.X, point.Y - center.Y, point.Z - center.Z);
            Vec3 kv = Vec3.Cross(k, v);
            double cos = Math.Cos(angle), sin = Math.Sin(angle), along = Vec3.Dot(k, v) * (1.0 - cos);
            return new Vec3(center.X + v.X * cos + kv.X * sin + k.X * along,
                center.Y + v.Y * cos + kv.Y * sin + k.Y * along,
                center.Z + v.Z * cos + kv.Z * sin + k.Z * along);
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
