/*
 * Imperial duct sizing: air velocity in fpm from cfm and inch dimensions, friction loss per 100 ft
 * for round duct, equivalent round diameter of a rectangle, and the inverse sizing for round and
 * rectangular duct. Non-positive sizes or targets return 0 instead of throwing. Rectangular sizing
 * chains the friction inverse with a bisection on the equivalent-diameter formula.
 */
using System;

namespace FentaRel.Services
{
    public static class DuctCalc
    {
        /// <summary>
        /// cfm is not checked, so its sign carries through. A 12 in duct has about 0.785 sq ft, so
        /// 1000 cfm gives about 1273 fpm.
        /// </summary>
        public static double VelocityRoundFpm(double cfm, double diameterIn)
        {
            if (diameterIn <= 0)
                return 0;
            double areaSqFt = Math.PI * Math.Pow(diameterIn / 12.0, 2.0) / 4.0;
            // The negated comparison also rejects NaN.
            if (!(areaSqFt > 0))
                return 0;
            return cfm / areaSqFt;
        }

        public static double VelocityRectFpm(double cfm, double widthIn, double heightIn)
        {
            if (widthIn <= 0 || heightIn <= 0)
                return 0;
            // 144 sq in per sq ft: 24 × 12 in is 2 sq ft, so 1000 cfm gives 500 fpm.
            double areaSqFt = widthIn * heightIn / 144.0;
            if (!(areaSqFt > 0))
                return 0;
            return cfm / areaSqFt;
        }

        public static double FrictionRoundInWgPer100(double cfm, double diameterIn)
        {
            if (cfm <= 0 || diameterIn <= 0)
                return 0;
            // 0.03 × 100 ft × (V/1000)^1.82 / d^1.22 with V = 183.35 × cfm / d², e.g. 1000 cfm in 12 in
            // gives ≈ 0.22 in.wg per 100 ft.
            return 0.137 * Math.Pow(cfm, 1.82) / Math.Pow(diameterIn, 4.86);
        }

        public static double EquivalentRoundDiameter(double widthIn, double heightIn)
        {
            if (widthIn <= 0 || heightIn <= 0)
                return 0;
            // A 12 × 12 in duct gives 1.3 × 22.34 / 2.213, about 13.1 in.
            return 1.3 * Math.Pow(widthIn * heightIn, 0.625) / Math.Pow(widthIn + heightIn, 0.25);
        }

        public static double RoundDiameterForFriction(double cfm, double targetInWgPer100)
        {
            if (cfm <= 0 || targetInWgPer100 <= 0)
                return 0;
            // Inverse of FrictionRoundInWgPer100: solves 0.137*cfm^1.82/d^4.86 = target for d.
            return Math.Pow(0.137 * Math.Pow(cfm, 1.82) / targetInWgPer100, 1.0 / 4.86);
        }

        public static double RoundDiameterForVelocity(double cfm, double maxFpm)
        {
            if (cfm <= 0 || maxFpm <= 0)
                return 0;
            // 1000 cfm at 1000 fpm needs 1 sq ft, so sqrt(4 / π) × 12 gives about 13.5 in.
            double areaSqFt = cfm / maxFpm;
            return Math.Sqrt(4.0 * areaSqFt / Math.PI) * 12.0;
        }

        /// <summary>
        /// The equivalent diameter grows with width at a fixed height, so bisecting between 2 and
        /// 200 in converges on the width whose equivalent round matches the friction target. 60
        /// halvings leave an interval far below practical precision. A target outside that span
        /// makes the result settle at one end.
        /// </summary>
        public static double RectWidthForFrictionAtHeight(double cfm, double heightIn, double targetInWgPer100)
        {
            if (cfm <= 0 || heightIn <= 0 || targetInWgPer100 <= 0)
                return 0;
            double targetDiameter = RoundDiameterForFriction(cfm, targetInWgPer100);
            double low = 2.0;
            double high = 200.0;
            for (int i = 0; i < 60; i++)
            {
                double mid = 0.5 * (low + high);
                if (EquivalentRoundDiameter(mid, heightIn) < targetDiameter)
                    low = mid;
                else
                    high = mid;
            }
            return 0.5 * (low + high);
        }
    }
}
