/*
 * Builds a conduit layout schedule for one panel from explicit user-chosen native conduit types
 * and nominal sizes, then runs it through ConduitPrescribedSchedulePlanner and rechecks the plan
 * it returns. Create validates the choices, the loaded size catalog and the fresh circuit metadata
 * through Need, which throws on the first failed rule. The catch turns that throw into a single
 * diagnostic, so the result keeps ok=false. Circuit roles come from each circuit's loadRole, or
 * from ConduitLightingRolePolicy.Classify when lighting opt-in is set. Each used role must resolve
 * to exactly one enabled catalog size before the schedule is planned.
 */
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Electrical;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.Linq;

namespace FentaRel.Services.Electrical
{
    public static class ConduitUserPrescribedScheduleFactory
    {
        /// <summary>
        /// Convenience overload that passes null for freshMembers, which is only handed on to the
        /// lighting classifier.
        /// </summary>
        public static JObject Create(JObject choices, JObject loadedCatalog, JArray freshCircuitMetadata) =>
            Create(choices, loadedCatalog, freshCircuitMetadata, null);

        /// <summary>
        /// Returns the result object in every case; callers read ok and diagnostics rather than
        /// catching exceptions.
        /// </summary>
        public static JObject Create(JObject choices, JObject loadedCatalog, JArray freshCircuitMetadata, JArray freshMembers)
        {
            // Every validation goes through this, and its message becomes the diagnostic text in
            // the catch below.
            void Need(bool value, string message)
            {
                if (!value)
                {
                    throw new InvalidOperationException(message);
                }
            }

            var diagnostics = new JArray();
            // Every flag starts false and is set true only after every check has passed, so any
            // throw leaves a result that cannot be applied; diagnostics is the same array instance
            // the catch appends to.
            var result = new JObject
            {
                ["ok"] = false,
                ["completeInventoryProposal"] = false,
                ["canApply"] = false,
                ["diagnostics"] = diagnostics,
                ["scope"] = "User-prescribed layout sizes only. Conductor fill, ampacity, code compliance, clamp width, fitting availability and native route fit require separate verification."
            };
            try
            {
                // The token type must be Boolean, so a string "true" or the number 1 is rejected,
                // and a null choices object fails here before any later dereference.
                Need(choices?["userPrescribedLayoutOptIn"]?.Type == JTokenType.Boolean && (bool)choices["userPrescribedLayoutOptIn"], "Explicit Boolean userPrescribedLayoutOptIn=true is required; no size defaults are applied.");
                Need(!string.IsNullOrWhiteSpace((string)choices["source"]), "Record the explicit user instruction/source for prescribed layout sizes.");
                // A missing ok counts as false and a missing truncated counts as not truncated.
                Need(((bool?)loadedCatalog?["ok"]).GetValueOrDefault() && !((bool?)loadedCatalog["truncated"]).GetValueOrDefault(), "A complete actual loaded size catalog is required.");
                // Requires between 1 and 1000 entries, all JSON objects.
                Need(freshCircuitMetadata != null && freshCircuitMetadata.Count > 0 && freshCircuitMetadata.Count <= 1000 &&
                    freshCircuitMetadata.All(static c => c is JObject), "Provide one panel's bounded fresh circuit metadata, including actual member identities.");
                var fresh = freshCircuitMetadata.OfType<JObject>().ToList();
                // Keys are compared ordinally, so "A" and "a" count as different circuits;
                // uniqueness lets the Add below never collide.
                Need(fresh.All(c => !string.IsNullOrWhiteSpace((string)c["key"])) && fresh.Select(c => (string)c["key"]).Distinct(StringComparer.Ordinal).Count() == fresh.Count, "Circuit identities must be present and unique.");
                // Only real circuits with at least one member are planned; the rest are reported
                // as excluded keys at the end.
                var scope = fresh.Where(c => (string)c["circuitType"] == "Circuit" && ((c["members"] as JArray)?.Count ?? 0) > 0).ToList();
                Need(scope.Count > 0, "No actual assigned nonempty circuits in the selected panel scope.");
                // Each scoped circuit must have its membership read and must be owned by its own
                // base panel.
                Need(scope.All(c => (string)c["membershipStatus"] == "read" && !string.IsNullOrWhiteSpace((string)c["panelKey"]) && (string)c["panelKey"] == (string)c["baseEquipmentKey"]),
                    "Actual membership/base-panel ownership must be complete before assigning layout sizes.");
                Need(scope.Select(c => (string)c["panelKey"]).Distinct(StringComparer.Ordinal).Count() == 1, "Create one panel schedule at a time; grouping cannot cross panels.");
                Need(scope.All(c => (string)c["loadRole"] == "branch-load" || (string)c["loadRole"] == "equipment-feed"),
                    "Unknown actual load role cannot receive a branch or feeder size automatically.");
                // Maps each scoped circuit key to the role that picks its size; the lighting path
                // may overwrite entries.
                var layoutRoles = new Dictionary<string, string>(StringComparer.Ordinal);
                foreach (var circuit in scope)
                {
                    layoutRoles.Add((string)circuit["key"], (string)circuit["loadRole"]);
                }

                // True only for an explicit Boolean true; an absent property takes the legacy path
                // below.
                bool lightingOptIn = choices["lightingRoleOptIn"] is { Type: JTokenType.Boolean } &&
                    (bool)choices["lightingRoleOptIn"];
                // A present but non-Boolean value, including an explicit JSON null, is rejected
                // rather than read as false.
                if (choices["lightingRoleOptIn"] is not null)
                {
                    Need(choices["lightingRoleOptIn"].Type == JTokenType.Boolean, "lightingRoleOptIn must be an explicit Boolean.");
                }

                if (lightingOptIn)
                {
                    var native = ConduitLightingRolePolicy.Classify(freshCircuitMetadata, freshMembers);
                    Need((bool)native["ok"], "Fresh native lighting proof unavailable: " + native["diagnostics"]);
                    result["lightingDiagnostics"] = native["diagnostics"].DeepClone();
                    result["circuitLayoutRoles"] = native["roles"].DeepClone();
                    foreach (var evidence in ((JArray)native["roles"]).OfType<JObject>())
                    {
                        // Overwrites the default loadRole with the classifier's role for each
                        // returned circuit key.
                        layoutRoles[(string)evidence["circuitKey"]] = (string)evidence["role"];
                    }
                }
                else
                {
                    result["lightingDiagnostics"] = new JArray();
                    // Records the unchanged loadRole of each scoped circuit so the output always
                    // carries a role list.
                    result["circuitLayoutRoles"] = new JArray(scope.Select(c => new JObject
                    {
                        ["circuitKey"] = c["key"].DeepClone(),
                        ["role"] = c["loadRole"].DeepClone(),
                        ["status"] = "legacy-lighting-opt-in-absent",
                        ["provenance"] = "Existing branch/feed preset behavior retained"
                    }));
                }

                var sizes = new JArray();
                var bindings = new JArray();
                var roleKeys = new Dictionary<string, string>(StringComparer.Ordinal);
                // A role with no scoped circuit is skipped, so its choice object ("branch",
                // "equipmentFeed" or "lighting") may be absent.
                foreach (var role in new[] { "branch-load", "equipment-feed", "lighting" })
                {
                    if (!scope.Any(c => layoutRoles[(string)c["key"]] == role)) continue;
                    var selected = choices[role == "branch-load" ? "branch" : role == "lighting" ? "lighting" : "equipmentFeed"] as JObject;
                    Need(selected != null, "Each actual role needs an explicit editable native type/nominal-size choice.");
                    string typeUid = (string)selected["conduitTypeUniqueId"];
                    var nominalToken = selected["nominalDiameterIn"];
                    // The nominal size must be a JSON number; a string such as "0.75" fails here.
                    Need(!string.IsNullOrWhiteSpace(typeUid) && nominalToken != null && (nominalToken.Type == JTokenType.Float || nominalToken.Type == JTokenType.Integer), "Choose an exact loaded native type and numeric nominal size for each role.");
                    double nominal = (double)nominalToken;
                    Need(!double.IsNaN(nominal) && !double.IsInfinity(nominal) && nominal > 0, "Role nominal diameter must be finite and positive.");

                    var types = ((JArray)loadedCatalog["conduitTypes"]).OfType<JObject>().Where(t => (string)t["uniqueId"] == typeUid).ToList();
                    Need(types.Count == 1 && !((bool?)types[0]["truncated"]).GetValueOrDefault(), "The exact selected loaded conduit type is missing, duplicate or truncated.");
                    // Matches within 1e-8, and both enable flags must be exactly true, so a size
                    // with a missing flag never qualifies; for example, nominal 0.75 matches only
                    // a size listing 0.75.
                    var matches = ((JArray)types[0]["sizes"]).OfType<JObject>().Where(s => Math.Abs((double)s["nominalDiameterIn"] - nominal) < 1e-8 && (bool?)s["usedInSizing"] == true && (bool?)s["usedInSizeLists"] == true).ToList();
                    Need(matches.Count == 1, "The selected nominal size is not uniquely enabled in the exact native type; no replacement size is inferred.");
                    var size = matches[0];
                    double outsideDiameter = (double)size["outerDiameterIn"];
                    Need(!double.IsNaN(outsideDiameter) && !double.IsInfinity(outsideDiameter) && outsideDiameter > 0, "Actual loaded outside diameter is unavailable.");
                    string key = (string)size["key"];
                    Need(!string.IsNullOrWhiteSpace(key), "Native size key is required.");
                    // Each role is visited once, so this Add cannot hit a duplicate.
                    roleKeys.Add(role, key);
                    // Two roles choosing the same size key share one size and one binding; the
                    // binding keeps the first role's type id.
                    if (!((JArray)sizes).OfType<JObject>().Any(s => (string)s["key"] == key))
                    {
                        sizes.Add(new JObject
                        {
                            ["key"] = key,
                            ["label"] = size["label"]?.DeepClone() ?? new JValue(nominal + " in"),
                            ["outerDiameterIn"] = outsideDiameter,
                            ["clampWidthIn"] = outsideDiameter,
                            ["dimensionProvenance"] = "Exact loaded native conduit OD; clamp-specific envelope not supplied"
                        });
                        bindings.Add(new JObject
                        {
                            ["racewaySizeKey"] = key,
                            ["conduitTypeUniqueId"] = typeUid,
                            ["nominalDiameterFt"] = nominal / 12.0,
                            ["outerDiameterFt"] = outsideDiameter / 12.0
                        });
                    }
                }

                // Only the presence of a rack object is checked here; its dimensions are passed to
                // the planner as given.
                Need(choices["rack"] is JObject, "Explicit <=24-inch rack packing dimensions are required.");
                var schedule = new JObject
                {
                    ["mode"] = "prescribed-raceways",
                    ["scheduleName"] = lightingOptIn ? "Explicit user-prescribed lighting/branch/feed layout" : "Explicit user-prescribed branch/feed layout",
                    ["source"] = choices["source"].DeepClone(),
                    ["codeEdition"] = "unconfirmed",
                    ["grouping"] = new JObject { ["mode"] = "compatible-circuits", ["maxCircuitsPerRaceway"] = 3 },
                    ["rack"] = choices["rack"].DeepClone(),
                    ["racewaySizes"] = sizes,
                    ["circuits"] = new JArray(scope.Select(c => new JObject { ["key"] = c["key"].DeepClone(), ["prescribedRacewaySizeKey"] = roleKeys[layoutRoles[(string)c["key"]]] }))
                };
                if (lightingOptIn)
                {
                    foreach (var circuit in ((JArray)schedule["circuits"]).OfType<JObject>())
                    {
                        // Tags each circuit with a role-based sharing group for the planner when
                        // native lighting roles are in use.
                        circuit["sharingGroup"] = "native-layout-role:" + layoutRoles[(string)circuit["key"]];
                    }
                }
                var plan = ConduitPrescribedSchedulePlanner.Plan(schedule, freshCircuitMetadata);
                // The plan must report both ok and a complete inventory; its diagnostics are
                // appended to the message.
                Need(((bool?)plan["ok"]).GetValueOrDefault() && ((bool?)plan["completeInventoryProposal"]).GetValueOrDefault(), "Explicit native sizes cannot form a complete <=24-inch layout: " + plan["diagnostics"]);
                var actualPlan = ((JArray)plan["conduits"]).OfType<JObject>().ToList();
                var inventory = actualPlan.SelectMany(static b => ((JArray)b["circuitKeys"]).Values<string>()).ToList();
                // Equal counts, distinct counts and containment together mean every scoped key
                // appears exactly once and no other key appears.
                Need(inventory.Count == scope.Count && inventory.Distinct(StringComparer.Ordinal).Count() == scope.Count && scope.All(c => inventory.Contains((string)c["key"])), "Prescribed layout did not retain every actual scoped circuit exactly once.");
                foreach (var bank in actualPlan)
                {
                    var keys = ((JArray)bank["circuitKeys"]).Values<string>().ToList();
                    // Each bank must hold one to three circuits.
                    Need(keys.Count >= 1 && keys.Count <= 3, "A branch bank exceeded the explicit three-circuit limit.");
                    // Uses the metadata loadRole, not the layout role, so an equipment feed must
                    // sit alone in its bank.
                    if (keys.Any(k => (string)scope.Single(c => (string)c["key"] == k)["loadRole"] == "equipment-feed"))
                    {
                        Need(keys.Count == 1, "Actual equipment feeds must remain dedicated.");
                    }
                }

                // Reached only after every check above has passed.
                result["ok"] = true;
                result["completeInventoryProposal"] = true;
                result["schedule"] = schedule;
                result["sizeBindings"] = bindings;
                result["layout"] = plan;
                result["userChoices"] = choices.DeepClone();
                result["scopeCircuitKeys"] = new JArray(scope.Select(c => (string)c["key"]));
                // Excluded keys are the fresh circuits left out of scope, such as non-circuit
                // entries or circuits with no members.
                result["excludedCircuitKeys"] = new JArray(fresh.Where(c => !scope.Contains(c)).Select(c => (string)c["key"]));
                result["nativeBindingStatus"] = "Exact catalog identities and OD recorded; fresh native type/fitting/route verification required before construction";
            }
            catch (Exception ex)
            {
                // Only the exception message is kept, for any exception type, including failed
                // casts on malformed JSON.
                diagnostics.Add(new JObject { ["code"] = "user-prescribed-layout-unavailable", ["message"] = ex.Message });
            }
            return result;
        }
    }
}
