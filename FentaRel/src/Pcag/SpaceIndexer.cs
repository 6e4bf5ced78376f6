/*
 * Builds an index of MEP Spaces from the host document and, when the filter asks for it, from
 * every loaded link, with Rooms used instead for any document where no Space passes the filter.
 * Run calls CollectFrom once per document, and CollectFrom turns each accepted element into a
 * record through BuildRecord. BuildRecord carries each box into host coordinates, inflates it and
 * rates its quality. Run then rebuilds the hierarchy from every record that has an outline.
 * Records and Warnings are only ever appended to.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Architecture;
using Autodesk.Revit.DB.Mechanical;

namespace FentaRel.Pcag
{
    public sealed class SpaceIndexer
    {
        private readonly Document _hostDoc;
        private readonly PcagFilter _filter;

        public PcagBvh Bvh { get; private set; } = new PcagBvh();
        public List<PcagSpaceRecord> Records { get; } = new List<PcagSpaceRecord>();
        public List<string> Warnings { get; } = new List<string>();

        public SpaceIndexer(Document hostDoc, PcagFilter filter)
        {
            _hostDoc = hostDoc ?? throw new ArgumentNullException(nameof(hostDoc));
            // A null filter becomes a default instance, so later reads of _filter need no null
            // checks.
            _filter = filter ?? new PcagFilter();
        }

        public void Run()
        {
            // Host first.
            CollectFrom(_hostDoc, ElementId.InvalidElementId, Transform.Identity);

            if (_filter.IncludeLinks)
            {
                foreach (var li in new FilteredElementCollector(_hostDoc)
                    .OfClass(typeof(RevitLinkInstance)).Cast<RevitLinkInstance>())
                {
                    var linked = li.GetLinkDocument();
                    // An unloaded link has no document, so its instance is skipped without a
                    // warning.
                    if (linked == null) continue;
                    // The link's total transform maps link coordinates into host coordinates, so
                    // every record is stored in host space.
                    Transform t = li.GetTotalTransform() ?? Transform.Identity;
                    CollectFrom(linked, li.Id, t);
                }
            }

            // The hierarchy is rebuilt from all records so far, and unbounded records, which have
            // no Outline, are left out of it.
            Bvh = new PcagBvh();
            foreach (var s in Records)
            {
                if (s.Outline != null) Bvh.Add(s.Outline, s);
            }
            Bvh.Build();
        }

        private void CollectFrom(Document doc, ElementId linkId, Transform t)
        {
            int found = 0;
            foreach (var e in new FilteredElementCollector(doc)
                .OfClass(typeof(SpatialElement)).WhereElementIsNotElementType())
            {
                if (!(e is Space space)) continue;
                if (!FilterAccepts(space)) continue;
                Records.Add(BuildRecord(space, linkId, t));
                found++;
            }
            // found counts only Spaces that passed the filter, so the Room pass also runs when
            // Spaces exist but the phase or level filter rejected all of them.
            if (found == 0)
            {
                Warnings.Add("No Spaces in " + doc.Title + "; falling back to Rooms.");
                foreach (var e in new FilteredElementCollector(doc)
                    .OfClass(typeof(SpatialElement)).WhereElementIsNotElementType())
                {
                    if (!(e is Room r)) continue;
                    if (!FilterAccepts(r)) continue;
                    Records.Add(BuildRecord(r, linkId, t));
                }
            }
        }

        /// <summary>
        /// Both checks are skipped unless the filter sets them. An element with no phase parameter
        /// passes the phase check, while one with a null level fails a non-empty level list.
        /// </summary>
        private bool FilterAccepts(Element e)
        {
            // Phase filter (opt-in).
            if (_filter.PhaseId != null && _filter.PhaseId != ElementId.InvalidElementId)
            {
                var pi = e.get_Parameter(BuiltInParameter.ROOM_PHASE);
                if (pi != null && !SameInHost(_hostDoc, e.Document, pi.AsElementId(), _filter.PhaseId)) return false;
            }
            // Level filter (opt-in).
            if (_filter.LevelIds != null && _filter.LevelIds.Count > 0)
            {
                // With a non-empty level list, the link element's own level ids are compared. For
                // linked models, levels are matched to host levels by name.
                if (e.LevelId == null || !_filter.LevelIds.Any(id => SameInHost(_hostDoc, e.Document, e.LevelId, id))) return false;
            }
            return true;
        }

        private PcagSpaceRecord BuildRecord(Element spatial, ElementId linkId, Transform t)
        {
            var rec = new PcagSpaceRecord
            {
                Key = new PcagElementKey(linkId, spatial.Id, spatial.UniqueId),
                Number = (spatial as SpatialElement)?.Number ?? string.Empty,
                Name = spatial?.Name ?? string.Empty,
                LevelId = spatial.LevelId,
            };

            // Volume — best-effort.
            try
            {
                var vol = spatial.get_Parameter(BuiltInParameter.ROOM_VOLUME);
                // A missing volume parameter or a read that throws both leave Volume at 0.
                rec.Volume = vol != null ? vol.AsDouble() : 0.0;
            }
            catch { rec.Volume = 0.0; }

            // Try closed shell first.
            bool hasMesh;
            // The closed shell is tried first and only works for Spaces. Otherwise the element's
            // own box is used, and hasMesh stays false, which makes the quality "low".
            var bb = TryGetClosedShellBox(spatial, out hasMesh)
                     ?? spatial.get_BoundingBox(null);
            if (bb == null)
            {
                // With no box at all, the record keeps a null Outline and is returned early.
                rec.Quality = "unbounded";
                return rec;
            }

            // Transform to host.
            // All eight corners are transformed and re-sorted per axis, so a rotated box stays
            // enclosed.
            var tgt = new XYZ(double.MaxValue, double.MaxValue, double.MaxValue);
            // The start values are the extreme opposites, so the first transformed corner sets
            // both points.
            var tgt2 = new XYZ(double.MinValue, double.MinValue, double.MinValue);
            AddCorners(bb, t, ref tgt, ref tgt2);

            // Inflate in feet.
            double infl = Math.Max(0, _filter.BboxInflateFeet);
            var infVec = new XYZ(infl, infl, infl);
            rec.Outline = new Outline(tgt - infVec, tgt2 + infVec);
            rec.HasMesh = hasMesh;
            rec.Quality = hasMesh ? "high" : "low";
            return rec;
        }

        private static BoundingBoxXYZ TryGetClosedShellBox(Element spatial, out bool hasMesh)
        {
            hasMesh = false;
            try
            {
                // Rooms and other non-Space elements return null here, which sends BuildRecord to
                // the element's plain box.
                if (!(spatial is Space sp)) return null;
                var gen = sp.ClosedShell;
                if (gen == null) return null;
                // ClosedShell returns a GeometryElement of Solids; take the union bbox.
                XYZ min = new XYZ(double.MaxValue, double.MaxValue, double.MaxValue);
                XYZ max = new XYZ(double.MinValue, double.MinValue, double.MinValue);
                bool any = false;
                foreach (var go in gen)
                {
                    // Only solids with positive volume count, so empty solids in the shell do not
                    // widen the box.
                    if (go is Solid s && s.Volume > 0)
                    {
                        var b = s.GetBoundingBox();
                        if (b == null) continue;
                        // Each solid's box carries its own transform, and applying it here puts
                        // its corners in the element's coordinates.
                        AddCorners(b, b.Transform ?? Transform.Identity, ref min, ref max);
                        any = true;
                    }
                }
                if (!any) return null;
                hasMesh = true;
                return new BoundingBoxXYZ { Min = min, Max = max };
            }
            catch { return null; }
        }

        /// <summary>
        /// Bits 0, 1 and 2 of i pick Max over Min for X, Y and Z. For example, i = 5 (binary 101)
        /// gives (Max.X, Min.Y, Max.Z). min and max are widened in place, so repeated calls build a
        /// union box.
        /// </summary>
        private static void AddCorners(BoundingBoxXYZ b, Transform t, ref XYZ min, ref XYZ max)
        {
            for (int i = 0; i < 8; i++)
            {
                var p = t.OfPoint(new XYZ((i & 1) == 0 ? b.Min.X : b.Max.X,
                                          (i & 2) == 0 ? b.Min.Y : b.Max.Y,
                                          (i & 4) == 0 ? b.Min.Z : b.Max.Z));
                min = new XYZ(Math.Min(min.X, p.X), Math.Min(min.Y, p.Y), Math.Min(min.Z, p.Z));
                max = new XYZ(Math.Max(max.X, p.X), Math.Max(max.Y, p.Y), Math.Max(max.Z, p.Z));
            }
        }

        /// <summary>
        /// True when id, an element of doc, stands for hostId of the host document: the same id
        /// in the host itself, or an element of the same name in a linked document.
        /// </summary>
        internal static bool SameInHost(Document hostDoc, Document doc, ElementId id, ElementId hostId)
        {
            // Within the host, or with no document, ids are compared directly. For a linked
            // element, both ids are resolved and matched only by Name, so any host element with
            // the same name counts, and a missing element on either side gives false.
            if (doc == null || doc.Equals(hostDoc)) return id == hostId;
            var a = doc.GetElement(id);
            var h = hostDoc.GetElement(hostId);
            return a != null && h != null && a.Name == h.Name;
        }
    }
}
