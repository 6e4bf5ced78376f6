/*
 * Creates Revit dimensions that tie selected parts to grid or column datums in the current view,
 * and can also drop layout-point family instances on those parts. All placement math runs in a 2D
 * frame built from the view's right and up directions, flattened onto the XY plane;
 * ToViewX/ToViewY map world points into it and FromView maps back. CreateFabricationDimensions
 * resets the per-run fields, resolves targets and datums, groups parts by nearest datum, and hands
 * each group to a continuous or baseline builder for view X, view Y or both. Helper curves and
 * layout points made along the way are recorded so a run that yields no dimensions can delete
 * them, while a successful run hides them in the view. Every document edit assumes the caller
 * already has a transaction open.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Structure;
using Autodesk.Revit.Exceptions;
using FentaRel.Helpers;
using FentaRel.Models;

namespace FentaRel.Services
{
    /// <summary>
    /// Automatic dimensioning of selected parts against Grids / Column gridlines.
    /// 
    /// Generalized so it can dimension ANY part type (plates, round bar, tubes,
    /// channels, members, SHS, elbows, pipes, …) against grids and columns, in
    /// X / Y / Plan, supporting both continuous (dimension string) and baseline
    /// (spot) modes.
    /// 
    /// Strategy (fully general – no part-specific assumptions):
    ///   1. Reference resolution:
    ///        • Grid              → its centerline Line (both ends are "faces")
    ///        • Column family     → "CenterFront"/"CenterBack"/"CenterLeftRight"
    ///                              marker reference planes; fallback to wall /
    ///                              structural-column bounding-box sides
    ///        • Any other element → pick.Element.GetReferences(face) just like the
    ///                              FentaRel helper classes do
    ///   2. Direction is handled as an arbitrary view-plane frame (X = right, Y = up)
    ///      instead of hard-coding the global X; base lines are made for vertical
    ///      datums in X and horizontal datums in Y.
    ///   3. Only parts past the datum are dimensioned, and the dimension line is
    ///      placed just below the cluster in the same frame it's measured in.
    /// </summary>
    public partial class DimensionService
    {
        private readonly Document _doc;
        private readonly View _view;

        // Search radius when snapping selected parts onto gridlines.
        private const double SearchRadius = 40.0;

        /// <summary>
        /// About 0.0104 ft. It is the threshold below which a span or an offset from the datum
        /// counts as zero length, and the floor for the cluster tolerance.
        /// </summary>
        private const double MinDimLength = 0.125 / 12.0;   // 1/8 inch

        // Comments tag on helper curves so leftover scaffolding can be found and purged.
        private const string HelperCommentsTag = "FentaRel|DimHelper";
        private const string LayoutPointCommentsTag = "FentaRel|DimPoint";
        private double? _viewCutZCache;
        private bool _viewCutZResolved;
        // Subcategory name for FentaRel helper geometry.
        private const string HelperSubcategoryName = "FentaRel Helpers";
        // ── Optional scaffolding subcategory ─────────────────────────
        private Autodesk.Revit.DB.GraphicsStyle _helperLineStyle;
        /// <summary>
        /// Reset to null at the start of each CreateFabricationDimensions run, so a plane from an
        /// earlier run is not reused.
        /// </summary>
        private Autodesk.Revit.DB.SketchPlane _helperSketchPlane;
        private bool _useLayoutPoints;
        // ── "Existing" accounting ──────────────────────────────────────
        private int _saidByExisting;
        private RunLeg _legInWork;
        private List<(XYZ Along, List<double> Coords, XYZ Min)> _existingTicks;
        private const double RunLineTolerance = MinDimLength;

        // ── Modern spacing helpers ──
        private double BaselineRowSpacingFt => PaperInToModelFt(0.375); // 3/8 inch row height
        /// <summary>
        /// Converts a paper distance to model feet through the view scale. A null view falls back
        /// to 96 and the scale is clamped to at least 1. For example, 0.375 in at scale 48 is 0.375
        /// / 12 * 48 = 1.5 ft.
        /// </summary>
        private double PaperInToModelFt(double paperInches)
        {
            int scale = Math.Max(1, _view?.Scale ?? 96);
            return paperInches / 12.0 * scale;
        }
        /// <summary>
        /// Moves a dimension-line offset away from offsets already used, then records it. Each
        /// clash shifts v to just below the clashing value and rescans, for at most 64 passes. At
        /// scale 48 the step is 1.4 ft, so with used = [10] an input of 9.5 becomes 8.6, which is
        /// added and returned.
        /// </summary>
        private double NudgeClear(double v, List<double> used)
        {
            double step = PaperInToModelFt(0.35);
            bool again = true;
            int g = 0;
            while (again && g++ < 64)
            {
                again = false;
                foreach (double u in used)
                    if (Math.Abs(v - u) < step) { v = u - step; again = true; }
            }
            used.Add(v);
            return v;
        }
        /// <summary>
        /// Offsets taken by earlier dimension lines in this run, cleared at each run start. This
        /// list holds view-Y offsets for X dimensions and the next holds view-X offsets for Y
        /// dimensions.
        /// </summary>
        private readonly List<double> _usedDimLineVY = new List<double>();
        private readonly List<double> _usedDimLineVX = new List<double>();

        private XYZ _viewRight = XYZ.BasisX;
        private XYZ _viewUp = XYZ.BasisY;
        /// <summary>
        /// Replaced on every run by the larger of the settings value and MinDimLength. It is the
        /// bucket width used by baseline clustering.
        /// </summary>
        private double _clusterTolerance = 0.5;

        /// <summary>
        /// A fresh instance is assigned at the start of each CreateFabricationDimensions call, so
        /// it only ever describes the latest run.
        /// </summary>
        public DimensionDiagnostics LastDiagnostics { get; private set; } = new DimensionDiagnostics();

        // ── Per-run caches ──
        // A Reference to an element's face must be obtained from the document
        // once per (element, direction) pair and then reused for every dimension
        // we created against that element – this preserves the stable-reference
        // properties needed for the dimension to stay pinned.
        private readonly Dictionary<(long, DimDirection), Reference> _helperRefCache
            = new Dictionary<(long, DimDirection), Reference>();
        // Every ElementId we create this run, so a throw or zero-dim can delete the lot.
        private readonly List<ElementId> _createdHelperIds = new();
        /// <summary>
        /// A non-empty list is what allows the colour override to run after the passes.
        /// </summary>
        private readonly List<ElementId> _createdDimensionIds = new();
        // Layout points placed on the parts during this run.
        private readonly Dictionary<long, FamilyInstance> _layoutPointCache = new Dictionary<long, FamilyInstance>();
        /// <summary>
        /// Its count is the return value of PlaceLayoutPointsOnly. When a dimension run creates
        /// nothing, these ids are deleted.
        /// </summary>
        private readonly List<ElementId> _layoutPointIds = new List<ElementId>();
        private readonly Dictionary<PhysicalAnchor, PartLine> _anchorLines
          = new Dictionary<PhysicalAnchor, PartLine>();
        private readonly Dictionary<long, List<AnchorGeometry>> _rodGeometry
          = new Dictionary<long, List<AnchorGeometry>>();

        /// <summary>
        /// The frame is captured here so the coordinate helpers work right away.
        /// CreateFabricationDimensions captures it again before placing anything.
        /// </summary>
        public DimensionService(Document doc, View view)
        {
            _doc = doc;
            _view = view;
            CaptureViewFrame();
        }

        /// <summary>
        /// Both directions are flattened to XY and normalised. A failed read or a null view falls
        /// back to world X/Y. A zero-length up vector is replaced by right rotated 90°
        /// anticlockwise, which keeps the frame orthonormal so FromView inverts ToViewX/ToViewY.
        /// </summary>
        private void CaptureViewFrame()
        {
            // View "up" is the direction of increasing screen Y. "Right" is the
            // direction of increasing screen X. Every "which side of the datum"
            // and "where do the dim lines go" calculation is expressed in this frame.
            XYZ rightRaw; try { rightRaw = _view?.RightDirection ?? XYZ.BasisX; } catch { rightRaw = XYZ.BasisX; }
            XYZ upRaw;    try { upRaw    = _view?.UpDirection    ?? XYZ.BasisY; } catch { upRaw    = XYZ.BasisY; }
            var right = new XYZ(rightRaw.X, rightRaw.Y, 0);
            var up    = new XYZ(upRaw.X,    upRaw.Y,    0);
            _viewRight = right.IsZeroLength() ? XYZ.BasisX : right.Normalize();
            _viewUp    = up.IsZeroLength()    ? new XYZ(-_viewRight.Y, _viewRight.X, 0) : up.Normalize();
        }

        /// <summary>
        /// Dot product with the flattened frame axes, so Z is ignored. FromView passes Z through
        /// unchanged.
        /// </summary>
        private double ToViewX(XYZ p)   => p.X * _viewRight.X + p.Y * _viewRight.Y;
        private double ToViewY(XYZ p)   => p.X * _viewUp.X    + p.Y * _viewUp.Y;
        private XYZ   FromView(double vx, double vy, double z) =>
            new XYZ(vx * _viewRight.X + vy * _viewUp.X,
                    vx * _viewRight.Y + vy * _viewUp.Y,
                    z);

        /// <summary>
        /// Projects the curve's world direction onto the view frame. The result tells how much the
        /// curve runs along view X versus view Y.
        /// </summary>
        private (double dirX, double dirY) CurveDirInView(Curve c)
        {
            XYZ world = CurveDirection(c);
            return (world.X * _viewRight.X + world.Y * _viewRight.Y,
                    world.X * _viewUp.X    + world.Y * _viewUp.Y);
        }

        /// <summary>At a given view-Y value, what is the X on this curve?</summary>
        private double CurveAtViewY(Curve curve, double targetVY)
        {
            // Lines are solved by linear interpolation in view space. For example, a line from
            // view (2,0) to (4,10) at targetVY 5 gives t = 0.5 and returns X = 3.
            Curve bound = EnsureBound(curve) ?? curve;
            if (bound is Line l)
            {
                XYZ p0 = l.GetEndPoint(0), p1 = l.GetEndPoint(1);
                double x0 = ToViewX(p0), y0 = ToViewY(p0);
                double x1 = ToViewX(p1);
                double dy = ToViewY(p1) - y0;
                // A line that is flat in view Y has no single crossing, so its start X is
                // returned.
                if (Math.Abs(dy) < 1e-9) return x0;
                double t = (targetVY - y0) / dy;
                return x0 + t * (x1 - x0);
            }
            // Fallback for arcs / curves: project closest point.
            try
            {
                // Non-line curves use the closest point to a probe placed at view X 0 on the
                // target Y. Any exception yields 0.
                var pt = GeometryHelper.ClosestPointOnCurve(
                    FromView(0, targetVY, bound.GetEndPoint(0).Z), bound);
                return ToViewX(pt);
            }
            catch { return 0; }
        }

        /// <summary>At a given view-X value, what is the Y on this curve?</summary>
        private double CurveAtViewX(Curve curve, double targetVX)
        {
            // Mirror of CurveAtViewY with the axes swapped. A line that is vertical in view X
            // returns its start Y.
            Curve bound = EnsureBound(curve) ?? curve;
            if (bound is Line l)
            {
                XYZ p0 = l.GetEndPoint(0), p1 = l.GetEndPoint(1);
                double x0 = ToViewX(p0), y0 = ToViewY(p0);
                double x1 = ToViewX(p1), y1 = ToViewY(p1);
                double dx = x1 - x0;
                if (Math.Abs(dx) < 1e-9) return y0;
                double t = (targetVX - x0) / dx;
                return y0 + t * (y1 - y0);
            }
            try
            {
                var pt = GeometryHelper.ClosestPointOnCurve(
                    FromView(targetVX, 0, bound.GetEndPoint(0).Z), bound);
                return ToViewY(pt);
            }
            catch { return 0; }
        }

        // ═══════════════════════════════════════════════════════════
        // LAYOUT-POINTS-ONLY ENTRY (no dimensions)
        // ═══════════════════════════════════════════════════════════
        /// <summary>
        /// Drops layout points on the selected parts without creating any dimensions.
        /// The caller owns the transaction.
        /// </summary>
        public int PlaceLayoutPointsOnly(DimensionSettings settings)
        {
            // Only the layout-point state is reset here. Dimension caches and diagnostics are left
            // as they are.
            _layoutPointCache.Clear();
            _layoutPointIds.Clear();
            var targets = ResolveTargets(settings);
            // Solid hangers are removed before any point is placed; an empty remainder returns 0
            // with no edits.
            targets.RemoveAll(IsSolidHanger);
            if (targets.Count == 0) return 0;
            // Transaction owned by the caller — DimensionEngine opens it for PlaceLayoutPointsOnly.
            PlaceLayoutPoints(targets, settings.LayoutFamilyPath);
            return _layoutPointIds.Count;
        }

        // ── Dimension the target parts against the datums, optionally via layout points ────
        public int CreateFabricationDimensions(DimensionSettings settings)
        {
            // All per-run state is reset before any lookup, so ids, cached references and used
            // line offsets from a previous run never mix with this one.
            LastDiagnostics = new DimensionDiagnostics();
            _helperRefCache.Clear();
            _createdHelperIds.Clear();
            _createdDimensionIds.Clear();
            _usedDimLineVY.Clear();
            _usedDimLineVX.Clear();
            // Helper curves tagged by earlier runs that no dimension uses any more are removed
            // before new ones are made.
            PurgeOrphanScaffolding();
            int created = 0;
            bool didRegenFail = false;
            _helperSketchPlane = null;
            _useLayoutPoints = settings.UseLayoutPoints;
            _layoutPointCache.Clear();
            _layoutPointIds.Clear();

            try
            {
                var targets = ResolveTargets(settings);
                targets.RemoveAll(IsSolidHanger);
                LastDiagnostics.TargetCount = targets.Count;
                if (targets.Count == 0)
                {
                    LastDiagnostics.FailureStage = DimFailStage.NoTargets;
                    return 0;
                }

                var datums = ResolveDatums(settings);
                LastDiagnostics.DatumCount = datums.Count;
                if (datums.Count == 0)
                {
                    LastDiagnostics.FailureStage = DimFailStage.NoDatums;
                    return 0;
                }

                // Layout points go ON the part first so their bbox is the reference.
                if (_useLayoutPoints)
                {
                    PlaceLayoutPoints(targets, settings.LayoutFamilyPath);
                    // Regeneration lets the new layout points exist geometrically before
                    // references are taken from them. A regeneration failure is rethrown to the
                    // outer handler and any other error is ignored.
                    try { _doc.Regenerate(); }
                    catch (RegenerationFailedException) { throw; }
                    catch { }
                }

                // The frame is refreshed in case the view changed after construction. The cluster
                // tolerance is never allowed below 1/8 inch.
                CaptureViewFrame();
                _clusterTolerance = Math.Max(settings.ClusterTolerance, MinDimLength);
                double maxPull = settings.MaxPullDistance;
                var typeId = GetDimensionTypeId();

                // Datums are split by the view axis they measure along, and each requested
                // direction only uses its own list.
                var xDatums = FilterByDirection(datums, DimDirection.X);
                var yDatums = FilterByDirection(datums, DimDirection.Y);
                LastDiagnostics.XDatumCount = xDatums.Count;
                LastDiagnostics.YDatumCount = yDatums.Count;

                var log = new System.Text.StringBuilder();
                log.AppendLine($"=== Auto Dimension Run {System.DateTime.Now:HH:mm:ss} ===");
                log.AppendLine($"  Direction: {settings.Direction}  Mode: {settings.Mode}  RefType: {settings.RefType}");
                log.AppendLine($"  UseLayoutPoints: {_useLayoutPoints}  LayoutPoints placed: {_layoutPointIds.Count}");
                log.AppendLine($"  Targets: {targets.Count}  Datums: {datums.Count}");
                log.AppendLine($"  ViewRight=({_viewRight.X:F3},{_viewRight.Y:F3})  ViewUp=({_viewUp.X:F3},{_viewUp.Y:F3})");
                log.AppendLine($"  MaxPull: {maxPull:F1} ft  ClusterTol: {_clusterTolerance:F3} ft");
                foreach (var kv in targets.GroupBy(t => t.GetType().Name))
                    log.AppendLine($"    {kv.Key}: {kv.Count()}");
                log.AppendLine($"  X datums (perpendicular to view-X): {xDatums.Count}");
                log.AppendLine($"  Y datums (perpendicular to view-Y): {yDatums.Count}");

                // skippedX and skippedY are filled by GroupByNearestDatum with the parts left out
                // by the MaxPullDistance cap.
                int xCount = 0, yCount = 0, skippedX = 0, skippedY = 0;
                if (settings.Direction == DimDirection.X || settings.Direction == DimDirection.Both)
                {
                    var xGroups = GroupByNearestDatum(targets, xDatums, DimDirection.X, maxPull, ref skippedX);
                    log.AppendLine($"  X pass: {xGroups.Count} groups, {skippedX} parts skipped (beyond cap)");
                    foreach (var kv in xGroups)
                    {
                        // Baseline mode makes one two-reference dimension per part, while
                        // continuous mode makes a single chained string per datum group.
                        int n = settings.Mode == DimMode.Baseline
                            ? CreateBaselineX(kv.Key, kv.Value, typeId)
                            : CreateContinuousX(kv.Key, kv.Value, typeId);
                        xCount += n;
                        log.AppendLine($"    '{kv.Key.Name}' → {kv.Value.Count} parts → {n} dims");
                    }
                }
                if (settings.Direction == DimDirection.Y || settings.Direction == DimDirection.Both)
                {
                    var yGroups = GroupByNearestDatum(targets, yDatums, DimDirection.Y, maxPull, ref skippedY);
                    log.AppendLine($"  Y pass: {yGroups.Count} groups, {skippedY} parts skipped (beyond cap)");
                    foreach (var kv in yGroups)
                    {
                        int n = settings.Mode == DimMode.Baseline
                            ? CreateBaselineY(kv.Key, kv.Value, typeId)
                            : CreateContinuousY(kv.Key, kv.Value, typeId);
                        yCount += n;
                        log.AppendLine($"    '{kv.Key.Name}' → {kv.Value.Count} parts → {n} dims");
                    }
                }

                // created is only assigned here. If an exception escapes earlier, the finally
                // block still sees 0 and deletes the scaffolding.
                created = xCount + yCount;
                LastDiagnostics.Created  = created;
                LastDiagnostics.XCreated = xCount;
                LastDiagnostics.YCreated = yCount;
                log.AppendLine($"  TOTAL: {created} dims (X={xCount}, Y={yCount})");
                if (!string.IsNullOrEmpty(LastDiagnostics.LastException))
                    log.AppendLine($"  LastException: {LastDiagnostics.LastException}");

                try
                {
                    // Each run appends its summary to AutoDim.log under the user data folder. Any
                    // I/O failure is swallowed so logging cannot abort the run.
                    string dir = System.IO.Path.Combine(App.UserDataDir);
                    System.IO.Directory.CreateDirectory(dir);
                    System.IO.File.AppendAllText(
                        System.IO.Path.Combine(dir, "AutoDim.log"), log.ToString() + "\n");
                }
                catch { }

                // A failure stage is only inferred when nothing was created and no earlier step
                // set one. The checks go in order: no datums for the requested direction, then no
                // part references, otherwise Revit rejected every dimension.
                if (created == 0 && LastDiagnostics.FailureStage == DimFailStage.Unknown)
                {
                    // True when the chosen direction has no datums at all. Both only counts when X
                    // and Y are both empty.
                    bool needsX = settings.Direction == DimDirection.X && xDatums.Count == 0
                               || settings.Direction == DimDirection.Y && yDatums.Count == 0
                               || settings.Direction == DimDirection.Both && xDatums.Count == 0 && yDatums.Count == 0;
                    if (needsX)
                        LastDiagnostics.FailureStage = DimFailStage.NoDatumsForDirection;
                    else if (LastDiagnostics.PartsWithReferences == 0)
                        LastDiagnostics.FailureStage = DimFailStage.NoPartReferences;
                    else
                        LastDiagnostics.FailureStage = DimFailStage.RevitRejectedAll;
                }

                // The colour override is only applied when at least one dimension id was recorded.
                if (settings.DimensionColor.HasValue && _createdDimensionIds.Count > 0)
                    ApplyDimensionColorOverride(settings.DimensionColor.Value);
            }
            catch (RegenerationFailedException) { didRegenFail = true; throw; }
            finally
            {
                // Only cleans up if we brought nothing home — a dim that was counted stays.
                if (!didRegenFail && created == 0)
                {
                    // Zero dimensions means the helpers and layout points are useless, so both are
                    // deleted and individual delete errors are ignored. Nothing is deleted or
                    // hidden while a regeneration failure is propagating.
                    if (_createdHelperIds.Count > 0)
                        try { _doc.Delete(_createdHelperIds); } catch { }
                    if (_layoutPointIds.Count > 0)
                        try { _doc.Delete(_layoutPointIds); } catch { }
                }
                else if (!didRegenFail && _createdHelperIds.Count > 0)
                {
                    // Hide the helper lines in this view, per element and via the helper subcategory.
                    HideHelperElementsInView();
                    // The helpers are hidden twice, once element by element and once through the
                    // helper subcategory, so they stay invisible in this view.
                    HideHelperSubcategoryInView();
                }
            }
            return created;
        }

        /// <summary>
        /// Only ids that still resolve and can be hidden in this view are passed on. Any failure
        /// leaves the helpers visible rather than throwing.
        /// </summary>
        private void HideHelperElementsInView()
        {
            try
            {
                var toHide = new List<ElementId>();
                foreach (var id in _createdHelperIds)
                {
                    try
                    {
                        var e = _doc.GetElement(id);
                        if (e != null && e.CanBeHidden(_view)) toHide.Add(id);
                    }
                    catch { }
                }
                if (toHide.Count > 0)
                    _view.HideElements(toHide);
            }
            catch { }
        }

        /// <summary>Deletes helper curves tagged by earlier runs (via the Comments parameter)
        /// that no dimension depends on any more.</summary>
        private void PurgeOrphanScaffolding()
        {
            try
            {
                var orphans = new List<ElementId>();
                var dimFilter = new ElementClassFilter(typeof(Dimension));
                // Every CurveElement in the document is scanned, not just those in this view. A
                // curve counts as scaffolding only if its Comments value equals HelperCommentsTag
                // exactly.
                foreach (var curveEl in new FilteredElementCollector(_doc).OfClass(typeof(CurveElement)).OfType<CurveElement>())
                {
                    try
                    {
                        var comments = curveEl.get_Parameter(BuiltInParameter.ALL_MODEL_INSTANCE_COMMENTS)?.AsString();
                        if (comments != HelperCommentsTag) continue;
                        // A tagged curve with no dependent Dimension element is treated as
                        // orphaned.
                        var deps = curveEl.GetDependentElements(dimFilter);
                        if (deps == null || deps.Count == 0) orphans.Add(curveEl.Id);
                    }
                    catch { }
                }
                // All orphans are deleted in one call. Any error in the scan or the delete is
                // swallowed.
                if (orphans.Count > 0) _doc.Delete(orphans);
            }
            catch { }
        }

        /// <summary>
        /// The tag is written only when the Comments parameter exists and is writable. Otherwise
        /// the element stays untagged and the purge will never find it.
        /// </summary>
        private static void TagScaffolding(Element e, string tag)
        {
            try
            {
                var comments = e?.get_Parameter(BuiltInParameter.ALL_MODEL_INSTANCE_COMMENTS);
                if (comments != null && !comments.IsReadOnly) comments.Set(tag);
            }
            catch { }
        }

        // ═══════════════════════════════════════════════════════════
        // CONTINUOUS (string) DIMENSIONS
        // A dimension string: [datum] ── [p1] ── [p2] ── [p3] ...
        // Each successive segment shares a reference with the previous segment.
        // ═══════════════════════════════════════════════════════════

        private int CreateContinuousX(
            DatumRef datum, List<Element> parts, ElementId dimTypeId)
        {
            // Parts are ordered by view X so the references follow the string from left to right.
            var sorted = SortedByViewX(parts);
            if (sorted.Count == 0) return 0;

            // The mean view Y of the group picks where the datum is sampled, which matters when
            // the datum is not exactly vertical in the view.
            double meanVY   = sorted.Average(p => ToViewY(GetCenter(p)));
            // Plan views put the helper line at a shared helper height. Other views use the Z of
            // the first part's centre.
            double helperZ  = (_view is ViewPlan) ? GetHelperZ() : GetCenter(sorted[0]).Z;
            double datumVX  = CurveAtViewY(datum.Curve, meanVY);
            // Parts within MinDimLength of each other or of the datum are collapsed, so no
            // zero-length segments are requested.
            var    unique   = DeduplicatePositions(sorted, p => ToViewX(GetCenter(p)), datumVX, MinDimLength);
            if (unique.Count == 0) return 0;

            double minVX    = unique.Min(p => ToViewX(GetCenter(p)));
            double maxVX    = unique.Max(p => ToViewX(GetCenter(p)));
            double lowVX    = Math.Min(datumVX, minVX);
            double highVX   = Math.Max(datumVX, maxVX);
            // If the datum and every remaining part sit at the same view X, there is nothing to
            // measure.
            if (Math.Abs(highVX - lowVX) < MinDimLength) return 0;
            // The line goes half a paper inch below the lowest part. For example, at scale 48 a
            // lowest Y of 5 gives 5 − 2 = 3 before nudging.
            double lineVY   = unique.Min(p => ToViewY(GetCenter(p))) - PaperInToModelFt(0.5);
            double helperVY = NudgeClear(lineVY, _usedDimLineVY);

            // The line extends 0.1 ft past the datum and the farthest part at each end. For a
            // datum at 0 and parts at 3 and 7, it runs from -0.1 to 7.1.
            var startPt = FromView(lowVX - 0.1, helperVY, helperZ);
            var endPt   = FromView(highVX + 0.1, helperVY, helperZ);
            var line    = TryMakeLine(startPt, endPt);
            if (line == null) return 0;

            var refs = new List<Reference>();
            foreach (var p in unique)
            {
                // Parts with no resolvable reference are dropped from the string instead of
                // failing the whole group.
                var r = GetPartRef(p, DimDirection.X);
                if (r != null) refs.Add(r);
            }
            if (refs.Count == 0) return 0;

            // The datum reference leads the chain and the part references follow in left-to-right
            // order.
            return TryCreateSplit(line, datum.Ref, refs, dimTypeId, 0);
        }

        private int CreateBaselineX(
            DatumRef datum, List<Element> parts, ElementId dimTypeId)
        {
            // Each part gets its own two-reference dimension from the datum, so the count can be
            // anything from zero up to the number of parts.
            int created = 0;
            double tol = _clusterTolerance;
            // Parts are bucketed by view Y rounded to the nearest multiple of the tolerance. With
            // a tolerance of 0.5, Y 3.2 rounds to 3.0 and Y 3.3 rounds to 3.5, so close parts can
            // still land in separate buckets.
            var clusters = parts
                .GroupBy(p => Math.Round(ToViewY(GetCenter(p)) / tol) * tol)
                .OrderBy(g => g.Key);

            // The row index is shared by every cluster and never reset, so each dimension sits one
            // row higher than the previous one across the whole group.
            var rowIdx = 0;
            foreach (var cluster in clusters)
            {
                double meanVY = cluster.Key;
                double helperZ = (_view is ViewPlan) ? GetHelperZ() : GetCenter(cluster.First()).Z;
                double datumVX = CurveAtViewY(datum.Curve, meanVY);

                var sorted = cluster.OrderBy(p => ToViewX(GetCenter(p))).ToList();
                foreach (var p in sorted)
                {
                    // Despite its name, this value is the part's view-X position; the dimension
                    // runs from the datum X to it.
                    double pVY = ToViewX(GetCenter(p));
                    // Parts sitting on the datum are skipped before a row is used, so they take up
                    // no row.
                    if (Math.Abs(pVY - datumVX) < MinDimLength) continue;
                    // Rows step up by 3/8 paper inch. The index advances even when the later line
                    // or reference step fails, which leaves a gap in the rows.
                    double y = meanVY + (rowIdx++) * BaselineRowSpacingFt;
                    var at = FromView(datumVX, y, helperZ);
                    var to = FromView(pVY, y, helperZ);
                    var line = TryMakeLine(at, to);
                    if (line == null) continue;
                    var refs = new ReferenceArray();
                    refs.Append(datum.Ref);
                    var r = GetPartRef(p, DimDirection.X);
                    if (r == null) continue;
                    refs.Append(r);
                    // The count only rises when TryCreate reports success.
                    if (TryCreate(line, refs, dimTypeId)) created++;
                }
            }
            return created;
        }

        private int CreateContinuousY(
            DatumRef datum, List<Element> parts, ElementId dimTypeId)
        {
            // Mirror of CreateContinuousX with the axes swapped. Parts are ordered by view Y and
            // the string runs vertically.
            var sorted = SortedByViewY(parts);
            if (sorted.Count == 0) return 0;

            // The mean view X of the group sets where the datum's view Y is sampled.
            double meanHX   = sorted.Average(p => ToViewX(GetCenter(p)));
            double helperZ  = (_view is ViewPlan) ? GetHelperZ() : GetCenter(sorted[0]).Z;
            double datumVY  = CurveAtViewX(datum.Curve, meanHX);
            // Parts within MinDimLength of each other or of the datum in view Y are collapsed.
            var    unique   = DeduplicatePositions(sorted, p => ToViewY(GetCenter(p)), datumVY, MinDimLength);
            if (unique.Count == 0) return 0;

            double minVY    = unique.Min(p => ToViewY(GetCenter(p)));
            double maxVY    = unique.Max(p => ToViewY(GetCenter(p)));
            double lowVY    = Math.Min(datumVY, minVY);
            double highVY   = Math.Max(datumVY, maxVY);
            if (Math.Abs(highVY - lowVY) < MinDimLength) return 0;
            // The vertical line goes half a paper inch left of the leftmost part, nudged against
            // the other Y-direction lines made in this run.
            double lineVX   = unique.Min(p => ToViewX(GetCenter(p))) - PaperInToModelFt(0.5);
            double helperVX = NudgeClear(lineVX, _usedDimLineVX);

            // The line extends 0.1 ft past both ends of the datum-to-part span in view Y.
            var startPt = FromView(helperVX, lowVY - 0.1, helperZ);
            var endPt   = FromView(helperVX, highVY + 0.1, helperZ);
            var line    = TryMakeLine(startPt, endPt);
            if (line == null) return 0;

            var refs = new List<Reference>();
            foreach (var p in unique)
            {
                var r = GetPartRef(p, DimDirection.Y);
                if (r != null) refs.Add(r);
            }
            if (refs.Count == 0) return 0;

            // Per-group Y detail for the run log.
            try
            {
                // The per-group detail is appended to the same AutoDim.log as the run summary. It
                // is written before the run summary, and write errors are ignored.
                string d = System.IO.Path.Combine(App.UserDataDir);
                System.IO.Directory.CreateDirectory(d);
                System.IO.File.AppendAllText(
                    System.IO.Path.Combine(d, "AutoDim.log"),
                    $"    Y-dim detail: datumVY={datumVY:F2} parts(raw={sorted.Count} dedup={unique.Count}) " +
                    $"refs={refs.Count} viewLine=({helperVX:F1},{lowVY:F1})-({helperVX:F1},{highVY:F1})\n");
            }
            catch { }

            // Same split creation as the X string, with the datum reference first.
            return TryCreateSplit(line, datum.Ref, refs, dimTypeId, 0);
        }
    }
}
