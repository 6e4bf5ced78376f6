/*
 * Turns a set of measured pipes into one rack layout, keyed by pipe Id, with each pipe's planned
 * elevation and across position. Create checks the input and picks the pipe with the largest
 * insulated envelope as the anchor; the anchor's envelope bottom becomes the common bottom. It
 * then places every member and records the outer left and right envelope edges. Finally it rejects
 * any pair whose envelopes would intersect. Only Create fills the dictionaries and extents.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace FentaRel.Services.Hangers
{
    /// <summary>Validated, centered vertical solution for a shared rack. All lengths are feet. Across is plan width; Z is elevation.</summary>
    internal sealed class RackBearingPlan
    {
        /// <summary>
        /// One measured pipe. CenterZ and Across give the center position, and OutsideDiameter and
        /// Insulation are the sizes used to build the envelope.
        /// </summary>
        internal sealed class Member
        {
            public long Id;
            public double CenterZ;
            public double Across;
            public double OutsideDiameter;
            public double Insulation;
            /// <summary>
            /// Insulated envelope radius, e.g. OD 0.5 with insulation 0.0833 gives 0.3333.
            /// </summary>
            public double Radius { get { return OutsideDiameter * 0.5 + Insulation; } }
        }

        internal long AnchorId;
        /// <summary>
        /// Elevation of the anchor's envelope bottom. When bottoms are aligned, every member's
        /// envelope sits on this line.
        /// </summary>
        internal double Bottom;
        /// <summary>
        /// Outermost envelope edges across the rack, taken from the planned across positions.
        /// </summary>
        internal double Left, Right;
        internal readonly Dictionary<long, double> CenterZ = new Dictionary<long, double>();
        internal readonly Dictionary<long, double> Across = new Dictionary<long, double>();

        /// <summary>Aligns real insulated envelopes on one bottom. Without saved spacing, every member's own across position is preserved.</summary>
        internal static RackBearingPlan Create(IEnumerable<Member> source, bool alignBottoms = true, double? spacing = null)
        {
            var m = source == null ? null : source.ToList();
            // A null member gives a null Id, so two nulls fail the distinctness check. A single
            // null passes here and is rejected in the next check.
            if (m == null || m.Count < 2 || m.Select(a => a == null ? (long?)null : a.Id).Distinct().Count() != m.Count)
                throw new InvalidOperationException("A shared rack needs at least two distinct measurable pipes.");
            foreach (var p in m) if (p == null || !Finite(p.CenterZ) || !Finite(p.Across) || !Finite(p.OutsideDiameter) || p.OutsideDiameter <= 0 || !Finite(p.Insulation) || p.Insulation < 0)
                    throw new InvalidOperationException("The actual pipe outside diameter or insulation could not be measured.");
            if (spacing.HasValue && (!Finite(spacing.Value) || spacing.Value <= 0)) throw new InvalidOperationException("The saved center-to-center pipe spacing must be a finite positive length.");
            // Largest radius wins, and equal radii are broken by the smallest Id, so the anchor
            // choice does not depend on input order.
            var anchor = m.OrderByDescending(a => a.Radius).ThenBy(a => a.Id).First();
            var plan = new RackBearingPlan { AnchorId = anchor.Id, Bottom = anchor.CenterZ - anchor.Radius };
            // Members are ranked left to right, with Id breaking ties. The anchor's rank is the
            // origin for spaced positions.
            var ordered = m.OrderBy(a => a.Across).ThenBy(a => a.Id).ToList();
            int anchorIndex = ordered.IndexOf(anchor);
            for (int i = 0; i < ordered.Count; i++)
            {
                var p = ordered[i];
                // With alignment on, the center is set one radius above the common bottom. The
                // anchor therefore keeps its own CenterZ.
                plan.CenterZ.Add(p.Id, alignBottoms ? plan.Bottom + p.Radius : p.CenterZ);
                // With spacing, the anchor stays put and the others step by their rank offset. For
                // example, across values 0, 1 and 3 with the anchor at 1 and spacing 0.5 become
                // 0.5, 1 and 1.5.
                plan.Across.Add(p.Id, spacing.HasValue ? anchor.Across + (i - anchorIndex) * spacing.Value : p.Across);
            }
            plan.Left = m.Min(p => plan.Across[p.Id] - p.Radius);
            plan.Right = m.Max(p => plan.Across[p.Id] + p.Radius);
            for (int i = 0; i < ordered.Count; i++) for (int j = i + 1; j < ordered.Count; j++)
                {
                    var a = ordered[i]; var b = ordered[j]; double dz = plan.CenterZ[a.Id] - plan.CenterZ[b.Id], da = plan.Across[a.Id] - plan.Across[b.Id];
                    // Checks every pair by true center distance against the sum of radii. The 1e-5
                    // ft tolerance lets envelopes that exactly touch pass.
                    if (Math.Sqrt(da * da + dz * dz) < a.Radius + b.Radius - 1e-5)
                    {
                        // Finds the horizontal center spacing that clears, given the vertical
                        // offset. For radii 0.25 and 0.2 with aligned bottoms, dz is 0.05, so
                        // required is sqrt(0.2025 - 0.0025), about 0.447 ft, or 5.367 in.
                        double required = Math.Sqrt(Math.Max(0, Math.Pow(a.Radius + b.Radius, 2) - dz * dz));
                        // Lengths are reported in inches (feet × 12), formatted with the invariant
                        // culture.
                        throw new InvalidOperationException("Pipes " + a.Id + " and " + b.Id + " would overlap after the reviewed layout: center spacing " + (Math.Abs(da) * 12).ToString("0.###", System.Globalization.CultureInfo.InvariantCulture) + " in; need at least " + (required * 12).ToString("0.###", System.Globalization.CultureInfo.InvariantCulture) + " in for their actual insulated envelopes. Enable Enforce pipe spacing with sufficient clearance, save, and preview again.");
                    }
                }
            return plan;
        }
        private static bool Finite(double v) { return !double.IsNaN(v) && !double.IsInfinity(v); }
    }
}
