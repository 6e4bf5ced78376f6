using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB;

namespace FentaRel.Services
{
    /// Recomputes hanger rod LENGTHS so each rod tip meets the floor/roof it hangs
    /// from (minus a clearance), bounded by global min/max.
    public class RodExtensionService
    {
        private readonly Document _doc;

        // Structural ceilings/floors the upward ray can hit.
        static readonly BuiltInCategory[] StructuralCats =
        {
            BuiltInCategory.OST_Floors, BuiltInCategory.OST_Roofs,
            BuiltInCategory.OST_StructuralFraming, BuiltInCategory.OST_StructuralColumns,
            BuiltInCategory.OST_GenericModel, BuiltInCategory.OST_Walls
        };

        public RodExtensionService(Document doc) { _doc = doc; }

        /// Returns one update result per hanger considered. Min/max are in decimal FEET
        /// (caller converts from inches); clearanceInches is in inches.
        public IList<RodUpdate> RecalculateAll(double minFeet, double maxFeet,
                                               double clearanceInches)
        {
            // With no usable non-template 3D view, the ray cast has nothing to run in, and an
            // empty list is returned with no hanger touched.
            View3D view = FindView3D();
            var results = new List<RodUpdate>();
            if (view == null) return results;

            // The clearance is converted to feet to match the model's internal length unit; for
            // example 2 inches becomes about 0.1667 ft.
            double clearance = clearanceInches / 12.0;

            var cats = StructuralCats.Select(c => new ElementId(c)).ToList();
            var ri = new ReferenceIntersector(new ElementMulticategoryFilter(cats),
                                              FindReferenceTarget.Element, view)
            { FindReferencesInRevitLinks = true };

            foreach (var hanger in CollectHangers())
            {
                var upd = new RodUpdate { HangerId = hanger.Id, Status = "Skipped" };
                var lp = hanger.Location as LocationPoint;
                if (lp == null) { results.Add(upd); continue; }

                // Rod length may be stored as "Rod Length", "Length" or "Height"
                // depending on the family.
                Parameter rodLen = FFParamCompat.GetFF(hanger, "Rod Length")
                               ?? FFParamCompat.GetFF(hanger, "Length")
                               ?? FFParamCompat.GetFF(hanger, "Height");
                if (rodLen == null || rodLen.IsReadOnly || rodLen.StorageType != StorageType.Double)
                {
                    upd.Status = "No Rod Param"; results.Add(upd); continue;
                }
                upd.OldLength = rodLen.AsDouble();

                ReferenceWithContext hit = null;
                try
                {
                    // The ray is cast straight up from the hanger's insertion point, and the
                    // nearest hit that is not the hanger itself is taken as the structure above.
                    var own = new HashSet<ElementId>(hanger.GetSubComponentIds()) { hanger.Id };
                    hit = ri.Find(lp.Point, XYZ.BasisZ)
                            .Where(r => !own.Contains(r.GetReference().ElementId))
                            .OrderBy(r => r.Proximity)
                            .FirstOrDefault();
                }
                catch { /* treat a failed ray cast as no hit */ }

                if (hit == null) { upd.Status = "No Structure"; results.Add(upd); continue; }

                var structPt = hit.GetReference().GlobalPoint;
                // Example: structure at Z=12, hanger at Z=10, clearance 0.1667 gives 1.8333 ft.
                // The result is then clamped to the [minFeet, maxFeet] range.
                double rawLength = structPt.Z - lp.Point.Z - clearance;
                double newLen = System.Math.Max(minFeet, System.Math.Min(rawLength, maxFeet));

                // The threshold is 1/768 ft, which is 1/64 inch. Smaller differences are left
                // alone to avoid pointless parameter writes.
                if (System.Math.Abs(newLen - upd.OldLength) < 1.0 / 64.0 / 12.0) // < 1/64 inch
                {
                    upd.NewLength = upd.OldLength; upd.Status = "Unchanged";
                }
                else
                {
                    // Set changes the model, so this method must be called inside an open
                    // transaction.
                    rodLen.Set(newLen);
                    upd.NewLength = newLen; upd.Status = "Updated";
                }
                results.Add(upd);
            }
            return results;
        }

        // ───────────────────────────── collection ─────────────────────────────

        private IList<FamilyInstance> CollectHangers()
        {
            // Match by family name containing a hanger/support keyword
            return new FilteredElementCollector(_doc)
                .OfClass(typeof(FamilyInstance))
                .Cast<FamilyInstance>()
                .Where(fi =>
                {
                    var name = fi.Symbol?.Family?.Name?.ToLowerInvariant() ?? "";
                    // The keywords are broad; "rod" and "support" can catch families that are not
                    // hangers, and those are reported as No Rod Param or Skipped.
                    return name.Contains("hanger") || name.Contains("support")
                        || name.Contains("trapeze") || name.Contains("clevis")
                        || name.Contains("rod") || name.Contains("strut");
                })
                .ToList();
        }

        private View3D FindView3D()
        {
            return new FilteredElementCollector(_doc)
                .OfClass(typeof(View3D))
                .Cast<View3D>()
                .FirstOrDefault(v => !v.IsTemplate && v.ViewTemplateId == ElementId.InvalidElementId);
        }

        // ─────────────────────────── types ───────────────────────────

        public class RodUpdate
        {
            public ElementId HangerId { get; set; }
            public double OldLength { get; set; }
            public double NewLength { get; set; }
            public string Status { get; set; }
        }
    }
}
