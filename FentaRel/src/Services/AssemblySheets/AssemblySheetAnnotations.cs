/*
 * Adds overall width and height dimensions and numbered part labels to an assembly view inside the
 * caller's open transaction, and returns counts and warnings in a report. Annotate checks its
 * inputs, then deduplicates the members and sorts them by UniqueId. The dimension pass reads solid
 * geometry into view-plane bounds plus face witnesses, then dimensions between the outermost
 * parallel faces. The numbering pass tries each candidate tag family through TryTag and falls back
 * to a text-note callout through TryCallout. Plan and elevation views stack labels in two side
 * columns, while 3D views let IsometricLabelLayout search for clear spots. Each creation runs in
 * its own SubTransaction and is checked after regeneration; ViewFrame supplies the 2D view
 * coordinates that every step shares.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB;

namespace FentaRel.Services.AssemblySheets;

/// <summary>
/// Stateless entry point; all layout state lives in locals and helper objects created per call.
/// </summary>
internal static class AssemblySheetAnnotations
{
    /// <summary>
    /// Used as the unit-normal alignment test and as the slack on overlap tests in the isometric
    /// layout.
    /// </summary>
    private const double AlignmentTolerance = 1e-6;
    /// <summary>
    /// A face lying within this distance of a bounds limit counts as an outer face; the same value
    /// checks dimension values and placed points.
    /// </summary>
    private const double ExtentTolerance = 1e-5;
    /// <summary>
    /// Text size written to the duplicated callout type and verified by HasCalloutTextSize; it is
    /// also the fallback text height when the default type has no size.
    /// </summary>
    private const double CalloutTextSize = 0.008202099737532808;
    /// <summary>
    /// Minimum row spacing before view scaling; the isometric tag path also uses it, scaled, as the
    /// fallback half-height of a tag head.
    /// </summary>
    private const double CalloutRowSpacing = 0.014763779527559055;

    /// <summary>
    /// Requires a modifiable document, a non-template view from the same document, and a member
    /// list. An empty or unresolvable member list yields an empty report with no warnings.
    /// </summary>
    public static AssemblySheetAnnotationReport Annotate(
        Document doc,
        View view,
        IReadOnlyCollection<ElementId> memberIds,
        bool dimensions,
        bool tags,
        IReadOnlyDictionary<ElementId, string> partNumbers = null,
        AssemblySheetAnnotationContext context = null,
        Action<int, int, string> progress = null,
        bool useFabricationItemNumbers = false)
    {
        if (doc == null || view == null || memberIds == null)
            throw new ArgumentNullException("The document, assembly view and members are required.");
        // Later steps open SubTransactions, which only work inside an already running transaction.
        if (!doc.IsModifiable)
            throw new InvalidOperationException("Assembly annotation requires an open transaction.");
        if (!view.Document.Equals(doc) || view.IsTemplate)
            throw new InvalidOperationException("The annotation view must belong to the current document.");
        context?.ValidateDocument(doc);

        var report = new AssemblySheetAnnotationReport();
        // Progress totals use the raw id count, so duplicate or unresolved ids still count toward
        // the total shown here.
        Notify(progress, 0, memberIds.Count, "Reading assembly members for annotations.");
        // Distinct drops repeated ids, unresolved ids and element types are removed, and the
        // ordinal UniqueId sort keeps the order identical between runs. For example, ids {5, 5, 7}
        // give at most two elements.
        var members = memberIds.Distinct().Select(doc.GetElement).Where(e => e != null && !(e is ElementType))
            .OrderBy(e => e.UniqueId, StringComparer.Ordinal).ToList();
        if (members.Count == 0) return report;

        var frame = new ViewFrame(view);
        // The else belongs to the inner if, so dimensions are only attempted in non-3D views.
        if (dimensions)
            if (view is View3D)
                report.Warnings.Add("Overall dimensions are supported in plan and elevation views only.");
            else AddOverallDimensions(doc, view, members, frame, report, progress);
        // Tags run after dimensions, so the isometric and column layouts do not account for any
        // dimension lines just created.
        if (tags) AddNumberedAnnotations(doc, view, members, frame, partNumbers, report, context, progress, useFabricationItemNumbers);
        return report;
    }

    private static void AddOverallDimensions(Document doc, View view, List<Element> members,
        ViewFrame frame, AssemblySheetAnnotationReport report, Action<int, int, string> progress)
    {
        // One accumulator collects bounds, faces and completeness across all members.
        var geometry = new AssemblyGeometry(frame);
        int geometryMisses = 0;
        for (int memberIndex = 0; memberIndex < members.Count; memberIndex++)
        {
            var item = members[memberIndex];
            Notify(progress, memberIndex + 1, members.Count, "Reading dimension geometry for element " + item.Id.Value + ".");
            // The solid count taken before each member shows whether that member added at least
            // one solid; a member without one counts as a miss.
            int before = geometry.SolidCount;
            try
            {
                // ComputeReferences makes faces carry References, which NewDimension needs. Fine
                // detail asks for the full geometry.
                using var options = new Options { ComputeReferences = true, DetailLevel = ViewDetailLevel.Fine };
                var element = item.get_Geometry(options);
                if (element != null) ReadGeometry(element, Transform.Identity, item.Id, geometry, 0);
            }
            catch (Autodesk.Revit.Exceptions.RegenerationFailedException) { throw; }
            catch { geometry.Complete = false; }
            // A miss here, or any incomplete read, later blocks both overall dimensions.
            if (geometry.SolidCount == before) geometryMisses++;
        }
        // All-or-nothing: a partial read could put the outer faces in the wrong place, so nothing
        // is dimensioned.
        if (!geometry.Complete || geometryMisses > 0 || !geometry.Bounds.HasValue)
        {
            report.Warnings.Add("Overall dimensions skipped: complete solid bounds could not be verified for every assembly member.");
            return;
        }

        // Takes the first linear dimension type in collector order; there is no preference by
        // name.
        var type = new FilteredElementCollector(doc).OfClass(typeof(DimensionType)).Cast<DimensionType>()
            .FirstOrDefault(t => t.StyleType == DimensionStyleType.Linear);
        if (type == null)
        {
            report.Warnings.Add("Overall dimensions skipped: no linear dimension type is available.");
            return;
        }

        // Progress stays at the last member while both dimension attempts run.
        Notify(progress, members.Count, members.Count, "Creating and checking the overall width dimension.");
        TryOverallDimension(doc, view, frame, geometry, type, true, report);
        Notify(progress, members.Count, members.Count, "Creating and checking the overall height dimension.");
        TryOverallDimension(doc, view, frame, geometry, type, false, report);
    }

    /// <summary>
    /// Recursively walks geometry, composing instance transforms, and records bounds and planar
    /// face witnesses for one member.
    /// </summary>
    private static void ReadGeometry(GeometryElement geometry, Transform transform,
        ElementId memberId, AssemblyGeometry result, int depth)
    {
        // Depth cap guards against deeply nested instances; hitting it marks the read incomplete
        // instead of failing.
        if (depth > 16) { result.Complete = false; return; }
        foreach (GeometryObject item in geometry)
        {
            if (item is GeometryInstance instance)
            {
                // Symbol geometry is in the symbol's own coordinates, so the instance transform is
                // composed onto the running transform.
                var symbol = instance.GetSymbolGeometry();
                if (symbol != null) ReadGeometry(symbol, transform.Multiply(instance.Transform), memberId, result, depth + 1);
                else result.Complete = false;
                continue;
            }
            // Meshes have no faces usable for dimensioning, so they make the whole read
            // incomplete.
            if (item is Mesh) { result.Complete = false; continue; }
            // Empty solids (no faces) are skipped silently and do not count toward SolidCount.
            if (!(item is Solid solid) || solid.Faces.Size == 0) continue;

            // The solid's box has its own transform. Its eight corners are mapped into model space
            // and projected, so the bounds cover the transformed box, not the exact solid outline.
            var box = solid.GetBoundingBox();
            if (box == null) { result.Complete = false; continue; }
            var boxTransform = transform.Multiply(box.Transform);
            for (int x = 0; x < 2; x++)
            for (int y = 0; y < 2; y++)
            for (int z = 0; z < 2; z++)
                result.Bounds.Add(boxTransform.OfPoint(new XYZ(
                    x == 0 ? box.Min.X : box.Max.X, y == 0 ? box.Min.Y : box.Max.Y,
                    z == 0 ? box.Min.Z : box.Max.Z)), result.Frame);

            // Counted only after bounds were added, which makes SolidCount the check that this
            // member contributed geometry.
            result.SolidCount++;
            foreach (Face rawFace in solid.Faces)
            {
                // Only planar faces whose reference points at the member itself can become
                // witnesses; faces referencing other elements are ignored.
                if (rawFace is not PlanarFace face || face.Reference == null || !face.Reference.ElementId.Equals(memberId)) continue;
                // AlongX is true when the face normal is parallel or antiparallel to the view's
                // right direction, i.e. the face is a valid end for a horizontal dimension.
                var workingNormal = transform.OfVector(face.FaceNormal).Normalize();
                // Any point on such a plane gives the face's X position, so the face origin is
                // enough.
                var point = transform.OfPoint(face.Origin);
                result.Faces.Add(new FaceWitness
                {
                    Reference = face.Reference,
                    X = result.Frame.X(point),
                    Y = result.Frame.Y(point),
                    AlongX = Math.Abs(Math.Abs(workingNormal.DotProduct(result.Frame.Right)) - 1.0) < AlignmentTolerance,
                    AlongY = Math.Abs(Math.Abs(workingNormal.DotProduct(result.Frame.Up)) - 1.0) < AlignmentTolerance
                });
            }
        }
    }

    /// <summary>
    /// Dimensions the assembly width (horizontal) or height from the two witness faces sitting at
    /// the outer bounds, then verifies the result.
    /// </summary>
    private static void TryOverallDimension(Document doc, View view, ViewFrame frame,
        AssemblyGeometry geometry, DimensionType type, bool horizontal, AssemblySheetAnnotationReport report)
    {
        var bounds = geometry.Bounds;
        double min = horizontal ? bounds.MinX : bounds.MinY;
        double max = horizontal ? bounds.MaxX : bounds.MaxY;
        string direction = horizontal ? "width" : "height";
        var witnesses = geometry.Faces.Where(f => horizontal ? f.AlongX : f.AlongY).ToList();
        // First witness within ExtentTolerance of each limit wins. Example: bounds X from 0 to
        // 2.5, a face at X = 0.000004 qualifies as low.
        var low = witnesses.FirstOrDefault(f => Math.Abs((horizontal ? f.X : f.Y) - min) <= ExtentTolerance);
        var high = witnesses.FirstOrDefault(f => Math.Abs((horizontal ? f.X : f.Y) - max) <= ExtentTolerance);
        // Too short an extent is rejected up front because Line.CreateBound cannot make a line
        // below Revit's short-curve tolerance.
        if (low == null || high == null || max - min < doc.Application.ShortCurveTolerance)
        {
            report.Warnings.Add("Overall " + direction + " skipped: no dimensionable parallel faces at both outer assembly limits.");
            return;
        }

        // Paper offset of 8 mm converted to feet and scaled by the view scale; at scale 20 it is
        // 8/304.8 × 20 ≈ 0.525 ft. Max(1, …) keeps it positive for a zero scale.
        double offset = 8.0 / 304.8 * Math.Max(1, view.Scale);
        // The width line runs below the lowest bound and the height line to the right of the
        // rightmost bound, both in the view plane.
        Line line = horizontal
            ? Line.CreateBound(frame.Point(min, bounds.MinY - offset), frame.Point(max, bounds.MinY - offset))
            : Line.CreateBound(frame.Point(bounds.MaxX + offset, min), frame.Point(bounds.MaxX + offset, max));
        var references = new ReferenceArray();
        references.Append(low.Reference);
        references.Append(high.Reference);
        try
        {
            // A SubTransaction that is disposed without a commit rolls back, so a failed check
            // leaves no dimension behind.
            using var transaction = new SubTransaction(doc);
            if (transaction.Start() != TransactionStatus.Started)
                throw new InvalidOperationException("Could not start dimension creation.");
            var dimension = doc.Create.NewDimension(view, line, references, type);
            doc.Regenerate();
            // After regeneration the dimension must still be valid, associative and measure the
            // same extent as the bounds, within ExtentTolerance.
            if (dimension == null || !dimension.IsValid || !dimension.AreReferencesAvailable
                || !dimension.Value.HasValue || Math.Abs(dimension.Value.Value - (max - min)) > ExtentTolerance)
                throw new InvalidOperationException("Revit did not produce a valid associative overall dimension.");
            if (transaction.Commit() != TransactionStatus.Committed)
                throw new InvalidOperationException("Revit did not retain the dimension.");
            // Counted only after the commit succeeds.
            report.DimensionCount++;
        }
        catch (Autodesk.Revit.Exceptions.RegenerationFailedException) { throw; }
        catch (Exception ex) { report.Warnings.Add("Overall " + direction + " skipped: " + Brief(ex.Message)); }
    }

    /// <summary>
    /// A dimensionable planar face: its reference, view-plane position and which view axis its
    /// normal lies along.
    /// </summary>
    private sealed class FaceWitness
    {
        public Reference Reference;
        public double X;
        public double Y;
        public bool AlongX;
        public bool AlongY;
    }

    /// <summary>
    /// Shared accumulator for one dimension pass; Complete turns false on any unreadable geometry
    /// and never turns back.
    /// </summary>
    private sealed class AssemblyGeometry
    {
        public readonly ViewFrame Frame;
        public readonly Bounds Bounds = new Bounds();
        public readonly List<FaceWitness> Faces = new List<FaceWitness>();
        public int SolidCount;
        public bool Complete = true;

        public AssemblyGeometry(ViewFrame frame) { Frame = frame; }
    }

    /// <summary>
    /// One member ready for labelling. MemberIndex is its 1-based position for progress, Anchor is
    /// the model point the tag attaches to, X/Y are the anchor in view coordinates, and PartBounds
    /// is its projected box.
    /// </summary>
    private sealed class LabelPoint
    {
        public Element Member;
        public int MemberIndex;
        public string Number;
        public XYZ Anchor;
        public double X;
        public double Y;
        public Bounds PartBounds;
    }

    /// <summary>
    /// Collects the visible members whose schedule number is unambiguous, then places native tags
    /// or text callouts in side columns, or hands off to the isometric layout in 3D views.
    /// </summary>
    private static void AddNumberedAnnotations(Document doc, View view, List<Element> members,
        ViewFrame frame, IReadOnlyDictionary<ElementId, string> numbers,
        AssemblySheetAnnotationReport report, AssemblySheetAnnotationContext context,
        Action<int, int, string> progress, bool useFabricationItemNumbers = false)
    {
        if (numbers == null || numbers.Count == 0)
        {
            report.Warnings.Add("Numbered annotations skipped: no verified part numbers match the parts schedule.");
            return;
        }
        // Revit can only tag in 3D views that are locked and not perspective, so such views are
        // refused as a whole.
        if (view is View3D final3D && (final3D.IsPerspective || !final3D.IsLocked))
        {
            report.Warnings.Add("Numbered annotations skipped: the isometric view must have a locked orientation.");
            return;
        }
        // The context is built lazily when the caller did not supply one, and is then reused for
        // every member.
        if (context == null)
        {
            Notify(progress, 0, members.Count, "Reading loaded number-tag families.");
            context = new AssemblySheetAnnotationContext(doc);
        }
        // Falls back to the first TextNoteType in the document; if none exists the id stays
        // invalid and every callout attempt returns false.
        var fallbackTextId = doc.GetDefaultElementTypeId(ElementTypeGroup.TextNoteType);
        if (fallbackTextId == null || fallbackTextId == ElementId.InvalidElementId)
            fallbackTextId = new FilteredElementCollector(doc).OfClass(typeof(TextNoteType)).FirstElementId();
        var points = new List<LabelPoint>();
        var modelBounds = new Bounds();
        // Numbers used by two or more members (after trimming, ignoring case) are treated as
        // ambiguous; "A1" and "a1 " mark both members. Fabrication item numbers skip this check
        // entirely.
        var duplicateNumbers = new HashSet<string>(
            useFabricationItemNumbers ? new string[0] : members.Where(m => numbers.ContainsKey(m.Id) && !string.IsNullOrWhiteSpace(numbers[m.Id]))
                .Select(m => numbers[m.Id].Trim()).GroupBy(n => n, StringComparer.OrdinalIgnoreCase)
                .Where(g => g.Count() > 1).Select(g => g.Key), StringComparer.OrdinalIgnoreCase);
        Notify(progress, 0, members.Count, "Finding visible assembly parts for number annotations.");
        // Ids of every element the view shows; used both to skip hidden members and to decide
        // which boxes are obstacles.
        var visible = new HashSet<ElementId>(new FilteredElementCollector(doc, view.Id).WhereElementIsNotElementType().ToElementIds());
        // Only 3D views cache boxes, because the isometric layout needs every visible part,
        // numbered or not, as an obstacle.
        var boundsCache = view is View3D ? new Dictionary<ElementId, BoundingBoxXYZ>() : null;
        int missingNumbers = 0, missingBounds = 0;
        for (int index = 0; index < members.Count; index++)
        {
            var member = members[index];
            Notify(progress, index + 1, members.Count, "Locating number annotation for element " + member.Id.Value + ".");
            // Caching happens before the number checks, so unnumbered or ambiguous parts still
            // block label placement.
            if (boundsCache != null && visible.Contains(member.Id) && !member.IsHidden(view))
                try { var boxInView = member.get_BoundingBox(view); if (boxInView != null) boundsCache[member.Id] = boxInView; }
                catch (Autodesk.Revit.Exceptions.RegenerationFailedException) { throw; }
                catch { }
            if (!numbers.TryGetValue(member.Id, out var number) || string.IsNullOrWhiteSpace(number))
            {
                missingNumbers++;
                continue;
            }
            // Ambiguous numbers and numbers that disagree with the element's own mark or item
            // number share the missing-number count.
            if (duplicateNumbers.Contains(number.Trim()) || !MatchesScheduleNumber(member, number, useFabricationItemNumbers))
            {
                missingNumbers++;
                continue;
            }

            try
            {
                // In 3D the cached box is reused; a member absent from the cache was not visible
                // and falls to the missing-bounds branch.
                var box = boundsCache == null ? member.get_BoundingBox(view)
                    : (boundsCache.TryGetValue(member.Id, out var cached) ? cached : null);
                if (box == null || !visible.Contains(member.Id) || member.IsHidden(view))
                {
                    missingBounds++;
                    continue;
                }
                var projectedBounds = ProjectedBounds(box, frame);
                // modelBounds joins the projected boxes of every labelled part and fixes the X
                // positions of both label columns.
                for (int x = 0; x < 2; x++)
                    for (int y = 0; y < 2; y++)
                        for (int z = 0; z < 2; z++)
                            modelBounds.Add(box.Transform.OfPoint(new XYZ(x == 0 ? box.Min.X : box.Max.X,
                                y == 0 ? box.Min.Y : box.Max.Y, z == 0 ? box.Min.Z : box.Max.Z)), frame);
                // Default anchor is the box centre. Line-based elements use the midpoint of their
                // curve (normalized parameter 0.5), which lies on the element itself.
                var anchor = box.Transform.OfPoint((box.Min + box.Max) / 2.0);
                if (member.Location is LocationCurve location && location.Curve != null)
                    anchor = location.Curve.Evaluate(0.5, true);
                points.Add(new LabelPoint { Member = member, MemberIndex = index + 1, Number = number, Anchor = anchor,
                    X = frame.X(anchor), Y = frame.Y(anchor), PartBounds = projectedBounds });
            }
            catch (Autodesk.Revit.Exceptions.RegenerationFailedException) { throw; }
            catch { missingBounds++; }
        }
        if (missingNumbers > 0) report.Warnings.Add(missingNumbers + " part(s) have no unambiguous schedule number; their annotations were skipped.");
        if (missingBounds > 0) report.Warnings.Add(missingBounds + " part(s) could not be located visibly in this view; their annotations were skipped.");
        // Warnings above are still reported even when nothing is left to place.
        if (points.Count == 0) return;

        if (view is View3D)
        {
            // boundsCache is non-null here because it is always created for 3D views; unusable
            // boxes are dropped before they become obstacles.
            AddIsometricNumbers(doc, view, frame, points, fallbackTextId, context, report, progress,
                members.Count, boundsCache.Values.Select(box => ProjectedBounds(box, frame)).Where(UsableBounds).ToList());
            return;
        }
        // Sorted left to right, then top to bottom. The first half (rounded up) goes to the left
        // column; for example, 5 points give 3 left and 2 right.
        var ordered = points.OrderBy(p => p.X).ThenByDescending(p => p.Y).ThenBy(p => p.Member.UniqueId, StringComparer.Ordinal).ToList();
        int split = (ordered.Count + 1) / 2;
        // Left column sits 7 paper mm outside the model extent and the right column 14 mm, both
        // scaled by the view scale.
        double leftX = modelBounds.MinX - 7.0 / 304.8 * Math.Max(1, view.Scale);
        double rightX = modelBounds.MaxX + 14.0 / 304.8 * Math.Max(1, view.Scale);
        // Uses the fallback text type's size, or CalloutTextSize when that type or parameter is
        // missing.
        double beside = (doc.GetElement(fallbackTextId) as TextNoteType)?.get_Parameter(BuiltInParameter.TEXT_SIZE)?.AsDouble() ?? CalloutTextSize;
        // Row spacing is at least CalloutRowSpacing, and 1.8 × text height when that is larger,
        // then scaled.
        double rowSpacing = Math.Max(CalloutRowSpacing, beside * 1.8) * Math.Max(1, view.Scale);
        double half = CalloutTextSize * Math.Max(1, view.Scale) / 2.0;
        double clearance = 2.0 / 304.8 * Math.Max(1, view.Scale);
        // Passed by ref so the first callout's duplicated text type is reused by later callouts
        // instead of duplicating again.
        var sourceTextType = ElementId.InvalidElementId;
        int missed = 0, overlapsUnsupported = 0;
        var assignments = new[] { new { Left = true, Items = ordered.Take(split).ToList() },
            new { Left = false, Items = ordered.Skip(split).ToList() } };
        foreach (var row in assignments)
        {
            // Each column is filled top to bottom; previousTop tracks the lowest occupied edge so
            // the next label is pushed below it.
            double previousTop = double.PositiveInfinity;
            foreach (var point in row.Items.OrderByDescending(p => p.Y).ThenBy(p => p.Member.UniqueId, StringComparer.Ordinal))
            {
                double topLimit = previousTop - clearance;
                double desiredY = point.Y;
                var location = frame.Point(row.Left ? leftX : rightX, desiredY);
                // Elements without a category use 0 when looking up candidate tag families.
                long category = point.Member.Category?.Id.Value ?? 0L;
                Action<string> detail = value => Notify(progress, point.MemberIndex, members.Count,
                    "Element " + point.Member.Id.Value + ": " + value);
                detail("Finding compatible number-tag families.");
                bool tagged = false;
                foreach (var symbol in context.Candidates(doc, category))
                {
                    detail("Trying " + symbol.FamilyName + " : " + symbol.Name + ".");
                    // Half the row spacing is the assumed tag half-height when the tag head cannot
                    // be measured.
                    if (TryTag(doc, view, frame, point, location, symbol, topLimit, rowSpacing / 2.0, detail,
                        out double bottom, out bool measured))
                    {
                        // Records the family that worked for this category, for use by the
                        // context.
                        context.RememberMatch(category, symbol.Id);
                        report.TagCount++;
                        // The tag's bottom edge, already shifted by any downward displacement,
                        // becomes the limit for the next label.
                        previousTop = bottom;
                        if (!measured) overlapsUnsupported++;
                        tagged = true;
                        break;
                    }
                }
                if (!tagged)
                {
                    detail("Creating a numbered leader callout.");
                    // The callout goes at the anchor height unless that would overlap the label
                    // above. Example: topLimit 10, half 0.2, anchor Y 10.5 gives 9.8.
                    desiredY = Math.Min(point.Y, topLimit - half);
                    location = frame.Point(row.Left ? leftX : rightX, desiredY);
                    if (TryCallout(doc, view, frame, point, location, row.Left, fallbackTextId,
                        ref sourceTextType, detail))
                    {
                        report.CalloutCount++;
                        previousTop = desiredY - half;
                    }
                    else missed++;
                }
            }
        }
        // CalloutCount lives on the report, so this warning reflects every callout made so far in
        // this report.
        if (report.CalloutCount > 0)
            report.Warnings.Add(report.CalloutCount + " numbered leader callout(s) created because no loaded tag displayed the exact schedule part number. These are text annotations; recreate the sheet after part changes.");
        if (overlapsUnsupported > 0) report.Warnings.Add(overlapsUnsupported + " native tag head(s) had no usable bounds; conservative spacing was used. Review those labels for overlap.");
        if (missed > 0) report.Warnings.Add(missed + " numbered annotation(s) could not be created in this view.");
    }

    /// <summary>
    /// A candidate label spot: head point, leader elbow, the rectangle it would occupy, chosen
    /// side, and how far it moved from the desired height.
    /// </summary>
    private sealed class IsometricPlacement
    {
        public XYZ Head;
        public XYZ Elbow;
        public Bounds Bounds;
        public bool Left;
        public double VerticalDisplacement;
    }

    /// <summary>
    /// Greedy placement for 3D views. The obstacles are the part rectangles plus every accepted
    /// label; Find proposes a spot and Accept commits it only after the annotation is created.
    /// </summary>
    private sealed class IsometricLabelLayout
    {
        private readonly ViewFrame frame;
        private readonly List<Bounds> occupied = new List<Bounds>();
        private readonly double gap, shoulder, separation;
        private readonly List<Bounds> parts;
        public double LastVerticalDisplacement { get; private set; }

        /// <summary>
        /// Gap, shoulder and separation are fixed paper distances multiplied by the view scale,
        /// with a floor of 1.
        /// </summary>
        public IsometricLabelLayout(ViewFrame frame, int scale, List<Bounds> modelBounds)
        {
            this.frame = frame;
            parts = modelBounds;
            gap = 6.0 / 304.8 * Math.Max(1, scale);
            shoulder = 3.0 / 304.8 * Math.Max(1, scale);
            separation = 2.0 / 304.8 * Math.Max(1, scale);
        }

        /// <summary>
        /// Finds the clear rectangle that gives the shortest leader, given the label's measured
        /// bounds around originalHead; throws if no side and height is clear.
        /// </summary>
        public IsometricPlacement Find(LabelPoint point, XYZ originalHead, Bounds measured, bool preferLeft)
        {
            if (!UsableBounds(measured) || !UsableBounds(point.PartBounds))
                throw new InvalidOperationException("The isometric label or part has invalid bounds.");
            // Label extents are stored relative to the head, so the rectangle can be moved with
            // any new head position.
            double minRelativeX = measured.MinX - frame.X(originalHead);
            double maxRelativeX = measured.MaxX - frame.X(originalHead);
            double minRelativeY = measured.MinY - frame.Y(originalHead);
            double maxRelativeY = measured.MaxY - frame.Y(originalHead);
            // Labels aim slightly above the anchor by one shoulder length.
            double desiredY = point.Y + shoulder;
            IsometricPlacement selected = null;
            double selectedLeaderLength = double.PositiveInfinity;

            // Both sides are tried, preferred side first; the other side only wins with a strictly
            // shorter leader, so ties stay on the preferred side.
            foreach (bool left in new[] { preferLeft, !preferLeft })
            {
                // X is fixed per side: the label's near edge sits one gap outside the part's own
                // rectangle.
                double desiredX = left
                    ? point.PartBounds.MinX - gap - maxRelativeX
                    : point.PartBounds.MaxX + gap - minRelativeX;
                // Candidate heights are the desired height plus positions just above and just
                // below every obstacle.
                var candidates = new List<double> { desiredY };
                foreach (var blocker in occupied.Concat(parts))
                {
                    candidates.Add(blocker.MaxY + separation - minRelativeY);
                    candidates.Add(blocker.MinY - separation - maxRelativeY);
                }

                // Closest heights to the desired one are tried first; ties prefer the higher one.
                foreach (double y in candidates.OrderBy(v => Math.Abs(v - desiredY)).ThenByDescending(v => v))
                {
                    var rectangle = Bounds.Rectangle(desiredX + minRelativeX, y + minRelativeY,
                        desiredX + maxRelativeX, y + maxRelativeY);
                    // A candidate is rejected if it comes within the separation distance of any
                    // obstacle on both axes.
                    if ((occupied.Concat(parts)).Any(other => rectangle.MinX < other.MaxX + separation - AlignmentTolerance
                        && rectangle.MaxX > other.MinX - separation + AlignmentTolerance
                        && rectangle.MinY < other.MaxY + separation - AlignmentTolerance
                        && rectangle.MaxY > other.MinY - separation + AlignmentTolerance)) continue;

                    // The elbow sits one shoulder beyond the label edge facing the part, so the
                    // leader leaves the label horizontally.
                    double elbowX = left ? rectangle.MaxX : rectangle.MinX;
                    double dx = elbowX + (left ? shoulder : -shoulder) - point.X;
                    // Squared length is enough because it is only used for comparison.
                    double length = dx * dx + (y - point.Y) * (y - point.Y);
                    if (length >= selectedLeaderLength - AlignmentTolerance) continue;
                    selected = new IsometricPlacement
                    {
                        Head = frame.Point(desiredX, y), Elbow = frame.Point(elbowX + (left ? shoulder : -shoulder), y),
                        Bounds = rectangle, Left = left, VerticalDisplacement = Math.Abs(y - desiredY)
                    };
                    selectedLeaderLength = length;
                }
            }
            // Fails only when every candidate height on both sides collides.
            if (selected == null) throw new InvalidOperationException("Could not find clear isometric number-label spacing.");
            return selected;
        }

        /// <summary>
        /// Records the rectangle as an obstacle and keeps its displacement for the caller's
        /// extra-leader check.
        /// </summary>
        public void Accept(IsometricPlacement placement)
        {
            occupied.Add(placement.Bounds);
            LastVerticalDisplacement = placement.VerticalDisplacement;
        }
    }

    /// <summary>
    /// Places labels in a locked 3D view top to bottom, alternating the preferred side, with the
    /// shared layout avoiding overlaps.
    /// </summary>
    private static void AddIsometricNumbers(Document doc, View view, ViewFrame frame,
        List<LabelPoint> points, ElementId textType, AssemblySheetAnnotationContext context,
        AssemblySheetAnnotationReport report, Action<int, int, string> progress,
        int memberCount, List<Bounds> modelBounds)
    {
        var layout = new IsometricLabelLayout(frame, view.Scale, modelBounds);
        var sourceTextType = ElementId.InvalidElementId;
        int missed = 0, overlaps = 0, extraLeaders = 0;
        var ordered = points.OrderByDescending(p => p.Y).ThenBy(p => p.X)
            .ThenBy(p => p.Member.UniqueId, StringComparer.Ordinal).ToList();
        for (int index = 0; index < ordered.Count; index++)
        {
            var point = ordered[index];
            // Even positions prefer the left side and odd positions the right, which spreads
            // labels around the assembly.
            bool left = index % 2 == 0;
            // Initial head is the anchor projected onto the view plane; the layout later moves it.
            var originalHead = frame.Point(point.X, point.Y);
            long category = point.Member.Category?.Id.Value ?? 0L;
            Action<string> detail = value => Notify(progress, point.MemberIndex, memberCount,
                "Element " + point.Member.Id.Value + ": " + value);
            bool tagged = false;
            foreach (var symbol in context.Candidates(doc, category))
            {
                detail("Trying " + symbol.FamilyName + " : " + symbol.Name + ".");
                // An infinite maximumTop makes the vertical displacement in TryTag zero; the
                // layout alone decides the head position.
                if (TryTag(doc, view, frame, point, originalHead, symbol, double.PositiveInfinity,
                    CalloutRowSpacing * Math.Max(1, view.Scale), detail, out _, out bool measured, layout, left))
                {
                    context.RememberMatch(category, symbol.Id);
                    report.TagCount++;
                    if (!measured) overlaps++;
                    tagged = true;
                    break;
                }
            }
            if (!tagged)
            {
                detail("Creating a compact isometric number callout.");
                if (TryCallout(doc, view, frame, point, originalHead, left, textType, ref sourceTextType, detail, layout))
                {
                    report.CalloutCount++;
                    tagged = true;
                }
                else missed++;
            }
            // Displacement above 12 paper mm (scaled) counts as an extra-long leader.
            if (tagged && layout.LastVerticalDisplacement > 12.0 / 304.8 * Math.Max(1, view.Scale)) extraLeaders++;
        }

        if (report.CalloutCount > 0)
            report.Warnings.Add(report.CalloutCount + " numbered leader callout(s) created because no loaded tag displayed the exact schedule part number. These are text annotations; recreate the sheet after part changes.");
        if (overlaps > 0)
            report.Warnings.Add(overlaps + " native tag head(s) had no usable bounds; conservative spacing was used. Review those labels for overlap.");
        if (extraLeaders > 0)
            report.Warnings.Add(extraLeaders + " isometric label(s) needed extra leader length to avoid crowded label heads. Review those leaders in the preview.");
        if (missed > 0) report.Warnings.Add(missed + " numbered annotation(s) could not be created in this view.");
    }

    /// <summary>
    /// Confirms the schedule number matches the element. Mark values compare after trimming;
    /// fabrication item numbers compare exactly and without trimming.
    /// </summary>
    private static bool MatchesScheduleNumber(Element member, string number, bool useFabricationItemNumbers)
    {
        if (!useFabricationItemNumbers)
            return string.Equals(member.get_Parameter(BuiltInParameter.ALL_MODEL_MARK)?.AsString()?.Trim(),
                number.Trim(), StringComparison.Ordinal);

        if (member is not FabricationPart part || !string.Equals(part.ItemNumber, number, StringComparison.Ordinal))
            return false;
        var requested = member.get_Parameter(BuiltInParameter.FABRICATION_PART_REQUESTED_ITEM_NUMBER);
        // && binds tighter than ||: the check passes when the requested item number is absent, or
        // when it is a string equal to the number.
        return requested == null || requested.StorageType == StorageType.String
            && string.Equals(requested.AsString(), number, StringComparison.Ordinal);
    }

    /// <summary>
    /// Creates a native tag in its own SubTransaction, checks that the tag shows the exact number,
    /// positions it, and rolls back on any mismatch. bottom reports the tag's lower edge for column
    /// stacking.
    /// </summary>
    private static bool TryTag(Document doc, View view, ViewFrame frame, LabelPoint point, XYZ head,
        FamilySymbol symbol, double maximumTop, double fallbackHalfHeight, Action<string> progress,
        out double bottom, out bool measured, IsometricLabelLayout isometric = null, bool preferLeft = true)
    {
        bottom = 0.0;
        measured = false;
        try
        {
            using var transaction = new SubTransaction(doc);
            if (transaction.Start() != TransactionStatus.Started) return false;
            // An inactive family symbol must be activated and regenerated before a tag can use it.
            if (!symbol.IsActive)
            {
                progress("Activating the tag family.");
                symbol.Activate();
                progress("Updating the activated tag family.");
                doc.Regenerate();
            }
            progress("Creating the native number tag.");
            var tag = IndependentTag.Create(doc, symbol.Id, view.Id, new Reference(point.Member), true,
                TagOrientation.Horizontal, point.Anchor);
            if (tag == null) { transaction.RollBack(); return false; }
            tag.TagHeadPosition = head;
            progress("Updating the tag to verify its displayed number.");
            doc.Regenerate();
            // The displayed tag text must equal the schedule number, so families that show some
            // other parameter are rejected.
            if (!string.Equals((tag.TagText ?? "").Trim(), point.Number.Trim(), StringComparison.Ordinal))
            { transaction.RollBack(); return false; }

            double headY = frame.Y(head);
            var measuredBounds = new Bounds();
            try
            {
                progress("Measuring the native tag head for label spacing.");
                // The leader is removed temporarily so the view bounding box covers only the tag
                // head.
                tag.HasLeader = false;
                doc.Regenerate();
                var headBox = ((Element)tag).get_BoundingBox(view);
                if (!tag.HasLeader && headBox != null)
                {
                    for (int x = 0; x < 2; x++)
                        for (int y = 0; y < 2; y++)
                            for (int z = 0; z < 2; z++)
                                measuredBounds.Add(headBox.Transform.OfPoint(new XYZ(
                                    x == 0 ? headBox.Min.X : headBox.Max.X, y == 0 ? headBox.Min.Y : headBox.Max.Y,
                                    z == 0 ? headBox.Min.Z : headBox.Max.Z)), frame);
                    measured = measuredBounds.HasValue && IsFinite(measuredBounds.MinX)
                        && IsFinite(measuredBounds.MaxX) && IsFinite(measuredBounds.MinY)
                        && IsFinite(measuredBounds.MaxY) && measuredBounds.MaxX > measuredBounds.MinX
                        && measuredBounds.MaxY > measuredBounds.MinY;
                }
            }
            catch (Autodesk.Revit.Exceptions.RegenerationFailedException) { throw; }
            catch { measured = false; }
            // Without a usable measurement the head is assumed to be fallbackHalfHeight above and
            // below its centre.
            double top = measured ? measuredBounds.MaxY : headY + fallbackHalfHeight;
            bottom = measured ? measuredBounds.MinY : headY - fallbackHalfHeight;
            // Displacement is zero or negative and moves the head down when its top would exceed
            // the limit. Example: maximumTop 5, top 5.3 gives -0.3.
            double displacement = Math.Min(0.0, maximumTop - top);

            IsometricPlacement placement = null;
            if (isometric != null)
            {
                // An unmeasured head is modelled as a square of the fallback size so the layout
                // can still place it.
                if (!measured)
                    measuredBounds = Bounds.Rectangle(frame.X(head) - fallbackHalfHeight, frame.Y(head) - fallbackHalfHeight,
                        frame.X(head) + fallbackHalfHeight, frame.Y(head) + fallbackHalfHeight);
                placement = isometric.Find(point, head, measuredBounds, preferLeft);
            }
            // In 3D the layout position is used; otherwise the head is shifted along the view's up
            // direction.
            tag.TagHeadPosition = placement?.Head ?? (head + frame.Up * displacement);
            bottom += displacement;
            tag.HasLeader = true;
            if (placement != null) tag.SetLeaderElbow(new Reference(point.Member), placement.Elbow);
            progress("Restoring the native tag leader and verifying the displayed number.");
            doc.Regenerate();
            // Restoring the leader can change what is displayed, so the text is checked again.
            if (!tag.HasLeader || !string.Equals((tag.TagText ?? "").Trim(), point.Number.Trim(), StringComparison.Ordinal))
            { transaction.RollBack(); return false; }
            // Revit may adjust positions on regeneration; a head or elbow that moved beyond
            // ExtentTolerance cancels the tag.
            if (placement != null && !SamePaperPoint(frame, tag.TagHeadPosition, placement.Head))
            { transaction.RollBack(); return false; }
            if (placement != null && (!tag.HasLeaderElbow(new Reference(point.Member)) || !SamePaperPoint(frame, tag.GetLeaderElbow(new Reference(point.Member)), placement.Elbow)))
            { transaction.RollBack(); return false; }
            if (transaction.Commit() != TransactionStatus.Committed) return false;
            // The layout records the spot only after the commit, so failed attempts never block
            // later labels.
            if (placement != null) isometric.Accept(placement);
            return true;
        }
        catch (Autodesk.Revit.Exceptions.RegenerationFailedException) { throw; }
        catch { return false; }
    }

    private static bool IsFinite(double value)
    {
        return !double.IsNaN(value) && !double.IsInfinity(value);
    }

    /// <summary>
    /// Compares two points only in view-plane coordinates, ignoring depth along the view direction.
    /// </summary>
    private static bool SamePaperPoint(ViewFrame frame, XYZ actual, XYZ expected)
    {
        return actual != null && Math.Abs(frame.X(actual) - frame.X(expected)) <= ExtentTolerance
            && Math.Abs(frame.Y(actual) - frame.Y(expected)) <= ExtentTolerance;
    }

    /// <summary>
    /// Usable means non-empty, finite, and of positive width and height.
    /// </summary>
    private static bool UsableBounds(Bounds bounds)
    {
        return bounds.HasValue && IsFinite(bounds.MinX) && IsFinite(bounds.MaxX)
            && IsFinite(bounds.MinY) && IsFinite(bounds.MaxY)
            && bounds.MaxX > bounds.MinX && bounds.MaxY > bounds.MinY;
    }

    /// <summary>
    /// Projects all eight corners of a possibly transformed box onto the view plane and returns
    /// their 2D extent.
    /// </summary>
    private static Bounds ProjectedBounds(BoundingBoxXYZ box, ViewFrame frame)
    {
        var result = new Bounds();
        for (int x = 0; x < 2; x++)
            for (int y = 0; y < 2; y++)
                for (int z = 0; z < 2; z++)
                    result.Add(box.Transform.OfPoint(new XYZ(x == 0 ? box.Min.X : box.Max.X,
                        y == 0 ? box.Min.Y : box.Max.Y, z == 0 ? box.Min.Z : box.Max.Z)), frame);
        return result;
    }

    /// <summary>
    /// Creates a text note that shows the number, with a leader to the anchor, using a text type
    /// with CalloutTextSize. compactTextType keeps the created type for reuse across calls.
    /// </summary>
    private static bool TryCallout(Document doc, View view, ViewFrame frame, LabelPoint point, XYZ head,
        bool left, ElementId sourceTextType, ref ElementId compactTextType, Action<string> progress,
        IsometricLabelLayout isometric = null)
    {
        if (sourceTextType == null || sourceTextType == ElementId.InvalidElementId) return false;
        try
        {
            using var transaction = new SubTransaction(doc);
            if (transaction.Start() != TransactionStatus.Started) return false;
            // Reuses the compact type from earlier calls while it is still valid; otherwise it
            // duplicates the source type.
            var type = doc.GetElement(compactTextType) as TextNoteType;
            if (type == null || !type.IsValidObject)
            {
                progress("Preparing a compact numbered-callout text style.");
                var source = doc.GetElement(sourceTextType) as TextNoteType;
                if (source == null) return false;
                // A GUID suffix keeps the duplicated type name unique, so repeated runs do not
                // collide.
                type = source.Duplicate("FentaRel Assembly Numbers " + Guid.NewGuid().ToString("N")) as TextNoteType;
                var size = type?.get_Parameter(BuiltInParameter.TEXT_SIZE);
                if (size == null || size.IsReadOnly || size.StorageType != StorageType.Double) return false;
                size.Set(CalloutTextSize);
            }
            // Also guards a reused type whose size was changed since it was created.
            if (!HasCalloutTextSize(type)) return false;

            var options = new TextNoteOptions(type.Id)
            {
                HorizontalAlignment = left ? HorizontalTextAlignment.Right : HorizontalTextAlignment.Left,
                VerticalAlignment = VerticalTextAlignment.Middle
            };
            var note = TextNote.Create(doc, view.Id, head, point.Number, options);
            IsometricPlacement placement = null;
            if (isometric != null)
            {
                // Regeneration is required before the new note has a bounding box to measure.
                doc.Regenerate();
                var box = ((Element)note).get_BoundingBox(view);
                if (box == null) return false;
                var bounds = ProjectedBounds(box, frame);
                if (!UsableBounds(bounds)) return false;
                placement = isometric.Find(point, head, bounds, left);
                note.Coord = placement.Head;
            }
            // The leader attaches on the side facing the part, following the side the layout
            // chose.
            var leader = note.AddLeader((placement?.Left ?? left) ? TextNoteLeaderTypes.TNLT_ARC_R
                : TextNoteLeaderTypes.TNLT_ARC_L);
            // The leader ends at the anchor's projection onto the view plane.
            leader.End = frame.Point(point.X, point.Y);
            if (placement != null) leader.Elbow = placement.Elbow;
            progress("Updating the numbered leader callout.");
            doc.Regenerate();
            if (note == null || !note.IsValidObject || !HasCalloutTextSize(type))
            { transaction.RollBack(); return false; }
            if (placement != null && (!SamePaperPoint(frame, note.Coord, placement.Head)
                || !SamePaperPoint(frame, leader.Elbow, placement.Elbow)
                || !SamePaperPoint(frame, leader.End, frame.Point(point.X, point.Y))))
            { transaction.RollBack(); return false; }
            if (transaction.Commit() != TransactionStatus.Committed) return false;
            // The type id is kept only after the commit, so a rolled-back duplicate is never
            // reused.
            compactTextType = type.Id;
            if (placement != null) isometric.Accept(placement);
            return true;
        }
        catch (Autodesk.Revit.Exceptions.RegenerationFailedException) { throw; }
        catch { return false; }
    }

    /// <summary>
    /// Text size must equal CalloutTextSize within 1e-9, which confirms the compact style is in
    /// effect.
    /// </summary>
    private static bool HasCalloutTextSize(TextNoteType type)
    {
        var parameter = type?.get_Parameter(BuiltInParameter.TEXT_SIZE);
        return parameter != null && parameter.StorageType == StorageType.Double
            && Math.Abs(parameter.AsDouble() - CalloutTextSize) < 0.000000001;
    }

    /// <summary>
    /// Maps a host category id to the tag category id accepted for it; used together with
    /// IsTagCategoryFor.
    /// </summary>
    private static readonly Dictionary<long, long> TagCategories = new Dictionary<long, long>
    {
        { -2008044, -2008047 },
        { -2008049, -2008060 },
        { -2008055, -2008056 },
        { -2008000, -2008003 },
        { -2008010, -2008061 },
        { -2008016, -2008017 },
        { -2001140, -2005009 },
        { -2001160, -2005010 },
        { -2000151, -2005013 },
        { -2008208, -2008209 },
        { -2008193, -2008194 },
        { -2008203, -2008204 },
        { -2008212, -2008213 },
        { -2008132, -2008133 }
    };

    /// <summary>
    /// A tag category matches when it is the single one accepted for any host, or when the table
    /// pairs it with this host category.
    /// </summary>
    internal static bool IsTagCategoryFor(long tagCategory, long hostCategory)
    {
        return tagCategory == -2005022 || TagCategories.TryGetValue(hostCategory, out var matching) && matching == tagCategory;
    }

    /// <summary>
    /// Each subscriber is invoked separately and its exceptions are swallowed, so one failing
    /// progress handler cannot stop annotation or the other handlers.
    /// </summary>
    private static void Notify(Action<int, int, string> progress, int member, int total, string detail)
    {
        if (progress == null) return;
        foreach (Action<int, int, string> callback in progress.GetInvocationList())
            try { callback(member, total, detail); }
            catch { }
    }

    /// <summary>
    /// Flattens line breaks so the message fits on one warning line; a null message gets a generic
    /// text.
    /// </summary>
    private static string Brief(string value)
    {
        return (value ?? "Revit rejected the annotation.").Replace('\r', ' ').Replace('\n', ' ');
    }

    /// <summary>
    /// 2D coordinate system of the view plane: X along the right direction and Y along the up
    /// direction, both measured from the view origin. Depth is discarded.
    /// </summary>
    private sealed class ViewFrame
    {
        public XYZ Origin { get; }
        public XYZ Right { get; }
        public XYZ Up { get; }

        public ViewFrame(View view)
        {
            Origin = view.Origin;
            Right = view.RightDirection.Normalize();
            Up = view.UpDirection.Normalize();
        }

        public double X(XYZ point) { return (point - Origin).DotProduct(Right); }
        public double Y(XYZ point) { return (point - Origin).DotProduct(Up); }
        /// <summary>
        /// Inverse of X/Y for points in the plane through Origin; the result always lies on that
        /// plane.
        /// </summary>
        public XYZ Point(double x, double y) { return Origin + Right * x + Up * y; }
    }

    /// <summary>
    /// 2D extent in view coordinates. It starts as an inverted infinite range with HasValue false
    /// until a point is added or a rectangle is built.
    /// </summary>
    private sealed class Bounds
    {
        public double MinX = double.PositiveInfinity, MaxX = double.NegativeInfinity;
        public double MinY = double.PositiveInfinity, MaxY = double.NegativeInfinity;
        public bool HasValue { get; private set; }
        public static Bounds Rectangle(double minX, double minY, double maxX, double maxY)
        {
            return new Bounds { HasValue = true, MinX = minX, MinY = minY, MaxX = maxX, MaxY = maxY };
        }

        /// <summary>
        /// Projects the point through the frame before widening, so callers pass model points.
        /// </summary>
        public void Add(XYZ point, ViewFrame frame)
        {
            double x = frame.X(point), y = frame.Y(point);
            MinX = Math.Min(MinX, x); MaxX = Math.Max(MaxX, x);
            MinY = Math.Min(MinY, y); MaxY = Math.Max(MaxY, y);
            HasValue = true;
        }
    }
}
