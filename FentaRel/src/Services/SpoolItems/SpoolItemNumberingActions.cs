/*
 * Numbers the Item Numbers of the selected fabrication parts in three stages, each driven by a
 * JSON payload: Load opens a session and subscribes to document changes, Preview builds a plan
 * through SpoolItemNumberingPolicy and stores it as the single pending review, and Apply writes
 * that plan only if nothing has changed since. Static fields link the stages: the session document
 * and id, the stored preview, and a writing flag. A new Load, Preview or Apply call, or any change
 * to the session document outside Apply's own write, discards the stored preview. Load, Preview
 * and Apply return errors as an ok=false object instead of throwing.
 */
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Events;
using Autodesk.Revit.DB.Fabrication;
using Autodesk.Revit.DB.Structure;
using Autodesk.Revit.UI;
using FentaRel.Commands;
using FentaRel.Services.Sheets;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Security.Cryptography;
using System.Text;

namespace FentaRel.Services.SpoolItems
{
    internal static class SpoolItemNumberingActions
    {
        /// <summary>
        /// Compare types that IsSameAs skips in "identical" mode, so parts that differ only in
        /// their current Item Number or orientation still fall into one group.
        /// </summary>
        private static readonly IList<FabricationPartCompareType> Ignored =
            new[] { FabricationPartCompareType.ItemNumber, FabricationPartCompareType.Orientation };
        /// <summary>
        /// Document that Load opened the session on; RequireSession rejects calls made against any
        /// other document.
        /// </summary>
        private static Document _document;
        /// <summary>
        /// Kept so the next Load can detach Changed from the old application before attaching it
        /// again; without this, handlers would pile up.
        /// </summary>
        private static Autodesk.Revit.ApplicationServices.Application _application;
        /// <summary>
        /// Random id for each Load, mixed into Signature so a signature from an earlier session
        /// never matches.
        /// </summary>
        private static string _session;
        /// <summary>
        /// The only pending preview; null means Apply has nothing to accept.
        /// </summary>
        private static Reviewed _preview;
        /// <summary>
        /// True while Apply writes, so Changed ignores the changes Apply makes itself.
        /// </summary>
        private static bool _writing;

        public static void Invalidate() => _preview = null;

        /// <summary>
        /// Starts a new session and returns the current selection rows with a selection signature,
        /// which the caller must send back to Preview.
        /// </summary>
        public static JObject Load(UIDocument ui)
        {
            try
            {
                var doc = RequireDocument(ui);
                Invalidate();
                // Detach from the previous application first, so at most one Changed handler stays
                // attached.
                if (_application != null) _application.DocumentChanged -= Changed;
                _document = doc; _session = Guid.NewGuid().ToString("N");
                _application = doc.Application;
                _application.DocumentChanged += Changed;
                var warnings = new JArray();
                var parts = ReadSelection(ui, warnings);
                return new JObject
                {
                    ["ok"] = true,
                    ["selectionSignature"] = Signature(ui),
                    ["rows"] = new JArray(parts.Select(part => part.Row.DeepClone())),
                    ["warnings"] = warnings
                };
            }
            catch (Exception ex) { Invalidate(); return Failure(ex); }
        }

        /// <summary>
        /// Validates the echoed signature, re-reads the selection, plans the numbers and stores the
        /// result as the pending preview with a five-minute lifetime.
        /// </summary>
        public static JObject Preview(UIDocument ui, JObject payload)
        {
            // Clearing first means a failed preview leaves no older preview for Apply to accept.
            Invalidate();
            try
            {
                var doc = RequireSession(ui);
                var signature = Signature(ui);
                // The signature includes the session id, so a signature taken before the latest
                // Load, or for a different set of selected elements, is rejected.
                if ((string)payload?["selectionSignature"] != signature)
                    throw new InvalidOperationException(
                        "The selected parts changed. Refresh the selection before previewing.");
                var warnings = new JArray();
                var parts = ReadSelection(ui, warnings);
                var plan = Plan(parts, payload);
                // Apply later rebuilds these outside-conflict warnings and requires the same list.
                foreach (var warning in OutsideConflicts(doc, plan)) warnings.Add(warning);
                warnings.Add(
                    "Numbers apply only to this selection. Other parts keep their existing Item Numbers.");
                // One read-only part blocks the whole apply; the preview is still returned so the
                // user can see it.
                var canApply = parts.All(part => !(bool)part.Row["readOnly"]);
                if (!canApply)
                    warnings.Add("One or more selected parts cannot be edited. Resolve ownership or read-only parameters and refresh before applying.");
                // The request is deep-cloned, so later edits to the caller's payload object cannot
                // change what Apply replans from.
                var preview = new Reviewed
                {
                    Id = Guid.NewGuid().ToString("N"),
                    Signature = signature,
                    ExpiresUtc = DateTime.UtcNow.AddMinutes(5),
                    Mode = (string)payload["mode"],
                    Request = (JObject)payload.DeepClone(),
                    Parts = parts,
                    Assignments = plan,
                    Warnings = warnings,
                    CanApply = canApply
                };
                // Stored only after every step above succeeded.
                _preview = preview;
                var rows = new JArray();
                // parts[i] is paired with plan[i] by index, as SamePlan and VerifyWritten also
                // assume.
                for (var i = 0; i < parts.Count; i++)
                {
                    var row = (JObject)parts[i].Row.DeepClone();
                    row["before"] = plan[i].Before;
                    row["after"] = plan[i].After;
                    row["groupKey"] = plan[i].GroupKey;
                    rows.Add(row);
                }
                return new JObject
                {
                    ["ok"] = true,
                    ["previewId"] = preview.Id,
                    ["mode"] = preview.Mode,
                    ["selectionSignature"] = signature,
                    ["rows"] = rows,
                    ["canApply"] = canApply,
                    ["warnings"] = warnings.DeepClone()
                };
            }
            catch (Exception ex) { return Failure(ex); }
        }

        /// <summary>
        /// Re-checks the whole review against the current model, then writes the changed numbers in
        /// one transaction inside a group and verifies them before and after commit.
        /// </summary>
        public static JObject Apply(UIDocument ui, JObject payload)
        {
            // The preview is taken and then cleared, so a preview can be applied at most once,
            // even when this attempt fails.
            var preview = _preview;
            Invalidate();
            try
            {
                var doc = RequireSession(ui);
                // Must be the JSON boolean true; a string "true" or a missing flag fails.
                if (payload?["acceptReviewedPreview"]?.Type != JTokenType.Boolean
                    || !(bool)payload["acceptReviewedPreview"])
                    throw new InvalidOperationException("Review the numbering preview before applying it.");
                if (preview == null || (string)payload["previewId"] != preview.Id || !preview.CanApply)
                    throw new InvalidOperationException("The numbering preview is no longer available. Refresh and preview the selected parts again.");
                if (DateTime.UtcNow >= preview.ExpiresUtc)
                    throw new InvalidOperationException("The numbering preview expired after five minutes. Preview the selected parts again.");
                if (Signature(ui) != preview.Signature)
                    throw new InvalidOperationException("The selection changed after review. Preview again.");
                // State covers the display row, protected identity, type, version and every
                // parameter value, so any edit to a selected part since the preview fails the
                // positional comparison.
                var parts = ReadSelection(ui, new JArray());
                if (parts.Count != preview.Parts.Count
                    || parts.Where((part, i) => part.State != preview.Parts[i].State).Any())
                    throw new InvalidOperationException("A selected part, Item Number or assignment changed after review. Preview again.");
                // Replanning from the stored request catches changes to the identical-part
                // grouping that the State strings alone would not show.
                var plan = Plan(parts, preview.Request);
                if (!SamePlan(preview.Assignments, plan))
                    throw new InvalidOperationException("The matching parts changed after review. Preview again.");
                // Both lists come from OutsideConflicts, sorted by number, so a plain ordered
                // comparison finds any change in numbers held by unselected parts.
                var outside = OutsideConflicts(doc, plan);
                var expected = preview.Warnings.Values<string>()
                    .Where(warning => warning.StartsWith("Outside this selection:", StringComparison.Ordinal))
                    .ToArray();
                if (!outside.SequenceEqual(expected))
                    throw new InvalidOperationException(
                        "Item Numbers outside this selection changed after review. Preview again to review the conflicts.");
                // Example: three parts where one already has its target number gives changes = 2
                // and, after writing, updated 2 and unchanged 1; with zero changes no transaction
                // is opened.
                var changes = plan.Count(row => row.Before != row.After);
                if (changes == 0)
                    return new JObject
                    {
                        ["ok"] = true,
                        ["updated"] = 0,
                        ["unchanged"] = parts.Count,
                        ["warnings"] = preview.Warnings.DeepClone()
                    };
                // Set before the group starts and cleared in the outer finally, so Changed never
                // drops a preview because of this write.
                _writing = true;
                // The group lets the second VerifyWritten, run after the inner commit, still undo
                // everything by rolling back the group.
                using (var group = new TransactionGroup(doc, "FentaRel — Number selected fabrication parts"))
                {
                    if (group.Start() != TransactionStatus.Started)
                        throw new InvalidOperationException("Revit could not start the numbering operation.");
                    try
                    {
                        using (var tx = new Transaction(doc, "FentaRel — Apply reviewed Item Numbers"))
                        {
                            if (tx.Start() != TransactionStatus.Started)
                                throw new InvalidOperationException("Revit could not start the numbering transaction.");
                            // If the commit fails, the preprocessor's Message is added to the
                            // error text.
                            var failures = new SheetMutationFailurePreprocessor();
                            tx.SetFailureHandlingOptions(tx.GetFailureHandlingOptions()
                                .SetFailuresPreprocessor(failures).SetClearAfterRollback(true)
                                .SetForcedModalHandling(true));
                            try
                            {
                                // Only rows whose number differs are written; unchanged rows are
                                // still verified below.
                                for (var i = 0; i < parts.Count; i++)
                                    if (plan[i].Before != plan[i].After) parts[i].Part.ItemNumber = plan[i].After;
                                // Regenerate before reading the values back, so the check sees the
                                // state after the write.
                                doc.Regenerate();
                                VerifyWritten(doc, parts, plan);
                                if (tx.Commit() != TransactionStatus.Committed)
                                    throw new InvalidOperationException("Revit rolled back the Item Numbers. " +
                                        failures.Message);
                            }
                            catch
                            {
                                // Roll back only a transaction that is still open, then rethrow so
                                // the group's finally also rolls back.
                                if (tx.GetStatus() == TransactionStatus.Started) tx.RollBack();
                                throw;
                            }
                        }
                        // Checks again after commit; a throw here leaves the group started, so the
                        // finally rolls back the committed transaction.
                        VerifyWritten(doc, parts, plan);
                        if (group.Assimilate() != TransactionStatus.Committed)
                            throw new InvalidOperationException("Revit did not commit all reviewed Item Numbers.");
                    }
                    finally
                    {
                        // The group is still started only when an earlier step threw; if the
                        // rollback also fails, this exception replaces the original one.
                        if (group.GetStatus() == TransactionStatus.Started
                            && group.RollBack() != TransactionStatus.RolledBack)
                            throw new InvalidOperationException("Revit could not roll back numbering. Check the model before retrying.");
                    }
                }
                MarkAutoNumberUpdater.ResetCounters();
                return new JObject
                {
                    ["ok"] = true,
                    ["updated"] = changes,
                    ["unchanged"] = parts.Count - changes,
                    ["warnings"] = preview.Warnings.DeepClone()
                };
            }
            catch (Exception ex) { return Failure(ex); }
            finally { _writing = false; }
        }

        /// <summary>
        /// Turns the snapshots and request into assignments through SpoolItemNumberingPolicy.Build;
        /// prefix defaults to "", start to 1 and padding to 0.
        /// </summary>
        private static List<SpoolItemNumberingPolicy.Assignment> Plan(
            List<Snapshot> parts, JObject request)
        {
            if (request == null)
                throw new InvalidOperationException("Choose numbering options before previewing.");
            var mode = Text(request, "mode", null);
            var prefix = Text(request, "prefix", "");
            var start = Integer(request, "start", 1);
            var padding = Integer(request, "padding", 0);
            var representatives = new List<FabricationPart>();
            var items = new List<SpoolItemNumberingPolicy.Part>();
            var comparisons = new SpoolItemNumberingPolicy.ComparisonBudget();
            foreach (var snapshot in parts)
            {
                var key = snapshot.Part.UniqueId;
                // Only "identical" mode groups parts; in every other mode each part's own UniqueId
                // is its group key.
                if (mode == "identical")
                {
                    FabricationPart match = null;
                    // Each part is compared with the first member of each group found so far.
                    // Example: A, B, C with B the same as A gives keys A, A, C and representatives
                    // [A, C].
                    foreach (var representative in representatives)
                    {
                        // The budget is checked around each IsSameAs call; 1000 parts that are all
                        // different need 0+1+…+999 = 499,500 comparisons.
                        comparisons.Check();
                        var same = snapshot.Part.IsSameAs(representative, Ignored);
                        comparisons.Check();
                        if (same) { match = representative; break; }
                    }
                    if (match == null) representatives.Add(snapshot.Part);
                    else key = match.UniqueId;
                }
                items.Add(new SpoolItemNumberingPolicy.Part
                {
                    UniqueId = snapshot.Part.UniqueId,
                    Before = snapshot.Part.ItemNumber ?? "",
                    GroupKey = key
                });
            }
            comparisons.Check();
            var edits = new List<SpoolItemNumberingPolicy.Edit>();
            // Overrides may be absent, but when present, even as JSON null, it must be an array.
            if (request["overrides"] != null
                && request["overrides"].Type != JTokenType.Array)
                throw new InvalidOperationException("Manual edits must be a list.");
            foreach (var token in (JArray)request["overrides"] ?? new JArray())
            {
                // Every override must be an object; a missing uniqueId or itemNumber becomes null,
                // which is passed on to Build.
                if (!(token is JObject edit)) throw new InvalidOperationException("A manual Item Number edit is invalid.");
                edits.Add(new SpoolItemNumberingPolicy.Edit
                {
                    UniqueId = Text(edit, "uniqueId", null),
                    ItemNumber = Text(edit, "itemNumber", null)
                });
            }
            return SpoolItemNumberingPolicy.Build(items, mode, start, prefix, padding, edits);
        }

        /// <summary>
        /// Resolves the current selection into snapshots in a fixed order, excluding elements that
        /// are not fabrication parts and noting them as a warning.
        /// </summary>
        private static List<Snapshot> ReadSelection(UIDocument ui, JArray warnings)
        {
            var raw = ui.Selection.GetElementIds().Select(id => ui.Document.GetElement(id)).ToList();
            // An id that no longer resolves stops the read instead of being silently dropped.
            if (raw.Any(element => element == null))
                throw new InvalidOperationException("A selected element is unavailable. Refresh the selection.");
            var nonParts = raw.Count(element => !(element is FabricationPart));
            if (nonParts > 0)
                warnings.Add(nonParts + " selected non-fabrication element(s) are excluded; only the listed fabrication Item Numbers will change.");
            // Sorting by element id makes the order independent of selection order, which the
            // index-based comparisons in Apply depend on.
            var parts = raw.OfType<FabricationPart>().OrderBy(part => part.Id.Value).ToList();
            if (parts.Count > 1000)
                throw new InvalidOperationException("Select at most " + 1000 + " fabrication parts per numbering review.");
            return parts.Select(part => Capture(part, ui.Document)).ToList();
        }

        /// <summary>
        /// Builds the display row and a full comparison string for one part; readOnly is set when
        /// the document, the parameter or the worksharing checkout blocks editing.
        /// </summary>
        private static Snapshot Capture(FabricationPart part, Document doc)
        {
            var item = part.get_Parameter(BuiltInParameter.FABRICATION_PART_ITEM_NUMBER);
            var readOnly = doc.IsReadOnly
                || item == null || item.IsReadOnly || item.StorageType != StorageType.String;
            if (doc.IsWorkshared
                && WorksharingUtils.GetCheckoutStatus(doc, part.Id) == CheckoutStatus.OwnedByOtherUser)
                readOnly = true;
            var before = part.ItemNumber ?? "";
            // The ItemNumber property and the Item Number parameter must agree before anything is
            // planned from them.
            if (item != null && item.StorageType == StorageType.String
                && (item.AsString() ?? "") != before)
                throw new InvalidOperationException(
                    "Revit reports inconsistent Item Numbers on element " + part.Id.Value + ". Refresh after resolving the parameter.");
            var row = new JObject
            {
                ["id"] = part.Id.Value.ToString(CultureInfo.InvariantCulture),
                ["uniqueId"] = part.UniqueId,
                ["name"] = part.Name ?? "",
                ["category"] = part.Category?.Name ?? "",
                ["service"] = part.ServiceName ?? "",
                ["size"] = Read(part, "Size", "Pipe Size", "Diameter"),
                ["catalogId"] = part.ItemCustomId.ToString(CultureInfo.InvariantCulture),
                ["itemNumber"] = before,
                ["spool"] = Read(part, "FentaRel_Spool", "FF_Spool", "SHOP_Spool", "Spool Number", "Spool",
                    "FentaRel_SpoolId"),
                ["assembly"] = doc.GetElement(part.AssemblyInstanceId)?.Name ?? "",
                ["readOnly"] = readOnly
            };
            var identity = new JObject
            {
                ["row"] = row.DeepClone(), ["protected"] = Protected(part),
                ["type"] = part.GetTypeId().Value.ToString(CultureInfo.InvariantCulture)
            };
            // Parts without a version guid get a fixed string, so the State string can still be
            // built.
            try { identity["version"] = part.VersionGuid.ToString(); }
            catch (Autodesk.Revit.Exceptions.InvalidOperationException) { identity["version"] = "not-yet-versioned"; }
            var comparable = new List<string>();
            // Each parameter becomes a compact [id, storage type, value] array; doubles use "R" so
            // any change at all, however small, alters the text.
            foreach (Parameter parameter in part.Parameters)
            {
                var value = parameter.StorageType == StorageType.String ? parameter.AsString()
                    : parameter.StorageType == StorageType.Double ? parameter.AsDouble().ToString("R", CultureInfo.InvariantCulture)
                    : parameter.StorageType == StorageType.Integer ? parameter.AsInteger().ToString(CultureInfo.InvariantCulture)
                    : parameter.StorageType == StorageType.ElementId
                        ? parameter.AsElementId().Value.ToString(CultureInfo.InvariantCulture) : "";
                comparable.Add(new JArray(parameter.Id.Value.ToString(CultureInfo.InvariantCulture),
                    (int)parameter.StorageType, value ?? "").ToString(Formatting.None));
            }
            // Sorted ordinally, so the order in which Parameters enumerates does not affect State.
            identity["parameters"] = new JArray(comparable.OrderBy(value => value, StringComparer.Ordinal));
            return new Snapshot { Part = part, Row = row,
                State = identity.ToString(Formatting.None), Protected = Protected(part) };
        }

        /// <summary>
        /// Packs the values that must survive a number write: ids, assembly, type, spool, pill,
        /// schedule, system and kit parameters and Mark; VerifyWritten requires the same string
        /// after the write.
        /// </summary>
        private static string Protected(FabricationPart part)
        {
            return new JArray(part.UniqueId,
                part.Id.Value.ToString(CultureInfo.InvariantCulture),
                part.AssemblyInstanceId.Value.ToString(CultureInfo.InvariantCulture),
                part.GetTypeId().Value.ToString(CultureInfo.InvariantCulture),
                Read(part, "FF_Spool"), Read(part, "FF_PillNumber"), Read(part, "SHOP_Spool"),
                Read(part, "FentaRel_Pill"), Read(part, "FF_ScheduleNumber"), Read(part, "SHOP_ScheduleNumber"),
                Read(part, "FF_System"), Read(part, "FentaRel_System"), Read(part, "FF_Kit"),
                Read(part, "FentaRel_Spool"), Read(part, "Spool Number"), Read(part, "Spool"),
                Read(part, "FentaRel_SpoolId"),
                part.get_Parameter(BuiltInParameter.ALL_MODEL_MARK)?.AsString() ?? "")
                .ToString(Formatting.None);
        }

        /// <summary>
        /// For every planned row, changed or not, requires the element to exist, its Protected
        /// string to be unchanged, and both the property and the parameter to equal After.
        /// </summary>
        private static void VerifyWritten(Document doc, IList<Snapshot> parts,
            IList<SpoolItemNumberingPolicy.Assignment> plan)
        {
            for (var i = 0; i < parts.Count; i++)
            {
                if (!(doc.GetElement(plan[i].UniqueId) is FabricationPart part)
                    || Protected(part) != parts[i].Protected
                    || part.ItemNumber != plan[i].After
                    || !(part.get_Parameter(BuiltInParameter.FABRICATION_PART_ITEM_NUMBER) is Parameter item)
                    || item.StorageType != StorageType.String || item.AsString() != plan[i].After)
                    throw new InvalidOperationException(
                        "Revit did not retain the reviewed Item Number and existing identity on element " +
                        parts[i].Row["id"] + ". All selected changes were rolled back.");
            }
        }

        /// <summary>
        /// Counts unselected fabrication parts in the whole document whose current number equals
        /// any planned number, ignoring case, and returns one sorted message per number.
        /// </summary>
        private static string[] OutsideConflicts(
            Document doc, IList<SpoolItemNumberingPolicy.Assignment> plan)
        {
            var selected = new HashSet<string>(plan.Select(row => row.UniqueId),
                StringComparer.Ordinal);
            // Case-insensitive, so unselected parts holding "a1" count against a planned "A1"; a
            // planned empty number matches every unselected part without an Item Number.
            var assigned = new HashSet<string>(plan.Select(row => row.After),
                StringComparer.OrdinalIgnoreCase);
            var conflicts = new SortedDictionary<string, int>(StringComparer.OrdinalIgnoreCase);
            foreach (FabricationPart part in new FilteredElementCollector(doc)
                .OfClass(typeof(FabricationPart)))
            {
                if (selected.Contains(part.UniqueId)) continue;
                var number = part.ItemNumber ?? "";
                if (assigned.Contains(number))
                    conflicts[number] = conflicts.TryGetValue(number, out var count)
                        ? count + 1 : 1;
            }
            return conflicts.Select(pair => "Outside this selection: Item Number " + pair.Key +
                " is already used by " + pair.Value + " part(s); those parts will keep it.").ToArray();
        }

        /// <summary>
        /// Positional, ordinal comparison of all four fields; a different length or order counts as
        /// a different plan.
        /// </summary>
        private static bool SamePlan(IList<SpoolItemNumberingPolicy.Assignment> first,
            IList<SpoolItemNumberingPolicy.Assignment> second)
        {
            return first.Count == second.Count && !first.Where((row, i) =>
                row.UniqueId != second[i].UniqueId || row.Before != second[i].Before
                || row.After != second[i].After || row.GroupKey != second[i].GroupKey).Any();
        }

        /// <summary>
        /// Returns the first non-empty value among the names, in order, or "" if none has one;
        /// parameters that are not strings give their formatted value string.
        /// </summary>
        private static string Read(Element part, params string[] names)
        {
            foreach (var name in names)
            {
                var parameter = FFParamCompat.GetFF(part, name);
                if (parameter == null) continue;
                var value = parameter.StorageType == StorageType.String
                    ? parameter.AsString() : parameter.AsValueString();
                if (!string.IsNullOrEmpty(value)) return value;
            }
            return "";
        }

        /// <summary>
        /// Missing gives the fallback; any non-string token, including JSON null, is rejected.
        /// </summary>
        private static string Text(JObject payload, string name, string fallback)
        {
            var token = payload[name];
            if (token == null) return fallback;
            if (token.Type != JTokenType.String) throw new InvalidOperationException("Invalid " + name + ".");
            return (string)token;
        }

        /// <summary>
        /// Only a JSON integer within int range is accepted; 1.0 or "5" is rejected.
        /// </summary>
        private static int Integer(JObject payload, string name, int fallback)
        {
            var token = payload[name];
            if (token == null) return fallback;
            if (token.Type != JTokenType.Integer || (long)token < int.MinValue || (long)token > int.MaxValue)
                throw new InvalidOperationException("Invalid " + name + ".");
            return (int)token;
        }

        /// <summary>
        /// Requires an open project document that is neither a family nor linked; IsModifiable
        /// being true means a transaction is already open.
        /// </summary>
        private static Document RequireDocument(UIDocument ui)
        {
            var doc = ui?.Document;
            if (doc == null || !doc.IsValidObject || doc.IsFamilyDocument || doc.IsLinked)
                throw new InvalidOperationException("Open a Revit project and select fabrication parts.");
            if (doc.IsModifiable)
                throw new InvalidOperationException("Finish the current Revit operation before numbering parts.");
            return doc;
        }

        /// <summary>
        /// Also requires the document and session set up by the latest Load.
        /// </summary>
        private static Document RequireSession(UIDocument ui)
        {
            var doc = RequireDocument(ui);
            if (_document == null || !_document.IsValidObject || !_document.Equals(doc) || _session == null)
                throw new InvalidOperationException("The project changed. Refresh the selected parts.");
            return doc;
        }

        /// <summary>
        /// SHA-256 over the session id and the sorted unique ids, so the result depends on which
        /// elements are selected, not on selection order.
        /// </summary>
        private static string Signature(UIDocument ui)
        {
            var identities = ui.Selection.GetElementIds()
                .Select(id => ui.Document.GetElement(id)?.UniqueId ?? ("missing:" + id.Value))
                .OrderBy(id => id, StringComparer.Ordinal);
            using (var sha = SHA256.Create())
                return Convert.ToBase64String(sha.ComputeHash(Encoding.UTF8.GetBytes(
                    _session + "\n" + string.Join("\n", identities))));
        }

        /// <summary>
        /// Any change to the session document outside Apply's write drops the pending preview;
        /// changes to other documents are ignored.
        /// </summary>
        private static void Changed(object sender, DocumentChangedEventArgs args)
        {
            if (!_writing && _document != null && _document.IsValidObject
                && _document.Equals(args.GetDocument())) Invalidate();
        }

        /// <summary>
        /// Only the exception message is returned to the caller.
        /// </summary>
        private static JObject Failure(Exception ex)
            => new JObject { ["ok"] = false, ["error"] = ex.Message };

        /// <summary>
        /// Part is the live element, Row the display data, State the full comparison string and
        /// Protected the identity string checked after writing.
        /// </summary>
        private sealed class Snapshot
        {
            public FabricationPart Part;
            public JObject Row;
            public string State;
            public string Protected;
        }

        /// <summary>
        /// Everything Apply needs to confirm and replay one preview.
        /// </summary>
        private sealed class Reviewed
        {
            public string Id;
            public string Signature;
            public string Mode;
            public DateTime ExpiresUtc;
            public JObject Request;
            public List<Snapshot> Parts;
            public List<SpoolItemNumberingPolicy.Assignment> Assignments;
            public JArray Warnings;
            public bool CanApply;
        }
    }
}
