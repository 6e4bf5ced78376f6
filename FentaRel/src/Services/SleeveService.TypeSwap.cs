/*
 * Assigns, reassigns and carries over the DirectShape types of sleeve elements, keeping a type
 * record and an occurrence record that hold sizes in feet. A type pick rebuilds the sleeve to the
 * picked size or, when the pick is refused, puts it back on a fitting type and writes the reason
 * on that type. New sleeves and resized sleeves go to a shared auto type of their size. Deleted
 * user-sized sleeves are held in a static, lock-guarded list so that a sleeve recreated for the
 * same MEP element within 30 minutes takes that size back. PrepareSleeveTypes runs before the
 * sleeve work; FinishSleeveTypes runs after it and deletes auto types that were created but never
 * used.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Plumbing;
using Autodesk.Revit.Exceptions;
using FentaRel.Helpers;
namespace FentaRel.Services
{
    public partial class SleeveService
    {
        /// <summary>
        /// A type picked for a sleeve occurrence. The sleeve is rebuilt to the type's size;
        /// when that is refused it keeps its size and the type carries a note saying why.
        /// </summary>
        private void HandleTypeSwap(DirectShape ds, FentaRel.Services.Sleeves.SleeveOccurrenceState occ, DirectShapeType picked)
        {
            long id = ds.Id.Value;
            string comments = CommentsOf(ds);

            // The type the occurrence answered to before the pick.
            DirectShapeType previousType = null;
            // Looking up a uid that does not resolve, or that throws, leaves previousType null;
            // this is also the case where the recorded type exists only in another model.
            try { if (!string.IsNullOrEmpty(occ.TypeUid)) previousType = _doc.GetElement(occ.TypeUid) as DirectShapeType; }
            catch { }
            var previous = previousType == null ? null : ReadTypeState(previousType);
            // The kind comes from the previous type's record when there is one, else from the
            // sleeve's comments.
            var kind = previous?.Spec.Kind ?? KindOf(comments);
            // Any gang member uid in the comments makes this a gang sleeve, which CheckCompat
            // judges differently.
            bool gang = ParseSleeveGangMemberUids(comments).Count > 0;

            string refusal = null;
            // When neither a previous type nor the comments give the kind, the sleeve's frame
            // decides it, and a frame failure becomes the first refusal.
            bool known = previous != null || KindKnown(comments);
            if (!known)
            {
                var found = TryGetSleeveFrame(ds, out refusal);
                // A frame marked Floor gives a floor sleeve and any other frame gives a wall
                // sleeve, so a damper or footing kind is never found this way.
                if (found != null) kind = found.Floor ? FentaRel.Services.Sleeves.SleeveTypeKind.Floor : FentaRel.Services.Sleeves.SleeveTypeKind.Wall;
                known = found != null;
            }

            FentaRel.Services.Sleeves.SleeveTypeSpec newSpec = null;
            FentaRel.Services.Sleeves.SleeveTypeState pickedState = picked == null ? null : ReadTypeState(picked);
            if (pickedState != null)
            {
                // One of our types. An edit to its size fields since they were last written
                // is processed as a type edit first.
                string problem;
                bool composite;
                var fieldSpec = ReadTypeParameters(picked, pickedState.Spec, out problem, out composite);
                // The picked type's fields are treated as edited only when they hold a composite
                // size that fails to parse or differs from the stored spec, and only when no
                // refusal has come up yet.
                if (refusal == null && composite
                    && (problem != null || !FentaRel.Services.Sleeves.SleeveTypeRules.SameSize(pickedState.Spec, fieldSpec)))
                {
                    refusal = TypeOwnershipProblem(picked);
                    if (refusal == null)
                    {
                        ProcessSleeveTypeEdit(picked);
                        var after = ReadOccurrenceState(ds);
                        // If, after the edit, the occurrence record already names the picked type,
                        // the edit has already dealt with this sleeve and nothing more is done.
                        if (after != null && string.Equals(after.TypeUid, picked.UniqueId, StringComparison.Ordinal)) return;
                        // The type record is read again because the edit may have rewritten it, or
                        // made it unreadable, which leaves newSpec null.
                        pickedState = ReadTypeState(picked);
                    }
                }
                newSpec = pickedState != null ? pickedState.Spec : null;
            }
            else if (picked != null)
            {
                // A type somebody else built: its size is read from its parameters.
                newSpec = SpecFromTypeParameters(picked, kind);
                // DiameterFt is multiplied by 12 to check it in inches; for example 0.5 ft becomes
                // 6 inches.
                if (newSpec != null && newSpec.Round && !FentaRel.Services.Sleeves.SleeveTypeRules.IsStandardRound(newSpec.DiameterFt * 12.0))
                    refusal = refusal ?? "Round sleeves come in 1, 2, 3 and 4 inch, then even inch sizes.";
                if (newSpec != null) refusal = refusal ?? TypeOwnershipProblem(picked);
            }
            // The pick is refused when there is no picked type or its size could not be read.
            if (newSpec == null && refusal == null) refusal = "Pick a FentaRel sleeve type.";

            if (refusal == null) refusal = CanEditSleeve(ds);
            // CheckCompat compares the kind, the gang flag and whether the penetrant is
            // rectangular with the new spec and the sleeve's recorded length.
            if (refusal == null) refusal = FentaRel.Services.Sleeves.SleeveTypeRules.CheckCompat(kind, gang, RectPenetrant(ds, comments, occ), newSpec, occ.LengthFt);

            SleeveFrame frame = null;
            Solid rebuildSolid = null;
            bool resized = false;
            if (refusal == null)
            {
                FentaRel.Services.Sleeves.SleeveTypeRules.InstanceDims(newSpec, occ.DiameterFt, occ.WidthFt, occ.HeightFt, out double d0, out double w0, out double h0);
                // resized is true when the instance's current dims already equal the new spec's
                // dims and length, and in that case no geometry is rebuilt below.
                resized = FentaRel.Services.Sleeves.SleeveTypeRules.SameDims(occ, d0, w0, h0, newSpec.LengthFt);
                // A recorded type uid with no matching type here means the size record came from
                // another model, and the sleeve is refused rather than rebuilt.
                if (!resized && previousType == null && !string.IsNullOrEmpty(occ.TypeUid))
                    refusal = "Sleeve " + id + " came from another model, where type '" + picked.Name + "' had a different size.";
                if (refusal == null && !resized)
                {
                    // The frame is fetched again here because the first call above only ran for
                    // sleeves of unknown kind.
                    frame = TryGetSleeveFrame(ds, out refusal);
                    if (refusal == null)
                        refusal = CheckFit(ds, newSpec, frame, CurrentSize(ds, frame));
                    // SolidFor returning null is taken as a refusal, so the sleeve keeps its
                    // geometry.
                    if (refusal == null && (rebuildSolid = SolidFor(ds, newSpec, frame)) == null)
                        refusal = NoRebuild(id);
                }
            }
            if (refusal == null && !resized)
            {
                // Regeneration failures pass up to the caller; any other exception becomes a
                // refusal, and the type status explains it.
                try { ApplySpecToOccurrence(ds, newSpec, frame, rebuildSolid, picked, occ.HostDepthFt, true); }
                catch (RegenerationFailedException) { throw; }
                catch (Exception ex)
                {
                    DiagLog("Sleeve " + id + " rebuild failed: " + ex.Message);
                    refusal = NoRebuild(id);
                }
            }
            if (refusal != null)
            {
                // The sleeve's kept size is rebuilt from its recorded dims, but only when its kind
                // is known; otherwise there is no auto type to fall back on.
                var displaySpec = known ? SpecFromDims(kind, occ.DiameterFt, occ.WidthFt, occ.HeightFt, occ.LengthFt) : null;
                // The fire flag is read from the sleeve so the fallback auto type matches its fire
                // rating as well as its size.
                if (displaySpec != null) displaySpec.Fire = FireOf(ds, kind);

                // The occurrence goes back to its previous type, else to the auto type of its
                // own size, else stays on the picked one.
                DirectShapeType owner = previousType
                    ?? (displaySpec != null && FentaRel.Services.Sleeves.SleeveTypeRules.CheckSize(displaySpec) == null
                        ? FindOrCreateAutoType(displaySpec) : null);
                // When the fallback assignment fails or there is no fallback, the sleeve stays on
                // the picked type and the note goes there.
                if (owner == null || !AssignSleeveTypeId(ds, owner)) owner = picked;
                // The status note is written only to types that have a service record, so foreign
                // types are left unchanged.
                var ownerState = ReadTypeState(owner);
                if (ownerState != null) SetTypeStatus(owner, "Sleeve " + id + " kept its size. " + refusal);
                FentaRel.Services.Sleeves.SleeveOccurrenceState st = OccurrenceFromInstance(ds, occ.HostDepthFt, occ.UserPicked, false);
                // Going back to the previous type keeps the old Apart flag; any other owner marks
                // the sleeve apart when the owner has no record or its spec does not match the
                // sleeve.
                st.Apart = ReferenceEquals(owner, previousType)
                           ? occ.Apart
                           : ownerState == null || !FentaRel.Services.Sleeves.SleeveTypeRules.RecordMatches(st, ownerState.Spec);
                WriteOccurrenceState(ds, st);
                DiagLog("Sleeve " + id + " type pick refused: " + refusal);
                return;
            }

            if (resized)
            {
                // Sizes coincide; refresh the recorded dims without touching the geometry.
                var refreshed = OccurrenceFromInstance(ds, occ.HostDepthFt, occ.UserPicked, false);
                // Only the record is refreshed here; the type assignment and type status are left
                // as they are.
                WriteOccurrenceState(ds, refreshed);
            }

            // A picked type with no record gets one, marked user-sized with an empty auto name,
            // and its parameters are written with status "OK".
            if (pickedState == null)
            {
                // A type the service did not build yet gets its sizes and stamp.
                WriteTypeState(picked, new FentaRel.Services.Sleeves.SleeveTypeState { Spec = newSpec.Clone(), UserSized = true, AutoName = "" });
                WriteTypeParameters(picked, newSpec, "OK", null);
            }

            // Review reasons are checked only after a rebuild, using the frame that was fetched
            // for it.
            string review = resized ? null : ReviewReason(ds, newSpec, frame, occ.HostDepthFt);
            if (review != null) SetTypeStatus(picked, FentaRel.Services.Sleeves.SleeveTypeRules.NeedsReview(review));
        }

        // ---------------------------------------------------------------
        // Carry-over, held in memory. When a user-sized or user-picked sleeve is
        // deleted, its type, own dims, position and axis are recorded against the
        // MEP element uids it served; a recreation in the same document for one of
        // those elements within 30 minutes takes it over.
        // ---------------------------------------------------------------
        private static string DocKey(Document doc)
        {
            // An untitled document is keyed by its title, so two untitled documents with the same
            // title share carry-over records; a key of "" is used if the lookup throws.
            try { string p = doc.PathName ?? ""; return p.Length > 0 ? p : "UNTITLED:" + doc.Title; }
            catch { return ""; }
        }
        /// <summary>
        /// Points are stored as plain arrays so a record holds no Revit objects once the sleeve is
        /// gone.
        /// </summary>
        private static double[] Arr(XYZ p) => new[] { p.X, p.Y, p.Z };

        /// <summary>
        /// Records the deleted sleeves that carry a user-chosen size against the MEP
        /// element uids they served. Sleeves with no such uids are not recorded.
        /// </summary>
        internal static void RememberUserSizedSleeves(Document doc, IEnumerable<ElementId> ids)
        {
            try
            {
                // The elements are read here, so this has to run while the sleeves still exist in
                // the document.
                if (doc == null || ids == null) return;
                string key = DocKey(doc);
                var found = new List<CarryOver>();
                foreach (var id in ids)
                {
                    if (!(doc.GetElement(id) is DirectShape ds) || !ElementHelper.IsSleeve(ds)) continue;
                    var occ = ReadOccurrenceState(ds);
                    var type = doc.GetElement(ds.GetTypeId()) as DirectShapeType;
                    var state = type == null ? null : ReadTypeState(type);
                    // Only sleeves with an occurrence record, a typed record, and either a
                    // user-sized type or a user pick are remembered.
                    if (occ == null || state == null || (!state.UserSized && !occ.UserPicked)) continue;
                    var comments = CommentsOf(ds);

                    // The axis comes from the solid's bore, else from an axis segment in the
                    // comments, else vertical for a sleeve marked as floor; a sleeve with none of
                    // these is skipped.
                    XYZ axis = SolidFaces.Read(ds)?.Bore();
                    axis = axis ?? TryParseAxisSegment(comments) ?? (FloorMarked(comments) ? XYZ.BasisZ : (XYZ)null);
                    var box = ds.get_BoundingBox(null);
                    if (axis == null || box == null) continue;
                    var uids = ParseSleeveGangMemberUids(comments);
                    // Owners are matched case-insensitively, and they combine the gang member uids
                    // with the parent uid.
                    var owners = new HashSet<string>(uids, StringComparer.OrdinalIgnoreCase);
                    string parentUid = ParseSleeveParentUid(comments);
                    if (!string.IsNullOrEmpty(parentUid)) owners.Add(parentUid);
                    if (owners.Count == 0) continue;
                    found.Add(new CarryOver
                    {
                        DocKey = key,
                        TypeUid = type.UniqueId,
                        SleeveUid = ds.UniqueId,
                        Uids = owners,
                        Gang = uids.Count > 0,
                        Floor = Math.Abs(axis.Z) > 0.9,
                        Picked = occ.UserPicked,
                        Center = Arr((box.Min + box.Max) * 0.5),
                        Axis = Arr(axis),
                        At = DateTime.UtcNow,
                        Own = occ.Apart ? new[] { occ.DiameterFt, occ.WidthFt, occ.HeightFt, occ.LengthFt } : null
                    });
                }
                lock (CarryGate)
                {
                    // Records older than 30 minutes are dropped, along with this document's
                    // records whose sleeve still exists, so a delete that did not remove the
                    // sleeve leaves no stale claim.
                    CarryOvers.RemoveAll(c => (DateTime.UtcNow - c.At).TotalMinutes > 30 || c.DocKey == key && doc.GetElement(c.SleeveUid ?? "") != null);
                    CarryOvers.AddRange(found);
                }
            }
            catch { /* carry-over is a convenience; a failure must not block the delete */ }
        }

        // The record paired with the MEP element(s) the new sleeve serves. When one is
        // found the sleeve is rebuilt to the carried size on the carried type.
        private bool TakeUserSizedCarryOver(DirectShape ds, FentaRel.Services.Sleeves.SleeveTypeSpec auto, SleeveFrame frame, Element mep, IList<string> memberUids, bool gang, double hostDepthFt)
        {
            // A null member list is treated as empty; the served MEP element is added to it, and
            // with no uids at all nothing can match.
            var uids = new HashSet<string>(memberUids ?? new List<string>(), StringComparer.OrdinalIgnoreCase);
            if (mep != null) uids.Add(mep.UniqueId);
            if (uids.Count == 0) return false;
            string key = DocKey(_doc);
            var center = Arr(frame.Center);
            var axis = Arr(frame.Axis);
            CarryOver take;
            lock (CarryGate)
            {
                // Only expired records are pruned here, for all documents.
                CarryOvers.RemoveAll(c => (DateTime.UtcNow - c.At).TotalMinutes > 30);
                take = CarryOvers
                    .Where(c => c.DocKey == key && c.Gang == gang && c.Uids.Overlaps(uids)
                                && c.Floor == (Math.Abs(frame.Axis.Z) > 0.9)
                                && (c.Own != null || (Math.Abs(c.Axis[0] * axis[0] + c.Axis[1] * axis[1] + c.Axis[2] * axis[2]) >= 0.7 && Dist(c.Center, center) <= 0.0833)))
                    .OrderBy(c => Dist(c.Center, center))
                    .FirstOrDefault();
                // A taken record is removed even if the steps below fail, so each record serves at
                // most one recreation.
                if (take != null) CarryOvers.Remove(take);
            }
            if (take == null) return false;
            DirectShapeType type = null;
            try { type = _doc.GetElement(take.TypeUid) as DirectShapeType; }
            catch { }
            var state = type == null ? null : ReadTypeState(type);
            // The carried type must still exist and still be user-sized, unless the sleeve itself
            // was user-picked.
            if (state == null || (!state.UserSized && !take.Picked)) return false;

            long id = ds.Id.Value;
            var spec = state.Spec;

            // Dims the sleeve held apart from its type take precedence over the type's own.
            bool apart = false;
            if (take.Own != null)
            {
                // When SpecFromDims returns null for the own dims, the type spec is used and the
                // sleeve is not marked apart.
                var own = SpecFromDims(spec.Kind, take.Own[0], take.Own[1], take.Own[2], take.Own[3]);
                if (own != null) { own.Fire = spec.Fire; spec = own; apart = true; }
            }
            // Floor sleeves take the new host's length when it differs by more than 1/3072 ft
            // (1/256 inch), so the carried size follows a changed slab depth.
            bool lenMismatch = auto.Kind == FentaRel.Services.Sleeves.SleeveTypeKind.Floor
                               && spec.Kind == FentaRel.Services.Sleeves.SleeveTypeKind.Floor
                               && Math.Abs(spec.LengthFt - auto.LengthFt) > 0.0003255208333333333;
            if (lenMismatch) { spec = spec.Clone(); spec.LengthFt = auto.LengthFt; }

            // The penetrant counts as rectangular for a gang, for a non-round MEP element, or for
            // a fire/smoke damper.
            bool rectPenetrant = gang || (mep != null && (!IsRoundMEP(mep) || IsFireSmokeDamper(mep)));
            string refusal = FentaRel.Services.Sleeves.SleeveTypeRules.CheckCompat(auto.Kind, gang, rectPenetrant, spec, auto.LengthFt)
                              ?? ReviewReason(ds, spec, frame, hostDepthFt);
            if (refusal != null) return ShelveGiantSleeve(ds, refusal);

            var newSolid = SolidFor(ds, spec, frame);
            if (newSolid == null) return ShelveGiantSleeve(ds, NoRebuild(id));

            // A spec changed from the carried type's (new length or own dims) goes on the auto
            // type of that spec rather than the carried type.
            DirectShapeType owner = lenMismatch || apart ? FindOrCreateAutoType(spec) : type;
            // The sleeve is recorded as user-picked when the carried record was picked or when its
            // size no longer matches the carried type.
            try { ApplySpecToOccurrence(ds, spec, frame, newSolid, owner, hostDepthFt, take.Picked || lenMismatch || apart); }
            catch (RegenerationFailedException) { throw; }
            catch (Exception ex)
            {
                DiagLog("Sleeve " + id + " rebuild failed: " + ex.Message);
                return ShelveGiantSleeve(ds, NoRebuild(id));
            }
            DiagLog("Sleeve " + id + " kept its chosen size on type '" + owner.Name + "'.");
            return true;

            // Marks the carried type for review and leaves the sleeve to be typed at its automatic size.
            bool ShelveGiantSleeve(DirectShape sleeve, string why)
            {
                // type is never null here, because the null-state check above has already
                // returned.
                SetTypeStatus(type, FentaRel.Services.Sleeves.SleeveTypeRules.NeedsReview("Sleeve " + id + " was re-placed at its automatic size. " + why));
                DiagLog("Sleeve " + id + " did not keep chosen type '" + type.Name + "': " + why);
                // Returning false lets TypeNewSleeve go on and give the sleeve the auto type of
                // its automatic size.
                return false;
            }
        }

        // A fresh wall or floor sleeve first takes over a carried user size; otherwise a
        // sleeve of a valid size is given the auto type of that size.
        private void TypeNewSleeve(DirectShape ds, FentaRel.Services.Sleeves.SleeveTypeSpec spec, Element mep,
            XYZ center, XYZ axis, double geomLengthFt, double hostDepthFt, IList<string> memberUids = null, bool gang = false)
        {
            // With no sleeve, spec or center, the sleeve is left untyped without logging.
            if (ds == null || spec == null || center == null) return;
            try
            {
                // A missing or near-zero axis (length under 1e-9) is replaced by vertical; any
                // other axis is normalised.
                var frame = new SleeveFrame { Center = center, Axis = axis == null || axis.GetLength() < 1e-9 ? XYZ.BasisZ : axis.Normalize(), GeomLengthFt = geomLengthFt };
                // Only wall and floor sleeves look for a carried size; damper and footing sleeves
                // go straight to the size check.
                if (spec.Kind == FentaRel.Services.Sleeves.SleeveTypeKind.Wall || spec.Kind == FentaRel.Services.Sleeves.SleeveTypeKind.Floor)
                    if (TakeUserSizedCarryOver(ds, spec, frame, mep, memberUids, gang, hostDepthFt)) return;
                // A size that CheckSize rejects leaves the sleeve untyped and without an
                // occurrence record.
                if (FentaRel.Services.Sleeves.SleeveTypeRules.CheckSize(spec) != null) return;
                AssignSleeveTypeId(ds, FindOrCreateAutoType(spec));
                WriteOccurrenceState(ds, OccurrenceFromInstance(ds, hostDepthFt, false, false));
            }
            catch (RegenerationFailedException) { throw; }
            catch (Exception ex) { DiagLog("Sleeve " + ds?.Id + " left untyped: " + ex.Message); }
        }

        // A fresh sleeve is typed by its kind: a single fire/smoke damper gets a fire
        // sleeve, anything else a floor or wall sleeve.
        private void TypePlacedSleeve(DirectShape ds, Element mep, XYZ center, XYZ axis,
            double geomLengthFt, double hostDepthFt, bool floor, IList<string> gangMembers = null)
        {
            bool gang = gangMembers != null && gangMembers.Count > 0;
            // A gang is never given the damper kind, even when its first element is a damper.
            var kind = !gang && mep != null && IsFireSmokeDamper(mep)
                ? FentaRel.Services.Sleeves.SleeveTypeKind.Damper
                : (floor ? FentaRel.Services.Sleeves.SleeveTypeKind.Floor : FentaRel.Services.Sleeves.SleeveTypeKind.Wall);
            TypeNewSleeve(ds, SpecFromInstance(ds, kind), mep, center, axis, geomLengthFt, hostDepthFt, gangMembers, gang);
        }

        private void TypePlacedFootingSleeve(DirectShape ds, Element pipe, XYZ center, XYZ axis, double lengthFt)
        {
            // Footing sleeves have no host depth, no gang members, and never take a carried size.
            TypeNewSleeve(ds, SpecFromInstance(ds, FentaRel.Services.Sleeves.SleeveTypeKind.Footing), pipe, center, axis, lengthFt, 0, null, false);
        }

        // A resized sleeve moves to the auto type of its new size; when it cannot, its
        // current type carries a note that the sizes differ.
        private void RetypeAfterResize(DirectShape ds, bool userPicked)
        {
            try
            {
                long id = ds.Id.Value;
                var occ = ReadOccurrenceState(ds);
                var type = _doc.GetElement(ds.GetTypeId());
                var state = ReadTypeState(type);
                string comments = CommentsOf(ds);
                // A sleeve on an untracked type whose kind cannot be read from its comments is
                // left alone.
                if (state == null && !KindKnown(comments)) return;
                var kind = state != null ? state.Spec.Kind : KindOf(comments);
                var spec = SpecFromInstance(ds, kind);
                if (spec == null) return;
                string sizeProblem = FentaRel.Services.Sleeves.SleeveTypeRules.CheckSize(spec);
                // retyped is true only when the new size is valid and the auto type was assigned.
                bool retyped = sizeProblem == null && AssignSleeveTypeId(ds, FindOrCreateAutoType(spec));
                // An untracked type that could not be retyped gets no note and no record.
                if (!retyped && state == null) return;
                if (!retyped)
                    SetTypeStatus(type, sizeProblem == null
                        ? "Sleeve " + id + " could not change type, so its size differs from this type."
                        : FentaRel.Services.Sleeves.SleeveTypeRules.NeedsReview("Sleeve " + id + " was resized to a size no sleeve type can hold, so its size differs from this type. " + sizeProblem));
                // Without a record, host depth is the length less one inch, never below 0, and 0
                // for a footing; for example, a 0.75 ft sleeve gives 0.6667 ft.
                double hostDepthFt = occ != null
                    ? occ.HostDepthFt
                    : kind == FentaRel.Services.Sleeves.SleeveTypeKind.Footing ? 0 : Math.Max(0, spec.LengthFt - (1.0 / 12.0));
                // The Apart flag is set exactly when the sleeve stayed on a type whose size now
                // differs from its own.
                WriteOccurrenceState(ds, OccurrenceFromInstance(ds, hostDepthFt, userPicked, !retyped));
            }
            catch (RegenerationFailedException) { throw; }
            catch (Exception ex) { DiagLog("Sleeve " + ds?.Id + " retype skipped: " + ex.Message); }
        }

        // The size a user-sized sleeve shows: its own dims when held apart from its type,
        // else the type's.
        private FentaRel.Services.Sleeves.SleeveTypeSpec UserSizedSpecOf(Element sleeve)
        {
            // Anything that is not a user-sized DirectShape yields null, which
            // UserSizedTagSizeLine passes on as no line.
            if (!(sleeve is DirectShape) || !IsUserSizedSleeve(_doc, sleeve)) return null;
            var typeSpec = ReadTypeState(_doc.GetElement(sleeve.GetTypeId()))?.Spec;
            var occ = ReadOccurrenceState(sleeve);
            if (occ != null && occ.Apart)
                return SpecFromDims(typeSpec != null ? typeSpec.Kind : KindOf(CommentsOf(sleeve)), occ.DiameterFt, occ.WidthFt, occ.HeightFt, occ.LengthFt) ?? typeSpec;
            return typeSpec;
        }

        private string UserSizedTagSizeLine(Element sleeve, bool roundStyle)
        {
            var spec = UserSizedSpecOf(sleeve);
            if (spec == null) return null;
            // In round style, a rectangular sleeve whose width equals its height to within 1e-6 ft
            // is shown as a diameter.
            if (!spec.Round && roundStyle && Math.Abs(spec.WidthFt - spec.HeightFt) <= 1e-6)
                return "Ø " + FentaRel.Services.Sleeves.SleeveTypeRules.FormatFeetAsInches(spec.WidthFt);
            return FentaRel.Services.Sleeves.SleeveTypeRules.SizeLine(spec, false);
        }

        internal void PrepareSleeveTypes()
        {
            // The flag is set before any work, so a failed prepare is not retried for the same
            // service.
            if (_typesPrepared || _doc == null || _doc.IsFamilyDocument || !_doc.IsModifiable) return;
            _typesPrepared = true;
            try
            {
                // Binding parameters and registering the updater are skipped while running inside
                // the sleeve updater.
                if (!InsideUpdater)
                {
                    // With a parameter setup override in place the parameters are left unbound.
                    if (ParameterSetupOverride == null)
                        foreach (var warning in new SpoolParameterService(_doc.Application, _doc).EnsureSleeveTypeParametersBound())
                            DiagLog("Sleeve type parameters: " + warning);
                    FentaRel.Commands.SleeveTypeUpdater.Register(_doc);
                }

                // Types are synced before upgrading, so upgraded sleeves meet types whose fields
                // are already current.
                SyncEditedSleeveTypes();
                if (UpgradeExistingSleeveTypes) UpgradeSleeveTypes();
            }
            catch (RegenerationFailedException) { throw; }
            catch (Exception ex)
            {
                // Sizing nothing at all beats refusing the whole routing operation.
                DiagLog("Sleeve types: prepare failed: " + ex.Message);
            }
        }

        // Types without size fields get them written; types whose size fields were edited
        // since they were last written are processed as type edits.
        private void SyncEditedSleeveTypes()
        {
            // The collector is turned into a list first because the loop writes parameters and
            // processes edits on the document.
            foreach (var t in new FilteredElementCollector(_doc).OfClass(typeof(DirectShapeType)).Cast<DirectShapeType>().ToList())
            {
                try
                {
                    var state = ReadTypeState(t);
                    if (state == null) continue;
                    // A type with an ownership problem is skipped even when its fields were
                    // edited; a type pick still deals with it one at a time.
                    if (TypeOwnershipProblem(t) != null) continue; // foreign types are not adopted in bulk
                    string problem;
                    bool composite;
                    var fieldSpec = ReadTypeParameters(t, state.Spec, out problem, out composite);
                    // A type without composite size fields gets them written from its record;
                    // matching fields need nothing; unreadable or changed fields are handled as an
                    // edit.
                    if (!composite)
                        WriteTypeParameters(t, state.Spec, "OK", null);
                    else if (problem == null && FentaRel.Services.Sleeves.SleeveTypeRules.SameSize(state.Spec, fieldSpec))
                        continue;
                    else
                        ProcessSleeveTypeEdit(t);
                }
                catch (RegenerationFailedException) { throw; }
                catch (Exception ex) { DiagLog("Sleeve type sync skipped for " + t.Id + ": " + ex.Message); }
            }
        }

        // Sleeves from older files. Tracked ones are reprocessed; untyped ones of a known
        // kind and a valid size are given the auto type of that size.
        private void UpgradeSleeveTypes()
        {
            int upgraded = 0;
            foreach (var ds in new FilteredElementCollector(_doc).OfClass(typeof(DirectShape)).Cast<DirectShape>().ToList())
            {
                try
                {
                    if (!ElementHelper.IsSleeve(ds)) continue;
                    // Sleeves inside groups are skipped.
                    if (ds.GroupId != ElementId.InvalidElementId) continue;
                    // Sleeves already tracked or on a FentaRel type are reprocessed as instance
                    // changes rather than upgraded.
                    if (ReadOccurrenceState(ds) != null || IsFentaRelSleeveType(_doc.GetElement(ds.GetTypeId())))
                    { ProcessSleeveInstanceChange(ds); continue; }
                    // Sleeves that HeldHere rejects, or that CanEditSleeve refuses, are left
                    // untyped.
                    if (!HeldHere(ds) || CanEditSleeve(ds) != null) continue;
                    string comments = CommentsOf(ds);
                    if (!KindKnown(comments)) continue;
                    var kind = KindOf(comments);
                    var instSpec = SpecFromInstance(ds, kind);
                    if (instSpec == null || FentaRel.Services.Sleeves.SleeveTypeRules.CheckSize(instSpec) != null) continue;
                    if (!AssignSleeveTypeId(ds, FindOrCreateAutoType(instSpec))) continue;
                    // Host depth is worked out as in RetypeAfterResize: zero for a footing, else
                    // the length less one inch, never below 0.
                    WriteOccurrenceState(ds, OccurrenceFromInstance(ds, kind == FentaRel.Services.Sleeves.SleeveTypeKind.Footing ? 0 : Math.Max(0, instSpec.LengthFt - (1.0 / 12.0)), false, false));
                    upgraded++;
                }
                catch (RegenerationFailedException) { throw; }
                catch (Exception ex) { DiagLog("Sleeve " + ds.Id + " upgrade skipped: " + ex.Message); }
            }
            // Only a non-zero count is logged.
            if (upgraded > 0) DiagLog("Sleeve types: gave " + upgraded + " older sleeve(s) their type.");
        }

        // Types created in this pass that no sleeve uses and that were not sized by hand
        // are deleted; the FentaRel sleeve types then get their icons refreshed. Skipped
        // inside the sleeve updater.
        internal void FinishSleeveTypes()
        {
            if (InsideUpdater || _doc == null || !_doc.IsModifiable) return;
            try
            {
                // Types already deleted are dropped, and the list is cleared, so each pass judges
                // only its own types.
                var created = _createdTypes.Where(t => t.IsValidObject).ToList();
                _createdTypes.Clear();
                if (created.Count > 0)
                {
                    // Every DirectShape's type id is gathered, including those of elements that
                    // are not sleeves.
                    var used = new HashSet<long>(new FilteredElementCollector(_doc).OfClass(typeof(DirectShape)).Select(e => e.GetTypeId().Value));
                    // UserSized == false excludes types whose record cannot be read, as well as
                    // types that were sized by hand.
                    var unused = created.Where(t => !used.Contains(t.Id.Value) && ReadTypeState(t)?.UserSized == false).Select(t => t.Id).ToList();
                    if (unused.Count > 0)
                    {
                        try { _doc.Delete(unused); }
                        catch (Exception ex) { DiagLog("Unused sleeve types kept: " + ex.Message); }
                        // _autoTypes is set to null once a delete is attempted, even when the
                        // delete threw.
                        _autoTypes = null;
                    }
                }
                // Only service sleeve types with no ownership problem get their icons backfilled.
                var sleeveTypes = new FilteredElementCollector(_doc).OfClass(typeof(DirectShapeType)).Cast<ElementType>()
                    .Where(t => IsFentaRelSleeveType(t) && TypeOwnershipProblem(t) == null).ToList();
                if (sleeveTypes.Count > 0) FentaRel.Services.TypeIcons.TypeIcon.Backfill(_doc, sleeveTypes);
            }
            catch (RegenerationFailedException) { throw; }
            catch (Exception ex)
            {
                DiagLog("Sleeve types: finish skipped: " + ex.Message);
            }
        }
    }
}
