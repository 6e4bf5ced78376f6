using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB;
using FentaRel.Helpers;

namespace FentaRel.Services
{
    public partial class SleeveService
    {
        /// <summary>Passes progress on, with the level band in the detail when one is set.</summary>
        private static void ReportProgress(Action<int, string, string> progress, int percent, string phase, string detail,
            double? minZFt, double? maxZFt)
        {
            if (progress == null) return;
            string band = minZFt.HasValue && maxZFt.HasValue
                ? $" · band {minZFt.Value:0.##}–{maxZFt.Value:0.##} ft"
                : "";
            try { progress(percent, phase, (detail ?? "") + band); }
            catch { /* progress never stops placement */ }
        }

        /// <summary>Whether two boxes overlap once grown by pad on every side; false when either is missing.</summary>
        private static bool BoxesOverlap(BoundingBoxXYZ a, BoundingBoxXYZ b, double pad)
        {
            if (a == null || b == null) return false;
            return a.Min.X - pad <= b.Max.X && a.Max.X + pad >= b.Min.X
                && a.Min.Y - pad <= b.Max.Y && a.Max.Y + pad >= b.Min.Y
                && a.Min.Z - pad <= b.Max.Z && a.Max.Z + pad >= b.Min.Z;
        }

        /// <summary>The box around all the given boxes; null when there is none.</summary>
        private static BoundingBoxXYZ UnionBBoxes(IEnumerable<BoundingBoxXYZ> boxes)
        {
            BoundingBoxXYZ union = null;
            foreach (var b in boxes ?? Enumerable.Empty<BoundingBoxXYZ>())
            {
                if (b == null) continue;
                if (union == null) { union = new BoundingBoxXYZ { Min = b.Min, Max = b.Max }; continue; }
                union.Min = new XYZ(Math.Min(union.Min.X, b.Min.X), Math.Min(union.Min.Y, b.Min.Y), Math.Min(union.Min.Z, b.Min.Z));
                union.Max = new XYZ(Math.Max(union.Max.X, b.Max.X), Math.Max(union.Max.Y, b.Max.Y), Math.Max(union.Max.Z, b.Max.Z));
            }
            return union;
        }

        /// <summary>An element's box in host coordinates (a linked element's box taken through its link transform).</summary>
        private static BoundingBoxXYZ ComputeWorldBBox(Element element, Transform transform)
        {
            BoundingBoxXYZ box = null;
            try { box = element?.get_BoundingBox(null); } catch { }
            if (box == null) return null;
            return transform == null || transform.IsIdentity ? box : BBoxUtils.TransformBBox(box, transform);
        }

        /// <summary>Two points that are the same within 1/256 inch.</summary>
        private static bool ApproxEqual(XYZ a, XYZ b) => a != null && b != null && a.DistanceTo(b) < 1.0 / 3072.0;

        private static double Dist(double[] a, double[] b)
        {
            double dx = a[0] - b[0], dy = a[1] - b[1], dz = a[2] - b[2];
            return Math.Sqrt(dx * dx + dy * dy + dz * dz);
        }

        /// <summary>A text parameter of the element by name (FF_ names also under their old names); "" when it has none.</summary>
        private static string GetTextParam(Element e, string name)
        {
            try { return FFParamCompat.GetFF(e, name)?.AsString() ?? ""; }
            catch { return ""; }
        }
    }
}
