/*
 * Connects a JSON request layer to Revit routing work: it reports the document's levels, resolves
 * which level a routing request targets, keeps or discards registered route preview elements,
 * swaps one preview for another, validates solid hanger catalog rules and places missing hanger
 * layout points. Each handler returns a JObject with "ok" and either results or an "error"
 * message, turning exceptions into that shape. Preview handling goes through the shared
 * RoutingPreviews registry: RequireRoutingPreview looks up a group, RoutingPreviewAction changes
 * the model in one transaction and releases the group only after commit, and SwapRoutingPreview
 * runs discard and create inside a transaction group and restores a captured registry state on
 * failure. SnapshotFittingIds must run before an operation and DiffFittingIds after it to find the
 * conduit fittings that operation created.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using FentaRel.Models;
using FentaRel.Services;
using FentaRel.Services.Electrical;
using FentaRel.Services.Hangers;
using Newtonsoft.Json.Linq;

namespace FentaRel.Commands
{
    public partial class FentaRelHubCommand
    {
        /// <summary>
        /// Builds the context a client echoes back with later routing requests; documentKey and
        /// viewId here are the values ResolveRoutingLevel compares against the current document and
        /// view. Levels are listed by ascending ProjectElevation.
        /// </summary>
        private static JObject FabRackContext(UIDocument uidoc)
        {
            Document doc = uidoc?.Document;
            if (doc == null)
            {
                return new JObject { ["ok"] = false, ["error"] = "Open a model before routing." };
            }

            // The active level may be null, in which case activeLevelId and activeLevelName are
            // sent as JSON nulls rather than omitted.
            Level activeLevel = ActiveRoutingLevel(uidoc);
            JArray levels = new JArray(new FilteredElementCollector(doc)
                .OfClass(typeof(Level))
                .Cast<Level>()
                .OrderBy(l => l.ProjectElevation)
                .Select(l => new JObject
                {
                    ["id"] = l.Id.Value,
                    ["name"] = l.Name,
                    ["elevationFt"] = l.ProjectElevation
                }));

            return new JObject
            {
                ["ok"] = true,
                ["documentKey"] = RoutingDocumentKey(doc),
                ["viewId"] = uidoc.ActiveView?.Id.Value,
                ["activeLevelId"] = activeLevel?.Id.Value,
                ["activeLevelName"] = activeLevel?.Name,
                ["levels"] = levels
            };
        }

        /// <summary>
        /// Returns null on success with level set; on any failure returns an error JObject and
        /// leaves level null, so callers must check the return value before using level.
        /// </summary>
        private static JObject ResolveRoutingLevel(UIDocument uidoc, JObject payload, out Level level)
        {
            level = null;
            try
            {
                Document doc = uidoc?.Document;
                if (doc == null)
                {
                    throw new InvalidOperationException("Open a model before routing.");
                }

                // A missing or null levelId becomes 0, which drives the default mode: payload
                // {levelId: 42} with no levelMode gives "explicit", while an empty payload gives
                // "active-view".
                long requestedLevelId = ((long?)payload?["levelId"]).GetValueOrDefault();
                string levelMode = (string)payload?["levelMode"] ?? (requestedLevelId > 0L ? "explicit" : "active-view");

                // Passes the client's documentKey and viewId beside the current document key and
                // active view id (0 when there is no active view); the last flag is true only in
                // active-view mode.
                RoutingLevelPolicy.ValidateContext(
                    (string)payload?["documentKey"],
                    (long?)payload?["viewId"],
                    RoutingDocumentKey(doc),
                    uidoc.ActiveView?.Id.Value ?? 0L,
                    levelMode == "active-view");

                List<Level> levels = new FilteredElementCollector(doc)
                    .OfClass(typeof(Level))
                    .Cast<Level>()
                    .ToList();

                RoutingLevelPolicy.LevelChoice choice = RoutingLevelPolicy.Resolve(
                    levels.Select(l => new RoutingLevelPolicy.LevelChoice { Id = l.Id.Value, ProjectElevation = l.ProjectElevation }).ToList(),
                    ActiveRoutingLevel(uidoc)?.Id.Value,
                    levelMode,
                    requestedLevelId);

                // Single throws if the chosen id matches no collected level; that exception, like
                // any other here, becomes the error JObject in the catch below.
                level = levels.Single(l => l.Id.Value == choice.Id);
                return null;
            }
            catch (Exception ex)
            {
                return new JObject { ["ok"] = false, ["error"] = ex.Message };
            }
        }

        /// <summary>
        /// Only the documentKey is checked here, with no view id and the flag false, before
        /// delegating to the keep or discard bridge handler.
        /// </summary>
        private static JObject FabRackPreviewAction(UIDocument uidoc, JObject payload, bool keep)
        {
            try
            {
                RoutingLevelPolicy.ValidateContext((string)payload?["documentKey"], null, RoutingDocumentKey(uidoc?.Document), 0L, false);
                return keep ? ElectricalBridgeRackKeep(uidoc, payload) : ElectricalBridgeRackDiscard(uidoc, payload);
            }
            catch (Exception ex)
            {
                return new JObject { ["ok"] = false, ["error"] = ex.Message };
            }
        }

        private static RoutingPreviewOwnership.Group RequireRoutingPreview(Document doc, JObject payload)
        {
            // The ids value must be a JArray whose items are all JSON integers; a missing array,
            // or one holding a string or a float, is rejected, while an empty array passes this
            // check.
            JArray ids = payload?["ids"] as JArray;
            if (ids == null || ids.Any(v => v.Type != JTokenType.Integer))
            {
                throw new InvalidOperationException("Valid route preview IDs are required.");
            }

            // Element ids are resolved to UniqueIds through the lambda; an id with no element in
            // the document yields null.
            return RoutingPreviews.Require(
                DocumentSessionIdentity.GetToken(doc),
                (string)payload?["documentKey"],
                (string)payload?["previewId"],
                ids.Select(v => v.Value<long>()),
                id => doc.GetElement(new ElementId(id))?.UniqueId);
        }

        /// <summary>
        /// Keep runs the group's CompleteKeep callback and then restores each entry's saved graphic
        /// overrides in its original view, skipping and not counting entries without saved
        /// overrides; discard deletes every entry element.
        /// </summary>
        private static JObject RoutingPreviewAction(Document doc, JObject payload, bool keep)
        {
            if (doc == null)
            {
                return new JObject { ["ok"] = false, ["error"] = "No active document." };
            }

            try
            {
                RoutingPreviewOwnership.Group group = RequireRoutingPreview(doc, payload);
                List<RoutingPreviewOwnership.Entry> entries = group.Entries.Values.ToList();
                int count = 0;

                using (Transaction tx = new Transaction(doc, keep ? "FentaRel - Keep route preview" : "FentaRel - Discard route preview"))
                {
                    tx.Start();
                    // The preprocessor is attached before any change so that, if Commit does not
                    // succeed, its collected failure descriptions can be reported in the error.
                    RoutingFailurePreprocessor failures = RoutingFailurePreprocessor.Apply(tx);
                    try
                    {
                        if (keep)
                        {
                            group.CompleteKeep?.Invoke();
                            foreach (RoutingPreviewOwnership.Entry entry in entries)
                            {
                                if (entry.OriginalOverrides == null)
                                {
                                    continue;
                                }

                                View view = doc.GetElement(new ElementId(entry.ViewId)) as View;
                                // The view must match both its id and its UniqueId, so an id now
                                // pointing at a different view stops the keep instead of
                                // overriding the wrong view.
                                if (view == null || !string.Equals(view.UniqueId, entry.ViewUniqueId, StringComparison.Ordinal))
                                {
                                    throw new InvalidOperationException("The preview's original view is unavailable.");
                                }

                                view.SetElementOverrides(new ElementId(entry.ElementId), (OverrideGraphicSettings)entry.OriginalOverrides);
                                count++;
                            }
                        }
                        else
                        {
                            // Revit's Delete returns every removed id, dependents included; that
                            // set is passed with the entry ids to RequireDeletionWithin, and the
                            // reported count is the size of the full deleted set.
                            ICollection<ElementId> deleted = doc.Delete(entries.Select(e => new ElementId(e.ElementId)).ToList());
                            RoutingPreviewOwnership.RequireDeletionWithin(
                                entries.Select(e => e.ElementId).ToList(),
                                deleted?.Select(id => id.Value));
                            count = deleted.Count;
                        }

                        if (tx.Commit() != TransactionStatus.Committed)
                        {
                            throw new InvalidOperationException("Revit rolled back the route preview action. " +
                                string.Join("; ", failures.Failures.Select(f => f.Description)));
                        }
                    }
                    catch
                    {
                        // A failed Commit has already ended the transaction, so rollback runs only
                        // while the transaction is still open, and the exception is rethrown to
                        // the outer catch.
                        if (tx.HasStarted() && !tx.HasEnded())
                        {
                            tx.RollBack();
                        }
                        throw;
                    }
                }

                // The group is released only after a successful commit; on any failure it stays
                // registered, matching the model state Revit rolled back.
                RoutingPreviews.Release(group);
                JObject result = new JObject { ["ok"] = true };
                // The count key is "cleared" for keep and "deleted" for discard.
                result[keep ? "cleared" : "deleted"] = count;
                return result;
            }
            catch (Exception ex)
            {
                return new JObject { ["ok"] = false, ["error"] = ex.Message };
            }
        }

        /// <summary>
        /// Records the ids of all conduit fitting instances so DiffFittingIds can later tell which
        /// fittings are new.
        /// </summary>
        private static HashSet<long> SnapshotFittingIds(Document doc)
        {
            return new HashSet<long>(new FilteredElementCollector(doc)
                .OfCategory(BuiltInCategory.OST_ConduitFitting)
                .WhereElementIsNotElementType()
                .Select(e => e.Id.Value));
        }

        /// <summary>
        /// Returns fitting ids present now but absent from the snapshot: before {10, 11} and now
        /// {10, 11, 57} gives [57]; fittings removed in between do not appear.
        /// </summary>
        private static List<long> DiffFittingIds(Document doc, HashSet<long> before)
        {
            if (before == null)
            {
                throw new InvalidOperationException("The fitting ownership snapshot is unavailable.");
            }

            return new FilteredElementCollector(doc)
                .OfCategory(BuiltInCategory.OST_ConduitFitting)
                .WhereElementIsNotElementType()
                .Select(e => e.Id.Value)
                .Where(id => !before.Contains(id))
                .ToList();
        }

        /// <summary>
        /// Registry state is captured first because the discard step releases the previous group;
        /// if anything fails, the transaction group rollback restores the model and Restore puts
        /// the registry back in step with it.
        /// </summary>
        private static JObject SwapRoutingPreview(Document doc, JObject previous, Func<JObject> create)
        {
            List<RoutingPreviewOwnership.Group> captured = RoutingPreviews.Capture();
            bool assimilated = false;

            using (TransactionGroup group = new TransactionGroup(doc, "FentaRel - Swap bridge preview"))
            {
                group.Start();
                try
                {
                    // A failed discard returns its own error early; the finally block then rolls
                    // back the group and restores the registry.
                    if (previous != null)
                    {
                        JObject discarded = RoutingPreviewAction(doc, previous, false);
                        if (!((bool?)discarded["ok"]).GetValueOrDefault())
                        {
                            return discarded;
                        }
                    }

                    // The create callback must return a JObject with "ok"; a false or missing "ok"
                    // returns that object unchanged after the same rollback.
                    JObject created = create();
                    if (!((bool?)created["ok"]).GetValueOrDefault())
                    {
                        return created;
                    }

                    // Assimilate merges the inner transactions into one; only when it commits is
                    // assimilated set, which is what stops the finally block from rolling back.
                    if (group.Assimilate() != TransactionStatus.Committed)
                    {
                        return new JObject { ["ok"] = false, ["error"] = "Revit rolled back the bridge preview swap." };
                    }

                    assimilated = true;
                    return created;
                }
                catch (Exception ex)
                {
                    return new JObject { ["ok"] = false, ["error"] = ex.Message };
                }
                finally
                {
                    if (!assimilated)
                    {
                        if (group.HasStarted() && !group.HasEnded())
                        {
                            group.RollBack();
                        }
                        RoutingPreviews.Restore(captured);
                    }
                }
            }
        }

        /// <summary>
        /// Checks solid-catalog rules in place, normalizing spring location and anchor type on the
        /// rule objects themselves; rules not using the catalog are untouched, and the first
        /// problem found throws.
        /// </summary>
        private static void ValidateSolidCatalogRules(HangerSettings settings)
        {
            List<HangerRule> solidRules = settings.Rules.Where(r => r.UsesSolidCatalog).ToList();
            if (solidRules.Count == 0)
            {
                return;
            }

            SolidHangerCatalog catalog = SolidHangerCatalog.Load();
            foreach (HangerRule rule in solidRules)
            {
                if (!string.Equals(rule.Category, "Pipe", StringComparison.OrdinalIgnoreCase))
                {
                    throw new InvalidOperationException("The solid clevis catalog currently supports Pipe rules only.");
                }

                // Catalog ids are compared ignoring case; SingleOrDefault also throws if two
                // entries share an id.
                SolidHangerCatalog.Entry entry = catalog.Entries.SingleOrDefault(e => e.Id.Equals(rule.DirectShapeId, StringComparison.OrdinalIgnoreCase));
                if (entry == null)
                {
                    throw new InvalidOperationException("Choose an available solid hanger before saving this rule; its saved catalog ID no longer exists.");
                }

                string unavailableReason = entry.UnavailableReason;
                if (unavailableReason != null)
                {
                    throw new InvalidOperationException(unavailableReason);
                }

                rule.DirectShapeSpringLocation = SolidCatalogHangerService.NormalizeSpringLocation(rule.DirectShapeSpringLocation);
                // A blank anchor type is stored as "none" before being checked against the three
                // accepted values.
                rule.DirectShapeAnchorType = string.IsNullOrWhiteSpace(rule.DirectShapeAnchorType) ? "none" : rule.DirectShapeAnchorType;
                if (!new[] { "none", "hiltiKcmMd", "dewaltBangItPlus" }.Contains(rule.DirectShapeAnchorType))
                {
                    throw new InvalidOperationException("Choose Hilti KCM-MD or DEWALT Bang-It+ in the hanger rule; the saved insert is unavailable.");
                }

                // A spring entry mounted at the deck needs an insert; other spring locations may
                // keep "none".
                if (entry.Spring && rule.DirectShapeSpringLocation == "atDeck" && rule.DirectShapeAnchorType == "none")
                {
                    throw new InvalidOperationException("Choose a deck insert for the spring mounted at the deck.");
                }

                double rod = rule.DirectShapeRodDiameterInches;
                // The small tolerance lets exactly 0.75 pass: with an insert on a non-spring
                // entry, 0.75 is accepted and 0.875 is rejected. Spring entries skip this check
                // and are limited further below.
                if (rule.DirectShapeAnchorType != "none" && !entry.Spring && rod > 0.7500001)
                {
                    throw new InvalidOperationException("These Hilti and DEWALT deck inserts accept rods through 3/4 inch. Choose a compatible insert arrangement for the larger rod.");
                }

                // Without automatic sizing the rod diameter must be 0.
                if (!rule.DirectShapeAutoFit && rod != 0d)
                {
                    throw new InvalidOperationException("Enable automatic solid hanger sizing before choosing a rod diameter.");
                }

                // The rod must be finite and either 0 or within 1e-7 of one listed size; for
                // example 0.5 passes and 0.55 fails.
                if (!SolidHangerPolicy.Finite(rod) ||
                    rod != 0d && !new[] { 0.375, 0.5, 0.625, 0.75, 0.875, 1d, 1.25 }.Any(d => Math.Abs(d - rod) < 1e-07))
                {
                    throw new InvalidOperationException("Choose a rod diameter from 3/8 through 1-1/4 inches.");
                }

                // Spring entries cap the rod at 5/8 inch with the same tolerance, so 0.625 passes
                // and 0.75 fails.
                if (entry.Spring && rod > 0.6250001)
                {
                    throw new InvalidOperationException("The Mason 30N-B spring connection accepts a lower rod up to 5/8 inch. Choose a compatible rod or a plain clevis style.");
                }
            }
        }

        /// <summary>
        /// Copies the placement result field by field, with the error and warning lists turned into
        /// JSON arrays.
        /// </summary>
        private static JObject RodLayoutResult(PointLayoutService.RodLayoutPlaceResult result)
        {
            return new JObject
            {
                ["ok"] = result.Ok,
                ["hangersScanned"] = result.HangersScanned,
                ["pointsPlaced"] = result.PointsPlaced,
                ["pointsUpdated"] = result.PointsUpdated,
                ["pointsSkipped"] = result.PointsSkipped,
                ["pointsExisting"] = result.PointsExisting,
                ["pointsCovered"] = result.PointsCovered,
                ["unsupportedHangers"] = result.UnsupportedHangers,
                ["errors"] = new JArray(result.Errors),
                ["warnings"] = new JArray(result.Warnings),
                ["error"] = result.Error
            };
        }

        private static JObject HangersPlaceMissingPoints(UIDocument uidoc)
        {
            Document doc = uidoc?.Document;
            // Family documents, read-only documents and a missing document are rejected before any
            // collection or transaction.
            if (doc == null || doc.IsFamilyDocument || doc.IsReadOnly)
            {
                return new JObject { ["ok"] = false, ["error"] = "Open an editable Revit project to add hanger layout points." };
            }

            try
            {
                // Hangers are collected before the transaction starts; placement then works only
                // on that collected list.
                IList<ElementId> hangers = PointLayoutService.CollectLayoutHangers(doc);
                using (Transaction tx = new Transaction(doc, "FentaRel — Add missing hanger layout points"))
                {
                    if (tx.Start() != TransactionStatus.Started)
                    {
                        throw new InvalidOperationException("Revit could not start hanger layout-point placement.");
                    }

                    PointLayoutService.RodLayoutPlaceResult result = new PointLayoutService(doc).PlaceMissingHangerPoints(hangers, 0.08333333333333333);
                    if (tx.Commit() != TransactionStatus.Committed)
                    {
                        throw new InvalidOperationException("Revit did not commit hanger layout points.");
                    }

                    // Returned only after a successful commit; any earlier throw leaves the
                    // transaction uncommitted, and disposing it rolls the changes back.
                    return RodLayoutResult(result);
                }
            }
            catch (Autodesk.Revit.Exceptions.RegenerationFailedException)
            {
                return new JObject { ["ok"] = false, ["error"] = "Revit could not regenerate hanger layout points. The transaction was rolled back." };
            }
            catch (Exception ex)
            {
                return new JObject { ["ok"] = false, ["error"] = ex.Message };
            }
        }
    }
}
