using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.ExtensibleStorage;
using FentaRel.Models;
using Newtonsoft.Json.Linq;

namespace FentaRel.Services
{
    /// <summary>
    /// Equipment Importer's Revit-side logic: enumerate placed MEP
    /// equipment in the document, match xlsx rows to elements by a key column
    /// (looked up by Mark, then by Type Mark), preview current vs. new
    /// values, and write in ONE transaction.
    /// </summary>
    public class EquipmentImportService
    {
        /// <summary>A placed MEP equipment element, flattened for the JS table.</summary>
        public class LoadedEquipment
        {
            public long Id;
            public string Mark;
            public string TypeMark;
            public string Family;
            public string Type;
            public string Category;
            public string Level;
        }

        /// <summary>One xlsx row matched to an element (or unmatched).</summary>
        public class MatchRow
        {
            public int XlsxRowIndex;      // row index in the original xlsxRows array
            public string Key;            // the Mark/TypeMark value from the xlsx row
            public long? ElementId;       // null = unmatched
            public string Family;
            public string Type;
            // scope param name -> new (xlsx) value string / current value string
            public Dictionary<string, string> NewValues = new Dictionary<string, string>();
            public Dictionary<string, string> CurrentValues = new Dictionary<string, string>();
        }

        /// <summary>Column mapping sent by the JS table: xlsx header -> param + scope.</summary>
        public class ColumnMap
        {
            public string Header;    // xlsx column header
            public string ParamName; // canonical parameter name (target)
            public string Scope;     // "Instance" or "Type"
            /// <summary>
            /// OPTIONAL: when set, the number read out of the row is converted
            /// into the parameter's INTERNAL unit by this factor:
            /// internal = (number) * UnitFactor. Null = the number or text goes
            /// straight into the parameter. A yes/no answer is a number: 1 = yes.
            /// </summary>
            public double? UnitFactor;
        }

        public class MatchResult
        {
            public string KeyColumn;
            public List<MatchRow> Matched = new List<MatchRow>();
            public List<MatchRow> UnmatchedRows = new List<MatchRow>();
            public List<LoadedEquipment> UnmatchedEquipment = new List<LoadedEquipment>();
            // family-name hints extracted from unmatched mark strings, with counts
            public Dictionary<string, int> MissingFamilyHints = new Dictionary<string, int>();
        }

        /// <summary>One element's commit outcome, for the log.</summary>
        public class CommitOutcome
        {
            public int XlsxRowIndex;
            public long ElementId;
            public int Written;
            public int Skipped;
            public List<string> SkipReasons = new List<string>();
        }

        public class CommitReport
        {
            public int Matched;
            public int RowsWritten;
            public int ParamsWritten;
            public int ParamsSkipped;
            public string Error;
            public List<CommitOutcome> Outcomes = new List<CommitOutcome>();
        }

        // Placed MEP equipment categories enumerated when the caller passes none.
        private static readonly BuiltInCategory[] DefaultCategories =
        {
            BuiltInCategory.OST_MechanicalEquipment,
            BuiltInCategory.OST_DuctTerminal,
            BuiltInCategory.OST_FireAlarmDevices,
        };

        // Fixed GUID of the schema that marks schedules created by the
        // Equipment Importer, so a schedule found by name can be told apart
        // from one the user made. Never change.
        private static readonly Guid ImportScheduleSchemaId =
            new Guid("403A6D09-5003-4A9A-9430-9F8F74D73E60");

        public List<LoadedEquipment> LoadEquipment(
            Document doc,
            System.Collections.Generic.IList<BuiltInCategory> categoriesOpt = null)
        {
            var cats = (categoriesOpt != null && categoriesOpt.Count > 0)
                ? categoriesOpt.ToArray()
                : DefaultCategories;
            var filter = new ElementMulticategoryFilter(cats);
            var elements = new FilteredElementCollector(doc)
                .WhereElementIsNotElementType()
                .WherePasses(filter)
                .Cast<Element>();
            var list = new List<LoadedEquipment>();
            foreach (var el in elements)
            {
                var fi = el as FamilyInstance;
                var type = fi?.Symbol;
                list.Add(new LoadedEquipment
                {
                    Id = el.Id.IntegerValueCompat(),
                    Mark = ReadStringParam(el, BuiltInParameter.ALL_MODEL_MARK),
                    TypeMark = type != null ? ReadStringParam(type, BuiltInParameter.ALL_MODEL_TYPE_MARK) : "",
                    Family = type?.FamilyName ?? "",
                    Type = type?.Name ?? "",
                    Category = el.Category?.Name ?? "",
                    Level = ReadLevelName(doc, el),
                });
            }
            return list;
        }

        /// <summary>
        /// Computes the match and the per-row current vs. new values without
        /// writing anything. keyColumn: the xlsx column the rows key on; its
        /// value is looked up by Mark first, then by Type Mark.
        /// xlsxRows are the JSON rows from the webview (already parsed).
        /// </summary>
        public MatchResult PreviewMatch(
            Document doc,
            JArray xlsxRows,
            IList<ColumnMap> columnMap,
            string keyColumn,
            System.Collections.Generic.IList<BuiltInCategory> categoriesOpt = null)
        {
            var result = new MatchResult { KeyColumn = keyColumn ?? "Mark" };
            // The result reports "Mark" as the key column when none was given, but with no key
            // column nothing is matched.
            if (string.IsNullOrEmpty(keyColumn) || xlsxRows == null) return result;

            var equipment = LoadEquipment(doc, categoriesOpt);
            // When several elements share a Mark, only the first one enumerated is matched; the
            // others end up in UnmatchedEquipment. Marks compare case-insensitively, so "ahu-1"
            // and "AHU-1" fall into one group.
            var byMark = equipment
                .GroupBy(e => e.Mark ?? "", StringComparer.OrdinalIgnoreCase)
                .Where(g => !string.IsNullOrEmpty(g.Key))
                .ToDictionary(g => g.Key, g => g.First(), StringComparer.OrdinalIgnoreCase);
            // A Type Mark usually belongs to many instances of the same type, so a key that
            // matches by Type Mark lands on just one of them: the first enumerated.
            var byTypeMark = equipment
                .GroupBy(e => e.TypeMark ?? "", StringComparer.OrdinalIgnoreCase)
                .Where(g => !string.IsNullOrEmpty(g.Key))
                .ToDictionary(g => g.Key, g => g.First(), StringComparer.OrdinalIgnoreCase);

            var matchedIds = new HashSet<long>();
            // Counts every entry, including non-object entries and rows skipped for an empty key,
            // so XlsxRowIndex stays aligned with xlsxRows when Commit reads the row back by index.
            int rowIndex = -1;
            foreach (var token in xlsxRows)
            {
                rowIndex++;
                var r = token as JObject;
                if (r == null) continue;
                var rawKey = r[keyColumn];
                var key = rawKey == null ? "" : rawKey.ToString().Trim();
                if (string.IsNullOrEmpty(key)) continue;

                LoadedEquipment match = null;
                // Mark wins over Type Mark. A key that is an element's Mark and another element's
                // Type Mark always resolves to the Mark holder.
                if (byMark.TryGetValue(key, out var byM)) match = byM;
                else if (byTypeMark.TryGetValue(key, out var byT)) match = byT;

                var mr = new MatchRow { XlsxRowIndex = rowIndex, Key = key };
                if (match != null)
                {
                    mr.ElementId = match.Id;
                    mr.Family = match.Family;
                    mr.Type = match.Type;
                    matchedIds.Add(match.Id);
                }

                // New/current values, per the column map.
                foreach (var cm in columnMap ?? Enumerable.Empty<ColumnMap>())
                {
                    if (string.IsNullOrEmpty(cm.ParamName)) continue;
                    var raw = r[cm.Header];
                    // Absent and JSON-null cells are ignored, so they never blank a parameter. An
                    // empty string still counts as a value and is written.
                    if (raw == null || raw.Type == JTokenType.Null) continue;
                    var newVal = raw.ToString();
                    mr.NewValues[cm.ParamName] = newVal;

                    if (mr.ElementId != null)
                    {
                        var el = doc.GetElement(new ElementId(mr.ElementId.Value));
                        // A Type-scope column reads from the element's symbol. Elements that are
                        // not family instances get no current value, so they show nothing rather
                        // than "(missing)".
                        var host = cm.Scope == "Type" ? (el as FamilyInstance)?.Symbol : el;
                        if (host != null)
                        {
                            var p = FFParamCompat.GetFF(host, cm.ParamName);
                            mr.CurrentValues[cm.ParamName] = p == null
                                ? "(missing)"
                                : ParameterDisplay(p);
                        }
                    }
                }

                if (mr.ElementId != null) result.Matched.Add(mr);
                else
                {
                    result.UnmatchedRows.Add(mr);
                    var hint = ExtractFamilyHint(key);
                    if (!string.IsNullOrEmpty(hint))
                    {
                        // Hints are counted per unmatched row, so a prefix shared by ten unmatched
                        // marks reports 10.
                        if (!result.MissingFamilyHints.ContainsKey(hint)) result.MissingFamilyHints[hint] = 0;
                        result.MissingFamilyHints[hint]++;
                    }
                }
            }

            result.UnmatchedEquipment = equipment
                .Where(e => !matchedIds.Contains(e.Id))
                .ToList();
            return result;
        }

        /// <summary>
        /// Writes the schedule's values onto the model in ONE transaction
        /// ("Equipment Importer — apply schedule"). Instance-scope
        /// parameters write to the element; Type-scope ones to its symbol.
        /// A per-parameter failure (wrong storage type, read-only, missing)
        /// skips that parameter and logs—it never aborts the element or the
        /// batch. Rolls back on a transaction-level exception.
        /// </summary>
        public CommitReport Commit(
            Document doc,
            JArray xlsxRows,
            IList<ColumnMap> columnMap,
            string keyColumn,
            System.Collections.Generic.IList<BuiltInCategory> categoriesOpt = null)
        {
            var report = new CommitReport();
            // The match is recomputed against the current document rather than taken from an
            // earlier preview, so element ids reflect the model at commit time.
            var match = PreviewMatch(doc, xlsxRows, columnMap, keyColumn, categoriesOpt);
            report.Matched = match.Matched.Count;
            // Returning before the transaction starts means an empty match leaves no entry on the
            // undo stack.
            if (match.Matched.Count == 0)
            {
                report.Error = "No matched rows. Check the key column and that equipment is placed.";
                return report;
            }

            using (var t = new Transaction(doc, "Equipment Importer — apply schedule"))
            {
                t.Start();
                try
                {
                    foreach (var m in match.Matched)
                    {
                        var outcome = new CommitOutcome { XlsxRowIndex = m.XlsxRowIndex, ElementId = m.ElementId.Value };
                        var el = doc.GetElement(new ElementId(m.ElementId.Value));
                        if (el == null)
                        {
                            outcome.SkipReasons.Add("element not found");
                            report.Outcomes.Add(outcome);
                            continue;
                        }
                        var type = (el as FamilyInstance)?.Symbol;
                        // The row is fetched by the index PreviewMatch recorded. That index counts
                        // every entry, as ElementAtOrDefault does, so both agree.
                        var xlsxRow = xlsxRows.ElementAtOrDefault(m.XlsxRowIndex) as JObject;
                        if (xlsxRow == null)
                        {
                            outcome.SkipReasons.Add("xlsx row missing");
                            report.Outcomes.Add(outcome);
                            continue;
                        }

                        foreach (var cm in columnMap ?? Enumerable.Empty<ColumnMap>())
                        {
                            if (string.IsNullOrEmpty(cm.ParamName)) continue;
                            var raw = xlsxRow[cm.Header];
                            if (raw == null || raw.Type == JTokenType.Null) continue;

                            // With a Type-scope column, every instance of one type that matches a
                            // row writes the same symbol parameter. The row processed last wins.
                            var host = cm.Scope == "Type" ? (Element)type : el;
                            if (host == null)
                            {
                                outcome.Skipped++;
                                outcome.SkipReasons.Add($"{cm.ParamName}: no type");
                                report.ParamsSkipped++;
                                continue;
                            }
                            var p = FFParamCompat.GetFF(host, cm.ParamName);
                            if (p == null)
                            {
                                outcome.Skipped++;
                                outcome.SkipReasons.Add($"{cm.ParamName}: param missing");
                                report.ParamsSkipped++;
                                continue;
                            }
                            if (p.IsReadOnly)
                            {
                                outcome.Skipped++;
                                outcome.SkipReasons.Add($"{cm.ParamName}: read-only");
                                report.ParamsSkipped++;
                                continue;
                            }
                            bool ok;
                            // A throw from one parameter is caught here so it only skips that
                            // parameter. Without this catch it would reach the outer handler and
                            // roll back the whole batch.
                            try { ok = WriteParam(p, raw, cm.UnitFactor); }
                            catch (Exception ex)
                            {
                                outcome.Skipped++;
                                outcome.SkipReasons.Add($"{cm.ParamName}: {ex.Message}");
                                report.ParamsSkipped++;
                                continue;
                            }
                            if (ok)
                            {
                                outcome.Written++;
                                report.ParamsWritten++;
                            }
                            else
                            {
                                outcome.Skipped++;
                                outcome.SkipReasons.Add($"{cm.ParamName}: type mismatch");
                                report.ParamsSkipped++;
                            }
                        }
                        // A row counts as written only if at least one of its parameters was set.
                        // A row where every parameter was skipped still gets an outcome, but
                        // RowsWritten does not change.
                        if (outcome.Written > 0) report.RowsWritten++;
                        report.Outcomes.Add(outcome);
                    }
                    t.Commit();
                }
                catch (Exception ex)
                {
                    report.Error = "Commit transaction failed: " + ex.Message;
                    // Transaction.Commit can itself throw. The status check stops RollBack from
                    // being called on a transaction that is no longer started.
                    if (t.HasStarted() && t.GetStatus() == TransactionStatus.Started) t.RollBack();
                }
            }
            return report;
        }

        /// <summary>Outcome of loading one family from the library.</summary>
        public class FamilyLoadResult
        {
            public string Hint;          // the mark prefix searched
            public string LoadedRfa;     // full path of the .rfa chosen
            public string LoadedFamily;  // family name Revit reported
            public string FirstType;     // first type, activated
            public string Error;         // why it wasn't loaded, when applicable
        }

        /// <summary>
        /// Loads the library .rfa behind each missing-family hint, in ONE
        /// transaction of its own ("Equipment Importer — load missing
        /// families"), activating the first type of each newly loaded family.
        /// Families already in the document are reported, not reloaded.
        /// Hints with no matching .rfa are reported, not guessed.
        /// </summary>
        public List<FamilyLoadResult> AutoLoadMissingFamilies(
            Document doc,
            System.Collections.Generic.IList<string> hints,
            FamilyLibraryService library)
        {
            var results = new List<FamilyLoadResult>();
            if (hints == null || hints.Count == 0 || library == null) return results;

            // This set holds the family names already in the document. Loaded names are added to
            // it, so two hints that resolve to the same .rfa only load that file once.
            var loadedNames = new HashSet<string>(
                new FilteredElementCollector(doc)
                    .OfClass(typeof(Family))
                    .Cast<Family>()
                    .Select(f => f.Name),
                StringComparer.OrdinalIgnoreCase);

            using (var t = new Transaction(doc, "Equipment Importer — load missing families"))
            {
                t.Start();
                try
                {
                    foreach (var hint in hints.Where(h => !string.IsNullOrWhiteSpace(h)).Distinct(StringComparer.OrdinalIgnoreCase))
                    {
                        var r = new FamilyLoadResult { Hint = hint };
                        string rfa = null;
                        try { rfa = library.FindRfaByNameContains(hint); } catch (Exception ex) { r.Error = "search: " + ex.Message; }
                        if (string.IsNullOrEmpty(rfa))
                        {
                            r.Error = r.Error ?? $"no .rfa matching '{hint}' in library";
                            results.Add(r); continue;
                        }
                        r.LoadedRfa = rfa;
                        var fileBase = Path.GetFileNameWithoutExtension(rfa);
                        // This compares the .rfa file name, not the family name inside the file. A
                        // family whose file is named differently is not detected here, and
                        // LoadFamily decides what happens.
                        if (loadedNames.Contains(fileBase))
                        {
                            r.LoadedFamily = fileBase;
                            r.FirstType = FirstTypeOfFamily(doc, fileBase);
                            results.Add(r); continue;
                        }
                        // LoadFamily returns false or a null family when the family is already
                        // present or the load fails. Both are reported as declined, and the rest
                        // of the batch goes on.
                        if (!doc.LoadFamily(rfa, out var loaded) || loaded == null)
                        {
                            r.Error = "Revit declined LoadFamily";
                            results.Add(r); continue;
                        }
                        r.LoadedFamily = loaded.Name;
                        var firstId = loaded.GetFamilySymbolIds().FirstOrDefault();
                        if (firstId != null && firstId != ElementId.InvalidElementId)
                        {
                            var sym = doc.GetElement(firstId) as FamilySymbol;
                            // A type must be activated before it can be placed, and activation
                            // needs the open transaction.
                            if (sym != null && !sym.IsActive) sym.Activate();
                            r.FirstType = sym?.Name;
                        }
                        loadedNames.Add(loaded.Name);
                        results.Add(r);
                    }
                    t.Commit();
                }
                catch (Exception ex)
                {
                    // Any exception that escapes a single hint rolls back every family loaded so
                    // far in this batch. It is then reported as one "<batch>" entry.
                    if (t.HasStarted() && t.GetStatus() == TransactionStatus.Started) t.RollBack();
                    results.Add(new FamilyLoadResult { Hint = "<batch>", Error = ex.Message });
                }
            }
            return results;
        }

        public class ScheduleCreateResult
        {
            public bool Reused;
            public long ScheduleId;
            public string ScheduleName;
            public int FieldsAdded;
            public string Error;
            public string NameNote;
            public List<string> SkippedColumns = new List<string>();
        }

        // Characters that become a hyphen before a name reaches Revit.
        private const string ProhibitedNameChars = "\\:{}[]|;<>?`~";

        /// <summary>
        /// Makes a user-supplied name safe for Revit: control and prohibited
        /// characters become hyphens. Returns null when nothing usable remains.
        /// </summary>
        internal static string CleanScheduleName(string requested)
        {
            if (string.IsNullOrWhiteSpace(requested)) return null;
            var sb = new System.Text.StringBuilder(requested.Length);
            foreach (var c in requested)
                sb.Append(char.IsControl(c) || ProhibitedNameChars.IndexOf(c) >= 0 ? '-' : c);
            var cleaned = sb.ToString().Trim();
            // Hyphen replacement happens first, so IsValidName only judges what is left. Anything
            // it still rejects, such as a reserved name, returns null.
            return cleaned.Length > 0 && NamingUtils.IsValidName(cleaned) ? cleaned : null;
        }

        public ScheduleCreateResult CreateSchedule(
            Document doc,
            string scheduleName,
            BuiltInCategory category,
            IList<ColumnMap> columnMap)
            => CreateSchedule(doc, scheduleName, category, columnMap, false);

        /// <summary>
        /// Creates (or reuses) a ViewSchedule for a category and adds the
        /// mapped parameters as visible fields. Reuse takes the schedule of
        /// the same name and category unless createAnother is set; a name
        /// clash then gets " (2)", " (3)" … appended. Only schedulable params
        /// are added; the others are reported back, not forced.
        /// </summary>
        public ScheduleCreateResult CreateSchedule(
            Document doc,
            string scheduleName,
            BuiltInCategory category,
            IList<ColumnMap> columnMap,
            bool createAnother)
        {
            var result = new ScheduleCreateResult { ScheduleName = scheduleName };

            // Clean the name before it reaches Revit and tell the user what changed.
            var requested = scheduleName;
            scheduleName = CleanScheduleName(requested);
            // A name with nothing usable left after cleaning creates the schedule under Revit's
            // default name. Whitespace-only input is treated as no name, so it gets no note.
            if (scheduleName == null && !string.IsNullOrWhiteSpace(requested))
                result.NameNote = "Revit does not accept the name " + requested +
                                  ", so the schedule keeps the name Revit gave it.";
            else if (scheduleName != null)
            {
                var forbidden = requested
                    .Where(c => ProhibitedNameChars.IndexOf(c) >= 0)
                    .Distinct()
                    .Select(c => c.ToString())
                    .ToList();
                if (requested.Any(char.IsControl)) forbidden.Add("control characters");
                if (forbidden.Count > 0)
                    result.NameNote = "Revit names cannot contain " +
                        string.Join(" ", forbidden) + ", so each one became a hyphen.";
            }

            using (var t = new Transaction(doc, "Equipment Importer — create schedule"))
            {
                t.Start();
                try
                {
                    var existingSchedules = new FilteredElementCollector(doc)
                        .OfClass(typeof(ViewSchedule))
                        .Cast<ViewSchedule>();
                    // Names compare case-insensitively, so "Equipment" and "EQUIPMENT" refer to
                    // the same schedule here.
                    var existing = scheduleName == null ? null : existingSchedules
                        .FirstOrDefault(v =>
                            string.Equals(v.Name, scheduleName, StringComparison.OrdinalIgnoreCase));

                    bool reuse = existing != null && !createAnother;
                    // A template, or a schedule of another category, is never reused under this
                    // name. The throw rolls back the transaction and reports the message.
                    if (reuse && (existing.IsTemplate || existing.Definition.CategoryId != new ElementId(category)))
                        throw new InvalidOperationException("Another schedule uses this name. Choose Create another to make a separate schedule.");
                    var schedule = reuse
                        ? existing
                        : ViewSchedule.CreateSchedule(doc, new ElementId(category));

                    if (!reuse && scheduleName != null)
                    {
                        var requestedName = scheduleName;
                        // When no schedule with this name was found, the requested name is used as
                        // is. Otherwise suffixes start at 2, for example "Pumps (2)", then "Pumps
                        // (3)" if that is taken too.
                        if (existing != null)
                        {
                            var scheduleNames = new HashSet<string>(
                                existingSchedules.Select(s => s.Name),
                                StringComparer.OrdinalIgnoreCase);
                            // The collector is enumerated again here, but no other schedule has
                            // been named in this transaction yet. The new schedule still has
                            // Revit's default name, so it does not collide.
                            var unusedName = 2;
                            while (scheduleNames.Contains(requestedName)) requestedName = $"{scheduleName} ({unusedName++})";
                        }
                        try { schedule.Name = requestedName; }
                        catch (Autodesk.Revit.Exceptions.ArgumentException) { result.NameNote = "Revit does not accept the name " + requestedName + ", so the schedule keeps the name Revit gave it."; }
                    }
                    result.Reused = reuse;

                    // The schema is registered only the first time a new schedule is created. A
                    // reuse never needs it to exist, because ownership is then read from the
                    // entity.
                    var schema = Schema.Lookup(ImportScheduleSchemaId);
                    if (!reuse && schema == null)
                    {
                        var builder = new SchemaBuilder(ImportScheduleSchemaId);
                        builder.SetSchemaName("FentaRelEquipmentImportSchedule");
                        builder.AddSimpleField("Imported", typeof(bool));
                        schema = builder.Finish();
                    }
                    if (!reuse)
                    {
                        using (var entity = new Entity(schema))
                        {
                            entity.Set("Imported", true);
                            schedule.SetEntity(entity);
                        }
                    }
                    // A reused schedule counts as importer-made only when it carries this schema's
                    // entity. A schedule the user made by hand is never given new fields; that
                    // case throws at the field step.
                    bool ownedWhenFound = !reuse || (schema != null && schedule.GetEntity(schema).IsValid());

                    var defn = schedule.Definition;
                    var schedulableFields = defn.GetSchedulableFields();
                    foreach (var cm in columnMap)
                    {
                        if (string.IsNullOrEmpty(cm.ParamName)) continue;
                        // Match by parameter NAME.
                        SchedulableField field = null;
                        // Fields are matched by display name, and the first match wins. Two
                        // schedulable fields with the same name cannot be told apart here.
                        foreach (var f in schedulableFields)
                            if (string.Equals(f.GetName(doc) ?? "", cm.ParamName, StringComparison.OrdinalIgnoreCase))
                            { field = f; break; }
                        if (field == null)
                        {
                            result.SkippedColumns.Add($"{cm.ParamName} (not schedulable)");
                            continue;
                        }
                        // An existing field counts as the same only when both the parameter id and
                        // the field type match. This lets a reused schedule run again without
                        // duplicate columns.
                        bool alreadyAdded = defn.GetFieldOrder().Any(id =>
                        {
                            var f = defn.GetField(id);
                            return f.ParameterId == field.ParameterId && f.FieldType == field.FieldType;
                        });
                        if (!alreadyAdded)
                        {
                            // This throw happens inside the transaction, so any name change or
                            // field already added in this call is rolled back with it.
                            if (!ownedWhenFound) throw new InvalidOperationException("An existing schedule with this name has different fields. Choose Create another to preserve its layout.");
                            try
                            {
                                defn.AddField(field);
                                result.FieldsAdded++;
                            }
                            catch (Exception ex)
                            {
                                result.SkippedColumns.Add($"{cm.ParamName}: {ex.Message}");
                            }
                        }
                    }

                    result.ScheduleId = schedule.Id.IntegerValueCompat();
                    result.ScheduleName = schedule.Name;
                    // Commit can return a status other than Committed without throwing, for
                    // example when a failure handler cancels it. The explicit check turns that
                    // into a reported error.
                    if (t.Commit() != TransactionStatus.Committed)
                        throw new InvalidOperationException("Revit did not commit the equipment schedule.");
                }
                catch (Exception ex)
                {
                    result.Error = ex.Message;
                    if (t.HasStarted() && t.GetStatus() == TransactionStatus.Started) t.RollBack();
                }
            }
            return result;
        }

        // --- helpers ------------------------------------------------------

        /// <summary>
        /// Writes the JToken value to a storage-typed parameter: String,
        /// Integer and Double are written; ElementId params are skipped.
        /// Numbers are tolerated as strings on String params (xlsx cells are
        /// loosely typed). A unit factor, when given, multiplies the number
        /// into the parameter's internal unit; without one the value goes
        /// in unchanged.
        /// </summary>
        private static bool WriteParam(Autodesk.Revit.DB.Parameter p, JToken v, double? unitFactor)
        {
            switch (p.StorageType)
            {
                case StorageType.String:
                    // Numbers turn into their JSON text, for example 1.5 becomes "1.5". No unit
                    // factor is applied to String parameters.
                    p.Set(v.ToString());
                    return true;
                case StorageType.Integer:
                    if (TryParseDouble(v, out var di))
                    {
                        // Yes/no answers from JS also land here as 1 / 0, which
                        // an Integer Yes/No parameter stores directly.
                        // Rounded, not truncated.
                        int k = (int)Math.Round(unitFactor.HasValue ? di * unitFactor.Value : di);
                        p.Set(k);
                        return true;
                    }
                    return false;
                case StorageType.Double:
                    if (TryParseDouble(v, out var dd))
                    {
                        // For example, 1200 with a factor of 0.00328084 stores 3.937 in internal
                        // units. Without a factor the number is stored as Revit's internal value.
                        p.Set(unitFactor.HasValue ? dd * unitFactor.Value : dd);
                        return true;
                    }
                    return false;
                default:
                    return false; // ElementId params not supported by the importer
            }
        }

        private static bool TryParseDouble(JToken v, out double d)
        {
            d = 0;
            if (v == null || v.Type == JTokenType.Null) return false;
            if (v.Type == JTokenType.Integer || v.Type == JTokenType.Float)
            { d = (double)v; return true; }
            // Commas, whitespace and quotes are stripped, then the text is parsed with the
            // invariant culture. "1,200" reads as 1200, and a decimal comma such as "1,5" reads as
            // 15.
            var s = Regex.Replace(v.ToString().Trim(), @"[,\s""']", "");
            return double.TryParse(s, System.Globalization.NumberStyles.Float,
                System.Globalization.CultureInfo.InvariantCulture, out d);
        }

        private static string ReadStringParam(Element el, BuiltInParameter bip)
            => el?.get_Parameter(bip)?.AsString() ?? "";

        private static string ReadLevelName(Document doc, Element el)
        {
            var lvlId = el.LevelId;
            if (lvlId == null || lvlId == ElementId.InvalidElementId) return "";
            return (doc.GetElement(lvlId) as Autodesk.Revit.DB.Level)?.Name ?? "";
        }

        private static string ParameterDisplay(Autodesk.Revit.DB.Parameter p)
        {
            if (p == null) return "";
            try
            {
                switch (p.StorageType)
                {
                    case StorageType.String: return p.AsString() ?? "";
                    case StorageType.Integer: return p.AsInteger().ToString();
                    // AsValueString shows the value in the project's display units. The raw
                    // internal double is only a fallback, so the preview's current value and the
                    // file's new value can be in different units.
                    case StorageType.Double: return p.AsValueString() ?? p.AsDouble().ToString("0.###");
                    case StorageType.ElementId: return p.AsValueString() ?? "";
                    default: return "";
                }
            }
            catch { return ""; }
        }

        // Leading code of a mark, used as a family hint for unmatched rows.
        private static readonly Regex MarkPrefixRe = new Regex(
            @"^([A-Z]{1,4}-[0-9]{1,3}(?:[A-Za-z]?)?-?)", RegexOptions.Compiled);

        public static string ExtractFamilyHint(string mark)
        {
            if (string.IsNullOrEmpty(mark)) return null;
            // The regex is case-sensitive, so a lowercase mark like "ahu-1" yields no hint.
            // Upper-casing happens only after a match.
            var m = MarkPrefixRe.Match(mark.Trim());
            if (!m.Success) return null;
            return m.Groups[1].Value.ToUpperInvariant();
        }

        private static string FirstTypeOfFamily(Document doc, string familyName)
        {
            var fam = new FilteredElementCollector(doc).OfClass(typeof(Family))
                .Cast<Family>()
                .FirstOrDefault(f => string.Equals(f.Name, familyName, StringComparison.OrdinalIgnoreCase));
            if (fam == null) return null;
            var ids = fam.GetFamilySymbolIds();
            var first = ids.FirstOrDefault();
            if (first == null || first == ElementId.InvalidElementId) return null;
            return (doc.GetElement(first) as FamilySymbol)?.Name;
        }
    }
}
