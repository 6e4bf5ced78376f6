/*
 * Dimensions placed sleeves to their nearest straight grid or stud wall, and places footing
 * sleeves where selected pipes pass through structural hosts. For dimensions, the sleeve end comes
 * from GetSleeveDimRef and the datum end from a grid or wall reference. BuildDimLine builds the
 * line and TryCreateDim creates the dimension, reusing the dimension type cached by
 * GetLinearDimensionTypeId. PlaceFootingSleeves needs an open transaction and gathers hosts once
 * through CollectFootingHosts. For each pipe it measures crossings, filters out duplicates or
 * queues replacements, and commits the result in its own sub-transaction. It reports the outcome
 * through LastFootingNote and LastFootingHasWarnings.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.IO.Compression;
using System.Threading;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using Autodesk.Revit.UI.Selection;
using FentaRel.Helpers;
using FentaRel.Models;
using Microsoft.Win32;
using OpenMcdf;
using DB = Autodesk.Revit.DB;
using UI = Autodesk.Revit.UI;
using Color = Autodesk.Revit.DB.Color;
using Point = Autodesk.Revit.DB.Point;
using WinFormsTimer = System.Windows.Forms.Timer;

namespace FentaRel.Services
{
    // ========================================================================
    //  SLEEVE SERVICE - State holder
    // ========================================================================

    public partial class SleeveService
    {
        /// <summary>
        /// Returns the reference used for the sleeve end of a linear dimension.
        /// Round family sleeves use their centre left/right or front/back reference.
        /// Other elements use, in order: a cylindrical face whose axis lies across
        /// the measure axis, a planar face well aligned with the measure axis, any
        /// cylindrical face, the best planar face, and finally the element itself.
        /// </summary>
        private static Reference GetSleeveDimRef(Autodesk.Revit.DB.Element sleeve, DB.XYZ dimPerp)
        {
            // A null sleeve returns null, and both dimension callers treat that as a failure and
            // create no dimension.
            if (sleeve == null) return null;

            // Family instances never reach the face search below; they get either a round centre
            // reference or the whole-element reference.
            DB.FamilyInstance fi = sleeve as DB.FamilyInstance;
            if (fi != null)
            {
                // Round sleeve: use the family's centre reference planes.
                if (IsRoundSleeveInstance(fi))
                {
                    // CenterLeftRight is tried first; CenterFrontBack is used only when the first
                    // gives no reference or throws.
                    foreach (FamilyInstanceReferenceType t in new[] {
                        FamilyInstanceReferenceType.CenterLeftRight,
                        FamilyInstanceReferenceType.CenterFrontBack
                    })
                    {
                        // A failed lookup is swallowed so the next reference type, and then the
                        // element reference, can still be tried.
                        try
                        {
                            IList<Reference> refs = fi.GetReferences(t);
                            if (refs != null && refs.Count > 0) return refs[0];
                        }
                        catch { }
                    }
                }

                // Reached by non-round instances and by round ones whose centre references are
                // unavailable.
                return new Reference(sleeve);
            }

            // Non-FamilyInstance (e.g. DirectShape): pick the best face on its
            // computed geometry, falling back to the element reference.
            try
            {
                // ComputeReferences makes each face carry a Reference that NewDimension can
                // accept.
                Options opts = new Options { ComputeReferences = true, DetailLevel = ViewDetailLevel.Fine };
                GeometryElement geom = sleeve.get_Geometry(opts);
                if (geom != null)
                {
                    Reference best = null;
                    // Starting at 0 means a planar face becomes best only if its normal is not
                    // exactly perpendicular to the measure axis.
                    double bestDot = 0.0;
                    Reference circleRef = null;  // fallback: first cylindrical face
                    Reference capRef = null;     // cylindrical face whose axis lies across the measure axis

                    // Only Solid objects are searched; curves, instances and other geometry are
                    // skipped.
                    foreach (GeometryObject go in geom)
                    {
                        Solid solid = go as Solid;
                        if (solid?.Faces == null) continue;
                        foreach (Face face in solid.Faces)
                        {
                            if (face?.Reference == null) continue;
                            // Non-planar faces are handled in this branch and never compete for
                            // the planar best.
                            if (!(face is PlanarFace pf))
                            {
                                if (face is CylindricalFace cf) {
                                    if (circleRef == null) circleRef = face.Reference;
                                    // The first qualifying cylinder wins. A dot below 0.5 puts the
                                    // axis more than 60 degrees from dimPerp: a vertical axis
                                    // (0,0,1) against a horizontal dimPerp scores 0 and qualifies,
                                    // while an axis parallel to dimPerp scores 1 and does not.
                                    if (capRef == null) {
                                        try {
                                            DB.XYZ axp = cf.Axis;
                                            if (axp != null && axp.GetLength() > 1e-9 && System.Math.Abs(axp.Normalize().DotProduct(dimPerp)) < 0.5)
                                                capRef = face.Reference;
                                        } catch { }
                                    }
                                }
                                continue;
                            }
                            // The absolute value makes opposite faces equal, so a normal (0,-1,0)
                            // against dimPerp (0,1,0) scores 1, the best possible.
                            double dot = Math.Abs(pf.FaceNormal.DotProduct(dimPerp));
                            if (dot > bestDot) { bestDot = dot; best = face.Reference; }
                        }
                    }

                    // The cross-axis cylinder outranks even a perfectly aligned planar face.
                    if (capRef != null) return capRef;
                    // A planar face nearly perpendicular to the measure axis.
                    if (best != null && bestDot >= 0.85) return best;
                    if (circleRef != null) return circleRef;  // round: any cylindrical face
                    // Reached only when no cylinder exists and the best planar face scored between
                    // 0 and 0.85.
                    if (best != null) return best;  // weak side face
                }
            }
            catch { }

            // Covers null geometry, solids without referenced faces, and any exception during the
            // search.
            return new Reference(sleeve);
        }

        /// <summary>
        /// The family name is lowercased first, so the test is case-insensitive and matches
        /// anywhere in the name. A missing symbol or family gives an empty string and therefore
        /// false.
        /// </summary>
        private static bool IsRoundSleeveInstance(Autodesk.Revit.DB.FamilyInstance fi)
        {
            // A "round" sleeve is one whose family name mentions round or pipe.
            try
            {
                string fam = (fi?.Symbol?.Family?.Name ?? "").ToLowerInvariant();
                return fam.Contains("round") || fam.Contains("pipe");
            }
            catch { return false; }
        }

        /// <summary>
        /// Picks the straight grid whose infinite line lies closest to the sleeve point and
        /// dimensions the perpendicular distance from it. Returns false without creating anything
        /// when no grid qualifies, a reference is missing or the line would be degenerate.
        /// </summary>
        private bool TryDimSleeveToNearestGrid(
            DB.View view,
            DB.Element sleeve,
            DB.XYZ sleevePt,
            IList<DB.Grid> grids)
        {
            DB.Grid bestGrid = null;
            double bestDist  = double.PositiveInfinity;
            DB.XYZ datumProj = null;
            foreach (DB.Grid g in grids)
            {
                // Curved grids are skipped here, so only straight grids can be chosen even though
                // GetGridGeoRef also accepts arcs.
                DB.Line gl = g.Curve as DB.Line;
                if (gl == null) continue;
                double d;
                // Distance is to the infinite line, so a short grid segment far from the sleeve
                // can still be the nearest.
                DB.XYZ proj = ProjectPointOntoLine(sleevePt, gl, out d);
                // Strict less-than keeps the first grid in list order when distances tie.
                if (d < bestDist)
                {
                    bestDist  = d;
                    bestGrid  = g;
                    datumProj = proj;
                }
            }

            if (bestGrid == null || datumProj == null)
                return false;

            // DATUM reference: the grid's own geometry curve reference
            // (get_Geometry + ComputeReferences).
            Reference gridRef = GetGridGeoRef(bestGrid);
            if (gridRef == null)
            {
                DiagLog("   DIM: grid " + bestGrid.Id + " has no geometric reference — skipped");
                return false;
            }

            // The grid direction is rotated 90 degrees in plan, so (1,0,0) gives (0,1,0). A
            // vertical direction gives zero length and is rejected next.
            DB.XYZ gDir = (bestGrid.Curve as DB.Line).Direction;
            DB.XYZ dPerp3 = new DB.XYZ(-gDir.Y, gDir.X, 0);
            if (dPerp3.GetLength() < 1e-6) return false;
            dPerp3 = dPerp3.Normalize();

            // Sleeve reference matched to the measure axis (see GetSleeveDimRef).
            // The dimension MUST reference the sleeve.
            Reference sleeveRef = GetSleeveDimRef(sleeve, dPerp3);
            if (sleeveRef == null) return false;

            // The axis is flipped to point from datum to sleeve, which keeps BuildDimLine's offset
            // positive. For example, a sleeve at y=-5 from a grid along X turns (0,1,0) into
            // (0,-1,0).
            if ((sleevePt - datumProj).DotProduct(dPerp3) < 0)
                dPerp3 = dPerp3.Negate();

            DB.Line dimLine  = BuildDimLine(datumProj, sleevePt, dPerp3, gDir);
            if (dimLine == null) { DiagLog("   DIM: degenerate dim line — skipped"); return false; }
            // The datum reference goes first and the sleeve second; the label is used only in log
            // messages.
            DB.ReferenceArray refs = new DB.ReferenceArray();
            refs.Append(gridRef);
            refs.Append(sleeveRef);
            return TryCreateDim(view, dimLine, refs, "grid " + bestGrid.Id);
        }

        /// <summary>
        /// Follows the same steps as TryDimSleeveToNearestGrid but measures to stud-wall world
        /// lines and uses the wall centerline as the datum.
        /// </summary>
        private bool TryDimSleeveToNearestStudWall(
            DB.View view,
            DB.Element sleeve,
            DB.XYZ sleevePt,
            IList<DimWallEntry> walls)
        {
            DimWallEntry bestEntry = null;
            double bestDist        = double.PositiveInfinity;
            DB.XYZ datumProj       = null;
            foreach (DimWallEntry entry in walls)
            {
                // Entries without a world line are skipped and cannot be chosen.
                if (entry?.WorldLine == null) continue;
                double d;
                DB.XYZ proj = ProjectPointOntoLine(sleevePt, entry.WorldLine, out d);
                if (d < bestDist)
                {
                    bestDist  = d;
                    bestEntry = entry;
                    datumProj = proj;
                }
            }

            if (bestEntry == null || datumProj == null)
                return false;

            // DATUM reference = the stud wall's centerline reference, read from its
            // geometry (the location curve carries none); for a linked wall it is
            // converted with CreateLinkReference(link).
            Reference wallRef = null;
            try
            {
                // A linked wall's centerline reference is taken from the linked document. It has to
                // be converted with the link instance before it can be used in this view.
                Reference hostCurve = GeometryHelper.GetWallCenterlineRef(bestEntry.Wall);
                // A reference from a linked document is converted through its link instance; a
                // host-document wall reference is used as it is.
                if (hostCurve != null)
                    wallRef = bestEntry.LinkInstance != null ? hostCurve.CreateLinkReference(bestEntry.LinkInstance) : hostCurve;
            }
            catch { wallRef = null; }
            // The dimension is abandoned when the reference lookup returns null or throws.
            if (wallRef == null)
            {
                DiagLog("   DIM: wall " + bestEntry.Wall?.Id + " has no geometric curve reference — skipped");
                return false;
            }

            // The measure axis is the wall direction rotated 90 degrees in plan, the same
            // construction as the grid case.
            DB.XYZ wDir = bestEntry.WorldLine.Direction;
            DB.XYZ dPerp2 = new DB.XYZ(-wDir.Y, wDir.X, 0);
            if (dPerp2.GetLength() < 1e-6) return false;
            dPerp2 = dPerp2.Normalize();

            // Sleeve reference matched to the measure axis (see GetSleeveDimRef).
            // The dimension MUST reference the sleeve.
            Reference sleeveRef = GetSleeveDimRef(sleeve, dPerp2);
            if (sleeveRef == null) return false;

            // The axis is flipped toward the sleeve so the dimension line runs from the wall
            // toward the sleeve.
            if ((sleevePt - datumProj).DotProduct(dPerp2) < 0)
                dPerp2 = dPerp2.Negate();

            DB.Line dimLine  = BuildDimLine(datumProj, sleevePt, dPerp2, wDir);
            if (dimLine == null) { DiagLog("   DIM: degenerate dim line — skipped"); return false; }
            DB.ReferenceArray refs = new DB.ReferenceArray();
            refs.Append(wallRef);
            refs.Append(sleeveRef);
            return TryCreateDim(view, dimLine, refs, "wall " + bestEntry.Wall?.Id);
        }

        /// <summary>
        /// The grid's own geometry curve reference (line or arc).
        /// ComputeReferences ⇒ valid .Reference.
        /// </summary>
        private DB.Reference GetGridGeoRef(DB.Grid grid)
        {
            // Returns the first Line or Arc in the grid geometry that has a reference, or null.
            // IncludeNonVisibleObjects keeps non-visible geometry in the search.
            if (grid == null) return null;
            try
            {
                Options opts = new Options { ComputeReferences = true, IncludeNonVisibleObjects = true };
                GeometryElement geom = grid.get_Geometry(opts);
                if (geom == null) return null;
                foreach (GeometryObject go in geom)
                {
                    // Line is checked before Arc for each object; any other geometry type is
                    // passed over.
                    if (go is Autodesk.Revit.DB.Line l && l.Reference != null) return l.Reference;
                    if (go is Autodesk.Revit.DB.Arc  a && a.Reference != null) return a.Reference;
                }
            }
            catch { }
            return null;
        }

        /// <summary>
        /// Dim line along the measure axis, extending 0.1 ft past the datum and the
        /// sleeve point, shifted 3 ft along the datum direction.
        /// </summary>
        private static DB.Line BuildDimLine(DB.XYZ datumProj, DB.XYZ sleevePt,
                                            DB.XYZ measureAxis, DB.XYZ datumDir)
        {
            // Any exception returns null, which callers log as a degenerate dimension line.
            try
            {
                if (datumProj == null || sleevePt == null || measureAxis == null) return null;
                DB.XYZ ax = measureAxis.Normalize();
                // d0 is the datum's position on the axis, always 0 because the axis starts at
                // datumProj.
                double d0 = 0.0;
                // This is the signed sleeve offset. With the datum at the origin, the sleeve at
                // (0,4,0) and the axis (0,1,0), s is 4, so a ends at y=-0.1 and b at y=4.1.
                double s  = (sleevePt - datumProj).DotProduct(ax);
                // A sleeve lying on the datum would give a zero-length measurement, so null is
                // returned instead.
                if (Math.Abs(s - d0) < 1e-6) return null;
                DB.XYZ a = datumProj + ax * (d0 - 0.1);
                DB.XYZ b = datumProj + ax * (s  + 0.1);
                if (datumDir != null && !datumDir.IsZeroLength())
                {
                    // The shift runs parallel to the datum, so the measured distance is unchanged.
                    // In the example above with datum direction (1,0,0), the line becomes
                    // (3,-0.1,0) to (3,4.1,0).
                    DB.XYZ shift = datumDir.Normalize() * 3.0;
                    a = a + shift;
                    b = b + shift;
                }
                if (a.DistanceTo(b) < 1e-6) return null;
                return DB.Line.CreateBound(a, b);
            }
            catch { return null; }
        }

        /// <summary>One linear dim with full rejection reasons (NULL vs throw).</summary>
        private bool TryCreateDim(DB.View view, DB.Line dimLine, DB.ReferenceArray refs, string datumLabel)
        {
            // An exception and a null result are logged separately, and both return false.
            try
            {
                ElementId typeId = GetLinearDimensionTypeId();
                // The typed overload is used when a linear type was found; otherwise the
                // three-argument overload applies the default type.
                DB.Dimension dim = (typeId != ElementId.InvalidElementId)
                    ? _doc.Create.NewDimension(view, dimLine, refs, _doc.GetElement(typeId) as DB.DimensionType)
                    : _doc.Create.NewDimension(view, dimLine, refs);
                if (dim == null)
                {
                    DiagLog("   DIM: Revit returned NULL for " + datumLabel + " (refs rejected, no exception)");
                    return false;
                }
                return true;
            }
            catch (System.Exception ex)
            {
                DiagLog($"   DIM: {datumLabel} THREW {ex.GetType().Name}: {ex.Message}");
                return false;
            }
        }

        /// <summary>
        /// Pick a linear DimensionType → ElementId, preferring names containing
        /// "Shop", then "Linear"; return invalid if none (caller uses the 3-arg
        /// overload with the default type). The result is cached.
        /// </summary>
        private ElementId GetLinearDimensionTypeId()
        {
            // The cache holds for the life of this service instance. A failed search is cached as
            // well, so it is never repeated.
            if (_dimTypeResolved)
                return _dimTypeIdCache;

            ElementId result = ElementId.InvalidElementId;
            try
            {
                var types = new FilteredElementCollector(_doc)
                    .OfClass(typeof(DB.DimensionType))
                    .Cast<DB.DimensionType>()
                    .Where(dt =>
                    {
                        // Types whose StyleType throws are dropped rather than aborting the
                        // search.
                        try { return dt.StyleType == DB.DimensionStyleType.Linear; }
                        catch { return false; }
                    })
                    .OrderBy(dt =>
                        dt.Name.IndexOf("Shop", StringComparison.OrdinalIgnoreCase) >= 0 ? 0 :
                        dt.Name.IndexOf("Linear", StringComparison.OrdinalIgnoreCase) >= 0 ? 1 : 2)
                    .ToList();

                // An empty list gives InvalidElementId, which TryCreateDim treats as "use the
                // default type".
                result = types.FirstOrDefault()?.Id ?? ElementId.InvalidElementId;
            }
            catch { }

            _dimTypeIdCache = result;
            _dimTypeResolved = true;
            return result;
        }

        /// <summary>Nearest point ON an infinite line to pt; out param dist.</summary>
        private static DB.XYZ ProjectPointOntoLine(DB.XYZ pt, DB.Line line, out double dist)
        {
            // The line direction is a unit vector, so s is the signed distance along the infinite
            // line and the foot can fall outside the endpoints. With a line from (0,0,0) to
            // (10,0,0) and pt (12,3,0), s is 12, the foot is (12,0,0) and dist is 3.
            DB.XYZ p0  = line.GetEndPoint(0);
            DB.XYZ dir = line.Direction;
            double s   = (pt - p0).DotProduct(dir);
            DB.XYZ foot = p0 + dir * s;
            dist = pt.DistanceTo(foot);
            return foot;
        }

        /// <summary>Horizontal (XY-plane) distance from pt to the nearest point on a bounded segment.</summary>
        private static double HorizontalDistToSegment(DB.XYZ pt, DB.Line line)
        {
            // Z is ignored and t is clamped to [0,1], so the nearest point stays on the segment; a
            // zero-length segment uses p0. With a segment from (0,0) to (10,0) and pt (12,3), t is
            // 1.2, clamped to 1, giving about 3.606.
            DB.XYZ p0 = line.GetEndPoint(0);
            DB.XYZ p1 = line.GetEndPoint(1);
            double dx = p1.X - p0.X, dy = p1.Y - p0.Y;
            double segLenSq = dx*dx + dy*dy;
            double t = segLenSq > 1e-12 ? ((pt.X - p0.X)*dx + (pt.Y - p0.Y)*dy) / segLenSq : 0.0;
            if (t < 0) t = 0; else if (t > 1) t = 1;
            double nx = p0.X + dx*t, ny = p0.Y + dy*t;
            double rx = pt.X - nx, ry = pt.Y - ny;
            return Math.Sqrt(rx*rx + ry*ry);
        }
        internal static bool IsFootingSleeve(Autodesk.Revit.DB.Element sleeve)
        {
            // The instance Comments value decides footing status through FootingSleevePolicy; a
            // missing element or parameter, or any exception, counts as not a footing sleeve.
            try { return FootingSleevePolicy.IsFootingComments(sleeve?.get_Parameter(Autodesk.Revit.DB.BuiltInParameter.ALL_MODEL_INSTANCE_COMMENTS)?.AsString()); }
            catch { return false; }
        }

        // Footing sleeves take only straight pipes and fabrication pipework.
        internal static bool SupportsFootingSleeve(Autodesk.Revit.DB.Element element)
        {
            // Every Pipe qualifies. A FabricationPart qualifies only when its category id,
            // compared as a long, is fabrication pipework.
            return element is Autodesk.Revit.DB.Plumbing.Pipe || (element is Autodesk.Revit.DB.FabricationPart
                && element.Category?.Id is Autodesk.Revit.DB.ElementId categoryId
                && ElementIdCompat.IntegerValueCompat(categoryId) == (long)Autodesk.Revit.DB.BuiltInCategory.OST_FabricationPipework);
        }

        /// <summary>
        /// Reset at the start of each PlaceFootingSleeves call and set when skips, failures,
        /// retained sleeves or stale sizes occurred.
        /// </summary>
        public bool LastFootingHasWarnings { get; private set; }

        /// <summary>
        /// Returns the ids of sleeves committed in this call. Progress runs from 0 to 95 percent
        /// during the pipe loop and reports 100 at the end.
        /// </summary>
        public IList<Autodesk.Revit.DB.ElementId> PlaceFootingSleeves(IList<Autodesk.Revit.DB.Element> pipes, bool replaceExisting = false, Action<int, string, string> progress = null)
        {
            LastFootingNote = "";
            LastFootingHasWarnings = false;
            var created = new List<Autodesk.Revit.DB.ElementId>();
            // An empty selection returns before settings validation, the transaction check and
            // type preparation.
            if (pipes == null || pipes.Count == 0)
            {
                LastFootingNote = "Select straight plumbing or piping segments first; no model-wide scan was run.";
                LastFootingHasWarnings = true;
                return created;
            }
            // Invalid extension values throw before any model change.
            if (!FootingSleevePolicy.Finite(_settings.FootingExtensionInches) || _settings.FootingExtensionInches < 0 || _settings.FootingExtensionInches > 48)
                throw new InvalidOperationException("Footing sleeve extension must be between 0 and 48 inches at each end.");
            // Each pipe's SubTransaction below can only start inside an already open transaction.
            if (!_doc.IsModifiable)
                throw new InvalidOperationException("Footing placement requires an active Revit transaction.");
            // Nulls and negative ids are dropped, and repeated ids keep their first element.
            var pipeSet = pipes
                .Where(x => x != null && x.Id.Value >= 0)
                .GroupBy(x => x.Id.Value)
                .Select(x => x.First())
                .ToList();

            bool unavailableFootingLinks;
            // Hosts and link availability are gathered once and shared by all pipes.
            var hosts = CollectFootingHosts(out unavailableFootingLinks);
            // This list is built once before the loop, so sleeves created during this call are not
            // added to it.
            var existingFootingSleeves = new FilteredElementCollector(_doc)
                .WherePasses(SleeveClassFilter())
                .ToElements()
                .Where(IsFootingSleeve)
                .ToList();
            new SpoolParameterService(_doc.Application, _doc).EnsureSpoolParametersBound();
            PrepareSleeveTypes();
            // These counters feed the summary note and the warnings flag.
            int nonLine = 0, unavailablePipes = 0, noCross = 0, duplicates = 0, failures = 0, replaced = 0, unsafeOwned = 0, staleSize = 0;
            var fails = new List<string>();
            for (int i = 0; i < pipeSet.Count; i++)
            {
                var pipe = pipeSet[i];
                // With 10 pipes and i=5, this reports 95*5/10 = 47. Max(1, …) prevents division by
                // zero.
                if (progress != null)
                    progress((int)(95L * i / System.Math.Max(1, pipeSet.Count)), "Checking footing penetrations…", $"{i + 1} / {pipeSet.Count} selected · {created.Count} placed");
                Autodesk.Revit.DB.XYZ writtenStart, writtenEnd;
                // Selections without a usable straight axis are counted as nonLine and skipped.
                if (!TryFootingPipeAxis(pipe, out writtenStart, out writtenEnd)) { nonLine++; continue; }
                double diameter;
                try { diameter = FootingDiameter(pipe); }
                catch (System.Exception ex) { unavailablePipes++; fails.Add(pipe.Id + ": " + ex.Message); continue; }
                var candidates = new List<FootingCandidate>();
                bool unavailable = unavailableFootingLinks;
                // This is the axis-aligned box spanning the two pipe end points, used for cheap
                // host rejection.
                var pointerBox = new Autodesk.Revit.DB.BoundingBoxXYZ { Min = new Autodesk.Revit.DB.XYZ(Math.Min(writtenStart.X, writtenEnd.X), Math.Min(writtenStart.Y, writtenEnd.Y), Math.Min(writtenStart.Z, writtenEnd.Z)), Max = new Autodesk.Revit.DB.XYZ(Math.Max(writtenStart.X, writtenEnd.X), Math.Max(writtenStart.Y, writtenEnd.Y), Math.Max(writtenStart.Z, writtenEnd.Z)) };
                foreach (var host in hosts)
                {
                    // The box test is padded by the pipe radius, so only hosts that could touch
                    // the pipe get the exact crossing measurement.
                    if (!BoxesOverlap(pointerBox, host.Box, diameter * 0.5)) continue;
                    // A failure on one host marks the pipe unavailable, but the remaining hosts
                    // are still measured.
                    try { candidates.AddRange(MeasureFootingCrossings(host, writtenStart, writtenEnd, diameter)); }
                    catch (System.Exception ex) { unavailable = true; fails.Add(pipe.Id + " / host " + host.Element.Id + ": " + ex.Message); }
                }
                // Each candidate's identity records this pipe's UniqueId as its parent.
                foreach (var candidate in candidates) candidate.Identity.ParentUid = pipe.UniqueId;
                // Under Replace, a pipe with any unavailable host or link is skipped so its old
                // sleeves stay; an unavailable structural link therefore skips every pipe. Without
                // Replace, the measured candidates still proceed.
                if (unavailable) { unavailablePipes++; if (replaceExisting) continue; }
                if (candidates.Count == 0) noCross++;
                var owned = existingFootingSleeves.Where(s => BelongsTo(s, pipe)).ToList();
                // One owned sleeve with incomplete identity blocks replacement for the whole pipe.
                if (replaceExisting && owned.Any(s => !FootingSleevePolicy.HasCompleteIdentity(s))) {
                    unavailablePipes++; fails.Add(pipe.Id + ": existing footing sleeve ownership is incomplete; previous sleeves were retained."); continue;
                }
                if (replaceExisting)
                {
                    // Only owned sleeves that may be replaced are removed; the
                    // others are retained and counted.
                    var removable = owned.Where(UnavailableHostPolicy.CanBeReplaced).ToList();
                    // Owned sleeves the policy refuses to replace are kept and counted in
                    // unsafeOwned.
                    unsafeOwned += owned.Count - removable.Count;
                    owned = removable;
                }
                if (!replaceExisting)
                {
                    // Without Replace, only add candidates whose host and
                    // geometry are not already present.
                    candidates = candidates.Where(candidate =>
                    {
                        // A matched candidate is dropped and counted as a duplicate, and is also
                        // counted as stale when position, diameter or length differ by more than
                        // FootingTolerance. The existing sleeve is never changed.
                        var existing = existingFootingSleeves.FirstOrDefault(s => FootingDuplicate(s, candidate));
                        if (existing == null) return true;
                        duplicates++;
                        var point = ElementHelper.GetSleevePoint(existing);
                        if (point == null || point.DistanceTo(candidate.Center) > FootingTolerance || Math.Abs(ReadFt(existing, "FF_SleeveDiameter") - candidate.Diameter) > FootingTolerance || Math.Abs(ReadFt(existing, "FF_SleeveLength") - candidate.Length) > FootingTolerance) staleSize++;
                        return false;
                    }).ToList();
                }
                // With nothing to create and nothing to delete, no sub-transaction is opened.
                if (candidates.Count == 0 && (!replaceExisting || owned.Count == 0)) continue;
                // One sub-transaction per pipe means a failure rolls back only that pipe's
                // changes.
                using (var sub = new Autodesk.Revit.DB.SubTransaction(_doc))
                {
                    var newIds = new List<Autodesk.Revit.DB.ElementId>();
                    try
                    {
                        sub.Start();
                        foreach (var candidate in candidates) newIds.Add(CreateFootingSleeve(pipe, candidate).Id);
                        // Delete old owned sleeves only after every new
                        // sleeve has been created. If any candidate or
                        // cleanup fails, RollBack below retains them all.
                        if (replaceExisting && owned.Count > 0)
                        {
                            // UniqueIds are captured before Delete, because the deleted elements
                            // cannot be read afterwards.
                            var ownedPoints = owned.Select(x => x.UniqueId).ToList();
                            _doc.Delete(owned.Select(x => x.Id).ToList());
                            DeleteLayoutPointsFor(ownedPoints);
                        }
                        if (sub.Commit() != Autodesk.Revit.DB.TransactionStatus.Committed)
                            throw new System.InvalidOperationException("Revit did not commit footing sleeve placement.");
                        // Ids are recorded only after a successful commit, so rolled-back sleeves
                        // are never returned.
                        created.AddRange(newIds);
                        if (replaceExisting) replaced += owned.Count;
                    }
                    catch (System.Exception ex)
                    {
                        // Rollback happens only while the sub-transaction is still open, for
                        // example when Commit itself threw.
                        if (sub.HasStarted() && !sub.HasEnded()) sub.RollBack();
                        failures++; fails.Add(pipe.Id + ": " + ex.Message);
                    }
                }
            }
            // noCross and duplicates are reported here but do not set the warnings flag.
            LastFootingNote = $"{created.Count} footing/grade-beam sleeves placed; {replaced} previous sleeves replaced; {duplicates} already present; {noCross} selected pipes had no verified through-crossing; {nonLine} non-straight/non-pipe selections ignored; {unavailablePipes} pipes had unavailable geometry or links; {failures} failed and were rolled back. "
                            + "Footing sleeves are Generic Models. Use Replace for the selected pipes after changes; automatic sleeving does not refresh footings.";
            if (unsafeOwned > 0) LastFootingNote += $" {unsafeOwned} previous sleeves had out-of-scope or missing hosts and were retained.";
            if (staleSize > 0) LastFootingNote += $" {staleSize} existing sleeves have different sizes or positions; use Replace to apply the current settings.";
            // pipeSet.Count is 0 here only when every selected element was null or had a negative
            // id.
            LastFootingHasWarnings = nonLine > 0 || unavailablePipes > 0 || failures > 0 || unsafeOwned > 0 || staleSize > 0 || pipeSet.Count == 0;
            if (unavailableFootingLinks) LastFootingNote += " A requested structural link is unloaded or has an unsupported transform; previous sleeves were preserved on Replace.";
            // At most six failure messages are appended, to keep the note bounded.
            foreach (var fail in fails.Take(6)) LastFootingNote += " " + fail;
            DiagLog("PlaceFootingSleeves: " + LastFootingNote);
            if (progress != null)
                progress(100, "Footing sleeving complete", LastFootingNote);
            // This closes the type preparation made by PrepareSleeveTypes before the loop.
            FinishSleeveTypes();
            return created;
        }

        /// <summary>
        /// Host-document footings come first with an identity transform and an empty link id. Links
        /// are added next according to IncludeLinkedFootings and LinkedFootingScope.
        /// </summary>
        private List<FootingHost> CollectFootingHosts(out bool unavailableLinks)
        {
            var result = new List<FootingHost>();
            bool unavailable = false;
            AppendFootingHosts(_doc, DB.Transform.Identity, "", result);
            // An empty scope or "all" means every loaded link, and "none" means no links. Any
            // other value is matched case-insensitively against a linked document title.
            string scope = (_settings.LinkedFootingScope ?? "").Trim();
            bool requestedSpecific = scope.Length > 0 && !scope.Equals("all", StringComparison.OrdinalIgnoreCase) && !scope.Equals("none", StringComparison.OrdinalIgnoreCase);
            bool requestedAvailable = false;
            if (_settings.IncludeLinkedFootings && !scope.Equals("none", StringComparison.OrdinalIgnoreCase))
            {
                foreach (var link in new FilteredElementCollector(_doc).OfClass(typeof(DB.RevitLinkInstance)).Cast<DB.RevitLinkInstance>())
                {
                    DB.Document linked = null;
                    try { linked = link.GetLinkDocument(); } catch { }
                    // An unloaded link has no title to match, so it flags unavailability only when
                    // the scope does not name a specific document.
                    if (linked == null) { if (!requestedSpecific) unavailable = true; continue; }
                    if (scope.Length > 0 && !scope.Equals("all", StringComparison.OrdinalIgnoreCase) && !scope.Equals(linked.Title, StringComparison.OrdinalIgnoreCase)) continue;
                    requestedAvailable = true;
                    try
                    {
                        // A link scaled by 2 has determinant 8 and is rejected; an accepted
                        // transform has a determinant magnitude of 1 within 1e-7.
                        var tx = link.GetTotalTransform();
                        // Only a rigid (conformal, unit-determinant) link
                        // transform is accepted.
                        if (tx == null || !tx.IsConformal || Math.Abs(Math.Abs(tx.Determinant) - 1.0) > 1e-7) { unavailable = true; continue; }
                        // The link UniqueId accompanies the linked hosts, in place of the empty id
                        // used for host-document footings.
                        AppendFootingHosts(linked, tx, link.UniqueId, result);
                    }
                    catch { unavailable = true; }
                }
            }
            // When a specific title was requested but no loaded link matched it, the result is
            // flagged as unavailable.
            if (_settings.IncludeLinkedFootings && requestedSpecific && !requestedAvailable) unavailable = true;
            unavailableLinks = unavailable;
            return result;
        }

        private static bool IsConcreteFraming(Autodesk.Revit.DB.Element element)
        {
            // Non-family elements and any exception give false.
            var fi = element as Autodesk.Revit.DB.FamilyInstance; if (fi == null) return false;
            try
            {
                // Only structural beams with a Concrete or PrecastConcrete
                // structural material type whose material carries a concrete
                // structural asset count.
                if (fi.StructuralType != Autodesk.Revit.DB.Structure.StructuralType.Beam ||
                    (fi.StructuralMaterialType != Autodesk.Revit.DB.Structure.StructuralMaterialType.Concrete &&
                     fi.StructuralMaterialType != Autodesk.Revit.DB.Structure.StructuralMaterialType.PrecastConcrete))
                    return false;
                // GetMaterialIds(false) leaves out paint materials, and one qualifying material is
                // enough.
                return element.GetMaterialIds(false).Select(id => element.Document.GetElement(id) as Autodesk.Revit.DB.Material).Any(material => material != null && material.StructuralAssetId != Autodesk.Revit.DB.ElementId.InvalidElementId && element.Document.GetElement(material.StructuralAssetId) is Autodesk.Revit.DB.PropertySetElement asset && asset.GetStructuralAsset().StructuralAssetClass == Autodesk.Revit.DB.StructuralAssetClass.Concrete);
            }
            catch { return false; }
        }
    }
}
