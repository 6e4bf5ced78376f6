/*
 * Deletes and regenerates the hangers that belong to straight pipe, duct, tray and conduit runs
 * whenever such runs are added or change geometry, working inside Revit's updater transaction.
 * Execute filters the changed elements through several early exits, then RefreshOwnedHangers finds
 * stale hangers with CollectStaleHangerInstances, deletes them and asks HangerService to place new
 * ones, all in one sub-transaction that is rolled back if placement falls short. When the settings
 * ask for DirectShape snapshots, the touched runs' unique ids go into HangerDsConversionQueue. Its
 * Idling handler later converts the matching fabrication hangers to DirectShapes in an ordinary
 * transaction. Register must run once per document to attach the updater and its four triggers.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using Autodesk.Revit.UI.Events;
using FentaRel.Models;
using FentaRel.Services;
using FentaRel.Services.Electrical;
using FentaRel.Services.Hangers;
using DirectShapeBuilder = FentaRel.Services.Hangers.DirectShapeBuilder;

namespace FentaRel.Commands
{
    /// <summary>
    /// DMU-style Revit updater that auto-places hangers whenever new pipe, duct,
    /// cable tray, or conduit fabrication parts are drawn or moved. Registered
    /// per document.
    /// </summary>
    public class HangerAutoUpdater : IUpdater
    {
        // Use the plugin's add-in GUID (Channel.AddInGuid) for the updater id.
        private static readonly Guid _appGuid = Channel.AddInGuid;

        // Stable updater-unique GUID
        private static readonly Guid _updaterGuid = new Guid("C3D4E5F6-A7B8-9012-CDEF-012345678901");
        /// <summary>
        /// Register, Unregister and IsUpdaterRegistered all look the updater up by this one static
        /// id, so changing either GUID makes an existing registration invisible to them.
        /// </summary>
        private static readonly UpdaterId _id = new UpdaterId(
            new AddInId(_appGuid), _updaterGuid);

        public UpdaterId GetUpdaterId() => _id;

        public string GetUpdaterName() => "Hanger Auto-Placer";

        public string GetAdditionalInformation() =>
            "Automatically places hangers when MEP fabrication elements are drawn.";

        /// <summary>
        /// Revit uses this priority to order this updater against other updaters that fire for the
        /// same change.
        /// </summary>
        public ChangePriority GetChangePriority() => ChangePriority.DoorsOpeningsWindows;

        public void Execute(UpdaterData data)
        {
            // The using declaration disposes the scope when Execute leaves by any path, including
            // each early return and both catch blocks.
            using var _ = SolidHangerTypes.UpdaterScope();
        try
        {
            if (AppRuntimeService.IsBetaBuildExpired())
                return;

            Document doc = data.GetDocument();
            // Changes made while another placement engine holds the document are not processed
            // again here.
            if (CatalogHangerAutoPlacement.IsProcessing(doc))
                return;
            if (RouteAutoHangerScope.IsActive(doc))
                return;

            // Bail before instantiating the service when the probe reports
            // that no automatic placement is needed for this project.
            if (!HangerAutoPlaceProbe.For(doc).NeedsService)
                return;

            // Load settings for this project
            var (cfg, _) = HangerSettings.LoadForProject(doc);
            // Reaching this point means the project has auto placement switched on.
            if (!cfg.AutoPlaceEnabled)
                return;

            // Collect newly added or updated fabrication parts + MEP curves
            var added = data.GetAddedElementIds()
                            .Concat(data.GetModifiedElementIds() ?? new List<ElementId>())
                            .Distinct()
                            .Select(id => doc.GetElement(id))
                            .Where(IsAutomaticHangerTarget)
                            .ToList();

            // added holds each element from the added and modified ids once, kept only if it is a
            // straight run. Example: a duct both added and reshaped in one change appears once,
            // and an elbow fitting is dropped.
            if (added.Count == 0)
                return;

            // Catalog-driven hangers remain on the catalog engine after fabrication
            // geometry changes; avoid regenerating unaffected supports in an updater.
            if (cfg.Rules.Any(r => r?.UsesSolidCatalog == true))
            {
                // This HangerService is built only to ask UsesCatalogRule. Runs under a catalog
                // rule are dropped, so their supports are left untouched. Example: three runs with
                // one catalog run leaves two.
                var routing = new HangerService(doc, cfg);
                added = added.Where(t => !routing.UsesCatalogRule(t)).ToList();
                if (added.Count == 0)
                    return;
            }

            // Failures inside surface as exceptions, reach the catch below and leave the previous
            // supports, because the sub-transaction is rolled back.
            RefreshOwnedHangers(doc, added, cfg);

            // Optional DirectShape mirror. Converting freshly placed hangers
            // inside the updater changes their element identity while new
            // hosts still reference them, so defer to the idle queue instead.
            if (HangerLayoutPointPolicy.ConvertToLegacySnapshot(
                    cfg.UseDirectShapeAutoPlace,
                    cfg.CreateLayoutPoints))
            {
                // These are the parent runs' unique ids, not hanger ids. The idle queue matches
                // them against the tag suffix stored on each hanger.
                var uids = new List<string>();
                foreach (var el in added)
                {
                    // Reading UniqueId is guarded so that one bad element does not stop the rest
                    // from being queued.
                    try { if (!string.IsNullOrEmpty(el?.UniqueId)) uids.Add(el.UniqueId); }
                    catch { }
                }
                if (uids.Count > 0)
                    HangerDsConversionQueue.Enqueue(doc, uids);
            }
            return;
        }
        catch (Autodesk.Revit.Exceptions.RegenerationFailedException)
        {
            // Let Revit roll the document back on trusted updater threads; a
            // nested guard would re-enter regeneration and raise API error 8.
            throw;
        }
        catch (Exception ex)
        {
            // An updater may run before the document is ready for trusted
            // hanger creation. Never leave automatic placement unable to retry.
            HangerTrace.Log($"Automatic hanger replacement kept previous supports: {ex.Message}");
        }
        }

        /// <summary>
        /// Automatic placement owns only hangers tagged for or hosted on the
        /// touched runs. Those Fab, DS, and family hangers are deleted and
        /// regenerated inside one sub-transaction.
        /// </summary>
        internal static HangerPlacementReport RefreshOwnedHangers(
            Document doc, IList<Element> targets, HangerSettings cfg)
        {
            // Deletion and placement commit or roll back together. A throw before Commit leaves
            // the sub-transaction unfinished, and its disposal rolls it back.
            using var transaction = new SubTransaction(doc);
            transaction.Start();

            // Element ids are kept as long values so the ownership checks below are plain set
            // lookups.
            var parentIds = new HashSet<long>(targets.Select(t => t.Id.Value));
            var staleHangerIds = CollectStaleHangerInstances(doc, parentIds);
            if (staleHangerIds.Count > 0)
            {
                // doc.Delete also returns the ids of dependent elements it removed along with the
                // requested ones. Any id outside this set aborts the whole replacement. Example:
                // deleting hangers 10 and 11 that also removes element 42 throws.
                var allowedDeleteIds = new HashSet<long>(staleHangerIds.Select(id => id.Value));
                // Deletion runs before placement, so new hangers are never mistaken for stale
                // ones.
                var deleted = doc.Delete(staleHangerIds);
                if (deleted.Any(id => !allowedDeleteIds.Contains(id.Value)))
                    throw new InvalidOperationException(
                        "Replacing supports would delete other model elements.");

                // Deleting referenced fabrication hangers (notably brackets)
                // makes SaveModel fail until the model has regenerated once.
                doc.Regenerate();
            }

            // The router is reused for placement with its nested passes and progress UI disabled,
            // since it runs inside the updater's transaction.
            var router = new HangerService(doc, cfg)
            {
                // This updater is already transactional. Never nest another
                // blocked-hanger transaction or default/manual passes during
                // active DS regeneration.
                SuppressBlockedRescue = true,
                ShowProgress = false
            };
            router.PlaceHangers(targets);
            // LastPlacementReport holds the result of the PlaceHangers call just made.
            var report = router.LastPlacementReport;
            // Freshly placed Fabrication Part hangers may reference their
            // parent; DS snapshots are converted by the idling queue.
            if (!report.IsComplete || (staleHangerIds.Count > 0 &&
                                       report.PlacedCount == 0))
            {
                // Throws when placement is incomplete, or when old hangers were deleted but none
                // placed. The rollback then restores the deleted supports instead of leaving the
                // run bare.
                throw new InvalidOperationException(report.Summary);
            }

            // A status other than Committed is treated the same as a placement failure.
            if (transaction.Commit() != TransactionStatus.Committed)
                throw new InvalidOperationException(
                    "Revit rolled back hanger replacement.");
            // Execute ignores the report. Other callers of this internal method can inspect counts
            // and summary.
            return report;
        }

        /// <summary>
        /// Returns hangers owned by the given parent runs. A hanger is owned through a comment tag
        /// ending in a parent UniqueId, or for family hangers through a FentaRel_ParentId
        /// parameter. Anything hosted on another element is skipped first.
        /// </summary>
        private static List<ElementId> CollectStaleHangerInstances(
            Document doc, HashSet<long> parentIds)
        {
            // Tags store UniqueIds, not ElementIds, so parents are converted here. Parents that no
            // longer exist are left out, and comparison ignores case.
            var stableParentUids = new HashSet<string>(
                StringComparer.OrdinalIgnoreCase);
            foreach (long parentId in parentIds)
            {
                Element parent = doc.GetElement(new ElementId(parentId));
                if (parent != null) stableParentUids.Add(parent.UniqueId);
            }

            var results = new List<ElementId>();
            // A single collector pass covers family instances, fabrication parts and DirectShapes.
            // Type elements are excluded.
            var bulk = new LogicalOrFilter(new ElementFilter[]
            {
                new ElementClassFilter(typeof(FamilyInstance)),
                new ElementClassFilter(typeof(FabricationPart)),
                new ElementClassFilter(typeof(DirectShape))
            });
            foreach (Element candidate in new FilteredElementCollector(doc)
                .WherePasses(bulk)
                .WhereElementIsNotElementType())
            {
                // Catalog DirectShapes are never collected here, even when their tag matches.
                if (candidate is DirectShape ds &&
                    ds.ApplicationId == "FentaRel.SolidCatalogHanger")
                    continue; // Catalog router owns its persistent schema.

                // Non-hanger fabrication parts are skipped. Hangers hosted on another element are
                // skipped, but those with no host or an invalid host fall through to the tag
                // check. Family instances hosted elsewhere are skipped the same way. A
                // DirectShapeHanger whose data id decodes to another parent is skipped, and one
                // that fails to decode falls through to the tag check.
                if (candidate is FabricationPart part)
                {
                    if (!part.IsAHanger()) continue;
                    using FabricationHostedInfo host = part.GetHostedInfo();
                    if (host?.HostId != null &&
                        host.HostId != ElementId.InvalidElementId &&
                        !parentIds.Contains(host.HostId.Value))
                        continue;
                }
                else if (candidate is FamilyInstance fi &&
                         fi.Host != null &&
                         !parentIds.Contains(fi.Host.Id.Value))
                    continue;
                else if (candidate is DirectShape sourceSafe &&
                         sourceSafe.ApplicationId == "FentaRel.DirectShapeHanger" &&
                         DirectShapeBuilder.TryDecodeDataId(
                             sourceSafe.ApplicationDataId, out _, out long decodedParent, out _) &&
                         !parentIds.Contains(decodedParent))
                    continue;

                // A missing comments parameter or null value becomes an empty string, which never
                // matches the tag prefix.
                string mark = candidate.get_Parameter(
                    BuiltInParameter.ALL_MODEL_INSTANCE_COMMENTS)?.AsString() ?? "";
                // Example: a parent with UniqueId abc matches the tag FentaRel|Hanger|abc. The
                // prefix test ignores case, and so does the UniqueId set.
                bool owned = mark.StartsWith(
                    "FentaRel|Hanger|", StringComparison.OrdinalIgnoreCase) &&
                    stableParentUids.Contains(
                        mark.Substring("FentaRel|Hanger|".Length));
                // Fallback for untagged family hangers: the lowercased family name must contain
                // one of these words, and a string FentaRel_ParentId must hold a parent UniqueId.
                // Example: family Clevis Hanger qualifies by name.
                if (!owned && candidate is FamilyInstance familyHanger)
                {
                    Parameter parentParam = FFParamCompat.GetFF(
                        familyHanger, "FentaRel_ParentId");
                    string family = (familyHanger.Symbol?.Family?.Name ?? "")
                        .ToLowerInvariant();
                    owned = new[] { "hanger", "support", "trapeze", "clevis",
                                    "clamp", "riser" }
                            .Any(family.Contains) &&
                        parentParam != null &&
                        parentParam.StorageType == StorageType.String &&
                        stableParentUids.Contains(parentParam.AsString());
                }
                // Only candidates that passed both the host filter and an ownership test reach the
                // results list.
                if (owned) results.Add(candidate.Id);
            }
            return results;
        }

        /// <summary>
        /// Convert host-tagged FentaRel Fabrication Part hangers into
        /// DirectShape mirrors. Only hangers tagged for one of the given
        /// parents whose host element is still alive are converted.
        ///
        /// Returns the count of conversions actually performed.
        /// </summary>
        private static int ConvertTaggedFabHangersToDirectShapes(
            Document doc, HashSet<string> parentUids)
        {
            // Null or empty input converts nothing and returns 0 without touching the document.
            if (doc == null || parentUids == null || parentUids.Count == 0) return 0;

            var candidates = new List<FabricationPart>();
            // The parameter filter narrows the collector to tagged parts before any per-element
            // work.
            foreach (var fp in new FilteredElementCollector(doc)
                                .OfClass(typeof(FabricationPart))
                                .WherePasses(new ElementParameterFilter(
                                    new FilterStringRule(
                                        new ParameterValueProvider(
                                            new ElementId(
                                                BuiltInParameter.ALL_MODEL_INSTANCE_COMMENTS)),
                                        new FilterStringBeginsWith(),
                                        "FentaRel|Hanger|")))
                                .Cast<FabricationPart>())
            {
                try
                {
                    if (!fp.IsAHanger()) continue;
                    string mark = fp.get_Parameter(
                        BuiltInParameter.ALL_MODEL_INSTANCE_COMMENTS)?.AsString() ?? "";
                    // The prefix is checked again in code before Substring, so the substring
                    // always strips exactly the prefix.
                    if (!mark.StartsWith("FentaRel|Hanger|",
                            StringComparison.OrdinalIgnoreCase)) continue;
                    // The parent UniqueId is the rest of the tag. An empty remainder, or one not
                    // queued for this document, skips the part.
                    string parentUid = mark.Substring("FentaRel|Hanger|".Length);
                    if (string.IsNullOrEmpty(parentUid) ||
                        !parentUids.Contains(parentUid)) continue;

                    // Host must still be alive, otherwise leave the part
                    // alone -- this mirror is only for healthy hosts.
                    using (FabricationHostedInfo info = fp.GetHostedInfo())
                    {
                        // A hanger without a host, or with an invalid host id, still qualifies. A
                        // valid host id must resolve to an element whose UniqueId equals the
                        // tagged parent.
                        ElementId hostId = info?.HostId;
                        if (hostId != null && hostId != ElementId.InvalidElementId)
                        {
                            Element hostEl = doc.GetElement(hostId);
                            if (hostEl == null ||
                                !string.Equals(
                                    hostEl.UniqueId,
                                    parentUid,
                                    StringComparison.OrdinalIgnoreCase))
                                continue;
                        }
                    }

                    // Only parts that passed every check above are handed to
                    // ConvertFabHangersToDs.
                    candidates.Add(fp);
                }
                catch (Autodesk.Revit.Exceptions.RegenerationFailedException)
                {
                    // A regeneration failure is rethrown so that the enclosing transaction fails.
                    // Any other exception only drops that one part.
                    throw; // let Revit roll back
                }
                catch { /* skip malformed parts */ }
            }

            // The count is what the Idling handler uses to choose between commit and rollback.
            return ConvertFabHangersToDs(doc, candidates);
        }


        /// <summary>
        /// Convert the supplied FabricationPart hangers into DirectShape
        /// mirrors and delete the converted sources. Returns the count of
        /// conversions performed.
        /// </summary>
        internal static int ConvertFabHangersToDs(Document doc, IList<FabricationPart> parts)
        {
            // Null or empty input returns 0 and creates nothing.
            if (doc == null || parts == null || parts.Count == 0) return 0;

            int converted = 0;
            var toASDelete = new List<ElementId>();
            foreach (var fp in parts)
            {
                try
                {
                    // parentUid comes from the tag suffix, or else the part's own UniqueId.
                    // Example: an untagged part with UniqueId u1 gets parentUid u1.
                    string mark = fp.get_Parameter(
                        BuiltInParameter.ALL_MODEL_INSTANCE_COMMENTS)?.AsString() ?? "";
                    string parentUid = mark.StartsWith("FentaRel|Hanger|",
                            StringComparison.OrdinalIgnoreCase)
                        ? mark.Substring("FentaRel|Hanger|".Length)
                        : null;
                    if (string.IsNullOrEmpty(parentUid)) parentUid = fp.UniqueId;

                    // Parts with no extractable solid or mesh are skipped. They stay in the model
                    // and are not counted.
                    var geoms = ExtractWorldSolids(fp);
                    if (geoms.Count == 0) continue;

                    // The mirror is a Generic Model DirectShape whose ApplicationDataId carries
                    // the parent UniqueId.
                    var ds = DirectShape.CreateElement(
                        doc, new ElementId(BuiltInCategory.OST_GenericModel));
                    ds.ApplicationId     = "FentaRel";
                    ds.ApplicationDataId = parentUid;
                    ds.SetShape(geoms);
                    // Naming is best-effort. A failure here does not stop the conversion.
                    try { ds.SetName("FentaRel Hanger — " + (fp.Name ?? "ITM")); } catch { }
                    try
                    {
                        // The source tag is copied as is. An empty tag is rebuilt from parentUid,
                        // so a part with UniqueId u1 and no tag gives FentaRel|Hanger|u1.
                        var markP = ((Element)ds).get_Parameter(
                            BuiltInParameter.ALL_MODEL_INSTANCE_COMMENTS);
                        if (markP != null && !markP.IsReadOnly)
                            markP.Set(mark.Length > 0
                                ? mark
                                : "FentaRel|Hanger|" + parentUid);
                    }
                    catch { }

                    // Carry rod-length params across to the mirror.
                    foreach (string pn in new[] { "FF_RodLength", "FF_RodLength2" })
                    {
                        // A value is copied only when both parameters exist, hold doubles, and the
                        // target is writable.
                        try
                        {
                            var src = FFParamCompat.GetFF(fp, pn);
                            var dst = FFParamCompat.GetFF(ds, pn);
                            if (src != null && dst != null &&
                                !dst.IsReadOnly &&
                                src.StorageType == StorageType.Double &&
                                dst.StorageType == StorageType.Double)
                                dst.Set(src.AsDouble());
                        }
                        catch { }
                    }

                    // Queue the source FabricationPart for deletion.
                    toASDelete.Add(fp.Id);
                    // A source is queued for deletion and counted only after its mirror received
                    // geometry.
                    converted++;
                }
                catch
                {
                    // Leave the source FabricationPart in place if mirroring
                    // failed.
                }
            }

            // All sources are removed in one Delete call. If it throws, the exception is swallowed
            // and the count still reflects the DirectShapes created.
            if (toASDelete.Count > 0)
            {
                try
                {
                    doc.Delete(toASDelete);
                }
                catch { }
            }

            // The count covers mirrors created in this call, whether or not the source deletion
            // succeeded.
            return converted;
        }

        /// <summary>
        /// Walk a hanger element's geometry tree and collect world-space
        /// Solids and Meshes.
        /// </summary>
        private static List<GeometryObject> ExtractWorldSolids(Element el)
        {
            // Every solid or mesh from the element and its nested instances goes into this list.
            var outGeoms = new List<GeometryObject>();

            // Walk recurses through nested geometry instances and keeps solids and meshes at every
            // depth.
            void Walk(GeometryElement ge)
            {
                if (ge == null) return;
                foreach (GeometryObject o in ge)
                {
                    if (o is GeometryInstance gi)
                    {
                        // GetInstanceGeometry returns the nested geometry already placed in model
                        // coordinates, so no extra transform is carried down the recursion.
                        try { Walk(gi.GetInstanceGeometry()); }
                        catch { continue; }
                        continue;
                    }
                    // Other geometry kinds, such as curves and points, are ignored.
                    if (o is Solid || o is Mesh)
                    {
                        try
                        {
                            // An identity transform leaves placement unchanged. The builder call
                            // only yields a copy usable by SetShape, and null results are dropped.
                            var t = DirectShapeBuilder.SafeGetTransformed(
                                o, Transform.Identity);
                            if (t != null) outGeoms.Add(t);
                        }
                        catch { }
                    }
                }
            }

            try
            {
                // Fine detail with references off and hidden objects excluded gives the full
                // visible shape.
                var opt = new Options
                {
                    DetailLevel          = ViewDetailLevel.Fine,
                    ComputeReferences    = false,
                    IncludeNonVisibleObjects = false
                };
                // Any failure while reading geometry leaves whatever was collected up to that
                // point.
                Walk(el.get_Geometry(opt));
            }
            catch { }

            // An empty list tells ConvertFabHangersToDs to skip the part.
            return outGeoms;
        }

        /// <summary>
        /// True only for straight runs: a fabrication part that is not a hanger and is a straight,
        /// or any other MEPCurve, whose location curve is a Line. Insulation and lining are
        /// rejected first. Arcs, fittings and unlocated elements return false.
        /// </summary>
        internal static bool IsAutomaticHangerTarget(Element element)
        {
            if (element is InsulationLiningBase) return false;

            if (element is FabricationPart part)
            {
                if (part.IsAHanger() || !part.IsAStraight())
                    return false;
            }
            else if (!(element is MEPCurve))
                return false;

            // A null location or a non-line curve makes the expression false.
            var location = element.Location as LocationCurve;
            return location?.Curve is Line;
        }

        // -----------------------------------------------------------------
        //  Registration helpers
        // -----------------------------------------------------------------
        public static void Register(Document doc)
        {
            try
            {
                // Linked documents are never hooked, since their changes cannot be edited from the
                // host.
                if (doc == null || doc.IsLinked) return;
                // This check makes Register safe to call repeatedly on the same document.
                if (UpdaterRegistry.IsUpdaterRegistered(_id, doc))
                    return; // already hooked (file reload / re-open)

                // The final true marks the updater optional, so the document can open later
                // without the updater present.
                UpdaterRegistry.RegisterUpdater(
                    new HangerAutoUpdater(), doc, true);

                // Capture FabricationPart (pipe/duct/conduit/cable tray) and
                // MEPCurve additions AND geometry modifications so hangers
                // follow supports when the run moves.
                UpdaterRegistry.AddTrigger(_id, doc,
                    new ElementClassFilter(typeof(FabricationPart)),
                    Element.GetChangeTypeElementAddition());

                // Both classes need both an addition trigger and a geometry trigger. The geometry
                // triggers feed the modified ids that Execute merges in.
                UpdaterRegistry.AddTrigger(_id, doc,
                    new ElementClassFilter(typeof(MEPCurve)),
                    Element.GetChangeTypeElementAddition());

                // Geometry triggers let hangers follow when an existing run is moved or resized.
                UpdaterRegistry.AddTrigger(_id, doc,
                    new ElementClassFilter(typeof(FabricationPart)),
                    Element.GetChangeTypeGeometry());

                UpdaterRegistry.AddTrigger(_id, doc,
                    new ElementClassFilter(typeof(MEPCurve)),
                    Element.GetChangeTypeGeometry());
            }
            catch
            {
                // Best-effort.
            }
        }

        public static void Unregister(Document doc)
        {
            try
            {
                // Unregistering a document that was never registered does nothing.
                if (doc != null && UpdaterRegistry.IsUpdaterRegistered(_id, doc))
                    UpdaterRegistry.UnregisterUpdater(_id, doc);
            }
            catch { }
        }

        /// <summary>
        /// DirectShape snapshot conversion is deliberately deferred to Idling.
        /// Converting a batch during the Updater transaction remaps fabrication
        /// fittings that other new hangers temporarily reference. Once idle, the
        /// conversion runs as an ordinary document transaction.
        /// </summary>
        internal static class HangerDsConversionQueue
        {
            /// <summary>
            /// _gate guards both _pending and _subscribed, which Enqueue and OnIdling share.
            /// </summary>
            private static readonly object _gate = new object();
            /// <summary>
            /// Queued parent UniqueIds per open document. Ids compare without case, and duplicates
            /// collapse.
            /// </summary>
            private static readonly Dictionary<Document, HashSet<string>> _pending =
                new Dictionary<Document, HashSet<string>>();
            private static bool _subscribed;

            /// <summary>
            /// Nothing is queued when no shared UI application is available.
            /// </summary>
            public static void Enqueue(Document doc, IEnumerable<string> uids)
            {
                UIApplication app = App.SharedUIApp;
                if (app == null) return;
                lock (_gate)
                {
                    if (!_pending.TryGetValue(doc, out HashSet<string> set))
                        _pending[doc] =
                            set = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                    // An id already queued for this document is simply kept once.
                    foreach (string uid in uids) set.Add(uid);
                    // The handler is attached only once, however many documents or batches are
                    // queued.
                    if (!_subscribed)
                    {
                        try
                        {
                            app.Idling += OnIdling;
                            _subscribed = true;
                        }
                        catch { }
                    }
                }
            }

            /// <summary>
            /// Takes the active document's batch under the lock, then converts it outside the lock.
            /// </summary>
            private static void OnIdling(object sender, IdlingEventArgs e)
            {
                Document activeDoc = ((UIApplication)sender).ActiveUIDocument?.Document;
                HashSet<string> uids;
                lock (_gate)
                {
                    // Expiry drops all queued work for every document and detaches the handler.
                    if (AppRuntimeService.IsBetaBuildExpired())
                    {
                        _pending.Clear();
                        try { ((UIApplication)sender).Idling -= OnIdling; }
                        catch { }
                        _subscribed = false;
                        return;
                    }
                    // An empty queue detaches the handler, so idle events stop until Enqueue runs
                    // again.
                    if (_pending.Count == 0)
                    {
                        // Unsubscribe when idle: Idling fires continuously.
                        // Re-subscribes only when new work is enqueued.
                        try { ((UIApplication)sender).Idling -= OnIdling; }
                        catch { }
                        _subscribed = false;
                        return;
                    }
                    // Documents that are no longer valid, such as closed ones, are dropped with
                    // their ids.
                    foreach (Document d in _pending.Keys
                        .Where(d => !d.IsValidObject).ToList())
                        _pending.Remove(d);
                    // Work waits while the document is read-only or already in a transaction.
                    // Batches for inactive documents stay queued until they become active.
                    if (activeDoc == null || activeDoc.IsReadOnly ||
                        activeDoc.IsModifiable ||
                        !_pending.TryGetValue(activeDoc, out uids)) return;
                    // The batch is removed before conversion, so a failing conversion is not
                    // retried.
                    _pending.Remove(activeDoc);
                }

                try
                {
                    // Respect user setting — re-evaluated at fire time so
                    // toggling in Settings takes effect for already-queued
                    // docs without restart.
                    var (curCfg, _) =
                        Models.HangerSettings.LoadForProject(activeDoc);
                    // Settings are read again at this point, so a change made after queuing still
                    // applies.
                    bool wantSnapshot =
                        HangerLayoutPointPolicy.ConvertToLegacySnapshot(
                            curCfg.UseDirectShapeAutoPlace,
                            curCfg.CreateLayoutPoints);
                    // Snapshots switched off means the batch is discarded, since it was already
                    // removed.
                    if (!wantSnapshot)
                    {
                        return;
                    }
                    // An ordinary transaction is used here because Idling runs outside any open
                    // transaction.
                    using (var tx = new Transaction(
                        activeDoc, "FentaRel — Hanger DS snapshot"))
                    {
                        tx.Start();
                        int converted =
                            ConvertTaggedFabHangersToDirectShapes(activeDoc, uids);
                        // With nothing converted the transaction rolls back, so the document is
                        // left unchanged.
                        if (converted > 0) tx.Commit();
                        else tx.RollBack();
                    }
                }
                catch
                {
                }
            }
        }
    }
}
