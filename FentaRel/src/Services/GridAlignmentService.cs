using System;
using System.Collections.Generic;
using System.Linq;

namespace FentaRel.Services
{
    /// <summary>
    /// 2D rigid transform that maps a set of paired grid endpoints
    /// from a NJCAD/DXF coordinate frame to the host Revit model frame.
    /// Used to align a NJCAD drawing onto a host project that was designed
    /// in its own coordinates (Pattern B design handoff).
    ///
    /// Solves the rotation + translation that best fits N paired grids
    /// (least-squares). Reports residual error so the caller can decide
    /// whether the alignment is acceptable.
    ///
    /// All in feet (Revit's internal unit). DXF is assumed to already be
    /// converted to feet at this point — the caller decides whether to
    /// apply a unit factor first.
    /// </summary>
    public class GridAlignmentService
    {
        /// <summary>Paired grid: name + (DXF x, DXF y) + (Revit x, Revit y). All in feet.</summary>
        public class Pair
        {
            public string Name;
            public double Dxf_X;
            public double Dxf_Y;
            public double Rvt_X;
            public double Rvt_Y;
        }

        public class Transform2D
        {
            /// <summary>Rotation in radians. Positive is CCW in standard 2D math.</summary>
            public double AngleRad;
            /// <summary>Post-rotation translation added to x'.</summary>
            public double TranslateX;
            /// <summary>Post-rotation translation added to y'.</summary>
            public double TranslateY;
            /// <summary>Number of Pair samples used to fit (for diagnostics).</summary>
            public int SamplePairCount;
            /// <summary>
            /// Maximum residual distance (same units as input — feet) between
            /// any Pair's DXF point after applying the transform and its paired
            /// Revit point. Lower is better; > ~2" usually means the two
            /// drawings aren't actually the same project.
            /// </summary>
            public double MaxResidualInch;
            /// <summary>Mean residual distance across all pairs.</summary>
            public double MeanResidualInch;
            /// <summary>Status message when the solver had insufficient data.</summary>
            public string Note;

            /// <summary>Rotation in degrees.</summary>
            public double AngleDeg => AngleRad * 180.0 / Math.PI;

            /// <summary>
            /// Apply the transform to a DXF-frame point and return the
            /// Revit-frame result. Useful for verification.
            /// </summary>
            public (double x, double y) Apply(double x, double y)
            {
                double cs = Math.Cos(AngleRad);
                double sn = Math.Sin(AngleRad);
                // Standard counter-clockwise rotation of (x, y) followed by the shift. Example:
                // angle 90 degrees maps (1, 0) to (0, 1) before translation.
                return (x * cs - y * sn + TranslateX,
                        x * sn + y * cs + TranslateY);
            }
        }

        /// <summary>
        /// Solve the rigid 2D transform (rotation + translation, no scale)
        /// that minimizes squared distance between Pair.Dxf points and
        /// Pair.Rvt points.
        ///
        /// Algorithm: classic 2D Procrustes / Umeyama without scale.
        ///   1. Compute centroids of the two point clouds.
        ///   2. Cross-product / dot-product of centered coordinates → angle.
        ///   3. Translation = Revit centroid - rotated DXF centroid.
        /// </summary>
        public Transform2D Solve(List<Pair> pairs)
        {
            var t = new Transform2D();
            // Fewer than two pairs leave rotation undetermined, so the transform comes back as
            // identity with only Note set and SamplePairCount left at 0.
            if (pairs == null || pairs.Count < 2)
            {
                t.Note = "Need at least 2 paired grids to solve transform.";
                return t;
            }

            // Centering both point sets first removes translation from the angle fit, so the angle
            // depends only on relative grid positions.
            double dxfMx = pairs.Average(p => p.Dxf_X);
            double dxfMy = pairs.Average(p => p.Dxf_Y);
            double rvtMx = pairs.Average(p => p.Rvt_X);
            double rvtMy = pairs.Average(p => p.Rvt_Y);

            double num = 0, den = 0;
            foreach (var p in pairs)
            {
                double ax = p.Dxf_X - dxfMx;
                double ay = p.Dxf_Y - dxfMy;
                double bx = p.Rvt_X - rvtMx;
                double by = p.Rvt_Y - rvtMy;
                num += ax * bx + ay * by;        // dot product (cosine component)
                den += ax * by - ay * bx;        // 2D cross product (sine component)
            }
            // Atan2 of the summed cross and dot products gives the least-squares rotation in the
            // full range -pi..pi. If all DXF points coincide, both sums are zero and Atan2(0, 0)
            // yields an angle of 0.
            t.AngleRad = Math.Atan2(den, num);

            double cs = Math.Cos(t.AngleRad);
            double sn = Math.Sin(t.AngleRad);
            // Translation maps the rotated DXF centroid onto the Revit centroid. Example: with
            // angle 0 and centroids (10, 5) and (110, 25), the shift is (100, 20).
            t.TranslateX = rvtMx - (dxfMx * cs - dxfMy * sn);
            t.TranslateY = rvtMy - (dxfMx * sn + dxfMy * cs);
            t.SamplePairCount = pairs.Count;

            // Residuals
            double maxRes = 0, sumRes = 0;
            foreach (var p in pairs)
            {
                // Residuals are measured with the fitted transform on the same pairs used to fit
                // it, so two pairs with equal spacing give zero residual even if grid names were
                // mismatched.
                var (tx, ty) = t.Apply(p.Dxf_X, p.Dxf_Y);
                double dx = p.Rvt_X - tx;
                double dy = p.Rvt_Y - ty;
                double r = Math.Sqrt(dx * dx + dy * dy);
                if (r > maxRes) maxRes = r;
                sumRes += r;
            }
            // The value is a distance in the input units (feet under this class's convention), not
            // inches, despite the property name.
            t.MaxResidualInch = maxRes;             // (units are whatever caller used; keep name)
            t.MeanResidualInch = sumRes / pairs.Count;
            return t;
        }
    }
}
