using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Threading;
using Autodesk.Revit.DB;

namespace FentaRel.Services
{
    /// <summary>
    /// Sizes a fabrication strut hanger's horizontal bearer. The bearer is widened so it spans the
    /// rod-to-rod gap plus the pipe, insulation and a rod buffer on each side, rounded up to the
    /// next strut increment. It can also be stretched, one step at a time, until both rods clear
    /// linked MEP.
    /// </summary>
    public static class StrutHangerAdjuster
    {
        #region //Settings!

        /// <summary>Max extra width per SIDE (feet) a strut hanger's bearer may be stretched by <see cref="StretchToClearLinkedMep"/> to clear its rod paths.</summary>
        public const double MaxStretchPerSideFeet = 2.0;

        #endregion

        #region //FabricationHanger!

        /// <summary>A fabrication strut hanger is the one whose rod info reports a bearer extension — i.e. it is a strut hanger.</summary>
        public static bool IsStrutHanger(FabricationPart hanger)
        {
            if (hanger == null) return false;
            try
            {
                // Only index 0 is probed; a hanger with a bearer on rod 0 counts as strut even if
                // rod 1 was never checked.
                hanger.GetRodInfo().GetBearerExtension(0); // throws if no bearer
                return true;
            }
            catch
            {
                return false; // not a fabrication strut hanger
            }
        }

        /// <summary>Set both rods' bearer extension to <paramref name="rodOffsetFeet"/>.</summary>
        public static bool TrySetRodOffset(FabricationPart hanger, double rodOffsetFeet)
        {
            if (!IsStrutHanger(hanger)) return false;
            // The two rod writes share one sub-transaction, so a failure on rod B rolls back rod A
            // too and the rods never disagree.
            using (SubTransaction st = new SubTransaction(hanger.Document))
            {
                try
                {
                    st.Start();
                    FabricationRodInfo info = hanger.GetRodInfo();
                    info.SetBearerExtension(0, rodOffsetFeet); // A rod
                    info.SetBearerExtension(1, rodOffsetFeet); // B rod
                    st.Commit();
                    return true;
                }
                catch
                {
                    // RollBack can itself throw once the sub-transaction is already ended, so that
                    // error is swallowed and the caller still gets false.
                    try { st.RollBack(); } catch { }
                    return false;
                }
            }
        }

        /// <summary>
        /// Resize the strut bearer so it spans the gap between the two rods plus the pipe, twice
        /// <paramref name="insulationThicknessFeet"/> and <paramref name="rodBufferInches"/> on each side,
        /// rounded up to the next strut increment. Returns <c>true</c> if the bearer changed size.
        /// </summary>
        public static bool AdjustStrutWidth(FabricationPart hanger, double rodBufferInches,
            double strutIncrementInches, double insulationThicknessFeet = 0)
        {
            if (!IsStrutHanger(hanger)) return false;

            // Rod endpoints are the bearer attachment points. Exactly two (A and B).
            List<XYZ> rodBottoms = GetRodBottomPositions(hanger);
            // The width formula and the stretch both assume exactly an A and a B rod; any other
            // count is refused.
            if (rodBottoms == null || rodBottoms.Count != 2) return false;

            Connector main = GetFabHangerMainConnector(hanger);
            if (main == null) return false;

            double currentWidthFt = GetConnectorWidthFeet(main);
            if (currentWidthFt <= 0) return false;

            // Center-to-center distance between the two rod paths.
            double centerToCenterFt = rodBottoms[0].DistanceTo(rodBottoms[1]);
            if (centerToCenterFt <= 0) return false;

            double pipeOdFt = 0;
            // The outside diameter of the pipe the hanger is hosted on. A failed diameter read
            // leaves 0, so the width then covers only buffer, insulation and the rod gap.
            try
            {
                Element pipe = hanger.Document.GetElement(hanger.GetHostedInfo().HostId);
                pipeOdFt = (FFParamCompat.GetFF(pipe, "Outside Diameter") ?? pipe.get_Parameter(BuiltInParameter.RBS_PIPE_OUTER_DIAMETER)).AsDouble();
            }
            catch { /* keep 0 */ }

            double rodBufferFt = rodBufferInches / 12.0;
            // A zero or negative increment is floored at 0.01", which keeps the Ceiling division
            // finite.
            double incrementFt = System.Math.Max(strutIncrementInches, 0.01) / 12.0;
            double insFt = System.Math.Max(0, insulationThicknessFeet);
            double widthFt = currentWidthFt;
            // Grows the current width by the two buffers, the pipe and both insulation layers,
            // less the room the rods already leave outside the bearer. Example: width 1.5 ft, rods
            // 1.0 ft apart, 1" buffer, no pipe or insulation gives 2/12 - (1.0 - 1.5) = about
            // 0.667 ft added.
            double addBufferFeet = 2.0 * rodBufferFt + pipeOdFt + 2.0 * insFt - (centerToCenterFt - currentWidthFt);
            double totalWidthFt = widthFt + addBufferFeet;

            // Always rounds up, so the bearer never ends narrower than the computed need. With a
            // 1" increment, 2.17 ft becomes 2.25 ft (27").
            totalWidthFt = Math.Ceiling(totalWidthFt / incrementFt) * incrementFt;

            // Rounded size equals the current one: nothing to change.
            if (Math.Abs(totalWidthFt - currentWidthFt) < incrementFt * 0.5)
            {
                return false;
            }

            // Writes the main connector, so only Round, Rectangular and Oval connectors actually
            // change; other shapes were already refused by a zero width read.
            SetConnectorDimensionInvariant(main, totalWidthFt);

            // Force a refresh of the bearer geometry so the new size is what the caller reads back.
            RefreshElementGeometry(hanger);
            return true;
        }

        /// <summary>
        /// Set the bearer to <paramref name="targetWidthFeet"/>, rounded up to the next strut increment.
        /// Returns <c>true</c> if the bearer changed size.
        /// </summary>
        public static bool SetStrutWidth(FabricationPart hanger, double targetWidthFeet, double strutIncrementInches)
        {
            if (!IsStrutHanger(hanger)) return false;

            Connector main = GetFabHangerMainConnector(hanger);
            if (main == null) return false;

            double currentWidthFt = GetConnectorWidthFeet(main);
            if (currentWidthFt <= 0) return false;

            double incrementFt = Math.Max(strutIncrementInches, 0.01) / 12.0;
            double roundedFt = Math.Ceiling(targetWidthFeet / incrementFt) * incrementFt;
            // A rounded size within half an increment of the current one counts as unchanged,
            // which absorbs floating-point noise in feet.
            if (Math.Abs(roundedFt - currentWidthFt) < incrementFt * 0.5) return false;

            SetConnectorDimensionInvariant(main, roundedFt);
            RefreshElementGeometry(hanger);
            return true;
        }

        /// <summary>
        /// Stretch the bearer equally on both sides, smallest candidate first, until both rod paths
        /// and the rods' moves along the bearer line clear the linked MEP, up to
        /// <see cref="MaxStretchPerSideFeet"/> per side. The accepted width is checked on the
        /// as-built rods; if they still clash, the original width is restored.
        /// <paramref name="addedWidthFeet"/> returns the total width added on success.
        /// </summary>
        internal static bool StretchToClearLinkedMep(FabricationPart hanger, LinkedFabAvoidanceChecker.Scoped linked,
            double strutIncrementInches, out double addedWidthFeet, out string failReason)
        {
            addedWidthFeet = 0;
            failReason = null;
            if (linked == null || linked.Count == 0) return false;
            if (!IsStrutHanger(hanger)) return false;
            var bottoms = GetRodBottomPositions(hanger);
            if (bottoms == null || bottoms.Count != 2) return false;

            double botA, botB;
            bool rod1Clear, rod2Clear;
            XYZ axis;
            try
            {
                var info = hanger.GetRodInfo();
                botA = info.GetRodEndPosition(0).Z;
                botB = info.GetRodEndPosition(1).Z;
            }
            catch { return false; }
            // The 1/6 ft tolerance (2") around each rod is the same one used by every clash test
            // in this class.
            rod1Clear = !linked.IsRodPathBlocked(bottoms[0], botA, 1.0 / 6.0);
            rod2Clear = !linked.IsRodPathBlocked(bottoms[1], botB, 1.0 / 6.0);
            // Returns false with a null reason when nothing blocks, so callers can tell "no
            // stretch needed" from a failure.
            if (rod1Clear && rod2Clear) return false; // nothing in the way

            XYZ span = bottoms[1] - bottoms[0];
            // Only the horizontal direction of the bearer is used; the rods are moved in plan and
            // keep their own heights.
            axis = new XYZ(span.X, span.Y, 0);
            if (axis.IsZeroLength())
            {
                failReason = "rods share one XY (vertical bearer?)";
                return false;
            }
            double half = axis.GetLength() * 0.5;
            axis = axis.Normalize();
            XYZ mid = (bottoms[0] + bottoms[1]) * 0.5;

            var main = GetFabHangerMainConnector(hanger);
            if (main == null) { failReason = "no main connector"; return false; }
            double currentWidth = GetConnectorWidthFeet(main);
            if (currentWidth <= 0) { failReason = "unreadable bearer width"; return false; }

            double inc = Math.Max(strutIncrementInches, 0.01) / 12.0;
            // Candidates a quarter inch apart per side, or one increment when that is larger.
            double step = Math.Max(inc, 0.25 / 12.0);
            // The 1e-9 slack lets the last step land on exactly the 2 ft limit despite accumulated
            // rounding in the loop.
            double limit = MaxStretchPerSideFeet + 1e-9;
            for (double perSide = step; perSide <= limit; perSide += step)
            {
                // The candidate is snapped up to the strut increment, so the real added width per
                // side can exceed perSide; the check below stops once that goes past the limit.
                double candidateWidth = Math.Ceiling((currentWidth + 2.0 * perSide) / inc) * inc;
                double addedPerSide = (candidateWidth - currentWidth) / 2.0;
                if (addedPerSide > limit) break;

                // Each rod moves outward from the midpoint by the rounded added width, mirroring
                // the equal stretch on both sides.
                XYZ outerA = mid - axis * (half + addedPerSide);
                XYZ outerB = mid + axis * (half + addedPerSide);
                XYZ newA = new XYZ(outerA.X, outerA.Y, bottoms[0].Z);
                XYZ newB = new XYZ(outerB.X, outerB.Y, bottoms[1].Z);

                // Besides both new rod paths, the horizontal moves of the rods from their old
                // bottoms to the new ones must also be clear.
                if (!linked.IsRodPathBlocked(newA, botA, 1.0 / 6.0)
                    && !linked.IsRodPathBlocked(newB, botB, 1.0 / 6.0)
                    && !linked.IsSegmentBlocked(bottoms[0], newA, 1.0 / 6.0)
                    && !linked.IsSegmentBlocked(bottoms[1], newB, 1.0 / 6.0))
                {
                    // Only the first candidate that passes the prediction is applied; a later
                    // clash restores the width instead of trying the next candidate.
                    if (!SetStrutWidth(hanger, candidateWidth, strutIncrementInches))
                    {
                        failReason = "bearer width change didn't take";
                        return false;
                    }
                    // Rechecks the rods Revit actually built, since the prediction above assumed a
                    // straight symmetric stretch.
                    if (RodsClearLinkedMep(hanger, linked))
                    {
                        addedWidthFeet = candidateWidth - currentWidth;
                        return true;
                    }
                    // Writes the original width directly, bypassing rounding, so the bearer
                    // returns to exactly its old size.
                    SetConnectorDimensionInvariant(main, currentWidth);
                    RefreshElementGeometry(hanger);
                    failReason = "as-built rods still clash after stretch (structure step / width variant) — width restored";
                    return false;
                }
            }
            failReason = $"no clear width within +{MaxStretchPerSideFeet * 12.0:F0}\"/side";
            return false;
        }

        /// <summary>
        /// Both rod paths, the bearer line between the rod bottoms and the same line 4" higher
        /// are clear of the linked MEP. Any failure reads as not clear.
        /// </summary>
        internal static bool RodsVerifiedClear(FabricationPart hanger, LinkedFabAvoidanceChecker.Scoped linked)
        {
            try
            {
                if (hanger == null || linked == null) return false;
                var bottoms = GetRodBottomPositions(hanger);
                if (bottoms == null || bottoms.Count != 2) return false;
                FabricationRodInfo info = hanger.GetRodInfo();
                double botA = info.GetRodEndPosition(0).Z;
                double botB = info.GetRodEndPosition(1).Z;
                // The second bearer line is tested 4" (1/3 ft) above the rod bottoms.
                XYZ lift = XYZ.BasisZ * (4.0 / 12.0);
                return !linked.IsRodPathBlocked(bottoms[0], botA, 1.0 / 6.0)
                    && !linked.IsRodPathBlocked(bottoms[1], botB, 1.0 / 6.0)
                    && !linked.IsSegmentBlocked(bottoms[0], bottoms[1], 1.0 / 6.0)
                    && !linked.IsSegmentBlocked(bottoms[0] + lift, bottoms[1] + lift, 1.0 / 6.0);
            }
            catch { return false; }
        }

        /// <summary>Both rod paths are clear of the linked MEP. Unreadable rods count as clear.</summary>
        private static bool RodsClearLinkedMep(FabricationPart hanger, LinkedFabAvoidanceChecker.Scoped linked)
        {
            try
            {
                var bottoms = GetRodBottomPositions(hanger);
                // Unlike RodsVerifiedClear, an unreadable hanger counts as clear here, so a
                // stretch is kept when it cannot be rechecked.
                if (bottoms == null || bottoms.Count != 2) return true;
                FabricationRodInfo info = hanger.GetRodInfo();
                double botA = info.GetRodEndPosition(0).Z;
                double botB = info.GetRodEndPosition(1).Z;
                return !linked.IsRodPathBlocked(bottoms[0], botA, 1.0 / 6.0)
                    && !linked.IsRodPathBlocked(bottoms[1], botB, 1.0 / 6.0);
            }
            catch { return true; }
        }
        #endregion

        #region //RevitAPI!

        private static Connector GetFabHangerMainConnector(FabricationPart hanger)
        {
            // The first connector in the manager is taken as the bearer's main connector.
            try { return hanger.ConnectorManager?.Connectors?.Cast<Connector>().FirstOrDefault(); }
            catch { return null; }
        }

        /// <summary>One point per rod: its end position from GetRodInfo, lowered by the rod's
        /// full length.</summary>
        private static List<XYZ> GetRodBottomPositions(FabricationPart hanger)
        {
            try
            {
                FabricationRodInfo info = hanger.GetRodInfo();
                int count = info.RodCount;
                List<XYZ> bottoms = new List<XYZ>(count);
                for (int i = 0; i < count; i++)
                {
                    XYZ endpoint = info.GetRodEndPosition(i);
                    double len = GetRodFullLength(hanger, info, i);
                    // The rod end position is lowered by the full length along Z, so the result is
                    // the rod's lower end.
                    bottoms.Add(endpoint - XYZ.BasisZ * len);
                }
                return bottoms;
            }
            catch { return null; }
        }

        /// <summary>
        /// Live length of one rod: the dimension "Length A" / "Length B" when it is positive,
        /// otherwise GetRodLength plus "Supported Depth" (0 when missing).
        /// </summary>
        private static double GetRodFullLength(FabricationPart hanger, FabricationRodInfo rodInfo, int rodIndex)
        {
            string dimName = rodIndex == 0 ? "Length A" : "Length B";
            double length = GetDimensionValueByName(hanger, dimName);
            // A positive named length wins; otherwise the length comes from the rod info plus the
            // supported depth.
            if (length > 0) return length;
            double depth = GetDimensionValueByName(hanger, "Supported Depth");
            try { return rodInfo.GetRodLength(rodIndex) + depth; }
            catch { return 0; }
        }

        private static double GetDimensionValueByName(FabricationPart hanger, string name)
        {
            try
            {
                var dim = hanger.GetDimensions().FirstOrDefault(d => d.Name == name);
                // A missing dimension reads as 0, which callers treat as unset.
                return dim != null ? hanger.GetDimensionValue(dim) : 0;
            }
            catch { return 0; }
        }

        /// <summary>
        /// Rod diameter from the first positive of the dimensions "Rod Size", "Rod Diameter"
        /// and "Threaded Rod"; 0 when none is set.
        /// </summary>
        private static double EstimateRodDiameterFromMesh(FabricationPart hanger)
        {
            string[] dimNames = { "Rod Size", "Rod Diameter", "Threaded Rod" };
            foreach (var name in dimNames)
            {
                double v = GetDimensionValueByName(hanger, name);
                if (v > 0) return v;
            }
            return 0;
        }

        /// <summary>
        /// Write the connector dimension under a culture whose decimal separator is ".".
        /// Round connectors take half the value as radius, rectangular and oval ones take it as width.
        /// </summary>
        private static void SetConnectorDimensionInvariant(Connector main, double targetFeet)
        {
            Thread thread = Thread.CurrentThread;
            CultureInfo original = thread.CurrentCulture;
            // The culture is only switched when the decimal separator is not "." and is restored
            // in finally even if a setter throws.
            if (original.NumberFormat.NumberDecimalSeparator != ".")
                thread.CurrentCulture = CultureInfo.InvariantCulture;
            try
            {
                switch (main.Shape)
                {
                    case ConnectorProfileType.Round:
                        // Radius is half the target, so a 2 ft target gives a 1 ft radius.
                        main.Radius = targetFeet / 2;
                        break;
                    case ConnectorProfileType.Rectangular:
                    case ConnectorProfileType.Oval:
                        main.Width = targetFeet;
                        break;
                    default:
                        break;
                }
            }
            finally
            {
                if (thread.CurrentCulture != original)
                    thread.CurrentCulture = original;
            }
        }

        private static void RefreshElementGeometry(Element element)
        {
            // Move one foot along X and back so Revit regenerates the geometry.
            try
            {
                // The element returns to its starting point after the two moves; a failure of
                // either move is swallowed, so a half-done move can be left behind.
                ElementTransformUtils.MoveElement(element.Document, element.Id, XYZ.BasisX);
                ElementTransformUtils.MoveElement(element.Document, element.Id, XYZ.BasisX.Negate());
            }
            catch { }
        }

        private static double GetConnectorWidthFeet(Connector c)
        {
            try
            {
                switch (c.Shape)
                {
                    case ConnectorProfileType.Round:
                        return c.Radius * 2;
                    case ConnectorProfileType.Rectangular:
                    case ConnectorProfileType.Oval:
                        // Width is read from the same side that SetConnectorDimensionInvariant writes.
                        return c.Width;
                    default:
                        return 0;
                }
            }
            catch { return 0; }
        }
        #endregion
    }
}
