/*
 * Gathers the walls and floors that sleeves may cut, from the active model and from loaded links,
 * into WallEntry and FloorEntry records whose boxes are in host coordinates. Each collector walks
 * the host model first, then every link instance that has a loaded document, passing the link's
 * total transform so AddWall and AddFloor can map boxes through ComputeWorldBBox. Both use InBand,
 * so a given height band drops hosts lying wholly above or below it.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB;

namespace FentaRel.Services
{
    public partial class SleeveService
    {
        /// <summary>
        /// The walls of the model and, as the linked-wall settings allow, of loaded links, with
        /// their boxes in host coordinates; only those reaching into the level band when one is given.
        /// </summary>
        private List<WallEntry> CollectAllWalls(double? minZFt = null, double? maxZFt = null)
        {
            var entries = new List<WallEntry>();
            foreach (Wall wall in new FilteredElementCollector(_doc).OfClass(typeof(Wall)).Cast<Wall>())
                AddWall(entries, wall, null, minZFt, maxZFt);

            // EffectiveLinkScope returns "none" to skip links, "" to take every loaded link, or a
            // title that must match the linked document's title ignoring case.
            string scope = EffectiveLinkScope(_settings?.LinkedWallScope);
            if (!scope.Equals("none", StringComparison.OrdinalIgnoreCase))
            {
                foreach (var link in new FilteredElementCollector(_doc).OfClass(typeof(RevitLinkInstance)).Cast<RevitLinkInstance>())
                {
                    Document linked = null;
                    // An unloaded link gives no document or throws here; either way that link is
                    // skipped.
                    try { linked = link.GetLinkDocument(); } catch { }
                    if (linked == null) continue;
                    if (scope.Length > 0 && !scope.Equals(linked.Title, StringComparison.OrdinalIgnoreCase)) continue;
                    // The total transform maps link coordinates into host coordinates; a non-null
                    // transform is also what marks the entry as linked.
                    Transform transform = link.GetTotalTransform();
                    foreach (Wall wall in new FilteredElementCollector(linked).OfClass(typeof(Wall)).Cast<Wall>())
                        AddWall(entries, wall, transform, minZFt, maxZFt);
                }
            }
            return entries;
        }

        private static void AddWall(List<WallEntry> entries, Wall wall, Transform transform, double? minZFt, double? maxZFt)
        {
            var box = ComputeWorldBBox(wall, transform);
            if (box == null || !InBand(box, minZFt, maxZFt)) return;
            // A wall whose width cannot be read keeps thickness 0.
            double thickness = 0.0;
            try { thickness = wall.Width; } catch { }
            entries.Add(new WallEntry
            {
                Wall = wall,
                IsLinked = transform != null,
                LinkTransform = transform,
                Thickness = thickness,
                WorldBBox = box
            });
        }

        /// <summary>
        /// The floors of the model and, when asked, of loaded links, with their top, bottom and box
        /// in host coordinates; only those reaching into the level band when one is given.
        /// </summary>
        private List<FloorEntry> CollectAllFloors(bool includeLinked, double? minZFt = null, double? maxZFt = null)
        {
            var entries = new List<FloorEntry>();
            foreach (Floor floor in new FilteredElementCollector(_doc).OfClass(typeof(Floor)).Cast<Floor>())
                AddFloor(entries, floor, null, null, minZFt, maxZFt);
            // Linked floors follow only the caller's flag, unlike walls, which follow the
            // linked-wall settings.
            if (!includeLinked) return entries;
            foreach (var link in new FilteredElementCollector(_doc).OfClass(typeof(RevitLinkInstance)).Cast<RevitLinkInstance>())
            {
                Document linked = null;
                try { linked = link.GetLinkDocument(); } catch { }
                if (linked == null) continue;
                Transform transform = link.GetTotalTransform();
                foreach (Floor floor in new FilteredElementCollector(linked).OfClass(typeof(Floor)).Cast<Floor>())
                    AddFloor(entries, floor, link, transform, minZFt, maxZFt);
            }
            return entries;
        }

        private static void AddFloor(List<FloorEntry> entries, Floor floor, RevitLinkInstance link, Transform transform,
            double? minZFt, double? maxZFt)
        {
            var box = ComputeWorldBBox(floor, transform);
            if (box == null || !InBand(box, minZFt, maxZFt)) return;
            // Box height is the fallback; the thickness parameter replaces it only when set and
            // positive, so a 1.2 ft box with a 0.5 ft parameter gives 0.5.
            double thickness = box.Max.Z - box.Min.Z;
            try
            {
                var p = floor.get_Parameter(BuiltInParameter.FLOOR_ATTR_THICKNESS_PARAM);
                if (p != null && p.HasValue && p.AsDouble() > 0) thickness = p.AsDouble();
            }
            catch { }
            // TopZ and BottomZ come from the host-coordinate box, not from the thickness, so a
            // sloped floor spans its whole box height.
            entries.Add(new FloorEntry
            {
                Floor = floor,
                LevelId = floor.LevelId,
                IsLinked = transform != null,
                LinkTransform = transform,
                LinkInstance = link,
                Thickness = thickness,
                TopZ = box.Max.Z,
                BottomZ = box.Min.Z,
                WorldBBox = box
            });
        }

        // A box reaches into the band [minZ, maxZ]; an open end of the band does not limit.
        private static bool InBand(BoundingBoxXYZ box, double? minZFt, double? maxZFt)
        {
            // With a band of 10–20 ft, a box spanning 18–25 ft is kept and one at 21–30 ft is
            // dropped; touching an end of the band counts as inside.
            return (!minZFt.HasValue || box.Max.Z >= minZFt.Value) && (!maxZFt.HasValue || box.Min.Z <= maxZFt.Value);
        }
    }
}
