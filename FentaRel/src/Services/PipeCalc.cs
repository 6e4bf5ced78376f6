using System;

namespace FentaRel.Services
{
    /// <summary>
    /// Pure pipe-sizing math. No Revit API surface; safe to run on any thread.
    /// Hazen-Williams for water with US-customary units throughout.
    /// </summary>
    public static class PipeCalc
    {
        /// <summary>Hazen-Williams C-factors per pipe material in US
        /// imperial units (gal/min, inches, ft per 100 ft).
        /// </summary>
        public enum Material
        {
            /// <summary>
            /// The numeric enum value is the C-factor itself; the formulas cast it to double.
            /// Materials sharing a C share an underlying value, so they compare equal.
            /// </summary>
            Copper = 150,           // Type L/M/K drawn copper
            SteelSch40 = 120,       // Schedule 40 welded steel
            SteelGalv = 120,        // galvanized; same C as Sch 40
            CpvcPvc = 150,          // CPVC Schedule 80, PVC Schedule 40
            PexAl = 150,            // PEX-AL-PEX structural
            CastIron = 100,         // cast iron soil / waste
            Hdpe = 140,             // HDPE corrugated
        }

        /// <summary>Velocity in ft/sec for a given flow and ID.</summary>
        public static double VelocityFps(double gpm, double insideDiaIn)
        {
            // A zero or negative diameter would divide by zero; 0 is returned instead. Negative
            // flow passes through and gives negative velocity.
            if (insideDiaIn <= 0) return 0;
            // V = 0.4085 × Q / d²  (Q in gal/min, d in inches, V in ft/s)
            return 0.4085 * gpm / (insideDiaIn * insideDiaIn);
        }

        /// <summary>Friction loss in ft of head per 100 ft of run.</summary>
        public static double HeadLossFtPer100(double gpm, double insideDiaIn, Material material)
        {
            if (gpm <= 0 || insideDiaIn <= 0) return 0;
            // Example: 10 gpm in 1.025 in copper (C 150) gives roughly 6.2 ft per 100 ft.
            double c = (int)material;
            // h_f = 0.2083 × (100/C)^1.852 × Q^1.852 / d^4.8655
            return 0.2083 * Math.Pow(100.0 / c, 1.852) * Math.Pow(gpm, 1.852)
                / Math.Pow(insideDiaIn, 4.8655);
        }

        /// <summary>Pressure drop in psi per 100 ft of run.</summary>
        public static double PressureDropPsiPer100(double gpm, double insideDiaIn, Material material)
            => HeadLossFtPer100(gpm, insideDiaIn, material) * 0.4331;

        /// <summary>Back-solve the smallest inside diameter that keeps
        /// head-loss at or below <paramref name="targetFtPer100"/>.
        /// Returns inches. Returns 0 if the inputs are nonsense.</summary>
        public static double InsideDiameterForHeadLoss(double gpm, double targetFtPer100, Material material)
        {
            // Zero or negative inputs would make the root undefined or infinite, so 0 signals no
            // answer.
            if (gpm <= 0 || targetFtPer100 <= 0) return 0;
            double c = (int)material;
            // from h_f = 0.2083 × (100/C)^1.852 × Q^1.852 / d^4.8655, solve d:
            // d = ( 0.2083 × (100/C)^1.852 × Q^1.852 / h_f )^(1/4.8655)
            return Math.Pow(
                0.2083 * Math.Pow(100.0 / c, 1.852) * Math.Pow(gpm, 1.852) / targetFtPer100,
                1.0 / 4.8655);
        }

        /// <summary>Back-solve the smallest ID that keeps velocity at or
        /// below <paramref name="maxFps"/>.</summary>
        public static double InsideDiameterForVelocity(double gpm, double maxFps)
        {
            // Example: 10 gpm at 5 ft/s gives sqrt(0.817), about 0.90 in, which NextStandardSize
            // rounds up to 1".
            if (gpm <= 0 || maxFps <= 0) return 0;
            // d = sqrt(0.4085 × Q / V_max)
            return Math.Sqrt(0.4085 * gpm / maxFps);
        }

        /// <summary>Round up to the next standard nominal-pipe ID
        /// (commercial copper / Schedule 40 size). Returns nominal label
        /// + inside diameter. Always returns at least the smallest size
        /// in the table; if anything larger than 12" is requested, the
        /// 12" row is returned.</summary>
        public static (string label, double idIn) NextStandardSize(double idIn)
        {
            // Roughly-aligned nominal-pipe table (label, ID inches).
            (string, double)[] table =
            {
                ("1/2\"",    0.545),
                ("3/4\"",    0.785),
                ("1\"",      1.025),
                ("1-1/4\"",  1.265),
                ("1-1/2\"",  1.505),
                ("2\"",      1.985),
                ("2-1/2\"",  2.465),
                ("3\"",      3.025),
                ("4\"",      4.026),
                ("5\"",      5.047),
                ("6\"",      6.065),
                ("8\"",      7.981),
                ("10\"",    10.020),
                ("12\"",    11.940),
            };
            // The table is in ascending ID order, so the first row that is large enough is the
            // smallest fitting size; a zero or negative request returns the 1/2" row.
            foreach (var row in table)
                if (row.Item2 >= idIn) return row;
            // Bigger than the table - fall back to the largest row.
            return table[table.Length - 1];
        }
    }
}
