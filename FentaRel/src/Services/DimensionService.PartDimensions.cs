/*
 * Builds Revit dimensions from view parts and their references. CollectPartLines measures the span
 * of each run leg from its parts' straight lines. PartAlreadyLocated uses those spans, earlier
 * verified dimensions and existing dimension strings to decide whether a part's position on an
 * axis is already given. BuildPartDimensions chains verified dimensions that share a datum line
 * into one string and wraps the rest as two-tick singles. TryCreate, called directly or through
 * TryCreateSplit, records new dimension ids in _createdDimensionIds for
 * ApplyDimensionColorOverride, and both write counters and messages into LastDiagnostics.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB;
using Autodesk.Revit.Exceptions;
using FentaRel.Models;

namespace FentaRel.Services;

public partial class DimensionService
{
    // One eighth of an inch, in feet.
    private const double TickToleranceFt = 1d / 96;

    // ── Geometry helpers ──────────────────────────────────────────────

    private List<Element> SortedByViewX(IEnumerable<Element> parts) =>
        parts.Where(p => GetCenter(p) != null).OrderBy(p => ToViewX(GetCenter(p))).ToList();

    /// <summary>
    /// Parts whose GetCenter is null are dropped rather than placed at zero, as in the view-X
    /// ordering above.
    /// </summary>
    private List<Element> SortedByViewY(IEnumerable<Element> parts) =>
        parts.Where(p => GetCenter(p) != null).OrderBy(p => ToViewY(GetCenter(p))).ToList();

    // Line.CreateBound throws on sub-tolerance degenerate lines, which would LogicError the whole dimension.
    private static Line TryMakeLine(XYZ a, XYZ b)
    {
        // Points closer than an eighth of an inch return null without calling Revit. Any other
        // CreateBound failure also becomes null, so callers must check for it.
        if (a.DistanceTo(b) < TickToleranceFt) return null;
        try { return Line.CreateBound(a, b); }
        catch { return null; }
    }

    /// <summary>
    /// Keeps an element only when it lies at least minGap from the last kept position, with the
    /// anchor acting as the first kept one. The input must already be sorted by pos. Example:
    /// anchor 0, minGap 0.1 and positions 0.05, 0.2, 0.25, 0.4 keep 0.2 and 0.4.
    /// </summary>
    private static List<Element> DeduplicatePositions(List<Element> sorted, Func<Element, double> pos,
        double anchor, double minGap)
    {
        var kept = new List<Element>();
        double prev = anchor;
        foreach (var p in sorted)
        {
            double x = pos(p);
            if (Math.Abs(x - prev) < minGap) continue;
            kept.Add(p);
            prev = x;
        }
        return kept;
    }

    /// <summary>
    /// Tries the datum plus all part references as one string. On failure it halves the references,
    /// each half again carrying the datum, so a bad reference only loses its smallest batch. It
    /// returns the number of dimensions made. Example with five references where the fourth fails:
    /// the halves are [0,1] and [2,3,4], then [2] and [3,4], then [3] and [4], giving three
    /// dimensions and one dropped reference.
    /// </summary>
    private int TryCreateSplit(Line dimLine, Reference datumRef, List<Reference> partRefs, ElementId dimTypeId, int depth = 0)
    {
        if (partRefs == null || partRefs.Count == 0 || datumRef == null) return 0;
        // Counted once per top-level call, not once per recursive batch.
        if (depth == 0) LastDiagnostics.StringsAttempted++;

        var ra = new ReferenceArray();
        ra.Append(datumRef);
        foreach (var r in partRefs) ra.Append(r);
        if (TryCreate(dimLine, ra, dimTypeId)) return 1;

        // Splitting the batch isolates the reference that fails.
        if (partRefs.Count == 1 || depth >= 6)
        {
            // At the depth limit of 6, a batch with several references is dropped whole.
            LastDiagnostics.RefsDropped += partRefs.Count;
            if (depth == 0) LastDiagnostics.StringsFailed++;
            return 0;
        }
        int half = partRefs.Count / 2;
        int created = TryCreateSplit(dimLine, datumRef, partRefs.GetRange(0, half), dimTypeId, depth + 1)
                      + TryCreateSplit(dimLine, datumRef, partRefs.GetRange(half, partRefs.Count - half), dimTypeId, depth + 1);
        // A top-level string counts as failed only when no batch at any depth produced a
        // dimension.
        if (depth == 0 && created == 0) LastDiagnostics.StringsFailed++;
        return created;
    }

    private bool TryCreate(Line line, ReferenceArray refs, ElementId dimTypeId)
    {
        // A dimension needs at least two references, and lines shorter than the eighth-inch
        // tolerance are rejected.
        if (line == null || refs == null || refs.Size < 2) return false;
        if (line.Length < TickToleranceFt) return false;

        // Diagnostic: record each reference's stable representation once, together with the dimension line.
        if (string.IsNullOrEmpty(LastDiagnostics.RefDump))
        {
            // Only the first call with an empty RefDump fills it. If this block throws, RefDump
            // stays empty and the next call tries again. A reference that cannot be converted is
            // listed with an empty representation.
            try
            {
                var sb = new System.Text.StringBuilder();
                int i = 0;
                foreach (Reference r in refs)
                {
                    string rep = "";
                    try { rep = r.ConvertToStableRepresentation(_doc); } catch { }
                    string type = r.ElementReferenceType.ToString();
                    sb.AppendLine($"  [{i}] {type} → {rep}");
                    i++;
                }
                var s = line.GetEndPoint(0); var e = line.GetEndPoint(1);
                sb.AppendLine($"  DimLine: ({s.X:F2},{s.Y:F2},{s.Z:F2})-({e.X:F2},{e.Y:F2},{e.Z:F2})");
                LastDiagnostics.RefDump = sb.ToString();
            }
            catch { }
        }

        try
        {
            Dimension dim;
            // The typed overload is used only when the id resolves to a DimensionType; otherwise
            // the dimension gets Revit's default type.
            DimensionType dt = dimTypeId != ElementId.InvalidElementId
                ? _doc.GetElement(dimTypeId) as DimensionType : null;
            if (dt != null)
                dim = _doc.Create.NewDimension(_view, line, refs, dt);
            else
                dim = _doc.Create.NewDimension(_view, line, refs);
            // These ids are the ones ApplyDimensionColorOverride recolours later.
            if (dim != null) _createdDimensionIds.Add(dim.Id);
            return dim != null;
        }
        catch (RegenerationFailedException) { throw; }
        catch (Exception ex)
        {
            // Regeneration failures propagate to the caller. Other exceptions are appended to
            // LastException only when their message text is not already there, so a repeated
            // failure is recorded once.
            string msg = ex.GetType().Name + ": " + ex.Message;
            if (string.IsNullOrEmpty(LastDiagnostics.LastException)) LastDiagnostics.LastException = msg;
            else if (!LastDiagnostics.LastException.Contains(ex.Message))
                LastDiagnostics.LastException = LastDiagnostics.LastException + " | " + msg;
            return false;
        }
    }

    /// <summary>Sets the projection line colour of every dimension created in this run.</summary>
    private void ApplyDimensionColorOverride((byte R, byte G, byte B) color)
    {
        // Each id is overridden separately, so one failing id does not stop the rest.
        try
        {
            var revitColor = new Color(color.R, color.G, color.B);
            var ogs = new OverrideGraphicSettings();
            ogs.SetProjectionLineColor(revitColor);
            foreach (ElementId id in _createdDimensionIds)
            {
                try { _view.SetElementOverrides(id, ogs); }
                catch { }
            }
        }
        catch { }
    }

    /// <summary>Picks a linear dimension type: continuous-string types first, then names containing "Shop"
    /// or "Linear", then the project's default linear type.</summary>
    private ElementId GetDimensionTypeId()
    {
        // Used only as the last tie-breaker, and it stays invalid if the lookup throws.
        ElementId projectDefault = ElementId.InvalidElementId;
        try { projectDefault = _doc.GetDefaultElementTypeId(ElementTypeGroup.LinearDimensionType); } catch { }
        // Sort keys apply in order, so a continuous type with a plain name beats a non-continuous
        // "Shop" type. Types whose StyleType throws are excluded. If no linear type exists, the
        // result is InvalidElementId and TryCreate falls back to the untyped overload.
        return new FilteredElementCollector(_doc).OfClass(typeof(DimensionType)).Cast<DimensionType>()
            .Where(dt => { try { return dt.StyleType == DimensionStyleType.Linear; } catch { return false; } })
            .OrderBy(dt => IsContinuousString(dt) ? 0 : 1)
            .ThenBy(dt => dt.Name.IndexOf("Shop", StringComparison.OrdinalIgnoreCase) >= 0 ? 0
                : dt.Name.IndexOf("Linear", StringComparison.OrdinalIgnoreCase) >= 0 ? 1 : 2)
            .ThenBy(dt => dt.Id == projectDefault ? 0 : 1)
            .FirstOrDefault()?.Id ?? ElementId.InvalidElementId;
    }

    /// <summary>Types whose string type cannot be read count as continuous.</summary>
    private static bool IsContinuousString(DimensionType type)
    {
        try
        {
            Parameter p = type.get_Parameter(BuiltInParameter.LINEAR_DIM_TYPE);
            // A missing, empty or non-integer parameter counts as continuous. Only the integer
            // values 2 and 3 mark a type as not continuous.
            if (p == null || !p.HasValue || p.StorageType != StorageType.Integer) return true;
            int value = p.AsInteger();
            return value != 2 && value != 3;
        }
        catch { return true; }
    }

    // ── Entry ────────────────────────────────────────────────────────

    public int DimensionFromWalls(IList<Element> elements) => CreateFabricationDimensions(new DimensionSettings
    {
        UseLinkedModel = false,
        RefType = DimRefType.Walls,
        Mode = DimMode.Continuous,
        Direction = DimDirection.Both,
        Grouping = DimGrouping.Parts,
        EntireView = false,
        SelectedIds = elements.Select(e => e.Id).ToList(),
    });

    // ── Part lines, verification, and run construction ──

    /// <summary>The physical line each run leg occupies, measured from the straight lines of its parts.</summary>
    private List<PartLine> CollectPartLines(List<Element> targets, XYZ viewNormal)
    {
        var lines = new List<PartLine>();
        try
        {
            foreach (RunLeg leg in CollectRunLegs(targets, viewNormal))
            {
                // Point legs, single-part legs and legs without a point or direction get no part
                // line.
                if (leg.IsPoint || leg.Single || leg.Point == null || leg.Direction == null) continue;
                double low = double.PositiveInfinity, high = double.NegativeInfinity;
                foreach (Element p in leg.Parts)
                {
                    var line = StraightLine(p);
                    if (line == null) continue;
                    for (int end = 0; end < 2; end++)
                    {
                        // Each endpoint is projected onto the leg direction from the leg point.
                        // Example: leg at the origin along X with part lines (1,0,0)-(4,0.2,0) and
                        // (6,0,0)-(3,0,0) give Low 1 and High 6.
                        double s = (line.GetEndPoint(end) - leg.Point).DotProduct(leg.Direction);
                        low = Math.Min(low, s);
                        high = Math.Max(high, s);
                    }
                }
                // The bounds stay infinite when no part of the leg has a straight line.
                if (double.IsInfinity(low)) continue;
                lines.Add(new PartLine { Leg = leg, Low = low, High = high });
            }
        }
        catch (RegenerationFailedException) { throw; }
        catch { }
        // A non-regeneration error ends collection and returns the lines gathered so far.
        return lines;
    }

    /// <summary>The part line a point lies on, within tolerance.</summary>
    private static PartLine LineThrough(List<PartLine> lines, XYZ point)
    {
        if (lines == null || point == null) return null;
        foreach (var l in lines)
        {
            // A point matches when its projection lies within Low and High, each widened by an
            // eighth inch, and its perpendicular distance from the leg line is within the same
            // tolerance. The first match in list order wins.
            var offset = point - l.Leg.Point;
            double s = offset.DotProduct(l.Leg.Direction);
            if (s < l.Low - TickToleranceFt || s > l.High + TickToleranceFt) continue;
            if ((offset - l.Leg.Direction * s).GetLength() > TickToleranceFt) continue;
            return l;
        }
        return null;
    }

    /// <summary>Has this part already received its location on this axis, on a passing plan?</summary>
    private bool PartAlreadyLocated(List<VerifiedDimension> verified, List<PartLine> lines,
        PhysicalAnchor anchor, PhysicalDatum datum, XYZ axis, int pass)
    {
        // Anything other than a part on a part line accepted as perpendicular to the axis returns
        // false.
        PartLine line = LineOf(lines, anchor);
        if (line == null || !DimensionReferenceMath.Perpendicular(line.Leg.Direction.DotProduct(axis)))
            return false;

        // A verified dimension on the same pass with a parallel axis counts when its anchor
        // resolves to the same cached PartLine instance.
        foreach (var v in verified)
            if (v.Dimension != null && v.Pass == pass && DimensionReferenceMath.Parallel(v.Axis.DotProduct(axis))
                && LineOf(lines, v.Anchor) == line)
                return true;

        // Existing dimension strings count too, but only where they lie along this part's line.
        if (_existingTicks != null)
        {
            // Four paper inches in model feet let an existing string's Min reach slightly past the
            // line's ends. The string must also be parallel and have a coordinate within an eighth
            // inch of the line's position.
            double grace = PaperInToModelFt(4d);
            foreach (var s in _existingTicks)
            {
                if (s.Min == null || !DimensionReferenceMath.Parallel(s.Along.DotProduct(axis))) continue;
                double coord = line.Leg.Point.DotProduct(s.Along);
                bool onLine = false;
                foreach (double c in s.Coords)
                    if (Math.Abs(c - coord) <= TickToleranceFt) { onLine = true; break; }
                if (!onLine) continue;
                double along = (s.Min - line.Leg.Point).DotProduct(line.Leg.Direction);
                if (along < line.Low - grace || along > line.High + grace) continue;
                _saidByExisting++;
                return true;
            }
        }
        return false;
    }

    private PartLine LineOf(List<PartLine> lines, PhysicalAnchor anchor)
    {
        // Null results are cached too, so an anchor on no line is not retested. For a cached
        // anchor, the lines argument is not consulted again.
        if (!_anchorLines.TryGetValue(anchor, out PartLine line))
            _anchorLines[anchor] = line = LineThrough(lines, anchor.Point);
        return line;
    }

    /// <summary>
    /// Marked as a single point leg along the view direction so it carries just this anchor's part.
    /// </summary>
    private RunLeg PointLeg(PhysicalAnchor anchor) => new RunLeg
    {
        Parts = new List<Element> { anchor.Element },
        Point = anchor.Point,
        Direction = _view.ViewDirection.Normalize(),
        IsPoint = true,
        Single = true,
        Label = anchor.Label,
        HalfWidth = HalfWidthOnPaper(anchor.Element, 1d),
    };

    /// <summary>Chains the verified part dimensions that share an axis and a datum line into a single
    /// continuous string; the rest stand alone at their own references.</summary>
    private List<RunDimension> BuildPartDimensions(List<VerifiedDimension> verified, XYZ normal,
        double clusterTolerance, ElementId type, bool chain)
    {
        var result = new List<RunDimension>();
        var chained = new HashSet<VerifiedDimension>();
        if (chain)
        {
            double tolerance = Math.Max(TickToleranceFt, clusterTolerance);
            // Groups by datum key, pass and anchor position along the datum, rounded in tolerance
            // steps. Example with tolerance 0.05: positions 10.01 and 10.02 both give 200, while
            // 10.04 gives 201.
            foreach (var group in verified.Where(v => v.Dimension != null)
                .GroupBy(v => v.Datum.Key + ":" + v.Pass + ":"
                    + Math.Round(v.Anchor.Point.DotProduct(v.Datum.Along) / tolerance)).ToList())
            {
                var items = group.OrderBy(v => v.Coordinate).ToList();
                if (items.Count < 2) continue;
                var first = items[0];
                // The datum tick sits at 0 with no item. A part whose coordinate is within an
                // eighth inch of an existing tick, including the datum, adds no tick.
                var ticks = new List<(double Coordinate, Reference Reference, VerifiedDimension Item)>
                {
                    (0d, first.DatumReference, null)
                };
                foreach (var item in items)
                    if (!ticks.Any(t => Math.Abs(t.Coordinate - item.Coordinate) < TickToleranceFt))
                        ticks.Add((item.Coordinate, item.PartReference, item));
                ticks = ticks.OrderBy(t => t.Coordinate).ToList();
                // A string needs the datum plus at least two distinct part ticks.
                if (ticks.Count < 3) continue;
                // Segments are the gaps between consecutive ticks. Example: ticks -1, 0 and 3 give
                // 1 and 3.
                var segments = ticks.Skip(1).Select((t, i) => t.Coordinate - ticks[i].Coordinate).ToList();
                // The base is the datum's position on the axis. The string runs half a paper inch
                // to the side of it and extends 0.1 ft past the outer ticks.
                XYZ basePlan = ProjectToView(first.Anchor.Point, normal) - first.Axis * first.Coordinate;
                XYZ alongDirection = normal.CrossProduct(first.Axis).Normalize();
                XYZ stringPoint = basePlan + alongDirection * PaperInToModelFt(0.5);
                Line stringLine = Line.CreateBound(stringPoint + first.Axis * (ticks[0].Coordinate - 0.1),
                    stringPoint + first.Axis * (ticks[ticks.Count - 1].Coordinate + 0.1));
                var created = CreateVerifiedDimension(stringLine,
                    ticks.Select(t => t.Reference).ToList(), segments, type,
                    items.Select(i => i.Dimension.Id).ToList());
                // If creation fails, the items keep their own dimensions and fall through to the
                // single loop.
                if (created == null) continue;
                foreach (var i in items)
                {
                    i.Dimension = null;
                    chained.Add(i);
                }
                // The string is attached to the first item, which is also in chained, so the
                // single loop skips it.
                first.Dimension = created;
                result.Add(new RunDimension
                {
                    Dimension = created,
                    Owner = first,
                    Datum = first.Datum,
                    Axis = first.Axis,
                    Base = basePlan,
                    IsString = true,
                    Ticks = ticks.Select(t => t.Coordinate).ToList(),
                    References = ticks.Select(t => t.Reference).ToList(),
                    Legs = ticks.Select(t => t.Item != null ? PointLeg(t.Item.Anchor) : null).ToList(),
                });
            }
        }

        foreach (var item in verified)
        {
            // Items cleared by chaining, or never dimensioned, are skipped.
            if (item.Dimension == null || chained.Contains(item)) continue;
            var single = new RunDimension
            {
                Dimension = item.Dimension,
                Owner = item,
                Datum = item.Datum,
                Axis = item.Axis,
                Base = ProjectToView(item.Anchor.Point, normal) - item.Axis * item.Coordinate,
            };
            RunLeg leg = PointLeg(item.Anchor);
            // Ticks, references and legs stay in ascending order. For example, coordinate -2.5
            // puts the part tick first as [-2.5, 0], with the null datum leg second.
            if (item.Coordinate >= 0)
            {
                single.Ticks.Add(0d);
                single.Ticks.Add(item.Coordinate);
                single.References.Add(item.DatumReference);
                single.References.Add(item.PartReference);
                single.Legs.Add(null);
                single.Legs.Add(leg);
            }
            else
            {
                single.Ticks.Add(item.Coordinate);
                single.Ticks.Add(0d);
                single.References.Add(item.PartReference);
                single.References.Add(item.DatumReference);
                single.Legs.Add(leg);
                single.Legs.Add(null);
            }
            result.Add(single);
        }
        return result;
    }
}
