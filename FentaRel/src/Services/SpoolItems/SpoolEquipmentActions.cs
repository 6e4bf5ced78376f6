/*
 * Handles the Load, Preview and Apply steps that label the fabrication parts connected to one
 * selected mechanical equipment unit. Each step returns a JSON object with ok and error fields
 * instead of throwing. Load and Preview both clear the shared session first, so any earlier
 * preview is dropped. Preview traces the network with SpoolEquipmentReader, plans rows with
 * SpoolEquipmentPlanner and stores the plan under a preview id. Apply takes that stored plan back,
 * checks the payload and a fresh trace against it, then writes labels inside a transaction group
 * that is rolled back unless the committed model still matches the reviewed fingerprint.
 */
using System;
using System.Linq;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using Newtonsoft.Json.Linq;

namespace FentaRel.Services.SpoolItems
{
    public static class SpoolEquipmentActions
    {
        /// <summary>
        /// Holds the plan stored by Preview, which Apply takes back with Consume; the field is
        /// static, so one stored preview is shared by every caller of this class.
        /// </summary>
        private static readonly SpoolEquipmentSession Session = new SpoolEquipmentSession();
        public static void Invalidate() => Session.Invalidate();

        /// <summary>
        /// Returns only the identity fields of the single selected unit, without tracing its
        /// connections; the session is cleared even when selection fails.
        /// </summary>
        public static JObject Load(UIDocument uidoc)
        {
            Invalidate();
            try
            {
                var selected = SelectedUnit(uidoc);
                return new JObject { ["ok"] = true, ["equipment"] = EquipmentJson(ReadEquipment(selected)), ["error"] = null };
            }
            catch (Exception ex) { return Failure(ex.Message); }
        }

        /// <summary>
        /// Invalidate runs before the try block, so a failed preview still leaves no earlier plan
        /// in the session.
        /// </summary>
        public static JObject Preview(UIDocument uidoc, JObject payload)
        {
            Invalidate();
            try
            {
                var selected = SelectedUnit(uidoc);
                // The payload's equipmentUniqueId must be a string equal to the current selection,
                // so no preview is built for a unit other than the one the user loaded.
                if (payload?["equipmentUniqueId"]?.Type != JTokenType.String || (string)payload["equipmentUniqueId"] != selected.UniqueId)
                    return Failure("The selected unit changed. Load the selected equipment again.");
                var plan = SpoolEquipmentPlanner.Create(SpoolEquipmentReader.Read(uidoc.Document, selected));
                // The plan is stored with its document and the UTC time; the returned id is what
                // Apply must send back as previewId.
                var id = Session.Store(uidoc.Document, plan, DateTime.UtcNow);
                // Port keys are sorted ordinally and warnings deduplicated, so previews of an
                // unchanged network list them in the same order.
                return new JObject
                {
                    ["ok"] = true, ["previewId"] = id,
                    ["equipment"] = EquipmentJson(plan.Equipment),
                    ["ports"] = new JArray(plan.Equipment.Ports.Select(PortJson)),
                    ["rows"] = new JArray(plan.Rows.Select(row => new JObject
                    {
                        ["id"] = row.Node.Id, ["uniqueId"] = row.Node.UniqueId, ["name"] = row.Node.Name,
                        ["service"] = row.Node.Service, ["size"] = row.Node.Size,
                        ["itemNumber"] = row.Node.ItemNumber, ["spool"] = row.Node.Spool,
                        ["portKeys"] = new JArray(row.PortKeys.OrderBy(x => x, StringComparer.Ordinal)),
                        ["state"] = row.State, ["reason"] = row.Reason,
                        ["existingEquipment"] = row.Node.ExistingEquipment,
                        ["canSelect"] = row.CanSelect, ["canSelectShared"] = row.CanSelectShared
                    })),
                    ["warnings"] = new JArray(plan.Warnings.Distinct()),
                    ["canApply"] = plan.CanApply, ["complete"] = plan.Complete, ["error"] = null
                };
            }
            catch (Exception ex) { return Failure("Could not preview equipment connections. " + ex.Message); }
        }

        public static JObject Apply(UIDocument uidoc, JObject payload)
        {
            try
            {
                // Reads back the plan stored by Preview; its Document is held as an object and
                // must still be an open Revit document.
                var review = Session.Consume();
                var selected = SelectedUnit(uidoc);
                var doc = uidoc.Document;
                var reviewed = review.Document as Document;
                if (reviewed == null || !reviewed.IsValidObject) throw new InvalidOperationException("The reviewed model was closed. Load the equipment and preview again.");
                // IsModifiable is true while a transaction is already open, so that state is
                // refused along with closed, linked and read-only documents.
                if (!doc.IsValidObject || doc.IsLinked || doc.IsReadOnly || doc.IsModifiable)
                    throw new InvalidOperationException("This model cannot be edited now. Finish the active operation and preview again.");
                // The payload needs a string array of unique ids, a string previewId and a boolean
                // acceptReviewedPreview; acceptSharedConnections may be absent, which counts as
                // false, but must be boolean when present.
                if (!(payload?["selectedUniqueIds"] is JArray ids)
                    || ids.Any(id => id.Type != JTokenType.String)
                    || payload["previewId"]?.Type != JTokenType.String
                    || payload["acceptReviewedPreview"]?.Type != JTokenType.Boolean)
                    throw new InvalidOperationException("Review the connected parts and select the fabrication parts to label.");
                if (payload["acceptSharedConnections"] != null && payload["acceptSharedConnections"].Type != JTokenType.Boolean)
                    throw new InvalidOperationException("Confirm shared connections explicitly before selecting shared parts.");
                bool acceptShared = (bool?)payload["acceptSharedConnections"] == true;
                // This first validation passes the review's own fingerprint, so selection, preview
                // id and acceptance are checked before the model is traced again.
                review.Validate(doc, (string)payload["previewId"], selected.UniqueId, review.Fingerprint,
                    ids.Select(id => (string)id), (bool)payload["acceptReviewedPreview"], DateTime.UtcNow, acceptShared);
                // This second validation passes the fingerprint of a fresh trace for comparison
                // with the reviewed one; only its returned rows are written.
                var snapshot = SpoolEquipmentReader.Read(doc, selected);
                var rows = review.Validate(doc, (string)payload["previewId"], selected.UniqueId,
                    snapshot.Fingerprint(), ids.Select(id => (string)id), (bool)payload["acceptReviewedPreview"], DateTime.UtcNow, acceptShared);
                // Label values are serialized once, before any transaction, and reused for writing
                // and for both later checks.
                var values = rows.ToDictionary(r => r.Node.UniqueId,
                    r => SpoolEquipmentStorage.Serialize(review.Plan, r, DateTime.UtcNow), StringComparer.Ordinal);
                // The group lets the checks after commit still undo the labels: Assimilate is
                // reached only when every check passes, otherwise the catch rolls the whole group
                // back.
                using (var group = new TransactionGroup(doc, "FentaRel — Assign reviewed equipment labels"))
                {
                    if (group.Start() != TransactionStatus.Started) throw new InvalidOperationException("Revit could not start the equipment label operation.");
                    try
                    {
                        using (var t = new Transaction(doc, "Write reviewed equipment associations"))
                        {
                            if (t.Start() != TransactionStatus.Started) throw new InvalidOperationException("Revit could not start the equipment label transaction.");
                            // Commit failures go to the sheet mutation preprocessor, whose Message
                            // is appended to the error if the commit fails; failures are cleared
                            // after rollback.
                            var options = t.GetFailureHandlingOptions();
                            var warnings = new FentaRel.Services.Sheets.SheetMutationFailurePreprocessor();
                            options.SetFailuresPreprocessor(warnings);
                            options.SetClearAfterRollback(true);
                            options.SetForcedModalHandling(true);
                            t.SetFailureHandlingOptions(options);
                            foreach (var row in rows)
                            {
                                var e = doc.GetElement(row.Node.UniqueId);
                                // The element found by unique id must still be a fabrication part
                                // with the same element id it had at review.
                                if (!(e is FabricationPart) || e.Id.ToString() != row.Node.Id)
                                    throw new InvalidOperationException("A reviewed fabrication part was replaced. Preview again.");
                                SpoolEquipmentStorage.Write(e, row.Node.ExistingAssociation, values[row.Node.UniqueId]);
                            }
                            // Regenerating before commit lets any change Revit makes to the
                            // written values be caught while the transaction can still roll back.
                            doc.Regenerate();
                            foreach (var row in rows)
                                if (SpoolEquipmentStorage.ReadRaw(doc.GetElement(row.Node.UniqueId)) != values[row.Node.UniqueId])
                                    throw new InvalidOperationException("Revit changed an equipment label during regeneration. No partial assignment was kept.");
                            if (t.Commit() != TransactionStatus.Committed)
                                throw new InvalidOperationException("Revit did not commit the equipment labels. " + warnings.Message);
                        }
                        // Retraces after commit; each written part must appear exactly once with
                        // exactly the value written, and SingleOrDefault throws on duplicates,
                        // which also triggers rollback.
                        var committed = SpoolEquipmentReader.Read(doc, selected);
                        foreach (var row in rows)
                        {
                            var committedNode = committed.Nodes.SingleOrDefault(n => n.UniqueId == row.Node.UniqueId);
                            if (committedNode == null || committedNode.ExistingAssociation != values[row.Node.UniqueId])
                                throw new InvalidOperationException("An updater changed a committed equipment label. No partial assignment was kept.");
                            // Restores the association and label the part had at review on the
                            // in-memory node, so the fingerprint below is computed with the
                            // reviewed label data.
                            committedNode.ExistingAssociation = row.Node.ExistingAssociation;
                            committedNode.ExistingEquipment = row.Node.ExistingEquipment;
                        }
                        if (committed.Fingerprint() != review.Fingerprint)
                            throw new InvalidOperationException("Connections or protected part information changed while committing. The equipment label operation was rolled back.");
                        var group_status = group.Assimilate();
                        if (group_status != TransactionStatus.Committed)
                            throw new InvalidOperationException("Revit did not finish the equipment label operation.");
                    }
                    catch
                    {
                        // Rollback is tried only while the group is still open; if it fails, that
                        // error replaces the original, otherwise the original exception is
                        // rethrown and the outer catch turns it into a Failure.
                        if (group.GetStatus() == TransactionStatus.Started && group.RollBack() != TransactionStatus.RolledBack)
                            throw new InvalidOperationException("Revit could not roll back the equipment labels. Check the model before retrying.");
                        throw;
                    }
                }
                // Written and updated both report the number of rows written.
                return new JObject
                {
                    ["ok"] = true, ["written"] = rows.Count, ["updated"] = rows.Count,
                    ["equipment"] = EquipmentJson(review.Plan.Equipment),
                    ["warnings"] = new JArray("Equipment labels record this reviewed connection. Preview again after model connections change.")
                    , ["error"] = null
                };
            }
            catch (Exception ex) { return Failure(ex.Message); }
        }

        /// <summary>
        /// Rejects family and linked documents and ignores selected elements that are not
        /// mechanical equipment; for example, one unit selected with two pipes yields that unit,
        /// while two units fail.
        /// </summary>
        private static Element SelectedUnit(UIDocument uidoc)
        {
            if (uidoc?.Document == null || uidoc.Document.IsFamilyDocument || uidoc.Document.IsLinked)
                throw new InvalidOperationException("Open the host project and select one mechanical equipment unit.");
            var selected = uidoc.Selection.GetElementIds().Select(uidoc.Document.GetElement)
                .Where(SpoolEquipmentReader.IsEquipment).ToArray();
            if (selected.Length != 1)
                throw new InvalidOperationException("Select exactly one mechanical equipment unit in Revit, then load the selection.");
            return selected[0];
        }

        /// <summary>
        /// Builds identity fields only, without reading connectors or stored labels.
        /// </summary>
        private static SpoolEquipmentNode ReadEquipment(Element element) => new SpoolEquipmentNode
        {
            Id = element.Id.ToString(), UniqueId = element.UniqueId, Name = SpoolEquipmentReader.Name(element),
            Mark = SpoolEquipmentReader.ParameterText(element, BuiltInParameter.ALL_MODEL_MARK), Equipment = true
        };

        private static JObject EquipmentJson(SpoolEquipmentNode node) => new JObject
        {
            ["id"] = node.Id, ["uniqueId"] = node.UniqueId, ["name"] = node.Name, ["mark"] = node.Mark
        };

        private static JObject PortJson(SpoolEquipmentPort port) => new JObject
        {
            ["key"] = port.Key, ["name"] = port.Name, ["system"] = port.System, ["domain"] = port.Domain
        };

        /// <summary>
        /// Every failure reports zero written and updated and canApply false.
        /// </summary>
        private static JObject Failure(string error) => new JObject
        {
            ["ok"] = false, ["written"] = 0, ["updated"] = 0, ["canApply"] = false, ["error"] = error
        };
    }
}
