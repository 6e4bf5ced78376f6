/*
 * Keeps a JSON list of equipment templates under a folder built from App.UserDataDir; each
 * template has a category and a list of pipe-trim components. LoadAll reads catalog.json. When the
 * file is missing or holds no entries, it builds the eleven built-in templates and writes them
 * through SaveAll. SetImage copies a picture into the Images folder, points the matching template
 * at the copy and saves the whole list again. Nothing is cached here, so callers hold the list
 * between calls, each LoadAll rereads the disk and each save rewrites the entire file from the
 * list passed in.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using FentaRel.Models;
using Newtonsoft.Json;

namespace FentaRel.Services
{
    /// <summary>
    /// Loads and manages the equipment catalog file.
    /// Each equipment type has a piping schedule - what fittings/components
    /// are expected around it.
    /// 
    /// Catalog lives in: &lt;user data folder&gt;/EquipmentTemplates/catalog.json
    /// Images live in:   &lt;user data folder&gt;/EquipmentTemplates/Images/
    /// </summary>
    public static class EquipmentCatalog
    {
        // Combined with App.UserDataDir - follows the user data folder setting
        private static readonly string CatalogDir =
            Path.Combine(App.UserDataDir, "EquipmentTemplates");

        /// <summary>
        /// The one JSON file that holds every template. Like CatalogDir, it is a static readonly
        /// field, so it is computed once before the class is first used and keeps whatever
        /// App.UserDataDir gave at that moment.
        /// </summary>
        private static readonly string CatalogFile =
            Path.Combine(CatalogDir, "catalog.json");

        /// <summary>
        /// Recomputed on each read but built from the readonly CatalogDir, so it always yields the
        /// same folder. SaveAll and SetImage both create it on demand, and SetImage stores full
        /// paths inside it in ImagePath.
        /// </summary>
        public static string ImagesDir => Path.Combine(CatalogDir, "Images");

        // ═══════════════════════════════════════════════════════════
        //  LOAD / SAVE
        // ═══════════════════════════════════════════════════════════

        public static List<EquipmentTemplate> LoadAll()
        {
            // Any read or parse exception (unreadable file, malformed JSON, type mismatch) is
            // absorbed here and the built-in defaults are returned for this session without being
            // saved, so the catalog file on disk is left as it was.
            try
            {
                // A missing file skips this block and falls through to the defaults below, which
                // are then written so the next call finds a file.
                if (File.Exists(CatalogFile))
                {
                    // ReadAllText loads the whole file in one call; a locked or unreadable file
                    // throws here and lands in the catch below.
                    var json = File.ReadAllText(CatalogFile);
                    // Newtonsoft returns null when the file holds the JSON literal null, and an
                    // empty list for []. Both fail the test below and fall through to the
                    // defaults, which then overwrite the file.
                    var loaded = JsonConvert.DeserializeObject<List<EquipmentTemplate>>(json);
                    // Only a list with at least one template is returned as loaded. Ids,
                    // components and sizes are not checked, so whatever the file holds reaches the
                    // caller unchanged.
                    if (loaded != null && loaded.Count > 0)
                        return loaded;
                }
            }
            catch
            {
                // BuildDefaults makes fresh objects, so the caller may edit them. The unreadable
                // file stays until the caller's own SaveAll or SetImage rewrites it with this
                // list.
                return BuildDefaults();
            }

            // Fall back to built-in defaults if no file or an empty list
            var defaults = BuildDefaults();
            // This write turns a first run into a stored catalog: later LoadAll calls read these
            // templates back from disk instead of rebuilding them, so changes saved through
            // SaveAll or SetImage are what they return.
            SaveAll(defaults);
            // The caller gets the in-memory defaults whether or not SaveAll managed to write them,
            // since SaveAll reports nothing back.
            return defaults;
        }

        /// <summary>
        /// Rewrites catalog.json from the full list given, so any template left out of templates
        /// disappears from the file. It also makes sure the Images folder exists, although nothing
        /// in this method writes into that folder.
        /// </summary>
        public static void SaveAll(List<EquipmentTemplate> templates)
        {
            // An exception from creating folders, serializing or writing is absorbed by the empty
            // catch below. The method returns normally, so LoadAll and SetImage cannot tell
            // whether the file was written.
            try
            {
                // Directory.CreateDirectory also creates any missing parent folders, so a user
                // data folder that does not exist yet is made along the way.
                if (!Directory.Exists(CatalogDir))
                    Directory.CreateDirectory(CatalogDir);
                // Created on every save even when no image has been set, so the folder exists once
                // the first LoadAll has written the defaults.
                if (!Directory.Exists(ImagesDir))
                    Directory.CreateDirectory(ImagesDir);

                // Indented output keeps the file readable by hand. Newtonsoft writes a null list
                // as the text null, which LoadAll later treats as empty and replaces with the
                // defaults.
                var json = JsonConvert.SerializeObject(templates, Formatting.Indented);
                // WriteAllText replaces the whole file on each call rather than merging with its
                // earlier contents.
                File.WriteAllText(CatalogFile, json);
            }
            catch { }
        }

        /// <summary>
        /// Copies an image into the catalog images folder and links it to the equipment.
        /// </summary>
        public static void SetImage(List<EquipmentTemplate> templates, string templateId, string imagePath)
        {
            // Lookup is by exact, case-sensitive Id and takes the first match. The built-in Ids
            // are all distinct, and the same Id later becomes the name of the copied image file.
            var eq = templates.FirstOrDefault(x => x.Id == templateId);
            // An unknown Id returns before any folder is created or any file is copied, so the
            // list and the disk stay as they were.
            if (eq == null) return;

            // This creation sits outside the try below, so an exception here reaches the caller
            // instead of being absorbed.
            if (!Directory.Exists(ImagesDir))
                Directory.CreateDirectory(ImagesDir);

            // Copy to managed folder with a stable name
            string dest = Path.Combine(ImagesDir, templateId + Path.GetExtension(imagePath));
            // Example: Id inline-pump with a source named pump.PNG gives Images/inline-pump.PNG,
            // because GetExtension keeps the dot and the case. Setting a second picture with the
            // same extension overwrites that file. A .jpg picks a different name and leaves the
            // earlier file in place.
            try
            {
                // A copy failure (missing source, locked target, bad path) returns from the catch
                // below. ImagePath is therefore changed, and the list saved, only after the file
                // is in place.
                File.Copy(imagePath, dest, overwrite: true);
            }
            catch { return; }

            // The stored value is the full destination path built from ImagesDir, not the caller's
            // source path, so the catalog keeps pointing at its own copy if the original moves.
            eq.ImagePath = dest;
            // Saving the whole list means any other unsaved edits the caller made to templates are
            // written out at the same time.
            SaveAll(templates);
        }

        // ═══════════════════════════════════════════════════════════
        //  BUILT-IN DEFAULTS
        // ═══════════════════════════════════════════════════════════

        private static List<EquipmentTemplate> BuildDefaults()
        {
            // Builds new template and component objects on every call, so the LoadAll fallback and
            // the first-run save never share instances with earlier results. The list holds eleven
            // templates with distinct Ids; keep new Ids unique, since SetImage finds templates and
            // names image files by Id. Every DefaultSize used here (3", 4", 6", 8", 10", 12") is
            // one of the PipeSizes entries.
            return new List<EquipmentTemplate>
            {
                CentrifugalChiller(),
                AirCooledChiller(),
                AbsorptionChiller(),
                BaseMountedPump(),
                InlinePump(),
                SplitCasePump(),
                StandardAHU(),
                RooftopUnit(),
                MakeupAirUnit(),
                FireTubeBoiler(),
                InducedDraftCoolingTower(),
            };
        }

        // ── Chillers ──────────────────────────────────────────────────────
        // Default schedule (water-cooled chiller):
        //   - Pipe (supply + return)
        //   - Butterfly valve on each leg (isolation)
        //   - Strainer on return
        //   - Flow meter on supply (accuracy check)
        //   - Flex connector on each leg (vibration isolation)
        //   - Flange on supply (service access)
        //   - T & P gauge on each leg
        //   - Flow switch on return

        private static EquipmentTemplate CentrifugalChiller()
        {
            // Passes 10" to the shared centrifugal builder, so all fourteen of its components,
            // pipes included, get that DefaultSize.
            return new EquipmentTemplate
            {
                Id          = "centrifugal-chiller",
                Name        = "Centrifugal Chiller",
                Description = "Water-cooled centrifugal chiller — isolation valves, strainer on return, flow meter on supply, flex connectors, T&P gauges, flow switch per ASHRAE Guideline 36.",
                Category    = EquipmentCategory.Chiller,
                Components  = CentrifugalChillerComponents("10\""),
            };
        }

        private static EquipmentTemplate AirCooledChiller()
        {
            // Uses AirCooledChillerComponents at 8". That list drops the supply flange and starts
            // the supply flow meter unchecked; its supply Order values after the flex connector
            // shift down by one (sensor 3, gauge 4, meter 5), and the return leg matches the
            // centrifugal list.
            return new EquipmentTemplate
            {
                Id          = "air-cooled-chiller",
                Name        = "Air-Cooled Chiller",
                Description = "Outdoor air-cooled chiller — similar to water-cooled but no condenser water piping. Flow meter not typically required on smaller units.",
                Category    = EquipmentCategory.Chiller,
                Components  = AirCooledChillerComponents("8\""),
            };
        }

        private static EquipmentTemplate AbsorptionChiller()
        {
            // Reuses the centrifugal builder at 12", so this template's components differ from the
            // centrifugal chiller's only in DefaultSize. Each call still gets its own new list and
            // objects.
            return new EquipmentTemplate
            {
                Id          = "absorption-chiller",
                Name        = "Absorption Chiller",
                Description = "Steam-driven absorption chiller with large CHW piping — requires flow meter for performance monitoring per ASHRAE.",
                Category    = EquipmentCategory.Chiller,
                Components  = CentrifugalChillerComponents("12\""),
            };
        }

        // Shared chiller component list for centrifugal/absorption
        private static List<EquipmentComponent> CentrifugalChillerComponents(string sz) => new()
        {
            new() { Name = "Supply Pipe",            Type = ComponentType.Pipe,              Leg = PipeLeg.Supply, Required = true,  DefaultChecked = true,  DefaultSize = sz,  Order = 0 },
            new() { Name = "Return Pipe",            Type = ComponentType.Pipe,              Leg = PipeLeg.Return, Required = true,  DefaultChecked = true,  DefaultSize = sz,  Order = 0 },
            new() { Name = "Butterfly Valve (S)",    Type = ComponentType.ButterflyValve,    Leg = PipeLeg.Supply, Required = false, DefaultChecked = true,  DefaultSize = sz,  Order = 1 },
            new() { Name = "Flex Connector (S)",     Type = ComponentType.FlexConnector,     Leg = PipeLeg.Supply, Required = false, DefaultChecked = true,  DefaultSize = sz,  Order = 2 },
            new() { Name = "Flange (S)",             Type = ComponentType.Flange,            Leg = PipeLeg.Supply, Required = false, DefaultChecked = true,  DefaultSize = sz,  Order = 3 },
            new() { Name = "Temperature Sensor (S)", Type = ComponentType.TemperatureSensor, Leg = PipeLeg.Supply, Required = false, DefaultChecked = true,  DefaultSize = sz,  Order = 4 },
            new() { Name = "Pressure Gauge (S)",     Type = ComponentType.PressureGauge,     Leg = PipeLeg.Supply, Required = false, DefaultChecked = true,  DefaultSize = sz,  Order = 5 },
            new() { Name = "Flow Meter (S)",         Type = ComponentType.FlowMeter,         Leg = PipeLeg.Supply, Required = false, DefaultChecked = true,  DefaultSize = sz,  Order = 6 },
            new() { Name = "Butterfly Valve (R)",    Type = ComponentType.ButterflyValve,    Leg = PipeLeg.Return, Required = false, DefaultChecked = true,  DefaultSize = sz,  Order = 1 },
            new() { Name = "Strainer (R)",           Type = ComponentType.Strainer,          Leg = PipeLeg.Return, Required = false, DefaultChecked = true,  DefaultSize = sz,  Order = 2 },
            new() { Name = "Flow Switch (R)",        Type = ComponentType.FlowSwitch,        Leg = PipeLeg.Return, Required = false, DefaultChecked = true,  DefaultSize = sz,  Order = 3 },
            new() { Name = "Flex Connector (R)",     Type = ComponentType.FlexConnector,     Leg = PipeLeg.Return, Required = false, DefaultChecked = true,  DefaultSize = sz,  Order = 4 },
            new() { Name = "Temperature Sensor (R)", Type = ComponentType.TemperatureSensor, Leg = PipeLeg.Return, Required = false, DefaultChecked = true,  DefaultSize = sz,  Order = 5 },
            new() { Name = "Pressure Gauge (R)",     Type = ComponentType.PressureGauge,     Leg = PipeLeg.Return, Required = false, DefaultChecked = true,  DefaultSize = sz,  Order = 6 },
        };

        // Air-cooled: no flange, flow meter unchecked by default
        private static List<EquipmentComponent> AirCooledChillerComponents(string sz) => new()
        {
            new() { Name = "Supply Pipe",            Type = ComponentType.Pipe,              Leg = PipeLeg.Supply, Required = true,  DefaultChecked = true,  DefaultSize = sz,  Order = 0 },
            new() { Name = "Return Pipe",            Type = ComponentType.Pipe,              Leg = PipeLeg.Return, Required = true,  DefaultChecked = true,  DefaultSize = sz,  Order = 0 },
            new() { Name = "Butterfly Valve (S)",    Type = ComponentType.ButterflyValve,    Leg = PipeLeg.Supply, Required = false, DefaultChecked = true,  DefaultSize = sz,  Order = 1 },
            new() { Name = "Flex Connector (S)",     Type = ComponentType.FlexConnector,     Leg = PipeLeg.Supply, Required = false, DefaultChecked = true,  DefaultSize = sz,  Order = 2 },
            new() { Name = "Temperature Sensor (S)", Type = ComponentType.TemperatureSensor, Leg = PipeLeg.Supply, Required = false, DefaultChecked = true,  DefaultSize = sz,  Order = 3 },
            new() { Name = "Pressure Gauge (S)",     Type = ComponentType.PressureGauge,     Leg = PipeLeg.Supply, Required = false, DefaultChecked = true,  DefaultSize = sz,  Order = 4 },
            new() { Name = "Flow Meter (S)",         Type = ComponentType.FlowMeter,         Leg = PipeLeg.Supply, Required = false, DefaultChecked = false, DefaultSize = sz,  Order = 5 },
            new() { Name = "Butterfly Valve (R)",    Type = ComponentType.ButterflyValve,    Leg = PipeLeg.Return, Required = false, DefaultChecked = true,  DefaultSize = sz,  Order = 1 },
            new() { Name = "Strainer (R)",           Type = ComponentType.Strainer,          Leg = PipeLeg.Return, Required = false, DefaultChecked = true,  DefaultSize = sz,  Order = 2 },
            new() { Name = "Flow Switch (R)",        Type = ComponentType.FlowSwitch,        Leg = PipeLeg.Return, Required = false, DefaultChecked = true,  DefaultSize = sz,  Order = 3 },
            new() { Name = "Flex Connector (R)",     Type = ComponentType.FlexConnector,     Leg = PipeLeg.Return, Required = false, DefaultChecked = true,  DefaultSize = sz,  Order = 4 },
            new() { Name = "Temperature Sensor (R)", Type = ComponentType.TemperatureSensor, Leg = PipeLeg.Return, Required = false, DefaultChecked = true,  DefaultSize = sz,  Order = 5 },
            new() { Name = "Pressure Gauge (R)",     Type = ComponentType.PressureGauge,     Leg = PipeLeg.Return, Required = false, DefaultChecked = true,  DefaultSize = sz,  Order = 6 },
        };

        // ── Pumps ─────────────────────────────────────────────────────────
        // Default schedule:
        //   - Pipe (suction + discharge)
        //   - Suction diffuser (keeps strainer and elbow straightener in one body)
        //   - Butterfly valve on suction
        //   - Flex connectors both sides (vibration)
        //   - Check valve on discharge (prevents reverse flow)
        //   - Butterfly valve on discharge (isolation)
        //   - Flanges for service access
        //   - P gauges both sides
        //   (no flow meter — discharge is too turbulent for accurate flow)

        private static EquipmentTemplate BaseMountedPump()
        {
            // Base-mounted and split-case pumps share BasePumpComponents, here at 6" and at 10"
            // for the split-case.
            return new EquipmentTemplate
            {
                Id          = "base-mounted-pump",
                Name        = "Base-Mounted Pump",
                Description = "End-suction base-mounted — suction diffuser (strainer + straightener), flex connectors, check valve on discharge, isolation valves, P gauges. No flow meter (discharge is too turbulent).",
                Category    = EquipmentCategory.Pump,
                Components  = BasePumpComponents("6\""),
            };
        }

        private static EquipmentTemplate InlinePump()
        {
            // Uses its own ten-item list at 4". A Strainer on the suction leg takes the place of
            // the suction diffuser and there are no flanges; otherwise the legs follow
            // BasePumpComponents.
            return new EquipmentTemplate
            {
                Id          = "inline-pump",
                Name        = "Vertical Inline Pump",
                Description = "Compact vertical inline — Y-strainer on suction (no suction diffuser), check valve on discharge, isolation valves, flex connectors.",
                Category    = EquipmentCategory.Pump,
                Components  = InlinePumpComponents("4\""),
            };
        }

        private static EquipmentTemplate SplitCasePump()
        {
            // Same BasePumpComponents as BaseMountedPump but at 10". The two templates differ only
            // in Id, Name, Description and size.
            return new EquipmentTemplate
            {
                Id          = "split-case-pump",
                Name        = "Split-Case Pump",
                Description = "Horizontal split-case for high-flow — suction diffuser, check valve, isolation valves, flex connectors, flanges, P gauges.",
                Category    = EquipmentCategory.Pump,
                Components  = BasePumpComponents("10\""),
            };
        }

        /// <summary>
        /// Pump suction is stored on PipeLeg.Supply and discharge on PipeLeg.Return, so Supply here
        /// means the suction side. Order counts from 0 separately on each leg and does not follow
        /// list position. Flange (S) and Flange (D) sit at the end of the list yet carry Order 5,
        /// which puts each after its leg's pressure gauge at Order 4. Only the two pipes have
        /// Required = true, and every component starts checked.
        /// </summary>
        private static List<EquipmentComponent> BasePumpComponents(string sz) => new()
        {
            new() { Name = "Suction Pipe",           Type = ComponentType.Pipe,            Leg = PipeLeg.Supply, Required = true,  DefaultChecked = true,  DefaultSize = sz, Order = 0 },
            new() { Name = "Discharge Pipe",         Type = ComponentType.Pipe,            Leg = PipeLeg.Return, Required = true,  DefaultChecked = true,  DefaultSize = sz, Order = 0 },
            new() { Name = "Butterfly Valve (S)",    Type = ComponentType.ButterflyValve,  Leg = PipeLeg.Supply, Required = false, DefaultChecked = true,  DefaultSize = sz, Order = 1 },
            new() { Name = "Suction Diffuser",       Type = ComponentType.SuctionDiffuser, Leg = PipeLeg.Supply, Required = false, DefaultChecked = true,  DefaultSize = sz, Order = 2 },
            new() { Name = "Flex Connector (S)",     Type = ComponentType.FlexConnector,   Leg = PipeLeg.Supply, Required = false, DefaultChecked = true,  DefaultSize = sz, Order = 3 },
            new() { Name = "Pressure Gauge (S)",     Type = ComponentType.PressureGauge,   Leg = PipeLeg.Supply, Required = false, DefaultChecked = true,  DefaultSize = sz, Order = 4 },
            new() { Name = "Flex Connector (D)",     Type = ComponentType.FlexConnector,   Leg = PipeLeg.Return, Required = false, DefaultChecked = true,  DefaultSize = sz, Order = 1 },
            new() { Name = "Check Valve (D)",        Type = ComponentType.CheckValve,      Leg = PipeLeg.Return, Required = false, DefaultChecked = true,  DefaultSize = sz, Order = 2 },
            new() { Name = "Butterfly Valve (D)",    Type = ComponentType.ButterflyValve,  Leg = PipeLeg.Return, Required = false, DefaultChecked = true,  DefaultSize = sz, Order = 3 },
            new() { Name = "Pressure Gauge (D)",     Type = ComponentType.PressureGauge,   Leg = PipeLeg.Return, Required = false, DefaultChecked = true,  DefaultSize = sz, Order = 4 },
            new() { Name = "Flange (S)",             Type = ComponentType.Flange,          Leg = PipeLeg.Supply, Required = false, DefaultChecked = true,  DefaultSize = sz, Order = 5 },
            new() { Name = "Flange (D)",             Type = ComponentType.Flange,          Leg = PipeLeg.Return, Required = false, DefaultChecked = true,  DefaultSize = sz, Order = 5 },
        };

        /// <summary>
        /// Suction leg runs Butterfly Valve, Strainer, Flex Connector and Pressure Gauge at Orders
        /// 1 to 4. Discharge leg runs Flex Connector, Check Valve, Butterfly Valve and Pressure
        /// Gauge at 1 to 4, the same sequence as the base pump's discharge.
        /// </summary>
        private static List<EquipmentComponent> InlinePumpComponents(string sz) => new()
        {
            new() { Name = "Suction Pipe",        Type = ComponentType.Pipe,           Leg = PipeLeg.Supply, Required = true,  DefaultChecked = true, DefaultSize = sz, Order = 0 },
            new() { Name = "Discharge Pipe",      Type = ComponentType.Pipe,           Leg = PipeLeg.Return, Required = true,  DefaultChecked = true, DefaultSize = sz, Order = 0 },
            new() { Name = "Butterfly Valve (S)", Type = ComponentType.ButterflyValve, Leg = PipeLeg.Supply, Required = false, DefaultChecked = true, DefaultSize = sz, Order = 1 },
            new() { Name = "Strainer (S)",        Type = ComponentType.Strainer,       Leg = PipeLeg.Supply, Required = false, DefaultChecked = true, DefaultSize = sz, Order = 2 },
            new() { Name = "Flex Connector (S)",  Type = ComponentType.FlexConnector,  Leg = PipeLeg.Supply, Required = false, DefaultChecked = true, DefaultSize = sz, Order = 3 },
            new() { Name = "Pressure Gauge (S)",  Type = ComponentType.PressureGauge,  Leg = PipeLeg.Supply, Required = false, DefaultChecked = true, DefaultSize = sz, Order = 4 },
            new() { Name = "Flex Connector (D)",  Type = ComponentType.FlexConnector,  Leg = PipeLeg.Return, Required = false, DefaultChecked = true, DefaultSize = sz, Order = 1 },
            new() { Name = "Check Valve (D)",     Type = ComponentType.CheckValve,     Leg = PipeLeg.Return, Required = false, DefaultChecked = true, DefaultSize = sz, Order = 2 },
            new() { Name = "Butterfly Valve (D)", Type = ComponentType.ButterflyValve, Leg = PipeLeg.Return, Required = false, DefaultChecked = true, DefaultSize = sz, Order = 3 },
            new() { Name = "Pressure Gauge (D)",  Type = ComponentType.PressureGauge,  Leg = PipeLeg.Return, Required = false, DefaultChecked = true, DefaultSize = sz, Order = 4 },
        };

        // ── AHU / RTU / MAU ───────────────────────────────────────────────
        // Coil connection schedule:
        //   - Pipe (supply + return — CHW or HW)
        //   - Control valve on supply (modulating)
        //   - Balancing valve on return
        //   - Strainer on supply
        //   - Isolation valve on each leg
        //   - Unions for coil service
        //   - Temperature sensor on each leg
        //   - P gauges optional

        private static EquipmentTemplate StandardAHU()
        {
            // Standard AHU at 4". RooftopUnit and MakeupAirUnit call the same AHUComponents at 3",
            // and all three use EquipmentCategory.AHU.
            return new EquipmentTemplate
            {
                Id          = "standard-ahu",
                Name        = "Standard AHU",
                Description = "Air Handling Unit — control valve on supply, balancing valve on return, strainer, isolation valves, unions, T&P gauges. No flow meter (balanced at return).",
                Category    = EquipmentCategory.AHU,
                Components  = AHUComponents("4\""),
            };
        }

        private static EquipmentTemplate RooftopUnit()
        {
            // Same builder as StandardAHU but at 3", so every component, pipes included, defaults
            // to 3".
            return new EquipmentTemplate
            {
                Id          = "rooftop-unit",
                Name        = "Rooftop Unit (RTU)",
                Description = "Packaged rooftop unit — same coil piping trim as AHU but smaller pipe sizes.",
                Category    = EquipmentCategory.AHU,
                Components  = AHUComponents("3\""),
            };
        }

        private static EquipmentTemplate MakeupAirUnit()
        {
            // Carries the same category and the same 3" AHUComponents list as RooftopUnit; only
            // Id, Name and Description set the two templates apart.
            return new EquipmentTemplate
            {
                Id          = "makeup-air-unit",
                Name        = "Makeup Air Unit (MAU)",
                Description = "Dedicated outdoor air unit with heating/cooling coil connections.",
                Category    = EquipmentCategory.AHU,
                Components  = AHUComponents("3\""),
            };
        }

        /// <summary>
        /// Both pressure gauges start with DefaultChecked = false, while every other component
        /// starts checked. The isolation valves use ComponentType.ButterflyValve. On supply the
        /// isolation valve comes first at Order 1; on return it comes last at Order 5, after Union
        /// 1, Balancing Valve 2, Temperature Sensor 3 and Pressure Gauge 4.
        /// </summary>
        private static List<EquipmentComponent> AHUComponents(string sz) => new()
        {
            new() { Name = "CHW Supply Pipe",        Type = ComponentType.Pipe,            Leg = PipeLeg.Supply, Required = true,  DefaultChecked = true,  DefaultSize = sz, Order = 0 },
            new() { Name = "CHW Return Pipe",        Type = ComponentType.Pipe,            Leg = PipeLeg.Return, Required = true,  DefaultChecked = true,  DefaultSize = sz, Order = 0 },
            new() { Name = "Isolation Valve (S)",    Type = ComponentType.ButterflyValve,  Leg = PipeLeg.Supply, Required = false, DefaultChecked = true,  DefaultSize = sz, Order = 1 },
            new() { Name = "Strainer (S)",           Type = ComponentType.Strainer,        Leg = PipeLeg.Supply, Required = false, DefaultChecked = true,  DefaultSize = sz, Order = 2 },
            new() { Name = "Control Valve (S)",      Type = ComponentType.ControlValve,    Leg = PipeLeg.Supply, Required = false, DefaultChecked = true,  DefaultSize = sz, Order = 3 },
            new() { Name = "Union (S)",              Type = ComponentType.Union,           Leg = PipeLeg.Supply, Required = false, DefaultChecked = true,  DefaultSize = sz, Order = 4 },
            new() { Name = "Temperature Sensor (S)", Type = ComponentType.TemperatureSensor, Leg = PipeLeg.Supply, Required = false, DefaultChecked = true,  DefaultSize = sz, Order = 5 },
            new() { Name = "Pressure Gauge (S)",     Type = ComponentType.PressureGauge,   Leg = PipeLeg.Supply, Required = false, DefaultChecked = false, DefaultSize = sz, Order = 6 },
            new() { Name = "Union (R)",              Type = ComponentType.Union,           Leg = PipeLeg.Return, Required = false, DefaultChecked = true,  DefaultSize = sz, Order = 1 },
            new() { Name = "Balancing Valve (R)",    Type = ComponentType.BalancingValve,  Leg = PipeLeg.Return, Required = false, DefaultChecked = true,  DefaultSize = sz, Order = 2 },
            new() { Name = "Temperature Sensor (R)", Type = ComponentType.TemperatureSensor, Leg = PipeLeg.Return, Required = false, DefaultChecked = true,  DefaultSize = sz, Order = 3 },
            new() { Name = "Pressure Gauge (R)",     Type = ComponentType.PressureGauge,   Leg = PipeLeg.Return, Required = false, DefaultChecked = false, DefaultSize = sz, Order = 4 },
            new() { Name = "Isolation Valve (R)",    Type = ComponentType.ButterflyValve,  Leg = PipeLeg.Return, Required = false, DefaultChecked = true,  DefaultSize = sz, Order = 5 },
        };

        // ── Boilers ───────────────────────────────────────────────────────
        // Fire-tube HW boiler piping schedule:
        //   - Pipe (supply + return)
        //   - Air separator on supply
        //   - Check valve on supply (prevents back-flow)
        //   - Flex connector on each leg (thermal expansion)
        //   - Butterfly valve both legs (isolation)
        //   - Strainer on return
        //   - T & P gauge on each leg

        private static EquipmentTemplate FireTubeBoiler()
        {
            // Built inline with every DefaultSize fixed at 6" instead of through a size parameter,
            // so changing the boiler size means editing all thirteen entries. Supply runs Air
            // Separator, Flex Connector, Check Valve, Butterfly Valve, Temperature Sensor and
            // Pressure Gauge at Orders 1 to 6; return runs five items at 1 to 5.
            return new EquipmentTemplate
            {
                Id          = "fire-tube-boiler",
                Name        = "Fire-Tube Boiler",
                Description = "Fire-tube HW boiler — air separator at outlet, check valve, isolation valves, strainer on return, flex connectors, T&P gauges. No flow meter (measured at header).",
                Category    = EquipmentCategory.Boiler,
                Components  = new()
                {
                    new() { Name = "HW Supply Pipe",           Type = ComponentType.Pipe,            Leg = PipeLeg.Supply, Required = true,  DefaultChecked = true,  DefaultSize = "6\"",  Order = 0 },
                    new() { Name = "HW Return Pipe",           Type = ComponentType.Pipe,            Leg = PipeLeg.Return, Required = true,  DefaultChecked = true,  DefaultSize = "6\"",  Order = 0 },
                    new() { Name = "Air Separator (S)",        Type = ComponentType.AirSeparator,    Leg = PipeLeg.Supply, Required = false, DefaultChecked = true,  DefaultSize = "6\"",  Order = 1 },
                    new() { Name = "Flex Connector (S)",       Type = ComponentType.FlexConnector,   Leg = PipeLeg.Supply, Required = false, DefaultChecked = true,  DefaultSize = "6\"",  Order = 2 },
                    new() { Name = "Check Valve (S)",          Type = ComponentType.CheckValve,      Leg = PipeLeg.Supply, Required = false, DefaultChecked = true,  DefaultSize = "6\"",  Order = 3 },
                    new() { Name = "Butterfly Valve (S)",      Type = ComponentType.ButterflyValve,  Leg = PipeLeg.Supply, Required = false, DefaultChecked = true,  DefaultSize = "6\"",  Order = 4 },
                    new() { Name = "Temperature Sensor (S)",   Type = ComponentType.TemperatureSensor, Leg = PipeLeg.Supply, Required = false, DefaultChecked = true,  DefaultSize = "6\"",  Order = 5 },
                    new() { Name = "Pressure Gauge (S)",       Type = ComponentType.PressureGauge,   Leg = PipeLeg.Supply, Required = false, DefaultChecked = true,  DefaultSize = "6\"",  Order = 6 },
                    new() { Name = "Butterfly Valve (R)",      Type = ComponentType.ButterflyValve,  Leg = PipeLeg.Return, Required = false, DefaultChecked = true,  DefaultSize = "6\"",  Order = 1 },
                    new() { Name = "Strainer (R)",             Type = ComponentType.Strainer,        Leg = PipeLeg.Return, Required = false, DefaultChecked = true,  DefaultSize = "6\"",  Order = 2 },
                    new() { Name = "Flex Connector (R)",       Type = ComponentType.FlexConnector,   Leg = PipeLeg.Return, Required = false, DefaultChecked = true,  DefaultSize = "6\"",  Order = 3 },
                    new() { Name = "Temperature Sensor (R)",   Type = ComponentType.TemperatureSensor, Leg = PipeLeg.Return, Required = false, DefaultChecked = true,  DefaultSize = "6\"",  Order = 4 },
                    new() { Name = "Pressure Gauge (R)",       Type = ComponentType.PressureGauge,   Leg = PipeLeg.Return, Required = false, DefaultChecked = true,  DefaultSize = "6\"",  Order = 5 },
                }
            };
        }

        // ── Cooling Towers ────────────────────────────────────────────────
        // Induced-draft tower CW piping schedule:
        //   - Pipe (supply + return)
        //   - Flow meter on supply (monitors CW flow to each cell)
        //   - Strainer on return
        //   - Balancing valve on supply
        //   - Isolation valves both legs (per-cell service)
        //   - Flanges for service access
        //   - Temperature sensor on each leg, P gauge on return

        private static EquipmentTemplate InducedDraftCoolingTower()
        {
            // All twelve components are fixed at 10" inline. On supply the Flow Meter sits at
            // Order 2, between the butterfly valve and the balancing valve. On return the Strainer
            // comes first at Order 1, ahead of its Butterfly Valve at 2, and each leg ends with a
            // Flange at Order 5.
            return new EquipmentTemplate
            {
                Id          = "induced-draft-tower",
                Name        = "Induced-Draft Cooling Tower",
                Description = "Induced-draft tower — flow meter on supply for cell balancing, strainer on return from basin, balancing valve, isolation valves, T&P gauges.",
                Category    = EquipmentCategory.CoolingTower,
                Components  = new()
                {
                    new() { Name = "CW Supply Pipe",          Type = ComponentType.Pipe,              Leg = PipeLeg.Supply, Required = true,  DefaultChecked = true,  DefaultSize = "10\"", Order = 0 },
                    new() { Name = "CW Return Pipe",          Type = ComponentType.Pipe,              Leg = PipeLeg.Return, Required = true,  DefaultChecked = true,  DefaultSize = "10\"", Order = 0 },
                    new() { Name = "Butterfly Valve (S)",     Type = ComponentType.ButterflyValve,    Leg = PipeLeg.Supply, Required = false, DefaultChecked = true,  DefaultSize = "10\"", Order = 1 },
                    new() { Name = "Flow Meter (S)",          Type = ComponentType.FlowMeter,         Leg = PipeLeg.Supply, Required = false, DefaultChecked = true,  DefaultSize = "10\"", Order = 2 },
                    new() { Name = "Balancing Valve (S)",     Type = ComponentType.BalancingValve,    Leg = PipeLeg.Supply, Required = false, DefaultChecked = true,  DefaultSize = "10\"", Order = 3 },
                    new() { Name = "Temperature Sensor (S)",  Type = ComponentType.TemperatureSensor, Leg = PipeLeg.Supply, Required = false, DefaultChecked = true,  DefaultSize = "10\"", Order = 4 },
                    new() { Name = "Flange (S)",              Type = ComponentType.Flange,            Leg = PipeLeg.Supply, Required = false, DefaultChecked = true,  DefaultSize = "10\"", Order = 5 },
                    new() { Name = "Strainer (R)",            Type = ComponentType.Strainer,          Leg = PipeLeg.Return, Required = false, DefaultChecked = true,  DefaultSize = "10\"", Order = 1 },
                    new() { Name = "Butterfly Valve (R)",     Type = ComponentType.ButterflyValve,    Leg = PipeLeg.Return, Required = false, DefaultChecked = true,  DefaultSize = "10\"", Order = 2 },
                    new() { Name = "Temperature Sensor (R)",  Type = ComponentType.TemperatureSensor, Leg = PipeLeg.Return, Required = false, DefaultChecked = true,  DefaultSize = "10\"", Order = 3 },
                    new() { Name = "Pressure Gauge (R)",      Type = ComponentType.PressureGauge,     Leg = PipeLeg.Return, Required = false, DefaultChecked = true,  DefaultSize = "10\"", Order = 4 },
                    new() { Name = "Flange (R)",              Type = ComponentType.Flange,            Leg = PipeLeg.Return, Required = false, DefaultChecked = true,  DefaultSize = "10\"", Order = 5 },
                }
            };
        }

        // ═══════════════════════════════════════════════════════════
        //  DROPDOWN OPTIONS
        // ═══════════════════════════════════════════════════════════

        public static readonly string[] PipeSizes = {
            "1/2\"", "3/4\"", "1\"", "1-1/4\"", "1-1/2\"", "2\"", "2-1/2\"",
            "3\"", "4\"", "5\"", "6\"", "8\"", "10\"", "12\"", "14\"", "16\"",
            "18\"", "20\"", "24\"", "30\"", "36\""
        };

        /// <summary>
        /// Fixed system names kept in supply and return pairs, with Other last. Nothing in this
        /// class checks template components against these values.
        /// </summary>
        public static readonly string[] SystemTypes = {
            "Hydronic Supply", "Hydronic Return",
            "Chilled Water Supply", "Chilled Water Return",
            "Condenser Water Supply", "Condenser Water Return",
            "Hot Water Supply", "Hot Water Return",
            "Domestic Cold Water", "Domestic Hot Water",
            "Steam Supply", "Steam Condensate",
            "Refrigerant Suction", "Refrigerant Discharge",
            "Other"
        };

        /// <summary>
        /// Connection style names. Like the other option arrays here, they are not referenced by
        /// the default templates or by loading and saving.
        /// </summary>
        public static readonly string[] ConnectionTypes = {
            "Flanged", "Grooved", "Welded", "Threaded", "Press-Fit", "Soldered", "Victaulic"
        };
    }
}
