using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Structure;
using FentaRel.Models;

namespace FentaRel.Services
{
    /// <summary>
    /// Creates string dimensions from a datum to the parts in a view.
    ///
    /// DATUM = the reference that the part dimensions run back to: a wall,
    /// a grid or a stud wall, taken from the current view or from a LINKED
    /// REVIT MODEL (then the reference is converted with
    /// CreateLinkReference and the curve is moved by the link transform).
    /// </summary>
    public partial class DimensionService
    {
        //====================================================================
        //  BASELINE LAYER
        //====================================================================
        /// <summary>
        /// Baseline dimensions under one string. Parts are grouped into
        /// clusters by their view X (rounded to the cluster tolerance); in
        /// each cluster every part, sorted by view Y, gets one dimension
        /// from the datum to the part. Each dimension is moved one row
        /// spacing further along X than the previous one, so the rows stack
        /// instead of overlapping. Parts that sit on the datum (within 1/8
        /// inch) are skipped.
        ///
        /// Returns how many individual dimensions were created.
        /// </summary>
        private int CreateBaselineY(DatumRef datum,
                                    List<Element> parts, ElementId dimTypeId)
        {
            int count = 0;

            double tol = _clusterTolerance;
            // Keys are snapped to multiples of the tolerance. With tol 0.25, view X values 10.10
            // and 10.20 both round to 10.25 and share a cluster; the key is the snapped value, not
            // a part's own X.
            var clusters = parts.GroupBy(
                p => Math.Round(ToViewX(GetCenter(p)) / tol) * tol)
                .OrderBy(g => g.Key);

            int rowIdx = 0;
            foreach (var cluster in clusters)
            {
                double targetX = cluster.Key;
                //  Plan views: the rows sit at the helper Z; other views
                //  use the Z of the cluster's first part.
                double planeZ = _view is ViewPlan
                    ? GetHelperZ()
                    : GetCenter(cluster.First()).Z;

                var jobsites = cluster
                    .OrderBy(p => ToViewY(GetCenter(p)))
                    .ToList();

                // The datum Y is read once per cluster at the snapped cluster X, so every row in
                // the cluster measures from the same datum point.
                double datumY = CurveAtViewX(datum.Curve, targetX);
                foreach (var part in jobsites)
                {
                    double partY = ToViewY(GetCenter(part));
                    // 1.0 / 96.0 ft is 1/8 inch in Revit's internal feet, so a part within 1/8" of
                    // the datum would give a near-zero dimension and is skipped before a row index
                    // is used.
                    if (Math.Abs(partY - datumY) < 1.0 / 96.0) continue;

                    // rowIdx is shared across all clusters and only advances for parts that pass
                    // the datum check, so rows keep stepping along X from cluster to cluster. With
                    // a spacing of 0.5 ft the third row sits 1.0 ft past its cluster's X.
                    double rowX = targetX + rowIdx++ * BaselineRowSpacingFt;
                    XYZ a = FromView(rowX, datumY, planeZ);
                    XYZ b = FromView(rowX, partY, planeZ);
                    Line line = TryMakeLine(a, b);
                    if (line == null) continue;

                    var row = new ReferenceArray();
                    row.Append(datum.Ref);
                    Reference jpw = GetPartRef(part, DimDirection.Y);
                    // A part with no usable reference is skipped after the row index was already
                    // advanced, which leaves an empty row slot.
                    if (jpw == null) continue;
                    row.Append(jpw);
                    // Only dimensions that TryCreate reports as created are counted, so the return
                    // value can be lower than the number of rows used.
                    if (TryCreate(line, row, dimTypeId))
                    {
                        count++;
                    }
                }
            }
            return count;
        }

        /// <summary>
        /// The elements to dimension: with Entire View, everything in the
        /// view of the kinds chosen by the per-type toggles; otherwise the
        /// selected elements that pass those toggles. Both are then run
        /// through the horizontal/vertical/sloped filter.
        /// </summary>
        private List<Element> ResolveTargets(DimensionSettings settings)
        {
            if (settings.EntireView)
            {
                var all = new List<Element>();

                //  fabrication parts
                if (settings.IncludeFabParts)
                {
                    all.AddRange(new FilteredElementCollector(_doc, _view.Id)
                        .OfClass(typeof(FabricationPart)).Cast<Element>());
                }

                // Pipe and duct categories can also collect fabrication parts. Excluding them here
                // keeps them from being added twice, since they come in only through the
                // fabrication toggle above.
                bool NotFab(Element e) => !(e is FabricationPart);
                // Solid hangers are added only when grouping by parts and fabrication parts are
                // on, so other groupings never see them in Entire View mode.
                if (settings.IncludeFabParts
                    && settings.Grouping == DimGrouping.Parts)
                {
                    //  solid hangers modeled as DirectShapes
                    all.AddRange(new FilteredElementCollector(_doc, _view.Id)
                        .OfClass(typeof(DirectShape))
                        .Cast<Element>()
                        .Where(IsSolidHanger));
                }
                if (settings.IncludePipes)
                {
                    all.AddRange(new FilteredElementCollector(_doc, _view.Id)
                        .OfCategory(BuiltInCategory.OST_PipeCurves)
                        .WhereElementIsNotElementType()
                        .Cast<Element>().Where(NotFab));
                }
                if (settings.IncludeDucts)
                {
                    all.AddRange(new FilteredElementCollector(_doc, _view.Id)
                        .OfCategory(BuiltInCategory.OST_DuctCurves)
                        .WhereElementIsNotElementType()
                        .Cast<Element>().Where(NotFab));
                }
                if (settings.IncludeFittings)
                {
                    //  Pipe Fittings
                    all.AddRange(new FilteredElementCollector(_doc, _view.Id)
                        .OfCategory(BuiltInCategory.OST_PipeFitting)
                        .WhereElementIsNotElementType()
                        .Cast<Element>().Where(NotFab));
                }
                if (settings.IncludeAccessories)
                {
                    //  Pipe Accessories
                    all.AddRange(new FilteredElementCollector(_doc, _view.Id)
                        .OfCategory(BuiltInCategory.OST_PipeAccessory)
                        .WhereElementIsNotElementType()
                        .Cast<Element>().Where(NotFab));
                }
                if (settings.IncludeEquipment)
                {
                    //  Mechanical Equipment
                    all.AddRange(new FilteredElementCollector(_doc, _view.Id)
                        .OfCategory(BuiltInCategory.OST_MechanicalEquipment)
                        .WhereElementIsNotElementType()
                        .Cast<Element>().Where(NotFab));
                }

                // The same slope filter runs on both the Entire View list and the selection list,
                // so the two modes always apply the same orientation rules.
                ApplySlopeVerticalFilter(all, settings);
                return all;
            }

            // Ids that no longer resolve to an element are dropped rather than failing the run.
            var targets = settings.SelectedIds
                .Select(id => _doc.GetElement(id))
                .Where(e => e != null && PassesTypeToggles(e, settings))
                .ToList();
            ApplySlopeVerticalFilter(targets, settings);
            return targets;
        }

        /// <summary>
        /// Does this element's type pass the per-type toggles? Fabrication
        /// parts and solid hangers are checked first and follow the
        /// fabrication-part toggle; everything else goes by its category
        /// id. Elements of any other category pass no toggle.
        /// </summary>
        private static bool PassesTypeToggles(Element e, DimensionSettings s)
        {
            if (e is FabricationPart) return s.IncludeFabParts;
            if (IsSolidHanger(e)) return s.IncludeFabParts;
            // An element with no category gets 0, which matches no case below and so fails every
            // toggle.
            long catId = e.Category?.Id?.Value ?? 0L;
            if (catId == -2008044L || catId == -2008050L) return s.IncludePipes;
            if (catId == -2008000L || catId == -2008020L) return s.IncludeDucts;
            if (catId == -2008049L || catId == -2008010L
                || catId == -2008128L) return s.IncludeFittings;
            if (catId == -2008055L || catId == -2008016L) return s.IncludeAccessories;
            if (catId == -2001140L) return s.IncludeEquipment;
            // These two categories pass regardless of any toggle.
            if (catId == -2008132L || catId == -2008130L) return true;
            return false;
        }

        /// <summary>
        /// Applies the Horizontal/Vertical/Sloped checkboxes by comparing
        /// each straight element's direction with the CURRENT VIEW'S view
        /// direction: a dot product below 0.3 counts as horizontal, 0.85 or
        /// more as vertical, and anything between as sloped. Plan views
        /// only; elements without a straight location curve are kept.
        /// </summary>
        private void ApplySlopeVerticalFilter(List<Element> targets, DimensionSettings settings)
        {
            // With all three boxes checked nothing can be removed, so the loop is skipped.
            if (settings.IncludeHorizontal && settings.IncludeSloped
                && settings.IncludeVertical) return;
            if (!(_view is ViewPlan)) return;

            XYZ viewDir = _view.ViewDirection.Normalize();
            // The lambda returns true to remove. Elements without a location curve, and curved
            // elements, return false and are always kept.
            targets.RemoveAll(e =>
            {
                if (!(e.Location is LocationCurve lc)
                    || lc.Curve == null) return false;

                //  bent elements have no single direction
                if (!(lc.Curve is Line ln)) return false;

                // The absolute value makes opposite directions count the same. In a plan, where
                // the view direction is vertical, a pipe rising at 45° gives about 0.71, which
                // falls in the sloped band.
                double dot = Math.Abs(
                    ln.Direction.DotProduct(viewDir));
                if (dot < 0.3)
                    return !settings.IncludeHorizontal;
                if (dot >= 0.85)
                    return !settings.IncludeVertical;
                return !settings.IncludeSloped;
            });
        }

        //====================================================================
        //  DATUMS
        //====================================================================

        private List<DatumRef> ResolveDatums(DimensionSettings settings)
        {
            //  Override: user explicitly picked walls/grids in the view.
            if (settings.RefType == DimRefType.PickedWalls)
                return GetPickedWalls(settings);

            // An invalid link id falls through to the host branch even when the linked model is
            // requested.
            if (settings.UseLinkedModel
                && settings.LinkInstanceId != ElementId.InvalidElementId)
            {
                // If the id does not resolve to a link instance, the result is an empty list
                // rather than a fallback to host datums.
                if (!(_doc.GetElement(settings.LinkInstanceId)
                        is RevitLinkInstance linkInst))
                    return new List<DatumRef>();

                Document linkedDoc = linkInst.GetLinkDocument();
                if (linkedDoc == null) return new List<DatumRef>();
                Transform linkTx = linkInst.GetTotalTransform();

                switch (settings.RefType)
                {
                    case DimRefType.Grids:
                        return GetLinkedGrids(linkedDoc, linkInst, linkTx);
                    case DimRefType.StudWalls:
                        return GetLinkedStudWalls(linkedDoc, linkInst, linkTx);
                    // Any reference type other than grids or stud walls is treated as walls, in
                    // both the linked and the host branch.
                    default:
                        return GetLinkedWalls(linkedDoc, linkInst, linkTx);
                }
            }
            else
            {
                switch (settings.RefType)
                {
                    case DimRefType.Grids:
                        return GetHostGrids();
                    case DimRefType.StudWalls:
                        return GetHostStudWalls();
                    default:
                        return GetHostWalls();
                }
            }
        }

        private List<DatumRef> GetPickedWalls(DimensionSettings settings)
        {
            var datums = new List<DatumRef>();
            // Picked elements that are neither walls nor grids are ignored.
            foreach (ElementId wid in settings.PickedWallIds)
            {
                var e = _doc.GetElement(wid);
                if (e is Wall w)
                {
                    var d = TryHostWall(w);
                    if (d != null) datums.Add(d);
                }
                else if (e is Grid g)
                {
                    var d = TryHostGrid(g);
                    if (d != null) datums.Add(d);
                }
            }
            return datums;
        }

        private List<DatumRef> GetHostWalls()
        {
            var datums = new FilteredElementCollector(_doc, _view.Id)
                .OfClass(typeof(Wall))
                .Cast<Wall>()
                .Select(w => TryHostWall(w))
                .Where(d => d != null)
                .ToList();
            return datums;
        }

        private DatumRef TryHostWall(Wall w)
        {
            try
            {
                if (!(w.Location is LocationCurve lc)) return null;
                // The location curve carries no reference; the centerline reference is read from
                // the wall's geometry, and a wall without one cannot anchor a dimension.
                Reference r = FentaRel.Helpers.GeometryHelper.GetWallCenterlineRef(w);
                if (r == null) return null;
                return new DatumRef(w.Id, r, lc.Curve, w.Name ?? "Wall");
            }
            catch { return null; }
        }

        private List<DatumRef> GetHostGrids()
        {
            // Grids are collected from the whole document, not just the view, unlike the
            // view-scoped wall collectors.
            var datums = new FilteredElementCollector(_doc)
                .OfClass(typeof(Grid))
                .Cast<Grid>()
                .Select(g => TryHostGrid(g))
                .Where(d => d != null)
                .ToList();
            return datums;
        }

        private DatumRef TryHostGrid(Grid grid)
        {
            //  The grid's curve is bounded first; the reference comes from
            //  the grid's own line or arc geometry, falling back to a
            //  reference to the grid element itself.
            try
            {
                // The bounded curve is used for the datum geometry; a null result drops the grid.
                Curve clamped = EnsureBound(grid.Curve);
                if (clamped == null) return null;

                Reference r = null;
                var opt = new Options { ComputeReferences = true,
                                        IncludeNonVisibleObjects = true };
                GeometryElement ge = grid.get_Geometry(opt);
                if (ge != null)
                {
                    foreach (GeometryObject obj in ge)
                    {
                        if (obj is Line gl && gl.Reference != null)
                        { r = gl.Reference; break; }
                        if (obj is Arc ga && ga.Reference != null)
                        { r = ga.Reference; break; }
                    }
                }
                // The element reference is a last resort when no line or arc geometry carries a
                // reference.
                if (r == null)
                    r = new Reference(grid);

                return new DatumRef(grid.Id, r, clamped, grid.Name ?? "Grid");
            }
            catch { return null; }
        }

        //  Linked datums

        //  Every wall of the linked model that crosses this view's cut
        //  plane; its location line reference is converted to a link
        //  reference and its curve moved by the link transform.
        private List<DatumRef> GetLinkedWalls(
            Document linkedDoc, RevitLinkInstance linkInst, Transform linkTx)
        {
            var datums = new FilteredElementCollector(linkedDoc)
                .OfClass(typeof(Wall))
                .Cast<Wall>()
                .Where(w => WallCrossesViewCut(w, linkTx))
                .Select(w => TryLinkedWall(w, linkInst, linkTx))
                .Where(d => d != null)
                .ToList();
            return datums;
        }

        /// <summary>
        /// Absolute Z of the CURRENT view's cut plane (level elevation plus
        /// the plan view range's cut-plane offset), cached per context.
        /// Null when no plane applies (3D, elevation, section views).
        /// </summary>
        private double? ViewCutZ()
        {
            // The resolved flag is set before computing, so a failed or null lookup is cached as
            // null and is not retried in this context.
            if (_viewCutZResolved) return _viewCutZCache;
            _viewCutZResolved = true;
            try
            {
                if (_view is ViewPlan plan)
                {
                    var vr = plan.GetViewRange();
                    double off = vr.GetOffset(PlanViewPlane.CutPlane);
                    var lvl = _doc.GetElement(
                        vr.GetLevelId(PlanViewPlane.CutPlane)) as Level
                        ?? plan.GenLevel;
                    if (lvl != null)
                        _viewCutZCache = lvl.ProjectElevation + off;
                }
            }
            catch { }
            return _viewCutZCache;
        }

        /// <summary>
        /// Does the wall's Z extent (in the linked model, after the link
        /// transform) actually span the current view's cut plane? A wall
        /// that does not CROSS this view's cut plane belongs to another
        /// level. A 1 ft slack band treats a wall near the plane as
        /// crossing. When no cut plane applies, or the wall has no bounding
        /// box, the wall is accepted.
        /// </summary>
        private bool WallCrossesViewCut(Wall w, Transform linkTx)
        {
            double? cutZ = ViewCutZ();
            if (cutZ == null) return true;   //  no cut plane: accept
            try
            {
                var bb = w.get_BoundingBox(null);
                if (bb == null) return true;
                // All eight corners are transformed because the box may be rotated by its own
                // transform and the link's. Taking Z from only Min and Max would misjudge the
                // extent.
                double zMin = double.MaxValue, zMax = double.MinValue;
                for (int i = 0; i < 8; i++)
                {
                    var c = new XYZ(
                        (i & 1) == 0 ? bb.Min.X : bb.Max.X,
                        (i & 2) == 0 ? bb.Min.Y : bb.Max.Y,
                        (i & 4) == 0 ? bb.Min.Z : bb.Max.Z);
                    c = bb.Transform.OfPoint(c);
                    if (linkTx != null) c = linkTx.OfPoint(c);
                    if (c.Z < zMin) zMin = c.Z;
                    if (c.Z > zMax) zMax = c.Z;
                }
                // A 1 ft slack band on each side: a wall spanning 0 to 10 ft is accepted for cut
                // planes from -1 to 11 ft.
                return zMin - 1.0 <= cutZ.Value
                    && cutZ.Value <= zMax + 1.0;
            }
            catch { return true; }
        }

        private static DatumRef TryLinkedWall(
            Wall w, RevitLinkInstance linkInst, Transform linkTx)
        {
            try
            {
                if (!(w.Location is LocationCurve lc)) return null;
                Reference hr = FentaRel.Helpers.GeometryHelper.GetWallCenterlineRef(w);
                if (hr == null) return null;
                // A reference from the linked document must be converted through the instance
                // before it can be used by a host-view dimension. If it cannot be, the wall is
                // dropped.
                Reference lr = hr.CreateLinkReference(linkInst);
                if (lr == null) return null;
                // The curve is moved into host coordinates so that view X and Y line up with host
                // parts.
                Curve xf = lc.Curve.CreateTransformed(linkTx);
                return new DatumRef(
                    w.Id, lr, xf, w.Name ?? "Wall");
            }
            catch { return null; }
        }

        private List<DatumRef> GetLinkedGrids(
            Document linkedDoc, RevitLinkInstance linkInst, Transform linkTx)
        {
            var datums = new FilteredElementCollector(linkedDoc)
                .OfClass(typeof(Grid))
                .Cast<Grid>()
                .Select(g => TryLinkedGrid(g, linkInst, linkTx))
                .Where(d => d != null)
                .ToList();
            return datums;
        }

        private static DatumRef TryLinkedGrid(
            Grid grid, RevitLinkInstance linkInst, Transform linkTx)
        {
            //  The reference comes from the grid's own line or arc geometry
            //  (or the grid element itself) and is converted to a link
            //  reference; the grid's bounded curve is then moved through
            //  the link transform to host coordinates.
            try
            {
                Reference hostRef = null;
                var opt = new Options { ComputeReferences = true,
                                        IncludeNonVisibleObjects = true };
                GeometryElement ge = grid.get_Geometry(opt);
                if (ge != null)
                {
                    foreach (GeometryObject obj in ge)
                    {
                        if (obj is Line gl && gl.Reference != null)
                        { hostRef = gl.Reference; break; }
                        if (obj is Arc ga && ga.Reference != null)
                        { hostRef = ga.Reference; break; }
                    }
                }
                if (hostRef == null)
                    hostRef = new Reference(grid);
                // The conversion happens before the curve is checked, so a grid with no bounded
                // curve is dropped only after the link reference has been created.
                Reference linkRef = hostRef.CreateLinkReference(linkInst);
                if (linkRef == null) return null;

                Curve c = EnsureBound(grid.Curve);
                if (c == null) return null;
                Curve xf = c.CreateTransformed(linkTx);

                return new DatumRef(
                    grid.Id, linkRef, xf, grid.Name ?? "Grid");
            }
            catch { return null; }
        }


        //  STUD WALL datums (current view / linked model)

        /// <summary>Current view: every stud wall.</summary>
        private List<DatumRef> GetHostStudWalls()
        {
            var walls = new FilteredElementCollector(_doc, _view.Id)
                .OfClass(typeof(Wall)).Cast<Wall>()
                .Where(IsStudWall).ToList();
            // Null link arguments mark these as host walls for the core-face builder.
            return CreateStudWallCoreFaceDatums(walls, null, null);
        }

        /// <summary>
        /// Linked model: stud walls whose span crosses THIS view's cut
        /// plane, so walls of other levels are left out.
        /// </summary>
        private List<DatumRef> GetLinkedStudWalls(
            Document linkedDoc, RevitLinkInstance linkInst, Transform linkTx)
        {
            var walls = new FilteredElementCollector(linkedDoc)
                .OfClass(typeof(Wall)).Cast<Wall>()
                .Where(w => WallCrossesViewCut(w, linkTx))
                .Where(IsStudWall).ToList();
            return CreateStudWallCoreFaceDatums(walls, linkInst, linkTx);
        }

    }
}
