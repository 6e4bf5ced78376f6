/*
 * Builds the visual context for a clash in Revit: a framing box for the clash and translucent
 * triangle meshes drawn into one 3D view. ClashFloorContext finds the storey band between the
 * levels around the clash point. It measures the plan extent of host and linked model elements on
 * that band and caches the result per band until the document, report or model changes.
 * ClashGhostPreview registers itself as a DirectContext3D server. Its Show method validates a mesh
 * and stores it under a lock, and Revit's render callbacks later build GPU buffers from it lazily.
 * ClashLocationMarker uses two such previews to draw an orb and a halo at the clash, and tears
 * them down on model edits, on closing of its document or when the view changes.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.ApplicationServices;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.DirectContext3D;
using Autodesk.Revit.DB.ExternalService;
using Autodesk.Revit.DB.Events;
using Autodesk.Revit.UI;
using Autodesk.Revit.UI.Events;
using FentaRel.Services.Clash.Core;
using Newtonsoft.Json;

namespace FentaRel.Services.Clash
{
    /// <summary>
    /// Holds cached floor contexts for one document and report at a time. Resolve is the entry
    /// point, and Observe ties the cache's lifetime to Revit's change and close events.
    /// </summary>
    internal static class ClashFloorContext
    {
        /// <summary>
        /// Bounds is a host-world box and Label names the storey. Warning is set when the frame
        /// falls back to the area near the clash. Point stays null in cached entries; Expand fills
        /// it on each call.
        /// </summary>
        internal sealed class Result { public BoundingBoxXYZ Bounds; public XYZ Point; public string Label; public string Warning; }
        /// <summary>
        /// Keyed by the floor band's lower and upper elevations, so clashes on the same storey
        /// reuse one costly extent computation.
        /// </summary>
        private static readonly Dictionary<string, Result> Cache = new Dictionary<string, Result>();
        private static Document _cachedDocument;
        private static Application _application;
        private static string _reportId;
        /// <summary>
        /// When the document or report differs, Release drops the old handlers and cache before new
        /// handlers are attached, so one instance is never subscribed twice.
        /// </summary>
        private static void Observe(Document doc, string reportId)
        {
            if (DocumentSessionIdentity.SameOpenDocument(_cachedDocument, doc) && _reportId == reportId) return;
            Release(); _cachedDocument = doc; _reportId = reportId; _application = doc.Application;
            _application.DocumentChanged += Changed; _application.DocumentClosing += Closing;
        }
        /// <summary>
        /// The floor context of a clash: the plan extent of the host and linked model on the storey
        /// between the levels around the clash point, grown to take in the clash and the preview.
        /// Without a storey, or with no reliable extent, a frame near the clash with a warning.
        /// </summary>
        internal static Result Resolve(Document doc, FentaRel.Models.ClashResult clash, BoundingBoxXYZ previewBounds, string reportId)
        {
            // Must run before the cache lookup so that entries built for another document or
            // report are gone.
            Observe(doc, reportId);
            var required = World(clash.ClashBounds, Transform.Identity);
            var preview = World(previewBounds, Transform.Identity);
            // The preview box widens the clash box; if the clash box is invalid, the preview box
            // replaces it.
            if (ClashContextGeometry.Valid(preview)) { if (ClashContextGeometry.Valid(required)) required.Include(preview); else required = preview; }
            var point = clash.ClashPoint;
            // With no clash point, the centre of the required box is used: a box from (0,0,0) to
            // (10,4,6) gives (5,2,3).
            if (point == null && ClashContextGeometry.Valid(required))
                point = new XYZ((required.MinX + required.MaxX) / 2, (required.MinY + required.MaxY) / 2, (required.MinZ + required.MaxZ) / 2);
            if (point == null) throw new InvalidOperationException("The clash has no location.");
            var levels = new FilteredElementCollector(doc).OfClass(typeof(Level)).Cast<Level>().ToList();
            // Only host levels are searched, by project elevation. If no band surrounds point.Z,
            // the fallback frame is returned and not cached.
            if (!ClashContextGeometry.TryFloorBand(levels.Select(l => l.ProjectElevation), point.Z, out double lower, out double upper))
                return Expand(new Result { Label = "Clash area", Warning = "No storey was found around the clash; the view shows the area near it." }, point, required);
            // "R" formatting round-trips the doubles, so the same band always yields the same key,
            // for example "10|20".
            string key = lower.ToString("R") + "|" + upper.ToString("R");
            if (Cache.TryGetValue(key, out var cached)) return Expand(cached, point, required);
            // The label names the level whose elevation is closest to the band's lower bound.
            var level = levels.OrderBy(l => Math.Abs(l.ProjectElevation - lower)).First();
            var context = new Result { Label = "Floor: " + level.Name };
            try
            {
                // StoreyBoxes is lazy, so the walk over every host and link element happens only
                // on a cache miss, inside Floor.
                var floor = ClashContextGeometry.Floor(StoreyBoxes(doc), lower, upper, new Vec3(point.X, point.Y, point.Z), required);
                context.Bounds = Box(floor);
            }
            catch (ArgumentException ex) { context.Warning = ex.Message + " The view shows the area near the clash."; }
            // Entries with a warning are cached as well, so a failing band is not measured again
            // until the cache clears.
            Cache[key] = context;
            return Expand(context, point, required);
        }
        /// <summary>World boxes of the host's model elements and of every loaded link's.</summary>
        private static IEnumerable<Aabb> StoreyBoxes(Document doc)
        {
            foreach (var e in new FilteredElementCollector(doc).WhereElementIsNotElementType())
            {
                if (e is RevitLinkInstance link)
                {
                    var linked = link.GetLinkDocument();
                    // Unloaded links have no document and are skipped.
                    if (linked == null) continue;
                    // Link boxes are mapped into host coordinates so they can be compared with the
                    // host's level elevations.
                    var toHost = link.GetTotalTransform();
                    foreach (var l in new FilteredElementCollector(linked).WhereElementIsNotElementType())
                        if (l.Category?.CategoryType == CategoryType.Model) yield return World(l.get_BoundingBox(null), toHost);
                }
                else if (e.Category?.CategoryType == CategoryType.Model) yield return World(e.get_BoundingBox(null), Transform.Identity);
            }
        }
        /// <summary>
        /// Each unsubscribe is attempted on its own and errors are swallowed, so the cache and
        /// fields are always reset. The next Observe then subscribes afresh.
        /// </summary>
        internal static void Release()
        {
            if (_application != null)
            { try { _application.DocumentChanged -= Changed; } catch { } try { _application.DocumentClosing -= Closing; } catch { } }
            Cache.Clear(); _cachedDocument = null; _application = null; _reportId = null;
        }
        private static void Closing(object sender, DocumentClosingEventArgs e)
        {
            // Closing the observed document releases everything; closing any other document only
            // empties the cache.
            if (DocumentSessionIdentity.SameOpenDocument(_cachedDocument, e.Document)) Release(); else Cache.Clear();
        }
        private static void Changed(object sender, DocumentChangedEventArgs e)
        {
            try
            {
                var doc = e.GetDocument();
                // The cache survives only when the observed document changed, nothing was deleted,
                // and every added or modified element is a View. Anything else, including an
                // exception while checking, clears it.
                if (DocumentSessionIdentity.SameOpenDocument(doc, _cachedDocument)
                    && e.GetDeletedElementIds().Count == 0
                    && e.GetAddedElementIds().Concat(e.GetModifiedElementIds()).All(id => doc.GetElement(id) is View))
                    return;
            }
            catch { }
            Cache.Clear();
        }
        /// <summary>
        /// Returns a new Result and leaves the cached one untouched. It starts from the cached
        /// floor box, or from a nearby frame when there is none, then grows to hold the point and
        /// the required box, so the frame always contains the clash.
        /// </summary>
        private static Result Expand(Result context, XYZ point, Aabb required)
        {
            var box = context.Bounds != null ? World(context.Bounds, Transform.Identity)
                : ClashContextGeometry.Nearby(new Vec3(point.X, point.Y, point.Z), required);
            box.Include(point.X, point.Y, point.Z);
            if (ClashContextGeometry.Valid(required)) box.Include(required);
            return new Result { Point = point, Bounds = Box(box), Label = context.Label, Warning = context.Warning };
        }
        /// <summary>
        /// Transforms all eight corners through the box's own transform and then toHost, and takes
        /// their extent, so a rotated box becomes an axis-aligned box around it. Bits of i choose
        /// Min or Max per axis: i = 5 (binary 101) picks Max.X, Min.Y, Max.Z. Any non-finite corner
        /// makes the whole result Empty.
        /// </summary>
        internal static Aabb World(BoundingBoxXYZ box, Transform toHost)
        {
            if (box == null) return Aabb.Empty;
            var result = Aabb.Empty;
            for (int i = 0; i < 8; i++)
            {
                var p = new XYZ((i & 1) == 0 ? box.Min.X : box.Max.X, (i & 2) == 0 ? box.Min.Y : box.Max.Y, (i & 4) == 0 ? box.Min.Z : box.Max.Z);
                var q = toHost.OfPoint(box.Transform.OfPoint(p));
                var v = new Vec3(q.X, q.Y, q.Z);
                if (!v.IsFinite) return Aabb.Empty;
                result.Include(q.X, q.Y, q.Z);
            }
            return result;
        }
        internal static BoundingBoxXYZ Box(Aabb box)
        {
            return new BoundingBoxXYZ { Min = new XYZ(box.MinX, box.MinY, box.MinZ), Max = new XYZ(box.MaxX, box.MaxY, box.MaxZ) };
        }
    }

    /// <summary>
    /// Revit calls CanExecute, GetBoundingBox and RenderScene on this object while it is registered
    /// and active. Show and Clear change the same fields from the API thread, so all of them go
    /// through _sync.
    /// </summary>
    public sealed class ClashGhostPreview : IDirectContext3DServer, IDisposable
    {
        /// <summary>
        /// A mesh of 25000 triangles becomes three buffer sets of 10000, 10000 and 5000 triangles.
        /// </summary>
        private const int TrianglesPerBuffer = 10000;
        /// <summary>
        /// Each instance gets its own id, so several previews, such as the orb and halo, can be
        /// registered side by side.
        /// </summary>
        private readonly Guid _serverId = Guid.NewGuid();
        private readonly object _sync = new object();
        private readonly ColorWithTransparency _color;
        private readonly string _displayName;
        private readonly List<BufferSet> _buffers = new List<BufferSet>();
        private UIDocument _uidoc;
        private Document _document;
        private ElementId _viewId = ElementId.InvalidElementId;
        /// <summary>
        /// Vertices are stored relative to _origin; RenderScene adds _origin back as the world
        /// transform.
        /// </summary>
        private XYZ[] _vertices;
        private int[] _indices;
        private XYZ _origin = XYZ.Zero;
        /// <summary>
        /// _min and _max hold the world extent padded by 0.001 on each side, reported through
        /// GetBoundingBox.
        /// </summary>
        private XYZ _min = XYZ.Zero;
        private XYZ _max = XYZ.Zero;
        private bool _enabled;
        private bool _registered;
        /// <summary>
        /// Set by Show so that the next RenderScene rebuilds the buffers from the new mesh.
        /// </summary>
        private bool _dirty;
        private bool _hasRendered;
        private bool _disposed;
        private string _error;

        internal ClashGhostPreview(byte red, byte green, byte blue, byte transparency, string displayName)
        {
            _color = new ColorWithTransparency(red, green, blue, transparency);
            _displayName = displayName;
        }

        public ClashGhostPreview() : this(0, 220, 255, 153, "FentaRel Clash Solution Ghost") { }
        /// <summary>
        /// Becomes true only after a RenderScene call since the last Show has drawn at least one
        /// buffer.
        /// </summary>
        public bool HasRendered { get { lock (_sync) return _enabled && _hasRendered; } }
        public string Error { get { lock (_sync) return _error; } }
        public ElementId ViewId { get { lock (_sync) return _viewId; } }
        /// <summary>
        /// Also requires the target view to still be active; an exception from a stale document
        /// reads as false.
        /// </summary>
        public bool IsVisible { get { lock (_sync) try { return _enabled && _hasRendered && _document != null && _document.IsValidObject && _document.ActiveView?.Id == _viewId; } catch { return false; } } }

        public bool Show(UIDocument uidoc, ClashMesh mesh, XYZ translation)
        {
            if (mesh == null) return FailShow("No geometry is available for the proposed solution.");
            var vertices = new XYZ[mesh.VertexCount];
            for (int i = 0; i < vertices.Length; i++) { var v = mesh.GetVertex(i); vertices[i] = new XYZ(v.X, v.Y, v.Z); }
            return Show(uidoc, vertices, mesh.Indices, translation);
        }

        /// <summary>
        /// Validates in order: view, display style, mesh shape, translation, vertices, then
        /// indices. Each failure goes through FailShow, which clears the current ghost and sets
        /// Error before returning false.
        /// </summary>
        public bool Show(UIDocument uidoc, IList<XYZ> vertices, IList<int> indices, XYZ translation)
        {
            if (_disposed) return FailShow("This ghost preview has been disposed.");
            var document = uidoc?.Document;
            if (!(document?.ActiveView is View3D view) || view.IsTemplate)
                return FailShow("Open a 3D view to preview this solution.");
            if (view.DisplayStyle == DisplayStyle.Wireframe)
                return FailShow("Choose a shaded or hidden-line 3D view to see the solution ghost.");
            // A triangle list needs a non-empty index list whose length is a multiple of three.
            if (vertices == null || indices == null || vertices.Count == 0 || indices.Count == 0 || indices.Count % 3 != 0)
                return FailShow("The proposed solution has no complete triangle mesh.");
            translation = translation ?? XYZ.Zero;
            if (!Finite(translation)) return FailShow("The proposed translation is not finite.");
            var worldVertices = new XYZ[vertices.Count];
            var worldIndices = new int[indices.Count];
            // The bounds start at the extremes, so the first vertex replaces both.
            var min = (double.MaxValue, double.MaxValue, double.MaxValue);
            var max = (double.MinValue, double.MinValue, double.MinValue);
            for (int i = 0; i < vertices.Count; i++)
            {
                if (!Finite(vertices[i])) return FailShow("The proposed mesh has an invalid vertex.");
                var value = vertices[i] + translation;
                if (!Finite(value)) return FailShow("The proposed mesh has an invalid translated vertex.");
                worldVertices[i] = value;
                min.Item1 = Math.Min(min.Item1, value.X); min.Item2 = Math.Min(min.Item2, value.Y); min.Item3 = Math.Min(min.Item3, value.Z);
                max.Item1 = Math.Max(max.Item1, value.X); max.Item2 = Math.Max(max.Item2, value.Y); max.Item3 = Math.Max(max.Item3, value.Z);
            }
            for (int i = 0; i < indices.Count; i++)
            {
                // Range-checking every index here lets BuildBuffers index _vertices without
                // further checks.
                if (indices[i] < 0 || indices[i] >= worldVertices.Length)
                    return FailShow("The proposed mesh has an invalid triangle index.");
                worldIndices[i] = indices[i];
            }
            Vec3 localOrigin;
            try
            {
                // Vertices are rebased relative to the origin that BufferOrigin returns. An
                // ArgumentException from either call turns into a failed Show.
                localOrigin = ClashPreviewGeometry.BufferOrigin(new Aabb(min.Item1, min.Item2, min.Item3, max.Item1, max.Item2, max.Item3));
                for (int i = 0; i < worldVertices.Length; i++)
                {
                    var v = worldVertices[i];
                    var local = ClashPreviewGeometry.RelativeVertex(new Vec3(v.X, v.Y, v.Z), localOrigin);
                    worldVertices[i] = new XYZ(local.X, local.Y, local.Z);
                }
            }
            catch (ArgumentException ex) { return FailShow(ex.Message); }
            // All mesh state is swapped inside one lock, so a render sees either the old mesh or
            // the new one. _dirty forces a buffer rebuild.
            lock (_sync)
            {
                _uidoc = uidoc; _document = document; _viewId = view.Id;
                _vertices = worldVertices; _indices = worldIndices;
                _origin = new XYZ(localOrigin.X, localOrigin.Y, localOrigin.Z);
                _min = new XYZ(min.Item1 - 0.001, min.Item2 - 0.001, min.Item3 - 0.001);
                _max = new XYZ(max.Item1 + 0.001, max.Item2 + 0.001, max.Item3 + 0.001);
                _dirty = true; _hasRendered = false; _error = null; _enabled = true;
            }
            try
            {
                var service = Service();
                if (service == null) throw new InvalidOperationException("Revit's ghost drawing service is unavailable.");
                // The server is added once per instance; _registered keeps it registered across
                // later Show calls.
                if (!_registered) { service.AddServer(this); _registered = true; }
                // SetActiveServers replaces the whole list, so the current active ids are kept and
                // this one is appended.
                var active = new List<Guid>(service.GetActiveServerIds());
                if (!active.Contains(_serverId)) active.Add(_serverId);
                service.SetActiveServers(active);
                // The refresh makes Revit call RenderScene for the new mesh.
                uidoc.UpdateAllOpenViews();
                uidoc.RefreshActiveView();
                return true;
            }
            catch (Exception ex) { return FailShow("Cannot display the solution ghost: " + ex.Message); }
        }

        /// <summary>
        /// Drops the mesh and buffers under the lock, then unregisters outside it. Clear leaves
        /// _disposed unset, so Show may be called again afterwards.
        /// </summary>
        public void Clear()
        {
            UIDocument uidoc;
            lock (_sync)
            {
                uidoc = _uidoc;
                _enabled = false; _hasRendered = false; _vertices = null; _indices = null; _origin = XYZ.Zero;
                DisposeBuffers();
            }
            RemoveRegistration();
            try { if (uidoc?.Document?.IsValidObject == true) { uidoc.UpdateAllOpenViews(); uidoc.RefreshActiveView(); } }
            catch { }
        }

        public void Dispose()
        {
            Clear();
            _disposed = true;
        }

        private bool FailShow(string message)
        {
            Clear();
            // If RemoveRegistration failed, _registered is still true, and the message says that
            // cleanup is pending.
            lock (_sync) _error = message + (_registered ? " Ghost server cleanup is pending." : "");
            return false;
        }
        private static bool Finite(XYZ value)
        {
            return value != null && !double.IsNaN(value.X) && !double.IsInfinity(value.X) && !double.IsNaN(value.Y) && !double.IsInfinity(value.Y)
                && !double.IsNaN(value.Z) && !double.IsInfinity(value.Z);
        }
        private static MultiServerService Service()
        {
            return ExternalServiceRegistry.GetService(ExternalServices.BuiltInExternalServices.DirectContext3DService) as MultiServerService;
        }
        /// <summary>
        /// Deactivation errors are ignored, but a failure to remove leaves _registered true and
        /// records the error, so a later Clear tries again.
        /// </summary>
        private void RemoveRegistration()
        {
            if (!_registered) return;
            try
            {
                var service = Service();
                if (service == null) throw new InvalidOperationException("Drawing service unavailable during cleanup.");
                try
                {
                    var active = new List<Guid>(service.GetActiveServerIds());
                    if (active.Remove(_serverId)) service.SetActiveServers(active);
                }
                catch { }
                service.RemoveServer(_serverId); _registered = false;
            }
            catch (Exception ex) { lock (_sync) _error = "Ghost preview cleanup failed: " + ex.Message; }
        }

        public Guid GetServerId() { return _serverId; }
        public string GetVendorId() { return "FLOW"; }
        public ExternalServiceId GetServiceId() { return ExternalServices.BuiltInExternalServices.DirectContext3DService; }
        public string GetName() { return _displayName; }
        public string GetDescription() { return "Transient preview of an unaccepted clash solution"; }
        public string GetApplicationId() { return ""; }
        public string GetSourceId() { return ""; }
        public bool UsesHandles() { return false; }
        /// <summary>
        /// Always asks for the transparent pass; RenderScene draws only during that pass.
        /// </summary>
        public bool UseInTransparentPass(View view) { return true; }
        /// <summary>
        /// Draws only into the view stored by Show, in the same document, while enabled.
        /// </summary>
        public bool CanExecute(View view)
        {
            lock (_sync)
            {
                try { return _enabled && _document != null && _document.IsValidObject && view is View3D && view.Id == _viewId && view.Document.Equals(_document); }
                catch { return false; }
            }
        }
        public Outline GetBoundingBox(View view)
        {
            lock (_sync) return new Outline(_min, _max);
        }
        /// <summary>
        /// Calls CanExecute again under the lock, since state may have changed after Revit's own
        /// check. Buffers are rebuilt when marked dirty, when missing, or when any buffer has
        /// become invalid.
        /// </summary>
        public void RenderScene(View view, DisplayStyle displayStyle)
        {
            lock (_sync)
            {
                if (!CanExecute(view)) return;
                try
                {
                    if (displayStyle == DisplayStyle.Wireframe)
                    {
                        _hasRendered = false; _error = "Choose a shaded or hidden-line 3D view to see the solution ghost.";
                        return;
                    }
                    if (!DrawContext.IsTransparentPass()) return;
                    bool rebuild = _dirty || _buffers.Count == 0;
                    foreach (var b in _buffers) if (!b.IsValid) rebuild = true;
                    if (rebuild) { BuildBuffers(); _dirty = false; }
                    // Places the origin-relative buffers back at their world position.
                    DrawContext.SetWorldTransform(Transform.CreateTranslation(_origin));
                    foreach (var b in _buffers)
                        DrawContext.FlushBuffer(b.Vertices, b.VertexCount, b.Indices, b.IndexCount, b.Format, b.Effect,
                            PrimitiveType.TriangleList, 0, b.TriangleCount);
                    _hasRendered = _buffers.Count > 0;
                    _error = _hasRendered ? null : "The proposed solution has no drawable triangles.";
                }
                catch (Exception ex) { _hasRendered = false; _dirty = true; _error = "Solution ghost rendering failed: " + ex.Message; }
            }
        }

        /// <summary>
        /// Unshares the mesh: each triangle gets its own three vertices, in chunks of
        /// TrianglesPerBuffer. The index stream is therefore 0,1,2 then 3,4,5 within each chunk.
        /// Here indexCount holds the number of triangles.
        /// </summary>
        private void BuildBuffers()
        {
            DisposeBuffers();
            const VertexFormatBits format = VertexFormatBits.PositionColored;
            var color = _color; int indexCount = _indices.Length / 3;
            for (int start = 0; start < indexCount; start += TrianglesPerBuffer)
            {
                int triangles = Math.Min(TrianglesPerBuffer, indexCount - start);
                var data = new BufferSet { TriangleCount = triangles, VertexCount = triangles * 3,
                    IndexCount = triangles * IndexTriangle.GetSizeInShortInts() };
                // Added before mapping, so DisposeBuffers also frees a set that is only partly
                // built if a later step throws.
                _buffers.Add(data);
                int floats = data.VertexCount * VertexPositionColored.GetSizeInFloats();
                data.Vertices = new VertexBuffer(floats);
                bool mapped = false;
                try
                {
                    data.Vertices.Map(floats); mapped = true;
                    var stream = data.Vertices.GetVertexStreamPositionColored();
                    for (int i = start * 3; i < (start + triangles) * 3; i++)
                        stream.AddVertex(new VertexPositionColored(_vertices[_indices[i]], color));
                }
                finally { if (mapped) data.Vertices.Unmap(); }
                data.Indices = new IndexBuffer(data.IndexCount);
                mapped = false;
                try
                {
                    data.Indices.Map(data.IndexCount); mapped = true;
                    var stream = data.Indices.GetIndexStreamTriangle();
                    for (int i = 0; i < triangles; i++)
                    {
                        // v counts from zero within the chunk because each buffer set has its own
                        // vertex buffer.
                        int v = i * 3; stream.AddTriangle(new IndexTriangle(v, v + 1, v + 2));
                    }
                }
                finally { if (mapped) data.Indices.Unmap(); }
                data.Format = new VertexFormat(format);
                data.Effect = new EffectInstance(format);
            }
        }
        private void DisposeBuffers()
        {
            foreach (var b in _buffers) b.Dispose();
            _buffers.Clear();
        }

        /// <summary>
        /// Holds one chunk's GPU objects. Dispose releases each object separately and swallows
        /// errors, so one failure does not leak the rest.
        /// </summary>
        private sealed class BufferSet : IDisposable
        {
            public VertexBuffer Vertices;
            public IndexBuffer Indices;
            public VertexFormat Format;
            public EffectInstance Effect;
            public int VertexCount, IndexCount, TriangleCount;
            public bool IsValid { get { return Vertices != null && Vertices.IsValid() && Indices != null && Indices.IsValid() &&
                    Format != null && Format.IsValid() && Effect != null && Effect.IsValid(); } }
            public void Dispose()
            {
                try { Vertices?.Dispose(); } catch { } try { Indices?.Dispose(); } catch { }
                try { Format?.Dispose(); } catch { } try { Effect?.Dispose(); } catch { }
            }
        }
    }

    /// <summary>
    /// Used once: after disposal, Show always returns false. It disposes itself on any document
    /// change, on closing of its own document, or when another view or document becomes active.
    /// </summary>
    internal sealed class ClashLocationMarker : IDisposable
    {
        /// <summary>
        /// Both previews use the same geometry radius but different colours and transparency bytes
        /// (15 for the orb, 80 for the halo).
        /// </summary>
        private readonly ClashGhostPreview _orb = new ClashGhostPreview(255, 215, 40, 15, "FentaRel Clash Location Orb");
        private readonly ClashGhostPreview _halo = new ClashGhostPreview(255, 115, 0, 80, "FentaRel Clash Location Halo");
        private UIApplication _app;
        private Document _doc;
        private ElementId _view;
        private bool _disposed;
        internal string ReportId { get; private set; }
        internal string ClashId { get; private set; }
        /// <summary>
        /// Reports the orb's error first, or the halo's if the orb has none.
        /// </summary>
        internal string Error { get { return _orb.Error ?? _halo.Error; } }
        /// <summary>
        /// A closeup draws only the halo. If either drawn part fails, the whole marker is disposed.
        /// </summary>
        internal bool Show(UIDocument uidoc, XYZ point, BoundingBoxXYZ frame, string reportId, string clashId, bool closeup = false)
        {
            if (_disposed || uidoc?.Document == null || point == null || string.IsNullOrEmpty(reportId) || string.IsNullOrEmpty(clashId))
                return false;
            var markerPoint = new Vec3(point.X, point.Y, point.Z);
            var occupied = ClashFloorContext.World(frame, Transform.Identity);
            // A non-finite point or an invalid frame returns false before anything is drawn.
            if (!markerPoint.IsFinite || !ClashContextGeometry.Valid(occupied)) return false;
            // The radius is derived from the frame, so orb and halo scale with the framed area.
            var radius = ClashContextGeometry.MarkerRadius(occupied);
            var orb = ClashContextGeometry.Orb(markerPoint, radius);
            var halo = ClashContextGeometry.Halo(markerPoint, radius);
            if ((!closeup && !_orb.Show(uidoc, orb.Vertices.Select(v => new XYZ(v.X, v.Y, v.Z)).ToArray(), orb.Indices, XYZ.Zero))
                || !_halo.Show(uidoc, halo.Vertices.Select(v => new XYZ(v.X, v.Y, v.Z)).ToArray(), halo.Indices, XYZ.Zero))
            {
                Dispose();
                return false;
            }
            // Event handlers are attached only after both parts have drawn, so a failed Show
            // leaves nothing subscribed.
            _app = uidoc.Application; _doc = uidoc.Document; _view = uidoc.ActiveView.Id;
            ReportId = reportId; ClashId = clashId;
            _app.Application.DocumentClosing += Closing; _app.Application.DocumentChanged += Changed;
            _app.ViewActivated += ViewChanged;
            return true;
        }
        private void Closing(object sender, DocumentClosingEventArgs e) { if (DocumentSessionIdentity.SameOpenDocument(_doc, e.Document)) Dispose(); }
        /// <summary>
        /// Any change to any open document removes the marker.
        /// </summary>
        private void Changed(object sender, DocumentChangedEventArgs e) { Dispose(); }
        private void ViewChanged(object sender, ViewActivatedEventArgs e) { if (!DocumentSessionIdentity.SameOpenDocument(_app?.ActiveUIDocument?.Document, _doc) || _app?.ActiveUIDocument?.ActiveView?.Id != _view) Dispose(); }
        /// <summary>
        /// The previews are disposed on every call, but handlers are detached only on the first
        /// one.
        /// </summary>
        public void Dispose()
        {
            _orb.Dispose(); _halo.Dispose();
            if (_disposed) return;
            _disposed = true;
            if (_app == null) return;
            try { _app.Application.DocumentClosing -= Closing; } catch { } try { _app.Application.DocumentChanged -= Changed; } catch { }
            try { _app.ViewActivated -= ViewChanged; } catch { }
        }
    }
}
