/*
 * Reads a Revit model, either the host or a linked one, to list its circuit schedules and, once a
 * schedule and panel are chosen, builds a conductor profile for each circuit from its conductor
 * counts and the model's wire-size diameters. Read first lists the non-template electrical-circuit
 * schedules; without a schedule id it returns only that list. It then filters the panel's assigned
 * circuits, checks that each appears in the schedule, and finds each conductor role's diameter
 * through a reflected ConductorSize lookup or the wire type's temperature-rating size catalog. Any
 * gap marks the result as needing a conductor profile and adds diagnostics. Otherwise the sizes of
 * the single fitting-based conduit type from ConduitRackSizeCatalogReader are attached in a draft
 * schedule object.
 */
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Electrical;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Reflection;

namespace FentaRel.Services.Electrical
{
    // Produces an auditable draft profile from an actual project schedule and its actual model
    // diameters. Availability is never formatted into hard-coded success facts: unread or
    // ambiguous schedule/type data becomes a reviewable blocker instead of a synthetic value.
    public static class ConduitProjectScheduleReader
    {
        /// <summary>
        /// Probes a public instance property by name through reflection; a null value, a missing
        /// property or a throwing getter all give null, so callers can test API members that may be
        /// absent.
        /// </summary>
        private static object Property(object value, string name)
        {
            try { return value?.GetType().GetProperty(name, BindingFlags.Instance | BindingFlags.Public)?.GetValue(value, null); }
            catch { return null; }
        }
        private static string Label(object value) { return Convert.ToString(value, CultureInfo.InvariantCulture)?.Trim(); }
        /// <summary>
        /// Normalizes size labels for comparison, so "#12 AWG" becomes "12"; null becomes an empty
        /// string.
        /// </summary>
        private static string SizeKey(string value) { return (value ?? "").Replace("AWG", "").Replace("awg", "").Replace("#", "").Replace(" ", "").Trim(); }
        /// <summary>
        /// Looks up a static ConductorSize.GetConductorSize(Document, ElementId) by reflection.
        /// Returns false when the identity is not a non-negative ElementId, when the method is
        /// absent, or when the record lacks a name or a finite positive diameter.
        /// </summary>
        private static bool NativeConductorSize(Document document, object identity, out string name, out double diameterFt)
        {
            name = null; diameterFt = 0;
            var id = identity as ElementId; if (id == null || id.Value < 0) return false;
            var method = typeof(ElectricalSystem).Assembly.GetType("Autodesk.Revit.DB.Electrical.ConductorSize")
                ?.GetMethod("GetConductorSize", BindingFlags.Public | BindingFlags.Static, null, new[] { typeof(Document), typeof(ElementId) }, null);
            if (method == null) return false; object record = null;
            // The record is disposed in the finally block after its name and diameter have been
            // copied out, whether or not they were valid.
            try
            {
                record = method.Invoke(null, new object[] { document, id });
                name = Label(Property(record, "Name"));
                var diameter = Property(record, "Diameter");
                if (diameter == null) return false;
                diameterFt = Convert.ToDouble(diameter, CultureInfo.InvariantCulture);
                return !string.IsNullOrWhiteSpace(name) && diameterFt > 0 && !double.IsInfinity(diameterFt) && !double.IsNaN(diameterFt);
            }
            finally { (record as IDisposable)?.Dispose(); }
        }
        public static JObject Read(Document host, string sourceKey, string panelUniqueId, string scheduleUniqueId,
            IEnumerable<string> selectedCircuitKeys = null)
        {
            var result = new JObject { ["ok"] = true, ["schedules"] = new JArray(), ["diagnostics"] = new JArray(), ["requiresConductorAreaProfile"] = false };
            var diagnostics = (JArray)result["diagnostics"];
            // "host" selects the host document; any other key is resolved as the unique id of a
            // link instance. A missing instance or an unloaded link yields null and throws below.
            var document = sourceKey == "host" ? host : (host.GetElement(sourceKey) as RevitLinkInstance)?.GetLinkDocument();
            if (document == null) throw new InvalidOperationException("The selected schedule source is unavailable.");

            // Ordinal name ordering keeps the returned list stable between calls.
            var schedules = new FilteredElementCollector(document).OfClass(typeof(ViewSchedule)).Cast<ViewSchedule>()
                .Where(v => !v.IsTemplate && v.Definition.CategoryId.Value == (long)BuiltInCategory.OST_ElectricalCircuit)
                .OrderBy(v => v.Name, StringComparer.Ordinal).ToList();
            result["schedules"] = new JArray(schedules.Select(v => new JObject { ["uniqueId"] = v.UniqueId, ["name"] = v.Name }));
            // A call with no schedule id only lists the schedules.
            if (string.IsNullOrWhiteSpace(scheduleUniqueId)) return result;

            var schedule = schedules.SingleOrDefault(v => v.UniqueId == scheduleUniqueId);
            if (schedule == null) throw new InvalidOperationException("Choose an actual circuit schedule in the selected model.");
            var panel = document.GetElement(panelUniqueId) as FamilyInstance;
            var circuits = panel?.MEPModel?.GetAssignedElectricalSystems();
            if (circuits == null) throw new InvalidOperationException("Select a panel with assigned circuits before reading its schedule.");
            // The view-scoped collector returns only the elements shown as rows of this schedule,
            // so membership is checked against circuit ids.
            var scheduled = new HashSet<long>(new FilteredElementCollector(document, schedule.Id).WhereElementIsNotElementType().Select(e => e.Id.Value));
            var profiles = new JArray();
            bool blocked = false;
            // A null selection means every eligible circuit. Duplicate keys collapse in the set.
            var selected = selectedCircuitKeys == null ? null : new HashSet<string>(selectedCircuitKeys, StringComparer.Ordinal);
            // Only true circuits with at least one connected element count; spares and spaces drop
            // out.
            var scope = circuits.Where(s => s.CircuitType == CircuitType.Circuit && s.Elements.Size > 0
                && (selected == null || selected.Contains(ConduitRackNetworkModels.Key(sourceKey, s.UniqueId))))
                .OrderBy(s => s.UniqueId, StringComparer.Ordinal).ToList();
            // A count mismatch means some selected key matched no eligible circuit. For example,
            // selecting three keys where one is a spare gives a scope of two and throws.
            if (scope.Count > 256 || (selected != null && scope.Count != selected.Count))
                throw new InvalidOperationException("Review a scope of one to 256 actual assigned circuits.");
            foreach (var circuit in scope)
            {
                var key = ConduitRackNetworkModels.Key(sourceKey, circuit.UniqueId);
                // A missing circuit is reported and skipped, so the remaining circuits are still
                // checked and every gap appears in one pass.
                if (!scheduled.Contains(circuit.Id.Value))
                {
                    diagnostics.Add(new JObject { ["key"] = key, ["message"] = "The selected schedule omits this assigned circuit." }); blocked = true; continue;
                }
                // The wire type may surface as the object itself or as an ElementId; both forms
                // are resolved.
                var wireTypeValue = Property(circuit, "WireType");
                var wireType = wireTypeValue as WireType
                    ?? (wireTypeValue is ElementId wireTypeId ? document.GetElement(wireTypeId) as WireType : null);
                var temperatureRating = Property(wireType, "TemperatureRating");
                if (temperatureRating is ElementId temperatureRatingId)
                    temperatureRating = document.GetElement(temperatureRatingId);
                var wireSizeCatalog = Property(temperatureRating, "WireSizes") as System.Collections.IEnumerable;
                var modelWireSizes = wireSizeCatalog?.Cast<object>().OfType<WireSize>().ToList() ?? new List<WireSize>();
                var conductors = new JArray();
                foreach (var role in new[] { "Hot", "Neutral", "Ground", "Other" })
                {
                    var quantityValue = Property(circuit, role + "ConductorsNumber");
                    // An absent count property becomes -1, which is rejected below. Zero means the
                    // role is unused and is skipped without blocking.
                    int quantity = quantityValue == null ? -1 : Convert.ToInt32(quantityValue, CultureInfo.InvariantCulture);
                    if (quantity == 0) continue;
                    var sizeValue = Property(circuit, role + "ConductorSize");
                    var size = sizeValue as WireSize;
                    string label = size?.Size ?? Label(sizeValue);
                    double diameter = 0; string nativeSizeName;
                    // The native conductor-size record wins over both the label and the catalog
                    // diameter when it resolves.
                    if (NativeConductorSize(document, sizeValue, out nativeSizeName, out diameter)) label = nativeSizeName;
                    // The fallback matches catalog entries on normalized labels, so "#10" and "10
                    // AWG" meet.
                    if (size == null && !string.IsNullOrEmpty(label)) size = modelWireSizes.SingleOrDefault(s => SizeKey(s.Size) == SizeKey(label));
                    if (diameter <= 0 && size != null) diameter = size.Diameter;
                    if (quantity < 0 || diameter <= 0 || double.IsNaN(diameter) || double.IsInfinity(diameter))
                    {
                        diagnostics.Add(new JObject { ["key"] = key, ["message"] = role + " conductor count/diameter is not available from this circuit and its actual wire settings. No size was inferred." });
                        blocked = true; continue;
                    }
                    // Revit diameters are in feet. For example, 0.01 ft gives 0.12 in and an area
                    // of π·0.0144/4 ≈ 0.0113 in².
                    double insulatedDiameterInches = diameter * 12;
                    // Ground is the only role marked as not current-carrying.
                    conductors.Add(new JObject { ["key"] = role + "|" + label, ["quantity"] = quantity,
                        ["areaIn2"] = Math.PI * insulatedDiameterInches * insulatedDiameterInches / 4, ["currentCarrying"] = role != "Ground",
                        ["modelSize"] = label, ["modelDiameterIn"] = insulatedDiameterInches });
                }
                // A circuit whose roles are all zero or all unresolved is blocked; when every
                // count is zero, no diagnostic is added for it.
                if (conductors.Count == 0) { blocked = true; continue; }
                // Never invent insulation thickness or ground scaling. The area provenance marks
                // these actual model sizes as not independently verified against a code table.
                profiles.Add(new JObject
                {
                    ["key"] = key, ["sharingGroup"] = key, ["conductors"] = conductors,
                    ["sourceScheduleUniqueId"] = schedule.UniqueId,
                    ["modelWireType"] = wireType?.Name,
                    ["areaProvenance"] = "actual-project-wire-size-setting-diameter-not-independent-code-table-verification"
                });
            }
            // These counts let the caller compare how many circuits were read against how many
            // were expected.
            result["readCircuitCount"] = profiles.Count;
            result["expectedCircuitCount"] = scope.Count;
            result["scheduleName"] = schedule.Name;
            result["sourceScheduleUniqueId"] = schedule.UniqueId;
            // Any gap stops the read before raceway sizing. An empty scope also lands here,
            // because it produces no profiles.
            if (blocked || profiles.Count != scope.Count || profiles.Count == 0)
            {
                result["requiresConductorAreaProfile"] = true;
                diagnostics.Add(new JObject { ["message"] = "Circuit data is incomplete. Review the actual project wire/conduit schedule or provide its missing conductor profile before automatic sizing." });
                return result;
            }

            // Raceway types come from the host document even when the schedule came from a link.
            // Only types that resolve to a ConduitType with fittings are kept.
            var types = new ConduitRackSizeCatalogReader(host).Read()["conduitTypes"].OfType<JObject>()
                .Where(t => (host.GetElement((string)t["uniqueId"]) as ConduitType)?.IsWithFitting == true).ToList();
            // With zero or several candidate types, no schedule is attached, and
            // requiresConductorAreaProfile stays false.
            if (types.Count != 1) { diagnostics.Add(new JObject { ["message"] = "Choose one native raceway standard/type explicitly before deriving a project sizing profile." }); return result; }
            // A size is kept only when both usedInSizing and usedInSizeLists are true; a missing
            // flag counts as false. clampWidthIn copies the outer diameter.
            var sizes = new JArray(((JArray)types[0]["sizes"]).OfType<JObject>()
                .Where(s => ((bool?)s["usedInSizing"] ?? false) && ((bool?)s["usedInSizeLists"] ?? false))
                .Select(s => new JObject { ["key"] = s["key"].DeepClone(), ["label"] = s["label"].DeepClone(), ["innerAreaIn2"] = s["innerAreaIn2"].DeepClone(),
                    ["outerDiameterIn"] = s["outerDiameterIn"].DeepClone(), ["clampWidthIn"] = s["outerDiameterIn"].DeepClone() }));
            // The fill fractions and rack dimensions are fixed starter values. They are marked
            // unconfirmed so that downstream steps treat them as draft.
            result["schedule"] = new JObject {
                ["scheduleName"] = schedule.Name,
                ["source"] = "Native Revit schedule " + schedule.UniqueId, ["codeEdition"] = "unconfirmed",
                ["ruleProfileConfirmed"] = false,
                ["fillLimits"] = new JObject { ["one"] = .53, ["two"] = .31, ["many"] = .40 },
                ["fillProfileStatus"] = "starter-fractions-require-project-review",
                ["rack"] = new JObject { ["maxStrutWidthIn"] = 24, ["endAllowanceIn"] = 1.5, ["clearSpacingIn"] = 1, ["tierClearanceIn"] = 6, ["strutDepthIn"] = 1.625 },
                ["racewaySizes"] = sizes,
                ["circuits"] = profiles
            };
            // A successful read still ends with a review note, and each circuit's sharing group is
            // its own key.
            diagnostics.Add(new JObject { ["message"] = "Loaded model diameters supply a numerical profile. Confirm insulation-area provenance, project fill rules, adopted code and ampacity before accepting it as design information. Circuits stay separate until an explicit sharing schedule is supplied." });
            return result;
        }
    }
}
