using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using FentaRel.Helpers;
using FentaRel.Models;
using FentaRel.Services.Sleeves;

namespace FentaRel.Services
{
    /// <summary>
    /// Places wall and floor sleeves for in-scope ducts and pipes,
    /// wherever they pierce geometry the user selected.
    /// </summary>
    public partial class SleeveService
    {
        private void AppendFootingHosts(
            Document document, Transform transform, string linkUid, List<FootingHost> result)
        {
            var cats = new List<BuiltInCategory> {
                BuiltInCategory.OST_StructuralFoundation};
            if (_settings.FootingIncludeGradeBeams)
                cats.Add(BuiltInCategory.OST_StructuralFraming);
            foreach (var element in new FilteredElementCollector(document)
                .WhereElementIsNotElementType()
                .WherePasses(new ElementMulticategoryFilter(cats))
                .ToElements())
            {
                // Grade beams arrive as framing; only its concrete members
                // belong in this set.
                if (element.Category?.Id.Value == (long)
                        BuiltInCategory.OST_StructuralFraming
                    && !IsConcreteFraming(element)) continue;
                result.Add(new FootingHost
                {
                    Element = element,
                    LinkUid = linkUid,
                    ToWorld = transform,
                    Box = ComputeWorldBBox(element, transform)
                });
            }
        }

        /// <summary>
        /// Writes one shared parameter onto a sleeve and reads it back,
        /// so a type that pins the parameter to a constant cannot pass
        /// for a written value.
        /// </summary>
        private static void SetDoubleOn(Element sleeve, string name, double value)
        {
            var p = FFParamCompat.GetFF(sleeve, name);
            // Refuses a missing, read-only or non-double parameter and any NaN or infinite value
            // before writing.
            if (p == null || p.IsReadOnly || p.StorageType != StorageType.Double
                || !FootingSleevePolicy.Finite(value))
                throw new InvalidOperationException(
                    $"Revit could not store {name}.");
            p.Set(value);
            var back = p.AsDouble();
            // The read-back must match within 1e-7; a type that pins the value fails here even
            // though Set returned.
            if (!FootingSleevePolicy.Finite(back)
                || Math.Abs(back - value) > 1e-7)
                throw new InvalidOperationException(
                    $"Revit could not store {name}.");
        }

        /// <summary>
        /// The reason a sleeve fell back to a fallback size: no shrink
        /// when the need is unbounded, else one too small.
        /// </summary>
        private static string UndersizedFallbackReason(double need, SleeveType type)
        {
            // An infinite need means no size can satisfy it, which is reported as no shrink rather
            // than as too small.
            return double.IsInfinity(need)
                ? Sleeves.SleeveTypeRules.NoShrink(type.Id)
                : Sleeves.SleeveTypeRules.TooSmall(type.Id, need);
        }

        internal sealed class OpeningProbe
        {
            internal XYZ C;
            internal XYZ N;
            /// <summary>Unit axis across the twin piers</summary>
            internal XYZ U;
            /// <summary>Unit axis from face to face</summary>
            internal XYZ V;
            /// <summary>Signed extent across</summary>
            internal double Lo, Hi;
            internal double R;
            /// <summary>Allowance across and through</summary>
            internal double A, B;
            /// <summary>Bounds of the restored opening, else null</summary>
            internal BoundingBoxXYZ Bounds;
            /// <summary>True when a bore had been measured for it</summary>
            internal bool BoreMade;
            /// <summary>Measured empty space of it, else null</summary>
            internal Solid BoreShape;
            internal XYZ BoreMin, BoreMax;
        }

        /// <summary>
        /// A host being measured, answer kept with the element.
        /// </summary>
        private sealed class MeasureHost
        {
            internal Element Element;
            internal Transform Link;
            internal BoundingBoxXYZ Box;
            internal bool Cuts;
            internal bool Read;
            internal List<Solid> Solids;
        }

        private sealed class PartBody
        {
            /// <summary>Bounds across what was measured</summary>
            internal XYZ MeshMin, MeshMax;
            /// <summary>A body part could not be measured</summary>
            internal bool Partial;
            /// <summary>Widens the bounds to take in a point</summary>
            internal void Take(XYZ p)
            {
                MeshMin = MeshMin == null ? p : new XYZ(
                    Math.Min(MeshMin.X, p.X),
                    Math.Min(MeshMin.Y, p.Y),
                    Math.Min(MeshMin.Z, p.Z));
                MeshMax = MeshMax == null ? p : new XYZ(
                    Math.Max(MeshMax.X, p.X),
                    Math.Max(MeshMax.Y, p.Y),
                    Math.Max(MeshMax.Z, p.Z));
            }

            internal readonly List<Solid> Solids = new List<Solid>();
        }

        /// <summary>
        /// One measurement and how it ended.
        /// </summary>
        private sealed class MeasureScope
        {
            /// <summary>Whether the host pass ran</summary>
            internal bool HostsRead;
            internal List<MeasureHost> Hosts;
            internal string HostsWhy;

            internal readonly List<string> WholeLength = new List<string>();

            /// <summary>Every body part intersected, measured once each</summary>
            internal readonly Dictionary<long, PartBody> Bodies = new Dictionary<long, PartBody>();
        }

        private sealed class EndMeasuring : IDisposable
        {
            private SleeveService _service;
            private readonly MeasureScope _before;

            internal EndMeasuring(SleeveService service, MeasureScope before)
            {
                _service = service;
                _before = before;
            }

            public void Dispose()
            {
                // A second Dispose does nothing, so the earlier measure scope is restored only
                // once.
                if (_service == null) return;
                _service._measure = _before;
                _service = null;
            }
        }


        private sealed class WallEntry
        {
            public Wall Wall;
            public bool IsLinked;
            public Transform LinkTransform;
            public double Thickness;
            public BoundingBoxXYZ WorldBBox;
            private Solid _worldSolid;
            private bool _solidResolved;

            public Solid WorldSolid
            {
                get
                {
                    // The flag is set before the read, so a failed or null solid is cached and
                    // never retried.
                    if (_solidResolved)
                        return _worldSolid;
                    _solidResolved = true;
                    try
                    {
                        var local = Wall != null
                            ? GeometryHelper.GetSolid(Wall) : null;
                        _worldSolid = local != null && IsLinked
                            ? SolidUtils.CreateTransformed(local, LinkTransform)
                            : local;
                    }
                    catch
                    {
                        _worldSolid = null;
                    }
                    return _worldSolid;
                }
            }
        }

        /// <summary>
        /// One floor, and the world-space solid its sleeve penetrates when
        /// placement commits to materializing one.
        /// </summary>
        private sealed class FloorEntry
        {
            public Floor Floor;
            public ElementId LevelId;
            public bool IsLinked;
            public Transform LinkTransform;
            public RevitLinkInstance LinkInstance;
            public double Thickness;
            public double TopZ;
            public double BottomZ;
            public BoundingBoxXYZ WorldBBox;
            private Solid _worldSolid;
            private bool _solidResolved;
            private List<Solid> _allWorldSolids;
            private bool? _isFlat;

            public Solid WorldSolid
            {
                get
                {
                    if (_solidResolved)
                        return _worldSolid;
                    _solidResolved = true;
                    try
                    {
                        var local = Floor != null
                            ? GeometryHelper.GetSolid(Floor) : null;
                        _worldSolid = local != null && IsLinked
                            ? SolidUtils.CreateTransformed(local, LinkTransform)
                            : local;
                    }
                    catch
                    {
                        _worldSolid = null;
                    }
                    return _worldSolid;
                }
            }


            /// <summary>All floor bodies, transformed into host-world.</summary>
            public List<Solid> AllWorldSolids
            {
                get
                {
                    if (_allWorldSolids != null) return _allWorldSolids;
                    var list = new List<Solid>();
                    try
                    {
                        if (Floor != null)
                            CollectFloorSolids(Floor.get_Geometry(
                                new Options { DetailLevel = ViewDetailLevel.Fine }), list);
                        // Linked bodies are moved into host-world one by one; any failure empties
                        // the list so a half-transformed set is never returned.
                        if (IsLinked && LinkTransform != null)
                            for (int i = 0; i < list.Count; i++)
                                list[i] = SolidUtils.CreateTransformed(list[i], LinkTransform);
                    }
                    catch { list.Clear(); }
                    // When no fine-detail body was found, the single resolved solid stands in, so
                    // the list is empty only when that is null too.
                    if (list.Count == 0 && WorldSolid != null)
                        list.Add(WorldSolid);
                    _allWorldSolids = list;
                    return list;
                }
            }

            private static void CollectFloorSolids(GeometryElement geo, List<Solid> into)
            {
                if (geo == null) return;
                foreach (GeometryObject obj in geo)
                {
                    // Empty or near-zero-volume solids are dropped; instances are walked
                    // recursively so nested bodies are collected.
                    if (obj is Solid s && s.Faces.Size > 0 && s.Volume > 1e-9)
                        into.Add(s);
                    else if (obj is GeometryInstance inst)
                        CollectFloorSolids(inst.GetInstanceGeometry(), into);
                }
            }

            /// <summary>
            /// True if this host is a uniform-thickness slab (no sloped/split
            /// underside).
            /// </summary>
            public bool IsFlat
            {
                get
                {
                    if (_isFlat.HasValue)
                        return _isFlat.Value;

                    bool flat = true;
                    try
                    {
                        var thicknessParam = Floor?.get_Parameter(
                            BuiltInParameter.FLOOR_ATTR_THICKNESS_PARAM);
                        double nominal = thicknessParam != null && thicknessParam.HasValue
                            ? thicknessParam.AsDouble() : 0.0;

                        // A slab is flat unless its measured thickness beats the type's nominal
                        // thickness by more than the damper dip allowance. A missing or zero
                        // nominal leaves it flat, and any read failure also leaves it flat.
                        if (nominal > 1e-6
                            && Thickness > nominal
                            + DamperSlabDipFt)
                            flat = false;
                    }
                    catch { }

                    _isFlat = flat;
                    return flat;
                }
            }

            /// <summary>Copy with the band's own depth, for a cut elsewhere.</summary>
            public FloorEntry WithSpan(double bottom, double top)
            {
                // MemberwiseClone is shallow, so the copy shares Floor, the link data and any
                // solids already resolved; only the span and the flat flag are its own.
                var f = (FloorEntry)MemberwiseClone();
                f.BottomZ = bottom;
                f.TopZ = top;
                f.Thickness = top - bottom;
                // A band cut to its own depth is treated as uniform, so IsFlat is never read from
                // the parent's nominal thickness.
                f._isFlat = true;
                return f;
            }
        }

        /// <summary>
        /// What one read of a damper's slab found out, held while a run
        /// weighs its options.
        /// </summary>
        private sealed class DamperSlabRead
        {
            /// <summary>The damper's own bounding box</summary>
            public BoundingBoxXYZ Box;
            /// <summary>Where the damper sits</summary>
            public XYZ Center;
            /// <summary>The floor the damper sits in, or null</summary>
            public FloorEntry Slab;
            /// <summary>The damper's own mark in that floor</summary>
            public XYZ Point;
            /// <summary>Why the damper is not carrying a sleeve, when it is not</summary>
            public string Why;
            public Document Doc;
            public List<FloorEntry> Floors;
            /// <summary>Upper edge of the slab's window for this damper</summary>
            public double WindowTop
            {
                get
                {
                    // Max is used because TopZ and BottomZ are not assumed to be ordered; the
                    // proud allowance lifts the window above the higher face.
                    return Math.Max(Slab.TopZ, Slab.BottomZ) + SleeveFloorProudPerSide;
                }
            }

            public bool Crosses(Element sleeve, BoundingBoxXYZ bb)
            {
                return SleeveService.SleeveCrossesSlab(Slab, sleeve, bb);
            }

            /// <summary>True when the point sits at the mark but above the slab's window.</summary>
            public bool FloatsAt(XYZ at, BoundingBoxXYZ bb)
            {
                if (Slab == null || Point == null || at == null || bb == null)
                    return false;
                // Plan offset from the mark, measured both straight and
                // with the frame shift taken off; the nearer one counts.
                var dx = at.X - Point.X;
                var dy = at.Y - Point.Y;
                var drift = Math.Sqrt(dx * dx + dy * dy);
                var dxs = at.X - Point.X - ShiftX;
                var dys = at.Y - Point.Y - ShiftY;
                var driftBody = Math.Sqrt(dxs * dxs + dys * dys);
                // Accept within half a foot of the mark in plan, whichever of the plain or
                // frame-shifted offsets is smaller; a NaN drift fails the negated test and returns
                // false.
                if (!(Math.Min(drift, driftBody) <= 0.5))
                    return false;
                // Only a sleeve whose bottom sits strictly above the window top counts as
                // floating; one touching or below the window stays put.
                if (!(bb.Min.Z > WindowTop))
                    return false;
                // The vertical gap to the mark must be within four feet, so a sleeve on another
                // storey at the same plan spot is never taken for this damper's.
                return Math.Abs(at.Z - Point.Z) <= 4.0;
            }

            public bool AtOpening(XYZ sleevePoint)
            {
                if (Point == null || sleevePoint == null) return false;
                var dx = sleevePoint.X - Point.X;
                var dy = sleevePoint.Y - Point.Y;
                // Compares squared distances against a tenth of a foot squared, avoiding a square
                // root; the shifted test runs only when the plain one misses.
                if (dx * dx + dy * dy <= 0.1 * 0.1) return true;
                dx -= ShiftX;
                dy -= ShiftY;
                return dx * dx + dy * dy <= 0.1 * 0.1;
            }

            /// <summary>
            /// Plan offset of the damper's frame shift, zero when none.
            /// </summary>
            private double ShiftX => FrameShift?.X ?? 0;
            private double ShiftY => FrameShift?.Y ?? 0;

            /// <summary>True while the damper's body meets any slab at all,</summary>
            public bool InAnySlab(Element sleeve, BoundingBoxXYZ bb)
            {
                SleeveService.FloorEntry hit;
                return SlabAt(sleeve, bb, out hit);
            }

            /// <summary>True while the damper's body meets any slab at all,</summary>
            public bool SlabAt(Element sleeve, BoundingBoxXYZ bb,
                out SleeveService.FloorEntry slab)
            {
                slab = null;
                // With nothing to test against, the answer is true, so Floats reports false and
                // the sleeve is left where it is.
                if (Floors == null || sleeve == null || bb == null) return true;
                var p = (bb.Min + bb.Max) * 0.5;
                var top = SleeveService.SleeveBodyTop(sleeve, bb);
                foreach (var fl in Floors)
                {
                    var box = fl != null ? fl.WorldBBox : null;
                    if (box == null) continue;
                    if (p.X < box.Min.X || p.X > box.Max.X
                        || p.Y < box.Min.Y || p.Y > box.Max.Y)
                        continue;
                    // A floor whose box holds the sleeve's centre in plan is skipped unless its
                    // span meets the band from the sleeve's bottom to its body top.
                    if (!SleeveService.CrossesSlab(fl, bb.Min.Z, top)) continue;
                    if (!SleeveService.TrySlabDepthAt(
                            fl, p, out var lo, out var hiB, out var padOut))
                    {
                        // When no depth can be read at this point, a point off the pad moves on to
                        // the next floor; any other failure counts as being in a slab.
                        if (padOut) continue;
                        return true;
                    }
                    double up = SleeveService.SleeveFloorProudPerSide;
                    const double down = 1.0;
                    // The bottom may sit up to a foot below the slab underside or up to one proud
                    // allowance above its top, and the body must rise past the underside by that
                    // allowance. Example: a slab from 0 to 0.5 ft with 0.1 ft proud accepts a
                    // bottom between -1.0 and 0.6 when the top is above 0.1.
                    if (bb.Min.Z >= lo - down
                        && bb.Min.Z <= hiB + up
                        && top > lo + up)
                    {
                        slab = fl;
                        return true;
                    }
                }
                // No local floor held the sleeve, so the answer falls to the floors of links left
                // out of the snapshot.
                return SleeveService.InLeftOutLink(Doc, Floors, p);
            }

            /// <summary>
            /// True when a slab is in the snapshot and the pipe is in none
            /// of them. False when there is nothing to compare against, so
            /// a pipe with no floor found stays where it is.
            /// </summary>
            public bool Floats(Element sleeve, BoundingBoxXYZ bb)
            {
                return FloatsAt(ElementHelper.GetSleevePoint(sleeve), bb)
                    && !InAnySlab(sleeve, bb);
            }

            /// <summary>Angle off plumb the damper reads, nan when not measured</summary>
            public double TiltDeg = double.NaN;

            /// <summary>Angle off the run the damper reads, nan when not measured</summary>
            public double AlongDeg = double.NaN;

            /// <summary>Whether the damper falls inside the run's band</summary>
            public bool InRun = true;

            /// <summary>Piers cut through still serving one</summary>
            public readonly Dictionary<ElementId, (int Pier, string Owner)> Kept
                = new Dictionary<ElementId, (int Pier, string Owner)>();

            /// <summary>
            /// The fixture each piece belongs to for the duration of this
            /// run.
            /// </summary>
            public readonly Dictionary<ElementId, ElementId> Keepers
                = new Dictionary<ElementId, ElementId>();

            /// <summary>Plan shift of the damper's frame</summary>
            public Autodesk.Revit.DB.XYZ FrameShift
                = Autodesk.Revit.DB.XYZ.Zero;
        }

        /// <summary>
        /// A run of upright dampers and the sleeves they need, settled
        /// before any of them decides for itself.
        /// </summary>
        private sealed partial class SlabDamperRun
        {
            private const double EighthFt = 0.125 / 12;

            private readonly SleeveService _s;
            private readonly IList<Element> _run;
            private readonly List<FloorEntry> _floors;
            private readonly double? _minZ;
            private readonly double? _maxZ;
            private readonly bool _planeFallback;

            private List<Element> _dampers;
            private List<(Element p, BoundingBoxXYZ bb)> _parts;
            private HashSet<ElementId> _along;
            private Func<Element, bool, FamilySymbol> _pick;

            private int _afterPrePass;
            private int _noSleeve, _heldByOther, _overlap, _olderWall,
                _olderAbove, _ownMisfit, _ownMisfitKept, _toVerify,
                _olderAboveKept, _olderAboveHeld, _ownMisfitHeld,
                _heldNoPart, _heldStuck, _keptElsewhere, _settled, _served, _made;
            private readonly Dictionary<ElementId, bool> _upright
                = new Dictionary<ElementId, bool>();
            private readonly Dictionary<ElementId, DamperSlabRead> _slabs
                = new Dictionary<ElementId, DamperSlabRead>();
            private readonly Dictionary<ElementId, double[]> _footprints
                = new Dictionary<ElementId, double[]>();
            private readonly Dictionary<string, XYZ> _shifts = new Dictionary<string, XYZ>(StringComparer.Ordinal);
            private readonly List<Element> _deferred = new List<Element>();
            private List<SleevePt> _existing = new List<SleevePt>();
            private List<ElementId> _placed = new List<ElementId>();
            private List<GangPen> _floorPens = new List<GangPen>();
            private bool _useDs = true;
            /// <summary>
            /// The pieces each damper was held on because no piece
            /// fits, as the damper stands now.
            /// </summary>
            private readonly List<ElementId> _heldNoPartIds = new List<ElementId>();
            public readonly List<SleevePt> Pts = new List<SleevePt>();

            public SlabDamperRun(SleeveService s, IList<Element> run,
                List<FloorEntry> floors, double? minZ, double? maxZ,
                bool planeFallback)
            {
                _s = s;
                _run = run ?? new List<Element>();
                _floors = floors ?? new List<FloorEntry>();
                _minZ = minZ;
                _maxZ = maxZ;
                _planeFallback = planeFallback;
            }

            /// <summary>True for a damper hanging upright with a face in the floor.</summary>
            public bool IsUpright(Element e)
            {
                if (e == null) return false;
                if (!_upright.TryGetValue(e.Id, out var ok))
                {
                    // A damper whose shape cannot be read counts as not upright, and the answer is
                    // cached by Id for the rest of the run.
                    try { ok = SleeveService.UprightDamperBody(e); }
                    catch { ok = false; }
                    _upright[e.Id] = ok;
                }
                return ok;
            }

            /// <summary>The upright dampers among the run, read once.</summary>
            public List<Element> Dampers
            {
                get
                {
                    if (_dampers != null) return _dampers;
                    _dampers = new List<Element>();
                    var seen = new HashSet<ElementId>();
                    foreach (var e in _run)
                        if (e != null && seen.Add(e.Id) && IsUpright(e))
                            _dampers.Add(e);
                    return _dampers;
                }
            }

            public DamperSlabRead SlabFor(Element d)
            {
                if (_slabs.TryGetValue(d.Id, out var r)) return r;
                r = _s.ReadDamperSlab(d, _floors);
                r.Floors = _floors;
                r.FrameShift = ShiftFor(d);
                // The band test is skipped when no lower bound is given or the run fell back to a
                // plane, leaving InRun true.
                if (_minZ.HasValue && !_planeFallback)
                    r.InRun = SleeveService.DamperInBand(
                        r, _minZ.Value, _maxZ);
                _slabs[d.Id] = r;
                return r;
            }

            private Autodesk.Revit.DB.XYZ ShiftFor(Autodesk.Revit.DB.Element d)
            {
                string key = d?.UniqueId;
                // A damper without a unique id gets no shift and nothing is cached for it.
                if (string.IsNullOrEmpty(key)) return Autodesk.Revit.DB.XYZ.Zero;
                if (_shifts.TryGetValue(key, out var s)) return s;
                s = SleeveService.DamperFloorShift(d);
                _shifts[key] = s;
                return s;
            }

            private Autodesk.Revit.DB.XYZ ShiftOf(SleeveService.SleevePt sp)
            {
                if (string.IsNullOrEmpty(sp.ParentUid))
                    return Autodesk.Revit.DB.XYZ.Zero;
                if (_shifts.TryGetValue(sp.ParentUid, out var s)) return s;
                Element d = null;
                try { d = _s._doc.GetElement(sp.ParentUid); } catch { }
                s = d == null ? Autodesk.Revit.DB.XYZ.Zero : SleeveService.DamperFloorShift(d);
                _shifts[sp.ParentUid] = s;
                return s;
            }

            /// <summary>Reads every damper's slab in order.</summary>
            public void ReadSlabs()
            {
                foreach (var d in Dampers) SlabFor(d);
            }

            /// <summary>The read of a damper a sleeve is about to replace.</summary>
            public DamperSlabRead ReplaceRead(Element part)
            {
                if (part == null || !IsUpright(part)) return null;
                return SlabFor(part);
            }

            /// <summary>Takes on the sleeves already placed.</summary>
            public void TakePoints(List<SleevePt> pts)
            {
                if (pts == null) return;
                _existing = pts;
                // Only sleeves hosted by a damper decided here, and the
                // damper read once.
                var parents = new Dictionary<string, bool>(StringComparer.Ordinal);
                int before = Pts.Count;
                pts.RemoveAll(sp =>
                {
                    // Ganged sleeves and sleeves with no parent stay in the shared list for the
                    // duplicate check.
                    if (sp.Members != null) return false;
                    if (string.IsNullOrEmpty(sp.ParentUid)) return false;
                    if (!parents.TryGetValue(sp.ParentUid, out var up))
                    {
                        Element d = null;
                        try { d = _s._doc.GetElement(sp.ParentUid); } catch { }
                        up = d != null && IsUpright(d);
                        parents[sp.ParentUid] = up;
                    }
                    // Sleeves of upright dampers move out of the shared list into Pts, so the
                    // later duplicate check does not treat them as clashes.
                    if (!up) return false;
                    Pts.Add(sp);
                    return true;
                });
                if (Pts.Count > before)
                    SleeveService.DiagLog(
                        $"PlaceSlab: {Pts.Count - before} sleeve(s) of upright "
                        + "dampers left out of the duplicate check");
            }

            /// <summary>
            /// Returns the run's conclusion when it has none to keep, so a
            /// needed read of nothing stops here instead of falling through
            /// to the shared placement routine.
            /// </summary>
            public string EarlyOut()
            {
                // An empty string means no upright damper, so the caller goes on to the shared
                // placement.
                if (Dampers.Count == 0)
                    return "";
                TakePoints(_s.CollectExistingSleevePoints());
                foreach (var d in Dampers)
                {
                    try
                    {
                        var r = SlabFor(d);
                        if (!r.InRun)
                            continue;
                        if (r.Slab == null
                            && double.IsNaN(r.AlongDeg))
                            r.Why = "no floor in scope";
                        NoSlab(d, r);
                    }
                    catch (Autodesk.Revit.Exceptions.RegenerationFailedException)
                    {
                        // A failed regeneration must reach the caller, while any other failure
                        // skips just this damper.
                        throw;
                    }
                    catch { }
                }
                return SleeveService.JoinNotes(Notes());
            }

            /// <summary>
            /// Handles every damper that already has a piece, earliest
            /// first, then regenerates once so the rest see all of them.
            /// </summary>
            public void PrePass(Func<Element, bool, FamilySymbol> pick, bool useDs,
                List<SleevePt> existing, List<ElementId> placed,
                List<GangPen> floorPens,
                HashSet<ElementId> along)
            {
                _pick = pick;
                _useDs = useDs;
                _existing = existing ?? _existing;
                _placed = placed ?? _placed;
                _floorPens = floorPens ?? _floorPens;
                _along = along;
                // Set before the early return so DeferredPass compares against the right count
                // even with no dampers.
                _afterPrePass = _placed.Count;
                if (Dampers.Count == 0) return;
                int before = _placed.Count;
                foreach (var d in Dampers)
                    HandleSafely(d, false);
                // A single regenerate after the pre-pass lets every later damper see the sleeves
                // placed in it.
                if (_placed.Count > before)
                    Regenerate();
                _afterPrePass = _placed.Count;
            }

            /// <summary>Handles the dampers deferred to after the pre-pass.</summary>
            public void DeferredPass()
            {
                if (_deferred.Count == 0) return;
                // Regenerate again only if sleeves were added since the pre-pass.
                if (_placed.Count > _afterPrePass)
                    Regenerate();
                // A copy is iterated because handling may defer dampers again.
                var list = new List<Element>(_deferred);
                _deferred.Clear();
                foreach (var d in list)
                    HandleSafely(d, true);
            }

            /// <summary>
            /// True when a sleeve of a damper in this run already holds the
            /// part at this floor.
            /// </summary>
            public bool ServedBy(FloorEntry entry, XYZ point, Element mep)
            {
                if (Pts.Count == 0 || entry == null || point == null
                    || mep == null) return false;
                BoundingBoxXYZ box = null;
                try { box = mep.get_BoundingBox(null); }
                catch { }
                if (box == null) return false;
                const double eighth = 0.125 / 12;
                var z = _s.SlabDedupeZToleranceFt();
                var sup = new XYZ((box.Min.X + box.Max.X) / 2,
                    (box.Min.Y + box.Max.Y) / 2, point.Z);
                double nw = box.Max.X - box.Min.X;
                double nh = box.Max.Y - box.Min.Y;
                double line = _s.LiningInsulationFt(mep);
                // The needed rectangle grows by the lining on both sides. Example: a 1.0 ft duct
                // with 0.1 ft lining needs 1.2 ft.
                nw += 2 * line;
                nh += 2 * line;
                foreach (var sp in Pts)
                {
                    if (sp.Wall || sp.Id == null
                        || sp.Pt == null) continue;
                    // The sleeve must sit within a tenth of a foot of the point in plan once its
                    // damper's frame shift is taken off.
                    if (Plan(sp.Pt - ShiftOf(sp), point) > 0.1) continue;
                    var sb = BoxOf(sp);
                    if (sb != null
                        ? !SleeveService.SleeveServesSlab(
                            _s._doc, _floors, entry, SleeveOf(sp), sb)
                        : !(Math.Abs(sp.Pt.Z - point.Z) <= z)) continue;
                    if (!_s.HoldsRect(SleeveOf(sp), sup, nw, nh, eighth).GetValueOrDefault())
                        continue;
                    SleeveService.DiagLog($"PlaceSlab DAMPER SLEEVE HOLDS: mep={mep.Id} "
                        + $"floor={SleeveService.FloorRef(entry)}: sleeve {sp.Id} of damper "
                        + $"{PartOf(sp)} holds it");
                    return true;
                }
                return false;
            }

            /// <summary>
            /// Stores the footprint of a sleeve just placed in this floor
            /// and counts it when it overlaps a damper sleeve's footprint.
            /// </summary>
            public void CountOverlap(Element mep, Element sleeve,
                FloorEntry entry, XYZ center)
            {
                if (Pts.Count == 0 || mep == null || sleeve == null
                    || entry == null || center == null) return;
                double w = 0, h = 0;
                try
                {
                    if (_s.RequiredFor(mep,
                            new SleeveFrame
                            { Axis = XYZ.BasisZ },
                            out var rw, out var rh, out var rd))
                    {
                        // For an upright run the height and depth stand in for the plan sides,
                        // falling back to the width when either is zero.
                        w = rh > 0 ? rh : rw;
                        h = rd > 0 ? rd : rw;
                    }
                }
                catch (Autodesk.Revit.Exceptions.RegenerationFailedException)
                {
                    throw;
                }
                catch { }
                if (!(w > 0) || !(h > 0)) return;
                var ml = center.X - w / 2;
                var mt = center.Y - h / 2;
                var mr = center.X + w / 2;
                var mb = center.Y + h / 2;
                // Stored as left, top, right, bottom, then the slab's low and high Z, whichever
                // face order the entry has.
                _footprints[sleeve.Id] = new double[] {
                    ml, mt, mr, mb,
                    Math.Min(entry.TopZ, entry.BottomZ),
                    Math.Max(entry.TopZ, entry.BottomZ) };
                foreach (var sp in Pts)
                {
                    if (sp.Wall || sp.Id == null)
                        continue;
                    var fr = FootprintOf(sp);
                    if (fr == null)
                        continue;
                    if (!SleeveService.CrossesSlab(entry, fr[4], fr[5]))
                        continue;
                    if (!Overlaps(fr, ml, mt, mr, mb)) continue;
                    _overlap++;
                    SleeveService.DiagLog($"FLOOR SLEEVE OVERLAP: sleeve {sleeve.Id} "
                        + $"of part {mep.Id} overlaps sleeve {sp.Id} of damper "
                        + $"{PartOf(sp)} in floor {SleeveService.FloorRef(entry)}");
                    // One overlap is counted per placed sleeve, however many damper sleeves it
                    // meets.
                    return;
                }
            }
        }
    }
}
