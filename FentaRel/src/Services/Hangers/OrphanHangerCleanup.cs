/*
 * Finds hanger-like elements whose recorded source element is gone, lets a caller review them, and
 * then deletes exactly that reviewed set. Preview runs Inspect, which classifies each DirectShape,
 * FamilyInstance and FabricationPart through an Evidence record and
 * OrphanHangerPolicy.RetainReason, and keeps the resulting Plan in static state together with a
 * watcher on document changes and closing. Apply consumes that plan once and re-inspects the model
 * both before and inside its transaction. It proceeds only while the token, document, expiry and
 * SHA-256 fingerprints still match. After deletion it checks the ids Revit reports, the committed
 * change events and a fingerprint of every surviving element, and rolls the whole transaction
 * group back on any mismatch.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using Autodesk.Revit.DB;
using Autodesk.Revit.Exceptions;
using InvalidOperationException = System.InvalidOperationException;
using Autodesk.Revit.DB.Electrical;
using Autodesk.Revit.DB.Plumbing;
using Autodesk.Revit.DB.Structure;
using Autodesk.Revit.DB.ExtensibleStorage;
using Autodesk.Revit.DB.Events;
using Autodesk.Revit.DB.Fabrication;
using Autodesk.Revit.DB.Architecture;
using Autodesk.Revit.DB.Mechanical;
using NJson = Newtonsoft.Json.Linq;
using NWrite = Newtonsoft.Json.Formatting;

namespace FentaRel.Services.Hangers
{
    public static class OrphanHangerCleanup
    {
        /// <summary>
        /// Comment prefix that marks a support record; the text after it is read as the source
        /// UniqueId.
        /// </summary>
        private const string Prefix = "FentaRel|Hanger|";
        /// <summary>
        /// Extensible-storage schema id; an element carrying an entity of this schema counts as
        /// shared rack membership.
        /// </summary>
        private static readonly Guid Membership = new Guid("dfc2b00a-c8bd-4bb7-8dcc-55cfbe4a51ae");
        /// <summary>
        /// Upper bound on non-type elements per scan; a larger project is refused before any
        /// element is classified.
        /// </summary>
        private const int MaxElements = 250000;
        /// <summary>
        /// Top-level property names accepted in a catalog hanger's state; any other name sets
        /// UnknownBinding, which retains the hanger.
        /// </summary>
        private static readonly HashSet<string> CatalogStateFields = new HashSet<string>(StringComparer.Ordinal)
        {
            "version","attachmentMode","configuredRodLengthFeet","attachmentReason","requestedSpringLocation",
            "requestedAnchorType","report","rodData","geometryVersion","sourceRevision","insertRevision",
            "springLocation","anchorType","anchor","selectedId","resolvedId","hostUniqueId","hostElementId",
            "stationNormalized","pipeCenterFeet","tangentFeet","shapeCenterFeet","shapeBoundsFeet",
            "measuredViewUniqueId","structureUniqueId","structureElementId","linkUniqueId","linkElementId",
            "structureReference","rodEndFeet","totalRodLengthFeet","updatedUtc","autoFit","nominalSizeInches",
            "sourceCatalogId","requestedRodDiameterInches","pipeOutsideDiameterInches","insulationThicknessInches",
            "effectiveOutsideDiameterInches","insulationElementIds","reviewReason","legacySharedParameters",
            "legacySharedParameterHistory","reportStorageVersion","levelUniqueId","levelElementId",
            "levelElevationFeet","levelName","scheduleIssue","typeIssue","typeKey","levelIssue","levelCandidateElementId"
        };
        /// <summary>
        /// Result of one Inspect pass. Rows holds one entry per classified element, candidate or
        /// retained, so Rows.Count minus Candidates.Count is the retained count that Preview
        /// reports. Points counts rod layout elements that were skipped and left alone.
        /// </summary>
        private sealed class Plan
        {
            internal Document Document;
            /// <summary>
            /// Fingerprint covers the whole model plus the row data; SurvivorFingerprint covers
            /// only the elements that would remain after the candidates are deleted.
            /// </summary>
            internal string Token, Fingerprint, SurvivorFingerprint;
            internal DateTime Expires;
            internal ReviewWatch Watch;
            internal int Points;
            internal readonly List<Element> Candidates = new List<Element>();
            internal readonly NJson.JArray Rows = new NJson.JArray();
        }
        /// <summary>
        /// The single pending review shared by Preview and Apply. A new Preview discards the
        /// previous one, and Apply takes it out before any check, so every attempt, successful or
        /// not, needs a fresh scan.
        /// </summary>
        private static Plan reviewed;
        /// <summary>
        /// Turns a failed check into an InvalidOperationException, whose message becomes the JSON
        /// error through Error.
        /// </summary>
        private static void Need(bool valid, string message)
        {
            if (!valid) throw new InvalidOperationException(message);
        }
        private static string Comments(Element e)
        {
            // A missing parameter or null value yields an empty string, so the prefix tests in
            // Inspect need no null checks.
            return e.get_Parameter(BuiltInParameter.ALL_MODEL_INSTANCE_COMMENTS)?.AsString() ?? "";
        }
        public static NJson.JObject Preview(Document document)
        {
            // Detaches the previous review's event handlers before replacing it, so an abandoned
            // watcher does not stay subscribed.
            reviewed?.Watch?.Dispose();
            reviewed = null;
            Plan plan = null;
            try
            {
                plan = Inspect(document);
                plan.Token = Guid.NewGuid().ToString("N");
                // Expiry is enforced twice: ReviewWatch invalidates on any change after this time,
                // and ReviewMatches compares it again in Apply.
                plan.Expires = DateTime.UtcNow.AddMinutes(10);
                plan.Watch = new ReviewWatch(document, plan.Expires);
                reviewed = plan;
                return new NJson.JObject
                {
                    ["ok"] = true,
                    ["token"] = plan.Token,
                    ["projectName"] = document.Title,
                    ["scope"] = "Whole active project",
                    ["candidateCount"] = plan.Candidates.Count,
                    ["retainedCount"] = plan.Rows.Count - plan.Candidates.Count,
                    ["rows"] = plan.Rows,
                    ["preservedPointCount"] = plan.Points,
                    ["message"] = "Review every candidate before cleanup. Layout points are preserved. Unverified linked-source and shared-rack records are retained for separate review. Verified local catalog sources can be reviewed even when unrelated Revit links are present. Review expires in ten minutes or when the model changes."
                };
            }
            catch (Autodesk.Revit.Exceptions.RegenerationFailedException)
            {
                // Regeneration failures are rethrown to the caller after cleanup, while every
                // other exception becomes an ok=false result.
                plan?.Watch?.Dispose();
                reviewed = null;
                throw;
            }
            catch (Exception ex)
            {
                plan?.Watch?.Dispose();
                reviewed = null;
                return Error(ex);
            }
        }
        public static NJson.JObject Apply(Document document, string token)
        {
            // The plan is taken and cleared before validation, which makes the token single use;
            // the finally block disposes its watcher on every path.
            Plan plan = reviewed;
            int observedCommitEvents = 0;
            reviewed = null;
            try
            {
                Need(plan != null, "Scan and review orphaned hangers before cleanup.");
                // The watcher has already set Invalidated if it saw a change to this document, its
                // closing, or any change after expiry.
                Need(plan.Watch != null && !plan.Watch.Invalidated, "The review is stale because the project changed or closed. Scan again; nothing was deleted.");
                // Re-scans now so ReviewMatches can compare fingerprints; an added, edited or
                // removed element, or a changed row classification, alters the current one.
                var current = Inspect(document);
                Need(OrphanHangerPolicy.ReviewMatches(
                    plan.Token, token, plan.Document, document, plan.Fingerprint,
                    current.Fingerprint, plan.Expires, DateTime.UtcNow),
                    "The review is stale or belongs to another project. Scan again; nothing was deleted.");
                Need((current.Candidates.Count > 0), "No reviewed orphaned hangers can be deleted.");
                // IsModifiable is true while a transaction is open, so this requires an editable
                // project with no transaction running.
                Need(!document.IsReadOnly && !document.IsModifiable, "Finish the current Revit operation and use an editable project.");
                // The group lets a commit that later fails verification be undone: the checks
                // after CommitOrThrow throw into the catch below, which rolls the group back and
                // with it the committed transaction.
                using (var group = new TransactionGroup(document, "FentaRel - Clean orphaned hangers"))
                {
                    Need(group.Start() == TransactionStatus.Started, "Cannot begin hanger cleanup.");
                    try
                    {
                        // Subscribed before the transaction starts, so the DocumentChanged event
                        // raised by its commit is recorded.
                        using (var changes = new CommitChanges(document))
                        using (Transaction tx = new Transaction(document, "Delete reviewed orphaned hangers"))
                        {
                            Need(tx.Start() == TransactionStatus.Started, "Cannot begin hanger deletion.");
                            // Inspected again inside the open transaction, and the deletion ids
                            // come from this pass rather than from the stored plan.
                            var verified = Inspect(document);
                            Need(!plan.Watch.Invalidated && plan.Fingerprint == verified.Fingerprint, "The model changed before cleanup. Scan again.");
                            var deletionIds = verified.Candidates.Select(c => c.Id).ToList();
                            var expectedDeleted = new HashSet<long>(deletionIds.Select(id => id.Value));
                            // Revit returns every id it removed, dependents included; if deleting
                            // candidates {101, 102} also removed a dependent 305, the result {101,
                            // 102, 305} fails the set comparison below.
                            ICollection<ElementId> deletedByRevit = document.Delete(deletionIds);
                            // On failure the exception leaves the transaction uncommitted, and the
                            // group is rolled back in the catch.
                            Need(deletedByRevit != null &&
                                expectedDeleted.SetEquals(deletedByRevit.Select(id => id.Value)),
                                "Deletion would also remove unreviewed dependent elements. All changes were rolled back.");
                            // Regenerates so GetElement reflects the deletion before each id is
                            // checked.
                            document.Regenerate();
                            Need(deletionIds.All(id => document.GetElement(id) == null), "A reviewed hanger remained after deletion.");
                            HangerTransactionDiagnostics.Apply(tx).CommitOrThrow(tx, "Clean orphaned hangers");
                            // Checks the changes reported for the commit: at least one event, no
                            // added element, deletions equal to the candidates, and modifications
                            // only among them.
                            changes.Verify(expectedDeleted);
                            observedCommitEvents = changes.Events;
                            // The snapshot taken before deletion with the candidates excluded must
                            // equal the model after commit, so a surviving element with a new
                            // VersionGuid, or any new element, fails here.
                            Need(verified.SurvivorFingerprint == Hash(Snapshot(document)),
                                 "A dependent element changed during commit. All cleanup changes were rolled back.");
                        }
                        // Assimilate merges the group into a single undoable operation.
                        Need(group.Assimilate() == TransactionStatus.Committed, "Hanger cleanup did not commit.");
                    }
                    catch
                    {
                        // Only a group still in the Started state can be rolled back; the
                        // exception is then rethrown so it becomes an error result.
                        if (group.GetStatus() == TransactionStatus.Started) group.RollBack();
                        throw;
                    }
                }
                return new NJson.JObject
                {
                    ["ok"] = true,
                    ["deletedCount"] = current.Candidates.Count,
                    ["observedCommitEvents"] = observedCommitEvents,
                    ["message"] = "Deleted the reviewed orphaned supports. Layout points were preserved. Undo is available in Revit."
                };
            }
            catch (Autodesk.Revit.Exceptions.RegenerationFailedException)
            {
                throw;
            }
            catch (Exception ex)
            {
                return Error(ex);
            }
            finally
            {
                // Dispose is idempotent, so a watcher its own handlers already detached is
                // unaffected here.
                plan?.Watch?.Dispose();
            }
        }
        private static NJson.JObject Error(Exception ex)
        {
            return new NJson.JObject { ["ok"] = false, ["error"] = ex.Message };
        }
        /// <summary>
        /// Protected when the project is read-only, or the element is pinned, grouped or in an
        /// assembly, or the project is workshared and the current user does not own the element; an
        /// element nobody has checked out also counts as not editable.
        /// </summary>
        private static bool Editable(Document doc, Element e)
        {
            return !doc.IsReadOnly && !e.Pinned &&
                e.GroupId == ElementId.InvalidElementId &&
                e.AssemblyInstanceId == ElementId.InvalidElementId &&
                (!doc.IsWorkshared ||
                    WorksharingUtils.GetCheckoutStatus(doc, e.Id) == CheckoutStatus.OwnedByCurrentUser);
        }
        private static Plan Inspect(Document doc)
        {
            Need(doc != null && doc.IsValidObject && !doc.IsFamilyDocument, "Open a project before scanning orphaned hangers.");
            IList<Element> all = new FilteredElementCollector(doc).WhereElementIsNotElementType().ToElements();
            Need((all.Count <= MaxElements), "This project exceeds the bounded cleanup scan. No changes were made.");
            // Any loaded link type sets LinkedModel, whether or not it relates to the hangers.
            bool linkedModel = new FilteredElementCollector(doc).OfClass(typeof(RevitLinkType)).Any();
            // RetainReason keeps every element that reaches its workset test, so no element
            // becomes a candidate while a user workset is closed.
            bool closedWorksets = doc.IsWorkshared &&
                new FilteredWorksetCollector(doc).OfKind(WorksetKind.UserWorkset)
                    .Any(workset => !workset.IsOpen);
            var plan = new Plan { Document = doc };
            // Ascending id order makes Rows, and so the fingerprint, repeatable between scans of
            // an unchanged model.
            foreach (var element in all.OrderBy(e => e.Id.Value))
            {
                var kind = element as DirectShape;
                // Elements of other kinds are neither rows nor candidates.
                if (kind == null && !(element is FamilyInstance) && !(element is FabricationPart)) continue;
                var evidence = new OrphanHangerPolicy.Evidence
                {
                    LinkedModel = linkedModel,
                    ClosedWorksets = closedWorksets
                };
                string sourceUid = null, proof = null;
                string reason;
                try
                {
                    string comments = Comments(element);
                    // Rod layout points are counted and skipped before any ownership test, so they
                    // never become rows or candidates.
                    if (RodLayoutMetadata.IsRodComment(comments))
                    {
                        plan.Points++;
                        continue;
                    }
                    // value is null without the prefix; for "FentaRel|Hanger|<uid>" it is the uid
                    // text.
                    string value = comments.StartsWith(Prefix, StringComparison.Ordinal)
                        ? comments.Substring(Prefix.Length) : null;
                    bool shared = comments.StartsWith("FentaRel|PipeRack", StringComparison.Ordinal);
                    // Membership by schema entity, rack comment or rack storage ownership;
                    // RetainReason keeps any such element for a separate review.
                    evidence.SharedMembership = element.GetEntitySchemaGuids().Contains(Membership) || shared ||
                        DirectShapeRackStorage.IsOwned(element);
                    var catalogHanger = element as DirectShape;
                    if (catalogHanger != null && catalogHanger.ApplicationId == "FentaRel.SolidCatalogHanger")
                    {
                        evidence.Owned = true;
                        string identity;
                        // The host UniqueId read here becomes the source; a failed read is a
                        // conflict.
                        evidence.IdentityConflict = !SolidCatalogHangerService.ReadHostIdentity(catalogHanger, out sourceUid, out identity);
                        var state = SolidCatalogHangerService.ReadState(catalogHanger);
                        proof = state?.ToString(NWrite.None);
                        // A missing state or version gives 0, which, like any version above 5, is
                        // a conflict.
                        int stateVersion = (int?)state?["version"] ?? 0;
                        if (stateVersion < 1 || stateVersion > 5) evidence.IdentityConflict = true;
                        // hostElementId must equal the id encoded in the last 8 hex digits of the
                        // source uid; a value that cannot be cast to long throws and ends as
                        // ReadFailed.
                        if (state?["hostElementId"] != null &&
                            !OrphanHangerPolicy.SameElementIdentity(sourceUid, (long)state["hostElementId"]))
                            evidence.IdentityConflict = true;
                        string reportParentId = (string)state?["report"]?["FentaRel_ParentId"];
                        if (!string.IsNullOrEmpty(reportParentId) && reportParentId != sourceUid)
                            evidence.IdentityConflict = true;
                        // A comment uid, when present, must match the stored host identity.
                        if (!string.IsNullOrEmpty(value) && value != sourceUid) evidence.IdentityConflict = true;
                        evidence.UnknownBinding = state != null && state.Properties()
                            .Any(field => !CatalogStateFields.Contains(field.Name));
                        // Only a version 5 state with an integer hostElementId that matches the
                        // source, a report parent id equal to the source, and no conflict or
                        // unknown field counts as verified, which lets the hanger become a
                        // candidate even while links are present.
                        evidence.VerifiedLocalSource = stateVersion == 5 && !evidence.IdentityConflict &&
                            !evidence.UnknownBinding && state != null &&
                            state["hostElementId"]?.Type == NJson.JTokenType.Integer &&
                            OrphanHangerPolicy.SameElementIdentity(sourceUid, (long)state["hostElementId"]) &&
                            string.Equals(reportParentId, sourceUid, StringComparison.Ordinal);
                    }
                    else if (element is DirectShape directShape &&
                        directShape.ApplicationId == "FentaRel.DirectShapeHanger")
                    {
                        evidence.Owned = true;
                        // For these shapes the source comes only from the comment, and the encoded
                        // data id is the cross-check.
                        sourceUid = value;
                        proof = directShape.ApplicationDataId;
                        string catalogPart;
                        long hostElementId;
                        int variant;
                        // The decoded host id must match the uid suffix; an undecodable id, a
                        // blank catalog part or a negative variant is also a conflict.
                        if (!DirectShapeBuilder.TryDecodeDataId(
                                directShape.ApplicationDataId, out catalogPart, out hostElementId, out variant) ||
                            String.IsNullOrWhiteSpace(catalogPart) || variant < 0 ||
                            !OrphanHangerPolicy.SameElementIdentity(sourceUid, hostElementId))
                        {
                            evidence.IdentityConflict = true;
                        }
                        else if (doc.GetElement(new ElementId(hostElementId)) != null)
                        {
                            // The encoded host still exists in this document, so the shape keeps a
                            // native host.
                            evidence.NativeHostPresent = true;
                        }
                    }
                    else if (element is FabricationPart part)
                    {
                        // Fabrication parts that are neither hangers nor rack members are skipped
                        // without a row.
                        if (!part.IsAHanger() && !evidence.SharedMembership) continue;
                        // Owned only with the prefixed comment; a fabrication hanger without it
                        // becomes a retained row.
                        evidence.Owned = value != null;
                        sourceUid = value;
                        // The host counts only when the hosted info gives a valid id that still
                        // resolves in this document.
                        using (var hosted = part.GetHostedInfo())
                            evidence.NativeHostPresent = hosted?.HostId != null &&
                                hosted.HostId != ElementId.InvalidElementId &&
                                doc.GetElement(hosted.HostId) != null;
                    }
                    else if (element is FamilyInstance support)
                    {
                        // Family instances need the prefixed comment or rack membership to be
                        // classified at all.
                        if (value == null && !evidence.SharedMembership) continue;
                        evidence.Owned = value != null;
                        sourceUid = value;
                        evidence.NativeHostPresent = support.Host != null;
                        // A non-empty FentaRel_ParentId parameter must agree with the comment uid.
                        string exactParentId = FFParamCompat.GetFF(support, "FentaRel_ParentId")?.AsString();
                        if (!string.IsNullOrEmpty(exactParentId) && exactParentId != sourceUid)
                            evidence.IdentityConflict = true;
                    }
                    else if (!evidence.SharedMembership) continue;

                    evidence.ValidSource = OrphanHangerPolicy.UniqueId(sourceUid);
                    if (evidence.ValidSource)
                        evidence.SourcePresent = doc.GetElement(sourceUid) != null;
                    evidence.Protected = !Editable(doc, element);
                    // proof joins the stored state or data id with the comment; it feeds the
                    // fingerprint and is stripped from the rows before they are returned.
                    proof += "|" + comments;
                }
                catch (Autodesk.Revit.Exceptions.RegenerationFailedException)
                {
                    throw;
                }
                catch
                {
                    // Any other exception while reading an element still yields a row, marked
                    // ReadFailed and so retained, instead of aborting the scan.
                    evidence.ReadFailed = true;
                }
                // A null reason means every policy test passed and the element is a deletion
                // candidate.
                reason = OrphanHangerPolicy.RetainReason(evidence);
                if (reason == null) plan.Candidates.Add(element);
                plan.Rows.Add(new NJson.JObject
                {
                    ["elementId"] = element.Id.Value,
                    ["uniqueId"] = element.UniqueId,
                    ["sourceUniqueId"] = sourceUid,
                    ["candidate"] = reason == null,
                    ["reason"] = reason ?? (evidence.VerifiedLocalSource
                            ? "Verified local FentaRel catalog source is missing; no native host remains."
                            : "Exact FentaRel support record points to a missing source; no native host remains."),
                    ["proof"] = proof
                });
            }
            var deleteIds = new HashSet<long>(plan.Candidates.Select(e => e.Id.Value));
            plan.SurvivorFingerprint = Hash(Snapshot(doc, deleteIds));
            // Binds the review to the project identity and path, to the version of every element,
            // and to the per-row classifications including proof.
            plan.Fingerprint = Hash(((Element)doc.ProjectInformation).UniqueId + "|" + doc.PathName + "|" +
                Snapshot(doc) + "|" + plan.Rows.ToString(NWrite.None));
            foreach (NJson.JObject row in plan.Rows) row.Remove("proof");
            return plan;
        }
        /// <summary>
        /// Marks a review stale. It listens application-wide and so filters by document; after the
        /// expiry time, any change in any open document invalidates it.
        /// </summary>
        private sealed class ReviewWatch : IDisposable
        {
            private readonly Document document;
            private readonly DateTime expires;
            private bool attached;
            internal bool Invalidated;
            internal ReviewWatch(Document doc, DateTime expiresUtc)
            {
                document = doc;
                expires = expiresUtc;
                document.Application.DocumentChanged += Changed;
                attached = true;
                // If the second subscription fails, Dispose removes the first before the exception
                // is rethrown.
                try { document.Application.DocumentClosing += Closing; }
                catch { Dispose(); throw; }
            }
            private void Changed(object sender, DocumentChangedEventArgs args)
            {
                try
                {
                    // Before expiry, changes to other documents are ignored; a change to the
                    // reviewed document, or any change after expiry, invalidates the review.
                    if (DateTime.UtcNow < expires && !Equals(args.GetDocument(), document)) return;
                    Invalidated = true;
                }
                catch { Invalidated = true; }
                Dispose();
            }
            private void Closing(object sender, DocumentClosingEventArgs args)
            {
                try
                {
                    // If the comparison throws, control falls through and the review is
                    // invalidated as well.
                    if (!Equals(args.Document, document)) return;
                }
                catch { }
                Invalidated = true;
                Dispose();
            }
            public void Dispose()
            {
                // attached makes Dispose idempotent; both handlers call it themselves after
                // invalidating.
                if (!attached) return;
                document.Application.DocumentChanged -= Changed;
                document.Application.DocumentClosing -= Closing;
                attached = false;
            }
        }
        /// <summary>
        /// Records what the deletion commit changed in the reviewed document by collecting element
        /// ids from DocumentChanged.
        /// </summary>
        private sealed class CommitChanges : IDisposable
        {
            private readonly Document document;
            private bool unreadable;
            internal int Events;
            private readonly HashSet<long> added = new HashSet<long>();
            private readonly HashSet<long> modified = new HashSet<long>();
            private readonly HashSet<long> deleted = new HashSet<long>();
            internal CommitChanges(Document doc)
            {
                document = doc;
                document.Application.DocumentChanged += Changed;
            }
            private void Changed(object sender, DocumentChangedEventArgs args)
            {
                try
                {
                    if (!Equals(args.GetDocument(), document)) return;
                    // Zero events after commit means nothing was observed, and Verify then fails.
                    Events++;
                    foreach (var id in args.GetAddedElementIds()) added.Add(id.Value);
                    foreach (var id in args.GetModifiedElementIds()) modified.Add(id.Value);
                    foreach (var id in args.GetDeletedElementIds()) deleted.Add(id.Value);
                }
                catch { unreadable = true; }
            }
            internal void Verify(HashSet<long> expected)
            {
                Need(Events > 0 && !unreadable, "Native commit changes could not be observed while the cleanup group was open. All changes were rolled back.");
                // Modifications are tolerated only on deleted ids: with expected {101, 102},
                // modified {101} passes and modified {101, 400} fails.
                Need(added.Count == 0 && deleted.SetEquals(expected) && modified.IsSubsetOf(expected), "A dependent element was created, removed or modified during commit. All cleanup changes were rolled back.");
            }
            public void Dispose() { document.Application.DocumentChanged -= Changed; }
        }
        /// <summary>
        /// The Or of both type filters gathers types and instances alike. Each element contributes
        /// "UniqueId:VersionGuid", ordered by id and joined with ';', so any change to an element's
        /// VersionGuid changes the string; excluded drops the given ids.
        /// </summary>
        private static string Snapshot(Document doc, HashSet<long> excluded = null)
        {
            return string.Join(";", new FilteredElementCollector(doc)
                .WherePasses(new LogicalOrFilter(new ElementIsElementTypeFilter(false), new ElementIsElementTypeFilter(true)))
                .Where(e => excluded == null || !excluded.Contains(e.Id.Value))
                .OrderBy(e => e.Id.Value).Select(e => e.UniqueId + ":" + e.VersionGuid.ToString()));
        }
        /// <summary>
        /// SHA-256 of the UTF-8 text, written as 64 uppercase hex digits with no separators.
        /// </summary>
        private static string Hash(string text)
        {
            using (var sha = SHA256.Create())
                return BitConverter.ToString(sha.ComputeHash(Encoding.UTF8.GetBytes(text))).Replace("-", "");
        }
    }
    /// <summary>
    /// Decision rules that take plain values and make no Revit calls.
    /// </summary>
    internal static class OrphanHangerPolicy
    {
        /// <summary>
        /// Facts gathered by Inspect about one element; RetainReason turns them into a
        /// keep-or-delete decision.
        /// </summary>
        internal sealed class Evidence
        {
            internal bool Owned, ValidSource, SourcePresent, NativeHostPresent, LinkedModel;
            internal bool SharedMembership, IdentityConflict, Protected, ReadFailed, ClosedWorksets;
            internal bool VerifiedLocalSource;
            internal bool UnknownBinding;
        }
        internal static bool UniqueId(string value)
        {
            // The whole string must be a GUID followed by '-' and 8 hex digits.
            return value != null && System.Text.RegularExpressions.Regex.IsMatch(value,
                @"\A[0-9a-fA-F]{8}-[0-9a-fA-F]{4}-[0-9a-fA-F]{4}-[0-9a-fA-F]{4}-[0-9a-fA-F]{12}-[0-9a-fA-F]{8}\z");
        }
        /// <summary>
        /// Compares the last 8 hex digits of a uid with an element id; a uid ending "-000004D2"
        /// matches 1234 only, and ids of zero or below never match.
        /// </summary>
        internal static bool SameElementIdentity(string uid, long elementId)
        {
            long parsed;
            return UniqueId(uid) && elementId > 0 &&
                long.TryParse(uid.Substring(uid.Length - 8), System.Globalization.NumberStyles.HexNumber,
                    System.Globalization.CultureInfo.InvariantCulture, out parsed) &&
                parsed == elementId;
        }
        /// <summary>
        /// Tests run in a fixed order and the first failing one is returned. A candidate must be
        /// readable, owned, unshared, fully known and consistent, and have a well-formed source
        /// that no longer exists and no native host. It must also pass the link and closed-workset
        /// tests and be editable.
        /// </summary>
        internal static string RetainReason(Evidence value)
        {
            if (value.ReadFailed) return "Ownership or host data could not be read.";
            if (!value.Owned) return "No exact FentaRel support ownership record.";
            if (value.SharedMembership) return "Shared rack membership requires a separate assembly review.";
            if (value.UnknownBinding) return "Unrecognized source binding metadata requires a separate review.";
            if (value.IdentityConflict) return "Stored source identities disagree.";
            if (!value.ValidSource) return "The source identity is missing or malformed.";
            if (value.SourcePresent || value.NativeHostPresent) return "An existing source or native host still supports this element.";
            // Only catalog hangers can be VerifiedLocalSource, so other kinds are never candidates
            // while any link type is loaded.
            if (value.LinkedModel && !value.VerifiedLocalSource) return "Linked models are present and this legacy source location cannot be verified.";
            if (value.ClosedWorksets) return "Open all user worksets and scan again; a closed workset can hide the source.";
            if (value.Protected) return "Pinned, grouped, assembled, read-only, or not currently editable.";
            return null;
        }
        internal static bool ReviewMatches(string expectedToken, string suppliedToken, object reviewedDocument,
            object activeDocument, string reviewedFingerprint, string currentFingerprint,
            DateTime expiresUtc, DateTime nowUtc)
        {
            // All must hold: a non-empty reviewed token that equals the supplied one ordinally,
            // the very same Document object, a time before expiry, and identical fingerprints.
            return !string.IsNullOrEmpty(expectedToken) &&
                string.Equals(expectedToken, suppliedToken, StringComparison.Ordinal) &&
                ReferenceEquals(reviewedDocument, activeDocument) && nowUtc < expiresUtc &&
                string.Equals(reviewedFingerprint, currentFingerprint, StringComparison.Ordinal);
        }
    }
}
