/*
 * Hides legacy hanger shared-parameter bindings in two steps that share one inspection. Preview
 * runs Inspect and returns a per-field report plus a SHA-256 token. Apply starts a transaction,
 * reruns Inspect, and continues only if the new token equals the one from Preview. It then writes
 * each hanger's migrated state, removes the hideable bindings and rechecks the takeoff. Inspect
 * sorts each bound legacy field into hideable or retained and builds a migrated copy of each
 * FentaRel DirectShape's state. It also gathers schedules, tags and Generic Model values into the
 * JSON snapshot that Fingerprint hashes.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using Autodesk.Revit.DB;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace FentaRel.Services.Hangers
{
    // Transactional cleanup of the legacy FentaRel hanger fields. Values are copied into the hanger's
    // stored state and verified before a binding is removed.
    public static class SolidHangerLegacyCleanup
    {
        /// <summary>
        /// Caps on what the collectors gather. Each query takes more than its cap (one more, or two
        /// for the generic-model queries), so a project over the limit is rejected rather than
        /// silently truncated.
        /// </summary>
        private const int MaxGenericModels = 25000;
        private const int MaxSchedules = 2000;
        private const int MaxTags = 25000;
        private const int MaxScheduleFields = 512;
        /// <summary>
        /// Limit on the compact JSON length of a hanger state, checked both before and after
        /// migration.
        /// </summary>
        private const int MaxStateCharacters = 1048576;

        /// <summary>
        /// One legacy shared parameter that is bound in the project. CanHide starts true and Retain
        /// clears it. Reason holds the text from the most recent Retain call.
        /// </summary>
        private sealed class Field
        {
            internal string Name;
            internal Guid Guid;
            internal SharedParameterElement Parameter;
            internal Definition Definition;
            internal bool CanHide;
            internal string Reason;
        }

        /// <summary>
        /// Pairs a hanger DirectShape with the migrated state that Apply writes back and verifies.
        /// </summary>
        private sealed class Hanger
        {
            internal DirectShape Shape;
            internal JObject Migrated;
        }

        private sealed class Plan
        {
            internal readonly List<Field> Fields = new List<Field>();
            internal readonly List<Hanger> Hangers = new List<Hanger>();
            internal string Token;
            internal string Blocker;
            /// <summary>
            /// HideCount is zero whenever a blocker is set. For example, 5 fields with 2 hideable
            /// gives 2 and no blocker, but 0 (retainedCount 5) once a blocker exists.
            /// </summary>
            internal int HideCount => Blocker == null ? Fields.Count(f => f.CanHide) : 0;
            internal bool CanApply => Hangers.Count > 0 && HideCount > 0 && Blocker == null;
        }

        /// <summary>
        /// Runs Inspect without a transaction, so nothing is written. The token it returns must be
        /// passed unchanged to Apply.
        /// </summary>
        public static JObject Preview(Document document)
        {
            try
            {
                var plan = Inspect(document);
                // While a blocker is set, every field reports canHide false and shows the blocker
                // text instead of its own reason.
                var fields = new JArray(plan.Fields.Select(field => new JObject
                {
                    ["name"] = field.Name,
                    ["canHide"] = field.CanHide && plan.Blocker == null,
                    ["reason"] = plan.Blocker ?? field.Reason
                }));
                return new JObject
                {
                    ["ok"] = true,
                    ["token"] = plan.Token,
                    ["canApply"] = plan.CanApply,
                    ["hangerCount"] = plan.Hangers.Count,
                    ["fields"] = fields,
                    ["hideCount"] = plan.HideCount,
                    ["retainedCount"] = plan.Fields.Count - plan.HideCount,
                    ["message"] = plan.Blocker ?? (plan.HideCount == 0
                        ? "No unused legacy hanger fields can be hidden safely. Fields used by schedules or other model elements are retained."
                        : "The listed unused legacy fields can be hidden after their hanger values are saved and verified. Existing schedules and other model elements keep their fields.")
                };
            }
            catch (Autodesk.Revit.Exceptions.RegenerationFailedException) { throw; }
            catch (Exception exception)
            {
                // Validation failures come back as ok=false with the message. Regeneration
                // failures are rethrown by the catch above.
                return new JObject { ["ok"] = false, ["error"] = exception.Message };
            }
        }

        /// <summary>
        /// Reruns the whole inspection inside its own transaction and compares tokens, so any
        /// change to the snapshotted data since Preview aborts the cleanup.
        /// </summary>
        public static JObject Apply(Document document, string token)
        {
            try
            {
                Need(document != null, "Open a project before hiding legacy hanger fields.");
                Need(!document.IsReadOnly, "This project is read-only. No fields were changed.");
                // IsModifiable being true means another transaction is already open, and this
                // method must start its own.
                Need(!document.IsModifiable, "Finish the current Revit operation before hiding legacy hanger fields.");
                // 64 characters is the length of the hex SHA-256 string that Fingerprint produces.
                Need(token != null && token.Length == 64, "Preview the legacy fields before applying cleanup.");
                using (var transaction = new Transaction(document, "FentaRel - Hide unused legacy hanger fields"))
                {
                    transaction.Start();
                    // Inspect runs after Start so the plan reflects the model this transaction
                    // will change. Any Need failure after this point leaves the using block before
                    // commit, and the started transaction is rolled back when disposed.
                    var plan = Inspect(document);
                    Need(string.Equals(plan.Token, token, StringComparison.Ordinal),
                        "The model changed after the preview. Preview the fields again; no fields were changed.");
                    Need(plan.CanApply, plan.Blocker ?? "No unused legacy hanger fields can be hidden safely.");
                    foreach (var hanger in plan.Hangers)
                    {
                        // The state is written and then read back. Any difference from the
                        // migrated object throws before a single binding is removed.
                        SolidCatalogHangerService.WriteState(hanger.Shape, hanger.Migrated);
                        Need(JToken.DeepEquals(SolidCatalogHangerService.ReadState(hanger.Shape), hanger.Migrated),
                            "A hanger's hidden values could not be verified. No fields were hidden.");
                    }
                    // Each removal is checked three ways: the call reports success, the definition
                    // is no longer bound, and the GUID still resolves to the same
                    // SharedParameterElement, meaning only the binding went away.
                    foreach (var field in plan.Fields.Where(f => f.CanHide))
                    {
                        Need(document.ParameterBindings.Remove(field.Definition),
                            "A legacy binding could not be hidden. No changes were kept.");
                        Need(document.ParameterBindings[field.Definition] == null,
                            "A legacy field remained bound. No changes were kept.");
                        var current = SharedParameterElement.Lookup(document, field.Guid);
                        Need(current?.Id.Value == field.Parameter.Id.Value,
                            "A legacy definition changed during cleanup. No changes were kept.");
                    }
                    // The takeoff is rebuilt inside the transaction with the bindings already
                    // removed. A missing or null "complete" counts as failure.
                    Need(((bool?)SolidHangerTakeoff.Build(document)["complete"]).GetValueOrDefault(),
                        "The hanger takeoff could not be verified after hiding fields. No changes were kept.");
                    // Every verification above runs before this commit call.
                    HangerTransactionDiagnostics.Apply(transaction)
                        .CommitOrThrow(transaction, "Hide unused legacy hanger fields");
                    return new JObject
                    {
                        ["ok"] = true,
                        ["hiddenCount"] = plan.HideCount,
                        ["retainedCount"] = plan.Fields.Count - plan.HideCount
                    };
                }
            }
            catch (Autodesk.Revit.Exceptions.RegenerationFailedException) { throw; }
            catch (Exception exception)
            {
                return new JObject { ["ok"] = false, ["error"] = exception.Message };
            }
        }

        /// <summary>
        /// Single guard used throughout. The message becomes the error text returned by Preview or
        /// Apply.
        /// </summary>
        private static void Need(bool valid, string message)
        {
            if (!valid)
            {
                throw new InvalidOperationException(message);
            }
        }

        /// <summary>
        /// Archives one parameter as JSON. A missing parameter gives present=false, and a parameter
        /// without a value has no "value" key. ElementId values are stored as their numeric Value.
        /// </summary>
        private static JObject Value(Parameter parameter)
        {
            if (parameter == null)
            {
                return new JObject { ["present"] = false };
            }
            var value = new JObject { ["present"] = true, ["hasValue"] = parameter.HasValue, ["storageType"] = parameter.StorageType.ToString() };
            if (!parameter.HasValue)
            {
                return value;
            }
            switch (parameter.StorageType)
            {
                case StorageType.String:
                    value["value"] = parameter.AsString();
                    break;
                case StorageType.Integer:
                    value["value"] = parameter.AsInteger();
                    break;
                case StorageType.Double:
                    {
                        // A NaN or infinite double stops the whole inspection rather than being
                        // archived.
                        var number = parameter.AsDouble();
                        Need(!double.IsNaN(number) && !double.IsInfinity(number),
                            "A legacy hanger value is nonfinite. Review the existing fields before cleanup.");
                        value["value"] = number;
                        break;
                    }
                case StorageType.ElementId:
                    value["value"] = parameter.AsElementId().Value;
                    break;
                default:
                    throw new InvalidOperationException(
                        "A legacy hanger value has an unsupported storage type. No fields can be hidden safely.");
            }
            return value;
        }

        /// <summary>
        /// Produces a canonical compact string by sorting object properties ordinally at every
        /// depth while keeping array order. For example, {"b":1,"a":{"d":2,"c":3}} becomes
        /// {"a":{"c":3,"d":2},"b":1}, so insertion order never changes the hash.
        /// </summary>
        private static string Canonical(JToken value)
        {
            if (value is JObject obj)
            {
                var ordered = new JObject();
                foreach (var property in obj.Properties().OrderBy(property => property.Name, StringComparer.Ordinal))
                {
                    ordered[property.Name] = JToken.Parse(Canonical(property.Value));
                }
                return ordered.ToString(Formatting.None);
            }
            if (value is JArray array)
            {
                return new JArray(array.Select(item => JToken.Parse(Canonical(item)))).ToString(Formatting.None);
            }
            // A null token is written as the literal null.
            return (value ?? JValue.CreateNull()).ToString(Formatting.None);
        }

        /// <summary>
        /// Hashes the canonical UTF-8 text. BitConverter gives uppercase hex pairs joined by
        /// dashes; removing the dashes leaves 32 bytes as 64 characters, the length Apply checks
        /// for.
        /// </summary>
        private static string Fingerprint(JObject data)
        {
            using (var sha = SHA256.Create())
            {
                return BitConverter.ToString(sha.ComputeHash(Encoding.UTF8.GetBytes(Canonical(data)))).Replace("-", string.Empty);
            }
        }

        /// <summary>
        /// Builds the plan and the snapshot together. The sections are, in order: definitions,
        /// schedules, hangers, tags, Generic Model values and blocker. Fields are only demoted
        /// through Retain and are never re-enabled.
        /// </summary>
        private static Plan Inspect(Document document)
        {
            Need(document != null, "Open a project before reviewing legacy hanger fields.");
            var plan = new Plan();
            // The document's hash code, title and path are part of the hash, so a token only
            // matches the same document object at the same title and path.
            var data = new JObject { ["cleanupVersion"] = 1, ["document"] = document.GetHashCode().ToString(CultureInfo.InvariantCulture), ["title"] = document.Title, ["path"] = document.PathName };
            var definitions = new JArray();
            var genericCategoryId = document.Settings.Categories[BuiltInCategory.OST_GenericModel].Id.Value;
            // Iterating in ordinal key order keeps the snapshot, and therefore the token,
            // deterministic.
            foreach (var entry in SolidHangerLegacyFields.All.OrderBy(field => field.Key, StringComparer.Ordinal))
            {
                var current = SharedParameterElement.Lookup(document, entry.Value);
                var summary = new JObject
                {
                    ["name"] = entry.Key,
                    ["guid"] = entry.Value.ToString("D"),
                    ["definitionId"] = current?.Id.Value
                };
                definitions.Add(summary);
                // Definitions that are missing or unbound are still recorded in the snapshot but
                // never become fields, because there is no binding to hide.
                if (current == null) continue;
                var definition = current.GetDefinition();
                summary["actualName"] = definition.Name;
                summary["dataType"] = definition.GetDataType().TypeId;
                var binding = document.ParameterBindings[definition];
                summary["bindingType"] = binding?.GetType().FullName;
                if (binding is ElementBinding elementBinding)
                {
                    summary["categories"] = new JArray(elementBinding.Categories.Cast<Category>().Select(category => category.Id.Value).OrderBy(id => id));
                }
                if (binding == null) continue;
                // A field starts hideable, and the checks below demote it. RodLength is always
                // kept, then come a name mismatch, an unexpected definition, and a binding other
                // than an instance binding to Generic Models alone.
                var field = new Field { Name = entry.Key, Guid = entry.Value, Parameter = current, Definition = definition, CanHide = true, Reason = "Unused legacy hanger field; values will be preserved in hidden model data." };
                plan.Fields.Add(field);
                if (entry.Key == SolidHangerDefinitions.RodLength)
                {
                    Retain(field, "Current hanger schedule field. Its binding is kept.");
                    continue;
                }
                if (!string.Equals(definition.Name, entry.Key, StringComparison.Ordinal))
                {
                    Retain(field, "The known GUID has another name. Its existing definition is preserved."); continue;
                }
                if (!SolidHangerLegacyFields.IsExpected(document, entry.Value, entry.Key))
                {
                    Retain(field, "The field's data type differs from the reviewed hanger definition. Its existing binding is preserved."); continue;
                }
                // Only an InstanceBinding whose single category is Generic Models qualifies. A
                // binding to Generic Models and Pipes has Size 2 and is retained.
                if (!(binding is InstanceBinding instance) || instance.Categories.Size != 1 ||
                    instance.Categories.Cast<Category>().Single().Id.Value != genericCategoryId)
                    Retain(field, "The field is type-bound or shared with other categories. Its existing binding is preserved.");
            }
            data["definitions"] = definitions;

            // Schedules are ordered by id so the snapshot is stable from run to run.
            var schedules = new FilteredElementCollector(document).OfClass(typeof(ViewSchedule)).Cast<ViewSchedule>()
                .OrderBy(schedule => schedule.Id.Value).Take(MaxSchedules + 1).ToList();
            Need(schedules.Count <= MaxSchedules, "This project has too many schedules for a safe bounded cleanup. No fields were changed.");
            var scheduleValues = new JArray();
            // Keyed by the SharedParameterElement id, which is the id a schedule field reports as
            // its ParameterId.
            var legacyFieldMap = plan.Fields.ToDictionary(field => field.Parameter.Id.Value);
            foreach (var schedule in schedules)
            {
                // Every field of every schedule is recorded. Any field that points at a legacy
                // parameter keeps that parameter bound.
                var fields = schedule.Definition.GetFieldOrder();
                Need(fields.Count <= MaxScheduleFields, "A project schedule has too many fields for a safe cleanup. No fields were changed.");
                var fieldValues = new JArray();
                foreach (var fieldId in fields)
                {
                    var fieldDefinition = schedule.Definition.GetField(fieldId);
                    fieldValues.Add(new JObject { ["fieldId"] = fieldId.IntegerValue, ["parameterId"] = fieldDefinition.ParameterId.Value });
                    if (legacyFieldMap.TryGetValue(fieldDefinition.ParameterId.Value, out var retained))
                    {
                        Retain(retained, "Used by an existing Revit schedule. Its field and values are preserved.");
                    }
                }
                scheduleValues.Add(new JObject { ["scheduleId"] = schedule.Id.Value, ["name"] = schedule.Name, ["fields"] = fieldValues });
            }
            data["schedules"] = scheduleValues;

            // Hangers are identified by the DirectShape ApplicationId, not by category.
            var genericModels = new FilteredElementCollector(document).OfClass(typeof(DirectShape))
                .Cast<DirectShape>().Where(shape => shape.ApplicationId == SolidCatalogHangerService.AppId)
                .OrderBy(shape => shape.Id.Value).Take(MaxGenericModels + 2).ToList();
            Need(genericModels.Count <= MaxGenericModels,
                "This project has too many hanger records for a safe bounded cleanup. No fields were changed.");
            var genericModelIds = new HashSet<long>(genericModels.Select(shape => shape.Id.Value));
            var hangerValues = new JArray();
            foreach (var shape in genericModels)
            {
                // The host identity must read successfully, with a non-blank level and a blank
                // type. Anything else blocks inspection.
                Need(SolidCatalogHangerService.ReadHostIdentity(shape, out var level, out var type),
                    "A hanger's host record is missing or ambiguous. Review the hanger takeoff before hiding fields.");
                Need(!string.IsNullOrWhiteSpace(level) && string.IsNullOrWhiteSpace(type),
                    "A hanger's committed state is not recognized. Resolve it before hiding fields.");
                var state = SolidCatalogHangerService.ReadState(shape);
                Need(state != null && state.ToString(Formatting.None).Length <= MaxStateCharacters,
                    "A hanger's committed state is not recognized. Resolve it before hiding fields.");
                // The state is cloned so the snapshot keeps the original while Apply writes the
                // migrated copy.
                var migrated = (JObject)state.DeepClone();
                Need(migrated["report"] == null || migrated["report"] is JObject,
                    "A hanger's committed state is not recognized. Resolve it before hiding fields.");
                // A missing report is created. A report that is not an object was already rejected
                // above.
                var report = migrated["report"] as JObject ?? new JObject();
                migrated["report"] = report;
                var legacy = new JObject();
                // Every legacy GUID is archived under its "D" string. A value is copied into
                // report only when it exists, the definition is expected, the storage is String,
                // Double or Integer, and report has no non-null entry for that name. An existing
                // report value always wins, and ElementId values are archived but never copied.
                foreach (var field in SolidHangerLegacyFields.All.OrderBy(field => field.Key, StringComparer.Ordinal))
                {
                    var parameter = shape.get_Parameter(field.Value);
                    var archived = Value(parameter);
                    legacy[field.Value.ToString("D")] = new JObject { ["name"] = field.Key, ["parameter"] = archived };
                    if (archived["hasValue"]?.Type == JTokenType.Boolean && (bool)archived["hasValue"]
                        && SolidHangerLegacyFields.IsExpected(document, field.Value, field.Key)
                        && (parameter.StorageType == StorageType.String || parameter.StorageType == StorageType.Double || parameter.StorageType == StorageType.Integer)
                        && (report[field.Key] == null || report[field.Key].Type == JTokenType.Null))
                        report[field.Key] = archived["value"]?.DeepClone();
                }
                // When rodData is absent, a non-blank FF_RodData string is parsed as a JSON
                // object. Text that is not a JSON object throws and ends the inspection.
                if (migrated["rodData"] == null && report["FF_RodData"]?.Type == JTokenType.String
                    && !string.IsNullOrWhiteSpace((string)report["FF_RodData"]))
                {
                    migrated["rodData"] = JObject.Parse((string)report["FF_RodData"]);
                }
                Need(migrated["legacySharedParameters"] == null || migrated["legacySharedParameters"] is JObject,
                    "A hanger's committed state is not recognized. Resolve it before hiding fields.");
                // The first migration stores the full archive. Later runs only merge into the
                // existing snapshot.
                if (!(migrated["legacySharedParameters"] is JObject existingSnapshot))
                {
                    migrated["legacySharedParameters"] = legacy;
                }
                else
                {
                    var changed = new JObject();
                    // Only parameters present on the shape are merged. A GUID the snapshot lacks
                    // is added. A GUID with a different archive keeps its old snapshot entry and
                    // records the new one in changed.
                    foreach (var property in legacy.Properties().Where(value => value.Value["parameter"]?["present"]?.Value<bool>() == true))
                    {
                        if (existingSnapshot[property.Name] == null)
                        {
                            existingSnapshot[property.Name] = property.Value.DeepClone();
                        }
                        else if (!JToken.DeepEquals(existingSnapshot[property.Name], property.Value))
                        {
                            changed[property.Name] = property.Value.DeepClone();
                        }
                    }
                    if (changed.Count > 0)
                    {
                    Need(migrated["legacySharedParameterHistory"] == null || migrated["legacySharedParameterHistory"] is JArray,
                        "A hanger's committed state is not recognized. Resolve it before hiding fields.");
                        var history = migrated["legacySharedParameterHistory"] as JArray ?? new JArray();
                        // Consecutive identical changes are recorded once. For example, if a value
                        // moved from 10 to 12, the history gets one {12} entry; a second run that
                        // still sees 12 matches the last entry and adds nothing.
                        if (history.Count == 0 || !JToken.DeepEquals(history.Last, changed))
                        {
                            history.Add(changed);
                        }
                        migrated["legacySharedParameterHistory"] = history;
                    }
                }
                // Set only when missing, so an existing version number is never overwritten.
                if (migrated["reportStorageVersion"] == null)
                {
                    migrated["reportStorageVersion"] = 1;
                }
                // The size is checked again because migration adds the archive and history.
                Need(migrated.ToString(Formatting.None).Length <= MaxStateCharacters,
                    "A hanger's committed state is not recognized. Resolve it before hiding fields.");
                plan.Hangers.Add(new Hanger { Shape = shape, Migrated = migrated });
                // The snapshot holds the original state and the archived values. Since the
                // migration is deterministic, the same inputs give the same token.
                hangerValues.Add(new JObject { ["elementId"] = shape.Id.Value, ["uniqueId"] = shape.UniqueId,
                    ["state"] = state.DeepClone(), ["legacyValues"] = legacy });
            }
            data["hangers"] = hangerValues;

            var tags = new FilteredElementCollector(document).OfClass(typeof(IndependentTag)).Cast<IndependentTag>()
                .OrderBy(tag => tag.Id.Value).Take(MaxTags + 1).ToList();
            Need(tags.Count <= MaxTags, "This project has too many tags for a safe bounded cleanup. No fields were changed.");
            var supportTags = new JArray();
            foreach (var tag in tags)
            {
                // Targets are de-duplicated and sorted so the snapshot does not depend on the
                // order the tag reports them.
                var targets = tag.GetTaggedLocalElementIds().Select(id => id.Value).Distinct().OrderBy(id => id).ToList();
                if (!targets.Any(genericModelIds.Contains)) continue;
                supportTags.Add(new JObject { ["tagId"] = tag.Id.Value, ["uniqueId"] = tag.UniqueId, ["typeId"] = tag.GetTypeId().Value, ["targets"] = new JArray(targets) });
            }
            // Any tag on a FentaRel hanger keeps every field, since a tag label may read any of
            // them.
            if (supportTags.Count > 0)
                foreach (var field in plan.Fields.Where(field => field.CanHide))
                    Retain(field, "A tag references a FentaRel support; preserve fields until tag dependencies are reviewed.");
            // Only tags that reference a hanger id are recorded.
            data["supportTags"] = supportTags;

            // Scans every non-type Generic Model element, hangers included, and records each
            // planned field's value on it.
            var elements = new FilteredElementCollector(document).OfCategory(BuiltInCategory.OST_GenericModel)
                .WhereElementIsNotElementType().Cast<Element>().OrderBy(element => element.Id.Value).Take(MaxGenericModels + 2).ToList();
            Need(elements.Count <= MaxGenericModels,
                "This project has too many Generic Models for a safe bounded cleanup. No fields were changed.");
            var values = new JArray();
            foreach (var element in elements)
            {
                var row = new JObject();
                foreach (var field in plan.Fields)
                {
                    var parameter = element.get_Parameter(field.Guid);
                    row[field.Guid.ToString("D")] = Value(parameter);
                    // Hangers are exempt because their values are migrated. RodLength is exempt
                    // because it is always retained.
                    var usesLegacy = genericModelIds.Contains(element.Id.Value)
                        || field.Name == SolidHangerDefinitions.RodLength;
                    if (!usesLegacy && parameter?.HasValue == true)
                    {
                        // This overwrites any earlier reason. A field kept by a schedule that also
                        // has a value here ends up with this reason.
                        Retain(field, "Contains a value on another Generic Model. Its existing binding and values are preserved.");
                    }
                }
                values.Add(new JObject { ["elementId"] = element.Id.Value, ["uniqueId"] = element.UniqueId, ["values"] = row });
            }
            data["genericModels"] = values;

            // Only the first matching blocker applies: read-only, then no hangers, then an
            // incomplete takeoff.
            if (document.IsReadOnly) plan.Blocker = "This project is read-only. Existing project fields were preserved.";
            else if (plan.Hangers.Count == 0) plan.Blocker = "No FentaRel DirectShape hangers were found. Existing project fields were preserved.";
            else if (SolidHangerTakeoff.Build(document)["complete"]?.Value<bool>() != true) plan.Blocker = "The hanger takeoff has unresolved records. Resolve them before hiding legacy fields.";
            // The blocker is hashed with everything else, so it also affects the token.
            data["blocker"] = plan.Blocker;
            // The token is computed last, over every snapshot section.
            plan.Token = Fingerprint(data);
            return plan;
        }

        /// <summary>
        /// Marks the field as kept. Later calls replace the reason, so the last applicable rule is
        /// the one reported.
        /// </summary>
        private static void Retain(Field field, string reason)
        {
            field.CanHide = false;
            field.Reason = reason;
        }
    }
}
