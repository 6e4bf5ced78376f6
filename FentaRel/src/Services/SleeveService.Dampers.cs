using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB;

namespace FentaRel.Services
{
    public partial class SleeveService
    {
        /// <summary>The pieces of a damper's text joined with " | ", empty pieces left out.</summary>
        private static string JoinCorpus(IEnumerable<string> pieces) =>
            string.Join(" | ", pieces.Where(s => !string.IsNullOrEmpty(s)));

        /// <summary>The design model's fire and smoke dampers: duct accessories that read as a damper.</summary>
        internal static IEnumerable<Element> CollectDesignDampers(Document doc)
        {
            if (doc == null) return new List<Element>();
            return new FilteredElementCollector(doc).OfClass(typeof(FamilyInstance))
                .OfCategory(BuiltInCategory.OST_DuctAccessory).WhereElementIsNotElementType()
                .Where(IsFireSmokeDamper).ToList();
        }

        /// <summary>The MEP elements with the design dampers added, each element once.</summary>
        private static IList<Element> WithDesignDampers(Document doc, IList<Element> meps)
        {
            var all = new List<Element>(meps ?? new List<Element>());
            var ids = new HashSet<ElementId>(all.Where(e => e != null).Select(e => e.Id));
            foreach (Element d in CollectDesignDampers(doc))
                if (ids.Add(d.Id)) all.Add(d);
            return all;
        }

        /// <summary>Whether the damper stands in the height band of this run (no band: always).</summary>
        private static bool DamperMadeReal(Element mep, double? minZFt, double? maxZFt)
        {
            BoundingBoxXYZ bb = null;
            try { bb = mep?.get_BoundingBox(null); } catch { }
            if (bb == null) return false;
            double z = (bb.Min.Z + bb.Max.Z) * 0.5;
            return (!minZFt.HasValue || z >= minZFt.Value - 0.5) && (!maxZFt.HasValue || z <= maxZFt.Value + 0.5);
        }

        /// <summary>Marks a damper sleeve family placed with no wall: its owner, kind and VERIFY WALL tag.</summary>
        private static void StampNoWallDamperFamily(Element sleeve, Element mep, double diameter, string verifyNote)
        {
            if (sleeve == null) return;
            try
            {
                Parameter comments = sleeve.get_Parameter(BuiltInParameter.ALL_MODEL_INSTANCE_COMMENTS);
                if (comments != null && !comments.IsReadOnly && comments.StorageType == StorageType.String)
                    comments.Set(SleeveCommentsTag + mep?.UniqueId + "|Kind:wall");
            }
            catch { }
            SetTextParam(sleeve, "FF_TagText",
                $"{diameter * 12.0:0.##}\"\n" + (verifyNote ?? "VERIFY WALL — no wall within 50 ft"));
        }

        /// <summary>Logs how one damper of the wall pass ended.</summary>
        private static void LogDamperDone(Element mep, Element sleeve, string mode, WallEntry nearestWall, double nearestDist,
            XYZ center, double frameOffsetZ, string midplaneNote)
        {
            DiagLog($"DAMPER {(sleeve != null ? "PLACED" : "NOT PLACED")}: mep={mep?.Id} mode={mode} sleeve={sleeve?.Id} " +
                    $"wall={(nearestWall != null ? WallRef(nearestWall) : "none")} dist={nearestDist:0.##} ft " +
                    $"at=({center?.X:0.##}, {center?.Y:0.##}, {center?.Z:0.##}) frameOffsetZ={frameOffsetZ:0.###} midplane={midplaneNote}");
        }
    }
}
