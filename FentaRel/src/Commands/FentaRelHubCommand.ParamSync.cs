/*
 * Parameter Sync hub actions, all replying with a JSON object carrying ok and either counts or an
 * error. Profiles are JSON field maps kept in the file at ParamSyncProfilesPath. The save action
 * replaces that file, and the walk reads two profiles back by id. The walk resolves each canonical
 * field to a parameter on every fabrication part, then compares or copies values from the source
 * profile to the target. Preview and run share that walk; only run opens a transaction and writes.
 * Two further actions ignore profiles: one binds the spool shared parameters, the other copies
 * legacy values into their FF_ successors following FFParamCompat.Legacy.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace FentaRel.Commands
{
    public partial class FentaRelHubCommand : IExternalCommand
    {
        // ================= PARAMETER SYNC =================

        /// <summary>Stores the edited profiles (the file LoadParamSyncProfiles reads).</summary>
        private static JObject ParamSyncSaveProfiles(JObject p)
        {
            // A missing, non-array or empty list is refused, so an empty save never overwrites the
            // stored profiles.
            var profiles = p?["profiles"] as JArray;
            if (profiles == null || profiles.Count == 0)
                return new JObject { ["ok"] = false, ["error"] = "No profiles to save." };
            try
            {
                // The folder is created first so the first save can write; CreateDirectory does
                // nothing when the folder already exists.
                Directory.CreateDirectory(Path.GetDirectoryName(ParamSyncProfilesPath));
                // The whole file is replaced with {"profiles": [...]}, the shape
                // ParamSyncProfileFields reads back.
                File.WriteAllText(ParamSyncProfilesPath, new JObject { ["profiles"] = profiles }.ToString(Formatting.Indented));
                return new JObject { ["ok"] = true, ["count"] = profiles.Count };
            }
            catch (Exception ex)
            {
                return new JObject { ["ok"] = false, ["error"] = ex.Message };
            }
        }

        // The field map of the profile a request names by id ("from" / "to").
        private static JObject ParamSyncProfileFields(JObject p, string key)
        {
            string id = (string)p?[key];
            // Ids compare with ordinal string equality and the first match wins on duplicates; a
            // request without the key gives a null id, which matches only a profile whose id is
            // also missing or null.
            var profile = LoadParamSyncProfiles().OfType<JObject>().FirstOrDefault(x => (string)x["id"] == id);
            // Null when no profile matches or it has no "fields" object; ParamSyncWalk treats that
            // as no profile chosen.
            return profile?["fields"] as JObject;
        }

        // A part's value of one profile field: its parameter, else the field's fallback.
        private static Parameter ParamSyncParameter(Element part, JObject field)
        {
            string name = (string)field?["param"];
            // A field without a parameter name maps to no parameter, so the walk skips it for
            // every part.
            if (string.IsNullOrEmpty(name)) return null;
            // The fallback name is tried only when the primary parameter is not found and the
            // field names a fallback.
            return FFParamCompat.GetFF(part, name)
                ?? (field["fallback"] != null ? FFParamCompat.GetFF(part, (string)field["fallback"]) : null);
        }

        /// <summary>
        /// Strings are read raw and other storage types as Revit's display text, so the walk
        /// compares values as text; a null parameter gives null.
        /// </summary>
        private static string ParamSyncText(Parameter parameter) =>
            parameter == null ? null
            : parameter.StorageType == StorageType.String ? parameter.AsString() : parameter.AsValueString();

        /// <summary>
        /// Walks every fabrication part and, per canonical field, compares the source profile's
        /// value with the target profile's; with write set, copies the differing values across.
        /// </summary>
        private static JObject ParamSyncWalk(Document doc, JObject p, bool write)
        {
            if (doc == null) return new JObject { ["ok"] = false, ["error"] = "No active document." };
            var from = ParamSyncProfileFields(p, "from");
            var to = ParamSyncProfileFields(p, "to");
            if (from == null || to == null)
                return new JObject { ["ok"] = false, ["error"] = "Choose a source and a target profile." };
            var parts = FentaRel.Helpers.ElementHelper.GetAllFabricationParts(doc) ?? new List<FabricationPart>();
            var fields = new JObject();
            int changes = 0, skipped = 0;
            // Preview passes write false and gets no transaction, so the same walk counts
            // differences without touching the model.
            Transaction t = write ? new Transaction(doc, "FentaRel — Parameter Sync") : null;
            try
            {
                t?.Start();
                foreach (var property in from.Properties())
                {
                    var target = to[property.Name] as JObject;
                    if (target == null || string.IsNullOrEmpty((string)target["param"]) || (bool?)target["readOnly"] == true) continue;
                    int differing = 0;
                    foreach (var part in parts)
                    {
                        string value = ParamSyncText(ParamSyncParameter(part, property.Value as JObject));
                        var destination = ParamSyncParameter(part, target);
                        // A part differs only when the source has a value, the target parameter
                        // exists and the texts differ; for example source "12" against target ""
                        // counts, while a null source value does not.
                        if (value == null || destination == null || ParamSyncText(destination) == value) continue;
                        differing++;
                        // Preview stops here, so its count includes values a run would later skip.
                        if (!write) continue;
                        // Only writable string parameters receive the text; numeric or read-only
                        // targets are counted as skipped rather than converted.
                        if (destination.IsReadOnly || destination.StorageType != StorageType.String) { skipped++; continue; }
                        destination.Set(value);
                        changes++;
                    }
                    // Per field, the number of parts whose values differed, whether or not they
                    // were written.
                    fields[property.Name] = differing;
                }
                // All writes of a run land in one transaction, so an exception on any part undoes
                // every part's change.
                t?.Commit();
            }
            catch (Exception ex)
            {
                // Rolls back only a started transaction, since Start itself may be what threw.
                if (t != null && t.HasStarted()) t.RollBack();
                return new JObject { ["ok"] = false, ["error"] = ex.Message };
            }
            finally { t?.Dispose(); }
            // For a preview, written and skipped stay 0.
            return new JObject { ["ok"] = true, ["fabPartCount"] = parts.Count, ["fields"] = fields, ["written"] = changes, ["skipped"] = skipped };
        }

        private static JObject ParamSyncPreview(Document doc, JObject p) => ParamSyncWalk(doc, p, false);

        private static JObject ParamSyncRun(Document doc, JObject p) => ParamSyncWalk(doc, p, true);

        /// <summary>
        /// param-sync/sync-fentarel — binds FentaRel's spool shared parameters in the project and
        /// lists the names newly bound.
        /// </summary>
        private static JObject ParamSyncBindFentaRel(Document doc)
        {
            // Binding opens a transaction, so a read-only or missing document is refused up front.
            if (doc == null || doc.IsReadOnly) return new JObject { ["ok"] = false, ["error"] = "Open an editable Revit project first." };
            try
            {
                List<string> bound;
                using (var t = new Transaction(doc, "FentaRel — Bind spool parameters"))
                {
                    t.Start();
                    bound = new FentaRel.Services.SpoolParameterService(doc.Application, doc).EnsureSpoolParametersBound();
                    t.Commit();
                }
                return new JObject { ["ok"] = true, ["bound"] = new JArray(bound) };
            }
            catch (Exception ex)
            {
                return new JObject { ["ok"] = false, ["error"] = ex.Message };
            }
        }

        /// <summary>
        /// param-sync/migrate-ff — copies each legacy SHOP_* / FentaRel_* value into its FF_*
        /// successor on every element that carries both and whose FF_ one is still empty.
        /// </summary>
        private static JObject ParamSyncMigrateFF(Document doc)
        {
            if (doc == null || doc.IsReadOnly) return new JObject { ["ok"] = false, ["error"] = "Open an editable Revit project first." };
            try
            {
                int elements = 0, copied = 0, withoutTarget = 0;
                var byParameter = new JObject();
                using (var t = new Transaction(doc, "FentaRel — Migrate parameters to FF_"))
                {
                    t.Start();
                    // Type elements are excluded; only instances are examined.
                    foreach (var e in new FilteredElementCollector(doc).WhereElementIsNotElementType())
                    {
                        bool touched = false;
                        // Each pair maps an FF_ name (the key) to its legacy name (the value).
                        foreach (var pair in FFParamCompat.Legacy)
                        {
                            var legacy = e.LookupParameter(pair.Value);
                            if (legacy == null || !legacy.HasValue) continue;
                            var target = e.LookupParameter(pair.Key);
                            // withoutTarget counts element-and-pair cases where the legacy value
                            // exists but the FF_ parameter does not, so one element can add
                            // several.
                            if (target == null) { withoutTarget++; continue; }
                            // A string that is set but empty still counts as empty and may be
                            // filled; a non-string with any value is left alone.
                            bool empty = !target.HasValue || (target.StorageType == StorageType.String && string.IsNullOrEmpty(target.AsString()));
                            // Existing FF_ values are never overwritten, and the storage types
                            // must match because each Set below takes a typed value.
                            if (!empty || target.IsReadOnly || target.StorageType != legacy.StorageType) continue;
                            switch (legacy.StorageType)
                            {
                                case StorageType.String: target.Set(legacy.AsString()); break;
                                case StorageType.Double: target.Set(legacy.AsDouble()); break;
                                case StorageType.Integer: target.Set(legacy.AsInteger()); break;
                                case StorageType.ElementId: target.Set(legacy.AsElementId()); break;
                                // Any other storage type is passed over without being counted.
                                default: continue;
                            }
                            copied++;
                            touched = true;
                            // Per FF_ name, how many elements received a copy.
                            byParameter[pair.Key] = ((int?)byParameter[pair.Key] ?? 0) + 1;
                        }
                        // elements counts elements that got at least one copy, not the copies
                        // themselves.
                        if (touched) elements++;
                    }
                    // All copies commit together; an exception leaves the using block uncommitted,
                    // and disposing a started Revit transaction rolls it back.
                    t.Commit();
                }
                return new JObject { ["ok"] = true, ["elements"] = elements, ["copied"] = copied, ["withoutTarget"] = withoutTarget, ["byParameter"] = byParameter };
            }
            catch (Exception ex)
            {
                return new JObject { ["ok"] = false, ["error"] = ex.Message };
            }
        }
    }
}
