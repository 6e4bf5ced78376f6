using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net.Http;
using Autodesk.Revit.ApplicationServices;
using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Events;
using Autodesk.Revit.DB.Mechanical;
using Autodesk.Revit.UI;
using Autodesk.Revit.UI.Events;
using FentaRel.UI;
using Microsoft.Win32;
using Microsoft.Web.WebView2.Core;
using Newtonsoft.Json;

namespace FentaRel.Commands
{
    public partial class FentaRelHubCommand : IExternalCommand
    {
        #region Geometry Helpers

        /// <summary>
        /// Iso-style perpendicular FLAT BEND routing. Compose a horizontal
        /// path in the offset direction from the component's natural flow
        /// direction, using 2 or 3 flat bends, ending in the offset's flow
        /// direction (perp to natural flow).
        ///
        /// 2 bends: the middle leg is 0.55 of the longest leg that still
        /// leaves room on both axes.
        /// 3 bends: short end legs, with the two middle legs solved from
        /// the along-flow and perpendicular distances.
        ///
        /// The bend angles must add up to 90°. Returns an empty list when
        /// the endpoints are not level or the geometry is infeasible.
        /// </summary>
        private static List<XYZ> PerpendicularFlatBends(
            XYZ a, XYZ b, XYZ dirA, XYZ dirB,
            double[] bendDeg)
        {
            if (dirA == null || dirB == null || bendDeg == null || bendDeg.Length < 2)
                return new List<XYZ>();
            double dz = Math.Abs(a.Z - b.Z);
            // Flat bends stay at a.Z. Endpoints up to 0.25 apart in Z are accepted, and the
            // difference is taken up by the last segment into b.
            if (dz > 0.25) return new List<XYZ>();
            int n = bendDeg.Length;
            // heading[i] is the cumulative turn before leg i, with heading[0] = 0 along dirA.
            // Example: bends {30, 60} give headings 0, π/6, π/2.
            double[] heading = new double[n + 1];
            for (int i = 0; i < n; i++)
                heading[i + 1] = heading[i] + bendDeg[i] * Math.PI / 180.0;
            double total = heading[n];
            // The bends must total 90° within about 1.7°, so that the last leg ends up running
            // along perpDir.
            if (Math.Abs(total - Math.PI / 2) > 0.03)
                return new List<XYZ>();
            // aFlow is how far b lies ahead of a along dirA, and bSignedA is how far it lies along
            // dirB in plan. Both must be at least 0.5, so b has to be ahead of a and clearly off
            // to one side.
            double aFlow = (b.X - a.X) * dirA.X + (b.Y - a.Y) * dirA.Y;
            double bSignedA = (b.X - a.X) * dirB.X + (b.Y - a.Y) * dirB.Y;
            if (aFlow < 0.5 || Math.Abs(bSignedA) < 0.5)
                return new List<XYZ>();
            double perpSign = bSignedA >= 0 ? 1.0 : -1.0;
            double perpDist = Math.Abs(bSignedA);
            // perpDir is dirB flipped toward the side where b lies, so every leg heading turns
            // toward b.
            var perpDir = new XYZ(dirB.X * perpSign, dirB.Y * perpSign, 0);

            const double MIN_CUT = 0.5;
            double[] legRun = new double[n + 1];

            if (n == 2)
            {
                // With two bends the middle leg runs at heading[1]. Its length L has to leave at
                // least MIN_CUT on the first leg and on the last leg. Example with bends of 45°
                // and 45°, aFlow 10 and perpDist 6: leg1Full is 9.5/0.707 = 13.44 and leg3Full is
                // 5.5/0.707 = 7.78, so L = 0.55 × 7.78 = 4.28. That leaves legRun = 6.97, 4.28,
                // 2.97.
                double hFlow = heading[1];
                double cH = Math.Cos(hFlow);
                double sH = Math.Sin(hFlow);
                double leg1Full = (aFlow - MIN_CUT) / Math.Max(cH, 1e-6);
                double leg3Full = (perpDist - MIN_CUT) / Math.Max(sH, 1e-6);
                double L = Math.Min(leg1Full, leg3Full) * 0.55;
                if (L < MIN_CUT) return new List<XYZ>();
                legRun[0] = aFlow - L * cH;
                legRun[1] = L;
                legRun[2] = perpDist - L * sH;
            }
            else if (n == 3)
            {
                double h0 = heading[1];
                double h1 = heading[2];
                double c0 = Math.Cos(h0), s0 = Math.Sin(h0);
                double c1 = Math.Cos(h1), s1 = Math.Sin(h1);
                // With three bends the end legs are fixed at scale: the first runs along dirA and
                // the last runs along perpDir, since the final heading is 90°. The two middle legs
                // at headings h0 and h1 must cover the remaining aAvail and pAvail. This 2×2
                // system is solved by Cramer's rule. det equals sin(h1 − h0), so it is zero when
                // the two middle headings are parallel.
                double det = c0 * s1 - s0 * c1;
                if (Math.Abs(det) < 1e-6) return new List<XYZ>();
                // The 0.15 factor is clamped to 0.30 and then raised to MIN_CUT, so this
                // expression gives 0.5 for every input. Example: min(aFlow, perpDist) = 10 gives
                // 1.5, which is clamped to 0.30 and then raised to 0.5.
                double scale = Math.Max(MIN_CUT, Math.Min(0.30, Math.Min(aFlow, perpDist) * 0.15));
                double aAvail = aFlow - scale, pAvail = perpDist - scale;
                double L0 = (aAvail * s1 - pAvail * c1) / det;
                double leg2 = (pAvail * c0 - aAvail * s0) / det;
                // If either middle leg comes out shorter than MIN_CUT, the solve is repeated once
                // with end legs of 0.25. If that also fails, the bends cannot fit.
                if (L0 < MIN_CUT || leg2 < MIN_CUT)
                {
                    scale = 0.25;
                    aAvail = aFlow - scale; pAvail = perpDist - scale;
                    L0 = (aAvail * s1 - pAvail * c1) / det;
                    leg2 = (pAvail * c0 - aAvail * s0) / det;
                    if (L0 < MIN_CUT || leg2 < MIN_CUT) return new List<XYZ>();
                }
                legRun[0] = scale;
                legRun[1] = L0;
                legRun[2] = leg2;
                legRun[3] = scale;
            }
            else return new List<XYZ>();

            // Every leg, including legRun[n], must be at least MIN_CUT, less a 0.01 tolerance for
            // rounding.
            foreach (double r in legRun)
                if (r < MIN_CUT - .01) return new List<XYZ>();

            var pts = new List<XYZ> { a };
            var cur = a;
            // Only the first n legs are placed here. The last leg, legRun[n], is implied by adding
            // b as the final point.
            for (int i = 0; i < n; i++)
            {
                double hr = heading[i];
                var runDir = new XYZ(
                    Math.Cos(hr) * dirA.X + Math.Sin(hr) * perpDir.X,
                    Math.Cos(hr) * dirA.Y + Math.Sin(hr) * perpDir.Y, 0);
                cur = new XYZ(
                    cur.X + runDir.X * legRun[i],
                    cur.Y + runDir.Y * legRun[i], a.Z);
                pts.Add(cur);
            }
            pts.Add(b);
            return pts;
        }

        /// <summary>
        /// Perpendicular L-routing lifted above both endpoints by liftFt:
        /// climbs at upAngleDeg from a along dirA, runs level to the
        /// corner, turns toward b along dirB and descends at the same
        /// angle to b's elevation. Returns an empty list when the geometry
        /// is infeasible.
        /// </summary>
        private static List<XYZ> PerpendicularAngledRise(
            XYZ a, XYZ b, XYZ dirA, XYZ dirB,
            double upAngleDeg, double liftFt)
        {
            if (dirA == null || dirB == null)
                return new List<XYZ>();
            double aFlow = (b.X - a.X) * dirA.X + (b.Y - a.Y) * dirA.Y;
            double bSigned = (b.X - a.X) * dirB.X + (b.Y - a.Y) * dirB.Y;
            if (aFlow < 0.5 || Math.Abs(bSigned) < 0.5)
                return new List<XYZ>();
            double perpSign = bSigned >= 0 ? 1.0 : -1.0;
            double perpDist = Math.Abs(bSigned);
            var perpDir = new XYZ(dirB.X * perpSign, dirB.Y * perpSign, 0);

            // The level track sits liftFt above the higher endpoint, so both ends climb or stay
            // level to reach it.
            double zTop = Math.Max(a.Z, b.Z) + liftFt;
            double riseA = zTop - a.Z;
            double riseB = zTop - b.Z;
            double tanUp = Math.Tan(upAngleDeg * Math.PI / 180.0);
            // The run for each slope is rise / tan(angle). Example: at 30° with a rise of 2, the
            // run is 2/0.577 = 3.46.
            double runA = riseA / tanUp;
            double runB = riseB / tanUp;

            var riseEnd = new XYZ(a.X + dirA.X * runA, a.Y + dirA.Y * runA, zTop);
            var corner  = new XYZ(a.X + dirA.X * aFlow, a.Y + dirA.Y * aFlow, zTop);
            if (runA > aFlow || riseEnd.DistanceTo(corner) < 0.5)
                return new List<XYZ>();
            // The descent toward b needs runB of plan distance along perpDir, and at least 0.5 of
            // level run has to remain before it.
            if (perpDist - runB < 0.5)
                return new List<XYZ>();

            var dropStart = new XYZ(corner.X + perpDir.X * (perpDist - runB),
                                    corner.Y + perpDir.Y * (perpDist - runB), zTop);
            var dropEnd   = new XYZ(dropStart.X + perpDir.X * runB,
                                    dropStart.Y + perpDir.Y * runB, b.Z);
            if (dropStart.DistanceTo(corner) < 0.5)
                return new List<XYZ>();

            return new List<XYZ> { a, riseEnd, corner, dropStart, dropEnd, b };
        }

        /// <summary>
        /// Perpendicular rolling offset: after a lead-in along dirA the run
        /// rolls at rollAngleDeg to b's elevation, continues along dirA up
        /// to b's flow line, then turns toward b. Returns an empty list
        /// when the geometry is infeasible.
        /// </summary>
        private static List<XYZ> PerpendicularRollingAngled(
            XYZ a, XYZ b, XYZ dirA, XYZ dirB,
            double rollAngleDeg, double leadInFt)
        {
            if (dirA == null || dirB == null)
                return new List<XYZ>();
            double dz = Math.Abs(b.Z - a.Z);
            if (dz < 0.01) return new List<XYZ>();
            double aFlow = (b.X - a.X) * dirA.X + (b.Y - a.Y) * dirA.Y;
            double bSigned = (b.X - a.X) * dirB.X + (b.Y - a.Y) * dirB.Y;
            double rollRad = rollAngleDeg * Math.PI / 180.0;
            // rise is the plan run needed to change dz at rollRad. Example: dz 1 at 45° needs 1 of
            // run, and at 30° it needs 1.73.
            double rise = dz / Math.Tan(rollRad);
            // The lead-in, the rolling run and at least 0.5 more must all fit before b's flow line
            // along dirA.
            if (aFlow < leadInFt + rise + 0.5)
                return new List<XYZ>();
            if (Math.Abs(bSigned) < 0.5)
                return new List<XYZ>();
            double riseSign = b.Z >= a.Z ? 1.0 : -1.0;
            var leadInEnd = new XYZ(a.X + dirA.X * leadInFt, a.Y + dirA.Y * leadInFt, a.Z);
            // apex ends at b.Z. From there the path stays level to downPoint, which lies on b's
            // line along dirA, and then turns toward b.
            var apex       = new XYZ(leadInEnd.X + dirA.X * rise,
                                     leadInEnd.Y + dirA.Y * rise,
                                     a.Z + riseSign * dz);
            var downPoint  = new XYZ(a.X + dirA.X * aFlow,
                                     a.Y + dirA.Y * aFlow,
                                     b.Z);
            return new List<XYZ> { a, leadInEnd, apex, downPoint, b };
        }

        /// <summary>
        /// Perpendicular L-routing under the bottom. The bottom track is at
        /// Z = min(a.Z, b.Z) - dropFt. After a lead-in along dirA the run
        /// drops to the bottom track, continues along dirA, turns onto dirB
        /// to sit under b, and rises back up to b.
        ///
        /// Path: A → leadInEnd → leadInBottom → corner2 → alongEnd → B.
        ///
        /// When the perpendicular offset is near zero the path is
        /// A → leadInEnd → leadInBottom → (under B) → B.
        ///
        /// Returns just [A, B] when geometry is infeasible.
        /// </summary>
        private static List<XYZ> PerpendicularLUnderTheBottom(
            XYZ a, XYZ b, XYZ dirA, XYZ dirB,
            double dropFt, double leadInFt)
        {
            if (dirA == null || dirB == null)
                return new List<XYZ> { a, b };

            // Bottom Z — below BOTH endpoints by dropFt.
            double zBottom = Math.Min(a.Z, b.Z) - dropFt;
            // A dropFt of zero or less would put the bottom track at or above an endpoint, so the
            // direct pair [a, b] is returned instead.
            if (zBottom >= a.Z - 0.01 || zBottom >= b.Z - 0.01)
                return new List<XYZ> { a, b };

            // Natural projections: how far along dirA the plan endpoints sit,
            // and how far along +dirB they sit.
            double aFlow = (b.X - a.X) * dirA.X + (b.Y - a.Y) * dirA.Y;
            double bSigned = (b.X - a.X) * dirB.X + (b.Y - a.Y) * dirB.Y;

            var leadInEnd = new XYZ(a.X + dirA.X * leadInFt, a.Y + dirA.Y * leadInFt, a.Z);
            var leadInBottom = new XYZ(leadInEnd.X, leadInEnd.Y, zBottom);
            // alongRun is the distance along dirA still left after the lead-in. If the lead-in
            // reaches past b's flow line, this value is zero or negative.
            double alongRun = aFlow - leadInFt;

            // PARALLEL case: perpendicular offset is zero. Skip the second
            // corner + cross-track run — just drop, run to below b, then
            // go back up to b.
            if (Math.Abs(bSigned) < 0.05)
            {
                // endBottom is directly beneath b, so the last segment rises vertically into b.
                var endBottom = new XYZ(b.X, b.Y, zBottom);
                if (alongRun < 0.5)
                    return new List<XYZ> { a, b };
                return new List<XYZ> { a, leadInEnd, leadInBottom, endBottom, b };
            }

            // Corner 2: along-flow at zBottom, then cross-track moved from
            // dirA onto dirB.
            var corner2 = new XYZ(
                leadInBottom.X + dirA.X * alongRun,
                leadInBottom.Y + dirA.Y * alongRun,
                zBottom);
            var alongEnd = new XYZ(
                corner2.X + dirB.X * bSigned,
                corner2.Y + dirB.Y * bSigned,
                zBottom);

            if (alongRun < 0.5)
                return new List<XYZ> { a, b };
            if (Math.Abs(bSigned) < 0.5)
                return new List<XYZ> { a, b };

            return new List<XYZ> { a, leadInEnd, leadInBottom, corner2, alongEnd, b };
        }

        /// <summary>
        /// Build the 6-node L45 kick path (L-routing with a 45° kick at
        /// each end, body level above both endpoints):
        ///
        ///   A → kickA45 → kickACorner(Z=zMax)
        ///     → pre45End(Z=zMax) → bEnd → B
        ///
        /// zMax = max(a.Z, b.Z) + liftFt. The kick at A rises along dirA,
        /// the body turns onto dirB toward b, and the kick at B drops back
        /// to b.Z over a lateral run equal to the drop.
        ///
        /// Returns just [A, B] if geometry is infeasible.
        /// </summary>
        private static List<XYZ> PerpendicularL45Kick(
            XYZ a, XYZ b, XYZ dirA, XYZ dirB, double liftFt)
        {
            if (dirA == null || dirB == null)
                return new List<XYZ> { a, b };
            double aFlow = (b.X - a.X) * dirA.X + (b.Y - a.Y) * dirA.Y;
            double bSigned = (b.X - a.X) * dirB.X + (b.Y - a.Y) * dirB.Y;
            if (aFlow < 0.5 || Math.Abs(bSigned) < 0.5)
                return new List<XYZ> { a, b };

            double zMax = Math.Max(a.Z, b.Z) + liftFt;
            // Each lateral run equals its vertical change, which makes both kicks 45°. Example:
            // a.Z 10, b.Z 8, liftFt 1 gives zMax 11, lateralRun1 1 and lateralRun2 3.
            double lateralRun1 = zMax - a.Z, lateralRun2 = zMax - b.Z;
            var kickA45 = new XYZ(a.X + dirA.X * lateralRun1,
                                  a.Y + dirA.Y * lateralRun1, zMax);
            var kickACorner = new XYZ(a.X + dirA.X * aFlow,
                                      a.Y + dirA.Y * aFlow, zMax);
            // No room for a level run between the kick and the corner.
            if (lateralRun1 > aFlow || kickACorner.DistanceTo(kickA45) < 0.5)
                return new List<XYZ> { a, b };

            // turn2Dir points along dirB toward the side where b lies.
            var approachHeading = bSigned < 0 ? -1.0 : 1.0;
            var turn2Dir = new XYZ(dirB.X * approachHeading,
                                   dirB.Y * approachHeading, 0);
            double absBSigned = Math.Abs(bSigned);
            // The drop at B takes lateralRun2 of the perpendicular distance, and at least 0.5 of
            // level run has to remain before it.
            if (absBSigned - lateralRun2 < 0.5)
                return new List<XYZ> { a, b };

            var pre45End = new XYZ(kickACorner.X + turn2Dir.X * (absBSigned - lateralRun2),
                                   kickACorner.Y + turn2Dir.Y * (absBSigned - lateralRun2), zMax);
            var bEnd = new XYZ(pre45End.X + turn2Dir.X * lateralRun2,
                               pre45End.Y + turn2Dir.Y * lateralRun2, b.Z);
            if (pre45End.DistanceTo(kickACorner) < 0.5)
                return new List<XYZ> { a, b };

            return new List<XYZ> { a, kickA45, kickACorner, pre45End, bEnd, b };
        }


        private static List<XYZ> CompoundOffsetDownPoints(
            XYZ a, XYZ b, double intermediateDropFt, double leadInFt, double flatBetweenFt)
        {
            var diff  = b - a;
            var planDiff = new XYZ(diff.X, diff.Y, 0);
            double planLen = planDiff.GetLength();
            if (planLen < 1e-6) return new List<XYZ> { a, b };
            var runDir = planDiff / planLen;

            // The low track is intermediateDropFt below the lower endpoint. Each 45° segment then
            // covers in plan the same distance it drops or rises. Example: a.Z 10, b.Z 9, drop 1
            // gives dropMin 8, lat45 2 and lat45K 1.
            double dropMin = Math.Min(a.Z, b.Z) - intermediateDropFt;
            double r45 = a.Z - dropMin;
            double r45K = b.Z - dropMin;

            // 45° rollovers: lateralRun = vertical drop
            double lat45    = r45;
            double lat45K   = r45K;
            double totalUsed = leadInFt + lat45 + flatBetweenFt + lat45K;
            double middleAlong = planLen - totalUsed;
            // middleAlong is the straight run left over between p4 and b, and it must be at least
            // 0.5.
            if (middleAlong < 0.5)
                return new List<XYZ> { a, b };

            // Guard: every segment must be long enough
            if (leadInFt < 0.5) return new List<XYZ> { a, b };
            if (flatBetweenFt < 0.5) return new List<XYZ> { a, b };
            // lat × √2 is the length along the slope of a 45° segment, and that length must be at
            // least 0.5.
            if (lat45 * Math.Sqrt(2) < 0.5) return new List<XYZ> { a, b };
            if (lat45K * Math.Sqrt(2) < 0.5) return new List<XYZ> { a, b };

            double lead45 = leadInFt;
            double end45  = lead45 + lat45;
            double flatEnd = end45 + flatBetweenFt;
            double end45K  = flatEnd + lat45K;

            var p1 = new XYZ(a.X + runDir.X * lead45,  a.Y + runDir.Y * lead45,  a.Z);
            var p2 = new XYZ(a.X + runDir.X * end45,   a.Y + runDir.Y * end45,   dropMin);
            var p3 = new XYZ(a.X + runDir.X * flatEnd, a.Y + runDir.Y * flatEnd, dropMin);
            var p4 = new XYZ(a.X + runDir.X * end45K,  a.Y + runDir.Y * end45K,  b.Z);
            return new List<XYZ> { a, p1, p2, p3, p4, b };
        }

        private static List<XYZ> SideOffsetPoints(
            XYZ a, XYZ b, double lateralFt, bool leftSide,
            double leadInFt, double flatBetweenFt)
        {
            var diff  = b - a;
            var planDiff = new XYZ(diff.X, diff.Y, 0);
            double planLen = planDiff.GetLength();
            if (planLen < 1e-6) return new List<XYZ> { a, b };
            var runDir  = planDiff / planLen;
            // lateralDir is runDir turned 90° in plan, to the left (counter-clockwise) when
            // leftSide is true.
            var lateralDir = leftSide
                ? new XYZ(-runDir.Y, runDir.X, 0)
                : new XYZ( runDir.Y, -runDir.X, 0);

            double lat  = lateralFt;     // 45° in plan: along-run = lateral
            double totalUsed = leadInFt + lat + flatBetweenFt + lat;
            double middleAlong = planLen - totalUsed;
            if (middleAlong < 0.5) return new List<XYZ> { a, b };
            if (leadInFt < 0.5) return new List<XYZ> { a, b };
            if (flatBetweenFt < 0.5) return new List<XYZ> { a, b };
            if (lat * Math.Sqrt(2) < 0.5) return new List<XYZ> { a, b };

            double dz = b.Z - a.Z;
            // Z follows a straight grade from a.Z to b.Z over the plan length, so the side offset
            // keeps the overall slope of the run.
            double zAt(double xs) => a.Z + dz * (xs / planLen);
            double lead  = leadInFt;
            double endDown = lead + lat;
            double flatEnd = endDown + flatBetweenFt;
            double endUp   = flatEnd + lat;

            var p1 = new XYZ(a.X + runDir.X * lead,    a.Y + runDir.Y * lead,    zAt(lead));
            // In this 45° jog, p2 moves lat along the run and lateralFt sideways, and these two
            // distances are equal. p4 moves the same amounts back to the original line.
            var p2 = new XYZ(p1.X + runDir.X*lat + lateralDir.X*lateralFt,
                             p1.Y + runDir.Y*lat + lateralDir.Y*lateralFt, zAt(endDown));
            var p3 = new XYZ(p2.X + runDir.X*flatBetweenFt,
                             p2.Y + runDir.Y*flatBetweenFt, zAt(flatEnd));
            var p4 = new XYZ(p3.X + runDir.X*lat - lateralDir.X*lateralFt,
                             p3.Y + runDir.Y*lat - lateralDir.Y*lateralFt, zAt(endUp));
            return new List<XYZ> { a, p1, p2, p3, p4, b };
        }

        /// <summary>
        /// COMPOUND_OFFSET_PACKED_AT_A: the offset is lifted above both
        /// endpoints by intermediateLiftFt and packed near A: lead-in at a.Z,
        /// 45° rise to the lifted track, flat run, 45° drop to b.Z, then the
        /// remaining straight run into B.
        /// Returns just [A, B] when the run is too short.
        /// </summary>
        private static List<XYZ> CompoundOffsetPackedAtAPoints(
            XYZ a, XYZ b, double intermediateLiftFt, double leadInFt, double flatBetweenFt)
        {
            var diff     = b - a;
            var planDiff = new XYZ(diff.X, diff.Y, 0);
            double planLen = planDiff.GetLength();
            if (planLen < 1e-6) return new List<XYZ> { a, b };
            var runDir = planDiff / planLen;

            double liftMax = Math.Max(a.Z, b.Z) + intermediateLiftFt;
            // The track sits intermediateLiftFt above the higher endpoint. Example: a.Z 8, b.Z 10,
            // lift 1 gives liftMax 11, a rise of 3 and a drop of 1.
            double r45     = liftMax - a.Z;    // 45°rise from a up to liftMax (lateral = r45)
            double r45K    = liftMax - b.Z;    // 45°drop from liftMax down to b (lateral = r45K)
            double lat45   = r45;
            double lat45K  = r45K;
            double totalUsed = leadInFt + lat45 + flatBetweenFt + lat45K;
            // Whatever plan length is left over becomes the straight run from p4 into b.
            double middleAlong = planLen - totalUsed;
            if (middleAlong < 0.5)
                return new List<XYZ> { a, b };
            if (leadInFt < 0.5) return new List<XYZ> { a, b };
            if (flatBetweenFt < 0.5) return new List<XYZ> { a, b };
            if (lat45 * Math.Sqrt(2) < 0.5) return new List<XYZ> { a, b };
            if (lat45K * Math.Sqrt(2) < 0.5) return new List<XYZ> { a, b };

            double lead45  = leadInFt;
            double end45   = lead45 + lat45;
            double flatEnd = end45 + flatBetweenFt;
            double end45K  = flatEnd + lat45K;
            var p1 = new XYZ(a.X + runDir.X * lead45,  a.Y + runDir.Y * lead45,  a.Z);
            var p2 = new XYZ(a.X + runDir.X * end45,   a.Y + runDir.Y * end45,   liftMax);
            var p3 = new XYZ(a.X + runDir.X * flatEnd, a.Y + runDir.Y * flatEnd, liftMax);
            var p4 = new XYZ(a.X + runDir.X * end45K,  a.Y + runDir.Y * end45K,  b.Z);
            return new List<XYZ> { a, p1, p2, p3, p4, b };
        }

        /// <summary>
        /// COMPOUND_OFFSET_PACKED_AT_B: same lifted offset as PACKED_AT_A,
        /// but packed near B: the straight run at a.Z comes first, then the
        /// 45° rise, the flat run at the lifted Z, the 45° drop to b.Z, and
        /// a final lead of leadInFt into B.
        /// Returns just [A, B] when the run is too short.
        /// </summary>
        private static List<XYZ> CompoundOffsetPackedAtBPoints(
            XYZ a, XYZ b, double intermediateLiftFt, double leadInFt, double flatBetweenFt)
        {
            var diff = b - a;
            var planDiff = new XYZ(diff.X, diff.Y, 0);
            double planLen = planDiff.GetLength();
            if (planLen < 1e-6) return new List<XYZ> { a, b };
            var runDir = planDiff / planLen;

            double liftMax = Math.Max(a.Z, b.Z) + intermediateLiftFt;
            double r45     = liftMax - a.Z;    // 45°rise from a up to liftMax
            double r45K    = liftMax - b.Z;    // 45°drop from liftMax down to b
            double lat45   = r45;
            double lat45K  = r45K;
            double totalUsed = leadInFt + lat45 + flatBetweenFt + lat45K;
            double middleAlong = planLen - totalUsed;
            if (middleAlong < 0.5)
                return new List<XYZ> { a, b };

            // Guard: every segment must be long enough
            if (leadInFt < 0.5) return new List<XYZ> { a, b };
            if (flatBetweenFt < 0.5) return new List<XYZ> { a, b };
            if (lat45 * Math.Sqrt(2) < 0.5) return new List<XYZ> { a, b };
            if (lat45K * Math.Sqrt(2) < 0.5) return new List<XYZ> { a, b };

            // The bends start at middleAlong, so the last segment from p4 to b is exactly leadInFt
            // long: middleAlong + lat45 + flatBetweenFt + lat45K = planLen − leadInFt.
            double start45 = middleAlong;
            double end45   = start45 + lat45;
            double flatEnd = end45 + flatBetweenFt;
            double end45K  = flatEnd + lat45K;
            var p1 = new XYZ(a.X + runDir.X * start45, a.Y + runDir.Y * start45, a.Z);
            var p2 = new XYZ(a.X + runDir.X * end45,   a.Y + runDir.Y * end45,   liftMax);
            var p3 = new XYZ(a.X + runDir.X * flatEnd, a.Y + runDir.Y * flatEnd, liftMax);
            var p4 = new XYZ(a.X + runDir.X * end45K,  a.Y + runDir.Y * end45K,  b.Z);
            return new List<XYZ> { a, p1, p2, p3, p4, b };
        }

        /// <summary>
        /// ROLLING_OFFSET at B (4 nodes): level run at a.Z, a 45° change to
        /// b.Z that ends leadInFt before B, then a level lead into B.
        /// Returns just [A, B] when the endpoints are level or the run is
        /// too short.
        /// </summary>
        private static List<XYZ> RollingOffsetPointsAtB(XYZ a, XYZ b, double leadInFt)
        {
            var diff = b - a;
            var planDiff = new XYZ(diff.X, diff.Y, 0);
            double planLen = planDiff.GetLength();
            if (planLen < 1e-6) return new List<XYZ> { a, b };
            var runDir = planDiff / planLen;
            // The 45° change covers a plan distance equal to the vertical difference dProbe.
            double dProbe = Math.Abs(b.Z - a.Z);
            if (dProbe < 0.01) return new List<XYZ> { a, b };

            // dProbe × √2 is the length along the slope of the 45° segment, and that length must
            // be at least 0.5.
            if (dProbe * Math.Sqrt(2) < 0.5) return new List<XYZ> { a, b };

            double rise    = dProbe;
            // latLtBMax is the level run from a to p1. Example: planLen 20, leadInFt 2, dProbe 3
            // gives latLtBMax 15.
            double latLtBMax = planLen - leadInFt - rise;
            if (leadInFt < 0.5 || latLtBMax < 0.5)
                return new List<XYZ> { a, b };
            // 45°rollover near B: rise during plan [latLtBMax, planLen - leadInFt]
            var p1 = new XYZ(b.X - runDir.X * (leadInFt + rise), b.Y - runDir.Y * (leadInFt + rise), a.Z);
            var p2 = new XYZ(b.X - runDir.X * leadInFt,          b.Y - runDir.Y * leadInFt,          b.Z);
            return new List<XYZ> { a, p1, p2, b };
        }
        #endregion
    }
}
