/*
 * Gathers what a view needs to draw one electrical panel's circuits: the panel's position and
 * level, each circuit's parsed intent and target count, the matched rooms with outlines, and the
 * resolved elements placed in rooms. Load drives everything. It builds a case-insensitive
 * room-number map over host and linked rooms, and runs each circuit's serving text through
 * ServingTextParser for room numbers and through ServingResolver for element ids. It merges both
 * results into ordered lists without duplicates. Those lists then feed the room outline pass and
 * the fixture pass, which uses per-link inverse transforms to test host points against linked
 * rooms. Most failures while reading Revit data are swallowed and show up as null outlines, empty
 * strings or skipped elements; only a missing panel yields a view with Error set and Ok false.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Architecture;
using Autodesk.Revit.DB.Electrical;

namespace FentaRel.Services.Electrical
{
    public class CircuitBuilderService
    {
        /// <summary>
        /// BoundaryXY holds host-model X,Y pairs from the room's first boundary loop, or null when
        /// no boundary could be read.
        /// </summary>
        public class RoomGeom { public long Id { get; set; } public string Number { get; set; } public string Name { get; set; } public string DocOrigin { get; set; } public double[][] BoundaryXY { get; set; } public double Area { get; set; } }
        public class FixtureGeom { public long Id { get; set; } public string Name { get; set; } public string Category { get; set; } public double X { get; set; } public double Y { get; set; } public double Z { get; set; } public string Room { get; set; } }
        /// <summary>
        /// Rooms lists only those room numbers from the serving text that matched at least one
        /// room. Targets counts this circuit's resolved ids before ids shared with other circuits
        /// are merged.
        /// </summary>
        public class CircuitView { public int Number { get; set; } public string Serving { get; set; } public string Intent { get; set; } public string Mark { get; set; } public int Targets { get; set; } public List<string> Rooms { get; set; } = new List<string>(); }
        public class PanelView
        {
            /// <summary>
            /// Ok becomes true only when Load runs to its end; for an unknown panel only Error is
            /// filled.
            /// </summary>
            public bool Ok { get; set; } public long PanelId { get; set; } public string PanelName { get; set; } public double X { get; set; } public double Y { get; set; } public double Z { get; set; } public string Level { get; set; } public string Error { get; set; }
            public List<RoomGeom> Rooms { get; set; } = new List<RoomGeom>(); public List<FixtureGeom> Fixtures { get; set; } = new List<FixtureGeom>(); public List<CircuitView> Circuits { get; set; } = new List<CircuitView>();
        }

        private readonly Document _doc;
        public CircuitBuilderService(Document doc) { _doc = doc; }

        /// <summary>
        /// The panel by name, each typed circuit with its parsed intent, the rooms it names and how
        /// many elements its serving text resolves to, those rooms (host and linked, outlines in host
        /// coordinates) and the resolved elements with the named room each stands in.
        /// </summary>
        public PanelView Load(string panelName, IList<(int Number, string Serving)> circuits)
        {
            var view = new PanelView();
            var panel = FindPanelByName(panelName);
            if (panel == null) { view.Error = "Panel '" + panelName + "' was not found."; return view; }
            view.PanelId = panel.Id.Value;
            // Falls back to the requested name when the parameter or its string value is null.
            view.PanelName = panel.get_Parameter(BuiltInParameter.RBS_ELEC_PANEL_NAME)?.AsString() ?? panelName;
            var at = Point(panel);
            // Point returns null for an element with neither a location point nor a bounding box,
            // leaving X, Y and Z at zero.
            if (at != null) { view.X = at.X; view.Y = at.Y; view.Z = at.Z; }
            // Empty when LevelId does not resolve to a Level.
            view.Level = (_doc.GetElement(panel.LevelId) as Level)?.Name ?? "";

            var roomMap = BuildRoomMap();
            var parser = new ServingTextParser();
            var resolver = new ServingResolver(_doc);
            // Keeps each matched (room, link) pair once, in first-seen order across circuits; a
            // null link marks a host room. This order decides which room a fixture gets when rooms
            // overlap.
            var named = new List<(Room, Autodesk.Revit.DB.RevitLinkInstance)>();
            var targetIds = new List<long>();
            // A null circuit list is treated as empty, giving a panel view with no circuits.
            foreach (var (number, serving) in circuits ?? new List<(int Number, string Serving)>())
            {
                var intent = parser.Parse(serving);
                var hit = resolver.Resolve(serving);
                var circuit = new CircuitView { Number = number, Serving = serving, Intent = intent.Type.ToString(), Mark = intent.Mark ?? "", Targets = hit.ElementIds.Count };
                // A room number repeated in one serving text is handled once. A number with no
                // room is left out of circuit.Rooms, and a number shared by several rooms, such as
                // host 101 and linked 101, adds all of them.
                foreach (var roomNumber in intent.RoomNumbers.Distinct(StringComparer.OrdinalIgnoreCase))
                {
                    if (!roomMap.TryGetValue(roomNumber, out var rooms)) continue;
                    circuit.Rooms.Add(roomNumber);
                    foreach (var r in rooms) if (!named.Contains(r)) named.Add(r);
                }
                // Merges ids across circuits so an element fed by two circuits appears once in
                // Fixtures.
                foreach (var id in hit.ElementIds) if (!targetIds.Contains(id)) targetIds.Add(id);
                view.Circuits.Add(circuit);
            }

            foreach (var (room, link) in named)
            {
                // Linked rooms report coordinates in their own model; the link's total transform
                // carries them into host coordinates, while host rooms use identity.
                var toHost = link?.GetTotalTransform() ?? Transform.Identity;
                double[][] outline = null;
                try
                {
                    // Only the first boundary loop is used, and each segment contributes its start
                    // point. An unplaced room gives no loop, and any exception also leaves the
                    // outline null.
                    var loop = room.GetBoundarySegments(new SpatialElementBoundaryOptions())?.FirstOrDefault();
                    if (loop != null)
                        outline = loop.Select(s => toHost.OfPoint(s.GetCurve().GetEndPoint(0))).Select(p => new[] { p.X, p.Y }).ToArray();
                }
                catch { }
                view.Rooms.Add(new RoomGeom
                {
                    Id = room.Id.Value, Number = room.Number, Name = room.Name,
                    DocOrigin = link == null ? "host" : link.GetLinkDocument()?.Title ?? "link",
                    BoundaryXY = outline, Area = room.Area
                });
            }

            // Inverse transforms carry host points back into each link's coordinates, because
            // IsPointInRoom works in the room's own model.
            var inverse = BuildLinkInverseMap();
            foreach (var id in targetIds)
            {
                var e = _doc.GetElement(new ElementId(id));
                var p = e == null ? null : Point(e);
                // Elements that no longer exist or have no usable point are left out of Fixtures.
                if (p == null) continue;
                // The first named room holding the point, tested in the room's own model.
                var inRoom = named.FirstOrDefault(r =>
                {
                    // A linked room with no inverse transform is tested with the untransformed
                    // host point, and an exception counts as outside. When no room matches, the
                    // default tuple gives a null room and Room becomes empty.
                    try { return r.Item1.IsPointInRoom(r.Item2 != null && inverse.TryGetValue(r.Item2, out var t) ? t.OfPoint(p) : p); }
                    catch { return false; }
                }).Item1;
                view.Fixtures.Add(new FixtureGeom
                {
                    Id = id, Name = e.Name, Category = e.Category?.Name ?? "",
                    X = p.X, Y = p.Y, Z = p.Z, Room = inRoom?.Number ?? ""
                });
            }
            view.Ok = true;
            return view;
        }

        // The insertion point, else the middle of the element's box.
        private static XYZ Point(Element e)
        {
            if (e.Location is LocationPoint lp) return lp.Point;
            var box = e.get_BoundingBox(null);
            // A model box from (0,0,0) to (4,2,10) gives (2,1,5); with no box the element has no
            // point.
            return box == null ? null : (box.Min + box.Max) * 0.5;
        }

        private FamilyInstance FindPanelByName(string name)
        {
            // A null or empty name returns null, which Load reports as not found.
            if (string.IsNullOrEmpty(name)) return null;
            var target = name.Trim().ToUpperInvariant();
            // Returns the first instance in collector order whose trimmed panel name equals the
            // trimmed request ignoring case, so " Panel a " matches "PANEL A". Instances that
            // throw while being read are skipped.
            foreach (var fi in new FilteredElementCollector(_doc).OfCategory(BuiltInCategory.OST_ElectricalEquipment).WhereElementIsNotElementType().Cast<FamilyInstance>())
            {
                try
                {
                    var p = fi.get_Parameter(BuiltInParameter.RBS_ELEC_PANEL_NAME);
                    if (p == null) continue;
                    var v = p.AsString();
                    if (string.IsNullOrEmpty(v)) continue;
                    if (v.Trim().Equals(target, StringComparison.OrdinalIgnoreCase)) return fi;
                }
                catch { }
            }
            return null;
        }

        private Dictionary<string, List<(Room, Autodesk.Revit.DB.RevitLinkInstance)>> BuildRoomMap()
        {
            var map = new Dictionary<string, List<(Room, Autodesk.Revit.DB.RevitLinkInstance)>>(StringComparer.OrdinalIgnoreCase);
            void Add(Room rm, Autodesk.Revit.DB.RevitLinkInstance li)
            {
                // Rooms without a number can never be named by serving text, so they are not
                // stored.
                if (rm == null || string.IsNullOrEmpty(rm.Number)) return;
                var k = rm.Number.ToUpperInvariant();
                if (!map.TryGetValue(k, out var l)) { l = new List<(Room, Autodesk.Revit.DB.RevitLinkInstance)>(); map[k] = l; }
                l.Add((rm, li));
            }
            // Host rooms carry a null link. An exception ends the host pass, keeping the rooms
            // added before it.
            try { foreach (var r in new FilteredElementCollector(_doc).OfCategory(BuiltInCategory.OST_Rooms).Cast<Room>()) Add(r, null); } catch { }
            try
            {
                foreach (var li in new FilteredElementCollector(_doc).OfClass(typeof(Autodesk.Revit.DB.RevitLinkInstance)).Cast<Autodesk.Revit.DB.RevitLinkInstance>())
                {
                    var ld = li.GetLinkDocument();
                    // A link whose document is not loaded contributes no rooms.
                    if (ld == null) continue;
                    foreach (var r in new FilteredElementCollector(ld).OfCategory(BuiltInCategory.OST_Rooms).Cast<Room>()) Add(r, li);
                }
            }
            catch { }
            return map;
        }

        private Dictionary<Autodesk.Revit.DB.RevitLinkInstance, Transform> BuildLinkInverseMap()
        {
            var map = new Dictionary<Autodesk.Revit.DB.RevitLinkInstance, Transform>();
            try
            {
                foreach (var li in new FilteredElementCollector(_doc).OfClass(typeof(Autodesk.Revit.DB.RevitLinkInstance)).Cast<Autodesk.Revit.DB.RevitLinkInstance>())
                {
                    var t = li.GetTotalTransform();
                    // A link with a null transform is left out, and Load then tests with the
                    // untransformed point.
                    if (t != null) map[li] = t.Inverse;
                }
            }
            catch { }
            return map;
        }
    }
}
