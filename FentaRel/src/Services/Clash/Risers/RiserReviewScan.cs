/*
 * Runs a resumable, read-only review of host fabrication pipework risers against walls and floors
 * in selected first-level Revit links, spread over many short calls. The constructor validates and
 * copies settings, resolves each link's document and transform, and opens the host pipework
 * collector. Each Step dispatches on the report's Phase string through parts, background,
 * connections, geometry and alignment, then complete. Cursors, queues and the one reused
 * collector/iterator pair carry progress between calls. Findings go to capped report rows, and
 * Finish downgrades passes whenever coverage was limited or a background failed.
 */
using System.Diagnostics;
using System.Globalization;
using Autodesk.Revit.DB;

namespace FentaRel.Services.Clash.Risers;

/// <summary>
/// Resumable riser review. A scan copies only the selected identifiers and numeric task
/// policy. Collection order and the spatial index are deterministic; findings remain capped.
/// </summary>
public sealed class RiserReviewScan : IDisposable
{
    /// <summary>
    /// Host project; every Step checks it is still valid before doing work.
    /// </summary>
    private readonly Document _doc;
    private readonly RiserReviewSettings _settings;
    /// <summary>
    /// Null means no selection filter, so every part counts as selected; an empty set means nothing
    /// is selected.
    /// </summary>
    private readonly HashSet<string> _selection;
    private readonly RiserReviewReport _report = new();

    /// <summary>
    /// The collector/iterator pair is reused: first over host pipework, then once per link for
    /// walls and floors. A null iterator during the background phase means the next link's
    /// collector must be opened.
    /// </summary>
    private FilteredElementCollector? _collector;
    private FilteredElementIterator? _iterator;
    /// <summary>
    /// Every part read, selected or not, keyed by element id value, so the connection graph can see
    /// unselected neighbours.
    /// </summary>
    private readonly Dictionary<long, PartNode> _nodes = new();
    /// <summary>
    /// Only selected, near-vertical, two-ended straight round parts; these are the parts tested
    /// against walls and floors.
    /// </summary>
    private readonly List<PartNode> _risers = new();
    private readonly List<LinkScope> _links = new();
    private readonly List<Background> _background = new();
    /// <summary>
    /// Spatial index over host-coordinate bounds of linked walls and floors, queried once per riser
    /// in the geometry phase.
    /// </summary>
    private readonly RiserSpatialIndex<Background> _index = new();
    private readonly List<Component> _components = new();
    /// <summary>
    /// Breadth-first queue for the component currently being built.
    /// </summary>
    private readonly Queue<PartNode> _graphQueue = new();
    /// <summary>
    /// Selected ids are read before the collector, so they count toward MaxParts first and are not
    /// crowded out by the part limit.
    /// </summary>
    private readonly Queue<long> _selectedFirst = new();
    private int _linkCursor;
    private int _riserCursor;
    private int _candidateCursor;
    private int _componentCursor;
    private int _graphCursor;
    /// <summary>
    /// Snapshot of all nodes sorted by id, so component numbering does not depend on dictionary
    /// order.
    /// </summary>
    private List<PartNode>? _graphNodes;
    private Component? _buildingComponent;
    /// <summary>
    /// Non-null while a riser's candidate backgrounds are still being examined; reset to null when
    /// that riser is done.
    /// </summary>
    private List<Background>? _candidates;
    private List<WallObservation> _wallObservations = new();
    private readonly List<FloorCrossing> _crossings = new();
    /// <summary>
    /// Alignment state for the component in progress; a null crossing list means the next call
    /// starts a new component.
    /// </summary>
    private List<FloorCrossing>? _alignmentCrossings;
    private bool[]? _alignmentCompeting;
    private int _alignmentCursor;
    private Component? _alignmentComponent;
    /// <summary>
    /// Shared cap for parts, triangulated envelope points and floor crossings.
    /// </summary>
    private const int MaxCrossings = 20_000;
    /// <summary>
    /// Set when any selected link or linked element could not be checked; it forces all later
    /// passes to "uncertain".
    /// </summary>
    private bool _disposed, _backgroundFailed;
    /// <summary>
    /// Monotonic counter that makes row ids unique within the scan.
    /// </summary>
    private int _rowNumber;

    /// <summary>Current public result model. Mutated only by Step/Cancel on the UI thread.</summary>
    public RiserReviewReport Report => _report;

    /// <summary>Enumerates loaded first-level links without opening any object-detail views.</summary>
    public static List<RiserReviewLink> ListLinks(Document document)
    {
        // An absent or invalid document yields an empty list rather than an exception.
        if (document is null || !document.IsValidObject) return new List<RiserReviewLink>();
        using var links = new FilteredElementCollector(document).OfClass(typeof(RevitLinkInstance));
        // A link is reported as loaded when it has a link document; results are ordered by name,
        // ignoring case.
        return links.Cast<RevitLinkInstance>()
            .Select(link => new RiserReviewLink { Id = Id(link.Id), Name = link.Name, Loaded = link.GetLinkDocument() != null })
            .OrderBy(x => x.Name, StringComparer.OrdinalIgnoreCase)
            .ToList();
    }

    /// <summary>Creates a read-only scan for the open host project only.</summary>
    public RiserReviewScan(Document document, RiserReviewSettings settings)
    {
        // Only a host project is accepted; family documents and linked documents are rejected up
        // front.
        if (document is null || !document.IsValidObject || document.IsFamilyDocument || document.IsLinked)
            throw new ArgumentException("Open the host project before scanning fabrication risers.");
        _doc = document;
        // CopySettings validates and clamps the settings; a null argument falls back to default
        // settings, which must also pass validation.
        _settings = CopySettings(settings ?? new RiserReviewSettings());
        // Duplicate ids collapse in the ordinal set, so SelectionCount reports distinct ids.
        _selection = _settings.SelectedElementIds == null ? null : new HashSet<string>(_settings.SelectedElementIds, StringComparer.Ordinal);
        _report.SelectionCount = _selection?.Count ?? 0;
        if (_selection != null) foreach (var text in _selection)
        {
            // NumberStyles.None accepts digits only, so " 12", "+12" or "-5" throw, and "0" fails
            // the positive check.
            if (!long.TryParse(text, NumberStyles.None, CultureInfo.InvariantCulture, out var value) || value <= 0)
                throw new ArgumentException("A selected fabrication element ID is invalid.");
            _selectedFirst.Enqueue(value);
        }
        Warn("Scope includes host fabrication pipework and walls/floors in the explicitly selected first-level Revit link instances. Nested links are excluded; no phase or design-option filter is applied.");
        // Duplicate link ids are processed once; CopySettings guarantees this list is non-null.
        foreach (var rawId in _settings.LinkInstanceIds.Distinct(StringComparer.Ordinal))
        {
            if (!long.TryParse(rawId, NumberStyles.None, CultureInfo.InvariantCulture, out var value) || value <= 0)
                throw new ArgumentException("A selected Revit link ID is invalid.");
            var instance = _doc.GetElement(new ElementId(value)) as RevitLinkInstance;
            var linkDocument = instance?.GetLinkDocument();
            // A missing or unloaded link does not abort the scan; it is reported and marks the
            // background as failed.
            if (linkDocument is null || !linkDocument.IsValidObject)
            {
                Warn("Selected Revit link " + rawId + " is missing or unloaded; its background was not checked.");
                _backgroundFailed = true;
                continue;
            }
            // GetTotalTransform maps link coordinates into host coordinates; its inverse maps
            // riser points into link space for face and solid tests.
            var placement = instance!.GetTotalTransform();
            // Scaled or sheared placements are skipped because distances and radii measured in
            // link space would not equal host distances.
            if (!Rigid(placement))
            {
                Warn("Selected link " + instance.Name + " has an unsupported non-rigid transform; it was not checked.");
                _backgroundFailed = true;
                continue;
            }
            _links.Add(new LinkScope { Id = value, Name = instance.Name, Document = linkDocument, ToHost = placement, ToLink = placement.Inverse });
        }
        if (_links.Count == 0) Warn("No loaded Revit backgrounds are selected. No wall or floor checks can be completed.");
        if (_selection != null && _selection.Count == 0) Warn("No host fabrication pipework is selected. This scan has no selected scope.");
        // Only element instances of the fabrication pipework category; the count feeds the
        // part-limit warning.
        _collector = new FilteredElementCollector(_doc)
            .OfCategory(BuiltInCategory.OST_FabricationPipework)
            .WhereElementIsNotElementType();
        _report.PartsTotal = _collector.GetElementCount();
        _iterator = _collector.GetElementIterator();
        // The iterator is reset before the first MoveNext in ReadNextPart.
        _iterator.Reset();
    }

    /// <summary>Advances one fixed collection/geometry micro-step and returns progress.</summary>
    public RiserReviewReport Step(int budgetMilliseconds = 40, int maxItems = 24)
    {
        // Step after Dispose throws; Cancel and Dispose do not.
        if (_disposed) throw new ObjectDisposedException(nameof(RiserReviewScan));
        // Terminal reports are returned unchanged, so callers can keep polling.
        if (_report.Complete || _report.Cancelled) return _report;
        if (!_doc.IsValidObject) { StopStale("The host project closed."); return _report; }
        // Each link must still load the same document with the same transform within 1e-8. Cached
        // bounds and ToLink transforms depend on both, so any change ends the scan as stale.
        foreach (var link in _links)
        {
            var instance = _doc.GetElement(new ElementId(link.Id)) as RevitLinkInstance;
            if (instance?.GetLinkDocument() is null || !link.Document.IsValidObject ||
                (!ReferenceEquals(instance.GetLinkDocument(), link.Document) && !instance.GetLinkDocument().Equals(link.Document)) ||
                !SameTransform(instance.GetTotalTransform(), link.ToHost))
            { StopStale("A selected Revit background changed or unloaded. Start a new scan."); return _report; }
        }
        // Budgets are clamped: Step(200, 100) runs at most 50 ms and 64 items, and Step(0, 0) runs
        // 1 item. Elapsed time is checked only between items, so one slow item can overrun.
        var limitMs = Math.Max(1, Math.Min(50, budgetMilliseconds));
        var limitItems = Math.Max(1, Math.Min(64, maxItems));
        var stopwatch = Stopwatch.StartNew();
        for (int done = 0; done < limitItems && stopwatch.ElapsedMilliseconds < limitMs && !_report.Complete; done++)
        {
            // Each micro-step handles at most one element, candidate or pair; any phase not listed
            // falls through to Finish.
            switch (_report.Phase)
            {
                case "parts": ReadNextPart(); break;
                case "background": ReadNextBackground(); break;
                case "connections": BuildNextConnectionComponent(); break;
                case "geometry": ReadNextGeometry(); break;
                case "alignment": CompareNextComponent(); break;
                default: Finish(); break;
            }
        }
        return _report;
    }

    /// <summary>Stops review and retains only already emitted non-mutating findings.</summary>
    public void Cancel()
    {
        // Cancel has no effect once the scan is complete, cancelled or stale.
        if (_report.Complete || _report.Cancelled) return;
        _report.Cancelled = true;
        _report.Phase = "cancelled";
        Warn("Scan cancelled; partial results are not a complete review.");
        // Partial rows remain visible but can no longer offer a correction preview.
        foreach (var row in _report.Rows) row.CanPreview = false;
        DisposeCollector();
    }

    private static RiserReviewSettings CopySettings(RiserReviewSettings s)
    {
        // Tolerance must be greater than 0 and at most 12 inches; clearance must be between 0 and
        // 24 inches inclusive.
        if (!RiserReviewMath.Finite(s.ToleranceIn) || s.ToleranceIn <= 0 || s.ToleranceIn > 12 ||
            !RiserReviewMath.Finite(s.ClearanceIn) || s.ClearanceIn < 0 || s.ClearanceIn > 24)
            throw new ArgumentException("Use a positive alignment tolerance up to 12 inches and clearance from 0 to 24 inches.");
        // The match is exact and case-sensitive; only these two strings reach ExamineWall.
        if (s.CenterReference != "wall-center" && s.CenterReference != "core-center")
            throw new ArgumentException("Choose wall-center or core-center.");
        // More than 64 distinct link ids is rejected; a null list counts as zero.
        if ((s.LinkInstanceIds?.Distinct(StringComparer.Ordinal).Count() ?? 0) > 64)
            throw new ArgumentException("Select no more than 64 first-level Revit link instances for one review.");
        // Lists are copied with ToList, so later edits to the caller's settings object do not
        // reach a running scan.
        return new RiserReviewSettings
        {
            LinkInstanceIds = (s.LinkInstanceIds ?? new List<string>()).ToList(),
            SelectedElementIds = s.SelectedElementIds?.ToList(),
            ToleranceIn = s.ToleranceIn,
            ClearanceIn = s.ClearanceIn,
            CenterReference = s.CenterReference,
            MaxParts = Math.Max(1, Math.Min(MaxCrossings, s.MaxParts)),
            MaxBackgroundElements = Math.Max(1, Math.Min(30_000, s.MaxBackgroundElements)),
            MaxRows = Math.Max(1, Math.Min(10_000, s.MaxRows))
        };
    }

    /// <summary>
    /// Reads one host element per call, turns it into a graph node, and registers it as a riser
    /// when eligible.
    /// </summary>
    private void ReadNextPart()
    {
        // The limit warning is issued only if the collector holds more parts than were read; the
        // phase ends either way.
        if (_report.PartsRead >= _settings.MaxParts)
        {
            if (_report.PartsTotal > _report.PartsRead) Limit("Host fabrication collection reached its " + _settings.MaxParts + " part limit. Connections and omitted areas remain unverified.");
            EndParts();
            return;
        }
        FabricationPart? part;
        // Queued selected ids drain before the collector is iterated.
        if (_selectedFirst.Count > 0)
        {
            var selected = _selectedFirst.Dequeue();
            part = _doc.GetElement(new ElementId(selected)) as FabricationPart;
            // Missing elements or elements outside fabrication pipework are warned about and not
            // counted as read.
            if (part?.Category?.Id.Value != (long)BuiltInCategory.OST_FabricationPipework)
            { Warn("Selected element " + Id(selected) + " is not available as host fabrication pipework."); return; }
        }
        else
        {
            // An exhausted iterator ends the part phase.
            if (!_iterator!.MoveNext()) { EndParts(); return; }
            part = _iterator.Current as FabricationPart;
        }
        // Collector elements that are not FabricationPart are counted as unreadable without a
        // node.
        if (part is null) { _report.UnreadableParts++; return; }
        // A part already read through the selection queue is met again in the collector; it is
        // skipped without being counted twice.
        if (_nodes.ContainsKey(part.Id.Value)) return;
        _report.PartsRead++;
        var node = new PartNode
        {
            Id = part.Id.Value,
            Selected = _selection == null || _selection.Contains(Id(part.Id)),
            Label = part.Name
        };
        // The node is stored before connectors are read, so an unreadable part still appears in
        // the graph and marks its component unknown.
        _nodes[node.Id] = node;
        // A service id of -1 marks an unreadable service; component building treats it as a
        // service mismatch.
        try { node.Service = part.ServiceId; }
        catch { node.Service = -1; node.GraphUnknown = true; }
        try
        {
            // Only piping end connectors count; zero or more than 64 sends the part to the
            // unreadable branch below.
            var connectors = part.ConnectorManager?.Connectors.Cast<Connector>().Where(Physical).ToList();
            if (connectors is null || connectors.Count == 0 || connectors.Count > 64)
                throw new InvalidOperationException("Physical connectors could not be read.");
            // Three or more physical ends mark a branch fitting, which makes its whole component
            // uncertain for alignment.
            node.Branch = connectors.Count > 2;
            foreach (var connector in connectors)
            {
                try
                {
                    // Open ends add no neighbour and do not mark the graph unknown.
                    if (!connector.IsConnected) continue;
                    bool found = false;
                    foreach (Connector reference in connector.AllRefs)
                    {
                        // Self references and non-physical connectors are ignored.
                        if (reference.Owner?.Id == part.Id || !Physical(reference)) continue;
                        // A connection leaving host fabrication pipework makes the graph
                        // incomplete instead of adding an edge.
                        if (reference.Owner is not FabricationPart neighbour || !SameDocument(neighbour.Document, _doc)
                            || neighbour.Category?.Id.Value != (long)BuiltInCategory.OST_FabricationPipework)
                        { node.GraphUnknown = true; continue; }
                        // Reciprocal means both connectors report the connection and the
                        // neighbour's references point back to this exact connector.
                        bool reciprocal = connector.IsConnectedTo(reference) && reference.IsConnectedTo(connector)
                            && reference.AllRefs.Cast<Connector>().Any(r => r.Owner?.Id == part.Id && r.Id == connector.Id);
                        // Only joints accepted by PhysicalJoint become edges; a rejected joint
                        // marks the node unknown.
                        if (RiserReviewMath.PhysicalJoint(P(connector.Origin), P(reference.Origin),
                                P(connector.CoordinateSystem.BasisZ), P(reference.CoordinateSystem.BasisZ), reciprocal, true, true))
                        { node.Neighbors.Add(neighbour.Id.Value); found = true; }
                        else node.GraphUnknown = true;
                    }
                    // A connected end that produced no accepted neighbour also marks the node
                    // unknown.
                    if (!found) node.GraphUnknown = true;
                }
                catch { node.GraphUnknown = true; }
            }
            // Only two-ended straight parts with round ends can become risers; fittings and other
            // parts remain graph nodes only.
            if (connectors.Count == 2 && part.IsAStraight() && connectors.All(c => c.Shape == ConnectorProfileType.Round))
            {
                var a = connectors[0]; var b = connectors[1];
                node.A = P(a.Origin); node.B = P(b.Origin);
                // Verticality is decided from both endpoints and both connector axes.
                node.Vertical = RiserReviewMath.NearVertical(node.A, node.B,
                    P(a.CoordinateSystem.BasisZ), P(b.CoordinateSystem.BasisZ));
                // Unselected vertical parts stay in the graph but receive no envelope, level or
                // wall/floor checks.
                if (node.Vertical && node.Selected)
                {
                    ReadEnvelope(part, node, a.Radius, b.Radius);
                    node.LevelText = LevelText(_doc, part.LevelId);
                    _risers.Add(node);
                    _report.VerticalParts++;
                    _report.EligibleRisers++;
                }
            }
            // Selected vertical parts were counted above; other parts fall into exactly one skip
            // counter.
            if (!node.Selected) _report.SkippedOutsideSelection++;
            else if (!node.Vertical) _report.SkippedNonvertical++;
        }
        catch (Exception ex)
        {
            // Any connector or geometry exception counts the part as unreadable; only selected
            // parts get a coverage row.
            node.GraphUnknown = true;
            _report.UnreadableParts++;
            if (node.Selected) Add(Coverage(node, "Fabrication geometry or connectors could not be read: " + Safe(ex.Message)));
        }
    }

    private void EndParts()
    {
        // The host collector must be released before ReadNextBackground reuses these fields for
        // link collectors.
        DisposeCollector();
        _report.Phase = "background";
        if (_risers.Count == 0) Warn("No eligible near-vertical straight fabrication pipework was found in the chosen scope. This is not an all-clear result.");
    }

    private static bool Physical(Connector c)
    {
        // A connector whose properties throw is treated as non-physical.
        try { return c != null && c.Domain == Domain.DomainPiping && c.ConnectorType == ConnectorType.End; }
        catch { return false; }
    }

    /// <summary>Measures the straight part's outside body radius and adds its known insulation thickness.</summary>
    private void ReadEnvelope(FabricationPart part, PartNode node, double ra, double rb)
    {
        try
        {
            // Both end radii must be positive and agree within 1e-5 ft; otherwise the catch block
            // below falls back to connector size.
            if (!RiserReviewMath.Finite(ra) || !RiserReviewMath.Finite(rb) || ra <= 0 || rb <= 0 || Math.Abs(ra - rb) > 1e-5)
                throw new InvalidOperationException("The two straight-pipe end sizes do not agree.");
            // Insulation is added outside whatever body radius is measured.
            var insulation = part.HasInsulation ? part.InsulationThickness : 0;
            if (!RiserReviewMath.Finite(insulation) || insulation < 0) throw new InvalidOperationException("Insulation thickness is unknown.");
            double radius = 0;
            int points = 0;
            // Unit axis from A to B; ReadBodyRadius measures each vertex's distance perpendicular
            // to this line through A.
            var direction = (node.B - node.A).Unit;
            var options = new Options { ComputeReferences = false, IncludeNonVisibleObjects = false, DetailLevel = ViewDetailLevel.Fine };
            using var geometry = part.get_Geometry(options);
            ReadBodyRadius(geometry, Transform.Identity, node.A, direction, ref radius, ref points, 0);
            // A measured radius below 99% of the connector radius, or no points, means the
            // geometry cannot be trusted as the outside body.
            if (points == 0 || !RiserReviewMath.Finite(radius) || radius < ra * .99)
                throw new InvalidOperationException("The physical outside envelope could not be established from native geometry.");
            // For example, a connector radius of 0.1 ft, a measured body of 0.105 ft and
            // insulation of 0.08 ft give 0.185 ft.
            node.Radius = Math.Max(radius, Math.Max(ra, rb)) + insulation;
            node.PaddedInsulation = insulation > 0;
            // Bounds are padded by clearance converted from inches to feet, so nearby backgrounds
            // become candidates.
            node.Bounds = RiserBounds.ForSegment(node.A, node.B, node.Radius + _settings.ClearanceIn / 12);
        }
        catch (Exception ex)
        {
            // On failure the radius comes from the connectors (0.1 ft when unusable) with a 2 ft
            // pad; EnvelopeError later blocks any pass for this riser.
            node.EnvelopeError = Safe(ex.Message);
            node.Radius = Math.Max(RiserReviewMath.Finite(ra) && ra > 0 ? ra : .1, RiserReviewMath.Finite(rb) && rb > 0 ? rb : .1);
            node.Bounds = RiserBounds.ForSegment(node.A, node.B, node.Radius + 2);
        }
    }

    /// <summary>
    /// Recursively walks body geometry up to depth 4, composing instance transforms, and keeps the
    /// largest perpendicular distance of any vertex from the axis.
    /// </summary>
    private static void ReadBodyRadius(GeometryElement geometry, Transform transform, RiserPoint origin, RiserPoint axis,
        ref double radius, ref int points, int depth)
    {
        if (geometry is null || depth > 4) throw new InvalidOperationException("Fabrication body geometry is unavailable or nested beyond the review limit.");
        foreach (var obj in geometry)
        {
            if (obj is GeometryInstance instance)
            {
                using var child = instance.GetSymbolGeometry();
                // The child transform is the parent's transform multiplied by the instance's, so
                // vertices land in host coordinates.
                ReadBodyRadius(child, transform.Multiply(instance.Transform), origin, axis, ref radius, ref points, depth + 1);
            }
            else if (obj is Solid solid && solid.Volume > 1e-10)
            {
                foreach (Face face in solid.Faces)
                {
                    using var mesh = face.Triangulate();
                    // The point count accumulates across all faces and meshes; the 20,000 cap is
                    // checked before vertices are read.
                    points += mesh.Vertices.Count;
                    if (points > MaxCrossings) throw new InvalidOperationException("Fabrication body exceeds the 20,000-point envelope limit.");
                    foreach (var raw in mesh.Vertices)
                    {
                        var p = P(transform.OfPoint(raw)) - origin;
                        // Subtracting the axial component leaves the radial one: with the axis
                        // along Z, p = (3, 4, 5) gives (3, 4, 0), length 5.
                        radius = Math.Max(radius, (p - axis * p.Dot(axis)).Length);
                    }
                }
            }
            else if (obj is Mesh mesh)
            {
                points += mesh.Vertices.Count;
                if (points > MaxCrossings) throw new InvalidOperationException("Fabrication body exceeds the 20,000-point envelope limit.");
                foreach (var raw in mesh.Vertices)
                {
                    var p = P(transform.OfPoint(raw)) - origin;
                    radius = Math.Max(radius, (p - axis * p.Dot(axis)).Length);
                }
            }
            else if (obj is not Curve && obj is not PolyLine && obj is not Point && obj is not Solid)
                throw new InvalidOperationException("Part of the fabrication body has an unsupported geometry representation.");
        }
    }

    /// <summary>Indexes one bounded linked wall/floor at a time. No masses, solids or geometry layers are opened here.</summary>
    private void ReadNextBackground()
    {
        // The background cap spans all links together; reaching it marks coverage failed and moves
        // straight to graph building.
        if (_report.BackgroundRead >= _settings.MaxBackgroundElements)
        {
            Limit("Linked background collection reached its " + _settings.MaxBackgroundElements + " element limit. Unread backgrounds remain unverified.");
            _backgroundFailed = true;
            DisposeCollector();
            BeginGraph();
            return;
        }
        // Opens the next link's collector lazily; once every link is done, the connections phase
        // starts.
        if (_iterator is null)
        {
            if (_linkCursor >= _links.Count) { BeginGraph(); return; }
            var current = _links[_linkCursor];
            // Wall and Floor are independent model categories in Revit.
            _collector = new FilteredElementCollector(current.Document)
                .WherePasses(new ElementMulticategoryFilter(new[] { BuiltInCategory.OST_Walls, BuiltInCategory.OST_Floors }))
                .WhereElementIsNotElementType();
            // Totals accumulate per link, so BackgroundTotal grows as links are opened.
            _report.BackgroundTotal += _collector.GetElementCount();
            _iterator = _collector.GetElementIterator();
            _iterator.Reset();
        }
        // A finished link disposes its collector and advances the cursor; the next call opens the
        // following link.
        if (!_iterator.MoveNext()) { DisposeCollector(); _linkCursor++; return; }
        // Every element from the category filter counts toward the cap, including ones rejected by
        // the class check below.
        _report.BackgroundRead++;
        var item = _iterator.Current;
        if (item is not Wall && item is not Floor) return;
        var link = _links[_linkCursor];
        try
        {
            // Link-space bounds become an axis-aligned host box; a missing or non-finite box makes
            // this element fail.
            var bounds = WorldBounds(item.get_BoundingBox(null), link.ToHost);
            if (bounds is null) throw new InvalidOperationException("No finite native bounds.");
            var entry = new Background { Id = item.Id.Value, IsWall = item is Wall, Link = link, Bounds = bounds };
            _background.Add(entry);
            _index.Add(bounds, entry);
        }
        catch (Exception ex) { _backgroundFailed = true; Warn("Linked background " + Id(item.Id) + " in " + link.Name + " was not checked: " + Safe(ex.Message)); }
    }

    private void BeginGraph()
    {
        DisposeCollector();
        // Every node, not only risers, takes part in components; sorting by id makes component
        // numbers repeatable.
        _graphNodes = _nodes.Values.OrderBy(x => x.Id).ToList();
        _report.Phase = "connections";
        if (_background.Count == 0) Warn("No usable walls or floors were found in the selected linked backgrounds.");
    }

    /// <summary>Connected components are traversed one part per step.</summary>
    private void BuildNextConnectionComponent()
    {
        // With an empty queue, the next node without a component seeds a new component, in id
        // order.
        if (_graphQueue.Count == 0)
        {
            while (_graphCursor < _graphNodes!.Count && _graphNodes[_graphCursor].Component != null) _graphCursor++;
            // When every node has a component, the geometry phase begins.
            if (_graphCursor >= _graphNodes!.Count) { _report.Phase = "geometry"; return; }
            _buildingComponent = new Component { Number = _components.Count + 1 };
            _components.Add(_buildingComponent);
            var seed = _graphNodes![_graphCursor++];
            // Nodes get their component when enqueued, so none is enqueued twice.
            seed.Component = _buildingComponent;
            _graphQueue.Enqueue(seed);
        }
        var node = _graphQueue.Dequeue();
        var component = _buildingComponent!;
        component.Nodes.Add(node);
        component.Unknown |= node.GraphUnknown;
        // More than two accepted neighbours also marks a branch, even if the part itself is not a
        // branch fitting.
        component.Branch |= node.Branch || node.Neighbors.Count > 2;
        component.Services.Add(node.Service);
        // {5} gives no mismatch, while {5, 7} or any set containing -1 is a mismatch.
        component.ServiceMismatch = component.Services.Count != 1 || component.Services.Contains(-1);
        foreach (var id in node.Neighbors)
        {
            // An edge to a part that was never read (for example past MaxParts) or that does not
            // list this node back makes the component unknown.
            if (!_nodes.TryGetValue(id, out var other) || !other.Neighbors.Contains(node.Id)) { component.Unknown = true; continue; }
            if (other.Component is null) { other.Component = component; _graphQueue.Enqueue(other); }
            else if (!ReferenceEquals(other.Component, component)) component.Unknown = true;
        }
    }

    private void ReadNextGeometry()
    {
        // After the last riser, the alignment phase starts.
        if (_riserCursor >= _risers.Count) { _report.Phase = "alignment"; return; }
        var node = _risers[_riserCursor];
        if (_candidates is null)
        {
            // The index narrows the candidates; exact box overlap confirms them, and ordering by
            // link and element id fixes the examination order.
            _candidates = _index.Query(node.Bounds).Where(b => node.Bounds.Intersects(b.Bounds, 0))
                .OrderBy(b => b.Link.Id).ThenBy(b => b.Id).ToList();
            _candidateCursor = 0;
            // Wall observations are collected per riser, then turned into rows together by
            // CompleteWallRows.
            _wallObservations = new List<WallObservation>();
        }
        if (_candidateCursor < _candidates.Count)
        {
            // One candidate is examined per call; floors record crossings or rows directly, while
            // walls only collect observations.
            var bg = _candidates[_candidateCursor++];
            if (bg.IsWall)
            {
                var observation = ExamineWall(node, bg);
                if (observation != null) _wallObservations.Add(observation);
            }
            else ExamineFloor(node, bg);
        }
        else { CompleteWallRows(node); _riserCursor++; _candidates = null; }
    }

    /// <summary>Measures a simple linked wall's actual finished faces; unsupported wall shapes stay explicit review.</summary>
    private WallObservation? ExamineWall(PartNode node, Background background)
    {
        // The defaults use the riser midpoint, so an observation that fails early still has a
        // location for its row.
        var observation = new WallObservation { Background = background, Anchor = (node.A + node.B) * .5, Z = (node.A.Z + node.B.Z) * .5 };
        try
        {
            var wall = background.Link.Document.GetElement(new ElementId(background.Id)) as Wall
                    ?? throw new InvalidOperationException("Wall no longer exists.");
            // Only straight, basic, unstacked walls with a vertical cross-section are measured;
            // others become an observation carrying an error.
            if (wall.IsStackedWall || wall.IsStackedWallMember || wall.WallType?.Kind != WallKind.Basic
                || wall.Location is not LocationCurve { Curve: Line } || wall.CrossSection != WallCrossSection.Vertical)
                throw new InvalidOperationException("Curved, stacked, curtain, sloped or tapered walls require manual review.");
            var inside = HostObjectUtils.GetSideFaces(wall, ShellLayerType.Interior);
            var outside = HostObjectUtils.GetSideFaces(wall, ShellLayerType.Exterior);
            // Exactly one planar interior face and one planar exterior face must exist to measure
            // thickness between them.
            if (inside.Count != 1 || outside.Count != 1 || wall.GetGeometryObjectFromReference(inside[0]) is not PlanarFace inner
                || wall.GetGeometryObjectFromReference(outside[0]) is not PlanarFace outer)
                throw new InvalidOperationException("The wall does not have one verified planar finished-face pair.");
            var placement = background.Link.ToHost;
            var axis = placement.OfVector(outer.FaceNormal).Normalize();
            var innerAxis = placement.OfVector(inner.FaceNormal).Normalize();
            // In host space the outer normal must be horizontal within 1e-5 and opposite the inner
            // normal, with a dot product of at most -0.99999.
            if (Math.Abs(axis.Z) > 1e-5 || axis.DotProduct(innerAxis) > -.99999)
                throw new InvalidOperationException("Wall faces are not parallel vertical planes in the host project.");
            var innerOrigin = placement.OfPoint(inner.Origin);
            var outerOrigin = placement.OfPoint(outer.Origin);
            // Thickness is the distance between the face origins along the outer normal. For a 0.5
            // ft wall, the allowed disagreement with wall.Width is 0.0005 ft.
            var width = (outerOrigin - innerOrigin).DotProduct(axis);
            if (width <= 1e-6 || Math.Abs(width - wall.Width) > Math.Max(1e-5, wall.Width * .001))
                throw new InvalidOperationException("Finished-face thickness does not agree with the basic wall structure.");
            // The sampled height is where the riser's Z range overlaps the wall's host bounds.
            var z0 = Math.Max(Math.Min(node.A.Z, node.B.Z), background.Bounds.Min.Z);
            var z1 = Math.Min(Math.Max(node.A.Z, node.B.Z), background.Bounds.Max.Z);
            // 0.0052083 ft is 1/16 inch; a shorter overlap means the riser does not meaningfully
            // pass this wall.
            if (z1 - z0 <= .005208333333333333) return null;
            var offsets = new List<double>();
            // Samples at 5%, 25%, 50%, 75% and 95% of the overlap test occupancy along its height.
            foreach (var fraction in new[] { .05, .25, .5, .75, .95 })
            {
                var point = RiserReviewMath.AtElevation(node.A, node.B, z0 + (z1 - z0) * fraction);
                // Each sample is moved into link space because the faces are link-space geometry.
                var linkPoint = background.Link.ToLink.OfPoint(X(point));
                var innerProjection = inner.Project(linkPoint);
                var outerProjection = outer.Project(linkPoint);
                if (innerProjection is null || outerProjection is null || !inner.IsInside(innerProjection.UVPoint) || !outer.IsInside(outerProjection.UVPoint))
                    throw new InvalidOperationException("The riser crosses a wall edge, opening or unequal face extent; finite wall occupancy is uncertain.");
                // Offset is 0 at the inner face and equals the width at the outer face.
                offsets.Add((X(point) - innerOrigin).DotProduct(axis));
            }
            // All samples outside on the same side means the riser is beside the wall, so no
            // observation is kept.
            if (offsets.All(v => v < 0) || offsets.All(v => v > width)) return null;
            double structural0 = 0, structural1 = width, centerline = width * .5;
            // Core-center replaces the finished-face midpoint with the midpoint between the core
            // boundaries.
            if (_settings.CenterReference == "core-center")
            {
                using var structure = wall.WallType!.GetCompoundStructure();
                if (structure is null || structure.IsVerticallyCompound || structure.VariableLayerIndex >= 0)
                    throw new InvalidOperationException("A uniform, fixed wall core could not be verified.");
                var layers = structure.GetLayers();
                int first = structure.GetFirstCoreLayerIndex(), last = structure.GetLastCoreLayerIndex();
                // Layer widths must sum to the measured finished thickness within max(1e-5, 0.1%).
                if (first < 0 || last < first || last >= layers.Count || layers.Any(l => l.Width < 0) || Math.Abs(layers.Sum(l => l.Width) - width) > Math.Max(1e-5, width * .001))
                    throw new InvalidOperationException("Wall core layer boundaries do not agree with actual finished faces.");
                // Layers before the first core are subtracted from the outer face. For layers
                // [0.05, 0.3 core, 0.05] with width 0.4, structural1 = 0.35, structural0 = 0.05
                // and centerline = 0.2.
                structural1 = width - layers.Take(first).Sum(l => l.Width);
                structural0 = width - layers.Take(last + 1).Sum(l => l.Width);
                centerline = (structural0 + structural1) * .5;
            }
            // The observation moves to the midpoint of the overlapped height.
            observation.Normal = P(axis);
            observation.Z = (z0 + z1) * .5;
            observation.Anchor = RiserReviewMath.AtElevation(node.A, node.B, observation.Z);
            // Clearance and tolerance are converted from inches to feet to match the radius and
            // offsets.
            observation.Verdict = RiserReviewMath.Wall(width, offsets, centerline, structural0, structural1,
                node.Radius, _settings.ClearanceIn / 12, _settings.ToleranceIn / 12);
            // A verdict that is invalid or does not occupy the wall becomes an errored
            // observation, not a finding.
            if (!observation.Verdict.Valid || !observation.Verdict.OccupiesWall)
                throw new InvalidOperationException("The centerline is not proven inside both finished faces throughout the sampled height.");
            // Even a valid verdict is downgraded when the envelope was only estimated.
            if (node.EnvelopeError != null)
                throw new InvalidOperationException("Physical pipe/insulation envelope is uncertain: " + node.EnvelopeError);
            // A fitting envelope must be proved as a full cylinder with clearance inside the wall
            // solids; a non-fitting one only needs its axis covered.
            if (!(observation.Verdict.Fits
                    ? ContainedCylinder(wall, background.Link, node, z0, z1, new RiserPoint(0, 0, 0), node.Radius + _settings.ClearanceIn / 12)
                    : ContainedAxis(wall, background.Link, node, z0, z1)))
                throw new InvalidOperationException("Continuous pipe occupancy could not be proved inside the actual wall solids. A wall opening, edge or complex join may interrupt the run.");
            // The shifted cylinder is tested only when a uniform shift exists and the required
            // space fits the available space; this gates CanPreview.
            if (!observation.Verdict.Centered && observation.Verdict.UniformTranslation
                && observation.Verdict.Required <= observation.Verdict.Available + 1e-7)
                observation.TargetContained = ContainedCylinder(wall, background.Link, node, z0, z1,
                    observation.Normal * observation.Verdict.CenterShift, node.Radius + _settings.ClearanceIn / 12);
            return observation;
        }
        catch (Exception ex) { observation.Error = Safe(ex.Message); return observation; }
    }

    private void CompleteWallRows(PartNode node)
    {
        // No wall observation yields one coverage row; the text depends on whether the envelope
        // failed.
        if (_wallObservations.Count == 0)
        {
            Add(Coverage(node, node.EnvelopeError != null
                ? "Pipe envelope is uncertain: " + node.EnvelopeError
                : "No in-wall placement was established in the selected linked walls. This may be an exposed riser, an opening, or an unmodeled background; no wall-centering pass is claimed."));
            return;
        }
        // Overlap with several walls or wall regions makes every row for this riser uncertain.
        bool multiple = _wallObservations.Count > 1;
        foreach (var observation in _wallObservations)
        {
            // Add may have hit MaxRows and called Finish; no more rows are written after that.
            if (_report.Complete) return;
            var verdict = observation.Verdict;
            // A misfit that includes insulation is uncertain, because insulation may already be
            // part of the measured body.
            bool insulatedFit = verdict != null && !verdict.Fits && node.PaddedInsulation;
            bool uncertain = multiple || observation.Error != null || verdict is null || _backgroundFailed || _report.Limited || insulatedFit;
            // Status order: uncertain first, then insufficient-space, then centered or off-center.
            var row = Base(node, "wall", uncertain ? "uncertain" : !verdict!.Fits ? "insufficient-space" : verdict.Centered ? "centered" : "off-center");
            row.SourceLinkId = Id(observation.Background.Link.Id);
            row.SourceLinkName = observation.Background.Link.Name;
            row.WallId = Id(observation.Background.Id);
            row.AnchorFeet = observation.Anchor.Array;
            row.ElevationFeet = observation.Z;
            // Verdict values in feet are reported in inches; a null verdict leaves them null.
            row.OffsetIn = verdict?.Offset * 12;
            row.AvailableIn = verdict?.Available * 12;
            row.RequiredIn = verdict?.Required * 12;
            row.RadiusFeet = node.EnvelopeError is null ? node.Radius : null;
            // Centered maps to info, insufficient-space to high, and everything else to review.
            row.Severity = row.Status == "centered" ? "info" : row.Status == "insufficient-space" ? "high" : "review";
            row.Reason = multiple ? "More than one wall or wall region overlaps this riser. Choose the intended wall before considering a correction."
                : observation.Error ?? (_backgroundFailed || _report.Limited ? "The background or collection is incomplete; this result cannot be certified." :
                    !verdict!.Fits ? "The conservative pipe/insulation envelope exceeds the available space at its current position. Verify the actual part envelope and insulation before treating this as a physical interference." :
                    verdict.Centered ? "The sampled physical pipe envelope fits and the centerline is within the chosen center tolerance." : "The pipe is within the wall, but its centerline exceeds the selected center tolerance.");
            if (node.PaddedInsulation) row.Reason += " Clearance uses the native body envelope plus known insulation thickness, conservatively including insulation again if the database already draws it in the body.";
            // A preview needs a certain, off-center, uniformly translatable result whose shifted
            // cylinder was proved inside the wall.
            if (!uncertain && !verdict!.Centered && verdict.UniformTranslation && verdict.Required <= verdict.Available + 1e-7 && observation.TargetContained)
            {
                // The translation runs along the wall normal by CenterShift feet; only its X and Y
                // parts are shown in inches.
                row.TranslationFeet = (observation.Normal * verdict.CenterShift).Array;
                row.OffsetXIn = row.TranslationFeet[0] * 12;
                row.OffsetYIn = row.TranslationFeet[1] * 12;
                row.CanPreview = true;
                row.Reason += " Preview shows a measured center target only; connected branches, fittings and other clashes require review before any movement.";
            }
            Add(row);
        }
    }

    /// <summary>
    /// Builds a cylinder in link space along the riser between low and high, inset 0.0001 ft and
    /// optionally translated. It then subtracts each wall solid in turn; the pipe is contained once
    /// the remaining volume vanishes.
    /// </summary>
    private static bool ContainedCylinder(Wall wall, LinkScope link, PartNode node, double low, double high, RiserPoint translation, double radius)
    {
        // A span of 0.002 ft or less, or a non-positive radius, is never proved.
        if (high - low <= .002 || radius <= 0) return false;
        var a = link.ToLink.OfPoint(X(RiserReviewMath.AtElevation(node.A, node.B, low + .0001) + translation));
        var b = link.ToLink.OfPoint(X(RiserReviewMath.AtElevation(node.A, node.B, high - .0001) + translation));
        var axis = (b - a).Normalize();
        var u = axis.CrossProduct(XYZ.BasisX).Normalize();
        var v = axis.CrossProduct(u).Normalize();
        // Two half arcs make the closed circular profile that is extruded along the axis.
        using var arc0 = Arc.Create(a, radius, 0, Math.PI, u, v);
        using var arc1 = Arc.Create(a, radius, Math.PI, Math.PI * 2, u, v);
        using var loop = new CurveLoop();
        loop.Append(arc0); loop.Append(arc1);
        var pipe = GeometryCreationUtilities.CreateExtrusionGeometry(new List<CurveLoop> { loop }, axis, a.DistanceTo(b));
        try
        {
            var original = pipe.Volume;
            int solidCount = 0;
            using var geometry = wall.get_Geometry(new Options { DetailLevel = ViewDetailLevel.Fine, ComputeReferences = false });
            if (geometry is null) return false;
            foreach (var obj in geometry)
            {
                // Instance or mesh geometry cannot be subtracted exactly, so containment is not
                // proved.
                if (obj is GeometryInstance || obj is Mesh) return false;
                if (obj is not Solid solid || solid.Volume <= 1e-10) continue;
                // More than 16 solids, or a solid with over 256 faces, stops the proof.
                if (++solidCount > 16 || solid.Faces.Size > 256) return false;
                var exact = BooleanOperationsUtils.ExecuteBooleanOperation(pipe, solid, BooleanOperationsType.Difference);
                // Each difference replaces the pipe solid; the previous one is disposed here and
                // the last one in finally.
                pipe.Dispose();
                pipe = exact;
                if (pipe is null) return false;
                // The remainder threshold is min(1e-8, original × 1e-6); for a 1 ft³ pipe this is
                // 1e-8 ft³.
                if (pipe.Volume <= Math.Min(1e-8, original * 1e-6)) return true;
            }
            return false;
        }
        finally { pipe?.Dispose(); }
    }

    /// <summary>
    /// Proves that the axis alone lies in wall material: intersects it with the wall solids,
    /// converts the hits into intervals along the axis, and asks IntervalsCover whether they span
    /// the full length.
    /// </summary>
    private static bool ContainedAxis(Wall wall, LinkScope link, PartNode node, double low, double high)
    {
        if (high - low <= .002) return false;
        var a = link.ToLink.OfPoint(X(RiserReviewMath.AtElevation(node.A, node.B, low + .0001)));
        var b = link.ToLink.OfPoint(X(RiserReviewMath.AtElevation(node.A, node.B, high - .0001)));
        var direction = (b - a).Normalize();
        double length = a.DistanceTo(b);
        using var axis = Line.CreateBound(a, b);
        using var geometry = wall.get_Geometry(new Options { DetailLevel = ViewDetailLevel.Fine, ComputeReferences = false });
        var segments = new List<Tuple<XYZ, XYZ>>();
        int solids = 0;
        IntersectFloor(geometry, Transform.Identity, axis, segments, ref solids, 0);
        // Each segment becomes a [start, end] distance from a along the axis, ordered by start.
        var intervals = segments.Select(s => new[] { (s.Item1 - a).DotProduct(direction), (s.Item2 - a).DotProduct(direction) })
            .Select(s => new[] { Math.Min(s[0], s[1]), Math.Max(s[0], s[1]) }).OrderBy(s => s[0]).ToList();
        return RiserReviewMath.IntervalsCover(length, intervals);
    }

    /// <summary>Uses actual linked floor solids at the exact pipe axis; bounds alone are never treated as slab geometry.</summary>
    private void ExamineFloor(PartNode node, Background background)
    {
        try
        {
            var floor = background.Link.Document.GetElement(new ElementId(background.Id)) as Floor ?? throw new InvalidOperationException("Floor no longer exists.");
            // The host→link transform maps the riser endpoints directly into floor-local coordinates.
            var local0 = background.Link.ToLink.OfPoint(X(node.A));
            var local1 = background.Link.ToLink.OfPoint(X(node.B));
            // The whole part axis is intersected, not only the overlap with the floor's bounds.
            using var axis = Line.CreateBound(local0, local1);
            using var geometry = floor.get_Geometry(new Options { DetailLevel = ViewDetailLevel.Fine, ComputeReferences = false });
            var segments = new List<Tuple<XYZ, XYZ>>();
            int solids = 0;
            IntersectFloor(geometry, Transform.Identity, axis, segments, ref solids, 0);
            // Unreadable solids, no intersection and split intersections each fail, because none
            // proves a single slab crossing.
            if (solids == 0) throw new InvalidOperationException("Floor solid geometry could not be read.");
            if (segments.Count == 0) throw new InvalidOperationException("No floor-material intersection exists at the pipe axis. A floor opening or irregular slab extent cannot establish a crossing from its bounding box alone.");
            if (segments.Count != 1) throw new InvalidOperationException("The floor has multiple separated intersections with this riser.");
            var h0 = P(background.Link.ToHost.OfPoint(segments[0].Item1));
            var h1 = P(background.Link.ToHost.OfPoint(segments[0].Item2));
            double topZ = Math.Min(h0.Z, h1.Z), bottomZ = Math.Max(h0.Z, h1.Z);
            // The slab segment must lie more than 1/16 inch inside both pipe ends; otherwise the
            // pipe stops in or at the slab.
            if (topZ <= Math.Min(node.A.Z, node.B.Z) + .005208333333333333 || bottomZ >= Math.Max(node.A.Z, node.B.Z) - .005208333333333333)
                throw new InvalidOperationException("The pipe ends at or inside the floor; a complete physical slab crossing is not established.");
            // Beyond 20,000 crossings further ones are dropped, and the scan is marked limited.
            if (_crossings.Count >= MaxCrossings) Limit("Floor crossing limit reached; further associations are omitted.");
            else
            {
                var crossing = new FloorCrossing { Background = background, Part = node, Point = (h0 + h1) * .5 };
                // The crossing is stored on the part's component, which the connections phase
                // assigned to every node.
                _crossings.Add(crossing); node.Component!.Crossings.Add(crossing);
            }
        }
        catch (Exception ex)
        {
            // A failed floor makes every alignment row of this component uncertain.
            node.Component!.FloorUnknown = true;
            var row = Base(node, "floor", "uncertain"); row.SourceLinkId = Id(background.Link.Id); row.SourceLinkName = background.Link.Name; row.FloorId = Id(background.Id);
            row.Reason = "Floor crossing could not be verified: " + Safe(ex.Message); row.Severity = "review"; Add(row);
        }
    }

    /// <summary>
    /// Recursively intersects a curve with solids up to depth 4. The curve is mapped into each
    /// instance's local space, and the resulting segments are mapped back. This serves both floors
    /// and the wall axis test.
    /// </summary>
    private static void IntersectFloor(GeometryElement geometry, Transform transform, Curve curve, List<Tuple<XYZ, XYZ>> segments,
        ref int solids, int depth)
    {
        if (geometry is null || depth > 4) throw new InvalidOperationException("Floor geometry is unavailable or exceeds the nesting limit.");
        foreach (var obj in geometry)
        {
            if (obj is GeometryInstance instance) { using var child = instance.GetSymbolGeometry(); IntersectFloor(child, transform.Multiply(instance.Transform), curve, segments, ref solids, depth + 1); continue; }
            if (obj is not Solid solid || solid.Volume <= 1e-10) continue;
            // The 64-solid cap counts across all nesting levels of one element.
            if (++solids > 64) throw new InvalidOperationException("Floor geometry exceeds the 64-solid review limit.");
            // The inverse transform takes the curve from the parent space into this instance's
            // symbol space.
            using var localAxis = curve.CreateTransformed(transform.Inverse);
            using var options = new SolidCurveIntersectionOptions { ResultType = SolidCurveIntersectionMode.CurveSegmentsInside };
            using var result = solid.IntersectWithCurve(localAxis, options);
            for (int i = 0; i < result.SegmentCount; i++)
            {
                using var segment = result.GetCurveSegment(i);
                segments.Add(Tuple.Create(transform.OfPoint(segment.GetEndPoint(0)), transform.OfPoint(segment.GetEndPoint(1))));
            }
        }
    }

    /// <summary>
    /// Processes one component setup or one adjacent crossing pair per call. The first call for a
    /// component sorts its crossings and marks vertically crowded ones; each later call emits one
    /// alignment row.
    /// </summary>
    private void CompareNextComponent()
    {
        if (_alignmentCrossings is null)
        {
            if (_componentCursor >= _components.Count) { Finish(); return; }
            var component = _components[_componentCursor++];
            // Only selected vertical parts matter; a component without any is skipped, and the
            // next call moves on.
            var nodes = component.Nodes.Where(n => n.Vertical && n.Selected).ToList();
            if (nodes.Count == 0) return;
            // Ordering by elevation, then part id, makes adjacent pairs consecutive floors up the
            // riser.
            var crossings = component.Crossings.OrderBy(c => c.Point.Z).ThenBy(c => c.Part.Id).ToList();
            // Fewer than two crossings gives one uncertain row listing at most 64 part ids.
            if (crossings.Count < 2)
            {
                var row = Base(nodes[0], "floor", "uncertain");
                row.HostElementIds = nodes.Take(64).Select(n => Id(n.Id)).ToList();
                row.Severity = "review"; row.Reason = "Fewer than two complete floor-material crossings were established on this connected riser. Openings, split pipe pieces, unselected riser parts and missing floor geometry require manual floor-to-floor review.";
                if (nodes.Count > 64) row.Reason += " Selection is limited to the first 64 riser items in this large connected component.";
                Add(row); return;
            }
            _alignmentComponent = component;
            _alignmentCrossings = crossings;
            _alignmentCompeting = new bool[crossings.Count];
            _alignmentCursor = 1;
            // Crossings less than 0.25 ft apart vertically both become competing. For Z values
            // 10.0, 10.1 and 20.0, indices 0 and 1 are competing.
            for (int i = 1; i < crossings.Count; i++)
                if (Math.Abs(crossings[i].Point.Z - crossings[i - 1].Point.Z) < 0.25) { _alignmentCompeting[i] = true; _alignmentCompeting[i - 1] = true; }
        }
        var current = _alignmentComponent!;
        var currentCrossings = _alignmentCrossings!;
        // Component-level uncertainty applies to every pair in this component.
        bool networkUncertain = current.Unknown || current.Branch || current.ServiceMismatch || current.FloorUnknown || _backgroundFailed || _report.Limited;
        if (_alignmentCursor < currentCrossings.Count)
        {
            // Each call compares crossing index-1 (lower) with index (upper).
            int index = _alignmentCursor++;
            var lower = currentCrossings[index - 1];
            var upper = currentCrossings[index];
            // The same floor element crossed twice does not identify two different floors.
            bool sameFloor = lower.Background.Link.Id == upper.Background.Link.Id && lower.Background.Id == upper.Background.Id;
            bool competing = _alignmentCompeting![index - 1] || _alignmentCompeting[index];
            double verticalGap = upper.Point.Z - lower.Point.Z;
            var delta = upper.Point - lower.Point;
            // Offset is horizontal only, from the X and Y differences of the two slab-segment
            // midpoints.
            double length = Math.Sqrt(delta.X * delta.X + delta.Y * delta.Y);
            // Radii differing by more than 1/16 inch make the pair uncertain.
            bool envelopeUncertain = Math.Abs(lower.Part.Radius - upper.Part.Radius) > .005208333333333333 || lower.Part.EnvelopeError != null || upper.Part.EnvelopeError != null;
            bool uncertain = networkUncertain || sameFloor || competing || verticalGap < 1 || envelopeUncertain;
            // For example, delta (0.01, 0.02) ft gives a length of 0.02236 ft, or 0.268 in; with a
            // 0.25 in tolerance the pair is "offset".
            var row = Base(upper.Part, "floor", uncertain ? "uncertain" : length * 12 <= _settings.ToleranceIn ? "aligned" : "offset");
            // Both crossings can lie on the same part, so duplicate ids are removed.
            row.HostElementIds = new[] { Id(lower.Part.Id), Id(upper.Part.Id) }.Distinct().ToList();
            row.PrimaryElementId = Id(upper.Part.Id);
            row.SourceLinkId = Id(upper.Background.Link.Id); row.SourceLinkName = upper.Background.Link.Name;
            row.LowerFloorId = Id(lower.Background.Id); row.UpperFloorId = Id(upper.Background.Id); row.FloorId = row.UpperFloorId;
            row.LowerLinkId = Id(lower.Background.Link.Id); row.UpperLinkId = row.SourceLinkId;
            row.LowerElevationFeet = lower.Point.Z; row.UpperElevationFeet = upper.Point.Z; row.ElevationFeet = upper.Point.Z;
            row.OffsetIn = length * 12; row.OffsetXIn = delta.X * 12; row.OffsetYIn = delta.Y * 12; row.AnchorFeet = upper.Point.Array;
            row.LevelText = "Crossing elevations " + lower.Point.Z.ToString("0.###", CultureInfo.InvariantCulture) + " → " + upper.Point.Z.ToString("0.###", CultureInfo.InvariantCulture) + " ft (host coordinates)";
            row.Severity = row.Status == "aligned" ? "info" : "review";
            row.Reason = uncertain
                ? "Riser association is uncertain: " + (current.Branch ? "physical branches are present; " : "") +
                  (current.Unknown ? "some physical joints are unreadable or leave fabrication pipework; " : "") +
                  (current.ServiceMismatch ? "connected fabrication services differ; " : "") +
                  (sameFloor || competing || verticalGap < 1 ? "crossings do not uniquely identify different floor bands; " : "") +
                  (current.FloorUnknown ? "some intervening floor crossings could not be verified; " : "") +
                  (envelopeUncertain ? "pipe sizes/envelopes differ or are unknown; " : "") +
                  (_backgroundFailed || _report.Limited ? "scan coverage is incomplete; " : "") + "no alignment pass is claimed."
                : row.Status == "aligned" ? "Actual floor-solid crossings on a physically connected, unbranched fabrication run align within tolerance."
                : "The connected run shifts between actual floor crossings. This may be an intentional fitting offset; review the connecting fittings and design before treating it as an error.";
            Add(row);
        }
        // When every pair is emitted, the state resets so the next call takes the next component.
        if (_alignmentCursor >= currentCrossings.Count) { _alignmentCrossings = null; _alignmentComponent = null; _alignmentCompeting = null; }
    }

    /// <summary>
    /// Default row for a part; anchor, elevation and radius are filled only for vertical parts, and
    /// the radius only when the envelope was measured.
    /// </summary>
    private RiserReviewRow Base(PartNode node, string kind, string status) => new()
    {
        Kind = kind,
        Status = status,
        PrimaryElementId = Id(node.Id),
        HostElementIds = new List<string> { Id(node.Id) },
        LevelText = node.LevelText,
        AnchorFeet = node.Vertical ? ((node.A + node.B) * .5).Array : null,
        ElevationFeet = node.Vertical ? (node.A.Z + node.B.Z) * .5 : null,
        RadiusFeet = node.EnvelopeError is null && node.Vertical ? node.Radius : null
    };

    private RiserReviewRow Coverage(PartNode node, string reason)
    {
        var row = Base(node, "coverage", "uncertain"); row.Reason = reason; row.Severity = "review"; return row;
    }

    /// <summary>
    /// At MaxRows the row is dropped, the scan is marked limited, and Finish ends the review at
    /// once.
    /// </summary>
    private void Add(RiserReviewRow row)
    {
        if (_report.Rows.Count >= _settings.MaxRows)
        { Limit("Result limit reached; additional findings are omitted. This is an incomplete review."); Finish(); return; }
        row.Id = _report.ScanId + ":" + (++_rowNumber).ToString(CultureInfo.InvariantCulture);
        _report.Rows.Add(row);
    }
    /// <summary>
    /// Warnings are kept unique and capped at 100.
    /// </summary>
    private void Warn(string text) { if (_report.Warnings.Count < 100 && !_report.Warnings.Contains(text)) _report.Warnings.Add(text); }
    private void Limit(string text) { _report.Limited = true; Warn(text); }
    /// <summary>
    /// Ends the scan; with limited or failed coverage, every preview is disabled and aligned or
    /// centered passes become uncertain.
    /// </summary>
    private void Finish()
    {
        if (_report.UnreadableParts > 0) Warn(_report.UnreadableParts + " fabrication item(s) had unreadable connectors or geometry.");
        if (_report.Limited || _backgroundFailed) foreach (var row in _report.Rows)
        {
            row.CanPreview = false;
            if (row.Status is "aligned" or "centered") { row.Status = "uncertain"; row.Severity = "review"; row.Reason += " Collection coverage was incomplete; this is not a verified pass."; }
        }
        _report.Complete = true; _report.Phase = "complete"; DisposeCollector();
    }
    /// <summary>
    /// Stale ends the scan like Cancel but with phase "stale".
    /// </summary>
    private void StopStale(string reason)
    {
        _report.Cancelled = true; _report.Phase = "stale"; Warn(reason);
        foreach (var row in _report.Rows) row.CanPreview = false;
        DisposeCollector();
    }
    /// <summary>
    /// The fields are nulled, so repeated calls do nothing after the first.
    /// </summary>
    private void DisposeCollector() { _iterator?.Dispose(); _iterator = null; _collector?.Dispose(); _collector = null; }
    /// <summary>
    /// Repeated Dispose calls are ignored; later Step calls throw.
    /// </summary>
    public void Dispose() { if (_disposed) return; DisposeCollector(); _disposed = true; }

    private static string? Id(ElementId? id) => id is null ? null : id.Value.ToString(CultureInfo.InvariantCulture);
    private static string Id(long id) => id.ToString(CultureInfo.InvariantCulture);
    private static RiserPoint P(XYZ p) => new(p.X, p.Y, p.Z);
    private static bool SameDocument(Document a, Document b) =>
        a is not null && b is not null && a.IsValidObject && b.IsValidObject && (ReferenceEquals(a, b) || a.Equals(b));
    private static XYZ X(RiserPoint p) => new(p.X, p.Y, p.Z);
    /// <summary>
    /// Blank messages get a fixed text; longer ones are cut to 250 characters.
    /// </summary>
    private static string Safe(string? s) => string.IsNullOrWhiteSpace(s) ? "Native geometry is unavailable." : s.Length > 250 ? s[..250] : s;
    /// <summary>
    /// Uses the level's name and project elevation in feet, or a fixed text when there is no level.
    /// </summary>
    private static string LevelText(Document doc, ElementId? id)
    {
        var level = id is not null && id != ElementId.InvalidElementId ? doc.GetElement(id) as Level : null;
        return level is null ? "No assigned host level" : level.Name + " (" + level.ProjectElevation.ToString("0.###", CultureInfo.InvariantCulture) + " ft host elevation)";
    }
    /// <summary>
    /// Requires finite vectors, unit-length bases and pairwise-orthogonal bases, each within 1e-8.
    /// </summary>
    private static bool Rigid(Transform t) =>
        t is not null && P(t.Origin).Finite && P(t.BasisX).Finite && P(t.BasisY).Finite && P(t.BasisZ).Finite &&
        Math.Abs(t.BasisX.GetLength() - 1) < 1e-8 && Math.Abs(t.BasisY.GetLength() - 1) < 1e-8 && Math.Abs(t.BasisZ.GetLength() - 1) < 1e-8 &&
        Math.Abs(t.BasisX.DotProduct(t.BasisY)) < 1e-8 && Math.Abs(t.BasisY.DotProduct(t.BasisZ)) < 1e-8 && Math.Abs(t.BasisZ.DotProduct(t.BasisX)) < 1e-8;
    /// <summary>
    /// Compares origin and each basis vector by distance within 1e-8.
    /// </summary>
    private static bool SameTransform(Transform a, Transform b) =>
        a is not null && b is not null && a.Origin.DistanceTo(b.Origin) < 1e-8 && a.BasisX.DistanceTo(b.BasisX) < 1e-8 &&
        a.BasisY.DistanceTo(b.BasisY) < 1e-8 && a.BasisZ.DistanceTo(b.BasisZ) < 1e-8;
    /// <summary>
    /// Maps the eight box corners through the box's own transform and the link placement, then
    /// takes their axis-aligned hull. A box rotated 45° in the link grows in host space.
    /// </summary>
    private static RiserBounds? WorldBounds(BoundingBoxXYZ? box, Transform transform)
    {
        if (box is not { Enabled: true }) return null;
        var corners = new List<RiserPoint>();
        foreach (double x in new[] { box.Min.X, box.Max.X })
            foreach (double y in new[] { box.Min.Y, box.Max.Y })
                foreach (double z in new[] { box.Min.Z, box.Max.Z })
                    corners.Add(P(transform.OfPoint(box.Transform.OfPoint(new XYZ(x, y, z)))));
        if (corners.Any(p => !p.Finite)) return null;
        return new RiserBounds { Min = new RiserPoint(corners.Min(p => p.X), corners.Min(p => p.Y), corners.Min(p => p.Z)), Max = new RiserPoint(corners.Max(p => p.X), corners.Max(p => p.Y), corners.Max(p => p.Z)) };
    }

    /// <summary>
    /// Graph node for one host part; A and B are connector origins in host feet, and Bounds is set
    /// only for parts that became risers.
    /// </summary>
    private sealed class PartNode
    {
        public long Id;
        public int Service;
        public string? Label, LevelText, EnvelopeError;
        public bool Selected, Vertical, GraphUnknown, Branch, PaddedInsulation;
        public HashSet<long> Neighbors = new();
        public RiserPoint A, B;
        public double Radius;
        public RiserBounds Bounds = null!;
        public Component? Component;
    }
    /// <summary>
    /// Connected set of parts with flags gathered while traversing it and the floor crossings found
    /// on its risers.
    /// </summary>
    private sealed class Component
    {
        public int Number;
        public bool Unknown, Branch, ServiceMismatch, FloorUnknown;
        public HashSet<int> Services = new();
        public List<PartNode> Nodes = new();
        public List<FloorCrossing> Crossings = new();
    }
    /// <summary>
    /// Placement of one checked link; ToLink is the inverse of ToHost.
    /// </summary>
    private sealed class LinkScope
    {
        public long Id;
        public string Name = "";
        public Document Document = null!;
        public Transform ToHost = null!, ToLink = null!;
    }
    /// <summary>
    /// Linked wall or floor with its host-space bounds, as stored in the spatial index.
    /// </summary>
    private sealed class Background
    {
        public long Id;
        public bool IsWall;
        public LinkScope Link = null!;
        public RiserBounds Bounds = null!;
    }
    /// <summary>
    /// Result of one riser-wall test; Error set means the row will be uncertain.
    /// </summary>
    private sealed class WallObservation
    {
        public Background Background = null!;
        public string? Error;
        public RiserWallVerdict? Verdict;
        public RiserPoint Normal, Anchor;
        public double Z;
        public bool TargetContained;
    }
    /// <summary>
    /// Point is the midpoint of the slab intersection segment in host coordinates.
    /// </summary>
    private sealed class FloorCrossing
    {
        public Background Background = null!;
        public PartNode Part = null!;
        public RiserPoint Point;
    }
}
