/*
 * Reads electrical data from a Revit document into plain DTOs and creates panel schedule views.
 * ListPanels and ListFixtures collect instances by category and turn each into a DTO through
 * BuildPanelInfo or BuildFixtureInfo. BuildPanelInfo hands each circuit fed by a panel to
 * BuildCircuitInfo, which reads loose parameters through ReadParamValueString. Almost every
 * property read sits in its own try/catch, so a failure leaves that field at its default rather
 * than aborting the list. The only state is the document given to the constructor;
 * CreatePanelSchedule either finds an existing view or calls a Revit API that creates one.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Electrical;

namespace FentaRel.Services
{
    /// <summary>
    /// Electrical layer access: panels, circuits, fixtures, and panel-schedule view creation.
    /// Returns simple DTOs.
    /// </summary>
    public class ElectricalService
    {
        /// <summary>
        /// Every collector, GetElement lookup and view creation runs against this document, which
        /// is fixed for the life of the service.
        /// </summary>
        private readonly Document _doc;
        public ElectricalService(Document doc) { _doc = doc; }

        // ---- DTOs ------------------------------------------------------------------------
        public class PanelInfo
        {
            /// <summary>
            /// Holds the numeric Value of the element's ElementId, so callers can pass ids around
            /// without Revit types.
            /// </summary>
            public long Id { get; set; }
            public string Name { get; set; }
            public string FamilyName { get; set; }
            public string TypeName { get; set; }
            public string LevelName { get; set; }
            public string AreaName { get; set; }   // room / space name
            public double X { get; set; }
            public double Y { get; set; }
            public double Z { get; set; }
            /// <summary>
            /// Equals Circuits.Count; UsedSlots sums each circuit's SlotsUsed, so a 2-pole and a
            /// 1-pole circuit give CircuitCount 2 and UsedSlots 3.
            /// </summary>
            public int CircuitCount { get; set; }
            public int UsedSlots { get; set; }
            public int TotalSlots { get; set; }   // 0 if unknown
            public string Voltage { get; set; }    // e.g. "240 V" or "120/240 V"
            public List<CircuitInfo> Circuits { get; set; } = new List<CircuitInfo>();
        }

        public class CircuitInfo
        {
            public long Id { get; set; }
            public string Name { get; set; }
            public int SlotsUsed { get; set; }
            public string Load { get; set; }
            /// <summary>
            /// Numeric load in volt-amperes; Load is the same value formatted with no decimals,
            /// e.g. 1499.6 becomes "1500 VA".
            /// </summary>
            public double LoadVA { get; set; }
            public int DeviceCount { get; set; }
            // Wire / conduit info (best-effort, may be empty).
            public string ConduitSize { get; set; }
            public string PhaseSize { get; set; }
            public string NeutralSize { get; set; }
            public string GroundSize { get; set; }
            public string Voltage { get; set; }
            public string Rating { get; set; }   // breaker / OCPD rating (A)
            public string Frame { get; set; }    // breaker frame size (A)
            public string LoadName { get; set; }
            /// <summary>
            /// Ids of the elements on the circuit; DeviceCount is the size of this list once it has
            /// been filled.
            /// </summary>
            public List<long> DeviceIds { get; set; } = new List<long>();
        }

        public class FixtureInfo
        {
            public long Id { get; set; }
            public string Name { get; set; }
            public string Category { get; set; }
            public string LevelName { get; set; }
            public double X { get; set; }
            public double Y { get; set; }
            public double Z { get; set; }
            public long PanelId { get; set; }        // panel this fixture is wired to, 0 if none
            public string CircuitName { get; set; }
        }

        public class ScheduleResult
        {
            public bool Ok { get; set; }
            public bool Reused { get; set; }   // true if reused an existing schedule view
            public long ViewId { get; set; }
            public string ViewName { get; set; }
            public string Error { get; set; }
        }

        // ---- LIST ------------------------------------------------------------------------

        public List<PanelInfo> ListPanels()
        {
            var panels = new List<PanelInfo>();
            // Only placed instances are kept, because element types are excluded before the cast
            // to FamilyInstance.
            var all = new FilteredElementCollector(_doc)
                .OfCategory(BuiltInCategory.OST_ElectricalEquipment)
                .WhereElementIsNotElementType()
                .Cast<FamilyInstance>()
                .ToList();

            foreach (var fi in all)
            {
                // Each panel is built under its own try, so an exception drops only that panel
                // from the result.
                try
                {
                    var info = BuildPanelInfo(fi);
                    if (info != null) panels.Add(info);
                }
                catch { /* skip an element that fails to introspect */ }
            }

            // Sorted by level name, then panel name; null names are compared as empty strings and
            // therefore come first.
            return panels.OrderBy(p => p.LevelName ?? string.Empty).ThenBy(p => p.Name ?? string.Empty).ToList();
        }

        /// <summary>
        /// Returns null only for a null instance; otherwise every field that cannot be read keeps
        /// its default (null, empty, 0 or the origin).
        /// </summary>
        private PanelInfo BuildPanelInfo(FamilyInstance fi)
        {
            if (fi == null) return null;

            string level = null;
            try
            {
                var lid = fi.LevelId;
                if (lid != null && lid != ElementId.InvalidElementId)
                    level = (_doc.GetElement(lid) as Level)?.Name;
            }
            catch { }

            string area = TryGetAreaOrRoomName(fi);

            // Uses the insertion point for point-based families, falls back to the bounding-box
            // centre, and uses the origin when neither is available.
            var pt = (fi.Location as LocationPoint)?.Point ?? GetBoundingCenter(fi);
            if (pt == null) pt = XYZ.Zero;

            var info = new PanelInfo
            {
                Id = fi.Id.Value,
                Name = fi.Name ?? fi.Symbol?.Family?.Name ?? "Panel",
                FamilyName = fi.Symbol?.Family?.Name ?? "",
                TypeName = fi.Symbol?.Name ?? "",
                LevelName = level,
                AreaName = area,
                X = pt.X,
                Y = pt.Y,
                Z = pt.Z
            };

            // Try FFParamCompat lookups for slot counts
            try
            {
                // Names are tried in this order and the first parameter found wins; if it is not
                // an integer, later names are not tried and TotalSlots stays 0.
                var totalSlotsParam = FFParamCompat.GetFF(fi, "Max #1 Pole Breakers")
                                      ?? FFParamCompat.GetFF(fi, "Number of Single-Pole Breakers")
                                      ?? FFParamCompat.GetFF(fi, "Number of Slots");
                if (totalSlotsParam != null && totalSlotsParam.StorageType == StorageType.Integer)
                    info.TotalSlots = totalSlotsParam.AsInteger();
            }
            catch { }

            try
            {
                var vParam = fi.get_Parameter(BuiltInParameter.RBS_ELEC_VOLTAGE);
                // AsValueString returns the display-formatted value with units, not the raw
                // internal number.
                if (vParam != null) info.Voltage = vParam.AsValueString();
            }
            catch { }

            // Builtin MEP model — get assigned electrical systems
            try
            {
                // Each electrical system assigned to this equipment becomes one CircuitInfo entry.
                var systems = fi.MEPModel?.GetAssignedElectricalSystems();
                if (systems != null)
                {
                    foreach (var sys in systems)
                    {
                        var cb = BuildCircuitInfo(sys);
                        if (cb != null) info.Circuits.Add(cb);
                    }
                }
            }
            catch { }

            // Computed after the loop so both totals match whatever circuits were actually added,
            // including a partial list if enumeration threw part way.
            info.CircuitCount = info.Circuits.Count;
            info.UsedSlots = info.Circuits.Sum(c => c.SlotsUsed);

            return info;
        }

        /// <summary>
        /// Builds one circuit DTO; every read is independent, so a missing value leaves only that
        /// field blank and the rest are still filled.
        /// </summary>
        private CircuitInfo BuildCircuitInfo(ElectricalSystem sys)
        {
            if (sys == null) return null;
            var cb = new CircuitInfo
            {
                Id = sys.Id.Value,
                Name = sys.Name ?? "Circuit"
            };

            try
            {
                // Pole count is used as the slot count; a missing or non-integer parameter leaves
                // SlotsUsed at 0, and only an exception sets it to 1.
                var slotParam = sys.get_Parameter(BuiltInParameter.RBS_ELEC_NUMBER_OF_POLES);
                if (slotParam != null && slotParam.StorageType == StorageType.Integer)
                    cb.SlotsUsed = slotParam.AsInteger();
            }
            catch { cb.SlotsUsed = 1; }

            try
            {
                // ApparentLoad is stored in Revit internal units, so it is converted to
                // volt-amperes before it is formatted.
                cb.LoadVA = UnitUtils.ConvertFromInternalUnits(sys.ApparentLoad, UnitTypeId.VoltAmperes);
                cb.Load = $"{cb.LoadVA:F0} VA";
            }
            catch { }

            try
            {
                // DeviceCount is set only when Elements is not null; otherwise it stays 0 along
                // with an empty DeviceIds.
                var elems = sys.Elements;
                if (elems != null)
                {
                    foreach (Element e in elems)
                    {
                        if (e != null) cb.DeviceIds.Add(e.Id.Value);
                    }
                    cb.DeviceCount = cb.DeviceIds.Count;
                }
            }
            catch { }

            // Best-effort wire/conduit params read from the electrical system itself.
            // Values may be empty if the system does not carry them.
            cb.ConduitSize = ReadParamValueString(sys, new[] { "Conduit Size", "Conduit", "Conduit Type" })
                             ?? string.Empty;
            // Each array lists candidate parameter names in priority order; the first one with a
            // non-empty value is used, and none found gives an empty string.
            cb.PhaseSize = ReadParamValueString(sys, new[] { "Phase Size", "Phase Conductor Size", "Phase & Neutral Size", "Wire Size" })
                             ?? string.Empty;
            cb.NeutralSize = ReadParamValueString(sys, new[] { "Neutral Size", "Neutral Conductor Size" })
                             ?? string.Empty;
            cb.GroundSize = ReadParamValueString(sys, new[] { "Ground Size", "Ground Conductor Size", "EGC Size" })
                             ?? string.Empty;
            cb.Rating = ReadParamValueString(sys, new[] { "Rating", "Trip", "Trip (AMPS)" })
                             ?? string.Empty;
            cb.Frame = ReadParamValueString(sys, new[] { "Frame", "Frame (AMPS)" })
                             ?? string.Empty;
            cb.LoadName = ReadParamValueString(sys, new[] { "Load Name", "Load" })
                             ?? string.Empty;
            try
            {
                // Converted from internal units to volts and rounded, e.g. 119.7 becomes "120 V";
                // zero or negative leaves Voltage null.
                var vp = UnitUtils.ConvertFromInternalUnits(sys.Voltage, UnitTypeId.Volts);
                if (vp > 0) cb.Voltage = $"{Math.Round(vp)} V";
            }
            catch { }

            return cb;
        }

        /// <summary>Reads the first non-empty string value from any of the supplied parameter
        /// names. Returns null if no parameter has a value.</summary>
        private static string ReadParamValueString(Element el, params string[] names)
        {
            // Returns the first usable value across names in order; for each name it tries the
            // formatted value first, then the raw string, and trims the result.
            if (el == null || names == null) return null;
            foreach (var n in names)
            {
                if (string.IsNullOrEmpty(n)) continue;
                try
                {
                    var p = FFParamCompat.GetFF(el, n);
                    if (p == null) continue;
                    string s = null;
                    try { s = p.AsValueString(); } catch { }
                    // The raw string is tried when the formatted value is empty, which lets text
                    // parameters still produce a value.
                    if (string.IsNullOrEmpty(s))
                    {
                        try { s = p.AsString(); } catch { }
                    }
                    if (!string.IsNullOrEmpty(s)) return s.Trim();
                }
                catch { }
            }
            return null;
        }

        /// <summary>Electrical fixtures, lighting fixtures and lighting devices, with the panel and circuit each is wired to.</summary>
        public List<FixtureInfo> ListFixtures()
        {
            // Fixtures from all three categories go into one list; each keeps the category it was
            // collected under.
            var fixtures = new List<FixtureInfo>();
            var cats = new[]
            {
                BuiltInCategory.OST_ElectricalFixtures,
                BuiltInCategory.OST_LightingFixtures,
                BuiltInCategory.OST_LightingDevices
            };
            foreach (var cat in cats)
            {
                // OfType skips any element that is not a FamilyInstance instead of throwing.
                var all = new FilteredElementCollector(_doc)
                    .OfCategory(cat)
                    .WhereElementIsNotElementType()
                    .OfType<FamilyInstance>()
                    .ToList();
                foreach (var fi in all)
                {
                    // An element whose build throws is left out; the other fixtures are still
                    // returned.
                    try { fixtures.Add(BuildFixtureInfo(fi, cat)); }
                    catch { /* skip an element that fails to introspect */ }
                }
            }
            // Same ordering as panels: by level name, then name, with nulls treated as empty
            // strings.
            return fixtures.OrderBy(f => f.LevelName ?? string.Empty).ThenBy(f => f.Name ?? string.Empty).ToList();
        }

        private FixtureInfo BuildFixtureInfo(FamilyInstance fi, BuiltInCategory cat)
        {
            string level = null;
            try
            {
                if (fi.LevelId != null && fi.LevelId != ElementId.InvalidElementId)
                    level = (_doc.GetElement(fi.LevelId) as Level)?.Name;
            }
            catch { }

            var pt = (fi.Location as LocationPoint)?.Point ?? GetBoundingCenter(fi);
            if (pt == null) pt = XYZ.Zero;

            long panelId = 0;
            string circuitName = null;
            try
            {
                // Only the first electrical system is reported, so a fixture on several circuits
                // shows one circuit; PanelId stays 0 when the circuit has no base equipment.
                var systems = fi.MEPModel?.GetElectricalSystems();
                if (systems != null && systems.Count > 0)
                {
                    var s = systems.First();
                    circuitName = s.Name;
                    var panel = s.BaseEquipment;
                    if (panel != null) panelId = panel.Id.Value;
                }
            }
            catch { }

            // Category is the enum name without its prefix, e.g. OST_LightingFixtures becomes
            // "LightingFixtures".
            return new FixtureInfo
            {
                Id = fi.Id.Value,
                Name = fi.Name ?? fi.Symbol?.Family?.Name ?? "Fixture",
                Category = cat.ToString().Replace("OST_", ""),
                LevelName = level,
                X = pt.X,
                Y = pt.Y,
                Z = pt.Z,
                PanelId = panelId,
                CircuitName = circuitName
            };
        }

        // ---- SCHEDULE --------------------------------------------------------------------

        /// <summary>
        /// Creates a new PanelScheduleView for the given panel. If a schedule view for the
        /// same panel already exists in the model, reuses it.
        /// </summary>
        public ScheduleResult CreatePanelSchedule(ElementId panelId)
        {
            // Passing false means an existing schedule for the panel is returned instead of a new
            // one being made.
            return CreatePanelSchedule(panelId, false);
        }

        /// <summary>
        /// Validates the id, optionally reuses an existing view, otherwise creates one from a
        /// branch panel template; every exception is turned into an error result instead of being
        /// thrown.
        /// </summary>
        public ScheduleResult CreatePanelSchedule(ElementId panelId, bool createAnother)
        {
            try
            {
                if (panelId == null || panelId == ElementId.InvalidElementId)
                {
                    return new ScheduleResult { Ok = false, Error = "Invalid panel id." };
                }
                var panel = _doc.GetElement(panelId) as FamilyInstance;
                if (panel == null)
                {
                    return new ScheduleResult { Ok = false, Error = "Element is not a family instance." };
                }

                // If not asked to create another, reuse an existing non-template schedule
                // view whose panel matches.
                if (!createAnother)
                {
                    // Among non-template schedule views bound to this panel, the one with the
                    // lowest id is chosen, so repeated calls return the same view.
                    var existing = new FilteredElementCollector(_doc)
                        .OfClass(typeof(PanelScheduleView))
                        .Cast<PanelScheduleView>()
                        .Where(v => !v.IsTemplate && v.GetPanel() == panelId)
                        .OrderBy(v => v.Id.Value)
                        .FirstOrDefault();
                    if (existing != null)
                    {
                        return new ScheduleResult
                        {
                            Ok = true,
                            Reused = true,
                            ViewId = existing.Id.Value,
                            ViewName = existing.Name
                        };
                    }
                }

                // First branch panel schedule template, or InvalidElementId if there is none.
                var templId = new FilteredElementCollector(_doc)
                    .OfClass(typeof(PanelScheduleTemplate))
                    .Cast<PanelScheduleTemplate>()
                    .FirstOrDefault(t => t.IsBranchPanelSchedule)?.Id ?? ElementId.InvalidElementId;

                // Passing InvalidElementId when the model has no branch panel template leaves the
                // choice of template to the Revit API. The call changes the model, so the caller
                // must have an open transaction; without one the exception becomes an error result.
                var view = PanelScheduleView.CreateInstanceView(_doc, templId, panelId);
                // A null view is reported as a failure with Ok false rather than as a result with
                // id 0.
                if (view == null)
                {
                    return new ScheduleResult
                    {
                        Ok = false,
                        Error = "PanelScheduleView.CreateInstanceView returned null."
                    };
                }

                return new ScheduleResult
                {
                    Ok = true,
                    ViewId = view.Id.Value,
                    ViewName = view.Name
                };
            }
            catch (Exception ex)
            {
                // Error text combines the exception type and message, e.g.
                // "InvalidOperationException: ..." so callers can tell failure kinds apart.
                return new ScheduleResult { Ok = false, Error = ex.GetType().Name + ": " + ex.Message };
            }
        }

        // ---- HELPERS ---------------------------------------------------------------------

        private static XYZ GetBoundingCenter(Element e)
        {
            try
            {
                // A null view argument requests the model bounding box; its centre is the
                // midpoint, e.g. min (0,0,0) and max (2,4,6) give (1,2,3).
                var bb = e.get_BoundingBox(null);
                if (bb != null) return (bb.Min + bb.Max) * 0.5;
            }
            catch { }
            return null;
        }

        /// <summary>
        /// Room is checked before space, so a panel with both reports the room; the name falls back
        /// to the number, then to a placeholder, and null means neither was found.
        /// </summary>
        private string TryGetAreaOrRoomName(FamilyInstance fi)
        {
            // Room / space lookup — for panels placed in rooms
            try
            {
                var room = fi.Room;
                if (room != null) return room.Name ?? room.Number ?? "(unnamed room)";
            }
            catch { }
            try
            {
                var space = fi.Space;
                if (space != null) return space.Name ?? space.Number ?? "(unnamed space)";
            }
            catch { }
            return null;
        }
    }
}
