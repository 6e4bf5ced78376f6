/*
 * Runs a conduit assembly request through a native Revit build inside a transaction group that is
 * always rolled back, keeps copies of the resulting solids, and shows them as one owned
 * DirectShape ghost in the caller's view. Each preview is stored in a static dictionary under a
 * random session id and linked to a record in a shared ConduitNativePreviewOwnership tracker.
 * Preview must run first; Accept, Discard and CreateForCoordinationReview then look the session up
 * by id, and only Discard removes it. Accept and the review path rebuild from the stored request,
 * delete the ghost in the same transaction, and require the connector graph, fitting recipe and
 * solid hash to match the dry run. Every step that changes the model compares the whole
 * id/UniqueId inventory before and after, so any element it cannot account for aborts the group.
 */
using System;
using System.Globalization;
using System.Collections.Generic;
using System.Linq;
using System.Security.Cryptography;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Electrical;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using SrcConnector = Autodesk.Revit.DB.Connector;

namespace FentaRel.Services.Electrical
{
    /// <summary>Owned, reviewable native dry-run/accept service for the dedicated assembly surface.</summary>
    public sealed class ConduitAssemblyPreviewService
    {
        /// <summary>Exact FentaRel-owned native preview ghost predicate.</summary>
        public static bool IsOwnedGhost(Document document, Element element)
        {
            // Three conditions must all hold: the element is a DirectShape, it carries this
            // service's application id, and some session for the same document token lists this
            // exact id and UniqueId pair. The token check excludes sessions from other documents
            // that share the static dictionary.
            return element is DirectShape && ((DirectShape)element).ApplicationId == ApplicationIdentity &&
                Sessions.Values.Any(s => s.Ownership.DocumentToken == DocumentSessionIdentity.GetToken(document) &&
                    s.Ownership.GhostEntries.Any(e => e.ElementId == element.Id.Value && e.UniqueId == element.UniqueId));
        }

        private readonly Document document;
        /// <summary>
        /// Stamped as ApplicationId on every ghost. Together with ApplicationDataId set to the
        /// session id, it separates these ghosts from other DirectShapes in IsOwnedGhost and
        /// Current.
        /// </summary>
        const string ApplicationIdentity = "FentaRel.ConduitAssemblyPreview";
        /// <summary>
        /// Static and shared by every service instance, so ownership state outlives a single
        /// service object that is built for one document.
        /// </summary>
        static readonly ConduitNativePreviewOwnership Ownership = new ConduitNativePreviewOwnership();
        /// <summary>
        /// Keyed by the 32-hex-digit session id with ordinal comparison. Entries are added only by
        /// Preview and removed only by Discard or by a failed registration.
        /// </summary>
        static readonly Dictionary<string, Session> Sessions = new Dictionary<string, Session>(StringComparer.Ordinal);
        /// <summary>
        /// Per-preview snapshot. It holds the cloned request, the ghost's own type, level and shape
        /// hash used to detect changes to the ghost, and the dry-run recipe and solid hash that a
        /// later build must reproduce.
        /// </summary>
        sealed class Session
        {
            public ConduitNativePreviewOwnership.Record Ownership;
            public JObject Request;
            public string GhostShape;
            public string DryRunNativeShape;
            public string DryRunRecipe;
            public long GhostTypeId;
            public long GhostLevelId;
            /// <summary>
            /// False only when the builder reported canAccept as explicitly false; a missing or
            /// null value counts as acceptable.
            /// </summary>
            public bool CanAccept;
        }

        /// <summary>
        /// A null document throws immediately, so every later member can use the field without
        /// checking it.
        /// </summary>
        public ConduitAssemblyPreviewService(Document document)
        { this.document = document ?? throw new ArgumentNullException("document"); }

        /// <summary>
        /// Every validation in this class goes through here, so each failed rule surfaces as an
        /// InvalidOperationException carrying its message.
        /// </summary>
        static void Require(bool value, string message) { if (!value) throw new InvalidOperationException(message); }

        /// <summary>
        /// Hashes the compact JSON text with SHA-256 and returns 64 lowercase hex digits. The text
        /// follows property order, so the same content with keys in another order gives a different
        /// fingerprint. Accept recomputes this from the stored clone and compares it with the
        /// caller's value.
        /// </summary>
        public static string RequestFingerprint(JObject request)
        {
            Require(request != null, "A native path request is required.");
            using (var sha = SHA256.Create())
                return string.Concat(sha.ComputeHash(System.Text.Encoding.UTF8.GetBytes(request.ToString(Formatting.None)))
                    .Select(b => b.ToString("x2", CultureInfo.InvariantCulture)));
        }

        void Ready()
        {
            // IsModifiable being false means no transaction is open. Each public operation opens
            // its own transaction group, so it must start outside any other transaction.
            Require(document.IsValidObject && !document.IsModifiable && !document.IsReadOnly,
                "Native preview requires a valid writable document outside another transaction.");
        }

        Dictionary<long, string> Inventory()
        {
            // The OR of "is element type" and "is not element type" matches every element, giving
            // a full id-to-UniqueId map of the document. ToDictionary would throw on a repeated
            // id.
            return new FilteredElementCollector(document)
                .WherePasses(new LogicalOrFilter(new ElementIsElementTypeFilter(true), new ElementIsElementTypeFilter(false)))
                .ToDictionary(e => e.Id.Value, e => e.UniqueId);
        }

        static void SameInventory(Dictionary<long, string> expected, Dictionary<long, string> actual)
        {
            // The equal count plus the check that every expected pair is present means no element
            // was added or removed, and none kept its id under a different UniqueId.
            Require(expected.Count == actual.Count && expected.All(e => actual.TryGetValue(e.Key, out var u) && u == e.Value),
                "Model ID/UniqueId inventory changed unexpectedly; operation cannot be retained.");
        }

        static void Rollback(TransactionGroup group)
        {
            // Rolls back only while the group is still Started. After Finish has assimilated the
            // group, or after an earlier rollback, this does nothing, so catch and finally blocks
            // can call it unconditionally.
            if (group.GetStatus()== TransactionStatus.Started)
                Require(group.RollBack()== TransactionStatus.RolledBack, "Native preview rollback failed.");
        }
        static void Start(TransactionGroup group)
        { Require(group.Start()== TransactionStatus.Started, "Could not start native preview transaction group."); }
        static void Finish(TransactionGroup group)
        { Require(group.Assimilate()== TransactionStatus.Committed, "Native preview group did not commit."); }

        static JArray Identities(IEnumerable<ConduitNativePreviewOwnership.Entry> entries)
        {
            // Produces the [{id, uniqueId}] array used in responses.
            return new JArray(entries.Select(e => new JObject { ["id"] = e.ElementId, ["uniqueId"] = e.UniqueId }));
        }

        /// <summary>
        /// Turns the builder's createdElements list into live elements. The build must report ok
        /// true and list at least one element. Each entry is re-resolved by id and must keep its
        /// UniqueId and match its declared kind.
        /// </summary>
        List<Element> Created(JObject build)
        {
            var arr = build?["createdElements"] as JArray;
            Require((bool?)build?["ok"]==true && arr != null && arr.Count > 0,
                "Native builder did not return a verified chain.");
            var elements = new List<Element>();
            foreach (var token in arr)
            {
                var e = document.GetElement(new ElementId(token["id"].Value<long>()));
                Require(e != null && e.UniqueId == (string)token["uniqueId"], "Native chain identity changed after creation.");
                string kind = (string)token["kind"];
                // Each kind must match a specific class, or a category compared by raw built-in id
                // value; any other kind string fails the whole chain.
                Require((kind == "conduit" && e is Conduit) || (kind == "fitting" && e is FamilyInstance && e.Category?.Id.Value == -2008128L) ||
                    (kind == "conduit-run" && e is ConduitRun) || (kind == "conduit-centerline" && e.Category?.Id.Value == -2008139L) ||
                    (kind == "conduit-fitting-centerline" && e.Category?.Id.Value == -2008141L) ||
                    (kind == "pull-box" && e is FamilyInstance) || (kind == "rack-support" && e is DirectShape),
                    "Native ownership contains an unsupported element kind.");
                elements.Add(e);
            }
            // Rejects a list that names the same element id twice. This matters because later
            // inventory accounting adds each created id once.
            Require(elements.Count==elements.Select(e=>e.Id.Value).Distinct().Count(),"Native builder returned duplicate element identities.");
            return elements;
        }

        /// <summary>
        /// Keeps conduits, family instances and DirectShapes, which are the elements expected to
        /// carry solids. Run and centerline elements of other classes drop out.
        /// </summary>
        static IEnumerable<Element> Physical(IEnumerable<Element> elements)
        { return elements.Where(e => e is Conduit || e is FamilyInstance || e is DirectShape); }

        static List<Connector> Ends(Element e)
        {
            var manager = (e as Conduit)?.ConnectorManager ?? (e as FamilyInstance)?.MEPModel?.ConnectorManager;
            Require(manager != null, "Native chain connector manager is unavailable.");
            return manager.Connectors.Cast<SrcConnector>().Where(c => c.ConnectorType == ConnectorType.End)
                .OrderBy(c => c.Id).ToList();
        }

        /// <summary>
        /// Builds a canonical JSON description of connectivity so two calls can be compared as
        /// strings. Elements are sorted by id. Only End connectors in the cable tray/conduit domain
        /// are kept, sorted by connector id, each with origin, Z axis, radius and its mates. Mates
        /// are written as "ownerUniqueId|connectorId" and sorted, which makes the text independent
        /// of enumeration order. Elements without a connector manager, such as DirectShapes, appear
        /// with an empty ports array.
        /// </summary>
        static string Graph(IEnumerable<Element> elements)
        {
            var arr = new JArray();
            foreach (var e in Physical(elements).OrderBy(e => e.Id.Value))
            {
                var manager = (e as Conduit)?.ConnectorManager ?? (e as FamilyInstance)?.MEPModel?.ConnectorManager;
                var ends = manager?.Connectors.Cast<SrcConnector>()
                    .Where(c => c.ConnectorType == ConnectorType.End && c.Domain == Domain.DomainCableTrayConduit)
                    .OrderBy(c => c.Id).ToList() ?? new List<SrcConnector>();
                var ports = new JArray();
                foreach (var c in ends)
                    ports.Add(new JObject { ["id"] = c.Id, ["origin"] = Point(c.Origin), ["axis"] = Point(c.CoordinateSystem.BasisZ),
                        ["radius"] = c.Radius, ["mates"] = new JArray(c.AllRefs.Cast<SrcConnector>()
                        .Where(r => r.Owner.Id != e.Id && r.ConnectorType == ConnectorType.End && r.Domain == Domain.DomainCableTrayConduit)
                        .OrderBy(r => r.Owner.UniqueId, StringComparer.Ordinal).ThenBy(r => r.Id).Select(r => r.Owner.UniqueId + "|" + r.Id)) });
                // Type and level ids are included, so a type swap or level change also alters the
                // graph string.
                arr.Add(new JObject { ["id"] = e.Id.Value, ["uid"] = e.UniqueId, ["type"] = e.GetTypeId().Value,
                    ["level"] = e.LevelId.Value, ["ports"] = ports });
            }
            return arr.ToString(Formatting.None);
        }

        static JObject Point(XYZ p) { return new JObject { ["x"] = p.X, ["y"] = p.Y, ["z"] = p.Z }; }
        /// <summary>
        /// Rejects NaN and both infinities.
        /// </summary>
        static bool Finite(double value) { return !double.IsNaN(value) && !double.IsInfinity(value); }

        /// <summary>
        /// Walks the geometry recursively and adds a copy of every solid to output. Copies are
        /// needed because Preview builds the ghost from them after the source elements have been
        /// rolled back. Nested instances are followed up to depth 16, and at most 512 solids are
        /// collected.
        /// </summary>
        static void CloneSolids(GeometryElement geometry, List<Solid> output, int depth = 0)
        {
            Require(depth <= 16, "Preview geometry nesting exceeds the supported depth.");
            if (geometry == null) return;
            foreach (GeometryObject go in geometry)
            {
                if (go is Solid s)
                {
                    Require(Finite(s.Volume) && Finite(s.SurfaceArea), "Preview contains nonfinite solid geometry.");
                    // A solid with neither faces nor edges is skipped. One that has either must
                    // have volume above 1e-9, positive area, and both faces and edges.
                    if (s.Faces.Size != 0 || s.Edges.Size != 0)
                    {
                        Require(s.Volume>1e-9 && s.SurfaceArea > 0 && s.Faces.Size > 0 && s.Edges.Size > 0,
                            "A faces-bearing solid has no supported positive closed volume.");
                        Require(output.Count < 512, "Preview geometry exceeds the bounded solid count.");
                        output.Add(SolidUtils.Clone(s));
                    }
                }
                else if (go is GeometryInstance gi) CloneSolids(gi.GetInstanceGeometry(), output, depth + 1);
                else
                {
                    // Meshes would be dropped from a solids-only ghost, so they fail outright.
                    // Curves, points and polylines are tolerated and ignored; any other geometry
                    // type fails.
                    Require(!(go is Mesh), "Mesh geometry cannot be silently omitted from an actual-solid preview.");
                    Require(go is Curve || go is Autodesk.Revit.DB.Point || go is PolyLine, "Unsupported native preview geometry would make the ghost incomplete.");
                }
            }
        }

        /// <summary>
        /// Quantizes each coordinate to a whole number of 1e-7 units, rounding halves away from
        /// zero, so float noise smaller than half a unit gives the same key. Example: x =
        /// 0.12345678 gives 1234567.8, which rounds to 1234568; x = -0.00000005 gives -0.5, which
        /// rounds to -1.
        /// </summary>
        static string PointKey(XYZ point)
        {
            Require(point != null && Finite(point.X) && Finite(point.Y) && Finite(point.Z),
                "Preview edge tessellation contains a nonfinite point.");
            return string.Join(",", new[] { point.X, point.Y, point.Z }.Select(v =>
                (Math.Round(v / 1e-7, MidpointRounding.AwayFromZero))
                    .ToString("R", CultureInfo.InvariantCulture)));
        }

        /// <summary>
        /// Builds an order-independent geometry hash. For each solid, the keys of all tessellated
        /// edge points are sorted and joined with ";". The per-solid strings are then sorted and
        /// joined with "|", and the result is hashed with SHA-256. Because of the sorting, a
        /// rebuild that returns the same edges or solids in another order still gives the same
        /// hash. At most 1,000,000 points are allowed across all solids.
        /// </summary>
        static string SolidSignature(IEnumerable<Solid> solids)
        {
            var parts = new List<string>();
            int pointCount = 0;
            foreach (var s in solids)
            {
                var edgePoints = new List<string>();
                foreach (Edge edge in s.Edges)
                {
                    var points = edge.Tessellate();
                    Require(points != null && points.Count >= 2, "A preview BRep edge could not be tessellated completely.");
                    foreach (var point in points)
                    {
                        pointCount++;
                        Require(pointCount <= 1000000, "Preview edge tessellation exceeds its bounded point count.");
                        edgePoints.Add(PointKey(point));
                    }
                }
                Require(edgePoints.Count > 0, "Preview solid has no finite BRep edge points.");
                edgePoints.Sort(StringComparer.Ordinal);
                parts.Add(string.Join(";", edgePoints));
            }
            Require(parts.Count > 0, "Native preview requires actual solid geometry.");
            parts.Sort(StringComparer.Ordinal);
            using (var sha = SHA256.Create())
                return string.Concat(sha.ComputeHash(System.Text.Encoding.UTF8.GetBytes(string.Join("|", parts)))
                    .Select(b => b.ToString("x2", CultureInfo.InvariantCulture)));
        }

        static string NativeShape(IEnumerable<Element> elements)
        {
            var solids = new List<Solid>();
            try
            {
                foreach (var element in elements)
                {
                    int before = solids.Count;
                    // Uses Fine detail without invisible objects. Each element must add at least
                    // one solid, otherwise the hash would cover only part of the chain.
                    CloneSolids(element.get_Geometry(new Options { DetailLevel = ViewDetailLevel.Fine, IncludeNonVisibleObjects = false }), solids);
                    Require(solids.Count > before, "A native element has no complete solid geometry.");
                }
                return SolidSignature(solids);
            }
            finally { foreach (var s in solids) s.Dispose(); }
        }

        /// <summary>
        /// Hashes a single element. It is used for the ghost, whose stored hash later detects edits
        /// to the preview.
        /// </summary>
        static string Shape(Element element)
        { return NativeShape(new[] { element }); }

        string Recipe(JObject build)
        {
            // The recipe is compared later as compact JSON text, so any change in value or
            // property order counts as a different recipe.
            var recipe = build["constructionRecipe"]?.ToString(Formatting.None);
            if (recipe == null) throw new InvalidOperationException("Assembly recipe is unavailable.");
            return recipe;
        }

        /// <summary>
        /// Re-resolves every recorded ghost and requires the same UniqueId, this service's
        /// application id, the session id as ApplicationDataId, and the stored type and level. When
        /// verifyShape is true it also requires the recorded shape hash. It returns the entries as
        /// observed now.
        /// </summary>
        List<ConduitNativePreviewOwnership.Entry> Current(Session session, bool verifyShape = true)
        {
            var entries = new List<ConduitNativePreviewOwnership.Entry>();
            foreach (var e in session.Ownership.GhostEntries)
            {
                var shape = document.GetElement(new ElementId(e.ElementId)) as DirectShape;
                Require(shape != null && shape.UniqueId == e.UniqueId && shape.ApplicationId == ApplicationIdentity &&
                    shape.ApplicationDataId == session.Ownership.SessionId, "An owned preview ghost was removed or replaced.");
                Require(shape.GetTypeId().Value==session.GhostTypeId && shape.LevelId.Value==session.GhostLevelId
                    && (!verifyShape || Shape(shape)==session.GhostShape),
                    "An owned preview ghost changed type, level or shape.");
                entries.Add(new ConduitNativePreviewOwnership.Entry(shape.Id.Value, shape.UniqueId));
            }
            return entries;
        }

        Session SessionFor(string id)
        {
            // A blank id is rejected before lookup, which also keeps a null key out of
            // TryGetValue.
            Require(!string.IsNullOrWhiteSpace(id) && Sessions.TryGetValue(id, out var session), "Native preview session is unavailable.");
            return Sessions[id];
        }

        Autodesk.Revit.DB.View OwnerView(Session session)
        {
            var view = document.GetElement(new ElementId(session.Ownership.ViewId)) as Autodesk.Revit.DB.View;
            // The view must resolve by the recorded id, keep the recorded UniqueId, and not be a
            // template; a different view with the same id fails.
            Require(view != null && !view.IsTemplate && view.UniqueId == session.Ownership.ViewUniqueId,
                "The exact original preview view is unavailable.");
            return view;
        }

        void ReconcileVerifiedUndo(Session session, string ownerToken, Autodesk.Revit.DB.View view)
        {
            // Acts only on sessions already marked Accepted; every other state returns at once.
            if (session.Ownership.State != ConduitNativePreviewOwnership.PreviewState.Accepted) return;
            var storedIdentities = new List<ConduitNativePreviewOwnership.Entry>();
            // Looks up each accepted element both by stored id and by stored UniqueId. If both
            // resolve but to different elements, both are reported, so the tracker sees every
            // candidate.
            foreach (var entry in session.Ownership.AcceptedNativeEntries)
            {
                var byId = document.GetElement(new ElementId(entry.ElementId));
                var byUid = document.GetElement(entry.UniqueId);
                if (byId != null) storedIdentities.Add(new ConduitNativePreviewOwnership.Entry(byId.Id.Value, byId.UniqueId));
                if (byUid != null && (byId == null || byUid.Id != byId.Id))
                    storedIdentities.Add(new ConduitNativePreviewOwnership.Entry(byUid.Id.Value, byUid.UniqueId));
            }
            // Current with a shape check throws unless the ghosts exist again exactly as recorded,
            // so this path can only proceed when they are present.
            var observed = Current(session, true);
            Ownership.RestoreAfterVerifiedUndo(session.Ownership, DocumentSessionIdentity.GetToken(document), ownerToken,
                view.Id.Value, view.UniqueId, observed, storedIdentities);
        }

        public JObject Preview(JObject request, string ownerToken, string freshSourceFingerprint, Autodesk.Revit.DB.View ownerView)
        {
            // Order: validate inputs, dry-run and roll back, confirm the inventory is unchanged,
            // then create and register the ghost in a second group.
            Ready();
            Require(!string.IsNullOrWhiteSpace(ownerToken) && !string.IsNullOrWhiteSpace(freshSourceFingerprint),
                "Explicit window owner and fresh source fingerprint are required.");
            using (RouteAutoHangerScope.Enter(document))
            {
            // SetElementOverrides is called on this view later, so graphics overrides must be
            // allowed here.
            Require(ownerView != null && ownerView.Document.Equals(document) && !ownerView.IsTemplate &&
                ownerView.AreGraphicsOverridesAllowed(), "Preview requires an exact graphics-capable owner view in this document.");
            // The deep clone keeps later caller edits out of both the fingerprint and the stored
            // request. A null request becomes a null clone and fails in RequestFingerprint.
            var requestClone = (JObject)request?.DeepClone();
            string fingerprint = RequestFingerprint(requestClone);
            // Runs before any transaction, so an exception here leaves the document untouched.
            ConduitAssemblyBuilder.Analyze(requestClone, document.Application.ShortCurveTolerance);
            string documentToken = DocumentSessionIdentity.GetToken(document);
            Require(!string.IsNullOrWhiteSpace(documentToken), "Document session identity is unavailable.");
            // This baseline is compared after the dry-run rollback, and again, plus the ghost,
            // after the ghost is created.
            var expectedInventory = Inventory();
            var previewSolids = new List<Solid>();
            JObject build = null;
            string recipe = null;
            string nativeShape = null;
            // The "N" format gives 32 hex digits without hyphens. The same value becomes the
            // ghost's ApplicationDataId and the session key.
            string sessionId = Guid.NewGuid().ToString("N");
            Session session = null;
            try
            {
                // The inner transaction commits so that VerifyExisting and the geometry reads see
                // regenerated committed elements. The group rollback in finally then undoes all of
                // it.
                using (var group = new TransactionGroup(document, "FentaRel conduit dry run"))
                {
                    Start(group);
                    try
                    {
                        using (var transaction = new Transaction(document, "Verify native conduit assembly"))
                        {
                            transaction.Start();
                            var failures = RoutingFailurePreprocessor.Apply(transaction);
                            build = new ConduitAssemblyBuilder(document).Build(requestClone);
                            // The graph is captured before commit and compared after
                            // VerifyExisting, so any change caused by commit-time regeneration
                            // aborts the dry run.
                            var graph = Graph(Created(build));
                            failures.CommitOrThrow(transaction, "conduit native dry run");
                            build = new ConduitAssemblyBuilder(document).VerifyExisting(requestClone, build);
                            var prepared = Created(build);
                            Require(Graph(prepared)==graph,"Native chain changed after transaction commit.");
                            // Only physical elements add solids, and each must add at least one.
                            // These copies later become the ghost's geometry.
                            foreach (var element in Physical(prepared))
                            {
                                int before = previewSolids.Count;
                                CloneSolids(element.get_Geometry(new Options { DetailLevel = ViewDetailLevel.Fine }), previewSolids);
                                Require(previewSolids.Count > before, "A native conduit or elbow had no actual solid preview geometry.");
                            }
                            recipe = Recipe(build);
                            // Hashed here while the copies are in memory. Accept and the review
                            // path require NativeShape of the rebuilt chain to equal this value.
                            nativeShape = SolidSignature(previewSolids);
                        }
                    }
                    finally { Rollback(group); }
                }
                // After the rollback the document must hold exactly the elements it had before the
                // dry run.
                SameInventory(expectedInventory, Inventory());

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
                            var failures = RoutingFailurePreprocessor.Apply(transaction);
                            // One generic-model DirectShape holds every copied solid of the
                            // assembly.
                            shape = DirectShape.CreateElement(document, new ElementId(BuiltInCategory.OST_GenericModel));
                            shape.ApplicationId = ApplicationIdentity;
                            shape.ApplicationDataId = sessionId;
                            shape.Name = "FentaRel conduit preview";
                            shape.SetShape(previewSolids.Cast<GeometryObject>().ToList());
                            // The ghost is coloured, given lineweight 4 and 45 percent
                            // transparency, and given the first solid fill pattern if the document
                            // has one. The overrides apply only in the owner view.
                            var color = new Color(0x2d, 0xd2, 0xc0);
                            var graphics = new OverrideGraphicSettings();
                            graphics.SetProjectionLineColor(color); graphics.SetProjectionLineWeight(4); graphics.SetSurfaceTransparency(45);
                            var patterns = new FilteredElementCollector(document).OfClass(typeof(FillPatternElement)).Cast<FillPatternElement>()
                                .FirstOrDefault(fill => fill.GetFillPattern().IsSolidFill);
                            if (patterns != null) { graphics.SetSurfaceForegroundPatternId(patterns.Id); graphics.SetSurfaceForegroundPatternColor(color); }
                            ownerView.SetElementOverrides(shape.Id, graphics);
                            document.Regenerate();
                            failures.CommitOrThrow(transaction, "conduit ghost preview");
                        }
                        ghostEntries = new[] { new ConduitNativePreviewOwnership.Entry(shape.Id.Value, shape.UniqueId) };
                        // After commit the inventory must be the baseline plus exactly the ghost.
                        SameInventory(new Dictionary<long, string>(expectedInventory) { [shape.Id.Value] = shape.UniqueId }, Inventory());
                        // The ghost's type, level and shape hash are read after commit, so Current
                        // compares against committed values.
                        session = new Session { Request = requestClone, DryRunNativeShape=nativeShape,DryRunRecipe=recipe,
                            GhostTypeId=shape.GetTypeId().Value,GhostLevelId=shape.LevelId.Value,GhostShape=Shape(shape),
                            CanAccept=(bool?)build["canAccept"]!=false };
                        session.Ownership = Ownership.Register(sessionId, documentToken, ownerToken, ownerView.Id.Value,
                            ownerView.UniqueId, freshSourceFingerprint, fingerprint, ghostEntries, expectedInventory.Keys,
                            DateTime.UtcNow, true);
                        // Add throws on a repeated id. The session is stored before Finish, so the
                        // catch block below must remove it again on failure.
                        Sessions.Add(sessionId, session);
                        Finish(group);
                    }
                    catch
                    {
                        // Rolling back removes the ghost. Only ghost entries that still resolve
                        // afterwards are passed to the tracker's abort call.
                        Rollback(group);
                        if (session?.Ownership != null)
                        {
                            Ownership.AbortRolledBackRegistration(session.Ownership,
                                session.Ownership.GhostEntries.Where(e => document.GetElement(new ElementId(e.ElementId)) != null));
                            Sessions.Remove(sessionId);
                        }
                        throw;
                    }
                }

                // canAcceptNativeVerified is fixed at true here, while canAccept carries the
                // builder's finding and gates Accept.
                return new JObject
                {
                    ["ok"] = true, ["sessionId"] = sessionId, ["documentToken"] = documentToken, ["requestFingerprint"] = fingerprint,
                    ["ghostElements"] = Identities(session.Ownership.GhostEntries), ["state"] = "Previewing",
                    ["canAcceptNativeVerified"] = true,
                    ["canAccept"] = session.CanAccept,
                    ["counts"] = build["counts"]?.DeepClone(), ["unresolved"] = build["unresolved"]?.DeepClone() ?? new JArray(),
                    ["clearance"] = build["clearance"]?.DeepClone(), ["internalClearance"] = build["internalClearance"]?.DeepClone(),
                    ["terminationStatus"] = build["terminationStatus"]?.DeepClone(),
                    ["summary"] = "Actual native bank, box and support preview; originals remain unchanged until acceptance.",
                    ["nativeDryRun"] = build,
                    ["scope"] = "Actual-solid electrical assembly preview. Clearance, structural attachment and electrical sizing retain their explicit review status."
                };
            }
            finally { foreach (var solid in previewSolids) solid.Dispose(); }
            }
        }

        public JObject Accept(string sessionId, string ownerToken, string freshSourceFingerprint, string requestFingerprint)
        {
            Ready();
            var session = SessionFor(sessionId);
            // Checked first, so an unacceptable preview fails before any view or ownership checks.
            Require(session.CanAccept, "The preview has unresolved geometry or clearance findings. Discard it and resolve those findings before accepting.");
            var view = OwnerView(session);
            ReconcileVerifiedUndo(session, ownerToken, view);
            // With the shape check on, an edited or replaced ghost fails here, before anything is
            // built.
            var before = Current(session);
            string documentToken = DocumentSessionIdentity.GetToken(document);
            using (RouteAutoHangerScope.Enter(document))
            {
            // Ownership is checked here and again just before Finish with a new timestamp, so a
            // change during the build is caught before commit.
            Ownership.RequireAccept(sessionId, documentToken, ownerToken, view.Id.Value, view.UniqueId, freshSourceFingerprint,
                requestFingerprint, before, DateTime.UtcNow);
            // The caller's fingerprint must match the stored request rehashed now, not only the
            // fingerprint recorded in the ownership entry.
            Require(RequestFingerprint(session.Request)==requestFingerprint,"The stored native request fingerprint changed.");
            var expectedInventory = Inventory();
            JObject build;
            using (var group = new TransactionGroup(document, "FentaRel accept conduit assembly"))
            {
                Start(group);
                try
                {
                    using (var transaction = new Transaction(document, "Build and accept native conduit assembly"))
                    {
                        transaction.Start();
                        var failures = RoutingFailurePreprocessor.Apply(transaction);
                        // The builder receives a fresh clone, so nothing it does to its input
                        // reaches the stored request.
                        build = new ConduitAssemblyBuilder(document).Build((JObject)session.Request.DeepClone());
                        // Acceptability is re-evaluated against the current model rather than
                        // trusted from the preview.
                        Require((bool?)build["canAccept"] != false, "Current assembly geometry or clearance no longer supports acceptance. Rebuild the preview.");
                        var graph = Graph(Created(build));
                        // The ghost is deleted in the same transaction that builds the real chain,
                        // so a rollback restores the ghost and removes the chain together.
                        // RequireExactDeletion compares the requested ids with the ids Delete
                        // reports.
                        var deleted = document.Delete(before.Select(e => new ElementId(e.ElementId)).ToList());
                        ConduitNativePreviewOwnership.RequireExactDeletion(before.Select(e => e.ElementId), deleted.Select(e => e.Value));
                        // System graphics are applied in the owner view before regeneration and
                        // commit, and are verified after commit.
                        ConduitSystemGraphicsService.Apply(document, view, session.Request, build); document.Regenerate();
                        failures.CommitOrThrow(transaction, "accept native conduit assembly");
                        build = new ConduitAssemblyBuilder(document).VerifyExisting(session.Request, build);
                        ConduitSystemGraphicsService.Verify(document, view, build["systemGraphics"] as JObject);
                        Require(Graph(Created(build))==graph,"Accepted chain connectivity changed after commit.");
                        // Both the recipe text and the solid hash must equal the dry-run values,
                        // so any drift larger than the 1e-7 quantization fails acceptance.
                        Require(Recipe(build)==session.DryRunRecipe && NativeShape(Physical(Created(build)))==session.DryRunNativeShape,
                            "Native construction changed from the actual preview geometry or fitting recipe. Rebuild the preview.");
                    }
                    // Expected inventory is the baseline minus the ghosts plus the created
                    // elements. Any other added or removed element fails, and Add throws if a
                    // created id is already in the baseline.
                    var account = new Dictionary<long, string>(expectedInventory);
                    foreach (var old in before) account.Remove(old.ElementId);
                    foreach (var element in Created(build)) account.Add(element.Id.Value, element.UniqueId);
                    SameInventory(account,Inventory());
                    var acceptedAt=DateTime.UtcNow;
                    Ownership.RequireAccept(sessionId, documentToken, ownerToken, view.Id.Value, view.UniqueId, freshSourceFingerprint,
                        requestFingerprint, before, acceptedAt);
                    // Finish commits the group. MarkAccepted runs only after that, with the same
                    // timestamp the last ownership check used.
                    Finish(group);
                    Ownership.MarkAccepted(sessionId, documentToken, ownerToken, view.Id.Value, view.UniqueId, freshSourceFingerprint,
                        requestFingerprint, before, acceptedAt, Created(build).Select(e => new ConduitNativePreviewOwnership.Entry(e.Id.Value, e.UniqueId)));
                }
                catch { Rollback(group); throw; }
            }
            return new JObject {
                ["ok"] = true, ["sessionId"] = sessionId, ["state"] = "Accepted",
                ["counts"] = build["counts"]?.DeepClone(), ["terminationStatus"] = build["terminationStatus"]?.DeepClone(),
                ["summary"] = "Native assembly accepted. Review its terminal and support attachment status.",
                ["nativeChain"] = build,
                ["scope"] = "Native electrical assembly accepted using the exact reviewed construction recipe."
            };
            }
        }

        /// <summary>Atomically deletes only the exact recorded ghosts and invalidates the preview session.</summary>
        public JObject Discard(string sessionId, string ownerToken)
        {
            Ready();
            var session = SessionFor(sessionId);
            var view = OwnerView(session);
            ReconcileVerifiedUndo(session, ownerToken, view);
            // The shape check is off, so a ghost whose geometry was edited can still be discarded;
            // identity, type and level must still match.
            var before = Current(session, false);
            string documentToken = DocumentSessionIdentity.GetToken(document);
            // Ownership is checked before anything is deleted.
            Ownership.RequireDiscard(sessionId, documentToken, ownerToken, view.Id.Value, view.UniqueId, before);
            var expectedInventory = Inventory();
            using (var group = new TransactionGroup(document, "FentaRel discard conduit preview"))
            {
                Start(group);
                try
                {
                    using (var transaction = new Transaction(document, "Delete exact owned conduit ghost"))
                    {
                        transaction.Start();
                        var failures = RoutingFailurePreprocessor.Apply(transaction);
                        var deleted = document.Delete(before.Select(e => new ElementId(e.ElementId)).ToList());
                        ConduitNativePreviewOwnership.RequireExactDeletion(before.Select(e => e.ElementId), deleted.Select(e => e.Value));
                        failures.CommitOrThrow(transaction, "discard conduit preview");
                    }
                    // After deletion the inventory must be exactly the baseline minus the ghosts.
                    var account = new Dictionary<long, string>(expectedInventory);
                    foreach (var removed in before) account.Remove(removed.ElementId);
                    SameInventory(account, Inventory());
                    Finish(group);
                    Ownership.MarkDiscarded(sessionId, documentToken, ownerToken, view.Id.Value, view.UniqueId, before);
                }
                catch { Rollback(group); throw; }
            }
            // The session is removed only after the commit and MarkDiscarded succeed. If anything
            // fails, the session stays so the discard can be tried again.
            Sessions.Remove(sessionId);
            return new JObject { ["ok"] = true, ["sessionId"] = sessionId, ["state"] = "Discarded" };
        }

        /// <summary>Atomic owned-native review route plus exact immutable marker/store transaction.</summary>
        public JObject CreateForCoordinationReview(string sessionId,string ownerToken,string freshSourceFingerprint,
            string requestFingerprint,bool explicitConsent,Func<JObject,Autodesk.Revit.DB.View,JObject> register,Action<JObject,JObject,Autodesk.Revit.DB.View> verify)
        {
            Ready();
            // register receives the build and view and must list every element it creates in
            // extraOwnedElements. verify runs after commit, inside the transaction's using block.
            Require(register!=null && verify!=null,"Server review registration/verification callbacks required");
            Require(explicitConsent,"Explicit coordination-review consent required");
            var session=SessionFor(sessionId);
            // Only requests whose bankPlan.manualMeasuredPlanning.routingMode is "manual" may take
            // this path; a missing path yields null and fails.
            Require((string)session.Request["bankPlan"]?["manualMeasuredPlanning"]?["routingMode"]=="manual",
                "Only a measured manual preview may create coordination review geometry");
            var view=OwnerView(session);
            ReconcileVerifiedUndo(session,ownerToken,view);
            var before=Current(session,true);
            string documentToken=DocumentSessionIdentity.GetToken(document);
            using(RouteAutoHangerScope.Enter(document))
            {
            Ownership.RequireAccept(sessionId,documentToken,ownerToken,view.Id.Value,view.UniqueId,freshSourceFingerprint,
                requestFingerprint,before,DateTime.UtcNow);
            Require(RequestFingerprint(session.Request)==requestFingerprint,"Stored manual native request changed");
            var expectedInventory=Inventory();JObject build,review;var text=new List<ConduitNativePreviewOwnership.Entry>();
            using(var group=new TransactionGroup(document,"FentaRel create manual conduit FOR COORDINATION REVIEW"))
            {
                Start(group);
                try
                {
                    using(var transaction=new Transaction(document,"Native manual route and immutable coordination review"))
                    {
                        transaction.Start();var failures=RoutingFailurePreprocessor.Apply(transaction);
                        build=new ConduitAssemblyBuilder(document).Build((JObject)session.Request.DeepClone());
                        // The review policy is checked on the fresh build and again after commit
                        // and verification.
                        ConduitManualReviewPolicy.Require(session.Request,build,explicitConsent);
                        var graph=Graph(Created(build));
                        var deleted=document.Delete(before.Select(e=>new ElementId(e.ElementId)).ToList());
                        ConduitNativePreviewOwnership.RequireExactDeletion(before.Select(e=>e.ElementId),deleted.Select(e=>e.Value));
                        ConduitSystemGraphicsService.Apply(document,view,session.Request,build);
                        // The callback runs in the same transaction after the ghost is deleted, so
                        // its marker and store elements commit or roll back with the chain.
                        review=register(build,view);
                        Require(review?["extraOwnedElements"] is JArray,"Exact review marker/store inventory required");
                        var ids=new HashSet<long>();
                        foreach(var item in (JArray)review["extraOwnedElements"])
                        {
                            // Each item needs an integer id and a string uniqueId. The HashSet
                            // rejects a repeated id before the element is resolved.
                            Require(item["id"]?.Type==JTokenType.Integer&&item["uniqueId"]?.Type==JTokenType.String&&ids.Add((long)item["id"]),
                                "Duplicate/malformed review-owned identity");
                            var e=document.GetElement(new ElementId((long)item["id"]));
                            Require(e!=null&&e.UniqueId==(string)item["uniqueId"],"Review-owned native identity changed");
                            text.Add(new ConduitNativePreviewOwnership.Entry(e.Id.Value,e.UniqueId));
                        }
                        document.Regenerate();failures.CommitOrThrow(transaction,"manual route for coordination review");
                        build=new ConduitAssemblyBuilder(document).VerifyExisting(session.Request,build);
                        ConduitManualReviewPolicy.Require(session.Request,build,explicitConsent);
                        ConduitSystemGraphicsService.Verify(document,view,build["systemGraphics"] as JObject);
                        Require(Graph(Created(build))==graph,"Review chain changed after commit");
                        Require(Recipe(build)==session.DryRunRecipe&&NativeShape(Physical(Created(build)))==session.DryRunNativeShape,
                            "Native geometry or recipe changed from actual preview; rebuild preview");
                        verify(build,review,view);
                    }
                    var account=new Dictionary<long,string>(expectedInventory);
                    foreach(var removed in before) account.Remove(removed.ElementId);
                    foreach(var native in Created(build)) account.Add(native.Id.Value,native.UniqueId);
                    // Review-owned elements are added to the expected inventory. Add throws if one
                    // shares an id with a native chain element.
                    foreach(var t in text) account.Add(t.ElementId,t.UniqueId);
                    SameInventory(account,Inventory());
                    var at=DateTime.UtcNow;Ownership.RequireAccept(sessionId,documentToken,ownerToken,view.Id.Value,view.UniqueId,
                        freshSourceFingerprint,requestFingerprint,before,at);
                    Finish(group);
                    // The accepted ownership record lists the native chain followed by the
                    // review-owned elements.
                    Ownership.MarkAccepted(sessionId,documentToken,ownerToken,view.Id.Value,view.UniqueId,freshSourceFingerprint,
                        requestFingerprint,before,at,Created(build).Select(e=>new ConduitNativePreviewOwnership.Entry(e.Id.Value,e.UniqueId)).Concat(text));
                }
                catch(Autodesk.Revit.Exceptions.RegenerationFailedException) { try{group.RollBack();}catch{} throw; }catch{Rollback(group);throw;}
            }
            // canAccept and wholeProjectCleared are fixed at false in this result. The receipt id
            // and review boundaries come from the register callback's record and are null if it
            // omits them.
            return new JObject{["ok"]=true,["sessionId"]=sessionId,["state"]="CreatedForCoordinationReview",["status"]="coordination-review",
                ["canAccept"]=false,["counts"]=build["counts"]?.DeepClone(),["nativeChain"]=build,
                ["reviewReceiptId"]=review["record"]?["receiptId"]?.DeepClone(),["review"]=review["record"]?["sourceBoundaries"]?["review"]?.DeepClone(),
                ["summary"]="FOR COORDINATION REVIEW ONLY — native route retained with immutable findings; penetrations and unknown background are not approved",["wholeProjectCleared"]=false};
            }
        }
    }
}
