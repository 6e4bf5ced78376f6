/*
 * Resizes FentaRel sleeves, which are DirectShape solids, when their DirectShapeType is edited,
 * and brings one sleeve back in line with its type when the sleeve itself changes. A type edit
 * first checks every sleeve of the type for ownership, position, fit and a buildable solid, and
 * refuses the whole edit on the first problem, before anything is changed. Only then are solids,
 * size parameters, tags, annular space and stored occurrence state rewritten. Required sections
 * come from the parent MEP element or, for ganged sleeves, from where each member crosses the
 * sleeve's centre plane. Sleeves that cannot follow a size are retyped or marked apart, and the
 * type's status parameter carries the message.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB;
using FentaRel.Helpers;
using FentaRel.Services.Sleeves;

namespace FentaRel.Services;

public partial class SleeveService
{
    // 1/256" in feet: sizes closer than this count as equal.
    private const double SizeSlackFt = 1.0 / 3072.0;

    // The section a group of penetrants needs, measured across the sleeve axis from where each one crosses the centre plane.
    private bool GangRequired(IList<string> members, SleeveFrame frame, out double needW, out double needH)
    {
        double unused;
        // Both needs start at zero and only grow, so the widest extent over all members wins.
        needH = unused = 0;
        needW = unused;
        var axis = frame.Axis;
        // Near-vertical axes take world X, projected square to the axis, as the across
        // direction, because the horizontal perpendicular (-Y, X, 0) shrinks toward zero length
        // as the axis tilts to vertical.
        var across = Math.Abs(axis.Z) > 0.9 ? (XYZ.BasisX - axis * axis.X).Normalize() : new XYZ(-axis.Y, axis.X, 0).Normalize();
        // up completes the frame with the axis and across, so the two offsets below measure the
        // section's width and height.
        var up = axis.CrossProduct(across).Normalize();
        foreach (string uid in members)
        {
            Element? member = null;
            try { member = _doc.GetElement(uid); }
            catch { }
            if (member == null || !TryMepLine(member, out XYZ start, out XYZ end))
                return false;
            // along is how far the member runs along the sleeve axis; a member lying parallel to
            // the centre plane never crosses it at one point, so the whole gang is rejected.
            double along = (end - start).DotProduct(axis);
            if (Math.Abs(along) < 1e-9)
                return false;
            // Line-plane intersection with t = ((Center - start)·axis) / along: a member from z=0
            // to z=10 on a vertical axis with the centre at z=4 gives t=0.4. The line is not
            // clamped to the segment's ends.
            var hit = start + (end - start) * ((frame.Center - start).DotProduct(axis) / along);
            // The first value RequiredFor reports is used as the member's size across the section;
            // its other values are discarded.
            if (!RequiredFor(member, frame, out double size, out unused, out _))
                return false;
            var offset = hit - frame.Center;
            // Each member needs room on both sides of the centre: a member 0.5 ft off-centre
            // across with size 0.25 ft needs 2 × (0.5 + 0.125) = 1.25 ft of width.
            needW = Math.Max(needW, 2 * (Math.Abs(offset.DotProduct(across)) + size / 2));
            needH = Math.Max(needH, 2 * (Math.Abs(offset.DotProduct(up)) + size / 2));
        }
        // Reached only when every member resolved; an empty member list returns false with both
        // needs at zero.
        return members.Count > 0;
    }

    private bool RequiredSection(DirectShape ds, SleeveFrame frame, out double needD, out double needW, out double needH)
    {
        string? comments = CommentsOf(ds);
        var members = ParseSleeveGangMemberUids(comments);
        // A ganged sleeve has no single diameter requirement, so needD is infinite and only width
        // and height come from the gang; otherwise all three come from the one parent MEP element
        // named in the comments.
        if (members.Count > 0)
        {
            needD = double.PositiveInfinity;
            return GangRequired(members, frame, out needW, out needH);
        }
        return RequiredFor(ParentMep(comments), frame, out needD, out needW, out needH);
    }

    private string? CheckFit(DirectShape ds, SleeveTypeSpec spec, SleeveFrame frame, SleeveOccurrenceState? now)
    {
        long id = ds.Id.Value;
        // Without occurrence state every current size is zero, which also skips the wall-length
        // check below.
        double curD = now != null ? now.DiameterFt : 0;
        double curW = now != null ? now.WidthFt : 0;
        double curH = now != null ? now.HeightFt : 0;
        double curL = now != null ? now.LengthFt : 0;
        if (spec.Kind == SleeveTypeKind.Wall)
        {
            // The recorded host depth is used when positive, otherwise the current length; a spec
            // within 1/256 inch of that depth still passes.
            double depth = now != null && now.HostDepthFt > 0 ? now.HostDepthFt : curL;
            if (depth > 0 && spec.LengthFt < depth - SizeSlackFt)
                return SleeveTypeRules.TooShort(id, depth);
        }
        if (!RequiredSection(ds, frame, out double needD, out double needW, out double needH))
            needD = needW = needH = double.PositiveInfinity;
        if (spec.Round)
        {
            // A round spec on a rectangular sleeve is compared with the smaller side, so a 1.0 ×
            // 0.5 ft sleeve counts as 0.5 ft.
            double current = curD > 0 ? curD : Math.Min(curW, curH);
            if (!SleeveTypeRules.DimensionOk(spec.DiameterFt, current, needD))
                return FitRefusal(id, needD);
            return null;
        }
        // A round sleeve checked against a rectangular spec uses its diameter as both current
        // width and current height.
        bool rect = curW > 0 && curH > 0;
        if (!SleeveTypeRules.DimensionOk(spec.WidthFt, rect ? curW : curD, needW))
            return FitRefusal(id, needW);
        if (!SleeveTypeRules.DimensionOk(spec.HeightFt, rect ? curH : curD, needH))
            return FitRefusal(id, needH);
        return null;
    }

    private string? ReviewReason(DirectShape ds, SleeveTypeSpec spec, SleeveFrame frame, double hostDepthFt)
    {
        long id = ds.Id.Value;
        // Runs after a rebuild has already passed CheckFit; it only reports a size that now falls
        // short, for the type's status, and says nothing when the section cannot be worked out.
        if (spec.Kind == SleeveTypeKind.Wall && hostDepthFt > 0 && spec.LengthFt < hostDepthFt - SizeSlackFt)
            return SleeveTypeRules.TooShort(id, hostDepthFt);
        if (!RequiredSection(ds, frame, out double needD, out double needW, out double needH))
            return null;
        if (spec.Round)
        {
            // Infinite needD comes from a gang, whose round fit is not judged here.
            if (double.IsInfinity(needD) || !(spec.DiameterFt < needD - SizeSlackFt))
                return null;
            return SleeveTypeRules.TooSmall(id, needD);
        }
        if (spec.WidthFt < needW - SizeSlackFt)
            return SleeveTypeRules.TooSmall(id, needW);
        if (spec.HeightFt < needH - SizeSlackFt)
            return SleeveTypeRules.TooSmall(id, needH);
        return null;
    }

    // Whether a family sleeve may take the requested size; growing always may, shrinking must still clear what it serves.
    private string? FamilySleeveFit(Element fi, bool round, double d, double w, double h, double curD, double curW, double curH)
    {
        // Growing or holding size within the slack returns at once, without looking up the
        // penetrant.
        if (round ? d >= curD - SizeSlackFt : w >= curW - SizeSlackFt && h >= curH - SizeSlackFt)
            return null;
        long id = fi.Id.Value;
        string? comments = CommentsOf(fi);
        var mep = ParentMep(comments);
        BoundingBoxXYZ? box = null;
        try { box = fi.get_BoundingBox(null); }
        catch { }
        // Shrinking needs both the parent MEP element and a bounding box to centre the frame on;
        // without either, the sleeve keeps its size.
        if (mep == null || box == null)
            return SleeveTypeRules.NoShrink(id);
        if (IsFireSmokeDamper(mep))
            return $"Sleeve {id} was not made smaller. Damper sleeve size follows the damper body. Edit the damper.";
        // The stored axis segment wins, then vertical for floor-marked sleeves; when both are
        // missing the frame still uses vertical but axis stays null, which enables the swap below.
        XYZ? axis = TryParseAxisSegment(comments) ?? (FloorMarked(comments) ? XYZ.BasisZ : null);
        var frame = new SleeveFrame { Center = (box.Min + box.Max) * 0.5, Axis = (axis ?? XYZ.BasisZ).Normalize() };
        if (!RequiredFor(mep, frame, out double needD, out double needW, out double needH))
            return SleeveTypeRules.NoShrink(id);
        if (round)
        {
            double current = curD > 0 ? curD : Math.Min(curW, curH);
            if (!SleeveTypeRules.DimensionOk(d, current, needD))
                return SleeveTypeRules.TooSmall(id, needD);
            return null;
        }
        // Without a known axis the sleeve's own orientation decides which need is the width.
        if (axis == null && curW >= curH != needW >= needH)
        {
            // E.g. current 1.0 × 0.5 ft (wider than tall) with needs 0.3 wide × 0.6 high become
            // 0.6 × 0.3, pairing the larger need with the larger side.
            double swap = needW;
            needW = needH;
            needH = swap;
        }
        if (!SleeveTypeRules.DimensionOk(w, curW, needW))
            return SleeveTypeRules.TooSmall(id, needW);
        if (!SleeveTypeRules.DimensionOk(h, curH, needH))
            return SleeveTypeRules.TooSmall(id, needH);
        return null;
    }

    private bool RectPenetrant(DirectShape ds, string? comments, SleeveOccurrenceState? occ)
    {
        // True for any gang, for a non-round MEP element or a damper, and otherwise for a sleeve
        // with no positive diameter.
        if (ParseSleeveGangMemberUids(comments).Count > 0)
            return true;
        var mep = ParentMep(comments);
        if (mep != null)
            return !IsRoundMEP(mep) || IsFireSmokeDamper(mep);
        return (occ != null ? occ.DiameterFt : ReadFt(ds, "FF_SleeveDiameter")) <= 0;
    }

    private string FormatElevation(double feet)
    {
        try
        {
            return UnitFormatUtils.Format(_doc.GetUnits(), SpecTypeId.Length, feet, false);
        }
        catch
        {
            // The fallback rounds to whole inches, e.g. -1.5 ft gives -18 in and prints -1'-6";
            // the sign is split off first so division and remainder work on a positive count.
            int inches = (int)Math.Round(feet * 12);
            string sign = inches < 0 ? "-" : "";
            inches = Math.Abs(inches);
            return $"{sign}{inches / 12}'-{inches % 12}\"";
        }
    }

    /// <summary>
    /// Refusal messages, each naming the sleeve by its element id.
    /// </summary>
    private static string NoPosition(long id) =>
        $"Sleeve {id} has no readable position, so it cannot be resized.";
    private static string NoRebuild(long id) =>
        $"Sleeve {id} could not be rebuilt at this size.";
    private static string Rotated(long id) =>
        $"Sleeve {id} was rotated after it was placed, so it cannot be resized. " +
        $"Replace it with Place Sleeves, then change the size.";
    private static string SolidDiffers(long id) =>
        $"The solid of sleeve {id} does not match its size values, so it cannot be resized. " +
        $"Replace it with Place Sleeves, then change the size.";

    // Re-derive the sleeve at the requested size where it is, using the same build as post placement.
    private static Solid? SolidFor(DirectShape ds, SleeveTypeSpec spec, SleeveFrame frame) =>
        SolidAt(ds, frame, spec.Round, spec.DiameterFt, spec.WidthFt, spec.HeightFt, frame.Floor ? frame.GeomLengthFt : spec.LengthFt);

    /// <summary>
    /// Returns null instead of throwing when the build fails, yields no volume or gives a shape the
    /// DirectShape rejects, so callers can refuse before changing anything.
    /// </summary>
    private static Solid? SolidAt(DirectShape ds, SleeveFrame frame, bool round, double d, double w, double h, double lengthFt)
    {
        try
        {
            var solid = BuildSleeveSolid(frame.Center, frame.Axis, round, d, w, h, lengthFt);
            return solid != null && solid.Volume > 0.0
                && ds.IsValidShape(new List<GeometryObject> { solid }) ? solid : null;
        }
        catch { return null; }
    }

    private static void ShapeSleeve(DirectShape ds, Solid solid, bool round, double d, double w, double h)
    {
        ds.SetShape(new List<GeometryObject> { solid });
        // The name shows inches: a 0.5 ft round sleeve becomes FentaRel Sleeve Ø6", and 1 × 0.75
        // ft becomes 12" x 9". A failed rename leaves the new shape in place.
        try { ds.SetName($"FentaRel Sleeve {(round ? $"Ø{d * 12:0.##}\"" : $"{w * 12:0.##}\" x {h * 12:0.##}\"")}"); }
        catch { }
    }

    // All occurrence data about a rebuilt sleeve: size, type, tag, stored state.
    private void ApplySpecToOccurrence(DirectShape ds, SleeveTypeSpec spec, SleeveFrame frame, Solid solid,
        DirectShapeType? type, double hostDepthFt, bool userPicked)
    {
        // Order matters: the state is read from the instance after the resize, so it records the
        // new values; a null type keeps the current type id.
        ResizeInPlace(ds, spec, solid);
        if (type != null)
            AssignSleeveTypeId(ds, type);
        WriteOccurrenceState(ds, OccurrenceFromInstance(ds, hostDepthFt, userPicked));
    }

    private void ResizeInPlace(DirectShape ds, SleeveTypeSpec spec, Solid solid)
    {
        // The instance still has its old values while we build.
        double oldD = ReadFt(ds, "FF_SleeveDiameter");
        double oldW = ReadFt(ds, "FF_SleeveWidth");
        double oldH = ReadFt(ds, "FF_SleeveHeight");

        // The instance values come from the spec together with the old values, and the solid is
        // named from the spec.
        SleeveTypeRules.InstanceDims(spec, oldD, oldW, oldH, out double d, out double w, out double h);
        ShapeSleeve(ds, solid, spec.Round, spec.DiameterFt, spec.WidthFt, spec.HeightFt);

        SetParam(ds, "FF_SleeveDiameter", d);
        SetParam(ds, "FF_SleeveWidth", w);
        SetParam(ds, "FF_SleeveHeight", h);
        SetParam(ds, "FF_SleeveLength", spec.LengthFt);

        // Keep the centre where it is: the bottom elevation moves by half the change in height.
        double? bottom = null;
        var bottomParam = FFParamCompat.GetFF(ds, "FF_BottomElev");
        // The face that moves is the old height for a rectangular sleeve and the old diameter
        // otherwise.
        double face = oldW > 0 && oldH > 0 ? oldH : oldD;
        if (bottomParam != null && !bottomParam.IsReadOnly && bottomParam.StorageType == StorageType.Double
            && bottomParam.HasValue && face > 0)
        {
            // E.g. old height 1 ft, new 1.5 ft, bottom 10 ft: the bottom drops 0.25 ft to 9.75 ft,
            // so the centre stays at 10.5 ft.
            bottom = bottomParam.AsDouble() - ((spec.Round ? spec.DiameterFt : spec.HeightFt) - face) / 2;
            bottomParam.Set(bottom.Value);
        }

        // Keep the tag in step with the new size.
        var tagParam = FFParamCompat.GetFF(ds, "FF_TagText");
        string tag = tagParam?.AsString() ?? "";
        // Only an existing, non-empty tag is rewritten; a bottom line is passed only when the
        // bottom moved and the tag uses bottom elevation.
        if (tagParam != null && !tagParam.IsReadOnly && tagParam.StorageType == StorageType.String && tag.Length > 0)
        {
            string? bottomLine = bottom != null && SleeveTypeRules.TagUsesBottomElevation(tag)
                ? "B+ " + FormatElevation(bottom.Value) : null;
            string sizeLine = SleeveTypeRules.OccurrenceSizeLine(spec, d, tag);
            tagParam.Set(SleeveTypeRules.ReplaceTagLines(tag, sizeLine, bottomLine));
        }

        UpdateAnnularSpace(ds, spec, d);
    }

    private void UpdateAnnularSpace(DirectShape ds, SleeveTypeSpec spec, double diameterFt)
    {
        try
        {
            var p = FFParamCompat.GetFF(ds, "FF_AnnularSpace");
            if (p == null || p.IsReadOnly || p.StorageType != StorageType.Double || !p.HasValue) return;
            var mep = ParentMep(CommentsOf(ds));
            if (mep == null) return;
            double annularIn;
            // The sleeve counts as round when the spec is round or the instance still has a
            // positive diameter.
            if (spec.Round || diameterFt > 0)
            {
                annularIn = FirestopMatcher.ComputeAnnularRoundIn((spec.Round ? spec.DiameterFt : diameterFt) * 12,
                    GetDiameter(mep) * 12);
            }
            else if (IsRoundMEP(mep) && !IsFireSmokeDamper(mep))
            {
                // A round pipe or duct in a rectangular sleeve counts as a square of its diameter.
                double content = GetDiameter(mep) * 12;
                annularIn = FirestopMatcher.ComputeAnnularRectIn(spec.WidthFt * 12, spec.HeightFt * 12, content, content);
            }
            else
            {
                bool floor = FloorMarked(CommentsOf(ds));
                annularIn = FirestopMatcher.ComputeAnnularRectIn(spec.WidthFt * 12, spec.HeightFt * 12,
                    GetRectWidth(mep, floor) * 12, GetRectHeight(mep, floor) * 12);
            }
            // The result is in inches, rounded to the nearest eighth, then stored back in feet.
            p.Set(FirestopMatcher.RoundToEighthIn(annularIn) / 12.0);
        }
        catch (Autodesk.Revit.Exceptions.RegenerationFailedException) { throw; }
        catch { }
    }

    // Why sleeves of this type cannot be changed, or null when nothing stands in the way.
    private string? OutOfReach(DirectShapeType type)
    {
        // Scans every DirectShape in the document; a single element of this type that is no longer
        // a sleeve blocks the edit.
        foreach (var ds in new FilteredElementCollector(_doc).OfClass(typeof(DirectShape)).Cast<DirectShape>())
        {
            if (ds.GetTypeId() == type.Id && !ElementHelper.IsSleeve(ds))
                return $"Element {ds.Id.Value} uses this type but is no longer a FentaRel sleeve. " +
                       $"Give it another type, then change the size.";
        }
        // A type made this run is exempt from the closed-workset check.
        bool brandNew = NewTypeIds != null && NewTypeIds.Contains(type.Id);
        if (_doc.IsWorkshared && !brandNew)
        {
            // Any closed user workset blocks the edit, whether or not it holds sleeves of this
            // type.
            bool closed = new FilteredWorksetCollector(_doc).OfKind(WorksetKind.UserWorkset).Any(w => !w.IsOpen);
            if (closed) return "Some worksets are closed, so their sleeves of this type cannot be resized. " +
                                "Open all worksets, then change the size.";
        }
        return null;
    }

    // Where the sleeve is now. The stored state is trusted only while the frame shows its values.
    private SleeveOccurrenceState CurrentSize(DirectShape ds, SleeveFrame frame)
    {
        var stored = ReadOccurrenceState(ds);
        // Stored state is used only when the frame shows its diameter, width and height.
        if (stored != null && frame.Shows(stored.DiameterFt, stored.WidthFt, stored.HeightFt))
            return stored;
        // Otherwise sizes are read from the instance, keeping just the stored host depth and
        // user-picked flag.
        return OccurrenceFromInstance(ds, stored?.HostDepthFt ?? 0, stored?.UserPicked ?? false);
    }

    // ---- Changing a sleeve type: Edit Type resizes every sleeve of the type ------

    internal void ProcessSleeveTypeEdit(DirectShapeType type)
    {
        if (type == null || !type.IsValidObject) return;
        var state = ReadTypeState(type);
        if (state == null) return;

        var requested = ReadTypeParameters(type, state.Spec, out string? readError, out bool readable);
        // Parameters that cannot be read are rewritten from the stored spec and the edit is
        // dropped.
        if (!readable)
        {
            WriteTypeParameters(type, state.Spec, "OK");
            return;
        }

        // Sizes within 1e-6 ft count as unchanged; a read error always goes on to be refused.
        bool unchanged = readError == null && SleeveTypeRules.SameSize(state.Spec, requested, 1e-6);
        if (unchanged) return;

        // Checks run in order and the first message wins: read error, the rule check on the edit,
        // then document-wide blockers.
        string? refusal = readError ?? SleeveTypeRules.CheckEdit(state.Spec, requested) ?? OutOfReach(type);
        var rebuilt = new List<(DirectShape ds, SleeveFrame frame, Solid solid)>();
        if (refusal == null)
            foreach (var ds in SleevesOfType(type.Id))
            {
                var frame = TryGetSleeveFrame(ds, out string? positionError);
                // Each sleeve must pass ownership, position, fit and a solid build; the first
                // refusal stops the loop while nothing has changed, so the type simply reverts.
                refusal = CanEditSleeve(ds) ?? positionError ?? CheckFit(ds, requested, frame, CurrentSize(ds, frame));
                var solid = refusal == null ? SolidFor(ds, requested, frame) : null;
                if (refusal == null && solid == null) refusal = NoRebuild(ds.Id.Value);
                if (refusal != null) break;
                rebuilt.Add((ds, frame, solid!));
            }

        if (refusal != null)
        {
            // Writing the stored spec back puts the previous values in the Edit Type fields.
            WriteTypeParameters(type, state.Spec, refusal + " Previous size restored.");
            DiagLog($"Sleeve type '{type.Name}' edit refused: {refusal}");
            return;
        }

        string? objection = null;
        var pending = new List<(DirectShape ds, bool userPicked)>();
        foreach (var (ds, frame, solid) in rebuilt)
        {
            var occ = ReadOccurrenceState(ds);
            double depth = occ?.HostDepthFt ?? 0;
            bool userPicked = occ?.UserPicked ?? false;
            try
            {
                // Failures here are collected instead of stopping the loop, since earlier sleeves
                // have already been rebuilt.
                ApplySpecToOccurrence(ds, requested, frame, solid, type: null, depth, userPicked);
            }
            catch (Autodesk.Revit.Exceptions.RegenerationFailedException) { throw; }
            catch (Exception ex)
            {
                DiagLog($"Sleeve {ds.Id} rebuild failed: {ex.Message}");
                pending.Add((ds, userPicked));
                continue;
            }
            // Only the first review reason is kept.
            objection ??= ReviewReason(ds, requested, frame, depth);
        }
        if (pending.Count > 0)
            objection = NoRebuild(pending[0].ds.Id.Value) + " It kept its size.";

        var previous = state.Spec;
        // The type takes the new size even when some sleeves failed; those are retyped below.
        state.Spec = requested.Clone();
        state.UserSized = true;
        if (string.Equals(type.Name, state.AutoName, StringComparison.Ordinal))
        {
            string wanted = SleeveTypeRules.TypeName(requested);
            if (!string.Equals(type.Name, wanted, StringComparison.Ordinal))
            {
                var taken = new HashSet<string>(new FilteredElementCollector(_doc).OfClass(typeof(DirectShapeType))
                    .Where(t => t.Id != type.Id).Select(t => t.Name), StringComparer.OrdinalIgnoreCase);
                string name = SleeveTypeRules.UniqueName(wanted, n => taken.Contains(n));
                try { type.Name = name; state.AutoName = name; }
                catch (Exception ex) { DiagLog($"Sleeve type rename skipped: {ex.Message}"); }
            }
        }
        WriteTypeState(type, state);
        WriteTypeParameters(type, requested, objection == null ? "OK" : SleeveTypeRules.NeedsReview(objection), previous);
        _autoTypes = null;

        // Retyping runs after the type state and parameters are written.
        foreach (var (ds, userPicked) in pending)
            RetypeAfterResize(ds, userPicked);

        // The count excludes sleeves that failed to rebuild.
        DiagLog($"Sleeve type '{type.Name}' resized {rebuilt.Count - pending.Count} sleeve(s) to " +
                SleeveTypeRules.TypeName(requested));
    }

    // ---- An instance changed: bring it in line with its type ------------

    internal void ProcessSleeveInstanceChange(DirectShape ds)
    {
        if (ds == null || !ds.IsValidObject) return;
        if (OwnershipProblem(ds) != null) return;             // another user's sleeve: never touched

        var occ = ReadOccurrenceState(ds);
        var current = _doc.GetElement(ds.GetTypeId()) as DirectShapeType;
        // A sleeve without stored state on a FentaRel type gets state from its instance, with host
        // depth as length minus 1 inch (0 for footings) and an empty type uid, then goes through
        // the swap handling.
        if (occ == null)
        {
            if (!IsFentaRelSleeveType(current))               // never sized by us: not ours to track
                return;
            bool footing = KindOf(CommentsOf(ds)) == SleeveTypeKind.Footing;
            occ = OccurrenceFromInstance(ds, footing ? 0 : ReadFt(ds, "FF_SleeveLength") - 1.0 / 12.0, false);
            occ.TypeUid = "";
            HandleTypeSwap(ds, occ, current);
            return;
        }

        // The stored type uid differs from the assigned type, so the sleeve was given another
        // type.
        if (!string.Equals(current?.UniqueId ?? "", occ.TypeUid ?? "", StringComparison.Ordinal))
        {
            HandleTypeSwap(ds, occ, current);
            return;
        }
        // Parameters that differ from the recorded size are settled before any comparison with the
        // type.
        if (!SleeveTypeRules.SameDims(occ,
                ReadFt(ds, "FF_SleeveDiameter"), ReadFt(ds, "FF_SleeveWidth"),
                ReadFt(ds, "FF_SleeveHeight"), ReadFt(ds, "FF_SleeveLength")))
        {
            SettleSizeValues(ds, occ, current);
            return;
        }

        var spec = ReadTypeState(current);
        // Only a user-sized type pulls its sleeves along, and a sleeve marked apart is left alone.
        if (spec != null && spec.UserSized && !occ.Apart
            && !SleeveTypeRules.RecordMatches(occ, spec.Spec))
            FollowTypeSize(ds, occ, current!, spec.Spec);
    }

    // The instance no longer shows the size the stored state recorded: the values are set back to the
    // recorded size, or the sleeve is retyped when its solid no longer shows that size.
    private void SettleSizeValues(DirectShape ds, SleeveOccurrenceState occ, DirectShapeType? current)
    {
        long id = ds.Id.Value;
        var frame = TryGetSleeveFrame(ds, out string? positionError);
        if (frame == null)
        {
            // Without a readable frame the values stay as they are and, on a FentaRel type, the
            // status asks for review.
            if (IsFentaRelSleeveType(current))
                SetTypeStatus(current!, SleeveTypeRules.NeedsReview(
                    $"The size values of sleeve {id} differ from its type. " +
                    $"{positionError}"));
            DiagLog($"Sleeve {id} size values left as they are: {positionError}");
            return;
        }
        if (!frame.Shows(occ.DiameterFt, occ.WidthFt, occ.HeightFt))
        {
            // The solid no longer shows the recorded size either, so the sleeve is retyped with
            // the user-picked flag set.
            RetypeAfterResize(ds, true);
            return;
        }
        // The solid still shows the recorded size, so the parameters are written back to it and
        // the type status explains why.
        SetParam(ds, "FF_SleeveDiameter", occ.DiameterFt);
        SetParam(ds, "FF_SleeveWidth", occ.WidthFt);
        SetParam(ds, "FF_SleeveHeight", occ.HeightFt);
        SetParam(ds, "FF_SleeveLength", occ.LengthFt);
        if (IsFentaRelSleeveType(current))
            SetTypeStatus(current!, $"Sleeve {id} size follows its type. Use Edit Type to change it.");
    }

    private void FollowTypeSize(DirectShape ds, SleeveOccurrenceState occ, DirectShapeType type, SleeveTypeSpec spec)
    {
        // Catches up a sleeve that missed a type edit, using the same checks and rebuild as a type
        // edit, or else keeps its own size.
        long id = ds.Id.Value;
        string Missed(string why) =>
            SleeveTypeRules.NeedsReview($"Sleeve {id} missed the last change to this type. {why}");

        // Each refusal is reported on the type's status through Missed.
        string? refusal = CanEditSleeve(ds);
        if (refusal != null) { SetTypeStatus(type, Missed(refusal)); return; }

        var frame = TryGetSleeveFrame(ds, out string? positionError);
        refusal = positionError ?? CheckFit(ds, spec, frame, occ);
        var solid = refusal == null ? SolidFor(ds, spec, frame) : null;
        if (refusal == null && solid == null) refusal = NoRebuild(id);

        string? objection = null;
        if (refusal == null)
        {
            try
            {
                ApplySpecToOccurrence(ds, spec, frame, solid!, type: null, occ.HostDepthFt, occ.UserPicked);
                objection = ReviewReason(ds, spec, frame, occ.HostDepthFt);
                if (objection != null) SetTypeStatus(type, SleeveTypeRules.NeedsReview(objection));
                DiagLog($"Sleeve {id} took the size of type '{type.Name}', which changed while it was out of view.");
            }
            catch (Autodesk.Revit.Exceptions.RegenerationFailedException) { throw; }
            catch (Exception ex) { DiagLog($"Sleeve {id} rebuild failed: {ex.Message}"); refusal = NoRebuild(id); }
        }

        if (refusal != null)
        {
            // On refusal the sleeve keeps its recorded size: an exact-size auto type with the same
            // kind and fire setting is found or made when the size passes CheckSize.
            var exactSpec = SpecFromDims(spec.Kind, occ.DiameterFt, occ.WidthFt, occ.HeightFt, occ.LengthFt);
            if (exactSpec != null) exactSpec.Fire = spec.Fire;
            var exactType = exactSpec != null && SleeveTypeRules.CheckSize(exactSpec) == null
                ? FindOrCreateAutoType(exactSpec) : null;
            bool moved = exactType != null && AssignSleeveTypeId(ds, exactType);
            // When no type could be assigned the state is marked apart, which stops
            // ProcessSleeveInstanceChange from calling FollowTypeSize again.
            WriteOccurrenceState(ds, OccurrenceFromInstance(ds, occ.HostDepthFt, occ.UserPicked, apart: !moved));
            SetTypeStatus(type, Missed($"It kept its size{(moved ? $" on type '{exactType!.Name}'" : "")}. {refusal}"));
        }
    }
}
