/*
 * Decides whether two selected open fabrication ends can be joined directly, and picks the pairs
 * that are unambiguous. End is a flat snapshot with string domain and shape and plain coordinates.
 * Rejection compares two ends through an ordered series of checks and returns a user message, or
 * null when the ends fit; Valid guards each snapshot. UniquePairs runs Rejection over every pair
 * of selected ends and keeps only one-to-one matches.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace FentaRel.Services
{
    internal static class FabricationHealConnectionPolicy
    {
        internal sealed class End
        {
            internal string Key;
            internal string Owner;
            internal string Domain;
            internal string Shape;
            internal int Service;
            internal int BodyConnector;
            internal bool ServiceLoaded;
            internal double X, Y, Z, Nx, Ny, Nz, Rx, Ry, Rz, Width, Height;
        }
        internal sealed class Pair
        {
            internal End A;
            internal End B;
            internal Pair(End a, End b) { A = a; B = b; }
        }

        /// <summary>
        /// PositionTolerance limits lateral offset and overlap, SizeTolerance limits width and
        /// height mismatch, and MaximumGap limits the distance between the ends, all in the units
        /// of End coordinates; the gap message calls MaximumGap 1 inch.
        /// </summary>
        internal const double PositionTolerance = 0.0026041666666666665;
        internal const double SizeTolerance = 0.00001;
        internal const double MaximumGap = 0.08333333333333333;

        /// <summary>
        /// Checks run in order and the first failure wins. For a at (0,0,0) facing (1,0,0) and b at
        /// (0.05,0,0) facing (−1,0,0): length 0.05 is within the gap, the normals' dot of −1 is
        /// below −0.9998, projection is 0.05 and lateral offset is 0, so the result is null. With b
        /// at (−0.05,0,0), the projection of −0.05 reports an overlap.
        /// </summary>
        internal static string Rejection(End a, End b)
        {
            if (a == null || b == null || a.Owner == b.Owner) return "Choose ends on two different parts.";
            if (!Valid(a) || !Valid(b)) return "Connector position, direction, size or fabrication end type is unreadable.";
            if (!a.ServiceLoaded || !b.ServiceLoaded) return "The fabrication service is not loaded in this project.";
            if (a.Service != b.Service) return "The ends belong to different fabrication services.";
            if (a.Domain != b.Domain) return "The connector domains differ.";
            if (a.Shape != b.Shape || Math.Abs(a.Width - b.Width) > SizeTolerance || Math.Abs(a.Height - b.Height) > SizeTolerance)
                return "A reducer or transition is required; use the loaded service's Route and Fill.";
            double dx = b.X - a.X, dy = b.Y - a.Y, dz = b.Z - a.Z;
            double length = Math.Sqrt(dx * dx + dy * dy + dz * dz);
            if (length > MaximumGap) return "The gap exceeds 1 inch; use Route and Fill.";
            if (a.Nx * b.Nx + a.Ny * b.Ny + a.Nz * b.Nz >= -0.9998)
                return "The connector faces do not oppose one another; a bend or orientation correction is required.";
            // Roll axes may be parallel or antiparallel but not rotated relative to each other;
            // round ends skip this check.
            if (a.Shape != "Round" && Math.Abs(a.Rx * b.Rx + a.Ry * b.Ry + a.Rz * b.Rz) < 0.999999)
                return "The rectangular/oval connector faces have incompatible roll; review their orientation.";
            // Splits the offset into the part along a's normal and the remainder; Math.Max keeps a
            // tiny negative from rounding out of the square root.
            double projection = dx * a.Nx + dy * a.Ny + dz * a.Nz;
            double lateral = Math.Sqrt(Math.Max(0, length * length - projection * projection));
            if (lateral > PositionTolerance) return "The ends are offset; an offset fitting or route is required.";
            if (projection < -PositionTolerance) return "The parts overlap; review the fitting and route before healing.";
            return null;
        }

        /// <summary>
        /// Requires identity strings, a known domain and shape, finite values, positive size and a
        /// unit normal. Non-round ends also need a unit roll perpendicular to the normal, because
        /// &amp;&amp; binds tighter than || in the final test.
        /// </summary>
        internal static bool Valid(End e)
        {
            if (e == null || string.IsNullOrWhiteSpace(e.Key) || string.IsNullOrWhiteSpace(e.Owner)
                || (e.Domain != "DomainPiping" && e.Domain != "DomainHvac")
                || e.BodyConnector < 0
                || (e.Shape != "Round" && e.Shape != "Rectangular" && e.Shape != "Oval"))
                return false;
            if (new[] { e.X, e.Y, e.Z, e.Nx, e.Ny, e.Nz, e.Rx, e.Ry, e.Rz, e.Width, e.Height }.Any(v => double.IsNaN(v) || double.IsInfinity(v))
                || e.Width <= 0 || e.Height <= 0) return false;
            double normal = e.Nx * e.Nx + e.Ny * e.Ny + e.Nz * e.Nz;
            double roll = e.Rx * e.Rx + e.Ry * e.Ry + e.Rz * e.Rz;
            return Math.Abs(normal - 1) < 0.000001 && (e.Shape == "Round" || Math.Abs(roll - 1) < 0.000001
                && Math.Abs(e.Rx * e.Nx + e.Ry * e.Ny + e.Rz * e.Nz) < 0.000001);
        }

        /// <summary>
        /// Throws on a repeated key. Each end's compatible list comes from testing it against every
        /// end, itself included, which the same-owner rule rejects. An end is paired only when it
        /// has exactly one candidate and that candidate has exactly one too. For example, if A and
        /// B match only each other and C matches none, the result is one pair plus a "no
        /// compatible" warning for C. Ends are visited in ordinal key order, and keys already
        /// paired are skipped.
        /// </summary>
        internal static List<Pair> UniquePairs(IList<End> ends, IList<string> warnings)
        {
            if (ends.GroupBy(e => e.Key, StringComparer.Ordinal).Any(g => g.Count() != 1))
                throw new InvalidOperationException("Connector identities are ambiguous. Reopen Heal Pipe.");
            var compatible = ends.ToDictionary(e => e.Key, e => ends.Where(other => Rejection(e, other) == null).ToList(), StringComparer.Ordinal);
            var pairs = new List<Pair>();
            var used = new HashSet<string>(StringComparer.Ordinal);
            foreach (var end in ends.OrderBy(e => e.Key, StringComparer.Ordinal))
            {
                if (used.Contains(end.Key)) continue;
                var list = compatible[end.Key];
                if (list.Count == 1 && compatible[list[0].Key].Count == 1)
                {
                    pairs.Add(new Pair(end, list[0]));
                    used.Add(end.Key);
                    used.Add(list[0].Key);
                }
                else warnings.Add(end.Key + (list.Count > 0 ? ": More than one end could participate. Select only the intended pair." : ": No compatible, opposed selected end within 1 inch. Open ends may be intentional; review size, service and orientation."));
            }
            return pairs;
        }
    }
}
