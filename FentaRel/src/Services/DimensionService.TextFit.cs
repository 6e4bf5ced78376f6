/*
 * Gathers what a dimension layout planner needs from the model: the text sizes and widths of
 * dimension labels, existing dimensions and MEP runs, fittings and walls near a region as
 * paper-space obstacles, and dimensions whose stored scale no longer matches the view. Model
 * points are projected onto the view's right and up directions and divided by feetPerInch, so
 * planner coordinates are paper inches measured from viewOrigin. RefitToScale runs StaleLayouts,
 * then RebuildForLayout for each stale dimension, which uses Referenced and WitnessesFit to check
 * the references, and hands the rebuilt runs to ArrangeDimensions. Most model access is wrapped in
 * catch blocks that skip the failing element, so results may be partial rather than an error.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB;

#nullable disable
namespace FentaRel.Services;

public partial class DimensionService
{
    /// <summary>
    /// Returns one label per segment, ordered along axis, for multi-segment dimensions, or the
    /// single overall label otherwise; null labels become empty strings and any exception yields an
    /// empty list.
    /// </summary>
    private static List<string> SegmentTexts(Dimension dimension, XYZ axis)
    {
        try
        {
            if (dimension.NumberOfSegments > 1)
            {
                // Segments without an origin sort as position 0, so they come first whenever the
                // other segments project to positive positions.
                return dimension.Segments.Cast<DimensionSegment>().OrderBy((DimensionSegment s) => ((object)s.Origin == null) ? 0.0 : s.Origin.DotProduct(axis)).Select((DimensionSegment s) => s.ValueString ?? "")
                    .ToList();
            }

            return new List<string> { dimension.ValueString ?? "" };
        }
        catch
        {
            return new List<string>();
        }
    }

    /// <summary>
    /// Starts from fixed inch defaults and replaces each with the dimension type's value only when
    /// that value falls inside a plausible range, so a missing or odd setting cannot produce
    /// extreme metrics.
    /// </summary>
    private static void TextMetrics(DimensionType type, out double height, out double gap, out double widthFactor, out double rowStep)
    {
        height = 0.09375;
        gap = 0.0625;
        widthFactor = 1.0;
        rowStep = 0.375;
        // Meaningful is passed the default converted to feet by dividing by 12, and its result is
        // multiplied by 12 to return to inches.
        double size = Meaningful(type, (BuiltInParameter)(-1006301), height / 12.0) * 12.0;
        if (size > 0.02 && size < 1.0)
        {
            height = size;
        }

        double offset = Meaningful(type, (BuiltInParameter)(-1006401), gap / 12.0) * 12.0;
        if (offset >= 0.0 && offset < 0.5)
        {
            gap = offset;
        }

        // The extra 0.296 × height is added even when the type's own value was accepted; with the
        // defaults the gap is 0.0625 + 0.02775 = 0.09025.
        gap += 0.296 * height;
        double factor = Meaningful(type, (BuiltInParameter)(-1006327), 1.0);
        if (factor > 0.3 && factor < 3.0)
        {
            widthFactor = factor;
        }

        double step = Meaningful(type, (BuiltInParameter)(-1006446), rowStep / 12.0) * 12.0;
        // The row step is never less than height + gap + 0.06; with the defaults that floor is
        // 0.244, so the 0.375 default wins.
        rowStep = Math.Max(height + gap + 0.06, (step >= 0.15 && step <= 1.0) ? step : 0.375);
    }

    /// <summary>
    /// Estimates label width by summing per-character width weights, scaling by text height and
    /// width factor, and adding a small constant; an empty or null label counts as 6.5 text
    /// heights.
    /// </summary>
    internal static double EstimateTextWidth(string text, double height, double widthFactor)
    {
        if (string.IsNullOrEmpty(text))
        {
            return height * 6.5;
        }

        double total = 0.0;
        foreach (char c in text)
        {
            total += char.IsDigit(c) ? 0.556
                : (c == '\'') ? 0.191
                : (c == ' ' || c == '/' || c == '.' || c == ',') ? 0.278
                : (c == '-') ? 0.333
                : (c == '"') ? 0.355
                : char.IsUpper(c) ? 0.68
                : 0.56;
        }

        // Example: "12'" at height 0.09375 and factor 1 sums to 0.556 + 0.556 + 0.191 = 1.303, and
        // 1.303 × 0.09375 × 1.36 + 0.01 ≈ 0.176.
        return total * height * widthFactor * 1.36 + 0.01;
    }

    /// <summary>
    /// Turns every straight dimension already in the view, other than those whose ids are in own,
    /// into a fixed planner item so that new dimensions can avoid its ticks and text.
    /// </summary>
    private void AddExistingDimensions(List<DimensionLayoutPlanner.Item> items, HashSet<long> own, XYZ right, XYZ up, XYZ viewOrigin, double feetPerInch)
    {
        try
        {
            foreach (Dimension item in new FilteredElementCollector(_doc, _view.Id).OfClass(typeof(Dimension)).Cast<Dimension>())
            {
                try
                {
                    // Skips this method's own dimensions and any dimension whose curve is not a
                    // straight line.
                    if (!own.Contains(item.Id.Value) && item.Curve is Line line)
                    {
                        XYZ axis = line.Direction.Normalize();
                        double axisX = axis.DotProduct(right);
                        double axisY = axis.DotProduct(up);
                        double length = Math.Sqrt(axisX * axisX + axisY * axisY);
                        // Skips dimensions whose axis is not almost parallel to the view plane; a
                        // projected length below 0.99 means the axis tilts toward the view
                        // direction.
                        if (!(length < 0.99))
                        {
                            List<double> ticks = new List<double>();
                            List<(double position, string text)> texts = new List<(double position, string text)>();
                            XYZ onLine = null;
                            if (item.NumberOfSegments > 1)
                            {
                                foreach (DimensionSegment segment in item.Segments)
                                {
                                    if (segment.Value.HasValue && segment.Origin != null)
                                    {
                                        // CollectSegment fills ticks and texts, both treated as
                                        // positions along axis, and sets onLine to a point on the
                                        // dimension line; only segments with both a value and an
                                        // origin contribute.
                                        CollectSegment(segment.Origin, segment.Value.Value, segment.ValueString, axis, feetPerInch, ticks, texts, ref onLine);
                                    }
                                }
                            }
                            else if (item.Value.HasValue && item.Origin != null)
                            {
                                CollectSegment(item.Origin, item.Value.Value, item.ValueString, axis, feetPerInch, ticks, texts, ref onLine);
                            }

                            // onLine stays null when no segment qualified, and the dimension is
                            // then left out.
                            if (onLine != null)
                            {
                                ticks.Sort();
                                List<double> distinct = new List<double>();
                                foreach (double tick in ticks)
                                {
                                    // Ticks closer than 1e-6 are merged, so adjacent segments that
                                    // share an end give a single tick.
                                    if (distinct.Count == 0 || tick - distinct[distinct.Count - 1] > 1E-06)
                                    {
                                        distinct.Add(tick);
                                    }
                                }

                                if (distinct.Count >= 2)
                                {
                                    TextMetrics(item.DimensionType, out var height, out var gap, out var widthFactor, out var _);
                                    // Projects onLine along the axis onto the first tick to get
                                    // the item's base point, and the ticks are then made relative
                                    // to it, so Ticks[0] is always 0.
                                    XYZ start = onLine + axis * (distinct[0] - onLine.DotProduct(axis));
                                    DimensionLayoutPlanner.Item layoutItem = new DimensionLayoutPlanner.Item
                                    {
                                        AxisX = axisX / length,
                                        AxisY = axisY / length,
                                        BaseX = (start - viewOrigin).DotProduct(right) / feetPerInch,
                                        BaseY = (start - viewOrigin).DotProduct(up) / feetPerInch,
                                        Ticks = distinct.Select((double t) => t - distinct[0]).ToArray(),
                                        TextHeight = height,
                                        TextGap = gap,
                                        Fixed = true,
                                        Slide = 0.0
                                    };
                                    layoutItem.TextWidth = new double[layoutItem.Ticks.Length - 1];
                                    for (int i = 0; i < layoutItem.TextWidth.Length; i++)
                                    {
                                        double from = distinct[i];
                                        double to = distinct[i + 1];
                                        // The label for span i is the first collected text whose
                                        // position lies strictly between the span's two ticks; a
                                        // span without one gets zero width.
                                        string text = texts.Where(((double position, string text) t) => t.position > from && t.position < to)
                                            .Select(((double position, string text) t) => t.text)
                                            .FirstOrDefault();
                                        layoutItem.TextWidth[i] = ((text == null) ? 0.0 : EstimateTextWidth(text, height, widthFactor));
                                    }

                                    items.Add(layoutItem);
                                }
                            }
                        }
                    }
                }
                catch
                {
                }
            }
        }
        catch
        {
        }
    }

    /// <summary>
    /// Collects straight MEP curves and fabrication parts near the low–high box as paper-space
    /// segments with a half width (the return value), and puts curved or point-like ones plus
    /// nearby fittings, accessories, equipment, fixtures, sprinklers and terminals into blocks.
    /// </summary>
    private List<DimensionLayoutPlanner.Segment> NearbyRuns(XYZ low, XYZ high, XYZ right, XYZ up, XYZ viewOrigin, double feetPerInch, out List<DimensionLayoutPlanner.Segment> blocks)
    {
        List<DimensionLayoutPlanner.Segment> result = new List<DimensionLayoutPlanner.Segment>();
        blocks = new List<DimensionLayoutPlanner.Segment>();
        // With a missing corner both lists are returned empty.
        if (low == null || high == null)
        {
            return result;
        }

        try
        {
            // Widens the search box by 4 paper inches, converted to model feet, on every side.
            double margin = PaperInToModelFt(4.0);
            Outline outline = new Outline(low - new XYZ(margin, margin, margin), high + new XYZ(margin, margin, margin));
            LogicalOrFilter filter = new LogicalOrFilter(new ElementClassFilter(typeof(MEPCurve)), new ElementClassFilter(typeof(FabricationPart)));
            int count = 0;
            foreach (Element item in new FilteredElementCollector(_doc, _view.Id).WherePasses(new BoundingBoxIntersectsFilter(outline))
                         .WherePasses(filter))
            {
                // Each pass stops after 4000 elements to bound the time spent in dense views.
                if (++count > 4000)
                {
                    break;
                }

                Line line = StraightLine(item);
                if (line == null)
                {
                    // Elements without a straight centerline are left to EveryBoxInReach, which
                    // adds to blocks.
                    EveryBoxInReach(item, blocks, right, up, viewOrigin, feetPerInch);
                    continue;
                }

                XYZ start = line.GetEndPoint(0) - viewOrigin;
                XYZ end = line.GetEndPoint(1) - viewOrigin;
                double startX = start.DotProduct(right) / feetPerInch;
                double startY = start.DotProduct(up) / feetPerInch;
                double endX = end.DotProduct(right) / feetPerInch;
                double endY = end.DotProduct(up) / feetPerInch;
                double halfWidth = HalfWidthOnPaper(item, feetPerInch);
                // A run shorter than 0.02 paper inches (summing the x and y differences) is seen
                // end-on, so it becomes a short block of its half width centred on its start
                // point.
                if (Math.Abs(endX - startX) + Math.Abs(endY - startY) < 0.02)
                {
                    blocks.Add(new DimensionLayoutPlanner.Segment(startX - halfWidth, startY, startX + halfWidth, startY, halfWidth));
                }
                else
                {
                    result.Add(new DimensionLayoutPlanner.Segment(startX, startY, endX, endY, halfWidth));
                }
            }
        }
        catch
        {
        }

        // The second pass uses its own try so a failure while collecting runs does not also lose
        // the fitting and equipment obstacles.
        try
        {
            double margin = PaperInToModelFt(4.0);
            Outline outline = new Outline(low - new XYZ(margin, margin, margin), high + new XYZ(margin, margin, margin));
            ElementMulticategoryFilter filter = new ElementMulticategoryFilter(new List<BuiltInCategory>
            {
                BuiltInCategory.OST_PipeFitting,
                BuiltInCategory.OST_PipeAccessory,
                BuiltInCategory.OST_DuctFitting,
                BuiltInCategory.OST_DuctAccessory,
                BuiltInCategory.OST_ConduitFitting,
                BuiltInCategory.OST_CableTrayFitting,
                BuiltInCategory.OST_MechanicalEquipment,
                BuiltInCategory.OST_PlumbingFixtures,
                BuiltInCategory.OST_Sprinklers,
                BuiltInCategory.OST_DuctTerminal
            });
            int count = 0;
            foreach (Element item in new FilteredElementCollector(_doc, _view.Id).WherePasses(new BoundingBoxIntersectsFilter(outline))
                         .WherePasses(filter)
                         .OfClass(typeof(FamilyInstance)))
            {
                if (++count > 4000)
                {
                    break;
                }

                EveryBoxInReach(item, blocks, right, up, viewOrigin, feetPerInch);
            }
        }
        catch
        {
        }

        return result;
    }

    /// <summary>
    /// Finds the half width of an element in paper inches, taken from its first non-reference
    /// connector that gives a positive size, or from a built-in parameter, clamped to 0.01–1.0;
    /// 0.02 is returned when neither gives a size or anything fails.
    /// </summary>
    private static double HalfWidthOnPaper(Element element, double feetPerInch)
    {
        try
        {
            double fromParameter = 0.0;
            try
            {
                Parameter parameter = element.get_Parameter((BuiltInParameter)(-1140238));
                if (parameter != null && parameter.HasValue && parameter.StorageType == StorageType.Double)
                {
                    fromParameter = parameter.AsDouble() / 2.0;
                }
            }
            catch
            {
            }

            ConnectorManager connectorManager = ConnectorsOf(element);
            if (connectorManager != null)
            {
                foreach (Connector connector in connectorManager.Connectors)
                {
                    if (connector.ConnectorType != ConnectorType.Reference)
                    {
                        // Round connectors use their radius and other shapes half their larger
                        // side, and the parameter's half value acts as a lower bound. Example:
                        // radius 0.25 ft at 4 ft per paper inch gives 0.0625.
                        double half = Math.Max((connector.Shape == ConnectorProfileType.Round) ? connector.Radius : (Math.Max(connector.Width, connector.Height) / 2.0), fromParameter);
                        if (half > 0.0)
                        {
                            return Math.Max(0.01, Math.Min(1.0, half / feetPerInch));
                        }
                    }
                }
            }

            if (fromParameter > 0.0)
            {
                return Math.Max(0.01, Math.Min(1.0, fromParameter / feetPerInch));
            }
        }
        catch
        {
        }

        return 0.02;
    }

    /// <summary>
    /// Collects walls near the low–high box, from the host view and from every loaded linked
    /// document, as paper-space segments with half the wall width.
    /// </summary>
    private List<DimensionLayoutPlanner.Segment> NearbyWalls(XYZ low, XYZ high, XYZ normal, XYZ right, XYZ up, XYZ viewOrigin, double feetPerInch)
    {
        List<DimensionLayoutPlanner.Segment> list = new List<DimensionLayoutPlanner.Segment>();
        if (low == null || high == null)
        {
            return list;
        }

        double margin = PaperInToModelFt(6.0);
        double depth = 0.5;
        // Grows the box by 6 paper inches along the view's right and up directions but only 0.5 ft
        // along the view normal; taking absolute components turns those directions into an
        // axis-aligned padding.
        XYZ reach = new XYZ(margin * (Math.Abs(right.X) + Math.Abs(up.X)) + depth * Math.Abs(normal.X), margin * (Math.Abs(right.Y) + Math.Abs(up.Y)) + depth * Math.Abs(normal.Y), margin * (Math.Abs(right.Z) + Math.Abs(up.Z)) + depth * Math.Abs(normal.Z));
        XYZ min = low - reach;
        XYZ max = high + reach;
        // toHost maps points from doc into host coordinates; null means doc is the host document.
        void Take(Document doc, Transform toHost, bool viewOnly)
        {
            Outline outline;
            if (toHost == null || toHost.IsIdentity)
            {
                outline = new Outline(min, max);
            }
            else
            {
                // The host box is taken into link coordinates by transforming all eight corners
                // with the inverse and enclosing them, because a rotated box no longer lines up
                // with the link's axes.
                Transform transform = toHost.Inverse;
                XYZ boxMin = null;
                XYZ boxMax = null;
                for (int j = 0; j < 8; j++)
                {
                    XYZ corner = transform.OfPoint(new XYZ(((j & 1) == 0) ? min.X : max.X, ((j & 2) == 0) ? min.Y : max.Y, ((j & 4) == 0) ? min.Z : max.Z));
                    boxMin = ((boxMin == null) ? corner : new XYZ(Math.Min(boxMin.X, corner.X), Math.Min(boxMin.Y, corner.Y), Math.Min(boxMin.Z, corner.Z)));
                    boxMax = ((boxMax == null) ? corner : new XYZ(Math.Max(boxMax.X, corner.X), Math.Max(boxMax.Y, corner.Y), Math.Max(boxMax.Z, corner.Z)));
                }

                outline = new Outline(boxMin, boxMax);
            }

            // Host walls are restricted to the view, but a linked document is searched as a whole,
            // since the view's id does not belong to it.
            FilteredElementCollector filteredElementCollector = (viewOnly ? new FilteredElementCollector(doc, _view.Id) : new FilteredElementCollector(doc));
            int count = 0;
            foreach (Element item in filteredElementCollector.OfClass(typeof(Wall)).WherePasses(new BoundingBoxIntersectsFilter(outline)))
            {
                if (++count > 2000)
                {
                    break;
                }

                try
                {
                    Line line = ((item as Wall)?.Location as LocationCurve)?.Curve as Line;
                    if (line == null || !line.IsBound)
                    {
                        continue;
                    }

                    XYZ start = line.GetEndPoint(0);
                    XYZ end = line.GetEndPoint(1);
                    if (toHost != null)
                    {
                        start = toHost.OfPoint(start);
                        end = toHost.OfPoint(end);
                    }

                    double startX = (start - viewOrigin).DotProduct(right) / feetPerInch;
                    double startY = (start - viewOrigin).DotProduct(up) / feetPerInch;
                    double endX = (end - viewOrigin).DotProduct(right) / feetPerInch;
                    double endY = (end - viewOrigin).DotProduct(up) / feetPerInch;
                    // Walls that look almost like a point on paper are skipped; the rest get a
                    // half width of at least 0.02 paper inches.
                    if (!(Math.Abs(endX - startX) + Math.Abs(endY - startY) < 0.02))
                    {
                        list.Add(new DimensionLayoutPlanner.Segment(startX, startY, endX, endY, Math.Max(0.02, (item as Wall).Width / 2.0 / feetPerInch)));
                    }
                }
                catch
                {
                }
            }
        }

        try
        {
            // Host and link passes sit in separate try blocks, so a failing link leaves host walls
            // and other links intact.
            Take(_doc, null, viewOnly: true);
        }
        catch
        {
        }

        try
        {
            foreach (RevitLinkInstance link in new FilteredElementCollector(_doc).OfClass(typeof(RevitLinkInstance)).Cast<RevitLinkInstance>())
            {
                try
                {
                    Document linkDocument = link.GetLinkDocument();
                    if (linkDocument != null)
                    {
                        Take(linkDocument, link.GetTotalTransform(), viewOnly: false);
                    }
                }
                catch
                {
                }
            }
        }
        catch
        {
        }

        return list;
    }

    /// <summary>
    /// Moves each string segment's text along slide according to the level the planner assigned,
    /// leaving level 0 texts in place.
    /// </summary>
    private static void SpreadStringTexts(RunDimension dim, DimensionLayoutPlanner.Item item, XYZ slide, double feetPerInch, DimensionLayoutPlanner.Options options)
    {
        // Nothing is done unless at least one segment was given a level above 0.
        if (item.TextLevel == null || !item.TextLevel.Any((int level) => level > 0))
        {
            return;
        }

        try
        {
            // Segments are ordered along the run axis, as the planner's levels are; if the count
            // differs from TextLevel, the pairing is uncertain and nothing is moved.
            List<DimensionSegment> list = dim.Dimension.Segments.Cast<DimensionSegment>().Where((DimensionSegment s) => (object)s.Origin != null).OrderBy((DimensionSegment s) => s.Origin.DotProduct(dim.Axis)).ToList();
            if (list.Count != item.TextLevel.Length)
            {
                return;
            }

            for (int i = 0; i < list.Count; i++)
            {
                int level = item.TextLevel[i];
                if (level > 0)
                {
                    // The shift in feet is side × level × (text height + level gap) × feetPerInch.
                    // Example: side 1, level 2, height 0.09375, gap 0.03, 4 ft per inch gives 0.99
                    // ft.
                    double feet = item.TextSide * level * (item.TextHeight + options.TextLevelGap) * feetPerInch;
                    try
                    {
                        list[i].TextPosition = list[i].TextPosition + slide * feet;
                    }
                    catch
                    {
                    }
                }
            }
        }
        catch
        {
        }
    }

    /// <summary>
    /// Lists dimensions owned by view that carry a layout mark recording a positive scale other
    /// than the view's current scale.
    /// </summary>
    internal static List<Dimension> StaleLayouts(Document doc, View view)
    {
        List<Dimension> list = new List<Dimension>();
        try
        {
            ElementFilter elementFilter = DimensionLayoutMark.Filter();
            if (elementFilter == null || doc == null || view == null)
            {
                return list;
            }

            // A scale below 1 is treated as 1 so the comparison still has a valid value.
            int scale = Math.Max(1, view.Scale);
            foreach (Dimension item in new FilteredElementCollector(doc, view.Id).OfClass(typeof(Dimension)).WherePasses(elementFilter)
                         .Cast<Dimension>())
            {
                int markedScale = DimensionLayoutMark.ScaleOf(item);
                if (markedScale > 0 && markedScale != scale && item.OwnerViewId == view.Id)
                {
                    list.Add(item);
                }
            }
        }
        catch (Autodesk.Revit.Exceptions.RegenerationFailedException)
        {
            throw;
        }
        catch
        {
        }

        return list;
    }

    /// <summary>
    /// Re-lays out marked dimensions whose recorded scale no longer matches the view, returning
    /// ArrangeDimensions' result, or 0 when the document is not modifiable or nothing is stale or
    /// rebuildable.
    /// </summary>
    public int RefitToScale()
    {
        // IsModifiable is false outside an open transaction, and the changes below need one.
        if (_doc == null || _view == null || !_doc.IsModifiable)
        {
            return 0;
        }

        List<Dimension> list = StaleLayouts(_doc, _view);
        if (list.Count == 0)
        {
            return 0;
        }

        XYZ normal = _view.ViewDirection.Normalize();
        XYZ right = _view.RightDirection.Normalize();
        XYZ up = _view.UpDirection.Normalize();
        List<RunDimension> runs = new List<RunDimension>();
        foreach (Dimension item in list)
        {
            try
            {
                // Pinned dimensions, those in groups and those this session cannot edit under
                // worksharing are left alone.
                if (item.Pinned || item.GroupId != ElementId.InvalidElementId || !Hangers.SolidHangerWorksharing.Editable(_doc, item.Id))
                {
                    continue;
                }

                RunDimension runDimension = RebuildForLayout(item, normal);
                if (runDimension != null)
                {
                    runs.Add(runDimension);
                }
            }
            catch (Autodesk.Revit.Exceptions.RegenerationFailedException)
            {
                throw;
            }
            catch
            {
            }
        }

        if (runs.Count != 0)
        {
            return ArrangeDimensions(runs, normal, right, up, GetDimensionTypeId(), refit: true);
        }

        return 0;
    }

    /// <summary>
    /// Rebuilds a straight dimension into a RunDimension: tick positions along its axis relative to
    /// a datum, its references in matching order, and a leg per reference. Returns null whenever
    /// the dimension cannot be mapped safely.
    /// </summary>
    private RunDimension RebuildForLayout(Dimension dimension, XYZ normal)
    {
        if (!(dimension.Curve is Line line))
        {
            return null;
        }

        XYZ axis = line.Direction.Normalize();
        // Continues only when DimensionReferenceMath.Perpendicular accepts the axis against the
        // view normal, that is, the dimension lies in the view plane.
        if (!DimensionReferenceMath.Perpendicular(axis.DotProduct(normal)))
        {
            return null;
        }

        List<double> marks = new List<double>();
        XYZ origin = null;
        if (dimension.NumberOfSegments > 1)
        {
            foreach (DimensionSegment item in dimension.Segments.Cast<DimensionSegment>().OrderBy((DimensionSegment s) => (s.Origin == null) ? 0.0 : s.Origin.DotProduct(axis)))
            {
                if (item.Origin == null || !item.Value.HasValue)
                {
                    return null;
                }

                // Each segment covers center ± value/2 along the axis. Example: centers 2 and 5
                // with values 2 and 4 give marks 1, 3, 7.
                double center = item.Origin.DotProduct(axis);
                double half = item.Value.Value / 2.0;
                if (marks.Count == 0)
                {
                    marks.Add(center - half);
                }
                else if (Math.Abs(marks[marks.Count - 1] - (center - half)) > 0.010416666666666666)
                {
                    return null;
                }

                marks.Add(center + half);
                origin = origin ?? item.Origin;
            }
        }
        else
        {
            if (dimension.Origin == null || !dimension.Value.HasValue)
            {
                return null;
            }

            double center = dimension.Origin.DotProduct(axis);
            double half = dimension.Value.Value / 2.0;
            marks.Add(center - half);
            marks.Add(center + half);
            origin = dimension.Origin;
        }

        ReferenceArray references = dimension.References;
        // One reference per mark is needed, so a count mismatch rejects the dimension.
        if (origin == null || references == null || marks.Count < 2 || references.Size != marks.Count)
        {
            return null;
        }

        List<Reference> referenceList = new List<Reference>();
        foreach (Reference reference in references)
        {
            referenceList.Add(reference);
        }

        List<(Element, Transform)> things = referenceList.Select(Referenced).ToList();
        // The reference order may run against the sorted marks, so the reversed order is tried
        // before giving up.
        if (!WitnessesFit(things, marks, axis))
        {
            referenceList.Reverse();
            things.Reverse();
            if (!WitnessesFit(things, marks, axis))
            {
                return null;
            }
        }

        // The first wall or grid reference becomes the datum; without one, the first mark is used
        // as base but Datum stays null.
        int datumIndex = things.FindIndex(((Element Element, Transform Transform) thing) => thing.Element is Wall || thing.Element is Grid);
        double datumMark = marks[((datumIndex < 0) ? 0 : datumIndex)];
        XYZ baseline = origin + axis * (datumMark - origin.DotProduct(axis));
        RunDimension runDimension = new RunDimension
        {
            Dimension = dimension,
            Axis = axis,
            Base = baseline,
            IsString = dimension.NumberOfSegments > 1,
            FromScale = DimensionLayoutMark.ScaleOf(dimension),
            Datum = ((datumIndex < 0) ? null : DatumOf(things[datumIndex].Item1, things[datumIndex].Item2))
        };
        for (int i = 0; i < marks.Count; i++)
        {
            runDimension.Ticks.Add(marks[i] - datumMark);
            runDimension.References.Add(referenceList[i]);
            // The datum reference gets no leg; every other leg is built at its tick's point on the
            // baseline.
            runDimension.Legs.Add((i == datumIndex) ? null : LegOf(things[i].Item1, things[i].Item2, axis, normal, baseline + axis * (marks[i] - datumMark)));
        }

        return runDimension;
    }

    /// <summary>
    /// Resolves a reference to its element and, for a reference into a linked model, the linked
    /// element plus the link's total transform; the transform is null for host elements and both
    /// are null on failure.
    /// </summary>
    private (Element Element, Transform Transform) Referenced(Reference reference)
    {
        try
        {
            Element element = _doc.GetElement(reference.ElementId);
            if (element is RevitLinkInstance revitLinkInstance && reference.LinkedElementId != ElementId.InvalidElementId)
            {
                return (Element: revitLinkInstance.GetLinkDocument()?.GetElement(reference.LinkedElementId), Transform: revitLinkInstance.GetTotalTransform());
            }

            return (Element: element, Transform: null);
        }
        catch
        {
            return (Element: null, Transform: null);
        }
    }

    /// <summary>
    /// Checks that each mark lies within its element's extent along axis, padded by 0.0604 ft on
    /// each side; elements for which Extent gives no range are not checked, so an empty list
    /// passes.
    /// </summary>
    private static bool WitnessesFit(List<(Element Element, Transform Transform)> things, List<double> marks, XYZ axis)
    {
        for (int i = 0; i < things.Count; i++)
        {
            if (Extent(things[i].Element, things[i].Transform, axis, out var low, out var high) && (marks[i] < low - 0.06041666666666667 || marks[i] > high + 0.06041666666666667))
            {
                return false;
            }
        }

        return true;
    }
}
