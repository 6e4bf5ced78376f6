/*
 * Builds and lays out the dimensions for a view from verified single dimensions.
 * BuildRunDimensions turns them into run dimensions: merged strings or two-tick singles.
 * ArrangeDimensions converts each run into a planner item in paper inches relative to the view
 * origin and lets DimensionLayoutPlanner choose a slide for every item. It then either moves each
 * dimension (refit) or recreates it at that slide. KeptSlide, DatumReach, LegReach and
 * CurrentSlide supply the slide ranges and current offsets the items need, and RecordLayout saves
 * each planner pass as JSON; arranging relies on each run's Ticks, References and Legs lining up
 * index by index.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Autodesk.Revit.DB;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace FentaRel.Services;

public partial class DimensionService
{
    // Turns verified single dimensions into run dimensions. With strings on, the
    // dimensions of one leg group in one direction are merged into a single string
    // dimension measured from the shared datum; everything not merged stays a
    // two-tick dimension between its datum and its part.
    private List<RunDimension> BuildRunDimensions(List<VerifiedDimension> verified, bool strings,
        XYZ normal, XYZ right, XYZ up, ElementId dimensionType)
    {
        var result = new List<RunDimension>();
        // Entries without a dimension or a leg are dropped here and never appear in the result,
        // neither merged nor as singles.
        var usable = verified.Where(v => v.Dimension != null && v.Leg != null).ToList();
        var merged = new HashSet<VerifiedDimension>();

        if (strings)
        {
            // The key is the leg group shifted left 16 bits, OR'd with DirectionKey plus one, so
            // members share a set only when both leg group and direction key match.
            var sets = usable
                .GroupBy(v => (long)v.Leg.Group << 16 | (uint)(DirectionKey(v.Axis, right, up) + 1))
                .ToList();
            foreach (var set in sets)
            {
                // Sorting by absolute coordinate puts the member nearest the datum first; its
                // anchor fixes the string's origin and its offset across the axis.
                var members = set.OrderBy(v => Math.Abs(v.Coordinate)).ToList();
                if (members.Count < 2) continue;

                var first  = members[0];
                var axis   = first.Axis;
                // Stepping back along the axis by the coordinate from the projected anchor gives
                // the datum's position on the axis, which becomes tick 0.
                var origin = ProjectToView(first.Anchor.Point, normal) - axis * first.Coordinate;
                var ticks  = new List<(double At, Reference Ref, RunLeg Leg)>
                {
                    (0.0, first.DatumReference, null)
                };
                foreach (var member in members)
                {
                    double at = (ProjectToView(member.Anchor.Point, normal) - origin).DotProduct(axis);
                    // A tick closer than 1/96 ft (an eighth of an inch) to an existing one is not
                    // added, so a member landing on the datum or on another member gets no tick of
                    // its own, though it is still merged below.
                    if (!ticks.Any(t => Math.Abs(t.At - at) < 1.0 / 96.0))
                        ticks.Add((at, member.PartReference, member.Leg));
                }
                // A string needs the datum plus at least two distinct part ticks; otherwise the
                // set falls through to single dimensions.
                if (ticks.Count < 3) continue;

                ticks = ticks.OrderBy(t => t.At).ToList();
                // gaps[i] is the distance from tick i to tick i+1 after sorting, e.g. ticks 0,
                // 1.5, 4 give gaps 1.5 and 2.5.
                var gaps = ticks.Skip(1).Select((t, i) => t.At - ticks[i].At).ToList();
                var side = normal.CrossProduct(axis).Normalize();
                // The line sits at the first member's offset across the axis plus half a paper
                // inch, on the side given by normal × axis.
                var pos  = origin + side * ((ProjectToView(first.Anchor.Point, normal) - origin).DotProduct(side)
                                            + PaperInToModelFt(0.5));
                // The line overruns the outer ticks by 0.1 ft at each end.
                var line = Line.CreateBound(pos + axis * (ticks[0].At - 0.1),
                    pos + axis * (ticks[ticks.Count - 1].At + 0.1));
                var dimension = CreateVerifiedDimension(line, ticks.Select(t => t.Ref).ToList(), gaps,
                    dimensionType, members.Select(i => i.Dimension.Id).ToList());
                // When creation fails the members keep their own dimensions and are handled as
                // singles by the loop below.
                if (dimension == null) continue;

                // Every member, first included, is cleared and marked merged so the
                // single-dimension loop skips it; only first then holds the new string.
                foreach (var member in members)
                {
                    member.Dimension = null;
                    merged.Add(member);
                }
                first.Dimension = dimension;
                result.Add(new RunDimension
                {
                    Dimension  = dimension,
                    Owner      = first,
                    Datum      = first.Datum,
                    Axis       = axis,
                    Base       = origin,
                    IsString   = true,
                    Ticks      = ticks.Select(t => t.At).ToList(),
                    References = ticks.Select(t => t.Ref).ToList(),
                    Legs       = ticks.Select(t => t.Leg).ToList(),
                });
            }
        }

        foreach (var v in usable)
        {
            // Merged members are skipped here; their Dimension was cleared when the string was
            // made.
            if (merged.Contains(v) || v.Dimension == null) continue;
            var run = new RunDimension
            {
                Dimension = v.Dimension,
                Owner     = v,
                Datum     = v.Datum,
                Axis      = v.Axis,
                Base      = ProjectToView(v.Anchor.Point, normal) - v.Axis * v.Coordinate,
            };
            // Ticks are kept ascending with a null leg marking the datum: coordinate 2 gives ticks
            // 0, 2 with the datum first, coordinate -2 gives -2, 0 with the datum last.
            if (v.Coordinate >= 0)
            {
                run.Ticks.Add(0.0);
                run.Ticks.Add(v.Coordinate);
                run.References.Add(v.DatumReference);
                run.References.Add(v.PartReference);
                run.Legs.Add(null);
                run.Legs.Add(v.Leg);
            }
            else
            {
                run.Ticks.Add(v.Coordinate);
                run.Ticks.Add(0.0);
                run.References.Add(v.PartReference);
                run.References.Add(v.DatumReference);
                run.Legs.Add(v.Leg);
                run.Legs.Add(null);
            }
            result.Add(run);
        }
        return result;
    }

    // Lays out freshly built run dimensions.
    private void ArrangeRunDimensions(List<RunDimension> dims, XYZ normal, XYZ right, XYZ up,
        ElementId dimensionType)
    {
        // Non-refit mode: every dimension the planner leaves movable and that is not already at
        // its planned slide is recreated rather than moved.
        ArrangeDimensions(dims, normal, right, up, dimensionType, false);
    }

    // Builds one planner item per dimension, hands them together with the existing
    // dimensions, nearby runs and walls to DimensionLayoutPlanner, and then moves
    // (refit) or rebuilds each dimension at its planned slide. Returns how many
    // dimensions ended up where the planner put them.
    private int ArrangeDimensions(List<RunDimension> dims, XYZ normal, XYZ right, XYZ up,
        ElementId dimensionType, bool refit)
    {
        if (dims == null || dims.Count == 0) return 0;
        int count = 0;
        try
        {
            // paper is the model length in feet of one paper inch at the view scale; all planner
            // coordinates are divided by it.
            double paper = PaperInToModelFt(1.0);
            var anchor = _view.Origin;
            // The requested type's text metrics are the defaults for every item, and its row step
            // goes into the planner options.
            TextMetrics(_doc.GetElement(dimensionType) as DimensionType,
                out double defaultHeight, out double defaultGap, out double defaultWidth, out double rowStep);
            var opts = new DimensionLayoutPlanner.Options { RowStep = rowStep };

            // Elevation range covered by the dimensioned points.
            XYZ low = null, high = null;
            // Cover grows an axis-aligned box over every tick point and leg point; the box bounds
            // the search for nearby runs and walls.
            void Cover(XYZ p)
            {
                low  = low  != null ? new XYZ(Math.Min(low.X, p.X),  Math.Min(low.Y, p.Y),  Math.Min(low.Z, p.Z))  : p;
                high = high != null ? new XYZ(Math.Max(high.X, p.X), Math.Max(high.Y, p.Y), Math.Max(high.Z, p.Z)) : p;
            }

            var items = new List<DimensionLayoutPlanner.Item>();
            var slideOf = new Dictionary<DimensionLayoutPlanner.Item, XYZ>();
            var group   = new HashSet<long>();

            foreach (var dim in dims)
            {
                // The id is recorded before the in-plane check, so even a skipped dimension is in
                // the set passed to AddExistingDimensions.
                group.Add(dim.Dimension.Id.Value);

                double h = dim.Axis.DotProduct(right), v = dim.Axis.DotProduct(up);
                // m is the length of the axis projected into the view plane; for a unit axis it
                // drops below 0.99 once the axis tilts out of that plane.
                double m = Math.Sqrt(h * h + v * v);
                if (m < 0.99) continue;          // axis not in the view plane
                h /= m; v /= m;

                // (h, v) turned a quarter turn to (-v, h): a horizontal axis (1, 0) slides
                // straight up.
                var slide = right * -v + up * h;  // perpendicular to the axis in the view
                double textHeight = defaultHeight, textGap = defaultGap, textWidth = defaultWidth;
                // On refit each dimension is measured with its own type, which may differ from the
                // requested one.
                if (refit)
                    TextMetrics(dim.Dimension.DimensionType, out textHeight, out textGap,
                        out textWidth, out double _);

                var item = new DimensionLayoutPlanner.Item
                {
                    AxisX  = h,
                    AxisY  = v,
                    BaseX  = (dim.Base - anchor).DotProduct(right) / paper,
                    BaseY  = (dim.Base - anchor).DotProduct(up)    / paper,
                    Ticks  = dim.Ticks.Select(t => t / paper).ToArray(),
                    ReachLow  = new double[dim.Ticks.Count],
                    ReachHigh = new double[dim.Ticks.Count],
                    TextHeight = textHeight,
                    TextGap    = textGap,
                    IsString   = dim.IsString,
                    Tag        = dim,
                };

                for (int t = 0; t < dim.Ticks.Count; t++)
                {
                    Cover(dim.Base + dim.Axis * dim.Ticks[t]);
                    var leg = dim.Legs[t];
                    // A null leg marks the datum tick, whose reach comes from the datum line; a
                    // leg's reach comes from its parts, which also widen the covered box.
                    if (leg == null)
                    {
                        item.DatumTick = t;
                        DatumReach(dim.Datum, dim.Base, slide, paper,
                            out item.ReachLow[t], out item.ReachHigh[t]);
                    }
                    else
                        LegReach(leg, dim.Base, slide, paper, Cover,
                            out item.ReachLow[t], out item.ReachHigh[t]);
                }

                var texts = SegmentTexts(dim.Dimension, dim.Axis);
                // One text width per segment between adjacent ticks; a segment with no matching
                // text gets an estimate from null.
                item.TextWidth = new double[item.Ticks.Length - 1];
                for (int s2 = 0; s2 < item.TextWidth.Length; s2++)
                    item.TextWidth[s2] = EstimateTextWidth(
                        s2 < texts.Count ? texts[s2] : null, textHeight, textWidth);

                if (!dim.IsString)
                {
                    // Single dimensions on the same line, direction and side share a stack.
                    int inward = h > 1e-6 || (Math.Abs(h) <= 1e-6 && v > 0) ? +1 : -1;
                    // inward is +1 for axes pointing right or straight up and -1 otherwise, so
                    // axes pointing opposite ways along one line give the same along value.
                    double along  = dim.Base.DotProduct(dim.Axis) * inward;
                    // The sign of first plus last tick tells which side of the datum the part lies
                    // on: with inward +1, ticks 0 and 2.5 give +1 and ticks -2.5 and 0 give -1.
                    double across = (dim.Ticks[0] + dim.Ticks[dim.Ticks.Count - 1]) * inward;
                    // along is rounded to 1/96 ft units, so single dimensions whose lines lie
                    // within about an eighth of an inch of each other share a key.
                    item.StackKey = "" + DirectionKey(dim.Axis, right, up) + "|"
                                       + Math.Round(along * 96) + "|" + Math.Sign(across);
                }

                // The planner starts from where the dimension sits now; an unreadable position
                // starts at 0.
                item.Slide = CurrentSlide(dim, slide, paper);
                if (double.IsNaN(item.Slide)) item.Slide = 0;
                if (refit)
                {
                    // Refit items are marked Keep and start from their current slide rescaled for
                    // the view scale by KeptSlide.
                    item.Keep  = true;
                    item.Slide = KeptSlide(item, dim.FromScale);
                }
                items.Add(item);
                slideOf[item] = slide;
            }

            // If every dimension was out of plane nothing is planned and 0 is returned.
            if (items.Count == 0) return 0;
            AddExistingDimensions(items, group, right, up, anchor, paper);
            var runs = NearbyRuns(low, high, right, up, anchor, paper, out var dimGroup);
            var walls = NearbyWalls(low, high, normal, right, up, anchor, paper);
            // Slides before planning are kept only for the record written next.
            var before = items.ToDictionary(i => i, i => i.Slide);
            DimensionLayoutPlanner.Plan(items, runs, walls, opts, dimGroup);
            RecordLayout(items, before, runs, walls, dimGroup, opts);
            int moved = 0;

            // String dimensions moved during a refit get their texts spread again
            // once the document has been regenerated.
            var respread = new List<(RunDimension Dim, DimensionLayoutPlanner.Item Item, XYZ Slide)>();

            foreach (var it in items)
            {
                // Items the planner left Fixed are neither moved, counted nor marked.
                if (it.Fixed) continue;
                if (!(it.Tag is RunDimension dim2)) continue;
                var slide = slideOf[it];
                double have = CurrentSlide(dim2, slide, paper);
                // moved2 starts true when the line already sits within 0.001 paper inch of the
                // planned slide, so nothing needs doing.
                bool moved2 = !double.IsNaN(have) && Math.Abs(have - it.Slide) <= 1e-3;
                if (refit)
                {
                    if (!moved2 && !double.IsNaN(have))
                    {
                        try
                        {
                            // The translation is the slide difference converted back to feet,
                            // applied along the slide direction.
                            ElementTransformUtils.MoveElement(_doc,  dim2.Dimension.Id,
                                slide * ((it.Slide - have) * paper));
                            moved2 = true;
                        }
                        catch (Autodesk.Revit.Exceptions.RegenerationFailedException) { throw; }
                        catch (Exception ex)
                        {
                            // Only the first failure message is kept; later ones leave it
                            // unchanged.
                            if (string.IsNullOrEmpty(LastDiagnostics.LastException))
                                LastDiagnostics.LastException = "Dimension refit: " + ex.Message;
                        }
                    }
                    // moved counts dimensions left for the user: ones not at their planned slide,
                    // or placed but not reported clear; count counts those that are at their
                    // planned slide.
                    if (!moved2 || !it.Clear) moved++;
                    if (moved2) count++;

                    // String texts are spread later in one batch, after a single regeneration.
                    if (dim2.IsString) respread.Add((dim2, it, slide));
                    continue;
                }
                if (!moved2)
                {
                    // The rebuilt dimension keeps the same references and tick gaps and replaces
                    // the old element; on success both the run and its owning verified dimension
                    // point to the new element.
                    var pos  = dim2.Base + slide * (it.Slide * paper);
                    var line = Line.CreateBound(pos + dim2.Axis * (dim2.Ticks[0] - 0.1),
                        pos + dim2.Axis * (dim2.Ticks[dim2.Ticks.Count - 1] + 0.1));
                    var gaps = dim2.Ticks.Skip(1).Select((t, i) => t - dim2.Ticks[i]).ToList();
                    var rebuilt = CreateVerifiedDimension(line, dim2.References, gaps,
                        dimensionType, new List<ElementId> { dim2.Dimension.Id });
                    if (rebuilt != null)
                    {
                        dim2.Dimension       = rebuilt;
                        dim2.Owner.Dimension = rebuilt;
                        moved2 = true;
                    }
                }
                if (!moved2 || !it.Clear) moved++;
                if (moved2) count++;

                if (moved2 && dim2.IsString) SpreadStringTexts(dim2, it, slide, paper, opts);
            }
            if (respread.Count > 0)
            {
                // Reset the segment texts, regenerate so they sit at their default
                // positions, then spread them again.
                foreach (var (dm, _, _) in respread)
                    try { foreach (DimensionSegment seg in dm.Dimension.Segments) seg.ResetTextPosition(); }
                    catch (Autodesk.Revit.Exceptions.RegenerationFailedException) { throw; }
                    catch { }
                // One regeneration serves all reset dimensions, so their default text positions
                // are current before spreading.
                _doc.Regenerate();
                foreach (var (dm, it, slide) in respread)
                    SpreadStringTexts(dm, it, slide, paper, opts);
            }

            // Mark every laid-out dimension with the view scale it was placed at.
            foreach (var it in items)
            {
                if (it.Fixed) continue;
                // The stored scale is at least 1, the same floor KeptSlide applies to the current
                // view scale.
                if (it.Tag is RunDimension owned)
                    try { DimensionLayoutMark.Set(owned.Dimension, Math.Max(1, _view.Scale)); }
                    catch { }
            }

            // The warning counts both failed placements and placements the planner did not report
            // as clear.
            if (moved > 0)
                WarnDimension(moved == 1
                    ? "1 dimension could not be set clear of the others. Move it by hand."
                    : $"{moved} dimensions could not be set clear of the others. Move them by hand.");
        }
        catch (Autodesk.Revit.Exceptions.RegenerationFailedException) { throw; }
        catch (Exception ex)
        {
            // Any other failure ends the pass; the returned count then covers only dimensions
            // handled before it.
            if (string.IsNullOrEmpty(LastDiagnostics.LastException))
                LastDiagnostics.LastException = "Dimension layout: " + ex.Message;
        }

        return count;
    }

    // The slide a refitted dimension keeps: inside the combined reach of its legs it
    // stays as it is; outside it, the distance beyond the reach is scaled by the
    // ratio of the current view scale to the scale it was placed at.
    private double KeptSlide(DimensionLayoutPlanner.Item item, int fromScale)
    {
        // The combined reach spans all non-datum ticks; infinite or NaN reaches are ignored.
        double low = double.PositiveInfinity, high = double.NegativeInfinity;
        for (int t = 0; t < item.Ticks.Length; t++)
        {
            if (t == item.DatumTick) continue;
            double a = item.ReachLow[t], b = item.ReachHigh[t];
            if (double.IsInfinity(a) || double.IsInfinity(b) || double.IsNaN(a) || double.IsNaN(b)) continue;
            low  = Math.Min(low, a);
            high = Math.Max(high, b);
        }
        // With no finite reach or no recorded scale the slide is kept unchanged.
        if (double.IsInfinity(low) || fromScale <= 0) return item.Slide;

        double ratio = Math.Max(1, _view.Scale) / (double)fromScale;
        // Example: reach 1 to 3, slide 4, placed at scale 50 and now at 100 gives ratio 2 and a
        // slide of 3 + 1 × 2 = 5; a slide of 0 would become 1 − 1 × 2 = −1.
        if (item.Slide > high) return high + (item.Slide - high) * ratio;
        if (item.Slide < low)  return low  - (low  - item.Slide) * ratio;
        return item.Slide;
    }

    // Writes the planner's input and result for the last layout pass to the user data folder.
    private void RecordLayout(List<DimensionLayoutPlanner.Item> items,
        Dictionary<DimensionLayoutPlanner.Item, double> before,
        List<DimensionLayoutPlanner.Segment> pipes, List<DimensionLayoutPlanner.Segment> walls,
        List<DimensionLayoutPlanner.Segment> blocks, DimensionLayoutPlanner.Options options)
    {
        // Each segment is written as X0, Y0, X1, Y1, HalfWidth.
        JArray Segments(IEnumerable<DimensionLayoutPlanner.Segment> list) =>
            new JArray(list.Select(s => JsonNumbers(new[] { s.X0, s.Y0, s.X1, s.Y1, s.HalfWidth })));

        try
        {
            var record = new JObject
            {
                ["when"]      = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss"),
                ["viewScale"] = _view.Scale,
                ["rowStep"]   = options.RowStep,
                ["items"]     = new JArray(items.Select(i =>
                {
                    var entry = new JObject();
                    entry["axis"]        = JsonNumbers(new[] { i.AxisX, i.AxisY });
                    entry["base"]        = JsonNumbers(new[] { i.BaseX, i.BaseY });
                    entry["ticks"]       = JsonNumbers(i.Ticks);
                    entry["low"]         = JsonNumbers(i.ReachLow);
                    entry["high"]        = JsonNumbers(i.ReachHigh);
                    entry["datumTick"]   = i.DatumTick;
                    entry["textWidth"]   = JsonNumbers(i.TextWidth);
                    entry["textHeight"]  = i.TextHeight;
                    entry["textGap"]     = i.TextGap;
                    entry["stackKey"]    = i.StackKey;
                    entry["isString"]    = i.IsString;
                    entry["fixed"]       = i.Fixed;
                    entry["clear"]       = i.Clear;
                    // NaN when the item has no saved slide.
                    entry["slideBefore"] = JsonNumber(before.TryGetValue(i, out var was) ? was : double.NaN);
                    entry["slide"]       = JsonNumber(i.Slide);
                    return entry;
                })),
                ["pipes"]  = Segments(pipes),
                ["walls"]  = Segments(walls),
                ["blocks"] = Segments(blocks),
            };
            // The file is overwritten on each pass, so only the latest layout remains; any write
            // error is ignored.
            Directory.CreateDirectory(App.UserDataDir);
            File.WriteAllText(Path.Combine(App.UserDataDir, "dimension-layout.json"),
                record.ToString(Formatting.None));
        }
        catch { }
    }

    // How far the dimension line currently sits from its base along the slide
    // direction, in paper inches; NaN when it cannot be read.
    private static double CurrentSlide(RunDimension dim, XYZ slide, double feetPerInch)
    {
        try
        {
            if (!(dim.Dimension.Curve is Line now)) return double.NaN;
            // An unbound line has no endpoints, so its origin is used instead.
            var start = now.IsBound ? now.GetEndPoint(0) : now.Origin;
            // The start point's offset from the base along slide, in paper inches.
            return (start - dim.Base).DotProduct(slide) / feetPerInch;
        }
        catch { return double.NaN; }
    }

    // The slide range covered by a bounded datum; unbounded when the datum is
    // missing, infinite or of no usable length.
    private static void DatumReach(PhysicalDatum datum, XYZ origin, XYZ slide, double feetPerInch,
        out double low, out double high)
    {
        low  = double.NegativeInfinity;
        high = double.PositiveInfinity;
        // Lengths above 1e6 ft are treated like infinite datums and leave the reach unbounded.
        if (datum == null || datum.Infinite || datum.Length <= 0 || datum.Length > 1e6) return;

        double a = (datum.Start - origin).DotProduct(slide) / feetPerInch;
        // a and b are the datum's two ends projected on the slide, so a datum lying along the axis
        // gives low equal to high.
        double b = (datum.Start + datum.Along * datum.Length - origin).DotProduct(slide) / feetPerInch;
        low  = Math.Min(a, b);
        high = Math.Max(a, b);
    }

    // The slide range covered by a leg's parts (or its point), widened by its half
    // width; every point taken is also passed to cover.
    private static void LegReach(RunLeg leg, XYZ origin, XYZ slide, double feetPerInch,
        Action<XYZ> cover, out double low, out double high)
    {
        double least = double.PositiveInfinity, most = double.NegativeInfinity;
        void Take(XYZ p)
        {
            double d = (p - origin).DotProduct(slide) / feetPerInch;
            least = Math.Min(least, d);
            most  = Math.Max(most, d);
            cover(p);
        }
        // Points and single legs skip their parts; parts without a straight line add nothing.
        if (!leg.IsPoint && !leg.Single)
        {
            foreach (var part in leg.Parts)
            {
                var l = StraightLine(part);
                if (l == null) continue;
                Take(l.GetEndPoint(0));
                Take(l.GetEndPoint(1));
            }
        }
        // The leg's own point is used only when no part endpoint was taken.
        if (double.IsInfinity(least) && leg.Point != null)
            Take(leg.Point);

        // The range is widened on both sides by the half width converted to paper inches, but only
        // when something was taken.
        if (leg.HalfWidth > 0 && !double.IsInfinity(least))
        {
            least -= leg.HalfWidth / feetPerInch;
            most  += leg.HalfWidth / feetPerInch;
        }
        // If nothing was taken, low stays +∞ and high −∞, a reach KeptSlide skips.
        low  = least;
        high = most;
    }
}
