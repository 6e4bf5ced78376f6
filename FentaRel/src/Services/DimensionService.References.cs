using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Structure;
using FentaRel.Helpers;
using FentaRel.Models;

namespace FentaRel.Services
{
    public partial class DimensionService
    {
        // -------------------------------------------------------------------
        //  Probe instance-face references directly.
        // -------------------------------------------------------------------
        // Reads the real stable representation of a symbol face to get the
        // "<prefix>:INSTANCE:<instId>:" head, then probes a window of face
        // indices built from that head. Each probe is scored by the world
        // normal of the nearest known face index projected on the view
        // direction of the dim; the best candidate scoring at least 0.7 wins.
        private Reference TryInstanceFaceRef(Element elem, DimDirection dir)
        {
            try
            {
                var opts = new Options
                {
                    ComputeReferences = true,
                    View = _view,
                    IncludeNonVisibleObjects = true,
                };
                var geom = elem.get_Geometry(opts);
                if (geom == null) return null;

                foreach (GeometryObject go in geom)
                {
                    if (!(go is GeometryInstance gi)) continue;
                    GeometryElement symGeom = null;
                    try { symGeom = gi.GetSymbolGeometry(); } catch { continue; }
                    if (symGeom == null) continue;

                    // Pass 1: read the stable ref of a face and split it into
                    // the prefix up to and including the instance-component token.
                    string stablePrefix = null;
                    foreach (GeometryObject so in symGeom)
                    {
                        if (!(so is Solid sol)) continue;
                        foreach (Face face in sol.Faces)
                        {
                            if (face?.Reference == null) continue;
                            try
                            {
                                string s = face.Reference.ConvertToStableRepresentation(_doc);
                                int iiIdx = s.IndexOf(":INSTANCE:");
                                if (iiIdx < 0) continue;
                                // The literal ":INSTANCE:" is 10 characters long, so rest begins
                                // right after the token and its first colon ends the instance id.
                                string rest = s.Substring(iiIdx + 10);
                                int nc = rest.IndexOf(':');
                                if (nc < 0) continue;
                                string instId = rest.Substring(0, nc);
                                // The prefix keeps everything before the token, so a face index
                                // appended to it gives a full stable reference on this same
                                // instance.
                                stablePrefix = s.Substring(0, iiIdx) + ":INSTANCE:" + instId + ":";
                                break;
                            }
                            catch { /* skip */ }
                        }
                        if (stablePrefix != null) break;
                    }

                    // If no symbol face has an instance token, the method returns null for the
                    // whole element and no later GeometryInstance is tried.
                    if (stablePrefix == null) return null;

                    // Pass 2: map each face index found in the stable refs to the
                    // face's world-space normal at its UV midpoint.
                    var indexDots = new Dictionary<int, XYZ>();
                    var xf = gi.Transform;
                    foreach (GeometryObject so in symGeom)
                    {
                        if (!(so is Solid sol)) continue;
                        foreach (Face face in sol.Faces)
                        {
                            if (face?.Reference == null) continue;
                            try
                            {
                                string[] parts = face.Reference.ConvertToStableRepresentation(_doc).Split(':');
                                // The face index is the second-last colon-separated token;
                                // references whose token is not an integer are left out of the
                                // normal map.
                                if (parts.Length >= 2 && int.TryParse(parts[parts.Length - 2], out int vertIdx))
                                {
                                    var uvBB = face.GetBoundingBox();
                                    var uvMid = (uvBB.Min + uvBB.Max) * 0.5;
                                    var faceNormal = face.ComputeNormal(uvMid);
                                    var worldN = xf.OfVector(faceNormal);
                                    // Two faces with the same index leave only the normal that was
                                    // read last.
                                    indexDots[vertIdx] = worldN;
                                }
                            }
                            catch { /* skip */ }
                        }
                    }

                    // Pass 3: probe [stablePrefix][N] for N in 0..30 and keep the
                    // highest-scoring reference.
                    Reference bestRef = null;
                    // Starting at -1 lets the first probe that parses always become bestRef, even
                    // with the default score of 0.5.
                    double bestScore = -1.0;
                    var probed = new List<(int N, Reference Ref)>();
                    // Indices 0 to 30 inclusive give 31 probes; higher face indices are never
                    // tried.
                    for (int n = 0; n <= 30; n++)
                    {
                        try
                        {
                            string refStr = stablePrefix + n;
                            Reference cr = Reference.ParseFromStableRepresentation(_doc, refStr);
                            if (cr == null) continue;
                            // Skip ":LINEAR" / ":SURFACE" refs.
                            string r = "";
                            try { r = cr.ConvertToStableRepresentation(_doc); } catch { continue; }
                            // Only bare face-index references are scored, so a probe that resolves
                            // to a linear or surface form is dropped before it is scored or listed
                            // in the diagnostics.
                            if (r.EndsWith(":LINEAR") || r.EndsWith(":SURFACE")) continue;
                            probed.Add((n, cr));

                            // Score by the normal of the known face index nearest to n.
                            double scoreOut = 0.5;
                            int nearestIdx = -1;
                            int nearestDist = int.MaxValue;
                            foreach (var kvp in indexDots)
                            {
                                int d = Math.Abs(kvp.Key - n);
                                // Strict less-than breaks ties in dictionary enumeration order, so
                                // which neighbour supplies the normal at equal distance is not
                                // fixed.
                                if (d < nearestDist)
                                {
                                    nearestDist = d;
                                    nearestIdx = kvp.Key;
                                }
                            }
                            if (nearestIdx >= 0 && indexDots.TryGetValue(nearestIdx, out var fd))
                            {
                                double dotRight = fd.X * _viewRight.X + fd.Y * _viewRight.Y + fd.Z * _viewRight.Z;
                                double dotUp    = fd.X * _viewUp.X    + fd.Y * _viewUp.Y    + fd.Z * _viewUp.Z;
                                // The score is the absolute projection of a unit normal on the
                                // view axis, in [0,1]. For example, a normal of (0.6, 0.8, 0) with
                                // right (1,0,0) scores 0.6 for X and is rejected.
                                if (dir == DimDirection.Y)
                                    scoreOut = Math.Abs(dotUp);
                                else if (dir == DimDirection.X)
                                    scoreOut = Math.Abs(dotRight);
                                else
                                    scoreOut = Math.Max(Math.Abs(dotRight), Math.Abs(dotUp));
                            }
                            // Strict greater-than keeps the lowest n among equal scores.
                            if (scoreOut > bestScore)
                            {
                                bestScore = scoreOut;
                                bestRef = cr;
                            }
                        }
                        catch { /* out-of-range face index — ignore and try next */ }
                    }

                    // Diagnostic of which face indices were probed and the best score.
                    if (string.IsNullOrEmpty(LastDiagnostics.HelperRefType))
                        LastDiagnostics.HelperRefType =
                            $"Probed {probed.Count} bare refs, " +
                            $"best score={bestScore:F2} " +
                            $"for dir={dir}, indices=[{string.Join(",", probed.Select(c => c.N))}]";

                    // Below 0.7 the caller falls back to the helper-line reference.
                    return bestScore >= 0.7 ? bestRef : null;
                }
            }
            catch { }
            return null;
        }

        // Filter a candidate curve-ref by its direction when it's a Line.
        // For non-Line curves, returns true conservatively.
        private bool CurveUsableForDirection(Curve c, DimDirection dir)
        {
            // Arcs and other non-line curves are kept because a single direction cannot be judged
            // for them.
            if (!(c is Line ln)) return true;
            var d = ln.Direction;
            double dotRight = d.X * _viewRight.X + d.Y * _viewRight.Y + d.Z * _viewRight.Z;
            double dotUp    = d.X * _viewUp.X    + d.Y * _viewUp.Y    + d.Z * _viewUp.Z;
            // A line running along the dim direction is rejected; lines
            // perpendicular (or mostly perpendicular) to it are kept.
            if (dir == DimDirection.X) return Math.Abs(dotRight) < 0.95;
            if (dir == DimDirection.Y) return Math.Abs(dotUp)    < 0.95;
            // Directions other than X and Y accept any line.
            return true;
        }

        // -------------------------------------------------------------------
        //  Geometry-fallback reference: a helper Line at the part's position
        //  used as the dim's inner anchor.
        // -------------------------------------------------------------------
        // Given an element and a chosen dim direction, build a 2 ft Line
        // perpendicular to the dim direction through the part's XY at the
        // helper Z. Returns the helper's Reference.
        private Reference GetOrCreateHelperRef(Element elem, DimDirection dir)
        {
            // Cache by (ElemId, dir) so repeated requests for the same element
            // and direction share one helper line.
            var helperKey = (elem.Id.Value, dir);
            if (_helperRefCache.TryGetValue(helperKey, out var cachedRef))
                return cachedRef;

            XYZ xy = GetPartXY(elem);
            if (xy == null) return null;

            double helperZ = GetHelperZ();
            XYZ a, b;
            // For an X dim the helper runs along Y, and for any other direction it runs along X.
            // Each helper is 2 ft long, centred on the part.
            if (dir == DimDirection.X)
            {
                a = new XYZ(xy.X, xy.Y - 1.0, helperZ);
                b = new XYZ(xy.X, xy.Y + 1.0, helperZ);
            }
            else
            {
                a = new XYZ(xy.X - 1.0, xy.Y, helperZ);
                b = new XYZ(xy.X + 1.0, xy.Y, helperZ);
            }
            try
            {
                Line helperLine = Line.CreateBound(a, b);
                if (helperLine == null) return null;

                // Use a shared SketchPlane and a fresh model curve.
                var sp = GetOrCreateHelperSketchPlane(helperZ);
                // The shared plane sits at the Z of the first helper created. A later helper whose
                // helperZ differs is still drawn on that plane.
                if (sp == null) return null;
                ModelCurve mc2 = _doc.Create.NewModelCurve(helperLine, sp);
                if (mc2 == null) return null;
                // Pinning guards the helper against accidental moves before cleanup.
                mc2.Pinned = true;
                // Apply the helper line style and the Comments tag so the
                // helper can be identified and purged later.
                var helperStyle = GetOrCreateHelperLineStyle();
                if (helperStyle != null) mc2.LineStyle = helperStyle;
                TagScaffolding(mc2, HelperCommentsTag);
                // Track for post-commit cleanup.
                _createdHelperIds.Add(mc2.Id);

                // Regenerate so the new curve's geometry reference is populated.
                try { _doc.Regenerate(); }
                catch (Autodesk.Revit.Exceptions.RegenerationFailedException) { throw; }
                catch { /* best effort — fall through to element-level */ }

                Reference helperRef = null;
                string helperRefType = "(null)";
                try
                {
                    helperRef = mc2.GeometryCurve?.Reference;
                    if (helperRef != null)
                        helperRefType = helperRef.ElementReferenceType.ToString();
                }
                catch { /* best effort — fall through to element-level */ }

                // A reference of type NONE cannot anchor a dimension, so it is replaced by an
                // element-level reference on the model curve.
                if (helperRef == null || helperRef.ElementReferenceType == ElementReferenceType.REFERENCE_TYPE_NONE)
                {
                    // Element-level reference fallback.
                    try
                    {
                        Reference refElem = new Reference(mc2);
                        if (refElem != null)
                        {
                            helperRef = refElem;
                            helperRefType = refElem.ElementReferenceType.ToString() +
                                            " (element-level)";
                        }
                    }
                    catch { /* fall through -> return null */ }
                }

                if (string.IsNullOrEmpty(LastDiagnostics.HelperRefType))
                    LastDiagnostics.HelperRefType = helperRefType;

                if (helperRef != null)
                    _helperRefCache[helperKey] = helperRef;
                return helperRef;
            }
            catch (Autodesk.Revit.Exceptions.RegenerationFailedException) { throw; }
            catch { return null; }
        }

        // Lazily get or create the SketchPlane for a given helper Z. Cached so
        // all helpers share one plane rather than spawning one per helper.
        private SketchPlane GetOrCreateHelperSketchPlane(double z)
        {
            // The z argument is used only when the plane is first created, and after that it is
            // ignored.
            if (_helperSketchPlane != null) return _helperSketchPlane;
            try
            {
                var plane = Plane.CreateByNormalAndOrigin(XYZ.BasisZ, new XYZ(0, 0, z));
                _helperSketchPlane = SketchPlane.Create(_doc, plane);
                // The plane is tracked with the helper curves so it is cleaned up together with
                // them.
                if (_helperSketchPlane != null) _createdHelperIds.Add(_helperSketchPlane.Id);
            }
            catch { }
            return _helperSketchPlane;
        }
        // -------------------------------------------------------------------
        //  FF_Point placement — one layout-point FamilyInstance per tracked
        //  element, placed at its centre on the view's level.
        // -------------------------------------------------------------------
        // Loads the family from the staged .rfa if it is not already in the
        // document, activates the symbol, then places, pins and tags one
        // instance per target and records it in the layout-point cache.

        private void PlaceLayoutPoints(
            List<Element> targets, string rfaPath)
        {
            // A missing or empty path places no points and raises no error.
            if (string.IsNullOrEmpty(rfaPath) || !System.IO.File.Exists(rfaPath)) return;

            // Reuse a symbol with the family name if one is already loaded.
            // Otherwise LoadFamily it from the staged path and grab the first type's symbol.
            FamilySymbol symbol = FindLayoutSymbol("FF_Point");
            if (symbol == null)
            {
                Family loadedFamily = null;
                try { _doc.LoadFamily(rfaPath, out loadedFamily); }
                catch (Autodesk.Revit.Exceptions.RegenerationFailedException) { throw; }
                catch { /* fall back to looking the family up by name */ }
                // LoadFamily can fail or return no family when a family with this name already
                // exists, so a lookup by name follows.
                if (loadedFamily == null)
                    loadedFamily = new FilteredElementCollector(_doc).OfClass(typeof(Family))
                        .Cast<Family>().FirstOrDefault(f => f.Name == "FF_Point");
                if (loadedFamily == null) return;
                symbol = FindLayoutSymbol("FF_Point");
                if (symbol == null)
                {
                    var firstTypeId = loadedFamily.GetFamilySymbolIds().FirstOrDefault();
                    // FirstOrDefault on an empty id set returns null, which is caught by the null
                    // check.
                    if (firstTypeId == null || firstTypeId == ElementId.InvalidElementId) return;
                    symbol = _doc.GetElement(firstTypeId) as FamilySymbol;
                }
                if (symbol == null) return;
            }
            if (!symbol.IsActive)
            {
                // An inactive symbol cannot be placed reliably, so it is activated and the
                // document regenerated first.
                symbol.Activate();
                try { _doc.Regenerate(); }
                catch (Autodesk.Revit.Exceptions.RegenerationFailedException) { throw; }
                catch { /* best effort */ }
            }

            // Place each point at the element's centre in XY, at the elevation
            // of the view's level (0 when the view has no level).
            double activeZ;
            Autodesk.Revit.DB.Level placementLevel = null;
            // View.GenLevel already covers plan views, so the ViewPlan branch only matters if the
            // first returns null.
            if (_view.GenLevel != null)
            {
                placementLevel = _view.GenLevel;
                activeZ = placementLevel.Elevation;
            }
            else if (_view is ViewPlan planView && planView.GenLevel != null)
            {
                placementLevel = planView.GenLevel;
                activeZ = placementLevel.Elevation;
            }
            else
            {
                activeZ = 0.0;
            }

            foreach (var e in targets)
            {
                var c = GetCenter(e);
                if (c == null) continue;
                // The element's own Z is dropped, so every point sits on the level's plane
                // regardless of the part's height.
                var pointAt = new XYZ(c.X, c.Y, activeZ);

                try
                {
                    FamilyInstance newInstance;
                    // Without a level the point is placed free-standing at Z 0.
                    if (placementLevel != null)
                    {
                        newInstance = _doc.Create.NewFamilyInstance(
                            pointAt, symbol, placementLevel, StructuralType.NonStructural);
                    }
                    else
                    {
                        newInstance = _doc.Create.NewFamilyInstance(
                            pointAt, symbol, StructuralType.NonStructural);
                    }

                    if (newInstance != null)
                    {
                        newInstance.Pinned = true;
                        TagScaffolding(newInstance, LayoutPointCommentsTag);
                        // A second call for the same element overwrites the cache entry, but the
                        // older instance stays listed in _layoutPointIds.
                        _layoutPointCache[e.Id.Value] = newInstance;
                        _layoutPointIds.Add(newInstance.Id);
                    }
                }
                catch (Autodesk.Revit.Exceptions.RegenerationFailedException) { throw; }
                catch { /* per-part tolerance — skip point, never fail the batch */ }
            }
        }

        // Find an already-loaded symbol for a given family name.
        // Returns null if absent.
        private FamilySymbol FindLayoutSymbol(string familyName)
        {
            var paramRefs = new FilteredElementCollector(_doc)
                .OfClass(typeof(FamilySymbol))
                .Cast<FamilySymbol>();
            // If several types share the family name, the first one the collector returns is used.
            return paramRefs.FirstOrDefault(s => s.FamilyName == familyName);
        }

        // Pick the reference for the given direction from a layout-point
        // FamilyInstance: the best-scoring line, else an arc, else a point,
        // searched over top-level, instance and symbol geometry.
        private Reference GetLayoutPointRef(FamilyInstance inst, DimDirection dir)
        {
            if (inst == null) return null;
            var opts = new Options
            {
                ComputeReferences = true,
                IncludeNonVisibleObjects = true,
                View = _view,
            };
            var geom = inst.get_Geometry(opts);
            if (geom == null) return null;

            Reference bestRef = null;
            double bestScore = -1.0;

            // The same curve can be seen in both instance and symbol geometry. Its symbol-space
            // reference only wins on a strictly higher score.
            foreach (GeometryObject go in geom)
            {
                // Search across all geometry layers (top-level objects +
                // instance geometry + symbol geometry).
                SearchGeomForLayoutRef(go, dir, ref bestRef, ref bestScore);
                var gi = go as GeometryInstance;
                if (gi != null)
                {
                    var iGeom = gi.GetInstanceGeometry();
                    if (iGeom != null)
                        foreach (GeometryObject io in iGeom)
                            SearchGeomForLayoutRef(io, dir, ref bestRef, ref bestScore);
                    var sGeom = gi.GetSymbolGeometry();
                    if (sGeom != null)
                        foreach (GeometryObject so in sGeom)
                            SearchGeomForLayoutRef(so, dir, ref bestRef, ref bestScore);
                }
            }

            if (bestRef == null)
            {
                // Fallback — whole-instance ref.
                try
                {
                    bestRef = new Reference(inst);
                }
                catch { }
            }
            return bestRef;
        }

        // Per-object scoring for GetLayoutPointRef. Lines score by how
        // perpendicular they are to the dim direction; arcs and points are
        // only taken when nothing better has been found.
        private static void SearchGeomForLayoutRef(GeometryObject gObj, DimDirection dir,
                                                    ref Reference bestRef, ref double bestScore)
        {
            if (gObj is Line ln && ln.Reference != null)
            {
                var d = ln.Direction.Normalize();
                // For a unit direction, |d.Y| is 1 for a line along Y, which is the ideal anchor
                // for an X dim. This uses world axes, not the view axes used elsewhere.
                double alignment = dir == DimDirection.X ? Math.Abs(d.Y) : Math.Abs(d.X);
                if (alignment > bestScore)
                {
                    bestScore = alignment;
                    bestRef = ln.Reference;
                }
            }
            else if (gObj is Arc arc && arc.Reference != null)
            {
                // Arcs and points only fill an empty slot. Any later line with an alignment above
                // 0.1 or 0.05 replaces them.
                if (bestRef == null)
                {
                    bestRef = arc.Reference;
                    bestScore = 0.1;
                }
            }
            else if (gObj is Point pt && pt.Reference != null)
            {
                if (bestRef == null)
                {
                    bestRef = pt.Reference;
                    bestScore = 0.05;
                }
            }
        }

        // Prefer the first FabricationPart connector origin for tracked
        // elements; fall back to the LocationCurve start point then the
        // element's LocationPoint.
        private static XYZ GetPartXY(Element elem)
        {
            if (elem is FabricationPart fp && fp.ConnectorManager != null)
            {
                foreach (Connector conn in fp.ConnectorManager.Connectors)
                {
                    // A connector origin is an end of the part, not its middle, so helpers are
                    // placed at the part's first connector.
                    if (conn?.Origin != null) return conn.Origin;
                }
            }
            if (elem.Location is LocationCurve lc && lc.Curve != null)
            {
                try { return lc.Curve.GetEndPoint(0); } catch { }
            }
            if (elem.Location is LocationPoint lp)
                return lp.Point;
            return null;
        }

        // Helper Z: on plan views, the top clip plane's level elevation plus
        // its offset; otherwise the view origin's Z; 0 if neither is available.
        private double GetHelperZ()
        {
            try
            {
                var plan = _view as ViewPlan;
                if (plan != null)
                {
                    var range = plan.GetViewRange();
                    var topLevelId = range.GetLevelId(PlanViewPlane.TopClipPlane);
                    double topOffset = range.GetOffset(PlanViewPlane.TopClipPlane);
                    // A top clip plane set to unlimited has no level id, so the code falls through
                    // to the view origin.
                    if (topLevelId != null && topLevelId != ElementId.InvalidElementId)
                    {
                        if (_doc.GetElement(topLevelId) is Level topLevel)
                            return topLevel.Elevation + topOffset;
                    }
                }
            }
            catch
            { }

            try
            {
                return _view.Origin.Z;
            }
            catch
            { }
            return 0.0;
        }

        // Returns true if the given curve is not a Line, or if the Line runs
        // (mostly) within the view plane, i.e. nearly perpendicular to the
        // view direction.
        private bool CurveLiesInViewPlane(Curve curve)
        {
            try
            {
                if (!(curve is Line line)) return true;
                var viewDir = _view.ViewDirection;
                if (viewDir == null || viewDir.IsZeroLength()) return true;
                var lineDir = line.Direction;
                // A dot product below 0.3 means the line is within about 17 degrees of the view
                // plane.
                return Math.Abs(lineDir.DotProduct(viewDir.Normalize())) < 0.3;
            }
            catch { return true; }
        }

        // Walks the element's geometry looking for a face reference usable for
        // the dim direction. When useView=true the geometry is read for _view.
        private Reference TryRefFromGeometry(Element elem, bool useView, DimDirection dir)
        {
            try
            {
                var opts = new Options { ComputeReferences = true };
                if (useView) opts.View = _view;
                var geom = elem.get_Geometry(opts);
                if (geom == null) return null;

                foreach (GeometryObject obj in geom)
                {
                    var reference = FindReferenceInGeom(obj, dir);
                    if (reference != null) return reference;
                }
            }
            catch { }
            return null;
        }

        // Inspects a single GeometryObject — extracts a face reference from a
        // Solid. GeometryInstance objects are searched through their instance
        // geometry, recursing into nested instances.
        private Reference FindReferenceInGeom(GeometryObject obj, DimDirection dir)
        {
            if (obj is GeometryInstance gi)
            {
                Reference curveRef = null;
                foreach (GeometryObject so in gi.GetInstanceGeometry())
                {
                    // The first solid that yields a face reference wins. A solid without one is
                    // skipped, even though a curve or nested instance after it might match.
                    if (so is Solid solid2 && solid2.Faces.Size > 0)
                    {
                        var candidateRef = FindFaceRef(solid2, dir);
                        if (candidateRef == null) continue;
                        return candidateRef;
                    }
                    // curveRef keeps only the first curve reference, and it is never returned.
                    if (so is Curve curve && curve.Reference != null && curveRef == null)
                        curveRef = curve.Reference;
                    else if (so is GeometryInstance nested)
                    {
                        var r = FindReferenceInGeom(nested, dir);
                        if (r != null) return r;
                    }
                }
                return null;
            }
            // Raw Solid path (no instance wrapper).
            if (obj is Solid solid) { if (solid.Faces.Size > 0) return FindFaceRef(solid, dir); return null; }
            return null;
        }

        // -------------------------------------------------------------------
        //  Helper: find a face reference on the solid.
        // -------------------------------------------------------------------
        // A cylindrical face is returned right away. Otherwise picks the face
        // whose centre lies closest to the solid's centroid along the dim
        // direction, provided that distance is at most 1 ft.
        private Reference FindFaceRef(Solid solid, DimDirection dir)
        {
            Reference bestRef = null;
            double bestDim = double.MaxValue;
            XYZ centroid = null;
            try { centroid = solid.ComputeCentroid(); }
            catch { /* fall through with null centroid → default score */ }
            var dirVec = dir == DimDirection.Y ? _viewUp : _viewRight;

            foreach (Face face in solid.Faces)
            {
                if (face?.Reference == null) continue;
                // A cylindrical face is taken at once, before any scoring, so a round part anchors
                // on its first cylindrical face.
                if (face is CylindricalFace) return face.Reference;

                // Score: |(faceCentre − bodyCentroid) · dirVec|.
                // Smaller score = face sits closer to the body's centre along dir.
                double score = 0.5;
                if (centroid != null)
                {
                    try
                    {
                        var uvBB = face.GetBoundingBox();
                        var uv = (uvBB.Min + uvBB.Max) * 0.5;
                        XYZ fc = face.Evaluate(uv) - centroid;
                        // The face centre is taken at the UV box midpoint. On a trimmed face that
                        // point can lie outside the face itself.
                        score = Math.Abs(fc.X * dirVec.X + fc.Y * dirVec.Y + fc.Z * dirVec.Z);
                    }
                    catch { }
                }
                if (score < bestDim) { bestDim = score; bestRef = face.Reference; }
            }
            // The 1.0 cutoff is 1 ft. With no centroid every face scores 0.5, so the first face
            // that has a reference is returned.
            return bestDim <= 1.0 ? bestRef : null;
        }

        // Helper: return the reference of the first edge that has one.
        private static Reference FindEdgeRef(Solid solid)
        {
            foreach (Edge edge in solid.Edges)
            {
                if (edge?.Reference != null) return edge.Reference;
            }
            return null;
        }

        // Position of the element's LocationCurve midpoint (or bbox center if no curve).
        private static XYZ GetCenter(Element elem)
        {
            if (elem.Location is LocationCurve lc && lc.Curve != null)
                return lc.Curve.Evaluate(0.5, true);
            if (elem.Location is LocationPoint lp)
                return lp.Point;
            // Passing null reads the model bounding box, not a view-specific one.
            BoundingBoxXYZ bb = elem.get_BoundingBox(null);
            return bb != null ? (bb.Min + bb.Max) * 0.5 : null;
        }

        // 2D projection distance (X-Y plane) between a point and a curve.
        private static double DistanceToCurveXY(XYZ point, Curve curve)
        {
            try
            {
                // The query point is moved to the curve start's Z so that height does not affect
                // the closest point found. Only the XY gap is returned.
                var bound = EnsureBound(curve) ?? curve;
                // Any failure gives double.MaxValue, so a caller looking for the minimum distance
                // ignores this curve.
                var cp = FentaRel.Helpers.GeometryHelper.ClosestPointOnCurve(
                    new XYZ(point.X, point.Y, bound.GetEndPoint(0).Z), bound);
                return Math.Sqrt((point.X - cp.X) * (point.X - cp.X)
                               + (point.Y - cp.Y) * (point.Y - cp.Y));
            }
            catch { return double.MaxValue; }
        }

        // X-value where a line crosses the given Y.
        private static double CurveXAtY(Curve curve, double y)
        {
            var bound = EnsureBound(curve) ?? curve;
            if (bound is Line line)
            {
                var s = line.GetEndPoint(0);
                var e = line.GetEndPoint(1);
                double dy = e.Y - s.Y;
                // A near-horizontal line has no single crossing, so its start X is returned.
                if (Math.Abs(dy) < 1e-9) return s.X;
                double t = (y - s.Y) / dy;
                // t is not clamped, so the line is extended. For example, from (0,0) to (2,4) at y
                // = 8 gives t = 2 and x = 4.
                return s.X + t * (e.X - s.X);
            }
            return FentaRel.Helpers.GeometryHelper.ClosestPointOnCurve(new XYZ(0, y, 0), bound).X;
        }

        // Y-value where a line crosses the given X.
        private static double CurveYAtX(Curve curve, double x)
        {
            var bound = EnsureBound(curve) ?? curve;
            if (bound is Line line)
            {
                var s = line.GetEndPoint(0);
                var e = line.GetEndPoint(1);
                double dx = e.X - s.X;
                // A near-vertical line has no single crossing, so its start Y is returned.
                if (Math.Abs(dx) < 1e-9) return s.Y;
                double t = (x - s.X) / dx;
                return s.Y + t * (e.Y - s.Y);
            }
            return FentaRel.Helpers.GeometryHelper.ClosestPointOnCurve(new XYZ(x, 0, 0), bound).Y;
        }

        // Return element list sorted by X center (for X-dimension sweep).
        private static List<Element> SortedByX(IEnumerable<Element> parts)
        {
            return parts
                .OrderBy(p => GetCenter(p)?.X ?? double.MaxValue)
                .Where(p => GetCenter(p) != null)
                .ToList();
        }

        // Return element list sorted by Y center (for Y-dimension sweep).
        private static List<Element> SortedByY(IEnumerable<Element> parts)
        {
            return parts
                .OrderBy(p => GetCenter(p)?.Y ?? double.MaxValue)
                .Where(p => GetCenter(p) != null)
                .ToList();
        }
    }
}
