/*
 * Turns a nominal pipe size, pipe outside diameter, insulation thickness and rod choice into the
 * clevis dimensions in inches. The constructor picks the one profile row whose first column
 * matches the nominal through SolidHangerPolicy.ExactNominal and rejects sizes, diameters and rods
 * outside the table's range. It then derives the radius, wing, top, pivot, ear and rod-start
 * heights from that row.
 */
using System;
using System.Linq;

namespace FentaRel.Services.Hangers
{
    // A sourced automatic clevis profile. All lengths are decimal inches.
    internal sealed class SolidHangerSizing
    {
        // nominal, outside, top height, pivot height, eye top height, span,
        // support width, thickness, pin diameter, typical rod diameter, shield length
        static readonly double[][] Profiles =
        {
            new double[] { .5, .84, 2.6875, 1, 1.125, 1, 1, .125, .25, .375, 12 },
            new double[] { .75, 1.05, 2.6875, 1, 1.125, 1, 1, .125, .25, .375, 12 },
            new double[] { 1, 1.315, 3, 1, 1.125, 1, 1, .125, .25, .375, 12 },
            new double[] { 1.25, 1.66, 3.25, 1, 1.125, 1, 1, .125, .25, .375, 12 },
            new double[] { 1.5, 1.9, 3.8125, 1.5, 1.125, 1.5, 1, .125, .25, .375, 12 },
            new double[] { 2, 2.375, 4.5, 1.5, 1.125, 1.5, 1, .0625, .25, .375, 12 },
            new double[] { 2.5, 2.875, 5.5, 2, 1.5, 2, 1, .0625, .375, .5, 12 },
            new double[] { 3, 3.5, 6.5, 2, 1.5, 2, 1, .0625, .375, .5, 12 },
            new double[] { 3.5, 4, 7.0625, 2, 1.5, 2, 1.25, .0625, .375, .5, 12 },
            new double[] { 4, 4.5, 7.8125, 2, 1.875, 2, 1.25, .125, .375, .625, 12 },
            new double[] { 5, 0, 8.9375, 2, 1.875, 2, 1.1875, .125, .375, .625, 12 },
            new double[] { 6, 0, 10.25, 2, 2.25, 2, 1.4375, .125, .5, .75, 12 },
            new double[] { 8, 0, 12.6875, 2, 2.25, 2, 1.4375, .25, .5, .75, 18 },
            new double[] { 10, 0, 15.25, 2.5, 2.625, 2.5, 1.75, .25, .625, .875, 18 },
            new double[] { 12, 0, 17.9375, 2.5, 2.625, 2.5, 2, .25, .625, .875, 24 },
            new double[] { 14, 0, 19.5625, 2.5, 3, 2.5, 2, .375, .75, 1.0, 24 },
            new double[] { 16, 0, 22, 3, 3, 3, 2.5, .375, 1.0, 1.0, 24 },
            new double[] { 18, 0, 24.9375, 3, 3, 3, 2.5, .4375, 1.0, 1.0, 24 },
            new double[] { 20, 0, 27.5625, 3.5, 3.75, 3.5, 3, .5, 1.25, 1.25, 24 },
            new double[] { 24, 0, 31.8125, 3.5, 3.75, 3.5, 3, .5, 1.25, 1.25, 24 },
        };
        /// <summary>
        /// The only accepted rod diameters; RequireRod checks every rod against this list,
        /// including a default taken from a profile row.
        /// </summary>
        internal static readonly double[] RodChoices = { .375, .5, .625, .75, .875, 1, 1.25 };

        /// <summary>
        /// Envelope is the outside diameter plus insulation on both sides.
        /// </summary>
        internal readonly double Nominal, Outside, Insulation, Envelope, Rod;
        internal readonly double Width, Thickness, Bolt, ShieldThickness, ShieldLength, Radius;
        internal readonly double Top, Pivot, EarTop, Wing, TopHalf, RodStart;
        /// <summary>
        /// Shield is forced on whenever insulation is positive, even if the caller passed false.
        /// </summary>
        internal readonly bool Shield, Spring;

        internal static bool SupportedNominal(double value)
        {
            return Profiles.Any(p => SolidHangerPolicy.ExactNominal(p[0], value));
        }

        internal static void RequireRod(double diameter, bool spring)
        {
            if (!RodChoices.Any(d => SolidHangerPolicy.ExactNominal(d, diameter)))
            {
                throw new InvalidOperationException("Choose a rod diameter from 3/8 through 1-1/4 inch.");
            }
            // The small tolerance above 0.625 still accepts 5/8 inch with floating-point noise.
            // Spring hangers reject larger rods, such as a nominal 6 row's default of 0.75.
            if (spring && diameter > 0.625001)
            {
                throw new InvalidOperationException("The Mason 30N-B frame accepts a lower rod up to 5/8 inch. Choose 3/8, 1/2 or 5/8 inch, or use a clevis without a spring. Its separate upper rod remains 5/8 inch.");
            }
        }

        internal SolidHangerSizing(
            double nominal, double outside, double insulation, double rod,
            bool shield, bool spring)
        {
            var p = Profiles.SingleOrDefault(row => SolidHangerPolicy.ExactNominal(row[0], nominal));
            if (p == null)
            {
                throw new InvalidOperationException("No sourced automatic clevis profile exists for this nominal size. Supported sizes run from 1/2 through 24 inches; use a verified fabrication support for other sizes.");
            }
            // Checks finiteness before the range tests, because comparisons with NaN are always
            // false and would slip through.
            if (!new[] { outside, insulation, rod }.All(SolidHangerPolicy.Finite)
                || outside <= 0 || insulation < 0)
            {
                throw new InvalidOperationException("Automatic hanger sizing needs a positive physical pipe diameter and readable nonnegative insulation thickness.");
            }
            // For nominal 2, the outside diameter must lie between 1 and 3 inches, and insulation
            // may be at most 4.
            if (outside > nominal + 1 || outside < nominal * .5 || insulation > 4)
            {
                throw new InvalidOperationException("The pipe diameter or insulation is outside this solid clevis profile's supported coordination range.");
            }
            Nominal = nominal;
            Outside = outside;
            Insulation = insulation;
            Envelope = outside + 2 * insulation;
            // Zero means the row's typical rod. It is still validated on the next line, so a
            // default rod can throw for a spring hanger.
            Rod = rod == 0 ? p[9] : rod;
            RequireRod(Rod, spring);
            Shield = shield || insulation > 0;
            Spring = spring;
            Width = Math.Max(p[6], Rod * 2.5);
            Thickness = p[7];
            Bolt = p[8];
            // When shielded, this is half the clevis thickness, capped at 1/16; a thickness of
            // 0.125 gives 0.0625.
            ShieldThickness = Shield ? Math.Min(.0625, Thickness / 2) : 0;
            ShieldLength = p[10];
            Radius = Envelope / 2 + ShieldThickness;
            Wing = Radius + Thickness / 2;
            TopHalf = Math.Max(p[4] / 2, Rod * 1.4);
            // Rows with a zero outside value fall back to the actual pipe diameter here.
            double innerEar = p[1] > 0 ? p[1] : outside;
            // Nominal 2, outside 2.375, no insulation, default 0.375 rod: max(4.5 − 1.1875 + 0,
            // 1.1875 + 0.5625 + 0.1875) = 3.3125.
            Top = Math.Max(p[2] - innerEar / 2 + (Envelope - innerEar) / 2, Radius + Rod * 1.5 + Thickness * 3);
            Pivot = Top - Math.Max(p[3], p[4]);
            // Same example: 3.3125 − 1.5 = 1.8125 is raised to 1.1875 + 1.5 = 2.6875, keeping the
            // pin clear of the pipe.
            Pivot = Math.Max(Pivot, Radius + Math.Max(p[5], Bolt * 3));
            // Keeps room above the pin; here 2.6875 + 0.45 + 0.125 = 3.2625, so Top stays 3.3125.
            Top = Math.Max(Top, Pivot + Bolt * 1.8 + Thickness * 2);
            EarTop = Pivot + Bolt * 1.4;
            // Same example: EarTop is 3.0375 and RodStart is 3.3125 − 0.5 = 2.8125.
            RodStart = Top - Math.Max(0.5, Thickness * 2);
        }
    }
}
