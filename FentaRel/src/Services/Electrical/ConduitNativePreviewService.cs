/*
 * Previews, accepts or discards a native conduit chain built from a JSON request. Preview builds
 * the chain in a transaction group that is then rolled back, copies the chain's solids, and places
 * them in the model as one tagged DirectShape ghost. Accept rebuilds the chain for real, deletes
 * the ghost in the same transaction, and requires the rebuilt chain to match the dry run's recipe
 * and shape signature. Discard deletes only the ghost. Sessions live in a static dictionary and in
 * a static ownership store that every instance shares. Each operation compares an element
 * ID/UniqueId inventory before and after, so any unexpected element addition, loss or
 * re-identification aborts it.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Electrical;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace FentaRel.Services.Electrical
{
    public sealed class ConduitNativePreviewService
    {
        /// <summary>
        /// Written to each ghost's ApplicationId; Current rejects any ghost that does not carry
        /// this exact value.
        /// </summary>
        private const string ApplicationIdentity = "FentaRel.ConduitNativePreview";
        private const long ConduitCenterlineCategoryId = -2008139L;
        private const long ConduitFittingCenterlineCategoryId = -2008141L;
        /// <summary>
        /// One ownership store shared by every service instance; each session's record is created,
        /// checked and updated through it.
        /// </summary>
        private static readonly ConduitNativePreviewOwnership Ownership = new ConduitNativePreviewOwnership();
        private readonly Document document;
        /// <summary>
        /// Keyed by the 32-character "N" Guid that Preview generates, compared ordinally. Discard
        /// removes its entry; Accept leaves its entry in place.
        /// </summary>
        private static readonly Dictionary<string,Session> Sessions = new Dictionary<string,Session>(StringComparer.Ordinal);

        /// <summary>
        /// Per-session state that Preview captures and that Accept and Discard later compare
        /// against the live model.
        /// </summary>
        private sealed class Session
        {
            internal ConduitNativePreviewOwnership.Record Ownership;
            internal JObject Request;
            /// <summary>
            /// SHA-256 solid signature of the ghost right after creation; Current compares against
            /// it when verifyShape is true.
            /// </summary>
            internal string GhostShape;
            /// <summary>
            /// Signature of the dry-run conduits and fittings; Accept requires the rebuilt chain's
            /// physical elements to reproduce it exactly.
            /// </summary>
            internal string DryRunNativeShape;
            /// <summary>
            /// Id-independent construction recipe from the dry run; Accept compares its own Recipe
            /// output with this text.
            /// </summary>
            internal string DryRunRecipe;
            internal long GhostTypeId, GhostLevelId;
        }

        public ConduitNativePreviewService(Document document)
        {
            this.document = document ?? throw new ArgumentNullException(nameof(document));
        }


        private static void Require(bool value, string message)
        {
            if (!value) throw new InvalidOperationException(message);
        }

        /// <summary>
        /// Hashes the compact JSON text, so the result is 64 lowercase hex characters. Property
        /// order is part of the text, so the same content with a different property order produces
        /// a different fingerprint. A null request throws InvalidOperationException through
        /// Require.
        /// </summary>
        public static string RequestFingerprint(JObject request)
        {
            Require(request != null, "A native path request is required.");
            using (var sha = SHA256.Create())
                return string.Concat(sha.ComputeHash(Encoding.UTF8.GetBytes(request.ToString(Formatting.None)))
                                        .Select(b => b.ToString("x2", CultureInfo.InvariantCulture)));
        }

        /// <summary>
        /// Every public operation opens its own TransactionGroup, so the document must not be
        /// read-only and must not already be inside a transaction (IsModifiable false).
        /// </summary>
        private void Ready()
        {
            Require(document.IsValidObject && !document.IsModifiable && !document.IsReadOnly,
                    "Native preview requires a valid writable document outside another transaction.");
        }

        /// <summary>
        /// ORing the element-type and non-element-type filters matches every element in the
        /// document. The result maps each Id.Value to its UniqueId.
        /// </summary>
        private Dictionary<long,string> Inventory()
        {
            return new FilteredElementCollector(document).WherePasses(new LogicalOrFilter(
                       new ElementIsElementTypeFilter(true), new ElementIsElementTypeFilter(false)))
                   .ToDictionary(e => e.Id.Value, e => e.UniqueId);
        }

        /// <summary>
        /// Equal counts plus every expected key present with the same UniqueId means the two maps
        /// are identical. For example, deleting one element and creating another keeps the count
        /// but fails on the missing key.
        /// </summary>
        private static void SameInventory(Dictionary<long,string> expected, Dictionary<long,string> actual)
        {
            Require(expected.Count == actual.Count && expected.All(e =>
                    actual.TryGetValue(e.Key, out var uid) && uid == e.Value),
                    "Model ID/UniqueId inventory changed unexpectedly; operation cannot be retained.");
        }

        /// <summary>
        /// Only a group that is still Started is rolled back. A group already assimilated or rolled
        /// back is left alone, so finally and catch blocks can call this unconditionally.
        /// </summary>
        private static void Rollback(TransactionGroup group)
        {
            if (group.GetStatus() == TransactionStatus.Started)
                Require(group.RollBack() == TransactionStatus.RolledBack, "Native preview rollback failed.");
        }

        private static void Start(TransactionGroup group)
        {
            Require(group.Start() == TransactionStatus.Started, "Could not start native preview transaction group.");
        }

        /// <summary>
        /// Assimilate merges the group's committed transactions into a single undo entry; any other
        /// result throws.
        /// </summary>
        private static void Finish(TransactionGroup group)
        {
            Require(group.Assimilate() == TransactionStatus.Committed, "Native preview group did not commit.");
        }

        private static JArray Identities(IEnumerable<ConduitNativePreviewOwnership.Entry> entries)
        {
            return new JArray(entries.Select(e => new JObject { ["id"] = e.ElementId, ["uniqueId"] = e.UniqueId }));
        }

        /// <summary>
        /// Turns the builder's JSON into live elements. It requires ok true and a non-empty
        /// createdElements array, and results keep the array's order.
        /// </summary>
        private List<Element> Created(JObject build)
        {
            var ids = build?["createdElements"] as JArray;
            Require((bool?)build?["ok"] == true && ids != null && ids.Count > 0,
                    "Native builder did not return a verified chain.");
            var result = new List<Element>();
            foreach (var p in ids)
            {
                // The element found by id must still carry the UniqueId the builder reported;
                // otherwise the id now points to a different element.
                var e = document.GetElement(new ElementId((long)p["id"]));
                Require(e != null && e.UniqueId == (string)p["uniqueId"], "Native chain identity changed after creation.");
                var kind = (string)p["kind"];
                // The declared kind must match the element's actual class or category. Five kinds
                // are accepted; anything else throws.
                bool valid = (kind == "conduit" && e is Conduit) ||
                             (kind == "fitting" && e is FamilyInstance && e.Category?.Id.Value == (long)BuiltInCategory.OST_ConduitFitting) ||
                             (kind == "conduit-run" && e is ConduitRun) ||
                             (kind == "conduit-centerline" && e.Category?.Id.Value == ConduitCenterlineCategoryId) ||
                             (kind == "conduit-fitting-centerline" && e.Category?.Id.Value == ConduitFittingCenterlineCategoryId);
                Require(valid, "Native ownership contains an unsupported element kind.");
                result.Add(e);
            }
            // Rejects a build that lists the same element twice; otherwise Graph and the inventory
            // arithmetic in Accept would double-count it.
            Require(result.Select(e => e.Id.Value).Distinct().Count() == result.Count,
                    "Native builder returned duplicate element identities.");
            return result;
        }

        /// <summary>
        /// Keeps only conduits and conduit-fitting family instances; runs and centerline elements
        /// carry no connectors or chain solids.
        /// </summary>
        private static IEnumerable<Element> Physical(IEnumerable<Element> elements)
        {
            return elements.Where(e => e is Conduit ||
                (e is FamilyInstance && e.Category?.Id.Value == (long)BuiltInCategory.OST_ConduitFitting));
        }

        /// <summary>
        /// Returns only End-type connectors, sorted by connector Id so the order is stable. An
        /// element with neither a conduit nor an MEP family connector manager throws.
        /// </summary>
        private static List<Connector> Ends(Element e)
        {
            var c = e as Conduit;
            var m = c != null ? c.ConnectorManager : (e as FamilyInstance)?.MEPModel?.ConnectorManager;
            Require(m != null, "Native chain connector manager is unavailable.");
            // Callers require exactly two ends per element, so any other count aborts the
            // operation.
            return m.Connectors.Cast<Connector>().Where(x => x.ConnectorType == ConnectorType.End)
                    .OrderBy(x => x.Id).ToList();
        }

        /// <summary>
        /// Produces a deterministic JSON description of the chain's connectivity, ordered by
        /// element id, and enforces an open chain. For three conduits in a line (A-B-C) there are
        /// six ends: four are mated and two are free. A ring would leave zero free ends and two
        /// separate chains would leave four, so both fail the final check.
        /// </summary>
        private static string Graph(IEnumerable<Element> elements)
        {
            var owned = Physical(elements).OrderBy(e => e.Id.Value).ToList();
            var ids = new HashSet<long>(owned.Select(e => e.Id.Value));
            var graph = new JArray();
            int freeCount = 0;
            foreach (var e in owned)
            {
                var ends = Ends(e);
                Require(ends.Count == 2, "Native chain element lost its two physical end connectors.");
                var eps = new JArray();
                foreach (var end in ends)
                {
                    // Drops references that point back to the same element, then sorts the rest so
                    // the mate list is reproducible.
                    var refs = end.AllRefs.Cast<Connector>()
                        .Where(r => r.Owner.Id != end.Owner.Id)
                        .OrderBy(r => r.Owner.Id.Value).ThenBy(r => r.Id).ToList();
                    // Every mate must be an End connector in the conduit domain whose element
                    // belongs to this chain, so the chain cannot attach to outside equipment.
                    Require(refs.All(r => ids.Contains(r.Owner.Id.Value) &&
                        r.ConnectorType == ConnectorType.End && r.Domain == Domain.DomainCableTrayConduit),
                        "A chain endpoint references an external or nonphysical owner.");
                    // An end has at most one mate, and its IsConnected flag must agree with
                    // whether a mate was found.
                    Require(refs.Count <= 1 && end.IsConnected == (refs.Count == 1), "Native chain connectivity changed at commit.");
                    if (refs.Count == 0) freeCount++;
                    // Mates must be mutually connected, coincident within 0.00001 in internal
                    // units, and face opposite directions (dot product of their Z axes below
                    // -0.99999).
                    foreach (var r in refs)
                        Require(end.IsConnectedTo(r) && r.IsConnectedTo(end) &&
                                end.Origin.DistanceTo(r.Origin) <= 0.00001 &&
                                end.CoordinateSystem.BasisZ.Normalize().DotProduct(r.CoordinateSystem.BasisZ.Normalize()) < -0.99999,
                                "Native chain reciprocal mate geometry changed at commit.");
                    // Mates are encoded as "ownerId:connectorId", e.g. "412:2", so any rewiring
                    // changes the graph text.
                    eps.Add(new JObject { ["id"] = end.Id, ["origin"] = Point(end.Origin),
                        ["axis"] = Point(end.CoordinateSystem.BasisZ), ["radius"] = end.Radius,
                        ["mates"] = new JArray(refs.Select(r => r.Owner.Id.Value.ToString(CultureInfo.InvariantCulture) + ":" +
                            r.Id.ToString(CultureInfo.InvariantCulture))) });
                }
                // Type and level ids are included, so comparing two graphs also detects a changed
                // type or level.
                graph.Add(new JObject { ["id"] = e.Id.Value, ["uid"] = e.UniqueId,
                    ["type"] = e.GetTypeId().Value, ["level"] = e.LevelId.Value, ["ends"] = eps });
            }
            // freeCount sums over every element, so it counts the whole chain's terminals.
            Require(freeCount == 2, "An isolated native chain must retain exactly two free terminals.");
            return graph.ToString(Formatting.None);
        }

        private static JObject Point(XYZ p)
        {
            return new JObject { ["x"] = p.X, ["y"] = p.Y, ["z"] = p.Z };
        }

        private static bool Finite(double value)
        {
            return !double.IsNaN(value) && !double.IsInfinity(value);
        }

        /// <summary>
        /// Walks the geometry recursively and appends independent clones of each non-empty solid to
        /// output. Preview later hands these copies to the ghost after the dry run has been rolled
        /// back.
        /// </summary>
        private static void CloneSolids(GeometryElement geometry, List<Solid> output, int depth = 0)
        {
            // Checked before the null test, so passing depth 17 throws even for empty geometry.
            Require(depth <= 16, "Preview geometry nesting exceeds the supported depth.");
            if (geometry == null)
                return;
            foreach (var item in geometry)
            {
                if (item is Solid solid)
                {
                    Require(Finite(solid.Volume) && Finite(solid.SurfaceArea), "Preview contains nonfinite solid geometry.");
                    // Solids with neither faces nor edges are skipped; any solid that has either
                    // must have positive volume and area, plus faces and edges.
                    if (solid.Faces.Size != 0 || solid.Edges.Size != 0)
                    {
                        Require(solid.Volume > 1e-9 && solid.SurfaceArea > 0 && solid.Faces.Size > 0 && solid.Edges.Size > 0,
                                "A faces-bearing solid has no supported positive closed volume.");
                        // output is shared across elements, so the 512 cap applies to the whole
                        // chain, not to each element.
                        Require(output.Count < 512, "Preview geometry exceeds the bounded solid count.");
                        output.Add(SolidUtils.Clone(solid));
                    }
                }
                else if (item is GeometryInstance instance)
                {
                    // Instance geometry is already transformed into model coordinates, so nested
                    // family solids land in their placed position.
                    CloneSolids(instance.GetInstanceGeometry(), output, depth + 1);
                }
                else if (item is Mesh)
                {
                    // A mesh throws instead of being skipped, because dropping it would leave the
                    // ghost incomplete.
                    throw new InvalidOperationException("Mesh geometry cannot be silently omitted from an actual-solid preview.");
                }
                else
                {
                    // Curves, points and polylines are accepted and left out of the solid list;
                    // any other geometry type throws.
                    Require(item is Curve || item is Autodesk.Revit.DB.Point || item is PolyLine,
                            "Unsupported native preview geometry would make the ghost incomplete.");
                }
            }
        }

        /// <summary>
        /// Quantizes each coordinate to a whole multiple of 1e-7. For example, x = 1.23456789 gives
        /// 12345678.9, which rounds away from zero to 12345679, so nearby noise below the grid step
        /// yields the same key.
        /// </summary>
        private static string PointKey(XYZ point)
        {
            Require(point != null && Finite(point.X) && Finite(point.Y) && Finite(point.Z),
                    "Preview edge tessellation contains a nonfinite point.");
            const double tolerance = 1e-7;
            return string.Join(",", new[] {point.X, point.Y, point.Z}
                .Select(v => (Math.Round(v / tolerance, MidpointRounding.AwayFromZero)).ToString("R", CultureInfo.InvariantCulture)));
        }

        /// <summary>
        /// Builds an order-independent shape hash. Edge points within each solid are sorted and
        /// joined with ";", then the per-solid strings are sorted and joined with "|". Edge order,
        /// solid order and element ids therefore do not affect the result, but repeated edge
        /// endpoints are kept.
        /// </summary>
        private static string SolidSignature(IEnumerable<Solid> solids)
        {
            var solidShapes = new List<string>();
            int points = 0;
            foreach (var solid in solids)
            {
                var edgePoints = new List<string>();
                foreach (var raw in solid.Edges)
                {
                    var edge = (Edge)raw;
                    var tessellation = edge.Tessellate();
                    Require(tessellation != null && tessellation.Count >= 2,
                            "A preview BRep edge could not be tessellated completely.");
                    foreach (var p in tessellation)
                    {
                        // The one-million limit counts points across all solids together, not per
                        // edge.
                        Require(++points <= 1000000, "Preview edge tessellation exceeds its bounded point count.");
                        edgePoints.Add(PointKey(p));
                    }
                }
                Require(edgePoints.Count > 0, "Preview solid has no finite BRep edge points.");
                edgePoints.Sort(StringComparer.Ordinal);
                solidShapes.Add(string.Join(";", edgePoints));
            }
            // An empty solid list throws instead of hashing an empty string.
            Require(solidShapes.Count > 0, "Native preview requires actual solid geometry.");
            solidShapes.Sort(StringComparer.Ordinal);
            using (var sha = SHA256.Create())
                return string.Concat(sha.ComputeHash(Encoding.UTF8.GetBytes(string.Join("|", solidShapes))).Select(b => b.ToString("x2", CultureInfo.InvariantCulture)));
        }

        /// <summary>
        /// Each element must add at least one solid of its own, so an element without solid
        /// geometry aborts instead of silently shrinking the signature.
        /// </summary>
        private static string NativeShape(IEnumerable<Element> elements)
        {
            var solids = new List<Solid>();
            try
            {
                foreach (var element in elements)
                {
                    int before = solids.Count;
                    CloneSolids(element.get_Geometry(new Options { DetailLevel = ViewDetailLevel.Fine, IncludeNonVisibleObjects = false }), solids);
                    Require(solids.Count > before, "A native element has no complete solid geometry.");
                }
                return SolidSignature(solids);
            }
            finally
            {
                // The clones are disposed whether hashing succeeds or throws; only the hash leaves
                // this method.
                foreach (var solid in solids) solid.Dispose();
            }
        }

        /// <summary>
        /// Used for the ghost DirectShape, whose geometry is itself the set of dry-run solids.
        /// </summary>
        private static string Shape(Element element)
        {
            return NativeShape(new[] { element });
        }

        /// <summary>
        /// Describes how the chain was built without using the created elements' own ids, so two
        /// separate builds can be compared. It lists one entry per conduit and then per fitting, in
        /// the builder's order, with type, symbol and level UniqueIds. Runs and centerlines follow,
        /// linked to positions in those lists.
        /// </summary>
        private string Recipe(JObject build)
        {
            var recipe = new JArray();
            // Both arrays must be present even when empty; a missing array throws.
            foreach (var key in new[] { "conduitIds", "fittingIds" })
            {
                var ids = build[key] as JArray;
                Require(ids != null, "Native construction recipe is unavailable.");
                foreach (var id in ids)
                {
                    var e = document.GetElement(new ElementId((long)id));
                    Require(e != null, "Native recipe element disappeared.");
                    var type = document.GetElement(e.GetTypeId());
                    Require(type != null, "Native recipe type is unavailable.");
                    recipe.Add(new JObject { ["kind"] = key, ["typeUniqueId"] = type.UniqueId,
                        ["familySymbolUniqueId"] = (e as FamilyInstance)?.Symbol?.UniqueId,
                        ["levelUniqueId"] = document.GetElement(e.LevelId)?.UniqueId });
                }
            }
            // Created repeats the identity and kind checks, so run and centerline entries come
            // only from verified elements.
            var created = Created(build);
            var conduits = ((JArray)build["conduitIds"]).Select(id => document.GetElement(new ElementId((long)id)) as Conduit).ToList();
            // Runs are ordered by the ordinal text of their member indices. A run of conduits 0
            // and 1 gives "0,1" and a run of conduit 2 gives "2", so "0,1" comes first.
            foreach (var run in created.OfType<ConduitRun>().OrderBy(e => string.Join(",", conduits
                .Select((c, i) => new { c, i }).Where(p => p.c != null && p.c.RunId == e.Id).Select(p => p.i.ToString(CultureInfo.InvariantCulture))), StringComparer.Ordinal))
            {
                // Members are the positions in conduitIds whose RunId equals this run; a run with
                // no listed conduit throws.
                int[] indices = conduits.Select((c, i) => new { c, i })
                    .Where(p => p.c != null && p.c.RunId == run.Id).Select(p => p.i).ToArray();
                Require(indices.Length > 0, "An owned conduit run has no intended chain members.");
                recipe.Add(new JObject { ["kind"] = "conduit-run",
                    ["typeUniqueId"] = document.GetElement(run.GetTypeId())?.UniqueId,
                    ["conduitIndices"] = new JArray(indices) });
            }
            var centerlineRecipes = new List<string>();
            foreach (var centerline in created.Where(e => e.Category?.Id.Value == ConduitCenterlineCategoryId))
            {
                // A null filter asks for every dependent; a centerline is attributed to each
                // conduit that lists it, and one with no such conduit throws.
                int[] indices = conduits.Select((c, i) => new { c, i })
                    .Where(p => p.c != null && p.c.GetDependentElements(null).Contains(centerline.Id))
                    .Select(p => p.i).ToArray();
                Require(indices.Length > 0, "Owned conduit centerline has no exact intended conduit dependency.");
                centerlineRecipes.Add(new JObject { ["kind"] = "conduit-centerline",
                    ["category"] = ConduitCenterlineCategoryId,
                    ["conduitIndices"] = new JArray(indices) }.ToString(Formatting.None));
            }
            var fittings = ((JArray)build["fittingIds"]).Select(id => document.GetElement(new ElementId((long)id)) as FamilyInstance).ToList();
            foreach (var centerline in created.Where(e => e.Category?.Id.Value == ConduitFittingCenterlineCategoryId))
            {
                int[] indices = fittings.Select((f, i) => new { f, i })
                    .Where(p => p.f != null && p.f.GetDependentElements(null).Contains(centerline.Id))
                    .Select(p => p.i).ToArray();
                Require(indices.Length > 0, "Owned fitting centerline has no exact intended fitting dependency.");
                centerlineRecipes.Add(new JObject { ["kind"] = "conduit-fitting-centerline",
                    ["category"] = ConduitFittingCenterlineCategoryId,
                    ["fittingIndices"] = new JArray(indices) }.ToString(Formatting.None));
            }
            // Sorting the serialized entries makes their order independent of where the
            // centerlines appear in createdElements.
            centerlineRecipes.Sort(StringComparer.Ordinal);
            foreach (var text in centerlineRecipes)
                recipe.Add(JObject.Parse(text));
            return recipe.ToString(Formatting.None);
        }

        /// <summary>
        /// Resolves each ghost by stored id and requires the same UniqueId, this service's
        /// ApplicationId, the session id as ApplicationDataId, and the recorded type and level. It
        /// returns freshly read entries. With verifyShape false the geometry check is skipped,
        /// which lets Discard remove a ghost whose shape changed.
        /// </summary>
        private List<ConduitNativePreviewOwnership.Entry> Current(Session session, bool verifyShape = true)
        {
            var values = new List<ConduitNativePreviewOwnership.Entry>();
            foreach (var entry in session.Ownership.GhostEntries)
            {
                var shape = document.GetElement(new ElementId(entry.ElementId)) as DirectShape;
                Require(shape != null && shape.UniqueId == entry.UniqueId &&
                        shape.ApplicationId == ApplicationIdentity && shape.ApplicationDataId == session.Ownership.SessionId,
                        "An owned preview ghost was removed or replaced.");
                Require(shape.GetTypeId().Value == session.GhostTypeId && shape.LevelId.Value == session.GhostLevelId &&
                        (!verifyShape || Shape(shape) == session.GhostShape), "An owned preview ghost changed type, level or shape.");
                values.Add(new ConduitNativePreviewOwnership.Entry(shape.Id.Value, shape.UniqueId));
            }
            return values;
        }

        /// <summary>
        /// A null, blank or unknown id throws InvalidOperationException instead of
        /// KeyNotFoundException.
        /// </summary>
        private Session SessionFor(string id)
        {
            Require(!string.IsNullOrWhiteSpace(id) && Sessions.TryGetValue(id, out var session), "Native preview session is unavailable.");
            return Sessions[id];
        }

        /// <summary>
        /// The view is found by its stored id and must still carry the stored UniqueId, so a
        /// different view that reuses the id is rejected.
        /// </summary>
        private View OwnerView(Session session)
        {
            var view = document.GetElement(new ElementId(session.Ownership.ViewId)) as View;
            Require(view != null && !view.IsTemplate &&
                    view.UniqueId == session.Ownership.ViewUniqueId, "The exact original preview view is unavailable.");
            return view;
        }

        /// <summary>
        /// Does nothing unless the record is Accepted. Otherwise it gathers whichever accepted
        /// elements still exist by id or by UniqueId, plus the fully verified ghosts, and passes
        /// them to the ownership store.
        /// </summary>
        private void ReconcileVerifiedUndo(Session session, string ownerToken, View view)
        {
            if (session.Ownership.State != ConduitNativePreviewOwnership.PreviewState.Accepted)
                return;
            var acceptedEntries = new List<ConduitNativePreviewOwnership.Entry>();
            foreach (var entry in session.Ownership.AcceptedNativeEntries)
            {
                var byId = document.GetElement(new ElementId(entry.ElementId));
                var byUid = document.GetElement(entry.UniqueId);
                if (byId != null) acceptedEntries.Add(new ConduitNativePreviewOwnership.Entry(byId.Id.Value, byId.UniqueId));
                // Adds the UniqueId match separately only when it is a different element from the
                // id match, so one element is never listed twice.
                if (byUid != null && (byId == null || byUid.Id != byId.Id))
                    acceptedEntries.Add(new ConduitNativePreviewOwnership.Entry(byUid.Id.Value, byUid.UniqueId));
            }
            var ghostEntries = Current(session);
            Ownership.RestoreAfterVerifiedUndo(
                session.Ownership, DocumentSessionIdentity.GetToken(document), ownerToken,
                view.Id.Value, view.UniqueId, ghostEntries, acceptedEntries);
        }

        /// <summary>
        /// Validates inputs, dry-runs the build in a group that is always rolled back, and confirms
        /// the model is unchanged. It then creates one ghost and registers a session, and returns
        /// its identity. A failure at any step leaves no ghost or session behind.
        /// </summary>
        public JObject Preview(JObject request, string ownerToken, string freshSourceFingerprint, View ownerView)
        {
            Ready();
            Require(!string.IsNullOrWhiteSpace(ownerToken) && !string.IsNullOrWhiteSpace(freshSourceFingerprint),
                    "Explicit window owner and fresh source fingerprint are required.");
            Require(ownerView != null && ((Element)ownerView).Document.Equals(document) &&
                    !ownerView.IsTemplate && ownerView.AreGraphicsOverridesAllowed(),
                    "Preview requires an exact graphics-capable owner view in this document.");
            // The request is deep-cloned, so later caller edits cannot change the stored request
            // or its fingerprint. A null request throws inside RequestFingerprint.
            var normalizedRequest = (JObject)request?.DeepClone();
            var requestFingerprint = RequestFingerprint(normalizedRequest);
            // Path analysis runs before any transaction, so an invalid request fails without
            // touching the document.
            ConduitNativePathBuilder.AnalyzePath(normalizedRequest, document.Application.ShortCurveTolerance);
            var token = DocumentSessionIdentity.GetToken(document);
            Require(!string.IsNullOrWhiteSpace(token), "Document session identity is unavailable.");
            var before = Inventory();
            var dryShapes = new List<Solid>();
            JObject built = null;
            string recipe = null;
            string dryShapeSignature = null;
            // This id is both the session key and the ghost's ApplicationDataId, which ties each
            // ghost to its session.
            var id = Guid.NewGuid().ToString("N");
            Session session = null;
            try
            {
                using (var group = new TransactionGroup(document, "FentaRel conduit dry run"))
                {
                    Start(group);
                    try
                    {
                        using (var transaction = new Transaction(document, "Verify isolated native conduit chain"))
                        {
                            transaction.Start();
                            var preprocessor = RoutingFailurePreprocessor.Apply(transaction);
                            built = new ConduitNativePathBuilder(document).Build(normalizedRequest);
                            // The graph is taken before commit and compared again after commit,
                            // catching changes made by commit-time regeneration or failure
                            // handling.
                            var graph = Graph(Created(built));
                            preprocessor.CommitOrThrow(transaction, "conduit native dry run");
                            // Re-reads the committed chain through the builder, so all later
                            // checks use post-commit identities.
                            built = new ConduitNativePathBuilder(document).VerifyExisting(normalizedRequest, built);
                            var committed = Created(built);
                            Require(Graph(committed) == graph, "Native chain changed after transaction commit.");
                            foreach (var element in Physical(committed))
                            {
                                int shapeCount = dryShapes.Count;
                                // The solids are cloned while the chain exists; after the rollback
                                // below, only these copies remain.
                                CloneSolids(element.get_Geometry(new Options { DetailLevel = ViewDetailLevel.Fine }), dryShapes);
                                Require(dryShapes.Count > shapeCount, "A native conduit or elbow had no actual solid preview geometry.");
                            }
                            // Recipe and signature must be captured here, because the rollback
                            // removes the elements they read.
                            recipe = Recipe(built);
                            dryShapeSignature = SolidSignature(dryShapes);
                        }
                    }
                    finally
                    {
                        // Runs even when the dry run succeeds, so this group never commits
                        // anything.
                        Rollback(group);
                    }
                }
                // Any element left behind or lost by the dry run throws before the ghost is
                // created.
                SameInventory(before, Inventory());

                using (var group = new TransactionGroup(document, "FentaRel conduit preview ghosts"))
                {
                    Start(group);
                    try
                    {
                        DirectShape shape;
                        ConduitNativePreviewOwnership.Entry[] ghostEntries;
                        using (var transaction = new Transaction(document, "Create owned conduit preview ghost"))
                        {
                            transaction.Start();
                            var preprocessor = RoutingFailurePreprocessor.Apply(transaction);
                            // The ghost is a Generic Model DirectShape tagged with ApplicationId
                            // and session id; Current relies on both tags later.
                            shape = DirectShape.CreateElement(document, new ElementId(BuiltInCategory.OST_GenericModel));
                            shape.ApplicationId = ApplicationIdentity;
                            shape.ApplicationDataId = id;
                            shape.Name = "FentaRel conduit preview";
                            shape.SetShape(dryShapes.Cast<GeometryObject>().ToList());
                            var color = new Color(0x2d, 0xd2, 0xc0);
                            var settings = new OverrideGraphicSettings();
                            settings.SetProjectionLineColor(color);
                            settings.SetSurfaceTransparency(75);
                            // The override applies only in the owner view: a fixed line color and
                            // 75% surface transparency.
                            ownerView.SetElementOverrides(shape.Id, settings);
                            document.Regenerate();
                            preprocessor.CommitOrThrow(transaction, "conduit ghost preview");
                        }
                        ghostEntries = new[] { new ConduitNativePreviewOwnership.Entry(shape.Id.Value, shape.UniqueId) };
                        // After creation the model must equal the pre-preview inventory plus
                        // exactly this one ghost.
                        var expected = new Dictionary<long,string>(before) { { shape.Id.Value, shape.UniqueId } };
                        SameInventory(expected, Inventory());
                        session = new Session
                        {
                            Request = normalizedRequest,
                            DryRunNativeShape = dryShapeSignature,
                            DryRunRecipe = recipe,
                            GhostTypeId = shape.GetTypeId().Value,
                            GhostLevelId = shape.LevelId.Value,
                            GhostShape = Shape(shape)
                        };
                        // Registration happens while the group is still open, so a later Finish
                        // failure leads to the rollback and deregistration below.
                        session.Ownership = Ownership.Register(
                            id, token, ownerToken, ownerView.Id.Value, ownerView.UniqueId,
                            freshSourceFingerprint, requestFingerprint, ghostEntries, before.Keys,
                            DateTime.UtcNow, true);
                        Sessions.Add(id, session);
                        Finish(group);
                    }
                    catch
                    {
                        Rollback(group);
                        // If registration had succeeded, the store is told which ghost entries
                        // still exist after rollback and the session key is removed.
                        if (session?.Ownership != null)
                        {
                            Ownership.AbortRolledBackRegistration(
                                session.Ownership,
                                session.Ownership.GhostEntries.Where(e => document.GetElement(new ElementId(e.ElementId)) != null));
                            Sessions.Remove(id);
                        }
                        throw;
                    }
                }

                return new JObject
                {
                    ["ok"] = true,
                    ["sessionId"] = id,
                    ["documentToken"] = token,
                    ["requestFingerprint"] = requestFingerprint,
                    ["ghostElements"] = Identities(session.Ownership.GhostEntries),
                    ["state"] = "Previewing",
                    ["canAcceptNativeVerified"] = true,
                    ["nativeDryRun"] = built,
                    ["scope"] = "Actual-solid ghost of an isolated free-end native chain. Not connected to panels/devices; no pull boxes or coordinated route approval."
                };
            }
            finally
            {
                // Disposes the dry-run clones on every path, once the ghost has been given its
                // shape or the preview has failed.
                foreach (var solid in dryShapes) solid.Dispose();
            }
        }

        /// <summary>
        /// Re-verifies ownership, the ghost and the request, then builds the chain and deletes the
        /// ghost in one transaction. The build must reproduce the dry run's recipe and shape
        /// signature, and the session is marked Accepted only after its group commits.
        /// </summary>
        public JObject Accept(string sessionId, string ownerToken, string freshSourceFingerprint, string requestFingerprint)
        {
            Ready();
            var session = SessionFor(sessionId);
            var view = OwnerView(session);
            ReconcileVerifiedUndo(session, ownerToken, view);
            // Full shape verification, so a ghost that was edited after Preview blocks acceptance.
            var ghostEntries = Current(session);
            var token = DocumentSessionIdentity.GetToken(document);
            Ownership.RequireAccept(sessionId, token, ownerToken, view.Id.Value,
                view.UniqueId, freshSourceFingerprint, requestFingerprint, ghostEntries, DateTime.UtcNow);
            // The stored request is hashed again, so a caller-supplied fingerprint must match what
            // was previewed, not just what was registered.
            Require(RequestFingerprint(session.Request) == requestFingerprint,
                    "The stored native request fingerprint changed.");
            var before = Inventory();
            JObject native;
            using (var group = new TransactionGroup(document, "FentaRel accept isolated conduit chain"))
            {
                Start(group);
                try
                {
                    using (var transaction = new Transaction(document, "Build and accept isolated native conduit chain"))
                    {
                        transaction.Start();
                        var preprocessor = RoutingFailurePreprocessor.Apply(transaction);
                        // Building from a deep clone keeps the builder from mutating the stored
                        // request.
                        native = new ConduitNativePathBuilder(document)
                                    .Build((JObject)session.Request.DeepClone());
                        var graph = Graph(Created(native));
                        // Deleting the ghosts in the build transaction makes both changes commit
                        // or roll back together; the reported deletions are then checked against
                        // the ghost ids.
                        var deleted = document.Delete(ghostEntries.Select(e => new ElementId(e.ElementId)).ToList());
                        ConduitNativePreviewOwnership.RequireExactDeletion(ghostEntries.Select(e => e.ElementId), deleted.Select(e => e.Value));
                        document.Regenerate();
                        preprocessor.CommitOrThrow(transaction, "accept isolated native conduit chain");
                        native = new ConduitNativePathBuilder(document).VerifyExisting(session.Request, native);
                        Require(Graph(Created(native)) == graph,
                                "Accepted chain connectivity changed after commit.");
                        // If the real build differs from the previewed recipe or geometry, this
                        // throws and the whole group is rolled back, so the ghost is restored.
                        Require(Recipe(native) == session.DryRunRecipe &&
                                NativeShape(Physical(Created(native))) == session.DryRunNativeShape,
                                "Native construction changed from the actual preview geometry or fitting recipe. Rebuild the preview.");
                    }
                    // Expected inventory is the starting model minus the ghosts plus every created
                    // element, including runs and centerlines.
                    var expected = new Dictionary<long,string>(before);
                    foreach (var entry in ghostEntries) expected.Remove(entry.ElementId);
                    foreach (var element in Created(native)) expected.Add(element.Id.Value, element.UniqueId);
                    SameInventory(expected, Inventory());
                    var acceptedTime = DateTime.UtcNow;
                    // Ownership is checked again at the acceptance time just before the group
                    // commits.
                    Ownership.RequireAccept(sessionId, token, ownerToken, view.Id.Value,
                        view.UniqueId, freshSourceFingerprint, requestFingerprint, ghostEntries, acceptedTime);
                    Finish(group);
                    // Recorded after the commit; these accepted entries are what
                    // ReconcileVerifiedUndo later looks up.
                    Ownership.MarkAccepted(sessionId, token, ownerToken, view.Id.Value,
                        view.UniqueId, freshSourceFingerprint, requestFingerprint,
                        ghostEntries, acceptedTime, Created(native).Select(e => new ConduitNativePreviewOwnership.Entry(e.Id.Value, e.UniqueId)));
                }
                catch
                {
                    Rollback(group);
                    throw;
                }
            }
            return new JObject
            {
                ["ok"] = true,
                ["sessionId"] = sessionId,
                ["state"] = "Accepted",
                ["nativeChain"] = native,
                ["scope"] = "Isolated free-end chain accepted; panel/device attachment, boxes, circuits, supports and clearance remain unverified."
            };
        }

        /// <summary>
        /// Deletes only the verified ghosts and marks the session discarded. The session is removed
        /// from the static map only after the group commits.
        /// </summary>
        public JObject Discard(string sessionId, string ownerToken)
        {
            Ready();
            var session = SessionFor(sessionId);
            var view = OwnerView(session);
            ReconcileVerifiedUndo(session, ownerToken, view);
            // Geometry is not compared, so a ghost whose shape changed can still be discarded;
            // tags, type and level are still required.
            var values = Current(session, false);
            var token = DocumentSessionIdentity.GetToken(document);
            Ownership.RequireDiscard(sessionId, token, ownerToken, view.Id.Value, view.UniqueId, values);
            var before = Inventory();
            using (var group = new TransactionGroup(document, "FentaRel discard conduit preview"))
            {
                Start(group);
                try
                {
                    using (var transaction = new Transaction(document, "Delete exact owned conduit ghost"))
                    {
                        transaction.Start();
                        var preprocessor = RoutingFailurePreprocessor.Apply(transaction);
                        // Delete's reported ids are checked against exactly the owned ghost ids.
                        var deleted = document.Delete(values.Select(e => new ElementId(e.ElementId)).ToList());
                        ConduitNativePreviewOwnership.RequireExactDeletion(values.Select(e => e.ElementId), deleted.Select(e => e.Value));
                        preprocessor.CommitOrThrow(transaction, "discard conduit preview");
                    }
                    var expected = new Dictionary<long,string>(before);
                    foreach (var entry in values) expected.Remove(entry.ElementId);
                    SameInventory(expected, Inventory());
                    Finish(group);
                    Ownership.MarkDiscarded(sessionId, token, ownerToken,
                        view.Id.Value, view.UniqueId, values);
                }
                catch
                {
                    Rollback(group);
                    throw;
                }
            }
            // Reached only on success, so a failed discard keeps the session available for another
            // attempt.
            Sessions.Remove(sessionId);
            return new JObject { ["ok"] = true, ["sessionId"] = sessionId, ["state"] = "Discarded" };
        }
    }
}
