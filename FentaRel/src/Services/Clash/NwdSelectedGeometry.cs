/*
 * Gates that decide whether a selected item's geometry is accepted; each Require method throws
 * InvalidDataException on failure and otherwise returns nothing. OwnsFragment compares owner paths
 * after normalising boxed integer arrays. ResolveMatrixConvention runs RequireAffineTransform on
 * two probe matrices under both element layouts and returns the single layout that fits. Callers
 * then pass that layout back to RequireAffineTransform as its convention. Bounds are six-element
 * arrays with minimum x, y, z at indices 0 to 2 and maximum at 3 to 5.
 */
using System;
using System.IO;
using System.Linq;

namespace FentaRel.Services.Clash
{
    public static class NwdSelectedGeometry
    {
        /// <summary>
        /// A selected scope yields an empty string; otherwise the hint is returned, with null
        /// turned into empty.
        /// </summary>
        public static string TrustedExternalCoordinates(bool selectedScope, string hint)
        {
            return selectedScope ? "" : (hint ?? "");
        }

        /// <summary>
        /// Owning means equal paths after normalisation, so a deeper or shallower fragment path is
        /// not owned. An invalid path on either side throws instead of returning false.
        /// </summary>
        public static bool OwnsFragment(Array itemPath, Array fragmentPath)
        {
            long[] item = ExactPath(itemPath);
            long[] fragment = ExactPath(fragmentPath);
            return item.SequenceEqual(fragment);
        }

        private static long[] ExactPath(Array path)
        {
            if (path == null || path.Rank != 1 || path.Length == 0 || path.Length > 1024)
                throw new InvalidDataException("A geometry fragment has no verifiable owner in the selected model.");
            long[] result = new long[path.Length];
            for (int i = 0; i < result.Length; i++)
            {
                // Indexing from the lower bound also handles arrays that do not start at zero.
                object value = path.GetValue(path.GetLowerBound(0) + i);
                // ulong, floating-point and other types throw, so Convert never rounds a value.
                if (!(value is int) && !(value is uint) && !(value is short) && !(value is ushort) && !(value is byte) && !(value is sbyte) && !(value is long))
                    throw new InvalidDataException("A geometry fragment has an unsupported owner path.");
                result[i] = Convert.ToInt64(value);
                // A uint or long above int.MaxValue is refused rather than wrapped.
                if (result[i] < 0 || result[i] > int.MaxValue)
                    throw new InvalidDataException("A geometry fragment has an invalid owner path.");
            }
            return result;
        }

        public static void RequireTransform(double[] matrix)
        {
            if (matrix == null || matrix.Length != 16 || matrix.Any(value => double.IsNaN(value) || double.IsInfinity(value)))
                throw new InvalidDataException("A selected item has no reliable model transform. Its geometry was not accepted.");
        }

        /// <summary>
        /// Convention 0 keeps the translation at indices 12 to 14 and the projection terms at 3, 7
        /// and 11; convention 1 swaps them. The projection terms must be zero, element 15 must be
        /// 1, and the translation must equal tx, ty, tz within SameScalar.
        /// </summary>
        public static void RequireAffineTransform(double[] matrix, int convention, bool nativeAffine, double tx, double ty, double tz)
        {
            RequireTransform(matrix);
            if (!nativeAffine || (convention != 0 && convention != 1))
                throw new InvalidDataException("A selected item has an unsupported non-affine model transform.");
            int projectionX = convention == 0 ? 3 : 12;
            int projectionY = convention == 0 ? 7 : 13;
            int projectionZ = convention == 0 ? 11 : 14;
            int translationX = convention == 0 ? 12 : 3;
            int translationY = convention == 0 ? 13 : 7;
            int translationZ = convention == 0 ? 14 : 11;
            if (Math.Abs(matrix[projectionX]) > 1e-12 || Math.Abs(matrix[projectionY]) > 1e-12 || Math.Abs(matrix[projectionZ]) > 1e-12 || Math.Abs(matrix[15] - 1.0) > 1e-12
                || !SameScalar(matrix[translationX], tx) || !SameScalar(matrix[translationY], ty) || !SameScalar(matrix[translationZ], tz))
                throw new InvalidDataException("A selected item's matrix does not agree with its native model transform.");
            // Largest absolute entry of the 3x3 linear part at indices 0-2, 4-6 and 8-10.
            double largest = new[] { 0, 1, 2, 4, 5, 6, 8, 9, 10 }.Max(index => Math.Abs(matrix[index]));
            if (largest == 0.0)
                throw new InvalidDataException("A selected item has a degenerate model transform.");
            // Normalise the linear part before the determinant so small scales are not mistaken for degeneracy.
            double a00 = matrix[0] / largest;
            double a01 = matrix[1] / largest;
            double a02 = matrix[2] / largest;
            double a10 = matrix[4] / largest;
            double a11 = matrix[5] / largest;
            double a12 = matrix[6] / largest;
            double a20 = matrix[8] / largest;
            double a21 = matrix[9] / largest;
            double a22 = matrix[10] / largest;
            // Example: a uniform scale of 1e-6 gives a raw determinant of 1e-18, below the limit.
            // After dividing by 1e-6 the entries are 1 and the determinant is 1, so the matrix
            // passes.
            double determinant = a00 * (a11 * a22 - a12 * a21) - a01 * (a10 * a22 - a12 * a20) + a02 * (a10 * a21 - a11 * a20);
            if (Math.Abs(determinant) <= 1e-15)
                throw new InvalidDataException("A selected item has a degenerate model transform.");
        }

        private static bool SameScalar(double a, double b)
        {
            // The tolerance is 1e-12 relative to the larger magnitude, and never below 1e-12; near
            // 1e6 a difference of up to 1e-6 passes. A non-finite expected value never matches.
            return !double.IsNaN(b) && !double.IsInfinity(b) && Math.Abs(a - b) <= 1e-12 * Math.Max(1.0, Math.Max(Math.Abs(a), Math.Abs(b)));
        }

        /// <summary>
        /// The translation probe must be a pure move by (17, -29, 43). The rotation probe must send
        /// X to +Y and Y to -X with Z unchanged, a quarter turn about Z. Each layout is tried and
        /// its exceptions are swallowed; none or both matching throws.
        /// </summary>
        public static int ResolveMatrixConvention(double[] translation, double[] rotation)
        {
            RequireTransform(translation);
            RequireTransform(rotation);
            int resolved = -1;
            int matches = 0;
            for (int convention = 0; convention <= 1; convention++)
            {
                try
                {
                    RequireAffineTransform(translation, convention, true, 17.0, -29.0, 43.0);
                    RequireAffineTransform(rotation, convention, true, 0.0, 0.0, 0.0);
                    double xx = rotation[0];
                    // Off-diagonal terms sit at mirrored indices in the two layouts, so their
                    // signs, together with where the translation sits, separate the layouts.
                    double xy = rotation[convention == 0 ? 1 : 4];
                    double xz = rotation[convention == 0 ? 2 : 8];
                    double yx = rotation[convention == 0 ? 4 : 1];
                    double yy = rotation[5];
                    double yz = rotation[convention == 0 ? 6 : 9];
                    if (!SameScalar(xx, 0.0) || !SameScalar(xy, 1.0) || !SameScalar(xz, 0.0) || !SameScalar(yx, -1.0) || !SameScalar(yy, 0.0) || !SameScalar(yz, 0.0) || !SameScalar(rotation[10], 1.0))
                        continue;
                    resolved = convention;
                    matches++;
                }
                catch (InvalidDataException)
                {
                    // This layout does not fit the probes.
                }
            }
            if (matches != 1)
                throw new InvalidDataException("The native model-transform layout could not be verified with translation and rotation probes.");
            return resolved;
        }

        public static void RequireEnclosedBounds(double[] mesh, double[] geometry)
        {
            RequireOrderedBounds(mesh);
            RequireOrderedBounds(geometry);
            // The mesh is built independently from the model geometry's bounds.
            // A tiny floating-point tolerance is appropriate for unit conversion;
            // a transformed face outside the bounds is not.
            for (int a = 0; a < 3; a++)
            {
                double size = geometry[a + 3] - geometry[a];
                double scale = Math.Max(Math.Abs(geometry[a]), Math.Abs(geometry[a + 3]));
                // The tolerance is the largest of 1e-6, 1e-7 of the axis width and 1e-12 of its
                // largest coordinate. Example: an axis from 0 to 100 gives max(1e-6, 1e-5, 1e-10)
                // = 1e-5, so a mesh reaching 100.000005 passes and 100.0001 throws.
                double tolerance = Math.Max(0.000001, Math.Max(size * 0.0000001, scale * 0.000000000001));
                if (mesh[a] < geometry[a] - tolerance || mesh[a + 3] > geometry[a + 3] + tolerance)
                    throw new InvalidDataException("A selected item's transformed triangles fall outside its own geometry bounds. No geometry was accepted; check the preparation log.");
            }
        }

        private static void RequireOrderedBounds(double[] bounds)
        {
            if (bounds == null || bounds.Length != 6 || bounds.Any(value => double.IsNaN(value) || double.IsInfinity(value)) || bounds[0] > bounds[3] || bounds[1] > bounds[4] || bounds[2] > bounds[5])
                throw new InvalidDataException("A selected item has missing or invalid geometry bounds. Its geometry was not accepted.");
            // Reject valid-looking finite bounds whose width would overflow to infinity.
            for (int a = 0; a < 3; a++)
            {
                // Example: a minimum of -1e308 and a maximum of 1e308 are both finite, but their
                // difference is infinite.
                if (double.IsInfinity(bounds[a + 3] - bounds[a]))
                    throw new InvalidDataException("A selected item has overflowing geometry bounds. Its geometry was not accepted.");
            }
        }

        public static void RequireCoordinates(double x, double y, double z)
        {
            if (!FiniteFloat(x) || !FiniteFloat(y) || !FiniteFloat(z))
                throw new InvalidDataException("A selected item has invalid geometry coordinates. Its geometry was not accepted.");
        }

        private static bool FiniteFloat(double value)
        {
            // A magnitude up to float.MaxValue converts to single precision without becoming
            // infinite.
            return !double.IsNaN(value) && !double.IsInfinity(value) && Math.Abs(value) <= float.MaxValue;
        }

        public static void RequireBounds(bool hasBounds, bool matches)
        {
            // Both flags are computed by the caller; either one false refuses the item.
            if (!hasBounds || !matches)
                throw new InvalidDataException("A selected item's geometry does not match its model location. Nothing was added; check the preparation log.");
        }

        /// <summary>
        /// Returns the factor that turns a length in the named unit into feet; Millimeters gives
        /// 1/304.8, so 609.6 mm becomes 2 feet. Names must match exactly, case included, and a null
        /// name also throws.
        /// </summary>
        public static double UnitsToFeet(string units)
        {
            switch (units)
            {
                case "Feet": return 1.0;
                case "Inches": return 1.0 / 12.0;
                case "Yards": return 3.0;
                case "Miles": return 5280.0;
                case "Meters": return 1.0 / 0.3048;
                case "Centimeters": return 1.0 / 30.48;
                case "Millimeters": return 1.0 / 304.8;
                case "Kilometers": return 1000.0 / 0.3048;
                case "Micrometers": return 0.000001 / 0.3048;
                case "Mils": return 0.001 / 12.0;
                case "Microinches": return 0.000001 / 12.0;
                default:
                    // Never guess: a silently wrong millimetre vs metre interpretation
                    // would still produce a compatible mesh but the wrong model size.
                    throw new InvalidDataException("The selected model uses unsupported units (" + units + "). No feet assumption was made.");
            }
        }
    }
}
